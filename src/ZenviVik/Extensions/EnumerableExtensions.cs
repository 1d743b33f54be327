/*
 * Splits a sequence lazily into arrays of at most size items, so 5 items with size 2 yield [a,b],
 * [c,d], [e].
 */
using System.Collections.Generic;

namespace ZenviVik.Extensions
{
    internal static class EnumerableExtensions
    {
        public static IEnumerable<T[]> Chunk<T>(this IEnumerable<T> source, int size)
        {
            var chunk = new List<T>(size);
            foreach (var item in source)
            {
                chunk.Add(item);
                if (chunk.Count < size) continue;
                yield return chunk.ToArray();
                chunk.Clear();
            }

            // Emits the short remainder; an exact multiple leaves nothing here.
            if (chunk.Count > 0)
                yield return chunk.ToArray();
        }
    }
}
