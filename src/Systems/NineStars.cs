/*
 * Computes a Nine Stars reading. From a birth date, an optional time, a zone and a longitude it
 * derives the birth year star and month star. It then places the birth star in the flying-star
 * squares of a target year and month, and fills a Reading with tiles, calculation text, cards,
 * three tables and two drawn squares. Every square uses palace indices 0..8 in the order of
 * PalaceName, and PalaceOf and StarAt convert between a star and its palace for a given centre
 * star, so the year, month and natal squares share the same helpers. Compute calls Of for the
 * birth moment and for the target moment, and once more when a second person's date is given. The
 * drawing methods are handed to the Reading as lambdas over plain ints.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;

using Color = System.Windows.Media.Color;

namespace Astrograph.Systems
{
    public sealed class NineStars : NumSystem
    {
        public override int BookNo { get { return 12; } }
        public override string Name { get { return "Девять звёзд"; } }
        public override string Icon { get { return "\uE80A"; } }

        /// <summary>
        /// Input order: birth date, optional clock time, target date, then the optional second
        /// person's name and date, which are used only for compatibility.
        /// </summary>
        public override Field[] Fields { get { return new[] { Field.Date, Time, Field.Target, Name2, Date2 }; } }

        /// <summary>
        /// Star texts here and in Ordinal, Japanese, Trigram, Family and BodyPart are indexed by
        /// star number 1..9. Slot 0 is an empty filler so a star number can index them directly.
        /// </summary>
        static readonly string[] Star = { "", "Белая Вода", "Чёрная Земля", "Лазурное Дерево", "Зелёное Дерево",
                                          "Жёлтая Земля", "Белый Металл", "Красный Металл", "Белая Земля", "Пурпурный Огонь" };
        static readonly string[] Ordinal = { "", "Первая", "Вторая", "Третья", "Четвёртая", "Пятая",
                                             "Шестая", "Седьмая", "Восьмая", "Девятая" };
        static readonly string[] Japanese = { "", "Иппаку суйсэй 一白水星", "Дзикоку досэй 二黒土星", "Сампэки мокусэй 三碧木星",
            "Сироку мокусэй 四緑木星", "Гоо досэй 五黄土星", "Роппаку кинсэй 六白金星", "Сисэки кинсэй 七赤金星",
            "Хаппаку досэй 八白土星", "Кюси касэй 九紫火星" };
        /// <summary>
        /// Phase index per star, used by SinoKit.PhaseLower and Rel. Slot 0 holds -1 and is not
        /// reached because star numbers start at 1. Stars 3 and 4 share a phase, as do 2, 5 and 8,
        /// and 6 and 7.
        /// </summary>
        static readonly int[] Phase = { -1, 4, 2, 0, 0, 2, 3, 3, 2, 1 };
        static readonly string[] Trigram = { "", "☵ Кань", "☷ Кунь", "☳ Чжэнь", "☴ Сюнь", "—", "☰ Цянь", "☱ Дуй", "☶ Гэнь", "☲ Ли" };
        static readonly string[] Family = { "", "средний сын", "мать", "старший сын", "старшая дочь", "глава рода", "отец", "младшая дочь", "младший сын", "средняя дочь" };
        static readonly string[] BodyPart = { "", "почки, уши", "живот, желудок", "печень, ноги, голос", "кишки, дыхание",
                                              "всё тело", "голова, лёгкие", "рот, зубы", "спина, суставы, руки", "глаза, сердце" };
        /// <summary>
        /// The palace tables from here to PalaceTrigram are indexed by palace 0..8 in the flight
        /// order given in the comment below. PalaceTrigram slot 0 is empty because the centre has
        /// no trigram.
        /// </summary>
        static readonly string[] PalaceShort = { "Ц", "СЗ", "З", "СВ", "Ю", "С", "ЮЗ", "В", "ЮВ" };
        static readonly string[] PalaceKey = { "Центр", "СЗ", "З", "СВ", "Ю", "С", "ЮЗ", "В", "ЮВ" };
        // порядок Лошу: центр, СЗ, З, СВ, Ю, С, ЮЗ, В, ЮВ
        static readonly string[] PalaceName = { "центр", "северо-запад", "запад", "северо-восток", "юг", "север", "юго-запад", "восток", "юго-восток" };
        static readonly string[] PalaceEntry = { "Центр", "Северо-запад", "Запад", "Северо-восток", "Юг", "Север", "Юго-запад", "Восток", "Юго-восток" };
        static readonly string[] PalaceMeaning = { "перелом", "власть", "радость", "перемена", "слава", "покой", "труд", "подъём", "созревание" };
        static readonly string[] PalaceTrigram = { "", "☰ Цянь", "☱ Дуй", "☶ Гэнь", "☲ Ли", "☵ Кань", "☷ Кунь", "☳ Чжэнь", "☴ Сюнь" };
        /// <summary>
        /// Maps screen row and column to a palace index. Row 0 holds SE, S, SW and row 2 holds NE,
        /// N, NW, so south is on top and east is on the left in SquareText, DrawYear and DrawSmall.
        /// </summary>
        static readonly int[,] Layout = { { 8, 4, 6 }, { 7, 0, 2 }, { 3, 5, 1 } };   // схема Лошу: Ю сверху

        // 12 ветвей → дворец стороны света (индекс в PalaceName)
        static readonly int[] AnimalSide = { 5, 3, 3, 7, 8, 8, 4, 6, 6, 2, 1, 1 };    // индекс — ветвь, 0=Zi

        /// <summary>
        /// Indexed by the solar month k from MonthK, where k = 0 begins when the sun reaches 315°.
        /// Index 0 is therefore February, and January comes last at index 11.
        /// </summary>
        static readonly string[] MonthRu = { "февраль", "март", "апрель", "май", "июнь", "июль", "август", "сентябрь", "октябрь", "ноябрь", "декабрь", "январь" };

        static readonly Field Name2 = new Field("ns.name2", "Второй: имя", "Томас Эдисон", "для совместимости; можно оставить пустым") { Width = 180 };
        static readonly Field Date2 = Field.DateF("ns.date2", "Второй: дата", "11.02.1847", "ДД.ММ.ГГГГ; пусто — без совместимости");
        /// <summary>
        /// Compute treats an empty value as 12:00, but rejects non-empty text that p.Clock cannot
        /// parse.
        /// </summary>
        static readonly Field Time = new Field("time", "Время", "00:00", "ЧЧ:ММ; нужно только у границы срока, пусто — полдень") { Width = 86 };

        // Старшая звезда и группа месяца
        static readonly int[] MonthStart = { 8, 2, 5 };       // звезда первого месяца для групп 1·4·7 · 2·5·8 · 3·6·9
        /// <summary>
        /// In this palace order, opposite palaces sum to 9: NW 1 faces SE 8 and S 4 faces N 5. The
        /// centre maps to itself, so callers test for 0 before treating the result as a direction.
        /// </summary>
        static int Opp(int palace) { return palace == 0 ? 0 : 9 - palace; }    // напротив (центр сам себе)
        /// <summary>
        /// Folds any integer into 1..9, with 9 in place of 0, including negatives: Wrap9(0) = 9,
        /// Wrap9(-3) = 6, Wrap9(10) = 1.
        /// </summary>
        static int Wrap9(int n) { return ((n - 1) % 9 + 9) % 9 + 1; }

        // Звезда года: сумма цифр года до одной цифры, затем 11 − сумма (больше 9 — минус 9)
        static int YearStar(int year, out string steps)
        {
            // The steps text records each reduction for the calculation text. For 1990: 1+9+9+0 =
            // 19 → 1+9 = 10 → 1+0 = 1; 11 − 1 = 10; 10 − 9 = 1, so the star is 1.
            var sb = new System.Text.StringBuilder();
            sb.Append(year);
            int v = year;
            // Digit sums repeat until one digit remains, because a sum can itself reach 10 or
            // more, as 19 → 10 → 1 shows.
            while (v > 9)
            {
                string d = v.ToString(CultureInfo.InvariantCulture);
                int sum = d.Sum(ch => ch - '0');
                sb.Append(" → " + string.Join("+", d.ToCharArray()) + " = " + sum);
                v = sum;
            }
            // For positive years v is 1..9, so k is 2..10 and only v = 1 needs the fold back to 1;
            // 2024 gives 8, and 11 − 8 = 3. Since v is congruent to the year mod 9, the star falls
            // by one each year and wraps from 1 to 9.
            int k = 11 - v;
            sb.Append("; 11 − " + v + " = " + k);
            if (k > 9) { sb.Append("; " + k + " − 9 = " + (k - 9)); k -= 9; }
            steps = sb.ToString();
            return k;
        }
        /// <summary>
        /// Stars 1, 4, 7 give 0; 2, 5, 8 give 1; 3, 6, 9 give 2. The result indexes MonthStart.
        /// </summary>
        static int Group(int yearStar) { return (yearStar - 1) % 3; }   // 0,1,2 → группы 1·4·7, 2·5·8, 3·6·9

        // Звезда месяца: старшая звезда группы минус k (k — знак солнца от 315° мод 12)
        static int MonthStar(int yearStar, int k) { return Wrap9(MonthStart[Group(yearStar)] - k); }

        /// <summary>
        /// Returns the palace 0..8 of star s when c is in the centre. Each palace holds the centre
        /// plus its index, folded into 1..9, so this is the inverse of StarAt. With c = 3, star 4
        /// is in palace 1 (NW) and star 2 is in palace 8 (SE).
        /// </summary>
        static int PalaceOf(int s, int c) { return ((s - c) % 9 + 9) % 9; }   // во дворце s, когда center=c
        /// <summary>
        /// Returns the star standing in palace pal when c is in the centre. StarAt(PalaceOf(s, c),
        /// c) gives back s for any s in 1..9.
        /// </summary>
        static int StarAt(int pal, int c) { return Wrap9(c + pal); }

        /// <summary>
        /// Solar month 0..11 at a UT Julian day, counted in 30° steps of solar longitude from 315°.
        /// A longitude of 350° gives 35 / 30 → 1.
        /// </summary>
        static int MonthK(double jdUT) { return (int)(Ephemeris.Norm(Ephemeris.Sun(jdUT) - 315) / 30); }

        /// <summary>
        /// Returns the UT Julian day on which solar month k of Nine Stars year nsYear begins. The
        /// spring start is searched from 20 January of that year. Later terms at 315 + 30k degrees
        /// are searched from an estimate of 30.44 days per month minus 8 days, so the search starts
        /// before the expected crossing.
        /// </summary>
        static double MonthTermJd(int nsYear, int k)
        {
            // первый месяц (февраль): солнце 315° от лихуня года nsYear
            double start = Ephemeris.SunReaches(315, Ephemeris.JD(nsYear, 1, 20, 0));
            return k == 0 ? start : Ephemeris.SunReaches(Ephemeris.Norm(315 + 30 * k), start + 30.44 * k - 8);
        }

        /// <summary>
        /// Holds the derived values for one moment. Year is the Nine Stars year and K the solar
        /// month. Lichun is the spring start of Year and MonthTerm the start of month K, both as UT
        /// Julian days.
        /// </summary>
        sealed class Person
        {
            public double Jd; public int Year, YearStar, K, MonthStar;
            public string YearSteps; public double Lichun, MonthTerm;
        }

        /// <summary>
        /// Fills a Person for a UT Julian day. The year comes from China.PillarYear, and YearStar
        /// must run before MonthStar because the month star depends on the year star's group.
        /// </summary>
        static Person Of(double jd)
        {
            var p = new Person { Jd = jd };
            p.Year = China.PillarYear(jd);
            p.YearStar = YearStar(p.Year, out p.YearSteps);
            p.K = MonthK(jd);
            p.MonthStar = MonthStar(p.YearStar, p.K);
            // This is the same search as MonthTermJd(p.Year, 0). It is kept as a field for the
            // boundary check and the calculation text.
            p.Lichun = Ephemeris.SunReaches(315, Ephemeris.JD(p.Year, 1, 20, 0));
            p.MonthTerm = MonthTermJd(p.Year, p.K);
            return p;
        }

        /// <summary>
        /// Builds the whole reading from the profile. It throws NeedInput when a non-empty time or
        /// date cannot be parsed. Empty fields fall back to noon, to today, or to no compatibility
        /// section.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            Book bk = Book;
            DateTime date = p.NeedDate(Field.Date);
            TimeSpan? clock = p.Clock(Time.Key);
            if (p.Text(Time.Key).Length > 0 && clock == null) throw new NeedInput("Не удалось прочесть время. Пишите ЧЧ:ММ, например 00:00, или оставьте поле пустым.");

            double lon;
            double zn; bool named;
            bool hasLon = Moment.TryAngle(p.Text(Field.Lon.Key), false, out lon);
            string zLabel;
            // The `|` binds tighter than `&&`, so the parsed zone is accepted when it is not a
            // named one, or when a longitude exists. A named zone means local mean time from the
            // longitude and is unusable without it. Every other case falls back to zone 0 and says
            // so in zLabel.
            if (Moment.TryZone(p.Text(Field.Zone.Key), hasLon ? lon : 0, out zn, out named)
                && !named | hasLon) zLabel = named ? "местное среднее время по долготе " + p.Text(Field.Lon.Key) : "пояс " + p.Text(Field.Zone.Key);
            else { zn = 0; zLabel = "пояс не задан — считается UTC"; }
            // The birth moment is in local clock time, noon when no time is given, and Moment.Of
            // converts it to UT using the zone and the longitude.
            Person mine = Of(Moment.Of(date.Add(clock ?? new TimeSpan(12, 0, 0)), zn, 0, hasLon ? lon : 0, null).JdUT);

            DateTime? t0 = p.Date(Field.Target.Key);
            if (p.Text(Field.Target.Key).Length > 0 && t0 == null) throw new NeedInput("Не удалось прочесть дату в поле «На какую дату». Пишите ДД.ММ.ГГГГ или оставьте пустым — будет сегодня.");
            // The target date is taken at local noon and turned into UT by subtracting the zone in
            // days. With no target date, the current UTC moment is used instead.
            double jd2026 = t0.HasValue ? Ephemeris.JD(t0.Value.Year, t0.Value.Month, t0.Value.Day, 12) - zn / 24.0
                : Ephemeris.JD(DateTime.Now.ToUniversalTime());
            DateTime targetDay = t0 ?? DateTime.Today;
            Person now = Of(jd2026);

            // относительные позиции во дворцах (0..8)
            int yc = now.YearStar, mc = now.MonthStar;                // звёзды года и месяца на дату
            int I = PalaceOf(mine.YearStar, yc);                      // «я в каком дворце года»
            int J = PalaceOf(mine.YearStar, mc);                      // «я в каком дворце месяца»
            int fivePal = PalaceOf(5, yc);                            // Пятая жёлтая: где сейчас
            // Разрушитель года — сторона напротив ветви года
            int yearBranch = China.Mod(now.Year - 4, 12);
            int breaker = Opp(AnimalSide[yearBranch]);
            int Q = PalaceOf(5, mc);

            var r = new Reading();
            r.Tiles(new[]
            {
                new Tile("Звезда рождения", mine.YearStar.ToString(), Star[mine.YearStar]),
                new Tile("Звезда месяца", mine.MonthStar.ToString(), Star[mine.MonthStar]),
                new Tile("Год " + now.Year, PalaceName[I], "дворец " + PalaceMeaning[I]),
                new Tile("Месяц: " + MonthRu[now.K], PalaceName[J], "в месячном квадрате"),
            });
            // главное полотно — годовой квадрат на дату
            int by = mine.YearStar, bmStar = mine.MonthStar;
            // The year square is drawn through the lambda, which receives all its data as plain
            // ints taken from the birth and target stars.
            r.Portrait("Квадрат года " + now.Year, () => DrawYear(now.Year, yc, by, bmStar, fivePal, breaker, yearBranch));

            // === расчёт
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Рождение: " + date.ToString("dd.MM.yyyy") + " " + (clock.HasValue ? clock.Value.ToString(@"hh\:mm") : "(время не задано — полдень)") + "; " + zLabel);
            sb.AppendLine("  = " + Ephemeris.FromJD(mine.Jd).ToString("dd.MM.yyyy HH:mm") + " UT");
            sb.AppendLine("Начало весны " + mine.Year + ": " + Local(mine.Lichun, zn) + " → рождение " + (mine.Jd >= mine.Lichun ? "позже, год " + mine.Year : "раньше"));
            // A calendar year that differs from the Nine Stars year means the birth fell before
            // that year's spring start.
            if (date.Year != mine.Year) sb.AppendLine("  рождение до Начала весны " + date.Year + " года → по Девяти звёздам год " + mine.Year);
            sb.AppendLine();
            sb.AppendLine("Звезда года: " + mine.YearSteps);
            sb.AppendLine("  → " + Ordinal[by] + ", " + Star[by] + ", триграмма " + Trigram[by]);
            sb.AppendLine("Звезда месяца: год звезды " + by + " → группа " + GroupText(by));
            sb.AppendLine("  " + MonthRu[mine.K] + " (с " + LocalDate(mine.MonthTerm, zn) + ") → " + bmStar + ", " + Star[bmStar]);
            sb.AppendLine();
            sb.AppendLine("Натальный квадрат (центр " + by + "):");
            sb.Append(SquareText(by));
            sb.AppendLine();
            sb.AppendLine("На дату " + targetDay.ToString("dd.MM.yyyy") + (t0 == null ? " (сегодня)" : "")
                          + ": год Девяти звёзд " + now.Year + (targetDay.Year != now.Year ? " — ещё до Начала весны " + targetDay.Year : ""));
            string steps;
            // The target year's star is computed again only to get its step text; the returned
            // value equals yc.
            YearStar(now.Year, out steps);
            sb.AppendLine("  " + steps + " → в центре " + Ordinal[yc]);
            // Lists the whole target-year square in palace order, centre first.
            sb.AppendLine("  Полёт: " + string.Join(", ", Enumerable.Range(0, 9).Select(i => PalaceShort[i] + " " + StarAt(i, yc))));
            sb.AppendLine("  Звезда " + by + " → " + PalaceName[I].ToUpper() + (I > 0 ? " (" + PalaceTrigram[I] + ")" : ""));
            // Cross-checks I. Since the year star drops by one each year, (target year − birth
            // year) mod 9 is the palace index. With 35 years between them, 35 mod 9 = 8 gives the
            // south-east.
            sb.AppendLine("  Проверка: " + now.Year + " − " + mine.Year + " = " + (now.Year - mine.Year) + "; " + (now.Year - mine.Year) + " mod 9 = " + China.Mod(now.Year - mine.Year, 9) + " → " + PalaceName[China.Mod(now.Year - mine.Year, 9)]);
            // Star 5 in palace 0 means it stands in the centre, so neither it nor the palace
            // opposite it is marked this year.
            sb.AppendLine("  " + (fivePal == 0 ? "Пятая в центре → года без Пяти Жёлтой и Тёмного меча"
                 : "Пять Жёлтая — " + PalaceName[fivePal] + "; Тёмный меч — " + PalaceName[Opp(fivePal)]) + ";");
            sb.AppendLine("  год " + China.GanZhi(China.YearIndex(now.Year)) + ", " + China.Animals[yearBranch]
                          + " (" + PalaceShort[AnimalSide[yearBranch]] + ") → Разрушитель года — " + PalaceName[breaker] + ".");
            if (I != 0) sb.AppendLine("  Личные: звезда рождения — " + PalaceName[I] + ", напротив — " + PalaceName[Opp(I)] + ".");
            // Collects the year's bad marks that fall on the birth star's own palace; an empty
            // list means there are none.
            var bad = BadMarks(I, fivePal, breaker);
            sb.AppendLine("  " + (bad.Count == 0 ? "Дворец звезды " + by + " чист от несчастных знаков года." : "Дворец звезды " + by + ": " + string.Join(", ", bad) + "."));
            sb.AppendLine("Месяц: " + MonthRu[now.K] + " года " + now.Year + " (с " + LocalDate(now.MonthTerm, zn) + "), группа " + GroupText(yc) + " → звезда месяца " + mc);
            sb.AppendLine("  в месячном квадрате " + Ordinal[by] + " стоит: " + PalaceName[J] + (Q == 0 ? "" : "; Пять Жёлтая месяца — " + PalaceName[Q]));
            r.Calc("Расчёт", sb.ToString());
            r.Head("Звёзды рождения", by + "–" + bmStar + " · звезда года — лицо, звезда месяца — сердце");
            // The card's last item is the birth star's home palace in the square with 5 in the
            // centre. For example, star 1 lands in palace 5, the north; star 5 itself is the
            // centre.
            r.Card(bk.Entry("Девять звёзд рождения", by + " · " + Star[by], null), Tone.Gold, by + " · " + Star[by] + " · " + Japanese[by] + " · " + Trigram[by] + " · " + (by == 5 ? "центр" : PalaceName[PalaceOf(by, 5)]));
            r.Note("Стихия — " + SinoKit.PhaseLower[Phase[by]] + "; в семье — " + Family[by] + "; тело — " + BodyPart[by] + ".");
            if (by == 5) r.Card("Пятая звезда рождения", SinoKit.Para(bk, "Особые случаи", "Пятая звезда рождения"), Tone.Rose);
            r.Card("Звезда месяца — внутренний нрав", SinoKit.FirstPara(bk, "Звезда месяца — внутренний нрав"), Tone.Azure);
            r.Card(bk.Entry("Звезда месяца — внутренний нрав", "Звезда месяца " + bmStar, null), Tone.Azure, null);
            r.Card(bk.Entry("Звезда года × звезда месяца", by + "–" + bmStar, null), Tone.Gold,
                "Сочетание " + by + "–" + bmStar + ": звезда года " + Star[by] + ", звезда месяца " + Star[bmStar]);
            // Boundary warning: the birth falls within 2 days of a spring start or 1.5 days of a
            // month term, the last one or the next, where the zone or time can change the star.
            if (Math.Abs(mine.Jd - mine.Lichun) < 2 || MonthTermJd(mine.Year + 1, 0) - mine.Jd < 2
                || Math.Abs(mine.Jd - mine.MonthTerm) < 1.5 || MonthTermJd(mine.Year + (mine.K + 1) / 12, (mine.K + 1) % 12) - mine.Jd < 1.5)
                r.Card("Рождение на границе срока", SinoKit.Para(bk, "Особые случаи", "Рождение на границе года"), Tone.Rose);
            r.Head("Год " + now.Year + ": " + PalaceName[I], "звезда " + by + " во дворце «" + PalaceMeaning[I] + "» годового квадрата с " + yc + " в центре");
            r.Card(bk.Entry("Девять дворцов года", PalaceEntry[I], null), Tone.Gold, null);
            r.Card(bk.Entry("Звезда рождения во дворце года", PalaceKey[I], by + " · " + Star[by]), Tone.Azure, Star[by] + " во дворце «" + PalaceName[I] + "»");
            // Palace 0 means the birth star is back in the centre, as in the first row of the
            // nine-year cycle below.
            if (I == 0) r.Card("Год возвращения", SinoKit.Para(bk, "Особые случаи", "Звезда года рождения в центре"), Tone.Rose);
            r.Card(bad.Count == 0 ? "Несчастные направления года — ваш дворец чист"
                 : "Несчастные направления года — ваш дворец: " + string.Join(", ", bad),
                   SinoKit.FirstPara(bk, "Несчастные направления"), Tone.Rose);
            // BadSides always lists the year breaker. It adds the star-5 pair, and the birth
            // star's own and opposite sides, only when those are not the centre.
            r.Note("Не переезжать и не начинать больших дел в сторону: " + string.Join("; ", BadSides(I, fivePal, breaker)) + ".");

            DateTime? d2 = p.Date(Date2.Key);
            if (p.Text(Date2.Key).Length > 0 && d2 == null) throw new NeedInput("Не удалось прочесть дату второго человека. Пишите ДД.ММ.ГГГГ или оставьте поле пустым.");
            Person other = null;
            string oName = p.Text(Name2.Key).Length > 0 ? p.Text(Name2.Key) : "второй человек";
            if (d2 != null)
            {
                // The second person has no time or longitude: the date is taken at local noon in
                // the first person's zone.
                other = Of(Ephemeris.JD(d2.Value.Year, d2.Value.Month, d2.Value.Day, 12) - zn / 24.0);
                r.Head("Совместимость: " + oName, "звезда года " + other.YearStar + " (" + Star[other.YearStar] + "), звезда месяца " + other.MonthStar + " · " + other.YearStar + "–" + other.MonthStar);
                r.Card("Совместимость", bk.Section("Совместимость"), Tone.Gold);
                // The table rows are read once; AddPair then searches them for both the year pair
                // and the month pair.
                var rows = SinoKit.TableRows(bk, "Совместимость: 45 пар");
                AddPair(r, rows, by, other.YearStar, "По звёздам года", Tone.Azure);
                AddPair(r, rows, bmStar, other.MonthStar, "По звёздам месяца — для близких отношений", Tone.Rose);
                if (by == other.YearStar) r.Card("Одна и та же звезда у двоих", SinoKit.Para(bk, "Особые случаи", "Одна и та же звезда у двоих"), Tone.Azure);

                var sb2 = new System.Text.StringBuilder();
                // Whether the birth was before or after the spring start is inferred from the Nine
                // Stars year differing from the calendar year.
                sb2.AppendLine(oName + ": " + d2.Value.ToString("dd.MM.yyyy") + " → год " + other.Year + (d2.Value.Year != other.Year ? " (до Начала весны)" : " (после Начала весны)"));
                sb2.AppendLine("  звезда года: " + other.YearSteps + " → " + Ordinal[other.YearStar] + ", " + Star[other.YearStar]);
                sb2.AppendLine("  звезда месяца: группа " + GroupText(other.YearStar) + "; " + MonthRu[other.K] + " → " + other.MonthStar + ", " + Star[other.MonthStar]);
                sb2.AppendLine("Годы: " + Rel(by, other.YearStar));
                sb2.AppendLine("Месяцы: " + Rel(bmStar, other.MonthStar));
                r.Calc("Звёзды второго", sb2.ToString());
            }
            // полотно: натальный квадрат и квадрат месяца
            int nsYear = now.Year, meStar = by;
            r.Visual("Натальный квадрат и квадрат месяца", () => DrawPair(meStar, mc, MonthRu[now.K] + " " + nsYear));

            // девятилетний круг: от последнего года, когда звезда рождения стояла в центре
            int start = now.Year - China.Mod(now.Year - mine.Year, 9);
            var cycle = new System.Collections.Generic.List<string[]>();
            // Runs from start to start + 9 inclusive, ten rows, so the last row shows the birth
            // star in the centre again.
            for (int k = start; k <= start + 9; k++)
            {
                // steps is reused only as the required out argument here; the text is discarded.
                int s = YearStar(k, out steps);
                int pal = PalaceOf(by, s);
                cycle.Add(new[] { k + (k == now.Year ? "  ◀" : ""), s + " " + Star[s], PalaceName[pal], PalaceMeaning[pal] });
            }
            r.Visual("Девятилетний круг " + start + "–" + (start + 9), () =>
                Vis.Table(new[] { "Год", "В центре", "Дворец звезды " + by, "Смысл" }, cycle));

            // таблица месяцев года
            var months = new System.Collections.Generic.List<string[]>();
            // The month stars of the target year come from the target year's star yc, not from the
            // birth star. The start dates use the target year's spring start.
            for (int k = 0; k < 12; k++)
            {
                int ms = MonthStar(yc, k);
                int pal = PalaceOf(by, ms);
                months.Add(new[] { MonthRu[k] + (k == now.K ? "  ◀" : ""), "с " + LocalDate(MonthTermJd(now.Year, k), zn),
                                   ms.ToString(), PalaceName[pal], PalaceMeaning[pal] });
            }
            r.Visual("Месяцы года " + now.Year, () =>
                Vis.Table(new[] { "Месяц", "Начало", "Звезда", "Дворец звезды " + by, "Смысл" }, months));

            // вся жизнь: в какие годы звезда рождения стоит в каждом дворце, до 99 лет
            var life = new System.Collections.Generic.List<string[]>();
            // Palace pal is occupied in the years where (year − birth year) mod 9 = pal. Stepping
            // by 9 from birth year + pal therefore lists those years, up to 99 years after birth.
            for (int pal = 0; pal < 9; pal++)
            {
                var yrs = new System.Collections.Generic.List<string>();
                for (int y = mine.Year + pal; y <= mine.Year + 99; y += 9) yrs.Add(y == now.Year ? y + "◀" : y.ToString());
                life.Add(new[] { PalaceName[pal], PalaceMeaning[pal], string.Join(" ", yrs) });
            }
            r.Visual("Вся жизнь по дворцам (до 99 лет)", () =>
                Vis.Table(new[] { "Дворец", "Смысл", "Годы" }, life));
            return r;
        }

        /// <summary>
        /// Group 0 gives "1, 4, 7", group 1 gives "2, 5, 8" and group 2 gives "3, 6, 9".
        /// </summary>
        static string GroupText(int yearStar) { int g = Group(yearStar); return (g + 1) + ", " + (g + 4) + ", " + (g + 7); }
        /// <summary>
        /// Shifts a UT Julian day by the zone in hours, giving local clock time before formatting.
        /// </summary>
        static string Local(double jd, double zone) { return Ephemeris.FromJD(jd + zone / 24).ToString("dd.MM.yyyy HH:mm"); }
        static string LocalDate(double jd, double zone) { return Ephemeris.FromJD(jd + zone / 24).ToString("dd.MM.yyyy"); }

        // несчастные знаки года в данном дворце
        static System.Collections.Generic.List<string> BadMarks(int pal, int five, int breaker)
        {
            var l = new System.Collections.Generic.List<string>();
            // Star 5 in the centre marks neither itself nor an opposite palace, so both checks
            // need five != 0. The breaker comes from Opp of a side palace and is never 0.
            if (five != 0 && pal == five) l.Add("Пять Жёлтая");
            if (five != 0 && pal == Opp(five)) l.Add("Тёмный меч");
            if (pal == breaker) l.Add("Разрушитель года");
            return l;
        }

        // куда не следует двигаться и переезжать
        static System.Collections.Generic.List<string> BadSides(int myPal, int five, int breaker)
        {
            var l = new System.Collections.Generic.List<string>();
            if (five != 0)
            {
                l.Add(PalaceName[five] + " (Пять Жёлтая)");
                l.Add(PalaceName[Opp(five)] + " (Тёмный меч)");
            }
            l.Add(PalaceName[breaker] + " (Разрушитель года)");
            // The own and opposite sides are skipped when the birth star is in the centre, because
            // the centre has no direction.
            if (myPal != 0) l.Add(PalaceName[myPal] + " (своя звезда)");
            if (myPal != 0) l.Add(PalaceName[Opp(myPal)] + " (напротив своей звезды)");
            return l;
        }

        // квадрат 3×3 по схеме Лошу, юг сверху
        static string SquareText(int c)
        {
            // Writes three text rows following Layout, each cell showing its palace abbreviation
            // and star. For centre 5 the middle row reads В 3 │ Ц 5 │ З 7.
            var sb = new System.Text.StringBuilder();
            for (int row = 0; row < 3; row++)
            {
                sb.Append(" ");
                for (int col = 0; col < 3; col++)
                {
                    int p = Layout[row, col];
                    sb.Append((col > 0 ? " │ " : "") + PalaceShort[p] + " " + StarAt(p, c));
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        // отношение его звезды к моей: «порождает/его порождаю/подавляю его/он подавляет меня/одна стихия»
        static string Rel(int mine, int his)
        {
            // Phase indices form a cycle in which p generates p + 1 and overcomes p + 2, mod 5;
            // equality and the four branches cover all five differences. Star 1 (phase 4) with
            // star 3 (phase 0) gives (4 + 1) % 5 = 0, so mine generates his.
            int d = Phase[mine], td = Phase[his];
            string m, e;
            if (d == td) { m = "●"; e = "одна стихия"; }
            else if ((td + 1) % 5 == d) { m = "◎"; e = "он порождает меня"; }          // 生我
            else if ((d + 1) % 5 == td) { m = "○"; e = "я порождаю его"; }              // 我生
            else if ((d + 2) % 5 == td) { m = "▲"; e = "я подавляю его"; }               // 我制
            else { m = "▼"; e = "он подавляет меня"; }                                   // 制我
            return mine + " (" + SinoKit.PhaseLower[d] + ") и " + his + " (" + SinoKit.PhaseLower[td] + "): " + m + " " + e;
        }

        static void AddPair(Reading r, System.Collections.Generic.List<string[]> rows, int s1, int s2, string what, Tone tone)
        {
            // Table keys put the smaller star first, so stars 7 and 2 look up "2 и 7". A pair
            // missing from the table adds no card.
            string key = Math.Min(s1, s2) + " и " + Math.Max(s1, s2);
            var row = rows.FirstOrDefault(x => x.Length >= 3 && x[0] == key);
            if (row == null) return;
            // Keeps only the text after the colon in Rel's output, that is, the mark and the
            // relation words. row[1] goes into the title and row[2] becomes the card body.
            r.Card(what + ": " + key + " — " + row[1] + " · " + Rel(s1, s2).Split(':')[1].Trim(), row[2], tone);
        }

        // ---------- графика квадрата (по схеме Лошу: Юг сверху)

        static Color Gold { get { return Schemes.Gold; } }
        static Color Azure { get { return Schemes.Azure; } }
        static Color Rose { get { return Schemes.Rose; } }
        static Color Ink { get { return Schemes.Ink; } }
        static Color Dim { get { return Schemes.Dim; } }

        // годовой квадрат 3×3 (518×666) с метками: ваша звезда, Пять Жёлтая, Тёмный меч, Разрушитель года
        static System.Windows.FrameworkElement DrawYear(int year, int center, int birthStar, int monthStar,
                                                        int five, int breaker, int yearBranch)
        {
            // The canvas is a fixed 518×666. The grid spans x 34..484 and y 92..542 in 150-pixel
            // cells, leaving room above for the titles and below for the captions from y 578.
            const double W = 518, H = 666;
            Canvas c = Schemes.New(W, H);
            // Centres the halo on the grid: 259 is half the width, and 317 is the middle of the
            // grid rows.
            SinoKit.Halo(c, 259, 317, 330, Gold, 32);
            SinoKit.Text(c, 259, 10, "Год " + year + " · " + China.GanZhi(China.YearIndex(year)) + " · " + China.Animals[yearBranch], 20, Gold, 1, true, 255);
            SinoKit.Text(c, 259, 40, "в центре " + Ordinal[center] + ", " + Star[center], 15, Ink, 1, false, 208);
            // стороны света — буквы и границы
            SinoKit.Text(c, 259, 66, "ЮГ", 14, Rose, 1, true, 192);
            SinoKit.Text(c, 259, 548, "СЕВЕР", 14, Azure, 1, true, 192);
            SinoKit.Text(c, 24, 307, "В", 15, Dim, 2, true, 255);
            SinoKit.Text(c, 494, 307, "З", 15, Dim, 0, true, 255);
            // Finds the birth star's palace in this year's square, used for the gold highlight and
            // the bottom caption.
            int I = PalaceOf(birthStar, center);
            // 3 ряда: ряд0 — юг, ряд2 — север; col0 — восток, col2 — запад
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                {
                    int p = Layout[row, col];
                    int s = StarAt(p, center);
                    // Each cell is 150 px; the drawn box is inset by 4 px to 142 px.
                    double x = 34 + col * 150, y = 92 + row * 150;
                    bool mine = p == I, grf = five != 0 && p == five, sword = five != 0 && p == Opp(five), brk = p == breaker;
                    // Gold for the birth star's palace takes precedence over the rose of a bad
                    // mark in the same cell; the mark still appears as a tag.
                    Color inner = mine ? Gold : grf || sword || brk ? Rose : Azure;
                    SinoKit.Cell(c, x + 4, y + 4, 142, 142, inner, (byte)(mine ? 80 : 34), (byte)(mine ? 255 : 112), mine ? 2 : 1, mine, 8);
                    SinoKit.Text(c, x + 12, y + 10, PalaceShort[p], 12, Dim, 0, true, 255);
                    // The centre has no trigram, so only the side palaces label one.
                    if (p != 0) SinoKit.Text(c, x + 150 - 12, y + 9, PalaceTrigram[p], 13, Dim, 2, false, 255);
                    // Star 5 is drawn in rose unless it stands in the birth star's cell.
                    SinoKit.Text(c, x + 75, y + 26, s.ToString(), 46, mine ? Gold : s == 5 ? Rose : Ink, 1, false, 255);
                    SinoKit.Text(c, x + 75, y + 88, Star[s], 12, mine ? Gold : Ink, 1, false, 200);
                    var tags = new System.Collections.Generic.List<string>();
                    if (mine) tags.Add("ваша звезда"); if (grf) tags.Add("Пять Жёлтая"); if (sword) tags.Add("Тёмный меч"); if (brk) tags.Add("Разрушитель");
                    if (tags.Count > 0) SinoKit.Text(c, x + 75, y + 108, string.Join(" · ", tags), 11, mine ? Gold : Rose, 1, true, 255);
                }
            // подпись внизу: ваша звезда в этом квадрате
            double bottom = 578;
            SinoKit.Text(c, 259, bottom, "Звезда рождения " + birthStar + " · " + Star[birthStar]
                        + "  →  " + PalaceName[I] + ", дворец «" + PalaceMeaning[I] + "»", 14, Gold, 1, true, 255);
            SinoKit.Text(c, 259, bottom + 24, "звезда месяца рождения " + monthStar + " · " + Star[monthStar], 13, Ink, 1, false, 192);
            var marks = new System.Collections.Generic.List<string>();
            // The star-5 marks are left out when star 5 is in the centre, matching BadSides.
            if (five != 0) { marks.Add("Пять Жёлтая — " + PalaceName[five]); marks.Add("Тёмный меч — " + PalaceName[Opp(five)]); }
            marks.Add("Разрушитель — " + PalaceName[breaker]);
            SinoKit.Text(c, 259, bottom + 48, string.Join(" · ", marks), 12, Rose, 1, false, 208);
            return c;
        }

        // два малых квадрата 3×3: слева натальный (центр — звезда рождения),
        // справа квадрат месяца (центр — звезда месяца). Ваша звезда подсвечена, Пятая выделена цветом.
        static System.Windows.FrameworkElement DrawPair(int birthStar, int monthCenter, string monthTitle)
        {
            // Draws two 64-px grids at x 20 and x 272, each 192 px wide. The left grid is centred
            // on the birth star itself.
            const double W = 484, H = 252;
            Canvas c = Schemes.New(W, H);
            DrawSmall(c, 20, 40, 64, birthStar, birthStar, "Рождение: центр " + birthStar);
            DrawSmall(c, 272, 40, 64, monthCenter, birthStar, "Месяц " + monthTitle + ": центр " + monthCenter);
            return c;
        }

        static void DrawSmall(Canvas c, double x0, double y0, double cell, int center, int birthStar, string title)
        {
            // Centres the title over the grid, 30 px above its top edge.
            SinoKit.Text(c, x0 + cell * 1.5, y0 - 30, title, 13, Gold, 1, true, 255);
            // In the natal grid the centre equals birthStar, so the highlighted palace there is
            // always 0.
            int I = PalaceOf(birthStar, center);
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                {
                    int p = Layout[row, col], s = StarAt(p, center);
                    bool mine = p == I;
                    double x = x0 + col * cell, y = y0 + row * cell;
                    // The birth star's cell is gold, star 5 rose and the rest azure; each cell is
                    // inset 2 px on every side.
                    SinoKit.Cell(c, x + 2, y + 2, cell - 4, cell - 4, mine ? Gold : s == 5 ? Rose : Azure,
                                 (byte)(mine ? 72 : 28), (byte)(mine ? 224 : 96), mine ? 1.6 : 0.9, false, 6);
                    SinoKit.Text(c, x + 7, y + 4, PalaceShort[p], 10, Dim, 0, false, 255);
                    SinoKit.Text(c, x + cell / 2, y + 14, s.ToString(), 26, mine ? Gold : s == 5 ? Rose : Ink, 1, false, 255);
                }
        }
    }
}
