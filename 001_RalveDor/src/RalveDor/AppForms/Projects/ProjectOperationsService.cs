/*
 * Builds, checks, posts, reverses and edits the single journal entries that record project
 * operations against a project cost center, and lists a project's stock movements. A caller fills
 * a Draft subclass and calls Preview, which loads the project Context, checks the fiscal period,
 * lets the builder for that kind add balanced debit and credit lines, then checks the cost center;
 * Post reruns Preview, turns the lines into a Regs entry through BuildReg and saves it in one
 * transaction. Edits and reversals read an existing entry back through TryLoadHead, which works
 * only for entries whose SourceDocType carries SourceDocTypePrefix. RepostAsEdit then posts the
 * reversal and the replacement entry in one transaction. Each instance keeps two pieces of state:
 * _accountCache, and _editExclusion, which PreviewForEdit sets only for the length of one Preview
 * call.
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
using RalveDor.AppForms.Settings;
using RalveDor.AppReports.Projects;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// النواة الخلفية لشاشات عمليات المشاريع — سند قيد واحد مرتبط بمركز تكلفة مشروع.
    /// </summary>
    /// <remarks>
    /// منطق خالٍ من واجهة المستخدم: يبني المعاينة (Preview) ويُرحّل المستند (Post) ويعكسه أو يعدّله
    /// بقيد معكوس وسند بديل في معاملة واحدة.
    /// </remarks>
    public sealed class ProjectOperationsService
    {
        /// <summary>نوع العملية.</summary>
        public enum OperationKind
        {
            /// <summary>فاتورة تقدم العمل.</summary>
            ProgressBilling = 1,
            /// <summary>أجور / مياومات.</summary>
            Wages = 2,
            /// <summary>مصروف مباشر.</summary>
            Expense = 3,
            /// <summary>فاتورة مقاول باطن.</summary>
            SubcontractorBill = 4,
            /// <summary>قبض دفعة مقدمة.</summary>
            AdvanceReceipt = 5,
            /// <summary>تحصيل.</summary>
            Collection = 6,
            /// <summary>مرتجع مادة.</summary>
            MaterialReturn = 7
        }

        /// <summary>نوع سند الصرف.</summary>
        public const int PaymentVoucherKind = 4;

        /// <summary>نوع سند القبض.</summary>
        public const int ReceiptVoucherKind = 5;

        /// <summary>رمز البند الأب لحسابات مستحقات الرواتب والأجور.</summary>
        public const string AccruedWagesParentCode = "23264";

        /// <summary>
        /// الرابط الخلفي للسند: قيمة <c>SourceDocType</c> للقيود المرحّلة من هذه الشاشة.
        /// </summary>
        public const string SourceDocTypePrefix = "ProjectOp:";

        /// <summary>هامش التقريب المسموح في المقارنات المالية.</summary>
        public const decimal Dust = 0.005m;

        /// <summary>
        /// Purpose key given to GetDefaultAccountId for the subcontractor advance account.
        /// LoadContext, BuildSubcontractPreview, LoadDraftForEdit and ApplyLedgerDelta all resolve
        /// it the same way, so they agree on which account's balance is read, credited and backed
        /// out.
        /// </summary>
        private const string SubcontractorAdvancePurpose = "SubcontractorAdvanceAsset";
        /// <summary>
        /// Column of projectprofile read by ResolveProjectAccountId; a non-zero value there
        /// replaces the shared advances-received account for that one project in billing, advance
        /// receipts, edits and ledger deltas.
        /// </summary>
        private const string AdvancesAccountColumn = "AdvancesAccountID";
        /// <summary>
        /// Text that marks a reversal entry in Notes. TryLoadHead sets IsReversal when Notes
        /// contain it, and both ReversedBy subqueries look for it followed by a space and the
        /// original entry's code.
        /// </summary>
        private const string ReversalNoteMarker = "عكس قيد";

        /// <summary>
        /// Reversal test used by AttachJournalContext: a head counts as a reversal when its Notes
        /// contain this exact phrase. TryLoadHead tests for ReversalNoteMarker instead.
        /// </summary>
        private static readonly Regex ReversalMarkerRegex =
            new Regex(" — ملاحظات: القيد عكس ", RegexOptions.Compiled);

        /// <summary>
        /// Every query, lookup and transaction in this service goes through this connection
        /// wrapper; the default constructor creates a new one.
        /// </summary>
        private readonly DatabaseAccess _db;

        /// <summary>سند قائم يُستبعد من الأرصدة أثناء معاينة تعديله.</summary>
        private RegHeadRecord _editExclusion;

        /// <summary>
        /// Filled by GetAccount and kept for the instance's lifetime, so repeated lines on the same
        /// account read it once. Account IDs that are not found are not stored and are queried
        /// again on the next call.
        /// </summary>
        private readonly Dictionary<int, AccountRecord> _accountCache = new Dictionary<int, AccountRecord>();

        /// <summary>ينشئ الخدمة مع اتصال قاعدة البيانات الرئيسي.</summary>
        public ProjectOperationsService()
            : this(new DatabaseAccess())
        {
        }

        /// <summary>ينشئ الخدمة مع اتصال قاعدة بيانات محدد.</summary>
        /// <param name="db">اتصال قاعدة البيانات.</param>
        public ProjectOperationsService(DatabaseAccess db)
        {
            // A null connection fails at construction rather than on the first query.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        #region عرض ونوع العملية

        /// <summary>العنوان العربي لنوع العملية.</summary>
        public static string KindTitle(OperationKind kind)
        {
            // The title also becomes preview.RegType, which BuildReg writes into every detail row
            // and which Post and Reverse put into log and audit text. Values outside the enum get
            // the generic title.
            switch (kind)
            {
                case OperationKind.ProgressBilling: return "فاتورة تقدم العمل";
                case OperationKind.Wages: return "أجور ومياومات";
                case OperationKind.Expense: return "مصروف مباشر";
                case OperationKind.SubcontractorBill: return "فاتورة مقاول باطن";
                case OperationKind.AdvanceReceipt: return "قبض دفعة مقدمة";
                case OperationKind.Collection: return "تحصيل";
                case OperationKind.MaterialReturn: return "مرتجع مادة";
                default: return "عملية مشروع";
            }
        }

        /// <summary>مفتاح صلاحية نوع العملية.</summary>
        public static string PermissionKey(OperationKind kind)
        {
            // Reverse accepts either the Delete or the Void right on this key, and RepostAsEdit
            // needs the Edit right. Values outside the enum share one generic key.
            switch (kind)
            {
                case OperationKind.ProgressBilling: return "ProjectProgressBilling";
                case OperationKind.Wages: return "ProjectWages";
                case OperationKind.Expense: return "ProjectExpense";
                case OperationKind.SubcontractorBill: return "ProjectSubcontractorBill";
                case OperationKind.AdvanceReceipt: return "ProjectAdvanceReceipt";
                case OperationKind.Collection: return "ProjectCollection";
                case OperationKind.MaterialReturn: return "ProjectMaterialReturn";
                default: return "ProjectOperations";
            }
        }

        /// <summary>هل العملية ذات طابع «تكلفة/التزام» (لا قبض).</summary>
        public static bool IsCostOperation(OperationKind kind)
        {
            // True for exactly three kinds: wages, direct expense and subcontractor bill. Billing,
            // both receipt kinds and material return are false.
            return kind == OperationKind.Wages || kind == OperationKind.Expense
                || kind == OperationKind.SubcontractorBill;
        }

        #endregion

        #region السياق وقوائم الاختيار

        /// <summary>
        /// يحمّل سياق المشروع: الحالة، الجهات، بيانات العقد، والأرصدة المحورية.
        /// </summary>
        /// <param name="centerId">معرّف مركز التكلفة.</param>
        /// <param name="asOf">تاريخ الأرصدة (عادة تاريخ العملية).</param>
        /// <returns>السياق، أو <c>null</c> إن لم يكن المركز مشروعًا.</returns>
        public Context LoadContext(int centerId, DateTime asOf)
        {
            // A non-positive ID returns null without a query. Preview turns null into its "not a
            // project" block reason.
            if (centerId <= 0)
                return null;

            ProjectProfileService profileService = new ProjectProfileService(_db);
            // Cost centers that are not projects also return null, so ordinary centers never get a
            // project context.
            if (!profileService.IsProjectCenter(centerId))
                return null;

            ProjectProfileService.ProjectProfileData profile = profileService.LoadProjectProfile(centerId);
            // Balances are read as of the later of asOf and today. An operation dated earlier than
            // today still sees every entry through today, and a future-dated one sees entries up
            // to its own date.
            DateTime ledgerDate = asOf.Date > DateTime.Today ? asOf.Date : DateTime.Today;
            // The figures call can return rows for several centers, so the row for this center is
            // picked out. When there is none, every ledger balance in the context stays zero.
            ProjectLedgerFigures figures = ProjectLedgerFigures.Load(_db, ledgerDate, centerId)
                .FirstOrDefault(f => f.CenterId == centerId);

            // Profile values come first. Null customer and contract IDs become 0 and a null
            // contract number becomes empty, so later code tests for "<= 0" rather than null.
            Context context = new Context
            {
                CenterID = centerId,
                Status = ProjectProfileService.NormalizeProjectStatus(profile.ProjectStatus),
                CustomerAccountID = profile.CustomerAccountID ?? 0,
                ContractNo = profile.ContractNo ?? string.Empty,
                ContractValue = profile.ContractValue,
                ContractID = profile.ContractID ?? 0,
                RevenueMethod = ProjectProfileService.NormalizeRevenueMethod(profile.RevenueMethod),
                CompletionPercent = profile.CompletionPercent
            };
            context.StatusArabic = ProjectProfileService.ProjectStatusToArabic(context.Status);
            // These profile percentages are defaults; a contract header found below replaces both,
            // even with zero.
            context.ContractRetentionPercent = profile.RetentionPercent ?? 0m;
            context.ContractAdvanceRecoveryPercent = profile.AdvanceRecoveryPercent ?? 0m;

            if (figures != null)
            {
                // Billed-to-date, advances, retention, customer balance and cost all come from the
                // ledger figures.
                context.CenterCode = figures.CenterCode;
                context.CenterName = figures.CenterName;
                context.CustomerName = figures.CustomerName;
                context.BilledToDate = figures.BilledToDate;
                context.AdvancesBalance = figures.AdvancesBalance;
                context.RetentionReceivableBalance = figures.RetentionReceivableBalance;
                context.CustomerBalance = figures.CustomerBalance;
                context.CostIncurred = figures.CostIncurred;
                // A positive contract value from the profile wins; the ledger figure fills in only
                // when the profile has none.
                if (context.ContractValue <= 0)
                    context.ContractValue = figures.ContractValue;
            }
            else
            {
                // Without ledger figures, only the center's code and name are read directly so
                // that Caption and line notes still show the project.
                DataTable dt = _db.GetData(
                    "SELECT `CenterCode`, `CenterName` FROM `CostCenter` WHERE `CenterID` = @id;",
                    new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = centerId } });
                if (dt.Rows.Count > 0)
                {
                    context.CenterCode = Convert.ToString(dt.Rows[0]["CenterCode"]);
                    context.CenterName = Convert.ToString(dt.Rows[0]["CenterName"]);
                }
            }

            // The customer name falls back to the account name when the figures did not supply
            // one.
            if (context.CustomerAccountID > 0 && string.IsNullOrWhiteSpace(context.CustomerName))
                context.CustomerName = GetAccount(context.CustomerAccountID)?.Name ?? string.Empty;

            // The subcontractor advance balance is read straight from the ledger for this center.
            // It stays zero when no advance account is configured, which makes any advance
            // recovery on a subcontractor bill fail the balance check in BuildSubcontractPreview.
            int subAdvanceAccountId = GetDefaultAccountId(SubcontractorAdvancePurpose);
            if (subAdvanceAccountId > 0)
                context.SubcontractAdvanceBalance = ReadDebitMinusCredit(centerId, subAdvanceAccountId);

            // The contract layer is used only when the project is linked to a contract and the
            // contract table exists.
            if (context.ContractID > 0 && DaqiqSchemaProbeCache.TableExists(_db, "contract"))
            {
                ContractHeader contract = new ContractRepository(_db).GetHeader(context.ContractID, false);
                if (contract != null)
                {
                    // Header percentages replace the profile's unconditionally; a null header
                    // value becomes 0. The header's current value is used only if no positive
                    // contract value has been found yet.
                    context.ContractRetentionPercent = contract.RetentionPercent ?? 0m;
                    context.ContractAdvanceRecoveryPercent = contract.AdvanceRecoveryPercent ?? 0m;
                    if (context.ContractValue <= 0)
                        context.ContractValue = contract.CurrentValue;
                }
                // Advance items are left out of the billing queue; only the remaining schedule
                // items are offered for progress billing.
                List<ContractBillingQueueItem> queue = new ContractScheduleService(_db).GetBillingQueue(context.ContractID);
                foreach (ContractBillingQueueItem item in queue)
                    if (!item.IsAdvance)
                        context.BillingQueue.Add(item);
            }

            return context;
        }

        /// <summary>المشاريع المفتوحة للاختيار.</summary>
        public DataTable LoadOpenProjectsLookup()
        {
            // 0 means no extra project is forced into the list.
            return LoadOpenProjectsLookup(0);
        }

        /// <summary>المشاريع المفتوحة مع تضمين مشروع محدد حتى لو غير مفتوح.</summary>
        public DataTable LoadOpenProjectsLookup(int alsoCenterId)
        {
            // Lists visible centers whose project status is open, empty or missing, plus the one
            // center asked for even if it is closed or suspended. Centers with no project profile
            // pass through the IS NULL test. When no center is asked for, -1 is bound so the extra
            // clause adds no row for a positive CenterID.
            return _db.GetData(
                "SELECT c.`CenterID`, c.`CenterCode`, c.`CenterName`, "
                + "IFNULL(pp.`ProjectCode`, '') AS `ProjectCode` "
                + "FROM `CostCenter` c LEFT JOIN `projectprofile` pp ON pp.`CenterID` = c.`CenterID` "
                + "WHERE c.`Visible` = 1 AND ("
                + "pp.`StatusCode` IS NULL OR pp.`StatusCode` = '' OR pp.`StatusCode` = 'open' "
                + "OR c.`CenterID` = @alsoCenter) "
                + "ORDER BY c.`CenterCode`;",
                new[] { new MySqlParameter("@alsoCenter", MySqlDbType.Int32) { Value = alsoCenterId > 0 ? alsoCenterId : -1 } });
        }

        /// <summary>حسابات الصندوق والبنك.</summary>
        public DataTable LoadCashBankAccounts()
        {
            // Uses the shared account helper's cash-box lookup and returns an empty table rather
            // than null when it yields nothing.
            Account accounts = new Account { DatabaseAccess = _db };
            accounts.Data_Get_LkpAcc_CashBox(true);
            return accounts.Dt_Get_LkpCashBox ?? new DataTable();
        }

        /// <summary>حسابات المصروفات التحليلية — اختيار حساب المصروف.</summary>
        /// <param name="codePrefix">بادئة اختيارية لرمز الحساب أو اسمه.</param>
        public DataTable LoadExpenseAccounts(string codePrefix)
        {
            // Fixed part of the filter: analytic, non-main accounts of the expense type only.
            string sql = "IsAggregate = 0 AND IsMain = 0 AND AccountType = 'مصروفات'";
            List<MySqlParameter> parameters = new List<MySqlParameter>();
            // The prefix is trimmed and matched against the start of the code or the name. For
            // example, "52" becomes the pattern "52%" and also matches a name that begins with
            // "52".
            if (!string.IsNullOrWhiteSpace(codePrefix))
            {
                sql += " AND (AccountCode LIKE @prefix OR AccountName LIKE @prefix)";
                parameters.Add(new MySqlParameter("@prefix", MySqlDbType.VarChar) { Value = codePrefix.Trim() + "%" });
            }

            return QueryAccounts(sql, parameters.ToArray());
        }

        /// <summary>الحسابات التحليلية تحت رمز أب مع تضمينه.</summary>
        /// <param name="parentCode">رمز الأب (مثل<c>23264</c>).</param>
        public DataTable LoadAnalyticAccountsUnder(string parentCode)
        {
            // Rows must still be non-aggregate and non-main, so the parent account itself is
            // listed only if it passes those two flags.
            string safe = (parentCode ?? string.Empty).Trim();
            return QueryAccounts(
                "IsAggregate = 0 AND IsMain = 0 AND (AccountCode LIKE @prefix OR AccountCode = @exact)",
                new[]
                {
                    new MySqlParameter("@prefix", MySqlDbType.VarChar) { Value = safe + "%" },
                    new MySqlParameter("@exact", MySqlDbType.VarChar) { Value = safe }
                });
        }

        /// <summary>رمز الأب لحسابات الموردين (من قاعدة الترحيل أو <c>23263</c>).</summary>
        public string SupplierParentCode()
        {
            // The payable posting rule's account code serves as the prefix for supplier accounts;
            // the fixed code is used when the rule is missing or its account has no code.
            int settingsAccountId = GetDefaultAccountId("PayableAccount");
            AccountRecord settingsAccount = settingsAccountId > 0 ? GetAccount(settingsAccountId) : null;
            if (settingsAccount == null || string.IsNullOrWhiteSpace(settingsAccount.Code))
                return "23263";
            return settingsAccount.Code;
        }

        /// <summary>حسابات الموردين التحليلية تحت رمز الأب أعلاه.</summary>
        public DataTable LoadSupplierAccounts()
        {
            return LoadAnalyticAccountsUnder(SupplierParentCode());
        }

        /// <summary>حسابات «مستحقات رواتب وأجور» أسفل البند 23264 مع تضمينه.</summary>
        public DataTable LoadAccruedWagesAccounts()
        {
            return LoadAnalyticAccountsUnder(AccruedWagesParentCode);
        }

        /// <summary>
        /// ينشئ حسابًا تحليليًا جديدًا تحت 23264 (مستحقات رواتب ومرتبات) ويعيد رقمه.
        /// </summary>
        /// <param name="name">اسم الحساب الجديد.</param>
        public int CreateAccruedWagesAccount(string name)
        {
            // A blank name is rejected as a user-facing error before anything is written.
            if (string.IsNullOrWhiteSpace(name))
                throw DaqiqErrorHandling.MarkUserFacing(new ArgumentException("اسم الحساب مطلوب."));

            // The parent is found by exact code; if it is missing the new account cannot be placed
            // and a user-facing error is raised.
            object parentId = _db.ExecuteScalar(
                "SELECT AccountID FROM Account WHERE AccountCode = @exact LIMIT 1;",
                new[] { new MySqlParameter("@exact", MySqlDbType.VarChar) { Value = AccruedWagesParentCode } });
            if (parentId == null || parentId == DBNull.Value)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("البند 23264 غير موجود في شجرة الحسابات."));

            // The new account is created under the parent's ID, with its name trimmed and its type
            // given explicitly.
            int accountId = new Account { DatabaseAccess = _db }.AddQuickAccountToDb(
                new Account.QuickAcc
                {
                    AccountName = name.Trim(),
                    QuickRuleKey = "Operational",
                    AccountTypeOverride = "مستحقات",
                    Notes = "مُنشأ من شاشة الأجور والمياومات"
                },
                Convert.ToInt32(parentId, CultureInfo.InvariantCulture));

            // A non-positive ID from the helper raises a plain error that is not marked
            // user-facing.
            if (accountId <= 0)
                throw new InvalidOperationException("تعذّر إنشاء الحساب التحليلي.");
            return accountId;
        }

        /// <summary>الحساب الافتراضي للأجور.</summary>
        public int DefaultWagesAccountId()
        {
            // Looks up an account by exact code and expense type. It returns 0 when there is none,
            // and BuildWagesPreview then blocks with a request to choose the account.
            return FindAccountIdByCode("5283", "مصروفات");
        }

        /// <summary>الحساب الافتراضي للمصروف المباشر (من قاعدة الترحيل).</summary>
        public int DefaultExpenseAccountId()
        {
            // Comes from the posting rules, so it is 0 until that rule is configured.
            return GetDefaultAccountId("ProjectExpenseAccount");
        }

        /// <summary>الحساب الافتراضي لتكلفة المقاول الباطن.</summary>
        public int DefaultSubcontractCostAccountId()
        {
            // Same exact code-and-type lookup as the wages default; 0 when absent.
            return FindAccountIdByCode("5456", "مصروفات");
        }

        /// <summary>
        /// نسبة الاحتجاز الافتراضية لفاتورة مقاول باطن من سطور العقد المفتوح، موزونة بالمبالغ.
        /// يعيد <c>null</c> عند غياب عقد مفتوح أو سطر لهذا الباطن في هذا المشروع.
        /// </summary>
        /// <param name="centerId">مركز التكلفة.</param>
        /// <param name="subcontractorAccountId">حساب الباطن.</param>
        /// <returns>النسبة أو <c>null</c>.</returns>
        public decimal? DefaultSubcontractRetentionPercent(int centerId, int subcontractorAccountId)
        {
            // Without a project or a contract table there is no default, and the caller keeps its
            // own value.
            if (centerId <= 0 || !DaqiqSchemaProbeCache.TableExists(_db, "contract"))
                return null;
            // Weighted by each line's current quantity (or its quantity when that is null) times
            // unit price, over open subcontract lines of this supplier in this project. The CASE
            // keeps a zero line total from dividing by zero. ROUND(…) / 10000 keeps at most
            // four decimal places. No matching lines make SUM null, and the result is null.
            object scalar = _db.ExecuteScalar(
                "SELECT CASE WHEN SUM(COALESCE(l.CurrentQty, l.Qty) * l.UnitPrice) > 0 "
                + "THEN ROUND(SUM(COALESCE(l.CurrentQty, l.Qty) * l.UnitPrice * l.RetentionPercent) * 1000000 "
                + "/ SUM(COALESCE(l.CurrentQty, l.Qty) * l.UnitPrice)) / 10000 ELSE NULL END "
                + "FROM `contractline` l JOIN `contract` h ON h.`ContractID` = l.`ContractID` "
                + "WHERE h.`CenterID` = @c AND l.`SupplierID` = @sup AND l.`IsSubcontract` = 1 AND h.`IsOpen` = 1;",
                new[]
                {
                    new MySqlParameter("@c", MySqlDbType.Int32) { Value = centerId },
                    new MySqlParameter("@sup", MySqlDbType.Int32) { Value = subcontractorAccountId }
                });
            // The value has the scale the query produces; it is returned unchanged, and null stays
            // null.
            if (scalar != null && scalar != DBNull.Value)
                return Convert.ToDecimal(scalar, CultureInfo.InvariantCulture);
            return null;
        }

        #endregion

        #region المعاينة

        /// <summary>
        /// يبني معاينة (Preview) قراءة فقط: بنود القيد، الإجمالي، التحذيرات، وسبب المنع إن وُجد.
        /// </summary>
        /// <param name="draft">مسودة العملية.</param>
        public OperationPreview Preview(Draft draft)
        {
            // A null draft is a programming error, not a block reason.
            if (draft == null)
                throw new ArgumentNullException(nameof(draft));

            // RegType is set before any check, so even a blocked preview carries the operation
            // title.
            OperationPreview preview = new OperationPreview { RegType = KindTitle(draft.Kind) };

            // Every early exit below leaves CanPost false and Lines empty, with BlockReason
            // holding the message for the user.
            if (draft.CenterID <= 0)
            {
                preview.BlockReason = "اختر المشروع لعرض المعاينة.";
                return preview;
            }

            // The context is loaded fresh on each call, so balances reflect the ledger at the
            // moment of previewing.
            Context context = LoadContext(draft.CenterID, draft.Date);
            if (context == null)
            {
                preview.BlockReason = "مركز التكلفة المحدد ليس مشروعًا.";
                return preview;
            }

            // During PreviewForEdit the original entry's effect is taken out of the balances, but
            // only when it belongs to the same project. A replacement entry is then checked as if
            // the original had never been posted.
            if (_editExclusion != null && _editExclusion.CenterID == context.CenterID)
                ApplyLedgerDelta(context, _editExclusion);

            // A closed project blocks every kind of operation. Suspension is checked later, in
            // GetCostCenterPreviewBlock.
            if (context.IsClosed)
            {
                preview.BlockReason = "المشروع «" + context.Caption + "» مغلق — لا يمكن الترحيل عليه.";
                return preview;
            }

            int fiscalYearId;
            // A non-null message means the date falls outside an open fiscal year, or no year
            // could be found.
            string periodMessage = CheckPeriod(draft.Date, out fiscalYearId);
            if (periodMessage != null)
            {
                preview.BlockReason = periodMessage;
                return preview;
            }

            // The shared project ledger accounts are resolved once and passed to every builder
            // that needs them.
            ProjectLedgerAccounts accounts = ProjectLedgerAccounts.Resolve(_db);
            string blockReason = null;
            // Each Draft subclass fixes its own Kind, so each cast matches its case.
            // MaterialReturn has no builder here and falls to the unknown-kind block.
            switch (draft.Kind)
            {
                case OperationKind.ProgressBilling:
                    blockReason = BuildProgressBillingPreview((ProgressBillingDraft)draft, context, accounts, preview);
                    break;
                case OperationKind.Wages:
                    blockReason = BuildWagesPreview((WagesDraft)draft, context, preview);
                    break;
                case OperationKind.Expense:
                    blockReason = BuildExpensePreview((ExpenseDraft)draft, context, preview);
                    break;
                case OperationKind.SubcontractorBill:
                    blockReason = BuildSubcontractPreview((SubcontractorBillDraft)draft, context, accounts, preview);
                    break;
                case OperationKind.AdvanceReceipt:
                    blockReason = BuildAdvancePreview((AdvanceReceiptDraft)draft, context, accounts, preview);
                    break;
                case OperationKind.Collection:
                    blockReason = BuildCollectionPreview((CollectionDraft)draft, context, accounts, preview);
                    break;
                default:
                    blockReason = "نوع عملية غير معروف.";
                    break;
            }

            // Builders add lines as they go, so lines are cleared whenever one returns a block. A
            // half-built entry is never shown or posted.
            if (blockReason != null)
            {
                preview.BlockReason = blockReason;
                preview.Lines.Clear();
                return preview;
            }

            // توازن القيد.
            if (preview.Lines.Count < 2 || Math.Abs(preview.Lines.Sum(l => l.Debit) - preview.Lines.Sum(l => l.Credit)) >= Dust)
            {
                // Reached when there are fewer than two lines or debits and credits differ by Dust
                // or more. For example, debits of 8700, 1000 and 300 against a credit of 10000
                // pass; a gap of 0.004 passes; a gap of 0.005 blocks.
                preview.BlockReason = "القيد غير متوازن — راجع الحسابات.";
                preview.Lines.Clear();
                return preview;
            }

            // The cost-center check runs last and only on a balanced entry. Unlike the blocks
            // above, it leaves Lines in place while still refusing posting.
            string costCenterBlock = GetCostCenterPreviewBlock(draft.CenterID, preview);
            if (costCenterBlock != null)
            {
                preview.BlockReason = costCenterBlock;
                return preview;
            }

            // CanPost becomes true only after every check above has passed; Post relies on this
            // flag alone.
            preview.CanPost = true;
            return preview;
        }

        /// <summary>
        /// يتحقق من مركز التكلفة قبل الترحيل ويعيد رسالة المنع للمستخدم إن وُجدت.
        /// </summary>
        /// <param name="centerId">مركز التكلفة.</param>
        /// <param name="preview">المعاينة.</param>
        private string GetCostCenterPreviewBlock(int centerId, OperationPreview preview)
        {
            // The validation service reports problems by throwing. Only its user-facing
            // InvalidOperationExceptions become block text; any other exception propagates out of
            // Preview.
            ProjectCostCenterValidationService validation = new ProjectCostCenterValidationService(_db);
            try
            {
                validation.EnsureCanPostToCostCenter(centerId);
                // The lines are passed as account, debit, credit and center tuples, together with
                // the entry type, so the service can decide which lines count as new cost on a
                // suspended project.
                validation.EnsureNoNewCostOnSuspendedProjects(
                    centerId,
                    preview.Lines.Select(l => (l.AccountID, l.Debit, l.Credit, (int?)l.CostCenterID)),
                    preview.RegHeadType);
                return null;
            }
            catch (InvalidOperationException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                return ex.Message;
            }
        }

        private string CheckPeriod(DateTime date, out int fiscalYearId)
        {
            // The active fiscal year setting wins. The year is looked up by date only when no
            // active year is set, so a date in any other year is caught by the range check below
            // rather than matched to its own year.
            fiscalYearId = global::App.AppSettings2.Default.ActiveFiscalYearID;
            if (fiscalYearId <= 0)
                fiscalYearId = new FiscalYear().GetFiscalYearIdByDate(date.Date);
            if (fiscalYearId <= 0)
                return "لا توجد سنة مالية تغطي تاريخ " + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".";

            // The chosen year must exist in FiscalYear; a dangling setting blocks with its own
            // message.
            DataTable fy = _db.GetData(
                "SELECT StartDate, EndDate, IsClosed FROM FiscalYear WHERE FiscalYearID = @fyid;",
                new[] { new MySqlParameter("@fyid", MySqlDbType.Int32) { Value = fiscalYearId } });
            if (fy.Rows.Count == 0)
                return "السنة المالية الحالية غير موجودة.";

            DateTime start = Convert.ToDateTime(fy.Rows[0]["StartDate"]).Date;
            DateTime end = Convert.ToDateTime(fy.Rows[0]["EndDate"]).Date;
            // The range is inclusive at both ends: the first and last day of the year are
            // accepted.
            if (date.Date < start || date.Date > end)
                return "تاريخ العملية " + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    + " خارج السنة المالية الحالية (" + start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    + " إلى " + end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")";

            // A closed year blocks even when the date falls inside it.
            if (Convert.ToInt32(fy.Rows[0]["IsClosed"]) != 0)
                return "السنة المالية الحالية مقفولة.";

            return null;
        }

        private string BuildProgressBillingPreview(ProgressBillingDraft d, Context context,
            ProjectLedgerAccounts accounts, OperationPreview preview)
        {
            // Progress billing always uses entry type 3. Wages and expense switch to
            // PaymentVoucherKind when paid in cash.
            preview.RegHeadType = 3;

            // A zero or negative gross is refused before any account is checked.
            if (d.GrossAmount <= 0m)
                return "مبلغ الفاتورة يجب أن يكون موجبًا.";

            // Both percentages must lie between 0 and 100; if both are out of range, the retention
            // message is reported.
            string percentError = ValidatePercent(d.RetentionPercent, "نسبة الاحتجاز")
                ?? ValidatePercent(d.AdvanceRecoveryPercent, "نسبة الاسترداد");
            if (percentError != null)
                return percentError;

            // A customer is required for every bill, even one whose net would come to zero.
            if (context.CustomerAccountID <= 0)
                return "لم يُسجَّل عميل لهذا المشروع — سجِّل العميل قبل ترحيل الفاتورة.";
            if (accounts.Billing <= 0)
                return ProjectSetupMessages.PostingRuleMissing("الإنشاء المفوتر", "CustomerAccount", "تهيئة سحابية");

            // Worked example: gross 10000 with retention 10% gives retention 1000. Advance
            // recovery of 5% gives a desired recovery of 500, but with an advances balance of only
            // 300 the recovery is capped at 300.
            decimal gross = RoundMoney(d.GrossAmount);
            decimal retention = ProjectMoneyRounding.Percent(gross, d.RetentionPercent);
            decimal desiredRecovery = ProjectMoneyRounding.Percent(gross, d.AdvanceRecoveryPercent);
            // Recovery can never exceed the advances still held; a negative balance counts as
            // zero, so nothing is recovered.
            decimal recovery = Math.Min(desiredRecovery, Math.Max(0m, RoundMoney(context.AdvancesBalance)));

            // When the cap applies, the user is warned rather than blocked, and only the available
            // amount is posted.
            if (desiredRecovery > recovery + Dust)
                preview.Warnings.Add("رصيد الدفعات المقدمة " + Money(recovery) + " أقل من المطلوب استرداده "
                    + Money(desiredRecovery) + " — سيُسترد المتاح فقط.");
            // The retention account is needed only when there is retention to post; likewise the
            // advances account below is needed only when there is recovery.
            if (retention > 0m && accounts.RetentionReceivable <= 0)
                return ProjectSetupMessages.PostingRuleMissing("ذمة الاحتجاز", "RetentionReceivable", "عمليات المشاريع");
            // A per-project advances account in projectprofile takes precedence over the shared
            // one.
            int advancesAccountId = ResolveProjectAccountId(context.CenterID, AdvancesAccountColumn, accounts.AdvancesReceived);
            if (recovery > 0m && advancesAccountId <= 0)
                return ProjectSetupMessages.PostingRuleMissing("استرداد الدفعات المقدمة", "CustomerAdvance", "عمليات المشاريع");

            // For the entry to pass Preview's balance check, net plus retention plus recovery must
            // equal gross within Dust. In the example, net must come to 8700.
            decimal net = ProjectMoneyRounding.Balance(gross, new[] { retention, recovery });
            // A negative net blocks. A zero net is allowed, and then no customer line is written.
            if (net < 0m)
                return "نسب الاحتجاز والاسترداد تتجاوز مبلغ الفاتورة — المستحق صفر أو أقل.";

            // The customer account is validated only when it will get a line. The billing account
            // is always validated, and the retention and advances accounts only when used. The
            // first failure is returned.
            string accountError = net > 0m ? ValidateAccount(GetAccount(context.CustomerAccountID), "عميل المشروع") : null;
            if (accountError == null) accountError = ValidateAccount(GetAccount(accounts.Billing), "حساب الإنشاء المفوتر");
            if (accountError == null && retention > 0m) accountError = ValidateAccount(GetAccount(accounts.RetentionReceivable), "ذمة الاحتجاز");
            if (accountError == null && recovery > 0m) accountError = ValidateAccount(GetAccount(advancesAccountId), "حساب الدفعات المقدمة");
            if (accountError != null) return accountError;

            string note = "فاتورة تقدم عمل — المشروع " + context.CenterName;
            // Debits come first (customer, retention, advances) and the single billing credit
            // comes last. LoadDraftForEdit reads them back by summing per account, not by
            // position.
            if (net > 0m)
                AddLine(preview, context.CustomerAccountID, net, 0m, context.CenterID, "مستحق من العميل/الممول — " + note);
            if (retention > 0m)
                AddLine(preview, accounts.RetentionReceivable, retention, 0m, context.CenterID, "احتجاز مؤجل — " + note);
            if (recovery > 0m)
                AddLine(preview, advancesAccountId, recovery, 0m, context.CenterID, "استرداد دفعات مقدمة — " + note);
            AddLine(preview, accounts.Billing, 0m, gross, context.CenterID, "إجمالي فاتورة التقدم — " + note);

            // The overrun warning needs a known contract value. It compares billed-to-date plus
            // this gross with that value.
            if (context.ContractValue > 0m && context.BilledToDate + gross > context.ContractValue + Dust)
                preview.Warnings.Add("الإنشاء المفوتر التراكمي بعد هذه الفاتورة "
                    + Money(context.BilledToDate + gross) + " يتجاوز قيمة العقد " + Money(context.ContractValue) + ".");
            // Billing without a contract still posts; it only warns that the contract layer and
            // its automatic retention are skipped.
            if (context.ContractID <= 0)
                preview.Warnings.Add("المشروع غير مرتبط بعقد — ستُرحَّل الفاتورة بلا طبقة عقود والدفعات المقدمة بلا احتجاز تلقائي.");

            // The summary spells out how gross splits into net, retention and recovery; BuildReg
            // copies it into the entry notes.
            StringBuilder sb = new StringBuilder();
            sb.Append("ترحيل فاتورة تقدم إنجاز بقيمة ").Append(Money(gross)).Append(" = ").Append(Money(net));
            if (retention > 0m) sb.Append(" مستحق من العميل + ").Append(Money(retention)).Append(" احتجاز مدين");
            if (recovery > 0m) sb.Append(" + ").Append(Money(recovery)).Append(" استرداد دفعات مقدمة");
            sb.Append(" مقابل الإنشاء المفوتر.");
            preview.PlainExplanation = sb.ToString();
            return null;
        }

        private string BuildWagesPreview(WagesDraft d, Context context, OperationPreview preview)
        {
            // Cash payment uses PaymentVoucherKind, and LoadDraftForEdit uses that type to restore
            // PaidInCash. Accrued wages use entry type 3.
            preview.RegHeadType = d.PaidInCash ? PaymentVoucherKind : 3;

            // Null rows and rows whose effective amount is zero or negative are dropped silently;
            // at least one must remain.
            List<WagesRow> rows = d.Rows.Where(r => r != null && r.EffectiveAmount > 0m).ToList();
            if (rows.Count == 0)
                return "أضف سطرًا واحدًا على الأقل ببيان ومبلغ.";

            // A chosen wages account wins over the default looked up by code.
            int wagesAccountId = d.WagesAccountID > 0 ? d.WagesAccountID : DefaultWagesAccountId();
            if (wagesAccountId <= 0)
                return "حدِّد حساب الأجور في بيانات الشاشة.";

            // The wages account must exist, be analytic and be of the expense type. A code outside
            // the expected branch only adds a warning.
            AccountRecord wagesAccount = GetAccount(wagesAccountId);
            string accountError = ValidateAccount(wagesAccount, "حساب الأجور")
                ?? ValidateAccountType(wagesAccount, "مصروفات", "حساب الأجور", "مصروف مباشر");
            if (accountError != null)
                return accountError;
            if (!wagesAccount.Code.StartsWith("52", StringComparison.Ordinal))
                preview.Warnings.Add("حساب الأجور «" + wagesAccount.Code + "» ليس تحت بند الرواتب والأجور؛ تحقق قبل الترحيل.");

            // rowCredit runs parallel to rows and holds the account each row's amount is credited
            // to.
            int[] rowCredit = new int[rows.Count];
            int stdCreditId = 0;
            string creditCaption;

            // Paid in cash: every row is credited to the one cash or bank account.
            if (d.PaidInCash)
            {
                if (d.CashAccountID <= 0)
                    return "حدِّد حساب الصندوق أو البنك للصرف.";
                AccountRecord cash = GetAccount(d.CashAccountID);
                string cashError = ValidateAccount(cash, "حساب الصندوق/البنك");
                if (cashError != null)
                    return cashError;
                stdCreditId = d.CashAccountID;
                for (int i = 0; i < rows.Count; i++)
                    rowCredit[i] = stdCreditId;
                creditCaption = "صرف نقدا من " + cash.Name;
            }
            else
            {
                // لكل سطر حساب مستحقاته التحليلي تحت 23264 إن حُدِّد، وإلا الحساب الاحتياطي المختار في الشاشة.
                bool anyUnmapped = false;
                // Accrued: each row's own account is used when it is analytic and under
                // AccruedWagesParentCode; otherwise the row is marked 0 and a warning is added.
                for (int i = 0; i < rows.Count; i++)
                {
                    rowCredit[i] = ResolveWagesCreditAccount(rows[i], preview);
                    if (rowCredit[i] <= 0)
                        anyUnmapped = true;
                }

                // The fallback accrual account is required only when at least one row is unmapped.
                // If no accrual accounts exist under the parent at all, the user is told to create
                // one first.
                if (anyUnmapped)
                {
                    if (LoadAccruedWagesAccounts().Rows.Count == 0)
                        return "أضف حسابًا تحليليًا تحت 23264 (مستحقات رواتب وأجور) لكل مقاول أو عامل ثم حدِّده في سطر الأجر، أو حدِّد «حساب مستحقات الرواتب» احتياطيًا في بيانات الشاشة.";
                    if (d.AccrualAccountID <= 0)
                        return "حدِّد «حساب مستحقات الرواتب» احتياطيًا في بيانات الشاشة (تحت البند 23264).";
                    AccountRecord accrued = GetAccount(d.AccrualAccountID);
                    string accruedError = ValidateAccount(accrued, "حساب المستحقات");
                    if (accruedError != null)
                        return accruedError;
                    // The fallback must also have a code that starts with the parent code, so
                    // every accrued wage lands under that branch.
                    if (!accrued.Code.StartsWith(AccruedWagesParentCode, StringComparison.Ordinal))
                        return "«حساب مستحقات الرواتب» ليس تحت البند 23264 (مستحقات رواتب ومرتبات) — اختر حسابًا تحليليًا أسفله.";
                    stdCreditId = d.AccrualAccountID;
                    for (int i = 0; i < rows.Count; i++)
                        if (rowCredit[i] <= 0)
                            rowCredit[i] = stdCreditId;
                }

                // The caption names the account when all rows share one; otherwise it gives the
                // number of distinct accounts.
                int distinctCredits = rowCredit.Distinct().Count();
                creditCaption = distinctCredits == 1
                    ? "إلى " + GetAccount(rowCredit[0]).Name
                    : "إلى حساب مستحقات لكل مقاول/عامل (" + distinctCredits.ToString(CultureInfo.InvariantCulture) + " حسابات)";
            }

            // Each row gets its own debit line, while credits are summed per account in first-seen
            // order. For example, rows of 300 to X, 200 to Y and 100 to X give debits of 300, 200
            // and 100 and credits of X 400 and Y 200.
            decimal total = 0m;
            List<KeyValuePair<int, decimal>> creditTotals = new List<KeyValuePair<int, decimal>>();
            Dictionary<int, List<string>> creditDescriptions = new Dictionary<int, List<string>>();
            for (int i = 0; i < rows.Count; i++)
            {
                WagesRow row = rows[i];
                decimal amount = RoundMoney(row.EffectiveAmount);
                total += amount;

                string description = string.IsNullOrWhiteSpace(row.Description) ? "أجور" : row.Description.Trim();
                string lineNote = description;
                // The workers × days × rate breakdown is added to the note only when all three are
                // positive, which is the same condition under which EffectiveAmount uses them.
                // ExtractLabor strips it again on edit.
                if (row.Workers > 0m && row.Days > 0m && row.DailyRate > 0m)
                    lineNote = lineNote + " (" + Qty(row.Workers) + " × " + Qty(row.Days) + " × " + Money(row.DailyRate) + ")";

                AddLine(preview, wagesAccountId, amount, 0m, context.CenterID, lineNote + UiStrings.PayTypeSeparator() + context.CenterName);

                int creditId = rowCredit[i];
                // A list rather than a dictionary is used so the credit lines keep the order in
                // which accounts first appear.
                int existing = creditTotals.FindIndex(kv => kv.Key == creditId);
                if (existing < 0)
                {
                    creditTotals.Add(new KeyValuePair<int, decimal>(creditId, amount));
                    creditDescriptions[creditId] = new List<string> { description };
                }
                else
                {
                    creditTotals[existing] = new KeyValuePair<int, decimal>(creditId, creditTotals[existing].Value + amount);
                    // Each credit account keeps the distinct row descriptions that fed it, for its
                    // note.
                    if (!creditDescriptions[creditId].Contains(description))
                        creditDescriptions[creditId].Add(description);
                }
            }

            foreach (KeyValuePair<int, decimal> kv in creditTotals)
            {
                // With several credit accounts, each credit note lists its descriptions in
                // parentheses before the project suffix. ApplyWagesLineAccounts parses that list
                // to match rows back to accounts on edit.
                string creditNote = creditTotals.Count == 1
                    ? "أجور ومياومات — المشروع " + context.CenterName
                    : "أجور ومياومات (" + string.Join("، ", creditDescriptions[kv.Key]) + ") — المشروع " + context.CenterName;
                AddLine(preview, kv.Key, 0m, kv.Value, context.CenterID, creditNote);
            }

            preview.PlainExplanation = "ترحيل أجور ومياومات بإجمالي " + Money(total) + " للمشروع " + context.CenterName
                + "، " + creditCaption + ".";
            return null;
        }

        private string BuildExpensePreview(ExpenseDraft d, Context context, OperationPreview preview)
        {
            // As with wages, the entry type records whether the expense was paid in cash;
            // LoadDraftForEdit restores PaidInCash from it.
            preview.RegHeadType = d.PaidInCash ? PaymentVoucherKind : 3;

            // A zero or negative amount is refused before any account is checked.
            if (d.Amount <= 0m)
                return "مبلغ المصروف يجب أن يكون موجبًا.";

            // Without a chosen account, the posting-rule default is used. If that is also missing,
            // the message both asks for an account and names the missing rule.
            int expenseAccountId = d.ExpenseAccountID > 0 ? d.ExpenseAccountID : DefaultExpenseAccountId();
            if (expenseAccountId <= 0)
                return "حدِّد حساب المصروف. " + ProjectSetupMessages.PostingRuleMissing("المصروف المباشر", "ProjectExpenseAccount", "مصروفات ومشتريات المشاريع");

            // The expense account must exist, be analytic and be of the expense type.
            AccountRecord expenseAccount = GetAccount(expenseAccountId);
            string accountError = ValidateAccount(expenseAccount, "حساب المصروف")
                ?? ValidateAccountType(expenseAccount, "مصروفات", "حساب المصروف", "مصروف مباشر");
            if (accountError != null)
                return accountError;

            int creditAccountId;
            string creditCaption;
            // Cash payment credits the chosen cash or bank account; otherwise the supplier account
            // is credited.
            if (d.PaidInCash)
            {
                if (d.CashAccountID <= 0)
                    return "حدِّد حساب الصندوق أو البنك للدفع.";
                AccountRecord cash = GetAccount(d.CashAccountID);
                string cashError = ValidateAccount(cash, "حساب الصندوق/البنك");
                if (cashError != null)
                    return cashError;
                creditAccountId = d.CashAccountID;
                creditCaption = "دفع من " + cash.Name;
            }
            else
            {
                if (d.SupplierAccountID <= 0)
                    return "حدِّد مورد المشروع — أو أعد تهيئة قاعدة ترحيل الموردين إن لم يكن هناك حساب رئيسي للموردين.";
                AccountRecord supplier = GetAccount(d.SupplierAccountID);
                string supplierError = ValidateAccount(supplier, "حساب المورد");
                if (supplierError != null)
                    return supplierError;
                creditAccountId = d.SupplierAccountID;
                creditCaption = "على الحساب " + supplier.Name;
            }

            // Exactly two lines of the same rounded amount: the expense debit and the cash or
            // supplier credit. With no notes, the debit note falls back to the expense account's
            // name.
            decimal amount = RoundMoney(d.Amount);
            string description = string.IsNullOrWhiteSpace(d.Notes) ? expenseAccount.Name : d.Notes.Trim();
            AddLine(preview, expenseAccountId, amount, 0m, context.CenterID, description + UiStrings.PayTypeSeparator() + context.CenterName);
            AddLine(preview, creditAccountId, 0m, amount, context.CenterID, "مصروف مباشر للمشروع " + context.CenterName);

            preview.PlainExplanation = "ترحيل مصروف مباشر «" + expenseAccount.Name + "» بمبلغ " + Money(amount)
                + " للمشروع " + context.CenterName + "، " + creditCaption + ".";
            return null;
        }

        private string BuildSubcontractPreview(SubcontractorBillDraft d, Context context,
            ProjectLedgerAccounts accounts, OperationPreview preview)
        {
            // Subcontractor bills always use entry type 3, whatever the payment.
            preview.RegHeadType = 3;

            if (d.GrossAmount <= 0m)
                return "مبلغ فاتورة الباطن يجب أن يكون موجبًا.";

            // Only the retention is a percentage; advance recovery is an absolute amount and only
            // has to be non-negative.
            string percentError = ValidatePercent(d.RetentionPercent, "نسبة الاحتجاز");
            if (percentError != null)
                return percentError;
            if (d.AdvanceRecovery < 0m)
                return "مبلغ استرداد الدفعة المقدمة لا يكون سالبًا.";

            // The subcontractor account must be given explicitly; the message points to the
            // supplier branch from SupplierParentCode.
            if (d.SubcontractorAccountID <= 0)
                return "حدِّد حساب المقاول الباطن (حساب تحليلي تحت الموردين " + SupplierParentCode()
                    + "). أو صحِّح قاعدة الترحيل الافتراضية للموردين في الإعدادات.";
            AccountRecord subcontractor = GetAccount(d.SubcontractorAccountID);
            string errorMessage = ValidateAccount(subcontractor, "حساب المقاول الباطن");
            if (errorMessage != null)
                return errorMessage;

            // A chosen cost account wins over the default looked up by code.
            int costAccountId = d.CostAccountID > 0 ? d.CostAccountID : DefaultSubcontractCostAccountId();
            if (costAccountId <= 0)
                return "حدِّد حساب تكلفة المقاول الباطن.";

            AccountRecord costAccount = GetAccount(costAccountId);
            errorMessage = ValidateAccount(costAccount, "حساب تكلفة الباطنيين")
                ?? ValidateAccountType(costAccount, "مصروفات", "حساب تكلفة الباطنيين", "مصروف مباشر");
            if (errorMessage != null)
                return errorMessage;
            // A cost account outside the expected code branch only warns; type and analytic checks
            // above still block.
            if (!costAccount.Code.StartsWith("54", StringComparison.Ordinal))
                preview.Warnings.Add("حساب تكلفة الباطنيين «" + costAccount.Code + "» ليس ضمن بند تكلفة الإنجاز؛ تحقق قبل الترحيل.");

            // The withholding-tax percentage and the penalty amount are checked here, before any
            // amount is computed.
            string withholdingPercentError = ValidatePercent(d.WithholdingTaxPercent, "نسبة الخصم من المورد");
            if (withholdingPercentError != null)
                return withholdingPercentError;
            if (d.PenaltyAmount < 0m)
                return "مبلغ الجزاء لا يكون سالبًا.";

            decimal gross = RoundMoney(d.GrossAmount);
            // The amount credited to RetentionPayable is computed from RetentionPercent. The tax
            // amount below is computed separately from WithholdingTaxPercent.
            decimal withholdingAmount = ProjectMoneyRounding.Percent(gross, d.RetentionPercent);
            if (withholdingAmount > 0m && accounts.RetentionPayable <= 0)
                return ProjectSetupMessages.PostingRuleMissing("ذمة احتجاز الباطن", "ProjectRetentionPayable", "باطن");

            // Unlike billing recovery, which is capped, a subcontractor advance recovery above the
            // available balance plus Dust blocks outright.
            decimal advanceAmount = RoundMoney(d.AdvanceRecovery);
            int subcontractAdvanceAccountId = 0;
            if (advanceAmount > 0m)
            {
                subcontractAdvanceAccountId = GetDefaultAccountId(SubcontractorAdvancePurpose);
                if (subcontractAdvanceAccountId <= 0)
                    return ProjectSetupMessages.PostingRuleMissing("دفعات مقدمة للباطنيين", SubcontractorAdvancePurpose, "باطن");
                if (advanceAmount > context.SubcontractAdvanceBalance + Dust)
                    return "مبلغ استرداد الدفعة المقدمة " + Money(advanceAmount) + " يتجاوز رصيد الدفعات المقدمة للباطنيين "
                        + Money(context.SubcontractAdvanceBalance) + ".";
            }

            decimal withholdingTaxAmount = ProjectMoneyRounding.Percent(gross, d.WithholdingTaxPercent);
            if (withholdingTaxAmount > 0m && accounts.SubcontractorWithholdingTax <= 0)
                return ProjectSetupMessages.PostingRuleMissing("خصم المورد", "SubcontractorWithholdingTax", "باطن");

            decimal penaltyAmount = RoundMoney(d.PenaltyAmount);
            if (penaltyAmount > 0m && accounts.SubcontractorPenalty <= 0)
                return ProjectSetupMessages.PostingRuleMissing("جزاءات مقاولين باطنيين", "SubcontractorPenaltyExpense", "باطن");

            // Worked example: gross 10000, retention 5% (500), advance recovery 1000, tax 1% (100)
            // and penalty 200. To balance the single cost debit of 10000, net must come to 8200.
            decimal net = ProjectMoneyRounding.Balance(gross, new[] { withholdingAmount, advanceAmount, withholdingTaxAmount, penaltyAmount });
            if (net < 0m)
                return "نسب الاحتجاز والاسترداد تتجاوز مبلغ الفاتورة — المستحق صفر أو أقل.";

            string note = "فاتورة مقاول باطن " + subcontractor.Name;
            // The cost debit is the first and only debit line. LoadDraftForEdit takes the first
            // debit as the cost line, and the first credit outside the known deduction accounts as
            // the subcontractor.
            AddLine(preview, costAccountId, gross, 0m, context.CenterID, note + UiStrings.PayTypeSeparator() + context.CenterName);
            if (net > 0m)
                AddLine(preview, d.SubcontractorAccountID, 0m, net, context.CenterID, "مستحق للمقاول الباطن — المشروع " + context.CenterName);
            if (withholdingAmount > 0m)
                AddLine(preview, accounts.RetentionPayable, 0m, withholdingAmount, context.CenterID, "احتجاز مؤجل من المقاول الباطن — المشروع " + context.CenterName);
            if (advanceAmount > 0m)
                AddLine(preview, subcontractAdvanceAccountId, 0m, advanceAmount, context.CenterID, "استرداد دفعة مقدمة — المشروع " + context.CenterName);
            if (withholdingTaxAmount > 0m)
                AddLine(preview, accounts.SubcontractorWithholdingTax, 0m, withholdingTaxAmount, context.CenterID, "خصم المورد " + d.WithholdingTaxPercent.ToString("0.##", CultureInfo.InvariantCulture) + "% — المشروع " + context.CenterName);
            if (penaltyAmount > 0m)
                AddLine(preview, accounts.SubcontractorPenalty, 0m, penaltyAmount, context.CenterID, "جزاءات على المورد — المشروع " + context.CenterName);

            StringBuilder sb = new StringBuilder();
            sb.Append("ترحيل مقاول باطن «").Append(subcontractor.Name).Append("» بمبلغ ")
                .Append(Money(gross)).Append(" = ").Append(Money(net));
            if (withholdingAmount > 0m) sb.Append(" مستحق للمقاول + ").Append(Money(withholdingAmount)).Append(" احتجاز");
            if (advanceAmount > 0m) sb.Append(" + ").Append(Money(advanceAmount)).Append(" استرداد دفعة مقدمة");
            if (withholdingTaxAmount > 0m) sb.Append(" + ").Append(Money(withholdingTaxAmount)).Append(" خصوم المورد");
            if (penaltyAmount > 0m) sb.Append(" + جزاءات ").Append(Money(penaltyAmount));
            sb.Append(".");
            preview.PlainExplanation = sb.ToString();
            return null;
        }

        private string BuildAdvancePreview(AdvanceReceiptDraft d, Context context,
            ProjectLedgerAccounts accounts, OperationPreview preview)
        {
            // Advance receipts always use ReceiptVoucherKind.
            preview.RegHeadType = ReceiptVoucherKind;

            if (d.Amount <= 0m)
                return "مبلغ الدفعة المقدمة يجب أن يكون موجبًا.";
            if (d.CashAccountID <= 0)
                return "حدِّد حساب الصندوق أو البنك المُستلم.";

            AccountRecord cash = GetAccount(d.CashAccountID);
            string cashError = ValidateAccount(cash, "حساب الصندوق/البنك");
            if (cashError != null)
                return cashError;

            // Uses the same per-project advances account as progress billing, so receipts here are
            // what later billings recover.
            int advancesAccountId = ResolveProjectAccountId(context.CenterID, AdvancesAccountColumn, accounts.AdvancesReceived);
            if (advancesAccountId <= 0)
                return ProjectSetupMessages.PostingRuleMissing("استرداد الدفعات المقدمة", "CustomerAdvance", "عمليات المشاريع");

            // Cash is debited and the advances liability credited by the same rounded amount.
            decimal amount = RoundMoney(d.Amount);
            AddLine(preview, d.CashAccountID, amount, 0m, context.CenterID, "قبض دفعة مقدمة — المشروع " + context.CenterName);
            AddLine(preview, advancesAccountId, 0m, amount, context.CenterID, "دفعة مقدمة من العميل — المشروع " + context.CenterName);

            // Warns, but does not block, when total advances would exceed a known contract value.
            if (context.ContractValue > 0m && context.AdvancesBalance + amount > context.ContractValue + Dust)
                preview.Warnings.Add("مجموع الدفعات المقدمة بعد هذا القبض " + Money(context.AdvancesBalance + amount)
                    + " يتجاوز قيمة العقد " + Money(context.ContractValue) + ".");

            preview.PlainExplanation = "قبض دفعة مقدمة بمبلغ " + Money(amount) + " إلى " + cash.Name + ".";
            return null;
        }

        private string BuildCollectionPreview(CollectionDraft d, Context context,
            ProjectLedgerAccounts accounts, OperationPreview preview)
        {
            // Both forms of collection use ReceiptVoucherKind.
            preview.RegHeadType = ReceiptVoucherKind;

            if (d.Amount <= 0m)
                return "مبلغ التحصيل يجب أن يكون موجبًا.";
            if (d.CashAccountID <= 0)
                return "حدِّد حساب الصندوق أو البنك المُستلم.";

            AccountRecord cash = GetAccount(d.CashAccountID);
            string cashError = ValidateAccount(cash, "حساب الصندوق/البنك");
            if (cashError != null)
                return cashError;

            decimal amount = RoundMoney(d.Amount);
            // Releasing retention credits the retention receivable instead of the customer, and
            // the amount may not exceed that receivable's balance.
            if (d.ReleaseRetention)
            {
                if (accounts.RetentionReceivable <= 0)
                    return ProjectSetupMessages.PostingRuleMissing("ذمة الاحتجاز", "RetentionReceivable", "عمليات المشاريع");
                if (amount > context.RetentionReceivableBalance + Dust)
                    return "مبلغ الإفراج يتجاوز ذمة الاحتجاز المتاحة للإفراج " + Money(context.RetentionReceivableBalance) + ".";

                string contractReleaseMessage = null;
                // Release conditions are checked against the contract only when one is linked and
                // the contract table exists.
                if (context.ContractID > 0 && DaqiqSchemaProbeCache.TableExists(_db, "contract"))
                {
                    ContractStatusRules.RetentionReleasePlan releasePlan;
                    // During an edit, the original entry is excluded so that its own release does
                    // not count against what can be released now.
                    int excludedRegHeadId = _editExclusion != null && _editExclusion.CenterID == context.CenterID
                        ? _editExclusion.RegHeadID
                        : 0;
                    // A contract rule failure becomes the block reason instead of an exception.
                    try
                    {
                        releasePlan = new ContractService(_db).GetRetentionReleasePlan(context.ContractID, d.Date, excludedRegHeadId);
                    }
                    catch (ContractRuleException ex)
                    {
                        return ex.Message;
                    }

                    if (releasePlan != null)
                    {
                        // A plan with a mode is enforced: release must be allowed, and the amount
                        // may not exceed ReleasableNow plus Dust. A plan without a mode only adds
                        // a warning.
                        if (releasePlan.Mode.HasValue)
                        {
                            if (!releasePlan.CanRelease)
                                return "الشروط قبل النهائي: " + (releasePlan.Message ?? "لا يُحرر من الاحتجاز قبل استلام مؤقت أو إنهاء أو مرور سنة الشرط.");
                            if (amount > releasePlan.ReleasableNow + Dust)
                                return "المتاح للإفراج الآن " + Money(releasePlan.ReleasableNow) + " ("
                                    + (releasePlan.Message ?? "حسب الشروط القبل النهائي") + ") — باقي ذمة الاحتجاز مشروط.";
                            contractReleaseMessage = releasePlan.Message;
                        }
                        else
                        {
                            preview.Warnings.Add("لا توجد خطة شروط قبل نهائي محفوظة للعقد — أقر الشروط في تبويب العقد قبل تنفيذ الإفراج.");
                        }
                    }
                }

                // Cash is debited and the retention receivable credited. The explanation shows the
                // receivable left after this release, plus the contract plan's message when there
                // is one.
                AddLine(preview, d.CashAccountID, amount, 0m, context.CenterID, "إفراج الاحتجاز — المشروع " + context.CenterName);
                AddLine(preview, accounts.RetentionReceivable, 0m, amount, context.CenterID, "إفراج احتجاز — المشروع " + context.CenterName);
                preview.PlainExplanation = "تحصيل " + Money(amount) + " إلى " + cash.Name
                    + " — ذمة الاحتجاز المتبقية " + Money(context.RetentionReceivableBalance - amount) + "."
                    + (string.IsNullOrWhiteSpace(contractReleaseMessage) ? string.Empty : UiStrings.FieldSeparator() + contractReleaseMessage);
                return null;
            }

            // An ordinary collection needs the project's customer account to credit.
            if (context.CustomerAccountID <= 0)
                return "لم يُسجَّل عميل لهذا المشروع — سجِّل العميل قبل ترحيل الفاتورة.";

            AddLine(preview, d.CashAccountID, amount, 0m, context.CenterID, "تحصيل من العميل — المشروع " + context.CenterName);
            AddLine(preview, context.CustomerAccountID, 0m, amount, context.CenterID, "تحصيل — المشروع " + context.CenterName);

            // Collecting more than the customer owes is allowed, with a warning showing the
            // excess.
            if (amount > context.CustomerBalance + Dust)
                preview.Warnings.Add("رصيد العميل المدين " + Money(context.CustomerBalance) + " أقل من مبلغ التحصيل بمقدار "
                    + Money(amount - context.CustomerBalance) + ".");

            // For example, a customer balance of 5000 and a collection of 3000 leave 2000. A
            // collection of 6000 gives -1000, and the explanation reports an excess of 1000
            // instead.
            decimal balanceAfter = context.CustomerBalance - amount;
            preview.PlainExplanation = "تحصيل " + Money(amount) + " إلى " + cash.Name
                + (balanceAfter >= 0m
                    ? " بإنقاص الذمة المدينة من " + Money(context.CustomerBalance) + " إلى " + Money(balanceAfter) + "."
                    : " وهو ما يتجاوز الرصيد المدين " + Money(context.CustomerBalance) + " بمقدار " + Money(-balanceAfter) + ".");
            return null;
        }

        #endregion

        #region الترحيل

        /// <summary>
        /// يُرحّل العملية كسند قيد واحد مرتبط بمركز التكلفة، تحت البادئة
        /// <see cref="SourceDocTypePrefix"/>.
        /// </summary>
        /// <param name="draft">مسودة العملية.</param>
        /// <param name="userId">معرّف المستخدم المُرحّل.</param>
        public Result Post(Draft draft, int userId)
        {
            // A null draft is a programming error and throws instead of returning a failed Result.
            if (draft == null)
                throw new ArgumentNullException(nameof(draft));

            Result result = new Result();

            // Post recomputes the preview instead of trusting one shown earlier, so it posts what
            // current balances and settings allow. A blocked preview returns with Success false
            // and nothing written.
            OperationPreview preview = Preview(draft);
            if (!preview.CanPost)
            {
                result.Message = preview.BlockReason ?? "تعذر ترحيل العملية.";
                return result;
            }
            // Preview warnings are carried into the result so the caller can show them after
            // posting.
            foreach (string w in preview.Warnings)
                result.Warnings.Add(w);

            // The context is loaded again for the center code written on each detail row and for
            // the caption in the action log.
            Context context = LoadContext(draft.CenterID, draft.Date);
            // Same fiscal-year choice as CheckPeriod: the active year setting, or the year found
            // by date when none is set.
            int fiscalYearId = global::App.AppSettings2.Default.ActiveFiscalYearID;
            if (fiscalYearId <= 0)
            {
                FiscalYear fiscalYears = new FiscalYear();
                fiscalYearId = fiscalYears.GetFiscalYearIdByDate(draft.Date.Date);
            }

            // BuildReg only builds the entry in memory; nothing is saved until SaveManualReg
            // inside the transaction.
            Regs reg = BuildReg(draft, preview, context, fiscalYearId, userId);

            // billing is non-null only for progress billing, which alone has milestone,
            // billing-log and revenue steps.
            ProgressBillingDraft billing = draft as ProgressBillingDraft;
            DatabaseAccess regDb = reg.DatabaseAccess;

            try
            {
                // The open-year and cost-center checks run on the same connection before the
                // transaction starts; any of them throwing stops the post before a write.
                regDb.InConnection(() =>
                {
                    new FiscalYear().EnsureOpenYearForDate(draft.Date.Date);
                    ProjectCostCenterValidationService validation = new ProjectCostCenterValidationService(regDb);
                    DaqiqPostingLock_Global_Run(() =>
                        validation.EnsureCanPostRegsDetails(draft.CenterID, reg.Dt_Details));
                    validation.EnsureNoNewCostOnSuspendedProjects(
                        draft.CenterID,
                        preview.Lines.Select(l => (l.AccountID, l.Debit, l.Credit, (int?)l.CostCenterID)),
                        preview.RegHeadType);

                    // Saving the entry, recording the milestone billing and linking the billing
                    // log share one transaction, so a milestone failure also undoes the saved
                    // entry.
                    regDb.InTransaction(() =>
                    {
                        reg.SaveManualReg(false);

                        if (billing != null)
                        {
                            // The milestone is recorded against the new entry's ID, so it must
                            // come after SaveManualReg has assigned that ID.
                            if (billing.MilestoneID.HasValue && billing.MilestoneID.Value > 0)
                            {
                                ContractOperationResult milestone = new ContractScheduleService(regDb)
                                    .RecordProgressBilling(
                                        billing.MilestoneID.Value,
                                        reg.RegHeadID,
                                        RoundMoney(billing.GrossAmount),
                                        userId);
                                if (!milestone.Success)
                                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("تعذر ربط فاتورة التقدم بعقد المشروع: " + milestone.Message));
                                foreach (string warning in milestone.Warnings)
                                    result.Warnings.Add(warning);
                            }
                        }

                        // Links the project's still-unlinked billing-log rows for this date to the
                        // new entry.
                        if (billing != null)
                            UpdateBillingLinks(regDb, draft.CenterID, draft.Date, reg.RegHeadID);
                    });

                    // Revenue recognition runs after the billing transaction has committed. If it
                    // fails, the billing stays posted and the failure becomes a warning.
                    if (billing != null && !billing.SuppressAutoRevenue)
                    {
                        ProjectRevenueRecognitionService.PostResult revenue = new ProjectRevenueRecognitionService()
                            .AutoRecognizeProgressBilling(draft.CenterID, draft.Date.Date, userId);
                        if (revenue != null && revenue.Success && !string.IsNullOrEmpty(revenue.RegHeadCode))
                        {
                            result.Message = result.Message + " — " + revenue.Message;
                            // This return leaves only the lambda; the revenue message is kept in
                            // result.Message, and the success message below places it after its
                            // separator.
                            return;
                        }
                        result.Warnings.Add("تعذر الاعتراف التلقائي بالإيراد: "
                            + (revenue == null || string.IsNullOrWhiteSpace(revenue.Message) ? "سبب غير معروف" : revenue.Message)
                            + " — راجع شاشة الاعتراف بإيرادات المشروع.");
                    }
                });
            }
            catch (Exception ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }

            result.Success = true;
            result.RegHeadId = reg.RegHeadID;
            result.RegHeadCode = reg.RegHeadCode;
            // Builds the success message from the preview total and the new code. A message
            // carried from revenue recognition is appended after a separator.
            result.Message = "تم ترحيل " + KindArabicShort(draft.Kind) + " بقيمة " + Money(preview.Total)
                + " تحت السند رقم " + reg.RegHeadCode + "."
                + (string.IsNullOrEmpty(result.Message) ? UiStrings.EmptyValueText() : UiStrings.FieldSeparator() + result.Message);

            ClsMain.Instance.LogAction(
                KindArabicShort(draft.Kind) + " مشروع",
                (context != null ? context.Caption : draft.CenterID.ToString(CultureInfo.InvariantCulture))
                + " — " + preview.PlainExplanation + " السند: " + reg.RegHeadCode + " (" + reg.RegHeadID.ToString(CultureInfo.InvariantCulture) + ")",
                SystemRecord.RecordLevel.Good,
                "ProjectOperation.Post",
                "Regs",
                reg.RegHeadID.ToString(CultureInfo.InvariantCulture));

            return result;
        }

        private static string KindArabicShort(OperationKind kind)
        {
            // MaterialReturn has no short label here and gets the generic one.
            switch (kind)
            {
                case OperationKind.ProgressBilling: return "فاتورة تقدم العمل";
                case OperationKind.Wages: return "أجور";
                case OperationKind.Expense: return "مصروف";
                case OperationKind.SubcontractorBill: return "باطن";
                case OperationKind.AdvanceReceipt: return "قبض";
                case OperationKind.Collection: return "تحصيل";
                default: return "عملية";
            }
        }

        private static void DaqiqPostingLock_Global_Run(Action action)
        {
            action();
        }

        /// <summary>
        /// بناء سند القيد لعملية المشروع — نواة مشتركة بين الترحيل والتعديل. لا تكتب شيئًا:
        /// تحوِّل المعاينة إلى سند قيد فقط.
        /// </summary>
        /// <param name="draft">مسودة العملية.</param>
        /// <param name="preview">معاينة سارية.</param>
        /// <param name="ctx">سياق المشروع (كود المركز للسطور).</param>
        /// <param name="fiscalYearId">السنة المالية.</param>
        /// <param name="userId">المستخدم المُرحِّل.</param>
        public Regs BuildReg(Draft draft, OperationPreview preview, Context ctx, int fiscalYearId, int userId)
        {
            // Both draft and preview are required; ctx may be null, and then the detail rows get
            // an empty center code.
            if (draft == null)
                throw new ArgumentNullException(nameof(draft));
            if (preview == null)
                throw new ArgumentNullException(nameof(preview));

            // The user's notes follow the preview explanation after " — ", which is the separator
            // ExtractUserNote looks for when an edit reloads the entry. The whole text is cut to
            // 500 characters.
            string explanation = preview.PlainExplanation ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(draft.Notes))
                explanation += " — " + draft.Notes.Trim();
            if (explanation.Length > 500)
                explanation = explanation.Substring(0, 500);

            // Status is always "A", and SourceDocType carries the operation kind, which is what
            // lets TryLoadHead recognise the entry later.
            Regs reg = new Regs
            {
                RegHeadType = preview.RegHeadType,
                CreatedDate = draft.Date.Date,
                FiscalYearID = fiscalYearId,
                UserID = userId,
                RegHeadStatus = "A",
                RegHeadNotes = explanation,
                CostCenterID = draft.CenterID,
                SourceDocType = SourceDocTypeFor(draft.Kind)
            };
            // The details table must be initialised before rows can be created from it.
            reg.InitializeDetailsTable();

            // Serial numbers start at 1 and follow preview line order; TryLoadHead reads details
            // back in this order.
            int serial = 1;
            foreach (Line line in preview.Lines)
            {
                DataRow row = reg.Dt_Details.NewRow();
                row["AccountID"] = line.AccountID;
                row["Debit"] = line.Debit;
                row["Credit"] = line.Credit;
                row["Notes"] = line.Note;
                row["RegType"] = preview.RegType;
                row["SerialNo"] = serial++;
                row["CenterCode"] = ctx != null ? (ctx.CenterCode ?? string.Empty) : string.Empty;
                row["CostCenterID"] = line.CostCenterID;
                reg.Dt_Details.Rows.Add(row);
            }
            return reg;
        }

        /// <summary>قيمة <c>SourceDocType</c> للسند بحسب نوع العملية.</summary>
        public static string SourceDocTypeFor(OperationKind kind)
        {
            // For example, the Wages kind gives "ProjectOp:Wages".
            return SourceDocTypePrefix + kind.ToString();
        }

        /// <summary>يُستخرج نوع العملية من بصمة سند المشروع.</summary>
        public static bool TryParseSourceDocType(string sourceDocType, out OperationKind kind)
        {
            // On failure, kind is left at Expense, so callers must check the return value.
            kind = OperationKind.Expense;
            // The prefix must match exactly, while the kind name after it is trimmed and compared
            // case-insensitively. "ProjectOp:wages" parses as Wages; "projectop:Wages" does not.
            if (string.IsNullOrWhiteSpace(sourceDocType) || !sourceDocType.StartsWith(SourceDocTypePrefix, StringComparison.Ordinal))
                return false;
            string suffix = sourceDocType.Substring(SourceDocTypePrefix.Length).Trim();
            foreach (OperationKind candidate in Enum.GetValues(typeof(OperationKind)))
            {
                if (string.Equals(candidate.ToString(), suffix, StringComparison.OrdinalIgnoreCase))
                {
                    kind = candidate;
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region تعديل/عكس المستندات المرحّلة

        private RegHeadRecord TryLoadHead(int regHeadId)
        {
            // A non-positive ID returns null without a query.
            if (regHeadId <= 0)
                return null;
            // ReversedBy is the code of any entry whose Notes contain the marker, a space and this
            // entry's code, where the next character is not a letter or digit. A reversal of code
            // A12 therefore does not mark A123 as reversed, and a reversal of A123 does not mark
            // A12.
            const string Sql = "SELECT h.RegHeadID, h.RegHeadCode, h.RegHeadType, h.CreatedDate, h.CostCenterID, h.SourceDocType, h.Notes, "
                + "(SELECT r.RegHeadCode FROM regs r WHERE r.Notes LIKE CONCAT('%', @marker, ' ', h.RegHeadCode, '%') "
                + "AND SUBSTRING(r.Notes, LOCATE(CONCAT(@marker, ' ', h.RegHeadCode), r.Notes) + CHAR_LENGTH(CONCAT(@marker, ' ', h.RegHeadCode)), 1) NOT REGEXP '[0-9A-Za-z]' "
                + "LIMIT 1) AS ReversedBy "
                + "FROM regs h WHERE h.RegHeadID = @h;";
            DataTable head = _db.GetData(Sql, new[]
            {
                new MySqlParameter("@h", MySqlDbType.Int32) { Value = regHeadId },
                new MySqlParameter("@marker", MySqlDbType.VarChar) { Value = ReversalNoteMarker }
            });
            // Missing entries return null.
            if (head.Rows.Count == 0)
                return null;

            DataRow hr = head.Rows[0];
            OperationKind kind;
            string source = Convert.ToString(hr["SourceDocType"], CultureInfo.InvariantCulture);
            // Entries not posted by this service return null, so Reverse and edit refuse them as
            // "original not found".
            if (!TryParseSourceDocType(source, out kind))
                return null;

            RegHeadRecord result = new RegHeadRecord
            {
                RegHeadID = regHeadId,
                RegHeadCode = Convert.ToString(hr["RegHeadCode"], CultureInfo.InvariantCulture),
                RegHeadType = hr["RegHeadType"] == DBNull.Value ? 0 : Convert.ToInt32(hr["RegHeadType"], CultureInfo.InvariantCulture),
                Date = Convert.ToDateTime(hr["CreatedDate"], CultureInfo.InvariantCulture).Date,
                CenterID = Convert.ToInt32(hr["CostCenterID"], CultureInfo.InvariantCulture),
                SourceDocType = source,
                Notes = Convert.ToString(hr["Notes"], CultureInfo.InvariantCulture),
                Kind = kind,
                ReversedBy = hr["ReversedBy"] == DBNull.Value ? null : Convert.ToString(hr["ReversedBy"], CultureInfo.InvariantCulture)
            };
            // An entry is itself a reversal when its own Notes contain the marker.
            result.IsReversal = result.Notes.IndexOf(ReversalNoteMarker, StringComparison.Ordinal) >= 0;

            // Details are read in serial order with each account's code and type;
            // LoadDraftForEdit's first-debit and first-credit lookups depend on this order.
            DataTable details = _db.GetData(
                "SELECT d.AccountID, a.AccountCode, a.AccountType, d.Debit, d.Credit, d.Notes, d.CostCenterID "
                + "FROM regsdetails d LEFT JOIN account a ON a.AccountID = d.AccountID "
                + "WHERE d.RegHeadID = @h ORDER BY d.SerialNo;",
                new[] { new MySqlParameter("@h", MySqlDbType.Int32) { Value = regHeadId } });
            foreach (DataRow dr in details.Rows)
            {
                result.Lines.Add(new RegHeadLineRecord
                {
                    AccountID = Convert.ToInt32(dr["AccountID"], CultureInfo.InvariantCulture),
                    AccountCode = Convert.ToString(dr["AccountCode"], CultureInfo.InvariantCulture),
                    AccountType = Convert.ToString(dr["AccountType"], CultureInfo.InvariantCulture),
                    Debit = Convert.ToDecimal(dr["Debit"], CultureInfo.InvariantCulture),
                    Credit = Convert.ToDecimal(dr["Credit"], CultureInfo.InvariantCulture),
                    Notes = Convert.ToString(dr["Notes"], CultureInfo.InvariantCulture)
                });
                // When the head has no cost center, the first detail line's center is used.
                if (result.CenterID <= 0)
                    result.CenterID = Convert.ToInt32(dr["CostCenterID"], CultureInfo.InvariantCulture);
            }
            return result;
        }

        /// <summary>
        /// تحميل مسودة قابلة للتحرير من سند قيد مرحّل سابق (تعديل = عكس + سند جديد).
        /// يعيد <c>null</c> للسند غير الموجود أو المعكوس أو لمرتجع المادة.
        /// </summary>
        public Draft LoadDraftForEdit(int regHeadId)
        {
            // Returns null when the entry is missing, is itself a reversal, or is a material
            // return.
            RegHeadRecord head = TryLoadHead(regHeadId);
            if (head == null || head.IsReversal || head.Kind == OperationKind.MaterialReturn)
                return null;

            // Accounts are resolved as they are now and matched against the stored lines by ID.
            ProjectLedgerAccounts accounts = ProjectLedgerAccounts.Resolve(_db);
            int advancesAccountId = ResolveProjectAccountId(head.CenterID, AdvancesAccountColumn, accounts.AdvancesReceived);
            // The user's part of the notes is recovered so the edit form can show it again.
            string originalNote = ExtractUserNote(head.Notes);
            // These helpers total an account's debits or credits across every line of the entry.
            Func<int, decimal> sumDebits = acc => head.Lines.Where(l => l.AccountID == acc).Sum(l => l.Debit);
            Func<int, decimal> sumCredits = acc => head.Lines.Where(l => l.AccountID == acc).Sum(l => l.Credit);

            switch (head.Kind)
            {
                case OperationKind.ProgressBilling:
                {
                    // Percentages are rebuilt from amounts. For example, billing credit 10000 with
                    // retention debit 1000 gives 10%, rounded to four decimals; a zero gross gives
                    // 0 for both.
                    decimal gross = sumCredits(accounts.Billing);
                    decimal retention = sumDebits(accounts.RetentionReceivable);
                    decimal recovery = sumDebits(advancesAccountId);
                    return new ProgressBillingDraft
                    {
                        CenterID = head.CenterID,
                        Date = head.Date,
                        Notes = originalNote,
                        GrossAmount = gross,
                        RetentionPercent = gross > 0m ? Math.Round(retention / gross * 100m, 4) : 0m,
                        AdvanceRecoveryPercent = gross > 0m ? Math.Round(recovery / gross * 100m, 4) : 0m,
                        MilestoneID = ResolveMilestoneId(regHeadId)
                    };
                }
                case OperationKind.Wages:
                {
                    WagesDraft wages = new WagesDraft
                    {
                        CenterID = head.CenterID,
                        Date = head.Date,
                        Notes = originalNote
                    };
                    // Cash payment is recognised by the entry type that BuildWagesPreview chose.
                    wages.PaidInCash = head.RegHeadType == PaymentVoucherKind;
                    // Each expense-type debit line becomes one row whose amount is the debit.
                    // Workers, days and rate are not restored, so EffectiveAmount equals the
                    // stored amount. The first such line sets the wages account.
                    foreach (RegHeadLineRecord line in head.Lines.Where(l => l.Debit > 0m
                        && string.Equals(l.AccountType, "مصروفات", StringComparison.OrdinalIgnoreCase)))
                    {
                        if (wages.WagesAccountID <= 0)
                            wages.WagesAccountID = line.AccountID;
                        wages.Rows.Add(new WagesRow { Description = ExtractLabor(line.Notes), Amount = line.Debit });
                    }
                    // The first credit line fills the cash account or the fallback accrual
                    // account, depending on the payment mode.
                    RegHeadLineRecord creditLine = head.Lines.FirstOrDefault(l => l.Credit > 0m);
                    if (creditLine != null)
                    {
                        if (wages.PaidInCash)
                            wages.CashAccountID = creditLine.AccountID;
                        else
                            wages.AccrualAccountID = creditLine.AccountID;
                    }
                    // For accrued wages, each row is then matched to its own credit account.
                    if (!wages.PaidInCash)
                        ApplyWagesLineAccounts(head, wages);
                    return wages;
                }
                case OperationKind.Expense:
                {
                    // An expense entry has one debit and one credit line. The debit gives the
                    // account and amount, and the credit gives cash or supplier according to the
                    // entry type.
                    RegHeadLineRecord debitLine = head.Lines.FirstOrDefault(l => l.Debit > 0m);
                    RegHeadLineRecord creditLine = head.Lines.FirstOrDefault(l => l.Credit > 0m);
                    ExpenseDraft expense = new ExpenseDraft
                    {
                        CenterID = head.CenterID,
                        Date = head.Date,
                        Notes = originalNote,
                        ExpenseAccountID = debitLine != null ? debitLine.AccountID : 0,
                        Amount = debitLine != null ? debitLine.Debit : 0m,
                        PaidInCash = head.RegHeadType == PaymentVoucherKind
                    };
                    if (creditLine != null)
                    {
                        if (expense.PaidInCash)
                            expense.CashAccountID = creditLine.AccountID;
                        else
                            expense.SupplierAccountID = creditLine.AccountID;
                    }
                    return expense;
                }
                case OperationKind.SubcontractorBill:
                {
                    // The first debit line is the cost line and its amount is the gross.
                    RegHeadLineRecord costLine = head.Lines.FirstOrDefault(l => l.Debit > 0m);
                    decimal gross = costLine != null ? costLine.Debit : 0m;
                    decimal retention = sumCredits(accounts.RetentionPayable);
                    int subAdvanceAccountId = GetDefaultAccountId(SubcontractorAdvancePurpose);
                    decimal recovery = subAdvanceAccountId > 0 ? sumCredits(subAdvanceAccountId) : 0m;
                    decimal withholdingTax = accounts.SubcontractorWithholdingTax > 0 ? sumCredits(accounts.SubcontractorWithholdingTax) : 0m;
                    decimal penalty = accounts.SubcontractorPenalty > 0 ? sumCredits(accounts.SubcontractorPenalty) : 0m;
                    // Credits to these deduction accounts are excluded when looking for the
                    // subcontractor. The set may contain 0 for accounts that are not configured.
                    HashSet<int> known = new HashSet<int>
                    {
                        accounts.RetentionPayable, subAdvanceAccountId,
                        accounts.SubcontractorWithholdingTax, accounts.SubcontractorPenalty
                    };
                    // The subcontractor is the first credit line on any other account.
                    RegHeadLineRecord contractor = head.Lines.FirstOrDefault(l => l.Credit > 0m && !known.Contains(l.AccountID));
                    return new SubcontractorBillDraft
                    {
                        CenterID = head.CenterID,
                        Date = head.Date,
                        Notes = originalNote,
                        CostAccountID = costLine != null ? costLine.AccountID : 0,
                        GrossAmount = gross,
                        RetentionPercent = gross > 0m ? Math.Round(retention / gross * 100m, 4) : 0m,
                        AdvanceRecovery = recovery,
                        WithholdingTaxPercent = gross > 0m ? Math.Round(withholdingTax / gross * 100m, 4) : 0m,
                        PenaltyAmount = penalty,
                        SubcontractorAccountID = contractor != null ? contractor.AccountID : 0
                    };
                }
                case OperationKind.AdvanceReceipt:
                {
                    // The debit line of an advance receipt is the cash account, and its amount is
                    // the receipt.
                    RegHeadLineRecord debitLine = head.Lines.FirstOrDefault(l => l.Debit > 0m);
                    return new AdvanceReceiptDraft
                    {
                        CenterID = head.CenterID,
                        Date = head.Date,
                        Notes = originalNote,
                        Amount = debitLine != null ? debitLine.Debit : 0m,
                        CashAccountID = debitLine != null ? debitLine.AccountID : 0
                    };
                }
                case OperationKind.Collection:
                {
                    RegHeadLineRecord debitLine = head.Lines.FirstOrDefault(l => l.Debit > 0m);
                    // A collection counts as a retention release when it credited the retention
                    // receivable.
                    bool releaseRetention = accounts.RetentionReceivable > 0 && sumCredits(accounts.RetentionReceivable) > 0m;
                    return new CollectionDraft
                    {
                        CenterID = head.CenterID,
                        Date = head.Date,
                        Notes = originalNote,
                        Amount = debitLine != null ? debitLine.Debit : 0m,
                        CashAccountID = debitLine != null ? debitLine.AccountID : 0,
                        ReleaseRetention = releaseRetention
                    };
                }
                default:
                    return null;
            }
        }

        private static string ExtractUserNote(string notes)
        {
            if (string.IsNullOrWhiteSpace(notes))
                return string.Empty;
            // Returns the text after the first " — ", where BuildReg placed the user's notes. "X —
            // my note" gives "my note", and notes without the separator give an empty string.
            int marker = notes.IndexOf(" — ", StringComparison.Ordinal);
            return marker >= 0 ? notes.Substring(marker + 3).Trim() : string.Empty;
        }

        private static void ApplyWagesLineAccounts(RegHeadRecord head, WagesDraft draft)
        {
            // Nothing to match when there are no rows or no credit lines.
            if (head == null || draft == null || draft.Rows.Count == 0)
                return;
            List<RegHeadLineRecord> credits = head.Lines.Where(l => l.Credit > 0m).ToList();
            List<int> distinctAccounts = credits.Select(c => c.AccountID).Distinct().ToList();
            if (distinctAccounts.Count == 0)
                return;

            // With a single credit account, every row gets it.
            if (distinctAccounts.Count == 1)
            {
                foreach (WagesRow row in draft.Rows)
                    row.AccountID = distinctAccounts[0];
                return;
            }

            // capacity starts at each account's credited total and shrinks as rows are assigned to
            // it.
            Dictionary<int, decimal> capacity = distinctAccounts.ToDictionary(a => a, a => credits.Where(c => c.AccountID == a).Sum(c => c.Credit));
            Dictionary<int, List<string>> described = distinctAccounts.ToDictionary(a => a, a => new List<string>());
            foreach (RegHeadLineRecord credit in credits)
            {
                string notes = credit.Notes ?? string.Empty;
                // Reads the description list that BuildWagesPreview put between " (" and the
                // project suffix in each credit note, splitting it on the Arabic comma separator.
                int open = notes.IndexOf(" (", StringComparison.Ordinal);
                int close = notes.LastIndexOf(") — المشروع ", StringComparison.Ordinal);
                if (open >= 0 && close > open)
                    foreach (string part in notes.Substring(open + 2, close - open - 2).Split(new[] { "، " }, StringSplitOptions.None))
                        if (part.Trim().Length > 0)
                            described[credit.AccountID].Add(part.Trim());
            }

            // Rows are assigned greedily in order: first an account whose list has the exact
            // description and still has room, then one whose listed text contains the description,
            // then any account with room, and finally the first account. For example, X (300,
            // "digging") and Y (200, "plastering") with rows digging 300 and plastering 200 give X
            // then Y.
            foreach (WagesRow row in draft.Rows)
            {
                decimal amount = row.EffectiveAmount;
                string desc = string.IsNullOrWhiteSpace(row.Description) ? "أجور" : row.Description.Trim();
                int chosen = distinctAccounts.FirstOrDefault(a => described[a].Contains(desc) && capacity[a] + Dust >= amount);
                if (chosen <= 0)
                    chosen = distinctAccounts.FirstOrDefault(a => described[a].Any(s => s.IndexOf(desc, StringComparison.Ordinal) >= 0) && capacity[a] + Dust >= amount);
                if (chosen <= 0)
                    chosen = distinctAccounts.FirstOrDefault(a => capacity[a] + Dust >= amount);
                if (chosen <= 0)
                    chosen = distinctAccounts[0];
                row.AccountID = chosen;
                // Capacity can go negative when the last fallback is used; later rows then skip
                // that account unless nothing else fits.
                capacity[chosen] -= amount;
            }
        }

        private static string ExtractLabor(string note)
        {
            if (string.IsNullOrWhiteSpace(note))
                return string.Empty;
            // Strips the trailing separator and project name, then a final parenthesised
            // breakdown. "Digging (3 × 2 × 50)" followed by the separator and project name gives
            // "Digging". A separator at position 0 is not treated as one.
            int separator = note.LastIndexOf(UiStrings.PayTypeSeparator(), StringComparison.Ordinal);
            string core = separator > 0 ? note.Substring(0, separator) : note;
            int open = core.LastIndexOf(" (", StringComparison.Ordinal);
            return (open > 0 && core.EndsWith(")", StringComparison.Ordinal) ? core.Substring(0, open) : core).Trim();
        }

        private int? ResolveMilestoneId(int regHeadId)
        {
            // Without the milestone table or its RegHeadID column there is no link to restore.
            if (!DaqiqSchemaProbeCache.TableExists(_db, "contractmilestone")
                || !DaqiqSchemaProbeCache.ColumnExists(_db, "contractmilestone", "RegHeadID"))
            {
                return null;
            }

            object found = _db.ExecuteScalar(
                "SELECT `MilestoneID` FROM `contractmilestone` WHERE `RegHeadID` = @h LIMIT 1;",
                new[] { new MySqlParameter("@h", MySqlDbType.Int32) { Value = regHeadId } });
            if (found != null && found != DBNull.Value)
                return Convert.ToInt32(found, CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>
        /// Requires both an open fiscal year and an unlocked posting date.
        /// </summary>
        /// <summary>The billing date guard an undo runs on each entry date: the entry's fiscal year must still take postings.</summary>
        internal static void GuardProgressBillingDateForEntry(DateTime date) => EnsureFiscalYearCanPost(date);

        /// <summary>
        /// Throws when the year covering the date is not open or the date is locked for posting;
        /// Reverse and RepostAsEdit call it with the original entry's date.
        /// </summary>
        internal static void EnsureFiscalYearCanPost(DateTime date)
        {
            new FiscalYear().EnsureOpenYearForDate(date.Date);
            DaqiqPostingLockService.EnsureDateNotLocked(date.Date, null);
        }

        private static void ValidatePostingContext(string text, int userId, int approverUserId, string actionName)
        {
            // The reason must have at least five characters after trimming.
            if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 5)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("سبب " + actionName + " مطلوب لإنشاء سجل مراجعة كافٍ."));
            // An approver is always required.
            if (approverUserId <= 0)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(actionName + " يتطلب تحديد مسؤول الاعتماد."));
            // A user may approve their own action only when the current user's role ID is 1.
            if (approverUserId == userId && Auth.CurrentUser?.RoleID != 1)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا يُعتمد الإجراء بواسطة نفس المستخدم المنفذ إلا لمدير النظام."));
        }

        /// <summary>منع ترحيل أو تعديل أو عكس قيد في مشروع مغلق.</summary>
        private void ValidateProjectCenterCanPost(int centerId)
        {
            // Throws a user-facing error for a closed project, so Reverse and RepostAsEdit stop
            // before any write.
            ProjectProfileService profileService = new ProjectProfileService(_db);
            if (profileService.IsProjectClosed(centerId))
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("المشروع مغلق — لا ترحيل على مشروع مغلق."));
        }

        /// <summary>
        /// يحمّل سجل الاعتراف التلقائي بالإيراد المرتبط بفاتورة تقدم، ويمنع العكس إن وُجد اعتراف لاحق له.
        /// </summary>
        private DataRow LoadOperationLock(RegHeadRecord head)
        {
            // Only progress billings can have automatic revenue recognition attached.
            if (head == null || head.Kind != OperationKind.ProgressBilling)
                return null;

            // Looks for the revenue run made for this billing: same center, same run date and this
            // entry as its source.
            DataTable dt = _db.GetData(
                "SELECT `RevenueRunID`, `RegHeadID` FROM `projectrevenuerun` "
                + "WHERE `CenterID` = @c AND `RunDate` = @d AND `SourceRegHeadID` = @h LIMIT 1;",
                new[]
                {
                    new MySqlParameter("@c", MySqlDbType.Int32) { Value = head.CenterID },
                    new MySqlParameter("@d", MySqlDbType.Date) { Value = head.Date },
                    new MySqlParameter("@h", MySqlDbType.Int32) { Value = head.RegHeadID }
                });
            if (dt.Rows.Count == 0)
                return null;

            DataRow run = dt.Rows[0];
            // Any run for the project dated later than this billing blocks the reversal until that
            // later run is reversed first.
            object later = _db.ExecuteScalar(
                "SELECT MIN(`RunDate`) FROM `projectrevenuerun` "
                + "WHERE `CenterID` = @c AND `RunDate` > @d AND `RevenueRunID` <> @id;",
                new[]
                {
                    new MySqlParameter("@c", MySqlDbType.Int32) { Value = head.CenterID },
                    new MySqlParameter("@d", MySqlDbType.Date) { Value = head.Date },
                    new MySqlParameter("@id", MySqlDbType.Int64) { Value = Convert.ToInt64(run["RevenueRunID"], CultureInfo.InvariantCulture) }
                });
            if (later != null && later != DBNull.Value)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "يوجد اعتراف بالإيراد لاحق بتاريخ "
                    + Convert.ToDateTime(later, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    + " — اعكسه أولًا."));
            // The run found here is handed to PostReversalPair, which reverses its entry together
            // with the billing.
            return run;
        }

        private void PostReversalPair(RegHeadRecord head, int userId, string reason, MySqlConnection conn, MySqlTransaction tx, List<string> codes)
        {
            ReversalEntryService reversal = new ReversalEntryService();
            string code;
            // Throws here, before any reversal is posted, when a later revenue run exists.
            DataRow revenueRun = LoadOperationLock(head);
            if (revenueRun != null)
            {
                int revenueRegHeadId = Convert.ToInt32(revenueRun["RegHeadID"], CultureInfo.InvariantCulture);
                // The revenue entry is reversed first and its run flagged as reversed. The
                // operation's own reversal is therefore always the last code in the list, which
                // Reverse relies on.
                reversal.PostReversalMirrored(revenueRegHeadId, userId, "عكس الاعتراف بالإيراد — " + reason, tx, out code, true,
                    "عكس اعتراف إيراد مرتبط بفاتورة تقدم");
                codes.Add(code);
                _db.RunSql(
                    "UPDATE `projectrevenuerun` SET `IsReversed` = 1 WHERE `RevenueRunID` = @id;",
                    new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = Convert.ToInt64(revenueRun["RevenueRunID"], CultureInfo.InvariantCulture) } });
            }

            // Reverses the operation entry in the caller's transaction.
            reversal.PostReversalMirrored(head.RegHeadID, userId, reason, tx, out code, true,
                "عكس عملية مشروع (" + KindTitle(head.Kind) + ")");
            codes.Add(code);

            // For billings, milestone billing records and billing-log links that point at the
            // reversed entry are cleared.
            if (head.Kind == OperationKind.ProgressBilling && DaqiqSchemaProbeCache.TableExists(_db, "contractmilestone"))
                new ContractScheduleService(_db).ClearBillingByRegHead(head.RegHeadID);
            if (head.Kind == OperationKind.ProgressBilling)
                ClearMilestoneLink(_db, head.RegHeadID);
        }

        /// <summary>يربط سجل فوترة المشروع بسند القيد المرحّل.</summary>
        /// <param name="db">قاعدة البيانات الحالية.</param>
        /// <param name="centerId">مركز التكلفة.</param>
        /// <param name="date">تاريخ العملية.</param>
        /// <param name="regHeadId">سند القيد.</param>
        internal static void UpdateBillingLinks(DatabaseAccess db, int centerId, DateTime date, int regHeadId)
        {
            // Missing arguments or a schema without the link column make this a no-op.
            if (db == null || centerId <= 0 || regHeadId <= 0)
                return;
            if (!DaqiqSchemaProbeCache.ColumnExists(db, "projectbillinglog", "RegHeadID"))
                return;
            // Links every still-unlinked billing-log row for this center and date, not only one.
            db.RunSql(
                "UPDATE `projectbillinglog` SET `RegHeadID` = @h "
                + "WHERE `CenterID` = @c AND `BillDate` = @d AND IFNULL(`RegHeadID`, 0) = 0;",
                new[]
                {
                    new MySqlParameter("@h", MySqlDbType.Int32) { Value = regHeadId },
                    new MySqlParameter("@c", MySqlDbType.Int32) { Value = centerId },
                    new MySqlParameter("@d", MySqlDbType.Date) { Value = date.Date }
                });
        }

        /// <summary>يفك ربط سجل فوترة المشروع بسند قيد معكوس.</summary>
        internal static void ClearMilestoneLink(DatabaseAccess db, int regHeadId)
        {
            // Same no-op rules as UpdateBillingLinks.
            if (db == null || regHeadId <= 0)
                return;
            if (!DaqiqSchemaProbeCache.ColumnExists(db, "projectbillinglog", "RegHeadID"))
                return;
            // Unlinks every billing-log row pointing at the reversed entry, leaving it free for a
            // later billing on that date.
            db.RunSql(
                "UPDATE `projectbillinglog` SET `RegHeadID` = NULL WHERE `RegHeadID` = @h;",
                new[] { new MySqlParameter("@h", MySqlDbType.Int32) { Value = regHeadId } });
        }

        /// <summary>
        /// عكس مستند مشروع مرحّل بقيد معكوس (ومعه الاعتراف التلقائي بالإيراد المرتبط إن وُجد).
        /// </summary>
        /// <param name="regHeadId">سند الأصل.</param>
        /// <param name="reversalDate">تاريخ العكس.</param>
        /// <param name="userId">المستخدم.</param>
        /// <param name="reason">سبب العكس.</param>
        /// <param name="approverUserId">مسؤول الاعتماد.</param>
        public ReversalEntryService.ReversalResult Reverse(int regHeadId, DateTime reversalDate, int userId, string reason, int approverUserId)
        {
            // Failures come back in the result's Message rather than as exceptions, except for
            // exception types the catch clauses below do not handle.
            ReversalEntryService.ReversalResult result = new ReversalEntryService.ReversalResult();
            try
            {
                // The reason and approver are checked before the entry is even loaded.
                ValidatePostingContext(reason, userId, approverUserId, "العكس");
                RegHeadRecord head = TryLoadHead(regHeadId);
                if (head == null)
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لم يُعثر على المستند الأصلي."));
                // A reversal entry cannot itself be reversed, and an entry that already has a
                // reversal cannot be reversed twice.
                if (head.IsReversal)
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("المستند قيد عكس — لا يُعكس."));
                if (!string.IsNullOrWhiteSpace(head.ReversedBy))
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("المستند معكوس مسبقًا بالسند " + head.ReversedBy + "."));

                // The project must not be closed, the original entry's date must still take
                // postings, and the user needs either the Delete or the Void right for this kind.
                ValidateProjectCenterCanPost(head.CenterID);
                EnsureFiscalYearCanPost(head.Date);
                if (!PermissionService.Has(PermissionKey(head.Kind), PermAction.Delete)
                    && !PermissionService.Has(PermissionKey(head.Kind), PermAction.Void))
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا صلاحية عكس " + KindTitle(head.Kind) + " مرحّلة."));

                // The approver's ID is stored with the reason in the reversal notes.
                string reasonText = reason.Trim() + " | المعتمد: " + approverUserId.ToString(CultureInfo.InvariantCulture);
                List<string> codes = new List<string>();
                int reversalId = 0;

                // The revenue reversal, the operation reversal, milestone clearing and the audit
                // record either all commit or none do.
                _db.InTransaction((conn, tx) =>
                {
                    PostReversalPair(head, userId, reasonText, conn, tx, codes);
                    // The new reversal's ID is found by its code, which is the last entry in
                    // codes.
                    object found = _db.ExecuteScalar(
                        "SELECT RegHeadID FROM regs WHERE RegHeadCode = @c LIMIT 1;",
                        new[] { new MySqlParameter("@c", MySqlDbType.VarChar) { Value = codes[codes.Count - 1] } });
                    reversalId = found == null || found == DBNull.Value ? 0 : Convert.ToInt32(found, CultureInfo.InvariantCulture);
                    // The audit record is written inside the transaction with every reversal code.
                    new AuditTrailService(conn, tx).Log(
                        "ProjectOperationReversed",
                        "Regs",
                        regHeadId.ToString(CultureInfo.InvariantCulture),
                        "عكس عملية مشروع (" + KindTitle(head.Kind) + ") " + head.RegHeadCode
                        + " — السبب: " + reason.Trim()
                        + " — المعتمد: " + approverUserId.ToString(CultureInfo.InvariantCulture)
                        + " — القيود: " + string.Join("، ", codes),
                        userId,
                        null,
                        head.CenterID);
                });

                // The message mentions the revenue reversal only when more than one code was
                // produced.
                result.Success = true;
                result.ReversalRegHeadID = reversalId;
                result.ReversalRegHeadCode = codes[codes.Count - 1];
                result.Message = "تم عكس " + head.RegHeadCode + " بسند العكس"
                    + (codes.Count > 1 ? " مع عكس الاعتراف بالإيراد المرتبط" : string.Empty)
                    + ": " + string.Join("، ", codes) + ".";

                // The action log is written only after the transaction has committed.
                ClsMain.Instance.LogAction(
                    "عكس عملية مشروع",
                    result.Message + " — السبب: " + reason.Trim(),
                    SystemRecord.RecordLevel.Info,
                    "ProjectOperation.Reverse",
                    "Regs",
                    regHeadId.ToString(CultureInfo.InvariantCulture));
                return result;
            }
            catch (InvalidOperationException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex) || ex is ContractRuleException)
            {
                // User-facing validation and contract rule errors return their message as written.
                result.Message = ex.Message;
                return result;
            }
            catch (OperationCanceledException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                // A user-facing cancellation also returns its message.
                result.Message = ex.Message;
                return result;
            }
            catch (InvalidOperationException ex)
            {
                // Any other InvalidOperationException is logged with a reference, which is shown
                // in the message; other exception types propagate.
                string reference = DaqiqErrorHandling.LogException(ex, DaqiqErrorCategory.Accounting,
                    "ProjectOperationsService.Reverse", null, "project-operations", "reverse", null, null, null,
                    DaqiqErrorSeverity.Error);
                result.Message = "⚠️ لم يُنفَّذ العكس: " + ex.Message + " (مرجع: " + reference + ")";
                return result;
            }
        }

        /// <summary>
        /// تعديل مستند مرحّل: عكس الأصل + سند بديل في معاملة واحدة.
        /// </summary>
        /// <param name="originalRegHeadId">سند الأصل.</param>
        /// <param name="draft">المسودة المعدلة.</param>
        /// <param name="userId">المستخدم.</param>
        /// <param name="reason">سبب التعديل.</param>
        /// <param name="approverUserId">مسؤول الاعتماد.</param>
        public Result RepostAsEdit(int originalRegHeadId, Draft draft, int userId, string reason, int approverUserId)
        {
            // A null draft throws instead of returning a failed Result.
            if (draft == null)
                throw new ArgumentNullException(nameof(draft));

            Result result = new Result();

            try
            {
                ValidatePostingContext(reason, userId, approverUserId, "التعديل");
                RegHeadRecord head = TryLoadHead(originalRegHeadId);
                if (head == null)
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لم يُعثر على المستند الأصلي."));
                // Entries that are reversals or already reversed cannot be edited.
                if (head.IsReversal || !string.IsNullOrWhiteSpace(head.ReversedBy))
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("المستند مُلغى أو عكس قيده — لا يُعدّل."));
                // The kind cannot change on edit; a new kind needs a separate document.
                if (head.Kind != draft.Kind)
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا يجوز تغيير نوع العملية عند التعديل (من " + KindTitle(draft.Kind) + " إلى " + KindTitle(head.Kind) + ") — ألغِ المستند وسجِّل مستندًا جديدًا."));
                // A draft with no center takes the original's; any other center is refused.
                if (draft.CenterID <= 0)
                    draft.CenterID = head.CenterID;
                if (draft.CenterID != head.CenterID)
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا يجوز تغيير مركز التكلفة عند التعديل — ألغِ المستند وسجِّل مستندًا جديدًا."));

                // Same closed-project, open-date and permission checks as Reverse, but requiring
                // the Edit right.
                ValidateProjectCenterCanPost(head.CenterID);
                EnsureFiscalYearCanPost(head.Date);
                if (!PermissionService.Has(PermissionKey(head.Kind), PermAction.Edit))
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا صلاحية تعديل " + KindTitle(head.Kind) + " مرحّلة."));

                // The preview is computed with the original entry excluded from balances, so
                // replacing a bill does not count the original against itself.
                OperationPreview preview = PreviewForEdit(originalRegHeadId, draft);
                if (!preview.CanPost)
                {
                    result.Message = preview.BlockReason ?? "تعذر ترحيل العملية.";
                    return result;
                }
                foreach (string w in preview.Warnings)
                    result.Warnings.Add(w);

                // The replacement's own date must fall in an open year, and that year's ID is used
                // for the new entry and for revenue recognition.
                int fiscalYearId = new FiscalYear().EnsureOpenYearForDate(draft.Date.Date);
                Context context = LoadContext(draft.CenterID, draft.Date);
                Regs reg = BuildReg(draft, preview, context, fiscalYearId, userId);
                ProgressBillingDraft billing = draft as ProgressBillingDraft;
                string reasonText = reason.Trim() + " | المعتمد: " + approverUserId.ToString(CultureInfo.InvariantCulture);
                // Before the replacement is saved, the original lines are summarised for the audit
                // record.
                string before = Summary(head.Lines.Select(l => (l.AccountCode, l.Debit, l.Credit)));
                List<string> codes = new List<string>();
                string autoRevenueNote = null;

                // Reversal, replacement, links, milestone, revenue recognition and audit all share
                // one transaction, so a failure anywhere leaves the original entry untouched.
                _db.InTransaction((conn, tx) =>
                {
                    // The reversal is posted first, then the cost-center checks run on the
                    // replacement lines inside the same transaction.
                    PostReversalPair(head, userId, "تعديل — " + reasonText, conn, tx, codes);
                    ProjectCostCenterValidationService validation = new ProjectCostCenterValidationService(_db);
                    validation.EnsureCanPostRegsDetails(draft.CenterID, reg.Dt_Details);
                    validation.EnsureNoNewCostOnSuspendedProjects(
                        draft.CenterID,
                        preview.Lines.Select(l => (l.AccountID, l.Debit, l.Credit, (int?)l.CostCenterID)),
                        preview.RegHeadType);

                    // The entry is saved on the open connection and transaction.
                    reg.DatabaseAccess = _db;
                    reg.SaveManualRegInTransaction(false, conn, tx);

                    // Billing-log rows are linked to the replacement before the milestone is
                    // recorded against it.
                    if (billing != null)
                        UpdateBillingLinks(_db, draft.CenterID, draft.Date, reg.RegHeadID);

                    if (billing != null)
                    {
                        if (billing.MilestoneID.HasValue && billing.MilestoneID.Value > 0)
                        {
                            ContractOperationResult milestone = new ContractScheduleService(_db)
                                .RecordProgressBilling(
                                    billing.MilestoneID.Value,
                                    reg.RegHeadID,
                                    RoundMoney(billing.GrossAmount),
                                    userId);
                            if (!milestone.Success)
                                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("تعذر ربط فاتورة التقدم بعقد المشروع: " + milestone.Message));
                            foreach (string warning in milestone.Warnings)
                                result.Warnings.Add(warning);
                        }

                        // Unlike Post, revenue recognition here runs inside the transaction, and
                        // only when its preview for this center can post. Otherwise the block
                        // reason becomes a warning.
                        if (!billing.SuppressAutoRevenue)
                        {
                            ProjectRevenueRecognitionService revenueService = new ProjectRevenueRecognitionService(_db);
                            ProjectRevenueRecognitionService.PreviewLine revenuePreview = revenueService
                                .BuildPreview(draft.CenterID, draft.Date.Date)
                                .Lines.FirstOrDefault(l => l.CenterID == draft.CenterID);
                            if (revenuePreview != null && revenuePreview.CanPost)
                            {
                                ProjectRevenueRecognitionService.PostedRecognition posted = revenueService.PostRecognitionInTransaction(
                                    revenuePreview,
                                    draft.Date.Date,
                                    fiscalYearId,
                                    userId,
                                    conn,
                                    tx,
                                    null,
                                    null);
                                // The recognition code and the cumulative progress percentage are
                                // added to the success message.
                                autoRevenueNote = " ويُعترف بالإيراد تلقائيًا بسند " + posted.RegHeadCode
                                    + " (نسبة التقدم التراكمية " + revenuePreview.PercentUsed.ToString("0.##", CultureInfo.InvariantCulture) + "%).";
                            }
                            else if (revenuePreview != null)
                            {
                                result.Warnings.Add("الاعتراف التلقائي بالإيراد غير مُرحَّل: " + (revenuePreview.BlockReason ?? "لا يمكن اعتماده.") + " — راجع شاشة الاعتراف بإيرادات المشروع.");
                            }
                        }
                    }

                    // The audit text records the original lines, the replacement code and lines,
                    // the reason, the approver and all reversal codes.
                    string after = Summary(preview.Lines.Select(l => (l.AccountCode, l.Debit, l.Credit)));
                    new AuditTrailService(conn, tx).Log(
                        "ProjectOperationEdited",
                        "Regs",
                        reg.RegHeadID.ToString(CultureInfo.InvariantCulture),
                        "تعديل " + KindTitle(head.Kind) + " " + head.RegHeadCode
                        + " [" + before + "] ← " + reg.RegHeadCode + " [" + after + "] — السبب: " + reason.Trim()
                        + " — المعتمد: " + approverUserId.ToString(CultureInfo.InvariantCulture)
                        + " — القيود: " + string.Join("، ", codes),
                        userId,
                        fiscalYearId,
                        draft.CenterID);
                });

                result.Success = true;
                result.RegHeadId = reg.RegHeadID;
                result.RegHeadCode = reg.RegHeadCode;
                // The message lists the reversal codes and the replacement's code and total.
                result.Message = "تم تعديل " + head.RegHeadCode + " (" + string.Join("، ", codes)
                    + ") بسند " + KindArabicShort(draft.Kind) + " جديد بقيمة " + Money(preview.Total)
                    + " تحت السند رقم " + reg.RegHeadCode + "."
                    + (autoRevenueNote == null ? string.Empty : UiStrings.FieldSeparator() + autoRevenueNote);

                ClsMain.Instance.LogAction(
                    "تعديل عملية مشروع",
                    result.Message + " — السبب: " + reason.Trim(),
                    SystemRecord.RecordLevel.Good,
                    "ProjectOperation.Edit",
                    "Regs",
                    reg.RegHeadID.ToString(CultureInfo.InvariantCulture));
                return result;
            }
            catch (InvalidOperationException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex) || ex is ContractRuleException)
            {
                result.Message = ex.Message;
                return result;
            }
            catch (OperationCanceledException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (InvalidOperationException ex)
            {
                string reference = DaqiqErrorHandling.LogException(ex, DaqiqErrorCategory.Accounting,
                    "ProjectOperationsService.RepostAsEdit", null, "project-operations", "repost", null, null, null,
                    DaqiqErrorSeverity.Error);
                result.Message = "⚠️ لم يُنفَّذ التعديل: " + ex.Message + " (مرجع: " + reference + ")";
                return result;
            }
        }

        /// <summary>
        /// معاينة مسودة التعديل مع استبعاد سند الأصل من حساب الأرصدة.
        /// </summary>
        public OperationPreview PreviewForEdit(int originalRegHeadId, Draft draft)
        {
            if (draft == null)
                throw new ArgumentNullException(nameof(draft));
            // When the original cannot be found or is a reversal, a plain preview is returned with
            // nothing excluded.
            RegHeadRecord head = TryLoadHead(originalRegHeadId);
            if (head == null || head.IsReversal)
                return Preview(draft);

            RegHeadRecord previous = _editExclusion;
            // The exclusion is set for this one Preview call and the earlier value restored in
            // finally, so it never leaks into later previews, even on an exception.
            _editExclusion = head;
            try
            {
                return Preview(draft);
            }
            finally
            {
                _editExclusion = previous;
            }
        }

        /// <summary>
        /// يطرح أثر سند قائم من أرصدة السياق حتى تعكس فحوص المعاينة الرصيد بدونه.
        /// </summary>
        private void ApplyLedgerDelta(Context ctx, RegHeadRecord head)
        {
            // Resolves the same accounts that LoadContext and the builders use, so the right
            // balances are adjusted.
            ProjectLedgerAccounts accounts = ProjectLedgerAccounts.Resolve(_db);
            int advancesAccountId = ResolveProjectAccountId(ctx.CenterID, AdvancesAccountColumn, accounts.AdvancesReceived);
            int subAdvanceAccountId = GetDefaultAccountId(SubcontractorAdvancePurpose);

            foreach (RegHeadLineRecord line in head.Lines)
            {
                // delta is debit minus credit. Accounts that normally carry a credit balance add
                // it back, and the others subtract it. For example, an original advance receipt
                // credited advances 500, giving delta -500, so AdvancesBalance falls by 500. A
                // billing debit of 1000 to retention gives delta +1000, so
                // RetentionReceivableBalance falls by 1000.
                decimal delta = line.Debit - line.Credit;
                if (advancesAccountId > 0 && line.AccountID == advancesAccountId)
                    ctx.AdvancesBalance += delta;
                if (accounts.RetentionReceivable > 0 && line.AccountID == accounts.RetentionReceivable)
                    ctx.RetentionReceivableBalance -= delta;
                if (ctx.CustomerAccountID > 0 && line.AccountID == ctx.CustomerAccountID)
                    ctx.CustomerBalance -= delta;
                if (subAdvanceAccountId > 0 && line.AccountID == subAdvanceAccountId)
                    ctx.SubcontractAdvanceBalance -= delta;
                if (accounts.Billing > 0 && line.AccountID == accounts.Billing)
                    ctx.BilledToDate += delta;
            }
        }

        private static string Summary(IEnumerable<(string code, decimal debit, decimal credit)> lines)
        {
            // One item per line, joined by " | ": the account code followed by the debit and/or
            // credit amount, each prefixed with its one-letter Arabic marker.
            return string.Join(" | ", lines.Select(l => l.code
                + (l.debit > 0m ? " م " + Money(l.debit) : string.Empty)
                + (l.credit > 0m ? " د " + Money(l.credit) : string.Empty)));
        }

        #endregion

        #region حركات المشروع

        /// <summary>
        /// حركات المشروع: حركات المخزون من كشف المشروع وسطور صرف المواد، مع المستخدم ونوع العملية
        /// وحالة العكس لكل سند.
        /// </summary>
        /// <param name="centerId">مركز تكلفة المشروع.</param>
        /// <param name="dateFrom">من تاريخ (يوم).</param>
        /// <param name="dateTo">إلى تاريخ (يوم).</param>
        public List<ProjectMovement> LoadMovements(int centerId, DateTime dateFrom, DateTime dateTo)
        {
            // The center is required, and times of day are dropped. Reversed dates are swapped
            // rather than rejected.
            if (centerId <= 0)
                throw new ArgumentOutOfRangeException(nameof(centerId));
            dateFrom = dateFrom.Date;
            dateTo = dateTo.Date;
            if (dateTo < dateFrom)
            {
                DateTime swap = dateTo;
                dateTo = dateFrom;
                dateFrom = swap;
            }

            CultureInfo inv = CultureInfo.InvariantCulture;
            List<ProjectMovement> movements = new List<ProjectMovement>();

            // The project statement is filtered to the two material item names only; all other
            // ledger rows are ignored.
            DataTable ledger = new ProjectReportsDataService().LoadProjectStatement(centerId, dateFrom, dateTo);
            if (ledger != null)
            {
                bool hasSourceType = ledger.Columns.Contains("SourceDocType");
                bool hasStockKind = ledger.Columns.Contains("StockKind");

                foreach (DataRow row in ledger.Rows)
                {
                    string itemName = GetMovementText(row, "ItemName");
                    if (itemName != "مواد مرسلة إلى موقع المشروع" && itemName != "مواد مرجعة من موقع المشروع")
                        continue;

                    // Rows without an entry ID are skipped because they cannot be linked to a
                    // journal head.
                    int regHeadId = ledger.Columns.Contains("RegHeadID") && row["RegHeadID"] != DBNull.Value
                        ? Convert.ToInt32(row["RegHeadID"], inv)
                        : 0;
                    if (regHeadId <= 0)
                        continue;

                    decimal debitAmount = GetMovementDecimal(row, "DebitAmount");
                    decimal creditAmount = GetMovementDecimal(row, "CreditAmount");
                    decimal amount = GetMovementDecimal(row, "Amount");
                    string stockKind = hasStockKind ? GetMovementText(row, "StockKind") : string.Empty;

                    ProjectMovement m = new ProjectMovement
                    {
                        RegHeadId = regHeadId,
                        RegHeadCode = GetMovementText(row, "RegHeadCode"),
                        Date = row["DocumentDate"] == DBNull.Value ? dateTo : Convert.ToDateTime(row["DocumentDate"], inv),
                        Description = Coalesce(GetMovementText(row, "Notes"), stockKind),
                        KindCode = "stockOperation",
                        KindArabic = Coalesce(stockKind, "مخزون"),
                        QuantityText = string.Empty,
                        UserName = string.Empty
                    };
                    // For material sent to site, both sides give the net (debit minus credit);
                    // otherwise whichever side is non-zero is used. Material returned uses the
                    // row's own Amount, labelled by its source type when present.
                    if (itemName == "مواد مرسلة إلى موقع المشروع")
                    {
                        if (debitAmount != 0m && creditAmount != 0m)
                        {
                            m.Effect = "صافي الحركة المخزنية";
                            m.Amount = debitAmount - creditAmount;
                        }
                        else if (debitAmount != 0m)
                        {
                            m.Effect = "تكلفة / صرف مادة";
                            m.Amount = debitAmount;
                        }
                        else
                        {
                            m.Effect = "صرف مادة";
                            m.Amount = creditAmount;
                        }
                    }
                    else
                    {
                        m.Effect = Coalesce(hasSourceType ? GetMovementText(row, "SourceDocType") : string.Empty, "إعادة صرف / تصحيح صادرات");
                        m.Amount = amount;
                    }
                    movements.Add(m);
                }
            }

            // Only the first movement of each entry is kept for merging consumption lines into.
            Dictionary<int, ProjectMovement> byRegHead = new Dictionary<int, ProjectMovement>();
            foreach (ProjectMovement m in movements)
            {
                if (!byRegHead.ContainsKey(m.RegHeadId))
                    byRegHead[m.RegHeadId] = m;
            }

            // Consumption lines are grouped by entry ID. Lines with no entry are grouped by
            // invoice and day, for example invoice 42 gives "I42D" followed by the yyyyMMdd date.
            IEnumerable<IGrouping<string, ProjectItemConsumption>> stockGroups = new ProjectInsightsDataService()
                .LoadItemConsumption(centerId, 0, 0, dateFrom, dateTo, false)
                .GroupBy(l => l.RegHeadId <= 0
                    ? "I" + l.InvoiceId.ToString(inv) + "D" + l.Date.ToString("yyyyMMdd", inv)
                    : "R" + l.RegHeadId.ToString(inv));
            foreach (IGrouping<string, ProjectItemConsumption> g in stockGroups)
            {
                List<ProjectItemConsumption> list = g.ToList();
                ProjectItemConsumption first = list[0];

                // A single line shows its quantity and unit. Lines sharing a unit show the summed
                // quantity and the number of items; mixed units show only the item count.
                string qtyText = list.Count == 1
                    ? first.Quantity.ToString("0.###", inv) + UiStrings.FieldSeparator() + (first.UnitName ?? string.Empty).Trim()
                    : (list.All(l => string.Equals(l.UnitName ?? string.Empty, first.UnitName ?? string.Empty, StringComparison.Ordinal))
                        ? list.Sum(l => l.Quantity).ToString("0.###", inv) + UiStrings.FieldSeparator() + (first.UnitName ?? string.Empty).Trim() + " (" + list.Count.ToString(inv) + " أصناف)"
                        : list.Count.ToString(inv) + " صنفًا");

                // A single item also names its store. Several items list the first three names,
                // with an ellipsis when there are more.
                string describeText = list.Count == 1
                    ? (first.ItemName ?? string.Empty).Trim() + (string.IsNullOrWhiteSpace(first.StoreName) ? string.Empty : " — المخزن: " + first.StoreName)
                    : string.Join("، ", list.Take(3).Select(l => (l.ItemName ?? string.Empty).Trim())) + (list.Count > 3 ? "…" : string.Empty);

                string doc = KindShort(first.DocKind);

                ProjectMovement existing;
                // Consumption for an entry already in the ledger enriches that movement. Otherwise
                // a new item-only movement is added, costed at the sum of the lines.
                if (first.RegHeadId > 0 && byRegHead.TryGetValue(first.RegHeadId, out existing))
                {
                    existing.QuantityText = qtyText;
                    existing.InvoiceId = first.InvoiceId;
                    existing.InvoiceCode = first.InvoiceCode;
                    existing.KindCode = "materialIssue";
                    existing.KindArabic = doc;
                    // The description is replaced only when it is empty or merely repeats the kind
                    // label.
                    if (string.IsNullOrWhiteSpace(existing.Description) || existing.Description == existing.KindArabic)
                        existing.Description = describeText;
                }
                else
                {
                    movements.Add(new ProjectMovement
                    {
                        Date = first.Date,
                        KindCode = "materialIssue",
                        KindArabic = doc,
                        Effect = "صرف مادة",
                        Description = describeText,
                        Amount = list.Sum(l => l.TotalCost),
                        QuantityText = qtyText,
                        InvoiceId = first.InvoiceId,
                        InvoiceCode = first.InvoiceCode,
                        RegHeadId = first.RegHeadId,
                        RegHeadCode = first.RegHeadCode,
                        IsItemOnly = true,
                        UserName = string.Empty
                    });
                }
            }

            // Newest first, and for the same date, higher entry IDs first.
            AttachJournalContext(movements);
            return movements
                .OrderByDescending(m => m.Date)
                .ThenByDescending(m => m.RegHeadId)
                .ToList();
        }

        /// <summary>
        /// يُرجع البيان العربي القصير لمستند المخزون.
        /// </summary>
        /// <param name="value">نوع المستند.</param>
        /// <returns>البيان العربي المختصر.</returns>
        private static string KindShort(string value)
        {
            // Checks run in order and the first match wins; an unmatched value is returned
            // unchanged.
            if (string.IsNullOrWhiteSpace(value))
                return "مخزون";
            if (value.IndexOf("فاتورة مواد", StringComparison.Ordinal) >= 0)
                return "مخزون";
            if (value.IndexOf("مرتجع", StringComparison.Ordinal) >= 0)
                return "مرتجع مادة";
            if (value.IndexOf("طرف ثالث", StringComparison.Ordinal) >= 0)
                return "محاسبة مستودع الآخر";
            if (value.IndexOf(UiStrings.TaxInvoiceKeyword(), StringComparison.Ordinal) >= 0)
                return "فاتورة مبيعات";
            return value;
        }

        /// <summary>
        /// يُلحق بكل حركة مرتبطة بسند: المستخدم، نوع العملية، وسم الاعتراف بالإيراد، وحالة العكس.
        /// </summary>
        private void AttachJournalContext(List<ProjectMovement> movements)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // No database query is made when no movement is tied to an entry.
            List<int> regHeadIds = movements.Where(m => m.RegHeadId > 0).Select(m => m.RegHeadId).Distinct().ToList();
            if (regHeadIds.Count == 0)
                return;

            Dictionary<int, List<ProjectMovement>> byRegHead = new Dictionary<int, List<ProjectMovement>>();
            foreach (ProjectMovement m in movements.Where(m => m.RegHeadId > 0))
            {
                List<ProjectMovement> list;
                if (!byRegHead.TryGetValue(m.RegHeadId, out list))
                    byRegHead[m.RegHeadId] = list = new List<ProjectMovement>();
                list.Add(m);
            }

            // The ID list is built from integers and put inline in the IN clause; the marker is
            // bound as a parameter.
            string idList = string.Join(",", regHeadIds.Select(id => id.ToString(inv)));
            DataTable headRows = _db.GetData(
                "SELECT h.RegHeadID, h.SourceDocType, h.Notes, h.UserID, IFNULL(u.UserName, '') AS UserName, h.RevenueRunID, "
                + "(SELECT r.RegHeadCode FROM regs r WHERE r.Notes LIKE CONCAT('%', @marker, ' ', h.RegHeadCode, '%') "
                + "AND SUBSTRING(r.Notes, LOCATE(CONCAT(@marker, ' ', h.RegHeadCode), r.Notes) + CHAR_LENGTH(CONCAT(@marker, ' ', h.RegHeadCode)), 1) NOT REGEXP '[0-9A-Za-z]' "
                + "LIMIT 1) AS ReversedBy "
                + "FROM regs h LEFT JOIN users u ON u.UserID = h.UserID WHERE h.RegHeadID IN (" + idList + ");",
                new[] { new MySqlParameter("@marker", MySqlDbType.VarChar) { Value = ReversalNoteMarker } });

            foreach (DataRow row in headRows.Rows)
            {
                int regHeadId = Convert.ToInt32(row["RegHeadID"], inv);
                List<ProjectMovement> related;
                if (!byRegHead.TryGetValue(regHeadId, out related))
                    continue;

                string sourceDocType = GetMovementText(row, "SourceDocType");
                string notes = GetMovementText(row, "Notes");
                bool isReversal = ReversalMarkerRegex.IsMatch(notes);
                string reversedBy = row["ReversedBy"] == DBNull.Value ? null : GetMovementText(row, "ReversedBy");
                string revenueRun = row["RevenueRunID"] == DBNull.Value ? null : Convert.ToString(row["RevenueRunID"], inv);

                foreach (ProjectMovement m in related)
                {
                    m.SourceDocType = sourceDocType;
                    m.UserId = Convert.ToInt32(row["UserID"], inv);
                    m.UserName = GetMovementText(row, "UserName");

                    OperationKind kind;
                    // A project-operation type sets the kind and its title. Other heads keep
                    // material-issue labels, and only some known source types relabel the rest.
                    if (TryParseSourceDocType(sourceDocType, out kind))
                    {
                        m.OpKind = kind;
                        m.KindCode = sourceDocType;
                        m.KindArabic = KindTitle(kind);
                    }
                    else if (m.KindCode != "materialIssue")
                    {
                        if (string.Equals(sourceDocType, "Receipt", StringComparison.Ordinal))
                            m.KindArabic = "تحصيل";
                        else if (string.Equals(sourceDocType, "PeriodClosing", StringComparison.OrdinalIgnoreCase))
                            m.KindArabic = "إقفال فترة";
                        else if (string.Equals(sourceDocType, "OpeningBalance", StringComparison.OrdinalIgnoreCase))
                            m.KindArabic = Coalesce(m.KindArabic, "رصيد افتتاحي");
                    }

                    // A revenue run flags the movement, and labels it as revenue recognition only
                    // when it has no operation kind and is not a material issue.
                    if (revenueRun != null)
                    {
                        m.IsRevenueRun = true;
                        m.RevenueRunId = revenueRun;
                        if (!m.OpKind.HasValue && m.KindCode != "materialIssue")
                            m.KindArabic = "اعتراف بالإيراد";
                    }

                    // Reversal status overrides every earlier label and clears the operation kind.
                    if (isReversal)
                    {
                        m.IsReversal = true;
                        m.KindCode = "stockReversal";
                        m.KindArabic = "عكس حركة";
                        m.OpKind = null;
                    }

                    // The code of any reversing entry is attached to the original's movements.
                    if (!string.IsNullOrWhiteSpace(reversedBy))
                    {
                        m.IsReversed = true;
                        m.ReversedByCode = reversedBy;
                    }
                }
            }
        }

        private static string Coalesce(string value, string fallback)
        {
            // Whitespace-only values count as missing.
            if (!string.IsNullOrWhiteSpace(value))
                return value;
            return fallback ?? string.Empty;
        }

        private static string GetMovementText(DataRow row, string column)
        {
            // A missing column and a database null both read as empty text, so rows from either
            // source can be handled alike.
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return string.Empty;
            return Convert.ToString(row[column], CultureInfo.InvariantCulture);
        }

        private static decimal GetMovementDecimal(DataRow row, string column)
        {
            // A missing column or a database null reads as zero.
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0m;
            return Convert.ToDecimal(row[column], CultureInfo.InvariantCulture);
        }

        #endregion

        #region أدوات مشتركة

        private AccountRecord GetAccount(int accountId)
        {
            // Non-positive IDs return null without a query; ValidateAccount then reports the
            // account as missing.
            if (accountId <= 0)
                return null;
            AccountRecord cached;
            if (_accountCache.TryGetValue(accountId, out cached))
                return cached;

            DataTable dt = _db.GetData(
                "SELECT AccountCode, AccountName, AccountType, IsMain FROM Account WHERE AccountID = @id;",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = accountId } });
            if (dt.Rows.Count == 0)
                return null;

            DataRow row = dt.Rows[0];
            // Null code, name and type become empty strings, so callers can use StartsWith on Code
            // without a null check.
            AccountRecord account = new AccountRecord
            {
                Id = accountId,
                Code = Convert.ToString(row["AccountCode"]) ?? string.Empty,
                Name = Convert.ToString(row["AccountName"]) ?? string.Empty,
                Type = Convert.ToString(row["AccountType"]) ?? string.Empty,
                IsMain = Convert.ToInt32(row["IsMain"]) != 0
            };
            _accountCache[accountId] = account;
            return account;
        }

        private static string ValidateAccount(AccountRecord account, string label)
        {
            // Missing accounts and main (non-analytic) accounts are rejected with a message naming
            // the label.
            if (account == null)
                return label + " غير موجود.";
            if (account.IsMain)
                return label + " (" + account.Code + UiStrings.FieldSeparator() + account.Name + ") حساب رئيسي — اختر حسابًا تحليليًا.";
            return null;
        }

        private int ResolveWagesCreditAccount(WagesRow row, OperationPreview preview)
        {
            // Rows with no account return 0 silently; only a chosen but unusable account adds a
            // warning.
            if (row == null || row.AccountID <= 0)
                return 0;

            AccountRecord account = GetAccount(row.AccountID);
            string rowCaption = string.IsNullOrWhiteSpace(row.Description) ? "سطر أجر" : "سطر «" + row.Description.Trim() + "»";
            // The row's account must exist, be analytic and have a code under
            // AccruedWagesParentCode; otherwise the fallback accrual account is used.
            if (account == null || account.IsMain || !account.Code.StartsWith(AccruedWagesParentCode, StringComparison.Ordinal))
            {
                preview.Warnings.Add("حساب " + rowCaption
                    + (account == null
                        ? " غير موجود"
                        : " (" + account.Code + UiStrings.FieldSeparator() + account.Name + ") ليس حسابًا تحليليًا تحت 23264")
                    + " — سيُستخدم حساب المستحقات الاحتياطي.");
                return 0;
            }
            return account.Id;
        }

        private static string ValidateAccountType(AccountRecord account, string expectedType, string label, string kindLabel)
        {
            // A null account passes here because ValidateAccount reports it. The type comparison
            // ignores case.
            if (account != null && !string.Equals(account.Type, expectedType, StringComparison.OrdinalIgnoreCase))
                return label + " (" + account.Code + UiStrings.FieldSeparator() + account.Name + ") ليس من النوع المناسب لعملية "
                    + kindLabel + " — اختر حسابًا مناسبًا لعملية " + kindLabel + ".";
            return null;
        }

        private static string ValidatePercent(decimal percent, string label)
        {
            // 0 and 100 are both accepted.
            if (percent < 0m || percent > 100m)
                return label + " يجب أن تكون بين 0 و100.";
            return null;
        }

        private void AddLine(OperationPreview preview, int accountId, decimal debit, decimal credit, int centerId, string note)
        {
            // A missing account still gets a line, with empty code and a placeholder name, so the
            // preview can show it. Notes are cut to 480 characters.
            AccountRecord account = GetAccount(accountId);
            preview.Lines.Add(new Line
            {
                AccountID = accountId,
                AccountCode = account != null ? account.Code : string.Empty,
                AccountName = account != null ? account.Name : "حساب " + accountId.ToString(CultureInfo.InvariantCulture),
                Debit = debit,
                Credit = credit,
                CostCenterID = centerId,
                Note = note != null && note.Length > 480 ? note.Substring(0, 480) : note
            });
        }

        private int GetDefaultAccountId(string purposeKey)
        {
            // A negative or zero result from the posting settings is returned as 0, which every
            // caller treats as "not configured".
            int accountId = new PostingAccountSettingsService().ResolveAccount(purposeKey, 0, null);
            if (accountId <= 0)
                return 0;
            return accountId;
        }

        private int ResolveProjectAccountId(int centerId, string column, int fallbackAccountId)
        {
            // The column name is placed into the SQL text, so only the fixed column constant is
            // passed here. The project's value wins when positive, and the fallback is used
            // otherwise.
            object value = _db.ExecuteScalar(
                "SELECT `" + column + "` FROM `projectprofile` WHERE `CenterID` = @c LIMIT 1;",
                new[] { new MySqlParameter("@c", MySqlDbType.Int32) { Value = centerId } });
            int accountId = value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            if (accountId <= 0)
                return fallbackAccountId;
            return accountId;
        }

        private int FindAccountIdByCode(string code, string accountType)
        {
            // Needs both an exact code and a matching type; returns 0 when none exists.
            object value = _db.ExecuteScalar(
                "SELECT AccountID FROM Account WHERE AccountCode = @exact AND AccountType = @type LIMIT 1;",
                new[]
                {
                    new MySqlParameter("@exact", MySqlDbType.VarChar) { Value = code },
                    new MySqlParameter("@type", MySqlDbType.VarChar) { Value = accountType }
                });
            if (value != null && value != DBNull.Value)
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return 0;
        }

        private decimal ReadDebitMinusCredit(int centerId, int accountId)
        {
            // Sums debit minus credit for one account on this center, over posted entries only,
            // leaving out entries of type 7.
            object value = _db.ExecuteScalar(
                "SELECT IFNULL(SUM(d.Debit - d.Credit), 0) FROM regsdetails d JOIN regs h ON h.RegHeadID = d.RegHeadID "
                + "WHERE d.CostCenterID = @c AND d.AccountID = @acc AND h.RegHeadType <> " + 7.ToString(CultureInfo.InvariantCulture)
                + " AND " + PostedEntriesSqlFilter.Condition("h") + ";",
                new[]
                {
                    new MySqlParameter("@c", MySqlDbType.Int32) { Value = centerId },
                    new MySqlParameter("@acc", MySqlDbType.Int32) { Value = accountId }
                });
            if (value != null && value != DBNull.Value)
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            return 0m;
        }

        private DataTable QueryAccounts(string filter, MySqlParameter[] parameters)
        {
            // The filter is put into the SQL as written, so callers pass fixed conditions and bind
            // any user text as parameters.
            return _db.GetData(
                "SELECT AccountID, AccountCode, AccountName, AccountType FROM Account WHERE " + filter + " ORDER BY AccountCode;",
                parameters);
        }

        private static decimal RoundMoney(decimal value)
        {
            return ProjectMoneyRounding.Round(value);
        }

        /// <summary>عرض المبلغ مع إظهار الكسور الضرورية فقط.</summary>
        public static string Money(decimal value)
        {
            // Rounds with the project rounding rule first, then formats with at most two decimals
            // in the invariant culture. For example, 1234.5 gives "1234.5" and 1200 gives "1200".
            decimal rounded = RoundMoney(value);
            return rounded == Math.Truncate(rounded)
                ? rounded.ToString("0.##", CultureInfo.InvariantCulture)
                : rounded.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string Qty(decimal value)
        {
            // Formats quantities without the money rounding step. For example, 2.5 gives "2.5" and
            // 3 gives "3".
            return value == Math.Truncate(value)
                ? value.ToString("0.##", CultureInfo.InvariantCulture)
                : value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        #endregion

        #region الأنواع

        /// <summary>مسودة عملية مشروع.</summary>
        public abstract class Draft
        {
            /// <summary>
            /// Each subclass fixes its Kind, and Preview casts the draft by it.
            /// </summary>
            public abstract OperationKind Kind { get; }

            public int CenterID { get; set; }

            public string Notes { get; set; }

            /// <summary>
            /// New drafts are dated today unless the caller sets another date.
            /// </summary>
            public DateTime Date { get; set; } = DateTime.Today;
        }

        /// <summary>مسودة فاتورة تقدم العمل.</summary>
        public sealed class ProgressBillingDraft : Draft
        {
            public override OperationKind Kind => OperationKind.ProgressBilling;

            public decimal GrossAmount { get; set; }

            public decimal RetentionPercent { get; set; }

            public decimal AdvanceRecoveryPercent { get; set; }

            /// <summary>
            /// A positive value makes Post and RepostAsEdit record the billing against that
            /// contract milestone.
            /// </summary>
            public int? MilestoneID { get; set; }

            /// <summary>
            /// When true, no automatic revenue recognition follows the billing.
            /// </summary>
            public bool SuppressAutoRevenue { get; set; }
        }

        /// <summary>سطر أجور / مياومات.</summary>
        public sealed class WagesRow
        {
            public string Description { get; set; }

            public decimal Workers { get; set; }

            public decimal Days { get; set; }

            public decimal DailyRate { get; set; }

            public decimal Amount { get; set; }

            /// <summary>
            /// The accrual account for this row; used only when wages are not paid in cash.
            /// </summary>
            public int AccountID { get; set; }

            public decimal EffectiveAmount
            {
                get
                {
                    // When workers, days and rate are all positive, their product wins over
                    // Amount. For example, 3 workers × 2 days × 50 gives 300; if any of the three
                    // is zero, the typed Amount is used.
                    if (Workers > 0m && Days > 0m && DailyRate > 0m)
                        return Workers * Days * DailyRate;
                    return Amount;
                }
            }
        }

        /// <summary>مسودة أجور ومياومات.</summary>
        public sealed class WagesDraft : Draft
        {
            public override OperationKind Kind => OperationKind.Wages;

            public int CashAccountID { get; set; }

            public int AccrualAccountID { get; set; }

            public int WagesAccountID { get; set; }

            public List<WagesRow> Rows { get; } = new List<WagesRow>();

            /// <summary>
            /// New wages and expense drafts default to cash payment.
            /// </summary>
            public bool PaidInCash { get; set; } = true;
        }

        /// <summary>مسودة مصروف مباشر.</summary>
        public sealed class ExpenseDraft : Draft
        {
            public override OperationKind Kind => OperationKind.Expense;

            public int ExpenseAccountID { get; set; }

            public decimal Amount { get; set; }

            public int CashAccountID { get; set; }

            public int SupplierAccountID { get; set; }

            public bool PaidInCash { get; set; } = true;
        }

        /// <summary>مسودة فاتورة مقاول باطن.</summary>
        public sealed class SubcontractorBillDraft : Draft
        {
            public override OperationKind Kind => OperationKind.SubcontractorBill;

            public int SubcontractorAccountID { get; set; }

            public decimal GrossAmount { get; set; }

            public decimal RetentionPercent { get; set; }

            public decimal AdvanceRecovery { get; set; }

            public int CostAccountID { get; set; }

            public decimal WithholdingTaxPercent { get; set; }

            public decimal PenaltyAmount { get; set; }
        }

        /// <summary>مسودة قبض دفعة مقدمة.</summary>
        public sealed class AdvanceReceiptDraft : Draft
        {
            public override OperationKind Kind => OperationKind.AdvanceReceipt;

            public decimal Amount { get; set; }

            public int CashAccountID { get; set; }
        }

        /// <summary>مسودة تحصيل.</summary>
        public sealed class CollectionDraft : Draft
        {
            public override OperationKind Kind => OperationKind.Collection;

            public decimal Amount { get; set; }

            public int CashAccountID { get; set; }

            public bool ReleaseRetention { get; set; }
        }

        /// <summary>سطر قيد في المعاينة.</summary>
        public sealed class Line
        {
            public int AccountID { get; set; }

            public string AccountCode { get; set; }

            public string AccountName { get; set; }

            public decimal Debit { get; set; }

            public decimal Credit { get; set; }

            public int CostCenterID { get; set; }

            public string Note { get; set; }

            /// <summary>
            /// Trims spaces and dashes so that a line with no code or no name does not show a stray
            /// separator.
            /// </summary>
            public string AccountText => (AccountCode + UiStrings.PayTypeSeparator() + AccountName).Trim(' ', '-');

            public string DebitText => Debit > 0m ? Money(Debit) : string.Empty;

            public string CreditText => Credit > 0m ? Money(Credit) : string.Empty;
        }

        /// <summary>نتيجة المعاينة.</summary>
        public sealed class OperationPreview
        {
            /// <summary>
            /// Set only by Preview once every check passes.
            /// </summary>
            public bool CanPost { get; set; }

            public string BlockReason { get; set; }

            public int RegHeadType { get; set; }

            public string RegType { get; set; }

            /// <summary>
            /// Total is the sum of debits, which on a balanced entry equals the credits.
            /// </summary>
            public decimal Total => Lines.Sum(l => l.Debit);

            public List<Line> Lines { get; } = new List<Line>();

            public string PlainExplanation { get; set; } = string.Empty;

            public List<string> Warnings { get; } = new List<string>();
        }

        /// <summary>نتيجة الترحيل أو التعديل.</summary>
        public sealed class Result
        {
            public bool Success { get; set; }

            public string RegHeadCode { get; set; }

            public int RegHeadId { get; set; }

            public string Message { get; set; }

            public List<string> Warnings { get; } = new List<string>();
        }

        /// <summary>سياق المشروع وأرصدته.</summary>
        public sealed class Context
        {
            public int CenterID { get; set; }

            public string CenterCode { get; set; }

            public string CenterName { get; set; }

            public string Status { get; set; }

            public string StatusArabic { get; set; }

            /// <summary>
            /// Closed and suspended are compared without regard to case.
            /// </summary>
            public bool IsClosed => string.Equals(Status, "closed", StringComparison.OrdinalIgnoreCase);

            public bool IsSuspended => string.Equals(Status, "suspended", StringComparison.OrdinalIgnoreCase);

            public int CustomerAccountID { get; set; }

            public string CustomerName { get; set; }

            public string ContractNo { get; set; }

            public decimal ContractValue { get; set; }

            public int ContractID { get; set; }

            public decimal ContractRetentionPercent { get; set; }

            public decimal ContractAdvanceRecoveryPercent { get; set; }

            public decimal BilledToDate { get; set; }

            public decimal AdvancesBalance { get; set; }

            public decimal RetentionReceivableBalance { get; set; }

            public decimal CustomerBalance { get; set; }

            public decimal SubcontractAdvanceBalance { get; set; }

            public decimal CostIncurred { get; set; }

            public string RevenueMethod { get; set; }

            public decimal CompletionPercent { get; set; }

            /// <summary>
            /// Like AccountText, trims a leading or trailing separator when the code or name is
            /// missing.
            /// </summary>
            public string Caption => (CenterCode + UiStrings.PayTypeSeparator() + CenterName).Trim(' ', '-');

            public List<ContractBillingQueueItem> BillingQueue { get; } = new List<ContractBillingQueueItem>();
        }

        /// <summary>حركة في سجل حركات المشروع.</summary>
        public sealed class ProjectMovement
        {
            public DateTime Date { get; set; }

            public string SourceDocType { get; set; }

            /// <summary>
            /// Holds "stockOperation", "materialIssue", "stockReversal" or a project SourceDocType,
            /// depending on which step in LoadMovements and AttachJournalContext set it last.
            /// </summary>
            public string KindCode { get; set; }

            public string KindArabic { get; set; }

            public string Description { get; set; }

            public decimal Amount { get; set; }

            public string Effect { get; set; }

            public string QuantityText { get; set; }

            public int UserId { get; set; }

            public string UserName { get; set; }

            public int RegHeadId { get; set; }

            public string RegHeadCode { get; set; }

            public int InvoiceId { get; set; }

            public string InvoiceCode { get; set; }

            public bool IsReversed { get; set; }

            public string ReversedByCode { get; set; }

            public bool IsReversal { get; set; }

            public OperationKind? OpKind { get; set; }

            public bool IsItemOnly { get; set; }

            public bool IsRevenueRun { get; set; }

            public string RevenueRunId { get; set; }
        }

        /// <summary>
        /// A posted entry as read back by TryLoadHead: its head fields, the parsed kind, its
        /// reversal status and its lines in serial order.
        /// </summary>
        private sealed class RegHeadRecord
        {
            public int RegHeadID;
            public string RegHeadCode;
            public int RegHeadType;
            public DateTime Date;
            public int CenterID;
            public string SourceDocType;
            public string Notes;
            public OperationKind Kind;
            public bool IsReversal;
            public string ReversedBy;
            public List<RegHeadLineRecord> Lines = new List<RegHeadLineRecord>();
        }

        private sealed class RegHeadLineRecord
        {
            public int AccountID;
            public string AccountCode;
            public string AccountType;
            public decimal Debit;
            public decimal Credit;
            public string Notes;
        }

        /// <summary>
        /// Cached account fields; IsMain marks a non-analytic account that no line may use.
        /// </summary>
        private sealed class AccountRecord
        {
            public int Id;
            public string Code;
            public string Name;
            public string Type;
            public bool IsMain;
        }

        #endregion
    }
}
