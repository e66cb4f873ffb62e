/*
 * Computes a name-and-day divination and builds its on-screen reading. A name's letters are summed
 * by the Slavonic numeral table or the Greek isopsephy table, with Latin first transliterated to
 * Cyrillic. A lunar day is added to the sum, and the total is reduced modulo 29 into 1…29, with
 * zero counted as 29. BeltNumbers places each of the 29 numbers in exactly one of six belts: three
 * of Life and three of Death. Compute reads the profile, counts one or two names and derives a
 * birth number plus, for most question kinds, an event number. It then fills tiles, a sphere
 * portrait, a worked calculation, verdicts for two-person questions and cards looked up in the
 * book. For the life-and-death kind the birth block is written before the event block; for every
 * other kind it is written after.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;
using Path = System.Windows.Shapes.Path;

namespace Astrograph.Systems
{
    /// <summary>Сфера Петосириса — ворожба по имени и дню:
    /// имя переводят в число, с числом дня Луны складывают, делят на 29 — остаток показывает,
    /// в какой половине сферы и в каком поясе стоит вопрос: жизнь или смерть. Ответ — по своду
    /// «Двадцать девять чисел» и по родам вопросов.</summary>
    public sealed class PetosirisSphere : NumSystem
    {
        public override int BookNo => 1;
        public override string Name => "Сфера Петосириса";
        public override string Icon => "\uE708";

        /// <summary>
        /// The position in this array is the kind index ki used everywhere else: 0 is life and
        /// death, 2 is the two-person dispute and 4 is marriage. KindTerm, KindLead and DayWord are
        /// indexed by the same ki, so all four arrays must keep the same order and length. Slot 0
        /// of KindTerm and KindLead is null, so every lookup in them is guarded by ki &gt; 0 or by
        /// a two-name kind.
        /// </summary>
        static readonly string[] Kinds = { "жизнь и кончина", "болезнь", "спор двоих", "путь",
            "брак", "дело", "пропажа", "ребёнок" };

        /// <summary>Заглавие рода — для карточки и выбора статьи.</summary>
        static readonly string[] KindTerm = { null, "Болезнь", "Спор и тяжба", "Путь", "Брак",
            "Дело", "Пропажа", "Ребёнок" };

        /// <summary>Зачин статьи свода — по нему в своде ищут статью рода.</summary>
        static readonly string[] KindLead = { null, "Болезнь.", "Спор.", "Путь.", "Брак.",
            "Дело.", "Пропажа.", "Ребёнок." };

        /// <summary>Имена всех родов — для полного свода числа по родам вопроса.</summary>
        static readonly string[] AllLeads = { "Болезнь.", "Спор.", "Путь.", "Брак.",
            "Дело.", "Пропажа.", "Ребёнок." };

        /// <summary>Как род называет день вопроса в объяснении.</summary>
        static readonly string[] DayWord = { "день кончины", "день, в который слёг", "день суда или схватки",
            "день выхода в путь", "день сватовства или венчания", "день начала дела",
            "день, когда хватились пропажи", "день рождения ребёнка или вопроса" };

        /// <summary>
        /// Compute maps any text that is not one of Kinds to index 0 through Math.Max(0, IndexOf),
        /// so an unknown choice behaves like the default.
        /// </summary>
        static readonly Field Kind = Field.Choice("pet.kind", "Род вопроса", Kinds, Kinds[0], "жизнь и кончина — как в примере книги: по дню рождения и по дню кончины");
        /// <summary>Имя: полное (с фамилией) или одно личное.</summary>
        static readonly Field Form = Field.Choice("pet.form", "Имя", new[] { "имя и фамилия", "одно имя" }, "имя и фамилия",
            "для всей жизни — полное имя; для малого дела — одно личное");
        /// <summary>
        /// The event date is read only when the kind or the other inputs make Compute use an event
        /// day. If the text is present but cannot be parsed, Compute stops with NeedInput instead
        /// of falling back to today.
        /// </summary>
        static readonly Field Day = Field.DateF("pet.day", "День события", "07.01.1943", "день кончины, болезни, суда, выхода в путь…; пусто — сегодня (день вопроса)");
        /// <summary>
        /// A lunar day typed here overrides the event date entirely; Compute accepts only whole
        /// numbers from 1 to 30.
        /// </summary>
        static readonly Field Moon = new Field("pet.moon", "День Луны", "", "1…30; пусто — по дате события") { Width = 70 };

        /// <summary>
        /// Indexed by the BeltOf result. Entries 0…2 are the Life belts, shown in the upper half of
        /// the sphere; entries 3…5 are the Death belts, shown in the lower half.
        /// </summary>
        static readonly string[] BeltName = { "Жизнь великая", "Жизнь средняя", "Жизнь малая",
            "Смерть малая", "Смерть средняя", "Смерть великая" };
        /// <summary>
        /// Joined with BeltName as "I. Жизнь великая" and the like, this forms the section and
        /// entry titles looked up in the book, so the two arrays must stay aligned.
        /// </summary>
        static readonly string[] BeltRoman = { "I", "II", "III", "IV", "V", "VI" };

        // Числа поясов: три пояса Жизни (I…III), затем три пояса Смерти (IV…VI).
        static readonly int[][] BeltNumbers = {
            new[] { 1, 2, 3, 4, 7, 9, 11 },
            new[] { 13, 14, 16, 17, 19, 20 },
            new[] { 23, 26, 27 },
            new[] { 5, 6, 8, 10, 12 },
            new[] { 15, 18, 21, 22, 24 },
            new[] { 25, 28, 29 },
        };

        /// <summary>Пояс числа: 0…2 — Жизнь, 3…5 — Смерть.</summary>
        static int BeltOf(int n)
        {
            // A linear scan over the six belts. The rows of BeltNumbers together hold 1…29 exactly
            // once, so every value Rem returns is found in exactly one belt.
            for (int b = 0; b < 6; b++) if (BeltNumbers[b].Contains(n)) return b;
            // Any number that is absent from the table lands in the last belt, VI.
            return 5;
        }

        /// <summary>Верхняя половина — Жизнь, нижняя — Смерть.</summary>
        static bool Life(int n) => BeltOf(n) < 3;

        /// <summary>
        /// Holds the result of counting one name; Words, Lines and Sums are parallel lists, and the
        /// same index in each refers to the same word.
        /// </summary>
        sealed class NameCount
        {
            public string Table;      // какая таблица (цифирь или греческая изопсефия)
            public string Note;       // что перешло по звуку
            /// <summary>
            /// The total is recomputed from Sums on each read; when only the first word was
            /// counted, it equals that word's sum.
            /// </summary>
            public int Total => Sums.Sum();
            /// <summary>
            /// Words are stored upper-cased, and Lines holds the per-letter breakdown such as "А =
            /// 1   Н = 50". Both are printed word by word in the calculation text.
            /// </summary>
            public readonly System.Collections.Generic.List<string> Words = new System.Collections.Generic.List<string>();
            public readonly System.Collections.Generic.List<string> Lines = new System.Collections.Generic.List<string>();
            public readonly System.Collections.Generic.List<int> Sums = new System.Collections.Generic.List<int>();
        }

        /// <summary>Церковнославянская цифирь: а1 в2 г3 д4 е5 s6 з7 и8 ѳ9 і10 ∣ к20 … ц900.</summary>
        static int Slavonic(char c)
        {
            // Modern letters are folded onto Slavonic values: э and ё count as е (5), й counts as
            // и (8), and я takes 900 together with ц. Letters not listed here, for example б or ж,
            // count 0 but still appear in the breakdown as "= 0". Example: "Анна" gives 1 + 50 +
            // 50 + 1 = 102.
            switch (char.ToLowerInvariant(c))
            {
                case 'а': return 1;
                case 'в': return 2;
                case 'г': return 3;
                case 'д': return 4;
                case 'е': case 'э': case 'ё': return 5;
                case 'ѕ': return 6;
                case 'з': return 7;
                case 'и': case 'й': return 8;
                case 'ѳ': return 9;
                case 'і': case 'ї': return 10;
                case 'к': return 20;
                case 'л': return 30;
                case 'м': return 40;
                case 'н': return 50;
                case 'ѯ': return 60;
                case 'о': return 70;
                case 'п': return 80;
                case 'ч': return 90;
                case 'р': return 100;
                case 'с': return 200;
                case 'т': return 300;
                case 'у': case 'ѵ': return 400;
                case 'ф': return 500;
                case 'х': return 600;
                case 'ѱ': return 700;
                case 'ѡ': return 800;
                case 'ц': case 'я': return 900;
                default: return 0;
            }
        }

        /// <summary>Греческая изопсефия: α1 … ϡ900.</summary>
        static int Greek(char c)
        {
            // Final ς and medial σ both count 200. Any character outside the table counts 0, which
            // is why Count strips marks from Greek text before the letters reach this switch.
            switch (char.ToLowerInvariant(c))
            {
                case 'α': return 1;
                case 'β': return 2;
                case 'γ': return 3;
                case 'δ': return 4;
                case 'ε': return 5;
                case 'ϛ': case 'ϝ': return 6;   // стигма, дигамма
                case 'ζ': return 7;
                case 'η': return 8;
                case 'θ': return 9;
                case 'ι': return 10;
                case 'κ': return 20;
                case 'λ': return 30;
                case 'μ': return 40;
                case 'ν': return 50;
                case 'ξ': return 60;
                case 'ο': return 70;
                case 'π': return 80;
                case 'ϙ': case 'ϟ': return 90;   // коппа
                case 'ρ': return 100;
                case 'ς': case 'σ': return 200;
                case 'τ': return 300;
                case 'υ': return 400;
                case 'φ': return 500;
                case 'χ': return 600;
                case 'ψ': return 700;
                case 'ω': return 800;
                case 'ϡ': return 900;           // сампи
                default: return 0;
            }
        }

        /// <summary>Счёт имени. Кириллица — по славянской цифири, греческий — по изопсефии;
        /// латиницу перекладывают по звуку кириллицей.
        /// firstOnly — только первое слово (имя, без фамилии).</summary>
        static NameCount Count(string name, bool firstOnly, string fieldLabel)
        {
            // Leading and trailing whitespace is removed before any script checks, so a blank name
            // reaches the "no letters" error below rather than producing a zero count.
            var t = name.Trim();
            // Arabic script is rejected outright with NeedInput; the field label is put into the
            // message so the user knows which name to rewrite.
            if (t.Any(WestLetters.IsArabic))
                throw new NeedInput("Сфера считает имя по церковнославянской цифири или по греческой изопсефии. Запишите имя в поле «"
                    + fieldLabel + "» кириллицей или по-гречески.");
            var cnt = new NameCount();
            // One Greek letter anywhere switches the whole name to the Greek table. Inside each
            // word only Greek letters are kept afterwards, so Cyrillic or Latin letters mixed into
            // a Greek name are silently dropped.
            bool greek = t.Any(WestLetters.IsGreek);
            if (greek) t = WestLetters.StripMarks(t);
            else if (t.Any(WestLetters.IsLatin))
            {
                // Latin is transliterated only when no Greek is present. The converted text is
                // kept in Note so the calculation can show what was actually counted.
                t = WestLetters.LatinToCyrillic(t);
                cnt.Note = "латиница переложена по звуку на славянский лад: " + t;
            }
            cnt.Table = greek ? "греческая изопсефия (таблица 2)" : "церковнославянская цифирь (таблица 1)";
            // Hyphen and comma split words as well, so a hyphenated surname is counted as two
            // words, each with its own sum line.
            var parts = t.Split(new[] { ' ', '-', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var wtext in parts)
            {
                // In Cyrillic mode every character that char.IsLetter accepts is kept, including
                // letters that score 0; digits and punctuation are removed.
                string w = new string(wtext.Where(ch => greek ? WestLetters.IsGreek(ch) : char.IsLetter(ch)).ToArray());
                // A part with no usable letters, such as "123", is skipped and does not count as
                // the first word when only the personal name is wanted.
                if (w.Length == 0) continue;
                var line = new System.Text.StringBuilder();
                int sum = 0;
                foreach (var ch in w)
                {
                    int n = greek ? Greek(ch) : Slavonic(ch);
                    sum += n;
                    // Each letter is listed as its upper-case form with its value, separated by
                    // three spaces; the trailing spaces are trimmed when the line is stored.
                    line.Append(char.ToUpper(ch)).Append(" = ").Append(n).Append("   ");
                }
                cnt.Words.Add(w.ToUpper());
                cnt.Lines.Add(line.ToString().TrimEnd());
                cnt.Sums.Add(sum);
                // With firstOnly the loop ends after the first word that actually had letters.
                if (firstOnly) break; // только имя, без фамилии
            }
            // An empty or letterless name becomes an error instead of a silent zero total.
            if (cnt.Sums.Count == 0)
                throw new NeedInput("В поле «" + fieldLabel + "» нет букв, которые можно сосчитать.");
            return cnt;
        }

        /// <summary>Деление на 29: остаток от деления суммы имени и дня на 29 — номер числа.
        /// Делитель 29 потому, что в книге 29 чисел; если сумма меньше 29 — она сама и есть остаток.</summary>
        static int Rem(int sum)
        {
            // Example: 17 + 27 = 44 gives 44 % 29 = 15, and 58 gives 0, which is reported as 29.
            // For positive sums the result always lies in 1…29, which BeltOf covers completely.
            int r = sum % 29;
            return r == 0 ? 29 : r; // остаток ноль считается за 29
        }

        /// <summary>День Луны 1…30 от новолуния; заодно возвращает источник.</summary>
        static int MoonDay(DateTime date, double zone, out string how)
        {
            // LunarDay returns the day number and, through jdd, a Julian day for the new moon. The
            // zone, in hours, is added as zone / 24 of a day so the new moon is printed in local
            // clock time.
            double jdd;
            var day = WestLetters.LunarDay(date, zone, out jdd);
            var nm = Ephemeris.FromJD(jdd + zone / 24);
            how = "новолуние " + nm.ToString("dd.MM.yyyy HH:mm") + " — 1-й день; "
                + date.ToString("dd.MM") + " — " + day + "-й день";
            return day;
        }

        /// <summary>
        /// Field.Name2 is read only for the dispute and marriage kinds; for the other kinds it is
        /// ignored.
        /// </summary>
        public override Field[] Fields => new[] { Field.Name, Field.Date, Field.Time, Kind, Day, Moon, Form, Field.Name2 };

        /// <summary>
        /// One highlighted number on the sphere: which number to circle, the legend text, and the
        /// ring colour.
        /// </summary>
        sealed class Mark
        {
            public int No;
            public string Label;
            public Color Tone;
            public Mark(int no, string label, Color tone) { No = no; Label = label; Tone = tone; }
        }

        public override Reading Compute(Profile p)
        {
            // The book is read once here and passed to LifeBlock and to every card lookup below.
            var book = Book;
            string cyr = p.NeedText(Field.Name);
            var date = p.NeedDate(Field.Date);
            // ki drives every later branch: 0 selects the birth-and-death layout, 2 and 4 are the
            // kinds that take a second name.
            int ki = Math.Max(0, Array.IndexOf(Kinds, p.Text(Kind.Key)));
            bool firstOnly = p.Text(Form.Key) == "одно имя";
            bool dispute = ki == 2; // вдвоём, спор
            bool quarrel = ki == 4; // вдвоём, брак
            string zoneHow;
            // z is the time-zone offset in hours; zoneHow is only printed at the end of the
            // calculation text.
            double z = WestLetters.ZoneOf(p, out zoneHow);
            // Both name forms are counted. nm follows the user's choice, and nmAlt is used only
            // for the comparison block near the end. For a one-word name the two totals are equal,
            // so that block is skipped.
            var nm = Count(cyr, firstOnly, Field.Name.Label);
            var nmAlt = Count(cyr, !firstOnly, Field.Name.Label);

            // День Луны рождения: по дате; если указано время — точнее, по часу.
            string dayHow;
            int day;
            // When a birth time is given, the lunar day is taken at the exact moment of birth
            // instead of from the calendar date alone.
            var clockBirth = p.Clock(Field.Time.Key);
            if (clockBirth != null)
            {
                // The Julian day is built from the local date and the clock hours. Subtracting z /
                // 24 converts it to universal time before the lunar age is measured, and the new
                // moon is shifted back to local time for display.
                double jb = Ephemeris.JD(date.Year, date.Month, date.Day, clockBirth.Value.TotalHours);
                double jd, age;
                day = WestLetters.LunarDayAt(jb - z / 24, out jd, out age);
                dayHow = "новолуние " + Ephemeris.FromJD(jd + z / 24).ToString("dd.MM.yyyy HH:mm")
                    + "; в миг рождения Луне " + age.ToString("0.0", Zodiac.Ru) + " сут. → " + day + "-й день";
            }
            else
            {
                // Without a time, the lunar day comes from the date alone through MoonDay.
                day = MoonDay(date, z, out dayHow);
            }

            // Example from AppendDivision: a name total of 17 and lunar day 27 give 44, remainder
            // 15, which is belt V, Смерть средняя.
            int lifeNo = Rem(nm.Total + day);

            // День события — день кончины (обычно), болезни, суда, выхода в путь…
            // Если даты нет — берётся сегодняшний день.
            var edate = p.Date(Day.Key);
            // An empty event-date field is allowed, but text that will not parse is an error. This
            // check runs even when the event day is not used afterwards.
            if (edate == null && p.Text(Day.Key).Length > 0)
                throw new NeedInput("Не удалось прочесть дату в поле «" + Day.Label + "». Пишите ДД.ММ.ГГГГ, например 07.01.1943.");
            string moonTxt = p.Text(Moon.Key);
            int dayEv = 0;
            string dayEvHow = null;
            // Every kind except life and death always uses an event day. For life and death the
            // event day is used only if an event date or a lunar day was entered; otherwise only
            // the birth number is shown.
            bool usesDay = ki != 0 || edate != null || moonTxt.Length > 0;
            if (usesDay)
            {
                // A typed lunar day wins over the event date; the date is still validated above
                // but is not used for the event day.
                if (moonTxt.Length > 0)
                {
                    if (!int.TryParse(moonTxt, out dayEv) || dayEv < 1 || dayEv > 30)
                        throw new NeedInput("В поле «" + Moon.Label + "» пишите номер дня от новолуния: 1…30 (или оставьте пустым — посчитается по дате).");
                    dayEvHow = "день Луны вписан вручную: " + dayEv + "-й";
                }
                else
                {
                    // Without an event date, today's date supplies the lunar day.
                    dayEv = MoonDay(edate ?? DateTime.Today, z, out dayEvHow);
                    // Because of the earlier check, edate is null here only when the field was
                    // empty. The note therefore marks the today fallback rather than a parse
                    // failure.
                    if (edate == null && p.Text(Day.Key).Length == 0) dayEvHow += "\n  (дата не указана — взят день вопроса, сегодня)";
                }
            }
            // eventNo stays 0 when no event day is used; every later use of it is guarded by
            // usesDay.
            int eventNo = usesDay ? Rem(nm.Total + dayEv) : 0;

            // Второе имя — для спора и брака
            NameCount nm2 = null;
            int eventNo2 = 0;
            string name2Text = p.Text(Field.Name2.Key);
            // The second name is counted in the same form as the first and on the same event lunar
            // day. Both two-name kinds set usesDay, so dayEv is always filled here. For marriage
            // the second name is optional.
            if ((dispute || quarrel) && name2Text.Length > 0)
            {
                nm2 = Count(name2Text, firstOnly, Field.Name2.Label);
                eventNo2 = Rem(nm2.Total + dayEv);
            }
            // The dispute kind cannot be judged without an opponent, so a missing second name
            // stops the reading.
            if (dispute && nm2 == null)
                throw new NeedInput("Для спора двоих впишите имя противника в поле «" + Field.Name2.Label + "».");

            var r = new Reading();
            // The first two tiles always appear; the event tile and the second-person tile are
            // added only when their numbers exist.
            var tiles = new System.Collections.Generic.List<Tile>
            {
                new Tile("Число имени", nm.Total.ToString(), firstOnly ? "одно личное имя" : "имя и фамилия"),
                new Tile("Жизнь по рождению", lifeNo.ToString(), BeltName[BeltOf(lifeNo)] + " · " + day + "-й день Луны"),
            };
            if (usesDay)
                tiles.Add(new Tile(ki == 0 ? "Кончина" : "Вопрос: " + Kinds[ki], eventNo.ToString(),
                    BeltName[BeltOf(eventNo)] + " · " + dayEv + "-й день Луны"));
            if (nm2 != null)
                tiles.Add(new Tile(dispute ? "Противник" : "Второй", eventNo2.ToString(), BeltName[BeltOf(eventNo2)]));
            r.Tiles(tiles.ToArray());

            // The order of marks matters in DrawSphere. When several marks share a number, the
            // first mark gets the innermost ring and is drawn last, so the birth mark lies on top.
            var marks = new System.Collections.Generic.List<Mark>
            {
                new Mark(lifeNo, "рождение", Schemes.Gold),
            };
            if (usesDay) marks.Add(new Mark(eventNo, ki == 0 ? "кончина" : Kinds[ki], Schemes.Rose));
            if (nm2 != null) marks.Add(new Mark(eventNo2, dispute ? "противник" : "второй", Schemes.Azure));
            // The portrait is passed as a delegate, so the sphere is drawn from the final marks
            // list only when DrawSphere is invoked.
            r.Portrait("Сфера Петосириса", () => DrawSphere(marks));

            var calc = new System.Text.StringBuilder();
            calc.AppendLine("Счёт: " + nm.Table);
            if (nm.Note != null) calc.AppendLine(nm.Note);
            for (int i = 0; i < nm.Words.Count; i++)
            {
                calc.AppendLine(nm.Words[i]);
                calc.AppendLine("  " + nm.Lines[i]);
                calc.AppendLine("  сумма " + nm.Sums[i]);
            }
            // The combined sum line is printed only when more than one word was counted.
            if (nm.Sums.Count > 1)
                calc.AppendLine("Полное имя: " + string.Join(" + ", nm.Sums) + " = " + nm.Total);
            calc.AppendLine();
            calc.AppendLine("Вопрос о жизни (по дню рождения " + date.ToString("dd.MM.yyyy") + "):");
            calc.AppendLine("  " + dayHow);
            // AppendDivision prints the steps behind lifeNo, which was already computed with Rem,
            // so the printed remainder and the stored number match, including the 0 → 29 case.
            AppendDivision(calc, nm.Total, day, lifeNo);
            if (usesDay)
            {
                calc.AppendLine();
                calc.AppendLine((ki == 0 ? "Вопрос о смерти" : "Вопрос: " + Kinds[ki])
                    + " (" + DayWord[ki] + "):");
                calc.AppendLine("  " + dayEvHow);
                AppendDivision(calc, nm.Total, dayEv, eventNo);
            }
            if (nm2 != null)
            {
                calc.AppendLine();
                calc.AppendLine((dispute ? "Противник" : "Второй") + ": "
                    + string.Join(" ", nm2.Words) + (nm2.Note != null ? " (" + nm2.Note + ")" : ""));
                for (int i = 0; i < nm2.Words.Count; i++)
                    calc.AppendLine("  " + nm2.Words[i] + ": " + nm2.Lines[i] + " → " + nm2.Sums[i]);
                calc.AppendLine("  тот же день Луны:");
                AppendDivision(calc, nm2.Total, dayEv, eventNo2);
            }
            // The comparison recomputes the birth number, and the event number when an event day
            // is used, with the other name form, using the same lunar days.
            if (nmAlt.Total != nm.Total)
            {
                calc.AppendLine();
                calc.AppendLine("Для сравнения — " + (firstOnly ? "имя с фамилией" : "одно личное имя") + " (" + nmAlt.Total + "):");
                int lifeAlt = Rem(nmAlt.Total + day);
                calc.AppendLine("  по дню рождения " + nmAlt.Total + " + " + day + " = " + (nmAlt.Total + day)
                    + " → " + lifeAlt + " — " + BeltName[BeltOf(lifeAlt)]);
                if (usesDay)
                {
                    int ev2 = Rem(nmAlt.Total + dayEv);
                    calc.AppendLine("  по дню события " + nmAlt.Total + " + " + dayEv + " = " + (nmAlt.Total + dayEv)
                        + " → " + ev2 + " — " + BeltName[BeltOf(ev2)]);
                }
            }
            // The zone description explains which clock the new-moon times above are printed in.
            calc.AppendLine("Часы новолуния — " + zoneHow);
            calc.AppendLine("(по общим полям «Долгота» и «Пояс»)");
            r.Calc("Расчёт", calc.ToString().TrimEnd());

            if (nm2 != null)
            {
                // With a second name present, ki is 2 or 4, so the verdict is either a dispute or
                // a marriage verdict; no other kind reaches this branch.
                string v2 = dispute ? DisputeVerdict(eventNo, eventNo2) : MarriageVerdict(eventNo, eventNo2);
                r.Note(v2);
                r.Visual("Лестница поясов", () => DrawLadder(eventNo, eventNo2,
                    dispute ? "спрашивающий" : "первый", dispute ? "противник" : "второй"));
                if (dispute)
                {
                    // The outcome key pairs the two Roman belt numerals, for example "I против
                    // IV". It is used both in the heading and as the entry name within the dispute
                    // outcomes in the book.
                    string to = BeltRoman[BeltOf(eventNo)] + " против " + BeltRoman[BeltOf(eventNo2)];
                    r.Head("Исход спора", to + ": " + BeltName[BeltOf(eventNo)] + " (" + eventNo + ") против "
                        + BeltName[BeltOf(eventNo2)] + " (" + eventNo2 + ")");
                    r.Card(book.Entry("Тридцать шесть исходов спора", to, null), Tone.Rose, "Исход: " + to);
                }
            }
            // О кончине — сначала жизнь по рождению.
            if (ki == 0) LifeBlock(r, book, lifeNo, day);

            if (usesDay)
            {
                int bw = BeltOf(eventNo);
                r.Head(ki == 0 ? "Вопрос о кончине — число " + eventNo
                    : "Вопрос: " + Kinds[ki] + " — число " + eventNo,
                    (Life(eventNo) ? "верхняя половина — Жизнь" : "нижняя половина — Смерть")
                    + ", пояс " + BeltRoman[bw] + " — " + BeltName[bw]);
                // The belt section is looked up by its "Roman. Name" title; gold is used in the
                // Life half and rose in the Death half.
                r.Card(BeltName[bw], book.Section(BeltRoman[bw] + ". " + BeltName[bw]), Life(eventNo) ? Tone.Gold : Tone.Rose);
                // KindTerm[0] is null, so this kind-specific belt entry is skipped for the
                // life-and-death question.
                if (ki > 0)
                    r.Card(book.Entry(BeltRoman[bw] + ". " + BeltName[bw], KindTerm[ki], null), Tone.Azure,
                        BeltName[bw] + " — " + KindTerm[ki].ToLower());
                r.Card(book.Entry("Двадцать девять чисел", eventNo.ToString(), null), Tone.Gold,
                    "Число " + eventNo + " — " + BeltName[bw]);
                // The per-kind text is found by the article lead word, for example "Болезнь.".
                // Strip removes that lead because the card title already names the kind.
                if (ki > 0)
                    r.Card(KindTerm[ki] + " — число " + eventNo + " по своду",
                        Strip(WestLetters.DefOf(book, "Двадцать девять чисел по родам", eventNo.ToString(), KindLead[ki])),
                        Tone.Azure);
                r.Card(book.Entry("Тридцать дней Луны", dayEv + "-й день", null), Tone.Azure,
                    "День Луны вопроса: " + dayEv + "-й");
                // This block runs only for dispute or marriage, so KindTerm[ki] is never null
                // here.
                if (nm2 != null)
                {
                    int bw2 = BeltOf(eventNo2);
                    string who2 = dispute ? "Противник" : "Второй";
                    r.Head(who2 + " — число " + eventNo2, (Life(eventNo2) ? "Жизнь" : "Смерть") + ", пояс " + BeltRoman[bw2] + " — " + BeltName[bw2]);
                    r.Card(book.Entry(BeltRoman[bw2] + ". " + BeltName[bw2], KindTerm[ki], null), Tone.Azure,
                        who2 + ": " + BeltName[bw2] + " — " + KindTerm[ki].ToLower());
                    r.Card(book.Entry("Двадцать девять чисел", eventNo2.ToString(), null), Tone.Azure,
                        who2 + ": число " + eventNo2);
                    r.Card(who2 + ": " + KindTerm[ki].ToLower() + " — число " + eventNo2 + " по своду",
                        Strip(WestLetters.DefOf(book, "Двадцать девять чисел по родам", eventNo2.ToString(), KindLead[ki])),
                        Tone.Azure);
                }
            }
            // Остальные роды вопроса — жизнь после.
            if (ki != 0) LifeBlock(r, book, lifeNo, day);
            return r;
        }

        /// <summary>Жизнь по рождению: число, пояс, день Луны и полный свод числа по родам вопроса.</summary>
        static void LifeBlock(Reading r, Book book, int lifeNo, int birthDay)
        {
            // Built from the birth number and birth lunar day only; it does not depend on the
            // question kind.
            int b = BeltOf(lifeNo);
            r.Head("Вопрос о жизни — число " + lifeNo,
                "по дню рождения: " + (Life(lifeNo) ? "верхняя половина — Жизнь" : "нижняя половина — Смерть")
                + ", пояс " + BeltRoman[b] + " — " + BeltName[b]);
            r.Card(BeltName[b], book.Section(BeltRoman[b] + ". " + BeltName[b]), Life(lifeNo) ? Tone.Gold : Tone.Rose);
            // The fate text is taken from the belt's "Ребёнок" entry, whatever kind was asked.
            r.Card(book.Entry(BeltRoman[b] + ". " + BeltName[b], "Ребёнок", null), Tone.Azure,
                BeltName[b] + " — о судьбе (по имени и дню рождения)");
            r.Card(book.Entry("Двадцать девять чисел", lifeNo.ToString(), null), Tone.Gold, "Число " + lifeNo + " — " + BeltName[b]);
            r.Card(book.Entry("Тридцать дней Луны", birthDay + "-й день", null), Tone.Azure,
                "День Луны рождения: " + birthDay + "-й");
            r.Head("Число " + lifeNo + " по родам вопроса", "полный свод: как число рождения исполняется в болезни, споре, пути, браке, деле, пропаже и о детях");
            // All per-kind definitions for the birth number are fetched once. Each kind's lead
            // then picks its entry with the first one that starts with that lead.
            var lost = WestLetters.DefsOf(book, "Двадцать девять чисел по родам", lifeNo.ToString());
            foreach (var lead in AllLeads)
            {
                // When no definition starts with the lead, def is null; Strip passes null through
                // unchanged to the card.
                var def = lost.FirstOrDefault(x => Book.Starts(x, lead));
                r.Card(lead.TrimEnd('.') + " — число " + lifeNo, Strip(def), Tone.Azure);
            }
        }

        /// <summary>Убрать зачин «Слово.» — в карточке ставится имя группы.</summary>
        static string Strip(string def)
        {
            if (def == null) return null;
            // Example: "Болезнь. Текст" has ". " at index 7, so the result is "Текст". A period at
            // index 0 or at 12 and beyond is not treated as a lead word, and the text is kept
            // whole.
            int i = def.IndexOf(". ", StringComparison.Ordinal);
            return i > 0 && i < 12 ? def.Substring(i + 2) : def;
        }

        /// <summary>Показать само деление: 17 + 27 = 44 → 44 : 29 = 1, остаток 15.</summary>
        static void AppendDivision(System.Text.StringBuilder calc, int name, int day, int rem)
        {
            // The division is recomputed from name and day only to print the steps; the stored
            // remainder rem comes from the caller, already computed with Rem.
            int sum = name + day;
            calc.AppendLine("  " + name + " + " + day + " = " + sum);
            // A sum below 29 is shown as its own remainder. A sum of exactly 29 goes to the other
            // branch: 29 divided by 29 gives remainder 0, which is printed as 29.
            if (sum < 29) calc.AppendLine("  сумма меньше 29 — она сама и есть остаток: " + sum);
            else
            {
                // Example: 44 gives q = 1 and r2 = 44 − 29 = 15; 58 gives q = 2 and r2 = 0, with
                // the note that zero counts as 29.
                int q = sum / 29, r2 = sum - 29 * q;
                calc.AppendLine("  " + sum + " : 29 = " + q + ", остаток " + sum + " − 29 × " + q + " = " + sum
                    + " − " + (29 * q) + " = " + r2 + (r2 == 0 ? " → остаток нуль считается за 29" : ""));
            }
            int bb = BeltOf(rem);
            calc.AppendLine("  Остаток " + rem + " → " + (Life(rem) ? "верхняя" : "нижняя") + " половина, пояс "
                + BeltRoman[bb] + " → " + BeltName[bb].ToUpper());
        }

        /// <summary>Спор двоих: кто вверху — тот побеждает; оба вверху — побеждает высший пояс,
        /// в одном поясе — меньшее число; оба внизу — меньше теряет тот, чей пояс легче.</summary>
        static string DisputeVerdict(int a, int b)
        {
            // Identical numbers always produce a draw, before any belt comparison.
            if (a == b)
                return "Оба получили одно и то же число " + a + ": спор кончится миром или останется нерешённым — победы не будет ни у кого.";
            bool la = Life(a), lb = Life(b);
            int ba = BeltOf(a), bbt = BeltOf(b);
            // A lower belt index counts as higher. Within one belt the smaller number counts as
            // higher. Example: a = 7 and b = 3, both in belt I, give first = false, so the
            // opponent wins.
            bool first = ba < bbt || (ba == bbt && a < b); // пояс выше — выше; в одном поясе — меньшее число выше
            // When the two halves differ, the side in the Life half wins, and first is not
            // consulted.
            if (la && !lb) return "Спрашивающий вверху (" + a + "), противник внизу (" + b + "): побеждает тот, кто вверху, — спрашивающий.";
            if (!la && lb) return "Спрашивающий внизу (" + a + "), противник вверху (" + b + "): побеждает тот, кто вверху, — противник.";
            if (la) // оба вверху
                return ba == bbt
                    ? "Оба в одном поясе — " + BeltName[ba] + ": побеждает меньшее число — " + (first ? "спрашивающий (" + a + ")" : "противник (" + b + ")") + "."
                    : "Оба вверху: побеждает тот, чей пояс выше, — " + (first ? "спрашивающий (" + BeltName[ba] + ")" : "противник (" + BeltName[bbt] + ")") + ".";
            // Both in the Death half: IV is lighter than V, and V lighter than VI. Example: a = 5
            // (IV) and b = 25 (VI) give first = true, so the questioner loses less.
            return ba == bbt // оба внизу, в одном поясе: оба терпят урон, меньше теряет меньшее
                ? "Оба внизу, в одном поясе — " + BeltName[ba] + ": оба терпят урон; меньше теряет меньшее число — " + (first ? "спрашивающий (" + a + ")" : "противник (" + b + ")") + "."
                : "Оба внизу: спор не приносит пользы ни одному; меньше теряет тот, чей пояс легче, — " + (first ? "спрашивающий (" + BeltName[ba] + ")" : "противник (" + BeltName[bbt] + ")") + ".";
        }

        /// <summary>Брак двоих: оба вверху — союз счастлив; один внизу — он страдает; оба внизу — брак тяжёл.</summary>
        static string MarriageVerdict(int a, int b)
        {
            bool la = Life(a), lb = Life(b);
            int ba = BeltOf(a), bb2 = BeltOf(b);
            // Both in the Life half: the lower belt index heads the house, and equal belts name no
            // head.
            if (la && lb)
                return "Оба вверху (" + a + " и " + b + "): союз счастлив; главою дома будет "
                    + (ba == bb2 ? "— пояса равны (" + BeltName[ba] + "), ни один не выше"
                                 : "тот, чей пояс выше, — " + (ba < bb2 ? "первый" : "второй")) + ".";
            // With the halves differing, la being true means the first person is in the Life half,
            // so the second is the one who suffers.
            if (la != lb)
                return "Один вверху, другой внизу (" + a + " и " + b + "): в доме будет господин и подвластный, и тот, кто внизу, — "
                    + (la ? "второй" : "первый") + ", — будет страдать.";
            // Only the both-in-Death case remains here.
            return "Оба внизу (" + a + " и " + b + "): брак тяжёл обоим, и лучше его не заключать.";
        }

        /// <summary>Портрет сферы: верхняя половина — Жизнь, нижняя — Смерть; шесть поясов с числами,
        /// отмеченные числа вопроса и легенда под шаром.</summary>
        static FrameworkElement DrawSphere(System.Collections.Generic.List<Mark> marks)
        {
            // The sphere centre and radius are fixed in canvas pixels; legTop is where the
            // two-column belt list starts under the sphere.
            const double cx = 330, cy = 326, sr = 268, legTop = 664; // центр и радиус шара; верх описи поясов
            const double legendH = 30;
            // The height grows with the marks. It is made of 90 for three belt-list rows of 30, a
            // gap of 16, 30 per mark and 10 spare. Example: three marks give 664 + 90 + 16 + 90 +
            // 10 = 870.
            double canvas = legTop + 90 + 16 + marks.Count * legendH + 10; // опись поясов + легенда + запас
            var cv = Schemes.New(660, canvas);
            WestLetters.Halo(cv, cx, cy, 308, Schemes.Gold, 32);
            // The upper half gets a translucent gold fill for Life and the lower half a dark fill
            // for Death; both share the same centre and radius.
            HalfDisk(cv, cx, cy, sr, true, WestLetters.A(38, Schemes.Gold));
            HalfDisk(cv, cx, cy, sr, false, Color.FromArgb(112, 4, 5, 22));
            // Decorative chords are drawn at 0.36 and 0.70 of the radius, above and below the
            // centre.
            double[] hh = { 0.36, 0.70 };
            double[] xx = { 0.80, 0.53, 0.18, 0.18, 0.53, 0.80 };
            foreach (double h in hh)
                foreach (int side in new[] { -1, 1 })
                {
                    // The half-chord length follows Pythagoras: at h = 0.36, pg = 268 × √(1 −
                    // 0.1296), which is about 250 px.
                    double py = cy + side * h * sr, pg = sr * Math.Sqrt(1.0 - h * h);
                    Schemes.Line(cv, cx - pg, py, cx + pg, py, WestLetters.A(144, Schemes.Gold), 1, false);
                }
            Schemes.Ring(cv, cx, cy, sr, WestLetters.A(208, Schemes.Gold), 2, null);
            Schemes.Ring(cv, cx, cy, sr + 12, WestLetters.A(96, Schemes.Gold), 0.8, null);
            // Twenty-nine dots are spaced 360 / 29, about 12.4 degrees, apart just outside the
            // rim, one for each possible number.
            for (int i = 0; i < 29; i++) // двадцать девять точек вокруг шара
            {
                Point q = WestLetters.At(cx, cy, sr + 6, i * 360.0 / 29);
                cv.Children.Add(new Ellipse { Width = 3.4, Height = 3.4, Fill = new SolidColorBrush(WestLetters.A(176, Schemes.Gold)) });
                Canvas.SetLeft(cv.Children[cv.Children.Count - 1], q.X - 1.7); Canvas.SetTop(cv.Children[cv.Children.Count - 1], q.Y - 1.7);
            }
            // The red equator runs past the rim on both sides, from x = 60 to x = 600, and marks
            // the Life/Death boundary.
            Schemes.Line(cv, 60, cy, 600, cy, WestLetters.Red, 2.6, false);       // граница Жизни и Смерти
            WestLetters.Mid(cv, 32, cy, "☉", 26, Schemes.Gold);
            WestLetters.Mid(cv, 628, cy, "☽", 26, Schemes.Azure);
            WestLetters.Mid(cv, cx, 24, "ЖИЗНЬ", 24, Schemes.Gold, true);
            WestLetters.Mid(cv, cx, 628, "СМЕРТЬ", 24, Schemes.Rose, true);
            // пояса: I…III — в верхней половине, IV…VI — в нижней; числа пояса — в ряд по ширине шара
            var pos = new System.Collections.Generic.Dictionary<int, Point>();
            for (int band = 0; band < 6; band++)
            {
                int part = band < 3 ? -1 : 1;
                double yb = cy + part * xx[band] * sr;
                // The chord width is measured 0.06 farther from the centre than the row itself, so
                // the numbers fit inside the narrower edge of the band; Math.Max keeps the square
                // root positive. Example for belt I: latC = 0.86 gives a half-chord of about 137
                // px.
                double latC = xx[band] + 0.06, rcL = sr * Math.Sqrt(Math.Max(0.05, 1.0 - latC * latC));
                int count = BeltNumbers[band].Length;
                // Spacing is capped at 62 px and otherwise spreads the numbers over the chord
                // minus a 44 px margin on each side. Example for belt I: 2 × 92.8 / 6 gives about
                // 31 px.
                double rmax = rcL - 44, span = count == 1 ? 0 : Math.Min(62, 2 * rmax / (count - 1));
                double x0 = cx - span * (count - 1) / 2;
                // Each number gets exactly one position, because it appears in exactly one belt.
                for (int k = 0; k < count; k++) pos[BeltNumbers[band][k]] = new Point(x0 + k * span, yb);
                WestLetters.Mid(cv, cx - rcL + 16, yb, BeltRoman[band], 15, WestLetters.A(176, band < 3 ? Schemes.Gold : Schemes.Rose), true);
            }
            // Life belts are listed in the left column at x = 40 and Death belts in the right
            // column at x = 350, in rows 30 px apart.
            for (int band = 0; band < 6; band++) // опись поясов — две колонки под шаром
            {
                double x = band < 3 ? 40.0 : 350.0;
                double y = legTop + band % 3 * legendH;
                Color tone = band < 3 ? Schemes.Gold : Schemes.Rose;
                // Mid's returned element is moved by its left edge so the list reads left-aligned
                // from x.
                Canvas.SetLeft(WestLetters.Mid(cv, 0, y, BeltRoman[band], 17, tone, true), x);
                Canvas.SetLeft(WestLetters.Mid(cv, 0, y, BeltName[band] + ": " + string.Join(" ", BeltNumbers[band]), 16, Schemes.Ink), x + 36);
            }
            // числа; отмеченные — в цветных кругах
            foreach (var kv in pos)
            {
                // Several marks can share one number, for example when the birth and event
                // remainders coincide.
                var hits = marks.Where(m => m.No == kv.Key).ToList();
                if (hits.Count > 0)
                {
                    // Rings are drawn from the outermost inwards. Each later mark is 6 px wider,
                    // so every coinciding mark stays visible as a nested ring.
                    for (int i = hits.Count - 1; i >= 0; i--)
                        Schemes.Disk(cv, kv.Value.X, kv.Value.Y, 20 + 6 * i, hits[i].Tone, i == 0);
                    WestLetters.Mid(cv, kv.Value.X, kv.Value.Y, kv.Key.ToString(), 23, Schemes.Ink, true);
                }
                else WestLetters.Mid(cv, kv.Value.X, kv.Value.Y, kv.Key.ToString(), 21,
                    BeltOf(kv.Key) < 3 ? WestLetters.A(224, Schemes.Gold) : WestLetters.A(200, Schemes.Rose));
            }
            // The mark legend starts below the three-row belt list, using the same offsets as the
            // canvas height calculation.
            double ly = legTop + 90 + 16;
            foreach (var m in marks)
            {
                cv.Children.Add(new Ellipse { Width = 14, Height = 14, Fill = new SolidColorBrush(WestLetters.A(144, m.Tone)),
                    Stroke = new SolidColorBrush(m.Tone), StrokeThickness = 1.2 });
                Canvas.SetLeft(cv.Children[cv.Children.Count - 1], 40); Canvas.SetTop(cv.Children[cv.Children.Count - 1], ly - 7);
                Canvas.SetLeft(WestLetters.Mid(cv, 0, ly, m.No + " — " + m.Label, 18, Schemes.Ink), 64);
                ly += legendH;
            }
            return cv;
        }

        /// <summary>Полукруг — верхний или нижний — с заливкой.</summary>
        static void HalfDisk(Canvas cv, double cx, double cy, double r, bool top, Color fill)
        {
            // The figure runs from the left end of the horizontal diameter to the right end and is
            // then closed along the diameter. With WPF's downward y axis, a clockwise sweep passes
            // over the top and a counterclockwise sweep passes under the bottom.
            var f = new PathFigure { StartPoint = new Point(cx - r, cy), IsClosed = true };
            f.Segments.Add(new ArcSegment(new Point(cx + r, cy), new Size(r, r), 0, false, top ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true));
            var g = new PathGeometry(); g.Figures.Add(f);
            cv.Children.Add(new Path { Data = g, Fill = new SolidColorBrush(fill) });
        }

        /// <summary>Лестница поясов: числа двоих — на своих ступенях.</summary>
        static FrameworkElement DrawLadder(int a, int b, string la, string lb)
        {
            const double w = 540;
            var cv = Schemes.New(w, 316);
            for (int i = 0; i < 6; i++) // три пояса Жизни, за ними три пояса Смерти
            {
                // Steps are 46 px apart and each is indented 18 px further right to form a stair.
                // An extra 8 px after step III leaves a gap: III ends at 146 and IV starts at 162,
                // and the red line at 154 falls between them.
                double y = 16 + i * 46 + (i >= 3 ? 8 : 0); double xo = i * 18;
                var tone = i < 3 ? Schemes.Gold : Schemes.Rose;
                Schemes.Box(cv, 20 + xo, y, 250, 38, tone, WestLetters.A(144, tone));
                WestLetters.Mid(cv, 20 + xo + 22, y + 19, BeltRoman[i], 13, tone, true);
                Canvas.SetLeft(WestLetters.Mid(cv, 0, y + 19, BeltName[i], 14, Schemes.Ink), 20 + xo + 46);
                double yy = y + 19;
                // When both numbers fall on the same step, the two tags are moved 10 px up and
                // down so they do not overlap.
                bool same = BeltOf(a) == i && BeltOf(b) == i;
                if (BeltOf(a) == i) Tag(cv, 290 + xo, same ? yy - 10 : yy, a + " — " + la, Schemes.Gold);
                if (BeltOf(b) == i) Tag(cv, 290 + xo, same ? yy + 10 : yy, b + " — " + lb, Schemes.Azure);
            }
            double yw = 154; Schemes.Line(cv, 10, yw, w - 10, yw, WestLetters.Red, 2, false); // граница Жизни и Смерти
            return cv;
        }

        /// <summary>Метка номера к делению лестницы: числа, стоящие на одной ступени, ставятся
        /// выше и ниже метки, а не рядом.</summary>
        static void Tag(Canvas cv, double x, double y, string s, Color tone)
        {
            // The 12 px dot is centred vertically on y, and the label starts 18 px to its right.
            cv.Children.Add(new Ellipse { Width = 12, Height = 12, Fill = new SolidColorBrush(WestLetters.A(144, tone)),
                Stroke = new SolidColorBrush(tone), StrokeThickness = 1.2 });
            Canvas.SetLeft(cv.Children[cv.Children.Count - 1], x); Canvas.SetTop(cv.Children[cv.Children.Count - 1], y - 6);
            Canvas.SetLeft(WestLetters.Mid(cv, 0, y, s, 13, tone, true), x + 18);
        }
    }
}
