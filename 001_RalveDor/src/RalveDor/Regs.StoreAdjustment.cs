/*
 * Posts an accounting journal for a store inventory movement, and holds the delete-time checks and
 * data shapes of the registration class. PostStoreTransferAdjustment sums the positive line costs
 * and splits off the abnormal-loss part. It then resolves accounts and cost centers from posting
 * settings, groups costs per inventory account, and builds debit and credit lines that balance. It
 * posts them through PostFromLines and links the new head to its transfer row.
 * ValidateBeforeDelete reads a head's detail rows and refuses locked, cancelled, reversal,
 * asset-owned or bank-reconciled entries before it syncs cash flow and deletes lines. Database
 * work uses the transaction passed in, so the caller decides commit or rollback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Models;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;

namespace RalveDor
{
    public partial class Regs : RalveDor.Classes.Classes_General.ClsStatic
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string CSdAnalyzeIndex = nameof(CSdAnalyzeIndex);
        public const string CSdCreditValue = nameof(CSdCreditValue);
        public const string CSdDebitValue = nameof(CSdDebitValue);
        public const string CSdDeferredTaxRun = nameof(CSdDeferredTaxRun);
        public const string CSdDetailsNotesStr = nameof(CSdDetailsNotesStr);
        public const string CSdHeadId = nameof(CSdHeadId);
        public const string CSdStatus = nameof(CSdStatus);
        public const string CSdcOrder = nameof(CSdcOrder);
        public const string LegacyRegTypeDocumentManual = nameof(LegacyRegTypeDocumentManual);
        public const string RegHeadFlagManual = nameof(RegHeadFlagManual);
        public const string RegTypeManual = nameof(RegTypeManual);
        public const string SistemNameValue = nameof(SistemNameValue);
        /// <summary>
        /// Immutable holder whose four values are set only by its constructor.
        /// </summary>
        private sealed class NumberingScheme
        {
            public string Prefix { get; }
            public string Period { get; }
            public int DigitCount { get; }
            public string Description { get; }

            public NumberingScheme(string prefix, string period, int digitCount, string description)
            {
                Prefix = prefix;
                Period = period;
                DigitCount = digitCount;
                Description = description;
            }
        }

        /// <summary>
        /// Returns the new head id, or 0 when nothing is posted: no positive cost, a kind other
        /// than the three handled, or lines already posted for movementRef. Example for AdjustMinus
        /// with lines of cost 100 (abnormal 30) and 50: inventoryValue 150, abnormalValue 30,
        /// normalValue 120, so it debits the adjustment account 120 and the abnormal account 30,
        /// and credits the inventory accounts 150 in total.
        /// </summary>
        public int PostStoreTransferAdjustment(long movementRef,
                                               InventoryMovements.MovementKind kind,
                                               IList<StoreAdjustmentCostLine> costLines,
                                               string notes,
                                               int fiscalYearId,
                                               int? costCenterId,
                                               int? transferId,
                                               DateTime createdDate,
                                               MySqlTransaction transaction)
        {
            // Only non-null lines with positive TotalCost count, and a null list gives 0 and an
            // early return before any lookup.
            decimal inventoryValue = costLines == null ? 0m : costLines.Where(x => x != null && x.TotalCost > 0m).Sum(x => x.TotalCost);
            if (inventoryValue <= 0m) return 0;
            decimal abnormalValue = 0m;
            var normalCostReasons = new List<string>();
            if (costLines != null)
                foreach (StoreAdjustmentCostLine line in costLines)
                {
                    if (line == null || line.AbnormalCost <= 0m) continue;
                    // The tiny tolerance lets an abnormal cost exceed its line total only by
                    // rounding noise; anything more throws a user-facing error, including a line
                    // with zero TotalCost but positive AbnormalCost.
                    if (line.AbnormalCost > line.TotalCost + 0.0000001m)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("??? ??? ???????? ?? ?? ???? ???."));
                    abnormalValue += line.AbnormalCost;
                    string reason = (line.AbnormalReason ?? string.Empty).Trim();
                    // Reasons are trimmed, and empty ones are dropped; duplicates are dropped by
                    // exact case-sensitive match, keeping first-seen order for the loss note.
                    if (reason.Length > 0 && !normalCostReasons.Contains(reason)) normalCostReasons.Add(reason);
                }
            // Rounded to 7 decimals away from zero before the kind check and the split, so
            // normalValue is computed from the rounded figure.
            abnormalValue = Math.Round(abnormalValue, 7, MidpointRounding.AwayFromZero);
            // Abnormal loss is accepted only for AdjustMinus; a WriteOff or AdjustPlus that
            // carries any abnormal cost throws here, before any database read.
            if (abnormalValue > 0m && kind != InventoryMovements.MovementKind.AdjustMinus)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("??? ??? ????? ?? ?????? ????? ?????? ???"));
            decimal normalValue = inventoryValue - abnormalValue;

            int regType;
            string regTypeName, kindCaption, settingsRegType, lineDesc;
            // Each handled kind fixes the head kind, the captions and the settings key that later
            // drives both the account lookup and the cost-center fallback.
            switch (kind)
            {
                case InventoryMovements.MovementKind.WriteOff:
                    regType = DaqiqRegHeadKinds.TransferWriteOff; regTypeName = "???"; kindCaption = "?????"; settingsRegType = "StoreWriteOff"; lineDesc = "????? ???";
                    break;
                case InventoryMovements.MovementKind.AdjustPlus:
                    regType = DaqiqRegHeadKinds.TransferAdjustPlus; regTypeName = "??? ?????"; kindCaption = "??? ?????"; settingsRegType = "StoreAdjustPlus"; lineDesc = "??? ?? ?????";
                    break;
                case InventoryMovements.MovementKind.AdjustMinus:
                    regType = DaqiqRegHeadKinds.TransferAdjustMinus; regTypeName = "??? ?????"; kindCaption = "??? ?????"; settingsRegType = "StoreAdjustMinus"; lineDesc = "??? ?? ?????";
                    break;
                default:
                    return 0;
            }
            // A movement that already has posted lines is never posted twice.
            if (HasPostedLines(movementRef, transaction)) return 0;

            // The duplicate check runs after input validation, so bad input still throws even for
            // a movement that was already posted.
            var settingsService = new PostingAccountSettingsService();
            int adjustmentAccount = ResolveAccountOrThrow(settingsService, settingsRegType);
            // The abnormal-loss account is looked up only when abnormalValue > 0, so that setting
            // is not consulted otherwise.
            int abnormalAccount = abnormalValue > 0m ? ResolveAccountOrThrow(
                settingsService, PostingAccountSettingsService.HwdAbnormalLoss) : 0;
            // A positive explicit costCenterId wins; otherwise the center configured for the
            // kind's settings key is used, and a non-positive result becomes null.
            int? headerCenter = costCenterId.HasValue && costCenterId.Value > 0
                ? costCenterId
                : settingsService.ResolveCostCenter(settingsRegType, null);
            if (headerCenter.HasValue && headerCenter.Value <= 0) headerCenter = null;
            // The abnormal line uses the same explicit center when given, else the abnormal-loss
            // setting's center, and null when there is no abnormal value.
            int? abnormalCenter = costCenterId.HasValue && costCenterId.Value > 0 ? costCenterId
                : (abnormalValue > 0m
                    ? settingsService.ResolveCostCenter(PostingAccountSettingsService.HwdAbnormalLoss, null)
                    : null);
            if (abnormalCenter.HasValue && abnormalCenter.Value <= 0) abnormalCenter = null;
            var invoiceItemBehaviorResolver = new InvoiceItemBehaviorResolverService();
            // unitCostAccounts caches the account chosen per ItemUnitID so each unit is resolved
            // once; debitTotals sums cost per inventory account.
            var unitCostAccounts = new Dictionary<int, int>();
            var debitTotals = new Dictionary<int, decimal>();
            int defaultInventoryAccount = 0;
            if (costLines != null)
                foreach (StoreAdjustmentCostLine cost in costLines)
                {
                    if (cost == null || cost.TotalCost <= 0m) continue;
                    // Units with ID <= 0 are never cached and always fall through to the general
                    // merchandise account.
                    if (cost.ItemUnitID <= 0 || !unitCostAccounts.TryGetValue(cost.ItemUnitID, out int unitAccount))
                    {
                        // Checks run in order: raw material (its own inventory account when
                        // positive, else the raw-material default), then manufactured, then
                        // general merchandise.
                        if (cost.ItemUnitID > 0 && invoiceItemBehaviorResolver.IsRawMaterialUnit(cost.ItemUnitID))
                        {
                            var behavior = invoiceItemBehaviorResolver.Resolve(cost.ItemUnitID);
                            unitAccount = behavior != null && behavior.RawMaterialInventoryAccID > 0 ? behavior.RawMaterialInventoryAccID
                                : ResolveAccountOrThrow(settingsService, PostingAccountSettingsService.RawMaterialDefaultInventory);
                        }
                        else if (cost.ItemUnitID > 0 && RalveDor.AppForms.Invoice.InvoiceAdvancedExecutionService.IsManufacturedItemUnit(cost.ItemUnitID))
                            unitAccount = ResolveAccountOrThrow(settingsService, PostingAccountSettingsService.CraftedDefaultInventory);
                        else
                        {
                            // The general merchandise account is looked up lazily and at most once
                            // per call.
                            if (defaultInventoryAccount <= 0)
                                defaultInventoryAccount = ResolveAccountOrThrow(settingsService,
                                    PostingAccountSettingsService.GeneralMerchandiseInventory);
                            unitAccount = defaultInventoryAccount;
                        }
                        if (cost.ItemUnitID > 0) unitCostAccounts[cost.ItemUnitID] = unitAccount;
                    }
                    // TryGetValue leaves 0 when the account is new, so the first cost starts the
                    // sum.
                    debitTotals.TryGetValue(unitAccount, out decimal alreadyDebited);
                    debitTotals[unitAccount] = alreadyDebited + cost.TotalCost;
                }

            // WriteOff reaches here with abnormalValue 0 (enforced above), so for it normalValue
            // equals inventoryValue.
            bool stockDecrease = kind == InventoryMovements.MovementKind.AdjustMinus || kind == InventoryMovements.MovementKind.WriteOff;
            string regTypeLabel = "??? ?????? " + regTypeName;
            string refNo = movementRef.ToString();
            var lines = new List<RegPostingLine>();
            int next = 1;
            // For a decrease the expense side is debited first and the inventory accounts are
            // credited after; for an increase the inventory accounts are debited and the
            // adjustment account is credited with inventoryValue. The totals balance because
            // debitTotals uses the same filter as inventoryValue.
            if (stockDecrease)
            {
                if (normalValue > 0m)
                    lines.Add(new RegPostingLine { AccID = adjustmentAccount, Debit = normalValue, Credit = 0m, RegType = regTypeLabel, Notes = lineDesc + ": " + regTypeName, NoPaper = refNo, LineNo = next++, CostCenterID = headerCenter });
                if (abnormalValue > 0m)
                {
                    // The loss note appends the gathered reasons when there are any and is cut to
                    // 480 characters on the next line.
                    string loss = "ضایعات غیرعادی قابل انتساب: " + regTypeName + (normalCostReasons.Count > 0 ? "؛ دلایل: " + string.Join("، ", normalCostReasons) : string.Empty);
                    lines.Add(new RegPostingLine { AccID = abnormalAccount, Debit = abnormalValue, Credit = 0m, RegType = regTypeLabel, Notes = loss.Length > 480 ? loss.Substring(0, 480) : loss, NoPaper = refNo, LineNo = next++, CostCenterID = abnormalCenter });
                }
            }
            // Multi-item costing can span multiple material/merchandise accounts;
            // each inventory account gets its own line.
            foreach (var cost in debitTotals.OrderBy(x => x.Key))
                lines.Add(new RegPostingLine { AccID = cost.Key, Debit = stockDecrease ? 0m : cost.Value, Credit = stockDecrease ? cost.Value : 0m, RegType = regTypeLabel, Notes = "???? ?? ??? ?????" + regTypeName, NoPaper = refNo, LineNo = next++, CostCenterID = headerCenter });
            if (!stockDecrease)
                lines.Add(new RegPostingLine { AccID = adjustmentAccount, Debit = 0m, Credit = inventoryValue, RegType = regTypeLabel, Notes = lineDesc + ": " + regTypeName, NoPaper = refNo, LineNo = next++, CostCenterID = headerCenter });
            // The head note is the kind caption followed by the caller's notes; the current user
            // id and the caller's transaction go with the lines.
            int headId = PostFromLines(movementRef, regType, kindCaption + ": " + notes, "????? ??????", global::App.AppSettings2.Default.CurrentUserID,
                                       fiscalYearId, headerCenter, createdDate, lines, false, transaction);
            // The transfer row is linked only when a head was created and a positive transferId
            // was given.
            if (headId > 0 && transferId.HasValue && transferId.Value > 0) LinkStoreTransfer(transferId.Value, headId, transaction);
            return headId;
        }

        /// <summary>
        /// Writes the head id onto the transfer row, passing the caller's transaction to RunCommand
        /// so the link follows the journal's commit or rollback.
        /// </summary>
        private void LinkStoreTransfer(int transferId, int headId, MySqlTransaction transaction = null)
        {
            MySqlParameter[] parameters = { new MySqlParameter("??HID", MySqlDbType.Int32) { Value = headId }, new MySqlParameter("??TID", MySqlDbType.Int32) { Value = transferId } };
            RunCommand("UPDATE reg_inventory_transfers SET RegHeadID=@??HID WHERE Transfer_ID=@??TID", parameters, transaction);
        }

        public decimal ExchangeRate { get; set; } = 1;

        public DataTable Dt_Get = new DataTable();
        public DataTable Dt_Get_WithID = new DataTable();
        public DataTable Dt_Details = new DataTable();

        private readonly Classes.ClsMain xClsMain = Classes.ClsMain.Instance;
        private readonly Classes.CashFlowSyncService _cashFlowSync = new Classes.CashFlowSyncService();

        public Regs()
        {
        }

        /// <summary>
        /// Reads every detail row of RegHeadID and throws when there are none. Status, cancel and
        /// reversal flags are taken from the first row only. Each refusal check runs before
        /// cash-flow sync and line deletion, so a refusal here leaves the lines in place.
        /// </summary>
        private void ValidateBeforeDelete(MySqlConnection cnn, MySqlTransaction xtr)
        {
            var ds = new DataTable();
            using (var cmd = new MySqlCommand(
                "SELECT RegNo, RegAccID, CostCenterID, RegType, RegTime, ItemRef, Debit, Credit, DebitFC, CreditFC, DebitLCY, CreditLCY, CurrencyID, BaseCurrencyID, ExchangeRate, RateDate, RawDebit, RawCredit, RawCurrencyID, RateType Rate_Type, RSID , Notes, LinesIDd, Status_, IsCancelled, IsReversal FROM reg_details WHERE RegHeadID=@hID;", cnn, xtr))
            using (var da = new MySqlDataAdapter(cmd))
            {
                cmd.Parameters.Add("@hID", MySqlDbType.Int32).Value = RegHeadID;
                da.Fill(ds);
            }
            if (ds.Rows.Count == 0)
                throw new InvalidOperationException("سند ثبت یافت نشد؛ امکان ثبت اصلاحی وجود ندارد.");
            RalveDor.Classes.AssetEntryKind ownership = RalveDor.Classes.AssetEntryOwnership.Classify(cnn, xtr, RegHeadID);
            if (ownership != RalveDor.Classes.AssetEntryKind.Plain)
                throw new InvalidOperationException(RalveDor.Classes.AssetEntryOwnership.DescribeRefusal(
                    ownership, "این سند به‌خودی در ماژول ثبت شده و از واحد آن مصرف گردیده است."));

            string accountingStatus = Convert.ToString(ds.Rows[0]["Status_"]) ?? StatusTemporary;
            // A DBNull flag counts as false.
            bool isCancelled = ds.Rows[0]["IsCancelled"] != DBNull.Value && Convert.ToBoolean(ds.Rows[0]["IsCancelled"]);
            bool isReversal = ds.Rows[0]["IsReversal"] != DBNull.Value && Convert.ToBoolean(ds.Rows[0]["IsReversal"]);
            if (IsLockedAccountingStatus(accountingStatus))
                throw new InvalidOperationException("به دلیل ارسال سند به دفتر مالی، ثبت اصلاحی برای این واریز/برداشت مجاز نمی‌باشد.");
            if (isCancelled)
                throw new InvalidOperationException("واریز/برداشت باطل‌شده مجدداً قابل ابطال نمی‌باشد.");
            if (isReversal)
                throw new InvalidOperationException("سند ابطال/اصلاحی مجدداً قابل ابطال نمی‌باشد.");
            // Posting lock and approved bank reconciliation are checked after the row-level flags.
            CheckPostingLock(RegHeadID, xtr);
            string approvedReconciliation = AccountReconciliationService.FindApprovedReconciliationForRegHead(RegHeadID, xtr);
            // The reconciliation reference has each '#' replaced by '-' in the message.
            if (!string.IsNullOrEmpty(approvedReconciliation))
                throw new InvalidOperationException("برای این ثبت مالی بانکی رسمی ثبت شده است و ابطال مجاز نمی‌باشد." + Environment.NewLine + "شماره مرجع: " + approvedReconciliation.Replace("#", "-") + Environment.NewLine + "برای اصلاح ابتدا عملیات بانکی ثبت‌شده را باطل کنید.");

            // Cash flow is synced before the lines are deleted, on the same transaction.
            _cashFlowSync.SyncAfterDelete(RegHeadID, xtr);

            DeleteLinesByHead(xtr);
            DeleteSecondaryLines(xtr);
        }

        private void DeleteRegistration(MySqlConnection cnn, MySqlTransaction xtr)
        {
            PostManualRegInTransaction(cnn, xtr);
            CaptureLoadedVersion(xtr);
        }

        private void PurgeRegistration(MySqlConnection cnn, MySqlTransaction xtr)
        {
            PostNewManualReg(xtr);
            CaptureLoadedVersion(xtr);
        }

        public const decimal JournalBalanceTolerance = 0.01m;
        public const decimal JournalWriteTolerance = 0.0005m;

        private sealed class CashFlowEntry
        {
            public int RegNo;
            public int RegAccID;
            public object Section;
            public string Bucket;
            public bool IsNonCash;
            public bool ExcludeFromCashFlow;
            public string SourceModule;
            public string SourceDocType;
            public long SourceDocID;
            public string AutoRuleCode;
            public string Notes;
        }

        /// <summary>
        /// One journal line. PostStoreTransferAdjustment sets only one of Debit or Credit per line
        /// and leaves the currency fields null.
        /// </summary>
        public sealed class RegPostingLine
        {
            public int? AccID { get; set; }
            public decimal Debit { get; set; }
            public decimal Credit { get; set; }
            public decimal? DebitFC { get; set; }
            public decimal? CreditFC { get; set; }
            public int? CurrencyID { get; set; }
            public int? BaseCurrencyID { get; set; }
            public decimal? ExchangeRate { get; set; }
            public DateTime? RateDate { get; set; }
            public string RateType { get; set; }
            public string RegType { get; set; }
            public string Notes { get; set; }
            public string NoPaper { get; set; }
            public int LineNo { get; set; }
            public int? CostCenterID { get; set; }
        }

        /// <summary>
        /// Account-and-amount line; the two-argument constructor sets only AccID and Amount.
        /// </summary>
        public sealed class SanadPostingAccountLine
        {
            public SanadPostingAccountLine()
            {
            }

            /// <summary>A plain line of one account and amount, without center or currency data.</summary>
            public SanadPostingAccountLine(int? accId, decimal amount)
            {
                AccID = accId;
                Amount = amount;
            }

            public int? AccID { get; set; }
            public decimal Amount { get; set; }
            public int? CostCenterID { get; set; }
            public string ProjectAccountingMode { get; set; }
            public int? CurrencyID { get; set; }
            public decimal? AmountFC { get; set; }
            public decimal? ExchangeRate { get; set; }
        }

        /// <summary>
        /// One costed item for PostStoreTransferAdjustment: AbnormalCost may not exceed TotalCost
        /// beyond the small tolerance, and an ItemUnitID &lt;= 0 routes the cost to the general
        /// merchandise account.
        /// </summary>
        public sealed class StoreAdjustmentCostLine
        {
            public int ItemUnitID { get; set; }
            public decimal TotalCost { get; set; }
            public decimal AbnormalCost { get; set; }
            public string AbnormalReason { get; set; }
        }

        /// <summary>
        /// Names default to empty strings rather than null; ApprovedAt stays null until set.
        /// </summary>
        public sealed class JournalSignatories
        {
            public string MakerName { get; set; } = string.Empty;
            public string ApproverName { get; set; } = string.Empty;
            public DateTime? ApprovedAt { get; set; }
        }
    }
}
