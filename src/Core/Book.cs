using System;
using System.Collections.Generic;

namespace Astrograph.Core
{
    /// <summary>Запись трактата: заголовки раздела, группа, ключ и текст.</summary>
    public sealed class BookEntry
    {
        public string H2, H3, Group, Key, Text;
        /// <summary>
        /// Without a group, only the key is shown.
        /// </summary>
        public override string ToString() => (Group != null ? Group + " / " : "") + Key;
    }

    public sealed class TableCell
    {
        public string Text;
        public bool Header;
        /// <summary>
        /// Defaults to one column; larger values merge cells.
        /// </summary>
        public int Span = 1;
    }

    public sealed class BookBlock
    {
        public BlockKind Kind;
        public string Text;
        public List<List<TableCell>> Rows;
    }
}
