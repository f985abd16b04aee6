/*
 * Shows a searchable grid of item replenishment profiles and lets users with edit rights change
 * one profile field, or reset to defaults, for many selected rows at once. The WPF surface holds
 * all the UI state. It calls ItemReplenishmentProfileService to load supplier lists and profiles,
 * to run bulk updates and to reset rows to defaults. The WinForms host form works out edit rights,
 * supplies a Yes/No confirmation callback and embeds the surface through an ElementHost. On load
 * and on each search the surface fills its filters and editors and then queries the grid again;
 * each bulk action also queries again afterwards, so the counters and row colours match the stored
 * data. Most handlers run through SafeRun, which turns failures into text in the info bar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms.Integration;
using DateTime = System.DateTime;
using DevExpress.XtraEditors;
using RalveDor.AppClasses.Replenishment;
using RalveDor.AppClasses.UI;
using RalveDor.AppForms.Accounts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Replenishment
{
    /// <summary>
    /// WPF content of the profile screen. It keeps the current DataTable, the filter controls and
    /// the bulk-edit editors, and it rebuilds the grid source after every change.
    /// </summary>
    public sealed class ItemReplenishmentProfileWpfSurface : UserControl
    {
        private readonly ItemReplenishmentProfileService _service = new ItemReplenishmentProfileService();
        private readonly bool _canEdit;
        private readonly int _userId;
        /// <summary>
        /// Callback that receives a title and a message and returns true to go ahead. When it is
        /// null, Apply and ResetDefaults skip confirmation entirely.
        /// </summary>
        private readonly Func<string, string, bool> _confirm;
        private DataGrid _grid;
        /// <summary>
        /// Replaced on each RefreshGrid call; the grid binds to its DefaultView.
        /// </summary>
        private DataTable _table;
        private TextBlock _info;
        private TextBlock _statShown, _statConfigured, _statExcluded;
        private TextBox _search, _value;
        private ComboBox _supplierFilter, _field, _valueChoice;
        private MelroliaAccountLookup _valueAccount;
        private CheckBox _onlyConfigured;
        private Button _btnApply, _btnReset;
        /// <summary>
        /// Labeled wrappers for the three value editors. OnFieldChanged shows exactly one of them,
        /// or only the choice box, depending on the selected bulk field.
        /// </summary>
        private FrameworkElement _valueBox, _valueChoiceBox, _valueAccountBox;

        /// <summary>
        /// canEdit only enables the two action buttons, and Apply and ResetDefaults check it again.
        /// userId is passed to BulkUpdate.
        /// </summary>
        public ItemReplenishmentProfileWpfSurface(bool canEdit, int userId, Func<string, string, bool> confirm = null)
        {
            _canEdit = canEdit;
            _userId = userId;
            _confirm = confirm;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            Content = BuildUI();
            // The first data load waits until the control is loaded rather than running in the
            // constructor. It is wrapped in SafeRun, so a failing query only shows a message.
            Loaded += (_, __) => SafeRun(() => Reload(), "load");
        }

        /// <summary>
        /// Five rows: search bar, stats, bulk bar and info bar size to their content, and the grid
        /// card takes the remaining height.
        /// </summary>
        private UIElement BuildUI()
        {
            var root = new System.Windows.Controls.Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var search = BuildSearchBar();
            Grid.SetRow(search, 0);
            root.Children.Add(search);
            var stats = BuildStatsBar();
            Grid.SetRow(stats, 1);
            root.Children.Add(stats);
            var bulk = BuildBulkBar();
            Grid.SetRow(bulk, 2);
            root.Children.Add(bulk);

            _info = new TextBlock { Text = "لوڕ کردنی پڕۆفایلی بەرهەمەکان..." };
            var infoBar = FormKit.InfoBar(_info);
            infoBar.Margin = new Thickness(6, 10, 6, 10);
            Grid.SetRow(infoBar, 3);
            root.Children.Add(infoBar);

            var gridCard = FormKit.Card(new Thickness(0), 14, BuildGrid());
            gridCard.Margin = new Thickness(6, 0, 6, 0);
            Grid.SetRow(gridCard, 4);
            root.Children.Add(gridCard);
            return root;
        }

        private UIElement BuildSearchBar()
        {
            var bar = new System.Windows.Controls.WrapPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(6, 0, 6, 8)
            };
            _search = new TextBox { Width = 240, Height = 34, Padding = new Thickness(8, 6, 8, 6) };
            // Enter runs a full Reload, the same as the search button. That also resets the bulk
            // value choice through OnFieldChanged.
            _search.KeyDown += (_, e) => { if (e.Key == Key.Return) SafeRun(() => Reload(), "btnSearch"); };
            bar.Children.Add(Labeled("گەڕان", _search));
            _supplierFilter = new ComboBox { Width = 200, Height = 34 };
            bar.Children.Add(Labeled("دابینکەر", _supplierFilter));
            // When checked, RefreshGrid asks the service only for items that already have a
            // profile row.
            _onlyConfigured = FormKit.Check("تەنها دانەی پڕۆفایل درووستکراو");
            _onlyConfigured.Margin = new Thickness(12, 22, 8, 0);
            bar.Children.Add(_onlyConfigured);
            var btn = FormKit.ActionButton("گەڕان", FormKit.PrimaryBrush(), Brushes.White, width: 100);
            btn.Margin = new Thickness(8, 16, 0, 0);
            btn.Click += (_, __) => SafeRun(() => Reload(), "btnSearch");
            bar.Children.Add(btn);
            return bar;
        }

        private UIElement BuildStatsBar()
        {
            var panel = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(6, 0, 6, 6) };
            _statShown = new TextBlock { Text = "—", FontSize = 21, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush() };
            panel.Children.Add(FormKit.StatCard("دڕ کراو", _statShown, "دانەی لیست",
                FormKit.SoftInfoBrush()));
            _statConfigured = new TextBlock { Text = "—", FontSize = 21, FontWeight = FontWeights.Bold, Foreground = FormKit.PrimaryBrush() };
            panel.Children.Add(FormKit.StatCard("پڕۆفایل درووستکراو", _statConfigured, "پێداچوونەوەی دووبارە",
                FormKit.SoftInfoBrush()));
            _statExcluded = new TextBlock { Text = "—", FontSize = 21, FontWeight = FontWeights.Bold, Foreground = FormKit.MutedBrush() };
            panel.Children.Add(FormKit.StatCard("لابراو لە پێشنیار", _statExcluded, "یەکگرتوو",
                FormKit.SoftInfoBrush()));
            return panel;
        }

        private UIElement BuildBulkBar()
        {
            var bulk = new System.Windows.Controls.WrapPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(6, 4, 6, 4)
            };
            _field = new ComboBox { Width = 190, Height = 34 };
            // The combo items are the display names in the same order as BulkFields().
            // SelectedFieldName relies on this order to map an index back to a field key.
            foreach (var f in ItemReplenishmentProfileService.BulkFields())
                _field.Items.Add(ItemReplenishmentProfileService.FieldName(f));
            // The index is set before SelectionChanged is attached, so OnFieldChanged does not run
            // while _valueBox and the other editors do not exist yet. Reload calls it later.
            _field.SelectedIndex = 1;
            _field.SelectionChanged += (_, __) => SafeRun(() => OnFieldChanged(), "bulkField");
            bulk.Children.Add(Labeled("گۆڕین بۆ", _field));

            _value = new TextBox { Width = 130, Height = 34, Padding = new Thickness(8, 6, 8, 6) };
            _valueBox = Labeled("نرخ", _value);
            bulk.Children.Add(_valueBox);

            _valueChoice = new ComboBox { Width = 130, Height = 34 };
            _valueChoiceBox = Labeled("هەڵبژێرە", _valueChoice);
            _valueChoiceBox.Visibility = Visibility.Collapsed;
            bulk.Children.Add(_valueChoiceBox);

            // جستجوی دابینکەری پێشنیاری پێشوەخت
            _valueAccount = new MelroliaAccountLookup(false) { Width = 260, ToolTip = "گەڕان بە ناو یاخود کۆدی دابینکەر..." };
            // A quick-add request from the lookup opens the supplier dialog and then selects the
            // new account.
            _valueAccount.QuickAddRequested += name => QuickAddSupplier(name);
            _valueAccountBox = Labeled("دابینکەری پێشنیاری پێشوەخت", _valueAccount);
            _valueAccountBox.Visibility = Visibility.Collapsed;
            bulk.Children.Add(_valueAccountBox);

            _btnApply = FormKit.ActionButton("گۆڕینی هەڵبژێردراوەکان", FormKit.SuccessBrush(), Brushes.White, width: 165);
            _btnApply.Margin = new Thickness(8, 16, 0, 0);
            _btnApply.IsEnabled = _canEdit;
            _btnApply.Click += (_, __) => SafeRun(() => Apply(), "bulkApply");
            bulk.Children.Add(_btnApply);
            _btnReset = FormKit.OutlineActionButton("گەڕاندنەوە بۆ بنچینە", 220, filled: true);
            _btnReset.Margin = new Thickness(8, 16, 0, 0);
            _btnReset.IsEnabled = _canEdit;
            _btnReset.Click += (_, __) => SafeRun(() => ResetDefaults(), "reset");
            bulk.Children.Add(_btnReset);
            return bulk;
        }

        private UIElement BuildGrid()
        {
            _grid = FormKit.MakeGrid();
            // Extended selection lets the bulk actions work on many rows; SelectedLinkIds reads
            // them all.
            _grid.SelectionMode = DataGridSelectionMode.Extended;
            FormKit.AddRoleColumn(_grid, "MaterialName", "کاڵا", MelroliaColumnRole.PrimaryText, 200);
            FormKit.AddColumn(_grid, "ShipmentMode", "شێوازی گەیاندن", width: 110);
            FormKit.AddColumn(_grid, "IncludeInSuggestion", "لە پێشنیار", width: 80);
            FormKit.AddColumn(_grid, "PreferredSupplierName", "دابینکەری پێشنیاراتی", width: 160);
            FormKit.AddColumn(_grid, "ReorderLevel", "حدی سفارش", width: 65, numeric: true);
            FormKit.AddColumn(_grid, "MinStockLevel", "کەمترین", width: 65, numeric: true);
            FormKit.AddColumn(_grid, "DangerStockLevel", "مەترسی", width: 65, numeric: true);
            FormKit.AddColumn(_grid, "SafetyStockLevel", "پارێزی", width: 65, numeric: true);
            FormKit.AddColumn(_grid, "DefaultOrderQty", "بڕی سفارش", width: 70, numeric: true);
            FormKit.AddColumn(_grid, "LeadTimeDays", "لیدتایم", width: 95, format: "N2", numeric: true);
            FormKit.AddColumn(_grid, "PackSize", "قاپووش", width: 90, format: "N2", numeric: true);
            // ShipmentMode2 and TotalStock2 are not service columns. RefreshGrid adds them and
            // fills them with display text: the shipment mode name and a marker for rows excluded
            // from suggestion.
            FormKit.AddColumn(_grid, "ShipmentMode2", "بەردەست", width: 95);
            FormKit.AddColumn(_grid, "TotalStock2", "لابراو لە پێشنیار", width: 105);
            _grid.SelectionChanged += (_, __) => SafeRun(() => RefreshSelectionInfo(), "selectionInfo");
            _grid.LoadingRow += LoadingRow;
            return _grid;
        }

        /// <summary>
        /// Sets the colour of each row as it is generated: muted for rows whose
        /// ExcludeFromSuggestion is 1, normal text for the rest. A missing value counts as 0.
        /// </summary>
        private void LoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (!(e.Row.Item is DataRowView v)) return;
            bool excluded = FormKit.SafeInt(v, "ExcludeFromSuggestion", 0) == 1;
            // لابراو: بە ڕەنگێکی خاکەری دەرکەوت
            e.Row.Foreground = excluded ? FormKit.MutedBrush() : FormKit.TextBrush();
        }

        /// <summary>
        /// Stacks a small muted caption above a control. It is used for every labelled input in the
        /// search and bulk bars.
        /// </summary>
        private static FrameworkElement Labeled(string label, FrameworkElement control)
            => new StackPanel
            {
                Margin = new Thickness(8, 0, 4, 0),
                Children =
                {
                    new TextBlock { Text = label, FontSize = 11.5, Foreground = FormKit.MutedBrush(), Margin = new Thickness(0, 0, 0, 3), TextAlignment = TextAlignment.Left },
                    control
                }
            };

        /// <summary>
        /// F5 only queries the grid again. It keeps the loaded supplier filter and the current
        /// editor choices.
        /// </summary>
        public void ShortcutRefresh() => SafeRun(RefreshGrid, "btnRefresh");
        public void ShortcutApply() => SafeRun(Apply, "bulkApply");

        /// <summary>
        /// Order matters: the filters and the supplier source must exist before OnFieldChanged sets
        /// up the editors, and RefreshGrid reads the selected supplier filter.
        /// </summary>
        private void Reload()
        {
            PopulateFilters();
            PopulateFieldValues();
            OnFieldChanged();
            RefreshGrid();
        }

        /// <summary>دابینکەرانی پێشنیاری پێشوەخت لە DataTable پڕ دەکاتەوە.</summary>
        private void PopulateFilters()
        {
            // Filled only once, so later Reloads keep the user's supplier choice. Item 0 has Tag
            // 0, which RefreshGrid treats as "no supplier filter".
            if (_supplierFilter.Items.Count > 0) return;
            _supplierFilter.Items.Add(new ComboBoxItem { Content = "هەموو", Tag = 0 });
            foreach (DataRow row in _service.GetProfileSuppliers().Rows)
                _supplierFilter.Items.Add(new ComboBoxItem
                {
                    Content = Convert.ToString(row["PreferredSupplierName"]),
                    Tag = Convert.ToInt32(row["PreferredSupplierId"])
                });
            _supplierFilter.SelectedIndex = 0;
        }

        private void PopulateFieldValues()
        {
            // Reloads the supplier list in the default-supplier lookup on every Reload.
            _valueAccount.SetSource(_service.GetSupplierOptions());
        }

        /// <summary>
        /// Opens the quick-add account dialog prefilled with the typed text. Only an OK result with
        /// a positive new account id reloads the lookup and selects that account. Errors are logged
        /// and shown, because this path does not go through SafeRun.
        /// </summary>
        private void QuickAddSupplier(string prefill)
        {
            try
            {
                using (var frm = new RalveDor.AppForms.Accounts.FrmAccountQuickAddNew(172, DefaultOpenData.ApplyScope.Suppliers, prefill ?? string.Empty, false))
                {
                    if (frm.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    if (frm.CreatedAccountId <= 0) return;
                    _valueAccount.RefreshAndSelect(_service.GetSupplierOptions(), frm.CreatedAccountId);
                }
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, "ItemReplenishmentProfile", "fn_QuickAddSupplier", null, "WPF quick-add supplier");
                if (_info != null) _info.Text = RalveDor.Models.DaqiqErrorHandling.ToUserFriendlyMessage(ex, "هەڵە لە زیادکردنی دابینکەر");
            }
        }

        private void RefreshGrid()
        {
            int supplierId = 0;
            // A missing selection or a null Tag leaves supplierId at 0, the "all" value.
            if (_supplierFilter.SelectedItem is ComboBoxItem item && item.Tag != null)
                supplierId = Convert.ToInt32(item.Tag);
            _table = _service.GetProfiles(_search.Text, supplierId,
                _onlyConfigured == null ? false : _onlyConfigured.IsChecked.GetValueOrDefault(), 5000);
            // Adds the two display columns only if the returned table lacks them, so the loop
            // below can write into them.
            if (!_table.Columns.Contains("ShipmentMode2")) _table.Columns.Add("ShipmentMode2", typeof(string));
            if (!_table.Columns.Contains("TotalStock2")) _table.Columns.Add("TotalStock2", typeof(string));

            // Counters for the stat cards. For example, rows with (HasProfileRow,
            // ExcludeFromSuggestion) of (1,0), (0,1) and (1,1) give 3 shown, 2 configured and 2
            // excluded.
            int configured = 0, excluded = 0;
            foreach (DataRow row in _table.Rows)
            {
                // A null ShipmentMode shows as empty text; any other value is converted to its
                // mode name.
                row["ShipmentMode2"] = row["ShipmentMode"] == DBNull.Value ? string.Empty
                    : MelroliaReplenishment.ShipmentModeName(Convert.ToInt32(row["ShipmentMode"]));
                bool ex = Convert.ToInt32(row["ExcludeFromSuggestion"]) == 1;
                row["TotalStock2"] = ex ? "بەڵێ" : string.Empty;
                if (Convert.ToInt32(row["HasProfileRow"]) == 1) configured++;
                if (ex) excluded++;
            }
            // Marks the rows unchanged again after the display columns were filled.
            _table.AcceptChanges();
            _grid.ItemsSource = _table.DefaultView;
            _statShown.Text = _table.Rows.Count.ToString(CultureInfo.InvariantCulture);
            _statConfigured.Text = configured.ToString(CultureInfo.InvariantCulture);
            _statExcluded.Text = excluded.ToString(CultureInfo.InvariantCulture);
            _info.Text = _table.Rows.Count == 0 ? "هیچ کاڵایەک نەدۆزرایەوە." : "لیستەکە ئامادەیە.";
        }

        /// <summary>
        /// Picks the editor for the chosen field. ShipmentMode and flag fields use the choice
        /// combo, PreferredSupplierId uses the account lookup, and every other field uses the
        /// free-text box.
        /// </summary>
        private void OnFieldChanged()
        {
            string field = SelectedFieldName;
            bool isMode = field == "ShipmentMode";
            bool isFlag = ItemReplenishmentProfileService.IsFlagField(field);
            bool isSupplier = field == "PreferredSupplierId";
            _valueBox.Visibility = (isMode || isFlag || isSupplier) ? Visibility.Collapsed : Visibility.Visible;
            _valueChoiceBox.Visibility = (isMode || isFlag) ? Visibility.Visible : Visibility.Collapsed;
            _valueAccountBox.Visibility = isSupplier ? Visibility.Visible : Visibility.Collapsed;
            // The list is rebuilt on each call, so earlier choices are lost.
            _valueChoice.Items.Clear();
            if (isMode)
            {
                // Index 0 means clear the mode. Indexes 1 to 3 line up with mode codes 1 to 3, so
                // TryBuildValue can use SelectedIndex as the value.
                _valueChoice.Items.Add("پاکی بکەرەوە (بۆ بنچینە)");
                _valueChoice.Items.Add(MelroliaReplenishment.ShipmentModeName(1));
                _valueChoice.Items.Add(MelroliaReplenishment.ShipmentModeName(2));
                _valueChoice.Items.Add(MelroliaReplenishment.ShipmentModeName(3));
                _valueChoice.SelectedIndex = 0;
            }
            else if (isFlag)
            {
                // Index 0 maps to 0 and index 1 maps to 1 in TryBuildValue.
                _valueChoice.Items.Add("نەخێر");
                _valueChoice.Items.Add("بەڵێ");
                _valueChoice.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Maps the combo index back to a BulkFields key. With no selection (index -1) or an index
        /// past the end, it falls back to "ReorderLevel".
        /// </summary>
        private string SelectedFieldName
        {
            get
            {
                string[] fields = ItemReplenishmentProfileService.BulkFields();
                int i = _field.SelectedIndex;
                return (i >= 0 && i < fields.Length) ? fields[i] : "ReorderLevel";
            }
        }

        /// <summary>
        /// Collects the ID column of each selected row and skips rows where it is missing or not
        /// positive. These ids are what BulkUpdate and ResetDefaults receive.
        /// </summary>
        private List<int> SelectedLinkIds()
        {
            var ids = new List<int>();
            foreach (var item in _grid.SelectedItems)
                if (item is DataRowView v)
                {
                    int id = FormKit.SafeInt(v, "ID", 0);
                    if (id > 0) ids.Add(id);
                }
            return ids;
        }

        private void RefreshSelectionInfo()
        {
            int n = _grid.SelectedItems == null ? 0 : _grid.SelectedItems.Count;
            // The text is only replaced when something is selected. Clearing the selection leaves
            // the last message in place.
            if (n > 0) _info.Text = "هەڵبژێردراو: " + n + " کاڵا";
        }

        /// <summary>
        /// Turns the active editor into the value for BulkUpdate. A null value means the field is
        /// cleared. It returns false only after putting a validation message in the info bar.
        /// </summary>
        private bool TryBuildValue(string field, out object value)
        {
            value = null;
            if (field == "PreferredSupplierId")
            {
                int id = _valueAccount.SelectedAccountId;
                // No chosen supplier (id 0 or less) gives null, which clears the default supplier.
                value = id > 0 ? (object)id : null;
                return true;
            }
            if (field == "ShipmentMode")
            {
                int c = _valueChoice.SelectedIndex;
                // Choice 0 gives null and choice 2 gives the mode code 2.
                value = c <= 0 ? null : (object)c;
                return true;
            }
            if (ItemReplenishmentProfileService.IsFlagField(field))
            {
                value = _valueChoice.SelectedIndex == 1 ? 1 : 0;
                return true;
            }
            // For text-box fields, an empty entry gives 0 for decimal fields and null for integer
            // fields.
            string raw = (_value.Text ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                value = ItemReplenishmentProfileService.IsDecimalField(field) ? (object)0m : null;
                return true;
            }
            if (ItemReplenishmentProfileService.IsDecimalField(field))
            {
                decimal d;
                // Parsing is tried with the user's culture first and with the invariant culture
                // second; for example "7" gives 7m.
                if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out d)
                    && !decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                {
                    _info.Text = "بەهای \"" + ItemReplenishmentProfileService.FieldName(field) + "\" نادروستە.";
                    return false;
                }
                // Negative numbers are rejected for both numeric kinds; for example "-3" stops
                // here and nothing is updated.
                if (d < 0m)
                {
                    _info.Text = "بەهای \"" + ItemReplenishmentProfileService.FieldName(field) + "\" دەبێت نەرێنی نەبێت.";
                    return false;
                }
                value = d;
                return true;
            }
            int i;
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out i)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
            {
                _info.Text = "بەهای \"" + ItemReplenishmentProfileService.FieldName(field) + "\" نادروستە.";
                return false;
            }
            if (i < 0)
            {
                _info.Text = "بەهای حدی سفارش دەبێت نەرێنی نەبێت.";
                return false;
            }
            value = i;
            return true;
        }

        /// <summary>
        /// Steps run in this order: edit right, a non-empty selection, a valid value, and
        /// confirmation only when more than one row is affected. Then a single BulkUpdate call
        /// runs, its message is shown and the grid is queried again.
        /// </summary>
        private void Apply()
        {
            if (!_canEdit) { _info.Text = "مۆڵەتی دەستکاری نییە."; return; }
            var ids = SelectedLinkIds();
            if (ids.Count == 0) { _info.Text = "هیچ کاڵایەک هەڵبژێردراو نییە."; return; }
            string field = SelectedFieldName;
            if (!TryBuildValue(field, out object value)) return;
            if (ids.Count > 1 && _confirm != null)
            {
                // A null value is shown as a fixed word in the confirmation text instead of an
                // empty string.
                string displayVal = value == null
                    ? "بەتاڵ"
                    : value.ToString();
                string msg = "بۆچوونەوە: \"" + ItemReplenishmentProfileService.FieldName(field)
                    + "\" دەبێت بۆ \"" + displayVal + "\" بۆ " + ids.Count.ToString() + " جووت بگۆڕدرێت.\nپێتانێت بڕۆیت؟";
                // A false answer cancels before any service call.
                if (_confirm("پشتڕاستکردنەوە", msg) == false) return;
            }
            var result = _service.BulkUpdate(field, value, ids, _userId);
            _info.Text = result.Message;
            RefreshGrid();
        }

        /// <summary>
        /// Unlike Apply, confirmation is asked for any selection size, even one row, as long as a
        /// callback exists. The count shown afterwards is the number returned by ResetToDefaults.
        /// </summary>
        private void ResetDefaults()
        {
            if (!_canEdit) { _info.Text = "مۆڵەتی دەستکاری نییە."; return; }
            var ids = SelectedLinkIds();
            if (ids.Count == 0) { _info.Text = "هیچ کاڵایەک هەڵبژێردراو نییە."; return; }
            if (_confirm != null)
            {
                string msg = "دەستکاریی خۆت بۆ " + ids.Count.ToString()
                    + " جووت دەگەڕێتەوە بۆ بەهای بنچینە.\nپێتانێت بڕۆیت؟";
                if (_confirm("پشتڕاستکردنەوە", msg) == false) return;
            }
            int n = _service.ResetToDefaults(ids);
            _info.Text = "گەڕایەوە بۆ بنچینە: " + n.ToString() + " جووت.";
            RefreshGrid();
        }

        /// <summary>
        /// Runs a UI action. Exceptions that DaqiqErrorHandling classes as user-facing validation
        /// show their text without being logged. Any other exception is logged under the given
        /// operation name and shown as a friendly message. The _info checks guard against calls
        /// made before the info bar exists.
        /// </summary>
        private void SafeRun(Action action, string operation)
        {
            try { action(); }
            catch (InvalidOperationException vex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(vex))
            {   // هەڵەی پێوەری — نیشاندانی تێکستی خاوێن بەبێ تۆمارکردن وەک هەڵەی سیستەم
                if (_info != null) _info.Text = vex.Message;
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, operation, "FrmItemReplenishmentProfile", null, "Unhandled error in ItemReplenishmentProfile: " + operation);
                if (_info != null) _info.Text = RalveDor.Models.DaqiqErrorHandling.ToUserFriendlyMessage(ex, "کێشەیەک ڕوویدا.");
            }
        }
    }

    /// <summary>پەڕەی پڕۆفایلی پێشنیاری جێگرەوەی کاڵا — میزبانی WPF داخراو بۆ ناوخۆیی پڕۆژەکە.</summary>
    public class FrmItemReplenishmentProfile : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Used as the form Name, as the key for loading permissions and for the view check in
        /// OnShown.
        /// </summary>
        public const string PermissionKey = "FrmItemReplenishmentProfile";

        private ElementHost _host;
        private ItemReplenishmentProfileWpfSurface _surface;
        private PermissionRecord _pr;
        /// <summary>
        /// Loads the permission record once, on first use, and reuses it afterwards.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(PermissionKey));

        public FrmItemReplenishmentProfile()
        {
            Name = PermissionKey;
            Text = "داخستن و گۆڕینی Profile";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(1280, 720);
            WindowState = System.Windows.Forms.FormWindowState.Normal;
            // Editing is allowed when the record grants add or edit. A null record leaves the
            // surface read-only.
            _surface = new ItemReplenishmentProfileWpfSurface(
                PR != null && (PR.CanAdd || PR.CanEdit),
                App.AppSettings2.Default.CurrentUserID,
                Confirm);
            _host = new ElementHost { Dock = System.Windows.Forms.DockStyle.Fill, Child = _surface };
            Controls.Add(_host);
            // On close the WPF child is detached before the host is disposed, and the field is
            // cleared so later calls see null.
            FormClosed += (_, __) =>
            {
                if (_host != null) { _host.Child = null; _host.Dispose(); _host = null; }
            };
        }

        /// <summary>
        /// F5 and F3 go to the surface's shortcut methods and Escape closes the form. Returning
        /// true marks these keys as handled, so other keys fall through to the base behaviour.
        /// </summary>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            if (keyData == System.Windows.Forms.Keys.F5)
            {
                if (_surface != null) _surface.ShortcutRefresh();
                return true;
            }
            if (keyData == System.Windows.Forms.Keys.F3)
            {
                if (_surface != null) _surface.ShortcutApply();
                return true;
            }
            if (keyData == System.Windows.Forms.Keys.Escape)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // When viewing is not allowed, Close is posted with BeginInvoke rather than called
            // directly while the Shown event is still being handled.
            if (!PermissionUI.EnsureCanView(PermissionKey, this))
                BeginInvoke(new Action(Close));
        }

        /// <summary>
        /// Passed to the surface as its confirmation callback. Only a Yes answer returns true.
        /// </summary>
        private bool Confirm(string title, string message)
            => MessageBox.Show(this, message, title, System.Windows.Forms.MessageBoxButtons.YesNo,
                   System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;
    }
}
