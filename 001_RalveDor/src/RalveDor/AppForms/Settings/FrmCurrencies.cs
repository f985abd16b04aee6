/*
 * Lists currency records in a grid and edits one record at a time in the side editors, inserting,
 * updating or deleting through the shared xCurrency object. The constructor builds the grid and
 * wires the buttons, and Load hands Data_Get to a delayed helper, which loads every row and then
 * clears the editors into new-record mode. The grid's edit button calls Data_Get_WithID, which
 * fills the editors and sets AppSettings2.Default.IsNew to false. Data_Save reads that flag to
 * pick insert or update, so xCurrency.CurrencyID and IsNew must stay in step. Delete works from
 * the focused grid row, not from the editors.
 */
using App;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.ComponentModel;
using RalveDor;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace RalveDor.AppForms.Settings
{
    public partial class FrmCurrencies : FrmTmp
    {
        /// <summary>
        /// Carries the CurrencyID and field values used by save and delete, and exposes the loaded
        /// tables Dt_Get and Dt_Get_WithID; a CurrencyID of 0 goes with new-record mode.
        /// </summary>
        private readonly Currencies xCurrency;
        private readonly ClsMain xClsMain;
        /// <summary>
        /// Decides whether the base-currency flag may be changed and builds the message shown when
        /// it is locked.
        /// </summary>
        private readonly CurrencySystemGuardService _currencyGuard;
        /// <summary>
        /// Kept as a field so ConfigureGrid can leave this one column editable while making every
        /// other column read-only.
        /// </summary>
        private GridColumn _colEdit;

        public FrmCurrencies()
        {
            InitializeComponent();
            // In design mode the fields below stay null and no handlers are attached, so nothing
            // after this return may be relied on there.
            if (IsInDesignModeSafe())
                return;

            xCurrency = new Currencies();
            xClsMain = ClsMain.Instance;
            _currencyGuard = new CurrencySystemGuardService(new DatabaseAccess());

            // Columns are built before any data source is set, so the loaded table binds to these
            // predefined field names.
            ConfigureGrid();

            BtnSave.ItemClick += BtnSave_Click;
            BtnDelete.ItemClick += BtnDelete_Click;
            BtnUpdate.ItemClick += BtnUpdate_Click;
            BtnNew.ItemClick += BtnNew_Click;
            // Code and name share one Leave handler, so leaving either box can fill an empty minor
            // unit name from the current code and name.
            TxtCurrencyCode.Leave += TxtCurrencyCode_Leave;
            TxtCurrencyName.Leave += TxtCurrencyCode_Leave;

            // These inherited toolbar items have no handler in this form, so they are hidden.
            BtnShowArbahItems.Visibility = BarItemVisibility.Never;
            BtnToggleTreeV.Visibility = BarItemVisibility.Never;
            LkpPrinterSizeType.Visibility = BarItemVisibility.Never;
            BtnFirst.Visibility = BarItemVisibility.Never;
            BtnLast.Visibility = BarItemVisibility.Never;
            BtnNext.Visibility = BarItemVisibility.Never;
            BtnPrev.Visibility = BarItemVisibility.Never;
            StatusStripBar.Visible = false;

            // KeyPreview lets the form see Enter before the focused editor does.
            KeyPreview = true;
            KeyDown += FrmCurrencies_KeyDown;
        }

        private void FrmCurrencies_Load(object sender, EventArgs e)
        {
            // Loading goes through the helper with a 500 ms delay and a 700 ms slow threshold
            // instead of running directly inside Load.
            MelroliaUiPerformanceHelper.RunDelayed(
                this,
                "Currencies.Enter",
                Data_Get,
                delayMs: 500,
                slowThresholdMs: 700);
        }

        private void FrmCurrencies_KeyDown(object sender, KeyEventArgs e)
        {
            // Only a bare Enter saves; Ctrl, Alt or Shift with Enter pass through. Handled and
            // SuppressKeyPress keep the key from reaching the focused editor as well.
            if (e.KeyCode == Keys.Enter && !e.Control && !e.Alt && !e.Shift)
            {
                BtnSave.PerformClick();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void ClearControls()
        {
            // Setting IsNew to true together with CurrencyID 0 makes the next Data_Save insert
            // rather than update.
            AppSettings2.Default.IsNew = true;
            xCurrency.CurrencyID = 0;
            TxtCurrencyCode.Text = string.Empty;
            TxtCurrencyName.Text = string.Empty;
            TxtMinorUnitName.Text = string.Empty;
            TxtSymbol.Text = string.Empty;
            // These values repeat the designer's initial values: 2 places, rate 1, order 0, not
            // base, active and operational.
            SpnDecimalPlaces.EditValue = 2;
            SpnRateToBase.EditValue = 1m;
            ChIsBase.Checked = false;
            ChIsActive.Checked = true;
            ChIsOperational.Checked = true;
            SpnDisplayOrder.EditValue = 0;
            TxtCurrencyCode.Focus();
        }

        private bool ValidateBaseCurrencyChange()
        {
            // The base id is read only to restore the checkbox if the guard refuses the change.
            var activeBaseId = _currencyGuard.ResolveCurrentBaseCurrencyId();
            var currentId = xCurrency.CurrencyID;
            var requestedIsBase = ChIsBase.Checked;

            if (_currencyGuard.CanChangeBaseFlag(currentId, requestedIsBase))
                return true;

            MessageBox.Show(
                _currencyGuard.BuildLockedMessage(),
                MessageCatalog.Messages.WarningTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            // Restores the checkbox to the record's real state: editing id 5 while the base is 5
            // gives checked; a new record (id 0) gives unchecked.
            ChIsBase.Checked = currentId > 0 && currentId == activeBaseId;
            return false;
        }

        private void CollectFormValues()
        {
            // The code is trimmed and upper-cased with the invariant culture, so " usd " is stored
            // as "USD".
            xCurrency.CurrencyCode = (TxtCurrencyCode.Text ?? string.Empty).Trim().ToUpperInvariant();
            xCurrency.CurrencyName = (TxtCurrencyName.Text ?? string.Empty).Trim();
            // An empty minor unit name is replaced by the inferred default rather than saved
            // blank.
            xCurrency.MinorUnitName = ResolveMinorUnitName();
            xCurrency.Symbol = (TxtSymbol.Text ?? string.Empty).Trim();
            // The spin value is a decimal; IsFloatValue is false in the designer, so it converts
            // to an integer.
            xCurrency.DecimalPlaces = Convert.ToInt32(SpnDecimalPlaces.Value);
            xCurrency.RateToBase = Convert.ToDecimal(SpnRateToBase.Value);
            xCurrency.IsBase = ChIsBase.Checked;
            xCurrency.IsActive = ChIsActive.Checked;
            xCurrency.IsOperationalEnabled = ChIsOperational.Checked;
            xCurrency.DisplayOrder = Convert.ToInt32(SpnDisplayOrder.Value);
        }

        private void PopulateControls(DataRow row)
        {
            // A null row leaves the editors unchanged.
            if (row == null) return;

            TxtCurrencyCode.Text = Convert.ToString(row[nameof(xCurrency.CurrencyCode)]);
            TxtCurrencyName.Text = Convert.ToString(row[nameof(xCurrency.CurrencyName)]);
            // When the loaded table has no MinorUnitName column, the name is inferred from code
            // and name instead of reading a missing column.
            TxtMinorUnitName.Text = row.Table.Columns.Contains(nameof(xCurrency.MinorUnitName))
                ? Convert.ToString(row[nameof(xCurrency.MinorUnitName)])
                : Currencies.InferDefaultMinorUnitName(
                    Convert.ToString(row[nameof(xCurrency.CurrencyCode)]),
                    Convert.ToString(row[nameof(xCurrency.CurrencyName)]));
            TxtSymbol.Text = Convert.ToString(row[nameof(xCurrency.Symbol)]);
            // Spin editors take decimal values, so numeric columns are converted to decimal here.
            SpnDecimalPlaces.EditValue = Convert.ToDecimal(row[nameof(xCurrency.DecimalPlaces)]);
            SpnRateToBase.EditValue = Convert.ToDecimal(row[nameof(xCurrency.RateToBase)]);
            ChIsBase.Checked = Convert.ToBoolean(row[nameof(xCurrency.IsBase)]);
            ChIsActive.Checked = Convert.ToBoolean(row[nameof(xCurrency.IsActive)]);
            ChIsOperational.Checked = Convert.ToBoolean(row[nameof(xCurrency.IsOperationalEnabled)]);
            SpnDisplayOrder.EditValue = Convert.ToDecimal(row[nameof(xCurrency.DisplayOrder)]);

            var activeBaseId = _currencyGuard.ResolveCurrentBaseCurrencyId();
            var hasActivity = _currencyGuard.HasAnyOperationalActivity();
            // Counts as the current base only when a CurrencyID column exists, is not DBNull and
            // equals the guard's base id.
            var isCurrentBase = row.Table.Columns.Contains(nameof(xCurrency.CurrencyID))
                && row[nameof(xCurrency.CurrencyID)] != DBNull.Value
                && Convert.ToInt32(row[nameof(xCurrency.CurrencyID)]) == activeBaseId;

            // With no activity the box is editable. With activity, the current base row gets an
            // enabled but read-only box that can still show the tooltip, and any other row gets a
            // disabled box.
            ChIsBase.Enabled = !hasActivity || isCurrentBase;
            ChIsBase.Properties.ReadOnly = hasActivity;
            ChIsBase.ToolTip = hasActivity ? _currencyGuard.BuildLockedMessage() : string.Empty;
        }

        private bool IsInputValid()
        {
            // Checks run in order: code, name, then rate. The first failure reddens its caption,
            // focuses its editor and stops; each check that passes resets its caption to black.
            if (string.IsNullOrWhiteSpace(TxtCurrencyCode.Text))
            {
                LycCurrencyCode.AppearanceItemCaption.ForeColor = Color.Red;
                TxtCurrencyCode.Focus();
                return false;
            }
            LycCurrencyCode.AppearanceItemCaption.ForeColor = Color.Black;

            if (string.IsNullOrWhiteSpace(TxtCurrencyName.Text))
            {
                LycCurrencyName.AppearanceItemCaption.ForeColor = Color.Red;
                TxtCurrencyName.Focus();
                return false;
            }
            LycCurrencyName.AppearanceItemCaption.ForeColor = Color.Black;

            // An empty minor unit name is not an error; it is filled in here as a side effect
            // before saving.
            if (string.IsNullOrWhiteSpace(TxtMinorUnitName.Text))
                TxtMinorUnitName.Text = Currencies.InferDefaultMinorUnitName(TxtCurrencyCode.Text, TxtCurrencyName.Text);

            // The designer sets a minimum of 0.0001 on the rate editor, but zero or negative
            // values are still rejected here.
            if (SpnRateToBase.Value <= 0)
            {
                LycRate.AppearanceItemCaption.ForeColor = Color.Red;
                SpnRateToBase.Focus();
                return false;
            }
            LycRate.AppearanceItemCaption.ForeColor = Color.Black;
            return true;
        }

        private string ResolveMinorUnitName()
        {
            // Returns the trimmed text when present, otherwise the default inferred from the raw
            // code and name.
            var value = (TxtMinorUnitName.Text ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(value))
                return value;

            return Currencies.InferDefaultMinorUnitName(TxtCurrencyCode.Text, TxtCurrencyName.Text);
        }

        private void TxtCurrencyCode_Leave(object sender, EventArgs e)
        {
            // A name the user typed is never overwritten; only an empty box is filled.
            if (!string.IsNullOrWhiteSpace(TxtMinorUnitName.Text))
                return;

            TxtMinorUnitName.Text = Currencies.InferDefaultMinorUnitName(TxtCurrencyCode.Text, TxtCurrencyName.Text);
        }

        private void Data_Get()
        {
            // Each step is timed in a named scope with its own threshold. A failed connection or a
            // missing table shows an alert and stops, leaving the grid as it was.
            try
            {
                using (MelroliaPerformanceScope.Begin("Currencies.CheckConn", 300))
                {
                    if (!xCurrency.xClsDb.CheckConn())
                    {
                        xClsMain.ShowErrorAlert(MessageCatalog.Messages.ConnectionError);
                        return;
                    }
                }

                using (MelroliaPerformanceScope.Begin("Currencies.EnsureTable", 300))
                {
                    if (!xCurrency.EnsureTableAvailable())
                    {
                        xClsMain.ShowErrorAlert(MessageCatalog.Currencies.TableUnavailable);
                        return;
                    }
                }

                using (MelroliaPerformanceScope.Begin("Currencies.LoadAll", 500))
                {
                    // Fills xCurrency.Dt_Get, which is bound to the grid on the next line.
                    xCurrency.Data_Get(false);
                }

                MelroliaUiPerformanceHelper.SetGridDataSourceFast(Gc, Gc.MainView as GridView, xCurrency.Dt_Get, "Currencies.Grid");

                using (MelroliaPerformanceScope.Begin("Currencies.ClearControls", 300))
                {
                    // Runs only after a successful load and returns the editors to new-record
                    // mode.
                    ClearControls();
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading is logged and then reported with a generic message
                // box.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.General,
                    "Currencies.DataGetUi",
                    CommonCatalog.Ui.ErrorDialogTitle,
                    null,
                    "FrmCurrencies",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    MessageCatalog.Messages.UnexpectedError,
                    CommonCatalog.Ui.ErrorDialogTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void Data_Save()
        {
            // Validation runs first because it may fill the minor unit name that CollectFormValues
            // then reads.
            if (!IsInputValid())
                return;

            CollectFormValues();

            // The base-flag guard runs after values are collected and before any database call; it
            // uses the CurrencyID left by Data_Get_WithID or ClearControls.
            if (!ValidateBaseCurrencyChange())
                return;

            try
            {
                if (!xCurrency.xClsDb.CheckConn())
                {
                    xClsMain.ShowErrorAlert(MessageCatalog.Messages.ConnectionError);
                    return;
                }

                // The duplicate check follows the mode: the insert check for new records, the
                // update check for edits.
                if (AppSettings2.Default.IsNew)
                {
                    if (xCurrency.IsDuplicateForInsert())
                    {
                        xClsMain.ShowValidationAlert(MessageCatalog.Currencies.Duplicate);
                        return;
                    }

                    xCurrency.Insert();
                    xClsMain.ShowAlert(MessageCatalog.Messages.InsertSuccessful);
                }
                else
                {
                    if (xCurrency.IsDuplicateForUpdate())
                    {
                        xClsMain.ShowValidationAlert(MessageCatalog.Currencies.Duplicate);
                        return;
                    }

                    xCurrency.Update();
                    xClsMain.ShowAlert(MessageCatalog.Messages.UpdateSuccessful);
                }

                // Data_Get already clears the editors when it succeeds; the second clear keeps the
                // form in new-record mode even if the reload stops early.
                Data_Get();
                ClearControls();
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // Exceptions classed as user-facing validation show their own message as an alert
                // and are not logged.
                xClsMain.ShowValidationAlert(ex.Message);
            }
            catch (Exception ex) 
            {
                // Any other failure is logged and reported with the generic save error.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.General,
                    "Currencies.DataSave",
                    CommonCatalog.Ui.ErrorDialogTitle,
                    null,
                    MessageCatalog.Currencies.SaveError,
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert(MessageCatalog.Currencies.SaveError);
            }
        }

        private void Data_Get_WithID(int currencyId)
        {
            // The previous id is kept so that a missing record or an error leaves xCurrency
            // pointing at the record it had before.
            var previousId = xCurrency.CurrencyID;
            try
            {
                xCurrency.CurrencyID = currencyId;
                xCurrency.Data_Get_WithID();

                // No rows means the id no longer exists; the editors and the IsNew flag are left
                // untouched.
                if (xCurrency.Dt_Get_WithID.Rows.Count == 0)
                {
                    xCurrency.CurrencyID = previousId;
                    xClsMain.ShowValidationAlert(MessageCatalog.Currencies.RecordNotFound);
                    return;
                }

                PopulateControls(xCurrency.Dt_Get_WithID.Rows[0]);
                // IsNew turns false only after the editors are filled, so the next save updates
                // this record.
                AppSettings2.Default.IsNew = false;
            }
            catch (Exception ex)
            {
                xCurrency.CurrencyID = previousId;
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.General,
                    "Currencies.DataGetWithIdUi",
                    CommonCatalog.Ui.ErrorDialogTitle,
                    null,
                    "FrmCurrencies",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    MessageCatalog.Currencies.LoadError,
                    CommonCatalog.Ui.ErrorDialogTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void Data_Delete()
        {
            var view = Gc.MainView as GridView;
            // A negative handle means no data row is focused, so nothing is deleted.
            if (view == null || view.FocusedRowHandle < 0)
            {
                xClsMain.ShowValidationAlert(MessageCatalog.Currencies.SelectRecord);
                return;
            }

            var selectedRow = view.GetFocusedRow() as DataRowView;
            if (selectedRow == null) return;

            // The id and name come from the grid row, so whatever is loaded in the editors is not
            // what gets deleted.
            var currencyId = Convert.ToInt32(selectedRow[nameof(xCurrency.CurrencyID)]);
            var currencyName = Convert.ToString(selectedRow[nameof(xCurrency.CurrencyName)]);

            // The prompt is the catalog text followed by the currency name and a question mark.
            var confirmResult = MessageBox.Show(
                MessageCatalog.Currencies.ConfirmDelete + currencyName + "?",
                MessageCatalog.Messages.ConfirmDeleteTitle,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirmResult != DialogResult.Yes) return;

            var previousId = xCurrency.CurrencyID;
            // Tracks success so the finally block restores the previous id whenever the delete did
            // not go through, including when Delete returns false with no message.
            var deleted = false;
            try
            {
                xCurrency.CurrencyID = currencyId;
                if (xCurrency.Delete())
                {
                    deleted = true;
                    xClsMain.ShowAlert(CommonCatalog.Ui.DeleteCompleted);
                    // On success the grid is reloaded, which also clears the editors.
                    Data_Get();
                }
            }
            catch (UnauthorizedAccessException accessEx)
            {
                // Access denials are shown to the user as a validation alert and are not logged.
                xClsMain.ShowValidationAlert(accessEx.Message);
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                xClsMain.ShowValidationAlert(ex.Message);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.General,
                    "Currencies.DataDeleteUi",
                    CommonCatalog.Ui.ErrorDialogTitle,
                    null,
                    "حذف العملة",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    MessageCatalog.Currencies.DeleteError,
                    CommonCatalog.Ui.ErrorDialogTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                if (!deleted)
                    xCurrency.CurrencyID = previousId;
            }
        }

        private void ConfigureGrid()
        {
            // Only a GridView main view is configured; any other view is left as it is.
            if (!(Gc.MainView is GridView gridView))
                return;

            // Columns are cleared and rebuilt in code. The handler is removed before it is added,
            // so a repeated call never attaches it twice.
            gridView.Columns.Clear();
            gridView.ColumnPanelRowHeight = 26;
            gridView.RowHeight = 26;
            MelroliaUiPerformanceHelper.ApplyFastGridDefaults(gridView);
            gridView.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            gridView.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            gridView.CustomColumnDisplayText -= GridView_CustomColumnDisplayText;
            gridView.CustomColumnDisplayText += GridView_CustomColumnDisplayText;

            // Field names come from nameof, so they must match the table's column names.
            // CurrencyID is hidden but still read by the edit and delete paths.
            gridView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[]
            {
                new GridColumn { FieldName = nameof(xCurrency.CurrencyID), Caption = CommonCatalog.Ui.IdColumn, Visible = false },
                new GridColumn { FieldName = nameof(xCurrency.CurrencyCode), Caption = MessageCatalog.Currencies.CurrencyCode, Visible = true, VisibleIndex = 0 },
                new GridColumn { FieldName = nameof(xCurrency.CurrencyName), Caption = MessageCatalog.Currencies.CurrencyName, Visible = true, VisibleIndex = 1 },
                new GridColumn { FieldName = nameof(xCurrency.MinorUnitName), Caption = CommonCatalog.CurrencyForm.MinorUnitName, Visible = true, VisibleIndex = 2 },
                new GridColumn { FieldName = nameof(xCurrency.Symbol), Caption = CommonCatalog.CurrencyForm.SymbolColumn, Visible = true, VisibleIndex = 3 },
                new GridColumn { FieldName = nameof(xCurrency.RateToBase), Caption = CommonCatalog.CurrencyForm.Rate, Visible = true, VisibleIndex = 4 },
                new GridColumn { FieldName = nameof(xCurrency.IsBase), Caption = CommonCatalog.CurrencyForm.BaseCurrency, Visible = true, VisibleIndex = 5 },
                new GridColumn { FieldName = nameof(xCurrency.IsActive), Caption = MessageCatalog.Labels.Status, Visible = true, VisibleIndex = 6 },
                new GridColumn { FieldName = nameof(xCurrency.IsOperationalEnabled), Caption = CommonCatalog.CurrencyForm.OperationColumn, Visible = false },
                new GridColumn { FieldName = nameof(xCurrency.DisplayOrder), Caption = CommonCatalog.CurrencyForm.DisplayOrder, Visible = false }
            });

            // Text editing is disabled, so the cell acts only as a button that loads the focused
            // row into the editors.
            var repBtn = new RepositoryItemButtonEdit { TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor };
            repBtn.Buttons[0].Kind = DevExpress.XtraEditors.Controls.ButtonPredefines.Glyph;
            repBtn.Buttons[0].ImageOptions.Image = ImageResources.icons8_edit_row_16;
            repBtn.ButtonClick += (s, e) =>
            {
                // A click with no focused data row shows a prompt instead of loading.
                if (gridView.FocusedRowHandle < 0)
                {
                    xClsMain.ShowValidationAlert(CommonCatalog.Ui.SelectRowToEdit);
                    return;
                }

                if (!(gridView.GetFocusedRow() is DataRowView row))
                    return;

                Data_Get_WithID(Convert.ToInt32(row[nameof(xCurrency.CurrencyID)]));
            };

            // VisibleIndex 9 places the column after the seven visible data columns, which use
            // indices 0 to 6.
            _colEdit = new GridColumn
            {
                Caption = CommonCatalog.Ui.EditColumn,
                ColumnEdit = repBtn,
                Visible = true,
                VisibleIndex = 9,
                Width = 35,
                OptionsColumn = { AllowEdit = true, ReadOnly = false }
            };
            gridView.Columns.Add(_colEdit);
            // The button editor is also added to the grid's repository items.
            Gc.RepositoryItems.Add(repBtn);

            // Every column except the edit column is made read-only, so only the button cell
            // accepts clicks as edits.
            foreach (GridColumn col in gridView.Columns)
            {
                if (col == _colEdit) continue;
                col.OptionsColumn.AllowEdit = false;
                col.OptionsColumn.ReadOnly = true;
            }

            ArabicReportLayoutHelper.ApplyGridLayout(gridView);
        }

        /// <summary>
        /// Replaces raw values in the three flag columns with display text; all other columns keep
        /// their default text.
        /// </summary>
        private void GridView_CustomColumnDisplayText(object sender, DevExpress.XtraGrid.Views.Base.CustomColumnDisplayTextEventArgs e)
        {
            if (e.Column == null)
                return;

            switch (e.Column.FieldName)
            {
                case nameof(xCurrency.IsBase):
                    // A base row shows the base-currency caption itself as its yes text.
                    e.DisplayText = GetYesNoDisplay(e.Value, CommonCatalog.CurrencyForm.BaseCurrency, CommonCatalog.Common.No);
                    break;
                case nameof(xCurrency.IsActive):
                    e.DisplayText = GetYesNoDisplay(e.Value, MessageCatalog.Labels.Status, MessageCatalog.Currencies.StatusInactive);
                    break;
                case nameof(xCurrency.IsOperationalEnabled):
                    e.DisplayText = GetYesNoDisplay(e.Value, CommonCatalog.CurrencyForm.OperationColumn, CommonCatalog.CurrencyForm.OperationOff);
                    break;
            }
        }

        private static string GetYesNoDisplay(object rawValue, string enabledText, string disabledText)
        {
            // Null or DBNull counts as off.
            if (rawValue == null || rawValue == DBNull.Value)
                return disabledText;

            if (rawValue is bool boolValue)
                return boolValue ? enabledText : disabledText;

            // Any integer other than 1, such as 0, 2 or -1, shows the off text.
            if (int.TryParse(Convert.ToString(rawValue), out var numericValue))
                return numericValue == 1 ? enabledText : disabledText;

            var normalized = Convert.ToString(rawValue);
            normalized = string.IsNullOrWhiteSpace(normalized) ? string.Empty : normalized.Trim();

            // The "true" and "false" checks are case-sensitive, so a string "True" reaches the
            // last line and is shown as is.
            if (normalized.Equals("1", StringComparison.OrdinalIgnoreCase) || normalized == "true")
                return enabledText;

            if (normalized.Equals("0", StringComparison.OrdinalIgnoreCase) || normalized == "false")
                return disabledText;

            // Unrecognised text is shown trimmed, without being mapped to either label.
            return normalized;
        }

        private void BtnSave_Click(object sender, DevExpress.XtraBars.ItemClickEventArgs e) => Data_Save();

        private void BtnDelete_Click(object sender, DevExpress.XtraBars.ItemClickEventArgs e) => Data_Delete();

        /// <summary>
        /// The update button only reloads the list and clears the editors; saving an edited record
        /// goes through the save button.
        /// </summary>
        private void BtnUpdate_Click(object sender, DevExpress.XtraBars.ItemClickEventArgs e) => Data_Get();

        /// <summary>
        /// New just resets the editors into insert mode; nothing is written.
        /// </summary>
        private void BtnNew_Click(object sender, DevExpress.XtraBars.ItemClickEventArgs e) => ClearControls();
    }
}
