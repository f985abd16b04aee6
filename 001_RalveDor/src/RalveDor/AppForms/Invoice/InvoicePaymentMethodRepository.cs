/*
 * Loads the active payment methods for invoices, validating the schema first and passing the query
 * a cash box id taken from the caller or from AppSettings2. When the query returns no rows, a
 * one-time log entry tells an empty table apart from one whose rows are all inactive. If a
 * positive cash box id was passed, a single built-in cash row is also appended. Any failure while
 * validating or querying is logged and rethrown as a user-facing InvalidOperationException that
 * wraps the original error.
 */
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using App;
using Localization2;
using RalveDor.Classes;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    public static class InvoicePaymentMethodRepository
    {
        public const string MethodsNotSeededMessage = "طرق الدفع غير مبذورة - أعد إنشاء القاعدة من القالب";
        /// <summary>
        /// Set the first time an empty load is reported and never reset, so the count query and its
        /// log entry run at most once per process.
        /// </summary>
        private static bool _notSeededReported;

        /// <summary>
        /// Runs on every load: it validates the application schema, then the listed columns of the
        /// payment methods table. Anything it throws is caught by LoadActiveMethodsTable and
        /// rethrown as a load failure.
        /// </summary>
        public static void EnsureSchema()
        {
            using (var db = new DatabaseAccess())
            {
                MelroliaSchemaContract.ValidateApplicationSchema(db, false);
                MelroliaSchemaContract.ValidateRequiredColumns(db,
                    UiStrings.PaymentMethodsTable(),
                    new[]
                    {
                        UiStrings.MethodId(),
                        UiStrings.MethodCode(),
                        UiStrings.MethodNameAr(),
                        UiStrings.MethodNameEn(),
                        UiStrings.MethodKind(),
                        UiStrings.DefaultSettlementAccountId(),
                        UiStrings.CashBoxId(),
                        UiStrings.FeePercent(),
                        UiStrings.FeeFlat(),
                        UiStrings.AutoDeductFee(),
                        UiStrings.RequiresConfirmation(),
                        UiStrings.IsActive(),
                        UiStrings.IsSystem(),
                        UiStrings.IsDefault(),
                        UiStrings.SortOrder(),
                        UiStrings.Notes(),
                        UiStrings.CreatedAt(),
                        UiStrings.UpdatedAt()
                    });
            }
        }

        /// <summary>
        /// Passes the configured cash box id as the caller's value, so a positive setting also
        /// enables the fallback cash row when no active method is found.
        /// </summary>
        public static DataTable LoadActiveMethodsTable()
        {
            return LoadActiveMethodsTable(AppSettings2.Default.AccCashBoxID);
        }
        /// <summary>
        /// Compares the trimmed kind with the five known kind codes, ignoring case, and returns the
        /// matching display text. Null becomes an empty string, and an unknown kind comes back
        /// trimmed but otherwise unchanged, e.g. " other " gives "other".
        /// </summary>
        public static string MethodKindText(string kind)
        {
            string normalized = (kind ?? string.Empty).Trim();
            if (string.Equals(normalized, UiStrings.MethodKindCash(), StringComparison.OrdinalIgnoreCase))
                return UiStrings.DefaultCustomerName();
            if (string.Equals(normalized, UiStrings.MethodKindBank(), StringComparison.OrdinalIgnoreCase))
                return UiStrings.BankTransferText();
            if (string.Equals(normalized, UiStrings.MethodKindInstallment(), StringComparison.OrdinalIgnoreCase))
                return UiStrings.InstallmentText();
            if (string.Equals(normalized, UiStrings.MethodKindCard(), StringComparison.OrdinalIgnoreCase))
                return UiStrings.CardText();
            if (string.Equals(normalized, UiStrings.MethodKindMarketplace(), StringComparison.OrdinalIgnoreCase))
                return UiStrings.MarketplacePaymentText();
            return normalized;
        }

        public static DataTable LoadActiveMethodsTable(int defaultCashBoxId)
        {
            var table = new DataTable();
            // The query uses this resolved value, but the fallback check further down uses the raw
            // argument. So with an argument of 0 and a setting of 5, the query gets 5 but no
            // fallback row is added.
            int cashBoxId = ResolveCashBoxId(defaultCashBoxId);
            try
            {
                // Schema validation sits inside the try so its failures are logged and wrapped
                // like query failures.
                EnsureSchema();
                using (var db = new DatabaseAccess())
                {
                    db.GetData(UiStrings.SqlActivePaymentMethods(),
                        new[] { new MySqlParameter(UiStrings.DefaultCashBoxIdParam(), cashBoxId) },
                        table);
                    if (table.Rows.Count == 0)
                        ReportIfNotSeeded(db);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Database,
                    UiStrings.PaymentMethodLoadFailed(),
                    null,
                    UiStrings.PaymentMethodRepositoryTag(),
                    UiStrings.PaymentMethodLoadOperation(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                // The original exception becomes the inner exception, so technical detail stays
                // attached while the message joins three localized lines.
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    UiStrings.PaymentMethodLoadFailedMessage() + Environment.NewLine +
                    UiStrings.PaymentMethodLoadFailedHint() + Environment.NewLine +
                    UiStrings.PaymentMethodLoadFailedTechnical(),
                    ex));
            }

            // Runs only when the query returned no rows, so the fallback row becomes the table's
            // only row.
            if (table.Rows.Count == 0 && defaultCashBoxId > 0)
                AppendFallbackCash(table, defaultCashBoxId);

            return table;
        }

        /// <summary>
        /// Counts all payment method rows, not only active ones, to choose the log entry. A count
        /// of 0 is logged at Error severity as an unseeded table. A count of 3 gives a Warning
        /// whose message puts 3 between the prefix and suffix texts.
        /// </summary>
        private static void ReportIfNotSeeded(DatabaseAccess db)
        {
            if (_notSeededReported)
                return;
            // The flag is set before the count query, so if that query throws, the report is not
            // tried again and the exception reaches the caller's catch.
            _notSeededReported = true;
            object countResult = db.ExecuteScalar(UiStrings.SqlCountPaymentMethods(), null);
            long count = countResult == null || countResult == DBNull.Value
                ? 0L
                : Convert.ToInt64(countResult);
            if (count == 0L)
            {
                MelroliaErrorHandling.TryLogException(
                    new InvalidOperationException(UiStrings.PaymentMethodsNotSeededMessage()),
                    MelroliaErrorCategory.Database,
                    UiStrings.PaymentMethodsNotSeededTitle(),
                    null,
                    UiStrings.PaymentMethodRepositoryTag(),
                    UiStrings.PaymentMethodsNotSeededOperation(),
                    UiStrings.PaymentMethodsNotSeededDetails(),
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
            }
            else
            {
                MelroliaErrorHandling.TryLogException(
                    new InvalidOperationException(
                        UiStrings.NoActivePaymentMethodsPrefix() + count + UiStrings.NoActivePaymentMethodsSuffix()),
                    MelroliaErrorCategory.Database,
                    UiStrings.NoActivePaymentMethodsTitle(),
                    null,
                    UiStrings.PaymentMethodRepositoryTag(),
                    UiStrings.NoActivePaymentMethodsOperation(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// Prefers a positive requested id, then a positive configured id, and otherwise returns 0,
        /// which is passed to the query unchanged.
        /// </summary>
        private static int ResolveCashBoxId(int requestedCashBoxId)
        {
            if (requestedCashBoxId > 0)
                return requestedCashBoxId;
            if (AppSettings2.Default.AccCashBoxID > 0)
                return AppSettings2.Default.AccCashBoxID;
            return 0;
        }

        /// <summary>
        /// Columns already in the table keep their existing types; only absent ones are added
        /// before one cash method row is appended.
        /// </summary>
        private static void AppendFallbackCash(DataTable table, int cashBoxId)
        {
            string[] columns =
            {
                UiStrings.MethodIdSpec(),
                UiStrings.MethodCodeSpec(),
                UiStrings.MethodNameArSpec(),
                UiStrings.MethodNameEnSpec(),
                UiStrings.MethodKindSpec(),
                UiStrings.DefaultSettlementAccountIdSpec(),
                UiStrings.DefaultAccountNameArSpec(),
                UiStrings.CashBoxIdSpec(),
                UiStrings.FeePercentSpec(),
                UiStrings.FeeFlatSpec(),
                UiStrings.AutoDeductFeeSpec(),
                UiStrings.RequiresConfirmationSpec(),
                UiStrings.IsActiveSpec(),
                UiStrings.IsSystemSpec(),
                UiStrings.IsDefaultSpec(),
                UiStrings.SortOrderSpec(),
                UiStrings.NotesSpec()
            };
            foreach (string spec in columns)
            {
                // Each spec has the form name:type, so every spec needs a colon. The type part
                // picks int, decimal or bool, and any other type name becomes string.
                string[] parts = spec.Split(':');
                if (!table.Columns.Contains(parts[0]))
                    table.Columns.Add(
                        parts[0],
                        parts[1] == UiStrings.IntTypeName()
                            ? typeof(int)
                            : parts[1] == UiStrings.DecimalTypeName()
                                ? typeof(decimal)
                                : parts[1] == UiStrings.BoolTypeName()
                                    ? typeof(bool)
                                    : typeof(string));
            }
            DataRow r = table.NewRow();
            r[UiStrings.MethodId()] = 0;
            r[UiStrings.MethodCode()] = UiStrings.CashMethodCode();
            r[UiStrings.MethodNameAr()] = UiStrings.DefaultCustomerName();
            r[UiStrings.MethodNameEn()] = UiStrings.EmptyValueText();
            r[UiStrings.MethodKind()] = UiStrings.MethodKindCash();
            // The cash box id passed in goes into the settlement account column, while the
            // CashBoxId column is set to 0. Fees are zero, and fee deduction and confirmation are
            // off.
            r[UiStrings.DefaultSettlementAccountId()] = cashBoxId;
            r[UiStrings.DefaultAccountNameAr()] = UiStrings.CashAccountNameDefault();
            r[UiStrings.CashBoxId()] = 0;
            r[UiStrings.FeePercent()] = 0m;
            r[UiStrings.FeeFlat()] = 0m;
            r[UiStrings.AutoDeductFee()] = false;
            r[UiStrings.RequiresConfirmation()] = false;
            // Flagged active, system and default with sort order 1, so it is the default choice in
            // a table that has no other rows.
            r[UiStrings.IsActive()] = true;
            r[UiStrings.IsSystem()] = true;
            r[UiStrings.IsDefault()] = true;
            r[UiStrings.SortOrder()] = 1;
            r[UiStrings.Notes()] = UiStrings.EmptyValueText();
            table.Rows.Add(r);
        }
    }
}
