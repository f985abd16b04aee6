/*
 * Loads the embedded posting-role CSV once, on first access to All or TryGet, into an ordinal
 * dictionary keyed by the trimmed rule key. Rows are split with a plain comma split, so no field
 * can hold a quoted comma.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RalveDor.AppClasses.Accounts.Chart
{
    public sealed class UasPostingRole2026
    {
        public string RuleKey { get; internal set; }
        public string ModuleCode { get; internal set; }
        public int? AccountId { get; internal set; }
        public string AccountCode { get; internal set; }
        public string ExpectedAccountType { get; internal set; }
        public bool IsRequired { get; internal set; }
        public bool IsEnabled { get; internal set; }
    }

    public static class UasPostingRoles2026Catalog
    {
        public const string ResourceName = "RalveDor.Resources.UasPostingRoles2026.csv";
        private static readonly Lazy<Dictionary<string, UasPostingRole2026>> Roles
            = new Lazy<Dictionary<string, UasPostingRole2026>>(Load);

        public static IReadOnlyDictionary<string, UasPostingRole2026> All { get { return Roles.Value; } }
        /// <summary>
        /// Blank keys return false. Other keys are trimmed and matched case-sensitively.
        /// </summary>
        public static bool TryGet(string ruleKey, out UasPostingRole2026 role)
        { role = null; return !string.IsNullOrWhiteSpace(ruleKey) && Roles.Value.TryGetValue(ruleKey.Trim(), out role); }

        /// <summary>
        /// Skips the header line and any row with fewer than seven fields or a blank key; a
        /// duplicate key keeps the last row. AccountId is null when column 2 does not parse as an
        /// invariant integer, such as an empty cell. IsRequired and IsEnabled are true only for the
        /// exact text "1".
        /// </summary>
        private static Dictionary<string, UasPostingRole2026> Load()
        {
            var result = new Dictionary<string, UasPostingRole2026>(StringComparer.Ordinal);
            using (var stream = typeof(UasPostingRoles2026Catalog).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null) throw new InvalidOperationException("UAS posting role resource is missing.");
                using (var reader = new StreamReader(stream, new UTF8Encoding(true), true))
                {
                    reader.ReadLine();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var fields = line.Split(',');
                        if (fields.Length < 7 || string.IsNullOrWhiteSpace(fields[0])) continue;
                        int id; int? maybeId = int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : (int?)null;
                        result[fields[0].Trim()] = new UasPostingRole2026
                        {
                            RuleKey = fields[0].Trim(), ModuleCode = fields[1].Trim(), AccountId = maybeId,
                            AccountCode = fields[3].Trim(), ExpectedAccountType = fields[4].Trim(),
                            IsRequired = fields[5].Trim() == "1", IsEnabled = fields[6].Trim() == "1"
                        };
                    }
                }
            }
            return result;
        }
    }
}
