/*
 * Moves a fixed-asset card into held-for-sale status and back, and cancels such a move.
 * BuildPreview is the single source of validation and figures. It loads the card, checks the
 * posting period, then lets BuildHeldPreview or BuildDeclassifyPreview fill the entry lines, notes
 * and any block reason. Post rebuilds that preview inside one transaction and writes from it: the
 * event rows, one journal entry, the depreciation runs tied to that entry, the card update and an
 * audit record. Undo posts a mirrored reversal, deletes those runs and restores the card from the
 * basis text that Post stored in the event notes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using App;
using RalveDor.AppForms.Settings;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// Reclassification scenario — held for sale or return to use (IFRS 5).
    ///
    /// One service posts both directions:
    ///   ▸ held for sale: catch-up depreciation up to the month before the
    ///     event, then the carrying amount (less impairment) is reclassed to
    ///     «أصول مبوبة كمحتفظ بها للبيع»; a lower fair value less costs to
    ///     sell is written down through the impairment provision;
    ///   ▸ declassification: back to the original asset account at the lower
    ///     of the notional carrying amount and the recoverable amount.
    /// The measurement figures are captured from the user, exactly like impairment.
    /// </summary>
    public sealed partial class AssetHeldForSaleService
    {
        /// <summary>
        /// Audit action key passed to AuditTrailService.Log when a reclassification or a
        /// declassification is posted.
        /// </summary>
        public const string AuditActionPosted = "ASSET_HELD_FOR_SALE_POSTED";
        /// <summary>
        /// Audit action key logged by Undo when an event is cancelled.
        /// </summary>
        public const string AuditActionCancelled = "ASSET_HELD_FOR_SALE_CANCELLED";

        private const string RestoreMarker = "[HFS_RESTORE]";
        internal const string WriteDownMarker = "[HFS_WRITEDOWN]";

        /// <summary>
        /// The asset service supplies the database access, card loading, fiscal years and
        /// posted-run data used throughout this class; it is built with a null argument.
        /// </summary>
        private readonly FixedAssetService _assets = new FixedAssetService(null);
        /// <summary>
        /// Resolves posting-role accounts from the posting settings: impairment loss, provision,
        /// reversal gain and disposal loss.
        /// </summary>
        private readonly PostingAccountSettingsService _posting = new PostingAccountSettingsService();

        /// <summary>
        /// Reads made outside a transaction go through the asset service's access. Post and Undo
        /// open their own transaction on a separate Regs access.
        /// </summary>
        private DatabaseAccess Db { get { return _assets.Db; } }

        /// <summary>
        /// Gate checked by every public entry point. Without the events schema, GetHistory returns
        /// an empty table and BuildPreview, Post and Undo stop with a message.
        /// </summary>
        public bool HasSchema { get { return _assets.HasEventsSchema; } }

        // ==================================================================
        //  History list
        // ==================================================================
        public DataTable GetHistory(int assetId = 0, bool includeCancelled = true)
        {
            // Returns reclassification and declassification events, newest first, optionally for
            // one asset and only uncancelled rows, with three display columns added. When the
            // schema is missing, the empty table comes back without even the base columns.
            DataTable dt = new DataTable();
            if (!HasSchema) return dt;
            var ps = new List<MySqlParameter>();
            // The kind filter is always present, so each optional condition is simply joined with
            // AND; both optional conditions use either a parameter or a constant.
            var where = new List<string> { "e.Kind IN ('HELD_FOR_SALE','DECLASSIFY')" };
            // An assetId of 0 or less means all assets.
            if (assetId > 0)
            {
                where.Add("e.AssetID = @A");
                ps.Add(new MySqlParameter("@A", MySqlDbType.Int32) { Value = assetId });
            }
            // IsCancelled is used only for this filter; the display columns below decide the
            // cancelled state from CancelledDate instead.
            if (!includeCancelled) where.Add("e.IsCancelled = 0");
            Db.GetData(
                "SELECT e.EventID, e.AssetID, c.AssetCode, c.AssetName, "
              + " e.Kind, e.ToStatus, e.EffectiveDate, e.Amount, e.RegHeadID, e.RevisionEventID, "
              + " e.IsCancelled, e.CancelledDate, e.CancelReason, e.Notes "
              + "FROM tblFixedAssetEvents e LEFT JOIN tblFixedAssets c ON c.AssetID = e.AssetID "
              + "WHERE " + string.Join(" AND ", where) + " ORDER BY e.EffectiveDate DESC, e.EventID DESC",
                ps.ToArray(), dt);
            // Each column is added only if missing, so a query that already returns one keeps its
            // own definition.
            if (!dt.Columns.Contains("KindText")) dt.Columns.Add("KindText", typeof(string));
            if (!dt.Columns.Contains("StateText")) dt.Columns.Add("StateText", typeof(string));
            if (!dt.Columns.Contains("IsCancelledBool")) dt.Columns.Add("IsCancelledBool", typeof(bool));
            foreach (DataRow dr in dt.Rows)
            {
                // A row counts as cancelled for display when CancelledDate is non-null, whatever
                // IsCancelled holds.
                bool cancelled = dr["CancelledDate"] != DBNull.Value;
                // A row whose ToStatus equals the Active status is labelled as a declassification;
                // any other status is labelled as a held-for-sale reclassification.
                bool declassify = string.Equals(Convert.ToString(dr["ToStatus"]), AssetCardStatus.Active, StringComparison.Ordinal);
                dr["KindText"] = declassify ? "إسقاط الاعتراف" : "مُبوَّب كمحتفظ به للبيع";
                dr["IsCancelledBool"] = cancelled;
                // Cancelled rows show the reversal text, with the stored reason in parentheses
                // when it is non-empty. Live rows show the journal entry number taken from
                // RegHeadID.
                dr["StateText"] = cancelled
                    ? "تم التراجع" + (Convert.ToString(dr["CancelReason"]).Length > 0 ? " (" + dr["CancelReason"] + ")" : string.Empty)
                    : "ساري — قيد رقم " + Convert.ToString(dr["RegHeadID"]);
            }
            return dt;
        }

        // ==================================================================
        //  Preview builder (validation + entry figures)
        // ==================================================================
        public AssetHeldForSalePreview BuildPreview(AssetHeldForSaleRequest req)
        {
            // Any failed check sets BlockReason and returns at once, so later figures stay at
            // their defaults. Callers, and Post, read pv.CanPost to decide whether to proceed.
            var pv = new AssetHeldForSalePreview();
            // A null request yields a preview carrying only a BlockReason and no asset data.
            if (req == null) { pv.BlockReason = "لم تُحدَّد بيانات العملية."; return pv; }
            pv.AssetID = req.AssetID;
            pv.IsDeclassify = req.IsDeclassify;
            // The effective date is normalized to the start of its month; every month comparison
            // below uses this value rather than the raw date.
            pv.EffectiveMonth = DepreciationScheduleCalculator.MonthStart(req.EffectiveDate);
            // Both entered amounts are rounded before any comparison, so the write-down and
            // measurement tests below work on rounded figures.
            pv.FairValueLessCostsToSell = FixedAssetPostingHelpers.RoundMoney(req.FairValueLessCostsToSell);
            pv.RecoverableAmount = FixedAssetPostingHelpers.RoundMoney(req.RecoverableAmount);

            if (!HasSchema) { pv.BlockReason = "جداول أحداث الأصول الثابتة غير موجودة في قاعدة البيانات."; return pv; }
            FixedAssetCard card = _assets.GetCardById(req.AssetID);
            if (card == null) { pv.BlockReason = "كارت الأصل غير موجود."; return pv; }
            pv.AssetCode = card.AssetCode;
            pv.AssetName = card.AssetName;
            pv.Cost = card.Cost;
            // Disposed cards are blocked. DisposalDate.Value is read directly, so this expects a
            // date whenever IsDisposed is true.
            if (card.IsDisposed) { pv.BlockReason = "الأصل مستبعد بتاريخ " + card.DisposalDate.Value.ToString("yyyy-MM-dd") + "."; return pv; }

            int fyId; string fyName;
            // ValidatePostingDate returns null when the date falls in a postable fiscal year and
            // then fills its id and name; any non-null text becomes the block reason.
            string period = FixedAssetPostingHelpers.ValidatePostingDate(_assets, req.EffectiveDate, out fyId, out fyName);
            if (period != null) { pv.BlockReason = period; return pv; }
            pv.FiscalYearID = fyId;
            pv.FiscalYearName = fyName;

            // Two figures are read before the direction-specific builder runs: the asset's
            // impairment provision balance and the total of depreciation runs already posted for
            // it.
            pv.ProvisionBefore = FixedAssetPostingHelpers.GetAssetImpairmentBalance(Db, HasSchema, card.AssetID);
            pv.PostedRunsTotal = _assets.GetPostedRunsTotal(card.AssetID);

            // Only one direction builder runs. Each may set BlockReason after having added some
            // entry lines already.
            if (req.IsDeclassify)
                BuildDeclassifyPreview(card, req, pv);
            else
                BuildHeldPreview(card, req, pv);

            // Lines for the same account are merged before the balance check, and the check runs
            // only when no earlier block was set.
            if (pv.CanPost)
            {
                FixedAssetPostingHelpers.MergeEntryLinesByAccount(pv.EntryLines);
                // A difference above 0.0005 between the merged debit and credit totals blocks
                // posting, with both totals shown in the message.
                if (pv.EntryLines.Count > 0
                    && Math.Abs(pv.EntryDebitTotal - pv.EntryCreditTotal) > 0.0005m)
                    pv.BlockReason = "القيد غير متوازن: مدين " + pv.EntryDebitTotal.ToString("N2")
                        + " / دائن " + pv.EntryCreditTotal.ToString("N2") + ".";
            }
            return pv;
        }

        // ---------- classification: reclass to held for sale ----------
        private void BuildHeldPreview(FixedAssetCard card, AssetHeldForSaleRequest req, AssetHeldForSalePreview pv)
        {
            // Two guards come first: the card must not already be held for sale and must not be
            // idle.
            if (card.IsHeldForSale) { pv.BlockReason = "الأصل مبوَّب بالفعل كمحتفظ به للبيع (" + card.AssetAccountCode + ")."; return; }
            if (card.IsIdle) { pv.BlockReason = "لا يمكن تبويب أصل متوقف عن الاستخدام كمحتفظ به للبيع."; return; }

            // BuildRunsConflictMessage returns null when the card's posted runs do not conflict
            // with the effective month; otherwise its message blocks.
            string runsBlock = FixedAssetPostingHelpers.BuildRunsConflictMessage(_assets, card, pv.EffectiveMonth, "التبويب كمحتفظ به للبيع");
            if (runsBlock != null) { pv.BlockReason = runsBlock; return; }

            // On success this sets TargetAccountID and its caption. It must run before the entry
            // lines below, which debit the target id.
            string accountBlock = ResolveTargetAccount(req.TargetAccountID, card, pv);
            if (accountBlock != null) { pv.BlockReason = accountBlock; return; }

            // Fills CatchUpMonths and CatchUpDepreciation for unposted months before the effective
            // month. A returned message means some of those months lie in an open earlier fiscal
            // year.
            string catchUpBlock = ComputeCatchUp(card, pv);
            if (catchUpBlock != null) { pv.BlockReason = catchUpBlock; return; }

            // Worked example: cost 10,000, opening accumulated 2,000, posted runs 1,000, catch-up
            // 500 and provision 300. Accumulated before is 3,000, accumulated after is 3,500, and
            // the carrying amount is 10,000 − 3,500 − 300 = 6,200.
            pv.AccumulatedBefore = FixedAssetPostingHelpers.RoundMoney(card.OpeningAccumDep + pv.PostedRunsTotal);
            decimal accumAfter = FixedAssetPostingHelpers.RoundMoney(pv.AccumulatedBefore + pv.CatchUpDepreciation);
            pv.CarryingAmount = FixedAssetPostingHelpers.RoundMoney(card.Cost - accumAfter - pv.ProvisionBefore);
            // A tolerance of 0.001 is allowed before accumulated depreciation above cost blocks
            // the operation.
            if (accumAfter > card.Cost + 0.001m)
            { pv.BlockReason = "مجمع الإهلاك بعد المتأخرات (" + accumAfter.ToString("N2") + ") يتجاوز التكلفة."; return; }
            // The carrying amount can go negative only when the provision exceeds the remaining
            // net value.
            if (pv.CarryingAmount < 0m)
            { pv.BlockReason = "صافي القيمة الدفترية سالب."; return; }

            // A fair value less costs to sell of zero means none was entered, so there is no
            // write-down. With 5,000 entered against 6,200 the write-down is 1,200. A higher fair
            // value never produces a gain in this direction.
            if (pv.FairValueLessCostsToSell > 0m && pv.FairValueLessCostsToSell < pv.CarryingAmount)
                pv.WriteDown = FixedAssetPostingHelpers.RoundMoney(pv.CarryingAmount - pv.FairValueLessCostsToSell);
            // Impairment Loss role resolved at preview time: a missing
            // write-down account must block the whole Post, not leave a
            // reclass-only event behind.
            if (pv.WriteDown > 0m)
            {
                string wdBlock = ResolveImpairmentAccounts(card, req, pv);
                if (wdBlock != null) { pv.BlockReason = wdBlock; return; }
            }

            // Captions for every account the lines may use are fetched in one call. Ids that are
            // still 0, such as provision and result when there is no write-down, are passed as
            // they are.
            var wanted = new List<int> { card.DepExpenseAccountID, card.AccumDepAccountID, card.AssetAccountID,
                pv.TargetAccountID, pv.ProvisionAccountID, pv.ResultAccountID };
            Dictionary<int, string> captions = FixedAssetPostingHelpers.GetAssetCaptions(Db, wanted);
            // Lines for the 6,200 example with a 1,200 write-down: debit expense 500, debit
            // accumulated 3,000 (accumAfter minus catch-up), debit provision 300, debit target
            // 6,200, credit asset 10,000, then debit loss 1,200 and credit provision 1,200. The
            // catch-up gets no separate credit to accumulated depreciation, and both groups
            // balance.
            FixedAssetPostingHelpers.AddImpairmentLine(pv.EntryLines, captions, card.DepExpenseAccountID, pv.CatchUpDepreciation, 0m, "إهلاك متأخر");
            FixedAssetPostingHelpers.AddImpairmentLine(pv.EntryLines, captions, card.AccumDepAccountID, FixedAssetPostingHelpers.RoundMoney(accumAfter - pv.CatchUpDepreciation), 0m, "إقفال مجمع الإهلاك");
            // IAS 16.73 — accumulated impairment is eliminated with the
            // gross cost; if a stored impairment has no account, the
            // reclass cannot silently imbalance the entry.
            if (pv.ProvisionBefore > 0m)
            {
                // The provision line's account id comes from
                // FixedAssetPostingHelpers.GetPostedRunCount for this asset. If that and the
                // write-down's provision account are both non-positive, the preview blocks rather
                // than leaving the debit side short.
                int provCardId = FixedAssetPostingHelpers.GetPostedRunCount(Db, HasSchema, card.AssetID);
                if (provCardId <= 0) provCardId = pv.ProvisionAccountID; // falls back to the Provision-role post account
                if (provCardId <= 0)
                { pv.BlockReason = "يوجد مخصص انخفاض (" + pv.ProvisionBefore.ToString("N2") + ") بلا حساب مخصص على الكارت ولا في إعدادات الترحيل."; return; }
                // The provision account may not be among the ids fetched above, so its caption is
                // loaded separately and merged into the dictionary.
                if (!captions.ContainsKey(provCardId))
                    foreach (var kv in FixedAssetPostingHelpers.GetAssetCaptions(Db, new[] { provCardId }))
                        captions[kv.Key] = kv.Value;
                FixedAssetPostingHelpers.AddImpairmentLine(pv.EntryLines, captions, provCardId, pv.ProvisionBefore, 0m, "إقفال مخصص الانخفاض");
            }
            // The target account receives the net carrying amount, not the cost, so the
            // held-for-sale balance starts at the net figure (6,200 in the example).
            FixedAssetPostingHelpers.AddImpairmentLine(pv.EntryLines, captions, pv.TargetAccountID, pv.CarryingAmount, 0m, "أصول مبوبة كمحتفظ بها للبيع");
            FixedAssetPostingHelpers.AddImpairmentLine(pv.EntryLines, captions, card.AssetAccountID, 0m, card.Cost, "إقفال تكلفة الأصل");
            if (pv.WriteDown > 0m)
            {
                FixedAssetPostingHelpers.AddImpairmentLine(pv.EntryLines, captions, pv.ResultAccountID, pv.WriteDown, 0m, "خسارة انخفاض القيمة");
                FixedAssetPostingHelpers.AddImpairmentLine(pv.EntryLines, captions, pv.ProvisionAccountID, 0m, pv.WriteDown, "مخصص الانخفاض");
            }

            // The card's current accounts are kept on the preview. Post writes the card's accounts
            // onto the event as its From accounts, and declassification and Undo restore them from
            // there.
            pv.RestoreAssetAccountID = card.AssetAccountID;
            pv.RestoreAccumAccountID = card.AccumDepAccountID;
            pv.RestoreExpenseAccountID = card.DepExpenseAccountID;

            // Infos and CardChangeSummary are display text. CardChangeSummary is also copied into
            // Post's result message and its audit entry.
            pv.Infos.Add("الكارت: تكلفة " + card.Cost.ToString("N2")
                + " − مجمع إهلاك مُرحَّل " + accumAfter.ToString("N2")
                + (pv.ProvisionBefore > 0m ? " − مخصص انخفاض " + pv.ProvisionBefore.ToString("N2") : string.Empty)
                + " = صافي دفتري " + pv.CarryingAmount.ToString("N2") + ".");
            // Three outcomes: a write-down is explained, a fair value at or above the carrying
            // amount is noted as giving no loss, and no fair value at all adds nothing.
            if (pv.WriteDown > 0m)
                pv.Infos.Add("قياس العرض العادل ناقصاً تكاليف البيع (" + pv.FairValueLessCostsToSell.ToString("N2")
                    + ") أقل من الدفتري بخسارة "
                    + pv.WriteDown.ToString("N2") + " (IFRS 5.20-22).");
            else if (pv.FairValueLessCostsToSell > 0m)
                pv.Infos.Add("قياس العرض العادل ناقصاً تكاليف البيع (" + pv.FairValueLessCostsToSell.ToString("N2")
                    + ") ليس أقل من الدفتري — لا يُسجَّل غرم انخفاض (IFRS 5.15-17).");
            pv.Infos.Add("يُجنَّب إهلاك " + DepreciationScheduleCalculator.MonthText(pv.EffectiveMonth)
                + " ومتأخرات الأشهر الفائتة (مُرحَّلة بنفس طريقة الأصل)؛ لا إهلاك للأصل المبوَّب كمحتفظ به للبيع.");
            pv.Infos.Add("التحويل يظهر على الكارت كسطر تسوية قياسي بمصدر «محتفظ به للبيع».");
            pv.CardChangeSummary = "كارت الأصل: الحساب القياسي يتحول من " + card.AssetAccountCode + " → "
                + pv.TargetAccountCaption + "؛ الرصيد الدفتري " + card.Cost.ToString("N2") + " → "
                + pv.CarryingAmount.ToString("N2") + " (مجمع " + accumAfter.ToString("N2") + ").";
        }

        // ---------- reverse: declassification ----------
        private void BuildDeclassifyPreview(FixedAssetCard card, AssetHeldForSaleRequest req, AssetHeldForSalePreview pv)
        {
            // Only a card currently held for sale can be declassified.
            if (!card.IsHeldForSale) { pv.BlockReason = "الأصل غير مبوَّب كمحتفظ به للبيع."; return; }
            // The held sub-phase's origin event holds the true original values.
            DataRow orig = SelectHeldEvent(Db, card.AssetID);
            // This overload returns the newest uncancelled event whose ToStatus is held for sale.
            // Without one, the original accounts and basis are unknown, so the operation blocks.
            if (orig == null) { pv.BlockReason = "لم يُعثر على حدث التبويب الأصلي للأصل." + Environment.NewLine + "صحِّح حالة الكارت قبل الإسقاط."; return; }
            DateTime origMonth = DepreciationScheduleCalculator.MonthStart(Convert.ToDateTime(orig["EffectiveDate"]));
            // A declassification dated in a month before the classification month is refused. The
            // same month is allowed and gives zero notional months.
            if (pv.EffectiveMonth < origMonth)
            { pv.BlockReason = "تاريخ الإسقاط يسبق شهر التبويب (" + DepreciationScheduleCalculator.MonthText(origMonth) + ")."; return; }

            // The From account ids stored at classification are restored. A missing asset account
            // blocks; missing accumulated or expense ids stay 0, and UpdateCardForPosting then
            // keeps the card's current ones.
            pv.RestoreAssetAccountID = orig["FromAssetAccountID"] == DBNull.Value ? 0 : Convert.ToInt32(orig["FromAssetAccountID"]);
            pv.RestoreAccumAccountID = orig["FromAccumDepAccountID"] == DBNull.Value ? 0 : Convert.ToInt32(orig["FromAccumDepAccountID"]);
            pv.RestoreExpenseAccountID = orig["FromDepExpenseAccountID"] == DBNull.Value ? 0 : Convert.ToInt32(orig["FromDepExpenseAccountID"]);
            if (pv.RestoreAssetAccountID <= 0) { pv.BlockReason = "حساب الأصل الأصلي غير مسجَّل في حدث التبويب."; return; }

            // At classification the card's Cost was set to the carrying amount, so Cost minus the
            // provision is the balance the held asset now shows. Example: 6,200 − 1,200 = 5,000.
            decimal notionalBalance = FixedAssetPostingHelpers.RoundMoney(card.Cost - pv.ProvisionBefore);
            decimal origOrigCost, origAccum;
            // The original cost is read back from the basis text that Post wrote into the event
            // notes. Notes without that text give 0 for both figures.
            ParseChangeSummary(Convert.ToString(orig["Notes"]), out origOrigCost, out origAccum);
            // The amount removed at classification is the original cost less the event Amount (the
            // carrying amount then), floored at zero: 10,000 − 6,200 = 3,800.
            decimal reducedAtClassification = FixedAssetPostingHelpers.RoundMoney(Math.Max(0m,
                origOrigCost - Convert.ToDecimal(orig["Amount"] == DBNull.Value ? (object)0m : orig["Amount"])));
            // Notional months run from the classification month to the effective month.
            int monthsSinceAcq = DepreciationScheduleCalculator.MonthsBetween(origMonth, pv.EffectiveMonth);
            // Non-depreciable cards, or a zero useful life, give no notional depreciation.
            // Example: if MonthlyInstallment returns 100 for that cost, residual and life, six
            // months give 600.
            decimal monthlyForKept = card.IsDepreciable && card.UsefulLifeMonths > 0
                ? DepreciationScheduleCalculator.MonthlyInstallment(origOrigCost, card.ResidualValue, card.UsefulLifeMonths)
                : 0m;
            // Notional depreciation is capped at what was still depreciable after classification:
            // 10,000 − residual 0 − 3,800 = 6,200. So it is min(6,200, 600) = 600, and the
            // notional carrying amount is 10,000 − 3,800 − 600 = 5,600.
            decimal capNbvOnly = FixedAssetPostingHelpers.RoundMoney(Math.Max(0m, origOrigCost - card.ResidualValue - reducedAtClassification));
            pv.NotionalDepreciation = FixedAssetPostingHelpers.RoundMoney(
                Math.Min(capNbvOnly, monthlyForKept * Math.Max(0, monthsSinceAcq)));
            pv.NotionalCarrying = FixedAssetPostingHelpers.RoundMoney(Math.Max(0m, origOrigCost - reducedAtClassification - pv.NotionalDepreciation));

            // Measurement = القابلة للاسترداد capped at the notional result.
            pv.Measurement = pv.RecoverableAmount > 0m
                ? Math.Min(pv.NotionalCarrying, pv.RecoverableAmount)
                : pv.NotionalCarrying;
            // With a recoverable amount of 4,500, the measurement is min(5,600, 4,500) = 4,500.
            // With none entered, the notional 5,600 is used.
            if (pv.Measurement < 0m) pv.Measurement = 0m;
            // The result is the absolute gap between the measurement and the current balance:
            // |4,500 − 5,000| = 500. It is a loss because 4,500 is not above 5,000. Equal values
            // give 0, so no result line is added and no role is looked up.
            pv.ResultAmount = FixedAssetPostingHelpers.RoundMoney(Math.Abs(pv.Measurement - notionalBalance));
            pv.ResultIsGain = pv.Measurement > notionalBalance;
            if (pv.ResultAmount > 0m)
            {
                // The gain or loss account is required only when there is a result to post.
                string roleBlock = ResolveResultAccount(card, pv);
                if (roleBlock != null) { pv.BlockReason = roleBlock; return; }
            }

            // The provision is released by dr المخصص; a provision without
            // an account blocks.
            int provAccountId = FixedAssetPostingHelpers.GetPostedRunCount(Db, HasSchema, card.AssetID);
            // The provision account comes from the same GetPostedRunCount lookup as in the
            // reclassification path, with no settings fallback in this direction.
            if (pv.ProvisionBefore > 0m && provAccountId <= 0)
            { pv.BlockReason = "يوجد مخصص انخفاض (" + pv.ProvisionBefore.ToString("N2") + ") بلا حساب مخصص على الكارت."; return; }

            // Lines for the example: debit restored asset 4,500, debit provision 1,200, debit loss
            // 500, credit held-for-sale account 6,200. A gain would be credited after the asset
            // line instead, keeping debits equal to credits.
            var wanted = new List<int> { pv.RestoreAssetAccountID, card.AssetAccountID, provAccountId, pv.ResultAccountID };
            Dictionary<int, string> captions = FixedAssetPostingHelpers.GetAssetCaptions(Db, wanted);
            FixedAssetPostingHelpers.AddImpairmentLine(pv.EntryLines, captions, pv.RestoreAssetAccountID, pv.Measurement, 0m, "إعادة الأصل للاستخدام");
            if (pv.ProvisionBefore > 0m && provAccountId > 0)
                FixedAssetPostingHelpers.AddImpairmentLine(pv.EntryLines, captions, provAccountId, pv.ProvisionBefore, 0m, "إقفال مخصص الانخفاض");
            if (pv.ResultAmount > 0m && !pv.ResultIsGain)
                FixedAssetPostingHelpers.AddImpairmentLine(pv.EntryLines, captions, pv.ResultAccountID, pv.ResultAmount, 0m, "خسارة إعادة القياس");
            FixedAssetPostingHelpers.AddImpairmentLine(pv.EntryLines, captions, card.AssetAccountID, 0m, card.Cost, "إقفال أصول محتفظ بها للبيع");
            if (pv.ResultAmount > 0m && pv.ResultIsGain)
                FixedAssetPostingHelpers.AddImpairmentLine(pv.EntryLines, captions, pv.ResultAccountID, 0m, pv.ResultAmount, "ربح إعادة القياس");

            // Operator supplies the remaining life if known, else the
            // remaining original life from the resume month.
            pv.RemainingMonthsAfter = req.RemainingLifeMonths > 0
                ? req.RemainingLifeMonths
                : Math.Max(0, card.UsefulLifeMonths - DepreciationScheduleCalculator.MonthsBetween(card.ResumeMonthWithoutRuns, pv.EffectiveMonth));

            // RemainingMonthsAfter: a positive value from the request wins. Otherwise it is the
            // card's useful life minus the months from its resume month to the effective month,
            // floored at zero. Post writes a REVISION event only when it is positive and the card
            // is depreciable.
            pv.Infos.Add("الأساس الأصلي: التكلفة " + origOrigCost.ToString("N2")
                + "، والمخفَّض عند التبويب " + reducedAtClassification.ToString("N2") + "؛ إهلاك مفترض "
                + pv.NotionalDepreciation.ToString("N2") + " (" + monthsSinceAcq.ToString(CultureInfo.InvariantCulture)
                + " شهر) ⇒ دفتري مفترض " + pv.NotionalCarrying.ToString("N2") + ".");
            if (pv.RecoverableAmount > 0m)
                pv.Infos.Add("مبلغ الاسترداد الذي أدخله المستخدم: " + pv.RecoverableAmount.ToString("N2")
                    + " ⇒ القياس " + pv.Measurement.ToString("N2") + " (IAS 16.55).");
            pv.Infos.Add("قياس الإعادة " + pv.Measurement.ToString("N2")
                + "؛ الإهلاك يستأنف على " + pv.RemainingMonthsAfter.ToString(CultureInfo.InvariantCulture)
                + " شهراً من " + DepreciationScheduleCalculator.MonthText(pv.EffectiveMonth) + ".");
            pv.CardChangeSummary = "كارت الأصل: الحساب القياسي يعود من " + card.AssetAccountCode
                + "؛ الرصيد الدفتري " + card.Cost.ToString("N2") + " → " + pv.Measurement.ToString("N2") + ".";
        }

        // ---------- shared: catch-up months ----------
        private string ComputeCatchUp(FixedAssetCard card, AssetHeldForSalePreview pv)
        {
            // Returns null both when nothing needs catching up and when catch-up figures were
            // filled; only a non-null return is a block. Non-depreciable cards, or cards with a
            // zero installment or base, keep zero catch-up.
            if (!card.IsDepreciable || card.MonthlyInstallment <= 0m || card.DepreciableBase <= 0m)
                return null; // non-depreciable / zeroed card: nothing to catch up; marking still allowed
            // Window example: for an effective month of March in a fiscal year starting in
            // January, monthBefore is February and floorStart is January.
            var fys = _assets.LoadFiscalYears();
            AssetFiscalYearInfo eventFy = FixedAssetService.FindFiscalYearForDate(fys, pv.EffectiveMonth);
            DateTime monthBefore = pv.EffectiveMonth.AddMonths(-1);
            // The lower bound is the system floor month when SystemFloorMonth gives one; otherwise
            // it is the event fiscal year's start month, or the effective month when no fiscal
            // year matches.
            DateTime floorMonth = FixedAssetService.SystemFloorMonth(fys) ?? DepreciationScheduleCalculator.MonthStart(
                eventFy != null ? eventFy.StartDate : pv.EffectiveMonth);
            // Catch-up starts at the card's resume month, raised to the floor. A resume month
            // after monthBefore means every month up to the event is already covered.
            DateTime resume = card.ResumeMonthWithoutRuns;
            if (resume < floorMonth) resume = floorMonth;
            if (resume > monthBefore)
            {
                pv.Infos.Add("الإهلاك مغطى حتى الشهر الذي سبق " + DepreciationScheduleCalculator.MonthText(pv.EffectiveMonth) + "؛ لا متأخرات.");
                return null;
            }
            // Months that already have posted runs are skipped, so gaps between posted months are
            // still caught up.
            HashSet<ValueTuple<int, int>> posted = _assets.GetPostedPeriodSet(card.AssetID);
            DateTime floorStart = DepreciationScheduleCalculator.MonthStart(
                eventFy != null ? eventFy.StartDate : pv.EffectiveMonth);
            var catchUpSkip = new List<ValueTuple<DateTime, string>>();
            var missed = new List<DateTime>();
            // running starts at the accumulated total, so MonthAmount sees what has already been
            // charged; each accepted month is added before the next one is evaluated.
            decimal running = card.OpeningAccumDep + pv.PostedRunsTotal;
            for (DateTime m = resume; m <= monthBefore; m = m.AddMonths(1))
            {
                if (posted.Contains(new ValueTuple<int, int>(m.Year, m.Month))) continue;
                // Months before the event fiscal year's start cannot go into this entry. If their
                // fiscal year is found and still open they are collected as a block; if it is
                // closed or not found they are only reported as missed. With resume in November
                // and a January start, November and December fall here.
                if (m < floorStart)
                {
                    AssetFiscalYearInfo mf = FixedAssetService.FindFiscalYearForDate(fys, m);
                    if (mf != null && !mf.IsClosed) catchUpSkip.Add(new ValueTuple<DateTime, string>(m, mf.Name));
                    else missed.Add(m);
                    continue;
                }
                decimal inst = DepreciationScheduleCalculator.MonthAmount(card, running, m);
                // A month for which MonthAmount returns zero or less is skipped, and no catch-up
                // month is recorded for it.
                if (inst <= 0m) continue;
                pv.CatchUpMonths.Add(new ValueTuple<int, int, decimal>(m.Year, m.Month, inst));
                pv.CatchUpDepreciation += inst;
                running += inst;
            }
            // Any month in an open earlier fiscal year blocks the whole operation and discards the
            // catch-up already gathered, so no partial figures reach the preview. The message
            // names the first and last blocked months and the fiscal year of the last.
            if (catchUpSkip.Count > 0)
            {
                pv.CatchUpMonths.Clear();
                pv.CatchUpDepreciation = 0m;
                return "يوجد " + catchUpSkip.Count + " شهر إهلاك متأخر يقع في سنة مالية سابقة مفتوحة ("
                    + DepreciationScheduleCalculator.MonthText(catchUpSkip.First().Item1) + " إلى "
                    + DepreciationScheduleCalculator.MonthText(catchUpSkip.Last().Item1) + "، "
                    + catchUpSkip.Last().Item2 + "): رحِّل إهلاكها في سنتها المالية"
                    + Environment.NewLine
                    + "ثم أعِد العملية.";
            }
            // Missed months in closed or unknown years only produce a warning note; they never
            // block.
            if (missed.Count > 0)
                pv.Infos.Add("⚠ أشهر إهلاك من "
                    + DepreciationScheduleCalculator.MonthText(missed.First()) + " إلى "
                    + DepreciationScheduleCalculator.MonthText(missed.Last())
                    + " تسبق بداية السنة المالية للحدث ولا تُرحَّل هنا.");
            if (pv.CatchUpMonths.Count > 0)
                pv.Infos.Add("متأخرات الإهلاك قبل الحدث: من " + DepreciationScheduleCalculator.MonthText(pv.CatchUpMonths.First().Item1, pv.CatchUpMonths.First().Item2)
                    + " إلى " + DepreciationScheduleCalculator.MonthText(pv.CatchUpMonths.Last().Item1, pv.CatchUpMonths.Last().Item2)
                    + " (" + pv.CatchUpMonths.Count + " شهر) بمجموع " + pv.CatchUpDepreciation.ToString("N2")
                    + " — تُرحَّل بالطريقة ذاتها.");
            return null;
        }

        // ---------- destination account ----------
        private string ResolveTargetAccount(int accountId, FixedAssetCard card, AssetHeldForSalePreview pv)
        {
            // Returns null on success after storing the target id and caption; any text is the
            // block reason. An id of 0 or less means no account was chosen.
            if (accountId <= 0) return "لم يُحدَّد حساب المحتفظ به للبيع.";
            // The target must differ from the card's asset and accumulated depreciation accounts,
            // because the entry credits the first and debits the second.
            if (accountId == card.AssetAccountID || accountId == card.AccumDepAccountID)
                return "حساب المحتفظ به للبيع لا يمكن أن يكون حساب الأصل أو حساب مجمع الإهلاك.";
            DataTable dtAcc = new DataTable();
            Db.GetData(
                "SELECT a.AccName, a.Type, a.IsLeaf, a.IsCurrency, ct.TypeName "
              + "FROM tblAccounts a LEFT JOIN tblAccountsTypes ct ON ct.TypeCode = a.Type WHERE a.AccID = @ID",
                new[] { new MySqlParameter("@ID", MySqlDbType.Int32) { Value = accountId } }, dtAcc);
            // The chosen account must exist in the chart.
            if (dtAcc.Rows.Count == 0) return "حساب المحتفظ به للبيع المحدد غير موجود.";
            string accName = (Convert.ToString(dtAcc.Rows[0]["AccName"]) ?? string.Empty).Trim();
            if (Convert.ToInt32(dtAcc.Rows[0]["IsLeaf"]) == 1)
                return "حساب المحتفظ به للبيع «" + accName + "» ليس حساباً فرعياً.";

            // A name that does not match the chart's held-for-sale entry only adds a warning, not
            // a block. Any exception raised by the match is treated as no match.
            bool isManualHeld;
            try { isManualHeld = RalveDor.AppClasses.Accounts.Chart.UasChartMap.FixedAssets.HeldForSale
                    .Matches(accName); }
            catch (Exception) { isManualHeld = false; }
            if (!isManualHeld)
                pv.Warnings.Add("حساب «" + accName + "» ليس «أصول مبوبة كمحتفظ بها للبيع» في شجرة UAS"
                    + " — تأكد أن التصنيف المحاسبي المقصود هو هذا.");
            pv.TargetAccountID = accountId;
            // The caption is the account name plus its type name. When the LEFT JOIN finds no type
            // row, Convert.ToString turns DBNull into an empty string.
            pv.TargetAccountCaption = accName + " — " + Convert.ToString(dtAcc.Rows[0]["TypeName"]);
            return null;
        }

        // ---------- write-down side: loss role + provision account ----------
        private string ResolveImpairmentAccounts(FixedAssetCard card, AssetHeldForSaleRequest req, AssetHeldForSalePreview pv)
        {
            // The impairment-loss role must resolve to a positive account id. Otherwise the block
            // text from ResolvePostingAccount is returned unchanged.
            int losAccountId; string losBlock;
            losAccountId = AssetImpairmentRoles.ResolvePostingAccount(_posting,
                AssetImpairmentRoles.RoleImpairmentLoss, out losBlock);
            if (losAccountId <= 0) return losBlock;
            pv.ResultRoleKey = AssetImpairmentRoles.RoleImpairmentLoss;
            pv.ResultAccountID = losAccountId;
            // A provision account chosen in the request wins. An id of 0 or less falls back to the
            // provision posting role, and an unresolved role blocks with a message naming it.
            int provAccountId = req.ProvisionAccountID;
            if (provAccountId <= 0)
            {
                string provBlock;
                provAccountId = AssetImpairmentRoles.ResolvePostingAccount(_posting,
                    AssetImpairmentRoles.RoleProvision, out provBlock);
                if (provAccountId <= 0)
                    return "الدور «" + AssetImpairmentRoles.RoleCaption(AssetImpairmentRoles.RoleProvision)
                        + "» غير مسجل في إعدادات الترحيل ولا مُحدَّد في نموذج الحالة مع أن القياس الجديد أقل من الدفتري "
                        + "(IAS 36.59) — سجِّل هذا الدور في «دفتر الأستاذ ← إعدادات الترحيل» ثم أعِد العملية.";
            }
            // The provision account is checked with the same query as the target account, and
            // stored on the preview only after both checks pass.
            DataTable dt = new DataTable();
            Db.GetData(
                "SELECT a.AccName, a.Type, a.IsLeaf, a.IsCurrency, ct.TypeName "
              + "FROM tblAccounts a LEFT JOIN tblAccountsTypes ct ON ct.TypeCode = a.Type WHERE a.AccID = @ID",
                new[] { new MySqlParameter("@ID", MySqlDbType.Int32) { Value = provAccountId } }, dt);
            if (dt.Rows.Count == 0) return "حساب مجمع خسائر الانخفاض المُختار غير موجود.";
            if (Convert.ToInt32(dt.Rows[0]["IsLeaf"]) == 1)
                return "حساب مجمع خسائر الانخفاض «" + Convert.ToString(dt.Rows[0]["AccName"]) + "» ليس حساباً فرعياً.";
            pv.ProvisionAccountID = provAccountId;
            pv.ProvisionAccountCaption = Convert.ToString(dt.Rows[0]["AccName"]) + " — " + Convert.ToString(dt.Rows[0]["TypeName"]);
            return null;
        }

        // ---------- declassification result: gain or loss role ----------
        private string ResolveResultAccount(FixedAssetCard card, AssetHeldForSalePreview pv)
        {
            // A gain uses the impairment-reversal-gain role and a loss the disposal-loss role.
            // Both are resolved without extra context arguments, and an unresolved rule blocks.
            string roleKey = pv.ResultIsGain ? "IMPAIRMENT_REVERSAL_GAIN" : "ASSET_DISPOSAL_LOSS";
            PostingAccountSettingsService.PostingRuleResolution resolution = _posting.GetRuleResolution(roleKey, 0, null, false);
            if (resolution == null || !resolution.IsResolved)
                return "الدور «" + (pv.ResultIsGain ? AssetImpairmentRoles.RoleCaption(roleKey) : AssetDisposalCategories.RoleCaption(roleKey))
                    + "» غير مسجل في إعدادات الترحيل.";
            // The result line posts to the resolution's EffectiveAccountID.
            pv.ResultAccountID = resolution.EffectiveAccountID;
            pv.ResultRoleKey = roleKey;
            pv.Infos.Add(pv.ResultIsGain
                ? "ربح إعادة القياس يُرحَّل إلى حساب عكس خسائر الانخفاض."
                : "خسارة إعادة القياس تُرحَّل إلى حساب خسائر الاستبعاد.");
            return null;
        }

        // ==================================================================
        //  Posting
        // ==================================================================
        public AssetImpairmentPostResult Post(AssetHeldForSaleRequest req, int userId)
        {
            // Returns a result object instead of throwing. Failures marked as user-facing
            // validation return their own message; any other exception is logged and reported with
            // the diagnostic text, if any.
            var result = new AssetImpairmentPostResult();
            if (req == null) { result.Message = "لم تُحدَّد بيانات العملية."; return result; }
            try
            {
                if (!HasSchema) { result.Message = "جداول أحداث الأصول الثابتة غير محدَّثة؛ لا يمكن الترحيل."; return result; }
                // Regs supplies the database access that owns the transaction and also posts the
                // journal entry, so everything inside InTransaction commits or rolls back
                // together.
                var reg = new Regs();
                DatabaseAccess regDb = reg.xClsDb;
                regDb.InConnection(() => regDb.InTransaction((conn, tx) =>
                {
                    // The card is loaded through the transaction here, while the preview below
                    // reads through the service's own access.
                    FixedAssetCard card = FixedAssetPostingHelpers.LoadFixedAssetCard(conn, tx, req.AssetID);
                    if (card == null) throw new InvalidOperationException("كارت الأصل غير موجود.");

                    // Revalidation before posting (all-or-nothing).
                    AssetHeldForSalePreview pv = BuildPreview(req);
                    // The preview is rebuilt from the request rather than taken from the screen,
                    // so any change since the preview is caught. The exception is marked
                    // user-facing so that the catch returns its text.
                    if (!pv.CanPost) throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(pv.BlockReason));
                    // The period is checked again against the fiscal year, this time within the
                    // transaction.
                    reg.EnsurePostingPeriodOpen(pv.FiscalYearID, req.EffectiveDate.Date, tx);

                    // The original basis is stored with the event so the
                    // declassification and the cancel path can restore it.
                    string basis = "[HFS_BASIS] Cost=" + card.Cost.ToString("0.00##", CultureInfo.InvariantCulture)
                        + ";Accum=" + card.OpeningAccumDep.ToString("0.00##", CultureInfo.InvariantCulture) + ";"
                        + (card.OpeningAccumAsOf.HasValue
                            ? "AccumAsOf=" + card.OpeningAccumAsOf.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ";"
                            : string.Empty);
                    // Basis example: "[HFS_BASIS] Cost=10000.00;Accum=2000.00;", plus an AccumAsOf
                    // date when the card has one; ParseChangeSummary reads it back. These are
                    // pre-event values, because the card is updated last. The basis comes first,
                    // so trimming to 500 characters cuts user notes before it.
                    string eventNote = basis + " | " + (req.IsDeclassify ? "إسقاط الاعتراف" : "تبويب كمحتفظ به للبيع")
                        + (string.IsNullOrWhiteSpace(req.Notes) ? string.Empty : "؛ " + req.Notes.Trim());

                    // Both directions record this event kind; ToStatus separates them, Active for
                    // a declassification and held-for-sale for a reclassification. Amount is the
                    // carrying amount for a reclassification and the measurement for a
                    // declassification.
                    long eventId = FixedAssetPostingHelpers.InsertAssetEvent(conn, tx, new FixedAssetPostingHelpers.AssetEventRecord
                    {
                        AssetID = card.AssetID,
                        Kind = AssetEvent.HeldForSale,
                        EffectiveDate = req.EffectiveDate.Date,
                        Amount = req.IsDeclassify ? pv.Measurement : pv.CarryingAmount,
                        FromAssetAccountID = card.AssetAccountID,
                        ToAssetAccountID = req.IsDeclassify ? pv.RestoreAssetAccountID : pv.TargetAccountID,
                        FromAccumDepAccountID = card.AccumDepAccountID,
                        FromDepExpenseAccountID = card.DepExpenseAccountID,
                        FromStatus = AssetCardStatus.Normalize(card.Status),
                        ToStatus = req.IsDeclassify ? AssetCardStatus.Active : AssetEvent.HeldForSale,
                        Notes = FixedAssetService.TrimToLength(eventNote, 500),
                        UserID = userId
                    });

                    // The extra events are written only when needed. Their ids stay 0 otherwise,
                    // and are still passed to DeleteEventsByIds below.
                    long provisionEventId = 0L;
                    if (pv.ProvisionBefore > 0m)
                        provisionEventId = FixedAssetPostingHelpers.InsertAssetEvent(conn, tx, new FixedAssetPostingHelpers.AssetEventRecord
                        {
                            AssetID = card.AssetID,
                            Kind = "IMPAIRMENT_RECLASS",
                            EffectiveDate = req.EffectiveDate.Date,
                            Amount = pv.ProvisionBefore,
                            FromAssetAccountID = card.AssetAccountID,
                            ToAccumDepAccountID = FixedAssetPostingHelpers.GetPostedRunCount(Db, HasSchema, card.AssetID),
                            FromStatus = AssetCardStatus.Normalize(card.Status),
                            Notes = FixedAssetService.TrimToLength("نقل مخصص الانخفاض "
                                + (req.IsDeclassify ? "عند إسقاط التبويب" : "عند التبويب كمحتفظ به للبيع") + ".", 500),
                            UserID = userId
                        });

                    // The write-down event applies only to the reclassification direction and
                    // records the provision account as its target.
                    long writeDownEventId = 0L;
                    if (!req.IsDeclassify && pv.WriteDown > 0m)
                        writeDownEventId = FixedAssetPostingHelpers.InsertAssetEvent(conn, tx, new FixedAssetPostingHelpers.AssetEventRecord
                        {
                            AssetID = card.AssetID,
                            Kind = "IMPAIRMENT",
                            EffectiveDate = req.EffectiveDate.Date,
                            Amount = pv.WriteDown,
                            FromAssetAccountID = card.AssetAccountID,
                            ToAccumDepAccountID = pv.ProvisionAccountID,
                            FromStatus = AssetCardStatus.Normalize(card.Status),
                            Notes = FixedAssetService.TrimToLength("خسارة انخفاض عند التبويب كمحتفظ به للبيع.", 500),
                            UserID = userId
                        });

                    // Declassifying a depreciable card with a positive remaining life adds a
                    // REVISION event. It carries the new life, the unchanged residual and an
                    // annual rate derived from the remaining months.
                    long revisionEventId = 0L;
                    if (req.IsDeclassify && pv.RemainingMonthsAfter > 0 && card.IsDepreciable)
                        revisionEventId = FixedAssetPostingHelpers.InsertAssetEvent(conn, tx, new FixedAssetPostingHelpers.AssetEventRecord
                        {
                            AssetID = card.AssetID,
                            Kind = "REVISION",
                            EffectiveDate = req.EffectiveDate.Date,
                            UsefulLifeMonthsAfter = pv.RemainingMonthsAfter,
                            ResidualValueAfter = card.ResidualValue,
                            AnnualRateAfter = DepreciationScheduleCalculator.AnnualRatePercent(pv.RemainingMonthsAfter),
                            DepreciationMethodAfter = card.EffectiveMethod,
                            FromAssetAccountID = card.AssetAccountID,
                            FromAccumDepAccountID = card.AccumDepAccountID,
                            FromDepExpenseAccountID = card.DepExpenseAccountID,
                            FromStatus = AssetCardStatus.Normalize(card.Status),
                            Notes = FixedAssetService.TrimToLength("مراجعة العمر الإنتاجي بعد إسقاط التبويب: "
                                + pv.RemainingMonthsAfter.ToString(CultureInfo.InvariantCulture) + " شهراً.", 500),
                            UserID = userId
                        });

                    // Each preview line becomes one journal line, numbered from 1 in the preview's
                    // order and tagged with the asset name, code and cost center.
                    int lineNo = 1;
                    var entryLines = pv.EntryLines.Select(l => new Regs.RegPostingLine
                    {
                        AccID = l.AccountID,
                        Debit = l.Debit,
                        Credit = l.Credit,
                        RegType = "ASSET",
                        Notes = FixedAssetService.TrimToLength(l.Note + " — " + card.AssetName + " (" + card.AssetCode + ")", 500),
                        NoPaper = card.AssetCode,
                        LineNo = lineNo++,
                        CostCenterID = card.CostCenterID
                    }).ToList();

                    // The head note carries the marker from AssetEntryOwnership that ties the
                    // entry to this asset and event. User notes are appended only as far as the
                    // 500-character total allows.
                    string headNote = (req.IsDeclassify ? "تقرير إسقاط الاعتراف — " : "تصنيف أصل ثابت كمحتفظ به للبيع — ")
                        + FixedAssetService.TrimToLength(card.AssetName, 100) + " (" + card.AssetCode + ") — " + req.EffectiveDate.ToString("yyyy-MM-dd")
                        + " | " + AssetEntryOwnership.EventMarkerFor(card.AssetID, eventId);
                    string extraNote = string.IsNullOrWhiteSpace(req.Notes) ? string.Empty : "؛ " + req.Notes.Trim();
                    string fullRegNote = headNote + (extraNote.Length != 0
                        ? FixedAssetService.TrimToLength(extraNote, Math.Max(0, 500 - headNote.Length)) ?? string.Empty
                        : string.Empty);

                    // The entry is posted inside the transaction with journal type 6, the same
                    // code passed to the cash-flow sync. A non-positive id aborts everything.
                    int regHeadId = reg.PostFromLines(ClsMain.Instance.GetRefCode(), 6,
                        fullRegNote, "قيد تصنيف أصل ثابت محتفظ به للبيع", userId, pv.FiscalYearID,
                        card.CostCenterID, req.EffectiveDate.Date, entryLines, false, tx);
                    if (regHeadId <= 0) throw new InvalidOperationException("فشل ترحيل قيد التصنيف/الإسقاط.");
                    string regHeadCode = reg.RegHeadCode ?? string.Empty;

                    // Called with the new entry id and every event id written above, including the
                    // zero ids of events that were not created.
                    FixedAssetPostingHelpers.DeleteEventsByIds(conn, tx, regHeadId,
                        new long[] { eventId, revisionEventId, provisionEventId, writeDownEventId });
                    new CashFlowSyncService().SyncAfterSaveOrUpdate(regHeadId, 6,
                        CashFlowSyncService.ResolveSourceModule(6), (long)card.AssetID, tx);

                    if (!req.IsDeclassify)
                    {
                        // Catch-up months as posted runs, then the accumulated
                        // depreciation leaves the card in the effective month.
                        foreach (var (y, m, amount) in pv.CatchUpMonths)
                            InsertDepreciationRun(conn, tx, card.AssetID, y, m, pv.FiscalYearID, regHeadId, amount, userId);
                        // Example: posted runs 1,000 plus catch-up 500 give a run of −1,500 in the
                        // effective month. Run totals then net to zero for a card whose Cost now
                        // holds the carrying amount and whose opening accumulated depreciation is
                        // reset to 0. Every run carries the entry id, which is how Undo finds it.
                        decimal closedRuns = FixedAssetPostingHelpers.RoundMoney(pv.PostedRunsTotal + pv.CatchUpDepreciation);
                        if (closedRuns > 0m)
                            InsertDepreciationRun(conn, tx, card.AssetID, pv.EffectiveMonth.Year, pv.EffectiveMonth.Month,
                                pv.FiscalYearID, regHeadId, -closedRuns, userId);
                    }
                    else
                    {
                        // Anchor run: depreciation resumes from the effective month.
                        DateTime priorMonth = pv.EffectiveMonth.AddMonths(-1);
                        // The zero run is skipped when the month before already has a posted run.
                        if (!_assets.GetPostedPeriodSet(card.AssetID).Contains(new ValueTuple<int, int>(priorMonth.Year, priorMonth.Month)))
                            InsertDepreciationRun(conn, tx, card.AssetID, priorMonth.Year, priorMonth.Month,
                                pv.FiscalYearID, regHeadId, 0m, userId);
                    }

                    // The card is updated last, after every read of its pre-event values.
                    UpdateCardForPosting(conn, tx, card, pv, req);

                    result.Success = true;
                    result.EventID = eventId;
                    result.RevisionEventID = revisionEventId;
                    result.RegHeadID = regHeadId;
                    result.RegHeadCode = regHeadCode;
                    result.Message = (req.IsDeclassify ? "تم ترحيل إسقاط الاعتراف" : "تم تصنيف الأصل كمحتفظ به للبيع")
                        + " — الأصل " + card.AssetCode + " — " + card.AssetName + "." + Environment.NewLine
                        + "رقم القيد: " + regHeadCode + Environment.NewLine + pv.CardChangeSummary;

                    // The audit row is written in the same transaction, so it is rolled back
                    // together with the posting.
                    new AuditTrailService(conn, tx).Log(AuditActionPosted, "FixedAsset",
                        Convert.ToString(eventId),
                        (req.IsDeclassify ? "إسقاط الاعتراف" : "مُبوَّب كمحتفظ به للبيع") + "؛ الأصل: " + card.AssetName
                        + " - " + card.AssetCode + "؛ التاريخ: " + req.EffectiveDate.ToString("yyyy-MM-dd")
                        + "؛ " + pv.CardChangeSummary + "؛ رقم القيد " + regHeadCode,
                        userId, pv.FiscalYearID);
                }));
                // Success is set only inside the transaction callback. A failure anywhere there
                // leaves it false and ends in one of the catches.
                return result;
            }
            catch (OperationCanceledException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                string diag = MelroliaErrorHandling.LogException(
                    ex, MelroliaErrorCategory.Accounting, "ترحيل التبويب كمحتفظ به للبيع",
                    null, "الأصول الثابتة", "كارت الأصل", null, null, null, MelroliaErrorSeverity.Error);
                result.Message = "تعذَّر ترحيل العملية."
                    + (string.IsNullOrWhiteSpace(diag) ? string.Empty : Environment.NewLine + "(تفاصيل النظام: " + diag + ")");
                return result;
            }
        }

        /// <summary>
        /// Rewrites the card for its new phase. The asset and credit account become the target or
        /// restored account, Cost becomes the carrying amount or the measurement, and opening
        /// accumulated depreciation is zeroed. After the reclassification example, Cost is 6,200
        /// with no accumulated balance.
        /// </summary>
        private void UpdateCardForPosting(MySqlConnection conn, MySqlTransaction tx, FixedAssetCard card,
            AssetHeldForSalePreview pv, AssetHeldForSaleRequest req)
        {
            bool hasEvent = _assets.HasExtendedColumns;
            var sets = new List<string> { "AssetAccountID = @A", "CreditAccID = @A", "OpeningAccumDep = 0", "Cost = @V" };
            var ps = new List<MySqlParameter>
            {
                new MySqlParameter("@ID", MySqlDbType.Int32) { Value = card.AssetID },
                new MySqlParameter("@A", MySqlDbType.Int32) { Value = req.IsDeclassify ? pv.RestoreAssetAccountID : pv.TargetAccountID },
                new MySqlParameter("@V", MySqlDbType.Decimal) { Value = req.IsDeclassify ? pv.Measurement : pv.CarryingAmount }
            };
            // Accumulated and expense accounts are restored only on declassification, and only
            // when both stored ids are positive; a reclassification keeps the card's current ones.
            if (req.IsDeclassify && pv.RestoreAccumAccountID > 0 && pv.RestoreExpenseAccountID > 0)
            {
                sets.Add("AccumDepAccountID = @AC");
                sets.Add("DepExpenseAccountID = @ID2");
                ps.Add(new MySqlParameter("@AC", MySqlDbType.Int32) { Value = pv.RestoreAccumAccountID });
                ps.Add(new MySqlParameter("@ID2", MySqlDbType.Int32) { Value = pv.RestoreExpenseAccountID });
            }
            // Status is written, and OpeningAccumAsOf cleared, only when the card table has the
            // extended columns.
            if (hasEvent)
            {
                sets.Add("Status = @S");
                sets.Add("OpeningAccumAsOf = NULL");
                ps.Add(new MySqlParameter("@S", MySqlDbType.VarString) { Value = req.IsDeclassify ? AssetCardStatus.Active : AssetEvent.HeldForSale });
            }
            using (var cmd = new MySqlCommand("UPDATE tblFixedAssets SET " + string.Join(", ", sets) + " WHERE AssetID = @ID", conn, tx))
            {
                cmd.Parameters.AddRange(ps.ToArray());
                if (cmd.ExecuteNonQuery() < 0) throw new InvalidOperationException("تعذَّر تحديث كارت الأصل.");
            }
        }

        /// <summary>
        /// Writes one run row tied to the journal entry. The amount may be positive (catch-up),
        /// negative (closing) or zero (anchor). AddWithValue lets each parameter's type follow its
        /// .NET value.
        /// </summary>
        private static void InsertDepreciationRun(MySqlConnection conn, MySqlTransaction tx, int assetId, int year, int month,
            int fiscalYearId, int regHeadId, decimal amount, int userId)
        {
            using (var cmd = new MySqlCommand(
                "INSERT INTO tblAssetDepreciationRuns (AssetID, RunYear, RunMonth, FiscalYearID, RegHeadID, DepAmount, UserID) "
              + "VALUES (@A, @Y, @M, @FY, @R, @Amt, @U)", conn, tx))
            {
                cmd.Parameters.AddWithValue("@A", assetId);
                cmd.Parameters.AddWithValue("@Y", year);
                cmd.Parameters.AddWithValue("@M", month);
                cmd.Parameters.AddWithValue("@FY", fiscalYearId);
                cmd.Parameters.AddWithValue("@R", regHeadId);
                cmd.Parameters.AddWithValue("@Amt", amount);
                cmd.Parameters.AddWithValue("@U", userId);
                cmd.ExecuteNonQuery();
            }
        }

        // ==================================================================
        //  Cancel (full restoration)
        //  IAS 8.5 — a wrong reclass is corrected only by a mirrored reversal
        //  with the reclass date; the card and the event are restored.
        // ==================================================================
        public AssetImpairmentPostResult Undo(long eventId, int userId, string reason)
        {
            // Validates the request and then rejects an event that is missing, of another kind,
            // already cancelled, not the newest live event of its kind, or followed by a later
            // blocking row. In one transaction it then posts a mirrored reversal (unless one
            // exists), deletes the entry's runs, restores the card and marks the event cancelled.
            var result = new AssetImpairmentPostResult { EventID = eventId };
            if (eventId <= 0) { result.Message = "رقم الحدث غير محدَّد."; return result; }
            // A reason is required; it goes into the reversal note, the event update and the audit
            // log.
            if (string.IsNullOrWhiteSpace(reason)) { result.Message = "سبب التراجع مطلوب."; return result; }
            if (!HasSchema) { result.Message = "جداول أحداث الأصول الثابتة غير موجودة في قاعدة البيانات."; return result; }
            try
            {
                var reg = new Regs();
                DatabaseAccess regDb = reg.xClsDb;
                // The checks run on the connection before the transaction opens. A failed check
                // sets the message and returns, leaving Success false.
                regDb.InConnection(() =>
                {
                    DataTable dt = new DataTable();
                    regDb.GetData(
                        "SELECT EventID, Kind, AssetID, EffectiveDate, Amount, RegHeadID, RevisionEventID, CancelledDate, Notes, "
                      + " FromAssetAccountID, FromAccumDepAccountID, FromDepExpenseAccountID, FromStatus "
                      + "FROM tblFixedAssetEvents WHERE EventID = @ID",
                        new[] { new MySqlParameter("@ID", MySqlDbType.Int64) { Value = eventId } }, dt);
                    if (dt.Rows.Count == 0) { result.Message = "الحدث غير موجود."; return; }
                    DataRow row = dt.Rows[0];
                    if (Convert.ToString(row["Kind"]) != AssetEvent.HeldForSale)
                    { result.Message = "الحدث ليس تبويباً كمحتفظ به للبيع."; return; }
                    if (row["CancelledDate"] != DBNull.Value)
                    { result.Message = "تم التراجع عن الحدث مسبقاً بتاريخ " + Convert.ToDateTime(row["CancelledDate"]).ToString("yyyy-MM-dd") + "."; return; }
                    int assetId = Convert.ToInt32(row["AssetID"]);
                    DateTime ep = Convert.ToDateTime(row["EffectiveDate"]).Date;
                    int regHeadId = row["RegHeadID"] == DBNull.Value ? 0 : Convert.ToInt32(row["RegHeadID"]);
                    // This overload matches on kind only, and Post writes that kind in both
                    // directions. So only the newest live event can be cancelled, and a
                    // declassification must be undone before the reclassification it followed.
                    DataRow active = SelectHeldEvent(regDb, assetId, AssetEvent.HeldForSale);
                    if (active != null && Convert.ToInt64(active["EventID"]) != eventId)
                    { result.Message = "يوجد حدث تبويب أحدث بتاريخ " + Convert.ToDateTime(active["EffectiveDate"]).ToString("yyyy-MM-dd") + "؛ تراجع عنه أولاً."; return; }
                    // The provision balance and the asset row are read next. A row with a
                    // different entry, dated on or after this event, blocks only while the balance
                    // is positive. A row whose RegHeadID equals this event's entry is treated as
                    // this event's own.
                    decimal accumulatedExisting = FixedAssetPostingHelpers.GetAssetImpairmentBalance(regDb, true, assetId);
                    DataRow laterActive = FixedAssetPostingHelpers.GetAssetRow(regDb, assetId);
                    bool ownEventCover = laterActive != null
                                         && regHeadId > 0
                                         && laterActive["RegHeadID"] != DBNull.Value
                                         && Convert.ToInt32(laterActive["RegHeadID"]) == regHeadId;
                    if (laterActive != null && !ownEventCover && Convert.ToDateTime(laterActive["EffectiveDate"]).Date >= ep && accumulatedExisting > 0m)
                    {
                        result.Message = "يوجد حدث لاحق ساري بتاريخ " + Convert.ToDateTime(laterActive["EffectiveDate"]).ToString("yyyy-MM-dd")
                            + " بعد هذا الحدث." + Environment.NewLine + "تراجع عن الأحداث اللاحقة بالترتيب العكسي.";
                        return;
                    }
                    string existingReversal = null;
                    DateTime reversalDate = ep;
                    // CheckEventReversible fills the reversal date, entry code and any existing
                    // reversal code; non-null text blocks. Events without an entry skip it and
                    // keep the event date as the reversal date.
                    if (regHeadId > 0)
                    {
                        string regHeadCode;
                        string cfBlock = FixedAssetPostingHelpers.CheckEventReversible(regDb, regHeadId, out reversalDate, out regHeadCode, out existingReversal);
                        result.RegHeadCode = regHeadCode;
                        if (cfBlock != null) { result.Message = cfBlock; return; }
                    }

                    // Reversal is posted INSIDE the transaction: a failure
                    // rolls the whole cancellation back atomically.
                    long reversalId = 0;
                    string reversalCode = string.Empty;
                    regDb.InTransaction((conn, tx) =>
                    {
                        FixedAssetCard card = FixedAssetPostingHelpers.LoadFixedAssetCard(conn, tx, assetId);
                        if (card == null) throw new InvalidOperationException("كارت الأصل غير موجود.");
                        // An existing reversal is not posted again, but the card is still restored
                        // and the event still marked.
                        if (regHeadId > 0 && string.IsNullOrWhiteSpace(existingReversal))
                            reversalId = new ReversalEntryService().PostReversalMirrored(
                                regHeadId, userId, "عكس قيد تبويب محتفظ به للبيع: " + reason.Trim(),
                                tx, out reversalCode, true, "تصحيح: ");
                        if (regHeadId > 0)
                        {
                            // Deleting by entry id removes every run Post wrote with it: the
                            // catch-up months, the negative closing run and the zero anchor run.
                            using (var cmd = new MySqlCommand("DELETE FROM tblAssetDepreciationRuns WHERE RegHeadID = @R", conn, tx))
                            { cmd.Parameters.AddWithValue("@R", regHeadId); cmd.ExecuteNonQuery(); }
                        }
                        // The card is restored before the event is marked, both in the same
                        // transaction as the reversal.
                        RestoreCardAfterCancel(conn, tx, card, row);
                        FixedAssetPostingHelpers.UpdateAssetEvent(conn, tx, eventId, regHeadId, userId, reason, reversalId);

                        new AuditTrailService(conn, tx).Log(AuditActionCancelled, "FixedAsset",
                            Convert.ToString(eventId),
                            "التراجع عن التبويب؛ الأصل: " + card.AssetName + " - " + card.AssetCode + "؛ السبب: " + reason.Trim()
                            + (reversalId > 0 ? "؛ عكس مرآة " + reversalCode : string.Empty),
                            userId);
                    });
                    // Success is set after the transaction returns. The message adds the new
                    // reversal code and date, or the code of the reversal that already existed.
                    result.Success = true;
                    result.Message = "تم التراجع عن الحدث."
                        + (reversalId > 0
                            ? Environment.NewLine + "قيد العكس: " + reversalCode + " بتاريخ " + reversalDate.ToString("yyyy-MM-dd") + "."
                            : !string.IsNullOrWhiteSpace(existingReversal)
                                ? Environment.NewLine + "قيد العكس موجود مسبقاً: " + existingReversal + "."
                                : string.Empty);
                });
                return result;
            }
            catch (OperationCanceledException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                string diag = MelroliaErrorHandling.LogException(
                    ex, MelroliaErrorCategory.Accounting, "التراجع عن التبويب كمحتفظ به للبيع",
                    null, "الأصول الثابتة", "سجل أحداث الأصل", null, null, null, MelroliaErrorSeverity.Error);
                result.Message = "تعذَّر التراجع عن العملية."
                    + (string.IsNullOrWhiteSpace(diag) ? string.Empty : Environment.NewLine + "(تفاصيل النظام: " + diag + ")");
                return result;
            }
        }

        // Cancelling restores the card from the event: the original accounts,
        // status and the original cost/accumulated basis stored at posting.
        private void RestoreCardAfterCancel(MySqlConnection conn, MySqlTransaction tx, FixedAssetCard card, DataRow eventRow)
        {
            // Writes back all three accounts, the status, cost and opening accumulated
            // depreciation from the event. Missing account ids fall back to the card's current
            // ones, and an original cost of 0 (no basis text) keeps the current Cost.
            decimal originalCost, originalAccum;
            DateTime? accumAsOf;
            ParseChangeSummary(Convert.ToString(eventRow["Notes"]), out originalCost, out originalAccum, out accumAsOf);
            int assetAccountId = eventRow["FromAssetAccountID"] == DBNull.Value ? card.AssetAccountID : Convert.ToInt32(eventRow["FromAssetAccountID"]);
            int accumAccountId = eventRow["FromAccumDepAccountID"] == DBNull.Value ? card.AccumDepAccountID : Convert.ToInt32(eventRow["FromAccumDepAccountID"]);
            int expenseAccountId = eventRow["FromDepExpenseAccountID"] == DBNull.Value ? card.DepExpenseAccountID : Convert.ToInt32(eventRow["FromDepExpenseAccountID"]);
            string status = AssetCardStatus.Normalize(Convert.ToString(eventRow["FromStatus"]));
            var sets = new List<string> { "AssetAccountID = @A", "AccumDepAccountID = @AC", "DepExpenseAccountID = @ID2",
                "CreditAccID = @A", "OpeningAccumDep = @OA", "Cost = @V" };
            var ps = new List<MySqlParameter>
            {
                new MySqlParameter("@ID", MySqlDbType.Int32) { Value = card.AssetID },
                new MySqlParameter("@A", MySqlDbType.Int32) { Value = assetAccountId },
                new MySqlParameter("@AC", MySqlDbType.Int32) { Value = accumAccountId },
                new MySqlParameter("@ID2", MySqlDbType.Int32) { Value = expenseAccountId },
                new MySqlParameter("@V", MySqlDbType.Decimal) { Value = originalCost > 0m ? originalCost : card.Cost },
                new MySqlParameter("@OA", MySqlDbType.Decimal) { Value = originalAccum }
            };
            if (_assets.HasExtendedColumns)
            {
                sets.Add("Status = @S");
                ps.Add(new MySqlParameter("@S", MySqlDbType.VarString) { Value = status });
                // When the basis has no AccumAsOf date but a positive accumulated figure, the date
                // is derived from a temporary card built from the original values.
                if (!accumAsOf.HasValue && originalAccum > 0m)
                    accumAsOf = DepreciationScheduleCalculator.DeriveOpeningAccumAsOf(new FixedAssetCard
                    {
                        AcquisitionDate = card.AcquisitionDate,
                        Cost = originalCost > 0m ? originalCost : card.Cost,
                        ResidualValue = card.ResidualValue,
                        UsefulLifeMonths = card.UsefulLifeMonths,
                        OpeningAccumDep = originalAccum,
                        DepreciationStart = card.DepreciationStart
                    });
                sets.Add("OpeningAccumAsOf = @OAO");
                // The as-of date is stored only with a positive accumulated figure; otherwise it
                // is cleared to NULL.
                ps.Add(new MySqlParameter("@OAO", MySqlDbType.Date)
                {
                    Value = originalAccum > 0m && accumAsOf.HasValue ? (object)accumAsOf.Value.Date : DBNull.Value
                });
            }
            using (var cmd = new MySqlCommand("UPDATE tblFixedAssets SET " + string.Join(", ", sets) + " WHERE AssetID = @ID", conn, tx))
            {
                cmd.Parameters.AddRange(ps.ToArray());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the newest uncancelled event that moved the card into held-for-sale status, with
        /// ties on date going to the higher EventID. Declassification uses it for the original
        /// basis and accounts.
        /// </summary>
        private static DataRow SelectHeldEvent(DatabaseAccess db, int assetId)
        {
            DataTable dt = new DataTable();
            db.GetData(
                "SELECT EventID, EffectiveDate, Amount, Notes, RegHeadID, "
              + " FromAssetAccountID, FromAccumDepAccountID, FromDepExpenseAccountID "
              + "FROM tblFixedAssetEvents WHERE AssetID = @ID AND Kind = 'HELD_FOR_SALE' "
              + " AND ToStatus = 'HELD_FOR_SALE' AND CancelledDate IS NULL "
              + "ORDER BY EffectiveDate DESC, EventID DESC LIMIT 1",
                new[] { new MySqlParameter("@ID", MySqlDbType.Int32) { Value = assetId } }, dt);
            return dt.Rows.Count != 0 ? dt.Rows[0] : null;
        }

        /// <summary>
        /// Matches any event of the given kind regardless of ToStatus, so declassifications count
        /// too. Undo uses it to find the newest live event.
        /// </summary>
        private static DataRow SelectHeldEvent(DatabaseAccess db, int assetId, string kind)
        {
            DataTable dt = new DataTable();
            db.GetData(
                "SELECT EventID, EffectiveDate FROM tblFixedAssetEvents "
              + "WHERE AssetID = @ID AND Kind = @K AND CancelledDate IS NULL "
              + "ORDER BY EffectiveDate DESC, EventID DESC LIMIT 1",
                new[]
                {
                    new MySqlParameter("@ID", MySqlDbType.Int32) { Value = assetId },
                    new MySqlParameter("@K", MySqlDbType.VarString) { Value = kind }
                }, dt);
            return dt.Rows.Count != 0 ? dt.Rows[0] : null;
        }

        /// <summary>
        /// Overload for callers that do not need the as-of date.
        /// </summary>
        private static void ParseChangeSummary(string notes, out decimal originalCost, out decimal originalAccum)
        {
            DateTime? accumAsOf;
            ParseChangeSummary(notes, out originalCost, out originalAccum, out accumAsOf);
        }

        /// <summary>
        /// Reads the basis text Post writes. For "[HFS_BASIS] Cost=10000.00;Accum=2000.00;" the
        /// cost is 10,000, the accumulated figure 2,000 and the date stays null. Text without the
        /// basis tag gives zeros and null.
        /// </summary>
        private static void ParseChangeSummary(string notes, out decimal originalCost, out decimal originalAccum, out DateTime? accumAsOf)
        {
            originalCost = 0m;
            originalAccum = 0m;
            accumAsOf = null;
            string text = notes ?? string.Empty;
            if (text.IndexOf("[HFS_BASIS]", StringComparison.Ordinal) < 0) return;
            originalCost = ReadMarkerAmount(text, "Cost=");
            originalAccum = ReadMarkerAmount(text, "Accum=");
            // "AccumAsOf=" is searched separately; the "Accum=" lookup never matches it, because
            // the character after "Accum" differs.
            int pos = text.IndexOf("AccumAsOf=", StringComparison.Ordinal);
            if (pos >= 0)
            {
                int start = pos + "AccumAsOf=".Length;
                int end = text.IndexOf(';', start);
                if (end < 0) end = text.Length;
                DateTime parsed;
                // Only an exact yyyy-MM-dd value is accepted; anything else leaves the date null.
                if (DateTime.TryParseExact(text.Substring(start, end - start).Trim(), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                    accumAsOf = parsed.Date;
            }
        }

        /// <summary>
        /// Reads the text after the first occurrence of key, up to the next semicolon or the end. A
        /// missing key or an unparsable number gives 0. The invariant culture makes "10000.00"
        /// parse the same whatever the user's locale.
        /// </summary>
        private static decimal ReadMarkerAmount(string text, string key)
        {
            int pos = text.IndexOf(key, StringComparison.Ordinal);
            if (pos < 0) return 0m;
            int start = pos + key.Length;
            int end = text.IndexOf(';', start);
            if (end < 0) end = text.Length;
            decimal value;
            if (!decimal.TryParse(text.Substring(start, end - start).Trim(), NumberStyles.Number,
                    CultureInfo.InvariantCulture, out value))
                return 0m;
            return value;
        }
    }
}
