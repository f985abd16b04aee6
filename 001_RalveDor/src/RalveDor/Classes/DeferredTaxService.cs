/*
 * Posts IAS 12 deferred tax journal entries from temporary differences that users store per fiscal
 * year in deferred_tax_items, behind an on/off flag kept in system_settings. Each public method
 * first runs EnsureSchema, whose ItemKind column probe is cached in a static flag. BuildPreview
 * sums the stored differences, applies the tax rate, and compares the result with the posted
 * DTA/DTL ledger balances to get the deltas. Post takes a preview, holds a per-year MySQL named
 * lock, rebuilds the preview to confirm nothing changed, and books one balanced entry plus a
 * deferred_tax_runs row in one transaction.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;

namespace RalveDor.Classes
{
    /// <summary>
    /// IAS 12 deferred tax. Posts explicit DTA/DTL movements from temporary differences
    /// that are entered deliberately (no silent auto-booking of estimates).
    /// </summary>
    public sealed class DeferredTaxService
    {
        /// <summary>
        /// Key of the system_settings row read by IsEnabled and written by SetEnabled; only the
        /// value "1" enables posting.
        /// </summary>
        public const string PolicySettingKey = "DeferredTaxEnabled";
        /// <summary>
        /// Written into the deferred-tax-run column of every journal detail line that AddLine
        /// creates.
        /// </summary>
        public const string RunKind = "DTAX";
        /// <summary>
        /// Embedded in the header notes of every posted entry, so those entries can be found by
        /// text match.
        /// </summary>
        public const string RunMarkerPrefix = "[DEFERRED_TAX_RUN]";
        public const string ItemKindAsset = "Asset";
        public const string ItemKindLiability = "Liability";

        /// <summary>
        /// Used by the schema, settings, item, preview and balance queries. Post writes its entry
        /// through the Regs instance's own DatabaseAccess instead.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Registers a callback under "DeferredTax" that clears the cached ItemKind check, so the
        /// next EnsureSchema call probes the column again.
        /// </summary>
        static DeferredTaxService()
        {
            MelroliaDatabaseContext.Register("DeferredTax", () => _itemKindChecked = false);
        }

        /// <summary>
        /// Result of BuildPreview and input to Post. CanPost is false, with BlockReason set,
        /// whenever a check fails. Post compares its deltas and account IDs against a fresh
        /// rebuild.
        /// </summary>
        public sealed class DeferredTaxPreview
        {
            public bool CanPost { get; set; }
            public string BlockReason { get; set; }
            public decimal TaxRatePercent { get; set; }
            /// <summary>Aggregate taxable differences (end of period).</summary>
            public decimal TaxableDifferences { get; set; }
            /// <summary>Aggregate deductible differences (end of period).</summary>
            public decimal DeductibleDifferences { get; set; }
            /// <summary>Required DTL balance = taxable × rate.</summary>
            public decimal RequiredDtl { get; set; }
            /// <summary>Required DTA balance = deductible × rate.</summary>
            public decimal RequiredDta { get; set; }
            /// <summary>Posted DTL balance at the calculation date.</summary>
            public decimal ExistingDtl { get; set; }
            /// <summary>Posted DTA balance at the calculation date.</summary>
            public decimal ExistingDta { get; set; }
            /// <summary>
            /// The deltas are derived and not stored. A positive DeltaDtl means the liability must
            /// grow. For example, RequiredDtl 2,000 less ExistingDtl 1,500 gives 500.000.
            /// </summary>
            public decimal DeltaDtl { get { return Math.Round(RequiredDtl - ExistingDtl, 3, MidpointRounding.AwayFromZero); } }
            public decimal DeltaDta { get { return Math.Round(RequiredDta - ExistingDta, 3, MidpointRounding.AwayFromZero); } }
            public int DtaAccountID { get; set; }
            public int DtlAccountID { get; set; }
            public int ExpenseAccountID { get; set; }
            public string DtaCaption { get; set; }
            public string DtlCaption { get; set; }
            public string ExpenseCaption { get; set; }
            public string Notes { get; set; } = string.Empty;
        }

        /// <summary>
        /// Checks the application schema, then the ItemKind column. Every public entry point calls
        /// this before touching deferred_tax_items.
        /// </summary>
        public void EnsureSchema()
        {
            RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.ValidateApplicationSchema(_db, false);
            EnsureItemKindSchema();
        }

        /// <summary>
        /// The flag is set only after a successful probe. A missing column logs a critical error
        /// and rethrows, and the next call probes again.
        /// </summary>
        private void EnsureItemKindSchema()
        {
            if (_itemKindChecked) { return; }
            try
            {
                if (!MelroliaSchemaProbeCache.ColumnExists(_db, "deferred_tax_items", "ItemKind"))
                {
                    throw new InvalidOperationException("جدول فروق ضريبة الدخل المؤجلة غير مكتمل (عمود ItemKind). شغّل Migration_DeferredTaxItemKind.");
                }
                _itemKindChecked = true;
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Accounting, "DeferredTaxService.EnsureItemKindSchema", null, "DeferredTax", "ensure_item_kind", "deferred_tax_items.ItemKind", null, null, RalveDor.Models.DaqiqErrorSeverity.Critical);
                throw;
            }
        }

        /// <summary>
        /// Temporary difference sign: assets use carrying − tax base; liabilities use base − carrying.
        /// Positive = taxable difference; negative = deductible difference.
        /// </summary>
        public static decimal SignedTemporaryDifference(decimal carrying, decimal taxBase, string itemKind)
        {
            // A null kind counts as an asset. Only "Liability" (trimmed, case-insensitive) flips
            // the sign. An asset with carrying 1,000 and tax base 800 gives +200 (taxable). A
            // liability with carrying 500 and base 0 gives −500 (deductible).
            if (string.Equals((itemKind ?? ItemKindAsset).Trim(), ItemKindLiability, StringComparison.OrdinalIgnoreCase))
            {
                return taxBase - carrying;
            }
            return carrying - taxBase;
        }

        /// <summary>
        /// Calls EnsureSchema, so it can throw when the ItemKind column is missing.
        /// </summary>
        public bool IsEnabled()
        {
            EnsureSchema();
            object raw = _db.ExecuteScalar(
                "SELECT SettingValue FROM system_settings WHERE SettingKey = @key LIMIT 1",
                new MySqlParameter("@key", MySqlDbType.VarChar) { Value = PolicySettingKey });
            // A missing row, a NULL value, or any text other than "1" after trimming all mean
            // disabled.
            return raw != null && raw != DBNull.Value && Convert.ToString(raw).Trim() == "1";
        }

        public void SetEnabled(bool enabled, int userId)
        {
            EnsureSchema();
            // Upsert: the row is updated in place when the key already exists, so repeated calls
            // never duplicate the setting.
            _db.RunSql(
                @"INSERT INTO system_settings (SettingKey, SettingValue)
VALUES (@key, @val)
ON DUPLICATE KEY UPDATE SettingValue = VALUES(SettingValue)",
                new MySqlParameter("@key", MySqlDbType.VarChar) { Value = PolicySettingKey },
                new MySqlParameter("@val", MySqlDbType.VarChar) { Value = enabled ? "1" : "0" });
            new AuditTrailService(_db).Log(
                "Settings", "Update", PolicySettingKey,
                enabled ? "تفعيل ترحيل الضرائب المؤجلة IAS 12" : "تعطيل ترحيل الضرائب المؤجلة",
                userId);
        }

        /// <summary>
        /// Returns every stored item of the fiscal year, including zero differences, which
        /// BuildPreview later ignores.
        /// </summary>
        public DataTable GetItems(int fiscalYearId)
        {
            EnsureSchema();
            DataTable dt = new DataTable();
            // ItemKind DESC puts "Liability" rows before "Asset" rows. Within each kind, the
            // newest ID comes first.
            _db.GetData(
                @"SELECT DeferredTaxItemID, FiscalYearID, ItemKind, Description, CarryingAmount, TaxBase,
       TemporaryDifference, Notes, CreatedDate, CreatedBy
FROM deferred_tax_items
WHERE FiscalYearID = @fy
ORDER BY ItemKind DESC, DeferredTaxItemID DESC",
                new[] { new MySqlParameter("@fy", MySqlDbType.Int32) { Value = fiscalYearId } },
                dt);
            return dt;
        }

        /// <summary>
        /// Returns a user message when validation fails, or null on success. Callers must treat a
        /// non-null result as "not saved".
        /// </summary>
        public string SaveItem(long itemId, int fiscalYearId, string description, decimal carrying, decimal taxBase, string notes, string itemKind = ItemKindAsset)
        {
            EnsureSchema();
            if (string.IsNullOrWhiteSpace(description))
            {
                return "أدخل وصفاً للبند.";
            }
            if (fiscalYearId <= 0)
            {
                return "اختر السنة المالية المفتوحة.";
            }
            // Normalises the kind: anything other than "Liability" is stored as "Asset", so a typo
            // is silently saved as an asset.
            string kind = string.Equals((itemKind ?? string.Empty).Trim(), ItemKindLiability, StringComparison.OrdinalIgnoreCase)
                ? ItemKindLiability
                : ItemKindAsset;
            MySqlParameter[] ps =
            {
                new MySqlParameter("@id", MySqlDbType.Int64) { Value = itemId },
                new MySqlParameter("@fy", MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter("@desc", MySqlDbType.VarChar) { Value = description.Trim() },
                new MySqlParameter("@c", MySqlDbType.Decimal) { Value = carrying },
                new MySqlParameter("@t", MySqlDbType.Decimal) { Value = taxBase },
                new MySqlParameter("@k", MySqlDbType.VarChar) { Value = kind },
                new MySqlParameter("@notes", MySqlDbType.VarChar) { Value = (object)notes ?? DBNull.Value }
            };
            // A positive ID updates that row. Zero or a negative ID inserts a new one. Both
            // statements share the same parameter array.
            if (itemId > 0)
            {
                _db.RunSql(
                    @"UPDATE deferred_tax_items
SET FiscalYearID = @fy, ItemKind = @k, Description = @desc, CarryingAmount = @c, TaxBase = @t, Notes = @notes
WHERE DeferredTaxItemID = @id",
                    ps);
            }
            else
            {
                _db.RunSql(
                    @"INSERT INTO deferred_tax_items
 (FiscalYearID, ItemKind, Description, CarryingAmount, TaxBase, Notes, CreatedDate, CreatedBy)
VALUES
 (@fy, @k, @desc, @c, @t, @notes, NOW(), @id)",
                    ps);
            }
            return null;
        }

        /// <summary>
        /// Deletes by ID without checking the fiscal year or whether a run has already been posted
        /// for it.
        /// </summary>
        public void DeleteItem(long itemId)
        {
            EnsureSchema();
            _db.RunSql(
                "DELETE FROM deferred_tax_items WHERE DeferredTaxItemID = @id",
                new MySqlParameter("@id", MySqlDbType.Int64) { Value = itemId });
        }

        /// <summary>
        /// Returns null when the date may be posted, otherwise a user message. Checks run in order:
        /// year ID, year exists, date inside the year, year open, date not locked.
        /// </summary>
        private static string ValidatePostingDate(DatabaseAccess db, int fiscalYearId, DateTime asOf, MySqlTransaction tx = null)
        {
            if (fiscalYearId <= 0)
            {
                return "اختر السنة المالية المفتوحة.";
            }
            DataTable fy = new DataTable();
            db.GetData(
                @"SELECT FiscalYearID, StartDate, EndDate, Status, FiscalYear
FROM fiscal_years WHERE FiscalYearID = @fy LIMIT 1;",
                new[] { new MySqlParameter("@fy", MySqlDbType.Int32) { Value = fiscalYearId } },
                fy);
            if (fy.Rows.Count == 0)
            {
                return "السنة المالية غير موجودة.";
            }
            DataRow fr = fy.Rows[0];
            DateTime d = asOf.Date;
            DateTime start = Convert.ToDateTime(fr["StartDate"]).Date;
            DateTime end = Convert.ToDateTime(fr["EndDate"]).Date;
            // Any non-zero Status counts as closed.
            bool isClosed = Convert.ToInt32(fr["Status"]) != 0;
            string fyCode = Convert.ToString(fr["FiscalYear"]) ?? fiscalYearId.ToString();
            // Both bounds are inclusive and compared by date only, so a time of day on asOf never
            // pushes it out of range.
            if (d < start || d > end)
            {
                return string.Format("تاريخ الاحتساب {0:yyyy-MM-dd} خارج نطاق السنة المالية {1} ({2:yyyy-MM-dd} إلى {3:yyyy-MM-dd}).",
                    d, fyCode, start, end);
            }
            if (isClosed)
            {
                return "لا يمكن ترحيل ضرائب مؤجلة داخل سنة مالية مقفلة (" + fyCode + ").";
            }
            // Only the lock exception becomes a message. Any other error from the lock service
            // propagates to the caller.
            try
            {
                RalveDor.Models.DaqiqPostingLockService.EnsureDateNotLocked(d, tx);
            }
            catch (RalveDor.Models.PostingPeriodLockedException ex)
            {
                return ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Every early return leaves CanPost false and sets BlockReason. The checks run in order:
        /// feature enabled, rate in range, posting date valid, accounts resolvable. Only then are
        /// the items summed.
        /// </summary>
        public DeferredTaxPreview BuildPreview(int fiscalYearId, DateTime asOf, decimal taxRatePercent)
        {
            DeferredTaxPreview prev = new DeferredTaxPreview { TaxRatePercent = taxRatePercent };
            EnsureSchema();
            if (!IsEnabled())
            {
                prev.BlockReason = "ميزة ترحيل الضرائب المؤجلة معطّلة. فعّلها من الإعدادات المحاسبية ثم أدخل الفروق المؤقتة وحركاتها.";
                return prev;
            }
            // Zero, negative and above-100 rates are rejected. Fractional rates such as 0.5 pass,
            // although the message says 1–100.
            if (taxRatePercent <= 0m || taxRatePercent > 100m)
            {
                prev.BlockReason = "أدخل معدل ضريبة دخل صالحاً (1–100%).";
                return prev;
            }
            string periodErr = ValidatePostingDate(_db, fiscalYearId, asOf);
            if (periodErr != null)
            {
                prev.BlockReason = periodErr;
                return prev;
            }
            try
            {
                // All three accounts must resolve, or nothing can post. Each caption is looked up
                // only to show on the preview.
                RalveDor.AppForms.Settings.PostingAccountSettingsService settings =
                    new RalveDor.AppForms.Settings.PostingAccountSettingsService();
                prev.DtaAccountID = settings.ResolveRequiredAccount(
                    RalveDor.AppForms.Settings.PostingAccountSettingsService.DeferredTaxAssetAccountCode,
                    RalveDor.AppForms.Settings.PostingAccountSettingsService.DeferredTaxAssetAccountName);
                prev.DtlAccountID = settings.ResolveRequiredAccount(
                    RalveDor.AppForms.Settings.PostingAccountSettingsService.DeferredTaxLiabilityAccountCode,
                    RalveDor.AppForms.Settings.PostingAccountSettingsService.DeferredTaxLiabilityAccountName);
                prev.ExpenseAccountID = settings.ResolveRequiredAccount(
                    RalveDor.AppForms.Settings.PostingAccountSettingsService.IncomeTaxExpenseAccountCode,
                    RalveDor.AppForms.Settings.PostingAccountSettingsService.IncomeTaxExpenseAccountName);
                prev.DtaCaption = LookupAccountCaption(prev.DtaAccountID);
                prev.DtlCaption = LookupAccountCaption(prev.DtlAccountID);
                prev.ExpenseCaption = LookupAccountCaption(prev.ExpenseAccountID);
            }
            catch (Exception ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                prev.BlockReason = ex.Message + " اضبط حسابات DTA/DTL وضريبة الدخل من شاشة إعداد حسابات الترحيل.";
                return prev;
            }
            catch (Exception ex)
            {
                string logId = RalveDor.Models.DaqiqErrorHandling.LogException(
                    ex,
                    RalveDor.Models.DaqiqErrorCategory.Posting,
                    "DeferredTaxService.BuildPreview",
                    null,
                    "DeferredTax",
                    "build_preview",
                    null,
                    null,
                    null,
                    RalveDor.Models.DaqiqErrorSeverity.Error);
                prev.BlockReason = "تعذر قراءة حسابات الضرائب المؤجلة." + Environment.NewLine +
                    "الرجاء التحقق من حسابات DTA وDTL في شاشة الإعدادات ثم المحاولة مرة أخرى." +
                    (string.IsNullOrWhiteSpace(logId) ? string.Empty : Environment.NewLine + "رقم الملاحظة: " + logId + ".");
                return prev;
            }

            DataTable items = GetItems(fiscalYearId);
            // Positive differences add to the taxable total and negative ones add their magnitude
            // to the deductible total. Zero rows count toward neither but still count as items
            // below.
            foreach (DataRow row in items.Rows)
            {
                decimal diff = Convert.ToDecimal(row["TemporaryDifference"]);
                if (diff > 0m)
                {
                    prev.TaxableDifferences += diff;
                }
                else if (diff < 0m)
                {
                    prev.DeductibleDifferences += (-diff);
                }
            }
            // Each required balance is total × rate / 100, rounded to 3 decimals away from zero.
            // For example, taxable 10,000 at 20% gives RequiredDtl 2,000.000.
            prev.RequiredDtl = Math.Round(prev.TaxableDifferences * taxRatePercent / 100m, 3, MidpointRounding.AwayFromZero);
            prev.RequiredDta = Math.Round(prev.DeductibleDifferences * taxRatePercent / 100m, 3, MidpointRounding.AwayFromZero);
            // Posted balances up to the end of asOf. The DTL balance is sign-flipped so that a
            // credit balance reads as positive.
            prev.ExistingDta = GetAssetBalance(prev.DtaAccountID, asOf);
            prev.ExistingDtl = GetLiabilityBalance(prev.DtlAccountID, asOf);
            // Deltas below 0.005 in absolute value are treated as zero. Only when both are that
            // small is the preview blocked as "nothing to post".
            if (Math.Abs(prev.DeltaDta) < 0.005m && Math.Abs(prev.DeltaDtl) < 0.005m)
            {
                prev.BlockReason = items.Rows.Count == 0
                    ? "لا توجد بنود فروق مؤقتة مسجلة لهذه السنة المالية (أو الاحتياجات = الأرصدة المسجلة)."
                    : "الاحتياج الحالي = الأرصدة المرحلة؛ لا حاجة لحركة.";
                return prev;
            }
            // With no items but posted balances still present, posting stays allowed, and the
            // deltas reverse those balances to zero.
            if (items.Rows.Count == 0)
            {
                prev.Notes = "لا توجد بنود فروق مؤقتة مسجلة؛ الذمم المسجلة إن وُجدت يجب أن تعود إلى الصفر.";
            }
            prev.CanPost = true;
            return prev;
        }

        /// <summary>
        /// Returns a PostResult that is never null. Success is set only after the entry and the run
        /// row are saved. Every failure path returns a message instead of throwing.
        /// </summary>
        public ProvisionWizardService.PostResult Post(int fiscalYearId, DateTime asOf, DeferredTaxPreview preview, int userId)
        {
            ProvisionWizardService.PostResult result = new ProvisionWizardService.PostResult();
            try
            {
                EnsureSchema();
                // A missing preview or a blocked one is refused before any locking or database
                // write.
                if (preview == null || !preview.CanPost)
                {
                    result.Message = preview?.BlockReason ?? "لا توجد حركة للترحيل.";
                    return result;
                }
                string periodErr = ValidatePostingDate(_db, fiscalYearId, asOf);
                if (periodErr != null)
                {
                    result.Message = periodErr;
                    return result;
                }
                Regs Reg = new Regs();
                DatabaseAccess DB = Reg.xClsDb;
                // The named lock is taken and released inside this one callback. GET_LOCK waits up
                // to 10 seconds and returns 1 only when the lock was obtained.
                DB.InConnection(() =>
                {
                    // One lock per fiscal year, so two posts for the same year run one after
                    // another, while different years do not block each other.
                    string lockName = string.Format("RalveDor_deferred_tax_{0}", fiscalYearId);
                    object lockResult = DB.ExecuteScalar(
                        "SELECT GET_LOCK(@n, 10);",
                        new MySqlParameter("@n", MySqlDbType.VarChar) { Value = lockName });
                    if (lockResult == null || lockResult == DBNull.Value || Convert.ToInt32(lockResult) != 1)
                    {
                        result.Message = "تعذر الحصول على قفل ترحيل الضرائب المؤجلة للسنة المحددة خلال المهلة المحددة. حاول مرة أخرى بعد انتهاء عملية الترحيل الجارية.";
                        return;
                    }
                    try
                    {
                        // Refuses to post when the same fiscal year already has a header dated
                        // asOf whose notes contain the carried-forward opening marker.
                        object collision = DB.ExecuteScalar(
                            @"SELECT 1 FROM reg_head
WHERE FiscalYearID = @fy AND DATE(CreatedDate) = @asOf AND RegHeadNotes LIKE CONCAT('%', @k, '%')
LIMIT 1;",
                            new MySqlParameter("@k", MySqlDbType.VarChar) { Value = CarriedForwardOpeningService.RunMarkerPrefix },
                            new MySqlParameter("@fy", MySqlDbType.Int32) { Value = fiscalYearId },
                            new MySqlParameter("@asOf", MySqlDbType.Date) { Value = asOf.Date });
                        if (collision != null && collision != DBNull.Value)
                        {
                            result.Message = string.Format(
                                "توجد قيود رصيد افتتاحي مرحلة مجددة بتاريخ {0:yyyy-MM-dd} داخل السنة المالية المفتوحة. ",
                                asOf) + "احذفها أو راجعها قبل ترحيل الضرائب المؤجلة لتفادي ظهورها في كشف الدخل.";
                            return;
                        }

                        FiscalYear fiscalYearHelper = new FiscalYear();
                        // The date must still map to the same open fiscal year. Otherwise the
                        // caller's preview was built for the wrong year.
                        int targetOpenFy = fiscalYearHelper.EnsureOpenYearForDate(asOf.Date);
                        if (targetOpenFy != fiscalYearId)
                        {
                            result.Message = string.Format(
                                "تم تغيير السنة المالية المعتمدة لتاريخ {0:yyyy-MM-dd} قبل بدء الترحيل. أعد الاحتساب.",
                                asOf);
                            return;
                        }
                        // Recomputes the preview inside the lock. Deltas differing by 0.005 or
                        // more, or any changed account ID, abort the post so the user previews
                        // again.
                        DeferredTaxPreview freshPreview = BuildPreview(fiscalYearId, asOf, preview.TaxRatePercent);
                        if (!freshPreview.CanPost)
                        {
                            result.Message = freshPreview.BlockReason ?? "لا توجد حركة للترحيل.";
                            return;
                        }
                        if (Math.Abs(freshPreview.DeltaDta - preview.DeltaDta) >= 0.005m ||
                            Math.Abs(freshPreview.DeltaDtl - preview.DeltaDtl) >= 0.005m ||
                            freshPreview.DtaAccountID != preview.DtaAccountID ||
                            freshPreview.DtlAccountID != preview.DtlAccountID ||
                            freshPreview.ExpenseAccountID != preview.ExpenseAccountID)
                        {
                            result.Message = "تغيرت بنود الفروق أو الحسابات قبل بدء الترحيل؛ أعد معاينة الحركة قبل الحفظ.";
                            return;
                        }
                        // From here on, the fresh figures are used, so what is booked matches the
                        // database state under the lock.
                        preview = freshPreview;

                        Reg.RegHeadType = 6;
                        Reg.CreatedDate = asOf.Date;
                        Reg.FiscalYearID = targetOpenFy;
                        Reg.UserID = userId;
                        Reg.RegHeadStatus = "Open";
                        // The notes carry RunMarkerPrefix, the fiscal year ID and the date, which
                        // is how a posted run can be recognised later.
                        Reg.RegHeadNotes = string.Format(
                            "ترحيل ضرائب مؤجلة IAS 12 بتاريخ {0:yyyy-MM-dd} بمعدل ضريبة {1:0.##}% — ",
                            asOf,
                            preview.TaxRatePercent) + string.Format(
                            "{0}السنة المالية {1}، تاريخ الاحتساب {2:yyyy-MM-dd}.",
                            RunMarkerPrefix,
                            fiscalYearId,
                            asOf);
                        Reg.InitializeDetailsTable();
                        int lineNo = 1;
                        // A positive DTA delta debits DTA and credits tax expense. A negative one
                        // debits expense and credits DTA. For example, DeltaDta −120 books Dr
                        // expense 120 / Cr DTA 120.
                        if (Math.Abs(preview.DeltaDta) >= 0.005m)
                        {
                            decimal amt = Math.Abs(preview.DeltaDta);
                            bool debitDta = preview.DeltaDta > 0m;
                            AddLine(Reg, debitDta ? preview.DtaAccountID : preview.ExpenseAccountID,
                                amt, 0m,
                                debitDta ? "DTX EXP DTA — زيادة أصل ضريبة مؤجلة" : "DTX EXP DTA — تقليل أصل ضريبة مؤجلة",
                                lineNo++);
                            AddLine(Reg, debitDta ? preview.ExpenseAccountID : preview.DtaAccountID,
                                0m, amt,
                                debitDta ? "DTX EXP DTE — ائتمان ضريبة الدخل" : "DTX EXP DTA — ائتمان أصل ضريبة مؤجلة",
                                lineNo++);
                        }
                        // A positive DTL delta debits tax expense and credits DTL. A negative one
                        // debits DTL and credits expense. Each block adds one balanced pair, so
                        // the entry has two or four lines.
                        if (Math.Abs(preview.DeltaDtl) >= 0.005m)
                        {
                            decimal amt = Math.Abs(preview.DeltaDtl);
                            bool increaseLiability = preview.DeltaDtl > 0m;
                            AddLine(Reg, increaseLiability ? preview.ExpenseAccountID : preview.DtlAccountID,
                                amt, 0m,
                                increaseLiability ? "DTX EXP DTE — مصروف ضريبة مؤجلة" : "DTX EXP DTL — تقليل خصم لمبلغ سابق",
                                lineNo++);
                            AddLine(Reg, increaseLiability ? preview.DtlAccountID : preview.ExpenseAccountID,
                                0m, amt,
                                increaseLiability ? "DTX EXP DTL — زيادة ضريبة مؤجلة مستحقة" : "DTX EXP DTE — ائتمان ضريبة الدخل",
                                lineNo++);
                        }
                        // The posting-date lock is checked again inside the transaction, so a
                        // period locked since the preview still blocks the save. The header, its
                        // lines and the run row commit or roll back together.
                        DB.InTransaction(() =>
                        {
                            RalveDor.Models.DaqiqPostingLockService.EnsureDateNotLocked(asOf.Date, DB.CurrentAmbientTransaction);
                            Reg.SaveManualReg(false);
                            // Stores net figures as DTA minus DTL. For example, RequiredDta 300
                            // and RequiredDtl 2,000 give RequiredDeferredTax −1,700.
                            DB.RunSql(
                                @"INSERT INTO deferred_tax_runs
 (RunMarker, DateFiscalYearID, AsOf, RegHeadID, RequiredDeferredTax, AnchorBalanceBefore, DeltaBooked, UserID, NotesStr)
VALUES (@k, @fy, @asOf, @head, @req, @before, @delta, @uid, @notes)",
                                new MySqlParameter("@k", MySqlDbType.VarChar) { Value = CarriedForwardOpeningService.RunMarkerPrefix },
                                new MySqlParameter("@fy", MySqlDbType.Int32) { Value = fiscalYearId },
                                new MySqlParameter("@asOf", MySqlDbType.Date) { Value = asOf.Date },
                                new MySqlParameter("@head", MySqlDbType.Int32) { Value = Reg.RegHeadID },
                                new MySqlParameter("@req", MySqlDbType.Decimal) { Value = (preview.RequiredDta - preview.RequiredDtl) },
                                new MySqlParameter("@before", MySqlDbType.Decimal) { Value = (preview.ExistingDta - preview.ExistingDtl) },
                                new MySqlParameter("@delta", MySqlDbType.Decimal) { Value = (preview.DeltaDta - preview.DeltaDtl) },
                                new MySqlParameter("@uid", MySqlDbType.Int32) { Value = userId },
                                new MySqlParameter("@notes", MySqlDbType.Text)
                                {
                                    Value = string.Format("ترحيل ضرائب مؤجلة {0:0.##}%: DTA {1:N3} / {2:N3} − DTL {3:N3} / {4:N3}",
                                        preview.TaxRatePercent, preview.RequiredDta, preview.ExistingDta, preview.RequiredDtl, preview.ExistingDtl)
                                });
                        });
                        result.Success = true;
                        result.RegHeadID = Reg.RegHeadID;
                        result.RegHeadCode = Reg.RegHeadCode;
                        result.Message = "تم ترحيل الضرائب المؤجلة بنجاح." + Environment.NewLine +
                            "رقم القيد: " + Reg.RegHeadCode + Environment.NewLine +
                            string.Format("صافي حركة الأصل {0:N2} / حركة الالتزام {1:N2} مقابل ضريبة الدخل.", preview.DeltaDta, preview.DeltaDtl);
                        // The audit entry is written after the transaction and outside it.
                        new AuditTrailService(DB).Log(
                            "Settings", "Create", Convert.ToString(Reg.RegHeadID),
                            string.Format(
                                "ترحيل الضرائب المؤجلة {0} بتاريخ {1:yyyy-MM-dd}، معدل الضريبة {2:0.##}% — DTA {3:N2} − DTL {4:N2}.",
                                Reg.RegHeadCode,
                                asOf,
                                preview.TaxRatePercent,
                                preview.DeltaDta,
                                preview.DeltaDtl),
                            userId,
                            fiscalYearId);
                    }
                    finally
                    {
                        // Errors while releasing the lock are swallowed, so they cannot replace
                        // the result or the exception already produced above.
                        try
                        {
                            DB.ExecuteScalar(
                                "SELECT RELEASE_LOCK(@n);",
                                new MySqlParameter("@n", MySqlDbType.VarChar) { Value = lockName });
                        }
                        catch (MySql.Data.MySqlClient.MySqlException) { }
                        catch (InvalidOperationException) { }
                    }
                });
                return result;
            }
            catch (OperationCanceledException ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                string logId = RalveDor.Models.DaqiqErrorHandling.LogException(
                    ex,
                    RalveDor.Models.DaqiqErrorCategory.Accounting,
                    "DeferredTaxService.Post",
                    null,
                    "DeferredTax",
                    "post",
                    null,
                    null,
                    null,
                    RalveDor.Models.DaqiqErrorSeverity.Error);
                result.Message = "تعذر ترحيل الضرائب المؤجلة بسبب خطأ تقني. تم حفظ التفاصيل في سجل الأخطاء للمراجعة." +
                    (string.IsNullOrWhiteSpace(logId) ? string.Empty : Environment.NewLine + "رقم الملاحظة: " + logId + ".");
                return result;
            }
        }

        /// <summary>
        /// Appends one detail row to the entry. Exactly one of debit or credit is non-zero. Each
        /// row is tagged with RunKind and ordered by lineNo.
        /// </summary>
        private static void AddLine(Regs Reg, int accountId, decimal debit, decimal credit, string note, int lineNo)
        {
            DataRow row = Reg.Dt_Details.NewRow();
            row[Regs.CSdHeadId] = accountId;
            row[Regs.CSdDebitValue] = debit;
            row[Regs.CSdCreditValue] = credit;
            row[Regs.CSdDetailsNotesStr] = note;
            row[Regs.CSdDeferredTaxRun] = RunKind;
            row[Regs.CSdcOrder] = lineNo;
            row[Regs.CSdStatus] = string.Empty;
            row[Regs.CSdAnalyzeIndex] = 0;
            Reg.Dt_Details.Rows.Add(row);
        }

        /// <summary>
        /// Returns "code — name", or just the ID as text when the account row does not exist.
        /// </summary>
        private string LookupAccountCaption(int accountId)
        {
            DataTable dt = new DataTable();
            _db.GetData(
                "SELECT AccountCode, AccountName FROM accounting_tree WHERE AccountID = @id LIMIT 1",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = accountId } },
                dt);
            if (dt.Rows.Count == 0)
            {
                return Convert.ToString(accountId);
            }
            return string.Format("{0} — {1}", dt.Rows[0]["AccountCode"], dt.Rows[0]["AccountName"]);
        }

        private decimal GetAccountBalance(int accountId, DateTime asOf)
        {
            // Sums Debit − Credit over posted rows up to 23:59:59 on asOf, excluding RegHeadType 5
            // rows and bounded below by the anchor clause. A result with no rows is 0.
            object raw = _db.ExecuteScalar(
                "SELECT COALESCE(SUM(Debit - Credit), 0) FROM poststatisticstree WHERE RegHeadType != 5 AND HeadID = @id AND CreatedDate <= @asOf" + PostedEntriesSqlFilter.Clause("poststatisticstree") + AccountBalanceAnchorSql.LowerBoundClause("CreatedDate", "@asOf") + ";",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = accountId },
                new MySqlParameter("@asOf", MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1).AddSeconds(-1) });
            return raw != null && raw != DBNull.Value ? Convert.ToDecimal(raw) : 0m;
        }

        private decimal GetAssetBalance(int accountId, DateTime asOf)
        {
            return Math.Round(GetAccountBalance(accountId, asOf), 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Negates the debit-minus-credit balance, so a normal credit balance on the liability
        /// account is positive, like the required DTL.
        /// </summary>
        private decimal GetLiabilityBalance(int accountId, DateTime asOf)
        {
            return Math.Round(-GetAccountBalance(accountId, asOf), 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Shared by all instances. True only after the ItemKind column was found, and reset by the
        /// callback registered in the static constructor.
        /// </summary>
        private static bool _itemKindChecked;
    }
}
