/*
 * Describes each input a calculator asks for: its key, label, default, hint, kind and width, with
 * factories that fix the kind and width for each sort of input. The static instances are shared by
 * all systems, and Profile.Register stores values by Key, filling in Default only when nothing is
 * stored yet. Members are public and mutable, so changing a shared instance changes it everywhere.
 */
using System;

namespace Astrograph.Core
{
    /// <summary>
    /// Throw marks a field whose value can be produced by calling Roll with a Random.
    /// </summary>
    public enum FieldKind { Text, Choice, Date, Throw }

    /// <summary>Поле формы: что спрашивает система человека.</summary>
    public sealed class Field
    {
        /// <summary>
        /// Kind stays Text unless a factory or initializer sets it; a null def is kept, and
        /// Profile.Register then stores an empty string.
        /// </summary>
        public Field(string key, string label, string def = "", string hint = null)
        { Key = key; Label = label; Default = def; Hint = hint; }

        public string Key, Label, Hint;
        public string Default;
        public FieldKind Kind;
        public string[] Options;
        public Func<Random, string> Roll;
        public double Width = 260;
        public string RollCaption = "Бросить";

        /// <summary>
        /// Without def the first option becomes the default, so options must be non-empty: for Sex
        /// this gives «мужской».
        /// </summary>
        public static Field Choice(string key, string label, string[] options, string def = null, string hint = null)
        {
            return new Field(key, label, def ?? options[0], hint) { Kind = FieldKind.Choice, Options = options, Width = 180 };
        }

        /// <summary>
        /// The hint falls back to the pattern ДД.ММ.ГГГГ, which matches the dd.MM.yyyy form that
        /// Profile.Date accepts.
        /// </summary>
        public static Field DateF(string key, string label, string def, string hint = null)
        {
            return new Field(key, label, def, hint ?? "ДД.ММ.ГГГГ") { Kind = FieldKind.Date, Width = 150 };
        }

        public static Field Throw(string key, string label, string def, Func<Random, string> roll, string hint = null, string caption = "Бросить")
        {
            return new Field(key, label, def, hint) { Kind = FieldKind.Throw, Roll = roll, RollCaption = caption, Width = 200 };
        }

        // ---- часто встречающиеся поля ----------------------------------
        public static readonly Field Name   = new Field("name", "Имя", "Никола Тесла", "имя и фамилия кириллицей") { Width = 220 };
        public static readonly Field Mother = new Field("mother", "Имя матери", "Георгина", "как звали мать — для арабских счётов") { Width = 150 };
        public static readonly Field Date   = DateF("date", "Дата рождения", "10.07.1856");
        public static readonly Field Time   = new Field("time", "Время", "00:00", "ЧЧ:ММ по часам места рождения") { Width = 86 };
        public static readonly Field Place  = new Field("place", "Место", "Смиляны", "название — только для подписи") { Width = 150 };
        public static readonly Field Lat    = new Field("lat", "Широта", "44°34′ с.", "например 55°45′ с. или 55.75") { Width = 118 };
        public static readonly Field Lon    = new Field("lon", "Долгота", "15°19′ в.", "например 37°37′ в. или 37.62; западная — «з.» или минус") { Width = 118 };
        public static readonly Field Zone   = new Field("zone", "Пояс", "LMT", "LMT — местное среднее время по долготе; иначе +3, UTC−5, +5:30") { Width = 86 };
        public static readonly Field Sex    = Choice("sex", "Пол", new[] { "мужской", "женский" });
        /// <summary>
        /// An empty default is meaningful here: Profile.TargetDate falls back to today when this
        /// key is blank.
        /// </summary>
        public static readonly Field Target = DateF("target", "На какую дату", "", "пусто — сегодня");
        public static readonly Field TargetTime = new Field("ttime", "Время", "", "пусто — сейчас (для сегодняшней даты) или полдень") { Width = 86 };
        public static readonly Field Question = new Field("question", "Вопрос", "Будет ли достроена башня?", "о чём спрашиваете") { Width = 300 };

        public static readonly Field Name2   = new Field("name2", "Второй: имя", "Томас Эдисон") { Width = 200 };
        public static readonly Field Mother2 = new Field("mother2", "Мать второго", "Нэнси") { Width = 130 };
        public static readonly Field Date2   = DateF("date2", "Второй: дата", "11.02.1847");

        /// <summary>
        /// Builds a new array on every access, so callers may reorder it without affecting others,
        /// though the Field objects inside are the shared instances.
        /// </summary>
        public static Field[] Birth => new[] { Date, Time, Place, Lat, Lon, Zone };
    }

    /// <summary>Чего система не знает — не хватает ввода. Сообщение выводится человеку как есть.</summary>
    public sealed class NeedInput : Exception
    {
        public NeedInput(string message) : base(message) { }
    }
}
