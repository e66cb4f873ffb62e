/*
 * Computes yearly and monthly profections for a birth chart at a chosen target moment and turns
 * them into a Reading. Compute takes the sign of the chosen starting point (Sun, Ascendant or
 * Moon) as the first house. It counts full years of age and moves one sign per year, then one sign
 * per month inside that year, and looks up the ruler of each sign. It then fills the reading in a
 * fixed order: summary tiles, the circle portrait from DrawCircle, a calculation text, and book
 * cards found by Phrase, LordInHouse and MonthText. Tables built with AddPoint and Rows come last.
 * The helpers keep no shared state and get everything through parameters and the static tables.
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
    public sealed class Profections : NumSystem
    {
        /// <summary>
        /// Order matters: Compute reads the chosen option's index as 0 = Sun sign, 1 = Ascendant, 2
        /// = Moon sign.
        /// </summary>
        private static readonly string[] FromOptions =
        {
            "знака Солнца", "Асцендента", "знака Луны"
        };

        private static readonly Field From = Field.Choice("prof.from", "Счёт от", FromOptions,
            "знака Солнца", "главный отсчёт — от Асцендента; без точного времени — от знака Солнца (солнечные дома)");

        public override int BookNo { get { return 9; } }
        public override string Name { get { return "Профекции"; } }
        public override string Icon { get { return "\uE8B1"; } }

        public override Field[] Fields
        {
            get { return new[] { Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone, From, Field.Target, Field.TargetTime }; }
        }

        /// <summary>
        /// Phrase searches the book text for the glyph markers of these seven bodies.
        /// </summary>
        private static readonly Body[] Lords = { Body.Sun, Body.Moon, Body.Mercury, Body.Venus, Body.Mars, Body.Jupiter, Body.Saturn };
        /// <summary>
        /// Indexed by (int)lord in Compute, so the order must follow the numeric values of the Body
        /// members Sun to Saturn.
        /// </summary>
        private static readonly string[] Instr = { "Солнцем", "Луной", "Меркурием", "Венерой", "Марсом", "Юпитером", "Сатурном" };
        /// <summary>
        /// Slot 0 is empty so that house numbers 1–12 index the array directly.
        /// </summary>
        private static readonly string[] HouseTheme =
        {
            "", "жизнь и тело", "достаток", "братья, ближняя дорога", "отчий дом", "дети и радость",
            "недуги и служба", "брак и противники", "смерть и чужое добро", "дальний путь и вера",
            "дело и слава", "друзья и надежды", "скорбь и тайные враги"
        };

        public override Reading Compute(Profile p)
        {
            var birth = p.NeedBirth();
            var c = Chart.Of(birth);
            var target = p.TargetMoment();
            var bl = birth.Local;
            var tl = target.Local;
            // A negative age would make the % 12 results below negative and break the array
            // lookups.
            if (tl < bl) throw new NeedInput("Дата расчёта раньше дня рождения. Укажите дату после рождения или оставьте поле пустым — тогда счёт на сегодня.");

            // IndexOf gives -1 for missing or unknown text, and Max turns that into option 0, the
            // Sun sign.
            int fi = Math.Max(0, Array.IndexOf(FromOptions, p.Text(From.Key)));
            double start0 = fi == 1 ? c.Asc : fi == 2 ? c[Body.Moon] : c[Body.Sun];
            string startName = fi == 1 ? "Асцендента" : fi == 2 ? "знака Луны" : "знака Солнца";
            int start = Zodiac.Sign(start0);
            int age = TimeLordTools.FullYears(bl, tl);
            // For example, age 25 gives 25 % 12 = 1, so house 2; the year sign is then two signs
            // after start, counted as the first.
            int house = age % 12 + 1;
            int ys = (start + age) % 12;
            var lord = Zodiac.Ruler[ys];
            // Bounds of the current profection year, from one birthday to the next.
            var from = bl.AddYears(age);
            var next = bl.AddYears(age + 1);
            // Counts month starts after from that are not later than tl, capped at 11. For
            // example, from = 10 Mar and tl = 25 May passes 10 Apr and 10 May, so mi = 2, the
            // third month.
            int mi = 0;
            while (mi < 11 && from.AddMonths(mi + 1) <= tl) mi++;
            int ms = (ys + mi) % 12;
            var mlord = Zodiac.Ruler[ms];
            var mfrom = from.AddMonths(mi);
            // The twelfth month runs until the next birthday rather than a fixed month length.
            var mnext = mi == 11 ? next : from.AddMonths(mi + 1);
            // House of the lord's natal sign counted from start, 1–12; the +12 keeps the
            // difference non-negative. With start 3 and the lord in sign 1: (1 − 3 + 12) % 12 + 1
            // = 11.
            int lh = (c.Sign(lord) - start + 12) % 12 + 1;
            // Non-zero values get a dignity name below, and a negative value also triggers the
            // special-case card.
            int ld = Planets.Dignity(lord, c.Sign(lord));
            // Natal planets in the year sign; `through` below repeats the test against the chart
            // of the target moment.
            var inSign = Planets.Seven.Where(b2 => c.Sign(b2) == ys).ToList();
            var tc = Chart.Of(target);
            int at = tc.Sign(lord);
            var through = Planets.Seven.Where(b2 => tc.Sign(b2) == ys).ToList();
            var S = Book;

            var r = new Reading();

            /* стена со сводкой */
            r.Tiles(
                new Tile("Возраст", TimeLordTools.Years(age), "год с " + TimeLordTools.D(from)),
                new Tile("Дом года", house + "-й", Zodiac.Names[ys] + " · " + HouseTheme[house]),
                new Tile("Хозяин года", Planets.Glyph(lord) + " " + Planets.Name(lord), "в рождении в " + Zodiac.In[c.Sign(lord)] + ", " + lh + "-й дом"),
                new Tile("Месяц", Zodiac.Glyphs[ms] + " " + Planets.Glyph(mlord), (mi + 1) + "-й месяц, с " + TimeLordTools.D(mfrom)));

            /* портрет: круг профекций */
            r.Portrait("Круг профекций · 1-й дом — " + Zodiac.Names[start], () => DrawCircle(start, age, house, ys, ms));

            /* расчёт — со всеми промежуточными словами */
            var b = new StringBuilder();
            b.AppendLine(birth.ToString());
            b.AppendLine("Счёт от " + startName + ": " + (fi == 1 ? "Асц " : fi == 2 ? "☽ " : "☉ ") + Zodiac.Short(start0) + " → 1-й дом = " + Zodiac.Glyphs[start] + " " + Zodiac.Names[start]);
            b.AppendLine("Дома от " + TimeLordTools.SignGen[start] + " (1-й дом = " + Zodiac.Names[start] + "):");
            // Prints the twelve houses in two columns, pairing house i+1 with the opposite house
            // i+7.
            for (int i = 0; i < 6; i++)
            {
                int x = (start + i) % 12;
                int o = (start + i + 6) % 12;
                b.AppendLine(string.Format(" {0,2} {1} {2,-9} {3}    {4,2} {5} {6,-9} {7}",
                    i + 1, Zodiac.Glyphs[x], Zodiac.Names[x], Planets.Glyph(Zodiac.Ruler[x]),
                    i + 7, Zodiac.Glyphs[o], Zodiac.Names[o], Planets.Glyph(Zodiac.Ruler[o])));
            }
            b.AppendLine();
            b.AppendLine("На дату " + TimeLordTools.D(tl) + " " + tl.ToString("HH:mm") + ":");
            b.AppendLine("  Возраст: " + TimeLordTools.D(from) + " исполнилось " + age + " → " + TimeLordTools.Years(age).Replace(" ", " полных "));
            // Restates the age-to-house step for the reader: the remainder plus one is the house.
            b.AppendLine("  " + age + " mod 12 = " + (age % 12) + " → остаток " + (age % 12) + " → " + house + "-й дом");
            b.AppendLine("  " + house + "-й дом от " + TimeLordTools.SignGen[start] + " → " + Zodiac.Glyphs[ys] + " " + Zodiac.Names[ys] + " → хозяин " + Planets.Glyph(lord) + " " + Planets.Name(lord));
            b.AppendLine("  Месяц: " + (mi + 1) + "-й месяц года (с " + TimeLordTools.D(mfrom) + ") → " + (mi + 1) + "-й знак от " + TimeLordTools.SignGen[ys] +
                " → " + Zodiac.Glyphs[ms] + " " + Zodiac.Names[ms] + ", хозяин " + Planets.Glyph(mlord));
            b.AppendLine("  Год профекции: " + TimeLordTools.D(from) + " – " + TimeLordTools.D(next) + "; месяц: " + TimeLordTools.D(mfrom) + " – " + TimeLordTools.D(mnext));
            b.AppendLine();
            b.AppendLine("Хозяин года в рождении: " + Planets.Glyph(lord) + " " + Zodiac.Short(c[lord]) + (c.Retro(lord) ? " R" : "") + ", " + lh + "-й дом от " + TimeLordTools.SignGen[start] + (ld != 0 ? ", " + Planets.DignityName(ld) : ""));
            b.AppendLine("Планеты в знаке года в рождении: " + (inSign.Count == 0 ? "нет — год без планет" : string.Join(", ", inSign.Select(x => Planets.Glyph(x) + " " + Zodiac.Short(c[x])))));
            // The lord's transit house uses the same (sign − start + 12) % 12 + 1 count as lh.
            b.AppendLine("Прохождения на дату: " + Planets.Glyph(lord) + " идёт по " + Zodiac.Glyphs[at] + " " + Zodiac.Names[at] +
                " (" + ((at - start + 12) % 12 + 1) + "-й дом от " + TimeLordTools.SignGen[start] + "); через знак года идут: " + (through.Count == 0 ? "никто" : string.Join(", ", through.Select(x => Planets.Glyph(x) + " " + Zodiac.Short(tc[x])))));
            r.Calc("Расчёт", b.ToString());

            // Moon and Venus take the feminine form of the word for ruler.
            string subject = lord == Body.Moon || lord == Body.Venus ? "хозяйка" : "хозяин";
            r.Head("Год " + house + "-го дома под " + Instr[(int)lord], "возраст " + age + ", знак года " + Zodiac.Names[ys] + ", " + subject + " года — " + Planets.Name(lord));

            // Book entries are found by section title and key text, so these strings must match
            // the book's headings exactly.
            var e = S.Entry("Двенадцать домов года", "Год " + house + "-го дома");
            r.Card(e, Tone.Gold, "Год " + house + "-го дома — " + Zodiac.Names[ys] + ", возраст " + age);
            e = S.Entry("Семь хозяев года", TimeLordTools.PlanetKey(lord));
            r.Card(e, Tone.Gold, TimeLordTools.PlanetKey(lord) + " — " + subject + " года");
            // Phrase returns null when the book has no matching fragment.
            r.Card("Коротко: " + house + "-й дом и " + Planets.Glyph(lord), Phrase(S, house, lord), Tone.Rose);
            e = S.Entry("Дом года × хозяин года", Planets.Glyph(lord), "Год " + house + "-го дома");
            r.Card(e, Tone.Azure, "Дом года × хозяин года: " + house + "-й дом, " + Planets.Glyph(lord) + " " + Planets.Name(lord));
            r.Card(Planets.Glyph(lord) + " " + Planets.Name(lord) + ", " + subject + " года, в рождении в " + lh + "-м доме" + (fi == 2 ? " (дома от Луны)" : fi == 0 ? " (солнечные дома)" : ""),
                LordInHouse(S, lord, lh), Tone.Rose);

            const string three = "Особые случаи";
            // Only for the Ascendant start: fires when the Ascendant lies within 1° of either edge
            // of its sign.
            if (fi == 1 && (Ephemeris.Norm(c.Asc) % 30 < 1 || Ephemeris.Norm(c.Asc) % 30 > 29)) r.Card("Асцендент у границы знака", TimeLordTools.Para(S, three, "Рождение на границе знаков."), Tone.Azure);
            // Fires when fewer than 31 days remain before the next birthday starts a new year.
            if (next - tl < TimeSpan.FromDays(31)) r.Card("До нового года профекции меньше месяца", TimeLordTools.Para(S, three, "День рождения внутри месяца события."), Tone.Azure);
            if (lord == Body.Saturn || lord == Body.Mars) r.Card("Хозяин года — вредитель", TimeLordTools.Para(S, three, "Хозяин года — сам вредитель."), Tone.Azure);
            // One card covers two cases; the title says the lord is in the year sign if so, and
            // otherwise names its weak dignity.
            if (c.Sign(lord) == ys || ld < 0) r.Card(c.Sign(lord) == ys ? "Хозяин года стоит в знаке года" : "Хозяин года " + Planets.DignityName(ld), TimeLordTools.Para(S, three, "Хозяин года в знаке года."), Tone.Azure);
            /* хозяин владеет ещё одним знаком — год, разворачивающий два дома */
            if (lord != Body.Sun && lord != Body.Moon)
            {
                // Finds the lord's other sign. Sun and Moon are skipped because each rules a
                // single sign. First throws if no match is found, so Zodiac.Ruler must give each
                // remaining planet two signs.
                int also = Enumerable.Range(0, 12).First(s => s != ys && Zodiac.Ruler[s] == lord);
                r.Card("Второй дом того же хозяина: " + ((also - start + 12) % 12 + 1) + "-й, " + Zodiac.Names[also], TimeLordTools.Para(S, three, "Два хозяина у Меркурия"), Tone.Azure);
            }
            if (inSign.Count == 0) r.Card("В знаке года планет нет", TimeLordTools.Para(S, three, "Год без планет."), Tone.Azure);

            var luck = TimeLordTools.Paras(S, "Благие и трудные годы");
            // The cards pick paragraphs by position, so at least three must exist or all of them
            // are skipped.
            if (luck.Length >= 3)
            {
                if (house == 2 || house == 6 || house == 8 || house == 12) r.Card("Дом, не видящий Асцендента", luck[0], Tone.Rose);
                // house % 3 == 1 selects houses 1, 4, 7 and 10.
                if (house % 3 == 1) r.Card("Угловой год — год событий", luck[1], Tone.Gold);
                if (house == 5 || house == 11 || house == 9 || house == 10 || house == 6 || house == 8 || house == 12) r.Card("Благие и трудные годы круга", luck[2], Tone.Azure);
            }
            var rounds = TimeLordTools.Paras(S, "Большой круг и возвращения");
            if (rounds.Length >= 2)
            {
                // Lists other ages that fall on the same house, excluding the current age. For
                // house 3 at age 14, j = 0..8 gives 2, 14, 26 … 98, and dropping 14 leaves eight
                // ages.
                string mine = string.Join(", ", Enumerable.Range(0, 9).Select(j => (house - 1 + 12 * j)).Where(a => a != age).Take(8));
                if (house == 1) r.Card("Возвращение к первому дому", rounds[0], Tone.Gold);
                else r.Card("Рифма лет: тот же дом в " + mine, rounds[1], Tone.Azure);
            }

            r.Head("Месяц: " + Zodiac.Names[ms] + ", хозяин " + Planets.Name(mlord), (mi + 1) + "-й месяц года, " + TimeLordTools.D(mfrom) + " – " + TimeLordTools.D(mnext));
            r.Card("Год " + Zodiac.Glyphs[ys] + " " + TimeLordTools.SignGen[ys] + " × месяц " + Zodiac.Glyphs[ms] + " " + Zodiac.Names[ms], MonthText(S, ys, mi + 1), Tone.Azure);

            /* чужие точки на тот же год */
            double fort, pof;
            // Fortune's longitude is used below as one of the extra points.
            TimeLordTools.Lots(c, out fort, out pof);
            var pts = new List<string[]>();
            // The final argument marks the point the user chose as the start, matching fi.
            AddPoint(pts, "Асцендент", "тело, странствия", c.Asc, age, fi == 1);
            AddPoint(pts, "Солнце", "честь, отец, начальники", c[Body.Sun], age, fi == 0);
            AddPoint(pts, "Луна", "тело, здоровье, мать, дом", c[Body.Moon], age, fi == 2);
            AddPoint(pts, "Фортуна", "достаток, имущество", fort, age, false);
            AddPoint(pts, "Середина неба", "дела, ремесло", c.Mc, age, false);
            // The table is passed as a lambda, so Vis.Table runs only when the visual is built.
            r.Visual("Профекции других точек на " + age + "-й год", () => Vis.Table(new[] { "Точка", "О чём", "В рождении", "Знак года", "Хозяин" }, pts));
            r.Calc("Весь ряд лет по кругам (текущий год в скобках)", Rows(start, age, bl));

            var months = new List<string[]>();
            for (int i = 0; i < 12; i++)
            {
                int x = (ys + i) % 12;
                // The arrow marks the current month mi.
                months.Add(new[] { (i + 1).ToString(), TimeLordTools.D(from.AddMonths(i)), Zodiac.Glyphs[x] + " " + Zodiac.Names[x], Planets.Glyph(Zodiac.Ruler[x]) + (i == mi ? "  ◄" : "") });
            }
            r.Visual("Месячные профекции года " + age, () => Vis.Table(new[] { "Месяц", "С", "Знак", "Хозяин" }, months));
            return r;
        }

        /// <summary>
        /// Profects any longitude by moving its natal sign forward by age, and appends a row with
        /// the resulting sign and its ruler.
        /// </summary>
        private static void AddPoint(List<string[]> rows, string name, string theme, double lon, int age, bool main)
        {
            int s = (Zodiac.Sign(lon) + age) % 12;
            rows.Add(new[] { name + (main ? " ◄" : ""), theme, Zodiac.Short(lon), Zodiac.Glyphs[s] + " " + Zodiac.Names[s], Planets.Glyph(Zodiac.Ruler[s]) + " " + Planets.Name(Zodiac.Ruler[s]) });
        }

        /* весь ряд лет: 12 строк домов (знак · хозяин) и не больше восьми последних кругов */
        private static string Rows(int start, int age, DateTime birth)
        {
            // Shows at least eight twelve-year cycles, and once age reaches the ninth cycle the
            // window slides to the last eight. At age 100, 100 / 12 + 1 = 9, so first = 1 and the
            // columns are cycles II–IX.
            int last = Math.Max(8, age / 12 + 1);
            int first = last > 8 ? last - 8 : 0;
            var b = new StringBuilder();
            b.Append("Круг:            ");
            for (int n = first; n < last; n++) b.Append(Roman(n + 1).PadLeft(6));
            b.AppendLine();
            b.Append("Начало круга:    ");
            // Cycle n begins at age 12n, so it is labelled with the birth year plus 12n.
            for (int n = first; n < last; n++) b.Append((birth.Year + 12 * n).ToString().PadLeft(6));
            b.AppendLine();
            for (int i = 1; i <= 12; i++)
            {
                int x = (start + i - 1) % 12;
                b.Append(string.Format("{0,3}-й {1} {2,-9} {3} ", i, Zodiac.Glyphs[x], Zodiac.Names[x], Planets.Glyph(Zodiac.Ruler[x])));
                for (int n = first; n < last; n++)
                {
                    // Age at which house i comes round in cycle n; the current age is bracketed.
                    int y = i - 1 + 12 * n;
                    b.Append((y == age ? "[" + y + "]" : y + " ").PadLeft(6));
                }
                b.AppendLine();
            }
            b.Append("Год начала = " + birth.Year + " + возраст; год профекции длится от дня рождения до следующего.");
            return b.ToString();
        }

        /// <summary>
        /// Maps 1–20 to Roman numerals (index 0 is empty) and falls back to plain digits from 21
        /// on.
        /// </summary>
        private static string Roman(int n)
        {
            string[] s = { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII", "XIII", "XIV", "XV", "XVI", "XVII", "XVIII", "XIX", "XX" };
            if (n >= s.Length) return n.ToString();
            return s[n];
        }

        /// <summary>
        /// Reads the book paragraph for the house and cuts out the text after "glyph — " for the
        /// lord. The cut ends at the next " glyph — " marker of another of the seven bodies, or at
        /// the paragraph end. It returns null if the paragraph, the marker or the text is missing,
        /// and otherwise capitalises the first letter.
        /// </summary>
        private static string Phrase(Book b, int house, Body lord)
        {
            var p = TimeLordTools.Para(b, "Сочетания дома года и хозяина года", house + "-й дом.");
            if (p == null) return null;
            string key = Planets.Glyph(lord) + " — ";
            // Ordinal comparison keeps the match exact for the glyph characters.
            int at = p.IndexOf(key, StringComparison.Ordinal);
            if (at < 0) return null;
            int next = p.Length;
            foreach (var o in Lords)
                if (o != lord)
                {
                    var k = " " + Planets.Glyph(o) + " — ";
                    int i = p.IndexOf(k, at + key.Length, StringComparison.Ordinal);
                    // Keeps the nearest following marker so that only the lord's own fragment is
                    // taken.
                    if (i > 0 && i < next) next = i;
                }
            string s = p.Substring(at + key.Length, next - at - key.Length).Trim();
            if (s.Length == 0) return null;
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        /* «Хозяин года в доме рождения»: заголовок — глиф планеты, дальше строки «дом → слово» */
        private static string LordInHouse(Book b, Body lord, int house)
        {
            // A two-cell header row starts a planet block, and `here` stays true only inside the
            // block whose second cell begins with the lord's glyph. The first row in that block
            // whose first cell equals the house number supplies the text; null if none.
            bool here = false;
            foreach (var r in TimeLordTools.Rows(b, "Хозяин года в доме рождения"))
            {
                if (r.Count == 2 && r[0].Header) here = r[1].Text.StartsWith(Planets.Glyph(lord), StringComparison.Ordinal);
                else if (here && r.Count == 2 && r[0].Text.Trim() == house.ToString()) return r[1].Text;
            }
            return null;
        }

        /* «Знак года × знак месяца»: заголовок несёт глиф и имя знака года */
        private static string MonthText(Book b, int yearSign, int month)
        {
            // A single-cell header opens a block for the year sign when it contains both its glyph
            // and its genitive name. Inside that block, the row whose first cell is the month
            // number returns its third cell.
            bool here = false;
            foreach (var r in TimeLordTools.Rows(b, "Знак года × знак месяца"))
            {
                if (r.Count == 1 && r[0].Header) here = r[0].Text.Contains(Zodiac.Glyphs[yearSign]) && r[0].Text.Contains(TimeLordTools.SignGen[yearSign]);
                else if (here && r.Count >= 3 && r[0].Text.Trim() == month.ToString()) return r[2].Text;
            }
            return null;
        }

        /* портрет года профекции: круг двенадцати домов с годами жизни в каждом, дом года подсвечен */
        private static FrameworkElement DrawCircle(int start, int age, int house, int ys, int ms)
        {
            // Draws on a 580×580 canvas centred at (290, 290). Each house is a 30° sector starting
            // at angle 180 for house 1, with the year's house highlighted and the month's house
            // marked.
            var cv = Schemes.New(580, 580);
            TimeLordTools.Halo(cv, 290, 290, 280, Schemes.Gold);
            // House of the month sign counted from start, 1–12, which places the blue marker on
            // the outer ring.
            int mh = (ms - start + 12) % 12 + 1;
            var grid = TimeLordTools.A(112, Schemes.Gold);
            for (int i = 1; i <= 12; i++)
            {
                // a0 and a1 bound the sector; am is its middle, used to place the labels.
                double a0 = 180 + 30 * (i - 1), a1 = a0 + 30, am = a0 + 15;
                int s = (start + i - 1) % 12;
                // Houses 1, 4, 7 and 10 get the rose colour unless the house is the year's house.
                bool year = i == house, five = i % 3 == 1;
                var col = year ? Schemes.Gold : five ? Schemes.Rose : Schemes.Azure;
                var band = TimeLordTools.Sector(cv, 290, 290, 188, 250, a0, a1, TimeLordTools.A(year ? (byte)85 : five ? (byte)34 : (byte)18, col), grid);
                TimeLordTools.Sector(cv, 290, 290, 110, 188, a0, a1, TimeLordTools.A(year ? (byte)51 : (byte)10, year ? Schemes.Gold : Schemes.Ink), TimeLordTools.A(64, Schemes.Gold));
                if (year) TimeLordTools.Glow(band, Schemes.Gold, 18);
                if (i == mh) TimeLordTools.Sector(cv, 290, 290, 244, 250, a0, a1, TimeLordTools.A(176, Schemes.Azure), null);
                TimeLordTools.C(cv, TimeLordTools.P(290, 290, 224, am), Zodiac.Glyphs[s], 24, year ? Schemes.Gold : Schemes.Ink, false, "Segoe UI Symbol");
                TimeLordTools.C(cv, TimeLordTools.P(290, 290, 204, am), Planets.Glyph(Zodiac.Ruler[s]), 15, year ? Schemes.Gold : Schemes.Azure, false, "Segoe UI Symbol");
                TimeLordTools.C(cv, TimeLordTools.P(290, 290, 266, am), i.ToString(), 12, five ? Schemes.Rose : Schemes.Dim, true);
                // From age 96, each sector shows one block of four ages starting at cycle age / 12
                // − 3. At age 100 that is cycles 5–8, so house 1 shows 60 72 / 84 96. Younger ages
                // show cycles 0–7 in two lines offset by ±9.
                bool folded = age >= 96;
                int baseYear = folded ? age / 12 - 3 : 0;
                var lst = TimeLordTools.P(290, 290, 151, am);
                for (int r = 0; r < (folded ? 1 : 2); r++)
                {
                    var yrs = new List<string>();
                    for (int j = 0; j < 4; j++) yrs.Add((i - 1 + 12 * (baseYear + r * 4 + j)).ToString());
                    double off = folded ? 0 : r == 0 ? -9 : 9;
                    TimeLordTools.C(cv, new Point(lst.X, lst.Y + off), folded ? yrs[0] + " " + yrs[1] + Environment.NewLine + yrs[2] + " " + yrs[3] : string.Join(" ", yrs), 12, year ? Schemes.Gold : Schemes.Dim, year);
                }
            }
            Schemes.Ring(cv, 290, 290, 250, TimeLordTools.A(176, Schemes.Gold).Color, 1.4);
            Schemes.Ring(cv, 290, 290, 188, TimeLordTools.A(144, Schemes.Gold).Color, 1.0);
            Schemes.Ring(cv, 290, 290, 110, TimeLordTools.A(112, Schemes.Gold).Color, 1.0);
            // Horizon line from the left edge to the inner ring, labelled east.
            Schemes.Line(cv, 36, 290, 180, 290, TimeLordTools.A(160, Schemes.Gold).Color, 1.3);
            TimeLordTools.C(cv, new Point(20, 280), "Вост.", 10, Schemes.Gold);
            // The 204-wide disc placed at 188 has its centre at 290, inside the 110 ring.
            var centre = new Ellipse { Width = 204, Height = 204, Fill = new RadialGradientBrush { GradientOrigin = new Point(0.4, 0.3), GradientStops = { new GradientStop(Color.FromArgb(64, 255, 255, 255), 0), new GradientStop(Color.FromArgb(34, Schemes.Gold.R, Schemes.Gold.G, Schemes.Gold.B), 0.6), new GradientStop(Color.FromArgb(16, 4, 6, 28), 1) } }, Stroke = TimeLordTools.A(160, Schemes.Gold), StrokeThickness = 1.2 };
            Canvas.SetLeft(centre, 188); Canvas.SetTop(centre, 188); cv.Children.Add(centre);
            TimeLordTools.C(cv, new Point(290, 232), "возраст", 12, Schemes.Dim);
            TimeLordTools.C(cv, new Point(290, 260), age.ToString(), 36, Schemes.Gold, true);
            TimeLordTools.C(cv, new Point(290, 296), house + "-й дом · " + Zodiac.Glyphs[ys] + " " + Planets.Glyph(Zodiac.Ruler[ys]), 16, Schemes.Ink, true);
            TimeLordTools.C(cv, new Point(290, 320), "хозяин года — " + Planets.Name(Zodiac.Ruler[ys]), 12, Schemes.Gold);
            TimeLordTools.C(cv, new Point(290, 342), "месяц " + Zodiac.Glyphs[ms] + " " + Planets.Glyph(Zodiac.Ruler[ms]), 13, Schemes.Azure);
            return cv;
        }
    }
}
