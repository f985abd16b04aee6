/*
 * Builds a table of active items whose computed on-hand stock is below their positive MinStock,
 * with the shortfall quantity and a unit price. It then opens a new purchase invoice form
 * preloaded with those rows and a dated note, so the user can review them before saving.
 * GenerateAndOpenPurchaseInvoice first checks view permission on FrmInvoicePro and an active
 * fiscal year, and stops with an information message when no item is short. Any exception is
 * logged, and the trace id is shown in the error dialog.
 */
using System;
using System.Data;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Permission;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Home;
using RalveDor.Models;

namespace RalveDor.AppClasses.Notifications
{
    /// <summary>
    /// توليد فاتورة مشتريات مسودة لجميع الأصناف ذات رصيد أقل من الحد الأدنى.
    /// </summary>
    public static class ReorderPurchaseInvoiceService
    {
        // يفتح فاتورة شراء ببنودها المحسوبة حتى يراجعها المستخدم قبل الحفظ.
        public static void GenerateAndOpenPurchaseInvoice(IWin32Window owner = null)
        {
            try
            {
                // Returns without any message from this method when the user may not view the
                // invoice form.
                if (!PermissionUI.EnsureCanView(typeof(FrmInvoicePro).Name, owner)) return;
                if (global::App.AppSettings2.Default.ActiveFiscalYearID <= 0)
                {
                    MessageBox.Show("لا توجد سنة مالية فعّالة.", "تحذير", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                System.Data.DataTable details = FetchLowStockItemsDetails();
                if (details == null || details.Rows.Count == 0)
                {
                    MessageBox.Show("لا توجد أصناف ذات رصيد أقل من الحد الأدنى حالياً.", "توليد فاتورة مشتريات", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The note carries today's date in yyyy-MM-dd form and starts with a space.
                string note = " مسودة تلقائية – أصناف تحت الحد الأدنى " + DateTime.Now.ToString("yyyy-MM-dd");

                // The form is created inside the factory passed to OpenByPolicy, and the lambda
                // captures details and note for it.
                MelroliaScreenHostPolicy.OpenByPolicy("RalveDor.AppForms.Invoice.FrmInvoicePro", () =>
                {
                    FrmInvoicePro frmInvoice = new FrmInvoicePro(DaqiqInvoiceTypes.Purchase, string.Empty);
                    frmInvoice.LoadPredefinedDetails(details, note);
                    return frmInvoice;
                }, owner, null);
            }
            catch (Exception ex)
            {
                string traceId = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Database, "NotificationService.GenerateAndOpenPurchaseInvoice", null, "ReorderPurchaseInvoice.Generate", "تعذر فتح فاتورة مشتريات مسودة.", null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(owner, "توليد فاتورة مشتريات", "تعذر فتح فاتورة مشتريات مسودة بسبب خطأ غير متوقع." + Environment.NewLine + MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر فتح فاتورة مشتريات مسودة.", MelroliaErrorCategory.Database) + (string.IsNullOrWhiteSpace(traceId) ? string.Empty : Environment.NewLine + "رقم التتبع: " + traceId), "ReorderPurchaseInvoiceService.GenerateAndOpenPurchaseInvoice", ex);
            }
        }

        /// <summary>
        /// Shortfall is MinStock minus on-hand: MinStock 10 with on-hand 4 gives 6, on-hand 10
        /// gives 0, and on-hand -2 gives 12. HAVING drops rows whose shortfall is not positive, so
        /// an item exactly at MinStock is left out here even though the notification center counts
        /// it as low. Items at zero stock or below are included.
        /// </summary>
        public static System.Data.DataTable FetchLowStockItemsDetails()
        {
            string sql =
                "SELECT itm.ItemName AS 'الصنف', " +
                "(COALESCE(itm.MinStock,0) - (" + MelroliaStockMovements.OnHandExpr("t", "itm") + ")) AS 'الكمية المطلوبة', " +
                "COALESCE(cts.ItemUntPrice1,0) AS 'سعر الوحدة' " +
                "FROM tbl_itemmasterfile itm " +
                "LEFT JOIN tbl_catsubcatitems cts ON itm.ItemID = cts.fldItemBarcodeRef " +
                "LEFT JOIN inventorytransaction t ON t.ItemID=itm.ItemID " +
                "WHERE COALESCE(itm.IsActive,1)=1 AND COALESCE(itm.IsDeleted,0)=0 " +
                "AND COALESCE(itm.MinStock,0)>0 " +
                "GROUP BY itm.ItemID, itm.ItemName, itm.MinStock, cts.ItemUntPrice1 " +
                "HAVING `الكمية المطلوبة`>0";
            using (DatabaseAccess db = new DatabaseAccess())
            {
                // GetData runs inside InConnection and dt is returned afterwards. The caller
                // treats a null or empty table as nothing to order.
                System.Data.DataTable dt = null; db.InConnection(() => { dt = db.GetData(sql); }); return dt;
            }
        }
    }
}
