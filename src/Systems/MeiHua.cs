/*
 * Builds a plum-blossom divination reading from one of two sources: the birth moment, or a
 * question cast by its time, by numbers the user names, or by the words of the question. Compute
 * first reduces the input to an upper trigram, a lower trigram and a moving line. For time casts
 * it uses the lunar date and hour branch; for the other question modes it uses FromNumbers or
 * FromWords. Cast.Of then derives the main, mutual and changed hexagrams, the body/use split and
 * the five-phase relations. Hexagram texts are parsed once by Hexes into a static cache; other
 * texts come from book lookups through ChinaAsk. Compute writes a calculation trace and fills the
 * Reading with tiles, cards and two deferred visuals, Draw and Correspondences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Core;
using Astrograph.Controls;

namespace Astrograph.Systems
{
    public sealed class MeiHua : NumSystem
    {
        /// <summary>
        /// These strings serve both as the stored profile values and as the option list. Compute
        /// compares the stored text with them, and any text not found in Mode.Options falls back to
        /// ModeBirth.
        /// </summary>
        private const string ModeBirth = "рождение (метод времени)", ModeTime = "вопрос — по времени",
            ModeNumbers = "вопрос — по числам", ModeWords = "вопрос — по словам";

        private static readonly Field Mode = Field.Choice("mh.mode", "Способ",
            new[] { ModeBirth, ModeTime, ModeNumbers, ModeWords }, ModeBirth,
            "рождение — гексаграмма судьбы; вопрос — по мигу вопроса, по названным числам или по словам вопроса");

        /// <summary>
        /// The generator joins two rnd.Next(1, 100) draws with a space, the same "a b" shape that
        /// FromNumbers reads back as the upper and lower numbers.
        /// </summary>
        private static readonly Field Numbers = Field.Throw("mh.numbers", "Числа", "1 5",
            rnd => rnd.Next(1, 100) + " " + rnd.Next(1, 100), "одно или два числа: удары, номер дома и квартиры… (сосед стучал 1 и 5 раз)", "Назвать");

        /// <summary>
        /// Only TermUnit reads this choice, by exact option text. "неизвестно" reaches its default
        /// branch, which lists all four measures.
        /// </summary>
        private static readonly Field Posture = Field.Choice("mh.pose", "Спрашивал",
            new[] { "неизвестно", "на ходу", "стоя", "сидя", "лёжа" }, "неизвестно",
            "положение спрашивающего задаёт меру срока");

        /// <summary>
        /// Compute treats every value other than "прежний день" as the strict rule. An empty or
        /// unknown value therefore moves a moment after 23:00 to the next day before the lunar
        /// conversion.
        /// </summary>
        private static readonly Field Zi = Field.Choice("mh.zi", "Час 子 до полуночи",
            new[] { "следующий день", "прежний день" }, "следующий день",
            "23:00–24:00: по строгому правилу — уже следующий лунный день");

        /// <summary>
        /// All trigram tables are indexed by trigram number 1..8, with slot 0 empty, so Mod8
        /// results index them directly and KingWen takes the number minus one.
        /// </summary>
        private static readonly string[] Han = { "", "乾", "兑", "离", "震", "巽", "坎", "艮", "坤" };
        private static readonly string[] Sym = { "", "☰", "☱", "☲", "☳", "☴", "☵", "☶", "☷" };
        private static readonly string[] Read = { "", "Цянь", "Дуй", "Ли", "Чжэнь", "Сюнь", "Кань", "Гэнь", "Кунь" };
        private static readonly string[] Image = { "", "Небо", "Водоём", "Огонь", "Гром", "Ветер", "Вода", "Гора", "Земля" };

        /// <summary>
        /// Each row gives a trigram's lines from bottom to top, 1 solid and 0 broken. Cast.Of
        /// copies the lower trigram into Lines[0..2] and the upper into Lines[3..5], and Trigram
        /// searches this table the other way.
        /// </summary>
        private static readonly int[][] Bits =
        {
            null,
            new[] { 1, 1, 1 }, new[] { 1, 1, 0 }, new[] { 1, 0, 1 }, new[] { 1, 0, 0 },
            new[] { 0, 1, 1 }, new[] { 0, 1, 0 }, new[] { 0, 0, 1 }, new[] { 0, 0, 0 },
        };

        /// <summary>
        /// Gives the phase code of each trigram, in the same 0..4 codes as SeasonPhase and
        /// SeasonRu: 0 wood, 1 fire, 2 earth, 3 metal, 4 water. So 乾 and 兑 give 3, 离 1, 震 and 巽 0,
        /// 坎 4, 艮 and 坤 2. Slot 0 holds -1 and is never a valid lookup.
        /// </summary>
        private static readonly int[] Phase = { -1, 3, 3, 1, 0, 0, 4, 2, 2 };

        /// <summary>Классический порядок 64 гексаграмм: [верхняя-1, нижняя-1] = номер.</summary>
        private static readonly int[,] KingWen =
        {
            { 1, 10, 13, 25, 44, 6, 33, 12 },
            { 43, 58, 49, 17, 28, 47, 31, 45 },
            { 14, 38, 30, 21, 50, 64, 56, 35 },
            { 34, 54, 55, 51, 32, 40, 62, 16 },
            { 9, 61, 37, 42, 57, 59, 53, 20 },
            { 5, 60, 63, 3, 48, 29, 39, 8 },
            { 26, 41, 22, 27, 18, 4, 52, 23 },
            { 11, 19, 36, 24, 46, 7, 15, 2 },
        };

        /// <summary>
        /// Null until the first Hexes call. After that, every call returns this same dictionary
        /// whatever Book it is given.
        /// </summary>
        private static Dictionary<int, Hex> _hexes;

        public override int BookNo { get { return 24; } }
        public override string Name { get { return "Мэй хуа И шу"; } }
        public override string Icon { get { return "\uE80A"; } }

        public override Field[] Fields
        {
            // The getter builds a new array on every read and always lists both the birth fields
            // and the question fields; Compute picks which ones to read by the mode.
            get { return new[] { Mode, Field.Date, Field.Time, Field.Place, ChinaAsk.QDate, ChinaAsk.QTime, Numbers, Field.Question, Posture, Zi }; }
        }

        // ---- cast of a hexagram from trigram numbers ----
        private static int Mod8(int n) { return n % 8 == 0 ? 8 : n % 8; }
        /// <summary>
        /// Mod8 and Mod6 map a positive sum into 1..8 and 1..6, turning a zero remainder into the
        /// top value. For example, 16 gives 8 and 17 gives 1 under Mod8, and 12 gives 6 under Mod6.
        /// </summary>
        private static int Mod6(int n) { return n % 6 == 0 ? 6 : n % 6; }

        /// <summary>
        /// Returns the trigram number whose bottom-to-top bits equal (a, b, c); for example, (0, 0,
        /// 1) gives 7. Every 0/1 triple matches exactly one row, so the fallback 8 is reached only
        /// for arguments outside 0 and 1.
        /// </summary>
        private static int Trigram(int a, int b, int c)
        {
            for (int t = 1; t <= 8; t++) if (Bits[t][0] == a && Bits[t][1] == b && Bits[t][2] == c) return t;
            return 8;
        }

        /// <summary>Five relations of two 五行 phases: 0 use generates body, 1 body controls use,
        /// 2 same phase, 3 body generates use, 4 use controls body.</summary>
        private static int Relation(int body, int use)
        {
            // Both trigrams are reduced to phase codes first, so trigrams that share a phase give
            // identical results. The tests run in a fixed order and the first one that holds
            // decides; code 4 is what remains when none of the four holds.
            var pb = Phase[body]; var pu = Phase[use];
            if (ChinaAsk.Gen(pu, pb)) return 0; // use feeds body
            if (ChinaAsk.Ke(pb, pu)) return 1; // body controls use
            if (pb == pu) return 2; // same phase
            if (ChinaAsk.Gen(pb, pu)) return 3;
            return 4;
        }

        /// <summary>Season of a lunar month: 0 весна, 1 лето, 3 осень, 4 зима; the last month of each season is 2.</summary>
        private static int Season(int month)
        {
            // Months 3, 6, 9 and 12, and any value outside 1..12, fall to 2, the earth season. The
            // codes equal the ruling phase, so month 8 gives 3, which SeasonRu reads as autumn
            // under metal and SeasonPhase maps to phase 3.
            switch (month)
            {
                case 1: case 2: return 0;
                case 4: case 5: return 1;
                case 7: case 8: return 3;
                case 10: case 11: return 4;
                default: return 2;
            }
        }

        /// <summary>
        /// The relation arrays are indexed by Relation's 0..4 code and must keep that order;
        /// RelTone and RelColor branch on the same codes.
        /// </summary>
        private static readonly string[] RelHan = { "用生体", "体克用", "比和", "体生用", "用克体" };
        private static readonly string[] RelRu = { "применение рождает тело", "тело подавляет применение", "согласие, одна стихия", "тело рождает применение", "применение подавляет тело" };
        private static readonly string[] RelVerdict = { "великое благо", "благо, но трудом", "благо, согласие", "убыль, утечка сил", "беда" };
        /// <summary>
        /// Indexed by the result of ChinaAsk.State. Compute and Draw treat 0 and 1 as the strong
        /// states, shown in gold, and 2..4 as weak, shown in rose.
        /// </summary>
        private static readonly string[] StateRu = { "царствует", "помогает", "отдыхает", "в заточении", "мертва" };
        /// <summary>
        /// SeasonKey is indexed by Season's code and is the lookup key SeasonCard passes on; the
        /// seasonal card title lowercases it.
        /// </summary>
        private static readonly string[] SeasonKey = { "Весна", "Лето", "Конец сезонов", "Осень", "Зима" };
        private static readonly string[] SeasonRu = { "весна, правит Дерево", "лето, правит Огонь", "последний месяц сезона, правит Земля", "осень, правит Металл", "зима, правит Вода" };
        /// <summary>
        /// An identity map, because Season already returns the code of the ruling phase.
        /// </summary>
        private static readonly int[] SeasonPhase = { 0, 1, 2, 3, 4 };

        // ---- 64 hexagram lore, read from the book with line headings ----
        private static Dictionary<int, Hex> Hexes(Book b)
        {
            // Returns the cache once filled, so the book is scanned at most once for the lifetime
            // of the process.
            if (_hexes != null) return _hexes;
            var result = new Dictionary<int, Hex>();
            Hex current = null;
            string pending = null;
            // Matches a paragraph that starts with a number and a dot, then a token without spaces
            // (stored as the Han name), then anything up to the first «…» quote (stored as the
            // Russian name). For example, "12. X ... «Y»" gives No 12, HanName X, Name Y.
            var shape = new Regex(@"^(\d+)\.\s+(\S+)\s+.*?«([^»]+)»");
            // Only blocks under this heading are read. The walk carries two pieces of state across
            // blocks: the hexagram being filled and a term still waiting for its definition.
            foreach (var block in ChinaAsk.Under(b, "Шестьдесят четыре гексаграммы"))
            {
                if (block.Kind == BlockKind.Para)
                {
                    var m = shape.Match(block.Text);
                    if (m.Success)
                    {
                        // Title keeps the whole heading paragraph. A repeated number overwrites
                        // the earlier entry through the indexer.
                        current = new Hex { No = int.Parse(m.Groups[1].Value), Title = block.Text, HanName = m.Groups[2].Value, Name = m.Groups[3].Value };
                        result[current.No] = current;
                    }
                    else if (current != null && block.Text.StartsWith("Состав:")) current.Comp = block.Text;
                }
                else if (current != null)
                {
                    // A term starts a line entry, and the next definition completes it and clears
                    // pending. A definition with no pending term is dropped, and a second term
                    // before any definition replaces the first. Entries are kept in book order,
                    // which Compute relies on when it picks the moving line by position.
                    if (block.Kind == BlockKind.Term) pending = block.Text;
                    else if (block.Kind == BlockKind.Def && pending != null)
                    {
                        current.Lines.Add(new BookEntry { Key = pending, Text = block.Text });
                        pending = null;
                    }
                }
            }
            // The cache is assigned only after the whole walk, so a partly built dictionary is
            // never returned.
            _hexes = result;
            return result;
        }

        /// <summary>
        /// Comp stays null unless the book has a paragraph starting with "Состав:" after the
        /// heading. A hexagram with no line entries leaves Lines empty.
        /// </summary>
        private sealed class Hex
        {
            public int No;
            public string Title, HanName, Name, Comp;
            public readonly List<BookEntry> Lines = new List<BookEntry>();
        }

        /// <summary>
        /// Trigram fields hold numbers 1..8, hexagram fields hold KingWen numbers 1..64, and the
        /// Rel fields hold Relation's 0..4 codes, all measured against Body.
        /// </summary>
        private sealed class Cast
        {
            public int Upper, Lower, Line; // trigram numbers and the moving line 1..6
            public int[] Lines = new int[6]; // 1 сплошная, 0 прерванная, снизу вверх
            public int Body, Use; // body and use trigrams (1..8)
            public int No, MutLower, MutUpper, MutNo, ChUpper, ChLower, ChNo, ChUse; // hexagram numbers and moved trigrams
            public int Rel, RelMutLower, RelMutUpper, RelCh; // five-phase relations

            public static Cast Of(int upper, int lower, int line)
            {
                var c = new Cast { Upper = upper, Lower = lower, Line = line };
                for (int j = 0; j < 3; j++) { c.Lines[j] = Bits[lower][j]; c.Lines[j + 3] = Bits[upper][j]; }
                c.No = KingWen[upper - 1, lower - 1]; // main hexagram
                c.MutLower = Trigram(c.Lines[1], c.Lines[2], c.Lines[3]);
                c.MutUpper = Trigram(c.Lines[2], c.Lines[3], c.Lines[4]);
                c.MutNo = KingWen[c.MutUpper - 1, c.MutLower - 1];
                // The flip works on a copy so that Lines still shows the main hexagram for
                // LineText and Draw.
                var moved = (int[])c.Lines.Clone();
                moved[line - 1] = 1 - moved[line - 1]; // flip the moving line
                c.ChLower = Trigram(moved[0], moved[1], moved[2]);
                c.ChUpper = Trigram(moved[3], moved[4], moved[5]);
                c.ChNo = KingWen[c.ChUpper - 1, c.ChLower - 1];
                var lower3 = line <= 3;
                c.Body = lower3 ? upper : lower; // body is on the side opposite the moving line
                c.Use = lower3 ? lower : upper;
                c.ChUse = lower3 ? c.ChLower : c.ChUpper; // the moved trigram keeps the use side
                c.Rel = Relation(c.Body, c.Use);
                c.RelMutLower = Relation(c.Body, c.MutLower);
                c.RelMutUpper = Relation(c.Body, c.MutUpper);
                c.RelCh = Relation(c.Body, c.ChUse);
                return c;
            }

            public string LineText()
            {
                // Reads bottom to top, with "—" for solid and "- -" for broken, joined by " · ".
                return string.Join(" · ", Lines.Select(l => l == 1 ? "—" : "- -"));
            }
        }

        private static readonly string[] LineWord =
        {
            "",
            "первая", "вторая", "третья", "четвёртая", "пятая", "шестая",
        };

        /// <summary>
        /// Tri labels a trigram with its image; TriPh labels it with the phase name that
        /// China.Phases gives for its Phase code.
        /// </summary>
        private static string Tri(int t) { return Han[t] + " (" + Image[t] + ")"; }
        private static string TriPh(int t) { return Han[t] + " (" + China.Phases[Phase[t]] + ")"; }

        /// <summary>
        /// Works in a fixed order: fix the moment, convert it to a lunar date and hour, derive the
        /// trigram numbers, cast, then assemble the reading. Missing input raises NeedInput before
        /// anything is drawn.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            var mode = p.Text(Mode.Key);
            if (Array.IndexOf(Mode.Options, mode) < 0) mode = ModeBirth;
            var birth = mode == ModeBirth;

            DateTime at;
            if (birth)
            {
                // The birth cast uses the date and time of birth, not the moment of the question.
                var date = p.NeedDate(Field.Date);
                // Birth mode requires a time; without a parsable clock value it throws NeedInput
                // with the expected HH:MM shape.
                var clock = p.Clock(Field.Time.Key);
                if (!clock.HasValue) throw new NeedInput("Укажите поле «" + Field.Time.Label + "» в виде ЧЧ:ММ, например 00:00.");
                at = date.Add(clock.Value);
            }
            else at = ChinaAsk.AskLocal(p);

            var head = new StringBuilder();
            var zi = p.Text(Zi.Key) != "прежний день";
            // Hours since midnight as a fraction, so 23:30 gives 23.5. It is used both for the
            // late-Zi test and for the hour branch.
            var fraction = at.TimeOfDay.TotalHours;
            // Zi after 23:00 counts as the next lunar day.
            var day = at.Date;
            // Only the lunar date moves. At 23:30 with the default rule, the lunar date is taken
            // from the next day, while H is still computed from 23.5 on the original clock.
            var childLate = fraction >= 23 && zi;
            if (childLate) day = day.AddDays(1);
            var lunar = China.Lunar(day, China.ChinaZone(day.Year));
            var yearName = China.GanZhi(China.YearIndex(lunar.Year));
            // lunar.Year = 4 + 12k gives Y = 1, the next year gives 2, and so on up to 12. M is
            // the month number as stored, which for a leap month is the number it repeats.
            var Y = China.Mod(lunar.Year - 4, 12) + 1; // branch of the year, 1..12
            var M = lunar.Month; // lunar month, 1..12
            var D = lunar.Day; // lunar day, 1..30
            var branch = China.HourBranch(fraction);
            // The branch index starts at 0, so adding 1 puts H in 1..12 to match Y.
            var H = branch + 1; // hour branch, 1 Zi .. 12 Hai
            var book = Book;
            // The place is shown only for a birth cast with a non-empty place field.
            head.AppendLine((birth ? "Рождение: " : "Вопрос: ") + at.ToString("dd.MM.yyyy HH:mm") + " по местным часам" + (birth && p.Text(Field.Place.Key).Length > 0 ? ", " + p.Text(Field.Place.Key) : ""));
            if (childLate) head.AppendLine("Час 子 после 23:00 → по строгому правилу это уже следующий лунный день");
            head.AppendLine("Лунная дата (календарь Пекина): год " + yearName + ", " + lunar.ToString() + (lunar.Leap ? " (闰月, берётся номер повторяемого — " + M + ")" : ""));
            head.AppendLine("Новолуние месяца: " + Ephemeris.FromJD(lunar.MonthStartJd).ToString("dd.MM.yyyy HH:mm") + " UT, в месяце " + lunar.MonthLength + " дней");
            var order = "Год " + yearName +
                        ": ветвь года Y = " + Y + "; лунный месяц M = " + M +
                        "; лунный день D = " + D + "; час " + ChinaAsk.Br(branch) + ": ветвь часа H = " + H;

            // total first holds the question-mode line sum and is reused at the term step for body
            // + use.
            int A, Bsum, total;
            int upper, lower, line;
            if (mode == ModeBirth || mode == ModeTime)
            {
                A = Y + M + D; Bsum = A + H;
                upper = Mod8(A); lower = Mod8(Bsum); line = Mod6(Bsum);
                head.AppendLine(); head.AppendLine(order);
                head.AppendLine("Y + M + D = " + Y + " + " + M + " + " + D + " = " + A + "; " + A + " mod 8 = " + A % 8 + (A % 8 == 0 ? " → 8" : "") + " → верх " + Tri(upper));
                head.AppendLine("Y + M + D + H = " + A + " + " + H + " = " + Bsum + "; " + Bsum + " mod 8 = " + Bsum % 8 + (Bsum % 8 == 0 ? " → 8" : "") + " → низ " + Tri(lower));
                head.AppendLine(Bsum + " mod 6 = " + Bsum % 6 + (Bsum % 6 == 0 ? " → 6" : "") + " → подвижная черта " + line);
            }
            else
            {
                // Question numbers: the named numbers, or the letter counts of the question's words
                int upperNum, lowerNum;
                // Each helper fills upperNum and lowerNum and returns the explanation line for the
                // trace. Which field is required depends on the mode.
                string verbal = mode == ModeNumbers ? FromNumbers(p.NeedText(Numbers), out upperNum, out lowerNum) : FromWords(p.NeedText(Field.Question), out upperNum, out lowerNum);
                total = upperNum + lowerNum + H;
                upper = Mod8(upperNum); lower = Mod8(lowerNum); line = Mod6(total);
                head.AppendLine(); head.AppendLine(verbal);
                head.AppendLine("Час вопроса " + ChinaAsk.Br(branch) + ": H = " + H + "; лунный месяц вопроса — " + M + "-й");
                head.AppendLine("Верх: " + upperNum + " mod 8 = " + upperNum % 8 + (upperNum % 8 == 0 ? " → 8" : "") + " → " + Tri(upper));
                head.AppendLine("Низ: " + lowerNum + " mod 8 = " + lowerNum % 8 + (lowerNum % 8 == 0 ? " → 8" : "") + " → " + Tri(lower));
                head.AppendLine("Черта: " + upperNum + " + " + lowerNum + " + " + H + " = " + total + "; " + total + " mod 6 = " + total % 6 + (total % 6 == 0 ? " → 6" : "") + " → подвижная черта " + line);
            }

            var c6 = Cast.Of(upper, lower, line);
            var lore = Hexes(book);
            // Get never returns null, so a hexagram missing from the book shows "?" names instead
            // of failing the whole reading.
            var hex = Get(lore, c6.No); var mut = Get(lore, c6.MutNo); var ch = Get(lore, c6.ChNo);
            var season = Season(M);
            // The body trigram's phase is weighed against the phase ruling the lunar month's
            // season.
            var state = ChinaAsk.State(Phase[c6.Body], SeasonPhase[season]);

            head.AppendLine("Черты снизу вверх (— сплошная, - - прерванная): " + c6.LineText());
            head.AppendLine("Главная: " + Han[upper] + " над " + Han[lower] + " = " + c6.No + " " + hex.HanName + " «" + hex.Name + "»");
            head.AppendLine("Взаимная: черты 2–4 = " + Han[c6.MutLower] + ", черты 3–5 = " + Han[c6.MutUpper] + " → " + c6.MutNo + " " + mut.HanName + " «" + mut.Name + "»");
            // The trigram before the arrow is the use trigram before the flip; the one after it is
            // ChUse.
            head.AppendLine("Изменённая: черта " + line + " переворачивается, " + Han[line <= 3 ? lower : upper] + " → " + Han[c6.ChUse] + " → " + c6.ChNo + " " + ch.HanName + " «" + ch.Name + "»");
            head.AppendLine("Тело 体 = " + TriPh(c6.Body) + ", применение 用 = " + TriPh(c6.Use) + " → " + RelHan[c6.Rel]);
            head.AppendLine("Взаимная к телу: " + TriPh(c6.MutUpper) + " → " + RelHan[c6.RelMutUpper] + "; " + TriPh(c6.MutLower) + " → " + RelHan[c6.RelMutLower]);
            head.AppendLine("Изменённое применение к телу: " + TriPh(c6.ChUse) + " → " + RelHan[c6.RelCh]);
            head.AppendLine("Сезон: " + (lunar.Leap ? "вставной " : "") + M + "-й лунный месяц — " + SeasonRu[season] + ".");
            head.AppendLine("Тело " + Han[c6.Body] + " — " + China.Phases[Phase[c6.Body]] + "; " + ChinaAsk.StateHan[state] + ", " + StateRu[state] + ".");
            // For example, body 乾 1 and use 坤 8 give a term number of 9, and TermUnit adds the
            // unit by the asker's posture.
            total = c6.Body + c6.Use;
            head.AppendLine("Срок по числам: " + Han[c6.Body] + " " + c6.Body + " + " + Han[c6.Use] + " " + c6.Use + " = " + total + TermUnit(p.Text(Posture.Key)));
            // Runs only when the lunar month is intercalary, and only for the time-based casts,
            // the only ones whose trigrams include M. It adds an alternative cast to the trace and
            // leaves the main result unchanged.
            if (lunar.Leap && (mode == ModeBirth || mode == ModeTime))
            {
                // check for intercalary months: count the month as the next one
                var prime = M % 12 + 1; var sumA = Y + prime + D; var sumB = sumA + H;
                var intercalary = Cast.Of(Mod8(sumA), Mod8(sumB), Mod6(sumB));
                var ih = Get(lore, intercalary.No); var ih2 = Get(lore, intercalary.ChNo);
                head.AppendLine("Проверка при счёте вставного месяца " + prime + "-м: " + Y + " + " + prime + " + " + D + " = " + sumA + " → " + Han[intercalary.Upper] + "; " + sumA + " + " + H + " = " + sumB + " → " + Han[intercalary.Lower] + "; " + sumB + " mod 6 = " + intercalary.Line);
                head.AppendLine("→ " + intercalary.No + " " + ih.HanName + " «" + ih.Name + "», тело " + TriPh(intercalary.Body) + ", применение " + TriPh(intercalary.Use) + " → " + RelHan[intercalary.Rel] + "; изменённая " + intercalary.ChNo + " " + ih2.HanName + " «" + ih2.Name + "»");
            }
            var reading = new Reading();
            reading.Tiles(new[]
            {
                new Tile("Главная", c6.No + " " + hex.HanName, "«" + hex.Name + "», черта " + line),
                new Tile("Взаимная", c6.MutNo + " " + mut.HanName, "«" + mut.Name + "»"),
                new Tile("Изменённая", c6.ChNo + " " + ch.HanName, "«" + ch.Name + "»"),
                new Tile("Тело · применение", Han[c6.Body] + " · " + Han[c6.Use], RelHan[c6.Rel] + " — " + RelVerdict[c6.Rel]),
                new Tile("Сезон", ChinaAsk.StateHan[state] + " " + StateRu[state], "тело " + China.Phases[Phase[c6.Body]] + ", " + M + "-й месяц"),
            });
            var three = new[] { hex, mut, ch };
            // The Portrait lambda captures this copy together with c6, three and season, and Draw
            // receives them whenever the reading invokes it.
            int stateCopy = state;
            reading.Portrait(birth ? "Гексаграмма рождения" : "Гексаграмма вопроса", () => Draw(c6, three, stateCopy, season));
            reading.Calc("Расчёт", head.ToString().TrimEnd());
            // Only birth readings get the book's note on the birth hexagram.
            if (birth) reading.Note(ChinaAsk.ParaStarting(book, "Особые случаи", "Гексаграмма рождения"));

            reading.Head("Главная гексаграмма — начало", c6.No + " " + hex.HanName + " «" + hex.Name + "»: верх " + Sym[upper] + " " + Image[upper] + ", низ " + Sym[lower] + " " + Image[lower]);
            reading.Card(hex.Title, hex.Comp, Tone.Gold);
            // The moving-line text is taken by position in the book order. It is skipped when the
            // hexagram has fewer entries than the line number, including the empty Lines of a
            // placeholder from Get.
            var moving = hex.Lines.Count >= line ? hex.Lines[line - 1] : null;
            if (moving != null) reading.Card("Подвижная черта " + line + " — " + moving.Key, moving.Text, Tone.Rose);

            reading.Head("Тело и применение", "черта " + line + " в " + (line <= 3 ? "нижней" : "верхней") + " триграмме → тело " + Han[c6.Body] + ", применение " + Han[c6.Use]);
            // Trigram entries are looked up by symbol and Han name separated by a space, for
            // example "☰ 乾".
            reading.Card(book.Entry("Восемь триграмм", Sym[c6.Body] + " " + Han[c6.Body], null), Tone.Gold,
                "Тело 体 — " + Sym[c6.Body] + " " + Han[c6.Body] + " " + Read[c6.Body] + ", " + Image[c6.Body] + ", " + China.Phases[Phase[c6.Body]]);
            reading.Card(book.Entry("Восемь триграмм", Sym[c6.Use] + " " + Han[c6.Use], null), Tone.Azure,
                "Применение 用 — " + Sym[c6.Use] + " " + Han[c6.Use] + " " + Read[c6.Use] + ", " + Image[c6.Use] + ", " + China.Phases[Phase[c6.Use]]);
            reading.Card(book.Entry("Пять отношений тела", RelHan[c6.Rel], null), RelTone(c6.Rel), null);
            reading.Card(Combo(book, c6.Body, RelHan[c6.Rel]), RelTone(c6.Rel),
                "Тело " + Han[c6.Body] + ", применение " + Han[c6.Use] + ": " + RelHan[c6.Rel] + " — " + RelRu[c6.Rel]);
            // The correspondence table is also built on demand through a lambda.
            reading.Visual("Соответствия тела и применения", () => Correspondences(book, c6.Body, c6.Use));

            reading.Head("Три ступени: начало, середина, конец", "главная → взаимная " + c6.MutNo + " → изменённая " + c6.ChNo);
            reading.Card("Три ступени", book.Section("Три ступени"), Tone.Azure);
            reading.Card(mut.Title, mut.Comp, Tone.Azure);
            // One middle card is shown per distinct relation code. When both mutual trigrams stand
            // in the same relation to the body, a single card covers both.
            var seen = new List<int>();
            foreach (var step in new[] { new[] { c6.MutUpper, c6.RelMutUpper }, new[] { c6.MutLower, c6.RelMutLower } })
            {
                if (seen.Contains(step[1])) continue;
                seen.Add(step[1]);
                // With differing relations, each card names its own trigram. With equal relations,
                // the text says "дважды" for the same trigram or names both trigrams joined by
                // "и".
                var how = c6.RelMutUpper != c6.RelMutLower ? TriPh(step[0]) : c6.MutUpper == c6.MutLower ? TriPh(c6.MutUpper) + " дважды" : TriPh(c6.MutUpper) + " и " + TriPh(c6.MutLower);
                reading.Card(Combo(book, c6.Body, RelHan[step[1]]), RelTone(step[1]), "Середина: " + how + " к телу " + Han[c6.Body] + " — " + RelHan[step[1]]);
            }
            reading.Card(ch.Title, ch.Comp, Tone.Rose);
            reading.Card(Combo(book, c6.Body, RelHan[c6.RelCh]), RelTone(c6.RelCh),
                "Конец: " + TriPh(c6.ChUse) + " на месте применения к телу " + Han[c6.Body] + " — " + RelHan[c6.RelCh]);

            reading.Head("Сила тела по времени года", SeasonRu[season] + "; " + China.Phases[Phase[c6.Body]] + " — " + ChinaAsk.StateHan[state] + ", " + StateRu[state]);
            // Gold marks the strong states 0 and 1; all weaker states are rose.
            reading.Card(SeasonCard(book, c6.Body, season), state <= 1 ? Tone.Gold : Tone.Rose,
                "Тело " + Sym[c6.Body] + " " + Han[c6.Body] + " — " + SeasonKey[season].ToLower() + ": " + ChinaAsk.StateHan[state] + " " + StateRu[state]);
            reading.Card("Пять состояний силы", book.Section("Пять состояний силы"), Tone.Azure);

            reading.Head("Как соединять части ответа", null);
            reading.Card("Как соединять части ответа", book.Section("Как соединять части ответа"), Tone.Gold);
            return reading;
        }

        /// <summary>
        /// Relation codes 0 and 2 are gold, 1 is azure, and 3 and 4 are rose, the same split
        /// RelColor uses for the drawing.
        /// </summary>
        private static Tone RelTone(int rel) { return rel == 0 || rel == 2 ? Tone.Gold : rel == 1 ? Tone.Azure : Tone.Rose; }
        /// <summary>
        /// The placeholder keeps the number as Title and leaves Comp null and Lines empty.
        /// </summary>
        private static Hex Get(Dictionary<int, Hex> d, int no) { Hex h; return d.TryGetValue(no, out h) ? h : new Hex { No = no, Title = no.ToString(), HanName = "?", Name = "?" }; }

        private static string TermUnit(string pose)
        {
            // Matches the exact posture option text. Any other value, including "неизвестно",
            // returns the general hint listing every measure.
            switch (pose)
            {
                case "на ходу": return " — спрашивал на ходу: быстро, в часах или днях";
                case "стоя": return " — спрашивал стоя: в днях или неделях";
                case "сидя": return " — спрашивал сидя: медленно, в месяцах";
                case "лёжа": return " — спрашивал лёжа: очень медленно, в годах";
                default: return " (мера — по положению спрашивающего: на ходу — часы и дни, стоя — дни и недели, сидя — месяцы, лёжа — годы)";
            }
        }

        private static BookEntry Combo(Book b, int body, string relHan)
        {
            // The prefix has the shape "Тело ☰ 乾", matched with ordinal StartsWith. The relation's
            // Han label is passed as the key inside the "Тело и применение" group.
            var prefix = "Тело " + Sym[body] + " " + Han[body];
            return ChinaAsk.InGroup(b, "Тело и применение", t => t.StartsWith(prefix, StringComparison.Ordinal), relHan);
        }

        private static BookEntry SeasonCard(Book b, int body, int season)
        {
            // Uses the same body prefix as Combo, but looks in the seasonal group with SeasonKey
            // as the key.
            var prefix = "Тело " + Sym[body] + " " + Han[body];
            return ChinaAsk.InGroup(b, "Тело и время года", t => t.StartsWith(prefix, StringComparison.Ordinal), SeasonKey[season]);
        }

        private static string FromNumbers(string text, out int upper, out int lower)
        {
            // Only digit runs count, so "12-05" gives 12 and 5. Zeros are dropped, so "0 7" counts
            // as the single number 7.
            var nums = System.Text.RegularExpressions.Regex.Matches(text, @"\d+")
                .Cast<System.Text.RegularExpressions.Match>()
                .Select(m => int.Parse(m.Value)).Where(v => v > 0).ToArray();
            if (nums.Length == 0) throw new NeedInput("В поле «Числа» нужно одно или два целых числа, например 1 5.");
            // A single number becomes both the upper and the lower number; the hour enters only
            // through the line sum in Compute.
            if (nums.Length == 1) { upper = nums[0]; lower = nums[0]; return "Одно число " + nums[0] + ": оно даёт верх, оно же вместе с часом — низ; полная сумма — черту"; }
            if (nums.Length == 2) { upper = nums[0]; lower = nums[1]; return "Два числа: первое " + upper + " — верх, второе " + lower + " — низ; сумма с часом — черта"; }
            // With three or more numbers, the first floor(n/2) are summed for the upper and the
            // rest for the lower. For example, "3 4 5 6 7" gives upper 7 and lower 18.
            var half = nums.Length / 2;
            upper = nums.Take(half).Sum(); lower = nums.Skip(half).Sum();
            return "Чисел " + nums.Length + ": первая половина (" +
                   string.Join("+", nums.Take(half)) + " = " + upper + ") — верх, " +
                   "вторая (" + string.Join("+", nums.Skip(half)) + " = " + lower + ") — низ";
        }

        private static string FromWords(string text, out int upper, out int lower)
        {
            // Only letter runs count, so digits and punctuation split or drop words; "кто-то"
            // counts as two words.
            var words = System.Text.RegularExpressions.Regex.Matches(text, @"[\p{L}]+")
                .Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Value).ToArray();
            if (words.Length == 0) throw new NeedInput("Впишите вопрос словами: буквы слов дают числа триграмм.");
            if (words.Length == 1)
            {
                var letters = words[0].Length;
                // One word splits by length, with the upper half rounded down and each half at
                // least 1. Seven letters give 3 and 4; a one-letter word gives 1 and 1.
                upper = Math.Max(1, letters / 2); lower = Math.Max(1, letters - letters / 2);
                return "Одно слово «" + words[0] + "», " + letters + " букв: левая половина (" + upper + ") — верх, правая (" + lower + ") — низ";
            }
            if (words.Length == 2)
            {
                upper = words[0].Length; lower = words[1].Length;
                return "Два слова: «" + words[0] + "» (" + upper + " букв) — верх, «" + words[1] + "» (" + lower + " букв) — низ";
            }
            // As in FromNumbers, the first floor(n/2) words go to the upper. For example, five
            // words give the letters of the first two to the upper and of the last three to the
            // lower.
            var half = words.Length / 2;
            upper = words.Take(half).Sum(s => s.Length);
            lower = words.Skip(half).Sum(s => s.Length);
            return "Слов " + words.Length + ": меньшая половина «" + string.Join(" ", words.Take(half)) + "» — " + upper +
                   " букв → верх; «" + string.Join(" ", words.Skip(half)) + "» — " + lower + " букв → низ";
        }

        // ---- correspondences of body and use, from the book's trigram table ----
        private static FrameworkElement Correspondences(Book b, int body, int use)
        {
            // Both lookups read the same table after a row keyed by symbol and Han name. Either
            // lookup can come back null.
            var pb = ChinaAsk.TableAfter(b, "Восемь триграмм: таблица", Sym[body] + " " + Han[body]);
            var pu = ChinaAsk.TableAfter(b, "Восемь триграмм: таблица", Sym[use] + " " + Han[use]);
            var rows = new List<string[]>();
            // Rows come from the body's table only, skipping rows with fewer than two cells. The
            // use column takes the cell from the same row index in the use table, "то же" when
            // body and use coincide, and an empty string when that row is missing.
            if (pb != null)
                for (int i = 0; i < pb.Count; i++)
                    if (pb[i].Count >= 2)
                        rows.Add(new[] { pb[i][0].Text, pb[i][1].Text, body == use ? "то же" : (pu != null && i < pu.Count && pu[i].Count > 1 ? pu[i][1].Text : "") });
            // With no body table the result is just the header row.
            return Vis.Table(new[] { "", "体 " + Sym[body] + " " + Han[body] + " " + Image[body], "用 " + Sym[use] + " " + Han[use] + " " + Image[use] }, rows);
        }

        // ---- схема: главная · взаимная · изменённая, пять стихий, сезон ----
        private static FrameworkElement Draw(Cast c, Hex[] h, int state, int season)
        {
            // Lays out a fixed 560 by 830 canvas. The top holds three hexagram columns with
            // relation captions below, and the bottom holds the five-phase circle with a season
            // line.
            const double W = 560, H = 830;
            var canvas = Schemes.New(W, H);
            Schemes.Title(canvas, W / 2, 6, "本卦 · 互卦 · 变卦 — начало, середина, конец");

            // These are the x centres of the three columns; each box spans 84 pixels on either
            // side.
            var step = new[] { 95.0, 280, 465 };
            const double top = 300, bar = 30, w = 104, barH = 15; // diagram top, bar pitch, bar width, bar height
            var names = new[] { "Главная", "Взаимная", "Изменённая" };
            var cols = new[] { Schemes.Gold, Schemes.Azure, Schemes.Rose };
            var lines = new int[3][];
            lines[0] = c.Lines;
            lines[1] = new int[6];
            // The mutual lines are rebuilt from its two trigrams. The changed lines repeat the
            // single flip done in Cast.Of.
            for (int j = 0; j < 3; j++) { lines[1][j] = Bits[c.MutLower][j]; lines[1][j + 3] = Bits[c.MutUpper][j]; }
            lines[2] = (int[])c.Lines.Clone(); lines[2][c.Line - 1] = 1 - lines[2][c.Line - 1];
            var lower = c.Line <= 3;

            for (int i = 0; i < 3; i++)
            {
                Schemes.Box(canvas, step[i] - 84, 38, 168, 330, cols[i], Schemes.Hair, false);
                Schemes.T(canvas, step[i], 46, names[i], 14, Schemes.Dim, center: true, bold: true, glow: false);
                var no = i == 1 ? c.MutNo : i == 2 ? c.ChNo : c.No;
                Schemes.T(canvas, step[i], 64, no + " " + h[i].HanName, 28, Schemes.Gold, center: true, bold: true);
                Schemes.T(canvas, step[i], 102, "«" + h[i].Name + "»", 14, Schemes.Ink, center: true, bold: true, glow: false);

                for (int first = 0; first < 6; first++)
                {
                    var y = top - first * bar;
                    var upperLine = first >= 3;
                    // The mutual hexagram is all dim. In the other two, the half holding the body
                    // is gold; that is the upper half when the moving line is in the lower one.
                    // The use half is azure in the main hexagram and rose in the changed one.
                    var behind = i == 1
                        ? Schemes.Dim
                        : upperLine == lower ? Schemes.Gold : i == 0 ? Schemes.Azure : Schemes.Rose;
                    // Only the main and changed hexagrams mark the moving line. The main one uses
                    // Ember with a glow, the changed one plain rose.
                    var moving = i != 1 && first == c.Line - 1;
                    if (moving) behind = i == 0 ? Ember : Schemes.Rose;
                    Bar(canvas, step[i] - w / 2, y, w, barH, lines[i][first] == 1, behind, moving && i == 0);
                }
                var trigramSwitch1 = i == 1 ? c.MutUpper : i == 2 ? c.ChUpper : c.Upper;
                var trigramSwitch2 = i == 1 ? c.MutLower : i == 2 ? c.ChLower : c.Lower;
                var trigUpper = trigramSwitch1;
                var trigLower = trigramSwitch2;
                Schemes.T(canvas, step[i], top + 26, Sym[trigUpper] + " " + Han[trigUpper] + " над " + Sym[trigLower] + " " + Han[trigLower], 14, Schemes.Ink, center: true, bold: true, glow: false);
                Schemes.T(canvas, step[i], top + 46, Image[trigUpper] + " · " + Image[trigLower].ToLower(), 12, Schemes.Dim, center: true, bold: true, glow: false);
            }

            // 体 and 用 marks beside the main hexagram's trigrams
            var u = top - 4 * bar + barH / 2; var m = top - 1 * bar + barH / 2;
            var yBody = lower ? u : m; var yUse = lower ? m : u;
            var x0 = step[0] - w / 2 - 18;
            Schemes.T(canvas, x0, yBody - 13, "体", 19, Schemes.Gold, bold: true);
            Schemes.T(canvas, x0, yUse - 13, "用", 19, Schemes.Azure, bold: true);
            // brackets mark the lines of the two mutual trigrams
            var bx = step[0] + w / 2 + 5;
            Bracket(canvas, bx, top - 3 * bar, top - 1 * bar + barH, Schemes.Azure);
            Bracket(canvas, bx + 9, top - 4 * bar, top - 2 * bar + barH, Schemes.Azure);
            // arrows: main -> mutual -> changed
            Arrow(canvas, step[0] + 86, 168 + 32, step[1] - 86, 168 + 32);
            Arrow(canvas, step[1] + 86, 168 + 32, step[2] - 86, 168 + 32);

            // ступени: отношения к телу в начале, середине и конце
            var relU = 168.0 + 212;
            Schemes.T(canvas, step[0], relU, RelHan[c.Rel], 22, RelColor(c.Rel), center: true, bold: true);
            Schemes.T(canvas, step[0], relU + 30, RelVerdict[c.Rel], 13, Schemes.Ink, center: true, bold: true, glow: false);
            var relStep = c.RelMutUpper == c.RelMutLower ? RelHan[c.RelMutUpper] + " ×2" : RelHan[c.RelMutUpper] + " · " + RelHan[c.RelMutLower];
            // The middle caption turns rose if either mutual relation is 3 or 4. Otherwise it
            // takes the lower code's colour, so relations 1 and 2 give azure.
            var pickMid = RelColor(c.RelMutUpper) == Schemes.Rose || RelColor(c.RelMutLower) == Schemes.Rose ? 4 : Math.Min(c.RelMutUpper, c.RelMutLower);
            Schemes.T(canvas, step[1], relU, relStep, c.RelMutUpper == c.RelMutLower ? 22 : 18, RelColor(pickMid), center: true, bold: true);
            Schemes.T(canvas, step[1], relU + 30, "середина пути", 13, Schemes.Ink, center: true, bold: true, glow: false);
            Schemes.T(canvas, step[2], relU, RelHan[c.RelCh], 22, RelColor(c.RelCh), center: true, bold: true);
            Schemes.T(canvas, step[2], relU + 30, RelVerdict[c.RelCh], 13, Schemes.Ink, center: true, bold: true, glow: false);

            // пять стихий 五行: 相生 — золотой круг, 相克 — пунктирная пентаграмма
            double cx = W / 2, cy = 626, rad = 118, cut = 36;
            var order = new[] { 1, 2, 3, 4, 0 }; // wood, fire, earth, metal, water
            var pos = new System.Windows.Point[5];
            // Slot i on the circle gets phase order[i], so consecutive phase codes are neighbours.
            // Edges from i to i + 1 then follow the rim, and edges from i to i + 2 cross as a
            // pentagram.
            for (int i = 0; i < 5; i++) pos[order[i]] = Schemes.OnCircle(cx, cy, rad, i, 5, -90);
            for (int i = 0; i < 5; i++)
            {
                Edge(canvas, pos[i], pos[(i + 1) % 5], cut + 3, Color.FromArgb(160, Schemes.Gold.R, Schemes.Gold.G, Schemes.Gold.B), false);
                Edge(canvas, pos[i], pos[(i + 2) % 5], cut + 3, Color.FromArgb(128, Schemes.Rose.R, Schemes.Rose.G, Schemes.Rose.B), true);
            }
            int bp = Phase[c.Body];
            for (int k = 0; k < 5; k++)
            {
                bool body = k == bp;
                // A body phase that is also the season phase is drawn gold, since the body test
                // comes first.
                Schemes.Disk(canvas, pos[k].X, pos[k].Y, cut, body ? Schemes.Gold : k == SeasonPhase[season] ? Schemes.Azure : Schemes.Dim, body);
                Schemes.T(canvas, pos[k].X, pos[k].Y - 20, China.Phases[k], 13, body ? Schemes.Gold : Schemes.Ink, center: true, bold: true, glow: body);
                // Lists the trigrams sharing this phase, for example 艮 坤 for phase 2.
                var tri = string.Join(" ", Enumerable.Range(1, 8).Where(t => Phase[t] == k).Select(t => Han[t]));
                Schemes.T(canvas, pos[k].X, pos[k].Y - 2, tri, 15, Schemes.Ink, center: true, bold: true, glow: false);
                var roles = new List<string>();
                if (body) roles.Add("体"); if (Phase[c.Use] == k) roles.Add("用");
                if (Phase[c.MutUpper] == k || Phase[c.MutLower] == k) roles.Add("互");
                if (Phase[c.ChUse] == k) roles.Add("变");
                if (roles.Count > 0)
                {
                    // The role marks are pushed outward along the radius from the circle centre,
                    // so they sit outside the disk.
                    var dx = pos[k].X - cx; var dy = pos[k].Y - cy; var length = Math.Sqrt(dx * dx + dy * dy);
                    Schemes.T(canvas, pos[k].X + dx / length * (cut + 22), pos[k].Y + dy / length * (cut + 16) - 10, string.Join(" ", roles.ToArray()), 16, body ? Schemes.Gold : Schemes.Azure, center: true, bold: true);
                }
            }
            Schemes.T(canvas, cx, H - 50, "Пять стихий: золото — порождение, пунктир — подавление; синий круг — стихия сезона", 12, Schemes.Dim, center: true, bold: true, glow: false);
            Schemes.T(canvas, cx, H - 28, "Сезон: " + SeasonRu[season] + " · тело " + China.Phases[bp] + " — " + ChinaAsk.StateHan[state] + " " + StateRu[state], 14, state <= 1 ? Schemes.Gold : Schemes.Rose, center: true, bold: true, glow: false);
            return canvas;
        }

        private static void Edge(Canvas c, Point a, Point b, double cut, Color col, bool dash)
        {
            // Both ends are trimmed by cut along the unit direction. The arrowhead at p2 reaches 8
            // pixels back and 4 pixels to each side along the perpendicular (-uy, ux).
            var dx = b.X - a.X; var dy = b.Y - a.Y; var length = Math.Sqrt(dx * dx + dy * dy);
            var ux = dx / length; var uy = dy / length;
            var p1 = new Point(a.X + ux * cut, a.Y + uy * cut); var p2 = new Point(b.X - ux * cut, b.Y - uy * cut);
            Schemes.Line(c, p1.X, p1.Y, p2.X, p2.Y, col, dash ? 1 : 1.4, dash);
            var px = -uy; var py = ux;
            Schemes.Line(c, p2.X, p2.Y, p2.X - ux * 8 + px * 4, p2.Y - uy * 8 + py * 4, col, 1.3, false);
            Schemes.Line(c, p2.X, p2.Y, p2.X - ux * 8 - px * 4, p2.Y - uy * 8 - py * 4, col, 1.3, false);
        }

        private static Color RelColor(int rel)
        {
            return rel == 0 || rel == 2 ? Schemes.Gold : rel == 1 ? Schemes.Azure : Schemes.Rose;
        }

        /// <summary>
        /// Ember is used only for the moving line of the main hexagram.
        /// </summary>
        private static readonly Color Ember = Color.FromRgb(0xFF, 0x8A, 0x7A);

        /// <summary>One hexagram bar: a broken bar splits into two halves.</summary>
        private static void Bar(Canvas c, double x, double y, double w, double h, bool solid, Color col, bool glow)
        {
            // The fill repeats the colour at alpha 200, while the outline uses the full colour.
            var fill = new SolidColorBrush(Color.FromArgb(200, col.R, col.G, col.B));
            Action<double, double> piece = (x0, w0) =>
            {
                var r = new System.Windows.Shapes.Rectangle { Width = w0, Height = h, RadiusX = 3, RadiusY = 3, Fill = fill, Stroke = new SolidColorBrush(col), StrokeThickness = 0.8 };
                if (glow) r.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Color = col, Opacity = 0.85 };
                Canvas.SetLeft(r, x0); Canvas.SetTop(r, y); c.Children.Add(r);
            };
            // A broken bar leaves a 20-pixel gap. With the 104-pixel width, each half is 42 pixels
            // and the right half starts 62 pixels in.
            if (solid) piece(x, w); else { var gap = 20.0; piece(x, (w - gap) / 2); piece(x + (w + gap) / 2, (w - gap) / 2); }
        }

        private static void Bracket(Canvas c, double x, double y1, double y2, Color col)
        {
            // Draws a bracket open to the left: a top tick, a vertical stroke 5 pixels right, and
            // a bottom tick.
            Schemes.Line(c, x, y1, x + 5, y1, col, 1.2); Schemes.Line(c, x + 5, y1, x + 5, y2, col, 1.2); Schemes.Line(c, x, y2, x + 5, y2, col, 1.2);
        }

        private static void Arrow(Canvas c, double x1, double y, double x2, double y2)
        {
            // The dashed shaft uses Hair and the head uses Gold. The head strokes reach 8 pixels
            // back, so they point the right way only for a left-to-right arrow.
            Schemes.Line(c, x1, y, x2, y2, Schemes.Hair, 1.4, true);
            Schemes.Line(c, x2 - 8, y2 - 5, x2, y2, Schemes.Gold, 1.4);
            Schemes.Line(c, x2 - 8, y2 + 5, x2, y2, Schemes.Gold, 1.4);
        }
    }
}
