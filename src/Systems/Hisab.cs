/*
 * Computes the Arabic hisab reading for one person or a pair. The letters of the first word of a
 * name and of the mother's name are summed, and the total's remainders by 12, 4 and 9 pick a
 * zodiac sign, an element and one of nine stars. CountName turns a field into a Count holding the
 * per-letter line and the sum, and Make joins two Counts into a Person. Compute then fills a
 * Reading with tiles, a wheel drawn on demand, a step-by-step calculation text and cards looked up
 * in the system's book. A second person is built only when the second name field has text, and the
 * pair is then compared by the element table, the circular sign distance and the star friendship
 * lists.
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
    // Арабский хисаб: сумма букв имени и имени матери; знак, стихия и звезда —
    // остатки от деления этой суммы на 12, 4 и 9.
    public sealed class Hisab : NumSystem
    {
        public override int BookNo => 2;
        public override string Name => "Арабский хисаб";
        public override string Icon => "\uE8D7";
        /// <summary>
        /// The first two fields belong to the main person; the second pair is optional, because
        /// Compute builds the second person only when the second name is non-empty.
        /// </summary>
        public override Field[] Fields => new[] { Field.Name, Field.Mother, Field.Name2, Field.Mother2 };

        // Стихии по остатку: 1 огонь, 2 земля, 3 воздух, 4 вода.
        private static readonly string[] ElementName = { "Огонь", "Земля", "Воздух", "Вода" };
        private static readonly string[] ElementNature =
            { "горячая и сухая", "холодная и сухая", "горячая и влажная", "холодная и влажная" };

        // Звезда по остатку от деления на девять. Хозяин знака с ней может и не совпасть.
        private static readonly Body[] Stars =
            { Body.Sun, Body.Moon, Body.Jupiter, Body.Rahu, Body.Mercury, Body.Venus,
              Body.Ketu, Body.Saturn, Body.Mars };
        private static readonly string[] StarName =
            { "Солнце", "Луна", "Юпитер", "Раху", "Меркурий", "Венера", "Кету", "Сатурн", "Марс" };

        // Соседство стихий (порядок огонь, земля, воздух, вода); таблица симметрична.
        private static readonly string[,] Compat =
        {
            { "равные",   "терпимы", "дружны",   "враждуют" }, // огонь
            { "терпимы",  "равные",  "чужие",    "дружны"   }, // земля
            { "дружны",   "чужие",   "равные",   "терпимы"  }, // воздух
            { "враждуют", "дружны",  "терпимы",  "равные"   }  // вода
        };

        // Расстояние знаков по кругу: от 0 до 6.
        private static readonly string[] DistanceName =
            { "один знак", "соседи", "шестерной взгляд", "квадрат", "тройной взгляд", "шестое-восьмое", "противостояние" };

        // Дружбы и вражды звёзд по номерам остатка.
        private static readonly int[][] StarFriends =   // (1,2) (1,3) (1,9) (2,6) (2,5) (2,3) (5,6) (5,8) (6,8) (8,4)
        {
            new[] { 1, 2 }, new[] { 1, 3 }, new[] { 1, 9 }, new[] { 2, 6 }, new[] { 2, 5 },
            new[] { 2, 3 }, new[] { 5, 6 }, new[] { 5, 8 }, new[] { 6, 8 }, new[] { 8, 4 }
        };
        /// <summary>
        /// Pairs are unordered: StarRelation matches each pair in both directions and searches the
        /// friend list before the foe list.
        /// </summary>
        private static readonly int[][] StarFoes =       // (1,8) (1,6) (1,4) (1,7) (2,8) (2,4) (2,7) (9,8) (9,5) (3,4) (4,7)
        {
            new[] { 1, 8 }, new[] { 1, 6 }, new[] { 1, 4 }, new[] { 1, 7 }, new[] { 2, 8 },
            new[] { 2, 4 }, new[] { 2, 7 }, new[] { 9, 8 }, new[] { 9, 5 }, new[] { 3, 4 },
            new[] { 4, 7 }
        };

        // Сумма первого слова поля: арабские буквы — по абджаду, русские — по своей
        // таблице; латиница сначала переложена в кириллицу по звуку.
        private static Count CountName(string text, string label)
        {
            // Only the first word counts, split on spaces, tabs and commas; a blank field becomes
            // an empty string, which later fails the no-letters check.
            var name = (text.Trim().Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault() ?? "");
            var c = new Count();
            // Greek letters are rejected outright, before any transliteration, with a message
            // naming the field.
            if (name.Any(WestLetters.IsGreek))
                throw new NeedInput("Хисаб считает имя арабскими или русскими буквами. " +
                    "Запишите поле «" + label + "» кириллицей.");
            // A single Arabic letter anywhere puts the whole word on the abjad path; Latin is
            // transliterated only when there is no Arabic, and Note records the result, so
            // otherwise Note stays null.
            bool arabic = name.Any(WestLetters.IsArabic);
            if (!arabic && name.Any(WestLetters.IsLatin))
            {
                name = WestLetters.LatinToCyrillic(name);
                c.Note = "латиница переложена по звуку: " + name;
            }
            c.Table = arabic ? "абджад (таблица 1)" : "русские буквы по абджаду (таблица 2)";
            var calc = new StringBuilder();
            var parts = new List<int>();
            foreach (char raw in name)
            {
                // On the Russian path non-letters get -1 and are skipped, while letters outside
                // the Russian table get 0 and still appear in the line; for example 'Анна' gives а
                // 1, н 50, н 50, а 1, sum 102.
                int v = arabic ? WestLetters.Abjad(raw)
                      : char.IsLetter(raw) ? Russian(raw) : -1;
                if (v < 0) continue;
                parts.Add(v);
                calc.Append(arabic ? raw.ToString() : char.ToLower(raw).ToString())
                    .Append(" = ").Append(v).Append("   ");
            }
            // A word with nothing countable, such as digits only, aborts the whole reading with
            // NeedInput instead of giving a zero sum.
            if (parts.Count == 0)
                throw new NeedInput("В поле «" + label + "» нет букв, которые можно сосчитать.");
            // Russian words are shown upper-cased and Arabic ones as typed; Line keeps the
            // per-letter terms separated by three spaces, with the trailing gap trimmed.
            c.Word = arabic ? name : name.ToUpper();
            c.Line = calc.ToString().TrimEnd();
            c.Sum = parts.Sum();
            return c;
        }

        // Числа русских букв: на одно число может приходиться несколько букв,
        // прочие буквы дают нуль.
        private static int Russian(char c)
        {
            // Matching ignores case through ToLowerInvariant; several letters share a value (в, о
            // and у all give 6), and the values rise unevenly (я 11, ю 16, х 600).
            switch (char.ToLowerInvariant(c))
            {
                case 'а': return 1;
                case 'б': case 'п': return 2;
                case 'г': case 'ж': case 'ч': return 3;
                case 'д': return 4;
                case 'е': case 'э': case 'ё': return 5;
                case 'в': case 'о': case 'у': return 6;
                case 'з': return 7;
                case 'и': case 'й': case 'ы': return 10;
                case 'я': return 11;
                case 'ю': return 16;
                case 'к': return 20;
                case 'л': return 30;
                case 'м': return 40;
                case 'н': return 50;
                case 'с': return 60;
                case 'ф': return 80;
                case 'ц': return 90;
                case 'р': return 200;
                case 'ш': case 'щ': return 300;
                case 'т': return 400;
                case 'х': return 600;
            }
            // Any other character that reaches here, such as ь or ъ, yields 0, which CountName
            // keeps as a zero term.
            return 0;
        }

        // ---- сам счёт ----

        private sealed class Count
        {
            public string Word;
            public string Line;     // каждая буква со своим числом
            /// <summary>
            /// Set only when Latin input was transliterated; AppendPerson prints it only when it is
            /// non-null.
            /// </summary>
            public string Note;
            public string Table;    // название таблицы
            public int Sum;
        }

        /// <summary>
        /// One person's result; Mother stays null when Eve is true, so code must check Eve before
        /// reading Mother.
        /// </summary>
        private sealed class Person
        {
            public Count Name;
            public Count Mother;
            public int Total;
            public int Sign;        // 1–12, остаток от хисаба на двенадцать
            public int Element;     // 1–4, огонь, земля, воздух, вода
            public int Star;        // 1–9
            public int NameElement; // стихия одного имени: остаток от слова на четыре
            public bool Eve;
            /// <summary>
            /// These index the Zodiac tables by Sign - 1, so they are valid only after Make has set
            /// Sign to 1–12.
            /// </summary>
            public string SignName => Zodiac.Names[Sign - 1];
            public string Glyph => Zodiac.Glyphs[Sign - 1];
            public Body Ruler => Zodiac.Ruler[Sign - 1];
        }

        /// <summary>
        /// The name is required through NeedText, while an empty mother field is allowed and
        /// replaced by the fixed value 15.
        /// </summary>
        private static Person Make(Profile p, Field name, Field mother)
        {
            var x = new Person { Name = CountName(p.NeedText(name), name.Label) };
            string m = p.Text(mother.Key);
            if (m.Length == 0) x.Eve = true;   // нет матери — 15, имя Хавва, ха + вав + алиф
            else x.Mother = CountName(m, mother.Label);
            // Worked example: name sum 102 and mother sum 45 give Total 147; 147 mod 12 = 3 gives
            // sign 3, 147 mod 4 = 3 gives air, and 147 mod 9 = 3 gives star 3, Jupiter.
            x.Total = x.Name.Sum + (x.Eve ? 15 : x.Mother.Sum);
            x.Sign    = Mod(x.Total, 12);
            x.Element = Mod(x.Total, 4);
            x.Star    = Mod(x.Total, 9);
            // The name-only element uses the name sum alone, not the total, and feeds the card
            // pairing the sign with the element of the name.
            x.NameElement = Mod(x.Name.Sum, 4);
            return x;
        }

        /// <summary>
        /// Returns the remainder in 1..m instead of 0..m-1 for the non-negative sums used here:
        /// Mod(24, 12) = 12 and Mod(0, 4) = 4, so each result works as a 1-based index.
        /// </summary>
        private static int Mod(int v, int m)
        {
            int r = v % m;
            return r == 0 ? m : r;         // остаток нуля считают за число, на которое делили
        }

        /// <summary>
        /// Both Make calls run before the Reading is created, so a NeedInput from CountName stops
        /// the reading before anything is added; sections then follow in a fixed order: tiles,
        /// wheel, calculation, sign, element and star, combined cards, and the pair sections.
        /// </summary>
        public override Reading Compute(Profile p)
        {
            Book book = Book;
            Person a = Make(p, Field.Name, Field.Mother);
            // The second person exists only if the second name has text; its mother field follows
            // the same rule as the first person's.
            Person b = p.Text(Field.Name2.Key).Length > 0
                ? Make(p, Field.Name2, Field.Mother2) : null;
            var r = new Reading();

            r.Tiles(
                new Tile("Хисаб", a.Total.ToString(), a.Name.Sum + " + " + (a.Eve ? "15 (Хавва)" : a.Mother.Sum.ToString())),
                new Tile("Знак", a.Glyph + " " + a.SignName, "остаток " + a.Sign + " · хозяин " + Planets.Name(a.Ruler)),
                new Tile("Стихия", ElementName[a.Element - 1], ElementNature[a.Element - 1]),
                new Tile("Звезда", Planets.Glyph(Stars[a.Star - 1]) + " " + StarName[a.Star - 1],
                    "остаток " + a.Star));
            if (b != null)
            {
                // плитки второго — в тот же ряд, что и плитки первого
                var tiles = ((TilesBlock)r.Blocks[r.Blocks.Count - 1]).Tiles;
                // The second person's tiles go into the block that r.Tiles just added, so this
                // must stay directly after r.Tiles; the cast expects that last block to be a
                // TilesBlock.
                tiles.AddRange(new Tile[] {
                    new Tile("Второй: хисаб", b.Total.ToString(), b.Name.Word),
                    new Tile("Второй: знак", b.Glyph + " " + b.SignName,
                        ElementName[b.Element - 1] + " · " + StarName[b.Star - 1]),
                    new Tile("Стихии двоих", Compat[a.Element - 1, b.Element - 1],
                        ElementName[a.Element - 1].ToLower() + " и " + ElementName[b.Element - 1].ToLower()),
                    new Tile("Знаки двоих", DistanceName[Distance(a.Sign, b.Sign)],
                        "расстояние " + Distance(a.Sign, b.Sign))
                });
            }
            // The wheel is passed as a delegate, not as a drawn element; DrawWheel runs whenever
            // the Reading invokes it, using the a and b captured here.
            r.Portrait("Колесо хисаба", delegate { return DrawWheel(a, b); });

            // The calculation text repeats the same steps for each person, then adds the pair
            // comparison lines and the Summary verdict.
            var calc = new StringBuilder();
            AppendPerson(calc, a, "");
            if (b != null)
            {
                calc.AppendLine();
                calc.AppendLine("— второй —");
                AppendPerson(calc, b, "");
                int dist = Distance(a.Sign, b.Sign);
                calc.AppendLine();
                calc.AppendLine("Стихии: " + ElementName[a.Element - 1].ToLower() + " и " +
                    ElementName[b.Element - 1].ToLower() + " → " + Compat[a.Element - 1, b.Element - 1].ToUpper());
                calc.AppendLine("Знаки: " + a.SignName + " (" + a.Sign + ") и " + b.SignName + " (" +
                    b.Sign + "), расстояние " + dist + " → " + DistanceName[dist].ToUpper());
                calc.AppendLine("Звёзды: " + StarName[a.Star - 1] + " и " + StarName[b.Star - 1] + " → " +
                    StarRelation(a.Star, b.Star));
                calc.AppendLine("Хозяева знаков: " + Planets.Name(a.Ruler) + " и " + Planets.Name(b.Ruler) +
                    (a.Ruler == b.Ruler ? " — один хозяин на двоих" : ""));
                calc.AppendLine(Summary(a, b));
            }
            r.Calc("Расчёт", calc.ToString().TrimEnd());

            // sg is the key for book lookups of the sign: its number, a dot and a space, then the
            // sign name; it serves both the correspondence table and the six sub-entries.
            string sg = a.Sign + ". " + a.SignName;
            r.Head("Знак: " + a.SignName + " " + a.Glyph,
                "остаток " + a.Sign + " — хозяин " + Planets.Name(a.Ruler) + ", стихия " +
                ElementName[a.Element - 1].ToLower());
            // The correspondence table is shown only when the sign's rows yield at least one pair
            // of cells.
            var corr = Correspondences(book, sg);
            if (corr.Count > 0)
                r.Visual("Соответствия знака " + a.SignName,
                    delegate { return Vis.Table(new[] { "Что", "У знака" }, corr); });
            // One gold card for each fixed sub-heading of the sign entry, in this order.
            foreach (string h3 in new[] { "Нрав", "Судьба и ремесло", "Брак и дети",
                "Богатство", "Здоровье", "Опасности" })
                r.Card(book.Entry(sg, h3), Tone.Gold, a.SignName + " — " + h3.ToLower());

            r.Head("Стихия и звезда", "стихия — вещество человека, звезда — покровитель");
            // The label shows element 4 as '4, or 0' because Mod turned a zero remainder into 4.
            r.Card(book.Entry("Четыре стихии", ElementName[a.Element - 1]), Tone.Azure,
                "Стихия: " + ElementName[a.Element - 1] + " (остаток " +
                (a.Element == 4 ? "4, или 0" : a.Element.ToString()) + ")");
            // Star entries are keyed by the star number as text; the note about doubled strength
            // appears only when the star's body equals the sign's ruler.
            r.Card(book.Entry("Девять звёзд", a.Star.ToString()), Tone.Azure,
                "Звезда: " + StarName[a.Star - 1] + " " + Planets.Glyph(Stars[a.Star - 1]) +
                (Stars[a.Star - 1] == a.Ruler ? " — совпала с хозяином знака, сила удвоена" : ""));

            r.Head("Полный свод", "знак со стихией одного имени и знак со звездой");
            string ne = ElementName[a.NameElement - 1];
            // Here the raw remainder is shown, so NameElement 4 prints as 0; for example, name sum
            // 102 gives 102 : 4 with remainder 2, earth.
            r.Card(a.SignName + " и стихия имени — " + ne.ToLower() + " (" + a.Name.Sum +
                    " : 4, остаток " + (a.NameElement == 4 ? 0 : a.NameElement) + ")",
                Lead(WestLetters.DefOf(book, "Знак и стихия имени", a.SignName, ne + ".")),
                Tone.Rose);
            r.Card(a.SignName + " и звезда " + StarName[a.Star - 1],
                Lead(WestLetters.DefOf(book, "Знак и звезда", a.SignName, StarName[a.Star - 1])),
                Tone.Rose);

            if (b != null)
            {
                int dist = Distance(a.Sign, b.Sign);
                r.Head("Двое: " + a.Name.Word + " и " + b.Name.Word,
                    a.SignName + " и " + b.SignName + " — " + DistanceName[dist] + "; " +
                    ElementName[a.Element - 1].ToLower() + " и " + ElementName[b.Element - 1].ToLower() +
                    " — " + Compat[a.Element - 1, b.Element - 1]);
                r.Card(CompatEntry(book, a.Element, b.Element),
                    Tone.Azure, "Стихии: " + ElementName[a.Element - 1].ToLower() + " и " +
                    ElementName[b.Element - 1].ToLower() + " — " + Compat[a.Element - 1, b.Element - 1]);
                r.Card("Знаки: " + DistanceName[dist] + " (расстояние " + dist + ")",
                    DistanceText(book, dist), Tone.Azure);
                // Both pair lookups sort the two numbers so that a with b and b with a reach the
                // same entry; signs 9 and 3 look up the third name followed by the ninth.
                int s1 = Math.Min(a.Sign, b.Sign), s2 = Math.Max(a.Sign, b.Sign);
                r.Card(book.Entry("Двенадцать знаков двоих",
                    Zodiac.Names[s1 - 1] + " и " + Zodiac.Names[s2 - 1]), Tone.Gold);
                int t1 = Math.Min(a.Star, b.Star), t2 = Math.Max(a.Star, b.Star);
                r.Card(book.Entry("Звёзды двоих", StarName[t1 - 1] + " и " + StarName[t2 - 1]),
                    Tone.Rose, "Звёзды: " + StarName[t1 - 1] + " и " + StarName[t2 - 1]);
                // The second person gets a shorter set of cards: nature and fate of the sign,
                // element and star, with no correspondences or combined cards.
                string sb = b.Sign + ". " + b.SignName;
                r.Head("Второй: " + b.Name.Word + " — " + b.SignName + " " + b.Glyph,
                    "хисаб " + b.Total + ", стихия " + ElementName[b.Element - 1].ToLower() +
                    ", звезда " + StarName[b.Star - 1]);
                r.Card(book.Entry(sb, "Нрав"), Tone.Azure, b.SignName + " — нрав");
                r.Card(book.Entry(sb, "Судьба и ремесло"), Tone.Azure, b.SignName + " — судьба и ремесло");
                r.Card(book.Entry("Четыре стихии", ElementName[b.Element - 1]), Tone.Azure,
                    "Стихия второго: " + ElementName[b.Element - 1]);
                r.Card(book.Entry("Девять звёзд", b.Star.ToString()), Tone.Azure,
                    "Звезда второго: " + StarName[b.Star - 1]);
            }
            return r;
        }

        /// <summary>
        /// Writes one person's calculation: the letter lines and sums for the name and the mother
        /// (or the Eve value), the total, the divisions by 12, 4 and 9 with their results, and the
        /// name-only element.
        /// </summary>
        private static void AppendPerson(StringBuilder calc, Person x, string pad)
        {
            calc.AppendLine(x.Name.Word + (x.Name.Note != null ? "  (" + x.Name.Note + ")" : "") + " — " + x.Name.Table);
            calc.AppendLine("  " + x.Name.Line);
            calc.AppendLine("  = " + x.Name.Sum);
            if (x.Eve) calc.AppendLine("Мать неизвестна → вместо её имени 15 (Хавва: ха 8 + вав 6 + алиф 1)");
            else
            {
                calc.AppendLine(x.Mother.Word + " (мать)" + (x.Mother.Note != null ? "  (" + x.Mother.Note + ")" : "") + " — " + x.Mother.Table);
                calc.AppendLine("  " + x.Mother.Line);
                calc.AppendLine("  = " + x.Mother.Sum);
            }
            calc.AppendLine("Хисаб: " + x.Name.Sum + " + " + (x.Eve ? 15 : x.Mother.Sum) + " = " + x.Total);
            calc.AppendLine(Division(x.Total, 12) + "\n  → " + x.Sign + " " + x.SignName.ToUpper() +
                " " + x.Glyph + ", хозяин " + Planets.Name(x.Ruler) + " " + Planets.Glyph(x.Ruler));
            // сверка стихии по остатку на четыре со стихией знака
            bool agree = (x.Sign - 1) % 4 == x.Element - 1;
            // The check compares the element from Total mod 4 with the sign's place in the fire,
            // earth, air, water cycle: sign 5 gives (5 - 1) % 4 = 0, fire, and a total of 17 gives
            // Mod(17, 4) = 1, fire, so the two agree.
            calc.AppendLine(Division(x.Total, 4) + "\n  → " + x.Element + " " + ElementName[x.Element - 1].ToUpper() +
                (agree ? " — совпадает со стихией знака, счёт верен" :
                         " — НЕ совпадает со стихией знака, ошибка счёта"));
            calc.AppendLine(Division(x.Total, 9) + "\n  → " + x.Star + " " + StarName[x.Star - 1].ToUpper() +
                " " + Planets.Glyph(Stars[x.Star - 1]));
            // This line prints the raw Name.Sum % 4, which can be 0, while NameElement uses Mod
            // and so turns 0 into water.
            calc.AppendLine("Стихия одного имени: " + x.Name.Sum + " mod 4 = " + (x.Name.Sum % 4) + " → " +
                ElementName[x.NameElement - 1].ToLower());
        }

        // Деление с остатком, расписанное по шагам.
        private static string Division(int v, int m)
        {
            // A value below the divisor is its own remainder and is returned without a quotient.
            if (v < m) return v + " меньше " + m + " — сам и есть остаток";
            // Example: Division(147, 12) gives quotient 12 and remainder 147 − 144 = 3; with 144
            // the remainder is 0, and the text adds that zero counts as 12.
            int q = v / m, r = v - q * m;
            return v + " : " + m + " = " + q + ", остаток " + v + " − " + m + " × " + q +
                " = " + v + " − " + (m * q) + " = " + r + (r == 0 ? " (нуль считается за " + m + ")" : "");
        }

        /// <summary>
        /// Shortest way round the twelve-sign circle, 0..6 for inputs 1..12, which matches the
        /// seven DistanceName entries: signs 1 and 11 differ by 10, so the result is 12 - 10 = 2.
        /// </summary>
        private static int Distance(int s1, int s2)
        {
            int d = Math.Abs(s1 - s2); return Math.Min(d, 12 - d);
        }

        /// <summary>
        /// The same remainder means one star; otherwise the pair is looked up in both orders, first
        /// in the friend list and then in the foe list, and a pair found in neither counts as
        /// peaceful.
        /// </summary>
        private static string StarRelation(int a, int b)
        {
            if (a == b) return "одна звезда";
            foreach (var p in StarFriends)
                if ((p[0] == a && p[1] == b) || (p[0] == b && p[1] == a)) return "дружны";
            // Among the foe pairs only 4 and 7 add up to 11, which are Rahu and Ketu in Stars, so
            // only that pair gets the dragon wording.
            foreach (var p in StarFoes)
                if ((p[0] == a && p[1] == b) || (p[0] == b && p[1] == a))
                    return a + b == 11 && (a == 4 || a == 7) ? "противостоят (две половины дракона)" : "враждуют";
            return "мирные соседи (в перечне дружб и вражд не названы)";
        }

        // Итог по двум сравнениям: дружные стихии при добром расстоянии знаков — союз,
        // враждующие при квадрате или противостоянии — война; иначе решают звёзды.
        private static string Summary(Person a, Person b)
        {
            string el = Compat[a.Element - 1, b.Element - 1];
            int dist = Distance(a.Sign, b.Sign);
            // 'Tolerant' elements are neither good nor bad, and distances 0 and 6 are neither good
            // nor bad distances, so such cases fall through to the final star-based verdict unless
            // an earlier rule catches them.
            bool goodEl = el == "равные" || el == "дружны";
            bool badEl = el == "враждуют" || el == "чужие";
            bool goodDist = dist == 2 || dist == 4;   // шестерной и тройной взгляд — добрые
            bool badDist = dist == 3 || dist == 1 || dist == 5;
            // The rules run in order and the first match wins; for example fire and air are
            // 'дружны', and signs 1 and 3 are 2 apart, a good distance, so this rule returns the
            // best union.
            if (el == "дружны" && goodDist)
                return "Итог: дружные стихии при добром расстоянии знаков — союз, лучше которого не бывает.";
            // Distance 6 is not in badDist, so hostile elements in opposition are caught only
            // here; fire and water with signs 1 and 4, distance 3, also end as open war.
            if (el == "враждуют" && (dist == 3 || dist == 6))
                return "Итог: враждующие стихии при квадрате или противостоянии — открытая война.";
            // && binds tighter than ||, so this reads as good elements with a bad distance, or bad
            // elements with a good distance.
            if (goodEl && badDist || badEl && goodDist)
                return "Итог: одно сравнение доброе, другое худое — союз возможен, но потребует труда; решают звёзды: " + StarRelation(a.Star, b.Star) + ".";
            if (badEl && badDist) return "Итог: оба сравнения худые — и стихии, и знаки против союза.";
            if (goodEl && goodDist) return "Итог: оба сравнения добрые.";
            return "Итог: сравнения не решают дела ни в ту, ни в другую сторону; смотрят на звёзды: " +
                StarRelation(a.Star, b.Star) + ".";
        }

        private static BookEntry CompatEntry(Book b, int e1, int e2)
        {
            // пара в таблице «Совместимость двоих» может лежать в любом порядке —
            // искать в обе стороны
            string x = ElementName[e1 - 1], y = ElementName[e2 - 1];
            return b.Entry("Совместимость двоих", x + " и " + y.ToLower())
                ?? b.Entry("Совместимость двоих", y + " и " + x.ToLower());
        }

        /// <summary>
        /// Returns the third cell of the first row whose first cell is the distance number and
        /// whose second cell is its DistanceName; header rows and rows with fewer than three cells
        /// are skipped, and null comes back when nothing matches.
        /// </summary>
        private static string DistanceText(Book b, int d)
        {
            foreach (var row in WestLetters.Rows(b, "Вопрос о двоих"))
                if (row.Count >= 3 && !row[0].Header && row[0].Text == d.ToString() && row[1].Text == DistanceName[d])
                    return row[2].Text;
            return null;
        }

        /// <summary>
        /// Flattens every row of the sign's table into name and value pairs, two cells at a time;
        /// an odd last cell in a row is dropped.
        /// </summary>
        private static List<string[]> Correspondences(Book b, string h3)
        {
            var pairs = new List<string[]>();
            foreach (var row in WestLetters.Rows(b, h3))
                for (int j = 0; j + 1 < row.Count; j += 2)
                    pairs.Add(new[] { row[j].Text, row[j + 1].Text });
            return pairs;
        }

        /// <summary>
        /// Drops a short lead-in: when '. ' occurs at index 1 to 13, everything up to and including
        /// it is cut, so 'Abc. Text' becomes 'Text'; a longer or absent lead-in leaves the text
        /// whole, and null passes through.
        /// </summary>
        private static string Lead(string def)
        {
            if (def == null) return null;
            int i = def.IndexOf(". ", StringComparison.Ordinal);
            return i > 0 && i < 14 ? def.Substring(i + 2) : def;
        }

        // Колесо: знаки, их хозяева, квадрат стихий; знак первого — залитым кругом,
        // знак второго — обводом; в середине числа хисаба.
        private static FrameworkElement DrawWheel(Person a, Person b)
        {
            // Everything is drawn on a 640 by 640 host around the centre (320, 320), with radii
            // shrinking inward: the sign band spans 190–300, the ruler band 150–190, and the
            // element square sits at 96.
            var host = Schemes.New(640, 640);
            WestLetters.Halo(host, 320, 320, 310, Schemes.Azure, 34);

            // One colour per element index 0–3, in ElementName order; used for the sign glyphs and
            // the unmarked element disks.
            var ec = new[]
            {
                Color.FromRgb(242, 140, 107),   // огонь
                Color.FromRgb(201, 178, 107),   // земля
                Color.FromRgb(143, 184, 255),   // воздух
                Color.FromRgb(127, 216, 224)    // вода
            };

            // Sign s takes the 30-degree sector centred on s * 30, so sign 1 spans 15 to 45, and
            // its element index is (s - 1) % 4, the same cycle AppendPerson checks against.
            for (int s = 1; s <= 12; s++)
            {
                double from = s * 30 - 15, to = s * 30 + 15;
                int el = (s - 1) % 4;
                bool light = el == 0 || el == 2;
                bool mine = s == a.Sign;
                bool his = b != null && s == b.Sign;
                // The first person's sign wins over the second's; only unmarked sectors fall back
                // to lighter shading for fire and air and a dark fill for earth and water.
                Color fill = mine ? WestLetters.A(85, Schemes.Gold)
                    : his ? WestLetters.A(80, Schemes.Azure)
                    : light ? WestLetters.A(36, Schemes.Ink)
                    : Color.FromArgb(96, 4, 5, 24);
                WestLetters.Sector(host, 320, 320, 190, 300, from, to, fill, WestLetters.A(112, Schemes.Gold));
                // Number at radius 281, glyph at 228 raised by 4, and name 24 below the glyph, all
                // on the sector's centre angle.
                var np = WestLetters.At(320, 320, 281, s * 30);
                WestLetters.Mid(host, np.X, np.Y, s.ToString(), 21,
                    mine ? Schemes.Gold : his ? Schemes.Azure : WestLetters.A(216, Schemes.Ink), mine || his, null);
                var gp = WestLetters.At(320, 320, 228, s * 30);
                WestLetters.Mid(host, gp.X, gp.Y - 4, Zodiac.Glyphs[s - 1], 25, ec[el], false, "Segoe UI Symbol");
                var tp = new Point(gp.X, gp.Y + 24);
                WestLetters.Mid(host, tp.X, tp.Y, Zodiac.Names[s - 1], 13, WestLetters.A(232, Schemes.Ink), false, null);
            }
            Schemes.Ring(host, 320, 320, 300, WestLetters.A(192, Schemes.Gold), 1.6);
            Schemes.Ring(host, 320, 320, 262, WestLetters.A(144, Schemes.Gold), 1);
            Schemes.Ring(host, 320, 320, 190, WestLetters.A(144, Schemes.Gold), 1);

            // хозяева знаков — во внутреннем кольце
            for (int s = 1; s <= 12; s++)
            {
                // The inner band repeats the same angles and highlight rule and shows each sign's
                // ruler glyph from Zodiac.Ruler.
                double from = s * 30 - 15, to = s * 30 + 15;
                bool mine = s == a.Sign;
                bool his = b != null && s == b.Sign;
                WestLetters.Sector(host, 320, 320, 150, 190, from, to,
                    mine ? WestLetters.A(64, Schemes.Gold)
                    : his ? WestLetters.A(56, Schemes.Azure)
                    : WestLetters.A(16, Schemes.Ink),
                    WestLetters.A(80, Schemes.Gold));
                var rp = WestLetters.At(320, 320, 170, s * 30);
                WestLetters.Mid(host, rp.X, rp.Y, Planets.Glyph(Zodiac.Ruler[s - 1]), 23,
                    mine ? Schemes.Gold : his ? Schemes.Azure : WestLetters.A(192, Schemes.Dim),
                    false, "Segoe UI Symbol");
            }
            Schemes.Ring(host, 320, 320, 150, WestLetters.A(112, Schemes.Azure), 1);

            // знаки первого и второго — в кругах
            var sm = WestLetters.At(320, 320, 228, a.Sign * 30);
            // The first person's sign gets a filled disk at the same raised glyph position, and
            // the glyph is drawn again on top of it.
            sm.Y -= 4;
            Schemes.Disk(host, sm.X, sm.Y, 17, Schemes.Gold, true);
            WestLetters.Mid(host, sm.X, sm.Y, Zodiac.Glyphs[a.Sign - 1], 25, Schemes.Gold, false, "Segoe UI Symbol");
            if (b != null)
            {
                var sb2 = WestLetters.At(320, 320, 228, b.Sign * 30);
                sb2.Y -= 4;
                // When both share a sign, the second outline is skipped and the glyph keeps the
                // first person's gold.
                if (b.Sign != a.Sign) Schemes.Disk(host, sb2.X, sb2.Y, 17, Schemes.Azure, false);
                WestLetters.Mid(host, sb2.X, sb2.Y, Zodiac.Glyphs[b.Sign - 1], 25,
                    b.Sign == a.Sign ? Schemes.Gold : Schemes.Azure, false, "Segoe UI Symbol");
            }

            // квадрат стихий: огонь вверху, земля слева, воздух справа, вода внизу
            double r = 96; Point u = new Point(320, 320 - r), d2 = new Point(320, 320 + r),
                   l = new Point(320 + r, 320), rr = new Point(320 - r, 320);
            // Edges mirror the Compat table: fire–air and earth–water ('дружны') solid gold,
            // fire–earth and air–water ('терпимы') the lighter flagged lines, fire–water
            // ('враждуют') red, and earth–air ('чужие') the dotted cross below; rr is the left
            // point and l the right one.
            Schemes.Line(host, u.X, u.Y, l.X, l.Y, WestLetters.A(192, Schemes.Gold), 1.6);
            Schemes.Line(host, rr.X, rr.Y, d2.X, d2.Y, WestLetters.A(192, Schemes.Gold), 1.6);
            Schemes.Line(host, u.X, u.Y, rr.X, rr.Y, WestLetters.A(160, Schemes.Gold), 1.2, true);
            Schemes.Line(host, l.X, l.Y, d2.X, d2.Y, WestLetters.A(160, Schemes.Gold), 1.2, true);
            Schemes.Line(host, u.X, u.Y, d2.X, d2.Y, WestLetters.A(192, WestLetters.Red), 1.6);
            // Built directly as a Line with a 1, 3 dash pattern, which gives short dots along the
            // earth–air diagonal.
            var cross = new Line { X1 = rr.X, Y1 = rr.Y, X2 = l.X, Y2 = l.Y,
                Stroke = new SolidColorBrush(WestLetters.A(176, Schemes.Gold)), StrokeThickness = 1.4,
                StrokeDashArray = new DoubleCollection { 1, 3 } };
            host.Children.Add(cross);
            // pts follows the ElementName order, so index i is element i + 1 as stored in
            // Person.Element.
            var pts = new[] { u, rr, l, d2 };
            for (int i = 0; i < 4; i++)
            {
                // The first person's element is drawn larger and filled, the second's larger in
                // azure; if both share an element, the first person's look wins.
                bool own = a.Element - 1 == i, bro = b != null && b.Element - 1 == i;
                Color fc = own ? Schemes.Gold : bro ? Schemes.Azure : ec[i];
                Schemes.Disk(host, pts[i].X, pts[i].Y, own || bro ? 30 : 26, fc, own);
                WestLetters.Mid(host, pts[i].X, pts[i].Y, ElementName[i], 13,
                    own || bro ? Schemes.Ink : WestLetters.A(208, Schemes.Ink), own || bro, null);
            }
            // итоги в середине: первый — крупно, второй — ниже и мельче
            WestLetters.Mid(host, 320, 320 - 14, a.Total.ToString(), 24, Schemes.Gold, true, null);
            // The second total is printed only for a pair, below the first and smaller.
            if (b != null) WestLetters.Mid(host, 320, 320 + 16, b.Total.ToString(), 20, Schemes.Azure, true, null);
            return host;
        }
    }
}
