/*
 * Loads, validates and writes cost centers for the company in AppSettings2.Default.CompanyID,
 * where each center is a costcenter row joined to its businessentity row and may point to a parent
 * through ParentCostCenterID. Read methods fill the public DataTables through xClsDb and add a
 * CenterTypeAr column by passing each stored type code through MapTypeToArabic. Save and Update
 * follow one path: Normalize, then parent validation (self, cycle, existence, company), then SQL
 * built from MelroliaCommandSql fragments with values from BuildSaveParameters, then
 * CostCenterHierarchyService.Invalidate. Save, Update, Delete, Data_Get_WithID and the duplicate
 * checks read the instance properties rather than arguments, so callers set CenterID, CenterName,
 * ParentID and the rest first.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using System.ComponentModel.DataAnnotations;
using RalveDor.Classes;
using RalveDor.AppClasses.SystemTools;

namespace RalveDor.Models
{
    // نموذج مركز التكلفة مع دعم الهيكل الشجري
    public class CostCenter : RalveDor.Classes.Classes_General.ClsStatic
    {
        /// <summary>Column names of the lookup table (Data_Get_Lkp), as its SQL names them.</summary>
        public static class I
        {
            public const string ID = "CostCenterID";
            public const string Code = "Center_Code";
            public const string Name = "CenterName";
        }

        // حقول النموذج
        public int CenterID { get; set; }
        public string CenterCode { get; set; }
        public string CenterName { get; set; }
        public string CenterType { get; set; }
        public int? ParentID { get; set; }
        public bool IsActive { get; set; } = true;
        public int? CenterFunction { get; set; }
        public bool WriteCenterFunction { get; set; }
        
        // متغيرات للبيانات
        public DataTable Dt_Get = new DataTable();
        /// <summary>
        /// Each Data_* method assigns a new DataTable before filling it, so a reference a caller
        /// took earlier keeps the old rows instead of seeing the reload.
        /// </summary>
        public DataTable Dt_Get_WithID = new DataTable();
        public DataTable Dt_Get_CurrentCostCenterID = new DataTable();
        public DataTable Dt_Get_Lkp = new DataTable();

        /// <summary>Column names of the lookup table Data_Get_Lkp fills.</summary>
        public static class Cols
        {
            public const string CenterID = "CostCenterID";
            public const string CenterName = "CenterName";
        }
        
        // جلب جميع مراكز التكلفة
        public void Data_Get()
        {
            // A new table each call means rows and the added CenterTypeAr column never carry over
            // from a previous load.
            Dt_Get = new DataTable();
            MySqlParameter[] Params_Get = {
                new MySqlParameter("@CompanyID", MySqlDbType.Int32)
                {
                    // When CompanyID is zero or negative the parameter becomes DBNull, and
                    // "BusinessCompanyID = NULL" matches no row in SQL, so the table comes back
                    // empty rather than listing every company.
                    Value = (global::App.AppSettings2.Default.CompanyID > 0 ? (object)global::App.AppSettings2.Default.CompanyID : DBNull.Value)
                }
            };
            // The aliases here (CenterType, ParentID, Is_Active) are the column names callers and
            // the loop below read, so renaming one breaks those readers.
            xClsDb.GetData(@"SELECT cc.CostCenterID, cc.CostCenterCode AS CenterCode, eb.BusinessEntityNameAr AS CenterName,
                    cc.CostCenterType AS CenterType, cc.ParentCostCenterID AS ParentID, eb.BusinessCompanyID,
                    IsActive AS Is_Active, InsertDateTime, UpDateDateTime
             FROM costcenter cc
             JOIN businessentity eb ON eb.BusinessEntityID = cc.CostCenterID
             JOIN businesscompany ec ON ec.BusinessCompanyID = eb.BusinessCompanyID
             WHERE eb.BusinessCompanyID = ?CompanyID
             ORDER BY cc.CostCenterType, cc.CostCenterCode", Params_Get, Dt_Get);
            // RecordsCount is inherited from ClsStatic and is set before the CenterTypeAr column
            // is added; adding a column does not change the row count.
            RecordsCount = Dt_Get.Rows.Count;
            // تعيين الأعمدة
            if (!Dt_Get.Columns.Contains("CenterTypeAr"))
            {
                // The guard avoids the DuplicateNameException that DataColumnCollection.Add throws
                // if the query ever returns a column with this name.
                Dt_Get.Columns.Add("CenterTypeAr", typeof(string));
            }

            foreach (DataRow row in Dt_Get.Rows)
            {
                // Convert.ToString turns a DBNull type into an empty string, which MapTypeToArabic
                // sends to its fallback label instead of throwing.
                string type = Convert.ToString(row["CenterType"]);
                row["CenterTypeAr"] = MapTypeToArabic(type);
            }
        }
        
        // جلب مراكز التكلفة للقوائم المنسدلة
        public void Data_Get_Lkp()
        {
            // When IsSectorGroupVisible("nav.projects") returns false, the lookup is narrowed to
            // the three Arabic type literals listed; when it returns true no type filter is
            // appended.
            string businessTypeFilter = global::RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsSectorGroupVisible("nav.projects") ? string.Empty : " AND cc.CostCenterType IN ('عام', 'معاملات', 'مشروع') ";
            Dt_Get_Lkp = new DataTable();

            MySqlParameter[] Params_Get_Lkp = {
                new MySqlParameter("@CompanyID", MySqlDbType.Int32)
                {
                    Value = (global::App.AppSettings2.Default.CompanyID > 0 ? (object)global::App.AppSettings2.Default.CompanyID : DBNull.Value)
                }
            };
            // Unlike Data_Get, the code comes from BusinessEntityCodeAr and the Parent_Name alias
            // carries ParentCostCenterID, a number, not a name; rows are sorted by Arabic name for
            // display.
            xClsDb.GetData(@"
                SELECT CC.CostCenterID AS CostCenterID,
                       eb.BusinessEntityCodeAr AS Center_Code,
                       eb.BusinessEntityNameAr AS CenterName,
                       CC.CostCenterType AS CenterType,
                       CC.ParentCostCenterID AS Parent_Name,
                       eb.BusinessCompanyID AS BusinessCompanyID
                FROM costcenter CC
                JOIN businessentity eb ON eb.BusinessEntityID = CC.CostCenterID
                JOIN businesscompany ec ON ec.BusinessCompanyID = eb.BusinessCompanyID
                WHERE eb.BusinessCompanyID = ?CompanyID" + businessTypeFilter + @"
                ORDER BY eb.BusinessEntityNameAr ASC", Params_Get_Lkp, Dt_Get_Lkp);
            // Adds CenterTypeAr the same way Data_Get does, so both tables expose the same display
            // column.
            EnrichLookupTypeArabic(Dt_Get_Lkp);
        }
        
        // جلب مركز تكلفة محدد
        public void Data_Get_WithID()
        {
            // Reads the CenterID property, so callers set it before calling; with no match
            // Dt_Get_WithID is simply empty.
            MySqlParameter[] Params_Get_WithID = {
                new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = CenterID }
            };

            Dt_Get_WithID = new DataTable();
            // Selects only costcenter columns, with no businessentity join, so name and code from
            // businessentity are not in this table.
            xClsDb.GetData(@"
                SELECT CC.*
                FROM costcenter CC
                WHERE CC.CostCenterID = ?CenterID", Params_Get_WithID, Dt_Get_WithID);
        }
        
        // جلب اسم مركز التكلفة من القيمة المخزنة
        public string GetCostCenterNameById(int centerID)
        {
            MySqlParameter[] Params_Get = {
                new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = centerID }
            };

            // LIMIT 1 takes the first match; a missing center or a NULL name both yield an empty
            // string, never null.
            object result = xClsDb.ExecuteScalar(@"
                SELECT eb.BusinessEntityNameAr as CenterName
                FROM costcenter CC
                JOIN businessentity eb ON eb.BusinessEntityID = CC.CostCenterID
                WHERE CC.CostCenterID = ?CenterID LIMIT 1", Params_Get);
            
            if (result != null && result != DBNull.Value)
                return Convert.ToString(result);
            
            return string.Empty;
        }
        
        // جلب المراكز الأبوية لملأ ComboBox (تتجزّأ مع الشركة)
        public DataTable GetParentCenters(int? excludeCenterId = null)
        {
            // Builds the parent picker list for the current company, leaving out transaction-type
            // centers and, when excludeCenterId is positive, the edited center and all its
            // descendants.
            var sel = new DataTable();
            MySqlParameter[] pars = {
                new MySqlParameter("@CompanyID", MySqlDbType.Int32)
                {
                    Value = (global::App.AppSettings2.Default.CompanyID > 0 ? (object)global::App.AppSettings2.Default.CompanyID : DBNull.Value)
                }
            };
            // Centers of type 'معاملات' are filtered out here, so they never appear as candidate
            // parents.
            xClsDb.GetData(@"
                SELECT CC.CostCenterID AS CostCenterID,
                       eb.BusinessEntityCodeAr AS Center_Code,
                       eb.BusinessEntityNameAr AS ParentCenterName,
                       CC.CostCenterType AS CenterType,
                       eb.BusinessCompanyID AS BusinessCompanyID
                FROM costcenter CC
                JOIN businessentity eb ON eb.BusinessEntityID = CC.CostCenterID
                WHERE eb.BusinessCompanyID = ?CompanyID AND cc.CostCenterType != 'معاملات'
                ORDER BY eb.BusinessEntityNameAr ASC", pars, sel);
            EnrichLookupTypeArabic(sel);

            if (excludeCenterId.HasValue && excludeCenterId.Value > 0)
            {
                // The center itself is added to its subtree so it cannot pick itself; for example
                // editing center 4 with descendants 7 and 9 blocks {4, 7, 9}.
                var blocked = new HashSet<int>(CostCenterHierarchyService.SubtreeIds(excludeCenterId.Value)) { excludeCenterId.Value };
                // Matching rows are collected first because removing rows from sel.Rows inside its
                // own foreach throws InvalidOperationException.
                var rows = new List<DataRow>();
                foreach (DataRow r in sel.Rows)
                {
                    if (r["CostCenterID"] != DBNull.Value && blocked.Contains(Convert.ToInt32(r["CostCenterID"]))) rows.Add(r);
                }
                foreach (var r in rows) sel.Rows.Remove(r);
                // AcceptChanges commits the removals so the returned table carries no pending
                // deletions to a binding source.
                sel.AcceptChanges();
            }

            return sel;
        }

        // المساعدة: تحويل النوع إلى العربية
        public string MapTypeToArabic(string type)
        {
            // Maps a canonical type code to its Arabic display label; null, empty or any unlisted
            // code returns the fallback label.
            switch (type)
            {
                case MelroliaBusinessTypeService.CentreGeneral: return "عام";
                case MelroliaBusinessTypeService.CentreTransactions: return "معاملات";
                case MelroliaBusinessTypeService.CentreProject: return MelroliaBusinessTypeService.ArabicProject;
                case MelroliaBusinessTypeService.CentreInternal: return MelroliaBusinessTypeService.ArabicInternal;
                default: return "غير معروف";
            }
        }
        // المساعدة: تحويل النوع من العربية
        public string MapTypeFromArabic(string type)
        {
            // Reverse of MapTypeToArabic, so Arabic labels from the UI become canonical codes; the
            // fallback label maps to CentreUnknown rather than staying as text.
            switch (type)
            {
                case "عام": return MelroliaBusinessTypeService.CentreGeneral;
                case "معامي": return MelroliaBusinessTypeService.CentreGeneral;
                case "معاملات": return MelroliaBusinessTypeService.CentreTransactions;
                case MelroliaBusinessTypeService.ArabicProject: return MelroliaBusinessTypeService.CentreProject;
                case MelroliaBusinessTypeService.ArabicInternal: return MelroliaBusinessTypeService.CentreInternal;
                case "غير معروف": return MelroliaBusinessTypeService.CentreUnknown;
                default:
                    // Any other non-blank value passes through unchanged, so a value that is
                    // already a canonical code survives Normalize; blanks become CentreUnknown.
                    return string.IsNullOrWhiteSpace(type) ? MelroliaBusinessTypeService.CentreUnknown : type;
            }
        }

        /// <summary>
        /// Shared by Data_Get_Lkp and GetParentCenters; a null table is ignored, and each row's
        /// CenterType is mapped the same way Data_Get does it.
        /// </summary>
        private void EnrichLookupTypeArabic(DataTable t)
        {
            if (t == null)
            {
                return;
            }

            if (!t.Columns.Contains("CenterTypeAr"))
            {
                t.Columns.Add("CenterTypeAr", typeof(string));
            }

            foreach (DataRow r in t.Rows)
            {
                r["CenterTypeAr"] = MapTypeToArabic(Convert.ToString(r["CenterType"]));
            }
        }

        public Boolean IsProjectType(string type)
        {
            // Because the input goes through MapTypeFromArabic first, both the Arabic project
            // label and the project code return true, compared without regard to case.
            return string.Equals(MapTypeFromArabic(type), MelroliaBusinessTypeService.CentreProject, StringComparison.OrdinalIgnoreCase);
        }

        // إنشاء رقم مركز تلقائي
        public string GenerateNextCenterCode()
        {
            // The maximum is taken over every costcenter row with no company filter, so numbering
            // is shared across companies; codes "7" and "12" give 12 + 1 = 13, and an empty table
            // gives 0 + 1 = 1.
            object maxValue = xClsDb.ExecuteScalar(@"SELECT IFNULL(MAX(CAST(cc.CostCenterCode AS UNSIGNED)), 0) + 1 
                FROM costcenter cc
                JOIN businessentity eb ON eb.BusinessEntityID = cc.CostCenterID", null);
            // A null result falls back to 1; the number goes back as a string because CenterCode
            // is a string.
            return Convert.ToInt32(maxValue ?? 1).ToString();
        }
        
        // التحقق من المركز الأب
        public bool IsValidParentSelection(int? selectedParentId, int currentCenterId, out string validationMessage)
        {
            // Checks run in order: no parent, self-parent, cycle, parent existence, then company
            // match; the first failure sets validationMessage and returns false.
            validationMessage = string.Empty;

            // null is always OK (top-level center)
            if (!selectedParentId.HasValue || selectedParentId.Value <= 0)
                return true;

            // 1) Cannot select itself as parent
            if (currentCenterId > 0 && selectedParentId.Value == currentCenterId)
            {
                validationMessage = MelroliaUiLabels.CostCenterSelfParent;
                return false;
            }

            // 2) Validate cost-center tree without SQL recursion, including legacy ancestry loops.
            if (currentCenterId > 0 && this.RaisesParentingToSelfCycle(selectedParentId.Value, currentCenterId))
            {
                validationMessage = MelroliaUiLabels.CostCenterParentCircular;
                return false;
            }

            // Only the parent's company is fetched; an empty result means the chosen parent ID
            // does not exist.
            DataTable parentCheckTable = new DataTable();
            MySqlParameter[] parentParams = {
                new MySqlParameter("@ParentID", MySqlDbType.Int32) { Value = selectedParentId.Value }
            };
            xClsDb.GetData(@"
                SELECT eb.BusinessCompanyID
                FROM costcenter cc
                JOIN businessentity eb ON eb.BusinessEntityID = cc.CostCenterID
                WHERE cc.CostCenterID = ?ParentID", parentParams, parentCheckTable);
            
            if (parentCheckTable.Rows.Count == 0)
            {
                validationMessage = MelroliaUiLabels.CostCenterParentMissing;
                return false;
            }
            
            object companyScopeValue = parentCheckTable.Rows[0]["BusinessCompanyID"];
            int currentCompanyScope = global::App.AppSettings2.Default.CompanyID;
            // The company check is skipped when the current company is not positive or the
            // parent's company is NULL or not positive; otherwise a parent from another company is
            // rejected.
            if (currentCompanyScope > 0 && companyScopeValue != DBNull.Value && Convert.ToInt32(companyScopeValue) > 0 && Convert.ToInt32(companyScopeValue) != currentCompanyScope)
            {
                validationMessage = "مركز التكلفة المختار ينتمي لشركة مختلفة";
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Reports whether selectedParentId is already a descendant of currentCenterId, because
        /// making a descendant the parent would close a loop in the tree.
        /// </summary>
        private bool RaisesParentingToSelfCycle(int selectedParentId, int currentCenterId)
        {
            DataTable table = new DataTable();
            MySqlParameter[] centerParam =
            {
                new MySqlParameter("@CompanyID", MySqlDbType.Int32)
                {
                    // With no positive company the DBNull parameter matches no rows, and the
                    // method returns false below, so no cycle is reported.
                    Value = global::App.AppSettings2.Default.CompanyID > 0 ? (object)global::App.AppSettings2.Default.CompanyID : DBNull.Value
                }
            };
            xClsDb.GetData(@"
                SELECT cc.CostCenterID, cc.ParentCostCenterID
                FROM costcenter cc
                JOIN businessentity eb ON eb.BusinessEntityID = cc.CostCenterID
                WHERE eb.BusinessCompanyID = ?CompanyID", centerParam, table);
            if (table.Rows.Count == 0)
            {
                return false;
            }

            // Inverts the parent links into a parent-to-children map so the walk can go downward
            // from the edited center.
            Dictionary<int, List<int>> childrenByParent = new Dictionary<int, List<int>>();
            foreach (DataRow row in table.Rows)
            {
                // Root centers have no parent and add no edge.
                if (row["ParentCostCenterID"] == DBNull.Value) continue;
                int parentId = Convert.ToInt32(row["ParentCostCenterID"]);
                int childId = Convert.ToInt32(row["CostCenterID"]);
                if (!childrenByParent.TryGetValue(parentId, out List<int> children))
                {
                    children = new List<int>();
                    childrenByParent[parentId] = children;
                }
                children.Add(childId);
            }

            // Iterative depth-first walk with an explicit stack, avoiding recursion in both C# and
            // SQL.
            Stack<int> stack = new Stack<int>();
            HashSet<int> visited = new HashSet<int>();
            stack.Push(currentCenterId);
            while (stack.Count > 0)
            {
                int current = stack.Pop();
                // visited stops the walk from looping forever if the stored data already holds a
                // cycle; a node with no children is skipped.
                if (!visited.Add(current) || !childrenByParent.TryGetValue(current, out List<int> children)) continue;
                foreach (int child in children)
                {
                    // Example: tree 1→2→3, editing 1 with parent 3: pop 1 pushes 2, pop 2 finds
                    // child 3 equal to the selected parent, so true.
                    if (child == selectedParentId) return true;
                    stack.Push(child);
                }
            }

            return false;
        }
        
        // التحقق من أن المركز الحالي لا يوجد في شجرة كبار/أصوله
        private void EnsureCenterDoesNotContainParent()
        {
            // Turns a failed parent validation into an exception so Save and Update stop before
            // any SQL runs; an empty message falls back to the generic invalid-relation label.
            if (!IsValidParentSelection(ParentID, CenterID, out string validationMessage))
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(validationMessage) ? MelroliaUiLabels.CostCenterParentRelationInvalid : validationMessage);
            }
        }
        // حفظ مركز التكلفة
        public bool Save()
        {
            // Normalize runs before validation so the type is already canonical and the strings
            // trimmed when the parameters are built.
            Normalize();
            EnsureCenterDoesNotContainParent();

            // Checked once and used for both the column list and the VALUES list, so the two
            // always agree.
            bool hasWriteFunction = this.SupportsWriteCenterFunction();
            // The INSERT text is assembled from MelroliaCommandSql.CostCenterInsert plus the
            // optional CenterFunction column, and ends with SELECT LAST_INSERT_ID() so one
            // ExecuteScalar returns the new key.
            string sql = MelroliaCommandSql.CostCenterInsert
                + (hasWriteFunction ? ",CenterFunction" : string.Empty)
                + ") VALUES ("
                + "?CostCenterType,?ParentID,?CompanyID,?Is_Active" + (hasWriteFunction ? ",?CenterFunction" : string.Empty)
                + ");SELECT LAST_INSERT_ID();";

            // The whole insert sequence runs inside a single xClsDb.InConnection callback.
            xClsDb.InConnection(() =>
            {
                bool restore = false;
                try
                {
                    var getCover = xClsDb.ExecuteScalar(MelroliaCommandSql.CostCenterAllowInserts, null);
                    // The insert goes ahead only when CostCenterAllowInserts returns exactly 1;
                    // null, DBNull or any other value raises a user-facing error.
                    restore = getCover != null && getCover != DBNull.Value && Convert.ToInt32(getCover) == 1;
                    if (!restore)
                    {
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(MelroliaUiLabels.CostCenterStandardModeCover));
                    }

                    if (string.IsNullOrWhiteSpace(CenterCode))
                    {
                        // A blank code is filled from GenerateNextCenterCode before the parameters
                        // are built, so the generated code is what BuildSaveParameters sees.
                        CenterCode = GenerateNextCenterCode();
                    }

                    object id = xClsDb.ExecuteScalar(sql, BuildSaveParameters(false));
                    // A null or DBNull key leaves CenterID at 0, which makes Save return false.
                    CenterID = (id == null || id == DBNull.Value) ? 0 : Convert.ToInt32(id);
                }
                finally
                {
                    // The CostCenterAllowDeletes command runs only when the insert gate returned
                    // 1, and any error from it is swallowed so it cannot replace the insert's own
                    // exception or result.
                    if (restore)
                    {
                        try { xClsDb.ExecuteScalar(MelroliaCommandSql.CostCenterAllowDeletes, null); } catch { /* فشل الإرجاع */ }
                    }
                }
            });

            // Invalidate is called after the connection block, so it runs only if no exception
            // escaped.
            CostCenterHierarchyService.Invalidate();
            return CenterID > 0;
        }
        
        // تحديث مركز التكلفة
        public bool Update()
        {
            Normalize();
            EnsureCenterDoesNotContainParent();

            // The SET clause for CenterFunction is inserted between the base UPDATE and its WHERE
            // clause only when SupportsWriteCenterFunction is true.
            string sqlUpdate = MelroliaCommandSql.CostCenterUpdateTargetId
                + (this.SupportsWriteCenterFunction() ? MelroliaCommandSql.CostCenterUpdateCenterFunctionSetClause : string.Empty)
                + MelroliaCommandSql.CostCenterUpdateTargetIdWhereClause;
            // Passing true adds @CenterID, which the WHERE clause needs to target the row.
            xClsDb.RunSql(sqlUpdate, BuildSaveParameters(true));
            CostCenterHierarchyService.Invalidate();
            // The return value is always true once RunSql returns; failures surface only as
            // exceptions.
            return true;
        }
        
        // دالة مساعدة لتوحيد معاملات الحفظ/التحديث
        private MySqlParameter[] BuildSaveParameters(bool includeId)
        {
            // Save and Update share this list, so a parameter their SQL does not reference is
            // still sent.
            List<MySqlParameter> parameters = new List<MySqlParameter>();
            // A blank code is sent as NULL rather than an empty string; the name is always sent,
            // as empty text if it is null.
            parameters.Add(new MySqlParameter("@CostCenterCode", MySqlDbType.VarChar) { Value = (!string.IsNullOrWhiteSpace(CenterCode) ? (object)CenterCode.Trim() : DBNull.Value) });
            parameters.Add(new MySqlParameter("@BusinessEntityNameAr", MySqlDbType.VarChar) { Value = (CenterName ?? string.Empty).Trim() });
            // A null type becomes CentreUnknown; after Normalize this is already canonical.
            parameters.Add(new MySqlParameter("@CostCenterType", MySqlDbType.VarChar) { Value = CenterType ?? MelroliaBusinessTypeService.CentreUnknown });
            parameters.Add(new MySqlParameter("@ParentID", MySqlDbType.Int32) { Value = (ParentID.HasValue ? (object)ParentID.Value : DBNull.Value) });
            // CompanyID is sent as is, even when zero, unlike the read methods, which turn a
            // non-positive company into NULL.
            parameters.Add(new MySqlParameter("@CompanyID", MySqlDbType.Int32) { Value = global::App.AppSettings2.Default.CompanyID });
            parameters.Add(new MySqlParameter("@Is_Active", MySqlDbType.Bit) { Value = IsActive });
            // Only values 5 through 9 are written; null or anything outside that range is stored
            // as NULL, for example 4 or 10 become NULL.
            parameters.Add(new MySqlParameter("@CenterFunction", MySqlDbType.Int16) { Value = CenterFunction.HasValue && CenterFunction.Value >= 5 && CenterFunction.Value <= 9 ? (object)CenterFunction.Value : DBNull.Value });
            // Insert omits the ID because the database assigns it; Update needs it for the WHERE
            // clause.
            if (includeId) parameters.Add(new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = CenterID });
            return parameters.ToArray();
        }

        private bool SupportsWriteCenterFunction()
        {
            // Both the caller's WriteCenterFunction flag and a schema check on the CenterFunction
            // column must hold.
            return WriteCenterFunction && MelroliaSchemaContract.HasCostCenterFunctionColumn(xClsDb);
        }

        // Trim strings up-front so "duplicate / name-length" checks and the saved data agree.
        public void Normalize()
        {
            // A blank code becomes null so Save knows to generate one; the type is converted from
            // an Arabic label to its code.
            CenterCode = string.IsNullOrWhiteSpace(CenterCode) ? null : CenterCode.Trim();
            CenterName = (CenterName ?? string.Empty).Trim();
            CenterType = MapTypeFromArabic(CenterType);
        }
        
        // التحقق من وجود مركز تكلفة مماثل (قبل الإدخال)
        public bool IsDuplicateForInsert()
        {
            // Counts across all companies: the code is matched against BusinessEntityCodeAr, and
            // the name is a duplicate only when both name and type match; call after Normalize so
            // trimmed and canonical values are compared.
            string sql = @"SELECT 
                              (SELECT COUNT(*) FROM costcenter cc JOIN businessentity eb ON eb.BusinessEntityID = cc.CostCenterID WHERE eb.BusinessEntityCodeAr = ?name_ar) AS CenterCodeCount,
                              (SELECT COUNT(*) FROM costcenter cc JOIN businessentity eb ON eb.BusinessEntityID = cc.CostCenterID WHERE eb.BusinessEntityNameAr = ?arabic_name AND cc.CostCenterType = ?business_type) AS NameDuplicateCount";
            DataTable dt = new DataTable();
            xClsDb.GetData(sql, new MySqlParameter[] {
                new MySqlParameter("@name_ar", (object)CenterCode ?? DBNull.Value),
                new MySqlParameter("@arabic_name", (CenterName ?? string.Empty).Trim()),
                new MySqlParameter("@business_type", CenterType ?? MelroliaBusinessTypeService.CentreUnknown)
            }, dt);
            
            // The outer SELECT of two scalar subqueries always returns exactly one row, so Rows[0]
            // exists even when nothing matches.
            int codeCount = Convert.ToInt32(dt.Rows[0]["CenterCodeCount"]);
            int nameDuplicateCount = Convert.ToInt32(dt.Rows[0]["NameDuplicateCount"]);
            
            return codeCount > 0 || nameDuplicateCount > 0;
        }
        
        // التحقق من وجود مركز تكلفة مماثل (قبل التحديث)
        public bool IsDuplicateForUpdate()
        {
            // Same as the insert check but excludes the center's own CenterID, so an unchanged
            // record does not count as its own duplicate.
            string sql = @"SELECT 
                              (SELECT COUNT(*) FROM costcenter cc JOIN businessentity eb ON eb.BusinessEntityID = cc.CostCenterID WHERE eb.BusinessEntityCodeAr = ?name_ar AND cc.CostCenterID != ?cost_center_id) AS CenterCodeCount,
                              (SELECT COUNT(*) FROM costcenter cc JOIN businessentity eb ON eb.BusinessEntityID = cc.CostCenterID WHERE eb.BusinessEntityNameAr = ?arabic_name AND cc.CostCenterType = ?business_type AND cc.CostCenterID != ?cost_center_id) AS NameDuplicateCount";
            DataTable dt = new DataTable();
            xClsDb.GetData(sql, new MySqlParameter[] {
                new MySqlParameter("@name_ar", (object)CenterCode ?? DBNull.Value),
                new MySqlParameter("@arabic_name", (CenterName ?? string.Empty).Trim()),
                new MySqlParameter("@business_type", CenterType ?? MelroliaBusinessTypeService.CentreUnknown),
                new MySqlParameter("@cost_center_id", CenterID)
            }, dt);
            
            int codeCount = Convert.ToInt32(dt.Rows[0]["CenterCodeCount"]);
            int nameDuplicateCount = Convert.ToInt32(dt.Rows[0]["NameDuplicateCount"]);
            
            return codeCount > 0 || nameDuplicateCount > 0;
        }
        
        // التحقق من إمكانية الحذف
        public string CanDeleteCenterReason(int centerId)
        {
            // Default overload checks every dependency, including the project profile table.
            return CanDeleteCenterReason(centerId, false);
        }

        /// <summary>
        /// Returns the reason a cost center cannot be deleted, or null when it can.
        /// When ignoreOwnProjectProfile is set, the project profile table is not checked.
        /// </summary>
        public string CanDeleteCenterReason(int centerId, bool ignoreOwnProjectProfile)
        {
            // A missing or non-positive ID is treated as a reason, so the result is never null for
            // it.
            if (centerId <= 0) return MelroliaUiLabels.CostCenterDeleteTargetMissing;

            string reason;
            // Profile tables and their cost-center columns come from a catalog query, so the first
            // set of checks depends on that data, not on a fixed list.
            var profileParentChecks = this.GetBusinessProfileParentCheckList();
            foreach (var profileParentCheck in profileParentChecks)
            {
                // The project profile table is matched without regard to case and skipped only
                // when the caller asks for it.
                if (ignoreOwnProjectProfile
                    && string.Equals(profileParentCheck.tableName, "projectbusinessinformation", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The table and column names from the catalog are placed straight into the SQL
                // text; only the center ID is a parameter.
                if (this.CheckDependency(centerId, $"SELECT COUNT(*) FROM {profileParentCheck.tableName} WHERE {profileParentCheck.columnName} = ?CenterID LIMIT 1",
                    $"مركز التكلفة مرتبط بـ {GetTableDisplayName(profileParentCheck.tableName)} وملف الكيان التجاري الفعلي، وهما مركزا الذمة الرئيسيّان", out reason))
                    return reason;
            }

            // After the profile checks, fixed checks run in order: employees, BOQ, items, project
            // master, journal entries; the first hit decides the returned reason.
            if (this.CheckDependency(centerId, MelroliaCommandSql.CostCenterDependencyEmployeeCoverCheck, MelroliaUiLabels.CostCenterDeleteEmployeesStructuralDependency, out reason))
                return reason;
            if (this.CheckDependency(centerId, MelroliaCommandSql.CostCenterDependencyBoqMasterCheck, MelroliaUiLabels.CostCenterDeleteBoqStructuralDependency, out reason))
                return reason;
            if (this.CheckDependency(centerId, MelroliaCommandSql.CostCenterDependencyItemMasterCheck, MelroliaUiLabels.CostCenterDeleteItemsStructuralDependency, out reason))
                return reason;
            if (this.CheckDependency(centerId, MelroliaCommandSql.CostCenterDependencyProjectMasterCheck, MelroliaUiLabels.CostCenterDeleteProjectMasterStructuralDependency, out reason))
                return reason;
            if (this.CheckDependency(centerId, MelroliaCommandSql.CostCenterDependencyJournalEntryCheck, MelroliaUiLabels.CostCenterDeleteJournalStructuralDependency, out reason))
                return reason;
            
            // Null means every check found zero rows and none failed.
            return null; // Can delete
        }

        private bool CheckDependency(int centerId, string sql, string reason, out string message)
        {
            // message stays null unless a dependency is found or the query fails.
            message = null;
            try
            {
                MySqlParameter[] parameters = new[] { new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = centerId } };
                object result = xClsDb.ExecuteScalar(sql, parameters);
                // A null or DBNull count is treated as zero, meaning no dependency.
                int count = result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
                if (count > 0)
                {
                    message = reason;
                    return true;
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.General, MelroliaCostCenterConstants.ErrPointValidateCostCenterDeleteDependencies, null, "CostCenter", "CanDeleteCenterReason", null, "CenterID", centerId.ToString(), MelroliaErrorSeverity.Error);
                // Fail closed: if dependency validation fails, block deletion and show clear message.
                message = "تعذّر التحقق من الارتباطات قبل الحذف." + Environment.NewLine + "لن يتم حذف مركز التكلفة لتجنّب كسر العلاقات.";
                return true;
            }
            return false;
        }

        private System.Collections.Generic.List<(string tableName, string columnName)> GetBusinessProfileParentCheckList()
        {
            // Builds (table, column) pairs from each catalog row for CanDeleteCenterReason to
            // check one by one.
            var checks = new System.Collections.Generic.List<(string tableName, string columnName)>();
            DataTable profiles = new DataTable();
            xClsDb.GetData(MelroliaCommandSql.CostCenterBusinessProfileParentCheckListSelect, null, profiles);

            foreach (DataRow row in profiles.Rows)
            {
                string tableName = Convert.ToString(row[MelroliaCanonicalStrings.Catalog.TableName]);
                string columnName = Convert.ToString(row[MelroliaCanonicalStrings.Catalog.CostCenterReferenceColumn]);
                // Rows with a blank table or column name are skipped, since they would produce
                // invalid SQL.
                if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName)) continue;
                checks.Add((tableName, columnName));
            }

            return checks;
        }

        private static string GetTableDisplayName(string tableName)
        {
            // Lowercased with the invariant culture so any casing from the catalog matches the
            // labels.
            switch ((tableName ?? string.Empty).ToLowerInvariant())
            {
                case "projectbusinessinformation": return "بيانات مشروع";
                case "branchbusinessinformation": return "بيانات فرع";
                case "warehousebusinessinformation": return "بيانات مخزن";
                case "expainsurancebusinessinformation": return "بيانات تأمين عمال";
                case "mediinsurancebusinessinformation": return "بيانات تأمين طبي";
                case "insurancebusinessinformation": return "بيانات تأمين تجاري";
                case "bankbusinessinformation": return "بيانات بنك";
                case "laborofficebusinessinformation": return "بيانات مكتب خدمات العمالة";
                case "carbusinessinformation": return "بيانات سيارة";
                case "computerbusinessinformation": return "بيانات حاسوب";
                case "phonebusinessinformation": return "بيانات هاتف";
                case "otherdevicesbusinessinformation": return "بيانات جهاز";
                // Unknown tables still get a label that contains the raw table name, so the
                // message never leaves out the source.
                default: return "بيانات إضافية (" + tableName + ")";
            }
        }

        // حذف مركز تكلفة مع التحقق من الاعتماديات
        public bool Delete()
        {
            // DaqiqDeletionGuard.Ensure is invoked first with this operation's key, before any
            // dependency query.
            global::RalveDor.Classes.DaqiqDeletionGuard.Ensure("RalveDor.Models.CostCenter.HardDeleteCostCenter", "legacy_tx_atomic_precheck");
            // Any non-empty reason blocks the delete and returns false without telling the caller
            // which reason applied; call CanDeleteCenterReason directly to get it.
            if (!string.IsNullOrWhiteSpace(CanDeleteCenterReason(CenterID)))
            {
                return false;
            }

            MySqlParameter[] Params_Delete = {
                new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = CenterID }
            };
            // The delete runs only after every dependency check returned zero rows without error.
            xClsDb.RunSql(MelroliaCommandSql.CostCenterHardDelete, Params_Delete);
            CostCenterHierarchyService.Invalidate();
            return true;
        }
    }
}
