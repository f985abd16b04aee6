/*
 * Decides whether accounting documents may be posted against given cost centers, and throws
 * user-facing InvalidOperationException when they may not. Each public Ensure entry point gathers
 * the header and line center IDs, normalizes and deduplicates them, and checks each one by walking
 * up its tblCenters parent chain, rejecting any inactive node or any PRJ center whose profile
 * status is Completed. It then checks account ownership per line through ProjectAccountResolver,
 * so project lines keep to their own WIP accounts and non-project lines avoid project-owned ones.
 * A separate gate blocks positive net WIP cost on suspended project centers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Projects
{
    using Invoice = global::RalveDor.Invoice;
    /// <summary>
    /// Guards against posting to inactive or closed project cost centers.
    /// Uses the project profile table when available; otherwise falls back to cost-center data only.
    /// </summary>
    public sealed class ProjectCostCenterValidationService
    {
        /// <summary>
        /// Cap on parent hops in IsInvalidCostCenter; together with the seen set it stops the walk
        /// on cyclic or very deep hierarchies, so ancestors beyond 25 levels are never checked.
        /// </summary>
        private const int MaxParentWalkDepth = 25;

        private readonly DatabaseAccess _db;
        /// <summary>
        /// Together with the next field, caches the schema probe so the profile-table check runs at
        /// most once per service instance.
        /// </summary>
        private bool _projectProfilesTableChecked;
        private bool _projectProfilesTableExists;
        /// <summary>
        /// Built from the same DatabaseAccess, so project context and WIP ownership lookups hit the
        /// same database as the center checks.
        /// </summary>
        private readonly ProjectAccountResolver _projectAccountResolver;

        public ProjectCostCenterValidationService()
            : this(new DatabaseAccess())
        {
        }

        public ProjectCostCenterValidationService(DatabaseAccess db)
        {
            // A null db is rejected at construction, so later methods can use _db without null
            // checks.
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _projectAccountResolver = new ProjectAccountResolver(_db);
        }

        /// <summary>
        /// True only when the center exists and its CenterType is PRJ, ignoring case; null, zero,
        /// negative or unknown IDs give false.
        /// </summary>
        public bool IsProjectCenter(int? centerId)
        {
            var row = LoadCenterProjectRow(centerId);
            return row != null && string.Equals(row.CenterType, "PRJ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks only at the given center, not its ancestors, unlike IsBlockedCostCenter.
        /// </summary>
        public bool IsClosedProject(int? centerId)
        {
            var row = LoadCenterProjectRow(centerId);
            if (row == null)
                return false;

            return IsClosedProjectRow(row);
        }

        /// <summary>
        /// A missing center counts as not inactive; parents are not consulted.
        /// </summary>
        public bool IsInactiveCostCenter(int? centerId)
        {
            var row = LoadCenterProjectRow(centerId);
            return row != null && !row.IsActive;
        }

        /// <summary>
        /// Unlike IsInactiveCostCenter, this includes the ancestor walk; the reason text is
        /// discarded.
        /// </summary>
        public bool IsBlockedCostCenter(int? centerId)
        {
            string unused;
            return IsInvalidCostCenter(centerId, out unused);
        }

        /// <summary>
        /// Returns an empty string whenever posting is allowed, including for null, nonpositive or
        /// unknown IDs.
        /// </summary>
        public string GetBlockedReason(int? centerId)
        {
            string reason;
            return IsInvalidCostCenter(centerId, out reason)
                ? reason
                : string.Empty;
        }

        /// <summary>
        /// No-op for null or nonpositive IDs; otherwise the reason built during the ancestor walk
        /// becomes the exception message.
        /// </summary>
        public void EnsureCanPostToCostCenter(int? centerId)
        {
            string reason;
            if (IsInvalidCostCenter(centerId, out reason))
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(reason));
        }

        /// <summary>
        /// Null and nonpositive IDs are dropped and duplicates removed, so each center is queried
        /// once; for {5, null, 5, 0, 7} it checks 5 then 7 and the first failing center throws.
        /// </summary>
        public void EnsureCanPostToCostCenters(IEnumerable<int?> centerIds)
        {
            if (centerIds == null)
                return;

            foreach (var centerId in centerIds
                         .Where(x => x.HasValue && x.Value > 0)
                         .Select(x => x.Value)
                         .Distinct())
            {
                EnsureCanPostToCostCenter(centerId);
            }
        }

        public void EnsureCanPostSanadDetails(int? headerCenterId, DataTable details)
        {
            // The header center is always included; a null or nonpositive header normalizes to
            // null and is filtered out later.
            var centerIds = new List<int?> { NormalizeCenterId(headerCenterId) };
            if (details != null && details.Columns.Contains(GlConsts.CN_CenterID))
            {
                foreach (DataRow row in details.Rows)
                {
                    // Deleted rows are skipped because reading their current values throws
                    // DeletedRowInaccessibleException.
                    if (row.RowState == DataRowState.Deleted)
                        continue;

                    centerIds.Add(NormalizeCenterId(row[GlConsts.CN_CenterID]));
                }
            }

            EnsureCanPostToCostCenters(centerIds);
            // Ownership checks run only after every center passes, so a blocked-center error takes
            // precedence over an account error.
            ValidateDetailWipOwnership(headerCenterId, details);
        }

        public void EnsureCanPostRegsDetails(int? headerCenterId, DataTable details)
        {
            var centerIds = new List<int?> { NormalizeCenterId(headerCenterId) };
            if (details != null)
            {
                foreach (DataRow row in details.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                        continue;

                    // A row can contribute both its debit center and its general center; both are
                    // checked.
                    if (details.Columns.Contains(GlConsts.CN_REG_DEBIT_CENTER_ID))
                        centerIds.Add(NormalizeCenterId(row[GlConsts.CN_REG_DEBIT_CENTER_ID]));
                    if (details.Columns.Contains(GlConsts.CN_CenterID))
                        centerIds.Add(NormalizeCenterId(row[GlConsts.CN_CenterID]));
                }
            }

            EnsureCanPostToCostCenters(centerIds);
            // Ownership uses the debit center and debit account, falling back to the row center
            // when the debit center is empty.
            ValidateRegDebitWipOwnership(headerCenterId, details);
        }

        public void EnsureCanPostInvoice(Invoice invoice)
        {
            // A null invoice is allowed through without any check.
            if (invoice == null)
                return;

            var centerIds = new List<int?> { NormalizeCenterId(invoice.CenterID) };
            if (invoice.Dt_Details != null)
            {
                foreach (DataRow row in invoice.Dt_Details.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                        continue;

                    if (invoice.Dt_Details.Columns.Contains(GlConsts.CN_CenterID))
                        centerIds.Add(NormalizeCenterId(row[GlConsts.CN_CenterID]));
                }
            }

            EnsureCanPostToCostCenters(centerIds);
            // Only stock-issue invoices on project centers get the extra WIP check.
            ValidateInvoiceWipOwnership(invoice);
        }

        /// <summary>
        /// Checks all centers first, then each line's AccID against its own center, or the header
        /// center when the line has none.
        /// </summary>
        public void EnsureCanPostRegLines(int? headerCenterId, IEnumerable<Regs.RegPostingLine> lines)
        {
            var centerIds = new List<int?> { NormalizeCenterId(headerCenterId) };
            if (lines != null)
            {
                foreach (var line in lines)
                {
                    if (line == null)
                        continue;

                    centerIds.Add(NormalizeCenterId(line.CostCenterID));
                }
            }

            EnsureCanPostToCostCenters(centerIds);

            if (lines == null)
                return;

            foreach (var line in lines)
            {
                if (line == null)
                    continue;
                // Line accounts here are labelled as the debit side in any ownership error
                // message.
                ValidateAccountOwnership(headerCenterId, NormalizeCenterId(line.CostCenterID), line.AccID, "المدين");
            }
        }

        public void EnsureCanPostInventoryTransfer(int? centerId)
        {
            // Same as the single-center check; transfers get no account ownership validation here.
            EnsureCanPostToCostCenter(centerId);
        }

        /// <summary>
        /// Posting gate for a RegHead: all cost centers on its lines plus the header.
        /// Blocks new cost only for restricted project suspension; closed/inactive
        /// still block via normal center checks.
        /// Opening balances skip the suspension gate.
        /// </summary>
        public void EnsureCanPostRegLines(int? headerCenterId, IEnumerable<Regs.RegPostingLine> lines, int regHeadType)
        {
            // Null input becomes an empty list and null entries are dropped; materializing once
            // lets both passes see the same lines.
            var normal = lines == null
                ? new List<Regs.RegPostingLine>()
                : lines.Where(l => l != null).ToList();

            EnsureCanPostRegLines(headerCenterId, normal);
            // A null AccID becomes 0, which the suspension gate later excludes through its accId >
            // 0 filter.
            EnsureNoNewCostOnSuspendedProjects(
                headerCenterId,
                normal.Select(l => (l.AccID.GetValueOrDefault(), l.Debit, l.Credit, (int?)l.CostCenterID)),
                regHeadType);
        }

        /// <summary>
        /// Blocks postings that add net cost (debit minus credit on project cost accounts)
        /// to a suspended project center.
        /// </summary>
        public void EnsureNoNewCostOnSuspendedProjects(
            int? headerCenterId,
            IEnumerable<(int accId, decimal debit, decimal credit, int? centerId)> lines,
            int regHeadType)
        {
            if (lines == null)
                return;

            // Opening balances exist precisely to put initial state into a project.
            if (regHeadType == 7 ||
                MelroliaRegHeadKinds.IsOpening(regHeadType))
                return;

            // The whole suspension gate is skipped when the profile table is absent.
            if (!HasCenterProjectProfileTable())
                return;

            var header = NormalizeCenterId(headerCenterId);
            // Keeps lines with a positive account and a nonzero amount; a line without a center
            // inherits the header, e.g. header 12 and (acc 40, debit 100, center null) gives
            // center 12; lines with neither are dropped.
            var debitRows = lines
                .Where(l => l.accId > 0 && (l.debit != 0m || l.credit != 0m))
                .Select(l => (
                    accId: l.accId,
                    debit: l.debit,
                    credit: l.credit,
                    center: NormalizeCenterId(l.centerId) ?? header))
                .Where(l => l.center.HasValue)
                .ToList();

            if (debitRows.Count == 0)
                return;

            // Values are invariant-formatted ints, so the IN list is digits and commas such as
            // "12,15".
            var centerIdList = string.Join(",", debitRows
                .Select(l => l.center.Value.ToString(CultureInfo.InvariantCulture))
                .Distinct());

            // Suspension is read from tblCenters' own ProjectStatus column, not from the profile
            // table Status used for Completed.
            var suspended = _db.GetData(
                "SELECT `CenterID`, `CenterCode`, `CenterName`, `ParentID` " +
                "FROM `tblCenters` " +
                "WHERE `CenterType` = 'PRJ' " +
                "  AND `ProjectStatus` = 'Suspended' " +
                "  AND `CenterID` IN (" + centerIdList + ")",
                null);

            if (suspended == null || suspended.Rows.Count == 0)
                return;

            var accountIdList = string.Join(",", debitRows
                .Select(l => l.accId.ToString(CultureInfo.InvariantCulture))
                .Distinct());
            // Only accounts matching the WIP condition built by CenterResultSql count as project
            // cost accounts.
            var wipParentCode = CenterResultSql.ResolveWipParentCode(_db);
            var costAccounts = _db.GetData(
                "SELECT `AccID` FROM `tblAccounts` WHERE `AccID` IN (" + accountIdList + ") AND (" +
                CenterResultSql.WipCondition("`AccCode`", "`ParentAccCode`", "@WipParentCode") + ")",
                new[]
                {
                    new MySqlParameter("@WipParentCode", MySqlDbType.VarChar) { Value = wipParentCode }
                });

            // A null result is treated as an empty table; with no cost accounts among the lines
            // nothing can be blocked.
            var costIds = new HashSet<int>((costAccounts ?? new DataTable()).AsEnumerable().Select(r => Convert.ToInt32(r["AccID"])));
            if (costIds.Count == 0)
                return;

            foreach (DataRow row in suspended.Rows)
            {
                var suspendedCenterId = Convert.ToInt32(row["CenterID"]);
                // Net cost per suspended center is the sum of debit minus credit over its
                // cost-account lines; debit 300 and credit 100 gives 200 and blocks, while debit
                // 100 and credit 100 gives 0 and passes, so reversals and credits stay allowed.
                var netCost = debitRows
                    .Where(l => l.center.Value == suspendedCenterId && costIds.Contains(l.accId))
                    .Sum(l => l.debit - l.credit);

                // The 0.005 threshold ignores residues below half of 0.01.
                if (netCost > 0.005m)
                {
                    // Joins code and name, trimming spaces and dashes when either part is empty.
                    var code = (Convert.ToString(row["CenterCode"]) + " - " + Convert.ToString(row["CenterName"])).Trim(' ', '-');
                    // The first suspended center with positive net cost throws; the rest are not
                    // examined.
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                        string.Format("لا يمكن ترحيل تكلفة جديدة على مركز مشروع موقوف: {0}. ", code, netCost) +
                        Environment.NewLine + "تم حظر هذا المشروع مؤقتاً. لا يمكن الترحيل عليه وسيقوم النظام بإكماله تلقائياً عند الوصول إلى 95%%." + Environment.NewLine + "عدّل الحظر من شاشة بطاقة المشروع إن لزم."));
                }
            }
        }

        /// <summary>
        /// Reads the account from CN_ACCOUNT_REF; NormalizeCenterId is reused because it just
        /// parses positive integers.
        /// </summary>
        private void ValidateDetailWipOwnership(int? headerCenterId, DataTable details)
        {
            if (details == null)
                return;

            foreach (DataRow row in details.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                    continue;

                var accRef = details.Columns.Contains(GlConsts.CN_ACCOUNT_REF)
                    ? NormalizeCenterId(row[GlConsts.CN_ACCOUNT_REF])
                    : null;

                var centerId = details.Columns.Contains(GlConsts.CN_CenterID)
                    ? NormalizeCenterId(row[GlConsts.CN_CenterID])
                    : null;

                // Detail accounts here are labelled as the credit account in any error message.
                ValidateAccountOwnership(headerCenterId, centerId, accRef, "حساب الدائن");
            }
        }

        private void ValidateRegDebitWipOwnership(int? headerCenterId, DataTable details)
        {
            if (details == null)
                return;

            foreach (DataRow row in details.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                    continue;

                int? lineCenter = null;
                if (details.Columns.Contains(GlConsts.CN_REG_DEBIT_CENTER_ID))
                    lineCenter = NormalizeCenterId(row[GlConsts.CN_REG_DEBIT_CENTER_ID]);

                // Falls back to CN_CenterID when the debit center column is absent, empty or
                // nonpositive.
                if (!lineCenter.HasValue || lineCenter.Value <= 0)
                {
                    if (details.Columns.Contains(GlConsts.CN_CenterID))
                        lineCenter = NormalizeCenterId(row[GlConsts.CN_CenterID]);
                }

                int? debitAcc = null;
                if (details.Columns.Contains(GlConsts.CN_REG_DEBIT_ACC_ID))
                    debitAcc = NormalizeCenterId(row[GlConsts.CN_REG_DEBIT_ACC_ID]);

                ValidateAccountOwnership(headerCenterId, lineCenter, debitAcc, "المدين");
            }
        }

        private void ValidateInvoiceWipOwnership(Invoice invoice)
        {
            if (invoice == null)
                return;

            if (invoice.InvoiceType != InvoiceTypePolicy.StockIssue)
                return;

            var centerId = NormalizeCenterId(invoice.CenterID);
            // Context is loaded from the invoice header center only; detail centers are not
            // consulted.
            var context = _projectAccountResolver.LoadProjectContext(centerId);
            if (context == null || !context.IsProject)
                return;

            // A project whose WIP child account is missing blocks the stock issue with a
            // user-facing message.
            if (context.WipAccountID <= 0)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "تعذر إنشاء فاتورة المقاولات للمركز/المشروع " + context.ProjectLabel +
                    " لأن الحساب الابن للأعمال تحت التنفيذ غير موجود. أنشئ الحساب أو راجع هيكل الحسابات قبل الحفظ."));
            }
        }

        /// <summary>
        /// label is the side name prefixed to every error message.
        /// </summary>
        private void ValidateAccountOwnership(int? headerCenterId, int? lineCenterId, int? accId, string label)
        {
            // Rows without a positive account are not checked.
            if (!accId.HasValue || accId.Value <= 0)
                return;

            var effective = lineCenterId.HasValue && lineCenterId.Value > 0
                ? lineCenterId
                : NormalizeCenterId(headerCenterId);

            var context = _projectAccountResolver.LoadProjectContext(effective);

            int ownerCenterId;
            string ownerName;
            // Reports whether the account has an owning project center, returning that center and
            // its name.
            var ownsSynthetic = _projectAccountResolver.TryGetProjectWipOwner(accId.Value, out ownerCenterId, out ownerName);

            if (context != null && context.IsProject)
            {
                // Using the default WIP parent account is rejected only when the project has its
                // own different WIP child.
                if (_projectAccountResolver.IsDefaultWipParentAccount(accId.Value)
                    && context.WipAccountID > 0
                    && context.WipAccountID != accId.Value)
                {
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                        label + " يستخدم الحساب الأب للأعمال تحت التنفيذ بدل الحساب الابن الخاص بالمشروع " + context.ProjectLabel +
                        ". الحسابات التحليلية المطبقة غير مسموحة."));
                }

                // A project-owned account is rejected when its owner differs from this line's
                // project.
                if (ownsSynthetic && ownerCenterId > 0 && ownerCenterId != context.CenterID)
                {
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                        label + " (" + ownerName + ") مخصص لمشروع آخر ولا يخص المشروع " + context.ProjectLabel + "."));
                }

                // Any other account is allowed on a project line.
                return;
            }

            // On non-project or unknown centers, any project-owned account is rejected.
            if (ownsSynthetic)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    label + " (" + ownerName + ") هو حساب ربحية مشروع (تكلفة/إيراد/ربح) ولا يمكن استخدامه إلا في الترحيلات الآلية من المشروع."));
            }
        }

        /// <summary>
        /// Returns true with a reason on the first blocking node; e.g. center 30 active with parent
        /// 20 inactive produces the parent message because 20 differs from 30.
        /// </summary>
        private bool IsInvalidCostCenter(int? centerId, out string reason)
        {
            reason = string.Empty;

            if (!centerId.HasValue || centerId.Value <= 0)
                return false;

            int? current = centerId.Value;
            var seen = new HashSet<int>();

            for (var depth = 0; current.HasValue && current.Value > 0 && depth < MaxParentWalkDepth; depth++)
            {
                // A revisited ID means a cycle in ParentID links; the walk stops and reports not
                // blocked.
                if (!seen.Add(current.Value))
                    break;

                var node = LoadCenterProjectRow(current);
                // A missing node ends the walk as not blocked, even if checked ancestors were
                // fine.
                if (node == null)
                    return false;

                if (!node.IsActive)
                {
                    // The direct flag switches between the selected-center and parent-center
                    // message.
                    reason = BuildInactiveCenterMessage(node, node.CenterID == centerId.Value);
                    return true;
                }

                // Inactivity is tested before closure, so an inactive completed project reports
                // the inactive message.
                if (IsClosedProjectRow(node))
                {
                    reason = BuildClosedProjectMessage(node);
                    return true;
                }

                // A null or nonpositive ParentID ends the loop.
                current = node.ParentID;
            }

            return false;
        }

        /// <summary>
        /// Each call runs one query with no caching, so a parent walk costs one query per level.
        /// </summary>
        private CenterProjectRow LoadCenterProjectRow(int? centerId)
        {
            if (!centerId.HasValue || centerId.Value <= 0)
                return null;

            var hasProfiles = HasCenterProjectProfileTable();
            var projectJoin = hasProfiles ? "LEFT JOIN `tblCenterProjectProfile` p ON p.`CenterID` = c.`CenterID`" : string.Empty;
            // Without the profile table ProjectStatus is always empty, so IsClosedProjectRow can
            // never return true.
            var statusColumn = hasProfiles ? "COALESCE(p.`Status`, '')" : "''";
            var sql =
                "SELECT c.`CenterID`, c.`CenterCode`, c.`CenterName`, c.`ParentID`, c.`IsActive`, c.`CenterType`, " + statusColumn + " AS ProjectStatus " +
                "FROM `tblCenters` c " +
                projectJoin + " " +
                "WHERE c.`CenterID` = @CenterId LIMIT 1";

            var parameters = new[]
            {
                new MySqlParameter("@CenterId", MySqlDbType.Int32) { Value = centerId.Value }
            };

            // A null result or no matching row yields null, which callers treat as not blocked.
            var dt = _db.GetData(sql, parameters);
            if (dt == null || dt.Rows.Count == 0)
                return null;

            var row = dt.Rows[0];
            return new CenterProjectRow
            {
                CenterID = ToCenterId(row[GlConsts.CN_CenterID]),
                CenterCode = Convert.ToString(row["CenterCode"] ?? string.Empty),
                CenterName = Convert.ToString(row["CenterName"] ?? string.Empty),
                ParentID = NormalizeCenterId(row["ParentID"]),
                IsActive = ToBool(row["IsActive"], true),
                CenterType = Convert.ToString(row["CenterType"] ?? string.Empty),
                ProjectStatus = dt.Columns.Contains("ProjectStatus") ? Convert.ToString(row["ProjectStatus"] ?? string.Empty) : string.Empty
            };
        }

        /// <summary>
        /// The first call probes through MelroliaSchemaProbeCache; later calls return the cached
        /// answer.
        /// </summary>
        private bool HasCenterProjectProfileTable()
        {
            if (_projectProfilesTableChecked)
                return _projectProfilesTableExists;

            _projectProfilesTableExists = MelroliaSchemaProbeCache.TableExists(_db, "tblCenterProjectProfile");
            _projectProfilesTableChecked = true;
            return _projectProfilesTableExists;
        }

        /// <summary>
        /// Closed means PRJ type and Completed status, both compared ignoring case.
        /// </summary>
        private static bool IsClosedProjectRow(CenterProjectRow row)
        {
            if (row == null)
                return false;

            return string.Equals(row.CenterType, "PRJ", StringComparison.OrdinalIgnoreCase)
                && string.Equals(row.ProjectStatus, "Completed", StringComparison.OrdinalIgnoreCase);
        }

        private static string BuildInactiveCenterMessage(CenterProjectRow row, bool isDirectSelection)
        {
            var label = DescribeCenter(row);
            if (isDirectSelection)
                return "لا يمكن الترحيل على مركز التكلفة " + label + " لأنه غير نشط.";

            return "لا يمكن الترحيل لأن مركز التكلفة الأب " + label + " غير نشط.";
        }

        private static string BuildClosedProjectMessage(CenterProjectRow row)
        {
            return "لا يمكن الترحيل على المشروع " + DescribeCenter(row) + " لأنه مغلق نهائياً.";
        }

        /// <summary>
        /// Gives "code - name" when both are present, the name alone when only it is present, and
        /// "#id" when the name is blank.
        /// </summary>
        private static string DescribeCenter(CenterProjectRow row)
        {
            if (row == null)
                return string.Empty;

            var code = (row.CenterCode ?? string.Empty).Trim();
            var name = (row.CenterName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(name))
                return code + " - " + name;

            return string.IsNullOrWhiteSpace(name) ? ("#" + row.CenterID) : name;
        }

        /// <summary>
        /// Any conversion failure or nonpositive value gives null; "15" gives 15, while -3 and
        /// "abc" give null.
        /// </summary>
        private static int? NormalizeCenterId(object value)
        {
            try
            {
                if (value == null || value == DBNull.Value)
                    return null;

                var id = Convert.ToInt32(value);
                return id > 0 ? id : (int?)null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike NormalizeCenterId, zero and negative values are kept; null or failed conversions
        /// give 0.
        /// </summary>
        private static int ToCenterId(object value)
        {
            try
            {
                if (value == null || value == DBNull.Value)
                    return 0;
                return Convert.ToInt32(value);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns fallback for null, DBNull or any value Convert.ToBoolean rejects.
        /// </summary>
        private static bool ToBool(object value, bool fallback)
        {
            try
            {
                if (value == null || value == DBNull.Value)
                    return fallback;
                return Convert.ToBoolean(value);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Holds one tblCenters row with its project status, as read by LoadCenterProjectRow.
        /// </summary>
        private sealed class CenterProjectRow
        {
            public int CenterID { get; set; }
            public string CenterCode { get; set; }
            public string CenterName { get; set; }
            public int? ParentID { get; set; }
            public bool IsActive { get; set; }
            public string CenterType { get; set; }
            public string ProjectStatus { get; set; }
        }
    }
}
