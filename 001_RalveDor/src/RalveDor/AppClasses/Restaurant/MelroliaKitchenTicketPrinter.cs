/*
 * Builds and sends restaurant print jobs: kitchen tickets for saved orders or for rows just posted
 * from the POS invoice grid, and customer or internal receipts for saved orders. Kitchen paths
 * produce order and line objects, may split the lines into groups by active kitchen station
 * category, and pass each group to the private Print. That Print builds a right-to-left roll-paper
 * report with BuildReport and sends it through MelroliaPrintCenterService under the kitchen
 * profile, using either the station's printer or a printer that EnsureProfilePrinter copied in
 * from settings. Receipts go through PrintLocked, which chooses between per-category stubs, the
 * smart 80mm report and a hand-laid legacy layout. The layout helpers stack labels down one detail
 * band, and each returns the y offset where the next control starts.
 */
global using DaqiqKitchenTicketPrinter = RalveDor.AppClasses.Restaurant.MelroliaKitchenTicketPrinter;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Linq;
using DevExpress.Drawing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppClasses;
using RalveDor.AppReports.Report;
using RalveDor.Classes;
using RalveDor.Models;
using static RalveDor.Models.SettingsService;
using static RalveDor.Models.SettingsService.Printing;

namespace RalveDor.AppClasses.Restaurant
{
    /// <summary>
    /// Stateless: every member is static and reads settings and services at call time, so nothing
    /// is cached between prints.
    /// </summary>
    public static class MelroliaKitchenTicketPrinter
    {
        /// <summary>
        /// This key is read as a boolean and as a string in HasConfiguredKitchenPrinting, and
        /// EnsureProfilePrinter reads it as the kitchen printer name.
        /// </summary>
        public const string PrinterSettingKey = "Restaurant.KitchenPrinter";
        /// <summary>
        /// The page width, the 6/6 side margins and the 295 content width placed at x = Margin fit
        /// together: 8 + 295 = 303 = 315 - 6 - 6, so the right edge of the labels lands exactly on
        /// the right margin.
        /// </summary>
        private const float PageWidth = 315f;
        /// <summary>
        /// Used both as the report's top and bottom margin and as the x origin of every label and
        /// divider the helpers add.
        /// </summary>
        private const float Margin = 8f;

        /// <summary>
        /// Passing null prints every line of the order, so hasSentLines stays false and the title
        /// gets no amendment suffix.
        /// </summary>
        public static void Print(long orderId)
            => Print(orderId, null);

        /// <summary>اگر <paramref name="onlyLineIds"/> پر باشد، فقط همین ردیف‌ها چاپ می‌شوند.</summary>
        public static void Print(long orderId, IReadOnlyCollection<long> onlyLineIds)
        {
            // Order and lines are loaded fresh from the order service on each call. No caller-held
            // copy is used.
            RestaurantOrderInfo order = MelroliaRestaurantOrderService.GetOrder(orderId);
            List<RestaurantOrderLine> lines = MelroliaRestaurantOrderService.GetLines(orderId);
            bool hasSentLines = false;
            if (onlyLineIds != null)
            {
                // This must be computed before the filter below, because the filter drops the
                // lines it inspects. Example: line A is already sent and line B is new, with
                // onlyLineIds = {B}. Then hasSentLines is true, lines becomes [B], and BuildReport
                // marks the ticket as an order amendment.
                hasSentLines = lines.Any(f => f.IsSent && !onlyLineIds.Contains(f.OrderItemID));
                // A non-null but empty onlyLineIds filters out every line, which leads to the
                // exception just below.
                lines = lines.Where(f => onlyLineIds.Contains(f.OrderItemID)).ToList();
            }

            // Covers an order with no lines and a selection that matched none. The caller gets an
            // exception rather than a blank ticket.
            if (lines.Count == 0)
                throw new InvalidOperationException("هیچ قلمی برای چاپ وجود ندارد.");

            // The kitchen stations setting is read here as a flag that turns on per-station splitting.
            // EnsureProfilePrinter and HasConfiguredKitchenPrinting read PrinterSettingKey as a printer
            // name. When the flag is off, the whole selection goes out as one ticket with no
            // title.
            if (!MelroliaSettingsService.GetBool("Restaurant.KitchenStationsEnabled", false))
            {
                // Null title and null printer send the ticket to the kitchen profile printer,
                // after EnsureProfilePrinter has had a chance to fill it in.
                Print(order, lines, null, null, hasSentLines);
                return;
            }

            // Only active stations count, keyed by category. Two active stations with the same
            // CategoryID make ToDictionary throw on the duplicate key.
            Dictionary<int, KitchenStationInfo> stations = MelroliaKitchenStationService.GetStations()
                .Where(f => f.IsActive)
                .ToDictionary(f => f.CategoryID);
            // Lines whose category has no active station share key 0. Example: active stations
            // exist for categories 3 and 5, and the lines have categories 3, 7, 5, 3. The groups
            // are then 3 (two lines), 0 (one line) and 5 (one line), in order of first appearance.
            var groups = lines.GroupBy(f => stations.ContainsKey(f.CategoryID) ? f.CategoryID : 0).ToList();
            // Collects one message per failed group so the rest of the stations still print.
            List<string> errors = new List<string>();

            foreach (var group in groups)
            {
                string groupTitle = null;
                string groupPrinter = null;
                // Key 0 keeps a null title and a null printer, so unassigned lines print as an
                // untitled ticket on the kitchen profile printer.
                if (group.Key != 0)
                {
                    KitchenStationInfo station = stations[group.Key];
                    // The title is the category name carried by the first line of the group, not a
                    // name stored on the station record.
                    groupTitle = group.First().CategoryName;
                    // A station with a blank printer name falls back to the kitchen profile
                    // printer.
                    if (!string.IsNullOrWhiteSpace(station.PrinterName))
                        groupPrinter = station.PrinterName.Trim();
                }

                // Each group is printed in its own try, so one station's failure does not stop the
                // others.
                try
                {
                    Print(order, group.ToList(), groupTitle, groupPrinter, hasSentLines);
                }
                catch (Exception ex)
                {
                    // Names the unassigned group in messages and in the log entry.
                    string stationName = groupTitle ?? "بدون گروه دسترسی";
                    // The friendly message is for the operator. The logged exception may come back
                    // with a reference id, which is appended below.
                    string uiMsg = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "خطای دور از دسترس بر روی انجام عملیات پیش آمده", MelroliaErrorCategory.Printing);
                    string reportedId = MelroliaErrorHandling.LogException(
                        ex,
                        MelroliaErrorCategory.Printing,
                        "amount",
                        null,
                        "RalveDor — اختصاص چاپگر به ایستگاه آشپزخانه",
                        "ایستگاه: " + stationName,
                        null,
                        "Kitchen ticket",
                        stationName,
                        MelroliaErrorSeverity.Error);
                    // TrimEnd strips trailing dots and spaces so the separator and the reference
                    // id read cleanly. A blank reference id adds nothing.
                    errors.Add(stationName + ": " + uiMsg.TrimEnd('.', ' ') + (string.IsNullOrWhiteSpace(reportedId) ? "" : "  ( شماره ثبت : " + reportedId + " )"));
                }
            }

            // Thrown only after every group has been tried. Groups that printed are not undone,
            // and the message lists each failed station on its own line.
            if (errors.Count > 0)
                throw new InvalidOperationException("چاپ تمام ایستگاه‌ها به صورت همزمان با خطا همراه شد:" + Environment.NewLine + string.Join(Environment.NewLine, errors));
        }

        /// <summary>
        /// Returns true as soon as any one source shows kitchen printing is set up. Any exception
        /// while reading settings or profiles yields false.
        /// </summary>
        public static bool HasConfiguredKitchenPrinting()
        {
            try
            {
                // An auto-copy mode of "Kitchen" or "KitchenAndCustomer", compared without regard
                // to case, counts by itself.
                string autoCopyMode = MelroliaPrintCenterService.GetRestaurantAutoCopyMode();
                if (string.Equals(autoCopyMode, "Kitchen", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(autoCopyMode, "KitchenAndCustomer", StringComparison.OrdinalIgnoreCase))
                    return true;

                // The same key is checked first as a boolean and then as a non-blank string, so
                // either stored form counts.
                if (MelroliaSettingsService.GetBool(PrinterSettingKey, false))
                    return true;

                if (!string.IsNullOrWhiteSpace(MelroliaSettingsService.GetString(PrinterSettingKey, string.Empty)))
                    return true;

                // A kitchen print profile with a non-blank printer name also counts, even when
                // none of the settings is present.
                PrintConfig kitchenProfile = PrintProfiles.TryGetProfile(PrintProfiles.StationKitchen);
                if (kitchenProfile != null && !string.IsNullOrWhiteSpace(kitchenProfile.PrinterName))
                    return true;

                // The last check: enabling kitchen stations counts even if no printer is known at
                // this point.
                return MelroliaSettingsService.GetBool("Restaurant.KitchenStationsEnabled", false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// یک قبض نمونهٔ آشپزخانه را پیش‌نمایش یا به صورت آزمایشی چاپ می‌کند.
        /// </summary>
        public static void PreviewOrTestKitchenTicket(bool forcePreview, string printerOverride = null, string sectionTitle = null)
        {
            // Builds a sample order in memory with a fixed order id of 42. Nothing is read from or
            // written to the database.
            RestaurantOrderInfo order = new RestaurantOrderInfo
            {
                OrderID = 42,
                Kind = RestaurantOrderKind.DineIn,
                TableName = "زمان ",
                CustomerName = string.Empty,
                Notes = "نمونه چاپ — پس از «بعدی» این قبض برای ایستگاه مربوط به گروه هر ردیف می‌آید.",
                CreatedAt = DateTime.Now
            };

            // The first sample row carries the section title when one is given, so a station test
            // shows which station it was meant for.
            List<RestaurantOrderLine> lines = new List<RestaurantOrderLine>
            {
                new RestaurantOrderLine { Qty = 2, ItemName = string.IsNullOrWhiteSpace(sectionTitle) ? " ردیف نمونه" : "نمونه — ایستگاه « " + sectionTitle, Notes = "تستِ اختصاص کاغذ" },
                new RestaurantOrderLine { Qty = 1, ItemName = "ردیف دوم نمونه", Notes = string.Empty }
            };

            // hasSentLines is false, so the sample title never gets the amendment suffix.
            using (XtraReport report = BuildReport(order, lines, sectionTitle, false))
            {
                // Preview shows the ribbon dialog and returns without sending anything to a
                // printer. The report is still disposed by the outer using.
                if (forcePreview)
                {
                    using (ReportPrintTool tool = new ReportPrintTool(report, false))
                    {
                        tool.ShowRibbonPreviewDialog();
                    }

                    return;
                }

                // A blank override leaves PrinterName null, so the kitchen profile's printer is
                // used. This path does not call EnsureProfilePrinter, unlike the private Print.
                MelroliaPrintOverrides overrides = new MelroliaPrintOverrides
                {
                    ForcePreview = false,
                    PreserveReportPaper = true,
                    Copies = 1,
                    PrinterName = string.IsNullOrWhiteSpace(printerOverride) ? null : printerOverride.Trim()
                };
                // Printed on the kitchen profile with a single copy, keeping the report's own roll
                // paper size.
                MelroliaPrintCenterService.PrintOrPreview(report, PrintProfiles.StationKitchen, overrides);
            }
        }

        /// <summary>
        /// پس از ثبت فاکتور پوز، قبض‌های آشپزخانه را برای ردیف‌های آن چاپ می‌کند.
        /// </summary>
        public static void PrintPosInvoiceKitchenTickets(
            long displayOrderNo,
            RestaurantOrderKind kind,
            string tableName,
            string customerName,
            string customerPhone,
            string deliveryAddress,
            string orderNotes,
            DataTable posLines)
        {
            // Null or empty input returns silently. This method never throws for "nothing to
            // print", unlike Print(long, ...).
            if (posLines == null || posLines.Rows.Count == 0)
                return;

            // First pass: collects distinct positive item unit ids so their categories can be
            // fetched in one query.
            HashSet<int> itemIds = new HashSet<int>();
            foreach (DataRow row in posLines.Rows)
            {
                // Deleted rows are skipped. Reading a deleted DataRow's current values throws in
                // ADO.NET.
                if (row.RowState == DataRowState.Deleted)
                    continue;

                // A missing column or a DBNull value gives 0, which the check below leaves out.
                int id = row.Table.Columns.Contains(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.ItemUnitId) && row[RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.ItemUnitId] != DBNull.Value
                    ? Convert.ToInt32(row[RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.ItemUnitId])
                    : 0;
                if (id > 0)
                    itemIds.Add(id);
            }

            if (itemIds.Count == 0)
                return;

            // Maps an item unit id to its category id and display name. A unit missing from this
            // map later gets category 0 and so joins the unassigned group.
            Dictionary<int, (int cat, string catName)> map = new Dictionary<int, (int, string)>();
            // If the lookup fails, the map stays empty or partial and the affected lines are
            // grouped as unassigned instead of aborting the print.
            try
            {
                DataTable dt = new DataTable();
                // The ids are integers joined by commas. For example {12, 40} gives "12,40" inside
                // the IN list.
                string idList = string.Join(",", itemIds);
                // COALESCE turns a missing subcategory into 0 and a missing or blank translated
                // name into an empty string, so the reads below see values.
                new DatabaseAccess().GetData(
                    "SELECT u.ITEM_UNIT_ID, COALESCE(u.ITEM_SUB_CATEGORY_ID, 0) AS CAT_ID, " +
                    "COALESCE(NULLIF(TRIM(i.TEXT), ''), '') AS CAT_NAME " +
                    "FROM melrolia_itunit u LEFT JOIN melrolia_itcategory i2 ON i2.ITEM_UNIT_ID = u.ITEM_UNIT_ID " +
                    "LEFT JOIN melrolia_itcategory_translate i ON i.ITEM_CATEGORY_ID = i2.ITEM_CATEGORY_ID AND i.IS_DISPLAY = 1 " +
                    "WHERE u.ITEM_UNIT_ID IN (" + idList + ")",
                    null,
                    dt);
                // If a unit joins to several category rows, the indexer assignment keeps the last
                // row read.
                foreach (DataRow r in dt.Rows)
                {
                    int uid = Convert.ToInt32(r["ITEM_UNIT_ID"]);
                    map[uid] = (r["CAT_ID"] == DBNull.Value ? 0 : Convert.ToInt32(r["CAT_ID"]), Convert.ToString(r["CAT_NAME"] ?? string.Empty).Trim());
                }
            }
            catch
            {
            }

            List<RestaurantOrderLine> lines = new List<RestaurantOrderLine>();
            // Second pass: builds one order line per usable grid row, keeping the grid's order.
            foreach (DataRow row in posLines.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                int itemUnitId = row.Table.Columns.Contains(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.ItemUnitId) && row[RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.ItemUnitId] != DBNull.Value
                    ? Convert.ToInt32(row[RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.ItemUnitId])
                    : 0;
                decimal qty = row.Table.Columns.Contains(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Qty) && row[RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Qty] != DBNull.Value
                    ? Convert.ToDecimal(row[RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Qty])
                    : 0m;
                // Rows with no item unit id or a non-positive quantity are not sent to the
                // kitchen.
                if (itemUnitId <= 0 || qty <= 0m)
                    continue;

                // A missing name falls back to "Item:" plus the id, so every ticket line has some
                // text.
                string rawName = row.Table.Columns.Contains(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.ItemName) && row[RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.ItemName] != DBNull.Value
                    ? Convert.ToString(row[RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.ItemName]).Trim()
                    : ("Item:" + itemUnitId.ToString());
                // If cleaning leaves nothing, the raw name is kept rather than printing an empty
                // line.
                string cleanedName = RalveDor.AppForms.Invoice.InvoicePrintableItemNormalizer
                    .CleanTechnicalCompositionAffixes(rawName);
                if (string.IsNullOrWhiteSpace(cleanedName))
                    cleanedName = rawName;
                // Line notes prefer the selected composition name when it is non-blank. Otherwise
                // they use the grid's Notes column, and otherwise they are empty.
                string n = row.Table.Columns.Contains(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.SelectedCompositionName) && row[RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.SelectedCompositionName] != DBNull.Value && !string.IsNullOrWhiteSpace(Convert.ToString(row[RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.SelectedCompositionName]))
                    ? Convert.ToString(row[RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.SelectedCompositionName]).Trim()
                    : (row.Table.Columns.Contains(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Notes) && row[RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Notes] != DBNull.Value
                        ? Convert.ToString(row[RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Notes]).Trim()
                        : string.Empty);
                (int cat, string catName) ck;
                // When the id is absent, TryGetValue leaves ck as (0, null), so the line goes to
                // the unassigned group and the name is coalesced to empty.
                map.TryGetValue(itemUnitId, out ck);
                lines.Add(new RestaurantOrderLine
                {
                    ItemUnitID = itemUnitId,
                    ItemName = cleanedName,
                    Qty = qty,
                    Notes = n,
                    CategoryID = ck.cat,
                    CategoryName = ck.catName ?? string.Empty
                });
            }

            // Every row may have been skipped above, and then there is nothing to print.
            if (lines.Count == 0)
                return;

            // Builds an unsaved order from the caller's values. A non-positive display number
            // becomes 0 and null strings become empty.
            RestaurantOrderInfo order = new RestaurantOrderInfo
            {
                OrderID = displayOrderNo > 0 ? displayOrderNo : 0,
                Kind = kind,
                TableName = tableName ?? string.Empty,
                CustomerName = customerName ?? string.Empty,
                CustomerPhone = customerPhone ?? string.Empty,
                DeliveryAddress = deliveryAddress ?? string.Empty,
                Notes = orderNotes ?? string.Empty,
                CreatedAt = DateTime.Now
            };

            // Same station switch as Print(long, ...). hasSentLines is always false here because
            // these lines come straight from the invoice.
            if (!MelroliaSettingsService.GetBool("Restaurant.KitchenStationsEnabled", false))
            {
                Print(order, lines, null, null, false);
                return;
            }

            // Grouping is the same as in Print(long, ...): active stations keyed by category, and
            // key 0 for lines without a station.
            Dictionary<int, KitchenStationInfo> stations = MelroliaKitchenStationService.GetStations()
                .Where(f => f.IsActive)
                .ToDictionary(f => f.CategoryID);
            var groups = lines.GroupBy(f => stations.ContainsKey(f.CategoryID) ? f.CategoryID : 0).ToList();
            List<string> errors = new List<string>();

            foreach (var group in groups)
            {
                string groupTitle = null;
                string groupPrinter = null;
                if (group.Key != 0)
                {
                    KitchenStationInfo station = stations[group.Key];
                    groupTitle = group.First().CategoryName;
                    if (!string.IsNullOrWhiteSpace(station.PrinterName))
                        groupPrinter = station.PrinterName.Trim();
                }

                // Each group is isolated so one failed station does not block the rest.
                try
                {
                    Print(order, group.ToList(), groupTitle, groupPrinter, false);
                }
                catch (Exception ex)
                {
                    // Uses TryLogException and collects only the station name. No reference id or
                    // friendly text goes into the final message here.
                    string stationName = groupTitle ?? "بدون گروه دسترسی";
                    MelroliaErrorHandling.TryLogException(
                        ex,
                        MelroliaErrorCategory.Printing,
                        "plan",
                        null,
                        "RalveDor — فورساگروه آشپزخانه پس از پیش ثبت",
                        "ایستگاه « " + stationName + " »",
                        null,
                        "Kitchen ticket(post)",
                        stationName,
                        MelroliaErrorSeverity.Error);
                    errors.Add(stationName);
                }
            }

            // Raised after all groups are tried. The station names are joined with the literal
            // separator shown.
            if (errors.Count > 0)
                throw new InvalidOperationException("چاپ تمام ایستگاه‌ها با خطا همراه شد: " + string.Join("，", errors));
        }

        /// <summary>رسید مشتری برای یک سفارش ذخیره‌شده (مسیر اصلی فروش).</summary>
        public static void PrintCustomerReceipt(long orderId)
            => PrintLocked(orderId, false);

        /// <summary>رسید داخلی رستوران برای یک سفارش ذخیره‌شده.</summary>
        public static void PrintRestaurantInternalSlip(long orderId)
            => PrintLocked(orderId, true);

        /// <summary>
        /// Shared path for customer and internal receipts: load the order, make sure the front
        /// profile has a printer, then print stubs, a full receipt, or both, depending on the mode.
        /// </summary>
        private static void PrintLocked(long orderId, bool internalRestaurantSlip)
        {
            RestaurantOrderInfo order = MelroliaRestaurantOrderService.GetOrder(orderId);
            List<RestaurantOrderLine> lines = MelroliaRestaurantOrderService.GetLines(orderId);
            // An order with no lines throws instead of printing an empty receipt.
            if (lines.Count == 0)
                throw new InvalidOperationException("ردیفی برای سفارش ثبت نشده است.");

            // Fills the front profile's printer from the daily receipt setting only when the
            // profile has none.
            EnsureProfilePrinter(PrintProfiles.StationFront, MelroliaPrintCenterService.DailyReceiptPrinterSettingKey);

            // The internal slip takes the fixed hall mode constant. Customer receipts follow the
            // configured split mode.
            string customerMode = internalRestaurantSlip
                ? MelroliaPrintCenterService.FrontReceiptModeHall
                : MelroliaPrintCenterService.GetCustomerSplitMode();
            // In category-window mode, successful stubs replace the full receipt. If Partition
            // yields no groups, the method returns false and the full receipt prints instead.
            if (string.Equals(customerMode, MelroliaPrintCenterService.FrontReceiptModeCategoryWindows, StringComparison.OrdinalIgnoreCase)
                && TryPrintUnifiedCategoryWindowStubs(order, lines))
                return;

            string templateMode = MelroliaPrintCenterService.GetDefaultRestaurantTemplateCode();
            // The internal slip always uses the smart 80mm report. Customer receipts use it only
            // when the default template is the mobile POS one, and otherwise use the legacy
            // layout.
            if (internalRestaurantSlip || string.Equals(templateMode, MelroliaPrintCenterService.TemplateMobilePos, StringComparison.OrdinalIgnoreCase))
            {
                using (XtraReport report = BuildSmartReceiptReport(order, lines, internalRestaurantSlip))
                {
                    MelroliaPrintCenterService.PrintOrPreview(
                        report,
                        PrintProfiles.StationFront,
                        null,
                        true);
                }
            }
            else
            {
                using (XtraReport report = BuildLegacyThermal80mmReport(order, lines))
                {
                    MelroliaPrintCenterService.PrintOrPreview(
                        report,
                        PrintProfiles.StationFront,
                        null,
                        true);
                }
            }

            // In category-block mode the full receipt prints first and the stubs follow. The stub
            // result is not checked here.
            if (string.Equals(customerMode, MelroliaPrintCenterService.FrontReceiptModeCategoryBlocks, StringComparison.OrdinalIgnoreCase))
                TryPrintUnifiedCategoryWindowStubs(order, lines);
        }

        /// <summary>
        /// برای هر گروه دسترسی، رسید جداگانه‌ای با قالب هوشمند ۸۰ میلی‌متری چاپ می‌کند.
        /// </summary>
        private static bool TryPrintUnifiedCategoryWindowStubs(
            RestaurantOrderInfo order,
            List<RestaurantOrderLine> lines)
        {
            // Returning false tells PrintLocked to fall back to the full receipt.
            if (order == null || lines == null || lines.Count == 0)
                return false;

            // Columns are added in the same order as the Rows.Add values below. Reordering one
            // without the other shifts values into the wrong columns.
            DataTable table = new DataTable(RalveDor.AppForms.Invoice.InvoiceRestaurantSnapshotSchema.PositionsTableName);
            table.Columns.Add(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.ItemUnitId, typeof(int));
            table.Columns.Add(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.AccessCategoryId, typeof(int));
            table.Columns.Add(RalveDor.AppForms.Invoice.InvoiceRestaurantSnapshotSchema.AccessGroupColumn, typeof(string));
            table.Columns.Add(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.ItemName, typeof(string));
            table.Columns.Add(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Qty, typeof(decimal));
            table.Columns.Add(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Price, typeof(decimal));
            table.Columns.Add(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Total, typeof(decimal));
            table.Columns.Add(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Notes, typeof(string));

            foreach (RestaurantOrderLine line in lines)
            {
                table.Rows.Add(
                    line.ItemUnitID,
                    line.CategoryID,
                    line.CategoryName ?? string.Empty,
                    line.ItemName ?? string.Empty,
                    line.Qty,
                    line.UnitPrice,
                    line.LineTotal,
                    line.Notes ?? string.Empty);
            }

            // The splitter decides the buckets from this table. Each bucket carries its own rows,
            // subtotal, window title and stub index out of the stub count.
            List<CategoryReceiptBucket> groups = MelroliaCategoryReceiptSplitter.Partition(table);
            if (groups.Count == 0)
                return false;

            bool customerShowPrices = MelroliaPrintCenterService.GetCustomerSplitShowPrices();
            // Takeaway maps to TakeAway, and Delivery and AppDelivery both map to Delivery. Every
            // other kind prints as Hall.
            RalveDor.AppForms.Invoice.InvoiceSaleMode saleMode = order.Kind == RestaurantOrderKind.Takeaway
                ? RalveDor.AppForms.Invoice.InvoiceSaleMode.TakeAway
                : order.Kind == RestaurantOrderKind.Delivery
                    ? RalveDor.AppForms.Invoice.InvoiceSaleMode.Delivery
                    : order.Kind == RestaurantOrderKind.AppDelivery
                        ? RalveDor.AppForms.Invoice.InvoiceSaleMode.Delivery
                        : RalveDor.AppForms.Invoice.InvoiceSaleMode.Hall;
            // An order counts as paid once it is linked to an invoice id.
            bool invoiceWasConfirmed = order.InvoiceID > 0L;
            // The remainder covers the whole order, not one stub. Example: lines totalling 500000
            // with a 50000 discount give 450000 on every unpaid stub, and a discount larger than
            // the total gives 0.
            decimal orderRemain = Math.Max(0m, lines.Sum(f => f.LineTotal) - order.DiscountAmount);

            foreach (CategoryReceiptBucket stub in groups)
            {
                // Total, Net and Paid use the stub's own subtotal, while Remaining uses the
                // order-wide remainder computed above.
                RalveDor.AppForms.Invoice.RestInvoicePrintContext headerCtx =
                    new RalveDor.AppForms.Invoice.RestInvoicePrintContext
                    {
                        InvoiceID = order.InvoiceID > 0L ? (int)order.InvoiceID : 0,
                        InvoiceCode = order.InvoiceID > 0L
                            ? order.InvoiceID.ToString()
                            : RalveDor.AppForms.Invoice.InvoicePrintHeaderText.RestaurantOrderPrefix + order.OrderID.ToString(),
                        InvoiceDate = order.CreatedAt > DateTime.MinValue ? order.CreatedAt : DateTime.Now,
                        CashierName = global::App.AppSettings2.Default?.CurrUserFullName ?? string.Empty,
                        CompanyName = GetPrintCompanyNameForReceipt(),
                        CompanyPhone = MelroliaCompanyIdentity.Phone ?? string.Empty,
                        CompanyAddress = MelroliaCompanyIdentity.Address ?? string.Empty,
                        SaleMode = saleMode,
                        TableNo = order.TableName ?? string.Empty,
                        DailyOrderNo = order.OrderID > 0L && order.OrderID <= int.MaxValue
                            ? (int?)Convert.ToInt32(order.OrderID)
                            : null,
                        Notes = order.Notes ?? string.Empty,
                        Total = stub.Subtotal,
                        Net = stub.Subtotal,
                        Paid = invoiceWasConfirmed ? stub.Subtotal : 0m,
                        Remaining = invoiceWasConfirmed ? 0m : orderRemain,
                        IsCategoryWindowStub = true,
                        WindowStubTitle = stub.WindowTitle,
                        WindowStubIndex = stub.StubIndex,
                        WindowStubCount = stub.TotalStubs,
                        WindowStubShowPrices = customerShowPrices,
                        InvoiceIsFullyPaid = invoiceWasConfirmed
                    };

                // A new report is built, printed and disposed for each stub, so each window gets
                // its own one-copy print job.
                using (RalveDor.AppReports.Report.RptRestaurantSmart80mm stubReport =
                    new RalveDor.AppReports.Report.RptRestaurantSmart80mm(false))
                {
                    stubReport.BindData(stub.ItemsTable, headerCtx);
                    MelroliaPrintCenterService.PrintOrPreview(
                        stubReport,
                        PrintProfiles.StationFront,
                        new MelroliaPrintOverrides
                        {
                            ForcePreview = false,
                            PreserveReportPaper = true,
                            Copies = 1
                        });
                }
            }

            // True only after every bucket has been sent. An exception from a print escapes to
            // PrintLocked instead.
            return true;
        }

        /// <summary>
        /// Builds the smart 80mm receipt from the order lines and header context. The caller owns
        /// the returned report and must dispose it.
        /// </summary>
        private static XtraReport BuildSmartReceiptReport(RestaurantOrderInfo order, List<RestaurantOrderLine> lines, bool internalRestaurantSlip)
        {
            DataTable table = new DataTable(RalveDor.AppForms.Invoice.InvoiceRestaurantSnapshotSchema.PositionsTableName);
            table.Columns.Add(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.ItemName, typeof(string));
            table.Columns.Add(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Qty, typeof(decimal));
            table.Columns.Add(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Price, typeof(decimal));
            table.Columns.Add(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Total, typeof(decimal));
            table.Columns.Add(RalveDor.AppForms.Invoice.InvoicePosLineTableColumns.Notes, typeof(string));

            decimal total = 0m;
            foreach (RestaurantOrderLine line in lines)
            {
                // The total is summed from the line totals here. It is not read from the order.
                total += line.LineTotal;
                table.Rows.Add(
                    line.ItemName ?? string.Empty,
                    line.Qty,
                    line.UnitPrice,
                    line.LineTotal,
                    line.Notes ?? string.Empty);
            }

            RalveDor.AppForms.Invoice.InvoiceSaleMode saleMode = order.Kind == RestaurantOrderKind.Takeaway
                ? RalveDor.AppForms.Invoice.InvoiceSaleMode.TakeAway
                : order.Kind == RestaurantOrderKind.Delivery
                    ? RalveDor.AppForms.Invoice.InvoiceSaleMode.Delivery
                    : order.Kind == RestaurantOrderKind.AppDelivery
                        ? RalveDor.AppForms.Invoice.InvoiceSaleMode.Delivery
                        : RalveDor.AppForms.Invoice.InvoiceSaleMode.Hall;
            decimal discount = order.DiscountAmount;
            // Net never goes below zero. Example: a total of 120000 with a discount of 150000
            // prints a net of 0.
            decimal net = Math.Max(0m, total - discount);

            // With an invoice id the receipt shows the net as paid and nothing remaining. Without
            // one it shows nothing paid and the whole net remaining.
            RalveDor.AppForms.Invoice.RestInvoicePrintContext headerCtx =
                new RalveDor.AppForms.Invoice.RestInvoicePrintContext
                {
                    InvoiceID = order.InvoiceID > 0L ? (int)order.InvoiceID : 0,
                    InvoiceCode = order.InvoiceID > 0L
                        ? order.InvoiceID.ToString()
                        : RalveDor.AppForms.Invoice.InvoicePrintHeaderText.RestaurantOrderPrefix + order.OrderID.ToString(),
                    InvoiceDate = order.CreatedAt > DateTime.MinValue ? order.CreatedAt : DateTime.Now,
                    CashierName = global::App.AppSettings2.Default?.CurrUserFullName ?? string.Empty,
                    CompanyName = GetPrintCompanyNameForReceipt(),
                    CompanyPhone = MelroliaCompanyIdentity.Phone ?? string.Empty,
                    CompanyAddress = MelroliaCompanyIdentity.Address ?? string.Empty,
                    SaleMode = saleMode,
                    TableNo = order.TableName ?? string.Empty,
                    DailyOrderNo = order.OrderID > 0L && order.OrderID <= int.MaxValue
                        ? (int?)Convert.ToInt32(order.OrderID)
                        : null,
                    OrderCustomerName = order.CustomerName ?? string.Empty,
                    CustomerName = order.CustomerName ?? string.Empty,
                    OrderCustomerPhone = order.CustomerPhone ?? string.Empty,
                    CustomerPhone = order.CustomerPhone ?? string.Empty,
                    OrderCustomerAddress = order.DeliveryAddress ?? string.Empty,
                    CustomerAddress = order.DeliveryAddress ?? string.Empty,
                    Notes = order.Notes ?? string.Empty,
                    Total = total,
                    Discount = discount,
                    Net = net,
                    Paid = order.InvoiceID > 0L ? net : 0m,
                    Remaining = order.InvoiceID > 0L ? 0m : net,
                    IsRestaurantInternalSlip = internalRestaurantSlip
                };

            // The constructor flag and IsRestaurantInternalSlip in the context both carry the
            // internal-slip choice.
            RalveDor.AppReports.Report.RptRestaurantSmart80mm report =
                new RalveDor.AppReports.Report.RptRestaurantSmart80mm(internalRestaurantSlip);
            report.BindData(table, headerCtx);
            return report;
        }

        /// <summary>
        /// Hand-laid customer receipt using the same page geometry as the kitchen ticket. The
        /// caller disposes the returned report.
        /// </summary>
        private static XtraReport BuildLegacyThermal80mmReport(RestaurantOrderInfo order, List<RestaurantOrderLine> lines)
        {
            XtraReport report = new XtraReport
            {
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom,
                PageWidth = (int)PageWidth,
                PageHeight = 3000,
                RollPaper = true,
                Margins = new System.Drawing.Printing.Margins(6, 6, (int)Margin, (int)Margin),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                RightToLeftLayout = RightToLeftLayout.Yes
            };

            // A zero-height band with no padding. The helpers place every control at absolute y
            // offsets inside it.
            DetailBand detail = new DetailBand { HeightF = 0f, Padding = new PaddingInfo(0, 0, 0, 0) };
            report.Bands.Add(detail);

            float contentWidth = 295f;
            float y = 0f;
            y = AddText(detail, contentWidth, y, GetPrintCompanyNameForReceipt(), 16f, true, TextAlignment.MiddleCenter);
            y = AddText(detail, contentWidth, y, MelroliaReceiptPaymentStubText.CustomerPaidSubtitle, 11f, false, TextAlignment.MiddleCenter);

            // Dine-in with a table shows the table. Other orders show the kind title plus the
            // customer name when there is one.
            string kindTitle = order.Kind == RestaurantOrderKind.DineIn && order.TableName.Length > 0
                ? "زمان: " + order.TableName
                : order.KindTitle + (order.CustomerName.Length > 0 ? " | " + order.CustomerName : string.Empty);
            y = AddLineWithAmount(
                detail,
                contentWidth,
                y,
                kindTitle,
                "شناسه سفارش: " + order.OrderID.ToString(),
                11.5f,
                true);
            // Date and time come from the current clock at print time, not from order.CreatedAt.
            string orderDateLabel = DateTime.Now.ToString("yyyy/MM/dd");
            string orderTimeLabel = DateTime.Now.ToString("HH:mm:ss");
            y = AddLineWithAmount(
                detail,
                contentWidth,
                y,
                orderDateLabel,
                orderTimeLabel,
                10f,
                false);
            if (!string.IsNullOrWhiteSpace(order.CustomerPhone))
                y = AddText(detail, contentWidth, y, "تلفن: " + order.CustomerPhone, 10.5f, false, TextAlignment.MiddleRight);
            if (!string.IsNullOrWhiteSpace(order.DeliveryAddress))
                y = AddText(detail, contentWidth, y, "نشانی تحویل: " + order.DeliveryAddress, 10.5f, false, TextAlignment.MiddleRight);

            y = AddDivider(detail, contentWidth, y);
            decimal total = 0m;
            // Each line takes two rows: the name with the line total, then an indented quantity ×
            // unit price. Example: Qty 1.50 at 85000 prints as "1.5 × 85,000", using the current
            // culture's digit grouping.
            foreach (RestaurantOrderLine line in lines)
            {
                total += line.LineTotal;
                y = AddLineWithAmount(
                    detail,
                    contentWidth,
                    y,
                    line.ItemName,
                    line.LineTotal.ToString("N0"),
                    11.5f,
                    true);
                y = AddText(detail, contentWidth, y, "    " + line.Qty.ToString("0.##") + " × " + line.UnitPrice.ToString("N0"), 9.5f, false, TextAlignment.MiddleRight);
            }

            y = AddDivider(detail, contentWidth, y);
            // Appearance options are loaded on every call, so a change applies to the next
            // receipt.
            RalveDor.Classes.MelroliaInvoicePrintAppearanceOptions appearance = RalveDor.Classes.MelroliaInvoicePrintAppearanceStore.Load();
            decimal discount = order.DiscountAmount;
            // The subtotal and discount rows print only when the option is on and the discount is
            // positive. DiscountKind 1 also shows the percentage value.
            if (appearance.ShowInvoiceDiscount && discount > 0m)
            {
                y = AddLineWithAmount(detail, contentWidth, y, "هزینه اضافی / جمع سفارش: ", total.ToString("N0"), 11f, false);
                string discountRow = order.DiscountKind == 1
                    ? "تخفیف فروشنده (" + order.DiscountValue.ToString("0.##") + "٪): "
                    : "تخفیف فروشنده:";
                y = AddLineWithAmount(detail, contentWidth, y, discountRow, "−" + discount.ToString("N0"), 11f, false);
            }

            // The final amount always prints, clamped at zero in the same way as the smart
            // receipt's net.
            y = AddLineWithAmount(detail, contentWidth, y, "مبلغ نهایی پرداخت توسط مصرف کننده: ", Math.Max(0m, total - discount).ToString("N0"), 15f, true);
            if (appearance.ShowContactInfo)
            {
                string receiptPhone = MelroliaCompanyIdentity.Phone;
                if (!string.IsNullOrWhiteSpace(receiptPhone))
                    y = AddText(detail, contentWidth, y, "تلفن: " + receiptPhone, 10f, false, TextAlignment.MiddleCenter);
            }
            y = AddDivider(detail, contentWidth, y);
            // The last AddText's returned offset is not needed because nothing follows it.
            AddText(detail, contentWidth, y, "انتباه: رسید و تراکنش و پارچه های ضدعفونی مجزا می باشد", 11f, true, TextAlignment.MiddleCenter);

            return report;
        }

        /// <summary>
        /// Never returns blank. An empty name or a failure reading the company identity gives the
        /// fixed fallback name, and a failure is logged.
        /// </summary>
        private static string GetPrintCompanyNameForReceipt()
        {
            try
            {
                string name = MelroliaCompanyIdentity.Name;
                return string.IsNullOrWhiteSpace(name) ? "رستوران نمونه" : name.Trim();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "company", null, "RalveDor — قالب چاپگر هایز پس گمنی", "برنامه‌بندی سامانه بردارگری ۸۰±ام در هایز", null, null, null, MelroliaErrorSeverity.Error);
                return "رستوران نمونه";
            }
        }

        /// <summary>
        /// Returns the trimmed setting value, or null when the key is missing, the value is DBNull,
        /// or the query throws.
        /// </summary>
        private static string TryGetFrontDeskWifiPasswordFromSetting()
        {
            try
            {
                DatabaseAccess db = new DatabaseAccess();
                object o = db.ExecuteScalar(
                    "SELECT SETTING_VALUE FROM melrolia_setting WHERE SETTING_KEY = 'Restaurant.FrontDeskWiFiPassword' LIMIT 1",
                    null);
                return o == null || o == DBNull.Value ? null : Convert.ToString(o)?.Trim();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A non-blank printer name sends the ticket straight to that printer. Otherwise
        /// EnsureProfilePrinter runs first and the kitchen profile's printer is used.
        /// </summary>
        private static void Print(RestaurantOrderInfo order, List<RestaurantOrderLine> lines, string sectionTitle, string printerName, bool hasSentLines = false)
        {
            using (XtraReport report = BuildReport(order, lines, sectionTitle, hasSentLines))
            {
                if (!string.IsNullOrWhiteSpace(printerName))
                {
                    // The station printer goes in as an override, so the stored kitchen profile is
                    // not changed.
                    MelroliaPrintCenterService.PrintOrPreview(
                        report,
                        PrintProfiles.StationKitchen,
                        new MelroliaPrintOverrides
                        {
                            ForcePreview = false,
                            PreserveReportPaper = true,
                            PrinterName = printerName.Trim(),
                            Copies = 1
                        });
                    return;
                }

                // Copies the saved kitchen printer setting into the profile only if the profile
                // has no printer yet.
                EnsureProfilePrinter(PrintProfiles.StationKitchen, PrinterSettingKey);
                MelroliaPrintCenterService.PrintOrPreview(
                    report,
                    PrintProfiles.StationKitchen,
                    new MelroliaPrintOverrides
                    {
                        ForcePreview = false,
                        PreserveReportPaper = true,
                        Copies = 1
                    });
            }
        }

        /// <summary>
        /// Only fills a missing printer and never replaces one already set on the profile.
        /// </summary>
        private static void EnsureProfilePrinter(string profile, string settingKey)
        {
            try
            {
                PrintConfig current = PrintProfiles.TryGetProfile(profile);
                if (current != null && !string.IsNullOrWhiteSpace(current.PrinterName))
                    return;

                string savedPrinter = MelroliaSettingsService.GetString(settingKey, null);
                if (string.IsNullOrWhiteSpace(savedPrinter))
                    return;

                // An existing config is reused so its other settings are kept when only the
                // printer name is filled in.
                PrintConfig config = current ?? new PrintConfig();
                config.PrinterName = savedPrinter.Trim();
                PrintProfiles.SetProfile(profile, config);
            }
            catch (Exception)
            {
                // اگر تنظیمات قدیمی/مشکل دار بودند، چاپگر انتخاب شده نباید چاپ را متوقف کند.
            }
        }

        /// <summary>
        /// Builds the kitchen ticket: a title, order identity, contact details, time, then one row
        /// per line with optional notes, order notes, and a footer.
        /// </summary>
        private static XtraReport BuildReport(RestaurantOrderInfo order, List<RestaurantOrderLine> lines, string sectionTitle = null, bool hasSentLines = false)
        {
            XtraReport report = new XtraReport
            {
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom,
                PageWidth = (int)PageWidth,
                PageHeight = 3000,
                RollPaper = true,
                Margins = new System.Drawing.Printing.Margins(6, 6, (int)Margin, (int)Margin),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                RightToLeftLayout = RightToLeftLayout.Yes
            };

            DetailBand detail = new DetailBand { HeightF = 0f, Padding = new PaddingInfo(0, 0, 0, 0) };
            report.Bands.Add(detail);

            float contentWidth = 295f;
            float y = 0f;

            // Without a section title the ticket has the plain kitchen heading. With one, the
            // trimmed title is appended.
            string title = string.IsNullOrWhiteSpace(sectionTitle)
                ? "*** آشپزخانه ***"
                : "*** آشپزخانه — «" + sectionTitle.Trim();
            // Marks a ticket sent for an order that already has lines printed outside this
            // selection.
            if (hasSentLines)
                title += " (اصلاح سفارش)";
                
            y = AddText(detail, contentWidth, y, title, 15f, true, TextAlignment.MiddleCenter);

            string tableLabel = (order.TableName ?? string.Empty).Trim();
            // Strips the literal table prefix and any separators around it. Example: "میز - 7"
            // becomes " - 7" after Substring, and then "7" after Trim.
            if (tableLabel.StartsWith("میز", StringComparison.OrdinalIgnoreCase))
                tableLabel = tableLabel.Substring("میز".Length).Trim(' ', ':', '-');

            // Uses the stripped table label for dine-in orders. Other orders fall back to the kind
            // title plus the trimmed customer name.
            string kindTitle = order.Kind == RestaurantOrderKind.DineIn && tableLabel.Length > 0
                ? "زمان " + tableLabel
                : string.Concat(order.KindTitle, !string.IsNullOrWhiteSpace(order.CustomerName) ? " | " + order.CustomerName.Trim() : string.Empty);
            y = AddText(detail, contentWidth, y, "ارائه شماره سفارش  " + order.OrderID.ToString() + "  " + kindTitle, 13.5f, true, TextAlignment.MiddleCenter);
            if (!string.IsNullOrWhiteSpace(order.CustomerPhone))
                y = AddText(detail, contentWidth, y, "تلفن: " + order.CustomerPhone, 11f, false, TextAlignment.MiddleCenter);
            if (!string.IsNullOrWhiteSpace(order.DeliveryAddress))
                y = AddText(detail, contentWidth, y, "نشانی تحویل: " + order.DeliveryAddress, 11.5f, true, TextAlignment.MiddleRight);
            
            // The timestamp is the print time, so a reprint shows a new time.
            y = AddText(detail, contentWidth, y, DateTime.Now.ToString("yyyy/MM/dd  HH:mm:ss"), 10f, false, TextAlignment.MiddleCenter);
            y = AddDivider(detail, contentWidth, y);

            foreach (RestaurantOrderLine line in lines)
            {
                // The cleaned name is printed, with the raw name kept when cleaning leaves it
                // blank.
                string kitchenLineTitle = RalveDor.AppForms.Invoice.InvoicePrintableItemNormalizer.CleanTechnicalCompositionAffixes(line.ItemName);
                if (string.IsNullOrWhiteSpace(kitchenLineTitle))
                    kitchenLineTitle = line.ItemName;
                y = AddText(detail, contentWidth, y, line.Qty.ToString("0.##") + " × " + kitchenLineTitle, 13f, true, TextAlignment.MiddleRight);
                if (!string.IsNullOrWhiteSpace(line.Notes))
                    y = AddText(detail, contentWidth, y, "نکته: " + line.Notes, 11f, false, TextAlignment.MiddleRight);
            }

            // The order-notes block and its divider appear only when there are notes.
            if (!string.IsNullOrWhiteSpace(order.Notes))
            {
                y = AddDivider(detail, contentWidth, y);
                y = AddText(detail, contentWidth, y, "نکات سفارش: " + order.Notes, 11.5f, true, TextAlignment.MiddleRight);
            }

            y = AddDivider(detail, contentWidth, y);
            AddText(detail, contentWidth, y, "پرداخت: از صندوق", 9f, false, TextAlignment.MiddleCenter);
            return report;
        }

        /// <summary>
        /// Adds one full-width wrapping label at (Margin, y) and returns the next y. The step is
        /// fontSize × 2.1 plus 2. Example: 15pt gives 31.5 + 2 = 33.5.
        /// </summary>
        private static float AddText(DetailBand detail, float width, float y, string text, float fontSize, bool bold, TextAlignment alignment)
        {
            XRLabel label = new XRLabel
            {
                Text = text,
                WidthF = width,
                LocationF = new PointF(Margin, y),
                Font = new Font("Vazirmatn", fontSize, bold ? FontStyle.Bold : FontStyle.Regular),
                TextAlignment = alignment,
                WordWrap = true,
                CanGrow = true,
                HeightF = fontSize * 2.1f
            };

            detail.Controls.Add(label);
            return y + label.HeightF + 2f;
        }

        /// <summary>
        /// Splits the row into an amount column on the left and a text column on the right. With
        /// width 295, leftW = max(70, 94.4) = 94.4, the text label is 196.6 wide at x 106.4, and
        /// the amount sits at x 8.
        /// </summary>
        private static float AddLineWithAmount(DetailBand detail, float width, float y, string right, string left, float fontSize, bool bold)
        {
            float leftW = Math.Max(70f, width * 0.32f);
            XRLabel lbl = new XRLabel
            {
                Text = right,
                WidthF = width - leftW - 4f,
                LocationF = new PointF(Margin + leftW + 4f, y),
                Font = new Font("Vazirmatn", fontSize, bold ? FontStyle.Bold : FontStyle.Regular),
                TextAlignment = TextAlignment.MiddleRight,
                WordWrap = true,
                CanGrow = true,
                HeightF = fontSize * 2.1f
            };

            // The amount does not wrap, so long figures stay on one line within the left column.
            XRLabel amt = new XRLabel
            {
                Text = left,
                WidthF = leftW,
                LocationF = new PointF(Margin, y),
                Font = new Font("Vazirmatn", fontSize, bold ? FontStyle.Bold : FontStyle.Regular),
                TextAlignment = TextAlignment.MiddleLeft,
                WordWrap = false,
                HeightF = fontSize * 2.1f
            };

            detail.Controls.Add(lbl);
            detail.Controls.Add(amt);
            // Both labels have the same height here, so the step is fontSize × 2.1 plus 2.
            // Example: 11.5pt gives 26.15.
            return y + Math.Max(lbl.HeightF, amt.HeightF) + 2f;
        }

        private static float AddDivider(DetailBand detail, float width, float y)
        {
            XRLine line = new XRLine
            {
                WidthF = width,
                HeightF = 6f,
                LocationF = new PointF(Margin, y + 2f),
                LineStyle = DevExpress.Drawing.DXDashStyle.Dash
            };
            detail.Controls.Add(line);
            return y + 10f;
        }
    }
}
