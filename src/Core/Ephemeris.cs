using System;

namespace Astrograph.Core
{
    /// <summary>
    /// Эфемериды: видимые геоцентрические долготы Солнца, Луны и планет, звёздное время,
    /// дома, новолуния и восходы. Углы — в градусах, моменты — юлианские дни по UT;
    /// тела считаются по TT = UT + ΔT. Алгоритмы — Meeus, «Astronomical Algorithms»:
    /// планеты по укороченному VSOP87, Луна по гл. 47, нутация по гл. 22.
    /// </summary>
    public static partial class Ephemeris
    {
        private const double Rad = Math.PI / 180;
        private const double J2000 = 2451545.0;

        // ------------------------------------------------------------ углы

        /// <summary>Угол в [0, 360).</summary>
        public static double Norm(double deg)
        {
            double r = deg % 360;
            if (r < 0) r += 360;
            // −1e-15 % 360 + 360 rounds to exactly 360.
            return r >= 360 ? 0 : r;
        }

        /// <summary>Кратчайшая дуга a − b со знаком, в (−180, 180].</summary>
        public static double Diff(double a, double b)
        {
            double d = Norm(a - b);
            return d > 180 ? d - 360 : d;
        }

        // ------------------------------------------------------------ время

        /// <summary>Юлианский день гражданской даты (пролептический григорианский календарь) плюс часы.</summary>
        public static double JD(int year, int month, int day, double hours)
        {
            double y = year, m = month;
            if (m <= 2) { y -= 1; m += 12; }
            double a = Math.Floor(y / 100);
            double b = 2 - a + Math.Floor(a / 4);
            return Math.Floor(365.25 * (y + 4716)) + Math.Floor(30.6001 * (m + 1)) + day + b - 1524.5 + hours / 24;
        }

        /// <summary>Юлианский день момента, уже переведённого в UTC.</summary>
        public static double JD(DateTime utc) => JD(utc.Year, utc.Month, utc.Day, utc.TimeOfDay.TotalHours);

        private static readonly DateTime Epoch = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>Дата по юлианскому дню, с точностью до миллисекунды.</summary>
        public static DateTime FromJD(double jd) => Epoch.AddMilliseconds(Math.Round((jd - J2000) * 86400000));

        /// <summary>ΔT = TT − UT в секундах (многочлены Эспенака и Meeus).</summary>
        public static double DeltaT(double year)
        {
            double y = year, t, u;
            if (y < -500 || y >= 2150) { u = (y - 1820) / 100; return -20 + 32 * u * u; }
            if (y < 500) { u = y / 100; return 10583.6 + u * (-1014.41 + u * (33.78311 + u * (-5.952053 + u * (-0.1798452 + u * (0.022174192 + u * 0.0090316521))))); }
            if (y < 1600) { u = (y - 1000) / 100; return 1574.2 + u * (-556.01 + u * (71.23472 + u * (0.319781 + u * (-0.8503463 + u * (-0.005050998 + u * 0.0083572073))))); }
            if (y < 1700) { t = y - 1600; return 120 - 0.9808 * t - 0.01532 * t * t + t * t * t / 7129; }
            if (y < 1800) { t = y - 1700; return 8.83 + t * (0.1603 + t * (-0.0059285 + t * (0.00013336 - t / 1174000))); }
            if (y < 1860) { t = y - 1800; return 13.72 + t * (-0.332447 + t * (0.0068612 + t * (0.0041116 + t * (-0.00037436 + t * (0.0000121272 + t * (-0.0000001699 + t * 0.000000000875)))))); }
            if (y < 1900) { t = y - 1860; return 7.62 + t * (0.5737 + t * (-0.251754 + t * (0.01680668 + t * (-0.0004473624 + t / 233174)))); }
            if (y < 1920) { t = y - 1900; return -2.79 + t * (1.494119 + t * (-0.0598939 + t * (0.0061966 - t * 0.000197))); }
            if (y < 1941) { t = y - 1920; return 21.20 + t * (0.84493 + t * (-0.076100 + t * 0.0020936)); }
            if (y < 1961) { t = y - 1950; return 29.07 + t * (0.407 + t * (-1 / 233.0 + t / 2547)); }
            if (y < 1986) { t = y - 1975; return 45.45 + t * (1.067 + t * (-1 / 260.0 - t / 718)); }
            if (y < 2005) { t = y - 2000; return 63.86 + t * (0.3345 + t * (-0.060374 + t * (0.0017275 + t * (0.000651814 + t * 0.00002373599)))); }
            if (y < 2050) { t = y - 2000; return 62.92 + t * (0.32217 + t * 0.005589); }
            u = (y - 1820) / 100;
            return -20 + 32 * u * u - 0.5628 * (2150 - y);
        }

        /// <summary>Земное время для момента UT.</summary>
        public static double TT(double jdUT) => jdUT + DeltaT(2000 + (jdUT - J2000) / 365.25) / 86400;

        // ------------------------------------------------------- нутация, наклон

        /// <summary>Нутация в долготе и в наклоне, градусы (МАС 1980, гл. 22).</summary>
        private static void Nutation(double jde, out double dPsi, out double dEps)
        {
            double t = (jde - J2000) / 36525;
            double d = (297.85036 + t * (445267.111480 + t * (-0.0019142 + t / 189474))) * Rad;
            double m = (357.52772 + t * (35999.050340 + t * (-0.0001603 - t / 300000))) * Rad;
            double mm = (134.96298 + t * (477198.867398 + t * (0.0086972 + t / 56250))) * Rad;
            double f = (93.27191 + t * (483202.017538 + t * (-0.0036825 + t / 327270))) * Rad;
            double om = (125.04452 + t * (-1934.136261 + t * (0.0020708 + t / 450000))) * Rad;
            double psi = 0, eps = 0;
            for (int i = 0; i < Nut.Length; i += 9)
            {
                double arg = Nut[i] * d + Nut[i + 1] * m + Nut[i + 2] * mm + Nut[i + 3] * f + Nut[i + 4] * om;
                psi += (Nut[i + 5] + Nut[i + 6] * t) * Math.Sin(arg);
                eps += (Nut[i + 7] + Nut[i + 8] * t) * Math.Cos(arg);
            }
            // The table is in units of 0.0001″.
            dPsi = psi / 36000000;
            dEps = eps / 36000000;
        }

        private static double MeanObliquity(double jde)
        {
            double t = (jde - J2000) / 36525;
            return 23.4392911111 + t * (-46.8150 + t * (-0.00059 + t * 0.001813)) / 3600;
        }

        /// <summary>Истинный наклон эклиптики ε₀ + Δε.</summary>
        public static double Obliquity(double jdUT)
        {
            double jde = TT(jdUT);
            Nutation(jde, out _, out double dEps);
            return MeanObliquity(jde) + dEps;
        }

        /// <summary>Истинное (видимое) звёздное время Гринвича, градусы.</summary>
        public static double Gast(double jdUT)
        {
            double t = (jdUT - J2000) / 36525;
            double mean = 280.46061837 + 360.98564736629 * (jdUT - J2000) + t * t * (0.000387933 - t / 38710000);
            double jde = TT(jdUT);
            Nutation(jde, out double dPsi, out double dEps);
            return Norm(mean + dPsi * Math.Cos((MeanObliquity(jde) + dEps) * Rad));
        }

        // ------------------------------------------------------------ VSOP87

        /// <summary>Сумма ряда VSOP87: L, B в радианах, R в а.е.; tau — тысячелетия от J2000.</summary>
        private static double Series(double[][] series, double tau)
        {
            double sum = 0, power = 1;
            foreach (var s in series)
            {
                double part = 0;
                for (int i = 0; i < s.Length; i += 3) part += s[i] * Math.Cos(s[i + 1] + s[i + 2] * tau);
                sum += part * power;
                power *= tau;
            }
            return sum;
        }

        /// <summary>Гелиоцентрические долгота и широта (градусы) и радиус (а.е.) на эклиптике даты.</summary>
        private static void Helio(double[][][] planet, double jde, out double l, out double b, out double r)
        {
            double tau = (jde - J2000) / 365250;
            l = Norm(Series(planet[0], tau) / Rad);
            b = Series(planet[1], tau) / Rad;
            r = Series(planet[2], tau);
        }

        /// <summary>Переход от динамической системы VSOP87 к FK5 (Meeus 32.3), градусы.</summary>
        private static void Fk5(double jde, ref double lon, ref double lat)
        {
            double t = (jde - J2000) / 36525;
            double l1 = (lon - 1.397 * t - 0.00031 * t * t) * Rad;
            lon += (-0.09033 + 0.03916 * (Math.Cos(l1) + Math.Sin(l1)) * Math.Tan(lat * Rad)) / 3600;
            lat += 0.03916 * (Math.Cos(l1) - Math.Sin(l1)) / 3600;
        }

        /// <summary>Истинная геометрическая долгота Солнца (FK5, без нутации и аберрации) и расстояние.</summary>
        private static double SunTrue(double jde, out double r)
        {
            Helio(Earth, jde, out double l, out double b, out r);
            double lon = Norm(l + 180), lat = -b;
            Fk5(jde, ref lon, ref lat);
            return lon;
        }

        /// <summary>Видимая долгота Солнца.</summary>
        public static double Sun(double jdUT)
        {
            double jde = TT(jdUT);
            double lon = SunTrue(jde, out double r);
            Nutation(jde, out double dPsi, out _);
            return Norm(lon + dPsi - 20.4898 / 3600 / r);
        }

        /// <summary>Видимая долгота планеты от Меркурия до Сатурна (Meeus гл. 33).</summary>
        private static double Planet(double[][][] planet, double jdUT)
        {
            double jde = TT(jdUT);
            Helio(Earth, jde, out double l0, out double b0, out double r0);
            double x = 0, y = 0, z = 0, tau = 0;
            // Light time: the planet is taken where it was when the light left it.
            for (int i = 0; i < 3; i++)
            {
                Helio(planet, jde - tau, out double l, out double b, out double r);
                x = r * Math.Cos(b * Rad) * Math.Cos(l * Rad) - r0 * Math.Cos(b0 * Rad) * Math.Cos(l0 * Rad);
                y = r * Math.Cos(b * Rad) * Math.Sin(l * Rad) - r0 * Math.Cos(b0 * Rad) * Math.Sin(l0 * Rad);
                z = r * Math.Sin(b * Rad) - r0 * Math.Sin(b0 * Rad);
                tau = 0.0057755183 * Math.Sqrt(x * x + y * y + z * z);
            }
            double lon = Norm(Math.Atan2(y, x) / Rad), lat = Math.Atan2(z, Math.Sqrt(x * x + y * y)) / Rad;
            // Annual aberration (Meeus 23.2), from the true longitude of the Sun.
            double t = (jde - J2000) / 36525;
            double sun = Norm(l0 + 180);
            double e = 0.016708634 - 0.000042037 * t, pi = 102.93735 + 1.71946 * t;
            lon += (-20.49552 * Math.Cos((sun - lon) * Rad) + e * 20.49552 * Math.Cos((pi - lon) * Rad)) / Math.Cos(lat * Rad) / 3600;
            Fk5(jde, ref lon, ref lat);
            Nutation(jde, out double dPsi, out _);
            return Norm(lon + dPsi);
        }

        // ------------------------------------------------------------ Луна

        /// <summary>
        /// Средние элементы Луны (Meeus 47.1-47.5): долгота L′, элонгация D, аномалии Солнца M
        /// и Луны M′, аргумент широты F — градусы, T — юлианские века от J2000 по TT.
        /// </summary>
        private static void MoonArgs(double t, out double lp, out double d, out double m, out double mp, out double f)
        {
            lp = 218.3164477 + t * (481267.88123421 + t * (-0.0015786 + t * (1 / 538841.0 - t / 65194000)));
            d = 297.8501921 + t * (445267.1114034 + t * (-0.0018819 + t * (1 / 545868.0 - t / 113065000)));
            m = 357.5291092 + t * (35999.0502909 + t * (-0.0001536 + t / 24490000));
            mp = 134.9633964 + t * (477198.8675055 + t * (0.0087414 + t * (1 / 69699.0 - t / 14712000)));
            f = 93.2720950 + t * (483202.0175233 + t * (-0.0036539 + t * (-1 / 3526000.0 + t / 863310000)));
        }

        /// <summary>Видимые долгота и широта Луны (градусы) и расстояние до неё (км).</summary>
        public static void Moon(double jdUT, out double lon, out double lat, out double distKm)
        {
            double jde = TT(jdUT);
            double t = (jde - J2000) / 36525;
            MoonArgs(t, out double lp, out double d, out double m, out double mp, out double f);
            double a1 = 119.75 + 131.849 * t, a2 = 53.09 + 479264.290 * t, a3 = 313.45 + 481266.484 * t;
            double e = 1 - t * (0.002516 + 0.0000074 * t);
            double sl = 3958 * Sin(a1) + 1962 * Sin(lp - f) + 318 * Sin(a2), sr = 0;
            double sb = -2235 * Sin(lp) + 382 * Sin(a3) + 175 * Sin(a1 - f) + 175 * Sin(a1 + f) + 127 * Sin(lp - mp) - 115 * Sin(lp + mp);
            for (int i = 0; i < MoonLR.Length; i += 6)
            {
                double arg = MoonLR[i] * d + MoonLR[i + 1] * m + MoonLR[i + 2] * mp + MoonLR[i + 3] * f;
                // Terms with the Sun's anomaly M shrink with the eccentricity of the Earth's orbit.
                double k = Math.Pow(e, Math.Abs(MoonLR[i + 1]));
                sl += MoonLR[i + 4] * k * Sin(arg);
                sr += MoonLR[i + 5] * k * Math.Cos(arg * Rad);
            }
            for (int i = 0; i < MoonB.Length; i += 5)
            {
                double arg = MoonB[i] * d + MoonB[i + 1] * m + MoonB[i + 2] * mp + MoonB[i + 3] * f;
                sb += MoonB[i + 4] * Math.Pow(e, Math.Abs(MoonB[i + 1])) * Sin(arg);
            }
            Nutation(jde, out double dPsi, out _);
            lon = Norm(lp + sl / 1e6 + dPsi);
            lat = sb / 1e6;
            distKm = 385000.56 + sr / 1000;
        }

        private static double Sin(double deg) => Math.Sin(deg * Rad);

        /// <summary>Видимая долгота Луны.</summary>
        public static double MoonLon(double jdUT)
        {
            Moon(jdUT, out double lon, out _, out _);
            return lon;
        }

        /// <summary>Средний восходящий узел Луны (Meeus 47.7).</summary>
        private static double MeanNode(double jdUT)
        {
            double t = (TT(jdUT) - J2000) / 36525;
            return Norm(125.0445479 + t * (-1934.1362891 + t * (0.0020754 + t * (1 / 467441.0 - t / 60616000))));
        }

        /// <summary>Истинный восходящий узел Луны.</summary>
        public static double TrueNode(double jdUT)
        {
            double t = (TT(jdUT) - J2000) / 36525;
            MoonArgs(t, out _, out double d, out double m, out double mp, out double f);
            return Norm(MeanNode(jdUT) - 1.4979 * Sin(2 * (d - f)) - 0.1500 * Sin(m) - 0.1226 * Sin(2 * d)
                        + 0.1176 * Sin(2 * f) - 0.0801 * Sin(2 * (mp - f)));
        }

        // ------------------------------------------------------------ тела

        /// <summary>Видимая геоцентрическая тропическая долгота тела. Раху — средний узел, Кету — напротив.</summary>
        public static double Lon(Body body, double jdUT)
        {
            switch (body)
            {
                case Body.Sun: return Sun(jdUT);
                case Body.Moon: return MoonLon(jdUT);
                case Body.Mercury: return Planet(Mercury, jdUT);
                case Body.Venus: return Planet(Venus, jdUT);
                case Body.Mars: return Planet(Mars, jdUT);
                case Body.Jupiter: return Planet(Jupiter, jdUT);
                case Body.Saturn: return Planet(Saturn, jdUT);
                case Body.Rahu: return MeanNode(jdUT);
                default: return Norm(MeanNode(jdUT) + 180);
            }
        }

        /// <summary>Скорость по долготе, градусы в сутки; минус — попятное движение.</summary>
        public static double Speed(Body body, double jdUT)
        {
            const double h = 0.05;
            return Diff(Lon(body, jdUT + h), Lon(body, jdUT - h)) / (2 * h);
        }

        // ------------------------------------------------------------ дома

        /// <summary>Асцендент: восточная точка пересечения эклиптики с горизонтом.</summary>
        public static double Asc(double jdUT, double lat, double lon)
        {
            double ramc = (Gast(jdUT) + lon) * Rad, eps = Obliquity(jdUT) * Rad;
            return Norm(Math.Atan2(Math.Cos(ramc), -(Math.Sin(ramc) * Math.Cos(eps) + Math.Tan(lat * Rad) * Math.Sin(eps))) / Rad);
        }

        /// <summary>Середина неба.</summary>
        public static double Mc(double jdUT, double lon)
        {
            double ramc = (Gast(jdUT) + lon) * Rad, eps = Obliquity(jdUT) * Rad;
            return Norm(Math.Atan2(Math.Sin(ramc), Math.Cos(ramc) * Math.Cos(eps)) / Rad);
        }

        /// <summary>
        /// Куспиды домов Плацидуса: [0] — асцендент, [3] — IC, [6] — десцендент, [9] — MC.
        /// Каждый раз новый массив. За полярным кругом, где Плацидус не определён, — равные дома от асцендента.
        /// </summary>
        public static double[] Placidus(double jdUT, double lat, double lon)
        {
            var h = new double[12];
            double ramc = Gast(jdUT) + lon, eps = Obliquity(jdUT) * Rad, phi = lat * Rad;
            h[0] = Asc(jdUT, lat, lon);
            h[9] = Mc(jdUT, lon);
            // Cusps 11 and 12 trisect the diurnal semi-arc, cusps 2 and 3 the nocturnal one.
            double[] part = { 1 / 3.0, 2 / 3.0, 2 / 3.0, 1 / 3.0 }, start = { 30, 60, 120, 150 };
            int[] cusp = { 10, 11, 1, 2 };
            bool ok = true;
            for (int k = 0; k < 4; k++)
            {
                bool above = k < 2;
                double ra = ramc + start[k], l = 0;
                for (int i = 0; i < 50; i++)
                {
                    l = Math.Atan2(Math.Sin(ra * Rad), Math.Cos(ra * Rad) * Math.Cos(eps));
                    double x = Math.Tan(phi) * Math.Tan(Math.Asin(Math.Sin(eps) * Math.Sin(l)));
                    if (Math.Abs(x) >= 1) { ok = false; break; }
                    double ad = Math.Asin(x) / Rad;
                    double next = above ? ramc + part[k] * (90 + ad) : ramc + 180 - part[k] * (90 - ad);
                    if (Math.Abs(next - ra) < 1e-9) break;
                    ra = next;
                }
                h[cusp[k]] = Norm(l / Rad);
            }
            if (!ok || lat >= 66 || lat <= -66)
                for (int i = 0; i < 12; i++) h[i] = Norm(h[0] + 30 * i);
            else
            {
                h[3] = Norm(h[9] + 180);
                h[6] = Norm(h[0] + 180);
                h[4] = Norm(h[10] + 180); h[5] = Norm(h[11] + 180);
                h[7] = Norm(h[1] + 180); h[8] = Norm(h[2] + 180);
            }
            return h;
        }

        // ------------------------------------------------------------ сидерика

        /// <summary>Аянамша Лахири: 23°14′43.9″ на 1956.0 плюс общая прецессия по долготе.</summary>
        public static double Ayanamsa(double jdUT)
        {
            Func<double, double> precession = jd => { double t = (jd - J2000) / 36525; return (5029.0966 * t + 1.11113 * t * t - 0.000006 * t * t * t) / 3600; };
            return 23.245524743 + precession(TT(jdUT)) - precession(2435553.5);
        }

        /// <summary>Сидерическая долгота по тропической.</summary>
        public static double Sidereal(double tropicalLon, double jdUT) => Norm(tropicalLon - Ayanamsa(jdUT));

        // ------------------------------------------------------------ события

        /// <summary>Первый момент не раньше jdFrom, когда Солнце приходит на долготу lon.</summary>
        public static double SunReaches(double lon, double jdFromUT)
        {
            double jd = jdFromUT + Norm(lon - Sun(jdFromUT)) / 0.98564736;
            for (int i = 0; i < 30; i++)
            {
                double step = Diff(lon, Sun(jd)) / 0.98564736;
                jd += step;
                if (Math.Abs(step) < 1e-9) break;
            }
            // A start just past the crossing wants the next year's one.
            return jd < jdFromUT - 1e-6 ? SunReaches(lon, jdFromUT + 1) : jd;
        }

        /// <summary>Момент, ближайший к jdNear, когда Луна отходит от Солнца на elongation градусов.</summary>
        public static double Phase(double elongation, double jdNearUT)
        {
            double jd = jdNearUT;
            for (int i = 0; i < 30; i++)
            {
                double step = Diff(MoonLon(jd) - Sun(jd), elongation) / 12.190749;
                jd -= step;
                if (Math.Abs(step) < 1e-9) break;
            }
            return jd;
        }

        /// <summary>Последнее новолуние не позже jd.</summary>
        public static double NewMoonBefore(double jdUT)
        {
            double nm = Phase(0, jdUT - Norm(MoonLon(jdUT) - Sun(jdUT)) / 12.190749);
            if (nm > jdUT) nm = Phase(0, nm - 29.530589);
            double next = Phase(0, nm + 29.530589);
            return next <= jdUT ? next : nm;
        }

        /// <summary>Первое новолуние после jd.</summary>
        public static double NewMoonAfter(double jdUT) => Phase(0, NewMoonBefore(jdUT) + 29.530589);

        /// <summary>Высота Солнца над горизонтом, градусы.</summary>
        private static double SunAltitude(double jdUT, double lat, double lon)
        {
            double l = Sun(jdUT) * Rad, eps = Obliquity(jdUT) * Rad;
            double ra = Math.Atan2(Math.Cos(eps) * Math.Sin(l), Math.Cos(l)), dec = Math.Asin(Math.Sin(eps) * Math.Sin(l));
            double ha = (Gast(jdUT) + lon) * Rad - ra;
            return Math.Asin(Math.Sin(lat * Rad) * Math.Sin(dec) + Math.Cos(lat * Rad) * Math.Cos(dec) * Math.Cos(ha)) / Rad;
        }

        /// <summary>
        /// Первый восход (rise) или заход Солнца в сутки после jdFrom, когда центр диска проходит
        /// высоту altitude. Нет события в эти сутки — NaN.
        /// </summary>
        public static double SunRiseSet(double jdFromUT, double lat, double lon, bool rise, double altitude)
        {
            const double step = 1 / 144.0;
            double a = jdFromUT, ha = SunAltitude(a, lat, lon) - altitude;
            for (int i = 1; i <= 144; i++)
            {
                double b = jdFromUT + i * step, hb = SunAltitude(b, lat, lon) - altitude;
                if (rise ? ha < 0 && hb >= 0 : ha >= 0 && hb < 0)
                {
                    for (int k = 0; k < 40; k++)
                    {
                        double mid = (a + b) / 2, hm = SunAltitude(mid, lat, lon) - altitude;
                        if ((hm < 0) == (ha < 0)) { a = mid; ha = hm; } else b = mid;
                    }
                    return (a + b) / 2;
                }
                a = b; ha = hb;
            }
            return double.NaN;
        }
    }
}
