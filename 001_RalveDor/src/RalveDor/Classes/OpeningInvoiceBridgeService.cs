/*
 * Builds an opening-stock invoice draft from quick-add quantity lines and stores it with
 * DraftStorage instead of touching stock directly. PrepareOpeningInvoiceDraft filters the lines
 * and keeps only the store group with the most lines. BuildLinesTable turns that group into an
 * invoice lines DataTable. The table is serialized to JSON inside a DraftInvoicePayload. The
 * storage key is a hash scoped to the configured database, the current user and the invoice type
 * id, so the draft is tied to those three values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.Invoice;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>
    /// Prepares opening stock from an item selection as an invoice draft
    /// that the invoice screen can open and save.
    /// </summary>
    public static class OpeningInvoiceBridgeService
    {
        public const string OpeningInvoiceTypeName = "بضاعة اول المدة";
        private const int OpeningInvoiceTypeId = 4;

        /// <summary>
        /// Returns true with a summary message when a draft was saved, or false with a reason; it
        /// never throws, because any exception is logged and turned into a false result.
        /// </summary>
        public static bool PrepareOpeningInvoiceDraft(List<ItemsQuickAddWpfSurface.OpeningQtyLine> lines, out string message)
        {
            message = string.Empty;
            try
            {
                // A null list is treated as empty; null entries and lines without a positive unit
                // id or quantity are dropped before grouping.
                var selected = (lines ?? new List<ItemsQuickAddWpfSurface.OpeningQtyLine>()).Where(f => f != null && f.ItemUnitId > 0 && f.Qty > 0).ToList();
                if (selected.Count == 0) { message = "لا توجد كميات صالحة."; return false; }

                // Only one store fits in a draft, so lines are grouped by StoreId and the largest
                // group wins. GroupBy keeps first-appearance order and OrderByDescending is
                // stable, so ties go to the store seen first: stores 5,7,7,5 give two groups of
                // two, and store 5 is chosen.
                var grouped = selected.GroupBy(f => f.StoreId).OrderByDescending(f => f.Count()).ToList();
                var first = grouped[0];
                int storeId = first.Key;
                var table = BuildLinesTable(first.ToList());
                decimal net = 0m;
                // Net is the sum of the per-line rounded totals, so it matches the rows exactly
                // rather than being recomputed from quantity times cost.
                foreach (DataRow r in table.Rows) net += Convert.ToDecimal(r[DataColumnManager.Invoice.Lines.Net], CultureInfo.InvariantCulture);

                // Header fields are fixed defaults: no account, zero discount, expenses,
                // additions, tax and paid, so Remaining equals Net. The cost center is left null
                // unless the current setting is positive.
                var draft = new DraftInvoicePayload
                {
                    DraftSchemaVersion = 2,
                    DatabaseSignature = DatabaseSignature(),
                    UserId = global::App.AppSettings2.Default.CurrentUserID,
                    SavedAt = DateTime.Now,
                    InvoiceType = OpeningInvoiceTypeId,
                    InvoiceCode = "",
                    InvoiceDate = DateTime.Today,
                    StoreId = storeId,
                    CostCenterId = global::App.AppSettings2.Default.CurrentCostCenterID > 0 ? (int?)global::App.AppSettings2.Default.CurrentCostCenterID : null,
                    AccId = null,
                    AccName = "",
                    Phone = "",
                    Address = "",
                    Note = global::RalveDor.AppForms.Items.ItemsQuickAddWpfSurface.OpeningInvoiceNote,
                    PayTypeId = 2,
                    CashBoxId = 0,
                    Discount = 0m,
                    Expenses = 0m,
                    Additions = 0m,
                    TaxAmount = 0m,
                    Paid = 0m,
                    Net = net,
                    Remaining = net,
                    LinesJson = JsonConvert.SerializeObject(table)
                };
                // The key depends on the database, the user and the type id, so saving again under
                // the same scope reuses the same key.
                DraftStorage.Save(DraftSignature(OpeningInvoiceTypeId), draft);

                var msg = new System.Text.StringBuilder();
                msg.AppendLine("تم تجهيز فاتورة " + OpeningInvoiceTypeName + " لعدد " + first.Count().ToString() + " صنف في المخزن " + storeId.ToString() + ".");
                msg.AppendLine("افتح شاشة الفاتورة واضغط حفظ لاعتمادها بالسلوك الحالي.");
                // The count of skipped lines is the total number of valid lines minus the chosen
                // group. For example, 10 valid lines with 6 in the chosen store reports 4.
                if (grouped.Count > 1) msg.AppendLine("تم احتواء أول مجموعة فقط؛ يوجد " + (selected.Count - first.Count()).ToString() + " صنف في مخازن أخرى.");
                // The warning is added only when every chosen line has a non-positive cost; no
                // substitute cost is filled in.
                if (first.All(f => f.UnitCost <= 0m)) msg.AppendLine("سعر التكلفة غير مكتمل، ولن يتم تخمين تكلفة وهمية.");
                if (global::App.AppSettings2.Default.InvAutoDeleteDraftIfExists) msg.AppendLine("تم تفعيل حذف المسودة بعد الاعتماد في الإعدادات الحالية.");
                message = msg.ToString().TrimEnd();
                return true;
            }
            catch (Exception ex)
            {
                // The exception is logged under the inventory category, and the user gets a fixed
                // message; nothing has been saved at this point unless the failure came after
                // DraftStorage.Save.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Inventory, "OPENING_INVOICE_BRIDGE", null, "تجهيز فاتورة بضاعة أول المدة", "OpeningInvoiceBridgeService.PrepareOpeningInvoiceDraft", null, null, null, DaqiqErrorSeverity.Error);
                message = "تعذر تجهيز فاتورة بضاعة أول المدة. لم يتم تعديل المخزون. تم تسجيل السبب في نظام الأخطاء.";
                return false;
            }
        }

        /// <summary>
        /// Columns are named from DataColumnManager so the JSON matches the invoice lines layout;
        /// each input line becomes one row with no discount and order index 0.
        /// </summary>
        private static DataTable BuildLinesTable(List<ItemsQuickAddWpfSurface.OpeningQtyLine> f)
        {
            var t = new DataTable(DataColumnManager.Invoice.LinesTableName);
            t.Columns.Add(DataColumnManager.Invoice.Lines.ItemId, typeof(int));
            t.Columns.Add(DataColumnManager.Invoice.Lines.ItemUnitId, typeof(int));
            t.Columns.Add(DataColumnManager.Invoice.Lines.StoreId, typeof(int));
            t.Columns.Add(DataColumnManager.Invoice.Lines.Qty, typeof(decimal));
            t.Columns.Add(DataColumnManager.Invoice.Lines.Price, typeof(decimal));
            t.Columns.Add(DataColumnManager.Invoice.Lines.Discount, typeof(decimal));
            t.Columns.Add(DataColumnManager.Invoice.Lines.Net, typeof(decimal));
            t.Columns.Add(DataColumnManager.Invoice.Lines.ItemUnitCost, typeof(decimal));
            t.Columns.Add(DataColumnManager.Invoice.Lines.LineTotalCost, typeof(decimal));
            t.Columns.Add(DataColumnManager.Invoice.Lines.ItemName, typeof(string));
            t.Columns.Add(DataColumnManager.Invoice.Lines.ItemBarcode, typeof(string));
            t.Columns.Add(DataColumnManager.Invoice.Lines.StockOnlyReturn, typeof(bool));
            t.Columns.Add(DataColumnManager.Invoice.Lines.LineOrderIndex, typeof(int));
            foreach (var q in f)
            {
                // A negative cost is clamped to zero, and the result is used as price, unit cost
                // and the base of the line total.
                decimal cost = Math.Max(0m, q.UnitCost);
                // Rounded to 3 decimals away from zero: qty 3 at cost 1.2345 gives 3.7035, which
                // becomes 3.704.
                decimal total = Math.Round(q.Qty * cost, 3, MidpointRounding.AwayFromZero);
                var row = t.NewRow();
                // Cast to int to match the int column type declared above.
                row[DataColumnManager.Invoice.Lines.ItemId] = (int)q.ItemId;
                row[DataColumnManager.Invoice.Lines.ItemUnitId] = (int)q.ItemUnitId;
                row[DataColumnManager.Invoice.Lines.StoreId] = q.StoreId;
                row[DataColumnManager.Invoice.Lines.Qty] = q.Qty;
                row[DataColumnManager.Invoice.Lines.Price] = cost;
                row[DataColumnManager.Invoice.Lines.Discount] = 0m;
                row[DataColumnManager.Invoice.Lines.Net] = total;
                row[DataColumnManager.Invoice.Lines.ItemUnitCost] = cost;
                row[DataColumnManager.Invoice.Lines.LineTotalCost] = total;
                row[DataColumnManager.Invoice.Lines.ItemName] = q.ItemName ?? "";
                row[DataColumnManager.Invoice.Lines.ItemBarcode] = q.Barcode ?? "";
                row[DataColumnManager.Invoice.Lines.StockOnlyReturn] = false;
                row[DataColumnManager.Invoice.Lines.LineOrderIndex] = 0;
                t.Rows.Add(row);
            }
            return t;
        }
        /// <summary>
        /// The prefix is added to the scoped hash so the resulting key name is distinct from the
        /// bare hash.
        /// </summary>
        private static string DraftSignature(int typeId) { return "draft_wpf_" + DatabaseSignature(typeId); }
        private static string DatabaseSignature(int typeId)
        {
            string database = DatabaseSignature();
            // The scope string joins a marker, the database hash, the current user id and the type
            // id with "|", so any of these changing gives a different key.
            string scope = string.Join("|", new object[] { "db", database, global::App.AppSettings2.Default.CurrentUserID, typeId });
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                string hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(scope))).Replace("-", "");
                // A SHA-256 digest is 64 hex characters once dashes are removed, so the key keeps
                // the first 24 of them.
                return hash.Length > 24 ? hash.Substring(0, 24) : hash;
            }
        }
        private static string DatabaseSignature()
        {
            // A null DbPath is treated as an empty string so the hash below always has input.
            string raw = global::App.AppSettingsStore.Default.DbPath ?? "";
            string normalized = raw;
            try
            {
                // When the value parses as a MySQL connection string, only server, port and
                // database are kept, lower-cased and trimmed. Other options such as credentials do
                // not affect the signature.
                var builder = new MySqlConnectionStringBuilder(raw);
                string server = (builder.Server ?? "").Trim().ToLowerInvariant();
                string port = builder.Port.ToString(CultureInfo.InvariantCulture);
                string database = (builder.Database ?? "").Trim().ToLowerInvariant();
                normalized = string.Join("|", server, port, database);
            }
            catch (ArgumentException) { }
            catch (FormatException) { }
            catch (MySqlException) { }
            // Returns the full 64-character uppercase hex SHA-256 of the normalized text; this
            // value is stored in the payload and also feeds the scoped key.
            using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(normalized))).Replace("-", "");
        }

        /// <summary>
        /// Shape of the stored draft: header fields plus LinesJson, which holds the serialized
        /// lines DataTable; DraftSchemaVersion is set to 2 when the draft is created.
        /// </summary>
        private sealed class DraftInvoicePayload
        {
            public int DraftSchemaVersion { get; set; }
            public string DatabaseSignature { get; set; }
            public int UserId { get; set; }
            public DateTime SavedAt { get; set; }
            public int InvoiceType { get; set; }
            public string InvoiceCode { get; set; }
            public DateTime InvoiceDate { get; set; }
            public int StoreId { get; set; }
            public int? CostCenterId { get; set; }
            public int? AccId { get; set; }
            public string AccName { get; set; }
            public string Phone { get; set; }
            public string Address { get; set; }
            public string Note { get; set; }
            public int PayTypeId { get; set; }
            public int CashBoxId { get; set; }
            public decimal Discount { get; set; }
            public decimal Expenses { get; set; }
            public decimal Additions { get; set; }
            public decimal TaxAmount { get; set; }
            public decimal Paid { get; set; }
            public decimal Net { get; set; }
            public decimal Remaining { get; set; }
            public string LinesJson { get; set; }
        }
    }
}
