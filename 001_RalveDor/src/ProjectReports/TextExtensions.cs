/*
 * Filters a string sequence lazily, yielding in order only the values that are not null, empty or
 * whitespace.
 */
using System.Collections.Generic;

namespace ProjectReports
{
    internal static class TextExtensions
    {
        public static IEnumerable<string> WhereNotBlank(this IEnumerable<string> values)
        {
            foreach (string value in values)
            {
                if (string.IsNullOrWhiteSpace(value))
                    continue;
                yield return value;
            }
        }
    }
}
