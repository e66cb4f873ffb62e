using System.Collections.Generic;
using System.Windows.Media;

namespace ThemeLibrary
{
    /// <summary>
    /// Тема оформления: имя, группа в списке и четыре цвета — два акцента, текст и приглушённый текст.
    /// Светлая тема — та, у которой тёмный текст.
    /// </summary>
    public class Theme
    {
        public string Id, Name, Group;
        public Color Accent, Accent2, Text, TextDim;

        internal bool IsLight => 0.2126 * Text.R + 0.7152 * Text.G + 0.0722 * Text.B < 128;
    }

    /// <summary>Все темы; темы одной группы идут подряд, первая — «Indigo», вид по умолчанию.</summary>
    public static class Themes
    {
        public static IReadOnlyList<Theme> All { get; } = new[]
        {
            new Theme { Id = "Indigo", Name = "Индиго", Group = "Тёмные", Accent = Rgb(0xF2C96B), Accent2 = Rgb(0x8FB8FF), Text = Rgb(0xF1EEFF), TextDim = Rgb(0xABA8D2) },
            new Theme { Id = "Parchment", Name = "Пергамент", Group = "Светлые", Accent = Rgb(0x8A5A12), Accent2 = Rgb(0x2F5D9E), Text = Rgb(0x2B2118), TextDim = Rgb(0x6E6152) },
        };

        private static Color Rgb(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }
}
