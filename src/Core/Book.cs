/*
 * Loads numbered treatises from markdown embedded in the assembly and exposes them as ordered
 * blocks plus keyed dictionary entries. Get looks up a shared cache under a lock, and on a miss
 * reads the resource and hands the text to Parse. Parse walks the lines once and carries the
 * current H2, H3 and group context forward, so every entry it records remembers the headings and
 * the leading paragraph it sat under. Section, In and Entry then query the parsed result by
 * prefix-matched headings and keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Astrograph.Core
{
    /// <summary>Запись трактата: заголовки раздела, группа, ключ и текст.</summary>
    public sealed class BookEntry
    {
        /// <summary>
        /// H2 and H3 are the headings in force when the entry was parsed. Group is the last plain
        /// paragraph since the last heading or rule. Key is the bold opening of the quote, and Text
        /// is its definitions joined by blank lines.
        /// </summary>
        public string H2, H3, Group, Key, Text;
        public override string ToString() => (Group != null ? Group + " / " : "") + Key;
    }

    public sealed class TableCell
    {
        public string Text;
        public bool Header;
        /// <summary>
        /// The number of columns the cell covers. Each empty segment that follows the cell in its
        /// row adds one.
        /// </summary>
        public int Span = 1;
    }

    public sealed class BookBlock
    {
        public BlockKind Kind;
        public string Text;
        /// <summary>
        /// Set only for blocks of kind Table; other kinds leave it null.
        /// </summary>
        public List<List<TableCell>> Rows;
    }

    /// <summary>
    /// Трактат: титул, подзаголовок, блоки в порядке чтения и словарные статьи. Текст — файл
    /// Books/NN.md, вложенный в сборку как Astrograph.Books.NN.md; каждый разбирается один раз.
    /// </summary>
    public sealed class Book
    {
        /// <summary>
        /// Keyed by treatise number. It also keeps the placeholder books for missing resources, so
        /// a missing resource is probed only once.
        /// </summary>
        private static readonly Dictionary<int, Book> Cache = new Dictionary<int, Book>();

        public string Title { get; private set; }
        public string Subtitle { get; private set; }
        public List<BookBlock> Blocks { get; } = new List<BookBlock>();
        public List<BookEntry> Entries { get; } = new List<BookEntry>();

        /// <summary>Трактат номер no; без текста — пустой титул «Трактат N». Никогда не null.</summary>
        public static Book Get(int no)
        {
            // The lock is held through parsing, so callers wait on each other and each number is
            // parsed at most once.
            lock (Cache)
            {
                if (Cache.TryGetValue(no, out Book b)) return b;
                // The number is padded to two digits: 7 becomes "Astrograph.Books.07.md". Without
                // a resource, the book has only a title, and Blocks and Entries stay empty.
                using (Stream s = typeof(Book).Assembly.GetManifestResourceStream("Astrograph.Books." + no.ToString("00") + ".md"))
                    b = s == null ? new Book { Title = "Трактат " + no } : Parse(new StreamReader(s, Encoding.UTF8).ReadToEnd());
                Cache[no] = b;
                return b;
            }
        }

        /// <summary>Начинается ли s с prefix без учёта регистра; null с любой стороны — нет.</summary>
        public static bool Starts(string s, string prefix) =>
            s != null && prefix != null && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>Тексты вводных, абзацев, врезок и пунктов под первым подходящим H3, до следующего заголовка или черты; нет H3 — null.</summary>
        public string Section(string h3)
        {
            // Starts is a case-insensitive prefix test, so a short h3 matches a longer heading and
            // the first such heading wins. A null h3 matches nothing.
            int i = Blocks.FindIndex(b => b.Kind == BlockKind.H3 && Starts(b.Text, h3));
            if (i < 0) return null;
            var parts = new List<string>();
            // Reading starts just after the heading and stops at the next heading of any level or
            // a rule. Tables, code, captions, terms and definitions are skipped.
            for (i++; i < Blocks.Count; i++)
            {
                var k = Blocks[i].Kind;
                if (k == BlockKind.H1 || k == BlockKind.H2 || k == BlockKind.H3 || k == BlockKind.Border) break;
                if (k == BlockKind.Lead || k == BlockKind.Para || k == BlockKind.Box || k == BlockKind.Item) parts.Add(Blocks[i].Text);
            }
            // A heading with no text blocks under it gives an empty string, which differs from the
            // null returned when the heading is absent.
            return string.Join("\n\n", parts);
        }

        /// <summary>Статьи под всеми H3, начинающимися с h3, в порядке книги.</summary>
        public List<BookEntry> In(string h3) => Entries.Where(e => Starts(e.H3, h3)).ToList();

        /// <summary>Первая статья под H3 на h3 с ключом на key (и группой на group, если она задана).</summary>
        public BookEntry Entry(string h3, string key, string group = null) =>
            Entries.FirstOrDefault(e => Starts(e.H3, h3) && Starts(e.Key, key) && (group == null || Starts(e.Group, group)));

        // ------------------------------------------------------------ разбор

        private static string Plain(string s) => Regex.Replace(s, @"\*\*(.+?)\*\*", "$1");

        /// <summary>
        /// A line that begins a new block ends paragraph and list-item continuation, even without a
        /// blank line before it.
        /// </summary>
        private static bool Opens(string line) =>
            line.StartsWith("#") || line.StartsWith("|") || line.StartsWith(">") || line.StartsWith("```") || line.StartsWith("- ") || line.Trim() == "---";

        internal static Book Parse(string text)
        {
            var book = new Book();
            // Strips a byte-order mark, normalises every line ending to \n, and removes variation
            // selectors U+FE0E and U+FE0F so glyphs in the text compare equal to the plain ones.
            text = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Replace("\uFE0E", "").Replace("\uFE0F", "");
            string[] lines = text.Split('\n');
            string h2 = null, h3 = null, group = null;
            // Stays false until the first heading. Until then, plain paragraphs become Lead blocks
            // instead of Para.
            bool headed = false;
            int i = 0;
            Action<BlockKind, string> add = (k, t) => book.Blocks.Add(new BookBlock { Kind = k, Text = t });

            while (i < lines.Length && lines[i].Trim().Length == 0) i++;
            // Only a "# " line that is the first non-blank line becomes the title. A later "# "
            // line becomes an H1 block.
            if (i < lines.Length && lines[i].StartsWith("# ")) { book.Title = lines[i].Substring(2).Trim(); i++; }
            while (i < lines.Length && lines[i].Trim().Length == 0) i++;
            // The subtitle must follow directly, apart from blank lines, and be wrapped in single
            // asterisks. The pattern rejects a line that opens with "**".
            if (i < lines.Length && Regex.IsMatch(lines[i].Trim(), @"^\*[^*].*\*$")) { book.Subtitle = lines[i].Trim().Trim('*').Trim(); i++; }
            // A book without a title line gets an empty title rather than null.
            if (book.Title == null) book.Title = "";

            while (i < lines.Length)
            {
                string line = lines[i].TrimEnd();
                if (line.Trim().Length == 0) { i++; continue; }
                // Everything up to the closing fence is kept verbatim as one Calc block. The i++
                // steps over the closing fence. An unclosed fence takes the rest of the text.
                if (line.StartsWith("```"))
                {
                    var code = new List<string>();
                    for (i++; i < lines.Length && !lines[i].StartsWith("```"); i++) code.Add(lines[i].TrimEnd());
                    i++;
                    add(BlockKind.Calc, string.Join("\n", code));
                    continue;
                }
                // A rule closes the current H3 and group but leaves H2 in force.
                if (line.Trim() == "---")
                {
                    book.Blocks.Add(new BookBlock { Kind = BlockKind.Border, Text = "" });
                    h3 = group = null;
                    i++;
                    continue;
                }
                // Only one to three hashes followed by a space count as a heading. A line such as
                // "#### x" fails to match and is read as a paragraph.
                Match h = Regex.Match(line, @"^(#{1,3}) (.*)$");
                if (h.Success)
                {
                    int level = h.Groups[1].Length;
                    string t = Plain(h.Groups[2].Value.Trim());
                    add(level == 1 ? BlockKind.H1 : level == 2 ? BlockKind.H2 : BlockKind.H3, t);
                    // An H1 clears H2 and an H2 replaces it. H3 is set only by an H3 and cleared
                    // by the other levels. Every heading clears the group.
                    if (level == 1) h2 = null;
                    if (level == 2) h2 = t;
                    h3 = level == 3 ? t : null;
                    group = null;
                    headed = true;
                    i++;
                    continue;
                }
                if (line.StartsWith("|"))
                {
                    var rows = new List<List<TableCell>>();
                    // The table continues while lines start with a pipe after leading spaces,
                    // although only an unindented pipe starts one.
                    for (; i < lines.Length && lines[i].TrimStart().StartsWith("|"); i++)
                    {
                        var cells = Cells(lines[i].Trim());
                        // A separator row of dashes with optional colons is not stored. It marks
                        // every cell of the row above as a header, and does nothing if it comes
                        // first.
                        if (cells.All(c => Regex.IsMatch(c, @"^\s*:?-+:?\s*$")))
                        {
                            if (rows.Count > 0) foreach (var c in rows[rows.Count - 1]) c.Header = true;
                            continue;
                        }
                        var row = new List<TableCell>();
                        foreach (string c in cells)
                        {
                            // Only a truly empty segment extends the previous cell; a segment of
                            // spaces becomes a blank cell. For example, "|a||b|" yields "a" with
                            // span 2, then "b". A leading empty segment stays as a blank cell.
                            if (c.Length == 0 && row.Count > 0) { row[row.Count - 1].Span++; continue; }
                            string t = c.Trim();
                            // A cell that is entirely bold is a header. Plain then removes the
                            // asterisks.
                            bool header = Regex.IsMatch(t, @"^\*\*[^*]+\*\*$");
                            row.Add(new TableCell { Text = Plain(t), Header = header });
                        }
                        rows.Add(row);
                    }
                    book.Blocks.Add(new BookBlock { Kind = BlockKind.Table, Text = "", Rows = rows });
                    continue;
                }
                if (line.StartsWith(">"))
                {
                    var paras = new List<string>();
                    var cur = new List<string>();
                    // A line that is just ">" ends a paragraph. The other lines of a paragraph are
                    // joined with single spaces.
                    for (; i < lines.Length && lines[i].StartsWith(">"); i++)
                    {
                        string q = lines[i].Substring(1).Trim();
                        if (q.Length == 0) { if (cur.Count > 0) paras.Add(string.Join(" ", cur)); cur.Clear(); }
                        else cur.Add(q);
                    }
                    if (cur.Count > 0) paras.Add(string.Join(" ", cur));
                    // A quote made only of empty ">" lines adds no block.
                    if (paras.Count == 0) continue;
                    // Bold text opening the first paragraph makes the quote a dictionary entry
                    // with that key. Any other quote becomes a Box.
                    Match key = Regex.Match(paras[0], @"^\*\*(.+?)\*\*\s*(.*)$");
                    if (!key.Success) { add(BlockKind.Box, Plain(string.Join("\n\n", paras))); continue; }
                    var defs = new List<string>();
                    // Text after the bold key on the same paragraph is the first definition, and
                    // each later paragraph adds one more.
                    if (key.Groups[2].Value.Trim().Length > 0) defs.Add(Plain(key.Groups[2].Value.Trim()));
                    defs.AddRange(paras.Skip(1).Select(Plain));
                    // The entry records the heading and group context of the moment, which is what
                    // In and Entry later filter on.
                    var e = new BookEntry { H2 = h2, H3 = h3, Group = group, Key = key.Groups[1].Value.Trim(), Text = string.Join("\n\n", defs) };
                    book.Entries.Add(e);
                    // The entry also appears among the blocks as one Term followed by its Def
                    // blocks, so reading order keeps it.
                    add(BlockKind.Term, e.Key);
                    foreach (string d in defs) add(BlockKind.Def, d);
                    continue;
                }
                if (line.StartsWith("- "))
                {
                    // An item continues over following non-blank lines until one opens a new
                    // block, with the lines joined by spaces.
                    var item = new List<string> { line.Substring(2).Trim() };
                    for (i++; i < lines.Length && lines[i].Trim().Length > 0 && !Opens(lines[i]); i++) item.Add(lines[i].Trim());
                    add(BlockKind.Item, Plain(string.Join(" ", item)));
                    continue;
                }
                var para = new List<string> { line.Trim() };
                for (i++; i < lines.Length && lines[i].Trim().Length > 0 && !Opens(lines[i]); i++) para.Add(lines[i].Trim());
                string p = string.Join(" ", para);
                // A paragraph wholly in single asterisks is a caption. The "**" end check keeps a
                // paragraph that ends in bold out of this case. Captions leave the group
                // unchanged.
                if (Regex.IsMatch(p, @"^\*[^*].*\*$") && !p.EndsWith("**")) { add(BlockKind.Caption, p.Trim('*').Trim()); continue; }
                // Every other paragraph becomes the group for the entries below it, until the next
                // paragraph, heading or rule. For example, a paragraph "Planets" followed by a
                // quote "**Sun** …" gives an entry with Group "Planets".
                group = Plain(p);
                add(headed ? BlockKind.Para : BlockKind.Lead, group);
            }
            return book;
        }

        /// <summary>Ячейки строки таблицы без крайних черт; «\|» — сама черта, пустой отрезок — продление предыдущей ячейки.</summary>
        private static List<string> Cells(string row)
        {
            // One outer pipe is dropped from each end. An escaped final pipe is kept so that it
            // stays part of the last cell.
            if (row.StartsWith("|")) row = row.Substring(1);
            if (row.EndsWith("|") && !row.EndsWith("\\|")) row = row.Substring(0, row.Length - 1);
            var cells = new List<string>();
            var cur = new StringBuilder();
            for (int i = 0; i < row.Length; i++)
            {
                // An escaped pipe becomes a literal "|" inside the cell instead of a separator.
                if (row[i] == '\\' && i + 1 < row.Length && row[i + 1] == '|') { cur.Append('|'); i++; }
                else if (row[i] == '|') { cells.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(row[i]);
            }
            // The last segment is always added, so a row with no pipes still yields one cell,
            // which is empty for an empty row.
            cells.Add(cur.ToString());
            return cells;
        }
    }
}
