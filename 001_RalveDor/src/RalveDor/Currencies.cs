/*
 * Represents one row of the currencies table and performs all reads and writes for it, holding the
 * row's fields as properties and the query results in public DataTables. Every public operation
 * first checks the schema, so a database without the multi-currency columns fails before any query
 * runs. Insert and Update run inside one transaction that keeps a single base currency and pins
 * its rate to 1. Update and deactivation are refused while other tables still reference the
 * currency, and Delete reports such references in a message box instead. Every successful write
 * marks the currency cache dirty, and Update also logs any change to rate, base flag or active
 * flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;

namespace RalveDor
{
    public class Currencies : ClsStatic
    {
        /// <summary>
        /// Created on first use by the Compat property and reused for every later schema or
        /// SQL-building call on this instance.
        /// </summary>
        private Classes.MultiCurrencyDbCompat _compat;

        /// <summary>
        /// Each load method replaces its table with a new DataTable, so a reference taken before a
        /// reload keeps the old rows.
        /// </summary>
        public DataTable Dt_Get = new DataTable();
        public DataTable Dt_Get_WithID = new DataTable();
        /// <summary>
        /// Filled by Data_Get_Lkp as a copy of Dt_Get, so it stays unchanged if Dt_Get is reloaded
        /// later.
        /// </summary>
        public DataTable Dt_Get_Lkp = new DataTable();

        [Key]
        public int CurrencyID { get; set; }

        [Required]
        [MaxLength(10)]
        public string CurrencyCode { get; set; }

        [Required]
        [MaxLength(100)]
        public string CurrencyName { get; set; }

        [MaxLength(20)]
        public string Symbol { get; set; }

        [MaxLength(100)]
        public string MinorUnitName { get; set; }

        public int DecimalPlaces { get; set; } = 2;

        /// <summary>
        /// Stored in the column named "min", which Parameters writes and ReadCurrencySnapshot
        /// reads. For the base currency the stored value is always 1, whatever this property holds.
        /// </summary>
        public decimal RateToBase { get; set; } = 1M;

        public bool IsBase { get; set; } = false;

        public bool IsActive { get; set; } = true;

        public bool IsOperationalEnabled { get; set; } = true;

        public int DisplayOrder { get; set; }

        /// <summary>
        /// Built over the base class's xClsDb connection the first time any caller needs it.
        /// </summary>
        private Classes.MultiCurrencyDbCompat Compat => _compat ?? (_compat = new Classes.MultiCurrencyDbCompat(xClsDb));

        /// <summary>
        /// Returns true whenever it returns at all. A failed check surfaces as an exception from
        /// one of the two validators, not as false.
        /// </summary>
        public bool EnsureTableAvailable()
        {
            AppClasses.SystemTools.DaqiqSchemaContract.ValidateApplicationSchema(xClsDb, false);
            ValidateCurrencySchema();
            return true;
        }

        private void ValidateCurrencySchema()
        {
            // The "min" column is taken as the sign that the multi-currency schema is in place.
            // Without it the method throws a message that asks for a migration script to be run.
            if (Compat.ColumnExists("currencies", "min")) return;
            throw new InvalidOperationException("تغییرات ارزها هنوز در دیتابیس فعال نشده است. فایل aut_migration_multicurrency_2026_04_24.sql را اجرا کنید.");
        }

        public void Data_Get(bool activeOnly = false)
        {
            if (!EnsureTableAvailable())
            {
                Dt_Get = new DataTable();
                return;
            }

            // Rows come ordered by DisplayOrder and then by CurrencyCode, and RecordsCount from
            // the base class is updated to the row count.
            string xQuery = "SELECT * FROM currencies";
            if (activeOnly)
                xQuery += " WHERE IsActive = 1";
            xQuery += " ORDER BY DisplayOrder, CurrencyCode";
            Dt_Get = new DataTable();
            xClsDb.GetData(xQuery, null, Dt_Get);
            RecordsCount = Dt_Get.Rows.Count;
        }

        public void Data_Get_Lkp(bool activeOnly = true)
        {
            // Lookups default to active currencies only. This call also overwrites Dt_Get with the
            // same filtered rows.
            Data_Get(activeOnly);
            Dt_Get_Lkp = Dt_Get.Copy();
        }

        public void Data_Get_WithID()
        {
            if (!EnsureTableAvailable())
            {
                Dt_Get_WithID = new DataTable();
                return;
            }

            // CurrencyID must be set before the call. An unknown id leaves the table empty.
            string xQuery = "SELECT * FROM currencies WHERE CurrencyID = @CurrencyID";
            Dt_Get_WithID = new DataTable();
            xClsDb.GetData(xQuery,
                new[] { new MySqlParameter("CurrencyID", MySqlDbType.Int32) { Value = CurrencyID } },
                Dt_Get_WithID);
        }

        public void Insert()
        {
            if (!EnsureTableAvailable())
                throw new InvalidOperationException("جدول ارزها هنوز در دیتابیس ایجاد نشده است.");

            // Runs before anything is written, so an inactive base currency never reaches the
            // database.
            EnsureBaseCurrencyRuleForInsert();
            // These names match the parameter names that Parameters builds. The "min" entry
            // carries RateToBase.
            var columns = new List<string>
            {
                "CurrencyCode",
                "CurrencyName",
                "DecimalPlaces",
                "Symbol",
                "MinorUnitName",
                "min",
                "IsBase",
                "IsActive",
                "IsOperationalEnabled",
                "DisplayOrder"
            };
            string sql = Compat.BuildInsertSql("currencies", columns, includeCreatedDatetime: false);
            // Clearing the old base, inserting the new row and pinning its rate run as one unit,
            // so no moment exists with two base rows or a base row whose rate is not 1.
            xClsDb.InTransaction(() =>
            {
                // يک ارز پایه در هر لحظه: اگر این ارز پایه است، هر پایه قبلی را پاک کن.
                if (IsBase)
                {
                    // Runs before the insert, so it clears the flag on every existing row and
                    // cannot touch the new one.
                    xClsDb.RunQuery("UPDATE currencies SET IsBase = 0, Last_Update = current_timestamp();");
                }

                // CurrencyID changes only for a positive returned id. Otherwise it keeps whatever
                // value it had before the call.
                long iD = xClsDb.ExecuteInsertGetId(sql, Parameters().ToArray());
                if (iD > 0) CurrencyID = (int)iD;

                // نرخ پایه همیشه 1.
                if (IsBase && CurrencyID > 0)
                {
                    // Sets the stored rate of the new base row to 1 with its own statement after
                    // the insert.
                    xClsDb.RunSql("UPDATE currencies SET min = 1, Last_Update = current_timestamp() WHERE CurrencyID = @CurrencyID;",
                        new[] { new MySqlParameter("CurrencyID", MySqlDbType.Int32) { Value = CurrencyID } });
                }
            });
            // Runs after the transaction completes. The text argument tags which operation
            // invalidated the cache.
            Classes.MelroliaCacheInvalidationService.MarkCurrenciesDirty("currency_insert");
        }

        /// <summary>
        /// A base currency must stay active. Update reuses this same check.
        /// </summary>
        private void EnsureBaseCurrencyRuleForInsert()
        {
            if (IsBase && !IsActive)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("ارز پایه نمی‌تواند همزمان پایه و غیرفعال باشد." + Environment.NewLine + "ابتدا ارز دیگری را پایه کنید یا این ارز را فعال نگه دارید."));
        }

        public void Update()
        {
            if (!EnsureTableAvailable())
                throw new InvalidOperationException("جدول ارزها هنوز در دیتابیس ایجاد نشده است.");

            EnsureBaseCurrencyRuleForInsert();
            var columns = new List<string>
            {
                "CurrencyCode",
                "CurrencyName",
                "DecimalPlaces",
                "Symbol",
                "MinorUnitName",
                "min",
                "IsBase",
                "IsActive",
                "IsOperationalEnabled",
                "DisplayOrder"
            };
            // Runs before the snapshot and the transaction. If it throws, nothing has been written
            // yet.
            EnsureCanDeactivate();

            // Read before the write so the logged "before" values come from the database, not from
            // the edited properties.
            string oldSnapshot = ReadCurrencySnapshot();
            string sql = Compat.BuildUpdateSql("currencies", columns, "CurrencyID = @CurrencyID");

            xClsDb.InTransaction(() =>
            {
                // یکتایی ارز پایه.
                if (IsBase)
                {
                    // The row being saved is excluded here, because the main update right after
                    // this sets its own IsBase value.
                    xClsDb.RunSql("UPDATE currencies SET IsBase = 0, Last_Update = current_timestamp() WHERE CurrencyID <> @CurrencyID;",
                        new[] { new MySqlParameter("CurrencyID", MySqlDbType.Int32) { Value = CurrencyID } });
                }

                // Parameters(true) adds @CurrencyID, which the WHERE clause built by
                // BuildUpdateSql needs.
                xClsDb.RunSql(sql, Parameters(true).ToArray());

                if (IsBase && CurrencyID > 0)
                {
                    xClsDb.RunSql("UPDATE currencies SET min = 1, Last_Update = current_timestamp() WHERE CurrencyID = @CurrencyID;",
                        new[] { new MySqlParameter("CurrencyID", MySqlDbType.Int32) { Value = CurrencyID } });
                }
            });
            Classes.MelroliaCacheInvalidationService.MarkCurrenciesDirty("currency_update");
            // Runs last, after the cache is marked. Any failure inside the logger is swallowed, so
            // a save never fails because of logging.
            LogCurrencyChangeFromSnapshot(oldSnapshot);
        }

        private string ReadCurrencySnapshot()
        {
            // Builds "rate|base|active" from the stored row. For example, rate 1250.5000 on an
            // active non-base currency gives "1250.5000|0|1".
            object value = xClsDb.ExecuteScalar(
                "SELECT CONCAT(COALESCE(CAST(min AS CHAR), '0'), '|', IF(IsBase = 1, '1', '0'), '|', IF(IsActive = 1, '1', '0')) AS Snapshot FROM currencies WHERE CurrencyID = @CurrencyID LIMIT 1",
                new[] { new MySqlParameter("CurrencyID", MySqlDbType.Int32) { Value = CurrencyID } });
            // Returns null when no row has this id. The log then shows the old values as new.
            return value == null || value == DBNull.Value ? null : Convert.ToString(value);
        }

        private void LogCurrencyChangeFromSnapshot(string oldSnapshot)
        {
            try
            {
                // The format drops trailing zeros, so both sides compare in the same shape. A
                // stored "1250.5000|0|1" becomes "1250.5|0|1", and a RateToBase of 1250.5 on an
                // active non-base currency also gives "1250.5|0|1", so nothing is logged.
                string newSnapshot = RateToBase.ToString("0.#############")
                    + "|" + (IsBase ? "1" : "0")
                    + "|" + (IsActive ? "1" : "0");
                string normalizedOldSnapshot = oldSnapshot;
                if (oldSnapshot != null)
                {
                    string[] xparts = oldSnapshot.Split('|');
                    decimal xoldRate;
                    // The old rate is re-formatted only when there are exactly three parts and the
                    // first one parses. Otherwise the raw old snapshot is compared as it is.
                    if (xparts.Length == 3 && decimal.TryParse(xparts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out xoldRate))
                        normalizedOldSnapshot = xoldRate.ToString("0.#############") + "|" + xparts[1] + "|" + xparts[2];
                }
                // If none of the three values changed, the method writes no log entry.
                if (string.Equals(normalizedOldSnapshot, newSnapshot, StringComparison.Ordinal))
                    return;

                // The entry is logged at Warning level, with the currency code and both snapshots
                // in the text and CurrencyID as the entity reference.
                Classes.ClsMain.Instance.LogAction("Currencies",
                    (CurrencyCode ?? "") + ": قبل=" + (normalizedOldSnapshot ?? "جدید") + " | بعد=" + newSnapshot,
                    level: Classes.SystemRecord.RecordLevel.Warning,
                    operation: "currencies",
                    entityName: "currencies",
                    entityRef: CurrencyID.ToString());
            }
            catch (Exception)
            {
                // گزارش اصلاحی نباید از ناحیه رویه اصلی کاربر، خطا تولید کند.
            }
        }

        /// <summary>
        /// Does nothing for an active currency. Update calls it on every save, so only saves that
        /// turn a currency inactive are checked.
        /// </summary>
        public void EnsureCanDeactivate()
        {
            if (IsActive) return;
            // A count of 0 is handled the same as a null result, which is treated as 0.
            if (!EnsureTableAvailable()) return;

            // این ارز را فقط اگر تنها ارز باقی مانده نتوان غیرفعال کرد.
            object activeCount = xClsDb.ExecuteScalar("SELECT COUNT(*) FROM currencies WHERE IsActive = 1 AND CurrencyID <> @CurrencyID",
                new[] { new MySqlParameter("CurrencyID", MySqlDbType.Int32) { Value = CurrencyID } });
            // A count of 0 means no other active currency is left in the table, so deactivation is
            // refused.
            if (Convert.ToInt32(activeCount ?? 0) == 0)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("غیرفعال کردن این ارز باعث می‌شود تمام ارزهای فعال حذف شوند. حداقل یک ارز فعال باید باقی بماند."));

            // Every table is checked before deciding, so the error lists all referencing tables at
            // once, each with its row count.
            var blockers = new List<string>();
            AddBlocker(blockers, "box_cashs", "CurrencyID", "ثبت‌های صندوق مرتبط با این ارز");
            AddBlocker(blockers, "box_cashs", "CurrencyID", "ثبت‌های صندوق با شریک مرتبط با این ارز");
            AddBlocker(blockers, "office", "CurrencyID", "حساب‌های عمومی/دفتر مرتبط با این ارز");
            AddBlocker(blockers, "cash_desks_daily_balances", "CurrencyID", "مانده روزانه صندوق‌ها مرتبط با این ارز");
            AddBlocker(blockers, "OfficeCashDailyBalances", "OfficeID", "مانده روزانه صندوق دفاتر مرتبط با این ارز");

            // With no references found, deactivation goes ahead.
            if (blockers.Count == 0) return;

            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("برای غیرفعال کردن ارز «" + (CurrencyName ?? CurrencyCode ?? "ID " + CurrencyID) + "»، رکوردهای زیر هنوز به آن متصل هستند:" + Environment.NewLine + string.Join(Environment.NewLine, blockers) + Environment.NewLine + "ابتدا حواله‌ها را ویرایش/منتقل کنید یا مانده صندوق‌ها/دفاتر مصنوعی این ارز را صفر کنید؛" + Environment.NewLine + "سپس ارز را غیرفعال کنید."));
        }

        /// <summary>
        /// Counts rows whose CurrencyID column equals this currency and whose columnName is not
        /// null. A count of 1234 adds "• title: 1,234", with N0 formatting that follows the current
        /// culture.
        /// </summary>
        private void AddBlocker(List<string> blockers, string tableName, string columnName, string title)
        {
            long count = CountCurrencyReferences(tableName, "CurrencyID", columnName, CurrencyID);
            if (count <= 0) return;
            blockers.Add("• " + title + ": " + count.ToString("N0"));
        }

        /// <summary>
        /// A row counts as a duplicate if either the code or the name matches. Null code or name is
        /// compared as an empty string.
        /// </summary>
        public bool IsDuplicateForInsert()
        {
            if (!EnsureTableAvailable()) return false;
            return Convert.ToInt32(xClsDb.ExecuteScalar(
                "SELECT COUNT(*) FROM currencies WHERE CurrencyCode = @CurrencyCode OR CurrencyName = @CurrencyName",
                new[] { new MySqlParameter("CurrencyCode", MySqlDbType.VarChar) { Value = CurrencyCode ?? string.Empty }, new MySqlParameter("CurrencyName", MySqlDbType.VarChar) { Value = CurrencyName ?? string.Empty } }) ?? 0) > 0;
        }

        /// <summary>
        /// Same test as for insert, but the row being edited is excluded so it does not match
        /// itself.
        /// </summary>
        public bool IsDuplicateForUpdate()
        {
            if (!EnsureTableAvailable()) return false;
            return Convert.ToInt32(xClsDb.ExecuteScalar(
                "SELECT COUNT(*) FROM currencies WHERE (CurrencyCode = @CurrencyCode OR CurrencyName = @CurrencyName) AND CurrencyID <> @CurrencyID",
                new[] { new MySqlParameter("CurrencyCode", MySqlDbType.VarChar) { Value = CurrencyCode ?? string.Empty }, new MySqlParameter("CurrencyName", MySqlDbType.VarChar) { Value = CurrencyName ?? string.Empty }, new MySqlParameter("CurrencyID", MySqlDbType.Int32) { Value = CurrencyID } }) ?? 0) > 0;

        }

        /// <summary>
        /// The deletion guard runs before any database check. Unlike Update, the rules below report
        /// through a message box and return false instead of throwing.
        /// </summary>
        public bool Delete()
        {
            Classes.DaqiqDeletionGuard.Ensure("حذف ارز", "حذف ارز فقط در مسیر مدیریت مستقیم انجام می‌شود.");
            if (!EnsureTableAvailable()) return false;

            // A missing row gives null, which becomes 0, so deletion continues to the reference
            // checks.
            object baseFlag = xClsDb.ExecuteScalar("SELECT IsBase FROM currencies WHERE CurrencyID = @CurrencyID LIMIT 1",
                new[] { new MySqlParameter("CurrencyID", MySqlDbType.Int32) { Value = CurrencyID } });
            if (Convert.ToInt32(baseFlag ?? 0) == 1)
            {
                MessageBox.Show("ارز پایه را نمی‌توان حذف کرد. ابتدا ارز دیگری را پایه کنید.", "هشدار", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // This list differs from the one used for deactivation: invoices and reconciliation
            // progress rows also block deletion.
            var blockers = new List<string>();
            AddBlocker(blockers, "invoice", "currency_id", "حواله‌های مرتبط با این ارز");
            AddBlocker(blockers, "OfficeCashDailyBalances", "OfficeID", "مانده روزانه صندوق دفاتر مرتبط با این ارز");
            AddBlocker(blockers, "box_cashs", "CurrencyID", "ثبت‌های صندوق مرتبط با این ارز");
            AddBlocker(blockers, "box_cashs", "CurrencyID", "ثبت‌های صندوق با شریک مرتبط با این ارز");
            AddBlocker(blockers, "office", "CurrencyID", "حساب‌های عمومی/دفتر مرتبط با این ارز");
            AddBlocker(blockers, "office_reconciliation_progress", "SourceOfficeID", "وضعیت حواله دفاتر مرتبط با این ارز");
            AddBlocker(blockers, "office_reconciliation_progress", "TargetOfficeID", "وضعیت حواله دفاتر طرف مقابل مرتبط با این ارز");

            if (blockers.Count > 0)
            {
                MessageBox.Show("امکان حذف ارز «" + (CurrencyName ?? CurrencyCode ?? "ID " + CurrencyID) + "» وجود ندارد؛ هنوز رکوردهای زیر به آن متصل هستند:" + Environment.NewLine + string.Join(Environment.NewLine, blockers) + Environment.NewLine + "اگر واقعاً ارز قدیمی است، ارز را غیرفعال کنید." + Environment.NewLine + "در غیر این صورت ابتدا رکوردهای وابسته را منتقل یا اصلاح کنید.", "هشدار", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Reached only after the base and reference checks pass. The cache is marked dirty
            // only when the delete has run.
            xClsDb.RunSql("DELETE FROM currencies WHERE CurrencyID = @CurrencyID",
                new[] { new MySqlParameter("CurrencyID", MySqlDbType.Int32) { Value = CurrencyID } });
            Classes.MelroliaCacheInvalidationService.MarkCurrenciesDirty("currency_delete");
            return true;
        }
        /// <summary>
        /// Values are resolved here, so an invalid rate throws while the parameters are built, and
        /// the statement that would use them never runs.
        /// </summary>
        private List<MySqlParameter> Parameters(bool includeID = false)
        {
            List<MySqlParameter> parameters = new List<MySqlParameter>
            {
                new MySqlParameter("CurrencyCode", MySqlDbType.VarChar) { Value = CurrencyCode ?? string.Empty },
                new MySqlParameter("CurrencyName", MySqlDbType.VarChar) { Value = CurrencyName ?? string.Empty },
                new MySqlParameter("MinorUnitName", MySqlDbType.VarChar) { Value = ResolveMinorUnitName() },
                new MySqlParameter("Symbol", MySqlDbType.VarChar) { Value = Symbol ?? string.Empty },
                new MySqlParameter("DecimalPlaces", MySqlDbType.Int32) { Value = DecimalPlaces },
                new MySqlParameter("min", MySqlDbType.Decimal) { Value = ResolveRateToBase() },
                new MySqlParameter("IsBase", MySqlDbType.Bit) { Value = IsBase },
                new MySqlParameter("IsActive", MySqlDbType.Bit) { Value = IsActive },
                new MySqlParameter("IsOperationalEnabled", MySqlDbType.Bit) { Value = IsOperationalEnabled },
                new MySqlParameter("DisplayOrder", MySqlDbType.Int32) { Value = DisplayOrder }
            };

            if (includeID)
            {
                parameters.Add(new MySqlParameter("CurrencyID", MySqlDbType.Int32) { Value = CurrencyID });
            }

            return parameters;
        }

        /// <summary>
        /// A base currency always stores 1. Any other currency needs a rate above zero, and zero or
        /// a negative rate raises a user-facing error.
        /// </summary>
        private decimal ResolveRateToBase()
        {
            if (IsBase) return 1M;
            if (RateToBase > 0M) return RateToBase;

            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("نرخ ارز برای تبدیل به ارز پایه معتبر نیست: " + (CurrencyName ?? CurrencyCode ?? "ID " + CurrencyID) + "." + Environment.NewLine + "پس از انتخاب نرخ اتوماتیک با دلار، باید یک نرخ مثبت و بزرگ‌تر از صفر در فیلد نرخ باقی بماند." + Environment.NewLine + "این رکورد ذخیره نشد تا داشبورد به اشتباه باقیمانده ارز خارجی را ریال حساب نکند."));
        }

        /// <summary>
        /// نام جزء اعشاری ارز را برای نمایش/ذخیره‌سازی نهایی و معتبر می‌سازد.
        /// </summary>
        private string ResolveMinorUnitName()
        {
            // A name that is only whitespace counts as empty and falls through to the inferred
            // default.
            string xValue = (MinorUnitName ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(xValue)
                ? xValue
                : InferDefaultMinorUnitName(CurrencyCode, CurrencyName);
        }

        /// <summary>
        /// نام بخش کوچک ارز را بر اساس نام/کد ارز تشخیص می‌دهد؛ پیش‌فرض «سنت» است.
        /// </summary>
        public static string InferDefaultMinorUnitName(string currencyCode, string currencyName)
        {
            // The code is trimmed and upper-cased, so "cny" matches "CNY". The rules are tested in
            // order and the first match wins. Names are matched by substring, and the final return
            // is the default when nothing matches.
            string xCode = (currencyCode ?? string.Empty).Trim().ToUpperInvariant();
            string xName = (currencyName ?? string.Empty).Trim();
            if (xCode == "YUAN" || xCode == "CNY" || xName.Contains("یوان")) return "فن";
            if (xCode == "EUR" || xName.Contains("یورو")) return "سنت";
            if (xCode == "GBP" || xName.Contains("پوند")) return "فن";
            if (xName.Contains("ین")) return "سن";
            if (xName.Contains("پزو")) return "سنت";
            if (xName.Contains("فرانک سوئیس") || xName.Contains("فرانک")) return "سنتیم";
            return "سنت";
        }

        /// <summary>
        /// شمارش مرجع با نام جدول و ستون‌های ثابت/معتبر؛ مقدار و مسیر پویا به عنوان پارامتر ارسال می‌شود.
        /// </summary>
        private long CountCurrencyReferences(string tableName, string currencyColumn, string idColumn, int currencyId)
        {
            // Rows whose idColumn is NULL are not counted. A null scalar result is returned as 0.
            string safeTableName = Classes.DatabaseAccess.EnsureSafeSqlIdentifier(tableName, "نام جدول یادآوری ارز");
            string safeIdColumn = Classes.DatabaseAccess.EnsureSafeSqlIdentifier(idColumn, "نام ستون کلید");
            string safeCurrencyColumn = Classes.DatabaseAccess.EnsureSafeSqlIdentifier(currencyColumn, "نام ستون ارز");
            // The WHERE clause filters on the given currency column. The table and column names
            // are spliced into the SQL text, which is why they go through EnsureSafeSqlIdentifier
            // first.
            return Convert.ToInt64(xClsDb.ExecuteScalar(
                "SELECT COUNT(*) FROM " + safeTableName + " WHERE " + safeCurrencyColumn + " = @CurrencyID AND " + safeIdColumn + " IS NOT NULL",
                new[] { new MySqlParameter("CurrencyID", MySqlDbType.Int32) { Value = currencyId } }) ?? 0L);
        }
    }
}
