/*
 * Conditional LINQ filter: when the condition is false the predicate is never run and the source
 * itself comes back.
 */
namespace ZALRIRO.System.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// 条件为真时才筛选
        /// </summary>
        public static IEnumerable<T> WhereIF<T>(this IEnumerable<T> source, bool condition, Func<T, bool> predicate)
        {
            return condition ? source.Where(predicate) : source;
        }
    }
}
