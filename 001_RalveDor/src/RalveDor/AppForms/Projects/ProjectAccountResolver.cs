/*
 * Resolves the ledger accounts tied to a project-type cost center by reading the center from the
 * costcenters table and, where that table exists, its row in the project profiles table.
 * LoadProjectContext builds a ProjectAccountingContext from that data, and ResolveProjectAccount
 * and TryGetLinkedProjectAccountRole work from that context. TryGetProjectWipOwner runs the lookup
 * in reverse, from a WIP account back to its owning project. Whether each table exists is checked
 * once per resolver instance and cached in flags, and every later query either uses that answer or
 * returns early.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.AppForms.Projects
{
    public sealed class ProjectAccountResolver
    {
        /// <summary>
        /// Flattened view of one cost center and its optional project profile. Account IDs are
        /// positive when set; the nullable ones are null rather than zero when unset.
        /// </summary>
        public sealed class ProjectAccountingContext
        {
            public int CenterID { get; set; }
            public string CenterCode { get; set; }
            public string CenterName { get; set; }
            public bool IsProject { get; set; }
            public string ProjectStatus { get; set; }
            public int WipAccountID { get; set; }
            public int? CustomerAccountID { get; set; }
            public int? AdvancesAccountID { get; set; }
            public int? RevenueAccountID { get; set; }
            public string ContractNo { get; set; }

            /// <summary>
            /// Prefers "code - name", then the name alone, then a fixed label with the numeric ID.
            /// Values that are blank after trimming count as missing, so code "P1" with an empty
            /// name gives the ID fallback.
            /// </summary>
            public string ProjectLabel
            {
                get
                {
                    string code = (CenterCode ?? string.Empty).Trim();
                    string name = (CenterName ?? string.Empty).Trim();

                    if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(name))
                        return code + " - " + name;
                    if (!string.IsNullOrWhiteSpace(name))
                        return name;

                    return "مشروع #" + CenterID;
                }
            }
        }

        /// <summary>
        /// None is the value a lookup leaves when nothing matched. ResolveProjectAccount yields
        /// account 0 for it.
        /// </summary>
        public enum ProjectAccountRole
        {
            None = 0,
            Wip = 1,
            Customer = 2,
            Advances = 3,
            Revenue = 4
        }

        private readonly DatabaseAccess _db;
        private readonly ProjectProfileService _profiles;
        /// <summary>
        /// Together with the flag below, this caches the table-existence probe so the schema is
        /// queried at most once per instance.
        /// </summary>
        private bool _projectProfilesTableChecked;
        private bool _projectProfilesTableExists;
        private bool _costCentersTableChecked;
        private bool _costCentersTableExists;

        public ProjectAccountResolver()
            : this(new DatabaseAccess())
        {
        }

        public ProjectAccountResolver(DatabaseAccess db)
        {
            // The profile service is built on the same connection helper, so both objects query
            // the same database.
            _db = db ?? throw new ArgumentNullException("db");
            _profiles = new ProjectProfileService(_db);
        }

        public int ResolveWipAccount(int? centerId)
        {
            return _profiles.ResolveWipAccountId(centerId);
        }

        public ProjectAccountingContext LoadProjectContext(int? centerId)
        {
            // Null, zero and negative IDs are rejected before any query runs.
            if (!centerId.HasValue || centerId.Value <= 0)
                return null;

            if (!CostCenterTableExists())
                return null;

            // When the profile table is missing, the query still returns every profile column as
            // NULL, so the row reads below find their columns and fall back to 0, null or empty
            // values.
            string profileSelect = ProjectProfileTableExists() ? "pp.*" : "NULL AS ProjectStatus, NULL AS WipAccountID, NULL AS CustomerAccountID, NULL AS AdvancesAccountID, NULL AS RevenueAccountID, NULL AS ContractNo";
            string profileJoin = ProjectProfileTableExists() ? "LEFT JOIN projectprofiles pp ON pp.ProjectID = cc.ID" : string.Empty;
            string sql =
                 "SELECT cc.ID, cc.Code AS CenterCode, cc.Name AS CenterName, cc.AccountingType, " + profileSelect + @"
              FROM costcenters cc " + profileJoin + @"
              WHERE cc.ID = @ProId";

            DataTable dt = _db.GetData(sql,
                new MySqlParameter("@ProId", MySqlDbType.Int32) { Value = centerId.Value });
            if (dt == null || dt.Rows.Count == 0)
                return null;

            DataRow row = dt.Rows[0];
            // Convert.ToString turns DBNull into an empty string, so a missing type simply fails
            // the project check.
            string accountingType = Convert.ToString(row["AccountingType"] ?? string.Empty);

            return new ProjectAccountingContext
            {
                CenterID = ToInt(row["ID"]),
                CenterCode = Convert.ToString(row["CenterCode"] ?? string.Empty),
                CenterName = Convert.ToString(row["CenterName"] ?? string.Empty),
                IsProject = string.Equals(accountingType, "مشروع", StringComparison.OrdinalIgnoreCase),
                ProjectStatus = Convert.ToString(row["ProjectStatus"] ?? string.Empty),
                WipAccountID = ToInt(row["WipAccountID"]),
                CustomerAccountID = ToIntNullable(row["CustomerAccountID"]),
                AdvancesAccountID = ToIntNullable(row["AdvancesAccountID"]),
                RevenueAccountID = ToIntNullable(row["RevenueAccountID"]),
                ContractNo = Convert.ToString(row["ContractNo"] ?? string.Empty)
            };
        }

        /// <summary>
        /// Non-projects and missing accounts throw when required is true and return 0 otherwise.
        /// For example, role Customer with CustomerAccountID null gives 0, which throws a message
        /// naming the project label and the Arabic role name.
        /// </summary>
        public int ResolveProjectAccount(int? centerId, ProjectAccountRole role, bool required = true)
        {
            ProjectAccountingContext ctx = LoadProjectContext(centerId);
            if (ctx == null || !ctx.IsProject)
            {
                if (required)
                    throw new InvalidOperationException("مركز التكلفة المحدد ليس مشروع.");
                return 0;
            }

            int accountId = 0;
            // Role None matches no case, so accountId stays 0 and throws when required.
            switch (role)
            {
                case ProjectAccountRole.Wip:
                    accountId = ctx.WipAccountID;
                    break;
                case ProjectAccountRole.Customer:
                    accountId = ctx.CustomerAccountID ?? 0;
                    break;
                case ProjectAccountRole.Advances:
                    accountId = ctx.AdvancesAccountID ?? 0;
                    break;
                case ProjectAccountRole.Revenue:
                    accountId = ctx.RevenueAccountID ?? 0;
                    break;
            }

            if (accountId <= 0 && required)
                throw new InvalidOperationException(BuildMissingProjectAccountMessage(ctx, role));
            return accountId;
        }

        private string BuildMissingProjectAccountMessage(ProjectAccountingContext ctx, ProjectAccountRole role)
        {
            return "المشروع المحدد: " + (ctx == null ? string.Empty : ctx.ProjectLabel) + " لا يوجد له حساب " + RoleToArabic(role) + " معتمد.";
        }


        /// يحدد إن كان الحساب هو الأب الافتراضي لتوليد حسابات WIP الفرعية.
        public bool IsDefaultWipParentAccount(int accountId)
        {
            // A parent ID of 0 or less means none could be resolved, so it never matches.
            if (accountId <= 0)
                return false;

            int parentId = ProjectProfileService.TryResolveWipParentAccountId();
            return parentId > 0 && parentId == accountId;
        }

        /// يبحث عن مشروع مالك لحساب WIP.
        public bool TryGetProjectWipOwner(int accountId, out int centerId, out string projectLabel)
        {
            centerId = 0;
            projectLabel = string.Empty;

            // Both tables are needed for the join, so either one missing ends the search with no
            // owner found.
            if (accountId <= 0 || !ProjectProfileTableExists() || !CostCenterTableExists())
                return false;

            // If several profiles share the WIP account, LIMIT 1 returns an arbitrary one because
            // there is no ORDER BY.
            DataTable dt = _db.GetData(
                "SELECT cc.ID, cc.Code AS CenterCode, cc.Name AS CenterName " +
                "  FROM projectprofiles pp " +
                "  JOIN costcenters cc ON cc.ID = pp.ProjectID " +
                " WHERE pp.WipAccountID = @Account " +
                " LIMIT 1;",
                new MySqlParameter("@Account", MySqlDbType.Int32) { Value = accountId });

            if (dt == null || dt.Rows.Count == 0)
                return false;

            DataRow row = dt.Rows[0];
            centerId = ToInt(row["ID"]);
            string code = Convert.ToString(row["CenterCode"] ?? string.Empty).Trim();
            string name = Convert.ToString(row["CenterName"] ?? string.Empty).Trim();
            // Builds the label with the same fallback rules as ProjectLabel.
            projectLabel = !string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(name)
                ? code + " - " + name
                : (!string.IsNullOrWhiteSpace(name) ? name : "مشروع #" + centerId);
            // A row whose ID converts to 0 still counts as no owner found.
            return centerId > 0;
        }

        public bool TryGetLinkedProjectAccountRole(int accountId, int? centerId, out ProjectAccountRole role)
        {
            role = ProjectAccountRole.None;
            // Rejecting non-positive IDs here keeps unset nullable accounts, compared as 0, from
            // ever matching.
            if (accountId <= 0)
                return false;

            ProjectAccountingContext ctx = LoadProjectContext(centerId);
            if (ctx == null || !ctx.IsProject)
                return false;

            // Roles are checked in the order WIP, Customer, Advances, Revenue, so an account set
            // for several roles reports the first one.
            if (ctx.WipAccountID == accountId)
            {
                role = ProjectAccountRole.Wip;
                return true;
            }

            if ((ctx.CustomerAccountID ?? 0) == accountId)
            {
                role = ProjectAccountRole.Customer;
                return true;
            }

            if ((ctx.AdvancesAccountID ?? 0) == accountId)
            {
                role = ProjectAccountRole.Advances;
                return true;
            }

            if ((ctx.RevenueAccountID ?? 0) == accountId)
            {
                role = ProjectAccountRole.Revenue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gives the Arabic role name used in error messages, with a generic fallback for None or
        /// unknown values.
        /// </summary>
        public static string RoleToArabic(ProjectAccountRole role)
        {
            switch (role)
            {
                case ProjectAccountRole.Wip:
                    return "أعمال تحت التنفيذ";
                case ProjectAccountRole.Customer:
                    return "الزبون";
                case ProjectAccountRole.Advances:
                    return "الدفعات المقدّمة";
                case ProjectAccountRole.Revenue:
                    return "الإيرادات";
                default:
                    return "غير محدد";
            }
        }

        private bool ProjectProfileTableExists()
        {
            if (_projectProfilesTableChecked)
                return _projectProfilesTableExists;

            // The probe uses the capitalised table name, while the queries above use lowercase
            // names.
            _projectProfilesTableExists = DaqiqSchemaProbeCache.TableExists(_db, "ProjectProfiles");
            _projectProfilesTableChecked = true;
            return _projectProfilesTableExists;
        }


        private bool CostCenterTableExists()
        {
            if (_costCentersTableChecked)
                return _costCentersTableExists;

            _costCentersTableExists = DaqiqSchemaProbeCache.TableExists(_db, "CostCenters");
            _costCentersTableChecked = true;
            return _costCentersTableExists;
        }

        private static int ToInt(object value)
        {
            try
            {
                // Null, DBNull and values that fail conversion all become 0, so callers cannot
                // tell a bad value from a missing one.
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
            }
            catch
            {
                return 0;
            }
        }

        private static int? ToIntNullable(object value)
        {
            int x = ToInt(value);
            // Zero and negative values map to null, so a stored 0 means the same as no account.
            return x > 0 ? x : (int?)null;
        }
    }
}
