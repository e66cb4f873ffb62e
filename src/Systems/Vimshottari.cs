/*
 * Computes a Vimshottari dasha reading for a birth moment and a target moment, and builds the
 * cards, tables and drawings that show it. Compute fills a Sky from the chart, then finds the
 * Moon's nakshatra and the part of it already passed. From that it lays out mahadashas back from
 * birth and forward past the target, and splits the one holding the target into antardashas and
 * pratyantardashas with Split. The chosen periods, the Sky and the Book then feed the tiles, the
 * calculation text, the tables, the interpretation cards (Judge, HouseAndDignity, SpecialCases)
 * and the two drawings (DrawCircle, DrawRibbon). All period bounds are Julian days in UT, and Year
 * turns years into days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    // ==================================================================
    //  ВИМШОТТАРИ-ДАША — 120-летний круг махадаш.
    // ==================================================================
    public sealed class Vimshottari : NumSystem
    {
        /// <summary>
        /// Days per year, used for every conversion between period years and Julian-day spans, so
        /// dasha lengths are counted in Julian years of 365.25 days.
        /// </summary>
        const double Year = 365.25;

        public override int BookNo => 20;
        public override string Name => "Вимшоттари-даша";
        public override string Icon => "\uE81C";

        public override Field[] Fields => new[]
        {
            Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone,
            Field.Target, Field.TargetTime
        };

        // --- достоинства и природная дружба планет --------------------
        static readonly int[] Exalt = { 0, 1, 5, 11, 9, 3, 6, 1, 7 };   // здесь и далее: Солнце, Луна, Ма, Ме, Юп, Ве, Са, Ра, Кету
        /// <summary>
        /// Signs each planet owns, one array per planet in the same order as Exalt. Dignity uses it
        /// after the exaltation and debilitation checks.
        /// </summary>
        static readonly int[][] Own = {
            new[]{4}, new[]{3}, new[]{2,5}, new[]{1,6}, new[]{0,7},
            new[]{8,11}, new[]{9,10}, new[]{10}, new[]{11} };
        /// <summary>
        /// One triple per planet in the same order as Exalt: sign index, start degree and end
        /// degree within that sign. InMula reads them as a half-open range [start, end).
        /// </summary>
        static readonly double[][] Mula = {
            new[]{4.0, 0, 20}, new[]{1.0, 4, 30}, new[]{5.0, 16, 20}, new[]{6.0, 0, 15}, new[]{0.0, 0, 12},
            new[]{8.0, 0, 10}, new[]{10.0, 0, 20}, new[]{2.0, 0, 30}, new[]{8.0, 0, 30} };
        /// <summary>
        /// Natural friends per planet, indexed by the Body value. Relation reads it before Enemies,
        /// so a planet listed in both counts as a friend.
        /// </summary>
        static readonly Body[][] Friends = {
            new[]{Body.Moon, Body.Mars, Body.Jupiter}, new[]{Body.Sun, Body.Mercury},
            new[]{Body.Sun, Body.Venus}, new[]{Body.Mercury, Body.Saturn},
            new[]{Body.Sun, Body.Moon, Body.Jupiter}, new[]{Body.Sun, Body.Moon, Body.Mars},
            new[]{Body.Mercury, Body.Venus}, new[]{Body.Mercury, Body.Venus, Body.Saturn},
            new[]{Body.Mars, Body.Jupiter} };
        /// <summary>
        /// Natural enemies per planet, indexed by the Body value. An empty array means the planet
        /// has no enemies, so Relation can only return 1 or 0 for it.
        /// </summary>
        static readonly Body[][] Enemies = {
            new[]{Body.Venus, Body.Saturn}, new Body[0], new[]{Body.Moon},
            new[]{Body.Sun, Body.Moon}, new[]{Body.Mercury}, new[]{Body.Mercury, Body.Venus},
            new[]{Body.Sun, Body.Moon, Body.Mars}, new[]{Body.Sun, Body.Moon, Body.Mars},
            new[]{Body.Sun, Body.Moon} };

        /// <summary>
        /// Returns 1 for friend, -1 for enemy and 0 for neutral. A planet compared with itself
        /// counts as a friend.
        /// </summary>
        static int Relation(Body a, Body b)
        {
            // Friendship is checked first, and the self case falls under it, so a sign ruled by
            // the planet itself scores +1 here if Dignity ever reaches this point without matching
            // Own.
            if (a == b || Friends[(int)a].Contains(b)) return 1;
            return Enemies[(int)a].Contains(b) ? -1 : 0;
        }

        // --- пять достоинств: +3 экзальтация, +2 свой знак, +1 знак друга,
        //     −1 знак врага, −2 падение
        static int Dignity(Body b, int sign)
        {
            // e is the exaltation sign index. The sign opposite it, (e + 6) % 12, is the
            // debilitation sign. For example, e = 3 gives debilitation in sign 9.
            int e = Exalt[(int)b];
            // The order matters: exaltation and debilitation are tested before own sign, so a sign
            // that is both own and exaltation scores 3, not 2.
            if (sign == e) return 3;
            if (sign == (e + 6) % 12) return -2;
            if (Own[(int)b].Contains(sign)) return 2;
            // Any sign left over is judged by the natural relation to its ruler, giving 1, -1 or
            // 0.
            return Relation(b, Zodiac.Ruler[sign]);
        }

        static string DignityWord(int d)
        {
            // Maps the Dignity scores to Russian phrases. Any other value, including 0, falls to
            // the neutral phrase.
            switch (d)
            {
                case 3: return "в экзальтации";
                case 2: return "в своём знаке";
                case 1: return "в знаке друга";
                case -1: return "в знаке врага";
                case -2: return "в падении";
                default: return "в нейтральном знаке";
            }
        }

        static bool InMula(Body b, double sid)
        {
            double[] m = Mula[(int)b];
            // sid % 30 is the degree within the sign. For example, sid = 125 is sign 4 at 5°, so
            // it passes for a triple {4, 0, 20} but not for {4, 0, 5}, since the end is exclusive.
            return Zodiac.Sign(sid) == (int)m[0] && sid % 30 >= m[1] && sid % 30 < m[2];
        }

        /// <summary>
        /// Joins house numbers with Russian ordinal endings. An empty list gives an empty string.
        /// </summary>
        static string Houses(List<int> h) => string.Join(" и ", h.Select(x => x + "-го"));

        // связная справка по хозяину даши: дом, знак, достоинства, владения
        static string Judge(Sky s, Body b)
        {
            // Builds one text line about a planet as a dasha lord: house from the lagna, sign,
            // dignity label with cancellation and mulatrikona notes, houses owned and maraka
            // status.
            int sign = s.Sign(b);
            Body ruler = Zodiac.Ruler[sign];
            string where = s.House(b) + "-й дом, " + Zodiac.Glyphs[sign] + " " + Zodiac.Names[sign];
            // Nodes skip the dignity and ownership part. Instead they list the seven planets
            // sharing their sign and name the sign's ruler, whose results they give.
            if (b == Body.Rahu || b == Body.Ketu)
            {
                // у узлов нет ни владений, ни собственных достоинств; их оценку
                // дают хозяин знака и планеты с ними
                var withHim = Planets.Seven.Where(p => s.Sign(p) == sign).Select(p => Planets.Name(p));
                string w = string.Join(", ", withHim);
                // The ", с …" part is added only when at least one of the seven planets stands in
                // the node's sign.
                return where + (w.Length > 0 ? ", с " + w : "")
                    + "; даёт плоды хозяина знака — " + IndiaSky.Gen(ruler);
            }
            int d = s.Dig(b);
            // The chain follows the Dignity scores 3, 2, 1, -1, -2, and anything else counts as
            // neutral. The ruler's name is shown only where the score depends on the ruler.
            string dig = d == 3 ? "экзальтация"
                       : d == 2 ? "свой знак"
                       : d == 1 ? "знак друга (" + Planets.Name(ruler) + ")"
                       : d == -1 ? "знак врага (" + Planets.Name(ruler) + ")"
                       : d == -2 ? "падение" + (s.NichaBhanga(b) ? ", отменено" : "")
                                 : "нейтральный знак (" + Planets.Name(ruler) + ")";
            // The mulatrikona note is added after whatever dignity was found, so it can appear
            // together with exaltation or own sign.
            if (InMula(b, s.Sid[(int)b])) dig += ", мулатрикона";
            var owns = s.Owns(b);
            // Uses Houses(owns), so a planet owning no house (only possible if Zodiac.Ruler never
            // names it) would print "владыка" followed by nothing.
            return where + ", " + dig + "; владыка " + Houses(owns) + (s.Maraka(b) ? " (марака)" : "");
        }

        // ==============================================================
        //  РАСЧЁТ
        // ==============================================================

        sealed class Period
        {
            /// <summary>
            /// One dasha period at any level. Start and End are Julian days UT, and Cycle tells
            /// which 120-year circle it belongs to (1 for the first).
            /// </summary>
            public Body Lord;
            public double Start, End;
            public int Cycle;                                 // номер круга в жизни
            /// <summary>
            /// Years is derived from the day span. Split relies on this when it passes antar.Years
            /// as the parent length for pratyantardashas.
            /// </summary>
            public double Years => (End - Start) / Year;
            /// <summary>
            /// The interval is half-open, so a moment on a boundary belongs only to the later
            /// period. This lets First in Compute pick exactly one period.
            /// </summary>
            public bool Has(double jd) => jd >= Start && jd < End;
        }

        sealed class Sky
        {
            /// <summary>
            /// Holds the chart and its sidereal values. Sid is indexed by the integer value of
            /// Body, so it assumes Planets.Nine values fit in 0..8.
            /// </summary>
            public Chart C;
            public double[] Sid = new double[9];
            public double Lagna, Ay;
            public int LagnaSign => Zodiac.Sign(Lagna);
            public int Sign(Body b) => Zodiac.Sign(Sid[(int)b]);
            // дома — целыми знаками от лагны
            public int House(Body b) => (Sign(b) - LagnaSign + 12) % 12 + 1;
            /// <summary>
            /// House i holds sign (LagnaSign + i - 1) % 12, so this collects, in ascending order,
            /// every house whose sign is ruled by b.
            /// </summary>
            public List<int> Owns(Body b)                   // номера домов, знаками которых владеет b
            {
                var h = new List<int>();
                for (int i = 1; i <= 12; i++)
                    if (Zodiac.Ruler[(LagnaSign + i - 1) % 12] == b) h.Add(i);
                return h;
            }
            /// <summary>
            /// A planet counts as maraka here only by owning the 2nd or 7th house. Standing in
            /// those houses is handled separately in SpecialCases.
            /// </summary>
            public bool Maraka(Body b) { var o = Owns(b); return o.Contains(2) || o.Contains(7); }
            public int Dig(Body b) => Dignity(b, Sign(b));
            public bool NichaBhanga(Body b)                 // только при падении
            {
                // Returns false unless the planet is debilitated (score -2).
                if (Dig(b) != -2) return false;
                Body ru = Zodiac.Ruler[Sign(b)];             // (1) хозяин знака в кендре от лагны
                int h1 = (Sign(ru) - LagnaSign + 12) % 12 + 1;
                int h2 = (Sign(ru) - Sign(Body.Moon) + 12) % 12 + 1;    // (2) от Луны
                // A house number h with h % 3 == 1 is 1, 4, 7 or 10, the angular houses. So
                // cancellation holds if the sign ruler is angular from the lagna or from the
                // Moon's sign.
                return h1 % 3 == 1 || h2 % 3 == 1;
            }
        }

        // число лет махадаши словами, в порядке даш
        static readonly string[] YearWord = { "семь", "двадцать", "шесть", "десять", "семь", "восемнадцать", "шестнадцать", "девятнадцать", "семнадцать" };

        // --- антардаши и пратьянтардаши ---------------------------
        static List<Period> Split(Period parent, double parentYears, Body first, int level)
        {
            // Lays out nine sub-periods from parent.Start, beginning with lord first and following
            // DashaOrder cyclically. Each gets parentYears × Years(lord) / 120, so the shares sum
            // to parentYears when the nine Years values total 120.
            var periods = new List<Period>();
            double t = parent.Start;
            int idx = IndiaSky.OrderIndex(first);
            for (int i = 0; i < 9; i++)
            {
                Body l = IndiaSky.DashaOrder[(idx + i) % 9];
                double years = parentYears * IndiaSky.Years(l) / 120;
                // Sub-periods inherit the parent's Cycle. Each one starts where the previous
                // ended, so the list is contiguous and ordered in time.
                periods.Add(new Period { Lord = l, Start = t, End = t + years * Year, Cycle = parent.Cycle });
                t += years * Year;
            }
            return periods;
        }

        // длина в годах-месяцах-днях, месяц = 30 дней
        static string Ymd(double years)
        {
            // The 1e-9 nudge keeps a value like 2.9999999999 from flooring to 2. Example: years =
            // 2.5 gives y = 2, months = 6, mo = 6, d = 0, so the result is "2-6-0".
            int y = (int)Math.Floor(years + 1e-9);
            double months = (years - y) * 12;
            int mo = (int)Math.Floor(months + 1e-9);
            int d = (int)Math.Round((months - mo) * 30);
            // Rounding can reach 30 days or 12 months, so these carry upward. For example, 1.9999
            // years gives 1-11-30, which turns into 1-12-0 and then 2-0-0.
            if (d == 30) { d = 0; mo++; }
            if (mo == 12) { mo = 0; y++; }
            return y + "-" + mo + "-" + d;
        }

        public override Reading Compute(Profile p)
        {
            // Both moments come from the profile. A target earlier than birth stops the reading
            // with a NeedInput message instead of producing periods before birth.
            Moment m = p.NeedBirth();
            Moment tm = p.TargetMoment();
            if (tm.JdUT < m.JdUT)
                throw new NeedInput("Дата расчёта раньше рождения. Укажите в поле «" + Field.Target.Label + "» дату после "
                    + m.Local.ToString("dd.MM.yyyy") + " или оставьте его пустым.");

            var B = Book;
            // The Sky must be filled before any House, Sign or Dig call, because those read Lagna
            // and Sid.
            var S = new Sky { C = Chart.Of(m) };
            S.Ay = S.C.Ayanamsa;
            S.Lagna = S.C.SidAsc;
            foreach (Body b in Planets.Nine) S.Sid[(int)b] = S.C.Sid(b);

            // --- назначение начальной даши (120 лет) ------------------
            double moon = S.Sid[(int)Body.Moon];
            // The Moon's sidereal longitude picks the nakshatra index, and the nakshatra's lord
            // picks the first mahadasha and its full length in years.
            int nak = IndiaSky.Nakshatra(moon);
            Body lord = IndiaSky.Lord(nak);
            int full = IndiaSky.Years(lord);
            // passed is the fraction of the nakshatra already crossed, from 0 to 1. Example:
            // passed = 0.25 with full = 20 leaves remainYr = 15 years from birth.
            double passed = (moon - nak * IndiaSky.NakshatraPath) / IndiaSky.NakshatraPath;
            double remainYr = (1 - passed) * full;

            // --- махадаши: остаток первой ведёт обратный отсчёт от рождения,
            // после 120 лет цикл повторяется — даша вечная
            double start0 = m.JdUT - passed * full * Year;
            var mahas = new List<Period>();
            { double t = start0; int idx = IndiaSky.OrderIndex(lord); for (int i = 0; t < Math.Max(tm.JdUT, start0 + 120 * Year) + 1 || i < 9; i++)
            { Body l = IndiaSky.DashaOrder[(idx + i) % 9]; mahas.Add(new Period { Lord = l, Start = t, End = t + IndiaSky.Years(l) * Year, Cycle = i / 9 + 1 }); t += IndiaSky.Years(l) * Year; } }
            Period maha = mahas.First(x => x.Has(tm.JdUT));

            // --- антардаши и пратьянтардаши ---------------------------
            var antars = Split(maha, IndiaSky.Years(maha.Lord), maha.Lord, 2);
            Period antar = antars.First(x => x.Has(tm.JdUT));
            var pratys = Split(antar, antar.Years, antar.Lord, 3);
            Period pratya = pratys.First(x => x.Has(tm.JdUT));

            Func<double, string> date = jd => IndiaSky.Date(jd, m);
            // span clips the start to birth, so the backdated first mahadasha and its sub-periods
            // show dates from birth onward.
            Func<Period, string> span = pr => date(Math.Max(pr.Start, m.JdUT)) + " – " + date(pr.End);
            Func<double, double> ageOf = jd => (jd - m.JdUT) / Year;

            // --- результат --------------------------------------------
            var R = new Reading();
            R.Tiles(
                new Tile("Накшатра Луны", IndiaSky.NakLabel(nak), "хозяин " + Planets.Name(lord) + ", " + full + " лет"),
                new Tile("Остаток первой даши", IndiaSky.Num(remainYr, "0.000") + " г.", "до " + date(start0 + full * Year)),
                new Tile("Махадаша", IndiaSky.GlyphName(maha.Lord), date(maha.Start) + " – " + date(maha.End)),
                new Tile("Антардаша", Planets.Glyph(maha.Lord) + " / " + IndiaSky.GlyphName(antar.Lord), "до " + date(antar.End)),
                new Tile("Пратьянтардаша", IndiaSky.GlyphName(pratya.Lord), date(pratya.Start) + " – " + date(pratya.End)));

            double birthJd = m.JdUT, targetJd = tm.JdUT;
            // The lambda captures local copies of the Julian days so the drawing can be built
            // later from fixed values.
            R.Portrait("Круг ста двадцати лет", () => DrawCircle(mahas, maha, antar, pratya, birthJd, targetJd, start0, m));

            // --- выкладка: мелкие числа не на таблицу, а в текст ------
            var calc = new StringBuilder();
            calc.AppendLine("Рождение: " + m);
            calc.AppendLine("Аянамша (Лахири) " + IndiaSky.Dm(S.Ay) + "; дома — целыми знаками от лагны");
            calc.AppendLine("лагна сидерич. " + Zodiac.Short(S.Lagna) + " (" + Zodiac.Names[S.LagnaSign] + ")");
            // Lists the nine bodies in the dasha-lord table order with their sidereal position,
            // house and an R mark when the chart reports retrograde motion.
            foreach (Body b in new[] { Body.Sun, Body.Moon, Body.Mars, Body.Mercury, Body.Jupiter, Body.Venus, Body.Saturn, Body.Rahu, Body.Ketu })
                calc.AppendLine("  " + Planets.Glyph(b) + " " + Planets.Name(b).PadRight(9) + Zodiac.Short(S.Sid[(int)b]).PadRight(10) + S.House(b).ToString().PadLeft(2) + "-й дом" + (S.C.Retro(b) ? "  R" : ""));
            calc.AppendLine();
            calc.AppendLine("Луна сидерическая " + Zodiac.Short(moon) + " = " + IndiaSky.Num(moon, "0.000") + "°");
            calc.AppendLine(IndiaSky.Num(moon, "0.000") + " : 13,333 = " + IndiaSky.Num(moon / IndiaSky.NakshatraPath, "0.000") + " → целая часть " + nak + ", накшатра № " + (nak + 1) + " — " + IndiaSky.Nakshatras[nak]);
            calc.AppendLine(IndiaSky.Nakshatras[nak] + ": " + IndiaSky.Dm(nak * IndiaSky.NakshatraPath) + " – " + IndiaSky.Dm((nak + 1) * IndiaSky.NakshatraPath) + " (" + Zodiac.Short(nak * IndiaSky.NakshatraPath) + " – " + Zodiac.Short((nak + 1) * IndiaSky.NakshatraPath - 1e-9) + "), хозяин — " + Planets.Name(lord) + ", " + full + " лет");
            calc.AppendLine("пройдено (" + IndiaSky.Num(moon, "0.000") + " − " + IndiaSky.Num(nak * IndiaSky.NakshatraPath, "0.000") + ") : 13,333 = " + IndiaSky.Num(passed, "0.0000") + " (" + IndiaSky.Num(passed * 100, "0.0") + " % накшатры)");
            calc.AppendLine("остаток (1 − " + IndiaSky.Num(passed, "0.0000") + ") × " + full + " = " + IndiaSky.Num(remainYr, "0.000") + " года = " + Math.Round(remainYr * Year) + " суток");
            calc.AppendLine("даша " + IndiaSky.Gen(lord) + ": от рождения " + date(m.JdUT) + " до " + date(start0 + full * Year));
            calc.AppendLine("(полная даша " + IndiaSky.Gen(lord) + " «началась» бы " + date(start0) + ", за " + IndiaSky.Num(passed * full, "0.00") + " года до рождения)");
            calc.AppendLine();
            calc.AppendLine("На дату " + tm.Local.ToString("dd.MM.yyyy HH:mm") + " (возраст " + IndiaSky.Num(ageOf(targetJd), "0.0") + "):");
            calc.AppendLine("махадаша      " + IndiaSky.GlyphName(maha.Lord).PadRight(12) + span(maha) + (maha.Cycle > 1 ? "  (" + maha.Cycle + "-й круг)" : ""));
            // The printed formula uses whole mahadasha years, so antar.Years matches maha years ×
            // antar years / 120 as produced by Split.
            calc.AppendLine("антардаша     " + (Planets.Name(maha.Lord) + " / " + Planets.Name(antar.Lord)).PadRight(20) + span(antar) + "   " + IndiaSky.Years(maha.Lord) + " × " + IndiaSky.Years(antar.Lord) + " / 120 = " + IndiaSky.Num(antar.Years, "0.000") + " г.");
            // The pratyantardasha length is maha × antar × pratya years / (120 × 120), which
            // matches two successive Split divisions.
            calc.AppendLine("пратьянтара   " + Planets.Name(pratya.Lord).PadRight(20) + span(pratya) + "   " + IndiaSky.Years(maha.Lord) + " × " + IndiaSky.Years(antar.Lord) + " × " + IndiaSky.Years(pratya.Lord) + " / 14 400 = " + IndiaSky.Num(pratya.Years, "0.000") + " г. ≈ " + Math.Round(pratya.Years * Year) + " сут.");
            // Counts the sign of the antardasha lord from the sign of the mahadasha lord, 1 to 12.
            // Example: maha lord in sign 10 and antar lord in sign 3 give (3 - 10 + 12) % 12 + 1 =
            // 6, which PlaceWord calls heavy.
            int place = (S.Sign(antar.Lord) - S.Sign(maha.Lord) + 12) % 12 + 1;
            calc.AppendLine("хозяин антардаши — в " + place + "-м месте от хозяина махадаши → " + PlaceWord(place) + "; природная дружба: " + RelWord(Relation(maha.Lord, antar.Lord)));
            R.Calc("Расчёт", calc.ToString());

            // --- махадаши жизни строками таблицы
            var rows = new List<string[]>();
            // Rows cover mahadashas that end after birth and start no later than the later of the
            // target and the last day of the first 120-year circle, so later circles appear only
            // when the target reaches them.
            foreach (var m0 in mahas.Where(x => x.End > m.JdUT && x.Start <= Math.Max(targetJd, start0 + 120 * Year - 1)))
            {
                // The current row is marked by reference, not by lord, since the same lord recurs
                // in later circles.
                string mark = ReferenceEquals(m0, maha) ? "▸ " : "";
                rows.Add(new[] { mark + IndiaSky.GlyphName(m0.Lord) + (m0.Cycle > 1 ? " (" + m0.Cycle + "-й круг)" : ""),
                                 span(m0), IndiaSky.Num(ageOf(Math.Max(m0.Start, m.JdUT)), "0.0") + " – " + IndiaSky.Num(ageOf(m0.End), "0.0"), Judge(S, m0.Lord) });
            }
            R.Visual("Махадаши жизни (▸ на дату)", () => Vis.Table(new[] { "Махадаша", "Сроки", "Возраст", "Хозяин в карте" }, rows));

            // --- лента жизни ---
            R.Visual("Лента жизни: махадаши и антардаши", () => DrawRibbon(mahas, m, targetJd));

            // For each antardasha, the place of its lord counted from the mahadasha lord's sign,
            // plus the natural relation. Sub-periods that ended before birth show a note instead
            // of dates.
            var arows = antars.Select(a =>
            {
                int ap = (S.Sign(a.Lord) - S.Sign(maha.Lord) + 12) % 12 + 1;
                return new[] { (ReferenceEquals(a, antar) ? "▸ " : "") + Planets.Glyph(maha.Lord) + " / " + IndiaSky.GlyphName(a.Lord),
                    a.End <= m.JdUT ? "до рождения" : span(a), Ymd(a.Years),
                    ap + "-е место, " + PlaceWord(ap), RelWord(Relation(maha.Lord, a.Lord)) };
            }).ToList();
            R.Visual("Антардаши махадаши " + IndiaSky.Gen(maha.Lord) + " (г-мес-дн, месяц = 30 дн.)", () => IndiaSky.Fit(Vis.Table(new[] { "Антардаша", "Сроки", "Длина", "От хозяина махадаши", "Дружба" }, arows), 620));
            var prows = pratys.Select(a => new[] { (ReferenceEquals(a, pratya) ? "▸ " : "") + IndiaSky.GlyphName(a.Lord), a.End <= m.JdUT ? "до рождения" : span(a), Math.Round(a.Years * Year) + " сут." }).ToList();
            R.Visual("Пратьянтардаши антардаши " + Planets.Name(maha.Lord) + " / " + Planets.Name(antar.Lord), () => IndiaSky.Fit(Vis.Table(new[] { "Пратьянтардаша", "Сроки", "Длина" }, prows), 620));

            // --- сейчас и толкование ----------------------------------
            R.Head("Сейчас: " + Planets.Name(maha.Lord) + " / " + Planets.Name(antar.Lord) + " / " + Planets.Name(pratya.Lord),
                   "на " + tm.Local.ToString("dd.MM.yyyy") + "; махадаша " + span(maha));
            // Looks up the Book section headed by the lord's glyph and name. The card title takes
            // the year count in words from YearWord, indexed by the lord's position in DashaOrder.
            string mg = B.Section(Planets.Glyph(maha.Lord) + " " + Planets.Name(maha.Lord) + ",");
            R.Card("Махадаша " + IndiaSky.Gen(maha.Lord) + ", " + YearWord[IndiaSky.OrderIndex(maha.Lord)] + " лет", mg, Tone.Gold);
            HouseAndDignity(R, B, S, maha.Lord, "Хозяин махадаши");
            // When the antardasha belongs to the mahadasha lord itself, a second identical house
            // and dignity block would repeat the first, so it is skipped.
            if (antar.Lord != maha.Lord) HouseAndDignity(R, B, S, antar.Lord, "Хозяин антардаши");

            SpecialCases(R, B, S, m, maha, antar, mahas, targetJd, passed, start0);

            R.Head("Антардаши махадаши " + IndiaSky.Gen(maha.Lord), "девять подпериодов в круговом порядке, начиная с самого хозяина");
            foreach (var a0 in antars)
            {
                var e = B.Entry("Махадаша и антардаша", Planets.Glyph(maha.Lord) + " " + Planets.Name(maha.Lord) + " — " + Planets.Glyph(a0.Lord) + " " + Planets.Name(a0.Lord));
                string mark = a0.End <= m.JdUT ? "до рождения" : span(a0);
                R.Card(e, ReferenceEquals(a0, antar) ? Tone.Gold : Tone.Ivory, (ReferenceEquals(a0, antar) ? "▸ " : "") + (e != null ? e.Key : "") + " · " + mark);
            }
            R.Note(B.Section("Дома, достоинства и связь двух хозяев"));

            // --- дома и достоинства хозяев всех махадаш этого цикла ---
            R.Head("Хозяева даш в карте рождения", "дом от лагны и достоинство каждого хозяина — по порядку жизни");
            // Take(9) gives the first circle, starting with the backdated mahadasha running at
            // birth. The current one is highlighted only when the target falls in that circle.
            foreach (var mx in mahas.Take(9))
            {
                string mark = span(mx);
                var hel = B.Entry("Хозяин даши в двенадцати домах", Planets.Glyph(mx.Lord) + " " + Planets.Name(mx.Lord) + " в " + S.House(mx.Lord) + "-м доме");
                R.Card(hel, ReferenceEquals(mx, maha) ? Tone.Gold : Tone.Ivory, (hel != null ? hel.Key : "") + " · даша " + mark);
                int d = S.Dig(mx.Lord);
                // Neutral dignity (0) gets no card. Negative scores use the rose tone, positive
                // ones gold.
                if (d != 0) { var de = B.Entry("Хозяин даши в пяти достоинствах", Planets.Glyph(mx.Lord) + " " + Planets.Name(mx.Lord) + " " + DignityWord(d)); R.Card(de, d < 0 ? Tone.Rose : Tone.Gold, (de != null ? de.Key : "") + " — " + Zodiac.Names[S.Sign(mx.Lord)]); }
            }
            return R;
        }

        /// <summary>
        /// Place of one lord counted from the other: 6, 8 and 12 are heavy, 2 and 3 are middling,
        /// and every other place is light.
        /// </summary>
        static string PlaceWord(int place) => (place == 6 || place == 8 || place == 12) ? "подпериод тяжёл"
                                            : (place == 2 || place == 3) ? "средне" : "подпериод лёгок";
        static string RelWord(int rel) => rel > 0 ? "друг" : rel < 0 ? "враг" : "нейтрален";

        // проверка хозяина даши по таблице дома: связный текст в той же карточке
        static void HouseAndDignity(Reading R, Book B, Sky S, Body lord, string who)
        {
            // The Book is looked up by the exact entry text. When it returns null the card still
            // shows the Judge text, with the key part left empty.
            var he = B.Entry("Хозяин даши в двенадцати домах",
                Planets.Glyph(lord) + " " + Planets.Name(lord) + " в " + S.House(lord) + "-м доме");
            R.Card(he, Tone.Azure, who + ": " + (he != null ? he.Key : "") + " — " + Judge(S, lord));
            int d = S.Dig(lord);
            if (d != 0)
            {
                var de = B.Entry("Хозяин даши в пяти достоинствах", Planets.Glyph(lord) + " " + Planets.Name(lord) + " " + DignityWord(d));
                R.Card(de, d < 0 ? Tone.Rose : Tone.Gold, who + ": " + (de != null ? de.Key : ""));
            }
        }

        // --- особые случаи: граница накшатры, сандхи, узлы, мараки, отмена падения, новый круг
        static void SpecialCases(Reading R, Book B, Sky S, Moment m, Period maha, Period antar, List<Period> mahas, double jd, double passed, double start0)
        {
            // The boundary warning fires when less than 2 % or more than 98 % of the nakshatra has
            // passed, where a small error in the Moon's position could change the starting lord.
            if (passed < 0.02 || passed > 0.98)
                R.Card("Луна у границы накшатры (пройдено " + IndiaSky.Num(passed * 100, "0.0") + " %)",
                    IndiaSky.Paragraph(B, "Особые случаи", "Луна на границе"), Tone.Rose);
            // edge is the distance in months to the nearer edge of the current mahadasha, with its
            // start clipped to birth.
            double edge = Math.Min(jd - Math.Max(maha.Start, m.JdUT), maha.End - jd) / Year * 12;
            // In the first mahadasha the clipped start is birth, which is not a change of dasha.
            // So in that period the card appears only when the end is the nearer edge.
            if (edge < 6 && (!ReferenceEquals(maha, mahas[0]) || jd - m.JdUT >= maha.End - jd))
                R.Card("Стык даш: до смены махадаши или от неё — " + IndiaSky.Num(edge, "0.0") + " мес.",
                    IndiaSky.Paragraph(B, "Особые случаи", "Сандхи"), Tone.Rose);
            if (maha.Lord == Body.Rahu || maha.Lord == Body.Ketu || antar.Lord == Body.Rahu || antar.Lord == Body.Ketu)
                R.Card("Узлы в хозяевах даты", IndiaSky.Paragraph(B, "Особые случаи", "Узлы"), Tone.Azure);

            // Collects maraka notes for the distinct mahadasha and antardasha lords. Owning the
            // 2nd or 7th house takes priority over standing in it, so each lord adds at most one
            // note.
            var marks = new List<string>();
            foreach (Body b in new[] { maha.Lord, antar.Lord }.Distinct())
            {
                if (S.Maraka(b)) marks.Add(Planets.Name(b) + " — владыка " + Houses(S.Owns(b)));
                else if (S.House(b) == 2 || S.House(b) == 7) marks.Add(Planets.Name(b) + " стоит во " + S.House(b) + "-м доме");
            }
            if (marks.Count > 0)
                R.Card("Мараки: " + string.Join("; ", marks), IndiaSky.Paragraph(B, "Особые случаи", "Мараки"), Tone.Rose);

            // Distinct stops a double card when the antardasha lord is the mahadasha lord.
            foreach (Body b in new[] { maha.Lord, antar.Lord }.Distinct())
                if (S.NichaBhanga(b))
                    R.Card(Planets.Name(b) + " в падении, но хозяин знака в кендре — отмена падения",
                           IndiaSky.Paragraph(B, "Особые случаи", "Достоинство, отменённое"), Tone.Gold);

            // Past the end of the first 120 years from the backdated start, the current mahadasha
            // belongs to a later circle, and maha.Cycle says which one.
            if (jd > start0 + 120 * Year)
                R.Card("Круг ста двадцати лет пройден: идёт " + maha.Cycle + "-й круг",
                       IndiaSky.Paragraph(B, "Особые случаи", "Даша не повторяется"), Tone.Azure);
        }

        /// <summary>
        /// Three colour groups: Sun and Jupiter gold; Moon, Mercury and Venus azure; all others,
        /// including the nodes, rose.
        /// </summary>
        static Color ToneOf(Body lord) =>
            lord == Body.Sun || lord == Body.Jupiter ? Schemes.Gold :
            lord == Body.Moon || lord == Body.Mercury || lord == Body.Venus ? Schemes.Azure : Schemes.Rose;

        // ==============================================================
        //  ЧЕРТЕЖИ
        // ==============================================================
        // 120 лет занимают полный круг, три градуса — один год; сектора махадаш
        // по длине даш, дуга — прожитое от рождения до даты, числа — годы смены махадаш.
        static System.Windows.FrameworkElement DrawCircle(List<Period> mahas, Period maha, Period antar, Period pratya, double birth, double target, double start0, Moment m)
        {
            // The canvas is 620 × 640, and every ring is centred at (310, 316).
            var c = Schemes.New(620, 640);
            IndiaSky.Halo(c, 310, 316, 300, Schemes.Gold);
            int first = IndiaSky.OrderIndex(mahas[0].Lord);
            double before = 0;
            // before is the total of years of the DashaOrder entries ahead of the first mahadasha
            // lord. It places start0 at the matching point on the fixed ring.
            for (int i = 0; i < first; i++) before += IndiaSky.DashaYears[i];
            // Maps a Julian day to an angle with 3° per year from the top (-90°). Example: if
            // before is 27 years, start0 maps to -90 + 81 = -9°.
            Func<double, double> angle = jd => -90 + 3 * (before + (jd - start0) / Year);
            // сектора махадаш девяти хозяев, по 3° на год
            double a1 = -90;
            for (int k = 0; k < 9; k++)
            {
                Body l = IndiaSky.DashaOrder[k];
                // Sectors follow DashaOrder from the top whatever the birth lord is. Each is 3°
                // per year, so the nine fill 360° when the years total 120.
                double a2 = a1 + 3 * IndiaSky.DashaYears[k];
                bool cur = l == maha.Lord;
                Color col = ToneOf(l);
                // Each sector is trimmed by 0.4° on both sides to leave gaps. The current
                // mahadasha lord's sector gets stronger fill, stroke and width.
                IndiaSky.Sector(c, 310, 316, 188, 256, a1 + 0.4, a2 - 0.4,
                    IndiaSky.A(cur ? (byte)85 : (byte)34, col), IndiaSky.A(cur ? (byte)255 : (byte)128, col), cur ? 2 : 0.8);
                // Takes the last child on the canvas, which must be the Path that IndiaSky.Sector
                // just added, and gives it a glow.
                if (cur) ((System.Windows.Shapes.Path)c.Children[c.Children.Count - 1]).Effect =
                    new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 0, Color = col, Opacity = 0.75 };
                double mid = (a1 + a2) / 2;
                var g = IndiaSky.At(310, 316, 234, mid);
                Wheel.Glyph(c, g, Planets.Glyph(l), 22, col, Planets.Name(l));
                // Short dashas of 7 years or less show only the year count, so the text fits their
                // narrow sectors.
                string prefix = IndiaSky.DashaYears[k] <= 7 ? IndiaSky.DashaYears[k] + " л." : Planets.Name(l) + " " + IndiaSky.DashaYears[k];
                IndiaSky.Tangent(c, 310, 316, 206, mid, prefix, 14, IndiaSky.A(232, Schemes.Ink), cur);
                a1 = a2;
            }
            // деления через десять лет
            for (int y = 0; y < 120; y += 10)
            {
                double a = -90 + 3 * y;
                // A tick every 10 years, with a longer tick every 30 years, which is every 90°.
                var tick = IndiaSky.At(310, 316, 256, a); var to = IndiaSky.At(310, 316, 262 + (y % 30 == 0 ? 10 : 6), a);
                Schemes.Line(c, tick.X, tick.Y, to.X, to.Y, IndiaSky.A(176, Schemes.Gold), 1.2);
                var ln = IndiaSky.At(310, 316, 284, a);
                Schemes.T(c, ln.X, ln.Y - 9, y.ToString(), 12, Schemes.Dim);
            }
            Schemes.Ring(c, 310, 316, 256, IndiaSky.A(176, Schemes.Gold), 1.2);
            Schemes.Ring(c, 310, 316, 188, IndiaSky.A(144, Schemes.Gold), 1);
            // дуга жизни от рождения до даты
            double ab = angle(birth), ag = angle(target);
            // A life longer than 120 years wraps past a full turn. A single arc cannot be a whole
            // circle, so the span is drawn in pieces of up to 359.9° with a 0.1° step between
            // them.
            for (double cur = ab; cur < ag - 1e-6; )
            {
                double nxt = Math.Min(ag, cur + 359.9);
                LifeArc(c, 310, 316, 170, cur, nxt);
                cur = nxt + 0.1;
            }
            // годы смены махадаш
            foreach (Period q in mahas.Where(x => x.Start > birth && x.Start <= target + 1))
            {
                double a = angle(q.Start);
                var p1 = IndiaSky.At(310, 316, 164, a); var p2 = IndiaSky.At(310, 316, 176, a);
                Schemes.Line(c, p1.X, p1.Y, p2.X, p2.Y, Schemes.Azure, 1.2);
                var lb = IndiaSky.At(310, 316, 150, a);
                Schemes.T(c, lb.X, lb.Y - 8, IndiaSky.Local(q.Start, m).Year.ToString(), 11.5, Schemes.Azure);
            }
            var bd = IndiaSky.At(310, 316, 170, ab); Schemes.Disk(c, bd.X, bd.Y, 8, Schemes.Gold);
            var dd = IndiaSky.At(310, 316, 170, ag); Schemes.Disk(c, dd.X, dd.Y, 9, Schemes.Azure, true);
            Schemes.T(c, 310, 224, "на " + IndiaSky.Local(target, m).ToString("dd.MM.yyyy"), 14, Schemes.Dim);
            Schemes.T(c, 310, 244, Planets.Glyph(maha.Lord), 46, ToneOf(maha.Lord), true);
            Schemes.T(c, 310, 304, "махадаша " + IndiaSky.Gen(maha.Lord), 16, Schemes.Gold, true, true);
            Schemes.T(c, 310, 328, "антардаша " + IndiaSky.Gen(antar.Lord), 14, Schemes.Ink);
            Schemes.T(c, 310, 348, "пратьянтара " + IndiaSky.Gen(pratya.Lord), 13, Schemes.Dim);
            Schemes.T(c, 310, 372, "до " + IndiaSky.Local(antar.End, m).ToString("dd.MM.yyyy"), 13, Schemes.Dim);
            Schemes.Disk(c, 22, 596, 7, Schemes.Gold); Schemes.T(c, 36, 586, "рождение " + IndiaSky.Local(birth, m).ToString("dd.MM.yyyy"), 14, Schemes.Gold, false);
            Schemes.Disk(c, 22, 622, 7, Schemes.Azure); Schemes.T(c, 36, 612, "дата расчёта; дуга — прожитое, числа — годы смены махадаш", 14, Schemes.Azure, false);
            Schemes.T(c, 10, 6, "три градуса на год; счёт от Кету по часовой стрелке", 14, Schemes.Dim, false);
            return c;
        }

        /// <summary>
        /// Draws a clockwise arc of radius r from angle a1 to a2. The large-arc flag is set when
        /// the sweep exceeds 180°, so the geometry takes the long way round.
        /// </summary>
        static void LifeArc(System.Windows.Controls.Canvas c, double cx, double cy, double r, double a1, double a2)
        {
            var p1 = IndiaSky.At(cx, cy, r, a1); var p2 = IndiaSky.At(cx, cy, r, a2);
            var f = new System.Windows.Media.PathFigure { StartPoint = p1 };
            f.Segments.Add(new System.Windows.Media.ArcSegment(p2, new System.Windows.Size(r, r), 0,
                a2 - a1 > 180, System.Windows.Media.SweepDirection.Clockwise, true));
            var g = new System.Windows.Media.PathGeometry(); g.Figures.Add(f);
            c.Children.Add(new System.Windows.Shapes.Path { Data = g, Stroke = new System.Windows.Media.SolidColorBrush(IndiaSky.A(192, Schemes.Azure)), StrokeThickness = 3 });
        }

        // --- лента жизни: махадаши и антардаши от рождения, снизу шкала годов ---
        static System.Windows.FrameworkElement DrawRibbon(List<Period> mahas, Moment m, double target)
        {
            // The ribbon shows at least 5 years past the target (1826.25 days) and 85 years past
            // birth (31046.25 days). It then extends to the end of the first mahadasha reaching
            // that point, or to the last one in the list.
            double birth = m.JdUT, endJd = Math.Max(target + 1826.25, birth + 31046.25);
            var last = mahas.FirstOrDefault(x => x.End >= endJd) ?? mahas[mahas.Count - 1];
            endJd = last.End;
            double span = endJd - birth;
            // Maps a Julian day, clamped to the shown range, onto x from 10 to 890 px of the
            // 900-px canvas.
            Func<double, double> X = jd => 10 + 880 * (Math.Max(birth, Math.Min(endJd, jd)) - birth) / span;
            var c = Schemes.New(900, 150);
            foreach (Period p in mahas.Where(x => x.End > birth && x.Start < endJd))
            {
                double left = X(p.Start), right = X(p.End); Color col = ToneOf(p.Lord);
                bool cur = p.Has(target);
                Schemes.Box(c, left + 1, 34, Math.Max(2, right - left - 2), 42, col, IndiaSky.A(144, col));
                if (cur) Schemes.Line(c, left + 1, 77, right - 1, 77, Schemes.Gold, 2.5);
                // Labels depend on width: glyph and name above 70 px, glyph only above 18 px,
                // nothing for narrower boxes.
                string mark = right - left > 70 ? Planets.Glyph(p.Lord) + " " + Planets.Name(p.Lord) : (right - left > 18 ? Planets.Glyph(p.Lord) : "");
                Schemes.T(c, (left + right) / 2, 45, mark, 14, col, true, true);
                double at = p.Start; int ii = IndiaSky.OrderIndex(p.Lord);
                for (int k = 0; k < 9; k++)
                {
                    // Recomputes the nine antardashas inline with the same rule as Split, starting
                    // from the mahadasha's own lord. Pieces thinner than 0.5 px or outside the
                    // shown range are skipped.
                    Body l = IndiaSky.DashaOrder[(ii + k) % 9]; double years = IndiaSky.Years(p.Lord) * IndiaSky.Years(l) / 120 * Year;
                    double al = X(at), ar = X(at + years);
                    if (at + years > birth && at < endJd && ar - al > 0.5)
                    {
                        Color kc = ToneOf(l);
                        Schemes.Box(c, al + 0.5, 80, Math.Max(1, ar - al - 1), 30, kc, IndiaSky.A(96, kc));
                        if (ar - al > 13) Schemes.T(c, (al + ar) / 2, 85, Planets.Glyph(l), 12, kc);
                    }
                    at += years;
                }
            }
            int firstYear = IndiaSky.Local(birth, m).Year, lastYear = IndiaSky.Local(endJd, m).Year;
            // Year ticks every 20 years when more than 110 calendar years are shown, otherwise
            // every 10. The first tick is the next multiple of the step after the birth year.
            int step = lastYear - firstYear > 110 ? 20 : 10;
            for (int y = (firstYear / step + 1) * step; y <= lastYear; y += step)
            {
                // Shifts local 1 January midnight by the zone offset in days, so the tick sits on
                // the same UT scale as the periods.
                double jd = Ephemeris.JD(y, 1, 1, 0) - m.Zone / 24, x = X(jd);
                Schemes.Line(c, x, 112, x, 118, Schemes.Dim, 1); Schemes.T(c, x, 120, y.ToString(), 12, Schemes.Dim);
            }
            double now = X(target); Schemes.Line(c, now, 26, now, 112, Schemes.Gold, 2);
            // The date label's x is clamped to 40 to 840 so the centred text stays inside the
            // canvas.
            Schemes.T(c, Math.Min(840, Math.Max(40, now)), 4, IndiaSky.Local(target, m).ToString("dd.MM.yyyy"), 13, Schemes.Gold, true, true);
            return c;
        }
    }
}
