using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;
using static Astrograph.Core.China;

namespace Astrograph.Systems
{
    /// <summary>
    /// Bazi — the four pillars of destiny. The year pillar turns at 立春, the months
    /// at the 节 terms, the day follows the sexagenary cycle, the hour the five rats rule.
    /// The master of the day 日主 and the ten gods 十神 read the chart, the luck
    /// pillars 大运 time it.
    /// </summary>
    public sealed class BaZi : NumSystem
    {
        public override int BookNo { get { return 23; } }
        public override string Name { get { return "Ба-цзы"; } }
        public override string Icon { get { return "\uE71D"; } }
        public override Field[] Fields { get { return new[] { Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone, Field.Sex, Field.Target }; } }

        // Stems: master of the day, hidden helpers, gods of the day.
        static readonly string[] StemName = { "Цзя", "И", "Бин", "Дин", "У", "Цзи", "Гэн", "Синь", "Жэнь", "Гуй" };
        /// <summary>
        /// The stem tables are indexed by stem number 0–9 in the order of S; an even index is yang
        /// and an odd one yin, as the labels built throughout Compute show.
        /// </summary>
        static readonly string[] StemImage = { "высокое дерево", "трава, лиана", "солнце", "светильник", "гора", "пашня", "руда, топор", "драгоценность", "река, море", "дождь, роса" };
        /// <summary>
        /// Indexed by branch 0–11 in Bn order. Each entry lists the stems hidden in that branch,
        /// main stem first, then middle, then residual. Position j therefore selects
        /// HiddenWeight[j] and HiddenName[j]. Entries have one to three stems, so every loop bounds
        /// itself by the entry's Length rather than by 3.
        /// </summary>
        static readonly int[][] Hidden = {
            new[] { 9 }, new[] { 5, 9, 7 }, new[] { 0, 2, 4 }, new[] { 1 }, new[] { 4, 1, 9 }, new[] { 2, 4, 6 },
            new[] { 3, 5 }, new[] { 5, 3, 1 }, new[] { 6, 8, 4 }, new[] { 7 }, new[] { 4, 7, 3 }, new[] { 8, 0 },
        };
        /// <summary>
        /// Strength weights by hidden position. A residual stem counts 0.3, and Tally appends
        /// "×0,3" to its label because the weight is below one.
        /// </summary>
        static readonly double[] HiddenWeight = { 1.0, 0.5, 0.3 };
        static readonly string[] HiddenName = { "главный", "средний", "остаточный" };

        /// <summary>
        /// GodHan, GodRu and GodMeaning are all indexed by the value God returns, so their ten
        /// entries must stay in the same order.
        /// </summary>
        static readonly string[] GodHan = { "比肩", "劫财", "食神", "伤官", "偏财", "正财", "七杀", "正官", "偏印", "正印" };
        static readonly string[] GodRu = { "Би-цзянь", "Цзе-цай", "Ши-шэнь", "Шан-гуань", "Пянь-цай", "Чжэн-цай", "Ци-ша", "Чжэн-гуань", "Пянь-инь", "Чжэн-инь" };
        static readonly string[] GodMeaning = { "плечо к плечу", "грабитель богатства", "бог пищи", "ранящий чиновника", "косвенное богатство", "прямое богатство", "седьмой убийца", "прямой чиновник", "косвенная печать", "прямая печать" };

        static readonly string[] PillarName = { "Столп года", "Столп месяца", "Столп дня", "Столп часа" };
        static readonly string[] PillarShort = { "год", "месяц", "день", "час" };
        static readonly string[] PillarKey = { "年", "月", "日", "时" };
        /// <summary>
        /// These four tables are indexed by pillar position: 0 year, 1 month, 2 day, 3 hour, the
        /// same order as the array returned by Pillars.
        /// </summary>
        static readonly string[] PillarAge = { "род, детство", "родители, юность", "сам, супруг", "дети, старость" };

        static readonly string[] StateHan = { "旺", "相", "休", "囚", "死" };
        static readonly string[] StateRu = { "царствует", "крепнет", "отдыхает", "в заточении", "мертва" };
        /// <summary>
        /// State returns an index into these three tables. StateScore is added unchanged into the
        /// strength total, so it moves the verdict by up to two points either way.
        /// </summary>
        static readonly double[] StateScore = { 2, 1, 0, -1, -2 };

        /// <summary>
        /// Each row holds three branch indices. Row t also selects TriplePhase[t], and within
        /// Relations it selects Season[t] in the same loop pass. The position of a branch inside
        /// its row fixes the order in which half-combination names are written.
        /// </summary>
        static readonly int[][] Triple = {
            new[] { 8, 0, 4 }, // 申子辰 water
            new[] { 11, 3, 7 }, // 亥卯未 wood
            new[] { 2, 6, 10 }, // 寅午戌 fire
            new[] { 5, 9, 1 }, // 巳酉丑 metal
        };
        static readonly string[] TriplePhase = { "Воды", "Дерева", "Огня", "Металла" };
        static readonly int[][] Season = {
            new[] { 2, 3, 4 }, // 寅卯辰 spring
            new[] { 5, 6, 7 }, // 巳午未 summer
            new[] { 8, 9, 10 }, // 申酉戌 autumn
            new[] { 11, 0, 1 }, // 亥子丑 winter
        };
        /// <summary>
        /// Each pair is written with the smaller branch index first, matching PairKey, because the
        /// harm check looks the pair up with Contains on that key.
        /// </summary>
        static readonly string[] Harm = { "子未", "丑午", "寅巳", "卯辰", "申亥", "酉戌" };
        /// <summary>
        /// 辰丑 is written with the larger index first, so the destroy lookup compares the characters
        /// in both orders instead of relying on PairKey. The entry as written becomes the
        /// relation's Key.
        /// </summary>
        static readonly string[] Destroy = { "子酉", "卯午", "辰丑", "未戌", "寅亥", "巳申" };
        /// <summary>
        /// Indexed by the phase slot computed for a six-combination pair from its smaller branch:
        /// 子丑 gives 0, 寅亥 1, 卯戌 2, 辰酉 3, 巳申 4, 午未 5.
        /// </summary>
        static readonly string[] Combine6Phase = { "Земля", "Дерево", "Огонь", "Металл", "Вода", "Огонь/Земля" };

        /// <summary>
        /// Maps a stem s to its god relative to the day master dm. Twice the forward phase distance
        /// picks the pair of gods, and a polarity mismatch adds one. For example, a distance of 2
        /// with different parity gives 2·2+1 = 5, 正财. A distance of 0 with the same parity gives 0,
        /// 比肩, which is what the master gets against itself.
        /// </summary>
        static int God(int dm, int s)
        {
            int dist = Mod(StemPhase(s) - StemPhase(dm), 5);
            return 2 * dist + (dm % 2 != s % 2 ? 1 : 0);
        }
        /// <summary>
        /// Season phase of a month branch. 寅卯 gives 0, 巳午 gives 1, 申酉 gives 3 and 亥子 gives 4. The
        /// four earth-heavy months 丑辰未戌 (1, 4, 7, 10) all fall through to 2.
        /// </summary>
        static int SeasonPhase(int monthBranch)
        {
            if (monthBranch == 2 || monthBranch == 3) return 0;
            if (monthBranch == 5 || monthBranch == 6) return 1;
            if (monthBranch == 8 || monthBranch == 9) return 3;
            if (monthBranch == 11 || monthBranch == 0) return 4;
            return 2;
        }
        /// <summary>
        /// Rates phase e against the month's season by the distance d = (e − season) mod 5. With d
        /// = 0 it returns 旺, d = 1 相, d = 4 休, d = 3 囚 and d = 2 死. For example, in 午 month (season
        /// 1), phase 2 gives d = 1 and scores +1, while phase 3 gives d = 2, 死, and scores −2.
        /// </summary>
        static int State(int e, int monthBranch)
        {
            int sm = SeasonPhase(monthBranch);
            int d = Mod(e - sm, 5);
            return d == 4 ? 2 : d == 1 ? 1 : d == 0 ? 0 : d == 3 ? 3 : 4;
        }
        static string Gz(int i) { return GanZhi(i); }
        /// <summary>
        /// The Mod wrap lets callers pass sums past 9 or below 0. For example, S(11) and S(1) both
        /// give 乙, which the five-tigers line relies on when it adds offsets.
        /// </summary>
        static string S(int stem) { return "甲乙丙丁戊己庚辛壬癸"[Mod(stem, 10)].ToString(); }
        static string Bn(int br) { return "子丑寅卯辰巳午未申酉戌亥"[Mod(br, 12)].ToString(); }
        /// <summary>
        /// Formats with at most one decimal and a Russian comma: 5.67 becomes "5,7" and 6.0 becomes
        /// "6".
        /// </summary>
        static string Age(double a) { return a.ToString("0.#", CultureInfo.GetCultureInfo("ru-RU")); }
        /// <summary>
        /// The key does not depend on argument order. (6, 0) and (0, 6) both give 子午.
        /// </summary>
        static string PairKey(int a, int b) { return Bn(Math.Min(a, b)) + Bn(Math.Max(a, b)); }

        /// <summary>
        /// A branch taking part in link detection. Label is the text that appears in Where. Fresh
        /// marks the node whose links are wanted, so a pair in which neither node is Fresh is never
        /// reported. Col carries the pillar index for natal nodes and −1 otherwise.
        /// </summary>
        sealed class Node
        {
            public string Label;
            public int Branch;
            public bool Fresh;
            public int Col;
            public Node(string label, int br, bool fresh, int col = -1) { Label = label; Branch = br; Fresh = fresh; Col = col; }
        }
        /// <summary>
        /// One detected link. Sub and Key are the subheading and search key passed to SinoKit.Find
        /// in the book. Name is the display text, whose first two words form the short label. Hard
        /// selects the rose tone and colour instead of gold.
        /// </summary>
        sealed class Rel
        {
            public string Sub; public string Key; public string Name; public string Where; public bool Hard;
        }

        /// <summary>
        /// Finds every branch link among the nodes. The pairwise pass checks clashes, six
        /// combinations, harms, destructions and punishments. A second pass then checks the
        /// three-branch frames, triple combinations and seasonal gatherings, across all nodes at
        /// once. A single pair can produce several relations, for example a destruction and a
        /// punishment together.
        /// </summary>
        static List<Rel> Relations(List<Node> nodes)
        {
            var found = new List<Rel>();
            for (int i = 0; i < nodes.Count; i++)
                for (int j = i + 1; j < nodes.Count; j++)
                {
                    var A = nodes[i]; var B = nodes[j];
                    // This filter is what lets the luck and year readings pass stale natal nodes
                    // and still get only the links that involve the new branch.
                    if (!A.Fresh && !B.Fresh) continue;
                    int x = A.Branch, y = B.Branch;
                    string where = A.Label + " — " + B.Label;
                    string key = PairKey(x, y);
                    // Opposite branches, six apart in either direction; 子 (0) and 午 (6), for
                    // example.
                    if (Mod(x - y, 12) == 6)
                        found.Add(new Rel { Sub = "Шесть столкновений", Key = key, Name = key + " 冲 столкновение", Where = where, Hard = true });
                    // Six-combination pairs sum to 1 or 13. The x != y test only excludes equal
                    // indices, which can never reach an odd sum anyway.
                    if (x != y && Mod(x + y, 12) == 1)
                    {
                        // Example: 寅 (2) with 亥 (11) has a sum of 13, so its min is 2 and elem is
                        // 1, Дерево. 子丑 is the only pair whose min is 0, hence the special case.
                        int elem = Math.Min(x, y) == 0 ? 0 : Math.Min(x, y) - 1;
                        found.Add(new Rel { Sub = "Шесть слияний", Key = key, Name = key + " 合 слияние → " + Combine6Phase[elem], Where = where });
                    }
                    // Harm pairs sum to 7 or 19, and the pair must also appear in the Harm table
                    // under its PairKey.
                    if (x != y && Mod(x + y, 12) == 7 && Harm.Contains(key))
                        found.Add(new Rel { Sub = "Шесть вредов", Key = key, Name = key + " 害 вред", Where = where, Hard = true });
                    string destroy = Destroy.FirstOrDefault(d => d[0] == "子丑寅卯辰巳午未申酉戌亥"[x] && d[1] == "子丑寅卯辰巳午未申酉戌亥"[y] || d[0] == "子丑寅卯辰巳午未申酉戌亥"[y] && d[1] == "子丑寅卯辰巳午未申酉戌亥"[x]);
                    if (destroy != null)
                        found.Add(new Rel { Sub = "Шесть разрушений", Key = destroy, Name = destroy + " 破 разрушение", Where = where, Hard = true });
                    // Any two different branches of 寅巳申 form a punishment. All three present give
                    // three separate pair entries that share one Key.
                    if (x != y && new[] { 2, 5, 8 }.Contains(x) && new[] { 2, 5, 8 }.Contains(y))
                        found.Add(new Rel { Sub = "Наказания", Key = "寅巳申", Name = key + " 刑 наказание без милости (寅巳申)", Where = where, Hard = true });
                    if (x != y && new[] { 1, 10, 7 }.Contains(x) && new[] { 1, 10, 7 }.Contains(y))
                        found.Add(new Rel { Sub = "Наказания", Key = "丑戌未", Name = key + " 刑 наказание силой (丑戌未)", Where = where, Hard = true });
                    if ((x == 0 && y == 3) || (x == 3 && y == 0))
                        found.Add(new Rel { Sub = "Наказания", Key = "子卯", Name = "子卯 刑 наказание без приличия", Where = where, Hard = true });
                    // Self-punishment needs two nodes carrying the same branch, such as 辰 in both
                    // year and hour.
                    if (x == y && (x == 4 || x == 6 || x == 9 || x == 11))
                        found.Add(new Rel { Sub = "Наказания", Key = "辰午酉亥", Name = Bn(x) + Bn(x) + " 自刑 самонаказание", Where = where, Hard = true });
                }
            // The t loop covers the four triple frames and the four seasonal frames together,
            // since both tables have four rows.
            for (int t = 0; t < 4; t++)
            {
                // hits may hold two nodes with the same branch. Counting distinct branches keeps a
                // duplicated branch from completing a frame.
                var hits = nodes.Where(n => Triple[t].Contains(n.Branch)).ToList();
                int distinct = hits.Select(n => n.Branch).Distinct().Count();
                string key = string.Concat(Triple[t].Select(Bn));
                // Three distinct branches give one full combination and suppress the
                // half-combination pairs. Exactly two distinct branches give a half combination
                // for each cross pair that includes a Fresh node, with the branches named in frame
                // order. For example, hits 子 and 申 are written 申子.
                if (distinct == 3 && hits.Any(n => n.Fresh))
                    found.Add(new Rel { Sub = "Четыре тройных слияния", Key = key, Name = key + " 三合 тройное слияние " + TriplePhase[t], Where = string.Join(" — ", hits.Select(n => n.Label).Distinct()) });
                else if (distinct == 2)
                    for (int i = 0; i < hits.Count; i++)
                        for (int j = i + 1; j < hits.Count; j++)
                            if (hits[i].Branch != hits[j].Branch && (hits[i].Fresh || hits[j].Fresh))
                                found.Add(new Rel
                                {
                                    Sub = "Четыре тройных слияния",
                                    Key = key,
                                    Name = (Array.IndexOf(Triple[t], hits[i].Branch) < Array.IndexOf(Triple[t], hits[j].Branch) ? Bn(hits[i].Branch) + Bn(hits[j].Branch) : Bn(hits[j].Branch) + Bn(hits[i].Branch)) + " 半合 полуслияние " + TriplePhase[t] + " (" + key + ")",
                                    Where = hits[i].Label + " — " + hits[j].Label
                                });
                // Сезонное собрание: все три ветви одного времени года.
                var group = nodes.Where(n => Season[t].Contains(n.Branch)).ToList();
                // A seasonal gathering needs all three branches of the season and at least one
                // Fresh node among them. It is reported once, with the labels of every node that
                // took part.
                if (group.Select(n => n.Branch).Distinct().Count() == 3 && group.Any(n => n.Fresh))
                {
                    string skey = string.Concat(Season[t].Select(Bn));
                    found.Add(new Rel { Sub = "Четыре сезонных собрания", Key = skey, Name = skey + " 三会 сезонное собрание", Where = string.Join(" — ", group.Select(n => n.Label).Distinct()) });
                }
            }
            return found;
        }

        // Где стоит ствол в карте: открытые стволы и скрытые в ветвях.
        static string Where(int s, int[] stem, int[] br)
        {
            var where = new List<string>();
            // The day stem is skipped because it is the master itself. Appending "а" forms the
            // genitive of the remaining pillar names: года, месяца, часа.
            for (int i = 0; i < 4; i++) if (i != 2 && stem[i] == s) where.Add("ствол " + PillarShort[i] + "а");
            // Hidden positions are searched in all four branches, the day branch included. A
            // residual hit is marked as weaker.
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < Hidden[br[i]].Length; j++)
                    if (Hidden[br[i]][j] == s) where.Add(HiddenName[j] + " в " + Bn(br[i]) + (j == 2 ? ", слабее" : ""));
            return string.Join("; ", where);
        }

        /// <summary>
        /// Stem links between every pair of the four open stems. Stems five apart combine, as 甲己
        /// do. Stems six apart clash only when the lower stem is 0–3, which limits clashes to 甲庚,
        /// 乙辛, 丙壬 and 丁癸.
        /// </summary>
        static List<string> StemRelations(int[] st, string[] labels)
        {
            var found = new List<string>();
            for (int i = 0; i < 4; i++)
                for (int j = i + 1; j < 4; j++)
                {
                    int a = Math.Min(st[i], st[j]), b = Math.Max(st[i], st[j]);
                    if (b - a == 5) found.Add(S(a) + S(b) + " 合 (" + labels[i] + " — " + labels[j] + ")");
                    if (b - a == 6 && a <= 3) found.Add(S(a) + S(b) + " 冲 (" + labels[i] + " — " + labels[j] + ")");
                }
            return found;
        }

        static string TermName(double lon)
        {
            // Converts a solar longitude into a term index counted in 15° steps from 285°, wrapped
            // to 0–23. For example, 315° gives round(30 / 15) = 2.
            int n = Mod((int)Math.Round((lon - 285) / 15), 24);
            return Core.China.Terms[n];
        }
        static string Years(int n)
        {
            int m = n % 10, mm = n % 100;
            // Russian plural for a count of years. 1, 21 and 101 take год. 2–4 take года, except
            // 12–14. Everything else, 11 included, takes лет. For example, 22 gives "22 года" and
            // 13 gives "13 лет".
            string w = m == 1 && mm != 11 ? "год" : (m >= 2 && m <= 4 && (mm < 12 || mm > 14)) ? "года" : "лет";
            return n.ToString() + " " + w;
        }
        static DateTime StartDate(DateTime birthUtc, double ageYears)
        {
            // Converts an age in years to a date using the mean Gregorian year of 365.2425 days.
            // Compute uses the same length to turn its day spans back into ages.
            return birthUtc.AddDays(ageYears * 365.2425);
        }

        static Color Gold { get { return Schemes.Gold; } }
        static Color Azure { get { return Schemes.Azure; } }
        static Color Rose { get { return Schemes.Rose; } }
        static Color Ink { get { return Schemes.Ink; } }
        static Color Dim { get { return Schemes.Dim; } }

        // ——— picture: the chart and the luck pillars ———
        static FrameworkElement DrawPillars(int[] pil, int dm, List<Rel> rels, List<int> luck, int curLuck, double startAge, DateTime birthUtc, string verdict, List<int> useful)
        {
            // Pillar index to screen column. The year is drawn at the right and the hour at the
            // left, so the pillar centres run from 460 for the year down to 100 for the hour.
            var colOf = new[] { 3, 2, 1, 0 };
            string[] names = { "Год", "Месяц", "День", "Час" };
            // Links spanning fewer columns come first, and only the first six get a row. Links
            // whose labels do not map to pillars get a span of 9 and sort last.
            rels = rels.OrderBy(q => Span(q, colOf)).ToList();
            int rows = Math.Min(6, rels.Count);
            // The canvas height grows with the number of link rows. For example, three rows put
            // yAge at 392 + 78 + 30 = 500 and the height at 650. With no links, one row of space
            // is still kept for the "not linked" note.
            double yLinks = 392, yAge = yLinks + Math.Max(1, rows) * 26 + 30;
            double H = yAge + 150;
            var c = Schemes.New(560, H);
            SinoKit.Halo(c, 280, 230, 260, Gold, 30);
            SinoKit.Text(c, 280, 6, "Хозяин дня " + S(dm) + " " + StemName[dm] + " · " + Phases[StemPhase(dm)] + (dm % 2 == 0 ? " ян" : " инь"), 18, Gold, 1, true);
            SinoKit.Text(c, 280, 32, "хозяин " + verdict + "; полезно: " + string.Join(", ", useful.Select(e => Phases[e])), 13, Ink, 1, false, 192);
            for (int col = 0; col < 4; col++)
            {
                double cx = 40 + colOf[col] * 120 + 60;
                // Pillar values are sexagenary indices, so mod 10 gives the stem and mod 12 gives
                // the branch.
                int stem = pil[col] % 10, br = pil[col] % 12;
                bool mid = col == 2;
                SinoKit.Text(c, cx, 60, names[col], 14, mid ? Gold : Dim, 1, true);
                // The day pillar shows "хозяин дня" instead of a god, because its stem is the
                // master.
                SinoKit.Text(c, cx, 82, mid ? "хозяин дня" : GodHan[God(dm, stem)], mid ? 13 : 16, mid ? Gold : Azure, 1, !mid);
                SinoKit.Cell(c, cx - 46, 108, 92, 92, mid ? Gold : Azure, mid ? (byte)80 : (byte)34, mid ? (byte)255 : (byte)128, mid ? 2 : 1, mid, 10);
                SinoKit.Text(c, cx, 112, S(stem), 48, mid ? Gold : Ink);
                SinoKit.Text(c, cx, 176, Phases[StemPhase(stem)] + (stem % 2 == 0 ? " ян" : " инь"), 12, Dim);
                SinoKit.Cell(c, cx - 46, 208, 92, 92, mid ? Rose : Azure, 30, 128, 1, false, 10);
                SinoKit.Text(c, cx, 212, Bn(br), 48, Ink);
                SinoKit.Text(c, cx, 276, Animals[br], 12, Dim);
                // Hidden stems are drawn under the branch with their gods. The main stem is
                // larger, and the residual is drawn at reduced opacity.
                for (int h = 0; h < Hidden[br].Length; h++)
                    SinoKit.Text(c, cx, 312 + h * 22, S(Hidden[br][h]) + " " + GodHan[God(dm, Hidden[br][h])], h == 0 ? 15 : 13, h == 0 ? Ink : Dim, 1, false, h == 2 ? (byte)160 : (byte)255);
            }
            // The links below, drawn as brackets between the pillars with the link named in the middle.
            for (int i = 0; i < rows; i++)
            {
                var r = rels[i];
                // A link's pillars are recovered from its Where text. Labels that are not the four
                // pillar names are dropped.
                var parts = r.Where.Split(new[] { " — " }, StringSplitOptions.None);
                var xs = new List<double>();
                foreach (var p2 in parts)
                {
                    int idx = Array.IndexOf(new[] { "год", "месяц", "день", "час" }, p2);
                    if (idx >= 0) xs.Add(40 + colOf[idx] * 120 + 60);
                }
                // A link that lands on fewer than two pillars is not drawn, but its row keeps its
                // vertical slot because y is taken from i.
                if (xs.Count < 2) continue;
                double y = yLinks + i * 26;
                var col2 = r.Hard ? Rose : Gold;
                double xmin = xs.Min(), xmax = xs.Max();
                Schemes.Line(c, xmin, y, xmax, y, Color.FromArgb(176, col2.R, col2.G, col2.B), 1.4, false);
                foreach (var xx in xs) Schemes.Line(c, xx, y - 6, xx, y, Color.FromArgb(176, col2.R, col2.G, col2.B), 1.4, false);
                // The label is the first two words of Name, the branch pair and its sign, such as
                // "子午 冲" or "辰辰 自刑".
                string label = r.Name.Split(' ')[0] + " " + r.Name.Split(' ')[1];
                double labelW = SinoKit.Width(label, 13, true) + 12;
                SinoKit.Cell(c, (xmin + xmax) / 2 - labelW / 2, y - 10, labelW, 20, col2, 64, 0, 0, false, 6);
                SinoKit.Text(c, (xmin + xmax) / 2, y - 9, label, 13, col2, 1, true);
            }
            if (rows == 0) SinoKit.Text(c, 280, yLinks - 8, "ветви карты не связаны", 13, Dim, 1, false);
            SinoKit.Text(c, 280, yAge, "Столпы удачи 大运 — с " + Age(startAge) + " лет", 14, Gold, 1, true);
            // The luck pillars in one row of cells.
            double cw = 520.0 / luck.Count;
            for (int i = 0; i < luck.Count; i++)
            {
                double lx = 20 + i * cw;
                bool now = i == curLuck;
                int st = luck[i] % 10, br = luck[i] % 12;
                // A luck pillar is marked helpful when either the phase of its stem or the phase
                // of its branch is in the useful list.
                bool helps = useful.Contains(StemPhase(st)) || useful.Contains(BranchPhase[br]);
                SinoKit.Cell(c, lx + 3, yAge + 26, cw - 6, 96, now ? Gold : helps ? Azure : Dim, now ? (byte)80 : helps ? (byte)44 : (byte)20, now ? (byte)255 : (byte)112, now ? 1.8 : 1, now, 8);
                SinoKit.Text(c, lx + cw / 2, yAge + 30, S(st), 22, now ? Gold : Ink);
                SinoKit.Text(c, lx + cw / 2, yAge + 58, Bn(br), 22, now ? Gold : Ink);
                // Each cell shows the calendar year in which that pillar begins, ten years after
                // the previous one.
                SinoKit.Text(c, lx + cw / 2, yAge + 90, StartDate(birthUtc, startAge + 10 * i).Year.ToString(), 11, Dim);
                SinoKit.Text(c, lx + cw / 2, yAge + 104, Age(startAge + 10 * i) + "+", 10, Dim, 1, false, 176);
            }
            return c;
        }

        static int Span(Rel rel, int[] colOf)
        {
            string[] names = { "год", "месяц", "день", "час" };
            var xs = rel.Where.Split(new[] { " — " }, StringSplitOptions.None)
                .Select(x => Array.IndexOf(names, x)).Where(i => i >= 0).Select(i => colOf[i]).ToList();
            // The number of screen columns a link spans. 9 is returned so that links with fewer
            // than two mapped pillars sort after all real spans.
            return xs.Count >= 2 ? xs.Max() - xs.Min() : 9;
        }

        // Считает один ствол в помощь или в истощение хозяина; вес меньше единицы пишется в метку.
        static void Tally(int dm, int s, double w, string label, ref double help, ref double drain, List<string> helpL, List<string> drainL)
        {
            // Gods 0–1 (same phase) and 8–9 (the producing phase) support the master. Every other
            // god counts against it, weighted by w.
            int g = God(dm, s);
            string mark = label + (w < 1 ? " ×" + w.ToString("0.#", Zodiac.Ru) : "");
            if (g <= 1 || g >= 8) { help += w; helpL.Add(mark); }
            else { drain += w; drainL.Add(mark); }
        }

        /// <summary>
        /// Builds the whole reading. It computes the four pillars and the day master. It times the
        /// luck pillars from the distance to the neighbouring month term, scores strength from the
        /// season and a tally of gods, and derives the useful phases. It finds branch links for the
        /// chart, for the current luck pillar and for the target year, and then emits tiles,
        /// step-by-step text, book cards and tables. The later sections depend on curLuck, tStem
        /// and useful, which are all computed before any output.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            var book = Book;
            var m = p.NeedBirth();
            bool male = p.Male;
            // Indexed year, month, day, hour. Stems and branches are split out with mod 10 and mod
            // 12.
            var pil = Pillars(m);
            int dm = pil[2] % 10;
            var stem = pil.Select(i => i % 10).ToArray();
            var br = pil.Select(i => i % 12).ToArray();
            int monthBr = br[1];
            double jd = m.JdUT;

            // The month runs between two 节 terms; the year begins at 立春.
            int si = (int)(Ephemeris.Norm(Ephemeris.Sun(jd) - 315) / 30);
            // The sun's longitude is bucketed into 30° month slots that start at 315°. lonTerm is
            // the term that opened the birth month and lonMonth is the next one. For example, a
            // sun at 10° gives norm(−305) = 55, so si is 1, lonTerm is 345 and lonMonth is 15.
            double lonTerm = Ephemeris.Norm(315 + 30 * si);
            double lonMonth = Ephemeris.Norm(lonTerm + 30);
            // Despite its name, lichun holds the moment the sun reached lonTerm, the start of the
            // birth month. It equals 立春 only when lonTerm is 315. The search begins 35 days before
            // birth. If that finds a crossing after birth, the search is restarted from 40 days
            // before birth.
            double lichun = Ephemeris.SunReaches(lonTerm, jd - 35);
            if (lichun > jd)
            {
                lichun = Ephemeris.SunReaches(lonTerm, jd - 40);
            }
            // The next month term after birth, searched from birth onward. A forward count
            // measures up to this moment.
            double monthEnd = Ephemeris.SunReaches(lonMonth, jd);
            int year = PillarYear(jd);
            // Only the step text uses this; it shows the 立春 of the pillar year, searched from 20
            // January of that year.
            double lichunY = Ephemeris.SunReaches(315, Ephemeris.JD(year, 1, 20, 0));

            // A yang year stem (even index) with a male, or a yin stem with a female, counts
            // forward. Every other combination counts backward.
            bool forward = stem[0] % 2 == 0 ? male : !male; // yang male or yin female go forward
            double days = forward ? monthEnd - jd : jd - lichun;
            // Three days count as one year of age. For example, 17 days gives 5.67, which is 5
            // years and round(0.67·12) = 8 months.
            double startAge = days / 3;
            int years = (int)Math.Floor(startAge);
            int months = (int)Math.Round((startAge - years) * 12);
            // Rounding can produce 12 months. For example, 2.9 days gives 0.967 years, which
            // rounds to 12 months and is carried as 1 year 0 months.
            if (months == 12) { years++; months = 0; }
            var birthUtc = m.Utc;

            int dmPhase = StemPhase(dm);
            int st = State(dmPhase, monthBr);
            double help = 0, drain = 0;
            var helpL = new List<string>();
            var drainL = new List<string>();
            // Открытые стволы года, месяца и часа; скрытые стволы весят меньше.
            for (int i = 0; i < 4; i++)
                if (i != 2)
                    Tally(dm, stem[i], 1.0, S(stem[i]) + " " + PillarShort[i], ref help, ref drain, helpL, drainL);
            // Every branch contributes, the day branch included, with hidden stems weighted 1, 0.5
            // and 0.3 by position.
            for (int i = 0; i < 4; i++)
                for (int h = 0; h < Hidden[br[i]].Length; h++)
                    Tally(dm, Hidden[br[i]][h], HiddenWeight[h],
                        S(Hidden[br[i]][h]) + " в " + Bn(br[i]) + (h > 0 ? " (" + HiddenName[h] + ")" : ""),
                        ref help, ref drain, helpL, drainL);
            // For example, help 3.8, drain 4.3 and 相 (+1) give 0.5: the master is "скорее силён"
            // and counts as strong.
            double result = help - drain + StateScore[st];
            string verdict = result >= 2.5 ? "силён" : result >= 0 ? "скорее силён" : result > -2.5 ? "скорее слаб" : "слаб";
            bool strong = result >= 0;

            // Useful elements: for the weak, the producing phase and its own; for the strong, the three others.
            int dmElement = StemPhase(dm);
            int produces = Mod(dmElement - 1, 5), producedBy = Mod(dmElement + 1, 5);
            int controls = Mod(dmElement + 2, 5), controlledBy = Mod(dmElement + 3, 5);
            // Phase dm−1 is the one God maps to the seal gods (8–9), dm+1 to output (2–3), dm+2 to
            // wealth (4–5) and dm+3 to officer (6–7). A weak master gets support from its producer
            // and its own phase. A strong one gets output, wealth and officer.
            List<int> useful = strong ? new List<int> { producedBy, controls, controlledBy } : new List<int> { produces, dmElement };
            // Climate: summer months need Water, winter months need Fire; it goes first.
            int seasonPhase = SeasonPhase(monthBr);
            // 巳午未 months want phase 4 and 亥子丑 months want phase 1. The step text calls these Water
            // and Fire. Other months add nothing.
            int climate = monthBr == 5 || monthBr == 6 || monthBr == 7 ? 4 : monthBr == 11 || monthBr == 0 || monthBr == 1 ? 1 : -1;
            // The climate phase is moved or inserted to the front, so the list can grow to four
            // entries. Drawing and table colouring test only membership in the list, while the
            // step and note text keep the order.
            if (climate >= 0 && useful.Contains(climate))
            {
                useful.Remove(climate); useful.Insert(0, climate);
            }
            else if (climate >= 0) useful.Insert(0, climate);

            // Relations among the natal branches (all internal pairs, no combination filter).
            var col = new[] { "год", "месяц", "день", "час" };
            var natal = new List<Node>();
            // All natal nodes are Fresh, so every pair among the four branches is checked.
            for (int i = 0; i < 4; i++) natal.Add(new Node(col[i], br[i], true, i));
            var natalRel = Relations(natal);

            // Nine luck pillars, forward or back from the month pillar.
            var luck = new List<int>();
            // Nine consecutive sexagenary indices from the month pillar, wrapped mod 60. For
            // example, month 59 going forward gives 0, 1, …, 8.
            for (int k = 1; k <= 9; k++) luck.Add(Mod(pil[1] + (forward ? k : -k), 60));

            // The date to read for: the one given, or today.
            var target = p.Date(Field.Target.Key);
            // Text that does not parse as a date stops the reading with a prompt. An empty field
            // falls back to today.
            if (p.Text(Field.Target.Key).Length > 0 && target == null) throw new NeedInput("Не удалось прочесть дату в поле «На какую дату». Пишите ДД.ММ.ГГГГ или оставьте пустым — будет сегодня.");
            DateTime chekin = target ?? DateTime.Today;
            // A given date is read at local noon and shifted to UT by the birth zone. Without a
            // date, the current UT moment is used.
            double jdT = target != null ? Ephemeris.JD(chekin.Year, chekin.Month, chekin.Day, 12) - m.Zone / 24.0 : Ephemeris.JD(DateTime.Now.ToUniversalTime());
            if (jdT < jd) throw new NeedInput("Дата в поле «На какую дату» раньше рождения. Укажите дату после рождения или оставьте поле пустым.");
            double age = (jdT - jd) / 365.2425;
            // Before startAge there is no luck pillar (−1). Otherwise each pillar covers ten
            // years, capped at the ninth. For example, startAge 5.67 at age 30 gives floor(2.43) =
            // 2, the third pillar.
            int curLuck = age < startAge ? -1 : (int)Math.Floor((age - startAge) / 10);
            if (curLuck > 8) curLuck = 8;
            int ty = PillarYear(jdT), yi = YearIndex(ty);
            int tm = MonthIndex(jdT), ti = DayIndex(chekin);
            // Before the first luck pillar, the month pillar stands in. The year links below then
            // use the month branch as the "удача" node.
            int tStem = curLuck < 0 ? pil[1] : luck[curLuck];

            var r = new Reading();
            r.Tiles(new[] {
                new Tile("Год и месяц", Gz(pil[0]) + " " + Gz(pil[1]), Animals[br[0]] + "; месяц " + Bn(monthBr)),
                new Tile("День и час", Gz(pil[2]) + " " + Gz(pil[3]), "час " + Bn(br[3])),
                new Tile("Хозяин дня", S(dm) + " " + StemName[dm], Phases[dmPhase] + (dm % 2 == 0 ? ", ян" : ", инь") + " — " + StemImage[dm]),
                new Tile("Сила", verdict, StateHan[st] + " " + StateRu[st] + " в месяце " + Bn(monthBr)),
                new Tile("Удача с " + Years(years) + " " + months + " мес.", curLuck < 0 ? "столп месяца" : Gz(tStem), (forward ? "вперёд" : "назад") + "; год " + ty + " — " + Gz(yi)),
            });
            var pilCopy = (int[])pil.Clone();
            r.Portrait("Четыре столпа", () => DrawPillars(pilCopy, dm, natalRel, luck, curLuck, startAge, birthUtc, verdict, useful));
            var stepsRu = new System.Text.StringBuilder();
            stepsRu.AppendLine("Шаг 1. Время рождения: " + m + "\n  = " + birthUtc.ToString("dd.MM.yyyy HH:mm") + " UT; JD " + jd.ToString("0.000", CultureInfo.InvariantCulture) + ". Уравнение времени ≈ " + Math.Round(Moment.EquationOfTime(jd)).ToString("+0;−0") + " мин: истинное солнечное\n  время " + m.TrueSolar.ToString("dd.MM.yyyy HH:mm") + " — час " + Bn(br[3]) + (m.TrueSolar.TimeOfDay.TotalHours >= 23 ? ", а по правилу «сутки начинаются с часа 子» — уже следующий день" : "") + ".");
            stepsRu.AppendLine("Шаг 2. 立春 " + year + ": " + Ephemeris.FromJD(lichunY).ToString("dd.MM.yyyy HH:mm") + " UT — рождение позже, год " + year + ".");
            stepsRu.AppendLine("  (" + year + " − 4) mod 60 = " + YearIndex(year) + " → ствол " + stem[0] + " " + S(stem[0]) + ", ветвь " + br[0] + " " + Bn(br[0]) + ". Год " + Gz(pil[0]) + ".");
            stepsRu.AppendLine("Шаг 3. " + TermName(lonTerm) + " (" + lonTerm.ToString("0") + "°): " + Ephemeris.FromJD(lichun).ToString("dd.MM.yyyy HH:mm") + " UT; " + TermName(lonMonth) + " (" + lonMonth.ToString("0") + "°): " + Ephemeris.FromJD(monthEnd).ToString("dd.MM.yyyy HH:mm") + " UT.");
            stepsRu.AppendLine("  Рождение между ними, через " + (jd - lichun).ToString("0.00", Zodiac.Ru) + " сут. после " + TermName(lonTerm) + " → месяц " + Bn(monthBr) + ".");
            // Five tigers: the stem of the 寅 month is 2·yearStem + 2 mod 10. A 甲 year gives 丙 and
            // a 戊 year gives 甲.
            var tigerStart = (2 * stem[0] + 2) % 10;
            // Lists each month from 寅 up to the birth month. In a 甲 year with a 卯 birth month,
            // Mod(3−2,12)+1 = 2 entries, 丙寅 丁卯.
            stepsRu.AppendLine("  Пять тигров: год " + S(stem[0]) + " → 寅 = " + S(tigerStart) + "; " + string.Join(" ", Enumerable.Range(0, Mod(monthBr - 2, 12) + 1).Select(i => S(tigerStart + i) + Bn(2 + i))) + ". Месяц " + Gz(pil[1]) + ".");
            // True solar time from 23:00 on counts as the next day, matching the 子-hour rule
            // stated in step 1.
            var dayUsed = m.TrueSolar.TimeOfDay.TotalHours >= 23 ? m.TrueSolar.Date.AddDays(1) : m.TrueSolar.Date;
            // The JD at noon is a whole number, so the floor gives the JDN of that civil date.
            int dayJdn = (int)Math.Floor(Ephemeris.JD(dayUsed.Year, dayUsed.Month, dayUsed.Day, 12));
            stepsRu.AppendLine("Шаг 4. JDN " + dayUsed.ToString("dd.MM.yyyy") + " = " + dayJdn + "; (" + dayJdn + " + 49) mod 60 = " + DayIndex(dayJdn) + " → ствол " + stem[2] + " " + S(stem[2]) + ", ветвь " + br[2] + " " + Bn(br[2]) + ". День " + Gz(pil[2]) + ".");
            // Five rats: the stem of the 子 hour is (dayStem mod 5)·2. 甲 and 己 give 甲, and 乙 gives
            // 丙.
            stepsRu.AppendLine("Шаг 5. Час " + Bn(br[3]) + ". Пять крыс: день " + S(stem[2]) + " → 子 = " + S((stem[2] % 5) * 2) + ". Час " + Gz(pil[3]) + ".");
            stepsRu.AppendLine("Шаг 6. Скрытые стволы: " + string.Join("; ", Enumerable.Range(0, 4).Select(i => Bn(br[i]) + " → " + string.Join(" ", Hidden[br[i]].Select(S)))) + ".");
            stepsRu.AppendLine("Шаг 7. Хозяин дня " + S(dm) + " (" + (dm % 2 == 0 ? "ян" : "инь") + " " + Phases[dmPhase] + "). Боги: " + S(stem[0]) + " " + GodHan[God(dm, stem[0])] + ", " + S(stem[1]) + " " + GodHan[God(dm, stem[1])] + ", " + S(stem[3]) + " " + GodHan[God(dm, stem[3])] + ";");
            for (int i = 0; i < 4; i++)
                stepsRu.AppendLine("  " + Bn(br[i]) + ": " + string.Join(", ", Hidden[br[i]].Select(hh => S(hh) + " " + GodHan[God(dm, hh)])));
            var absent = new List<string>();
            // A phase is absent only when no open stem (the day stem included) and no hidden stem
            // belongs to it.
            for (int e = 0; e < 5; e++)
                if (!(stem.Any(s => StemPhase(s) == e) || br.Any(x => Hidden[x].Any(h => StemPhase(h) == e)))) absent.Add(Phases[e]);
            if (absent.Count > 0) stepsRu.AppendLine("  Нет в карте: " + string.Join(", ", absent) + ".");
            stepsRu.AppendLine("Шаг 8. Сила: месяц " + Bn(monthBr) + " — сезон " + SinoKit.PhaseGen[seasonPhase] + ", " + Phases[dmPhase] + " в " + StateHan[st] + " (" + StateRu[st] + ", " + StateScore[st].ToString("+0;−0;0") + ").");
            stepsRu.AppendLine("  Помощь (" + help.ToString("0.#", Zodiac.Ru) + "): " + string.Join(", ", helpL) + ".");
            stepsRu.AppendLine("  Истощают (" + drain.ToString("0.#", Zodiac.Ru) + "): " + string.Join(", ", drainL) + ".");
            stepsRu.AppendLine("  Вес: ствол 1, скрытые 1 / 0,5 / 0,3; итог " + result.ToString("+0.0;−0.0", Zodiac.Ru) + " → хозяин " + verdict + ".");
            stepsRu.AppendLine("  Полезно: " + string.Join(", затем ", useful.Select(e => Phases[e])) + (climate >= 0 ? " (климат — " + (climate == 4 ? "зной, нужна Вода" : "холод, нужен Огонь") + ")" : "") + ".");
            stepsRu.AppendLine("Шаг 9. Ветви " + string.Join(" ", br.Select(Bn)) + ": " + (natalRel.Count == 0 ? "связей нет" : string.Join("; ", natalRel.Select(x2 => x2.Name + " (" + x2.Where + ")"))) + ".");
            var sr = StemRelations(new[] { stem[0], stem[1], stem[2], stem[3] }, col);
            if (sr.Count > 0) stepsRu.AppendLine("  Стволы: " + string.Join("; ", sr) + ".");
            stepsRu.AppendLine("Шаг 10. " + (male ? "Мужчина" : "Женщина") + ", год " + S(stem[0]) + " — " + (stem[0] % 2 == 0 ? "ян" : "инь") + " → удача " + (forward ? "вперёд" : "назад") + " от " + Gz(pil[1]) + ".");
            stepsRu.AppendLine("  " + (forward ? "До " + TermName(lonMonth) : "От " + TermName(lonTerm)) + ": " + days.ToString("0.00", Zodiac.Ru) + " сут.; " + days.ToString("0.00", Zodiac.Ru) + " / 3 = " + startAge.ToString("0.00", Zodiac.Ru) + " года = " + Years(years) + " " + months + " мес. → с " + StartDate(birthUtc, startAge).ToString("MM.yyyy") + ".");
            stepsRu.AppendLine("  " + string.Join(" ", luck.Select(Gz)));
            stepsRu.AppendLine("На дату " + chekin.ToString("dd.MM.yyyy") + (target == null ? " (сегодня)" : "") + ": год " + Gz(yi) + (chekin.Year == ty ? "" : " (ещё до 立春 " + chekin.Year + ")") + ", месяц " + Gz(tm) + ", день " + Gz(ti) + "; возраст " + Age(Math.Floor(age * 10) / 10) + " → " + (curLuck < 0 ? "до первого столпа удачи (живёт под столпом месяца)" : "столп удачи " + Gz(tStem)) + ".");
            r.Calc("Расчёт", stepsRu.ToString());
            r.Head("Хозяин дня " + S(dm) + " " + StemName[dm], Phases[dmPhase] + ", " + (dm % 2 == 0 ? "ян" : "инь") + " — " + StemImage[dm] + "; рождён в месяце " + Bn(monthBr) + ", " + StateHan[st] + " " + StateRu[st]);
            r.Card(book.Entry("Десять хозяев дня", S(dm)), Tone.Gold, null);
            r.Card(SinoKit.Find(book, "Хозяин дня в двенадцати месяцах", S(dm) + " ", Bn(monthBr) + " "), Tone.Gold, S(dm) + " в месяце " + Bn(monthBr) + " — " + StateHan[st] + " " + StateRu[st]);
            r.Card("Пять состояний силы", book.Section("Пять состояний силы"), Tone.Azure);
            r.Note("Хозяин " + verdict + " (итог " + result.ToString("+0.0;−0.0", Zodiac.Ru) + "); полезная стихия — " + string.Join(", затем ", useful.Select(e => Phases[e])) + ".");

            // The ten gods: every stem on the table, open and hidden, against the master.
            r.Head("Десять богов карты", "каждый ствол, открытый и скрытый, по отношению к хозяину " + S(dm));
            // forGod holds the open stems of year, month and hour, then every hidden stem. known
            // ensures one meeting card per distinct stem. seenGod ensures the general card for
            // each god appears only before its first stem. A hidden stem equal to the master still
            // gets a card, as 比肩.
            var known = new List<int>();
            var forGod = new List<int> { stem[0], stem[1], stem[3] };
            for (int i = 0; i < 4; i++) forGod.AddRange(Hidden[br[i]]);
            var seenGod = new HashSet<int>();
            foreach (var s in forGod)
            {
                if (known.Contains(s)) continue;
                known.Add(s);
                int gd = God(dm, s);
                if (seenGod.Add(gd))
                    r.Card(book.Entry("Десять богов", GodHan[gd]), Tone.Azure, null);
                r.Card(SinoKit.Find(book, "Сто встреч", S(dm) + " ", GodHan[gd] + " " + GodRu[gd] + " — " + S(s)),
                    Tone.Gold, S(dm) + " встречает " + S(s) + ": " + GodHan[gd] + " «" + GodMeaning[gd] + "» — " + Where(s, stem, br));
            }

            // Ten gods per pillar: stem god, and the life-role reading.
            r.Head("Боги в четырёх столпах", "год — род и детство, месяц — родители и юность, ветвь дня — супруг, час — дети и старость");
            for (int i = 0; i < 4; i++)
            {
                var gods = new List<int>();
                if (i != 2) gods.Add(God(dm, stem[i]));
                // Each pillar reads the god of its open stem, skipped for the day, plus the god of
                // its main hidden stem when that differs.
                int hg = God(dm, Hidden[br[i]][0]);
                if (!gods.Contains(hg)) gods.Add(hg);
                foreach (var gd in gods)
                {
                    // A god that matches the open stem is attributed to the stem, otherwise to the
                    // branch's main hidden stem.
                    bool atStem = i != 2 && gd == God(dm, stem[i]);
                    r.Card(SinoKit.Find(book, "Десять богов в четырёх столпах", GodHan[gd] + " ", PillarKey[i]),
                        i == 2 ? Tone.Rose : Tone.Azure,
                        PillarName[i] + " " + Gz(pil[i]) + ": " + GodHan[gd] + " " + GodRu[gd] + (atStem ? " на стволе " + S(stem[i]) : " в ветви " + Bn(br[i]) + " (главный скрытый " + S(Hidden[br[i]][0]) + ")"));
                }
            }

            // Links among the branches.
            r.Head("Связи ветвей", natalRel.Count == 0 ? "в карте нет слияний и столкновений" : string.Join(" · ", natalRel.Select(x => x.Name.Split(' ')[0] + " " + x.Name.Split(' ')[1])));
            r.Card("Слияния, столкновения, наказания", book.Section("Слияния, столкновения, наказания"), Tone.Azure);
            foreach (var x in natalRel)
                r.Card(SinoKit.Find(book, "Слияния, столкновения, наказания, вреды", x.Sub, x.Key), x.Hard ? Tone.Rose : Tone.Gold, x.Name + " — " + x.Where);

            // The luck pillars.
            r.Head("Столпы удачи 大运", (forward ? "вперёд" : "назад") + " от " + Gz(pil[1]) + ", первый — с " + Years(years) + " " + months + " мес.");
            r.Card("Столпы удачи и годы", book.Section("Столпы удачи и годы"), Tone.Azure);
            if (curLuck >= 0)
            {
                int cst = tStem % 10, cbr = tStem % 12;
                r.Card(SinoKit.Find(book, "Сто встреч", S(dm) + " ", GodHan[God(dm, cst)] + " " + GodRu[God(dm, cst)] + " — " + S(cst)),
                    Tone.Gold, "Сейчас: " + Gz(tStem) + ", " + StartDate(birthUtc, startAge + 10 * curLuck).Year + "–" + (StartDate(birthUtc, startAge + 10 * curLuck).Year + 9) +
                    " (" + Age(startAge + 10 * curLuck) + "–" + Age(startAge + 10 * curLuck + 10) + " лет) · ствол " + S(cst) + " — " + GodHan[God(dm, cst)] + " «" + GodMeaning[God(dm, cst)] + "»");
                // The natal nodes are copied as not Fresh and the luck branch is added as Fresh,
                // so every link found involves the luck branch.
                var cw = natal.Select(n => new Node(n.Label, n.Branch, false, n.Col)).ToList();
                cw.Add(new Node("удача " + Bn(cbr), cbr, true));
                foreach (var x in Relations(cw))
                    r.Card(SinoKit.Find(book, "Слияния, столкновения, наказания, вреды", x.Sub, x.Key), x.Hard ? Tone.Rose : Tone.Gold, "Удача: " + x.Name + " — " + x.Where);
            }
            else r.Note("До " + Years(years) + " " + months + " мес. человек живёт под столпом месяца " + Gz(pil[1]) + ".");

            // The year.
            int syb = yi % 10, sbr = yi % 12;
            r.Head("Год " + ty + " — " + Gz(yi), "от 立春 до 立春; ствол " + S(syb) + " — " + GodHan[God(dm, syb)] + ", ветвь " + Bn(sbr) + " несёт " + string.Join(" ", Hidden[sbr].Select(h => S(h) + GodHan[God(dm, h)])));
            r.Card(SinoKit.Find(book, "Сто встреч", S(dm) + " ", GodHan[God(dm, syb)] + " " + GodRu[God(dm, syb)] + " — " + S(syb)),
                Tone.Gold, "Ствол года " + S(syb) + ": " + GodHan[God(dm, syb)] + " «" + GodMeaning[God(dm, syb)] + "»");
            // The branch card is shown only when the main hidden stem of the year branch differs
            // from the year stem, to avoid repeating the stem card.
            int shd = Hidden[sbr][0];
            if (shd != syb)
                r.Card(SinoKit.Find(book, "Сто встреч", S(dm) + " ", GodHan[God(dm, shd)] + " " + GodRu[God(dm, shd)] + " — " + S(shd)),
                    Tone.Azure, "Ветвь года " + Bn(sbr) + ", главный скрытый " + S(shd) + ": " + GodHan[God(dm, shd)] + " «" + GodMeaning[God(dm, shd)] + "»");
            var yw = natal.Select(n => new Node(n.Label, n.Branch, false, n.Col)).ToList();
            // Natal and luck nodes are stale and only the year node is Fresh, so each link found
            // involves the year branch.
            yw.Add(new Node("удача " + Bn(tStem % 12), tStem % 12, false));
            yw.Add(new Node("год " + Bn(sbr), sbr, true));
            var yl = Relations(yw);
            foreach (var x in yl)
                r.Card(SinoKit.Find(book, "Слияния, столкновения, наказания, вреды", x.Sub, x.Key), x.Hard ? Tone.Rose : Tone.Gold, "Год: " + x.Name + " — " + x.Where);
            if (yl.Count == 0) r.Note("Ветвь года " + Bn(sbr) + " не вступает в связи с ветвями карты и удачи.");
            // The target month and day contribute only their stem gods, with no branch links.
            r.Note("На дату: месяц " + Gz(tm) + " (" + GodHan[God(dm, tm % 10)] + "), день " + Gz(ti) + " (" + GodHan[God(dm, ti % 10)] + ").");
            // The chart as a table; the relation brackets are drawn above in the picture.
            var rows = new List<string[]>();
            // Rows follow pillar order year, month, day, hour. The day row shows "хозяин дня" in
            // place of a god.
            for (int i = 0; i < 4; i++)
                rows.Add(new[] { PillarName[i], S(stem[i]) + " " + (i == 2 ? "хозяин дня" : GodHan[God(dm, stem[i])]), Bn(br[i]), string.Join(" ", Hidden[br[i]].Select(h => S(h) + GodHan[God(dm, h)])), PillarAge[i] });
            r.Visual("Столпы и скрытые стволы", () => Vis.Table(new[] { "Столп", "Ствол и бог", "Ветвь", "Скрытые и боги", "Пора жизни" }, rows));
            var lrows = new List<string[]>();
            for (int i = 0; i < luck.Count; i++)
            {
                double lage = startAge + 10 * i;
                // The years column spans ten calendar years from the one in which the pillar's
                // start age falls.
                int yS = StartDate(birthUtc, lage).Year;
                int sst = luck[i] % 10, sbr2 = luck[i] % 12;
                lrows.Add(new[] {
                    Gz(luck[i]) + (i == curLuck ? " ◀" : ""),
                    yS + "–" + (yS + 9),
                    Age(lage) + "–" + Age(lage + 10),
                    GodHan[God(dm, sst)] + " / " + GodHan[God(dm, Hidden[sbr2][0])],
                    useful.Contains(StemPhase(sst)) || useful.Contains(BranchPhase[sbr2]) ? "полезная стихия" : ""
                });
            }
            r.Visual("Столпы удачи", () => Vis.Table(new[] { "Столп", "Годы", "Возраст", "Боги ствола / ветви", "" }, lrows));
            // Ten years of the current luck pillar with their links to the chart and to the pillar.
            if (curLuck >= 0)
            {
                // The ten rows start from the calendar year in which the current luck pillar
                // begins. Each year pillar comes from YearIndex, without any 立春 adjustment.
                int rY = StartDate(birthUtc, startAge + 10 * curLuck).Year;
                var yrows = new List<string[]>();
                for (int yy = rY; yy < rY + 10; yy++)
                {
                    int ysb2 = YearIndex(yy), ybr2 = ysb2 % 12;
                    var nw = natal.Select(n => new Node(n.Label, n.Branch, false, n.Col)).ToList();
                    // The luck node here is labelled plainly "удача" without its branch, unlike
                    // the luck and year sections above.
                    nw.Add(new Node("удача", tStem % 12, false));
                    nw.Add(new Node("год " + Bn(ybr2), ybr2, true));
                    // Each row is already the year's own, so the year label is stripped from the
                    // "Where" text; the natal year pillar keeps its own label "год".
                    var links = string.Join("; ", Relations(nw).Select(x => x.Name.Split(' ')[0] + " " + x.Name.Split(' ')[1] + " (" + x.Where.Replace("год " + Bn(ybr2) + " — ", "").Replace(" — год " + Bn(ybr2), "") + ")"));
                    // The target's pillar year ty is marked. Before 立春 it can be the previous
                    // calendar year.
                    yrows.Add(new[] { yy + (yy == ty ? " ◀" : ""), Gz(ysb2), GodHan[God(dm, ysb2 % 10)] + " / " + GodHan[God(dm, Hidden[ybr2][0])], links });
                }
                r.Visual("Годы столпа удачи " + Gz(tStem), () => Vis.Table(new[] { "Год", "Столп", "Боги", "Связи с картой и удачей" }, yrows));
            }
            // The reading is returned with its drawing and tables held as deferred builders.
            return r;
        }
    }
}
