/*
 * Adds a TryGetValue for HashSet that finds the stored element equal to a probe value under the
 * set's own comparer. It scans every item one by one; when nothing matches it returns false and
 * the type's default value.
 */
using System;
using System.Collections.Generic;

using Warehouse.Hardware.Labels.Interfaces;

namespace Warehouse.Hardware.Labels.Extensions
{
    internal static class HashSetExtensions
    {
        public static bool TryGetValue<T>(this HashSet<T> set, T equalValue, out T actualValue)
        {
            foreach (var item in set)
            {
                if (set.Comparer.Equals(item, equalValue))
                {
                    actualValue = item;
                    return true;
                }
            }

            actualValue = default(T);
            return false;
        }
    }
}
