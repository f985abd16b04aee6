/*
 * Runs the financial completion of a project cost center in three stages that build on each other.
 * Check gathers ledger figures, the project profile and the status log into an ordered list of
 * pass/fail gates. Preview reruns Check, then plans up to three journal entries with projected
 * balances: a final progress certificate for the unbilled remainder, a revenue and WIP entry from
 * the revenue-recognition engine, and a settlement entry for asset netting and the maintenance
 * provision. Complete takes a per-center MySQL named lock and rebuilds the preview, then posts the
 * log row, the entries, the project update and an audit record inside one transaction, optionally
 * followed by financial close. UndoCompletion finds every entry tied to the latest completion log
 * row and posts mirrored reversals. It then restores the pre-completion project values, which
 * Complete stored as text inside that log row's notes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Projects
{
    /// <summary>خدمة إنجاز مشروع مالياً: الفحوصات والمعاينة والترحيل والتراجع.</summary>
    public sealed class ProjectCompletionService
    {
        /// <summary>
        /// Written as SourceDocType on the settlement entry and passed to revenue posting.
        /// UndoCompletion finds a completion's entries by SourceDocID plus this value or the
        /// progress-billing type, so changing it detaches existing completions from undo.
        /// </summary>
        public const string SourceDocType = "ProjectCompletion";
        /// <summary>
        /// Used as the action both on the status-log row Complete inserts and on its audit-trail
        /// record and LogAction call.
        /// </summary>
        public const string AuditActionCompleted = "PROJECT_COMPLETED";
        /// <summary>
        /// Action written on the new status-log row and audit record by UndoCompletion; the
        /// original completion row is left in place.
        /// </summary>
        public const string AuditActionUndone = "PROJECT_COMPLETION_UNDONE";
        /// <summary>
        /// Stamped as EntryName on every settlement detail row in BuildSettlement and used as the
        /// category of the LogAction call after completion.
        /// </summary>
        public const string LineTag = "إنجاز مشروع";
        /// <summary>
        /// EntryName put on each preview line copied from the final certificate, so a line shows
        /// which of the three planned entries it belongs to.
        /// </summary>
        public const string CertificateEntryName = "المستخلص النهائي";
        /// <summary>
        /// EntryName given by ApplyEngine to every revenue, WIP-transfer and loss-release line.
        /// </summary>
        public const string RevenueEntryName = "قيد الإنجاز";
        /// <summary>
        /// EntryName for the asset-netting and maintenance-provision lines that BuildSettlement
        /// later turns into the settlement entry.
        /// </summary>
        public const string SettlementEntryName = "قيد التسوية";

        /// <summary>أقل مبلغ يُعتدّ به؛ ما دونه لا يصنع سطر قيد.</summary>
        private static readonly decimal Dust = 0.005m;
        /// <summary>
        /// EncodeSnapshot appends this prefix and DecodeSnapshot looks for its last occurrence. The
        /// regex in DecodeSnapshot repeats the same text literally, so the two must change
        /// together.
        /// </summary>
        private const string SnapshotPrefix = "قبل الإنجاز: قيمة العقد ";
        /// <summary>
        /// Hook attached to failed gates that point the user to the center definition. Add discards
        /// it when the gate passes.
        /// </summary>
        private const string ProfileActionHook = "ProjectProfile";
        /// <summary>
        /// Hook for failed gates whose remedy lies in progress billing: the billing-versus-contract
        /// gate and the advances gate.
        /// </summary>
        private const string BillingActionHook = "ProjectProgressBilling";

        /// <summary>
        /// Single database handle. Every service this class creates on the fly (profile,
        /// operations, revenue recognition, close) receives it.
        /// </summary>
        private readonly DatabaseAccess _db;
        /// <summary>
        /// Status-log service built on the same handle. ReadState gives the current completion
        /// state, and EnsureTable runs before posting or undoing.
        /// </summary>
        private readonly ProjectStatusLogService _log;

        /// <summary>
        /// Convenience constructor that creates its own DatabaseAccess.
        /// </summary>
        public ProjectCompletionService() : this(new DatabaseAccess()) { }
        public ProjectCompletionService(DatabaseAccess db)
        {
            // A null handle is rejected here, so no later method needs to test _db.
            _db = db ?? throw new ArgumentNullException("db");
            _log = new ProjectStatusLogService(_db);
        }

        // ================================================================
        // فحوصات الإنجاز
        // ================================================================

        public ProjectCompletionChecks Check(int centerId, DateTime asOf)
        {
            // Passing null makes the gates use the loaded contract value as the final value.
            return Check(centerId, asOf, null);
        }

        /// <summary>
        /// فحوصات الإنجاز. finalContractValue عند null أو صفر يعني
        /// «نفس قيمة العقد المحمّلة» — أي لا تغيير في القيمة.
        /// </summary>
        public ProjectCompletionChecks Check(int centerId, DateTime asOf, decimal? finalContractValue)
        {
            // Gates are appended in the order written below. The displayed list and any
            // first-failure lookup by callers follow this order.
            var checks = new ProjectCompletionChecks { CenterId = centerId };
            var hasLog = _log.TableExists();
            Add(checks, "L10.Gate.StatusTable", "جدول سجل الحالة", hasLog, hasLog
                ? "سجل حالة المشروع متاح؛ لا يمكن حساب حالة إنجاز مالية بدون حالة مسجلة."
                : ProjectStatusLogService.MissingTableMessage);

            // Only the first figures row is used. When there is none, the result holds just the
            // status-table and project gates, and Figures and Profile stay null, which Preview
            // tests before copying.
            var figures = ProjectLedgerFigures.Load(_db, asOf, centerId).FirstOrDefault();
            if (figures == null)
            {
                Add(checks, "L10.Gate.Project", "بيانات المركز", false,
                    "تعذر قراءة بيانات المركز أو الحسابات الخمسة.", null, ProfileActionHook);
                return checks;
            }
            checks.Figures = figures;
            checks.CenterName = figures.Caption;

            var profileService = new ProjectProfileService(_db);
            var profile = profileService.LoadProjectProfile(centerId);
            checks.Profile = profile;

            // قيمة العقد المعتمدة للفحص (المُمرّرة إن وُجدت).
            var finalValue = finalContractValue.HasValue && finalContractValue.Value > 0m ? finalContractValue.Value : figures.ContractValue;

            // حالة المشروع الحالية.
            var state = hasLog ? _log.ReadState(centerId) : new ProjectCompletionState();
            // Copied so the caller can show the completion date and entry code without reading the
            // log again.
            checks.AlreadyCompleted = state.IsCompleted;
            checks.CompletionEntry = state.CompletionEntry;

            // شرط التشغيل — «منجز مالياً» ليس حالة تشغيل صالحة.
            var currentStatus = ProjectProfileService.NormalizeProjectStatus(figures.Status);
            // The status must normalize exactly to operating. Suspended gets its own message
            // telling the user to resume first; any other status points to the center definition.
            var operatingStatus = currentStatus == ProjectProfileService.StatusOperating;
            Add(checks, "L10.Gate.OperatingStatus", "شرط الحالة التشغيلية", operatingStatus,
                operatingStatus
                    ? "حالة المشروع تشغيل، والإنجاز المالي خطوة لاحقة على التوقف."
                    : (currentStatus == ProjectProfileService.StatusSuspended
                        ? "الإنجاز المالي لا يُبدأ على مشروع متوقف؛ نفّذ استئناف التشغيل أولاً."
                        : "الحالة الحالية لا تسمح بالإنجاز المالي؛ غيّر حالة المركز إلى تشغيل من تعريف المركز."),
                null, ProfileActionHook);

            // 1) فحص منع التكرار.
            Add(checks, "L10.Gate.Duplicate", "منع التكرار", !state.IsCompleted,
                state.IsCompleted
                    ? "المشروع مُنجز مالياً منذ " + MelroliaFormats.FormatDate(state.CompletionEntry.CreatedAt)
                      + (string.IsNullOrWhiteSpace(state.CompletionEntry.RegHeadCode) ? string.Empty : " (قيد " + state.CompletionEntry.RegHeadCode + ")")
                      + ". لا يُكرر."
                    : "المشروع غير مُنجز مالياً.",
                null, null);

            // 2) فحص نموذج الاحتساب — كلفة/كلفة يحتاج تقدير التكلفة.
            var modelOk = !figures.IsCostToCostMethod || figures.EstimatedTotalCost > 0m;
            // Cost-to-cost needs an estimated total above zero, and the failure text ties this to
            // measuring the completion percent. Every other revenue method passes, and the
            // estimate is only shown when positive.
            Add(checks, "L10.Gate.CostModel", "نموذج الاحتساب", modelOk,
                modelOk
                    ? "طريقة تقدير الربح: " + ProjectProfileService.RevenueMethodToArabic(figures.RevenueMethod)
                      + (figures.EstimatedTotalCost > 0m ? " ؛ تقدير " + MelroliaFormats.FormatMoney(figures.EstimatedTotalCost) : string.Empty)
                    : "طريقة كلفة/كلفة بلا تقدير تكلفة إجمالي: لا يمكن قياس نسبة الإنجاز.",
                modelOk ? null : "حدّد التكلفة التقديرية الإجمالية في تعريف المركز أولاً.", ProfileActionHook);

            // 3) فحص سجل الحركة.
            var hasCost = figures.CostIncurred > 0.005m;
            // Passes only when incurred cost exceeds 0.005. Zero or negative cost fails with the
            // message that no posted activity exists.
            Add(checks, "L10.Gate.Activity", "سجل الحركة", hasCost,
                hasCost
                    ? "مرحّل في سجل حركة المشروع حتى " + MelroliaFormats.FormatDate(asOf) + ": كلفة " + MelroliaFormats.FormatMoney(figures.CostIncurred)
                    : "لا توجد حركة مرحّلة على المركز في سجل الحركة.",
                null, null);

            // 4) فحص عميل الفوترة.
            var hasCustomer = figures.CustomerAccountId.HasValue || finalValue > 0m;
            // Passes if a customer account exists or the final value is positive. For example, no
            // customer account but a final value of 1,000 still passes. finalValue falls back to
            // the loaded contract value when no override was given.
            Add(checks, "L10.Gate.Customer", "عميل الفوترة", hasCustomer,
                hasCustomer
                    ? "عميل الفوترة أو قيمة العقد مستوفى"
                      + (figures.ContractValue > 0m ? "، قيمة العقد " + MelroliaFormats.FormatMoney(figures.ContractValue) : string.Empty) + "."
                    : "المشروع بلا حساب عميل فوترة ولا قيمة عقد نهائية: أنشئ حساب العميل أولاً.",
                hasCustomer ? null : "انقر لفتح تعريف الحساب وإدراج حساب عميل مستقل لهذا المركز.", ProfileActionHook);

            // 5) المفوتر حتى الآن مقابل قيمة العقد النهائية — الفرق الموجب يصير مستخلص ختام.
            var billedToDate = figures.BilledToDate;
            // Remainder still to bill, rounded. Final 100,000 with 92,500 billed gives 7,500,
            // which the certificate will cover. 101,000 billed gives −1,000, which fails and stays
            // blocking.
            var remainingToBill = ProjectMoneyRounding.Round(finalValue - billedToDate);
            // The gate passes at 0.005 or below, so tiny positive remainders count as fully
            // billed. Only larger positives become a certificate.
            var billingOk = remainingToBill <= 0.005m;
            var billingCheck = Add(checks, "L10.Gate.Billing", "المفوتر مقابل قيمة العقد", billingOk,
                Math.Abs(remainingToBill) < 0.005m
                    ? "المفوتر حتى الآن " + MelroliaFormats.FormatMoney(billedToDate) + " يساوي قيمة العقد النهائية " + MelroliaFormats.FormatMoney(finalValue) + "."
                    : remainingToBill > 0m
                        ? "المفوتر حتى الآن " + MelroliaFormats.FormatMoney(billedToDate) + " أقل من قيمة العقد النهائية " + MelroliaFormats.FormatMoney(finalValue)
                          + "؛ سيصدر مستخلص ختام بالفرق " + MelroliaFormats.FormatMoney(remainingToBill) + "."
                        : "المفوتر حتى الآن " + MelroliaFormats.FormatMoney(billedToDate) + " يتجاوز قيمة العقد النهائية " + MelroliaFormats.FormatMoney(finalValue)
                          + " بمبلغ " + MelroliaFormats.FormatMoney(-remainingToBill) + ": راجع المستخلصات قبل الإنجاز.",
                Math.Abs(remainingToBill) < 0.005m
                    ? null
                    : remainingToBill > 0m
                        ? "سيُعدّ مستخلص الختام تلقائياً عند الإنجاز."
                        : "صحّح المستخلصات الزائدة أو ارفع قيمة العقد النهائية.",
                BillingActionHook);
            // A positive remainder keeps the failed mark visible as information but stops it from
            // blocking, because Preview will issue the final certificate for it.
            if (remainingToBill > 0m)
            {
                billingCheck.Blocking = false;
            }

            // 6) الدفعات المقدمة غير المستردة.
            var advancesCleared = Math.Abs(figures.AdvancesBalance) < 0.005m;
            // Open advances are acceptable when a certificate will be issued, because the draft
            // then recovers 100% of advances. For example, advances 2,000 with remainder 7,500
            // give a non-blocking failure; advances 2,000 with remainder 0 stay blocking.
            var recoveredByCertificate = remainingToBill > 0.005m && !advancesCleared;
            var advancesCheck = Add(checks, "L10.Gate.Advances", "الدفعات المقدمة", advancesCleared,
                advancesCleared
                    ? "لا يوجد رصيد دفعات مقدمة مفتوح."
                    : recoveredByCertificate
                        ? "رصيد دفعات مقدمة مفتوح " + MelroliaFormats.FormatMoney(figures.AdvancesBalance) + " سيُسترد من مستخلص الختام."
                        : "رصيد دفعات مقدمة مفتوح " + MelroliaFormats.FormatMoney(figures.AdvancesBalance) + " ولا يوجد مستخلص ختام يسترده.",
                advancesCleared
                    ? null
                    : recoveredByCertificate
                        ? "سيُسترد الرصيد تلقائياً في مستخلص الختام."
                        : "سوِّ رصيد الدفعة المقدمة قبل الإنجاز: " + MelroliaFormats.FormatMoney(figures.AdvancesBalance),
                BillingActionHook);
            if (recoveredByCertificate)
            {
                advancesCheck.Blocking = false;
            }

            // 7) القيود غير السارية على المركز.
            var ineffectiveEntries = CountIneffectiveEntries(centerId);
            // Any entry on the center matching the not-effective filter blocks, whatever its date.
            // The count is shown in the detail.
            Add(checks, "L10.Gate.Drafts", "قيود غير مرحّلة", ineffectiveEntries == 0,
                ineffectiveEntries == 0
                    ? "لا توجد قيود غير مرحّلة على المركز."
                    : ineffectiveEntries.ToString(CultureInfo.InvariantCulture) + " قيد غير مرحّل على المركز.",
                null, null);

            // 8) دورات الاعتراف بالإيراد المعلّقة.
            var pendingRuns = ListPendingRevenueRuns(centerId);
            // Each pending run is listed as "run id — entry code", with a fixed label when it has
            // no entry. Any pending run blocks.
            Add(checks, "L10.Gate.RevenueRuns", "دورات الاعتراف المعلّقة", pendingRuns.Count == 0,
                pendingRuns.Count == 0
                    ? "لا توجد دورات اعتراف بالإيراد معلّقة."
                    : "دورات اعتراف معلّقة: " + string.Join(", ", pendingRuns) + " — أكملها أو ألغها أولاً.",
                null, null);

            // 9) حالة العقد المرتبط — تنبيه لا يمنع الإنجاز.
            if (profile != null && profile.ContractID.HasValue && profile.ContractID.Value > 0
                && MelroliaSchemaProbeCache.TableExists(_db, "contracts"))
            {
                // Only read when the profile links a positive contract id and the contracts table
                // exists. The value of the IsIndirectAcceptanceDraft column is used as the
                // contract's status code.
                var statusValue = _db.ExecuteScalar(
                    "SELECT IsIndirectAcceptanceDraft FROM contracts WHERE ContractID=?contractId",
                    new[] { new MySqlParameter("?contractId", MySqlDbType.Int32) { Value = profile.ContractID.Value } });
                // NULL or no row becomes −1, which produces the "could not read status" message.
                var status = statusValue == null || statusValue == DBNull.Value ? -1 : Convert.ToInt32(statusValue, CultureInfo.InvariantCulture);
                // Only codes 4 and 5 count as final. The gate is forced non-blocking below, so it
                // only warns.
                var contractDone = status == 4 || status == 5;
                Add(checks, "L10.Warn.ContractStatus", "حالة العقد المرتبط", contractDone,
                    contractDone
                        ? "العقد المرتبط بلغ حالته الختامية."
                        : status < 0
                            ? "تعذر قراءة حالة العقد المرتبط."
                            : "حالة العقد المرتبط «" + StatusLabel(status) + "» لم تبلغ الحالة الختامية بعد.",
                    null, null).Blocking = false;
            }

            // 10) رصيد التكاليف تحت التنفيذ — معلومة لا تمنع الإنجاز.
            var hasWip = Math.Abs(figures.WipBalance) >= 0.005m;
            // Always passes and never blocks. It only reports the WIP balance that the revenue
            // entry will transfer to cost.
            Add(checks, "L10.Info.Wip", "رصيد WIP", true,
                hasWip
                    ? "رصيد تكاليف تحت التنفيذ " + MelroliaFormats.FormatMoney(figures.WipBalance) + " سيُحوَّل للتكلفة عند الإنجاز."
                    : "لا يوجد رصيد تكاليف تحت التنفيذ.",
                null, null).Blocking = false;

            // All gates are returned. Preview reads CanProceed and FirstBlockReason from this
            // object.
            return checks;
        }

        /// <summary>
        /// Creates a gate, appends it and returns it so callers can change Blocking afterwards.
        /// Callers that want a warning rather than a stop set Blocking = false on the returned
        /// check.
        /// </summary>
        private static ProjectCompletionCheck Add(ProjectCompletionChecks checks, string code, string title, bool passed,
            string detail, string suggestedAction = null, string actionHook = null)
        {
            var check = new ProjectCompletionCheck
            {
                Code = code,
                Title = title,
                Passed = passed,
                Detail = detail,
                SuggestedAction = suggestedAction,
                ActionHook = passed ? null : actionHook
            };
            checks.Items.Add(check);
            return check;
        }

        /// <summary>
        /// Labels for contract status codes used in the contract-status warning. Codes with no
        /// label here, such as 6 or 7, are shown as the bare number.
        /// </summary>
        private static string StatusLabel(int status)
        {
            if (status == 0) return "مسودة";
            if (status == 1) return "قيد الاعتماد";
            if (status == 2) return "معتمد";
            if (status == 3) return "قيد الإلغاء";
            if (status == 4) return "مرفوض";
            if (status == 5) return "ملغى";
            if (status == 8) return "إقفال معلق";
            if (status == 9) return "مقفول";
            return status.ToString(CultureInfo.InvariantCulture);
        }

        private int CountIneffectiveEntries(int centerId)
        {
            // Counts header rows on the center that match the shared not-effective clause for
            // alias h. The clause text is concatenated into the WHERE, while the center id is a
            // parameter.
            var value = _db.ExecuteScalar(
                "SELECT COUNT(*) FROM regshead h WHERE h.CostCenterID=?centerId AND ("
                + PostedEntriesSqlFilter.NotEffectiveClause("h") + ")",
                new[] { new MySqlParameter("?centerId", MySqlDbType.Int32) { Value = centerId } });
            // A NULL scalar is treated as zero ineffective entries.
            if (value != null && value != DBNull.Value)
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            return 0;
        }

        /// <summary>
        /// Reads runs with status Pending for the center and formats one label per run for the
        /// revenue-runs gate.
        /// </summary>
        private List<string> ListPendingRevenueRuns(int centerId)
        {
            var runs = new List<string>();
            foreach (DataRow row in _db.GetData(
                "SELECT RunID, RegHeadCode FROM projectrevenuerun WHERE CenterID=?centerId AND RunStatus=?status",
                new[]
                {
                    new MySqlParameter("?centerId", MySqlDbType.Int32) { Value = centerId },
                    new MySqlParameter("?status", MySqlDbType.VarChar) { Value = "Pending" }
                }).Rows)
            {
                // Runs without an entry code show a fixed "no entry" label instead of an empty
                // code.
                var code = row["RegHeadCode"] == DBNull.Value ? "بلا قيد" : Convert.ToString(row["RegHeadCode"], CultureInfo.InvariantCulture);
                runs.Add("دورة " + Convert.ToString(row["RunID"], CultureInfo.InvariantCulture) + " — " + code);
            }
            return runs;
        }

        // ================================================================
        // معاينة الإنجاز
        // ================================================================

        /// <summary>نسبة الصون لمركز المشروع: من العقد المرتبط أولاً ثم من تعريف المشروع.</summary>
        public decimal ResolveMaintenancePercent(int centerId)
        {
            // Non-positive center ids return 0 without touching the database.
            if (centerId <= 0) return 0m;
            // The contract source is tried first, and only when the contracts table exists.
            if (MelroliaSchemaProbeCache.TableExists(_db, "contracts"))
            {
                // The IsDeleted filter is added only if that column exists, so the query works on
                // schemas without it.
                var hasC = MelroliaSchemaProbeCache.ColumnExists(_db, "contracts", "IsDeleted");
                // Takes the newest contract on the center by highest ContractID, excluding deleted
                // ones when possible.
                var v = _db.ExecuteScalar(
                    "SELECT c.MaintenanceProvisionPercent FROM contracts c WHERE c.CenterID=?centerId"
                    + (hasC ? " AND IFNULL(c.IsDeleted,0)=0" : string.Empty)
                    + " ORDER BY c.ContractID DESC LIMIT 1",
                    new[] { new MySqlParameter("?centerId", MySqlDbType.Int32) { Value = centerId } });
                // No row and a NULL percent both fall through to the profile value, not to zero.
                if (v != null && v != DBNull.Value) return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            }
            var profile = new ProjectProfileService(_db).LoadProjectProfile(centerId);
            // A missing profile or an unset percent gives 0.
            return profile == null || !profile.MaintenanceProvisionPercent.HasValue ? 0m : profile.MaintenanceProvisionPercent.Value;
        }

        /// <summary>
        /// Final value for a center: the linked contract header's current base-currency value when
        /// it is positive, otherwise the profile's contract value. No profile gives 0.
        /// </summary>
        public decimal ResolveFinalValue(int centerId)
        {
            var profile = new ProjectProfileService(_db).LoadProjectProfile(centerId);
            if (profile == null) return 0m;
            if (profile.IsFromContract && MelroliaSchemaProbeCache.TableExists(_db, "contracts"))
            {
                var header = new ContractRepository(_db).GetHeader(profile.ContractID.Value, false);
                if (header != null && header.CurrentValueBC > 0m) return header.CurrentValueBC;
            }
            return profile.ContractValue;
        }

        /// <summary>
        /// Retention percent with the same precedence: the contract header's value if it has one
        /// (even 0), else the profile's, else 0. The draft clamps the result to 0–100.
        /// </summary>
        private decimal ResolveRetentionPercent(ProjectProfileService.ProjectProfileData profile)
        {
            if (profile == null) return 0m;
            if (profile.IsFromContract && MelroliaSchemaProbeCache.TableExists(_db, "contracts"))
            {
                var header = new ContractRepository(_db).GetHeader(profile.ContractID.Value, false);
                if (header != null && header.RetentionPercent.HasValue) return header.RetentionPercent.Value;
            }
            return profile.RetentionPercent.GetValueOrDefault();
        }

        public ProjectCompletionPreview Preview(int centerId, DateTime asOf, decimal finalContractValue)
        {
            // The maintenance percent is left null so Preview resolves it through
            // ResolveMaintenancePercent.
            return Preview(centerId, asOf, finalContractValue, null);
        }

        public ProjectCompletionPreview Preview(int centerId, DateTime asOf, decimal finalContractValue, decimal? maintenancePercent)
        {
            var preview = new ProjectCompletionPreview
            {
                CenterId = centerId,
                AsOf = asOf.Date,
                FinalContractValue = finalContractValue,
                Checks = Check(centerId, asOf, finalContractValue > 0m ? (decimal?)finalContractValue : null)
            };
            // Header figures are copied only when Check found them. ApplyEngine later overwrites
            // RevenueBefore and CostIncurred with the engine's values.
            if (preview.Checks.Figures != null)
            {
                preview.CenterCode = preview.Checks.Figures.CenterCode;
                preview.CenterName = preview.Checks.Figures.CenterName;
                preview.CostIncurred = preview.Checks.Figures.CostIncurred;
                preview.RevenueBefore = preview.Checks.Figures.ContractRevenue;
                preview.PercentBefore = preview.Checks.Figures.CompletionPercent;
                preview.RevenueMethod = preview.Checks.Figures.RevenueMethod;
            }
            // An explicit percent, including 0, wins over the resolved one.
            preview.MaintenancePercent = maintenancePercent.HasValue ? maintenancePercent.Value : ResolveMaintenancePercent(centerId);

            // Blocks are tested in a fixed order: final value, percent range, gates, then the
            // contract-value match. Block returns the partly filled preview with CanPost false.
            if (finalContractValue <= 0m)
            {
                return Block(preview, "أدخل قيمة العقد النهائية أولاً.");
            }
            if (preview.MaintenancePercent < 0m || preview.MaintenancePercent > 100m)
            {
                return Block(preview, "نسبة الصون عن العيوب يجب أن تكون بين صفر و100.");
            }
            if (!preview.Checks.CanProceed)
            {
                return Block(preview, preview.Checks.FirstBlockReason);
            }

            var profile = preview.Checks.Profile;
            // For contract-linked projects, the entered value must match the profile's contract
            // value within 0.005. For example, profile 250,000 and an entered 250,010 is blocked.
            if (profile != null && profile.IsFromContract && Math.Abs(finalContractValue - profile.ContractValue) >= 0.005m)
            {
                return Block(preview, "قيمة العقد النهائية تخالف قيمة العقد المحمّلة " + MelroliaFormats.FormatMoney(profile.ContractValue) + ".");
            }

            var figures = preview.Checks.Figures;
            // Gross of the final certificate equals final value minus billed to date. For example,
            // 100,000 − 92,500 = 7,500.
            var finalCertificateGross = ProjectMoneyRounding.Round(finalContractValue - figures.BilledToDate);

            // مستخلص الختام — فاتورة تقدم بالفرق بين قيمة العقد النهائية والمفوتر.
            decimal finalCertificateTotal = 0m;
            // A certificate is planned only for a gross of at least 0.005.
            if (finalCertificateGross >= Dust)
            {
                var progressService = new ProjectOperationsService(_db);
                // The same draft builder and progress-billing preview are used again in
                // CompleteCore, so the planned lines match what gets posted.
                var draft = BuildCompletionCertificateDraft(centerId, asOf, finalCertificateGross, profile, figures);
                var progressPreview = progressService.Preview(draft);
                if (!progressPreview.CanPost)
                {
                    return Block(preview, "المستخلص النهائي تعذر إعداده: " + progressPreview.BlockReason);
                }
                var certificate = new ProjectFinalCertificatePlan { Gross = finalCertificateGross, RetentionPercent = draft.RetentionPercent };
                var roles = ProjectLedgerAccounts.Resolve(_db);
                // Only debit lines are classified: the retention-receivable account adds to
                // Retention, the customer account adds to NetCustomer, and any other debit adds to
                // AdvanceRecovery. For example, debits of 750, 4,750 and 2,000 on those three give
                // Retention 750, NetCustomer 4,750 and AdvanceRecovery 2,000. Credit lines are
                // copied only.
                foreach (var line in progressPreview.Lines)
                {
                    certificate.Lines.Add(new ProjectCompletionLine { AccountID = line.AccountID, AccountCode = line.AccountCode, AccountName = line.AccountName, Debit = line.Debit, Credit = line.Credit, Note = line.Note, EntryName = CertificateEntryName });
                    if (line.AccountID == roles.RetentionReceivable && line.Debit > 0m) certificate.Retention += line.Debit;
                    else if (figures.CustomerAccountId.HasValue && line.AccountID == figures.CustomerAccountId.Value && line.Debit > 0m) certificate.NetCustomer += line.Debit;
                    else if (line.Debit > 0m) certificate.AdvanceRecovery += line.Debit;
                }
                foreach (var w in progressPreview.Warnings) certificate.Warnings.Add(w);
                certificate.Summary = "مستخلص ختام " + MelroliaFormats.FormatMoney(finalCertificateGross) + " — صافي مستحق العميل " + MelroliaFormats.FormatMoney(certificate.NetCustomer)
                    + (certificate.Retention >= 0.005m ? "، صون " + MelroliaFormats.FormatMoney(certificate.Retention) : string.Empty)
                    + (certificate.AdvanceRecovery >= 0.005m ? "، استرداد " + MelroliaFormats.FormatMoney(certificate.AdvanceRecovery) + " من الدفعة المقدمة" : string.Empty) + ".";
                preview.FinalCertificate = certificate;
                // The gross is passed to ApplyEngine as extra billing that can absorb revenue.
                // CompleteCore posts the certificate before the revenue entry.
                finalCertificateTotal = finalCertificateGross;
            }

            // قيد الإنجاز — المولّد نفسه الذي يرحّل القيد.
            var revenueService = new ProjectRevenueRecognitionService(_db);
            // Same engine call as in CompleteCore, with the flag true and the final value.
            // CompleteCore compares its own run against the figures saved here to detect changes.
            var engine = revenueService.BuildPreview(centerId, asOf, true, finalContractValue).Lines.FirstOrDefault(line => line.CenterID == centerId);
            if (engine == null)
            {
                return Block(preview, "تعذر حساب قيد الإنجاز لهذا المركز.");
            }
            string engineBlock;
            decimal engineContractAssetUse, engineBilledFunding;
            // ApplyEngine fills the revenue-entry lines and returns a block message or null. Its
            // out values feed the asset netting below.
            engineBlock = ApplyEngine(preview, engine, finalContractValue, finalCertificateTotal, out engineContractAssetUse, out engineBilledFunding);
            if (engineBlock != null) return Block(preview, engineBlock);

            var accounts = ProjectLedgerAccounts.Resolve(_db);
            var centerLabel = engine.CenterName;

            // تسوية الأصل — المبلغ المقدّر محدوداً برصيد الأصل العقدي والفواتير غير المحصّلة.
            if (engine.ContractAssetIsContractAccount && engine.BillingAccountID > 0 && Math.Min(Math.Max(0m, engineContractAssetUse), Math.Max(0m, engineBilledFunding)) >= Dust)
            {
                preview.AssetNetting = ProjectMoneyRounding.Round(Math.Min(Math.Max(0.00m, engineContractAssetUse), Math.Max(0.00m, engineBilledFunding)));
                preview.SettlementLines.Add(Line(engine.BillingAccountID, preview.AssetNetting, 0, "نقل الفواتير غير المحصلة على أصل العقد — " + centerLabel, SettlementEntryName));
                preview.SettlementLines.Add(Line(engine.ContractAssetAccountID, 0, preview.AssetNetting, "تسوية أصل العقد — " + centerLabel, SettlementEntryName));
            }

            // مخصص الصون — سطران في قيد التسوية.
            preview.MaintenanceProvision = ProjectMaintenanceProvisionRule.Compute(finalContractValue, preview.MaintenancePercent);
            if (preview.MaintenanceProvision >= Dust)
            {
                // The account mapping is only demanded when there is a provision to post. A zero
                // percent never blocks on missing accounts.
                if (accounts.MaintenanceExpense <= 0 || accounts.MaintenanceProvision <= 0)
                {
                    return Block(preview, ProjectSetupMessages.PostingRuleMissing("acc.project.provision.maintenance", "ألزم مخصص الصون", "تعريف الحسابات السيادي") + "قبل ترحيل المخصص.");
                }
                preview.SettlementLines.Add(Line(accounts.MaintenanceExpense, preview.MaintenanceProvision, 0,
                    "مخصص صون " + preview.MaintenancePercent.ToString("0.##", CultureInfo.InvariantCulture) + "% — " + centerLabel, SettlementEntryName));
                preview.SettlementLines.Add(Line(accounts.MaintenanceProvision, 0, preview.MaintenanceProvision,
                    "مخصص صون عن العيوب — " + centerLabel, SettlementEntryName));
            }

            // الشواغل بعد الإنجاز والإقفال.
            var finalCert = preview.FinalCertificate != null ? preview.FinalCertificate.Retention : 0.00m;
            var finalNetCustomer = preview.FinalCertificate != null ? preview.FinalCertificate.NetCustomer : 0.00m;
            preview.ProjectedCustomerBalance = ProjectMoneyRounding.Round((figures.CustomerBalance + finalNetCustomer));
            preview.ProjectedRetentionBalance = ProjectMoneyRounding.Round((figures.RetentionReceivableBalance + finalCert));
            // Close right after completion is allowed only when both projected balances are under
            // 0.005 in absolute value. Complete enforces this when asked to close.
            if (Math.Abs(preview.ProjectedCustomerBalance) >= Dust || Math.Abs(preview.ProjectedRetentionBalance) >= Dust)
            {
                preview.CanCloseAfterCompletion = false;
                preview.CloseDisabledReason = "لا يمكن الإقفال فور الإنجاز"
                    + (Math.Abs(preview.ProjectedCustomerBalance) >= Dust ? "، المتبقي على العميل " + MelroliaFormats.FormatMoney(preview.ProjectedCustomerBalance) : string.Empty)
                    + (Math.Abs(preview.ProjectedCustomerBalance) >= Dust && Math.Abs(preview.ProjectedRetentionBalance) >= Dust ? "، و" : string.Empty)
                    + (Math.Abs(preview.ProjectedRetentionBalance) >= Dust ? "المتبقي في الصون " + MelroliaFormats.FormatMoney(preview.ProjectedRetentionBalance) : string.Empty) + "."
                    + " أكمل التحصيل وقيود الصون أولاً.";
            }
            else
            {
                preview.CanCloseAfterCompletion = true;
            }

            // Account names are filled in one query. Certificate lines already carry codes from
            // the billing preview, so only engine and settlement lines need a lookup.
            DecorateLines(preview.AllLines.ToList());
            BuildStatement(preview);
            preview.Explanation = BuildExplanation(preview);
            // Certificate warnings come first, followed by the pre-system-balance and all-neutral
            // warnings.
            foreach (var w in (preview.FinalCertificate != null ? preview.FinalCertificate.Warnings : new List<string>())) preview.Warnings.Add(w);
            if (engine.HasPreSystemBalances) preview.Warnings.Add("يوجد رصيد قبل النظام؛ راجع القطع قبل الترحيل.");
            // Three empty entries still leave the preview postable; the user only gets a warning.
            // CanPost is set true just below.
            if (!preview.HasFinalCertificate && !preview.HasRevenueEntry && !preview.HasSettlementEntry)
            {
                preview.Warnings.Add("كل القيود الثلاثة محايدة؛ ستُرحل سجلات الإنجاز الثلاثة بأصفار صريحة.");
            }
            // Reached only after every Block path above was passed.
            preview.CanPost = true;
            return preview;
        }

        private ProjectOperationsService.ProgressBillingDraft BuildCompletionCertificateDraft(int centerId, DateTime asOf,
            decimal gross, ProjectProfileService.ProjectProfileData profile, ProjectLedgerFigures figures)
        {
            // Built identically in Preview and CompleteCore, so both runs of the billing preview
            // see the same input.
            return new ProjectOperationsService.ProgressBillingDraft
            {
                CenterID = centerId,
                Date = asOf.Date,
                GrossAmount = gross,
                RetentionPercent = Math.Max(0m, Math.Min(100m, ResolveRetentionPercent(profile))),
                AdvanceRecoveryPercent = figures.AdvancesBalance >= Dust ? 100m : 0m,
                Notes = "ختام مشروع",
                SuppressAutoRevenue = true
            };
        }

        private string ApplyEngine(ProjectCompletionPreview preview, ProjectRevenueRecognitionService.PreviewLine engine,
            decimal finalValue, decimal finalCertificateTotal, out decimal contractAssetAfter, out decimal billingAfter)
        {
            // The out values start at zero, so every early return leaves them zero. Callers ignore
            // them whenever a block message comes back.
            contractAssetAfter = 0m;
            billingAfter = 0m;
            preview.RevenueBefore = engine.RevenueRecognizedBefore;
            preview.CostIncurred = engine.CostIncurred;
            // Revenue still to recognize equals final value minus recognized before. For example,
            // 100,000 − 88,000 = 12,000; a recognized amount above the final value gives a
            // negative delta.
            preview.RevenueDelta = ProjectMoneyRounding.Round((finalValue - engine.RevenueRecognizedBefore));
            preview.WipTransfer = engine.CostTransfer;
            // The whole previous loss provision is released on completion, provided it is at least
            // Dust.
            preview.LossProvisionRelease = engine.LossProvisionBefore >= Dust ? engine.LossProvisionBefore : 0.00m;
            preview.EngineCostTransfer = engine.CostTransfer;
            preview.EngineLossDelta = engine.LossProvisionDelta;

            // Accounts are checked in order, and the first unmapped one becomes the block reason.
            // The recognized-cost account is only required for a nonzero transfer, and the
            // contract-asset account only for a positive delta.
            if (engine.WipAccountID <= 0) return "حساب WIP غير مربوط.";
            if (engine.RevenueAccountID <= 0) return "حساب الإيرادات غير مربوط.";
            if (engine.IsInternalProject) return "المشروع داخلي ولا يرحل قيد إيراد خارجي.";
            if (Math.Abs(preview.WipTransfer) >= Dust && engine.RecognizedCostAccountID <= 0)
                return ProjectSetupMessages.PostingRuleMissing("acc.project.cost.recognized", "حساب تكلفة المشروع المعترف بها", "تعريف الحسابات السيادي");
            if (preview.RevenueDelta >= Dust && engine.ContractAssetAccountID <= 0) return "حساب أصل العقد غير مربوط.";
            // Billing that can absorb revenue: the engine's billing balance plus the certificate
            // about to be posted. For example, 5,000 + 7,500 = 12,500.
            var availableBilling = engine.BillingBalance + finalCertificateTotal;
            decimal billingMove = 0m;
            decimal assetIncrease = 0m;
            decimal assetReduction = 0m;
            decimal liabilityIncrease = 0m;
            var centerName = engine.CenterName;
            if (preview.RevenueDelta >= Dust)
            {
                // Revenue first consumes billing, up to the available amount. For example, delta
                // 12,000 and 12,500 available moves 12,000 from billing; with 5,000 available only
                // 5,000 moves and the remainder goes to the contract asset.
                billingMove = engine.BillingAccountID > 0 && availableBilling >= Dust ? Math.Min(preview.RevenueDelta, availableBilling) : 0.00m;
                assetIncrease = ProjectMoneyRounding.Balance(preview.RevenueDelta, billingMove);
                if (billingMove >= Dust) preview.RevenueEntryLines.Add(Line(engine.BillingAccountID, billingMove, 0, "استهلاك الفواتير مقابل الإيراد — " + centerName, RevenueEntryName));
                if (assetIncrease >= Dust) preview.RevenueEntryLines.Add(Line(engine.ContractAssetAccountID, assetIncrease, 0, "أصل العقد — " + centerName + " (إيراد غير مفوتر)", RevenueEntryName));
                // The revenue credit always equals the full delta, so the debits above must sum to
                // it.
                preview.RevenueEntryLines.Add(Line(engine.RevenueAccountID, 0, preview.RevenueDelta, "إيراد إنجاز المشروع — " + centerName, RevenueEntryName));
            }
            else if (preview.RevenueDelta <= -Dust)
            {
                // Over-recognized revenue is reversed. The contract asset is reduced first, up to
                // its balance and only when it is the contract account. The remainder becomes a
                // contract liability, which requires a mapped liability account.
                var reversal = -preview.RevenueDelta;
                assetReduction = engine.ContractAssetIsContractAccount && engine.ContractAssetBalance >= Dust ? Math.Min(reversal, engine.ContractAssetBalance) : 0.00m;
                liabilityIncrease = ProjectMoneyRounding.Balance(reversal, assetReduction);
                if (liabilityIncrease >= Dust && engine.LiabilityAccountID <= 0) return "حساب التزام العقد غير مربوط لعكس الإيراد الزائد.";
                // Debit revenue for the full reversal. For example, delta −3,000 with asset
                // balance 1,200 reduces the asset by 1,200 and sends the remaining share to the
                // liability.
                preview.RevenueEntryLines.Add(Line(engine.RevenueAccountID, reversal, 0, "عكس إيراد — " + centerName, RevenueEntryName));
                if (assetReduction >= Dust) preview.RevenueEntryLines.Add(Line(engine.ContractAssetAccountID, 0, assetReduction, "تخفيض أصل العقد — " + centerName, RevenueEntryName));
                if (liabilityIncrease >= Dust) preview.RevenueEntryLines.Add(Line(engine.LiabilityAccountID, 0, liabilityIncrease, "التزام العقد — " + centerName, RevenueEntryName));
            }
            // Each WIP component is moved separately. A positive balance debits recognized cost
            // and credits that WIP account; a negative one is reversed. Components under Dust in
            // absolute value are skipped.
            foreach (var component in engine.WipTransfers)
            {
                if (component.Balance >= Dust)
                {
                    preview.RevenueEntryLines.Add(Line(engine.RecognizedCostAccountID, component.Balance, 0, "تحويل تكلفة المشروع المرسملة للتكلفة — " + centerName, RevenueEntryName));
                    preview.RevenueEntryLines.Add(Line(component.AccountID, 0, component.Balance, "إقفال تكلفة تحت التنفيذ — " + centerName, RevenueEntryName));
                }
                else if (component.Balance <= -Dust)
                {
                    var amount = -component.Balance;
                    preview.RevenueEntryLines.Add(Line(component.AccountID, amount, 0, "عكس تحويل التكلفة المرسملة — " + centerName, RevenueEntryName));
                    preview.RevenueEntryLines.Add(Line(engine.RecognizedCostAccountID, 0, amount, "عكس تكلفة معترف بها — " + centerName, RevenueEntryName));
                }
            }
            if (preview.LossProvisionRelease >= Dust)
            {
                // Both the provision account and the release account must be mapped before the
                // release lines are written.
                if (engine.LossProvisionAccountID <= 0 || engine.LossReleaseAccountID <= 0) return "حساب مخصّص خسائر المشروع المقدرة أو دخل تسويتها غير مكتمل.";
                preview.RevenueEntryLines.Add(Line(engine.LossProvisionAccountID, preview.LossProvisionRelease, 0, "إطفاء مخصّص خسائر مشروع مقدّرة — " + centerName, RevenueEntryName));
                preview.RevenueEntryLines.Add(Line(engine.LossReleaseAccountID, 0, preview.LossProvisionRelease, "عكس مخصّص الخسائر — " + centerName, RevenueEntryName));
            }
            // Balances after this entry, used for asset netting. Billing after equals available
            // minus moved, plus the liability increase only when the liability and billing
            // accounts are the same. For example, 12,500 − 12,000 = 500.
            contractAssetAfter = engine.ContractAssetBalance + assetIncrease - assetReduction;
            billingAfter = availableBilling - billingMove + (engine.LiabilityAccountID == engine.BillingAccountID ? liabilityIncrease : 0m);
            return null;
        }

        /// <summary>
        /// Keeps everything filled so far, so the screen can still show figures next to the reason.
        /// </summary>
        private static ProjectCompletionPreview Block(ProjectCompletionPreview preview, string reason)
        {
            preview.CanPost = false;
            preview.BlockReason = reason;
            return preview;
        }

        private static ProjectCompletionLine Line(int accountId, decimal debit, decimal credit, string note, string entryName)
        {
            // Both sides are rounded here, so every planned line is already in posting precision.
            return new ProjectCompletionLine { AccountID = accountId, Debit = ProjectMoneyRounding.Round(debit), Credit = ProjectMoneyRounding.Round(credit), Note = note, EntryName = entryName };
        }

        private void DecorateLines(List<ProjectCompletionLine> lines)
        {
            // أسماء الحسابات باستعلام واحد؛ لا استعلام لكل سطر.
            var ids = lines.Where(l => string.IsNullOrEmpty(l.AccountCode)).Select(l => l.AccountID).Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0) return;
            // The IN list is built from integer ids formatted invariantly, so no parameters are
            // needed.
            var map = _db.GetData("SELECT AccountID, AccountCode, AccountName FROM accounts WHERE AccountID IN (" + string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + ")", null);
            var byId = new Dictionary<int, Tuple<string, string>>();
            foreach (DataRow r in map.Rows) byId[Convert.ToInt32(r["AccountID"], CultureInfo.InvariantCulture)] =
                Tuple.Create(Convert.ToString(r["AccountCode"], CultureInfo.InvariantCulture), Convert.ToString(r["AccountName"], CultureInfo.InvariantCulture));
            foreach (var line in lines)
            {
                Tuple<string, string> found;
                // Ids absent from the accounts table leave the line's code and name empty.
                if (string.IsNullOrEmpty(line.AccountCode) && byId.TryGetValue(line.AccountID, out found))
                {
                    line.AccountCode = found.Item1;
                    line.AccountName = found.Item2;
                }
            }
        }

        private static void BuildStatement(ProjectCompletionPreview preview)
        {
            // Cleared first, so calling it again rebuilds the same three items instead of
            // appending.
            preview.PlainItems.Clear();
            preview.PlainItems.Add(preview.HasFinalCertificate ? "تسوية ختام: " + preview.FinalCertificate.Summary : "لا يوجد مستخلص ختام (الصافي على العقد بلا متبقٍ على العميل).");
            var revenueLine = new System.Text.StringBuilder("قيد الإنجاز: ");
            // Same Dust thresholds as ApplyEngine, so the text matches whether revenue lines
            // exist.
            if (preview.RevenueDelta >= ProjectCompletionService.Dust)
                revenueLine.Append("تسجيل إيراد إضافي (تسوية أصل العقد) ").Append(MelroliaFormats.FormatMoney(preview.RevenueDelta)).Append(" + تحويل التكلفة.");
            else if (preview.RevenueDelta <= -ProjectCompletionService.Dust)
                revenueLine.Append("عكس إيراد ").Append(MelroliaFormats.FormatMoney(-preview.RevenueDelta)).Append(" مع عكس فوقية الأصل ثم عكس تكلفة.");
            else
                revenueLine.Append("لا تسجيل إيراد إضافي (الهامش قائم قبل الإنجاز).");
            if (Math.Abs(preview.WipTransfer) >= ProjectCompletionService.Dust) revenueLine.Append(" تحويل WIP تراكمي ").Append(MelroliaFormats.FormatMoney(preview.WipTransfer)).Append(" للتكلفة الفعلية.");
            if (preview.LossProvisionRelease >= ProjectCompletionService.Dust) revenueLine.Append(" عكس مخصّص خسائر مقدّرة ").Append(MelroliaFormats.FormatMoney(preview.LossProvisionRelease));
            if (preview.AssetNetting >= ProjectCompletionService.Dust) revenueLine.Append(" وتسوية الفواتير غير المحصلة لأصل العقد بمبلغ ").Append(MelroliaFormats.FormatMoney(preview.AssetNetting));
            revenueLine.Append(".");
            preview.PlainItems.Add(revenueLine.ToString());
            preview.PlainItems.Add(preview.MaintenanceProvision >= ProjectCompletionService.Dust
                ? "مخصص صون " + MelroliaFormats.FormatMoney(preview.MaintenanceProvision) + " (" + preview.MaintenancePercent.ToString("0.##", CultureInfo.InvariantCulture) + "%) على المخصصات والالتزامات."
                : "لا مخصص صون على هذا المشروع.");
        }

        /// <summary>
        /// Builds a paragraph from the preview. FinalProfit and MarginPercent are read from the
        /// preview object, not computed here.
        /// </summary>
        private static string BuildExplanation(ProjectCompletionPreview preview)
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("قيمة العقد ").Append(MelroliaFormats.FormatMoney(preview.FinalContractValue))
                .Append(" تُثبَّت بقيود محاسبية للإنجاز. ");
            if (preview.HasFinalCertificate)
            {
                builder.Append("تسوية ختام: ").Append(preview.FinalCertificate.Summary).Append(" ");
            }
            if (preview.RevenueDelta >= Dust)
                builder.Append("تسجيل إيراد إضافي (تسوية أصل العقد) ").Append(MelroliaFormats.FormatMoney(preview.RevenueDelta)).Append(" فوق المعترف به سابقاً ").Append(MelroliaFormats.FormatMoney(preview.RevenueBefore)).Append(".").Append(" ");
            else if (preview.RevenueDelta <= -Dust)
                builder.Append("عكس إيراد ").Append(MelroliaFormats.FormatMoney(-preview.RevenueDelta)).Append(" عند تجاوز التقدير. ");
            else builder.Append("إنجاز الإيراد قائم قبل والقيد محايد. ");
            if (preview.WipTransfer >= Dust) builder.Append("تحويل WIP تراكمي ").Append(MelroliaFormats.FormatMoney(preview.WipTransfer)).Append(" للتكلفة الفعلية. ");
            if (preview.LossProvisionRelease >= Dust) builder.Append("عكس مخصّص خسائر مقدّرة ").Append(MelroliaFormats.FormatMoney(preview.LossProvisionRelease)).Append(". ");
            if (preview.AssetNetting >= Dust) builder.Append("تسوية الفواتير غير المحصلة بمبلغ ").Append(MelroliaFormats.FormatMoney(preview.AssetNetting)).Append(". ");
            if (preview.MaintenanceProvision >= Dust) builder.Append("مخصص صون ").Append(MelroliaFormats.FormatMoney(preview.MaintenanceProvision)).Append(" بنسبة ").Append(preview.MaintenancePercent.ToString("0.##", CultureInfo.InvariantCulture)).Append("% على المخصصات والالتزامات. ");
            else builder.Append("لا مخصص صون على هذا المشروع. ");
            builder.Append("الصون يظهر تزامنياً ولا يخصم من صافي المشروع. ");
            builder.Append("نتيجة المشروع النهائية: المقبوض ")
                .Append(MelroliaFormats.FormatMoney(preview.FinalContractValue)).Append(" والتكلفة ").Append(MelroliaFormats.FormatMoney(preview.CostIncurred))
                .Append(" الربح الأساسي ").Append(MelroliaFormats.FormatMoney(preview.FinalProfit)).Append(" بهامش ")
                .Append(preview.MarginPercent.ToString("0.##", CultureInfo.InvariantCulture)).Append("%.");
            return builder.ToString();
        }

        // ================================================================
        // ترحيل الإنجاز
        // ================================================================

        public ProjectCompletionResult Complete(int centerId, DateTime asOf, decimal finalContractValue, int userId, string notes, bool closeAfterCompletion = false)
        {
            // A null maintenance percent lets Preview resolve it from the contract or profile.
            return Complete(centerId, asOf, finalContractValue, null, userId, notes, closeAfterCompletion);
        }

        public ProjectCompletionResult Complete(int centerId, DateTime asOf, decimal finalContractValue, decimal? maintenancePercent, int userId, string notes, bool closeAfterCompletion = false)
        {
            // Table creation happens before the lock and transaction, so the log insert inside the
            // transaction has a table.
            _log.EnsureTable();
            var result = new ProjectCompletionResult();
            // One connection for the whole block. MySQL named locks belong to a session, so
            // GET_LOCK and RELEASE_LOCK must run on the same connection.
            _db.InConnection(delegate
            {
                var lockKey = "project.completion." + centerId.ToString(CultureInfo.InvariantCulture);
                // Waits up to 4 seconds for the per-center lock. GET_LOCK returns 1 on success; 0
                // (timeout) or NULL is refused with a retry message.
                var locked = _db.ExecuteScalar("SELECT GET_LOCK(?lockKey, 4)", new[] { new MySqlParameter("?lockKey", MySqlDbType.VarChar) { Value = lockKey } });
                if (locked == null || locked == DBNull.Value || Convert.ToInt32(locked, CultureInfo.InvariantCulture) != 1)
                {
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("مشروع آخر يُرحّل إنجازه أو عند مركز التكلفة نفسه في هذا الوقت. أعد الفحص بعد اكتمال العملية."));
                }
                try { result = CompleteCore(centerId, asOf.Date, finalContractValue, maintenancePercent, userId, notes, closeAfterCompletion); }
                finally { try { _db.ExecuteScalar("SELECT RELEASE_LOCK(?lockKey)", new[] { new MySqlParameter("?lockKey", MySqlDbType.VarChar) { Value = lockKey } }); } catch (MySqlException) { } catch (InvalidOperationException) { } }
            });
            return result;
        }

        private ProjectCompletionResult CompleteCore(int centerId, DateTime asOf, decimal finalContractValue, decimal? maintenancePercent, int userId, string notes, bool closeAfterCompletion)
        {
            // The preview is recomputed under the lock, so gates and amounts reflect data as it
            // stands now, not as the user last saw it.
            var preview = Preview(centerId, asOf, finalContractValue, maintenancePercent);
            if (!preview.CanPost)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(preview.BlockReason));
            }
            // A close request is refused before anything is posted when projected customer or
            // retention balances remain.
            if (closeAfterCompletion && !preview.CanCloseAfterCompletion)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(preview.CloseDisabledReason ?? "هذا المشروع لا يمكن إقفاله فور إنجازه."));
            }
            var profile = new ProjectProfileService(_db).LoadProjectProfile(centerId);
            // Project values before completion. EncodeSnapshot stores them in the log notes for
            // UndoCompletion. A missing profile stores zeros.
            var snapshot = new CompletionSnapshot
            {
                ContractValue = profile == null ? 0m : profile.ContractValue,
                EstimatedTotalCost = profile == null ? 0m : profile.EstimatedTotalCost.GetValueOrDefault(),
                CompletionPercent = profile == null ? 0m : profile.CompletionPercent
            };
            // The fiscal year for the completion date is ensured open before the transaction
            // starts.
            var fyId = new FiscalYear().EnsureOpenYearForDate(asOf);
            var result = new ProjectCompletionResult();
            foreach (var warning in preview.Warnings) result.Warnings.Add(warning);
            int logId = 0, engineRegId = 0;
            Regs settlement = null;
            string closeCode = null;
            // All postings below share this connection and transaction. A throw at any step stops
            // the remaining steps, which run in a fixed order.
            _db.InTransaction((connection, transaction) =>
            {
                var logNotes = EncodeSnapshot(notes, snapshot);
                // The log row is inserted first, so its id can be the SourceDocID of every entry.
                // UndoCompletion later finds the entries through it. The status stays operating.
                logId = ProjectStatusLogService.Insert(connection, transaction, centerId, ProjectProfileService.StatusOperating, AuditActionCompleted,
                    null, finalContractValue, logNotes, userId);
                // مستخلص الختام — فاتورة تقدم بالفرق تُرحّل داخل المعاملة نفسها.
                if (preview.HasFinalCertificate)
                {
                    var progressService = new ProjectOperationsService(_db);
                    var draft = BuildCompletionCertificateDraft(centerId, asOf, preview.FinalCertificate.Gross, profile, preview.Checks.Figures);
                    var progressPreview = progressService.Preview(draft);
                    if (!progressPreview.CanPost)
                    {
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("المستخلص النهائي تعذر إعداده: " + progressPreview.BlockReason));
                    }
                    // The rebuilt certificate's total credits must equal the planned gross within
                    // 0.005. Otherwise data changed since preview and posting stops.
                    if (Math.Abs(progressPreview.Lines.Sum(line => line.Credit) - preview.FinalCertificate.Gross) >= 0.005m)
                    {
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("قيمة العقد أو الكلفة تغيرت بعد المعاينة؛ أعد بناء التسوية قبل الترحيل."));
                    }
                    var finalCertReg = progressService.BuildReg(draft, progressPreview, progressService.LoadContext(centerId, asOf), fyId, userId);
                    finalCertReg.SourceDocID = logId;
                    var costValidator = new ProjectCostCenterValidationService(_db);
                    // Detail rows are validated against the center, and new cost on a suspended
                    // project is refused, before the entry is saved.
                    costValidator.EnsureCanPostRegsDetails(centerId, finalCertReg.Dt_Details);
                    costValidator.EnsureNoNewCostOnSuspendedProjects(centerId, progressPreview.Lines.Select(line => (line.AccountID, line.Debit, line.Credit, (int?)line.CostCenterID)), progressPreview.RegHeadType);
                    finalCertReg.xClsDb = _db;
                    finalCertReg.SaveManualRegInTransaction(false, connection, transaction);
                    // Billing links are updated with the saved entry id, and that id is recorded
                    // on the result.
                    ProjectOperationsService.UpdateBillingLinks(_db, centerId, asOf, finalCertReg.RegHeadID);
                    result.FinalBillingRegHeadID = finalCertReg.RegHeadID;
                    result.FinalBillingRegHeadCode = finalCertReg.RegHeadCode;
                }
                var revenueService = new ProjectRevenueRecognitionService(_db);
                // The engine is rerun after the certificate is saved. It must report 100% used and
                // the same revenue delta, cost transfer and loss delta as the preview within
                // tolerance.
                var engine = revenueService.BuildPreview(centerId, asOf, true, finalContractValue).Lines.FirstOrDefault(line => line.CenterID == centerId);
                if (engine == null) throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("محرك الإنجاز لم يعد متاحاً."));
                if (Math.Abs((engine.PercentUsed - 100m)) >= 0.01m
                    || Math.Abs(engine.RevenueDelta - preview.RevenueDelta) >= 0.005m
                    || Math.Abs(engine.CostTransfer - preview.EngineCostTransfer) >= 0.005m
                    || Math.Abs(engine.LossProvisionDelta - preview.EngineLossDelta) >= 0.005m)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("قيمة العقد أو الكلفة تغيرت بعد المعاينة؛ أعد بناء التسوية قبل الترحيل."));
                if (preview.HasRevenueEntry)
                {
                    if (!engine.CanPost)
                    {
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(engine.BlockReason));
                    }
                    // The engine posts its own entry, tagged with this class's source type and the
                    // log id.
                    var posted = revenueService.PostRecognitionInTransaction(engine, asOf, fyId, userId, connection, transaction, SourceDocType, logId);
                    engineRegId = posted.RegHeadID;
                    result.RevenueRegHeadID = posted.RegHeadID;
                    result.RevenueRegHeadCode = posted.RegHeadCode;
                }
                // The project is marked 100% complete, with the final value as contract value and
                // incurred cost as the new estimate.
                _db.RunSql("UPDATE projects SET ContractValue=?contractValue, EstimatedTotalCost=?estimatedTotalCost, CompletionPercent=100 WHERE CenterID=?centerId",
                    new[] {
                        new MySqlParameter("?contractValue", MySqlDbType.Decimal) { Value = finalContractValue },
                        new MySqlParameter("?estimatedTotalCost", MySqlDbType.Decimal) { Value = preview.CostIncurred },
                        new MySqlParameter("?centerId", MySqlDbType.Int32) { Value = centerId } });
                if (preview.HasSettlementEntry)
                {
                    settlement = BuildSettlement(preview, asOf, fyId, userId);
                    settlement.SourceDocID = logId;
                    var costValidator = new ProjectCostCenterValidationService(_db);
                    costValidator.EnsureCanPostRegsDetails(centerId, settlement.Dt_Details);
                    settlement.xClsDb = _db;
                    settlement.SaveManualRegInTransaction(false, connection, transaction);
                }
                // The log row points to the revenue entry if there is one, else the settlement,
                // else the certificate. With none of them the log row keeps no entry.
                var sourceEntryId = engineRegId > 0 ? engineRegId : (settlement != null ? settlement.RegHeadID : result.FinalBillingRegHeadID);
                if (sourceEntryId > 0) ProjectStatusLogService.SetRegHead(connection, transaction, logId, sourceEntryId);
                var logDetails = "إنجاز المركز «" + preview.CenterName + "» بكود " + preview.CenterCode + "، قيمة العقد " + MelroliaFormats.FormatMoney(finalContractValue)
                    + (preview.HasFinalCertificate ? "، مستخلص ختام " + MelroliaFormats.FormatMoney(preview.FinalCertificate.Gross) + " (قيد " + result.FinalBillingRegHeadCode + ")" : string.Empty)
                    + "، تسوية إيراد " + MelroliaFormats.FormatMoney(preview.RevenueDelta)
                    + "، تسوية WIP " + MelroliaFormats.FormatMoney(preview.WipTransfer)
                    + "، فواتير محولة لأصل العقد " + MelroliaFormats.FormatMoney(preview.AssetNetting)
                    + "، مخصص صون " + MelroliaFormats.FormatMoney(preview.MaintenanceProvision)
                    + (string.IsNullOrEmpty(result.RevenueRegHeadCode) ? string.Empty : "، قيد إنجاز " + result.RevenueRegHeadCode)
                    + (settlement == null ? string.Empty : "، قيد تسوية " + settlement.RegHeadCode)
                    + " ؛ لم يُغيّر السجل الزمني ولمأنتهي التقويم.";
                // The audit record is written inside the transaction, keyed by the log id.
                new AuditTrailService(connection, transaction).Log(AuditActionCompleted, ProjectStatusLogService.ModuleKey, logId.ToString(CultureInfo.InvariantCulture), logDetails, userId, fyId, centerId);
                // الإقفال عند الإنجاز — قيد إقفال مستقل داخل المعاملة نفسها، ولا
                // يغيّر الحالة التشغيلية.
                if (closeAfterCompletion)
                {
                    // Close runs inside the same block. A null result or a failure throws, so no
                    // completion is kept without the requested close.
                    var closeResult = new ProjectFinancialCloseService(_db).Close(centerId, userId, "إقفال مع الإنجاز: " + (notes ?? string.Empty).Trim());
                    if (closeResult == null || !closeResult.Success) throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("الإقفال فشل مع الإنجاز: " + (closeResult == null ? "تعذر بناء معاينة الإقفال" : closeResult.Message)));
                    closeCode = closeResult.RegHeadCode;
                    result.Closed = true;
                }
            });
            // Result fields and LogAction are set after the transaction. The settlement's id and
            // code are only known once it is saved.
            result.LogID = logId;
            if (settlement != null) { result.SettlementRegHeadID = settlement.RegHeadID; result.SettlementRegHeadCode = settlement.RegHeadCode; }
            ClsMain.Instance.LogAction(LineTag, "إنجاز المركز «" + preview.CenterName + "» بكود " + preview.CenterCode + "، قيمة العقد " + MelroliaFormats.FormatMoney(finalContractValue) + (string.IsNullOrEmpty(result.FinalBillingRegHeadCode) ? string.Empty : "، مستخلص ختام " + result.FinalBillingRegHeadCode) + (string.IsNullOrEmpty(result.RevenueRegHeadCode) ? string.Empty : "، قيد إنجاز " + result.RevenueRegHeadCode) + (string.IsNullOrEmpty(result.SettlementRegHeadCode) ? string.Empty : "، قيد تسوية " + result.SettlementRegHeadCode) + (result.Closed ? "، وتم إقفال المشروع مالياً" : string.Empty), RalveDor.Classes.SystemRecord.RecordLevel.Info, AuditActionCompleted, ProjectStatusLogService.ModuleKey, logId.ToString(CultureInfo.InvariantCulture));
            result.Success = true;
            result.Message = "تم إنجاز «" + preview.CenterName + "» بقيمة " + MelroliaFormats.FormatMoney(finalContractValue) + "."
                + (string.IsNullOrEmpty(result.FinalBillingRegHeadCode) ? string.Empty : Environment.NewLine + "مستخلص ختام: " + result.FinalBillingRegHeadCode)
                + (string.IsNullOrEmpty(result.RevenueRegHeadCode) ? string.Empty : Environment.NewLine + "قيد الإنجاز: " + result.RevenueRegHeadCode)
                + (string.IsNullOrEmpty(result.SettlementRegHeadCode) ? string.Empty : Environment.NewLine + "قيد التسوية: " + result.SettlementRegHeadCode)
                + (result.Closed ? Environment.NewLine + "تم الإقفال المالي المرتبط" + (string.IsNullOrEmpty(closeCode) ? "." : ": " + closeCode + ".") : string.Empty)
                + Environment.NewLine + "الربح المقفول في السجل: " + MelroliaFormats.FormatMoney(preview.FinalProfit) + "، الهامش " + preview.MarginPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%.";
            return result;
        }

        private Regs BuildSettlement(ProjectCompletionPreview preview, DateTime asOf, int fyId, int userId)
        {
            // Settlement is a daily registration with status "1", dated the completion date and
            // stamped with this class's source type.
            var regs = new Regs
            {
                RegHeadType = (int)RegistrationType.DailyRegistration, CreatedDate = asOf, FiscalYearID = fyId, UserID = userId, RegHeadStatus = "1",
                CostCenterID = preview.CenterId,
                SourceDocType = SourceDocType,
                RegHeadNotes = "قيد تسوية إنجاز مشروع (" + preview.CenterName + ")"
                    + (preview.AssetNetting >= Dust ? " — الفواتير غير المحصلة المحولة لأصل العقد " + MelroliaFormats.FormatMoney(preview.AssetNetting) : string.Empty)
                    + (preview.MaintenanceProvision >= Dust ? (preview.AssetNetting >= Dust ? "، و" : ": ") + "مخصص صون " + preview.MaintenancePercent.ToString("0.##", CultureInfo.InvariantCulture) + "% من قيمة " + MelroliaFormats.FormatMoney(preview.FinalContractValue) : string.Empty)
            };
            regs.InitializeDetailsTable();
            // Rows are numbered from 1 in the order of SettlementLines. Every row carries LineTag
            // and the center's code and id.
            var line = 1;
            foreach (var item in preview.SettlementLines)
            {
                var row = regs.Dt_Details.NewRow();
                row["AccountID"] = item.AccountID;
                row["Debit"] = item.Debit;
                row["Credit"] = item.Credit;
                row["Details"] = item.Note;
                row["EntryName"] = LineTag;
                row["LineNumber"] = line++;
                row["CenterCode"] = preview.CenterCode ?? string.Empty;
                row["CostCenterID"] = preview.CenterId;
                regs.Dt_Details.Rows.Add(row);
            }
            return regs;
        }

        /// <summary>
        /// The IF flags keep the stored value when a part is not to be restored. The completion
        /// percent is always written back. A null snapshot does nothing.
        /// </summary>
        private void RestoreCenterSnapshot(int centerId, CompletionSnapshot snapshot)
        {
            if (snapshot == null) return;
            _db.RunSql("UPDATE projects SET ContractValue=IF(?hasContractValue=1, ?contractValue, ContractValue), EstimatedTotalCost=IF(?hasEstimate=1, ?estimatedTotalCost, EstimatedTotalCost), CompletionPercent=?completionPercent WHERE CenterID=?centerId",
                new[] {
                    new MySqlParameter("?hasContractValue", MySqlDbType.Int32) { Value = snapshot.HasContractValue ? 1 : 0 },
                    new MySqlParameter("?contractValue", MySqlDbType.Decimal) { Value = snapshot.ContractValue },
                    new MySqlParameter("?hasEstimate", MySqlDbType.Int32) { Value = snapshot.HasEstimate ? 1 : 0 },
                    new MySqlParameter("?estimatedTotalCost", MySqlDbType.Decimal) { Value = snapshot.EstimatedTotalCost },
                    new MySqlParameter("?completionPercent", MySqlDbType.Decimal) { Value = snapshot.CompletionPercent },
                    new MySqlParameter("?centerId", MySqlDbType.Int32) { Value = centerId } });
        }

        /// <summary>يلصق القيم قبل الإنجاز في سطر السجل لاستعادتها عند التراجع.</summary>
        private static string EncodeSnapshot(string notes, CompletionSnapshot snapshot)
        {
            // For example, values 250000, 180000.5 and 65.25 produce "…250000 ؛ تقدير 180000.5 ؛
            // نسبة 65.25%.". Invariant formatting keeps commas out of the numbers.
            var marker = SnapshotPrefix + snapshot.ContractValue.ToString("0.####", CultureInfo.InvariantCulture)
                + " ؛ تقدير " + snapshot.EstimatedTotalCost.ToString("0.####", CultureInfo.InvariantCulture)
                + " ؛ نسبة " + snapshot.CompletionPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%.";
            var trimmed = (notes ?? string.Empty).Trim();
            // Notes over 300 characters are cut to 299 plus a period, then the marker is appended
            // after a separator.
            if (trimmed.Length > 300) trimmed = trimmed.Substring(0, 299) + ".";
            return trimmed.Length == 0 ? marker : trimmed + " ﺀ " + marker;
        }

        private static CompletionSnapshot DecodeSnapshot(string notes)
        {
            if (string.IsNullOrWhiteSpace(notes)) return null;
            // The last marker wins, so user notes that happen to contain the prefix earlier do not
            // disturb decoding.
            var markerStart = notes.LastIndexOf(SnapshotPrefix, StringComparison.Ordinal);
            if (markerStart < 0) return null;
            var marker = notes.Substring(markerStart);
            var valueMatch = Regex.Match(marker, @"قبل الإنجاز: قيمة العقد ([\d\.,]+)");
            var estimateMatch = Regex.Match(marker, @" تقدير ([\d\.,]+)");
            var percentMatch = Regex.Match(marker, @" نسبة ([\d\.,]+)");
            // If any of the three numbers fails to match, including a value written with a minus
            // sign, the whole snapshot is discarded and UndoCompletion uses its fallback.
            if (!valueMatch.Success || !estimateMatch.Success || !percentMatch.Success) return null;
            return new CompletionSnapshot
            {
                ContractValue = ParseSnapshotValue(valueMatch.Groups[1].Value),
                EstimatedTotalCost = ParseSnapshotValue(estimateMatch.Groups[1].Value),
                CompletionPercent = ParseSnapshotValue(percentMatch.Groups[1].Value)
            };
        }

        private static decimal ParseSnapshotValue(string raw)
        {
            // Commas are stripped before invariant parsing. Text the regex accepts, such as two
            // dots, still throws a FormatException here.
            return decimal.Parse(raw.Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        // ================================================================
        // تراجع الإنجاز بقيود عكسية
        // ================================================================

        public static bool CanUndo()
        {
            // Either delete permission is enough: on the completion screen key or on the project
            // execution key.
            return PermissionService.Has("System.CompleteProject", PermAction.Delete)
                || PermissionService.Has("Accounting.Projects.Execute", PermAction.Delete);
        }

        public ProjectCompletionResult UndoCompletion(int centerId, int userId, string reason)
        {
            return UndoCompletion(centerId, userId, reason, 0);
        }

        public ProjectCompletionResult UndoCompletion(int centerId, int userId, string reason, int approverUserId)
        {
            // Guards run in order: permission, a reason of at least 5 characters after trimming,
            // an approver id, the self-approval rule, a current completion, and a project that is
            // not financially closed.
            _log.EnsureTable();
            if (!CanUndo())
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("بالتراجع عن إنجاز المشروع تحتاج صلاحية حذف في شاشة إنجاز المشروع أو صلاحية حذف التنفيذ الإدارية."));
            }
            var why = (reason ?? string.Empty).Trim();
            if (why.Length < 5)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("أدخل سبب التراجع (خمسة أحرف على الأقل) ليظهر في السجل."));
            }
            if (approverUserId <= 0)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("التراجع عن الإنجاز يحتاج مستخدم مسؤول يعتمد المسؤولية."));
            }
            // Self-approval is allowed only for role id 1. With no current user the role is null,
            // so self-approval is refused.
            var roleId = Auth.CurrentUser?.RoleID;
            if (approverUserId == userId && roleId != 1)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("الذي نفّذ التراجع لا يعتمد المسؤولية عنه إلا بصفة المدير."));
            }
            var state = _log.ReadState(centerId);
            if (!state.IsCompleted || state.CompletionEntry == null)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("لا توجد حالة إنجاز سارية للتراجع عنها."));
            }
            if (new ProjectProfileService(_db).IsProjectClosed(centerId))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("هذا المشروع مقفول مالياً؛ لا تتراجع عن الإنجاز قبل ترحيل قيد عكس الإقفال بواسطة مُعالج الإقفال."));
            }

            var entry = state.CompletionEntry;
            var result = new ProjectCompletionResult();
            var regIds = new List<int>();
            // The log row's own entry is listed first, then every header whose SourceDocID is the
            // log id with either source type, without duplicates.
            if (entry.RegHeadID.HasValue && entry.RegHeadID.Value > 0) regIds.Add(entry.RegHeadID.Value);
            // القيود المرتبطة بسجل الإنجاز: المستخلص النهائي وقيدا الإنجاز والتسوية.
            foreach (DataRow row in _db.GetData("SELECT RegHeadID FROM regshead WHERE SourceDocID=?logId AND SourceDocType IN (?sourceDocType, ?billingDocType)",
                new[] { new MySqlParameter("?logId", MySqlDbType.Int64) { Value = (long)entry.LogID }, new MySqlParameter("?sourceDocType", MySqlDbType.VarChar) { Value = SourceDocType }, new MySqlParameter("?billingDocType", MySqlDbType.VarChar) { Value = ProjectOperationsService.SourceDocTypeFor(ProjectOperationsService.OperationKind.ProgressBilling) } }).Rows)
            {
                var value = Convert.ToInt32(row["RegHeadID"], CultureInfo.InvariantCulture);
                if (!regIds.Contains(value)) regIds.Add(value);
            }
            // دورات الاعتراف بالإيراد على المركز، الأحدث أولاً.
            var ownRunsTable = _db.GetData(
                "SELECT RunID, RegHeadID, CreatedDate FROM projectrevenuerun WHERE CenterID=?centerId ORDER BY CreatedDate DESC, RunID DESC",
                new[] { new MySqlParameter("?centerId", MySqlDbType.Int32) { Value = centerId } });
            var ownRunIds = new List<long>();
            foreach (DataRow row in ownRunsTable.Rows)
            {
                var regHeadId = Convert.ToInt32(row["RegHeadID"], CultureInfo.InvariantCulture);
                if (regIds.Contains(regHeadId)) ownRunIds.Add(Convert.ToInt64(row["RunID"], CultureInfo.InvariantCulture));
                else if (ownRunIds.Count == 0 && regIds.Count > 0 && ownRunsTable.Rows.IndexOf(row) == 0)
                {
                    // أحدث دورة على المركز ليست من الإنجاز: لا تراجع تلقائي.
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("لا يمكن التراجع التلقائي؛ قيد حركة آخر بتاريخ "
                        + Convert.ToDateTime(row["CreatedDate"], CultureInfo.InvariantCulture).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)
                        + " أصبح الحالة الحالية لهذا المشروع. عطّل القيد المحاسبي وعالج انقطاع قطع الإنجاز قبل أي تراجع عن الحالة."));
                }
            }

            // Without a readable snapshot, contract value and estimate are left untouched. The
            // percent is taken from the newest run not tied to these entries, or 0 if there is
            // none.
            var snapshot = DecodeSnapshot(entry.Notes);
            if (snapshot == null)
            {
                // بلا لقطة: تُستعاد نسبة الإنجاز من آخر دورة اعتراف سابقة ولا تُمس القيم الأخرى.
                var projectRow = _db.ExecuteScalar("SELECT PercentUsed FROM projectrevenuerun WHERE CenterID=?centerId AND RegHeadID NOT IN ("
                    + (regIds.Count == 0 ? "0" : string.Join(",", regIds.Select(id => id.ToString(CultureInfo.InvariantCulture))))
                    + ") ORDER BY CreatedDate DESC, RunID DESC LIMIT 1",
                    new[] { new MySqlParameter("?centerId", MySqlDbType.Int32) { Value = centerId } });
                snapshot = new CompletionSnapshot { HasContractValue = false, HasEstimate = false, CompletionPercent = (projectRow == null || projectRow == DBNull.Value ? 0m : Convert.ToDecimal(projectRow, CultureInfo.InvariantCulture)) };
            }

            // قيمة المشروع المرتبط بعقد تبقى من العقد نفسه.
            var profile = new ProjectProfileService(_db).LoadProjectProfile(centerId);
            // For contract-linked projects the contract value is never rewritten, even when the
            // snapshot holds one.
            if (profile != null && profile.IsFromContract)
                snapshot.HasContractValue = false;
            // Every entry's date is passed to the progress-billing date guard before the
            // transaction, so nothing is reversed if any date is rejected.
            foreach (var regHeadId in regIds)
            {
                var completionDate = _db.ExecuteScalar("SELECT CreatedDate FROM regshead WHERE RegHeadID=?regHeadId",
                    new[] { new MySqlParameter("?regHeadId", MySqlDbType.Int32) { Value = regHeadId } });
                if (completionDate != null && completionDate != DBNull.Value) ProjectOperationsService.GuardProgressBillingDateForEntry(Convert.ToDateTime(completionDate, CultureInfo.InvariantCulture));
            }
            var approverText = " — معتمد المسؤولية: " + approverUserId.ToString(CultureInfo.InvariantCulture);
            try
            {
                _db.InTransaction((connection, transaction) =>
                {
                    var reversalService = new ReversalEntryService();
                    foreach (var regHeadId in regIds)
                    {
                        // An entry that already has a reversal reuses that reversal's code instead
                        // of being reversed again, so a repeated undo does not double-reverse.
                        string existingCode = reversalService.FindExistingReversalCode(regHeadId);
                        if (!string.IsNullOrWhiteSpace(existingCode)) { result.ReversalCodes.Add(existingCode); continue; }
                        string reversalCode;
                        reversalService.PostReversalMirrored(regHeadId, userId,
                            "عكس قيد إنجاز المشروع. السبب: " + why + approverText, transaction, out reversalCode, true, "تراجع إنجاز مشروع");
                        result.ReversalCodes.Add(reversalCode);
                    }
                    // حذف دورات الاعتراف التي أنشأها الإنجاز داخل معاملة التراجع.
                    foreach (var ownRunId in ownRunIds)
                        _db.RunSql("DELETE FROM projectrevenuerun WHERE RunID=?runId", new[] { new MySqlParameter("?runId", MySqlDbType.Int64) { Value = ownRunId } });

                    // عكس عقدي مرتبط بالقيود العكسية الفعلية فقط.
                    if (MelroliaSchemaProbeCache.TableExists(_db, "contractbillings"))
                    {
                        var schedules = new ContractScheduleService(_db);
                        foreach (var regHeadId in regIds) schedules.ClearBillingByRegHead(regHeadId);
                    }
                    foreach (var regHeadId in regIds)
                        ProjectOperationsService.ClearMilestoneLink(_db, regHeadId);
                    // Project values are restored before the undo log row is written. The new row
                    // records operating status and the reversal codes.
                    RestoreCenterSnapshot(centerId, snapshot);
                    var logNotes = "تراجع عكسي عن إنجاز المشروع. السبب: " + why + approverText
                        + (result.ReversalCodes.Count == 0 ? string.Empty : " (قيود العكس: " + string.Join(", ", result.ReversalCodes) + ")");
                    result.LogID = ProjectStatusLogService.Insert(connection, transaction, centerId, ProjectProfileService.StatusOperating,
                        AuditActionUndone, null, null, logNotes, userId);
                    // The audit record is keyed by the original completion log id, not the new
                    // row.
                    new AuditTrailService(connection, transaction).Log(AuditActionUndone, ProjectStatusLogService.ModuleKey,
                        entry.LogID.ToString(CultureInfo.InvariantCulture), logNotes, userId, null, centerId);
                });
            }
            catch (InvalidOperationException ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                var error = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Accounting, "التراجع عن إنجاز المشروع", null, "إعادة فحص حالة قيد المستخلص والقيود المرتبطة", "إعادة تنفيذ التراجع بعد معالجة التعارض", null, null, null, MelroliaErrorSeverity.Error);
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("تعذر التراجع العكسي عن إنجاز المشروع مع بقاء الحالة: " + ex.Message + " المرجع: " + error + ".", ex));
            }
            var details = "تراجع عكسي عن إنجاز المشروع. السبب: " + why
                + (result.ReversalCodes.Count == 0 ? string.Empty : " (قيود العكس: " + string.Join(", ", result.ReversalCodes) + ")");
            // Logged at Caution level, keyed by the new undo log row.
            ClsMain.Instance.LogAction("تراجع عن إنجاز المشروع", details + "، مركز التكلفة " + centerId.ToString(CultureInfo.InvariantCulture), SystemRecord.RecordLevel.Caution, AuditActionUndone, ProjectStatusLogService.ModuleKey, result.LogID.ToString(CultureInfo.InvariantCulture));
            result.Success = true;
            result.Message = "تم التراجع العكسي عن إنجاز المشروع."
                + (result.ReversalCodes.Count == 0 ? string.Empty : Environment.NewLine + "قيود العكس: " + string.Join(", ", result.ReversalCodes))
                + Environment.NewLine + "القيد الأصلي باقٍ بحالة نشط في السجلات.";
            return result;
        }

        /// <summary>
        /// Project values captured before completion. The Has flags stay true for snapshots decoded
        /// from notes and are cleared by the fallback path or for contract-linked projects.
        /// </summary>
        private sealed class CompletionSnapshot
        {
            public decimal ContractValue;
            public decimal EstimatedTotalCost;
            public decimal CompletionPercent;
            public bool HasContractValue = true;
            public bool HasEstimate = true;
        }
    }
}
