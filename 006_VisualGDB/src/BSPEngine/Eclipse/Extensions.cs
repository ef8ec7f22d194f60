/*
 * Builds a HashSet from a sequence with an optional comparer; EclipseProject uses it to cache
 * library file names case-insensitively.
 */
#nullable enable
using System.Collections.Generic;

namespace BSPEngine.Eclipse
{
    static class Extensions
    {
        public static HashSet<_Ty> ToHashSet<_Ty>(this IEnumerable<_Ty> coll, IEqualityComparer<_Ty>? comparer = null)
        {
            var rv = comparer == null ? new HashSet<_Ty>() : new HashSet<_Ty>(comparer);
            // A null sequence yields an empty set instead of throwing.
            if (coll != null)
            {
                foreach (var e in coll)
                {
                    rv.Add(e);
                }
            }
            return rv;
        }
    }
}
