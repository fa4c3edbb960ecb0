/*
 * Tests whether a value equals any of the given candidates using its type's default equality, e.g.
 * `3.IsOneOf(1, 3)` is true.
 */
using System.Collections.Generic;
using System.Linq;

namespace Warehouse.Hardware.Labels.Helpers
{
    internal static class EnumerableExtensions
    {
        public static bool IsOneOf<T>(this T value, params T[] values)
        {
            return values.Contains(value, EqualityComparer<T>.Default);
        }
    }
}
