/*
 * Nested helper classes for FrmInvoicePro that hold captured state for event handlers, list
 * predicates and deferred UI actions. The HeaderEventRelay methods copy WinForms header values
 * into the WPF header and bottom surfaces, using the owner's _syncingToWpf and _syncingFromWpf
 * flags so that changes do not echo back and forth. OpenShiftLoader looks up the open shift and
 * its cash balance, stores them in static cache fields and posts a ShiftRefreshCallback through
 * BeginInvoke so the display is updated on the form's thread. The remaining classes each keep an
 * owner reference and a few values that the caller sets before wiring the method to an event, a
 * predicate or a posted Action, for example to restore a draft, record a print, focus a control,
 * or host the item picker.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Helpers;
using RalveDor.Models;
using RalveDor.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, RalveDor.Classes.IDaqiqGridLayoutOwner
    {
        private sealed partial class HeaderEventRelay
        {
            /// <summary>
            /// Copies the chkPrint state to both WPF checkboxes that mirror it: the one on the
            /// bottom surface and the print-after-save checkbox in the header's more flyout. While
            /// the values are written, _syncingToWpf is true, so WPF-side change handlers can tell
            /// that the change came from the WinForms side.
            /// </summary>
            internal void SyncPrintToWpf(object sender, EventArgs e)
            {
                bool p = this.owner.chkPrint.Checked;
                // The previous flag value is restored in the finally block instead of plain false,
                // so a call made while an outer sync is running leaves the outer sync still
                // flagged when it returns.
                bool old = this.owner._syncingToWpf;
                this.owner._syncingToWpf = true;
                try
                {
                    if (this.owner._bottomWpfSurface != null)
                    {
                        this.owner._bottomWpfSurface.ChkPrint.IsChecked = p;
                    }

                    // Either the header surface or its flyout may not exist yet, so the
                    // null-conditional chain gives null and that target is skipped.
                    var popCp = this.owner._headerWpfSurface?.MoreFlyout?.ChkPrintAfterSave;
                    if (popCp != null)
                    {
                        popCp.IsChecked = p;
                    }
                }
                finally
                {
                    this.owner._syncingToWpf = old;
                }
            }

            /// <summary>
            /// Unlike the other sync methods, this one checks no sync flag; it copies whenever the
            /// bottom surface exists.
            /// </summary>
            internal void SyncQuickCashToWpf(object sender, EventArgs e)
            {
                if (this.owner._bottomWpfSurface != null)
                {
                    this.owner._bottomWpfSurface.ChkQuickCash.IsChecked = this.owner.chkQuickCash.Checked;
                }
            }

            internal void SyncInvoiceNoToWpf(object sender, EventArgs e)
            {
                // Skipped while a change is flowing in from WPF, to avoid writing the same value
                // back, and before the header surface is created.
                if (this.owner._syncingFromWpf || this.owner._headerWpfSurface == null)
                {
                    return;
                }

                // A blank or whitespace invoice number is shown on the WPF header as the
                // new-invoice placeholder text instead of an empty box.
                this.owner._headerWpfSurface.TxtInvoiceNo.Text = string.IsNullOrWhiteSpace(this.owner.txtInvoiceNo.Text) ? Localization2.UiStrings.NewInvoiceNoText() : this.owner.txtInvoiceNo.Text;
            }

            internal void SyncAccountNameToWpf(object sender, EventArgs e)
            {
                if (this.owner._syncingFromWpf || this.owner._headerWpfSurface == null)
                {
                    return;
                }

                this.owner._headerWpfSurface.TxtAccountName.Text = this.owner.txtAccName.Text;
            }

            internal void SyncNotesToWpf(object sender, EventArgs e)
            {
                if (this.owner._syncingFromWpf || this.owner._headerWpfSurface == null)
                {
                    return;
                }

                this.owner._headerWpfSurface.TxtNotes.Text = this.owner.txtNote.Text;
            }
        }

        /// <summary>
        /// One instance is created per sales-mode menu entry, with chosen fixed at that time, and
        /// CommitSalesMode is attached as that entry's handler.
        /// </summary>
        private sealed class SaleModeMenuHandler
        {
            public InvoiceSaleMode chosen;

            public HeaderEventRelay relay;

            internal void CommitSalesMode(object sender, System.Windows.RoutedEventArgs e)
            {
                // The order context is reset for the new mode before the sales type value is set.
                // After that, the mode is recorded as the last committed id, the panels are
                // redrawn, and the invoice is marked as changed.
                this.relay.owner.ResetOrderContextForMode(this.chosen);
                this.relay.owner.SetSalesTypeValue(this.chosen);
                // The last committed id is stored as the enum's integer value.
                this.relay.owner._lastCommittedSalesTypeId = (int)this.chosen;
                this.relay.owner.RefreshPanels();
                this.relay.owner.MarkDirty();
            }
        }

        /// <summary>
        /// Holds the tier id for one price-tier menu entry and the relay that leads back to the
        /// form.
        /// </summary>
        private sealed class PriceTierMenuHandler
        {
            public int selectedId;

            public HeaderEventRelay syncHandlers;

            internal void ApplyDefaultPriceType(object sender, System.Windows.RoutedEventArgs e)
            {
                // When the default price type lookup is missing, the lookup is left alone but the
                // tier button is still refreshed.
                if (this.syncHandlers.owner.LkpDefaultPriceType != null)
                {
                    this.syncHandlers.owner.LkpDefaultPriceType.EditValue = this.selectedId;
                }

                this.syncHandlers.owner.UpdatePriceTierButton();
            }
        }

        /// <summary>
        /// The caller sets owner, cashBoxId and userId before calling LoadOpenShift; the result is
        /// delivered through a ShiftRefreshCallback.
        /// </summary>
        private sealed class OpenShiftLoader
        {
            public FrmInvoicePro owner;

            public int cashBoxId;

            public int userId;

            /// <summary>
            /// Creates the schema if needed and, only when cashBoxId is positive, asks for the open
            /// shift. A balance is read only for a shift with a positive ShiftID. The shift,
            /// balance, user, cash box and a UTC timestamp are then written to static cache fields
            /// that all form instances share.
            /// </summary>
            internal void LoadOpenShift()
            {
                ShiftRefreshCallback callback = new ShiftRefreshCallback();
                callback.loader = this;
                callback.openShift = null;
                callback.balance = 0m;
                try
                {
                    PosShiftService.EnsureSchema();
                    if (this.cashBoxId > 0)
                    {
                        // A null result means no open shift. The later steps then keep the balance
                        // at 0.
                        callback.openShift = PosShiftService.GetCurrentOpenShift(this.userId, this.cashBoxId, 0) ?? PosShiftService.GetCurrentOpenShift(this.userId, this.cashBoxId, 0);
                    }

                    if (callback.openShift != null && callback.openShift.ShiftID > 0L)
                    {
                        callback.balance = PosShiftService.GetCurrentShiftCashBalance(callback.openShift.ShiftID);
                    }

                    // The cache keeps the user and cash box ids next to the result, so a later
                    // reader can check whether the cached shift belongs to the current user and
                    // cash box.
                    FrmInvoicePro._cachedShiftInfo = callback.openShift;
                    FrmInvoicePro._cachedShiftBalance = callback.balance;
                    FrmInvoicePro._cachedShiftUserId = this.userId;
                    FrmInvoicePro._cachedShiftCashBoxId = this.cashBoxId;
                    FrmInvoicePro._lastShiftCheckUtc = DateTime.UtcNow;
                }
                catch
                {
                }
                finally
                {
                    // The in-flight flag is cleared in every case, including failure, so a later
                    // refresh is never blocked by a failed one.
                    FrmInvoicePro._shiftRefreshInFlight = false;
                }

                // BeginInvoke needs a live window handle, so nothing is posted to a disposed form
                // or one whose handle does not exist yet.
                if (!this.owner.IsDisposed && !this.owner.Disposing && this.owner.IsHandleCreated)
                {
                    try
                    {
                        // The handle can still be destroyed between the check and this call. The
                        // exception that follows is ignored, and the result is dropped.
                        this.owner.BeginInvoke(new Action(callback.ApplyShiftResult));
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Holds the result of one shift lookup until the form's thread runs ApplyShiftResult.
        /// </summary>
        private sealed class ShiftRefreshCallback
        {
            public PosShiftInfo openShift;

            public decimal balance;

            public OpenShiftLoader loader;

            internal void ApplyShiftResult()
            {
                FrmInvoicePro form = this.loader.owner;
                // The form is checked again at run time because it can close between posting and
                // running. The header surface must also exist, since the shift display lives
                // there.
                if (!form.IsDisposed && !form.Disposing && form._headerWpfSurface != null)
                {
                    form.ApplyShiftDisplay(this.openShift, this.balance);
                }
            }
        }

        /// <summary>
        /// AccountIdFilter and the lookup filters below each hold one target value and compare it
        /// with each item in turn. They are used as predicates when searching lookup lists.
        /// </summary>
        private sealed class AccountIdFilter
        {
            public int accId;

            internal bool MatchesAccount(InvoiceAccountLookupItem item)
            {
                return item.AccountID == this.accId;
            }
        }

        private sealed class StoreIdFilter
        {
            public object storeId;

            internal bool MatchesStore(InvoiceGeneralLookupItem item)
            {
                // object.Equals matches when both ids are boxed as the same type with the same
                // value. Otherwise both ids are passed through SafeConvert.ToInt, so ids boxed as
                // different types still match if they convert to the same integer.
                return object.Equals(item.ID, this.storeId) || SafeConvert.ToInt(item.ID) == SafeConvert.ToInt(this.storeId);
            }
        }

        private sealed class PayIdFilter
        {
            public object payId;

            internal bool MatchesPay(InvoiceGeneralLookupItem item)
            {
                // Same two-step match as the store filter: direct equality first, then integer
                // comparison through SafeConvert.ToInt.
                return object.Equals(item.ID, this.payId) || SafeConvert.ToInt(item.ID) == SafeConvert.ToInt(this.payId);
            }
        }

        private sealed class CostCenterLockContext
        {
            public int lockedCcId;

            /// <summary>
            /// Each cost center, price tier and currency filter compares through SafeConvert.ToInt
            /// only, against an int id already set by the caller.
            /// </summary>
            internal bool MatchesLockedCostCenter(InvoiceGeneralLookupItem item)
            {
                return SafeConvert.ToInt(item.ID) == this.lockedCcId;
            }
        }

        private sealed class TargetCostCenterContext
        {
            public int targetCcId;

            internal bool MatchesTargetCostCenter(InvoiceGeneralLookupItem item)
            {
                return SafeConvert.ToInt(item.ID) == this.targetCcId;
            }
        }

        private sealed class UserCostCenterContext
        {
            public int userCcId;

            internal bool MatchesUserCostCenter(InvoiceGeneralLookupItem item)
            {
                return SafeConvert.ToInt(item.ID) == this.userCcId;
            }
        }

        private sealed class PriceTierContext
        {
            public int targetTierId;

            internal bool MatchesTargetTier(InvoiceGeneralLookupItem item)
            {
                return SafeConvert.ToInt(item.ID) == this.targetTierId;
            }
        }

        private sealed class CurrencyContext
        {
            public int targetCurrId;

            internal bool MatchesTargetCurrency(InvoiceGeneralLookupItem item)
            {
                return SafeConvert.ToInt(item.ID) == this.targetCurrId;
            }
        }

        /// <summary>
        /// Wraps DataTable column checks as a predicate over column names, for example to keep only
        /// the names that exist in dt.
        /// </summary>
        private sealed class ColumnExistsFilter
        {
            public DataTable dt;

            internal bool HasColumn(string name)
            {
                return this.dt.Columns.Contains(name);
            }
        }

        private sealed class DataViewLookupContext
        {
            public DataTable viewDt;

            internal bool HasViewColumn(string name)
            {
                return this.viewDt.Columns.Contains(name);
            }
        }

        private sealed class ItemNameRowFilter
        {
            public string itemName;

            /// <summary>
            /// Reads the column named by ItemCodeField, treats a null value as empty, trims it, and
            /// compares it with itemName using the current culture, ignoring case. itemName itself
            /// is not trimmed here, so the caller must pass it already trimmed.
            /// </summary>
            internal bool MatchesItemName(DataRow row)
            {
                string text = (row[Localization2.UiStrings.ItemCodeField()]?.ToString() ?? string.Empty).Trim();
                return string.Equals(text, this.itemName, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        private sealed class NonStockNameMatcher
        {
            public string n;

            internal bool ContainsName(string part)
            {
                // Tests whether n contains part, using the current culture and ignoring case. An
                // empty part always matches, because IndexOf then returns 0. n must not be null.
                return this.n.IndexOf(part, StringComparison.CurrentCultureIgnoreCase) >= 0;
            }
        }

        private sealed class PartialNameMatcher
        {
            public string n;

            internal bool ContainsText(string part)
            {
                return this.n.IndexOf(part, StringComparison.CurrentCultureIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Holds the controls and values of the sale-price cost dialog. The caller sets submit to
        /// the action that Enter and the submit button both run. The caller reads confirmed and
        /// enteredCost after the window closes, and confirmed stays false when the window is closed
        /// by Escape or the close button.
        /// </summary>
        private sealed class SalePriceDialogState
        {
            public bool isServiceSelected;

            public System.Windows.Controls.StackPanel costPanel;

            public System.Windows.Controls.TextBlock lblErr;

            public System.Windows.Controls.TextBox txtCost;

            public decimal salePrice1;

            public decimal enteredCost;

            public bool confirmed;

            public System.Windows.Window win;

            public Action submit;

            /// <summary>
            /// Switches to the fixed-cost path: shows the cost panel, clears the message and puts
            /// the cursor in the cost box with its text selected for replacement.
            /// </summary>
            internal void ShowFixedCost(object sender, System.Windows.RoutedEventArgs e)
            {
                this.isServiceSelected = false;
                this.costPanel.Visibility = System.Windows.Visibility.Visible;
                this.lblErr.Text = Localization2.UiStrings.EmptyValueText();
                this.txtCost.Focus();
                this.txtCost.SelectAll();
            }

            internal void ShowServiceCost(object sender, System.Windows.RoutedEventArgs e)
            {
                this.isServiceSelected = true;
                this.costPanel.Visibility = System.Windows.Visibility.Collapsed;
                // On the service path, the cost panel is hidden and the message shows salePrice1
                // with the decimal format, in the primary brush instead of the error colour.
                this.lblErr.Text = Messages.MessageTexts.ServiceCostPrefix() + this.salePrice1.ToString(Localization2.UiStrings.DecimalFormat()) + Messages.MessageTexts.ServiceCostSuffix();
                this.lblErr.Foreground = FormKit.PrimaryBrush();
            }

            /// <summary>
            /// On the service path, the dialog confirms with a cost of zero and no input check.
            /// Otherwise the text must parse as a decimal greater than zero. For example, "0" or
            /// "-3" is rejected, and the window stays open with a crimson message and the text
            /// selected.
            /// </summary>
            internal void Confirm()
            {
                if (this.isServiceSelected)
                {
                    this.enteredCost = 0m;
                    this.confirmed = true;
                    this.win.Close();
                    return;
                }

                decimal cost;
                if (!FormKit.TryParseUserDecimal(this.txtCost.Text, out cost) || cost <= 0m)
                {
                    this.lblErr.Foreground = System.Windows.Media.Brushes.Crimson;
                    this.lblErr.Text = Messages.MessageTexts.InvalidCostMessage();
                    this.txtCost.Focus();
                    this.txtCost.SelectAll();
                    return;
                }

                this.enteredCost = cost;
                this.confirmed = true;
                this.win.Close();
            }

            internal void Submit(object sender, System.Windows.RoutedEventArgs e)
            {
                this.submit();
            }

            internal void CloseDialog(object sender, System.Windows.RoutedEventArgs e)
            {
                this.win.Close();
            }

            /// <summary>
            /// Escape closes the window without confirming, and Return runs the same submit action
            /// as the button. Both keys are marked handled so no other handler acts on them.
            /// </summary>
            internal void HandleKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    e.Handled = true;
                    this.win.Close();
                    return;
                }

                if (e.Key == System.Windows.Input.Key.Return)
                {
                    e.Handled = true;
                    this.submit();
                }
            }

            internal void FocusCostInput(object sender, System.Windows.RoutedEventArgs e)
            {
                this.txtCost.Focus();
                this.txtCost.SelectAll();
            }
        }

        /// <summary>
        /// Finds the pending master-price entry for one grid row. The object casts make this a
        /// reference comparison, so only the very same DataRow instance matches, not a row with
        /// equal values.
        /// </summary>
        private sealed class ItemPickerRowMatcher
        {
            public DataRow row;

            internal bool MatchesRow(PendingInspectorMasterPrice pending)
            {
                return (object)pending.Row == (object)this.row;
            }
        }

        /// <summary>
        /// State for the details flyout of one invoice line: the row, its unit and item, and the
        /// WPF price grid and body that the tier click handler updates.
        /// </summary>
        private sealed class FlyoutRowHandlers
        {
            public FrmInvoicePro owner;

            public DataRow row;

            public int unitId;

            public System.Windows.Controls.Primitives.UniformGrid priceGrid;

            public System.Windows.Controls.StackPanel body;

            public int itemId;

            internal void HideFlyDetails(object sender, System.Windows.RoutedEventArgs e)
            {
                this.owner.flyDetails?.HideSmooth();
            }

            /// <summary>
            /// The flyout is hidden at once, before the modal item editor opens. After the editor
            /// closes, the row's defaults for this unit are reloaded from the database and the
            /// details panel is rebuilt, whatever the user did in the editor. Failures are reported
            /// through MelroliaUiGuard instead of being thrown.
            /// </summary>
            internal void EditItemAndRefresh(object sender, System.Windows.RoutedEventArgs e)
            {
                try
                {
                    this.owner.flyDetails?.HideImmediately();
                    using (FrmItemsAddWpf itemForm = new FrmItemsAddWpf(this.itemId))
                    {
                        itemForm.ShowDialog(this.owner);
                    }

                    FrmInvoicePro.CopyDefaultsFromDatabase(this.row, this.unitId);
                    this.owner.PopulateDetailsPanel(this.row);
                }
                catch (Exception ex)
                {
                    MelroliaUiGuard.Report(ex, Messages.MessageTexts.EditItemErrorTitle(), Localization2.UiStrings.InvoiceFormSource(), Messages.MessageTexts.EditItemErrorMessage(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
                }
            }
        }

        private sealed class PriceTierClickHandler
        {
            public int tier;

            public FlyoutRowHandlers cell;

            /// <summary>
            /// Applies the clicked tier to the row. A double click only closes the flyout. A single
            /// click leaves it open and updates its visuals in place instead of rebuilding it.
            /// </summary>
            internal void HandlePriceTierClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                e.Handled = true;
                try
                {
                    this.cell.owner.ApplySaleTier(this.cell.row, this.cell.unitId, this.tier);
                    if (e.ClickCount >= 2)
                    {
                        this.cell.owner.flyDetails?.HideImmediately();
                        return;
                    }

                    // Each child of priceGrid is taken as a Border whose Tag holds a tier number.
                    // The border of the tier that the row now resolves to gets thickness 2, and
                    // the others get 1. The highlight follows ResolveSaleTier, not this.tier, so
                    // it shows the tier the row actually holds.
                    foreach (System.Windows.Controls.Border tierBorder in this.cell.priceGrid.Children)
                    {
                        bool selected = Convert.ToInt32(tierBorder.Tag) == this.cell.owner.ResolveSaleTier(this.cell.row);
                        tierBorder.BorderThickness = new System.Windows.Thickness(selected ? 2 : 1);
                    }

                    foreach (System.Windows.Controls.Grid grid in this.cell.body.Children.OfType<System.Windows.Controls.Grid>())
                    {
                        foreach (System.Windows.Controls.Border card in grid.Children.OfType<System.Windows.Controls.Border>())
                        {
                            System.Windows.Controls.StackPanel stack = card.Child as System.Windows.Controls.StackPanel;
                            // A card is only examined when it holds a StackPanel with at least two
                            // children: a caption first, then a value.
                            if (stack == null || stack.Children.Count < 2)
                            {
                                continue;
                            }

                            System.Windows.Controls.TextBlock caption = stack.Children[0] as System.Windows.Controls.TextBlock;
                            System.Windows.Controls.TextBlock valueText = stack.Children[1] as System.Windows.Controls.TextBlock;
                            // Only the card whose caption equals the total caption text is
                            // updated, using the row's recalculated total, or 0 if that cell gives
                            // nothing.
                            if (caption != null && valueText != null && caption.Text == Messages.MessageTexts.TotalCaption())
                            {
                                valueText.Text = FrmInvoicePro.FormatDecimalAmount(this.cell.owner.GetDecimalCell(this.cell.row, Localization2.UiStrings.TotalField(), 0m));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MelroliaUiGuard.Report(ex, Messages.MessageTexts.PriceTierErrorTitle(), Localization2.UiStrings.InvoiceFormSource(), Messages.MessageTexts.PriceTierErrorMessage(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
                }
            }
        }

        /// <summary>
        /// Pages through a list of strings, showing the current entry and a position text such as
        /// "2" + separator + "5". pages must not be empty.
        /// </summary>
        private sealed class PageNavigator
        {
            public int index;

            public System.Windows.Controls.TextBlock value;

            public List<string> pages;

            public System.Windows.Controls.TextBlock count;

            internal void ShowPreviousPage(object sender, System.Windows.RoutedEventArgs e)
            {
                // The index is clamped at both ends. With 3 pages and index 2, Next keeps the
                // index at 2, and the text stays "3" + separator + "3".
                this.index = Math.Max(0, this.index - 1);
                this.value.Text = this.pages[this.index];
                this.count.Text = (this.index + 1).ToString() + Localization2.UiStrings.PageSeparator() + this.pages.Count.ToString();
            }

            internal void ShowNextPage(object sender, System.Windows.RoutedEventArgs e)
            {
                this.index = Math.Min(this.pages.Count - 1, this.index + 1);
                this.value.Text = this.pages[this.index];
                this.count.Text = (this.index + 1).ToString() + Localization2.UiStrings.PageSeparator() + this.pages.Count.ToString();
            }
        }

        /// <summary>
        /// Row predicates that match the IdField column against either a document currency id or a
        /// base currency id.
        /// </summary>
        private sealed class DocumentCurrencyQuery
        {
            public int docId;

            public int baseId;

            internal bool MatchesDocId(DataRow row)
            {
                return SafeConvert.ToInt(row[Localization2.UiStrings.IdField()]) == this.docId;
            }

            internal bool MatchesBaseId(DataRow row)
            {
                return SafeConvert.ToInt(row[Localization2.UiStrings.IdField()]) == this.baseId;
            }
        }

        /// <summary>
        /// AlertMessageAction and the two classes after it store a message so it can be shown later
        /// from a posted Action. Each calls a different xClsMain alert method: plain, validation,
        /// or error.
        /// </summary>
        private sealed class AlertMessageAction
        {
            public FrmInvoicePro owner;

            public string msg;

            internal void ShowAlertMessage()
            {
                this.owner.xClsMain.ShowAlert(this.msg);
            }
        }

        private sealed class ShowValidationAlertAction
        {
            public FrmInvoicePro owner;

            public string msg;

            internal void ShowValidationMessage()
            {
                this.owner.xClsMain.ShowValidationAlert(this.msg);
            }
        }

        private sealed class ErrorAlertAction
        {
            public FrmInvoicePro owner;

            public string msg;

            internal void ShowErrorMessage()
            {
                this.owner.xClsMain.ShowErrorAlert(this.msg);
            }
        }

        private sealed class InvoiceModeRowFilter
        {
            public InvoiceSaleMode mode;

            /// <summary>
            /// The SalesTypeIdField cell goes through Convert.ToInt32, so it must hold a numeric
            /// value and not DBNull.
            /// </summary>
            internal bool MatchesMode(DataRow row)
            {
                return Convert.ToInt32(row[Localization2.UiStrings.SalesTypeIdField()]) == (int)this.mode;
            }
        }

        private sealed class PrintTemplateApplier
        {
            public FrmInvoicePro owner;

            public string shareTemplateCode;

            /// <summary>
            /// The share template code is stored on the form first, so that the
            /// PrintInvoiceDocument call right after it picks that template when exporting to
            /// exportFilePath.
            /// </summary>
            internal bool ExportPdfWithShareTemplate(string exportFilePath)
            {
                this.owner._pendingPrintTemplateCode = this.shareTemplateCode;
                return this.owner.PrintInvoiceDocument(exportFilePath);
            }
        }

        private sealed class PrintCompletedRecorder
        {
            public int printInvoiceId;

            public string fhCode;

            public int printNumber;

            /// <summary>
            /// Records a completed print for the invoice, with the print code and the print number.
            /// </summary>
            internal void RecordPrint()
            {
                MelroliaInvoicePrintIdentityService.RecordPrintCompleted(this.printInvoiceId, this.fhCode, this.printNumber);
            }
        }

        private sealed class CategoryPrintState
        {
            public int invoiceId;

            public string fhCode;

            public int printNumber;

            public Action onComplete;

            internal void RecordPrintWithCode()
            {
                // A null code is passed as an empty string.
                MelroliaInvoicePrintIdentityService.RecordPrintCompleted(this.invoiceId, this.fhCode ?? string.Empty, this.printNumber);
            }
        }

        private sealed class ConfirmDialogState
        {
            public FrmInvoicePro owner;

            public string title;

            public string msg;

            /// <summary>
            /// Asks a yes/no question with the owner form as parent. The result is true when the
            /// user confirms.
            /// </summary>
            internal bool AskYesNo()
            {
                return MelroliaDialogs.Confirm(this.owner, this.title, this.msg, Localization2.UiStrings.YesText(), Localization2.UiStrings.NoText(), false, false);
            }
        }

        private sealed class ConfirmDiscardDialog
        {
            public FrmInvoicePro owner;

            public string title;

            public string msg;

            public string discardText;

            internal bool ConfirmDiscard()
            {
                // Same kind of confirm dialog, but the confirm button shows the caller's discard
                // text, the cancel button shows keep-editing, and the final flag is true instead
                // of false.
                return MelroliaDialogs.Confirm(this.owner, this.title, this.msg, this.discardText, Messages.MessageTexts.KeepEditingText(), false, true);
            }
        }

        private sealed class EditorFocusAction
        {
            public Control editor;

            /// <summary>
            /// Runs as a deferred action, so the editor is checked again when it runs: disposed,
            /// hidden, disabled, or non-selectable editors are left alone.
            /// </summary>
            internal void FocusEditor()
            {
                if (this.editor == null || this.editor.IsDisposed)
                {
                    return;
                }

                if (!this.editor.Visible || !this.editor.Enabled || !this.editor.CanSelect)
                {
                    return;
                }

                this.editor.Focus();
            }
        }

        private sealed class FocusInvoiceRowAction
        {
            public FrmInvoicePro owner;

            public DataRow row;

            /// <summary>
            /// Maps the DataRow to its index in the Lines table, then to a grid row handle. It
            /// stops quietly if the row has left the table (index -1) or the grid has no handle for
            /// it, which GetRowHandle reports with a negative value.
            /// </summary>
            internal void FocusInvoiceRow()
            {
                GridView view = this.owner.InvoiceView;
                if (view == null || this.row == null)
                {
                    return;
                }

                DataTable lines = this.owner.Lines;
                if (lines == null)
                {
                    return;
                }

                int index = lines.Rows.IndexOf(this.row);
                if (index < 0)
                {
                    return;
                }

                int rowHandle = view.GetRowHandle(index);
                if (rowHandle < 0)
                {
                    return;
                }

                // After focusing the row, the grid scrolls it into view and then takes keyboard
                // focus, but only if the grid control can be focused.
                view.FocusedRowHandle = rowHandle;
                view.MakeRowVisible(rowHandle, true);
                if (this.owner.gridControl != null && this.owner.gridControl.CanFocus)
                {
                    this.owner.gridControl.Focus();
                }
            }
        }

        private sealed class DraftSaveContext
        {
            public FrmInvoicePro owner;

            public CancellationToken token;

            /// <summary>
            /// Runs the form's draft save with the captured cancellation token, so it can be queued
            /// as a plain Action.
            /// </summary>
            internal void SaveDraft()
            {
                this.owner.SaveDraft(this.token);
            }
        }

        private sealed class GridEditorCommitAction
        {
            public FrmInvoicePro owner;

            public bool editorBusy;

            /// <summary>
            /// If a cell editor is open, the method only sets editorBusy and leaves the editor
            /// alone, so the caller can skip or delay its work. Otherwise CloseEditor and
            /// UpdateCurrentRow push any pending cell value into the data source.
            /// </summary>
            internal void CloseActiveEditor()
            {
                if (this.owner.gridView != null && this.owner.gridView.ActiveEditor != null)
                {
                    this.editorBusy = true;
                    return;
                }

                this.owner.gridView?.CloseEditor();
                this.owner.gridView?.UpdateCurrentRow();
            }

            internal DateTime MarkDraftSaved()
            {
                // Stores the current local time as the draft-saved time and returns it.
                return this.owner._lastDraftSavedAt = DateTime.Now;
            }
        }

        private sealed class DraftRestoreAction
        {
            public FrmInvoicePro owner;

            public DraftSnapshot draft;

            public DataTable dt;

            public int realLines;

            public bool silentRestore;

            /// <summary>
            /// Rebuilds an unsaved invoice from a stored draft. The form is reset to a new invoice,
            /// the header is filled from the draft, draft lines are copied into the details table,
            /// and totals are recalculated. _init is held true for all of this and cleared in
            /// finally even if a step throws.
            /// </summary>
            internal void RestoreDraft()
            {
                FrmInvoicePro form = this.owner;
                form._init = true;
                try
                {
                    form.ResetInvoiceForNew();
                    form.deDate.EditValue = this.draft.InvoiceDate;
                    form.LkpType.EditValue = this.draft.InvoiceType;
                    form.txtInvoiceNo.Text = Localization2.UiStrings.NewInvoiceNoText();
                    form._isEditMode = false;
                    form._currentInvoiceId = 0;
                    form.xInvoice.InvoiceCode = Localization2.UiStrings.EmptyValueText();
                    // A store or cost center id is applied only when it is positive, and an
                    // account only when it has a value. Otherwise the reset's defaults stay.
                    if (this.draft.StoreId > 0)
                    {
                        form.LkpStore.EditValue = this.draft.StoreId;
                    }

                    if (this.draft.CostCenterId.HasValue && this.draft.CostCenterId.Value > 0)
                    {
                        form.LkpCostCenter.EditValue = this.draft.CostCenterId.Value;
                    }

                    if (this.draft.AccId.HasValue)
                    {
                        form.accountLookup.EditValue = this.draft.AccId.Value;
                    }

                    // Null text fields in the draft become the empty-value text, so the text boxes
                    // are never given null.
                    form.txtAccName.Text = this.draft.AccName ?? Localization2.UiStrings.EmptyValueText();
                    form.txtPhone.Text = this.draft.Phone ?? Localization2.UiStrings.EmptyValueText();
                    form.txtAddress.Text = this.draft.Address ?? Localization2.UiStrings.EmptyValueText();
                    form.txtNote.Text = this.draft.Note ?? Localization2.UiStrings.EmptyValueText();
                    form._payTypeId = this.draft.PayTypeId;
                    form._cashBoxId = this.draft.CashBoxId;
                    form._hdrDiscount = this.draft.Discount;
                    form._hdrDiscountPercent = this.draft.DiscountPercent;
                    form._hdrExpensesBearerId = this.draft.ExpensesBearerId;
                    form._hdrExpenses = this.draft.Expenses;
                    form._hdrAdditions = this.draft.Additions;
                    form._hdrTaxAmount = this.draft.TaxAmount;
                    form._hdrWithholdingAmount = this.draft.WithholdingAmount;
                    form._hdrWithholdingPercent = this.draft.WithholdingPercent;
                    form._hdrPaid = this.draft.Paid;
                    form._hdrNet = this.draft.Net;
                    form._hdrRemaining = this.draft.Remaining;

                    DataTable details = form.xInvoice.Dt_Details;
                    // Columns are copied by name, and only where the details table has the same
                    // column. Draft columns the table lacks are dropped, and table columns the
                    // draft lacks keep NewRow's defaults.
                    foreach (DataRow source in this.dt.Rows)
                    {
                        DataRow target = details.NewRow();
                        foreach (DataColumn column in this.dt.Columns)
                        {
                            if (details.Columns.Contains(column.ColumnName))
                            {
                                target[column.ColumnName] = source[column.ColumnName];
                            }
                        }

                        details.Rows.Add(target);
                    }

                    form.gridView.RefreshData();
                    form.EnsureNetAmountColumn();
                    form.RecalculateInvoiceTotal();
                    // The version read now is recorded as the last saved version, so the restored
                    // content starts out counted as already saved to the draft.
                    form._draftLastSavedVersion = Volatile.Read(ref form._draftVersion);
                    // Tier prices are reapplied only when the draft has an account, using the sale
                    // mode the form now resolves.
                    if (this.draft.AccId.HasValue)
                    {
                        form._currentTier = form.GetInvoiceSaleMode();
                        form.ReapplyTierPricesToLines(form._currentTier);
                    }
                }
                finally
                {
                    form._init = false;
                }

                // MarkDirty runs after _init has been cleared.
                form.MarkDirty();
                // The alert reports realLines, which the caller provides, rather than the number
                // of rows copied, together with the draft's saved time.
                form.xClsMain.ShowAlert(string.Format(Messages.MessageTexts.DraftRestoredFormat(), this.realLines, this.draft.SavedAt));
                try
                {
                    // The stored draft is deleted once restored. A failed delete is ignored and
                    // leaves the draft in storage.
                    DraftStorage.Delete(form.GetDraftStorageKey());
                }
                catch (Exception)
                {
                }

                if (!this.silentRestore)
                {
                    form.ShowPlainMessage(Messages.MessageTexts.DraftRestoredHint());
                }
            }
        }

        private sealed class PriceRepriceState
        {
            public FrmInvoicePro owner;

            public int tier;

            internal void ShowTierMessage()
            {
                // Shows a message naming the tier that was just applied.
                this.owner.ShowPlainMessage(Messages.MessageTexts.TierAppliedPrefix() + this.owner.GetTierName(this.tier) + Messages.MessageTexts.TierAppliedSuffix());
            }
        }

        private sealed class FocusAfterSaveState
        {
            public int target;

            public FrmInvoicePro owner;

            /// <summary>
            /// target selects where focus goes after a save: 0 is the account lookup, 1 the invoice
            /// number, 2 the item box, and 3 the grid. Any other value, and case 3 with an empty or
            /// missing grid, fall back to the item box with its text selected.
            /// </summary>
            internal void FocusTarget()
            {
                switch (this.target)
                {
                    case 0:
                        this.owner.accountLookup.Focus();
                        break;
                    case 1:
                        this.owner.txtInvoiceNo.Focus();
                        this.owner.txtInvoiceNo.SelectAll();
                        break;
                    case 2:
                        this.owner.txtItem.Focus();
                        this.owner.txtItem.SelectAll();
                        break;
                    case 3:
                        if (this.owner.gridView == null || this.owner.gridView.RowCount == 0)
                        {
                            this.owner.txtItem.Focus();
                            this.owner.txtItem.SelectAll();
                            break;
                        }

                        this.owner.gridControl.Focus();
                        this.owner.gridView.Focus();
                        this.owner.gridView.FocusedRowHandle = 0;
                        // The first row's focus column is the item code column if present, else
                        // quantity, else a fallback column. The editor is opened only if that
                        // column allows editing.
                        GridColumn targetCol = this.owner.gridView.Columns[Localization2.UiStrings.ItemCodeField()]
                            ?? this.owner.gridView.Columns[Localization2.UiStrings.QuantityField()]
                            ?? this.owner.gridView.Columns[Localization2.UiStrings.FallbackFocusField()];
                        if (targetCol != null)
                        {
                            this.owner.gridView.FocusedColumn = targetCol;
                            if (targetCol.OptionsColumn.AllowEdit)
                            {
                                this.owner.gridView.ShowEditor();
                            }
                        }

                        break;
                    default:
                        this.owner.txtItem.Focus();
                        this.owner.txtItem.SelectAll();
                        break;
                }
            }
        }

        /// <summary>
        /// Adapts form methods to the item picker's callbacks. The caller sets owner and
        /// addRowAfterSelect before the picker is shown.
        /// </summary>
        private sealed class ItemPickerHost
        {
            public FrmInvoicePro owner;

            public bool addRowAfterSelect;

            internal int CountItems(string filter, int storeId)
            {
                return this.owner.CountPickerItems(filter, storeId);
            }

            internal DataTable LoadItems(string filter, int storeId, int pageIndex, int pageSize)
            {
                return this.owner.LoadPickerPage(filter, storeId, pageIndex, pageSize);
            }

            internal bool CanViewCost()
            {
                // Cost is hidden when no permission object is set.
                return this.owner.CurrentPermission?.CanViewCost ?? false;
            }

            internal DataTable LoadItemsByFilter(string filter, int storeId, int limit)
            {
                return this.owner.SearchItemsByTokens(filter, storeId, limit);
            }

            internal void PostCloseItemPicker(object sender, EventArgs e)
            {
                // Closing is posted through BeginInvoke, so the picker closes only after the
                // current event has finished.
                this.owner.BeginInvoke(new Action(this.owner.CloseItemPicker));
            }

            internal void ApplyPickedItems(List<FrmItemPicker.PickedItem> picked)
            {
                // The picked items and this host are wrapped in an action that is posted to the
                // form's thread. Adding the items and refocusing therefore happen after the
                // picker's callback returns.
                PickedItemsApplyAction action = new PickedItemsApplyAction();
                action.host = this;
                action.picked = picked;
                this.owner.BeginInvoke(new Action(action.ApplyPickedItemsAndFocus));
            }

            internal void ClearPickerOnClose(object sender, FormClosedEventArgs e)
            {
                // The reference is cleared only when the closed form is still the current popup.
                // An older picker closing late cannot clear a newer one.
                if (this.owner._itemPickerPopup == sender)
                {
                    this.owner._itemPickerPopup = null;
                }
            }
        }

        private sealed class ItemPickerPopupState
        {
            public FrmItemPicker frm;

            public ItemPickerHost host;

            internal void PositionPicker(object sender, EventArgs e)
            {
                try
                {
                    Point origin = this.host.owner.GetPickerScreenLocation();
                    Rectangle workingArea = Screen.FromControl(this.host.owner).WorkingArea;
                    // The picker is placed with its right edge at the origin and its top at the
                    // origin's Y, then clamped into the screen's working area. For example, with a
                    // working area 0 to 1920 wide, origin X 300 and width 500, the left edge is
                    // max(0, min(-200, 1420)) = 0.
                    int left = Math.Max(workingArea.Left, Math.Min(origin.X - this.frm.Width, workingArea.Right - this.frm.Width));
                    // Vertical clamp: with origin Y 900, height 400 and working-area bottom 1040,
                    // top is max(0, min(900, 640)) = 640, so the picker stays fully on screen.
                    int top = Math.Max(workingArea.Top, Math.Min(origin.Y, workingArea.Bottom - this.frm.Height));
                    this.frm.Location = new Point(left, top);
                }
                catch (Exception)
                {
                }
            }
        }

        private sealed class PickedItemsApplyAction
        {
            public List<FrmItemPicker.PickedItem> picked;

            public ItemPickerHost host;

            internal void ApplyPickedItemsAndFocus()
            {
                // Adds the picked items, honouring addRowAfterSelect. Then it clears the item box
                // and focuses it so the next item can be typed.
                this.host.owner.AddPickedItems(this.picked, this.host.addRowAfterSelect);
                this.host.owner.txtItem.Text = Localization2.UiStrings.EmptyValueText();
                this.host.owner.txtItem.Focus();
            }
        }
    }
}
