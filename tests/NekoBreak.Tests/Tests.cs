/*
 * Tests for Settings persistence and clamping and for how Clock turns worked and idle seconds into
 * break kinds and counters. Each test builds its own Settings and Clock, drives Clock.Tick through
 * the helper with chosen times, idle seconds, busy flag and hour, and then asserts on the returned
 * Kind and the clock's fields.
 */
using System.IO;
using Xunit;
using static NekoBreak.Kind;

namespace NekoBreak.Tests
{
    public class Tests
    {
        /// <summary>
        /// Defaults of no elapsed time, no idle, not busy and hour 12 let each call pass only the
        /// inputs that matter.
        /// </summary>
        static Kind Tick(Clock c, Settings s, double now, double dt = 0, double idle = 0, bool busy = false, int hour = 12) { return c.Tick(s, now, dt, idle, busy, hour); }

        [Fact]
        public void SettingsSaveLoadAndClamp()
        {
            // The random folder means the file does not exist yet, so the first Load must fall
            // back to defaults.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.ini");
            Assert.Equal(20, Settings.Load(path).EyeMinutes);
            new Settings { EyeMinutes = 7, Sound = true, QuietApps = "vlc" }.Save(path);
            Settings s = Settings.Load(path);
            Assert.Equal(new object[] { 7, true, "vlc" }, new object[] { s.EyeMinutes, s.Sound, s.QuietApps });
            // Out-of-range values are clamped (1 to 5, 30 to 24, 999 to 480). Bad or unknown lines
            // are ignored, so EyeMinutes and EyeOn keep their defaults.
            File.WriteAllLines(path, new[] { "EyeSeconds=1", "FromHour=30", "LongMinutes=999", "Nope=3", "EyeMinutes=x", "EyeOn=x", "x" });
            s = Settings.Load(path);
            Assert.Equal(new object[] { 5, 24, 480, 20, true }, new object[] { s.EyeSeconds, s.FromHour, s.LongMinutes, s.EyeMinutes, s.EyeOn });
        }

        [Fact]
        public void TickCountsOnlyActiveWork()
        {
            Settings s = new Settings { EyeMinutes = 1, LongMinutes = 2 };
            Clock c = new Clock();
            // 59 worked seconds stay under the one-minute interval; one more second reaches 60 and
            // yields Eye.
            Assert.Equal(None, Tick(c, s, 0, 59));
            Assert.Equal(Eye, Tick(c, s, 1, 1));
            Assert.Equal(Eye, Tick(c, s, 2, 30, 60));
            Assert.Equal(Long, Tick(c, s, 3, 60));
            // 300 idle seconds clear both work counters and count one taken break.
            Assert.Equal(None, Tick(c, s, 4, 1, 300));
            Assert.Equal(new double[] { 0, 0, 1 }, new double[] { c.EyeWork, c.LongWork, c.TakenToday });
            Tick(c, s, 5, 30);
            // A second long idle after only 30 worked seconds leaves TakenToday at 1.
            Tick(c, s, 6, 1, 300);
            Assert.Equal(1, c.TakenToday);
        }

        [Fact]
        public void TickGivesNoneWhenSnoozedPausedBusyOffHoursOrOff()
        {
            Settings s = new Settings { EyeMinutes = 1 };
            Clock c = new Clock { EyeWork = 60 };
            // From time 0, the break stays held back at 299 and comes due at 300.
            c.Snooze(0, 5);
            Assert.Equal(None, Tick(c, s, 299));
            Assert.Equal(None, Tick(c, s, 300, busy: true));
            s.SkipFullscreen = false;
            Assert.Equal(Eye, Tick(c, s, 300, busy: true));
            c.PausedUntil = 400;
            Assert.Equal(None, Tick(c, s, 399));
            // A pause of -1 still blocks at time 9999.
            c.PausedUntil = -1;
            Assert.Equal(None, Tick(c, s, 9999));
            c.PausedUntil = 0; s.FromHour = 9; s.ToHour = 17;
            // Hour 17 falls outside 9–17, so the end hour is exclusive.
            Assert.Equal(None, Tick(c, s, 500, hour: 17));
            // This window wraps past midnight: hour 12 is outside it and hour 3 is inside.
            s.FromHour = 22; s.ToHour = 6;
            Assert.Equal(None, Tick(c, s, 500, hour: 12));
            Assert.Equal(Eye, Tick(c, s, 500, hour: 3));
            c.LongWork = 9999; s.LongOn = false;
            Assert.Equal(Eye, Tick(c, s, 500, hour: 23));
            s.EyeOn = false;
            Assert.Equal(None, Tick(c, s, 500, hour: 23));
        }

        [Fact]
        public void DoneAndSkipCountAndReset()
        {
            Clock c = new Clock { EyeWork = 100, LongWork = 100 };
            c.Done(Eye);
            Assert.Equal(new double[] { 0, 100 }, new[] { c.EyeWork, c.LongWork });
            c.Skip(Long);
            Assert.Equal(new double[] { 0, 0, 1, 1 }, new double[] { c.EyeWork, c.LongWork, c.TakenToday, c.SkippedToday });
        }

        [Fact]
        public void NextMinutesToNearerBreak()
        {
            Settings s = new Settings();
            Clock c = new Clock { EyeWork = 61, LongWork = 2000 };
            // From defaults, 61 seconds worked leaves 19 minutes to the eye break.
            Assert.Equal(19, c.NextMinutes(s, 0));
            s.EyeOn = false;
            Assert.Equal(27, c.NextMinutes(s, 0));
            s.LongOn = false;
            Assert.Equal(-1, c.NextMinutes(s, 0));
            s.EyeOn = true; c.PausedUntil = 10;
            Assert.Equal(-1, c.NextMinutes(s, 5));
        }

        [Fact]
        public void QuietAppsAndTips()
        {
            // Names split on the ideographic comma and spaces. "ZOOM" matches "Zoom.exe", while a
            // prefix or an empty name does not.
            Settings s = new Settings { QuietApps = "Zoom.exe、 obs" };
            Assert.Equal(new[] { true, true, false, false }, new[] { Clock.IsQuietApp(s, "ZOOM"), Clock.IsQuietApp(s, "obs"), Clock.IsQuietApp(s, "zoo"), Clock.IsQuietApp(s, "") });
            Assert.Equal(Tips.Eye[3], Tips.Pick(Tips.Eye, -1));
        }
    }
}
