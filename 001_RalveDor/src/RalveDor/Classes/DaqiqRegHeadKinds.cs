/*
 * Holds the entry-head type codes along with helpers that test codes, map invoice types to codes
 * in C#, and emit the same rules as SQL text. OpeningKinds and InvoiceToRegHead are the only
 * sources for both forms, so the C# and SQL results stay aligned.
 */
global using MelroliaRegHeadKinds = RalveDor.Classes.DaqiqRegHeadKinds;
using System;
using System.Globalization;
using System.Text;

namespace RalveDor.Classes
{
    /// <summary>
    /// تثبيت أنواع رؤوس القيود في كل مكان يحتاج SQL أو قوائم الاختيار.
    /// </summary>
    public static class DaqiqRegHeadKinds
    {
        public const int OpeningAccounts = 1;
        public const int OpeningGoods = 20;
        public const int OpeningItemStock = 75;
        public const int OpeningItemBatch = 76;
        public const int Manual = 3;
        public const int SaleInvoice = 8;
        public const int SaleReturnInvoice = 9;
        public const int PurchaseInvoice = 10;
        public const int PurchaseReturnInvoice = 11;
        public const int StockIssue = 70;
        public const int Adjustment = 6;
        public const int Closing = 7;

        public const int TransferWriteOff = 71;
        public const int TransferAdjustPlus = 72;
        public const int TransferAdjustMinus = 73;

        /// <summary>
        /// IsOpening and OpeningClause both read this list, so adding a kind here changes the C#
        /// test and the SQL filter together.
        /// </summary>
        public static readonly int[] OpeningKinds = { OpeningAccounts, OpeningGoods, OpeningItemStock, OpeningItemBatch };

        /// <summary>هل النوع من أنواع قيود الفتح.</summary>
        public static bool IsOpening(int regHeadType)
        {
            for (int i = 0; i < OpeningKinds.Length; i++)
                if (OpeningKinds[i] == regHeadType) return true;
            return false;
        }

        /// <summary>شرط SQL لأنواع قيود الفتح.</summary>
        public static string OpeningClause(string alias = "", string column = "RegHeadType")
        {
            var sb = new StringBuilder();
            // For example, OpeningClause("r.") trims the dot and re-adds it, giving
            // r.`RegHeadType` IN (1, 20, 75, 76); only the column is backtick-quoted, not the
            // alias.
            sb.Append(Prefix(alias)).Append('`').Append(column).Append("` IN (");
            for (int i = 0; i < OpeningKinds.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                // Invariant formatting keeps the digits ASCII whatever the current culture.
                sb.Append(OpeningKinds[i].ToString(CultureInfo.InvariantCulture));
            }
            sb.Append(')');
            return sb.ToString();
        }

        /// <summary>نوع الفاتورة في قاعدة البيانات → نوع رأس القيد.</summary>
        public static readonly int[,] InvoiceToRegHead =
        {
            { InvoiceTypePolicy.Purchase, PurchaseInvoice },
            { InvoiceTypePolicy.Sale, SaleInvoice },
            { InvoiceTypePolicy.PurchaseReturn, PurchaseReturnInvoice },
            { InvoiceTypePolicy.SaleReturn, SaleReturnInvoice },
            { InvoiceTypePolicy.OpeningGoods, OpeningGoods },
            { InvoiceTypePolicy.StockIssue, StockIssue },
            { InvoiceTypePolicy.ConsumablePurchase, PurchaseInvoice },
            { InvoiceTypePolicy.ServiceSale, SaleInvoice }
        };

        /// <summary>
        /// Returns the code from the first row whose invoice type matches, so the consumable
        /// purchase and service sale rows reuse the purchase and sale codes. Unlisted types get
        /// fallback, which is Manual (3) by default.
        /// </summary>
        public static int ForInvoiceType(int invoiceType, int fallback = Manual)
        {
            for (int i = 0; i < InvoiceToRegHead.GetLength(0); i++)
                if (InvoiceToRegHead[i, 0] == invoiceType) return InvoiceToRegHead[i, 1];
            return fallback;
        }

        public static string ForInvoiceTypeSql(string column, int fallback = Manual)
        {
            var sb = new StringBuilder();
            // The column text is inserted verbatim and must already be a valid SQL expression. The
            // output reads CASE column WHEN type THEN code … ELSE fallback END, and since SQL also
            // takes the first matching WHEN, it mirrors ForInvoiceType.
            sb.Append("CASE ").Append(column).Append(" ");
            for (int i = 0; i < InvoiceToRegHead.GetLength(0); i++)
            {
                sb.Append(" WHEN ").Append(InvoiceToRegHead[i, 0].ToString(CultureInfo.InvariantCulture));
                sb.Append(" THEN ").Append(InvoiceToRegHead[i, 1].ToString(CultureInfo.InvariantCulture));
            }
            // Without the ELSE, unmapped invoice types would produce NULL instead of the fallback.
            sb.Append(" ELSE ").Append(fallback.ToString(CultureInfo.InvariantCulture));
            sb.Append(" END");
            return sb.ToString();
        }

        private static string Prefix(string alias)
        {
            // A null, empty or whitespace alias leaves the column unqualified.
            if (string.IsNullOrWhiteSpace(alias)) return string.Empty;
            string a = alias.Trim().TrimEnd('.');
            // An alias made only of dots, such as "..", trims to empty and also gets no prefix.
            return a.Length == 0 ? string.Empty : a + ".";
        }
    }
}
