/*
 * Runs the financial close of a project cost center. Check loads the center's ledger figures and
 * status log and builds a list of governance items. Close refuses to proceed while any blocking
 * item fails; otherwise it marks the project profile closed and writes a status-log row in one
 * InTransaction call. Reopen, allowed by either of two edit permissions, sets the project back to
 * active in the same way. Summary assembles the final settlement view with a cost breakdown by
 * kind, and TransferRetentionToCustomer posts a two-line journal entry that moves the retention
 * receivable balance to the customer account. Close and Reopen create no journal entries, and all
 * three actions write audit records after their main write.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Classes.Dto;
using RalveDor.Models;
using RalveDor.Permission;
namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// الإقفال والحوكمة المالية، والتسوية النهائية.
    /// </summary>
    public sealed class ProjectFinancialCloseService
    {
        /// <summary>القيد قُيّد عند الإقفال.</summary>
        public const string AuditActionClosed = "PROJECT_CLOSED";
        /// <summary>التسوية أعيد فتحها.</summary>
        public const string AuditActionReopened = "PROJECT_REOPENED";

        /// <summary>تحويل المحتجز للعميل بعد الإقفال.</summary>
        public const string AuditActionRetentionTransferred = "PROJECT_RETENTION_TO_CUSTOMER";
        private static readonly decimal Dust = 0.005m;
        /// <summary>
        /// Used as the as-of date so that ledger figures and cost breakdowns include every posting
        /// regardless of its date.
        /// </summary>
        private static readonly DateTime AllDates = new DateTime(9999, 12, 31);

        private readonly DatabaseAccess _db;
        public const string ActionTransferRetention = "TransferRetention";
        private readonly ProjectStatusLogService _log;
        public ProjectFinancialCloseService() : this(new DatabaseAccess())
        {
        }
        public ProjectFinancialCloseService(DatabaseAccess db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            // The status-log service shares this database access object, so checks and log writes
            // go through the same source.
            _log = new ProjectStatusLogService(_db);
        }

        /// <summary>
        /// بنود الحوكمة— تُعرض لتُجَيَّب أو تُدرك قبل التسوية.
        /// </summary>
        public ProjectCloseChecks Check(int centerId)
        {
            var checks = new ProjectCloseChecks { CenterId = centerId };
            var asOf = AllDates;
            // Whether the log table exists is itself a check item, and it also decides below
            // whether completion and closing entries can be read at all.
            var tableReady = _log.TableExists();
            Add(checks, "TABLE", "جدول السجل", tableReady,
                tableReady ? "جدول sys_acc_project_log موجود." : ProjectStatusLogService.MissingTableMessage);
            // Only the first returned row is used. If there is none, a single failing ROW item is
            // added and the method returns early with Figures still null, which Close turns into
            // an error.
            var f = RalveDor.Classes.ProjectLedgerFigures.Load(_db, asOf, centerId).FirstOrDefault();
            if (f == null)
            {
                Add(checks, "ROW", "وجود بيانات", false,
                    "لا يوجد مركز كلفة يطابق المعرف.", null, "عرض بيانات المركز");
                return checks;
            }
            checks.Figures = f;
            checks.CenterName = f.Caption;
            checks.IsClosed = f.IsClosed;
            // Without the table, a fresh ProjectCompletionState is used, so completion comes from
            // its defaults and the CLOSED detail shows no closing date.
            var state = tableReady ? _log.ReadState(centerId) : new ProjectCompletionState();
            checks.IsCompleted = state.IsCompleted;
            // Passes only while the ledger figures say the project is not closed. When it is
            // closed, the detail adds the date of the closing log entry if one exists.
            Add(checks, "CLOSED", "التسوية غير مُقفلة حالياً", !f.IsClosed,
                f.IsClosed
                    ? "المشروع مُقفل منذ "
                        + (state.ClosedEntry != null ? " " + DaqiqFormats.FormatDate(state.ClosedEntry.CreatedAt)
                            : string.Empty) + " — لا يُقفل مرتين."
                    : "الحالية: " + ProjectProfileService.ProjectStatusToArabic(f.Status) + ".");
            // Completion is reported but set non-blocking, so a missing completion entry does not
            // stop Close. CompletionEntry is dereferenced whenever IsCompleted is true, so the
            // state must supply it in that case.
            Add(checks, "COMPLETED", "وُثّق الاستكمال", state.IsCompleted,
                state.IsCompleted
                    ? "استُكمل بتاريخ " + DaqiqFormats.FormatDate(state.CompletionEntry.CreatedAt) + "."
                    : "لم تُوثَّق نقلة «مستكمل» في السجل.", state.IsCompleted ? null : "سجل الحالة",
                "سجل الحالة").Blocking = false;
            // The balance overload passes when the absolute balance is under 0.005. For example, a
            // WIP balance of 0.004 passes, while 12.5 fails and its detail shows the formatted
            // balance.
            Add(checks, "NO_WIP", "لا بقايا أعمال تحت التنفيذ", f.WipBalance,
                "الأعمال تحت التنفيذ رصيد لا بقايا للأصول: مُستهلك في بند التكلفة الذي يتفرع عنه.",
                "تفكيك التكلفة");
            // When the contract asset is carried on the customer account, the item is fed zero and
            // passes. Otherwise the contract asset balance itself must be under 0.005.
            Add(checks, "NO_CA", "لا فوترة زائدة", f.ContractAssetOnCustomerAccount ? 0m : f.ContractAssetBalance,
                "أُفوتر أكثر مما أُنجز — يُفاتَر قبل الإقفال.", "الفواتير");
            Add(checks, "NO_BILLING", "لا استئمان فوترة مفتوح", f.BillingBalance,
                "تُقيَّد المستخلصات والحسميات من الفوترة بالصافي؛ إنجاز الفوترة أو تسويتها بقيد.",
                "التسوية والفوترة");
            Add(checks, "NO_ADVANCES", "لا سلف متبقية", f.AdvancesBalance,
                "السلف تُطفأ بالحسم أو تُرد أو تُشطب.", "سجل سلف الموردين");
            // Retention and customer balances use the bool overload with their own threshold, so
            // the detail can show the amount and a hint. The sign does not matter: -10 fails just
            // as 10 does.
            Add(checks, "NO_RETENTION", "صفّي المحتجز", Math.Abs(f.RetentionReceivableBalance) < 0.005m,
                Math.Abs(f.RetentionReceivableBalance) < 0.005m
                                ? "لا محتجز."
                                : "محتجز " + DaqiqFormats.FormatMoney(f.RetentionReceivableBalance, 0) + " — يُحصّل منفصلاً.",
                Math.Abs(f.RetentionReceivableBalance) < 0.005m ? null : "حصّل المحتجز من العميل",
                "حصّل المحتجز");
            // Like COMPLETED, a customer balance is shown but marked non-blocking.
            Add(checks, "CUSTOMER", "لا رصيد للعميل", Math.Abs(f.CustomerBalance) < 0.005m,
                Math.Abs(f.CustomerBalance) < 0.005m
                                ? "مُصفّى."
                                : "الرصيد " + DaqiqFormats.FormatMoney(f.CustomerBalance, 0)
                                    + " — قيد التسوية لا يمس الذمة، أي تفاوت بين سجل الفواتير والذمة حقيقي.",
                Math.Abs(f.CustomerBalance) < 0.005m ? null : "تسديد أو مذكرة عميل",
                "مذكرة دائنة للعميل").Blocking = false;
            Add(checks, "NO_LOSS_PROVISION", "لا مخصص خسارة منسابية", f.LossProvisionBalance,
                "تُحسب/تُسوّى من التسوية قبل الإقفال؛ المخصّص لمدة قد تمسك عندها.", "التسوية والفوترة");
            // A count above zero states how many invoice postings lack a parent journal entry.
            var orphans = OrphanPostingCount(centerId);
            Add(checks, "NO_ORPHAN", "لا قيود يتيمة", orphans == 0,
                orphans == 0 ? "كل قيود الوجوه مربوطة بقيد يومية." : orphans + " قيد بلا قيد يومية أب.");
            return checks;
        }

        /// <summary>بند رصيد: يسلم إن كان الرصيد دون الفلس، وإلا يُعرض الرصيد مع التفصيل.</summary>
        private static void Add(ProjectCloseChecks checks, string code, string title, decimal balance, string detail, string hook)
        {
            // This rule is shared by every balance item. A failing item's detail doubles as its
            // suggested action, and the hook reaches the inner Add, which drops it for passed
            // items.
            var ok = Math.Abs(balance) < 0.005m;
            Add(checks, code, title, ok, ok ? "الرصيد صفر." : "الرصيد " + DaqiqFormats.FormatMoney(balance, 0) + " — " + detail + ".", ok ? null : detail, hook);
        }

        /// <summary>يضيف بنداً إلى القائمة ويعيده؛ الرابط لا يُعطى إلا للبند الفاشل.</summary>
        private static ProjectCompletionCheck Add(ProjectCloseChecks checks, string code, string title, bool passed, string detail, string action = null, string hook = null)
        {
            // Returns the new item so callers can change Blocking after it has been added to the
            // list.
            var f = new ProjectCompletionCheck { Code = code, Title = title, Passed = passed, Detail = detail, SuggestedAction = action, ActionHook = passed ? null : hook };
            checks.Items.Add(f);
            return f;
        }

        private int OrphanPostingCount(int centerId)
        {
            // Counts the center's invoice posting rows whose RegHeadID is 0, with an extra clause
            // from PostedEntriesSqlFilter appended to the filter. The center id is bound as a
            // typed parameter.
            var value = _db.ExecuteScalar("SELECT COUNT(*) FROM sys_acc_customer_invoice_posting WHERE CCT_ID = @p" + PostedEntriesSqlFilter.NotEffectiveClause("sys_acc_customer_invoice_posting") + " AND RegHeadID = 0", new[] { new MySqlParameter("@p", MySqlDbType.Int32) { Value = centerId } });
            // A null or DBNull result counts as zero orphans.
            return value != null && value != DBNull.Value ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>الخلاصة النهائية بالصورة الكاملة (تشمل السجل).</summary>
        public ProjectFinalSummary Summary(int centerId)
        {
            return Summary(centerId, AllDates);
        }
        public ProjectFinalSummary Summary(int centerId, DateTime asOf)
        {
            var f = RalveDor.Classes.ProjectLedgerFigures.Load(_db, asOf, centerId).FirstOrDefault();
            if (f == null)
            {
                // Unlike Check, which returns a failing item, a missing center here is thrown as
                // an exception wrapped by MarkUserFacing.
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا يوجد مركز كلفة يطابق المعرف."));
            }
            // Copies the ledger figures field by field, taking FinalCost from CostIncurred and
            // ResultInLedger from ProfitToDate. MarginPercent is profit over revenue to two
            // places, or zero when revenue is zero; for example, profit 150 on revenue 1000 gives
            // 15.00.
            var summary = new ProjectFinalSummary
            {
                CenterId = centerId,
                CenterCode = f.CenterCode,
                CenterName = f.CenterName,
                CustomerName = f.CustomerName,
                ContractNo = f.ContractNo,
                Status = f.Status,
                IsClosed = f.IsClosed,
                StartDate = f.StartDate,
                EndDate = f.EndDate,
                FirstActivityDate = f.FirstActivityDate,
                LastActivityDate = f.LastActivityDate,
                ContractValue = f.ContractValue,
                EstimatedTotalCost = f.EstimatedTotalCost,
                FinalCost = f.CostIncurred,
                Revenue = f.ContractRevenue,
                Profit = f.GrossProfitToDate,
                MarginPercent = f.ContractRevenue == 0m ? 0m : Math.Round(f.GrossProfitToDate / f.ContractRevenue * 100m, 2, MidpointRounding.AwayFromZero),
                CompletionPercent = f.CompletionPercent,
                Billed = f.BilledToDate,
                Collected = f.CollectionsToDate,
                CustomerBalance = f.CustomerBalance,
                Retention = f.RetentionReceivableBalance,
                Advances = f.AdvancesBalance,
                MaintenanceProvision = f.MaintenanceProvisionBalance,
                LossProvision = f.LossProvisionBalance,
                ProvisionsNet = f.ProvisionsNet,
                IncidentalRevenue = f.IncidentalRevenue,
                ResultInLedger = f.ProfitToDate,
                WipBalance = f.WipBalance,
                ContractAssetBalance = f.ContractAssetBalance,
                BillingBalance = f.BillingBalance,
                Figures = f
            };
            // Without the table, the log-based fields keep their defaults: an empty StatusLog,
            // IsCompleted false and no dates.
            if (_log.TableExists())
            {
                summary.StatusLog.AddRange(_log.Load(centerId));
                var state = _log.ReadState(centerId);
                summary.IsCompleted = state.IsCompleted;
                summary.CompletedOn = state.CompletionEntry == null ? (DateTime?)null : state.CompletionEntry.CreatedAt.Date;
                // Prefers the date of the closing log entry. It falls back to the ledger's
                // ClosedOn only when the figures say the project is closed, and is null otherwise.
                summary.ClosedOn = state.ClosedEntry != null ? state.ClosedEntry.CreatedAt.Date : (f.IsClosed ? f.ClosedOn : null);
            }
            // Percentages are taken against CostIncurred rather than the sum of the breakdown
            // rows, so they need not add up to 100.
            summary.CostByKind.AddRange(LoadCostByKind(centerId, asOf, f.CostIncurred));
            return summary;
        }

        /// <summary>
        /// تفكيك التكلفة حسب الطبيعة مرتّباً تنازلياً بالمبلغ؛ عمال القطعة ضمن الأجور.
        /// </summary>
        public List<ProjectCostKind> LoadCostByKind(int centerId, DateTime asOf, decimal total)
        {
            var f = new List<ProjectCostKind>();
            // Only the first row of the dashboard query is used.
            var costs = ProjectDashboardDataService.LoadCostByKind(_db, centerId, asOf).FirstOrDefault();
            if (costs == null)
            {
                // يبقى فارغاً — لا تُخترَع صفوف.
                return f;
            }
            Add(f, "الأجور (بما فيها عمال القطعة)", costs.Wages, total);
            Add(f, "المواد", costs.Materials, total);
            Add(f, "مقاولون من الباطن", costs.Subcontractors, total);
            Add(f, "تشغيل ومصاريف أخرى", costs.Other, total);
            // Sorted descending so the largest cost kind comes first; kinds with a zero amount
            // were already skipped by Add.
            return f.OrderByDescending(item => item.Amount).ToList();
        }
        /// <summary>صف يحسب نسبته من الإجمالي، إلا إن كان صفراً — لا يظهر أصلاً.</summary>
        private static void Add(List<ProjectCostKind> f, string kind, decimal amount, decimal total)
        {
            // Amounts under 0.005 in absolute value produce no row at all.
            if (Math.Abs(amount) < 0.005m)
            {
                return;
            }
            // Percent is the amount over the given total to one place, or zero when the total is
            // zero; for example, 333 of 1000 gives 33.3.
            f.Add(new ProjectCostKind
            {
                Kind = kind,
                Amount = amount,
                Percent = total == 0m ? 0m : Math.Round(amount / total * 100m, 1, MidpointRounding.AwayFromZero)
            });
        }

        /// <summary>
        /// الإقفال المالي: لا يُنشئ قيوداً؛ يشترط سلامة البنود الحرجة ويُوثَّق في سجل الحالة.
        /// </summary>
        public ProjectCloseResult Close(int centerId, int userId, string notes)
        {
            // Creates the log table if needed before running Check, so the TABLE item passes and
            // the insert below has a table to write to.
            _log.EnsureTable();
            var checks = Check(centerId);
            if (checks.Figures == null)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا يوجد مركز كلفة يطابق المعرف."));
            }
            if (checks.IsClosed)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("المشروع مُقفل ماليًا بالفعل."));
            }
            // Only failed items still marked blocking stop the close, and every one of them is
            // listed in the error message, one per line.
            var failures = checks.BlockingFailures.ToList();
            if (failures.Count > 0)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا يُقفل المشروع، لا تزال هناك بنود مفتوحة:" + Environment.NewLine + string.Join(Environment.NewLine, failures.Select(f => "• " + f.Title + ": " + f.Detail)) + Environment.NewLine + "يمكن الإقفال بعذر مباشر موثّق إن كان زبون العميل، والعقد لا يقود عذراً حيث كان.."));
            }
            // Combines the user's trimmed notes, if any, with the contract value, cost and
            // recorded gross profit. The note goes into the log row and both audit records.
            var note = "إقفال مالي: " + (string.IsNullOrWhiteSpace(notes) ? string.Empty : " — " + notes.Trim())
            + " — القيمة " + DaqiqFormats.FormatMoney(checks.Figures.ContractValue, 0)
            + " — التكلفة " + DaqiqFormats.FormatMoney(checks.Figures.CostIncurred, 0)
                + " — الربح المُسجّل " + DaqiqFormats.FormatMoney(checks.Figures.GrossProfitToDate, 0);
            var result = new ProjectCloseResult();
            // The profile status change and the status-log insert run inside one InTransaction
            // call. The insert uses the supplied connection and transaction, and its id becomes
            // LogID.
            _db.InTransaction((connection, transaction) =>
            {
                var profile = new ProjectProfileService(_db);
                var data = profile.LoadProjectProfile(centerId);
                data.ProjectStatus = ProjectProfileService.ProjectStatusClosed;
                profile.EnsureProjectProfileState(centerId, "Projects", checks.Figures.CenterCode, checks.Figures.CenterName, false, data);
                result.LogID = ProjectStatusLogService.Insert(connection, transaction, centerId, ProjectProfileService.ProjectStatusClosed, ProjectProfileService.ProjectStatusClosed,
                                        null, checks.Figures.ContractValue, note, userId);
            });
            // The audit records are written only after InTransaction returns.
            ClsMain.Instance.LogAction(AuditActionClosed, note + " — " + checks.Figures.Caption, SystemRecord.RecordLevel.Info,
                       "Projects", "ProjectFinancialClose", centerId.ToString(CultureInfo.InvariantCulture));
            new AuditTrailService(_db).Log(AuditActionClosed, "ProjectFinancialClose", centerId.ToString(CultureInfo.InvariantCulture), note, userId: userId, costCenterId: centerId);
            result.Success = true;
            result.Message = "أُقفل المشروع «" + checks.Figures.Caption + "» ماليًا.";
            return result;
        }

        /// <summary>صلاحية إعادة الفتح: تعديل المشاريع أو تعديل القيود المرحّلة.</summary>
        public bool CanReopen()
        {
            // Either permission is enough on its own.
            return PermissionService.Has(PermissionCatalog.Projects, PermAction.Edit)
                || PermissionService.Has(PermissionCatalog.PostedEntries, PermAction.Edit);
        }

        /// <summary>
        /// إعادة فتح مشروع مُقفل: يعود إلى الحالة النشطة ويُوثَّق ذلك في سجل الحالة.
        /// </summary>
        public ProjectCloseResult Reopen(int centerId, int userId, string reason)
        {
            // Permission is checked after the table is ensured. Reopen does not run Check again.
            _log.EnsureTable();
            if (!CanReopen())
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("صلاحية إعادة فتح التسوية غير متاحة لهذا الحساب."));
            }
            var f = RalveDor.Classes.ProjectLedgerFigures.Load(_db, AllDates, centerId).FirstOrDefault();
            if (f == null)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا يوجد مركز كلفة يطابق المعرف."));
            }
            // Only a project that the ledger figures report as closed can be reopened.
            if (!f.IsClosed)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("المشروع غير مُقفل."));
            }
            var note = "إعادة فتح المشروع:"
            + (string.IsNullOrWhiteSpace(reason) ? string.Empty : " — " + reason.Trim());
            var result = new ProjectCloseResult();
            _db.InTransaction((connection, transaction) =>
            {
                var profile = new ProjectProfileService(_db);
                var data = profile.LoadProjectProfile(centerId);
                data.ProjectStatus = ProjectProfileService.ProjectStatusActive;
                profile.EnsureProjectProfileState(centerId, "Projects", f.CenterCode, f.CenterName, false, data);
                // Records Active as the new status with "Reopened" as the second status value and
                // no amount, unlike Close, which records the contract value.
                result.LogID = ProjectStatusLogService.Insert(connection, transaction, centerId, ProjectProfileService.ProjectStatusActive,
                            "Reopened", null, null, note, userId);
            });
            ClsMain.Instance.LogAction(AuditActionReopened, note + " — " + f.Caption, SystemRecord.RecordLevel.Info, "Projects", "ProjectFinancialClose", centerId.ToString(CultureInfo.InvariantCulture));
            new AuditTrailService(_db).Log(AuditActionReopened, "ProjectFinancialClose", centerId.ToString(CultureInfo.InvariantCulture), note, userId: userId, costCenterId: centerId);
            result.Success = true;
            result.Message = "أُعيد فتح التسوية «" + f.Caption + "».";
            return result;
        }
        /// <summary>
        /// يحوّل رصيد محتجزات المشروع إلى ذمة العميل بقيد يومية.
        /// </summary>
        public ProjectCloseResult TransferRetentionToCustomer(int centerId, int userId)
        {
            // Loads the current figures across all dates. A closed project takes no new postings.
            var f = RalveDor.Classes.ProjectLedgerFigures.Load(_db, AllDates, centerId).FirstOrDefault();
            if (f == null)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا يوجد مركز كلفة يطابق المعرف."));
            }
            if (f.IsClosed)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("المشروع مُقفل — لا تُسجَّل حركة جديدة."));
            }
            // Rounded to three places before the test, and zero or negative balances are refused.
            // For example, 1234.5678 becomes 1234.568, which is the amount on both journal lines.
            var balance = Math.Round(f.RetentionReceivableBalance, 3, MidpointRounding.AwayFromZero);
            if (balance < 0.005m)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا توجد محتجزات لهذا المشروع."));
            }
            // The customer account must be set and positive. After that, the retention receivable
            // account must also resolve to a positive id.
            if (!(f.CustomerAccountId.HasValue && f.CustomerAccountId.Value > 0))
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لم يُربط عميل بظيرة العقد."));
            }
            var accounts = ProjectLedgerAccounts.Resolve(_db);
            if (accounts.RetentionReceivable <= 0)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا يوجد حساب محتجزات عميل في شجرة الحسابات."));
            }
            // The entry is dated today, in a fiscal year opened for today's date, rather than at
            // any project date.
            var fiscalYearId = new FiscalYear().EnsureOpenYearForDate(DateTime.Today);
            var regs = new Regs
            {
                RegHeadType = 3,
                CreatedDate = DateTime.Today,
                FiscalYearID = fiscalYearId,
                UserID = userId,
                RegHeadStatus = BondStatus.Unreviewed,
                CostCenterID = centerId,
                RegHeadNotes = "تحويل محتجزات المشروع «" + f.CenterName + "» إلى ذمة العميل: " + DaqiqFormats.FormatMoney(balance, 0) + "."
            };
            regs.InitializeDetailsTable();
            // Debits the customer and credits retention receivable with the same rounded balance,
            // so the entry balances. Both lines carry the center code and id.
            AddLine(regs, 1, f.CustomerAccountId.Value, balance, 0m, "تحويل محتجزات «" + f.CenterName, f.CenterCode, centerId);
            AddLine(regs, 2, accounts.RetentionReceivable, 0m, balance, "تحويل محتجزات «" + f.CenterName, f.CenterCode, centerId);
            // Validates the detail rows against the cost center before SaveManualReg. RegHeadCode
            // and RegHeadID are read only after the save.
            new ProjectCostCenterValidationService(_db).EnsureCanPostRegsDetails(centerId, regs.Dt_Details);
            regs.SaveManualReg(false);

            var note = "تحويل محتجزات المشروع «" + f.Caption + "» إلى ذمة العميل: "
                + DaqiqFormats.FormatMoney(balance, 0) + ". القيد: " + regs.RegHeadCode;
            ClsMain.Instance.LogAction("تحويل المحتجزات إلى العميل", note, SystemRecord.RecordLevel.Info, "Accounting", "Regs", regs.RegHeadID.ToString(CultureInfo.InvariantCulture));
            new AuditTrailService(_db).Log(AuditActionRetentionTransferred, "Regs", regs.RegHeadID.ToString(CultureInfo.InvariantCulture), note, userId: userId, fiscalYearId: fiscalYearId, costCenterId: centerId);
            var result = new ProjectCloseResult();
            result.Success = true;
            result.RegHeadCode = regs.RegHeadCode;
            result.Message = "حُوِّلت محتجزات المشروع " + DaqiqFormats.FormatMoney(balance, 0) + " إلى ذمة العميل. القيد رقم " + regs.RegHeadCode + ".";
            return result;
        }
        private static void AddLine(Regs regs, int line, int accountId, decimal debit, decimal credit, string detail, string centerCode, int centerId)
        {
            // Needs InitializeDetailsTable to have run so that Dt_Details has these columns. The
            // line number goes into GroupingLevelNumber, and a null center code is stored as an
            // empty string.
            var row = regs.Dt_Details.NewRow();
            row["Acc_ID"] = accountId;
            row["RegDetailDebit"] = debit;
            row["RegDetailCredit"] = credit;
            row["RegDetailNotes"] = detail;
            row["FieldType"] = "CC";
            row["GroupingLevelNumber"] = line;
            row["FieldCodeDetail"] = centerCode ?? string.Empty;
            row["CostCenterID"] = centerId;
            regs.Dt_Details.Rows.Add(row);
        }
    }
}
