/*
 * Drives the screen saver end to end: full-screen runs through the program entry point, the
 * per-form wave timer and painting, how input ends a form, the generated wave sound, and the
 * preview mode inside a separate host process. The tests run on the forms helpers they inherit,
 * which write the settings file, run the program with arguments, pump messages, and reach private
 * members by reflection. Each test builds its own forms and closes them, and the sound test reads
 * back the file the saver writes.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BeachWaves.Tests
{
    public class SaverTests : FormsTest
    {
        const string Sound = "/tmp/beachwaves-sound.wav";

        static ScreenForm Shown()
        {
            ScreenForm f = new ScreenForm(new Rectangle(0, 0, 320, 240), false, IntPtr.Zero);
            f.Show();
            return f;
        }

        /// <summary>
        /// Root mean square of 16-bit little-endian samples starting at byte from, which skips the
        /// 44-byte header. The divisor is the sample count, so 8 data bytes give 4 samples.
        /// </summary>
        static double Rms(byte[] wav, int from)
        {
            double sum = 0;
            for (int i = from; i + 1 < wav.Length; i += 2) sum += Math.Pow(BitConverter.ToInt16(wav, i), 2);
            return Math.Sqrt(sum / ((wav.Length - from) / 2));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(30)]
        public void SaverShowsAFormPerScreenEndsOnAKeyAndPlaysSoundAboveVolumeZero(int volume)
        {
            Write("volume=" + volume);
            // Removing the previous run's sound first keeps an old file from passing the volume
            // check.
            File.Delete(Sound);
            Rectangle[] bounds = null;
            Form[] seen = RunMain(1500, forms =>
            {
                bounds = forms.Select(f => f.Bounds).ToArray();
                Call(forms[0], "OnKeyDown", new KeyEventArgs(Keys.A));
            }, "/s");
            Assert.All(seen, f => Assert.IsType<ScreenForm>(f));
            Assert.Equal(Screen.AllScreens.Select(s => s.Bounds), bounds);
            Stopwatch sw = Stopwatch.StartNew();
            while (volume > 0 && !(File.Exists(Sound) && new FileInfo(Sound).Length > 44100) && sw.Elapsed.TotalSeconds < 5) Pump(0.1);
            if (volume == 0) Assert.False(File.Exists(Sound));
            else Assert.True(Rms(File.ReadAllBytes(Sound), 44) > 100);
        }

        [Fact]
        public void TimerMovesTheWavesAndFoamIsDrawn()
        {
            ScreenForm f = Shown();
            IList waves = (IList)Field(f, "waves");
            object first = waves[0];
            float age = (float)Field(first, "Age");
            Pump(0.5);
            // The check asks for only 0.2 of the 0.5 s pumped, which leaves room for a slow timer.
            Assert.True((float)Field(first, "Age") > age + 0.2f);
            using (Bitmap b = new Bitmap(320, 240))
            {
                using (Graphics g = Graphics.FromImage(b)) Call(f, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, 320, 240)));
                int lit = 0;
                // A pixel with red above 60 counts as foam, and more than 100 of them means the
                // waves were drawn.
                for (int x = 0; x < 320; x++) for (int y = 0; y < 240; y++) if (b.GetPixel(x, y).R > 60) lit++;
                Assert.True(lit > 100, lit + " foam pixels");
            }
            f.Close();
        }

        [Fact]
        public void TheWavesSettingSetsTheGapBeforeTheNextWave()
        {
            ScreenForm f = Shown();
            IList waves = (IList)Field(f, "waves");
            foreach (int setting in new[] { 100, 1 })
            {
                Settings.Waves = setting;
                int count = waves.Count;
                // Zeroing nextSpawn makes the next tick add exactly one wave and set a new gap.
                typeof(ScreenForm).GetField("nextSpawn", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, 0f);
                Call(f, "OnTick", null, EventArgs.Empty);
                Assert.Equal(count + 1, waves.Count);
                // The gap scales inversely with the setting. At 100, nextSpawn must lie in 1.3–2.4
                // to give 2.6–4.8. At 1, it must lie in 130–240.
                float gap = (float)Field(f, "nextSpawn") * setting / 50;
                Assert.InRange(gap, 2.6f, 4.8f);
            }
            f.Close();
        }

        [Fact]
        public void AKeyAClickOrAMouseMoveOver8PixelsEndsTheSaver()
        {
            ScreenForm key = Shown(), click = Shown(), right = Shown(), down = Shown();
            Call(key, "OnKeyDown", new KeyEventArgs(Keys.Space));
            Call(click, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Assert.True(key.IsDisposed && click.IsDisposed);
            // Going to (108,92) is 8 px from the first point (100,100) on each axis, so neither
            // form closes.
            foreach (Point p in new[] { new Point(100, 100), new Point(108, 92) })
            {
                Call(right, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
                Call(down, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
            }
            Assert.False(right.IsDisposed || down.IsDisposed);
            // The distance is measured from the first point, not the last. Here x is 9 away from
            // 100 but only 1 from 108, and this move still ends the form.
            Call(right, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 109, 100, 0));
            Call(down, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 100, 109, 0));
            Assert.True(right.IsDisposed && down.IsDisposed);
        }

        [Fact]
        public void WaveSoundIsA24SecondStereoWavThatFollowsTheVolume()
        {
            byte[] wav = WaveSound.Build(30);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            Assert.Equal("WAVEfmt ", System.Text.Encoding.ASCII.GetString(wav, 8, 8));
            int[] fmt = { BitConverter.ToInt32(wav, 16), BitConverter.ToInt16(wav, 20), BitConverter.ToInt16(wav, 22),
                          BitConverter.ToInt32(wav, 24), BitConverter.ToInt32(wav, 28), BitConverter.ToInt16(wav, 32), BitConverter.ToInt16(wav, 34) };
            // The expected values are PCM with a 16-byte fmt chunk, 2 channels, 22050 Hz, 88200
            // bytes/s (22050 × 2 channels × 2 bytes), 4-byte blocks and 16 bits.
            Assert.Equal(new[] { 16, 1, 2, 22050, 88200, 4, 16 }, fmt);
            Assert.Equal("data", System.Text.Encoding.ASCII.GetString(wav, 36, 4));
            Assert.Equal(24 * 88200, BitConverter.ToInt32(wav, 40));
            Assert.Equal(44 + 24 * 88200, wav.Length);
            Assert.Equal(0, Rms(WaveSound.Build(0), 44));
            // Volume 0 must be silent. Volume 30 must be audible but no louder than half of volume
            // 100.
            Assert.InRange(Rms(wav, 44), 1000, Rms(WaveSound.Build(100), 44) / 2);
        }

        [Fact]
        public void PreviewWithoutAHandleExitsAtOnce()
        {
            // /p with no handle argument must give null rather than any forms within 300 ms.
            Assert.Null(RunMain(300, forms => { }, "/p"));
        }

        [Fact]
        public void PreviewFillsTheHostWindowAndEndsWhenItIsGone()
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Stubs, "host/previewhost"),
                "2 mono \"" + typeof(Settings).Assembly.Location + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            // Pointing the library path at the user32 directory makes the host load the library
            // found there.
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Stubs, "user32");
            using (Process host = Process.Start(psi))
            {
                // Reading all output before waiting avoids a hang if the pipe fills.
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                Assert.Contains("saver window 152x112 at 0,0", output);
                Assert.Contains("saver ended by itself", output);
                Assert.Equal(0, host.ExitCode);
            }
        }
    }
}
