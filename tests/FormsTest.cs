using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeachWaves.Tests
{
    /// <summary>
    /// Points ApplicationData (XDG_CONFIG_HOME under Mono) at a temporary folder, never at the
    /// user's own settings, and the sound at the stand-in card in stubs/.
    /// </summary>
    public abstract class FormsTest
    {
        protected static readonly string SettingsFile, Stubs;

        static FormsTest()
        {
            string config = Path.Combine(Path.GetTempPath(), "beachwaves-tests-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            SettingsFile = Path.Combine(config, "BeachWaves", "settings.txt");
            Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Path.Combine(Stubs, "asound.conf"));
        }

        protected static void Write(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllText(SettingsFile, text);
        }

        protected static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        protected static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        protected static void Pump(double seconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>
        /// Runs the program's Main; after ms milliseconds whenOpen gets the open forms, or is never
        /// called when Main has already returned. Main must end within another ms.
        /// </summary>
        protected static Form[] RunMain(int ms, Action<Form[]> whenOpen, params string[] args)
        {
            Form[] seen = null;
            bool late = false;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = ms;
            timer.Tick += delegate
            {
                if (seen == null) { seen = Application.OpenForms.Cast<Form>().ToArray(); whenOpen(seen); }
                else { late = true; timer.Stop(); Application.Exit(); }
            };
            timer.Start();
            typeof(Settings).Assembly.EntryPoint.Invoke(null, new object[] { args });
            timer.Dispose();
            Assert.False(late, "the program did not end when its form closed");
            return seen;
        }
    }
}
