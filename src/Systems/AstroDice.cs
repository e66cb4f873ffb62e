/*
 * Turns dice throws into a divination reading. Each throw has three faces: a planet (what), a sign
 * (how) and a house (where). Compute reads the chosen layout, parses one to three throws from the
 * profile text, or sends the yearly layout to YearReading. It then fills a Reading with tiles, a
 * trace text, book cards, a table and a lazily drawn wheel (Board, which draws its dice with Die).
 * All the lookup tables are indexed by planet position in PGlyph. Sign values are zero-based
 * indexes into the Zodiac arrays. House values stay one-based, 1–12.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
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
    /// Stateless system: every member is static except YearReading, so one instance can serve any
    /// number of Compute calls.
    /// </summary>
    public sealed class AstroDice : NumSystem
    {
        /// <summary>
        /// Compute picks a branch by this array's index (0 two throws, 1 one, 2 three, 3 year), so
        /// reordering entries changes which branch each label runs.
        /// </summary>
        private static readonly string[] Layouts =
        {
            "Два броска: что даст и чем кончится",
            "Один бросок на вопрос",
            "Три броска: прошлое, настоящее, будущее",
            "Бросок на год"
        };

        private static readonly Field LayoutField = Field.Choice("dice.layout", "Расклад", Layouts, Layouts[0], null);

        /// <summary>
        /// Roll is passed as the generator for this throw field; its "planet sign house" output is
        /// the same three-token shape that ParseCast accepts.
        /// </summary>
        private static readonly Field T1 = Field.Throw("dice.t1", "Первый бросок", "♅ ♒ 9", Roll,
            "планета, знак, дом: глифами или номерами граней 1–12 (☉ 1 … ☋ 12)", "Бросить");

        private static readonly Field T2 = Field.Throw("dice.t2", "Второй бросок", "♄ ♑ 2", Roll,
            "для двух и трёх бросков", "Бросить");

        private static readonly Field T3 = Field.Throw("dice.t3", "Третий бросок", "♃ ♐ 9", Roll,
            "для трёх бросков — будущее", "Бросить");

        /// <summary>
        /// RollYear emits twelve sign glyphs, a semicolon, then planet and house. Tokens splits on
        /// ';' as well as spaces, so a generated value always yields the 14 tokens YearReading
        /// requires.
        /// </summary>
        private static readonly Field Year = Field.Throw("dice.year", "Бросок на год", "♑ ♒ ♓ ♈ ♉ ♊ ♋ ♌ ♍ ♎ ♏ ♐ ; ♃ 10", RollYear,
            "двенадцать знаков — домам с 1-го по 12-й, затем планета и дом правителя года", "Бросить");

        /// <summary>
        /// Planet order here defines the planet index used by every parallel table below (PName,
        /// PNature, PYes, PNameStart and the dignity tables). Indexes 10 and 11 are the lunar
        /// nodes.
        /// </summary>
        private static readonly string[] PGlyph = { "☉", "☽", "☿", "♀", "♂", "♃", "♄", "♅", "♆", "♇", "☊", "☋" };

        private static readonly string[] PName =
        {
            "Солнце", "Луна", "Меркурий", "Венера", "Марс", "Юпитер", "Сатурн", "Уран", "Нептун", "Плутон",
            "Северный узел", "Южный узел"
        };

        private static readonly string[] PNature =
        {
            "благое", "переменчивая", "переменчивая", "благая", "злая", "благая", "злая", "переменчивая",
            "переменчивая", "переменчивая", "благой", "злой"
        };

        /// <summary>
        /// Yes/no weight per planet: +1 is read as benefic (answer "да"), -1 as malefic ("нет"),
        /// and 0 as variable, where the sign's element decides.
        /// </summary>
        private static readonly int[] PYes = { 1, 0, 0, 1, -1, 1, -1, 0, 0, 0, 1, -1 };

        /// <summary>
        /// Lowercase name prefixes for ParsePlanet. The first prefix in index order that matches
        /// the token wins.
        /// </summary>
        private static readonly string[] PNameStart =
            { "солн", "лун", "мерк", "вен", "мар", "юп", "сат", "уран", "непт", "плут", "сев", "юж" };

        /// <summary>
        /// Sign indexes (zero-based, Zodiac order) where each planet is in domicile. The nodes have
        /// empty rows, so they can never be in domicile or detriment, and Sealed is never true for
        /// them.
        /// </summary>
        private static readonly int[][] Domicile =
        {
            new[] { 4 }, new[] { 3 }, new[] { 2, 5 }, new[] { 1, 6 }, new[] { 0, 7 }, new[] { 8, 11 },
            new[] { 9, 10 }, new[] { 10 }, new[] { 11 }, new[] { 7 }, new int[0], new int[0]
        };

        private static readonly int[][] Exalt =
        {
            new[] { 0 }, new[] { 1 }, new[] { 5 }, new[] { 11 }, new[] { 9 }, new[] { 3 },
            new[] { 6 }, new[] { 7 }, new[] { 3 }, new[] { 0 }, new[] { 2 }, new[] { 8 }
        };

        private static readonly int[][] Detriment =
        {
            new[] { 10 }, new[] { 9 }, new[] { 8, 11 }, new[] { 7, 0 }, new[] { 6, 1 }, new[] { 2, 5 },
            new[] { 3, 4 }, new[] { 4 }, new[] { 5 }, new[] { 1 }, new int[0], new int[0]
        };

        private static readonly int[][] Fall =
        {
            new[] { 6 }, new[] { 7 }, new[] { 11 }, new[] { 5 }, new[] { 3 }, new[] { 9 },
            new[] { 0 }, new[] { 1 }, new[] { 9 }, new[] { 6 }, new[] { 8 }, new[] { 2 }
        };

        /// <summary>
        /// Unlike the sign tables, these are one-based house numbers, compared directly against
        /// Cast.House. Example: Saturn (index 6) owns houses 10 and 11.
        /// </summary>
        private static readonly int[][] OwnHouse =
        {
            new[] { 5 }, new[] { 4 }, new[] { 3, 6 }, new[] { 2, 7 }, new[] { 1, 8 }, new[] { 9, 12 },
            new[] { 10, 11 }, new[] { 11 }, new[] { 12 }, new[] { 8 }, new[] { 3 }, new[] { 9 }
        };

        /// <summary>
        /// Indexed by Zodiac.Element, so the code assumes that method returns 0–3 in this fire,
        /// earth, air, water order.
        /// </summary>
        private static readonly string[] ElementWord = { "огонь", "земля", "воздух", "вода" };

        public override int BookNo => 5;

        public override string Name => "Астрологические кости";

        public override string Icon => "\uE8B1";

        public override Field[] Fields => new[] { Field.Question, LayoutField, T1, T2, T3, Year };

        /// <summary>
        /// rnd.Next(12) yields 0–11, which works directly as a glyph index; the house adds 1 to
        /// give 1–12.
        /// </summary>
        private static string Roll(Random rnd)
        {
            return PGlyph[rnd.Next(12)] + " " + Zodiac.Glyphs[rnd.Next(12)] + " " + (rnd.Next(12) + 1);
        }

        private static string RollYear(Random rnd)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 12; i++)
                sb.Append(Zodiac.Glyphs[rnd.Next(12)]).Append(' ');
            return sb.Append("; ").Append(PGlyph[rnd.Next(12)]).Append(' ').Append(rnd.Next(12) + 1).ToString();
        }

        /// <summary>
        /// Splits on runs of whitespace, commas, semicolons, pipes or slashes after
        /// WestBookKit.Plain, and drops empty pieces. Null input becomes an empty array.
        /// </summary>
        private static string[] Tokens(string s)
        {
            return Regex.Split(WestBookKit.Plain(s ?? ""), "[\\s,;|/]+").Where(t => t.Length > 0).ToArray();
        }

        /// <summary>
        /// Accepts a planet glyph, a face number 1–12 (converted to a zero-based index), or any
        /// token starting with a PNameStart prefix. Returns -1 when nothing matches.
        /// </summary>
        private static int ParsePlanet(string t)
        {
            int glyph = Array.IndexOf(PGlyph, t);
            if (glyph >= 0) return glyph;
            if (int.TryParse(t, out int n) && n >= 1 && n <= 12) return n - 1;
            string lower = t.ToLowerInvariant();
            for (int i = 0; i < 12; i++)
                if (lower.StartsWith(PNameStart[i]))
                    return i;
            return -1;
        }

        /// <summary>
        /// Name matching compares the token's first three letters against the start of each
        /// lowercased Zodiac name, so tokens shorter than three characters only match as a glyph or
        /// number.
        /// </summary>
        private static int ParseSign(string t)
        {
            int glyph = Array.IndexOf(Zodiac.Glyphs, t);
            if (glyph >= 0) return glyph;
            if (int.TryParse(t, out int n) && n >= 1 && n <= 12) return n - 1;
            string lower = t.ToLowerInvariant();
            for (int i = 0; i < 12; i++)
                if (lower.Length >= 3 && Zodiac.Names[i].ToLowerInvariant().StartsWith(lower.Substring(0, 3)))
                    return i;
            return -1;
        }

        /// <summary>
        /// Takes the first run of digits anywhere in the token, so "9-й" or "д9" both give 9.
        /// Unlike planet and sign, the result stays one-based; -1 means missing or out of range.
        /// </summary>
        private static int ParseHouse(string t)
        {
            if (!int.TryParse(Regex.Match(t, "\\d+").Value, out int h) || h < 1 || h > 12) return -1;
            return h;
        }

        /// <summary>
        /// Requires exactly three tokens in planet, sign, house order. It throws NeedInput naming
        /// the field and the bad token, so the user sees which face failed to parse.
        /// </summary>
        private static Cast ParseCast(Field f, string title, Profile p)
        {
            string[] tokens = Tokens(p.Text(f.Key));
            if (tokens.Length == 0)
                throw new NeedInput("Заполните поле «" + f.Label + "» или нажмите «Бросить».");
            if (tokens.Length != 3)
                throw new NeedInput("В поле «" + f.Label + "» нужны три грани: планета, знак, дом — например «♅ ♒ 9» или «8 11 9».");

            var cast = new Cast
            {
                Planet = ParsePlanet(tokens[0]),
                Sign = ParseSign(tokens[1]),
                House = ParseHouse(tokens[2]),
                Title = title
            };
            if (cast.Planet < 0)
                throw new NeedInput("Не узнаю планету «" + tokens[0] + "» в поле «" + f.Label + "». Пишите глиф (☉ ☽ ☿ ♀ ♂ ♃ ♄ ♅ ♆ ♇ ☊ ☋) или номер грани 1–12.");
            if (cast.Sign < 0)
                throw new NeedInput("Не узнаю знак «" + tokens[1] + "» в поле «" + f.Label + "». Пишите глиф (♈ … ♓), номер 1–12 или имя знака.");
            if (cast.House < 0)
                throw new NeedInput("Дом в поле «" + f.Label + "» — число от 1 до 12.");
            return cast;
        }

        /// <summary>
        /// Classifies by h % 3. For example 1, 4, 7, 10 give 1 (angular); 2, 5, 8, 11 give 2
        /// (succedent); 3, 6, 9, 12 give 0 (cadent).
        /// </summary>
        private static string HouseKind(int h)
        {
            if (h % 3 == 1) return "угловой";
            if (h % 3 == 2) return "последующий";
            return "падающий";
        }

        private static string HouseTerm(int h)
        {
            if (h % 3 == 1) return "скоро и полностью";
            if (h % 3 == 2) return "не скоро, через труд";
            return "не выйдет или выйдет иначе";
        }

        /// <summary>
        /// A planet can collect more than one label for the same sign. Callers join them with "и"
        /// and test membership by these exact strings, so renaming one breaks Answer and CastCards.
        /// </summary>
        private static List<string> Dignities(int pl, int sign)
        {
            var list = new List<string>();
            if (Domicile[pl].Contains(sign)) list.Add("обитель");
            if (Exalt[pl].Contains(sign)) list.Add("экзальтация");
            if (Detriment[pl].Contains(sign)) list.Add("изгнание");
            if (Fall[pl].Contains(sign)) list.Add("падение");
            return list;
        }

        /// <summary>
        /// Picks the "во" preposition form for sign index 4 only; every other index gets "в".
        /// </summary>
        private static string InS(int s)
        {
            return (s == 4 ? "во " : "в ") + Zodiac.In[s];
        }

        /// <summary>
        /// Same idea for houses: only house 2 reads "во 2-м доме".
        /// </summary>
        private static string In(int h)
        {
            return (h == 2 ? "во " : "в ") + h + "-м доме";
        }

        public override Reading Compute(Profile p)
        {
            string layoutText = p.Text(LayoutField.Key);
            // An unrecognised or empty layout text gives IndexOf -1, which Math.Max turns into
            // layout 0, the two-throw reading.
            int layout = Math.Max(0, Array.IndexOf(Layouts, layoutText));
            string question = p.Text(Field.Question.Key);
            Book book = Book;
            var reading = new Reading();

            // The yearly layout uses its own 14-face field and returns early, so T1–T3 are not
            // parsed or required in that case.
            if (layout == 3)
                return YearReading(p, book, reading, question);

            var casts = new List<Cast>();
            // Only the fields belonging to the layout are parsed, so a malformed T3 does not block
            // a one- or two-throw reading.
            if (layout == 0)
            {
                casts.Add(ParseCast(T1, "Бросок первый — «что даст»", p));
                casts.Add(ParseCast(T2, "Бросок второй — «чем кончится»", p));
            }
            else if (layout == 1)
            {
                casts.Add(ParseCast(T1, "Бросок на вопрос", p));
            }
            else
            {
                casts.Add(ParseCast(T1, "Прошлое — откуда дело выросло", p));
                casts.Add(ParseCast(T2, "Настоящее — что действует сейчас", p));
                casts.Add(ParseCast(T3, "Будущее — куда придёт", p));
            }

            var tiles = new List<Tile>();
            var answers = new string[casts.Count];
            for (int i = 0; i < casts.Count; i++)
            {
                Cast c = casts[i];
                // Passing null makes Answer return only the short verdict for the tile; the full
                // trace is produced by the second call further down.
                answers[i] = Answer(c, null);
                tiles.Add(new Tile(casts.Count == 1 ? "Бросок" : (i + 1) + "-й бросок",
                    PGlyph[c.Planet] + " " + Zodiac.Glyphs[c.Sign] + " " + c.House, answers[i]));
            }
            reading.Tiles(tiles.ToArray());
            // Board runs only when the portrait is rendered. It gets null year signs and -1 ruler
            // values, so only the cast markers are drawn.
            reading.Portrait("Кости и круг домов", () => Board(casts, null, -1, -1));

            var calc = new StringBuilder();
            if (question.Length > 0)
                calc.AppendLine("Вопрос: «" + question + "»");
            calc.AppendLine("Расклад: " + Layouts[layout]);
            for (int i = 0; i < casts.Count; i++)
            {
                calc.AppendLine();
                Answer(casts[i], calc);
            }
            // Compare reads casts[0] and casts[2], so it is only reached for layout 2, the one
            // that parses three throws.
            if (layout == 2)
                calc.AppendLine("\n" + Compare(casts));
            reading.Calc("Расчёт", calc.ToString());

            // Tail strips the book paragraph's leading number before it becomes the card text.
            if (layout == 1)
                reading.Card("Расклад: один бросок", Tail(WestBookKit.Para(book, "Расклады", "1.", false)), Tone.Azure);
            if (layout == 2)
            {
                reading.Card("Расклад: прошлое, настоящее, будущее", Tail(WestBookKit.Para(book, "Расклады", "2.", false)), Tone.Azure);
                reading.Note(Compare(casts));
            }

            // Cards are added throw by throw, so each throw's heading is followed by its own group
            // of cards.
            foreach (Cast c in casts)
                CastCards(book, reading, c);

            reading.Visual("Грани бросков", () => Vis.Table(
                new[] { "Бросок", "Что", "Как", "Где", "Достоинство", "Да / нет" },
                casts.Select((c, i) => new[]
                {
                    (i + 1).ToString(),
                    PGlyph[c.Planet] + " " + PName[c.Planet],
                    Zodiac.Glyphs[c.Sign] + " " + Zodiac.Names[c.Sign],
                    c.House + "-й, " + HouseKind(c.House),
                    DignityText(c),
                    answers[i]
                }).ToList()));

            return reading;
        }

        private static string DignityText(Cast c)
        {
            List<string> dignities = Dignities(c.Planet, c.Sign);
            if (dignities.Count != 0)
                return string.Join(" и ", dignities);
            return "нейтрально";
        }

        /// <summary>
        /// Builds the verdict from the planet's PYes weight. A variable planet defers to the
        /// element of its sign: fire or air give "да", earth gives "да, но медленно", water gives
        /// "нет или уклончиво". A benefic in detriment or fall is downgraded, and a malefic in
        /// domicile or exaltation is softened. Because benefic and malefic exclude each other, at
        /// most one correction applies. When calc is not null, every step is also written as a
        /// trace. The returned text is the verdict plus the house kind.
        /// </summary>
        private static string Answer(Cast c, StringBuilder calc)
        {
            int pl = c.Planet;
            int sign = c.Sign;
            int house = c.House;
            List<string> dignities = Dignities(pl, sign);
            string verdict;
            string planetNote;
            string signNote = null;

            if (PYes[pl] > 0)
            {
                verdict = "да";
                planetNote = PGlyph[pl] + " " + PNature[pl] + " → «да»";
            }
            else if (PYes[pl] < 0)
            {
                verdict = "нет";
                planetNote = PGlyph[pl] + " " + PNature[pl] + " → «нет»";
            }
            else
            {
                planetNote = PGlyph[pl] + " переменчивая → решает знак";
                int element = Zodiac.Element(sign);
                if (element == 0 || element == 2)
                    verdict = "да";
                else if (element == 1)
                    verdict = "да, но медленно";
                else
                    verdict = "нет или уклончиво";
                signNote = Zodiac.Glyphs[sign] + " " + ElementWord[element] + " → «" + verdict + "»";
            }

            bool benefic = PYes[pl] > 0;
            bool malefic = PYes[pl] < 0;
            string correction = null;
            // Example: Venus (index 3) has Detriment {7, 0} and Fall {5}. With sign index 7 it
            // starts as "да" and ends as "да, с изъяном".
            if (benefic && (dignities.Contains("изгнание") || dignities.Contains("падение")))
            {
                correction = "благая, " + string.Join(" и ", dignities) + " → «да, с изъяном»";
                verdict = "да, с изъяном";
            }
            // Example: Saturn (index 6) with sign index 9 has "обитель", so the plain "нет"
            // becomes "нет, но препятствие законное".
            if (malefic && (dignities.Contains("обитель") || dignities.Contains("экзальтация")))
            {
                correction = "злая, " + string.Join(" и ", dignities) + " → «нет, но препятствие законное, терпением преодолимо»";
                verdict = "нет, но препятствие законное";
            }
            string houseNote = house + "-й дом " + HouseKind(house) + " → «" + HouseTerm(house) + "»";

            if (calc != null)
            {
                calc.AppendLine(c.Title);
                calc.AppendLine("  планета: " + PGlyph[pl] + " " + PName[pl] + " (грань " + (pl + 1) + ")");
                calc.AppendLine("  знак:    " + Zodiac.Glyphs[sign] + " " + Zodiac.Names[sign] + " (грань " + (sign + 1) + ")");
                calc.AppendLine("  дом:     " + house + " (" + HouseKind(house) + ")");
                calc.AppendLine("  основная фраза: " + PName[pl] + " " + InS(sign) + " " + In(house));
                calc.AppendLine("  достоинство: " + PName[pl] + " " + InS(sign) + " — " +
                                (dignities.Count == 0 ? "нейтрально, обычный голос" : string.Join(" и ", dignities).ToUpperInvariant()));
                calc.AppendLine("  да/нет: " + planetNote + (signNote != null ? "; " + signNote : "") + ";");
                calc.AppendLine("          " + houseNote + (correction != null ? "; поправка: " + correction : ""));
                if (Sealed(c))
                    calc.AppendLine("  ЗАПЕЧАТАН: планета в своём знаке и своём доме");
            }
            return verdict + " · " + HouseKind(house) + " дом";
        }

        /// <summary>
        /// True only when the house is one of the planet's OwnHouse numbers and the sign is one of
        /// its Domicile signs. Example: Saturn in sign 10 and house 11 is sealed.
        /// </summary>
        private static bool Sealed(Cast c)
        {
            return OwnHouse[c.Planet].Contains(c.House) && Domicile[c.Planet].Contains(c.Sign);
        }

        /// <summary>
        /// Contrasts the past throw's planet nature with the future throw's. A malefic-to-benefic
        /// change reads as improving, the reverse as worsening, and any other pair just lists both
        /// natures. An angular future house adds a note that the outcome is near.
        /// </summary>
        private static string Compare(List<Cast> casts)
        {
            int past = PYes[casts[0].Planet];
            int future = PYes[casts[2].Planet];
            string nature = past < 0 && future > 0
                ? "в прошлом злая планета, в будущем благая — дело выправляется"
                : past > 0 && future < 0
                    ? "в прошлом благая планета, в будущем злая — дело портится"
                    : "природа планет прошлого и будущего не спорит: " + PNature[casts[0].Planet] + " → " + PNature[casts[2].Planet];
            string angular = casts[2].House % 3 == 1 ? "; бросок будущего в угловом доме — исход близок и ясен" : "";
            return "Сравнение: " + nature + angular + ".";
        }

        /// <summary>
        /// Removes a leading "N." and the spaces after it, for example "2. Текст" becomes "Текст".
        /// Null passes through unchanged.
        /// </summary>
        private static string Tail(string para)
        {
            if (para != null)
                return Regex.Replace(para, "^\\d+\\.\\s*", "");
            return null;
        }

        /// <summary>
        /// Cards for one throw, in a fixed order: special combination, planet, sign and house
        /// bones, the three pairwise combinations, dignities, then the special cases. Each lookup
        /// key is built from the same glyph and name strings the book entries are searched by.
        /// </summary>
        private static void CastCards(Book b, Reading r, Cast c)
        {
            int pl = c.Planet;
            int sign = c.Sign;
            int house = c.House;
            string combo = PGlyph[pl] + " " + Zodiac.Glyphs[sign] + " " + house;
            r.Head(c.Title, PName[pl] + " " + InS(sign) + " " + In(house) + " — что, как и где");

            // The special-combination key is the whole "planet sign house" string, for example "♅
            // ♒ 9".
            BookEntry special = WestBookKit.Find(b, "Двенадцать особых сочетаний", combo, false, null);
            r.Card(special, Tone.Gold, special != null ? "Особое сочетание: " + WestBookKit.Plain(special.Key) : null);
            r.Card(WestBookKit.Find(b, "Кость планет", PGlyph[pl] + " " + PName[pl], false, null), Tone.Gold, "ЧТО — " + PGlyph[pl] + " " + PName[pl]);
            r.Card(WestBookKit.Find(b, "Кость знаков", Zodiac.Glyphs[sign] + " " + Zodiac.Names[sign], false, null), Tone.Azure, "КАК — " + Zodiac.Glyphs[sign] + " " + Zodiac.Names[sign]);
            r.Card(WestBookKit.Find(b, "Кость домов", house + "-й дом", false, null), Tone.Azure, (string)null);

            BookEntry planetInSign = WestBookKit.Find(b, "Планета в знаке", PGlyph[pl] + " " + Zodiac.Glyphs[sign], false, null);
            r.Card(planetInSign, Tone.Gold, planetInSign != null ? "Планета в знаке: " + WestBookKit.Plain(planetInSign.Key) : null);
            BookEntry planetInHouse = WestBookKit.Find(b, "Планета в доме", PGlyph[pl] + " в " + house + "-м доме", false, null);
            r.Card(planetInHouse, Tone.Gold, planetInHouse != null ? "Планета в доме: " + WestBookKit.Plain(planetInHouse.Key) : null);
            BookEntry signInHouse = WestBookKit.Find(b, "Знак в доме", Zodiac.Glyphs[sign] + " в " + house + "-м доме", false, null);
            r.Card(signInHouse, Tone.Azure, signInHouse != null ? "Знак в доме: " + WestBookKit.Plain(signInHouse.Key) : null);

            List<string> dignities = Dignities(pl, sign);
            // With no dignity one neutral card is shown. Otherwise there is one card per dignity:
            // gold for domicile or exaltation, rose for detriment or fall.
            if (dignities.Count == 0)
                r.Card("Достоинство: нейтральный знак", WestBookKit.Para(b, "Достоинства планет", "Нейтральный знак", false), Tone.Azure);
            foreach (string d in dignities)
            {
                // Maps each dignity label back to its section title inside "Достоинства планет";
                // anything not matched earlier falls through to "Падение".
                string section = d == "обитель" ? "Обитель" : d == "экзальтация" ? "Экзальтация" : d == "изгнание" ? "Изгнание" : "Падение";
                r.Card("Достоинство: " + PName[pl] + " " + InS(sign) + " — " + d,
                    WestBookKit.Para(b, "Достоинства планет", section, false),
                    d == "обитель" || d == "экзальтация" ? Tone.Gold : Tone.Rose);
            }

            if (OwnHouse[pl].Contains(house))
            {
                // Takes the table row keyed by the planet glyph; RowCard is given column index 2
                // from that row.
                List<string> row = WestBookKit.Row(b, "Планета в своём доме", PGlyph[pl], false, null, 0);
                WestBookKit.RowCard(r, row, 2, Tone.Gold, "Планета в своём доме: " + PName[pl] + " " + In(house) + " — ответ усилен на ступень");
            }
            if (Sealed(c))
                r.Card("Ответ запечатан", WestBookKit.Para(b, "Особые случаи", "Если выпала планета в собственном знаке", false), Tone.Gold);
            // The contradiction card needs three conditions at once: a benefic planet, fall in its
            // sign, and a cadent house (house % 3 == 0).
            if (PYes[pl] > 0 && dignities.Contains("падение") && house % 3 == 0)
                r.Card("Грани противоречат друг другу", WestBookKit.Para(b, "Особые случаи", "Если все три грани", false), Tone.Rose);
            // Indexes 10 and 11 are the nodes, so only those throws get the nodes card.
            if (pl >= 10)
                r.Card("Узел Луны", WestBookKit.Para(b, "Особые случаи", "Узлы Луны", false), Tone.Azure);
        }

        /// <summary>
        /// Parses 14 tokens: signs for houses 1–12, then the ruler's planet and house. It counts
        /// the signs by element, then builds tiles, the wheel, a per-house trace and cards for the
        /// ruler and each house.
        /// </summary>
        private Reading YearReading(Profile p, Book b, Reading r, string question)
        {
            string[] tokens = Tokens(p.Text(Year.Key));
            if (tokens.Length == 0)
                throw new NeedInput("Заполните поле «" + Year.Label + "» или нажмите «Бросить».");
            if (tokens.Length != 14)
                throw new NeedInput("Для броска на год нужны двенадцать знаков (по одному на дом), затем планета и дом правителя года — всего 14 граней, сейчас " + tokens.Length + ".");

            // Size 13 with slot 0 unused, so signs[i] is the sign of house i. Board reads
            // yearSigns[j] for j 1–12 on the same basis.
            var signs = new int[13];
            for (int i = 1; i <= 12; i++)
            {
                signs[i] = ParseSign(tokens[i - 1]);
                if (signs[i] < 0)
                    throw new NeedInput("Не узнаю знак «" + tokens[i - 1] + "» для " + i + "-го дома.");
            }
            int pl = ParsePlanet(tokens[12]);
            int house = ParseHouse(tokens[13]);
            if (pl < 0)
                throw new NeedInput("Не узнаю планету правителя года «" + tokens[12] + "».");
            if (house < 0)
                throw new NeedInput("Дом правителя года — число от 1 до 12.");

            // Tallies how many houses got each element. Because exactly twelve signs are parsed,
            // the four counts always sum to 12.
            var elements = new int[4];
            for (int i = 1; i <= 12; i++)
                elements[Zodiac.Element(signs[i])]++;

            r.Tiles(new[]
            {
                new Tile("Правитель года", PGlyph[pl] + " " + PName[pl], "трудится " + In(house)),
                new Tile("Род дома", HouseKind(house), HouseTerm(house)),
                new Tile("Стихии года", elements[0] + " · " + elements[1] + " · " + elements[2] + " · " + elements[3], "огонь · земля · воздух · вода")
            });
            r.Portrait("Карта года", () => Board(new List<Cast>(), signs, pl, house));

            var calc = new StringBuilder();
            if (question.Length > 0)
                calc.AppendLine("Вопрос: «" + question + "»");
            calc.AppendLine("Бросок на год: кость знаков двенадцать раз, по дому на бросок");
            // Indexed by element, in the same order as ElementWord.
            var pace = new[] { "быстро и горячо", "медленно и прочно", "через людей и разговоры", "через чувства и перемены" };
            for (int i = 1; i <= 12; i++)
            {
                int element = Zodiac.Element(signs[i]);
                calc.AppendLine("  " + i.ToString().PadLeft(2) + "-й дом: " + Zodiac.Glyphs[signs[i]] + " " +
                                Zodiac.Names[signs[i]].PadRight(9) + " " + ElementWord[element].PadRight(7) + " — " + pace[element]);
            }
            calc.Append("Правитель года: " + PGlyph[pl] + " " + PName[pl] + ", больше всего трудится " + In(house) + " (" + HouseKind(house) + ")");
            r.Calc("Расчёт", calc.ToString());

            r.Card("Расклад: бросок на год", Tail(WestBookKit.Para(b, "Расклады", "3.", false)), Tone.Azure);
            r.Head("Правитель года", PName[pl] + " " + In(house));
            r.Card(WestBookKit.Find(b, "Кость планет", PGlyph[pl] + " " + PName[pl], false, null), Tone.Gold, "ЧТО — " + PGlyph[pl] + " " + PName[pl]);
            BookEntry planetInHouse = WestBookKit.Find(b, "Планета в доме", PGlyph[pl] + " в " + house + "-м доме", false, null);
            r.Card(planetInHouse, Tone.Gold, planetInHouse != null ? "Планета в доме: " + WestBookKit.Plain(planetInHouse.Key) : null);
            r.Card(WestBookKit.Find(b, "Кость домов", house + "-й дом", false, null), Tone.Azure, (string)null);
            if (OwnHouse[pl].Contains(house))
                WestBookKit.RowCard(r, WestBookKit.Row(b, "Планета в своём доме", PGlyph[pl], false, null, 0), 2, Tone.Gold,
                    "Планета в своём доме: " + PName[pl] + " " + In(house));

            r.Head("Двенадцать домов года", "знак, выпавший дому, — как в этом году пойдут его дела");
            for (int i = 1; i <= 12; i++)
            {
                BookEntry entry = WestBookKit.Find(b, "Знак в доме", Zodiac.Glyphs[signs[i]] + " в " + i + "-м доме", false, null);
                // Even element indexes (fire, air) give gold cards; odd ones (earth, water) give
                // azure. Board uses the same parity for the glyph colour.
                r.Card(entry, Zodiac.Element(signs[i]) % 2 == 0 ? Tone.Gold : Tone.Azure,
                    entry != null ? i + "-й дом: " + WestBookKit.Plain(entry.Key) : null);
            }
            return r;
        }

        private static Color Gold => Schemes.Gold;
        private static Color Azure => Schemes.Azure;
        private static Color Rose => Schemes.Rose;
        private static Color Ink => Schemes.Ink;
        private static Color Dim => Schemes.Dim;

        /// <summary>
        /// The dice rows take the top of the canvas: 150 units per throw, or one row for the year
        /// ruler. The house wheel sits below them. Example: two throws give top 306, height 806 and
        /// wheel centre y 556.
        /// </summary>
        private static FrameworkElement Board(List<Cast> casts, int[] yearSigns, int ruler, int rulerHouse)
        {
            double top = (yearSigns != null ? 1 : casts.Count) * 150 + 6;
            double height = top + 460d + 40d;
            Canvas cv = Schemes.New(640d, height);
            double cx = 320d;
            double cy = top + 230d + 20d;
            WestBookKit.Halo(cv, cx, cy, 290d, Azure);

            if (yearSigns != null)
            {
                WestBookKit.Label(cv, cx, 4d, "Правитель года", 13d, Dim, 300d, false);
                Die(cv, cx - 70d, 74d, PGlyph[ruler], PName[ruler], "ЧТО", Gold, true);
                Die(cv, cx + 70d, 74d, rulerHouse.ToString(), rulerHouse + "-й дом", "ГДЕ", Azure, false);
            }

            for (int i = 0; i < casts.Count; i++)
            {
                Cast c = casts[i];
                double y = 16 + i * 150;
                WestBookKit.Label(cv, cx, y - 6d, c.Title, 12.5, Dim, 420d, false);
                Die(cv, cx - 150d, y + 60d, PGlyph[c.Planet], PName[c.Planet], "ЧТО", Gold, i == 0);
                Die(cv, cx, y + 60d, Zodiac.Glyphs[c.Sign], Zodiac.Names[c.Sign], "КАК", Azure, false);
                Die(cv, cx + 150d, y + 60d, c.House.ToString(), HouseKind(c.House), "ГДЕ", Rose, false);
            }

            // Angle 0 points left of centre (the ascendant), and because y is subtracted, rising
            // angles run counterclockwise below it. House j therefore spans (j-1)*30 to j*30
            // degrees.
            Func<double, double, Point> polar = (deg, rr) =>
            {
                double rad = (180d + deg) * Math.PI / 180d;
                return new Point(cx + rr * Math.Cos(rad), cy - rr * Math.Sin(rad));
            };

            for (int j = 1; j <= 12; j++)
            {
                double from = (j - 1) * 30;
                double to = j * 30;
                // The shading follows HouseKind: angular houses get gold at alpha 48, succedent
                // ones azure at 24, cadent ones dim at 12.
                Color color = j % 3 == 1 ? Gold : j % 3 == 2 ? Azure : Dim;
                byte alpha = j % 3 == 1 ? (byte)48 : j % 3 == 2 ? (byte)24 : (byte)12;
                Wheel.Sector(cv, cx, cy, 70d, 230d, from, to, 0d, Color.FromArgb(alpha, color.R, color.G, color.B));
                Point inner = polar(from, 70d);
                Point outer = polar(from, 230d);
                Schemes.Line(cv, inner.X, inner.Y, outer.X, outer.Y, Color.FromArgb(128, Gold.R, Gold.G, Gold.B), 1d, false);
                // Only cadent houses get short diagonal ticks every 5 degrees near the outer rim.
                if (j % 3 == 0)
                {
                    for (double s = from + 5d; s < to; s += 5d)
                    {
                        Point a = polar(s, 204d);
                        Point b = polar(s + 3d, 222d);
                        Schemes.Line(cv, a.X, a.Y, b.X, b.Y, Color.FromArgb(80, Ink.R, Ink.G, Ink.B), 0.8, false);
                    }
                }
                Point num = polar(from + 15d, 212d);
                WestBookKit.Label(cv, num.X, num.Y - 9d, j.ToString(), 13d, color == Dim ? Dim : color, 30d, true);
                // Year mode adds the sign glyph in each house and a gold disk with the ruler's
                // glyph closer to the centre in the ruler's house.
                if (yearSigns != null)
                {
                    Point glyphPos = polar(from + 15d, 142d);
                    Color tone = Zodiac.Element(yearSigns[j]) % 2 == 0 ? Gold : Azure;
                    Wheel.Glyph(cv, glyphPos, Zodiac.Glyphs[yearSigns[j]], 24d, tone, Zodiac.Names[yearSigns[j]]);
                    if (j == rulerHouse)
                    {
                        Point rulerPos = polar(from + 15d, 96d);
                        Schemes.Disk(cv, rulerPos.X, rulerPos.Y, 17d, Gold, true);
                        Wheel.Glyph(cv, rulerPos, PGlyph[ruler], 19d, Gold, PName[ruler]);
                    }
                }
            }

            Schemes.Ring(cv, cx, cy, 230d, Color.FromArgb(176, Gold.R, Gold.G, Gold.B), 1.4, null);
            Schemes.Ring(cv, cx, cy, 70d, Color.FromArgb(128, Gold.R, Gold.G, Gold.B), 1d, null);
            Point asc = polar(0d, 246d);
            WestBookKit.Label(cv, asc.X - 6d, asc.Y - 9d, "ASC", 11d, Gold, 40d, true);

            // Each throw marker sits at the middle of its house. Every earlier throw in the same
            // house pushes this one 58 units inward: the first at radius 160, a second at 102.
            for (int z = 0; z < casts.Count; z++)
            {
                Cast c = casts[z];
                // Counts only earlier casts in the same house, so markers that share a house step
                // inward instead of overlapping.
                int stacked = casts.Take(z).Count(x => x.House == c.House);
                double angle = (c.House - 1) * 30 + 15;
                Point pos = polar(angle, 160d - stacked * 58);
                Color tone = z == 0 ? Gold : z == 1 ? Azure : Rose;
                Schemes.Disk(cv, pos.X, pos.Y, 27d, tone, z == 0);
                Wheel.Glyph(cv, new Point(pos.X - 9d, pos.Y), PGlyph[c.Planet], 22d, tone, PName[c.Planet]);
                Wheel.Glyph(cv, new Point(pos.X + 11d, pos.Y + 1d), Zodiac.Glyphs[c.Sign], 17d, Ink, Zodiac.Names[c.Sign]);
            }

            WestBookKit.Label(cv, cx, cy - 10d, yearSigns != null ? "год" : "дома", 14d, Dim, 100d, false);
            return cv;
        }

        /// <summary>
        /// Draws a pentagon with radius 46, first vertex straight up, shifted down 4 units. The hot
        /// die gets a stronger fill, a thicker edge and a glow. The glyph is centred in it, the
        /// role label sits to the left and the name below.
        /// </summary>
        private static void Die(Canvas cv, double cx, double cy, string glyph, string name, string role, Color tone, bool hot)
        {
            var points = new List<Point>();
            for (int i = 0; i < 5; i++)
            {
                double rad = (-90 + 72 * i) * Math.PI / 180d;
                points.Add(new Point(cx + 46d * Math.Cos(rad), cy + 4d + 46d * Math.Sin(rad)));
            }
            Polygon poly = WestBookKit.Poly(cv, points, tone, hot ? (byte)52 : (byte)30, tone, 192, hot ? 1.8 : 1.2);
            if (hot)
                poly.Effect = new DropShadowEffect { BlurRadius = 16d, ShadowDepth = 0d, Color = tone, Opacity = 0.7 };

            var text = new TextBlock
            {
                Text = glyph,
                FontSize = 34d,
                Foreground = new SolidColorBrush(tone),
                FontFamily = new FontFamily("Segoe UI Symbol")
            };
            // Measuring with unbounded size fills DesiredSize, which the next two lines use to
            // centre the glyph on the die.
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(text, cx - text.DesiredSize.Width / 2d);
            Canvas.SetTop(text, cy + 4d - text.DesiredSize.Height / 2d);
            cv.Children.Add(text);

            WestBookKit.Label(cv, cx - 70d, cy - 12d, role, 11d, Color.FromArgb(176, tone.R, tone.G, tone.B), 40d, true);
            WestBookKit.Label(cv, cx, cy + 50d, name, 12d, Ink, 130d, false);
        }

        /// <summary>
        /// Planet and Sign hold zero-based table indexes; House holds the one-based house number
        /// 1–12.
        /// </summary>
        private sealed class Cast
        {
            public int Planet;
            public int Sign;
            public int House;
            public string Title;
        }
    }
}
