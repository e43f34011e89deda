// A small working stand-in for the host's integration API: sums of unsigned sizes.
using System;
using System.Collections.Generic;

namespace DrivePool.Integration.Extensions
{
    public static class EnumerableExtensions
    {
        public static ulong Sum<T>(this IEnumerable<T> source, Func<T, ulong> selector)
        {
            ulong sum = 0;
            foreach (var item in source)
                sum += selector(item);
            return sum;
        }
    }
}
