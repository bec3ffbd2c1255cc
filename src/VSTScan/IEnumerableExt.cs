/*
 * Wraps a single value in a one-element sequence, which is produced lazily when enumerated.
 */
using System.Collections.Generic;

// See https://stackoverflow.com/a/1577823

namespace VSTScan
{
   internal static class IEnumerableExt
   {
       public static IEnumerable<T> Yield<T>(this T item)
       {
           yield return item;
       }
   }
}
