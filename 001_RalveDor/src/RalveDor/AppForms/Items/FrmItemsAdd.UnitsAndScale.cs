/*
 * Sets up the grid of units for the item-entry form, an expandable side panel that hosts an
 * embedded per-unit barcode form, and a tab of scale-label settings for the focused unit. Moving
 * focus in GvUnit drives the rest: the handler first captures the scale controls into
 * _itemScaleSettings, then re-embeds or collapses the barcode panel, then binds the scale controls
 * to the newly focused unit. The state these methods share is the settings table,
 * _currentScaleItemUnitIdBound (the unit whose settings are on screen) and the
 * _isGridDeleteInProgress flag, which mutes the grid handlers while rows are being deleted.
 * BuildScaleTab has to run before BindScaleLookups and LoadScaleRow, because both return at once
 * while _lkpScaleProfile is null.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {
		    /// <summary>
		    /// Rebuilds the unit grid's columns from scratch; the columns appear in the order they
		    /// are added below. The component-unit lookup repository is created once and kept in
		    /// _repComponentUnits, while the print-mode combo and the extra-barcodes button
		    /// repository are created anew on each call.
		    /// </summary>
		    private void SetupUnitGrid(GridView view, GridControl grid)
        {
            view.OptionsView.ShowGroupPanel = false;
            // New rows are entered at the bottom, and AutoFocusNewRow moves focus into that new
            // row, so FocusedRowChanged fires for it as well.
            view.OptionsView.NewItemRowPosition = NewItemRowPosition.Bottom;
            // Click mode opens a cell's editor on the first click instead of waiting for a focused
            // cell to be clicked again.
            view.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.Click;
            view.OptionsNavigation.AutoFocusNewRow = true;
            view.OptionsView.ColumnAutoWidth = false;
            // The columns are cleared before EnsureCompositionColumns runs, so each column the
            // view ends up with comes from that call or from the AddVisible calls below.
            view.Columns.Clear();
            EnsureCompositionColumns();

            // Created lazily, so repeated setups reuse the same lookup editor and its popup view.
            if (_repComponentUnits == null)
            {
                _repComponentUnits = new RepositoryItemGridLookUpEdit();
                _repComponentUnits.NullText = string.Empty;
                _repComponentUnits.PopupView = new GridView();
                ((GridView)_repComponentUnits.PopupView).OptionsView.ShowGroupPanel = false;
            }

            var repoPrintLabel = new RepositoryItemComboBox();
            // The print-mode cell offers an "ask every time" entry plus the captions of the three
            // sell-price columns, so the value stored in the cell is one of these caption strings.
            repoPrintLabel.Items.AddRange(new object[] { MelroliaConstants.LabelPrintAskEveryTime, MelroliaConstants.DTUNITS_SELLPRICE_CAPTION, MelroliaConstants.DTUNITS_SELLPRICE2_CAPTION, MelroliaConstants.DTUNITS_SELLPRICE3_CAPTION });
            grid.RepositoryItems.Add(_repComponentUnits);
            grid.RepositoryItems.Add(repoPrintLabel);

            var colUnit = view.Columns.AddVisible(MelroliaConstants.DTUNITS_COMPONENT_UNIT, MelroliaConstants.DTUNITS_COMPONENT_UNIT_CAPTION);
            colUnit.ColumnEdit = _repComponentUnits;
            colUnit.Width = 360;
            view.Columns.AddVisible(MelroliaConstants.DTUNITS_COMPONENT_AMOUNT, MelroliaConstants.DTUNITS_COMPONENT_AMOUNT_CAPTION).Width = 100;
            // The component amount can be seen but not edited in the grid, and it is shown with
            // the numeric format from MelroliaMoneyPrint.BaseColumnFormat.
            view.Columns[MelroliaConstants.DTUNITS_COMPONENT_AMOUNT].OptionsColumn.AllowEdit = false;
            view.Columns[MelroliaConstants.DTUNITS_COMPONENT_AMOUNT].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            view.Columns[MelroliaConstants.DTUNITS_COMPONENT_AMOUNT].DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
            view.Columns.AddVisible(MelroliaConstants.DTUNITS_BARCODE, MelroliaConstants.DTUNITS_BARCODE_CAPTION).Width = 90;
            view.Columns.AddVisible(MelroliaConstants.DTUNITS_BUYPRICE, MelroliaConstants.DTUNITS_BUYPRICE_CAPTION).Width = 80;
            var colPrintMode = view.Columns.AddVisible(MelroliaConstants.DTUNITS_LABEL_PRINT_MODE, MelroliaConstants.DTUNITS_LABEL_PRINT_MODE_CAPTION);
            colPrintMode.Width = 90;
            colPrintMode.ColumnEdit = repoPrintLabel;
            view.Columns.AddVisible(MelroliaConstants.DTUNITS_SELLPRICE2, MelroliaConstants.DTUNITS_SELLPRICE2_CAPTION).Width = 80;
            view.Columns.AddVisible(MelroliaConstants.DTUNITS_SELLPRICE3, MelroliaConstants.DTUNITS_SELLPRICE3_CAPTION).Width = 95;
            view.Columns.AddVisible(MelroliaConstants.DTUNITS_SELLPRICE, MelroliaConstants.DTUNITS_SELLPRICE_CAPTION).Width = 65;
            view.Columns.AddVisible(MelroliaConstants.DTUNITS_TAXRATE, MelroliaConstants.DTUNITS_TAXRATE_CAPTION).Width = 70;
            view.Columns.AddVisible(MelroliaConstants.DTUNITS_BARCODE_DESCRIPTION, MelroliaConstants.TxtNotesCaption).Width = 180;

            // DisableTextEditor blocks typing in the cell, so the plus button is the only
            // interaction, and each press is routed to OnUnitButtonPressed.
            var repoExtraBarcodes = new RepositoryItemButtonEdit { TextEditStyle = TextEditStyles.DisableTextEditor };
            repoExtraBarcodes.Buttons[0].Kind = ButtonPredefines.Plus;
            repoExtraBarcodes.ButtonClick += OnUnitButtonPressed;
            grid.RepositoryItems.Add(repoExtraBarcodes);
            var colExtraBarcodes = view.Columns.AddVisible(MelroliaConstants.DTUNITS_EXTRA_BARCODES, MelroliaConstants.DTUNITS_EXTRA_BARCODES_CAPTION);
            colExtraBarcodes.ColumnEdit = repoExtraBarcodes;
            colExtraBarcodes.Width = 60;
            colExtraBarcodes.MinWidth = 60;
            // A fixed 60-pixel width keeps the button column from being resized, and ShowAlways
            // draws the plus button on every row, not only the focused one.
            colExtraBarcodes.OptionsColumn.FixedWidth = true;
            colExtraBarcodes.ShowButtonMode = ShowButtonModeEnum.ShowAlways;

            // None of these fields is added above, so the lookup returns null unless the view
            // already holds such a column; in that case HideGridColumn does nothing.
            HideGridColumn(view, MelroliaConstants.DTUNITS_ID);
            HideGridColumn(view, MelroliaConstants.DTUNITS_ITEMID);
            HideGridColumn(view, MelroliaConstants.DTUNITS_BILL_ID);
            HideGridColumn(view, MelroliaConstants.DTITEMS_ITEMNAME);
        }

        /// <summary>
        /// Hides a column by field name; a missing column is ignored instead of causing a null
        /// dereference.
        /// </summary>
        private void HideGridColumn(GridView view, string columnName)
        {
            GridColumn column = view.Columns[columnName];
            if (column != null)
            {
                column.Visible = false;
            }
        }

        /// <summary>
        /// Each handler is removed before it is added, so calling this again leaves exactly one
        /// subscription per event rather than stacking duplicates.
        /// </summary>
        private void BindUnitGridEvents()
        {
            GvUnit.FocusedRowChanged -= OnFocusedRowChanged;
            GvUnit.FocusedRowChanged += OnFocusedRowChanged;
            GvUnit.RowCountChanged -= OnRowCountChanged;
            GvUnit.RowCountChanged += OnRowCountChanged;
        }

        /// <summary>
        /// Row-count changes that happen while a delete is running are ignored, so the advanced UI
        /// is refreshed only when no delete is in progress.
        /// </summary>
        private void OnRowCountChanged(object sender, EventArgs e)
        {
            if (_isGridDeleteInProgress)
            {
                return;
            }

            RefreshAdvancedUi();
        }

        /// <summary>
        /// Ignored during deletes. The order matters: CaptureScaleSettingsFromUi runs while
        /// _currentScaleItemUnitIdBound still holds the unit that was on screen, and only
        /// LoadScaleRow afterwards rebinds it to the newly focused unit.
        /// </summary>
        private void OnFocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            if (_isGridDeleteInProgress)
            {
                return;
            }

            CaptureScaleSettingsFromUi();
            RefreshUnitPanel();
            LoadScaleRow();
        }

        /// <summary>
        /// Moves a control to a new host by detaching it from its current parent first. A null
        /// control or null host makes the call do nothing.
        /// </summary>
        private void MoveControl(Control control, Control host)
        {
            if (control == null || host == null)
            {
                return;
            }
            if (control.Parent != null)
            {
                control.Parent.Controls.Remove(control);
            }
            host.Controls.Add(control);
        }

        /// <summary>
        /// Walks the control tree depth first and swaps each control's font family for
        /// MelroliaDbMysql.AppFontName while keeping its size and style. A size of 0 or less
        /// becomes 9, so a 12pt bold label stays 12pt bold and only its family changes.
        /// </summary>
        private void ApplyFontRecursive(Control root)
        {
            if (root == null || root.IsDisposed)
            {
                return;
            }

            // Failures while assigning the font to one control are swallowed, so the walk still
            // goes on to that control's children.
            try
            {
                root.Font = new Font(MelroliaDbMysql.AppFontName, root.Font.Size <= 0 ? 9 : root.Font.Size, root.Font.Style);
            }
            catch (ArgumentException)
            {
            }
            catch (ObjectDisposedException)
            {
            }

            foreach (Control child in root.Controls)
            {
                ApplyFontRecursive(child);
            }

            // Grid views draw with their own appearance fonts, not the control font, so every
            // GridView in the grid is set to 9pt, with the header and footer in bold.
            if (root is GridControl grid)
            {
                foreach (var viewObj in grid.ViewCollection)
                {
                    if (viewObj is GridView gv)
                    {
                        gv.Appearance.HeaderPanel.Font = new Font(MelroliaDbMysql.AppFontName, 9f, FontStyle.Bold);
                        gv.Appearance.Row.Font = new Font(MelroliaDbMysql.AppFontName, 9f);
                        gv.Appearance.FooterPanel.Font = new Font(MelroliaDbMysql.AppFontName, 9f, FontStyle.Bold);
                    }
                }
            }
        }

        /// <summary>
        /// When only Panel1 is visible, the barcode form is embedded and the panel expands; if
        /// embedding fails, the layout stays as it was. In any other state the panel is collapsed
        /// through ShowUnitPanel.
        /// </summary>
        private void ToggleUnitPanel()
        {
            if (_unitSplit == null)
            {
                return;
            }

            if (_unitSplit.PanelVisibility == SplitPanelVisibility.Panel1)
            {
                if (!EmbedUnitBarcodes())
                {
                    return;
                }
                _unitSplit.PanelVisibility = SplitPanelVisibility.Both;
                BtnManageUnitBarcodes.Text = "+ اخفاء";
                // Switches to the unit-prices tab page so the panel that was just opened is in
                // view.
                _mainTabs.SelectedTabPage = _pageUnitPrices;
            }
            else
            {
                ShowUnitPanel();
            }
        }

        /// <summary>
        /// Collapses the split to Panel1 only, restores the button caption, closes and disposes any
        /// embedded barcode form, and leaves only the hint label in the host.
        /// </summary>
        private void ShowUnitPanel()
        {
            if (_unitSplit == null)
            {
                return;
            }

            _unitSplit.PanelVisibility = SplitPanelVisibility.Panel1;
            BtnManageUnitBarcodes.Text = "+ الأكواد";
            if (_embeddedUnitBarcodesFrm != null)
            {
                // Errors from closing a form that is already disposed or cannot be closed right
                // now are swallowed; the field is cleared either way, so the next embed starts
                // from a fresh form.
                try
                {
                    if (!_embeddedUnitBarcodesFrm.IsDisposed)
                    {
                        _embeddedUnitBarcodesFrm.Close();
                        _embeddedUnitBarcodesFrm.Dispose();
                    }
                }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
                _embeddedUnitBarcodesFrm = null;
            }
            // Controls.Clear detaches the children without disposing them, which is why the hint
            // label can be added back after the clear.
            _unitExtraBarcodesHost.Controls.Clear();
            if (_lblEmbeddedBarcodeHint != null)
            {
                _unitExtraBarcodesHost.Controls.Add(_lblEmbeddedBarcodeHint);
            }
        }

        /// <summary>
        /// Returns true only once a barcode form is embedded for the focused unit. That needs a
        /// live focused row and a positive unit ID; an unsaved row whose ID is 0 or lower gets an
        /// alert and false. Every failure path shows its own alert, so callers do not alert again.
        /// </summary>
        private bool EmbedUnitBarcodes()
        {
            DataRow row = GvUnit?.GetFocusedDataRow();
            if (!IsLiveRow(row))
            {
                xClsMain.ShowValidationAlert("اختر صنفاً أولاً ثم افتح قسم الباركودات.");
                return false;
            }

            int itemUnitId = ToIntOrDefault(row[MelroliaConstants.DTUNITS_ID], 0);
            if (itemUnitId <= 0)
            {
                xClsMain.ShowValidationAlert("احفظ الصنف أولاً قبل إدارة الباركودات.");
                return false;
            }

            try
            {
                _unitExtraBarcodesHost.Controls.Clear();
                _embeddedUnitBarcodesFrm?.Dispose();
                // TopLevel must be false for a Form to be added to another control's Controls
                // collection. Docked to Fill with no border, it fills the host panel like a child
                // control.
                _embeddedUnitBarcodesFrm = new FrmItemUnitBarcodes
                {
                    TopLevel = false,
                    FormBorderStyle = FormBorderStyle.None,
                    Dock = DockStyle.Fill,
                    ItemUnitID = itemUnitId,
                    ItemID = xItem.ItemID,
                    ItemName = TxtItemName.Text,
                    UnitName = row[MelroliaConstants.DTUNITS_COMPONENT_UNIT]?.ToString() ?? string.Empty,
                    MainBarcode = row[MelroliaConstants.DTUNITS_BARCODE]?.ToString() ?? string.Empty
                };
                _unitExtraBarcodesHost.Controls.Add(_embeddedUnitBarcodesFrm);
                _embeddedUnitBarcodesFrm.Show();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while building or showing the form is logged under the Inventory
                // category, then shown to the user as a friendly message, and the method returns
                // false.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "btnAddUnitBarcode_Click",
                    "FrmItemsAdd",
                    null,
                    "فتح نافذة باركودات الوحدة");
                xClsMain.ShowErrorAlert(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر فتح نافذة باركودات الوحدة.", MelroliaErrorCategory.Inventory));
                return false;
            }
        }

        /// <summary>
        /// Keeps the expanded barcode panel in step with the focused row. When the panel is
        /// collapsed, nothing happens. When the new row is not live, or embedding fails (for
        /// example because the unit is unsaved, which also shows an alert), the panel collapses.
        /// </summary>
        private void RefreshUnitPanel()
        {
            if (_unitSplit == null || _unitSplit.PanelVisibility != SplitPanelVisibility.Both)
            {
                return;
            }

            if (!IsLiveRow(GvUnit?.GetFocusedDataRow()))
            {
                ShowUnitPanel();
                return;
            }

            if (!EmbedUnitBarcodes())
            {
                ShowUnitPanel();
            }
        }

        /// <summary>
        /// Creates the scale tab page once and adds it to _mainTabs only if it is not already
        /// there, so repeated calls still leave one page.
        /// </summary>
        private void EnsureScaleTab()
        {
            if (_mainTabs == null)
            {
                return;
            }

            if (_pageScale == null)
            {
                _pageScale = new XtraTabPage { Text = MelroliaConstants.TabTitleScaleProfiles };
            }

            bool hasPage = false;
            foreach (XtraTabPage page in _mainTabs.TabPages)
            {
                if (page == _pageScale)
                {
                    hasPage = true;
                    break;
                }
            }

            if (!hasPage)
            {
                _mainTabs.TabPages.Add(_pageScale);
            }
        }

        /// <summary>
        /// Makes sure a settings table exists by creating an empty one only when none is held yet.
        /// </summary>
        private void EnsureScaleSettings()
        {
            if (_itemScaleSettings == null)
            {
                _itemScaleSettings = _scaleLabelSupport.CreateEmptyItemScaleSettingsTable();
            }
        }

        /// <summary>
        /// Drops all held scale settings and clears the bound unit ID, so the next LoadScaleRow
        /// treats every unit as unbound.
        /// </summary>
        private void ResetScaleSettings()
        {
            _currentScaleItemUnitIdBound = 0;
            _itemScaleSettings = _scaleLabelSupport.CreateEmptyItemScaleSettingsTable();
        }

        /// <summary>
        /// Loads the item's stored scale settings by ItemID and falls back to an empty table when
        /// the lookup returns null. The bound unit ID is reset first, and the table is normalized
        /// before use.
        /// </summary>
        private void LoadScaleSettings()
        {
            _currentScaleItemUnitIdBound = 0;
            _itemScaleSettings = _scaleLabelSupport.GetItemScaleSettingsByItem(xItem.ItemID);
            if (_itemScaleSettings == null)
            {
                _itemScaleSettings = _scaleLabelSupport.CreateEmptyItemScaleSettingsTable();
            }
            NormalizeScaleSettings();
        }

        private void LoadScaleProfiles()
        {
            _scaleProfilesLookup = _scaleLabelSupport.GetProfilesLookupTable(true);
        }

        /// <summary>
        /// Requires the controls built by BuildScaleTab and returns without doing anything
        /// otherwise. The profile popup shows the name, machine and prefix columns, but only those
        /// the lookup table actually contains.
        /// </summary>
        private void BindScaleLookups()
        {
            if (_lkpScaleProfile == null)
            {
                return;
            }

            _lkpScaleProfile.Properties.DataSource = _scaleProfilesLookup;
            _lkpScaleProfile.Properties.ValueMember = MelroliaConstants.DTSCALE_PROFILES_ID;
            _lkpScaleProfile.Properties.DisplayMember = MelroliaConstants.DTSCALE_PROFILES_ProfileName;
            _lkpScaleProfile.Properties.NullText = MelroliaConstants.ChartSelect;

            var view = _lkpScaleProfile.Properties.View;
            if (view != null)
            {
                view.Columns.Clear();
                if (_scaleProfilesLookup != null)
                {
                    if (_scaleProfilesLookup.Columns.Contains(MelroliaConstants.DTSCALE_PROFILES_ProfileName))
                    {
                        view.Columns.AddVisible(MelroliaConstants.DTSCALE_PROFILES_ProfileName, MelroliaConstants.DTSCALE_PROFILES_PROFILE_CAPTION).Width = 280;
                    }
                    if (_scaleProfilesLookup.Columns.Contains(MelroliaConstants.DTSCALE_PROFILES_Machine))
                    {
                        view.Columns.AddVisible(MelroliaConstants.DTSCALE_PROFILES_Machine, MelroliaConstants.DTSCALE_PROFILES_MACHINE_CAPTION).Width = 90;
                    }
                    if (_scaleProfilesLookup.Columns.Contains(MelroliaConstants.DTSCALE_PROFILES_DefaultPrefix))
                    {
                        view.Columns.AddVisible(MelroliaConstants.DTSCALE_PROFILES_DefaultPrefix, MelroliaConstants.DTSCALE_PROFILES_PREFIX_CAPTION).Width = 70;
                    }

                    // ID, agent type, protocol and max PLU are put into the popup view as hidden
                    // columns when the table has them, so these fields belong to the view without
                    // being shown.
                    foreach (string fieldName in new[] { MelroliaConstants.DTSCALE_PROFILES_ID, MelroliaConstants.DTSCALE_PROFILES_AgentType, MelroliaConstants.DTSCALE_PROFILES_Protocol, MelroliaConstants.DTSCALE_PROFILES_MaxPlu })
                    {
                        GridColumn column = view.Columns.ColumnByFieldName(fieldName);
                        if (column == null && _scaleProfilesLookup.Columns.Contains(fieldName))
                        {
                            column = view.Columns.AddField(fieldName);
                        }
                        if (column != null)
                        {
                            column.Visible = false;
                        }
                    }
                }
                // The popup is read-only and highlights whole rows, so a click picks a profile
                // instead of editing a cell.
                view.OptionsView.ShowGroupPanel = false;
                view.OptionsBehavior.Editable = false;
                view.OptionsSelection.EnableAppearanceFocusedCell = false;
                view.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            }

            // The price-source list is built only while the editor has no data source, so later
            // rebinds keep it. Because ValueMember is the ID column, EditValue holds the integer:
            // selecting the wholesale entry gives 2.
            if (_lkpScalePriceSource != null && _lkpScalePriceSource.Properties.DataSource == null)
            {
                var priceSourceTable = new DataTable();
                priceSourceTable.Columns.Add(MelroliaConstants.ID, typeof(int));
                priceSourceTable.Columns.Add("Text", typeof(string));
                priceSourceTable.Rows.Add(0, MelroliaConstants.ScalePriceSourceRecommended);
                priceSourceTable.Rows.Add(1, MelroliaConstants.ScalePriceSourceActual);
                priceSourceTable.Rows.Add(2, MelroliaConstants.ScalePriceSourceWholesale);
                priceSourceTable.Rows.Add(3, MelroliaConstants.ScalePriceSourceRetail);
                priceSourceTable.Rows.Add(4, MelroliaConstants.ScalePriceSourceBeforeDiscount);
                _lkpScalePriceSource.Properties.DataSource = priceSourceTable;
                _lkpScalePriceSource.Properties.ValueMember = MelroliaConstants.ID;
                _lkpScalePriceSource.Properties.DisplayMember = "Text";
                _lkpScalePriceSource.Properties.NullText = MelroliaConstants.CmbSelectDefault;
                _lkpScalePriceSource.Properties.ShowFooter = false;
                _lkpScalePriceSource.Properties.ShowHeader = false;
            }
        }

        /// <summary>
        /// Builds the scale tab's form, a two-column grid (a stretching editor column plus a fixed
        /// 210-pixel label column). It has nine rows: a 54-pixel header, seven 45-pixel rows, and a
        /// last row that takes the remaining height for notes. Each editor's change event is then
        /// wired to its own handler.
        /// </summary>
        private void BuildScaleTab()
        {
            EnsureScaleTab();

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 9,
                RightToLeft = RightToLeft.Yes,
                Padding = new Padding(10)
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _pageScale.Controls.Add(panel);

            // Row 0: hint label + shortcut button on same row
            var scaleHintHost = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyles.Default,
                Padding = new Padding(0)
            };

            _lblScaleUnitHint = new LabelControl
            {
                Dock = DockStyle.Fill,
                AutoSizeMode = LabelAutoSizeMode.None,
                Text = MelroliaConstants.ScaleUnitHint
            };
            _lblScaleUnitHint.Appearance.Font = new Font(MelroliaDbMysql.AppFontName, 9.5f, FontStyle.Bold);
            _lblScaleUnitHint.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            _lblScaleUnitHint.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;

            _btnScaleProfiles = new SimpleButton
            {
                Dock = DockStyle.Left,
                Width = 180,
                Text = MelroliaConstants.ScaleProfilesButtonText
            };
            _btnScaleProfiles.Appearance.Font = new Font(MelroliaDbMysql.AppFontName, 8.75f, FontStyle.Bold);
            _btnScaleProfiles.Appearance.Options.UseFont = true;
            _btnScaleProfiles.Click += OpenScaleSyncCenter;

            scaleHintHost.Controls.Add(_lblScaleUnitHint);
            scaleHintHost.Controls.Add(_btnScaleProfiles);
            panel.Controls.Add(scaleHintHost, 0, 0);
            panel.SetColumnSpan(scaleHintHost, 2);

            // The profile lookup comes from CreateAccountLookUp and is then tuned so typing opens
            // the popup straight away and filters it as the user types.
            _lkpScaleProfile = CreateAccountLookUp();
            _lkpScaleProfile.Properties.ImmediatePopup = true;
            _lkpScaleProfile.Properties.SearchMode = DevExpress.XtraEditors.Repository.GridLookUpSearchMode.AutoFilter;
            _lkpScaleProfile.Properties.TextEditStyle = TextEditStyles.Standard;

            _txtScalePlu = new TextEdit();
            _txtScalePlu.Properties.MaxLength = 30;
            _txtScaleLabelName = new TextEdit();
            _txtScaleLabelName.Properties.MaxLength = 200;

            // Four check boxes are created here, but only three get their own panel row; the
            // prevent-merge box shares the notes row below.
            _chkScaleActive = new CheckEdit { Text = MelroliaConstants.ScalePanelActive };
            _chkScaleAcceptLabel = new CheckEdit { Text = MelroliaConstants.ScalePanelAcceptLabel };
            _chkScaleAllowManualSale = new CheckEdit { Text = MelroliaConstants.ScalePanelAllowManualSale };
            _chkScalePreventMerge = new CheckEdit { Text = MelroliaConstants.ScalePanelPreventMerge };

            _lkpScalePriceSource = new LookUpEdit();

            _memScaleNotes = new MemoEdit();
            _memScaleNotes.Properties.MaxLength = 500;

            AddLabeledPanelRow(panel, 1, _lkpScaleProfile, MelroliaConstants.ScalePanelProfile);
            AddLabeledPanelRow(panel, 2, _txtScalePlu, MelroliaConstants.ScalePanelPluCode);
            AddLabeledPanelRow(panel, 3, _txtScaleLabelName, MelroliaConstants.ScalePanelLabelName);
            AddLabeledPanelRow(panel, 4, _lkpScalePriceSource, MelroliaConstants.ScalePanelPricingSource);
            AddLabeledPanelRow(panel, 5, _chkScaleActive, MelroliaConstants.ScalePanelEmpty);
            AddLabeledPanelRow(panel, 6, _chkScaleAcceptLabel, MelroliaConstants.ScalePanelEmpty);
            AddLabeledPanelRow(panel, 7, _chkScaleAllowManualSale, MelroliaConstants.ScalePanelEmpty);

            // The last main row nests a 34-pixel row for the prevent-merge check above a
            // stretching memo, so both fit in the one notes row.
            var notesPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                RightToLeft = RightToLeft.Yes
            };
            notesPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            notesPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            notesPanel.Controls.Add(_chkScalePreventMerge, 0, 0);
            notesPanel.Controls.Add(_memScaleNotes, 0, 1);
            AddLabeledPanelRow(panel, 8, notesPanel, MelroliaConstants.TxtNotesCaption);

            _lkpScaleProfile.EditValueChanged += OnScaleProfileEdited;
            _txtScalePlu.EditValueChanged += OnScalePluEdited;
            _txtScaleLabelName.EditValueChanged += OnScaleLabelNameEdited;
            _chkScaleActive.CheckedChanged += OnScaleActiveEdited;
            _chkScaleAcceptLabel.CheckedChanged += OnScaleAcceptLabelEdited;
            _chkScaleAllowManualSale.CheckedChanged += OnScaleAllowManualSaleEdited;
            _chkScalePreventMerge.CheckedChanged += OnScalePreventMergeEdited;
            _lkpScalePriceSource.EditValueChanged += OnScalePriceSourceEdited;
            _memScaleNotes.EditValueChanged += OnScaleNotesEdited;

            // The default editor buttons are replaced by a single combo-style drop-down button.
            _lkpScalePriceSource.Properties.Buttons.Clear();
            _lkpScalePriceSource.Properties.Buttons.Add(new EditorButton(ButtonPredefines.Combo));
        }

        /// <summary>
        /// One handler for any scale control change: it copies the current UI values into the
        /// settings table.
        /// </summary>
        private void OnScaleStateChanged(object sender, EventArgs e)
        {
            CaptureScaleSettingsFromUi();
        }

        /// <summary>
        /// Opens the scale sync center as a modal dialog that is disposed when it closes.
        /// Afterwards the profiles are reloaded and rebound and the current unit's row is rebound,
        /// so profile changes made in the dialog show up at once. A failure is logged and reported
        /// to the user.
        /// </summary>
        private void OpenScaleSyncCenter(object sender, EventArgs e)
        {
            try
            {
                using (var frm = new FrmScaleSyncCenter())
                {
                    frm.StartPosition = FormStartPosition.CenterParent;
                    frm.ShowDialog(this);
                }
                LoadScaleProfiles();
                BindScaleLookups();
                LoadScaleRow();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "btnScaleProfiles_Click",
                    "FrmItemsAdd",
                    null,
                    "فتح نافذة الموازين والتسعير");
                xClsMain.ShowErrorAlert("تعذر فتح نافذة الموازين والتسعير.");
            }
        }

        /// <summary>
        /// Binds the scale controls to the unit row chosen by SelectUnitRow(true). With no live
        /// row, the bound ID goes back to 0, the hint text is shown and the controls are disabled.
        /// A row whose ID is 0 gets a temporary ID from EnsureTempItemUnitId, so even an unsaved
        /// unit has a settings row to edit.
        /// </summary>
        private void LoadScaleRow()
        {
            if (_lkpScaleProfile == null)
            {
                return;
            }

            EnsureScaleSettings();
            DataRow focused = SelectUnitRow(true);
            if (!IsLiveRow(focused))
            {
                _currentScaleItemUnitIdBound = 0;
                BindScaleSettings(null, MelroliaConstants.ScaleUnitHint);
                SetScaleControlsEnabled(false);
                return;
            }

            int itemUnitId = ToIntOrDefault(focused[MelroliaConstants.DTUNITS_ID], 0);
            if (itemUnitId == 0)
            {
                itemUnitId = EnsureTempItemUnitId(focused);
            }

            _currentScaleItemUnitIdBound = itemUnitId;
            DataRow settings = GetOrCreateScaleSettings(itemUnitId, focused);
            // Each column is checked before it is read, so a unit table without unit or barcode
            // columns yields empty strings rather than an exception.
            string unitTitle = focused.Table.Columns.Contains(MelroliaConstants.DTUNITS_COMPONENT_UNIT)
                ? ToStringOrEmpty(focused[MelroliaConstants.DTUNITS_COMPONENT_UNIT])
                : string.Empty;
            string barcode = focused.Table.Columns.Contains(MelroliaConstants.DTUNITS_BARCODE)
                ? ToStringOrEmpty(focused[MelroliaConstants.DTUNITS_BARCODE])
                : string.Empty;
            // For unit "Kg" with barcode "123", the header is ScaleSettingsUnitPrefix + "Kg" +
            // ScaleSettingsUnitBarcodeSuffix + "123". A blank barcode leaves off the suffix part,
            // and a blank unit name shows the plain hint instead.
            string line = string.IsNullOrWhiteSpace(unitTitle)
                ? MelroliaConstants.ScaleUnitHint
                : MelroliaConstants.ScaleSettingsUnitPrefix + unitTitle + (string.IsNullOrWhiteSpace(barcode) ? string.Empty : MelroliaConstants.ScaleSettingsUnitBarcodeSuffix + barcode);
            BindScaleSettings(settings, line);
            SetScaleControlsEnabled(true);
        }
    }
}
