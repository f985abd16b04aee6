/*
 * Converts a report's filter values to and from a line-based text form so they can be saved and
 * restored. FromQuery copies a query into a state, Serialize writes each non-null value as an
 * escaped name=value line, and Parse reads such text back into a new state, ignoring unknown or
 * unparsable lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// The filter values a report bar saves and replays: one line per value, "name=value", with
    /// toggles under "t:" and choices under "c:". Dates are written as yyyy-MM-dd.
    /// </summary>
    public sealed class ReportFilterState
    {
        /// <summary>
        /// Invariant culture keeps numbers and dates in one written form whatever the user's
        /// locale, so Parse reads back what Serialize wrote.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private const string DateFormat = "yyyy-MM-dd";

        public int FiscalYearId { get; set; }
        public string PeriodKey { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public ReportComparisonMode ComparisonMode { get; set; }
        public int? ComparisonFiscalYearId { get; set; }
        public int CostCenterId { get; set; }
        /// <summary>
        /// Defaults to true, and Parse starts from a new state, so text without a children line
        /// restores true; a children line with any value other than 1 gives false.
        /// </summary>
        public bool IncludeChildCenters { get; set; } = true;
        public int AccountId { get; set; }
        /// <summary>
        /// Keys compare without regard to case, so Show and show name the same entry and the later
        /// assignment wins.
        /// </summary>
        public Dictionary<string, string> Toggles { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Choices { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Letters, digits, '_' and '-' are kept; anything else becomes '_'. Ends with a dot.</summary>
        public static string SanitizeKeyPart(string part)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in part ?? string.Empty)
            {
                // char.IsLetterOrDigit accepts letters of any script, so Arabic text is kept while
                // spaces, dots and '=' become '_'.
                sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
            }
            // The trailing dot lets StoreKey join parts directly: "Sales Report" gives
            // "Sales_Report." and null gives ".".
            return sb.Append('.').ToString();
        }

        public static string StoreKey(string reportKey)
        {
            // For a key "Sales Report" the result is "report.Sales_Report.filters".
            return "report." + SanitizeKeyPart(reportKey) + "filters";
        }

        public static ReportFilterState FromQuery(ReportQuery query, string periodKey)
        {
            ReportFilterState state = new ReportFilterState { PeriodKey = periodKey };
            // A null query yields a state holding only the period key and the defaults.
            if (query == null)
            {
                return state;
            }
            state.FiscalYearId = query.FiscalYearId;
            state.DateFrom = query.DateFrom;
            state.DateTo = query.DateTo;
            state.ComparisonMode = query.ComparisonMode;
            state.ComparisonFiscalYearId = query.ComparisonFiscalYearId;
            state.CostCenterId = query.CostCenterId;
            state.IncludeChildCenters = query.IncludeChildCenters;
            state.AccountId = query.AccountId;
            // Toggles are stored as text: true becomes "1" and false "0".
            foreach (KeyValuePair<string, bool> item in query.Toggles) state.Toggles[item.Key] = item.Value ? "1" : "0";
            foreach (KeyValuePair<string, string> item in query.Choices) state.Choices[item.Key] = item.Value;
            return state;
        }

        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            // fy, cmp, cc, children and account are always written; period, from, to, cmpFy,
            // toggles and choices only when not null, because Line skips null values.
            Line(sb, "fy", FiscalYearId.ToString(Inv));
            Line(sb, "period", PeriodKey);
            // Only the date part is written, so a time of day is lost on the round trip.
            Line(sb, "from", DateFrom.HasValue ? DateFrom.Value.ToString(DateFormat, Inv) : null);
            Line(sb, "to", DateTo.HasValue ? DateTo.Value.ToString(DateFormat, Inv) : null);
            Line(sb, "cmp", ((int)ComparisonMode).ToString(Inv));
            Line(sb, "cmpFy", ComparisonFiscalYearId.HasValue ? ComparisonFiscalYearId.Value.ToString(Inv) : null);
            Line(sb, "cc", CostCenterId.ToString(Inv));
            Line(sb, "children", IncludeChildCenters ? "1" : "0");
            Line(sb, "account", AccountId.ToString(Inv));
            foreach (KeyValuePair<string, string> item in Toggles) Line(sb, "t:" + item.Key, item.Value);
            foreach (KeyValuePair<string, string> item in Choices) Line(sb, "c:" + item.Key, item.Value);
            return sb.ToString();
        }

        /// <summary>Null for an empty or blank text.</summary>
        public static ReportFilterState Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            ReportFilterState state = new ReportFilterState();
            // Splitting on '\n' alone leaves a '\r' on CRLF lines; it is trimmed from the value
            // below.
            foreach (string line in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = line.IndexOf('=');
                // Lines without '=' or starting with it are skipped; the first '=' is the
                // separator, because Line escapes any '=' inside names and values.
                if (eq <= 0) continue;
                string name = Uri.UnescapeDataString(line.Substring(0, eq));
                string value = Uri.UnescapeDataString(line.Substring(eq + 1).TrimEnd('\r'));
                int number;
                DateTime date;
                // Names are unescaped before these tests, so a written "t%3AShow" is read as
                // toggle Show. A repeated name overwrites the earlier value, and unknown names,
                // unparsable numbers or dates, and cmp numbers outside ReportComparisonMode leave
                // the field at its default.
                if (name.StartsWith("t:", StringComparison.Ordinal)) state.Toggles[name.Substring(2)] = value;
                else if (name.StartsWith("c:", StringComparison.Ordinal)) state.Choices[name.Substring(2)] = value;
                else if (name == "fy" && int.TryParse(value, NumberStyles.Integer, Inv, out number)) state.FiscalYearId = number;
                else if (name == "period") state.PeriodKey = value;
                else if (name == "from" && DateTime.TryParseExact(value, DateFormat, Inv, DateTimeStyles.None, out date)) state.DateFrom = date;
                else if (name == "to" && DateTime.TryParseExact(value, DateFormat, Inv, DateTimeStyles.None, out date)) state.DateTo = date;
                else if (name == "cmp" && int.TryParse(value, NumberStyles.Integer, Inv, out number) && Enum.IsDefined(typeof(ReportComparisonMode), number)) state.ComparisonMode = (ReportComparisonMode)number;
                else if (name == "cmpFy" && int.TryParse(value, NumberStyles.Integer, Inv, out number)) state.ComparisonFiscalYearId = number;
                else if (name == "cc" && int.TryParse(value, NumberStyles.Integer, Inv, out number)) state.CostCenterId = number;
                else if (name == "children") state.IncludeChildCenters = value == "1";
                else if (name == "account" && int.TryParse(value, NumberStyles.Integer, Inv, out number)) state.AccountId = number;
            }
            return state;
        }

        private static void Line(StringBuilder sb, string name, string value)
        {
            if (value == null) return;
            // Escaping keeps '=', '\n' and '\r' inside a name or value from breaking the line
            // format.
            sb.Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value)).Append('\n');
        }
    }
}
