using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RalveDor
{
    public static class CashFlowGateMessage
    {
        /// <summary>
        /// The limit counts string characters (UTF-16 code units), not bytes.
        /// </summary>
        public const int MaxMessageLength = 700;

        /// <summary>Reason codes the classifier writes on pending lines; their text was not shipped.</summary>
        public const string ReasonBalancedMixed = CashFlowAutoCodes.ReasonBalancedMixed;
        public const string ReasonMixedUnbalanced = nameof(ReasonMixedUnbalanced);
        public const string NoteMixedUnbalanced = nameof(NoteMixedUnbalanced);

        public static string Build(string documentLabel, IReadOnlyList<CashFlowUnclassifiedLine> lines)
        {
            string header = Localization2.UiStrings.Ek() + (string.IsNullOrWhiteSpace(documentLabel) ? string.Empty : Environment.NewLine + Localization2.UiStrings.EL() + documentLabel + Localization2.UiStrings.El());
            // Null is treated as an empty list, so the count is 0 and no omitted-lines note is
            // added.
            IReadOnlyList<CashFlowUnclassifiedLine> rows = lines ?? new List<CashFlowUnclassifiedLine>();
            List<string> preview = rows.Take(3).Select(FormatLine).ToList();
            return Assemble(header, preview, rows.Count, Localization2.UiStrings.EM());
        }

        public static string BuildMixed(string documentLabel, IReadOnlyList<CashFlowUnclassifiedLine> lines, decimal cashReceipts, decimal nonCashCredits, decimal cashPayments, decimal nonCashDebits, bool offerDraftExit)
        {
            string header = Localization2.UiStrings.Em() + (string.IsNullOrWhiteSpace(documentLabel) ? string.Empty : Environment.NewLine + Localization2.UiStrings.EL() + documentLabel + Localization2.UiStrings.El()) + Environment.NewLine + Localization2.UiStrings.EN() + FormatAmount(cashReceipts) + Localization2.UiStrings.En() + FormatAmount(nonCashCredits) + Localization2.UiStrings.EO() + FormatAmount(cashPayments) + Localization2.UiStrings.Eo() + FormatAmount(nonCashDebits) + Localization2.UiStrings.El();
            string footer = offerDraftExit
                ? Localization2.UiStrings.Ep()
                : Localization2.UiStrings.EP();
            IReadOnlyList<CashFlowUnclassifiedLine> rows = lines ?? new List<CashFlowUnclassifiedLine>();
            // Previews only 2 lines, shorter than in Build, because this header also carries four
            // amounts.
            List<string> preview = rows.Take(2).Select(f => Localization2.UiStrings.EQ() + f.AccountDisplay + Localization2.UiStrings.FieldSeparator() + FormatAmount(f.Amount) + Localization2.UiStrings.El()).ToList();
            return Assemble(header, preview, rows.Count, footer);
        }

        private static string FormatLine(CashFlowUnclassifiedLine line)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Localization2.UiStrings.EQ()).Append(line.AccountDisplay).Append(Localization2.UiStrings.Eq()).Append(line.DirectionText).Append(' ').Append(FormatAmount(line.Amount));
            if (!string.IsNullOrWhiteSpace(line.SuggestedBucketName))
            {
                sb.Append(Localization2.UiStrings.ER()).Append(line.SuggestedBucketName);
                string section = CashFlowBucketCatalog.SectionName(line.SuggestedSection);
                // The section is appended only when a name exists for it.
                if (section.Length > 0)
                    sb.Append(Localization2.UiStrings.Er()).Append(section).Append(')');
            }
            sb.Append('.');
            return sb.ToString();
        }

        /// <summary>
        /// Drops preview lines from the end until the message fits MaxMessageLength. Each dropped
        /// line raises the "omitted" count, so the total stays accurate. If nothing fits even with
        /// no preview, only the header and footer are returned.
        /// </summary>
        private static string Assemble(string header, List<string> preview, int count, string footer)
        {
            List<string> working = new List<string>(preview ?? new List<string>());
            while (true)
            {
                StringBuilder sb = new StringBuilder(header);
                foreach (string line in working)
                    sb.Append(Environment.NewLine).Append(line);

                // Counts the lines that are not previewed. For example, 5 lines with 3 shown gives
                // 2; after one more line is dropped it gives 3.
                int omitted = count - working.Count;
                if (omitted > 0)
                    sb.Append(Environment.NewLine).Append(Localization2.UiStrings.ES()).Append(omitted).Append(Localization2.UiStrings.Es());

                sb.Append(Environment.NewLine).Append(footer);
                string message = sb.ToString();
                // The loop ends here at the latest once no preview lines are left, so it always
                // terminates.
                if (message.Length <= MaxMessageLength || working.Count == 0)
                    return message.Length <= MaxMessageLength
                        ? message
                        : header + Environment.NewLine + footer;

                working.RemoveAt(working.Count - 1);
            }
        }

        public static string FormatAmount(decimal amount)
        {
            // Uses the invariant culture so amounts format the same way whatever the user's
            // locale.
            return amount.ToString(Localization2.UiStrings.ET(), System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string DescribeDocument(int regHeadType, int regHeadId, long sourceDocId)
        {
            return DescribeDocument(regHeadType, regHeadId, sourceDocId, null);
        }

        public static string DescribeDocument(int regHeadType, int regHeadId, long sourceDocId, string regHeadCode)
        {
            string kind = DocumentKindName(regHeadType);
            string code = (regHeadCode ?? string.Empty).Trim();
            if (code.Length > 0)
            {
                // Manual journal kinds (2, 3, 6) and type 1 show the code after the Eu()
                // separator. All other types wrap it in Et()/EU().
                if (!IsManualJournalKind(regHeadType) && regHeadType != 1)
                    return kind + Localization2.UiStrings.Et() + code + Localization2.UiStrings.EU();
                return kind + Localization2.UiStrings.Eu() + code;
            }

            // Without a code, the source document id is used when positive, otherwise regHeadId.
            string docRef = sourceDocId > 0 ? sourceDocId.ToString() : regHeadId.ToString();
            return kind + Localization2.UiStrings.Eu() + docRef;
        }

        public static bool IsManualJournalKind(int regHeadType)
        {
            return regHeadType == 2 || regHeadType == 3 || regHeadType == 6;
        }

        public static bool OfferDraftExit(int regHeadType)
        {
            // Draft saving is offered only for manual journal kinds, and only when the current
            // user is allowed to save drafts.
            return IsManualJournalKind(regHeadType)
                && ManualJournalDraftPolicy.CurrentUserCanSaveDraft();
        }

        public static string DocumentKindName(int regHeadType)
        {
            switch (regHeadType)
            {
                case 1:
                    return Localization2.UiStrings.EV();
                case 2:
                    return Localization2.UiStrings.Ev();
                case 3:
                    return Localization2.UiStrings.EW();
                case 4:
                    return Localization2.UiStrings.Ew();
                case 5:
                    return Localization2.UiStrings.EX();
                case 6:
                    return Localization2.UiStrings.Ex();
                case 7:
                    return Localization2.UiStrings.EY();
                case 8:
                    return Localization2.UiStrings.SimplifiedInvoiceTitle();
                case 9:
                    return Localization2.UiStrings.EZ();
                case 10:
                    return Localization2.UiStrings.TaxInvoiceTitle();
                case 11:
                    return Localization2.UiStrings.eA();
                case 20:
                    return Localization2.UiStrings.ea();
                case 70:
                    return Localization2.UiStrings.eB();
                default:
                    // Any unlisted type gets the generic label.
                    return Localization2.UiStrings.eb();
            }
        }
    }
}
