/*
 * Builds a Zi Wei Dou Shu chart from a birth profile and turns it into a reading. Compute converts
 * the true solar birth time into a lunar month, day and two-hour branch. Build then places the
 * Destiny and Body palaces, the branch stems, the five-phase bureau, the fourteen main and four
 * auxiliary stars and the year's four transformations into one Map. Compute reads that Map to emit
 * summary tiles, a step-by-step calculation text, per-palace cards, tables and a lazily drawn
 * board. Branches are indices 0–11 from 子, stems 0–9 from 甲, and stars 0–13 are main and 14–17
 * auxiliary. The calculation text recomputes several Build formulas, so both must change together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    public sealed class ZiWei : NumSystem
    {
        public override int BookNo { get { return 13; } }
        public override string Name { get { return "Цзы вэй доу шу"; } }
        public override string Icon { get { return "\uE734"; } }
        /// <summary>
        /// Inputs the profile must supply; Sex sets the direction of the decades and Target picks
        /// the date whose decade is highlighted.
        /// </summary>
        public override Field[] Fields { get { return new Field[] { Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone, Field.Sex, Field.Target }; } }

        /// <summary>
        /// Han, Ru and Role are parallel arrays of 18 entries indexed by star number, so reordering
        /// one breaks the others and the Offset and Hua tables.
        /// </summary>
        static readonly string[] Han = "紫微 天机 太阳 武曲 天同 廉贞 天府 太阴 贪狼 巨门 天相 天梁 七杀 破军 文昌 文曲 左辅 右弼".Split(' ');
        static readonly string[] Ru = "Цзы-вэй Тянь-цзи Тай-ян У-цюй Тянь-тун Лянь-чжэнь Тянь-фу Тай-инь Тань-лан Цзюй-мэнь Тянь-сян Тянь-лян Ци-ша По-цзюнь Вэнь-чан Вэнь-цюй Цзо-фу Ю-би".Split(' ');
        static readonly string[] Role = { "Император", "Мудрец", "Солнце", "Казначей-воин", "Дитя счастья", "Узник и страсть", "Казна", "Луна", "Алчный Волк", "Великие Врата", "Министр с печатью", "Старец-покровитель", "Полководец", "Разрушитель", "Процветание словесности", "Изгиб словесности", "Помощник слева", "Помощник справа" };
        /// <summary>
        /// Branch distance of each main star from its anchor: stars 0–5 from 紫微's branch, stars
        /// 6–13 from 天府's branch. Only 14 entries exist because the four auxiliary stars are placed
        /// by hour and month instead. Example: 紫微 in 卯 (3) puts 天机 (offset −1) in 寅 (2).
        /// </summary>
        static readonly int[] Offset = { 0, -1, -3, -4, -5, -8, 0, 1, 2, 3, 4, 5, 6, 10 };

        /// <summary>
        /// Palace arrays are indexed by palace number, 0 being Destiny, in the order palaces are
        /// laid backwards from the Destiny branch.
        /// </summary>
        static readonly string[] PalHan = "命宫 兄弟宫 夫妻宫 子女宫 财帛宫 疾厄宫 迁移宫 交友宫 官禄宫 田宅宫 福德宫 父母宫".Split(' ');
        static readonly string[] PalRu = { "Судьба", "Братья и сёстры", "Супруги", "Дети", "Богатство", "Болезни", "Переезды (внешний мир)", "Друзья (слуги)", "Служба", "Дом и имущество", "Счастье (дух)", "Родители" };
        static readonly string[] PalShort = { "Судьба", "Братья", "Супруги", "Дети", "Богатство", "Болезни", "Переезды", "Друзья", "Служба", "Дом", "Счастье", "Родители" };
        /// <summary>
        /// Entry 0 is null because the Destiny palace gets its own "nature" and "in Destiny" cards
        /// instead of a lookup by this phrase.
        /// </summary>
        static readonly string[] PalIn = { null, "в Братьях", "в Супругах", "в Детях", "в Богатстве", "в Болезнях", "в Переездах", "в Друзьях", "в Службе", "в Доме", "в Счастье", "в Родителях" };
        static readonly string[] PalEmpty = { "Судьба пуст", "Братья пуст", "Супруги пуст", "Дети пуст", "Богатство пуст", "Болезни пуст", "Переезды пуст", "Друзья пуст", "Служба пуст", "Дом пуст", "Счастье пуст", "Родители пуст" };

        /// <summary>
        /// One row per year stem; columns are the 禄, 权, 科 and 忌 transformations, and each value is
        /// a star index. Example: row 0 (甲) gives 廉贞 禄, 破军 权, 武曲 科, 太阳 忌. No row repeats a star, so
        /// each star carries at most one transformation.
        /// </summary>
        static readonly int[,] Hua = { { 5, 13, 3, 2 }, { 1, 11, 0, 7 }, { 4, 1, 14, 5 }, { 7, 4, 1, 9 }, { 8, 7, 17, 1 }, { 3, 8, 11, 15 }, { 2, 3, 7, 4 }, { 9, 2, 15, 14 }, { 11, 0, 16, 3 }, { 13, 9, 7, 8 } };
        static readonly string[] HuaHan = "化禄 化权 化科 化忌".Split(' ');
        static readonly string[] HuaShort = "禄 权 科 忌".Split(' ');
        static readonly string[] HuaRu = { "Богатство", "Власть", "Слава", "Помеха" };

        /// <summary>
        /// Thirty entries, one for every two consecutive positions of the sixty stem-branch cycle,
        /// which is why the lookup halves the cycle index.
        /// </summary>
        static readonly string[] Nayin = { "海中金 Металл в море", "炉中火 Огонь в горне", "大林木 Дерево большого леса", "路旁土 Земля у дороги", "剑锋金 Металл острия меча", "山头火 Огонь на вершине горы", "涧下水 Вода в горном ручье", "城头土 Земля городской стены", "白蜡金 Металл белого воска", "杨柳木 Дерево ивы", "泉中水 Вода в источнике", "屋上土 Земля на кровле", "霹雳火 Огонь молнии", "松柏木 Дерево сосны и кипариса", "长流水 Вода долгого течения", "沙中金 Металл в песке", "山下火 Огонь под горой", "平地木 Дерево равнины", "壁上土 Земля на стене", "金箔金 Металл золотой фольги", "覆灯火 Огонь лампы", "天河水 Вода Небесной реки", "大驿土 Земля большой дороги", "钗钏金 Металл шпилек и браслетов", "桑柘木 Дерево шелковицы", "大溪水 Вода большого потока", "沙中土 Земля в песке", "天上火 Огонь в небе", "石榴木 Дерево граната", "大海水 Вода великого моря" };
        /// <summary>
        /// The bureau tables are indexed by BureauKey 1–5; entry 0 is padding and is never
        /// selected.
        /// </summary>
        static readonly string[] BureauPhase = { "", "Дерево", "Металл", "Вода", "Огонь", "Земля" };
        static readonly int[] BureauNumber = { 0, 3, 4, 2, 6, 5 };
        static readonly string[] BureauHan = { "", "木三局", "金四局", "水二局", "火六局", "土五局" };

        /// <summary>
        /// Br wraps its argument through M12, so callers can pass raw sums like br + 6 or 2 + i.
        /// </summary>
        static int M12(int a) { return China.Mod(a, 12); }
        static string Br(int b) { return "子丑寅卯辰巳午未申酉戌亥"[M12(b)].ToString(); }
        /// <summary>
        /// Row and column on a 4×4 grid for each branch: 寅 bottom-left, 巳 top-left, 申 top-right, 亥
        /// bottom-right, so branches run clockwise round the outer ring and the centre 2×2 is left
        /// free for the summary panel.
        /// </summary>
        static readonly int[,] Board = { { 3, 2 }, { 3, 1 }, { 3, 0 }, { 2, 0 }, { 1, 0 }, { 0, 0 }, { 0, 1 }, { 0, 2 }, { 0, 3 }, { 1, 3 }, { 2, 3 }, { 3, 3 } };

        /// <summary>
        /// Holds every derived position of one chart; Build fills it once and all readers treat it
        /// as read-only.
        /// </summary>
        sealed class Map
        {
            public int Year, YStem, YBranch, Month, Day, Hour;
            public LunarDate Lunar;
            public bool Male, Forward;
            /// <summary>
            /// Ming, Shen, Zw and Tf are branch indices; Bureau is the bureau number (2–6) and
            /// BureauKey its 1–5 table index.
            /// </summary>
            public int Ming, Shen, Bureau, BureauKey, Zw, Tf;
            /// <summary>
            /// Pos maps star index to branch; PalaceOfBranch inverts BranchOf; HuaOf maps star to
            /// transformation column, with −1 meaning none.
            /// </summary>
            public int[] Pos = new int[18];
            public int[] PalaceOfBranch = new int[12];
            public int[] StemOfBranch = new int[12];
            public int[] HuaOf = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
            /// <summary>
            /// Palaces advance backwards through the branches: palace 1 sits one branch before
            /// Destiny, palace 2 two before, and so on.
            /// </summary>
            public int BranchOf(int palace) { return M12(Ming - palace); }
            /// <summary>
            /// Stars come back in ascending index order, which the pair key in Compute relies on to
            /// be order-independent.
            /// </summary>
            public List<int> Main(int branch) { var r = new List<int>(); for (int s = 0; s < 14; s++) if (Pos[s] == branch) r.Add(s); return r; }
            public List<int> Aux(int branch) { var r = new List<int>(); for (int s = 14; s < 18; s++) if (Pos[s] == branch) r.Add(s); return r; }
            /// <summary>
            /// Decade k sits k branches from Destiny, forwards or backwards by Forward; k = 0 is
            /// Destiny itself.
            /// </summary>
            public int DecadeBranch(int k) { return M12(Ming + (Forward ? k : -k)); }
        }

        /// <summary>
        /// Month, day and hour are 1-based lunar values; year is the lunar year and sets the year
        /// stem and branch.
        /// </summary>
        static Map Build(int year, int month, int day, int hour, bool male, LunarDate ld)
        {
            var m = new Map { Year = year, Month = month, Day = day, Hour = hour, Male = male, Lunar = ld };
            // The cycle offset of 4 makes year 4 a 甲子 year, stem 0 and branch 0.
            m.YStem = China.Mod(year - 4, 10); m.YBranch = M12(year - 4);
            // Counted from 寅 (2): forward by month, back by hour for Destiny, forward by both for
            // Body. Example: month 3, hour 5 gives Ming = 2 + 2 − 4 = 0 (子) and Shen = 8 (申).
            m.Ming = M12(2 + (month - 1) - (hour - 1));
            m.Shen = M12(2 + (month - 1) + (hour - 1));
            for (int p = 0; p < 12; p++) m.PalaceOfBranch[m.BranchOf(p)] = p;
            // Stem at 寅 by year stem: 甲 (0) gives 丙 (2); each following branch adds one stem, and
            // 子 and 丑 come last in the run (offsets 10 and 11), so they repeat the stems of 寅 and
            // 卯.
            int start = (2 * m.YStem + 2) % 10;
            for (int b = 0; b < 12; b++) m.StemOfBranch[b] = (start + M12(b - 2)) % 10;
            // Stem pairs 甲乙…壬癸 score 1–5, branch pairs 子丑/午未, 寅卯/申酉, 辰巳/戌亥 score 1–3; sums of 6–8
            // drop by 5, keeping the key in 1–5. Example: 丙 (2) in 寅 (2) sums to 4, the Fire
            // bureau 6.
            int play = m.StemOfBranch[m.Ming] / 2 + 1 + m.Ming % 6 / 2 + 1;
            if (play > 5) play -= 5;
            m.BureauKey = play; m.Bureau = BureauNumber[play];
            // r is what must be added to the day to reach a multiple of the bureau, q the
            // quotient, and k lies q steps from 寅 counting 寅 itself as the first. Odd r moves 紫微
            // back r branches, even r forward. Example: day 17, bureau 6 gives r = 1, q = 3, k = 辰
            // (4), and 紫微 lands in 卯 (3).
            int b0 = m.Bureau, r = (b0 - day % b0) % b0, q = (day + r) / b0, k = M12(2 + q - 1);
            m.Zw = r % 2 == 1 ? M12(k - r) : M12(k + r);
            // 天府 mirrors 紫微 across the 寅–申 axis, so their branches always sum to 4 modulo 12; 紫微
            // in 卯 (3) puts 天府 in 丑 (1).
            m.Tf = M12(4 - m.Zw);
            for (int s = 0; s < 14; s++) m.Pos[s] = M12((s < 6 ? m.Zw : m.Tf) + Offset[s]);
            // 文昌 counts back from 戌 and 文曲 forward from 辰 by hour; 左辅 goes forward from 辰 and 右弼
            // back from 戌 by month.
            m.Pos[14] = M12(10 - (hour - 1));
            m.Pos[15] = M12(4 + (hour - 1));
            m.Pos[16] = M12(4 + (month - 1));
            m.Pos[17] = M12(10 - (month - 1));
            for (int i = 0; i < 4; i++) m.HuaOf[Hua[m.YStem, i]] = i;
            // Even stems are yang; decades run forward for a yang man or a yin woman and backward
            // otherwise.
            bool yang = m.YStem % 2 == 0;
            m.Forward = male == yang;
            return m;
        }

        public override Reading Compute(Profile p)
        {
            var book = Book;
            var bm = p.NeedBirth();
            var ts = bm.TrueSolar;
            // Hours from midnight of true solar time; 23.0 and later belong to the 子 hour of the
            // following day.
            double th = ts.TimeOfDay.TotalHours;
            DateTime sinoDay = ts.Date;
            if (th >= 23) sinoDay = sinoDay.AddDays(1);
            int hourBranch = China.HourBranch(th);
            var ld = China.Lunar(sinoDay, China.ChinaZone(sinoDay.Year));
            int mo = ld.Month;
            // In a leap month the first 15 days count as that month and later days as the next,
            // with 12 wrapping to 1.
            if (ld.Leap && ld.Day > 15) mo = mo % 12 + 1;
            // The hour branch is 0-based, while Build expects h in 1–12.
            var m = Build(ld.Year, mo, ld.Day, hourBranch + 1, p.Male, ld);

            DateTime target = p.TargetDate();
            // Non-empty text that still yields no date means the field was unreadable, which is
            // reported rather than silently replaced.
            if (p.Text(Field.Target.Key).Length > 0 && p.Date(Field.Target.Key) == null)
                throw new NeedInput("Не удалось прочесть дату в поле «На какую дату». Пишите ДД.ММ.ГГГГ или оставьте пустым — будет сегодня.");
            if (target < bm.Local.Date)
                throw new NeedInput("Дата в поле «На какую дату» раньше рождения. Укажите дату после рождения или оставьте поле пустым.");
            var tl = China.Lunar(target, China.ChinaZone(target.Year));
            // Chinese age counts 1 in the lunar birth year. The current decade is (age − bureau) /
            // 10, or −1 before the first decade starts. Example: bureau 4, age 25 gives k = 2, the
            // 24–33 decade.
            int age = tl.Year - m.Year + 1;
            int curK = age >= m.Bureau ? (age - m.Bureau) / 10 : -1;

            var r = new Reading();
            int ming = m.Ming;
            r.Tiles(new Tile("Лунная дата", m.Month + "-й мес., " + m.Day + "-й д.", "год " + China.GanZhi(China.Index(m.YStem, m.YBranch)) + ", час " + Br(hourBranch)),
                new Tile("Дворец Судьбы", "甲乙丙丁戊己庚辛壬癸"[m.StemOfBranch[ming]] + Br(ming), StarList(m.Main(ming), "пусто")),
                new Tile("Бюро", BureauPhase[m.BureauKey] + " " + m.Bureau, BureauHan[m.BureauKey]),
                new Tile("Предел на дату", curK < 0 ? "до " + m.Bureau + " лет" : (m.Bureau + 10 * curK) + "–" + (m.Bureau + 10 * curK + 9),
                    curK < 0 ? "первый предел ещё не начался" : PalShort[m.PalaceOfBranch[m.DecadeBranch(curK)]] + ", " + Br(m.DecadeBranch(curK))));

            string title = bm.Local.ToString("dd.MM.yyyy HH:mm") + (string.IsNullOrEmpty(bm.Place) ? "" : ", " + bm.Place);
            // The board is passed as a callback, so it is drawn only when the portrait is
            // requested; it captures the finished Map and labels.
            r.Portrait("Карта Цзы вэй", () => DrawBoard(m, title, curK, age));

            var calc = new System.Text.StringBuilder();
            calc.AppendLine("Шаг 1. Рождение: " + bm + " = " + bm.Utc.ToString("dd.MM.yyyy HH:mm") + " UT");
            calc.AppendLine("  истинное солнечное время " + ts.ToString("dd.MM.yyyy HH:mm") + " → час " + Br(hourBranch) + ", h = " + m.Hour + (th >= 23 ? "; час 子 — уже новые сутки, " + sinoDay.ToString("dd.MM.yyyy") : ""));
            // The zone offset is in hours, so it is divided by 24 before being added to the
            // new-moon Julian day.
            calc.AppendLine("  Лунный календарь: месяц начался новолунием " + Ephemeris.FromJD(ld.MonthStartJd + China.ChinaZone(sinoDay.Year) / 24.0).ToString("dd.MM.yyyy") + (ld.Leap ? " (вставной " + ld.Month + "-й месяц)" : "") + "; " + sinoDay.ToString("dd.MM.yyyy") + " — " + ld.Day + "-й день " + ld.Month + "-го месяца.");
            if (ld.Leap) calc.AppendLine("  Вставной месяц: " + (ld.Day <= 15 ? "первые 15 дней — считаются " + ld.Month + "-м месяцем" : "с 16-го дня — следующий, " + mo + "-й месяц"));
            calc.AppendLine("  Год " + m.Year + ": (" + m.Year + " − 4) mod 10 = " + m.YStem + " → " + "甲乙丙丁戊己庚辛壬癸"[m.YStem] + "; (" + m.Year + " − 4) mod 12 = " + m.YBranch + " → " + Br(m.YBranch) + ". Год " + "甲乙丙丁戊己庚辛壬癸"[m.YStem] + Br(m.YBranch) + ", ствол " + (m.YStem % 2 == 0 ? "ян" : "инь") + ".");
            calc.AppendLine("  m = " + m.Month + ", d = " + m.Day + ", h = " + m.Hour + ". " + (m.Male ? "Мужчина." : "Женщина."));
            calc.AppendLine("Шаг 2. Судьба = (2 + " + (m.Month - 1) + " − " + (m.Hour - 1) + ") mod 12 = " + m.Ming + " → " + Br(m.Ming) + ". Тело = (2 + " + (m.Month - 1) + " + " + (m.Hour - 1) + ") mod 12 = " + m.Shen + " → " + Br(m.Shen) + ".");
            calc.AppendLine("Шаг 3. Дворцы против хода от " + Br(m.Ming) + ": " + string.Join(", ", Enumerable.Range(0, 12).Select(i => Br(m.BranchOf(i)) + " " + PalShort[i])) + ".");
            // The stem at 寅 is the start value from Build, shown so the stem sequence in the text
            // can be checked by hand.
            int tigerStem = m.StemOfBranch[2];
            calc.AppendLine("Шаг 4. Год " + "甲乙丙丁戊己庚辛壬癸"[m.YStem] + " → у 寅 ствол " + "甲乙丙丁戊己庚辛壬癸"[tigerStem] + ": " + string.Join(" ", Enumerable.Range(0, 12).Select(i => Br(2 + i) + "甲乙丙丁戊己庚辛壬癸"[m.StemOfBranch[M12(2 + i)]])) + ". Дворец Судьбы — " + "甲乙丙丁戊己庚辛壬癸"[m.StemOfBranch[m.Ming]] + Br(m.Ming) + ".");
            // Repeats the bureau arithmetic from Build only for display; the result shown is still
            // the one stored in the Map.
            int play = m.StemOfBranch[m.Ming];
            int playStemN = play / 2 + 1;
            int playBranchN = m.Ming % 6 / 2 + 1;
            calc.AppendLine("Шаг 5. " + "甲乙丙丁戊己庚辛壬癸"[play] + " = " + playStemN + ", " + Br(m.Ming) + " = " + playBranchN + ", сумма " + (playStemN + playBranchN) + (playStemN + playBranchN > 5 ? " − 5 = " + (playStemN + playBranchN - 5) : "") + " → " + BureauPhase[m.BureauKey] + " (" + Nayin[China.Index(play, m.Ming) / 2] + "). Бюро " + m.Bureau + ".");
            // Same ziwei formula as Build, recomputed so the text can show x, q and the starting
            // branch.
            int B = m.Bureau, x = (B - m.Day % B) % B, q0 = (m.Day + x) / B, k0 = M12(2 + q0 - 1);
            if (x == 0)
                calc.AppendLine("Шаг 6. d = " + m.Day + ", B = " + B + ": " + m.Day + " делится на " + B + ", q = " + q0 + ". От 寅 " + q0 + " шаг(а): → " + Br(k0) + ". 紫微 в " + Br(m.Zw) + ".");
            else
                calc.AppendLine("Шаг 6. d = " + m.Day + ", B = " + B + ": не делится, x = " + x + ", (" + m.Day + " + " + x + ") / " + B + " = " + q0 + " = q.\n  От 寅 " + q0 + " шаг(а): → " + Br(k0) + ". x = " + x + (x % 2 == 1 ? " нечётное → назад" : " чётное → вперёд") + " на " + x + ": 紫微 в " + Br(m.Zw) + ".");
            calc.AppendLine("Шаг 7. 天府 = (4 − " + m.Zw + ") mod 12 = " + m.Tf + " → " + Br(m.Tf) + ".");
            calc.AppendLine("Шаг 8. " + string.Join(", ", Enumerable.Range(0, 6).Select(s => Han[s] + " " + Br(m.Pos[s]))) + ".");
            calc.AppendLine("Шаг 9. " + string.Join(", ", Enumerable.Range(6, 8).Select(s => Han[s] + " " + Br(m.Pos[s]))) + ".");
            calc.AppendLine("Шаг 10. 文昌 = (10 − " + (m.Hour - 1) + ") → " + Br(m.Pos[14]) + "; 文曲 = (4 + " + (m.Hour - 1) + ") → " + Br(m.Pos[15]) + "; 左辅 = (4 + " + (m.Month - 1) + ") → " + Br(m.Pos[16]) + "; 右弼 = (10 − " + (m.Month - 1) + ") → " + Br(m.Pos[17]) + ".");
            calc.AppendLine("Шаг 11. Ствол " + "甲乙丙丁戊己庚辛壬癸"[m.YStem] + ": " + string.Join(", ", Enumerable.Range(0, 4).Select(i2 => { int s = Hua[m.YStem, i2]; return Han[s] + " " + HuaShort[i2] + " (" + Br(m.Pos[s]) + ", " + PalShort[m.PalaceOfBranch[m.Pos[s]]] + ")"; })) + ".");
            var empties = new List<string>();
            // A palace with no main star borrows those of the branch opposite it, six steps away.
            for (int i = 0; i < 12; i++)
            {
                int bb = m.BranchOf(i);
                if (m.Main(bb).Count == 0) empties.Add(Br(bb) + " (" + PalShort[i] + ") — заимствует из " + Br(bb + 6) + " " + StarList(m.Main(M12(bb + 6)), "пусто"));
            }
            calc.AppendLine("Шаг 12. " + (empties.Count == 0 ? "Пустых дворцов нет." : "Пусты: " + string.Join(";\n  ", empties) + "."));
            calc.AppendLine("Шаг 13. " + (m.Male ? "Мужчина" : "Женщина") + ", ствол " + (m.YStem % 2 == 0 ? "ян" : "инь") + " → пределы " + (m.Forward ? "вперёд" : "назад") + ", первый с " + m.Bureau + " лет в " + Br(m.Ming) + ".");
            calc.AppendLine("На дату " + target.ToString("dd.MM.yyyy") + ": лунный год " + tl.Year + ", возраст по-китайски " + tl.Year + " − " + m.Year + " + 1 = " + age + (curK < 0 ? " — первый предел ещё впереди." : " → предел " + (m.Bureau + 10 * curK) + "–" + (m.Bureau + 10 * curK + 9) + " в " + Br(m.DecadeBranch(curK)) + "."));
            r.Calc("Расчёт", calc.ToString());

            // Keys of star pairs whose general description has been emitted, so the same pair read
            // in two palaces gets it once.
            var dated = new HashSet<int>();
            for (int pi = 0; pi < 12; pi++)
            {
                int br = m.BranchOf(pi);
                var main = m.Main(br);
                var aux = m.Aux(br);
                bool empty = main.Count == 0;
                // For an empty palace the borrowed stars are read, and the card titles carry a
                // note that they are read muted.
                var show = empty ? m.Main(M12(br + 6)) : main;
                string hd = PalHan[pi] + " " + PalRu[pi] + " — " + "甲乙丙丁戊己庚辛壬癸"[m.StemOfBranch[br]] + Br(br);
                string den = (empty ? "пусто, заимствует из " + Br(br + 6) + ": " + StarList(show, "—") : StarList(main, ""))
                    + (aux.Count > 0 ? "; " + StarList(aux, "") : "") + (br == m.Shen ? "; здесь Тело 身" : "");
                r.Head(hd, den);
                r.Card(book.Entry("Двенадцать дворцов", PalHan[pi], null), Tone.Gold, PalHan[pi] + " " + PalRu[pi] + " — значение дворца");
                if (empty) r.Card(SinoKit.Key(book, "Пустой дворец", PalEmpty[pi]), Tone.Rose, (string)null);
                string brm = empty ? " (заимствовано из " + Br(br + 6) + ", читается приглушённо)" : "";
                foreach (int s in show)
                {
                    string k = Han[s] + " ";
                    if (pi == 0)
                    {
                        r.Card(Han[s] + " " + Ru[s] + " — " + Role[s] + ": природа", SinoKit.Para(book, k, "Природа."), Tone.Azure);
                        r.Card(Han[s] + " " + Ru[s] + " в дворце Судьбы" + brm, SinoKit.Para(book, k, "В дворце Судьбы."), Tone.Gold);
                    }
                    else r.Card(book.Entry(k, PalIn[pi], null), Tone.Azure, Han[s] + " " + Ru[s] + " " + PalIn[pi] + brm);
                    // A borrowed star keeps its transformation, and the card marks the branch it
                    // was reflected from.
                    if (m.HuaOf[s] >= 0) HuaCard(r, book, m, s, pi, empty ? " (отражено из " + Br(br + 6) + ")" : "");
                }
                if (show.Count == 2)
                {
                    string pair = Han[show[0]] + " " + Han[show[1]];
                    // Indices are below 32 and Main returns them ascending, so the key is unique
                    // per pair.
                    int okey = show[0] * 32 + show[1];
                    // The general pair card is skipped for borrowed pairs, while the card for the
                    // pair in this palace is always shown.
                    if (!empty && dated.Add(okey)) r.Card(SinoKit.Key(book, "Пары главных звёзд", pair), Tone.Gold, (string)null);
                    var e24 = SinoKit.Find(book, "Двадцать четыре пары", pair + " —", PalHan[pi]);
                    r.Card(e24, Tone.Gold, "Пара " + pair + " в дворце " + PalShort[pi] + brm);
                }
                foreach (int s in aux)
                {
                    r.Card(SinoKit.Find(book, "Четыре вспомогательные звезды в двенадцати", Han[s], PalHan[pi]), Tone.Rose,
                        Han[s] + " " + Ru[s] + " в дворце " + PalShort[pi]);
                    if (m.HuaOf[s] >= 0) HuaCard(r, book, m, s, pi, "");
                }
                if (br == m.Shen) r.Card("Дворец Тела 身 — " + PalShort[pi] + (pi == 0 ? " (совпадает с Судьбой)" : ""), SinoKit.Para(book, "Двенадцать дворцов", "Помимо двенадцати"), Tone.Rose);
            }

            r.Head("Четыре превращения года " + "甲乙丙丁戊己庚辛壬癸"[m.YStem], "четыре руки судьбы: где жизнь даёт, усиливает, украшает и связывает");
            // The four cards follow the Hua row of the year stem, and only 忌 (column 3) is toned
            // rose.
            for (int k = 0; k < 4; k++)
            {
                int s = Hua[m.YStem, k];
                int pi = m.PalaceOfBranch[m.Pos[s]];
                r.Card(SinoKit.Key(book, "Четыре превращения", HuaHan[k]), k == 3 ? Tone.Rose : Tone.Gold, HuaHan[k] + " " + HuaRu[k] + " — на " + Han[s] + " " + Ru[s] + ", дворец " + PalShort[pi]);
                r.Card(SinoKit.Find(book, "Сорок сочетаний", "Год со стволом " + "甲乙丙丁戊己庚辛壬癸"[m.YStem], Han[s] + " " + HuaHan[k]), Tone.Azure, Han[s] + " " + Ru[s] + " + " + HuaHan[k] + " " + HuaRu[k]);
            }

            r.Head("Четыре вспомогательные звезды", "литературные — по часу, помощники — по месяцу");
            for (int s = 14; s < 18; s++)
                r.Card(SinoKit.Key(book, "Четыре вспомогательные звезды", Han[s]), Tone.Rose, Han[s] + " " + Ru[s] + " — " + Role[s] + " · в " + Br(m.Pos[s]) + ", " + PalShort[m.PalaceOfBranch[m.Pos[s]]]);

            r.Head("Большие пределы 大限", "по десять лет; " + (m.Forward ? "вперёд" : "назад") + " от дворца Судьбы, первый — с " + m.Bureau + " лет");
            // Before the first decade there is no current branch, so the card only states the age.
            if (curK >= 0)
            {
                int db = m.DecadeBranch(curK), dp = m.PalaceOfBranch[db];
                r.Card("Сейчас (" + age + " лет по-китайски): " + (m.Bureau + 10 * curK) + "–" + (m.Bureau + 10 * curK + 9) + ", " + Br(db) + " — " + PalShort[dp] + " (" + CellStars(m, db) + ")", book.Section("Как читать десятилетия"), Tone.Gold);
            }
            else r.Card("До первого предела (" + age + " лет по-китайски)", book.Section("Как читать десятилетия"), Tone.Gold);
            var dec = new List<string[]>();
            // Ten decades are listed; age a falls in lunar year Year + a − 1. Example: year 1990
            // and decade 4–13 give 1993–2002.
            for (int k = 0; k < 10; k++)
            {
                int from = m.Bureau + 10 * k, b = m.DecadeBranch(k), pal = m.PalaceOfBranch[b];
                dec.Add(new[] { from + "–" + (from + 9) + (k == curK ? " ◀" : ""), (m.Year + from - 1) + "–" + (m.Year + from + 8), Br(b), PalHan[pal] + " " + PalShort[pal], CellStars(m, b) });
            }
            r.Visual("Десятилетия", () => Vis.Table(new[] { "Возраст", "Годы", "Ветвь", "Дворец", "Звёзды" }, dec));

            var rows = new List<string[]>();
            for (int i = 0; i < 12; i++)
            {
                int br = m.BranchOf(i);
                var aux = new List<string>();
                // Transformations are gathered from every star in the branch, main or auxiliary,
                // but not from borrowed stars.
                for (int s = 0; s < 18; s++) if (m.Pos[s] == br && m.HuaOf[s] >= 0) aux.Add(Han[s] + " " + HuaShort[m.HuaOf[s]]);
                rows.Add(new[] { PalHan[i] + " " + PalShort[i] + (br == m.Shen ? " 身" : ""), "甲乙丙丁戊己庚辛壬癸"[m.StemOfBranch[br]] + Br(br), CellStars(m, br), StarList(m.Aux(br), "—"), aux.Count == 0 ? "—" : string.Join(" ", aux) });
            }
            r.Visual("Дворцы и звёзды", () => Vis.Table(new[] { "Дворец", "Место", "Главные звёзды", "Вспомогат.", "Превращения" }, rows));
            return r;
        }

        /// <summary>
        /// Looks up the reading text for a star's transformation in the given palace; the caller
        /// checks that the star has one.
        /// </summary>
        static void HuaCard(Reading r, Book book, Map m, int s, int pi, string mark)
        {
            int k = m.HuaOf[s];
            r.Card(SinoKit.Key(book, "Четыре превращения в двенадцати дворцах", HuaHan[k] + " в дворце " + PalHan[pi]), k == 3 ? Tone.Rose : Tone.Gold,
                Han[s] + " " + HuaHan[k] + " " + HuaRu[k] + " в дворце " + PalShort[pi] + mark);
        }

        static string StarList(List<int> stars, string none)
        {
            return stars.Count == 0 ? none : string.Join(" ", stars.Select(s => Han[s]));
        }

        static string CellStars(Map m, int br)
        {
            var main = m.Main(br);
            // For an empty branch this shows the opposite branch's stars after an arrow, the same
            // borrowing rule as the palace cards.
            return main.Count <= 0 ? "пусто → " + StarList(m.Main(M12(br + 6)), "—") : StarList(main, "");
        }

        static Color Gold { get { return Schemes.Gold; } }
        static Color Azure { get { return Schemes.Azure; } }
        static Color Rose { get { return Schemes.Rose; } }
        static Color Ink { get { return Schemes.Ink; } }
        static Color Dim { get { return Schemes.Dim; } }

        static FrameworkElement DrawBoard(Map m, string title, int curK, int age)
        {
            // Twelve 134×204 cells on a 4×4 grid with a 10-pixel margin fill the 556×836 canvas.
            const double W = 556, H = 836;
            var c = Schemes.New(W, H);

            SinoKit.Halo(c, W / 2, H / 2, W * .5, Gold, 28);

            int curBranch = curK >= 0 ? m.DecadeBranch(curK) : -1;
            for (int i = 0; i < 12; i++)
            {
                int col = Board[i, 1], row = Board[i, 0];
                double x = 10 + col * 134, y = 10 + row * 204;
                int p = m.PalaceOfBranch[i];
                bool ming = i == m.Ming;
                bool cur = i == curBranch;
                // The Destiny cell is drawn in gold and the current decade's cell with stronger
                // values than the rest; both get a thicker outline.
                SinoKit.Cell(c, x + 3, y + 3, 128, 198, ming ? Gold : Azure,
                    ming ? (byte)70 : cur ? (byte)48 : (byte)26, ming ? (byte)255 : cur ? (byte)208 : (byte)85, ming || cur ? 1.8 : 1,
                    ming, 8);
                SinoKit.Text(c, x + 11, y + 8, PalShort[p], 15, ming ? Gold : Ink, 0, true);
                SinoKit.Text(c, x + 11, y + 29, PalHan[p], 12, Dim);
                if (i == m.Shen) SinoKit.Text(c, x + 134 - 11, y + 7, "身", 18, Rose, 2, true);
                var main = m.Main(i);
                double ty = y + 50;
                if (main.Count == 0)
                {
                    SinoKit.Text(c, x + 11, ty + 2, "пусто", 14, Dim);
                    // For an empty palace the borrowed stars and their source branch are drawn in
                    // place of the main stars.
                    SinoKit.Text(c, x + 11, ty + 26, "← " + StarList(m.Main(M12(i + 6)), "—"), 17, Dim, 0, false, 176);
                    SinoKit.Text(c, x + 11, ty + 50, "из " + "子丑寅卯辰巳午未申酉戌亥"[M12(i + 6)], 12, Dim, 0, false, 176);
                }
                // Each main star takes 48 pixels of height; a transformation badge is placed near
                // the right edge of the cell.
                foreach (int s in main)
                {
                    SinoKit.Text(c, x + 11, ty - 3, Han[s], 23, Ink);
                    if (m.HuaOf[s] >= 0) HuaBadge(c, x + 134 - 36, ty + 2, m.HuaOf[s]);
                    SinoKit.Text(c, x + 12, ty + 27, Ru[s], 12, Dim);
                    ty += 48;
                }
                double ax = x + 11, ay = y + 204 - 58;
                // Auxiliary stars share one line near the bottom; ax advances by the text width,
                // by 24 more when a badge follows, and by 8 for the gap.
                foreach (int s in m.Aux(i))
                {
                    SinoKit.Text(c, ax, ay, Han[s], 16, Gold);
                    ax += SinoKit.Width(Han[s], 16, false) + 2;
                    if (m.HuaOf[s] >= 0) { HuaBadge(c, ax, ay + 1, m.HuaOf[s]); ax += 24; }
                    ax += 8;
                }
                SinoKit.Text(c, x + 11, y + 204 - 31, "甲乙丙丁戊己庚辛壬癸"[m.StemOfBranch[i]].ToString() + "子丑寅卯辰巳午未申酉戌亥"[i], 15, ming ? Gold : Dim, 0, true);
                // Decade index of this branch counted from Destiny in the chart's direction, so
                // all twelve cells get an age range, beyond the ten in the table.
                int step = m.Forward ? M12(i - m.Ming) : M12(m.Ming - i);
                SinoKit.Text(c, x + 134 - 11, y + 204 - 29, (m.Bureau + 10 * step) + "–" + (m.Bureau + 10 * step + 9), 13, cur ? Azure : Dim, 2, cur);
            }

            // The summary panel fills the free centre 2×2 of the grid, one cell in from each edge.
            double x0 = 144, y0 = 214, w = 268, h = 392;
            SinoKit.Cell(c, x0 + 8, y0 + 8, w - 16, h, Gold, 16, 64, 1, false, 14);
            double cx = x0 + w / 2;
            SinoKit.Text(c, cx, y0 + 28, "紫微斗数", 30, Gold, 1, true);
            SinoKit.Text(c, cx, y0 + 76, title, 13, Ink, 1, false, 208);
            SinoKit.Text(c, cx, y0 + 104, "год " + "甲乙丙丁戊己庚辛壬癸"[m.YStem] + "子丑寅卯辰巳午未申酉戌亥"[m.YBranch] + " · " + m.Month + "-й месяц", 14, Ink, 1);
            // Hour is 1–12, so Hour − 1 indexes the branch string directly.
            SinoKit.Text(c, cx, y0 + 126, m.Day + "-й день · час " + "子丑寅卯辰巳午未申酉戌亥"[m.Hour - 1] + " (h = " + m.Hour + ")", 14, Ink, 1);
            SinoKit.Text(c, cx, y0 + 150, (m.Male ? "мужчина" : "женщина") + ", ствол " + (m.YStem % 2 == 0 ? "ян" : "инь"), 13, Dim, 1);
            SinoKit.Text(c, cx, y0 + 186, "Бюро " + BureauPhase[m.BureauKey] + " " + m.Bureau, 17, Gold, 1, true);
            SinoKit.Text(c, cx, y0 + 210, BureauHan[m.BureauKey], 14, Gold, 1, false, 192);
            SinoKit.Text(c, cx, y0 + 240, "命 в " + "子丑寅卯辰巳午未申酉戌亥"[m.Ming] + " · 身 в " + "子丑寅卯辰巳午未申酉戌亥"[m.Shen], 16, Rose, 1);
            SinoKit.Text(c, cx, y0 + 270, "пределы " + (m.Forward ? "вперёд" : "назад") + " с " + m.Bureau + " лет", 13, Dim, 1);
            SinoKit.Text(c, cx, y0 + 292, curK < 0 ? "сейчас " + age + " лет: до первого предела" : "сейчас " + age + " лет: " + (m.Bureau + 10 * curK) + "–" + (m.Bureau + 10 * curK + 9) + " в " + "子丑寅卯辰巳午未申酉戌亥"[curBranch], 13, Azure, 1, true);

            // A legend of the year's four transformations: each badge, 62 pixels apart, is
            // followed by the star it falls on.
            for (int k = 0; k < 4; k++)
            {
                double hx = cx - 122 + k * 62, hy = y0 + 322;
                HuaBadge(c, hx, hy, k);
                SinoKit.Text(c, hx + 25, hy - 1, Han[Hua[m.YStem, k]], 14, Ink);
            }
            SinoKit.Text(c, cx, y0 + 354, "禄 Богатство · 权 Власть", 12, Dim, 1);
            SinoKit.Text(c, cx, y0 + 372, "科 Слава · 忌 Помеха", 12, Dim, 1);

            return c;
        }

        static void HuaBadge(Canvas c, double x, double y, int k)
        {
            // 忌 is rose, 禄 gold, and 权 and 科 azure, matching the card tones used in Compute.
            var clr = k == 3 ? Rose : k == 0 ? Gold : Azure;
            SinoKit.Cell(c, x, y, 21, 21, clr, 64, 224, 1.1, false, 4);
            SinoKit.Text(c, x + 10.5, y + 1, HuaShort[k], 13, clr, 1, true);
        }
    }
}
