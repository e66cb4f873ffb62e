/*
 * Tests that Profile turns birth fields into a moment and persists its values between sessions.
 * The moment holds latitude and longitude (degrees and minutes with a hemisphere letter, or a
 * signed decimal), a zone given as LMT or an offset, and a UT Julian day. Birth builds a profile
 * with every birth field registered and filled. Each test overrides one argument and calls
 * NeedBirth, which throws NeedInput naming the field that is missing or unreadable. The last test
 * writes the real profile file through Save and reads it back with Load.
 */
using System;
using System.IO;
using Astrograph.Core;
using Xunit;

namespace Astrograph.Tests
{
    public class ProfileTests
    {
        /// <summary>
        /// The defaults give a complete LMT birth at local midnight, so a test can change one field
        /// and any failure points at that field.
        /// </summary>
        static Profile Birth(string date = "10.07.1856", string time = "00:00", string lat = "44°34′ с.", string lon = "15°19′ в.", string zone = "LMT")
        {
            var p = new Profile();
            // Registers all birth fields before assigning them, the same order the persistence
            // test uses.
            foreach (var f in Field.Birth) p.Register(f);
            p[Field.Date.Key] = date; p[Field.Time.Key] = time; p[Field.Lat.Key] = lat; p[Field.Lon.Key] = lon; p[Field.Zone.Key] = zone;
            return p;
        }

        [Fact]
        public void ReadsTheBirthMoment()
        {
            var m = Birth().NeedBirth();
            // Degrees and minutes become decimal degrees: 44°34′ is 44 + 34/60 ≈ 44.5667. The
            // comparison uses 9 decimal places.
            Assert.Equal(44 + 34 / 60.0, m.Lat, 9);
            Assert.Equal(15 + 19 / 60.0, m.Lon, 9);
            Assert.True(m.IsLmt);
            // With LMT the zone in hours is longitude / 15: 15.3167 / 15 ≈ 1.021 h.
            Assert.Equal(m.Lon / 15, m.Zone, 9);
            // JdUT is the Julian day of the local clock time minus the zone converted to days, so
            // local midnight becomes about 1.02 h earlier in UT.
            Assert.Equal(Ephemeris.JD(1856, 7, 10, 0) - m.Zone / 24, m.JdUT, 9);
            Assert.Equal("местное среднее время", m.ZoneText);
        }

        /// <summary>
        /// Accepted forms include a bare sign, a "UTC" prefix with a Unicode minus sign, and
        /// hours:minutes, where 5:30 gives 5.5.
        /// </summary>
        [Theory]
        [InlineData("+3", 3)]
        [InlineData("UTC−5", -5)]
        [InlineData("+5:30", 5.5)]
        public void ReadsZones(string zone, double hours)
        {
            var m = Birth(zone: zone).NeedBirth();
            Assert.False(m.IsLmt);
            Assert.Equal(hours, m.Zone, 9);
        }

        [Fact]
        public void ReadsSouthAndWest()
        {
            // The "ю." suffix makes a latitude negative, and a plain signed decimal is taken as it
            // stands, so -70.65 gives a west longitude.
            var m = Birth(lat: "33°52′ ю.", lon: "-70.65").NeedBirth();
            Assert.Equal(-(33 + 52 / 60.0), m.Lat, 9);
            Assert.Equal(-70.65, m.Lon, 9);
        }

        [Fact]
        public void MissingOrUnreadableInputNamesTheField()
        {
            // Only the empty date message is checked in full. The others are checked by prefix:
            // 32.13 is an impossible day and month, 25:00 an out-of-range hour, and +15 a zone
            // outside the accepted range.
            Assert.Equal("Укажите поле «Дата рождения» в виде ДД.ММ.ГГГГ.", Assert.Throws<NeedInput>(() => Birth(date: "").NeedBirth()).Message);
            Assert.StartsWith("Не удалось прочесть дату в поле «Дата рождения»", Assert.Throws<NeedInput>(() => Birth(date: "32.13.1856").NeedBirth()).Message);
            Assert.StartsWith("Укажите поле «Время»", Assert.Throws<NeedInput>(() => Birth(time: "25:00").NeedBirth()).Message);
            Assert.StartsWith("Не удалось прочесть широту", Assert.Throws<NeedInput>(() => Birth(lat: "север").NeedBirth()).Message);
            Assert.StartsWith("Не удалось прочесть пояс", Assert.Throws<NeedInput>(() => Birth(zone: "+15").NeedBirth()).Message);
        }

        [Fact]
        public void KeepsValuesBetweenSessions()
        {
            // The test uses the real profile file, so it keeps the old bytes and restores them, or
            // deletes the file, in finally.
            var file = Path.Combine(Profile.Folder, "profile.txt");
            var before = File.Exists(file) ? File.ReadAllBytes(file) : null;
            try
            {
                var p = new Profile();
                p.Register(Field.Name); p.Register(Field.Question);
                p[Field.Name.Key] = "Михаил Пупин";
                // A value holding several '=' signs must come back whole after a round trip.
                p[Field.Question.Key] = "a=b=c?";
                // "theme" is never registered, yet it is saved and read back.
                p["theme"] = "Parchment";
                p.Save();

                var q = Profile.Load();
                Assert.Equal("a=b=c?", q[Field.Question.Key]);
                Assert.Equal("Parchment", q["theme"]);
                // Name is read back only after it has been registered on the loaded profile.
                q.Register(Field.Name);
                Assert.Equal("Михаил Пупин", q[Field.Name.Key]);
            }
            finally
            {
                if (before == null) File.Delete(file); else File.WriteAllBytes(file, before);
            }
        }
    }
}
