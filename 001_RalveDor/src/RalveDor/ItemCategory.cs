/*
 * Loads, inserts, updates, checks and deletes item categories in MySQL, taking SQL text and
 * parameter names from RalveDoreries.ItemCategory and running them through DatabaseAccess. Callers
 * set CategoryID and CategoryName first, and each query method reads those properties as its
 * parameters. Every write marks the item-category cache dirty with a reason for that operation.
 * Delete refuses to remove a category that items or child categories still reference and shows a
 * warning instead. AddQuickCategoryToDb validates, inserts and returns the new ID or a status code
 * in one call.
 */
using System;
using System.Data;
using System.ComponentModel.DataAnnotations;
using MySql.Data.MySqlClient;
using System.Windows.Forms;

using RalveDor.Classes.Classes_General;
using RalveDor;
using RalveDor.Models;
using RalveDor.Classes;

namespace RalveDor
{

    public class ItemCategory : ClsStatic
    {
        [Key]
        public int CategoryID { get; set; }

        [Required]
        [MaxLength(100)]
        public string CategoryName { get; set; }

        /// <summary>
        /// Holds the result of Data_Get, which replaces it with a new table on each call, so a
        /// reference taken earlier keeps the old rows.
        /// </summary>
        public DataTable Dt_Get = new DataTable();
        public DataTable Dt_Get_WithID = new DataTable();

        // ==========================
        // دوال العرض
        // ==========================
        public void Data_Get()
        {
            var query = RalveDoreries.ItemCategory.GetAll();

            Dt_Get = new DataTable();
            DatabaseAccess.GetData(query, null, Dt_Get);
            // RecordsCount is not declared in this class; it is set here to the number of rows
            // just loaded, for example 0 for an empty result.
            RecordsCount = Dt_Get.Rows.Count;
        }

        public void Data_Get_WithID()
        {
            var query = RalveDoreries.ItemCategory.GetById();

            Dt_Get_WithID = new DataTable();

            // CategoryID must be set before this call, because its current value is the only
            // parameter; an unset ID is 0.
            DatabaseAccess.GetData(query, new MySqlParameter[]
            {
                new MySqlParameter(RalveDoreries.ItemCategory.ParamId, MySqlDbType.Int32) { Value = CategoryID }
            }, Dt_Get_WithID);
        }

        // ==========================
        // الإدخال
        // ==========================
        public void Insert()
        {

            xSqlStr = RalveDoreries.ItemCategory.Insert();

            // A null CategoryName is sent as the localized empty-value text instead of a database
            // NULL.
            MySqlParameter[] xMyP = new MySqlParameter[]
            {
                new MySqlParameter(RalveDoreries.ItemCategory.ParamName, MySqlDbType.VarChar) { Value = CategoryName ?? Localization2.UiStrings.EmptyValueText() }
            };

            DatabaseAccess.RunSql(xSqlStr, xMyP);
            // The cache is marked dirty only after RunSql returns, so an exception from the insert
            // leaves the cache flag untouched.
            DaqiqCacheInvalidationService.MarkItemCategoriesDirty(RalveDoreries.ItemCategory.DirtyReasonInsert);
        }

        // ==========================
        // التعديل
        // ==========================
        public void Update()
        {
            xSqlStr = RalveDoreries.ItemCategory.Update();

            MySqlParameter[] xMyP = new MySqlParameter[]
            {
                new MySqlParameter(RalveDoreries.ItemCategory.ParamName, MySqlDbType.VarChar) { Value = CategoryName ?? Localization2.UiStrings.EmptyValueText() },
                new MySqlParameter(RalveDoreries.ItemCategory.ParamId, MySqlDbType.Int32) { Value = CategoryID }
            };

            DatabaseAccess.RunSql(xSqlStr, xMyP);
            DaqiqCacheInvalidationService.MarkItemCategoriesDirty(RalveDoreries.ItemCategory.DirtyReasonUpdate);
        }

        public bool IsDuplicateForInsert()
        {
            var query = RalveDoreries.ItemCategory.ExistsByName();
            var par = new[]
            {
                new MySqlParameter(RalveDoreries.ItemCategory.ParamName, MySqlDbType.VarChar) { Value = CategoryName }
            };
            // Convert.ToInt32 turns the scalar into a count, and any value above zero means the
            // name already exists.
            return Convert.ToInt32(DatabaseAccess.ExecuteScalar(query, par)) > 0;
        }

        public bool IsDuplicateForUpdate()
        {
            // This is the same check as for insert, but the current ID is also passed so that the
            // row being edited is not counted as its own duplicate.
            var query = RalveDoreries.ItemCategory.ExistsByNameAndIdNot();
            var par = new[]
            {
                new MySqlParameter(RalveDoreries.ItemCategory.ParamName, MySqlDbType.VarChar) { Value = CategoryName },
                new MySqlParameter(RalveDoreries.ItemCategory.ParamId, MySqlDbType.Int32) { Value = CategoryID }
            };
            return Convert.ToInt32(DatabaseAccess.ExecuteScalar(query, par)) > 0;
        }

        public bool Delete()
        {
            DaqiqDeletionGuard.Ensure(RalveDoreries.ItemCategory.DeleteEntityType, RalveDoreries.ItemCategory.DeleteReason);

            var itemsQuery = RalveDoreries.ItemCategory.ExistsInItems();
            object itemsObj = DatabaseAccess.ExecuteScalar(itemsQuery, new MySqlParameter[]
            {
                new MySqlParameter(RalveDoreries.ItemCategory.ParamId, MySqlDbType.Int32) { Value = CategoryID }
            });

            // Items that reference this category are checked first; after the warning the method
            // returns false without running the child query or the delete.
            if (Convert.ToInt32(itemsObj) > 0)
            {
                MessageBox.Show(RalveDoreries.ItemCategory.DeleteBlockedByItemsMessage, RalveDoreries.ItemCategory.InfoTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var childQuery = RalveDoreries.ItemCategory.CountChildren();
            object childObj = DatabaseAccess.ExecuteScalar(childQuery, new MySqlParameter[]
            {
                new MySqlParameter(RalveDoreries.ItemCategory.ParamId, MySqlDbType.Int32) { Value = CategoryID }
            });
            // Deletion is blocked by a non-null, non-DBNull child count above zero.
            if (childObj != null && childObj != DBNull.Value && Convert.ToInt32(childObj) > 0)
            {
                MessageBox.Show(RalveDoreries.ItemCategory.DeleteBlockedByChildMessage + Environment.NewLine + RalveDoreries.ItemCategory.DeleteBlockedActionMessage, RalveDoreries.ItemCategory.InfoTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            xSqlStr = RalveDoreries.ItemCategory.Delete();
            DatabaseAccess.RunSql(xSqlStr, new MySqlParameter[]
            {
                new MySqlParameter(RalveDoreries.ItemCategory.ParamId, MySqlDbType.Int32) { Value = CategoryID }
            });

            DaqiqCacheInvalidationService.MarkItemCategoriesDirty(RalveDoreries.ItemCategory.DirtyReasonDelete);

            return true;
        }

        public int AddQuickCategoryToDb(string categoryName)
        {
            try
            {
                // Blank or whitespace-only names return 0 before any database work.
                if (string.IsNullOrWhiteSpace(categoryName))
                    return 0;

                // CheckConn is called a second time when the first call fails, and 0 is returned
                // only if both calls fail.
                if (!DatabaseAccess.CheckConn() && !DatabaseAccess.CheckConn()) return 0;

                // Reject duplicate category name
                if (ExistsCategoryName(categoryName))
                    return -1;

                // Trimming also overwrites the instance's CategoryName, so later Update or
                // IsDuplicate calls use the trimmed value.
                CategoryName = categoryName.Trim();

                // Return codes are 0 for a blank name, no connection or an exception, -1 for a
                // duplicate, and otherwise the new ID narrowed from long to int.
                long newId = DatabaseAccess.ExecuteInsertGetId(RalveDoreries.ItemCategory.Insert(), new MySqlParameter[]
                {
                    new MySqlParameter(RalveDoreries.ItemCategory.ParamName, MySqlDbType.VarChar) { Value = CategoryName }
                });

                DaqiqCacheInvalidationService.MarkItemCategoriesDirty(RalveDoreries.ItemCategory.DirtyReasonQuickAdd);
                return (int)newId;
            }
            catch (Exception ex)
            {
                // Any exception on this path is logged under the Inventory category with the
                // context, title and message from the query class, and the method then returns 0.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Inventory,
                    RalveDoreries.ItemCategory.QuickAddFailedContext,
                    null,
                    RalveDoreries.ItemCategory.QuickAddFailedTitle,
                    RalveDoreries.ItemCategory.QuickAddFailedMessage
                );
                return 0;
            }
        }

        public bool ExistsCategoryName(string categoryName)
        {
            // Without a connection this returns false without querying, and AddQuickCategoryToDb
            // reads that as no duplicate.
            if (!DatabaseAccess.CheckConn()) return false;
            string xqr = RalveDoreries.ItemCategory.ExistsByName();
            object obj = DatabaseAccess.ExecuteScalar(xqr, new MySqlParameter[]
            {
                new MySqlParameter(RalveDoreries.ItemCategory.ParamName, MySqlDbType.VarChar) { Value = categoryName }
            });
            // Convert.ToInt32 returns 0 for a null scalar, so a missing result also counts as the
            // name not existing.
            return Convert.ToInt32(obj) > 0;
        }
    }
}
