/*
 * Tests the book reader. The built-in treatises load by number and are cached. A sample text using
 * every markup form parses into the expected blocks, entries and table cells. Lookups by heading
 * prefix return entries and section text in book order.
 */
using System.Linq;
using Astrograph.Core;
using Xunit;

namespace Astrograph.Tests
{
    public class BookTests
    {
        [Fact]
        public void EveryTreatiseHasItsTitlePage()
        {
            // Treatises 1 to 29 must each have a title, a subtitle and a leading Lead block;
            // Assert.Same checks that Book.Get hands back the cached instance.
            for (int no = 1; no <= 29; no++)
            {
                var b = Book.Get(no);
                Assert.False(string.IsNullOrWhiteSpace(b.Title), "book " + no);
                Assert.False(string.IsNullOrWhiteSpace(b.Subtitle), "book " + no);
                Assert.Equal(BlockKind.Lead, b.Blocks[0].Kind);
                Assert.Same(b, Book.Get(no));
            }
            Assert.Equal("Сфера Петосириса", Book.Get(1).Title);
            // A number past the last treatise gives a placeholder title and no blocks rather than
            // an exception.
            Assert.Equal("Трактат 30", Book.Get(30).Title);
            Assert.Empty(Book.Get(30).Blocks);
        }

        /// <summary>
        /// Starts with a BOM and uses CRLF, so the parser must strip both. The sample walks through
        /// the title, the italic subtitle, an intro wrapped over two lines, H2, H3, a list item, an
        /// italic caption, a bare paragraph, a keyed quote split by a blank "&gt;" line, an unkeyed
        /// quote, a fenced block, two tables, a rule and a second H2.
        /// </summary>
        const string Sample =
            "\uFEFF# Титул\r\n*Подзаголовок*\r\n\r\nВводный абзац,\r\nв две строки.\r\n\r\n## Часть\r\n\r\n### Период\r\n\r\n" +
            "Первый абзац **раздела**.\r\n\r\n- пункт\r\n\r\n*Подпись.*\r\n\r\nПериод Солнца\r\n\r\n> **☉/♀\uFE0F** Солнце и Венера:\r\n> любовь.\r\n>\r\n> Дело. Для дела.\r\n\r\n" +
            "> Замечание без ключа.\r\n\r\n```\r\n12 + 7 = 19\r\n```\r\n\r\n" +
            "| **Знак** | **Число** |\r\n| ♈ | 1 \\| 2 |\r\n\r\n| Что | Кто |\r\n|---|---|\r\n| **♈ Год Овна** |||\r\n| 1 | ♈ | лев |\r\n\r\n" +
            "### Период Луны\r\n\r\n> **☽** Луна.\r\n\r\n---\r\n## Вторая\r\n\r\n> **Узел** Под второй частью.\r\n";

        [Fact]
        public void ParsesEveryConstructOfTheFormat()
        {
            var b = Book.Parse(Sample);
            Assert.Equal("Титул", b.Title);
            Assert.Equal("Подзаголовок", b.Subtitle);
            // The keyed quote yields one Term and two Defs because its blank ">" line splits the
            // definition; the unkeyed quote is a Box and the fence a Calc.
            Assert.Equal(new[] { BlockKind.Lead, BlockKind.H2, BlockKind.H3, BlockKind.Para, BlockKind.Item, BlockKind.Caption, BlockKind.Para,
                                 BlockKind.Term, BlockKind.Def, BlockKind.Def, BlockKind.Box, BlockKind.Calc, BlockKind.Table, BlockKind.Table,
                                 BlockKind.H3, BlockKind.Term, BlockKind.Def, BlockKind.Border, BlockKind.H2, BlockKind.Term, BlockKind.Def },
                         b.Blocks.Select(x => x.Kind));
            // Wrapped lines join with a single space, and bold markers are removed.
            Assert.Equal("Вводный абзац, в две строки.", b.Blocks[0].Text);
            Assert.Equal("Первый абзац раздела.", b.Blocks[3].Text);
            Assert.Equal("12 + 7 = 19", b.Blocks[11].Text);

            var sun = b.Entries[0];
            // The plain paragraph before the entry becomes its Group, and the variation selector
            // after ♀ is dropped from the key.
            Assert.Equal(("Часть", "Период", "Период Солнца", "☉/♀"), (sun.H2, sun.H3, sun.Group, sun.Key));
            // Definition paragraphs join with a blank line.
            Assert.Equal("Солнце и Венера: любовь.\n\nДело. Для дела.", sun.Text);
            // A caption or a box does not open a group; an entry under a bare H2 has no H3.
            Assert.Null(b.Entries[1].Group);
            Assert.Equal(("Вторая", (string)null, (string)null), (b.Entries[2].H2, b.Entries[2].H3, b.Entries[2].Group));

            // With no separator row, the all-bold first row becomes the header; an escaped pipe
            // stays in the cell as a literal "|".
            var plain = b.Blocks[12].Rows;
            Assert.True(plain[0].All(c => c.Header));
            Assert.Equal("1 | 2", plain[1][1].Text);
            var headed = b.Blocks[13].Rows;
            // The separator row is not counted, and a bold cell followed by empty cells becomes
            // one header cell spanning three columns.
            Assert.Equal(3, headed.Count);
            Assert.True(headed[0].All(c => c.Header));
            var label = Assert.Single(headed[1]);
            Assert.Equal(("♈ Год Овна", true, 3), (label.Text, label.Header, label.Span));
            Assert.Equal(new[] { "1", "♈", "лев" }, headed[2].Select(c => c.Text));
            Assert.Equal("", b.Blocks[13].Text);
        }

        [Fact]
        public void LooksUpByPrefixInBookOrder()
        {
            var b = Book.Parse(Sample);
            // «Период» is a prefix of «Период Луны»: Entry and In search every matching H3.
            Assert.Equal("☽", b.Entry("Период", "☽").Key);
            Assert.Equal(new[] { "☉/♀", "☽" }, b.In("Период").Select(e => e.Key));
            Assert.Single(b.In("период луны"));
            // Key and group also match by prefix: "☉" finds "☉/♀", and "Период С" finds "Период
            // Солнца".
            Assert.Equal("Солнце и Венера: любовь.\n\nДело. Для дела.", b.Entry("Период", "☉", "Период С").Text);
            Assert.Null(b.Entry("Период", "☉", "Период Луны"));
            // Section stops at the next heading and leaves out entries, tables and captions.
            Assert.Equal("Первый абзац раздела.\n\nпункт\n\nПериод Солнца\n\nЗамечание без ключа.", b.Section("Период"));
            // A heading with only entries under it gives "", while an unknown heading gives null.
            Assert.Equal("", b.Section("Период Луны"));
            Assert.Null(b.Section("Нет такого"));
            Assert.Empty(b.In("Нет такого"));
            Assert.Null(b.Entry("Нет такого", ""));
            // An empty prefix matches, and null on either side never does.
            Assert.True(Book.Starts("Сфера 10", ""));
            Assert.False(Book.Starts(null, "С"));
            Assert.False(Book.Starts("С", null));
        }
    }
}
