using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Кэш страницы тарифов: тело ответа и время, когда его получили.
    /// </summary>
    public sealed class PlansSnapshot
    {
        public string Body;
        /// <summary>
        /// Milliseconds; the reference point is whatever the writer uses.
        /// </summary>
        public long FetchedAtMs;
    }
}
