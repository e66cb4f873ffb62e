/*
 * Picks a hyleg (life-giver) from a birth chart and scores the planets ruling its degree to find
 * the alkocoden and its planetary years. Compute places five candidates (Sun, Moon, prenatal
 * syzygy, Lot of Fortune, Ascendant) in sect order and takes the first that stands in an aphetic
 * place. It scores the seven planets by dignities over that degree, and the best scorer that sees
 * the hyleg by sign becomes the alkocoden. The alkocoden's equal house chooses great, mean or
 * small years. The result is assembled into a Reading with tiles, a chart drawing, a calculation
 * text and a years diagram. All of these read the shared static tables, indexed by sign, element
 * or (int)Body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// Хилег и алькокоден — достоинства хранителей жизни, их очки и силы.
    /// </summary>
    public sealed class Hyleg : NumSystem
    {
        public override int BookNo => 19;
        public override string Name => "Хилег и алькокоден";
        public override string Icon => "\uEB51";
        /// <summary>
        /// Only birth data is needed, since Compute works from the birth moment alone.
        /// </summary>
        public override Field[] Fields => Field.Birth;

        /// <summary>
        /// One row per sign, indexed by Zodiac.Sign, giving the five term lords in order; each row
        /// runs parallel to the same row of TermEnd.
        /// </summary>
        private static readonly Body[][] TermLord =
        {
            new[] { Body.Jupiter, Body.Venus, Body.Mercury, Body.Mars, Body.Saturn },
            new[] { Body.Venus, Body.Mercury, Body.Jupiter, Body.Saturn, Body.Mars },
            new[] { Body.Mercury, Body.Jupiter, Body.Venus, Body.Mars, Body.Saturn },
            new[] { Body.Mars, Body.Venus, Body.Mercury, Body.Jupiter, Body.Saturn },
            new[] { Body.Jupiter, Body.Venus, Body.Saturn, Body.Mercury, Body.Mars },
            new[] { Body.Mercury, Body.Venus, Body.Jupiter, Body.Mars, Body.Saturn },
            new[] { Body.Saturn, Body.Mercury, Body.Jupiter, Body.Venus, Body.Mars },
            new[] { Body.Mars, Body.Venus, Body.Mercury, Body.Jupiter, Body.Saturn },
            new[] { Body.Jupiter, Body.Venus, Body.Mercury, Body.Saturn, Body.Mars },
            new[] { Body.Mercury, Body.Jupiter, Body.Venus, Body.Saturn, Body.Mars },
            new[] { Body.Mercury, Body.Venus, Body.Jupiter, Body.Mars, Body.Saturn },
            new[] { Body.Venus, Body.Jupiter, Body.Mercury, Body.Mars, Body.Saturn }
        };

        /// <summary>
        /// Exclusive upper bounds, in degrees within the sign, of the five terms; the last bound is
        /// always 30, so the five terms cover the whole sign.
        /// </summary>
        private static readonly int[][] TermEnd =
        {
            new[] { 6, 12, 20, 25, 30 }, new[] { 8, 14, 22, 27, 30 }, new[] { 6, 12, 17, 24, 30 },
            new[] { 7, 13, 19, 26, 30 }, new[] { 6, 11, 18, 24, 30 }, new[] { 7, 17, 21, 28, 30 },
            new[] { 6, 14, 21, 28, 30 }, new[] { 7, 11, 19, 24, 30 }, new[] { 12, 17, 21, 26, 30 },
            new[] { 7, 14, 22, 26, 30 }, new[] { 7, 13, 20, 25, 30 }, new[] { 12, 16, 19, 28, 30 }
        };

        /// <summary>
        /// Rows are indexed by Zodiac.Element, the same order as ElementGen; column 0 is read for
        /// day births and column 1 for night births.
        /// </summary>
        private static readonly Body[,] Trip =
        {
            { Body.Sun, Body.Jupiter, Body.Saturn }, { Body.Venus, Body.Moon, Body.Mars },
            { Body.Saturn, Body.Mercury, Body.Jupiter }, { Body.Venus, Body.Mars, Body.Moon }
        };
        /// <summary>
        /// Genitive element names, used only to label the triplicity dignity.
        /// </summary>
        private static readonly string[] ElementGen = { "огня", "земли", "воздуха", "воды" };

        /// <summary>Хозяева лиц — по 10° делениям знака.</summary>
        private static readonly Body[] FaceOrder =
        {
            Body.Mars, Body.Sun, Body.Venus, Body.Mercury, Body.Moon, Body.Saturn, Body.Jupiter
        };

        /// <summary>Великие, средние и малые годы планет.</summary>
        private static readonly double[] Great = { 120, 108, 76, 82, 66, 79, 57 };
        /// <summary>
        /// Mean and Small share Great's indexing by (int)Body, the same indexing Gen uses for its
        /// planet names.
        /// </summary>
        private static readonly double[] Mean = { 69.5, 66.5, 48, 45, 40.5, 45.5, 43.5 };
        private static readonly double[] Small = { 19, 25, 20, 8, 15, 12, 30 };

        /// <summary>Афетические дома.</summary>
        private static readonly int[] AphHouses = { 1, 11, 10, 9, 7 };

        /// <summary>
        /// One hyleg candidate, built by Place; Para is its finished line for the calculation text.
        /// </summary>
        private sealed class Candidate
        {
            public string Name;
            public string Glyph;
            public string Group;
            public string Para;
            public double Lon;
            public int House;         // в равных домах
            /// <summary>
            /// Nonzero exactly when the point lies in one of the AphHouses zones; Compute picks the
            /// first candidate with a nonzero value.
            /// </summary>
            public int Aph;           // афетический дом или 0
            /// <summary>
            /// Marks the Ascendant so tiles print its name rather than glyph plus name, and
            /// DrawChart leaves it off the fragment ring.
            /// </summary>
            public bool IsAsc;
        }

        /// <summary>Срок по доле.</summary>
        public static int Term(double lon, out Body lord)
        {
            // Sign index s works in 30° steps, so deg is the position inside the sign, from 0 up
            // to 30.
            var s = Zodiac.Sign(lon);
            double deg = Ephemeris.Norm(lon) - s * 30;
            // Returns the first term whose end exceeds deg. Example: lon 45 gives s 1 and deg 15;
            // 15 is not below 8 or 14 but is below 22, so k is 2 and the lord is Jupiter.
            for (int k = 0; k < 5; k++)
                if (deg < TermEnd[s][k]) { lord = TermLord[s][k]; return k; }
            // Fallback for a deg that is not below any bound.
            lord = TermLord[s][4];
            return 4;
        }

        /// <summary>Лицо — 10° деления знака.</summary>
        private static Body Face(double lon) =>
            FaceOrder[(int)(Ephemeris.Norm(lon) / 10) % FaceOrder.Length];

        /// <summary>Вид по расстоянию знаков.</summary>
        private static string AspectName(int signA, int signB)
        {
            // The double modulo keeps the sign distance in 0..11 even when it is negative.
            // Example: signA 10 and signB 1 give -9, then 3, a square. Distances 1, 5, 7 and 11
            // return null, meaning no sight.
            switch (((signB - signA) % 12 + 12) % 12)
            {
                case 0: return "соединение";
                case 2: case 10: return "секстиль";
                case 3: case 9: return "квадрат";
                case 4: case 8: return "трин";
                case 6: return "противостояние";
                default: return null;
            }
        }

        /// <summary>
        /// A planet's claim on the hyleg degree: summed dignity points, their labels, and the
        /// conditions printed beside them.
        /// </summary>
        private sealed class Lord
        {
            public Body Body;
            public int Points;
            public List<string> Dignities = new List<string>();
            public bool Sees, Angular, Combust, Strong;
        }

        /// <summary>
        /// Slot 0 is empty so the array can be indexed directly by a 1-based house number.
        /// </summary>
        private static readonly string[] HouseWord =
        {
            "", "Первый", "Второй", "Третий", "Четвёртый", "Пятый", "Шестой",
            "Седьмой", "Восьмой", "Девятый", "Десятый", "Одиннадцатый", "Двенадцатый"
        };

        public override Reading Compute(Profile p)
        {
            var m = p.NeedBirth();
            var c = Chart.Of(m);
            bool day = c.Day;
            // Only the Lot of Fortune is kept; the second lot is discarded.
            TimeLordTools.Lots(c, out double fortune, out _);
            // Gives the longitude of the last new or full moon before birth, which one it was, and
            // its Julian day for the printed date.
            double syz = TimeLordTools.Syzygy(m, day, out bool newMoon, out double jdSyz);

            // Кандидаты в порядке секты: днём Солнце, ночью Луна; Асцендент — последним.
            var sun = Place(c, "Солнце", "☉", "светило", c[Body.Sun]);
            var moon = Place(c, "Луна", "☽", "светило", c[Body.Moon]);
            var lun = Place(c, newMoon ? "Новолуние до рождения" : "Полнолуние до рождения", newMoon ? "☌" : "☍", "сизигия", syz);
            var lot = Place(c, "Жребий Фортуны", "⊗", "жребий", fortune);
            // Place always gives the Ascendant Aph 1, because Norm(Asc - Asc + 5) / 30 is 5/30,
            // which truncates to 0. This guarantees the First search below finds a candidate.
            var asc = Place(c, "Асцендент", "Асц", "угол", c.Asc);
            asc.IsAsc = true;
            // The night order also swaps the lot ahead of the syzygy, not just the Moon ahead of
            // the Sun.
            var cands = day ? new List<Candidate> { sun, moon, lun, lot, asc } : new List<Candidate> { moon, sun, lot, lun, asc };
            // The Ascendant always stands in the first aphetic place, so it is the fallback.
            Candidate hy = cands.First(k => k.Aph != 0);

            // Достоинства семи планет над градусом хилега.
            int hs = Zodiac.Sign(hy.Lon), el = Zodiac.Element(hs);
            // Only the term lord is used here; the term index is discarded.
            Term(hy.Lon, out Body termLord);
            var lords = new List<Lord>();
            foreach (Body b in Planets.Seven)
            {
                var l = new Lord { Body = b };
                // The weights 5, 4, 3, 2 and 1 make domicile outweigh any single lower dignity,
                // and they give a maximum of 15 points.
                if (Zodiac.Ruler[hs] == b) { l.Points += 5; l.Dignities.Add("обитель +5"); }
                if (Planets.Exaltation(b) == hs) { l.Points += 4; l.Dignities.Add("экзальтация +4"); }
                if (Trip[el, day ? 0 : 1] == b) { l.Points += 3; l.Dignities.Add("тройственность " + ElementGen[el] + " +3"); }
                if (termLord == b) { l.Points += 2; l.Dignities.Add("срок +2"); }
                if (Face(hy.Lon) == b) { l.Points += 1; l.Dignities.Add("лицо +1"); }
                // Sight is judged by whole signs from the planet's sign to the hyleg's sign, so a
                // planet in the hyleg's own sign counts as conjunct.
                l.Sees = AspectName(c.Sign(b), hs) != null;
                int h = c.EqualHouse(c[b]);
                // Houses 1, 4, 7 and 10 leave remainder 1 when divided by 3.
                l.Angular = h % 3 == 1;
                // The Sun is excluded; any other planet counts as combust within 8.5° of it in
                // either direction.
                l.Combust = b != Body.Sun && Math.Abs(Ephemeris.Diff(c[b], c[Body.Sun])) < 8.5;
                l.Strong = Planets.Dignity(b, c.Sign(b)) > 0;
                lords.Add(l);
            }
            // Алькокоден — сильнейший владыка градуса хилега, который его видит.
            Lord alm = lords.Where(l => l.Points > 0 && l.Sees).OrderByDescending(l => l.Points).FirstOrDefault();
            // OrderByDescending is stable, so tied points go to the planet that comes first in
            // Planets.Seven. With no alkocoden, ah is 0, kind becomes "малые" and years is 0; the
            // null checks keep those values out of the output. Example: house 11 gives 11 % 3 = 2
            // (mean); house 12 gives 0 (small).
            int ah = alm == null ? 0 : c.EqualHouse(c[alm.Body]);
            // Угловой даёт великие годы, последующий — средние, падающий — малые.
            string kind = ah % 3 == 1 ? "великие" : ah % 3 == 2 ? "средние" : "малые";
            // The lookup is indexed by (int)alm.Body, the same way as Gen.
            double years = alm == null ? 0 : (kind == "великие" ? Great : kind == "средние" ? Mean : Small)[(int)alm.Body];

            var r = new Reading();
            // Four tiles: sect, hyleg with its aphetic house, the alkocoden with points and
            // aspect, and the years.
            r.Tiles(
                new Tile("Рождение", day ? "дневное" : "ночное", day ? "первым ищут Солнце" : "первой ищут Луну"),
                new Tile("Хилег", hy.IsAsc ? "Асцендент" : hy.Glyph + " " + hy.Name, Zodiac.Short(hy.Lon) + " · " + HouseWord[hy.Aph].ToLower() + " дом"),
                alm == null
                    ? new Tile("Алькокоден", "нет", "ни один владыка градуса хилега его не видит")
                    : new Tile("Алькокоден", Planets.Glyph(alm.Body) + " " + Planets.Name(alm.Body), alm.Points + " очк. · " + AspectName(c.Sign(alm.Body), hs)),
                new Tile("Годы", alm == null ? "—" : YearsWord(years), alm == null ? null : kind + " годы " + Gen(alm.Body)));
            // The chart is drawn only when the lambda is invoked.
            r.Portrait("Хилег на карте", () => DrawChart(c, cands, hy, syz, newMoon));

            var calc = new System.Text.StringBuilder();
            calc.AppendLine("Рождение " + (day ? "дневное" : "ночное") + ": Солнце " + (day ? "над" : "под") + " горизонтом; кандидаты по порядку секты.");
            // The zone offset is added to the Julian day as m.Zone / 24 days before the date is
            // formatted.
            calc.AppendLine((newMoon ? "Новолуние" : "Полнолуние") + " до рождения: " + Ephemeris.FromJD(jdSyz + m.Zone / 24).ToString("dd.MM.yyyy HH:mm") + ".");
            foreach (Candidate k in cands)
                calc.AppendLine("  " + k.Para + (k == hy ? "  ← ХИЛЕГ" : ""));
            calc.AppendLine();
            calc.AppendLine("Владыки градуса хилега " + Zodiac.Short(hy.Lon) + ":");
            // Every planet is listed, including those with no dignity, from most to fewest points.
            foreach (Lord l in lords.OrderByDescending(x => x.Points))
                calc.AppendLine("  " + Planets.Glyph(l.Body) + " " + Planets.Name(l.Body).PadRight(9) + l.Points.ToString().PadLeft(2) + "  "
                    + (l.Dignities.Count > 0 ? string.Join(", ", l.Dignities) : "—")
                    + (l.Sees ? "; видит (" + AspectName(c.Sign(l.Body), hs) + ")" : "; не видит")
                    + (l.Angular ? ", в угле" : "") + (l.Strong ? ", в своём достоинстве" : "")
                    + (l.Combust ? ", сожжён (" + Deg(Ephemeris.Diff(c[l.Body], c[Body.Sun])) + " от Солнца)" : ""));
            if (alm != null)
                calc.AppendLine("Алькокоден: " + Planets.Name(alm.Body) + " в " + ah + "-м доме (" + (ah % 3 == 1 ? "угловой" : ah % 3 == 2 ? "последующий" : "падающий")
                    + ") → " + kind + " годы " + Gen(alm.Body) + ": " + YearsWord(years));
            // TrimEnd removes the final line break left by AppendLine.
            r.Calc("Расчёт", calc.ToString().TrimEnd());
            // alm?.Body passes null when there is no alkocoden, so the diagram highlights nothing.
            r.Visual("Годы планет", () => DrawYears(alm?.Body, kind));
            return r;
        }

        /// <summary>Кандидат в хилеги: равнодомный дом и афетическое место (от 5° до куспида до 25° после него).</summary>
        private static Candidate Place(Chart c, string name, string glyph, string group, double lon)
        {
            var k = new Candidate { Name = name, Glyph = glyph, Group = group, Lon = lon, House = c.EqualHouse(lon) };
            // The +5 shift makes each 30° zone start 5° before an equal-house cusp and end 25°
            // after it. Example: with the Asc at 100, lon 124 gives 29, so house 1, while lon 125
            // gives 30, so house 2, which is not aphetic.
            int h = (int)(Ephemeris.Norm(lon - c.Asc + 5) / 30) + 1;
            k.Aph = AphHouses.Contains(h) ? h : 0;
            // The glyph prefix is skipped when the name already begins with it. The Ascendant's
            // name starts with its glyph "Асц", so its prefix is dropped.
            k.Para = (name.StartsWith(glyph) ? "" : glyph + " ") + name + " (" + group + ") " + Zodiac.Short(lon) + " — " + k.House + "-й дом; "
                + (k.Aph != 0 ? "афетическое место: " + HouseWord[k.Aph].ToLower() + " дом" : "не афетическое место");
            return k;
        }

        /// <summary>Карта с выделенным хилегом и секторами афетических домов.</summary>
        private static FrameworkElement DrawChart(Chart c, List<Candidate> cands, Candidate hy, double syz, bool newMoon)
        {
            double asc = c.Asc;
            // Equal-house cusps every 30° from the Ascendant; the values are not normalized and
            // can exceed 360.
            var cusp = new[] { asc, asc + 30, asc + 60, asc + 90, asc + 120, asc + 150,
                               asc + 180, asc + 210, asc + 240, asc + 270, asc + 300, asc + 330 };
            var planets = new System.Collections.Generic.List<WheelPoint>();
            foreach (Body b in Planets.Seven)
            {
                Color cl = b == Body.Sun || b == Body.Jupiter ? Schemes.Gold
                    : b == Body.Mars ? Schemes.Rose : b == Body.Moon || b == Body.Venus ? Schemes.Azure : Schemes.Ink;
                // The hyleg is highlighted on the planet ring only when its glyph matches the
                // planet's glyph.
                bool h = hy.Glyph == Planets.Glyph(b);
                planets.Add(new WheelPoint(c[b], Planets.Glyph(b), Planets.Name(b) + " " + Zodiac.Short(c[b])
                    + (c.Retro(b) ? " R" : ""), h ? Schemes.Gold : cl, h));
            }
            // In practice only the syzygy and the lot reach this ring.
            var fragments = new System.Collections.Generic.List<WheelPoint>();
            foreach (Candidate k in cands)
            {
                if (k.Glyph == "☉" || k.Glyph == "☽" || k.IsAsc) continue; // на самой карте они уже отмечены знаками
                fragments.Add(new WheelPoint(k.Lon, k.Glyph, k.Name + " " + Zodiac.Short(k.Lon),
                    k == hy ? Schemes.Gold : Schemes.Rose, k == hy));
            }
            var root = (Canvas)Wheel.Draw(asc, c.Mc, cusp, planets, fragments, "хилег " + (hy.IsAsc ? "Асц" : hy.Glyph));
            var house = new Canvas();
            foreach (int h in AphHouses)
            {
                double s = asc + 30 * (h - 1);
                bool me = h == hy.Aph;
                // Each sector spans cusp −5° to cusp +25°, matching Place's aphetic zone; the
                // hyleg's house is drawn at alpha 68, the others at 26.
                Wheel.Sector(house, 280, 280, 70, 226, s - 5, s + 25, asc,
                    Color.FromArgb((byte)(me ? 68 : 26), Schemes.Gold.R, Schemes.Gold.G, Schemes.Gold.B));
            }
            // The sectors are detached from the temporary canvas before insertion, because a WPF
            // element can have only one parent. Inserting from index 1 puts them just above the
            // wheel's first child and beneath everything drawn after it.
            var kids = house.Children.Cast<UIElement>().ToList();
            house.Children.Clear();
            for (int i = 0; i < kids.Count; i++) root.Children.Insert(1 + i, kids[i]);
            return root;
        }

        /// <summary>Диаграмма великих, средних и малых лет планет с выделенным алькокоденом.</summary>
        private static FrameworkElement DrawYears(Body? alm, string kind)
        {
            // Rows run from Saturn at the top down to the Moon.
            var order = new[] { Body.Saturn, Body.Jupiter, Body.Mars, Body.Sun, Body.Venus, Body.Mercury, Body.Moon };
            // Height is a top margin of 16, plus 30 per row, plus 30 for the axis labels.
            double h = 16 + 30 * order.Length + 30;
            var v = Schemes.New(600, h);
            // Maps 0..120 years onto x 110..580. Example: 60 years gives 110 + 470 · 0.5 = 345.
            Func<double, double> x = y => 110 + (600 - 110 - 20) * y / 120;

            for (int i = 0; i < order.Length; i++)
            {
                Body b = order[i];
                int k = (int)b;
                double y0 = 16 + i * 30;
                bool red = alm.HasValue && alm.Value == b;
                // полоса до великих лет
                TimeLordTools.Text(v, new Point(50, y0 + 10), Planets.Glyph(b) + " " + Planets.Name(b),
                    13, red ? Schemes.Gold : Schemes.Ink, red, null);
                // Each bar runs from the left margin out to the planet's great years, so the small
                // and mean marks fall on it.
                var bar = new System.Windows.Shapes.Rectangle
                {
                    Width = x(Great[k]) - 110, Height = 8, RadiusX = 4, RadiusY = 4,
                    Fill = TimeLordTools.Brush((byte)(red ? 85 : 37), red ? Schemes.Gold : Schemes.Azure)
                };
                Canvas.SetLeft(bar, 110); Canvas.SetTop(bar, y0 + 6);
                v.Children.Add(bar);
                // деления
                double[] vals = { Small[k], Mean[k], Great[k] };
                string[] kinds = { "малые", "средние", "великие" };
                for (int d = 0; d < 3; d++)
                {
                    // Only the alkocoden's mark of the chosen kind is enlarged and gold.
                    bool sel = red && kinds[d] == kind;
                    Schemes.Disk(v, x(vals[d]), y0 + 10, sel ? 8 : 5, sel ? Schemes.Gold : (d == 0 ? Schemes.Rose : d == 1 ? Schemes.Azure : Schemes.Gold), sel);
                    TimeLordTools.Text(v, new Point(x(vals[d]), y0 + 24), YearsText(vals[d]), 10,
                        sel ? Schemes.Gold : Schemes.Dim, sel, null);
                }
            }
            // ось
            double ay = 16 + 30 * order.Length + 12;
            // Axis labels are placed every 20 years, from 0 up to the 120 that x maps to the right
            // edge.
            for (int t = 0; t <= 120; t += 20)
                TimeLordTools.Text(v, new Point(x(t), ay), t.ToString(), 10, Schemes.Dim, false, null);
            return v;
        }

        /// <summary>Подпись лет: 120 -> "120", 9.5 -> "9½".</summary>
        private static string YearsText(double y) =>
            y == Math.Floor(y) ? ((int)y).ToString() : Math.Floor(y) + "½";

        /// <summary>Лет по значению: 69.5 -> "69½ года"; 8 -> "8 лет".</summary>
        private static string YearsWord(double y)
        {
            // Rounds to the nearest half year. Example: 69.5 stays 69.5 and prints as "69½ года";
            // 57 is whole, so its wording comes from TimeLordTools.Years.
            double n = Math.Round(y * 2) / 2;
            return n != Math.Floor(n) ? YearsText(n) + " года" : TimeLordTools.Years((int)n);
        }

        /// <summary>Градусы и минуты дуги: 66.5 -> "66°30′".</summary>
        private static string Deg(double v)
        {
            // The sign is dropped and the value is rounded to whole minutes before splitting.
            // Example: 8.46 gives 507.6, which rounds to 508, giving "8°28′".
            int t = (int)Math.Round(Math.Abs(v) * 60);
            return t / 60 + "°" + (t % 60).ToString("00") + "′";
        }
        /// <summary>
        /// Genitive planet names, indexed by (int)b in the same order as Great, Mean and Small.
        /// </summary>
        private static string Gen(Body b) => (new[]{"Солнца","Луны","Меркурия","Венеры","Марса","Юпитера","Сатурна"})[(int)b];
    }
}
