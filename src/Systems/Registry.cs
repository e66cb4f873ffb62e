using System;
using System.Linq;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>
    /// Automatic catalog: any non-abstract NumSystem in the assembly is listed
    /// automatically. Systems are ordered by group (Mediterranean and Middle
    /// East, then India, then China, Japan and Tibet), and within a group by
    /// book number.
    /// </summary>
    public static class Registry
    {
        /// <summary>
        /// Every non-abstract subclass is built with Activator.CreateInstance, so each one needs a
        /// public parameterless constructor or this static initializer throws and the whole class
        /// becomes unusable.
        /// </summary>
        public static readonly NumSystem[] All = typeof(Registry).Assembly
            .GetTypes()
            .Where(t => !t.IsAbstract && typeof(NumSystem).IsAssignableFrom(t))
            .Select(t => (NumSystem)Activator.CreateInstance(t))
            .OrderBy(s => GroupRank(s.BookNo))
            .ThenBy(s => s.BookNo)
            .ToArray();

        /// <summary>Group order: Mediterranean and Middle East, India, China, Japan and Tibet.</summary>
        private static int GroupRank(int no) =>
            no >= 20 && no <= 22 || no == 14 ? 1 : // India
            (no == 12 || no == 13 || no >= 23) ? 2 : // China, Japan, Tibet
            0;                                       // Mediterranean and Middle East

        /// <summary>
        /// The book's own example request — default date and time; the time
        /// is empty if the book gives no unambiguous hour.
        /// </summary>
        public static string[] ExampleTarget(int bookNo)
        {
            switch (bookNo)
            {
                // These books and book 17 share the year 1899 but a different day, so moving a
                // case between lists changes the default date.
                case 9: case 10: case 12: case 16: case 18: case 29:
                    return new[] { "15.05.1899", "" };
                case 17:
                    return new[] { "03.06.1899", "" };
                case 14:
                    return new[] { "07.01.1943", "23:00" };
                case 20: case 22: case 23: case 27: case 28:
                    return new[] { "07.01.1943", "" };
                // Null, not an empty pair, means the book gives no example; callers must check for
                // it.
                default:
                    return null;
            }
        }

        /// <summary>Group name of a system (for the target window).</summary>
        public static string GroupOf(NumSystem s)
        {
            // Uses the same GroupRank as the sort, so the displayed group always matches the order
            // in All.
            switch (GroupRank(s.BookNo))
            {
                case 1: return "Индия";
                case 2: return "Китай, Япония, Тибет";
                default: return "Средиземноморье и Ближний Восток";
            }
        }
    }
}
