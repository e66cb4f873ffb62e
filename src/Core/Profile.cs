using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Astrograph.Core
{
    /// <summary>
    /// Данные, введённые человеком. Сохраняются между сеансами
    /// и между приборами: один раз внёс, все числят. Общие у всех числителей:
    /// кто, где, во сколько родился, когда спрашивают.
    /// </summary>
    public sealed class Profile
    {
        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Astrograph");
        /// <summary>
        /// Values are kept as key=value lines in a single UTF-8 file under the per-user application
        /// data folder.
        /// </summary>
        private static readonly string FilePath = Path.Combine(Folder, "profile.txt");

        /// <summary>Единая для всего набора случайность. Сохранять незачем — каждый бросок разный по определению.</summary>
        public static readonly Random Dice = new Random();

        /// <summary>
        /// Raw values by field key; this dictionary also holds loaded keys for fields that no
        /// system has registered yet.
        /// </summary>
        private readonly Dictionary<string, string> _v = new Dictionary<string, string>();
        private readonly Dictionary<string, Field> _known = new Dictionary<string, Field>();

        /// <summary>Поле попадает сюда, когда его показывают хоть одному числителю.</summary>
        public void Register(Field f)
        {
            // Registering again replaces the field description but never overwrites a value that
            // was already loaded or typed.
            _known[f.Key] = f;
            if (!_v.ContainsKey(f.Key)) _v[f.Key] = f.Default ?? "";
        }

        public string this[string key]
        {
            get { return _v.TryGetValue(key, out string s) ? (s ?? "") : ""; }
            set
            {
                // Changed fires only on a real change; null and empty count as equal, so clearing
                // an empty field raises nothing.
                if (this[key] == (value ?? "")) return;
                _v[key] = value ?? "";
                if (Changed != null) Changed();
            }
        }

        public event Action Changed;

        public void Reset(IEnumerable<Field> fields)
        {
            // All listed fields go back to their defaults, and Changed fires once rather than once
            // per field.
            foreach (var f in fields) _v[f.Key] = f.Default ?? "";
            if (Changed != null) Changed();
        }

        // ---- чтение с разбиранием и проверкой ---------------------------
        public string Text(string key) => this[key].Trim();

        public string NeedText(Field f)
        {
            var s = Text(f.Key);
            if (s.Length == 0) throw new NeedInput("Заполните поле «" + f.Label + "».");
            return s;
        }

        public DateTime? Date(string key)
        {
            var s = Text(key);
            if (s.Length == 0) return null;
            // The parse is culture-invariant and exact: "10.07.1856", "1856-7-10" and "10.07.56"
            // are read; anything else gives null.
            var fmts = new[] { "d.M.yyyy", "dd.MM.yyyy", "d.M.yy", "d/M/yyyy", "d-M-yyyy", "yyyy-M-d" };
            if (DateTime.TryParseExact(s, fmts, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
            return null;
        }

        public DateTime NeedDate(Field f)
        {
            // Empty input and unreadable input get different messages, so emptiness is checked
            // before parsing.
            if (Text(f.Key).Length == 0) throw new NeedInput("Укажите поле «" + f.Label + "» в виде ДД.ММ.ГГГГ.");
            var d = Date(f.Key);
            if (d == null) throw new NeedInput("Не удалось прочесть дату в поле «" + f.Label + "». Пишите ДД.ММ.ГГГГ, например 10.07.1856.");
            return d.Value;
        }

        public DateTime TargetDate() => Date(Field.Target.Key) ?? DateTime.Today;

        /// <summary>Пустое или непрочитанное время — null.</summary>
        public TimeSpan? Clock(string key)
        {
            // Dots, commas and spaces become colons, so "14.35", "14,35" and "14 35" are all read
            // as 14:35.
            var s = Text(key).Replace('.', ':').Replace(',', ':').Replace(' ', ':');
            if (s.Length == 0) return null;
            var p = s.Split(':');
            int m = 0, ss = 0;
            // A missing part counts as zero ("14" is 14:00), but an empty part such as "14:" fails
            // the parse and gives null.
            if (!int.TryParse(p[0], out int h) || (p.Length > 1 && !int.TryParse(p[1], out m))
                || (p.Length > 2 && !int.TryParse(p[2], out ss)))
                return null;
            // Hour 24 is accepted and makes a one-day span, so adding it to a date moves to the
            // next midnight.
            if (h < 0 || h > 24 || m < 0 || m > 59 || ss < 0 || ss > 59) return null;
            return new TimeSpan(h, m, ss);
        }

        /// <summary>Дата, время, пояс и место момента из набранных Полей. Без времени дня не построить — NeedInput.</summary>
        public Moment NeedMoment(Field date, Field time, Field lat, Field lon, Field zone, Field place = null)
        {
            var d = NeedDate(date);
            var clock = Clock(time.Key);
            if (clock == null) throw new NeedInput("Укажите поле «" + time.Label + "» в виде ЧЧ:ММ, например 00:00 или 14:35.");

            // The true and false arguments tell TryAngle whether it is reading latitude or
            // longitude.
            if (!Moment.TryAngle(Text(lat.Key), true, out double la))
                throw new NeedInput("Не удалось прочесть широту. Пишите 44°34′ с. или 44.57 (южная — «ю.» или минус).");
            if (!Moment.TryAngle(Text(lon.Key), false, out double lo))
                throw new NeedInput("Не удалось прочесть долготу. Пишите 15°19′ в. или 15.32 (западная — «з.» или минус).");
            // The parsed longitude is passed in because LMT is derived from it.
            if (!Moment.TryZone(Text(zone.Key), lo, out double zo, out bool asLmt))
                throw new NeedInput("Не удалось прочесть пояс. Пишите LMT, +3, UTC−5 или +5:30.");

            var m = Moment.Of(d.Add(clock.Value), zo, la, lo, place == null ? null : Text(place.Key));
            // IsLmt is set after Moment.Of so the moment records whether the zone came from LMT.
            m.IsLmt = asLmt;
            return m;
        }

        /// <summary>Обязательный момент рождения (NeedInput, если каких-то данных нет).</summary>
        public Moment NeedBirth() => NeedMoment(Field.Date, Field.Time, Field.Lat, Field.Lon, Field.Zone, Field.Place);

        /// <summary>
        /// Момент для «на какую дату» в поясе и месте рождения. Пусто — сейчас;
        /// только дата — полдень этого дня (для даты сегодня — сейчас);
        /// только время — указанный час сегодня.
        /// </summary>
        public Moment TargetMoment()
        {
            // The target moment reuses the birth zone and place, so missing birth data raises
            // NeedInput here too.
            var birth = NeedBirth();
            var date = Date(Field.Target.Key);
            var clock = Clock(Field.TargetTime.Key);
            var now = DateTime.Now;
            // Час берётся не только когда указаны обе части: только дата — полдень этого дня
            // (для даты сегодня — с текущим временем), только время — указанный час (сегодня).
            DateTime local = date == null
                ? (clock != null ? now.Date.Add(clock.Value) : now)
                : date.Value.Add(clock ?? (date.Value.Date == now.Date ? now.TimeOfDay : new TimeSpan(12, 0, 0)));
            double zone = birth.Zone;

            // Без времени и без даты (или с сегодняшней) — «прямо сейчас в этом поясе».
            if (clock == null && (date == null || date.Value.Date == now.Date))
            {
                // The current instant is taken in UT and then shifted by the birth zone (hours /
                // 24 = days). Local therefore shows birth-zone time, not the machine's clock.
                double jd = Ephemeris.JD(now.ToUniversalTime());
                return new Moment
                {
                    Local = DateTime.SpecifyKind(Ephemeris.FromJD(jd + zone / 24.0), DateTimeKind.Unspecified),
                    Zone = zone, Lat = birth.Lat, Lon = birth.Lon, Place = birth.Place, IsLmt = birth.IsLmt, JdUT = jd
                };
            }
            var m = Moment.Of(local, zone, birth.Lat, birth.Lon, birth.Place);
            m.IsLmt = birth.IsLmt;
            return m;
        }

        /// <summary>
        /// Any value other than exactly "женский", including an empty one, counts as male.
        /// </summary>
        public bool Male => Text(Field.Sex.Key) != "женский";

        // ---- файл ------------------------------------------------------
        public static Profile Load()
        {
            var p = new Profile();
            try
            {
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        // A line is split at its first '=' only, so values may contain '='; lines
                        // with no key, or no '=', are skipped.
                        int i = line.IndexOf('=');
                        // Loaded values skip Register, which is why Register must not overwrite
                        // existing keys.
                        if (i > 0) p._v[line.Substring(0, i)] = line.Substring(i + 1).Replace("\\n", "\n");
                    }
            }
            catch { /* нечитаемый файл — стартуем с пустого */ }
            return p;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var lines = new List<string>();
                // Newlines are escaped as \n so that each value stays on a single line of the
                // file.
                foreach (var kv in _v) lines.Add(kv.Key + "=" + (kv.Value ?? "").Replace("\n", "\\n"));
                File.WriteAllLines(FilePath, lines, Encoding.UTF8);
            }
            catch { /* не записалось — не беда */ }
        }
    }
}
