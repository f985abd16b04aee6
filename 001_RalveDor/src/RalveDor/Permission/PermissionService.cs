/*
 * Caches the signed-in user's PermissionRecord for each form, keyed by normalized form name, and
 * answers Has/For queries from that cache. Every query first calls EnsureReloadForCurrentUser. It
 * reloads when the signed-in user differs from the cached one. Otherwise, at most once per
 * DaqiqPermissionRevision.CheckInterval, it compares the shared revision number with the one
 * loaded, and reloads on a difference. LoadForUser seeds a default record per known form and
 * applies role rows, then user rows. It grants everything for role 1 and finally stamps the role's
 * numeric limits onto each record. InvalidateCache also bumps the shared revision so other
 * stations reload; InvalidateUserCache only clears local state.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Collections.Concurrent;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using PermissionPersistence;

namespace RalveDor.Permission
{
    // ─── خدمة الصلاحيات: تحميل صلاحيات المستخدم الحالي وتخزينها مؤقتاً والتحقق منها ───
    public static class PermissionService
    {
        private const int AdminRoleId = 1;

        /// <summary>Default of the journal approval setting for users without posting rights: enabled.</summary>
        public const string RequireApprovalForNonPostersDefault = "1";

        private static readonly object RepoSync = new object();
        private static PermissionRepository _repo;
        static readonly Dictionary<string, PermissionRecord> Cache =
            new Dictionary<string, PermissionRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// -1 means nothing is loaded. With no signed-in user the current id is also -1, so the
        /// cache then takes the throttled revision path instead of loading at once.
        /// </summary>
        static int _cachedUserId = -1;
        /// <summary>
        /// Set when a load throws and cleared by the next successful load; while set, the admin
        /// check and the cost-center check both answer false.
        /// </summary>
        private static bool _permissionsLoadFailed;

        /// <summary>
        /// رقم مراجعة الصلاحيات (<see cref="RalveDor.Permission.DaqiqPermissionRevision"/>) المحمّلة داخل
        /// <see cref="Cache"/> حالياً. -1 = لم تُحمّل مراجعة بعد لهذه الجلسة.
        /// </summary>
        static long _loadedRevision = -1;

        /// <summary>
        /// هل المستخدم الحالي من دور الإدارة العليا بعد تحميل صلاحياته بنجاح.
        /// </summary>
        public static bool IsCurrentUserAdministrator
        {
            get
            {
                EnsureReloadForCurrentUser();
                // Role 1 counts as administrator only when permissions loaded without failure for
                // this same user id.
                return Auth.CurrentUser != null
                    && !_permissionsLoadFailed
                    && _cachedUserId == Auth.CurrentUser.UserID
                    && (Auth.CurrentUser.RoleID ?? 0) == AdminRoleId;
            }
        }

        private static PermissionRepository Repo
        {
            get
            {
                // The repository is created lazily under RepoSync, and ResetRepository drops it,
                // so the next access builds a fresh one.
                lock (RepoSync)
                {
                    if (_repo == null) _repo = new PermissionRepository();
                    return _repo;
                }
            }
        }

        /// <summary>
        /// Registered in the static constructor as the DaqiqDatabaseContext reset hook; it also
        /// clears the user cache so records from the old repository are not reused.
        /// </summary>
        private static void ResetRepository()
        {
            lock (RepoSync) _repo = null;
            InvalidateUserCache();
        }

        public static bool LoadFailed => _permissionsLoadFailed;

        static PermissionService()
        {
            DaqiqDatabaseContext.Register(nameof(PermissionService), ResetRepository);
        }

        /// <summary>
        /// When greater than zero, this overrides the user's own role in ResolveCurrentRoleId.
        /// </summary>
        public static int CurrentRoleId { get; set; }

        /// <summary>
        /// سياسة الدور الحالية المخزنة مؤقتاً.
        /// </summary>
        public static RolePolicy CurrentRolePolicyObj { get; set; }

        /// <summary>
        /// جدول الصلاحيات التفصيلية لمستخدم الجلسة الحالي من مصدر قاعدة البيانات.
        /// يستخدم في واجهات الإدارة دون حالة متبقية بين المستخدمين.
        /// </summary>
        public static DataTable CurrentUserPermissions { get; set; }

        /// <summary>
        /// حدود الدور الحالي المحمّلة مع الصلاحيات.
        /// </summary>
        public static (decimal pctLine, decimal pctInvoice,
               decimal priceChg, decimal expPct,
               decimal giftLimit, int backdateDays,
               int editLockMin) CurrentPolicy { get; private set; }

        /// <summary>
        /// سياسة الدور الحالية من قاعدة البيانات. تُقرأ مرة وتحفظ في الـ cache
        /// إلى أن يتغير الدور أو تُلغى حالة الصلاحيات.
        /// </summary>
        public static RolePolicy CurrentRolePolicy
        {
            get
            {
                // Loaded only once; ReloadPolicy or SetCurrentPolicy(null) forces the next read to
                // query the repository again.
                if (CurrentRolePolicyObj == null)
                {
                    int roleId = ResolveCurrentRoleId(CurrentUserId());
                    CurrentRolePolicyObj = Repo.GetRolePolicy(roleId);
                }
                return CurrentRolePolicyObj;
            }
        }

        /// <summary>ضبط السياسة الحالية.</summary>
        public static void SetCurrentPolicy(RolePolicy policy)
            => CurrentRolePolicyObj = policy;

        /// <summary>إعادة تحميل السياسة عند تغيير الدور.</summary>
        public static void ReloadPolicy()
        {
            // Clears only the policy and the admin table; the per-form Cache stays as it is.
            CurrentRolePolicyObj = null;
            CurrentUserPermissions = null;
        }

        /// <summary>
        /// يفرّغ الصلاحيات المخزنة في الذاكرة ويرفع رقم المراجعة لتعيد المحطات الأخرى التحميل.
        /// </summary>
        public static void InvalidateCache()
        {
            Cache.Clear();
            _cachedUserId = -1;
            _loadedRevision = -1;
            ReloadPolicy();
            AppFormsCatalog.InvalidateCache();
            // Bumping lets other stations notice at their next revision check; the bool result of
            // Bump is ignored here.
            DaqiqPermissionRevision.Bump();
        }

        public static void InvalidateUserCache()
        {
            Cache.Clear();
            _cachedUserId = -1;
            _loadedRevision = -1;
            ReloadPolicy();
        }

        private static void EnsureReloadForCurrentUser()
        {
            int currentUserId = Auth.CurrentUser?.UserID ?? -1;
            long revision = -1;

            // For the same user, the cache is kept unless a revision check is due and shows a
            // different number.
            if (_cachedUserId == currentUserId)
            {
                // بدل فحص قاعدة البيانات على كل زر، نفحص المراجعة مرة كل فترة سماح
                // قصيرة؛ وبين فحصين تظل الصلاحيات المخزنة في الذاكرة هي المعتمدة.
                if (!DaqiqPermissionRevision.DueForCheck())
                    return;

                long currentRevision = DaqiqPermissionRevision.TryRead();
                // A negative revision means the read failed, so the cached records stay in use
                // rather than being dropped.
                if (currentRevision < 0 || currentRevision == _loadedRevision)
                    return;

                // غيّر إداري صلاحية (أو محطة أخرى) منذ آخر تحميل — أعد القراءة الآن.
                revision = currentRevision;
                // Clears the policy so CurrentRolePolicy re-queries after the reload below.
                ReloadPolicy();
            }

            // Without an applied database, no load happens; a different user's cached records are
            // not cleared here.
            if (!DatabaseAccess.IsDatabaseApplied) return;

            try
            {
                // The revision is read before loading, so a bump made during the load leaves a
                // stored number that differs, and the next due check reloads again.
                long rev = revision >= 0 ? revision : DaqiqPermissionRevision.TryRead();
                LoadForUser(currentUserId, AppFormsCatalog.FormNames());
                _loadedRevision = rev;
                DaqiqPermissionRevision.ResetTimer();
                _permissionsLoadFailed = false;
            }
            catch (Exception ex)
            {
                // Only the first of a run of failures is logged; later failures stay silent until
                // a load succeeds.
                if (!_permissionsLoadFailed)
                {
                    _permissionsLoadFailed = true;
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security, "Overview_Database_DatabaseBackup_DaqiqPermissionService_3", null, nameof(PermissionService), nameof(LoadForUser), null, SqlTables.UsersPermissions, currentUserId.ToString());
                }
                Cache.Clear();
                // Resetting the user id makes the next query for a signed-in user retry the load
                // at once, without waiting for the interval.
                _cachedUserId = -1;
                _loadedRevision = -1;
            }
        }

        public static bool Has(string formName, PermAction action)
        {
            EnsureReloadForCurrentUser();
            var p = For(formName);
            // Actions not listed here return false. For a form that is not cached, For returns a
            // fresh default record.
            return action switch
            {
                PermAction.View              => p.CanView,
                PermAction.Add               => p.CanAdd,
                PermAction.Edit              => p.CanEdit,
                PermAction.Delete            => p.CanDelete,
                PermAction.Print             => p.CanPrint,
                PermAction.Reprint           => p.CanReprint,
                PermAction.Export            => p.CanExport,
                PermAction.Approve           => p.CanApprove,
                PermAction.ClosePeriod       => p.CanClosePeriod,
                PermAction.ChangePrice       => p.CanChangePrice,
                PermAction.Discount          => p.CanDiscount || p.CanDiscountHeader || p.CanDiscountLine,
                PermAction.DiscountHeader    => p.CanDiscountHeader,
                PermAction.DiscountLine      => p.CanDiscountLine,
                PermAction.SellCash          => p.CanSellCash,
                PermAction.SellPartial       => p.CanSellPartial,
                PermAction.SellCredit        => p.CanSellCredit,
                PermAction.SellDelivery      => p.CanSellDelivery,
                PermAction.Backdate          => p.CanBackdate,
                PermAction.ChangeInvoiceCode => p.CanChangeInvoiceCode,
                PermAction.SetExpenses       => p.CanSetExpenses,
                PermAction.SetAdditions      => p.CanSetAdditions,
                PermAction.SetTax            => p.CanSetTax,
                PermAction.AllocateExpenses  => p.CanAllocateExpenses,
                PermAction.SellBelowCost     => p.CanSellBelowCost,
                PermAction.ExceedCreditLimit => p.CanExceedCreditLimit,
                PermAction.RequireSupervisorHighDisc     => p.RequireSupervisorHighDisc,
                PermAction.RequireSupervisorCreditOver   => p.RequireSupervisorCreditOver,
                PermAction.RequireSupervisorEdit         => p.RequireSupervisorEdit,
                PermAction.RequireSupervisorNavigate     => p.RequireSupervisorNavigate,
                PermAction.RequireSupervisorChangePayType=> p.RequireSupervisorChangePayType,
                PermAction.RequireSupervisorChangeCustomer => p.RequireSupervisorChangeCustomer,
                PermAction.RequireSupervisorBelowCost    => p.RequireSupervisorBelowCost,
                PermAction.RequireSupervisorChangePrice  => p.RequireSupervisorChangePrice,
                PermAction.SellNegativeStock => p.CanSellNegativeStock,
                PermAction.ViewCost          => p.CanViewCost,
                PermAction.ViewProfit        => p.CanViewProfit,
                PermAction.DeleteInvoiceLine => p.CanDeleteInvoiceLine,
                PermAction.ChangePayTypeAfterSave => p.CanChangePayTypeAfterSave,
                PermAction.ChangeCustomerAfterSave => p.CanChangeCustomerAfterSave,
                PermAction.Gift              => p.CanGift,
                PermAction.ConvertQuotation  => p.CanConvertQuotation,
                PermAction.Post              => p.CanPost,
                PermAction.Unpost            => p.CanUnpost,
                PermAction.Void              => p.CanVoid,
                PermAction.Navigate          => p.CanNavigate,
                PermAction.ChangeCashAccount => p.CanChangeCashAccount,
                PermAction.ViewDashboardData => p.CanViewDashboardData,
                PermAction.UseForeignCurrency => p.CanUseForeignCurrency,
                PermAction.OverrideExchangeRate => p.CanOverrideExchangeRate,
                PermAction.OpenCashDrawer => p.CanOpenCashDrawer,
                PermAction.ChangeCostCenter => p.CanChangeCostCenter,
                _                            => false,
            };
        }

        // يكفي سماح تغيير مركز التكلفة على الشاشة المطلوبة أو على شاشة تطبيق مركز التكلفة؛
        // ومن دون شاشة محددة يكفي أي سماح محمّل في الذاكرة.
        public static bool CanCurrentUserChangeCostCenter(string formName = null)
        {
            // Order: administrator always passes. No user or a failed load denies. Otherwise the
            // flag on the requested form passes, then the flag on the cost-center apply form.
            EnsureReloadForCurrentUser();
            if (IsCurrentUserAdministrator) return true;
            if (Auth.CurrentUser == null || _permissionsLoadFailed) return false;   // رفض افتراضي

            if (!string.IsNullOrWhiteSpace(formName))
            {
                var own = For(formName);
                if (own != null && own.CanChangeCostCenter) return true;
            }
            var def = For(AppFormsCatalog.Form_Finance_CostCenterApply);
            if (def != null && def.CanChangeCostCenter) return true;
            if (string.IsNullOrWhiteSpace(formName))
            {
                // Only without a form name does any cached form granting the flag suffice.
                foreach (var r in Cache.Values)
                    if (r != null && r.CanChangeCostCenter) return true;
            }
            return false;
        }

        public static void LoadForUser(int userId, IEnumerable<string> knownForms)
        {
            // The cache is cleared and the user id set before any query, so a throw later leaves a
            // partial cache; EnsureReloadForCurrentUser then clears it.
            Cache.Clear();
            _cachedUserId = userId;

            var knownSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in knownForms ?? Array.Empty<string>())
            {
                // The known set holds the normalized given names, minus hidden keys, plus every
                // catalog name as returned.
                if (AppFormsCatalog.IsHiddenPermissionKey(name)) continue;
                string normName = AppFormsCatalog.NormalizeKey(name);
                if (!string.IsNullOrWhiteSpace(normName)) knownSet.Add(normName);
            }
            foreach (string name in AppFormsCatalog.FormNames())
                knownSet.Add(name);

            foreach (string formName in knownSet)
            {
                var rec = PermissionSchema.CreateRecord(userId, formName);
                Cache[formName] = rec;
            }

            // The role comes from the signed-in user when there is one, even if userId names
            // another user; otherwise ResolveCurrentRoleId decides.
            int currentRoleId = Auth.CurrentUser?.RoleID ?? ResolveCurrentRoleId(userId);
            // Role rows are applied first and user rows second, so a user row overwrites whatever
            // fields ApplyDataRowToRecord sets from the role row.
            ApplyPermissionRows(currentRoleId > 0 ? Repo.GetRolePermissions(currentRoleId) : new DataTable(), knownSet);
            var userTable = Repo.GetUserPermissions(userId);
            CurrentUserPermissions = userTable;
            ApplyPermissionRows(userTable, knownSet); // صف المستخدم يتجاوز الدور إن وُجد

            // Role 1 gets every grant after both row sets, so no stored row can narrow an
            // administrator.
            if (currentRoleId == AdminRoleId)
                foreach (var r in Cache.Values)
                    r.GrantAll();

            // Missing limits become zero, e.g. a null line-discount limit gives MaxDiscountPctLine
            // = 0 on every record.
            var pol = Repo.GetRoleLimits(currentRoleId);
            CurrentPolicy = (
                pol.Item1 ?? 0m,
                pol.Item2 ?? 0m,
                pol.Item3 ?? 0m,
                pol.Item4 ?? 0m,
                pol.Item5 ?? 0m,
                pol.Item6 ?? 0,
                pol.Item7 ?? 0
            );
            foreach (var r in Cache.Values)
            {
                r.MaxDiscountPctLine = CurrentPolicy.pctLine;
                r.MaxDiscountPctInvoice = CurrentPolicy.pctInvoice;
                r.MaxPriceChangePct = CurrentPolicy.priceChg;
                r.MaxExpensesPct = CurrentPolicy.expPct;
                r.MaxGiftValuePct = CurrentPolicy.giftLimit;
                r.BackdateMaxDays = CurrentPolicy.backdateDays;
                r.EditLockMinutes = CurrentPolicy.editLockMin;
            }
        }

        private static void ApplyPermissionRows(DataTable dt, HashSet<string> knownSet)
        {
            if (dt == null) return;

            foreach (DataRow row in dt.Rows)
            {
                string rawFormName = row.Table.Columns.Contains("form_name") ? row["form_name"]?.ToString() : string.Empty;
                if (AppFormsCatalog.IsHiddenPermissionKey(rawFormName)) continue;
                string formName = AppFormsCatalog.NormalizeKey(rawFormName);
                // Rows without a form_name column, with a hidden or empty name, or naming a screen
                // outside the known set are skipped.
                if (string.IsNullOrWhiteSpace(formName) || !knownSet.Contains(formName)) continue;

                if (Cache.TryGetValue(formName, out var rec))
                    PermissionSchema.ApplyDataRowToRecord(row, rec);
            }
        }

        public static PermissionRecord For(string formName)
        {
            EnsureReloadForCurrentUser();

            // Hidden keys get a blank, uncached record, whatever rows exist for them.
            if (AppFormsCatalog.IsHiddenPermissionKey(formName))
                return PermissionSchema.CreateRecord(_cachedUserId, string.Empty);

            string normName = AppFormsCatalog.NormalizeKey(formName);
            if (string.IsNullOrWhiteSpace(normName))
                return PermissionSchema.CreateRecord(_cachedUserId, string.Empty);

            if (Cache.TryGetValue(normName, out var cached))
                return cached;
            // Unknown forms get a default record that is not stored, so each call returns a new
            // instance.
            return PermissionSchema.CreateRecord(_cachedUserId, normName);
        }

        private static int CurrentUserId() => Auth.CurrentUser?.UserID ?? 0;

        /// <summary>
        /// الدور المحدد صراحةً إن وُجد، وإلا دور المستخدم الحالي، وإلا الدور المسجل للمستخدم في القاعدة.
        /// </summary>
        private static int ResolveCurrentRoleId(int userId)
        {
            if (CurrentRoleId > 0) return CurrentRoleId;
            int? rid = Auth.CurrentUser?.RoleID;
            // With no explicit override and no signed-in role, the role is read from the database
            // for this user.
            return rid ?? Repo.GetUserRoleId(userId);
        }

        public static DataTable GetTable(int userId)
            => Repo.GetUserPermissions(userId);

        public static DataTable GetRoleTable(int roleId)
            => Repo.GetRolePermissions(roleId);

        public static DataTable GetAllUserRows()
            => Repo.GetAllUserPermissions();

        public static DataTable GetAllRoleRows()
            => Repo.GetAllRolePermissions();

        /// <summary>
        /// يحفظ صلاحيات المستخدم ثم يعيد تحميل صلاحياته في الذاكرة.
        /// </summary>
        public static bool Save(int userId, IEnumerable<PermissionRecord> rows)
        {
            // The reload uses userId; if that is not the signed-in user, the next check sees a
            // different cached id and reloads the signed-in user. The revision is not bumped here.
            bool ok = Repo.SaveUserPermissions(userId, PermissionSchema.NormalizeRows(rows, userId));
            LoadForUser(userId, AppFormsCatalog.FormNames());
            return ok;
        }

        public static bool SaveRole(int roleId, IEnumerable<PermissionRecord> rows)
        {
            // Role rows are normalized with user id 0, since they belong to no single user.
            bool ok = Repo.SaveRolePermissions(roleId, PermissionSchema.NormalizeRows(rows, 0));
            int actor = Auth.CurrentUser?.UserID ?? 0;
            // أعد تحميل ذاكرة الجلسة للمستخدم الحالي.
            if (actor > 0)
                LoadForUser(actor, AppFormsCatalog.FormNames());
            return ok;
        }
    }
}
