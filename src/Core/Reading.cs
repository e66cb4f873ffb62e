/*
 * Holds a reading as an ordered list of plain data blocks that a separate renderer draws; each
 * builder method appends at most one block and returns the same Reading, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Astrograph.Core
{
    public sealed class Tile
    {
        public Tile(string label, string value, string note = null)
        { Label = label; Value = value; Note = note; }
        public string Label, Value, Note;
    }

    public sealed class TilesBlock { public List<Tile> Tiles = new List<Tile>(); }

    public sealed class HeadBlock { public string Text, Sub; }

    public sealed class CardBlock { public string Title, Text; public Tone Tone; }

    public sealed class CalcBlock { public string Title, Text; }

    public sealed class NoteBlock { public string Text; }

    /// <summary>
    /// Build is stored, not called, so the element is created only when the renderer invokes it.
    /// </summary>
    public sealed class VisualBlock { public string Title; public Func<FrameworkElement> Build; public bool Portrait; }

    /// <summary>
    /// Разбор — порядок блоков на странице и их вид. Блоки — данные,
    /// рисуются отдельно: все приборы выглядят одинаково по определению.
    /// </summary>
    public sealed class Reading
    {
        /// <summary>
        /// Blocks are kept as object in call order, so a renderer has to test each one's type.
        /// </summary>
        public readonly List<object> Blocks = new List<object>();

        public Reading Tiles(params Tile[] tiles)
        {
            var b = new TilesBlock();
            b.Tiles.AddRange(tiles);
            Blocks.Add(b);
            return this;
        }

        public Reading Head(string text, string sub = null)
        {
            Blocks.Add(new HeadBlock { Text = text, Sub = sub });
            return this;
        }

        /// <summary>
        /// Null or whitespace text adds nothing, so optional sections can be passed without
        /// checking.
        /// </summary>
        public Reading Card(string title, string text, Tone tone = Tone.Gold)
        {
            if (string.IsNullOrWhiteSpace(text)) return this;
            Blocks.Add(new CardBlock { Title = title, Text = text, Tone = tone });
            return this;
        }

        /// <summary>Карточка из словарной статьи. Нет статьи — блок не создаётся.</summary>
        public Reading Card(BookEntry e, Tone tone = Tone.Gold, string title = null)
        {
            if (e == null) return this;
            // Without a title the entry's Key is used; the text still goes through the empty check
            // in the other Card.
            return Card(title ?? e.Key, e.Text, tone);
        }

        public Reading Calc(string title, string text)
        {
            // Unlike Card and Note, Calc adds its block even when the text is empty.
            Blocks.Add(new CalcBlock { Title = title, Text = text });
            return this;
        }

        public Reading Note(string text)
        {
            if (!string.IsNullOrWhiteSpace(text)) Blocks.Add(new NoteBlock { Text = text });
            return this;
        }

        public Reading Visual(string title, Func<FrameworkElement> build)
        {
            Blocks.Add(new VisualBlock { Title = title, Build = build });
            return this;
        }

        /// <summary>То же Visual, но с пометкой портрета.</summary>
        public Reading Portrait(string title, Func<FrameworkElement> build)
        {
            // Portrait is the only difference from Visual; how it is drawn is left to the
            // renderer.
            Blocks.Add(new VisualBlock { Title = title, Build = build, Portrait = true });
            return this;
        }
    }
}
