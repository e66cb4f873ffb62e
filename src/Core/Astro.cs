/*
 * Turns ecliptic longitudes into zodiac signs and printable positions, and holds the per-sign and
 * per-planet tables the astrological systems read. Zodiac maps a longitude to a sign index 0–11
 * through Ephemeris.Norm, and its name, glyph, element, mode and ruler tables are all indexed by
 * that number. Planets gives the body orderings, names and glyphs. Its Dignity method combines
 * Zodiac.Ruler with the exaltation table, and Sees tests visibility between two signs by counting
 * houses.
 */
using System;
using System.Globalization;

namespace Astrograph.Core
{
    /// <summary>
    /// Зодиак: знак и градус. Градус считается от границы знака,
    /// а не от долготы: санскритское «25° Дхану» — всё ещё Стрелец.
    /// </summary>
    public static class Zodiac
    {
        /// <summary>
        /// Index 0–11 follows the zodiac order that Sign and SignRounded return, and the same index
        /// is used by In, Glyphs and Ruler.
        /// </summary>
        public static readonly string[] Names =
        {
            "Овен", "Телец", "Близнецы", "Рак", "Лев", "Дева",
            "Весы", "Скорпион", "Стрелец", "Козерог", "Водолей", "Рыбы",
        };

        /// <summary>
        /// The same twelve signs in the prepositional case, for phrases of the form "in
        /// &lt;sign&gt;".
        /// </summary>
        public static readonly string[] In =
        {
            "Овне", "Тельце", "Близнецах", "Раке", "Льве", "Деве",
            "Весах", "Скорпионе", "Стрельце", "Козероге", "Водолее", "Рыбах",
        };

        public static readonly string[] Glyphs = { "♈", "♉", "♊", "♋", "♌", "♍", "♎", "♏", "♐", "♑", "♒", "♓" };
        /// <summary>
        /// Indexed by Element(sign) = sign % 4. For example, sign 8 gives 0 and sign 5 gives 1.
        /// </summary>
        public static readonly string[] Elements = { "Огонь", "Земля", "Воздух", "Вода" };
        /// <summary>
        /// Indexed by Mode(sign) = sign % 3. For example, sign 8 gives 2 and sign 9 gives 0.
        /// </summary>
        public static readonly string[] Modes = { "кардинальный", "фиксированный", "мутабельный" };

        /// <summary>Владыка знака.</summary>
        public static readonly Body[] Ruler =
        {
            Body.Mars, Body.Venus, Body.Mercury, Body.Moon, Body.Sun, Body.Mercury,
            Body.Venus, Body.Mars, Body.Jupiter, Body.Saturn, Body.Saturn, Body.Jupiter,
        };

        /// <summary>
        /// Truncates the normalised longitude divided by 30. For example, 351.6 / 30 = 11.72 gives
        /// 11. The % 12 folds a quotient of 12 back to 0.
        /// </summary>
        public static int Sign(double lon) => (int)(Ephemeris.Norm(lon) / 30) % 12;
        public static int Element(int sign) => sign % 4;
        public static int Mode(int sign) => sign % 3;

        /// <summary>Целые градусы и минуты долготы: 351.5987 → "21°36′".</summary>
        public static string Deg(double lon)
        {
            double n = Ephemeris.Norm(lon);
            // Rounds to whole arcminutes once, before splitting into degrees and minutes. For
            // example, 351.5987 × 60 = 21095.92 rounds to 21096, and 21096 % 60 = 36 minutes.
            int m = (int)Math.Round(n * 60) % 60;
            // The % (60 × 360) wraps a value that rounds up to 360°00′ back to 0. The division and
            // the % 30 then give degrees within the sign: 21096 / 60 = 351, and 351 % 30 = 21.
            int d = (int)Math.Round(n * 60) % (60 * 360) / 60 % 30;
            return d + "°" + m.ToString("00") + "′";
        }

        /// <summary>
        /// Divides the same rounded arcminutes by 1800 (30° × 60), so the sign always agrees with
        /// Deg when rounding crosses a border. For example, 59.9999 rounds to 3600′, which gives
        /// sign 2 at 0°00′, while Sign would still return 1.
        /// </summary>
        public static int SignRounded(double lon) => (int)Math.Round(Ephemeris.Norm(lon) * 60) % (60 * 360) / 1800;

        /// <summary>"♓︎ 21°36′" — глифом.</summary>
        public static string Short(double lon) => Glyphs[SignRounded(lon)] + " " + Deg(lon);

        /// <summary>"Рыбы 21°36′" — словами.</summary>
        public static string Long(double lon) => Names[SignRounded(lon)] + " " + Deg(lon);

        /// <summary>
        /// The ru-RU culture prints a comma as the decimal separator, with exactly three decimals.
        /// </summary>
        public static string Dec(double lon) => Ephemeris.Norm(lon).ToString("0.000", Ru) + "°";
        public static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    }

    /// <summary>Планеты: имена, глифы, достоинство.</summary>
    public static class Planets
    {
        /// <summary>Семеричная монада — семь дней недели.</summary>
        public static readonly Body[] Seven = { Body.Sun, Body.Moon, Body.Mercury, Body.Venus, Body.Mars, Body.Jupiter, Body.Saturn };

        /// <summary>Девятеричная монада: к семерке — Раху и Кету.</summary>
        public static readonly Body[] Nine = { Body.Sun, Body.Moon, Body.Mercury, Body.Venus, Body.Mars, Body.Jupiter, Body.Saturn, Body.Rahu, Body.Ketu };

        /// <summary>Халдейский порядок: от Сатурна к Луне, дальше по кругу.</summary>
        public static readonly Body[] Chaldean = { Body.Saturn, Body.Jupiter, Body.Mars, Body.Sun, Body.Venus, Body.Mercury, Body.Moon };

        /// <summary>Владыка дня недели, начиная с воскресенья.</summary>
        public static readonly Body[] WeekdayRuler = { Body.Sun, Body.Moon, Body.Mars, Body.Mercury, Body.Jupiter, Body.Venus, Body.Saturn };

        /// <summary>
        /// Any value without its own case, Ketu included, falls through to the last name.
        /// </summary>
        public static string Name(Body b)
        {
            switch (b)
            {
                case Body.Sun: return "Солнце";
                case Body.Moon: return "Луна";
                case Body.Mercury: return "Меркурий";
                case Body.Venus: return "Венера";
                case Body.Mars: return "Марс";
                case Body.Jupiter: return "Юпитер";
                case Body.Saturn: return "Сатурн";
                case Body.Rahu: return "Раху";
                default: return "Кету";
            }
        }

        /// <summary>
        /// As in Name, every unlisted value gets the last glyph.
        /// </summary>
        public static string Glyph(Body b)
        {
            switch (b)
            {
                case Body.Sun: return "☉";
                case Body.Moon: return "☽";
                case Body.Mercury: return "☿";
                case Body.Venus: return "♀";
                case Body.Mars: return "♂";
                case Body.Jupiter: return "♃";
                case Body.Saturn: return "♄";
                case Body.Rahu: return "☊";
                default: return "☋";
            }
        }

        // -------------------------------------------------------- достоинство

        /// <summary>Знак экзальтации планеты; −1, если его нет.</summary>
        public static int Exaltation(Body b)
        {
            // Returns a sign index in the same 0–11 numbering as Zodiac.Ruler. The nodes get −1,
            // which Dignity relies on.
            switch (b)
            {
                case Body.Sun: return 0;
                case Body.Moon: return 1;
                case Body.Mercury: return 5;
                case Body.Venus: return 11;
                case Body.Mars: return 9;
                case Body.Jupiter: return 3;
                case Body.Saturn: return 6;
                default: return -1;
            }
        }

        /// <summary>
        /// Достоинство в знаке: +2 обитель, +1 экзальтация, 0 нейтрально,
        /// −1 падение, −2 изгнание. Раху и Кету достоинства не имеют.
        /// </summary>
        public static int Dignity(Body b, int sign)
        {
            // The nodes are answered first, so they never reach the ruler or exaltation
            // comparisons.
            if (b == Body.Rahu || b == Body.Ketu) return 0;
            // The order of checks decides overlaps: rulership beats exaltation, and detriment
            // beats fall. For Mercury, sign 5 is both rulership and exaltation and yields 2, while
            // sign 11 is both detriment and fall and yields −2.
            if (Zodiac.Ruler[sign] == b) return 2;
            if (Exaltation(b) == sign) return 1;
            // Detriment is the sign opposite one the body rules. For example, the Sun in sign 10
            // finds Ruler[4] = Sun and returns −2.
            if (Zodiac.Ruler[(sign + 6) % 12] == b) return -2;
            // Fall is the sign opposite the exaltation. For example, the Sun (exaltation 0) in
            // sign 6 finds that Ruler[0] is not the Sun, then matches (0 + 6) % 12 = 6 and returns
            // −1.
            if (Exaltation(b) >= 0 && (Exaltation(b) + 6) % 12 == sign) return -1;
            return 0;
        }

        public static string DignityName(int d)
        {
            switch (d)
            {
                case 2: return "в обители";
                case 1: return "в экзальтации";
                case -1: return "в падении";
                case -2: return "в изгнании";
                // Zero, and any value outside ±1 and ±2, gives an empty string.
                default: return "";
            }
        }

        /// <summary>Видит ли планета, стоящая в знаке signA, другую, стоящую в signB (0-11)?</summary>
        public static bool Sees(int signA, int signB)
        {
            // h is the 1-based house of signB counted from signA. The double modulo keeps a
            // negative difference in range. For example, A = 3 and B = 1 gives (−2 % 12 + 12) % 12
            // = 10, so h = 11, which can see.
            int h = ((signB - signA) % 12 + 12) % 12 + 1;
            return !(h == 2 || h == 6 || h == 8 || h == 12);
        }

        /// <summary>
        /// Only n == 2 takes the form "во"; every other number takes "в".
        /// </summary>
        public static string InHouse(int n) => (n == 2 ? "во " : "в ") + n + "-м доме";
    }
}
