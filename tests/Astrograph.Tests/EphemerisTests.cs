/*
 * Tests the ephemeris: reference positions of the Moon, Sun and Venus, sidereal time, Julian day
 * conversions, angle wrapping, solar crossings, new moons, sunrise, and chart angles and houses.
 */
using System;
using Astrograph.Core;
using Xunit;

namespace Astrograph.Tests
{
    public class EphemerisTests
    {
        /// <summary>The Meeus examples that SelfCheck prints, shifted to UT as it shifts them.</summary>
        [Fact]
        public void MeeusReferenceValues()
        {
            // DeltaT seconds divided by 86400 are days; subtracting them turns each reference TT
            // instant into the UT these methods take.
            Ephemeris.Moon(2448724.5 - Ephemeris.DeltaT(1992.28) / 86400, out double lon, out double lat, out double r);
            // Diff times 60 is in arcminutes, so the tolerance here is 0.03′.
            Assert.InRange(Ephemeris.Diff(lon, 133.167265) * 60, -0.03, 0.03);
            Assert.Equal(-3.2291, lat, 3);
            Assert.InRange(r, 368409, 368410.5);
            // The generic Lon must give exactly the Moon's own longitude.
            Assert.Equal(lon, Ephemeris.Lon(Body.Moon, 2448724.5 - Ephemeris.DeltaT(1992.28) / 86400));
            Assert.InRange(Ephemeris.Diff(Ephemeris.Sun(2448908.5 - Ephemeris.DeltaT(1992.78) / 86400), 199.90895) * 60, -0.3, 0.3);
            Assert.InRange(Ephemeris.Diff(Ephemeris.Lon(Body.Venus, 2448976.5 - Ephemeris.DeltaT(1992.97) / 86400), 313.08102) * 60, -0.05, 0.05);
            Assert.Equal(197.6922, Ephemeris.Gast(2446895.5), 3);
        }

        [Fact]
        public void JulianDayBothWays()
        {
            // The third argument is decimal places: 19.44 h must land on .31 of the day.
            Assert.Equal(2436116.31, Ephemeris.JD(1957, 10, 4, 19.44), 6);
            Assert.Equal(2451545.0, Ephemeris.JD(new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)));
            // End of day is the next midnight.
            Assert.Equal(Ephemeris.JD(1856, 7, 11, 0), Ephemeris.JD(1856, 7, 10, 24));
            Assert.Equal(new DateTime(1856, 7, 10, 12, 0, 0), Ephemeris.FromJD(Ephemeris.JD(1856, 7, 10, 12)));
            Assert.Equal(new DateTime(1600, 3, 1, 6, 30, 0), Ephemeris.FromJD(Ephemeris.JD(1600, 3, 1, 6.5)));
        }

        [Fact]
        public void NormAndDiffWrapAround()
        {
            Assert.Equal(330, Ephemeris.Norm(-30), 9);
            Assert.Equal(0, Ephemeris.Norm(720));
            // −1e-15 plus 360 rounds to exactly 360 in double, so Norm must still return a value
            // below 360.
            Assert.True(Ephemeris.Norm(-1e-15) < 360);
            // Diff is the shortest signed difference a − b: 10 − 350 is +20.
            Assert.Equal(20, Ephemeris.Diff(10, 350), 9);
            Assert.Equal(-20, Ephemeris.Diff(350, 10), 9);
            // A difference of exactly 180 comes out as +180, not −180.
            Assert.Equal(180, Ephemeris.Diff(180, 0));
        }

        static DateTime At(double jd) => Ephemeris.FromJD(jd);

        [Fact]
        public void SunCrossingNewMoonAndSunrise()
        {
            // 立春 1856: 04.02.1856 13:48 UT; searched from the next day, the next year's one.
            double lichun = Ephemeris.SunReaches(315, Ephemeris.JD(1856, 1, 20, 0));
            Assert.InRange((At(lichun) - new DateTime(1856, 2, 4, 13, 48, 0)).TotalMinutes, -5, 5);
            // Searching from one day after a crossing finds the next year's crossing, so the
            // search only runs forward.
            Assert.Equal(1857, At(Ephemeris.SunReaches(315, lichun + 1)).Year);

            // The same hour offset is added back at the sunrise check to read local time.
            double birth = Ephemeris.JD(1856, 7, 10, 0) - 1.02111 / 24;
            double nm = Ephemeris.NewMoonBefore(birth);
            Assert.InRange((At(nm) - new DateTime(1856, 7, 2, 9, 30, 0)).TotalMinutes, -5, 5);
            // Searching forward from a day earlier must find the same new moon.
            Assert.Equal(Ephemeris.NewMoonAfter(nm - 1), nm, 6);
            // At new moon the lunar and solar longitudes coincide.
            Assert.Equal(0, Ephemeris.Diff(Ephemeris.MoonLon(nm), Ephemeris.Sun(nm)), 5);

            // The arguments are latitude, longitude, rise and the standard altitude of −0.8333°.
            double rise = Ephemeris.SunRiseSet(birth, 44.5667, 15.3167, true, -0.8333);
            Assert.Equal("04:24", At(rise + 1.02111 / 24).ToString("HH:mm"));
            // No sunset at the pole in June.
            Assert.True(double.IsNaN(Ephemeris.SunRiseSet(Ephemeris.JD(2020, 6, 21, 0), 89, 0, false, -0.8333)));
        }

        [Fact]
        public void TeslaChartAnglesAndHouses()
        {
            var c = Chart.Of(Moment.Of(new DateTime(1856, 7, 10), 1 + 76 / 3600.0, 44 + 34 / 60.0, 15 + 19 / 60.0));
            Assert.InRange(Ephemeris.Diff(c.Asc, 32.857) * 60, -0.1, 0.1);
            Assert.InRange(Ephemeris.Diff(c.Mc, 286.655) * 60, -0.1, 0.1);
            // Day false means the Sun is below the horizon at this moment.
            Assert.False(c.Day);
            var h = Ephemeris.Placidus(c.M.JdUT, c.M.Lat, c.M.Lon);
            // The first cusp equals the Ascendant and the fourth equals MC + 180.
            Assert.Equal(c.Asc, h[0], 9);
            Assert.Equal(Ephemeris.Norm(c.Mc + 180), h[3], 9);
            // Each call returns a new array, so a caller may change it.
            Assert.NotSame(h, Ephemeris.Placidus(c.M.JdUT, c.M.Lat, c.M.Lon));
            // Beyond the polar circle: equal houses from the Ascendant.
            var polar = Ephemeris.Placidus(c.M.JdUT, 70, c.M.Lon);
            // At 70° latitude the cusps fall back to equal 30° steps from the Ascendant.
            Assert.Equal(Ephemeris.Norm(polar[0] + 30), polar[1], 9);
        }
    }
}
