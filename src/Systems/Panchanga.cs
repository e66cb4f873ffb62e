/*
 * Computes the five almanac limbs (weekday by sunrise, lunar day, lunar mansion, yoga and
 * half-day) for the birth moment and for a chosen target moment, then lays both out as tiles,
 * worked calculation text, a comparison table, a drawn wheel and interpretation cards. Make turns
 * one Moment into a Limbs record from Ephemeris longitudes and IndiaSky boundary and sunrise
 * helpers, and finishes by calling Special to fill its good and bad combination lists. Compute
 * calls Make twice and hands the two records to DrawWheel, CalcText and Cards. The static tables
 * are read by index: weekday tables by vara 0–6 starting on Sunday, star tables by 1-based star
 * number, tithi tables by the 1–15 position within a half.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// Stateless calculator: every value is rebuilt from the Profile on each Compute call, and the
    /// static tables are read-only.
    /// </summary>
    public sealed class Panchanga : NumSystem
    {
        public override int BookNo => 21;
        public override string Name => "Панчанга";
        public override string Icon => "\uE787";
        /// <summary>
        /// Birth date, time and place fields feed p.NeedBirth; the target fields feed
        /// p.TargetMoment.
        /// </summary>
        public override Field[] Fields => new[] { Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone, Field.Target, Field.TargetTime };

        /// <summary>
        /// Results for one moment; Make creates one instance per moment and fills every field
        /// before Special appends to Good and Bad.
        /// </summary>
        sealed class Limbs
        {
            /// <summary>
            /// Jd is the moment's Julian day in UT and is the reference for all boundary searches.
            /// </summary>
            public Moment M; public double Jd;
            /// <summary>
            /// Longitudes are in degrees; the sidereal values are tropical minus Ay, Elong is Moon
            /// minus Sun, and Sum is the sidereal Sun plus Moon used for the yoga.
            /// </summary>
            public double SunTrop, MoonTrop, SunSid, MoonSid, Elong, Sum, Ay;
            /// <summary>
            /// T runs 1–30, K 1–60 and Y 1–27, but N is 0-based (star number N + 1); Vara is the
            /// sunrise-based weekday and CivilDow the calendar one, both with Sunday as 0.
            /// </summary>
            public int T, K, N, Pada, Y, Vara, CivilDow;
            /// <summary>
            /// VaraStart and VaraEnd are Julian days bounding the sunrise-to-sunrise day; Polar
            /// marks a date with no sunrise, where the bounds fall back to local midnight.
            /// </summary>
            public double VaraStart, VaraEnd; public bool Polar;
            public double TStart, TEnd, KStart, KEnd, NStart, NEnd, YStart, YEnd, NewMoon, NextNewMoon;
            /// <summary>
            /// Month indexes Months; Adhika is set when the Sun stays in one sign across the two
            /// new moons around the moment.
            /// </summary>
            public int Month; public bool Adhika;
            /// <summary>
            /// Stays NaN in the polar case, so readers must check Polar before formatting it.
            /// </summary>
            public double Sunrise = double.NaN;
            public bool Light => T <= 15;
            /// <summary>
            /// Position 1–15 inside the current half: T = 17 gives (16 % 15) + 1 = 2, and T = 30
            /// gives 15.
            /// </summary>
            public int InHalf => (T - 1) % 15 + 1;
            /// <summary>
            /// Five-group index 0–4 repeating every five tithis: InHalf 11 gives (10 % 5) = 0, the
            /// same group as 1 and 6.
            /// </summary>
            public int GroupIdx => (InHalf - 1) % 5;
            /// <summary>
            /// T = 30 has its own name; T = 15 uses the last Tithi entry, so the two 15th positions
            /// differ only here and in God.
            /// </summary>
            public string TithiName => T == 30 ? "Амавасья" : Tithi[InHalf - 1];
            public string TithiFull => (Light ? "шукла " : "кришна ") + TithiName;
            /// <summary>
            /// Lookup key passed to IndiaSky.Defs for the tithi definitions in the book, so its
            /// wording must match the book's entry keys.
            /// </summary>
            public string TithiKey => InHalf + ". " + TithiName + (Light ? " светлой половины" : " тёмной половины");
            public string God => T == 30 ? "Питары" : TithiGod[InHalf - 1];
            public string Karana => KaranaName(K);
            /// <summary>
            /// Year = civil year + 57, or + 56 only when Month is 8 or more and the civil month is
            /// January–June; e.g. Month 10 in civil month 3 gives year + 56.
            /// </summary>
            public int Vs { get { int y = M.Local.Year; int after = Month < 8 || M.Local.Month > 6 ? 57 : 56; return y + after; } }
            public List<string> Good = new List<string>(), Bad = new List<string>();
        }

        #region таблицы (книга 21)

        /// <summary>
        /// Fifteen names per half; index is InHalf − 1, and the last slot only ever serves T = 15.
        /// </summary>
        static readonly string[] Tithi = { "Пратипада", "Двития", "Тритья", "Чатуртхи", "Панчами", "Шаштхи", "Саптами", "Аштами", "Навами", "Дашами", "Экадаши", "Двадаши", "Трайодаши", "Чатурдаши", "Пурнима" };
        static readonly string[] TithiGod = { "Агни", "Брахма", "Гаури", "Ганеша", "Наги", "Картикея", "Сурья", "Шива", "Дурга", "Яма", "Вишведевы", "Вишну", "Камадева", "Шива", "Чандра" };
        /// <summary>
        /// Group and GroupMeaning are parallel and indexed by GroupIdx.
        /// </summary>
        static readonly string[] Group = { "Нанда", "Бхадра", "Джая", "Рикта", "Пурна" };
        static readonly string[] GroupMeaning = { "радующая", "благая", "победная", "пустая", "полная" };
        /// <summary>
        /// Vara, Day, DayCap and DayNature share the order of DayOfWeek, so CivilDow and Vara index
        /// them directly.
        /// </summary>
        static readonly string[] Vara = { "Равивара", "Сомавара", "Мангалавара", "Будхавара", "Гурувара", "Шукравара", "Шанивара" };
        static readonly string[] Day = { "воскресенье", "понедельник", "вторник", "среда", "четверг", "пятница", "суббота" };
        static readonly string[] DayCap = { "Воскресенье", "Понедельник", "Вторник", "Среда", "Четверг", "Пятница", "Суббота" };
        static readonly string[] DayNature = { "неподвижный", "подвижный", "свирепый", "смешанный", "лёгкий", "мягкий", "острый" };
        /// <summary>
        /// Indexed by Y − 1.
        /// </summary>
        static readonly string[] Yoga = { "Вишкамбха", "Прити", "Аюшман", "Саубхагья", "Шобхана", "Атиганда", "Сукарма", "Дхрити", "Шула", "Ганда", "Вриддхи", "Дхрува", "Вьягхата", "Харшана", "Ваджра", "Сиддхи", "Вьятипата", "Варийян", "Паригха", "Шива", "Сиддха", "Садхья", "Шубха", "Шукла", "Брахма", "Индра", "Вайдхрити" };
        /// <summary>
        /// Keys are yoga numbers 1–27; any key marks the yoga as bad, and the value selects the bad
        /// part in Special: −1 the whole yoga, −2 its first half, a positive n the first n ghatikas
        /// at 24 minutes each.
        /// </summary>
        static readonly Dictionary<int, int> BadYoga = new Dictionary<int, int>
        { { 1, 3 }, { 6, 6 }, { 9, 5 }, { 10, 6 }, { 13, 9 }, { 15, 3 }, { 17, -1 }, { 19, -2 }, { 27, -1 } };
        /// <summary>
        /// The seven karanas cycled by KaranaName for K = 2–57; MovableGod is parallel to it.
        /// </summary>
        static readonly string[] Movable = { "Бава", "Балава", "Каулава", "Тайтила", "Гараджа", "Ваниджа", "Вишти" };
        static readonly string[] MovableGod = { "Индра", "Брахма", "Митра", "Арьяман", "Бхуми", "Лакшми", "Яма" };
        /// <summary>
        /// Indexed by Month, computed in Make as (sign of the new-moon Sun + 1) % 12.
        /// </summary>
        static readonly string[] Months = { "Чайтра", "Вайшакха", "Джьештха", "Ашадха", "Шравана", "Бхадрапада", "Ашвина", "Карттика", "Маргаширша", "Пауша", "Магха", "Пхалгуна" };
        /// <summary>
        /// Parallel to the rows of NatureStars and in the same order as DayNature, which lets Cards
        /// compare a nature index with a vara index.
        /// </summary>
        static readonly string[] NatureWord = { "неподвижные", "подвижные", "свирепые", "смешанные", "лёгкие", "мягкие", "острые" };
        /// <summary>
        /// Seven groups of 1-based star numbers; together the groups hold each of the 27 numbers
        /// exactly once, and NatureOf returns the row that contains the star.
        /// </summary>
        static readonly int[][] NatureStars = {
            new[] { 4, 12, 21, 26 },
            new[] { 7, 15, 22, 23, 24 },
            new[] { 2, 10, 11, 20, 25 },
            new[] { 3, 16 },
            new[] { 1, 8, 13 },
            new[] { 5, 14, 17, 27 },
            new[] { 6, 9, 18, 19 }
        };
        // номера звёзд с 1; вара индекс = Воскресенье 0 … Суббота 6
        static readonly int[] Amrita = { 13, 5, 1, 17, 8, 27, 4 };
        /// <summary>
        /// One row per vara; the combination holds when the star number appears anywhere in that
        /// vara's row.
        /// </summary>
        static readonly int[][] Sarvartha = {
            new[] { 13, 19, 12, 21, 26, 8, 1 }, new[] { 22, 4, 5, 8, 17 }, new[] { 1, 26, 3, 9 }, new[] { 4, 17, 13, 3, 5 },
            new[] { 27, 17, 1, 7, 8 }, new[] { 27, 17, 1, 7, 22 }, new[] { 22, 4, 15 } };
        /// <summary>Смертельная звезда для каждой вары.</summary>
        static readonly int[] MrityuNak = { 17, 21, 24, 1, 5, 9, 13 };
        /// <summary>
        /// These three tables give one 1-based star number per vara and are compared with N + 1 in
        /// Special.
        /// </summary>
        static readonly int[] DagdhaNak = { 2, 14, 21, 23, 12, 18, 27 };
        static readonly int[] Yamaghanta = { 10, 16, 6, 19, 3, 4, 13 };
        static readonly int[] Utpata = { 16, 20, 23, 27, 4, 8, 12 };
        /// <summary>Сиддха-йога: группа титхи в указанный день (-1 — не бывает).</summary>
        static readonly int[] SiddhaGroup = { -1, -1, 2, 1, 4, 0, 3 };
        /// <summary>
        /// Group index 0–4 per vara, compared with GroupIdx.
        /// </summary>
        static readonly int[] MrityuGroup = { 0, 1, 0, 2, 3, 1, 4 };
        /// <summary>
        /// Tithi positions 1–15 per vara, compared with InHalf, so both halves of the month match.
        /// </summary>
        static readonly int[] DagdhaTithi = { 12, 11, 5, 3, 6, 8, 9 };
        /// <summary>Хуташана-йога: индивидуальный номер титхи в день.</summary>
        static readonly int[] Hutashana = { 12, 6, 7, 8, 9, 10, 11 };
        /// <summary>
        /// Same layout as Hutashana: one InHalf value per vara.
        /// </summary>
        static readonly int[] Visha = { 4, 6, 7, 2, 8, 9, 7 };
        /// <summary>
        /// One colour per tithi group, indexed by GroupIdx in the wheel.
        /// </summary>
        static readonly Color[] GroupTone = {
            Color.FromRgb(242, 201, 107), Color.FromRgb(143, 184, 255), Color.FromRgb(159, 224, 176),
            Color.FromRgb(240, 160, 208), Color.FromRgb(224, 216, 255) };
        #endregion

        /// <summary>
        /// Needs a birth moment from the profile; the target moment is computed and shown beside it
        /// in every section.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            var m = p.NeedBirth();
            var tm = p.TargetMoment();
            // Fetched once and shared by both Cards calls.
            var book = Book;
            var x = Make(m);
            var z = Make(tm);

            var r = new Reading();
            // Five tiles describe the birth limbs and the sixth summarises the target date.
            r.Tiles(
                new Tile("Вара", Vara[x.Vara], $"{Day[x.Vara]}, день {IndiaSky.Gen(Planets.WeekdayRuler[x.Vara])}"),
                new Tile("Титхи", x.TithiFull, $"{Group[x.GroupIdx]}, {x.God}"),
                new Tile("Накшатра", IndiaSky.NakLabel(x.N), $"{x.Pada}-я пада, хозяин {Planets.Name(IndiaSky.Lord(x.N))}"),
                new Tile("Йога", $"{x.Y} {Yoga[x.Y - 1]}", BadYoga.ContainsKey(x.Y) ? "худая" : "благая"),
                new Tile("Карана", x.Karana, $"{x.K}-я половина, {KaranaGod(x.K)}"),
                new Tile("На " + tm.Local.ToString("dd.MM.yyyy"), z.TithiFull, $"{Vara[z.Vara]}, {IndiaSky.Nakshatras[z.N]}, {z.Karana}"));
            // Receives a delegate that draws the wheel from both records.
            r.Portrait("Круг титхи и пять частей рождения", () => DrawWheel(x, z));
            r.Calc("Пять частей рождения", CalcText(x, natal: true));
            r.Calc("Пять частей на " + tm.Local.ToString("dd.MM.yyyy HH:mm"), CalcText(z, natal: false));

            // Three columns per row: limb name, birth value, target value; the Shaka year is
            // printed as the Vikrama year minus 135.
            var rows = new List<string[]> {
                new[] { "Вара", $"{Vara[x.Vara]} ({Day[x.Vara]})", $"{Vara[z.Vara]} ({Day[z.Vara]})" },
                new[] { "Титхи", $"{x.T}: {x.TithiFull}, {Group[x.GroupIdx]}", $"{z.T}: {z.TithiFull}, {Group[z.GroupIdx]}" },
                new[] { "Накшатра", $"{IndiaSky.NakLabel(x.N)}, {x.Pada}-я пада", $"{IndiaSky.NakLabel(z.N)}, {z.Pada}-я пада" },
                new[] { "Йога", $"{x.Y} {Yoga[x.Y - 1]}", $"{z.Y} {Yoga[z.Y - 1]}" },
                new[] { "Карана", $"{x.Karana} ({x.K})", $"{z.Karana} ({z.K})" },
                new[] { "Месяц", MonthText(x), MonthText(z) },
                new[] { "Годы", $"Викрама {x.Vs}, Шака {x.Vs - 135}", $"Викрама {z.Vs}, Шака {z.Vs - 135}" }
            };
            r.Visual("Пять частей: рождение и дата", () =>
                IndiaSky.Fit(Vis.Table(new[] { "Часть", "Рождение", "На " + tm.Local.ToString("dd.MM.yyyy") }, rows), 620));

            r.Head("Панчанга рождения", "пять толкований «как день рождения» и особые сочетания");
            // Differs only for a birth before that day's sunrise, when the vara still belongs to
            // the previous civil day.
            if (x.Vara != x.CivilDow)
                r.Card($"До восхода — ещё {Day[x.Vara]}, хотя по гражданскому счёту {Day[x.CivilDow]}",
                    book.Section("Вара"), Tone.Azure);
            // The word passed here selects which part of each book definition is shown; "Рождение"
            // also turns on the natal-only card.
            Cards(r, book, x, "Рождение");

            r.Head("День " + tm.Local.ToString("dd.MM.yyyy") + " для дела", $"{Vara[z.Vara]}, {z.TithiFull}, {IndiaSky.Nakshatras[z.N]}, йога {Yoga[z.Y - 1]}, {z.Karana}");
            Cards(r, book, z, "Дело");
            return r;
        }

        /// <summary>
        /// Example: Adhika false, Month 0, T = 4 gives the month name followed by the bright-half
        /// word.
        /// </summary>
        static string MonthText(Limbs x) => (x.Adhika ? "адхика " : "") + Months[x.Month] + ", " + (x.Light ? "шукла" : "кришна") + "-пакша";

        /// <summary>
        /// word picks the part of each definition through IndiaSky.Part and is compared with the
        /// birth word to decide natal-only output.
        /// </summary>
        static void Cards(Reading r, Book b, Limbs x, string word)
        {
            bool natal = word == "Рождение";

            // The vara entry key is the weekday ruler's glyph, a space, then the vara name.
            var vd = IndiaSky.Defs(b, "Семь вар", Planets.Glyph(Planets.WeekdayRuler[x.Vara]) + " " + Vara[x.Vara]);
            r.Card("Вара — " + IndiaSky.Term(b, "Семь вар", Planets.Glyph(Planets.WeekdayRuler[x.Vara]) + " " + Vara[x.Vara]),
                IndiaSky.Part(vd, word), Tone.Gold);

            var td = IndiaSky.Defs(b, "Тридцать титхи", x.TithiKey);
            r.Card("Титхи — " + IndiaSky.Term(b, "Тридцать титхи", x.TithiKey), IndiaSky.Part(td, word), Tone.Azure);

            // The nature row needs at least four cells: name in 0, related weekday in 2 and
            // suitable uses in 3; with fewer, the card is skipped.
            var nat = NatureOf(x.N);
            var nr = IndiaSky.Row(b, "Накшатра — стоянка Луны", NatureWord[nat]);
            if (nr != null && nr.Count >= 4)
            {
                // Valid because NatureStars rows and vara indices share the same order.
                bool same = nat == x.Vara;
                r.Card($"Накшатра — {IndiaSky.NakLabel(x.N)}: {nr[0].Text}, родственный день — {nr[2].Text}" + (same ? " (совпал с варой)" : ""),
                    "Годны для: " + nr[3].Text + ".", Tone.Azure);
            }

            // bye is null when the book has no entry for this weekday and star; the tone and
            // caption below are then chosen without it.
            var bye = b.Entry("День недели и накшатра", DayCap[x.Vara] + " — " + IndiaSky.Nakshatras[x.N]);
            // Rose tone when the entry key names one of the four harmful weekday-star combinations
            // from Special.
            r.Card(bye, bye != null && (bye.Key.Contains("Мритью") || bye.Key.Contains("Дагдха") || bye.Key.Contains("Ямагханта") || bye.Key.Contains("Утпата")) ? Tone.Rose : Tone.Gold,
                bye != null ? "Вара и накшатра: " + bye.Key : null);

            string yoga = x.Y + ". " + Yoga[x.Y - 1];
            var yd = IndiaSky.Defs(b, "Двадцать семь йог", yoga);
            r.Card("Йога — " + IndiaSky.Term(b, "Двадцать семь йог", yoga), IndiaSky.Part(yd, word), BadYoga.ContainsKey(x.Y) ? Tone.Rose : Tone.Azure);

            var kd = IndiaSky.Defs(b, "Одиннадцать каран", x.Karana);
            r.Card("Карана — " + IndiaSky.Term(b, "Одиннадцать каран", x.Karana), IndiaSky.Part(kd, word), x.Karana == "Вишти" ? Tone.Rose : Tone.Azure);

            // Same pattern for the weekday and tithi-group pair; only a Mrityu key turns the card
            // rose.
            var bextra = b.Entry("День недели и группа титхи", Planets.Glyph(Planets.WeekdayRuler[x.Vara]) + " " + Day[x.Vara] + " — " + Group[x.GroupIdx]);
            r.Card(bextra, bextra != null && bextra.Key.Contains("Мритью") ? Tone.Rose : Tone.Gold,
                bextra != null ? "Вара и группа титхи: " + bextra.Key : null);

            // Lines built by Special for combinations contain "→", while the rikta,
            // paksha-randhra, new-moon, Vishti and yoga lines do not, so only real combinations or
            // a siddhi trigger this card.
            if (natal && (x.Good.Any(s => s.Contains("сиддхи") || s.Contains("Сиддха")) || x.Bad.Any(s => s.Contains("→"))))
                r.Card("Особые сочетания", b.Section("Особые сочетания"), Tone.Rose);

            // When both lists are empty the note text is an empty string.
            r.Note((x.Good.Count > 0 ? "Благо: " + string.Join("; ", x.Good) + ". " : "")
                + (x.Bad.Count > 0 ? "Худо: " + string.Join("; ", x.Bad) + "." : ""));
        }

        #region вычисления

        /// <summary>
        /// Order matters: longitudes first, then the limb numbers, their boundaries, the sunrise
        /// vara, the month, and Special last because it reads all of them.
        /// </summary>
        static Limbs Make(Moment m)
        {
            var x = new Limbs { M = m, Jd = m.JdUT };
            double jd = m.JdUT;
            x.Ay = Ephemeris.Ayanamsa(jd);
            x.SunTrop = Ephemeris.Sun(jd);
            x.MoonTrop = Ephemeris.MoonLon(jd);
            // Sidereal longitudes are tropical minus the ayanamsa, normalised back into one turn.
            x.SunSid = Ephemeris.Norm(x.SunTrop - x.Ay);
            x.MoonSid = Ephemeris.Norm(x.MoonTrop - x.Ay);
            // The ayanamsa cancels in a difference, so the elongation is taken from tropical
            // values.
            x.Elong = Ephemeris.Norm(x.MoonTrop - x.SunTrop);
            x.Sum = Ephemeris.Norm(x.SunSid + x.MoonSid);
            // 12° per tithi: Elong 100.5 gives 8.375, so T = 9; Math.Min keeps a value at the top
            // edge from giving 31.
            x.T = Math.Min(30, (int)(x.Elong / 12.0) + 1);
            // 6° per karana: Elong 100.5 gives 16.75, so K = 17, with Math.Min capping it at 60.
            x.K = Math.Min(60, (int)(x.Elong / 6.0) + 1);
            x.N = IndiaSky.Nakshatra(x.MoonSid);
            x.Pada = IndiaSky.Pada(x.MoonSid);
            // 27 equal yogas of 13.333°: Sum 200 gives 15.0, so Y = 16.
            x.Y = Math.Min(27, (int)(x.Sum / (360.0 / 27.0)) + 1);
            // Each call searches for the Julian days when the given quantity enters and leaves the
            // segment that starts at the given degree and has the given width, around jd.
            IndiaSky.Bounds(IndiaSky.Elongation, (x.T - 1) * 12, 12, jd, 12.19, out x.TStart, out x.TEnd);
            IndiaSky.Bounds(IndiaSky.Elongation, (x.K - 1) * 6, 6, jd, 12.19, out x.KStart, out x.KEnd);
            // N is already 0-based, so the start degree is N times the mansion width without
            // subtracting one.
            IndiaSky.Bounds(IndiaSky.MoonSid, x.N * IndiaSky.NakshatraPath, IndiaSky.NakshatraPath, jd, 13.18, out x.NStart, out x.NEnd);
            IndiaSky.Bounds(IndiaSky.YogaSum, (x.Y - 1) * (360.0 / 27.0), 360.0 / 27.0, jd, 14.17, out x.YStart, out x.YEnd);

            var d0 = m.Local.Date;
            // Sunday is 0 in DayOfWeek, matching every weekday table.
            x.CivilDow = (int)d0.DayOfWeek;
            double sr = IndiaSky.Sunrise(d0, m);
            // NaN sunrise means the Sun does not rise that day; the vara then follows the civil
            // day from local midnight to midnight.
            if (double.IsNaN(sr))
            {
                x.Polar = true; x.Vara = x.CivilDow;
                x.VaraStart = IndiaSky.LocalMidnight(d0, m.Zone);
                x.VaraEnd = x.VaraStart + 1;
            }
            else
            {
                x.Sunrise = sr;
                if (jd < sr)
                {
                    // Before sunrise the previous weekday still runs: Sunday (0) becomes (0 + 6) %
                    // 7 = 6, Saturday.
                    x.Vara = (x.CivilDow + 6) % 7;
                    double ps = IndiaSky.Sunrise(d0.AddDays(-1), m);
                    // If the previous day had no sunrise, the start falls back to exactly one day
                    // before this sunrise.
                    x.VaraStart = double.IsNaN(ps) ? sr - 1 : ps;
                    x.VaraEnd = sr;
                }
                else
                {
                    x.Vara = x.CivilDow;
                    // After sunrise the day lasts until the next sunrise, or one day when there is
                    // none.
                    double ns = IndiaSky.Sunrise(d0.AddDays(1), m);
                    x.VaraStart = sr; x.VaraEnd = double.IsNaN(ns) ? sr + 1 : ns;
                }
            }
            x.NewMoon = Ephemeris.NewMoonBefore(jd);
            x.NextNewMoon = Ephemeris.NewMoonAfter(jd);
            // Sidereal signs of the Sun at the new moons before and after the moment define the
            // new-moon-to-new-moon month.
            int nm = Zodiac.Sign(IndiaSky.SunSid(x.NewMoon));
            int nm2 = Zodiac.Sign(IndiaSky.SunSid(x.NextNewMoon));
            // Sign 11 gives Month 0 and sign 0 gives Month 1.
            x.Month = (nm + 1) % 12;
            // Equal signs mean the Sun entered no new sign during this lunation, so the month is
            // marked as inserted.
            x.Adhika = nm == nm2;
            Special(x);
            return x;
        }

        /// <summary>
        /// Checks the vara against star, group and tithi tables and appends readable lines to Good
        /// or Bad; Cards and CalcText later search these lines for substrings such as "→",
        /// "Сиддха", "Сарвартха" and "Мритью", so the wording must keep them.
        /// </summary>
        static void Special(Limbs x)
        {
            int v = x.Vara;
            // Star tables are 1-based, so the 0-based N is shifted by one.
            int star = x.N + 1;
            // The tithi checks use the 1–15 position, so both halves of the month match the same
            // entries, and T = 30 counts as 15.
            int tht = x.InHalf;
            string ds = DayCap[v] + " + " + IndiaSky.Nakshatras[x.N];
            // Each star table holds one number per vara, so at most one line per table is added.
            if (Amrita[v] == star) x.Good.Add(ds + " → Амрита-сиддхи");
            if (Sarvartha[v].Contains(star)) x.Good.Add(ds + " → Сарвартха-сиддхи");
            if (MrityuNak[v] == star) x.Bad.Add(ds + " → Мритью-йога");
            if (DagdhaNak[v] == star) x.Bad.Add(ds + " → Дагдха");
            if (Yamaghanta[v] == star) x.Bad.Add(ds + " → Ямагханта");
            if (Utpata[v] == star) x.Bad.Add(ds + " → Утпата");
            string dg = DayCap[v] + " + " + Group[x.GroupIdx] + " (" + x.TithiName + ")";
            if (SiddhaGroup[v] == x.GroupIdx) x.Good.Add(dg + " → Сиддха-йога");
            if (MrityuGroup[v] == x.GroupIdx) x.Bad.Add(dg + " → Мритью-йога");
            string dt = DayCap[v] + " + " + tht + "-я титхи";
            if (DagdhaTithi[v] == tht) x.Bad.Add(dt + " → Дагдха");
            // Extra case for Wednesday (3) with the 2nd tithi, added besides the DagdhaTithi
            // table.
            if (v == 3 && tht == 2) x.Bad.Add(dt + " → Дагдха (по иным авторам)");
            if (Hutashana[v] == tht) x.Bad.Add(dt + " → Хуташана");
            if (Visha[v] == tht) x.Bad.Add(dt + " → Виша");
            // Tithi position plus 1-based weekday equal to 13: Sunday needs the 12th tithi,
            // Saturday (7) the 6th.
            if (tht + v + 1 == 13) x.Bad.Add(dt + " → Кракача (" + tht + " + " + (v + 1) + " = 13)");
            // Sunday with the 7th tithi, or Wednesday with the 1st.
            if (v == 0 && tht == 7 || v == 3 && tht == 1) x.Bad.Add(dt + " → Самвартака");
            // Group index 3 is the fourth group, containing positions 4, 9 and 14.
            if (x.GroupIdx == 3) x.Bad.Add(x.TithiName + " — рикта, пустая титхи");
            if (new[] { 4, 6, 8, 9, 12, 14 }.Contains(tht)) x.Bad.Add(x.TithiName + " — пакша-рандхра");
            // Only the 30th tithi, not the full moon at position 15 of the bright half.
            if (x.T == 30) x.Bad.Add("новолуние отдано предкам");
            if (x.Karana == "Вишти") x.Bad.Add("Вишти — худая карана");
            // A yoga listed in BadYoga adds a bad line with its bad part; every other yoga adds a
            // good line instead.
            if (BadYoga.TryGetValue(x.Y, out int ghatikas))
            {
                string part = ghatikas == -1 ? "худа целиком" : ghatikas == -2 ? "худа первая половина" : "худы первые " + ghatikas + " гхатик (" + ghatikas * 24 + " мин)";
                // Minutes since the yoga began and its total length, both from the boundaries
                // found in Make.
                double yogaPast = (x.Jd - x.YStart) * 1440, yogaLen = (x.YEnd - x.YStart) * 1440;
                // Example: value 6 means the first 144 minutes are bad, so a moment 100 minutes
                // into the yoga is inside the bad part; value −2 compares against half the yoga's
                // length.
                bool bad = ghatikas == -1 || (ghatikas == -2 ? yogaPast < yogaLen / 2 : yogaPast < ghatikas * 24);
                x.Bad.Add("йога " + Yoga[x.Y - 1] + " — " + part + (bad ? ", миг в худой части" : ", миг уже вне худой части"));
            }
            else x.Good.Add(Yoga[x.Y - 1] + " — благая йога");
        }

        /// <summary>
        /// K = 1 and K = 58–60 have fixed names; K = 2–57 cycle through Movable: K = 2 and K = 9
        /// give index 0, K = 57 gives (55 % 7) = 6.
        /// </summary>
        static string KaranaName(int k)
        {
            if (k == 1) return "Кимстугхна";
            if (k >= 58) return k == 58 ? "Шакуни" : k == 59 ? "Чатушпада" : "Нага";
            return Movable[(k - 2) % 7];
        }
        /// <summary>
        /// Same index rule as KaranaName, applied to MovableGod.
        /// </summary>
        static string KaranaGod(int k)
        {
            if (k == 1) return "Ваю";
            if (k >= 58) return k == 58 ? "Кали" : k == 59 ? "Рудра" : "Змеи";
            return MovableGod[(k - 2) % 7];
        }

        /// <summary>
        /// Takes a 0-based mansion index; the fallback 3 is returned only for a number absent from
        /// every group.
        /// </summary>
        static int NatureOf(int nak)
        {
            for (int i = 0; i < 7; i++) if (NatureStars[i].Contains(nak + 1)) return i;
            return 3;
        }
        #endregion

        #region расчёт и нарисованный круг

        /// <summary>
        /// Builds a plain-text worked calculation for one record; natal adds the tropical line and
        /// the printed-almanac warning.
        /// </summary>
        static string CalcText(Limbs x, bool natal)
        {
            var m = x.M;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(m.ToString());
            sb.AppendLine("Солнце сидерич. " + IndiaSky.SidText(x.SunSid) + "   Луна сидерич. " + IndiaSky.SidText(x.MoonSid));
            if (natal) sb.AppendLine("  (тропич.: Солнце " + Zodiac.Short(x.SunTrop) + ", Луна " + Zodiac.Short(x.MoonTrop) + ", аянамша " + IndiaSky.Dm(x.Ay) + ")");
            // The sidereal difference is shown with + 360 when the Moon's longitude is below the
            // Sun's, but the printed result is the Elong computed from tropical values.
            sb.AppendLine("элонгация Луна − Солнце = " + IndiaSky.Num(x.MoonSid) + " − " + IndiaSky.Num(x.SunSid) + (x.MoonSid < x.SunSid ? " + 360" : "") + " = " + IndiaSky.Dm(x.Elong) + " = " + IndiaSky.Num(x.Elong) + "° (в обоих зодиаках одна)");
            // Share of the current tithi already passed: Elong 100.5 with T = 9 gives (100.5 − 96)
            // / 12 = 0.375, printed as 38 %.
            double tinh = (x.Elong - (x.T - 1) * 12.0) / 12.0;
            sb.AppendLine("ТИТХИ    " + IndiaSky.Num(x.Elong) + " : 12 = " + IndiaSky.Num(x.Elong / 12.0) + " → " + x.T + "-я титхи: " + x.TithiFull);
            sb.AppendLine("         группа " + Group[x.GroupIdx] + " (" + GroupMeaning[x.GroupIdx] + "), божество " + x.God + "; пройдено " + Math.Round(tinh * 100) + " % титхи");
            sb.AppendLine("КАРАНА   " + IndiaSky.Num(x.Elong) + " : 6 = " + IndiaSky.Num(x.Elong / 6.0) + " → " + x.K + "-я половина");
            // Only K = 2–57 are movable, so only they get the cycle formula.
            if (x.K >= 2 && x.K <= 57)
                sb.AppendLine("         (" + x.K + " − 2) mod 7 = " + ((x.K - 2) % 7) + " → " + ((x.K - 2) % 7 + 1) + "-я подвижная: " + x.Karana);
            else sb.AppendLine("         неподвижная карана: " + x.Karana);
            sb.AppendLine("НАКШАТРА " + IndiaSky.Num(x.MoonSid) + " : 13,333 = " + IndiaSky.Num(x.MoonSid / IndiaSky.NakshatraPath) + " → " + (x.N + 1) + "-я: " + IndiaSky.Nakshatras[x.N] + " (хозяин " + Planets.Name(IndiaSky.Lord(x.N)) + ")");
            // Fraction of the current mansion passed; times four gives the pada position.
            double npad = (x.MoonSid - x.N * IndiaSky.NakshatraPath) / IndiaSky.NakshatraPath;
            sb.AppendLine("         пада: " + IndiaSky.Num(npad) + " × 4 = " + IndiaSky.Num(npad * 4, "0.00") + " → " + x.Pada + "-я пада");
            // Share of the current yoga passed, like tinh for the tithi.
            double yogaDone = (x.Sum - (x.Y - 1) * (360.0 / 27.0)) / (360.0 / 27.0);
            sb.AppendLine("ЙОГА     " + IndiaSky.Num(x.SunSid) + " + " + IndiaSky.Num(x.MoonSid) + " = " + IndiaSky.Num(x.Sum) + " = " + IndiaSky.Dm(x.Sum));
            sb.AppendLine("         " + IndiaSky.Num(x.Sum) + " : 13,333 = " + IndiaSky.Num(x.Sum / (360.0 / 27.0)) + " → " + x.Y + "-я йога: " + Yoga[x.Y - 1] + "; пройдено " + Math.Round(yogaDone * 100) + " %");
            // In the polar case there is no sunrise time to print.
            if (x.Polar)
                sb.AppendLine("ВАРА     Солнце в этот день не восходит — вара по гражданскому счёту: " + Vara[x.Vara] + ", " + Day[x.Vara]);
            else
            {
                sb.AppendLine("ВАРА     " + m.Local.ToString("HH:mm dd.MM.yyyy") + " — по гражданскому счёту " + Day[x.CivilDow] + ";");
                sb.AppendLine("         восход " + IndiaSky.Local(x.Sunrise, m).ToString("dd.MM") + " ≈ " + IndiaSky.Hm(x.Sunrise, m) + " местного времени → " +
                    (x.Vara != x.CivilDow ? "до восхода ещё " + Day[x.Vara] + ": " : "") + Vara[x.Vara] + ", день " + IndiaSky.Gen(Planets.WeekdayRuler[x.Vara]) + ", " + DayNature[x.Vara]);
            }
            sb.AppendLine("МЕСЯЦ    новолуние " + IndiaSky.Local(x.NewMoon, m).ToString("dd.MM.yyyy") + " при Солнце в " + Zodiac.In[Zodiac.Sign(IndiaSky.SunSid(x.NewMoon))] + " → " + (x.Adhika ? "адхика (вставной) " : "") + Months[x.Month] + " (аманта), " + (x.Light ? "шукла" : "кришна") + "-пакша;");
            sb.AppendLine("         Викрама-самват " + x.Vs + ", Шака " + (x.Vs - 135) + "; Луне " + IndiaSky.Num(x.Jd - x.NewMoon, "0.00") + " суток от новолуния");
            sb.AppendLine();
            sb.AppendLine("границы частей (местное время):");
            sb.AppendLine("  " + x.TithiName.PadRight(15) + IndiaSky.DHm(x.TStart, m) + " – " + IndiaSky.DHm(x.TEnd, m));
            // K % 60 + 1 wraps the next karana from 60 back to 1.
            sb.AppendLine("  " + x.Karana.PadRight(15) + IndiaSky.DHm(x.KStart, m) + " – " + IndiaSky.DHm(x.KEnd, m) + " (далее " + KaranaName(x.K % 60 + 1) + ")");
            // (N + 1) % 27 wraps the next mansion from the last back to the first.
            sb.AppendLine("  " + IndiaSky.Nakshatras[x.N].PadRight(15) + IndiaSky.DHm(x.NStart, m) + " – " + IndiaSky.DHm(x.NEnd, m) + " (далее " + IndiaSky.Nakshatras[(x.N + 1) % 27] + ")");
            sb.AppendLine("  " + ("йога " + Yoga[x.Y - 1]).PadRight(15) + IndiaSky.DHm(x.YStart, m) + " – " + IndiaSky.DHm(x.YEnd, m));
            sb.AppendLine("  " + Day[x.Vara].PadRight(15) + IndiaSky.DHm(x.VaraStart, m) + " – " + IndiaSky.DHm(x.VaraEnd, m) + (x.Polar ? " (без восхода — по полуночи)" : ""));
            sb.AppendLine("особые сочетания:");
            foreach (var g in x.Good) sb.AppendLine("  + " + g);
            foreach (var bd in x.Bad) sb.AppendLine("  − " + bd);
            // Printed only when a Sarvartha line and any Mrityu line are both present.
            if (x.Good.Any(s => s.Contains("Сарвартха")) && x.Bad.Any(s => s.Contains("Мритью")))
                sb.AppendLine("  вара–накшатра втрое сильнее вара–титхи; Сарвартха-сиддхи снимает Мритью");
            // Warns that a printed sunrise almanac for the civil date shows the next vara for
            // someone born before sunrise.
            if (natal && x.Vara != x.CivilDow)
                sb.AppendLine("печатная панчанга на " + m.Local.ToString("dd.MM.yyyy") + " (по восходу) покажет вару " + Day[x.CivilDow] + " — рождённого до восхода по ней не прочесть");
            // TrimEnd drops the trailing line break left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>Круг: 30 титхи, кольцо каран и дуга элонгации; в центре пять частей рождения.</summary>
        static FrameworkElement DrawWheel(Limbs x, Limbs z)
        {
            // The canvas is 30 units taller than wide to leave room for the two legend rows under
            // the wheel.
            double s = 620, cx = 310, cy = 322, rOut = 300;
            var c = Schemes.New(s, s + 30);
            IndiaSky.Halo(c, cx, cy, rOut, Schemes.Azure);

            // титхи 1..30, по часовой от новолуния, наружу
            Func<double, double> ang = e => -90 + e;
            // Thirty 12° sectors; the birth tithi is drawn most opaque, then bright-half tithis,
            // then dark-half ones (alphas 80, 34, 18).
            for (int i = 1; i <= 30; i++)
            {
                int halfIdx = (i - 1) % 15 + 1;
                int gi = (halfIdx - 1) % 5;
                var tone = GroupTone[gi];
                bool cur = i == x.T;
                IndiaSky.Sector(c, cx, cy, 202, 292, ang((i - 1) * 12.0), ang(i * 12.0),
                    IndiaSky.A(cur ? (byte)80 : i <= 15 ? (byte)34 : (byte)18, tone), IndiaSky.A(112, Schemes.Ink), 0.6);
                if (cur)
                {
                    // Relies on IndiaSky.Sector having just appended its Path as the last child;
                    // any other drawing added between them would break this cast.
                    var last = (Path)c.Children[c.Children.Count - 1];
                    last.Stroke = new SolidColorBrush(Schemes.Gold);
                    last.StrokeThickness = 2.2;
                    last.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Color = Schemes.Gold, Opacity = 0.8 };
                }
                // The target tithi gets an azure outline only when it differs from the birth
                // tithi, which already has the gold highlight.
                if (i == z.T && z.T != x.T)
                    IndiaSky.Sector(c, cx, cy, 202, 292, ang((i - 1) * 12.0), ang(i * 12.0), Colors.Transparent, Schemes.Azure, 2.2);
            }
            // Labels are drawn in a second pass so they are added after, and so above, every
            // sector.
            for (int i = 1; i <= 30; i++)
            {
                int halfIdx = (i - 1) % 15 + 1;
                int gi = (halfIdx - 1) % 5;
                double mid = ang((i - 0.5) * 12);
                string nm = i == 30 ? "Амавасья" : Tithi[halfIdx - 1];
                var tone = i == x.T ? Schemes.Gold : i == z.T ? Schemes.Azure : IndiaSky.A(224, Schemes.Ink);
                IndiaSky.Radial(c, cx, cy, 264, mid, nm, 13, tone, i == x.T || i == z.T);
                Point pm = IndiaSky.At(cx, cy, 214, mid);
                Schemes.T(c, pm.X, pm.Y - 9, halfIdx.ToString(), 13, GroupTone[gi], true, true);
            }
            // кольцо каран
            for (int k = 1; k <= 60; k++)
            {
                // Vishti is rose, the four fixed karanas (1 and 58–60) gold, the rest azure; the
                // 0.3° trims leave gaps between the 6° sectors.
                var tone = KaranaName(k) == "Вишти" ? Schemes.Rose : (k == 1 || k >= 58) ? Schemes.Gold : Schemes.Azure;
                IndiaSky.Sector(c, cx, cy, 186, 200, ang((k - 1) * 6.0) + 0.3, ang(k * 6.0) - 0.3, k == x.K ? IndiaSky.A(224, tone) : IndiaSky.A(80, tone), IndiaSky.A(64, Schemes.Ink), 0.4);
            }
            // ось новолуние — полнолуние
            var e1 = IndiaSky.At(cx, cy, 166, ang(0));
            var e2 = IndiaSky.At(cx, cy, 296, ang(0));
            Schemes.Line(c, e1.X, e1.Y, e2.X, e2.Y, Schemes.Gold, 1.4, false);
            var w1 = IndiaSky.At(cx, cy, 166, ang(180));
            var w2 = IndiaSky.At(cx, cy, 296, ang(180));
            Schemes.Line(c, w1.X, w1.Y, w2.X, w2.Y, Schemes.Gold, 1.4, false);
            // дуга элонгации от Солнца к Луне
            Arc(c, cx, cy, 172, ang(0), ang(x.Elong), Schemes.Rose, 3);
            for (double k = 12; k < x.Elong; k += 12)
            {
                Point k1 = IndiaSky.At(cx, cy, 167, ang(k)), k2 = IndiaSky.At(cx, cy, 177, ang(k));
                Schemes.Line(c, k1.X, k1.Y, k2.X, k2.Y, Schemes.Rose, 1.2, false);
            }
            var sun = IndiaSky.At(cx, cy, 172, ang(0));
            Schemes.Disk(c, sun.X, sun.Y, 12, Schemes.Gold, false);
            Wheel.Glyph(c, sun, "☉", 15, Schemes.Gold, tip: "Солнце");
            var moon = IndiaSky.At(cx, cy, 172, ang(x.Elong));
            Schemes.Disk(c, moon.X, moon.Y, 12, Schemes.Gold, true);
            Wheel.Glyph(c, moon, "☽", 15, Schemes.Ink, tip: "Луна рождения, элонгация " + IndiaSky.Dm(x.Elong));
            // The target Moon gets a smaller azure disk on the same radius, without a glyph.
            var za = IndiaSky.At(cx, cy, 172, ang(z.Elong));
            Schemes.Disk(c, za.X, za.Y, 9, Schemes.Azure, false);

            // подзаголовок центра: вара, титхи, накшатра, йога, карана
            double dy = 230;
            Schemes.T(c, cx, dy, Vara[x.Vara] + " · " + Day[x.Vara], 16, Schemes.Gold, true, true);
            Schemes.T(c, cx, dy + 30, x.TithiFull + " · " + Group[x.GroupIdx], 15, Schemes.Ink, true, false);
            Schemes.T(c, cx, dy + 56, IndiaSky.Nakshatras[x.N] + ", " + x.Pada + "-я пада", 15, Schemes.Ink, true, false);
            Schemes.T(c, cx, dy + 82, "йога " + Yoga[x.Y - 1], 15, BadYoga.ContainsKey(x.Y) ? Schemes.Rose : Schemes.Ink, true, false);
            Schemes.T(c, cx, dy + 108, "карана " + x.Karana, 15, x.Karana == "Вишти" ? Schemes.Rose : Schemes.Ink, true, false);
            Schemes.T(c, cx, dy + 138, "элонгация " + IndiaSky.Dm(x.Elong), 13, Schemes.Rose, true, false);
            Schemes.T(c, 10, 4, "вверху новолуние, внизу полнолуние; справа светлая половина", 14, Schemes.Dim, false, false);
            // условные обозначения: золотая точка — титхи рождения, голубая — на дату
            Schemes.Disk(c, 18, s - 12, 7, Schemes.Gold, false);
            Schemes.T(c, 32, s - 22, "титхи рождения — " + x.TithiFull, 14, Schemes.Gold, false, false);
            Schemes.Disk(c, 18, s + 14, 7, Schemes.Azure, false);
            Schemes.T(c, 32, s + 4, "на дату — " + z.TithiFull + "; кольцо каран: розовая — Вишти", 14, Schemes.Azure, false, false);
            return c;
        }

        /// <summary>
        /// Draws a clockwise arc of radius r between two screen angles; spans under 0.2° are
        /// skipped, and spans over 180° set the large-arc flag so ArcSegment takes the long way.
        /// </summary>
        static void Arc(Canvas c, double cx, double cy, double r, double a1, double a2, Color tone, double thick)
        {
            if (a2 - a1 < 0.2) return;
            Point p1 = IndiaSky.At(cx, cy, r, a1), p2 = IndiaSky.At(cx, cy, r, a2);
            var f = new System.Windows.Media.PathFigure { StartPoint = p1 };
            f.Segments.Add(new System.Windows.Media.ArcSegment(p2, new Size(r, r), 0, a2 - a1 > 180,
                System.Windows.Media.SweepDirection.Clockwise, true));
            var g = new System.Windows.Media.PathGeometry(); g.Figures.Add(f);
            c.Children.Add(new Path { Data = g, Stroke = new SolidColorBrush(tone), StrokeThickness = thick });
        }
        #endregion
    }
}
