/*
 * Loads an embedded CSV chart of accounts once, on first use, into a case-sensitive dictionary
 * keyed by code, and answers lookups against it. Every public member reads through the lazy
 * Entries field, so the first call to any of them runs Load. If the resource is missing, that
 * first call throws InvalidOperationException. Load splits each row with SplitCsvLine, which
 * understands quotes, and maps fixed column positions onto UasChart2026Entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RalveDor.AppClasses.Accounts.Chart
{
    /// <summary>
    /// One chart row, filled only by Load. Level is 0 when its column does not parse, and DMType is
    /// 1 only when its column is exactly "1".
    /// </summary>
    public sealed class UasChart2026Entry
    {
        public string Code { get; internal set; }
        public string ParentCode { get; internal set; }
        public int Level { get; internal set; }
        public string AccountType { get; internal set; }
        public int DMType { get; internal set; }
        public bool IsHeader { get; internal set; }
        public string Family { get; internal set; }
        public string UasFamily { get { return Family; } }
        public string Name { get; internal set; }
        public string ContraKind { get; internal set; } = string.Empty;
        public string StatementGroup { get; internal set; } = string.Empty;
        public string PdfPage { get; internal set; } = string.Empty;
        public string Description { get; internal set; } = string.Empty;
    }

    public static class UasChart2026Catalog
    {
        public const string ResourceName = "RalveDor.Resources.UasChart2026CI.csv";
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs Load at most once, even when threads race on
        /// first access. An exception thrown by Load is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<Dictionary<string, UasChart2026Entry>> Entries
            = new Lazy<Dictionary<string, UasChart2026Entry>>(Load);

        public static IReadOnlyDictionary<string, UasChart2026Entry> All { get { return Entries.Value; } }
        public static int Count { get { return Entries.Value.Count; } }

        /// <summary>
        /// Null or blank codes return false without a lookup. Other codes are trimmed but matched
        /// ordinally, so " 1110 " finds "1110" while a difference in letter case does not.
        /// </summary>
        public static bool TryGet(string code, out UasChart2026Entry entry)
        { entry = null; return !string.IsNullOrWhiteSpace(code) && Entries.Value.TryGetValue(code.Trim(), out entry); }

        public static bool Contains(string code)
        {
            UasChart2026Entry entry;
            return TryGet(code, out entry);
        }

        /// <summary>
        /// Starts at the trimmed code and climbs ParentCode links for at most 8 levels, returning
        /// the first non-blank Description. A code with an empty Description whose parent has text
        /// returns the parent's text. It returns empty when a code is absent, a parent code is
        /// empty, or the cap is reached; the cap also ends any cycle.
        /// </summary>
        public static string DescriptionOf(string code)
        {
            string current = (code ?? string.Empty).Trim();
            for (int depth = 0; depth < 8 && current.Length > 0; depth++)
            {
                UasChart2026Entry entry;
                if (!TryGet(current, out entry)) break;
                if (!string.IsNullOrWhiteSpace(entry.Description)) return entry.Description;
                current = entry.ParentCode ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// A string test that ignores the catalog. It is true when code is parentCode plus exactly
        /// two characters, '0' followed by a digit. With parent "1130", "113005" passes, "113015"
        /// fails and "11300" fails on length.
        /// </summary>
        public static bool IsAnalyticSuffix(string code, string parentCode)
        {
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(parentCode)) return false;
            string child = code.Trim();
            string parent = parentCode.Trim();
            return child.Length == parent.Length + 2
                && child.StartsWith(parent, StringComparison.Ordinal)
                && child[parent.Length] == '0'
                && char.IsDigit(child[parent.Length + 1]);
        }

        public static bool HasPrefix(string prefix)
        {
            if (string.IsNullOrWhiteSpace(prefix)) return false;
            foreach (string key in Entries.Value.Keys)
                if (key.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Skips the header line, blank lines, rows with fewer than eight fields and rows with an
        /// empty code. Columns 8 to 11 are optional, and a repeated code keeps the last row. Name
        /// is the only text field left untrimmed.
        /// </summary>
        private static Dictionary<string, UasChart2026Entry> Load()
        {
            var result = new Dictionary<string, UasChart2026Entry>(StringComparer.Ordinal);
            using (var stream = typeof(UasChart2026Catalog).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null) throw new InvalidOperationException("UAS chart resource is missing.");
                using (var reader = new StreamReader(stream, new UTF8Encoding(true), true))
                {
                    reader.ReadLine();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        var p = SplitCsvLine(line);
                        if (p.Count < 8) continue;
                        int level;
                        var entry = new UasChart2026Entry
                        {
                            Code = p[0].Trim(), ParentCode = p[1].Trim(),
                            Level = int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out level) ? level : 0,
                            AccountType = p[3].Trim(), DMType = p[4].Trim() == "1" ? 1 : 0,
                            IsHeader = p[5].Trim() == "1", Family = p[6].Trim(), Name = p[7],
                            ContraKind = p.Count > 8 ? p[8].Trim() : string.Empty,
                            StatementGroup = p.Count > 9 ? p[9].Trim() : string.Empty,
                            PdfPage = p.Count > 10 ? p[10].Trim() : string.Empty,
                            Description = p.Count > 11 ? p[11].Trim() : string.Empty
                        };
                        if (entry.Code.Length > 0) result[entry.Code] = entry;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Splits on commas that fall outside double quotes. Inside quotes, a doubled quote adds
        /// one literal quote and a single quote closes the section. For example, a,"b,""c""",d
        /// gives a, then b,"c", then d. A trailing comma adds a final empty field.
        /// </summary>
        private static List<string> SplitCsvLine(string line)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                        else inQuotes = false;
                    }
                    else current.Append(c);
                }
                else if (c == '"') inQuotes = true;
                else if (c == ',') { fields.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
            fields.Add(current.ToString());
            return fields;
        }
    }
}
