/*
 * Builds and manages the line-item grid of a sales invoice form. LoadInvoiceData fetches the
 * detail table, adds any missing columns, binds it, and only then creates the grid columns, so
 * that every bound column already exists in the table. BuildGridColumns wires button editors for
 * deleting a line, replacing its item and picking serials. It then saves a default layout snapshot
 * before restoring the user's saved layout, and ResetGridLayout later reapplies that snapshot.
 * Which optional columns appear depends on business-type settings, a database probe cached for 60
 * seconds in static fields under a lock, and whether any current line carries tax. Small helpers
 * also handle totals editors and print-preference keys.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.Classes;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.Warranty;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.Models;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor.AppForms.Invoice
{
    using UI = Localization2.UiStrings;
    /// <summary>
    /// فاکتور فروش حرفه‌ای — زنده و مدولار.
    /// </summary>
    public partial class FrmInvoicePro : XtraForm, IMelroliaGridLayoutOwner
    {
        #region متدهای کمکی

        /// <summary>
        /// Sets up a grid lookup editor whose cell shows the item name but stores the unit id, so
        /// the items table must hold both fields. A null repo is a no-op. If the editor has no
        /// View, the data binding is still applied and only the popup styling is skipped.
        /// </summary>
        private void ConfigureInvoiceLookUp(RepositoryItemGridLookUpEdit repo, DataTable items)
        {
            if (repo == null) return;

            // This text is shown while the cell value is null.
            repo.NullText = UI.EmptyValueText();

            // Drop-down فقط — بدون text edit
            repo.TextEditStyle = TextEditStyles.HideTextEditor;

            // فیلتر AutoFilter — فقط یک کاراکتر کافی
            repo.PopupFilterMode = PopupFilterMode.StartsWith;
            // With StartsWith filtering and an immediate popup, typing one character opens the
            // list already narrowed to names starting with it.
            repo.ImmediatePopup = true;

            // Null input is refused, so once a unit is chosen the user cannot clear the cell back
            // to null from the editor.
            repo.AllowNullInput = DefaultBoolean.False;

            repo.DisplayMember = UI.ItemNameField();
            repo.ValueMember = UI.UnitIdField();
            // The data source is assigned after DisplayMember and ValueMember, so the lookup
            // resolves the display text against the fields just named.
            repo.DataSource = items;

            // Popup به اندازه نام کالاها
            repo.BestFitMode = BestFitMode.BestFitResizePopup;
            // The width is fixed at 420 pixels, and the best-fit mode above resizes the popup to
            // its content.
            repo.PopupFormSize = new Size(420, 0);

            GridView view = repo.View;
            if (view == null) return;

            // BeginUpdate pairs with the EndUpdate in finally, so the view repaints once and is
            // never left locked if a step throws.
            view.BeginUpdate();
            try
            {
                view.OptionsView.ShowGroupPanel = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsSelection.EnableAppearanceFocusedCell = false;
                view.FocusRectStyle = DrawFocusRectStyle.CellFocus;

                view.Appearance.Row.Font = new Font(UI.DefaultFontFamily(), 9f, FontStyle.Regular);
                view.Appearance.HeaderPanel.Font = new Font(UI.DefaultFontFamily(), 9f, FontStyle.Bold);
                view.Appearance.Row.Options.UseFont = true;
                view.Appearance.HeaderPanel.Options.UseFont = true;

                // Existing columns are cleared first, so calling this again rebuilds the same four
                // visible columns instead of adding duplicates.
                view.Columns.Clear();
                view.Columns.AddVisible(UI.ItemNameField(), UI.ItemName()).Width = 120;
                view.Columns.AddVisible(UI.BarcodeField(), UI.Barcode).Width = 130;
                view.Columns.AddVisible(UI.SalePriceField(), UI.SaleFactorPrice).Width = 90;
                view.Columns.AddVisible(UI.QtyInHandField, UI.Unit).Width = 90;

                // مخفی کردن ستون‌های فنی
                if (view.Columns[UI.UnitIdField()] != null) view.Columns[UI.UnitIdField()].Visible = false;
                // Each technical field is hidden only when the view actually holds it. The null
                // checks keep the method from failing whatever columns are present.
                if (view.Columns[UI.Col_ItemSort] != null) view.Columns[UI.Col_ItemSort].Visible = false;
                if (view.Columns[UI.Col_ItemExpirationId] != null) view.Columns[UI.Col_ItemExpirationId].Visible = false;
                if (view.Columns["PartitionCode"] != null) view.Columns["PartitionCode"].Visible = false;
                if (view.Columns[UI.PurchasePriceField()] != null) view.Columns[UI.PurchasePriceField()].Visible = false;
                if (view.Columns[UI.UnitCostField()] != null) view.Columns[UI.UnitCostField()].Visible = false;
                if (view.Columns[UI.AverageCostField()] != null) view.Columns[UI.AverageCostField()].Visible = false;
                if (view.Columns[UI.GroupIdField] != null) view.Columns[UI.GroupIdField].Visible = false;
                if (view.Columns[UI.GroupNameField] != null) view.Columns[UI.GroupNameField].Visible = false;
                if (view.Columns[UI.OpeningQtyField] != null) view.Columns[UI.OpeningQtyField].Visible = false;

                // تراز ستون‌های مقدار و قیمت
                foreach (GridColumn col in view.VisibleColumns.Cast<GridColumn>().ToArray())
                {
                    // Headers are centred. Cells are centred except the item name, which is left
                    // at the near side. The ToArray snapshot keeps the loop independent of the
                    // live collection.
                    col.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;
                    col.AppearanceCell.TextOptions.HAlignment = col.FieldName == UI.ItemNameField() ? HorzAlignment.Near : HorzAlignment.Center;
                    if (col.FieldName == UI.SalePriceField() || col.FieldName == UI.QtyInHandField)
                    {
                        // Sale price and stock quantity get the shared decimal format. Far
                        // alignment then overrides the Center set just above, so numbers line up
                        // on the right.
                        MelroliaGridDecimalFormatHelper.ApplyToColumn(col);
                        col.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
                    }
                }
            }
            finally { view.EndUpdate(); }
        }

        /// <summary>
        /// Turns the delete column into a single glyph button with no text entry.
        /// </summary>
        private void InitDeleteRowButton()
        {
            _repDel.TextEditStyle = TextEditStyles.DisableTextEditor;
            _repDel.Buttons.Clear();

            var buttonDelete = new EditorButton(ButtonPredefines.Glyph)
            {
                Caption = UI.btnDelete,
                ToolTip = UI.DeleteLineTooltip
            };
            _repDel.Buttons.Add(buttonDelete);

            // Removing the handler before adding it keeps exactly one subscription, even if this
            // init runs more than once.
            _repDel.ButtonClick -= OnDeleteRowButtonClick;
            _repDel.ButtonClick += OnDeleteRowButtonClick;
        }

        /// <summary>
        /// Deletes the focused line only when delete permission is granted and the focused handle
        /// is a real data row, not a group or new-item row. Any exception ends in one generic
        /// warning.
        /// </summary>
        private void OnDeleteRowButtonClick(object sender, ButtonPressedEventArgs e)
        {
            try
            {
                if (!CanDeleteLines())
                {
                    ShowWarningMessage(MessageTexts.DeletePermissionNotAllowed);
                    return;
                }
                if (gridView != null && gridView.IsDataRow(gridView.FocusedRowHandle))
                {
                    // Totals are recalculated after the row is gone so the sum excludes it. The
                    // form is then marked dirty, and the details pane is refreshed only while it
                    // is shown.
                    gridView.DeleteRow(gridView.FocusedRowHandle);
                    RecalculateInvoiceTotal();
                    MarkDirty();
                    if (_detailsShown) RefreshDetailsForFocusedRow();
                }
            }
            catch (Exception)
            {
                ShowWarningMessage(MessageTexts.DeleteRowFailed);
            }
        }

        /// <summary>
        /// Same setup as the delete button: a glyph-only button with its handler attached exactly
        /// once.
        /// </summary>
        private void InitChangeItemButton()
        {
            _repChangeItem.TextEditStyle = TextEditStyles.DisableTextEditor;
            _repChangeItem.Buttons.Clear();

            var buttonChange = new EditorButton(ButtonPredefines.Glyph)
            {
                Caption = UI.ChangeItem,
                ToolTip = MessageTexts.ReplaceItemTooltip
            };
            _repChangeItem.Buttons.Add(buttonChange);

            _repChangeItem.ButtonClick -= OnChangeItemButtonClick;
            _repChangeItem.ButtonClick += OnChangeItemButtonClick;
        }

        /// <summary>
        /// Replacing an item requires edit permission rather than delete permission. The focused
        /// data row's handle is passed to PickItemForRow, and failures show a replace-specific
        /// warning.
        /// </summary>
        private void OnChangeItemButtonClick(object sender, ButtonPressedEventArgs e)
        {
            try
            {
                if (!CanEditLines())
                {
                    ShowWarningMessage(MessageTexts.EditPermissionNotAllowed);
                    return;
                }
                if (gridView != null && gridView.IsDataRow(gridView.FocusedRowHandle))
                {
                    PickItemForRow(gridView.FocusedRowHandle);
                }
            }
            catch (Exception)
            {
                ShowWarningMessage(MessageTexts.ReplaceItemFailed);
            }
        }

        /// <summary>
        /// پیکربندی دکمه سریال ۱-کلیکی در GridView.
        /// </summary>
        private void InitSerialsButton()
        {
            // Hiding the text editor leaves only the ellipsis button, so one click opens serial
            // selection.
            _repSerials.TextEditStyle = TextEditStyles.HideTextEditor;
            _repSerials.Buttons.Clear();

            // دکمه برای باز شدن پنجره سریال
            var serialSelectBtn = new EditorButton(ButtonPredefines.Ellipsis)
            {
                ToolTip = MessageTexts.SelectSerialTooltip
            };
            _repSerials.Buttons.Add(serialSelectBtn);

            _repSerials.ButtonClick -= OnSerialsButtonClick;
            _repSerials.ButtonClick += OnSerialsButtonClick;
        }

        /// <summary>
        /// The editor holds a single button, so the handler does not inspect which one was pressed
        /// and goes straight to PickSerials.
        /// </summary>
        private void OnSerialsButtonClick(object sender, ButtonPressedEventArgs e)
        {
            PickSerials();
        }

        /// <summary>
        /// Formats the invoice total and previous balance as money and locks them, since these
        /// values are computed, not typed.
        /// </summary>
        private void MakeTotalsReadOnly()
        {
            ConfigureSpinEdit(spTotalInvoice, UI.MoneyFormat());
            ConfigureSpinEdit(spPrevBalance, UI.MoneyFormat());
            spTotalInvoice.Properties.ReadOnly = true;
            spPrevBalance.Properties.ReadOnly = true;
        }
        /// <summary>
        /// A null editor is skipped. The given format string is written after the shared decimal
        /// helper runs, so it is the format left on both display and edit.
        /// </summary>
        private void ConfigureSpinEdit(SpinEdit editor, string formatString)
        {
            if (editor == null) return;
            MelroliaGridDecimalFormatHelper.ApplyToSpinEdit(editor);
            editor.Properties.DisplayFormat.FormatString = formatString;
            editor.Properties.EditFormat.FormatString = formatString;
        }
        #endregion

        #region Grid

        /// <summary>
        /// The order matters here: fetch details, ensure the schema, add columns, bind, then build
        /// grid columns. Binding before the columns exist would leave fields without backing data.
        /// </summary>
        private void LoadInvoiceData()
        {
            try
            {
                // Loads a fresh detail set into xInvoice.Dt_Details, which is the table bound just
                // below.
                xInvoice.Data_Get_NewInvoiceDetails();

                EnsureAdvancedInvoiceReady();
                EnsureLineSchema();
                RegisterInvoiceColumns(xInvoice.Dt_Details);
                gridControl.DataSource = xInvoice.Dt_Details;

                MelroliaGridDecimalFormatHelper.ApplySmartDecimalFormat(InvoiceView, null);

                EnsureNetAmountColumn();
                ConfigureInvoiceGridView();
                BuildGridColumns();
            }
            catch (Exception ex)
            {
                // A failure anywhere in setup is logged as a business error and the user sees an
                // info message. The grid is left in whatever state it had reached.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "Invoice", UI.GridSetupOperation, null, MessageTexts.GridSetupErrorDetails, null, null, null, MelroliaErrorSeverity.Error);
                ShowInfoMessage(MessageTexts.GridSetupFailed);
            }
        }

        /// <summary>
        /// تنظیمات نمایشی گرید.
        /// </summary>
        private void ConfigureInvoiceGridView()
        {
            gridView.OptionsView.ShowGroupPanel = false;
            gridView.OptionsView.ShowIndicator = false;
            gridView.OptionsView.ColumnAutoWidth = true;
            // MouseDown mode opens the cell editor on the first click instead of waiting for a
            // second click.
            gridView.OptionsBehavior.EditorShowMode = EditorShowMode.MouseDown;
            gridView.OptionsSelection.EnableAppearanceFocusedCell = false;
            // A fixed 26-pixel row height gives the button editors room inside the 9-point rows.
            gridView.RowHeight = 26;
            gridView.OptionsView.ShowHorizontalLines = DefaultBoolean.True;
            gridView.OptionsView.ShowVerticalLines = DefaultBoolean.True;

            // فونت همیشه کوچک
            Font fontGrid = new Font(UI.DefaultFontFamily(), 9f, FontStyle.Regular);
            // Rows and headers share the default family at 9 points. Only the weight differs:
            // regular for rows, bold for headers.
            gridView.Appearance.Row.Font = fontGrid;
            gridView.Appearance.Row.Options.UseFont = true;
            gridView.Appearance.HeaderPanel.Font = new Font(UI.DefaultFontFamily(), 9f, FontStyle.Bold);
            gridView.Appearance.HeaderPanel.Options.UseFont = true;

            if (gridControl != null)
            {
                // The detach-then-attach pattern keeps a single resize handler, so each size
                // change recomputes column auto width once.
                gridControl.SizeChanged -= OnGridSizeChanged;
                gridControl.SizeChanged += OnGridSizeChanged;
            }
        }

        /// <summary>
        /// Every resize of the grid control ends here and reapplies the column auto-width rules.
        /// </summary>
        private void OnGridSizeChanged(object sender, EventArgs e)
        {
            UpdateColumnAutoWidth();
        }

        /// <summary>
        /// اطمینان از وجود هر ستون مورد نیاز.
        /// </summary>
        private void RegisterInvoiceColumns(DataTable dt)
        {
            // A null table is a no-op. Only columns missing by name are added, so an existing
            // column keeps its current type even if it differs from the one listed here.
            if (dt == null) return;

            // ستون های نمایشی
            EnsureDataColumn(UI.Col_Row, typeof(int));
            EnsureDataColumn(UI.Col_UnitRef, typeof(int));
            EnsureDataColumn(UI.Col_ItemSort, typeof(int));
            EnsureDataColumn(UI.UnitIdField(), typeof(int));
            EnsureDataColumn(UI.Col_ItemExpirationId, typeof(int));
            EnsureDataColumn(UI.QuantityField(), typeof(decimal));
            EnsureDataColumn(UI.PriceField(), typeof(decimal));
            EnsureDataColumn(UI.DiscountField(), typeof(decimal));
            EnsureDataColumn(MessageTexts.DiscountPercentField, typeof(decimal));
            EnsureDataColumn(MessageTexts.DiscountSourceAmountField, typeof(bool));
            EnsureDataColumn(UI.TotalField(), typeof(decimal));
            EnsureDataColumn(UI.QtyInHandField, typeof(decimal));
            EnsureDataColumn(UI.VatAmountField, typeof(decimal));
            EnsureDataColumn(UI.IsInvalid, typeof(bool));
            EnsureDataColumn(UI.ExpireDays, typeof(int));
            EnsureDataColumn(MessageTexts.IsLineField, typeof(bool));
            EnsureDataColumn(UI.Col_SerialNumberMode, typeof(bool));
            EnsureDataColumn(UI.Col_HasWarranty, typeof(bool));
            EnsureDataColumn(UI.Col_ClassificationCode, typeof(string));
            EnsureDataColumn(UI.Col_SerialList, typeof(string));
            EnsureDataColumn(UI.Col_CompanyProductionBatchTitle, typeof(string));
            EnsureDataColumn(UI.Col_CompanyProductionDate, typeof(DateTime));
            EnsureDataColumn(UI.Col_CompanyProductionExpiryDate, typeof(DateTime));
            EnsureDataColumn(UI.Col_CompanyProductionExpiryAlertDays, typeof(int));
            EnsureDataColumn(UI.Col_ItemBarCode, typeof(string));
            EnsureDataColumn(UI.Col_SerialNumber, typeof(string));
            EnsureDataColumn(UI.ItemCodeField(), typeof(string));
            EnsureDataColumn(UI.BarcodeField(), typeof(string));
            EnsureDataColumn(UI.ItemNameField(), typeof(string));
            EnsureDataColumn(UI.Col_UnitName, typeof(string));
            EnsureDataColumn(MessageTexts.ChangeItemField, typeof(string));
            EnsureDataColumn(UI.SalePriceField(), typeof(decimal));
            EnsureDataColumn(UI.PurchasePriceField(), typeof(decimal));
            EnsureDataColumn(UI.UnitCostField(), typeof(decimal));
            EnsureDataColumn(UI.AverageCostField(), typeof(decimal));
            EnsureDataColumn(UI.Col_DgvOption, typeof(string));
            EnsureDataColumn(UI.Col_CommissionAmount, typeof(decimal));

            // Measure-related columns are added by a separate helper after the fixed list.
            InvoiceMeasurePersistence.EnsureColumns(dt);

            // The local helper captures dt, so each call checks and extends the same table passed
            // in.
            void EnsureDataColumn(string columnName, Type columnType)
            {
                if (!dt.Columns.Contains(columnName))
                    dt.Columns.Add(columnName, columnType);
            }
        }

        private void BuildGridColumns()
        {
            // Rebuilds every grid column. Hidden columns come first so their fields exist in the
            // view, then an unbound row-number column, then the visible editable columns in
            // display order.
            gridView.Columns.Clear();

            AddHiddenGridColumn(UI.Col_Row, UI.Col_RowCaption);
            AddHiddenGridColumn(UI.Col_UnitRef, UI.Col_UnitRefCaption);
            AddHiddenGridColumn(UI.Col_ItemSort, MessageTexts.ItemSortCaption);
            AddHiddenGridColumn(UI.Col_ItemExpirationId, MessageTexts.ExpirationIdCaption);
            AddHiddenGridColumn(UI.ItemNameField(), UI.ItemNameCaption());
            AddHiddenGridColumn(UI.SalePriceField(), MessageTexts.SalePriceCaption);
            AddHiddenGridColumn(UI.PurchasePriceField(), MessageTexts.PurchasePriceCaption);
            AddHiddenGridColumn(UI.UnitCostField(), MessageTexts.UnitCostCaption);
            AddHiddenGridColumn(UI.AverageCostField(), MessageTexts.AverageCostCaption);

            // Unbound integer column for the row sequence, kept between 36 and 48 pixels and
            // excluded from editing and focus. Its values come from FillRowNumberColumn, which is
            // attached once.
            var colSeq = gridView.Columns.AddField(MessageTexts.SequenceField);
            colSeq.Caption = UI.NoHeader();
            colSeq.Visible = true;
            colSeq.VisibleIndex = 0;
            colSeq.Width = 40;
            colSeq.MinWidth = 36;
            colSeq.MaxWidth = 48;
            colSeq.OptionsColumn.FixedWidth = true;
            colSeq.UnboundType = UnboundColumnType.Integer;
            colSeq.OptionsColumn.AllowEdit = false;
            colSeq.OptionsColumn.AllowFocus = false;
            colSeq.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;
            colSeq.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
            gridView.CustomUnboundColumnData -= FillRowNumberColumn;
            gridView.CustomUnboundColumnData += FillRowNumberColumn;

            AddVisibleGridColumn(UI.BarcodeField(), UI.Barcode, 110, HorzAlignment.Center, _repBatchText);
            AddVisibleGridColumn(UI.ItemCodeField(), UI.ItemColumnCaption(), 280, HorzAlignment.Near, _repBatchText);
            AddVisibleGridColumn(MessageTexts.ChangeItemField, UI.ChangeItem, 56, HorzAlignment.Center, _repChangeItem);
            // Bound to the unit id but captioned with the item-name text, and edited through
            // _repUnit.
            AddVisibleGridColumn(UI.UnitIdField(), UI.ItemName(), 115, HorzAlignment.Center, _repUnit);
            AddVisibleGridColumn(UI.QuantityField(), UI.colQty, 85, HorzAlignment.Far, _repQty);
            SetupMeasureColumns();

            AddVisibleGridColumn(UI.PriceField(), UI.Col_WholeSalePrice, 110, HorzAlignment.Far, _repMoney);
            AddVisibleGridColumn(UI.DiscountField(), UI.Tbl_FP, 85, HorzAlignment.Far, _repMoney);
            AddVisibleGridColumn(MessageTexts.DiscountPercentField, MessageTexts.DiscountPercentCaption, 64, HorzAlignment.Far, _repDiscountPercent);
            // Both tax columns get no repository editor, so the grid uses its default editor for
            // their type.
            AddVisibleGridColumn(UI.TaxField(), MessageTexts.TaxCaption, 85, HorzAlignment.Far, null);
            AddVisibleGridColumn(UI.TaxPercentField, UI.TaxPercentCaption, 95, HorzAlignment.Center, null);

            AddVisibleGridColumn(UI.TotalField(), UI.ItemCodeHeader(), 125, HorzAlignment.Far, _repMoney);
            AddVisibleGridColumn(UI.QtyInHandField, UI.Unit, 95, HorzAlignment.Far, _repMoney);
            AddVisibleGridColumn(UI.VatAmountField, UI.colF1, 110, HorzAlignment.Far, _repMoney);

            // The classification-code column uses the serials button editor, so clicking it runs
            // PickSerials.
            AddVisibleGridColumn(UI.Col_ClassificationCode, UI.Col_ClassificationCaption, 95, HorzAlignment.Center, _repSerials);
            AddWarrantyColumn();

            AddVisibleGridColumn(UI.Col_SerialNumberMode, UI.Col_SerialModeCaption, 85, HorzAlignment.Center, _repCheck);
            AddVisibleGridColumn(UI.Col_CompanyProductionBatchTitle, UI.Col_BatchTitleCaption, 110, HorzAlignment.Center, _repBatchText);
            AddVisibleGridColumn(UI.Col_CompanyProductionDate, UI.Col_ProductionDateCaption, 100, HorzAlignment.Center, _repBatchDate);
            AddVisibleGridColumn(UI.Col_CompanyProductionExpiryDate, UI.Col_ExpiryDateCaption, 105, HorzAlignment.Center, _repBatchDate);
            AddVisibleGridColumn(UI.Col_CompanyProductionExpiryAlertDays, MessageTexts.ExpiryAlertDaysCaption, 105, HorzAlignment.Center, _repExpiryAlertDays);
            AddVisibleGridColumn(UI.Col_SerialNumber, MessageTexts.SerialNumberCaption, 95, HorzAlignment.Center, null);
            AddVisibleGridColumn(UI.Col_ItemBarCode, MessageTexts.BarcodeRefCaption, 130, HorzAlignment.Near, _repBatchText);

            // Batch visibility is refreshed only after all batch columns exist, so it has every
            // one of them to act on.
            RefreshBatchVisibility();

            AddVisibleGridColumn(UI.IsInvalid, UI.Col_IsLineCaption, 48, HorzAlignment.Center, _repCheck);
            AddVisibleGridColumn(UI.Col_DgvOption, UI.btnDelete, 52, HorzAlignment.Center, _repDel);

            // Column settings and warranty defaults are applied before the snapshot, so the
            // snapshot records the built layout with those defaults.
            ConfigureGridColumns();
            ApplyWarrantyColumnDefaults();
            WireColumnPositionCapture();

            // Captured before any saved layout is restored, so ResetGridLayout can later return to
            // this built state.
            _gridDefaultLayout = MelroliaGridLayoutStore.Capture(gridView, null);

            // After a saved layout is restored, visibility rules, ordering and column
            // configuration run again, so a stored layout cannot undo them. Auto width is computed
            // last.
            MelroliaGridLayoutStore.TryRestore(gridView, MessageTexts.InvoiceGridLayoutKey);
            ApplyGridColumnVisibility();
            ReorderVisibleColumns();
            ConfigureGridColumns();
            UpdateColumnAutoWidth();
        }

        /// <summary>
        /// The permission-hidden column set is handed to the store along with the view and key.
        /// </summary>
        private void SaveGridLayout() => MelroliaGridLayoutStore.Save(gridView, MessageTexts.InvoiceGridLayoutKey, _permissionHiddenColumns);

        string IMelroliaGridLayoutOwner.GridLayoutKey => MessageTexts.InvoiceGridLayoutKey;

        void IMelroliaGridLayoutOwner.SaveGridLayoutNow()
        {
            SaveGridLayout();
        }

        /// <summary>
        /// Clears the stored layout first. With no grid, that is all. Otherwise it reapplies the
        /// default snapshot when one was captured, then reruns visibility, ordering and column
        /// permissions.
        /// </summary>
        void IMelroliaGridLayoutOwner.ResetGridLayout()
        {
            MelroliaGridLayoutStore.Reset(MessageTexts.InvoiceGridLayoutKey);
            if (gridView == null) return;

            if (!string.IsNullOrEmpty(_gridDefaultLayout))
            {
                MelroliaGridLayoutStore.ApplySnapshot(gridView, _gridDefaultLayout);
            }

            ApplyGridColumnVisibility();
            ReorderVisibleColumns();
            ApplyColumnPermissions();
        }

        /// <summary>
        /// Example: documentKey "Invoice" for user 7 gives
        /// "FrmInvoicePro.DocumentPrintPreference.invoice.u7". If reading the user id throws, 0 is
        /// used. documentKey must not be null.
        /// </summary>
        private static string BuildPreferenceKey(string documentKey)
        {
            int userId = 0;
            try { userId = global::App.AppSettings2.Default.CurrentUserID; } catch (Exception) { }
            return "FrmInvoicePro.DocumentPrintPreference." + documentKey.ToLowerInvariant() + ".u" + userId.ToString();
        }

        /// <summary>
        /// Maps the stored text to a tri-state: "OpenPreview" gives true, "PrintDirect" gives
        /// false, and anything else gives null. IO and access errors also give null, while other
        /// exceptions propagate.
        /// </summary>
        private static bool? ReadPrintPreference(string documentKey)
        {
            try
            {
                string savedValue = UserDocumentPrintPreferenceStore.Get(BuildPreferenceKey(documentKey), UI.EmptyValueText());
                if (savedValue == "OpenPreview") return true;
                if (savedValue == "PrintDirect") return false;
            }
            catch (System.IO.IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return null;
        }

        /// <summary>
        /// Answers from a static cache when the last check is under 60 seconds old and was made for
        /// the same database key. Example: a check 30 seconds ago on the same key returns the
        /// cache, while 61 seconds or a switched database runs the query again.
        /// </summary>
        private static bool SmartPlansExist()
        {
            bool planExists;
            string requestedDatabaseKey;
            object cacheSync = _smartPlansSync;
            lock (cacheSync)
            {
                if ((DateTime.UtcNow - _smartPlansCheckedAtUtc).TotalSeconds < 60d)
                    if (string.Equals(_smartPlansDbKey, MelroliaDatabaseContext.CurrentKey, StringComparison.Ordinal))
                        return _smartPlansExistCache;
            }

            // The key is read before the query and stored with its result, so the cache is
            // labelled with the database that was actually probed.
            requestedDatabaseKey = MelroliaDatabaseContext.CurrentKey;
            try
            {
                // The query runs outside the lock, so two callers may both query at once. The
                // second write simply replaces the first.
                var result = new DatabaseAccess().ExecuteScalar("SELECT 1 FROM SpaceBars_Plans LIMIT 1;", null);
                // An empty table yields no scalar, so only a returned non-null, non-DBNull value
                // means plans exist.
                planExists = result != null && result != DBNull.Value;
            }
            catch (Exception)
            {
                // A failed probe counts as plans existing, which leans toward showing the tax
                // columns.
                planExists = true;
            }

            cacheSync = _smartPlansSync;
            lock (cacheSync)
            {
                _smartPlansExistCache = planExists;
                _smartPlansCheckedAtUtc = DateTime.UtcNow;
                _smartPlansDbKey = requestedDatabaseKey;
                return _smartPlansExistCache;
            }
        }

        /// <summary>
        /// Uses Lines when set, otherwise the invoice's detail table. It returns true as soon as
        /// any non-deleted row has a tax value above zero, and returns false when there is no table
        /// or no tax column.
        /// </summary>
        private bool HasLinesWithQuantity()
        {
            var workingLines = Lines ?? xInvoice?.Dt_Details;
            var lines = workingLines;
            if (lines == null || !lines.Columns.Contains(UI.TaxField()))
                return false;

            foreach (DataRow row in lines.Rows)
            {
                // Deleted rows are skipped because reading current values from a deleted DataRow
                // throws.
                if (row.RowState == DataRowState.Deleted)
                    continue;

                if (row[UI.TaxField()] != DBNull.Value && SafeConvert.ToDecimal(row[UI.TaxField()]) > 0m)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Controls which optional columns the user may pick in the customization form, based on
        /// business-type switches and settings.
        /// </summary>
        private void ApplyGridColumnVisibility()
        {
            if (gridView == null || gridView.Columns == null) return;

            bool measureValuesEnabled = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            // Both this flag and the barcode flag require inventory to be visible. This one also
            // needs either the comprehensive business type or the decimal-amounts setting.
            bool includeDecimalAmounts = measureValuesEnabled && (MelroliaBusinessTypeService.IsSelected(MelroliaBusinessType.Comprehensive)
                || MelroliaSettingsService.GetBool(UI.Setting_DecimalAmounts, false));
            bool barcodeEnabled = measureValuesEnabled && WarrantyPolicyService.IsEnabled();
            bool sectorMeasuresEnabled = MelroliaBusinessTypeService.IsSectorGroupVisible(UI.Category_SectorMeasures);
            bool expiryBatchEnabled = MelroliaBusinessTypeService.IsExpiryBatchesVisible();

            SetColumnCustomizable(UI.Col_ClassificationCode, includeDecimalAmounts);
            SetColumnCustomizable(MessageTexts.WarrantyLockField, barcodeEnabled);

            // The extended final-unit columns are withheld only when sector measures are off and
            // the measure columns are not currently shown.
            if (!sectorMeasuresEnabled && !_measureColumnsShown)
            {
                string[] extendedColumns = { UI.Col_FinalUnit, UI.Col_FinalUnitQty, UI.Col_FinalUnitTotalQty };
                foreach (string fieldName in extendedColumns) SetColumnCustomizable(fieldName, false);
            }

            if (!expiryBatchEnabled)
            {
                string[] batchColumns =
                {
                    UI.Col_SerialNumberMode,
                    UI.Col_CompanyProductionBatchTitle,
                    UI.Col_CompanyProductionDate,
                    UI.Col_CompanyProductionExpiryDate,
                    UI.Col_CompanyProductionExpiryAlertDays,
                    UI.Col_SerialNumber,
                    UI.Col_ItemBarCode
                };

                // With expiry batches off, only batch columns that are already hidden are removed
                // from the customization form. Visible ones stay reachable.
                foreach (string fieldName in batchColumns)
                {
                    GridColumn column = gridView.Columns[fieldName];
                    if (column != null && !column.Visible)
                        column.OptionsColumn.ShowInCustomizationForm = false;
                }
            }
        }

        /// <summary>
        /// اعمال دو تصمیم جدا:
        /// 1) ستون‌های وابسته به ماژول انبار و گارانتی به نوع کسب‌وکار و تنظیمات وابسته‌اند.
        /// 2) ستون‌های مالیاتی از SpaceBars_Plans یا نیاز واقعی ردیف تصمیم خودکار می‌گیرند.
        /// </summary>
        private void ApplyWarrantyColumnDefaults()
        {
            // Sets default visibility for the optional columns. The first group follows inventory,
            // warranty and the decimal-amounts setting. Tax columns follow the cached plans probe
            // and whether any line has tax.
            if (gridView == null || gridView.Columns == null) return;

            bool measureValuesEnabled = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            bool includeDecimalAmounts = measureValuesEnabled && MelroliaSettingsService.GetBool(UI.Setting_DecimalAmounts, false);
            bool taxNeeded = SmartPlansExist();
            bool discountNeeded = HasLinesWithQuantity();

            // The warranty flag is stored in a field, so it is available outside this method.
            _warrantyColumnEnabled = measureValuesEnabled && WarrantyPolicyService.IsEnabled();

            // The flag is raised around the visibility changes and lowered in finally, so it never
            // stays set after an exception.
            _applyingSmartColumnDefaults = true;
            try
            {
                ApplyColumnVisibility(UI.Col_ClassificationCode, includeDecimalAmounts, false, includeDecimalAmounts || MelroliaBusinessTypeService.IsSelected(MelroliaBusinessType.Comprehensive));
                ApplyColumnVisibility(MessageTexts.WarrantyLockField, _warrantyColumnEnabled, false, _warrantyColumnEnabled);

                ApplyColumnVisibility(UI.TaxField(), taxNeeded, discountNeeded, true);
                ApplyColumnVisibility(UI.TaxPercentField, taxNeeded, discountNeeded, true);
                // Stock quantity and VAT amount always get false for the first two arguments,
                // whatever the current data holds.
                ApplyColumnVisibility(UI.QtyInHandField, false, false, true);
                ApplyColumnVisibility(UI.VatAmountField, false, false, true);
            }
            finally
            {
                _applyingSmartColumnDefaults = false;
            }
        }

        private void WireColumnPositionCapture()
        {
            // A boolean guard, not remove-then-add, ensures the position handler is attached only
            // once.
            if (_smartColumnCaptureWired || gridView == null) return;

            _smartColumnCaptureWired = true;
            gridView.ColumnPositionChanged += PersistSmartColumnVisibility;
        }

        /// <summary>
        /// Runs only when some line has tax above zero. It makes hidden tax columns visible and
        /// records a true decision for each one it changed. Columns already visible are left
        /// untouched and not recorded.
        /// </summary>
        private void ApplySmartColumnDefaults()
        {
            if (gridView == null || gridView.Columns == null) return;
            if (!HasLinesWithQuantity()) return;

            string[] mustShow = { UI.TaxField(), UI.TaxPercentField };
            _applyingSmartColumnDefaults = true;
            try
            {
                foreach (string fieldName in mustShow)
                {
                    GridColumn column = gridView.Columns[fieldName];
                    if (column != null && !column.Visible)
                    {
                        column.Visible = true;
                        _smartColumnDecision[fieldName] = true;
                    }
                }
            }
            finally
            {
                _applyingSmartColumnDefaults = false;
            }
        }
        #endregion
    }
}
