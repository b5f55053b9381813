/*
 * Adds two LINQ helpers: one wraps a single item in a lazy one-element sequence, and the other
 * appends one item to the end of a sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Performance.Collections
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> AsEnumerableSingleton<T>( this T item )
        {
            yield return item;
        }

        public static IEnumerable<T> Concat<T>( this IEnumerable<T> items, T item )
        {
            return Enumerable.Concat( items, item.AsEnumerableSingleton() );
        }
    }
}
