/*
 * Computes symbolic directions for a birth chart. Nine natal points (seven planets, Ascendant, MC)
 * are moved forward by an arc that grows with age under the chosen key. Each time one of them
 * reaches a conjunction or aspect to one of ten natal points within 90° of arc, that contact is
 * recorded with its age. Compute builds the natal longitudes and an ArcKey that converts between
 * age and arc, then collects and sorts every contact. It picks those within a year of the target
 * date and fills a Reading with tiles, a wheel, a worked calculation, a timeline, book texts, sign
 * periods of the directed angles and decade groups. Hit, ArcKey and the static symbol tables share
 * one point index 0..9, so every table must keep that order.
 */
namespace Astrograph.Systems;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;

using S = Astrograph.Controls.Schemes;

public sealed class Directions : NumSystem
{
    public override int BookNo => 16;
    public override string Name => "Символические дирекции";
    public override string Icon => "\uE81C";

    /// <summary>
    /// Degrees of arc per year of life under the Naibod key. It is also the mean-motion estimate
    /// for the solar arc and the first guess when AgeFor inverts it.
    /// </summary>
    private const double Naibod = 0.985647;
    /// <summary>
    /// Days per year. It turns the Julian-day span into age in Compute, and turns age back into
    /// days in When.
    /// </summary>
    private const double Year = 365.2422;
    /// <summary>
    /// Arc horizon: contacts farther than this are dropped, and the age at which it is reached ends
    /// the timeline, the sign periods and the decade list.
    /// </summary>
    private const double MaxArc = 90;

    // Ключ дуги. Птолемей: дуга = возраст в годах (один градус — на год жизни).
    // Найбод: возраст × 0°59′08″. Солнечная дуга — истинное движение Солнца
    // за столько первых дней жизни, сколько ей лет.
    private static readonly Field KeyField = Field.Choice("dir.key", "Ключ",
        new[] { "Найбода", "Птолемея", "солнечная дуга" }, "Найбода",
        "мера дуги на год жизни; примеры трактата — по Найбоду");

    // касание: промиссор P в аспекте Asp к сигнификатору S, дуга Arc, возраст Age
    private sealed class Hit
    {
        /// <summary>
        /// Side is +1 or −1, the direction in which the aspect angle is laid off from the
        /// significator. Conjunction and opposition only get +1. P and S index Sym; Asp indexes the
        /// aspect tables.
        /// </summary>
        public int P, S, Asp, Side;
        public double Arc, Age;
        /// <summary>
        /// A conjunction is neither Soft nor Tense, so Kind, ToneOf and the timeline colours handle
        /// it as a third case.
        /// </summary>
        public string Kind => Asp == 0 ? "соединение" : Soft ? "гармония" : "напряжение";
        public string Short => Sym[P] + " → " + AspGlyph[Asp] + " " + Sym[S];
        public bool Tense => Asp == 2 || Asp == 4;
        public bool Soft => Asp == 1 || Asp == 3;
    }
    // дуга на возраст: при ключах Найбода и Птолемея — только умножение; при
    // солнечной дуге дуга зависит от рождения. Обратная задача — по дуге
    // назвать возраст — для солнечной дуги решается итерацией.
    private sealed class ArcKey
    {
        public int Kind; // 0 Найбод, 1 Птолемей, 2 солнечная дуга
        /// <summary>
        /// Jd is the birth moment and Sun0 the natal solar longitude; only the solar-arc key reads
        /// them.
        /// </summary>
        public double Jd, Sun0;
        public double ArcAt(double age)
        {
            if (Kind == 0) return age * Naibod;
            if (Kind == 1) return age;
            // Solar arc reads age in years as days after birth. The mean estimate age×Naibod is
            // corrected by Ephemeris.Diff between the Sun's real displacement at Jd+age and that
            // estimate.
            double day = age * Naibod;
            return day + Ephemeris.Diff(Ephemeris.Sun(Jd + age) - Sun0, day);
        }
        public double AgeFor(double arc)
        {
            if (Kind == 0) return arc / Naibod;
            if (Kind == 1) return arc;
            // Newton iteration from the Naibod guess: each step adds the remaining arc error
            // divided by the Sun's daily speed, because one day of solar motion stands for one
            // year of age. It stops after twelve steps, or after the step whose measured error was
            // under 1e-7°.
            double age = arc / Naibod;
            for (int i = 0; i < 12; i++)
            {
                double err = arc - ArcAt(age);
                double speed = Ephemeris.Speed(Body.Sun, Jd + age);
                age += err / speed;
                if (Math.Abs(err) < 0.0000001) break;
            }
            return age;
        }
    }

    public override Field[] Fields => Field.Birth.Concat(new[] { Field.Target, Field.TargetTime, KeyField }).ToArray();

    // аспекты: соединение, секстиль, квадрат, тригон, оппозиция
    private static readonly string[] AspGlyph = { "☌", "⚹", "□", "△", "☍" };
    private static readonly string[] AspName = { "соединение", "секстиль", "квадрат", "тригон", "оппозиция" };
    /// <summary>
    /// AspGlyph, AspName and AspAngle are parallel arrays indexed by Hit.Asp; Tense (2, 4) and Soft
    /// (1, 3) depend on this order.
    /// </summary>
    private static readonly double[] AspAngle = { 0, 60, 90, 120, 180 };
    private static readonly string[] Months = { "январь", "февраль", "март", "апрель", "май", "июнь", "июль",
        "август", "сентябрь", "октябрь", "ноябрь", "декабрь" };

    // семь планет: 0 Солнце 1 Луна 2 Меркурий 3 Венера 4 Марс 5 Юпитер 6 Сатурн
    private static readonly Body[] Seven = { Body.Sun, Body.Moon, Body.Mercury, Body.Venus, Body.Mars, Body.Jupiter, Body.Saturn };
    // 0..6 планеты и светила, 7 Асцендент, 8 MC, 9 Часть Фортуны: Асцендент + Луна − Солнце днём, ночью наоборот
    private static readonly string[] Sym = { "☉", "☽", "☿", "♀", "♂", "♃", "♄", "Асц", "MC", "Фортуна" };
    // значки тех же точек на колесе
    private static readonly string[] Disk = { "☉", "☽", "☿", "♀", "♂", "♃", "♄", "Ас", "MC", "⊗" };
    // те же точки в именительном падеже
    private static readonly string[] Nom = { "Солнце", "Луна", "Меркурий", "Венера", "Марс", "Юпитер", "Сатурн", "Асцендент", "середина неба", "Часть Фортуны" };
    // раздел книги для каждого промиссора
    private static readonly string[] Section = { "Направленное Солнце", "Направленная Луна", "Направленный Меркурий", "Направленная Венера", "Направленный Марс", "Направленный Юпитер", "Направленный Сатурн", "Направленный Асцендент", "Направленная середина неба" };
    /// <summary>
    /// Paragraph prefixes for each promissor, indexed like Section. Both tables stop at index 8
    /// because the Part of Fortune is only ever a significator.
    /// </summary>
    private static readonly string[] PromissorPara = { "Солнце", "Луна", "Меркурий", "Венера", "Марс", "Юпитер", "Сатурн", "Асцендент", "Середина" };

    public override Reading Compute(Profile p)
    {
        var birth = p.NeedBirth();
        var c = Chart.Of(birth);
        var target = p.TargetMoment();
        // Age in years at the target moment: the Julian-day difference divided by Year.
        double ageT = (target.JdUT - birth.JdUT) / Year;
        if (ageT < 0) throw new NeedInput("Дата расчёта раньше рождения. Укажите в поле «На какую дату» день после рождения или оставьте его пустым.");
        // Any key text other than the two named ones falls back to Naibod (0).
        int ki = p.Text(KeyField.Key) == "Птолемея" ? 1 : p.Text(KeyField.Key) == "солнечная дуга" ? 2 : 0;
        var ak = new ArcKey { Kind = ki, Jd = birth.JdUT, Sun0 = c[Body.Sun] };
        string keyName = ki == 1 ? "Птолемея (1° на год)" : ki == 0 ? "Найбода (0°59′08″ = 0,985647° на год)" : "солнечной дуги (истинное движение Солнца за столько суток, сколько лет)";
        bool day = c.Day;
        // 0 by day, 1 by night. It indexes Seven and nat for the Sun or Moon, and is also the
        // significator index tested for "to the light of time".
        int timeLight = day ? 0 : 1;

        double[] nat = new double[10];
        for (int i = 0; i < 7; i++) nat[i] = c[Seven[i]];
        nat[7] = c.Asc;
        nat[8] = c.Mc;
        nat[9] = day ? Ephemeris.Norm(c.Asc + c[Body.Moon] - c[Body.Sun]) : Ephemeris.Norm(c.Asc + c[Body.Sun] - c[Body.Moon]);

        // Birth as a decimal year, e.g. 1 July 1990 at noon gives 1990 + (181 + 0,5)/365 ≈
        // 1990,50. Adding an age to it gives the calendar year of a direction.
        double g = YearFraction(birth.Local);
        // Age at which the arc reaches 90°: about 91,31 years with Naibod (90/0.985647), exactly
        // 90 with Ptolemy, and found by iteration for the solar arc.
        double maxAge = ak.AgeFor(MaxArc);

        var all = new List<Hit>();
        // The outer index s becomes the Hit's promissor P (0..8) and pp its significator S (0..9).
        // Each aspect is tried on both sides.
        for (int s = 0; s < 9; s++) for (int pp = 0; pp < 10; pp++)
        for (int a = 0; a < 5; a++) for (int side = 1; side >= -1; side -= 2)
        {
            // 0° and 180° give the same point on either side, so their −1 side would only
            // duplicate the +1 contact.
            if ((a == 0 || a == 4) && side < 0) continue;
            // A point cannot direct to its own conjunction, because its arc would be zero.
            if (s == pp && a == 0) continue;
            // Forward arc the promissor must travel to reach the aspect point. E.g. Mars at 10°
            // conjunct the Sun at 40° gives 30°, which is age 30/0.985647 ≈ 30,44 with Naibod.
            double arc = Ephemeris.Norm(nat[pp] + side * AspAngle[a] - nat[s]);
            // An arc that rounds to a full turn is a contact already exact at birth; setting it to
            // 0 lets the next check drop it.
            if (arc > 359.999999) arc = 0;
            if (arc < 1e-6 || arc > 90.000001) continue;
            // Arcs just above 90° that passed the tolerance are pinned to exactly MaxArc.
            if (arc > MaxArc) arc = MaxArc;
            all.Add(new Hit { P = s, S = pp, Asp = a, Side = side, Arc = arc, Age = ak.AgeFor(arc) });
        }
        // Sorted by age, so prev and next below can take the last and first matches. Ties go by
        // promissor index.
        all = all.OrderBy(h => h.Age).ThenBy(h => h.P).ToList();

        // дата расчёта вне горизонта дирекций: карта и дуга берутся на предел,
        // касания за пределом отсекаются по правилу трактата (дуга не дальше 90°)
        double calcAge = Math.Min(ageT, maxAge);
        // The arc comes from the clamped age, so beyond the horizon the tiles and wheel show the
        // 90° position.
        double arcT = ak.ArcAt(calcAge);
        // Uses the unclamped age: past maxAge + 1 no contact qualifies, and the text falls back to
        // the lifetime list.
        var hits = all.Where(h => Math.Abs(h.Age - ageT) <= 1).ToList();
        var prev = all.LastOrDefault(h => h.Age < ageT - 1);
        var next = all.FirstOrDefault(h => h.Age > ageT + 1);

        var b = Book;
        var r = new Reading();
        // Sign indices of the directed angles, used for the sign names shown on the tiles.
        int signAsc = Zodiac.Sign(nat[7] + arcT), signMc = Zodiac.Sign(nat[8] + arcT);
        r.Tiles(
            new Tile("Возраст", Num(ageT, 2), ageT > maxAge ? "за пределом дирекций" : "лет на " + target.Local.ToString("dd.MM.yyyy")),
            new Tile("Дуга", Num(arcT, 2) + "°", ageT > maxAge ? "предел дирекций" : "по ключу " + (ki == 1 ? "Птолемея" : ki == 0 ? "Найбода" : "солнечной дуги")),
            new Tile("Дирекций у даты", hits.Count.ToString(), "орбис ±1 год"),
            new Tile("Асц направленный", Zodiac.Short(nat[7] + arcT), Zodiac.Names[signAsc]),
            new Tile("MC направленная", Zodiac.Short(nat[8] + arcT), Zodiac.Names[signMc]));

        // внешний круг — направленные точки, внутренний — натальные;
        // точки, попавшие в дирекции у даты, подсвечены
        var hotP = new HashSet<int>(hits.Select(h => h.P));
        var hotS = new HashSet<int>(hits.Select(h => h.S));
        // The arc at the clamped age, captured for the wheel drawing delegate.
        double arcDraw = arcT;
        r.Portrait("Внутри натальная карта, снаружи направленная" + (ageT > maxAge ? " (на " + Num(calcAge, 1) + " г.)" : ""), () =>
        {
            var outer = new List<WheelPoint>();
            // Only the nine promissors are directed; the Part of Fortune stays natal.
            for (int i = 0; i < 9; i++) // направленные точки
            {
                double deg = nat[i] + arcDraw;
                outer.Add(new WheelPoint(deg, Disk[i], "Направленн. " + Nom[i] + " " + Zodiac.Short(deg),
                    hotP.Contains(i) ? S.Rose : S.Gold, hotP.Contains(i)));
            }
            var inner = new List<WheelPoint>(); // натальные точки
            for (int i = 0; i < 10; i++)
            {
                // Indices 7 and 8 are skipped from the inner ring; the wheel receives the
                // Ascendant and MC as its own arguments.
                if (i == 7 || i == 8) continue;
                inner.Add(new WheelPoint(nat[i], Disk[i], "Натальн. " + Nom[i] + " " + Zodiac.Short(nat[i]),
                    hotS.Contains(i) ? S.Rose : S.Azure, false));
            }
            var cusps = new double[12];
            // Whole-sign cusps: each house starts at the beginning of a sign, counting from the
            // Ascendant's sign.
            for (int i = 0; i < 12; i++) cusps[i] = (Zodiac.Sign(c.Asc) + i) * 30;
            return Wheel.Draw(c.Asc, c.Mc, cusps, outer, inner, Num(arcDraw, 2) + "°");
        });

        var sb = new StringBuilder();
        sb.AppendLine(birth.ToString());
        // timeLight picks the Sun by day or the Moon by night for both the sign and the whole-sign
        // house.
        sb.AppendLine("Рождение " + (day ? "дневное: светило времени — Солнце" : "ночное: светило времени — Луна")
            + " в " + Zodiac.In[c.Sign(Seven[timeLight])] + ", "
            + c.WholeSignHouse(nat[timeLight]) + "-й дом");
        sb.AppendLine();
        sb.AppendLine("Натальные долготы (промиссоры и сигнификаторы):");
        // R marks retrograde motion for the seven planets only. Fortuna's row carries its day or
        // night formula.
        for (int i = 0; i < 10; i++)
            sb.AppendLine("  " + Sym[i].PadRight(8) + Zodiac.Short(nat[i]).PadRight(10) + Zodiac.Dec(nat[i]).PadLeft(9)
                + (i < 7 && c.Retro(Seven[i]) ? "  R" : "") + (i == 9 ? "  (только сигнификатор; " + (day ? "Асц + ☽ − ☉" : "Асц + ☉ − ☽") + ")" : ""));
        sb.AppendLine("Год рождения в долях: " + birth.Local.Year + " + " + (birth.Local.DayOfYear - 1) + "/" + DaysIn(birth.Local.Year) + " = " + Num(g, 2));
        sb.AppendLine("Ключ " + keyName);
        sb.AppendLine();
        // The multiplication is spelled out only for Naibod; Ptolemy's arc equals the age, and the
        // solar arc cannot be shown as one product.
        sb.AppendLine("На " + target.Local.ToString("dd.MM.yyyy") + ": возраст " + Num(ageT, 2)
            + " г., дуга = " + (ki == 0 ? Num(ageT, 2) + " × 0,985647 = " : "") + Num(ak.ArcAt(ageT), 2) + "°");
        if (ageT > maxAge)
            sb.AppendLine("Возраст больше " + Num(maxAge, 1) + " лет: дуга перешла 90°, касания дальше в перечень не вносят. Карта показана на " + Num(calcAge, 1) + " г.");
        sb.AppendLine("Направленные точки = натальные + " + Num(arcT, 2) + "°:");
        for (int i = 0; i < 9; i++)
            sb.AppendLine("  " + Sym[i].PadRight(5) + Zodiac.Short(nat[i]).PadRight(10) + " → " + Zodiac.Short(nat[i] + arcT).PadRight(10)
                + " " + c.WholeSignHouse(nat[i] + arcT) + "-й дом");
        sb.AppendLine();
        sb.AppendLine("возраст дирекции = [(S ± аспект − P) mod 360] / ключ");
        // With no contact near the date, the worked example shows the previous and the next
        // direction instead, skipping whichever is missing.
        foreach (var h in (hits.Count > 0 ? hits : new[] { prev, next }.Where(h => h != null)))
        {
            sb.AppendLine(Sym[h.P] + " → " + AspGlyph[h.Asp] + " " + Sym[h.S]
                + (h.Asp > 0 && h.Asp < 4 ? (h.Side > 0 ? " (S + " : " (S − ") + AspAngle[h.Asp] + "°)" : "") + ":");
            string sDeg = Num(nat[h.S], 3) + (h.Asp == 0 ? "" : (h.Side > 0 ? " + " : " − ") + AspAngle[h.Asp]);
            sb.AppendLine("  (" + sDeg + " − " + Num(nat[h.P], 3) + ") mod 360 = " + Num(h.Arc, 3) + "°; "
                + (ki == 1 ? "" : ki == 0 ? Num(h.Arc, 3) + " / 0,985647 = " : "по солнечной дуге → ") + Num(h.Age, 2) + " года");
            // Decimal birth year plus age gives the calendar year, followed by month and year from
            // When.
            sb.AppendLine("  " + Num(g, 2) + " + " + Num(h.Age, 2) + " = " + Num(g + h.Age, 2) + " → " + When(birth.Local, h.Age));
        }
        r.Calc("Расчёт", sb.ToString());

        r.Visual("Шкала «градус — год»", () => Timeline(all, ageT, maxAge, birth.Local.Year));

        r.Head("Дирекции у даты", "возраст " + Num(ageT, 2) + " г., дуга " + Num(ak.ArcAt(ageT), 2) + "°; дирекция действует за год до точности и год после");
        if (hits.Count == 0)
        {
            r.Note(ageT > maxAge
                ? "Дата лежит за пределом дирекций: к " + Num(maxAge, 1) + " годам дуга доходит до 90°, дальше касания не считают. Ниже — все дирекции жизни."
                : "В пределах года от даты точных касаний нет." + (prev != null ? " Прошедшая: " + prev.Short + " в " + Num(prev.Age, 2) + " г. (" + When(birth.Local, prev.Age) + ")." : "")
                 + (next != null ? " Ближайшая: " + next.Short + " в " + Num(next.Age, 2) + " г. (" + When(birth.Local, next.Age) + ")." : ""));
        }

        // касания Части Фортуны толкуются одним абзацем раздела «Особые случаи»
        string fort = Para(b, "Особые случаи", "Фортуна.");
        // One card per contact near the date. toTime flags a square or opposition to the light of
        // time.
        foreach (var h in hits)
        {
            bool toTime = h.S == timeLight && h.Tense;
            string label = h.Short + " · " + Num(h.Age, 2) + " г., " + When(birth.Local, h.Age) + " — " + AspName[h.Asp]
                + (toTime ? " к светилу времени" : "");
            // A Part of Fortune contact uses the shared paragraph, because Section has no Fortuna
            // promissor to build an entry key from.
            if (h.S == 9) { r.Card(label, fort, ToneOf(h)); continue; }
            r.Card(Entry(b, h), ToneOf(h), label);
        }

        // общие указания к промиссорам, аспектам и сигнификаторам дирекций у даты
        if (hits.Count > 0)
        {
            // Capitalises the nominative name for the card title. Each promissor gets one card
            // even when it has several contacts.
            foreach (int pp in hits.Select(h => h.P).Distinct())
                r.Card(Nom[pp].Substring(0, 1).ToUpper() + Nom[pp].Substring(1) + " — что приходит", Para(b, "Промиссоры: что приходит", PromissorPara[pp]), Tone.Azure);
            string[] agg = { "Соединение", "Гармоничные", "Напряжённые" };
            // Maps each contact to 0 conjunction, 1 harmonious, 2 tense, which indexes agg. Each
            // kind appears once, in that order.
            foreach (int kind in hits.Select(h => h.Asp == 0 ? 0 : h.Soft ? 1 : 2).Distinct().OrderBy(k => k))
                r.Card("Аспект: как приходит", Para(b, "Аспекты: как приходит", agg[kind]), Tone.Azure);
            r.Card("Сигнификаторы: кого касается", b.Section("Сигнификаторы: кого касается"), Tone.Azure);
            if (hits.Any(h => h.S == timeLight && h.Tense))
                r.Card("Светило времени", Para(b, "Особые случаи", "Светило времени."), Tone.Rose);
            if (hits.Count >= 2)
                r.Note("В пределах года от даты сходятся " + hits.Count + " дирекции: "
                    + string.Join(", ", hits.Select(h => h.Short)) + ".");
        }

        // направленные углы: периоды пребывания Асцендента и MC в каждом знаке
        r.Head("Направленные углы по знакам", "смена знака Асцендента и MC меняет тон жизни на десятилетия");
        r.Card("Дома и знаки", b.Section("Дома и знаки"), Tone.Azure);
        for (int axis = 7; axis <= 8; axis++)
        {
            // axis 7 is the Ascendant and 8 the MC. Each pass covers the span during which the
            // directed angle stays in sign sgn.
            double from = 0, natOn = nat[axis];
            int sgn = Zodiac.Sign(natOn);
            while (from < maxAge)
            {
                // Arc from the natal angle to the end of the current sign. E.g. an angle at 25° in
                // the first sign leaves it at 5° (≈5,07 years Naibod) and the next sign at 35°
                // (≈35,51 years).
                double fin = (sgn + 1) * 30.0 - natOn;
                // After the last sign the index wraps to 0, so the boundary falls below the natal
                // position and needs a full turn added.
                if (fin < 0) fin += 360;
                // A boundary past 90° of arc is never reached, so this sign lasts to the horizon.
                double to = fin > MaxArc ? maxAge : ak.AgeFor(fin);
                bool live = ageT >= from && ageT < to;
                // Sign index 4 takes the preposition form "во" instead of "в".
                string lab = (axis == 7 ? "Направленный Асцендент " : "Направленная MC ") + (sgn == 4 ? "во " : "в ") + Zodiac.In[sgn];
                string span = from < 0.01 ? "с рождения" : "с " + Num(from, 1) + " г. (" + Num(g + from, 1) + ")";
                // The tolerance matches to = maxAge assigned above, which then also ends the loop.
                string stop2 = to >= maxAge - 1e-6 ? " и дальше" : " до " + Num(to, 1) + " г. (" + Num(g + to, 1) + ")";
                r.Card(b.Entry("Направленн", lab, null), live ? Tone.Gold : Tone.Rose, lab + " — " + span + stop2 + (live ? " · сейчас" : ""));
                if (to >= maxAge - 1e-6) break;
                from = to;
                sgn = (sgn + 1) % 12;
            }
        }

        // все дирекции жизни до 90° дуги
        var allText = new StringBuilder();
        allText.AppendLine("Возраст   Год      Дирекция          Дуга     Когда");
        // Every lifetime contact is listed with its calendar year. Rows within a year of the date
        // get a marker.
        foreach (var h in all)
            allText.AppendLine(Num(h.Age, 2).PadLeft(6) + "   " + Num(g + h.Age, 1).PadRight(7) + "  " + h.Short.PadRight(16)
                + Num(h.Arc, 2).PadLeft(6) + "°   " + When(birth.Local, h.Age) + (Math.Abs(h.Age - ageT) <= 1 ? "   ◄ у даты" : ""));
        // Counts contacts before 87,5 years, reported beside the full total.
        int before875 = all.Count(h => h.Age < 87.5);
        allText.AppendLine();
        allText.AppendLine("Всего " + all.Count + " дирекций до 90° дуги (до " + Num(maxAge, 1) + " лет); до 87,5 лет — " + before875 + ".");
        r.Calc("Все дирекции до 90° дуги", allText.ToString());
        r.Head("Все дирекции жизни по десятилетиям", "толкования свода; касания Части Фортуны — в таблице выше");
        // Ten-year blocks up to the horizon. Empty blocks get no heading.
        for (int dec = 0; dec * 10 < maxAge; dec++)
        {
            // Fortuna contacts are left out here; they appear only in the table above and in the
            // near-date cards.
            var here = all.Where(h => h.Age >= dec * 10 && h.Age < dec * 10 + 10 && h.S != 9).ToList();
            if (!here.Any()) continue;
            r.Head(dec * 10 + "–" + (dec * 10 + 10) + " лет", Num(g + dec * 10, 0) + "–" + Num(g + dec * 10 + 10, 0) + " гг.");
            foreach (var h in here)
                r.Card(Entry(b, h), ToneOf(h), h.Short + " · " + Num(h.Age, 2) + " г. (" + Num(g + h.Age, 1) + ") — " + AspName[h.Asp]
                    + (h.S == timeLight && h.Tense ? " к светилу времени" : ""));
        }

        return r;
    }

    /// <summary>
    /// The entry key holds promissor, significator and Kind but not the aspect itself, so sextile
    /// and trine share one text, as do square and opposition.
    /// </summary>
    private static BookEntry Entry(Book b, Hit h) => b.Entry(Section[h.P], Sym[h.P] + " → " + Sym[h.S] + ": " + h.Kind, null);
    private static Tone ToneOf(Hit h) => h.Asp == 0 ? Tone.Gold : (h.Soft ? Tone.Azure : Tone.Rose);

    /// <summary>
    /// Splits a section into paragraphs on blank lines and returns the first paragraph that starts
    /// with the given text. It yields null when the section or the paragraph is missing.
    /// </summary>
    private static string Para(Book b, string h3, string start)
        => b.Section(h3)?.Split(new[] { "\n\n" }, StringSplitOptions.None).FirstOrDefault(x => x.StartsWith(start, StringComparison.Ordinal));

    private static int DaysIn(int y) => DateTime.IsLeapYear(y) ? 366 : 365;
    /// <summary>
    /// The time of day is counted as a fraction of a day inside the year's length, so leap years
    /// divide by 366.
    /// </summary>
    private static double YearFraction(DateTime d) => d.Year + ((d.DayOfYear - 1) + d.TimeOfDay.TotalHours / 24) / DaysIn(d.Year);
    private static string When(DateTime birth, double age)
    {
        // Age back to a calendar month. A date out of DateTime's range makes AddDays throw, and
        // the label is then left empty.
        try { var d = birth.AddDays(age * Year); return Months[d.Month - 1] + " " + d.Year; } catch { return ""; }
    }
    /// <summary>
    /// Fixed-point text in the Zodiac.Ru culture with the given number of decimals.
    /// </summary>
    private static string Num(double v, int digits) => v.ToString("F" + digits, Zodiac.Ru);

    /* Шкала «градус — год»: все дирекции расставлены по возрасту. Верхний ряд —
       соединения и гармоничные, нижний — напряжённые; при тесных точках высота
       наслаивается. Касания за пределом 90° дуги сюда не входят. */
    private static FrameworkElement Timeline(List<Hit> all, double ageT, double maxAge, int birthYear)
    {
        var cv = S.New(640, 250);
        // The axis is rounded up to whole decades, e.g. a horizon of 91,31 years gives 100.
        double span = Math.Ceiling(maxAge / 10) * 10;
        // Maps age to a pixel column between 34 and 616; e.g. with a span of 100, age 50 lands at
        // 34 + 291 = 325.
        Func<double, double> x = age => 34 + 582 * age / span;
        S.Line(cv, 34, 128, 616, 128, S.Hair, 1.2, false);
        // A tick for every year; each tenth year is longer and labelled with the age and the
        // calendar year.
        for (int yr = 0; yr <= span; yr++)
        {
            double px = x(yr);
            bool major = yr % 10 == 0;
            S.Line(cv, px, 128 - (major ? 6 : 3), px, 128 + (major ? 6 : 3),
                Color.FromArgb(major ? (byte)192 : (byte)96, 242, 201, 107), major ? 1.2 : 0.7, false);
            if (major)
            {
                S.T(cv, px, 138, yr.ToString(), 12, S.Ink, true, false);
                S.T(cv, px, 154, (birthYear + yr).ToString(), 10, S.Dim, true, false);
            }
        }
        var upper = new List<double>();
        var lower = new List<double>();
        foreach (var h in all)
        {
            // Conjunctions and harmonious aspects go above the axis, squares and oppositions
            // below.
            bool up = !h.Tense;
            double px = x(h.Age);
            var lane = up ? upper : lower;
            int level = 0;
            while (level < lane.Count && px - lane[level] < 5) level++;
            if (level == lane.Count) lane.Add(px); else lane[level] = px;
            // Height is capped at level 6, so dense clusters overlap instead of growing past the
            // canvas.
            level = Math.Min(level, 6);
            double len = 14 + level * 8;
            Color col = h.Asp == 0 ? S.Azure : h.Soft ? S.Gold : S.Rose;
            // Contacts within a year of the date are drawn opaque and thicker.
            bool near = Math.Abs(h.Age - ageT) <= 1;
            var stroke = Color.FromArgb(near ? (byte)255 : (byte)160, col.R, col.G, col.B);
            if (up) S.Line(cv, px, 120, px, 120 - len, stroke, near ? 2.2 : 1.1, false);
            else S.Line(cv, px, 168, px, 168 + len, stroke, near ? 2.2 : 1.1, false);
        }
        // The date line is drawn only when the age lies on the axis. Its label is clamped between
        // x 60 and 580 to stay inside the canvas.
        if (ageT <= span)
        {
            double px = x(ageT);
            S.Line(cv, px, 18, px, 242, S.Ink, 1.2, true);
            S.T(cv, Math.Min(Math.Max(px, 60), 580), 2, "дата: " + Num(ageT, 1) + " г.", 12, S.Ink, true, true);
        }
        S.T(cv, 34, 22, "☌ соединение", 13, S.Azure, false, false);
        S.T(cv, 154, 22, "⚹ △ гармония", 13, S.Gold, false, false);
        S.T(cv, 34, 230, "□ ☍ напряжение", 13, S.Rose, false, false);
        return cv;
    }
}
