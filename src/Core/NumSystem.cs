namespace Astrograph.Core
{
    /// <summary>
    /// База числителя: номер книги, имя, значок, поля ввода и расчёт разбора по профилю.
    /// </summary>
    public abstract class NumSystem
    {
        public abstract int BookNo { get; }
        public abstract string Name { get; }
        public abstract string Icon { get; }

        /// <summary>
        /// Book.Get is called again on every read; it is never cached here.
        /// </summary>
        public Book Book => Book.Get(BookNo);
        public abstract Field[] Fields { get; }

        /// <summary>
        /// Compute may throw NeedInput when the profile lacks required data.
        /// </summary>
        public abstract Reading Compute(Profile p);
    }
}
