/*
 * Compares two byte arrays by content: the same reference matches at once, one null never matches,
 * and otherwise the lengths and then every byte must be equal.
 */
using System.Collections;

namespace Octodiff.Core
{
    internal static class StructuralComparisons
    {
        internal static class StructuralEqualityComparer
        {
            internal static bool Equals(byte[] arr1, byte[] arr2)
            {
                if (arr1 != null)
                {
                    if (arr2 == null) return false;
                    if (arr1 == arr2) return true;
                    if (arr1.Length != arr2.Length) return false;
                    for (int i = 0, l = arr1.Length; i < l; i++)
                    {
                        if (arr1[i] != arr2[i]) return false;
                    }
                    return true;
                }

                // Reached only when arr1 is null, so this is true just when both are null.
                return arr2 == null;
            }
        }
    }
}
