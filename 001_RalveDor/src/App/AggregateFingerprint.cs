/*
 * Reduces an item editor aggregate to a SHA-1 hex string by first writing its whole object graph
 * into one canonical text. Append walks the graph recursively: scalars become invariant-culture
 * text, collections become sorted bracketed lists, and other objects become their public readable
 * properties in ordinal name order. As a result, equal content gives equal text whatever the
 * collection order or machine culture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace App
{
    internal static class AggregateFingerprint
    {
        /// <summary>
        /// Properties with these four names are left out of the text entirely, so their values
        /// never affect the fingerprint.
        /// </summary>
        private static readonly HashSet<string> Skipped =
            new HashSet<string>(StringComparer.Ordinal)
            {
                Localization2.UiStrings.kv(), Localization2.UiStrings.kW(), Localization2.UiStrings.kw(), Localization2.UiStrings.kX()
            };

        public static string ComputeFingerprint(RalveDor.ItemEditorAggregate aggregate)
        {
            if (aggregate == null) return null;
            StringBuilder sb = new StringBuilder();
            Append(sb, aggregate, 0);
            using (SHA1 sha = SHA1.Create())
            {
                // BitConverter.ToString gives uppercase hex pairs, and every occurrence of the
                // kV() string is then removed from that text.
                return BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())))
                    .Replace(Localization2.UiStrings.kV(), string.Empty);
            }
        }

        private static void Append(StringBuilder sb, object value, int depth)
        {
            if (value == null) { sb.Append('~'); return; }
            // Null is written as '~'. The depth cap ends recursion on deep or cyclic graphs:
            // anything more than eight levels below the root is written as a single '^'.
            if (depth > 8) { sb.Append('^'); return; }

            Type type = value.GetType();

            if (value is decimal dec)
            {
                // Dividing by this value drops trailing zeros, so 2.50m and 2.5m both write 2.5
                // and a change of stored scale alone does not alter the fingerprint.
                sb.Append((dec / 1.0000000000000000000000000000m)
                    .ToString(CultureInfo.InvariantCulture));
                return;
            }

            if (type.IsPrimitive || type.IsEnum || value is string || value is DateTime)
            {
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }

            if (value is System.Collections.IEnumerable enumerable)
            {
                var children = new List<string>();
                foreach (object child in enumerable)
                {
                    var csb = new StringBuilder();
                    Append(csb, child, depth + 1);
                    children.Add(csb.ToString());
                }
                // Sorting the element texts makes collections order-insensitive, so [b,a] and
                // [a,b] hash alike. Duplicates are kept. Strings were handled above, so they are
                // never enumerated as characters here.
                children.Sort(StringComparer.Ordinal);
                sb.Append('[').Append(string.Join(Localization2.UiStrings.kc(), children)).Append(']');
                return;
            }

            sb.Append('{');
            foreach (var p in type.GetProperties(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .OrderBy(prop => prop.Name, StringComparer.Ordinal))
            {
                // Indexers and write-only properties are skipped because GetValue with no index
                // arguments cannot read them.
                if (!p.CanRead || p.GetIndexParameters().Length != 0 || Skipped.Contains(p.Name)) continue;
                sb.Append(p.Name).Append('=');
                Append(sb, p.GetValue(value, null), depth + 1);
                sb.Append(';');
            }
            sb.Append('}');
        }
    }
}
