/*
 * Connects the invoice form's restaurant-style order context and each item's resolved behavior to
 * the invoice detail rows. LoadOrderContext fills _orderContext from a saved invoice row.
 * RefreshDeliveryDetails pushes that context into the customer text boxes, the Resolve* helpers
 * prefer it over the invoice's own customer data, and FillPrintContext copies it into the print
 * context. When an item line changes, ApplyLineBehavior asks _invoiceBehaviorResolver for the
 * item's behavior, writes flags and the line kind to the row, and rebuilds the line's composition
 * usages in _pendingComponentsByLineNo, keyed by the line's DetailId. Expiry and batch handling
 * shows or hides the batch grid columns and blocks inbound invoices whose tracked lines lack a
 * valid expiry date, marshalling grid work onto the UI thread.
 */
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Acc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppClasses.SystemTools.Design;
using DevExpress.XtraGrid;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using System.Collections.Concurrent;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.Classes;
using DevExpress.XtraGrid.Views.Layout;
using DevExpress.Utils;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : XtraForm, IDaqiqGridLayoutOwner
    {
        /// <summary>
        /// Copies the sale mode, order details and caller-supplied type and note into a print
        /// context; a null context is ignored. The sale-mode labels are written in Arabic, English
        /// and Turkish and then mirrored into the order-type fields.
        /// </summary>
        private void FillPrintContext(Classes.InvoicePrintContext context, string explicitInvType = null, string explicitNote = null)
        {
            if (context == null)
            {
                return;
            }

            // Falls back to a freshly constructed context so printing still works when no order
            // context has been loaded.
            var orderContext = _orderContext ?? new InvoiceOrderContextData();
            var mode = orderContext.SaleMode;

            context.SaleModeID = (int)mode;
            context.SaleModeNameAr = GetSaleModeLabel(mode);
            context.SaleModeNameEn = RestInvoiceSaleModeHelper.ToEnglish(mode);
            context.SaleModeNameTr = RestInvoiceSaleModeHelper.ToTurkish(mode);

            // عندما يريد التقرير أن يستخدم حقل نوع الطلب نفسه فسيقرأ AR/EN/TR فقط.
            context.OrderTypeNameAr = context.SaleModeNameAr;
            context.OrderTypeNameEn = context.SaleModeNameEn;
            context.OrderTypeNameTr = context.SaleModeNameTr;

            // The table number is printed only for Hall orders with a positive table number, for
            // example 12 becomes "12"; every other case prints an empty string.
            context.TableNo = mode == InvoiceSaleMode.Hall && orderContext.TableNo > 0
                ? orderContext.TableNo.ToString(CultureInfo.InvariantCulture)
                : string.Empty;

            // The daily order number and business day are kept only while a restaurant sale mode
            // is active, and the daily number also needs NeedsDailyOrderNo; otherwise both stay
            // null.
            context.DailyOrderNo = IsRestaurantSaleModeActive(mode) && orderContext.NeedsDailyOrderNo ? orderContext.DailyOrderNo : null;
            context.BusinessDay = IsRestaurantSaleModeActive(mode) ? orderContext.BusinessDay : null;

            // Null customer fields become empty strings, so the report always receives a string.
            context.OrderCustomerName = orderContext.CustomerName ?? string.Empty;
            context.OrderCustomerPhone = orderContext.Phone ?? string.Empty;
            context.OrderCustomerAddress = orderContext.Address ?? string.Empty;
            context.OrderNotes = orderContext.OrderNotes ?? string.Empty;

            context.InvoiceNote = TrimText(explicitNote);
            context.InvoiceTypeName = explicitInvType ?? string.Empty;

            // A positive daily order number replaces PosNo, so DailyOrderNo 7 prints as "7";
            // otherwise PosNo keeps whatever the caller had already set.
            if (context.DailyOrderNo.HasValue && context.DailyOrderNo.Value > 0)
            {
                context.PosNo = context.DailyOrderNo.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// For Delivery or TakeAway orders with a non-blank context name, returns the trimmed
        /// context name. For any other mode, or when the context name is blank, it returns the
        /// passed-in value, or an empty string when that is null.
        /// </summary>
        private string ResolveCustomerName(string originalNote)
        {
            var orderContext = _orderContext ?? new InvoiceOrderContextData();
            if ((orderContext.SaleMode == InvoiceSaleMode.Delivery || orderContext.SaleMode == InvoiceSaleMode.TakeAway) &&
                !string.IsNullOrWhiteSpace(orderContext.CustomerName))
            {
                return orderContext.CustomerName.Trim();
            }

            return originalNote ?? string.Empty;
        }

        /// <summary>
        /// Same rule as ResolveCustomerName, applied to the phone: the context phone wins only for
        /// Delivery or TakeAway when it is non-blank.
        /// </summary>
        private string ResolveCustomerPhone(string originalPhone)
        {
            var orderContext = _orderContext ?? new InvoiceOrderContextData();
            if ((orderContext.SaleMode == InvoiceSaleMode.Delivery || orderContext.SaleMode == InvoiceSaleMode.TakeAway) &&
                !string.IsNullOrWhiteSpace(orderContext.Phone))
            {
                return orderContext.Phone.Trim();
            }

            return originalPhone ?? string.Empty;
        }

        /// <summary>
        /// Same rule as ResolveCustomerName, applied to the address.
        /// </summary>
        private string ResolveCustomerAddress(string originalAddress)
        {
            var orderContext = _orderContext ?? new InvoiceOrderContextData();
            if ((orderContext.SaleMode == InvoiceSaleMode.Delivery || orderContext.SaleMode == InvoiceSaleMode.TakeAway) &&
                !string.IsNullOrWhiteSpace(orderContext.Address))
            {
                return orderContext.Address.Trim();
            }

            return originalAddress ?? string.Empty;
        }

        /// <summary>
        /// Copies the order context's customer details into the header text boxes, and only for
        /// delivery-like contexts. The name is copied only when no account is selected or the name
        /// box is empty, so an account that is already picked keeps its name. Phone and address are
        /// overwritten whenever the context has them. For example, with account 15 selected and a
        /// name already shown, only the phone and address change.
        /// </summary>
        private void RefreshDeliveryDetails()
        {
            EnsureAdvancedInvoiceReady();

            if (!_orderContext.IsDeliveryLike)
            {
                return;
            }

            // An account counts as selected only when the lookup value is neither null nor DBNull
            // and converts to a positive id.
            var hasExistingCustomer = accountLookup?.EditValue != null &&
                                      accountLookup.EditValue != DBNull.Value &&
                                      SafeConvert.ToInt(accountLookup.EditValue) > 0;

            if (!string.IsNullOrWhiteSpace(_orderContext.CustomerName)
                && (!hasExistingCustomer || string.IsNullOrWhiteSpace(txtAccName.Text)))
            {
                txtAccName.Text = _orderContext.CustomerName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(_orderContext.Phone))
            {
                txtPhone.Text = _orderContext.Phone.Trim();
            }

            if (!string.IsNullOrWhiteSpace(_orderContext.Address))
            {
                txtAddress.Text = _orderContext.Address.Trim();
            }
        }

        /// <summary>
        /// Rebuilds _orderContext from a saved invoice row; a null row changes nothing. Each
        /// optional column updates its field only when present, so missing columns leave earlier
        /// values in place. The customer name, phone and address are always reassigned from the
        /// candidate columns in the order listed.
        /// </summary>
        private void LoadOrderContext(DataRow row)
        {
            if (row == null)
            {
                return;
            }

            EnsureAdvancedInvoiceReady();
            if (row.Table.Columns.Contains(OrderContextColumns.SaleMode))
            { _orderContext.SaleMode = (InvoiceSaleMode)ToIntOrZero(row[OrderContextColumns.SaleMode]); }
            if (row.Table.Columns.Contains(OrderContextColumns.DailyOrderNo))
            {
                // DBNull maps to null rather than 0, so a missing daily number stays
                // distinguishable from a stored value.
                _orderContext.DailyOrderNo = row[OrderContextColumns.DailyOrderNo] != DBNull.Value
                    ? (int?)ToIntOrZero(row[OrderContextColumns.DailyOrderNo])
                    : null;
            }

            if (row.Table.Columns.Contains(OrderContextColumns.BusinessDay))
            {
                _orderContext.BusinessDay = row[OrderContextColumns.BusinessDay] != DBNull.Value
                    ? (DateTime?)Convert.ToDateTime(row[OrderContextColumns.BusinessDay])
                    : null;
            }

            if (row.Table.Columns.Contains(OrderContextColumns.TableNo))
            {
                _orderContext.TableNo = ToIntOrZero(row[OrderContextColumns.TableNo]);
            }

            if (row.Table.Columns.Contains(OrderContextColumns.OrderNotes))
            {
                _orderContext.OrderNotes = Convert.ToString(row[OrderContextColumns.OrderNotes] ?? string.Empty);
            }

            _orderContext.CustomerName = GetFirstColumnText(row, new[] { OrderContextColumns.CustomerName, OrderContextColumns.AccName });
            _orderContext.Phone = GetFirstColumnText(row, new[] { OrderContextColumns.Phone, OrderContextColumns.AccPhone });
            _orderContext.Address = GetFirstColumnText(row, new[] { OrderContextColumns.Address, OrderContextColumns.AccAddress });

            // Fallback for rows that carry only sale_type: it runs only while the mode is still
            // Normal, and maps 3 to Delivery, 4 to Quotation and 5 to PurchaseOrder. Any other
            // value leaves the mode Normal.
            if (_orderContext.SaleMode == InvoiceSaleMode.Normal && row.Table.Columns.Contains("sale_type"))
            {
                var rawSaleType = ToIntOrZero(row["sale_type"]);
                if (rawSaleType == 3)
                {
                    _orderContext.SaleMode = InvoiceSaleMode.Delivery;
                }
                else if (rawSaleType == 4)
                {
                    _orderContext.SaleMode = InvoiceSaleMode.Quotation;
                }
                else if (rawSaleType == 5)
                {
                    _orderContext.SaleMode = InvoiceSaleMode.PurchaseOrder;
                }
            }

            // Runs after every field is set, so the sales-type lookup and the panels reflect the
            // final mode, including the sale_type fallback.
            RebindSalesTypeLookup();
            RefreshPanels();
        }

        /// <summary>
        /// Renumbers all lines through the persistence helper, then gives the row the next free
        /// DetailId if its own is not positive. Numbering happens first so that NextLineNumber
        /// works from the normalized numbers.
        /// </summary>
        private void AssignLineNumber(DataRow row)
        {
            EnsureAdvancedInvoiceReady();

            if (row == null)
            {
                return;
            }

            if (Lines == null)
            {
                return;
            }

            _invoiceAdvancedPersistence.NormalizeLineNumbers(Lines);
            if (row.Table.Columns.Contains(PosColumns.DetailId) && ToIntOrZero(row[PosColumns.DetailId]) <= 0)
            {
                row[PosColumns.DetailId] = NextLineNumber();
            }
        }

        /// <summary>
        /// Returns the highest DetailId among live rows plus one: rows 1, 2 and 5 give 6, and an
        /// empty table gives 1 through DefaultIfEmpty(0). It also returns 1 when there is no table
        /// or no DetailId column.
        /// </summary>
        private int NextLineNumber()
        {
            if (Lines == null || !Lines.Columns.Contains(PosColumns.DetailId))
            {
                return 1;
            }

            // Deleted and detached rows are skipped; reading the current values of a deleted
            // DataRow throws.
            return Lines.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached)
                .Select(r => SafeConvert.ToInt(r[PosColumns.DetailId]))
                .DefaultIfEmpty(0)
                .Max() + 1;
        }

        /// <summary>
        /// Applies the resolved behavior of the line's item unit to the row, then sets the
        /// composition flags, the line kind, the composition header, the cost center, the
        /// composition usages and, when asked, the batches. It does nothing without a row, without
        /// an item or when the resolver returns nothing. forceReset only controls the batch step at
        /// the end.
        /// </summary>
        private void ApplyLineBehavior(DataRow itemRow, bool forceReset)
        {
            if (itemRow == null)
            {
                return;
            }

            EnsureAdvancedInvoiceReady();

            // The item unit id comes from the unit-id field; a value of zero or less means no item
            // has been chosen yet.
            var itemId = ToIntOrZero(itemRow[Localization2.UiStrings.UnitIdField()]);
            if (itemId <= 0)
            {
                return;
            }

            var resolvedBehavior = _invoiceBehaviorResolver.Resolve(itemId);
            if (resolvedBehavior == null)
            {
                return;
            }

            // The invoice type comes from the type lookup, or 0 when it is unset; it drives the
            // packaging rule and the line kind below.
            var invoiceTypeId = SafeConvert.ToInt(LkpType.EditValue ?? 0);

            // Applied first, because the later steps read and overwrite columns on the same row.
            _invoiceAdvancedPersistence.ApplyResolvedBehavior(itemRow, resolvedBehavior);

            // Packaging material on an invoice type that is not purchase-priced has its price,
            // base quantity and total zeroed and is switched to unit-item quantity. A row is
            // skipped when the column named by Acc_PurchaseInvoicesDetailsFields.ItemId reads as
            // true. Each column is written only if it exists.
            if (resolvedBehavior.IsPackagingMaterial && !IsPurchasePricedType(invoiceTypeId))
            {
                var isPackagingLine = itemRow.Table.Columns.Contains(Acc_PurchaseInvoicesDetailsFields.ItemId)
                    && SafeConvert.ToBoolean(itemRow[Acc_PurchaseInvoicesDetailsFields.ItemId]);
                if (!isPackagingLine)
                {
                    if (itemRow.Table.Columns.Contains(PosColumns.UseUnitItemQty))
                    {
                        itemRow[PosColumns.UseUnitItemQty] = true;
                    }

                    if (itemRow.Table.Columns.Contains(Localization2.UiStrings.PriceField()))
                    {
                        itemRow[Localization2.UiStrings.PriceField()] = 0m;
                    }

                    if (itemRow.Table.Columns.Contains(Acc_PurchaseInvoicesDetailsFields.LineQtyBase))
                    {
                        itemRow[Acc_PurchaseInvoicesDetailsFields.LineQtyBase] = 0m;
                    }

                    if (itemRow.Table.Columns.Contains(Localization2.UiStrings.TotalField()))
                    {
                        itemRow[Localization2.UiStrings.TotalField()] = 0m;
                    }
                }
            }

            // Picker state read from the row: the selected quantity type, the composition type and
            // the chosen composition line, each 0 when its column is missing.
            var selectionMode = ToIntOrZero(itemRow.Table.Columns.Contains(PosColumns.SelectedQtyType) ? itemRow[PosColumns.SelectedQtyType] : (object)0);
            var compTypeRaw = itemRow.Table.Columns.Contains(PosColumns.CompositionType) ? ToIntOrZero(itemRow[PosColumns.CompositionType]) : 0;
            var compLineFromPicker = itemRow.Table.Columns.Contains(PosColumns.CompositionLineId)
                ? ToIntOrZero(itemRow[PosColumns.CompositionLineId])
                : 0;

            if (itemRow.Table.Columns.Contains(PosColumns.PoCompType))
            {
                // PoCompType becomes true when the picker or the row says type 1. It also becomes
                // true when no composition line was picked and the item is a service that has a
                // bundle but no recipe.
                itemRow[PosColumns.PoCompType] = selectionMode == 1 || compTypeRaw == 1
                    || (compLineFromPicker <= 0 && resolvedBehavior.IsService && resolvedBehavior.HasBundle && !resolvedBehavior.HasRecipe);
            }

            // PoItemCompType is recomputed only when a composition line was picked; otherwise its
            // existing value is kept.
            if (compLineFromPicker > 0 && itemRow.Table.Columns.Contains(PosColumns.PoItemCompType))
            {
                itemRow[PosColumns.PoItemCompType] = selectionMode == 2 || compTypeRaw == 2;
            }

            // LineKind is written without a Contains check, so the row's table must have that
            // column.
            itemRow[PosColumns.LineKind] = (int)resolvedBehavior.ResolveLineKind(invoiceTypeId, (InvoicePickerSelectionMode)selectionMode);

            // Runs before BuildCompositionUsages because it can write back CompositionType, which
            // that method reads.
            ApplyCompositionHeader(itemRow, resolvedBehavior);

            // The item's default cost center fills the header only when the item has one, the
            // form's cost-center scope is not locked, and no cost center is chosen yet. The first
            // such item therefore sets it, and later items do not replace it.
            if (resolvedBehavior.DefaultCostCenterID > 0 && !DaqiqCostCenterScope.IsLockedForForm(AppKeys.frmInvoicePro))
            {
                var currentCostCenterId = SafeConvert.ToInt(LkpCostCenter.EditValue ?? 0);
                if (currentCostCenterId <= 0)
                {
                    LkpCostCenter.EditValue = resolvedBehavior.DefaultCostCenterID; // مركز الكلفة من الصنف
                }
            }

            // Builds the usages after PoCompType and PoItemCompType are set, because
            // BuildCompositionUsages reads both flags.
            BuildCompositionUsages(itemRow, resolvedBehavior, invoiceTypeId);

            // Batch lines are reapplied only on a forced reset of an item that tracks expiry, so
            // ordinary edits keep the batches already entered.
            if (forceReset && resolvedBehavior.TracksExpiry)
            {
                ApplyLineBatches(itemRow, resolvedBehavior);
            }
        }

        /// <summary>
        /// For a row with a picked composition line, resolves that line's header and copies its
        /// display name, barcode and composition type into the row. When the row has no composition
        /// type, a selected quantity type of 1 or 2 stands in for it. The method returns early
        /// without a row, a behavior, a positive line id or a resolved header.
        /// </summary>
        private void ApplyCompositionHeader(DataRow itemRow,
            ResolvedInvoiceItemBehavior resolvedBehavior)
        {
            if (itemRow == null || resolvedBehavior == null || !itemRow.Table.Columns.Contains(PosColumns.CompositionLineId))
            {
                return;
            }

            var compositionLineId = ToIntOrZero(itemRow[PosColumns.CompositionLineId]);
            if (compositionLineId <= 0)
            {
                return;
            }

            var compType = itemRow.Table.Columns.Contains(PosColumns.CompositionType) ? ToIntOrZero(itemRow[PosColumns.CompositionType]) : 0;
            if (compType <= 0)
            {
                var qtyType = ToIntOrZero(itemRow.Table.Columns.Contains(PosColumns.SelectedQtyType) ? itemRow[PosColumns.SelectedQtyType] : (object)0);
                if (qtyType == 1)
                {
                    compType = 1;
                }
                else if (qtyType == 2)
                {
                    compType = 2;
                }
            }

            var compositionHeader = _invoiceBehaviorResolver.ResolveCompositionHeader(
                resolvedBehavior.ItemUnitID,
                compositionLineId,
                compType,
                false);
            if (compositionHeader == null)
            {
                return;
            }

            // A blank display name or barcode leaves the existing item code or barcode unchanged.
            var selectedVariantLabel = compositionHeader.DisplayName;
            if (!string.IsNullOrWhiteSpace(selectedVariantLabel) && itemRow.Table.Columns.Contains(Localization2.UiStrings.ItemCodeField()))
            {
                itemRow[Localization2.UiStrings.ItemCodeField()] = selectedVariantLabel;
            }

            if (!string.IsNullOrWhiteSpace(compositionHeader.SaleVariantBarcode) && itemRow.Table.Columns.Contains(PosColumns.Barcode))
            {
                itemRow[PosColumns.Barcode] = compositionHeader.SaleVariantBarcode;
            }

            // Overwrites the row's composition type with the header's value, even when that value
            // was derived from the quantity type above.
            if (itemRow.Table.Columns.Contains(PosColumns.CompositionType))
            {
                itemRow[PosColumns.CompositionType] = compositionHeader.CompositionType;
            }
        }

        /// <summary>
        /// Adds a usage in which the parent unit consumes itself, scaled by the output quantity.
        /// For example, qty 6 with outputQty 3 records 2, and a non-positive outputQty counts as 1.
        /// Nothing is added when the parent id or qty is not positive.
        /// </summary>
        private void AddCompositionUsage(List<InvoiceCompositionUsage> usages, int parentItemUnitId, int invoiceTypeId, int storeId, int detailId, int lineNo, decimal qty, decimal outputQty)
        {
            if (parentItemUnitId <= 0 || qty <= 0) return;
            var per = outputQty <= 0 ? 1m : outputQty;
            var q = qty / per;
            if (q <= 0) return;

            // The unit cost is resolved for the parent unit in the line's store.
            usages.Add(new InvoiceCompositionUsage
            {
                DetailID = detailId,
                LineNo = lineNo,
                ParentItemUnitID = parentItemUnitId,
                CompositionID = 0,
                CompositionType = 1,
                ComponentItemUnitID = parentItemUnitId,
                StoreID = storeId,
                Quantity = q,
                WastePct = 0m,
                UnitCost = _invoiceBehaviorResolver.ResolveCurrentUnitCost(parentItemUnitId, storeId),
                PricingMode = 0,
                LineDiscountPct = 0m,
                LineDiscountValue = 0m,
                IsFreeComponent = false,
                Notes = "وحدة"
            });
        }

        /// <summary>
        /// Recomputes the composition usages of one line and stores them under its DetailId. The
        /// row's table must contain PoCompType, StoreId, InvoiceDetailId and the quantity field,
        /// which are read without a Contains check. PoItemCompType is read the same way when type 1
        /// does not apply.
        /// </summary>
        private void BuildCompositionUsages(DataRow itemRow, ResolvedInvoiceItemBehavior resolvedBehavior, int invoiceTypeId)
        {
            var lineNo = ToIntOrZero(itemRow[PosColumns.DetailId]);
            if (lineNo <= 0)
            {
                return;
            }

            // Old usages are dropped first, so a line that no longer has an active composition
            // ends with no entry at all.
            _pendingComponentsByLineNo.Remove(lineNo);

            var compType = 0;

            var qtyType = ToIntOrZero(itemRow.Table.Columns.Contains(PosColumns.SelectedQtyType) ? itemRow[PosColumns.SelectedQtyType] : (object)0);
            var compTypeFlag = itemRow.Table.Columns.Contains(PosColumns.CompositionType) ? ToIntOrZero(itemRow[PosColumns.CompositionType]) : 0;

            // Type 1 takes precedence: if both type-1 and type-2 signals are present, the line is
            // treated as type 1.
            if (qtyType == 1 || compTypeFlag == 1 || ToBoolFlag(itemRow[PosColumns.PoCompType]))
            {
                compType = 1;
            }
            else if (qtyType == 2 || compTypeFlag == 2 || ToBoolFlag(itemRow[PosColumns.PoItemCompType]))
            {
                compType = 2;
            }

            if (compType == 0)
            {
                // لا يوجد تركيب نشط → نخرج بدون أي تركيب حتى لو كان الصنف نفسه Recipe/Set في metadata.
                return;
            }

            // The picked composition line id, or 0 when there is none, is passed so the resolver
            // can limit the lines it returns.
            var compositionLines = _invoiceBehaviorResolver.LoadCompositionLines(
                resolvedBehavior.ItemUnitID,
                compType,
                itemRow.Table.Columns.Contains(PosColumns.CompositionLineId) ? ToIntOrZero(itemRow[PosColumns.CompositionLineId]) : 0);

            // A missing or non-positive parent quantity is treated as 1, so component quantities
            // are still computed for a line that has no quantity yet.
            var parentQty = itemRow[Localization2.UiStrings.QuantityField()] == DBNull.Value ? 0m : Convert.ToDecimal(itemRow[Localization2.UiStrings.QuantityField()]);
            if (parentQty <= 0m)
            {
                parentQty = 1m;
            }

            var usages = new List<InvoiceCompositionUsage>();
            var storeId = ToIntOrZero(itemRow[PosColumns.StoreId]);
            // The output quantity comes from the first composition line, where a non-positive
            // value counts as 1; when there are no lines, the resolver supplies it for the unit
            // and type.
            var outputQty = compositionLines.Count > 0
                ? (compositionLines[0].OutputQty <= 0 ? 1m : compositionLines[0].OutputQty)
                : _invoiceBehaviorResolver.LoadCompositionOutputQty(resolvedBehavior.ItemUnitID, compType);

            // Type 1 also records the parent unit itself as a usage, ahead of its components.
            if (compType == 1)
            {
                AddCompositionUsage(usages, resolvedBehavior.ItemUnitID, invoiceTypeId, storeId, ToIntOrZero(itemRow[PosColumns.InvoiceDetailId]), lineNo, parentQty, outputQty);
            }

            foreach (var line in compositionLines)
            {
                var per = line.OutputQty <= 0 ? 1m : line.OutputQty;
                // Each component scales with the parent quantity and is then increased by its
                // waste percentage. For example, parent qty 2, line qty 3 and output 4 give 1.5,
                // and 10% waste raises that to 1.65.
                var qtyDirect = parentQty * line.Qty / per;
                if (line.WastePct > 0m)
                {
                    qtyDirect += qtyDirect * (line.WastePct / 100m);
                }

                usages.Add(new InvoiceCompositionUsage
                {
                    DetailID = ToIntOrZero(itemRow[PosColumns.InvoiceDetailId]),
                    LineNo = lineNo,
                    ParentItemUnitID = resolvedBehavior.ItemUnitID,
                    CompositionID = line.CompositionID,
                    CompositionType = compType,
                    ComponentItemUnitID = line.ComponentItemUnitID,
                    StoreID = storeId,
                    Quantity = qtyDirect,
                    WastePct = line.WastePct,
                    UnitCost = _invoiceBehaviorResolver.ResolveCurrentUnitCost(line.ComponentItemUnitID, storeId),
                    PricingMode = line.PricingMode,
                    LineDiscountPct = line.LineDiscountPct,
                    LineDiscountValue = line.LineDiscountValue,
                    IsFreeComponent = line.IsFree,
                    Notes = line.Notes
                });
            }

            // The list is stored even when it is empty, replacing anything that was there before.
            _pendingComponentsByLineNo[lineNo] = usages;
        }

        private static bool IsInboundInvoice(int invoiceTypeId)
        {
            return RalveDor.Classes.DaqiqInvoiceKinds.IsInbound(invoiceTypeId);
        }

        /// <summary>
        /// True only for the purchase-return and sale-return invoice types.
        /// </summary>
        private static bool IsReturnKind(int invoiceTypeId)
        {
            return (invoiceTypeId == InvoiceTypePolicy.PurchaseReturn || invoiceTypeId == InvoiceTypePolicy.SaleReturn);
        }

        private static bool IsOutboundInvoice(int invoiceTypeId)
        {
            return RalveDor.Classes.DaqiqInvoiceKinds.IsOutbound(invoiceTypeId);
        }

        /// <summary>
        /// Sets expiry defaults on a line and drops its pending batch allocations. The validity
        /// flag is only ever set to true here, never cleared. Alert days default to the behavior's
        /// value, or 30 when that is not positive, and only if the row's current value is not
        /// positive. Batch visibility is then recalculated.
        /// </summary>
        private void ApplyExpiryDefaults(DataRow row, ResolvedInvoiceItemBehavior resolvedBehavior, int invoiceTypeId, int storeId)
        {
            if (row == null || resolvedBehavior == null)
            {
                return;
            }

            if (row.Table.Columns.Contains(PosColumns.ChkValidity) && resolvedBehavior.TracksExpiry)
            {
                row[PosColumns.ChkValidity] = true;
            }

            if (row.Table.Columns.Contains(PosColumns.Valid) && SafeConvert.ToInt(row[PosColumns.Valid]) <= 0)
            {
                row[PosColumns.Valid] = resolvedBehavior.DefaultExpiryAlertDays <= 0 ? 30 : resolvedBehavior.DefaultExpiryAlertDays;
            }

            if (row.Table.Columns.Contains(PosColumns.BatchStatus))
            {
                _invoiceAdvancedPersistence.UpdateBatchStatus(row);
            }

            var lineId = row.Table.Columns.Contains(PosColumns.DetailId) ? ToIntOrZero(row[PosColumns.DetailId]) : 0;
            if (lineId > 0)
            {
                // Pending allocations for this line are removed so that stale batch splits are not
                // kept once the expiry settings change.
                _pendingBatchAllocationsByLineNo.Remove(lineId);
            }

            RefreshBatchVisibility();
        }

        /// <summary>
        /// Shows the batch columns only on inbound invoices that have at least one line with expiry
        /// data. A call from another thread is re-posted to the UI thread, unless the form is
        /// disposing or has no handle yet.
        /// </summary>
        private void RefreshBatchVisibility()
        {
            if (InvokeRequired)
            {
                if (IsDisposed || Disposing || !IsHandleCreated)
                {
                    return;
                }

                // The form can be disposed between the check above and the post, so those two
                // exceptions are swallowed and the refresh is dropped.
                try
                {
                    BeginInvoke((Action)RefreshBatchVisibility);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }

                return;
            }

            if (gridView == null || gridView.Columns == null)
            {
                return;
            }

            // Column defaults are applied first, so the batch visibility set below is applied
            // after them.
            ApplySmartColumnDefaults();

            // The invoice type prefers the type lookup, then the loaded invoice's type, then 0.
            var invType = InvokeRequired
                ? SafeConvert.ToInt(xInvoice?.InvoiceType ?? 0)
                : SafeConvert.ToInt((LkpType?.EditValue ?? xInvoice?.InvoiceType) ?? 0);
            var expiryAdminEnabled = DaqiqBusinessTypeService.IsExpiryBatchesVisible();
            var isPurchaseInvoice = IsInboundInvoice(invType);
            var hasAnyTrackedExpiryRows = false;
            if (isPurchaseInvoice && Lines != null)
            {
                foreach (DataRow row in Lines.Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                    {
                        continue;
                    }

                    // The admin expiry setting gates only the validity-flag test. A wholesale name
                    // or any production or expiry date still makes the columns visible.
                    var rowTracksExpiry = expiryAdminEnabled
                        && row.Table.Columns.Contains(PosColumns.ChkValidity)
                        && SafeConvert.ToBoolean(row[PosColumns.ChkValidity]);
                    var rowHasWholesale = row.Table.Columns.Contains(PosColumns.Wpz_Name)
                        && !string.IsNullOrWhiteSpace(Convert.ToString(row[PosColumns.Wpz_Name]));
                    var rowHasExpiryValues = (row.Table.Columns.Contains(PosColumns.CreatedDate) && row[PosColumns.CreatedDate] != DBNull.Value)
                        || (row.Table.Columns.Contains(PosColumns.ExpirationDate) && row[PosColumns.ExpirationDate] != DBNull.Value);

                    if (rowTracksExpiry || rowHasWholesale || rowHasExpiryValues)
                    {
                        hasAnyTrackedExpiryRows = true;
                        break;
                    }
                }
            }
            // Outbound and other non-inbound invoices always reach here with false, which hides
            // the columns.
            SetBatchColumnsVisible(hasAnyTrackedExpiryRows);
        }

        /// <summary>
        /// Shows or hides the fixed set of batch columns together, re-posting to the UI thread when
        /// needed. Columns that are missing from the grid are skipped.
        /// </summary>
        private void SetBatchColumnsVisible(bool visible)
        {
            if (InvokeRequired)
            {
                if (IsDisposed || Disposing || !IsHandleCreated)
                {
                    return;
                }

                try
                {
                    BeginInvoke((Action<bool>)SetBatchColumnsVisible, visible);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }

                return;
            }

            if (gridView == null || gridView.Columns == null)
            {
                return;
            }

            var columnNames = new[]
            {
                PosColumns.ChkValidity,
                PosColumns.Wpz_Name,
                PosColumns.CreatedDate,
                PosColumns.ExpirationDate,
                PosColumns.Valid,
                PosColumns.BatchStatus,
                PosColumns.StatusNotes
            };

            // Visible columns are placed one after another right after the quantity column; when
            // that column is hidden or missing, they start at position 0.
            var visibleIndex = 0;
            var valueColumn = gridView.Columns[Localization2.UiStrings.QuantityField()];
            if (valueColumn != null && valueColumn.Visible)
            {
                visibleIndex = valueColumn.VisibleIndex + 1;
            }

            // EndUpdate sits in finally so the view resumes repainting even if a column setting
            // throws.
            gridView.BeginUpdate();
            try
            {
                // When the admin expiry setting is on, hidden batch columns stay in the
                // customization form so users can still add them.
                var shouldInsertAfterValue = visible || DaqiqBusinessTypeService.IsExpiryBatchesVisible();

                foreach (var columnName in columnNames)
                {
                    var column = gridView.Columns[columnName];
                    if (column == null)
                    {
                        continue;
                    }

                    column.Visible = visible;
                    column.OptionsColumn.ShowInCustomizationForm = shouldInsertAfterValue;
                    if (!visible)
                    {
                        continue;
                    }

                    column.VisibleIndex = visibleIndex++;
                    if (columnName == PosColumns.ChkValidity)
                    {
                        column.OptionsColumn.AllowEdit = true;
                        column.OptionsColumn.AllowFocus = true;
                        continue;
                    }

                    // The batch status column is shown but cannot be edited or focused; every
                    // other visible batch column is editable.
                    if (columnName == PosColumns.BatchStatus)
                    {
                        column.OptionsColumn.AllowEdit = false;
                        column.OptionsColumn.AllowFocus = false;
                        continue;
                    }

                    column.OptionsColumn.AllowEdit = true;
                    column.OptionsColumn.AllowFocus = true;
                }
            }
            finally
            {
                gridView.EndUpdate();
            }
        }

        /// <summary>
        /// Missing grid or column is ignored silently.
        /// </summary>
        private void SetColumnVisible(string fieldName, bool visible)
        {
            var column = gridView?.Columns?[fieldName];
            if (column == null)
            {
                return;
            }

            column.Visible = visible;
        }

        /// <summary>
        /// Checks expiry data on inbound invoices and returns true for any other type. A tracked
        /// line, or one with the validity flag set, must have an expiry date, and its production
        /// date must not be after that expiry date. The check stops at the first failing line. With
        /// shouldPersist true it throws InvalidOperationException; otherwise it returns false and
        /// sets errorMessage.
        /// </summary>
        private bool ValidateBatches(bool shouldPersist, out string errorMessage)
        {
            errorMessage = string.Empty;
            // Off the UI thread the lookup is not read, so only the loaded invoice's type is used.
            var invoiceTypeId = InvokeRequired
                ? SafeConvert.ToInt(xInvoice?.InvoiceType ?? 0)
                : SafeConvert.ToInt((LkpType?.EditValue ?? xInvoice?.InvoiceType) ?? 0);
            if (!IsInboundInvoice(invoiceTypeId))
            {
                if (!InvokeRequired)
                {
                    RefreshBatchVisibility();
                }
                return true;
            }

            // Prefers the grid's line table and falls back to the loaded invoice's detail table.
            var table = Lines ?? xInvoice?.Dt_Details;
            if (table == null)
            {
                if (!InvokeRequired)
                {
                    RefreshBatchVisibility();
                }
                return true;
            }

            // Schema and numbering changes run only on the UI thread; a background call only reads
            // the rows.
            if (!InvokeRequired)
            {
                _invoiceAdvancedPersistence.EnsureAdvancedLineSchema(table);
                _invoiceAdvancedPersistence.NormalizeLineNumbers(table);
            }

            foreach (var row in table.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted))
            {
                var lineItemUnitId = row.Table.Columns.Contains(Localization2.UiStrings.UnitIdField()) ? SafeConvert.ToInt(row[Localization2.UiStrings.UnitIdField()]) : 0;
                if (lineItemUnitId <= 0)
                {
                    continue;
                }

                var lineStoreId = row.Table.Columns.Contains(PosColumns.StoreId) ? SafeConvert.ToInt(row[PosColumns.StoreId]) : 0;
                if (lineStoreId <= 0)
                {
                    // A line without a store falls back to a default store. On the UI thread that
                    // store is also written back to the row; off it, the invoice's store is used
                    // only for this check.
                    lineStoreId = InvokeRequired ? SafeConvert.ToInt(xInvoice?.StoreID ?? 0) : ResolveDefaultStoreId();
                    if (!InvokeRequired && lineStoreId > 0 && row.Table.Columns.Contains(PosColumns.StoreId))
                    {
                        row[PosColumns.StoreId] = lineStoreId;
                    }
                }

                var resolvedBehavior = _invoiceBehaviorResolver.Resolve(lineItemUnitId);
                if (resolvedBehavior == null)
                {
                    continue;
                }

                if (!InvokeRequired)
                {
                    _invoiceAdvancedPersistence.ApplyResolvedBehavior(row, resolvedBehavior);
                }

                var requiresExpiryTracking = resolvedBehavior.TracksExpiry;
                var hasValidityFlag = row.Table.Columns.Contains(PosColumns.ChkValidity) && SafeConvert.ToBoolean(row[PosColumns.ChkValidity]);
                // A line is checked when its item tracks expiry or it already carries a validity
                // flag, a wholesale name or any date. Lines with neither are skipped.
                var hasExistingExpiryMetadata = hasValidityFlag
                    || (row.Table.Columns.Contains(PosColumns.Wpz_Name) && !string.IsNullOrWhiteSpace(Convert.ToString(row[PosColumns.Wpz_Name])))
                    || (row.Table.Columns.Contains(PosColumns.CreatedDate) && row[PosColumns.CreatedDate] != DBNull.Value)
                    || (row.Table.Columns.Contains(PosColumns.ExpirationDate) && row[PosColumns.ExpirationDate] != DBNull.Value);
                if (!requiresExpiryTracking && !hasExistingExpiryMetadata)
                {
                    continue;
                }

                if (!InvokeRequired && row.Table.Columns.Contains(PosColumns.ChkValidity) && (requiresExpiryTracking || hasValidityFlag))
                {
                    row[PosColumns.ChkValidity] = true;
                }

                if (!InvokeRequired && row.Table.Columns.Contains(PosColumns.Valid) && SafeConvert.ToInt(row[PosColumns.Valid]) <= 0)
                {
                    row[PosColumns.Valid] = resolvedBehavior.DefaultExpiryAlertDays <= 0 ? 30 : resolvedBehavior.DefaultExpiryAlertDays;
                }

                DateTime? createdDate = row.Table.Columns.Contains(PosColumns.CreatedDate) && row[PosColumns.CreatedDate] != DBNull.Value
                    ? Convert.ToDateTime(row[PosColumns.CreatedDate]).Date
                    : (DateTime?)null;
                DateTime? expirationDate = row.Table.Columns.Contains(PosColumns.ExpirationDate) && row[PosColumns.ExpirationDate] != DBNull.Value
                    ? Convert.ToDateTime(row[PosColumns.ExpirationDate]).Date
                    : (DateTime?)null;

                // The item name in error messages falls back from the row's item code, to the item
                // name, to the unit id as text.
                var displayName = row.Table.Columns.Contains(Localization2.UiStrings.ItemCodeField()) ? Convert.ToString(row[Localization2.UiStrings.ItemCodeField()]) : string.Empty;
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    displayName = resolvedBehavior.ItemName;
                }

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    displayName = $"{lineItemUnitId}";
                }

                // Only tracked or flagged lines require an expiry date. A line with just a
                // production date or a wholesale name passes this step, but its dates are still
                // compared below.
                if ((requiresExpiryTracking || hasValidityFlag) && !expirationDate.HasValue)
                {
                    errorMessage = $"لا يمكن تخزين الصنف '{displayName}' قبل تحديد تاريخ انتهاء الصلاحية.";
                    if (!InvokeRequired)
                    {
                        _invoiceAdvancedPersistence.UpdateBatchStatus(row);
                        RefreshBatchVisibility();
                    }

                    if (shouldPersist)
                    {
                        throw new InvalidOperationException(errorMessage);
                    }

                    return false;
                }

                if (createdDate.HasValue && expirationDate.HasValue)
                {
                    // Dates are compared without their time, so equal production and expiry days
                    // pass and a production date one day later fails.
                    if (createdDate.Value.Date > expirationDate.Value.Date)
                    {
                        errorMessage = $"تاريخ الإنتاج يجب أن يكون قبل أو يساوي تاريخ انتهاء الصلاحية للصنف '{displayName}'.";
                        if (!InvokeRequired)
                        {
                            _invoiceAdvancedPersistence.UpdateBatchStatus(row);
                            RefreshBatchVisibility();
                        }

                        if (shouldPersist)
                        {
                            throw new InvalidOperationException(errorMessage);
                        }
                        return false;
                    }
                }

                if (!InvokeRequired)
                {
                    _invoiceAdvancedPersistence.UpdateBatchStatus(row);
                }
            }

            if (!InvokeRequired)
            {
                RefreshBatchVisibility();
            }
            return true;
        }

        /// <summary>
        /// Validates without throwing, shows any error as a warning and returns false; returns true
        /// when validation passes.
        /// </summary>
        private bool CheckBatches()
        {
            if (ValidateBatches(false, out var errorMessage))
            {
                return true;
            }

            ShowWarningMessage(errorMessage);
            return false;
        }
    }
}
