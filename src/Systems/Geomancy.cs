/*
 * Casts a geomantic chart from sixteen stroke counts and turns it into a report with two drawings.
 * Compute reads the question, the house of the question and the sixteen counts from the profile.
 * Each count's parity becomes a row of one or two dots, and these rows build the four mothers. The
 * daughters, nieces, witnesses, judge and reconciler then follow by repeated row-wise addition
 * (Add). The twelve house figures drive the perfection tests, the Part of Fortune and the book
 * lookups, and Chart and Shield draw the same arrays inside deferred callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    ///   Геомантия по Агриппе, книга IV: шестнадцать рядов черт, из них
    ///   четырнадцать фигур — четыре матери, четыре дочери, четыре племянницы,
    ///   правый и левый свидетели, судья и примиритель.
    ///   <para>
    ///     Вопрос, дом вопроса и шестнадцать чисел черт вводятся полями;
    ///     «Начертить» заполняет числа случайно.
    ///   </para>
    /// </summary>
    public sealed class Geomancy : NumSystem
    {
        /// <summary>
        /// Via, Rubeus and Cauda are indices into the figure tables below. Rubeus equals 12, so it
        /// also serves as the house count in every wrap-around formula and loop over the houses.
        /// </summary>
        const int Via = 0, Rubeus = 12, Cauda = 15;

        /// <summary>
        /// The position in this array plus one is the house number. Compute recovers the house by
        /// searching for the selected text, so each entry must stay unique.
        /// </summary>
        static readonly string[] HouseOptions =
        {
            "I — жизнь, сам спрашивающий",
            "II — имущество, деньги",
            "III — братья, соседи, письма",
            "IV — отец, дом, земля, конец дела",
            "V — дети, удовольствия, вести",
            "VI — болезнь, слуги, труд",
            "VII — брак, компаньон, тяжба",
            "VIII — смерть, наследство, долги",
            "IX — дальний путь, вера, наука",
            "X — власть, должность, предприятие",
            "XI — друзья, покровители, надежды",
            "XII — тайные враги, темница, горе",
        };

        /// <summary>
        /// The default text and Roll's output use the same layout. Only the parity of each number
        /// matters, so any run of digits works, with any separators between them.
        /// </summary>
        static readonly Field RowsField = Field.Throw("geo.rows", "Шестнадцать рядов черт",
            "13 12 9 15  14 10 11 7  9 13 12 11  16 11 8 12", Roll,
            "число черт в каждом из 16 рядов, четыре группы по четыре: нечёт — одна точка, чёт — две",
            "Начертить");

        /// <summary>
        /// Index 9 is house X, which is also the value Compute falls back to when the stored text
        /// matches no option.
        /// </summary>
        static readonly Field HouseField = Field.Choice("geo.house", "Дом вопроса", HouseOptions,
            HouseOptions[9],
            "о чём вопрос: таблица «Какой вопрос к какому дому»");

        /// <summary>
        /// Builds sixteen numbers in four groups, with one space inside a group and two spaces
        /// between groups, e.g. "9 14 7 12  16 8 11 10  …", which Compute parses back with a digit
        /// regex.
        /// </summary>
        static string Roll(Random rnd)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < 16; i++)
            {
                // A double space goes before indices 4, 8 and 12, so it marks the start of the
                // second, third and fourth groups.
                if (i > 0) sb.Append(i % 4 == 0 ? "  " : " ");
                // Random.Next excludes its upper bound, so each count lies in 7‥16 and both
                // parities occur.
                sb.Append(rnd.Next(7, 17));
            }
            return sb.ToString();
        }

        public override int BookNo { get { return 4; } }
        public override string Name { get { return "Геомантия"; } }
        public override string Icon { get { return "\uE80A"; } }
        public override Field[] Fields { get { return new[] { Field.Question, HouseField, RowsField }; } }

        // ── таблица фигур ───────────────────────────────────────────────────

        static readonly string[] Latin =
        {
            "Via", "Populus", "Conjunctio", "Carcer", "Fortuna Major", "Fortuna Minor",
            "Acquisitio", "Amissio", "Laetitia", "Tristitia", "Puer", "Puella",
            "Rubeus", "Albus", "Caput Draconis", "Cauda Draconis",
        };

        static readonly string[] Ru =
        {
            "Путь", "Народ", "Соединение", "Темница", "Большая удача", "Малая удача",
            "Приобретение", "Утрата", "Радость", "Печаль", "Юноша", "Девушка",
            "Красный", "Белый", "Голова дракона", "Хвост дракона",
        };

        /// <summary>
        /// Rows of each figure from top to bottom: 1 is one dot (odd) and 2 is two dots (even). The
        /// sixteen strings are every distinct combination of four 1s and 2s, so Fig finds any row
        /// array made only of 1s and 2s. The index is shared with Latin, Ru and Nature.
        /// </summary>
        static readonly string[] Pattern =
        {
            "1111", "2222", "2112", "1221", "2211", "1122", "2121", "1212",
            "1222", "2221", "1121", "1211", "2122", "2212", "2111", "1112",
        };

        static readonly string[] PlanetOf =
        {
            "☽", "☽", "☿", "♄", "☉", "☉", "♃", "♀",
            "♃", "♄", "♂", "♀", "♂", "☿", "☊", "☋",
        };

        static readonly string[] SignOf =
        {
            "♋/♌", "♋/♑", "♍", "♓/♑", "♒/♌", "♉/♌", "♈/♐", "♏/♉",
            "♉/♓", "♒/♏", "♊/♈", "♎", "♊/♏", "♋/♊", "♑/♍", "♐/♍",
        };

        /// <summary>
        /// +1 favourable, −1 unfavourable, 0 middling. Read by NatureWord and used to tint cards,
        /// where negative figures get Tone.Rose.
        /// </summary>
        static readonly int[] Nature = { 0, 0, 0, -1, 1, 1, 1, -1, 1, -1, -1, 1, -1, 1, 1, -1 };
        static readonly bool[] Mobile = { true, false, true, false, false, true, false, true, true, false, true, false, true, false, false, true };

        /// <summary>Углы треугольников домов на поле, в долях стороны 0‥1.</summary>
        static readonly double[][] HousePoly =
        {
            null,
            new[] { 0.0, .50, .25, .25, .25, .75 },
            new[] { 0.0, .50, .00, 1.0, .25, .75 },
            new[] { 0.0, 1.0, .50, 1.0, .25, .75 },
            new[] { .50, 1.0, .25, .75, .75, .75 },
            new[] { .50, 1.0, 1.0, 1.0, .75, .75 },
            new[] { 1.0, 1.0, 1.0, .50, .75, .75 },
            new[] { 1.0, .50, .75, .75, .75, .25 },
            new[] { 1.0, .50, 1.0, .00, .75, .25 },
            new[] { 1.0, .00, .50, .00, .75, .25 },
            new[] { .50, .00, .75, .25, .25, .25 },
            new[] { .50, .00, .00, .00, .25, .25 },
            new[] { .00, .00, .00, .50, .25, .25 },
        };

        /// <summary>Места римских номеров домов.</summary>
        static readonly double[][] NumAt =
        {
            null,
            new[] { .03, .50 }, new[] { .025, .86 }, new[] { .14, .975 }, new[] { .50, .975 },
            new[] { .86, .975 }, new[] { .975, .86 }, new[] { .97, .50 }, new[] { .975, .14 },
            new[] { .86, .025 }, new[] { .50, .025 }, new[] { .14, .025 }, new[] { .025, .14 },
        };

        /// <summary>
        /// Short aliases for the scheme colours used throughout the drawing code.
        /// </summary>
        static Color Gold { get { return Schemes.Gold; } }
        static Color Azure { get { return Schemes.Azure; } }
        static Color Rose { get { return Schemes.Rose; } }
        static Color Ink { get { return Schemes.Ink; } }
        static Color Dim { get { return Schemes.Dim; } }

        /// <summary>
        /// Joins the four row digits into a key such as "2112" and returns its index in Pattern. It
        /// returns −1 only if the array holds anything other than four 1s and 2s.
        /// </summary>
        static int Fig(int[] rows)
        {
            var key = string.Concat(rows.Select(x => x.ToString()));
            return Array.IndexOf(Pattern, key);
        }

        /// <summary>
        /// Splits a figure's pattern back into row values, e.g. figure 2 ("2112") becomes
        /// {2,1,1,2}.
        /// </summary>
        static int[] RowsOf(int f) { return Pattern[f].Select(c => c - '0').ToArray(); }
        /// <summary>
        /// Geomantic addition row by row: equal rows give two dots and differing rows give one.
        /// This is the parity of the sum, e.g. 1121 + 1211 = 2112.
        /// </summary>
        static int[] Add(int[] a, int[] b) { return Enumerable.Range(0, 4).Select(i => a[i] == b[i] ? 2 : 1).ToArray(); }
        /// <summary>
        /// Total dots, from 4 (all single) to 8 (all double).
        /// </summary>
        static int Dots(int f) { return RowsOf(f).Sum(); }
        static string Full(int f) { return Latin[f] + " (" + Ru[f] + ")"; }
        static string Pat(int[] r) { return string.Concat(r.Select(x => x.ToString())); }
        static string Spaced(int[] r) { return string.Join(" ", r.Select(x => x.ToString())); }

        static string NatureWord(int f)
        {
            if (Nature[f] > 0) return "благая";
            if (Nature[f] < 0) return "злая";
            return "средняя";
        }

        /// <summary>
        /// Moves house h by d steps around the circle of twelve and keeps the result in 1‥12. For
        /// example, Near(1, −1) = 12 and Near(12, +1) = 1. The outer "+ Rubeus) % Rubeus" keeps the
        /// value non-negative for any small negative d.
        /// </summary>
        static int Near(int h, int d) { return ((h - 1 + d + Rubeus) % Rubeus + Rubeus) % Rubeus + 1; }

        // ── расчёт ──────────────────────────────────────────────────────────

        public override Reading Compute(Profile p)
        {
            // The question text is shown as given and is not used in any calculation.
            var question = p.Text(Field.Question.Key);
            // IndexOf returns −1 for text that is not among the options, which gives qh = 0 here.
            var qh = Array.IndexOf(HouseOptions, p.Text(HouseField.Key)) + 1;
            // Unknown or empty selections fall back to house X, the same as the field's default.
            if (qh <= 0) qh = 10;

            // Only digit runs are taken, so signs and other characters are ignored: "-3" counts as
            // 3.
            var m = Regex.Matches(p.Text(RowsField.Key), @"\d+");
            // No digits at all is reported separately from a wrong count, so the hint can point to
            // the «Начертить» button.
            if (m.Count == 0)
                throw new NeedInput("Впишите шестнадцать чисел черт (четыре группы по четыре) "
                    + "или нажмите «Начертить».");
            if (m.Count != 16)
                throw new NeedInput("Нужно ровно шестнадцать чисел — по одному на ряд черт; "
                    + "сейчас их " + m.Count + ".");
            // A run is cut to its last 6 digits so that int.Parse cannot overflow on a long
            // input; they keep its parity, which is all that matters after this point.
            var counts = m.Cast<Match>()
                .Select(x => int.Parse(x.Value.Length > 6 ? x.Value.Substring(x.Value.Length - 6) : x.Value)).ToArray();

            // 1. четыре матери и четыре дочери
            var mother = new int[4][];
            // Mother k takes counts k·4 … k·4+3 as her rows: an odd count gives 1 and an even one
            // (including 0) gives 2.
            for (var k = 0; k < 4; k++)
                mother[k] = Enumerable.Range(0, 4)
                    .Select(j => counts[k * 4 + j] % 2 == 1 ? 1 : 2).ToArray();

            // Daughter d is read across the mothers: her row k is row d of mother k, so the four
            // daughters are the mothers' grid transposed.
            var daughter = new int[4][];
            // The loop variable d shadows nothing here, but it differs from the d used as a step
            // in Near further down.
            for (var d = 0; d < 4; d++)
                daughter[d] = Enumerable.Range(0, 4).Select(k => mother[k][d]).ToArray();

            // 2. четыре племянницы и свидетели
            var niece = new[]
            {
                Add(mother[0], mother[1]), Add(mother[2], mother[3]),
                Add(daughter[0], daughter[1]), Add(daughter[2], daughter[3]),
            };
            // The right witness comes from the first two nieces (from the mothers) and the left
            // from the last two (from the daughters).
            var rightW = Add(niece[0], niece[1]);
            var leftW = Add(niece[2], niece[3]);
            // The judge is the sum of both witnesses. The reconciler adds the first mother to the
            // judge, and the report labels it that way.
            var judgeR = Add(rightW, leftW);
            var recR = Add(judgeR, mother[0]);

            // Only these four figures are turned into indices here. The full row arrays are kept
            // for the Shield and the step-by-step text.
            var judge = Fig(judgeR);
            var rightF = Fig(rightW);
            var leftF = Fig(leftW);
            var rec = Fig(recR);

            // 3. дома: матери, дочери и племянницы по местам
            var house = new int[13];
            // Records which mother, daughter or niece fills each house, for the text report and
            // the table. Index 0 is left unused, as in house.
            var roleOf = new string[13];
            // Mother i goes to house firsts[i], her daughter to seconds[i] and the niece to
            // thirds[i]. So the first mother sits in X, the second in I, the third in IV and the
            // fourth in VII, and each following house of the same quarter gets the daughter and
            // then the niece.
            var firsts = new[] { 10, 1, 4, 7 };
            var seconds = new[] { 11, 2, 5, 8 };
            var thirds = new[] { 12, 3, 6, 9 };
            for (var i = 0; i < 4; i++)
            {
                house[firsts[i]] = Fig(mother[i]);
                roleOf[firsts[i]] = (i + 1) + "-я мать";
                house[seconds[i]] = Fig(daughter[i]);
                roleOf[seconds[i]] = (i + 1) + "-я дочь";
                house[thirds[i]] = Fig(niece[i]);
                roleOf[thirds[i]] = (i + 1) + "-я племянница";
            }

            // 4. Часть Фортуны: сумма точек всех двенадцати домов делится на двенадцать,
            //    остаток — дом Части Фортуны; если делится без остатка, то XII.
            var sum = 0;
            // Each house gives 4‥8 dots, so the sum lies in 48‥96.
            for (var h = 1; h <= Rubeus; h++) sum += Dots(house[h]);
            // A sum of 70 gives remainder 10, so the Part of Fortune is in house X. A sum of 72
            // gives remainder 0, which is mapped to XII so the result always stays in 1‥12.
            var fortune = sum % Rubeus == 0 ? Rubeus : sum % Rubeus;

            var qf = house[1];             // фигура I дома — спрашивающий
            // When the question concerns house I, qh is 1 and sf is the same figure as qf.
            var sf = house[qh];            // фигура H дома — предмет вопроса

            // 5. совершение: занятие, соединение, мутация, перевод
            var q = qf == Rubeus || qf == Cauda;       // красный или хвост дракона: «те не судят»
            var passF = new List<int>();        // все дома, где есть фигура спрашивающего
            var passH = new List<int>();        // все дома, где есть фигура предмета вопроса
            var judged = new List<int>();
            // Starts from house II so that the querent's own house is not counted as a passage.
            for (var h = 2; h <= 12; h++) if (house[h] == qf) passF.Add(h);
            for (var h = 1; h <= 12; h++) if (h != qh && house[h] == sf) passH.Add(h);
            for (var h = 1; h <= 12; h++) if (house[h] == judge) judged.Add(h);

            // The perfection checks run in a fixed order: occupation, conjunction, mutation,
            // translation. Only the first that succeeds sets comput, the word shown in the tile
            // and summary, and computS, the paragraph key used to fetch the book text.
            string comput = null, computS = null;
            var work = new StringBuilder();

            // A question about the querent has one significator, so none of the four perfection
            // tests is run and comput stays null.
            if (qh == 1)
            {
                work.AppendLine("Вопрос о самом спрашивающем: сигнификатор один — "
                    + "фигура I дома; судят по ней, её прохождениям и судье.");
            }
            else
            {
                // Occupation means the querent's figure stands in the house of the question as
                // well.
                var convert = qf == sf;
                work.AppendLine("Занятие: " + (convert
                    ? "ДА — " + Ru[qf] + " стоит и в I, и в " + WestBookKit.Roman[qh] + " доме"
                    : "нет — в " + WestBookKit.Roman[qh] + " доме не " + Ru[qf]));
                if (convert) { comput = "занятие"; computS = "Занятие."; }

                // adjF are the two houses beside the house of the question. adjH are the two
                // beside house I (XII and II).
                var adjF = new[] { Near(qh, -1), Near(qh, +1) };
                var adjH = new[] { Rubeus, 2 };
                var contact = adjF.Where(h => h != 1 && house[h] == qf).ToList();
                // Likewise the house of the question itself is skipped when it is XII or II, so
                // only a passage of the quesited figure counts.
                var contactS = adjH.Where(h => h != qh && house[h] == sf).ToList();
                var conjunct = contact.Count > 0 || contactS.Count > 0;
                work.AppendLine("Соединение: " + (conjunct
                    ? "ДА — " + (contact.Count > 0
                        ? Ru[qf] + " в " + string.Join(" и ", contact.Select(h => WestBookKit.Roman[h])) + " доме рядом с " + WestBookKit.Roman[qh] : "")
                        + (contact.Count > 0 && contactS.Count > 0 ? "; " : "")
                        + (contactS.Count > 0
                        ? Ru[sf] + " в " + string.Join(" и ", contactS.Select(h => WestBookKit.Roman[h])) + " доме рядом с I" : "")
                    : "нет — " + Ru[qf] + " не стоит ни в " + WestBookKit.Roman[adjF[0]] + ", ни в "
                        + WestBookKit.Roman[adjF[1]] + " доме, " + Ru[sf] + " — ни в XII, ни во II"));
                if (conjunct && comput == null) { comput = "соединение"; computS = "Соединение."; }

                var mut = new List<string>();
                for (var h = 1; h <= 12; h++)
                    for (var d = -1; d <= 1; d += 2)
                    {
                        var g = Near(h, d);
                        // The qf != sf test means that two identical significators, already
                        // handled as occupation, never count as mutation.
                        if (h != 1 && h != qh && g != 1 && g != qh && house[h] == qf && house[g] == sf && qf != sf)
                            mut.Add(WestBookKit.Roman[h] + "–" + WestBookKit.Roman[g]);
                    }
                work.AppendLine("Мутация: " + (mut.Count > 0
                    ? "ДА — " + Ru[qf] + " и " + Ru[sf] + " рядом в домах " + string.Join(", ", mut)
                    : "нет — " + Ru[qf] + " и " + Ru[sf] + " нигде не стоят в соседних домах"));
                // Mutation is only recorded if neither occupation nor conjunction came first.
                if (mut.Count > 0 && comput == null) { comput = "мутация"; computS = "Мутация."; }

                // Figures beside house I (XII and II), leaving out the house of the question if it
                // is one of them.
                var throughF = new[] { Rubeus, 2 }.Where(h => h != qh).Select(h => house[h]).ToList();
                // фигуры рядом с I и рядом с домом вопроса: общая третья фигура переводит
                var neighF = new[] { Near(qh, -1), Near(qh, 1) }.Where(h => h != 1).Select(h => house[h]).ToList();
                var common = throughF.Intersect(neighF).Where(f => f != qf && f != sf).Distinct().ToList();
                work.AppendLine("Перевод: " + (common.Count > 0
                    ? "ДА — " + string.Join(", ", common.Select(f => Ru[f])) + " стоит и рядом с I, и рядом с " + WestBookKit.Roman[qh]
                    : "нет — рядом с I: " + string.Join(", ", throughF.Select(f => Ru[f]).Distinct())
                        + "; рядом с " + WestBookKit.Roman[qh] + ": " + string.Join(", ", neighF.Select(f => Ru[f]).Distinct())
                        + "; общей третьей фигуры нет"));
                if (common.Count > 0 && comput == null) { comput = "перевод"; computS = "Перевод."; }
            }

            // 6. отчёт
            var b = Book;
            // The Reading is filled in display order: tiles, chart, calculation text, headed
            // cards, then the visuals.
            var r = new Reading();
            // The perfection tile has three outcomes. If the first-house figure is one of the two
            // that are not judged, it shows that rule. Otherwise it shows the perfection found or
            // "нет", or a dash when the question concerns house I.
            r.Tiles(
                new Tile("Судья", Ru[judge], Latin[judge] + ", " + NatureWord(judge)),
                new Tile("Совершение", q ? "не судят"
                    : qh != 1 ? (comput ?? "нет") : "—", q ? "в I доме " + Ru[qf] : (qh == 1) ? "вопрос о себе" : comput != null ? "дело совершится" : "дело не совершится"),
                new Tile("Спрашивающий", Ru[qf], "I дом"),
                new Tile("Предмет", Ru[sf], WestBookKit.Roman[qh] + " дом"),
                new Tile("Часть Фортуны", WestBookKit.Roman[fortune] + " дом", Ru[house[fortune]]));

            // The chart is passed as a callback, so the drawing is built only when the portrait is
            // requested. It captures the computed arrays and indices.
            r.Portrait("Карта домов", () =>
                Chart(house, qh, fortune, question, rightF, leftF, judge, rec));

            var sb = new StringBuilder();
            if (question.Length > 0) sb.AppendLine("Вопрос: «" + question + "» → " + WestBookKit.Roman[qh] + " дом");
            else sb.AppendLine("Вопрос не записан; дом вопроса — " + WestBookKit.Roman[qh]);
            sb.AppendLine();

            for (var k = 0; k < 4; k++)
            {
                // The numbers are the parsed values, so a long run shows only the last six digits
                // kept at parse time.
                var row = counts.Skip(k * 4).Take(4).ToArray();
                sb.AppendLine((k + 1) + "-я мать: " + string.Join(" ", row.Select(x => x.ToString().PadLeft(2)))
                    + " → " + string.Join(" ", row.Select(x => x % 2 == 1 ? "нечет" : "чёт"))
                    + " → " + Spaced(mother[k]) + " " + Full(Fig(mother[k])));
            }
            // Each daughter line names which row of the mothers it was taken from.
            var rowsN = new[] { "первые ряды", "вторые ряды", "третьи ряды", "четвёртые ряды" };
            for (var k = 0; k < 4; k++)
                sb.AppendLine((k + 1) + "-я дочь = " + rowsN[k] + " матерей "
                    + Spaced(daughter[k]) + " " + Full(Fig(daughter[k])));

            // Only feeds the text: column i holds the two figures whose sum is niece i, the same
            // pairs used when the nieces were built.
            var niecePairs = new[] {
                new[] { mother[0], mother[2], daughter[0], daughter[2] },
                new[] { mother[1], mother[3], daughter[1], daughter[3] } };
            for (var i = 0; i < 4; i++)
            {
                var a = niecePairs[0][i]; var c = niecePairs[1][i];
                sb.AppendLine((i + 1) + "-я племянница = " + Pat(a) + " + " + Pat(c)
                    + " = " + Spaced(niece[i]) + " " + Full(Fig(niece[i])));
            }

            sb.AppendLine("Правый свидетель = " + Pat(niece[0]) + " + " + Pat(niece[1])
                + " = " + Spaced(rightW) + " " + Full(rightF));
            sb.AppendLine("Левый свидетель = " + Pat(niece[2]) + " + " + Pat(niece[3])
                + " = " + Spaced(leftW) + " " + Full(leftF));
            // An odd dot count for the judge is printed as a calculation error. The text only
            // warns and does not stop the report.
            var dj = Dots(judge);
            sb.AppendLine("Судья = " + Pat(rightW) + " + " + Pat(leftW) + " = " + Spaced(judgeR)
                + " " + Full(judge) + " — " + dj + " точек, " + (dj % 2 == 0
                    ? "чётная: расчёт верен" : "НЕЧЁТНАЯ: ошибка, пересчитать от матерей"));
            sb.AppendLine("Примиритель = " + Pat(judgeR) + " + " + Pat(mother[0])
                + " = " + Spaced(recR) + " " + Full(rec) + " (судья + 1-я мать)");
            sb.AppendLine();

            sb.AppendLine("Дома по Агриппе:");
            // Lists houses I–VI in the left column and VII–XII opposite them, padded to fixed
            // widths so the two columns line up in monospaced text.
            for (var h = 1; h <= 6; h++)
                sb.AppendLine("  " + WestBookKit.Roman[h].PadRight(4) + (Latin[house[h]] + " (" + roleOf[h] + ")").PadRight(34)
                    + WestBookKit.Roman[h + 6].PadRight(5) + Latin[house[h + 6]] + " (" + roleOf[h + 6] + ")");
            sb.AppendLine();
            // Dot counts are listed in the order mothers, daughters, nieces, matching how the
            // houses were filled.
            sb.AppendLine("Точки: " + string.Join("  ", new[] { 10, 1, 4, 7, 11, 2, 5, 8, 12, 3, 6, 9 }
                .Select(h => WestBookKit.Roman[h] + " " + Dots(house[h]))));
            // Shows the integer division behind the Part of Fortune, so a remainder of 0 and the
            // resulting XII appear side by side.
            sb.AppendLine("Сумма " + sum + "; " + sum + " : 12 = " + (sum / 12) + ", остаток " + (sum % 12)
                + " → Часть Фортуны в " + WestBookKit.Roman[fortune] + " доме (" + Latin[house[fortune]] + ")");
            sb.AppendLine();

            sb.AppendLine("Первый дом: " + Full(qf)
                + (q ? " — КРАСНЫЙ ИЛИ ХВОСТ: фигуру не судят" : " — фигуру можно судить"));
            sb.AppendLine("Сигнификаторы: спрашивающий — " + Full(qf)
                + ", предмет — " + Full(sf) + " в " + WestBookKit.Roman[qh] + " доме");
            sb.AppendLine("Прохождения — " + Ru[qf] + ": "
                + (passF.Count > 0 ? string.Join(", ", passF.Select(h => WestBookKit.Roman[h])) : "нет"));
            if (qh != 1)
                sb.AppendLine("Прохождения — " + Ru[sf] + ": "
                    + (passH.Count > 0 ? string.Join(", ", passH.Select(h => WestBookKit.Roman[h])) : "нет"));
            // The perfection lines written earlier go here, after the list of passages.
            sb.Append(work);
            if (qh != 1)
            {
                sb.AppendLine("Аспекты к " + WestBookKit.Roman[qh] + " дому:");
                foreach (var h in new[] { 1 }.Concat(passF))
                    sb.AppendLine("  " + Ru[qf] + " в " + WestBookKit.Roman[h] + " → " + AspectName(h, qh));
            }
            sb.AppendLine("Судья в домах: " + (judged.Count > 0
                ? string.Join(", ", judged.Select(h => WestBookKit.Roman[h])) : "не повторяется"));
            // The closing line repeats the tile's outcome and the judge's nature in one sentence.
            sb.Append("Итог: " + (qh == 1 ? "вопрос о себе"
                : comput != null ? "совершение (" + comput + ")" : "совершения нет")
                + ", судья " + NatureWord(judge));

            // The full step-by-step text is handed over as the calculation section.
            r.Calc("Расчёт", sb.ToString());

            // ═══ отчёт ═══
            if (q)
            {
                // Shown only when the first house holds Rubeus or Cauda, before everything else.
                r.Head("Фигуру не судят", "в первом доме " + Ru[qf]);
                r.Card("Правило первого дома", b.Section("Правило первого дома"), Tone.Rose);
            }

            r.Head("Свидетели и судья", "правый — прошлое и спрашивающий, левый — будущее и предмет");
            // Book keys may start with a number such as "12. ", which is stripped before
            // comparing. The entry must read exactly "right + left → judge" in Latin, so swapped
            // witnesses do not match.
            var wEntry = b.In("Свидетели и судья: сто").FirstOrDefault(e =>
                Regex.Replace(e.Key, @"^\d+\.\s*", "") == Latin[rightF] + " + " + Latin[leftF]
                + " → " + Latin[judge]);
            r.Card(wEntry, Tone.Gold, "Правый " + Ru[rightF] + ", левый " + Ru[leftF]
                + " → судья " + Ru[judge]);

            // Tries the more specific entries first. Identical witnesses come first. Then both
            // orderings of the pair are tried. The entry for opposite witnesses is used only when
            // nothing matched and the judge is Via.
            BookEntry spring = null;
            if (rightF == leftF) spring = WestBookKit.Find(b, "Свидетели", "Два одинаковых свидетеля", true, null);
            if (spring == null) spring = WestBookKit.Find(b, "Свидетели", Ru[rightF] + " справа, " + Ru[leftF] + " слева", true, null)
                ?? WestBookKit.Find(b, "Свидетели", Ru[leftF] + " справа, " + Ru[rightF] + " слева", true, null);
            if (spring == null && judge == 0) spring = WestBookKit.Find(b, "Свидетели", "Противоположные свидетели", true, null);
            r.Card(spring, Tone.Azure, null);

            // Paragraph keys are numbered from 1, so figure index f is looked up as "(f+1).
            // Latin". Body then removes the leading number from the paragraph.
            r.Card("Судья — " + Latin[judge] + ", " + Ru[judge],
                Body(WestBookKit.Para(b, (judge + 1) + ". " + Latin[judge], "Судьёй.", false)), Tone.Gold);
            // The reconciler's row is looked up in the "Судья и примиритель" section by its Latin
            // and Russian names. RowCard shows it with a caption naming both figures.
            var recRow = WestBookKit.Row(b, "Судья и примиритель", Latin[rec] + " " + Ru[rec], false, "Судья " + Latin[judge] + " —", 1);
            WestBookKit.RowCard(r, recRow, 2, Tone.Rose, "Примиритель " + Ru[rec] + " при судье " + Ru[judge]);

            r.Head("Сигнификаторы и совершение",
                "спрашивающий — I дом, предмет — " + WestBookKit.Roman[qh] + " дом");
            // The card for the house of the question is looked up by its Roman numeral.
            r.Card(WestBookKit.Find(b, "Двенадцать домов", WestBookKit.Roman[qh] + " дом", false, null), Tone.Azure, null);
            r.Card("Спрашивающий — " + Full(qf), Body(WestBookKit.Para(b, (qf + 1) + ". " + Latin[qf], "Общее значение.", false)), Tone.Gold);
            // When both significators are the same figure, a second general-meaning card would
            // only repeat the first, so it is skipped.
            if (sf != qf)
                r.Card("Предмет — " + Full(sf), Body(WestBookKit.Para(b, (sf + 1) + ". " + Latin[sf], "Общее значение.", false)), Tone.Azure);

            if (qh != 1)
            {
                // Without a perfection the paragraph starting "Если ни одного" is fetched instead
                // of a named kind.
                var aScale = WestBookKit.Para(b, "Совершение", computS ?? "Если ни одного", false);
                r.Card(comput != null ? "Совершение: " + comput : "Совершения нет", aScale,
                    comput != null ? Tone.Gold : Tone.Rose);
                var asp = new List<string>();
                foreach (var h in passF)
                {
                    // Passages with no matching aspect row (including distance 1, the same house)
                    // add nothing.
                    var hit2 = AspectRow(b, h, qh);
                    if (hit2 != null) asp.Add(Ru[qf] + " в " + WestBookKit.Roman[h] + " — " + hit2[1] + ": " + hit2[2]);
                }
                if (asp.Count > 0)
                    r.Card("Аспекты прохождений к " + WestBookKit.Roman[qh] + " дому", string.Join("\n", asp), Tone.Azure);
            }
            // The repeated-judge card is added once, listing all the houses together.
            if (judged.Count > 0)
                r.Card("Судья повторён: " + string.Join(", ", judged.Select(h => WestBookKit.Roman[h])) + " дом",
                    b.Section("Судья в доме"), Tone.Gold);

            r.Head("Фигуры в двенадцати домах", "толкование фигуры на её месте карты");
            foreach (var h in new[] { 1, qh }.Concat(Enumerable.Range(1, Rubeus)).Distinct())
            {
                var f = house[h];
                // Looks in the figure's own section for the entry named by the house numeral.
                var hit = WestBookKit.Find(b, (f + 1) + ". " + Latin[f], WestBookKit.Roman[h], false, null);
                var tag = WestBookKit.Roman[h] + " дом — " + Full(f) + (h == 1 ? " · спрашивающий" : h == qh ? " · предмет вопроса" : "");
                // The significators' houses are gold, and any other unfavourable figure is rose.
                r.Card(hit, h == 1 || h == qh ? Tone.Gold : (Nature[f] < 0 ? Tone.Rose : Tone.Azure), tag);
            }

            r.Head("Соседние дома", "две фигуры рядом окрашивают дела обоих домов");
            for (var h = 1; h <= Rubeus; h++)
            {
                var first = house[h];
                var second = house[Near(h, 1)];
                // Entries are written as "A и B —". Both orders are tried because the book lists
                // each pair only once.
                var two = b.In("Фигуры в соседних домах").FirstOrDefault(x =>
                    { var k2 = Regex.Replace(x.Key, @"^\d+\.\s*", ""); return k2.StartsWith(Latin[first] + " и " + Latin[second] + " —") || k2.StartsWith(Latin[second] + " и " + Latin[first] + " —"); });
                // The caption also gives the figure formed by adding the two neighbours.
                r.Card(two, Tone.Azure, WestBookKit.Roman[h] + "–" + WestBookKit.Roman[Near(h, 1)] + ": " + Ru[first] + " и " + Ru[second]
                    + " — в сумме " + Ru[Fig(Add(RowsOf(first), RowsOf(second)))]);
            }

            r.Head("Часть Фортуны", "дом — где лежит удача дела, фигура — каково богатство");
            // Two Fortune cards: one for the house where it falls, one for the figure standing
            // there.
            r.Card(WestBookKit.Find(b, "Часть Фортуны", "Фортуна в " + WestBookKit.Roman[fortune] + " доме", false, null), Tone.Gold,
                "⊗ в " + WestBookKit.Roman[fortune] + " доме");
            r.Card(WestBookKit.Find(b, "Часть Фортуны", Latin[house[fortune]] + " — " + Ru[house[fortune]], false, null), Tone.Gold,
                "⊗ под фигурой " + Full(house[fortune]));

            // Shield and the house table are also callbacks and are built only when shown.
            r.Visual("Щит", () => Shield(mother, daughter, niece, rightW, leftW, judgeR, recR));
            // One row per house: numeral, figure, origin, dot count and aspect to the house of the
            // question.
            var rows = new List<string[]>();
            for (var h = 1; h <= Rubeus; h++)
                rows.Add(new[] { WestBookKit.Roman[h], Latin[house[h]] + " · " + Ru[house[h]], roleOf[h], Dots(house[h]).ToString(),
                    h == qh ? "дом вопроса" : AspectName(h, qh) });
            r.Visual("Двенадцать домов", () => Vis.Table(
                new[] { "Дом", "Фигура", "Откуда", "Точек", "К дому вопроса" }, rows));
            return r;
        }

        /// <summary>
        /// Returns null for a null paragraph. Otherwise it drops a short numbered prefix ending in
        /// ". " within the first 20 characters, e.g. "5. Fortuna Major …", and leaves longer
        /// leading sentences untouched.
        /// </summary>
        static string Body(string para)
        {
            if (para == null) return null;
            var bullet = para.IndexOf(". ", StringComparison.Ordinal);
            return bullet > 0 && bullet < 20 ? para.Substring(bullet + 2) : para;
        }

        /// <summary>
        /// The distance from the house of the question to house h, counted inclusively, names the
        /// aspect.
        /// </summary>
        static string AspectName(int h, int q)
        {
            // For q = 10 and h = 1: (1 − 10 + 12) % 12 = 3, plus 1 gives d = 4, a square. A value
            // of 1 means the same house, and 2, 6, 8 and 12 fall through to "не видит".
            var d = ((h - q + Rubeus) % Rubeus + Rubeus) % Rubeus + 1;
            if (d == 1) return "тот же дом";
            if (d == 3 || d == 11) return "⚹ секстиль";
            if (d == 5 || d == 9) return "△ тригон";
            if (d == 4 || d == 10) return "□ квадрат";
            if (d == 7) return "☍ оппозиция";
            return "не видит";
        }

        /// <summary>
        /// Returns the cells of the first non-header row in the house-aspect table whose first cell
        /// contains the number d. Rows with fewer than three cells are skipped, because the caller
        /// reads cells 1 and 2.
        /// </summary>
        static List<string> AspectRow(Book b, int h, int q)
        {
            var d = ((h - q + Rubeus) % Rubeus + Rubeus) % Rubeus + 1;
            if (d == 1) return null;
            foreach (var c in WestBookKit.Rows(b, "Аспекты домов", false))
            {
                if (c.Count < 3 || c[0].Header) continue;
                // Matches any number in the first cell, so one row can cover several distances
                // such as "3 и 11".
                if (Regex.Matches(c[0].Text, @"\d+").Cast<Match>().Any(m => int.Parse(m.Value) == d))
                    return c.Select(x => x.Text).ToList();
            }
            return null;
        }

        // ── карта ───────────────────────────────────────────────────────────

        static void DrawFigure(Canvas cv, double cx, double cy, int f, double step, double r, Color col)
        {
            // Rows are drawn top to bottom, centred on (cx, cy) and spaced by step.
            var rows = RowsOf(f);
            for (var i = 0; i < 4; i++)
            {
                // With i from 0 to 3, the offsets are −1.5, −0.5, 0.5 and 1.5 steps, which centres
                // the four rows vertically.
                var y = cy + (i - 1.5) * step;
                // An odd row is one centred dot and an even row is two dots 0.55·step to each
                // side.
                if (rows[i] == 1) WestBookKit.Dot(cv, cx, y, r, col);
                else
                {
                    WestBookKit.Dot(cv, cx - step * 0.55, y, r, col);
                    WestBookKit.Dot(cv, cx + step * 0.55, y, r, col);
                }
            }
        }

        /// <summary>
        /// Draws the square house chart on a 640-pixel canvas. Each house is a triangle from
        /// HousePoly with its figure near the centroid, and the witnesses, judge and question sit
        /// in the inner square.
        /// </summary>
        static FrameworkElement Chart(int[] house, int qh, int fortune, string question,
            int rightF, int leftF, int judge, int rec)
        {
            const double S = 640;
            var cv = Schemes.New(S, S);
            WestBookKit.Halo(cv, S / 2, S / 2, 330, Azure);
            // поле 640×640 с отступом 16, координаты в долях стороны
            Func<double, double, Point> L = (x, y) => new Point(16 + x * 608, 16 + y * 608);
            var firstF = house[1];
            var interF = house[qh];
            for (int h = 1; h <= 12; h++)
            {
                var p = HousePoly[h];
                // h % 3 == 1 is true only for 1, 4, 7 and 10.
                var four = h % 3 == 1;                 // угловые дома
                var lit = h == 1 || h == qh;
                var poly = WestBookKit.Poly(cv, new[] { L(p[0], p[1]), L(p[2], p[3]), L(p[4], p[5]) },
                    four ? Gold : Azure, four ? (byte)36 : (byte)16,
                    lit ? Gold : Color.FromRgb(201, 178, 139),
                    lit ? (byte)224 : (byte)112, lit ? 2 : 1);
                // The glow marks the house of the question only when it differs from house I.
                if (h == qh && qh != 1)
                    poly.Effect = new System.Windows.Media.Effects.DropShadowEffect
                        { BlurRadius = 14, ShadowDepth = 0, Color = Gold, Opacity = 0.7 };
            }
            // внешний и внутренний квадраты
            WestBookKit.Poly(cv, new[] { L(0, 0), L(1, 0), L(1, 1), L(0, 1) },
                Gold, 0, Gold, 192, 1.6);
            // The inner square is drawn after the triangles, so its dark fill covers their inner
            // edges.
            WestBookKit.Poly(cv, new[] { L(.25, .25), L(.75, .25), L(.75, .75), L(.25, .75) },
                Color.FromRgb(11, 14, 42), 112, Gold, 160, 1.2);

            // фигуры, их подписи и номера домов
            for (int h = 1; h <= 12; h++)
            {
                var p = HousePoly[h];
                // The centroid of the triangle's three corners, in fractions of the side.
                var cx = (p[0] + p[2] + p[4]) / 3;
                var cy = (p[1] + p[3] + p[5]) / 3;
                // Small vertical nudges per house, with none for IX and XI. They are applied
                // before L converts fractions to pixels.
                var sgn = h == 9 || h == 11 ? 0.0 : h == 10 ? -0.02 : -0.035;
                var q = L(cx, cy + sgn);
                var f = house[h];
                // A figure is coloured by identity, not position: every house holding the
                // querent's figure is gold, and every house holding the quesited figure is rose.
                var tone = f == firstF ? Gold : f == interF ? Rose : Color.FromArgb(230, Ink.R, Ink.G, Ink.B);
                DrawFigure(cv, q.X, q.Y, f, 14, 4.3, tone);
                WestBookKit.Label(cv, q.X, q.Y + 30, Ru[f], 13, f == firstF ? Gold : f == interF ? Rose : Dim, 86, false);

                // Roman numerals go at the fixed positions in NumAt, near the outer edge.
                var n = L(NumAt[h][0], NumAt[h][1]);
                WestBookKit.Label(cv, n.X, n.Y - 9, WestBookKit.Roman[h], 13.5,
                    h % 3 == 1 ? Gold : Azure, 40, true);
                // The ⊗ mark is placed up and to the right of the Fortune house's figure.
                if (h == fortune)
                {
                    var fmark = new TextBlock { Text = "⊗", FontSize = 22,
                        Foreground = new System.Windows.Media.SolidColorBrush(Gold),
                        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol") };
                    fmark.Effect = new System.Windows.Media.Effects.DropShadowEffect
                        { BlurRadius = 10, ShadowDepth = 0, Color = Gold, Opacity = 0.8 };
                    Canvas.SetLeft(fmark, q.X + 20); Canvas.SetTop(fmark, q.Y - 34);
                    cv.Children.Add(fmark);
                }
            }

            // вопрос, свидетели и судья — в центре
            var qtop = L(0.5, 0.265);
            // The question text sits at the top of the inner square, and the witnesses and judge
            // below it.
            WestBookKit.Label(cv, qtop.X, qtop.Y, "ВОПРОС · " + WestBookKit.Roman[qh] + " ДОМ", 12, Azure, 280, true);
            WestBookKit.Label(cv, qtop.X, qtop.Y + 20, string.IsNullOrEmpty(question) ? "—" : "«" + question + "»", 15, Ink, 280, false);
            var lw = L(0.36, 0.47);
            var rw = L(0.64, 0.47);
            var jt = L(0.5, 0.585);
            DrawFigure(cv, lw.X, lw.Y, leftF, 13, 4.0, Azure);
            DrawFigure(cv, rw.X, rw.Y, rightF, 13, 4.0, Azure);
            WestBookKit.Label(cv, lw.X, lw.Y - 48, "левый свидетель", 11, Dim, 110, false);
            WestBookKit.Label(cv, rw.X, rw.Y - 48, "правый свидетель", 11, Dim, 110, false);
            WestBookKit.Label(cv, lw.X, lw.Y + 28, Ru[leftF], 13, Azure, 110, false);
            WestBookKit.Label(cv, rw.X, rw.Y + 28, Ru[rightF], 13, Azure, 110, false);
            // The judge sits on a gold disk so it stands out from the witnesses.
            Schemes.Disk(cv, jt.X, jt.Y, 36, Gold, true);
            DrawFigure(cv, jt.X, jt.Y, judge, 13, 4.2, Gold);
            WestBookKit.Label(cv, jt.X, jt.Y + 40, "судья: " + Ru[judge], 15, Gold, 220, true);
            WestBookKit.Label(cv, jt.X, jt.Y + 62, "примиритель: " + Ru[rec], 12, Dim, 240, false);
            return cv;
        }

        /// <summary>Щит: матери и дочери сверху, под ними племянницы, свидетели, судья и примиритель.</summary>
        static FrameworkElement Shield(int[][] mother, int[][] daughter, int[][] niece,
            int[] rw, int[] lw, int[] judge, int[] rec)
        {
            // Builds the shield outline: a flat top, straight sides down to y = 300, and two
            // Bézier curves meeting at a point at (320, 552).
            var cv = Schemes.New(640, 580);
            var shield = new PathFigure { StartPoint = new Point(4, 4), IsClosed = true };
            shield.Segments.Add(new LineSegment(new Point(636, 4), true));
            shield.Segments.Add(new LineSegment(new Point(636, 300), true));
            shield.Segments.Add(new BezierSegment(new Point(610, 430), new Point(410, 520), new Point(320, 552), true));
            shield.Segments.Add(new BezierSegment(new Point(230, 520), new Point(30, 430), new Point(4, 300), true));
            var g = new PathGeometry();
            g.Figures.Add(shield);
            cv.Children.Add(new System.Windows.Shapes.Path { Data = g,
                Fill = WestBookKit.Brush(20, Azure), Stroke = WestBookKit.Brush(160, Gold), StrokeThickness = 1.4 });

            // Mothers and daughters are laid out right to left, so the first mother is in the
            // right-most column. tail holds each column's house, and it must follow the same order
            // as tailN and rowLab.
            int[] tail = { 8, 5, 2, 11, 7, 4, 1, 10 };
            string[] rowLab = { "4-я дочь", "3-я дочь", "2-я дочь", "1-я дочь", "4-я мать", "3-я мать", "2-я мать", "1-я мать" };
            int[][] tailN = { daughter[3], daughter[2], daughter[1], daughter[0], mother[3], mother[2], mother[1], mother[0] };
            // Eight 78-pixel columns from x = 8. Each cell is centred in its column, and mothers
            // are gold while daughters are azure.
            for (var i = 0; i < 8; i++)
                Cell(cv, 8 + 78 * i + 39, 14, tailN[i], rowLab[i], "→ " + WestBookKit.Roman[tail[i]],
                    i >= 4 ? Gold : Azure);
            // Each niece is centred on the border between the two columns she sums, so she sits
            // under her two parents.
            int[][] barb = { niece[3], niece[2], niece[1], niece[0] };
            int[] barbH = { 9, 6, 3, 12 };
            for (var i = 0; i < 4; i++)
                Cell(cv, 8 + 78 * (2 * i + 1), 152, barb[i], (4 - i) + "-я племянница", "→ " + WestBookKit.Roman[barbH[i]], Azure);

            // The left witness sits under the daughters' half and the right witness under the
            // mothers' half, with the judge centred below.
            Cell(cv, 164, 290, lw, "левый свидетель", null, Rose);
            Cell(cv, 476, 290, rw, "правый свидетель", null, Rose);
            Cell(cv, 320, 410, judge, "судья", null, Gold);
            Cell(cv, 598, 440, rec, "примиритель", null, Dim);
            return cv;
        }

        /// <summary>
        /// Draws one 72 × 128 box centred on cx: title, figure, Latin name and, if given, the house
        /// label.
        /// </summary>
        static void Cell(Canvas cv, double cx, double top, int[] rows, string title, string house, Color tone)
        {
            var f = Fig(rows);
            // The border uses the tone at half opacity.
            Schemes.Box(cv, cx - 36, top, 72, 128, tone, Color.FromArgb(128, tone.R, tone.G, tone.B), false);
            WestBookKit.Label(cv, cx, top + 4, title, 9.5, Dim, 70, false);
            DrawFigure(cv, cx, top + 50, f, 11, 3.3, tone);
            WestBookKit.Label(cv, cx, top + 74, Latin[f], 10, tone, 70, true);
            if (house != null) WestBookKit.Label(cv, cx, top + 108, house, 10, Dim, 70, false);
        }
    }
}
