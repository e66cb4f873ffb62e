using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Core;

namespace Astrograph.Systems {
    /// <summary>
    /// Document-native helpers over Book blocks, plus the constants shared by the
    /// self-drawing figures.
    /// </summary>
    internal static class WestBookKit {
        /// <summary>Strip text-presentation selectors (U+FE0E / U+FE0F) before comparing glyphs
        /// and name lists.</summary>
        public static string Plain(string s) {
            return s == null ? null : s.Replace("\uFE0E", "").Replace("\uFE0F", "");
        }

        /// <summary>
        /// Both sides are stripped of U+FE0E/U+FE0F first, so a heading written with an emoji-style
        /// selector still matches a bare glyph. Non-exact mode is a prefix test, so a short h3 can
        /// match a longer heading.
        /// </summary>
        static bool H3Match(string text, string h3, bool exact) {
            var a = Plain(text); var b = Plain(h3);
            return exact ? string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
                         : a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>All blocks beneath the first H3 whose text matches h3, until the next heading.</summary>
        public static List<BookBlock> Under(Book b, string h3, bool exact = false) {
            var outList = new List<BookBlock>();
            bool inside = false;
            foreach (var blk in b.Blocks) {
                if (blk.Kind == BlockKind.H2 || blk.Kind == BlockKind.H3) {
                    // Any H2 or H3 after the matched section ends the scan, so only the first
                    // matching H3 is collected and later headings with the same text are ignored.
                    if (inside) break;                      // a fresh heading closes this section
                    // An H2 never opens a section, and a non-matching H3 resets inside to false,
                    // so blocks under other headings are skipped.
                    inside = blk.Kind == BlockKind.H3 && H3Match(blk.Text, h3, exact);
                    continue;
                }
                if (inside) outList.Add(blk);
            }
            return outList;
        }

        /// <summary>Prose paragraphs, leads, boxes and items beneath an H3.</summary>
        public static List<string> Paras(Book b, string h3, bool exact = false) {
            // Blocks of any other kind, tables included, are left out; use Rows for table content.
            return Under(b, h3, exact)
                .Where(k => k.Kind == BlockKind.Para || k.Kind == BlockKind.Lead ||
                            k.Kind == BlockKind.Box  || k.Kind == BlockKind.Item)
                .Select(k => k.Text).ToList();
        }

        /// <summary>First paragraph beneath an H3 that starts with the given text.</summary>
        public static string Para(Book b, string h3, string start, bool exact = false) {
            // Returns null when no paragraph starts with start; an empty start matches the first
            // paragraph.
            return Paras(b, h3, exact).FirstOrDefault(p => p.StartsWith(start, StringComparison.OrdinalIgnoreCase));
        }

        // ---- Tables, beneath an H3 ---------------------------------------------

        public static List<List<TableCell>> Rows(Book b, string h3, bool exact = false) {
            var outList = new List<List<TableCell>>();
            foreach (var k in Under(b, h3, exact))
                if (k.Kind == BlockKind.Table && k.Rows != null) outList.AddRange(k.Rows);
            return outList;
        }

        /// <summary>The text following a short opening sentence: when «. » occurs at a position
        /// from 1 to 19, what follows it is returned; otherwise the whole paragraph is returned as-is.</summary>
        public static string Lead(string para) {
            if (para == null) return null;
            // Ordinal search finds the first «. » only. For example, "Овен. Огонь и начало" has it
            // at index 4, so "Огонь и начало" is returned.
            int i = para.IndexOf(". ", StringComparison.Ordinal);
            // Index 0 and anything from 20 on count as no short opening, so the paragraph comes
            // back whole.
            return (i > 0 && i < 20) ? para.Substring(i + 2) : para;
        }

        /// <summary>Every cell text of the first row whose cell at the given column begins with the given text.
        /// group, when set, restricts the search to rows whose preceding single-cell group label
        /// (a header) begins with it — needed where the same offset recurs under several group
        /// labels. column picks which cell of the row is compared.</summary>
        public static List<string> Row(Book b, string h3, string first, bool exact = false,
                                       string group = null, int column = 0) {
            string label = null;
            foreach (var row in Rows(b, h3, exact)) {
                // A lone header cell is a group label. It is remembered for the rows after it
                // until the next label and is never itself returned as a match.
                if (row.Count == 1 && row[0].Header) { label = row[0].Text; continue; }
                // Rows too short for the compared column are skipped rather than indexed out of
                // range.
                if (row.Count <= column) continue;
                if (row.All(c => c.Header)) continue;                         // a header row
                // When group is set, rows before any label never match.
                if (group != null && (label == null || !Plain(label).StartsWith(Plain(group),
                        StringComparison.OrdinalIgnoreCase))) continue;
                // Both sides are stripped of selectors before the Book.Starts comparison.
                if (!Book.Starts(Plain(row[column].Text), Plain(first))) continue;
                // Every cell text is returned, headers included, not just the compared column.
                return row.Select(c => c.Text).ToList();
            }
            return null;
        }

        /// <summary>A blockquote entry, keyed by its H3 section and its key text. group, when set,
        /// restricts the search to entries whose group label begins with it — needed
        /// where the same key, such as «Агни», stands for a different divinity in another group.</summary>
        public static BookEntry Find(Book b, string h3, string key, bool exact = false, string group = null) {
            // Entries are checked in Book order and the first match wins. An entry with no H3
            // never matches, and with group set an entry with no group never matches either.
            foreach (var e in b.Entries)
                if (e.H3 != null && H3Match(e.H3, h3, exact) &&
                    (group == null || (e.Group != null && Book.Starts(Plain(e.Group), Plain(group)))) &&
                    Book.Starts(Plain(e.Key), Plain(key))) return e;
            return null;
        }

        /// <summary>A card for the cell of a matched row, when the row is long enough. Adds nothing
        /// otherwise.</summary>
        public static void RowCard(Reading r, List<string> row, int column, Tone tone, string title) {
            // A null row, as Row returns when nothing matched, adds no card, so callers can pass
            // Row's result straight in.
            if (row == null || row.Count <= column) return;
            r.Card(title, row[column], tone);
        }

        // ---- Shared construction shapes -----------------------------------------

        public static SolidColorBrush Brush(byte a, Color c) {
            return new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
        }
        public static Polygon Poly(Canvas cv, IEnumerable<Point> pts, Color fill, byte fillA,
                                   Color stroke, byte strokeA, double thick) {
            // Alpha is applied separately to fill and stroke; the alpha byte of the passed colours
            // is ignored.
            var p = new Polygon { Fill = Brush(fillA, fill), Stroke = Brush(strokeA, stroke), StrokeThickness = thick };
            foreach (var v in pts) p.Points.Add(v);
            cv.Children.Add(p);
            return p;
        }
        public static void Dot(Canvas cv, double x, double y, double r, Color c) {
            var e = new Ellipse { Width = r * 2, Height = r * 2, Fill = new SolidColorBrush(c) };
            Canvas.SetLeft(e, x - r); Canvas.SetTop(e, y - r);
            cv.Children.Add(e);
        }

        /// <summary>Text centred on a horizontal axis, without hit-testing.</summary>
        public static void Label(Canvas cv, double cx, double top, string s, double size, Color col, double maxWidth, bool bold = false) {
            if (string.IsNullOrEmpty(s)) return;
            var t = new TextBlock {
                Text = s, FontSize = size, Foreground = new SolidColorBrush(col),
                FontFamily = new FontFamily(bold ? "Segoe UI Semibold, Segoe UI Symbol" : "Segoe UI, Segoe UI Symbol"),
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = maxWidth,
                IsHitTestVisible = false
            };
            // Measuring before placement gives DesiredSize, which centres the text on cx. The
            // width is capped at maxWidth, so wrapped text stays centred.
            t.Measure(new Size(maxWidth, double.PositiveInfinity));
            Canvas.SetLeft(t, cx - t.DesiredSize.Width / 2);
            Canvas.SetTop(t, top);
            cv.Children.Add(t);
        }

        /// <summary>
        /// The glow fades from alpha 38 at the centre to fully transparent at the rim, using the
        /// tone's RGB only. It ignores hit-testing, like Label.
        /// </summary>
        public static void Halo(Canvas cv, double cx, double cy, double r, Color tone) {
            var e = new Ellipse {
                Width = r * 2, Height = r * 2, IsHitTestVisible = false,
                Fill = new RadialGradientBrush { GradientStops = {
                    new GradientStop(Color.FromArgb(38, tone.R, tone.G, tone.B), 0),
                    new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 1) } }
            };
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r);
            cv.Children.Add(e);
        }

        // ---- constants -----------------------------------------------------------

        /// <summary>Roman numerals, indexed by sign — the zodiac belt.</summary>
        public static readonly string[] Roman = { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII" };

        /// <summary>Genitive of a body's name.</summary>
        public static string Gen(Body b) {
            switch (b) {
                case Body.Sun:     return "Солнца";
                case Body.Moon:    return "Луны";
                case Body.Mercury: return "Меркурия";
                case Body.Venus:   return "Венеры";
                case Body.Mars:    return "Марса";
                case Body.Jupiter: return "Юпитера";
                case Body.Saturn:  return "Сатурна";
                case Body.Rahu:    return "Раху";
                // Every body not listed above, including any value outside the named cases, falls
                // through to the Кету form.
                default:           return "Кету";
            }
        }
    }
}
