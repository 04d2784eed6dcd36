/*
 * Adds an overlap test between two sequences under a caller's equality comparer.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dazzle.BaseClassLibrary.Collections.Generic
{
    public static class EnumerableExtensions
    {
        /// <summary>source holds at least one of values.</summary>
        public static bool ContainsAny<T>(this IEnumerable<T> source, IEnumerable<T> values, IEqualityComparer<T> comparer)
        {
            // Stops at the first match, and empty values give false; source is scanned again for
            // each value.
            return values.Any(v => source.Contains(v, comparer));
        }
    }
}
