/*
 * Records and cancels impairment losses and their reversals on fixed assets as accounting events
 * that are separate from depreciation, and lists them in a history. BuildPreview validates the
 * request and resolves the loss or gain account and the provision account. It then works out the
 * amount, the balanced journal lines and a revised monthly depreciation, and reports any problem
 * in BlockReason. Post rebuilds that preview inside one database transaction, writes an event row
 * and an optional depreciation-revision event, posts the journal, syncs cash flow and writes the
 * audit log. Undo checks many conditions first, then posts a mirrored reversal journal and marks
 * the event cancelled in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using App;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>عملية الانخفاض السنوي في قيمة أصل ثابت، منفصلة تماماً عن الاهتلاك.
    ///
    /// المبدأ المحاسبي: الاهتلاك هو توزيع منهجي للمبلغ القابل للاهتلاك على العمر النافع، اما الانخفاض فهو
    /// خسارة تنزّل قيمة الدفاتر الى المبلغ القابل للاسترداد، ولهذا السبب تسير بمسار مختلف تماماً:
    ///   انخفاض (خسارة): مدين حساب خسارة الانخفاض ـ دائن حساب مخصص الانخفاض المرتبط بأصل (او بفئة) الأصل.
    ///   ارتفاع (عكس حتى التكلفة فقط): مدين حساب مخصص الانخفاض ـ دائن حساب ارباح العكس.
    ///
    /// الحسابات تختار تلقائياً حسب فئة الأصل (المعدات، المباني، الأثاث، الشهرة، وهكذا) سواء الخسارة او
    /// المخصص او العكس، ويمكن تغيير حساب المخصص يدوياً قبل الترحيل.</summary>
    public sealed class AssetImpairmentService
    {
        /// <summary>
        /// These two strings are stored as the event Kind. Post writes Posted for a loss and
        /// Cancelled for a reversal. GetHistory and Undo compare ImpairmentKind with these same
        /// strings to tell the two kinds apart, so changing either value stops existing rows from
        /// being recognised.
        /// </summary>
        public const string AuditActionPosted = "ASSET_IMPAIRMENT_POSTED";
        public const string AuditActionCancelled = "ASSET_IMPAIRMENT_CANCELLED";

        /// <summary>
        /// Created with null, this asset service supplies the database access and the schema flag
        /// that every other member of this class reads through Db and HasSchema.
        /// </summary>
        private readonly FixedAssetService _assets = new FixedAssetService(null);
        /// <summary>
        /// Maps role keys to the configured posting accounts. ResolveRoleAccount reads the loss,
        /// reversal-gain and provision accounts from it.
        /// </summary>
        private readonly RalveDor.AppForms.Settings.PostingAccountSettingsService _posting = new RalveDor.AppForms.Settings.PostingAccountSettingsService();

        private DatabaseAccess Db { get { return _assets.Db; } }
        /// <summary>
        /// Every public entry point checks this first. GetHistory returns an empty table and the
        /// other methods return a block or error message, so nothing runs before the events schema
        /// upgrade.
        /// </summary>
        public bool HasSchema { get { return _assets.HasEventsSchema; } }

        // ------------------------------------------------------------ query
        public DataTable GetHistory(int assetId = 0, bool includeCancelled = true)
        {
            var dt = new DataTable();
            // Without the schema the caller still gets a table, but it has no columns, including
            // the caption columns added below.
            if (!HasSchema) return dt;
            var ps = new List<MySqlParameter>();
            // Only events flagged HasImpairment=1 are listed, and any extra filter is joined with
            // AND. An assetId of zero or less means every asset, and includeCancelled=false keeps
            // only rows whose CancelledAt is null.
            var where = new List<string> { "ae.HasImpairment=1" };
            if (assetId > 0) { where.Add("ae.AssetID=@aid"); ps.Add(new MySqlParameter("@aid", MySqlDbType.Int32) { Value = assetId }); }
            if (!includeCancelled) where.Add("ae.CancelledAt IS NULL");
            // The joins are LEFT joins, so an event still appears when its card, provision account
            // or journal head is missing, with null code and caption columns. Rows come newest
            // first by effective date, and EventID breaks ties.
            Db.GetData(
                "SELECT ae.EventID,ae.AssetID,fa.AssetCode,fa.AssetName,ae.EffectiveDate," +
                "ae.ImpairmentKind,ae.ImpairmentRecoverableAmount AS RecoverableAmount," +
                "ae.ImpairmentLossAmount AS Amount,ae.ImpairmentProvisionAccountID AS ProvisionAccountID," +
                "acp.AccountNameA AS ProvisionAccount,ae.CarryingBeforeAmount,ae.CarryingAfterAmount," +
                "ae.ProvisionBeforeAmount,ae.ProvisionAfterAmount,ae.MonthlyDepreciationBefore,ae.MonthlyDepreciationAfter," +
                "ae.ReverseRegHeadID,brh.HeadCode AS RegHeadCode,ae.CancelledAt,ae.CancelReason,ae.CancelledByUserID,ae.Notes " +
                "FROM dgnf_accumulated_depreciation_events ae " +
                "LEFT JOIN dgnf_acc_fixedassetcard fa ON fa.AssetID=ae.AssetID " +
                "LEFT JOIN acc_account acp ON acp.Fld1=ae.ImpairmentProvisionAccountID " +
                "LEFT JOIN DgnfPostRegHead brh ON brh.RegHeadID=ae.ReverseRegHeadID " +
                "WHERE " + string.Join(" AND ", where) +
                " ORDER BY ae.EffectiveDate DESC,ae.EventID DESC", ps.ToArray(), dt);
            // The three display columns are computed in memory after the query, and each is added
            // only if the result does not already have a column with that name.
            if (!dt.Columns.Contains("KindCaption")) dt.Columns.Add("KindCaption", typeof(string));
            if (!dt.Columns.Contains("StatusCaption")) dt.Columns.Add("StatusCaption", typeof(string));
            if (!dt.Columns.Contains("IsCancelled")) dt.Columns.Add("IsCancelled", typeof(bool));
            foreach (DataRow r in dt.Rows)
            {
                // A row counts as cancelled exactly when CancelledAt is not null. Undo relies on
                // the same test to refuse a second cancellation.
                bool cancelled = r["CancelledAt"] != DBNull.Value;
                // A row whose kind equals AuditActionCancelled is a reversal, because Post stores
                // that value for reversals. Any other kind is shown as a loss.
                r["KindCaption"] = Convert.ToString(r["ImpairmentKind"]) == AssetImpairmentService.AuditActionCancelled ? "عكس انخفاض" : "خسارة انخفاض";
                r["IsCancelled"] = cancelled;
                // A cancelled row shows the cancel state with the reason appended when one exists.
                // A live row shows the posted state followed by the journal head code, which is
                // empty when no journal was joined.
                r["StatusCaption"] = cancelled ? "ملغاة" + (Convert.ToString(r["CancelReason"]).Length > 0 ? " — " + r["CancelReason"] + ")" : string.Empty) : "مرحّلة — " + Convert.ToString(r["RegHeadCode"]);
                // Notes carrying the basis marker belong to consumption events, so the kind
                // caption set above is overwritten with the captions from
                // AssetDepreciationEventService.
                if (FixedAssetPostingHelpers.ContainsBasisMarker(Convert.ToString(r["Notes"])))
                {
                    r["KindCaption"] = Convert.ToString(r["ImpairmentKind"]) == AssetImpairmentService.AuditActionCancelled ? AssetDepreciationEventService.ConsumptionReversalCaption : AssetDepreciationEventService.ConsumptionLossCaption;
                }
            }

            return dt;
        }

        /// <summary>رصيد مخصص الانخفاض المتراكم الحالي للأصل.</summary>
        public decimal GetProvisionBalance(int assetId) { return FixedAssetPostingHelpers.GetAssetImpairmentBalance(Db, HasSchema, assetId); }

        /// <summary>رصيد مخصص الانخفاض لكل اصل بدفعة واحدة.</summary>
        public Dictionary<int, decimal> GetProvisionBalances() { return FixedAssetPostingHelpers.GetImpairmentBalancesByAsset(Db, HasSchema); }

        /// <summary>الرصيد لكل حساب مخصص انخفاض بدفعة واحدة.</summary>
        public Dictionary<int, decimal> GetProvisionBalancesByAccount() { return FixedAssetPostingHelpers.GetOpeningAccumDepByAsset(Db, HasSchema); }

        // ------------------------------------------------------------ preview
        public AssetImpairmentPreview BuildPreview(AssetImpairmentRequest req)
        {
            // The preview is filled step by step, and each check that fails sets BlockReason and
            // returns at once, leaving the later fields at their defaults. Post calls this same
            // method inside its transaction, so any rule added here also guards posting.
            var p = new AssetImpairmentPreview();
            // With a null request nothing is copied, so AssetID and the dates stay at their
            // defaults.
            if (req == null) { p.BlockReason = "لم يتم تحديد بيانات الانخفاض."; return p; }
            p.AssetID = req.AssetID;
            p.IsReversal = req.IsReversal;
            // This starts as the first day of the test date's month. ValidateRunsAfterDate below
            // may move it to a later month.
            p.EffectiveMonth = DepreciationScheduleCalculator.MonthStart(req.EffectiveDate);
            p.TestDate = req.EffectiveDate.Date;
            // The recoverable amount is rounded once here, and both the loss and reversal builders
            // work from this rounded value.
            p.RecoverableAmount = FixedAssetPostingHelpers.RoundMoney(req.RecoverableAmount);
            if (!HasSchema) { p.BlockReason = "لم تُنفَّذ ترقية النظام لإثبات الانخفاض في الأصول."; return p; }

            FixedAssetCard c = _assets.GetCardById(req.AssetID);
            if (c == null) { p.BlockReason = "الأصل غير موجود."; return p; }
            p.AssetCode = c.AssetCode;
            p.AssetName = c.AssetName;
            p.Cost = c.Cost;
            p.CategoryCaption = AssetImpairmentFamilies.Caption(AssetImpairmentFamilies.FromAssetAccountCode(c.AssetAccountCode));
            // A disposed card is expected to carry a DisposalDate, because the message reads
            // .Value directly.
            if (c.IsDisposed) { p.BlockReason = "الأصل مستبعد بتاريخ " + c.DisposalDate.Value.ToString("yyyy-MM-dd") + "."; return p; }
            // Goodwill losses are never reversed here. The block comes before the fiscal-year and
            // account checks, so it is reported even when those would also fail.
            if (req.IsReversal && AssetImpairmentFamilies.IsGoodwill(c.AssetAccountCode))
            {
                p.BlockReason = "لا يُعكس الانخفاض في الشهرة (حساب " + c.AssetAccountCode + ")." + Environment.NewLine +
                                "وفق العرف المحاسبي: يُحظر عكس خسارة الشهرة " +
                                "(شهادة التفسير الدائم 19، تعديلات على دخل المعايير الدولية، 2018/12/19).";
                return p;
            }
            // Only an idle card that is also inactive is blocked. An idle but active card passes
            // this check.
            if (c.IsIdle && !c.IsActive) { p.BlockReason = "الأصل معطّل مؤقتاً — يُفعَّل أولاً ثم يُختبر الانخفاض."; return p; }

            string fyErr; int fyId; string fyName;
            // FiscalYearID and FiscalYearName come from this check. Post later uses FiscalYearID
            // for the period-open check, the journal and the audit log.
            fyErr = FixedAssetPostingHelpers.ValidatePostingDate(_assets, req.EffectiveDate, out fyId, out fyName);
            if (fyErr != null) { p.BlockReason = fyErr; return p; }
            p.FiscalYearID = fyId;
            p.FiscalYearName = fyName;

            // The helper returns the month the event applies to. When a depreciation run for the
            // test month is already posted, effMonth comes back later than the test month, and
            // AfterPostedRun records that shift before EffectiveMonth is overwritten.
            DateTime effMonth; string postingErr = FixedAssetPostingHelpers.ValidateRunsAfterDate(_assets, c, req.EffectiveDate, "الانخفاض", out effMonth);
            if (postingErr != null) { p.BlockReason = postingErr; return p; }
            p.AfterPostedRun = effMonth > p.EffectiveMonth;
            p.EffectiveMonth = effMonth;
            // Any message about posted depreciation periods on or after the chosen month blocks
            // the preview. This keeps an impairment from landing between runs that are already
            // booked.
            string postedDepErr = FixedAssetPostingHelpers.BuildPostedPeriodsMessage(Db, c.AssetID, p.EffectiveMonth, "الانخفاض");
            if (postedDepErr != null) { p.BlockReason = postedDepErr; return p; }

            // Accumulated depreciation is the card's opening amount plus all posted runs before
            // the effective month, then rounded. For example, an opening 1,000 and posted runs of
            // 3,000 give 4,000.
            p.AccumulatedDepreciation = FixedAssetPostingHelpers.RoundMoney(c.OpeningAccumDep + _assets.GetPostedRunsTotalBefore(c.AssetID, p.EffectiveMonth));
            p.ProvisionBefore = GetProvisionBalance(c.AssetID);
            // MonthlyBefore is the current scheduled instalment for the effective month. Post does
            // not use it, but the revision summary compares against it.
            p.MonthlyBefore = DepreciationScheduleCalculator.MonthAmount(c, p.AccumulatedDepreciation, p.EffectiveMonth);

            // Accounts are resolved before either builder runs, because both read LossAccountID
            // and ProvisionAccountID to write their journal lines and captions.
            string lossAccountError = ResolveAccounts(c, p, req.ProvisionAccountID);
            if (lossAccountError != null) { p.BlockReason = lossAccountError; return p; }

            if (p.IsReversal) BuildReversalPreview(c, req, p);
            else BuildLossPreview(c, req, p);

            // This note appears only when the effective month was moved past a run that was
            // already posted, to show why the event is dated to that later month.
            if (p.AfterPostedRun)
                p.Infos.Add("تاريخ الاختبار " + p.TestDate.ToString("yyyy-MM-dd") +
                            " داخل شهر " + DepreciationScheduleCalculator.MonthText(p.EffectiveMonth) +
                            " وتم ترحيل قسط هذا الشهر فعلياً؛ ينسب الانخفاض إلى هذا الشهر حفاظاً على ترتيب الأحداث دون إثبات اهتلاك مزدوج.");
            // This check runs only when the preview is still postable and has lines. Totals that
            // differ by more than 0.0005 block posting; for example, 100.0004 against 100.0000
            // still passes.
            if (p.CanPost && p.EntryLines.Count > 0 && Math.Abs(p.EntryDebitTotal - p.EntryCreditTotal) > 0.0005M)
                p.BlockReason = "القيد الناتج غير متوازن (مدين " + p.EntryDebitTotal.ToString("N2") + " مقابل دائن " + p.EntryCreditTotal.ToString("N2") +
                                "). يُرجع إلى المبرمج: المحرك مصمم ألا ينتج هذا أبداً، فهو مؤشر لعطل في برمجة العملية.";
            if (p.CanPost && p.EntryLines.Count > 0)
            {
                // The card-notice helper gets the account of every entry line. Any non-null text
                // it returns replaces BlockReason and so stops posting, even when it is phrased as
                // a warning.
                string revWarn = AssetCardNotices.BuildAssetCardWarning(Db, p.EntryLines.Select(l => l.AccountID), c);
                if (revWarn != null) p.BlockReason = revWarn;
            }
            return p;
        }

        /// <summary>
        /// Builds a loss. The loss equals carrying value minus recoverable amount with no upper
        /// cap, and the journal debits the loss account and credits the provision account. The
        /// remaining depreciation schedule is then recomputed.
        /// </summary>
        private void BuildLossPreview(FixedAssetCard c, AssetImpairmentRequest req, AssetImpairmentPreview p)
        {
            // Zero is accepted as a recoverable amount and writes the asset down to nothing. Only
            // negative values are rejected.
            if (p.RecoverableAmount < 0) { p.BlockReason = "المبلغ القابل للاسترداد لا يمكن أن يكون سالباً."; return; }
            // Example: a carrying value of 10,000 and a recoverable amount of 7,500 give a
            // requested loss of 2,500. A recoverable amount of 10,000 or more gives zero or less,
            // which blocks the preview and points the user to the reversal option.
            p.RequestedAmount = FixedAssetPostingHelpers.RoundMoney(p.CarryingBefore - p.RecoverableAmount);
            if (p.RequestedAmount <= 0)
            {
                p.BlockReason = "لا يوجد انخفاض يُثبت: المبلغ القابل للاسترداد " + p.RecoverableAmount.ToString("N2") + " اكبر او يساوي قيمة الدفاتر " + p.CarryingBefore.ToString("N2") + "." +
                                Environment.NewLine + "اذا كان الأصل قد استرد قيمته استخدم «عكس الانخفاض».";
                return;
            }
            p.Amount = p.RequestedAmount; // خسارة الانخفاض لا قيد لسقف قائم
            var nameById = FixedAssetPostingHelpers.GetAssetCaptions(Db, new[] { p.LossAccountID, p.ProvisionAccountID });
            // The debit line goes to the loss account and the credit line to the provision account
            // for the same amount, so the two lines always balance. Names come from a single
            // caption lookup for both ids.
            FixedAssetPostingHelpers.AddImpairmentLine(p.EntryLines, nameById, p.LossAccountID, p.Amount, 0M, "خسارة الانخفاض");
            FixedAssetPostingHelpers.AddImpairmentLine(p.EntryLines, nameById, p.ProvisionAccountID, 0M, p.Amount, "مخصص الانخفاض");
            // This runs only after Amount is fixed, because the schedule reads ProvisionAfter and
            // CarryingAfter from the preview.
            ApplyRemainingSchedule(c, req, p);
            p.Infos.Add("قيمة الأصل/الفئة " + p.Cost.ToString("N2") + " - اهتلاك " + p.AccumulatedDepreciation.ToString("N2") +
                        (p.ProvisionBefore > 0 ? " - مخصص سابق " + p.ProvisionBefore.ToString("N2") : string.Empty) +
                        " = قيمة الدفاتر " + p.CarryingBefore.ToString("N2") +
                        " > المبلغ القابل للاسترداد " + p.RecoverableAmount.ToString("N2") + " — يُثبت الفرق كخسارة انخفاض.");
            p.Infos.Add("قيمة الدفاتر بعد القيد لا تنزل عن المبلغ القابل للاسترداد (حد ادنى مبدئي دون رسملة اي خسارة منفصلة).");
            // For goodwill only an extra information line is added. The loss itself is built
            // exactly as for any other asset.
            if (AssetImpairmentFamilies.IsGoodwill(c.AssetAccountCode))
                p.Infos.Add("الشهرة: تختبر سنوياً (او فور وجود مؤشر) وتُثبت بها خسائر الانخفاض حسراً دون اهتلاك، " +
                            "وحظر أي عكس لاحق (شهادة التفسير الدائم 19، تعديلات على دخل المعايير الدولية، 2018/12/19).");
            p.CardChangeSummary = "المخصص المتراكم: " + p.ProvisionBefore.ToString("N2") + " → " + p.ProvisionAfter.ToString("N2") +
                                  " | قيمة الدفاتر: " + p.CarryingBefore.ToString("N2") + " → " + p.CarryingAfter.ToString("N2");
        }

        /// <summary>
        /// Builds a reversal. The request is the recoverable amount minus the carrying value. It is
        /// capped by how far carrying value sits below the value it would have had with no
        /// impairment, and by the provision balance. The journal then debits the provision account
        /// and credits the gain account held in LossAccountID.
        /// </summary>
        private void BuildReversalPreview(FixedAssetCard c, AssetImpairmentRequest req, AssetImpairmentPreview p)
        {
            // A reversal needs a positive provision balance. With none there is nothing to
            // release, whatever the recoverable amount is.
            if (p.ProvisionBefore <= 0) { p.BlockReason = "لا يوجد مخصص انخفاض قائم يُعكس."; return; }
            // Example: a carrying value of 7,000 and a recoverable amount of 9,000 give a
            // requested reversal of 2,000. A recoverable amount of 7,000 or less blocks the
            // preview.
            p.RequestedAmount = FixedAssetPostingHelpers.RoundMoney(p.RecoverableAmount - p.CarryingBefore);
            if (p.RequestedAmount <= 0)
            {
                p.BlockReason = "لا يوجد ما يُعكس: المبلغ القابل للاسترداد " + p.RecoverableAmount.ToString("N2") + " لا يتجاوز قيمة الدفاتر الحالية " + p.CarryingBefore.ToString("N2") + ".";
                return;
            }
            // سقف العكس: لا تعلو قيمة الدفاتر على ما كانت ستبلغه لو لم يُسجَّل انخفاض — العكس لا يرفع الأصل فوق قيمته المتوقعة.
            string capDetails;
            // The helper returns the carrying value the asset would have had with no impairment,
            // and fills capDetails with an explanatory text that is appended to the info line
            // below.
            p.NotionalCarrying = FixedAssetPostingHelpers.CalculateImpairmentAdjustment(Db, _assets, c, p.EffectiveMonth, p.AccumulatedDepreciation, out capDetails);
            // Continuing the example: a notional value of 8,200 against a carrying value of 7,000
            // gives a cap of 1,200. With a provision balance of 2,500 the cap stays 1,200, but
            // with a balance of 900 it drops to 900. A notional value at or below the carrying
            // value gives a cap of zero and blocks the preview.
            p.ReversalCap = FixedAssetPostingHelpers.RoundMoney(Math.Max(0M, p.NotionalCarrying - p.CarryingBefore));
            if (p.ReversalCap > p.ProvisionBefore) p.ReversalCap = p.ProvisionBefore;
            if (p.ReversalCap <= 0)
            {
                p.BlockReason = "لا يمكن العكس: قيمة الدفاتر الحالية " + p.CarryingBefore.ToString("N2") + " لا تقل عن القيمة التي كانت ستبلغها دون انخفاض " + p.NotionalCarrying.ToString("N2") +
                                " (الاهتلاك عكس الخسارة إلى قيمته المتوقعة).";
                return;
            }
            // The posted amount is the smaller of the request and the cap. In the example this is
            // 1,200 of the 2,000 requested.
            p.Amount = Math.Min(p.RequestedAmount, p.ReversalCap);
            var nameById = FixedAssetPostingHelpers.GetAssetCaptions(Db, new[] { p.LossAccountID, p.ProvisionAccountID });
            // The sides are the opposite of a loss: the provision account is debited and the
            // account in LossAccountID, resolved from the reversal role key, is credited.
            FixedAssetPostingHelpers.AddImpairmentLine(p.EntryLines, nameById, p.ProvisionAccountID, p.Amount, 0M, "تقليل مخصص الانخفاض");
            FixedAssetPostingHelpers.AddImpairmentLine(p.EntryLines, nameById, p.LossAccountID, 0M, p.Amount, "أرباح عكس الانخفاض");
            ApplyRemainingSchedule(c, req, p);
            p.Infos.Add("قيمة الدفاتر التي كانت ستبلغها دون انخفاض " + p.NotionalCarrying.ToString("N2") + " عند قيمة الدفاتر الحالية " + p.CarryingBefore.ToString("N2") +
                        " — سقف العكس " + p.ReversalCap.ToString("N2") + (capDetails.Length > 0 ? " (" + capDetails + ")" : string.Empty) +
                        "؛ يُثبت إرجاع المخصص (لا اكثر من سقف العكس — حظر رفع الأصل فوق قيمته المتوقعة).");
            // This extra line is added only when the cap cut the request down, so the user sees
            // both figures.
            if (p.Amount < p.RequestedAmount)
                p.Infos.Add("قيمة الانخفاض القابلة للعكس (لا تتجاوز سقف العكس) " + p.RequestedAmount.ToString("N2") + "، العكس المطلوب " + p.Amount.ToString("N2") + ".");
            p.CardChangeSummary = "المخصص المتراكم: " + p.ProvisionBefore.ToString("N2") + " → " + p.ProvisionAfter.ToString("N2") +
                                  " | قيمة الدفاتر: " + p.CarryingBefore.ToString("N2") + " → " + p.CarryingAfter.ToString("N2");
        }

        /// <summary>
        /// Sets RemainingMonthsAfter, MonthlyAfter and EffectiveResidualAfter. Post reads these to
        /// decide whether to insert a depreciation-revision event and what to put in it. Each case
        /// that needs no further depreciation sets the month count and instalment to zero and
        /// returns early.
        /// </summary>
        private void ApplyRemainingSchedule(FixedAssetCard c, AssetImpairmentRequest req, AssetImpairmentPreview p)
        {
            // Held-for-sale is checked before depreciability, so such a card always gets a zero
            // instalment.
            if (c.IsHeldForSale)
            {
                // معروض للبيع: لا احتساب لاحق فيه.
                p.RemainingMonthsAfter = 0;
                p.MonthlyAfter = 0M;
                p.EffectiveResidualAfter = c.EffectiveResidualValue;
                p.Infos.Add("الأصل معروض للبيع: لا أقساط اهتلاك دورية فيه، فلا قسط شهري بعد الانخفاض والمطالبة هي محاسبة الخسارة.");
                if (p.ProvisionAfter > 0)
                    p.Infos.Add("مخصص الانخفاض (" + p.ProvisionAfter.ToString("N2") + ") يخصم من بند الأصل المعروض للبيع في قائمة المركز المالي، وفق معيار المحاسبة المصري IFRS 5.");
                return;
            }
            if (!c.IsDepreciable)
            {
                p.RemainingMonthsAfter = 0;
                p.MonthlyAfter = 0M;
                p.EffectiveResidualAfter = c.EffectiveResidualValue;
                p.Infos.Add("الأصل غير قابل للاهتلاك (أصل لا ينقضي): لا قسط شهري بعد الانخفاض والمطالبة هي محاسبة الخسارة على المخصص.");
                return;
            }
            // A positive RemainingLifeMonths in the request overrides the life the calculator
            // derives. Zero or a negative value falls back to the calculator.
            int rem = req.RemainingLifeMonths > 0 ? req.RemainingLifeMonths : DepreciationScheduleCalculator.RemainingMonths(c, p.AccumulatedDepreciation, p.EffectiveMonth);
            // With no months left the event still posts, but RemainingMonthsAfter is zero, so Post
            // writes no revision event.
            if (rem <= 0)
            {
                p.RemainingMonthsAfter = 0;
                p.MonthlyAfter = 0M;
                p.EffectiveResidualAfter = c.EffectiveResidualValue;
                p.Warnings.Add("لا توجد اشهر متبقية للاهتلاك بعد انخفاض الأصل؛ تعديل المخصص محاسبي فقط ولا يُغيّر اهتلاكاً لاحقاً.");
                return;
            }
            // The provision is added to the net residual so that future depreciation stops at the
            // impaired value. Example: cost 12,000, net residual 0, provision after 2,500 and
            // accumulated depreciation 4,000 give an effective residual of 2,500 and a depreciable
            // amount of 12,000 − 2,500 − 4,000 = 5,500.
            decimal netResidual = _assets.NetResidualValue(c, p.EffectiveMonth);
            decimal effectiveResidualAfter = FixedAssetPostingHelpers.RoundMoney(netResidual + p.ProvisionAfter);
            decimal depreciableAfter = FixedAssetPostingHelpers.RoundMoney(p.Cost - effectiveResidualAfter - p.AccumulatedDepreciation);
            // Here the remaining months are still reported, but the instalment is zero. Post will
            // then write a revision event with that life and residual.
            if (depreciableAfter <= 0)
            {
                p.RemainingMonthsAfter = rem;
                p.MonthlyAfter = 0M;
                p.EffectiveResidualAfter = effectiveResidualAfter;
                p.Warnings.Add("المبلغ القابل للاهتلاك بعد الانخفاض صفر أو سالب، لذلك يبقى القسط الشهري صفراً.");
                return;
            }
            p.RemainingMonthsAfter = rem;
            p.EffectiveResidualAfter = effectiveResidualAfter;
            // The instalment is rounded to three decimals, away from zero. Continuing the example,
            // 5,500 over 22 months gives 250.000 a month, and the info line shows 3,000 a year.
            p.MonthlyAfter = Math.Round(depreciableAfter / rem, 3, MidpointRounding.AwayFromZero);
            p.Infos.Add("قيمة الدفاتر بعد الانخفاض " + p.CarryingAfter.ToString("N2") + " - صافي القيمة المتبقية " + netResidual.ToString("N2") +
                        " = قابل للاهتلاك " + depreciableAfter.ToString("N2") + " / " + rem.ToString(CultureInfo.InvariantCulture) + " شهر = قسط " + p.MonthlyAfter.ToString("N2") +
                        " شهري تقريباً (" + Math.Round(p.MonthlyAfter * 12M, 3, MidpointRounding.AwayFromZero).ToString("N2") + " سنوياً).");
            // The new instalment is always a straight division over the remaining months, so a
            // card on another method gets a warning rather than a block.
            if (!c.IsStraightLine)
                p.Warnings.Add("الأصل قسط متناقص والانخفاض يعاد احتسابه بالقسط الثابت على الاشهر المتبقية، استثناء يدوي بعد مراجعة طبيعة الأصل.");
        }

        /// <summary>
        /// Returns null on success or an error text. Success fills LossAccountID, LossRoleKey,
        /// ProvisionAccountID, ProvisionRoleKey and ProvisionAccountCaption on the preview. The
        /// asset account code decides the family, and the family decides the role keys.
        /// </summary>
        private string ResolveAccounts(FixedAssetCard c, AssetImpairmentPreview p, int accountId)
        {
            AssetImpairmentFamily fam = AssetImpairmentFamilies.FromAssetAccountCode(c.AssetAccountCode);
            // A reversal credits the reversal-gain role in place of the loss role. Both values are
            // stored in the same LossAccountID field.
            string lossKey = p.IsReversal ? AssetImpairmentRoles.ReversalRoleKey(fam) : AssetImpairmentRoles.LossRoleKey(fam);
            var (lossId, lossKeyUsed, lossErr) = ResolveRoleAccount(lossKey, fam, p, p.IsReversal ? "تم استخدام بند عكس الانخفاض " : "تم استخدام بند خسارة الانخفاض ");
            // When no account is configured for the role, the caption text that comes back from
            // the lookup is returned as the error.
            if (lossId <= 0) return lossErr;
            p.LossAccountID = lossId;
            p.LossRoleKey = lossKeyUsed;

            string provKey = AssetImpairmentRoles.ProvisionRoleKey(fam);
            // The role's provision account is resolved even when the user has picked one, because
            // ValidateProvisionOverride uses it to find the expected code prefix.
            var (provRolePrepared, provisionKeyUsed, provRoleErr) = ResolveRoleAccount(provKey, fam, p, "تم استخدام بند مخصص الانخفاض ");
            int provisionId = provRolePrepared;
            // A manual account is validated and then takes the place of the role account. A
            // missing role account is an error only when no manual account was given.
            if (accountId > 0)
            {
                string sharedProvisionError = ValidateProvisionOverride(accountId, provRolePrepared, c, p);
                if (sharedProvisionError != null) return sharedProvisionError;
                provisionId = accountId;
            }
            else if (provisionId <= 0) return provRoleErr;

            p.ProvisionAccountID = provisionId;
            p.ProvisionRoleKey = provisionKeyUsed;
            if (p.IsReversal)
            {
                // القيد العكسي يجب أن يمس حساب المخصص المسجّل في قيد الانخفاض الأصلي.
                int origProvision = FixedAssetPostingHelpers.GetPostedRunCount(Db, HasSchema, c.AssetID);
                if (origProvision > 0 && origProvision != p.ProvisionAccountID)
                {
                    p.ProvisionAccountID = origProvision;
                    p.Infos.Add("تم اعتماد حساب المخصص المسجل في قيد الانخفاض الأساسي لاستخدامه في العكس.");
                }
            }
            var provNames = FixedAssetPostingHelpers.GetAssetCaptions(Db, new[] { p.ProvisionAccountID });
            string provName;
            // When no caption is found the provision caption is left empty rather than null.
            p.ProvisionAccountCaption = provNames.TryGetValue(p.ProvisionAccountID, out provName) ? provName : string.Empty;
            return null;
        }

        /// <summary>
        /// The tuple names the resolved account id, the role key used and an error text. On failure
        /// the id is 0 and the error is the role caption that comes back from the lookup.
        /// </summary>
        private (int AccountID, string roleKey, string error) ResolveRoleAccount(string key, AssetImpairmentFamily fam, AssetImpairmentPreview p, string roleNote)
        {
            int id = AssetImpairmentRoles.ResolvePostingAccount(_posting, key, out string roleCaption);
            if (id <= 0) return (0, key, roleCaption);
            // The family-match note is skipped for the Other family, which has no specific
            // category caption to show.
            if (fam != AssetImpairmentFamily.Other)
                p.Infos.Add(roleNote + "المتوافق مع فئة «" + p.CategoryCaption + "»: «" + AssetImpairmentRoles.RoleCaption(key) + "».");
            return (id, key, null);
        }

        /// <summary>
        /// Returns null when the chosen account may be used, or a blocking message when it may not.
        /// A mismatch with the expected code prefix only adds a warning.
        /// </summary>
        private string ValidateProvisionOverride(int accountId, int basePid, FixedAssetCard card, AssetImpairmentPreview p)
        {
            // The provision may not share an account with the card's asset,
            // accumulated-depreciation or expense accounts, since that would mix the provision
            // into those balances.
            if (accountId == card.AssetAccountID || accountId == card.AccumDepAccountID || accountId == card.DepExpenseAccountID)
                return "حساب مخصص الانخفاض المختار مستخدم كحساب أصل أو مجمع أو مصروف في الأصل الثابت، وهذا غير مسموح. " +
                       "اختر حساباً مخصصاً للانخفاض المتراكم فقط.";

            DataTable accountDt = new DataTable();
            // LIMIT 1 reads at most one row, and a null Fld6 is read as 0, so only an explicit 1
            // rejects the account.
            Db.GetData("SELECT Fld1,AccountNameA,IFNULL(Fld6,0) AS Fld6 FROM acc_account WHERE Fld1=@id LIMIT 1",
                       new[] {
                           new MySqlParameter("@id", MySqlDbType.Int32) { Value = accountId }
                       }, accountDt);
            if (accountDt.Rows.Count == 0)
                return "حساب مخصص الانخفاض غير موجود.";
            string accountCaption = (Convert.ToString(accountDt.Rows[0]["AccountNameA"]) ?? string.Empty).Trim();
            if (Convert.ToInt32(accountDt.Rows[0]["Fld6"]) == 1)
                return "الحساب «" + accountCaption + "» مجمع (غير تراكمي)؛ لا يُسجل عليه مخصص الانخفاض.";

            // The prefix comes from the role's provision account. When the helper returns an empty
            // prefix, no warning is raised.
            string baseCode = FixedAssetPostingHelpers.GetCategoryCodePrefix(Db, basePid);
            if (baseCode.Length > 0 && !accountCaption.StartsWith(baseCode, StringComparison.Ordinal))
                p.Warnings.Add("الحساب المختار «" + accountCaption + "» خارج الفرع الافتراضي " + baseCode + "؛ تأكد أنه مخصص الانخفاض الصحيح.");

            return null;
        }

        // ------------------------------------------------------------ post
        public AssetImpairmentPostResult Post(AssetImpairmentRequest req, int userId)
        {
            // Returns a result object and never throws. Success is set only after the journal,
            // events, cash-flow sync and audit log have all been written inside the transaction.
            var result = new AssetImpairmentPostResult();
            if (req == null) { result.Message = "لم يتم تحديد بيانات الانخفاض."; return result; }
            try
            {
                if (!HasSchema)
                { result.Message = "لم تُنفَّذ ترقية النظام لإثبات الانخفاض في الأصول."; return result; }
                var reg = new Regs();
                var regDb = reg.xClsDb;
                // All writes use the connection and transaction handed to this callback. Reg is
                // created first so that the posting period check and PostFromLines run on the same
                // transaction.
                regDb.InConnection(() => regDb.InTransaction((conn, tr) =>
                {
                    FixedAssetCard c = FixedAssetPostingHelpers.LoadFixedAssetCard(conn, tr, req.AssetID);
                    if (c == null) throw new InvalidOperationException("الأصل غير موجود.");
                    // The preview is rebuilt from the request rather than taken from the caller.
                    // This way the amount, the accounts and every block rule are checked again at
                    // posting time.
                    AssetImpairmentPreview p = BuildPreview(req);
                    // Marking the exception as user-facing lets the matching catch below return
                    // BlockReason as it is, instead of logging it as a failure.
                    if (!p.CanPost) throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(p.BlockReason));

                    reg.EnsurePostingPeriodOpen(p.FiscalYearID, req.EffectiveDate.Date, tr);

                    // The impairment event is inserted before the journal, so its id can be placed
                    // in the journal header marker. ToAccumDepAccountID carries the provision
                    // account that was used.
                    long evId = FixedAssetPostingHelpers.InsertAssetEvent(conn, tr, new FixedAssetPostingHelpers.AssetEventRecord
                    {
                        AssetID = c.AssetID,
                        Kind = p.IsReversal ? AssetImpairmentService.AuditActionCancelled : AssetImpairmentService.AuditActionPosted,
                        EffectiveDate = req.EffectiveDate.Date,
                        Amount = p.Amount,
                        FromAssetAccountID = c.AssetAccountID,
                        FromAccumDepAccountID = c.AccumDepAccountID,
                        ToAccumDepAccountID = p.ProvisionAccountID,
                        FromDepExpenseAccountID = c.DepExpenseAccountID,
                        FromStatus = AssetCardStatus.Normalize(c.Status),
                        Notes = FixedAssetService.TrimToLength((p.IsReversal ? "عكس انخفاض" : "انخفاض") + " — المبلغ القابل للاسترداد " +
                                p.RecoverableAmount.ToString("N2") + (string.IsNullOrWhiteSpace(req.Notes) ? string.Empty : " — " + req.Notes.Trim()), 500),
                        UserID = userId
                    });

                    long revisionEventId = 0;
                    // A revision event is added only when months remain and the card is
                    // depreciable. Otherwise revisionEventId stays 0, and that 0 is still what
                    // gets passed on below.
                    if (p.RemainingMonthsAfter > 0 && c.IsDepreciable)
                    {
                        revisionEventId = FixedAssetPostingHelpers.InsertAssetEvent(conn, tr, new FixedAssetPostingHelpers.AssetEventRecord
                        {
                            AssetID = c.AssetID,
                            Kind = "ChangeDepreciationRate",
                            EffectiveDate = p.EffectiveMonth > req.EffectiveDate.Date ? p.EffectiveMonth : req.EffectiveDate.Date,
                            UsefulLifeMonthsAfter = p.RemainingMonthsAfter,
                            ResidualValueAfter = p.EffectiveResidualAfter,
                            AnnualRateAfter = DepreciationScheduleCalculator.AnnualRatePercent(p.RemainingMonthsAfter),
                            DepreciationMethodAfter = c.EffectiveMethod,
                            FromAssetAccountID = c.AssetAccountID,
                            FromAccumDepAccountID = c.AccumDepAccountID,
                            FromDepExpenseAccountID = c.DepExpenseAccountID,
                            FromStatus = AssetCardStatus.Normalize(c.Status),
                            Notes = FixedAssetService.TrimToLength("تعديل المبلغ المتبقي للاهتلاك بسبب " + (p.IsReversal ? "عكس الانخفاض" : "الانخفاض") +
                                    ": القسط الشهري يصبح " + p.MonthlyAfter.ToString("N2") + " على " + p.RemainingMonthsAfter.ToString(CultureInfo.InvariantCulture) +
                                    " شهر متبقية — لا تُشطب تراكمات مصاريف مرحّلة سابقاً.", 500),
                            UserID = userId
                        });
                    }

                    // Lines are numbered from 1 in preview order. ToList runs the projection at
                    // once, so the counter is advanced exactly one time per line.
                    int lineNo = 1;
                    var lines = p.EntryLines.Select(l => new Regs.RegPostingLine
                    {
                        AccID = l.AccountID,
                        Debit = l.Debit,
                        Credit = l.Credit,
                        LineNo = lineNo++,
                        RegType = "قيد انخفاض اصل ثابت",
                        Notes = FixedAssetService.TrimToLength(l.Note + " — " + c.AssetName + " (" + c.AssetCode + ")", 500),
                        NoPaper = c.AssetCode,
                        CostCenterID = c.CostCenterID
                    }).ToList();
                    var marker = p.IsReversal ? "عكس انخفاض أصل ثابت" : "انخفاض أصل ثابت";
                    // The header ends with the event marker built from the asset and event ids.
                    // This ties the journal back to the event row.
                    var header = marker + " " + FixedAssetService.TrimToLength(c.AssetName, 100) + " (" + c.AssetCode + ") " +
                                 "استناداً لاختبار انخفاض بتاريخ " + req.EffectiveDate.ToString("yyyy-MM-dd") +
                                 " القيمة المسترد " + p.RecoverableAmount.ToString("N2") + " " +
                                 AssetEntryOwnership.EventMarkerFor(c.AssetID, evId);
                    var headerNotes = string.IsNullOrWhiteSpace(req.Notes) ? string.Empty : " — " + req.Notes.Trim();
                    // The user's notes are trimmed to whatever room is left under 500 characters.
                    // When the header is already that long, the limit becomes 0.
                    header += (headerNotes.Length == 0 ? string.Empty : FixedAssetService.TrimToLength(headerNotes, Math.Max(0, 500 - header.Length)) ?? string.Empty);
                    // The journal is posted as type 6 on the effective date inside the same
                    // transaction. A non-positive head id aborts the whole operation through the
                    // exception below.
                    int regHeadId = reg.PostFromLines(
                        ClsMain.Instance.GetRefCode(), 6,
                        header,
                        "FixedAssets", userId, p.FiscalYearID, c.CostCenterID,
                        req.EffectiveDate.Date, lines, false, tr);
                    if (regHeadId <= 0)
                        throw new InvalidOperationException("تعذر إنشاء قيد الانخفاض.");
                    string regHeadCode = reg.RegHeadCode ?? string.Empty;

                    // The helper is called only after the journal exists, because it needs the new
                    // head id together with both event ids. The revision id may be 0 here.
                    FixedAssetPostingHelpers.DeleteEventsByIds(conn, tr, regHeadId, new long[] { evId, revisionEventId });
                    // Cash-flow sync uses the same journal type 6 and the asset id, and runs in
                    // this transaction.
                    new CashFlowSyncService().SyncAfterSaveOrUpdate(regHeadId, 6, CashFlowSyncService.ResolveSourceModule(6), c.AssetID, tr);

                    result.Success = true;
                    result.EventID = evId;
                    result.RevisionEventID = revisionEventId;
                    result.RegHeadID = regHeadId;
                    result.RegHeadCode = regHeadCode;
                    result.Message = (p.IsReversal ? "تم ترحيل قيد عكس الانخفاض " : "تم ترحيل قيد الانخفاض ") +
                                     " للأصل «" + c.AssetCode + "» — " + c.AssetName + "." + Environment.NewLine +
                                     "القيمة: " + p.Amount.ToString("N2") + " — القيد " + regHeadCode + Environment.NewLine +
                                     p.CardChangeSummary + (p.MonthlyAfter > 0 ? Environment.NewLine + "القسط الشهري المتبقي بعد التعديل: " + p.MonthlyAfter.ToString("N2") : string.Empty);
                    // The audit entry is written inside the transaction, so it is only recorded
                    // together with the posting.
                    new AuditTrailService(conn, tr).Log("ترحيل", "AssetImpairment", Convert.ToString(evId),
                        (p.IsReversal ? "عكس انخفاض" : "انخفاض") + " للأصل " + c.AssetName + " (" + c.AssetCode + ") بقيمة " + p.Amount.ToString("N2") +
                        " بتاريخ " + req.EffectiveDate.ToString("yyyy-MM-dd") + " — القيد " + regHeadCode, userId, p.FiscalYearID, null);
                }));
                return result;
            }
            catch (OperationCanceledException exception) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(exception))
            {
                // Only exceptions marked user-facing reach this branch, and their text is returned
                // unchanged. Other cancellations fall through to the general handler.
                result.Message = exception.Message;
                return result;
            }
            catch (InvalidOperationException exception) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(exception))
            {
                // This covers block reasons from the rebuilt preview and any other marked
                // validation raised inside the transaction.
                result.Message = exception.Message;
                return result;
            }
            catch (Exception exception)
            {
                // Unexpected errors are logged under the accounting category. The user gets a
                // generic message with the log id when one was produced.
                string errorId = RalveDor.Models.DaqiqErrorHandling.LogException(exception, RalveDor.Models.DaqiqErrorCategory.Accounting,
                    "AssetImpairmentService.Post", null, "فشل عملية انخفاض الأصل", "Asset impairment publication failed", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                result.Message = "فشل ترحيل عملية الانخفاض." + (string.IsNullOrWhiteSpace(errorId) ? string.Empty : Environment.NewLine + "الخطأ: " + errorId + ".");
                return result;
            }
        }

        // ------------------------------------------------------------ undo
        public AssetImpairmentPostResult Undo(long eventId, int userId, string reason)
        {
            // Every check before the transaction writes a message and returns from the callback
            // with Success still false. Only a completed transaction reaches the success
            // assignment.
            var result = new AssetImpairmentPostResult { EventID = eventId };
            if (eventId <= 0) { result.Message = "الحدث غير محدد."; return result; }
            // A non-blank reason is required. It goes into the reversal journal narration, the
            // event update and the audit text.
            if (string.IsNullOrWhiteSpace(reason)) { result.Message = "اكتب سبب الإلغاء."; return result; }
            if (!HasSchema) { result.Message = "لم تُنفَّذ ترقية النظام لإثبات الانخفاض في الأصول."; return result; }
            try
            {
                var reg = new Regs();
                var regDb = reg.xClsDb;
                regDb.InConnection(() =>
                {
                    DataTable ev = new DataTable();
                    // Only the fields needed for the checks are read, and the event is looked up
                    // by its id.
                    regDb.GetData("SELECT ImpairmentKind,AssetID,ReverseRegHeadID,CancelledAt,CarryingBeforeAmount,CarryingAfterAmount,MonthlyDepreciationBefore,MonthlyDepreciationAfter,EffectiveDate,Notes FROM dgnf_accumulated_depreciation_events WHERE EventID=@id",
                        new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = eventId } }, ev);
                    if (ev.Rows.Count == 0) { result.Message = "الحدث غير موجود."; return; }
                    DataRow row = ev.Rows[0];
                    string kind = Convert.ToString(row["ImpairmentKind"]);
                    // Only rows whose kind matches one of the two audit constants are accepted, so
                    // other event types in the same table cannot be cancelled here.
                    if (kind != AssetImpairmentService.AuditActionPosted && kind != AssetImpairmentService.AuditActionCancelled)
                    { result.Message = "هذا الحدث ليس حدث انخفاض."; return; }
                    // Events whose notes carry the basis marker belong to consumption handling and
                    // are refused with that service's guidance.
                    if (FixedAssetPostingHelpers.ContainsBasisMarker(Convert.ToString(row["Notes"])))
                    { result.Message = AssetDepreciationEventService.ConsumptionLossCaption + " يُرجع" + Environment.NewLine + AssetDepreciationEventService.StandardUserGuidanceAr; return; }
                    // Events carrying the provision marker are refused, and the user is told to
                    // cancel the related expense run first.
                    if (FixedAssetPostingHelpers.ContainsProvisionMarker(Convert.ToString(row["Notes"])))
                    { result.Message = AssetImpairmentFamilies.SupersededCaption + " أبطلته عملية كشف مصاريف حصراً." + Environment.NewLine + "ألغِ الكشف أولاً، فيلغي هذا العكس معه."; return; }
                    if (row["CancelledAt"] != DBNull.Value) { result.Message = "الحدث ملغى بتاريخ " + Convert.ToDateTime(row["CancelledAt"]).ToString("yyyy-MM-dd") + "."; return; }
                    int assetId = Convert.ToInt32(row["AssetID"]);
                    DateTime effDate = Convert.ToDateTime(row["EffectiveDate"]).Date;
                    // A null journal head id becomes 0. An event without a journal can still be
                    // cancelled, but no reversal entry is posted for it.
                    int regHeadId = row["ReverseRegHeadID"] == DBNull.Value ? 0 : Convert.ToInt32(row["ReverseRegHeadID"]);
                    // A head id that has no posted journal is treated as an opening-balance holder
                    // and is not reversed here.
                    if (regHeadId > 0 && !FixedAssetPostingHelpers.HasPostedJournal(regDb, regHeadId))
                    { result.Message = "هذا الحدث كان قيداً افتتاحياً أصلياً وصار مخزناً مؤقتاً لتصحيح قيمة الدفاتر فقط." + Environment.NewLine + "لا يُعكس كقيد انخفاض/عكس انخفاض."; return; }
                    // When the helper returns a row that belongs to another event, cancelling is
                    // refused. The message depends on whether that row carries the basis marker.
                    DataRow ownedRevision = FixedAssetPostingHelpers.GetAssetRow(regDb, assetId);
                    if (ownedRevision != null && Convert.ToInt64(ownedRevision["EventID"]) != eventId &&
                        FixedAssetPostingHelpers.ContainsBasisMarker(Convert.ToString(ownedRevision["Notes"])))
                    {
                        result.Message = "يتبع القسط الشهري الحالي للأصل قيداً افتتاحياً قيد المراجعة بدء التشغيل (" + Convert.ToDateTime(ownedRevision["EffectiveDate"]).ToString("yyyy-MM-dd") + ")." + Environment.NewLine + "لا يحق لعكس انخفاض قديم أن يستولي على هذا القسط الشهري.";
                        return;
                    }
                    if (ownedRevision != null && Convert.ToInt64(ownedRevision["EventID"]) != eventId)
                    {
                        result.Message = "يتبع القسط الشهري الحالي للأصل حدث تغيير عمر/قيمة متبقية لاحق (" + Convert.ToDateTime(ownedRevision["EffectiveDate"]).ToString("yyyy-MM-dd") + ")." + Environment.NewLine +
                                         "ألغِ ذلك الحدث أولاً حتى لا يُناقض الإلغاء حساب الأصل الحالي.";
                        return;
                    }
                    // Any depreciation period posted on or after the event's start month blocks
                    // the undo. Up to six journal codes are listed in the message.
                    DateTime startMonth = FixedAssetPostingHelpers.GetEffectiveStartMonth(regDb, assetId, regHeadId, effDate);
                    DataTable blockDep = new FixedAssetService(regDb).GetPostedPeriodsAtOrAfter(assetId, startMonth.Year, startMonth.Month);
                    if (blockDep.Rows.Count > 0)
                    {
                        var periods = blockDep.Rows.Cast<DataRow>().Select(r => Convert.ToString(r["RegHeadCode"])).Distinct().ToList();
                        result.Message = "تمت عمليات اهتلاك مرحّلة على الأصل بعد تاريخ الحدث، لذا لا يمكن عكس قيده." + Environment.NewLine +
                                         "ألغِ قيود هذه الفترات أولاً: " + AssetCardNotices.FormatLimitedList(periods, 6) + ".";
                        return;
                    }
                    // A non-null conflict message from the helper blocks the undo before anything
                    // is written.
                    string lockReason = FixedAssetPostingHelpers.BuildRevisionConflictMessage(regDb, assetId, eventId, regHeadId);
                    if (lockReason != null) { result.Message = lockReason; return; }
                    string existingCancelHead = null;
                    DateTime headerDate = effDate;
                    // For an event with a journal, this check fills the header date used in the
                    // success message and the code of any existing cancelling journal.
                    if (regHeadId > 0)
                    {
                        string regHeadCode;
                        string headerError = FixedAssetPostingHelpers.CheckEventReversible(regDb, regHeadId, out headerDate, out regHeadCode, out existingCancelHead);
                        result.RegHeadCode = regHeadCode;
                        if (headerError != null) { result.Message = headerError; return; }
                    }
                    long reversalId = 0;
                    string reversalCode = string.Empty;
                    // The card reload, the mirrored reversal, the event update and the audit log
                    // share one transaction, so the event is marked cancelled only alongside a
                    // successful reversal.
                    regDb.InTransaction((conn, tr) =>
                    {
                        FixedAssetCard fc = FixedAssetPostingHelpers.LoadFixedAssetCard(conn, tr, assetId);
                        if (fc == null) throw new InvalidOperationException("الأصل غير موجود.");
                        // القيد العكسي يتم داخل هذه المعاملة على اتصالها نفسه، فلا يُنفَّذ أي شيء على الحدث قبل تأكد نجاح العكس.
                        if (regHeadId > 0 && string.IsNullOrWhiteSpace(existingCancelHead))
                            reversalId = new ReversalEntryService().PostReversalMirrored(regHeadId, userId, "إلغاء عملية انخفاض أصل ثابت. " + reason.Trim(), tr, out reversalCode, true, "إلغاء انخفاض");
                        // The event is updated even when no reversal was posted, for example when
                        // a cancelling journal already existed. reversalId is 0 in that case.
                        FixedAssetPostingHelpers.UpdateAssetEvent(conn, tr, eventId, regHeadId, userId, reason, reversalId);
                        new AuditTrailService(conn, tr).Log("إلغاء", "AssetImpairment", Convert.ToString(eventId),
                            "إلغاء " + (kind == AssetImpairmentService.AuditActionCancelled ? "عكس انخفاض" : "انخفاض") + " للأصل " + fc.AssetName + " (" + fc.AssetCode + ") — سبب الإلغاء: " + reason.Trim() +
                            (reversalId > 0 ? " — قيد عكسي " + reversalCode : " — بدون قيد (عملية محاسبية غير مرحّلة)"), userId, null, null);
                    });
                    // This runs only when the transaction callback completes. The message reports
                    // either the new reversal code or the existing cancelling journal.
                    result.Success = true;
                    result.Message = "تم إلغاء حدث الانخفاض." + (reversalId > 0
                        ? Environment.NewLine + "تم ترحيل قيد عكسي " + reversalCode + " بتاريخ " + headerDate.ToString("yyyy-MM-dd") + " (مقابل معكوس للقيد الأصلي)."
                        : (!string.IsNullOrWhiteSpace(existingCancelHead)
                            ? Environment.NewLine + "يوجد قيد عكسي مرحّل من قبل (" + existingCancelHead + ")، وتم إلغاء مرجع الحدث فقط دون إنشاء قيد جديد."
                            : string.Empty));
                });
                return result;
            }
            catch (OperationCanceledException exception) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(exception))
            {
                result.Message = exception.Message;
                return result;
            }
            catch (InvalidOperationException exception) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(exception))
            {
                result.Message = exception.Message;
                return result;
            }
            catch (Exception exception)
            {
                // Failures that are not marked user-facing are logged with the Undo source name,
                // and the user gets a generic message with the log id.
                string errorId = RalveDor.Models.DaqiqErrorHandling.LogException(exception, RalveDor.Models.DaqiqErrorCategory.Accounting,
                    "AssetImpairmentService.Undo", null, "فشل عملية انخفاض الأصل", "Asset impairment cancellation failed", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                result.Message = "تعذر إلغاء الحدث." + (string.IsNullOrWhiteSpace(errorId) ? string.Empty : Environment.NewLine + "الخطأ: " + errorId + ".");
                return result;
            }
        }

    }
}
