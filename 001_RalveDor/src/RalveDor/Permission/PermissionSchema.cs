/*
 * Defines a set of boolean permission flags for each form and moves it between database rows,
 * in-memory records and an editable grid. A single ordered table pairs each flag name with a
 * setter. A case-insensitive map built from that table lets callers set flags by name, and the
 * same table yields the canonical list of names. Records are loaded with ApplyDataRowToRecord and
 * given catalog metadata through ApplyMetadata. NormalizeRows then collapses them into one record
 * per catalog key, OR-merging duplicates and padding keys that have no row. SplitGeneral and
 * SplitDocuments divide those rows between two grids built by ConfigureGrid, whose document
 * columns are trimmed by the current business type.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;

namespace RalveDor.Permission
{
    /// <summary>
    /// Holds only static data and helpers. The tables below are built once by static initializers
    /// and shared by every caller, so a change to an array element is seen everywhere.
    /// </summary>
    public static class PermissionSchema
    {
        /// <summary>
        /// GrantAllFlags treats names starting with this prefix, matched ordinally and
        /// case-sensitively, as supervisor-approval requirements and clears them instead of setting
        /// them.
        /// </summary>
        private const string RequireSupervisorPrefix = "RequireSupervisor";

        // ---- Flag writers: field name -> setter on a PermissionRecord ----

        private static KeyValuePair<string, Action<PermissionRecord, bool>> Entry(string fieldName, Action<PermissionRecord, bool> writer)
        {
            // Pairs a field name with its setter so the table below reads as a plain list of
            // entries.
            return new KeyValuePair<string, Action<PermissionRecord, bool>>(fieldName, writer);
        }

        /// <summary>
        /// Copies FlagWritersOrdered into a lookup with case-insensitive keys, so "canview" and
        /// "CanView" find the same setter. This works only because the FlagWriters initializer that
        /// calls it is declared after that array. Static field initializers run in textual order,
        /// so moving FlagWriters above the array would make this loop see null and fail type
        /// initialization.
        /// </summary>
        private static Dictionary<string, Action<PermissionRecord, bool>> BuildFlagWriters()
        {
            Dictionary<string, Action<PermissionRecord, bool>> map = new Dictionary<string, Action<PermissionRecord, bool>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Action<PermissionRecord, bool>> kv in FlagWritersOrdered)
            {
                // Uses indexer assignment rather than Add, so a repeated name keeps the last
                // setter instead of throwing.
                map[kv.Key] = kv.Value;
            }
            return map;
        }

        /// <summary>
        /// All boolean field names with their writers, in canonical order
        /// (used by <see cref="AllBooleanFieldNames"/>).
        /// </summary>
        private static readonly KeyValuePair<string, Action<PermissionRecord, bool>>[] FlagWritersOrdered =
        {
            Entry("CanView", delegate(PermissionRecord z, bool v) { z.CanView = v; }),
            Entry("CanAdd", delegate(PermissionRecord z, bool v) { z.CanAdd = v; }),
            Entry("CanEdit", delegate(PermissionRecord z, bool v) { z.CanEdit = v; }),
            Entry("CanDelete", delegate(PermissionRecord z, bool v) { z.CanDelete = v; }),
            Entry("CanPrint", delegate(PermissionRecord z, bool v) { z.CanPrint = v; }),
            Entry("CanReprint", delegate(PermissionRecord z, bool v) { z.CanReprint = v; }),
            Entry("CanExport", delegate(PermissionRecord z, bool v) { z.CanExport = v; }),
            Entry("CanApprove", delegate(PermissionRecord z, bool v) { z.CanApprove = v; }),
            Entry("CanClosePeriod", delegate(PermissionRecord z, bool v) { z.CanClosePeriod = v; }),
            Entry("CanSellCash", delegate(PermissionRecord z, bool v) { z.CanSellCash = v; }),
            Entry("CanSellPartial", delegate(PermissionRecord z, bool v) { z.CanSellPartial = v; }),
            Entry("CanSellCredit", delegate(PermissionRecord z, bool v) { z.CanSellCredit = v; }),
            Entry("CanSellDelivery", delegate(PermissionRecord z, bool v) { z.CanSellDelivery = v; }),
            Entry("CanBackdate", delegate(PermissionRecord z, bool v) { z.CanBackdate = v; }),
            Entry("CanChangeInvoiceCode", delegate(PermissionRecord z, bool v) { z.CanChangeInvoiceCode = v; }),
            Entry("CanDiscount", delegate(PermissionRecord z, bool v) { z.CanDiscount = v; }),
            Entry("CanDiscountHeader", delegate(PermissionRecord z, bool v) { z.CanDiscountHeader = v; }),
            Entry("CanDiscountLine", delegate(PermissionRecord z, bool v) { z.CanDiscountLine = v; }),
            Entry("CanSetExpenses", delegate(PermissionRecord z, bool v) { z.CanSetExpenses = v; }),
            Entry("CanSetAdditions", delegate(PermissionRecord z, bool v) { z.CanSetAdditions = v; }),
            Entry("CanSetTax", delegate(PermissionRecord z, bool v) { z.CanSetTax = v; }),
            Entry("CanAllocateExpenses", delegate(PermissionRecord z, bool v) { z.CanAllocateExpenses = v; }),
            Entry("CanChangePrice", delegate(PermissionRecord z, bool v) { z.CanChangePrice = v; }),
            Entry("CanSellBelowCost", delegate(PermissionRecord z, bool v) { z.CanSellBelowCost = v; }),
            Entry("CanExceedCreditLimit", delegate(PermissionRecord z, bool v) { z.CanExceedCreditLimit = v; }),
            Entry("RequireSupervisorHighDisc", delegate(PermissionRecord z, bool v) { z.RequireSupervisorHighDisc = v; }),
            Entry("RequireSupervisorCreditOver", delegate(PermissionRecord z, bool v) { z.RequireSupervisorCreditOver = v; }),
            Entry("RequireSupervisorEdit", delegate(PermissionRecord z, bool v) { z.RequireSupervisorEdit = v; }),
            Entry("RequireSupervisorNavigate", delegate(PermissionRecord z, bool v) { z.RequireSupervisorNavigate = v; }),
            Entry("RequireSupervisorChangePayType", delegate(PermissionRecord z, bool v) { z.RequireSupervisorChangePayType = v; }),
            Entry("RequireSupervisorChangeCustomer", delegate(PermissionRecord z, bool v) { z.RequireSupervisorChangeCustomer = v; }),
            Entry("RequireSupervisorBelowCost", delegate(PermissionRecord z, bool v) { z.RequireSupervisorBelowCost = v; }),
            Entry("RequireSupervisorChangePrice", delegate(PermissionRecord z, bool v) { z.RequireSupervisorChangePrice = v; }),
            Entry("CanSellNegativeStock", delegate(PermissionRecord z, bool v) { z.CanSellNegativeStock = v; }),
            Entry("CanViewCost", delegate(PermissionRecord z, bool v) { z.CanViewCost = v; }),
            Entry("CanViewProfit", delegate(PermissionRecord z, bool v) { z.CanViewProfit = v; }),
            Entry("CanDeleteInvoiceLine", delegate(PermissionRecord z, bool v) { z.CanDeleteInvoiceLine = v; }),
            Entry("CanChangePayTypeAfterSave", delegate(PermissionRecord z, bool v) { z.CanChangePayTypeAfterSave = v; }),
            Entry("CanChangeCustomerAfterSave", delegate(PermissionRecord z, bool v) { z.CanChangeCustomerAfterSave = v; }),
            Entry("CanGift", delegate(PermissionRecord z, bool v) { z.CanGift = v; }),
            Entry("CanConvertQuotation", delegate(PermissionRecord z, bool v) { z.CanConvertQuotation = v; }),
            Entry("CanPost", delegate(PermissionRecord z, bool v) { z.CanPost = v; }),
            Entry("CanUnpost", delegate(PermissionRecord z, bool v) { z.CanUnpost = v; }),
            Entry("CanVoid", delegate(PermissionRecord z, bool v) { z.CanVoid = v; }),
            Entry("CanNavigate", delegate(PermissionRecord z, bool v) { z.CanNavigate = v; }),
            Entry("CanChangeCashAccount", delegate(PermissionRecord z, bool v) { z.CanChangeCashAccount = v; }),
            Entry("CanViewDashboardData", delegate(PermissionRecord z, bool v) { z.CanViewDashboardData = v; }),
            Entry("CanUseForeignCurrency", delegate(PermissionRecord z, bool v) { z.CanUseForeignCurrency = v; }),
            Entry("CanOverrideExchangeRate", delegate(PermissionRecord z, bool v) { z.CanOverrideExchangeRate = v; }),
            Entry("CanOpenCashDrawer", delegate(PermissionRecord z, bool v) { z.CanOpenCashDrawer = v; }),
            Entry("CanChangeCostCenter", delegate(PermissionRecord z, bool v) { z.CanChangeCostCenter = v; }),
        };

        /// <summary>
        /// Name-to-setter lookup used by SetFlags.
        /// </summary>
        private static readonly Dictionary<string, Action<PermissionRecord, bool>> FlagWriters = BuildFlagWriters();

        /// <summary>All boolean permission flag names in canonical order.</summary>
        public static readonly string[] AllBooleanFieldNames = BuildAllBooleanFieldNames();

        /// <summary>
        /// Copies the keys of FlagWritersOrdered in order, so this public list stays in step with
        /// the setter table. A flag added there appears here with no further edit. Like
        /// FlagWriters, its initializer depends on being declared after FlagWritersOrdered.
        /// </summary>
        private static string[] BuildAllBooleanFieldNames()
        {
            string[] names = new string[FlagWritersOrdered.Length];
            for (int i = 0; i < FlagWritersOrdered.Length; i++)
            {
                names[i] = FlagWritersOrdered[i].Key;
            }
            return names;
        }

        /// <summary>Permission columns for the general (non-document) area.</summary>
        public static readonly PermissionColumnDefinition[] GeneralColumns =
        {
            new PermissionColumnDefinition("CanView", "عرض", 110),
            new PermissionColumnDefinition("CanAdd", "إضافة", 110),
            new PermissionColumnDefinition("CanEdit", "تعديل", 110),
            new PermissionColumnDefinition("CanDelete", "حذف", 110),
            new PermissionColumnDefinition("CanPrint", "طباعة", 110),
            new PermissionColumnDefinition("CanExport", "استيراد/تصدير", 110),
            new PermissionColumnDefinition("CanNavigate", "تنقل", 125),
            new PermissionColumnDefinition("CanChangeCashAccount", "تغيير الصندوق", 145),
            new PermissionColumnDefinition("CanChangeCostCenter", "تغيير مركز التكلفة", 135),
            new PermissionColumnDefinition("CanUseForeignCurrency", "عملة أجنبية", 110),
            new PermissionColumnDefinition("CanOverrideExchangeRate", "تجاوز سعر الصرف", 130),
            new PermissionColumnDefinition("CanViewDashboardData", "لوحة تحكم", 125),
            new PermissionColumnDefinition("CanApprove", "اعتماد", 110),
            new PermissionColumnDefinition("CanClosePeriod", "إقفال الفترة", 105),
        };

        /// <summary>
        /// Returns a new array filtered from DocumentColumns, keeping its order. The three
        /// business-type checks are read once per call, so the result reflects the settings at call
        /// time. Trace: with delivery and POS visible but inventory hidden, the five
        /// inventory-linked columns drop and 43 of the 48 columns remain. With all three hidden, 41
        /// remain.
        /// </summary>
        public static PermissionColumnDefinition[] GetDocumentColumnsForCurrentBusinessType()
        {
            bool deliveryVisible = MelroliaBusinessTypeService.IsDeliverySaleModeVisible();
            bool posVisible = MelroliaBusinessTypeService.IsPosVisible();
            bool inventoryVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            return DocumentColumns.Where(delegate (PermissionColumnDefinition c)
            {
                // Drops a null slot here, because reading FieldName on it would throw further on.
                if (c == null) return false;
                // The comparison is ordinal, so only the exact spelling of the field name matches.
                // Any other spelling falls through to the default and stays visible.
                if (string.Equals(c.FieldName, "CanSellDelivery", StringComparison.Ordinal)) return deliveryVisible;
                if (string.Equals(c.FieldName, "CanOpenCashDrawer", StringComparison.Ordinal)) return posVisible;
                // These five columns share one switch: they appear only when inventory and
                // warehouses are visible.
                if (string.Equals(c.FieldName, "CanSellBelowCost", StringComparison.Ordinal)
                    || string.Equals(c.FieldName, "RequireSupervisorBelowCost", StringComparison.Ordinal)
                    || string.Equals(c.FieldName, "CanSellNegativeStock", StringComparison.Ordinal)
                    || string.Equals(c.FieldName, "CanViewCost", StringComparison.Ordinal)
                    || string.Equals(c.FieldName, "CanGift", StringComparison.Ordinal))
                    return inventoryVisible;
                // Any column not named above is kept.
                return true;
            }).ToArray();
        }

        /// <summary>Full permission column set for the documents area.</summary>
        public static readonly PermissionColumnDefinition[] DocumentColumns =
        {
            new PermissionColumnDefinition("CanView", "عرض", 110),
            new PermissionColumnDefinition("CanAdd", "إضافة", 110),
            new PermissionColumnDefinition("CanEdit", "تعديل", 110),
            new PermissionColumnDefinition("CanDelete", "حذف", 110),
            new PermissionColumnDefinition("CanPrint", "طباعة", 110),
            new PermissionColumnDefinition("CanReprint", "إعادة الطباعة", 120),
            new PermissionColumnDefinition("CanExport", "استيراد/تصدير", 110),
            new PermissionColumnDefinition("CanNavigate", "تنقل", 125),
            new PermissionColumnDefinition("CanChangeCashAccount", "تغيير الصندوق", 145),
            new PermissionColumnDefinition("CanChangeCostCenter", "تغيير مركز التكلفة", 135),
            new PermissionColumnDefinition("CanUseForeignCurrency", "عملة أجنبية", 110),
            new PermissionColumnDefinition("CanOverrideExchangeRate", "تجاوز سعر الصرف", 130),
            new PermissionColumnDefinition("CanSellCash", "بيع كاش", 110),
            new PermissionColumnDefinition("CanSellPartial", "بيع آجل جزئي", 110),
            new PermissionColumnDefinition("CanSellCredit", "بيع آجل كامل", 110),
            new PermissionColumnDefinition("CanSellDelivery", "بيع توصيل", 110),
            new PermissionColumnDefinition("CanBackdate", "تاريخ سابق", 110),
            new PermissionColumnDefinition("CanChangeInvoiceCode", "تغيير كود المستند", 115),
            new PermissionColumnDefinition("CanDiscountHeader", "خصم على الفاتورة", 115),
            new PermissionColumnDefinition("CanDiscountLine", "خصم على البند", 115),
            new PermissionColumnDefinition("CanChangePrice", "تعديل سعر البيع", 110),
            new PermissionColumnDefinition("CanSetExpenses", "مصاريف إضافية", 120),
            new PermissionColumnDefinition("CanSetAdditions", "إضافات / رسوم", 120),
            new PermissionColumnDefinition("CanSetTax", "نسبة الضريبة", 120),
            new PermissionColumnDefinition("CanAllocateExpenses", "توزيع المصاريف", 120),
            new PermissionColumnDefinition("CanSellBelowCost", "بيع بخسارة", 130),
            new PermissionColumnDefinition("CanSellNegativeStock", "سحب بدون مخزون", 125),
            new PermissionColumnDefinition("CanExceedCreditLimit", "تجاوز حد الائتمان", 130),
            new PermissionColumnDefinition("RequireSupervisorHighDisc", "موافقة خصم عالٍ", 140),
            new PermissionColumnDefinition("RequireSupervisorCreditOver", "موافقة تجاوز الائتمان", 150),
            new PermissionColumnDefinition("RequireSupervisorEdit", "موافقة سند مرحّل", 145),
            new PermissionColumnDefinition("RequireSupervisorNavigate", "موافقة التنقل", 145),
            new PermissionColumnDefinition("RequireSupervisorChangePayType", "موافقة تغيير نوع الدفع", 145),
            new PermissionColumnDefinition("RequireSupervisorChangeCustomer", "موافقة تغيير العميل", 150),
            new PermissionColumnDefinition("RequireSupervisorBelowCost", "موافقة البيع بخسارة", 170),
            new PermissionColumnDefinition("RequireSupervisorChangePrice", "موافقة تغيير السعر", 150),
            new PermissionColumnDefinition("CanViewCost", "عرض التكلفة", 110),
            new PermissionColumnDefinition("CanViewProfit", "عرض الربح", 110),
            new PermissionColumnDefinition("CanGift", "هبة", 110),
            new PermissionColumnDefinition("CanDeleteInvoiceLine", "حذف بند من الفاتورة", 110),
            new PermissionColumnDefinition("CanChangePayTypeAfterSave", "تغيير نوع الدفع", 180),
            new PermissionColumnDefinition("CanChangeCustomerAfterSave", "تغيير نوع الحساب", 165),
            new PermissionColumnDefinition("CanConvertQuotation", "تحويل العرض", 120),
            new PermissionColumnDefinition("CanPost", "ترحيل", 110),
            new PermissionColumnDefinition("CanUnpost", "إلغاء الترحيل", 110),
            new PermissionColumnDefinition("CanVoid", "تلف / إتلاف", 110),
            new PermissionColumnDefinition("CanClosePeriod", "إقفال الفترة", 105),
            new PermissionColumnDefinition("CanOpenCashDrawer", "فتح جارور الكاشير", 120),
        };

        // ---- Record helpers ----

        public static PermissionRecord CreateRecord(int ownerId, PermissionCatalogEntry entry)
        {
            // A null entry gives empty FormName, Group and Title instead of throwing. Flags and
            // limits keep whatever defaults PermissionRecord gives them.
            return new PermissionRecord
            {
                UserID = ownerId,
                FormName = entry?.FormName ?? string.Empty,
                Group = entry?.Group ?? string.Empty,
                Title = entry?.Title ?? string.Empty
            };
        }

        public static PermissionRecord CreateRecord(int ownerId, string key)
        {
            // Resolves the key through AppFormsCatalog.GetOrCreate, so the metadata comes from the
            // catalog entry rather than from the raw string passed in.
            return CreateRecord(ownerId, AppFormsCatalog.GetOrCreate(key));
        }

        /// <summary>
        /// Overwrites FormName, Group and Title from the catalog, so a record whose FormName was
        /// spelled differently ends up with the catalog's FormName. Flags are left alone.
        /// </summary>
        public static void ApplyMetadata(PermissionRecord record)
        {
            if (record == null)
            {
                return;
            }

            // NormalizeKey decides what counts as blank; a whitespace-only result is handled the
            // same as an empty one.
            string normalized = AppFormsCatalog.NormalizeKey(record.FormName);
            // A blank key clears all three text fields, so no stale metadata from an earlier key
            // survives.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                record.FormName = string.Empty;
                record.Group = string.Empty;
                record.Title = string.Empty;
                return;
            }

            // The normalized key is passed to the catalog, so one spelling per form is used for
            // the lookup.
            PermissionCatalogEntry entry = AppFormsCatalog.GetOrCreate(normalized);
            record.FormName = entry.FormName;
            record.Group = entry.Group;
            record.Title = entry.Title;
        }

        /// <summary>
        /// Fills a record from one database row. UserID and FormName are taken only when the column
        /// exists and is not DBNull; otherwise the record keeps its current values. Metadata is
        /// then refreshed from the catalog before the flags are read, so Group and Title follow the
        /// row's FormName.
        /// </summary>
        public static void ApplyDataRowToRecord(DataRow row, PermissionRecord record)
        {
            if (row == null || record == null)
            {
                return;
            }

            if (row.Table.Columns.Contains("UserID") && row["UserID"] != DBNull.Value)
            {
                // Convert.ToInt32 accepts any numeric column type; a non-numeric value throws
                // here.
                record.UserID = Convert.ToInt32(row["UserID"]);
            }

            if (row.Table.Columns.Contains("FormName") && row["FormName"] != DBNull.Value)
            {
                // DBNull was excluded above, so the fallback to the existing FormName applies only
                // if ToString returns null.
                record.FormName = row["FormName"]?.ToString() ?? record.FormName;
            }

            // Must run after FormName is read from the row. Called earlier, it would attach
            // metadata for the record's previous key.
            ApplyMetadata(record);

            // Overwrites every flag: a column that is absent from the row or holds DBNull sets its
            // flag to false, so a partial query clears the flags it did not select. Only the
            // booleans, UserID and FormName come from the row. Numeric limits such as
            // MaxDiscountPctLine are left as they were.
            record.CanView = ReadFlag(row, "CanView");
            record.CanAdd = ReadFlag(row, "CanAdd");
            record.CanEdit = ReadFlag(row, "CanEdit");
            record.CanDelete = ReadFlag(row, "CanDelete");
            record.CanPrint = ReadFlag(row, "CanPrint");
            record.CanReprint = ReadFlag(row, "CanReprint");
            record.CanExport = ReadFlag(row, "CanExport");
            record.CanApprove = ReadFlag(row, "CanApprove");
            record.CanClosePeriod = ReadFlag(row, "CanClosePeriod");
            record.CanSellCash = ReadFlag(row, "CanSellCash");
            record.CanSellPartial = ReadFlag(row, "CanSellPartial");
            record.CanSellCredit = ReadFlag(row, "CanSellCredit");
            record.CanSellDelivery = ReadFlag(row, "CanSellDelivery");
            record.CanBackdate = ReadFlag(row, "CanBackdate");
            record.CanChangeInvoiceCode = ReadFlag(row, "CanChangeInvoiceCode");
            record.CanDiscount = ReadFlag(row, "CanDiscount");
            record.CanDiscountHeader = ReadFlag(row, "CanDiscountHeader");
            record.CanDiscountLine = ReadFlag(row, "CanDiscountLine");
            record.CanSetExpenses = ReadFlag(row, "CanSetExpenses");
            record.CanSetAdditions = ReadFlag(row, "CanSetAdditions");
            record.CanSetTax = ReadFlag(row, "CanSetTax");
            record.CanAllocateExpenses = ReadFlag(row, "CanAllocateExpenses");
            record.CanChangePrice = ReadFlag(row, "CanChangePrice");
            record.CanSellBelowCost = ReadFlag(row, "CanSellBelowCost");
            record.CanExceedCreditLimit = ReadFlag(row, "CanExceedCreditLimit");
            record.RequireSupervisorHighDisc = ReadFlag(row, "RequireSupervisorHighDisc");
            record.RequireSupervisorCreditOver = ReadFlag(row, "RequireSupervisorCreditOver");
            record.RequireSupervisorEdit = ReadFlag(row, "RequireSupervisorEdit");
            record.RequireSupervisorNavigate = ReadFlag(row, "RequireSupervisorNavigate");
            record.RequireSupervisorChangePayType = ReadFlag(row, "RequireSupervisorChangePayType");
            record.RequireSupervisorChangeCustomer = ReadFlag(row, "RequireSupervisorChangeCustomer");
            record.RequireSupervisorBelowCost = ReadFlag(row, "RequireSupervisorBelowCost");
            record.RequireSupervisorChangePrice = ReadFlag(row, "RequireSupervisorChangePrice");
            record.CanSellNegativeStock = ReadFlag(row, "CanSellNegativeStock");
            record.CanViewCost = ReadFlag(row, "CanViewCost");
            record.CanViewProfit = ReadFlag(row, "CanViewProfit");
            record.CanDeleteInvoiceLine = ReadFlag(row, "CanDeleteInvoiceLine");
            record.CanChangePayTypeAfterSave = ReadFlag(row, "CanChangePayTypeAfterSave");
            record.CanChangeCustomerAfterSave = ReadFlag(row, "CanChangeCustomerAfterSave");
            record.CanGift = ReadFlag(row, "CanGift");
            record.CanConvertQuotation = ReadFlag(row, "CanConvertQuotation");
            record.CanPost = ReadFlag(row, "CanPost");
            record.CanUnpost = ReadFlag(row, "CanUnpost");
            record.CanVoid = ReadFlag(row, "CanVoid");
            record.CanNavigate = ReadFlag(row, "CanNavigate");
            record.CanChangeCashAccount = ReadFlag(row, "CanChangeCashAccount");
            record.CanViewDashboardData = ReadFlag(row, "CanViewDashboardData");
            record.CanUseForeignCurrency = ReadFlag(row, "CanUseForeignCurrency");
            record.CanOverrideExchangeRate = ReadFlag(row, "CanOverrideExchangeRate");
            record.CanOpenCashDrawer = ReadFlag(row, "CanOpenCashDrawer");
            record.CanChangeCostCenter = ReadFlag(row, "CanChangeCostCenter");
        }

        /// <summary>
        /// Returns a new record with the same text fields, boolean flags and numeric limits, so
        /// later merges into the copy cannot change the source. A null source gives null.
        /// </summary>
        public static PermissionRecord Clone(PermissionRecord source)
        {
            if (source == null)
            {
                return null;
            }

            return new PermissionRecord
            {
                UserID = source.UserID,
                FormName = source.FormName,
                Group = source.Group,
                Title = source.Title,
                CanView = source.CanView,
                CanAdd = source.CanAdd,
                CanEdit = source.CanEdit,
                CanDelete = source.CanDelete,
                CanPrint = source.CanPrint,
                CanReprint = source.CanReprint,
                CanExport = source.CanExport,
                CanApprove = source.CanApprove,
                CanClosePeriod = source.CanClosePeriod,
                CanSellCash = source.CanSellCash,
                CanSellPartial = source.CanSellPartial,
                CanSellCredit = source.CanSellCredit,
                CanSellDelivery = source.CanSellDelivery,
                CanBackdate = source.CanBackdate,
                CanChangeInvoiceCode = source.CanChangeInvoiceCode,
                CanDiscount = source.CanDiscount,
                CanDiscountHeader = source.CanDiscountHeader,
                CanDiscountLine = source.CanDiscountLine,
                CanSetExpenses = source.CanSetExpenses,
                CanSetAdditions = source.CanSetAdditions,
                CanSetTax = source.CanSetTax,
                CanAllocateExpenses = source.CanAllocateExpenses,
                CanChangePrice = source.CanChangePrice,
                CanSellBelowCost = source.CanSellBelowCost,
                CanExceedCreditLimit = source.CanExceedCreditLimit,
                RequireSupervisorHighDisc = source.RequireSupervisorHighDisc,
                RequireSupervisorCreditOver = source.RequireSupervisorCreditOver,
                RequireSupervisorEdit = source.RequireSupervisorEdit,
                RequireSupervisorNavigate = source.RequireSupervisorNavigate,
                RequireSupervisorChangePayType = source.RequireSupervisorChangePayType,
                RequireSupervisorChangeCustomer = source.RequireSupervisorChangeCustomer,
                RequireSupervisorBelowCost = source.RequireSupervisorBelowCost,
                RequireSupervisorChangePrice = source.RequireSupervisorChangePrice,
                CanSellNegativeStock = source.CanSellNegativeStock,
                CanViewCost = source.CanViewCost,
                CanViewProfit = source.CanViewProfit,
                CanDeleteInvoiceLine = source.CanDeleteInvoiceLine,
                CanChangePayTypeAfterSave = source.CanChangePayTypeAfterSave,
                CanChangeCustomerAfterSave = source.CanChangeCustomerAfterSave,
                CanGift = source.CanGift,
                CanConvertQuotation = source.CanConvertQuotation,
                CanPost = source.CanPost,
                CanUnpost = source.CanUnpost,
                CanVoid = source.CanVoid,
                CanNavigate = source.CanNavigate,
                CanChangeCashAccount = source.CanChangeCashAccount,
                CanViewDashboardData = source.CanViewDashboardData,
                CanUseForeignCurrency = source.CanUseForeignCurrency,
                CanOverrideExchangeRate = source.CanOverrideExchangeRate,
                CanOpenCashDrawer = source.CanOpenCashDrawer,
                CanChangeCostCenter = source.CanChangeCostCenter,
                MaxDiscountPctLine = source.MaxDiscountPctLine,
                MaxDiscountPctInvoice = source.MaxDiscountPctInvoice,
                MaxPriceChangePct = source.MaxPriceChangePct,
                MaxExpensesPct = source.MaxExpensesPct,
                MaxGiftValuePct = source.MaxGiftValuePct,
                BackdateMaxDays = source.BackdateMaxDays,
                EditLockMinutes = source.EditLockMinutes
            };
        }

        /// <summary>
        /// Widens target to the union of both records: each flag ends true if either side had it
        /// true, and no flag is turned off. Text fields and numeric limits on target are not
        /// touched. Example: target CanView=true, CanEdit=false merged with source CanView=false,
        /// CanEdit=true leaves target with both true.
        /// </summary>
        public static void Merge(PermissionRecord target, PermissionRecord source)
        {
            if (target == null || source == null)
            {
                return;
            }

            target.CanView |= source.CanView;
            target.CanAdd |= source.CanAdd;
            target.CanEdit |= source.CanEdit;
            target.CanDelete |= source.CanDelete;
            target.CanPrint |= source.CanPrint;
            target.CanReprint |= source.CanReprint;
            target.CanExport |= source.CanExport;
            target.CanApprove |= source.CanApprove;
            target.CanClosePeriod |= source.CanClosePeriod;
            target.CanSellCash |= source.CanSellCash;
            target.CanSellPartial |= source.CanSellPartial;
            target.CanSellCredit |= source.CanSellCredit;
            target.CanSellDelivery |= source.CanSellDelivery;
            target.CanBackdate |= source.CanBackdate;
            target.CanChangeInvoiceCode |= source.CanChangeInvoiceCode;
            target.CanDiscount |= source.CanDiscount;
            target.CanDiscountHeader |= source.CanDiscountHeader;
            target.CanDiscountLine |= source.CanDiscountLine;
            target.CanSetExpenses |= source.CanSetExpenses;
            target.CanSetAdditions |= source.CanSetAdditions;
            target.CanSetTax |= source.CanSetTax;
            target.CanAllocateExpenses |= source.CanAllocateExpenses;
            target.CanChangePrice |= source.CanChangePrice;
            target.CanSellBelowCost |= source.CanSellBelowCost;
            target.CanExceedCreditLimit |= source.CanExceedCreditLimit;
            // The supervisor-requirement flags are ORed as well, so if either record demands
            // approval the merged record demands it.
            target.RequireSupervisorHighDisc |= source.RequireSupervisorHighDisc;
            target.RequireSupervisorCreditOver |= source.RequireSupervisorCreditOver;
            target.RequireSupervisorEdit |= source.RequireSupervisorEdit;
            target.RequireSupervisorNavigate |= source.RequireSupervisorNavigate;
            target.RequireSupervisorChangePayType |= source.RequireSupervisorChangePayType;
            target.RequireSupervisorChangeCustomer |= source.RequireSupervisorChangeCustomer;
            target.RequireSupervisorBelowCost |= source.RequireSupervisorBelowCost;
            target.RequireSupervisorChangePrice |= source.RequireSupervisorChangePrice;
            target.CanSellNegativeStock |= source.CanSellNegativeStock;
            target.CanViewCost |= source.CanViewCost;
            target.CanViewProfit |= source.CanViewProfit;
            target.CanDeleteInvoiceLine |= source.CanDeleteInvoiceLine;
            target.CanChangePayTypeAfterSave |= source.CanChangePayTypeAfterSave;
            target.CanChangeCustomerAfterSave |= source.CanChangeCustomerAfterSave;
            target.CanGift |= source.CanGift;
            target.CanConvertQuotation |= source.CanConvertQuotation;
            target.CanPost |= source.CanPost;
            target.CanUnpost |= source.CanUnpost;
            target.CanVoid |= source.CanVoid;
            target.CanNavigate |= source.CanNavigate;
            target.CanChangeCashAccount |= source.CanChangeCashAccount;
            target.CanViewDashboardData |= source.CanViewDashboardData;
            target.CanUseForeignCurrency |= source.CanUseForeignCurrency;
            target.CanOverrideExchangeRate |= source.CanOverrideExchangeRate;
            target.CanOpenCashDrawer |= source.CanOpenCashDrawer;
            target.CanChangeCostCenter |= source.CanChangeCostCenter;
        }

        /// <summary>
        /// Builds one record per catalog key for ownerId. Each non-null input row is renamed to its
        /// normalized key, re-owned and given catalog metadata in place, so the caller's objects
        /// change. The first row for a key is cloned into the result, and later rows with the same
        /// key, compared case-insensitively, are ORed into that clone. Catalog entries with no row
        /// get a fresh record, and the list is ordered by area, group order, group name and title.
        /// </summary>
        public static List<PermissionRecord> NormalizeRows(IEnumerable<PermissionRecord> rows, int ownerId)
        {
            // Case-insensitive keys collapse rows whose names differ only in letter case.
            Dictionary<string, PermissionRecord> byKey = new Dictionary<string, PermissionRecord>(StringComparer.OrdinalIgnoreCase);

            // A null sequence is treated as empty, which yields a list made only of padded catalog
            // entries.
            foreach (PermissionRecord row in rows ?? Enumerable.Empty<PermissionRecord>())
            {
                if (row == null)
                {
                    continue;
                }

                string key = AppFormsCatalog.NormalizeKey(row.FormName);
                // Rows with a blank normalized key or a hidden permission key are dropped entirely
                // and never reach the result.
                if (string.IsNullOrWhiteSpace(key) || AppFormsCatalog.IsHiddenPermissionKey(row.FormName))
                {
                    continue;
                }

                row.FormName = key;
                row.UserID = ownerId;
                ApplyMetadata(row);

                PermissionRecord existing;
                if (!byKey.TryGetValue(key, out existing))
                {
                    // Stores a clone, so later Merge calls widen the copy and not the first
                    // caller-supplied row.
                    byKey[key] = Clone(row);
                }
                else
                {
                    // Numeric limits stay those of the first row for the key, because Merge copies
                    // only flags.
                    Merge(existing, row);
                }
            }

            // Pads the result so the grid lists every catalog screen, even one with no database
            // row. The lookup uses the entry's FormName as the catalog stores it.
            foreach (PermissionCatalogEntry entry in AppFormsCatalog.AllEntries)
            {
                if (!byKey.ContainsKey(entry.FormName))
                {
                    byKey[entry.FormName] = CreateRecord(ownerId, entry);
                }
            }

            // Area and GroupOrder are looked up again through GetOrCreate for each record. Group
            // and Title then break ties with a culture-aware, case-insensitive comparison.
            return byKey.Values
                .OrderBy(z => AppFormsCatalog.GetOrCreate(z.FormName).Area)
                .ThenBy(z => AppFormsCatalog.GetOrCreate(z.FormName).GroupOrder)
                .ThenBy(z => z.Group, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(z => z.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Lazily keeps rows outside the documents area, skipping nulls, hidden keys and keys that
        /// normalize to blank. Because the filter is deferred, later changes to the source show up
        /// when the result is enumerated. A null sequence throws when Where is called.
        /// </summary>
        public static IEnumerable<PermissionRecord> SplitGeneral(IEnumerable<PermissionRecord> rows)
        {
            return rows.Where(z => z != null
                && !AppFormsCatalog.IsHiddenPermissionKey(z.FormName)
                && !string.IsNullOrWhiteSpace(AppFormsCatalog.NormalizeKey(z.FormName))
                && !AppFormsCatalog.IsDocumentsArea(z.FormName));
        }

        /// <summary>
        /// Same filter as SplitGeneral with the area test inverted, so a row with a usable, visible
        /// key lands in exactly one of the two.
        /// </summary>
        public static IEnumerable<PermissionRecord> SplitDocuments(IEnumerable<PermissionRecord> rows)
        {
            return rows.Where(z => z != null
                && !AppFormsCatalog.IsHiddenPermissionKey(z.FormName)
                && !string.IsNullOrWhiteSpace(AppFormsCatalog.NormalizeKey(z.FormName))
                && AppFormsCatalog.IsDocumentsArea(z.FormName));
        }

        // ---- Grid wiring ----

        public static void ConfigureGrid(GridView view, RepositoryItemCheckEdit repCheck, bool documentsArea)
        {
            // Ignores a null view. Otherwise the call clears and rebuilds all columns, so it can
            // be repeated on the same view without piling up columns.
            if (view == null)
            {
                return;
            }

            // Cells are editable but the set of rows is fixed, because the rows come from
            // NormalizeRows and not from the user.
            view.OptionsBehavior.Editable = true;
            view.OptionsBehavior.ReadOnly = false;
            view.OptionsBehavior.AllowAddRows = DefaultBoolean.False;
            view.OptionsBehavior.AllowDeleteRows = DefaultBoolean.False;

            view.OptionsFind.AlwaysVisible = true;
            view.OptionsFind.FindMode = FindMode.Always;
            view.OptionsFind.HighlightFindResults = true;
            view.OptionsFind.ClearFindOnClose = false;
            view.OptionsFind.FindNullPrompt = "ابحث عن اسم الصلاحية أو المجموعة...";
            // The find panel searches these three fields; FormName is listed here even though its
            // column is hidden below.
            view.OptionsFind.FindFilterColumns = "Title;Group;FormName";

            view.OptionsView.ShowAutoFilterRow = true;
            view.OptionsView.ShowGroupPanel = true;
            // Automatic width is off so the fixed widths from the column definitions hold and the
            // grid scrolls horizontally instead.
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.EnableAppearanceEvenRow = true;
            view.OptionsView.EnableAppearanceOddRow = true;
            view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;

            MelroliaUiPerformanceHelper.ApplyUnifiedGridFont(view);

            // Clearing first keeps repeated calls from stacking columns; without it each call
            // would add another copy of every column.
            view.Columns.Clear();

            // FormName stays bound as a column but is kept out of view and out of the
            // customization form.
            AddHiddenColumn(view, "FormName");

            // Group and Title use the readOnly overload, so only the flag columns accept edits.
            AddColumn(view, "Group", "المجموعة", 170, readOnly: true);
            AddColumn(view, "Title", "الشاشة", 240, readOnly: true);

            // The document set is recomputed from the business type on every call; the general set
            // is fixed.
            PermissionColumnDefinition[] columns = documentsArea ? GetDocumentColumnsForCurrentBusinessType() : GeneralColumns;
            foreach (PermissionColumnDefinition c in columns)
            {
                // All flag columns share the one repCheck editor, so any setting on it applies to
                // every flag cell.
                AddColumn(view, repCheck, c.FieldName, c.Caption, c.Width);
            }

            if (view.Columns["Group"] != null)
            {
                // GroupIndex 0 groups the rows by Group, and custom sort mode hands the ordering
                // of those groups to OnGroupColumnSort.
                view.Columns["Group"].GroupIndex = 0;
                view.Columns["Group"].SortMode = ColumnSortMode.Custom;
                // Unsubscribing first keeps exactly one subscription when ConfigureGrid runs again
                // on the same view; otherwise the handler would be attached once per call.
                view.CustomColumnSort -= OnGroupColumnSort;
                view.CustomColumnSort += OnGroupColumnSort;
                // Groups are expanded after the columns are in place, so every permission row is
                // visible at once.
                view.ExpandAllGroups();
            }
        }

        /// <summary>
        /// Orders Group values by the catalog's group order first, and by a culture-aware,
        /// case-insensitive name comparison only when the orders tie. Example: orders 2 and 5 give
        /// a negative result, so the first group sorts ahead; equal orders fall back to comparing
        /// the names. Null values compare as empty strings.
        /// </summary>
        private static void OnGroupColumnSort(object sender, CustomColumnSortEventArgs e)
        {
            // Events for any other column are left to the grid's default sort.
            if (e == null || e.Column == null || !string.Equals(e.Column.FieldName, "Group", StringComparison.Ordinal))
            {
                return;
            }

            string left = e.Value1?.ToString() ?? string.Empty;
            string right = e.Value2?.ToString() ?? string.Empty;
            int leftOrder = AppFormsCatalog.GroupOrderOf(left);
            int rightOrder = AppFormsCatalog.GroupOrderOf(right);
            e.Result = leftOrder != rightOrder
                ? leftOrder.CompareTo(rightOrder)
                : string.Compare(left, right, StringComparison.CurrentCultureIgnoreCase);
            // Handled must be set, or the grid ignores Result and sorts by its own rules.
            e.Handled = true;
        }

        /// <summary>
        /// Sets each named flag to value through the case-insensitive setter map. A null name is
        /// looked up as an empty string, and any unknown name throws InvalidOperationException.
        /// Names are applied in order with no rollback: for {"CanView", "Bogus"}, CanView is
        /// already set when the exception is thrown. A null row is ignored, and a null name list
        /// does nothing.
        /// </summary>
        public static void SetFlags(PermissionRecord row, IEnumerable<string> fieldNames, bool value)
        {
            if (row == null)
            {
                return;
            }

            foreach (string field in fieldNames ?? Enumerable.Empty<string>())
            {
                Action<PermissionRecord, bool> writer;
                if (!FlagWriters.TryGetValue(field ?? string.Empty, out writer))
                {
                    throw new InvalidOperationException("الحقل " + (field ?? string.Empty) + " غير معروف في PermissionSchema.");
                }
                writer(row, value);
            }
        }

        /// <summary>
        /// Turns every permission on and every supervisor requirement off, driven by
        /// FlagWritersOrdered so a flag added there is covered automatically. With the current
        /// table, 43 flags become true and the 8 RequireSupervisor flags become false. Numeric
        /// limits and text fields are untouched.
        /// </summary>
        public static void GrantAllFlags(PermissionRecord row)
        {
            if (row == null)
            {
                return;
            }

            foreach (KeyValuePair<string, Action<PermissionRecord, bool>> writer in FlagWritersOrdered)
            {
                // Ordinal StartsWith, so only names that begin with the prefix in exactly this
                // capitalization count as supervisor flags.
                bool isSupervisor = writer.Key.StartsWith(RequireSupervisorPrefix, StringComparison.Ordinal);
                writer.Value(row, !isSupervisor);
            }
        }

        /// <summary>
        /// Adds a bound but invisible column that users cannot edit or restore through the
        /// customization form.
        /// </summary>
        private static void AddHiddenColumn(GridView view, string fieldName)
        {
            GridColumn col = view.Columns.AddField(fieldName);
            col.Visible = false;
            col.OptionsColumn.ReadOnly = true;
            col.OptionsColumn.AllowEdit = false;
            col.OptionsColumn.ShowInCustomizationForm = false;
            col.VisibleIndex = -1;
        }

        /// <summary>
        /// Text column; readOnly both blocks the editor and marks the column read-only.
        /// </summary>
        private static void AddColumn(GridView view, string fieldName, string caption, int width, bool readOnly)
        {
            GridColumn col = view.Columns.AddVisible(fieldName, caption);
            col.Width = width;
            col.OptionsColumn.AllowEdit = !readOnly;
            col.OptionsColumn.ReadOnly = readOnly;
        }

        /// <summary>
        /// Flag column edited with the shared check editor, with its header and cells centered.
        /// </summary>
        private static void AddColumn(GridView view, RepositoryItemCheckEdit repCheck, string fieldName, string caption, int width)
        {
            GridColumn col = view.Columns.AddVisible(fieldName, caption);
            col.Width = width;
            col.ColumnEdit = repCheck;
            col.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
            col.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;
        }

        /// <summary>
        /// Returns false when the column is missing or holds DBNull; otherwise Convert.ToBoolean
        /// decides. A bool or a numeric 0 or 1 works. A string must read "True" or "False" in any
        /// letter case, and a string such as "1" throws FormatException.
        /// </summary>
        private static bool ReadFlag(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value && Convert.ToBoolean(row[column]);
        }
    }
}
