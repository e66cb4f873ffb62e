/*
 * Supplies the letter and calendar helpers for the western name and lunar-day counts: script tests
 * on single characters, abjad values of Arabic letters, a sound-based Latin-to-Cyrillic
 * transliteration, removal of diacritics, the lunar day of a civil date or of an instant, and the
 * time zone read from a profile. The members keep no mutable state and share only read-only
 * tables. Both lunar-day methods rely on Ephemeris.NewMoonBefore. LunarDay counts whole local
 * calendar days, while LunarDayAt counts elapsed days.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// Западные счёты имени и дня Луны: какие это буквы, абджад арабских букв, латиница по звуку
    /// кириллицей, греческий без надстрочных знаков, день Луны и пояс из общих полей. Чертёжные
    /// и книжные помощники — в WestLetters.Kit.cs.
    /// </summary>
    internal static partial class WestLetters
    {
        /// <summary>
        /// char.IsLetter drops the punctuation and signs that share these two ranges (Greek and
        /// Coptic, Greek Extended), so a Greek question mark does not count as Greek.
        /// </summary>
        public static bool IsGreek(char c) => char.IsLetter(c) && (c >= '\u0370' && c <= '\u03FF' || c >= '\u1F00' && c <= '\u1FFF');

        /// <summary>
        /// The whole block counts here with no letter test, so Arabic digits, punctuation and vowel
        /// marks pass too; Abjad then gives them −1.
        /// </summary>
        public static bool IsArabic(char c) => c >= '\u0600' && c <= '\u06FF';

        /// <summary>
        /// Any letter below U+0250 counts, which covers accented letters such as é as well as plain
        /// ASCII; Greek and Cyrillic lie above this bound.
        /// </summary>
        public static bool IsLatin(char c) => char.IsLetter(c) && c < '\u0250';

        /// <summary>Абджад (восточный порядок): алиф 1 … гайн 1000; знаки, которые не считаются, — −1.</summary>
        public static int Abjad(char c)
        {
            // Hamza forms and madda count as alif (1), tā' marbūṭa as hā' (5), alif maqsūra as yā'
            // (10); for example ابجد sums to 1+2+3+4 = 10.
            switch (c)
            {
                case 'ا': case 'أ': case 'إ': case 'آ': case 'ء': return 1;
                case 'ب': return 2;
                case 'ج': return 3;
                case 'د': return 4;
                case 'ه': case 'ة': return 5;
                case 'و': return 6;
                case 'ز': return 7;
                case 'ح': return 8;
                case 'ط': return 9;
                case 'ي': case 'ى': return 10;
                case 'ك': return 20;
                case 'ل': return 30;
                case 'م': return 40;
                case 'ن': return 50;
                case 'س': return 60;
                case 'ع': return 70;
                case 'ف': return 80;
                case 'ص': return 90;
                case 'ق': return 100;
                case 'ر': return 200;
                case 'ش': return 300;
                case 'ت': return 400;
                case 'ث': return 500;
                case 'خ': return 600;
                case 'ذ': return 700;
                case 'ض': return 800;
                case 'ظ': return 900;
                case 'غ': return 1000;
                // −1 rather than 0 lets a caller tell an uncounted character from a letter; adding
                // it unchecked would subtract one for every space.
                default: return -1;
            }
        }

        /// <summary>Сочетания латинских букв, которые звучат одним звуком; длинные — первыми.</summary>
        private static readonly string[][] Sounds =
        {
            new[] { "shch", "щ" }, new[] { "sch", "ш" }, new[] { "tch", "ч" },
            new[] { "sh", "ш" }, new[] { "ch", "ч" }, new[] { "zh", "ж" }, new[] { "kh", "х" }, new[] { "ph", "ф" },
            new[] { "th", "т" }, new[] { "ts", "ц" }, new[] { "tz", "ц" }, new[] { "ck", "к" }, new[] { "qu", "кв" },
            new[] { "ya", "я" }, new[] { "yu", "ю" }, new[] { "ye", "е" }, new[] { "ia", "ия" }, new[] { "ee", "и" }, new[] { "oo", "у" },
        };

        /// <summary>
        /// A letter's position in this string is its index into Cyrillic, so both must keep 26
        /// entries in the same order.
        /// </summary>
        private const string Latin = "abcdefghijklmnopqrstuvwxyz";
        /// <summary>
        /// c and y never reach this table, and e reaches it only inside a word; several entries are
        /// two letters (j → дж, x → кс).
        /// </summary>
        private static readonly string[] Cyrillic =
            { "а", "б", "к", "д", "е", "ф", "г", "х", "и", "дж", "к", "л", "м", "н", "о", "п", "к", "р", "с", "т", "у", "в", "в", "кс", "и", "з" };

        /// <summary>Латиница по звуку кириллицей: «Nikola Tesla» → «Никола Тесла». Прочие знаки остаются как есть.</summary>
        public static string LatinToCyrillic(string s)
        {
            var sb = new StringBuilder();
            // i advances by the number of source letters consumed, which is more than one after a
            // Sounds match.
            for (int i = 0; i < s.Length; )
            {
                // Matching works on a lowercased copy of the rest of the string, so case never
                // affects the match; only the case of the first source letter decides the output
                // case.
                string low = s.Substring(i).ToLowerInvariant();
                bool upper = char.IsUpper(s[i]);
                // A letter opens a word at the start of the string or after any non-letter, so
                // each word in "Elena York" gets its own initial rule: Элена Йорк.
                bool start = i == 0 || !char.IsLetter(s[i - 1]);
                // FirstOrDefault takes the first pair in array order, which is why longer
                // combinations come before their prefixes: in "Khrushchev", kh → Х and shch → щ
                // give Хрущев; sh would leave "ch" behind.
                string[] pair = Sounds.FirstOrDefault(p => low.StartsWith(p[0], StringComparison.Ordinal));
                string cyr;
                int len = 1;
                // Otherwise one letter is handled: c is ц before e, i or y and к elsewhere
                // ("Cicero" → Цицеро); e at a word start is э; y is й at a word start or before a
                // vowel, else и ("Mary" → Мари); anything else not in Latin is copied.
                if (pair != null) { cyr = pair[1]; len = pair[0].Length; }
                else if (low[0] == 'c') cyr = low.Length > 1 && "eiy".IndexOf(low[1]) >= 0 ? "ц" : "к";
                else if (low[0] == 'e' && start) cyr = "э";
                else if (low[0] == 'y') cyr = start || low.Length > 1 && "aeiou".IndexOf(low[1]) >= 0 ? "й" : "и";
                else if (Latin.IndexOf(low[0]) >= 0) cyr = Cyrillic[Latin.IndexOf(low[0])];
                else cyr = s[i].ToString();
                // Only the first Cyrillic letter is raised, so capital J gives Дж and capital X
                // gives Кс.
                sb.Append(upper ? char.ToUpper(cyr[0]) + cyr.Substring(1) : cyr);
                i += len;
            }
            return sb.ToString();
        }

        /// <summary>Убирает надстрочные знаки: «Νικόλαος» → «Νικολαος».</summary>
        public static string StripMarks(string s)
        {
            // FormD splits each accented letter into its base and combining marks, the filter
            // drops the marks, and FormC recomposes the rest: ό becomes ο. In Cyrillic this also
            // turns й into и and ё into е.
            string d = s.Normalize(NormalizationForm.FormD);
            return new string(d.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray())
                .Normalize(NormalizationForm.FormC);
        }

        /// <summary>День Луны 1…30 гражданской даты в поясе zone: местный день новолуния — первый.</summary>
        public static int LunarDay(DateTime date, double zone, out double jdNewMoonUT)
        {
            // Hour 24 is the next midnight; subtracting zone/24 moves that local midnight to UT:
            // for zone +3 and 10 July this gives 10 July 21:00 UT.
            double endOfDay = Ephemeris.JD(date.Year, date.Month, date.Day, 24) - zone / 24;
            // The 1e-9-day step back keeps a new moon at exactly the next local midnight out of
            // this day.
            jdNewMoonUT = Ephemeris.NewMoonBefore(endOfDay - 1e-9);
            // The new moon is moved to local time and cut to its calendar date; that date is day
            // 1.
            DateTime newMoonDay = Ephemeris.FromJD(jdNewMoonUT + zone / 24).Date;
            // Whole days since that date plus one: a new moon on local 2 July makes 10 July day 9.
            return (int)(date.Date - newMoonDay).TotalDays + 1;
        }

        /// <summary>День Луны в миг jd: возраст Луны в сутках, целая часть плюс один.</summary>
        public static int LunarDayAt(double jdUT, out double jdNewMoonUT, out double ageDays)
        {
            jdNewMoonUT = Ephemeris.NewMoonBefore(jdUT);
            ageDays = jdUT - jdNewMoonUT;
            // An age of 0.2 days gives day 1, and an age of 7.56 days gives day 8.
            return (int)Math.Floor(ageDays) + 1;
        }

        /// <summary>Пояс в часах по общим полям «Долгота» и «Пояс»; how — откуда он взят.</summary>
        public static double ZoneOf(Profile p, out string how)
        {
            // hasLon only picks the wording below; lon is passed on whether or not it parsed.
            bool hasLon = Moment.TryAngle(p.Text(Field.Lon.Key), false, out double lon);
            // TryZone also receives the longitude and reports through lmt whether its result is
            // local mean time; if the zone field fails, the zone is lon/15 hours as mean time, for
            // example 15°E → +1 h.
            if (!Moment.TryZone(p.Text(Field.Zone.Key), lon, out double zone, out bool lmt)) { zone = lon / 15; lmt = true; }
            // The Moment exists only to format the zone through ZoneText.
            var m = new Moment { Zone = zone, IsLmt = lmt };
            // Only a mean-time zone gets the explanation, either the longitude it came from or the
            // note that Greenwich is used because no longitude was given.
            how = lmt
                ? m.ZoneText + (hasLon ? " по долготе " + lon.ToString("0.##", Zodiac.Ru) + "°" : " — долгота не указана, счёт по Гринвичу")
                : m.ZoneText;
            return zone;
        }
    }
}
