/*
 * Small sealed helper classes that carry values, usually including a reference to the owning
 * FrmInvoicePro, into delegates the form passes around: row predicates over DataRow, setters for
 * AppSettings2, and actions posted to the UI thread with BeginInvoke. Many of them read or write
 * the form's private fields directly (flyout flags, current account, undo manager, header-default
 * suspension), so their effects show up as shared form state rather than return values. Startup
 * runs through StartupState.RunTimedStep, which times, logs and isolates each step, while
 * FlyoutInitScope and ShownHandlerScope defer flyout and theme setup until the form has a window
 * handle. The account card flyout is built once by AccountCardState, and AccountFlyoutHandlers
 * hides it and keeps _accountFlyoutShown false whenever it hides. InvoiceDraftState holds the
 * captured data for saving a draft.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor;
using RalveDor.AppForms.Items;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : global::DevExpress.XtraEditors.XtraForm, global::System.IDisposable, global::RalveDor.Classes.IDaqiqGridLayoutOwner
    {
        /// <summary>
        /// Shared startup context: holds the form and records whether at least one timed step has
        /// finished without throwing.
        /// </summary>
        private sealed class StartupState
        {
            /// <summary>
            /// Set to true after a step returns normally and never reset in this class, so once any
            /// step succeeds it stays true for later steps.
            /// </summary>
            public bool anyStepCompleted;
            public global::RalveDor.AppForms.Invoice.FrmInvoicePro Form;

            /// <summary>
            /// Runs one startup action inside a performance scope and contains its failure, so a
            /// throwing step never stops the steps after it. Critical steps get threshold 500 and
            /// others 700. For example, RunTimedStep(a, name, true) that throws is logged under the
            /// Business category and also shows an error alert, while the same failure with
            /// isCritical false is only logged. A null step does nothing and still counts as
            /// completed.
            /// </summary>
            internal void RunTimedStep(global::System.Action step, string stepName, bool isCritical = false)
            {
                try
                {
                    // The using block disposes the scope even when the step throws, so the scope
                    // is closed before the catch block logs.
                    using (global::RalveDor.Classes.MelroliaPerformanceScope.Begin(global::Messages.MessageTexts.BJa() + stepName, isCritical ? 500 : 700))
                    {
                        step?.Invoke();
                    }

                    // Only reached when the step returned normally; a thrown exception jumps
                    // straight to the catch block.
                    anyStepCompleted = true;
                }
                catch (global::System.Exception ex)
                {
                    global::RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, global::RalveDor.Models.DaqiqErrorCategory.Business, global::Messages.MessageTexts.BJa() + stepName, global::Localization2.UiStrings.aDr(), null, global::Messages.MessageTexts.BJB() + stepName + global::Localization2.UiStrings.El(), null, null, null, global::RalveDor.Models.DaqiqErrorSeverity.Error);
                    // Only critical steps reach the user through xClsMain; non-critical failures
                    // stay in the log.
                    if (isCritical)
                    {
                        Form.xClsMain.ShowErrorAlert(global::Messages.MessageTexts.BJb() + stepName + global::Messages.MessageTexts.BJC());
                    }
                }
            }

            /// <summary>
            /// Replaces any existing undo manager with a new, empty SimpleUndoManager, so undo
            /// history from before this call is dropped.
            /// </summary>
            internal void ApplyUndoManager()
            {
                Form._undoManager = new SimpleUndoManager();
            }

            /// <summary>
            /// Two separate try blocks keep a failure in building the details panel or account
            /// flyout from skipping the theme. Theme failures are swallowed without logging.
            /// </summary>
            internal void BuildFlyoutsAndApplyTheme()
            {
                try
                {
                    // This runs as a deferred action, so the form may already be closing by the
                    // time it executes; building controls on a disposed form is skipped.
                    if (Form.IsDisposed || Form.Disposing)
                    {
                        return;
                    }

                    // The details panel is built before the account flyout; a throw in the first
                    // call skips the second but still lets the theme run.
                    Form.BuildDetailsPanel();
                    Form.CreateAccountFlyout();
                }
                catch (global::System.Exception ex)
                {
                    global::RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, global::RalveDor.Models.DaqiqErrorCategory.Ui, global::Messages.MessageTexts.BJc(), global::Localization2.UiStrings.aDr(), null, global::Messages.MessageTexts.BJD(), null, null, null, global::RalveDor.Models.DaqiqErrorSeverity.Error);
                }

                try
                {
                    // Checked again because the first block may have returned early or thrown, and
                    // the form can be disposed between the two blocks.
                    if (!Form.IsDisposed && !Form.Disposing)
                    {
                        global::RalveDor.Classes.MelroliaInvoiceThemeService.ApplyModernButtonsAndFields(Form);
                    }
                }
                catch (global::System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Defers the flyout-and-theme delegate until the form can process posted messages;
        /// StepRunner provides the form reference.
        /// </summary>
        private sealed class FlyoutInitScope
        {
            public global::System.Action initFlyoutsThenTheme;

            public global::RalveDor.AppForms.Invoice.FrmInvoicePro.StartupState StepRunner;

            /// <summary>
            /// With a handle, the delegate is posted via BeginInvoke so it runs after the current
            /// message finishes. If BeginInvoke throws, it runs synchronously instead. Without a
            /// handle, BeginInvoke is not attempted and the work is attached to the Shown event. A
            /// disposed or disposing form gets nothing scheduled.
            /// </summary>
            internal void ScheduleFlyoutInit()
            {
                if (StepRunner.Form.IsDisposed || StepRunner.Form.Disposing)
                {
                    return;
                }

                if (StepRunner.Form.IsHandleCreated)
                {
                    try
                    {
                        StepRunner.Form.BeginInvoke(initFlyoutsThenTheme);
                    }
                    catch
                    {
                        // Fallback path: the delegate then runs immediately on the calling thread.
                        initFlyoutsThenTheme();
                    }

                    return;
                }

                // A separate scope object keeps the exact handler delegate so it can later
                // unsubscribe itself.
                global::RalveDor.AppForms.Invoice.FrmInvoicePro.ShownHandlerScope shownHandlerScope = new global::RalveDor.AppForms.Invoice.FrmInvoicePro.ShownHandlerScope();
                shownHandlerScope.FlyoutInitParent = this;
                shownHandlerScope.onShown = null;
                // The delegate stored in onShown is the same instance added to Shown below;
                // removal with -= only works on a matching delegate, so the field must be filled
                // before subscribing.
                shownHandlerScope.onShown = shownHandlerScope.OnFormShown;
                StepRunner.Form.Shown += shownHandlerScope.onShown;
            }
        }

        /// <summary>
        /// One-shot Shown handler that posts the parent scope's flyout-and-theme delegate once the
        /// form is visible.
        /// </summary>
        private sealed class ShownHandlerScope
        {
            public global::System.EventHandler onShown;

            public global::RalveDor.AppForms.Invoice.FrmInvoicePro.FlyoutInitScope FlyoutInitParent;

            internal void OnFormShown(object sender, global::System.EventArgs e)
            {
                // Unsubscribes first, so the work is scheduled at most once even if Shown is
                // raised again.
                FlyoutInitParent.StepRunner.Form.Shown -= onShown;
                if (!FlyoutInitParent.StepRunner.Form.IsDisposed && !FlyoutInitParent.StepRunner.Form.Disposing)
                {
                    try
                    {
                        // Posting again, rather than calling directly, lets the Shown event finish
                        // before the flyouts and theme are built.
                        FlyoutInitParent.StepRunner.Form.BeginInvoke(FlyoutInitParent.initFlyoutsThenTheme);
                    }
                    catch
                    {
                        FlyoutInitParent.initFlyoutsThenTheme();
                    }
                }
            }
        }

        /// <summary>
        /// Holds the form for loading lookups and header data, plus an exception slot that the load
        /// routine reads.
        /// </summary>
        private sealed class EditModeLoadScope
        {
            public global::RalveDor.AppForms.Invoice.FrmInvoicePro Form;

            public global::System.Exception loadEx;

            /// <summary>
            /// Parameterless wrapper so the form's lookup binding can be passed as an Action.
            /// </summary>
            internal void BindLookupSources()
            {
                Form.BindLookupSources();
            }

            /// <summary>
            /// Refreshes header lookups, attaches popup events and syncs to the WPF surface,
            /// applying default header values only for a brand-new invoice. For example, with
            /// _isEditMode false, _loadingInvoice false and _currentInvoiceId 15,
            /// suspendInitialHeaderDefaults is true and ApplyDefaultInvoiceHeader is skipped. With
            /// the id at 0 and both flags false, the defaults are applied.
            /// </summary>
            internal void RunEditModeLoad()
            {
                try
                {
                    bool suspendInitialHeaderDefaults = Form._isEditMode || Form._loadingInvoice || Form._currentInvoiceId > 0;
                    // The previous value is saved and restored in finally, so an outer caller that
                    // already set the flag gets its own value back, even after an exception.
                    bool previousSuspendInitialHeaderDefaults = Form._suspendInitialHeaderDefaults;
                    Form._suspendInitialHeaderDefaults = suspendInitialHeaderDefaults;
                    try
                    {
                        Form.RefreshHeaderLookups();
                        Form.AttachLookupPopupEvents();
                        if (!suspendInitialHeaderDefaults)
                        {
                            Form.ApplyDefaultInvoiceHeader();
                        }
                        // The sync runs whether or not defaults were applied, so the WPF surface
                        // reflects either the loaded or the default header.
                        Form.SyncAllToHybridWpf();
                    }
                    finally
                    {
                        Form._suspendInitialHeaderDefaults = previousSuspendInitialHeaderDefaults;
                    }
                }
                catch (global::System.Exception ex)
                {
                    // Failures are logged and reported as an info message rather than rethrown, so
                    // the form stays open.
                    global::RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, global::RalveDor.Models.DaqiqErrorCategory.Business, global::Messages.MessageTexts.BJd(), global::Localization2.UiStrings.aDr(), null, global::Messages.MessageTexts.BJE(), null, null, null, global::RalveDor.Models.DaqiqErrorSeverity.Error);
                    Form.ShowInfoMessage(global::Messages.MessageTexts.BJe());
                }

                // loadEx is a public field read after the load attempt; when a caller has stored
                // an exception in it, a second info message appears even if the try block above
                // succeeded.
                if (loadEx != null)
                {
                    Form.ShowInfoMessage(global::Messages.MessageTexts.BJF());
                }
            }
        }

        /// <summary>
        /// Row predicate that matches rows whose account column, converted with SafeConvert.ToInt,
        /// equals AccountId.
        /// </summary>
        private sealed class AccountLookupContext
        {
            public int AccountId;

            internal bool MatchesAccount(global::System.Data.DataRow row)
            {
                return global::RalveDor.Invoice.SafeConvert.ToInt(row[global::Localization2.UiStrings.ey()]) == AccountId;
            }
        }

        /// <summary>
        /// Captures a checkbox value so it can be written into AppSettings2 through an
        /// Action&lt;AppSettings2&gt;.
        /// </summary>
        private sealed class ShareWhatsAppContext
        {
            public bool isChecked;

            internal void ApplyShareChecked(global::App.AppSettings2 settings)
            {
                settings.InvShareWhatsAppChecked = isChecked;
            }
        }

        /// <summary>
        /// Carries a scanned or picked barcode into the form. OnBarcodeEvent posts the apply
        /// delegate to the UI thread instead of doing the work inside the event.
        /// </summary>
        private sealed class BarcodeSelectScope
        {
            public global::RalveDor.AppForms.Invoice.FrmInvoicePro Form;

            public string barcode;

            public global::System.Action apply;

            /// <summary>
            /// Order matters here. Master data is reloaded first, then the barcode goes into both
            /// the WPF barcode box (when present) and txtItem, and only then is ProcessItemInput
            /// called, so it runs with the barcode already in txtItem.
            /// </summary>
            internal void ApplyBarcodeToForm()
            {
                // Posted work can arrive after the form closed; a disposed form is left untouched.
                if (Form.IsDisposed)
                {
                    return;
                }

                Form.LoadMasterData();
                if (Form._headerWpfSurface?.TxtItemBarcode != null)
                {
                    Form._headerWpfSurface.TxtItemBarcode.Text = barcode;
                }

                Form.txtItem.Text = barcode;
                Form.ProcessItemInput();
            }

            /// <summary>
            /// BeginInvoke returns immediately and queues apply on the form's UI thread; the form
            /// needs a window handle for this to succeed.
            /// </summary>
            internal void OnBarcodeEvent(object sender, global::System.EventArgs e)
            {
                Form.BeginInvoke(apply);
            }
        }

        /// <summary>
        /// Carries a chosen account id into the form; OnAccountEvent posts apply to the UI thread
        /// in the same way as the barcode scope.
        /// </summary>
        private sealed class AccountSelectScope
        {
            public global::RalveDor.AppForms.Invoice.FrmInvoicePro Form;

            public int accountId;

            public global::System.Action apply;

            /// <summary>
            /// Applies a selected account. Master data is reloaded, the id is kept as
            /// _prefillAccountId, and the pay type may change. The lookup is then set, synced to
            /// WPF, account details load asynchronously, and focus returns to item input. Example:
            /// pay type converting to 0, accountId 42 and CashCustomerAccountId 1 sets the pay type
            /// to 2. When accountId equals the cash account, the pay type stays 0.
            /// </summary>
            internal void ApplyAccountSelection()
            {
                if (Form.IsDisposed)
                {
                    return;
                }

                Form.LoadMasterData();
                // Recorded before the lookup's EditValue changes below.
                Form._prefillAccountId = accountId;
                if (Form.LkpPayType != null && global::RalveDor.Invoice.SafeConvert.ToInt(Form.LkpPayType.EditValue) == 0 && accountId != Form.CashCustomerAccountId)
                {
                    Form.LkpPayType.EditValue = 2;
                }

                Form.accountLookup.EditValue = accountId;
                Form.SyncAllToHybridWpf();
                // Asynchronous load, so account details can appear after focus has already moved
                // to the item input.
                Form.LoadAccountDetailsAsync(accountId);
                Form.FocusWpfItemInput(false);
            }

            internal void OnAccountEvent(object sender, global::System.EventArgs e)
            {
                Form.BeginInvoke(apply);
            }
        }

        /// <summary>
        /// Carries the list returned by the item picker so it can be added from a parameterless
        /// delegate.
        /// </summary>
        private sealed class PickedItemsHolder
        {
            public global::System.Collections.Generic.List<global::RalveDor.AppForms.Items.FrmItemPicker.PickedItem> picked;

            public global::RalveDor.AppForms.Invoice.FrmInvoicePro Form;

            internal void AddPickedAndFocus()
            {
                // Adds the picked items with true as the second argument, then clears and
                // refocuses item input for the next entry.
                Form.AddPickedItems(picked, true);
                Form.ClearAndFocusItemInput();
            }
        }

        /// <summary>
        /// Converts one batch row into an InvoiceBatchAllocation tied to the captured detailId.
        /// </summary>
        private sealed class BatchAllocationMapper
        {
            public int detailId;

            /// <summary>
            /// The batch, unit, store and batch-number columns are read without a Contains check,
            /// so a table lacking one of them throws from the DataRow indexer. Every later column
            /// is optional: a missing or DBNull value gives null dates, 0 quantity and unit cost,
            /// 30 alert days, IsExpired false and empty notes.
            /// </summary>
            internal global::RalveDor.AppForms.Invoice.InvoiceBatchAllocation MapBatchAllocation(global::System.Data.DataRow row)
            {
                global::RalveDor.AppForms.Invoice.InvoiceBatchAllocation invoiceBatchAllocation = new global::RalveDor.AppForms.Invoice.InvoiceBatchAllocation
                {
                    DetailID = detailId,
                    BatchID = global::RalveDor.AppForms.Invoice.FrmInvoicePro.ToIntOrZero(row[global::Localization2.UiStrings.cFD()]),
                    ItemUnitID = global::RalveDor.AppForms.Invoice.FrmInvoicePro.ToIntOrZero(row[global::Localization2.UiStrings.UnitIdField()]),
                    StoreID = global::RalveDor.AppForms.Invoice.FrmInvoicePro.ToIntOrZero(row[global::Localization2.UiStrings.hW()])
                };
                // Convert.ToString turns DBNull into an empty string, so BatchNo is never null.
                invoiceBatchAllocation.BatchNo = global::System.Convert.ToString(row[global::Localization2.UiStrings.awQ()]) ?? string.Empty;
                DateTime? productionDate;
                // Both the column's existence and a non-DBNull value are required before
                // converting; otherwise the date stays null.
                if (row.Table.Columns.Contains(global::Localization2.UiStrings.cvk()) && row[global::Localization2.UiStrings.cvk()] != global::System.DBNull.Value)
                {
                    productionDate = global::System.Convert.ToDateTime(row[global::Localization2.UiStrings.cvk()]);
                }
                else
                {
                    productionDate = null;
                }

                invoiceBatchAllocation.ProductionDate = productionDate;
                DateTime? expiryDate;
                if (row.Table.Columns.Contains(global::Localization2.UiStrings.cvL()) && row[global::Localization2.UiStrings.cvL()] != global::System.DBNull.Value)
                {
                    expiryDate = global::System.Convert.ToDateTime(row[global::Localization2.UiStrings.cvL()]);
                }
                else
                {
                    expiryDate = null;
                }

                invoiceBatchAllocation.ExpiryDate = expiryDate;
                invoiceBatchAllocation.Quantity = ((!row.Table.Columns.Contains(global::Localization2.UiStrings.QuantityAltField()) || row[global::Localization2.UiStrings.QuantityAltField()] == global::System.DBNull.Value) ? decimal.Zero : global::System.Convert.ToDecimal(row[global::Localization2.UiStrings.QuantityAltField()]));
                invoiceBatchAllocation.UnitCost = ((!row.Table.Columns.Contains(global::Localization2.UiStrings.ckc()) || row[global::Localization2.UiStrings.ckc()] == global::System.DBNull.Value) ? decimal.Zero : global::System.Convert.ToDecimal(row[global::Localization2.UiStrings.ckc()]));
                // Default of 30 applies when the column is absent or DBNull; a present value goes
                // through Convert.ToInt32.
                invoiceBatchAllocation.ExpiryAlertDays = ((!row.Table.Columns.Contains(global::Localization2.UiStrings.cvl()) || row[global::Localization2.UiStrings.cvl()] == global::System.DBNull.Value) ? 30 : global::System.Convert.ToInt32(row[global::Localization2.UiStrings.cvl()]));
                // Short-circuits to false when the column is missing or DBNull, so
                // Convert.ToBoolean only sees real values.
                invoiceBatchAllocation.IsExpired = row.Table.Columns.Contains(global::Localization2.UiStrings.gZW()) && row[global::Localization2.UiStrings.gZW()] != global::System.DBNull.Value && global::System.Convert.ToBoolean(row[global::Localization2.UiStrings.gZW()]);
                // Only existence is checked; a DBNull note becomes an empty string through
                // Convert.ToString.
                invoiceBatchAllocation.Notes = (row.Table.Columns.Contains(global::Localization2.UiStrings.HA()) ? (global::System.Convert.ToString(row[global::Localization2.UiStrings.HA()]) ?? string.Empty) : string.Empty);
                return invoiceBatchAllocation;
            }
        }

        /// <summary>
        /// Moves the grid to a given row's quantity cell and opens its editor with the text
        /// selected, ready to overtype.
        /// </summary>
        private sealed class GridFocusScope
        {
            public global::RalveDor.AppForms.Invoice.FrmInvoicePro Form;

            public int rowHandle;

            public global::DevExpress.XtraGrid.Columns.GridColumn colQty;

            /// <summary>
            /// Row and column are focused, scrolled into view and selected before the editor opens,
            /// so the editor appears on that cell. Any exception falls back to focusing txtItem.
            /// </summary>
            internal void FocusQuantityCell()
            {
                try
                {
                    Form.gridView.FocusedRowHandle = rowHandle;
                    Form.gridView.FocusedColumn = colQty;
                    Form.gridView.MakeRowVisible(rowHandle);
                    Form.gridView.SelectCell(rowHandle, colQty);
                    // Closing first ends any editor open on another cell, so ShowEditor opens a
                    // fresh one for the quantity cell.
                    Form.gridView.CloseEditor();
                    Form.gridView.ShowEditor();
                    // ActiveEditor can be null if no editor opened; the null-conditional calls
                    // then do nothing.
                    Form.gridView.ActiveEditor?.Focus();
                    Form.gridView.ActiveEditor?.SelectAll();
                }
                catch (global::System.Exception)
                {
                    // Fallback keeps keyboard focus usable by selecting the item input text
                    // instead.
                    Form.txtItem.Focus();
                    Form.txtItem.SelectAll();
                }
            }
        }

        /// <summary>
        /// Captures the picker's show-all-units choice for writing into AppSettings2.
        /// </summary>
        private sealed class PickerShowAllSetter
        {
            public bool showAll;

            internal void ApplyShowAllUnits(global::App.AppSettings2 settings)
            {
                settings.InvPickerShowAllUnits = showAll;
            }
        }

        /// <summary>
        /// Row tests used when choosing an item unit. Each has* flag, when false, makes its check
        /// skip that column entirely, so the column is never read. The three delegate fields hold
        /// predicate and selector functions with the same signatures as the methods below.
        /// </summary>
        private sealed class ItemUnitMatchFilters
        {
            public bool hasComposition;

            public bool hasMode;

            public bool hasBarcode;

            public string exact;

            public bool hasCode;

            public bool hasFactor;

            public bool hasDefault;

            public global::System.Func<global::System.Data.DataRow, bool> MatchesPrimary;

            public global::System.Func<global::System.Data.DataRow, decimal> FactorSelector;

            public global::System.Func<global::System.Data.DataRow, bool> DefaultMatcher;

            /// <summary>
            /// True when composition is enabled and the composition value is above 0, or mode is
            /// enabled and the mode value is non-zero. Example: hasComposition false, hasMode true
            /// and a mode of 3 gives true; both flags false always gives false.
            /// </summary>
            internal bool MatchesCompositionOrMode(global::System.Data.DataRow row)
            {
                if (hasComposition && global::RalveDor.Invoice.SafeConvert.ToInt(row[global::Localization2.UiStrings.cet()]) > 0)
                {
                    return true;
                }

                if (hasMode && global::RalveDor.Invoice.SafeConvert.ToInt(row[global::Localization2.UiStrings.fMQ()]) != 0)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Compares exact against the barcode column first, then the code column, both ordinal
            /// and case-insensitive, so "ab12" matches "AB12".
            /// </summary>
            internal bool MatchesBarcodeOrCode(global::System.Data.DataRow row)
            {
                if (hasBarcode && string.Equals(global::System.Convert.ToString(row[global::Localization2.UiStrings.MZ()]), exact, global::System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (hasCode && string.Equals(global::System.Convert.ToString(row[global::Localization2.UiStrings.My()]), exact, global::System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Example: hasFactor true and a factor of 12 returns 12; a factor of 0 or -5 returns
            /// decimal.MaxValue instead; hasFactor false returns 1. A zero or negative factor
            /// therefore never becomes the smallest value.
            /// </summary>
            internal decimal GetConversionFactor(global::System.Data.DataRow row)
            {
                decimal factor = (hasFactor ? global::RalveDor.Invoice.SafeConvert.ToDecimal(row[global::Localization2.UiStrings.BYo()]) : decimal.One);
                if (!(factor <= decimal.Zero))
                {
                    return factor;
                }

                return decimal.MaxValue;
            }

            /// <summary>
            /// Only a converted value of exactly 1 marks the default unit; a disabled flag always
            /// means not default.
            /// </summary>
            internal bool IsDefaultUnit(global::System.Data.DataRow row)
            {
                if (!hasDefault)
                {
                    return false;
                }

                return global::RalveDor.Invoice.SafeConvert.ToInt(row[global::Localization2.UiStrings.ByJ()]) == 1;
            }
        }

        /// <summary>
        /// Binds a row handle to an EventHandler so the event picks an item for that specific row.
        /// </summary>
        private sealed class RowFocusHandlerScope
        {
            public global::RalveDor.AppForms.Invoice.FrmInvoicePro Form;

            public int rowHandle;

            internal void OnRowFocusEvent(object sender, global::System.EventArgs e)
            {
                Form.PickItemForRow(rowHandle);
            }
        }

        /// <summary>
        /// Row predicate that matches on the unit id column against itemUnitId.
        /// </summary>
        private sealed class ItemUnitFilter
        {
            public int itemUnitId;

            internal bool MatchesItemUnit(global::System.Data.DataRow row)
            {
                return global::RalveDor.Invoice.SafeConvert.ToInt(row[global::Localization2.UiStrings.UnitIdField()]) == itemUnitId;
            }
        }

        /// <summary>
        /// Wraps a resolved store id so it can be assigned from a delegate returning object.
        /// </summary>
        private sealed class StoreResolveScope
        {
            public global::RalveDor.AppForms.Invoice.FrmInvoicePro Form;

            public int resolved;

            /// <summary>
            /// An assignment expression yields the assigned value, so this returns resolved boxed
            /// as object after setting LkpStore.
            /// </summary>
            internal object SetStoreEdit()
            {
                return Form.LkpStore.EditValue = resolved;
            }
        }

        /// <summary>
        /// Same default-unit rule as IsDefaultUnit: a disabled flag gives false, otherwise the
        /// column must equal 1.
        /// </summary>
        private sealed class DefaultRowFilter
        {
            public bool hasDefault;

            internal bool IsDefaultRow(global::System.Data.DataRow row)
            {
                if (!hasDefault)
                {
                    return false;
                }

                return global::RalveDor.Invoice.SafeConvert.ToInt(row[global::Localization2.UiStrings.ByJ()]) == 1;
            }
        }

        /// <summary>
        /// Row predicate for a stock line in a given store with a given barcode.
        /// </summary>
        private sealed class ItemLineContext
        {
            public int storeId;

            public string barcode;

            /// <summary>
            /// Store is compared first. When the barcode cell is null, the EmptyValueText() result
            /// is compared instead, ordinal and case-insensitive.
            /// </summary>
            internal bool MatchesStoreBarcode(global::System.Data.DataRow row)
            {
                if (global::RalveDor.Invoice.SafeConvert.ToInt(row[global::Localization2.UiStrings.hW()]) == storeId)
                {
                    return (row[global::Localization2.UiStrings.MZ()]?.ToString() ?? global::Localization2.UiStrings.EmptyValueText()).Equals(barcode, global::System.StringComparison.OrdinalIgnoreCase);
                }

                return false;
            }
        }

        /// <summary>
        /// Row predicate for a specific unit and store, optionally narrowed by composition and
        /// mode.
        /// </summary>
        private sealed class CompositionModeFilter
        {
            public int itemUnitId;

            public int storeId;

            public int wantedCompositionId;

            public int wantedMode;

            /// <summary>
            /// Unit and store must both match. Composition and mode are compared only when their
            /// columns exist, so a table lacking both matches on unit and store alone. Example:
            /// wanted composition 5 with a row value of 5, and wanted mode 0 with a row mode of 1,
            /// gives false.
            /// </summary>
            internal bool MatchesItemStoreComposition(global::System.Data.DataRow row)
            {
                if (global::RalveDor.Invoice.SafeConvert.ToInt(row[global::Localization2.UiStrings.UnitIdField()]) != itemUnitId || global::RalveDor.Invoice.SafeConvert.ToInt(row[global::Localization2.UiStrings.hW()]) != storeId)
                {
                    return false;
                }

                if (!row.Table.Columns.Contains(global::Localization2.UiStrings.cet()) || global::RalveDor.Invoice.SafeConvert.ToInt(row[global::Localization2.UiStrings.cet()]) == wantedCompositionId)
                {
                    if (!row.Table.Columns.Contains(global::Localization2.UiStrings.fMQ()))
                    {
                        return true;
                    }

                    return global::RalveDor.Invoice.SafeConvert.ToInt(row[global::Localization2.UiStrings.fMQ()]) == wantedMode;
                }

                return false;
            }
        }

        /// <summary>
        /// Carries the id and reference of an invoice to delete through the form's shared xInvoice
        /// object.
        /// </summary>
        private sealed class DeleteInvoiceContext
        {
            public global::RalveDor.AppForms.Invoice.FrmInvoicePro Form;

            public int invId;

            public long invRef;

            /// <summary>
            /// The id and reference are written immediately before DeleteInvoice, overwriting
            /// whatever invoice xInvoice held, so the delete targets these values.
            /// </summary>
            internal void DeleteInvoiceRecord()
            {
                Form.xInvoice.InvoiceID = invId;
                Form.xInvoice.InvoiceRef = invRef;
                Form.xInvoice.DeleteInvoice();
            }
        }

        /// <summary>
        /// Row predicate that matches on the store column against storeId.
        /// </summary>
        private sealed class StoreLookupState
        {
            public int storeId;

            internal bool MatchesStore(global::System.Data.DataRow row)
            {
                return global::RalveDor.Invoice.SafeConvert.ToInt(row[global::Localization2.UiStrings.hW()]) == storeId;
            }
        }

        /// <summary>
        /// Holds controls already taken out of a container so they can be disposed afterwards.
        /// </summary>
        private sealed class ClearChildrenState
        {
            public global::System.Collections.Generic.List<global::System.Windows.Forms.Control> removed;

            /// <summary>
            /// Skips null and already-disposed entries, so running it twice on the same list does
            /// not dispose anything again.
            /// </summary>
            internal void DisposeRemoved()
            {
                foreach (global::System.Windows.Forms.Control item in removed)
                {
                    if (item != null && !item.IsDisposed)
                    {
                        item.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Looks for an existing account whose text matches what the user typed before quick-adding
        /// a new one.
        /// </summary>
        private sealed class QuickAddAccountState
        {
            public string typed;

            /// <summary>
            /// Deleted rows are skipped first, because reading field values from a deleted DataRow
            /// throws. The typed text is then compared against three string columns in turn,
            /// ignoring case under the current culture, and null cells become the EmptyValueText()
            /// result. Any single match returns true.
            /// </summary>
            internal bool MatchesTypedText(global::System.Data.DataRow row)
            {
                if (row.RowState != global::System.Data.DataRowState.Deleted)
                {
                    if (!string.Equals(row.Field<string>(global::Localization2.UiStrings.aa()) ?? global::Localization2.UiStrings.EmptyValueText(), typed, global::System.StringComparison.CurrentCultureIgnoreCase) && !string.Equals(row.Field<string>(global::Localization2.UiStrings.z()) ?? global::Localization2.UiStrings.EmptyValueText(), typed, global::System.StringComparison.CurrentCultureIgnoreCase))
                    {
                        return string.Equals(row.Field<string>(global::Localization2.UiStrings.exu()) ?? global::Localization2.UiStrings.EmptyValueText(), typed, global::System.StringComparison.CurrentCultureIgnoreCase);
                    }

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Shows the account summary card as a borderless floating form under the account lookup.
        /// The card is built once and reused while it stays undisposed.
        /// </summary>
        private sealed class AccountCardState
        {
            public global::RalveDor.AppForms.Invoice.FrmInvoicePro Form;

            public int AccountId;

            internal void ShowAccountFlyout()
            {
                // Everything is inside a try whose catch is empty, so failures while building,
                // loading or positioning leave the card unshown without any message.
                try
                {
                    // The details panel is hidden first, so the two panels are not open together.
                    if (Form._detailsShown)
                    {
                        Form.HideDetailsPanel();
                    }

                    // The flyout, its handlers and the WPF card surface are created only when
                    // there is no flyout or it was disposed.
                    if (Form._proAccountFlyout == null || Form._proAccountFlyout.IsDisposed)
                    {
                        global::RalveDor.AppForms.Invoice.FrmInvoicePro.AccountFlyoutHandlers handlers = new global::RalveDor.AppForms.Invoice.FrmInvoicePro.AccountFlyoutHandlers();
                        handlers.Parent = this;
                        handlers.Flyout = new global::DevExpress.XtraEditors.XtraForm
                        {
                            FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.None,
                            StartPosition = global::System.Windows.Forms.FormStartPosition.Manual,
                            ShowInTaskbar = false,
                            KeyPreview = true,
                            ClientSize = new global::System.Drawing.Size(540, 530),
                            MinimumSize = new global::System.Drawing.Size(480, 420),
                            MaximumSize = new global::System.Drawing.Size(600, 560),
                            Padding = new global::System.Windows.Forms.Padding(0),
                            RightToLeft = global::System.Windows.Forms.RightToLeft.Yes,
                            RightToLeftLayout = true
                        };
                        // The handlers capture this Flyout instance; each of them hides it and
                        // clears _accountFlyoutShown.
                        handlers.Flyout.Deactivate += handlers.OnFlyoutDeactivate;
                        // The card surface is replaced only together with the flyout, so
                        // Form._proAccountCardSurface always belongs to the host in the current
                        // flyout.
                        Form._proAccountCardSurface = new InvoiceAccountSummaryCardWpfSurface();
                        Form._proAccountCardSurface.CloseRequested += handlers.HideFlyout;
                        Form._proAccountCardSurface.StatementRequested += handlers.OnStatementRequested;
                        handlers.Flyout.KeyDown += handlers.OnFlyoutKeyDown;
                        handlers.Flyout.Deactivate += handlers.OnFlyoutLostFocus;
                        // ElementHost places the WPF card inside the WinForms flyout and fills its
                        // client area.
                        var host = new global::System.Windows.Forms.Integration.ElementHost
                        {
                            Dock = global::System.Windows.Forms.DockStyle.Fill,
                            Child = Form._proAccountCardSurface
                        };
                        handlers.Flyout.Controls.Add(host);
                        Form._proAccountFlyout = handlers.Flyout;
                    }

                    // Form state is updated before fetching, so _currentAccountId already points
                    // at this account when the summary is bound.
                    Form._accountFlyoutShown = true;
                    Form._currentAccountId = AccountId;
                    Form._currentAccountName = Form.accountLookup?.Text ?? global::Localization2.UiStrings.EmptyValueText();
                    // The summary is fetched synchronously each time the card is shown, so it
                    // reflects current data rather than a cached result.
                    global::RalveDor.AppForms.Invoice.InvoiceAccountSummaryData invoiceAccountSummaryData = global::RalveDor.AppForms.Invoice.InvoiceAccountSummaryService.FetchSummary(AccountId);
                    Form._proAccountCardSurface.BindData(invoiceAccountSummaryData);
                    if (Form._headerWpfSurface?.AccountLookup != null && Form._headerWpfSurface.AccountLookup.IsLoaded)
                    {
                        try
                        {
                            // Both bottom corners are converted to screen points and the larger X
                            // is taken, because with right-to-left layout either corner may end up
                            // on the right. Example: corners at X 900 and 1200 with bottom Y 300
                            // give rightEdge 1200 and top 306; with a flyout width of 540 the left
                            // edge becomes 660. A rightEdge of 400 gives -140, which is clamped to
                            // 10.
                            global::System.Windows.Point bottomLeft = Form._headerWpfSurface.AccountLookup.PointToScreen(new global::System.Windows.Point(0, Form._headerWpfSurface.AccountLookup.ActualHeight));
                            global::System.Windows.Point bottomRight = Form._headerWpfSurface.AccountLookup.PointToScreen(new global::System.Windows.Point(Form._headerWpfSurface.AccountLookup.ActualWidth, Form._headerWpfSurface.AccountLookup.ActualHeight));
                            int rightEdge = (int)global::System.Math.Max(bottomLeft.X, bottomRight.X);
                            int top = (int)global::System.Math.Max(bottomLeft.Y, bottomRight.Y) + 6;
                            Form._proAccountFlyout.Location = new global::System.Drawing.Point(global::System.Math.Max(10, rightEdge - Form._proAccountFlyout.Width), top);
                        }
                        catch
                        {
                            // When conversion fails the flyout is centered on its parent instead
                            // of placed under the lookup.
                            Form._proAccountFlyout.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterParent;
                        }
                    }
                    else
                    {
                        Form._proAccountFlyout.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterParent;
                    }

                    // Show(Form) makes the main form the owner, so the flyout stays above it.
                    Form._proAccountFlyout.Show(Form);
                    Form._proAccountFlyout.BringToFront();
                }
                catch (global::System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Event handlers for the account flyout. Each path that hides the flyout also sets
        /// _accountFlyoutShown to false, so the flag matches its visibility.
        /// </summary>
        private sealed class AccountFlyoutHandlers
        {
            public global::DevExpress.XtraEditors.XtraForm Flyout;

            public global::RalveDor.AppForms.Invoice.FrmInvoicePro.AccountCardState Parent;

            internal void OnFlyoutDeactivate(object sender, global::System.EventArgs e)
            {
                Flyout.Hide();
                Parent.Form._accountFlyoutShown = false;
            }

            internal void HideFlyout()
            {
                Flyout.Hide();
                Parent.Form._accountFlyoutShown = false;
            }

            /// <summary>
            /// Hides the card, takes the account id from the event argument as _currentAccountId,
            /// then calls OnStatementClick, so the statement opens for the card's account.
            /// </summary>
            internal void OnStatementRequested(int accountId)
            {
                Flyout.Hide();
                Parent.Form._accountFlyoutShown = false;
                Parent.Form._currentAccountId = accountId;
                Parent.Form.OnStatementClick(Parent.Form, global::System.EventArgs.Empty);
            }

            /// <summary>
            /// Only Escape closes the flyout; marking it handled stops further processing of the
            /// key. KeyPreview on the flyout lets it see keys pressed inside the hosted card.
            /// </summary>
            internal void OnFlyoutKeyDown(object sender, global::System.Windows.Forms.KeyEventArgs e)
            {
                if (e.KeyCode == global::System.Windows.Forms.Keys.Escape)
                {
                    Flyout.Hide();
                    Parent.Form._accountFlyoutShown = false;
                    e.Handled = true;
                }
            }

            internal void OnFlyoutLostFocus(object sender, global::System.EventArgs e)
            {
                Flyout.Hide();
                Parent.Form._accountFlyoutShown = false;
            }
        }

        /// <summary>
        /// Writes the account info labels for either a placeholder state or an empty state, and
        /// loads the account summary for accountId.
        /// </summary>
        private sealed class AccountInfoScope
        {
            public global::RalveDor.AppForms.Invoice.FrmInvoicePro Form;

            public int accountId;

            internal void ApplyAccountLabels()
            {
                // Only the balance and last-transaction labels are checked before writing to all
                // six labels.
                if (Form.lblAccBalance == null || Form.lblAccLastTrans == null)
                {
                    return;
                }

                Form.lblAccName.Text = global::Messages.MessageTexts.vX();
                Form.lblAccPhone.Text = global::Messages.MessageTexts.vx();
                Form.lblAccAddress.Text = global::Messages.MessageTexts.vY();
                Form.lblAccBalance.Text = global::Messages.MessageTexts.vy();
                Form.lblAccLastTrans.Text = global::Messages.MessageTexts.vZ();
                Form.lblAccStatus.Text = global::Messages.MessageTexts.vz();
                // Dark gray for the balance and status labels; ApplyEmptyAccountLabels uses red
                // instead.
                Form.lblAccBalance.Appearance.ForeColor = global::System.Drawing.Color.FromArgb(64, 64, 64);
                Form.lblAccStatus.Appearance.ForeColor = global::System.Drawing.Color.FromArgb(64, 64, 64);
            }

            internal global::RalveDor.AppForms.Invoice.FrmInvoicePro.AccountInfo LoadAccountSummary()
            {
                return Form.LoadAccountSummary(accountId);
            }

            /// <summary>
            /// Empty-account labels: the texts are replaced and both balance and status turn red.
            /// </summary>
            internal void ApplyEmptyAccountLabels()
            {
                if (Form.lblAccBalance == null)
                {
                    return;
                }

                Form.lblAccName.Text = global::Messages.MessageTexts.BJf();
                Form.lblAccPhone.Text = global::Localization2.UiStrings.Ghv();
                Form.lblAccAddress.Text = global::Localization2.UiStrings.GhV();
                Form.lblAccBalance.Text = global::Messages.MessageTexts.BJG();
                Form.lblAccLastTrans.Text = global::Messages.MessageTexts.qm();
                Form.lblAccStatus.Text = global::Messages.MessageTexts.qU();
                Form.lblAccBalance.Appearance.ForeColor = global::System.Drawing.Color.Red;
                Form.lblAccStatus.Appearance.ForeColor = global::System.Drawing.Color.Red;
            }
        }

        /// <summary>
        /// Pairs a loaded summary with its parent scope so it can be applied later through a
        /// parameterless delegate.
        /// </summary>
        private sealed class AccountSummaryScope
        {
            public global::RalveDor.AppForms.Invoice.FrmInvoicePro.AccountInfo summary;

            public global::RalveDor.AppForms.Invoice.FrmInvoicePro.AccountInfoScope Parent;

            /// <summary>
            /// Same label guard as ApplyAccountLabels, then hands the summary to
            /// RefreshAccountInfo.
            /// </summary>
            internal void ApplySummary()
            {
                if (Parent.Form.lblAccBalance == null || Parent.Form.lblAccLastTrans == null)
                {
                    return;
                }

                Parent.Form.RefreshAccountInfo(summary);
            }
        }

        /// <summary>
        /// Carries an account chosen elsewhere into the lookup and then opens the account card.
        /// </summary>
        private sealed class AccountFlyoutState
        {
            public global::RalveDor.AppForms.Invoice.FrmInvoicePro Form;

            public int accountId;

            public string accountName;

            /// <summary>
            /// The id is set first; the display text is overwritten only when a name was supplied.
            /// Exceptions, including any from ShowAccountCard, are swallowed.
            /// </summary>
            internal void ApplyAccountToLookup()
            {
                try
                {
                    Form.accountLookup.EditValue = accountId;
                    if (!string.IsNullOrEmpty(accountName))
                    {
                        Form.accountLookup.Text = accountName;
                    }

                    Form.ShowAccountCard();
                }
                catch (global::System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Wraps the balance lookup for a captured accountId so it can run as a
        /// Func&lt;decimal&gt;.
        /// </summary>
        private sealed class AccountBalanceScope
        {
            public int accountId;

            internal decimal GetAccountBalance()
            {
                // A new Invoice instance is created for each call, so no instance state carries
                // over between lookups.
                return new global::RalveDor.Invoice().Data_Get_AccountBalance(accountId);
            }
        }

        private sealed partial class InvoiceDraftState
        {
            /// <summary>
            /// Copy of the invoice lines table captured for the draft.
            /// </summary>
            public global::System.Data.DataTable linesCopy;

            public global::RalveDor.AppForms.Invoice.FrmInvoicePro Form;

            public int defaultStoreId;

            /// <summary>
            /// Quantities keyed by the (detailId, unitId) pair, so one detail with two units keeps
            /// two separate entries.
            /// </summary>
            public global::System.Collections.Generic.Dictionary<(int detailId, int unitId), decimal> originalQtySnapshot;

            /// <summary>
            /// Tells whether the draft is for an update rather than a new invoice.
            /// </summary>
            public bool isUpdate;

            /// <summary>
            /// Store id to string map captured alongside defaultStoreId.
            /// </summary>
            public global::System.Collections.Generic.Dictionary<int, string> storeMap;
        }
    }
}
