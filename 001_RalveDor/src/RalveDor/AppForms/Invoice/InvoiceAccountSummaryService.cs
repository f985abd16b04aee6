/*
 * Builds a one-account summary for invoice screens by running a fixed sequence of parameterized
 * MySQL queries against the account view, the invoices table and registershead, then copying each
 * result row into plain data objects. FetchSummary fills one InvoiceAccountSummaryData step by
 * step: account details with a derived nature label, the balance, the newest invoice, the invoice
 * count with the earliest activity date, and the five newest register movements. Each movement's
 * label comes from MapRegHeadTypeToMovementTitle, which prefers the joined type text over the
 * numeric type. Any exception is logged, and whatever was filled before it is still returned.
 */
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace RalveDor.AppForms.Invoice {
    /// <summary>
    /// Result container whose defaults are what callers get for an id of zero or less, for an
    /// account with no matching rows, or for every step not reached after an exception.
    /// </summary>
    public class InvoiceAccountSummaryData {
        public int AccountId { get; set; }
        public string AccountCode { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Address { get; set; } = "";
        public string AccountCatName { get; set; } = "";
        /// <summary>
        /// Defaults to the customer label, so an account with no category row still shows a nature.
        /// </summary>
        public string NatureText { get; set; } = "عميل";
        public decimal Balance { get; set; }
        public decimal CreditLimit { get; set; }
        public string RatingText { get; set; } = "";

        public int TotalInvoicesCount { get; set; }
        /// <summary>
        /// Stays null only when neither invoices nor registershead has a dated row for the account.
        /// </summary>
        public DateTime? FirstTransactionDate { get; set; }
        /// <summary>
        /// Null when the account has no invoice.
        /// </summary>
        public InvoiceSummaryItem LastInvoice { get; set; }
        /// <summary>
        /// Holds at most five entries, newest RegHeadId first.
        /// </summary>
        public List<FinancialMovementItem> LastMovements { get; set; } = new List<FinancialMovementItem>();
    }

    /// <summary>
    /// Copied from the single newest invoice row; numeric columns that are DBNull become 0.
    /// </summary>
    public class InvoiceSummaryItem {
        public int InvoiceId { get; set; }
        public string InvoiceCode { get; set; } = "";
        public DateTime InvoiceDate { get; set; }
        public int InvoiceType { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal Paid { get; set; }
        public decimal Remaining { get; set; }
        public int PayType { get; set; }
    }

    /// <summary>
    /// One registershead row, where MovementTypeTitle is the normalized label and RegType is the
    /// raw joined or stored text.
    /// </summary>
    public class FinancialMovementItem {
        public int RegHeadId { get; set; }
        public string RegHeadCode { get; set; } = "";
        public DateTime CreatedDate { get; set; }
        public int RegHeadType { get; set; }
        public string RegType { get; set; } = "";
        public string MovementTypeTitle { get; set; } = "";
        public string Notes { get; set; } = "";
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
    }

    /// <summary>
    /// خدمة موحدة أداء جمع وتحليل خلاصة الحساب المالي من مصادر البيانات.
    /// تجلب الأرصدة، بيانات الحساب، آخر الفواتير، والحركات المالية الأخيرة مع تصنيف ذكي.
    /// </summary>
    public static class InvoiceAccountSummaryService {
        /// <summary>
        /// جلب خلاصة الحساب المالي بنطاق محدود الاستعلامات لزيادة الأداء.
        /// </summary>
        public static InvoiceAccountSummaryData FetchSummary(int accountId) {
            var result = new InvoiceAccountSummaryData { AccountId = accountId };
            // Non-positive ids skip all queries and return the defaults untouched.
            if (accountId <= 0) return result;

            try {
                // 1. جلب معلومات الحساب وتصنيفه
                string sqlAcc = "SELECT coaCode, coaName, coaPhone, coaAdress, coa.catName AS CatName, " +
                                "coaCreditDebitLimit, coaRaiting1 FROM vw_coa coa WHERE coaId = @id LIMIT 1";
                DataTable dtAcc = new DataTable();
                // Each query creates its own DatabaseAccess instance and fills a fresh DataTable,
                // and the id is always passed as a parameter rather than concatenated.
                new RalveDor.Classes.DatabaseAccess().GetData(sqlAcc, new MySqlParameter[] { new MySqlParameter("@id", accountId) }, dtAcc);
                if (dtAcc.Rows.Count > 0) {
                    var row = dtAcc.Rows[0];
                    // Convert.ToString turns a DBNull cell into an empty string, so these text
                    // fields are not left null.
                    result.AccountCode = Convert.ToString(row["coaCode"] ?? "");
                    result.AccountName = Convert.ToString(row["coaName"] ?? "");
                    result.Phone = Convert.ToString(row["coaPhone"] ?? "");
                    result.Address = Convert.ToString(row["coaAdress"] ?? "");
                    result.AccountCatName = Convert.ToString(row["CatName"] ?? "");
                    // A missing credit limit reads as 0.
                    result.CreditLimit = Convert.ToDecimal(row["coaCreditDebitLimit"] == DBNull.Value ? 0m : row["coaCreditDebitLimit"]);
                    result.RatingText = Convert.ToString(row["coaRaiting1"] ?? "");
                    string cat = result.AccountCatName.Trim();
                    // The supplier word is tested first, so a category containing both the
                    // supplier and customer words counts as supplier; a category with neither
                    // keeps its own trimmed text, and a blank one falls back to customer.
                    if (cat.Contains("مورد")) {
                        result.NatureText = "مورد";
                    } else if (cat.Contains("عميل") || cat.Contains("زبون")) {
                        result.NatureText = "عميل";
                    } else {
                        result.NatureText = string.IsNullOrWhiteSpace(cat) ? "عميل" : cat;
                    }
                }

                // 2. جلب الرصيد الحالي
                result.Balance = new RalveDor.Account().GetAccountBalanceOnDemand(accountId, null);

                // 3. جلب آخر فاتورة مسجلة لهذا الحساب بأي حالة
                string sqlLastInv = "SELECT InvoiceId, InvoiceCode, InvoiceDate, InvoiceType, TotalAmount, Paid, Remaining, PayType " +
                                    "FROM invoices WHERE AccountId = @id ORDER BY InvoiceId DESC LIMIT 1";
                DataTable dtLastInv = new DataTable();
                new RalveDor.Classes.DatabaseAccess().GetData(sqlLastInv, new MySqlParameter[] { new MySqlParameter("@id", accountId) }, dtLastInv);
                // Newest means highest InvoiceId, not latest InvoiceDate; a missing date is
                // replaced by the current time, so the shown date can be the moment of the query.
                if (dtLastInv.Rows.Count > 0) {
                    var row = dtLastInv.Rows[0];
                    result.LastInvoice = new InvoiceSummaryItem {
                        InvoiceId = Convert.ToInt32(row["InvoiceId"]),
                        InvoiceCode = Convert.ToString(row["InvoiceCode"] ?? ""),
                        InvoiceDate = row["InvoiceDate"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(row["InvoiceDate"]),
                        InvoiceType = Convert.ToInt32(row["InvoiceType"] == DBNull.Value ? 0 : row["InvoiceType"]),
                        TotalAmount = Convert.ToDecimal(row["TotalAmount"] == DBNull.Value ? 0m : row["TotalAmount"]),
                        Paid = Convert.ToDecimal(row["Paid"] == DBNull.Value ? 0m : row["Paid"]),
                        Remaining = Convert.ToDecimal(row["Remaining"] == DBNull.Value ? 0m : row["Remaining"]),
                        PayType = Convert.ToInt32(row["PayType"] == DBNull.Value ? 0 : row["PayType"])
                    };
                }

                // 4. جلب عدد جميع الفواتير وتاريخ أول فاتورة للحساب
                string sqlCounts = "SELECT " +
                    "(SELECT COUNT(*) FROM invoices WHERE AccountId = @id) AS TotalInvoicesCount, " +
                    "(SELECT MIN(InvoiceDate) FROM invoices WHERE AccountId = @id) AS InvoiceFirstDate";
                DataTable dtCounts = new DataTable();
                new RalveDor.Classes.DatabaseAccess().GetData(sqlCounts, new MySqlParameter[] { new MySqlParameter("@id", accountId) }, dtCounts);
                if (dtCounts.Rows.Count > 0) {
                    // COUNT(*) gives 0 when the account has no invoices, while MIN gives NULL,
                    // which leaves FirstTransactionDate unset for the next step.
                    result.TotalInvoicesCount = Convert.ToInt32(dtCounts.Rows[0]["TotalInvoicesCount"] == DBNull.Value ? 0 : dtCounts.Rows[0]["TotalInvoicesCount"]);
                    if (dtCounts.Rows[0]["InvoiceFirstDate"] != DBNull.Value) {
                        result.FirstTransactionDate = Convert.ToDateTime(dtCounts.Rows[0]["InvoiceFirstDate"]);
                    }
                }

                // حساب أقدم حركة في registershead كتاريخ بداية كشف الحساب الحقيقي
                string sqlRegMin = "SELECT MIN(RegHeadDate) AS RegMinDate FROM registershead WHERE AccountId = @id";
                DataTable dtRegMin = new DataTable();
                new RalveDor.Classes.DatabaseAccess().GetData(sqlRegMin, new MySqlParameter[] { new MySqlParameter("@id", accountId) }, dtRegMin);
                if (dtRegMin.Rows.Count > 0 && dtRegMin.Rows[0]["RegMinDate"] != DBNull.Value) {
                    DateTime regMin = Convert.ToDateTime(dtRegMin.Rows[0]["RegMinDate"]);
                    // Keeps the earlier of the two dates; for example, a first invoice in March
                    // and a first register row in January yields the January date, and with no
                    // invoices the register date is taken alone.
                    if (!result.FirstTransactionDate.HasValue || regMin < result.FirstTransactionDate.Value) {
                        result.FirstTransactionDate = regMin;
                    }
                }

                // 5. جلب آخر 5 حركات مالية مع JOIN مع جدول الأنواع (gentablesdetails filterTypeId=101)
                string sqlMov = "SELECT r.RegHeadId, r.RegHeadCode, r.RegHeadDate AS CreatedDate, r.RegHeadType, " +
                                "IFNULL(det.Title, r.regtype_text) AS RegType, " +
                                "r.RegHeadNotes AS Notes, " +
                                "r.RegHeadDebit AS Debit, r.RegHeadCredit AS Credit " +
                                "FROM registershead r " +
                                "LEFT JOIN gentablesdetails det ON det.GTDValue = r.RegHeadType AND det.filterTypeId = 101 " +
                                "WHERE r.AccountId = @id ORDER BY r.RegHeadId DESC LIMIT 5";
                DataTable dtMov = new DataTable();
                // The LEFT JOIN keeps movements that have no matching type row, and IFNULL then
                // falls back to regtype_text; filterTypeId 101 limits the lookup to one group of
                // type entries.
                new RalveDor.Classes.DatabaseAccess().GetData(sqlMov, new MySqlParameter[] { new MySqlParameter("@id", accountId) }, dtMov);

                foreach (DataRow row in dtMov.Rows) {
                    // A NULL type becomes 0, which only the switch default can handle.
                    int headType = (row["RegHeadType"] == DBNull.Value) ? 0 : Convert.ToInt32(row["RegHeadType"]);
                    string regType = Convert.ToString(row["RegType"] ?? "").Trim();
                    string mappedTitle = MapRegHeadTypeToMovementTitle(headType, regType);

                    result.LastMovements.Add(new FinancialMovementItem {
                        RegHeadId = Convert.ToInt32(row["RegHeadId"]),
                        RegHeadCode = Convert.ToString(row["RegHeadCode"] ?? ""),
                        CreatedDate = row["CreatedDate"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(row["CreatedDate"]),
                        RegHeadType = headType,
                        RegType = regType,
                        MovementTypeTitle = mappedTitle,
                        Notes = Convert.ToString(row["Notes"] ?? "").Trim(),
                        Debit = Convert.ToDecimal(row["Debit"] == DBNull.Value ? 0m : row["Debit"]),
                        Credit = Convert.ToDecimal(row["Credit"] == DBNull.Value ? 0m : row["Credit"])
                    });
                }
            }
            catch (Exception ex) {
                // Failures from any step land here and are not rethrown, so callers see a partly
                // filled or default result rather than an error.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Database, "جلب خلاصة حساب الفواتير المالية", "حدث خطأ أثناء جلب أرصدة وحركات حساب.", null, null, null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
            }
            return result;
        }

        /// <summary>
        /// Text rules run first and in order, so a specific phrase must stay above the general word
        /// it contains: the sales-return phrase is caught before the bare sales word, which would
        /// otherwise label a return as a sales invoice. The numeric switch is reached only when the
        /// text is blank or matches no rule.
        /// </summary>
        private static string MapRegHeadTypeToMovementTitle(int regHeadType, string regType) {
            if (!string.IsNullOrWhiteSpace(regType)) {
                if (regType.Contains("مرتجع مبيعات")) return "مرتجع مبيعات";
                if (regType.Contains("مرتجع مشتريات") || regType.Contains("ترجيع مشتريات")) return "مرتجع مشتريات";
                // The bare payment word matches any text containing it, so such text is labelled a
                // payment voucher even if it also contains a phrase tested further down.
                if (regType.Contains("سند دفع") || regType.Contains("دفع")) return "سند دفع";
                if (regType.Contains("سند تسليم")) return "سند تسليم";
                if (regType.Contains("سند استلام") || regType.Contains("استلام نقدية")) return "سند استلام";
                if (regType.Contains("تحويل رصيد")) return "تحويل رصيد";
                if (regType.Contains("مبيعات")) return "فاتورة مبيعات";
                if (regType.Contains("قبض")) return "سند قبض";
            }
            // Numeric fallback: empty text with type 5 gives the sales-return label; type 99 with
            // empty text gives the generic movement label; type 99 with unmatched text returns
            // that text unchanged.
            switch (regHeadType) {
                case 1: case 20: case 75: case 76: return "فاتورة مبيعات";
                case 2: case 3: return "فاتورة مشتريات";
                case 4: return "مرتجع مشتريات";
                case 5: return "مرتجع مبيعات";
                case 6: return "سند قبض";
                case 8: return "سند دفع";
                case 9: return "سند تسليم";
                case 10: return "سند استلام";
                case 11: return "تحويل رصيد";
                case 70: return "قيد عام";
                default: return string.IsNullOrWhiteSpace(regType) ? "حركة مالية" : regType;
            }
        }
    }
}
