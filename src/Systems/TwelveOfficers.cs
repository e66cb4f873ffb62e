/*
 * Computes the twelve day officers and twelve road spirits for a birth date and for a chosen
 * target date, and lays them out as a reading. Day turns a civil date and a time zone into a
 * DayInfo, using a Julian day number and the Sun's true longitude. Compute calls Day for the birth
 * day, for the target day and for fifteen days from the target. It adds hour spirits from true
 * solar time and the clash with the birth-year branch, then feeds tiles, a calculation trail, book
 * cards and tables into a Reading. Group pulls grouped book texts by scanning headings, and Circle
 * draws the month wheel on a canvas. The glyph and name tables are parallel arrays indexed by
 * officer, spirit or branch number 0–11.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using Astrograph.Controls; using Astrograph.Core; using Ch = Astrograph.Core.China;
namespace Astrograph.Systems
{
    public sealed class TwelveOfficers : NumSystem
    {
        /// <summary>
        /// Marker choice meaning no filter. Compute compares the deed text against it to decide
        /// between listing every deed and filtering to one.
        /// </summary>
        const string AllDeeds = "все дела";
        static readonly string[] Deeds = { "Свадьба", "Сватовство", "Путь", "Переезд", "Стройка", "Починка дома", "Похороны", "Лечение",
            "Иглы и операции", "Договор", "Открытие лавки", "Торговля", "Взыскание долгов", "Суд", "Посев", "Охота и рыбалка",
            "Молитва и обряд", "Учёба", "Пошив одежды", "Стрижка" };
        /// <summary>
        /// The choice list starts with the marker, followed by the twenty deeds, and the marker is
        /// also the default. Compute reads the choice back through Deed.Key.
        /// </summary>
        static readonly Field Deed = Field.Choice("to.deed", "Дело",
            new[] { AllDeeds }.Concat(Deeds).ToArray(), AllDeeds, "для какого дела подбирать день; «все дела» — двадцать родов дел на дату");

        public override int BookNo { get { return 27; } }
        public override string Name { get { return "Управители дня"; } }
        public override string Icon { get { return "\uE787"; } }
        /// <summary>
        /// Birth fields come first, then the target date, the target time and the deed choice.
        /// </summary>
        public override Field[] Fields { get { return Field.Birth.Concat(new[] { Field.Target, Field.TargetTime, Deed }).ToArray(); } }

        // Двенадцать управителей 建除满平定执破危成收开闭.
        static readonly string[] Off = { "建", "除", "满", "平", "定", "执", "破", "危", "成", "收", "开", "闭" };
        static readonly string[] OffRead = { "Цзянь", "Чу", "Мань", "Пин", "Дин", "Чжи", "По", "Вэй", "Чэн", "Шоу", "Кай", "Би" };
        /// <summary>
        /// Index i in Off, OffName, OffRank and OffGen refers to the same officer. Index 0 is the
        /// officer of the day whose branch equals the month branch.
        /// </summary>
        static readonly string[] OffName = { "Установление", "Устранение", "Полнота", "Ровность", "Утверждение", "Хватка",
            "Разлом", "Опасность", "Свершение", "Сбор", "Открытие", "Закрытие" };

        // Двенадцать духов дороги; жёлтая дорога и «чёрные дни» 黑道.
        static readonly string[] Spirit = { "青龙", "明堂", "天刑", "朱雀", "金匮", "天德", "白虎", "玉堂", "天牢", "玄武", "司命", "勾陈" };
        static readonly string[] SpiritRead = { "Цин-лун", "Мин-тан", "Тянь-син", "Чжу-цюэ", "Цзинь-гуй", "Тянь-дэ", "Бай-ху", "Юй-тан", "Тянь-лао", "Сюань-у", "Сы-мин", "Гоу-чэнь" };
        static readonly string[] SpiritName = { "Лазурный Дракон", "Светлый Зал", "Небесная Казнь", "Красная Птица", "Золотой Ларец", "Небесная Добродетель",
            "Белый Тигр", "Нефритовый Зал", "Небесная Темница", "Тёмный Воин", "Владыка Судеб", "Крюк" };
        /// <summary>
        /// Marks which spirits lie on the yellow road, indexed by the spirit number from Day. Card
        /// tones, the road label and the per-day deed verdict all read this table.
        /// </summary>
        static readonly bool[] SpiritYellow = { true, true, false, false, true, true, false, true, false, false, true, false };

        /// <summary>
        /// Rank label for each officer, shown in cards and tables. The gold or rose verdict on
        /// per-day deed cards does not use it.
        /// </summary>
        static readonly string[] OffRank = { "чёрный", "жёлтый", "чёрный", "чёрный", "жёлтый", "жёлтый", "худой", "жёлтый", "благой на всё", "чёрный", "благой на всё", "худой" };
        static readonly string[] OffGen = { "Установления", "Устранения", "Полноты", "Ровности", "Утверждения", "Хватки", "Разлома", "Опасности", "Свершения", "Сбора", "Открытия", "Закрытия" };
        static readonly string[] OffGist = { "глава круга, начало", "очищение, удаление", "изобилие", "выравнивание", "закрепление", "удержание", "столкновение с месяцем", "край, риск", "завершение", "жатва", "открытые двери", "запирание" };
        /// <summary>
        /// Indexed by month branch, not by officer. Entry i is the term that opens the month of
        /// branch i, so index 2 (寅) holds the start of spring. AppendDay also reads the next index
        /// to name the closing term.
        /// </summary>
        static readonly string[] JieGlyph = { "大雪", "小寒", "立春", "惊蛰", "清明", "立夏", "芒种", "小暑", "立秋", "白露", "寒露", "立冬" };
        static readonly string[] JieName = { "Большой снег", "Малый холод", "Начало весны", "Пробуждение насекомых", "Ясный свет", "Начало лета",
            "Колошение хлебов", "Малая жара", "Начало осени", "Белые росы", "Холодные росы", "Начало зимы" };
        /// <summary>
        /// Indexed by DayOfWeek, which counts Sunday as 0.
        /// </summary>
        static readonly string[] WeekdayShort = { "вс", "пн", "вт", "ср", "чт", "пт", "сб" };

        static int Mod(int a, int n) { return Ch.Mod(a, n); }
        /// <summary>
        /// Mod wraps negative or large branch numbers into 0–11, so −1 gives 亥.
        /// </summary>
        static string Br(int b) { return "子丑寅卯辰巳午未申酉戌亥"[Mod(b, 12)].ToString(); }

        /// <summary>
        /// Result holder filled by Day. TermJd and NextTermJd are the UT Julian days of the solar
        /// terms that open and close the day's month.
        /// </summary>
        sealed class DayInfo { public DateTime Date; public int Jdn, DayIndex, DayBranch, MonthBranch, Officer, Dragon, Spirit; public bool TermDay; public double TermJd, NextTermJd; }

        /// <summary>
        /// Uses only the calendar date of its argument. zone is the offset in hours; it is
        /// subtracted so that the local day's end is placed in UT.
        /// </summary>
        static DayInfo Day(DateTime date, double zone)
        {
            var d = new DayInfo();
            d.Date = date.Date;
            // The Julian date at noon of the date, floored, gives the integer day number behind
            // the sexagenary day. Time of day and zone play no part in it.
            d.Jdn = (int)Math.Floor(Ephemeris.JD(date.Year, date.Month, date.Day, 12));
            d.DayIndex = Ch.DayIndex(d.Jdn);
            d.DayBranch = d.DayIndex % 12;
            // Hour 24 of the date minus the zone is the UT moment of the local midnight that ends
            // this day, despite the variable name. The month is read there, so a day on which a
            // solar term falls already counts in the new month.
            double localStart = Ephemeris.JD(date.Year, date.Month, date.Day, 24) - zone / 24.0;
            d.MonthBranch = MonthBranchAt(localStart);
            // The same test one day earlier, at the start of the local day, gives a different
            // branch exactly when a term falls inside this day.
            d.TermDay = MonthBranchAt(localStart - 1) != d.MonthBranch;
            // Срок месяца: долгота Солнца 315° + 30° × (месяц − 寅).
            double term = Ephemeris.Norm(315.0 + 30.0 * Mod(d.MonthBranch - 2, 12));
            // Example: month 寅 (2) gives 315° and month 卯 (3) gives 345°. The search starts 34
            // days back, longer than any solar month, so it begins before the term that opened the
            // current month.
            d.TermJd = Ephemeris.SunReaches(term, localStart - 34);
            // The closing term is 30° further on and is searched from the end of the day onward.
            d.NextTermJd = Ephemeris.SunReaches(Ephemeris.Norm(term + 30.0), localStart);
            // Officer 0 (建) falls on the day whose branch equals the month branch. For example,
            // month 寅 (2) and day 辰 (4) give 2, which is 满.
            d.Officer = Mod(d.DayBranch - d.MonthBranch, 12);
            // Лазурный Дракон месяца — ветвь (2 × месяц − 4) mod 12.
            d.Dragon = Mod(2 * d.MonthBranch - 4, 12);
            // Spirit 0 (青龙) falls on the dragon's branch. For example, month 卯 (3) puts the dragon
            // on 寅 (2), so a 午 (6) day gets spirit 4, 金匮, a yellow-road day.
            d.Spirit = Mod(d.DayBranch - d.Dragon, 12);
            return d;
        }

        // Ветвь месяца по истинной долготе Солнца.
        static int MonthBranchAt(double jdUT) { return ((int)(Ephemeris.Norm(Ephemeris.Sun(jdUT) - 315.0) / 30.0) + 2) % 12; }

        static string OffFull(int i) { return Off[i] + " " + OffName[i]; }
        static string SpiritFull(int j) { return Spirit[j] + " " + SpiritName[j]; }
        static string Road(int j) { return SpiritYellow[j] ? "жёлтая дорога" : "чёрная дорога"; }
        static string Utc(double jd) { return Ephemeris.FromJD(jd).ToString("dd.MM.yyyy HH:mm") + " UT"; }

        /// <summary>
        /// Builds the reading in this order: tiles, birth wheel, calculation trail, birth cards,
        /// target cards, deed cards, hour table, fifteen-day calendar and target wheel.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            var b = p.NeedBirth();
            var t = p.TargetMoment();
            string deed = p.Text(Deed.Key);
            // An empty or unknown deed falls back to the marker, so the later filters only ever
            // see one of the twenty names or the marker.
            if (deed.Length == 0 || !Deeds.Contains(deed)) { deed = AllDeeds; }
            var book = Book;

            // День рождения — с полночи до полночи по местному времени рождения; духи суточные.
            DayInfo birth = Day(b.Local.Date, b.Zone);
            // The birth officer and spirit come from the civil local date, while the hour branch
            // comes from true solar time.
            DateTime tb = b.TrueSolar;
            int hb = Ch.HourBranch(tb.TimeOfDay.TotalHours);
            // The hour dragon uses the same formula as the month dragon, but with the day branch
            // in place of the month. For example, a 子 day (0) gives (0 − 4) mod 12 = 8, putting 青龙
            // on the 申 hour.
            int hourDragon = Mod(2 * birth.DayBranch - 4, 12);
            int hourSpirit = Mod(hb - hourDragon, 12);

            // Ветвь, противоположная ветви года рождения, сталкивается с ним (冲).
            int yi = Ch.YearIndex(Ch.PillarYear(b.JdUT));
            int yb = yi % 12;
            // The clashing branch is six steps away, so a 子 year (0) clashes with 午 days (6).
            int por = (yb + 6) % 12;

            // The target day uses the target's own zone, and the fifteen-day calendar below reuses
            // that zone.
            DayInfo td = Day(t.Local.Date, t.Zone);
            DateTime tt = t.TrueSolar;
            int ht = Ch.HourBranch(tt.TimeOfDay.TotalHours);
            int thourDragon = Mod(2 * td.DayBranch - 4, 12);
            int thourSpirit = Mod(ht - thourDragon, 12);

            var r = new Reading();
            // Four summary tiles: the birth officer, the birth day spirit, the birth hour spirit,
            // and the target day's officer with its spirit.
            r.Tiles(
                new Tile("Управитель рождения", Off[birth.Officer] + " " + OffName[birth.Officer],
                    "день " + Ch.GanZhi(birth.DayIndex) + ", месяц " + Br(birth.MonthBranch)),
                new Tile("Дух дороги", Spirit[birth.Spirit], SpiritName[birth.Spirit] + ", " + Road(birth.Spirit)),
                new Tile("Дух часа рождения", Spirit[hourSpirit], SpiritName[hourSpirit] + ", час " + Br(hb)),
                new Tile("На " + td.Date.ToString("dd.MM.yyyy"), Off[td.Officer] + " · " + Spirit[td.Spirit], OffName[td.Officer] + ", " + SpiritName[td.Spirit])
            );
            // Circle highlights the birth day inside its month and shows the birth hour spirit in
            // the centre.
            r.Portrait("Круг месяца рождения " + Br(birth.MonthBranch), () => Circle(birth, hourSpirit, "день рождения"));
            r.Note("Круг: снаружи — ветви дней (юг наверху), в середине — управители месяца, внутри — духи дороги; золото — жёлтая дорога, розовый — чёрная. Выделен день.");

            // Calculation trail: AppendDay writes the day steps, then the hour and year-clash
            // steps follow with the actual numbers.
            var c = new StringBuilder();
            c.AppendLine("Рождение: " + b);
            AppendDay(c, birth, b.Zone, "ветвь дня");
            c.AppendLine("  Истинное солнечное время " + tb.ToString("HH:mm") + " → час " + Br(hb) + " = " + hb + ".");
            c.AppendLine("  Дракон часов в день " + Br(birth.DayBranch) + ": (2 × " + birth.DayBranch + " − 4) mod 12 = " + hourDragon + " → " + Br(hourDragon) + ".");
            c.AppendLine("  Дух часа: (" + hb + " − " + hourDragon + ") mod 12 = " + hourSpirit + " → " + SpiritFull(hourSpirit) + ", " + Road(hourSpirit) + ".");
            c.AppendLine("  Год рождения " + Ch.GanZhi(yi) + " (" + Ch.Animals[yi % 12] + "): с ним сталкиваются дни " + Br(por) + ".");
            c.AppendLine();
            c.AppendLine("На дату: " + t);
            AppendDay(c, td, t.Zone, "ветвь дня");
            c.AppendLine("  Истинное солнечное время " + tt.ToString("HH:mm") + " → час " + Br(ht) + "; дух часа: (" + ht + " − " + thourDragon + ") mod 12 = " + thourSpirit + " → " + SpiritFull(thourSpirit) + ".");
            // This line appears only when the target day's branch is opposite the birth-year
            // branch.
            if (td.DayBranch == por) { c.AppendLine("  Ветвь дня " + Br(td.DayBranch) + " сталкивается с годом рождения " + Br(yb) + " (冲) — день не для него."); }
            r.Calc("Расчёт", c.ToString().TrimEnd());

            // День рождения — управитель и дух, его же разбор.
            r.Head("День рождения: " + OffName[birth.Officer] + " и " + SpiritName[birth.Spirit],
                birth.Date.ToString("dd.MM.yyyy") + ", день " + Ch.GanZhi(birth.DayIndex) + ", месяц " + Br(birth.MonthBranch) + " · дух часа — " + SpiritName[hourSpirit]);
            // Birth cards look up book entries by officer glyph and spirit glyph. Tones follow the
            // spirit's road: gold for yellow, rose for black.
            r.Card(book.Entry("Управитель как день рождения", Off[birth.Officer], null), Tone.Gold, "Рождённый в день " + OffFull(birth.Officer));
            r.Card(book.Entry("Двенадцать управителей", Off[birth.Officer], null), Tone.Azure, OffFull(birth.Officer) + " — разряд «" + OffRank[birth.Officer] + "»");
            r.Card(book.Entry("Двенадцать духов дороги", Spirit[birth.Spirit], null), SpiritYellow[birth.Spirit] ? Tone.Gold : Tone.Rose,
                "Дух дня — " + SpiritFull(birth.Spirit) + ", " + Road(birth.Spirit));
            // Combination returns null when the book has no entry for this spirit and officer
            // pair.
            r.Card(Combination(book, birth.Spirit, birth.Officer), SpiritYellow[birth.Spirit] ? Tone.Gold : Tone.Rose, SpiritName[birth.Spirit] + " в день " + OffGen[birth.Officer] + " · месяц " + Br(birth.MonthBranch));
            r.Card(book.Entry("Двенадцать духов дороги", Spirit[hourSpirit], null), SpiritYellow[hourSpirit] ? Tone.Gold : Tone.Rose,
                "Дух часа " + Br(hb) + " — " + SpiritFull(hourSpirit) + ", " + Road(hourSpirit));

            // На запрошенную дату — разряд и отметки.
            r.Head("День на дату: " + td.Date.ToString("dd.MM.yyyy") + " — " + OffName[td.Officer] + " и " + SpiritName[td.Spirit],
                "день " + Ch.GanZhi(td.DayIndex) + ", месяц " + Br(td.MonthBranch) + " · разряд «" + OffRank[td.Officer] + "», " + Road(td.Spirit) + (td.DayBranch == por ? " · сталкивается с годом рождения" : ""));
            // Example: yesterday, day 卯 (3) in month 寅 (2) gave officer 1; today, day 辰 (4) in
            // month 卯 (3) gives officer 1 again. The dragon moves two branches while the day moves
            // one, so the spirit goes from 3 to 2 instead of to 4.
            if (td.TermDay) { r.Note("В этот день наступает срок " + JieGlyph[td.MonthBranch] + " «" + JieName[td.MonthBranch] + "»: управитель повторяет вчерашнего, а дух дороги сдвигается на две ветви."); }
            if (td.DayBranch == por) { r.Note("Ветвь дня " + Br(td.DayBranch) + " сталкивается с ветвью года рождения " + Br(yb) + ": как бы ни был хорош день для других, для этого человека он не годится."); }

            r.Card(book.Entry("Двенадцать управителей", Off[td.Officer], null), Tone.Azure, OffFull(td.Officer) + " — разряд «" + OffRank[td.Officer] + "»");
            r.Card(book.Entry("Двенадцать духов дороги", Spirit[td.Spirit], null), SpiritYellow[td.Spirit] ? Tone.Gold : Tone.Rose,
                "Дух дня — " + SpiritFull(td.Spirit) + ", " + Road(td.Spirit));
            r.Card(Combination(book, td.Spirit, td.Officer), SpiritYellow[td.Spirit] ? Tone.Gold : Tone.Rose, SpiritName[td.Spirit] + " в день " + OffGen[td.Officer] + " · месяц " + Br(td.MonthBranch));
            r.Card(book.Entry("Двенадцать духов дороги", Spirit[thourSpirit], null), SpiritYellow[thourSpirit] ? Tone.Gold : Tone.Rose,
                "Дух часа " + Br(ht) + " (" + tt.ToString("HH:mm") + " по солнцу) — " + SpiritFull(thourSpirit) + ", " + Road(thourSpirit));

            // Дела этого управителя по своду, с отбором по выбранному делу.
            List<BookEntry> dl = Group(book, "Двенадцать управителей и двадцать дел", Off[td.Officer]);
            // Deed entries for the target officer come from the officers-and-deeds section of the
            // book.
            r.Head("Дела дня " + Off[td.Officer] + " " + OffName[td.Officer],
                deed == AllDeeds ? "двадцать родов дел по своду" : "выбранное дело: " + deed);
            foreach (BookEntry e in dl)
            {
                // With the marker every entry passes. Otherwise Book.Starts keeps only the entries
                // whose key begins with the chosen deed name.
                if (deed == AllDeeds || Book.Starts(e.Key, deed))
                {
                    r.Card(e, Tone.Azure, e.Key + " — в день " + OffGen[td.Officer] + " " + Off[td.Officer]);
                }
            }

            // Часы дня: дракон часов — (2 × ветвь дня − 4) mod 12; час 子 начинается в 23:00.
            var hours = new List<string[]>();
            // Twelve double hours, each given its spirit from the target day's hour dragon.
            for (int hour = 0; hour < 12; hour++)
            {
                int sp = Mod(hour - thourDragon, 12);
                // Each branch hour starts one hour before its even clock hour: 子 (0) gives −1 mod
                // 24 = 23, so 23:00–01:00, and 午 (6) runs 11:00–13:00. The % 24 wraps the end time
                // past midnight.
                int start = Mod(hour * 2 - 1, 24);
                // The marker goes on the hour branch of the target's true solar time.
                hours.Add(new[] { Br(hour) + " " + Ch.BranchRu[hour], start.ToString("00") + ":00–" + ((start + 2) % 24).ToString("00") + ":00", SpiritFull(sp), SpiritYellow[sp] ? "жёлтая, благой" : "чёрная", hour == ht ? "◀ сейчас" : "" });
            }
            r.Visual("Часы дня " + td.Date.ToString("dd.MM.yyyy") + " (по истинному солнечному времени)", () => Fit(Vis.Table(
                new[] { "Час", "Время", "Дух", "Дорога", "" },
                hours)));

            // Ближайшие дни: разряд, дух и сталкивание с годом рождения, дело — там, где выбрано.
            var rows = new List<DayInfo>();
            // Each of the fifteen days is computed afresh by Day, so a month change or term day
            // inside the span is caught.
            for (int k = 0; k < 15; k++) { rows.Add(Day(td.Date.AddDays(k), t.Zone)); }
            var cal = new List<string[]>();
            foreach (DayInfo d in rows)
            {
                string mark = d.DayBranch == por ? "冲 с годом рождения" : "";
                // When a clash and a term day fall on the same date, both marks are joined with a
                // semicolon.
                if (d.TermDay) { mark = (mark.Length > 0 ? mark + "; " : "") + "срок " + JieGlyph[d.MonthBranch]; }
                cal.Add(new[] { d.Date.ToString("dd.MM") + " " + WeekdayShort[(int)d.Date.DayOfWeek], Ch.GanZhi(d.DayIndex), OffFull(d.Officer) + " · " + OffRank[d.Officer], SpiritFull(d.Spirit) + " · " + (SpiritYellow[d.Spirit] ? "жёлт." : "чёрн."), mark });
            }
            r.Head("Ближайшие дни", "с " + td.Date.ToString("dd.MM.yyyy") + " — " + 15 + " дней: управитель, дух дороги, столкновение с годом рождения");
            r.Visual("Календарь на " + 15 + " дней", () => Fit(Vis.Table(new[] { "Дата", "День", "Управитель", "Дух", "Отметка" }, cal)));
            // Per-day deed cards appear only when a single deed is chosen. Each day scans the book
            // again for that day's officer.
            if (deed != AllDeeds)
            {
                foreach (DayInfo d in rows)
                {
                    // e is null when no entry key for that officer starts with the deed.
                    BookEntry e = Group(book, "Двенадцать управителей и двадцать дел", Off[d.Officer]).FirstOrDefault(x => Book.Starts(x.Key, deed));
                    // A day is gold only when its spirit is on the yellow road and its branch does
                    // not clash with the birth year.
                    bool good = SpiritYellow[d.Spirit] && d.DayBranch != por;
                    r.Card(e, good ? Tone.Gold : Tone.Rose, d.Date.ToString("dd.MM.yyyy") + " — " + deed + ": " + OffFull(d.Officer) + " · " + SpiritName[d.Spirit] + (d.DayBranch == por ? " · 冲" : ""));
                }
            }

            // The same wheel as for birth, drawn for the target day, with the target hour spirit
            // in the centre.
            r.Visual("Круг месяца " + Br(td.MonthBranch) + " на дату", () => Circle(td, thourSpirit, "на дату"));
            return r;
        }

        /// <summary>
        /// Writes Day's steps into the trail with the values already stored in the DayInfo. The
        /// formula wording is fixed text, and word labels the day branch.
        /// </summary>
        static void AppendDay(StringBuilder c, DayInfo d, double zone, string word)
        {
            c.AppendLine("  JDN " + d.Jdn + "; (" + d.Jdn + " + 49) mod 60 = " + d.DayIndex + " → день " + Ch.GanZhi(d.DayIndex) + ", " + word + " " + Br(d.DayBranch) + " = " + d.DayBranch + ".");
            // Branch of the following month, used to name the closing term; 亥 (11) wraps to 子 (0).
            int next = (d.MonthBranch + 1) % 12;
            c.AppendLine("  " + JieGlyph[d.MonthBranch] + ": " + Utc(d.TermJd) + ", " + JieGlyph[next] + ": " + Utc(d.NextTermJd)
                + " → месяц " + Br(d.MonthBranch) + " = " + d.MonthBranch + "." + (d.TermDay ? " (день срока)" : ""));
            c.AppendLine("  Управитель: (" + d.DayBranch + " − " + d.MonthBranch + ") mod 12 = " + d.Officer + " → " + OffFull(d.Officer) + ".");
            c.AppendLine("  Лазурный Дракон месяца: (2 × " + d.MonthBranch + " − 4) mod 12 = " + d.Dragon + " → " + Br(d.Dragon) + ".");
            c.AppendLine("  Дух дня: (" + d.DayBranch + " − " + d.Dragon + ") mod 12 = " + d.Spirit + " → " + SpiritFull(d.Spirit) + ", " + Road(d.Spirit) + ".");
        }

        /// <summary>
        /// Searches the spirits-by-officers section under the spirit's glyph and returns the first
        /// entry whose key starts with the officer's glyph, or null.
        /// </summary>
        static BookEntry Combination(Book b, int spirit, int officer)
        {
            return Group(b, "Двенадцать духов и двенадцать управителей", Spirit[spirit]).FirstOrDefault(e => Book.Starts(e.Key, Off[officer]));
        }

        /// <summary>
        /// Scans the book's blocks once as a small state machine. An H3 whose text starts with h3
        /// (case-insensitive) opens the section. A Para, Lead or Box starting with group opens the
        /// group. Each Term followed by a Def becomes one entry. Only the first matching group is
        /// collected.
        /// </summary>
        static List<BookEntry> Group(Book b, string h3, string group)
        {
            var list = new List<BookEntry>();
            bool inH3 = false, inGroup = false;
            string term = null;
            foreach (BookBlock x in b.Blocks)
            {
                if (x.Kind == BlockKind.H1 || x.Kind == BlockKind.H3)
                {
                    // Once the group has started, any H1 or H3 ends the scan.
                    if (inGroup) { break; }
                    inH3 = x.Kind == BlockKind.H3 && x.Text.StartsWith(h3, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inH3) { continue; }
                if (x.Kind == BlockKind.Para || x.Kind == BlockKind.Lead || x.Kind == BlockKind.Box)
                {
                    // A second group heading inside the section means the group is over.
                    if (inGroup) { break; }
                    inGroup = Book.Starts(x.Text, group);
                    continue;
                }
                if (!inGroup) { continue; }
                // A Def with no pending Term is skipped. A Term followed by another Term before
                // any Def is dropped.
                if (x.Kind == BlockKind.Term) { term = x.Text; }
                else if (x.Kind == BlockKind.Def && term != null) { list.Add(new BookEntry { H3 = h3, Group = group, Key = term, Text = x.Text }); term = null; }
            }
            // The list is empty when the section or the group is absent.
            return list;
        }

        /// <summary>
        /// Wraps a table so that it never shrinks below 580 units wide.
        /// </summary>
        static FrameworkElement Fit(FrameworkElement e) { return new Border { MinWidth = 580, Child = e }; }

        // --- круг рисуется вручную: 子 внизу, 午 наверху, ветви идут по часовой стрелке ---

        static Color Gold { get { return Schemes.Gold; } }
        static Color Azure { get { return Schemes.Azure; } }
        static Color Rose { get { return Schemes.Rose; } }
        static Color Ink { get { return Schemes.Ink; } }
        static Color Dim { get { return Schemes.Dim; } }

        // Цвет управителя: 成 и 开 — золото, 破 и 闭 — розовый, 除 定 执 危 — светлое золото, прочие — лазурь.
        static Color OffTone(int i)
        {
            if (i == 8 || i == 10) { return Gold; }
            if (i == 6 || i == 11) { return Rose; }
            if (i == 1 || i == 4 || i == 5 || i == 7) { return Color.FromRgb(232, 213, 138); }
            return Azure;
        }

        /// <summary>
        /// Draws on a 620 × 632 canvas around the centre (310, 316). It adds three rings of twelve
        /// 30° sectors, a glowing window over the day branch, boundary circles, a month tick and a
        /// central disk with the day summary. The ring values use Day's formulas, so the
        /// highlighted branch shows d.Officer and d.Spirit.
        /// </summary>
        static FrameworkElement Circle(DayInfo d, int hourSpirit, string caption)
        {
            var c = Schemes.New(620, 632.0);
            Halo(c, 310, 316, 308, Azure);

            // Окно дня — сектор ветви дня, по 15° в обе стороны от её луча.
            double w0 = Angle(d.DayBranch) - 15, w1 = Angle(d.DayBranch) + 15;
            // The window spans all three rings, from radius 112 to 292, and is drawn before the
            // ring sectors so they overlay it.
            Sector(c, 310, 316, 112, 292, w0, w1, Color.FromArgb(56, Gold.R, Gold.G, Gold.B), Color.FromArgb(224, Gold.R, Gold.G, Gold.B), 1.8, true);
            for (int b = 0; b < 12; b++)
            {
                double a = Angle(b);
                // Officer and spirit of each branch in this month. For example, in month 寅 the
                // branch 寅 shows 建 and the branch 子 shows 青龙.
                int off = Mod(b - d.MonthBranch, 12);
                int sp = Mod(b - d.Dragon, 12);
                bool focus = b == d.DayBranch;
                Color oc = OffTone(off), sc = SpiritYellow[sp] ? Gold : Rose;
                // наружное кольцо — дня, центральное — управителя, внутреннее — духа дороги.
                Sector(c, 310, 316, 240, 292, a - 15, a + 15, Color.FromArgb(22, 255, 255, 255), Color.FromArgb(96, Gold.R, Gold.G, Gold.B), 0.8, false);
                Sector(c, 310, 316, 172, 240, a - 15, a + 15, Color.FromArgb(34, oc.R, oc.G, oc.B), Color.FromArgb(80, Gold.R, Gold.G, Gold.B), 0.8, false);
                // Yellow-road spirits get a stronger fill alpha (38) than black-road spirits (20).
                Sector(c, 310, 316, 112, 172, a - 15, a + 15, Color.FromArgb(SpiritYellow[sp] ? (byte)38 : (byte)20, sc.R, sc.G, sc.B), Color.FromArgb(80, Gold.R, Gold.G, Gold.B), 0.8, false);
                Point p = At(310, 316, 266, a);
                Schemes.T(c, p.X, p.Y - 27, "子丑寅卯辰巳午未申酉戌亥"[b].ToString(), 27, focus ? Gold : Ink, true, false);
                Schemes.T(c, p.X, p.Y + 6, Ch.BranchRu[b], 13, Dim, true, false);
                Point r = At(310, 316, 206, a);
                Schemes.T(c, r.X, r.Y - 29, Off[off], 28, focus ? Gold : oc, true, focus);
                Schemes.T(c, r.X, r.Y + 6, OffName[off], 12.5, focus ? Ink : Dim, true, false);
                Point s = At(310, 316, 142, a);
                Schemes.T(c, s.X, s.Y - 15, Spirit[sp], 18, focus ? Gold : sc, true, focus);
            }
            // The boundary rings are drawn after the sectors so that they sit on top.
            Schemes.Ring(c, 310, 316, 292, Color.FromArgb(176, Gold.R, Gold.G, Gold.B), 1.4, null);
            Schemes.Ring(c, 310, 316, 240, Color.FromArgb(144, Gold.R, Gold.G, Gold.B), 1.0, null);
            Schemes.Ring(c, 310, 316, 172, Color.FromArgb(112, Azure.R, Azure.G, Azure.B), 0.9, null);
            Schemes.Ring(c, 310, 316, 112, Color.FromArgb(96, Azure.R, Azure.G, Azure.B), 0.9, null);

            // Указатель месяца — на луче ветви месяца.
            Point p0 = At(310, 316, 294, Angle(d.MonthBranch)), p1 = At(310, 316, 306, Angle(d.MonthBranch));
            // A short tick just outside the outer ring, from radius 294 to 306, on the month
            // branch's ray.
            Schemes.Line(c, p0.X, p0.Y, p1.X, p1.Y, Azure, 2.4, false);

            // The central disk has radius 100, inside the spirit ring's inner edge at 112, and
            // carries the text lines below.
            Schemes.Disk(c, 310, 316, 100, Gold, true);
            Schemes.T(c, 310, 236, caption, 13, Dim, true, false);
            Schemes.T(c, 310, 256, Off[d.Officer], 42, Gold, true, true);
            Schemes.T(c, 310, 310, OffName[d.Officer], 15, Ink, true, true);
            Schemes.T(c, 310, 331, Spirit[d.Spirit] + " " + SpiritName[d.Spirit], 13, SpiritYellow[d.Spirit] ? Gold : Rose, true, false);
            Schemes.T(c, 310, 350, Ch.GanZhi(d.DayIndex) + " · месяц " + Br(d.MonthBranch), 13, Dim, true, false);
            Schemes.T(c, 310, 369, "час: " + Spirit[hourSpirit], 13, SpiritYellow[hourSpirit] ? Gold : Rose, true, false);
            return c;
        }

        // Луч ветви: deg=0 — вправо, deg=90 — вниз, так что 子 внизу.
        static double Angle(int branch) { return 90 + 30.0 * branch; }

        /// <summary>
        /// Converts polar coordinates to canvas coordinates. Canvas y grows downward, so growing
        /// angles turn clockwise on screen: 午 (6) at 270° lands straight up.
        /// </summary>
        static Point At(double cx, double cy, double r, double deg)
        {
            double a = deg * Math.PI / 180;
            return new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }

        /// <summary>
        /// Builds an annular wedge between radii r1 and r2. It runs the outer arc from a0 to a1
        /// clockwise, a line inward, then the inner arc back counterclockwise, and closes the
        /// figure. The large-arc flag is set only for spans over 180°, and every caller here passes
        /// 30°.
        /// </summary>
        static void Sector(Canvas cv, double cx, double cy, double r1, double r2, double a0, double a1, Color fill, Color stroke, double thick, bool glow)
        {
            var figure = new PathFigure { StartPoint = At(cx, cy, r2, a0), IsClosed = true };
            figure.Segments.Add(new ArcSegment(At(cx, cy, r2, a1), new Size(r2, r2), 0, a1 - a0 > 180, SweepDirection.Clockwise, true));
            figure.Segments.Add(new LineSegment(At(cx, cy, r1, a1), true));
            figure.Segments.Add(new ArcSegment(At(cx, cy, r1, a0), new Size(r1, r1), 0, a1 - a0 > 180, SweepDirection.Counterclockwise, true));
            var geo = new PathGeometry();
            geo.Figures.Add(figure);
            var p = new System.Windows.Shapes.Path { Data = geo, Fill = new SolidColorBrush(fill), Stroke = new SolidColorBrush(stroke), StrokeThickness = thick, IsHitTestVisible = false };
            // Zero shadow depth turns the drop shadow into an even glow in the stroke colour.
            if (glow) { p.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 0, Color = stroke, Opacity = 0.7 }; }
            cv.Children.Add(p);
        }

        // --- рисование и символы ---

        static void Halo(Canvas cv, double cx, double cy, double r, Color tone)
        {
            // The radial fill fades from alpha 36 at the centre to fully clear at the rim. SetLeft
            // and SetTop then centre the ellipse on (cx, cy).
            var e = new System.Windows.Shapes.Ellipse { Width = r * 2, Height = r * 2, IsHitTestVisible = false, Fill = new RadialGradientBrush { GradientStops = { new GradientStop(Color.FromArgb(36, tone.R, tone.G, tone.B), 0), new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 1) } } };
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r);
            cv.Children.Add(e);
        }

    }
}
