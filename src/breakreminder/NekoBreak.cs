/*
 * A tray program that counts active work time once a second and, when enough has built up, shows a
 * countdown break window. Tray owns a Settings read from an ini file under the user's application
 * data folder, and reloads it whenever the file's write time changes. On each tick Tray asks Desk
 * for the idle seconds and whether the foreground window is fullscreen or a listed app, then
 * passes these to Clock.Tick. The Kind that Tick returns opens a modal Break window, and its
 * result goes back to Clock as Done, Snooze or Skip. All timing uses Stopwatch seconds, while the
 * day reset and the hour window use the wall clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NekoBreak
{
    public class Settings
    {
        /// <summary>
        /// Load and Save find these public instance fields by reflection, so each field name is a
        /// key in the file, and renaming a field stops old files from setting it.
        /// </summary>
        public int EyeMinutes = 20;
        public int EyeSeconds = 20;
        public int LongMinutes = 60;
        public int LongBreakMinutes = 5;
        public bool EyeOn = true;
        public bool LongOn = true;
        public bool SkipFullscreen = true;
        public bool Sound;
        public int AwayMinutes = 5;
        public int FromHour = 0;
        public int ToHour = 24;
        public string QuietApps = "zoom,teams,ms-teams,webex,ciscocollabhost";

        public static string Path
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NekoBreak", "settings.ini"); }
        }

        /// <summary>
        /// The result starts from the defaults. A missing file, a line without '=', an unknown key
        /// or an unparsable value all leave the default in place, and a repeated key keeps its last
        /// value. Each int passes through Clamp, so "EyeSeconds=2" becomes 5.
        /// </summary>
        public static Settings Load(string path)
        {
            Settings s = new Settings();
            if (!File.Exists(path)) return s;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), val = line.Substring(eq + 1).Trim();
                FieldInfo fi = typeof(Settings).GetField(key);
                if (fi == null) continue;
                int n;
                if (fi.FieldType == typeof(int) && int.TryParse(val, out n)) fi.SetValue(s, Clamp(key, n));
                else if (fi.FieldType == typeof(bool)) { bool bv; if (bool.TryParse(val, out bv)) fi.SetValue(s, bv); }
                else if (fi.FieldType == typeof(string)) { fi.SetValue(s, val); }
            }
            return s;
        }
        /// <summary>
        /// EyeSeconds is held to 5..300 and the two hours to 0..24, and every other int is held to
        /// 1..480, so AwayMinutes=0 becomes 1.
        /// </summary>
        public static int Clamp(string key, int n)
        {
            if (key == "EyeSeconds") return Math.Max(5, Math.Min(300, n));
            if (key == "FromHour" || key == "ToHour") return Math.Max(0, Math.Min(24, n));
            return Math.Max(1, Math.Min(480, n));
        }
        /// <summary>
        /// The directory is created first because the folder may not exist yet. The invariant
        /// culture writes bools as True/False, which bool.TryParse accepts when the file is read
        /// back.
        /// </summary>
        public void Save(string path)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            List<string> lines = new List<string>();
            foreach (FieldInfo fi in typeof(Settings).GetFields())
            {
                if (fi.IsStatic) continue;
                lines.Add(fi.Name + "=" + Convert.ToString(fi.GetValue(this), System.Globalization.CultureInfo.InvariantCulture));
            }
            File.WriteAllLines(path, lines);
        }
    }

    public enum Kind { None, Eye, Long }

    /// <summary>期間・アプリなどの条件を確かめる状態機械。</summary>
    public class Clock
    {
        /// <summary>
        /// EyeWork and LongWork are active seconds. SnoozeUntil and PausedUntil are in the same
        /// Stopwatch seconds as now. PausedUntil -1 pauses until a resume, and 0 means not paused.
        /// </summary>
        public DateTime Day = DateTime.Today;
        public double EyeWork, LongWork;
        public double SnoozeUntil, PausedUntil;
        public int TakenToday, SkippedToday;

        public Kind Tick(Settings s, double now, double dt, double idle, bool busy)
        {
            return Tick(s, now, dt, idle, busy, DateTime.Now.Hour);
        }
        /// <summary>
        /// The day counters are reset even while paused. A pause or a time outside the hours stops
        /// all counting. Idle of at least AwayMinutes clears both counters and counts the absence
        /// as a break taken if at least 60s of long work had built up. Time is added only when idle
        /// is under 60s, so with AwayMinutes 5 an idle of 120s neither adds nor resets. A snooze or
        /// a fullscreen window hides only the prompt, and time keeps building. Long is checked
        /// first, so it wins when both are due.
        /// </summary>
        public Kind Tick(Settings s, double now, double dt, double idle, bool busy, int hour)
        {
            if (DateTime.Today != Day) { Day = DateTime.Today; TakenToday = SkippedToday = 0; }
            if (PausedUntil == -1 || now < PausedUntil) return Kind.None;
            if (!InHours(s, hour)) return Kind.None;
            if (idle >= s.AwayMinutes * 60) { // 席を離れたので働いていない。戻ったら計測し直す
                if (LongWork > 0 || EyeWork > 0) { if (LongWork >= 60) TakenToday++; LongWork = 0; EyeWork = 0; }
                return Kind.None;
            }
            if (idle < 60) { EyeWork += dt; LongWork += dt; }
            if (now < SnoozeUntil || (busy && s.SkipFullscreen)) return Kind.None;
            if (s.LongOn && LongWork >= s.LongMinutes * 60) return Kind.Long;
            if (s.EyeOn && EyeWork >= s.EyeMinutes * 60) return Kind.Eye;
            return Kind.None;
        }

        /// <summary>
        /// Equal hours, or 0..24, means always. With 9..18 the hours 9 through 17 are active. With
        /// 22..6 the range wraps and takes 22, 23 and 0 through 5.
        /// </summary>
        public static bool InHours(Settings s, int hour)
        {
            if (s.FromHour == s.ToHour || (s.FromHour == 0 && s.ToHour == 24)) return true;
            if (s.FromHour < s.ToHour) return hour >= s.FromHour && hour < s.ToHour;
            return hour >= s.FromHour || hour < s.ToHour; // 22→6 のような折り返し
        }
        /// <summary>
        /// The list is split on commas, Japanese commas and spaces, and empty pieces are skipped.
        /// Each name is compared in lower case without ".exe", so "Zoom.exe" matches the process
        /// "zoom".
        /// </summary>
        public static bool IsQuietApp(Settings s, string process)
        {
            if (string.IsNullOrEmpty(process)) return false;
            foreach (string a in (s.QuietApps ?? "").Split(new[] { ',', '、', ' ' }))
            {
                string name = a.Trim().ToLowerInvariant().Replace(".exe", "");
                if (name.Length > 0 && process.ToLowerInvariant() == name) return true;
            }
            return false;
        }
        /// <summary>
        /// An eye break clears only EyeWork, and a long break clears both, so a long break also
        /// counts as an eye break.
        /// </summary>
        public void Done(Kind k) { TakenToday++; Reset(k); }
        public void Skip(Kind k) { SkippedToday++; Reset(k); }
        void Reset(Kind k) { EyeWork = 0; if (k == Kind.Long) LongWork = 0; }
        public void Snooze(double now, int minutes) { SnoozeUntil = now + minutes * 60; }
        /// <summary>
        /// Returns -1 when paused or when both breaks are off. Otherwise it gives the minutes,
        /// rounded up, to the nearer break: EyeMinutes 20 with EyeWork 1150 leaves 50s, which shows
        /// as 1. An overdue break shows 0.
        /// </summary>
        public int NextMinutes(Settings s, double now)
        {
            if (PausedUntil == -1 || now < PausedUntil) return -1;
            double eye = s.EyeOn ? s.EyeMinutes * 60 - EyeWork : double.MaxValue;
            double lng = s.LongOn ? s.LongMinutes * 60 - LongWork : double.MaxValue;
            double sec = Math.Min(eye, lng);
            return sec == double.MaxValue ? -1 : (int)Math.Max(0, Math.Ceiling(sec / 60));
        }
    }

    public static class Tips
    {
        public static readonly string[] Eye = { "20秒、6メートルくらい遠くを見よう", "窓の外の遠くを、ぼんやり20秒", "目を閉じて、ゆっくり5回まばたき", "遠くの一点を見て、目の力を抜こう" };
        public static readonly string[] Long = { "立ち上がって、背伸びを3回", "肩をゆっくり後ろに5回まわそう", "水を一杯飲みに行こう", "首を左右にゆっくり倒して、10秒ずつ", "手首と指をほぐそう（グーパー10回）", "少し歩いて、遠くを見よう" };
        /// <summary>
        /// The second modulo keeps the index non-negative for a negative TickCount. A seed of -7
        /// with 4 tips gives -3, then 1.
        /// </summary>
        public static string Pick(string[] list, int seed) { return list[((seed % list.Length) + list.Length) % list.Length]; }
    }

    public static class Program
    {
        [STAThread]
        static void Main() { Application.Run(new Tray()); }
    }

    /// <summary>通知領域のアイコン。毎秒 Clock を進め、休憩の窓を出す。</summary>
    public class Tray : ApplicationContext
    {
        /// <summary>
        /// written is the last seen write time of the settings file. last is the Stopwatch time of
        /// the previous Step, so dt is real elapsed time. open is set because ShowDialog runs a
        /// nested message loop in which the timer keeps calling Step.
        /// </summary>
        Settings s = Settings.Load(Settings.Path);
        Clock clock = new Clock();
        NotifyIcon icon = new NotifyIcon { Icon = SystemIcons.Information, ContextMenuStrip = new ContextMenuStrip(), Visible = true };
        Stopwatch watch = Stopwatch.StartNew();
        DateTime written = File.GetLastWriteTime(Settings.Path);
        double last;
        bool open;

        public Tray()
        {
            ToolStripItemCollection menu = icon.ContextMenuStrip.Items;
            // Pauses are stored as Stopwatch seconds. Resume sets 0, which every now already
            // passes.
            menu.Add("1時間止める", null, (o, e) => clock.PausedUntil = watch.Elapsed.TotalSeconds + 3600);
            menu.Add("再開するまで止める", null, (o, e) => clock.PausedUntil = -1);
            menu.Add("再開", null, (o, e) => clock.PausedUntil = 0);
            // Saving first makes sure the file exists and lists every key before it opens. The
            // Save also changes the write time, so the next Step reloads the file.
            menu.Add("設定", null, (o, e) =>
            {
                s.Save(Settings.Path);
                if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", "\"" + Settings.Path + "\""); // Mono は関連付けで開けない
                else Process.Start(Settings.Path);
            });
            menu.Add("終了", null, (o, e) => { icon.Visible = false; ExitThread(); });
            new Timer { Interval = 1000, Enabled = true }.Tick += Step;
        }

        void Step(object sender, EventArgs e)
        {
            double now = watch.Elapsed.TotalSeconds, dt = now - last;
            last = now;
            DateTime t = File.GetLastWriteTime(Settings.Path);
            if (t != written) { written = t; s = Settings.Load(Settings.Path); }
            // While a Break window is open, the nested Steps skip Tick, so neither counting nor a
            // second window happens.
            Kind k = open ? Kind.None : clock.Tick(s, now, dt, Desk.Idle(), Desk.Busy(s));
            if (k != Kind.None)
            {
                open = true;
                DialogResult r;
                using (Break b = new Break(s, k)) r = b.ShowDialog();
                open = false;
                // Resetting last keeps the minutes spent in the window out of the next dt.
                last = watch.Elapsed.TotalSeconds; // 休憩の間は働いた時間に入れない
                // OK means the countdown finished and Retry is the 5分後 button. Any other close
                // counts as a skip. A snooze leaves the counters as they are, so the break comes
                // back as soon as the snooze ends.
                if (r == DialogResult.OK) clock.Done(k);
                else if (r == DialogResult.Retry) clock.Snooze(last, 5);
                else clock.Skip(k);
            }
            int m = clock.NextMinutes(s, now);
            icon.Text = (m < 0 ? "一時停止中" : "次の休憩まで" + m + "分") + " 今日 休憩" + clock.TakenToday + " スキップ" + clock.SkippedToday;
        }
    }

    /// <summary>休憩の窓。秒読みを終えれば OK、5分後は Retry、ほかはスキップ。</summary>
    public class Break : Form
    {
        /// <summary>
        /// With left=20 the first call shows 20. Each tick shows the value and then decrements it,
        /// and the tick that shows 0 drives left to -1 and closes the window with OK about 20
        /// seconds in. Setting DialogResult is what closes the modal form. The buttons close it the
        /// same way.
        /// </summary>
        public Break(Settings s, Kind k)
        {
            int left = k == Kind.Eye ? s.EyeSeconds : s.LongBreakMinutes * 60;
            string tip = Tips.Pick(k == Kind.Eye ? Tips.Eye : Tips.Long, Environment.TickCount);
            Text = k == Kind.Eye ? "目の休憩" : "長い休憩";
            TopMost = true; StartPosition = FormStartPosition.CenterScreen;
            Label label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(label);
            Controls.Add(new Button { Text = "5分後", DialogResult = DialogResult.Retry, Dock = DockStyle.Bottom });
            Controls.Add(new Button { Text = "スキップ", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom });
            Timer timer = new Timer { Interval = 1000, Enabled = true };
            EventHandler count = (o, e) =>
            {
                label.Text = tip + "\n\nあと " + left-- + " 秒";
                if (left >= 0) return;
                timer.Stop();
                if (s.Sound) SystemSounds.Asterisk.Play();
                DialogResult = DialogResult.OK;
            };
            count(null, null);
            timer.Tick += count;
            FormClosed += (o, e) => timer.Dispose();
            // With Sound on, the chime plays when the window opens and again when the countdown
            // ends.
            if (s.Sound) SystemSounds.Asterisk.Play();
        }
    }

    /// <summary>user32 で無操作の秒数と、前面の窓が全画面か会議アプリかを調べる。</summary>
    public static class Desk
    {
        /// <summary>
        /// LastInput mirrors the two 32-bit fields of LASTINPUTINFO, which is why cbSize is 8.
        /// </summary>
        struct LastInput { public uint cbSize, dwTime; }
        struct Rect { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInput li);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out Rect r);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

        /// <summary>
        /// The subtraction is done in uint, so it still gives the elapsed milliseconds after the
        /// 32-bit tick count wraps. The integer division returns whole seconds.
        /// </summary>
        public static double Idle()
        {
            LastInput li = new LastInput { cbSize = 8 };
            GetLastInputInfo(ref li);
            return ((uint)Environment.TickCount - li.dwTime) / 1000;
        }
        /// <summary>
        /// A window counts as fullscreen when its rectangle equals the bounds of the screen it is
        /// on. A quiet app counts as busy at any size. If there is no foreground window, the result
        /// is not busy.
        /// </summary>
        public static bool Busy(Settings s)
        {
            IntPtr h = GetForegroundWindow();
            if (h == IntPtr.Zero) return false;
            Rect r; uint pid;
            GetWindowRect(h, out r);
            GetWindowThreadProcessId(h, out pid);
            return Screen.FromHandle(h).Bounds == Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom)
                || Clock.IsQuietApp(s, Process.GetProcessById((int)pid).ProcessName);
        }
    }
}
