/*
 * Computes secondary progressions by the day-for-a-year rule: an age of N years becomes N days
 * after birth, and the ephemeris at birth JD + N gives the progressed bodies, while Asc and MC are
 * moved by the Sun's arc. Compute compares progressed with natal points for 1° aspects. It then
 * scans the first days after birth with sampling-plus-bisection helpers (Ingresses, PhaseStarts,
 * AspectTimes, Stations), whose Ev lists are timed in days after birth and read directly as years
 * of age. The results fill a Reading with tiles, a chart wheel, calculation texts, book cards and
 * two drawings. Indices 0 to 8 name the same point in the parallel arrays: the seven bodies in
 * Seven's order, then Asc, then MC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    public sealed class Progressions : NumSystem
    {
        /// <summary>
        /// Length of the year in days, used both ways: to turn elapsed Julian days into an age in
        /// years, and in When to turn an age back into calendar days.
        /// </summary>
        const double Year = 365.2422;
        /// <summary>
        /// Largest allowed gap in degrees between an exact aspect angle and the actual separation,
        /// for the aspects found at the target date.
        /// </summary>
        const double Orb = 1;

        public override int BookNo => 17;
        public override string Name => "Вторичные прогрессии";
        public override string Icon => "\uE708";
        /// <summary>
        /// Input fields are the birth fields plus the target date and time of the progression.
        /// </summary>
        public override Field[] Fields => Field.Birth.Concat(new[] { Field.Target, Field.TargetTime }).ToArray();

        /// <summary>
        /// Order sets the meaning of indices 0 to 6 in Sym, Disk, nat, prog and speed; Sym and Disk
        /// add Asc at 7 and MC at 8.
        /// </summary>
        static readonly Body[] Seven = { Body.Sun, Body.Moon, Body.Mercury, Body.Venus, Body.Mars, Body.Jupiter, Body.Saturn };
        static readonly string[] Sym = { "☉", "☽", "☿", "♀", "♂", "♃", "♄", "Асц", "MC" };
        static readonly string[] Disk = { "☉", "☽", "☿", "♀", "♂", "♃", "♄", "Ас", "MC" };
        /// <summary>
        /// The aspect tables AspGlyph, AspName and AspAngle are parallel: index k is one aspect
        /// kind, and Asp.Kind, Ev.B and ToneOf use the same k.
        /// </summary>
        static readonly string[] AspGlyph = { "☌", "⚹", "□", "△", "☍" };
        static readonly string[] AspName = { "соединение", "секстиль", "квадрат", "тригон", "оппозиция" };
        static readonly double[] AspAngle = { 0, 60, 90, 120, 180 };
        /// <summary>
        /// Index is the 45° sector of the Moon−Sun elongation, from 0 at new moon to 7 for the last
        /// sector before the next one. PhaseKey holds the matching book entry titles.
        /// </summary>
        static readonly string[] PhaseName = { "новолуние", "растущий серп", "первая четверть", "выпуклая растущая", "полнолуние", "рассеивание", "последняя четверть", "бальзамический серп" };
        static readonly string[] PhaseKey = { "Фаза новолуния", "Фаза растущего серпа", "Фаза первой четверти", "Фаза выпуклой растущей", "Фаза полнолуния", "Фаза рассеивания", "Фаза последней четверти", "Фаза бальзамического серпа" };
        /// <summary>
        /// Indexed by sign number from Aries. Each entry already carries the right Russian
        /// preposition for "enters", so Leo gets "во".
        /// </summary>
        static readonly string[] Acc = { "в Овен", "в Телец", "в Близнецы", "в Рак", "во Льва", "в Деву", "в Весы", "в Скорпион", "в Стрелец", "в Козерог", "в Водолей", "в Рыбы" };
        static readonly string[] Months = { "январь", "февраль", "март", "апрель", "май", "июнь", "июль", "август", "сентябрь", "октябрь", "ноябрь", "декабрь" };
        /// <summary>
        /// Short genitive month names for the day-to-year table at the end of Compute.
        /// </summary>
        static readonly string[] MonthsGen = { "янв.", "февр.", "марта", "апр.", "мая", "июня", "июля", "авг.", "сент.", "окт.", "нояб.", "дек." };

        public override Reading Compute(Profile p)
        {
            var b = p.NeedBirth();
            var c = Chart.Of(b);
            var goal = p.TargetMoment();
            // Example: a target 10 957.3 Julian days after birth gives N = 10957.3 / 365.2422 ≈
            // 30.0.
            double N = (goal.JdUT - b.JdUT) / Year;                 // возраст в сутках = годах после рождения
            // A target equal to the birth moment gives N = 0 and is accepted; only an earlier
            // target is refused.
            if (N < 0) throw new NeedInput("Дата расчёта раньше рождения. Укажите в поле «На какую дату» день после рождения или оставьте его пустым.");

            // One ephemeris day stands for one year of life, so age 30.5 reads the sky 30.5 days
            // after the birth JD.
            double jb = b.JdUT, jNow = jb + N;
            double birthYear = YearFraction(b.Local);
            // Span of days scanned for ingresses, phases and stations: 90 up to age 89, N+1 beyond
            // that so the target date stays inside the scan.
            double life = N <= 89 ? 90 : N + 1;     // the treatise's own day span, with a little headroom over a long life

            // Natal longitudes: the seven bodies from the chart, then Asc and MC.
            var nat = new double[9];
            for (int i = 0; i < 7; i++) nat[i] = c[Seven[i]];
            nat[7] = c.Asc; nat[8] = c.Mc;
            var prog = new double[9]; var speed = new double[7];
            // Speed is in degrees per day; a negative value marks retrograde motion and adds the "
            // R" marks later.
            for (int i = 0; i < 7; i++) { prog[i] = Ephemeris.Lon(Seven[i], jNow); speed[i] = Ephemeris.Speed(Seven[i], jNow); }
            // The mean solar motion N × 0.985647 gives an estimate, and Diff picks the real Sun
            // travel closest to it, so the arc stays correct across 0° Aries. Example: N = 30,
            // natal Sun 350°, progressed Sun 19.9°: the raw difference is −330.1, Diff against
            // 29.57 gives 0.33, so the arc is 29.9°.
            double arc = N * 0.985647 + Ephemeris.Diff(prog[0] - nat[0], N * 0.985647);   // chart shifted by the arc
            // Asc and MC are not recomputed from houses; both are pushed forward by the same arc.
            prog[7] = Ephemeris.Norm(nat[7] + arc); prog[8] = Ephemeris.Norm(nat[8] + arc);

            double phaseAngle = Ephemeris.Norm(prog[1] - prog[0]);          // Moon − Sun
            // The cast truncates to a 45° sector; % 8 folds an angle of exactly 360 back to new
            // moon. Example: 100° / 45 = 2.2, which gives sector 2, first quarter.
            int phase = (int)(phaseAngle / 45.0) % 8;

            // aspects: every progressed body with every natal body, 1° orb
            var aspects = new List<Asp>();
            // Pairs a progressed point i with a natal point j, including each point with its own
            // natal place, such as a Moon return.
            for (int i = 0; i < 9; i++) for (int j = 0; j < 9; j++)
                {
                    if (i >= 7 && j >= 7) continue;                 // Asc−MC mean nothing
                    // Diff is signed, so |d| lies between 0 and 180 and can be tested against
                    // every aspect angle.
                    double d = Ephemeris.Diff(prog[i], nat[j]);
                    // A negative dev means the separation is still short of the exact angle.
                    // Example: d = 119.4 gives a trine with dev −0.6, which is kept; d = −91.3
                    // gives a square with dev 1.3, which is dropped. A 1° orb cannot fit two of
                    // these angles at once.
                    for (int k = 0; k < 5; k++) { double dev = Math.Abs(d) - AspAngle[k]; if (Math.Abs(dev) <= Orb) aspects.Add(new Asp { Prog = i, Nat = j, Kind = k, Dev = dev }); }
                }

            // Longitude as a function of days after birth, the time base shared by all the scan
            // helpers.
            System.Func<double, double> moon = t => Ephemeris.MoonLon(jb + t);
            System.Func<double, double> sun = t => Ephemeris.Sun(jb + t);
            // The Moon moves about 12–15° a day, so quarter-day steps stay well below one 30° sign
            // and each step can hold at most one ingress.
            var moonSigns = Ingresses(moon, 0, life, 0.25);
            var sunSigns = Ingresses(sun, 0, life, 1);
            var phases = PhaseStarts(moon, sun, 0, life);
            // Sun aspects over the whole span skip the conjunction found at birth itself. Moon
            // aspects are timed only for one year before and after the target, with 0.04-day
            // steps, to catch the Moon's fast passes.
            var sunAsp = AspectTimes(sun, nat, 0, life, 0.5, true);
            var moonAsp = AspectTimes(moon, nat, Math.Max(0, N - 1), N + 1, 0.04, false);
            var stations = new List<Ev>();
            var retroAtBirth = new bool[7];
            // Only Mercury to Saturn, indices 2 to 6, are checked, for both retrograde at birth
            // and stations; the Sun and Moon are not included.
            for (int i = 2; i < 7; i++) { retroAtBirth[i] = c.Speed[(int)Seven[i]] < 0; stations.AddRange(Stations(Seven[i], i, jb, life)); }

            var book = Book;
            var r = new Reading();
            r.Tiles(
                new Tile("Возраст", Num(N, 1), "лет = суток после рождения"),
                new Tile("Пр. Луна", Zodiac.Short(prog[1]), Planets.InHouse(c.WholeSignHouse(prog[1]))),
                new Tile("Пр. Солнце", Zodiac.Short(prog[0]), Zodiac.Names[Zodiac.Sign(prog[0])]),
                new Tile("Фаза: ☽ − ☉", Num(phaseAngle, 1) + "°", PhaseName[phase]),
                new Tile("Солнечная дуга", Num(arc, 2) + "°", "Асц " + Zodiac.Short(prog[7]) + ", MC " + Zodiac.Short(prog[8])));

            // Progressed points that form at least one aspect. In the wheel, only the Sun's entry
            // reads it.
            var hot = new HashSet<int>(aspects.Select(a => a.Prog));
            r.Portrait("Внутри натальная карта, снаружи прогрессии на " + goal.Local.ToString("dd.MM.yyyy"), () =>
            {
                var prog_pts = new List<WheelPoint>();
                // The last WheelPoint argument is always true for the Moon, and true for the Sun
                // only when it is aspected; Moon points use the rose scheme, all others gold.
                for (int i = 0; i < 9; i++) prog_pts.Add(new WheelPoint(prog[i], Disk[i], "Прогр. " + Sym[i] + " " + Zodiac.Short(prog[i]) + (i >= 2 && i < 7 && speed[i] < 0 ? " R" : ""),
                    i == 1 ? Schemes.Rose : Schemes.Gold, i == 1 || (i == 0 && hot.Contains(0))));
                var nat_pts = new List<WheelPoint>();
                for (int i = 0; i < 7; i++) nat_pts.Add(new WheelPoint(nat[i], Disk[i], "Натал. " + Sym[i] + " " + Zodiac.Short(nat[i]), Schemes.Azure, false));
                var natc = new double[12];
                // Whole-sign cusps start at 0° of the Asc sign and go up by 30. Example: Asc 75°
                // (index 2) gives 60, 90, 120 and so on.
                for (int i = 0; i < 12; i++) natc[i] = (Zodiac.Sign(c.Asc) + i) * 30;
                return Wheel.Draw(c.Asc, c.Mc, natc, prog_pts, nat_pts, PhaseName[phase]);
            });

            var s = new System.Text.StringBuilder();
            s.AppendLine(b.ToString());
            s.AppendLine("Момент рождения: " + b.Utc.ToString("dd.MM.yyyy HH:mm") + " UT, JD " + Num(jb, 3));
            s.AppendLine("На " + goal.Local.ToString("dd.MM.yyyy") + ": N = " + Num(N, 2) + " → JD " + Num(jb, 3) + " + " + Num(N, 2) + " = " + Num(jNow, 3) + " (" + Ephemeris.FromJD(jNow).ToString("dd.MM.yyyy HH:mm") + " UT)");
            if (N > 100) s.AppendLine("Возраст больше ста лет: прогрессии посчитаны, но лежат за пределами жизни, которую описывает трактат.");
            s.AppendLine("  солнечная дуга = прогр. ☉ − натал. ☉ = " + Num(arc, 2) + "°");
            // Body rows show daily speed with R when retrograde. The Asc and MC rows instead show
            // the natal angle they came from, plus the arc.
            for (int i = 0; i < 9; i++) s.AppendLine("  прогр. " + Sym[i].PadRight(4) + Zodiac.Short(prog[i]).PadRight(10) + " " + (c.WholeSignHouse(prog[i]) + "-й дом").PadRight(10) + (i < 7 ? Num(speed[i], 3) + "°/сут" + (i >= 2 && speed[i] < 0 ? " R" : "") : "натал. " + Zodiac.Short(nat[i]) + " + дуга"));
            s.AppendLine("  фаза: ☽ − ☉ = " + Num(phaseAngle, 1) + "° → " + PhaseName[phase]);
            s.AppendLine("  аспекты к натальной карте (орбис 1°):");
            if (!aspects.Any()) s.AppendLine("    нет");
            foreach (var a in aspects) s.AppendLine("    прогр. " + Sym[a.Prog] + " " + AspGlyph[a.Kind] + " натал. " + Sym[a.Nat] + " (" + AspName[a.Kind] + ", отклонение " + Num(a.Dev, 2) + "°)");
            if (moonAsp.Count > 0)
            {
                s.AppendLine();
                s.AppendLine("Прогрессированная Луна за год до даты и год после — точные аспекты:");
                // Event times are days after birth, so adding them to the fractional birth year
                // gives the calendar year of the exact aspect.
                foreach (var e in moonAsp) s.AppendLine("  " + Num(birthYear + e.T, 2) + "  " + When(b.Local, e.T).PadRight(15) + " прогр. ☽ " + AspGlyph[e.B] + " натал. " + Sym[e.A]);
            }
            r.Calc("Расчёт", s.ToString());
            r.Visual("Ход прогрессированной Луны за жизнь", () => MoonCourse(moon, life, N, nat[1], nat[7], b.Local.Year, moonSigns));

            r.Head("Прогрессии на " + goal.Local.ToString("dd.MM.yyyy"), "возраст " + Num(N, 2) + " г.; начинается с Луны, затем Солнце, фаза и прочие планеты");
            if (N > 100) r.Note("Дата лежит далеко за пределами обычной жизни: трактат описывает прогрессии на девяносто суток после рождения.");

            // --- Moon
            r.Card("Прогрессированная Луна", book.Section("Прогрессированная Луна"), Tone.Azure);
            int moonSign = Zodiac.Sign(prog[1]);
            // The first ingress entry is the birth sign at T = 0, so the "since" date is only
            // shown for a later ingress.
            var lastMoonSign = moonSigns.LastOrDefault(e => e.T <= N);
            r.Card(book.Entry("Прогрессированная Луна в двенадцати знаках", "Прогрессированная Луна " + In(moonSign)), Tone.Gold,
                "Прогрессированная Луна " + In(moonSign) + " — " + Zodiac.Deg(prog[1]) + (lastMoonSign != null && lastMoonSign.T > 0 ? ", с " + Num(birthYear + lastMoonSign.T, 1) : ""));
            r.Card(book.Entry("Прогрессированная Луна в двенадцати домах", "Прогрессированная Луна " + Planets.InHouse(c.WholeSignHouse(prog[1]))), Tone.Gold);
            // Excludes only the Moon conjunct natal Moon, which gets the return card with its
            // special paragraph below; other aspects to the natal Moon still pass.
            foreach (var a in aspects.Where(x => x.Prog == 1 && (x.Nat != 1 || x.Kind > 0)))
                r.Card(book.Entry("Прогрессированная Луна к натальным", "Пр. ☽ → " + Sym[a.Nat] + ": " + a.KindWord), ToneOf(a.Kind), "Пр. ☽ " + AspGlyph[a.Kind] + " натал. " + Sym[a.Nat] + " — " + AspName[a.Kind] + ", отклонение " + Num(a.Dev, 2) + "°");
            foreach (var a in aspects.Where(x => x.Prog == 1 && x.Nat == 1 && x.Kind == 0))
            {
                r.Card(book.Entry("Прогрессированная Луна к натальным", "Пр. ☽ → ☽: соединение"), Tone.Gold, "Пр. ☽ ☌ натал. ☽ — возвращение Луны, отклонение " + Num(a.Dev, 2) + "°");
                r.Card("Возвращение прогрессированной Луны", Para(book, "Особые случаи", "Возвращение прогрессированной Луны."), Tone.Azure);
            }
            // Text check on the displayed degree: a progressed Moon in the last degree of its sign
            // gets the boundary note.
            if (Zodiac.Deg(prog[1]).StartsWith("29°")) r.Card("Знак на границе", Para(book, "Особые случаи", "Знак на границе."), Tone.Azure);

            // --- phases
            r.Card("Фазы", book.Section("Фазы"), Tone.Azure);
            // cur is the latest phase start at or before the target, nxt the first after it;
            // either may be missing near the ends of the scan.
            var cur = phases.LastOrDefault(e => e.T <= N);
            var nxt = phases.FirstOrDefault(e => e.T > N);
            r.Card(book.Entry("Прогрессированные лунные фазы", PhaseKey[phase]), Tone.Gold, PhaseKey[phase] + ": ☽ − ☉ = " + Num(phaseAngle, 1) + "°" + (cur != null ? ", с " + Num(birthYear + cur.T, 1) : "") + (nxt != null ? " до " + Num(birthYear + nxt.T, 1) : ""));
            // The new-moon card appears when any progressed new moon starts within one year of the
            // target, before or after.
            if (phases.Any(e => e.A == 0 && Math.Abs(e.T - N) <= 1)) r.Card("Прогрессированное новолуние", Para(book, "Особые случаи", "Прогрессированное новолуние."), Tone.Rose);

            // --- Sun
            r.Card("Прогрессированное Солнце", book.Section("Прогрессированное Солнце"), Tone.Azure);
            int sunSign = Zodiac.Sign(prog[0]);
            var lastSunSign = sunSigns.LastOrDefault(e => e.T <= N);
            r.Card(book.Entry("Прогрессированное Солнце входит", "Пр. ☉ входит " + Acc[sunSign]), Tone.Gold,
                "Прогрессированное Солнце " + In(sunSign) + (lastSunSign != null && lastSunSign.T > 0 ? " с " + Num(birthYear + lastSunSign.T, 1) : " с рождения"));
            // A progressed Sun conjunct natal Sun is shown only up to age 2; all other Sun aspects
            // are always shown.
            foreach (var a in aspects.Where(x => x.Prog == 0 && (x.Nat != 0 || x.Kind != 0 || N <= 2)))
                r.Card(book.Entry("Прогрессированное Солнце к натальным", "Пр. ☉ → " + Sym[a.Nat] + ": " + a.KindWord), ToneOf(a.Kind), "Пр. ☉ " + AspGlyph[a.Kind] + " натал. " + Sym[a.Nat] + " — " + AspName[a.Kind] + ", отклонение " + Num(a.Dev, 2) + "°");
            // Stricter than the Moon's rule: the Sun must be in the second half of the sign's last
            // degree, 29.5° or more.
            if (Zodiac.Deg(prog[0]).StartsWith("29°") && Ephemeris.Norm(prog[0]) % 30 >= 29.5) r.Card("Знак на границе", Para(book, "Особые случаи", "Знак на границе."), Tone.Azure);

            // --- planets
            r.Card("Меркурий, Венера и Марс", book.Section("Меркурий, Венера и Марс"), Tone.Azure);
            // Indexed by body index, so entries 0 and 1 are null padding and the loop uses only
            // Mercury, Venus and Mars.
            string[] titles = { null, null, "Прогрессированный Меркурий", "Прогрессированная Венера", "Прогрессированный Марс" };
            for (int i = 2; i < 5; i++)
            {
                int sign = Zodiac.Sign(prog[i]);
                r.Card(book.Entry(titles[i], "Пр. " + Sym[i] + " " + In(sign)), Tone.Gold, "Пр. " + Sym[i] + " " + In(sign) + " " + Zodiac.Deg(prog[i]) + ", " + Planets.InHouse(c.WholeSignHouse(prog[i])) + (speed[i] < 0 ? ", попятный" : ""));
            }

            // --- angles
            r.Card("Прогрессированные углы", book.Section("Прогрессированные углы"), Tone.Azure);
            r.Head("Остановки и развороты", "дни остановок в первые " + Num(life, 0) + " суток, переведённые в годы");

            // --- Jupiter and Saturn
            r.Card("Юпитер и Сатурн", book.Section("Юпитер и Сатурн"), Tone.Azure);
            // The stationary-planet paragraph is added when any station falls within two years of
            // the target age.
            if (stations.Any(e => Math.Abs(e.T - N) <= 2)) r.Card("Остановившаяся планета", Para(book, "Особые случаи", "Остановившаяся планета."), Tone.Rose);
            // Enumerable.Range(2, 5) is indices 2 to 6, Mercury to Saturn.
            if (Enumerable.Range(2, 5).Any(i => retroAtBirth[i])) r.Card("Ретроградная от рождения: " + String.Join(", ", Enumerable.Range(2, 5).Where(i => retroAtBirth[i]).Select(i => Sym[i])), Para(book, "Особые случаи", "Ретроградная от рождения."), Tone.Rose);
            foreach (var e in stations)
            {
                // Venus, index 3, takes feminine adjective endings in the Russian text; the other
                // planets take masculine ones.
                bool fem = e.A == 3;
                // B < 0 means the speed turned negative at the station, so the planet turns
                // retrograde; otherwise it turns direct.
                string what = "Пр. " + Sym[e.A] + " становится " + (e.B < 0 ? fem ? "ретроградной" : "ретроградным" : fem ? "прямой" : "прямым");
                r.Card(book.Entry("Остановки и развороты", what), e.B < 0 ? Tone.Rose : Tone.Gold, what + " — на " + Num(e.T, 1) + "-е сутки → " + Num(birthYear + e.T, 1) + " (" + When(b.Local, e.T) + ")");
            }
            if (stations.Count == 0) r.Note("За " + Num(life, 0) + " суток после рождения ни одна из планет от Меркурия до Сатурна не остановилась.");

            r.Head("Эпохи прогрессированного Солнца", "смена знака меняет тон жизни на три десятилетия");
            // Lists sign epochs of the progressed Sun other than its current sign. Each runs until
            // the next ingress, or "and beyond" for the last one scanned.
            for (int i = 0; i < sunSigns.Count; i++)
            {
                var e = sunSigns[i];
                if (e.A == sunSign) continue;
                double next = i + 1 < sunSigns.Count ? sunSigns[i + 1].T : -1;
                r.Card(book.Entry("Прогрессированное Солнце входит", "Пр. ☉ входит " + Acc[e.A]), Tone.Azure, "Пр. ☉ входит " + Acc[e.A] + " — " + (e.T <= 0 ? "с рождения" : "с " + Num(birthYear + e.T, 1)) + (next > 0 ? " до " + Num(birthYear + next, 1) : " и дальше"));
            }

            var all = new System.Text.StringBuilder();
            all.AppendLine("Прогрессированная Луна: вход в знаки");
            // Six Moon ingresses per printed line.
            for (int i = 0; i < moonSigns.Count; i += 6)
                all.AppendLine("  " + String.Join("  ", moonSigns.Skip(i).Take(6).Select(e => Zodiac.Glyphs[e.A] + " " + Num(birthYear + e.T, 1))));
            all.AppendLine("Прогрессированные фазы: начало каждой фазы");
            // cur is compared as a reference, so the marker goes only on the phase-start object
            // chosen as current.
            foreach (var e in phases) all.AppendLine("  " + Num(birthYear + e.T, 1) + " " + PhaseName[e.A] + (e.A == phase && e == cur ? "   ◄ сейчас" : ""));
            all.AppendLine("Прогрессированное Солнце: вход в знаки");
            foreach (var e in sunSigns) all.AppendLine("  " + Zodiac.Glyphs[e.A] + " " + Num(birthYear + e.T, 1));
            all.AppendLine("Главные аспекты прогрессированного Солнца к натальной карте");
            foreach (var e in sunAsp) all.AppendLine("  " + Num(birthYear + e.T, 1) + " прогр. ☉ " + AspGlyph[e.B] + " натал. " + Sym[e.A]);
            all.AppendLine("Скорость в сутки при рождении и остановки за " + Num(life, 0) + " суток:");
            for (int i = 2; i < 7; i++)
            {
                var hits = stations.Where(e => e.A == i).ToList();
                // Speed at birth from the natal chart, padded to a column so station lines line
                // up.
                string left = (Sym[i] + " " + Num(c.Speed[(int)Seven[i]], 3) + "°/сут").PadRight(16);
                // With no station in the scan, the birth direction of motion holds for the whole
                // span.
                if (hits.Count == 0) all.AppendLine("  " + left + "остановок нет, " + (retroAtBirth[i] ? "попятное движение всю жизнь" : "прямое движение всю жизнь"));
                foreach (var e in hits) all.AppendLine("  " + left + (e.B < 0 ? "ретроградная" : "прямая") + " остановка на " + Num(e.T, 1) + "-е сутки → " + Num(birthYear + e.T, 1));
            }
            r.Calc("Ход прогрессированной Луны и фазы за всю жизнь", all.ToString());
            r.Visual("Круг прогрессированных фаз", () => PhaseWheel(phases, phase, phaseAngle, birthYear));

            // --- houses and lunations
            r.Card("Обход домов и возвращения Луны", book.Section("Обход домов и возвращения Луны"), Tone.Azure);

            // --- alongside other techniques
            r.Card("Прогрессии рядом с другими способами", book.Section("Прогрессии рядом с другими способами"), Tone.Azure);

            var all2 = new System.Text.StringBuilder();
            // Day-to-year table: row y and column k give the calendar day y·10 + k days after the
            // birth date. For example, row 30, column +4 shows which day stands for age 34.
            all2.AppendLine("годы " + String.Join("", Enumerable.Range(0, 10).Select(k => ("+" + k).PadLeft(10))));
            for (int y = 0; y < 9; y++)
            {
                all2.Append((y * 10 < 10 ? "  " : " ") + (y * 10) + "  ");
                // Uses the local birth date at midnight, so every cell is a whole day, as the
                // table title states.
                for (int k = 0; k < 10; k++) { var d = b.Local.Date.AddDays(y * 10 + k); all2.Append((d.Day + " " + MonthsGen[d.Month - 1]).PadLeft(10)); }
                all2.AppendLine();
            }
            r.Calc("Какие сутки отвечают какому году (полночь местного времени)", all2.ToString());

            return r;
        }

        sealed class Asp
        {
            /// <summary>
            /// Prog and Nat are point indices 0 to 8; Kind is an aspect index; Dev is the signed
            /// gap to the exact angle.
            /// </summary>
            public int Prog, Nat, Kind; public double Dev;
            /// <summary>
            /// Maps conjunction to conjunction, sextile and trine to harmony, and square and
            /// opposition to tension; these words form part of the book entry titles.
            /// </summary>
            public string KindWord => Kind == 0 ? "соединение" : Kind == 1 || Kind == 3 ? "гармония" : "напряжение";
        }
        /// <summary>
        /// T is days after birth, which is also years of age. A is a sign, phase, natal point or
        /// body index, depending on the producer. B is an aspect kind, or the station direction
        /// −1/+1.
        /// </summary>
        sealed class Ev { public double T; public int A, B; }

        static List<Ev> Ingresses(System.Func<double, double> lon, double t0, double t1, double step)
        {
            // The list always opens with the sign at t0, so callers can read the birth sign from
            // the first entry.
            var outp = new List<Ev> { new Ev { T = t0, A = Zodiac.Sign(lon(t0)) } };
            int cur = outp[0].A;
            // The 1e-9 slack keeps the last step from being lost to floating-point drift.
            for (double t = t0 + step; t <= t1 + 1e-9; t += step)
            {
                int s = Zodiac.Sign(lon(t));
                if (s == cur) continue;
                double lo = t - step, hi = t;
                // Forty halvings shrink the step interval below a trillionth of a day. hi ends as
                // the earliest sampled time already in the new sign.
                for (int i = 0; i < 40; i++) { double mid = (lo + hi) / 2; if (Zodiac.Sign(lon(mid)) == cur) lo = mid; else hi = mid; }
                outp.Add(new Ev { T = hi, A = s });
                cur = s;
            }
            return outp;
        }

        static List<Ev> PhaseStarts(System.Func<double, double> moon, System.Func<double, double> sun, double t0, double t1)
        {
            // Same 45° sectoring as the phase at the target, applied to any day offset.
            System.Func<double, int> ph = t => (int)(Ephemeris.Norm(moon(t) - sun(t)) / 45.0) % 8;
            var outp = new List<Ev> { new Ev { T = t0, A = ph(t0) } };
            int cur = outp[0].A;
            // The Moon gains about 12° a day on the Sun, so one 45° phase lasts roughly 3.7 days;
            // quarter-day samples cannot skip one.
            for (double t = t0 + 0.25; t <= t1 + 1e-9; t += 0.25)
            {
                int p = ph(t);
                if (p == cur) continue;
                double lo = t - 0.25, hi = t;
                for (int i = 0; i < 40; i++) { double mid = (lo + hi) / 2; if (ph(mid) == cur) lo = mid; else hi = mid; }
                outp.Add(new Ev { T = hi, A = p });
                cur = p;
            }
            return outp;
        }

        static List<Ev> AspectTimes(System.Func<double, double> lon, double[] nat, double t0, double t1, double step, bool skipSelfStart)
        {
            var outp = new List<Ev>();
            for (int i = 0; i < nat.Length; i++)
                for (int k = 0; k < 5; k++)
                    for (int sign = 1; sign >= -1; sign -= 2)
                    {
                        // Conjunction and opposition have a single target point; for the other
                        // aspects both the leading (+) and trailing (−) points are searched.
                        if ((k == 0 || k == 4) && sign < 0) continue;
                        double target = nat[i] + sign * AspAngle[k];
                        double pt = t0, pd = Ephemeris.Diff(lon(t0), target);
                        for (double t = t0 + step; t <= t1 + 1e-9; t += step)
                        {
                            double d = Ephemeris.Diff(lon(t), target);
                            // An exact hit is a rise of the signed difference from below zero to
                            // zero or above. The < 30 limit rejects the jump where Diff wraps
                            // around ±180°. Only forward passes are counted.
                            if (pd < 0 && d >= 0 && d - pd < 30)
                            {
                                double lo = pt, hi = t;
                                for (int j = 0; j < 40; j++) { double mid = (lo + hi) / 2; if (Ephemeris.Diff(lon(mid), target) < 0) lo = mid; else hi = mid; }
                                // With skipSelfStart, any conjunction found within the first 0.01
                                // day is dropped, such as the Sun sitting on its own natal place
                                // at birth.
                                if (!(skipSelfStart && k == 0 && hi < 0.01)) outp.Add(new Ev { T = hi, A = i, B = k });
                            }
                            pt = t; pd = d;
                        }
                    }
            // Events from all points and aspects are merged in time order.
            return outp.OrderBy(e => e.T).ToList();
        }

        static List<Ev> Stations(Body body, int index, double jb, double life)
        {
            // a station is where the daily speed changes sign; bisection narrows its day
            var outs = new List<Ev>();
            double prev = Ephemeris.Speed(body, jb);
            for (double t = 0.5; t <= life + 1e-9; t += 0.5)
            {
                double s = Ephemeris.Speed(body, jb + t);
                // The prev != 0 guard skips counting a change when the previous sample was exactly
                // zero.
                if (Math.Sign(s) != Math.Sign(prev) && prev != 0)
                {
                    double lo = t - 0.5, hi = t;
                    for (int i = 0; i < 30; i++) { double mid = (lo + hi) / 2; if (Math.Sign(Ephemeris.Speed(body, jb + mid)) == Math.Sign(prev)) lo = mid; else hi = mid; }
                    // T is the midpoint of the final bisection bracket.
                    outs.Add(new Ev { T = (lo + hi) / 2, A = index, B = s < 0 ? -1 : 1 });
                }
                prev = s;
            }
            return outs;
        }

        /// <summary>
        /// Only sign index 4 takes "во"; every other sign takes "в".
        /// </summary>
        static string In(int s) => (s == 4 ? "во " : "в ") + Zodiac.In[s];

        static Tone ToneOf(int kind) => kind == 0 ? Tone.Gold : kind == 1 || kind == 3 ? Tone.Azure : Tone.Rose;

        /// <summary>
        /// Returns the paragraph of a book section, split on blank lines, that begins with the
        /// given text. Returns null if the section is missing or no paragraph matches.
        /// </summary>
        static string Para(Book b, string h3, string start)
        {
            string text = b.Section(h3);
            return text == null ? null : text.Split(new[] { "\n\n" }, StringSplitOptions.None).FirstOrDefault(x => x.StartsWith(start, StringComparison.Ordinal));
        }

        static double YearFraction(DateTime d)
        {
            int ydays = DateTime.IsLeapYear(d.Year) ? 366 : 365;
            // Example: 1 July 1990 at noon has DayOfYear 182, so 1990 + (181 + 0.5) / 365 ≈
            // 1990.497.
            return d.Year + (d.DayOfYear - 1 + d.TimeOfDay.TotalHours / 24.0) / ydays;
        }

        static string When(DateTime birth, double age)
        {
            // An age that pushes the date outside DateTime's range makes AddDays throw, and the
            // label is left empty.
            try { var d = birth.AddDays(age * Year); return Months[d.Month - 1] + " " + d.Year; } catch { return ""; }
        }

        static string Num(double v, int digits) => v.ToString("F" + digits, Zodiac.Ru);

        // --- charts

        static FrameworkElement MoonCourse(System.Func<double, double> moon, double life, double N, double natMoon, double natAsc,
            int birthYear, List<Ev> signs)
        {
            // the Moon's path through the twelve signs, years along the width
            var cv = Schemes.New(660, 360);
            // The time axis is the scan span rounded up to whole decades. Example: 90 stays 90,
            // and 95.3 becomes 100.
            double span = Math.Ceiling(life / 10) * 10;
            // Maps 0..span onto x from 44 to 640.
            System.Func<double, double> x = t => 44 + 596 * t / span;
            // longitude upwards: 0° at the bottom, 360° at the top, 25 px per sign
            System.Func<double, double> y = lon => 318 - 300 * Ephemeris.Norm(lon) / 360;
            for (int s = 0; s <= 12; s++)
            {
                double gy = 318 - 300.0 * s / 12;
                // Every third sign line, at 0°, 90°, 180° and 270°, is drawn more opaque.
                Schemes.Line(cv, 44, gy, 640, gy, Color.FromArgb(s % 3 == 0 ? (byte)80 : (byte)34, 242, 201, 107), 0.8);
                // The glyph sits about the middle of its 25-px band, which lies above the line at
                // gy.
                if (s < 12) Schemes.T(cv, 22, gy - 12.5 - 11, Zodiac.Glyphs[s], 15, Schemes.Dim);
            }
            for (int yy = 0; yy <= span; yy += 10)
            {
                double gx2 = x(yy);
                Schemes.Line(cv, gx2, 18, gx2, 318, Color.FromArgb(48, 241, 238, 255), 0.8);
                Schemes.T(cv, gx2, 322, yy.ToString(), 12, Schemes.Ink, true);
                Schemes.T(cv, gx2, 338, (birthYear + yy).ToString(), 10, Schemes.Dim, true);
            }
            Schemes.Line(cv, 44, y(natMoon), 640, y(natMoon), Schemes.Azure, 1.0, true);
            Schemes.Line(cv, 44, y(natAsc), 640, y(natAsc), Schemes.Gold, 1.0, true);
            Schemes.T(cv, 530, y(natMoon) - 17, "натальная ☽", 11, Schemes.Azure);
            Schemes.T(cv, 530, y(natAsc) - 17, "натальный Асц", 11, Schemes.Gold);
            // crossing 0° starts a new stroke instead of a straight line from Pisces back to Aries
            var path = new PathGeometry(); PathFigure fig = null; double prevLon = -1;
            for (double t = 0; t <= life + 1e-9; t += 0.1)
            {
                double lo = moon(t);
                var pt = new Point(x(t), y(lo));
                // A drop of more than 180° between samples means the Moon passed 0° Aries, so a
                // new figure is started.
                if (fig == null || lo < prevLon - 180) { fig = new PathFigure { StartPoint = pt, IsFilled = false }; path.Figures.Add(fig); }
                else fig.Segments.Add(new LineSegment(pt, true));
                prevLon = lo;
            }
            cv.Children.Add(new System.Windows.Shapes.Path { Data = path, Stroke = new SolidColorBrush(Schemes.Rose), StrokeThickness = 1.8 });
            if (N <= span)
            {
                double gx = x(N);
                Schemes.Line(cv, gx, 18, gx, 318, Schemes.Ink, 1.2, true);
                var dot = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(Schemes.Gold) };
                Canvas.SetLeft(dot, gx - 5); Canvas.SetTop(dot, y(moon(N)) - 5); cv.Children.Add(dot);
                // The label's x is clamped between 70 and 590 so the text stays on the canvas near
                // either edge.
                Schemes.T(cv, Math.Min(Math.Max(gx, 70), 590), 0, "дата: " + N.ToString("F1", Zodiac.Ru) + " г.", 12, Schemes.Ink, true, true);
            }
            return cv;
        }

        static FrameworkElement PhaseWheel(List<Ev> phases, int phase, double angle, double birthYear)
        {
            var cv = Schemes.New(560, 560);
            // The first four sectors, new moon to gibbous, are azure; the last four are rose.
            var seg = new[] { Schemes.Azure, Schemes.Azure, Schemes.Azure, Schemes.Azure, Schemes.Rose, Schemes.Rose, Schemes.Rose, Schemes.Rose }; // waxing half, waning half
            for (int i = 0; i < 8; i++)
            {
                // Sectors start at −90°, which is the top in screen coordinates where y grows
                // downward, and go clockwise 45° each. Example: sector 3 spans 45° to 90° on
                // screen, the lower right.
                double a0 = (-90 + i * 45) * Math.PI / 180, a1 = (-90 + (i + 1) * 45) * Math.PI / 180;
                Color namecolor = i == phase ? Schemes.Gold : seg[i];
                // Each sector is a ring piece between radii 110 and 250: out along a0, along the
                // outer arc, in along a1, then back on the inner arc.
                var pf = new PathFigure { StartPoint = new Point(280 + 110 * Math.Cos(a0), 280 + 110 * Math.Sin(a0)), IsClosed = true };
                pf.Segments.Add(new LineSegment(new Point(280 + 250 * Math.Cos(a0), 280 + 250 * Math.Sin(a0)), true));
                pf.Segments.Add(new ArcSegment(new Point(280 + 250 * Math.Cos(a1), 280 + 250 * Math.Sin(a1)), new Size(250, 250), 0, false, SweepDirection.Clockwise, true));
                pf.Segments.Add(new LineSegment(new Point(280 + 110 * Math.Cos(a1), 280 + 110 * Math.Sin(a1)), true));
                pf.Segments.Add(new ArcSegment(new Point(280 + 110 * Math.Cos(a0), 280 + 110 * Math.Sin(a0)), new Size(110, 110), 0, false, SweepDirection.Counterclockwise, true));
                var pg = new PathGeometry(); pg.Figures.Add(pf);
                // The current phase gets a stronger fill (alpha 72 against 24) and a thicker
                // outline.
                cv.Children.Add(new System.Windows.Shapes.Path { Data = pg, Fill = new SolidColorBrush(Color.FromArgb(i == phase ? (byte)72 : (byte)24, namecolor.R, namecolor.G, namecolor.B)), Stroke = new SolidColorBrush(Color.FromArgb(144, 242, 201, 107)), StrokeThickness = i == phase ? 1.8 : 0.8 });
                double mid = (-90 + i * 45 + 22.5) * Math.PI / 180, rr = 182;
                double tx = 280 + rr * Math.Cos(mid), ty = 280 + rr * Math.Sin(mid);
                var th = PhaseName[i].Split(' ');
                double yy = ty - 38;
                // Each word of the phase name goes on its own line, 17 px apart, starting 38 px
                // above the sector's middle point.
                foreach (var line in th) { Schemes.T(cv, tx, yy, line, 13, i == phase ? Schemes.Gold : Schemes.Ink, true, i == phase); yy += 17; }
                // Leaves out the entry recorded at birth, so only phases that truly begin later
                // are dated; up to three on one line, the rest on a second.
                var years = phases.Where(e => e.A == i && e.T > 0.01).Select(e => (birthYear + e.T).ToString("F1", Zodiac.Ru)).ToList();
                Schemes.T(cv, tx, yy + 2, string.Join(" · ", years.Take(3)), 12, Schemes.Dim, true);
                if (years.Count > 3) Schemes.T(cv, tx, yy + 18, string.Join(" · ", years.Skip(3)), 12, Schemes.Dim, true);
            }
            Schemes.Ring(cv, 280, 280, 110, Schemes.Hair, 1, null);
            // Uses the same −90° offset as the sectors, so the needle and the outer dot point into
            // the sector of the current phase.
            double a = (-90 + angle) * Math.PI / 180;
            Schemes.Line(cv, 280 + 48 * Math.Cos(a), 280 + 48 * Math.Sin(a), 280 + 106 * Math.Cos(a), 280 + 106 * Math.Sin(a), Schemes.Gold, 2.2);
            var m = new System.Windows.Shapes.Ellipse { Width = 12, Height = 12, Fill = new SolidColorBrush(Schemes.Gold) };
            Canvas.SetLeft(m, 280 + 242 * Math.Cos(a) - 6); Canvas.SetTop(m, 280 + 242 * Math.Sin(a) - 6); cv.Children.Add(m);
            Schemes.Disk(cv, 280, 280, 44, Schemes.Gold, true);
            Schemes.T(cv, 280, 260, "☽ − ☉", 13, Schemes.Ink, true);
            Schemes.T(cv, 280, 278, angle.ToString("F1", Zodiac.Ru) + "°", 16, Schemes.Gold, true, true);
            return cv;
        }
    }
}
