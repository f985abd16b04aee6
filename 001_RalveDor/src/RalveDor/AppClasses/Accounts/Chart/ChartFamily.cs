/*
 * Holds a titled group of account-code prefixes, one list per chart standard, and answers
 * questions against the list for the standard that ChartStandardResolver currently reports.
 * Prefixes, First, Matches and Join all go through that resolver on each access, so their results
 * follow the active standard without rebuilding the family. Each optional flag marks the family as
 * not required under that standard, and Slot is assigned after construction.
 */
using System;

namespace RalveDor.AppClasses.Accounts.Chart
{
    public sealed class ChartFamily
    {
        private readonly string[] _legacy;
        private readonly string[] _uas2026;

        /// <summary>
        /// Null arguments become an empty title or empty arrays, so the prefix lists are never
        /// null.
        /// </summary>
        internal ChartFamily(string title, string[] legacy, string[] uas2026,
            bool optionalLegacy = false, bool optionalUas2026 = false)
        {
            Title = title ?? string.Empty;
            _legacy = legacy ?? Array.Empty<string>();
            _uas2026 = uas2026 ?? Array.Empty<string>();
            OptionalLegacy = optionalLegacy;
            OptionalUas2026 = optionalUas2026;
        }

        /// <summary>
        /// The same array serves both standards, so Legacy and Uas2026 share one instance.
        /// </summary>
        internal static ChartFamily CreateRequired(string title, params string[] prefixes)
            => new ChartFamily(title, prefixes, prefixes);

        internal static ChartFamily CreateOptional(string title, params string[] prefixes)
            => new ChartFamily(title, prefixes, prefixes, optionalLegacy: true, optionalUas2026: true);

        public string Title { get; }
        public string Slot { get; internal set; }
        public bool OptionalLegacy { get; }
        public bool OptionalUas2026 { get; }

        public string[] Legacy => _legacy;
        public string[] Uas2026 => _uas2026;
        /// <summary>
        /// This is re-resolved on every read and can change when the setting or the process
        /// override changes.
        /// </summary>
        public string[] Prefixes => For(ChartStandardResolver.Current);

        public string[] For(ChartStandard standard)
            => standard == ChartStandard.Uas2026 ? _uas2026 : _legacy;

        public string First
            => Prefixes.Length == 0 ? string.Empty : Prefixes[0];

        public bool Matches(string accountCode)
        {
            return MatchesAny(accountCode, Prefixes);
        }

        public string Join(string separator)
        {
            return string.Join(separator ?? string.Empty, Prefixes);
        }

        /// <summary>
        /// Returns true at the first non-blank prefix that starts the code, compared ordinally and
        /// case-sensitively. Blank prefixes are skipped because every string starts with an empty
        /// one. For example, "4012" against { "", "40" } skips "" and matches "40".
        /// </summary>
        public static bool MatchesAny(string accountCode, string[] prefixes)
        {
            if (string.IsNullOrWhiteSpace(accountCode) || prefixes == null)
                return false;

            for (int i = 0; i < prefixes.Length; i++)
            {
                var prefix = prefixes[i];
                if (!string.IsNullOrWhiteSpace(prefix) &&
                    accountCode.StartsWith(prefix, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }
    }
}
