/*
 * Loads and saves measurement unit rows through xClsDb with SQL from UiStrings, marking the units
 * cache dirty after each write. Update first goes through the measure-module items that use this
 * unit. It renames the unit inside each loaded item and checks that the item's base kind is
 * unchanged, before the unit row itself is written. AddQuickUnitToDb is an insert that never
 * throws and reports its outcome as a number. Delete refuses with a message box when items still
 * reference the unit.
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
    public class Units : ClsStatic
    {
        // Properties
        [Key]
        public int UnitID { get; set; }

        [Required, MaxLength(100)]
        public string UnitName { get; set; }

        public DataTable Dt_Get = new DataTable();
        public DataTable Dt_Get_WithID = new DataTable();
        public DataTable Dt_Get_Lkp = new DataTable();


        public void Data_Get()
        {
            string strSql = UiStrings.UnitsGetAllSql();
            Dt_Get = new DataTable();
            xClsDb.GetData(strSql, null, Dt_Get);
            RecordsCount = Dt_Get.Rows.Count;
        }

        /// <summary>
        /// Uses the same query as Data_Get but leaves RecordsCount unchanged.
        /// </summary>
        public void Data_Get_Lkp()
        {
            string strSql = UiStrings.UnitsGetAllSql();
            Dt_Get_Lkp = new DataTable();
            xClsDb.GetData(strSql, null, Dt_Get_Lkp);
        }

        public void Data_Get_WithID()
        {
            string strSql = UiStrings.UnitsGetByIdSql();
            Dt_Get_WithID = new DataTable();
            xClsDb.GetData(strSql, new[] { new MySqlParameter(UiStrings.UnitIdParameter(), MySqlDbType.Int32) { Value = UnitID } }, Dt_Get_WithID);
        }

        public void Insert()
        {
            // This insert does not return the new id; AddQuickUnitToDb uses ExecuteInsertGetId to
            // get it.
            xSqlStr = UiStrings.UnitsInsertSql();
            MySqlParameter[] p = {
            new(UiStrings.UnitNameParameter(), MySqlDbType.VarChar) { Value = UnitName??UiStrings.EmptyValueText() }
        };
            xClsDb.RunSql(xSqlStr, p);

            // پاک‌سازی کش پس از تغییر اطلاعات
            DaqiqCacheInvalidationService.MarkUnitsDirty(UiStrings.UnitsReasonInsert());
        }

        private void ResyncMeasureSpecsAfterUnitRename()
        {
            // Returns at once when the measure module schema is absent, so a rename then goes
            // straight to the SQL update.
            if (!RalveDor.AppClasses.Items.Measure.MeasureModuleGate.HasSchema()) return;
            var tbl = new DataTable();
            xClsDb.GetData(
                UiStrings.UnitsMeasureSpecItemsContainingUnitSql(),
                new[] { new MySqlParameter(UiStrings.MeasureUnitIdParameter(), UnitID) },
                tbl);

            foreach (DataRow row in tbl.Rows)
            {
                // Each item id returned by the query is loaded, and items without a Spec are
                // skipped.
                var mi = RalveDor.AppClasses.Items.Measure.MeasureItemService.Load(xClsDb, Convert.ToInt32(row[UiStrings.ItemIdColumn()]));
                if (mi?.Spec == null) continue;
                // BaseKind is read before the matching units are renamed in memory and compared
                // after. A difference aborts the whole Update with a user-facing error naming the
                // item, before the unit row is written.
                var origKind = mi.BaseKind;
                foreach (var u in mi.Units)
                    if (u.UnitID == UnitID) u.UnitName = UnitName;

                if (origKind != mi.BaseKind)
                    throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new System.InvalidOperationException(
                        UiStrings.UnitsBaseKindChangeErrorMessagePrefix()
                        + mi.ItemName
                        + UiStrings.UnitsBaseKindChangeErrorMessageSuffix()));

                // Runs only for items that passed the base-kind check.
                RalveDor.AppClasses.Items.Measure.MeasureCalculator.EnsureStructure(mi);
            }
        }

        public void Update()
        {
            // The resync comes before the SQL update, so an error there leaves the stored unit
            // name unchanged.
            ResyncMeasureSpecsAfterUnitRename();

            xSqlStr = UiStrings.UnitsUpdateSql();
            MySqlParameter[] p = {
            new(UiStrings.UnitNameParameter(), MySqlDbType.VarChar) { Value = UnitName??UiStrings.EmptyValueText() },
            new(UiStrings.UnitIdParameter(), MySqlDbType.Int32) { Value = UnitID }
        };
            xClsDb.RunSql(xSqlStr, p);

            // پاک‌سازی کش پس از تغییر اطلاعات
            DaqiqCacheInvalidationService.MarkUnitsDirty(UiStrings.UnitsReasonUpdate());
            // Runs only after the update statement succeeded, in addition to the units cache
            // marking.
            RalveDor.AppClasses.Items.Measure.MeasureItemService.InvalidateAll();
        }

        /// <summary>
        /// افزودن واحد اختصاصی جدید به جدول واحدها از جعبه متنی داخل کنترل های «واحد اصلی» و «واحد فرعی» در فرم کالاها.
        /// خروجی: 0 در صورت خطا | -1 در صورت تکراری بودن نام واحد | UnitID جدید در غیر این صورت
        /// </summary>
        public int AddQuickUnitToDb(string unitName)
        {
            try
            {
                // For example, "  " returns 0 without touching UnitName, while " kg " sets
                // UnitName to "kg", which both the duplicate check and the insert then use.
                if (string.IsNullOrWhiteSpace(unitName)) return 0;
                UnitName = unitName.Trim();
                if (IsDuplicateForInsert()) return -1;

                // Unlike Insert, this path returns the generated id and sends the trimmed name
                // without a null fallback.
                long newId = xClsDb.ExecuteInsertGetId(
                    UiStrings.UnitsInsertSql(),
                    new[] { new MySqlParameter(UiStrings.UnitNameParameter(), MySqlDbType.VarChar) { Value = UnitName } });

                DaqiqCacheInvalidationService.MarkUnitsDirty(UiStrings.UnitsReasonQuickInsertCacheInvalidate());
                return (int)newId;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the duplicate check, is logged under the
                // Inventory category and reported as 0, the same code as a blank name.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Inventory,
                    UiStrings.UnitsAddQuickUnitToDbOperationName(),
                    null,
                    UiStrings.InsertStageName(),
                    UiStrings.UnitsAddQuickUnitToDbLabel());
                return 0;
            }
        }

        /// <summary>کوئری چک کردن تکراری بودن نام واحد جدید</summary>
        public bool IsDuplicateForInsert()
        {
            string strSql = UiStrings.UnitsDuplicateForInsertSql();
            // Binds UnitName as held. AddQuickUnitToDb trims it first, but a name set directly is
            // compared untrimmed.
            var p = new[] { new MySqlParameter(UiStrings.UnitNameParameter(), MySqlDbType.VarChar) { Value = UnitName } };
            return Convert.ToInt32(xClsDb.ExecuteScalar(strSql, p)) > 0;
        }

        /// <summary>کوئری چک کردن تکراری بودن نام واحد هنگام آپدیت</summary>
        public bool IsDuplicateForUpdate()
        {
            string strSql = UiStrings.UnitsDuplicateForUpdateSql();
            var p = new[] {
            new MySqlParameter(UiStrings.UnitNameParameter(), MySqlDbType.VarChar) { Value = UnitName },
            new MySqlParameter(UiStrings.UnitIdParameter(), MySqlDbType.Int32) { Value = UnitID }
        };
            return Convert.ToInt32(xClsDb.ExecuteScalar(strSql, p)) > 0;
        }

        public bool Delete()
        {
            // The deletion guard runs first. A positive linked-items count then blocks the delete
            // with a message box and returns false.
            DaqiqDeletionGuard.Ensure(UiStrings.UnitTableName(), UiStrings.UnitIdColumnName());

            string strSql = UiStrings.UnitsLinkedItemsCountSql();
            var p = new[] { new MySqlParameter(UiStrings.UnitIdParameter(), MySqlDbType.Int32) { Value = UnitID } };
            if (Convert.ToInt32(xClsDb.ExecuteScalar(strSql, p)) > 0)
            {
                MessageBox.Show(UiStrings.UnitsDeleteBlockedMessage(), UiStrings.AcceptButtonText(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            else
            {
                string strSql1 = UiStrings.UnitsDeleteSql();
                MySqlParameter[] parameters = {
                new(UiStrings.UnitIdParameter(), MySqlDbType.Int32) { Value = UnitID }
            };

                // The cache is marked dirty only after this delete has run.
                xClsDb.RunSql(strSql1, parameters);

                // پاک‌سازی کش پس از تغییر اطلاعات
                DaqiqCacheInvalidationService.MarkUnitsDirty(UiStrings.UnitsReasonDelete());
                return true;
            }
        }
    }
}
