/*
 * Reads and writes account category rows through xClsDb, with every SQL text and parameter name
 * taken from UiStrings. Each Data_Get method replaces one of the public DataTables with a fresh
 * fill: the tree, the lookup, or the single row for AccountCatID. Insert and Update send the
 * current property values through BuildParams, and Insert first fills a missing CatCode from
 * GetNextCatCode. The duplicate, system and circular-reference checks are separate queries that
 * Insert and Update never call, so those two save whatever the properties hold. Delete runs its
 * own checks and throws instead of deleting.
 */
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using Localization2;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;

namespace RalveDor
{
    public class AccountCategory : ClsStatic
    {
        [Key]
        public int AccountCatID { get; set; }

        [Required, MaxLength(100)]
        public string AccountCatName { get; set; } = string.Empty;

        public int CatCode { get; set; }

        public int? ParentCatID { get; set; }

        /// <summary>
        /// Each Data_Get method assigns a new DataTable here instead of clearing the old one, so
        /// anything holding the previous instance keeps the old rows.
        /// </summary>
        public DataTable Dt_Get = new DataTable();
        public DataTable Dt_Get_WithID = new DataTable();
        public DataTable Dt_Get_Lkp = new DataTable();

        // ── متدهای بارگذاری ─────────────────────────────────────────────

        public void Data_Get()
        {
            Dt_Get = new DataTable();
            // RecordsCount, inherited from ClsStatic, is set only by this full load, not by the
            // lookup or single-row loads.
            xClsDb.GetData(UiStrings.AccountCategorySelectTreeSql(), null, Dt_Get);
            RecordsCount = Dt_Get.Rows.Count;
        }

        public void Data_Get_Lkp()
        {
            Dt_Get_Lkp = new DataTable();
            xClsDb.GetData(UiStrings.AccountCategorySelectLookupSql(), null, Dt_Get_Lkp);
        }

        public void Data_Get_WithID()
        {
            Dt_Get_WithID = new DataTable();
            // Reads the row for the current AccountCatID, so that property must be set before the
            // call.
            xClsDb.GetData(
                UiStrings.AccountCategorySelectOneSql(),
                new[] { new MySqlParameter(UiStrings.AccountCatIdParameter(), AccountCatID) },
                Dt_Get_WithID);
        }

        // ── کد حساب والد ────────────────────────────────────────────────────

        public int GetNextCatCode(int? parentId = null)
        {
            // A null, zero or negative parent falls back to the root query; GetNextCatCode(7) uses
            // the child query with 7 bound, and GetNextCatCode(0) uses the root query with no
            // parameters.
            string sql = parentId.HasValue && parentId.Value > 0
                ? UiStrings.AccountCategoryNextCatCodeChildSql()
                : UiStrings.AccountCategoryNextCatCodeRootSql();

            var p = parentId.HasValue && parentId.Value > 0
                ? new[] { new MySqlParameter(UiStrings.ParentIdParameter(), MySqlDbType.Int32) { Value = parentId.Value } }
                : null;

            // The scalar is converted as returned; a null result becomes 0.
            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, p));
        }

        // ── درج و بروزرسانی ─────────────────────────────────────────────

        public void Insert()
        {
            // The begin query, the code lookup, the insert and the end query all run inside one
            // InConnection callback.
            xClsDb.InConnection(() =>
            {
                bool force = false;
                try
                {
                    // The begin query must return exactly 1. Any other number, null or DBNull
                    // leaves force false and aborts with a user-facing error before anything is
                    // written.
                    object vf = xClsDb.ExecuteScalar(UiStrings.AccountCategoryBeginInsertSql(), null);
                    force = vf != null && vf != DBNull.Value && Convert.ToInt32(vf) == 1;

                    if (!force)
                    {
                        throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                            UiStrings.AccountCategoryBeginInsertFailedMessage()));
                    }

                    // A CatCode of 0 or less is replaced by the next code under ParentCatID, and
                    // the property keeps that value after the call.
                    if (CatCode <= 0)
                    {
                        CatCode = GetNextCatCode(ParentCatID);
                    }

                    xClsDb.RunSql(
                        UiStrings.AccountCategoryInsertSql(),
                        BuildParams(false));
                }
                finally
                {
                    // The end query runs only when the begin query returned 1, even if the code
                    // lookup or the insert threw. Its own errors are swallowed so they cannot
                    // replace an exception already in flight.
                    if (force)
                    {
                        try
                        {
                            xClsDb.ExecuteScalar(UiStrings.AccountCategoryEndInsertSql(), null);
                        }
                        catch
                        {
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Writes the same fields as Insert plus the id, but does not fill CatCode, so a zero code
        /// is saved as zero.
        /// </summary>
        public void Update()
        {
            xClsDb.RunSql(
                UiStrings.AccountCategoryUpdateSql(),
                BuildParams(true));
        }

        private MySqlParameter[] BuildParams(bool withId)
        {
            // Parameter order is the name (trimmed, with null saved as empty), the code, and the
            // parent (null saved as DBNull), followed by the id only when withId is true, as
            // Update needs.
            var list = new List<MySqlParameter>
            {
                new(UiStrings.AccountCatNameParameter(),
                    MySqlDbType.VarChar) { Value = (AccountCatName ?? string.Empty).Trim() },
                new(UiStrings.CatCodeParameter(),
                    MySqlDbType.Int32) { Value = CatCode },
                new(UiStrings.ParentCatIdParameter(),
                    MySqlDbType.Int32) { Value = ParentCatID.HasValue ? (object)ParentCatID.Value : DBNull.Value }
            };

            if (withId)
                list.Add(new MySqlParameter(UiStrings.AccountCatIdParameter(), MySqlDbType.Int32) { Value = AccountCatID });

            return list.ToArray();
        }

        // ── متدهای کمک ―――――――――――――――――――――――――――――――

        /// <summary>بررسی سرگروه حساب - حذف و ویرایش حسابهای سرگروه ممنوع است</summary>
        public bool IsCategorySystem(int id)
        {
            // Only a scalar of exactly 1 counts as a system category; null, DBNull or any other
            // number gives false.
            object r = xClsDb.ExecuteScalar(
                UiStrings.AccountCategoryIsSystemSql(),
                new[] { new MySqlParameter(UiStrings.AccountCatIdParameter(), id) });
            return r != null && r != DBNull.Value && Convert.ToInt32(r) == 1;
        }

        public bool IsNameDup_ForInsert()
        {
            // Compares the trimmed name, the same text Insert would save. A null count converts to
            // 0 and gives false.
            object r = xClsDb.ExecuteScalar(
                UiStrings.AccountCategoryCountNameDupInsertSql(),
                new[] { new MySqlParameter(UiStrings.NameParameter(), (AccountCatName ?? string.Empty).Trim()) });
            return Convert.ToInt32(r) > 0;
        }

        public bool IsNameDup_ForUpdate()
        {
            // Same as the insert check, but binds AccountCatID alongside the trimmed name.
            object r = xClsDb.ExecuteScalar(
                UiStrings.AccountCategoryCountNameDupUpdateSql(),
                new[]
                {
                    new MySqlParameter(UiStrings.NameParameter(), (AccountCatName ?? string.Empty).Trim()),
                    new MySqlParameter(UiStrings.AccountCatIdParameter(), AccountCatID)
                });
            return Convert.ToInt32(r) > 0;
        }

        public bool IsCodeDup_ForInsert()
        {
            // Checks CatCode as it stands. If it is still 0 here, Insert replaces it later, so the
            // checked code and the saved code can differ.
            object r = xClsDb.ExecuteScalar(
                UiStrings.AccountCategoryCountCodeDupSql(),
                new[] { new MySqlParameter(UiStrings.CatCodeLookupParameter(), CatCode) });
            return Convert.ToInt32(r) > 0;
        }

        public bool IsCodeDup_ForUpdate()
        {
            object r = xClsDb.ExecuteScalar(
                UiStrings.AccountCategoryCountCodeDupUpdateSql(),
                new[]
                {
                    new MySqlParameter(UiStrings.CatCodeLookupParameter(), CatCode),
                    new MySqlParameter(UiStrings.AccountCatIdParameter(), AccountCatID)
                });
            return Convert.ToInt32(r) > 0;
        }

        /// <summary>
        /// Walk up the parent chain from newParentId to see whether we return to currentId.
        /// Returns true if parenting via newParentId would create a cycle.
        /// Guards against malformed data where ParentCatID is NULL or missing — in that case
        /// the walk simply terminates when it reaches a row with no further parent.
        /// </summary>
        public bool WouldCreateCircularReference(int currentId, int? newParentId)
        {
            // Ids that are not positive and a missing parent never count as a cycle, while a
            // category made its own parent always does.
            if (currentId <= 0 || !newParentId.HasValue || newParentId.Value <= 0) return false;
            if (currentId == newParentId.Value) return true;

            // For example, with currentId 5 and newParentId 8, the walk visits 8, reads its parent
            // 3, visits 3, reads its parent 5 and returns true. If 3 had no parent, the query
            // gives null or DBNull and the loop ends with false.
            int? cursor = newParentId;
            var seen = new HashSet<int>();
            while (cursor.HasValue && cursor.Value > 0)
            {
                if (!seen.Add(cursor.Value)) return true;        // pre-existing cycle in data
                if (cursor.Value == currentId) return true;      // we'd walk into ourselves
                object r = xClsDb.ExecuteScalar(
                    UiStrings.AccountCategoryParentIdSql(),
                    new[] { new MySqlParameter(UiStrings.AccountCatIdParameter(), cursor.Value) });
                if (r == null || r == DBNull.Value) break;
                // Each step issues one query, so the number of round trips equals the depth of the
                // chain walked.
                cursor = Convert.ToInt32(r);
            }
            return false;
        }

        /// <summary>
        /// Delete the account. Throws InvalidOperationException when the row
        /// has children, or is referenced by documents.
        /// </summary>
        public bool Delete()
        {
            // The deletion guard runs before any query. The children count and the document count
            // follow, and the row is deleted only when both are 0.
            DaqiqDeletionGuard.Ensure(UiStrings.AccountTableName(), UiStrings.AccountIdColumnName());

            // The same parameter array is reused by all three statements below.
            var p = new[] { new MySqlParameter(UiStrings.AccountCatIdParameter(), AccountCatID) };

            if (Convert.ToInt32(xClsDb.ExecuteScalar(UiStrings.AccountCategoryHasChildrenSql(), p)) > 0)
                throw new InvalidOperationException(
                    UiStrings.AccountCategoryDeleteBlockedHasChildrenMessage());

            if (Convert.ToInt32(xClsDb.ExecuteScalar(UiStrings.AccountCategoryDocRefCountSql(), p)) > 0)
                throw new InvalidOperationException(
                    UiStrings.AccountCategoryDeleteBlockedHasDocumentsMessage());

            xClsDb.RunSql(UiStrings.AccountCategoryDeleteSql(), p);
            return true;
        }
    }
}
