/*
 * Computes positions and times with Ephemeris, Chart, China and Moment for fixed dates, and writes
 * each result next to its expected value into one UTF-8 text report. Nothing is compared
 * automatically; the reader checks the printed differences and the «надо» figures. Every line is
 * built in one StringBuilder and written once at the end, so an exception from any calculation
 * leaves no report.
 */
using System;
using System.IO;
using System.Text;

namespace Astrograph.Core
{
    /// <summary>Сверка с эталонными значениями. Отчёт пишется в указанный файл.</summary>
    public static class SelfCheck
    {
        public static void Run(string file)
        {
            var sb = new StringBuilder();
            // Formats a result and its reference with four decimals, plus their Ephemeris.Diff
            // scaled by 60 and shown with a forced sign and ′.
            Func<double, double, string> d = (got, want) =>
                got.ToString("0.0000") + "  (надо " + want.ToString("0.0000") + ", Δ " + (Ephemeris.Diff(got, want) * 60).ToString("+0.00;-0.00") + "′)";

            // Эталонные даты для Луны, Солнца, Венеры и звёздного времени.
            double jFull = 2448724.5, jNov = 2448908.5, jVen = 2448976.5;
            // Each ephemeris call gets the reference JD shifted by DeltaT for that fractional year
            // divided by 86400, the number of seconds in a day.
            Ephemeris.Moon(jFull - Ephemeris.DeltaT(1992.28) / 86400, out double lunF, out double mlatF, out double rF);
            sb.AppendLine("Луна 1992-04-12: λ " + d(lunF, 133.167265) + "  β " + mlatF.ToString("0.0000") + " (надо −3.2291)  r " + rF.ToString("0") + " (надо 368409.7)");
            sb.AppendLine("Солнце 1992-10-13: " + d(Ephemeris.Sun(jNov - Ephemeris.DeltaT(1992.78) / 86400), 199.90895));
            sb.AppendLine("Венера 1992-12-20: " + d(Ephemeris.Lon(Body.Venus, jVen - Ephemeris.DeltaT(1992.97) / 86400), 313.08102));
            sb.AppendLine("Звёздное время 1987-04-10: " + Ephemeris.Gast(2446895.5).ToString("0.0000") + " (среднее 197.6932, истинное на −0.0012 меньше)");

            // The zone argument is one hour plus 76 seconds; latitude 44 + 34/60 ≈ 44.567 and
            // longitude 15 + 19/60 ≈ 15.317 are the same as the Field defaults.
            var tesla = Moment.Of(new DateTime(1856, 7, 10), 1 + 76 / 3600.0, 44 + 34 / 60.0, 15 + 19 / 60.0);
            var c = Chart.Of(tesla);
            sb.AppendLine();
            sb.AppendLine("Тесла, JD " + tesla.JdUT.ToString("0.000") + " (надо 2399140.457), UT " + tesla.Utc.ToString("dd.MM.yyyy HH:mm"));
            var want = new[] { 107.818, 194.019, 87.937, 104.848, 198.942, 8.573, 95.582 };
            // want holds seven values in the order of Planets.Seven, so the two must stay aligned;
            // an R is appended when c.Retro reports the body.
            for (int i = 0; i < 7; i++)
            {
                var b = Planets.Seven[i];
                sb.AppendLine("  " + Planets.Name(b).PadRight(9) + Zodiac.Short(c[b]) + "  " + d(c[b], want[i]) + (c.Retro(b) ? "  R" : ""));
            }
            sb.AppendLine("  Асц      " + Zodiac.Short(c.Asc) + "  " + d(c.Asc, 32.857));
            sb.AppendLine("  MC       " + Zodiac.Short(c.Mc) + "  " + d(c.Mc, 286.655));
            sb.AppendLine("  Раху     " + Zodiac.Short(c[Body.Rahu]) + "  истинный " + Zodiac.Short(Ephemeris.TrueNode(tesla.JdUT)));
            sb.AppendLine("  день? " + c.Day + " (надо False)");
            sb.AppendLine("  аянамша " + c.Ayanamsa.ToString("0.000") + " (трактат 21.836); Луна сидер. " + Zodiac.Short(c.Sid(Body.Moon)) + " (надо ♍ 22°11′); Солнце сидер. " + Zodiac.Short(c.Sid(Body.Sun)) + " (надо ♊ 25°59′); лагна " + Zodiac.Short(c.SidAsc) + " (надо ♈ 11°01′)");
            var hp = Ephemeris.Placidus(tesla.JdUT, tesla.Lat, tesla.Lon);
            // Cusps are printed numbered 1 to 12 from the zero-based array.
            sb.Append("  Плацидус:"); for (int i = 0; i < 12; i++) sb.Append(" " + (i + 1) + ":" + Zodiac.Short(hp[i]));
            sb.AppendLine();

            sb.AppendLine("  истинное солнечное время " + tesla.TrueSolar.ToString("dd.MM HH:mm") + " (надо ≈ 9.07 23:55)");
            // Midnight of the local date is moved to UT by subtracting Zone/24 days, and each
            // result is shifted back by the same amount before printing local time.
            double sr = Ephemeris.SunRiseSet(Ephemeris.JD(1856, 7, 10, 0) - tesla.Zone / 24, tesla.Lat, tesla.Lon, true, -0.8333);
            double ss = Ephemeris.SunRiseSet(Ephemeris.JD(1856, 7, 10, 0) - tesla.Zone / 24, tesla.Lat, tesla.Lon, false, -0.8333);
            sb.AppendLine("  восход 10.07 " + Ephemeris.FromJD(sr + tesla.Zone / 24).ToString("HH:mm") + " (надо ≈ 4:25), заход " + Ephemeris.FromJD(ss + tesla.Zone / 24).ToString("HH:mm"));

            var pl = China.Pillars(tesla);
            sb.AppendLine("  столпы " + China.GanZhi(pl[0]) + " " + China.GanZhi(pl[1]) + " " + China.GanZhi(pl[2]) + " " + China.GanZhi(pl[3]) + " (надо 丙辰 乙未 甲午 甲子)");
            sb.AppendLine("  立春 1856: " + Ephemeris.FromJD(China.TermMoment(1856, 2)).ToString("dd.MM.yyyy HH:mm") + " UT (надо 04.02.1856 13:48)");
            sb.AppendLine("  小暑 1856: " + Ephemeris.FromJD(China.TermMoment(1856, 12)).ToString("dd.MM.yyyy HH:mm") + " UT (надо 07.07.1856 00:13)");
            sb.AppendLine("  立秋 1856: " + Ephemeris.FromJD(China.TermMoment(1856, 14)).ToString("dd.MM.yyyy HH:mm") + " UT (надо 07.08.1856 09:45)");
            double nm = Ephemeris.NewMoonBefore(tesla.JdUT);
            sb.AppendLine("  новолуние перед рождением " + Ephemeris.FromJD(nm).ToString("dd.MM.yyyy HH:mm")
                + " UT (надо 2 июля, за 7,56 сут: " + (tesla.JdUT - nm).ToString("0.00") + ")");
            // The same calendar day is converted with the zone for China and then for Japan, to
            // show the two lunar dates side by side.
            var lun = China.Lunar(new DateTime(1856, 7, 10), China.ChinaZone(1856));
            sb.AppendLine("  лунная дата (Китай) " + lun.Year + " год, " + lun + " (надо 6-й месяц, 9-й день 1856)");
            var lun2 = China.Lunar(new DateTime(1856, 7, 10), China.JapanZone(1856));
            sb.AppendLine("  лунная дата (Япония) " + lun2.Year + " год, " + lun2);
            foreach (var s in new[] { "2023-01-22", "2023-03-22", "2023-04-20", "2020-05-23", "2020-06-21",
                                      "2024-02-10", "2033-12-22", "1943-01-07", "2025-07-25", "2025-08-23" })
            {
                // Each date is converted with a fixed zone argument of 8, and 閏 is printed before
                // leap months.
                var dt = DateTime.Parse(s); var l = China.Lunar(dt, 8);
                sb.AppendLine("  " + s + " → " + l.Year + " " + (l.Leap ? "閏" : "") + l.Month + "/" + l.Day + "  день " + China.GanZhi(China.DayIndex(dt)));
            }
            sb.AppendLine("  (надо: 2023-01-22 → 2023 1/1; 2023-03-22 → 閏2/1; 2023-04-20 → 3/1; 2020-05-23 → 閏4/1; 2020-06-21 → 5/1; 2024-02-10 → 2024 1/1; 2033-12-22 → 閏11/1; 2025-07-25 → 閏6/1; 2025-08-23 → 7/1)");
            // WriteAllText replaces any existing file; write errors are not caught here and reach
            // the caller.
            File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
        }
    }
}
