/*
 * Checks that the treatise books loaded by Book.Get hold the tables and entries the systems
 * compute from. The books are walked block by block under a heading, the way the systems walk
 * them. Under collects the blocks of an H3 section. Group splits such a section into term and
 * definition entries opened by a glyph paragraph. Rows comes from WestLettersTests. The tests
 * cover the Lilly table of book 7, the hexagrams and trigram tables of book 24, the lesson kinds
 * of book 25, and the deed verdicts of books 27 and 28.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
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
            // Takes the first row under "Правило Лилли" that is not all header cells and whose
            // first cell starts with the sign's glyph. Sign 0 is the first entry of Zodiac.Glyphs.
            var row = WestLettersTests.Rows(Book.Get(7), "Правило Лилли").First(r => !r.All(c => c.Header) && Book.Starts(r[0].Text, Zodiac.Glyphs[ascSign]));
            // The result follows the order of Planets.Seven, not the order the glyphs appear in
            // the cell.
            return Planets.Seven.Where(p => row[2].Text.Contains(Planets.Glyph(p))).ToArray();
        }

        [Fact]
        public void LillyTableGivesTheRipeHours()
        {
            // There are twelve data rows, one per sign.
            Assert.Equal(12, WestLettersTests.Rows(Book.Get(7), "Правило Лилли").Count(r => !r[0].Header));
            // Sign 0 yields Sun, Mars and Jupiter, and sign 3 yields Moon and Mars.
            Assert.Equal(new[] { Body.Sun, Body.Mars, Body.Jupiter }, Ripe(0));
            Assert.Equal(new[] { Body.Moon, Body.Mars }, Ripe(3));
        }

        /// <summary>Blocks under the first H3 starting with h3, up to the next H1 or H3 (ChinaAsk.Under).</summary>
        static List<BookBlock> Under(Book b, string h3)
        {
            var list = new List<BookBlock>();
            bool inside = false;
            foreach (var x in b.Blocks)
            {
                // Once inside, any H1 or H3 ends the section. Before that, a heading opens it only
                // if it is an H3 that Book.Starts matches against h3. Other blocks inside, H2
                // included, are collected.
                if (x.Kind == BlockKind.H1 || x.Kind == BlockKind.H3) { if (inside) break; inside = x.Kind == BlockKind.H3 && Book.Starts(x.Text, h3); }
                else if (inside) list.Add(x);
            }
            return list;
        }

        [Fact]
        public void MeiHuaTreatiseHoldsTheSixtyFourHexagramsAndTheTrigramTables()
        {
            var b = Book.Get(24);
            // Captures the number, the first token after it (the hexagram glyphs), and the name in
            // «» guillemets.
            var shape = new Regex(@"^(\d+)\.\s+(\S+)\s+.*?«([^»]+)»");
            var heads = Under(b, "Шестьдесят четыре гексаграммы").Where(x => x.Kind == BlockKind.Para).Select(x => shape.Match(x.Text)).Where(m => m.Success).ToList();
            // The numbers must run 1 to 64 in order, so a gap, a duplicate or a reordering fails.
            Assert.Equal(Enumerable.Range(1, 64), heads.Select(m => int.Parse(m.Groups[1].Value)));
            Assert.Equal(("乾", "Творчество"), (heads[0].Groups[2].Value, heads[0].Groups[3].Value));
            Assert.Equal(("未济", "Ещё не конец"), (heads[63].Groups[2].Value, heads[63].Groups[3].Value));
            // Expects one "Состав:" paragraph per hexagram, 64 across the section.
            Assert.Equal(64, Under(b, "Шестьдесят четыре гексаграммы").Count(x => x.Kind == BlockKind.Para && x.Text.StartsWith("Состав:")));

            // Each trigram's table follows its own paragraph, with the same attributes in the same order.
            var table = Under(b, "Восемь триграмм: таблица");
            var firsts = new List<string>();
            foreach (var t in new[] { "☰ 乾", "☱ 兑", "☲ 离", "☳ 震", "☴ 巽", "☵ 坎", "☶ 艮", "☷ 坤" })
            {
                int i = table.FindIndex(x => x.Kind == BlockKind.Para && x.Text.StartsWith(t));
                Assert.Equal(BlockKind.Table, table[i + 1].Kind);
                // Records the first column of the table that follows each trigram paragraph.
                firsts.Add(string.Join(",", table[i + 1].Rows.Select(r => r[0].Text)));
            }
            // One distinct value means all eight tables list the same attributes in the same
            // order.
            Assert.Single(firsts.Distinct());
        }

        [Fact]
        public void DaLiuRenTreatiseNamesEveryKindOfLesson()
        {
            var b = Book.Get(25);
            // The key for each lesson kind must be the glyphs, a space, text without «, and a
            // «»-quoted name at the end.
            foreach (var k in "返吟 无依 无亲 八专 昂星 虎视 冬蛇掩目 别责 伏吟 自任 自信 杜传 重审 元首 知一 涉害 见机 察微 复等 遥克 蒿矢 弹射".Split(' '))
            {
                string key = b.Entry("Виды уроков", k).Key;
                Assert.Matches("^" + k + " [^«]+«[^»]+»$", key);
            }
        }

        /// <summary>The entries of the group opened by a paragraph starting with group, as TwelveOfficers.Group and Rokuyo.Group read them.</summary>
        static List<BookEntry> Group(Book b, string h3, string group)
        {
            var list = new List<BookEntry>();
            bool inGroup = false;
            string term = null;
            foreach (var x in Under(b, h3))
            {
                // Inside the group, any H2, Para, Lead or Box block ends it. Outside, a non-H2
                // block of those kinds opens the group when it starts with the glyph.
                if (x.Kind == BlockKind.H2 || x.Kind == BlockKind.Para || x.Kind == BlockKind.Lead || x.Kind == BlockKind.Box)
                {
                    if (inGroup) break;
                    inGroup = x.Kind != BlockKind.H2 && Book.Starts(x.Text, group);
                }
                else if (inGroup && x.Kind == BlockKind.Term) term = x.Text;
                else if (inGroup && x.Kind == BlockKind.Def && term != null) { list.Add(new BookEntry { Key = term, Text = x.Text }); term = null; }
            }
            return list;
        }

        /// <summary>
        /// Book 27 has twelve glyph groups and book 28 has six, each judged against twenty deeds.
        /// </summary>
        [Theory]
        [InlineData(27, "Двенадцать управителей и двадцать дел", "建 除 满 平 定 执 破 危 成 收 开 闭",
            "Свадьба,Сватовство,Путь,Переезд,Стройка,Починка дома,Похороны,Лечение,Иглы и операции,Договор,Открытие лавки,Торговля,Взыскание долгов,Суд,Посев,Охота и рыбалка,Молитва и обряд,Учёба,Пошив одежды,Стрижка")]
        [InlineData(28, "Шесть дней и двадцать дел", "先勝 友引 先負 仏滅 大安 赤口",
            "Свадьба,Похороны,Поминки,Переезд,Открытие дела,Договор,Путь,Суд,Больница и операция,Покупка,Лотерея и игра,Сватовство,Именины и наречение имени,Стройка,Начало учёбы,Подарки,Встреча,Начало работы,Возврат долга,Обряд в храме")]
        public void DeedFamiliesGiveAVerdictForEveryDeed(int no, string h3, string glyphs, string deeds)
        {
            var b = Book.Get(no);
            foreach (var g in glyphs.Split(' '))
            {
                var group = Group(b, h3, g);
                foreach (var d in deeds.Split(','))
                    Assert.False(string.IsNullOrWhiteSpace(Assert.Single(group, e => Book.Starts(e.Key, d)).Text), g + " " + d);
                // Twenty entries and twenty matched deeds together rule out any extra entry.
                Assert.Equal(20, group.Count);
            }
        }
    }
}
