/*
 * Classifies account codes by prefix into a nature (customer, supplier, employee advance or
 * unknown) and pairs each invoice type with the nature it expects. ExpectedFor turns an invoice
 * type into a nature, and PrefixesFor turns that nature into code prefixes. IsCompatible,
 * CountMatching and the two filter builders all use this chain, then compare it with what Classify
 * returns for an account code. Classify trims the code and tests the prefix lists in a fixed
 * order, so the first match wins. The DataTable helpers depend on the column-name constants below,
 * and they skip deleted rows.
 */
#nullable disable
using System;
using System.Data;
using System.Linq;

namespace RalveDor {
    /// <summary>
    /// Maps invoice types to allowed account-code prefixes.
    /// </summary>
    public static class InvoiceAccountNaturePolicy {
        /// <summary>
        /// Column names that the filter strings and DataTable helpers use; a bound table must use
        /// these exact names or the helpers quietly match nothing.
        /// </summary>
        public const string AccountCodeColumn = "AccountCode";
        public const string AccountIdColumn = "AccountID";
        public const string NatureColumn = "AccountNatureName";

        /// <summary>Maps nature to code prefixes.</summary>
        public static string[] PrefixesFor(InvoiceAccountNature nature) {
            // Unknown and any other value fall to an empty array, which the filter builders read
            // as "do not filter".
            switch (nature) {
                case InvoiceAccountNature.Customer: return Account.CustomerAccountPrefixes;
                case InvoiceAccountNature.Supplier: return Account.SupplierAccountPrefixes;
                case InvoiceAccountNature.EmployeeAdvance: return Account.EmployeeAdvanceAccountPrefixes;
                default: return new string[0];
            }
        }

        /// <summary>
        /// Null or whitespace-only codes become Unknown. Lists are tested customer first, then
        /// supplier, then employee advance, so a code matching prefixes from two lists takes the
        /// earlier nature: with customer prefix "12" and supplier prefix "1", code " 1201 " trims
        /// to "1201" and is Customer.
        /// </summary>
        public static InvoiceAccountNature Classify(string accountCode) {
            var code = (accountCode ?? string.Empty).Trim();
            if (code.Length == 0)
                return InvoiceAccountNature.Unknown;

            if (StartsWithAnyPrefix(code, Account.CustomerAccountPrefixes))
                return InvoiceAccountNature.Customer;
            if (StartsWithAnyPrefix(code, Account.SupplierAccountPrefixes))
                return InvoiceAccountNature.Supplier;
            if (StartsWithAnyPrefix(code, Account.EmployeeAdvanceAccountPrefixes))
                return InvoiceAccountNature.EmployeeAdvance;

            return InvoiceAccountNature.Unknown;
        }

        private static bool StartsWithAnyPrefix(string code, string[] prefixes) {
            if (prefixes == null)
                return false;

            for (int i = 0; i < prefixes.Length; i++) {
                var prefix = prefixes[i];
                // Blank prefixes are skipped because every string starts with an empty prefix, so
                // one blank entry would otherwise match every code.
                if (string.IsNullOrWhiteSpace(prefix))
                    continue;

                // Ordinal comparison is case-sensitive and ignores culture.
                if (code.StartsWith(prefix, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the required account nature for an invoice type.
        /// </summary>
        /// <param name="invoiceType">0=purchase, 1=sale, 2=purchase return, 3=sale return, 6=supplier expense, 7=service sale.</param>
        public static InvoiceAccountNature ExpectedFor(int invoiceType) {
            // Any type not listed, including ones InvoiceTypeName can name, yields Unknown, which
            // callers treat as "no restriction".
            switch (invoiceType) {
                // 0=Purchase, 2=PurchaseReturn, 6=Expense → Supplier
                case InvoiceTypePolicy.Purchase:
                case InvoiceTypePolicy.PurchaseReturn:
                case InvoiceTypePolicy.ConsumablePurchase:
                    return InvoiceAccountNature.Supplier;
                // 1=Sale, 3=SaleReturn, 7=ServiceSale → Customer
                case InvoiceTypePolicy.Sale:
                case InvoiceTypePolicy.SaleReturn:
                case InvoiceTypePolicy.ServiceSale:
                    return InvoiceAccountNature.Customer;
                default:
                    return InvoiceAccountNature.Unknown;
            }
        }

        /// <summary>
        /// Localized display labels; every value not listed, including Unknown, gets the
        /// unknown-account label.
        /// </summary>
        public static string NatureName(InvoiceAccountNature nature) {
            switch (nature) {
                case InvoiceAccountNature.Customer: return AppStrings.Common.CustomerLabel;
                case InvoiceAccountNature.Supplier: return AppStrings.Common.SupplierLabel;
                case InvoiceAccountNature.EmployeeAdvance: return AppStrings.Common.EmployeeAdvance;
                default: return AppStrings.Common.UnknownAccount;
            }
        }

        /// <summary>
        /// Display name for an invoice type; DescribeMismatch and other screens use it, and
        /// unlisted numbers fall back to the unknown-type label.
        /// </summary>
        public static string InvoiceTypeName(int invoiceType) {
            switch (invoiceType) {
                case InvoiceTypePolicy.Purchase: return AppStrings.Invoices.InvoiceTypePurchase;
                case InvoiceTypePolicy.Sale: return AppStrings.Invoices.InvoiceTypeSale;
                case InvoiceTypePolicy.PurchaseReturn: return AppStrings.Invoices.InvoiceTypePurchaseReturn;
                case InvoiceTypePolicy.SaleReturn: return AppStrings.Invoices.InvoiceTypeSaleReturn;
                case InvoiceTypePolicy.OpeningGoods: return AppStrings.Invoices.InvoiceTypeOpening;
                case InvoiceTypePolicy.StockIssue: return AppStrings.Invoices.InvoiceTypeCidsab;
                case InvoiceTypePolicy.ConsumablePurchase: return AppStrings.Invoices.InvoiceTypeExpense;
                case InvoiceTypePolicy.ServiceSale: return AppStrings.Invoices.InvoiceTypeServiceSale;
                default: return AppStrings.Invoices.InvoiceTypeUnknown;
            }
        }

        /// <summary>True when the selected account matches the invoice type.</summary>
        public static bool IsCompatible(int invoiceType, string accountCode) {
            // Types with no expected nature accept any account, even an empty code. Otherwise a
            // blank or unprefixed code classifies as Unknown and is rejected.
            var expected = ExpectedFor(invoiceType);
            if (expected == InvoiceAccountNature.Unknown)
                return true;

            return Classify(accountCode) == expected;
        }

        /// <summary>Row filter for GridView/DataView - keeps matching accounts plus the current invoice account.</summary>
        public static string BuildDataViewRowFilter(int invoiceType, int keepAccountId) {
            // Example: prefixes {"12","13"} with keepAccountId 45 give "([AccountCode] LIKE '12%'
            // OR [AccountCode] LIKE '13%' OR AccountID = 45)". The parentheses let a caller AND
            // this with other criteria.
            var prefixes = PrefixesFor(ExpectedFor(invoiceType));
            if (prefixes.Length == 0)
                return string.Empty;

            var parts = prefixes
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => "[" + AccountCodeColumn + "] LIKE '" + EscapeLike(p) + "%'")
                .ToList();

            if (parts.Count == 0)
                return string.Empty;

            // The current invoice account is kept visible even if its code no longer matches.
            // Values of zero or less mean no account to keep, and the keep clause is never emitted
            // alone, because of the early returns above.
            if (keepAccountId > 0)
                parts.Add(AccountIdColumn + " = " + keepAccountId);

            return "(" + string.Join(" OR ", parts) + ")";
        }

        /// <summary>Filter for lookup sources.</summary>
        public static string BuildLookupViewFilter(int invoiceType, int keepAccountId) {
            var prefixes = PrefixesFor(ExpectedFor(invoiceType));
            if (prefixes.Length == 0)
                return string.Empty;

            // This uses a LIKE prefix match, as the row filter does. The result is
            // not wrapped in parentheses, so a caller combining it with other criteria must add
            // its own.
            var parts = prefixes
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => "[" + AccountCodeColumn + "] LIKE '" + EscapeLike(p) + "%'")
                .ToList();

            if (parts.Count == 0)
                return string.Empty;

            if (keepAccountId > 0)
                parts.Add("AccountID = " + keepAccountId);

            return string.Join(" OR ", parts);
        }

        /// <summary>
        /// Doubles single quotes so a prefix cannot end the quoted literal in the filter
        /// expression.
        /// </summary>
        private static string EscapeLike(string value) {
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Counts rows that the row filter would let through. With no expected nature it returns
        /// the table's row count without inspecting rows.
        /// </summary>
        public static int CountMatching(DataTable source, int invoiceType, int keepAccountId) {
            if (source == null)
                return 0;

            var expected = ExpectedFor(invoiceType);
            if (expected == InvoiceAccountNature.Unknown)
                return source.Rows.Count;

            int count = 0;
            foreach (DataRow row in source.Rows) {
                // Reading values from a deleted DataRow throws, so such rows are skipped here and
                // in EnsureNatureColumn.
                if (row.RowState == DataRowState.Deleted)
                    continue;

                // The kept account counts whatever its code is. Other rows count only when the
                // AccountCode column exists and classifies to the expected nature; a DBNull code
                // converts to an empty string and so is Unknown.
                if (keepAccountId > 0
                    && source.Columns.Contains(AccountIdColumn)
                    && row[AccountIdColumn] != DBNull.Value
                    && Convert.ToInt32(row[AccountIdColumn]) == keepAccountId) {
                    count++;
                } else if (source.Columns.Contains(AccountCodeColumn)
                    && Classify(Convert.ToString(row[AccountCodeColumn])) == expected) {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Adds a string nature column if it is absent and fills each live row with the localized
        /// label for its code. Running it again overwrites the labels. It does nothing when the
        /// table lacks an AccountCode column.
        /// </summary>
        public static void EnsureNatureColumn(DataTable source) {
            if (source == null || !source.Columns.Contains(AccountCodeColumn))
                return;

            if (!source.Columns.Contains(NatureColumn))
                source.Columns.Add(NatureColumn, typeof(string));

            foreach (DataRow row in source.Rows) {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                row[NatureColumn] = NatureName(
                    Classify(Convert.ToString(row[AccountCodeColumn])));
            }
        }

        /// <summary>
        /// Builds the user message when IsCompatible fails. An unclassified account gets its own
        /// text, while a known nature is wrapped in the prefix and closing strings. The mismatch
        /// line is followed by a blank line and two hint lines.
        /// </summary>
        public static string DescribeMismatch(int invoiceType, string accountCode, string accountName) {
            var expected = ExpectedFor(invoiceType);
            var actual = Classify(accountCode);
            var actualText = actual == InvoiceAccountNature.Unknown
                ? AppStrings.Invoices.AccountUnclassified
                : AppStrings.Invoices.VoucherSupplierPrefix + NatureName(actual) + AppStrings.Invoices.PrefixSuffixClose;
            return AppStrings.Invoices.VoucherAccountMismatch((accountName ?? string.Empty).Trim(), actualText,
                InvoiceTypeName(invoiceType), NatureName(expected))
                + Environment.NewLine + Environment.NewLine
                + AppStrings.Invoices.VoucherSelectDifferent + Environment.NewLine
                + AppStrings.Invoices.VoucherEditInvoiceType;
        }
    }
}
