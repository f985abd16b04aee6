/*
 * Holds one stock movement document, a header plus a DataTable of lines, and moves it between the
 * UI and the StoreTransfer, StoreTransferLine and store_transfer_line_serials tables. Load methods
 * fill the header properties, Dt_Headers and Dt_Lines from the database. SaveTransferInTransaction
 * is the main write path. On the caller's transaction it normalizes dates and the fiscal year,
 * validates stores, lines, measure units and serial counts, reserves and generates a document
 * number, writes the header, and then replaces all lines and their serial links.
 * DeleteTransferWithGL opens its own transaction: it reverses serial, costing and batch effects,
 * removes rows keyed by MovementRef, re-checks stock, and deletes lines before the header. Every
 * write and validation step reads the property values and Dt_Lines rows set before the call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor
{
    /// <summary>
    /// Class for managing stock transfers between stores/warehouses
    /// </summary>
    public class StoreTransfer : ClsStatic
    {
        // Line-table column names the store transfer entry rules write (the Dt_Lines columns below).
        public const string COL_ItemID = "ItemID", COL_ItemUnitID = "UnitID", COL_Qty = "Qty", COL_Cost = "UnitCost", COL_Notes = "Notes";
        #region Transfer Types
        /// <summary>
        /// Numeric codes stored in StoreTransfer.TransferType and held as an int in TransferTypeID.
        /// The same codes pick the number prefix in GetTransferPrefix, the display name in
        /// GetTransferTypeName and the SQL CASE lists, and decide which types need a destination
        /// store, a target unit or outgoing serials.
        /// </summary>
        public enum TransferType
        {
            /// <summary>
            /// Only this type must have a destination store that exists and differs from the
            /// source, checked in ValidateBeforeTransferSave; it is also one of the three outgoing
            /// types whose serial counts are validated.
            /// </summary>
            Transfer = 0,
            AdjustPlus = 1,
            /// <summary>
            /// An outgoing type for serial validation, together with Transfer and WriteOff.
            /// </summary>
            AdjustMinus = 2,
            WriteOff = 3,
            /// <summary>
            /// Types 4 and 5 need a positive TargetUnitID on every line.
            /// ValidateMeasureConversionRules allows this type for measured items only when it goes
            /// from a larger unit to the base unit.
            /// </summary>
            ConvertUnits = 4,
            /// <summary>
            /// In LoadTransferDetails this type's SerialInfo lists assembly variant names instead
            /// of serial numbers. ValidateMeasureConversionRules always rejects it for items that
            /// have a measure definition.
            /// </summary>
            AssembleUnits = 5
        }
        #endregion

        #region Transfer Status
        /// <summary>
        /// Values stored in StoreTransfer.Status and held in the Status property; GetStatusName and
        /// the SQL CASE in LoadTransfers turn them into display names.
        /// </summary>
        public enum TransferStatus
        {
            Draft = 0,
            Posted = 1,
            Cancelled = 2
        }
        #endregion

        #region Properties
        /// <summary>
        /// Zero for a new document. The transactional InsertHeader overwrites it with the new row's
        /// key. Every line insert, serial link, cost-center write and header update is keyed by it,
        /// so it must be set before lines are written.
        /// </summary>
        public int TransferID { get; set; }
        /// <summary>
        /// Built by GenerateTransferNo as prefix, fiscal year code, a slash and a six-digit
        /// counter. On an insert it is always regenerated during save; on an update a non-blank
        /// value is kept.
        /// </summary>
        public string TransferNo { get; set; }
        /// <summary>
        /// Drives the fiscal year lookup when FiscalYearID is unset. During save a MinValue here is
        /// replaced by CreatedAt, or by the current time when CreatedAt is also MinValue.
        /// </summary>
        public DateTime TransferDate { get; set; } = DateTime.Now;
        /// <summary>
        /// Holds a TransferType code; ValidateBeforeTransferSave rejects negative values, and any
        /// other value not in the enum falls back to the Transfer prefix when numbering.
        /// </summary>
        public int TransferTypeID { get; set; }
        public int SourceStoreID { get; set; }
        /// <summary>
        /// Written as NULL when it has no value; only the Transfer type requires it.
        /// </summary>
        public int? DestStoreID { get; set; }
        public string Notes { get; set; }
        public decimal TotalQty { get; set; }
        public decimal TotalCost { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// Holds a TransferStatus code; only UpdateHeader and UpdateStatus write it back.
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// When zero or negative at save time it is resolved from TransferDate, and the save fails
        /// if it is still not positive. It scopes both the number counter and the number
        /// reservation prefix.
        /// </summary>
        public int FiscalYearID { get; set; }
        public long MovementRef { get; set; }
        /// <summary>
        /// Read by LoadTransferByID only; neither insert nor update in this class writes it.
        /// </summary>
        public int? RegHeadID { get; set; }
        /// <summary>مركز تكلفة حركة التحويل (NULL = شامل)</summary>
        public int? CostCenterID { get; set; }

        // Display properties
        public string SourceStoreName { get; set; }
        public string DestStoreName { get; set; }
        public string CreatedByName { get; set; }
        public string TransferTypeName { get; set; }
        public string StatusName { get; set; }
        
        // Fiscal Year properties
        public bool IsFiscalYearClosed { get; set; }
        public string FiscalStatus { get; set; }

        // DataTables
        public DataTable Dt_Headers { get; set; } = new DataTable();
        /// <summary>
        /// The constructor fills this with the full editable line schema. LoadLines later replaces
        /// it with the query's own column set plus three helper columns, so TargetFactor exists
        /// only on tables built by the constructor.
        /// </summary>
        public DataTable Dt_Lines { get; set; } = new DataTable();

        private ClsMain xClsMain = ClsMain.Instance;
        #endregion

        #region Constructors
        /// <summary>
        /// Builds the line schema so a fresh instance can receive lines from the UI before anything
        /// is loaded.
        /// </summary>
        public StoreTransfer()
        {
            InitializeDataTables();
        }
        #endregion

        #region Initialization
        /// <summary>
        /// The columns fall into three groups: persisted line fields written by InsertLine, display
        /// fields joined from items and units, and helper fields for batches, serials and measure
        /// factors. When the measure schema exists, InsertLine also reads UnitFactor, TargetFactor
        /// and AssemblyGroup from this table.
        /// </summary>
        private void InitializeDataTables()
        {
            // Lines header
            Dt_Lines = new DataTable("TransferLines");
            Dt_Lines.Columns.Add("TransferLineID", typeof(int));
            Dt_Lines.Columns.Add("TransferID", typeof(int));
            Dt_Lines.Columns.Add("ItemID", typeof(int));
            Dt_Lines.Columns.Add("UnitID", typeof(int));
            Dt_Lines.Columns.Add("Qty", typeof(decimal));
            Dt_Lines.Columns.Add("UnitCost", typeof(decimal));
            Dt_Lines.Columns.Add("TotalCost", typeof(decimal));
            // Required to be positive for types 4 and 5; for other types a DBNull is stored as
            // NULL.
            Dt_Lines.Columns.Add("TargetUnitID", typeof(int));
            Dt_Lines.Columns.Add("SerialFromNumber", typeof(decimal));
            Dt_Lines.Columns.Add("SerialToNumber", typeof(decimal));
            Dt_Lines.Columns.Add("Notes", typeof(string));
            Dt_Lines.Columns.Add("ItemCode", typeof(string));
            Dt_Lines.Columns.Add("ItemName", typeof(string));
            Dt_Lines.Columns.Add("UnitSymbol", typeof(string));
            Dt_Lines.Columns.Add("UnitName", typeof(string));
            Dt_Lines.Columns.Add("ExpiryDate", typeof(string));
            Dt_Lines.Columns.Add("BaseQty", typeof(decimal));
            Dt_Lines.Columns.Add("BatchAvailableQty", typeof(decimal));
            // A comma-separated text. ParseSerialIdsFromRow reads it as positive long IDs both to
            // count serials during validation and to create the link rows after each line insert.
            Dt_Lines.Columns.Add("SerialNumbersLive", typeof(string));
            Dt_Lines.Columns.Add("SerialInfo", typeof(string));
            Dt_Lines.Columns.Add("UnitFactor", typeof(decimal));
            Dt_Lines.Columns.Add("TargetFactor", typeof(decimal));
            // A blank or whitespace value is stored as NULL by the transactional InsertLine.
            Dt_Lines.Columns.Add("AssemblyGroup", typeof(string));
        }
        #endregion

        #region Load Methods
        private void InitializeHeaderSchema()
        {
            Dt_Headers = new DataTable("TransferHeaders");
            Dt_Headers.Columns.Add("TransferID", typeof(int));
            Dt_Headers.Columns.Add("TransferNo", typeof(string));
            Dt_Headers.Columns.Add("TransferDate", typeof(DateTime));
            Dt_Headers.Columns.Add("TransferType", typeof(int));
            Dt_Headers.Columns.Add("TransferTypeName", typeof(string));
            Dt_Headers.Columns.Add("SourceStoreID", typeof(int));
            Dt_Headers.Columns.Add("SourceStoreName", typeof(string));
            Dt_Headers.Columns.Add("DestStoreID", typeof(int));
            Dt_Headers.Columns.Add("DestStoreName", typeof(string));
            Dt_Headers.Columns.Add("Notes", typeof(string));
            Dt_Headers.Columns.Add("TotalQty", typeof(decimal));
            Dt_Headers.Columns.Add("TotalCost", typeof(decimal));
            Dt_Headers.Columns.Add("CreatedBy", typeof(int));
            Dt_Headers.Columns.Add("CreatedByName", typeof(string));
            Dt_Headers.Columns.Add("CreatedAt", typeof(DateTime));
            Dt_Headers.Columns.Add("Status", typeof(int));
            Dt_Headers.Columns.Add("StatusName", typeof(string));
            Dt_Headers.Columns.Add("FiscalYearID", typeof(int));
            Dt_Headers.Columns.Add("MovementRef", typeof(long));
            Dt_Headers.Columns.Add("IsFiscalYearClosed", typeof(bool));
            Dt_Headers.Columns.Add("FiscalStatus", typeof(string));
        }

        /// <summary>
        /// Mirrors the CASE expressions in LoadTransfers and LoadTransferDetails; any code outside
        /// 0 to 5 gets the generic undefined label.
        /// </summary>
        private string GetTransferTypeName(int transferType)
        {
            switch (transferType)
            {
                case 0: return "نقل بين المخازن";
                case 1: return "تسوية زيادة";
                case 2: return "تسوية نقص";
                case 3: return "شطب منتهي";
                case 4: return "تحويل وحدات";
                case 5: return "تجميع وحدات";
                default: return "غير محدد";
            }
        }

        /// <summary>
        /// Same mapping as the Status CASE in LoadTransfers; codes other than 0, 1 and 2 get the
        /// generic undefined label.
        /// </summary>
        private string GetStatusName(int status)
        {
            switch (status)
            {
                case 0: return "مسودة";
                case 1: return "مرحل";
                case 2: return "ملغي";
                default: return "غير محدد";
            }
        }

        /// <summary>
        /// إنشاء رقم حركة تسلسلي معزول بحسب السنة المالية ونوع الحركة.
        /// </summary>
        public string GenerateTransferNo()
        {
            // Runs the numbering query without a transaction, through DatabaseAccess.
            return GenerateTransferNo(null);
        }

        /// <summary>
        /// Computes the next document number from the highest one already stored for the same
        /// fiscal year, type prefix and year code. SaveTransferInTransaction calls it only after
        /// taking a number reservation on the same transaction.
        /// </summary>
        public string GenerateTransferNo(MySqlTransaction transaction)
        {
            string prefix = GetTransferPrefix(TransferTypeID);
            string yearCode = GetFiscalYearCode();
            // The trailing slash separates the counter, and the SQL keeps only the text after the
            // last slash.
            string pattern = prefix + yearCode + "/";
            // Only numbers that start with this exact prefix and year code, in this fiscal year,
            // take part, so each type has its own sequence. The suffix is cast to unsigned before
            // MAX, so 1042 ranks above 999 instead of being compared as text.
            string sql =
                "SELECT MAX(CAST(SUBSTRING_INDEX(TransferNo, '/', -1) AS UNSIGNED)) " +
                "FROM StoreTransfer " +
                "WHERE FiscalYearID = @FinYear " +
                "AND TransferNo LIKE CONCAT(@Pattern, '%')";

            object result = ExecuteScalar(
                sql,
                new MySqlParameter[]
                {
                    new MySqlParameter("@FinYear", FiscalYearID),
                    new MySqlParameter("@Pattern", pattern)
                },
                transaction);

            // With no matching rows MAX yields NULL, which counts as 0 here.
            long current = result == null || result == DBNull.Value ? 0 : Convert.ToInt64(result);
            // The counter never starts below 1000. With no earlier numbers, current is 0 and next
            // is 1000; with a highest suffix of 1041, next is 1042.
            long next = Math.Max(1000, current + 1);
            // The counter is zero-padded to six digits, so 1042 is written as 001042 after the
            // pattern; a value above 999999 simply prints with more digits.
            return string.Format("{0}{1:000000}", pattern, next);
        }

        /// <summary>
        /// Each type code gets its own three-letter prefix; unknown codes share the Transfer prefix
        /// and so join that sequence.
        /// </summary>
        private string GetTransferPrefix(int transferType)
        {
            switch (transferType)
            {
                case 0: return "TRF";
                case 1: return "ADP";
                case 2: return "ADM";
                case 3: return "WOF";
                case 4: return "CUN";
                case 5: return "ASU";
                default: return "TRF";
            }
        }

        /// <summary>
        /// Prefers the YearCode stored for FiscalYearID. This lookup uses DatabaseAccess directly,
        /// not a passed transaction. When it returns no row or NULL, the four-digit year is taken
        /// from TransferDate, then CreatedAt, then the current time, whichever is first not
        /// MinValue.
        /// </summary>
        private string GetFiscalYearCode()
        {
            object rawCode = DatabaseAccess.ExecuteScalar(
                "SELECT YearCode FROM FiscalYear WHERE FiscalYearID = @FinYear",
                new MySqlParameter[] { new MySqlParameter("@FinYear", FiscalYearID) });

            if (rawCode != null && rawCode != DBNull.Value)
                return rawCode.ToString();

            DateTime dateForCode = TransferDate != DateTime.MinValue
                ? TransferDate
                : (CreatedAt != DateTime.MinValue ? CreatedAt : DateTime.Now);

            return dateForCode.ToString("yyyy");
        }

        /// <summary>هل يوجد حركة مكررة لنفس نوع الحركة والرقم؟</summary>
        public bool IsDuplicateForInsert(string transferNo, int transferType, int transferID)
        {
            return IsDuplicateForInsert(transferNo, transferType, transferID, null);
        }

        /// <summary>
        /// Counts other rows with the same number and type, leaving out this ID so an update does
        /// not collide with its own row. On an insert TransferID is 0, so every matching row
        /// counts. The same number under a different type is allowed.
        /// </summary>
        public bool IsDuplicateForInsert(string transferNo, int transferType, int transferID, MySqlTransaction transaction)
        {
            string sql = "SELECT COUNT(*) FROM StoreTransfer WHERE TransferNo = @TransferNo AND TransferType = @TransType AND TransferID <> @TransferID";
            MySqlParameter[] parameters = new MySqlParameter[]
            {
                new MySqlParameter("@TransferNo", transferNo),
                new MySqlParameter("@TransType", transferType),
                new MySqlParameter("@TransferID", transferID)
            };

            object result = ExecuteScalar(sql, parameters, transaction);
            // A null scalar counts as zero, meaning no duplicate.
            int count = Convert.ToInt32(result ?? 0);
            return count > 0;
        }

        /// <summary>
        /// Loads a filtered list for browsing into Dt_Headers, replacing the previous table. A null
        /// filter or null fields add no conditions, so everything allowed by the cost-center lock
        /// is returned. LEFT JOINs keep transfers whose stores or user no longer exist, with null
        /// names.
        /// </summary>
        public void LoadTransfers(TransferFilter filter)
        {
            string sql = @"SELECT 
                            st.TransferID,
                            st.TransferNo,
                            st.TransferDate,
                            st.TransferType,
                            CASE st.TransferType 
                                WHEN 0 THEN 'نقل بين المخازن'
                                WHEN 1 THEN 'تسوية زيادة'
                                WHEN 2 THEN 'تسوية نقص'
                                WHEN 3 THEN 'شطب منتهي'
                                WHEN 4 THEN 'تحويل وحدات'
                                WHEN 5 THEN 'تجميع وحدات'
                                ELSE 'غير محدد'
                            END AS TransferTypeName,
                            st.SourceStoreID,
                            sw.WarehouseName AS SourceStoreName,
                            st.DestStoreID,
                            dw.WarehouseName AS DestStoreName,
                            st.Notes,
                            st.TotalQty,
                            st.TotalCost,
                            st.CreatedBy,
                            u.UserName AS CreatedByName,
                            st.CreatedAt,
                            st.Status,
                            CASE st.Status 
                                WHEN 0 THEN 'مسودة'
                                WHEN 1 THEN 'مرحل'
                                WHEN 2 THEN 'ملغي'
                                ELSE 'غير محدد'
                            END AS StatusName,
                            st.FiscalYearID,
                            st.MovementRef,
                            COALESCE(st.CostCenterID,0) AS CostCenterID
                        FROM StoreTransfer st
                        LEFT JOIN Warehouse sw ON st.SourceStoreID = sw.WarehouseID
                        LEFT JOIN Warehouse dw ON st.DestStoreID = dw.WarehouseID
                        LEFT JOIN Users u ON st.CreatedBy = u.UserID
                        WHERE 1=1";

            List<MySqlParameter> parameters = new List<MySqlParameter>();

            if (!string.IsNullOrWhiteSpace(filter?.TransferNo))
            {
                sql += " AND st.TransferNo LIKE @TransNo";
                // A substring match: the trimmed text may appear anywhere in the number, so a year
                // code alone matches every type for that year.
                parameters.Add(new MySqlParameter("@TransNo", "%" + filter.TransferNo.Trim() + "%"));
            }

            // TransferRef is compared with MovementRef, not with TransferNo.
            if (filter?.TransferRef != null)
            {
                sql += " AND st.MovementRef = @MovRef";
                parameters.Add(new MySqlParameter("@MovRef", filter.TransferRef));
            }

            if (filter?.TransferType != null)
            {
                sql += " AND st.TransferType = @TransType";
                parameters.Add(new MySqlParameter("@TransType", filter.TransferType));
            }

            if (filter?.SourceStoreID != null)
            {
                sql += " AND st.SourceStoreID = @SourceStore";
                parameters.Add(new MySqlParameter("@SourceStore", filter.SourceStoreID));
            }

            if (filter?.DestStoreID != null)
            {
                sql += " AND st.DestStoreID = @DestStore";
                parameters.Add(new MySqlParameter("@DestStore", filter.DestStoreID));
            }

            if (filter?.CreatedBy != null)
            {
                sql += " AND st.CreatedBy = @CreatedBy";
                parameters.Add(new MySqlParameter("@CreatedBy", filter.CreatedBy));
            }

            if (filter?.Status != null)
            {
                sql += " AND st.Status = @Status";
                parameters.Add(new MySqlParameter("@Status", filter.Status));
            }

            if (filter?.DateFrom != null)
            {
                sql += " AND st.TransferDate >= @DateFrom";
                // Truncated to midnight so the whole first day is included whatever time DateFrom
                // carries.
                parameters.Add(new MySqlParameter("@DateFrom", filter.DateFrom.Value.Date));
            }

            if (filter?.DateTo != null)
            {
                sql += " AND st.TransferDate <= @DateTo";
                // The bound becomes the last tick of DateTo's day, so a DateTo of 10:30 on a day
                // still includes everything up to 23:59:59.9999999 of that day.
                parameters.Add(new MySqlParameter("@DateTo", filter.DateTo.Value.Date.AddDays(1).AddTicks(-1)));
            }

            // فلترة قائمة الحركات حسب مركز التكلفة النشط عند تفعيل القفل
            int lockedCenterId = RalveDor.Classes.DaqiqCostCenterScope.GetLockedCenterId();
            // The restriction applies only when a positive center ID is locked and the
            // CostCenterID column exists; it is added whatever the filter says, so a locked user
            // never sees other centers' transfers.
            if (lockedCenterId > 0
                && RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.ColumnExistsSafe(DatabaseAccess, "StoreTransfer", "CostCenterID"))
            {
                sql += " AND st.CostCenterID = @__cc";
                parameters.Add(new MySqlParameter("@__cc", lockedCenterId));
            }

            if (filter?.FiscalYearID != null)
            {
                sql += " AND st.FiscalYearID = @FiscalYear";
                parameters.Add(new MySqlParameter("@FiscalYear", filter.FiscalYearID));
            }

            // Newest date first, and within one date the higher TransferID first.
            sql += " ORDER BY st.TransferDate DESC, st.TransferID DESC";

            var dt = new DataTable();
            DatabaseAccess.GetData(sql, parameters, dt);
            // The names are rewritten in C# below, so these columns are added if the result set
            // lacks them before the loop writes into them.
            EnsureColumn(dt, "TransferTypeName", typeof(string));
            EnsureColumn(dt, "StatusName", typeof(string));

            foreach (DataRow row in dt.Rows)
            {
                // Defensive skip: a deleted row cannot be read or written.
                if (row.RowState == DataRowState.Deleted)
                    continue;

                // A NULL type or status leaves the name as the query returned it.
                if (dt.Columns.Contains("TransferType") && row["TransferType"] != DBNull.Value)
                    row["TransferTypeName"] = GetTransferTypeName(Convert.ToInt32(row["TransferType"]));

                if (dt.Columns.Contains("Status") && row["Status"] != DBNull.Value)
                    row["StatusName"] = GetStatusName(Convert.ToInt32(row["Status"]));
            }

            Dt_Headers = dt;
        }

        private void EnsureColumn(DataTable dt, string columnName, Type columnType)
        {
            if (!dt.Columns.Contains(columnName))
                dt.Columns.Add(columnName, columnType);
        }

        /// <summary>
        /// Copies the single matching row into the properties. When nothing matches, Dt_Headers is
        /// left empty and every property keeps its previous value, so callers must check
        /// Dt_Headers.Rows.Count before trusting them.
        /// </summary>
        public void LoadTransferByID(int transferID)
        {
            string sql = @"SELECT 
                            st.TransferID,
                            st.TransferNo,
                            st.TransferDate,
                            st.TransferType,
                            st.SourceStoreID,
                            st.DestStoreID,
                            st.Notes,
                            st.TotalQty,
                            st.TotalCost,
                            st.CreatedBy,
                            st.CreatedAt,
                            st.Status,
                            st.FiscalYearID,
                            st.MovementRef,
                            st.RegHeadID,
                            COALESCE(st.CostCenterID,0) AS CostCenterID
                        FROM StoreTransfer st
                        WHERE st.TransferID = @TransferID";

            var parameters = new MySqlParameter[]
            {
                new MySqlParameter("@TransferID", transferID)
            };

            Dt_Headers = new DataTable();
            DatabaseAccess.GetData(sql, parameters, Dt_Headers);

            if (Dt_Headers.Rows.Count > 0)
            {
                var row = Dt_Headers.Rows[0];
                TransferID = Convert.ToInt32(row["TransferID"]);
                TransferNo = row["TransferNo"].ToString();
                TransferDate = Convert.ToDateTime(row["TransferDate"]);
                TransferTypeID = Convert.ToInt32(row["TransferType"]);
                SourceStoreID = Convert.ToInt32(row["SourceStoreID"]);
                // Nullable columns are mapped to null. The non-nullable ones around it are
                // converted directly, so a NULL in TotalQty, CreatedBy or MovementRef throws
                // InvalidCastException.
                DestStoreID = row["DestStoreID"] != DBNull.Value ? Convert.ToInt32(row["DestStoreID"]) : (int?)null;
                Notes = row["Notes"]?.ToString();
                TotalQty = Convert.ToDecimal(row["TotalQty"]);
                TotalCost = Convert.ToDecimal(row["TotalCost"]);
                CreatedBy = Convert.ToInt32(row["CreatedBy"]);
                CreatedAt = Convert.ToDateTime(row["CreatedAt"]);
                Status = Convert.ToInt32(row["Status"]);
                FiscalYearID = Convert.ToInt32(row["FiscalYearID"]);
                MovementRef = Convert.ToInt64(row["MovementRef"]);
                RegHeadID = row["RegHeadID"] != DBNull.Value ? Convert.ToInt32(row["RegHeadID"]) : (int?)null;
                // The query coalesces CostCenterID to 0, so a header without a cost center loads
                // as 0 rather than null. WriteHeaderCostCenter turns 0 back into NULL on the next
                // save.
                CostCenterID = (row.Table.Columns.Contains("CostCenterID") && row["CostCenterID"] != DBNull.Value)
                    ? (int?)Convert.ToInt32(row["CostCenterID"])
                    : null;
            }
        }

        /// <summary>
        /// Replaces Dt_Lines with one transfer's saved lines, adding item, unit and batch display
        /// fields. It also adds the stock currently held in the source store for the same item,
        /// batch and unit, and the unit factor, which is 1 when the item has no measure-unit row.
        /// </summary>
        public void LoadLines(int transferID)
        {
            string sql = @"SELECT 
                            stl.TransferLineID,
                            stl.ItemID,
                            stl.BatchID,
                            stl.UnitID,
                            stl.Qty,
                            stl.UnitCost,
                            stl.TotalCost,
                            stl.HasSerial,
                            stl.SerialFromNumber,
                            stl.SerialToNumber,
                            stl.Notes,
                            i.ItemCode,
                            i.ItemName,
                            u.Symbol AS UnitSymbol,
                            u.Name AS UnitName,
                            b.ExpiryDate,
                            b.BatchCode,
                            (SELECT COALESCE(SUM(s.Qty), 0)
                             FROM Stock s
                             WHERE s.ItemID = stl.ItemID
                             AND (s.BatchID = stl.BatchID OR (s.BatchID IS NULL AND stl.BatchID IS NULL))
                             AND s.UnitID = stl.UnitID
                             AND s.WarehouseID = sth.SourceStoreID) AS BatchAvailableQty,
                            COALESCE(mu.Factor, 1) AS UnitFactor
                        FROM StoreTransferLine stl
                        LEFT JOIN Items i ON stl.ItemID = i.ItemID
                        LEFT JOIN Units u ON stl.UnitID = u.UnitID
                        LEFT JOIN Batch b ON stl.BatchID = b.BatchID
                        LEFT JOIN StoreTransfer sth ON stl.TransferID = sth.TransferID
                        LEFT JOIN item_measure_units mu ON mu.MeasureItemID = stl.ItemID AND mu.UnitID = stl.UnitID
                        WHERE stl.TransferID = @TransferID";

            var parameters = new MySqlParameter[]
            {
                new MySqlParameter("@TransferID", transferID)
            };

            // The new table takes the query's columns, so constructor-only columns such as
            // TargetFactor are absent and the transactional InsertLine will use its shorter
            // statement for these rows.
            Dt_Lines = new DataTable();
            DatabaseAccess.GetData(sql, parameters, Dt_Lines);

            // The query returns none of these three columns; they are added so the grid and the
            // serial loop below can write them.
            if (!Dt_Lines.Columns.Contains("BaseQty"))
                Dt_Lines.Columns.Add("BaseQty", typeof(decimal));
            if (!Dt_Lines.Columns.Contains("SerialNumbersLive"))
                Dt_Lines.Columns.Add("SerialNumbersLive", typeof(string));
            if (!Dt_Lines.Columns.Contains("SerialInfo"))
                Dt_Lines.Columns.Add("SerialInfo", typeof(string));

            // تحميل الأرقام التسلسلية الفعلية من جدول الصلة
            DataTable dtSerialLinks = new DataTable();
            // One query fetches every serial link of the transfer, ordered by line and then
            // SerialID. The loop below splits them per line in memory instead of querying once per
            // line.
            DatabaseAccess.GetData(
                "SELECT TransferLineID, SerialNumber FROM store_transfer_line_serials WHERE TransferID = @TransferID ORDER BY TransferLineID, SerialID",
                parameters,
                dtSerialLinks);

            foreach (DataRow row in Dt_Lines.Rows)
            {
                int lineId = Convert.ToInt32(row["TransferLineID"]);
                // The filter expression is built from an int, so it needs no quoting.
                DataRow[] serialRows = dtSerialLinks.Select("TransferLineID = " + lineId.ToString());
                // Serial numbers are joined with a comma and a space in SerialID order; a line
                // without links gets an empty string.
                row["SerialNumbersLive"] = string.Join(", ", serialRows.Select(r => Convert.ToString(r["SerialNumber"])));
                // The count is followed by the ش marker, so three links give 3ش; a line without
                // links stays empty.
                row["SerialInfo"] = serialRows.Length == 0 ? string.Empty : serialRows.Length.ToString() + "ش";
            }
        }

        /// <summary>
        /// Returns one row per transfer line for reporting and does not touch Dt_Headers or
        /// Dt_Lines. Only the number, type, store, date range, locked cost center and fiscal year
        /// filters are applied. Inner joins on both warehouses drop transfers whose DestStoreID is
        /// NULL or whose stores no longer exist.
        /// </summary>
        public DataTable LoadTransferDetails(TransferFilter filter)
        {
            // For assembly transfers, SerialInfo lists the distinct variant names linked to lines
            // of the same item in that transfer, or a text naming the item when there are none.
            // For other types it lists the line's serial numbers in sorted order, each tagged by
            // SerialStatus 0, 1 or -1, or an empty string.
            string sql = @"SELECT 
                            st.TransferID,
                            st.TransferNo,
                            st.TransferDate,
                            CASE st.TransferType 
                                WHEN 0 THEN 'نقل بين المخازن'
                                WHEN 1 THEN 'تسوية زيادة'
                                WHEN 2 THEN 'تسوية نقص'
                                WHEN 3 THEN 'شطب منتهي'
                                WHEN 4 THEN 'تحويل وحدات'
                                WHEN 5 THEN 'تجميع وحدات'
                                ELSE 'غير محدد'
                            END AS TransferTypeName,
                            swh.WarehouseName AS SourceStore,
                            dwh.WarehouseName AS DestStore,
                            i.ItemCode,
                            i.ItemName,
                            u.Symbol AS UnitSymbol,
                            stl.Qty,
                            stl.UnitCost,
                            stl.TotalCost,
                            CASE WHEN st.TransferType = 5 THEN COALESCE((SELECT GROUP_CONCAT(DISTINCT v.ItemName ORDER BY v.ItemName SEPARATOR ', ') FROM store_transfer_line_serials s JOIN assembly_variants v ON v.VariantItemID = s.ComponentItemID JOIN StoreTransferLine cl ON cl.TransferLineID = s.TransferLineID WHERE cl.TransferID = st.TransferID AND cl.ItemID = stl.ItemID), CONCAT('سيتم الإنشاء كعناصر فرعية من ', i.ItemName)) ELSE COALESCE((SELECT GROUP_CONCAT(CONCAT(sl.SerialNumber, CASE WHEN sl.SerialStatus = 0 THEN ' [المباع]' WHEN sl.SerialStatus = 1 THEN ' [المتوفر]' WHEN sl.SerialStatus = -1 THEN ' [صادر بسند]' ELSE '' END) ORDER BY sl.SerialNumber SEPARATOR ', ') FROM store_transfer_line_serials sl WHERE sl.TransferLineID = stl.TransferLineID), '') END AS SerialInfo,
                            stl.Notes
                          FROM StoreTransferLine stl
                          JOIN StoreTransfer st ON st.TransferID = stl.TransferID
                          JOIN Warehouse swh ON swh.WarehouseID = st.SourceStoreID
                          JOIN Warehouse dwh ON dwh.WarehouseID = st.DestStoreID
                          LEFT JOIN Items i ON stl.ItemID = i.ItemID
                          LEFT JOIN Units u ON stl.UnitID = u.UnitID
                          WHERE 1=1";

            var parameters = new List<MySqlParameter>();

            if (!string.IsNullOrWhiteSpace(filter?.TransferNo))
            {
                sql += " AND st.TransferNo LIKE @TransNo";
                parameters.Add(new MySqlParameter("@TransNo", "%" + filter.TransferNo.Trim() + "%"));
            }

            if (filter?.TransferType != null)
            {
                sql += " AND st.TransferType = @TransType";
                parameters.Add(new MySqlParameter("@TransType", filter.TransferType));
            }

            if (filter?.SourceStoreID != null)
            {
                sql += " AND st.SourceStoreID = @SourceStore";
                parameters.Add(new MySqlParameter("@SourceStore", filter.SourceStoreID));
            }

            if (filter?.DestStoreID != null)
            {
                sql += " AND st.DestStoreID = @DestStore";
                parameters.Add(new MySqlParameter("@DestStore", filter.DestStoreID));
            }

            if (filter?.DateFrom != null)
            {
                sql += " AND st.TransferDate >= @DateFrom";
                parameters.Add(new MySqlParameter("@DateFrom", filter.DateFrom.Value.Date));
            }

            if (filter?.DateTo != null)
            {
                sql += " AND st.TransferDate <= @DateTo";
                parameters.Add(new MySqlParameter("@DateTo", filter.DateTo.Value.Date.AddDays(1).AddTicks(-1)));
            }

            // فلترة قائمة الحركات حسب مركز التكلفة النشط عند تفعيل القفل
            int lockedCenterId = RalveDor.Classes.DaqiqCostCenterScope.GetLockedCenterId();
            if (lockedCenterId > 0
                && RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.ColumnExistsSafe(DatabaseAccess, "StoreTransfer", "CostCenterID"))
            {
                sql += " AND st.CostCenterID = @__cc";
                parameters.Add(new MySqlParameter("@__cc", lockedCenterId));
            }

            if (filter?.FiscalYearID != null)
            {
                sql += " AND st.FiscalYearID = @FiscalYear";
                parameters.Add(new MySqlParameter("@FiscalYear", filter.FiscalYearID));
            }

            // Newest date first; within a date, lines follow their insert order by TransferLineID.
            sql += " ORDER BY st.TransferDate DESC, stl.TransferLineID";

            var dt = new DataTable();
            DatabaseAccess.GetData(sql, parameters, dt);
            return dt;
        }
        #endregion

        #region Insert/Update Methods
        /// <summary>
        /// Inserts the header outside any transaction and sets TransferID from the returned key.
        /// CostCenterID and RegHeadID are not part of this insert.
        /// </summary>
        public void InsertHeader()
        {
            string sql = @"INSERT INTO StoreTransfer 
                          (TransferNo, TransferDate, TransferType, SourceStoreID, DestStoreID, 
                           Notes, TotalQty, TotalCost, CreatedBy, CreatedAt, Status, FiscalYearID, MovementRef)
                          VALUES (@TransferNo, @TransferDate, @TransferType, @SourceStoreID, @DestStoreID,
                                  @Notes, @TotalQty, @TotalCost, @CreatedBy, @CreatedAt, @Status, @FiscalYearID, @MovementRef);
                          SELECT LAST_INSERT_ID();";

            MySqlParameter[] parameters = new MySqlParameter[]
            {
                new MySqlParameter("@TransferNo", TransferNo),
                new MySqlParameter("@TransferDate", TransferDate),
                new MySqlParameter("@TransferType", TransferTypeID),
                new MySqlParameter("@SourceStoreID", SourceStoreID),
                new MySqlParameter("@DestStoreID", DestStoreID ?? (object)DBNull.Value),
                new MySqlParameter("@Notes", Notes ?? string.Empty),
                new MySqlParameter("@TotalQty", TotalQty),
                new MySqlParameter("@TotalCost", TotalCost),
                new MySqlParameter("@CreatedBy", CreatedBy),
                new MySqlParameter("@CreatedAt", CreatedAt),
                new MySqlParameter("@Status", Status),
                new MySqlParameter("@FiscalYearID", FiscalYearID),
                new MySqlParameter("@MovementRef", MovementRef)
            };

            TransferID = Convert.ToInt32(DatabaseAccess.ExecuteInsertGetId(sql, parameters));
        }

        /// <summary>
        /// Same insert on the caller's transaction. The trailing SELECT LAST_INSERT_ID() runs on
        /// the same connection, so the scalar is this row's key even when other sessions insert at
        /// the same time.
        /// </summary>
        public void InsertHeader(MySqlTransaction transaction)
        {
            string sql = @"INSERT INTO StoreTransfer 
                          (TransferNo, TransferDate, TransferType, SourceStoreID, DestStoreID, 
                           Notes, TotalQty, TotalCost, CreatedBy, CreatedAt, Status, FiscalYearID, MovementRef)
                          VALUES (@TransferNo, @TransferDate, @TransferType, @SourceStoreID, @DestStoreID,
                                  @Notes, @TotalQty, @TotalCost, @CreatedBy, @CreatedAt, @Status, @FiscalYearID, @MovementRef);
                          SELECT LAST_INSERT_ID();";

            MySqlParameter[] parameters = new MySqlParameter[]
            {
                new MySqlParameter("@TransferNo", TransferNo),
                new MySqlParameter("@TransferDate", TransferDate),
                new MySqlParameter("@TransferType", TransferTypeID),
                new MySqlParameter("@SourceStoreID", SourceStoreID),
                new MySqlParameter("@DestStoreID", DestStoreID ?? (object)DBNull.Value),
                new MySqlParameter("@Notes", Notes ?? string.Empty),
                new MySqlParameter("@TotalQty", TotalQty),
                new MySqlParameter("@TotalCost", TotalCost),
                new MySqlParameter("@CreatedBy", CreatedBy),
                new MySqlParameter("@CreatedAt", CreatedAt),
                new MySqlParameter("@Status", Status),
                new MySqlParameter("@FiscalYearID", FiscalYearID),
                new MySqlParameter("@MovementRef", MovementRef)
            };

            TransferID = Convert.ToInt32(ExecuteScalar(sql, parameters, transaction));
        }

        /// <summary>
        /// A line insert without a transaction that returns no ID, so no serial links can be
        /// attached after it. It writes under the current TransferID and never writes the measure
        /// columns.
        /// </summary>
        public void InsertLine(DataRow row)
        {
            string sql = @"INSERT INTO StoreTransferLine 
                          (TransferID, ItemID, UnitID, Qty, 
                           UnitCost, TotalCost, TargetUnitID, SerialFromNumber, SerialToNumber, Notes)
                          VALUES (@TransferID, @ItemID, @UnitID, @Qty,
                                 @UnitCost, @TotalCost, @TargetUnitID, @SerialFrom, @SerialTo, @Notes)";

            MySqlParameter[] parameters = new MySqlParameter[]
            {
                new MySqlParameter("@TransferID", TransferID),
                new MySqlParameter("@ItemID", row["ItemID"]),
                new MySqlParameter("@UnitID", row["UnitID"]),
                new MySqlParameter("@Qty", row["Qty"]),
                new MySqlParameter("@UnitCost", row["UnitCost"]),
                new MySqlParameter("@TotalCost", row["TotalCost"]),
                new MySqlParameter("@TargetUnitID", row["TargetUnitID"] == DBNull.Value ? DBNull.Value : row["TargetUnitID"]),
                new MySqlParameter("@SerialFrom", row["SerialFromNumber"] == DBNull.Value ? DBNull.Value : row["SerialFromNumber"]),
                new MySqlParameter("@SerialTo", row["SerialToNumber"] == DBNull.Value ? DBNull.Value : row["SerialToNumber"]),
                new MySqlParameter("@Notes", row["Notes"] == DBNull.Value ? string.Empty : row["Notes"])
            };

            DatabaseAccess.RunSql(sql, parameters);
        }

        public void UpdateHeader()
        {
            UpdateHeader(null);
        }

        /// <summary>
        /// Rewrites the editable header fields by TransferID. CreatedBy and CreatedAt keep their
        /// inserted values, and CostCenterID is written separately by WriteHeaderCostCenter.
        /// </summary>
        public void UpdateHeader(MySqlTransaction transaction)
        {
            string sql = @"UPDATE StoreTransfer SET
                          TransferDate = @TransferDate,
                          Notes = @Notes,
                          TotalQty = @TotalQty,
                          TotalCost = @TotalCost,
                          SourceStoreID = @SourceStoreID,
                          DestStoreID = @DestStoreID,
                          TransferType = @TransferType,
                          FiscalYearID = @FiscalYearID,
                          MovementRef = @MovementRef,
                          Status = @Status
                          WHERE TransferID = @TransferID";

            MySqlParameter[] parameters = new MySqlParameter[]
            {
                new MySqlParameter("@TransferDate", TransferDate),
                new MySqlParameter("@Notes", Notes ?? string.Empty),
                new MySqlParameter("@TotalQty", TotalQty),
                new MySqlParameter("@TotalCost", TotalCost),
                new MySqlParameter("@SourceStoreID", SourceStoreID),
                new MySqlParameter("@DestStoreID", DestStoreID ?? (object)DBNull.Value),
                new MySqlParameter("@TransferType", TransferTypeID),
                new MySqlParameter("@FiscalYearID", FiscalYearID),
                new MySqlParameter("@MovementRef", MovementRef),
                new MySqlParameter("@Status", Status),
                new MySqlParameter("@TransferID", TransferID)
            };

            RunSql(sql, parameters, transaction);
        }

        /// <summary>يحدّث عمود CostCenterID لرأس الحركة (اختياري، يتجاهل إن لم يوجد العمود)</summary>
        public void WriteHeaderCostCenter(MySqlTransaction transaction)
        {
            // Skipped before the header exists, when TransferID is still 0, and when the
            // CostCenterID column is absent, so saving works on databases without it.
            if (TransferID <= 0 || !RalveDor.Classes.MelroliaSchemaProbeCache.ColumnExists(DatabaseAccess, "StoreTransfer", "CostCenterID"))
                return;
            string sql = "UPDATE StoreTransfer SET CostCenterID = @CCID WHERE TransferID = @ID";
            RunSql(sql, new MySqlParameter[]
            {
                new MySqlParameter("@CCID", CostCenterID.HasValue && CostCenterID.Value > 0 ? (object)CostCenterID.Value : DBNull.Value),
                new MySqlParameter("@ID", TransferID)
            }, transaction);
        }

        public void UpdateStatus(int transferID, int status)
        {
            UpdateStatus(transferID, status, null);
        }

        /// <summary>
        /// Changes only the status of the given ID, which may differ from this instance's
        /// TransferID; no transition between statuses is checked here.
        /// </summary>
        public void UpdateStatus(int transferID, int status, MySqlTransaction transaction)
        {
            string sql = "UPDATE StoreTransfer SET Status = @Status WHERE TransferID = @TransferID";
            MySqlParameter[] parameters = new MySqlParameter[]
            {
                new MySqlParameter("@Status", status),
                new MySqlParameter("@TransferID", transferID)
            };
            RunSql(sql, parameters, transaction);
        }
        #endregion

        #region Delete Methods
        /// <summary>
        /// حذف حركة مخزنية: حذف القيد + إعادة المخزن + حذف الحركة
        /// خطوات: 1. شرط غير مرحّل 2. إعادة القيم (عكس أثر النقل والتكلفة) 3. حذف القيد 4. حذف السطور 5. حذف الرأس
        /// </summary>
        public void DeleteTransferWithGL(int transferID, long movementRef)
        {
            // All reads, reversals and deletes share one connection and transaction supplied by
            // InTransaction. Any exception thrown in this lambda leaves the later steps
            // unexecuted.
            DatabaseAccess.InTransaction((con, tx) =>
            {
                // 0. التحقق من فترة معزولة — مانع موحّد
                DateTime txDate;
                // Reads two columns for this transfer: a non-zero first column blocks deletion
                // with an error, and the second supplies the date for the posting lock check. With
                // no row or a NULL date, today is used.
                using (var chk = new MySqlCommand(MelroliaSql.SQL_64EDD8F0, con, tx))
                {
                    chk.Parameters.AddWithValue("@ID", transferID);
                    using (var reader = chk.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (!reader.IsDBNull(0) && Convert.ToInt32(reader.GetValue(0)) != 0)
                                throw new InvalidOperationException(MelroliaSql.حذف_الحركة_المرحلة);
                            txDate = reader.IsDBNull(1)
                                ? DateTime.Today
                                : Convert.ToDateTime(reader.GetValue(1));
                        }
                        else txDate = DateTime.Today;
                    }
                }
                // مانع موحّد
                RalveDor.Models.DaqiqPostingLockService.EnsureExistingEntryNotLocked(txDate, tx);

                // 1. التحقق من الرصيد المتاح في المخزن لكل صنف (قبل الإعادة)
                var itemsToCheck = new List<Tuple<int, int>>(); // ItemID, WarehouseID
                // The item and warehouse pairs are collected only when costing is disabled and the
                // user may not sell into negative stock. They are read before the reversals change
                // the rows the query uses, and re-checked after them.
                if (!ItemCostingEngine.IsEnabled(tx) && !PermissionService.For("Inv").CanSellNegativeStock)
                {
                    using (var cmd2 = new MySqlCommand(MelroliaSql.SQL_B468C58F, con, tx))
                    {
                        cmd2.Parameters.AddWithValue("@MovRef", movementRef);
                        cmd2.Parameters.AddWithValue("@ID", transferID);
                        using (var reader2 = cmd2.ExecuteReader())
                        {
                            while (reader2.Read())
                            {
                                // Pairs with a NULL item or warehouse are left out and so are
                                // never re-checked.
                                if (!reader2.IsDBNull(0) && !reader2.IsDBNull(1))
                                    itemsToCheck.Add(Tuple.Create(Convert.ToInt32(reader2.GetValue(0)), Convert.ToInt32(reader2.GetValue(1))));
                            }
                        }
                    }
                }

                // 2. إعادة القيم (عكس المخزن والتكلفة قبل حذف القيد)
                RalveDor.AppClasses.Items.MelroliaSerialService.ReverseTransfer(tx, transferID, global::App.AppSettings2.Default.CurrentUserID, global::App.AppSettings2.Default.CurrentCostCenterID > 0 ? (int?)global::App.AppSettings2.Default.CurrentCostCenterID : default(int?));
                // حذف تقسيمات «الإخراج المباشر» (WriteOff/Consume) — أثر التخصيص FIFO.
                RalveDor.AppClasses.Items.MelroliaSerialService.ReverseWriteOff(tx, transferID, global::App.AppSettings2.Default.CurrentUserID, global::App.AppSettings2.Default.CurrentCostCenterID > 0 ? (int?)global::App.AppSettings2.Default.CurrentCostCenterID : default(int?));
                // The costing effects recorded under the transfer document type are reversed, then
                // the batch ledger rows for this movement reference. Both follow the serial
                // reversals and come before any row of the transfer is deleted.
                ItemCostingEngine.ReverseDocEffects(tx, ItemCostingEngine.DocTypeTransfer, transferID);
                InventoryBatchLedgerService.ReverseByRef(tx, movementRef, transferID);

                // حذف القيد من Journal
                Action<string, MySqlParameter[]> runWithTx = (s, p) =>
                {
                    // Runs a statement on the same connection and transaction; a null parameter
                    // array is allowed.
                    using (var c = new MySqlCommand(s, con, tx))
                    {
                        if (p != null) c.Parameters.AddRange(p);
                        c.ExecuteNonQuery();
                    }
                };
                // Both of these statements receive only @MovRef, so the caller must pass this
                // document's own MovementRef or rows of another movement are affected.
                runWithTx(MelroliaSql.SQL_956ED728, new MySqlParameter[] { new MySqlParameter("@MovRef", movementRef) });
                runWithTx(MelroliaSql.SQL_993EE488, new MySqlParameter[] { new MySqlParameter("@MovRef", movementRef) });
                // حماية مكررة: تنظيف ربط آمن بين دفعة المحاسبة وحركة المخزون
                runWithTx(MelroliaSql.SQL_9CE7563F, new MySqlParameter[] { new MySqlParameter("@MovRef", movementRef), new MySqlParameter("@ID", transferID) });

                // 3. فحص الرصيد المتاح في المخزن لكل مادة المُحوَّلة (بعد الإعادة)
                foreach (var item in itemsToCheck)
                {
                    using (var cmd3 = new MySqlCommand(MelroliaSql.SQL_867AB04A, con, tx))
                    {
                        cmd3.Parameters.AddWithValue("@ItemID", item.Item1);
                        cmd3.Parameters.AddWithValue("@WhID", item.Item2);
                        // A null scalar converts to 0, so an empty result passes the check.
                        decimal availQty = Convert.ToDecimal(cmd3.ExecuteScalar());
                        // The 0.00001 tolerance absorbs rounding: a balance of -0.000005 passes,
                        // while -0.01 throws before any line or the header is deleted.
                        if (availQty < -0.00001m)
                            throw new InvalidOperationException(
                                MelroliaSql.تعذر_حذف_الحركة);
                    }
                }

                // 4. حذف السطور
                runWithTx("DELETE FROM store_transfer_line_serials WHERE TransferID=@ID", new MySqlParameter[] { new MySqlParameter("@ID", transferID) });
                // Children go before their parent: serial links, then lines, then the header in
                // the next statement.
                runWithTx("DELETE FROM StoreTransferLine WHERE TransferID=@ID", new MySqlParameter[] { new MySqlParameter("@ID", transferID) });

                // 5. حذف الرأس
                runWithTx(MelroliaSql.SQL_6EA51E00, new MySqlParameter[] { new MySqlParameter("@ID", transferID) });
            });
        }
        #endregion


        #region Transaction Methods (Migration-ready)

        /// <summary>
        /// حفظ حركة تحويل ضمن Transaction خارجية (refactor-safe).
        /// </summary>
        public bool SaveTransferInTransaction(MySqlTransaction transaction, bool isUpdate)
        {
            // Every statement below runs on transaction.Connection, so a missing connection is
            // refused here instead of letting the helpers fall back to calls outside the
            // transaction.
            if (transaction == null || transaction.Connection == null)
                throw new InvalidOperationException("Transaction غير صحيحة عند حفظ حركة التحويل." + Environment.NewLine + "راجع مسار الحفظ والـ Connection المستخدم.");

            // تطبيع التواريخ قبل استخدامها في حجز رقم السند.
            // عند عدم إدخال تاريخ (TransferDate = MinValue) يتم استخراجه من CreatedAt ليطابق المحفوظ في القيد.
            if (TransferDate == DateTime.MinValue) TransferDate = (CreatedAt != DateTime.MinValue ? CreatedAt : DateTime.Now);
            // For example, if both dates are MinValue, TransferDate becomes the current time and
            // CreatedAt copies it; if only TransferDate is set, CreatedAt takes its value.
            if (CreatedAt == DateTime.MinValue) CreatedAt = TransferDate;

            // Resolved from the normalized TransferDate, so an unset date still maps to the year
            // of CreatedAt or the current time.
            if (FiscalYearID <= 0)
                FiscalYearID = new FiscalYear().GetFiscalYearIdByDate(TransferDate);

            if (FiscalYearID <= 0)
                throw new InvalidOperationException("لا توجد سنة مالية مرتبطة بتاريخ الحركة.\r\nراجع تاريخ الحركة ثم أعد الحفظ.");

            // Checked on the same transaction before validation, so no number is reserved for a
            // closed year.
            if (IsFiscalYearClosedInDb(FiscalYearID, transaction))
                throw new InvalidOperationException("السنة المالية مغلقة — لا يمكن ترحيل أو تعديل حركات مخزنية في سنة مغلقة.");

            // التحقق الأساسي قبل أي تعديل داخل الترانزاكشن
            ValidateBeforeTransferSave(transaction, isUpdate);

            // A number is generated for every insert and for an update whose number is blank; an
            // update that keeps its number skips the reservation and release entirely.
            bool transferNoNeedsAllocation = !isUpdate || string.IsNullOrWhiteSpace(TransferNo);
            // Type 0 in fiscal year 7 gives StoreTransfer/0/7, so reservations are scoped per type
            // and year, like the counter in GenerateTransferNo.
            string allocationPrefix = "StoreTransfer/" + TransferTypeID.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + FiscalYearID.ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool transferNoAllocationStarted = false;

            try
            {
            if (transferNoNeedsAllocation)
            {
                // The reservation statement must return exactly 1; NULL or any other value aborts
                // the save before a number is generated.
                object allocResult = ExecuteScalar(
                    MelroliaSql.SQL_B84A2F57,
                    new MySqlParameter[]
                    {
                        new MySqlParameter("@Prefix", MySqlDbType.VarChar) { Value = allocationPrefix }
                    },
                    transaction);
                if (allocResult == null || allocResult == DBNull.Value || Convert.ToInt32(allocResult) != 1)
                    throw new InvalidOperationException("تعذّر حجز رقم سند حركة المخزن برمجيًا.");

                // Set only after a successful reservation, so the finally block releases only a
                // reservation that was actually taken.
                transferNoAllocationStarted = true;
                TransferNo = GenerateTransferNo(transaction);
            }

            // تحقق داخل الترانزاكشن من عدم الازدواجية
            if (IsDuplicateForInsert(TransferNo, TransferTypeID, TransferID, transaction))
                throw new InvalidOperationException("رقم الحركة مكرر لنفس النوع: " + TransferNo + "\r\nأعد التحميل قبل الحفظ.");

            // An update keeps TransferID. An insert sets TransferID from the new row, which
            // WriteHeaderCostCenter and the line inserts below depend on; a new header with
            // MovementRef 0 first gets the current tick count.
            if (isUpdate)
            {
                UpdateHeader(transaction);
            }
            else
            {
                // تعيين MovementRef إن لم يكن مسبقاً
                if (MovementRef == 0) MovementRef = DateTime.Now.Ticks;
                InsertHeader(transaction);
            }

            }
            finally
            {
                // The release runs whether the header write succeeded or threw, and before the
                // lines are written. Its own failure is logged and swallowed, so an earlier
                // exception, if any, still propagates.
                if (transferNoAllocationStarted)
                {
                    try
                    {
                        ExecuteScalar(
                            MelroliaSql.SQL_DA275EAB,
                            new MySqlParameter[]
                            {
                                new MySqlParameter("@Prefix", MySqlDbType.VarChar) { Value = allocationPrefix }
                            },
                            transaction);
                    }
                    catch (Exception reservationEx)
                    {
                        RalveDor.Models.DaqiqErrorHandling.TryLogException(
                            reservationEx,
                            RalveDor.Models.DaqiqErrorCategory.Concurrency,
                            MelroliaSql.ERR_rt3cq,
                            null,
                            "RalveDor.StoreTransfer.SaveTransferInTransaction",
                            MelroliaSql.فشل_حذف_حجز_رقم_الحركة,
                            null,
                            null,
                            null,
                            RalveDor.Models.DaqiqErrorSeverity.Error);
                    }
                }
            }

            // سجل هوية الحركة: رأس الحركة يحمل مركز التكلفة النشط (عند تفعيل القفل)
            WriteHeaderCostCenter(transaction);

            // An update replaces the lines wholesale: links first, then lines, then every current
            // row is inserted again with a new line ID.
            if (isUpdate)
            {
                // مسح سطور الحركة وتسلسلاتها قبل إعادة الإنشاء
                // الأرقام التسلسلية تُحذف بالكامل وتُعاد بالحالة الجديدة
                var delSerialLinks = "DELETE FROM store_transfer_line_serials WHERE TransferID=@ID";
                RunSql(delSerialLinks, new MySqlParameter[] { new MySqlParameter("@ID", TransferID) }, transaction);

                var delLines = "DELETE FROM StoreTransferLine WHERE TransferID=@ID";
                RunSql(delLines, new MySqlParameter[] { new MySqlParameter("@ID", TransferID) }, transaction);
            }

            // Deleted rows are skipped; each inserted line's new ID is needed to attach that row's
            // serial links.
            foreach (DataRow row in Dt_Lines.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;

                int lineID = InsertLine(row, transaction);
                SaveLinkedSerialsForLine(row, lineID, transaction);
            }

            // Returns only true; every failure is an exception, and commit or rollback is left to
            // whoever owns the transaction.
            return true;
        }

        /// <summary>
        /// Any non-null scalar is converted to bool; no row or NULL counts as an open year.
        /// </summary>
        private bool IsFiscalYearClosedInDb(int fiscalYearID, MySqlTransaction transaction)
        {
            var result = ExecuteScalar(MelroliaSql.SQL_1F677151, new MySqlParameter[] { new MySqlParameter("@FiscalYearID", fiscalYearID) }, transaction);
            return result != null && result != DBNull.Value && Convert.ToBoolean(result);
        }

        /// <summary>
        /// With no usable transaction it falls back to DatabaseAccess.RunSql, so the overloads
        /// called with null run on their own. Otherwise the command uses the transaction's
        /// connection with a 30-second timeout.
        /// </summary>
        private void RunSql(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            if (transaction == null || transaction.Connection == null)
            {
                DatabaseAccess.RunSql(sql, parameters);
                return;
            }

            using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                if (parameters != null) command.Parameters.AddRange(parameters);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same fallback rule as RunSql. The scalar is returned raw, and callers handle null and
        /// DBNull themselves.
        /// </summary>
        private object ExecuteScalar(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            if (transaction == null || transaction.Connection == null)
                return DatabaseAccess.ExecuteScalar(sql, parameters);

            using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                if (parameters != null) command.Parameters.AddRange(parameters);
                return command.ExecuteScalar();
            }
        }

        private int GetTransferItemId(DataRow row)
        {
            return GetTransferLineInt32(row, "ItemID");
        }

        /// <summary>
        /// Applies only to items that MeasureItemService.GetByItemUnits returns; other items' lines
        /// are skipped, and when none of the items has a measure definition the method returns at
        /// once. It throws on the first line that breaks a rule.
        /// </summary>
        private void ValidateMeasureConversionRules(List<DataRow> transferLines)
        {
            var itemIds = transferLines.Select(GetTransferItemId);
            var measuresByItem = AppClasses.Items.Measure.MeasureItemService.GetByItemUnits(itemIds);
            if (measuresByItem.Count == 0) return;

            // A 1-based position among the non-deleted lines, used only in error messages.
            int lineNumber = 0;
            foreach (DataRow row in transferLines)
            {
                lineNumber++;
                AppClasses.Items.Measure.MeasureItemInfo measure;
                int itemId = GetTransferLineInt32(row, "ItemID");
                if (!measuresByItem.TryGetValue(itemId, out measure))
                    continue;

                var stockUnit = measure.FindUnit(itemId);
                string baseUnitName = measure.BaseUnit != null ? measure.BaseUnit.UnitName : "غير محدد";
                // Every measured line's base quantity is checked: Qty times the unit factor, so 2
                // units of factor 6 give 12. A factor of 1 is assumed when the unit is not found.
                AppClasses.Items.Measure.MeasureCalculator.GuardWholeBaseQuantity(
                    measure,
                    GetTransferLineDecimal(row, "Qty") * (stockUnit != null ? stockUnit.Factor : 1m),
                    false);

                // Assembly transfers of measured items are always rejected, after the quantity
                // check has run.
                if (TransferTypeID == (int)TransferType.AssembleUnits)
                {
                    throw Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                        "السطر " + lineNumber + " - الصنف " + measure.ItemName + " يمثّل MEASURE يجب تجميع أرقامه التسلسلية إلى الوحدة الأساسية " + baseUnitName + ".\r\nاستخدم حركة Transfer أو تسوية زيادة لإدخال الوحدة الأكبر."));
                }

                if (TransferTypeID == (int)TransferType.ConvertUnits)
                {
                    var targetUnit = measure.FindUnit(GetTransferLineInt32(row, "TargetUnitID"));
                    // Conversion must go from a non-base unit to the base unit; the opposite
                    // direction, or a unit not found in the measure, throws. Valid conversion
                    // lines then skip the base-unit rule below.
                    bool fromParentToBase = stockUnit != null && !measure.IsBaseUnit(stockUnit) && targetUnit != null && measure.IsBaseUnit(targetUnit);
                    if (!fromParentToBase)
                    {
                        throw Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                            "السطر " + lineNumber + " - الصنف " + measure.ItemName + " يجب أن يكون تفكيكه من الوحدة الأكبر إلى الأساسية " + baseUnitName + "."));
                    }
                    continue;
                }

                // All remaining types must move measured items in their base unit.
                if (stockUnit == null || !measure.IsBaseUnit(stockUnit))
                {
                    throw Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                        "السطر " + lineNumber + " - الصنف " + measure.ItemName + " يمثّل MEASURE ووحدته الأساسية " + baseUnitName + "، ولا يمكن تحريكه مباشرة بالوحدة " + (stockUnit != null ? stockUnit.UnitName : "غير محدد") + ".\r\nاستخدم الوحدة الأساسية أو استخدم تحويل/تجميع الوحدات."));
                }
            }
        }

        /// <summary>
        /// Returns the new StoreTransferLine ID from LAST_INSERT_ID on the same command, which
        /// SaveTransferInTransaction hands to SaveLinkedSerialsForLine.
        /// </summary>
        public int InsertLine(DataRow row, MySqlTransaction transaction)
        {
            // The longer statement is used only when the measure module's schema exists and the
            // row's table has TargetFactor. Such a table must also have UnitFactor and
            // AssemblyGroup, which are read without checking first.
            bool includeMeasureColumns = AppClasses.Items.Measure.MeasureModuleGate.HasSchema()
                && row.Table.Columns.Contains("TargetFactor");
            string sql = includeMeasureColumns
                ? @"INSERT INTO StoreTransferLine 
                          (TransferID, ItemID, UnitID, Qty, 
                           UnitCost, TotalCost, TargetUnitID, SerialFromNumber, SerialToNumber, Notes, UnitFactor, TargetFactor, AssemblyGroup)
                          VALUES (@TransferID, @ItemID, @UnitID, @Qty,
                                 @UnitCost, @TotalCost, @TargetUnitID, @SerialFrom, @SerialTo, @Notes, @UnitFactor, @TargetFactor, @AssemblyGroup);
                          SELECT LAST_INSERT_ID();"
                : @"INSERT INTO StoreTransferLine 
                          (TransferID, ItemID, UnitID, Qty, 
                           UnitCost, TotalCost, TargetUnitID, SerialFromNumber, SerialToNumber, Notes)
                          VALUES (@TransferID, @ItemID, @UnitID, @Qty,
                                 @UnitCost, @TotalCost, @TargetUnitID, @SerialFrom, @SerialTo, @Notes);
                          SELECT LAST_INSERT_ID();";

            MySqlParameter[] parameters;
            if (includeMeasureColumns)
            {
                // A DBNull, empty or whitespace group is stored as NULL, so blank cells do not
                // form a group with an empty key.
                object assemblyGroupValue = row["AssemblyGroup"] == DBNull.Value || string.IsNullOrWhiteSpace(Convert.ToString(row["AssemblyGroup"]))
                    ? (object)DBNull.Value
                    : row["AssemblyGroup"];
                parameters = new MySqlParameter[]
                {
                    new MySqlParameter("@TransferID", TransferID),
                    new MySqlParameter("@ItemID", row["ItemID"]),
                    new MySqlParameter("@UnitID", row["UnitID"]),
                    new MySqlParameter("@Qty", row["Qty"]),
                    new MySqlParameter("@UnitCost", row["UnitCost"]),
                    new MySqlParameter("@TotalCost", row["TotalCost"]),
                    new MySqlParameter("@TargetUnitID", row["TargetUnitID"] == DBNull.Value ? DBNull.Value : row["TargetUnitID"]),
                    new MySqlParameter("@SerialFrom", row["SerialFromNumber"] == DBNull.Value ? DBNull.Value : row["SerialFromNumber"]),
                    new MySqlParameter("@SerialTo", row["SerialToNumber"] == DBNull.Value ? DBNull.Value : row["SerialToNumber"]),
                    new MySqlParameter("@Notes", row["Notes"] == DBNull.Value ? string.Empty : row["Notes"]),
                    new MySqlParameter("@UnitFactor", row["UnitFactor"]),
                    new MySqlParameter("@TargetFactor", row["TargetFactor"]),
                    new MySqlParameter("@AssemblyGroup", assemblyGroupValue)
                };
            }
            else
            {
                parameters = new MySqlParameter[]
            {
                new MySqlParameter("@TransferID", TransferID),
                new MySqlParameter("@ItemID", row["ItemID"]),
                new MySqlParameter("@UnitID", row["UnitID"]),
                new MySqlParameter("@Qty", row["Qty"]),
                new MySqlParameter("@UnitCost", row["UnitCost"]),
                new MySqlParameter("@TotalCost", row["TotalCost"]),
                new MySqlParameter("@TargetUnitID", row["TargetUnitID"] == DBNull.Value ? DBNull.Value : row["TargetUnitID"]),
                new MySqlParameter("@SerialFrom", row["SerialFromNumber"] == DBNull.Value ? DBNull.Value : row["SerialFromNumber"]),
                new MySqlParameter("@SerialTo", row["SerialToNumber"] == DBNull.Value ? DBNull.Value : row["SerialToNumber"]),
                new MySqlParameter("@Notes", row["Notes"] == DBNull.Value ? string.Empty : row["Notes"])
            };
            }

            return Convert.ToInt32(ExecuteScalar(sql, parameters, transaction));
        }

        /// <summary>
        /// Turns the comma list into distinct positive IDs. For example, 12, 7, x, 12, -3 gives
        /// [12, 7]: x parses to 0, and 0 and -3 are dropped by the positive filter, while the
        /// repeated 12 is removed by Distinct. A missing column or DBNull gives an empty list.
        /// </summary>
        private static List<long> ParseSerialIdsFromRow(DataRow row)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains("SerialNumbersLive")
                || row["SerialNumbersLive"] == DBNull.Value)
                return new List<long>();

            return Convert.ToString(row["SerialNumbersLive"])
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(text =>
                {
                    long serialId;
                    return long.TryParse(text.Trim(), out serialId) ? serialId : 0L;
                })
                .Where(serialId => serialId > 0)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Inserts one link row per distinct parsed ID on the caller's transaction; a row with no
        /// IDs inserts nothing.
        /// </summary>
        private void SaveLinkedSerialsForLine(DataRow row, int lineId, MySqlTransaction transaction)
        {
            foreach (long serialId in ParseSerialIdsFromRow(row))
            {
                RunSql(
                    MelroliaSql.INSERT_INTO_store_transfer_line_serials_serialid__SerialID,
                    new MySqlParameter[]
                    {
                        new MySqlParameter("@TransferID", TransferID),
                        new MySqlParameter("@TransferLineID", lineId),
                        new MySqlParameter("@ItemID", row["ItemID"]),
                        new MySqlParameter("@SerialID", serialId)
                    },
                    transaction);
            }
        }
        #endregion

        #region Local Transaction Tester

        /// <summary>تحقق سريع قبل الحفظ داخل Transaction.\r\nيركز على المصدر والوجهة والسطور حتى لا تتأثر الحركات السابقة.</summary>
        private void ValidateBeforeTransferSave(MySqlTransaction transaction, bool isUpdate)
        {
            // Checks run in a fixed order and stop at the first failure: type and source store,
            // destination for transfers, the line set, measure rules, per-line fields and serials,
            // and finally the update ID.
            if (TransferTypeID < 0)
                throw new InvalidOperationException("نوع الحركة غير صحيح.");

            if (SourceStoreID <= 0)
                throw new InvalidOperationException("اختر المخزن المصدر أولاً.");

            // Existence is checked on the same transaction, so rows created earlier in it are
            // visible.
            if (!TransferTestNodeExists("Warehouse", "WarehouseID", SourceStoreID, transaction))
                throw new InvalidOperationException("المخزن المصدر غير موجود.");

            // The source store is passed to EnsureStoreWritable through DatabaseAccess, not
            // through the transaction; for transfers the destination goes through the same call
            // below.
            RalveDor.Classes.StockCountFreezeService.EnsureStoreWritable(DatabaseAccess, SourceStoreID);

            // Only the Transfer type has destination rules; other types may carry any destination
            // or none.
            if (TransferTypeID == (int)TransferType.Transfer)
            {
                if (!DestStoreID.HasValue || DestStoreID.Value <= 0)
                    throw new InvalidOperationException("اختر المخزن الوجهة لحركة نقل المواد.");

                if (DestStoreID.Value == SourceStoreID)
                    throw new InvalidOperationException("المخزن الوجهة يجب أن يختلف عن المصدر.");

                if (!TransferTestNodeExists("Warehouse", "WarehouseID", DestStoreID.Value, transaction))
                    throw new InvalidOperationException("المخزن الوجهة غير موجود.");

                RalveDor.Classes.StockCountFreezeService.EnsureStoreWritable(DatabaseAccess, DestStoreID.Value);
            }

            if (Dt_Lines == null)
                throw new InvalidOperationException("لا توجد سطور داخل الحركة قبل الحفظ.");

            // Deleted rows are excluded, so a table whose rows have all been marked deleted fails
            // with the empty-lines error.
            var transferLines = Dt_Lines.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).ToList();
            if (transferLines.Count == 0)
                throw new InvalidOperationException("جميع السطور محذوفة.\r\nأضف سطرًا واحدًا على الأقل قبل الحفظ.");

            // Measure rules run over all lines before the per-line checks, so a measure error can
            // be reported ahead of a missing unit on an earlier line.
            ValidateMeasureConversionRules(transferLines);

            int lineNo = 0;
            foreach (DataRow row in transferLines)
            {
                lineNo++;

                int unitId = GetTransferLineInt32(row, "UnitID");
                int itemId = GetTransferLineInt32(row, "ItemID");
                decimal qty = GetTransferLineDecimal(row, "Qty");
                decimal unitCost = GetTransferLineDecimal(row, "UnitCost");

                // A missing column, DBNull or text that cannot be parsed also becomes 0 in the
                // helpers, so all of these fail here.
                if (unitId <= 0)
                    throw new InvalidOperationException(string.Format("السطر {0}: الوحدة غير محددة.", lineNo));

                if (itemId <= 0)
                    throw new InvalidOperationException(string.Format("السطر {0}: الصنف غير محدد.", lineNo));

                if (qty <= 0)
                    throw new InvalidOperationException("الكمية مطلوبة وأكبر من صفر.");

                // A zero cost is accepted; only negative costs are rejected.
                if (unitCost < 0)
                    throw new InvalidOperationException("التكلفة لا يمكن أن تكون سالبة.");

                if (!TransferTestNodeExists("Units", "UnitID", unitId, transaction))
                    throw new InvalidOperationException(string.Format("السطر {0}: الوحدة غير موجودة في بيانات الوحدات.", lineNo));

                if (!TransferTestNodeExists("Items", "ItemID", itemId, transaction))
                    throw new InvalidOperationException(string.Format("السطر {0}: الصنف غير موجود في بيانات الأصناف.", lineNo));

                // Conversion and assembly lines must have a positive TargetUnitID, and
                // serial-tracked items cannot be converted.
                if (TransferTypeID == 4 || TransferTypeID == 5)
                {
                    int targetUnitId = GetTransferLineInt32(row, "TargetUnitID");
                    if (targetUnitId <= 0)
                        throw new InvalidOperationException(string.Format("السطر {0}: اختر وحدة التحويل المستهدفة لصنف {1}.", lineNo, GetTransferItemName(row, itemId, transaction)));

                    if (!TransferTestNodeExists("Items", "ItemID", targetUnitId, transaction))
                        throw new InvalidOperationException(string.Format("السطر {0}: وحدة التحويل المستهدفة غير موجودة لصنف {1}.", lineNo, GetTransferItemName(row, itemId, transaction)));

                    if (IsItemSerialTracked(itemId, transaction))
                        throw new InvalidOperationException("صنف " + GetTransferItemName(row, itemId, transaction) + " مسجل كمادة تسلسلية، ولا يمكن تحويل وحداته.\r\nقم بتعطيل تسجيل الروابط والتسلسلات على الصنف أولاً.");

                    if (IsItemSerialTracked(targetUnitId, transaction))
                        throw new InvalidOperationException("وحدة التحويل المستهدفة لصنف " + GetTransferItemName(row, itemId, transaction) + " مسجلة كمادة تسلسلية، ولا يمكن التحويل إليها.");
                }

                // Serial counts are enforced only for the outgoing types 0, 2 and 3.
                if (IsSerialOutgoingType(TransferTypeID))
                    ValidateSerialSelection(row, itemId, qty, transaction);
            }

            // Placed last, so an update with TransferID 0 still reports line errors first.
            if (isUpdate && TransferID <= 0)
                throw new InvalidOperationException("لم يتم معرفة رقم الحركة السابقة.\r\nأعد تحميل الشاشة والمحاولة مرة أخرى.");
        }

        /// <summary>
        /// Does nothing for items without serial tracking. Otherwise the quantity must be whole and
        /// equal the number of distinct IDs chosen. A quantity of 2.5 truncates to 2, differs from
        /// 2.5 and throws; a quantity of 3 with 5,6,6 has only two distinct IDs and throws.
        /// </summary>
        private void ValidateSerialSelection(DataRow row, int itemId, decimal requestedQty, MySqlTransaction transaction)
        {
            if (!IsItemSerialTracked(itemId, transaction))
                return;

            string itemName = GetTransferItemName(row, itemId, transaction);
            int expectedCount = decimal.ToInt32(decimal.Truncate(requestedQty));
            if (requestedQty != expectedCount)
                throw new InvalidOperationException("صنف " + itemName + " تسلسلي ولا يمكن تحويله بكمية غير صحيحة.");

            int selectedCount = ParseSerialIdsFromRow(row).Count;
            if (selectedCount != expectedCount)
                throw new InvalidOperationException(string.Format(
                    "عدد الأرقام التسلسلية المختارة لصنف {0} لا يطابق كمية {2}.\r\nالمطلوب: {1}\tمحدد: {3}",
                    itemName, expectedCount, GetTransferTypeName(TransferTypeID), selectedCount));
        }

        /// <summary>
        /// Runs the same serial check outside a save for outgoing types. Lines whose item is
        /// missing or not positive are skipped instead of rejected.
        /// </summary>
        public void ValidateSerialCountsForPosting(MySqlTransaction transaction)
        {
            if (!IsSerialOutgoingType(TransferTypeID) || Dt_Lines == null)
                return;

            foreach (DataRow row in Dt_Lines.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;

                int itemId = GetTransferLineInt32(row, "ItemID");
                if (itemId <= 0) continue;

                ValidateSerialSelection(row, itemId, GetTransferLineDecimal(row, "Qty"), transaction);
            }
        }

        /// <summary>
        /// Any positive count means tracked; a null scalar counts as zero.
        /// </summary>
        private bool IsItemSerialTracked(int itemId, MySqlTransaction transaction)
        {
            int count = Convert.ToInt32(ExecuteScalar(
                MelroliaSql.SQL_1F080EDB,
                new[] { new MySqlParameter("@ItemID", itemId) },
                transaction) ?? 0);
            return count > 0;
        }

        /// <summary>
        /// Static so callers can test a type code without an instance; true only for Transfer,
        /// AdjustMinus and WriteOff.
        /// </summary>
        public static bool IsSerialOutgoingType(int transferType)
        {
            return transferType == (int)TransferType.Transfer
                || transferType == (int)TransferType.AdjustMinus
                || transferType == (int)TransferType.WriteOff;
        }

        /// <summary>
        /// Used only for messages. It tries the row's ItemName first, then a lookup by ID on the
        /// transaction, and finally a generic phrase when both are blank.
        /// </summary>
        private string GetTransferItemName(DataRow row, int itemId, MySqlTransaction transaction)
        {
            if (row != null && row.Table != null && row.Table.Columns.Contains("ItemName")
                && row["ItemName"] != DBNull.Value && !string.IsNullOrWhiteSpace(Convert.ToString(row["ItemName"])))
            {
                return Convert.ToString(row["ItemName"]).Trim();
            }

            object name = ExecuteScalar(
                MelroliaSql.SQL_AFC3D545,
                new[] { new MySqlParameter("@ItemID", itemId) },
                transaction);

            if (name != null && name != DBNull.Value && !string.IsNullOrWhiteSpace(Convert.ToString(name)))
                return Convert.ToString(name).Trim();

            return "هذا الصنف";
        }

        /// <summary>
        /// Never throws and returns 0 for missing columns, null, DBNull or unparsable text. Integer
        /// types outside the int range also give 0. Fractional numbers are truncated toward zero,
        /// so 3.9 gives 3 and -2.7 gives -2.
        /// </summary>
        private int GetTransferLineInt32(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName))
                return 0;

            object value = row[columnName];
            if (value == null || value == DBNull.Value)
                return 0;

            if (value is int)
                return (int)value;

            if (value is long || value is short || value is byte || value is sbyte || value is uint || value is ushort)
            {
                long intValue = Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
                if (intValue < int.MinValue || intValue > int.MaxValue) return 0;
                return (int)intValue;
            }

            if (value is decimal || value is double || value is float)
            {
                var decimalValue = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
                if (decimalValue < int.MinValue || decimalValue > int.MaxValue) return 0;
                return (int)decimal.Truncate(decimalValue);
            }

            int parsedValue;
            // Strings are parsed with the invariant culture first and then the current culture, so
            // 1,000 under NumberStyles.Any gives 1000.
            if (int.TryParse(Convert.ToString(value), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out parsedValue))
                return parsedValue;

            return int.TryParse(Convert.ToString(value), out parsedValue) ? parsedValue : 0;
        }

        /// <summary>
        /// Mirrors GetTransferLineInt32 for decimals: a missing column, null, DBNull or unparsable
        /// text gives 0, and strings are tried first invariantly, then with the current culture.
        /// </summary>
        private decimal GetTransferLineDecimal(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName))
                return 0m;

            object value = row[columnName];
            if (value == null || value == DBNull.Value)
                return 0m;

            if (value is decimal)
                return (decimal)value;

            if (value is double || value is float || value is int || value is long || value is short || value is byte)
                return Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);

            decimal parsedValue;
            if (decimal.TryParse(Convert.ToString(value), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out parsedValue))
                return parsedValue;

            return decimal.TryParse(Convert.ToString(value), out parsedValue) ? parsedValue : 0m;
        }

        /// <summary>
        /// Returns false without querying for a blank table or key name or a non-positive value.
        /// Otherwise both names pass through EnsureSafeSqlIdentifier before being joined into the
        /// SQL, the value is bound as an Int32 parameter, and a count above zero means the row
        /// exists.
        /// </summary>
        private bool TransferTestNodeExists(string tableName, string keyName, int value, MySqlTransaction transaction)
        {
            if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(keyName) || value <= 0)
                return false;

            string safeTableName = DatabaseAccess.EnsureSafeSqlIdentifier(tableName, "TransferTable");
            string safeKeyName = DatabaseAccess.EnsureSafeSqlIdentifier(keyName, "TransferKey");
            string sql = MelroliaSql.SQL_BF51037E + safeTableName + MelroliaSql.WHERE_ + safeKeyName + MelroliaSql.____0;
            return Convert.ToInt32(ExecuteScalar(sql, new[]
            {
                new MySqlParameter("@Value", MySqlDbType.Int32) { Value = value }
            }, transaction) ?? 0) > 0;
        }

        #endregion

        #region Filter Class
        /// <summary>
        /// Criteria for LoadTransfers and LoadTransferDetails; a null field adds no condition.
        /// TransferRef is matched against MovementRef, and LoadTransferDetails ignores TransferRef,
        /// CreatedBy and Status.
        /// </summary>
        public class TransferFilter
        {
            public string TransferNo { get; set; }
            public long? TransferRef { get; set; }
            public int? TransferType { get; set; }
            public int? SourceStoreID { get; set; }
            public int? DestStoreID { get; set; }
            public int? CreatedBy { get; set; }
            public DateTime? DateFrom { get; set; }
            public DateTime? DateTo { get; set; }
            public int? Status { get; set; }
            public int? FiscalYearID { get; set; }
        }
        #endregion
    }
}
