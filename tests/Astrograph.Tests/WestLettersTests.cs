/*
 * Tests WestLetters helpers, then the treatise tables of books 2 and 6. The helpers cover abjad
 * values and script checks, Latin-to-Cyrillic spelling by sound, stripping Greek marks, lunar
 * days, and a zone read from profile fields. Rows, which walks the table blocks of an H3 section,
 * is shared with TreatiseTests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Astrograph.Core;
using Astrograph.Systems;
using Xunit;

namespace Astrograph.Tests
{
    public class WestLettersTests
    {
        [Fact]
        public void AbjadCountsArabicLettersAndSkipsTheRest()
        {
            // Abjad returns a negative number for characters it skips, so only values of zero or
            // more are summed. The four letters add up to 92.
            Assert.Equal(92, "محمد".Select(WestLetters.Abjad).Where(v => v >= 0).Sum());
            // Alef with hamza counts as alef (1), and ta marbuta counts as 5. A vowel mark and a
            // Latin letter come back negative.
            Assert.Equal(1, WestLetters.Abjad('أ'));
            Assert.Equal(5, WestLetters.Abjad('ة'));
            Assert.Equal(1000, WestLetters.Abjad('غ'));
            Assert.True(WestLetters.Abjad('َ') < 0);
            Assert.True(WestLetters.Abjad('a') < 0);
            Assert.True("محمد".All(WestLetters.IsArabic));
            Assert.False(WestLetters.IsArabic('м'));
        }

        [Fact]
        public void LatinIsReadBySound()
        {
            // Spelling goes by sound: "Th" gives Т, "Ch" gives Ч, "C" before e or i gives Ц, an
            // initial "E" gives Э and an initial "Y" gives Й.
            Assert.Equal("Никола Тесла", WestLetters.LatinToCyrillic("Nikola Tesla"));
            Assert.Equal("Томас Эдисон", WestLetters.LatinToCyrillic("Thomas Edison"));
            Assert.Equal("Чарлотта Цецилия", WestLetters.LatinToCyrillic("Charlotta Cecilia"));
            Assert.Equal("Йорк", WestLetters.LatinToCyrillic("York"));
            Assert.True(WestLetters.IsLatin('N'));
            Assert.False(WestLetters.IsLatin('Н'));
        }

        [Fact]
        public void GreekLosesItsMarks()
        {
            // Accents and breathing marks are removed, leaving the bare Greek letters.
            Assert.Equal("Νικολαος", WestLetters.StripMarks("Νικόλαος"));
            Assert.Equal("αγαπη", WestLetters.StripMarks("ἀγάπη"));
            Assert.True("ἀγάπη".All(WestLetters.IsGreek));
            Assert.False(WestLetters.IsGreek('·'));
        }

        [Fact]
        public void LunarDayCountsFromTheLocalDayOfTheNewMoon()
        {
            // New moon 02.07.1856 09:30 UT: day 1 is 2 July, so 10 July is day 9.
            Assert.Equal(9, WestLetters.LunarDay(new DateTime(1856, 7, 10), 1.02, out double nm));
            Assert.Equal(new DateTime(1856, 7, 2), Ephemeris.FromJD(nm).Date);
            // At the birth moment the Moon is 7.56 days old: the eighth day.
            Assert.Equal(8, WestLetters.LunarDayAt(Ephemeris.JD(1856, 7, 10, 0) - 1.02 / 24, out _, out double age));
            Assert.Equal(7.56, age, 2);
        }

        [Fact]
        public void ZoneComesFromTheSharedFields()
        {
            var p = new Profile();
            p[Field.Lon.Key] = "15°19′ в."; p[Field.Zone.Key] = "LMT";
            // LMT yields longitude / 15 hours, and the explanation prints the longitude with a
            // comma decimal (15,32°).
            Assert.Equal((15 + 19 / 60.0) / 15, WestLetters.ZoneOf(p, out string how), 9);
            Assert.StartsWith("местное среднее время по долготе 15,32°", how);
            p[Field.Zone.Key] = "+3";
            Assert.Equal(3, WestLetters.ZoneOf(p, out how));
            Assert.Equal("UTC+3", how);
        }

        /// <summary>Table rows under the first H3 starting with h3, up to the next heading, as the systems read them.</summary>
        internal static List<List<TableCell>> Rows(Book b, string h3)
        {
            // Here an H2 or H3 ends the section, unlike Under in TreatiseTests, which stops at H1
            // or H3. Rows from all tables in the section are joined.
            var rows = new List<List<TableCell>>();
            bool inside = false;
            foreach (var k in b.Blocks)
            {
                if (k.Kind == BlockKind.H2 || k.Kind == BlockKind.H3)
                {
                    if (inside) break;
                    inside = k.Kind == BlockKind.H3 && Book.Starts(k.Text, h3);
                }
                else if (inside && k.Kind == BlockKind.Table) rows.AddRange(k.Rows);
            }
            return rows;
        }

        [Fact]
        public void HisabTreatiseHoldsTwelveCorrespondenceTables()
        {
            var b = Book.Get(2);
            for (int s = 1; s <= 12; s++)
            {
                // The sign headings are "1. name" through "12. name", so s - 1 indexes the Zodiac
                // arrays.
                var rows = Rows(b, s + ". " + Zodiac.Names[s - 1]);
                Assert.NotEmpty(rows);
                // Each row holds label and value pairs, so it has an even cell count and no header
                // cells.
                Assert.All(rows, r => Assert.True(r.Count % 2 == 0 && !r.Any(c => c.Header)));
                // Flattens the cells, finds the "Хозяин" label and takes the next cell, whose
                // first word must be the name of the sign's ruler.
                Assert.Equal(Planets.Name(Zodiac.Ruler[s - 1]), rows.SelectMany(r => r).SkipWhile(c => c.Text != "Хозяин").ElementAt(1).Text.Split(' ')[0]);
            }
        }

        [Fact]
        public void SpiritoTreatiseHoldsKingsSpheresAndProphets()
        {
            var b = Book.Get(6);
            // Each tuple gives a section, its expected number of data rows and the minimum cells
            // per row.
            foreach (var (h3, count, cells) in new[] { ("Двадцать вопросов и двадцать Королей", 20, 4), ("Двенадцать Знаков-Сфер", 12, 5), ("Двадцать Пророков", 20, 3) })
            {
                var data = Rows(b, h3).Where(r => !r[0].Header).ToList();
                // The first column must number the rows 1 through count in order.
                Assert.Equal(Enumerable.Range(1, count).Select(n => n.ToString()), data.Select(r => r[0].Text));
                Assert.All(data, r => Assert.True(r.Count >= cells && r.Skip(1).All(c => c.Text.Length > 0)));
            }
        }
    }
}
