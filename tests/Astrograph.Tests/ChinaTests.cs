/*
 * Checks the Chinese calendar code: the self-check report against its own expected figures, cycle
 * arithmetic, the hour-branch boundary, and lunar dates in the Japanese zone including a leap
 * month.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Astrograph.Core;
using Xunit;

namespace Astrograph.Tests
{
    public class ChinaTests
    {
        /// <summary>The --sky job: SelfCheck.Run writes its report, and the figures are the ones it says they must be.</summary>
        [Fact]
        public void SkyReportMatchesItsOwnExpectations()
        {
            // The report goes to a temporary file that is read and then deleted.
            string file = Path.GetTempFileName();
            SelfCheck.Run(file);
            string s = File.ReadAllText(file);
            File.Delete(file);

            Assert.Contains("столпы 丙辰 乙未 甲午 甲子 (надо", s);
            // Every "got UT (want)" pair in the report must agree within five minutes.
            foreach (Match m in Regex.Matches(s, @": (\d\d\.\d\d\.\d{4} \d\d:\d\d) UT \(надо (\d\d\.\d\d\.\d{4} \d\d:\d\d)\)"))
            {
                var got = DateTime.ParseExact(m.Groups[1].Value, "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
                var want = DateTime.ParseExact(m.Groups[2].Value, "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
                Assert.InRange((got - want).TotalMinutes, -5, 5);
            }
            // Requiring exactly three 1856 pairs keeps the loop above from passing with no
            // matches.
            Assert.Equal(3, Regex.Matches(s, @"UT \(надо \d\d\.\d\d\.1856").Count);
            Assert.Contains("новолуние перед рождением 02.07.1856 09:", s);
            // Replacing commas makes the check hold whichever decimal separator the report uses.
            Assert.Contains("сут: 7.56)", s.Replace(',', '.'));
            Assert.Contains("лунная дата (Китай) 1856 год, 6-й месяц, 9-й день", s);
            // 閏 marks a leap month; the trailing space keeps "1/1" from matching the start of
            // "1/10".
            foreach (var line in new[] { "2023-01-22 → 2023 1/1", "2023-03-22 → 2023 閏2/1", "2023-04-20 → 2023 3/1", "2020-05-23 → 2020 閏4/1",
                                         "2020-06-21 → 2020 5/1", "2024-02-10 → 2024 1/1", "2033-12-22 → 2033 閏11/1", "1943-01-07 → 1942 12/2",
                                         "2025-07-25 → 2025 閏6/1", "2025-08-23 → 2025 7/1" })
                Assert.Contains(line + " ", s);
        }

        [Fact]
        public void CycleRules()
        {
            // The result is never negative, unlike C#'s %, which gives −5 here.
            Assert.Equal(7, China.Mod(-5, 12));
            Assert.Equal(0, China.Mod(-60, 60));
            // Every index 0–59 is rebuilt from its stem i%10 and branch i%12.
            for (int i = 0; i < 60; i++) Assert.Equal(i, China.Index(i % 10, i % 12));
            Assert.Equal("丙辰", China.GanZhi(China.YearIndex(1856)));
            Assert.Equal("甲午", China.GanZhi(China.DayIndex(new DateTime(1856, 7, 10))));
            // Index 30 is the same 甲午 as the day above.
            Assert.Equal("Цзя-у", China.GanZhiRu(30));
        }

        [Fact]
        public void HourBranchTurnsAtElevenAtNight()
        {
            // The first branch starts at 23:00, not at midnight: 22:59 is still branch 11.
            Assert.Equal(11, China.HourBranch(22 + 59 / 60.0));
            Assert.Equal(0, China.HourBranch(23));
            Assert.Equal(1, China.HourBranch(1));
        }

        [Fact]
        public void LunarDateInTheJapaneseZone()
        {
            var l = China.Lunar(new DateTime(1856, 7, 10), China.JapanZone(1856));
            Assert.Equal("6-й месяц, 9-й день", l.ToString());
            Assert.Equal(30, l.MonthLength);
            // Shifted to local time, the month start falls on 2 July, so 10 July is day 9.
            Assert.Equal(new DateTime(1856, 7, 2), Ephemeris.FromJD(l.MonthStartJd + 9.051 / 24).Date);
            // The new moon of 2025-07-24 19:11 UT is already 25 July in Japan, as in China.
            var leap = China.Lunar(new DateTime(2025, 7, 25), China.JapanZone(2025));
            Assert.True(leap.Leap);
            Assert.Equal("вставной 6-й месяц, 1-й день", leap.ToString());
        }
    }
}
