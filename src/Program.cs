/*
 * Runs a screensaver that picks one of three modes from its first argument: a full-screen
 * animation on every monitor, a small preview inside a host window given by handle, or a settings
 * dialog. Settings holds the wave count and volume, which are loaded from a text file at start and
 * read by both the animation and the sound. Each ScreenForm keeps a list of Wave records. A 16 ms
 * timer spawns, ages and removes them, and every repaint draws each wave as a tilted, meandering
 * foam line that travels inward and then washes back. Only the first full-screen form builds a
 * looping surf WAV in memory through WaveSound and plays it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace BeachWaves
{
    internal static class Settings
    {
        public static int Waves = 50;   // 1..100
        public static int Volume = 30;  // 0..100
        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
        /// <summary>
        /// The file sits in a BeachWaves folder under the roaming application-data folder.
        /// </summary>
        static string FilePath
        {
            get
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                 "BeachWaves"), "settings.txt");
            }
        }
        /// <summary>
        /// Reads "key=value" lines. A line that does not split into exactly two parts (for example
        /// "a=b=c") or whose value is not an integer is skipped, and unknown keys are ignored. Keys
        /// are compared after trimming and are case-sensitive. Values are clamped, so "waves=250"
        /// gives 100. Any I/O error is swallowed, which leaves the defaults or the values read so
        /// far.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] parts = line.Split('=');
                    if (parts.Length != 2) continue;
                    int val;
                    if (!int.TryParse(parts[1].Trim(), out val)) continue;
                    if (parts[0].Trim() == "waves") Waves = Clamp(val, 1, 100);
                    else if (parts[0].Trim() == "volume") Volume = Clamp(val, 0, 100);
                }
            }
            catch { }
        }
        /// <summary>
        /// Creates the folder first because WriteAllText does not create directories. Exceptions
        /// reach the caller, and the settings dialog shows them. The output format is exactly what
        /// Load parses.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, "waves=" + Waves + "\r\nvolume=" + Volume + "\r\n");
        }
    }

    /// <summary>
    /// Wraps a raw window handle so ShowDialog can take the host window as its owner.
    /// </summary>
    class Win32Owner : IWin32Window
    {
        IntPtr h;
        public Win32Owner(IntPtr handle) { h = handle; }
        public IntPtr Handle { get { return h; } }
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Settings.Load();

            // The default 'c' means that running with no arguments opens the settings dialog.
            char mode = 'c';
            IntPtr parentHandle = IntPtr.Zero;
            if (args.Length > 0)
            {
                string a = args[0].Trim().ToLower();
                // Accepts forms like "/s", "-p 1234" or "/c:1234". Lowercasing lets "/S" match
                // too.
                if (a.Length >= 2 && (a[0] == '/' || a[0] == '-')) mode = a[1];
                string hs = null;
                // The handle comes either after a colon in the same argument or from the second
                // argument; for example "/p:1234" gives "1234". A handle that is not numeric
                // leaves parentHandle at zero.
                if (a.Length > 3 && a[2] == ':') hs = a.Substring(3);
                else if (args.Length > 1) hs = args[1];
                long hv;
                if (hs != null && long.TryParse(hs, out hv)) parentHandle = new IntPtr(hv);
            }

            // Any mode letter other than 's' or 'p' falls through to the settings dialog.
            if (mode == 's')
            {
                bool first = true;
                foreach (Screen s in Screen.AllScreens)
                {
                    // Only the first screen gets sound, and only when volume is above zero, so at
                    // most one player runs per process.
                    ScreenForm f = new ScreenForm(s.Bounds, first && Settings.Volume > 0, IntPtr.Zero);
                    // Closing any one form exits the whole message loop, so input on one monitor
                    // ends the saver on all of them.
                    f.FormClosed += delegate { Application.Exit(); };
                    f.Show();
                    first = false;
                }
                // Runs without a main form; the loop lasts until Application.Exit is called.
                Application.Run();
            }
            else if (mode == 'p')
            {
                // A preview request without a usable handle exits at once.
                if (parentHandle == IntPtr.Zero) return;
                ScreenForm f = new ScreenForm(Rectangle.Empty, false, parentHandle);
                f.FormClosed += delegate { Application.Exit(); };
                // Once the host window is gone the form's window went with it, and Close only
                // disposes the form without raising FormClosed.
                f.Disposed += delegate { Application.Exit(); };
                f.Show();
                Application.Run();
            }
            else
            {
                using (SettingsForm f = new SettingsForm())
                {
                    // With a handle, the dialog is modal to that host window; without one it is an
                    // ordinary modal dialog.
                    if (parentHandle != IntPtr.Zero) f.ShowDialog(new Win32Owner(parentHandle));
                    else f.ShowDialog();
                }
            }
        }
    }

    /// <summary>
    /// Borderless animated form used both full screen and as a child preview. All wave state lives
    /// in the waves list, OnTick advances it, and OnPaint renders it.
    /// </summary>
    class ScreenForm : Form
    {
        class Wave
        {
            /// <summary>
            /// Age is seconds since spawn, Travel is seconds spent moving inward, and RunDur is the
            /// length of the swash that follows. Seed offsets the foam noise, Tilt is the x shift
            /// per pixel of y, Amp is meander size as a fraction of height, Ph1 to Ph3 are meander
            /// phases advanced each tick, and Bright is peak opacity.
            /// </summary>
            public float Age, Travel, RunDur, Seed, Tilt, Amp, Ph1, Ph2, Ph3, Bright;
        }

        /// <summary>
        /// Static, so every form on every monitor draws from one generator.
        /// </summary>
        static Random R = new Random();
        Timer timer;
        List<Wave> waves = new List<Wave>();
        /// <summary>
        /// The first extra wave appears 1.5 s after start.
        /// </summary>
        float nextSpawn = 1.5f;
        Stopwatch sw = Stopwatch.StartNew();
        double lastT;
        bool preview;
        IntPtr parent;
        bool wantSound;
        SoundPlayer player;
        Point mouseStart;
        bool mouseSet;
        /// <summary>
        /// Scratch buffers reused across DrawFoamLine calls and grown only when a taller client
        /// area needs more points.
        /// </summary>
        PointF[] pts;
        int[] alphaLevels;
        int[] widthBands;

        static float Rand(double a, double b) { return (float)(a + R.NextDouble() * (b - a)); }
        static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
        /// <summary>
        /// Smoothstep: 0 at or below a, 1 at or above b, easing in between; for example Smooth(0,
        /// 0.1, 0.05) gives 0.5.
        /// </summary>
        static float Smooth(float a, float b, float x)
        {
            float t = Clamp01((x - a) / (b - a));
            return t * t * (3 - 2 * t);
        }
        /// <summary>
        /// Sum of three sines weighted 0.5, 0.3 and 0.2, so the result stays within -1 to 1. The
        /// seed s shifts all three phases, so lines with different seeds break up differently.
        /// </summary>
        static float Noise(float x, float s)
        {
            return 0.5f * (float)Math.Sin(x * 0.013f + s)
                 + 0.3f * (float)Math.Sin(x * 0.031f + s * 1.7f)
                 + 0.2f * (float)Math.Sin(x * 0.07f + s * 2.3f);
        }
        static float Tri(float x)
        {
            float f = x - (float)Math.Floor(x);
            return 4f * Math.Abs(f - 0.5f) - 1f;
        }

        /// <summary>
        /// Scale relative to a 900 px tall client area, with a floor of 0.15 so tiny previews keep
        /// visible strokes. A 1080 px screen gives 1.2, and a 112 px preview gives 0.124, raised to
        /// 0.15.
        /// </summary>
        float K { get { return Math.Max(0.15f, this.ClientSize.Height / 900f); } }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        static extern IntPtr SetParent(IntPtr child, IntPtr newParent);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr hWnd, out RECT r);
        [DllImport("user32.dll")]
        static extern bool IsWindow(IntPtr hWnd);

        public ScreenForm(Rectangle bounds, bool sound, IntPtr previewParent)
        {
            preview = previewParent != IntPtr.Zero;
            parent = previewParent;
            wantSound = sound;
            // Double-buffered user painting avoids flicker at roughly 60 repaints a second.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.BackColor = Color.Black;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            this.ShowInTaskbar = false;
            if (preview)
            {
                // Sizes the form to the host's client area. Max(1, ...) keeps the size nonzero,
                // and OnLoad repeats this after reparenting.
                RECT r; GetClientRect(parent, out r);
                this.Bounds = new Rectangle(0, 0, Math.Max(1, r.Right), Math.Max(1, r.Bottom));
            }
            else
            {
                this.Bounds = bounds;
                this.TopMost = true;
            }
            // Starts four waves already in progress so the screen is not empty at launch. Wave i
            // gets age (i + 0.1..0.9) * Travel / 4.2; with Travel 14, i = 2 and a fraction of 0.5,
            // that is 2.5 * 14 / 4.2 ≈ 8.3 s.
            for (int i = 0; i < 4; i++)
            {
                Wave w = NewWave();
                w.Age = (i + Rand(0.1, 0.9)) * w.Travel / 4.2f;
                waves.Add(w);
            }
            timer = new Timer();
            // About 60 ticks a second. The timer is started in OnLoad, once the window exists.
            timer.Interval = 16;
            timer.Tick += OnTick;
        }

        Wave NewWave()
        {
            return new Wave
            {
                Travel = Rand(12, 16),
                RunDur = Rand(4.5, 6.5),
                Seed = Rand(0, 100),
                Tilt = Rand(0.30, 0.36),     // solidly diagonal even with the gentlest meander
                Amp = Rand(0.03, 0.055),
                Ph1 = Rand(0, 6.28), Ph2 = Rand(0, 6.28), Ph3 = Rand(0, 6.28),
                Bright = Rand(0.65, 0.95),
                Age = 0
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (preview)
            {
                // Reparents the window into the host and adds the child style so it moves and
                // hides with the host. The bounds are then reset relative to the parent's client
                // area.
                SetParent(this.Handle, parent);
                SetWindowLong(this.Handle, -16 /*GWL_STYLE*/, GetWindowLong(this.Handle, -16) | 0x40000000 /*WS_CHILD*/);
                RECT r; GetClientRect(parent, out r);
                this.Bounds = new Rectangle(0, 0, Math.Max(1, r.Right), Math.Max(1, r.Bottom));
            }
            else
            {
                // Full screen hides the cursor; OnFormClosed shows it again.
                Cursor.Hide();
                if (wantSound)
                {
                    try
                    {
                        // The sound is rendered once here at the current volume. Any failure
                        // leaves player null and the saver silent.
                        player = new SoundPlayer(new MemoryStream(WaveSound.Build(Settings.Volume)));
                        player.Load();
                        player.PlayLooping();
                    }
                    catch { player = null; }
                }
            }
            // Setting lastT now keeps construction time out of the first tick's dt.
            lastT = sw.Elapsed.TotalSeconds;
            timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            timer.Stop();
            if (player != null) { try { player.Stop(); player.Dispose(); } catch { } }
            if (!preview) Cursor.Show();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Any key or click ends full-screen mode; the preview ignores input.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { if (!preview) Close(); }
        protected override void OnMouseDown(MouseEventArgs e) { if (!preview) Close(); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (preview) return;
            // The first move event only records a reference point, since one can arrive just from
            // the window appearing. After that, movement of more than 8 px on either axis closes
            // the form.
            if (!mouseSet) { mouseStart = e.Location; mouseSet = true; }
            else if (Math.Abs(e.X - mouseStart.X) > 8 || Math.Abs(e.Y - mouseStart.Y) > 8) Close();
        }

        void OnTick(object sender, EventArgs e)
        {
            // If the host window no longer exists, the preview closes itself.
            if (preview && !IsWindow(parent)) { Close(); return; }
            double t = sw.Elapsed.TotalSeconds;
            // dt is capped at 0.05 s so a stall does not jump every wave far ahead.
            float dt = (float)Math.Min(t - lastT, 0.05);
            lastT = t;

            nextSpawn -= dt;
            if (nextSpawn <= 0)
            {
                waves.Add(NewWave());
                // At the default 50 waves the gap is 2.6 to 4.8 s. At 100 it halves to 1.3 to 2.4
                // s, and at 1 it becomes 130 to 240 s.
                nextSpawn = Rand(2.6, 4.8) * (50 / (float)Settings.Waves);  // spawn rate follows the waves setting
            }
            // Iterates backwards so RemoveAt does not skip the next wave. A wave leaves the list
            // once it is older than Travel + RunDur.
            for (int i = waves.Count - 1; i >= 0; i--)
            {
                Wave w = waves[i];
                w.Age += dt;
                w.Ph1 += dt * 0.22f; w.Ph2 += dt * 0.15f; w.Ph3 += dt * 0.3f;
                if (w.Age > w.Travel + w.RunDur) waves.RemoveAt(i);
            }
            Invalidate();
        }

        /// <summary>
        /// Returns the x of the foam line at row y. Tilt pivots the line about mid-height: with
        /// Tilt 0.33 and H 1000, row 0 sits 165 px left of s and row 1000 sits 165 px right. The
        /// meander spans about one cycle per screen height, grows from 0.4 to 1.3 times Amp*H from
        /// top to bottom, and shrinks by up to 55% as m nears 1. The fixed rock shape blends in
        /// with m.
        /// </summary>
        float WaveX(Wave w, float y, float H, float s, float m)
        {
            float v = Clamp01(y / H);
            float u = (y / H) * 6.2832f;
            float meander = 0.55f * (float)Math.Sin(u * 1.1f + w.Ph1)
                          + 0.30f * (float)Math.Sin(u * 2.3f + w.Ph2)
                          + 0.15f * (float)Math.Sin(u * 4.7f + w.Ph3);
            meander *= w.Amp * H * (0.4f + 0.9f * v) * (1f - 0.55f * m);  // straightens once close
            float rock = H * (0.012f * (float)Math.Sin(u + 1.3f) + 0.008f * (float)Math.Sin(u * 2.6f + 0.4f));
            return s + w.Tilt * (y - H * 0.5f) + meander + m * rock;
        }

        void DrawFoamLine(Graphics g, Wave w, float s, float m, float xOff, float seed, float alpha, float widthScale)
        {
            float H = ClientSize.Height, k = K;
            // The vertical step is at least 5 px, and n covers 0 to H plus one extra point clamped
            // to H.
            int step = Math.Max(5, (int)(6 * k));
            int n = (int)(H / step) + 2;
            if (pts == null || pts.Length < n) { pts = new PointF[n]; alphaLevels = new int[n]; widthBands = new int[n]; }
            for (int i = 0; i < n; i++)
            {
                float y = Math.Min(i * step, H), v = Clamp01(y / H);
                pts[i] = new PointF(WaveX(w, y, H, s, m) + xOff, y);
                // Foam density per point. Noise sampled at y/k keeps gaps proportional to screen
                // size, and Age makes the pattern drift. The subtracted threshold grows with m, so
                // foam breaks up more near shore; values are rescaled by 1/0.6 and clamped.
                float nl = Clamp01((0.5f + 0.8f * Noise(y / k, seed + w.Age * 0.3f) - (0.1f + 0.25f * m)) / 0.6f);
                // Opacity is quantized to 17 levels (0 to 16), fading from 0.4 at the top to full
                // at the bottom, so neighbouring points often share a level.
                alphaLevels[i] = (int)(Clamp01(alpha * (0.4f + 0.6f * v) * nl) * 16 + 0.5f);
                // Eight width bands (0 to 7) by vertical position, so lines thicken toward the
                // bottom.
                widthBands[i] = Math.Min(7, (int)(v * 8));
            }
            // One slot per (level, band) pair, keyed level * 8 + band; the largest key is 16 * 8 +
            // 7 = 135.
            Pen[] cache = new Pen[17 * 8];
            int idx = 0;
            // Groups consecutive points with the same level and band into one polyline drawn with
            // one pen. Each run is extended by one point so it joins the next, and runs at level 0
            // are skipped, which leaves gaps in the foam.
            while (idx < n)
            {
                int li = alphaLevels[idx], wb = widthBands[idx];
                int j = idx;
                while (j + 1 < n && alphaLevels[j + 1] == li && widthBands[j + 1] == wb) j++;
                if (li > 0)
                {
                    // A run needs at least two points; a final single-point run at n - 1 gives
                    // npts 1 and is not drawn.
                    int end = Math.Min(j + 1, n - 1), npts = end - idx + 1;
                    if (npts >= 2)
                    {
                        PointF[] sub = new PointF[npts];
                        Array.Copy(pts, idx, sub, 0, npts);
                        int key = li * 8 + wb;
                        if (cache[key] == null)
                        {
                            // Width grows with band by a 1.2 power: band 0 gives about 0.82k and
                            // band 7 about 3.66k, times widthScale, and never less than 1 px.
                            float wc = k * (0.7f + 3.2f * (float)Math.Pow((wb + 0.5f) / 8f, 1.2f)) * widthScale;
                            // Level maps to alpha as li * 255 / 16; level 8 gives 127.
                            cache[key] = new Pen(Color.FromArgb(li * 255 / 16, 255, 255, 255), Math.Max(1f, wc));
                            cache[key].StartCap = LineCap.Round;
                            cache[key].EndCap = LineCap.Round;
                            cache[key].LineJoin = LineJoin.Round;
                        }
                        g.DrawLines(cache[key], sub);
                    }
                }
                idx = j + 1;
            }
            // Pens are disposed after every line, so the cache only lasts for one call.
            for (int i = 0; i < cache.Length; i++) if (cache[i] != null) cache[i].Dispose();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Color.Black);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            float W = ClientSize.Width, k = K;
            // Tilt is at most 0.36, so the top row sits at most 0.18H left of s, which starts it
            // beyond the right edge.
            float startPos = W + ClientSize.Height * 0.25f;  // inflow line reaches beyond the tilted outer edge
            // The inward travel stops at 24% of the width from the left.
            float endPos = W * 0.24f;
            float swashAmp = W * 0.035f;

            foreach (Wave w in waves)
            {
                float p, s, alpha;
                if (w.Age < w.Travel)
                {
                    float tau = w.Age / w.Travel;
                    // Progress blends a slow-starting tau^1.5 with an ease-out curve: tau 0.5
                    // gives 0.177 + 0.375 ≈ 0.55, and tau 1 gives exactly 1.
                    p = 0.5f * (float)Math.Pow(tau, 1.5) + 0.5f * (1 - (1 - tau) * (1 - tau));
                    s = startPos + (endPos - startPos) * p;
                    // Fades in over the first 10% of travel, then grows from 0.6 to 1 times
                    // Bright.
                    alpha = w.Bright * Smooth(0f, 0.10f, tau) * (0.6f + 0.4f * tau);
                }
                else
                {
                    p = 1f;
                    float swash = (w.Age - w.Travel) / w.RunDur;
                    // Pulls back by up to swashAmp at mid-swash and is back at endPos at both
                    // ends, so the hand-over from travel is continuous.
                    s = endPos - swashAmp * 4f * swash * (1f - swash);
                    // Fades from 15% of the swash to zero at its end, so removal at Travel +
                    // RunDur is invisible.
                    alpha = w.Bright * (1 - Smooth(0.15f, 1f, swash));
                }
                float m = Smooth(0.55f, 1f, p);  // tilt fade-out tied to progress, not time
                // Skips waves too faint to see, before any drawing work.
                if (alpha <= 0.01f) continue;

                // The main line widens up to 1.5 times as it nears shore.
                DrawFoamLine(g, w, s, m, 0f, w.Seed, alpha, 1f + 0.5f * m);

                if (m > 0.15f)
                {
                    // Once m passes 0.15, two fainter streaks trail on the seaward side, with
                    // alpha scaled by m * 0.42 and m * 0.22. At m = 1, streak 1 is offset by 20k *
                    // 1.2 = 24k px.
                    for (int i = 1; i <= 2; i++)
                    {
                        float xOff = (10f + 10f * i) * k * (0.6f + 0.6f * m);  // fanning-out streaks
                        DrawFoamLine(g, w, s, m, xOff, w.Seed + i * 7.3f, alpha * m * (0.62f - 0.20f * i), 0.6f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Surf sound for the screensaver: pink noise shaped by three swells that rise and die away,
    /// filtered brighter as the level rises, with added hiss and low rumble, and panned as each swell
    /// moves. Rendered once as a looping 24 s 16-bit stereo WAV. volume 0..100 scales the level.
    /// </summary>
    internal static class WaveSound
    {
        /// <summary>
        /// Same smoothstep as the animation's, in double precision.
        /// </summary>
        static double Smooth(double a, double b, double x)
        {
            double t = (x - a) / (b - a);
            if (t < 0) t = 0; else if (t > 1) t = 1;
            return t * t * (3 - 2 * t);
        }

        public static byte[] Build(int volume)
        {
            int TOTAL = 529200;  // 24 s
            int FADE_N = 11025; // 0.5 s crossfade at the loop point so the tail joins the start cleanly
            // Unseeded, so each build produces different noise.
            Random rng = new Random();

            // Level envelope: three swells, each rising quickly and then dying away.
            double[] level = new double[TOTAL];
            // Accumulates pan position weighted by each swell's amount; it is divided by the level
            // later to give an average.
            double[] wsum = new double[TOTAL];
            double[] starts = { 0.0, 7.0, 15.5 };  // s: start of each swell
            double[] lengths = { 7, 8.5, 8.5 };   // s: length of each swell
            double[] scale = { 1.0, 0.75, 0.9 };
            for (int h = 0; h < 3; h++)
            {
                // For example, the second swell starts at 154350 and lasts 187425 samples. The
                // third ends exactly at TOTAL, and the idx guard drops anything past it.
                int samples = (int)(lengths[h] * 22050);
                int start = (int)(starts[h] * 22050);
                for (int i = 0; i < samples; i++)
                {
                    double t = i / (double)samples;
                    // Peaks at 38% of the swell; at t = 0.52 the decay gives e^-1 ≈ 0.37.
                    double v = t < 0.38 ? Math.Pow(t / 0.38, 2.0) : Math.Exp(-(t - 0.38) / 0.14);  // rise, then decay
                    v *= 1 - Smooth(0.65, 1.0, t);  // fade to zero near the end of the swell
                    int idx = start + i;
                    if (idx >= TOTAL) continue;
                    double amount = v * scale[h];
                    level[idx] += amount;
                    // Within each swell, the pan weight moves from 0.7 at its start to -0.5 at its
                    // end.
                    wsum[idx] += amount * (0.7 - 1.2 * t);  // pan position drifts across during each swell
                }
            }
            double[] pan = new double[TOTAL];  // pan position from the swells' envelopes
            for (int i = 0; i < TOTAL; i++)
            {
                // The weighted mean pan. The +0.22 pulls quiet passages toward centre; where level
                // is 0, pan is 0.
                pan[i] = wsum[i] / (level[i] + 0.22);
                // A floor of 0.18 keeps a quiet background, and the cap at 1 limits places where
                // swells overlap.
                level[i] = 0.18 + 0.82 * Math.Min(1.0, level[i]);
            }

            // Filtered noise: a low-pass whose cutoff follows the level, plus hiss and low rumble.
            double[] noise = new double[TOTAL + FADE_N];  // rendered past the end for the loop crossfade
            double b1 = 0, b2 = 0, b3 = 0; // short pink filter
            double sMoving = 0, sBody = 0, sRumble = 0; // moving low-pass, 2 kHz low-pass, 120 Hz low-pass
            double lpRumble = 1 - Math.Exp(-2 * Math.PI * 120.0 / 22050);  // low-pass ~120 Hz: low rumble
            double lpBody = 1 - Math.Exp(-2 * Math.PI * 2000.0 / 22050);  // low-pass ~2 kHz: what lies above it is the hiss
            for (int i = 0; i < noise.Length; i++)
            {
                double env = level[i % TOTAL];  // the envelope wraps past the end
                double white = rng.NextDouble() * 2 - 1;
                b1 = 0.99765 * b1 + white * 0.0990460;
                b2 = 0.9630 * b2 + white * 0.2965164;
                b3 = 0.57 * b3 + white * 1.0526913;
                double pink = (b1 + b2 + b3 + white * 0.1848) * 0.25;
                double fc = 250 + 3200 * Math.Pow(env, 1.2);  // cutoff rises from ~660 Hz (calm) to ~3450 Hz (active)
                // One-pole low-pass coefficient for the current cutoff.
                double alpha = 1 - Math.Exp(-2 * Math.PI * fc / 22050);
                sMoving += alpha * (pink - sMoving);  // moving low-pass (gated by the envelope)
                sBody += lpBody * (pink - sBody);  // fixed 2 kHz low-pass
                sRumble += lpRumble * (pink - sRumble);  // low rumble
                // The part above 2 kHz. It is scaled by env squared, so hiss stands out mostly at
                // swell peaks.
                double hp = pink - sBody;
                noise[i] = env * sMoving + 0.35 * env * env * hp + (0.3 + 0.5 * env) * sRumble;
            }

            // Linear crossfade of the rendered tail into the start, then take the loop
            double[] loop = new double[TOTAL];
            // Copies the whole loop; the next loop then overwrites only its first FADE_N samples.
            for (int i = 0; i < TOTAL; i++) loop[i] = noise[i];
            // At i = 0 the output is the rendered continuation of the last sample; by FADE_N it
            // is the plain start.
            for (int i = 0; i < FADE_N; i++)
            {
                double u = i / (double)FADE_N;
                // At i = FADE_N / 2 the two sources mix equally.
                loop[i] = noise[i] * u + noise[TOTAL + i] * (1.0 - u);
            }

            // loudness-neutral scaling
            double rms = 0;
            for (int i = 0; i < TOTAL; i++) rms += loop[i] * loop[i];
            rms = Math.Sqrt(rms / TOTAL);
            // Avoids dividing by zero for a silent render.
            if (rms < 1e-9) rms = 1;
            // Normalizes to an RMS of 0.15 at volume 100; volume 30 gives 0.045.
            double outAmp = (volume / 100.0) * 0.6 * (0.25 / rms);

            // ---- write 16-bit stereo WAV ----
            MemoryStream ms = new MemoryStream();
            BinaryWriter wr = new BinaryWriter(ms);
            int dataBytes = TOTAL * 4;
            // The RIFF chunk size is the 36 header bytes after it plus the sample data.
            wr.Write(Encoding.ASCII.GetBytes("RIFF")); wr.Write(36 + dataBytes);
            wr.Write(Encoding.ASCII.GetBytes("WAVE"));
            wr.Write(Encoding.ASCII.GetBytes("fmt ")); wr.Write(16);
            // PCM format 1, two channels, 22050 Hz, and a byte rate of 22050 * 4.
            wr.Write((short)1); wr.Write((short)2); wr.Write(22050); wr.Write(22050 * 4);
            // Block align is 4 bytes (two channels of 2 bytes), at 16 bits per sample.
            wr.Write((short)4); wr.Write((short)16);
            wr.Write(Encoding.ASCII.GetBytes("data")); wr.Write(dataBytes);
            for (int i = 0; i < TOTAL; i++)
            {
                double baseV = loop[i] * outAmp;
                // Pan -1 gives angle 0 (all left), 0 gives π/4, and +1 gives π/2 (all right).
                double angle = (pan[i] + 1) * Math.PI / 4;  // constant-power pan: 0 is centre, positive leans right, negative left
                double left = baseV * Math.Cos(angle);
                double right = baseV * Math.Sin(angle);
                // At centre, cos(π/4) ≈ 0.707, so multiplying by 1.4142 brings each channel back
                // to about 1.
                double boost = 1.4142;  // compensate so the centre keeps full level
                left *= boost; right *= boost;
                if (left > 1) left = 1; else if (left < -1) left = -1;
                if (right > 1) right = 1; else if (right < -1) right = -1;
                // After clipping to ±1, scaling by 32000 keeps samples inside the 16-bit range.
                wr.Write((short)(left * 32000));
                wr.Write((short)(right * 32000));
            }
            wr.Flush();
            // Returns the complete WAV file as bytes, which the caller wraps in a MemoryStream for
            // SoundPlayer.
            return ms.ToArray();
        }
    }
}
