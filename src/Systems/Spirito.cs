/*
 * Answers one of twenty questions from three throws of three dice, taking every part of the answer
 * from the Book's tables. Compute maps the chosen option back to a question number, then parses
 * and sorts each throw and turns it into a number 1–56 with Combo. It chains these numbers: the
 * first throw and the question pick one of 12 Sign-Spheres, the second throw and that sphere pick
 * one of 20 Prophets, and the third throw and that prophet pick one of 56 answers. The answer's
 * position mod 4 gives one of four kinds. Everything is assembled into a Reading of tiles, a
 * diagram drawn by a delegate, a calculation text and book cards.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    public sealed class Spirito : NumSystem
    {
        public override int BookNo => 6;
        public override string Name => "Книга судьбы Спирито";
        public override string Icon => "\uE8B1";

        static readonly string[] Questions =
        {
            "Будет ли долгая жизнь?",
            "Вернётся ли путник?",
            "Будет ли удача в деле?",
            "Любит ли?",
            "Выйдет ли замуж, женится ли?",
            "Выздоровеет ли больной?",
            "Будет ли выигрыш в суде?",
            "Найдётся ли пропажа?",
            "Будет ли богатство?",
            "Будут ли дети?",
            "Верен ли друг?",
            "Удастся ли путь?",
            "Получит ли должность?",
            "Будет ли мир в доме?",
            "Стоит ли переселяться?",
            "Придёт ли ожидаемая весть?",
            "Одолеет ли врага?",
            "Удастся ли учение?",
            "Будет ли наследство?",
            "Чем кончится начатое?",
        };

        /// <summary>
        /// Each option gets an "N. " prefix, and Compute finds the question by exact match against
        /// this array, so the field's text must equal one of these strings; the choice offers
        /// Options[2], the third question.
        /// </summary>
        static readonly string[] Options = Questions.Select((q, i) => (i + 1) + ". " + q).ToArray();
        /// <summary>
        /// Order matters: the kind index 0–3 comes from the answer number, Compute adds a timing
        /// line for index 2 ("Позже"), and index 3 ("Нет") gets rose tones.
        /// </summary>
        static readonly string[] Kinds = { "Да", "Да, при условии", "Позже", "Нет" };
        static readonly Field Q = MakeChoice();

        static Field MakeChoice()
        {
            var c = Field.Choice("spi.q", "Вопрос", Options, Options[2], "если прямо не значится — ближайший по смыслу; не подходит ни один — двадцатый");
            c.Width = 300;
            return c;
        }

        // Три броска по три кости; кости записываются по убыванию, и каждое сочетание даёт номер 1–56.
        // Бросок первый ведёт к одному из Двенадцати Знаков-Сфер, бросок второй — к одному из Двадцати Пророков,
        // бросок третий — к одному из 56 ответов Свода.
        static readonly Field B1 = Field.Throw("spi.b1", "Бросок у Короля", "6-3-1", Roll, "три кости, например 6-3-1", "Бросить кости");
        static readonly Field B2 = Field.Throw("spi.b2", "Бросок у Сферы", "5-5-2", Roll, "три кости", "Бросить кости");
        static readonly Field B3 = Field.Throw("spi.b3", "Бросок у Пророка", "4-4-1", Roll, "три кости", "Бросить кости");

        public override Field[] Fields => new[] { Q, B1, B2, B3 };

        static string Roll(Random rnd)
        {
            // The dice are sorted in descending order and joined with hyphens, the form that
            // ParseDice reads and the hints show.
            var d = new[] { rnd.Next(1, 7), rnd.Next(1, 7), rnd.Next(1, 7) };
            return string.Join("-", d.OrderByDescending(x => x));
        }

        // Sorted dice a≥b≥c: combinations with repetition, numbered from the all-six throw. 666 → 1, 665 → 2, 664 → 3,
        // …, 655 → 7, 654 → 8, …, 111 → 56. The loop counts them in that same order, so the Spirito combination table needs no stored matrix.
        static int Combo(int a, int b, int c)
        {
            // Counts sorted triples x≥y≥z from 666 down to 111; there are C(8,3) = 56 of them.
            // Example: 6-3-1 follows the six 66z, five 65z and four 64z triples, then 633 and 632,
            // so it is 18. The result is 0 only for dice outside 1–6 or dice not in descending
            // order, which ParseDice rules out.
            int n = 0;
            for (int x = 6; x >= 1; x--)
                for (int y = x; y >= 1; y--)
                    for (int z = y; z >= 1; z--)
                    {
                        n++;
                        if (x == a && y == b && z == c) return n;
                    }

            return 0;
        }

        static int[] ParseDice(Profile p, Field f)
        {
            // Only the digit characters count, so "6-3-1", "631" and "6 3 1" read the same, while
            // "10-2-3" has four digits and is rejected. The descending sort makes entry order
            // irrelevant: "1-3-6" becomes 6, 3, 1, as Combo expects.
            var d = p.NeedText(f).Where(char.IsDigit).Select(ch => ch - '0').ToList();
            if (d.Count != 3 || d.Any(x => x < 1 || x > 6))
                throw new NeedInput("В поле «" + f.Label + "» впишите три кости от 1 до 6, например 6-3-1, или нажмите «Бросить кости».");
            return d.OrderByDescending(x => x).ToArray();
        }

        public override Reading Compute(Profile p)
        {
            var b = Book;
            // An unknown choice makes IndexOf return -1, so q becomes 0 and then falls back to
            // question 20, as the field's hint says.
            int q = Array.IndexOf(Options, p.Text(Q.Key)) + 1;
            if (q <= 0) q = 20;

            var d1 = ParseDice(p, B1);
            var d2 = ParseDice(p, B2);
            var d3 = ParseDice(p, B3);

            int c1 = Combo(d1[0], d1[1], d1[2]);
            int c2 = Combo(d2[0], d2[1], d2[2]);
            int c3 = Combo(d3[0], d3[1], d3[2]);

            // Every result is 1-based: sign 1–12, prophet 1–20, answer 1–56. The kind cycles 0–3
            // as the answer runs 1, 2, 3, 4, 5…. Example: question 3 with throws 6-3-1, 5-5-2,
            // 4-4-1 (combinations 18, 25, 40) gives sign 21 mod 12 + 1 = 10, prophet 35 mod 20 + 1
            // = 16, answer 88 mod 56 + 1 = 33, and kind 0 ("Да").
            int sign = (q + c1) % 12 + 1;                     // 12 Sign-Spheres
            int prophet = (sign + c2) % 20 + 1;               // 20 Prophets, counted from the sphere just read
            int answer = (prophet * 3 + c3) % 56 + 1;         // 56 cells
            int kind = (answer - 1) % 4;                      // the four answer-kinds

            // ---- tables ----
            string king = ""; var kingWord = "";

            // Each table loop keeps the last row whose first cell equals the number and skips
            // header rows and rows too short for the wanted columns. If no row matches, the texts
            // stay empty, not null.
            foreach (var r in WestLetters.Rows(b, "Двадцать вопросов и двадцать Королей"))
                if (r.Count >= 4 && !r[0].Header && r[0].Text == q.ToString()) { king = r[2].Text; kingWord = r[3].Text; }
            string sphereTitle = "", sphereWay = "";

            foreach (var r in WestLetters.Rows(b, "Двенадцать Знаков-Сфер"))
                if (r.Count >= 5 && !r[0].Header && r[0].Text == sign.ToString()) { sphereTitle = r[3].Text; sphereWay = r[4].Text; }
            string prophetName = "", prophetWord = "";

            foreach (var r in WestLetters.Rows(b, "Двадцать Пророков"))
                if (r.Count >= 3 && !r[0].Header && r[0].Text == prophet.ToString()) { prophetName = r[1].Text; prophetWord = r[2].Text; }

            // Королевский бросок (три одинаковых) — ответ читается как особенно твёрдый.
            var king3 = new[] { d1[0] == d1[2], d2[0] == d2[2], d3[0] == d3[2] };

            string signName = Zodiac.Names[sign - 1];

            var reading = new Reading();
            reading.Tiles(new[]
            {
                new Tile("Ответ", "№ " + answer + " — " + Kinds[kind], king3.Any(x => x) ? "королевский бросок — ответ особенно твёрд" : "терцина свода"),
                new Tile("Знак-Сфера", Zodiac.Glyphs[sign - 1] + " " + signName, sphereTitle),
                new Tile("Пророк", "№ " + prophet, prophetName + " · " + prophetWord),
                new Tile("Вопрос", "№ " + q, king),
            });
            reading.Portrait("Путь вопроса", () => DrawPath(q, king, d1, d2, d3, c1, c2, c3, sign, prophet, prophetName, answer, kind));

            var calc = new StringBuilder();
            calc.AppendLine($"Вопрос: Q = {q} — «{Questions[q - 1]}»");
            calc.AppendLine($"Король: {king} — {kingWord}");
            calc.AppendLine();
            calc.AppendLine($"Бросок первый (у Короля): {Dice(d1)} → сочетание № {c1} → B = {c1}{(king3[0] ? "  (королевский бросок)" : "")}");
            // These lines repeat the formulas above with the intermediate sum and remainder, and
            // DrawPath's labels do the same, so a change to the formulas must be made in all three
            // places.
            calc.AppendLine($"  Знак = (({q} + {c1}) mod 12) + 1 = ({q + c1} mod 12) + 1 = {(q + c1) % 12} + 1 = {sign}");
            calc.AppendLine($"  Знак-Сфера № {sign} — {Zodiac.Glyphs[sign - 1]} {signName}, планета {Planets.Glyph(Zodiac.Ruler[sign - 1])}, «{sphereTitle}»");
            calc.AppendLine($"Бросок второй (у Сферы): {Dice(d2)} → сочетание № {c2} → B2 = {c2}{(king3[1] ? "  (королевский бросок)" : "")}");
            calc.AppendLine($"  Пророк = (({sign} + {c2}) mod 20) + 1 = ({sign + c2} mod 20) + 1 = {(sign + c2) % 20} + 1 = {prophet}");
            calc.AppendLine($"  Пророк № {prophet} — {prophetName}");
            calc.AppendLine($"Бросок третий (у Пророка): {Dice(d3)} → сочетание № {c3} → B3 = {c3}{(king3[2] ? "  (королевский бросок)" : "")}");
            calc.AppendLine($"  Ответ = (({prophet} × 3 + {c3}) mod 56) + 1 = ({prophet * 3 + c3} mod 56) + 1 = {(prophet * 3 + c3) % 56} + 1 = {answer}");
            calc.AppendLine($"Ответ № {answer} — «{Kinds[kind]}»");
            if (king3.Any(x => x))
                calc.AppendLine("Королевский бросок (три одинаковых) — ответ, к которому он привёл, читается как особенно твёрдый.");
            // The term is picked by the index that Zodiac.Element returns for the sign, so terms
            // must follow the order of Zodiac.Elements.
            if (kind == 2)
            {
                int el = Zodiac.Element(sign - 1);
                var terms = new[] { "дни", "времена года и годы", "недели", "месяцы" };
                calc.AppendLine($"Срок «позже» по Знаку: {signName} — {Zodiac.Elements[el].ToLower()} → {terms[el]}.");
            }

            reading.Calc("Расчёт", calc.ToString().TrimEnd());

            // ---- король ----
            reading.Head("Король вопроса: " + king, "его слово задаёт тон всему гаданию");
            reading.Card(king + " — вопрос № " + q + ": «" + Questions[q - 1] + "»", kingWord, Tone.Gold);

            // ---- ответ ----
            reading.Head("Ответ № " + answer + " — «" + Kinds[kind] + "»", "терцина говорит главное: да, нет, позже или при каком условии");
            reading.Card(b.Entry("Свод пятидесяти шести ответов", answer + ".", null), kind == 3 ? Tone.Rose : Tone.Gold, "Терцина № " + answer + " — " + Kinds[kind]);

            // Пара «номер вопроса — род ответа» из таблицы «Вопрос и род ответа».
            reading.Card("«" + Questions[q - 1] + "» — " + Kinds[kind], QuestionKind(b, q, Kinds[kind]), Tone.Azure);

            // ---- сфера ----
            reading.Head("Знак-Сфера: " + signName + " " + Zodiac.Glyphs[sign - 1], "Сфера говорит, как это совершится: " + sphereWay);
            reading.Card(b.Entry("Двенадцать Знаков-Сфер", sign + ".", null), Tone.Azure);

            // Пара «Сфера — вопрос» из таблицы «Сфера и вопрос».
            reading.Card(b.Entry("Сфера и вопрос", q + ".", "Сфера " + sign), Tone.Azure, "Сфера № " + sign + " (" + signName + ") и вопрос «" + Questions[q - 1] + "»");

            // ---- пророк ----
            reading.Head("Пророк: " + prophetName, "голос, которым сказан ответ: " + prophetWord);
            reading.Card(b.Entry("Двадцать Пророков", prophet + ".", null), Tone.Rose);

            // Пара «Пророк — род ответа» из таблицы «Пророк и род ответа».
            reading.Card(prophetName + " — «" + Kinds[kind] + "» в его устах", ProphetKind(b, prophet, Kinds[kind]), Tone.Rose);
            return reading;
        }

        static string Dice(int[] d) => d[0] + "-" + d[1] + "-" + d[2];

        // Пара «номер вопроса — род ответа» из таблицы книги.
        static string QuestionKind(Book b, int q, string kind)
        {
            // A row of four or more cells starts a question, with its number in cell 0, the kind
            // in cell 2 and the text in cell 3. A two-cell row continues the last numbered row,
            // with the kind in cell 0 and the text in cell 1, because n carries over. A
            // non-numeric number cell sets n to 0, which no question matches. Rows with a header
            // cell and three-cell rows are ignored; the result is null when no pair matches.
            int n = 0;
            foreach (var r in WestLetters.Rows(b, "Вопрос и род ответа"))
            {
                if (r.Any(c => c.Header)) continue;
                if (r.Count >= 4)
                {
                    int.TryParse(r[0].Text, out n);
                    if (n == q && r[2].Text == kind) return r[3].Text;
                }
                else if (r.Count == 2 && n == q && r[0].Text == kind) return r[1].Text;
            }

            return null;
        }

        // Пара «Пророк — род ответа» из таблицы книги.
        static string ProphetKind(Book b, int prophet, string kind)
        {
            // Reads its table with the same row layout as QuestionKind, keyed by prophet number.
            int n = 0;
            foreach (var r in WestLetters.Rows(b, "Пророк и род ответа"))
            {
                if (r.Any(c => c.Header)) continue;
                if (r.Count >= 4)
                {
                    int.TryParse(r[0].Text, out n);
                    if (n == prophet && r[2].Text == kind) return r[3].Text;
                }
                else if (r.Count == 2 && n == prophet && r[0].Text == kind) return r[1].Text;
            }

            return null;
        }

        static FrameworkElement DrawPath(int q, string king, int[] d1, int[] d2, int[] d3, int c1, int c2, int c3, int sign, int prophet, string prophetName, int answer, int kind)
        {
            // Lays out the path from top to bottom on a 620 by 900 canvas centred on x 310: the
            // question box, the first throw, the sphere wheel, the second throw, the row of
            // prophets, the third throw and the answer disk. All y positions are fixed, so moving
            // one part means checking its neighbours.
            const double w = 620, h = 900;
            var cv = Schemes.New(w, h);
            WestLetters.Halo(cv, 310, 330, 300, Schemes.Gold, 28);
            Schemes.Box(cv, 40, 12, 540, 82, Schemes.Gold, WestLetters.A(144, Schemes.Gold));
            WestLetters.Mid(cv, 310, 38, "Вопрос № " + q + " · " + Questions[q - 1], 19, Schemes.Ink, true);
            WestLetters.Mid(cv, 310, 70, king, 18, Schemes.Gold);

            // Бросок первый — Король, разделитель — номер Знака-Сферы
            DiceRow(cv, 310, 112, d1, c1, "(" + q + " + " + c1 + ") mod 12 + 1 = " + sign, Schemes.Gold);

            // Двенадцать Знаков-Сфер
            double r2 = 330, r1 = 150, sw = 92;
            // r2 (330) serves as the wheel's centre y in every call here, and sw (92) and r1 (150)
            // are the radial bounds for sectors, glyphs and numbers. Sphere i takes the 30-degree
            // slice from (i−1)·30 to i·30, and its labels sit at the middle angle.
            for (int i = 1; i <= 12; i++)
            {
                bool on = i == sign;
                WestLetters.Sector(cv, 310, r2, sw, r1, (i - 1) * 30, i * 30, on ? WestLetters.A(102, Schemes.Gold) : WestLetters.A(24, Schemes.Ink), WestLetters.A(112, Schemes.Gold));
                var pt = WestLetters.At(310, r2, (sw + r1) / 2 + 6, (i - 0.5) * 30);
                WestLetters.Mid(cv, pt.X, pt.Y, Zodiac.Glyphs[i - 1], 24, on ? Schemes.Gold : WestLetters.A(200, Schemes.Ink), false, "Segoe UI Symbol");
                var pi = WestLetters.At(310, r2, sw + 11, (i - 0.5) * 30);
                WestLetters.Mid(cv, pi.X, pi.Y, i.ToString(), 11, on ? Schemes.Gold : Schemes.Dim, on);
            }

            Schemes.Ring(cv, 310, r2, r1, WestLetters.A(192, Schemes.Gold), 1.4);
            Schemes.Disk(cv, 310, r2, 70, Schemes.Gold, true);
            WestLetters.Mid(cv, 310, r2 - 18, Zodiac.Glyphs[sign - 1], 40, Schemes.Gold, false, "Segoe UI Symbol");
            WestLetters.Mid(cv, 310, r2 + 22, "Сфера " + sign, 15, Schemes.Ink, true);
            WestLetters.Mid(cv, 310, r2 + 41, Zodiac.Names[sign - 1] + " " + Planets.Glyph(Zodiac.Ruler[sign - 1]), 13, Schemes.Ink);

            // Бросок второй — Сфера, разделитель — номер Пророка
            DiceRow(cv, 310, 500, d2, c2, "(" + sign + " + " + c2 + ") mod 20 + 1 = " + prophet, Schemes.Azure);

            // Двадцать Пророков
            double gy = 598, pr = 27.5, px = 310 - pr * 9.5;
            // px = 310 − 27.5 × 9.5 = 48.75, so the 20 circles spaced 27.5 apart run to 571.25 and
            // sit symmetric about x 310.
            for (int i = 1; i <= 20; i++)
            {
                double x = px + (i - 1) * pr;
                bool on = i == prophet;
                if (on) Schemes.Disk(cv, x, gy, 15, Schemes.Azure, true);
                else Schemes.Ring(cv, x, gy, 11, WestLetters.A(112, Schemes.Azure));
                WestLetters.Mid(cv, x, gy, i.ToString(), on ? 14 : 11, on ? Schemes.Ink : Schemes.Dim, on);
            }

            WestLetters.Mid(cv, 310, gy + 34, "Пророк № " + prophet + " — " + prophetName, 18, Schemes.Azure, true);

            // Бросок третий — Пророк, разделитель — число из Свода
            DiceRow(cv, 310, 662, d3, c3, "(" + prophet + " × 3 + " + c3 + ") mod 56 + 1 = " + answer, Schemes.Rose);

            // Ответ: Свод 56
            var tone = kind == 3 ? Schemes.Rose : kind == 2 ? Schemes.Azure : Schemes.Gold;
            // The disk colour follows the kind: rose for "Нет", azure for "Позже", and gold for
            // both yes kinds.
            Schemes.Disk(cv, 310, 800, 66, tone, true);
            WestLetters.Mid(cv, 310, 786, "№ " + answer, 30, Schemes.Ink, true);
            WestLetters.Mid(cv, 310, 822, Kinds[kind], 19, tone, true);
            return cv;
        }

        static void DiceRow(Canvas cv, double cx, double y, int[] d, int combo, string formula, Color tone)
        {
            // A vertical line at cx separates the dice on the left from the formula on the right.
            // The dice (size 38 plus a gap of 8) start at cx − 200, cx − 154 and cx − 108, and the
            // combination label starts at cx − 56.
            const double s = 38;
            Schemes.Line(cv, cx, y - 14, cx, y + s + 16, WestLetters.A(96, tone), 1.2, true);
            for (int i = 0; i < 3; i++)
                WestLetters.Die(cv, cx - 200 + i * (s + 8), y, s, d[i], tone);
            // Mid is given x 0, and SetLeft then replaces the horizontal position, so these labels
            // start at a fixed left edge.
            Canvas.SetLeft(WestLetters.Mid(cv, 0, y + 10, "№ " + combo, 18, tone, true), cx - 200 + 3 * (s + 8) + 6);
            Canvas.SetLeft(WestLetters.Mid(cv, 0, y + s / 2, formula, 15, Schemes.Ink), cx + 24);
        }
    }
}
