/*
 * Works out the rokuyo, Japan's six-day cycle, for a birth moment and for a target moment, and
 * builds a reading from it. Each date is first converted to a lunar date on Japanese time. The
 * rokuyo number then comes from (lunar month + lunar day) mod 6, and the time of day falls into
 * one of four parts. Compute fills tiles, a worked calculation, cards drawn from the book, a
 * 14-day table and month grids. Book entries are found either by heading prefix (MainEntry) or by
 * scanning the book's block stream (Group). The wheel and grid visuals are passed as lambdas, so
 * they are built only when the reading asks for them.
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

namespace Astrograph.Systems
{
    /// <summary>
    /// Arrays Glyph, Read, Meaning, Proto and Parts are parallel and indexed by rokuyo number 0..5
    /// (先勝 … 赤口), so every lookup in this class relies on that shared order.
    /// </summary>
    public sealed class Rokuyo : NumSystem
    {
        public override int BookNo { get { return 28; } }
        public override string Name { get { return "Рокуё"; } }
        public override string Icon { get { return "\xE708"; } }

        static readonly string[] Deeds = { "Свадьба", "Похороны", "Поминки", "Переезд", "Открытие дела", "Договор", "Путь", "Суд",
            "Больница и операция", "Покупка", "Лотерея и игра", "Сватовство", "Именины и наречение имени", "Стройка", "Начало учёбы",
            "Подарки", "Встреча", "Начало работы", "Возврат долга", "Обряд в храме" };
        const string AllDeeds = "все дела";
        /// <summary>
        /// The choice list puts AllDeeds first, ahead of the twenty deeds, and uses it as the
        /// default; Compute treats any value not found in Deeds as AllDeeds.
        /// </summary>
        static readonly Field Deed = Field.Choice("rk.deed", "Дело", new[] { AllDeeds }.Concat(Deeds).ToArray(), AllDeeds,
            "для какого дела смотреть ближайшие дни; «все дела» — двадцать родов дел на дату");

        /// <summary>
        /// The birth fields come first, followed by the target date, target time and the deed
        /// choice.
        /// </summary>
        public override Field[] Fields { get { return Field.Birth.Concat(new[] { Field.Target, Field.TargetTime, Deed }).ToArray(); } }

        static readonly string[] Glyph = { "先勝", "友引", "先負", "仏滅", "大安", "赤口" };
        static readonly string[] Read = { "Сэнсё", "Томобики", "Сэмбу", "Буцумэцу", "Тайан", "Сякку" };
        static readonly string[] Meaning = { "Первый выигрывает", "Тянущий друга", "Первый проигрывает", "Гибель вещей", "Великий покой", "Красный рот" };
        static readonly string[] Proto = { "速喜", "留連", "小吉", "空亡", "大安", "赤口" };
        /// <summary>Четыре части суток для каждого рокуё: 0 худо, 1 на переломе, 2 благо.</summary>
        static readonly int[][] Parts = { new[] { 2, 1, 0, 0 }, new[] { 2, 0, 2, 2 }, new[] { 0, 1, 2, 2 }, new[] { 0, 0, 0, 0 }, new[] { 2, 2, 2, 2 }, new[] { 0, 2, 0, 0 } };
        static readonly string[] PartKey = { "Утро", "Полдень", "После полудня", "Вечер" };
        static readonly string[] PartName = { "утро (до 11 ч)", "полдень (11–13 ч)", "после полудня (13–17 ч)", "вечер (после 17 ч)" };
        static readonly string[] PartWord = { "худо", "на переломе", "благо" };
        /// <summary>
        /// Unlike the other tables, this one is indexed by the raw remainder (month + day) mod 6
        /// rather than by rokuyo number; entry rem equals Glyph[SeqOf(rem)], for example rem 2
        /// gives 先勝.
        /// </summary>
        static readonly string[] Remainder = { "大安 Тайан", "赤口 Сякку", "先勝 Сэнсё", "友引 Томобики", "先負 Сэмбу", "仏滅 Буцумэцу" };
        static readonly string[] WeekRu = { "Воскресенье", "Понедельник", "Вторник", "Среда", "Четверг", "Пятница", "Суббота" };
        static readonly string[] WeekJa = { "日曜", "月曜", "火曜", "水曜", "木曜", "金曜", "土曜" };
        static readonly string[] WeekShort = { "вс", "пн", "вт", "ср", "чт", "пт", "сб" };

        /// <summary>Номер рокуё по остатку (месяц + число) mod 6.</summary>
        static int SeqOf(int remainder) { return (remainder + 4) % 6; }
        /// <summary>
        /// Example: lunar 3/5 gives (3+5)%6 = 2, and SeqOf(2) = 0, which is 先勝; only Month and Day
        /// are read, so a leap month counts like its ordinary namesake.
        /// </summary>
        static int Of(LunarDate l) { return SeqOf((l.Month + l.Day) % 6); }

        /// <summary>Часть суток по часу: 0 до 11 ч, 1 с 11 до 13 ч, 2 с 13 до 17 ч, 3 после 17 ч.</summary>
        static int Part(double hours)
        {
            // Boundaries are half-open, so exactly 11.0 h falls into part 1 (midday) and exactly
            // 17.0 h into part 3 (evening).
            if (hours < 11) return 0;
            if (hours < 13) return 1;
            if (hours < 17) return 2;
            return 3;
        }

        static string Full(int s) { return Glyph[s] + " " + Read[s]; }
        /// <summary>
        /// The lunar date is computed for the calendar date alone, with the Japan zone offset for
        /// that year, so the rokuyo is the one for the local calendar date, not for the instant.
        /// </summary>
        static LunarDate Lunar(DateTime date) { return China.Lunar(date.Date, China.JapanZone(date.Year)); }
        /// <summary>
        /// 1888 is the year the label switches from the Kyoto wording to Tokyo.
        /// </summary>
        static string ZoneWord(int year) { return year >= 1888 ? "по Токио" : "по японскому (киотскому) времени"; }
        static string Ut(double jd) { return Ephemeris.FromJD(jd).ToString("dd.MM.yyyy HH:mm") + " UT"; }
        /// <summary>
        /// Shifts the Julian day by the Japan zone offset divided by 24 before formatting, so the
        /// printed clock time is Japanese local time.
        /// </summary>
        static string Jp(double jd, int year) { return Ephemeris.FromJD(jd + China.JapanZone(year) / 24).ToString("dd.MM.yyyy HH:mm") + " " + ZoneWord(year); }
        static string LunarText(LunarDate l) { return (l.Leap ? "вставной " : "") + l.Month + "/" + l.Day; }

        public override Reading Compute(Profile p)
        {
            Moment b = p.NeedBirth(), c = p.TargetMoment();
            var deed = p.Text(Deed.Key);
            // Unrecognised or empty deed text falls back to showing all twenty deeds.
            if (!Deeds.Contains(deed)) deed = AllDeeds;
            Book bk = Book;

            DateTime bDate = b.Local.Date;
            LunarDate bl = Lunar(bDate);
            int bs = Of(bl);
            // The part of day is taken from the local clock time of the birth, while the rokuyo
            // comes from the local date.
            int bPart = Part(b.Local.TimeOfDay.TotalHours);
            int bWeek = (int)bDate.DayOfWeek;

            DateTime tDate = c.Local.Date;
            LunarDate tl = Lunar(tDate);
            int ts = Of(tl);
            int a = Part(c.Local.TimeOfDay.TotalHours);
            int tWeek = (int)tDate.DayOfWeek;

            var r = new Reading();
            r.Tiles(new Tile("Рокуё рождения", Glyph[bs] + " " + Read[bs], "«" + Meaning[bs] + "», лунная дата " + LunarText(bl)),
                new Tile("Часть суток", PartWord[Parts[bs][bPart]], PartName[bPart]),
                new Tile("День недели", WeekJa[bWeek], WeekRu[bWeek].ToLower()),
                new Tile("На " + tDate.ToString("dd.MM.yyyy"), Glyph[ts] + " " + Read[ts], "лунная дата " + LunarText(tl) + ", " + PartName[a] + " — " + PartWord[Parts[ts][a]]));
            // The wheel is passed as a lambda, so it is drawn only when the portrait is requested.
            r.Portrait("Колесо шести дней", () => Wheel6(bs, bl, ts, tDate));

            // расчёт
            var calc = new StringBuilder();
            calc.AppendLine("Рождение: " + b + " = " + Ut(b.JdUT) + " = " + Jp(b.JdUT, bDate.Year) + ".");
            AppendLunar(calc, bDate, bl);
            // Capitalises the first letter of the part name so it can open a sentence.
            calc.AppendLine("  " + PartName[bPart].Substring(0, 1).ToUpper() + PartName[bPart].Substring(1) + " — для " + Glyph[bs] + " " + PartWord[Parts[bs][bPart]] + ". День недели: " + WeekRu[bWeek].ToLower() + ", " + WeekJa[bWeek] + ".");
            // Adds a line only when the Japanese date differs from the local date, e.g. for births
            // far west of Japan late in the evening.
            AppendTokyo(calc, b, bDate);
            calc.AppendLine();
            calc.AppendLine("На дату: " + c + " = " + Ut(c.JdUT) + ".");
            AppendLunar(calc, tDate, tl);
            calc.AppendLine("  " + PartName[a].Substring(0, 1).ToUpper() + PartName[a].Substring(1) + " — для " + Glyph[ts] + " " + PartWord[Parts[ts][a]] + ". День недели: " + WeekRu[tWeek].ToLower() + ", " + WeekJa[tWeek] + ".");
            AppendTokyo(calc, c, tDate);
            r.Calc("Расчёт", calc.ToString().TrimEnd());

            // рождение
            r.Head("Рождение в " + Glyph[bs] + " " + Read[bs], "«" + Meaning[bs] + "» · лунная дата " + LunarText(bl) + " · " + PartName[bPart] + " · " + WeekRu[bWeek].ToLower() + ", " + WeekJa[bWeek]);
            r.Card(bk.Entry("Рокуё как день рождения", Glyph[bs]), Tone.Gold, "Рождённый в " + Full(bs));
            r.Card(MainEntry(bk, bs), Tone.Azure, Full(bs) + " — «" + Meaning[bs] + "»");
            // FirstOrDefault may yield null when the book has no matching part entry; the card is
            // still added with that value.
            var bPartE = Group(bk, "Шесть дней и четыре части суток", Glyph[bs]).FirstOrDefault(e => Book.Starts(e.Key, PartKey[bPart]));
            // Only a "bad" part (0) turns the card violet; both "turning point" and "good" stay
            // azure here, unlike the target loop below, which marks turning points rose.
            r.Card(bPartE, Parts[bs][bPart] == 0 ? Tone.Violet : Tone.Azure, "Час рождения: " + PartName[bPart] + " дня " + Glyph[bs] + " — " + PartWord[Parts[bs][bPart]]);
            var bWeekE = Group(bk, "Шесть дней и семь дней недели", Glyph[bs]).FirstOrDefault(e => Book.Starts(e.Key, WeekRu[bWeek]));
            r.Card(bWeekE, Tone.Azure, WeekRu[bWeek] + " · " + WeekJa[bWeek] + " в день " + Glyph[bs]);
            r.Card("Рокуё для человека", bk.Section("Рокуё для человека"), Tone.Gold);
            r.Card("Дни недели", bk.Section("Дни недели"), Tone.Azure);

            // на дату
            r.Head("На дату: " + tDate.ToString("dd.MM.yyyy") + " — " + Full(ts), "лунная дата " + LunarText(tl) + " · " + WeekRu[tWeek].ToLower() + ", " + WeekJa[tWeek] + " · сейчас " + PartName[a] + " — " + PartWord[Parts[ts][a]]);
            r.Card(MainEntry(bk, ts), Tone.Azure, Full(ts) + " — «" + Meaning[ts] + "»");
            var all = Group(bk, "Шесть дней и четыре части суток", Glyph[ts]);
            // One card is added for each of the four parts of the target day, and the part the
            // target time falls into is marked with ◆.
            for (var k = 0; k < 4; k++)
            {
                var e = all.FirstOrDefault(x => Book.Starts(x.Key, PartKey[k]));
                r.Card(e, Parts[ts][k] == 0 ? Tone.Violet : Parts[ts][k] == 1 ? Tone.Rose : Tone.Azure,
                    (k == a ? "◆ " : "") + PartName[k] + " — " + PartWord[Parts[ts][k]]);
            }
            var w = Group(bk, "Шесть дней и семь дней недели", Glyph[ts]).FirstOrDefault(e => Book.Starts(e.Key, WeekRu[tWeek]));
            r.Card(w, Tone.Azure, WeekRu[tWeek] + " · " + WeekJa[tWeek] + " в день " + Glyph[ts]);
            var dl = Group(bk, "Шесть дней и двадцать дел", Glyph[ts]);
            r.Head("Дела дня " + Full(ts), deed == AllDeeds ? "двадцать родов дел по своду" : "выбранное дело: " + deed);
            // With a single deed chosen, only entries whose key starts with that deed are shown;
            // otherwise every entry in the group is.
            foreach (var e in dl) if (deed == AllDeeds || Book.Starts(e.Key, deed)) r.Card(e, Tone.Azure, e.Key + " — в день " + Glyph[ts]);

            // даты вперёд и лунный месяц целиком
            r.Head("Лунный месяц и ближайшие дни", "рокуё идут подряд внутри месяца и начинаются заново с новолуния");
            r.Visual(MonthTitle("Месяц на дату", tl), () => MonthGrid(tDate, tl));
            var rows = new List<string[]>();
            var days = new List<DateTime>();
            // Each of the 14 days gets its own lunar date, so the table follows the sequence
            // restarting at a new moon, which is flagged when the lunar day is 1.
            for (var i = 0; i < 14; i++)
            {
                DateTime d = tDate.AddDays(i);
                LunarDate l = Lunar(d);
                int s = Of(l);
                days.Add(d);
                rows.Add(new[] { d.ToString("dd.MM") + " " + WeekShort[(int)d.DayOfWeek], LunarText(l), Full(s),
                    GoodParts(s), l.Day == 1 ? "новый месяц" : "" });
            }
            r.Visual("Ближайшие " + 14 + " дней", () => Fit(Vis.Table(new[] { "Дата", "Луна", "Рокуё", "Благие части суток", "" }, rows)));
            // For a chosen deed, the 14 days are walked again and each day's deed entry is shown;
            // 仏滅 (3) and 赤口 (5) days are marked violet.
            if (deed != AllDeeds)
                foreach (DateTime d in days)
                {
                    int s = Of(Lunar(d));
                    var e = Group(bk, "Шесть дней и двадцать дел", Glyph[s]).FirstOrDefault(x => Book.Starts(x.Key, deed));
                    r.Card(e, s == 3 || s == 5 ? Tone.Violet : Tone.Azure, d.ToString("dd.MM.yyyy") + " — " + deed + ": " + Full(s));
                }
            r.Visual(MonthTitle("Месяц рождения", bl), () => MonthGrid(bDate, bl));
            return r;
        }

        static string MonthTitle(string word, LunarDate l)
        {
            // The month opens on the rokuyo of day 1: SeqOf((month + 1) % 6). Example: month 1
            // gives SeqOf(2) = 0, 先勝, and month 7 gives the same value.
            return word + ": " + (l.Leap ? "вставной " : "") + l.Month + "-й лунный месяц, открывается днём " + Glyph[SeqOf((l.Month + 1) % 6)];
        }

        static string GoodParts(int s)
        {
            var list = new List<string>();
            string[] names = { "утро", "полдень", "после полудня", "вечер" };
            // Lists only parts rated 2; 大安 gives "весь день", 仏滅 gives "нет" and 先勝 gives just
            // "утро".
            for (var k = 0; k < 4; k++) if (Parts[s][k] == 2) list.Add(names[k]);
            if (list.Count == 0) return "нет";
            return list.Count == 4 ? "весь день" : string.Join(", ", list);
        }

        static BookEntry MainEntry(Book b, int s)
        {
            // Finds the first top-level entry under the "Трактовки" H2 with no H3 whose key starts
            // with the glyph; returns null if there is none.
            return b.Entries.FirstOrDefault(e => e.H2 == "Трактовки" && e.H3 == null && Book.Starts(e.Key, Glyph[s]));
        }

        static void AppendLunar(StringBuilder c, DateTime date, LunarDate l)
        {
            int year = date.Year;
            double start = l.MonthStartJd;
            // The next new moon is searched from one mean synodic month (29.530589 days) after
            // this month's start.
            double next = Ephemeris.Phase(0, start + 29.530589);
            c.AppendLine("  Новолуние: " + Ut(start) + " = " + Jp(start, year) + ".");
            c.AppendLine("  Следующее: " + Ut(next) + " = " + Jp(next, year) + ". В месяце " + l.MonthLength + " дней.");
            // Gives the first multiple of 30° of solar longitude after the Sun's position at the
            // new moon; the 1e-9 pushes an exact multiple on to the next one. Example: 312.4° →
            // ceil(10.413) × 30 = 330°.
            double boundary = Ephemeris.Norm(Math.Ceiling(Ephemeris.Sun(start) / 30 + 1e-9) * 30);
            double t0 = Ephemeris.SunReaches(boundary, start);
            // Maps the longitude to an index into China.Terms, counting 15° steps from 285°.
            // Example: 330° → round(45/15) = 3; 0° → −19, which Mod turns into 5.
            int ti = China.Mod((int)Math.Round((boundary - 285) / 15), 24);
            string mid = "Средний срок " + China.Terms[ti] + " (" + boundary.ToString("0") + "°) — " + Ephemeris.FromJD(t0 + China.JapanZone(year) / 24).ToString("dd.MM.yyyy");
            // For a leap month the computed term line is replaced by the no-term explanation.
            c.AppendLine(l.Leap
                ? "  В месяце нет среднего срока → вставной месяц, номер предыдущего: " + l.Month + "-й."
                : "  " + mid + ", внутри месяца → месяц " + l.Month + "-й.");
            c.AppendLine("  " + date.ToString("dd.MM.yyyy") + " — " + l.Day + "-е число. Лунная дата " + LunarText(l) + ".");
            int rem = (l.Month + l.Day) % 6;
            c.AppendLine("  (" + l.Month + " + " + l.Day + ") mod 6 = " + (l.Month + l.Day) + " mod 6 = " + rem + " → " + Remainder[rem] + ".");
            // Rokuyo of day 1 of this month; day d then has (start6 + d − 1) % 6, which agrees
            // with Of because each day steps the sum by one.
            int start6 = SeqOf((l.Month + 1) % 6);
            var sb = new StringBuilder("  Проверка «на пальцах»: " + l.Month + "-й месяц начинается с " + Glyph[start6] + ";");
            for (var d = 1; d <= l.Day; d++)
            {
                // Flushes before days 1, 9, 17 and so on: the first flush writes the header line,
                // and each later one ends a row of eight days.
                if ((d - 1) % 8 == 0) { c.AppendLine(sb.ToString()); sb.Clear(); sb.Append("   "); }
                sb.Append(" " + d + " " + Glyph[(start6 + d - 1) % 6] + (d < l.Day ? "," : "."));
            }
            c.AppendLine(sb.ToString());
        }

        static void AppendTokyo(StringBuilder c, Moment m, DateTime local)
        {
            int year = local.Year;
            // Converts the instant to a Japanese calendar date by adding the zone offset to the UT
            // Julian day and dropping the time.
            DateTime tokyo = Ephemeris.FromJD(m.JdUT + China.JapanZone(year) / 24).Date;
            if (tokyo == local) return;
            LunarDate l = Lunar(tokyo);
            int s = Of(l);
            // "уже" means Japan is already on a later date, "ещё" that it is still on an earlier
            // one; the remainder arithmetic is shown for that Japanese date.
            c.AppendLine("  " + (tokyo > local ? "В Японии в этот миг уже " : "В Японии в этот миг ещё ") + tokyo.ToString("dd.MM.yyyy") + ": " + LunarText(l) + " → " + (l.Month + l.Day) + " mod 6 = " + ((l.Month + l.Day) % 6) + " → " + Full(s) + ".");
        }

        /// <summary>Записи под подзаголовком h3 из группы, открытой абзацем group; группа кончается следующим абзацем или заголовком.</summary>
        static List<BookEntry> Group(Book b, string h3, string group)
        {
            var list = new List<BookEntry>();
            // inSection marks that we are under an H3 whose text starts with h3
            // (case-insensitive); done marks that the paragraph opening the group has been seen,
            // after which Term/Def pairs are collected.
            bool inSection = false, done = false;
            string term = null;
            foreach (BookBlock x in b.Blocks)
            {
                // Any heading ends the collection once the group has been found; before that it
                // only re-evaluates whether we are inside the wanted H3.
                if (x.Kind == BlockKind.H2 || x.Kind == BlockKind.H3)
                {
                    if (done) break;
                    inSection = x.Kind == BlockKind.H3 && x.Text.StartsWith(h3, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inSection) continue;
                // The first paragraph-like block starting with group opens the group, and the next
                // such block after that ends it; non-matching paragraphs before the group just
                // keep scanning.
                if (x.Kind == BlockKind.Para || x.Kind == BlockKind.Lead || x.Kind == BlockKind.Box)
                {
                    if (done) break;
                    done = Book.Starts(x.Text, group);
                    continue;
                }
                if (!done) continue;
                // A Def is paired with the most recent Term and the term is then cleared, so a Def
                // without a preceding Term is skipped and a Term followed by several Defs keeps
                // only the first.
                if (x.Kind == BlockKind.Term) term = x.Text;
                else if (x.Kind == BlockKind.Def && term != null)
                {
                    list.Add(new BookEntry { H3 = h3, Group = group, Key = term, Text = x.Text });
                    term = null;
                }
            }
            return list;
        }

        static FrameworkElement Fit(FrameworkElement e) { return new Border { MinWidth = 580, Child = e }; }

        /// <summary>Месяц по числам: каждой клетке её рокуё и число.</summary>
        static FrameworkElement MonthGrid(DateTime date, LunarDate l)
        {
            // Steps back (day − 1) days to get the Gregorian date of lunar day 1.
            DateTime first = date.AddDays(1 - l.Day);
            int n = l.MonthLength;
            // Rounds the cell count up to a multiple of 6: 30 days give 5 columns, 29 days also
            // give 5, and the 30th cell stays empty.
            int cols = (n + 5) / 6;
            var top = new string[cols * 6];
            var bottom = new string[cols * 6];
            var hot = new bool[cols * 6];
            for (var d = 1; d <= n; d++)
            {
                // A bare LunarDate with only Month and Day is enough, since Of reads only these
                // two.
                var x = new LunarDate { Month = l.Month, Day = d };
                top[d - 1] = Glyph[Of(x)];
                bottom[d - 1] = d + "-е · " + first.AddDays(d - 1).ToString("dd.MM");
                // Highlights the cell of the date being shown.
                hot[d - 1] = d == l.Day;
            }
            return Fit(Vis.Grid(cols, 6, top, bottom, hot, 96));
        }

        static Color Gold { get { return Schemes.Gold; } }
        static Color Azure { get { return Schemes.Azure; } }
        static Color Rose { get { return Schemes.Rose; } }
        static Color Ink { get { return Schemes.Ink; } }
        static Color Dim { get { return Schemes.Dim; } }

        /// <summary>Колесо шести рокуё с частями суток и открываемыми месяцами; в центре — рокуё рождения и рокуё на дату.</summary>
        static FrameworkElement Wheel6(int birth, LunarDate bl, int target, DateTime tDate)
        {
            const double S = 604, cx = 302, cy = 302;
            var cv = Schemes.New(S, S);
            Halo(cv, cx, cy, 300, Gold);
            for (var i = 0; i < 6; i++)
            {
                // Sector i covers 60° starting at −120°; with WPF's downward y axis, sector 0 (先勝)
                // is centred at the top and the others follow clockwise.
                double a0 = -120 + 60.0 * i, a1 = a0 + 60, am = a0 + 30;
                bool isBirth = i == birth, isTarget = i == target;
                // 大安 is gold, 仏滅 and 赤口 are rose, and the rest are azure.
                Color tone = i == 4 ? Gold : (i == 3 || i == 5 ? Rose : Azure);
                // The birth sector gets a denser fill, a gold outline and a glow; the target
                // sector gets a thicker azure outline, and if both are the same sector the birth
                // styling wins.
                Sector(cv, cx, cy, 144, 262, a0, a1,
                    Color.FromArgb((byte)(isBirth ? 0x40 : 0x1A), tone.R, tone.G, tone.B),
                    isBirth ? Gold : (isTarget ? Azure : Color.FromArgb(0x70, Gold.R, Gold.G, Gold.B)),
                    isBirth || isTarget ? 2.2 : 0.9, isBirth);
                Sector(cv, cx, cy, 92, 144, a0, a1, Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF), Color.FromArgb(0x50, Gold.R, Gold.G, Gold.B), 0.8, false);
                for (var k = 0; k < 4; k++)
                {
                    int ps = Parts[i][k];
                    Color pt = ps == 2 ? Gold : (ps == 1 ? Azure : Rose);
                    // Outer ring of four 15° slots per rokuyo, one per part of day, each trimmed
                    // by 1° at both ends to leave gaps; good parts are drawn more opaque.
                    Sector(cv, cx, cy, 266, 290, a0 + 15 * k + 1, a0 + 15 * k + 14, Color.FromArgb(ps == 2 ? (byte)0x88 : (byte)0x40, pt.R, pt.G, pt.B), Color.FromArgb(0x80, pt.R, pt.G, pt.B), 0.8, false);
                }
                int m1 = i + 1;
                Point p = At(cx, cy, 200, am);
                Schemes.T(cv, p.X, p.Y - 46, Glyph[i], 36, isBirth ? Gold : (isTarget ? Azure : Ink), true, isBirth);
                Schemes.T(cv, p.X, p.Y + 1, Read[i], 15, isBirth ? Gold : Ink, true, true);
                Schemes.T(cv, p.X, p.Y + 21, Meaning[i], 13, Dim, true, false);
                // Rokuyo i opens lunar months i+1 and i+7, in line with the MonthTitle formula.
                Schemes.T(cv, p.X, p.Y + 38, "открывает мес. " + m1 + " и " + (m1 + 6), 12, Color.FromArgb(0xC0, Gold.R, Gold.G, Gold.B), true, false);
                Point pc = At(cx, cy, 118, am);
                Schemes.T(cv, pc.X, pc.Y - 13, Proto[i], 18, Color.FromArgb(0xC0, Gold.R, Gold.G, Gold.B), true, false);
            }
            Schemes.Ring(cv, cx, cy, 262, Color.FromArgb(0xA0, Gold.R, Gold.G, Gold.B), 1.2, null);
            Schemes.Ring(cv, cx, cy, 144, Color.FromArgb(0x80, Gold.R, Gold.G, Gold.B), 0.9, null);
            Schemes.Disk(cv, cx, cy, 84, Gold, true);
            Schemes.T(cv, cx, 236, "рождение " + LunarText(bl), 13, Dim, true, false);
            Schemes.T(cv, cx, 254, Glyph[birth], 30, Gold, true, true);
            Schemes.T(cv, cx, 296, Read[birth], 14, Ink, true, true);
            Schemes.T(cv, cx, 320, "на " + tDate.ToString("dd.MM.yyyy"), 12, Dim, true, false);
            Schemes.T(cv, cx, 336, Glyph[target] + " " + Read[target], 14, Azure, true, false);
            return cv;
        }

        static Point At(double cx, double cy, double r, double deg)
        {
            double a = deg * Math.PI / 180;
            // Angles are in degrees measured from the +x axis; because screen y grows downward,
            // positive angles turn clockwise.
            return new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }

        static void Sector(Canvas cv, double cx, double cy, double r1, double r2, double a0, double a1, Color fill, Color stroke, double thick, bool glow)
        {
            var f = new PathFigure { StartPoint = At(cx, cy, r2, a0), IsClosed = true };
            // Outline: outer arc clockwise from a0 to a1, a line inward, the inner arc
            // counterclockwise back to a0, and closure back to the start; the large-arc flag is
            // set only for spans over 180°.
            f.Segments.Add(new ArcSegment(At(cx, cy, r2, a1), new Size(r2, r2), 0, a1 - a0 > 180, SweepDirection.Clockwise, true));
            f.Segments.Add(new LineSegment(At(cx, cy, r1, a1), true));
            f.Segments.Add(new ArcSegment(At(cx, cy, r1, a0), new Size(r1, r1), 0, a1 - a0 > 180, SweepDirection.Counterclockwise, true));
            var g = new PathGeometry();
            g.Figures.Add(f);
            var pa = new System.Windows.Shapes.Path { Data = g, Fill = new SolidColorBrush(fill), Stroke = new SolidColorBrush(stroke), StrokeThickness = thick, IsHitTestVisible = false };
            if (glow) pa.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 0, Color = stroke, Opacity = 0.7 };
            cv.Children.Add(pa);
        }

        static void Halo(Canvas cv, double cx, double cy, double r, Color tone)
        {
            // A radial fade from faint tone at the centre to fully transparent at the rim, placed
            // so that it is centred on (cx, cy).
            var e = new System.Windows.Shapes.Ellipse { Width = r * 2, Height = r * 2, IsHitTestVisible = false, Fill = new RadialGradientBrush { GradientStops = { new GradientStop(Color.FromArgb(0x22, tone.R, tone.G, tone.B), 0), new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 1) } } };
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r);
            cv.Children.Add(e);
        }
    }

    sealed class SinoEntry
    {
        public string Sub;
        public string Key;
        public string Text;
    }
}
