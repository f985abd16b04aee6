/*
 * Handles the quick-add grid's editing, the single-item entry form, sale-price autofill, template
 * export and reading of imported Excel sheets. A grid cell edit raises a DataColumn change event.
 * OnRowColumnChanged records the row and the edited input column in the shared _dirtyRows and
 * _editedColumns collections and posts one background dispatcher call. EvaluateDirtyRows later
 * drains those collections, refreshes derived cells and runs ApplyRowEvaluations on the rows. Code
 * that writes cells itself sets _suppressRowEvents first, so its writes are not recorded as user
 * edits. The Excel helpers find template columns by Arabic header, legacy English header or
 * normalized synonym, and use column position only for sheets with no recognizable headers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Items.QuickImport;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using ExcelDataReader;

namespace RalveDor.AppForms.Items
{
    public sealed partial class ItemsQuickAddWpfSurface : UserControl
    {
        /// <summary>
        /// Shows the name, matched names (or item type name when there are none) and resolved
        /// barcode of the selected row, but only when exactly one row is selected. Otherwise it
        /// falls back to UpdateSummary.
        /// </summary>
        private void UpdateStatusLabel()
        {
            // Does nothing while an operation is busy or before the status label exists.
            if (_busy || _lblStatus == null)
            {
                return;
            }

            if (!(_grid.SelectedItem is DataRowView row) || _grid.SelectedItems.Count != 1)
            {
                UpdateSummary();
                return;
            }

            var name = row.Row[ImportColumns.ItemName] as string ?? string.Empty;
            var matches = row.Row[ImportColumns.MatchedNames] as string ?? string.Empty;
            var barcode = row.Row[ImportColumns.ResolvedBarcode] as string ?? string.Empty;
            var status = "العنصر: " + name + " — " + (matches.Length > 0 ? matches : row.Row[ImportColumns.ItemTypeName] as string);
            if (barcode.Length > 0)
            {
                status += " — الباركود: " + barcode;
            }

            _lblStatus.Text = status;
        }

        /// <summary>
        /// Cancels every edit while busy, without add permission, or before _snapshot is set. On
        /// rows already marked IsSaved, only the category, unit and item-type columns are locked,
        /// with a toast explaining why; other columns stay editable.
        /// </summary>
        private void OnBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (_busy || !_canAdd || _snapshot == null)
            {
                e.Cancel = true;
                return;
            }

            // Items that are not DataRowView skip the saved-row check and the edit goes ahead.
            if (!(e.Row?.Item is DataRowView row))
            {
                return;
            }

            if ((bool)row.Row[ImportColumns.IsSaved])
            {
                if (ReferenceEquals(e.Column, _colCategory) || ReferenceEquals(e.Column, _colUnit) || ReferenceEquals(e.Column, _colItemType))
                {
                    e.Cancel = true;
                    _toast.Show(SavedTemplateLockRule, false);
                }
            }
        }

        /// <summary>
        /// Cancelled edits are ignored. For a commit, the row-level commit is posted to the
        /// dispatcher instead of run here, so the grid can finish its current edit-ending pass
        /// before CommitGridEdits pushes the values into the DataRow.
        /// </summary>
        private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(CommitGridEdits));
        }

        /// <summary>
        /// Commits any pending cell edit and then the row edit, so the bound DataRow holds the
        /// typed values. Bulk actions call this first so they read current values, not values still
        /// in an editing control.
        /// </summary>
        private void CommitGridEdits()
        {
            if (_grid == null)
            {
                return;
            }

            _grid.CommitEdit(DataGridEditingUnit.Cell, true);
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// Ignores writes made while _suppressRowEvents is set, and changes to columns outside
        /// InputColumns, such as derived name or issue columns. For example, editing Barcode and
        /// then Category on one row before the background callback runs leaves one entry holding
        /// {Barcode, Category} and only one scheduled callback.
        /// </summary>
        private void OnRowColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            if (_suppressRowEvents || e.Row == null)
            {
                return;
            }

            var column = e.Column.ColumnName;
            if (!InputColumns.Contains(column))
            {
                return;
            }

            // The set of changed column names per row uses ordinal comparison and is created on
            // the first edit of that row.
            if (!_editedColumns.TryGetValue(e.Row, out var changed))
            {
                changed = new HashSet<string>(StringComparer.Ordinal);
                _editedColumns[e.Row] = changed;
            }

            changed.Add(column);
            _dirtyRows.Add(e.Row);
            // Only one background callback is pending at a time; _evalScheduled stays true until
            // EvaluateDirtyRows resets it.
            if (_evalScheduled)
            {
                return;
            }

            _evalScheduled = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RefreshGridView));
        }

        /// <summary>
        /// Processes all rows recorded by OnRowColumnChanged. The flag is reset first so that edits
        /// made during or after this pass can schedule a new one.
        /// </summary>
        private void EvaluateDirtyRows()
        {
            _evalScheduled = false;
            if (_dirtyRows.Count == 0)
            {
                return;
            }

            // Deleted rows are filtered out because reading the current values of a deleted
            // DataRow throws. Both shared collections are copied and then cleared before any cell
            // is written.
            var rows = _dirtyRows.Where(row => row.RowState != DataRowState.Deleted).ToList();
            var editedMap = new Dictionary<DataRow, HashSet<string>>(_editedColumns);
            _dirtyRows.Clear();
            _editedColumns.Clear();

            // Suppression keeps the derived-cell writes below, including autofilled sale prices,
            // from re-entering OnRowColumnChanged and marking the rows dirty again.
            _suppressRowEvents = true;
            try
            {
                foreach (var row in rows)
                {
                    if (!editedMap.TryGetValue(row, out var changedCols))
                    {
                        continue;
                    }

                    // Any user edit clears the row's previous save error.
                    SetCellIfChanged(row, ImportColumns.SaveError, string.Empty);
                    var issues = row[ImportColumns.Issues] as string ?? string.Empty;
                    // FilterLinesByField is applied once for each edited column, so the issue text
                    // is narrowed by every field the user changed.
                    foreach (var column in changedCols)
                    {
                        issues = FilterLinesByField(issues, column);
                    }

                    SetCellIfChanged(row, ImportColumns.Issues, issues);
                    // A barcode typed by the user is no longer treated as generated.
                    if (changedCols.Contains(ImportColumns.Barcode))
                    {
                        SetCellIfChanged(row, ImportColumns.BarcodeGenerated, false);
                    }

                    // Keeps the display name in step with the chosen id by looking it up in the
                    // matching options list; the store and unit blocks do the same.
                    if (changedCols.Contains(ImportColumns.Category))
                    {
                        SetCellIfChanged(row, ImportColumns.CategoryName, GetOptionNameById(_categoryOptions, (int)row[ImportColumns.Category]));
                    }

                    if (changedCols.Contains(ImportColumns.Unit))
                    {
                        SetCellIfChanged(row, ImportColumns.UnitName, GetOptionNameById(_unitOptions, (int)row[ImportColumns.Unit]));
                    }

                    if (changedCols.Contains(ImportColumns.Store))
                    {
                        SetCellIfChanged(row, ImportColumns.StoreName, GetOptionNameById(_storeOptions, (int)row[ImportColumns.Store]));
                    }

                    // Changing the item type sets ItemTypeLog to true; AddNewItem starts every row
                    // at false.
                    if (changedCols.Contains(ImportColumns.ItemType))
                    {
                        SetCellIfChanged(row, ImportColumns.ItemTypeLog, true);
                    }

                    // Purchase price edits autofill sale prices only on unsaved rows, and
                    // ComputeRowSalePrices only fills prices that are still zero or negative.
                    if (changedCols.Contains(ImportColumns.PurchasePrice) && !(bool)row[ImportColumns.IsSaved])
                    {
                        AutofillRowSalePrices(row, (decimal)row[ImportColumns.PurchasePrice]);
                    }
                }
            }
            finally
            {
                _suppressRowEvents = false;
            }

            // Evaluation runs after suppression ends, on the rows that survived the deleted-row
            // filter.
            ApplyRowEvaluations(rows);
            UpdateStatusLabel();
        }

        /// <summary>
        /// The checkbox shows the row's CanEdit flag. A toggle while busy, without edit permission,
        /// or on a row that is not yet saved puts the checkbox back to the stored value;
        /// SetCurrentValue does this without replacing the binding.
        /// </summary>
        private void OnCheckBoxToggled(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb) || !(cb.DataContext is DataRowView row))
            {
                return;
            }

            if (_busy || !_canEdit || !(bool)row.Row[ImportColumns.IsSaved])
            {
                cb.SetCurrentValue(ToggleButton.IsCheckedProperty, (bool)row.Row[ImportColumns.CanEdit]);
                return;
            }

            row.Row[ImportColumns.CanEdit] = cb.IsChecked == true;
        }

        /// <summary>
        /// Sets CanEdit on every selected row that is not deleted; duplicate rows are collapsed
        /// first. Enabling more than one row asks for confirmation, while disabling rows or
        /// enabling a single row does not.
        /// </summary>
        private void SetSelectedRowsFlag(bool value)
        {
            if (!CanBeginAction("تبديل صلاحية التعديل"))
            {
                return;
            }

            if (!_canEdit)
            {
                _toast.Show(CannotEditMessage, false);
                return;
            }

            CommitGridEdits();
            var rows = _grid.SelectedItems.OfType<DataRowView>().Select(row => row.Row).Where(row => row.RowState != DataRowState.Deleted).Distinct().ToList();
            if (rows.Count == 0)
            {
                _toast.Show(SelectionRequired, false);
                return;
            }

            if (value && rows.Count > 1 && !MelroliaDialogs.Confirm(this, "تفعيل التعديل", "تفعيل التعديل على " + rows.Count.ToString(ImportColumns.D) + " صنفاً؟", "تفعيل التعديل", MessageCancel, false, false))
            {
                return;
            }

            foreach (var row in rows)
            {
                row[ImportColumns.CanEdit] = value;
            }

            _toast.Show((value ? "تم تفعيل التعديل لـ " : "تم تعطيل التعديل لـ ") + rows.Count.ToString(ImportColumns.D) + " صنفاً.", true);
        }

        /// <summary>
        /// Reacts only to Delete with no modifier keys. When focus is in a text box or combo box,
        /// the key is left alone so it edits text there.
        /// </summary>
        private void OnDeleteKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete || Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }

            if (Keyboard.FocusedElement is DependencyObject focused && (focused is TextBox || focused is System.Windows.Controls.ComboBox || focused is ComboBoxItem))
            {
                return;
            }

            // Marking the event handled stops the grid from also processing Delete on its own.
            e.Handled = true;
            RunGuarded(new Action(DeleteSelectedRows), "حذف الصفوف المحددة");
        }

        /// <summary>
        /// Removes the selected rows from the local draft table only; nothing is written to the
        /// database here. Removing more than one row requires confirmation.
        /// </summary>
        private void DeleteSelectedRows()
        {
            if (_busy)
            {
                return;
            }

            if (!_canAdd)
            {
                _toast.Show(RequireAddForStaging, false);
                return;
            }

            CommitGridEdits();
            var rows = _grid.SelectedItems.OfType<DataRowView>().Select(row => row.Row).Where(row => row.RowState != DataRowState.Deleted).Distinct().ToList();
            if (rows.Count == 0)
            {
                _toast.Show(SelectionRequiredForDelete, false);
                return;
            }

            if (rows.Count > 1 && !MelroliaDialogs.Confirm(this, "حذف من المسودة المحلية", "حذف " + rows.Count.ToString(ImportColumns.D) + " عنصراً من المسودة المحلية فقط (لن يُحفظ في |DatabaseName|.items قبل الحفظ).", "حذف من القائمة", MessageCancel, false, true))
            {
                return;
            }

            // The first row's name is read before the rows are removed, for the single-row toast.
            var firstName = rows[0][ImportColumns.ItemName] as string ?? string.Empty;
            _suppressRowEvents = true;
            try
            {
                foreach (var row in rows)
                {
                    // Each row is also dropped from the pending dirty and edited-column tracking,
                    // so a queued EvaluateDirtyRows pass won't process it.
                    _dirtyRows.Remove(row);
                    _editedColumns.Remove(row);
                    _rowsDt.Rows.Remove(row);
                }
            }
            finally
            {
                _suppressRowEvents = false;
            }

            // Duplicate analysis is rerun with no rows passed in, because removing rows can change
            // which of the remaining rows duplicate each other.
            AnalyzeBatchDuplicates(Array.Empty<DataRow>());
            UpdateSummary();
            _toast.Show(rows.Count == 1
                ? "تم حذف عنصر إدخال محلي (" + firstName + ") من المسودة المحلية."
                : "تم حذف " + rows.Count.ToString(ImportColumns.D) + " عنصراً من المسودة المحلية.", true);
        }

        /// <summary>
        /// Fills the entry form's four sale-price boxes from its purchase price and the four stored
        /// percentages. It returns early while ClearEntryForm is clearing the form, without price
        /// permission, in packaging mode, or when the purchase price is zero, negative or
        /// unparseable (parsed as 0).
        /// </summary>
        private void AutofillSalePrices()
        {
            if (_suppressPriceAutofill || _txtPurPrice == null || !_canChangePrice)
            {
                return;
            }

            if (_chkEntryPackaging != null && _chkEntryPackaging.IsChecked == true)
            {
                return;
            }

            var purchase = FormKit.ParseUserDecimal(_txtPurPrice.Text, 0m);
            if (purchase <= 0)
            {
                return;
            }

            // A sale box is overwritten only when TryComputeSale succeeds. The "0.##" format keeps
            // at most two decimals and drops trailing zeros: 12.50 shows as "12.5" and 3.456 as
            // "3.46".
            if (MelroliaPricingService.TryComputeSale(purchase, _percentSale1, out var sale))
            {
                _txtSale1.Text = sale.ToString("0.##", CultureInfo.InvariantCulture);
            }

            if (MelroliaPricingService.TryComputeSale(purchase, _percentSale2, out sale))
            {
                _txtSale2.Text = sale.ToString("0.##", CultureInfo.InvariantCulture);
            }

            if (MelroliaPricingService.TryComputeSale(purchase, _percentSale3, out sale))
            {
                _txtSale3.Text = sale.ToString("0.##", CultureInfo.InvariantCulture);
            }

            if (MelroliaPricingService.TryComputeSale(purchase, _percentSale4, out sale))
            {
                _txtSale4.Text = sale.ToString("0.##", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The price-permission check comes before the busy check, so a user without permission
        /// always gets the message.
        /// </summary>
        private void EditPricePercents()
        {
            if (!_canChangePrice)
            {
                _toast.Show(ChangePriceRequired, false);
                return;
            }
            if (_busy)
            {
                return;
            }

            using (var dlg = new FrmSetPricePercent())
            {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                // The new percentages replace the in-memory values and are saved to both
                // AppSettings2 and the shared pricing settings before any row changes.
                _percentSale1 = dlg.PercentSale1;
                _percentSale2 = dlg.PercentSale2;
                _percentSale3 = dlg.PercentSale3;
                _percentSale4 = dlg.PercentSale4;

                global::App.AppSettings2.Default.PercentSale1 = _percentSale1;
                global::App.AppSettings2.Default.PercentSale2 = _percentSale2;
                global::App.AppSettings2.Default.PercentSale3 = _percentSale3;
                global::App.AppSettings2.Default.PercentSale4 = _percentSale4;
                global::App.AppSettings2.Default.Save();
                FrmItemsAdd.SaveSalePricePercentToMelroliaSettings(_percentSale1, _percentSale2, _percentSale3, _percentSale4);

                CommitGridEdits();
                var updated = 0;
                _suppressRowEvents = true;
                var changedRows = new List<DataRow>();
                try
                {
                    // Unlike ComputeRowSalePrices, this loop overwrites existing sale prices on
                    // every unsaved row with a positive purchase price. Saved rows are skipped.
                    foreach (var row in EnumerateRows())
                    {
                        if ((bool)row[ImportColumns.IsSaved])
                        {
                            continue;
                        }

                        var purchase = (decimal)row[ImportColumns.PurchasePrice];
                        if (purchase <= 0)
                        {
                            continue;
                        }

                        if (MelroliaPricingService.TryComputeSale(purchase, _percentSale1, out var sale1))
                        {
                            row[ImportColumns.SalePrice1] = sale1;
                        }

                        if (MelroliaPricingService.TryComputeSale(purchase, _percentSale2, out var sale2))
                        {
                            row[ImportColumns.SalePrice2] = sale2;
                        }

                        if (MelroliaPricingService.TryComputeSale(purchase, _percentSale3, out var sale3))
                        {
                            row[ImportColumns.SalePrice3] = sale3;
                        }

                        if (MelroliaPricingService.TryComputeSale(purchase, _percentSale4, out var sale4))
                        {
                            row[ImportColumns.SalePrice4] = sale4;
                        }

                        // A row counts as updated even if none of its four computations succeeded.
                        changedRows.Add(row);
                        updated++;
                    }
                }
                finally
                {
                    _suppressRowEvents = false;
                }

                ApplyRowEvaluations(changedRows);
                // Also refreshes the entry form's sale boxes using the new percentages.
                AutofillSalePrices();
                _toast.Show("تم تحديث أسعار " + updated.ToString(ImportColumns.D) + " صنفاً بالنسب الجديدة.", true);
            }
        }

        /// <summary>
        /// Rows that ResolvedInvoiceItemBehavior identifies as packaging material, from their
        /// category name and notes, keep their sale prices untouched.
        /// </summary>
        private void AutofillRowSalePrices(DataRow row, decimal purchasePrice)
        {
            if (row != null && ResolvedInvoiceItemBehavior.CheckIsPackagingMaterial(
                    row[ImportColumns.CategoryName] as string,
                    row[ImportColumns.Notes] as string,
                    null))
            {
                return;
            }

            ComputeRowSalePrices(row, purchasePrice, _percentSale1, _percentSale2, _percentSale3, _percentSale4);
        }

        /// <summary>
        /// Fills each sale price only when its current value is zero or negative and TryComputeSale
        /// succeeds. For example, with purchase 100 and SalePrice1 already 130, SalePrice1 stays
        /// 130 while a SalePrice2 of 0 is computed. A purchase price of zero or below changes
        /// nothing.
        /// </summary>
        private static void ComputeRowSalePrices(
            DataRow row,
            decimal purchasePrice,
            decimal percentSale1,
            decimal percentSale2,
            decimal percentSale3,
            decimal percentSale4)
        {
            if (purchasePrice <= 0)
            {
                return;
            }

            if ((decimal)row[ImportColumns.SalePrice1] <= 0 && MelroliaPricingService.TryComputeSale(purchasePrice, percentSale1, out var sale1))
            {
                row[ImportColumns.SalePrice1] = sale1;
            }

            if ((decimal)row[ImportColumns.SalePrice2] <= 0 && MelroliaPricingService.TryComputeSale(purchasePrice, percentSale2, out var sale2))
            {
                row[ImportColumns.SalePrice2] = sale2;
            }

            if ((decimal)row[ImportColumns.SalePrice3] <= 0 && MelroliaPricingService.TryComputeSale(purchasePrice, percentSale3, out var sale3))
            {
                row[ImportColumns.SalePrice3] = sale3;
            }

            if ((decimal)row[ImportColumns.SalePrice4] <= 0 && MelroliaPricingService.TryComputeSale(purchasePrice, percentSale4, out var sale4))
            {
                row[ImportColumns.SalePrice4] = sale4;
            }
        }

        /// <summary>
        /// Validates the entry form in this order: the action gate, CanSave, a non-empty name after
        /// NormalizeSpaces, then six numeric fields. Parsing stops at the first invalid field,
        /// which keeps the focus. The valid values become a new draft row.
        /// </summary>
        private void AddNewItem()
        {
            if (!CanBeginAction("إضافة صنف"))
            {
                return;
            }

            if (!CanSave())
            {
                _toast.Show("لا يمكن الإضافة في الوقت الحالي.", false);
                return;
            }

            var name = BulkQuickItemSaveService.NormalizeSpaces(_txtName.Text);
            if (name.Length == 0)
            {
                _toast.Show(NameRequired, false);
                _txtName.Focus();
                return;
            }

            // Empty numeric boxes count as 0 (see TryParseDecimalField), so only text that is
            // present but unparseable blocks the add.
            if (!TryParseDecimalField(_txtQty, QtyLabel, out var qty)
                || !TryParseDecimalField(_txtPurPrice, PurchasePriceLabel, out var purchasePrice)
                || !TryParseDecimalField(_txtSale1, Sale1Label, out var sale1)
                || !TryParseDecimalField(_txtSale2, Sale2Label, out var sale2)
                || !TryParseDecimalField(_txtSale3, Sale3Label, out var sale3)
                || !TryParseDecimalField(_txtSale4, Sale4Label, out var sale4))
            {
                return;
            }

            CommitGridEdits();
            var packagingMode =
                _chkEntryPackaging != null && _chkEntryPackaging.IsChecked == true;
            var entryNotes = (_txtNotes.Text ?? string.Empty).Trim();
            // Packaging mode zeros all four sale prices and adds PackagingNoteSuffix to the notes
            // unless PackagingMarker already appears in them (compared case-insensitively).
            // AutofillRowSalePrices later recognizes such rows by their notes and leaves their
            // prices alone.
            if (packagingMode)
            {
                sale1 = sale2 = sale3 = sale4 = 0m;
                if (entryNotes.IndexOf(PackagingMarker, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    entryNotes = (entryNotes + PackagingNoteSuffix).Trim();
                }
            }

            var row = _rowsDt.NewRow();
            // Post-increment: if _nextRowKey is 7, this row gets key 7 and the next row gets 8.
            row[ImportColumns.Key] = _nextRowKey++;
            row[ImportColumns.ItemCode] = DefaultNewItemCode;
            row[ImportColumns.ItemName] = name;
            row[ImportColumns.Barcode] = (_txtBarcode.Text ?? string.Empty).Trim();
            row[ImportColumns.BarcodeGenerated] = false;
            row[ImportColumns.ItemCodeInternal] = (_txtItemCode.Text ?? string.Empty).Trim();
            row[ImportColumns.Category] = GetSelectedId(_cboCategory);
            row[ImportColumns.CategoryName] = GetSelectedName(_cboCategory);
            row[ImportColumns.Unit] = GetSelectedId(_cboUnit);
            row[ImportColumns.UnitName] = GetSelectedName(_cboUnit);
            row[ImportColumns.Store] = GetSelectedId(_cboStore);
            row[ImportColumns.StoreName] = GetSelectedName(_cboStore);
            row[ImportColumns.ItemType] = GetSelectedId(_cboType);
            row[ImportColumns.ItemTypeLog] = false;
            // Purchase and sale prices are stored as 0 when the user lacks the needed permission,
            // whatever was typed.
            row[ImportColumns.PurchasePrice] = _canAdd && CanEditCost ? purchasePrice : 0m;
            row[ImportColumns.SalePrice1] = _canChangePrice ? sale1 : 0m;
            row[ImportColumns.SalePrice2] = _canChangePrice ? sale2 : 0m;
            row[ImportColumns.SalePrice3] = _canChangePrice ? sale3 : 0m;
            row[ImportColumns.SalePrice4] = _canChangePrice ? sale4 : 0m;
            row[ImportColumns.Qty] = qty;
            row[ImportColumns.Color] = (_txtColor.Text ?? string.Empty).Trim();
            row[ImportColumns.Size] = (_txtSize.Text ?? string.Empty).Trim();
            row[ImportColumns.Notes] = entryNotes;

            _suppressRowEvents = true;
            try
            {
                // Added under suppression so the new row isn't recorded as a user edit; it is
                // evaluated explicitly below.
                _rowsDt.Rows.Add(row);
            }
            finally
            {
                _suppressRowEvents = false;
            }

            // Resets an active filter before the row is evaluated and scrolled into view.
            if (_filter.Length > 0)
            {
                ApplyFilter(string.Empty);
            }

            ApplyRowEvaluations(new List<DataRow> { row });
            _grid.SelectedItem = null;
            ScrollRowIntoView(row);
            // Reads the Status value after evaluation to choose the toast; only the last branch is
            // reported as a success.
            var status = row[ImportColumns.Status] as string;
            if (status == TemplateValidator.IssueRowClean)
            {
                _toast.Show("تم حفظ المسودة المحلية — " + name + " (مطابقة متعددة: " + GetNameBeforeSeparator(row) + " — اختر من عمود النموذج في |DatabaseName|.items قبل النقل)", false);
            }
            else if (status == TemplateValidator.IssueNameRequired)
            {
                _toast.Show("العنصر: " + name + " (أدخل اسم الصنف قبل النقل إلى |DatabaseName|.items)", false);
            }
            else
            {
                _toast.Show("تم حفظ المسودة المحلية — " + name + " (سيُرقّم الكود عند النقل إلى |DatabaseName|.items بعد الحفظ)", true);
            }

            ClearEntryForm();
        }

        /// <summary>
        /// Returns true with value 0 when the box is missing or blank. For unparseable text, for
        /// example "abc" in the quantity box, it shows the label in a toast, selects and focuses
        /// the box, and returns false.
        /// </summary>
        private bool TryParseDecimalField(TextBox box, string label, out decimal value)
        {
            value = 0m;
            if (box == null)
            {
                return true;
            }

            var text = (box.Text ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return true;
            }

            if (FormKit.TryParseUserDecimal(text, out value))
            {
                return true;
            }

            _toast.Show(InvalidNumberMessage + label + ".", false);
            box.SelectAll();
            box.Focus();
            return false;
        }

        /// <summary>
        /// Clears only the text boxes; category, unit, store and type selections stay as they were
        /// for the next entry. The suppression flag makes AutofillSalePrices return immediately if
        /// the purchase-price box changes while being cleared.
        /// </summary>
        private void ClearEntryForm()
        {
            _suppressPriceAutofill = true;
            try
            {
                foreach (var box in new[] { _txtName, _txtBarcode, _txtItemCode, _txtPurPrice, _txtSale1, _txtSale2, _txtSale3, _txtSale4, _txtQty, _txtColor, _txtSize, _txtNotes })
                {
                    if (box != null)
                    {
                        box.Text = string.Empty;
                    }
                }
            }
            finally
            {
                _suppressPriceAutofill = false;
            }

            SyncTrackerState();
            _txtName.Focus();
        }

        /// <summary>
        /// Returns the matched-names text up to its first space; "abc def" gives "abc". Text with
        /// no space, or with a space at index 0, is returned whole.
        /// </summary>
        private static string GetNameBeforeSeparator(DataRow row)
        {
            var text = row[ImportColumns.MatchedNames] as string ?? string.Empty;
            var separatorIndex = text.IndexOf(" ", StringComparison.Ordinal);
            return separatorIndex > 0 ? text.Substring(0, separatorIndex) : text;
        }

        /// <summary>
        /// Finds the grid item whose row is the same object as the given row; does nothing if the
        /// grid's items don't contain it.
        /// </summary>
        private void ScrollRowIntoView(DataRow row)
        {
            foreach (var item in _grid.Items)
            {
                if (item is DataRowView view && ReferenceEquals(view.Row, row))
                {
                    _grid.ScrollIntoView(item);
                    return;
                }
            }
        }

        /// <summary>
        /// Exports an Excel template for the active profile to a path the user picks. Cancelling
        /// the dialog returns silently, and a failure is logged and shown as a friendly message
        /// instead of being thrown. The recipes-only and bundles-only exports below follow the same
        /// pattern.
        /// </summary>
        private void ExportFullTemplate()
        {
            var profile = ActiveProfile;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = ExcelFilter,
                FileName = QuickImportTemplateBuilder.SuggestedFileName(profile),
                Title = "تصدير نموذج " + profile.Title,
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                QuickImportTemplateBuilder.Save(profile, dialog.FileName);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.General, "Task", "ItemsQuickAddPage", null, "ExportTemplate", null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, ExportFailedPrefix, MelroliaErrorCategory.General), false);
                return;
            }

            _toast.Show("تم حفظ نموذج " + profile.Title + ": " + dialog.FileName, true);
        }

        /// <summary>
        /// Same flow as ExportFullTemplate, but writes the recipes-only template and has no
        /// profile.
        /// </summary>
        private void ExportRecipesTemplate()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = ExcelFilter,
                FileName = QuickImportTemplateBuilder.SuggestedRecipesOnlyFileName(),
                Title = "تصدير نموذج الوصفات فقط",
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                QuickImportTemplateBuilder.SaveRecipesOnlyTemplate(dialog.FileName);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.General, "Task", "ItemsQuickAddPage", null, "ExportRecipesTemplate", null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر تصدير نموذج الوصفات:", MelroliaErrorCategory.General), false);
                return;
            }

            _toast.Show("تم حفظ نموذج الوصفات فقط: " + dialog.FileName, true);
        }

        /// <summary>
        /// Same flow again, for the bundles-only template.
        /// </summary>
        private void ExportBundlesTemplate()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = ExcelFilter,
                FileName = QuickImportTemplateBuilder.SuggestedBundlesOnlyFileName(),
                Title = "تصدير نموذج الحزم فقط",
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                QuickImportTemplateBuilder.SaveBundlesOnlyTemplate(dialog.FileName);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.General, "Task", "ItemsQuickAddPage", null, "ExportBundlesTemplate", null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر تصدير نموذج الحزم:", MelroliaErrorCategory.General), false);
                return;
            }

            _toast.Show("تم حفظ نموذج الحزم فقط: " + dialog.FileName, true);
        }

        /// <summary>
        /// Reads every worksheet into a DataTable named after its sheet. FileShare.ReadWrite allows
        /// opening a workbook that another program still has open for writing. UseHeaderRow turns
        /// the first row into column names, which the header lookups below depend on.
        /// </summary>
        private static DataSet ReadExcelFile(string path)
        {
            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = ExcelReaderFactory.CreateReader(stream, null))
            {
                return reader.AsDataSet(new ExcelDataSetConfiguration
                {
                    ConfigureDataTable = _ => new ExcelDataTableConfiguration
                    {
                        UseHeaderRow = true,
                    },
                });
            }
        }

        /// <summary>
        /// Matches sheet names case-insensitively after trimming; returns null for a null data set,
        /// a blank name or no match.
        /// </summary>
        private static DataTable FindTableByName(DataSet dataSet, string tableName)
        {
            if (dataSet == null || string.IsNullOrWhiteSpace(tableName))
            {
                return null;
            }

            foreach (DataTable table in dataSet.Tables)
            {
                if (string.Equals((table.TableName ?? string.Empty).Trim(), tableName, StringComparison.OrdinalIgnoreCase))
                {
                    return table;
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a raw cell into text: null or DBNull gives empty, dates use the round-trip "o"
        /// format, and doubles use invariant culture so decimals always use a dot. Other values are
        /// converted with invariant culture and trimmed.
        /// </summary>
        private static string FormatCellText(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return string.Empty;
            }

            if (value is DateTime dt)
            {
                return dt.ToString("o", CultureInfo.InvariantCulture);
            }

            if (value is double d)
            {
                return d.ToString(CultureInfo.InvariantCulture);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Makes header comparison tolerant of spelling: it lowercases, drops whitespace,
        /// underscores, hyphens and Arabic tatweel (U+0640), and folds the hamza and madda alef
        /// forms to bare alef, teh marbuta to heh and alef maksura to yeh. "Item_Name" and "item
        /// name" both become "itemname".
        /// </summary>
        private static string NormalizeHeaderText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var builder = new System.Text.StringBuilder(value.Length);
            var text = value.Trim().ToLowerInvariant();
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (char.IsWhiteSpace(ch) || ch == '_' || ch == '-' || ch == '\u0640')
                {
                    continue;
                }

                if (ch == 'أ' || ch == 'إ' || ch == 'آ')
                {
                    builder.Append('ا');
                    continue;
                }

                if (ch == 'ة')
                {
                    builder.Append('ه');
                    continue;
                }

                if (ch == 'ى')
                {
                    builder.Append('ي');
                    continue;
                }

                builder.Append(ch);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Resolves a template field index to a sheet column. It tries an exact Arabic header, then
        /// an exact legacy English header, then compares each column's normalized name with the
        /// normalized headers and any synonyms listed for that index. The first column in sheet
        /// order that matches wins, and an index outside TemplateHeaders gives null.
        /// </summary>
        private static DataColumn FindColumnByIndex(DataColumnCollection columns, int columnIndex)
        {
            if (columns == null || columnIndex < 0 || columnIndex >= TemplateHeaders.Length)
            {
                return null;
            }

            var arabic = TemplateHeaders[columnIndex];
            var english = LegacyEnglishHeaders[columnIndex];
            if (columns.Contains(arabic))
            {
                return columns[arabic];
            }

            if (columns.Contains(english))
            {
                return columns[english];
            }

            // Indexes beyond HeaderSynonyms simply have no synonyms.
            var synonyms = columnIndex < HeaderSynonyms.Length ? HeaderSynonyms[columnIndex] : Array.Empty<string>();
            foreach (DataColumn column in columns)
            {
                var key = NormalizeHeaderText(column.ColumnName);
                if (key.Length == 0)
                {
                    continue;
                }

                if (key == NormalizeHeaderText(arabic) || key == NormalizeHeaderText(english))
                {
                    return column;
                }

                foreach (var synonym in synonyms)
                {
                    if (key == NormalizeHeaderText(synonym))
                    {
                        return column;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True when the sheet has at least one recognizable template column. That tells a
        /// templated sheet apart from a headerless one.
        /// </summary>
        private static bool HasTemplateHeaders(DataColumnCollection columns)
        {
            if (columns == null)
            {
                return false;
            }

            for (var i = 0; i < TemplateHeaders.Length; i++)
            {
                if (FindColumnByIndex(columns, i) != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the header match when there is one. If the sheet has recognizable headers but not
        /// this one, the result is null rather than a read by position, which would pick up an
        /// unrelated column. Only sheets with no recognizable headers are read by position, so
        /// index 2 there reads the third column.
        /// </summary>
        private static object GetCellValueByIndex(DataRow row, int columnIndex)
        {
            var columns = row.Table.Columns;
            var col = FindColumnByIndex(columns, columnIndex);
            if (col != null)
            {
                return row[col];
            }

            if (HasTemplateHeaders(columns))
            {
                return null;
            }

            return columnIndex >= 0 && columnIndex < columns.Count ? row[columnIndex] : (object)null;
        }

        private static string GetCellTextByIndex(DataRow row, int columnIndex)
        {
            return FormatCellText(GetCellValueByIndex(row, columnIndex));
        }

        /// <summary>
        /// Looks up columns by exact header only, Arabic first, with no normalization or synonyms.
        /// Returns empty for a row without a table or when neither header exists.
        /// </summary>
        private static string GetCellText(DataRow row, string arabicHeader, string englishHeader)
        {
            if (row == null || row.Table == null)
            {
                return string.Empty;
            }

            var columns = row.Table.Columns;
            if (!string.IsNullOrWhiteSpace(arabicHeader) && columns.Contains(arabicHeader))
            {
                return FormatCellText(row[arabicHeader]);
            }

            if (!string.IsNullOrWhiteSpace(englishHeader) && columns.Contains(englishHeader))
            {
                return FormatCellText(row[englishHeader]);
            }

            return string.Empty;
        }
    }
}
