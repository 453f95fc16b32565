/*
 * Checks the settings side: every accepted form of the configure argument opens the dialog with
 * the file's values, and Escape or Cancel leaves both the stored values and the file alone. Save
 * stores the trackbars and writes the file. Load trims whitespace, skips malformed lines and
 * unknown keys, and clamps both values. A save followed by a load, with no directory present
 * beforehand, gives the values back.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BeachWaves.Tests
{
    public class SettingsTests : FormsTest
    {
        [Theory]
        [InlineData()]
        [InlineData("/c")]
        [InlineData("/C:12345")]
        [InlineData("-c", "12345")]
        public void SettingsArgumentsOpenTheDialogWithTheFilesValuesAndEscapeSavesNothing(params string[] args)
        {
            Write("waves=7\nvolume=9\n");
            int[] shown = null;
            Form[] seen = RunMain(300, forms =>
            {
                // The trackbars come in the order waves, then volume.
                shown = forms[0].Controls.OfType<TrackBar>().Select(t => t.Value).ToArray();
                Call(forms[0], "ProcessDialogKey", Keys.Escape);
            }, args);
            Assert.IsType<SettingsForm>(Assert.Single(seen));
            Assert.Equal(new[] { 7, 9 }, shown);
            // The file still ends its lines with \n, while Save writes \r\n. The unchanged text
            // therefore shows that nothing was written.
            Assert.Equal("waves=7\nvolume=9\n", File.ReadAllText(SettingsFile));
        }

        /// <summary>Opens the dialog on waves 50, volume 30, moves the trackbars to 80 and 0 and clicks the button.</summary>
        static SettingsForm MoveAndClick(string button)
        {
            Settings.Waves = 50; Settings.Volume = 30;
            SettingsForm f = new SettingsForm();
            f.Show();
            TrackBar[] bars = f.Controls.OfType<TrackBar>().ToArray();
            bars[0].Value = 80; bars[1].Value = 0;
            // First throws if no button has this exact text.
            f.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
            return f;
        }

        [Fact]
        public void SaveStoresTheTrackbarsAndWritesTheFile()
        {
            Write("");
            Assert.True(MoveAndClick("Save").IsDisposed);
            Assert.Equal(80, Settings.Waves);
            Assert.Equal(0, Settings.Volume);
            // Save writes waves before volume, each line ending in \r\n.
            Assert.Equal("waves=80\r\nvolume=0\r\n", File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void CancelKeepsTheSettingsAndTheFile()
        {
            Write("waves=5\n");
            Assert.True(MoveAndClick("Cancel").IsDisposed);
            // Cancel leaves the values that were set before the dialog opened, not the moved
            // trackbars.
            Assert.Equal(50, Settings.Waves);
            Assert.Equal(30, Settings.Volume);
            Assert.Equal("waves=5\n", File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void LoadSkipsBadLinesAndClampsValues()
        {
            Settings.Waves = 50; Settings.Volume = 30;
            // A line with spaces around = or around the value is trimmed and accepted. Lines with
            // no =, with two =, with an unknown key or with a non-number are skipped. A later
            // valid line wins, so volume ends at 20.
            Write("waves = 70\r\nvolume\r\nvolume=1=2\r\nspeed=5\r\nvolume=loud\r\nvolume= 20 \r\n");
            Settings.Load();
            Assert.Equal(70, Settings.Waves);
            Assert.Equal(20, Settings.Volume);
            // Waves is clamped to 1–100 and volume to 0–100.
            Write("waves=0\nvolume=101\n");
            Settings.Load();
            Assert.Equal(1, Settings.Waves);
            Assert.Equal(100, Settings.Volume);
            Write("waves=101\nvolume=-1\n");
            Settings.Load();
            Assert.Equal(100, Settings.Waves);
            Assert.Equal(0, Settings.Volume);
        }

        [Fact]
        public void MissingFileKeepsTheValuesAndSaveThenLoadGivesThemBack()
        {
            string dir = Path.GetDirectoryName(SettingsFile);
            // Deleting the whole directory means Load finds no file and keeps the current values.
            // Save then has to recreate the directory for the next Load to read the values back.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Settings.Waves = 12; Settings.Volume = 34;
            Settings.Load();
            Assert.Equal(12, Settings.Waves);
            Settings.Save();
            Settings.Waves = 99; Settings.Volume = 99;
            Settings.Load();
            Assert.Equal(12, Settings.Waves);
            Assert.Equal(34, Settings.Volume);
        }
    }
}
