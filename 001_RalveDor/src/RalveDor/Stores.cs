/*
 * Loads and saves store rows through xClsDb using SQL from UiStrings, and adds a quick-add helper
 * for lookups. When IsDefault is set, Insert and Update run a default-clearing statement first and
 * then write the row, both inside one xClsDb.InTransaction callback. After each write, and after a
 * delete that ran, the stores cache is marked dirty. Delete refuses with a message box and returns
 * false when the store has linked transactions. FrmStoreQuickAdd builds a Stores object from a
 * typed name, rejects duplicates and inserts it.
 */
using System;
using System.Windows.Forms;
using RalveDor.Classes.Classes_General;
using RalveDor.Classes;
using System.ComponentModel.DataAnnotations;
using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.Models;
using Localization2;

namespace RalveDor
{
    public class Stores : ClsStatic
    {
        // Properties
        [Key]
        public int StoreID { get; set; }

        [Required, MaxLength(100)]
        public string StoreName { get; set; }

        [MaxLength(250)]
        public string StoreAddress { get; set; }

        [MaxLength(100)]
        public string StoreKeeperName { get; set; }

        [MaxLength(20)]
        public string Phone { get; set; }

        /// <summary>
        /// When true, Insert and Update run a default-clearing statement before writing this row.
        /// </summary>
        public bool IsDefault { get; set; }

        // For Loading storess
        public DataTable Dt_Get = new DataTable();
        public DataTable Dt_Get_WithID = new DataTable();
        public DataTable Dt_Get_Lkp = new DataTable();
        /// <summary>Caption of the store column in the item unit grid (text not in the repo: returns its name).</summary>
        public string FilterName => nameof(FilterName);
        /// <summary>Display column of Dt_Get_Lkp (the store name).</summary>
        public string GetNameFieldName() => nameof(StoreName);


        /// <summary>
        /// Only this full load updates RecordsCount; each load replaces its DataTable with a new
        /// instance.
        /// </summary>
        public void Data_Get()
        {
            string strSql = UiStrings.StoresGetAllSql();
            Dt_Get = new DataTable();
            xClsDb.GetData(strSql, null, Dt_Get);
            RecordsCount = Dt_Get.Rows.Count;
        }

        public void Data_Get_Lkp()
        {
            string strSql = UiStrings.StoresGetLookupSql();
            Dt_Get_Lkp = new DataTable();
            xClsDb.GetData(strSql, null, Dt_Get_Lkp);
        }

        public void Data_Get_WithID()
        {
            string strSql = UiStrings.StoresGetByIdSql();
            Dt_Get_WithID = new DataTable();
            // Reads the row for the current StoreID.
            xClsDb.GetData(strSql, new[] { new MySqlParameter(UiStrings.StoreIdParameter(), MySqlDbType.Int32) { Value = StoreID } }, Dt_Get_WithID);
        }

        public void Insert()
        {
            // The clear runs before the insert so it cannot touch the new row's own flag. The
            // cache marking after this call is reached only if the callback returns without
            // throwing.
            xClsDb.InTransaction(() =>
            {
                if (IsDefault)
                {
                    xClsDb.RunSql(UiStrings.StoresClearDefaultSql(), null);
                }

                xSqlStr = UiStrings.StoresInsertSql();
                // Null text properties are sent as UiStrings.EmptyValueText() rather than DBNull,
                // and IsDefault is sent as a Bit.
                MySqlParameter[] p = {
            new(UiStrings.StoreNameParameter(), MySqlDbType.VarChar) { Value = StoreName??UiStrings.EmptyValueText() },
            new(UiStrings.StoreAddressParameter(), MySqlDbType.VarChar) { Value = StoreAddress??UiStrings.EmptyValueText() },
            new(UiStrings.StoreKeeperNameParameter(), MySqlDbType.VarChar) { Value = StoreKeeperName??UiStrings.EmptyValueText() },
            new(UiStrings.PhoneParameter(), MySqlDbType.VarChar) { Value = Phone??UiStrings.EmptyValueText() },
            new(UiStrings.IsDefaultParameter(), MySqlDbType.Bit) { Value = IsDefault }
        };
                xClsDb.RunSql(xSqlStr, p);
            });

            // پاک‌سازی کش پس از تغییر اطلاعات
            DaqiqCacheInvalidationService.MarkStoresDirty(UiStrings.StoresReasonInsert());
        }

        public void Update()
        {
            xClsDb.InTransaction(() =>
            {
                if (IsDefault)
                {
                    // Unlike the insert-side clear, which takes no parameters, this statement
                    // binds the StoreID of the store being saved.
                    string clearSql = UiStrings.StoresClearOtherDefaultsSql();
                    MySqlParameter[] clearParams = {
                new(UiStrings.StoreIdParameter(), MySqlDbType.Int32) { Value = StoreID }
            };
                    xClsDb.RunSql(clearSql, clearParams);
                }

                xSqlStr = UiStrings.StoresUpdateSql();
                // Same values and null fallbacks as Insert, with StoreID added last.
                MySqlParameter[] p = {
            new(UiStrings.StoreNameParameter(), MySqlDbType.VarChar) { Value = StoreName??UiStrings.EmptyValueText() },
            new(UiStrings.StoreAddressParameter(), MySqlDbType.VarChar) { Value = StoreAddress??UiStrings.EmptyValueText() },
            new(UiStrings.StoreKeeperNameParameter(), MySqlDbType.VarChar) { Value = StoreKeeperName??UiStrings.EmptyValueText() },
            new(UiStrings.PhoneParameter(), MySqlDbType.VarChar) { Value = Phone??UiStrings.EmptyValueText() },
            new(UiStrings.IsDefaultParameter(), MySqlDbType.Bit) { Value = IsDefault },
            new(UiStrings.StoreIdParameter(), MySqlDbType.Int32) { Value = StoreID }
        };
                xClsDb.RunSql(xSqlStr, p);

            });

            // پاک‌سازی کش پس از تغییر اطلاعات
            DaqiqCacheInvalidationService.MarkStoresDirty(UiStrings.StoresReasonUpdate());
        }

        public bool IsDuplicateForInsert()
        {
            string sql = UiStrings.StoresDuplicateForInsertSql();
            // The raw StoreName is bound without trimming or null fallback, so the name is
            // compared exactly as typed.
            var p = new[] { new MySqlParameter(UiStrings.StoreNameParameter(), MySqlDbType.VarChar) { Value = StoreName } };
            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, p)) > 0;
        }

        public bool IsDuplicateForUpdate()
        {
            string sql = UiStrings.StoresDuplicateForUpdateSql();
            // Binds StoreID alongside the name, unlike the insert check.
            var p = new[] {
        new MySqlParameter(UiStrings.StoreNameParameter(), MySqlDbType.VarChar) { Value = StoreName },
        new MySqlParameter(UiStrings.StoreIdParameter(),   MySqlDbType.Int32)   { Value = StoreID   }
    };
            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, p)) > 0;
        }

        public bool Delete()
        {
            // The deletion guard runs first, and then any positive linked-transactions count stops
            // the delete.
            DaqiqDeletionGuard.Ensure(UiStrings.StoreTableName(), UiStrings.StoreIdColumnName());

            string sql = UiStrings.StoresLinkedTransactionsCountSql();
            var p = new[] { new MySqlParameter(UiStrings.StoreIdParameter(), MySqlDbType.Int32) { Value = StoreID } };
            if (Convert.ToInt32(xClsDb.ExecuteScalar(sql, p)) > 0)
            {
                // Unlike the account category delete, this reports the block itself with a message
                // box and returns false instead of throwing.
                MessageBox.Show(UiStrings.StoresDeleteBlockedMessage(), UiStrings.AcceptButtonText(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            else
            {
                string strSql = UiStrings.StoresDeleteSql();
                MySqlParameter[] parameters = {
                new(UiStrings.StoreIdParameter(), MySqlDbType.Int32) { Value = StoreID }
            };

                // The cache is marked dirty only after a delete that actually ran.
                xClsDb.RunSql(strSql, parameters);

                // پاک‌سازی کش پس از تغییر اطلاعات
                DaqiqCacheInvalidationService.MarkStoresDirty(UiStrings.StoresReasonDelete());
                return true;
            }
        }
    }
}

namespace RalveDor.AppForms.Partner
{
    /// <summary>
    /// Quick add of a store from a lookup: asks the store name (the store screen's own label) and saves it
    /// through Stores. Returns whether a store was added, its id (0: Insert does not give it back) and its name.
    /// </summary>
    public static class FrmStoreQuickAdd
    {
        public static (bool, int, string) OpenQuickAdd(System.Windows.Forms.IWin32Window owner, string initialName)
        {
            // A null or whitespace-only answer becomes an empty string after trimming and ends
            // with (false, 0, null).
            string name = (DevExpress.XtraEditors.XtraInputBox.Show(owner, "إسم المخزن:", nameof(FrmStoreQuickAdd), initialName ?? string.Empty) ?? string.Empty).Trim();
            if (name.Length == 0)
                return (false, 0, null);

            // Only the name is set, so the other text fields are saved as EmptyValueText. Because
            // IsDefault is false, no default clearing runs.
            var store = new Stores { StoreName = name };
            // A name that already exists is not added twice.
            if (store.IsDuplicateForInsert())
                return (false, 0, name);
            store.Insert();
            // Insert does not hand back the new id; callers select the new store by its name.
            return (true, 0, name);
        }
    }
}
