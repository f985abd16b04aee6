/*
 * Handles the unit, store, pricing, alternate-barcode and image actions of the item editor.
 * Removing a unit or store depends on row state: rows added in this session are simply dropped,
 * while saved rows need confirmation, are flagged Deleted and are moved into the deleted lists for
 * the save step. Unit grid edits drive two automatic price calculations. A factor edit scales
 * prices from the base unit (factor 1), and a purchase-price edit applies the four stored sale
 * percentages. The shared _isUnitAutoCalc flag makes a purchase-price edit skip percent pricing
 * while factor scaling is writing prices. Image choices and barcode edits are only staged on the
 * aggregate or the row until the item is saved.
 */
using RalveDor;
using RalveDor.AppClasses.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DataTable = System.Data.DataTable;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using RalveDor.AppForms.Items;

namespace ItemEditor
{
    internal sealed partial class ItemEditorControl : UserControl
    {
        /// <summary>
        /// Removes the unit selected in the units grid, then removes every store row bound to the
        /// same ItemUnitId in the same way and rebuilds the unit lookup so other grids stop
        /// offering the unit.
        /// </summary>
        private void RemoveSelectedUnit()
        {
            var row = _unitsGrid.SelectedItem as ItemEditorUnitRow;
            if (row == null) return;

            // An Added row has nothing stored in the database yet, so taking it out of the
            // collection is enough and no confirmation is asked.
            if (row.RowState == ItemEditRowState.Added)
            {
                _unitRows.Remove(row);
            }
            else
            {
                if (!MelroliaDialogs.Confirm(
                        this,
                        "حذف واحد اندازه‌گیری",
                        "کالا نمی‌تواند بدون حداقل یک واحد محاسباتی بماند. با حذف این واحد، انبارهای مرتبط نیز حذف می‌شوند؛ در صورت وجود تراکنش در سند، بانک اطلاعاتی حذف را رد خواهد کرد.",
                        noText: "عدم تایید حذف واحد"))
                {
                    // Declining returns before the store cleanup, so neither the unit nor its
                    // stores change.
                    return;
                }
                // The state is set before the row moves to _deletedUnitRows, so the save step can
                // find it as a pending delete even though the grid no longer shows it.
                row.RowState = ItemEditRowState.Deleted;
                _deletedUnitRows.Add(row); _unitRows.Remove(row);
            }
            // ToList takes a snapshot because the loop removes from _storeRows; enumerating the
            // live collection while removing would throw.
            foreach (var store in _storeRows.Where(s => s.ItemUnitId == row.ItemUnitId).ToList())
            {
                if (store.RowState == ItemEditRowState.Added)
                {
                    _storeRows.Remove(store);
                }
                else
                {
                    store.RowState = ItemEditRowState.Deleted;
                    _deletedStoreRows.Add(store); _storeRows.Remove(store);
                }
            }
            SyncUnitLookup();
        }

        private void AddStoreRow()
        {
            // With exactly one unit the new store row is pre-bound to it, for example ItemUnitId
            // 15. With zero or several units it gets 0 and the user must pick one.
            _storeRows.Add(new ItemEditorStoreRow { RowState = ItemEditRowState.Added, ItemUnitId = _unitRows.Count == 1 ? _unitRows[0].ItemUnitId : 0 });
        }

        private void RemoveSelectedStore()
        {
            var row = _storesGrid.SelectedItem as ItemEditorStoreRow;
            if (row == null) return;
            // Unsaved store rows are dropped without confirmation; only saved rows reach the
            // dialog below.
            if (row.RowState == ItemEditRowState.Added) { _storeRows.Remove(row); return; }
            if (!MelroliaDialogs.Confirm(
                    this,
                    "حذف انبار",
                    "این رابطه کالا و انبار حذف خواهد شد. اگر تراکنشی در سند انبار فعال ثبت شده باشد، بانک اطلاعاتی حذف را رد خواهد کرد.",
                    noText: "عدم تایید حذف انبار"))
            {
                return;
            }
            // Same pattern as unit deletion: mark the row Deleted, keep it for the save step and
            // hide it from the grid.
            row.RowState = ItemEditRowState.Deleted;
            _deletedStoreRows.Add(row); _storeRows.Remove(row);
        }

        /// <summary>
        /// Dispatches a finished cell edit by column. Any exception is logged and shown to the user
        /// instead of propagating into the grid's edit handling.
        /// </summary>
        private void OnUnitCellEdited(ItemEditorUnitRow row, DataGridColumn column)
        {
            if (row == null || column == null) return;
            try
            {
                // The factor branch returns early, so a factor edit never also runs percent
                // pricing in the same call.
                if (column == _colUnitFactor)
                {
                    ApplyUnitFactorPrices(row);
                    return;
                }

                if (column == _colPurPrice)
                {
                    // Skipped while factor scaling is in progress, so percent pricing does not
                    // overwrite the scaled sale prices.
                    if (_isUnitAutoCalc)
                        return;
                    ApplyPercentPricing(row);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "HandleUnitGridCellEditEnded",
                    "FrmItems",
                    null,
                    "خطا در ارتباط سازی واحدهای اندازه گیری و قیمت های فروش",
                    null, null, null,
                    MelroliaErrorSeverity.Error);
                ShowIssue("خطا در ارتباط سازی واحدهای اندازه گیری و قیمت های فروش");
            }
        }

        /// <summary>
        /// Scales the changed unit's prices from the base unit. For example, with a base PurPrice
        /// of 1000 and SalePrice1 of 1200, a factor of 12 gives 12000 and 14400. A base price of 0
        /// or less is not copied, so the changed row keeps its own value for that price. Nothing
        /// happens for a factor of 0 or less, when there is no base unit, or when the changed row
        /// is the base itself.
        /// </summary>
        private void ApplyUnitFactorPrices(ItemEditorUnitRow changedRow)
        {
            var factor = changedRow.UnitFactor;
            if (factor <= 0m) return;

            // The base is the first non-deleted row whose factor is exactly 1; if several rows
            // have factor 1, the earliest in _unitRows wins.
            var baseRow = _unitRows.FirstOrDefault(r => r.RowState != ItemEditRowState.Deleted && r.UnitFactor == 1m);
            if (baseRow == null || ReferenceEquals(baseRow, changedRow))
                return;

            // The finally block clears the flag even if a price setter throws; otherwise later
            // purchase-price edits would never trigger percent pricing.
            _isUnitAutoCalc = true;
            try
            {
                if (baseRow.PurPrice > 0m)
                    changedRow.PurPrice = baseRow.PurPrice * factor;
                if (baseRow.SalePrice1 > 0m)
                    changedRow.SalePrice1 = baseRow.SalePrice1 * factor;
                if (baseRow.SalePrice2 > 0m)
                    changedRow.SalePrice2 = baseRow.SalePrice2 * factor;
                if (baseRow.SalePrice3 > 0m)
                    changedRow.SalePrice3 = baseRow.SalePrice3 * factor;
                if (baseRow.SalePrice4 > 0m)
                    changedRow.SalePrice4 = baseRow.SalePrice4 * factor;
                changedRow.MarkTouched();
            }
            finally
            {
                _isUnitAutoCalc = false;
            }
        }

        /// <summary>
        /// Copies the four persisted percentages into the fields used by ApplyPercentPricing and
        /// RefreshPercentHint, then refreshes the hint.
        /// </summary>
        private void LoadPricingPercents()
        {
            var pct = MelroliaPricingService.LoadPercents();
            _percentSale1 = pct.P1; _percentSale2 = pct.P2; _percentSale3 = pct.P3; _percentSale4 = pct.P4;
            RefreshPercentHint();
        }

        /// <summary>
        /// Computes the four sale prices from the row's purchase price. A price is replaced only
        /// when TryComputeSale reports success, so a percentage the service rejects leaves that
        /// sale price as it was. Rows with no positive purchase price, and forms without active
        /// percent pricing, are left untouched.
        /// </summary>
        private void ApplyPercentPricing(ItemEditorUnitRow row)
        {
            if (row == null) return;
            if (!HasPercentPricing) return;

            var basePrice = row.PurPrice;
            if (basePrice <= 0m) return;

            if (MelroliaPricingService.TryComputeSale(basePrice, _percentSale1, out var s1))
                row.SalePrice1 = s1;
            if (MelroliaPricingService.TryComputeSale(basePrice, _percentSale2, out var s2))
                row.SalePrice2 = s2;
            if (MelroliaPricingService.TryComputeSale(basePrice, _percentSale3, out var s3))
                row.SalePrice3 = s3;
            if (MelroliaPricingService.TryComputeSale(basePrice, _percentSale4, out var s4))
                row.SalePrice4 = s4;

            row.MarkTouched();
        }

        /// <summary>
        /// Lets a user with CanChangePrice set new percentages, saves them, then recomputes the
        /// sale prices of the current units. A failed save does not stop the rest: the new
        /// percentages still apply to this form and the final message carries a warning suffix.
        /// </summary>
        private void ChangePricingPercents()
        {
            var pr = CurrentPermission;
            if (pr == null || !pr.CanChangePrice)
            {
                ShowIssue("شما مجوز تنظیم درصد تغییر قیمت ندارید");
                return;
            }
            try
            {
                using (var frm = new FrmSetPricePercent())
                {
                    // Cancelling the dialog returns before the fields are touched, so the previous
                    // percentages stay in effect.
                    if (frm.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    _percentSale1 = frm.PercentSale1;
                    _percentSale2 = frm.PercentSale2;
                    _percentSale3 = frm.PercentSale3;
                    _percentSale4 = frm.PercentSale4;
                }

                // Stays empty when the save succeeds; it is appended to the final message either
                // way.
                var saveWarning = string.Empty;
                try
                {
                    MelroliaPricingService.SavePercents(_percentSale1, _percentSale2, _percentSale3, _percentSale4, global::App.AppSettings2.Default.CurrentUserID);
                }
                catch (Exception saveEx)
                {
                    MelroliaErrorHandling.TryLogException(
                        saveEx,
                        MelroliaErrorCategory.Ui,
                        "BtnSetPercent_Click",
                        "FrmItems",
                        "ذخیره درصدهای تغییر قیمت با خطا مواجه شد؛ درصدها فقط برای فرم جاری اعمال شده‌اند.",
                        "ذخیره درصدهای تغییر قیمت کالا ناموفق",
                        null, null, null,
                        MelroliaErrorSeverity.Error);
                    saveWarning = " ذخیره دائمی ناموفق بود.";
                }

                // Counts the rows sent to ApplyPercentPricing for the message. For example, units
                // with purchase prices 0, 500 and 800 give a count of 2.
                var applied = 0;
                foreach (var row in _unitRows)
                {
                    if (row.RowState == ItemEditRowState.Deleted) continue;
                    if (row.PurPrice <= 0m) continue;
                    ApplyPercentPricing(row);
                    applied++;
                }

                RefreshPercentHint();
                // Redraws the grid rows so the recalculated prices appear.
                _unitsGrid.Items.Refresh();
                ShowIssue((applied > 0 ? "قیمت‌های فروش " + applied + " واحد بر اساس قیمت خرید محاسبه شد. قیمت‌های فروش قبلاً وارد شده تغییر نکردند." : "قیمت‌های فروش قبلاً وارد شده تغییر نکردند.") + saveWarning);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "BtnSetPercent_Click",
                    "FrmItems",
                    null,
                    "خطا در تنظیم درصدهای تغییر قیمت",
                    null, null, null,
                    MelroliaErrorSeverity.Error);
                ShowIssue("خطا در تنظیم درصدهای تغییر قیمت");
            }
        }

        /// <summary>
        /// Shows only the nonzero percentages joined by " - ", or clears the text when percent
        /// pricing is inactive. With the #,###.# format, 10 prints as 10, 25.5 as 25.5 and 1500 as
        /// 1,500.
        /// </summary>
        private void RefreshPercentHint()
        {
            // The hint control may not exist yet when this runs during setup.
            if (_txtPercentHint == null) return;
            if (!HasPercentPricing)
            {
                _txtPercentHint.Text = string.Empty;
                return;
            }
            var parts = new List<string>();
            if (_percentSale1 != 0) parts.Add("P1=" + _percentSale1.ToString("#,###.#") + "%");
            if (_percentSale2 != 0) parts.Add("P2=" + _percentSale2.ToString("#,###.#") + "%");
            if (_percentSale3 != 0) parts.Add("P3=" + _percentSale3.ToString("#,###.#") + "%");
            if (_percentSale4 != 0) parts.Add("P4=" + _percentSale4.ToString("#,###.#") + "%");
            _txtPercentHint.Text = "تغییر قیمت فروش فعال: " + string.Join(" - ", parts);
        }

        /// <summary>
        /// Derives the direct-expense checkbox from the two account combos. It is checked only when
        /// an expense account is chosen and no revenue account is; a missing or non-int selection
        /// counts as 0. For example, expense 42 with no revenue gives checked, and both set gives
        /// unchecked.
        /// </summary>
        private void UpdateDirectExpenseCheck()
        {
            if (_chkDirectExpense == null) return;
            var rev = _cmbRevenueAcc?.SelectedValue is int rv ? rv : 0;
            var exp = _cmbExpenseAcc?.SelectedValue is int ev ? ev : 0;
            _chkDirectExpense.IsChecked = exp > 0 && rev <= 0;
        }

        /// <summary>
        /// Keeps at most one default unit. When the given row has just become default, every other
        /// default row loses the flag and is marked touched.
        /// </summary>
        private void ClearOtherDefaultUnits(ItemEditorUnitRow row)
        {
            if (row == null || !row.IsDefault) return;
            foreach (var other in _unitRows)
            {
                if (!ReferenceEquals(other, row) && other.IsDefault)
                {
                    other.IsDefault = false;
                    other.MarkTouched();
                }
            }
        }

        /// <summary>
        /// Refreshes _unitRowsLookup in place: it builds the current display names, removes entries
        /// whose Id disappeared, adds new ones and renames changed ones. Existing item objects are
        /// updated rather than replaced, so combos bound to them keep their selected instances.
        /// </summary>
        private void SyncUnitLookup()
        {
            var newCache = new List<ItemEditorLookupItem>();
            var index = 0;
            foreach (var u in _unitRows)
            {
                index++;
                // Takes the name from the _units catalogue by UnitId, then falls back to the row's
                // own UnitName, then to a placeholder built from the 1-based position.
                var unitName = _units.FirstOrDefault(x => x.Id == u.UnitId)?.Name ?? u.UnitName;
                if (string.IsNullOrWhiteSpace(unitName)) unitName = "واحد " + index + "م";
                // When the unit has a primary barcode, it is appended to the name so units that
                // share a name can be told apart.
                var fullName = unitName + (string.IsNullOrWhiteSpace(u.PrimaryBarcode) ? "" : " - بارکد: " + u.PrimaryBarcode);
                newCache.Add(new ItemEditorLookupItem { Id = u.ItemUnitId, Name = fullName });
            }
            // Iterates backwards so RemoveAt does not shift entries that have not been checked
            // yet.
            for (var i = _unitRowsLookup.Count - 1; i >= 0; i--)
            {
                if (!newCache.Any(x => x.Id == _unitRowsLookup[i].Id))
                    _unitRowsLookup.RemoveAt(i);
            }
            foreach (var item in newCache)
            {
                var e = _unitRowsLookup.FirstOrDefault(x => x.Id == item.Id);
                if (e == null)
                    _unitRowsLookup.Add(item);
                else if (e.Name != item.Name)
                    e.Name = item.Name;
            }
        }

        /// <summary>
        /// Fills the display name and unit cost of every component line in the composition view
        /// models. Names come from one query keyed by ItemUnitId. Costs are resolved only when the
        /// user may view cost. Lines with an unknown id get a placeholder, or an empty name for id
        /// 0. Lines without a cost entry keep their existing UnitCost.
        /// </summary>
        private void LoadComponentCosts(HashSet<int> extraUnitIds)
        {
            // Non-positive ids are dropped and duplicates removed; when none remain, the query and
            // cost lookup are skipped.
            var ids = extraUnitIds.Where(x => x > 0).Distinct().ToList();
            var map = new Dictionary<int, string>();
            var unitItemMap = new Dictionary<int, int>();
            if (ids.Count > 0)
            {
                try
                {
                    var dt = new DataTable();
                    // The ids are ints, so the joined IN list contains only numbers.
                    _db.GetData(
                        "SELECT iu.ItemUnitId AS Id, CONCAT(" + Item.EffectiveItemNameSql("i") + ", ' — ', u.word) AS ComponentName, iu.ItemId AS ItemId " +
                        "FROM item_units iu " +
                        "INNER JOIN items i ON i.itemid = iu.ItemId " +
                        "INNER JOIN units u ON u.i = iu.UnitId " +
                        "WHERE iu.ItemUnitId IN (" + string.Join(",", ids) + ")",
                        null, dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        var id = Convert.ToInt32(dr["Id"]);
                        map[id] = Convert.ToString(dr["ComponentName"]) ?? "";
                        unitItemMap[id] = Convert.ToInt32(dr["ItemId"]);
                    }
                }
                catch (Exception ex)
                {
                    // On failure the error is logged and a toast is shown. The maps keep whatever
                    // was read before the failure, so lines missing from them get the placeholder
                    // name.
                    MelroliaErrorHandling.TryLogException(
                        ex,
                        MelroliaErrorCategory.Inventory,
                        "TryLoadComponentUnitDisplay",
                        "FrmItems",
                        null,
                        "بارگذاری نام واحدهای اجزا برای ساخت کالا (IDهای درگیر: " + ids.Count + ")",
                        null, null, null,
                        MelroliaErrorSeverity.Error);
                    _toast.Show("خطا در بارگذاری نام واحدهای اجزا حوالت ساخت", false);
                }
            }
            var costs = new Dictionary<int, decimal>();
            if (CurrentPermission != null && CurrentPermission.CanViewCost && ids.Count > 0)
            {
                foreach (var id in ids)
                {
                    // Service items get cost 0 without resolution. An id missing from unitItemMap,
                    // for example after a failed query, still goes through cost resolution.
                    if (unitItemMap.TryGetValue(id, out var itemId) && ItemTypePolicy.IsService(itemId))
                    {
                        costs[id] = 0m;
                        continue;
                    }
                    // A failure for one id yields 0 instead of stopping the costs of the remaining
                    // ids.
                    try { costs[id] = MelroliaTraditionalCostService.ResolveUnitCost(id, 0); } catch { costs[id] = 0m; }
                }
            }
            foreach (var vm in _compositionVms)
            {
                foreach (var line in vm.Lines)
                {
                    line.ComponentDisplay = map.TryGetValue(line.ComponentItemUnitId, out var d) ? d : (line.ComponentItemUnitId > 0 ? "واحد #" : "");
                    if (costs.TryGetValue(line.ComponentItemUnitId, out var c))
                        line.UnitCost = c;
                }
            }
        }

        /// <summary>
        /// Opens a modal editor for the selected unit's alternate barcodes. All edits go to a copy,
        /// and only OK writes it back, dropping blank entries, marking the row touched and raising
        /// the alternates-changed notification. Cancel or closing the window discards every edit.
        /// </summary>
        private void EditAlternateBarcodes()
        {
            var row = _unitsGrid.SelectedItem as ItemEditorUnitRow;
            if (row == null)
            {
                ShowIssue("ابتدا واحد را انتخاب کنید.");
                return;
            }
            var win = new Window
            {
                Title = "بارکدهای جایگزین واحد",
                Width = 420,
                Height = 380,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = FormKit.UiFont(),
                Background = FormKit.SoftBackgroundBrush()
            };
            // A copy of each entry, so grid edits and deletions do not reach the row unless OK is
            // pressed.
            var list = new ObservableCollection<ItemUnitAltBarcodeDto>(row.Alternates.Select(x => new ItemUnitAltBarcodeDto { BarcodeValue = x.BarcodeValue, IsPrimary = x.IsPrimary, Description = x.Description }));
            var root = new DockPanel { Margin = new Thickness(12) };
            var topRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(topRow, Dock.Top);
            var btnAddAlt = FormKit.OutlineActionButton("افزودن", 80);
            DockPanel.SetDock(btnAddAlt, Dock.Left);
            var txtNew = new TextBox { Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(6) };
            topRow.Children.Add(btnAddAlt);
            topRow.Children.Add(txtNew);
            root.Children.Add(topRow);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            var btnOk = FormKit.ActionButton("تأیید", FormKit.PrimaryBrush(), Brushes.White, 100);
            var btnCancel = FormKit.OutlineActionButton("انصراف", 90);
            buttons.Children.Add(btnOk);
            buttons.Children.Add(CreateSpacer(8));
            buttons.Children.Add(btnCancel);
            root.Children.Add(buttons);
            var grid = FormKit.MakeGrid();
            grid.IsReadOnly = false;
            grid.CanUserAddRows = false;
            grid.ItemsSource = list;
            FormKit.AddColumn(grid, "بارکد جایگزین", "BarcodeValue", 0, null);
            var colPrimary = new DataGridCheckBoxColumn { Header = "اصلی", Binding = new Binding("IsPrimary") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 70 };
            grid.Columns.Add(colPrimary);
            FormKit.AddRoleColumn(grid, "شرح", "Description", MelroliaColumnRole.Description, 120, null, true);
            // The grid is added last, so the DockPanel fills the space between the top input row
            // and the bottom buttons with it.
            root.Children.Add(grid);
            // A new barcode is accepted only if its trimmed text is 1 to MaxBarcodeLength
            // characters long, the list is below MaxAlternateBarcodes and it differs
            // case-insensitively from every listed barcode. The same check also refuses while any
            // listed barcode is blank.
            btnAddAlt.Click += (s, e) =>
            {
                var code = (txtNew.Text ?? "").Trim();
                if (string.IsNullOrEmpty(code) || code.Length > ClsValidation.MaxBarcodeLength)
                {
                    MelroliaDialogs.Info(this, "نامعتبر", "بارکد باید 1 تا " + ClsValidation.MaxBarcodeLength + " کاراکتر باشد.");
                    return;
                }
                // The count includes blank entries, since they stay in the list until OK filters
                // them out.
                if (list.Count >= ClsValidation.MaxAlternateBarcodes)
                {
                    MelroliaDialogs.Info(this, "حد مجاز", "حداکثر " + ClsValidation.MaxAlternateBarcodes + " بارکد جایگزین مجاز است.");
                    return;
                }
                if (list.Any(x => string.IsNullOrWhiteSpace(x.BarcodeValue) || string.Equals(x.BarcodeValue.Trim(), code, StringComparison.OrdinalIgnoreCase)))
                {
                    MelroliaDialogs.Info(this, "تکراری", "بارکد جایگزین بدون تکرار و متفاوت از بارکدهای قبلی باید ثبت شود.");
                    return;
                }
                list.Add(new ItemUnitAltBarcodeDto { BarcodeValue = code, IsPrimary = false, Description = "" });
                txtNew.Text = "";
            };
            // The Delete key removes the selected barcode only after confirmation. Handled is set
            // only on removal, so a declined confirmation leaves the key event unhandled.
            grid.PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Delete) return;
                var selected = grid.SelectedItem as ItemUnitAltBarcodeDto;
                if (selected == null) return;
                if (MelroliaDialogs.Confirm(
                        win,
                        "حذف بارکد جایگزین",
                        "این بارکد جایگزین حذف شود؟ تغییر با ذخیره کالا ثبت می‌گردد.",
                        noText: "عدم تایید حذف بارکد جایگزین"))
                {
                    list.Remove(selected);
                    e.Handled = true;
                }
            };
            // Setting DialogResult on a window shown with ShowDialog already closes it in WPF; the
            // Close call follows it.
            btnOk.Click += (s, e) => { win.DialogResult = true; win.Close(); };
            btnCancel.Click += (s, e) => { win.DialogResult = false; win.Close(); };
            win.Content = root;
            // ShowDialog returns a nullable bool, and only true commits the edited copy.
            if (win.ShowDialog() == true)
            {
                row.Alternates = list
                    .Where(x => !string.IsNullOrWhiteSpace(x.BarcodeValue))
                    .ToList();
                row.MarkTouched();
                row.RaiseAlternatesChanged();
            }
        }

        /// <summary>
        /// Records the chosen image as a pending media change on the aggregate and shows a preview.
        /// The pending change is set before the preview loads, so a file that fails to decode stays
        /// pending and the error is only logged.
        /// </summary>
        private void PickMediaFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "تصاویر|*.png;*.jpg;*.jpeg;*.bmp", Title = "انتخاب تصویر" };
            if (dlg.ShowDialog() != true) return;
            _aggregate.Media = new PendingItemMediaDto { HasPendingChange = true, DeleteRequested = false, SourceFilePath = dlg.FileName };
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image at EndInit, so the preview does not keep the file
                // open afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(dlg.FileName);
                bmp.EndInit();
                _imagePreview.Source = bmp;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "btnAddMedia_Click",
                    "FrmItems",
                    null,
                    "خطا در بارگذاری تصویر کالا",
                    null, null, null,
                    MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Stages a pending deletion with no source path and clears the preview; the stored image
        /// changes only when the item is saved.
        /// </summary>
        private void ClearMedia()
        {
            _aggregate.Media = new PendingItemMediaDto { HasPendingChange = true, DeleteRequested = true };
            _imagePreview.Source = null;
        }

        /// <summary>
        /// Returns the Id of the selected lookup item, else an int SelectedValue, else the
        /// fallback. For example, no SelectedItem but SelectedValue 7 gives 7, and an empty
        /// selection gives the fallback.
        /// </summary>
        private static int GetSelectedLookupId(ComboBox combo, int fallback = 0)
        {
            if (combo == null) return fallback;
            if (combo.SelectedItem is ItemEditorLookupItem item) return item.Id;
            return combo.SelectedValue is int id ? id : fallback;
        }

        /// <summary>
        /// Selects the matching item instance when the ItemsSource is a lookup list; otherwise it
        /// assigns SelectedValue and leaves the combo to resolve it.
        /// </summary>
        public static void SelectLookupId(ComboBox combo, int id)
        {
            if (combo == null) return;
            var found = (combo.ItemsSource as IEnumerable<ItemEditorLookupItem>)?.FirstOrDefault(x => x.Id == id);
            if (found != null) combo.SelectedItem = found;
            else combo.SelectedValue = id;
        }
    }
}
