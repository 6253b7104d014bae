using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace VelviRio
{
    /// <summary>
    /// The attribute makes the debugger step over these helpers rather than into them.
    /// </summary>
    [DebuggerStepThrough]
    public static class Extensions
    {
        #region Public Methods

        // Array and List
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (action == null) throw new ArgumentNullException("action");
            
            // The action runs eagerly on each item in enumeration order, so a lazy source is
            // enumerated exactly once here.
            foreach (T item in source) action(item);
        }

        public static bool IsIndexInRange<T>(this IEnumerable<T> source, int index)
        {
            // A null source yields false rather than throwing; Count() may enumerate the whole
            // sequence.
            return
                (source != null) &&
                (index >= 0) &&
                (index < source.Count());
        }

        public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            if (source == null) throw new ArgumentNullException("source");
            
            int result = 0;
       
            foreach (T item in source)
            {
                // The predicate is not null-checked, so a null predicate throws
                // NullReferenceException on the first item.
                if (predicate(item))
                {
                    return result;
                }

                result++;
           }

            // -1 covers both an empty source and no match.
            return -1;
        }

        // Array and List of integer
        public static int NewId(this IEnumerable<int> source)
        {
            // Ids start at 1 and may reach int.MaxValue.
            return NewId(source, 1, int.MaxValue);
        }

        public static int NewId(this IEnumerable<int> source, int min, int max)
        {
            if (source == null) throw new ArgumentNullException("source");

            // Without items
            if (!source.Any())
            {
                // An empty source returns min, regardless of max.
                return min;
            }

            // With items, maximum first available
            long result = source.Max() + 1L;

            // Counted in long, so a maximum of int.MaxValue goes on to the search below; e.g.
            // {3,7} with min 1 gives 8.
            if (result <= max)
            {
                // If every existing id is below min, the next id is min itself, e.g. {2} with min
                // 10 gives 10.
                return result < min ? min : (int)result;
            }

            // With items, maximum not available, find first missing within range
            for (long i = min; i <= max; i++)
            {
                // Gap search is O(n) per candidate, so a full range scan is quadratic.
                if (!source.Contains((int)i))
                {
                    return (int)i;
                }
            }

            // No id available
            throw new InvalidOperationException("Cannot create new Id.");
        }

        #endregion
    }
}
