using System.Linq;
using Astrograph.Core;
using Xunit;

namespace Astrograph.Tests
{
    /// <summary>The treatise tables that systems compute from, read the way the systems read them.</summary>
    public class TreatiseTests
    {
        /// <summary>Planetary hours: the planets of the third cell of the Ascendant's row are the ripe hours.</summary>
        static Body[] Ripe(int ascSign)
        {
            var row = WestLettersTests.Rows(Book.Get(7), "Правило Лилли").First(r => !r.All(c => c.Header) && Book.Starts(r[0].Text, Zodiac.Glyphs[ascSign]));
            return Planets.Seven.Where(p => row[2].Text.Contains(Planets.Glyph(p))).ToArray();
        }

        [Fact]
        public void LillyTableGivesTheRipeHours()
        {
            Assert.Equal(12, WestLettersTests.Rows(Book.Get(7), "Правило Лилли").Count(r => !r[0].Header));
            Assert.Equal(new[] { Body.Sun, Body.Mars, Body.Jupiter }, Ripe(0));
            Assert.Equal(new[] { Body.Moon, Body.Mars }, Ripe(3));
        }
    }
}
