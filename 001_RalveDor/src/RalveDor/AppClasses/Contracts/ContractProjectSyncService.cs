/*
 * Links a sale contract to a project cost centre row in tb_Center. It writes the contract's
 * pre-tax, base-currency value, the estimated cost and the pricing terms into that row. Sync first
 * clears the contract from other centres, then checks that the contract is eligible and the centre
 * is free, updates the row, and returns a SyncResult with a message and warnings. Static helpers
 * decide eligibility, pick the VAT rate and convert the value. Sync and Unlink both call the
 * repository's RequireAmbientTransaction before writing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Projects;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// Reads and writes the project columns of tb_Center through raw SQL on _db, while lookups go
    /// through _repo.
    /// </summary>
    public sealed class ContractProjectSyncService
    {
        #region Fields

        /// <summary>
        /// Runs the SELECT and UPDATE statements against tb_Center directly.
        /// </summary>
        private readonly DatabaseAccess _db;

        /// <summary>
        /// Supplies header and centre lookups, the availability flag and the transaction check.
        /// </summary>
        private readonly ContractRepository _repo;

        #endregion

        #region Constructors

        /// <summary>
        /// Builds a repository over the same DatabaseAccess, so both fields share one connection
        /// object.
        /// </summary>
        public ContractProjectSyncService(DatabaseAccess db) : this(db, new ContractRepository(db))
        {
        }

        public ContractProjectSyncService(DatabaseAccess db, ContractRepository repository)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _repo = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Outcome of Sync: Applied stays false when the contract does not feed a project and Sync
        /// returns early.
        /// </summary>
        public sealed class SyncResult
        {
            #region Properties

            public bool Applied
            {
                get;
                set;
            }

            /// <summary>
            /// Zero unless the update ran.
            /// </summary>
            public int CenterID
            {
                get;
                set;
            }

            /// <summary>
            /// The pre-tax, base-currency value written to both contract value columns.
            /// </summary>
            public decimal ContractValueWritten
            {
                get;
                set;
            }

            public string Message
            {
                get;
                set;
            } = string.Empty;

            /// <summary>
            /// Getter-only, but callers get the live list; Sync appends to it.
            /// </summary>
            public List<string> Warnings
            {
                get;
            } = new List<string>();

            #endregion
        }

        #endregion

        #region Methods

        /// <summary>
        /// True only for a sale contract with a positive CenterID whose status is neither Draft nor
        /// Cancelled; a null header gives false.
        /// </summary>
        public static bool FeedsProject(ContractHeader h)
        {
            if (h == null)
            {
                return false;
            }

            if (h.Direction != ContractDirection.Sale)
            {
                return false;
            }

            if (!h.CenterID.HasValue || h.CenterID.Value <= 0)
            {
                return false;
            }

            return h.Status != ContractStatus.Draft && h.Status != ContractStatus.Cancelled;
        }

        /// <summary>
        /// Strips VAT when the value includes tax, then converts with the exchange rate and rounds
        /// to 7 places away from zero. Example: 1150 at 15% gives 1150/1.15 = 1000, and a rate of
        /// 3.75 gives 3750. A zero or negative rate is treated as 1, and a null header gives 0.
        /// </summary>
        public static decimal TransactionPriceBC(ContractHeader h, decimal vatRatePercent)
        {
            if (h == null)
            {
                return 0m;
            }

            decimal facValue = h.CurrentValue;
            if (h.ValueIncludesTax && vatRatePercent > 0m)
            {
                facValue = facValue / (1m + vatRatePercent / 100m);
            }

            decimal rate = h.ExchangeRate > 0m ? h.ExchangeRate : 1m;
            return Math.Round(facValue * rate, 7, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Mutates the header: its CurrentValueBC is overwritten with the computed price.
        /// </summary>
        public static void RefreshValueBC(ContractHeader h, decimal vatRatePercent)
        {
            if (h == null)
            {
                return;
            }

            h.CurrentValueBC = TransactionPriceBC(h, vatRatePercent);
        }

        /// <summary>
        /// Returns 0 for non-inclusive contracts, which leaves TransactionPriceBC's value
        /// untaxed-as-is.
        /// </summary>
        public static decimal VatRateFor(ContractHeader h)
        {
            if (h == null || !h.ValueIncludesTax)
            {
                return 0m;
            }

            /* ضريبة يوم العقد لا يوم التشغيل */
            try
            {
                return InvoiceVatService.GetRatePercentAt(h.ContractDate);
            }
            catch (Exception)
            {
                // Any failure in the dated lookup falls back to the default rate rather than to 0,
                // so tax is still removed.
                return InvoiceVatService.GetDefaultRatePercent();
            }
        }

        /// <summary>
        /// estimatedCostDelta is added to the centre's stored estimated cost. estimatedCostIfEmpty
        /// replaces the stored cost only when that cost is zero or less.
        /// </summary>
        public SyncResult Sync(
            ContractHeader h,
            decimal? estimatedCostDelta,
            int userId,
            decimal? estimatedCostIfEmpty = null)
        {
            SyncResult result = new SyncResult();
            if (h == null)
            {
                throw new ArgumentNullException(nameof(h));
            }

            // Checked before the unlink below, so no row is touched outside a transaction.
            _repo.RequireAmbientTransaction(nameof(Sync));

            // Clears this contract from every other centre before any check, so a contract that no
            // longer feeds a project still loses its old links. The centre named on the header is
            // kept only while the contract feeds a project. Otherwise, or with no positive CenterID,
            // @keep becomes NULL, so every centre holding the contract whose ID is not 0 is cleared.
            this.DropAnyLink(h.ContractID, FeedsProject(h) ? h.CenterID : null);

            // Returns after the unlink with Applied false; purchase contracts get their own
            // message, any other ineligible contract a generic one.
            if (!FeedsProject(h))
            {
                result.Message = h.Direction == ContractDirection.Purchase
                    ? "عقد شراء — لا يكوّن محضر المشروع."
                    : "العقد غير مكتمل البيانات لتوليد المشروع.";
                return result;
            }

            int centerId = h.CenterID.Value;
            if (!this._repo.IsProjectCenter(centerId))
            {
                throw new ContractRuleException("المركز غير متاح أو لم يعد مركز مشروع.");
            }

            // A positive ID means the centre is already tied to a contract, and the sync is
            // refused. The message shows that contract's DisplayNo, or its bare ID if the header
            // cannot be loaded.
            int linked = this._repo.GetProjectLinkedContractId(centerId, h.ContractID);
            if (linked > 0)
            {
                ContractHeader other = this._repo.GetHeader(linked, false);
                string no = other != null ? other.DisplayNo : linked.ToString(CultureInfo.InvariantCulture);
                throw new ContractRuleException(
                    $"هذا المشروع مرتبط بالفعل بعقد بيع {no} — فسخ الربط أولاً.");
            }

            // A missing centre row throws, even though IsProjectCenter passed above.
            DataTable dtExisting = this._db.GetData(
                "SELECT Project_EstimatedCost FROM tb_Center WHERE Center_ID = @c LIMIT 1",
                new MySqlParameter("@c", MySqlDbType.Int32) { Value = centerId });
            if (dtExisting.Rows.Count == 0)
            {
                throw new ContractRuleException("مركز التكلفة غير موجود.");
            }

            decimal existingCost = Convert.ToDecimal(
                dtExisting.Rows[0]["Project_EstimatedCost"],
                CultureInfo.InvariantCulture);

            // Example: stored 0, estimatedCostIfEmpty 500 and delta 100 give a cost of 600.
            if (existingCost <= 0m && estimatedCostIfEmpty.HasValue && estimatedCostIfEmpty.Value > 0m)
            {
                existingCost = estimatedCostIfEmpty.Value;
            }

            decimal cost = existingCost + (estimatedCostDelta ?? 0m);
            // Clamped at zero: stored 200 with delta -300 gives 0, not -100.
            if (cost < 0m)
            {
                cost = 0m;
            }

            // Recomputes the value with the contract-date VAT rate, which also updates the
            // header's CurrentValueBC as a side effect.
            RefreshValueBC(h, VatRateFor(h));
            decimal bc = h.CurrentValueBC;
            byte itemPricing = ProjectProfileService.NormalizePricingMode((byte)h.PricingMode);
            // The revenue method depends on both the normalized pricing mode and the final cost.
            string revMethod = ProjectProfileService.DefaultRevenueMethodFor(itemPricing, cost);

            // Probes whether the optional columns exist. Project_RevenueMethod is probed only when
            // Project_PricingMode exists, and without it modeClause is empty. The mode parameters
            // are still passed, but no SQL text refers to them.
            bool hasCols = MelroliaSchemaProbeCache.ColumnExists(this._db, "tb_Center", "Project_PricingMode");
            bool revCol = hasCols && MelroliaSchemaProbeCache.ColumnExists(this._db, "tb_Center", "Project_RevenueMethod");
            string modeClause = !hasCols
                ? string.Empty
                : $", Project_PricingMode=@pm, {(revCol ? "Project_RevenueMethod=@rm, " : string.Empty)}" +
                  "Project_CostPlusPercent=@cpp, Project_RetentionPercent=@ret, Project_AdvancePercent=@adv, " +
                  "Project_AdvanceRecoveryPercent=@arp, Project_WarrantyMonths=@wm, " +
                  "Project_MaintenanceProvisionPercent=@mpr";

            // Project_ValueSource=2 marks the value as contract-driven, while the unlink paths
            // reset it to 1. Both value columns receive the same pre-tax base-currency amount.
            // Null optional terms, a blank contract number and a non-positive party account are
            // all written as NULL.
            this._db.RunSql(
                "UPDATE tb_Center SET " +
                "Project_LinkedContractID=@cid, Project_LinkedContractNo=@cno, " +
                "Project_ValueSource=2, " +
                "Project_ContractValue=@cv, Project_ContractValueBC=@cv, " +
                "Project_EstimatedCost=@cost, " +
                "Project_StartDate=@sd, Project_EndDate=@ed, " +
                "Project_PartyAccountID=@pa" +
                modeClause + " " +
                "WHERE Center_ID=@center",
                new MySqlParameter("@pm", MySqlDbType.Byte) { Value = itemPricing },
                new MySqlParameter("@cpp", MySqlDbType.Decimal)
                {
                    Value = h.CostPlusPercent ?? (object)DBNull.Value,
                },
                new MySqlParameter("@ret", MySqlDbType.Decimal)
                {
                    Value = h.RetentionPercent ?? (object)DBNull.Value,
                },
                new MySqlParameter("@adv", MySqlDbType.Decimal)
                {
                    Value = h.AdvancePercent ?? (object)DBNull.Value,
                },
                new MySqlParameter("@arp", MySqlDbType.Decimal)
                {
                    Value = h.AdvanceRecoveryPercent ?? (object)DBNull.Value,
                },
                new MySqlParameter("@wm", MySqlDbType.Int32)
                {
                    Value = h.WarrantyMonths ?? (object)DBNull.Value,
                },
                new MySqlParameter("@mpr", MySqlDbType.Decimal)
                {
                    Value = h.MaintenanceProvisionPercent ?? (object)DBNull.Value,
                },
                new MySqlParameter("@rm", MySqlDbType.VarChar) { Value = revMethod },
                new MySqlParameter("@cid", MySqlDbType.Int32) { Value = h.ContractID },
                new MySqlParameter("@cno", MySqlDbType.VarChar)
                {
                    Value = string.IsNullOrWhiteSpace(h.ContractNo)
                        ? (object)DBNull.Value
                        : h.ContractNo.Trim(),
                },
                new MySqlParameter("@cv", MySqlDbType.Decimal) { Value = bc },
                new MySqlParameter("@cost", MySqlDbType.Decimal) { Value = cost },
                new MySqlParameter("@sd", MySqlDbType.Date)
                {
                    Value = h.StartDate?.Date ?? (object)DBNull.Value,
                },
                new MySqlParameter("@ed", MySqlDbType.Date)
                {
                    Value = h.EndDate?.Date ?? (object)DBNull.Value,
                },
                new MySqlParameter("@pa", MySqlDbType.Int32)
                {
                    Value = h.PartyAccountID > 0 ? (object)h.PartyAccountID : DBNull.Value,
                },
                new MySqlParameter("@center", MySqlDbType.Int32) { Value = centerId });

            // Filled only after the UPDATE succeeds.
            result.Applied = true;
            result.CenterID = centerId;
            result.ContractValueWritten = bc;
            result.Message =
                "تم توليد مشروع من العقد " + ContractDisplay.Money(bc) + " (ر.س بكل الضرائب) — قيم العقد: " +
                h.DisplayNo + ".";

            // Reports that the tax was removed, since the stored amount differs from the
            // tax-inclusive face value.
            if (h.ValueIncludesTax)
            {
                result.Warnings.Add("العقد شامل ضريبة — جرى ترحيل " + ContractDisplay.Money(bc) + " دون ضريبة للمشروع.");
            }

            // Both values must be positive before cost is compared with value.
            if (cost > 0m && bc > 0m && cost > bc)
            {
                result.Warnings.Add(
                    "التكلفة المقدرة للمشروع (" + ContractDisplay.Money(cost) +
                    ") أكبر من قيمة العقد (" + ContractDisplay.Money(bc) + ") — قد تُراجع قيمة العقد.");
            }

            // Mode 1 with over-time recognition and no estimated cost may yield zero computed
            // revenue.
            if (cost <= 0m && h.RecognitionMode == ContractRecognitionMode.OverTime && itemPricing == 1)
            {
                result.Warnings.Add("مشروع وقت وخامات بلا تكلفة خامات مقدرة — الإيراد المحسوب قد يكون صفراً.");
            }

            // Mode 3 relies on CostPlusPercent; a missing or non-positive percent only warns and
            // does not block.
            if (itemPricing == 3)
            {
                if ((h.CostPlusPercent ?? 0m) <= 0m)
                {
                    result.Warnings.Add("مشروع تكلفة خامات + نسبة: لا نسبة مخزّنة — سعر المنتج قد يبقى غير مُحتسَب حتى يضبطها مدير المشاريع.");
                }
            }

            return result;
        }

        /// <summary>
        /// Clears the link from every centre holding this contract and resets Project_ValueSource
        /// to 1. The contract value, cost and dates already written stay in place. A non-positive
        /// ID does nothing.
        /// </summary>
        public void Unlink(int contractId)
        {
            if (contractId <= 0)
            {
                return;
            }

            this._repo.RequireAmbientTransaction(nameof(Unlink));
            this._db.RunSql(
                "UPDATE tb_Center SET Project_LinkedContractID=NULL, Project_LinkedContractNo=NULL, " +
                "Project_ValueSource=1 WHERE Project_LinkedContractID=@cid",
                new MySqlParameter("@cid", MySqlDbType.Int32) { Value = contractId });
        }

        /// <summary>
        /// Read-only: it skips the transaction check and returns null when the repository reports
        /// it is unavailable.
        /// </summary>
        public ProjectContractInfo GetProjectContract(int centerId)
        {
            if (!this._repo.IsAvailable)
            {
                return null;
            }

            return this._repo.GetProjectContractInfo(centerId);
        }

        /* تفريغ أي مركز آخر يحمل هذا العقد قبل ربط واحد جديد */
        private void DropAnyLink(int contractId, int? keepCenterId)
        {
            // A non-positive ID clears nothing.
            if (contractId <= 0)
            {
                return;
            }

            // Example: if contract 7 is linked to centres 3 and 5 and keepCenterId is 5, only
            // centre 3 is cleared. This method does no transaction check of its own and relies on
            // Sync's check.
            this._db.RunSql(
                "UPDATE tb_Center SET Project_LinkedContractID=NULL, Project_LinkedContractNo=NULL, " +
                "Project_ValueSource=1 WHERE Project_LinkedContractID=@cid AND Center_ID<>COALESCE(@keep,0)",
                new MySqlParameter("@cid", MySqlDbType.Int32) { Value = contractId },
                new MySqlParameter("@keep", MySqlDbType.Int32)
                {
                    Value = keepCenterId.HasValue && keepCenterId.Value > 0
                        ? (object)keepCenterId.Value
                        : DBNull.Value,
                });
        }

        #endregion
    }
}
