using System;

namespace Astrograph.Core
{
    /// <summary>
    /// Китайский календарь: шестидесятеричный цикл (甲子 = 0; ствол i % 10, ветвь i % 12),
    /// двадцать четыре сезона (0 = 小寒 на 285°), четыре столпа и лунно-солнечная дата.
    /// Моменты — юлианские дни по UT, пояса — часы к востоку от UTC.
    /// </summary>
    public static class China
    {
        /// <summary>Двадцать четыре сезона от 小寒 (285°) через каждые 15°; чётные — 节, нечётные — 中气.</summary>
        public static readonly string[] Terms =
        {
            "小寒", "大寒", "立春", "雨水", "惊蛰", "春分", "清明", "谷雨", "立夏", "小满", "芒种", "夏至",
            "小暑", "大暑", "立秋", "处暑", "白露", "秋分", "寒露", "霜降", "立冬", "小雪", "大雪", "冬至",
        };

        public static readonly string[] TermsRu =
        {
            "Малый холод", "Большой холод", "Начало весны", "Дождевая вода", "Пробуждение насекомых", "Весеннее равноденствие",
            "Ясный свет", "Хлебные дожди", "Начало лета", "Малое изобилие", "Колошение хлебов", "Летнее солнцестояние",
            "Малая жара", "Большая жара", "Начало осени", "Конец жары", "Белые росы", "Осеннее равноденствие",
            "Холодные росы", "Выпадение инея", "Начало зимы", "Малый снег", "Большой снег", "Зимнее солнцестояние",
        };

        /// <summary>Пять стихий: 0 Дерево, 1 Огонь, 2 Земля, 3 Металл, 4 Вода.</summary>
        public static readonly string[] Phases = { "Дерево", "Огонь", "Земля", "Металл", "Вода" };

        /// <summary>Стихия ветви: 子 Вода, 丑 Земля, 寅卯 Дерево, 辰 Земля, 巳午 Огонь, 未 Земля, 申酉 Металл, 戌 Земля, 亥 Вода.</summary>
        public static readonly int[] BranchPhase = { 4, 2, 0, 0, 2, 1, 1, 2, 3, 3, 2, 4 };

        public static readonly string[] Animals = { "Крыса", "Бык", "Тигр", "Кролик", "Дракон", "Змея", "Лошадь", "Коза", "Обезьяна", "Петух", "Собака", "Свинья" };

        public static readonly string[] BranchRu = { "Цзы", "Чоу", "Инь", "Мао", "Чэнь", "Сы", "У", "Вэй", "Шэнь", "Ю", "Сюй", "Хай" };

        private static readonly string[] StemRu = { "Цзя", "И", "Бин", "Дин", "У", "Цзи", "Гэн", "Синь", "Жэнь", "Гуй" };

        /// <summary>Неотрицательный остаток.</summary>
        public static int Mod(int a, int n) => ((a % n) + n) % n;

        /// <summary>Стихия ствола: 甲乙 Дерево … 壬癸 Вода.</summary>
        public static int StemPhase(int stem) => stem / 2;

        /// <summary>Знак цикла иероглифами: 52 → 丙辰.</summary>
        public static string GanZhi(int index) => "甲乙丙丁戊己庚辛壬癸"[Mod(index, 10)].ToString() + "子丑寅卯辰巳午未申酉戌亥"[Mod(index, 12)];

        /// <summary>Знак цикла по-русски: 30 → «Цзя-у».</summary>
        public static string GanZhiRu(int index) => StemRu[Mod(index, 10)] + "-" + BranchRu[Mod(index, 12)].ToLowerInvariant();

        /// <summary>Номер в цикле по стволу и ветви одной чётности.</summary>
        public static int Index(int stem, int branch) => Mod(6 * stem - 5 * branch, 60);

        /// <summary>Знак дня по юлианскому номеру дня.</summary>
        public static int DayIndex(int jdn) => Mod(jdn + 49, 60);

        /// <summary>Знак дня гражданской даты.</summary>
        public static int DayIndex(DateTime date) => DayIndex((int)Math.Floor(Ephemeris.JD(date.Year, date.Month, date.Day, 12)));

        /// <summary>Знак года: 1856 → 52 = 丙辰.</summary>
        public static int YearIndex(int year) => Mod(year - 4, 60);

        /// <summary>Год столпов: год начинается с 立春 (Солнце на 315°).</summary>
        public static int PillarYear(double jdUT)
        {
            int y = Ephemeris.FromJD(jdUT).Year;
            return jdUT < Ephemeris.SunReaches(315, Ephemeris.JD(y, 1, 20, 0)) ? y - 1 : y;
        }

        /// <summary>Знак месяца (0..59): месяцы открываются сезонами 节, первый — 寅 от 立春.</summary>
        public static int MonthIndex(double jdUT)
        {
            int k = (int)(Ephemeris.Norm(Ephemeris.Sun(jdUT) - 315) / 30);
            int yearStem = YearIndex(PillarYear(jdUT)) % 10;
            return Index(((2 * yearStem + 2) % 10 + k) % 10, (k + 2) % 12);
        }

        /// <summary>Ветвь часа (子 = 0 — с 23:00 до 01:00).</summary>
        public static int HourBranch(double hours) => ((int)Math.Floor((hours + 1) / 2)) % 12;

        /// <summary>Четыре столпа {год, месяц, день, час}. День и час — по истинному солнечному времени; с 23:00 идут уже следующие сутки.</summary>
        public static int[] Pillars(Moment m)
        {
            DateTime ts = m.TrueSolar;
            int day = DayIndex(ts.Hour >= 23 ? ts.Date.AddDays(1) : ts.Date);
            int branch = HourBranch(ts.TimeOfDay.TotalHours);
            int hourStem = ((day % 10) % 5 * 2 + branch) % 10;
            return new[] { YearIndex(PillarYear(m.JdUT)), MonthIndex(m.JdUT), day, Index(hourStem, branch) };
        }

        /// <summary>Долгота Солнца в сезон k (0 = 小寒, 285°).</summary>
        public static double TermLongitude(int k) => Ephemeris.Norm(285 + 15 * k);

        /// <summary>Момент сезона k в григорианском году year; k = 0..23 идут по календарю.</summary>
        public static double TermMoment(int year, int k) => Ephemeris.SunReaches(TermLongitude(k), Ephemeris.JD(year, 1, 1, 0));

        /// <summary>Пекинское время с 1929 года; прежде — местное среднее время Пекина (116°25′ в.).</summary>
        public static double ChinaZone(int year) => year >= 1929 ? 8.0 : 1397 / 180.0;

        /// <summary>Японское время с 1888 года; прежде — местное среднее время Киото (135°46′ в.).</summary>
        public static double JapanZone(int year) => year >= 1888 ? 9.0 : 9.051;

        /// <summary>
        /// Лунно-солнечная дата гражданского дня в поясе zone. Месяц начинается в местный день
        /// новолуния; месяц с зимним солнцестоянием — 11-й; если от 11-го до следующего 11-го
        /// тринадцать месяцев, первый из них без главного сезона 中气 — вставной.
        /// </summary>
        public static LunarDate Lunar(DateTime date, double zone)
        {
            // Local civil days are counted by their Julian day numbers.
            Func<double, int> dayOf = jd => (int)Math.Floor(jd + 0.5 + zone / 24);
            Func<int, double> midnight = day => day - 0.5 - zone / 24;
            Func<int, double> monthOf = day => Ephemeris.NewMoonBefore(midnight(day + 1) - 1e-9);
            Func<double, int> major = jd => (int)(Ephemeris.Sun(jd) / 30);
            Func<double, double> next = nm => Ephemeris.Phase(0, nm + 29.530589);

            int d0 = (int)Math.Floor(Ephemeris.JD(date.Year, date.Month, date.Day, 12));
            double s1 = Ephemeris.SunReaches(270, Ephemeris.JD(date.Year, 12, 1, 0));
            double s2 = s1;
            if (dayOf(s1) > d0) s1 = Ephemeris.SunReaches(270, Ephemeris.JD(date.Year - 1, 12, 1, 0));
            else s2 = Ephemeris.SunReaches(270, Ephemeris.JD(date.Year + 1, 12, 1, 0));
            double m11 = monthOf(dayOf(s1)), nextM11 = monthOf(dayOf(s2));
            bool leapYear = Math.Round((nextM11 - m11) / 29.530589) == 13, leapSeen = false;

            double start = m11, end = next(m11);
            int month = 11;
            bool leap = false;
            while (dayOf(end) <= d0)
            {
                start = end;
                end = next(start);
                if (leapYear && !leapSeen && major(midnight(dayOf(start))) == major(midnight(dayOf(end))))
                {
                    leap = leapSeen = true;
                }
                else { month = month % 12 + 1; leap = false; }
            }
            return new LunarDate
            {
                Year = month >= 11 && date.Month <= 6 ? date.Year - 1 : date.Year,
                Month = month, Day = d0 - dayOf(start) + 1, Leap = leap,
                MonthStartJd = start, MonthLength = dayOf(end) - dayOf(start),
            };
        }
    }

    /// <summary>Лунная дата: год (по григорианскому году своего Нового года), месяц и день с единицы, вставной ли месяц.</summary>
    public class LunarDate
    {
        public int Year, Month, Day;
        public bool Leap;
        /// <summary>Новолуние, открывающее месяц, JD UT.</summary>
        public double MonthStartJd;
        /// <summary>29 или 30 дней.</summary>
        public int MonthLength;

        public override string ToString() => (Leap ? "вставной " : "") + Month + "-й месяц, " + Day + "-й день";
    }
}
