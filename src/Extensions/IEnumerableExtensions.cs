/*
 * Adds every item of one sequence to any collection, in enumeration order, after rejecting null
 * arguments.
 */
using System;
using System.Collections.Generic;

namespace LanraTec.Common.Extensions
{
    public static class IEnumerableExtensions
    {
        public static void AddRange<TItem>(this ICollection<TItem> destination, IEnumerable<TItem> source)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // Each item goes through destination.Add, so duplicates follow that collection's
            // rules, and items added before a failure stay in it.
            foreach (var item in source)
                destination.Add(item);
        }
    }
}
