/*
 * Casts a Da Liu Ren board for a birth moment or, in question mode, for the asking moment, and
 * turns it into a Reading of tiles, a drawn board, a calculation text, reference cards and a
 * table. Compute fills one Board in a fixed order: day pillar and hour branch, month general and
 * shift S, the four lessons and their overcoming relations, the Noble and the direction of the
 * generals, then the void branches of the decade. Choose then writes the three transmissions
 * together with kind names and explanation lines, with Standard, FuYin and Depth working under it.
 * Forms, Calc, Rows and Draw only read the finished Board, so Choose has to run before any of
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
	/// <summary>
	/// Each Compute call works on its own new Board; the static arrays are only read.
	/// </summary>
	public sealed class DaLiuRen : NumSystem
	{
		public override int BookNo => 25;
		public override string Name => "Да лю жэнь";
		public override string Icon => "\ue909";
		/// <summary>
		/// Builds a new array on each read; the mode field comes first, then the birth inputs, then
		/// the question-mode inputs from ChinaAsk.
		/// </summary>
		public override Field[] Fields => new[] { Mode, Field.Date, Field.Time, Field.Place, Field.Lat, Field.Lon, Field.Zone,
			ChinaAsk.QDate, ChinaAsk.QTime, ChinaAsk.QZone, ChinaAsk.QLon };

		/// <summary>
		/// Its Key is what ChinaAsk.IsAsk checks in Compute to choose between the question moment
		/// and the birth moment.
		/// </summary>
		static readonly Field Mode = ChinaAsk.Mode("dlr.mode");

		/// <summary>
		/// Indexed by day stem 0..9, gives the earth branch the stem lodges in; lesson 1 is built
		/// on it, Depth scans it for stems lodged on a branch, and 别责 reads the partner stem's
		/// entry.
		/// </summary>
		static readonly int[] Lodge = { 2, 4, 5, 7, 5, 7, 8, 10, 11, 1 };

		/// <summary>
		/// Indexed by the month-general branch G; MonthGenRu holds the Russian names in the same
		/// order.
		/// </summary>
		static readonly string[] MonthGen = {
			"神后", "大吉", "功曹", "太冲", "天罡", "太乙", "胜光", "小吉", "传送", "从魁", "河魁", "登明"
		};
		static readonly string[] MonthGenRu = {
			"Божественная царица", "Великое счастье", "Писарь заслуг", "Великий напор",
			"Небесный Ковш", "Великая единица", "Победный свет", "Малое счастье",
			"Передающий", "Спутник предводителя", "Предводитель реки", "Восходящий свет"
		};

		/// <summary>
		/// Indexed by the general number that GenAt returns, 0 being the Noble; Gen, GenRu and
		/// GenGood must stay aligned entry for entry.
		/// </summary>
		static readonly string[] Gen = { "贵人", "螣蛇", "朱雀", "六合", "勾陈", "青龙",
			"天空", "白虎", "太常", "玄武", "太阴", "天后" };
		static readonly string[] GenRu = { "Благородный", "Змей", "Красная Птица", "Союз",
			"Крюк", "Зелёный Дракон", "Небесная Пустота", "Белый Тигр",
			"Великое Постоянство", "Тёмный Воин", "Великая Луна", "Небесная Царица" };
		/// <summary>
		/// Decides gold or rose colouring of cards and ring sectors and feeds the form tests 三光, 三阴
		/// and 迍福.
		/// </summary>
		static readonly bool[] GenGood = { true, false, false, true, false, true,
			false, false, true, false, true, true };

		// Благородный дня и ночи по стволу дня.
		static readonly int[] NobleDay = { 1, 0, 11, 11, 1, 0, 1, 6, 5, 5 };
		/// <summary>
		/// Values are heaven branches; Compute takes NobleDay when the hour branch is in the
		/// daytime range 3..8 and NobleNight otherwise.
		/// </summary>
		static readonly int[] NobleNight = { 7, 8, 9, 9, 7, 8, 7, 2, 3, 3 };

		// Жалованье и добродетель по стволу дня.
		static readonly int[] Salary = { 2, 3, 5, 6, 5, 6, 8, 9, 11, 0 };
		/// <summary>
		/// Salary feeds 荣华, the 禄 mark in Rows and the last line of Calc; Virtue feeds 时泰 and 德庆.
		/// </summary>
		static readonly int[] Virtue = { 2, 8, 5, 11, 5, 2, 8, 5, 11, 5 };

		// Наказание ветви.
		static readonly int[] Punish = { 3, 10, 5, 0, 4, 8, 6, 1, 2, 9, 7, 11 };

		// 长生 и 墓 по фазе ствола.
		static readonly int[] Birth = { 11, 2, 8, 5, 8 };
		/// <summary>
		/// Both are indexed by the stem's phase number, the same numbering PhaseIns uses, and give
		/// a branch: Birth[0] is 11 and Tomb[0] is 7.
		/// </summary>
		static readonly int[] Tomb = { 7, 10, 4, 1, 4 };

		/// <summary>
		/// Indexed by ChinaAsk.State; Board.Strong counts states 0 and 1 as strong, and Calc splits
		/// an entry on its space to keep only the Russian word.
		/// </summary>
		static readonly string[] StrengthRu = { "расцвет 旺", "подъём 相", "отдых 休", "заточение 囚", "смерть 死" };
		/// <summary>
		/// Indexed by Board.Kin: 0 parents, 1 brothers, 2 children, 3 wealth, 4 office, 5 ghost.
		/// Each entry is a Chinese word, a space, then Russian; Draw and Calc split on that space,
		/// so the Chinese part must stay one word.
		/// </summary>
		static readonly string[] RelKey = { "父母 Родители", "兄弟 Братья", "子孙 Дети",
			"妻财 Богатство", "官 Служба", "鬼 Призрак" };
		/// <summary>
		/// PlaceWord builds book entry keys such as 贵人 в начальной, while PlaceNom is the label
		/// shown on cards and marks; both are indexed by transmission 0..2.
		/// </summary>
		static readonly string[] PlaceWord = { "начальной", "средней", "последней" };
		static readonly string[] PlaceNom = { "начальная", "средняя", "последняя" };

		// Фаза в творительном падеже для строки расчёта.
		static readonly string[] PhaseIns = { "Деревом", "Огнём", "Землёй", "Металлом", "Водой" };

		/// <summary>
		/// Keeps every branch sum or difference in 0..11, including the negative differences made
		/// by Under, GenAt and backward steps.
		/// </summary>
		static int M12(int a) => China.Mod(a, 12);
		static string B(int b) => ChinaAsk.Br(b);

		// Почтовый конь ветви.
		static int Horse(int b) => (b % 4) switch { 0 => 2, 2 => 8, 1 => 11, _ => 5 };
		// Союз ветвей 六合.
		static int Union6(int b) => M12(13 - b);
		// Вред ветвей 六害.
		static int Harm6(int b) => M12(19 - b);
		/// <summary>
		/// Branches 2, 5, 8 and 11 count as corners for the 见机 tie-break and the 玄胎 form.
		/// </summary>
		static bool Corner(int b) => b is 2 or 5 or 8 or 11;
		/// <summary>
		/// True for 0, 3, 6 and 9; used by the 察微 tie-break and by 三交.
		/// </summary>
		static bool Middle(int b) => b % 3 == 0;
		/// <summary>
		/// The four branches 1, 4, 7 and 10, tested by 稼穑 and 游子.
		/// </summary>
		static bool EarthB(int b) => b is 1 or 4 or 7 or 10;

		/// <summary>
		/// All state of one board: Compute fills calendar, lesson, Noble and void fields, Choose
		/// writes Init, Mid, Last, Kinds and Why, and everything after that only reads.
		/// </summary>
		sealed class Board
		{
			/// <summary>
			/// Lesson arrays run 0..3: lessons 1 and 2 grow from the stem's lodge, lessons 3 and 4
			/// from the day branch, each second lower being the previous upper.
			/// </summary>
			public int[] Up = new int[4];
			public int[] LowB = new int[4];
			/// <summary>
			/// Kept apart from LowB because lesson 1 measures its upper against the stem's own
			/// phase, not against the phase of the lodge branch.
			/// </summary>
			public int[] LowPh = new int[4];
			/// <summary>
			/// +1 when the upper overcomes the lower, −1 when the lower overcomes the upper, 0
			/// otherwise.
			/// </summary>
			public int[] Rel = new int[4];
			/// <summary>
			/// DayIdx is the 60-cycle day index, G the month-general branch, S the shift that puts
			/// heaven over earth.
			/// </summary>
			public int DayIdx, Stem, DayB, HourB, G, S, MonthB, YearB, Sign;
			public bool YangDay, DayTime, Forward;
			/// <summary>
			/// Count of distinct lessons, 1..4; below 4 the lessons are incomplete, and Choose
			/// falls to 别责 when no other rule applies.
			/// </summary>
			public int Lessons;
			public int Init, Mid, Last;
			/// <summary>
			/// The two void branches of the current ten-day decade.
			/// </summary>
			public int[] Empty = new int[2];
			/// <summary>
			/// NobleH is a heaven branch; NobleEarth is the earth branch it stands over, which
			/// decides Forward.
			/// </summary>
			public int NobleH, NobleEarth;
			/// <summary>
			/// Head is the 60-cycle index that opens the decade, B0 its branch, Season the value
			/// passed to ChinaAsk.State.
			/// </summary>
			public int Head, B0, Season;
			/// <summary>
			/// Choose always adds at least one kind, and the first is the main kind shown on the
			/// tile; Why holds the lines Calc prints as step 5.
			/// </summary>
			public List<string> Kinds = new List<string>();
			public List<string> Why = new List<string>();

			/// <summary>
			/// Heaven over earth x: with S = 4, earth 0 carries heaven 4.
			/// </summary>
			public int H(int x) => M12(x + S);
			/// <summary>
			/// Inverse of H: heaven 4 with S = 4 stands over earth 0.
			/// </summary>
			public int Under(int y) => M12(y - S);
			public int StemPh => China.StemPhase(Stem);
			public int Ph(int b) => China.BranchPhase[M12(b)];
			/// <summary>
			/// General number on a heaven branch, counted from the Noble forward or backward: with
			/// NobleH 7, heaven 9 gives 2 forward and 10 backward.
			/// </summary>
			public int GenAt(int heaven) => Forward ? M12(heaven - NobleH) : M12(NobleH - heaven);
			/// <summary>
			/// The stem's lodge branch, read from the static table of the same name.
			/// </summary>
			public int Lodge => DaLiuRen.Lodge[Stem];
			/// <summary>
			/// Strong means the branch's phase is in state 0 or 1 for the season, the first two
			/// StrengthRu entries.
			/// </summary>
			public bool Strong(int b) => ChinaAsk.State(Ph(b), Season) <= 1;
			public bool StemStrong => ChinaAsk.State(StemPh, Season) <= 1;
			public bool IsEmpty(int b) => b == Empty[0] || b == Empty[1];
			/// <summary>
			/// Builds a fresh array from Init, Mid and Last on every read.
			/// </summary>
			public int[] T => new[] { Init, Mid, Last };

			// Родство от ствола дня.
			public int Kin(int b)
			{
				// Compares the branch phase with the stem phase and returns a RelKey index; the
				// checks run same phase, stem produces branch, stem overcomes branch, branch
				// produces stem, so only a branch that overcomes the stem reaches the last line.
				int a = StemPh, c = Ph(b);
				if (c == a) return 1;
				if (ChinaAsk.Gen(a, c)) return 2;
				if (ChinaAsk.Ke(a, c)) return 3;
				if (ChinaAsk.Gen(c, a)) return 0;
				// That remainder splits on polarity: branch and stem of different parity give 4
				// (官), the same parity gives 5 (鬼); branch 6 against stem 1 gives 4.
				return (b % 2 == 0) != (Stem % 2 == 0) ? 4 : 5;
			}
		}

		/// <summary>
		/// Works in dependency order: calendar values, the four lessons, their relations, the Noble
		/// and its direction, the decade voids, then Choose; the Reading is assembled only after
		/// that.
		/// </summary>
		public override Reading Compute(Profile p)
		{
			bool ask = ChinaAsk.IsAsk(p, Mode.Key);
			// In question mode the board uses the asking moment, otherwise the birth moment from
			// the profile.
			Moment m = ask ? ChinaAsk.AskMoment(p) : p.NeedBirth();
			var zi = new Board();

			double sun = Ephemeris.Sun(m.JdUT);
			var lh = m.Local.TimeOfDay.TotalHours;
			var ld = m.Local.Date;
			// From 23:00 the day pillar already belongs to the next date, so the local date moves
			// forward before the day number is taken.
			if (lh >= 23) ld = ld.AddDays(1);
			// Julian date at noon, floored, gives the integer day number handed to China.DayIndex.
			int jdn = (int)Math.Floor(Ephemeris.JD(ld.Year, ld.Month, ld.Day, 12));
			zi.DayIdx = China.DayIndex(jdn);
			// Stem and branch both come from the 60-cycle index: index 23 gives stem 3 and branch
			// 11.
			zi.Stem = zi.DayIdx % 10;
			zi.DayB = zi.DayIdx % 12;
			zi.HourB = China.HourBranch(lh);
			zi.Sign = Zodiac.Sign(sun);
			// Month general from the Sun's sign, one branch backward per sign: sign 0 gives branch
			// 10, sign 1 gives 9.
			zi.G = M12(10 - zi.Sign);
			// The shift that carries the general onto the hour branch: G 10 at hour 6 gives S 4,
			// so H(6) is 10.
			zi.S = M12(zi.G - zi.HourB);
			zi.MonthB = China.MonthIndex(m.JdUT) % 12;
			zi.YearB = China.YearIndex(China.PillarYear(m.JdUT)) % 12;
			zi.Season = ChinaAsk.SeasonOfBranch(zi.MonthB);
			zi.YangDay = zi.Stem % 2 == 0;
			// Hour branches 3 through 8 count as daytime and select the day Noble.
			zi.DayTime = zi.HourB >= 3 && zi.HourB <= 8;

			// Lesson 1 stands on the lodge but compares with the stem's phase; lesson 2 stands on
			// lesson 1's upper, lesson 3 on the day branch, lesson 4 on lesson 3's upper.
			zi.LowB[0] = zi.Lodge;
			zi.LowPh[0] = zi.StemPh;
			zi.Up[0] = zi.H(zi.Lodge);
			zi.LowB[1] = zi.Up[0];
			zi.LowPh[1] = zi.Ph(zi.Up[0]);
			zi.Up[1] = zi.H(zi.Up[0]);
			zi.LowB[2] = zi.DayB;
			zi.LowPh[2] = zi.Ph(zi.DayB);
			zi.Up[2] = zi.H(zi.DayB);
			zi.LowB[3] = zi.Up[2];
			zi.LowPh[3] = zi.Ph(zi.Up[2]);
			zi.Up[3] = zi.H(zi.Up[2]);

			for (int z = 0; z < 4; z++)
			{
				int u = zi.Ph(zi.Up[z]), l = zi.LowPh[z];
				// Upper overcoming lower is tested first, so a lesson never scores both.
				zi.Rel[z] = ChinaAsk.Ke(u, l) ? 1 : ChinaAsk.Ke(l, u) ? -1 : 0;
			}
			// Each lesson becomes upper·12 + lower, which is unique per branch pair, so repeated
			// lessons count once: when the lodge equals the day branch, lessons 3 and 4 repeat 1
			// and 2 and the count is at most 2.
			zi.Lessons = Enumerable.Range(0, 4).Select(i => zi.Up[i] * 12 + zi.LowB[i]).Distinct().Count();

			zi.NobleH = zi.DayTime ? NobleDay[zi.Stem] : NobleNight[zi.Stem];
			// NobleEarth is found by undoing the shift, and its range then sets Forward, so GenAt
			// depends on both.
			zi.NobleEarth = zi.Under(zi.NobleH);
			// Благородный над 亥…辰 — генералы по ходу, над 巳…戌 — против хода.
			zi.Forward = zi.NobleEarth >= 11 || zi.NobleEarth <= 4;

			// Rounds the day index down to its decade start: index 23 gives head 20, branch 8, and
			// voids 6 and 7.
			zi.Head = zi.DayIdx - zi.DayIdx % 10;
			zi.B0 = zi.Head % 12;
			zi.Empty[0] = M12(zi.B0 + 10);
			zi.Empty[1] = M12(zi.B0 + 11);

			// Choose reads Up, Rel, Lessons, the stem, the day branch and S, so it must follow the
			// lesson block above.
			Choose(zi);

			Book book = Book;
			var r = new Reading();
			// Indexing 0 is safe because every path through Choose adds a kind.
			string kindKey = zi.Kinds[0];
			// When the book has no entry for the kind, the tile shows the raw key instead.
			var kindEntry = book.Entry("Виды уроков", kindKey);
			r.Tiles(
				new Tile("День · час",
					China.GanZhi(zi.DayIdx) + " · " + B(zi.HourB),
					zi.DayTime ? "дневная доска" : "ночная доска"),
				new Tile("Генерал месяца",
					B(zi.G) + " " + MonthGen[zi.G],
					"☉ в " + Zodiac.In[zi.Sign] + ", сдвиг +" + zi.S),
				new Tile("Вид",
					kindEntry != null ? KindName(kindEntry.Key) : kindKey,
					zi.Kinds.Count > 1 ? string.Join(" · ", zi.Kinds.Skip(1).ToArray()) : null),
				new Tile("Передачи",
					B(zi.Init) + " → " + B(zi.Mid) + " → " + B(zi.Last),
					Gen[zi.GenAt(zi.Init)] + " · " + Gen[zi.GenAt(zi.Mid)] + " · " + Gen[zi.GenAt(zi.Last)]),
				new Tile("Пусто", B(zi.Empty[0]) + " " + B(zi.Empty[1]),
					"декада " + China.GanZhi(zi.Head)));
			// Drawing is passed as a delegate over the finished Board rather than built here.
			r.Portrait(ask ? "Доска вопроса" : "Доска рождения", () => Draw(zi));
			r.Calc("Расчёт", Calc(zi, m, sun));

			// Forms returns pairs of book key and reason; only pairs whose key is found in the
			// book become cards.
			var forms = Forms(zi, m);

			r.Card("Как читать доску", book.Section("Как читать доску"), Tone.Azure);
			r.Head("Вид доски", "его даёт путь выбора начальной передачи");
			foreach (var k in zi.Kinds)
			{
				var e = book.Entry("Виды уроков", k);
				r.Card(e, Tone.Gold);
			}
			if (forms.Count > 0)
			{
				r.Head("Именованные формы", "накладываются поверх вида; найдено " + forms.Count);
				foreach (var fo in forms)
				{
					var e = book.Entry("Виды уроков", fo[0]);
					if (e != null) r.Card(e, Tone.Rose, e.Key + " — " + fo[1]);
				}
			}

			r.Head("Генерал месяца", "Солнце в " + Zodiac.In[zi.Sign]
				+ " → " + B(zi.G) + " " + MonthGen[zi.G] + " «" + MonthGenRu[zi.G] + "»");
			r.Card(book.Entry("Двенадцать генералов месяца", B(zi.G)), Tone.Gold);

			r.Head("Три передачи", "начало → ход → исход; генерал и родство к стволу " + ChinaAsk.St(zi.Stem));
			// Each transmission gets two cards: its general, coloured by GenGood, and its kinship
			// to the day stem, both looked up by a key ending in the transmission's place word.
			int[] t = zi.T;
			for (int i = 0; i < 3; i++)
			{
				int g = zi.GenAt(t[i]), kd = zi.Kin(t[i]);
				string stateTxt = B(t[i]) + (zi.IsEmpty(t[i]) ? " (空, пусто)" : "") + ", "
					+ StrengthRu[ChinaAsk.State(zi.Ph(t[i]), zi.Season)];
				r.Card(book.Entry("Генералы в трёх передачах", Gen[g] + " в " + PlaceWord[i]), GenGood[g] ? Tone.Gold : Tone.Rose,
					Cap(PlaceNom[i]) + " передача " + stateTxt + " — " + Gen[g] + " " + GenRu[g]);
				r.Card(book.Entry("Шесть родственников в трёх передачах", RelKey[kd] + " в " + PlaceWord[i]), Tone.Azure,
					Cap(PlaceNom[i]) + " передача " + B(t[i]) + " — " + RelKey[kd]);
			}
			// The emptiness section is added once if any transmission is void, not once per void
			// branch.
			if (t.Any(zi.IsEmpty))
				r.Card("Пустота, сила и прочие знаки", book.Section("Пустота, сила и прочие знаки"), Tone.Rose);

			r.Head("Двенадцать небесных генералов",
				"каждый — на своей ветви небесной доски, от Благородного " + (zi.Forward ? "по ходу" : "против хода"));
			for (int h = 0; h < 12; h++)
			{
				// Steps from the Noble in the board's direction, the inverse of GenAt, so general
				// h lands on pos; marks then note which lessons and transmissions share that
				// heaven branch.
				int pos = zi.Forward ? M12(zi.NobleH + h) : M12(zi.NobleH - h);
				var marks = new List<string>();
				for (int i = 0; i < 4; i++) if (zi.Up[i] == pos) marks.Add("урок " + (i + 1));
				for (int i = 0; i < 3; i++) if (t[i] == pos) marks.Add(PlaceNom[i] + " передача");
				string txt = Gen[h] + " " + GenRu[h] + " на " + B(pos) + " (над земным " + B(zi.Under(pos)) + ")"
					+ (marks.Count > 0 ? " · " + string.Join(", ", marks.ToArray()) : "");
				r.Card(book.Entry("Двенадцать небесных генералов на", Gen[h] + " на " + B(pos)), GenGood[h] ? Tone.Gold : Tone.Rose, txt);
			}
			// Table rows come from Rows, one per earth branch.
			r.Visual("Небо над землёй", () => Vis.Table(
				new[] { "Земля", "Небо", "Генерал", "Родство", "Сила", "Знаки" }, Rows(zi)));
			return r;
		}

		/// <summary>
		/// Capitalises the first letter; expects a non-empty string, as every PlaceNom entry is.
		/// </summary>
		static string Cap(string s) => char.ToUpper(s[0]) + s.Substring(1);

		// Из ключа вида «八专 … «Восемь монополий»» оставляет первое слово и название в кавычках.
		static string KindName(string key)
		{
			// Returns the key unchanged when there is no opening quote, it stands at position 0,
			// or the closing quote is not after it; otherwise it keeps the text before the first
			// space plus the quoted part, so 八专 … «Восемь монополий» becomes 八专 «Восемь
			// монополий».
			int a = key.IndexOf('«'), b = key.IndexOf('»');
			if (a <= 0 || b <= a) return key;
			return key.Substring(0, key.IndexOf(' ')) + " " + key.Substring(a, b - a + 1);
		}

		// Выбор трёх передач и вида доски.
		static void Choose(Board zi)
		{
			// Shift 0 means heaven coincides with earth, which has its own rule in FuYin.
			if (zi.S == 0)
			{
				FuYin(zi);
				return;
			}
			// Shift 6 puts every branch opposite itself; the standard methods are still tried
			// first.
			if (zi.S == 6)
			{
				if (Standard(zi))
				{
					// Standard has already added its own kinds, and they are replaced by the two
					// 返吟 names; its Why lines stay, with this line placed before them.
					zi.Kinds.Clear();
					zi.Kinds.Add("返吟");
					zi.Kinds.Add("无依");
					zi.Why.Insert(0, "Небо против земли (s = 6) — 返吟; подавления есть → выбор обычным путём, вид 无依 «Без опоры»");
					return;
				}
				// No overcoming anywhere: the post horse of the day branch starts (day branch 0
				// gives 2), followed by the uppers of lesson 3 and lesson 1.
				zi.Init = Horse(zi.DayB);
				zi.Mid = zi.Up[2];
				zi.Last = zi.Up[0];
				zi.Kinds.Add("返吟");
				zi.Kinds.Add("无亲");
				zi.Why.Add("Небо против земли (s = 6), подавлений нет → начальная = почтовый конь ветви "
					+ B(zi.DayB) + " = " + B(zi.Init) + "; средняя = верх урока 3, последняя = верх урока 1 (无亲)");
				return;
			}
			// When Standard succeeds it has set the transmissions and kinds, and nothing below
			// runs.
			if (Standard(zi)) return;
			// Lodge equal to the day branch leaves only two distinct lessons, the 八专 case.
			if (zi.Lodge == zi.DayB)
			{
				zi.Kinds.Add("八专");
				if (zi.YangDay)
				{
					// A yang day counts two forward from lesson 1's upper (upper 11 gives 1); a
					// yin day counts two back from lesson 4's upper.
					zi.Init = M12(zi.Up[0] + 2);
					zi.Why.Add("День 八专, подавлений нет, ян-день: начальная = верх урока 1 + 2 = " + B(zi.Init));
				}
				else
				{
					zi.Init = M12(zi.Up[3] - 2);
					zi.Why.Add("День 八专, подавлений нет, инь-день: начальная = верх урока 4 − 2 = " + B(zi.Init));
				}
				zi.Mid = zi.Up[0];
				zi.Last = zi.Up[0];
				zi.Why.Add("средняя = последняя = верх урока 1 = " + B(zi.Up[0]));
				return;
			}
			// With four distinct lessons and no overcoming, 昂星 reads the first transmission off
			// branch 9 rather than off the lessons.
			if (zi.Lessons >= 4)
			{
				zi.Kinds.Add("昂星");
				if (zi.YangDay)
				{
					// Yang day: the heaven branch standing over earth 9.
					zi.Init = zi.H(9);
					zi.Mid = zi.Up[2];
					zi.Last = zi.Up[0];
					zi.Kinds.Add("虎视");
					zi.Why.Add("Подавлений нет, уроков четыре → Звезда Ан, ян-день: начальная = небо над земным 酉 = "
						+ B(zi.Init) + "; средняя = верх урока 3, последняя = верх урока 1");
				}
				else
				{
					// Yin day: the earth branch under heaven 9; with S = 4 that is 5.
					zi.Init = zi.Under(9);
					zi.Mid = zi.Up[0];
					zi.Last = zi.Up[2];
					zi.Kinds.Add("冬蛇掩目");
					zi.Why.Add("Подавлений нет, уроков четыре → Звезда Ан, инь-день: начальная = земля под небесным 酉 = "
						+ B(zi.Init) + "; средняя = верх урока 1, последняя = верх урока 3");
				}
				return;
			}
			// Reached only with fewer than four distinct lessons, no overcoming, and a lodge
			// different from the day branch.
			zi.Kinds.Add("别责");
			if (zi.YangDay)
			{
				// Ян-день — союзный ствол.
				int u = (zi.Stem + 5) % 10;
				// The stem five places on is the partner stem: stem 0 gives 5, whose lodge 7 is
				// then looked up in heaven.
				zi.Init = zi.H(Lodge[u]);
				zi.Why.Add("Подавлений нет, уроков три → 别责, ян-день: союзный ствол " + ChinaAsk.St(u) + " живёт в "
					+ B(Lodge[u]) + ", небо над ним = " + B(zi.Init));
			}
			else
			{
				// Инь-день — ветвь тройного союза.
				zi.Init = M12(zi.DayB + 4);
				zi.Why.Add("Подавлений нет, уроков три → 别责, инь-день: ветвь тройного союза впереди ветви дня = "
					+ B(zi.DayB) + " + 4 = " + B(zi.Init));
			}
			// In both 别责 cases middle and last are lesson 1's upper; on a yin day with day branch
			// 9 the first is 1.
			zi.Mid = zi.Up[0];
			zi.Last = zi.Up[0];
			zi.Why.Add("средняя = последняя = верх урока 1 = " + B(zi.Up[0]));
		}

		// 伏吟 — небо совпало с землёй.
		static void FuYin(Board zi)
		{
			// Every 伏吟 board gets this kind; stems 1 and 9 take fixed first transmissions 4 and 1,
			// other days take lesson 1's upper on yang days or lesson 3's upper on yin days, which
			// with S = 0 are the lodge and the day branch.
			zi.Kinds.Add("伏吟");
			if (zi.Stem == 1) { zi.Init = 4; zi.Why.Add("Небо совпало с землёй (s = 0) — 伏吟; день 乙: 乙 давит 辰 в первом уроке → начальная 辰"); }
			else if (zi.Stem == 9) { zi.Init = 1; zi.Why.Add("Небо совпало с землёй (s = 0) — 伏吟; день 癸: 丑 давит 癸 в первом уроке → начальная 丑"); }
			else if (zi.YangDay)
			{
				zi.Init = zi.Up[0];
				zi.Kinds.Add("自任");
				zi.Why.Add("Небо совпало с землёй (s = 0) — 伏吟, ян-день без подавлений → начальная = верх урока 1 = "
					+ B(zi.Init) + " (自任)");
			}
			else
			{
				zi.Init = zi.Up[2];
				zi.Kinds.Add("自信");
				zi.Why.Add("Небо совпало с землёй (s = 0) — 伏吟, инь-день без подавлений → начальная = верх урока 3 = "
					+ B(zi.Init) + " (自信)");
			}
			// Middle and last follow the punishment table. Worked case: first 0 punishes 3, so
			// middle is 3; 3 punishes 0, the first again, so last becomes 3 + 6 = 9 and 杜传 is
			// added.
			if (Punish[zi.Init] == zi.Init)
			{
				// Self-punishing branches, 4, 6, 9 and 11 in the table, pass instead to the other
				// of the lesson 1 and lesson 3 uppers.
				zi.Mid = zi.Init == zi.Up[0] ? zi.Up[2] : zi.Up[0];
				zi.Why.Add(B(zi.Init) + " наказывает сам себя → средняя = другая из пары верхов уроков 1 и 3 = " + B(zi.Mid));
			}
			else
			{
				zi.Mid = Punish[zi.Init];
				zi.Why.Add(B(zi.Init) + " наказывает " + B(zi.Mid) + " → средняя " + B(zi.Mid));
			}
			zi.Last = Punish[zi.Mid];
			// A chain that closes back on the middle or the first is broken by taking the branch
			// opposite the middle.
			if (zi.Last == zi.Mid || zi.Last == zi.Init)
			{
				zi.Last = M12(zi.Mid + 6);
				zi.Kinds.Add("杜传");
				zi.Why.Add("наказание средней замыкается → последняя = противоположная средней = " + B(zi.Last) + " (杜传)");
			}
			else zi.Why.Add(B(zi.Mid) + " наказывает " + B(zi.Last) + " → последняя " + B(zi.Last));
		}

		// Методы выбора 重审/元首, 知一/涉害/见机/察微/复等, 遥克/蒿矢/弹射.
		static bool Standard(Board zi)
		{
			// Returns true after setting Init, Mid, Last and kinds, or false with the board
			// untouched when no lesson overcomes and no upper of lessons 2 to 4 overcomes or is
			// overcome by the stem.
			var zei = new List<int>();
			// Candidates are distinct uppers, so two lessons with the same upper count once.
			var ke = new List<int>();
			for (int z = 0; z < 4; z++)
				if (zi.Rel[z] == -1 && !zei.Contains(zi.Up[z])) zei.Add(zi.Up[z]);
			for (int z = 0; z < 4; z++)
				if (zi.Rel[z] == 1 && !ke.Contains(zi.Up[z])) ke.Add(zi.Up[z]);
			// Overcoming from below takes priority: if any lesson has it, uppers overcoming from
			// above are ignored.
			bool bottom = zei.Count > 0;
			var cand = bottom ? zei : ke;
			if (cand.Count > 0)
			{
				string var = bottom ? "разбой снизу" : "подавление сверху";
				// A single candidate decides at once.
				if (cand.Count == 1)
				{
					zi.Init = cand[0];
					zi.Kinds.Add(bottom ? "重审" : "元首");
					zi.Why.Add((bottom ? "Разбой снизу один" : "Разбоя снизу нет; подавление сверху одно")
						+ " → начальная " + B(zi.Init)
						+ (bottom ? " — вид 重审 «Повторный суд»" : " — вид 元首 «Глава»"));
				}
				else
				{
					// Same polarity as the day means even branches on yang days and odd on yin
					// days; exactly one such candidate settles it as 知一.
					var rowns = cand.Where(c => c % 2 == 0 == zi.YangDay).ToList();
					string list = string.Join(" и ", cand.Select(B).ToArray());
					if (rowns.Count == 1)
					{
						zi.Init = rowns[0];
						zi.Kinds.Add("知一");
						zi.Why.Add("Претендентов " + cand.Count + " (" + var + "): " + list
							+ "; однороден со стволом " + ChinaAsk.St(zi.Stem) + " (" + (zi.YangDay ? "ян" : "инь") + ") лишь "
							+ B(zi.Init) + " → 知一 (比用)");
					}
					else
					{
						// With two or more of matching polarity only those go to depth; with none,
						// all candidates do.
						var set = rowns.Count >= 2 ? rowns : cand;
						zi.Why.Add("Претендентов " + cand.Count + " (" + var + "): " + list + "; однородных "
							+ (rowns.Count == 0 ? "нет" : rowns.Count + "") + " → 比用 не решает → 涉害");
						zi.Kinds.Add("涉害");
						var depth = new Dictionary<int, int>();
						foreach (int c in set)
						{
							depth[c] = Depth(zi, c, bottom, out string path);
							zi.Why.Add("  " + B(c) + " на " + B(zi.Under(c)) + ": " + path + " … глубина " + depth[c]);
						}
						// The deepest candidate wins; on a tie a single one standing on a corner
						// branch wins, then, only if none is on a corner, a single one on a middle
						// branch, and otherwise lesson 1's upper on yang days or lesson 3's upper
						// on yin days.
						int max = depth.Values.Max();
						var deep = set.Where(c => depth[c] == max).ToList();
						if (deep.Count == 1)
						{
							zi.Init = deep[0];
							zi.Why.Add("Глубже всех " + B(zi.Init) + " → начальная");
						}
						else
						{
							var corner = deep.Where(c => Corner(zi.Under(c))).ToList();
							var mid = deep.Where(c => Middle(zi.Under(c))).ToList();
							if (corner.Count == 1)
							{
								zi.Init = corner[0];
								zi.Kinds.Add("见机");
								zi.Why.Add("Глубина равна; на угловой ветви стоит " + B(zi.Init) + " → 见机");
							}
							else if (corner.Count == 0 && mid.Count == 1)
							{
								zi.Init = mid[0];
								zi.Kinds.Add("察微");
								zi.Why.Add("Глубина равна, углов нет; на срединной стоит " + B(zi.Init) + " → 察微");
							}
							else
							{
								zi.Init = zi.YangDay ? zi.Up[0] : zi.Up[2];
								zi.Kinds.Add("复等");
								zi.Why.Add("Всё равно → 复等: " + (zi.YangDay ? "ян-день — верх урока 1 = " : "инь-день — верх урока 3 = ") + B(zi.Init));
							}
						}
					}
				}
				// Every standard method chains the rest through heaven: with S = 4 and first 2,
				// middle is 6 and last is 10.
				zi.Mid = zi.H(zi.Init);
				zi.Last = zi.H(zi.Mid);
				zi.Why.Add("Начальная " + B(zi.Init) + "; средняя = небо над " + B(zi.Init) + " = " + B(zi.Mid)
					+ "; последняя = небо над " + B(zi.Mid) + " = " + B(zi.Last));
				return true;
			}

			// Дальнее подавление: в уроках подавлений нет → верхи уроков 2…4 против ствола; при нескольких — однородный.
			var wich = new List<int>();
			var homo = new List<int>();
			for (int z = 1; z < 4; z++)
			{
				int c = zi.Up[z], cph = zi.Ph(c);
				if (ChinaAsk.Ke(cph, zi.StemPh) && !wich.Contains(c)) wich.Add(c);
				if (ChinaAsk.Ke(zi.StemPh, cph) && !homo.Contains(c)) homo.Add(c);
			}
			// Uppers overcoming the stem (蒿矢) take priority over uppers the stem overcomes (弹射).
			var set2 = wich.Count > 0 ? wich : homo;
			if (set2.Count == 0) return false;
			zi.Kinds.Add("遥克");
			zi.Kinds.Add(wich.Count > 0 ? "蒿矢" : "弹射");
			int win = set2[0];
			// With several, the first of the day's polarity in lesson order wins, else the first
			// found.
			if (set2.Count > 1)
			{
				var rows = set2.Where(c => c % 2 == 0 == zi.YangDay).ToList();
				if (rows.Count > 0) win = rows[0]; else win = set2[0];
			}
			zi.Init = win;
			zi.Mid = zi.H(zi.Init);
			zi.Last = zi.H(zi.Mid);
			zi.Why.Add("В уроках подавлений нет → дальнее подавление: "
				+ (wich.Count > 0 ? "верх урока давит ствол " : "ствол давит верх урока ")
				+ ChinaAsk.St(zi.Stem) + " — " + string.Join(", ", set2.Select(B).ToArray())
				+ (set2.Count > 1 ? " (берётся однородная)" : "") + " → "
				+ (wich.Count > 0 ? "蒿矢" : "弹射") + ", начальная " + B(zi.Init));
			zi.Why.Add("средняя = небо над " + B(zi.Init) + " = " + B(zi.Mid)
				+ "; последняя = небо над " + B(zi.Mid) + " = " + B(zi.Last));
			return true;
		}

		// Глубина 涉害: путь по земле от ветви под кандидатом до самого кандидата,
		// считаются ветви и жилища стволов, подавляющие так же, как в уроке.
		static int Depth(Board zi, int c, bool zei, out string path)
		{
			// Walks the earth circle forward from the branch under the candidate to the
			// candidate's own branch, at most 12 steps, counting each branch and each stem lodged
			// there that overcomes in the same direction as the candidate's lesson; the path text
			// numbers every hit.
			int px = zi.Ph(c), d = 0;
			var sb = new System.Text.StringBuilder();
			int e = zi.Under(c);
			for (int step = 0; step < 12; step++)
			{
				if (sb.Length > 0) sb.Append(" → ");
				sb.Append(B(e));
				if (Hit(zi.Ph(e), px, zei)) sb.Append("(" + (++d) + ")");
				// A branch can hold two lodged stems, since the table repeats 5 and 7, and each is
				// tested separately.
				for (int i = 0; i < 10; i++)
					if (Lodge[i] == e)
					{
						sb.Append(", " + ChinaAsk.St(i) + " в " + B(e));
						if (Hit(China.StemPhase(i), px, zei)) sb.Append("(" + (++d) + ")");
					}
				// The end branch is itself counted before the walk stops.
				if (e == c) break;
				e = M12(e + 1);
			}
			path = sb.ToString();
			return d;
		}
		/// <summary>
		/// For robbery from below the item must overcome the candidate; for overcoming from above
		/// the candidate must overcome the item.
		/// </summary>
		static bool Hit(int item, int cand, bool zei) => zei ? ChinaAsk.Ke(item, cand) : ChinaAsk.Ke(cand, item);

		// Именованные формы накладываются поверх вида.
		static List<string[]> Forms(Board zi, Moment m)
		{
			// Runs every named-form test independently on the finished board and collects each hit
			// as a pair of book key and reason, in test order; any number of forms can apply
			// together.
			var fs = new List<string[]>();
			int i = zi.Init, c = zi.Mid, l = zi.Last;
			int[] t = zi.T;
			int g0 = zi.GenAt(i), g1 = zi.GenAt(c), g2 = zi.GenAt(l);
			int[] gs = { g0, g1, g2 };
			int lodge = zi.Lodge, day = zi.DayB;
			// Steps from the Noble's earth position to x in the generals' direction: 1..5 is ahead
			// of the Noble, 7..11 behind.
			Func<int, int> cxSteps = x => zi.Forward ? M12(x - zi.NobleEarth) : M12(zi.NobleEarth - x);
			// Чудо декады по главе декады.
			int bed = zi.Head / 10 <= 1 ? 1 : zi.Head / 10 <= 3 ? 0 : 11;
			// bed comes from the decade number (heads 0 and 10 give 1, 20 and 30 give 0, later
			// ones 11); eye is three branches after the decade head, the branch Calc names as the
			// decade's 丁 horse.
			int eye = M12(zi.B0 + 3);
			int horse = Horse(day);

			// 三光 needs stem, day branch and first transmission all strong and all three
			// transmission generals good.
			if (zi.StemStrong && zi.Strong(day) && zi.Strong(i) && gs.All(g => GenGood[g]))
				fs.Add(new[] { "三光", "ствол, ветвь дня и начальная сильны, при передачах благие генералы" });
			// 三阳 and 三阴 mirror each other on the generals' direction and on whether lodge and day
			// branch lie ahead of or behind the Noble.
			if (zi.Forward && Between(cxSteps(lodge), 1, 5) && Between(cxSteps(day), 1, 5) && zi.Strong(i))
				fs.Add(new[] { "三阳", "Благородный по ходу, ствол и ветвь впереди, начальная сильна" });
			if (!zi.Forward && Between(cxSteps(lodge), 7, 11) && Between(cxSteps(day), 7, 11)
				&& (!zi.Strong(i) || !GenGood[g0]))
				fs.Add(new[] { "三阴", "Благородный против хода, ствол и ветвь позади, начальная слаба или под грозным" });
			if (t.Contains(bed)) fs.Add(new[] { "三奇", "в передачах чудо декады " + B(bed) });
			if (i == zi.B0) fs.Add(new[] { "六仪", "начальная — глава декады " + B(zi.B0) });
			if (t.Contains(zi.YearB) && t.Contains(zi.MonthB)
				&& (IsGen(zi, zi.YearB, 5, 3) || IsGen(zi, zi.MonthB, 5, 3))
				&& (zi.Kin(i) == 3 || i == Virtue[zi.Stem]))
				fs.Add(new[] { "时泰", "в передачах ветви года и месяца при 青龙/六合, начальная — богатство или добродетель" });
			if (zi.YearB == zi.G && i == zi.YearB && g0 == 0)
				fs.Add(new[] { "龙德", "ветвь года = генерал месяца, в начальной, при Благородном" });
			// Needs the day's post horse and branch 10 among the transmissions and general 8 on
			// one of them.
			if (t.Contains(horse) && t.Contains(10) && gs.Contains(8))
				fs.Add(new[] { "官爵", "в передачах конь " + B(horse) + ", печать 戌 и 太常" });
			if (g0 == 0 && zi.Strong(i) && (zi.Under(i) == lodge || zi.Under(i) == day))
				fs.Add(new[] { "富贵", "сильный Благородный в начальной над стволом или ветвью" });
			if (i == 6 && c == 3 && l == 0 && (zi.MonthB == 2 || zi.MonthB == 8))
				fs.Add(new[] { "轩盖", "передачи 午 卯 子 в первом или седьмом месяце" });
			if (i == 5 && c == 10 && l == 3)
				fs.Add(new[] { "铸印", "передачи 巳 戌 卯" });
			if (i == 3 && zi.Under(i) == 8)
				fs.Add(new[] { "斫轮", "начальная 卯 над 申 (жилище 庚)" });
			// Начальная и последняя по обе стороны от жилища ствола или ветви дня.
			foreach (int s in new[] { lodge, day }.Distinct())
				if ((i == M12(s - 1) && l == M12(s + 1)) || (i == M12(s + 1) && l == M12(s - 1)))
				{
					// Only one 引从 is added even when both lodge and day branch frame the first and
					// last.
					fs.Add(new[] { "引从", "начальная и последняя по обе стороны от " + B(s) });
					break;
				}
			if (ChinaAsk.Gen(zi.Ph(i), zi.Ph(c)) && ChinaAsk.Gen(zi.Ph(c), zi.Ph(l)) && ChinaAsk.Gen(zi.Ph(l), zi.StemPh))
				fs.Add(new[] { "亨通", "передачи рождают друг друга и последней питают ствол" });
			if (Union6(zi.Up[0]) == zi.Up[2] && zi.StemStrong && zi.Strong(day))
				fs.Add(new[] { "繁昌", "верхи уроков 1 и 3 в союзе, ствол и ветвь сильны" });
			// The Noble, the horse and the salary are sought among the uppers of lessons 1 and 3
			// and the three transmissions.
			var pool = new List<int> { zi.Up[0], zi.Up[2], i, c, l };
			if (pool.Contains(zi.NobleH) && (pool.Contains(horse) || pool.Contains(Salary[zi.Stem])))
				fs.Add(new[] { "荣华", "Благородный и " + (pool.Contains(horse) ? "почтовый конь" : "жалованье") + " над стволом, ветвью или в передачах" });
			if (i == Virtue[zi.Stem])
				fs.Add(new[] { "德庆", "в начальной добродетель ствола " + B(i) });
			// Три разные передачи одного тройного союза.
			bool degrees = t.Distinct().Count() == 3 && t.All(x => x % 4 == i % 4);
			// degrees holds when the three transmissions differ and share the first's remainder
			// mod 4, as 0, 4, 8 do.
			if ((degrees || Union6(i) == c || Union6(c) == l || Union6(i) == l || Union6(zi.Up[0]) == zi.Up[2])
				&& (gs.Contains(3) || gs.Contains(11)))
				fs.Add(new[] { "合欢", "союзы в уроках и передачах, при них 六合 или 天后" });
			if (Union6(lodge) == zi.Up[2] && Union6(day) == zi.Up[0])
				fs.Add(new[] { "和美", "крест союзов ствола и ветви" });
			if ((i == 4 || i == 10) && (zi.Under(i) == lodge || zi.Under(i) == day))
				fs.Add(new[] { "斩关", B(i) + " стоит над " + (zi.Under(i) == day ? "ветвью дня " : "жилищем ствола ")
					+ B(zi.Under(i)) + " и выходит в начальную" });
			// tai is the last branch of the decade, nine after its head branch.
			int tai = M12(zi.B0 + 9);
			if ((zi.H(zi.B0) == tai && i == tai) || zi.GenAt(zi.B0) == 9)
				fs.Add(new[] { "闭口", zi.GenAt(zi.B0) == 9 ? "глава декады " + B(zi.B0) + " несёт 玄武"
					: "последняя ветвь декады над первой и в начальной" });
			if (t.All(EarthB) && t.Contains(eye))
				fs.Add(new[] { "游子", "передачи — земляные ветви, среди них конь 丁 " + B(eye) });
			if (Middle(day) && Middle(zi.HourB) && Middle(zi.Up[2]) && i == zi.Up[2] && t.All(Middle))
				fs.Add(new[] { "三交", "день, час и передачи — середины сезонов" });
			int dph = zi.Ph(day), sph = zi.StemPh;
			if ((zi.Up[0] == day || zi.Up[2] == lodge) && ChinaAsk.Ke(dph, sph))
				fs.Add(new[] { "乱首", "ветвь дня встретилась со стволом и давит его" });
			if ((zi.Up[2] == lodge || zi.Up[0] == day) && ChinaAsk.Ke(sph, dph))
				fs.Add(new[] { "赘婿", "ствол встретился с ветвью дня и давит её" });
			int opp = M12(i + 6);
			if (opp == zi.YearB || opp == zi.MonthB || opp == day)
				fs.Add(new[] { "冲破", "начальная " + B(i) + " противостоит " + B(opp) });
			if (g0 == 3 && g2 == 11) fs.Add(new[] { "狡童", "начальная при 六合, последняя при 天后" });
			if (g0 == 11 && g2 == 3) fs.Add(new[] { "泆女", "начальная при 天后, последняя при 六合" });
			// nuHalf: lesson 1's upper overcomes the day branch and lesson 3's upper overcomes the
			// stem; with incomplete lessons it yields 芜淫 as well as 解离.
			bool nuHalf = ChinaAsk.Ke(zi.Ph(zi.Up[0]), dph) && ChinaAsk.Ke(zi.Ph(zi.Up[2]), sph);
			if (nuHalf && zi.Lessons < 4)
				fs.Add(new[] { "芜淫", "уроки неполны, ствол и ветвь бьют друг друга крест-накрест" });
			if (nuHalf)
				fs.Add(new[] { "解离", "ветвь над стволом давит ветвь дня, ветвь над ветвью давит ствол" });
			if (zi.IsEmpty(i)) fs.Add(new[] { "孤寡", "начальная " + B(i) + " пуста в декаде" });
			// xia counts lessons overcome from above, lian those from below; three gives 度厄, four
			// gives 无禄 or 绝嗣.
			int xia = zi.Rel.Count(x => x == 1), lian = zi.Rel.Count(x => x == -1);
			if (xia == 3 || lian == 3) fs.Add(new[] { "度厄", "в трёх уроках " + (xia == 3 ? "подавление сверху" : "разбой снизу") });
			if (xia == 4) fs.Add(new[] { "无禄", "все четыре урока — подавление сверху" });
			if (lian == 4) fs.Add(new[] { "绝嗣", "все четыре урока — разбой снизу" });
			if (GenGood[g0] != GenGood[g2]) fs.Add(new[] { "迍福", "начальная при " + Gen[g0] + ", последняя при " + Gen[g2] });
			if (Harm6(i) == lodge || Harm6(i) == day)
				fs.Add(new[] { "侵害", "начальная " + B(i) + " во вреде с " + B(Harm6(i)) });
			// Punishment is tested against lodge and day branch, or as a chain first → middle →
			// last when first and middle differ.
			if (Punish[i] == lodge || Punish[i] == day || (i != c && Punish[i] == c && Punish[c] == l))
				fs.Add(new[] { "刑伤", Punish[i] == lodge || Punish[i] == day
					? "начальная " + B(i) + " наказывает " + B(Punish[i])
					: "передачи составляют цепь наказаний" });
			// A non-null result is the form key itself, which also selects its reason text.
			string sky = HeavenAlarm(zi, m);
			if (sky != null) fs.Add(new[] { sky, sky == "天祸"
				? "день начала сезона, сегодняшнее над вчерашним"
				: "день равноденствия или солнцестояния, сегодняшнее над вчерашним" });
			// Heaven over the stem's birth branch must be 4, with the first transmission weak or
			// equal to the stem's tomb.
			if (zi.H(Birth[sph]) == 4 && (!zi.Strong(i) || i == Tomb[sph]))
				fs.Add(new[] { "天狱", "辰 над местом рождения ствола, начальная слаба или его могила" });
			if (zi.Up[0] == 4 || i == 4)
				fs.Add(new[] { "死奇", zi.Up[0] == 4 ? "辰 стоит над стволом дня" : "辰 выходит в начальную" });
			if ((day == 3 || day == 9) && (zi.HourB == 3 || zi.HourB == 9) && (i == 3 || i == 9))
				fs.Add(new[] { "龙战", "день, час и начальная на вратах 卯/酉" });
			if ((zi.NobleEarth == 3 || zi.NobleEarth == 9) && Near(lodge, zi.NobleEarth) && Near(day, zi.NobleEarth))
				fs.Add(new[] { "励德", "Благородный на вратах, ствол и ветвь рядом" });
			// chain holds every branch appearing in any lesson, upper or lower.
			var chain = new HashSet<int>(zi.Up.Concat(zi.LowB));
			if (t.All(x => zi.Up.Contains(x))
				&& new[] { zi.YearB, zi.MonthB, day, zi.HourB }.All(chain.Contains))
				fs.Add(new[] { "盘珠", "передачи и ветви года, месяца, дня, часа — все в уроках" });
			// SameSet needs three distinct transmissions that equal the given triple in any order.
			if (SameSet(t, 11, 3, 7)) fs.Add(new[] { "曲直", "передачи 亥 卯 未" });
			if (SameSet(t, 2, 6, 10)) fs.Add(new[] { "炎上", "передачи 寅 午 戌" });
			if (t.All(EarthB)) fs.Add(new[] { "稼穑", "все передачи — земляные ветви" });
			if (SameSet(t, 5, 9, 1)) fs.Add(new[] { "从革", "передачи 巳 酉 丑" });
			if (SameSet(t, 8, 0, 4)) fs.Add(new[] { "润下", "передачи 申 子 辰" });
			if (t.All(Corner)) fs.Add(new[] { "玄胎", "все передачи — угловые ветви" });
			// Consecutive forward or backward, such as 2, 3, 4 or 4, 3, 2; 间传 below is the same
			// with steps of two.
			if ((c == M12(i + 1) && l == M12(c + 1)) || (c == M12(i - 1) && l == M12(c - 1)))
				fs.Add(new[] { "连茹", c == M12(i + 1) ? "передачи подряд вперёд (进茹)" : "передачи подряд назад (退茹)" });
			if ((c == M12(i + 2) && l == M12(c + 2)) || (c == M12(i - 2) && l == M12(c - 2)))
				fs.Add(new[] { "间传", "передачи " + B(i) + " " + B(c) + " " + B(l) + " через шаг" });
			// Every lesson upper and every transmission shares the polarity of lesson 1's upper.
			if (zi.Up.Concat(t).All(x => x % 2 == zi.Up[0] % 2))
				fs.Add(new[] { "六纯", "все верхи уроков и передачи — " + (zi.Up[0] % 2 == 0 ? "ян" : "инь") });
			if (new[] { 51, 21, 15, 45, 27, 57, 24, 54, 48, 18 }.Contains(zi.DayIdx) && zi.Up[2] == 1)
				fs.Add(new[] { "九丑", "день " + China.GanZhi(zi.DayIdx) + ", 丑 над ветвью дня" });
			if (ChinaAsk.Ke(zi.Ph(zi.HourB), sph) && ChinaAsk.Ke(zi.Ph(i), sph))
				fs.Add(new[] { "天网", "час " + B(zi.HourB) + " и начальная " + B(i) + " давят ствол" });
			// Reads Kinds, so it sees the kinds Choose added.
			if (zi.Kinds.Contains("八专") && gs.Contains(3) && (gs.Contains(11) || gs.Contains(10)))
				fs.Add(new[] { "帷薄不修", "八专, в передачах 六合 и 天后 или 太阴" });
			return fs;
		}

		static bool Between(int v, int a, int b) => v >= a && v <= b;
		// Соседство по кругу ветвей.
		static bool Near(int a, int b) { int d = M12(a - b); return d <= 1 || d >= 11; }
		/// <summary>
		/// True when the general on that heaven branch is one of the given numbers; 时泰 passes 5 and
		/// 3.
		/// </summary>
		static bool IsGen(Board zi, int heaven, params int[] g) => g.Contains(zi.GenAt(heaven));
		static bool SameSet(int[] t, int a, int b, int c)
			=> t.Distinct().Count() == 3 && t.Contains(a) && t.Contains(b) && t.Contains(c);

		// Солнце в эти сутки переходит границу кратную 45°, а небо над жилищем ствола
		// или ветвью вчерашнего дня стоит над сегодняшним стволом или ветвью.
		static string HeavenAlarm(Board zi, Moment m)
		{
			// Local midnight is turned into a UT Julian date by subtracting the zone offset, and
			// the Sun's longitude is taken then and one day later.
			var d = m.Local.Date;
			double jd0 = Ephemeris.JD(d.Year, d.Month, d.Day, 0) - m.Zone / 24.0;
			double d0 = Ephemeris.Sun(jd0), d1 = Ephemeris.Sun(jd0 + 1);
			// Longitudes fall into 45° sectors, and a changed sector means a boundary was crossed
			// that day: 44.6° to 45.6° gives b = 45 and 天祸, 89.5° to 90.5° gives b = 90 and 天寇,
			// and a crossing past 360° gives b = 0.
			int q0 = (int)(d0 / 45.0), q1 = (int)(d1 / 45.0);
			if (q0 == q1) return null;
			int b = (q1 * 45) % 360;
			// Yesterday is the previous 60-cycle index; heaven over its lodge or over its branch
			// must land on today's lodge or day branch.
			int prev = China.Mod(zi.DayIdx - 1, 60);
			int rg = prev % 10, rz = prev % 12;
			var heavens = new[] { zi.H(Lodge[rg]), zi.H(rz) };
			if (!heavens.Contains(zi.Lodge) && !heavens.Contains(zi.DayB)) return null;
			return b % 90 == 45 ? "天祸" : "天寇";
		}

		static string Calc(Board zi, Moment m, double sun)
		{
			// Rewrites the reasoning as numbered steps 1 to 10 from the finished board; step 5
			// prints Choose's Why lines as they are.
			var sb = new System.Text.StringBuilder();
			sb.AppendLine(m.ToString());
			// Day number recomputed as Compute does it, one day later from 23:00.
			int jdn = (int)Math.Floor(Ephemeris.JD(m.Local.Year, m.Local.Month, m.Local.Day, 12))
				+ (m.Local.Hour >= 23 ? 1 : 0);
			sb.AppendLine("Шаг 1. Столп дня" + (m.Local.Hour >= 23 ? " (после 23:00 — уже следующие сутки)" : "")
				+ ": JDN " + jdn + "; (" + jdn + " + 49) mod 60 = " + zi.DayIdx + " → "
				+ China.GanZhi(zi.DayIdx) + ".");
			sb.AppendLine("  Час " + m.Local.ToString("HH:mm") + " → " + B(zi.HourB) + " (индекс " + zi.HourB
				+ "). " + (zi.DayTime ? "Доска дневная." : "Доска ночная."));
			sb.AppendLine("Шаг 2. Солнце " + Zodiac.Short(sun) + " → генерал месяца "
				+ B(zi.G) + " " + MonthGen[zi.G] + " (индекс " + zi.G + ").");
			sb.AppendLine("Шаг 3. Сдвиг s = (" + zi.G + " − " + zi.HourB + ") mod 12 = " + zi.S + ". Небо над землёй:");
			// Lists each earth branch with the heaven branch over it.
			sb.AppendLine("  " + string.Join(" ", Enumerable.Range(0, 12).Select(x => B(x) + "←" + B(zi.H(x))).ToArray()));
			sb.AppendLine("Шаг 4. Ствол " + ChinaAsk.St(zi.Stem) + " живёт в " + B(zi.Lodge) + ".");
			for (int z = 0; z < 4; z++)
			{
				// Lesson 1's lower is written as the stem, the others as their lower branch.
				string lt = z == 0 ? ChinaAsk.St(zi.Stem) : B(zi.LowB[z]);
				// Without overcoming, a producing relation in either direction is still noted.
				string win = zi.Rel[z] == 1 ? "подавление сверху"
					: zi.Rel[z] == -1 ? "разбой снизу"
					: (ChinaAsk.Gen(zi.Ph(zi.Up[z]), zi.LowPh[z]) || ChinaAsk.Gen(zi.LowPh[z], zi.Ph(zi.Up[z]))
						? "рождение, подавления нет" : "подавления нет");
				sb.AppendLine("  урок " + (z + 1) + ": " + B(zi.Up[z]) + "/" + lt + "  "
					+ China.Phases[zi.Ph(zi.Up[z])] + " над " + PhaseInstr(zi.LowPh[z]) + " — " + win);
			}
			if (zi.Lessons < 4) sb.AppendLine("  Разных уроков " + zi.Lessons + " — уроки неполные (不备).");
			sb.AppendLine("Шаг 5.");
			foreach (var l in zi.Why) sb.AppendLine("  " + l);
			sb.AppendLine("Шаг 6. " + (zi.DayTime ? "День" : "Ночь") + "; ствол " + ChinaAsk.St(zi.Stem)
				+ " → " + (zi.DayTime ? "дневной" : "ночной") + " Благородный " + B(zi.NobleH) + ".");
			sb.AppendLine("  " + B(zi.NobleH) + " стоит над земным " + B(zi.NobleEarth)
				+ " → " + (zi.Forward ? "из группы 亥…辰 → генералы по ходу." : "из группы 巳…戌 → генералы против хода."));
			// Same placement as the generals loop in Compute: general g on the branch g steps from
			// the Noble.
			sb.AppendLine("  " + string.Join(" ", Enumerable.Range(0, 12).Select(g => B(zi.Forward ? zi.NobleH + g : zi.NobleH - g) + Gen[g]).ToArray()));
			sb.AppendLine("Шаг 7. День " + China.GanZhi(zi.DayIdx) + " — индекс " + zi.DayIdx + ", глава декады "
				+ China.GanZhi(zi.Head) + " (" + zi.Head + "), ветвь главы " + B(zi.B0) + " (" + zi.B0 + "):");
			sb.AppendLine("  пусты " + B(zi.Empty[0]) + " и " + B(zi.Empty[1])
				+ ". Конь 丁 декады — " + B(M12(zi.B0 + 3)) + ".");
			sb.AppendLine("Шаг 8. Родство от " + ChinaAsk.St(zi.Stem) + " (" + China.Phases[zi.StemPh]
				+ " " + (zi.YangDay ? "ян" : "инь") + "):");
			foreach (int b in zi.T)
				sb.AppendLine("  " + B(b) + " " + China.Phases[zi.Ph(b)] + " " + (b % 2 == 0 ? "ян" : "инь")
					+ " → " + RelKey[zi.Kin(b)]
					+ (zi.IsEmpty(b) ? " (空)" : "")
					+ (b == Birth[zi.StemPh] ? "; 长生 ствола" : "")
					+ (b == Tomb[zi.StemPh] ? "; могила ствола" : ""));
			// Each lesson is shown with the general on its upper.
			sb.AppendLine("Шаг 9. Уроки с генералами: " + string.Join(", ", Enumerable.Range(0, 4)
				.Select(i => B(zi.Up[i]) + Gen[zi.GenAt(zi.Up[i])] + " / " + (i == 0 ? ChinaAsk.St(zi.Stem) : B(zi.LowB[i]))).ToArray()) + ".");
			sb.AppendLine("  Передачи: " + string.Join(" → ", zi.T.Select(x => B(x) + " " + Gen[zi.GenAt(x)]
				+ " " + RelKey[zi.Kin(x)].Split(' ')[0] + (zi.IsEmpty(x) ? " (空)" : "")).ToArray()) + ".");
			sb.AppendLine("Шаг 10. Месяц " + B(zi.MonthB) + ": " + string.Join(", ", Enumerable.Range(0, 5)
				.Select(e => China.Phases[e] + " — " + StrengthRu[ChinaAsk.State(e, zi.Season)].Split(' ')[0]).ToArray()) + ".");
			sb.AppendLine("  Ствол " + ChinaAsk.St(zi.Stem) + " — " + StrengthRu[ChinaAsk.State(zi.StemPh, zi.Season)]
				+ "; начальная " + B(zi.Init) + " — " + StrengthRu[ChinaAsk.State(zi.Ph(zi.Init), zi.Season)] + ".");
			sb.Append("  Жалованье " + ChinaAsk.St(zi.Stem) + " — " + B(Salary[zi.Stem]) + " (при нём "
				+ Gen[zi.GenAt(Salary[zi.Stem])] + "); добродетель — " + B(Virtue[zi.Stem])
				+ "; почтовый конь " + B(zi.DayB) + " — " + B(Horse(zi.DayB)) + "; год " + B(zi.YearB) + ".");
			return sb.ToString();
		}

		static string PhaseInstr(int p) => PhaseIns[p];

		// Строки таблицы: земная ветвь, небо над ней, генерал, родство, сила и знаки.
		static List<string[]> Rows(Board zi)
		{
			// One row per earth branch 0..11: the heaven over it, the general there, that heaven
			// branch's kinship and strength, and marks; lodge, day and hour marks test the earth
			// branch, all others the heaven branch.
			var rows = new List<string[]>();
			for (int b = 0; b < 12; b++)
			{
				int h = zi.H(b);
				var marks = new List<string>();
				if (b == zi.Lodge) marks.Add("жилище " + ChinaAsk.St(zi.Stem));
				if (b == zi.DayB) marks.Add("ветвь дня");
				if (b == zi.HourB) marks.Add("час");
				if (h == zi.G) marks.Add("генерал месяца");
				if (zi.IsEmpty(h)) marks.Add("空");
				int tri = Array.IndexOf(zi.T, h);
				if (tri >= 0) marks.Add(PlaceNom[tri] + " передача");
				if (h == Horse(zi.DayB)) marks.Add("почтовый конь");
				if (h == Salary[zi.Stem]) marks.Add("禄");
				int g = zi.GenAt(h);
				rows.Add(new[] { B(b) + " " + China.BranchRu[b], B(h), Gen[g] + " " + GenRu[g], RelKey[zi.Kin(h)],
					StrengthRu[ChinaAsk.State(zi.Ph(h), zi.Season)], string.Join(", ", marks.ToArray()) });
			}
			return rows;
		}

		// Круги земли, неба и генералов, под ними четыре урока и три передачи.
		static System.Windows.FrameworkElement Draw(Board zi)
		{
			// Draws on a 560×800 canvas: three rings centred at (280, 272) for earth, heaven and
			// generals, then the four lessons and three transmissions below them and two summary
			// lines at the foot.
			const double W = 560, H = 800;
			var c = Schemes.New(W, H);
			double cx = W / 2, cy = 272, r0 = 58, r1 = 118, r2 = 176, r3 = 250;
			Schemes.Title(c, cx, 2, "式盘 — земля, небо и двенадцать генералов");
			// Сектора подсвечиваются: жилище ствола, ветвь дня и час; генерал месяца и передачи; благие генералы.
			for (int b = 0; b < 12; b++)
			{
				// Branch b spans 30° centred on 90 + 30b degrees; on a y-down canvas 90° is
				// straight below the centre, so 0 sits at the bottom and 6 at the top.
				double a0 = 90 + 30 * b - 15, a1 = a0 + 30;
				int h = zi.H(b);
				var lodge = b == zi.Lodge || b == zi.DayB || b == zi.HourB;
				var bg = lodge ? Schemes.Azure : Schemes.Dim;
				// Earth sectors of lodge, day and hour get opacity 64, the rest 18.
				Ring(c, cx, cy, r0, r1, a0, a1, Color.FromArgb((byte)(lodge ? 64 : 18), bg.R, bg.G, bg.B));
				var sel = h == zi.G;
				int tri = Array.IndexOf(zi.T, h) >= 0 ? 1 : 0;
				var fi = sel ? Schemes.Gold : tri == 1 ? Schemes.Rose : Schemes.Dim;
				// Heaven sectors: gold for the month general, rose for a transmission, both at
				// opacity 68, the rest 18.
				Ring(c, cx, cy, r1, r2, a0, a1, Color.FromArgb((byte)(sel || tri == 1 ? 68 : 18), fi.R, fi.G, fi.B));
				int g = zi.GenAt(h);
				var gc = GenGood[g] ? Schemes.Gold : Schemes.Rose;
				Ring(c, cx, cy, r2, r3, a0, a1, Color.FromArgb(22, gc.R, gc.G, gc.B));
			}
			Schemes.Ring(c, cx, cy, r0, Schemes.Hair, 1.2);
			Schemes.Ring(c, cx, cy, r1, Schemes.Hair, 1.2);
			Schemes.Ring(c, cx, cy, r2, Schemes.Hair, 1.2);
			Schemes.Ring(c, cx, cy, r3, Schemes.Gold, 1.4);
			for (int b = 0; b < 12; b++)
			{
				double ang = (90 + 30 * b - 15) * Math.PI / 180;
				Schemes.Line(c, cx + r0 * Math.Cos(ang), cy + r0 * Math.Sin(ang),
					cx + r3 * Math.Cos(ang), cy + r3 * Math.Sin(ang), Schemes.Hair, 0.8);
			}
			for (int b = 0; b < 12; b++)
			{
				double mid = 90 + 30 * b;
				double ang = mid * Math.PI / 180;
				double cosA = Math.Cos(ang), sinA = Math.Sin(ang);
				int h = zi.H(b);
				int gg = zi.GenAt(h);
				var lodge = b == zi.Lodge || b == zi.DayB || b == zi.HourB;
				Schemes.T(c, cx + (r0 + r1) / 2 * cosA, cy + (r0 + r1) / 2 * sinA - 14, B(b), 20, lodge ? Schemes.Azure : Schemes.Ink, true, lodge);
				int tri = Array.IndexOf(zi.T, h);
				Schemes.T(c, cx + (r1 + r2) / 2 * cosA, cy + (r1 + r2) / 2 * sinA - 16, B(h), 24, h == zi.G ? Schemes.Gold : tri >= 0 ? Schemes.Rose : Schemes.Ink, true, true);
				if (zi.IsEmpty(h)) Schemes.T(c, cx + (r1 + r2) / 2 * cosA + 17, cy + (r1 + r2) / 2 * sinA - 2, "空", 11, Schemes.Rose, true, false);
				double rgen = (r2 + r3) / 2;
				Schemes.T(c, cx + rgen * cosA, cy + rgen * sinA - 19, Gen[gg], 17, GenGood[gg] ? Schemes.Gold : Schemes.Rose, true, gg == 0);
				Schemes.T(c, cx + rgen * cosA, cy + rgen * sinA + 2, Short(GenRu[gg]), 10, Schemes.Dim, true, false);
			}
			Schemes.Disk(c, cx, cy, r0 - 6, Schemes.Gold);
			Schemes.T(c, cx, cy - 26, China.GanZhi(zi.DayIdx), 20, Schemes.Gold, true, true);
			Schemes.T(c, cx, cy + 1, "час " + B(zi.HourB), 13, Schemes.Ink);
			Schemes.T(c, cx, cy + 18, "s = +" + zi.S, 12, Schemes.Dim);
			Schemes.T(c, cx, cy + r3 + 6, "внутри — земля (子 внизу, 午 вверху), средний круг — небо, снаружи — генералы", 11, Schemes.Dim);
			// Четыре урока: генерал, верх, черта, низ и подпись; уроки с подавлением — красные.
			double y0 = 584;
			Schemes.T(c, 150, y0 - 20, "四课 — четыре урока", 13, Schemes.Gold, true, true);
			for (int z = 0; z < 4; z++)
			{
				// Lessons run right to left, lesson 1 at x 255 and lesson 4 at 45.
				double x = 255 - z * 70;
				bool red = zi.Rel[z] != 0;
				Schemes.Box(c, x - 30, y0, 60, 150, red ? Schemes.Rose : Schemes.Azure, Schemes.Hair, false);
				int g = zi.GenAt(zi.Up[z]);
				Schemes.T(c, x, y0 + 6, Gen[g], 15, GenGood[g] ? Schemes.Gold : Schemes.Rose, true);
				Schemes.T(c, x, y0 + 28, B(zi.Up[z]), 28, Schemes.Gold, true, true);
				Schemes.Line(c, x - 20, y0 + 70, x + 20, y0 + 70, Schemes.Ink, 1.2);
				Schemes.T(c, x, y0 + 76, z == 0 ? ChinaAsk.St(zi.Stem) : B(zi.LowB[z]), 26, Schemes.Ink, true);
				Schemes.T(c, x, y0 + 116, zi.Rel[z] == 1 ? "克 сверху" : zi.Rel[z] == -1 ? "贼 снизу" : "урок " + (z + 1),
					11, red ? Schemes.Rose : Schemes.Dim, true);
			}
			Schemes.T(c, 425, y0 - 20, "三传 — три передачи", 13, Schemes.Gold, true, true);
			string[] tw = { "начальная", "средняя", "последняя" };
			int[] t = zi.T;
			for (int z = 0; z < 3; z++)
			{
				// Transmissions stack downward in 52-pixel rows, the first boxed in gold.
				double x = 318, yz = y0 + z * 52;
				int g = zi.GenAt(t[z]);
				Schemes.Box(c, x, yz, 214, 46, z == 0 ? Schemes.Gold : Schemes.Azure, Schemes.Hair, z == 0);
				Schemes.T(c, x + 26, yz + 5, B(t[z]), 26, zi.IsEmpty(t[z]) ? Schemes.Dim : Schemes.Gold, true, true);
				if (zi.IsEmpty(t[z])) Schemes.T(c, x + 48, yz + 4, "空", 11, Schemes.Rose);
				Schemes.T(c, x + 58, yz + 5, Gen[g] + " · " + RelKey[zi.Kin(t[z])].Split(' ')[0], 15, GenGood[g] ? Schemes.Gold : Schemes.Rose, false, false);
				Schemes.T(c, x + 58, yz + 25, tw[z] + " · " + RelKey[zi.Kin(t[z])].Split(' ')[1].ToLower(), 11, Schemes.Dim, false, false);
			}
			Schemes.T(c, cx, H - 50, zi.Kinds.Count > 0 ? "Вид: " + string.Join(" · ", zi.Kinds.ToArray()) : "", 15, Schemes.Gold, true, true);
			Schemes.T(c, cx, H - 26, "Благородный " + B(zi.NobleH) + " (" + (zi.DayTime ? "день" : "ночь") + "), "
				+ (zi.Forward ? "по ходу" : "против хода") + " · пусто " + B(zi.Empty[0]) + B(zi.Empty[1]), 12, Schemes.Dim);
			return c;
		}

		// Последнее слово имени генерала для подписи на кольце.
		static string Short(string s) { var p = s.Split(' '); return p[p.Length - 1]; }

		/// <summary>
		/// Fills an annular sector between radii r1 and r2 from a0 to a1 degrees: out along a0,
		/// clockwise on the outer arc, in along a1, back counter-clockwise on the inner arc. On a
		/// y-down canvas rising angles turn clockwise, so the sweeps follow the angle order.
		/// </summary>
		static void Ring(System.Windows.Controls.Canvas c, double cx, double cy,
			double r1, double r2, double a0, double a1, Color fill)
		{
			Func<double, double, Point> pt = (r, a) => new Point(
				cx + r * Math.Cos(a * Math.PI / 180), cy + r * Math.Sin(a * Math.PI / 180));
			var fig = new System.Windows.Media.PathFigure { StartPoint = pt(r1, a0), IsClosed = true };
			fig.Segments.Add(new System.Windows.Media.LineSegment(pt(r2, a0), false));
			fig.Segments.Add(new System.Windows.Media.ArcSegment(pt(r2, a1), new Size(r2, r2), 0, false,
				System.Windows.Media.SweepDirection.Clockwise, false));
			fig.Segments.Add(new System.Windows.Media.LineSegment(pt(r1, a1), false));
			fig.Segments.Add(new System.Windows.Media.ArcSegment(pt(r1, a0), new Size(r1, r1), 0, false,
				System.Windows.Media.SweepDirection.Counterclockwise, false));
			var geo = new System.Windows.Media.PathGeometry();
			geo.Figures.Add(fig);
			c.Children.Add(new System.Windows.Shapes.Path { Data = geo, Fill = new SolidColorBrush(fill) });
		}
	}
}
