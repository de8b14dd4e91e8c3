using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NekoBreak
{
    public class Settings
    {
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
        public static int Clamp(string key, int n)
        {
            if (key == "EyeSeconds") return Math.Max(5, Math.Min(300, n));
            if (key == "FromHour" || key == "ToHour") return Math.Max(0, Math.Min(24, n));
            return Math.Max(1, Math.Min(480, n));
        }
        public void Save(string path)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            List<string> lines = new List<string>();
            foreach (FieldInfo fi in typeof(Settings).GetFields())
            {
                if (fi.IsStatic) continue;
                lines.Add(fi.Name + "=" + Convert.ToString(fi.GetValue(this), System.Globalization.CultureInfo.InvariantCulture));
            }
            File.WriteAllLines(path, lines.ToArray());
        }
    }

    public enum Kind { None, Eye, Long }

    /// <summary>期間・アプリなどの条件を確かめる状態機械。</summary>
    public class Clock
    {
        public DateTime Day = DateTime.Today;
        public double EyeWork, LongWork;
        public double SnoozeUntil, PausedUntil;
        public int TakenToday, SkippedToday;

        public Kind Tick(Settings s, double now, double dt, double idle, bool busy)
        {
            return Tick(s, now, dt, idle, busy, DateTime.Now.Hour);
        }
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

        public static bool InHours(Settings s, int hour)
        {
            if (s.FromHour == s.ToHour || (s.FromHour == 0 && s.ToHour == 24)) return true;
            if (s.FromHour < s.ToHour) return hour >= s.FromHour && hour < s.ToHour;
            return hour >= s.FromHour || hour < s.ToHour; // 22→6 のような折り返し
        }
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
        public void Done(Kind k) { TakenToday++; Reset(k); }
        public void Skip(Kind k) { SkippedToday++; Reset(k); }
        void Reset(Kind k) { EyeWork = 0; if (k == Kind.Long) LongWork = 0; }
        public void Snooze(double now, int minutes) { SnoozeUntil = now + minutes * 60; }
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
        public static string Pick(string[] list, int seed) { return list[((seed % list.Length) + list.Length) % list.Length]; }
    }
}
