using System;
using System.Collections.Generic;

namespace PrivaDex
{
    /// <summary>
    /// Small collection helpers used by the PrivaDex scripts.
    /// </summary>
    public static class SKLoc
    {
        /// <summary>
        /// Finds the first item that matches. Returns false (and default) when there is none.
        /// </summary>
        public static bool FirstOrNot<T>(this IEnumerable<T> source, Func<T, bool> predicate, out T found)
        {
            if (source != null)
            {
                foreach (var item in source)
                {
                    if (predicate(item))
                    {
                        found = item;
                        return true;
                    }
                }
            }
            found = default;
            return false;
        }

        /// <summary>
        /// Gets the first item. Returns false (and default) when the collection is empty.
        /// </summary>
        public static bool FirstOrNot<T>(this IEnumerable<T> source, out T found)
        {
            if (source != null)
            {
                foreach (var item in source)
                {
                    found = item;
                    return true;
                }
            }
            found = default;
            return false;
        }
    }
}
