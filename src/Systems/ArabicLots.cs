/*
 * Computes astrological lots for a birth profile and lays them out as a Reading: summary tiles, a
 * chart wheel, a calculation transcript, cards from the Book and a table. Compute builds a Chart
 * and fills a Ctx with the Ascendant, Fortune, Spirit, the prenatal syzygy and whether Saturn is
 * within 15° of the Sun. Every lot formula then reads from that Ctx. The seven hermetic lots are
 * computed inline in Compute, while the house lots come from the static HouseLots table, and the
 * chart's sect picks each one's day or night formula. Each house lot gets a strength vote, and
 * FindHouseLot picks its book entry by house, name and strong or weak ending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Astrograph.Controls;
using Astrograph.Core;
using static Astrograph.Controls.Vis;

namespace Astrograph.Systems
{
    /// <summary>
    /// Арабские жребии — по Павлу Александрийскому: семь герметических жребиев и жребии домов.
    /// </summary>
    public sealed class ArabicLots : NumSystem
    {
        /// <summary>
        /// Display names of the hermetic lots. Their order must match the values array and hermUse
        /// in Compute, since all three are read by the same index i from 0 to 6.
        /// </summary>
        static readonly string[] Hermetic =
            { "Фортуна", "Дух", "Эрос", "Необходимость", "Отвага", "Победа", "Немезида" };
        /// <summary>
        /// Genitive forms of the same seven names in the same order, used to build the "Жребий …"
        /// book keys.
        /// </summary>
        static readonly string[] HermeticGen =
            { "Фортуны", "Духа", "Эроса", "Необходимости", "Отваги", "Победы", "Немезиды" };

        /// <summary>
        /// Per-chart state shared by all lot formulas. Asc must be set before Fortune and Spirit,
        /// because L reads x.Asc. Fortune and Spirit must be set before any formula that refers to
        /// them.
        /// </summary>
        sealed class Ctx
        {
            public Chart C;
            public double Asc, Fortune, Spirit;
            /// <summary>
            /// Syzygy is the longitude of the last new or full moon before birth; SyzygyLord is the
            /// ruler of its sign and feeds the dangerous-year lot.
            /// </summary>
            public double Syzygy; public Body SyzygyLord;
            /// <summary>
            /// When true, the father lot takes Jupiter in place of Saturn in both sects.
            /// </summary>
            public bool SaturnUnderBeams;
            public double P(Body b) => C[b];
            /// <summary>
            /// Equal 30° houses counted from the Ascendant degree itself, not whole signs. The
            /// result is not wrapped: Asc 350° gives Cusp(2) = 380°, which L then brings back onto
            /// the circle.
            /// </summary>
            public double Cusp(int house) => Asc + 30 * (house - 1);   // начало дома: Асц + 30° на каждый дом
            /// <summary>
            /// Whole-sign house ruler: Ascendant sign index plus house − 1, mod 12. Asc in sign 10
            /// with house 3 gives (10 + 2) % 12 = 0, so the ruler of sign 0, returned as that
            /// planet's longitude.
            /// </summary>
            public double RulerOfHouse(int house) => C[Zodiac.Ruler[(Zodiac.Sign(Asc) + house - 1) % 12]];
            /// <summary>
            /// Longitude of the planet ruling the sign the given body occupies, not the body's own
            /// position.
            /// </summary>
            public double RulerOf(Body b) => C[Zodiac.Ruler[C.Sign(b)]];
        }

        /// <summary>«Асц + b − c», приведённое к кругу.</summary>
        static double L(Ctx x, double b, double c) => Ephemeris.Norm(x.Asc + b - c);

        /// <summary>
        /// Жребии домов: дневная и ночная формулы (если ночной нет — берётся дневная).
        /// </summary>
        static readonly Lot[] HouseLots = new Lot[]
        {
            // ——— 1-й дом ———
            New(1, "Жизни",        x => L(x, x.P(Body.Saturn),  x.P(Body.Jupiter)),
                                   x => L(x, x.P(Body.Jupiter), x.P(Body.Saturn )), "Асц + ♄ − ♃", "Асц + ♃ − ♄"),
            New(1, "Опоры",        x => L(x, x.Spirit,  x.Fortune),
                                   x => L(x, x.Fortune, x.Spirit), "Асц + Дух − Фортуна", "Асц + Фортуна − Дух"),
            New(1, "Разума и речи",x => L(x, x.P(Body.Mars),    x.P(Body.Mercury)),
                                   x => L(x, x.P(Body.Mercury), x.P(Body.Mars  )), "Асц + ♂ − ☿", "Асц + ☿ − ♂"),

            // ——— 2-й ———
            New(2, "Богатства", x => L(x, x.Cusp(2), x.RulerOfHouse(2)), null, "Асц + начало 2-го дома − хозяин 2-го", null),
            New(2, "Долгов",   x => L(x, x.P(Body.Mercury), x.P(Body.Saturn )), null, "Асц + ☿ − ♄", null),
            New(2, "Находки",  x => L(x, x.P(Body.Venus),   x.P(Body.Mercury)), null, "Асц + ♀ − ☿", null),
            New(2, "Покупки",  x => L(x, x.P(Body.Mercury), x.P(Body.Venus  )), null, "Асц + ☿ − ♀", null),

            // ——— 3-й ———
            New(3, "Братьев",  x => L(x, x.P(Body.Jupiter), x.P(Body.Saturn)), null, "Асц + ♃ − ♄", null),
            // 10° ♊ = 70°
            New(3, "Смерти братьев", x => L(x, 70, x.P(Body.Sun)),
                                     x => L(x, x.P(Body.Sun), 70), "Асц + 10° ♊ − ☉", "Асц + ☉ − 10° ♊"),

            // ——— 4-й ———
            New(4, "Отца",      x => L(x, x.SaturnUnderBeams ? x.P(Body.Jupiter) : x.P(Body.Saturn), x.P(Body.Sun)),
                                x => L(x, x.P(Body.Sun), x.SaturnUnderBeams ? x.P(Body.Jupiter) : x.P(Body.Saturn)),
                                "Асц + ♄ − ☉", "Асц + ☉ − ♄"),
            New(4, "Деда",      x => L(x, x.P(Body.Saturn), x.RulerOf(Body.Sun)),
                                x => L(x, x.RulerOf(Body.Sun), x.P(Body.Saturn)),
                                "Асц + ♄ − хозяин знака ☉", "Асц + хозяин знака ☉ − ♄"),
            New(4, "Земель",    x => L(x, x.P(Body.Moon), x.P(Body.Saturn)), null, "Асц + ☽ − ♄", null),

            // ——— 5-й ———
            New(5, "Детей",    x => L(x, x.P(Body.Saturn),  x.P(Body.Jupiter)),
                               x => L(x, x.P(Body.Jupiter), x.P(Body.Saturn )), "Асц + ♄ − ♃", "Асц + ♃ − ♄"),
            New(5, "Сыновей",  x => L(x, x.P(Body.Jupiter), x.P(Body.Moon)), null, "Асц + ♃ − ☽", null),
            New(5, "Дочерей",  x => L(x, x.P(Body.Venus),   x.P(Body.Moon)), null, "Асц + ♀ − ☽", null),

            // ——— 6-й ———
            New(6, "Болезни",    x => L(x, x.P(Body.Mars),   x.P(Body.Saturn)),
                                 x => L(x, x.P(Body.Saturn), x.P(Body.Mars)), "Асц + ♂ − ♄", "Асц + ♄ − ♂"),
            New(6, "Слуг",       x => L(x, x.P(Body.Moon),   x.P(Body.Mercury)), null, "Асц + ☽ − ☿", null),
            New(6, "Заточения",  x => L(x, x.P(Body.Sun), x.RulerOf(Body.Sun)),
                                 x => L(x, x.P(Body.Moon), x.RulerOf(Body.Moon)),
                                 "Асц + ☉ − хозяин знака ☉", "Асц + ☽ − хозяин знака ☽"),

            // ——— 7-й ———
            New(7, "Брака мужчин",  x => L(x, x.P(Body.Venus),   x.P(Body.Saturn)), null, "Асц + ♀ − ♄", null),
            New(7, "Брака женщин",  x => L(x, x.P(Body.Saturn),  x.P(Body.Venus)), null, "Асц + ♄ − ♀", null),
            New(7, "Сватовства",    x => L(x, x.P(Body.Venus),   x.P(Body.Sun)), null, "Асц + ♀ − ☉", null),
            New(7, "Тяжб",          x => L(x, x.P(Body.Jupiter), x.P(Body.Mars)),
                                    x => L(x, x.P(Body.Mars),    x.P(Body.Jupiter)), "Асц + ♃ − ♂", "Асц + ♂ − ♃"),

            // ——— 8-й ———
            New(8, "Смерти",         x => Ephemeris.Norm(x.P(Body.Saturn) + x.Cusp(8) - x.P(Body.Moon)), null, "♄ + начало 8-го дома − ☽", null),
            New(8, "Опасного года",  x => L(x, x.C[x.SyzygyLord], x.P(Body.Saturn)), null, "Асц + хозяин сизигии − ♄", null),
            New(8, "Наследства",     x => L(x, x.Cusp(8), x.RulerOfHouse(8)), null, "Асц + начало 8-го дома − хозяин 8-го", null),

            // ——— 9-й ———
            New(9, "Пути",           x => L(x, x.Cusp(9), x.RulerOfHouse(9)), null, "Асц + начало 9-го дома − хозяин 9-го", null),
            New(9, "Пути по воде",   x => L(x, 105, x.P(Body.Saturn)),
                                     x => L(x, x.P(Body.Saturn), 105), "Асц + 15° ♋ − ♄", "Асц + ♄ − 15° ♋"),
            New(9, "Веры",           x => L(x, x.P(Body.Mercury), x.P(Body.Moon)),
                                     x => L(x, x.P(Body.Moon), x.P(Body.Mercury)), "Асц + ☿ − ☽", "Асц + ☽ − ☿"),
            New(9, "Знания",         x => L(x, x.P(Body.Jupiter), x.P(Body.Sun)),
                                     x => L(x, x.P(Body.Sun), x.P(Body.Jupiter)), "Асц + ♃ − ☉", "Асц + ☉ − ♃"),
            New(9, "Вестей",         x => L(x, x.P(Body.Moon), x.P(Body.Mercury)), null, "Асц + ☽ − ☿", null),

            // ——— 10-й ———
            // 19° ♈ = 19°, 3° ♉ = 33°
            New(10, "Царства и почестей", x => L(x, 19, x.P(Body.Sun)),
                                          x => L(x, 33, x.P(Body.Moon)), "Асц + 19° ♈ − ☉", "Асц + 3° ♉ − ☽"),
            New(10, "Дела",       x => L(x, x.P(Body.Jupiter), x.P(Body.Sun)),
                                  x => L(x, x.P(Body.Sun), x.P(Body.Jupiter)), "Асц + ♃ − ☉", "Асц + ☉ − ♃"),
            New(10, "Матери",     x => L(x, x.P(Body.Moon),  x.P(Body.Venus)),
                                  x => L(x, x.P(Body.Venus), x.P(Body.Moon)), "Асц + ☽ − ♀", "Асц + ♀ − ☽"),
            New(10, "Власти",     x => L(x, x.P(Body.Moon), x.P(Body.Mars)),
                                  x => L(x, x.P(Body.Mars), x.P(Body.Moon)), "Асц + ☽ − ♂", "Асц + ♂ − ☽"),
            New(10, "Торговли",   x => L(x, x.Fortune, x.Spirit),
                                  x => L(x, x.Spirit, x.Fortune), "Асц + Фортуна − Дух", "Асц + Дух − Фортуна"),

            // ——— 11-й ———
            New(11, "Друзей",        x => L(x, x.P(Body.Mercury), x.P(Body.Moon)), null, "Асц + ☿ − ☽", null),
            New(11, "Надежд",        x => L(x, x.P(Body.Mercury), x.P(Body.Jupiter)),
                                     x => L(x, x.P(Body.Jupiter), x.P(Body.Mercury)), "Асц + ☿ − ♃", "Асц + ♃ − ☿"),
            New(11, "Доброй славы",  x => L(x, x.P(Body.Sun), x.Fortune),
                                     x => L(x, x.Fortune, x.P(Body.Sun)), "Асц + ☉ − Фортуна", "Асц + Фортуна − ☉"),

            // ——— 12-й ———
            New(12, "Врагов",        x => L(x, x.P(Body.Mars), x.P(Body.Saturn)), null, "Асц + ♂ − ♄", null),
            New(12, "Тайных врагов", x => L(x, x.Cusp(12), x.RulerOfHouse(12)), null, "Асц + начало 12-го дома − хозяин 12-го", null),
            New(12, "Печали и тягот",x => L(x, x.Fortune, x.Spirit), null, "Асц + Фортуна − Дух", null),
        };

        /// <summary>
        /// One house lot: its house 1–12, its name, and a formula plus its display text for each
        /// sect.
        /// </summary>
        sealed class Lot
        {
            public int House;
            public string Name;
            public Func<Ctx, double> Day, Night;
            public string DayText, NightText;
        }

        /// <summary>
        /// A null night formula or text falls back to the day one, so Night and NightText are
        /// filled whenever the day ones are, and Compute can call l.Night without a check.
        /// </summary>
        static Lot New(int house, string name, Func<Ctx, double> day, Func<Ctx, double> night,
                       string dayText, string nightText) =>
            new Lot { House = house, Name = name, Day = day,
                      Night = night ?? day, DayText = dayText, NightText = nightText ?? dayText };

        public override int BookNo => 15;
        public override string Name => "Арабские жребии";
        public override string Icon => "\uE7C1";
        public override Field[] Fields => Field.Birth;

        public override Reading Compute(Profile p)
        {
            Moment b = p.NeedBirth();
            Chart c = Chart.Of(b);
            bool day = c.Day;
            // Asc is copied into the Ctx first, since the L calls just below depend on it.
            var x = new Ctx { C = c, Asc = c.Asc };

            double sun = c[Body.Sun], moon = c[Body.Moon];
            // Fortune is Asc + Moon − Sun by day and reversed at night; Spirit is the mirror.
            // Example: Asc 100°, Moon 50°, Sun 300° by day: 100 + 50 − 300 = −150, wrapped to
            // 210°. Spirit is 100 + 300 − 50 = 350°. The two always sum to twice the Ascendant,
            // mod 360.
            x.Fortune = day ? L(x, moon, sun) : L(x, sun, moon);
            x.Spirit  = day ? L(x, sun, moon) : L(x, moon, sun);
            // The absolute value counts Saturn on either side of the Sun; Ephemeris.Diff supplies
            // the difference between the two longitudes.
            x.SaturnUnderBeams = Math.Abs(Ephemeris.Diff(c[Body.Saturn], sun)) < 15;   // ♄ под лучами ☉

            // сизигия — ближайшее из ☽☌☉ и ☽☍☉ до рождения
            double nm = Ephemeris.NewMoonBefore(b.JdUT), fm = Ephemeris.Phase(180, nm + 14.77);
            // nm + 14.77 (about half a lunation) seeks the full moon after the last new moon. If
            // that full moon falls after birth, the one before the new moon is taken instead, so
            // both candidates precede birth.
            if (fm > b.JdUT) fm = Ephemeris.Phase(180, nm - 14.77);
            // The later of the two candidates is the one nearest before birth; lun is true when
            // that is the new moon.
            bool lun = nm > fm; double sy = lun ? nm : fm;
            // At a new moon Sun and Moon share a longitude, so the Moon's is used. At a full moon
            // the sect decides: the Sun by day, the Moon by night.
            x.Syzygy = lun ? Ephemeris.MoonLon(sy) : (day ? Ephemeris.Sun(sy) : Ephemeris.MoonLon(sy));
            x.SyzygyLord = Zodiac.Ruler[Zodiac.Sign(x.Syzygy)];

            // Values follow the Hermetic order. Eros and Necessity swap Spirit and Fortune, and
            // the last three pair Fortune or Spirit with Mars, Jupiter or Saturn. Each formula is
            // reversed at night.
            var hermetic = new double[]
            {
                x.Fortune, x.Spirit,
                day ? L(x, x.Spirit, x.Fortune) : L(x, x.Fortune, x.Spirit),   // Эрос
                day ? L(x, x.Fortune, x.Spirit) : L(x, x.Spirit, x.Fortune),   // Необходимость
                day ? L(x, x.Fortune, c[Body.Mars])    : L(x, c[Body.Mars],    x.Fortune),  // Отвага
                day ? L(x, c[Body.Jupiter], x.Spirit)  : L(x, x.Spirit, c[Body.Jupiter]),   // Победа
                day ? L(x, x.Fortune, c[Body.Saturn])  : L(x, c[Body.Saturn],  x.Fortune),  // Немезида
            };
            // Formula texts in the same order, chosen by the same sect flag, so the transcript
            // shows the formula actually applied.
            var hermUse = day
                ? new[] { "Асц + ☽ − ☉", "Асц + ☉ − ☽", "Асц + Дух − Фортуна", "Асц + Фортуна − Дух",
                          "Асц + Фортуна − ♂", "Асц + ♃ − Дух", "Асц + Фортуна − ♄" }
                : new[] { "Асц + ☉ − ☽", "Асц + ☽ − ☉", "Асц + Фортуна − Дух", "Асц + Дух − Фортуна",
                          "Асц + ♂ − Фортуна", "Асц + Дух − ♃", "Асц + ♄ − Фортуна" };

            var bk = Book;
            var r  = new Reading();

            int fh = c.WholeSignHouse(x.Fortune), dh = c.WholeSignHouse(x.Spirit);
            r.Tiles(
                new Tile("Рождение", day ? "дневное" : "ночное", day ? "Солнце над горизонтом" : "Солнце под землёй"),
                new Tile("Фортуна", Zodiac.Short(x.Fortune), InHouse(fh)),
                new Tile("Дух", Zodiac.Short(x.Spirit), InHouse(dh)),
                new Tile("Асцендент", Zodiac.Short(c.Asc), Zodiac.Names[Zodiac.Sign(c.Asc)]));

            var lots = new List<WheelPoint>();
            // Fortune and Spirit (i < 2) are drawn gold and flagged true; the other five are rose.
            // Each point's short label is the first letter of its name.
            for (int i = 0; i < 7; i++)
                lots.Add(new WheelPoint(hermetic[i], Hermetic[i].Substring(0, 1),
                    Hermetic[i] + " " + Zodiac.Short(hermetic[i]),
                    i < 2 ? Schemes.Gold : Schemes.Rose, i < 2));
            // The wheel is passed as a delegate over c and lots rather than built here.
            r.Portrait("Карта и семь жребиев", () => Wheel.Chart(c, "whole", lots));

            // ——— расчёт ———
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(b.ToString());
            // The sect is stated alongside the Sun's whole-sign house counted from the Ascendant.
            sb.AppendLine($"Солнце {Zodiac.Short(sun)} в {c.WholeSignHouse(sun)}-м знаке от Асц → рождение {(day ? "ДНЕВНОЕ" : "НОЧНОЕ")}");
            // " R" is appended for retrograde planets.
            foreach (var pl in Planets.Seven) sb.AppendLine("  " + Planets.Glyph(pl) + " " + Zodiac.Short(c[pl]) + " = " + Zodiac.Dec(c[pl]) + (c.Retro(pl) ? " R" : ""));
            sb.AppendLine("  Асц " + Zodiac.Short(c.Asc) + " = " + Zodiac.Dec(c.Asc));
            sb.AppendLine();
            // PadRight lines the name and formula up in fixed 14- and 24-character columns ahead
            // of the result.
            for (int i = 0; i < 7; i++)
                sb.AppendLine(Hermetic[i].PadRight(14) + hermUse[i].PadRight(24) + " = " + Zodiac.Short(hermetic[i]) + ", " + c.WholeSignHouse(hermetic[i]) + "-й знак");
            if (x.SaturnUnderBeams) sb.AppendLine("\n♄ под лучами ☉ (ближе 15°) → в жребии отца вместо ♄ берётся ♃");
            sb.AppendLine("Сизигия перед рождением: " + (lun ? "новолуние " : "полнолуние ") + Ephemeris.FromJD(sy).ToString("dd.MM.yyyy")
                + " в " + Zodiac.In[Zodiac.Sign(x.Syzygy)] + " → хозяин " + Planets.Name(x.SyzygyLord));
            r.Calc("Расчёт", sb.ToString());

            // ——— семь жребиев ———
            r.Head("Семь герметических жребиев", "по Павлу Александрийскому, дом — целым знаком от Асцендента");
            for (int i = 0; i < 7; i++)
            {
                int h = c.WholeSignHouse(hermetic[i]);
                // Book key is "Жребий " plus the genitive name. The first two cards are gold and
                // the rest rose, as on the wheel.
                r.Card(bk.Entry("Жребий " + HermeticGen[i], Hermetic[i] + " " + InHouse(h)), i < 2 ? Tone.Gold : Tone.Rose,
                    Hermetic[i] + " — " + Zodiac.Long(hermetic[i]) + ", " + h + "-й дом");
            }
            r.Card(bk.Entry("Часть Фортуны в двенадцати знаках", "Фортуна в " + Zodiac.In[Zodiac.Sign(x.Fortune)]), Tone.Gold);

            // ——— хозяин жребия Фортуны ———
            var lord = Zodiac.Ruler[Zodiac.Sign(x.Fortune)];
            // lh is the house of the lord's own position. sees holds Planets.Sees applied to
            // Fortune's sign and the sign the lord occupies.
            int lh = c.WholeSignHouse(c[lord]); bool sees = Planets.Sees(Zodiac.Sign(x.Fortune), c.Sign(lord));
            // The Moon and Venus take the feminine word "хозяйка"; the same phrase serves as the
            // entry lookup text and the card text.
            r.Card(bk.Entry("Хозяин Фортуны: " + Planets.Name(lord), Planets.Name(lord) + ", " + (lord == Body.Moon || lord == Body.Venus ? "хозяйка" : "хозяин") + " Фортуны, " + InHouse(lh)), Tone.Rose,
                Planets.Name(lord) + ", " + (lord == Body.Moon || lord == Body.Venus ? "хозяйка" : "хозяин") + " Фортуны, " + InHouse(lh)
                + (sees ? " — видит свой жребий" : " — не видит своего жребия"));

            // ——— один жребий на дом ———
            r.Head("Жребии домов", "в силе или в слабости — по дому жребия, состоянию его хозяина и тому, видит ли хозяин жребий");
            var rows = new List<string[]>();
            // Looping houses 1 to 12 with a Where filter keeps cards and table rows grouped by
            // house, each group in its declared order.
            for (int house = 1; house <= 12; house++)
                foreach (var l in HouseLots.Where(l => l.House == house))
                {
                    // The chart's sect picks the formula; the Night delegate already holds the day
                    // one when no night formula was given.
                    double lt = day ? l.Day(x) : l.Night(x);
                    int h = c.WholeSignHouse(lt);
                    var e = Zodiac.Ruler[Zodiac.Sign(lt)];
                    bool s = Planets.Sees(Zodiac.Sign(lt), c.Sign(e));
                    int dig = Planets.Dignity(e, c.Sign(e));
                    // Vote: +1 if the lot's ruler sees it, else −1. House adds +1 for 1, 4, 7, 10
                    // (h % 3 == 1) and −1 for 6, 8, 12. Dignity adds its sign. Example: ruler sees
                    // (+1), lot in the 8th (−1), negative dignity (−1) gives −1.
                    int vote = (s ? 1 : -1) + (h % 3 == 1 ? 1 : h == 6 || h == 8 || h == 12 ? -1 : 0) + Math.Sign(dig);
                    // Jupiter or Venus in the lot's sign adds one, only once even if both are
                    // there.
                    if (Zodiac.Sign(c[Body.Jupiter]) == Zodiac.Sign(lt) || Zodiac.Sign(c[Body.Venus]) == Zodiac.Sign(lt)) vote++;
                    // Saturn or Mars in the lot's sign subtracts one unless that planet is the
                    // lot's own ruler; at most one is taken off.
                    if (Zodiac.Sign(c[Body.Saturn]) == Zodiac.Sign(lt) && e != Body.Saturn
                     || Zodiac.Sign(c[Body.Mars])   == Zodiac.Sign(lt) && e != Body.Mars) vote--;
                    // Zero counts as weak. Continuing the example, −1 plus Jupiter in the sign
                    // gives 0, still "в слабости".
                    bool strong = vote > 0;
                    // Columns match the table headers passed to Table below.
                    rows.Add(new[] { l.Name, Zodiac.Short(lt), h + "", Planets.Glyph(e) + " в " + c.WholeSignHouse(c[e]) + "-м, " + (s ? "видит" : "не видит"), strong ? "в силе" : "в слабости" });
                    // entry is null when neither lookup in FindHouseLot matches.
                    var entry = FindHouseLot(bk, house, l.Name, strong);
                    // Weak lots are teal. The dignity name appears only when dig is nonzero.
                    r.Card(entry, strong ? Tone.Rose : Tone.Teal,
                        "Жребий " + l.Name.ToLower() + " — " + Zodiac.Long(lt) + " · " + (strong ? "в силе" : "в слабости")
                        + " (" + (s ? "хозяин видит жребий" : "хозяин в отвращении") + (dig != 0 ? ", " + Planets.Name(e) + " " + Planets.DignityName(dig) : "") + ", " + h + "-й дом)");
                }
            r.Visual("Все жребии домов", () => Table(new[] { "Жребий", "Место", "Дом", "Хозяин", "Состояние" }, rows));

            return r;
        }

        static string InHouse(int h) => Planets.InHouse(h);

        /// <summary>
        /// Запись жребия в разделе его дома: сперва по полному имени, затем по первому слову имени;
        /// ключ должен кончаться на «в силе» или «в слабости».
        /// </summary>
        static BookEntry FindHouseLot(Book b, int house, string name, bool strong)
        {
            // House number indexes HouseWord directly: house 3 gives the section "Жребии третьего
            // дома".
            string vol = "Жребии " + HouseWord[house] + " дома";
            // Fallback prefix uses only the first word of the lowercased name: "Разума и речи"
            // becomes "Жребий разума".
            string prefix = "Жребий " + name.ToLower().Split(' ')[0];
            string tail = strong ? "в силе" : "в слабости";
            // First pass: a case-insensitive prefix match on the full lowercased name. Second
            // pass: the first-word prefix through Book.Starts. Both require the key to end with
            // the strength tail, and the result is null when neither pass matches.
            return b.In(vol).FirstOrDefault(e => e.Key.StartsWith("Жребий " + name.ToLower(), StringComparison.OrdinalIgnoreCase) && e.Key.EndsWith(tail))
                ?? b.In(vol).FirstOrDefault(e => Book.Starts(e.Key, prefix) && e.Key.EndsWith(tail));
        }

        /// <summary>
        /// Index 0 is an empty placeholder so house numbers 1–12 index the array without an offset.
        /// </summary>
        static readonly string[] HouseWord =
            { "", "первого", "второго", "третьего", "четвёртого", "пятого", "шестого",
              "седьмого", "восьмого", "девятого", "десятого", "одиннадцатого", "двенадцатого" };
    }
}
