/*
 * Holds the outcome of a rebuild and formats it as text. RebuiltCount and Rejected are filled by
 * the rebuilder while it loops. BuildSummaryText gives a short message with counts and at most
 * five example heads. BuildDetailsText lists every rejected head with its unclassified lines. Both
 * share ReasonSummary and RejectedHead.Display, so each head is labelled the same way in both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RalveDor
{
    /// <summary>
    /// Result of a historical cash-flow rebuild: how many heads were re-projected and which ones
    /// still have unclassified cash-side lines.
    /// </summary>
    public sealed class CashFlowRebuildReport
    {
        public int RebuiltCount { get; set; }
        public List<RejectedHead> Rejected { get; } = new List<RejectedHead>();

        public bool HasRejected { get { return Rejected.Count > 0; } }

        public string BuildSummaryText()
        {
            var sb = new StringBuilder();
            sb.Append(ClsMessages.cfcRebuildRebuilt).Append(RebuiltCount.ToString(ClsMessages.cfcCountFormat, CultureInfo.InvariantCulture)).Append(ClsMessages.cfcRebuildDocsPeriod);

            // With no rejections the summary is just the count sentence, with no trailing info
            // line.
            if (!HasRejected)
                return sb.ToString();

            // Totals lines across all rejected heads, counting a null Lines list as zero.
            var unclassifiedLines = Rejected.Sum(h => h.Lines != null ? h.Lines.Count : 0);
            sb.Append(Environment.NewLine).Append(ClsMessages.cfcRebuildRejected).Append(Rejected.Count.ToString(ClsMessages.cfcCountFormat, CultureInfo.InvariantCulture)).Append(ClsMessages.cfcRebuildDocsUnclassified).Append(unclassifiedLines.ToString(ClsMessages.cfcCountFormat, CultureInfo.InvariantCulture)).Append(ClsMessages.cfcRebuildDocsColon);

            // Caps the listing at five heads. For example, with 8 rejected heads, 5 are listed and
            // the tail line reports 8 − 5 = 3 more.
            foreach (var head in Rejected.Take(5))
            {
                sb.Append(Environment.NewLine).Append(ClsMessages.bullet).Append(head.Display).Append(ClsMessages.dash).Append(ReasonSummary(head));
            }
            if (Rejected.Count > 5)
                sb.Append(Environment.NewLine).Append(ClsMessages.cfcRebuildMore).Append((Rejected.Count - 5).ToString(ClsMessages.cfcCountFormat, CultureInfo.InvariantCulture)).Append(ClsMessages.cfcRebuildMoreDocs);

            sb.Append(Environment.NewLine).Append(ClsMessages.cfcRebuildMoreInfo);
            return sb.ToString();
        }

        public string BuildDetailsText()
        {
            // Returns null rather than an empty string when nothing was rejected, so callers must
            // handle null.
            if (!HasRejected)
                return null;

            var sb = new StringBuilder();
            foreach (var head in Rejected)
            {
                // A newline goes only between heads, so the text neither starts nor ends with a
                // blank line.
                if (sb.Length > 0) sb.Append(Environment.NewLine);
                sb.Append(head.Display).Append(ClsMessages.dash).Append(ReasonSummary(head));
                // A null Lines list is treated as empty, so the head header is still printed.
                foreach (var line in head.Lines ?? new List<CashFlowUnclassifiedLine>())
                {
                    sb.Append(Environment.NewLine).Append(ClsMessages.cfcRebuildLinePrefix).Append(line.AccountDisplay)
                        .Append(ClsMessages.dash).Append(line.DirectionText).Append(' ')
                        .Append(CashFlowGateMessage.FormatAmount(line.Amount));
                    // The suggestion suffix is added only when a non-blank bucket name came back.
                    if (!string.IsNullOrWhiteSpace(line.SuggestedBucketName))
                        sb.Append(ClsMessages.cfcRebuildSuggest).Append(line.SuggestedBucketName);
                }
            }
            return sb.ToString();
        }

        private static string ReasonSummary(RejectedHead head)
        {
            // The partial-split text is chosen only when every line carries the balanced-mixed
            // reason. For example, with 3 lines where 2 are balanced-mixed, the result is the
            // no-rule text. The count check matters because All is true on an empty list.
            if (head.Lines != null && head.Lines.Count > 0
                && head.Lines.All(l => string.Equals(l.ReasonCode, CashFlowGateMessage.ReasonBalancedMixed, StringComparison.Ordinal)))
                return ClsMessages.cfcRebuildPartialSplit;
            return ClsMessages.cfcRebuildNoRule;
        }

        public sealed class RejectedHead
        {
            public int RegHeadID { get; set; }
            public int RegHeadType { get; set; }
            public string RegHeadCode { get; set; }
            public DateTime? CreatedDate { get; set; }
            public List<CashFlowUnclassifiedLine> Lines { get; set; } = new List<CashFlowUnclassifiedLine>();

            public string Display
            {
                get
                {
                    var type = CashFlowGateMessage.DocumentKindName(RegHeadType);
                    // Falls back to the numeric ID when the code is blank. The date suffix is left
                    // out when CreatedDate is null and is always formatted as yyyy/MM/dd in the
                    // invariant culture.
                    var code = string.IsNullOrWhiteSpace(RegHeadCode) ? RegHeadID.ToString(CultureInfo.InvariantCulture) : RegHeadCode.Trim();
                    var date = CreatedDate.HasValue ? ClsMessages.cfcRebuildDateSep + CreatedDate.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) : string.Empty;
                    return type + ClsMessages.hash + code + date;
                }
            }
        }
    }
}
