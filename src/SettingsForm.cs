/*
 * Dialog with two track bars initialized from Settings; the labels beside them show the current
 * values through UpdateLabels on each scroll. Save copies the values back and writes the file,
 * while Cancel or Escape closes without changing anything.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BeachWaves
{
    class SettingsForm : Form
    {
        TrackBar waves;
        TrackBar vol;
        Label wavesVal;
        Label volVal;

        public SettingsForm()
        {
            this.Text = "Beach Waves - Settings";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(400, 310);

            Label lblWaves = new Label();
            lblWaves.Text = "Number of waves";
            lblWaves.Location = new Point(20, 18);
            lblWaves.AutoSize = true;
            Controls.Add(lblWaves);

            waves = new TrackBar();
            waves.Minimum = 1; waves.Maximum = 100; waves.TickFrequency = 10;
            // Settings.Load clamps to the same ranges as these track bars, so a value read from
            // the file stays within Minimum and Maximum.
            waves.Value = Settings.Waves;
            waves.Location = new Point(14, 40); waves.Size = new Size(300, 45);
            waves.Scroll += delegate { UpdateLabels(); };
            Controls.Add(waves);
            wavesVal = new Label();
            wavesVal.Location = new Point(325, 48);
            wavesVal.AutoSize = true;
            Controls.Add(wavesVal);

            Label lblVol = new Label();
            lblVol.Text = "Sound volume (0 = silent)";
            lblVol.Location = new Point(20, 100);
            lblVol.AutoSize = true;
            Controls.Add(lblVol);

            vol = new TrackBar();
            vol.Minimum = 0; vol.Maximum = 100; vol.TickFrequency = 10;
            vol.Value = Settings.Volume;
            vol.Location = new Point(14, 122); vol.Size = new Size(300, 45);
            vol.Scroll += delegate { UpdateLabels(); };
            Controls.Add(vol);
            volVal = new Label();
            volVal.Location = new Point(325, 130);
            volVal.AutoSize = true;
            Controls.Add(volVal);

            GroupBox gb = new GroupBox();
            gb.Text = "About";
            gb.Location = new Point(20, 190);
            gb.Size = new Size(360, 62);

            Label credit = new Label();
            credit.Text = "Beach Waves Screen Saver\r\nMade by Jordan Reed";
            credit.Location = new Point(12, 20);
            credit.AutoSize = true;
            gb.Controls.Add(credit);
            Controls.Add(gb);

            Button save = new Button();
            save.Text = "Save";
            save.Location = new Point(210, 268);
            save.Size = new Size(80, 28);
            save.Click += delegate
            {
                try
                {
                    // Settings change only here, on Save. If writing fails, a warning is shown and
                    // the dialog stays open, though the in-memory values are already updated.
                    Settings.Waves = waves.Value;
                    Settings.Volume = vol.Value;
                    Settings.Save();
                    Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Could not save settings:\r\n" + ex.Message, "Beach Waves",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            Controls.Add(save);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Location = new Point(300, 268);
            cancel.Size = new Size(80, 28);
            cancel.Click += delegate { Close(); };
            Controls.Add(cancel);

            // Enter triggers Save and Escape triggers Cancel.
            this.AcceptButton = save;
            this.CancelButton = cancel;
            this.ShowInTaskbar = false;

            try
            {
                // Uses the executable's own icon; any failure keeps the default icon.
                this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            // Fills the value labels before the form is shown, since Scroll has not fired yet.
            UpdateLabels();
        }

        void UpdateLabels()
        {
            wavesVal.Text = waves.Value.ToString();
            volVal.Text = vol.Value.ToString();
        }
    }
}
