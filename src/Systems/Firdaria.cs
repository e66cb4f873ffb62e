/*
 * Computes a firdaria reading for a profile. It decides day or night birth from the natal chart
 * and lays out repeating 75-year cycles of nine ruling periods in the matching order. It then
 * finds the period holding the age at the target moment and, except for the nodes, which seventh
 * of that period the age falls in. A Reading is filled with tiles, a wheel portrait, a calculation
 * transcript and cards drawn from the book. One list of Period objects feeds the tiles,
 * transcript, cards, LifeRows and DrawWheel, and the current period is recognised everywhere by
 * reference identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// Фирдарии. Халдейская система жизни: семь планет плюс два лунных узла,
    /// 75 лет, и каждая планетная эпоха делится на семь подпериодов.
    /// </summary>
    public sealed class Firdaria : NumSystem
    {
        public override int BookNo { get { return 10; } }
        public override string Name { get { return "Фирдарии"; } }
        public override string Icon { get { return "\uE823"; } }

        // Дневное рождение: Солнце — Венера, Меркурий — Луна — Сатурн — Юпитер — Марс — Северный узел — Южный узел = 75 лет
        static readonly Body[] DayOrder = { Body.Sun, Body.Venus, Body.Mercury, Body.Moon, Body.Saturn, Body.Jupiter, Body.Mars, Body.Rahu, Body.Ketu };
        // Ночное: Луна — Сатурн — Юпитер — Марс — Солнце — Венера — Меркурий — Северный узел — Южный узел
        static readonly Body[] NightOrder = { Body.Moon, Body.Saturn, Body.Jupiter, Body.Mars, Body.Sun, Body.Venus, Body.Mercury, Body.Rahu, Body.Ketu };
        /// <summary>
        /// Period lengths in years, indexed by (int)Body in the same index order as Gen and
        /// InstrName; 10+9+13+8+7+12+11+3+2 = 75, the length of one full cycle.
        /// </summary>
        static readonly int[] PeriodYears = { 10, 9, 13, 8, 7, 12, 11, 3, 2 };
        /// <summary>
        /// Genitive names indexed by (int)Body, used in headings and book lookup keys, so their
        /// order must match the Body values used to index them.
        /// </summary>
        static readonly string[] Gen = { "Солнца", "Луны", "Меркурия", "Венеры", "Марса", "Юпитера", "Сатурна", "Северного узла", "Южного узла" };
        /// <summary>
        /// Indexed by subIdx, which is always 0..6 where this is read.
        /// </summary>
        static readonly string[] Ordinal = { "первый", "второй", "третий", "четвёртый", "пятый", "шестой", "седьмой" };

        /// <summary>
        /// The inputs the form asks for: birth data and place, plus an optional target moment.
        /// </summary>
        public override Field[] Fields { get { return new[] { Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone, Field.Target, Field.TargetTime }; } }

        /// <summary>
        /// Steps i places forward from the lord along Planets.Chaldean and wraps modulo 7, so i = 0
        /// yields the lord itself.
        /// </summary>
        static Body Chaldean(Body lord, int i) { var p = Array.IndexOf(Planets.Chaldean, lord); return Planets.Chaldean[(p + i) % 7]; }
        static string Glyph(Body b) { return Planets.Glyph(b); }
        /// <summary>
        /// The two nodes get dragon names; every other body uses Planets.Name.
        /// </summary>
        static string LordName(Body b) { return b == Body.Ketu ? "Хвост Дракона" : b == Body.Rahu ? "Голова Дракона" : Planets.Name(b); }

        /// <summary>
        /// One ruling period, with Start and Len measured in years of age from birth.
        /// </summary>
        sealed class Period
        {
            /// <summary>
            /// Cycle counts 75-year rounds from 0, and Index is the position 0..8 within the order.
            /// </summary>
            public Body Lord; public double Start, Len; public int Cycle; public int Index;
            public double End { get { return Start + Len; } }
            public bool Node { get { return Lord == Body.Rahu || Lord == Body.Ketu; } }
            /// <summary>
            /// Sub-period i of seven; the first sub-period belongs to the period lord itself.
            /// </summary>
            public Body Sub(int i) { return Chaldean(Lord, i); }
        }

        /// <summary>
        /// Builds the whole reading. The order of steps matters: age and the period list must exist
        /// before the tiles, transcript and cards that all refer to cur and subIdx.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            var b = p.NeedBirth();
            var chart = Chart.Of(b);
            var t = p.TargetMoment();
            var birth = b.Local;
            var target = t.Local;
            // Rejects targets before birth, so age is never negative and some period always
            // contains it.
            if (target < birth) throw new NeedInput("Дата расчёта раньше дня рождения. Укажите дату после рождения или оставьте поле пустым — тогда счёт на сегодня.");

            // день или ночь — по карте рождения
            var day = chart.Day;
            var order = day ? DayOrder : NightOrder;
            // Age in fractional years, which is compared directly against the Start and End of
            // each period.
            var age = TimeLordTools.Age(birth, target);

            var all = new List<Period>();
            // Cycles are generated at least up to 95, so the lists that go to 95 are always
            // filled, or further when the age is greater.
            var limit = Math.Max(age, 95);
            double start = 0;
            int cycle = 0;
            // Each pass appends a complete 75-year cycle of nine periods. With age 40, cycle 0
            // covers 0–75; start is then 75 ≤ 95, so cycle 1 covers 75–150; start is then 150 and
            // the loop stops.
            while (start <= limit)
            {
                for (int i = 0; i < 9; i++)
                {
                    var period = new Period { Lord = order[i], Start = start, Len = PeriodYears[(int)order[i]], Cycle = cycle, Index = i };
                    all.Add(period);
                    start += period.Len;
                }
                cycle++;
            }
            // The loop ran until start passed limit ≥ age, so exactly one half-open [Start, End)
            // period matches.
            var cur = all.First(x => age >= x.Start && age < x.End);
            var subLen = cur.Len / 7;
            // Nodes get -1 because they have no sub-periods. For a 13-year period starting at 18
            // with age 25: subLen ≈ 1.857 and (25−18)/1.857 ≈ 3.77, which floors to index 3, the
            // fourth sub-period. Math.Min keeps rounding from ever producing 7.
            var subIdx = cur.Node ? -1 : Math.Min(6, (int)Math.Floor((age - cur.Start) / subLen));

            // инструмент подпериода: на Узлах его нет.
            var instr = subIdx >= 0 ? cur.Sub(subIdx) : cur.Lord;

            var book = Book;
            var r = new Reading();
            // A short code such as lord/instrument, or the lord's glyph alone for a node.
            var code = cur.Node ? Glyph(cur.Lord) : Glyph(cur.Lord) + "/" + Glyph(instr);

            var mStart = TimeLordTools.AtAge(birth, cur.Start);
            var mEnd = TimeLordTools.AtAge(birth, cur.End);
            // Sub-period bounds as dates. For a node they collapse to the bounds of the whole
            // period.
            var subStart = subIdx >= 0 ? TimeLordTools.AtAge(birth, cur.Start + subIdx * subLen) : mStart;
            var subEnd = subIdx >= 0 ? TimeLordTools.AtAge(birth, cur.Start + (subIdx + 1) * subLen) : mEnd;

            r.Tiles(
                new Tile("Рождение", day ? "дневное" : "ночное", day ? "первый владыка — Солнце" : "первый владыка — Луна"),
                new Tile("Возраст", TimeLordTools.F(age, "0.0"), "лет на " + TimeLordTools.D(target)),
                new Tile("Период", Glyph(cur.Lord) + " " + LordName(cur.Lord), "возраст " + Ages(cur) + ", " + mStart.Year + "–" + mEnd.Year),
                new Tile("Подпериод", code, cur.Node ? "узлы не делятся" : MonthYear(subStart) + " — " + MonthYear(subEnd)));

            var cycleNo = cur.Cycle;
            // The wheel is drawn later through the lambda, and only from the periods of the
            // current cycle.
            r.Portrait("Круг фирдарий" + (cycleNo > 0 ? " · " + (cycleNo + 1) + "-й круг" : ""),
                () => DrawWheel(all.Where(x => x.Cycle == cycleNo).ToList(), age, cur, subIdx, day));

            // ── расчёт ──────────────────────────────────────────
            var sb = new StringBuilder();
            sb.AppendLine(b.ToString());
            sb.AppendLine("☉ " + Zodiac.Short(chart[Body.Sun]) + ", Асц " + Zodiac.Short(chart.Asc) + " → Солнце " + (day ? "над горизонтом: рождение ДНЕВНОЕ, жизнь открывается Солнцем" : "под землёй: рождение НОЧНОЕ, жизнь открывается Луной"));
            sb.AppendLine((day ? "Дневной" : "Ночной") + " порядок: " + string.Join(" ", order.Select(x => Glyph(x) + PeriodYears[(int)x])) + " = 75 лет");
            // Lists every period that starts before 95, or before the end of the current period if
            // that is later. A header line is printed at the first period of each cycle after the
            // first.
            foreach (var x in all.Where(q => q.Start < Math.Max(95, cur.End)))
            {
                if (x.Index == 0 && x.Cycle > 0) sb.AppendLine("  " + (x.Cycle + 1) + "-й круг:");
                sb.AppendLine(string.Format("  {0} {1,-14} {2,-9} {3} – {4}{5}",
                    Glyph(x.Lord), LordName(x.Lord), Ages(x),
                    TimeLordTools.D(TimeLordTools.AtAge(birth, x.Start)), TimeLordTools.D(TimeLordTools.AtAge(birth, x.End)),
                    ReferenceEquals(x, cur) ? "   ◄" : ""));
            }
            sb.AppendLine();
            sb.AppendLine(TimeLordTools.D(target) + ". Возраст ≈ " + TimeLordTools.F(age, "0.00") + " года.");
            // Each cycle begins at 75 × its number, for example 75 for the second cycle.
            if (cur.Cycle > 0) sb.AppendLine("  " + (cur.Cycle + 1) + "-й круг (с " + (75 * cur.Cycle) + " лет).");
            sb.AppendLine("  Большой период: " + Glyph(cur.Lord) + " " + LordName(cur.Lord) + " " + Ages(cur) + ".");
            if (cur.Node)
                sb.AppendLine("  Узлы не делятся: " + (cur.Lord == Body.Rahu ? "три года Головы" : "два года Хвоста") + " Дракона текут одним куском.");
            else
            {
                // The unfloored quotient that subIdx was derived from, shown so the transcript
                // reproduces the arithmetic.
                var u = (age - cur.Start) / subLen;
                sb.AppendLine("  Подпериод = " + cur.Len + " / 7 = " + TimeLordTools.F(subLen, "0.0000") + " года.");
                sb.AppendLine("  (" + TimeLordTools.F(age, "0.00") + " − " + cur.Start + ") / " + TimeLordTools.F(subLen, "0.0000") + " = " + TimeLordTools.F(u, "0.00") + " → целая часть " + subIdx + " → " + Ordinal[subIdx] + " подпериод.");
                sb.AppendLine("  " + string.Join(" · ", Enumerable.Range(0, subIdx + 1).Select(i => Glyph(cur.Sub(i)) + " " + TimeLordTools.F(cur.Start + i * subLen, "0.00") + "–" + TimeLordTools.F(cur.Start + (i + 1) * subLen, "0.00"))));
                // The ending of "окрашенн…" agrees in gender with the lord's name: feminine for
                // Moon and Venus, neuter for Sun, masculine otherwise.
                sb.AppendLine("  Итог: " + code + " — " + LordName(cur.Lord) + ", окрашенн" + (cur.Lord == Body.Moon || cur.Lord == Body.Venus ? "ая " : cur.Lord == Body.Sun ? "ое " : "ый ") + InstrName(instr) + " (" + MonthYear(subStart) + " — " + MonthYear(subEnd) + ").");
            }
            r.Calc("Расчёт", sb.ToString());

            // ── текущая эпоха ───────────────────────────────────
            r.Head("Эпоха " + Gen[(int)cur.Lord] + ", возраст " + Ages(cur), TimeLordTools.D(mStart) + " – " + TimeLordTools.D(mEnd) + (cur.Cycle > 0 ? ", " + (cur.Cycle + 1) + "-й круг" : ""));
            // The current period's card is gold and marked "сейчас"; the remaining periods are
            // added near the end in other tones.
            AddPeriodCard(r, book, cur, day, Tone.Gold, true);
            if (!cur.Node)
            {
                // The book entry for the pairing of the current period and its current sub-period.
                var e = book.Entry("Большой период × подпериод", Glyph(cur.Lord) + "/" + Glyph(instr), "Период " + Gen[(int)cur.Lord]);
                r.Card(e, Tone.Gold, code + " — сейчас, " + MonthYear(subStart) + " — " + MonthYear(subEnd));
            }
            AddPoreCard(r, book, cur, day);
            const string T = "Особые случаи";
            if (cur.Node)
            {
                AddNodeHouseCard(r, book, chart, cur.Lord);
                r.Card("Узлы в карте", TimeLordTools.Para(book, T, "Узлы в карте."), Tone.Azure);
            }
            else
            {
                var lord = cur.Lord;
                // A non-zero dignity adds its name to the card title; retrograde motion is
                // appended as well.
                var dig = Planets.Dignity(lord, chart.Sign(lord));
                r.Card(LordName(lord) + " в рождении: " + Zodiac.Long(chart[lord]) + ", " + chart.WholeSignHouse(chart[lord]) + "-й дом" + (dig != 0 ? ", " + Planets.DignityName(dig) : "") + (chart.Retro(lord) ? ", попятный" : ""),
                    TimeLordTools.Para(book, T, "Владыка периода в карте."), Tone.Azure);
            }
            if (age >= 75) r.Card("Второй круг жизни", TimeLordTools.Para(book, T, "После семидесяти пяти лет."), Tone.Azure);
            // The Sun's angular distance from the nearer of the ascendant and the point opposite
            // it. Under 5° counts as a twilight birth.
            var dist = Math.Min(Math.Abs(Ephemeris.Diff(chart[Body.Sun], chart.Asc)), Math.Abs(Ephemeris.Diff(chart[Body.Sun], chart.Asc + 180)));
            if (dist < 5) r.Card("Солнце у самого горизонта (" + TimeLordTools.F(dist, "0.0") + "°)", TimeLordTools.Para(book, T, "Рождение в сумерках."), Tone.Rose);
            // 66.56° latitude, north or south, is taken as the polar circle.
            if (Math.Abs(b.Lat) > 66.56) r.Card("Рождение за полярным кругом", TimeLordTools.Para(book, T, "Рождение за полярным кругом."), Tone.Rose);

            // ── внутренний ряд эпохи ────────────────────────────
            if (!cur.Node)
            {
                // Lists all seven sub-periods of the current epoch with their ages and dates.
                r.Head("Семь глав эпохи " + Gen[(int)cur.Lord], "подпериоды по " + TimeLordTools.F(subLen, "0.0000") + " года, по халдейскому кругу от владыки");
                var rows = new List<string[]>();
                for (int i = 0; i < 7; i++)
                {
                    var sl = cur.Sub(i);
                    var s0 = cur.Start + i * subLen;
                    var s1 = s0 + subLen;
                    rows.Add(new[] { (i + 1).ToString(), Glyph(cur.Lord) + "/" + Glyph(sl), TimeLordTools.F(s0, "0.00") + "–" + TimeLordTools.F(s1, "0.00"), MonthYear(TimeLordTools.AtAge(birth, s0)) + " — " + MonthYear(TimeLordTools.AtAge(birth, s1)), i == subIdx ? "◄ сейчас" : "" });
                    if (i == subIdx) continue;
                    var bsub = book.Entry("Большой период × подпериод", Glyph(cur.Lord) + "/" + Glyph(sl), "Период " + Gen[(int)cur.Lord]);
                    r.Card(bsub, Tone.Azure, (i + 1) + ". " + Glyph(cur.Lord) + "/" + Glyph(sl) + " — " + MonthYear(TimeLordTools.AtAge(birth, s0)) + " — " + MonthYear(TimeLordTools.AtAge(birth, s1)));
                }
                // rows is fully built before this call, and the table lambda only reads it.
                r.Visual("Подпериоды эпохи " + Gen[(int)cur.Lord], () => Vis.Table(new[] { "№", "Владыки", "Возраст", "Даты", "" }, rows));
                r.Card("Как читать эпоху целиком", book.Section("Как читать эпоху целиком"), Tone.Rose);
            }

            // ── жизнь целиком ───────────────────────────────────
            r.Head("Все эпохи жизни", (day ? "дневной" : "ночной") + " порядок; во втором круге владыки говорят на языке старости");
            // Every period starting before 95 except the current one, which already has its card.
            // Nodes also get a card for their natal house.
            foreach (var x in all.Where(q => q.Start < 95 && !ReferenceEquals(q, cur)))
            {
                AddPeriodCard(r, book, x, day, x.Node ? Tone.Rose : Tone.Azure, false);
                if (x.Node) AddNodeHouseCard(r, book, chart, x.Lord);
            }
            r.Calc("Вся жизнь по периодам (подпериоды — год начала)", LifeRows(all.Where(q => q.Start < Math.Max(95, cur.End)).ToList(), birth, cur));
            return r;
        }

        /// <summary>
        /// Start and End are printed as the doubles they are; they stay whole numbers because every
        /// period length is a whole number of years.
        /// </summary>
        static string Ages(Period x) { return x.Start + "–" + x.End; }
        static string MonthYear(DateTime d) { return TimeLordTools.MonthYear(d); }
        /// <summary>
        /// Instrumental-case names for the seven planets by (int)Body; values 7 and above, the
        /// nodes, fall back to LordName.
        /// </summary>
        static string InstrName(Body b) { return (int)b >= 7 ? LordName(b) : new[] { "Солнцем", "Луной", "Меркурием", "Венерой", "Марсом", "Юпитером", "Сатурном" }[(int)b]; }

        // ── карточки из тома ─────────────────────────────────────
        // Большой период: общий текст плюс кусок для дневных или ночных, в первом или втором круге.
        static void AddPeriodCard(Reading r, Book b, Period x, bool day, Tone tone, bool main)
        {
            // Looks up the lord's entry in the large-periods section; without an entry no card is
            // added.
            var e = b.Entry("Большие периоды", Glyph(x.Lord) + " Период " + Gen[(int)x.Lord], null);
            if (e == null) return;
            var text = e.Text;
            // Splits the entry text at the day/night and second-cycle headings. The returned text
            // is kept as the common part, and the headed pieces come back in parts.
            var whole = TimeLordTools.SplitParts(text, @"(Во втором круге у дневных|Во втором круге у ночных|У дневных|У ночных), \S", out var parts);
            var want = x.Cycle == 0 ? (day ? "У дневных" : "У ночных") : (day ? "Во втором круге у дневных" : "Во втором круге у ночных");
            // A day/night piece is attached only in the first or second cycle; from the third
            // cycle on, only the common text is shown.
            var bit = x.Cycle <= 1 ? parts.Where(kv => kv.Key == want).Select(kv => kv.Value).FirstOrDefault() : null;
            var body = bit == null ? whole : whole + "\n\n" + bit;
            // When there is no text at all, the card gets a null title.
            r.Card(body == null ? null : Glyph(x.Lord) + " " + LordName(x.Lord) + ", возраст " + Ages(x) + (x.Cycle > 0 ? " (" + (x.Cycle + 1) + "-й круг)" : "") + (main ? " — сейчас" : ""), body, tone);
        }
        static void AddPoreCard(Reading r, Book b, Period x, bool day)
        {
            // The entry key is the lord's glyph followed by a space.
            var e = b.Entry("Девять владык по трём порам жизни", Glyph(x.Lord) + " ", null);
            if (e == null) return;
            TimeLordTools.SplitParts(e.Text, @"(Ранние годы|Зрелость|Старость) \(", out var parts);
            // The life stage comes from the period start: any later cycle or a start at 63 or more
            // counts as old age, a start at 20 or less as early years, and anything else as
            // maturity. For example, a start of 18 gives early years and 40 gives maturity.
            var pore = x.Cycle > 0 || x.Start >= 63 ? "Старость" : x.Start <= 20 ? "Ранние годы" : "Зрелость";
            var s = parts.Where(kv => kv.Key == pore).Select(kv => kv.Value).FirstOrDefault();
            r.Card(LordName(x.Lord) + " по трём порам жизни: " + pore.ToLower(), s, Tone.Rose);
        }
        // Узел в доме карты рождения — из таблицы тома «Узлы во всех домах рождения»
        static void AddNodeHouseCard(Reading r, Book b, Chart chart, Body node)
        {
            // The node's whole-sign house number, used to find its row in the table.
            var c = chart.WholeSignHouse(chart[node]);
            // Matches a non-header row with at least three cells whose first cell is the house
            // number. Cell 1 holds the text for Rahu and cell 2 the text for Ketu.
            var row = TimeLordTools.Rows(b, "Узлы во всех домах рождения").FirstOrDefault(o => o.Count >= 3 && !o[0].Header && o[0].Text.Trim() == c.ToString());
            if (row == null) return;
            r.Card((node == Body.Rahu ? "☊ Голова Дракона" : "☋ Хвост Дракона") + " в " + c + "-м доме (" + Zodiac.Long(chart[node]) + ")", node == Body.Rahu ? row[1].Text : row[2].Text, Tone.Rose);
        }

        /// <summary>
        /// One line per period: lord, ages, start and end years, then for planets the seven
        /// sub-lords with their start years. Nodes show a dash, and the current period is marked
        /// with an arrow.
        /// </summary>
        static string LifeRows(List<Period> list, DateTime birth, Period cur)
        {
            var sb = new StringBuilder();
            foreach (var x in list)
            {
                sb.Append(string.Format("{0} {1,-7} {2}–{3}  ", Glyph(x.Lord), Ages(x), TimeLordTools.AtAge(birth, x.Start).Year, TimeLordTools.AtAge(birth, x.End).Year));
                if (x.Node) sb.Append("—");
                else for (int i = 0; i < 7; i++) sb.Append(Glyph(x.Sub(i)) + TimeLordTools.AtAge(birth, x.Start + i * x.Len / 7).Year + " ");
                if (ReferenceEquals(x, cur)) sb.Append(" ◄");
                sb.AppendLine();
            }
            return sb.ToString().TrimEnd();
        }

        // ── Колесо: круг фирдарий по кольцу, 75 лет — 360°, начало круга сверху; внутри каждого сектора — его подпериоды; стрелка — возраст на момент расчёта ───
        static System.Windows.Media.Color LordColor(Body b)
        {
            // Colours shared by the outer band and the sub-period sectors; nodes are dimmed.
            switch (b)
            {
                case Body.Sun: case Body.Jupiter: return Schemes.Gold;
                case Body.Moon: case Body.Venus: return Schemes.Azure;
                case Body.Mars: return Schemes.Rose;
                case Body.Rahu: case Body.Ketu: return Schemes.Dim;
                default: return Schemes.Ink;
            }
        }
        /// <summary>
        /// Draws one cycle on a 580×580 canvas centred at (290, 290). Radii 206–270 hold the
        /// periods, 150–206 hold their sub-periods, and the age pointer runs from 142 to 206.
        /// </summary>
        static System.Windows.FrameworkElement DrawWheel(List<Period> cycle, double age, Period cur, int subIdx, bool day)
        {
            var c = Schemes.New(580, 580);
            TimeLordTools.Halo(c, 290, 290, 290, Schemes.Azure);
            const double cx = 290, cy = 290;
            // Angles are measured from the start of this cycle, so a later cycle also begins at
            // the top.
            var start0 = cycle[0].Start;
            // север = 90°, далее по часовой: возраст растёт по сектору
            Func<double, double> ang = a => 90 - 360 * (a - start0) / 75;
            foreach (var x in cycle)
            {
                var on = ReferenceEquals(x, cur);
                var col = LordColor(x.Lord);
                // ang decreases with age, so the period's end gives the smaller angle and is
                // passed first.
                var a2 = ang(x.End); var a1 = ang(x.Start);
                var mid = (a2 + a1) / 2;
                // The fill is more opaque for the current period and fainter for nodes.
                var band = TimeLordTools.Sector(c, cx, cy, 206, 270, a2, a1, TimeLordTools.A(on ? (byte)90 : x.Node ? (byte)12 : (byte)30, on ? Schemes.Gold : col), TimeLordTools.A(144, Schemes.Gold), 1);
                if (on) TimeLordTools.Glow(band, Schemes.Gold, 18);
                if (x.Node)
                {
                    // узлы не делятся: штриховка вместо сегментов
                    for (double i = a2 + 2; i < a1; i += 3) { var p0 = TimeLordTools.P(cx, cy, 210, i); var p1 = TimeLordTools.P(cx, cy, 266, i + 1.5); Schemes.Line(c, p0.X, p0.Y, p1.X, p1.Y, TimeLordTools.A(64, Schemes.Dim).Color, 0.8, false); }
                }
                var ph = TimeLordTools.P(cx, cy, 238, mid);
                // Sectors shorter than 3 years get a smaller glyph.
                TimeLordTools.C(c, new System.Windows.Point(ph.X, ph.Y - 9), Glyph(x.Lord), x.Len >= 3 ? 22 : 18, on ? Schemes.Gold : col, font: "Segoe UI Symbol");
                // Labels in those narrow sectors show only the start age instead of the full
                // range.
                TimeLordTools.C(c, new System.Windows.Point(ph.X, ph.Y + 14), x.Len >= 3 ? x.Start + "–" + x.End : x.Start.ToString(), 11, on ? Schemes.Gold : Schemes.Dim, on);
                if (x.Node)
                    // узлы не делятся: одно кольцо вместо семи сегментов
                    TimeLordTools.Sector(c, cx, cy, 150, 206, a2, a1, TimeLordTools.A(8, Schemes.Dim), TimeLordTools.A(64, Schemes.Gold), 0.8);
                else
                {
                    // Seven equal slices, matching subLen and LifeRows.
                    var seg = x.Len / 7;
                    for (int i = 0; i < 7; i++)
                    {
                        var a2s = ang(x.Start + (i + 1) * seg); var a1s = ang(x.Start + i * seg);
                        // Only the current sub-period of the current period is highlighted.
                        var onIn = on && i == subIdx;
                        var sl = x.Sub(i);
                        TimeLordTools.Sector(c, cx, cy, 150, 206, a2s, a1s, TimeLordTools.A(onIn ? (byte)102 : (byte)14, onIn ? Schemes.Gold : LordColor(sl)), TimeLordTools.A(64, Schemes.Gold), .6);
                        var p = TimeLordTools.P(cx, cy, 178, (a2s + a1s) / 2);
                        TimeLordTools.C(c, p, Planets.Glyph(sl), onIn ? 17 : 13, onIn ? Schemes.Gold : LordColor(sl), onIn, "Segoe UI Symbol");
                    }
                }
            }
            Schemes.Ring(c, cx, cy, 270, TimeLordTools.A(176, Schemes.Gold).Color, 1.4);
            Schemes.Ring(c, cx, cy, 150, TimeLordTools.A(128, Schemes.Gold).Color);
            // маркер начала круга — сверху, с возрастами начала и конца круга
            Schemes.Line(c, cx, cy - 146, cx, cy - 280, TimeLordTools.A(192, Schemes.Gold).Color, 1.4);
            // The cycle's start and end ages are drawn beside the marker at the top.
            TimeLordTools.C(c, new System.Windows.Point(cx + 24, cy - 280), start0 + " · " + (start0 + 75), 11, Schemes.Gold, true);
            // указатель возраста
            var da = ang(age);
            var p1n = TimeLordTools.P(cx, cy, 142, da); var p1o = TimeLordTools.P(cx, cy, 206, da);
            var hub = TimeLordTools.P(cx, cy, 279, da);
            Schemes.Disk(c, hub.X, hub.Y, 6, Schemes.Gold, false);
            var arm = new System.Windows.Shapes.Line { X1 = p1n.X, Y1 = p1n.Y, X2 = p1o.X, Y2 = p1o.Y, Stroke = new System.Windows.Media.SolidColorBrush(Schemes.Gold), StrokeThickness = 2.4 };
            TimeLordTools.Glow(arm, Schemes.Gold, 10);
            c.Children.Add(arm);
            // центр — текущая суть
            TimeLordTools.C(c, new System.Windows.Point(cx, cy - 62), (day ? "дневное" : "ночное") + " рождение" + (cur.Cycle > 0 ? " · " + (cur.Cycle + 1) + "-й круг" : ""), 12, Schemes.Dim);
            // subIdx is only used here for non-node periods, where it is 0..6.
            var code = cur.Node ? Glyph(cur.Lord) : Glyph(cur.Lord) + " / " + Glyph(cur.Sub(subIdx));
            TimeLordTools.C(c, new System.Windows.Point(cx, cy - 22), code, 40, Schemes.Gold, font: "Segoe UI Symbol");
            TimeLordTools.C(c, new System.Windows.Point(cx, cy + 22), cur.Node ? LordName(cur.Lord) : LordName(cur.Lord) + " · " + LordName(cur.Sub(subIdx)), 14, Schemes.Ink, true);
            TimeLordTools.C(c, new System.Windows.Point(cx, cy + 46), "возраст " + TimeLordTools.F(age, "0.0"), 14, Schemes.Gold);
            TimeLordTools.C(c, new System.Windows.Point(cx, cy + 68), "период " + Ages(cur), 12, Schemes.Azure);
            // Returns the canvas for the Portrait callback to display.
            return c;
        }
    }
}
