/*
 * Builds zodiacal releasing timelines from the lots of Spirit and Fortune for a birth profile and
 * turns them into a Reading of tiles, calculation texts, cards and two drawings. Compute takes the
 * birth chart and target moment, gets both lot longitudes from TimeLordTools.Lots and calls Build
 * once per lot. Build lays out the first level from the lot's sign, then calls Split twice, so
 * each deeper level fills its parent chapter. AddRibbon renders one ribbon's lists and cards,
 * while DrawWheel and DrawRibbons are handed to the Reading as delegates. Every chapter stores its
 * bounds as days since birth, and birth.AddDays turns them back into dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>Книга 18 — релизинги Валента. Каждый знак ведёт свой период, внутри него идут подпериоды
    /// и третий уровень. Две ленты отсчитываются от жребиев Духа и Фортуны. Через двенадцать глав идёт
    /// развязывание уз: прыжок в знак, противоположный начальному. Места знаков считаются от каждого жребия.
    /// Год равен 360 суткам, месяц — 30 суткам. Все сроки ограничены концом главы верхнего уровня.
    /// Формулы жребиев для дневного и ночного рождения разные.</summary>
    public sealed class Releasing : NumSystem
    {
        public override int BookNo { get { return 18; } }
        public override string Name { get { return "Релизинги Валента"; } }
        public override string Icon { get { return "\uE945"; } }
        public override Field[] Fields { get { return new[] { Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone, Field.Target, Field.TargetTime }; } }

        // --- Годы периода каждого знака
        private static readonly int[] SignYears = { 15, 8, 20, 25, 19, 20, 8, 15, 12, 27, 30, 12 };
        /// <summary>
        /// Indexed directly by a place number from Ribbon.Place (1..12); index 0 is an empty filler
        /// so that no offset is needed.
        /// </summary>
        private static readonly string[] PlaceWord = { "", "первое", "второе", "третье", "четвёртое", "пятое", "шестое",
                                                         "седьмое", "восьмое", "девятое", "десятое", "одиннадцатое", "двенадцатое" };

        /// <summary>
        /// One span of time at one level; Sign is a zodiac index 0..11 that also indexes SignYears.
        /// </summary>
        private sealed class Chapter
        {
            public int Sign;
            /// <summary>
            /// Day offsets from birth: D0 is inclusive and D1 is exclusive.
            /// </summary>
            public double D0, D1;
            public bool Loose, After; // развязывание уз здесь / глава идёт после развязывания уз
            /// <summary>
            /// The half-open test means a day that falls exactly on a boundary belongs only to the
            /// later chapter, so First never has two matches to choose between.
            /// </summary>
            public bool Holds(double d) { return d >= D0 && d < D1; }
        }
        /// <summary>
        /// All levels for one lot; Lot is the sign index of the lot's longitude, and P, S and D are
        /// the chapters that contain the target day.
        /// </summary>
        private sealed class Ribbon
        {
            public string Name, Gen, Short; // Дух / «Духа» / «Д»
            public double Lon;
            public int Lot;
            public List<Chapter> L1;       // круг лет
            public Chapter P, S, D;        // период / подпериод / период третьего уровня
            public List<Chapter> L2, L3;   // подпериоды и главы под P и S

            /// <summary>
            /// Counts signs from the lot's sign, which is place 1; adding 12 keeps the operand
            /// non-negative. Example: Lot 10 and sign 1 give (1 − 10 + 12) % 12 + 1 = 4.
            /// </summary>
            public int Place(int sign) { return (sign - Lot + 12) % 12 + 1; }
        }

        /// <summary>Дробит отрезок на главы по годам знаков, начиная со start, разворачивает развязывание уз и раздаёт сроки от d0.</summary>
        private static List<Chapter> Split(int start, double d0, double total, double unit, bool loosen)
        {
            // The chapters come out in time order and are contiguous, the first starting at d0.
            var a = new List<Chapter>();
            int s = start, k = 0;
            bool after = false;
            // t is the offset inside the parent; the 1e-9 margin stops a vanishing leftover from
            // floating-point sums from becoming an extra zero-length chapter.
            for (double t = 0; t < total - 1e-9;)
            {
                bool loose = false;
                // k counts the chapters already emitted, so the jump happens when the thirteenth
                // chapter would start. The twelve signs total 211 years, so at 30 days per year it
                // takes 6330 days. A Capricorn period of 27 × 360 = 9720 days reaches the jump,
                // but a 15-year period of 5400 days never does.
                if (loosen && k == 12 && !after)
                {
                    // The jump is measured from the level's starting sign, not from the current
                    // sign. Example: start 0 jumps to 6, and the chapters then continue 7, 8 and
                    // onward. The after flag blocks a second jump.
                    s = (start + 6) % 12;   // прыжок в знак, противоположный начальному
                    after = true; loose = true;
                }
                // unit is days per sign-year: 30 gives months, and 2.5 gives the third level,
                // where a full round is 211 × 2.5 = 527.5 days.
                double dur = SignYears[s] * unit;
                // The last chapter is clipped to total, so a sublevel never runs past the end of
                // its parent.
                double t1 = Math.Min(t + dur, total);
                a.Add(new Chapter { Sign = s, D0 = d0 + t, D1 = d0 + t1, Loose = loose, After = after });
                t = t1; s = (s + 1) % 12; k++;
            }
            return a;
        }

        private static Ribbon Build(string name, string gen, string shortName, double lon, double days, double minDays)
        {
            // Zodiac.Sign gives the sign index of the longitude, and the first chapter starts
            // there.
            var r = new Ribbon { Name = name, Gen = gen, Short = shortName, Lon = lon, Lot = Zodiac.Sign(lon) };

            // 1. Первый уровень: год = 360 суток.
            r.L1 = new List<Chapter>();
            double t = 0; int s = r.Lot;
            // Chapters are added until their end passes max(days, minDays), with at least six in
            // all. This guarantees one chapter contains days, which Compute keeps non-negative.
            // The first level has no loosening.
            while (t <= Math.Max(days, minDays) || r.L1.Count < 6)
            {
                double dur = SignYears[s] * 360;
                r.L1.Add(new Chapter { Sign = s, D0 = t, D1 = t + dur });
                t += dur; s = (s + 1) % 12;
            }
            // Cannot come up empty, because the loop above ran past days.
            r.P = r.L1.First(c => c.Holds(days));

            // 2. Подпериоды: месяц = 30 суток.
            r.L2 = Split(r.P.Sign, r.P.D0, r.P.D1 - r.P.D0, 30.0, true);
            // The target day lies in P, and the subperiods cover P, so a match exists.
            r.S = r.L2.First(c => c.Holds(days));

            // 3. Третий уровень: 2,5 суток на год знака.
            r.L3 = Split(r.S.Sign, r.S.D0, r.S.D1 - r.S.D0, 2.5, true);
            // If no chapter contains the day, the last chapter is used instead.
            r.D = r.L3.FirstOrDefault(c => c.Holds(days)) ?? r.L3.Last();
            return r;
        }

        /// <summary>Угловые места: 1-е, 4-е, 7-е, 10-е (10-е — вершина). Последующие: 2-е, 5-е, 8-е, 11-е. Падающие: 3-е, 6-е, 9-е, 12-е.</summary>
        private static string PlaceKind(int place)
        {
            // Place 10 must be tested first, because 10 % 3 == 1 would otherwise label it merely
            // angular.
            if (place == 10) return "вершина";
            // Places 1, 4, 7 and 10 leave remainder 1, places 2, 5, 8 and 11 leave 2, and places
            // 3, 6, 9 and 12 leave 0.
            if (place % 3 == 1) return "угловое";
            if (place % 3 == 2) return "последующее";
            return "падающее";
        }
        private static string PlaceLabel(int place) { return place + "-е место, " + PlaceKind(place); }

        public override Reading Compute(Profile p)
        {
            var bm = p.NeedBirth();
            var natal = Chart.Of(bm);
            var tm = p.TargetMoment();         // дата для расчёта (или сейчас)
            DateTime birth = bm.Local, at = tm.Local;
            // A negative day count would place the target before the first chapter, so such input
            // is refused with a message instead.
            if (at < birth) throw new NeedInput("Дата расчёта раньше дня рождения. Укажите дату после рождения или оставьте поле пустым — тогда счёт на сегодня.");
            // Fractional days are kept, so the time of day can move the target across a chapter
            // boundary.
            double days = (at - birth).TotalDays;
            bool day = natal.Day;
            // The out parameters receive Fortune first and Spirit second.
            double fL, spL; TimeLordTools.Lots(natal, out fL, out spL);

            // 36525 days (100 years of 365.25 days) makes every first-level ribbon at least a
            // century long, whatever the target age; DrawRibbons relies on this to fill its axis.
            var sp = Build("Дух", "Духа", "Д", spL, days, 36525);
            var fo = Build("Фортуна", "Фортуны", "Ф", fL, days, 36525);
            var b = Book;
            var r = new Reading();

            r.Tiles(new Tile("Жребий Духа", Zodiac.Short(spL), "первая глава — " + Zodiac.Names[sp.Lot]),
                    new Tile("Жребий Фортуны", Zodiac.Short(fL), "первая глава — " + Zodiac.Names[fo.Lot]),
                    new Tile("Дух сейчас", Zodiac.Glyphs[sp.P.Sign] + "/" + Zodiac.Glyphs[sp.S.Sign],
                             "места " + sp.Place(sp.P.Sign) + "/" + sp.Place(sp.S.Sign) + " от Духа"),
                    new Tile("Фортуна сейчас", Zodiac.Glyphs[fo.P.Sign] + "/" + Zodiac.Glyphs[fo.S.Sign],
                             "места " + fo.Place(fo.P.Sign) + "/" + fo.Place(fo.S.Sign) + " от Фортуны"));

            r.Portrait("Круг малых лет и два жребия", () => DrawWheel(natal, sp, fo));

            var calc = new System.Text.StringBuilder();
            calc.AppendLine(bm.ToString());
            calc.AppendLine("Рождение " + (day ? "ДНЕВНОЕ" : "НОЧНОЕ") +
                ": Асцендент — " + Zodiac.Long(natal.Asc) + ", Солнце — " + Zodiac.Long(natal[Body.Sun]) + ", Луна — " + Zodiac.Long(natal[Body.Moon]) + ".");
            calc.AppendLine((day ? "Дневные" : "Ночные") + " формулы:");
            // These lines only display the arithmetic; the lot longitudes themselves are the ones
            // from TimeLordTools.Lots. Day and night births swap the order of Sun and Moon.
            double asc = natal.Asc, su = natal[Body.Sun], mo = natal[Body.Moon];
            if (day)
            {
                calc.AppendLine("  Фортуна = Асц + Луна − Солнце = " + Abs(asc) + " + " + Abs(mo) + " − " + Abs(su) + " = " + Raw(asc + mo - su) + " = " + Zodiac.Short(fL));
                calc.AppendLine("  Дух     = Асц + Солнце − Луна = " + Abs(asc) + " + " + Abs(su) + " − " + Abs(mo) + " = " + Raw(asc + su - mo) + " = " + Zodiac.Short(spL));
            }
            else
            {
                calc.AppendLine("  Фортуна = Асц + Солнце − Луна = " + Abs(asc) + " + " + Abs(su) + " − " + Abs(mo) + " = " + Raw(asc + su - mo) + " = " + Zodiac.Short(fL));
                calc.AppendLine("  Дух     = Асц + Луна − Солнце = " + Abs(asc) + " + " + Abs(mo) + " − " + Abs(su) + " = " + Raw(asc + mo - su) + " = " + Zodiac.Short(spL));
            }
            // Distance in degrees to the nearer sign boundary. Example: spL 59.4 gives 59.4 % 30 =
            // 29.4, so near = min(29.4, 0.6) = 0.6, which triggers the warning.
            double near = Math.Min(spL % 30, 30 - spL % 30), nearF = Math.Min(fL % 30, 30 - fL % 30);
            if (near < 1 || nearF < 1)
                calc.AppendLine("  Внимание: жребий " + (near < 1 ? "Духа" : "Фортуны") + " в " + TimeLordTools.F(Math.Min(near, nearF), "0.0") + "° от границы знака — проверьте время рождения.");
            // Dividing by 360 matches the chapter year, not the calendar year.
            calc.AppendLine("Годы по 360 суток от " + TimeLordTools.D(birth) + "; на " + TimeLordTools.D(at) + " прошло " + ((long)Math.Floor(days)).ToString("N0", Zodiac.Ru) + " суток = " + TimeLordTools.F(days / 360, "0.00") + " лет периодов.");
            r.Calc("Расчёт жребиев", calc.ToString());

            r.Visual("Две ленты жизни: главы первого уровня", () => DrawRibbons(sp, fo, days, birth));
            // Each ribbon is passed together with the other one. Only the Spirit call adds places
            // counted from Fortune.
            AddRibbon(r, b, natal, sp, fo, birth, at, day, true);
            AddRibbon(r, b, natal, fo, sp, birth, at, day, false);

            r.Card("Угловые от какого жребия", TimeLordTools.Para(b, "Особые случаи", "Угловые от какого жребия."), Tone.Rose);
            return r;
        }

        /// <summary>Градусы и минуты долготы, с округлением до минуты.</summary>
        private static string Abs(double lon)
        {
            // The result is rounded to whole minutes before splitting. Example: 123.99° gives
            // 7439.4, which rounds to 7439 minutes, shown as 123°59′.
            int t = (int)Math.Round(Ephemeris.Norm(lon) * 60);
            return (t / 60) + "°" + (t % 60).ToString("00") + "′";
        }
        private static string Raw(double v)
        {
            // In-range values look the same as Abs. Otherwise the raw sum is shown with its sign,
            // followed by the normalised longitude after the arrow.
            if (v >= 0 && v < 360) return Abs(v);
            int t = (int)Math.Round(Math.Abs(v) * 60);
            return (v < 0 ? "−" : "") + (t / 60) + "°" + (t % 60).ToString("00") + "′" + " → " + Abs(v);
        }
        private static string Span(Chapter c, DateTime birth)
        {
            // Chapter offsets are converted back to calendar dates from the birth moment.
            return TimeLordTools.D(birth.AddDays(c.D0)) + " – " + TimeLordTools.D(birth.AddDays(c.D1));
        }
        private static string YearsSpan(Chapter c)
        {
            // Offsets are shown as 360-day years and rounded. Example: D0 = 5400 gives 15.
            return Math.Round(c.D0 / 360) + "–" + Math.Round(c.D1 / 360);
        }

        private void AddRibbon(Reading r, Book b, Chart c, Ribbon rb, Ribbon other, DateTime birth, DateTime at, bool day, bool isSpirit)
        {
            // --- список ленты
            var vs = new System.Text.StringBuilder();
            // The text lists the first level, then the subperiods of the current period, then the
            // third level of the current subperiod.
            vs.AppendLine("Первый уровень (от " + rb.Gen + ", знак " + TimeLordTools.G(rb.Lot) + "):");
            foreach (var ch in rb.L1)
                vs.AppendLine(string.Format("  {0} {1,-10} {2,-8} лет  {3}  {4}{5}", TimeLordTools.G(ch.Sign), Zodiac.Names[ch.Sign], YearsSpan(ch), Span(ch, birth),
                    PlaceLabel(rb.Place(ch.Sign)) + (isSpirit ? " (от Фортуны " + other.Place(ch.Sign) + "-е)" : ""),
                    ch == rb.P ? "  ◄" : ""));
            vs.AppendLine();
            vs.AppendLine("Подпериоды периода " + TimeLordTools.SignGen[rb.P.Sign] + " (" + SignYears[rb.P.Sign] + " лет, месяцы по 30 суток):");
            // P is passed as the parent and S as the current chapter, so every row is prefixed
            // with the period sign.
            ListLevel(vs, rb.L2, rb.P, rb.S, rb, birth, "/");
            vs.AppendLine();
            vs.AppendLine("Третий уровень подпериода " + TimeLordTools.G(rb.P.Sign) + "/" + TimeLordTools.G(rb.S.Sign) + " (по 2,5 суток на год знака):");
            ListLevel(vs, rb.L3, rb.S, rb.D, rb, birth, "/");
            r.Calc("Освобождение от " + rb.Gen + (isSpirit ? ": главы деятельной жизни" : ": главы телесной судьбы"), vs.ToString());

            // --- план
            int pp = rb.Place(rb.P.Sign), sp2 = rb.Place(rb.S.Sign), dp2 = rb.Place(rb.D.Sign);
            r.Head((isSpirit ? "Дух" : "Фортуна") + ": период " + TimeLordTools.SignGen[rb.P.Sign] + ", подпериод " + TimeLordTools.SignGen[rb.S.Sign],
                "на " + TimeLordTools.D(at) + ": " + TimeLordTools.G(rb.P.Sign) + "/" + TimeLordTools.G(rb.S.Sign) + "/" + TimeLordTools.G(rb.D.Sign) +
                " — места " + pp + "/" + sp2 + "/" + dp2 + " от " + rb.Gen);
            r.Card("Жребий " + rb.Gen + " — " + Zodiac.Long(rb.Lon), TimeLordTools.Para(b, "Два жребия", "Жребий " + rb.Gen + "."), Tone.Rose);

            r.Card(b.Entry("Знак как период от " + rb.Gen, TimeLordTools.SignKey(rb.P.Sign)), Tone.Gold,
                "Период " + TimeLordTools.G(rb.P.Sign) + " " + TimeLordTools.SignGen[rb.P.Sign] + " от " + rb.Gen + ", " + YearsSpan(rb.P) + " лет (" + Span(rb.P, birth) + ")");
            r.Card(b.Entry("Место знака периода от жребия", pp + "-е место", "От Жребия " + rb.Gen), Tone.Gold,
                "Знак периода — " + PlaceLabel(pp) + " от " + rb.Gen + (isSpirit ? " (от Фортуны — " + PlaceLabel(other.Place(rb.P.Sign)) + ")" : ""));
            // The kind is capitalised by hand. pp is always 1..12, so PlaceWord[pp] is in range.
            r.Card(pp == 10 ? "Вершина — десятое место" : PlaceKind(pp).Substring(0, 1).ToUpper() + PlaceKind(pp).Substring(1) + " место — " + PlaceWord[pp],
                PlacePara(b, pp), Tone.Azure);
            r.Card(b.Entry("Знак периода × знак подпериода", TimeLordTools.G(rb.P.Sign) + "/" + TimeLordTools.G(rb.S.Sign), "Период " + TimeLordTools.SignGen[rb.P.Sign]), Tone.Gold,
                "Период × подпериод: " + TimeLordTools.G(rb.P.Sign) + "/" + TimeLordTools.G(rb.S.Sign) + " — " + Span(rb.S, birth) + ", " + PlaceLabel(sp2) + (rb.S.After ? ", после развязывания уз" : ""));
            r.Card(b.Entry("Знак периода × знак подпериода", TimeLordTools.G(rb.S.Sign) + "/" + TimeLordTools.G(rb.D.Sign), "Период " + TimeLordTools.SignGen[rb.S.Sign]), Tone.Azure,
                "Третий уровень: " + TimeLordTools.G(rb.S.Sign) + "/" + TimeLordTools.G(rb.D.Sign) + " — " + Span(rb.D, birth) + ", " + PlaceLabel(dp2) + " (в меньшем масштабе)");

            // Only the second level is searched; the result is null when the current period is
            // shorter than a full round of 211 months.
            var release = rb.L2.FirstOrDefault(x => x.Loose);
            r.Card(b.Entry("Развязывание уз из каждого знака", TimeLordTools.SignKey(rb.P.Sign)), Tone.Rose,
                release != null ? "Развязывание уз в периоде " + TimeLordTools.SignGen[rb.P.Sign] + ": " + TimeLordTools.D(birth.AddDays(release.D0)) + ", прыжок в " + TimeLordTools.G(release.Sign) + " " + Zodiac.Names[release.Sign] + " — " + PlaceLabel(rb.Place(release.Sign)) + " от " + rb.Gen
                                : "Период " + TimeLordTools.SignGen[rb.P.Sign] + ": узы не развязываются");
            // The extra loosening paragraphs appear only when the current subperiod comes after
            // the jump.
            if (rb.S.After)
            {
                var lp = TimeLordTools.Paras(b, "Развязывание уз");
                if (lp.Length > 0) r.Card("Подпериод после развязывания уз", string.Join("\n\n", lp), Tone.Rose);
            }

            // --- планеты, хозяева и гости
            var owner = Planets.Seven.Where(x => c.Sign(x) == rb.P.Sign).ToList();
            var ps = TimeLordTools.Paras(b, "Хозяева и гости периодов");
            if (owner.Count > 0)
            {
                foreach (var x in owner)
                {
                    // A planet is of its own sect when its diurnal flag matches the chart's day or
                    // night birth; that choice picks both the key and the card tone.
                    bool rightSect = TimeLordTools.Diurnal(c, x) == day;
                    string key = TimeLordTools.PlanetKey(x) + (rightSect ? " своей секты" : " чужой секты");
                    r.Card(b.Entry("Планета в знаке периода", key), rightSect ? Tone.Gold : Tone.Quiet,
                        key + " в знаке периода (" + Zodiac.Short(c[x]) + (x == Body.Mercury ? (TimeLordTools.Morning(c, x) ? ", утренний" : ", вечерний") : "") + ")");
                }
                // The first paragraph of the section covers occupied signs, and the second, used
                // below, covers empty ones.
                if (ps.Length > 0) r.Card("Гости периода", ps[0], Tone.Azure);
            }
            else
            {
                var host = Zodiac.Ruler[rb.P.Sign];
                int d = Planets.Dignity(host, c.Sign(host));
                // The card is skipped when the section has fewer than two paragraphs.
                if (ps.Length > 1)
                    r.Card("Знак периода пуст — говорит хозяин: " + TimeLordTools.PlanetKey(host) + " в " + Zodiac.In[c.Sign(host)] + ", " + c.WholeSignHouse(c[host]) + "-й дом" + (d != 0 ? ", " + Planets.DignityName(d) : "") +
                           (Math.Abs(Ephemeris.Diff(c[host], c[Body.Sun])) < 8.5 && host != Body.Sun ? ", сожжён Солнцем" : ""), ps[1], Tone.Azure);
            }
            // The remainder-1 test includes place 10, so the tenth place also counts as angular
            // here.
            if (pp % 3 == 1 && sp2 % 3 == 1 && dp2 % 3 == 1)
                r.Card("Три уровня разом в угловых знаках от " + rb.Gen, b.Section("Уровни времени"), Tone.Gold);
        }

        /// <summary>Абзац книги о месте знака периода от жребия.</summary>
        private static string PlacePara(Book b, int place)
        {
            string h = "Места от жребия";
            // Places 1 and 10 have their own paragraphs and 4 and 7 share one; the remaining
            // places split by remainder into succedent (2) and cadent (0).
            if (place == 1) return TimeLordTools.Para(b, h, "Первое место");
            if (place == 10) return TimeLordTools.Para(b, h, "Десятое место");
            if (place == 4 || place == 7) return TimeLordTools.Para(b, h, "Седьмое и четвёртое места");
            if (place % 3 == 2) return TimeLordTools.Para(b, h, "Последующие места");
            return TimeLordTools.Para(b, h, "Падающие места");
        }

        private static void ListLevel(System.Text.StringBuilder s, List<Chapter> list, Chapter parent, Chapter cur, Ribbon rb, DateTime birth, string sep)
        {
            foreach (var c in list)
            {
                // The loosening marker is printed just above the chapter the jump lands on.
                if (c.Loose) s.AppendLine("  ── развязывание уз " + TimeLordTools.D(birth.AddDays(c.D0)) + ": прыжок в " + TimeLordTools.G(c.Sign) + ", противоположный " + TimeLordTools.G(parent.Sign) + " ──");
                int pl = rb.Place(c.Sign);
                // The tenth-place check comes before the angular one, so the tenth is marked as
                // the summit, not as a plain angle.
                string star = pl == 10 ? " ◄ вершина" : pl % 3 == 1 ? " ◄ угол" : "";
                // The prefix is always the parent's sign, including for chapters after the jump.
                s.AppendLine(string.Format("  {0}{1}{2}  {3}  {4,3}-е от жребия{5}{6}", TimeLordTools.G(parent.Sign), sep, TimeLordTools.G(c.Sign), Span(c, birth), pl, star,
                    c == cur ? "   ● сейчас" : ""));
            }
        }

        // ==================================================== колесо Валента

        private static FrameworkElement DrawWheel(Chart c, Ribbon sp, Ribbon fo)
        {
            var canvas = Schemes.New(580, 580);
            TimeLordTools.Halo(canvas, 290, 290, 286, Schemes.Gold);
            int ts = Zodiac.Sign(c.Asc);
            // Shifts longitudes so that the start of the ascendant's sign lands at 180 in the
            // angle convention of TimeLordTools.P and Sector. Example: ts = 3 puts sign 3 at 180
            // and sign 4 at 210.
            Func<double, double> put = lon => 180 + (lon - ts * 30);

            for (int s = 0; s < 12; s++)
            {
                double a0 = put(s * 30), a1 = a0 + 30, mid = a0 + 15;
                // Only the current first-level period signs of each lot are highlighted; if both
                // fall on one sign, the Spirit colour wins.
                bool spirit = s == sp.P.Sign, fortune = s == fo.P.Sign;
                int ps = sp.Place(s), pf = fo.Place(s);
                Color tone = spirit ? Schemes.Gold : fortune ? Schemes.Azure : Schemes.Ink;

                var wedge = TimeLordTools.Sector(canvas, 290, 290, 204, 266, a0, a1, TimeLordTools.A((byte)(spirit || fortune ? 80 : 16), tone), TimeLordTools.A(128, Schemes.Gold), 1);
                if (spirit || fortune) TimeLordTools.Glow(wedge, tone, 16);

                // кольца мест: внешнее — от Духа, внутреннее — от Фортуны
                TimeLordTools.Sector(canvas, 290, 290, 170, 204, a0, a1, TimeLordTools.A(ps == 10 ? (byte)85 : (ps % 3 == 1 ? (byte)51 : (ps % 3 == 0 ? (byte)6 : (byte)18)), ps == 10 ? Schemes.Rose : Schemes.Gold), TimeLordTools.A(64, Schemes.Gold), 0.6);
                TimeLordTools.Sector(canvas, 290, 290, 136, 170, a0, a1, TimeLordTools.A(pf == 10 ? (byte)85 : (pf % 3 == 1 ? (byte)51 : (pf % 3 == 0 ? (byte)6 : (byte)18)), pf == 10 ? Schemes.Rose : Schemes.Azure), TimeLordTools.A(64, Schemes.Gold), 0.6);

                // знак, под ним управитель и годы знака
                var p = TimeLordTools.P(290, 290, 235, mid);
                TimeLordTools.C(canvas, new Point(p.X, p.Y - 14), Zodiac.Glyphs[s], 22, spirit ? Schemes.Gold : fortune ? Schemes.Azure : Schemes.Ink, false, "Segoe UI Symbol");
                // Each sign shows its ruler's glyph and its period years from SignYears.
                TimeLordTools.C(canvas, new Point(p.X, p.Y + 12), Planets.Glyph(Zodiac.Ruler[s]) + " " + SignYears[s], 13, spirit || fortune ? Schemes.Ink : Schemes.Dim, spirit || fortune);

                // номера мест от двух жребиев
                TimeLordTools.C(canvas, TimeLordTools.P(290, 290, 187, mid), ps.ToString(), 13, ps == 10 ? Schemes.Rose : Schemes.Gold, ps % 3 == 1);
                TimeLordTools.C(canvas, TimeLordTools.P(290, 290, 153, mid), pf.ToString(), 13, pf == 10 ? Schemes.Rose : Schemes.Azure, pf % 3 == 1);
            }
            Schemes.Ring(canvas, 290, 290, 266, TimeLordTools.A(176, Schemes.Gold).Color, 1.4);
            Schemes.Ring(canvas, 290, 290, 204, TimeLordTools.A(144, Schemes.Gold).Color, 1.0);
            Schemes.Ring(canvas, 290, 290, 136, TimeLordTools.A(144, Schemes.Gold).Color, 1.0);

            // жребии кружком внутри колец мест
            Lot(canvas, 290, 290, 118, put(sp.Lon), "Д", Schemes.Gold);
            Lot(canvas, 290, 290, 118, put(fo.Lon), "Ф", Schemes.Azure);
            TimeLordTools.C(canvas, new Point(290, 226), "211 лет · 211 месяцев", 12, Schemes.Dim);
            TimeLordTools.C(canvas, new Point(290, 254), "Дух", 12, Schemes.Gold, true);
            // The current period, subperiod and third-level signs of each lot, stacked in the
            // wheel's centre.
            TimeLordTools.C(canvas, new Point(290, 274), TimeLordTools.G(sp.P.Sign) + " / " + TimeLordTools.G(sp.S.Sign) + " / " + TimeLordTools.G(sp.D.Sign), 20, Schemes.Gold, false, "Segoe UI Symbol");
            TimeLordTools.C(canvas, new Point(290, 306), "Фортуна", 12, Schemes.Azure, true);
            TimeLordTools.C(canvas, new Point(290, 326), TimeLordTools.G(fo.P.Sign) + " / " + TimeLordTools.G(fo.S.Sign) + " / " + TimeLordTools.G(fo.D.Sign), 20, Schemes.Azure, false, "Segoe UI Symbol");
            TimeLordTools.C(canvas, new Point(290, 354), "кольца мест: золото — от Духа,", 11, Schemes.Dim);
            TimeLordTools.C(canvas, new Point(290, 369), "лазурь — от Фортуны", 11, Schemes.Dim);
            return canvas;
        }

        private static void Lot(Canvas cv, double cx, double cy, double r, double deg, string label, Color tone)
        {
            var p = TimeLordTools.P(cx, cy, r, deg);
            // A 26-pixel circle; the offsets of 13 centre it on the computed point.
            var d = new Ellipse { Width = 26, Height = 26, Fill = TimeLordTools.A(208, Color.FromRgb(11, 14, 42)), Stroke = new SolidColorBrush(tone), StrokeThickness = 1.6 };
            Canvas.SetLeft(d, p.X - 13); Canvas.SetTop(d, p.Y - 13);
            cv.Children.Add(d);
            TimeLordTools.C(cv, new Point(p.X, p.Y - 1), label, 13, tone, true);
        }

        /// <summary>Горизонтальные ленты первого уровня: ширина — срок главы, красная черта — дата расчёта.</summary>
        private static FrameworkElement DrawRibbons(Ribbon sp, Ribbon fo, double days, DateTime birth)
        {
            // The axis spans at least 90 years, or six years beyond the target age if that is
            // longer. Example: a target 20 years after birth gives max(26, 90) = 90.
            double span = Math.Max(days / 365.25 + 6, 90), h = 184;
            var canvas = Schemes.New(640, h);
            // Maps days onto 70..624 pixels and clamps anything past the span to the right edge.
            // Example: 20 years on a 90-year span gives 70 + 554 × 20 / 90 ≈ 193.
            Func<double, double> x = d => 70 + 554 * Math.Min(1, d / 365.25 / span);
            var ribs = new[] { sp, fo };
            for (int rN = 0; rN < 2; rN++)
            {
                Ribbon rb = ribs[rN]; double y0 = 22 + rN * 78; Color tone = rN == 0 ? Schemes.Gold : Schemes.Azure;
                TimeLordTools.C(canvas, new Point(35, y0 + 22), rb.Name, 13, tone, true);
                foreach (Chapter c in rb.L1)
                {
                    // Chapters that start beyond the span are dropped; chapter order lets the loop
                    // stop at the first one.
                    if (c.D0 / 365.25 > span) break;
                    int pl = rb.Place(c.Sign);
                    double x0 = x(c.D0), x1 = x(c.D1); bool cur = c == rb.P;
                    var rect = new Rectangle { Width = Math.Max(1, x1 - x0 - 1), Height = 44,
                        Fill = TimeLordTools.A((byte)(cur ? 102 : (pl % 3 == 1 ? 64 : (pl % 3 == 2 ? 28 : 8))), pl == 10 ? Schemes.Rose : tone),
                        Stroke = TimeLordTools.A(144, tone), StrokeThickness = cur ? 1.6 : 0.8, RadiusX = 3, RadiusY = 3 };
                    Canvas.SetLeft(rect, x0); Canvas.SetTop(rect, y0);
                    canvas.Children.Add(rect);
                    // Labels are drawn only when the bar is wider than 22 pixels, so narrow
                    // chapters stay blank.
                    if (x1 - x0 > 22)
                    {
                        TimeLordTools.C(canvas, new Point((x0 + x1) / 2, y0 + 14), Zodiac.Glyphs[c.Sign], 16, Schemes.Ink, false, "Segoe UI Symbol");
                        TimeLordTools.C(canvas, new Point((x0 + x1) / 2, y0 + 33), pl + "-е", 10, Schemes.Dim);
                    }
                }
            }
            // линейка лет
            double axis = 152;
            // A tick every ten years, from birth up to the span.
            for (int yr = 0; yr <= span; yr += 10)
            {
                double xx = x(yr * 365.25);
                Schemes.Line(canvas, xx, axis - 4, xx, axis, Schemes.Dim, 1, false);
                TimeLordTools.C(canvas, new Point(xx, axis + 10), yr.ToString(), 10, Schemes.Dim);
            }
            double now = x(days);
            var line = new Line { X1 = now, Y1 = 14, X2 = now, Y2 = axis, Stroke = new SolidColorBrush(Schemes.Rose), StrokeThickness = 2 };
            canvas.Children.Add(line);
            // birth plus days is the target moment, so the red line is labelled with the target's
            // year.
            TimeLordTools.C(canvas, new Point(now, 9), birth.AddDays(days).Year.ToString(), 10, Schemes.Rose, true);
            return canvas;
        }
    }
}
