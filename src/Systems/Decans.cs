/*
 * Computes a decan reading for a birth profile by splitting the zodiac into 36 ten-degree decans
 * and finding the decans that hold the Sun, the Ascendant, the Moon and seven bodies. Each decan
 * gets a Chaldean ruler and a triplicity sign with that sign's ruler. Compute fills a Reading in a
 * fixed order: summary tiles, a lazily drawn circle portrait, a numbered calculation text, cards
 * looked up in the book by decan headings, and a table. A fixed date table gives a second,
 * calendar-based decan for the Sun, and the texts report whether it agrees with the degree-based
 * one. Every helper works on a decan index 0–35, where k / 3 is the sign and k % 3 is the decan
 * within that sign.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;
using Path = System.Windows.Shapes.Path;

namespace Astrograph.Systems
{
    public sealed class Decans : NumSystem
    {
        public override int BookNo => 11;
        public override string Name => "Деканы";
        public override string Icon => "\uE734";
        public override Field[] Fields => Field.Birth;

        /// <summary>
        /// Roman decan numbers, indexed by k % 3.
        /// </summary>
        static readonly string[] RomanD = new[] { "I", "II", "III" };
        /// <summary>
        /// Genitive sign names in zodiac order, used in phrases such as "I декан Овна".
        /// </summary>
        static readonly string[] SignGen = new[] { "Овна", "Тельца", "Близнецов", "Рака", "Льва", "Девы", "Весов", "Скорпиона", "Стрельца", "Козерога", "Водолея", "Рыб" };
        /// <summary>
        /// Seven bodies in the order Chaldean cycles through. Starting at Mars makes decan 0 (Aries
        /// I) fall to Mars.
        /// </summary>
        static readonly Body[] Band = { Body.Mars, Body.Sun, Body.Venus, Body.Mercury, Body.Moon, Body.Saturn, Body.Jupiter };
        // даты вхождения Солнца в декан: 1 декан начинается 21 марта, далее через 10 дней
        static readonly int[,] DateStart = {
            {21,3},{31,3},{10,4},{20,4},{1,5},{11,5},{21,5},{1,6},{11,6},{22,6},{2,7},{13,7},{23,7},{3,8},{13,8},{23,8},{3,9},{13,9},{23,9},{4,10},{14,10},{24,10},{3,11},{13,11},{23,11},{3,12},{12,12},{22,12},{1,1},{11,1},{21,1},{30,1},{9,2},{19,2},{1,3},{11,3},
        };

        /// <summary>
        /// Normalizes the longitude, floors it to tens of degrees and wraps the result into 0–35.
        /// For example, 125.3° gives 12, which is Leo (12 / 3 = 4), decan I (12 % 3 = 0).
        /// </summary>
        static int DecanOf(double lon) => (int)(Ephemeris.Norm(lon) / 10) % 36;
        /// <summary>
        /// Walks the seven-body cycle across all 36 decans without restarting at each sign. For
        /// example, k = 7 gives Band[0], Mars again, and k = 35 gives 35 % 7 = 0, also Mars.
        /// </summary>
        static Body Chaldean(int k) => Band[k % 7];
        /// <summary>
        /// Returns the sign itself for decan I, the sign four places on for II, and eight places on
        /// for III, all of the same element. For example, Pisces III (k = 35) gives (11 + 8) % 12 =
        /// 7, Scorpio.
        /// </summary>
        static int TripSign(int k) => (k / 3 + 4 * (k % 3)) % 12;
        static Body TripRuler(int k) => Zodiac.Ruler[TripSign(k)];
        /// <summary>
        /// Title is the short label used on tiles, in the table and as a row key, while H3 below is
        /// the section heading passed to WestBookKit.Find. Changing either one changes which book
        /// entries are matched.
        /// </summary>
        static string Title(int k) => Zodiac.Glyphs[k / 3] + " " + Zodiac.Names[k / 3] + " " + RomanD[k % 3];
        static string H3(int k) => Zodiac.Glyphs[k / 3] + " " + Zodiac.Names[k / 3] + ", " + RomanD[k % 3] + " декан";
        static string G(Body b) => Planets.Glyph(b);

        /// <summary>
        /// Picks the table row whose start date is the latest one not after the given date. A start
        /// that falls later in the same year is moved back a year, so dates in early January still
        /// match December rows. For example, 5 January gives 1 January (k = 28, Capricorn II) and
        /// an end of 10 January.
        /// </summary>
        static int DecanByDate(DateTime date, out DateTime start, out DateTime end)
        {
            // start begins at MinValue, so the first row always wins the first comparison and best
            // is always set.
            int best = 0; start = DateTime.MinValue;
            for (int k = 0; k < 36; k++)
            {
                var d = new DateTime(date.Year, DateStart[k, 1], DateStart[k, 0]);
                if (d > date) d = d.AddYears(-1);
                if (d > start) { start = d; best = k; }
            }
            int nk = (best + 1) % 36;
            var e = new DateTime(start.Year, DateStart[nk, 1], DateStart[nk, 0]);
            // The next start is rebuilt in the start's year. When it lands on or before the start,
            // as for 22 December followed by 1 January, it is moved into the following year.
            if (e <= start) e = e.AddYears(1);
            end = e.AddDays(-1);
            return best;
        }

        public override Reading Compute(Profile p)
        {
            // book, l (the calculation text) and r are shared by every section below.
            var m = p.NeedBirth(); var c = Chart.Of(m); var book = Book; var l = new StringBuilder();
            double sun = c[Body.Sun]; int k0 = DecanOf(sun); int kAsc = DecanOf(c.Asc);
            // The date decan comes from the local calendar date only, while k0 comes from the
            // Sun's computed longitude.
            int kDate = DecanByDate(m.Local.Date, out var d0, out var d1);
            var r = new Reading();

            r.Tiles(new Tile("Декан Солнца", Title(k0), "халд. " + G(Chaldean(k0)) + " " + Planets.Name(Chaldean(k0)) + " · тройств. " + Zodiac.Glyphs[TripSign(k0)] + " " + G(TripRuler(k0))),
                new Tile("Декан Асцендента", Title(kAsc), "халд. " + G(Chaldean(kAsc)) + " · тройств. " + Zodiac.Glyphs[TripSign(kAsc)] + " " + G(TripRuler(kAsc))),
                new Tile("Декан Луны", Title(DecanOf(c[Body.Moon])), "халд. " + G(Chaldean(DecanOf(c[Body.Moon])))));
            // Circle is passed as a delegate, so the wheel is drawn only when the portrait is
            // requested.
            r.Portrait("Круг тридцати шести деканов", () => Circle(c));

            l.AppendLine(m.ToString());
            l.AppendLine("Солнце " + Zodiac.Short(sun) + ", Асцендент " + Zodiac.Short(c.Asc));
            int sign = k0 / 3;
            l.AppendLine("1. Знак Солнца: " + m.Local.ToString("dd.MM")
                + " → " + Zodiac.Names[Zodiac.Sign(sun)] + ".");
            l.AppendLine("2. Декан по дате: таблица — " + RomanD[kDate % 3] + " декан " + SignGen[kDate / 3] + ", " + d0.ToString("dd.MM") + "–" + d1.ToString("dd.MM") + ".");

            // Finds the Sun's entry into the decan's lower edge by searching from 12 days before
            // birth, and its exit at the upper edge by searching from 1 day before. At about one
            // degree a day, the Sun spends roughly ten days in a decan.
            double e1 = Ephemeris.SunReaches(k0 * 10, m.JdUT - 12), e2 = Ephemeris.SunReaches(k0 * 10 + 10, m.JdUT - 1);
            // If the entry found lies after birth, the search is repeated from 16 days earlier so
            // that the entry precedes the birth moment.
            if (e1 > m.JdUT) e1 = Ephemeris.SunReaches(k0 * 10, m.JdUT - 16);
            // m.Zone / 24 turns the hour offset into days, so the printed dates are local dates.
            l.AppendLine("   (В " + m.Local.Year + " году Солнце вошло в " + RomanD[k0 % 3] + " декан " + Ephemeris.FromJD(e1 + m.Zone / 24.0).ToString("dd.MM")
                + ", в следующий — " + Ephemeris.FromJD(e2 + m.Zone / 24.0).ToString("dd.MM") + (kDate == k0 ? ": совпадает.)" : ": по дате выходит соседний декан, решает градус.)"));

            // Degree within the sign. For example, 125.3° gives 5.3° of Leo.
            double od = Ephemeris.Norm(sun) % 30;
            l.AppendLine("3. Декан по градусу: " + od.ToString("0.0", Zodiac.Ru) + "° " + SignGen[sign] + " → "
                + (k0 % 3) * 10 + "°–" + ((k0 % 3) * 10 + 10) + "° → " + RomanD[k0 % 3] + " декан." + (kDate == k0 ? " Совпадает." : " Расходится с датой."));

            l.AppendLine("4. Халдейский правитель: " + Zodiac.Names[sign] + " — "
                + string.Join(" ", Enumerable.Range(0, 3).Select(i => G(Chaldean(sign * 3 + i)))) + " → " + RomanD[k0 % 3] + " декан — " + G(Chaldean(k0)) + " " + Planets.Name(Chaldean(k0)) + ".");
            // TripSign(sign * 3) is the sign itself, so only decans II and III need lookups here.
            l.AppendLine("5. По тройственности: " + Zodiac.Names[sign] + " (I) → " + Zodiac.Names[TripSign(sign * 3 + 1)] + " (II) → " + Zodiac.Names[TripSign(sign * 3 + 2)] + " (III).");
            l.AppendLine("   " + RomanD[k0 % 3] + " декан — " + Zodiac.Glyphs[TripSign(k0)] + " " + Zodiac.Names[TripSign(k0)] + ", правитель " + G(TripRuler(k0)) + " " + Planets.Name(TripRuler(k0)) + ".");
            // Distance to the nearer decan boundary inside the sign. For example, od = 19.6 gives
            // min(9.6, 0.4) = 0.4, which is under 1°, so the boundary note is printed.
            double edge = Math.Min(od % 10, 10 - (od % 10));
            if (edge < 1) l.AppendLine("   Солнце у границы декана (" + edge.ToString("0.00", Zodiac.Ru) + "° до края): по правилу решает градус Солнца, он известен.");
            l.AppendLine("6. Асцендент " + Zodiac.Short(c.Asc) + " → " + Title(kAsc) + ": халд. " + G(Chaldean(kAsc)) + ", тройств. " + Zodiac.Names[TripSign(kAsc)] + " " + G(TripRuler(kAsc)) + " — облик.");
            l.AppendLine("7. Семь светил по деканам:");
            foreach (var b in Planets.Seven)
            {
                int kk = DecanOf(c[b]);
                l.AppendLine("   " + G(b) + " " + Zodiac.Short(c[b]).PadRight(10) + " → " + Title(kk).PadRight(16) + " халд. " + G(Chaldean(kk)) + ", тройств. " + Zodiac.Glyphs[TripSign(kk)] + " " + G(TripRuler(kk)));
            }
            l.Append("ИТОГ: " + RomanD[k0 % 3] + " декан " + SignGen[sign] + " — " + Planets.Name(Chaldean(k0)) + " и " + Zodiac.Names[TripSign(k0)] + ".");
            r.Calc("Расчёт", l.ToString());

            r.Head("Декан Солнца — " + Title(k0), "лик дня рождения: образ, нрав, судьба, дар, слабость, ремесло");
            string sec = H3(k0);
            // Looks up seven subsections under the Sun decan's heading. Образ is coloured gold,
            // Слабость rose, and the rest azure.
            foreach (var h in new[] { "Образ", "Два правителя", "Нрав", "Судьба", "Дар", "Слабость", "Ремесло" })
                r.Card(WestBookKit.Find(book, sec, h), h == "Образ" ? Tone.Gold : h == "Слабость" ? Tone.Rose : Tone.Azure, h + " — " + Title(k0));
            Rulers(book, r, k0);
            AscRow(book, r, k0, "Как восходящий декан — " + Title(k0));
            // Shown only when the table and the degree disagree. The calendar decan's Образ card
            // is added in rose beside the degree-based result.
            if (kDate != k0) { r.Note("Таблица дат даёт " + Title(kDate) + ", градус Солнца — " + Title(k0) + ": решает градус, соседний декан — отзвук."); r.Card(WestBookKit.Find(book, H3(kDate), "Образ"), Tone.Rose, "Образ декана по дате — " + Title(kDate)); }

            r.Head("Декан Асцендента — " + Title(kAsc), "декан восходящего знака говорит о внешности и облике");
            r.Card(WestBookKit.Find(book, H3(kAsc), "Образ"), Tone.Gold, "Облик — образ декана " + Title(kAsc));
            r.Card(WestBookKit.Find(book, H3(kAsc), "Нрав"), Tone.Azure, "Нрав декана " + Title(kAsc));
            Rulers(book, r, kAsc);
            AscRow(book, r, kAsc, "Восходящий декан — ответ");

            r.Head("Семь светил в деканах", "Солнце — призвание, Луна — сердце и привычки, Меркурий — ум, Венера — любовь, Марс — сила, Юпитер — удача, Сатурн — испытание");
            var rows = new List<string[]>();
            foreach (var b in Planets.Seven)
            {
                int kk = DecanOf(c[b]);
                // Looks up the book row for the body in the sign. Column 1 + kk % 3 then selects
                // the text for decan I, II or III.
                var row = WestBookKit.Row(book, Zodiac.Glyphs[kk / 3] + " " + Zodiac.Names[kk / 3], G(b) + " " + Planets.Name(b), true);
                WestBookKit.RowCard(r, row, 1 + kk % 3, b == Body.Sun || b == Body.Moon ? Tone.Gold : Tone.Azure, G(b) + " " + Planets.Name(b) + " в " + Title(kk) + " (" + Zodiac.Short(c[b]) + ")");
                rows.Add(new[] { G(b) + " " + Planets.Name(b), Zodiac.Short(c[b]), Title(kk), G(Chaldean(kk)) + " " + Planets.Name(Chaldean(kk)), Zodiac.Glyphs[TripSign(kk)] + " " + G(TripRuler(kk)) });
            }
            // The Ascendant is appended as a final table row after the seven bodies.
            rows.Add(new[] { "Асцендент", Zodiac.Short(c.Asc), Title(kAsc), G(Chaldean(kAsc)) + " " + Planets.Name(Chaldean(kAsc)), Zodiac.Glyphs[TripSign(kAsc)] + " " + G(TripRuler(kAsc)) });
            r.Visual("Деканы карты", () => Vis.Table(new[] { "Светило", "Место", "Декан", "Халдейский", "Тройств." }, rows));
            return r;
        }

        /// <summary>
        /// Reads the book row keyed by sign glyph and Roman numeral, and skips the card when the
        /// row is missing or has fewer than five cells. The fourth cell ends the title and the
        /// fifth is the body. A leading minus in the fourth cell turns the card rose.
        /// </summary>
        static void Rulers(Book b, Reading r, int k)
        {
            var row = WestBookKit.Row(b, "Два правителя каждого декана", Zodiac.Glyphs[k / 3] + " " + RomanD[k % 3]);
            if (row == null || row.Count < 5) return;
            r.Card("Два правителя: " + G(Chaldean(k)) + " и " + G(TripRuler(k)) + " — " + row[3], row[4], row[3].StartsWith("−") ? Tone.Rose : Tone.Gold);
        }
        /// <summary>
        /// Always takes column 2 of the Ascendant-decan row for the decan's title.
        /// </summary>
        static void AscRow(Book b, Reading r, int k, string title)
        {
            var row = WestBookKit.Row(b, "Декан восходящего знака", Title(k));
            WestBookKit.RowCard(r, row, 2, Tone.Azure, title);
        }

        static Color Gold => Schemes.Gold;
        static Color Azure => Schemes.Azure;
        static Color Rose => Schemes.Rose;
        static Color Ink => Schemes.Ink;
        static Color Dim => Schemes.Dim;

        /// <summary>
        /// Draws three concentric bands on a 660×660 canvas. From outside in, they hold the signs
        /// (R−38 to R), the decans with Chaldean glyphs (R−86 to R−38) and the triplicity signs
        /// (R−132 to R−86). Bodies, the Ascendant and a centre caption are drawn inside them.
        /// </summary>
        static FrameworkElement Circle(Chart c)
        {
            var cv = Schemes.New(660, 660);
            const double cx = 330, cy = 330, R = 318;
            WestBookKit.Halo(cv, cx, cy, R + 20, Azure);
            // Adding 180° puts 0° Aries at the left, and negating the sine flips screen y, so
            // longitude increases counterclockwise. For example, 90° maps to the bottom.
            Func<double, double, Point> pt = (lon, rr) => { double a = (180 + lon) * Math.PI / 180; return new Point(cx + rr * Math.Cos(a), cy - rr * Math.Sin(a)); };
            int k0 = DecanOf(c[Body.Sun]), kAsc = DecanOf(c.Asc);

            for (int i = 0; i < 12; i++)
            {
                // Even signs get alpha 0x20 and odd ones 0x10, so neighbouring signs alternate in
                // shade.
                Wheel.Sector(cv, cx, cy, R - 38, R, i * 30, i * 30 + 30, 0, Color.FromArgb(i % 2 == 0 ? (byte)0x20 : (byte)0x10, Gold.R, Gold.G, Gold.B));
                Wheel.Glyph(cv, pt(i * 30 + 15, R - 19), Zodiac.Glyphs[i], 21, Gold, Zodiac.Names[i]);
            }
            for (int k = 0; k < 36; k++)
            {
                double lo = k * 10, hi = lo + 10;
                Body ch = Chaldean(k);
                // Colour depends on the Chaldean ruler: Sun and Jupiter gold, Mars rose, Moon and
                // Venus azure, Mercury and Saturn ink.
                var tone = ch == Body.Sun || ch == Body.Jupiter ? Gold : (ch == Body.Mars ? Rose : (ch == Body.Moon || ch == Body.Venus) ? Azure : Ink);
                // The Sun's and the Ascendant's decans get much stronger fills in both inner
                // bands.
                bool hot = k == k0 || k == kAsc;
                Wheel.Sector(cv, cx, cy, R - 86, R - 38, lo, hi, 0, Color.FromArgb(hot ? (byte)0x55 : (k % 2 == 0 ? (byte)0x1A : (byte)0x0C), tone.R, tone.G, tone.B));
                Wheel.Sector(cv, cx, cy, R - 132, R - 86, lo, hi, 0, Color.FromArgb(hot ? (byte)0x30 : (byte)0x08, Azure.R, Azure.G, Azure.B));
                var a = pt(lo, R - 132); var b2 = pt(lo, R - 38);
                // Sign boundaries (k % 3 == 0) are drawn heavier and more opaque than decan
                // boundaries.
                Schemes.Line(cv, a.X, a.Y, b2.X, b2.Y, Color.FromArgb((byte)(k % 3 == 0 ? 160 : 72), Gold.R, Gold.G, Gold.B), k % 3 == 0 ? 1.1 : 0.6, false);
                Wheel.Glyph(cv, pt(lo + 5, R - 56), G(ch), 17, tone, RomanD[k % 3] + " декан " + Zodiac.Names[k / 3] + " — " + Planets.Name(ch));
                WestBookKit.Label(cv, pt(lo + 5, R - 79).X, pt(lo + 5, R - 79).Y - 7, RomanD[k % 3], 9, Dim, 30, false);
                Wheel.Glyph(cv, pt(lo + 5, R - 109), Zodiac.Glyphs[TripSign(k)], 14, Color.FromArgb(192, Azure.R, Azure.G, Azure.B), "по тройственности — " + Zodiac.Names[TripSign(k)]);
            }
            Schemes.Ring(cv, cx, cy, R, Color.FromArgb(176, Gold.R, Gold.G, Gold.B), 1.3);
            Schemes.Ring(cv, cx, cy, R - 38, Color.FromArgb(144, Gold.R, Gold.G, Gold.B), 1.0);
            Schemes.Ring(cv, cx, cy, R - 86, Color.FromArgb(96, Azure.R, Azure.G, Azure.B), 0.8);
            Schemes.Ring(cv, cx, cy, R - 132, Color.FromArgb(96, Azure.R, Azure.G, Azure.B), 0.8);

            // светила: глифы с выносными линиями
            var pts = Planets.Seven.Select(pl => { double lon = c[pl]; return new WheelPoint(lon, Planets.Glyph(pl), Planets.Name(pl) + " " + Zodiac.Short(c[pl]), pl == Body.Sun ? Gold : (pl == Body.Moon ? Azure : Ink), pl == Body.Sun); }).ToList();
            // Label angles are spread in longitude order. Any label closer than 10.5° to the one
            // before it is pushed forward, so 100°, 105° and 108° become 100°, 110.5° and 121°.
            // Angles may pass 360°, which pt still maps through sin and cos.
            var ls = pts.OrderBy(x => x.Lon).ToList();
            double[] lines = ls.Select(x => x.Lon).ToArray();
            for (int pass = 0; pass < 10; pass++)
                for (int j = 1; j < lines.Length; j++)
                    if (lines[j] - lines[j - 1] < 10.5) lines[j] = lines[j - 1] + 10.5;
            for (int i = 0; i < ls.Count; i++)
            {
                // Each leader line runs radially at the true longitude from R−132 to R−144, then
                // angles off to the spread label position at R−166.
                var w = ls[i]; var p1 = pt(w.Lon, R - 132); var p2 = pt(w.Lon, R - 144); var p3 = pt(lines[i], R - 166);
                Schemes.Line(cv, p1.X, p1.Y, p2.X, p2.Y, w.Tone, 1.6); Schemes.Line(cv, p2.X, p2.Y, p3.X, p3.Y, Color.FromArgb(96, w.Tone.R, w.Tone.G, w.Tone.B), 0.8);
                Schemes.Disk(cv, p3.X, p3.Y, 17, w.Tone, w.Hot); Wheel.Glyph(cv, p3, w.Glyph, 20, w.Tone, w.Label);
            }

            // The Ascendant line crosses every band, from R−208 out to just beyond the outer ring,
            // and its label sits further inside.
            var pa = pt(c.Asc, R - 208); var pb = pt(c.Asc, R + 4);
            Schemes.Line(cv, pa.X, pa.Y, pb.X, pb.Y, Rose, 2.0);
            var aa = pt(c.Asc, R - 224); WestBookKit.Label(cv, aa.X, aa.Y - 8, "Асц", 12, Rose, 40, true);
            WestBookKit.Label(cv, cx, cy - 30, "Солнце", 12, Dim, 160, false);
            // The centre caption repeats the Sun's decan with its Chaldean ruler, triplicity sign
            // and triplicity ruler.
            WestBookKit.Label(cv, cx, cy - 12, RomanD[k0 % 3] + " декан " + Zodiac.Names[k0 / 3], 15, Gold, 170, true);
            WestBookKit.Label(cv, cx, cy + 10, G(Chaldean(k0)) + " " + Planets.Name(Chaldean(k0)) + " · " + Zodiac.Glyphs[TripSign(k0)] + " " + G(TripRuler(k0)), 13, Ink, 170, false);
            return cv;
        }
    }
}
