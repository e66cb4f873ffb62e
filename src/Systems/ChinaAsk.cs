/*
 * Builds a Qi Men Dun Jia board on the moment a question was asked rather than on the birth
 * moment. IsAsk reads the mode choice, AskLocal reads the question's date and clock time, and
 * AskMoment adds the question's zone and longitude to turn them into a Moment. Bad or missing
 * input throws NeedInput with a hint for the user. The rest are helpers: the seasonal state of an
 * element, the season of a branch, stem and branch glyphs, and lookups that scan a Book's blocks
 * under an H3 heading.
 */
using System;
using System.Collections.Generic;
using Astrograph.Core;
using W = System.Windows;
using WC = System.Windows.Controls;

namespace Astrograph.Systems
{
    /// <summary>
    /// Доска Ци Мэнь Дунь Цзя «на миг вопроса».
    ///
    /// От доски судьбы она отличается только ИСТОЧНИКОМ ВРЕМЕНИ: миг рождения заменён
    /// здесь мигом, когда задан вопрос.
    /// </summary>
    public static class ChinaAsk
    {
        /// <summary>
        /// These strings are both the Mode choices and the value IsAsk matches, so changing one
        /// changes which stored profiles count as question boards.
        /// </summary>
        public const string OnBirth = "миг рождения";
        public const string OnAsk = "миг вопроса";

        // Дата и час вопроса живут в профиле отдельными полями: это данные ЭТОГО вопроса
        // и не должны переписывать те же дату и час в карточке рождения.
        public static readonly Field QDate = Field.DateF("cn.qdate",
            "Дата вопроса", "01.07.1903",
            "ДД.ММ.ГГГГ — когда задан вопрос");
        public static readonly Field QTime = new Field("cn.qtime",
            "Час вопроса", "10:00", "ЧЧ:ММ по часам места вопроса") { Width = 86 };
        public static readonly Field QZone = new Field("cn.qzone",
            "Пояс вопроса", "−5", "пояс часов места вопроса: +3, UTC−5, LMT") { Width = 86 };
        public static readonly Field QLon = new Field("cn.qlon",
            "Долгота вопроса", "72°54′ з.",
            "где задан вопрос (Уорденклиф — 72°54′ з.); нужна для истинного солнечного времени") { Width = 118 };

        public static Field Mode(string key) => Field.Choice(key, "Доска на",
            new[] { OnBirth, OnAsk }, OnBirth,
            "рождение — доска судьбы; вопрос — доска на миг, когда задан вопрос");

        /// <summary>
        /// Exact comparison: any other text, empty included, means the birth board.
        /// </summary>
        public static bool IsAsk(Profile p, string key) => p.Text(key) == OnAsk;

        /// <summary>Местное время ВОПРОСА (LMT или поясное — AskMoment переводит в UTC).</summary>
        public static DateTime AskLocal(Profile p)
        {
            DateTime d = p.NeedDate(QDate);
            TimeSpan? t = p.Clock(QTime.Key);
            // A missing or unreadable time stops here instead of defaulting to midnight.
            if (t == null) throw new NeedInput("Укажите поле «" + QTime.Label + "» в виде ЧЧ:ММ, например 10:00.");
            return d.Add(t.Value);
        }

        /// <summary>Мгновение вопроса: местное время с поясом и долготой места вопроса,
        /// собранное через Moment.Of.</summary>
        public static Moment AskMoment(Profile p)
        {
            DateTime local = AskLocal(p);
            double qLon;
            // Longitude is read before the zone because TryZone takes it as an input.
            if (!Moment.TryAngle(p.Text(QLon.Key), false, out qLon))
                throw new NeedInput("Не удалось прочесть долготу места вопроса. Пишите 72°54′ з. или −72.9.");
            double qUtc; bool qLmt;
            if (!Moment.TryZone(p.Text(QZone.Key), qLon, out qUtc, out qLmt))
                throw new NeedInput("Не удалось прочесть пояс вопроса. Пишите −5, UTC+3, +5:30 или LMT.");
            var qq = Moment.Of(local, qUtc, 0, qLon, "место вопроса");
            // The LMT flag is set after construction, since Moment.Of is not given it.
            qq.IsLmt = qLmt;
            return qq;
        }

        // ── пять состояний стихии по сезону ────────────────────────────────
        public static readonly string[] PhaseGen = { "Дерева", "Огня", "Земли", "Металла", "Воды" };
        public static readonly string[] StateHan = { "旺", "相", "休", "囚", "死" };

        /// <summary>
        /// Phases are indexed as in PhaseGen (0 Wood … 4 Water). Gen means b is the next phase in
        /// the cycle, so Gen(4,0) is Water producing Wood. Ke means b is two steps ahead, so
        /// Ke(0,2) is Wood over Earth.
        /// </summary>
        public static bool Gen(int a, int b) => (a + 1) % 5 == b;
        public static bool Ke(int a, int b) => (a + 2) % 5 == b;

        /// <summary>
        /// Returns an index into StateHan for element e in season s. Fire (1) in a Wood season (0):
        /// Gen(0,1) holds, so the result is 1. Metal (3) in a Wood season: Ke(3,0) holds, since
        /// (3+2)%5 is 0, so the result is 3. Only the case where the season controls the element
        /// falls through to 4.
        /// </summary>
        public static int State(int e, int s)
        {
            if (e == s) return 0; if (Gen(s, e)) return 1; if (Gen(e, s)) return 2;
            if (Ke(e, s)) return 3; return 4;
        }

        /// <summary>
        /// Indices follow Br's order. Branches 1, 4, 7 and 10 reach default, and so does any value
        /// outside 0–11, because this method does no wrapping.
        /// </summary>
        public static int SeasonOfBranch(int br)
        {
            switch (br)
            {
                case 2: case 3: return 0;   // Дерево 寅卯
                case 5: case 6: return 1;   // Огонь 巳午
                case 8: case 9: return 3;   // Металл 申酉
                case 0: case 11: return 4;  // Вода 子亥
                default: return 2;          // Земля 辰戌丑未
            }
        }

        // ── ветви, стволы и выборки из книги ──────────────────
        public static string Br(int b) => "子丑寅卯辰巳午未申酉戌亥"[China.Mod(b, 12)].ToString();
        /// <summary>
        /// Br and St wrap the index through China.Mod before taking a single character.
        /// </summary>
        public static string St(int s) => "甲乙丙丁戊己庚辛壬癸"[China.Mod(s, 10)].ToString();

        /// <summary>
        /// Collects the blocks after the first H3 whose text starts with h3, ignoring case.
        /// Collection stops at the next H1 or H3, and the heading itself is not included. If no
        /// heading matches, the list is empty.
        /// </summary>
        public static List<BookBlock> Under(Book b, string h3)
        {
            var r = new List<BookBlock>(); bool f = false;
            foreach (var bl in b.Blocks)
            {
                if (bl.Kind == BlockKind.H1 || bl.Kind == BlockKind.H3)
                {
                    if (f) break;
                    f = bl.Kind == BlockKind.H3 && bl.Text.StartsWith(h3, StringComparison.OrdinalIgnoreCase);
                }
                else if (f) r.Add(bl);
            }
            return r;
        }

        /// <summary>
        /// A Para or Lead block opens a group when isGroup accepts its text. Inside a group, each
        /// Term–Def pair is tested with Book.Starts, and the first match is returned. A failed pair
        /// clears term, so every Def needs its own Term.
        /// </summary>
        public static BookEntry InGroup(Book b, string h3, Func<string, bool> isGroup, string key)
        {
            bool inGroup = false; string term = null;
            foreach (var bl in Under(b, h3))
            {
                if (bl.Kind == BlockKind.Para || bl.Kind == BlockKind.Lead) { inGroup = isGroup(bl.Text); term = null; }
                else if (inGroup)
                {
                    if (bl.Kind == BlockKind.Term) term = bl.Text;
                    else if (bl.Kind == BlockKind.Def && term != null)
                    {
                        if (Book.Starts(term, key)) return new BookEntry { H3 = h3, Key = term, Text = bl.Text };
                        term = null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The paragraph match is case-sensitive, unlike the heading match in Under.
        /// </summary>
        public static string ParaStarting(Book b, string h3, string start)
        {
            foreach (var bl in Under(b, h3))
                if (bl.Kind == BlockKind.Para || bl.Kind == BlockKind.Lead || bl.Kind == BlockKind.Box ||
                    bl.Kind == BlockKind.Item)
                    if (bl.Text.StartsWith(start, StringComparison.Ordinal)) return bl.Text;
            return null;
        }

        /// <summary>Таблица, идущая сразу за абзацем, который начинается с «para».</summary>
        public static List<List<TableCell>> TableAfter(Book b, string h3, string para)
        {
            // afterPara is recomputed on every block, so the table must come right after the
            // paragraph; any block in between resets it.
            bool afterPara = false;
            foreach (var bl in Under(b, h3))
            {
                if (afterPara && bl.Kind == BlockKind.Table) return bl.Rows;
                afterPara = bl.Kind == BlockKind.Para && bl.Text.StartsWith(para, StringComparison.Ordinal);
            }
            return null;
        }

        public static string Join(IEnumerable<string> s, string sep = " ") => string.Join(sep, System.Linq.Enumerable.ToArray(s));
    }
}
