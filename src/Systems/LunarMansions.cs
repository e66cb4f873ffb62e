/*
 * Works out which of the 28 lunar mansions (equal 360/28° slices of the ecliptic) the Moon
 * occupies at birth and at a target moment, and turns that into a reading. Make fills an At record
 * per moment: the exact slice, an "echo" neighbour near a slice edge, a sign-and-third table
 * lookup and a Sun-date-plus-Moon-age count. Compute then builds tiles, a wheel drawing, a
 * step-by-step calculation text and book cards from those records. Book entries are looked up by
 * keys of the form "number. name" shared by Compute, Explain, WaxWane and Kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>«Стоянки Луны» (28)</summary>
    public sealed class LunarMansions : NumSystem
    {
        /// <summary>
        /// Fixed identity of this system; BookNo selects which book the base class exposes as Book.
        /// </summary>
        public override int BookNo => 8;
        public override string Name => "Стоянки Луны";
        public override string Icon => "\uE708";

        /// <summary>
        /// The birth fields plus a target date and time, so Compute can read both moments.
        /// </summary>
        public override Field[] Fields => Field.Birth.Concat(new[] { Field.Target, Field.TargetTime }).ToArray();

        /// <summary>
        /// Width of one mansion, about 12.857°; every longitude-to-mansion conversion divides by
        /// it.
        /// </summary>
        const double Step = 360.0 / 28;   // 12°51′ — шаг стоянки

        /// <summary>
        /// Indexed by mansion number minus one (0..27) everywhere in the class.
        /// </summary>
        static readonly string[] Names =
        {
            "Альнатх", "Альботайн", "Ас-Сурайя", "Альдебаран", "Аль-Хакаа", "Аль-Хана", "Аз-Зира",
            "Ан-Насра", "Ат-Тарф", "Аль-Джабха", "Аз-Зубра", "Ас-Сарфа", "Аль-Ауа", "Ас-Симак",
            "Аль-Гафр", "Аз-Зубана", "Аль-Иклиль", "Аль-Кальб", "Аш-Шаула", "Ан-Нааим", "Аль-Балда",
            "Саад ад-Дабих", "Саад Була", "Саад ас-Сууд", "Саад аль-Ахбия", "Аль-Фарг аль-Мукаддам",
            "Аль-Фарг аль-Муаххар", "Батн аль-Хут"
        };

        /// <summary>природа: 1 — благая, 0 — смешанная, −1 — злая</summary>
        static readonly int[] Nature =
        {
            -1, 0, 1, -1, 1, 0, 1, 0, -1, 1, 1, 0, 1, 1, -1, -1, 1, -1, -1, 0, 1, 0, 0, 1, -1, 0, 0, 1
        };

        /// <summary>
        /// Display wording per mansion, also indexed by mansion number minus one; tiles, headings
        /// and the table use this rather than Nature.
        /// </summary>
        static readonly string[] NatureText =
        {
            "смешанная, скорее злая", "смешанная", "благая", "злая", "благая", "смешанная",
            "благая", "смешанная", "злая", "благая", "благая", "смешанная", "благая", "благая",
            "смешанная, скорее злая", "злая", "благая", "злая", "злая", "смешанная", "благая", "смешанная",
            "смешанная", "благая", "злая", "смешанная", "смешанная", "благая"
        };

        /// <summary>
        /// Maps a longitude to 1..28: the integer quotient by Step gives the zero-based slice, and
        /// % 28 folds a quotient of 28 back to the first mansion.
        /// </summary>
        static int Mansion(double lon) => (int)(Ephemeris.Norm(lon) / Step) % 28 + 1;

        static string Rim(int n) => ToRoman(n);
        /// <summary>
        /// Handles only 0..29, because the tens array has three entries; e.g. 28 gives "XX" +
        /// "VIII".
        /// </summary>
        static string ToRoman(int n)
        {
            string[] o = { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX" };
            string[] de = { "", "X", "XX" };
            return de[n / 10] + o[n % 10];
        }

        /// <summary>Даты входа Солнца в стоянки: {день, месяц}.</summary>
        static readonly int[,] SunStart =
        {
            {21, 3},{3, 4},{16, 4},{29, 4},{12, 5},{26, 5},{8, 6},{22, 6},{5, 7},{19, 7},
            {1, 8},{15, 8},{28, 8},{10, 9},{23, 9},{6, 10},{19, 10},{1, 11},{14, 11},{27, 11},
            {10, 12},{22, 12},{4, 1},{16, 1},{29, 1},{11, 2},{23, 2},{8, 3}
        };

        /// <summary>
        /// Returns the mansion whose entry date most recently falls on or before the given date.
        /// Each start is placed in the date's year (day clamped to the month length), moved back a
        /// year if it lies after the date, and the latest wins. E.g. 10 January: {4,1} gives 4
        /// January of that year, {22,12} gives 22 December of the previous year, so mansion 23 is
        /// returned.
        /// </summary>
        static int SunByDate(DateTime date)
        {
            int found = 1; DateTime best = DateTime.MinValue;
            for (int i = 0; i < 28; i++)
            {
                var d = new DateTime(date.Year, SunStart[i, 1], Math.Min(SunStart[i, 0],
                    DateTime.DaysInMonth(date.Year, SunStart[i, 1])));
                if (d > date) d = d.AddYears(-1);
                if (d > best) { best = d; found = i + 1; }
            }
            return found;
        }

        /// <summary>
        /// Per-moment results shared by Compute, Explain, WaxWane and Circle; Make fills every
        /// field once.
        /// </summary>
        sealed class At
        {
            public Moment M;
            public double Moon, Sun, Age, Elong;
            public int Mansion;
            /// <summary>
            /// Paper, BySun and SunDate are alternative counts only used for display and
            /// comparison; Mansion is the value the reading relies on.
            /// </summary>
            public int Paper, BySun, SunMansion, SunDate;
            public double Frac;
            public int Echo;
            /// <summary>
            /// Elong is Moon minus Sun normalised, so under 180° means the Moon is ahead of the Sun
            /// and growing.
            /// </summary>
            public bool Waxing => Elong < 180;
        }

        /// <summary>
        /// Age is days since the preceding new moon, measured in Julian days from the same UT
        /// instant as the longitudes.
        /// </summary>
        static At Make(Moment m)
        {
            var a = new At { M = m };
            a.Moon = Ephemeris.MoonLon(m.JdUT);
            a.Sun = Ephemeris.Sun(m.JdUT);
            a.Elong = Ephemeris.Norm(a.Moon - a.Sun);
            a.Age = m.JdUT - Ephemeris.NewMoonBefore(m.JdUT);

            // Example: Moon at 100° gives seg 7.78, so mansion 8 with Frac 0.78 through it.
            double seg = Ephemeris.Norm(a.Moon) / Step;
            a.Mansion = (int)seg % 28 + 1;
            a.Frac = seg - Math.Floor(seg);
            // Within the first 8% of a mansion the previous one echoes, within the last 8% the
            // next one; otherwise 0 means none. Wrapping: mansion 1 echoes 28 ((1-2+28)%28+1),
            // mansion 28 near its end echoes 1.
            a.Echo = a.Frac < 0.08 ? (a.Mansion - 2 + 28) % 28 + 1
                    : a.Frac > 0.92 ? a.Mansion % 28 + 1 : 0;

            // бумажный способ: знак × треть знака
            int sign = Zodiac.Sign(a.Moon);
            // Degree within the sign divided into tens; Math.Min below keeps an exact 30.0 result
            // from indexing a fourth column.
            int third = (int)(Ephemeris.Norm(a.Moon) % 30 / 10);
            a.Paper = SignThird[sign, Math.Min(2, third)];

            // по Солнцу и возрасту Луны
            a.SunMansion = Mansion(a.Sun);
            // Uses the local calendar date, not the ephemeris Sun, so SunDate and SunMansion can
            // differ.
            a.SunDate = SunByDate(m.Local.Date);
            int days = (int)Math.Floor(a.Age);
            // Full days of Moon age are added to the Sun's mansion, minus one once the age exceeds
            // 19 days, then wrapped into 1..28. E.g. SunDate 25, age 10.2: 25+10 = 35, minus 28 =
            // 7.
            int bySun = a.SunDate + days - (a.Age > 19 ? 1 : 0);
            while (bySun > 28) bySun -= 28;
            a.BySun = bySun;

            return a;
        }

        static string Deg(double lon)
        {
            // Offset inside the current mansion in whole arc minutes. E.g. 100°: mansion 8 starts
            // at 7 × Step = 90°, so 10° = 600 minutes, shown "10°00′".
            int min = (int)Math.Round((Ephemeris.Norm(lon) - (Mansion(lon) - 1) * Step) * 60);
            return (min / 60).ToString() + "°" + (min % 60).ToString("00") + "′";
        }

        /// <summary>
        /// Start and end longitudes of mansion n; the last mansion gets a fixed end label instead
        /// of formatting 28 × Step = 360°.
        /// </summary>
        static string Bounds(int n) => Zodiac.Short((n - 1) * Step) + " — " + (n == 28 ? "♓ 30°00′" : Zodiac.Short(n * Step));

        /// <summary>
        /// Rows are the twelve signs in the order Zodiac.Sign returns, columns the three ten-degree
        /// thirds; each cell is the mansion number assigned to that third.
        /// </summary>
        static readonly int[,] SignThird =
        {
            {1, 2, 2}, {3, 4, 5}, {6, 6, 7}, {8, 9, 9}, {10, 11, 12}, {13, 13, 14},
            {15, 16, 16}, {17, 18, 19}, {20, 20, 21}, {22, 23, 23}, {24, 25, 26}, {27, 27, 28}
        };

        /// <summary>
        /// Builds the whole reading from two At records; the birth record drives most sections, the
        /// target record the "now" section and the highlights.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            Moment bm = p.NeedBirth(), tm = p.TargetMoment();
            At b = Make(bm), t = Make(tm);
            var book = Book;
            var r = new Reading();

            // Only a target on today's date is labelled "now"; any other day shows its date in
            // labels and card titles.
            bool isNow = tm.Local.Date == DateTime.Today;
            string when = isNow ? "сейчас" : "на " + tm.Local.ToString("dd.MM.yyyy");

            r.Tiles(
                new Tile("Луна рождения", Rim(b.Mansion) + " · " + Names[b.Mansion - 1],
                    NatureText[b.Mansion - 1] + (b.Echo > 0 ? ", отзвук " + Rim(b.Echo) : "")),
                new Tile("Солнце рождения", Rim(b.SunMansion) + " · " + Names[b.SunMansion - 1], NatureText[b.SunMansion - 1]),
                new Tile("Луна " + when, Rim(t.Mansion) + " · " + Names[t.Mansion - 1],
                    (t.Waxing ? "растущая" : "убывающая") + ", " + NatureText[t.Mansion - 1]));

            r.Portrait("Круг двадцати восьми стоянок", () => Circle(b, t, when));

            var calc = new StringBuilder();
            calc.AppendLine("РОЖДЕНИЕ: " + bm);
            Explain(calc, b);
            calc.AppendLine();
            calc.AppendLine((isNow ? "СЕЙЧАС: " : "НА ДАТУ: ") + tm.Local.ToString("dd.MM.yyyy HH:mm") + " (" + tm.ZoneText + ")");
            Explain(calc, t);
            r.Calc("Расчёт", calc.ToString().TrimEnd());

            // ---- Луна рождения ----
            string key = b.Mansion + ". " + Names[b.Mansion - 1];
            r.Head("Луна рождения — " + Rim(b.Mansion) + " " + Names[b.Mansion - 1],
                NatureText[b.Mansion - 1] + "; Луна " + (b.Waxing ? "растущая" : "убывающая")
                + ", " + b.Age.ToString("0.0", Zodiac.Ru) + " сут. от новолуния");
            r.Card(WestBookKit.Find(book, key, "Рождённый при Луне", false), Tone.Gold, "Рождённый при Луне в " + Names[b.Mansion - 1]);
            r.Card(WestBookKit.Find(book, key, "Что начинать", false), Tone.Azure, "Что начинать, когда Луна в " + Names[b.Mansion - 1]);
            r.Card(WestBookKit.Find(book, key, "Чего остерегаться", false), Tone.Rose, "Чего остерегаться");
            r.Card(WestBookKit.Find(book, key, "Ответ на вопрос", false), Tone.Azure, "Ответ на вопрос");
            r.Card(WestBookKit.Find(book, key, "Образ-талисман", false), Tone.Gold, "Образ-талисман");
            WaxWane(book, r, b);
            // The echo card reuses the birth-nature entry of the neighbouring mansion; Frac below
            // 0.5 means the Moon is at the start of its mansion, so the echo is the previous one.
            if (b.Echo > 0)
                r.Card(WestBookKit.Find(book, b.Echo + ". " + Names[b.Echo - 1], "Рождённый при Луне", false), Tone.Rose,
                    "Отзвук соседней стоянки " + Rim(b.Echo) + " " + Names[b.Echo - 1] + " (Луна в " + (b.Frac < 0.5 ? "первом" : "последнем") + " градусе своей)");
            Kinds(book, r, b.Mansion, "Двенадцать родов дела при Луне рождения");

            // ---- Луна сейчас ----
            key = t.Mansion + ". " + Names[t.Mansion - 1];
            r.Head("Луна " + when + " — " + Rim(t.Mansion) + " " + Names[t.Mansion - 1],
                NatureText[t.Mansion - 1] + "; " + (t.Waxing ? "растущая" : "убывающая") + ", "
                + t.Age.ToString("0.0", Zodiac.Ru) + " сут. от новолуния" + (t.Echo > 0 ? "; у порога " + Rim(t.Echo) : ""));
            r.Card(WestBookKit.Find(book, key, "Что начинать", false), Tone.Gold, "Что начинать " + when);
            r.Card(WestBookKit.Find(book, key, "Чего остерегаться", false), Tone.Rose, "Чего остерегаться " + when);
            r.Card(WestBookKit.Find(book, key, "Ответ на вопрос", false), Tone.Azure, "Ответ на вопрос, заданный " + when);
            r.Card(WestBookKit.Find(book, key, "Образ-талисман", false), Tone.Gold, "Образ-талисман");
            WaxWane(book, r, t);
            Kinds(book, r, t.Mansion, "Двенадцать родов дела " + when);

            // ---- таблица ----
            var rows = new List<string[]>();
            // One row per mansion; the last column marks where the birth Moon, birth Sun and
            // target Moon fall, and several marks can share a row.
            for (int n = 1; n <= 28; n++)
                rows.Add(new[]
                {
                    Rim(n), Names[n - 1],
                    Bounds(n),
                    NatureText[n - 1], (n == b.Mansion ? "☽ рожд. " : "") + (n == b.SunMansion ? "☉ рожд. " : "") + (n == t.Mansion ? "☽ " + when : "")
                });
            r.Visual("Границы стоянок", () => Vis.Table(new[] { "№", "Стоянка", "Пределы", "Природа", "" }, rows));

            return r;
        }

        /// <summary>
        /// Writes the calculation text for one moment, reproducing the numbers Make already stored
        /// so the reader sees the same results derived three ways.
        /// </summary>
        static void Explain(StringBuilder calc, At a)
        {
            int sign = Zodiac.Sign(a.Moon); double deg = Ephemeris.Norm(a.Moon) % 30;
            // The new-moon date is recovered as the moment's Julian day minus the stored Age.
            calc.AppendLine("Солнце " + Zodiac.Short(a.Sun) + ", Луна " + Zodiac.Short(a.Moon)
                + "; новолуние " + Ephemeris.FromJD(a.M.JdUT - a.Age).ToString("dd.MM.yyyy")
                + ", Луне " + a.Age.ToString("0.00", Zodiac.Ru) + " сут., " + (a.Waxing ? "растущая" : "убывающая"));

            calc.AppendLine("ТОЧНЫЙ СПОСОБ");
            calc.AppendLine("  Луна " + Zodiac.Deg(a.Moon) + " " + Zodiac.Names[sign] + " → "
                + (sign * 30) + " + " + deg.ToString("0.0", Zodiac.Ru) + " = " + Ephemeris.Norm(a.Moon).ToString("0.0", Zodiac.Ru) + "°");
            double seg = Ephemeris.Norm(a.Moon) / Step;
            // Prints Step rounded to 12,857; the mansion shown comes from the stored value, not
            // from this rounded divisor.
            calc.AppendLine("  " + Ephemeris.Norm(a.Moon).ToString("0.0", Zodiac.Ru) + " : 12,857 = " + seg.ToString("0.00", Zodiac.Ru)
                + " → " + ((int)seg) + " + 1 = " + a.Mansion);
            calc.AppendLine("  Стоянка " + Rim(a.Mansion) + " — " + Names[a.Mansion - 1] + " (" + Bounds(a.Mansion) + "), Луна в ней на " + Deg(a.Moon));
            if (a.Echo > 0)
                calc.AppendLine("  Дробная часть " + a.Frac.ToString("0.00", Zodiac.Ru) + (a.Frac < 0.08 ? " < 0,08" : " > 0,92") + " → отзвук соседней: " + Rim(a.Echo) + " " + Names[a.Echo - 1]);

            string[] thirds = { "первая", "вторая", "третья" };
            // Same third and clamp as in Make, so the text agrees with Paper.
            int t = Math.Min(2, (int)(deg / 10));
            calc.AppendLine("БУМАЖНЫЙ СПОСОБ");
            calc.AppendLine("  Луна " + (sign == 4 ? "во " : "в ") + Zodiac.In[sign] + ", " + ((int)deg).ToString() + "° — "
                + thirds[t] + " треть → " + a.Paper + (a.Paper == a.Mansion ? ". Совпадает." : " — расходится на одну: у края трети берём точный счёт."));

            calc.AppendLine("СПОСОБ ПО СОЛНЦУ");
            calc.AppendLine("  " + a.M.Local.ToString("dd.MM") + " → стоянка Солнца " + Rim(a.SunDate) + ", " + Names[a.SunDate - 1]
                + (a.SunDate != a.SunMansion ? " (по градусу Солнца — " + Rim(a.SunMansion) + ")" : ""));
            int days = (int)Math.Floor(a.Age);
            calc.AppendLine("  От новолуния прошло " + days.ToString() + " полных суток (" + a.Age.ToString("0.00", Zodiac.Ru) + ").");
            // Repeats the BySun sum from Make step by step, adding the "− 28" only when the raw
            // sum exceeds 28. Make wraps with a loop, but the sum SunDate plus whole days of age
            // normally stays below 56, so the single subtraction shown is enough.
            calc.AppendLine("  " + a.SunDate + " + " + days + (a.Age > 19 ? " − 1 (больше 19 суток)" : "") + " = "
                + (a.SunDate + days - (a.Age > 19 ? 1 : 0))
                + (a.SunDate + days - (a.Age > 19 ? 1 : 0) > 28 ? " − 28 = " + a.BySun : "")
                + "; " + (a.BySun == a.Mansion ? "совпадает." : "расходится с точным (" + a.Mansion + ") — соседнюю читать как отзвук."));
            calc.AppendLine("ИТОГ: Луна в " + Rim(a.Mansion) + " стоянке " + Names[a.Mansion - 1] + ".");
        }

        /// <summary>
        /// Reads the book row keyed by the mansion number; column 2 holds the waxing text, column 3
        /// the waning one.
        /// </summary>
        static void WaxWane(Book b, Reading r, At a)
        {
            var rows = WestBookKit.Row(b, "Растущая и убывающая Луна", a.Mansion.ToString());
            WestBookKit.RowCard(r, rows, a.Waxing ? 2 : 3, Tone.Azure,
                (a.Waxing ? "Растущая" : "Убывающая") + " Луна в " + Names[a.Mansion - 1]);
        }

        /// <summary>
        /// Collects entries under headings starting "Полный свод" whose sub-heading begins with "N.
        /// Name —"; including the name and dash keeps mansion 1 from matching 10 to 19.
        /// </summary>
        static void Kinds(Book b, Reading r, int n, string title)
        {
            string h3 = n + ". " + Names[n - 1] + " —";
            r.Head(title, "«+» благо, «−» худо, «±» смешанно — сверяйте с часом");
            foreach (var e in b.Entries.Where(x => x.H2 != null && x.H2.StartsWith("Полный свод") && x.H3 != null && x.H3.StartsWith(h3)))
            {
                string text = e.Text;
                // The leading mark sets tone and label: "+" gold, minus (Unicode or hyphen) rose,
                // anything else azure; the marks and spaces are then trimmed from the card text.
                bool good = text.StartsWith("+");
                bool bad = text.StartsWith("−") || text.StartsWith("-");
                string mark = good ? " · благо" : bad ? " · худо" : text.StartsWith("±") ? " · смешанно" : "";
                r.Card(e.Key + mark, text.TrimStart('+', '−', '-', '±', ' '), good ? Tone.Gold : bad ? Tone.Rose : Tone.Azure);
            }
        }

        /// <summary>
        /// Short aliases for the scheme colours used by the wheel drawing.
        /// </summary>
        static Color Gold => Schemes.Gold; static Color Azure => Schemes.Azure;
        static Color Rose => Schemes.Rose; static Color Ink => Schemes.Ink; static Color Dim => Schemes.Dim;

        /// <summary>
        /// Круг: двенадцать знаков — снаружи, двадцать восемь стоянок — внутри,
        /// указатели для Солнца и Луны рождения и для Луны на дату, пунктир от Солнца до Луны рождения.
        /// Ход против часовой: угол = 180 + долгота.
        /// </summary>
        static FrameworkElement Circle(At bA, At tA, string when)
        {
            var cv = Schemes.New(660, 660);
            double cx = 330, cy = 330;
            // Radii: 0 outer edge of signs, 1 boundary between signs and mansions, 2 marker disks,
            // 3 mansion names, 4 inner edge of mansions, 5 innermost ring and dotted arc, 6 halo.
            double[] ring = { 318, 282, 108, 194, 134, 84, 338 };
            WestBookKit.Halo(cv, cx, cy, ring[6], Azure);
            // Converts longitude and radius to canvas coordinates; the y term is subtracted
            // because canvas y grows downward. E.g. longitude 90 gives angle 270°, i.e. the point
            // straight below the centre.
            Func<double, double, Point> at = (lon, rr) =>
            {
                double a = (180 + lon) * Math.PI / 180;
                return new Point(cx + rr * Math.Cos(a), cy - rr * Math.Sin(a));
            };

            // знаки
            for (int s = 0; s < 12; s++)
            {
                // Alternating alpha 30 and 16 makes neighbouring signs distinguishable.
                Wheel.Sector(cv, cx, cy, ring[1], ring[0], s * 30, s * 30 + 30, 0,
                    Color.FromArgb((byte)(s % 2 == 0 ? 30 : 16), Gold.R, Gold.G, Gold.B));
                var o = at(s * 30, ring[1]); var i = at(s * 30, ring[0]);
                Schemes.Line(cv, o.X, o.Y, i.X, i.Y, Color.FromArgb(0x80, Gold.R, Gold.G, Gold.B), 0.9);
                Wheel.Glyph(cv, at(s * 30 + 15, (ring[0] + ring[1]) / 2), Zodiac.Glyphs[s], 20, Gold, Zodiac.Names[s]);
            }
            // стоянки
            for (int n = 1; n <= 28; n++)
            {
                double a0 = (n - 1) * Step, a1 = n * Step;
                // Fill colour comes from Nature: positive gold, negative rose, zero azure.
                var c = Nature[n - 1] > 0 ? Gold : Nature[n - 1] < 0 ? Rose : Azure;
                // The birth and target Moon mansions are filled more opaquely and their numerals
                // drawn in gold.
                bool mine = n == bA.Mansion || n == tA.Mansion;
                Wheel.Sector(cv, cx, cy, ring[4], ring[1], a0, a1, 0,
                    Color.FromArgb(mine ? (byte)80 : (byte)22, c.R, c.G, c.B));
                // Division lines run inward past the mansion band down to the innermost ring.
                var o = at(a0, ring[5]); var i = at(a0, ring[1]);
                Schemes.Line(cv, o.X, o.Y, i.X, i.Y, Color.FromArgb(0x60, Ink.R, Ink.G, Ink.B), 0.7);
                var mid = at(a0 + Step / 2, 264);
                WestBookKit.Label(cv, mid.X, mid.Y - 9, Rim(n), 12, mine ? Gold : c, 50, true);
                double tL = a0 + Step / 2; var t1 = at(tL, ring[3]);
                // название идёт по радиусу, в левой половине переворачиваем, чтобы читалось
                var tip = new TextBlock { Text = Names[n - 1], FontSize = Names[n - 1].Length > 14 ? 9.5 : 11, Foreground = new SolidColorBrush(mine ? Ink : Color.FromArgb(0xC0, Ink.R, Ink.G, Ink.B)) };
                // Measuring first gives the text size needed to centre the block on its anchor
                // point before rotating it.
                tip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double tw = tip.DesiredSize.Width, th = tip.DesiredSize.Height;
                // Rotation follows the radius; when the normalised angle lies between 90 and 270
                // the text would read upside down, so it is turned 180°. E.g. tL 6.43: rot
                // −186.43, mod 173.57, flipped to −6.43.
                double rot = -(180 + tL), mod = (rot % 360 + 360) % 360;
                if (mod > 90 && mod < 270) rot += 180;
                tip.RenderTransformOrigin = new Point(0.5, 0.5);
                tip.RenderTransform = new RotateTransform(rot);
                Canvas.SetLeft(tip, t1.X - tw / 2); Canvas.SetTop(tip, t1.Y - th / 2);
                cv.Children.Add(tip);
            }
            Schemes.Ring(cv, cx, cy, ring[0], Color.FromArgb(0xB0, Gold.R, Gold.G, Gold.B), 1.3);
            Schemes.Ring(cv, cx, cy, ring[1], Color.FromArgb(0x90, Gold.R, Gold.G, Gold.B), 1.0);
            Schemes.Ring(cv, cx, cy, ring[4], Color.FromArgb(0x70, Gold.R, Gold.G, Gold.B), 0.9);
            Schemes.Ring(cv, cx, cy, ring[5], Color.FromArgb(0x50, Azure.R, Azure.G, Azure.B), 0.8);

            // Only the birth Moon marker is drawn with the highlighted disk (hot = true).
            Marker(cv, at, bA.Sun, ring[2], ring[4], "☉", "Солнце рождения " + Zodiac.Short(bA.Sun), Gold, false);
            Marker(cv, at, bA.Moon, ring[2], ring[4], "☽", "Луна рождения " + Zodiac.Short(bA.Moon), Gold, true);
            Marker(cv, at, tA.Moon, ring[2], ring[4], "☽", "Луна " + when + " " + Zodiac.Short(tA.Moon), Azure, false);

            // пунктир от Солнца до Луны рождения
            double span = Ephemeris.Norm(bA.Moon - bA.Sun);
            for (double x = 0; x < span; x += 3)
            {
                var p = at(bA.Sun + x, ring[5]);
                WestBookKit.Dot(cv, p.X, p.Y, 1.3, Color.FromArgb(0x90, Gold.R, Gold.G, Gold.B));
            }

            // середина
            WestBookKit.Label(cv, cx, cy - 30, "Луна рождения", 12, Schemes.Dim, 150, false);
            WestBookKit.Label(cv, cx, cy - 12, Rim(bA.Mansion) + " " + Names[bA.Mansion - 1], 15, Gold, 150, true);
            WestBookKit.Label(cv, cx, cy + 30, bA.Age.ToString("0.0", Zodiac.Ru) + " сут. от новолуния", 11, Schemes.Dim, 150, false);
            return cv;
        }

        /// <summary>
        /// Draws a radial line between rr and ring at the given longitude, then a disk and glyph at
        /// radius rr; tip becomes the glyph's hover text.
        /// </summary>
        static void Marker(Canvas cv, Func<double, double, Point> at, double lon, double rr, double ring, string glyph, string tip, Color tone, bool hot)
        {
            var i = at(lon, rr); var o = at(lon, ring);
            Schemes.Line(cv, i.X, i.Y, o.X, o.Y, Color.FromArgb(0xC0, tone.R, tone.G, tone.B), 1.4);
            var m = at(lon, rr); Schemes.Disk(cv, m.X, m.Y, 16, tone, hot);
            Wheel.Glyph(cv, m, glyph, 19, tone, tip);
        }
    }
}
