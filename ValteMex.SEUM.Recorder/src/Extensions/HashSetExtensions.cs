/*
 * Adds every element of a sequence to a HashSet.
 */
namespace ValteMex.SEUM.Recorder.Extensions
{
    using System.Collections.Generic;

    public static class HashSetExtensions
    {
        public static void AddRange<T>(this HashSet<T> target, IEnumerable<T> source)
        {
            foreach (T element in source)
            {
                // Duplicates are skipped by HashSet.Add.
                target.Add(element);
            }
        }
    }
}
