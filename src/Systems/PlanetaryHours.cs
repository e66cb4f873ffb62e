/*
 * Computes planetary hours for a birth moment and for a chosen target moment, and builds a reading
 * from them. Build splits one sunrise-to-sunrise day into 12 day hours and 12 night hours, and
 * falls back to equal hours when the Sun's rise or set is missing or out of order. DayOf picks the
 * day whose sunrise precedes a moment, and Day.HourLord walks the Chaldean order starting from the
 * weekday ruler. Compute does this for both moments, then passes the rulers to Accord, the book
 * lookups and Lilly's ripeness rule, and produces tiles, step-by-step calculation text, cards and
 * clock drawings. Clock times are shown either in zone time or in true solar time, depending on
 * the moment's IsLmt flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Astrograph.Core;
using Astrograph.Controls;
using C = System.Windows.Media.Color;

namespace Astrograph.Systems
{
    // «Часы и дни недели — халдейский порядок».
    public sealed class PlanetaryHours : NumSystem
    {
        public override int BookNo { get { return 7; } }
        public override string Name { get { return "Планетарные часы"; } }
        public override string Icon { get { return "\uE823"; } }
        /// <summary>
        /// The birth fields, followed by the target date, the target time and the question kind, in
        /// that order.
        /// </summary>
        public override Field[] Fields
        { get { return Field.Birth.Concat(new[] { Field.Target, Field.TargetTime, KindField }).ToArray(); } }

        static readonly string[] Kinds = { "Брак и любовь", "Деньги", "Путь", "Болезнь", "Суд и тяжба", "Служба и начальство", "Учёба", "Торговля", "Пропажа", "Дом и земля", "Дети", "Враги" };
        /// <summary>
        /// The default, Kinds[5], is also what Compute falls back to when the stored text matches
        /// no entry.
        /// </summary>
        static readonly Field KindField = Field.Choice("hours.kind", "Род вопроса", Kinds, Kinds[5], "для ответа по часу на выбранную дату");
        /// <summary>
        /// These three arrays are indexed by (int)DayOfWeek, so Sunday is 0; they hold the
        /// nominative, accusative and genitive forms.
        /// </summary>
        static readonly string[] WeekdayName = { "Воскресенье", "Понедельник", "Вторник", "Среда", "Четверг", "Пятница", "Суббота" };
        static readonly string[] WeekdayAcc = { "воскресенье", "понедельник", "вторник", "среду", "четверг", "пятницу", "субботу" };
        static readonly string[] WeekdayGen = { "воскресенья", "понедельника", "вторника", "среды", "четверга", "пятницы", "субботы" };

        // planet 1 — planet 2 – 1 friend, 0 neutral, –1 enemy (in Chaldean order)
        static readonly int[,] Friend = {
            {0, +1, -1, +1, -1, +1, 0 },
            {+1, 0, -1, +1, +1, +1, +1},
            {-1, -1, 0, -1, +1, -1, -1},
            {-1, +1, +1, 0, +1, +1, +1},
            {-1, +1, +1, +1, 0, +1, +1},
            {+1, +1, -1, -1, +1, 0, -1},
            {+1, +1, -1, +1, +1, -1, 0 }
        };

        /// <summary>
        /// Returns -1 for a body that is not in Planets.Chaldean, so every Friend lookup and
        /// HourLord call needs bodies from that list.
        /// </summary>
        static int Ch(Body b) { return Array.IndexOf(Planets.Chaldean, b); }

        // How two rulers of day and hour get along
        static string Accord(Body day, Body hour, out string word)
        {
            // A ruler paired with itself is decided here, so the zero diagonal of Friend is never
            // read.
            if (day == hour) { word = "Двойная сила"; return "◎ двойная сила"; }
            // The relation is read in both directions, because Friend is not symmetric: x is how
            // the day ruler treats the hour ruler, y the reverse.
            int x = Friend[Ch(day), Ch(hour)], y = Friend[Ch(hour), Ch(day)];
            if (x == 1 && y == 1) { word = "Согласие"; return "+ согласие"; }
            // Friendly one way and neutral the other. For example, x = +1 and y = 0 gives
            // "склонность".
            if ((x == 1 && y == 0) || (x == 0 && y == 1)) { word = "Склонность"; return "∼ склонность"; }
            if ((x == 1 && y == -1) || (x == -1 && y == 1)) { word = "Натянутость"; return "± натянутость"; }
            // Every other pair ends here: 0/0, any pair containing −1 without a +1, and −1/−1.
            word = "Вражда"; return "− вражда";
        }
        static string Accord(Body day, Body hour) { string w; return Accord(day, hour, out w); }

        // ---- hours of one day: hour 1 belongs to the ruler of the weekday, then the Chaldean order
        sealed class Day
        {
            public DateTime Date;     // civil date of the sunrise that opens the day
            public Body Lord;         // = the weekday ruler
            /// <summary>
            /// Holds 25 bounds, not 24. Start[24] equals NextRise, so Start[k + 1] is valid for
            /// every hour k from 0 to 23.
            /// </summary>
            public readonly double[] Start = new double[25];   // 12 daytime from sunrise, 12 nighttime from sunset
            public double Rise, Set, NextRise;
            /// <summary>
            /// When set, Rise, Set and NextRise are synthetic 6:00 / 18:00 / next 6:00 local mean
            /// solar times, not real solar events.
            /// </summary>
            public bool Equal;        // Sun does not rise or set this day: equal hours
            public double DayHour { get { return (Set - Rise) / 12.0; } }
            public double NightHour { get { return (NextRise - Set) / 12.0; } }
            /// <summary>
            /// Each hour moves one step along the Chaldean list. For example, with the lord at
            /// index 3, hour k = 5 gives index (3 + 5) % 7 = 1.
            /// </summary>
            public Body HourLord(int k) { return Planets.Chaldean[(Ch(Lord) + k) % 7]; }
            public int IndexOf(double jd)
            {
                // Intervals are half-open, so a moment exactly on a boundary belongs to the later
                // hour.
                for (int k = 0; k < 24; k++) if (jd >= Start[k] && jd < Start[k + 1]) return k;
                // A moment outside the day is clamped to the first or the last hour instead of
                // failing.
                return jd < Start[0] ? 0 : 23;
            }
        }

        /// <summary>
        /// The date's DayOfWeek alone picks the lord, so a day always gets its ruler from the civil
        /// date of its sunrise.
        /// </summary>
        static Day Build(DateTime date, Moment m)
        {
            var d = new Day { Date = date.Date, Lord = Planets.WeekdayRuler[(int)date.DayOfWeek] };
            // Julian day of local midnight converted to UT. Zone is in hours, so a zone of +3
            // subtracts 0.125 day.
            var jd0 = Ephemeris.JD(date.Year, date.Month, date.Day, 0) - m.Zone / 24.0;
            var dt2 = date.Date.AddDays(1);
            var jd1 = Ephemeris.JD(dt2.Year, dt2.Month, dt2.Day, 0) - m.Zone / 24.0;
            // Both events are searched from the same local midnight. NextRise is searched from the
            // following midnight, so night runs up to the next morning's sunrise.
            d.Rise = Ephemeris.SunRiseSet(jd0, m.Lat, m.Lon, true, -0.8333);
            d.Set = Ephemeris.SunRiseSet(jd0, m.Lat, m.Lon, false, -0.8333);
            d.NextRise = Ephemeris.SunRiseSet(jd1, m.Lat, m.Lon, true, -0.8333);
            // Polar day or night, or events returned out of order, would make the hour lengths
            // zero or negative, so such days switch to equal hours.
            if (double.IsNaN(d.Rise) || double.IsNaN(d.Set) || double.IsNaN(d.NextRise) || d.Set <= d.Rise || d.NextRise <= d.Set)
            {   // equal hours from 6:00 local time, half a day for day and for night
                d.Equal = true;
                // Longitude is turned into days at 360 degrees per day, giving 6:00 local mean
                // solar time expressed in UT.
                d.Rise = Ephemeris.JD(date.Year, date.Month, date.Day, 6) - m.Lon / 360.0;
                d.Set = d.Rise + 0.5;
                d.NextRise = d.Rise + 1.0;
            }
            // This loop also sets Start[12]. The night loop starts at k = 1, so Start[12] is not
            // overwritten, and in equal-hour mode it lands on Set.
            for (int k = 0; k <= 12; k++) d.Start[k] = d.Rise + k * d.DayHour;
            // Start[24] lands on NextRise, which closes the last night hour.
            for (int k = 1; k <= 12; k++) d.Start[12 + k] = d.Set + k * d.NightHour;
            return d;
        }

        // astrological day containing the given wall moment: a moment is in the day whose sunrise preceded it
        static Day DayOf(Moment m)
        {
            // The local civil date comes from UT plus the zone. Example: UT 02:00 with zone +3 is
            // 05:00 local; with sunrise at 05:40 local, the moment is still before sunrise.
            var d = Build(Ephemeris.FromJD(m.JdUT + m.Zone / 24.0).Date, m);
            // A moment before that sunrise belongs to the previous day's night hours, so the
            // previous date is rebuilt.
            return m.JdUT < d.Rise ? Build(d.Date.AddDays(-1), m) : d;
        }

        // displayed clock time: zone time, or true solar time for local mean time
        static DateTime Show(double jd, Moment m)
        {
            // For local mean time, longitude shifts UT to mean solar time and the equation of time
            // (in minutes, hence /1440) shifts it to true solar time.
            return m.IsLmt ? Ephemeris.FromJD(jd + m.Lon / 360.0 + Moment.EquationOfTime(jd) / 1440.0)
                           : Ephemeris.FromJD(jd + m.Zone / 24.0);
        }
        static string Hm(double jd, Moment m) { return Show(jd, m).ToString("H:mm"); }
        /// <summary>
        /// Converts a span in days to minutes with at most two decimals.
        /// </summary>
        static string Min(double days) { return (days * 1440.0).ToString("0.##", Zodiac.Ru); }
        /// <summary>
        /// Rounds to whole minutes. For example, 0.0625 day is 90 min and prints as "1 ч 30 мин =
        /// 90 мин".
        /// </summary>
        static string Span(double days) { int min = (int)Math.Round(days * 1440); return (min / 60) + " ч " + (min % 60) + " мин = " + min + " мин"; }

        /// <summary>
        /// Indices 0–11 are day hours numbered 1–12. Indices 12–23 are night hours, so k = 12 is
        /// "1-й ночной".
        /// </summary>
        static string HourName(int k) { return k >= 12 ? (k - 11) + "-й ночной" : (k + 1) + "-й дневной"; }
        static string G(Body b) { return Planets.Glyph(b); }

        public override Reading Compute(Profile p)
        {
            var birth = p.NeedBirth();
            Moment target = p.TargetMoment();
            var kind = p.Text(KindField.Key);
            // Unknown or empty stored text falls back to the same default as the field.
            if (Array.IndexOf(Kinds, kind) < 0) kind = Kinds[5];
            string measure = birth.IsLmt ? "истинное солнечное время" : "время пояса " + birth.ZoneText;

            var day = DayOf(birth);
            int bk = day.IndexOf(birth.JdUT);
            var hour = day.HourLord(bk);
            // JD differences are in days, and ×1440 turns them into minutes to the end and from
            // the start of the birth hour.
            double leftMin = (day.Start[bk + 1] - birth.JdUT) * 1440, pastMin = (birth.JdUT - day.Start[bk]) * 1440;
            // The end of the hour is checked first. For a 60-minute hour with birth 3 minutes
            // before its end, leftMin = 3 and edge = +1.
            int edge = leftMin < 5 ? +1 : pastMin < 5 ? -1 : 0;
            Body? edgeHour = null;     // near the change of hours both rulers are taken into account
            // After the last night hour, the next ruler is one more Chaldean step, the same index
            // HourLord(24) would give: (Ch(lord) + 24) % 7.
            if (edge == +1) edgeHour = bk < 23 ? day.HourLord(bk + 1) : Planets.Chaldean[(Ch(day.HourLord(23)) + 1) % 7];
            // Before the first hour, the ruler is one Chaldean step back, since (index + 6) % 7
            // equals index − 1 modulo 7.
            if (edge == -1) edgeHour = bk > 0 ? day.HourLord(bk - 1) : Planets.Chaldean[(Ch(day.Lord) + 6) % 7];

            var td = DayOf(target);
            int tk = td.IndexOf(target.JdUT);
            var now = td.HourLord(tk);
            var tc = Chart.Of(target);
            // The sign of the target chart's Ascendant selects the Lilly-rule row in RipeHours.
            int asc = Zodiac.Sign(tc.Asc);
            var book = Book;
            var ripe = RipeHours(book, asc);
            // If the book row is missing, ripe is empty and the question always reads as not ripe.
            bool questionRipe = ripe.Contains(now);

            var r = new Reading();
            r.Tiles(
                new Tile("День рождения", G(day.Lord) + " " + Planets.Name(day.Lord), WeekdayName[(int)day.Date.DayOfWeek].ToLower() + " " + day.Date.ToString("dd.MM.yyyy")),
                new Tile("Час рождения", G(hour) + " " + Planets.Name(hour), HourName(bk) + (edgeHour.HasValue ? ", у границы ♦ " + G(edgeHour.Value) : "")),
                new Tile(target.Local.Date == DateTime.Today ? "Сейчас" : "На " + target.Local.ToString("dd.MM.yyyy"),
                         "день " + G(td.Lord) + " · час " + G(now), HourName(tk) + ", " + Accord(td.Lord, now)),
                new Tile("Вопрос созрел?", questionRipe ? "да" : "нет", "Асц " + Zodiac.Names[asc] + ", владыка " + G(Zodiac.Ruler[asc])));

            // ---- portrait: a clock face of 24 sectors — hours of the day and of the night, the moment marked
            r.Portrait("Часы " + WeekdayGen[(int)td.Date.DayOfWeek] + " " + td.Date.ToString("dd.MM.yyyy"),
                () => Clock(td, target, tk, target.Local.Date == DateTime.Today ? "сейчас" : "миг"));

            // ---- calculation for the birth: sunrise, hour number, rulers, boundary, accord
            var cal = new StringBuilder();
            // bday is built on the birth's own local date; it is only used to print that date's
            // sunrise when the astrological day is the day before.
            var bLocal = birth.Local; var bday = Build(bLocal.Date, birth);
            cal.AppendLine("РОЖДЕНИЕ: " + birth);
            cal.AppendLine("1. Астрологические сутки.");
            // An astrological date earlier than the civil date means the birth came before sunrise
            // and falls in the previous day's night.
            if (day.Date < bLocal.Date)
                cal.AppendLine("   Рождение до восхода " + bLocal.ToString("dd.MM") + " (" + Hm(bday.Rise, birth) + ").");
            if (day.Date < bLocal.Date)
                cal.AppendLine("   Значит, это ещё ночь " + day.Date.ToString("dd.MM") + " — " + WeekdayName[(int)day.Date.DayOfWeek].ToUpper()
                               + ". Владыка дня: " + G(day.Lord) + " " + Planets.Name(day.Lord) + ".");
            else
                cal.AppendLine("   После восхода " + day.Date.ToString("dd.MM") + " — " + WeekdayName[(int)day.Date.DayOfWeek].ToUpper()
                               + ". Владыка дня: " + G(day.Lord) + " " + Planets.Name(day.Lord) + ".");
            cal.AppendLine("2. Мера времени: " + measure + ".");
            if (birth.IsLmt)
            {
                // The equation of time is in minutes and appears only for local-mean-time births,
                // where Hm already shows true solar time.
                double e = Moment.EquationOfTime(birth.JdUT);
                cal.AppendLine("   Местное среднее " + birth.Local.ToString("H:mm") + ", уравнение времени " + e.ToString("+0.0;−0.0", Zodiac.Ru) + " мин → истинное солнечное " + Hm(birth.JdUT, birth) + ".");
            }
            AppendDay(cal, "3.", day, birth);
            bool night = bk >= 12;
            // Night hours are counted from sunset with the night hour length; day hours from
            // sunrise with the day hour length.
            double from = night ? day.Set : day.Rise, len = night ? day.NightHour : day.DayHour;
            cal.AppendLine("4. Номер " + (night ? "ночного" : "дневного") + " часа.");
            cal.AppendLine("   От " + (night ? "заката" : "восхода") + " до рождения: "
                           + Hm(birth.JdUT, birth) + " − " + Hm(from, birth) + " = " + Span(birth.JdUT - from) + ".");
            // Elapsed time in hour lengths. For example, 150 min into 60-minute hours gives 2.50,
            // so the 3rd hour is running, matching bk % 12 + 1.
            double position = (birth.JdUT - from) / len;
            cal.AppendLine("   " + Min(birth.JdUT - from) + " : " + Min(len) + " = " + position.ToString("0.00", Zodiac.Ru)
                           + " → идёт " + (bk % 12 + 1) + "-й " + (night ? "ночной" : "дневной") + " час.");
            cal.AppendLine("5. Часы " + WeekdayGen[(int)day.Date.DayOfWeek] + " (от " + G(day.Lord) + " по халдейскому порядку):");
            AppendList(cal, day, birth);
            cal.AppendLine("   " + HourName(bk) + " час — " + G(hour) + " " + Planets.Name(hour) + ", от " + Hm(day.Start[bk], birth) + " до " + Hm(day.Start[bk + 1], birth) + ".");
            // Printed only when another hour follows within this day's table.
            if (bk < 23) cal.AppendLine("   Рождение в " + Hm(birth.JdUT, birth) + " — за " + Math.Round(leftMin) + " мин до часа "
                              + WestBookKit.Gen(day.HourLord(bk + 1)) + ", через " + Math.Round(pastMin) + " мин от начала своего часа.");
            // edgeHour.Value is read only when edge is non-zero, which is exactly when it was
            // assigned.
            cal.AppendLine("   Граница (меньше пяти минут): " + (edge == +1 ? "да — наступающий час " + G(edgeHour.Value) + " «стучится в дверь»"
                             : edge == -1 ? "да — уходящий час " + G(edgeHour.Value) + " даёт основу" : "нет"));
            cal.AppendLine("6. Лад дня и часа: " + G(day.Lord) + " и " + G(hour) + " → " + Accord(day.Lord, hour) + ".");
            if (bk < 23) cal.AppendLine("   Следующий час: " + G(day.Lord) + " и " + G(day.HourLord(bk + 1)) + " → " + Accord(day.Lord, day.HourLord(bk + 1)) + ".");
            cal.Append("ИТОГ: день " + WestBookKit.Gen(day.Lord) + ", час " + WestBookKit.Gen(hour) + (edgeHour.HasValue ? "; у границы — час " + WestBookKit.Gen(edgeHour.Value) : "") + ".");
            r.Calc("Расчёт часа рождения", cal.ToString());

            // ---- calculation for the chosen date: sunrise, hour number, rulers, rule of ripeness
            var cend = new StringBuilder();
            // The target is computed with the birth place coordinates, and the text says so.
            cend.AppendLine("НА ДАТУ: " + target.Local.ToString("dd.MM.yyyy HH:mm") + " (" + target.ZoneText + "), место рождения");
            cend.AppendLine("Астрологические сутки: " + WeekdayName[(int)td.Date.DayOfWeek].ToLower() + " " + td.Date.ToString("dd.MM") + ", владыка дня " + G(td.Lord) + " " + Planets.Name(td.Lord));
            AppendDay(cend, "", td, target);
            // Uses the target's own Day and hour index, not the birth's.
            cend.AppendLine("Сейчас " + Hm(target.JdUT, target) + " → " + HourName(tk) + " час, " + G(now) + " " + Planets.Name(now) + " (" + Hm(td.Start[tk], target) + "–" + Hm(td.Start[tk + 1], target) + ")");
            cend.AppendLine("Лад: " + G(td.Lord) + " и " + G(now) + " → " + Accord(td.Lord, now));
            cend.AppendLine("Правило Лилли: восходит " + Zodiac.Names[asc] + " (" + Zodiac.Short(tc.Asc) + "), владыка " + G(Zodiac.Ruler[asc]) + ";");
            // Lists the glyphs of all ripe rulers and compares them with the current hour's ruler.
            cend.Append("  созревшие часы: " + string.Join(" ", ripe.Select(G)) + " → час " + G(now) + (questionRipe ? ": вопрос созрел" : ": вопрос не созрел"));
            r.Calc("Часы на дату", cend.ToString());

            // ---- interpretation from the book by the rulers of the hour and of the day
            r.Head("Рождение: день " + WestBookKit.Gen(day.Lord) + ", час " + WestBookKit.Gen(hour),
                   "владыка часа открывает печать души, владыка дня — общий фон");
            r.Card(WestBookKit.Find(book, G(hour) + " " + Planets.Name(hour), "Рождённый в час", true), Tone.Gold,
                   "Рождённый в час " + WestBookKit.Gen(hour));
            r.Card(WestBookKit.Find(book, G(day.Lord) + " " + Planets.Name(day.Lord), "Как владыка дня", true), Tone.Azure,
                   "День " + WestBookKit.Gen(day.Lord) + " — фон жизни");
            // Each Combination call adds three cards: the day-and-hour entry, the pair row and the
            // accord paragraph.
            Combination(book, r, day.Lord, hour, Tone.Gold);
            if (edgeHour.HasValue)
            {
                r.Note((edge == +1 ? "Наступающий" : "Уходящий") + " час " + WestBookKit.Gen(edgeHour.Value)
                       + ": рождение у границы часов, по правилу учитываются оба светила.");
                // The neighbouring hour at a boundary gets a second full combination in a
                // different tone.
                Combination(book, r, day.Lord, edgeHour.Value, Tone.Rose);
            }

            r.Head((target.Local.Date == DateTime.Today ? "Сейчас: " : "На " + target.Local.ToString("dd.MM.yyyy") + ": ")
                   + "день " + WestBookKit.Gen(td.Lord) + ", час " + WestBookKit.Gen(now),
                   "владыка часа решает, что удастся начать сейчас; владыка дня — погода, в которой идёт путник");
            r.Card(WestBookKit.Find(book, G(now) + " " + Planets.Name(now), "Что начинать в час", true), Tone.Gold,
                   "Что начинать в час " + WestBookKit.Gen(now));
            r.Card(WestBookKit.Find(book, G(now) + " " + Planets.Name(now), "Чего избегать", true), Tone.Rose,
                   "Чего избегать в час " + WestBookKit.Gen(now));
            r.Card(WestBookKit.Find(book, G(now) + " " + Planets.Name(now), "Вопрос, заданный в час", true), Tone.Azure,
                   "Вопрос, заданный в час " + WestBookKit.Gen(now));
            r.Card(WestBookKit.Find(book, "Вопрос в час " + G(now) + " " + WestBookKit.Gen(now), kind), Tone.Gold,
                   "Ответ по часу: " + kind.ToLower());
            // The day-lord card is added only when it differs, because the birth day's lord
            // already has the same card above.
            if (td.Lord != day.Lord)
                r.Card(WestBookKit.Find(book, G(td.Lord) + " " + Planets.Name(td.Lord), "Как владыка дня", true), Tone.Azure,
                       "День " + WestBookKit.Gen(td.Lord));
            Combination(book, r, td.Lord, now, Tone.Azure);
            r.Card(questionRipe ? "Правило Лилли: вопрос созрел" : "Правило Лилли: вопрос не созрел",
                   WestBookKit.Paras(book, "Правило Лилли").FirstOrDefault(), questionRipe ? Tone.Gold : Tone.Rose);

            // ---- pictures: the clock of the birth day; tables of the day hours and of the night hours
            r.Visual("Часы рождения: сутки " + WeekdayGen[(int)day.Date.DayOfWeek] + " " + day.Date.ToString("dd.MM.yyyy"), () => Clock(day, birth, bk, "рождение"));
            // Both tables describe the target day and mark the target hour; the tables are built
            // only when the visuals are rendered.
            r.Visual("Дневные часы " + td.Date.ToString("dd.MM.yyyy"),
                () => Vis.Table(new[] { "Час", "Начало", "Владыка", "Лад с днём" }, Rows(td, target, 0, tk)));
            r.Visual("Ночные часы", () => Vis.Table(new[] { "Час", "Начало", "Владыка", "Лад с днём" }, Rows(td, target, 12, tk)));
            return r;
        }

        /// <summary>
        /// Builds 12 rows starting at index from. now runs from 0 to 23, so only the table that
        /// contains it shows the ▶ marker.
        /// </summary>
        static List<string[]> Rows(Day d, Moment m, int from, int now)
        {
            var rows = new List<string[]>();
            for (int k = from; k < from + 12; k++)
            {
                var p = d.HourLord(k);
                rows.Add(new[] { (k == now ? "▶ " : "") + HourName(k), Hm(d.Start[k], m), G(p) + " " + Planets.Name(p), Accord(d.Lord, p) });
            }
            return rows;
        }
        static void AppendDay(StringBuilder sb, string num, Day d, Moment m)
        {
            // With an empty number there is no prefix and no indent, which is how the target
            // section calls it.
            string lead = num.Length > 0 ? num + " " : "", sub = num.Length > 0 ? "   " : "";
            if (d.Equal) sb.AppendLine(lead + "Солнце в эти сутки не восходит или не заходит: равные часы от 6:00 местного солнечного времени.");
            // The same sentence is reworded for equal hours, naming day, night and next-day starts
            // instead of sunrise and sunset.
            sb.AppendLine((d.Equal ? sub : lead) + (d.Equal ? "Начало дня " : "Восход ") + d.Date.ToString("dd.MM") + " " + Hm(d.Rise, m)
                          + (d.Equal ? ", начало ночи " : ", закат ") + Hm(d.Set, m)
                          + (d.Equal ? ", начало следующего дня " : ", восход ") + d.Date.AddDays(1).ToString("dd.MM") + " " + Hm(d.NextRise, m) + ".");
            sb.AppendLine(sub + "День = " + Hm(d.Set, m) + " − " + Hm(d.Rise, m) + " = " + Span(d.Set - d.Rise) + " → дневной час " + Min(d.DayHour) + " мин.");
            // "+ 24:00" shows the arithmetic across midnight, but the value comes straight from
            // the JD difference, so it needs no wrap.
            sb.AppendLine(sub + "Ночь = " + Hm(d.NextRise, m) + " + 24:00 − " + Hm(d.Set, m) + " = " + Span(d.NextRise - d.Set) + " → ночной час " + Min(d.NightHour) + " мин.");
        }
        static void AppendList(StringBuilder sb, Day d, Moment m)
        {
            sb.Append("   дневные:");
            for (int k = 0; k < 12; k++) sb.Append(" " + (k + 1) + G(d.HourLord(k)));
            sb.AppendLine();
            sb.Append("   ночные: ");
            for (int k = 12; k < 24; k++)
            {
                sb.Append(" " + (k - 11) + G(d.HourLord(k)) + " " + Hm(d.Start[k], m));
                // Breaks the night list after the 6th night hour and pads the next line so it
                // stays aligned under the first entries.
                if (k == 17) sb.Append("\n           ");
            }
            sb.AppendLine();
        }

        // the day-and-hour combination from the book, with the pair row and the accord paragraph
        static void Combination(Book b, Reading r, Body day, Body hour, Tone tone)
        {
            string word; string accord = Accord(day, hour, out word);
            // Precondition: day must appear in Planets.WeekdayRuler; its index picks the weekday
            // name used in the entry key.
            int dow = Array.IndexOf(Planets.WeekdayRuler, day);
            var entry = WestBookKit.Find(b, "Сорок девять сочетаний дня и часа — полное", WeekdayName[dow] + " " + G(day) + " · час " + G(hour) + " " + WestBookKit.Gen(hour), false);
            r.Card(entry, tone, entry != null ? entry.Key : null);
            // Sorting the pair by Chaldean index makes each unordered pair map to one row key. For
            // example, Ch(day) = 4 and Ch(hour) = 1 give the key hour then day.
            var lower = Ch(day) <= Ch(hour) ? day : hour; var upper = Ch(day) <= Ch(hour) ? hour : day;
            var rel = WestBookKit.Row(b, "Дружба и вражда светил попарно", G(lower) + " " + G(upper));
            WestBookKit.RowCard(r, rel, 4, Tone.Azure, "Пара " + G(lower) + " " + G(upper) + ": " + accord);
            // Finds the paragraph that begins with the accord word and a period, such as
            // "Согласие.".
            r.Card("Лад: " + accord, WestBookKit.Lead(WestBookKit.Para(b, "Согласие владыки дня и владыки часа", word + ".")), Tone.Azure);
        }

        static List<Body> RipeHours(Book b, int ascSign)
        {
            // Looks up the row by the Ascendant sign's glyph; the third cell lists the ripe hour
            // rulers as glyphs.
            var ripe = new List<Body>(); var row = WestBookKit.Row(b, "Правило Лилли", Zodiac.Glyphs[ascSign]);
            if (row == null || row.Count < 3) return ripe;
            // A ruler is ripe if its glyph appears anywhere in that cell.
            foreach (var pl in Planets.Seven) if (row[2].Contains(G(pl))) ripe.Add(pl);
            return ripe;
        }
        static C Gold { get { return Schemes.Gold; } }
        static C Azure { get { return Schemes.Azure; } }
        static C Rose { get { return Schemes.Rose; } }
        static C Ink { get { return Schemes.Ink; } }
        static C Dim { get { return Schemes.Dim; } }
        /// <summary>
        /// Sun and Jupiter share gold, Moon and Venus share azure, Mars uses rose; Saturn and every
        /// other body get fixed RGB values.
        /// </summary>
        static C ToneOf(Body l)
        { switch (l) { case Body.Sun: case Body.Jupiter: return Gold; case Body.Saturn: return C.FromRgb(0xB8, 0xA8, 0xE8); case Body.Mars: return Rose; case Body.Moon: case Body.Venus: return Azure; default: return C.FromRgb(0x9F, 0xE0, 0xC8); } }

        // planetary clock face (620 × 630): twelve sectors of the day from sunrise, twelve of the night from sunset,
        // each marked with the number of its hour, its ruler and the starting time
        static FrameworkElement Clock(Day d, Moment m, int now, string mark)
        {
            var cv = Schemes.New(620, 630);
            WestBookKit.Halo(cv, 310, 316, 302, Azure);
            // Maps a JD to the displayed clock hour, 0 to 24, in the same time measure as the
            // text.
            Func<double, double> lh = jd => Show(jd, m).TimeOfDay.TotalHours;
            // Hour 12 maps to angle 0, at the top; hours increase clockwise on screen, so 18:00 is
            // on the right and midnight at the bottom.
            Func<double, double, Point> pt = (h, rr) => { double a = (h - 12) / 24 * 2 * Math.PI; return new Point(310 + rr * Math.Sin(a), 316 - rr * Math.Cos(a)); };
            for (int k = 0; k < 24; k++)
            {
                // A sector that crosses midnight wraps its end hour. For example, 23:30–0:40
                // becomes 23.5–24.67.
                double a = lh(d.Start[k]), e = lh(d.Start[k + 1]); if (e < a) e += 24;
                var pl = d.HourLord(k); var t = ToneOf(pl); bool cur = k == now;
                // Fill opacity is highest for the current hour, lower for day hours and lowest for
                // night hours.
                var sector = Sector(cv, pt, a, e, 150, 262, C.FromArgb(cur ? (byte)0x55 : k < 12 ? (byte)0x26 : (byte)0x12, t.R, t.G, t.B),
                                    cur ? Gold : C.FromArgb(0x70, Gold.R, Gold.G, Gold.B), cur ? 2.0 : 0.8);
                if (cur) sector.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 0, Color = Gold, Opacity = 0.75 };
                // Glyphs sit midway between the 150 and 262 rings at radius 218; day glyphs are
                // drawn larger than night glyphs.
                var g = pt((a + e) / 2, 218); Wheel.Glyph(cv, g, Planets.Glyph(pl), k < 12 ? 24 : 19, t, HourName(k) + " час — " + Planets.Name(pl));
                var num = pt((a + e) / 2, 166); WestBookKit.Label(cv, num.X, num.Y - 8, (k % 12 + 1).ToString(), 11, k < 12 ? Ink : Dim, 30, false);
                // Start times are placed just outside the outer ring, at the sector's opening
                // edge.
                var st = pt(a, 278); WestBookKit.Label(cv, st.X, st.Y - 8, Show(d.Start[k], m).ToString("H:mm"), 10, Dim, 44, false);
            }
            Schemes.Ring(cv, 310, 316, 262, C.FromArgb(0xB0, Gold.R, Gold.G, Gold.B), 1.3);
            Schemes.Ring(cv, 310, 316, 150, C.FromArgb(0x90, Gold.R, Gold.G, Gold.B), 1.0);
            var srise = pt(lh(d.Rise), 262); var sset = pt(lh(d.Set), 262);
            // A chord joins the sunrise and sunset points on the outer ring.
            Schemes.Line(cv, srise.X, srise.Y, sset.X, sset.Y, C.FromArgb(0x60, Azure.R, Azure.G, Azure.B), 1, true);
            // The needle spans the radii from 96 to 264 at the marked moment's displayed hour.
            double now0 = lh(m.JdUT); var needle = pt(now0, 264); var tail = pt(now0, 96);
            Schemes.Line(cv, tail.X, tail.Y, needle.X, needle.Y, Rose, 2.6, false);
            WestBookKit.Dot(cv, needle.X, needle.Y, 5, Rose);
            WestBookKit.Label(cv, 310, 372, mark + " " + Show(m.JdUT, m).ToString("H:mm"), 13, Rose, 130, true);
            // The central disk is drawn after the needle, so the needle appears to start at the
            // disk's rim.
            Schemes.Disk(cv, 310, 316, 96, Gold);
            Wheel.Glyph(cv, new Point(310, 298), Planets.Glyph(d.Lord), 50, Gold, "Владыка дня — " + Planets.Name(d.Lord));
            WestBookKit.Label(cv, 310, 332, WeekdayName[(int)d.Date.DayOfWeek], 14, Ink, 150, true);
            WestBookKit.Label(cv, 310, 350, d.Date.ToString("dd.MM.yyyy"), 12, Dim, 150, false);
            WestBookKit.Label(cv, 310, 14, "полдень", 11, Dim, 100, false);
            return cv;
        }
        static Path Sector(Canvas cv, Func<double, double, Point> at, double a, double e, double r1, double r2, C fill, C stroke, double thick)
        {
            // The large-arc flag is needed for a sector spanning more than 12 hours, that is, more
            // than half the circle.
            bool big = e - a > 12;
            // The outline starts on the inner ring, goes out, runs clockwise along the outer ring,
            // comes back in, and returns counter-clockwise along the inner ring.
            var fig = new PathFigure { StartPoint = at(a, r1), IsClosed = true };
            fig.Segments.Add(new LineSegment(at(a, r2), true));
            fig.Segments.Add(new ArcSegment(at(e, r2), new Size(r2, r2), 0, big, SweepDirection.Clockwise, true));
            fig.Segments.Add(new LineSegment(at(e, r1), true));
            fig.Segments.Add(new ArcSegment(at(a, r1), new Size(r1, r1), 0, big, SweepDirection.Counterclockwise, true));
            var geo = new PathGeometry(); geo.Figures.Add(fig);
            var path = new Path { Data = geo, Fill = new SolidColorBrush(fill), Stroke = new SolidColorBrush(stroke), StrokeThickness = thick };
            cv.Children.Add(path); return path;
        }
    }
}
