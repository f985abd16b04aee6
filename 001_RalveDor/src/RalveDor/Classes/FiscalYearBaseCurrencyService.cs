/*
 * Reads fiscal-year facts needed before base-currency decisions: how many active documents and
 * treasury rows a period already holds, the per-year stamp returned by a database function, and
 * display names for years and currencies. AreComparable and EnsureComparable compare two years'
 * stamps. EnsureComparable throws an Arabic message that names both years and the currencies their
 * stamps identify. Each lookup skips its query for a null handle or a non-positive id.
 */
using System;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// Authoritative base-currency operations tied to financial periods.
    /// </summary>
    public static class FiscalYearBaseCurrencyService
    {
        /// <summary>
        /// Counts period-scoped rows. currency_exchange_rates is global/shared
        /// and intentionally excluded from this guard.
        /// </summary>
        public static int CountFiscalYearDocuments(
            MySqlConnection con,
            MySqlTransaction tx,
            int fiscalYearId)
        {
            // Without a connection or a valid year the count is 0, which a caller cannot tell
            // apart from a year with no documents.
            if (con == null || fiscalYearId <= 0)
                return 0;

            // Table names are concatenated into the SQL, so only these fixed literals may appear
            // here; each table is filtered to active rows of the year.
            string[] tables =
            {
                "journal_entries",
                "receipt_vouchers",
                "payment_vouchers",
                "invoices",
                "purchase_invoices"
            };

            int total = 0;
            foreach (var table in tables)
            {
                // Passing tx runs the counts inside the caller's transaction on the same
                // connection, so they see that transaction's uncommitted rows.
                using (var cmd = new MySqlCommand(
                    "SELECT COUNT(*) FROM " + table + " WHERE FiscalYearID=@fy AND isActive;",
                    con,
                    tx))
                {
                    cmd.Parameters.Add(new MySqlParameter("@fy", MySqlDbType.Int32)
                    {
                        Value = fiscalYearId
                    });
                    object scalar = cmd.ExecuteScalar();
                    total += scalar == null || scalar == DBNull.Value
                        ? 0
                        : Convert.ToInt32(scalar);
                }
            }

            // Treasuries are counted in a separate query because it has no isActive filter, so
            // every treasury row of the year adds to the total.
            using (var cmd = new MySqlCommand(
                "SELECT COUNT(*) FROM treasuries WHERE FiscalYearID=@fy;",
                con,
                tx))
            {
                cmd.Parameters.Add(new MySqlParameter("@fy", MySqlDbType.Int32)
                {
                    Value = fiscalYearId
                });
                object scalar = cmd.ExecuteScalar();
                total += scalar == null || scalar == DBNull.Value
                    ? 0
                    : Convert.ToInt32(scalar);
            }

            return total;
        }

        public static int GetStamp(DatabaseAccess db, int fiscalYearId)
        {
            if (db == null || fiscalYearId <= 0)
                return 0;

            // A SQL NULL result becomes stamp 0, the same as an invalid year. EnsureComparable
            // later passes stamps to CurrencyName as currency ids.
            object scalar = db.ExecuteScalar(
                "SELECT GetFiscalYearBaseCurrencyStamp(@fy);",
                new[]
                {
                    new MySqlParameter("@fy", MySqlDbType.Int32)
                    {
                        Value = fiscalYearId
                    }
                });

            return scalar == null || scalar == DBNull.Value
                ? 0
                : Convert.ToInt32(scalar);
        }

        public static string CurrencyName(DatabaseAccess db, int currencyId)
        {
            if (db == null || currencyId <= 0)
                return "غير محددة";

            object scalar = db.ExecuteScalar(
                "SELECT CurrencyName FROM currencies WHERE CurrencyID = @currencyId;",
                new[] { new MySqlParameter("@currencyId", MySqlDbType.Int32) { Value = currencyId } });

            string name = scalar == null || scalar == DBNull.Value
                ? string.Empty
                : Convert.ToString(scalar);

            // A currency row whose name is blank or NULL still yields an id-based label, so for
            // currency 7 the text ends in #7.
            return string.IsNullOrWhiteSpace(name)
                ? "العملة #" + currencyId
                : name.Trim();
        }

        public static string FiscalYearName(DatabaseAccess db, int fiscalYearId)
        {
            if (db == null || fiscalYearId <= 0)
                return "غير محددة";

            object scalar = db.ExecuteScalar(
                "SELECT Name FROM fiscal_years WHERE FiscalYearID = @fy;",
                new[] { new MySqlParameter("@fy", MySqlDbType.Int32) { Value = fiscalYearId } });

            string name = scalar == null || scalar == DBNull.Value
                ? string.Empty
                : Convert.ToString(scalar);

            return string.IsNullOrWhiteSpace(name)
                ? "العملة #" + fiscalYearId
                : name.Trim();
        }

        public static bool AreComparable(
            DatabaseAccess db,
            int currentFiscalYearId,
            int previousFiscalYearId)
        {
            int currentStamp = GetStamp(db, currentFiscalYearId);
            int previousStamp = GetStamp(db, previousFiscalYearId);

            // A missing stamp on either side does not block comparison: stamps (3, 0) and (3, 3)
            // are comparable, but (3, 5) are not.
            return currentStamp <= 0 || previousStamp <= 0 || currentStamp == previousStamp;
        }

        public static void EnsureComparable(
            DatabaseAccess db,
            int currentFiscalYearId,
            int previousFiscalYearId)
        {
            if (AreComparable(db, currentFiscalYearId, previousFiscalYearId))
                return;

            // The stamps are read again here, so a failing check runs four stamp queries; both
            // values feed the message through CurrencyName.
            int currentStamp = GetStamp(db, currentFiscalYearId);
            int previousStamp = GetStamp(db, previousFiscalYearId);
            throw new InvalidOperationException(
                "المقارنة المالية غير صالحة بين السنتين المختارتين." + Environment.NewLine +
                "السنة الحالية " + FiscalYearName(db, currentFiscalYearId) +
                " بعملة تقرير " + CurrencyName(db, currentStamp) + "." + Environment.NewLine +
                "السنة المقارنة " + FiscalYearName(db, previousFiscalYearId) +
                " بعملة تقرير " + CurrencyName(db, previousStamp) + "." + Environment.NewLine +
                "غيّر المعالجة مع الاحتفاظ بعملة أطراف الأرصدة الأصلية داخل الفترة، ثم حدّث العملة المعروضة.");
        }
    }
}
