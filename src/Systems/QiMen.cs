/*
 * Builds a Qi Men Dun Jia board for one moment and turns it into a reading. The moment is either a
 * birth or a question, depending on the mode field. Build derives everything once into a Board:
 * the solar term and yuan pick the layout number, earth stems are laid out, and stars, doors and
 * spirits are rotated round the ring of eight outer palaces. Compute then passes that single Board
 * to the tiles, the direction ranking, the derivation text, the palace cards and the tables, and
 * lazily to the drawing. Palaces are numbered 1 to 9; the centre, 5, has no door or spirit and is
 * treated as palace 2 wherever a position on the ring is needed.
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
using static Astrograph.Core.China;

namespace Astrograph.Systems
{
    /// <summary>
    /// Ци мэнь дунь цзя: доска девяти дворцов, стволы над стволами, срок и юань из долготы Солнца.
    /// </summary>
    public sealed class QiMen : NumSystem
    {
        /// <summary>
        /// The mode selector; Compute reads its key to choose between a question moment and the
        /// birth moment.
        /// </summary>
        static readonly Field Mode = ChinaAsk.Mode("qm.mode");

        /// <summary>
        /// Indexed by star number, which equals the star's home palace; index 0 is a blank, and
        /// index 5 is the centre star that travels with star 2.
        /// </summary>
        static readonly string[] Star     = { "", "天蓬", "天芮", "天冲", "天辅", "天禽", "天心", "天柱", "天任", "天英" };
        static readonly string[] StarRu   = { "", "Небесный Полог", "Небесный Сорняк", "Небесный Натиск", "Небесная Опора", "Небесная Птица",
                                               "Небесное Сердце", "Небесный Столп", "Небесная Ноша", "Небесный Цвет" };
        /// <summary>
        /// Indexed by star number; it sets card tones and adds one point to a palace's direction
        /// score.
        /// </summary>
        static readonly bool[] StarGood   = { false, false, false, true, true, true, true, false, true, true };
        /// <summary>
        /// Indexed by the door's home palace; entry 5 is empty because the centre has no door, and
        /// DoorIn never returns 5.
        /// </summary>
        static readonly string[] Door     = { "", "休门", "死门", "伤门", "杜门", "", "开门", "惊门", "生门", "景门" };
        static readonly string[] DoorRu   = { "", "Покой", "Смерть", "Рана", "Преграда", "", "Открытие", "Испуг", "Жизнь", "Вид" };
        /// <summary>
        /// Entry 0 is false, so a palace with no door can never pass the "good door" filter in
        /// Compute.
        /// </summary>
        static readonly bool[] DoorGood   = { false, true, false, false, false, false, true, false, true, false };
        static readonly string[] Tri      = { "", "坎", "坤", "震", "巽", "", "乾", "兑", "艮", "离" };
        static readonly string[] Side     = { "", "север", "юго-запад", "восток", "юго-восток", "центр", "северо-запад", "запад", "северо-восток", "юг" };
        /// <summary>
        /// Read only by DoorRel, always with indices 1–9, so entry 0 is never used.
        /// </summary>
        static readonly int[] PalPh       = { -1, 4, 2, 0, 0, 2, 3, 3, 2, 1 };   // стихия каждого дворца

        /// <summary>
        /// Indexed by order from the chief spirit: spirit k sits in palace SpiritAt[k].
        /// </summary>
        static readonly string[] Spirit   = { "值符", "螣蛇", "太阴", "六合", "白虎", "玄武", "九地", "九天" };
        static readonly string[] SpiritRu = { "Держатель знака", "Летучий змей", "Великая тень", "Шесть союзов", "Белый тигр", "Тёмный воин", "Девять земель", "Девять небес" };
        /// <summary>
        /// Only entries 4 and 5 are non-empty. The palace cards always append them; Calc shows them
        /// only in a yin-dun board.
        /// </summary>
        static readonly string[] SpiritOld = { "", "", "", "", "勾陈 Крюк-строй", "朱雀 Красная птица", "", "" };
        static readonly bool[] SpiritGood = { true, false, true, true, false, false, true, true };

        /// <summary>
        /// The eight outer palaces in ring order. Pos gives a palace's index here, and adding an
        /// offset mod 8 rotates stars, doors and spirits round the ring.
        /// </summary>
        static readonly int[] RingP = { 1, 8, 3, 4, 9, 2, 7, 6 };

        // номера раскладов по срокам: верхний, средний и нижний юань
        static readonly int[,] Ju = {
            {1,7,4},{2,8,5},{3,9,6}, {8,5,2},{9,6,3},{1,7,4}, {3,9,6},{4,1,7},{5,2,8}, {4,1,7},{5,2,8},{6,3,9},
            {9,3,6},{8,2,5},{7,1,4}, {2,5,8},{1,4,7},{9,3,6}, {7,1,4},{6,9,3},{5,8,2}, {6,9,3},{5,8,2},{4,7,1} };
        /// <summary>
        /// Stem numbers start from 0 for the first stem, so 4–9 are the six instruments and 1–3 the
        /// three wonders. The table is read in this order from palace JuNo onward.
        /// </summary>
        static readonly int[] EarthOrder = { 4, 5, 6, 7, 8, 9, 3, 2, 1 };   // 戊 己 庚 辛 壬 癸 乙 丙 丁
        /// <summary>
        /// Indexed by branch number 0–11; used for the void and horse palaces.
        /// </summary>
        static readonly int[] BranchPal  = { 1, 8, 8, 3, 4, 4, 9, 2, 2, 7, 6, 6 };   // ветвь → дворец
        /// <summary>
        /// Indexed by instrument stem 4–9; Calc only checks heaven stems with si &gt;= 4, so
        /// entries 0–3 are never read.
        /// </summary>
        static readonly int[] JiXing     = { 0, 0, 0, 0, 3, 2, 8, 9, 4, 4 };   // дворец 击刑 для инструмента
        /// <summary>
        /// Indexed by Board.Yuan 0–2. Callers split on the space to keep only the first word.
        /// </summary>
        static readonly string[] Yuan    = { "верхний 上元", "средний 中元", "нижний 下元" };
        /// <summary>
        /// Indexed by JuNo 1–9 to form the layout name.
        /// </summary>
        const string HanNum  = "〇一二三四五六七八九";
        /// <summary>
        /// Indexed by stem 1–9 for the stem table; instrument stem s is labelled with the decade
        /// head (s − 4) · 10.
        /// </summary>
        static readonly string[] StemRole = { "", "чудо солнца 日奇", "чудо луны 月奇", "чудо звёзд 星奇", "инструмент 甲子", "инструмент 甲戌",
                                                   "инструмент 甲申", "инструмент 甲午", "инструмент 甲辰", "инструмент 甲寅" };

        /// <summary>
        /// Everything derived for one moment. Build fills it and nothing changes it afterwards; the
        /// reading, the text and the drawing all read the same instance.
        /// </summary>
        sealed class Board
        {
            /// <summary>
            /// Four sexagenary indices; index 2 is the day and index 3 the hour, each reduced mod
            /// 10 for the stem and mod 12 for the branch.
            /// </summary>
            public int[] Pillars;
            /// <summary>
            /// P0 is the earth palace of the hour decade's instrument, and Ph the earth palace of
            /// the hour stem (with the instrument used in place of the first stem).
            /// </summary>
            public int TermJ, Yuan, JuNo, HeadDay, HourHead, Instr, P0, HourStem, Ph;
            /// <summary>
            /// Earth[p] is the stem on palace p. StarAt[h] and DoorAt[h] give the palace now
            /// holding the star or door whose home is h. SpiritAt[k] gives the palace of spirit k.
            /// Index 0 of the first three is unused.
            /// </summary>
            public int[] Earth = new int[10], StarAt = new int[10], DoorAt = new int[10], SpiritAt = new int[8];
            /// <summary>
            /// The shifts are ring steps (0–7) applied to every star or door. N is the number of
            /// hours since the decade head, 0–9.
            /// </summary>
            public int StarShift, DoorShift, DoorPal, N;
            public bool Yang;
            /// <summary>
            /// HeavenIn and EarthIn hold one or two stems for each outer palace; the palace holding
            /// star 2 and earth palace 2 get the centre stem as a second entry. Entry 5 stays
            /// empty.
            /// </summary>
            public List<int>[] HeavenIn = new List<int>[10], EarthIn = new List<int>[10];
            public int DayStemEff, HourStemEff, DayPal, HourPal, ZhiFuStar, ZhiShiDoor, HorsePal;
            /// <summary>
            /// The two void branch numbers of the hour decade.
            /// </summary>
            public int[] EmptyB = new int[2];

            /// <summary>
            /// Inverse of StarAt over outer palaces, skipping 5, so it never reports the centre
            /// star and returns 0 for palace 5.
            /// </summary>
            public int StarIn(int p) { for (int h = 1; h <= 9; h++) if (h != 5 && StarAt[h] == p) return h; return 0; }
            /// <summary>
            /// Inverse of DoorAt; returns 0 when no door stands in p, which only happens for the
            /// centre.
            /// </summary>
            public int DoorIn(int p) { for (int h = 1; h <= 9; h++) if (h != 5 && DoorAt[h] == p) return h; return 0; }
            /// <summary>
            /// Returns −1 for a palace holding no spirit; only palace 5 can hold none, because
            /// SpiritAt covers all eight ring palaces.
            /// </summary>
            public int SpiritIn(int p) { return Array.IndexOf(SpiritAt, p); }
            /// <summary>
            /// Returns 0 for stem 0, which is never laid on the earth plate; this is why the day
            /// and hour stems are swapped for their instrument first.
            /// </summary>
            public int PalOfEarth(int stem) { for (int h = 1; h <= 9; h++) if (Earth[h] == stem) return h; return 0; }
        }

        public override int BookNo { get { return 26; } }
        public override string Name { get { return "Ци мэнь дунь цзя"; } }
        public override string Icon { get { return "\uE71D"; } }

        public override Field[] Fields
        {
            get { return new Field[] { Mode, Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone,
                                       ChinaAsk.QDate, ChinaAsk.QTime, ChinaAsk.QZone, ChinaAsk.QLon }; }
        }

        // место дворца на кольце 后天; центр считается как 坤
        static int Pos(int p) { return Array.IndexOf(RingP, p == 5 ? 2 : p); }
        /// <summary>
        /// Maps any integer onto 1–9 cyclically, including negatives: 10 → 1, 0 → 9, −4 → 5.
        /// </summary>
        static int Wrap9(int p) { return ((p - 1) % 9 + 9) % 9 + 1; }
        static string St(int s) { return ChinaAsk.St(s); }
        /// <summary>
        /// Label for palace p; the centre has no trigram.
        /// </summary>
        static string Pal(int p) { return p == 5 ? "5 · центр" : p + " " + Tri[p]; }

        /// <summary>
        /// Builds the board once, then emits the sections in order: tiles, directions for a
        /// question, the drawing, the derivation, cards for each palace and the tables.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            bool ask = ChinaAsk.IsAsk(p, Mode.Key);
            // Ask mode takes the question's date, time, zone and longitude; otherwise the birth
            // data is required.
            Moment m = ask ? ChinaAsk.AskMoment(p) : p.NeedBirth();
            Board d = Build(m);
            Book B = Book;
            Reading r = new Reading();

            int dp = d.Pillars[2], hp = d.Pillars[3];
            // For example, yang with layout 3 gives 陽遁三局.
            string juName = (d.Yang ? "陽遁" : "陰遁") + HanNum[d.JuNo] + "局";

            r.Tiles(new Tile("Расклад", juName, (d.Yang ? "ян-дунь " : "инь-дунь ") + d.JuNo + ", " + TermName(d.TermJ) + ", " + Yuan[d.Yuan].Split(' ')[0] + " юань"),
                    new Tile("День · час", GanZhi(dp) + " · " + GanZhi(hp), "голова декады часа " + GanZhi(d.HourHead) + " под " + St(d.Instr)),
                    new Tile("Держатель · Посланник", Star[d.ZhiFuStar] + " · " + Door[d.ZhiShiDoor], StarRu[d.ZhiFuStar] + ", дверь " + DoorRu[d.ZhiShiDoor]),
                    new Tile(ask ? "Ствол дня" : "Сам человек", "дворец " + d.DayPal, Star[d.StarIn(d.DayPal)] + " · " + Door[d.DoorIn(d.DayPal)] + " · " + Spirit[d.SpiritIn(d.DayPal)]),
                    new Tile(ask ? "Ствол часа" : "Дело и итог", "дворец " + d.HourPal, Star[d.StarIn(d.HourPal)] + " · " + Door[d.DoorIn(d.HourPal)] + " · " + Spirit[d.SpiritIn(d.HourPal)]));

            // счастливые направления — только для вопроса
            if (ask)
            {
                // Candidates are outer palaces whose door is auspicious.
                List<int> cand = new List<int>();
                for (int h = 1; h <= 9; h++) if (h != 5 && DoorGood[d.DoorIn(h)]) cand.Add(h);
                // Score: +2 if a wonder stem (1–3) is on heaven, +1 for a good star, −3 if the
                // palace holds a void branch. For example, a wonder plus a good star in a void
                // palace scores 2 + 1 − 3 = 0.
                Func<int, int> score = delegate (int pal)
                    { return (d.HeavenIn[pal].Any(s => s >= 1 && s <= 3) ? 2 : 0) + (StarGood[d.StarIn(pal)] ? 1 : 0)
                           - (BranchPal[d.EmptyB[0]] == pal || BranchPal[d.EmptyB[1]] == pal ? 3 : 0); };
                // OrderByDescending is stable, so equal scores keep ascending palace order.
                List<int> best = cand.OrderByDescending(score).ToList();
                // Builds the description from the same three tests as the score, so the listed
                // reasons match the ranking.
                Func<int, string> desc = delegate (int pal)
                    { return Side[pal] + " " + Door[d.DoorIn(pal)]
                           + (d.HeavenIn[pal].Any(s => s >= 1 && s <= 3) ? ", чудо" : "")
                           + (StarGood[d.StarIn(pal)] ? ", благая звезда" : "")
                           + (BranchPal[d.EmptyB[0]] == pal || BranchPal[d.EmptyB[1]] == pal ? ", пусто" : ""); };
                // Only shown when at least one good door exists; the best palace is the tile value
                // and the rest follow in rank order.
                if (best.Count > 0) r.Tiles(new Tile("Куда идти", Side[best[0]], desc(best[0]) + (best.Count > 1 ? "; ещё: " + string.Join("; ", best.Skip(1).Select(desc).ToArray()) : "")));
            }

            // The delegate runs only when the portrait is rendered, and it draws from the board
            // already built.
            r.Portrait(ask ? "Доска вопроса" : "Доска рождения", () => Draw(d, juName));

            List<string> footnote;
            string calc = Calc(d, m, out footnote);
            r.Calc("Расчёт", calc);

            r.Card("Как читать доску", B.Section("Как читать доску"), Tone.Azure);

            // Palaces that already have cards. Each palace appears once, in priority order: day,
            // hour, star holder, messenger, then the rest.
            List<int> done = new List<int>();

            // дворец ствола дня обязателен при обоих сценариях
            r.Head(ask ? "Дворец ствола дня — спрашивающий" : "Сам человек — дворец ствола дня",
                   "ствол " + St((dp % 10)) + (dp % 10 == 0 ? " скрыт под " + St(d.DayStemEff) : "") + " → дворец " + Pal(d.DayPal) + ", " + Side[d.DayPal]);
            // Only the day palace passes true, which adds the general book entries for its star,
            // door and spirit before the placed ones.
            PalaceCards(r, B, d, d.DayPal, true);
            done.Add(d.DayPal);

            if (!done.Contains(d.HourPal))
            {
                r.Head(ask ? "Дворец ствола часа — дело и исход" : "Дело и итог — дворец ствола часа",
                       "ствол " + St((hp % 10)) + (hp % 10 == 0 ? " скрыт под " + St(d.HourStemEff) : "") + " → дворец " + Pal(d.HourPal) + ", " + Side[d.HourPal]);
                PalaceCards(r, B, d, d.HourPal, false);
                done.Add(d.HourPal);
            }
            else
            {
                r.Note("Ствол часа стоит в том же дворце " + Pal(d.HourPal) + ": дело и итог жизни совпадают с самим человеком.");
            }

            // StarAt[5] was set equal to StarAt[2], so mapping the centre star to 2 gives the same
            // palace either way.
            int starHolder = d.StarAt[d.ZhiFuStar == 5 ? 2 : d.ZhiFuStar];
            if (!done.Contains(starHolder))
            {
                r.Head("Держатель знака — опора и покровители", Star[d.ZhiFuStar] + " в дворце " + Pal(starHolder) + ", " + Side[starHolder]);
                PalaceCards(r, B, d, starHolder, false);
                done.Add(starHolder);
            }
            if (!done.Contains(d.DoorPal))
            {
                r.Head("Посланник — путь и ремесло", Door[d.ZhiShiDoor] + " в дворце " + Pal(d.DoorPal) + ", " + Side[d.DoorPal]);
                PalaceCards(r, B, d, d.DoorPal, false);
                done.Add(d.DoorPal);
            }

            r.Head("Остальные дворцы", "звезда, дверь, дух и стволы каждой стороны света");
            // Ring order; palace 5 is excluded, so the centre never gets cards.
            foreach (int pal in new[] { 1, 8, 3, 4, 9, 2, 7, 6 })
                if (!done.Contains(pal)) PalaceCards(r, B, d, pal, false);

            r.Visual("Доска по дворцам", () => global::Astrograph.Controls.Vis.Table(
                new[] { "Дворец", "Дух", "Небо", "Звезда", "Дверь", "Земля", "Знаки" }, Rows(d)));
            r.Visual("Три чуда и шесть инструментов на небе",
                () => global::Astrograph.Controls.Vis.Table(new[] { "Ствол", "Роль", "Дворец на небе" }, StemRows(d)));

            return r;
        }

        /// <summary>
        /// Terms are stored starting one step after the solstice term, so index j − 1 mod 24 is
        /// used. j = 0 reads entry 23, and j = 24 (from TermJ + 1 in Calc) also wraps to 23.
        /// </summary>
        static string TermName(int j) { int k = (j + 23) % 24; return China.Terms[k] + " " + China.TermsRu[k]; }

        // ---------------- расчёт ----------------

        static Board Build(Moment m)
        {
            // The order of steps matters: the earth plate must exist before the instrument's
            // palace is looked up, and the star shift must exist before the spirits are placed.
            Board d = new Board();
            d.Pillars = China.Pillars(m);
            int dp = d.Pillars[2], hp = d.Pillars[3];
            double lam = Ephemeris.Sun(m.JdUT);

            // номер срока от 冬至; первая половина года — ян-дунь
            d.TermJ = (int)(Ephemeris.Norm(lam - 270) / 15) % 24;
            // Terms are counted from solar longitude 270°. λ = 280 gives Norm(10)/15 = 0, which is
            // yang; λ = 95 gives Norm(−175) = 185 and term 12, which is yin.
            d.Yang = d.TermJ < 12;

            // Steps back to the latest day whose stem is 0 or 5. Day 17 (stem 7) has 7 % 5 = 2, so
            // the head is day 15.
            d.HeadDay = dp - dp % 10 % 5;                    // ближайший день 甲/己 включительно
            int hb = Mod(d.HeadDay, 12);
            // The head's branch picks the yuan: multiples of 3 (0, 3, 6, 9) give upper, 2, 5, 8 or
            // 11 give middle, and 1, 4, 7 or 10 give lower.
            d.Yuan = (hb % 3 != 0) ? ((hb == 2 || hb == 8 || hb == 5 || hb == 11) ? 1 : 2) : 0;
            d.JuNo = Ju[d.TermJ, d.Yuan];

            // Nine steps fill all nine palaces once. In yang 1, palace 1 gets stem 4, palace 2
            // stem 5, and so on; in yin 1, palace 1 gets 4, palace 9 (Wrap9(0)) gets 5, palace 8
            // gets 6.
            for (int h = 0; h < 9; h++) d.Earth[Wrap9(d.JuNo + (d.Yang ? h : -h))] = EarthOrder[h];

            // hp is a sexagenary index, so this falls on a multiple of 10 from 0 to 50, and Instr
            // on 4–9.
            d.HourHead = hp - hp % 10;                       // голова декады часа
            d.Instr = 4 + d.HourHead / 10;
            d.P0 = d.PalOfEarth(d.Instr);
            // A star's number is its home palace, so the duty star is the one native to P0.
            d.ZhiFuStar = d.P0;
            d.ZhiShiDoor = d.P0 == 5 ? 2 : d.P0;             // птица в центре гостит в 坤
            d.HourStem = hp % 10;
            // An hour whose stem is 0 is located through its decade's instrument.
            d.HourStemEff = d.HourStem == 0 ? d.Instr : d.HourStem;
            d.Ph = d.PalOfEarth(d.HourStemEff);

            // The duty star moves from P0 to Ph, and every other star turns by the same number of
            // steps. P0 = 1 and Ph = 9 give Pos 0 → 4, a shift of 4: every star stands opposite
            // its home.
            d.StarShift = Mod(Pos(d.Ph) - Pos(d.P0), 8);
            // The rotation runs forward through RingP in both yang and yin boards.
            for (int h = 1; h <= 9; h++) if (h != 5) d.StarAt[h] = RingP[(Pos(h) + d.StarShift) % 8];
            d.StarAt[5] = d.StarAt[2];    // птица гостит на небе в 坤 вместе с 天芮

            d.N = hp - d.HourHead;
            // The messenger steps N palaces by number, through the centre too, forward for yang
            // and backward for yin. Yang P0 = 8 with N = 3 gives Wrap9(11) = 2; yin P0 = 3 with N
            // = 7 gives Wrap9(−4) = 5, which then becomes 2.
            d.DoorPal = Wrap9(d.P0 + (d.Yang ? d.N : -d.N));
            if (d.DoorPal == 5) d.DoorPal = 2;
            d.DoorShift = Mod(Pos(d.DoorPal) - Pos(d.P0), 8);
            for (int h = 1; h <= 9; h++) if (h != 5) d.DoorAt[h] = RingP[(Pos(h) + d.DoorShift) % 8];

            // For a centre duty star this reads StarAt[5], the palace of star 2.
            int ph = d.StarAt[d.ZhiFuStar];
            // Spirit 0 sits with the duty star; the others follow round the ring, forward for yang
            // and backward for yin, and Mod keeps negative steps inside 0–7.
            for (int k = 0; k < 8; k++) d.SpiritAt[k] = RingP[Mod(Pos(ph) + (d.Yang ? k : -k), 8)];

            for (int h = 1; h <= 9; h++) { d.HeavenIn[h] = new List<int>(); d.EarthIn[h] = new List<int>(); }
            // Each star carries its home earth stem to wherever it now stands. Star 2 also carries
            // the centre stem, so that palace ends up with two heaven stems and every stem 1–9
            // lands on heaven exactly once.
            foreach (int h in RingP)
            {
                d.HeavenIn[d.StarAt[h]].Add(d.Earth[h]);
                if (h == 2) d.HeavenIn[d.StarAt[h]].Add(d.Earth[5]);
            }
            for (int h = 1; h <= 9; h++) if (h != 5) d.EarthIn[h].Add(d.Earth[h]);
            // The centre's earth stem is also shown in palace 2.
            d.EarthIn[2].Add(d.Earth[5]);

            int ddh = dp - dp % 10;
            // As with the hour: a day whose stem is 0 uses the instrument of its own decade, 4 +
            // decade head / 10.
            d.DayStemEff = dp % 10 == 0 ? 4 + ddh / 10 : dp % 10;
            int dp2 = d.PalOfEarth(d.DayStemEff);
            d.DayPal = dp2 == 5 ? 2 : dp2;
            d.HourPal = d.Ph == 5 ? 2 : d.Ph;
            // The decade head's branch; the two branches after its ten days are void. Head 0 gives
            // void branches 10 and 11.
            int db = d.HourHead % 12;
            d.EmptyB[0] = Mod(db + 10, 12); d.EmptyB[1] = Mod(db + 11, 12);
            int hb2 = ((hp % 12) % 4);
            // Hour branch mod 4 picks the horse branch: remainder 0 → 2, 2 → 8, 1 → 11, 3 → 5.
            int horseBr = hb2 == 0 ? 2 : (hb2 == 2 ? 8 : (hb2 == 1 ? 11 : 5));
            d.HorsePal = BranchPal[horseBr];
            return d;
        }

        /// <summary>
        /// Compares the element of the door's home palace with the element of the palace it stands
        /// in. It returns 0 at home, 1 when the door overcomes the palace (the only case Calc
        /// counts as 门迫), 2 when the palace overcomes the door, 3 or 4 for generation either way,
        /// and 5 for the same element.
        /// </summary>
        static int DoorRel(int door, int pal, out string label)
        {
            int fd = PalPh[door], pp = PalPh[pal];
            // Door and palace numbers summing to 10 means the door stands opposite its home.
            bool flip = pal != 5 && door + pal == 10;
            int rel;
            if (door == pal) { label = "свой дворец"; return 0; }
            if (ChinaAsk.Ke(fd, pp)) { rel = 1; label = "迫 давление двери"; }
            else if (ChinaAsk.Ke(pp, fd)) { rel = 2; label = "制 обуздание двери"; }
            else if (ChinaAsk.Gen(fd, pp)) { rel = 3; label = "和 согласие"; }
            else if (ChinaAsk.Gen(pp, fd)) { rel = 4; label = "义 справедливость"; }
            else { rel = 5; label = "比 одна стихия"; }
            // The opposite-home note is added to whatever relation was chosen.
            if (flip) label += ", опрокинутость";
            return rel;
        }

        /// <summary>
        /// Adds the book cards for one palace: star, then door, then spirit, then one card per
        /// heaven-over-earth stem pair. When general is true, a general entry also comes before
        /// each placed star, door and spirit entry.
        /// </summary>
        static void PalaceCards(Reading r, Book B, Board d, int pal, bool general)
        {
            int sIdx = d.StarIn(pal), ev = d.DoorIn(pal), sp = d.SpiritIn(pal);
            string where = "в дворце " + Pal(pal) + " (" + Side[pal] + ")";

            if (sIdx > 0)
            {
                if (general) r.Card(B.Entry("Девять звёзд", Star[sIdx]), StarGood[sIdx] ? Tone.Good : Tone.Warn);
                // A star is still when sIdx equals pal, and reversed when they sum to 10, as with
                // the door test.
                string st = (sIdx == pal) ? " — неподвижна" : (sIdx + pal == 10) ? " — опрокинута" : "";
                r.Card(B.Entry("Девять звёзд в девяти", pal.ToString(), Star[sIdx]), StarGood[sIdx] ? Tone.Good : Tone.Warn,
                       Star[sIdx] + " " + StarRu[sIdx] + " " + where + st);
                // The centre star has no ring position of its own, so it gets cards wherever star
                // 2 stands.
                if (sIdx == 2)
                {
                    if (general) r.Card(B.Entry("Девять звёзд", Star[5]), Tone.Gold);
                    r.Card(B.Entry("Девять звёзд в девяти", pal.ToString(), Star[5]), Tone.Gold,
                           Star[5] + " " + StarRu[5] + " " + where + " — идёт с 天芮");
                }
            }
            if (ev > 0)
            {
                string relLabel;
                int rel = DoorRel(ev, pal, out relLabel);
                if (general) r.Card(B.Entry("Восемь дверей", Door[ev]), DoorGood[ev] ? Tone.Good : Tone.Warn);
                r.Card(B.Entry("Восемь дверей в девяти", pal.ToString(), Door[ev]), DoorGood[ev] ? Tone.Good : Tone.Warn,
                       Door[ev] + " " + DoorRu[ev] + " " + where + " — " + relLabel);
            }
            if (sp >= 0)
            {
                // The old name is appended whenever one exists, regardless of yin or yang.
                string read = Spirit[sp] + " " + SpiritRu[sp] + (SpiritOld[sp].Length > 0 ? " · " + SpiritOld[sp] : "");
                if (general) r.Card(B.Entry("Восемь духов", Spirit[sp]), SpiritGood[sp] ? Tone.Info : Tone.Warn);
                r.Card(B.Entry("Восемь духов в девяти", pal.ToString(), Spirit[sp]), SpiritGood[sp] ? Tone.Info : Tone.Warn,
                       read + " " + where);
            }
            foreach (var pr in Pairs(d, pal))
            {
                string heaven = St(pr[0]), earth = St(pr[1]);
                string ru = "Небесный " + St(pr[0]);
                BookEntry e = B.Entry("Десять стволов", heaven + " над " + earth, ru);
                // A missing book entry yields a null text rather than an exception from e.Key.
                r.Card(e, Tone.Azure, e == null ? (string)null : "Стволы " + where + ": " + e.Key);
            }
        }

        // пары «небо над землёй» дворца; при неравном числе стволов — каждый с каждым
        static List<int[]> Pairs(Board d, int pal)
        {
            // Each list holds one or two stems. With equal counts the stems pair by index: star 2
            // at home in palace 2 gives two straight pairs. Otherwise, for example two heaven
            // stems over one earth stem, every combination is listed, giving two pairs.
            List<int[]> res = new List<int[]>();
            List<int> h = d.HeavenIn[pal], e = d.EarthIn[pal];
            if (h.Count == e.Count) { for (int i = 0; i < h.Count; i++) res.Add(new[] { h[i], e[i] }); }
            else foreach (int a in h) foreach (int b in e) res.Add(new[] { a, b });
            return res;
        }

        // ---------------- расчёт ----------------

        static string Calc(Board d, Moment m, out List<string> specials)
        {
            // Writes the derivation step by step in the same order Build computes it, and returns
            // the special positions through specials.
            StringBuilder sb = new StringBuilder();
            int dp = d.Pillars[2], hp = d.Pillars[3];

            sb.AppendLine("Дата: " + m.ToString() + " (" + m.Utc.ToString("dd.MM.yyyy HH:mm") + " UT)");
            sb.AppendLine("Истинное солнечное время места: " + m.TrueSolar.ToString("dd.MM.yyyy HH:mm") + (m.TrueSolar.Hour >= 23 ? " — стража 子, сутки уже следующие" : ""));
            // From 23:00 true solar time the day already counts as the next one, so the Julian day
            // is taken for that date.
            DateTime day = (m.TrueSolar.Hour >= 23 ? m.TrueSolar.Date.AddDays(1) : m.TrueSolar.Date);
            int jdn = (int)Math.Floor(Ephemeris.JD(day.Year, day.Month, day.Day, 12));
            sb.AppendLine("Юлианский день: JDN = " + jdn.ToString("# ### ###").Trim());
            sb.AppendLine("Знак дня: (" + jdn + " + 49) mod 60 = " + dp + " → " + GanZhi(dp) + " (" + GanZhiRu(dp) + ")");
            sb.AppendLine("Знак часа: ветвь " + ChinaAsk.Br(hp % 12) + "; по пяти мышам для дня " + St(dp % 10) + " → " + GanZhi(hp));
            sb.AppendLine();

            double lam = Ephemeris.Sun(m.JdUT);
            int prev = (d.TermJ + 23) % 24;
            // Searches for the start of the current term from 17 days back; if that finds a
            // crossing after the moment, the search restarts from 32 days back, so the start
            // always precedes the moment.
            double jPrev = Ephemeris.SunReaches(China.TermLongitude(prev), m.JdUT - 17);
            if (jPrev > m.JdUT) jPrev = Ephemeris.SunReaches(China.TermLongitude(prev), m.JdUT - 32);
            double jNext = Ephemeris.SunReaches(China.TermLongitude((prev + 1) % 24), m.JdUT);
            sb.AppendLine("Солнце " + Zodiac.Short(lam) + " (λ☉ = " + Zodiac.Dec(lam) + ")");
            sb.AppendLine("Срок " + TermName(d.TermJ) + ", λ☉ = " + China.TermLongitude(prev) + "° — с "
                + Ephemeris.FromJD(jPrev).ToString("dd.MM.yyyy HH:mm") + " UT ("
                + Ephemeris.FromJD(jPrev + m.Zone / 24.0).ToString("dd.MM HH:mm") + " по часам места)");
            sb.AppendLine("  следующий " + TermName(d.TermJ + 1) + " — " + Ephemeris.FromJD(jNext).ToString("dd.MM.yyyy HH:mm") + " UT");
            sb.AppendLine("  → " + (d.Yang ? "от 冬至 до конца 芒种 → ЯН-ДУНЬ" : "от 夏至 до конца 大雪 → ИНЬ-ДУНЬ"));
            sb.AppendLine("Голова знака: " + (d.HeadDay == dp ? "день " + GanZhi(dp) + " сам носит ствол " + St(dp % 10) : "ближайший день 甲/己 — " + GanZhi(d.HeadDay))
                + " → 符头 = " + GanZhi(d.HeadDay) + ", ветвь " + ChinaAsk.Br(d.HeadDay % 12) + " → " + Yuan[d.Yuan].ToUpper().Split(' ')[0] + " юань");
            sb.AppendLine(TermName(d.TermJ).Split(' ')[0] + ": " + Ju[d.TermJ, 0] + " · " + Ju[d.TermJ, 1] + " · " + Ju[d.TermJ, 2]
                + " → " + Yuan[d.Yuan].Split(' ')[0] + " юань → " + (d.Yang ? "陽遁" : "陰遁") + HanNum[d.JuNo] + "局 (" + (d.Yang ? "ян" : "инь") + "-дунь " + d.JuNo + ")");
            sb.AppendLine();

            sb.AppendLine("Земная доска " + (d.Yang ? "ян" : "инь") + "-дунь " + d.JuNo + " (戊 в " + d.JuNo + ", дальше по числам " + (d.Yang ? "вперёд" : "назад") + "):");
            sb.AppendLine("  " + string.Join(" ", Enumerable.Range(1, 9).Select(p => p + " " + St(d.Earth[p])).ToArray()));
            sb.AppendLine("Голова декады часа: " + GanZhi(d.HourHead) + " → скрыта под " + St(d.Instr) + " → " + St(d.Instr) + " стоит в дворце " + d.P0 + (d.P0 == 5 ? " (центр)" : " (" + Tri[d.P0] + ")"));
            sb.AppendLine("  Держатель знака 值符 = " + (d.P0 == 5 ? "天禽 (инструмент в центре)" : "звезда дворца " + d.P0 + " = " + Star[d.ZhiFuStar]));
            sb.AppendLine("  Посланник 值使 = " + (d.P0 == 5 ? "死门 (центр гостит в Кунь)" : "дверь дворца " + d.P0 + " = " + Door[d.ZhiShiDoor] + " (" + DoorRu[d.ZhiShiDoor] + ")"));
            sb.AppendLine("Ствол часа " + St(d.HourStem) + (d.HourStem == 0 ? " → берётся его инструмент " + St(d.Instr) : "") + " → на земле в дворце " + d.Ph + (d.StarShift == 0 ? " → звёзды НЕ сдвигаются" : " → Держатель переходит в " + d.StarAt[d.ZhiFuStar == 5 ? 2 : d.ZhiFuStar] + ", сдвиг по кольцу на " + d.StarShift));
            sb.AppendLine("Часов от головы декады: " + GanZhi(hp) + " − " + GanZhi(d.HourHead) + " = " + d.N + (d.N == 0 ? " → дверь НЕ сдвигается" : " → Посланник из " + d.P0 + " на " + d.N + " " + (d.Yang ? "вперёд" : "назад") + " → дворец " + d.DoorPal + ", сдвиг дверей " + d.DoorShift));
            // A shift of 0 means nothing moved. The two stillness messages exclude each other,
            // while the opposite-home lines can be added independently.
            if (d.StarShift == 0 && d.DoorShift == 0) sb.AppendLine("→ все звёзды и все двери в своих дворцах: 伏吟, полная неподвижность");
            else if (d.StarShift == 0) sb.AppendLine("→ звёзды в своих дворцах: звёздная неподвижность 伏吟");
            else if (d.DoorShift == 0) sb.AppendLine("→ двери в своих дворцах: дверная неподвижность 伏吟");
            if (d.StarShift == 4) sb.AppendLine("→ звёзды напротив своих дворцов: 反吟, опрокинутость");
            if (d.DoorShift == 4) sb.AppendLine("→ двери напротив своих дворцов: дверная опрокинутость 反吟");
            sb.AppendLine("Звёзды: " + string.Join(" · ", RingP.Select(h => d.StarAt[h] + " " + Star[h] + (h == 2 ? "+天禽" : "")).ToArray()));
            sb.AppendLine("Двери:  " + string.Join(" · ", RingP.Select(h => d.DoorAt[h] + " " + Door[h]).ToArray()));
            sb.AppendLine("Духи (" + (d.Yang ? "ян-дунь, по ходу кольца" : "инь-дунь, против хода кольца") + ", от дворца " + d.SpiritAt[0] + "):");
            // The old spirit names appear in parentheses only in a yin-dun board.
            sb.AppendLine("  " + string.Join(" · ", Enumerable.Range(0, 8).Select(k => d.SpiritAt[k] + " " + Spirit[k] + (SpiritOld[k].Length > 0 && !d.Yang ? " (" + SpiritOld[k].Split(' ')[0] + ")" : "")).ToArray()));
            sb.AppendLine();

            specials = new List<string>();
            for (int h = 1; h <= 9; h++)
                foreach (int si in d.HeavenIn[h])
                {
                    // The clash holds when instrument stem si lands on its JiXing palace on
                    // heaven; its decade head is shown as (si − 4) · 10.
                    if (si >= 4 && JiXing[si] == h) specials.Add("击刑 — " + St(si) + " (голова " + GanZhi((si - 4) * 10) + ") в дворце " + Pal(h));
                    if (Tomb(si).Contains(h)) specials.Add("入墓 — " + St(si) + " в дворце " + Pal(h) + ", могила");
                }
            List<string> mens = new List<string>();
            for (int h = 1; h <= 9; h++)
            {
                int ev = d.DoorIn(h);
                // Only relation 1 counts here; a palace with no door is skipped.
                string rel; if (ev != 0 && DoorRel(ev, h, out rel) == 1) mens.Add(Door[ev] + " в " + Pal(h));
            }
            specials.Add("门迫 — " + (mens.Count == 0 ? "нет" + (d.DoorShift == 0 ? ": каждая дверь в своём дворце" : "") : string.Join(", ", mens.ToArray())));
            // Distinct removes duplicates because both void branches can fall in one palace, as
            // with branches 1 and 2, which both map to palace 8.
            specials.Add("空亡 — декада " + GanZhi(d.HourHead) + ": пусты " + ChinaAsk.Br(d.EmptyB[0]) + " " + ChinaAsk.Br(d.EmptyB[1]) + " → "
                + string.Join(", ", Enumerable.Distinct(new[] { BranchPal[d.EmptyB[0]], BranchPal[d.EmptyB[1]] }).Select(p => "дворец " + Pal(p)).ToArray()));
            specials.Add("马星 — ветвь часа " + ChinaAsk.Br(hp % 12) + " → конь в дворце " + Pal(d.HorsePal));
            sb.AppendLine("Особые положения:");
            foreach (string s in specials) sb.AppendLine("  " + s);
            sb.AppendLine();

            sb.AppendLine("Ствол дня " + St(dp % 10) + (dp % 10 == 0 ? " → голова его декады " + GanZhi(dp - dp % 10) + " → скрыт под " + St(d.DayStemEff) : "")
                + (d.PalOfEarth(d.DayStemEff) == 5 ? " → на земле в центре (5) → «гостит в Кунь» → дворец 2" : " → дворец " + d.DayPal));
            sb.AppendLine("  " + PalaceLine(d, d.DayPal));
            sb.AppendLine("Ствол часа " + St(d.HourStem) + (d.HourStem == 0 ? " → под " + St(d.Instr) : "") + " → дворец " + d.HourPal + ":");
            sb.Append("  " + PalaceLine(d, d.HourPal));
            return sb.ToString();
        }

        // дворцы 墓 для небесного ствола
        static int[] Tomb(int s)
        {
            // Keyed by heaven stem number; stem 0 and any other unlisted stem get an empty array,
            // so nothing is reported for them.
            switch (s)
            {
                case 1: return new[] { 6, 2 }; case 2: case 4: return new[] { 6 }; case 9: return new[] { 2 };
                case 3: case 5: case 6: return new[] { 8 };
                case 7: case 8: return new[] { 4 };
            }
            return new int[0];
        }

        /// <summary>
        /// One-line summary of a palace for the derivation text: its star, door, spirit and stems,
        /// plus tags for the holder, the messenger, the horse and the void.
        /// </summary>
        static string PalaceLine(Board d, int p)
        {
            int si = d.StarIn(p), ev = d.DoorIn(p), sp = d.SpiritIn(p);
            List<string> tags = new List<string>();
            // StarIn never returns 5, so a centre duty star is recognised through star 2, which
            // carries it.
            if (si == d.ZhiFuStar || (d.ZhiFuStar == 5 && si == 2)) tags.Add("Держатель");
            if (p == d.DoorPal) tags.Add("Посланник");
            if (p == d.HorsePal) tags.Add("конь 马星");
            if (BranchPal[d.EmptyB[0]] == p || BranchPal[d.EmptyB[1]] == p) tags.Add("пустота 空亡");
            return (si > 0 ? Star[si] + (si == 2 ? " и 天禽" : "") : "—") + ", дверь " + (ev > 0 ? Door[ev] : "—") + ", дух " + (sp >= 0 ? Spirit[sp] : "—")
                + ", стволы " + string.Join(" и ", d.HeavenIn[p].Select(St).ToArray()) + " над " + string.Join(" и ", d.EarthIn[p].Select(St).ToArray())
                + (tags.Count > 0 ? "; " + string.Join(", ", tags.ToArray()) : "");
        }

        // ---------------- наглядное ----------------

        static List<string[]> Rows(Board d)
        {
            // Rows for the palace table in ring order, followed by the centre. The centre shows
            // only its earth stem, because its heaven stem and star travel to wherever star 2
            // stands.
            List<string[]> rows = new List<string[]>();
            foreach (int p in new[] { 1, 8, 3, 4, 9, 2, 7, 6, 5 })
            {
                int si = d.StarIn(p), ev = d.DoorIn(p), sp = d.SpiritIn(p);
                // rel stays empty when there is no door, so the door column shows a dash rather
                // than a relation.
                string rel = ""; if (ev > 0) DoorRel(ev, p, out rel);
                List<string> tags = new List<string>();
                if (p == d.DayPal) tags.Add("ствол дня");
                if (p == d.HourPal) tags.Add("ствол часа");
                if (p == d.DoorPal) tags.Add("Посланник");
                if (p == d.HorsePal) tags.Add("马");
                if (BranchPal[d.EmptyB[0]] == p || BranchPal[d.EmptyB[1]] == p) tags.Add("空");
                rows.Add(new[] { Pal(p) + " · " + Side[p], sp >= 0 ? Spirit[sp] : "—", p == 5 ? "—" : string.Join(" ", d.HeavenIn[p].Select(St).ToArray()),
                    p == 5 ? "(гостит в 坤)" : (si > 0 ? Star[si] + (si == 2 ? " 天禽" : "") : "—"),
                    ev > 0 ? Door[ev] + " · " + rel : "—", St(d.Earth[p]) + (p == 2 ? " " + St(d.Earth[5]) : ""), string.Join(", ", tags.ToArray()) });
            }
            return rows;
        }

        /// <summary>
        /// Each stem 1–9 lies on heaven exactly once, so each row names one palace. Stem 0 is left
        /// out because it never appears on a plate.
        /// </summary>
        static List<string[]> StemRows(Board d)
        {
            List<string[]> rows = new List<string[]>();
            foreach (int s in new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 })
            {
                List<string> place = new List<string>();
                for (int p = 1; p <= 9; p++) if (d.HeavenIn[p].Contains(s)) place.Add(Pal(p) + " · " + Side[p]);
                rows.Add(new[] { St(s), StemRole[s], place.Count > 0 ? string.Join(", ", place.ToArray()) : "—" });
            }
            return rows;
        }

        /// <summary>
        /// Draws the board as a 3 × 3 grid with south at the top: rows 4 9 2, 3 5 7 and 8 1 6.
        /// </summary>
        static FrameworkElement Draw(Board d, string juName)
        {
            // The three rows end at 52 + 3 · 222 = 718, and the footer lines start 14 below that,
            // within the 830 height.
            const double W = 560, H = 830, cw = 176, ch = 222, top = 52, left = 16;
            Canvas c = Schemes.New(W, H);
            Schemes.Title(c, W / 2, 4, juName + " — девять дворцов, юг наверху");
            Schemes.T(c, W / 2, 28, "日 " + GanZhi(d.Pillars[2]) + " · 时 " + GanZhi(d.Pillars[3]) + " · " + TermName(d.TermJ), 12, Schemes.Dim, true);
            int[,] pos = { { 4, 9, 2 }, { 3, 5, 7 }, { 8, 1, 6 } };
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
            {
                int p = pos[i, j];
                double x = left + j * cw, y = top + i * ch;
                bool dayP = p == d.DayPal, hourP = p == d.HourPal, emp = BranchPal[d.EmptyB[0]] == p || BranchPal[d.EmptyB[1]] == p;
                // When tags overlap, day beats hour and hour beats void in setting the cell
                // colour.
                Color col = dayP ? Schemes.Gold : hourP ? Schemes.Azure : emp ? Schemes.Rose : Schemes.Dim;
                Schemes.Box(c, x + 3, y + 3, cw - 6, ch - 6, col, Schemes.Hair, dayP);
                Schemes.T(c, x + 12, y + 8, p == 5 ? "5 · центр" : p + " " + Tri[p] + " · " + Side[p], 12, Schemes.Dim);
                if (p == 5)
                {
                    Schemes.T(c, x + cw / 2, y + 64, St(d.Earth[5]), 38, Schemes.Ink, true);
                    Schemes.T(c, x + cw / 2, y + 120, "гостит в 坤 (2)", 12, Schemes.Dim, true);
                    Schemes.T(c, x + cw / 2, y + 142, (d.Yang ? "ян" : "инь") + "-дунь " + d.JuNo, 13, Schemes.Gold, true);
                }
                else
                {
                    int sp = d.SpiritIn(p), si = d.StarIn(p), ev = d.DoorIn(p);
                    if (sp >= 0) Schemes.T(c, x + cw - 12 - 40, y + 26, Spirit[sp], 16, SpiritGood[sp] ? Schemes.Azure : Schemes.Rose, false, sp == 0);
                    string skies = string.Join(" ", d.HeavenIn[p].Select(St).ToArray());
                    // A single heaven stem gets the larger size; two stems joined by a space make
                    // a longer string and the smaller size.
                    Schemes.T(c, x + cw / 2, y + 50, skies, skies.Length > 1 ? 28 : 34, Schemes.Gold, true, true);
                    if (si > 0) Schemes.T(c, x + cw / 2, y + 100, Star[si] + (si == 2 ? " 天禽" : ""), 17, StarGood[si] ? Schemes.Gold : Schemes.Rose, true);
                    if (ev > 0) Schemes.T(c, x + cw / 2, y + 126, Door[ev] + " " + DoorRu[ev], 15, DoorGood[ev] ? Schemes.Azure : Schemes.Rose, true);
                    Schemes.Line(c, x + 30, y + 156, x + cw - 30, y + 156, Schemes.Hair);
                    string earth = string.Join(" ", d.EarthIn[p].Select(St).ToArray());
                    Schemes.T(c, x + cw / 2, y + 162, earth, 22, Schemes.Ink, true);
                    List<string> tags = new List<string>();
                    if (dayP) tags.Add("日 ствол дня");
                    if (hourP) tags.Add("时 ствол часа");
                    if (p == d.DoorPal) tags.Add("使");
                    if (p == d.HorsePal) tags.Add("马");
                    if (emp) tags.Add("空");
                    Schemes.T(c, x + 12, y + ch - 26, string.Join(" · ", tags.ToArray()), 11, dayP ? Schemes.Gold : hourP ? Schemes.Azure : Schemes.Rose);
                }
            }
            double y2 = top + 3 * ch + 14;
            // Full stillness is flagged only when both shifts are 0, and reversal only from the
            // star shift.
            string flag = (d.StarShift == 0 && d.DoorShift == 0) ? " · 伏吟 — всё на своих местах" : (d.StarShift == 4) ? " · 反吟" : "";
            Schemes.T(c, W / 2, y2, "Держатель " + Star[d.ZhiFuStar] + " · Посланник " + Door[d.ZhiShiDoor] + flag, 15, Schemes.Gold, true, true);
            Schemes.T(c, W / 2, y2 + 26, "в клетке: дух, небесный ствол, звезда, дверь; под чертой — земной ствол", 12, Schemes.Dim, true);
            Schemes.T(c, W / 2, y2 + 44, "日 — дворец ствола дня, 时 — часа, 使 — Посланник, 马 — конь, 空 — пустота", 12, Schemes.Dim, true);
            return c;
        }
    }
}
