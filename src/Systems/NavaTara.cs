/*
 * Computes a nine-tara reading from the Moon's sidereal nakshatra at birth (R) and at the target
 * moment (D), and optionally from a second person's star (S). Each pair of stars becomes a count
 * from 1 to 27, then a tara from 1 to 9 and a circle from 1 to 3. Count, TaraOf, CircleOf and Bad
 * are the shared arithmetic for every section: nakshatra indexes are 0-based (0–26), while counts,
 * taras and circles are 1-based and are turned into array indexes by subtracting one. Compute
 * builds one Reading with tiles, a worked calculation text, tables, a wheel and cards looked up in
 * the Book. The wheel and the tables are handed to the Reading as lambdas. Helpers read rows from
 * Book tables, list the nakshatras at the next fifteen sunrises and draw the wheel on a Canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// Нава-тара — девять звёздных сил индийского гороскопа:
    /// счёт от звезды рождения, три круга, пары звёзд и ближайшие дни.
    /// </summary>
    public sealed class NavaTara : NumSystem
    {
        /// <summary>
        /// Optional manual star for the second person, parsed by ParseStar. Compute ignores it when
        /// neither a second name nor a second date is filled in.
        /// </summary>
        static readonly Field Star2 = new Field("nt.star2", "Звезда второго", "", "номер 1–27 или имя накшатры, если она известна; пусто — по дате второго") { Width = 120 };

        public override int BookNo { get { return 14; } }
        public override string Name { get { return "Нава-тара"; } }
        public override string Icon { get { return "\uE734"; } }
        public override Field[] Fields
        {
            // Star2 is the only field defined in this class; the others are shared Field members.
            get { return new[] { Field.Name, Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone, Field.Target, Field.TargetTime, Field.Name2, Field.Date2, Star2 }; }
        }

        // --- девять тар и три круга ----------------------------------------------

        static readonly string[] Taras =
        {
            "Джанма", "Сампат", "Випат", "Кшема", "Пратьяк", "Садхана", "Найдхана", "Митра", "Парама-митра",
        };

        /// <summary>
        /// Index-aligned with Taras: the entry for tara t sits at t − 1.
        /// </summary>
        static readonly string[] TaraMeaning =
        {
            "звезда рождения", "звезда богатства", "звезда опасности", "звезда благополучия", "звезда препятствия",
            "звезда свершения", "звезда гибели", "звезда друга", "звезда великого друга",
        };

        /// <summary>
        /// Both circle arrays are indexed by circle − 1.
        /// </summary>
        static readonly string[] CircleName = { "I круг", "II круг", "III круг" };
        static readonly string[] CircleWord = { "первый", "второй", "третий" };
        /// <summary>
        /// Indexed by (int)DayOfWeek, where Sunday is 0, so the list starts with Sunday.
        /// </summary>
        static readonly string[] Weekday = { "вс", "пн", "вт", "ср", "чт", "пт", "сб" };

        // --- расчёт --------------------------------------------------------------

        static bool Bad(int tara) { return tara == 3 || tara == 5 || tara == 7; }

        /// <summary>
        /// Position of star d counted from star r, with r itself as 1, giving 1–27. Adding 27
        /// before the second mod keeps C#'s negative remainder in range. Example: r = 25, d = 2
        /// gives −23 % 27 = −23, then +27 = 4, then % 27 = 4, then +1 = 5. When r == d the result
        /// is 1.
        /// </summary>
        static int Count(int r, int d) { return ((d - r) % 27 + 27) % 27 + 1; }

        // mod 9 с заменой нуля на девятку
        static int TaraOf(int count) { int q = count % 9; return q == 0 ? 9 : q; }

        /// <summary>
        /// Counts 1–9 give circle 1, 10–18 give circle 2 and 19–27 give circle 3. For example,
        /// count 10 gives (9 / 9) + 1 = 2.
        /// </summary>
        static int CircleOf(int count) { return ((count - 1) / 9) + 1; }

        /// <summary>
        /// Harmful pada in the second circle for the bad taras: 3 gives pada 1, 5 gives pada 4 and
        /// 7 gives pada 3. Any other tara gives 0, so the result only means something after
        /// Bad(tara) is true.
        /// </summary>
        static int HarmPada(int tara) { return tara == 7 ? 3 : tara == 5 ? 4 : tara == 3 ? 1 : 0; }

        /// <summary>
        /// Chooses the verdict text. Tara 1 depends only on the circle. Taras other than 3, 5 and 7
        /// are good, and 9 gets the strongest wording. Bad taras are wholly harmful in circle 1 and
        /// weakened in circle 3. In circle 2 only one pada is harmful, and a positive pada says
        /// whether the Moon stands in it. Example: tara 5, circle 2, pada 4 gives "худая лишь в 4-й
        /// паде — Луна в ней".
        /// </summary>
        static string Nature(int tara, int circle, int pada)
        {
            if (tara == 1)
            {
                if (circle == 2) return "карма-накшатра, звезда дела";
                if (circle == 1) return "смешанная, касается тела";
                return "адхана-накшатра, звезда зачатия";
            }

            if (!Bad(tara)) return tara == 9 ? "самая благая" : "благая";
            if (circle == 1) return tara == 7 ? "самая худая, вредна целиком" : "худая, вредна целиком";
            if (circle == 2)
                return "худая лишь в " + HarmPada(tara) + "-й паде"
                    + (pada > 0 ? (pada == HarmPada(tara) ? " — Луна в ней" : " — Луна в " + pada + "-й, пада сносна") : "");
            return "ослаблена, снимается даром";
        }

        public override Reading Compute(Profile p)
        {
            Moment tm = p.NeedBirth();
            Moment day = p.TargetMoment();
            Book b = Book;

            string name = p.Text(Field.Name.Key);
            if (name.Length == 0) name = "Рождённый";

            // --- карта рождения ----------------------------------------------------
            double moonT = Ephemeris.MoonLon(tm.JdUT);
            // The birth Moon is made sidereal here by subtracting the ayanamsa and normalizing,
            // and that value is kept for the worked text. The day Moon comes straight from
            // IndiaSky.MoonSid. R is a 0-based index, which is why the texts print R + 1.
            double ay = Ephemeris.Ayanamsa(tm.JdUT);
            double moonRaw = Ephemeris.Norm(moonT - ay);
            int R = IndiaSky.Nakshatra(moonRaw);
            int rPada = IndiaSky.Pada(moonRaw);
            Body rLord = IndiaSky.Lord(R);

            // --- карта дня ---------------------------------------------------------
            double daySid = IndiaSky.MoonSid(day.JdUT);
            int D = IndiaSky.Nakshatra(daySid);
            int dPada = IndiaSky.Pada(daySid);

            double jH, jR;
            IndiaSky.Bounds(IndiaSky.MoonSid, D * IndiaSky.NakshatraPath, IndiaSky.NakshatraPath, day.JdUT, 13.18, out jH, out jR);
            // An elongation below 180° is treated as waxing. That choice picks which of the two
            // day-strength sentences the text prints.
            bool wax = IndiaSky.Elongation(day.JdUT) < 180.0;
            // Sign of the day Moon counted from the birth Moon's sign, with that sign as 1, giving
            // 1–12. It uses the same negative-safe mod as Count.
            int daySign = ((Zodiac.Sign(daySid) - Zodiac.Sign(moonRaw)) % 12 + 12) % 12 + 1;

            // --- второй человек ----------------------------------------------------
            DateTime? d2 = p.Date(Field.Date2.Key);
            // A second date that is typed but cannot be read stops the reading. An empty field
            // simply means no date for the second person.
            if (p.Text(Field.Date2.Key).Length > 0 && d2 == null)
                throw new NeedInput("Не удалось прочесть дату в поле «" + Field.Date2.Label + "». Пишите ДД.ММ.ГГГГ или оставьте поле пустым.");

            string name2 = p.Text(Field.Name2.Key);
            if (name2.Length == 0) name2 = "Второй";

            int S = -1;
            string starNote = null;
            string star2 = p.Text(Star2.Key);
            int starByDate = -1;
            // With no birth hour, the second star is taken at noon of that day.
            if (d2 != null)
            {
                double jd2 = Ephemeris.JD(d2.Value.Year, d2.Value.Month, d2.Value.Day, 12.0);
                S = IndiaSky.Nakshatra(IndiaSky.MoonSid(jd2));
                int prev = IndiaSky.Nakshatra(IndiaSky.MoonSid(jd2 - 0.5));
                // prev samples the start of the day and next samples just before its end. The
                // small epsilon keeps next inside the same day.
                int next = IndiaSky.Nakshatra(IndiaSky.MoonSid(jd2 + 0.5 - 1e-6));
                // A difference means the Moon changed nakshatra that day. Solve then finds the
                // crossing into next, and the note prints it as Greenwich time.
                if (prev != next)
                {
                    double edge = IndiaSky.Solve(IndiaSky.MoonSid, next * IndiaSky.NakshatraPath, jd2, 13.18);
                    starNote = "в этот день Луна перешла из " + IndiaSky.Nakshatras[prev] + " в " + IndiaSky.Nakshatras[next]
                        + " около " + Ephemeris.FromJD(edge).ToString("HH:mm") + " по Гринвичу; без часа рождения взята накшатра полудня — " + IndiaSky.Nakshatras[S];
                }
                // Kept apart from S so that a manual star can later be compared with the star
                // taken from the date.
                starByDate = S;
            }
            // Without a second date or second name, any Star2 text is dropped, so Star2 alone
            // never creates a pair.
            if (d2 == null && p.Text(Field.Name2.Key).Length == 0) star2 = "";

            // --- звезда второго, заданная вручную ---
            if (star2.Length > 0)
            {
                // A value that cannot be read is an input error, not a silent fallback to the date
                // star.
                int given = ParseStar(star2);
                if (given < 0)
                    throw new NeedInput("Не удалось прочесть поле «" + Star2.Label + "». Пишите номер накшатры 1–27 (например 16) или имя (Вишакха); пусто — звезда по дате второго.");
                S = given;
                // The note reports the manual star and, when a date star exists, whether it
                // matches. If it differs, the note gives the noon date star.
                starNote = "звезда второго задана вручную: " + IndiaSky.NakLabel(S)
                    + (starByDate < 0 ? "" : (starByDate == S ? " (по дате — та же)" : "; по дате " + d2.Value.ToString("dd.MM.yyyy") + " на полдень Луна стояла в " + IndiaSky.NakLabel(starByDate)));
            }

            // --- полотно -----------------------------------------------------------
            Reading rd = new Reading();

            // There are three tiles. The pair tile is added only when S ≥ 0, and S stays −1 when
            // there is no second star.
            List<Tile> tiles = new List<Tile>
            {
                new Tile("Звезда рождения", IndiaSky.NakLabel(R), "хозяин " + Planets.Name(rLord) + ", " + rPada + "-я пада"),
                new Tile("Накшатра дня", IndiaSky.NakLabel(D), day.Local.ToString("dd.MM.yyyy HH:mm")),
                new Tile("Тара дня", Taras[TaraOf(Count(R, D)) - 1], Count(R, D) + "-я от рождения, " + CircleName[CircleOf(Count(R, D)) - 1]),
            };
            if (S >= 0)
                tiles.Add(new Tile(ShortName(name) + " → " + ShortName(name2), Taras[TaraOf(Count(R, S)) - 1], "обратно — " + Taras[TaraOf(Count(S, R)) - 1] + (star2.Length > 0 ? "; звезда второго вписана" : "")));
            rd.Tiles(tiles.ToArray());

            // --- колесо дня --------------------------------------------------------
            int rr = R, dd = D, ss = S;
            // The lambda receives R, D, S and the day longitude. DrawWheel marks S only when it is
            // not negative.
            rd.Portrait("Колесо двадцати семи накшатр", () => DrawWheel(rr, dd, ss, daySid));

            // --- расчёт -----------------------------------------------------------
            StringBuilder sb = new StringBuilder();
            // The worked text shows every index 1-based. The printed formula (D+1 − (R+1)) mod 27
            // + 1 equals Count(R, D) because the +1 terms cancel.
            sb.AppendLine("Рождение: " + tm);
            sb.AppendLine("Луна тропич. " + Zodiac.Short(moonT) + " − аянамша " + IndiaSky.Dm(ay) + " = сидерич. " + IndiaSky.SidText(moonRaw));
            sb.AppendLine(IndiaSky.Num(moonRaw) + "° ÷ 13°20′ = " + IndiaSky.Num(moonRaw / IndiaSky.NakshatraPath) + " → целая часть " + R + ", номер " + R + " + 1 = " + (R + 1));
            sb.AppendLine("  " + (R + 1) + " — " + IndiaSky.Nakshatras[R] + " (от " + IndiaSky.Dm(R * IndiaSky.NakshatraPath) + " до " + IndiaSky.Dm((R + 1) * IndiaSky.NakshatraPath) + "), хозяин — " + Planets.Name(rLord));
            sb.AppendLine("пада: " + IndiaSky.Num(moonRaw) + "° − " + IndiaSky.Num(R * IndiaSky.NakshatraPath) + "° = " + IndiaSky.Num(moonRaw - R * IndiaSky.NakshatraPath) + "° ; ÷ 3°20′ = " + IndiaSky.Num((moonRaw - R * IndiaSky.NakshatraPath) / IndiaSky.PadaPath) + " → " + rPada + "-я пада");
            sb.AppendLine();
            sb.AppendLine("День: " + day);
            sb.AppendLine("Луна сидерич. " + IndiaSky.SidText(daySid) + " → " + IndiaSky.NakLabel(D) + ", " + dPada + "-я пада");
            sb.AppendLine("  накшатра " + IndiaSky.Nakshatras[D] + " — с " + IndiaSky.DHm(jH, day) + " до " + IndiaSky.DHm(jR, day) + " (время места рождения)");
            sb.AppendLine("звезда рождения Р = " + IndiaSky.NakLabel(R));
            sb.AppendLine("звезда дня Д = " + IndiaSky.NakLabel(D));
            sb.AppendLine("счёт = (" + (D + 1) + " − " + (R + 1) + ") mod 27 + 1 = " + Count(R, D));
            // Shows the raw remainder and the zero-to-nine rule. For example, count 18 gives 18
            // mod 9 = 0, which becomes 9, Парама-митра.
            sb.AppendLine("тара = " + Count(R, D) + " mod 9 = " + (Count(R, D) % 9) + (Count(R, D) % 9 == 0 ? " (0 → 9)" : "") + " → " + Taras[TaraOf(Count(R, D)) - 1] + ", " + TaraMeaning[TaraOf(Count(R, D)) - 1]);
            sb.AppendLine("круг: " + Count(R, D) + " → " + CircleWord[CircleOf(Count(R, D)) - 1] + " круг");
            sb.AppendLine("итог: " + Taras[TaraOf(Count(R, D)) - 1] + " " + (CircleOf(Count(R, D)) == 2 ? "второго" : CircleOf(Count(R, D)) == 1 ? "первого" : "третьего") + " круга — " + Nature(TaraOf(Count(R, D)), CircleOf(Count(R, D)), dPada));
            sb.AppendLine("хозяин накшатры дня — " + Planets.Name(IndiaSky.Lord(D)));
            sb.AppendLine("Луна " + (wax ? "растущая (светлая половина) → день решает чандрабала" : "убывающая (тёмная половина) → день решает тарабала") + "; знак Луны дня — " + daySign + "-й от знака Луны рождения");

            if (S >= 0)
            {
                sb.AppendLine();
                sb.AppendLine(ShortName(name) + " = " + IndiaSky.NakLabel(R) + " (хозяин " + Planets.Name(rLord) + ")");
                sb.AppendLine(ShortName(name2) + " = " + IndiaSky.NakLabel(S) + " (хозяин " + Planets.Name(IndiaSky.Lord(S)) + ")");
                if (starNote != null) sb.AppendLine("  " + starNote);
                // ab counts from the first person to the second and ba counts back.
                int ab = Count(R, S), ba = Count(S, R);
                sb.AppendLine("от первого ко второму: (" + (S + 1) + " − " + (R + 1) + ") mod 27 + 1 = " + ab + " → " + Taras[TaraOf(ab) - 1] + ", " + CircleWord[CircleOf(ab) - 1] + " круг");
                sb.AppendLine("от второго к первому: (" + (R + 1) + " − " + (S + 1) + ") mod 27 + 1 = " + ba + " → " + Taras[TaraOf(ba) - 1] + ", " + CircleWord[CircleOf(ba) - 1] + " круг");
                // good counts how many of the two directions avoid taras 3, 5 and 7, and it drives
                // the three-point score below.
                int good = (Bad(TaraOf(ab)) ? 0 : 1) + (Bad(TaraOf(ba)) ? 0 : 1);
                // R == S is tested first. Both counts would then be 1, which is not bad, so the
                // equal case would otherwise score 3 of 3.
                string kuta = R == S
                    ? "одна звезда на двоих — каждый для другого Джанма"
                    : good == 2 ? "оба счёта благие → 3 балла из 3"
                    : good == 1 ? "один счёт благой, другой худой → 1½ балла из 3"
                    : "оба счёта худые → 0 баллов из 3";
                sb.AppendLine("тара-кута: " + kuta);
            }

            rd.Calc("Расчёт", sb.ToString());

            // --- девять тар от звезды рождения ------
            List<string[]> nine = new List<string[]>();
            // One row per tara and one column per circle.
            for (int i = 1; i <= 9; i++)
            {
                string[] row = new[] { i + " " + Taras[i - 1], "", "", "", "" };
                for (int k = 0; k < 3; k++)
                {
                    // Nakshatra index for tara i in circle k. Example: R = 5, i = 3, k = 2 gives
                    // (5 + 2 + 18) % 27 = 25.
                    int sn = (R + (i - 1) + 9 * k) % 27;
                    // ▸ marks the day star. ◆ marks the second star and is left out when S equals
                    // R.
                    row[k + 1] = (sn == D ? "▸ " : "") + (sn + 1) + " " + IndiaSky.NakshatrasShort[sn] + (sn == S && S != R ? " ◆" : "");
                }
                // The lord column is read from the row's first-circle star, (R + i − 1) % 27.
                row[4] = IndiaSky.GlyphName(IndiaSky.Lord((R + i - 1) % 27));
                nine.Add(row);
            }
            rd.Visual("Девять тар от звезды " + IndiaSky.Nakshatras[R] + " (▸ накшатра дня" + (S >= 0 ? ", ◆ звезда второго)" : ")"),
                () => IndiaSky.Fit(Vis.Table(new[] { "Тара", "I круг", "II круг", "III круг", "Хозяин" }, nine), 620));

            // --- ближайшие дни ----
            List<string[]> days = DaysAhead(day, R);
            // DaysAhead runs now; the lambda only builds the table from its rows.
            rd.Visual("Ближайшие дни: накшатра на восходе и тара",
                () => Vis.Table(new[] { "Дата", "", "Накшатра дня", "Счёт", "Тара", "Нрав" }, days));

            // --- двадцать семь накшатр, чтение звезды рождения ---
            rd.Head("Звезда рождения", IndiaSky.NakLabel(R) + " · хозяин " + Planets.Name(rLord));
            // Book entries are keyed "N. Name", with N the 1-based number. Split with born = true
            // keeps the birth part of the text.
            BookEntry sn0 = b.Entry("Двадцать семь накшатр", (R + 1) + ". " + IndiaSky.Nakshatras[R]);
            if (sn0 != null)
                rd.Card(sn0.Key, Split(sn0.Text, true), Tone.Gold);

            // --- чтение найденной тары ------------------------------------------------
            rd.Head("Тара дня: " + Taras[TaraOf(Count(R, D)) - 1] + ", " + CircleName[CircleOf(Count(R, D)) - 1],
                "Луна в " + IndiaSky.NakLabel(D) + " — " + Count(R, D) + "-я накшатра от звезды рождения");
            // The row is keyed by the count as a string. Cell 1 becomes the title and cell 2 the
            // text, hence the check for at least three cells.
            List<TableCell> count = IndiaSky.Row(b, "Двадцать семь мест счёта", Count(R, D).ToString());
            if (count != null && count.Count >= 3)
                rd.Card("Место " + Count(R, D) + " — " + count[1].Text, count[2].Text, Bad(TaraOf(Count(R, D))) ? Tone.Rose : Tone.Gold);
            string tara = TaraOf(Count(R, D)) + ". " + Taras[TaraOf(Count(R, D)) - 1];
            // Tara entries use the key "N. Name" and are looked up in three sections: day,
            // beginnings and three circles.
            rd.Card(b.Entry(tara, "День", null), Tone.Azure, Taras[TaraOf(Count(R, D)) - 1] + " как день");
            rd.Card(b.Entry(tara, "Начинания", null), Tone.Azure, Taras[TaraOf(Count(R, D)) - 1] + " для начинаний");
            rd.Card(b.Entry(tara, "Три круга", null), Tone.Azure, Taras[TaraOf(Count(R, D)) - 1] + " в трёх кругах — сейчас " + CircleWord[CircleOf(Count(R, D)) - 1]);

            // The same nakshatra table as the birth star, but Split with born = false keeps the
            // day part.
            BookEntry dayNav = b.Entry("Двадцать семь накшатр", (D + 1) + ". " + IndiaSky.Nakshatras[D]);
            if (dayNav != null)
                rd.Card(dayNav.Key + " — накшатра дня", Split(dayNav.Text, false), Tone.Gold);
            // Finds the row for the day's tara under the day star's lord. Cell 0 is the heading
            // and cell 1 is the text.
            List<TableCell> lord = LordRow(b, TaraOf(Count(R, D)), IndiaSky.Lord(D));
            if (lord != null)
                rd.Card(Taras[TaraOf(Count(R, D)) - 1] + " под хозяином дня: " + lord[0].Text, lord[1].Text, Bad(TaraOf(Count(R, D))) ? Tone.Rose : Tone.Azure);
            // Remedy row keyed by tara name. It becomes a card only when the table holds a row of
            // at least three cells for that name.
            List<TableCell> rem = IndiaSky.Row(b, "Средства от худых тар", Taras[TaraOf(Count(R, D)) - 1]);
            if (rem != null && rem.Count >= 3)
                rd.Card("Средство от тары " + Taras[TaraOf(Count(R, D)) - 1], "Дар: " + rem[1].Text + ".\nПоступок: " + rem[2].Text + ".", Tone.Rose);

            // --- пара -------------------------------------------------------------
            if (S >= 0)
            {
                // Counts in both directions add up to 29 whenever R ≠ S, so 29 − ab is the reverse
                // count. num is therefore the smaller count, at most 14. Example: ab = 20 gives
                // num 9, and Count(S, R) is also 9. When R == S both counts are 1, so num is
                // forced to 1.
                rd.Head("Двое: " + ShortName(name) + " и " + ShortName(name2), "взаимный счёт и общий день");
                int ab = Count(R, S);
                int num = ab <= 14 ? ab : 29 - ab;
                if (R == S) num = 1;
                List<TableCell> pair = IndiaSky.Row(b, "Двое: взаимный счёт", num + " (" + Taras[TaraOf(num) - 1] + ")");
                if (pair != null)
                {
                    // The smaller count is printed first. When ab exceeds 14 the roles are
                    // swapped, so the second person is named as first.
                    string head = R == S ? "Одна звезда на двоих" : ab <= 14 ? "Счёт " + ab + " / " + Count(S, R) + ": первый — " + ShortName(name) + ", второй — " + ShortName(name2)
                        : "Счёт " + Count(S, R) + " / " + ab + ": здесь первый — " + ShortName(name2) + ", второй — " + ShortName(name);
                    rd.Card(head, pair[1].Text, Tone.Gold);
                }
                // a2 is the tara from the first person toward the second, and b2 is the tara back.
                // Each selects its own "Люди" entry and tone.
                int a2 = TaraOf(ab), b2 = TaraOf(Count(S, R));
                rd.Card(b.Entry(a2 + ". " + Taras[a2 - 1], "Люди", null), Bad(a2) ? Tone.Rose : Tone.Azure,
                    ShortName(name) + " → " + ShortName(name2) + ": " + Taras[a2 - 1] + ", " + CircleName[CircleOf(ab) - 1] + " — кем второй приходится первому");
                rd.Card(b.Entry(b2 + ". " + Taras[b2 - 1], "Люди", null), Bad(b2) ? Tone.Rose : Tone.Azure,
                    ShortName(name2) + " → " + ShortName(name) + ": " + Taras[b2 - 1] + ", " + CircleName[CircleOf(Count(S, R)) - 1] + " — кем первый приходится второму");

                // Tara of the same day star D, counted from the second person's star.
                int d2tara = TaraOf(Count(S, D));
                rd.Card(b.Entry("Двое: общий день", "второму — " + Taras[d2tara - 1], "Первому — " + Taras[TaraOf(Count(R, D)) - 1]), Tone.Gold,
                    "Общий день " + day.Local.ToString("dd.MM.yyyy") + ": " + ShortName(name) + " — " + Taras[TaraOf(Count(R, D)) - 1] + ", " + ShortName(name2) + " — " + Taras[d2tara - 1]);
            }

            // --- девять хозяев: периоды по Вимшоттари ---------
            rd.Head("Девять тар и периоды их хозяев", "у звезды рождения " + IndiaSky.Nakshatras[R] + " каждая тара принадлежит одной планете, и её период по Вимшоттари окрашен нравом тары");
            // Each tara's lord comes from its first-circle star. The stars list holds that tara's
            // three stars, nine apart. Janma is coloured gold, taras 3, 5 and 7 rose, and the rest
            // azure.
            for (int i = 1; i <= 9; i++)
            {
                Body lord2 = IndiaSky.Lord((R + i - 1) % 27);
                string stars = string.Join(", ", Enumerable.Range(0, 3).Select(k => IndiaSky.NakLabel((R + i - 1 + 9 * k) % 27)));
                rd.Card(b.Entry(i + ". " + Taras[i - 1], "Период хозяина", null),
                    Bad(i) ? Tone.Rose : (i == 1 ? Tone.Gold : Tone.Azure),
                    i + ". " + Taras[i - 1] + " — " + IndiaSky.GlyphName(lord2) + " (" + stars + ")");
            }

            return rd;
        }

        // --- вспомогательное -----------------------------------------------------

        /// <summary>Звезда второго из поля: номер 1–27 (может прийти «16.7») или имя накшатры; иначе −1.</summary>
        static int ParseStar(string s)
        {
            // Returns a 0-based index, or −1 when nothing matches.
            string t = s.Trim();
            int n;
            // Only leading digits count, so "16.7" gives 16 and index 15. A number outside 1–27
            // returns −1 without trying names. A digit run too long for int fails TryParse and
            // falls through to name matching.
            string digits = new string(t.TakeWhile(char.IsDigit).ToArray());
            if (digits.Length > 0 && int.TryParse(digits, out n))
                return n >= 1 && n <= 27 ? n - 1 : -1;
            // Name matching ignores case and accepts either the full or the short nakshatra name.
            for (int i = 0; i < 27; i++)
                if (string.Equals(IndiaSky.Nakshatras[i], t, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(IndiaSky.NakshatrasShort[i], t, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        static string ShortName(string full)
        {
            // Keeps the last space-separated word. For text that is empty or only spaces, the
            // input is returned unchanged.
            string[] parts = full.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 0 ? parts[parts.Length - 1] : full;
        }

        static string Split(string text, bool born)
        {
            // Book texts hold a birth part and a day part separated by this marker.
            const string marker = " День. ";
            int at = text.IndexOf(marker, StringComparison.Ordinal);
            if (at < 0) return text;
            // Substring(at + 1) skips the marker's leading space, so the day part starts with
            // "День. ", which is then stripped. Without the marker both callers get the whole
            // text.
            string a = text.Substring(0, at).Trim();
            string c = text.Substring(at + 1).Trim();
            if (a.StartsWith("Рождённый. ")) a = a.Substring("Рождённый. ".Length);
            if (c.StartsWith("День. ")) c = c.Substring("День. ".Length);
            return born ? a : c;
        }

        /// <summary>Строка таблицы «Девять тар под девятью хозяевами» для найденной тары и её хозяина.</summary>
        static List<TableCell> LordRow(Book b, int tara, Body lord)
        {
            // Rows holding a single header cell open a tara section. inTara is true only inside
            // the section whose header starts with "N. Name". The first non-header row in it whose
            // first cell ends with the lord's name is returned, and null is returned if no row
            // matches.
            bool inTara = false;
            foreach (List<TableCell> r in IndiaSky.TableRows(b, "Девять тар под девятью хозяевами"))
            {
                if (r.Count == 1 && r[0].Header)
                    inTara = Book.Starts(r[0].Text, tara + ". " + Taras[tara - 1]);
                else if (inTara && r.Count >= 2 && !r[0].Header && r[0].Text.EndsWith(Planets.Name(lord)))
                    return r;
            }
            return null;
        }

        /// <summary>Накшатры восходов пятнадцати дней вперёд и их тары для звезды рождения.</summary>
        static List<string[]> DaysAhead(Moment tm, int R)
        {
            List<string[]> rows = new List<string[]>();
            // Fifteen consecutive local dates, starting with the target's own date.
            DateTime from = tm.Local.Date;
            for (int i = 0; i < 15; i++)
            {
                DateTime d = from.AddDays(i);
                double rise = IndiaSky.Sunrise(d, tm);
                // Sunrise comes back as NaN when there is none. The fallback is local midnight
                // plus 0.25 day, which is 6:00, and the row says so.
                bool fallback = double.IsNaN(rise);
                if (fallback) rise = IndiaSky.LocalMidnight(d, tm.Zone) + 0.25;
                // стоит накшатра Луны в восход и до конца дня; индийский день — от восхода до следующего
                double next = IndiaSky.Sunrise(d.AddDays(1), tm);
                // The Indian day runs to the next sunrise. If that sunrise is missing, the day is
                // taken as one full day after this rise.
                if (double.IsNaN(next)) next = rise + 1.0;
                int Dn = IndiaSky.Nakshatra(IndiaSky.MoonSid(rise));
                double h1, r1;
                // r1 is the end of the sunrise nakshatra. If it falls before the next sunrise, the
                // row names the time of the change and the following star, (Dn + 1) % 27.
                IndiaSky.Bounds(IndiaSky.MoonSid, Dn * IndiaSky.NakshatraPath, IndiaSky.NakshatraPath, rise, 13.18, out h1, out r1);
                int count = Count(R, Dn);
                int tara = TaraOf(count);
                int circle = CircleOf(count);
                bool spans = r1 < next;
                string nature;
                // Short forms of the same rules as Nature, without the pada check.
                if (tara == 1) nature = circle == 2 ? "звезда дела" : circle == 1 ? "беречь тело" : "звезда зачатия";
                else if (!Bad(tara)) nature = "благая";
                else nature = circle == 2 ? "худа " + HarmPada(tara) + "-я пада" : circle == 1 ? "худая" : "ослаблена";
                rows.Add(new[]
                {
                    d.ToString("dd.MM.yyyy"),
                    Weekday[(int)d.DayOfWeek],
                    (Dn + 1) + " " + IndiaSky.NakshatrasShort[Dn] + (spans ? " до " + IndiaSky.Hm(r1, tm) + ", далее " + IndiaSky.NakshatrasShort[(Dn + 1) % 27] : "") + (fallback ? " (без восхода — 6:00)" : ""),
                    count.ToString(),
                    Taras[tara - 1] + ", " + CircleName[circle - 1],
                    nature,
                });
            }
            return rows;
        }

        // --- колесо -----

        static FrameworkElement DrawWheel(int R, int D, int S, double daySid)
        {
            // The wheel is centred at (310, 336) with fixed radii. From outside in: signs 266–296,
            // nakshatra belt 112–262, marks 150–262, inner figure at 92.
            Canvas c = Schemes.New(620, 700);
            double cx = 310, cy = 336;
            IndiaSky.Halo(c, cx, cy, 300, Schemes.Azure);
            Color gold = Schemes.Gold, azure = Schemes.Azure, rose = Schemes.Rose, ink = Schemes.Ink, dim = Schemes.Dim;

            // сидерическая долгота → угол на колесе
            Func<double, double> ang = sid => -90.0 + sid;

            // --- пояс из двенадцати частей знаков ---------
            for (int i = 0; i < 12; i++)
            {
                // Twelve sectors of 30° each, with the glyph at the middle of each.
                IndiaSky.Sector(c, cx, cy, 266, 296, ang(i * 30.0), ang(i * 30.0 + 30.0), IndiaSky.A(20, gold), IndiaSky.A(112, gold), 0.8);
                Point q = IndiaSky.At(cx, cy, 281, ang(i * 30.0 + 15.0));
                Wheel.Glyph(c, q, Zodiac.Glyphs[i], 20, IndiaSky.A(224, gold), Zodiac.Names[i]);
            }

            // --- пояс из двадцати семи частей накшатр до центра: цвет и просвет — тара от звезды рождения ---------
            for (int i = 0; i < 27; i++)
            {
                // Each sector's colour comes from its tara as counted from R. Alpha falls with the
                // circle: 56 for the first, 36 for the second and 20 for the third.
                int cnt = Count(R, i), tr = TaraOf(cnt), ck = CircleOf(cnt);
                Color tone = tr == 1 ? gold : Bad(tr) ? rose : azure;
                byte a = (byte)(ck == 2 ? 36 : ck == 1 ? 56 : 20);
                double a1 = ang(i * IndiaSky.NakshatraPath), a2 = ang((i + 1) * IndiaSky.NakshatraPath);
                IndiaSky.Sector(c, cx, cy, 112, 262, a1, a2, IndiaSky.A(a, tone), IndiaSky.A(96, ink), 0.6);
            }

            // --- метки звезды рождения, накшатры дня и звезды второго ---------
            Mark(c, cx, cy, 150, 262, ang(R * IndiaSky.NakshatraPath), ang((R + 1) * IndiaSky.NakshatraPath), gold);
            // The birth star is marked first. The day and second stars are marked only when they
            // differ, so a shared star keeps a single mark with the earlier colour.
            if (D != R) Mark(c, cx, cy, 150, 262, ang(D * IndiaSky.NakshatraPath), ang((D + 1) * IndiaSky.NakshatraPath), azure);
            if (S >= 0 && S != R && S != D) Mark(c, cx, cy, 150, 262, ang(S * IndiaSky.NakshatraPath), ang((S + 1) * IndiaSky.NakshatraPath), rose);

            for (int i = 0; i < 27; i++)
            {
                int tr = TaraOf(Count(R, i));
                Color tone = tr == 1 ? gold : Bad(tr) ? rose : azure;
                double a1 = ang(i * IndiaSky.NakshatraPath), a2 = ang((i + 1) * IndiaSky.NakshatraPath);
                double mid = (a1 + a2) / 2.0;
                // Label colour follows the same priority: birth star, then day star, then second
                // star.
                Color nk = i == R ? gold : i == D ? azure : i == S ? rose : IndiaSky.A(224, ink);
                IndiaSky.Radial(c, cx, cy, 200, mid, IndiaSky.NakshatrasShort[i], 14, nk, i == R || i == D || i == S);
                Point q = IndiaSky.At(cx, cy, 252, mid);
                Schemes.T(c, q.X, q.Y - 8, (i + 1).ToString(), 12, dim, true, false);
                Point p = IndiaSky.At(cx, cy, 140, mid);
                Wheel.Glyph(c, p, Planets.Glyph(IndiaSky.Lord(i)), 16, IndiaSky.A(192, ink), Planets.Name(IndiaSky.Lord(i)));
                Point t = IndiaSky.At(cx, cy, 121, mid);
                Schemes.T(c, t.X, t.Y - 9, tr.ToString(), 13, tone, true, true);
            }

            // --- три круга: спица в девять звёзд одной тары ---------
            Schemes.Ring(c, cx, cy, 150, IndiaSky.A(112, ink), 0.6, null);
            // These rings trace the edges of the belt and the marks.
            Schemes.Ring(c, cx, cy, 112, IndiaSky.A(144, gold), 0.9, null);
            Schemes.Ring(c, cx, cy, 262, IndiaSky.A(160, gold), 1.1, null);
            for (int k = 0; k < 3; k++)
            {
                // Spokes at the start of stars R, R + 9 and R + 18, the Janma stars of the three
                // circles.
                double a = ang((R + 9 * k) % 27 * IndiaSky.NakshatraPath);
                Point p1 = IndiaSky.At(cx, cy, 106, a), p2 = IndiaSky.At(cx, cy, 296, a);
                Schemes.Line(c, p1.X, p1.Y, p2.X, p2.Y, IndiaSky.A(192, gold), 1.4, false);
            }

            // Short tick at the day Moon's sidereal longitude, just outside the belt.
            Point sunP = IndiaSky.At(cx, cy, 262, ang(daySid));
            Point tip = IndiaSky.At(cx, cy, 278, ang(daySid));
            Schemes.Line(c, sunP.X, sunP.Y, tip.X, tip.Y, azure, 2.2, false);

            // --- девять тар в центре, соединённые через две ---------
            Point[] ruler = new Point[9];
            // Nine points spaced 40° apart starting at −90°. Joining each point to the one two
            // steps on closes a single nine-pointed star, because 2 and 9 share no divisor.
            for (int i = 0; i < 9; i++)
                ruler[i] = IndiaSky.At(cx, cy, 92, -90.0 + 40.0 * i);
            for (int i = 0; i < 9; i++)
            {
                Point a = ruler[i], b = ruler[(i + 2) % 9];
                Schemes.Line(c, a.X, a.Y, b.X, b.Y, IndiaSky.A(144, gold), 1.0, false);
            }
            for (int i = 0; i < 9; i++)
            {
                int tr = i + 1;
                Color t = tr == 1 ? gold : Bad(tr) ? rose : azure;
                Schemes.Disk(c, ruler[i].X, ruler[i].Y, 11, t, false);
                Schemes.T(c, ruler[i].X, ruler[i].Y - 10, tr.ToString(), 13, t, true, true);
            }

            // --- центр: звезда рождения ---------
            Schemes.T(c, cx, cy - 26, IndiaSky.Nakshatras[R], 19, gold, true, true);
            // The birth star's name and caption sit in the centre.
            Schemes.T(c, cx, cy + 2, "звезда рождения", 13, dim, true, false);

            // --- под колесом — условный язык окраски ---------
            Legend(c, 10, 642, gold, "звезда рождения — " + IndiaSky.NakLabel(R));
            // A legend for the second star appears only when one exists.
            Legend(c, 330, 642, azure, "накшатра дня — " + IndiaSky.NakLabel(D));
            if (S >= 0) Legend(c, 10, 670, rose, "второй — " + IndiaSky.NakLabel(S));
            Schemes.T(c, 10, 6, "числа внутри — тары от звезды рождения;", 14, dim, false, false);
            Schemes.T(c, 10, 26, "розовым — худые 3, 5, 7; золотом — Джанма", 14, dim, false, false);
            return c;
        }

        static void Mark(Canvas c, double cx, double cy, double r1, double r2, double a1, double a2, Color tone)
        {
            // The glow goes on the canvas's last child, which is taken to be the sector just
            // drawn. Nothing may be added to the canvas between these two lines.
            IndiaSky.Sector(c, cx, cy, r1, r2, a1, a2, IndiaSky.A(64, tone), tone, 2.2);
            c.Children[c.Children.Count - 1].Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Color = tone, Opacity = 0.8 };
        }

        static void Legend(Canvas c, double x, double y, Color tone, string text)
        {
            // A disc and a label. The text is offset 22 px right of x, and the disc is centred 11
            // px below y.
            Schemes.Disk(c, x + 8, y + 11, 7, tone, false);
            Schemes.T(c, x + 22, y, text, 15, tone, false, false);
        }
    }
}
