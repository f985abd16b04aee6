/*
 * Builds and drives the chart-of-accounts form's secondary behavior: a tree of accounts bound to
 * `xAccount.Dt_Get`, view-only field locking, a right-click menu for grid export and printing, and
 * a hidden keyboard unlock that allows editing of system accounts. `_systemEditUnlockActive`,
 * `_unlockCaptureArmed` and `_unlockBuffer` are shared between the Control-key handler,
 * `ProcessCmdKey`, `HandleUnlockKey` and `RefreshUpdateButton`. That shared state decides whether
 * the update button is enabled for a focused system account. Printing and PDF export share one
 * path. `BuildReport` copies the account table through `BuildReportTable`, then stacks a report
 * header, a column-header band, a bound detail band and the band returned by `ApplyViewMode`.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.Data.Filtering;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.DXErrorProvider;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraReports.UI;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraSplashScreen;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.Security;
using RalveDor.SQLControl.EntityDAL.SqlControl.SQLCtrl;
using RalveDor.OrdersPayment;

namespace RalveDor.AppForms.Accounts
{
    /// <summary>
    /// Account Add/Edit Form
    /// Enhanced account management with categories and features
    /// </summary>
    public partial class FrmAccountAddEdit : FrmTmp
    {
        #region Tree Preparation

        /// <summary>
        /// Prepares the chart of accounts in tree structure
        /// </summary>
        private void BindAccountTree()
        {
            // Without a tree control or a loaded account table there is nothing to bind, so the
            // tree is left as it was.
            if (treeListAccounts == null || xAccount == null || xAccount.Dt_Get == null) return;

            // Suspends redraw while columns and binding are rebuilt; the matching `EndUpdate` sits
            // in `finally` so the tree is not left locked if any setup step throws.
            treeListAccounts.BeginUpdate();

            try
            {
                // Detaching the data source before clearing columns lets the columns be rebuilt
                // from scratch on every call instead of piling up duplicates from earlier
                // bindings.
                treeListAccounts.DataSource = null;
                treeListAccounts.Columns.Clear();

                TreeListColumn codeColumn = new TreeListColumn
                {
                    FieldName = Localization2.UiStrings.z(),
                    Caption = Localization2.UiStrings.DAs(),
                    Visible = true,
                    Width = 120,
                    VisibleIndex = 0
                };
                codeColumn.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
                treeListAccounts.Columns.Add(codeColumn);

                treeListAccounts.Columns.Add(new TreeListColumn
                {
                    FieldName = Localization2.UiStrings.aa(),
                    Caption = Localization2.UiStrings.aB(),
                    Visible = true,
                    Width = 320,
                    VisibleIndex = 1
                });

                // This column is hidden but present, carrying the same field that the next line
                // uses as `KeyFieldName`, so each node keeps its key value without showing it.
                treeListAccounts.Columns.Add(new TreeListColumn
                {
                    FieldName = Localization2.UiStrings.ey(),
                    Visible = false
                });

                // The key and parent field names let the tree turn the flat table into a
                // hierarchy: a row becomes the child of the row whose key equals its parent value.
                treeListAccounts.KeyFieldName = Localization2.UiStrings.ey();
                treeListAccounts.ParentFieldName = Localization2.UiStrings.CPR();

                // The tree is for browsing only; edits go through the form's own fields.
                treeListAccounts.OptionsBehavior.ReadOnly = true;
                treeListAccounts.OptionsView.ShowColumns = true;
                treeListAccounts.OptionsView.ShowIndicator = false;
                treeListAccounts.OptionsView.AutoWidth = false;

                // Binding comes last, after columns and key/parent fields are set, so the
                // hierarchy is built with the final configuration.
                treeListAccounts.DataSource = xAccount.Dt_Get;
                // Expands level 0, so top-level accounts open to show their direct children while
                // deeper branches stay collapsed.
                treeListAccounts.ExpandToLevel(0);
            }
            finally
            {
                // Always runs, even on an exception, so the tree resumes painting.
                treeListAccounts.EndUpdate();
            }
        }

        #endregion Tree Preparation

        #region View Mode

        /// <summary>
        /// Toggles view-only mode for form fields
        /// </summary>
        private void SetViewOnly(bool value)
        {
            // Stores the mode flag before changing any control, so code that runs afterwards, such
            // as `ApplyEditVisibility`, sees the new mode.
            viewOnly = value;

            // Set all editable fields to read-only
            foreach (var control in new BaseEdit[]
            {
                TxtAccountCode,
                TxtAccountName,
                LookUpParent,
                CmbAccountType,
                CmbAccountCat,
                TxtNotes,
                TxtEmail,
                TxtPhone,
                TxtAddress,
                TxtCreditLimit,
                LkpDefaultPriceTier,
                TxtContactPerson,
                cmbCurrencyPolicy,
                lkpDefaultCurrency,
                chkIsMonetary,
                chkAllowRevaluation
            })
            {
                // Each listed editor is checked for null before it is locked; in view mode it also
                // drops out of the tab order so keyboard focus skips it.
                if (control != null)
                {
                    control.ReadOnly = value;
                    control.TabStop = !value;
                }
            }

            // These four are toggled through `AutoCheck` rather than `ReadOnly`; with `AutoCheck`
            // off, a click no longer flips their checked state.
            foreach (var control in new[] { RdMain, RdSub, RdMaden, RdDaen })
            {
                if (control != null)
                {
                    control.AutoCheck = !value;
                    control.TabStop = !value;
                }
            }

            // Save is then enabled and shown only outside view mode, and only with add or edit
            // permission.
            ApplyEditVisibility();

            // Adjust toolbar buttons
            BtnSave.Enabled = !value && (CurrentPermission.CanAdd || CurrentPermission.CanEdit);
            // New and Delete depend solely on permissions, not on view mode, so they stay usable
            // while the fields are locked.
            BtnNew.Enabled = CurrentPermission.CanAdd;
            BtnDelete.Enabled = CurrentPermission.CanDelete;

            // Adjust visibility based on mode
            BtnSave.Visibility = value ? BarItemVisibility.Never : BarItemVisibility.Always;
            BtnNew.Visibility = CurrentPermission.CanAdd ? BarItemVisibility.Always : BarItemVisibility.Never;
            BtnDelete.Visibility = CurrentPermission.CanDelete ? BarItemVisibility.Always : BarItemVisibility.Never;
        }

        #endregion View Mode

        #region Context Menu

        /// <summary>
        /// Returns the focused account ID, or 0 when no valid account is focused.
        /// </summary>
        private int GetFocusedAccountId()
        {
            // A negative focused handle means no data row is focused, such as no focus or a group
            // row, so 0 is returned as "no account".
            GridView view = CurrentGridView;
            if (view == null || view.FocusedRowHandle < 0) return 0;

            // Only rows backed by a `DataRowView` carry an account table; any other row object
            // yields 0.
            DataRowView drv = view.GetFocusedRow() as DataRowView;
            if (drv?.Row == null || drv.Row.Table == null) return 0;

            // The key column is the same field the tree uses as its key, and is looked up by name
            // so a grid bound to a table without it still returns 0 rather than throwing.
            string keyField = Localization2.UiStrings.ey();
            if (!drv.Row.Table.Columns.Contains(keyField)) return 0;

            object value = drv[keyField];
            // Null and `DBNull` both mean an unsaved or empty key.
            if (value == null || value == DBNull.Value) return 0;

            // The value goes through its string form, so an int 42 or a long 42 both give 42,
            // while a decimal 42.5 gives "42.5", fails to parse and returns 0; zero and negative
            // ids also collapse to 0.
            if (!int.TryParse(Convert.ToString(value), out int accountId) || accountId <= 0) return 0;
            return accountId;
        }

        /// <summary>
        /// Indicates whether the focused account is a system account.
        /// </summary>
        private bool IsFocusedAccountSystem()
        {
            // Id 0 short-circuits, so no system lookup happens without a focused account.
            int accountId = GetFocusedAccountId();
            return accountId > 0 && xAccount.IsAccountSystem(accountId);
        }

        /// <summary>
        /// Normal accounts follow the edit permission; system accounts also require the edit unlock.
        /// </summary>
        private bool CanEditAccountId(int accountId)
        {
            // An id of 0 or below, which is what `GetFocusedAccountId` returns for nothing
            // focused, is never editable.
            if (accountId <= 0) return false;
            // Ordinary accounts need only the edit permission.
            if (!xAccount.IsAccountSystem(accountId)) return CurrentPermission.CanEdit;

            // A system account needs both the edit permission and an active unlock; either alone
            // returns false.
            return CurrentPermission.CanEdit && _systemEditUnlockActive;
        }

        /// <summary>
        /// Activates system account editing after a successful unlock sequence.
        /// </summary>
        private void UnlockSystemEdit()
        {
            // Enables unlock mode and disarms capture with an empty buffer, so later keystrokes go
            // back to normal handling.
            _systemEditUnlockActive = true;
            _unlockCaptureArmed = false;
            _unlockBuffer = string.Empty;
            RefreshUpdateButton();
            ApplyEditVisibility();

            // Shows the confirmation for 5000, passed as the duration argument, after the update
            // button and field visibility have been refreshed for the new state.
            MelroliaNotificationService.Show(Messages.MessageTexts.acL(), Messages.MessageTexts.acl(), 5000);
        }

        /// <summary>
        /// Cancels the current unlock sequence and records an abandoned attempt when input was captured.
        /// </summary>
        private void AbandonUnlockAttempt()
        {
            // An attempt is registered as abandoned only when capture was armed and at least one
            // character had been collected; a bare Control press followed by nothing is not
            // recorded.
            if (_unlockCaptureArmed && !string.IsNullOrEmpty(_unlockBuffer))
            {
                MelroliaDeveloperGate.RegisterAbandonedProbe(Messages.MessageTexts.acM());
            }

            // Capture is always disarmed and cleared, whether or not anything was recorded.
            _unlockCaptureArmed = false;
            _unlockBuffer = string.Empty;
        }

        #region حماية الحساب الرئيسي

        /// <summary>
        /// Converts letter, digit, dash and dollar keys from WinForms key data.
        /// </summary>
        private char? KeyToChar(System.Windows.Forms.Keys keyData)
        {
            // Masks off modifier bits so Shift, Control or Alt do not change the key code compared
            // below.
            System.Windows.Forms.Keys key = keyData & System.Windows.Forms.Keys.KeyCode;

            // Both the main-keyboard minus and the keypad subtract map to '-'.
            if (key == System.Windows.Forms.Keys.OemMinus || key == System.Windows.Forms.Keys.Subtract)
            {
                return '-';
            }

            // Shift+4 is tested before the plain digit range; otherwise it would come back as '4'.
            if (key == System.Windows.Forms.Keys.D4 && (keyData & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
            {
                return '$';
            }

            if (key >= System.Windows.Forms.Keys.D0 && key <= System.Windows.Forms.Keys.D9)
            {
                // Digit key codes are consecutive, so the offset from `D0` is the digit: `Keys.D7`
                // gives '0' + 7 = '7'.
                return (char)('0' + (key - System.Windows.Forms.Keys.D0));
            }

            // The numeric keypad maps to the same digits as the top row, so `NumPad3` and `D3`
            // both give '3'.
            if (key >= System.Windows.Forms.Keys.NumPad0 && key <= System.Windows.Forms.Keys.NumPad9)
            {
                return (char)('0' + (key - System.Windows.Forms.Keys.NumPad0));
            }

            // Letter key codes run A to Z in order and always map to upper case: `Keys.C` gives
            // 'A' + 2 = 'C', whether or not Shift is held.
            if (key >= System.Windows.Forms.Keys.A && key <= System.Windows.Forms.Keys.Z)
            {
                return (char)('A' + (key - System.Windows.Forms.Keys.A));
            }

            // Any other key yields null, and the unlock handler treats that as an abandoned
            // attempt.
            return null;
        }

        #endregion حماية الحساب الرئيسي

        /// <summary>
        /// Updates the edit button state for the focused account.
        /// </summary>
        private void RefreshUpdateButton()
        {
            // A closing form can still get this call from focus or unlock events; touching its
            // controls then would throw, so it returns at once.
            if (IsDisposed || Disposing)
            {
                return;
            }

            try
            {
                DevExpress.XtraGrid.Views.Grid.GridView currentView = CurrentGridView;
                if (currentView != null)
                {
                    // Refreshes the grid data and layout before the button state is worked out, so
                    // the rows redraw under the current unlock state.
                    currentView.RefreshData();
                    currentView.LayoutChanged();
                }

                // With no focused account the id is 0, the system check is skipped, and the button
                // falls through to the ordinary edit rules below.
                int accountId = GetFocusedAccountId();
                bool isSystemAccount = false;
                if (accountId > 0)
                {
                    try
                    {
                        // A MySQL error while checking the system flag counts the row as
                        // non-system, so the button follows plain edit permission instead of the
                        // error escaping the UI update.
                        isSystemAccount = xAccount.IsAccountSystem(accountId);
                    }
                    catch (global::MySql.Data.MySqlClient.MySqlException)
                    {
                        isSystemAccount = false;
                    }
                }

                // For system accounts, the caption and hint show whether unlock mode is active,
                // and the button is enabled only with both edit permission and an active unlock.
                if (isSystemAccount)
                {
                    BtnUpdate.Enabled = CurrentPermission.CanEdit && _systemEditUnlockActive;
                    BtnUpdate.Caption = _systemEditUnlockActive
                        ? Messages.MessageTexts.acN()
                        : Messages.MessageTexts.acm();
                    BtnUpdate.Hint = _systemEditUnlockActive
                        ? Messages.MessageTexts.acO()
                        : Messages.MessageTexts.acn();
                    return;
                }

                // Ordinary accounts: the button is enabled by edit permission alone and always
                // shows the normal caption and hint.
                BtnUpdate.Enabled = CurrentPermission.CanEdit;
                BtnUpdate.Caption = Messages.MessageTexts.acN();
                BtnUpdate.Hint = Messages.MessageTexts.aco();
            }
            catch (ObjectDisposedException)
            {
                // Form is disposing, ignore
            }
            catch (InvalidOperationException)
            {
                // Form is in invalid state, ignore
            }
        }

        /// <summary>
        /// Arms unlock capture when the Control key is pressed.
        /// </summary>
        private void OnControlKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Only the Control key itself arms capture; any other key passes untouched to normal
            // handling.
            if (e.KeyCode != System.Windows.Forms.Keys.ControlKey)
            {
                return;
            }

            // Pressing Control again in the middle of an attempt first registers the partial input
            // as abandoned, then starts over.
            if (_unlockCaptureArmed && !string.IsNullOrEmpty(_unlockBuffer))
            {
                AbandonUnlockAttempt();
            }

            // Arming resets the buffer, so every attempt starts from an empty string.
            _unlockCaptureArmed = true;
            _unlockBuffer = string.Empty;
            // Marks the Control key as handled so it is not processed further by this event.
            e.Handled = true;
        }

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // Every command key is offered to the unlock handler first; while capture is armed the
            // handler consumes the key, so it never reaches the form's controls or shortcuts.
            if (HandleUnlockKey(keyData))
            {
                return true;
            }

            // When capture is not armed, keys follow the normal form processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Accumulates unlock characters while capture is armed and checks the sequence.
        /// </summary>
        private bool HandleUnlockKey(System.Windows.Forms.Keys keyData)
        {
            // Returning false when not armed is what lets `ProcessCmdKey` fall through to the base
            // handling.
            if (!_unlockCaptureArmed)
            {
                return false;
            }

            // A key carrying Control or Alt ends the attempt, so the sequence must be typed after
            // Control is released.
            if ((keyData & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control
                || (keyData & System.Windows.Forms.Keys.Alt) == System.Windows.Forms.Keys.Alt)
            {
                AbandonUnlockAttempt();
                return true;
            }

            // Escape and Return end the attempt rather than being added, and are still swallowed.
            if ((keyData & System.Windows.Forms.Keys.KeyCode) == System.Windows.Forms.Keys.Escape
                || (keyData & System.Windows.Forms.Keys.KeyCode) == System.Windows.Forms.Keys.Return)
            {
                AbandonUnlockAttempt();
                return true;
            }

            // Keys `KeyToChar` cannot map, such as function keys or arrows, also end the attempt.
            char? letter = KeyToChar(keyData);
            if (!letter.HasValue)
            {
                AbandonUnlockAttempt();
                return true;
            }

            // Characters accumulate in order; the whole buffer is checked after each one, so a
            // match is detected at the moment its last character is typed.
            _unlockBuffer += letter.Value;

            // The check is delegated to `MelroliaDeveloperGate` with the same context text used
            // when registering abandoned attempts; on success capture is disarmed inside
            // `UnlockSystemEdit`.
            if (MelroliaDeveloperGate.VerifyProbe(_unlockBuffer, Messages.MessageTexts.acM()))
            {
                UnlockSystemEdit();
                return true;
            }

            // Caps the buffer at 64 characters: the keystroke that brings it to 64 without a match
            // abandons the attempt and disarms capture.
            if (_unlockBuffer.Length >= 64)
            {
                AbandonUnlockAttempt();
            }

            // Even a non-matching character is consumed while capture is armed, so typed
            // characters do not land in the focused field.
            return true;
        }

        /// <summary>
        /// Sets up context menu for grid control
        /// </summary>
        private void BuildContextMenu()
        {
            // The menu is attached only when the grid's main view is a `GridView`; otherwise the
            // grid gets no context menu.
            var gridView = gridControl.MainView as GridView;
            if (gridView == null) return;

            // The menu is laid out right-to-left.
            var contextMenu = new ContextMenuStrip { RightToLeft = System.Windows.Forms.RightToLeft.Yes };
            // Each item wraps one action: the first runs `ExportAccountsToPdf`, the second
            // `PrintAccounts`, the third `ExportGridToFile`, and the last closes the form.
            var itemExportExcel = new ToolStripMenuItem(Localization2.UiStrings.kPe(), null, (s, e) => ExportAccountsToPdf());
            var itemPrint = new ToolStripMenuItem(Messages.MessageTexts.acP(), null, (s, e) => PrintAccounts());
            var itemExportPdf = new ToolStripMenuItem(Localization2.UiStrings.kPG(), null, (s, e) => ExportGridToFile());
            var itemClose = new ToolStripMenuItem(Localization2.UiStrings.ajY(), null, (s, e) => Close());

            contextMenu.Items.Add(itemExportExcel);
            contextMenu.Items.Add(itemPrint);
            contextMenu.Items.Add(itemExportPdf);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(itemClose);

            // A right click anywhere on the grid control opens the same menu instance at the click
            // point, relative to the grid.
            gridControl.MouseClick += (sender, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    contextMenu.Show(gridControl, e.Location);
                }
            };
        }

        /// <summary>
        /// Exports the chart of accounts report to a PDF file.
        /// </summary>
        private void ExportAccountsToPdf()
        {
            // Any failure, including one rethrown from `BuildReport`, is logged under the
            // accounting category and shown as an error alert instead of propagating.
            try
            {
                // An absent or empty account table stops the export with a validation message
                // before any dialog opens.
                if (xAccount?.Dt_Get == null || xAccount.Dt_Get.Rows.Count == 0)
                {
                    xClsMain.ShowValidationAlert(Localization2.UiStrings.dOn());
                    return;
                }

                // The suggested file name is produced by formatting a message template with the
                // current time.
                using (var saveFileDialog = new SaveFileDialog
                {
                    Filter = Localization2.UiStrings.cZb(),
                    Title = Localization2.UiStrings.cZC(),
                    FileName = string.Format(Messages.MessageTexts.acp(), DateTime.Now)
                })
                {
                    // Cancelling the dialog ends the method silently.
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        // An overlay covers the grid while the report is built and written; the
                        // `finally` block removes it even if export fails.
                        IOverlaySplashScreenHandle splash = SplashScreenManager.ShowOverlayForm(gridControl);
                        try
                        {
                            XtraReport report = BuildReport();
                            MelroliaPrintCenterService.ExportReportToPdf(report, Localization2.UiStrings.BlL(), saveFileDialog.FileName);
                            xClsMain.ShowAlert(Localization2.UiStrings.lmt() + saveFileDialog.FileName);
                        }
                        finally
                        {
                            // The handle is checked for null before closing the overlay.
                            if (splash != null)
                            {
                                SplashScreenManager.CloseOverlayForm(splash);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After logging, the user sees only a generic error alert; the exception is not
                // rethrown.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, Messages.MessageTexts.acQ(), Localization2.UiStrings.ael(), null, Messages.MessageTexts.acq(), null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Messages.MessageTexts.acR());
            }
        }

        /// <summary>
        /// Exports the accounts grid to a file.
        /// </summary>
        private void ExportGridToFile()
        {
            try
            {
                // Uses the same empty-table guard as the PDF export, so an empty chart never opens
                // a save dialog.
                if (xAccount?.Dt_Get == null || xAccount.Dt_Get.Rows.Count == 0)
                {
                    xClsMain.ShowValidationAlert(Localization2.UiStrings.dOn());
                    return;
                }

                using (var saveFileDialog = new SaveFileDialog
                {
                    Filter = Localization2.UiStrings.lNn(),
                    Title = Localization2.UiStrings.lNO(),
                    FileName = string.Format(Messages.MessageTexts.acr(), DateTime.Now)
                })
                {
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        // The grid control itself is exported, not the report, so the file
                        // reflects the grid's current columns and rows.
                        IOverlaySplashScreenHandle splash = SplashScreenManager.ShowOverlayForm(gridControl);
                        try
                        {
                            // The export is handed to `MelroliaPrintCenterService` with the chosen
                            // path; the confirmation alert appends that path.
                            MelroliaPrintCenterService.ExportGridControl(gridControl, saveFileDialog.FileName);
                            xClsMain.ShowAlert(Localization2.UiStrings.lmt() + saveFileDialog.FileName);
                        }
                        finally
                        {
                            if (splash != null)
                            {
                                SplashScreenManager.CloseOverlayForm(splash);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, Messages.MessageTexts.acS(), Localization2.UiStrings.ael(), null, Messages.MessageTexts.acs(), null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Messages.MessageTexts.acT());
            }
        }

        /// <summary>
        /// Exports the accounts grid to a spreadsheet file.
        /// </summary>
        private void ExportGridToSpreadsheet()
        {
            // Follows the same guard, dialog, overlay and logging pattern as `ExportGridToFile`,
            // but uses its own filter, title and file name template.
            try
            {
                if (xAccount?.Dt_Get == null || xAccount.Dt_Get.Rows.Count == 0)
                {
                    xClsMain.ShowValidationAlert(Localization2.UiStrings.dOn());
                    return;
                }

                using (SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    Filter = Messages.MessageTexts.CV(),
                    Title = Localization2.UiStrings.lNk(),
                    FileName = string.Format(Messages.MessageTexts.act(), DateTime.Now)
                })
                {
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        IOverlaySplashScreenHandle splash = SplashScreenManager.ShowOverlayForm(gridControl);
                        try
                        {
                            // Exports the grid control to the chosen path, exactly as
                            // `ExportGridToFile` does.
                            MelroliaPrintCenterService.ExportGridControl(gridControl, saveFileDialog.FileName);
                            xClsMain.ShowAlert(Localization2.UiStrings.lmt() + saveFileDialog.FileName);
                        }
                        finally
                        {
                            if (splash != null)
                            {
                                SplashScreenManager.CloseOverlayForm(splash);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, Messages.MessageTexts.acU(), Localization2.UiStrings.ael(), null, Messages.MessageTexts.acu(), null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Messages.MessageTexts.acV());
            }
        }

        /// <summary>
        /// Prints chart of accounts (grid data source)
        /// </summary>
        private void PrintAccounts()
        {
            // Printing uses its own empty-data message and shows no overlay.
            try
            {
                if (xAccount?.Dt_Get == null || xAccount.Dt_Get.Rows.Count == 0)
                {
                    xClsMain.ShowValidationAlert(Localization2.UiStrings.dCY());
                    return;
                }

                // Builds a fresh report on each call from the current account table.
                XtraReport report = BuildReport();
                // The report is handed to `PrintOrPreview` together with a title string.
                MelroliaPrintCenterService.PrintOrPreview(report, Localization2.UiStrings.BlL());
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, Messages.MessageTexts.acv(), Localization2.UiStrings.ael(), null, Messages.MessageTexts.acW(), null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Messages.MessageTexts.acw());
            }
        }

        /// <summary>
        /// Builds a professional printable report from the chart-of-accounts data source.
        /// </summary>
        private XtraReport BuildReport()
        {
            // Any error during setup is rethrown below as an `InvalidOperationException` carrying
            // a fixed message, with the original as its inner exception.
            XtraReport report = new XtraReport();
            try
            {
                // Configure report settings
                report.Landscape = true;
                // The report uses A4 landscape with 50 left/right and 70 top/bottom margins; these
                // margins feed the printable width computed below.
                report.PaperKind = DXPaperKind.A4;
                // Left and right margins of 50 each are subtracted from the page width below.
                report.Margins = new System.Drawing.Printing.Margins(50, 50, 70, 70);
                // تحويل التقرير إلى RTL للعربية
                report.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
                // Right-to-left text and mirrored layout, so the first column in each row is drawn
                // at the right edge.
                report.RightToLeftLayout = DevExpress.XtraReports.UI.RightToLeftLayout.Yes;
                // Create data source
                DataTable reportData = BuildReportTable();
                // The report binds to a copy of the account table, not to the grid's own table.
                report.DataSource = reportData;
                // The data member is the copied table's name, set in `BuildReportTable`.
                report.DataMember = reportData.TableName;

                // Calculate report width
                float reportWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;

                // Add header band
                report.Bands.Add(BuildReportHeader(reportWidth));

                // Add page header band
                report.Bands.Add(BuildPageHeader(reportWidth));

                // Add detail band
                report.Bands.Add(BuildDetailBand(report, reportWidth));

                // Add footer band
                report.Bands.Add(ApplyViewMode(reportWidth));
                // Band order is report header, page header, detail, then the band from
                // `ApplyViewMode`; the header and detail bands share one column-width scheme, so
                // their columns line up.
                return report;
            }
            catch (Exception ex)
            {
                // Wrapping makes every build failure reach callers as one exception type with a
                // fixed message.
                throw new InvalidOperationException(Messages.MessageTexts.acX(), ex);
            }
        }

        /// <summary>
        /// Prepares data for report
        /// </summary>
        private DataTable BuildReportTable()
        {
            // Created up front so a missing source still returns an empty table with the expected
            // name rather than null.
            DataTable reportData = new DataTable(Localization2.UiStrings.aJd());
            if (xAccount?.Dt_Get == null)
            {
                return reportData;
            }

            // Copying keeps the added columns and rewritten values out of the table the grid is
            // bound to.
            reportData = xAccount.Dt_Get.Copy();
            // The copy gets the same name the empty fallback uses, which `BuildReport` then uses
            // as the data member.
            reportData.TableName = Localization2.UiStrings.aJd();

            // Add indent column
            if (!reportData.Columns.Contains(Localization2.UiStrings.me()))
            {
                // The extra column is added only if missing, so a source that already has it is
                // reused rather than duplicated.
                reportData.Columns.Add(Localization2.UiStrings.me(), typeof(string));
            }

            // Add formatted balance column
            if (!reportData.Columns.Contains(Messages.MessageTexts.acx()))
            {
                // The formatted-balance text column is added in the same way.
                reportData.Columns.Add(Messages.MessageTexts.acx(), typeof(string));
            }

            // Apply indentation and format balances
            foreach (DataRow row in reportData.Rows)
            {
                // The level defaults to 0 when the level column is missing or null, so such rows
                // get no indent.
                int hLvl = 0;
                if (reportData.Columns.Contains(Localization2.UiStrings.Dfi()) && row[Localization2.UiStrings.Dfi()] != DBNull.Value)
                {
                    hLvl = Convert.ToInt32(row[Localization2.UiStrings.Dfi()]);
                }
                // A null name becomes the `EmptyValueText` fallback before the indent is
                // prepended.
                string nm = row[Localization2.UiStrings.aa()]?.ToString() ?? Localization2.UiStrings.EmptyValueText();
                // Each level adds four spaces: level 3 gives 12 spaces before the name; level 0 or
                // below uses the `EmptyValueText` fallback as the prefix.
                string indent = hLvl > 0 ? new string(' ', hLvl * 4) : Localization2.UiStrings.EmptyValueText();
                // The padded name goes into the extra column, which the detail band's second cell
                // binds to.
                row[Localization2.UiStrings.me()] = indent + nm;

                // Format balance
                if (reportData.Columns.Contains(Messages.MessageTexts.acY()) && row[Messages.MessageTexts.acY()] != DBNull.Value)
                {
                    // The balance passes through `Convert.ToDecimal` and
                    // `MelroliaMoneyPrint.FormatBase` so the report prints text in the base money
                    // format.
                    decimal balanceAmount = Convert.ToDecimal(row[Messages.MessageTexts.acY()]);
                    row[Messages.MessageTexts.acx()] = MelroliaMoneyPrint.FormatBase(balanceAmount);
                }
                else
                {
                    // A missing balance column or null value prints the empty marker instead of a
                    // number.
                    row[Messages.MessageTexts.acx()] = Localization2.UiStrings.EmptyMarker();
                }
            }

            return reportData;
        }

        /// <summary>
        /// Creates professional report header
        /// </summary>
        private ReportHeaderBand BuildReportHeader(float width)
        {
            // `KeepTogether` keeps logo, title, date, company name and separator on one page.
            ReportHeaderBand headerBand = new ReportHeaderBand
            {
                HeightF = 100,
                KeepTogether = true
            };

            // Logo (left side)
            CompanyInfo comp = new CompanyInfo();
            // The logo is stretched into a fixed 120×80 box near the top-left corner, whatever its
            // aspect ratio.
            XRPictureBox picLogo = new XRPictureBox
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 5),
                SizeF = new System.Drawing.SizeF(120, 80),
                Sizing = ImageSizeMode.StretchImage,
                Image = MelroliaCompanyIdentity.Logo()
            };
            headerBand.Controls.Add(picLogo);

            // Center title
            XRLabel lblMainTitle = new XRLabel
            {
                LocationF = new DevExpress.Utils.PointFloat(width * 0.25f, 15),
                SizeF = new System.Drawing.SizeF(width * 0.5f, 35),
                Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 20, System.Drawing.FontStyle.Bold),
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                Text = Localization2.UiStrings.aNZ()
            };
            // The title label starts at a quarter of the width and spans half of it, so it is
            // centered: with width 1069 it runs from about 267 to 802.
            headerBand.Controls.Add(lblMainTitle);

            // Report date
            XRLabel lblDate = new XRLabel
            {
                LocationF = new DevExpress.Utils.PointFloat(width * 0.25f, 55),
                SizeF = new System.Drawing.SizeF(width * 0.5f, 20),
                Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 11),
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                Text = string.Format(Messages.MessageTexts.acy(), DateTime.Now)
            };
            // The date line sits under the title in the same centered span, with the current time
            // formatted through a message template.
            headerBand.Controls.Add(lblDate);

            // Company name (right side)
            XRLabel lblCompany = new XRLabel
            {
                LocationF = new DevExpress.Utils.PointFloat(width - 250, 10),
                SizeF = new System.Drawing.SizeF(250, 20),
                Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10, System.Drawing.FontStyle.Bold),
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft,
                Text = global::App.AppSettings2.Default.ComName ?? Localization2.UiStrings.EmptyValueText()
            };
            // The company label is pinned 250 units from the right edge; a null company setting
            // falls back to `EmptyValueText`.
            headerBand.Controls.Add(lblCompany);

            // Separator line
            XRLine line = new XRLine
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 95),
                SizeF = new System.Drawing.SizeF(width, 3),
                LineWidth = 2
            };
            // The 3-unit line at y=95 ends just inside the 100-unit band height.
            headerBand.Controls.Add(line);

            return headerBand;
        }

        /// <summary>
        /// Creates page header with column headers
        /// </summary>
        private PageHeaderBand BuildPageHeader(float width)
        {
            // A page header repeats on every printed page, so the column titles appear on each
            // page.
            var pageHeaderBand = new PageHeaderBand { HeightF = 35 };

            // Column widths
            float[] colWidths = {
                width * 0.12f,
                width * 0.38f,
                width * 0.12f,
                width * 0.13f,
                width * 0.13f,
                width * 0.12f
            };

            // Six titles match the six width fractions by index; the fractions sum to 1.00, so the
            // table fills the printable width.
            string[] headerTexts = {
                Localization2.UiStrings.DCK(),
                Localization2.UiStrings.aB(),
                Localization2.UiStrings.bLN(),
                Localization2.UiStrings.aC(),
                Localization2.UiStrings.aXP(),
                Messages.MessageTexts.acZ()
            };

            // Dark header fill with white bold text; all borders drawn.
            XRTable headerTable = new XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new System.Drawing.SizeF(width, 32),
                Borders = DevExpress.XtraPrinting.BorderSide.All,
                BorderWidth = 1,
                BackColor = System.Drawing.Color.FromArgb(52, 73, 94),
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10, System.Drawing.FontStyle.Bold),
                Padding = new PaddingInfo(4, 4, 2, 2)
            };

            // Row height matches the table height of 32 inside the 35-unit band.
            XRTableRow headerRow = new XRTableRow { HeightF = 32 };

            // Cells are added in the same order as the detail cells, so each title sits over its
            // data column.
            for (int i = 0; i < headerTexts.Length; i++)
            {
                XRTableCell cell = new XRTableCell
                {
                    Text = headerTexts[i],
                    WidthF = colWidths[i],
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter
                };
                headerRow.Cells.Add(cell);
            }

            headerTable.Rows.Add(headerRow);
            pageHeaderBand.Controls.Add(headerTable);

            return pageHeaderBand;
        }

        /// <summary>
        /// Creates detail band with data rows
        /// </summary>
        private DetailBand BuildDetailBand(XtraReport report, float width)
        {
            // One detail band repeats per data row; `KeepTogether` stops a row from splitting
            // across pages.
            DetailBand detailBand = new DetailBand
            {
                HeightF = 25,
                KeepTogether = true
            };

            // Column widths
            float[] colWidths = {
                width * 0.12f,
                width * 0.38f,
                width * 0.12f,
                width * 0.13f,
                width * 0.13f,
                width * 0.12f
            };

            // Only left, right and bottom borders, in light gray; stacked rows share edges, and
            // the header table supplies the top line.
            XRTable detailTable = new XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new System.Drawing.SizeF(width, 25),
                Borders = DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom,
                BorderColor = System.Drawing.Color.LightGray,
                BorderWidth = 0.5f,
                Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9),
                Padding = new PaddingInfo(4, 4, 2, 2)
            };

            // The detail row height equals the band and table height of 25, though cells may grow
            // when text wraps.
            XRTableRow detailRow = new XRTableRow { HeightF = 25 };

            // تعديل ترتيب الخلايا لتتوافق مع RTL
            detailRow.Cells.Add(BuildReportCell(Localization2.UiStrings.z(), colWidths[0], DevExpress.XtraPrinting.TextAlignment.MiddleCenter));
            // The second cell binds to the indented-name column built in `BuildReportTable`,
            // left-aligned so the leading spaces show as indentation.
            detailRow.Cells.Add(BuildReportCell(Localization2.UiStrings.me(), colWidths[1], DevExpress.XtraPrinting.TextAlignment.MiddleLeft));
            detailRow.Cells.Add(BuildReportCell(Messages.MessageTexts.aBS(), colWidths[2], DevExpress.XtraPrinting.TextAlignment.MiddleCenter));
            detailRow.Cells.Add(BuildReportCell(Messages.MessageTexts.aBs(), colWidths[3], DevExpress.XtraPrinting.TextAlignment.MiddleCenter));
            detailRow.Cells.Add(BuildReportCell(Messages.MessageTexts.aBr(), colWidths[4], DevExpress.XtraPrinting.TextAlignment.MiddleCenter));
            // The last cell binds to the preformatted balance text rather than the raw number,
            // right-aligned.
            detailRow.Cells.Add(BuildReportCell(Messages.MessageTexts.acx(), colWidths[5], DevExpress.XtraPrinting.TextAlignment.MiddleRight));

            detailTable.Rows.Add(detailRow);
            detailBand.Controls.Add(detailTable);

            // Add alternating row colors (Zebra striping)
            FormattingRule oddRowRule = new FormattingRule
            {
                Condition = Messages.MessageTexts.acz()
            };
            // Rows matching the rule's condition get a (248,248,248) background.
            oddRowRule.Formatting.BackColor = System.Drawing.Color.FromArgb(248, 248, 248);

            // The rule must be in the report's rule sheet before a control can reference it; it is
            // added there only if not already present.
            if (!report.FormattingRuleSheet.Contains(oddRowRule))
            {
                report.FormattingRuleSheet.Add(oddRowRule);
            }

            // The rule is attached to the whole table, so a matching row is shaded across all six
            // cells.
            detailTable.FormattingRules.Add(oddRowRule);

            return detailBand;
        }

        /// <summary>
        /// Creates a bound cell with formatting expressions
        /// </summary>
        private XRTableCell BuildReportCell(string fieldName, float width, DevExpress.XtraPrinting.TextAlignment alignment)
        {
            // `CanGrow` with `WordWrap` lets long text wrap and stretch the row instead of being
            // clipped.
            XRTableCell cell = new XRTableCell
            {
                WidthF = width,
                TextAlignment = alignment,
                CanGrow = true,
                WordWrap = true
            };

            // The binding expression is the field name placed between two fixed strings, and the
            // event and property names come from the same localization class; every detail cell is
            // bound this way.
            cell.ExpressionBindings.Add(new ExpressionBinding(Localization2.UiStrings.BindingEventName(), Localization2.UiStrings.BindingPropertyName(), Localization2.UiStrings.Li() + fieldName + Localization2.UiStrings.KB()));

            return cell;
        }

        #endregion Context Menu
    }
}
