namespace Astrograph.Core
{
    /// <summary>
    /// These kinds describe the blocks and fields of text content.
    /// </summary>
    public enum BlockKind { H1, H2, H3, Lead, Para, Box, Calc, Caption, Item, Term, Def, Table, Border }
    public enum Tone { Gold, Azure, Rose, Warn, Good, Info, Violet, Teal, Ivory, Quiet }

    // Планетные тела; Раху и Кету — лунные узлы.
    public enum Body { Sun, Moon, Mercury, Venus, Mars, Jupiter, Saturn, Rahu, Ketu }
}
