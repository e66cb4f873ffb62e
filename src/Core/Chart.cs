using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Astrograph.Core
{
    /// <summary>
    /// Рождение как оно есть — в одном месте, чтобы все двадцать девять
    /// систем смотрели на один и тот же небесный снимок.
    /// </summary>
    public sealed class Moment
    {
        public DateTime Local;
        public double Zone;            // UTC+z, в часах
        public double Lat, Lon;        // в градусах; восток положителен
        public string Place;
        public double JdUT;

        public static Moment Of(DateTime local, double zone, double lat, double lon, string place = null) =>
            new Moment { Local = local, Zone = zone, Lat = lat, Lon = lon, Place = place, JdUT = Ephemeris.JD(local.Year, local.Month, local.Day, local.TimeOfDay.TotalHours) - zone / 24 };

        public DateTime Utc => Ephemeris.FromJD(JdUT);

        /// <summary>Местное среднее время: без часового пояса и без поправки уравнения времени.</summary>
        public DateTime Lmt => Ephemeris.FromJD(JdUT + Lon / 360);

        /// <summary>Истинное солнечное время в месте: часы отмечают прохождение по меридиану.</summary>
        public DateTime TrueSolar => Ephemeris.FromJD(JdUT + Lon / 360 + EquationOfTime(JdUT) / 1440);

        /// <summary>Уравнение времени, минуты (стандартная формула).</summary>
        public static double EquationOfTime(double jdUT)
        {
            double t = (Ephemeris.TT(jdUT) - 2451545.0) / 36525.0;
            double l0 = (280.46646 + 36000.76983 * t) * (Math.PI / 180);
            double m = (357.52911 + 35999.05029 * t) * (Math.PI / 180);
            double e = 0.016708634 - 0.000042037 * t;
            double y = Math.Tan(Ephemeris.Obliquity(jdUT) * (Math.PI / 180) / 2);
            y *= y;
            double eot = y * Math.Sin(2 * l0) - 2 * e * Math.Sin(m) + 4 * e * y * Math.Sin(m) * Math.Cos(2 * l0)
                         - 0.5 * y * y * Math.Sin(4 * l0) - 1.25 * e * e * Math.Sin(2 * m);
            // Converts radians to degrees and then to minutes of time, at 4 minutes per degree.
            return eot / (Math.PI / 180) * 4;
        }

        public string ZoneText
        {
            get
            {
                // An LMT moment is shown in words instead of a UTC offset.
                if (IsLmt) return "местное среднее время";
                int mins = (int)Math.Round(Zone * 60);
                // Whole minutes of the offset are shown only when they are not zero: 5.5 →
                // "UTC+5:30", 3 → "UTC+3".
                return "UTC" + (mins >= 0 ? "+" : "−") + Math.Abs(mins) / 60 + (Math.Abs(mins) % 60 != 0 ? ":" + (Math.Abs(mins) % 60).ToString("00") : "");
            }
        }

        public bool IsLmt;

        public override string ToString() => $"{Local:dd.MM.yyyy HH:mm} ({ZoneText})" + (string.IsNullOrEmpty(Place) ? "" : ", " + Place);

        // ------------------------------------------------------ ввод координат

        /// <summary>"55°45′07″ ю. ш." | "55.751" | "37°37′41″ в. д." → градусы со знаком (восток и север — плюс).</summary>
        public static bool TryAngle(string s, bool latitude, out double v)
        {
            v = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            string t = s.Trim().ToLowerInvariant();
            int sign = 1;
            // A leading minus and a hemisphere letter both flip the sign, so "-10 ю. ш." ends up
            // positive.
            if (t.StartsWith("-") || t.StartsWith("−")) { sign = -1; t = t.Substring(1); }
            // Hemisphere letters are matched only at the start or the end, in Russian or English:
            // "ю"/"s" for latitude, "з"/"w" for longitude.
            if (Regex.IsMatch(t, latitude ? @"(ю|s)\.?\s*(ш\.?)?\s*$|^(ю|s)\b" : @"(з|w)\.?\s*(д\.?)?\s*$|^(з|w)\b"))
                sign = -sign;
            MatchCollection nums = Regex.Matches(t, @"\d+(?:[.,]\d+)?");
            if (nums.Count == 0) return false;
            double[] p = nums.Cast<Match>().Select(m => double.Parse(m.Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // Up to three numbers are read as degrees, minutes and seconds; further numbers are
            // ignored. For example, 55 45 07 → 55.7519.
            double deg = p[0] + (p.Length > 1 ? p[1] / 60 : 0) + (p.Length > 2 ? p[2] / 3600 : 0);
            // Only the total is range checked; minutes or seconds of 60 and above are accepted.
            if (deg > (latitude ? 90 : 180)) return false;
            v = sign * deg;
            return true;
        }

        /// <summary>"+3", "-4:30", "UTC+5", "LMT", "МСВ" → часы к UTC; местное время возвращает lmt=true.</summary>
        public static bool TryZone(string s, double lon, out double zone, out bool lmt)
        {
            lmt = false;
            zone = 0;
            string t = (s ?? "").Trim().ToUpperInvariant().Replace("−", "-");
            // An empty value or a local-time marker gives mean local time from the longitude, at
            // one hour per 15°: for example, 37.5° E → +2.5.
            if (t.Length == 0 || t == "LMT" || t.StartsWith("МЕСТ") || t == "МСВ")
            {
                lmt = true;
                zone = lon / 15;
                return true;
            }
            // A bare "UTC" or "GMT" leaves an empty string and is read as zone 0.
            t = t.Replace("UTC", "").Replace("GMT", "").Replace("UT", "").Trim();
            if (t.Length == 0) return true;
            Match m = Regex.Match(t, @"^([+-]?)(\d{1,2})(?::(\d{2})|[.,](\d+))?$");
            if (!m.Success) return false;
            zone = int.Parse(m.Groups[2].Value);
            if (m.Groups[3].Success) zone += int.Parse(m.Groups[3].Value) / 60.0;
            if (m.Groups[4].Success) zone += double.Parse("0." + m.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
            if (m.Groups[1].Value == "-") zone = -zone;
            // Offsets beyond ±14 h are rejected, though zone has already been set.
            return Math.Abs(zone) <= 14;
        }
    }

    /// <summary>Карта: долготы и скорости планет, асцендент и середина неба.</summary>
    public sealed class Chart
    {
        public Moment M;
        /// <summary>
        /// Indexed by (int)Body; Planets.Nine fills all nine slots, and Lon[0] is read as the Sun
        /// below.
        /// </summary>
        public readonly double[] Lon = new double[9];
        public readonly double[] Speed = new double[9];
        public double Asc, Mc;

        public static Chart Of(Moment m)
        {
            var c = new Chart { M = m };
            foreach (Body b in Planets.Nine)
            {
                c.Lon[(int)b] = Ephemeris.Lon(b, m.JdUT);
                c.Speed[(int)b] = Ephemeris.Speed(b, m.JdUT);
            }
            c.Asc = Ephemeris.Asc(m.JdUT, m.Lat, m.Lon);
            c.Mc = Ephemeris.Mc(m.JdUT, m.Lon);
            return c;
        }

        public double this[Body b] => Lon[(int)b];

        /// <summary>Ретроградна ли. Раху и Кету по определению идут назад.</summary>
        public bool Retro(Body b) => b != Body.Rahu && b != Body.Ketu && Speed[(int)b] < 0;

        public int Sign(Body b) => Zodiac.Sign(Lon[(int)b]);

        /// <summary>День или ночь: выше ли горизонта Солнце.</summary>
        public bool Day => Ephemeris.Norm(Lon[0] - Asc) >= 180;

        /// <summary>
        /// Целознаковый дом: 1-й — знак восхождения, 2-й — следующий, и дальше по порядку.
        /// </summary>
        public int WholeSignHouse(double lon) => (Zodiac.Sign(lon) - Zodiac.Sign(Asc) + 12) % 12 + 1;

        /// <summary>Равнодомие: от градуса восхождения.</summary>
        public int EqualHouse(double lon) => (int)(Ephemeris.Norm(lon - Asc) / 30) + 1;

        public double Ayanamsa => Ephemeris.Ayanamsa(M.JdUT);
        public double Sid(Body b) => Ephemeris.Sidereal(Lon[(int)b], M.JdUT);
        public double SidAsc => Ephemeris.Sidereal(Asc, M.JdUT);
    }
}
