/*
 * Classifies each line of a posted ledger head (a "reg head" and its lines) for the cash-flow
 * statement and stores the result as one metadata row per line. RebuildForRegHead drives the flow.
 * It loads the active rules, derives cash-account prefixes from them, reads the head's lines and
 * builds a CashFlowHeadContext with cash totals and direction flags. It classifies every line,
 * then either blocks on lines that are still unclassified or returns them, and finally upserts the
 * metadata. Rule matching comes before a fallback that reads account codes and note text. The
 * metadata rows and the gate depend on the flags that BuildHeadContext computes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    /// <summary>
    /// Holds one rule repository per instance, and every database step can join a caller's
    /// MySqlTransaction.
    /// </summary>
    public sealed class CashFlowClassifierService : ClsStatic
    {
        /// <summary>
        /// Supplies schema creation and the active rule list for each rebuild.
        /// </summary>
        private readonly CashFlowRuleRepository _ruleRepo = new CashFlowRuleRepository();
        /// <summary>
        /// Column order must match the order of the parameter array built per row in UpsertMeta,
        /// because the multi-row insert pairs them by position.
        /// </summary>
        private static readonly string[] MetaColumns =
        {
            "RegID", "CashFlowSection", "CashFlowBucket", "IsNonCash", "ExcludeFromCashFlow",
            "SourceModule", "SourceDocType", "SourceDocID", "AutoRuleCode", "Notes"
        };

        /// <summary>
        /// Appended to each generated multi-row INSERT, so a row whose unique key already exists
        /// has every metadata column except RegID overwritten instead of failing as a duplicate.
        /// </summary>
        private const string MetaUpsertTail =
            "\r\nON DUPLICATE KEY UPDATE\r\n" +
            "    CashFlowSection = VALUES(CashFlowSection),\r\n" +
            "    CashFlowBucket = VALUES(CashFlowBucket),\r\n" +
            "    IsNonCash = VALUES(IsNonCash),\r\n" +
            "    ExcludeFromCashFlow = VALUES(ExcludeFromCashFlow),\r\n" +
            "    SourceModule = VALUES(SourceModule),\r\n" +
            "    SourceDocType = VALUES(SourceDocType),\r\n" +
            "    SourceDocID = VALUES(SourceDocID),\r\n" +
            "    AutoRuleCode = VALUES(AutoRuleCode),\r\n" +
            "    Notes = VALUES(Notes);";

        /// <summary>
        /// Treats a head as an FX head if any of three signals holds: the explicit flag, one of
        /// three source document types (trimmed, case-insensitive), or one of four rate types
        /// (trimmed, upper-cased). Null strings count as empty and match nothing.
        /// </summary>
        public static bool IsFxHead(bool isFxRevaluationFlag, string sourceDocType, string rateType)
        {
            if (isFxRevaluationFlag)
                return true;
            // Source document types are compared ignoring case, but rate types are upper-cased and
            // compared exactly, so the rate constants must be upper-case to match.
            var doc = (sourceDocType ?? string.Empty).Trim();
            if (string.Equals(doc, Consts.SourceFxRevaluation, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(doc, Consts.SourceSpotFx, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(doc, Consts.SourceForwardFx, StringComparison.OrdinalIgnoreCase))
                return true;
            var rt = (rateType ?? string.Empty).Trim().ToUpperInvariant();
            return rt == Consts.RateFxRevaluation || rt == Consts.RateFxMiddle || rt == Consts.RateFxSpot ||
                   rt == Consts.RateFxForward;
        }

        /// <summary>
        /// Lets callers create the rule and metadata schema ahead of time, for example inside their
        /// own transaction before posting.
        /// </summary>
        public void EnsureReady(MySqlTransaction transaction = null) => _ruleRepo.EnsureSchema(transaction);

        /// <summary>
        /// Rebuilds the cash-flow metadata of one head and returns the unclassified lines found. In
        /// Enforce mode the gate throws before UpsertMeta runs, so a blocked head gets no new
        /// metadata. In any other mode the pending lines are returned and the metadata is still
        /// written, including Unclassified rows.
        /// </summary>
        public List<CashFlowUnclassifiedLine> RebuildForRegHead(
            int regHeadId,
            int regHeadType,
            string sourceModule,
            long sourceDocId = 0,
            MySqlTransaction transaction = null,
            CashFlowGateMode gateMode = CashFlowGateMode.Enforce,
            ICollection<int> manuallyClassifiedRegIds = null)
        {
            var pendingLines = new List<CashFlowUnclassifiedLine>();
            // A non-positive id returns an empty list without touching the database.
            if (regHeadId <= 0)
                return pendingLines;

            _ruleRepo.EnsureSchema(transaction);
            var rules = _ruleRepo.GetActiveRules(false, transaction);
            // Cash accounts are found by code prefix, and the prefixes come from the rules, so
            // changing the rules also changes which lines count as cash.
            var roots = CashFlowRuleRepository.CashRootPrefixesFromRules(rules);
            var head = LoadHeadContext(regHeadId, regHeadType, sourceModule, roots, transaction);
            // A head with no rows or no lines returns an empty list, and any existing metadata for
            // it stays as it was.
            if (head == null || head.Lines == null || head.Lines.Count == 0)
                return pendingLines;

            var metas = ClassifyHead(head, rules);
            // Callers that collect unclassified lines for interactive review pass a non-Enforce
            // mode and get the list back instead of an exception.
            if (gateMode == CashFlowGateMode.Enforce)
                EnforceCashFlowGateIfNeeded(head, metas, sourceDocId, manuallyClassifiedRegIds);
            else
                pendingLines = CollectUnclassifiedCashLines(head, metas, manuallyClassifiedRegIds);

            UpsertMeta(head, metas, sourceDocId, transaction);
            return pendingLines;
        }

        /// <summary>
        /// Throws only when at least one line still needs manual classification; if none is pending
        /// the method returns and the caller goes on to write metadata.
        /// </summary>
        private void EnforceCashFlowGateIfNeeded(
            CashFlowHeadContext head,
            Dictionary<int, CashFlowMetaResult> metas,
            long sourceDocId,
            ICollection<int> manuallyClassifiedRegIds)
        {
            var pending = CollectUnclassifiedCashLines(head, metas, manuallyClassifiedRegIds);
            if (pending.Count == 0)
                return;

            var documentLabel = CashFlowGateMessage.DescribeDocument(
                head.RegHeadType, head.RegHeadID, sourceDocId, head.RegHeadCode);
            // When every pending line is mixed-unbalanced, the message uses the mixed variant with
            // the cash and non-cash side totals. Otherwise only the non-mixed lines go into the
            // standard message. The exception is marked user-facing and always carries the full
            // pending list, whatever the message shows.
            throw MelroliaErrorHandling.MarkUserFacing(new CashFlowClassificationRequiredException(
                pending.All(p => string.Equals(p.ReasonCode, CashFlowGateMessage.ReasonMixedUnbalanced, StringComparison.Ordinal))
                    ? CashFlowGateMessage.BuildMixed(
                        documentLabel,
                        pending,
                        head.TotalCashDebit,
                        head.NonCashCreditTotal,
                        head.TotalCashCredit,
                        head.NonCashDebitTotal,
                        CashFlowGateMessage.OfferDraftExit(head.RegHeadType))
                    : CashFlowGateMessage.Build(
                        documentLabel,
                        pending.Where(p => !string.Equals(p.ReasonCode, CashFlowGateMessage.ReasonMixedUnbalanced, StringComparison.Ordinal)).ToList()),
                head.RegHeadID,
                documentLabel,
                pending));
        }

        /// <summary>
        /// Returns the non-cash lines of a head that still carry the Unclassified bucket from
        /// automatic classification, each with an amount, a direction and a suggested bucket. A
        /// head with no cash lines yields an empty list, because its lines cannot move cash.
        /// </summary>
        public List<CashFlowUnclassifiedLine> CollectUnclassifiedCashLines(
            CashFlowHeadContext head,
            Dictionary<int, CashFlowMetaResult> metas,
            ICollection<int> manuallyClassifiedRegIds = null)
        {
            var pending = new List<CashFlowUnclassifiedLine>();
            if (head == null || head.Lines == null || metas == null || !head.HasCashLines)
                return pending;

            foreach (var line in head.Lines)
            {
                // Only non-cash lines are reported; cash lines are always excluded by
                // ClassifyLine.
                if (line == null || line.IsCash)
                    continue;

                // Net size of the line regardless of side, e.g. debit 0 and credit 250 gives 250;
                // lines that net to zero within 0.0000001 are skipped.
                var amount = Math.Abs(line.Debit - line.Credit);
                if (amount <= 0.0000001m)
                    continue;

                // Lines the user has already classified by hand are not reported again.
                if (manuallyClassifiedRegIds != null && manuallyClassifiedRegIds.Contains(line.RegID))
                    continue;

                if (!metas.TryGetValue(line.RegID, out var meta) || meta == null)
                    continue;
                // Only lines whose stored result is the Unclassified bucket are pending; excluded
                // and non-cash results have a null bucket and drop out here.
                if (!string.Equals(meta.Bucket, Consts.BucketUnclassified, StringComparison.OrdinalIgnoreCase))
                    continue;
                // An Unclassified result that came from an explicit rule is accepted as final and
                // never triggers the gate.
                if (meta.FromExplicitRule)
                    continue;

                // For a head whose cash moves one way, only lines on the opposite side of the cash
                // (IsSameSideNonCashLine) are reported. Lines on the same side were handled by the
                // deep-structure fallback in ClassifyLine.
                if (!head.HasMixedCashDirections && !IsSameSideNonCashLine(head, line))
                    continue;

                // Mixed heads take each line's own direction, since the head's net direction does
                // not describe it; other heads use the head direction.
                var direction = head.HasMixedCashDirections
                    ? GetLineCashFlowDirection(line)
                    : head.CashDirection;

                // The suggestion may be null, in which case bucket code, name and section fall
                // back to null, null and 0.
                var suggested = CashFlowBucketCatalog.Suggest(line.AccountCode, direction);
                pending.Add(new CashFlowUnclassifiedLine
                {
                    RegID = line.RegID,
                    RegHeadID = head.RegHeadID,
                    AccountID = line.AccountID ?? 0,
                    AccountCode = line.AccountCode,
                    AccountName = line.AccountName,
                    Amount = amount,
                    Direction = direction,
                    ReasonCode = meta.AutoRuleCode,
                    ReasonText = meta.Notes,
                    SuggestedBucket = suggested?.Code,
                    SuggestedBucketName = suggested?.ArabicName,
                    SuggestedSection = suggested?.Section ?? 0
                });
            }

            return pending;
        }

        /// <summary>
        /// Removes all cash-flow metadata rows for one head, in the caller's transaction when one
        /// is given.
        /// </summary>
        public void DeleteMetaForRegHead(int regHeadId, MySqlTransaction transaction = null)
        {
            RunSql(Consts.SqlDeleteCashFlowMetaForRegHead, new[]
            {
                new MySqlParameter(Consts.paramRegHeadId1, MySqlDbType.Int32) { Value = regHeadId }
            }, transaction);
        }

        /// <summary>
        /// Maps every line's RegID to its result. Rules are sorted once per head so that each line
        /// is matched against the same order. A duplicate RegID keeps the result of its last line.
        /// </summary>
        public Dictionary<int, CashFlowMetaResult> ClassifyHead(CashFlowHeadContext head, List<CashFlowRule> rules)
        {
            var result = new Dictionary<int, CashFlowMetaResult>();
            if (head == null || head.Lines == null)
                return result;

            var orderedRules = CashFlowRuleOrder.Sort(rules);
            foreach (var line in head.Lines)
                result[line.RegID] = ClassifyLine(head, line, orderedRules);
            return result;
        }

        /// <summary>
        /// Builds the head context from loaded lines. It stamps each line with the head type and
        /// its cash flag, then derives the totals and flags that ClassifyLine and the gate read.
        /// Example: cash debit 500 and a non-cash credit 500 give NetCash 500,
        /// HasMixedCashDirections false and CashDirection In.
        /// </summary>
        public static CashFlowHeadContext BuildHeadContext(
            int regHeadId,
            int regHeadType,
            string sourceModule,
            IEnumerable<CashFlowLineContext> lines,
            Func<string, bool> isCash)
        {
            var head = new CashFlowHeadContext
            {
                RegHeadID = regHeadId,
                RegHeadType = regHeadType,
                SourceModule = string.IsNullOrWhiteSpace(sourceModule) ? ResolveSourceModule(regHeadType) : sourceModule,
                SourceDocType = ResolveSourceDocType(regHeadType)
            };

            // A null sequence acts as empty and null lines are dropped; the lines themselves are
            // changed in place.
            foreach (var line in lines ?? Enumerable.Empty<CashFlowLineContext>())
            {
                if (line == null)
                    continue;
                line.RegHeadType = head.RegHeadType;
                // With no isCash delegate no line counts as cash, and the head then classifies all
                // its lines as non-cash.
                line.IsCash = isCash != null && isCash(line.AccountCode ?? string.Empty);
                head.Lines.Add(line);
            }

            // Totals use the raw Debit and Credit of cash lines, so a cash line carrying both
            // sides adds to both totals.
            head.TotalCashDebit = head.Lines.Where(l => l.IsCash).Sum(l => l.Debit);
            head.TotalCashCredit = head.Lines.Where(l => l.IsCash).Sum(l => l.Credit);
            head.NetCash = head.TotalCashDebit - head.TotalCashCredit;
            head.HasCashLines = head.Lines.Any(l => l.IsCash);
            // 0.0000001 acts as zero throughout, so tiny residues do not count as cash movement.
            head.HasCashDebit = head.TotalCashDebit > 0.0000001m;
            head.HasCashCredit = head.TotalCashCredit > 0.0000001m;
            // Vacuously true for a head with no lines; for a single cash line it is true but not a
            // transfer, because the next flag needs more than one line.
            head.IsCashOnlyHead = head.Lines.All(l => l.IsCash);
            head.IsInternalCashTransferOnly = head.IsCashOnlyHead && head.Lines.Count > 1;
            // Mixed means cash went both in and out while at least one non-cash line exists.
            // Example: cash debit 300, cash credit 100 and two non-cash lines.
            head.HasMixedCashDirections = head.HasCashDebit &&
                                          head.HasCashCredit &&
                                          !head.IsCashOnlyHead;

            var nonCashLines = head.Lines.Where(l => !l.IsCash).ToList();
            // One-sided means every non-cash line nets to the debit side, or every one nets to the
            // credit side; zero-net lines fit either. An empty list is not one-sided.
            head.HasOneSidedNonCashLines = nonCashLines.Count > 0 &&
                                           (nonCashLines.All(l => l.Debit - l.Credit >= 0m) ||
                                            nonCashLines.All(l => l.Debit - l.Credit <= 0m));
            // Each non-cash line adds only its net credit to this total and only its net debit to
            // the next one, e.g. debit 40 and credit 100 adds 60 here and 0 there.
            head.NonCashCreditTotal = nonCashLines.Sum(l => Math.Max(0m, l.Credit - l.Debit));
            head.NonCashDebitTotal = nonCashLines.Sum(l => Math.Max(0m, l.Debit - l.Credit));
            // Balanced mixed sides need non-cash credits to match cash debits and non-cash debits
            // to match cash credits within 0.01. Example: cash debit 300, cash credit 100,
            // non-cash credit 300 and non-cash debit 100 passes.
            head.HasBalancedMixedSides = head.HasMixedCashDirections &&
                                         !head.HasOneSidedNonCashLines &&
                                         Math.Abs(head.NonCashCreditTotal - head.TotalCashDebit) <= MixedSidesTolerance &&
                                         Math.Abs(head.NonCashDebitTotal - head.TotalCashCredit) <= MixedSidesTolerance;

            // Net cash debit means money came in. For example, NetCash -75 gives Out, and
            // |NetCash| up to 0.0000001 gives Any.
            if (Math.Abs(head.NetCash) <= 0.0000001m)
                head.CashDirection = CashFlowEntryDirection.Any;
            else
                head.CashDirection = head.NetCash > 0 ? CashFlowEntryDirection.In : CashFlowEntryDirection.Out;

            return head;
        }

        /// <summary>
        /// Allowed difference when BuildHeadContext compares the mixed sides.
        /// </summary>
        public const decimal MixedSidesTolerance = 0.01m;

        /// <summary>
        /// Reads the head's line rows and returns null when there are none. It turns them into line
        /// contexts and applies head-level fields taken from the first row. With a transaction the
        /// query runs on that transaction's connection, so uncommitted lines posted in the same
        /// transaction are visible.
        /// </summary>
        private CashFlowHeadContext LoadHeadContext(int regHeadId, int regHeadType, string sourceModule, string[] roots, MySqlTransaction transaction)
        {
            var table = new DataTable();
            if (transaction != null)
            {
                using (var cmd = new MySqlCommand(Consts.SqlSelectRegHeadLineContext, transaction.Connection, transaction))
                {
                    cmd.Parameters.AddWithValue(Consts.paramRegHeadId1, regHeadId);
                    using (var adapter = new MySqlDataAdapter(cmd))
                        adapter.Fill(table);
                }
            }
            else
            {
                DatabaseAccess.GetData(Consts.SqlSelectRegHeadLineContext, new[]
                {
                    new MySqlParameter(Consts.paramRegHeadId1, MySqlDbType.Int32) { Value = regHeadId }
                }, table);
            }

            if (table.Rows.Count == 0)
                return null;

            // A positive regHeadType from the caller overrides the type stored in the data.
            var headType = regHeadType > 0 ? regHeadType : Convert.ToInt32(table.Rows[0]["RegHeadType"]);
            var lines = new List<CashFlowLineContext>(table.Rows.Count);
            foreach (DataRow row in table.Rows)
            {
                // RegID, RegHeadID and RegNo are converted without a DBNull check, so a null in
                // those columns throws, while the account and cost-center ids become null and
                // amounts become 0.
                lines.Add(new CashFlowLineContext
                {
                    RegID = Convert.ToInt32(row["RegID"]),
                    RegHeadID = Convert.ToInt32(row["RegHeadID"]),
                    AccountID = row["AccountID"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["AccountID"]),
                    AccountCode = Convert.ToString(row["AccountCode"]) ?? string.Empty,
                    AccountName = Convert.ToString(row["AccountName"]) ?? string.Empty,
                    RegNotes = Convert.ToString(row["RegNotes"]) ?? string.Empty,
                    RegType = Convert.ToString(row["RegType"]) ?? string.Empty,
                    RegNo = Convert.ToInt32(row["RegNo"]),
                    CostCenterID = row["CostCenterID"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["CostCenterID"]),
                    Debit = row["RegDebit"] == DBNull.Value ? 0m : Convert.ToDecimal(row["RegDebit"]),
                    Credit = row["RegCredit"] == DBNull.Value ? 0m : Convert.ToDecimal(row["RegCredit"])
                });
            }

            // Null prefixes become an empty array, which makes no line cash.
            var cashRoots = roots ?? new string[0];
            var context = BuildHeadContext(regHeadId, headType, sourceModule, lines, code => IsUnderPrefixes(code, cashRoots));
            var headRow = table.Rows[0];
            // A non-blank document type stored on the head overrides the one derived from the head
            // type in BuildHeadContext.
            var headDocType = Convert.ToString(headRow["SourceDocType"]);
            if (!string.IsNullOrWhiteSpace(headDocType))
                context.SourceDocType = headDocType;
            context.IsFxRevaluation = IsFxHead(
                Convert.ToInt32(headRow["IsFxRevaluation"]) != 0,
                headDocType,
                Convert.ToString(headRow["RateType"]));
            context.RegHeadCode = Convert.ToString(headRow["RegHeadCode"]);
            return context;
        }

        /// <summary>
        /// Returns the first outcome that applies, in order: opening heads, opening-balance and
        /// accounting-entry documents, and FX heads exclude every line. Then cash lines are
        /// excluded, non-cash heads become non-cash, and cash-only transfers are excluded. Mixed
        /// heads follow their own branch. Remaining lines try the deep-structure fallback if they
        /// are not on the cash side, then explicit rules, then financial nature.
        /// </summary>
        private CashFlowMetaResult ClassifyLine(CashFlowHeadContext head, CashFlowLineContext line, List<CashFlowRule> orderedRules)
        {
            if (MelroliaRegHeadKinds.IsOpening(head.RegHeadType))
                return ExcludeResult(Consts.RuleOpening, Consts.RuleNoteOpening);

            if (string.Equals(head.SourceDocType, Consts.SourceOpeningBalance, StringComparison.OrdinalIgnoreCase))
                return ExcludeResult(Consts.RuleOpeningBalance, Consts.RuleNoteOpeningBalance);

            if (string.Equals(head.SourceDocType, Consts.SourceAccountingEntry, StringComparison.OrdinalIgnoreCase))
                return ExcludeResult(Consts.RuleAccountingEntry, Consts.RuleNoteAccountingEntry);

            if (head.IsFxRevaluation)
                return ExcludeResult(Consts.RateFxMiddle, Consts.RuleNoteFx);

            // Cash lines are never classified as cash-flow items themselves; only the non-cash
            // lines on the other side of the cash carry a bucket.
            if (line.IsCash)
                return ExcludeResult(Consts.RuleCash, Consts.RuleNoteCash);

            if (!head.HasCashLines)
                return NonCashResult(Consts.RuleNonCash, Consts.RuleNoteNonCashHead);

            if (head.IsInternalCashTransferOnly)
                return ExcludeResult(Consts.RuleTransfer, Consts.RuleNoteTransfer);

            // The mixed branch covers heads whose cash moved both ways and whose non-cash lines
            // sit on both sides; every line here is judged by its own direction.
            if (head.HasMixedCashDirections && !head.HasOneSidedNonCashLines)
            {
                // An unbalanced mixed head sends every non-cash line to the Unclassified bucket
                // under the mixed-unbalanced reason, which the gate reports with the side totals.
                if (!head.HasBalancedMixedSides)
                    return BucketResult(
                        CashFlowGateMessage.ReasonMixedUnbalanced,
                        CashFlowGateMessage.NoteMixedUnbalanced);

                // A line that nets to zero has no direction and is excluded instead of being
                // matched.
                var mixedLineDirection = GetLineCashFlowDirection(line);
                if (mixedLineDirection == CashFlowEntryDirection.Any)
                    return ExcludeResult(Consts.RuleExcludedLine, Consts.RuleNoteNeutralLine);

                var mixedRule = MatchRule(orderedRules, head, line, mixedLineDirection);
                if (mixedRule != null)
                    return ToMetaResult(mixedRule);
                return ClassifyByFinancialNature(head, line, mixedLineDirection);
            }

            // Lines outside the cash-bearing side try the structural fallback first. It can return
            // a null result, but in its current form it always returns a result, so such lines
            // never reach rule matching.
            if (!IsSameSideNonCashLine(head, line))
            {
                var fallback = TryClassifyDeepStructure(head, line);
                if (fallback != null)
                    return fallback;
            }

            // Same-side lines and unmatched fallbacks are matched under the head's net direction.
            var docDirection = head.CashDirection;
            var rule = MatchRule(orderedRules, head, line, docDirection);
            if (rule != null)
                return ToMetaResult(rule);

            return ClassifyByFinancialNature(head, line, head.CashDirection);
        }

        /// <summary>
        /// Net credit means money came in on the matching cash side. Example: credit 200 and debit
        /// 50 gives +150 and In; credit 50 and debit 200 gives Out; equal sides give Any.
        /// </summary>
        private static CashFlowEntryDirection GetLineCashFlowDirection(CashFlowLineContext line)
        {
            var netCredit = line.Credit - line.Debit;
            if (netCredit > 0.0000001m)
                return CashFlowEntryDirection.In;
            if (netCredit < -0.0000001m)
                return CashFlowEntryDirection.Out;
            return CashFlowEntryDirection.Any;
        }

        /// <summary>
        /// When cash flows in, the line must be credit-only; when cash flows out, it must be
        /// debit-only. A head with no net direction never has same-side lines.
        /// </summary>
        private bool IsSameSideNonCashLine(CashFlowHeadContext head, CashFlowLineContext line)
        {
            if (head.CashDirection == CashFlowEntryDirection.In)
                return line.IsCreditOnly;
            if (head.CashDirection == CashFlowEntryDirection.Out)
                return line.IsDebitOnly;
            return false;
        }

        /// <summary>
        /// Fallback for lines not on the expected side. Transfer phrases in the note or account
        /// name, together with a matching side, produce a manual-review transfer bucket. Otherwise
        /// the chart maps and name phrases decide between non-cash, Unclassified and excluded.
        /// </summary>
        private CashFlowMetaResult TryClassifyDeepStructure(CashFlowHeadContext head, CashFlowLineContext line)
        {
            var code = (line.AccountCode ?? string.Empty).Trim();
            var name = (line.AccountName ?? string.Empty).Trim();
            var note = (line.RegNotes ?? string.Empty).Trim();

            // Phrases are matched case-insensitively anywhere in the trimmed text; blank text
            // never matches.
            var bankTransferHint = ContainsAny(note, "ترحيل تلقائي من", "تحويل داخل")
                || ContainsAny(name, "ترحيل تلقائي من", "تحويل داخل");
            if (bankTransferHint)
            {
                // Only a debit-only line under inflow or a credit-only line under outflow becomes
                // a transfer; other combinations fall through to the chart checks below.
                if (head.CashDirection == CashFlowEntryDirection.In && line.IsDebitOnly)
                    return ManualReview(1, Consts.BucketCashTransferIn, "CFM-CASH-BANK", "مقابل تحويل من حساب نقدي آخر (الحد المدين).");
                if (head.CashDirection == CashFlowEntryDirection.Out && line.IsCreditOnly)
                    return ManualReview(1, Consts.BucketCashTransferOut, "CFM-CASH-BANK", "مقابل تحويل إلى حساب نقدي آخر (الحد الدائن).");
            }

            if (UasChartMap.CashFlow.SameSideNonCash.Matches(code))
                return NonCashResult(Consts.RuleInternalMove, "حركة غير نقدية داخل نفس جانب الصندوق.");

            // Either a code match or one of the name phrases sends the line to the Unclassified
            // bucket, so the gate asks for a manual choice.
            if (UasChartMap.CashFlow.InternalCurrentAccounts.Matches(code) ||
                ContainsAny(name, "البنوك الحالية", "الدائنون التجاريون", "الأصول المتداولة"))
            {
                return BucketResult(Consts.ReasonInternalAccount, "مقابل حركة حساب بنكي/جاري — حركة مصنفة وليست «أخرى».");
            }

            // Anything else is excluded, so the fallback never returns null.
            return ExcludeResult(Consts.RuleExcludedLine, Consts.RuleNoteDeepStructureFallback);
        }

        /// <summary>
        /// Assigns a bucket from the account code, name and line note under the given direction;
        /// the first matching check wins. Note-based non-cash and transfer checks run first, then
        /// internal accounts and off-balance codes. Then direction-specific code groups assign
        /// section numbers 1, 2 or 3. A direction of Any skips the code groups and ends
        /// Unclassified.
        /// </summary>
        private CashFlowMetaResult ClassifyByFinancialNature(CashFlowHeadContext head, CashFlowLineContext line, CashFlowEntryDirection dir)
        {
            var code = (line.AccountCode ?? string.Empty).Trim();
            var name = (line.AccountName ?? string.Empty).Trim();
            var note = (line.RegNotes ?? string.Empty).Trim();

            // Note phrases are checked before any account code, so they override every code-based
            // bucket.
            if (ContainsAny(note, "قيمة حركة مخزون", "إقفال حسابات"))
                return NonCashResult(Consts.RuleInventoryClosing, "حركة غير نقدية (مخزون/إقفال).");

            // A transfer phrase with the wrong side for the direction is not a transfer and falls
            // through to the code checks.
            if (ContainsAny(note, "ترحيل تلقائي من", "تحويل داخل"))
            {
                if (dir == CashFlowEntryDirection.In && line.IsDebitOnly)
                    return ManualReview(1, Consts.BucketCashTransferIn, "CFM-CASH-BANK", "ترحيل بنكي من ملاحظة سند: مقابل تحويل وارد/داخل.");
                if (dir == CashFlowEntryDirection.Out && line.IsCreditOnly)
                    return ManualReview(1, Consts.BucketCashTransferOut, "CFM-CASH-BANK", "ترحيل بنكي من ملاحظة سند: مقابل تحويل صادر/داخل.");
            }

            if (UasChartMap.CashFlow.InternalCurrentAccounts.Matches(code) || ContainsAny(name, "البنوك الحالية", "الدائنون التجاريون"))
                return BucketResult(Consts.ReasonInternalAccountNature, "مقابل حركة حساب بنكي/جاري — حركة مصنفة وليست «أخرى».");

            if (UasChartMap.Position.OffBalanceRoots2026.Matches(code))
                return NonCashResult(Consts.RuleOffBalance, "حساب تقني خارج الميزانية — حركة داخلية في الأصول.");

            // Inside each direction the code groups are tried in the order written, so an account
            // code covered by two groups takes the first one.
            if (dir == CashFlowEntryDirection.In)
            {
                if (UasChartMap.CashFlow.ClassifierActivityRevenue.Matches(code))
                    return ManualReview(1, Consts.BucketActivityRevenue, "CF-OP-RCV", "مصدر وارد في قطاع الإيرادات.");
                if (UasChartMap.CashFlow.ClassifierTransferRevenue.Matches(code))
                    return ManualReview(1, Consts.BucketTransferRevenue, "CF-OP-TRF", "مصدر وارد في قطاع المصروفات (تحويلات/أرصدة مرحلة).");
                if (UasChartMap.CashFlow.OperatingDebtors.Matches(code))
                    return ManualReview(1, Consts.BucketDebtorsCollection, "CF-OP-DBT", "تحصيل مدينين تجاريين.");
                if (UasChartMap.CashFlow.ClassifierFinancingIn.Matches(code))
                    return ManualReview(3, Consts.BucketFinancingIn, "CF-FIN-IN", "تمويل وارد (قروض الأصل/3601).");
                if (UasChartMap.CashFlow.ClassifierInvestingIn.Matches(code))
                    return ManualReview(2, Consts.BucketInvestingIn, "CF-INV-IN", "استثمار وارد.");
            }
            else if (dir == CashFlowEntryDirection.Out)
            {
                if (UasChartMap.CashFlow.Inventory.Matches(code))
                    return ManualReview(1, Consts.BucketInventory, "CF-OP-INV", "شراء مخزون.");
                if (UasChartMap.CashFlow.OperatingUses.Matches(code))
                    return ManualReview(1, Consts.BucketOperatingUses, "CF-OP-USE", "استخدامات تشغيلية (مدفوعات موردين/مصروفات).");
                // Tax payments are recognised only inside the transfer-expenses group; a tax code
                // outside that group falls to the later checks.
                if (UasChartMap.CashFlow.ClassifierTransferExpenses.Matches(code))
                {
                    if (UasChartMap.CashFlow.TaxesPaid.Matches(code))
                        return ManualReview(1, Consts.BucketTaxesPaid, "CF-OP-TAX", "ضرائب مدفوعة (3102).");
                    return ManualReview(1, Consts.BucketTransferExpenses, "CF-OP-TRFX", "مدفوعات من قطاع المصروفات (تحويلات/أرصدة مرحلة).");
                }
                if (UasChartMap.CashFlow.ClassifierOperatingCreditors.Matches(code))
                    return ManualReview(1, Consts.BucketOperatingCreditors, "CF-OP-CR", "الدائنون التجاريون/مكافآت مستحقة — حركة نقدية وليست غير نقدية.");
                if (UasChartMap.CashFlow.ClassifierFinancingOut.Matches(code))
                    return ManualReview(3, Consts.BucketFinancingOut, "CF-FIN-OUT", "تمويل صادر.");
                if (UasChartMap.CashFlow.ClassifierInvestingOut.Matches(code))
                    return ManualReview(2, Consts.BucketInvestingOut, "CF-INV-OUT", "استثمار صادر.");
            }

            // No nature matched, so the line goes to the Unclassified bucket, where the gate will
            // require a manual choice.
            return BucketResult(Consts.ReasonNoNatureMatch, Consts.RuleNoteNoNatureMatch);
        }

        /// <summary>
        /// Returns the first rule in list order that passes every filter, or null. Blank module,
        /// document type and head-type filters act as wildcards, and a rule direction of Any
        /// matches every direction.
        /// </summary>
        private CashFlowRule MatchRule(List<CashFlowRule> rules, CashFlowHeadContext head, CashFlowLineContext line, CashFlowEntryDirection docDirection)
        {
            foreach (var rule in rules)
            {
                if (!rule.IsActive)
                    continue;
                // A line direction of Any only matches rules whose own direction is Any.
                if (rule.Direction != CashFlowEntryDirection.Any && rule.Direction != docDirection)
                    continue;
                if (!string.IsNullOrWhiteSpace(rule.SourceModule) &&
                    !string.Equals(rule.SourceModule, head.SourceModule, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!string.IsNullOrWhiteSpace(rule.SourceDocType) &&
                    !string.Equals(rule.SourceDocType, head.SourceDocType, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (rule.RegHeadType.HasValue && rule.RegHeadType.Value != head.RegHeadType)
                    continue;

                // The account code is trimmed and matched case-sensitively for code modes, while
                // name patterns ignore case.
                var code = (line.AccountCode ?? string.Empty).Trim();
                var accountName = (line.AccountName ?? string.Empty).Trim();

                var accountMatch = false;
                switch (rule.MatchMode)
                {
                    case CashFlowMatchMode.ExactCode:
                        // With a null rule code this compares against empty, so it matches only
                        // lines with a blank code.
                        accountMatch = string.Equals(code, rule.AccountCode ?? string.Empty, StringComparison.Ordinal);
                        break;
                    case CashFlowMatchMode.Prefix:
                        // A blank rule code never matches in prefix mode, which keeps an empty
                        // prefix from catching every account.
                        accountMatch = !string.IsNullOrWhiteSpace(rule.AccountCode) &&
                                       code.StartsWith(rule.AccountCode, StringComparison.Ordinal);
                        break;
                    case CashFlowMatchMode.NameContains:
                        accountMatch = !string.IsNullOrWhiteSpace(rule.AccountNamePattern) &&
                                       accountName.IndexOf(rule.AccountNamePattern, StringComparison.OrdinalIgnoreCase) >= 0;
                        break;
                }

                // A match mode not listed in the switch leaves accountMatch false, so that rule is
                // skipped.
                if (accountMatch)
                    return rule;
            }

            return null;
        }

        /// <summary>
        /// Turns a rule's treatment into a result. Exclude, NonCash and Unclassified map to the
        /// helpers below, and every other treatment uses the rule's own section and bucket.
        /// </summary>
        private CashFlowMetaResult ToMetaResult(CashFlowRule rule)
        {
            CashFlowMetaResult result;
            switch (rule.Treatment)
            {
                case CashFlowTreatment.Exclude:
                    result = ExcludeResult(rule.RuleCode, rule.Notes);
                    break;
                case CashFlowTreatment.NonCash:
                    result = NonCashResult(rule.RuleCode, rule.Notes);
                    break;
                case CashFlowTreatment.Unclassified:
                    result = BucketResult(rule.RuleCode, rule.Notes);
                    break;
                default:
                    result = ManualReview(rule.CashFlowSection, rule.CashFlowBucket, rule.RuleCode, rule.Notes);
                    break;
            }

            // Marks the result as rule-driven, which makes CollectUnclassifiedCashLines skip it
            // even when its bucket is Unclassified.
            result.FromExplicitRule = true;
            return result;
        }

        /// <summary>
        /// Writes one metadata row per line whose RegID is positive and that has a result, all with
        /// the same module, document type and document id. Existing rows for those RegIDs are
        /// updated through MetaUpsertTail, and rows of lines no longer present are not deleted
        /// here.
        /// </summary>
        private void UpsertMeta(CashFlowHeadContext head, Dictionary<int, CashFlowMetaResult> metas, long sourceDocId, MySqlTransaction transaction)
        {
            if (head == null || metas == null || metas.Count == 0)
                return;

            var rowsToInsert = new List<MySqlParameter[]>(metas.Count);
            foreach (var line in head.Lines)
            {
                if (line.RegID <= 0 || !metas.TryGetValue(line.RegID, out var meta) || meta == null)
                    continue;

                // Parameters follow MetaColumns order exactly. Null section, bucket, module,
                // document type, rule code and notes are written as database NULL.
                rowsToInsert.Add(new[]
                {
                    new MySqlParameter(Consts.paramRegId2, MySqlDbType.Int64) { Value = line.RegID },
                    new MySqlParameter(Consts.paramCashMetaSection, MySqlDbType.Int32) { Value = meta.Section ?? (object)DBNull.Value },
                    new MySqlParameter(Consts.paramCashMetaBucket, MySqlDbType.VarChar) { Value = meta.Bucket ?? (object)DBNull.Value },
                    new MySqlParameter(Consts.paramCashMetaNonCash, MySqlDbType.Bit) { Value = meta.IsNonCash },
                    new MySqlParameter(Consts.paramCashMetaExclude, MySqlDbType.Bit) { Value = meta.ExcludeFromCashFlow },
                    new MySqlParameter(Consts.paramCashMetaModule, MySqlDbType.VarChar) { Value = head.SourceModule ?? (object)DBNull.Value },
                    new MySqlParameter(Consts.paramCashMetaDocType, MySqlDbType.VarChar) { Value = head.SourceDocType ?? (object)DBNull.Value },
                    new MySqlParameter(Consts.paramCashMetaDocId, MySqlDbType.Int64) { Value = sourceDocId },
                    new MySqlParameter(Consts.paramCashMetaRuleCode, MySqlDbType.VarChar) { Value = meta.AutoRuleCode ?? (object)DBNull.Value },
                    new MySqlParameter(Consts.paramCashMetaNotes, MySqlDbType.VarChar) { Value = meta.Notes ?? (object)DBNull.Value }
                });
            }

            if (rowsToInsert.Count == 0)
                return;

            // Passes the table, columns, rows and 100 to the multi-row insert helper. Each
            // generated statement has trailing whitespace and semicolons removed before the ON
            // DUPLICATE KEY clause is appended. For example, "INSERT ... VALUES (...),(...);"
            // becomes "INSERT ... VALUES (...),(...)" followed by the update clause.
            MelroliaMultiRowInsert.Execute(
                DbTables.CashFlowLineMeta,
                MetaColumns,
                rowsToInsert,
                (sql, paramArr) => RunSql(
                    sql.TrimEnd().TrimEnd(';') + MetaUpsertTail,
                    paramArr,
                    transaction),
                100);
        }

        /// <summary>
        /// Used by BuildHeadContext only when the caller gave no module name.
        /// </summary>
        private static string ResolveSourceModule(int regHeadType)
        {
            return RalveDor.Classes.CashFlowSyncService.ResolveSourceModule(regHeadType);
        }

        /// <summary>
        /// Maps the listed head type codes to document-type constants. Any other code, including 0
        /// and negatives, falls back to the journal type. LoadHeadContext can later replace this
        /// value with the type stored on the head.
        /// </summary>
        private static string ResolveSourceDocType(int regHeadType)
        {
            switch (regHeadType)
            {
                case 4: return Consts.SourcePayment;
                case 5: return Consts.SourceCollection;
                case 8: return Consts.SourceSales;
                case 9: return Consts.SourcePurchases;
                case 10: return Consts.SourceOpeningInventory;
                case 11: return Consts.SourceFxRevaluationVoucher;
                case 20: return Consts.SourceOpeningBalanceVoucher;
                case 70: return Consts.SourceAccountingNewVoucher;
                case 2: return Consts.SourceAccountingNewPayment;
                case 3: return Consts.SourceAccountingEntryVoucher;
                case 6: return Consts.SourceAccountingTransfer;
                default: return Consts.SourceJournal;
            }
        }

        /// <summary>
        /// True when the code starts with any non-blank prefix, compared case-sensitively. Blank
        /// codes and an empty prefix list return false.
        /// </summary>
        private static bool IsUnderPrefixes(string accountCode, params string[] prefixes)
        {
            if (string.IsNullOrWhiteSpace(accountCode))
                return false;
            foreach (var prefix in prefixes)
            {
                if (string.IsNullOrWhiteSpace(prefix))
                    continue;
                if (accountCode.StartsWith(prefix, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when the text contains any non-blank value, ignoring case. Blank text returns
        /// false, and blank values are skipped so they cannot match everything.
        /// </summary>
        private static bool ContainsAny(string text, params string[] values)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            foreach (var v in values)
            {
                if (string.IsNullOrWhiteSpace(v))
                    continue;
                if (text.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a result that counts in the cash-flow statement under the given section and
        /// bucket. It is neither excluded nor non-cash.
        /// </summary>
        private CashFlowMetaResult ManualReview(int? section, string bucket, string ruleCode, string note) =>
            new CashFlowMetaResult
            {
                Section = section,
                Bucket = bucket,
                IsNonCash = false,
                ExcludeFromCashFlow = false,
                AutoRuleCode = ruleCode,
                Notes = note
            };

        /// <summary>
        /// Builds a result that leaves the line out of the statement without marking it non-cash,
        /// with no section or bucket.
        /// </summary>
        private CashFlowMetaResult ExcludeResult(string ruleCode, string note) => new CashFlowMetaResult
        {
            Section = null,
            Bucket = null,
            IsNonCash = false,
            ExcludeFromCashFlow = true,
            AutoRuleCode = ruleCode,
            Notes = note
        };

        /// <summary>
        /// Builds a non-cash result. It also sets the exclude flag, so non-cash lines are both
        /// flagged and left out.
        /// </summary>
        private CashFlowMetaResult NonCashResult(string ruleCode, string note) => new CashFlowMetaResult
        {
            Section = null,
            Bucket = null,
            IsNonCash = true,
            ExcludeFromCashFlow = true,
            AutoRuleCode = ruleCode,
            Notes = note
        };

        /// <summary>
        /// Builds a result that keeps the line in the statement under the Unclassified bucket.
        /// These results, unless they came from an explicit rule, are what the gate collects.
        /// </summary>
        private CashFlowMetaResult BucketResult(string ruleCode, string note) => new CashFlowMetaResult
        {
            Section = null,
            Bucket = Consts.BucketUnclassified,
            IsNonCash = false,
            ExcludeFromCashFlow = false,
            AutoRuleCode = ruleCode,
            Notes = note
        };

        /// <summary>
        /// With a transaction the command runs on that transaction's connection and commits with
        /// it; otherwise the shared DatabaseAccess helper runs it. Null or empty parameter arrays
        /// are allowed on the transaction path.
        /// </summary>
        private void RunSql(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            if (transaction != null)
            {
                using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    if (parameters != null && parameters.Length > 0)
                        cmd.Parameters.AddRange(parameters);
                    cmd.ExecuteNonQuery();
                }
            }
            else
            {
                DatabaseAccess.RunSql(sql, parameters);
            }
        }
    }
}
