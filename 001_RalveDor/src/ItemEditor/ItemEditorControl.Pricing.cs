/*
 * Keeps a recipe's cost in step with its lines, manages recipes and bundles, builds the scale,
 * pharmacy and image sections, and applies the user's permissions to the editor. SyncRecipeCost
 * adds up the weighted line costs and can write the result into the purchase price of the recipe's
 * unit, which may then trigger percent pricing and a redraw of the units grid. AddComposition
 * creates the new composition and selects it in its grid. AddBundleLine and AddCompositionLine
 * then read that selection back, add a line and open the modal component picker at once. Every
 * composition lives in the shared _compositionVms list, so the bundle and recipe views are
 * refreshed after each add.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace ItemEditor
{
    internal sealed partial class ItemEditorControl : UserControl
    {
        /// <summary>
        /// Recomputes the recipe's unit cost from its lines. syncPurchasePrice syncs the purchase
        /// price only when it differs by at least 0.0001; force writes it even when the values
        /// already match.
        /// </summary>
        private void SyncRecipeCost(bool syncPurchasePrice, bool force = false)
        {
            // The recipe selected in the compositions grid wins. When nothing there is selected,
            // or the grid is not built, the first active composition in Recipe mode is used.
            ItemEditorCompositionVm recipe = _compositionsGrid?.SelectedItem as ItemEditorCompositionVm ??
                _compositionVms.FirstOrDefault(X => X.IsActive && X.Mode == ItemCompositionMode.Recipe);

            // With no recipe or no lines, only the summary text and the sync button are touched:
            // the message is shown, the button is hidden, and no price is written.
            if (recipe == null || recipe.Lines.Count == 0)
            {
                if (_recipeCostSummaryText != null)
                    _recipeCostSummaryText.Text = "لا توجد مكونات مرجحة بالوحدة المرجعية.";

                if (_btnSyncRecipeCostNow != null)
                    _btnSyncRecipeCostNow.Visibility = Visibility.Collapsed;
                return;
            }

            // An output quantity of zero or less counts as 1. This keeps the division below from
            // failing on a recipe whose output was never set.
            decimal outputQty = recipe.OutputQty <= 0m ? 1m : recipe.OutputQty;

            decimal totalCost = 0m;

            foreach (ItemEditorCompositionLineVm line in recipe.Lines)
            {
                // Lines with no component unit, or with zero or negative quantity or cost, add
                // nothing to the total, so a freshly added line that has no pick yet is ignored.
                if (line == null || line.ComponentItemUnitId <= 0 || line.Qty <= 0m || line.UnitCost <= 0m)
                    continue;

                // Waste raises the quantity used. For example, Qty 2 with WastePct 10 gives 2 ×
                // 1.1 = 2.2. A WastePct of zero or less leaves the quantity as it is.
                decimal baseWith = line.Qty * (1m + (line.WastePct > 0m ? line.WastePct / 100m : 0m));

                totalCost += baseWith * line.UnitCost;
            }

            // Continuing the example, a cost of 5 gives a total of 11; with OutputQty 4 the unit
            // cost is 11 / 4 = 2.75. The result is rounded to seven decimals, with halves rounded
            // away from zero.
            decimal unitCost = Math.Round(totalCost / outputQty, 7, MidpointRounding.AwayFromZero);

            if (_recipeCostSummaryText != null)
                _recipeCostSummaryText.Text = $"الكلفة للإخراج: {totalCost} بالوحدة المرجعية لوحدة الوصفة الرئيسية ({MelroliaDecimalPrecision.FormatSmart(outputQty)} وحدة). سعر الشراء المحسوب لكل وحدة مرجعية: {unitCost}";

            // When the type combo is missing or its value is not an int, the type is taken as 0,
            // which is not the Recipe type, so no sync can happen.
            int itemType = _cmbType?.SelectedValue is int X0 ? X0 : 0;

            // The purchase price can only be synced when three things hold together: the item type
            // is Recipe, the composition is in Recipe mode, and the composition is active.
            bool isActiveRecipe = itemType == ItemTypePolicy.Recipe && recipe.Mode == ItemCompositionMode.Recipe && recipe.IsActive;

            // The target is the unit row whose ItemUnitId matches the recipe's parent unit. If
            // none matches, it is the only non-deleted unit row, when there is exactly one.
            // Otherwise it is null and nothing is synced.
            ItemEditorUnitRow targetUnit =
                _unitRows.FirstOrDefault(X => X.ItemUnitId == recipe.ParentItemUnitId) ??
                (_unitRows.Count(X => X.RowState != ItemEditRowState.Deleted) == 1
                    ? _unitRows.First(X => X.RowState != ItemEditRowState.Deleted)
                    : null);

            if (_btnSyncRecipeCostNow != null)
            {
                // The button needs a gap of at least 0.01, which is coarser than the 0.0001 used
                // for the write below. A gap of 0.005, for example, hides the button, yet a sync
                // call with syncPurchasePrice still writes it.
                bool showSyncButton = isActiveRecipe && targetUnit != null && unitCost > 0m && Math.Abs(targetUnit.PurPrice - unitCost) >= 0.01m;
                _btnSyncRecipeCostNow.Visibility = showSyncButton ? Visibility.Visible : Visibility.Collapsed;
            }

            // force skips only the size-of-gap test. It still needs an active recipe item, a
            // target unit and a positive unit cost.
            if ((syncPurchasePrice || force) && isActiveRecipe && targetUnit != null && unitCost > 0m && (Math.Abs(targetUnit.PurPrice - unitCost) >= 0.0001m || force))
            {
                targetUnit.PurPrice = unitCost;
                // MarkTouched is called on the row right after its PurPrice is replaced, before
                // any percent pricing runs.
                targetUnit.MarkTouched();

                // ApplyPercentPricing is handed the row only after PurPrice holds the new cost, so
                // it works from the synced value.
                if (HasPercentPricing)
                    this.ApplyPercentPricing(targetUnit);

                // The whole units grid is refreshed so that the changed row is redrawn with its
                // new values.
                _unitsGrid?.Items.Refresh();

                // After a write the price equals the computed cost, so the sync button is hidden
                // again.
                if (_btnSyncRecipeCostNow != null)
                    _btnSyncRecipeCostNow.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// When no mode is passed, Recipe is chosen for Recipe-type items and Bundle for every
        /// other type.
        /// </summary>
        private void AddComposition(ItemCompositionMode? mode = null)
        {
            int itemType = _cmbType?.SelectedValue is int X0 ? X0 : 0;

            ItemCompositionMode compositionMode = mode ?? (itemType == ItemTypePolicy.Recipe ? ItemCompositionMode.Recipe : ItemCompositionMode.Bundle);

            // The parent unit is the only non-deleted unit row when there is exactly one.
            // Otherwise it is the row marked IsDefault, and 0 when no row is.
            int parentItemUnitId = _unitRows.Count(X => X.RowState != ItemEditRowState.Deleted) == 1
                ? _unitRows.First(X => X.RowState != ItemEditRowState.Deleted).ItemUnitId
                : (_unitRows.FirstOrDefault(X => X.IsDefault)?.ItemUnitId ?? 0);

            // The trimmed item name goes into the default composition name. An empty name gives a
            // generic new-bundle or new-recipe label instead.
            string itemName = (_txtName?.Text ?? string.Empty).Trim();

            ItemEditorCompositionVm composition = new ItemEditorCompositionVm
            {
                Mode = compositionMode,
                ParentItemUnitId = parentItemUnitId,
                Name = compositionMode == ItemCompositionMode.Bundle
                    ? (itemName.Length > 0 ? "حزمة " + itemName : "حزمة جديدة")
                    : (itemName.Length > 0 ? "وصفة " + itemName : "وصفة جديدة"),
                OutputQty = 1m,
                IsActive = true
            };

            // The composition is hooked before it joins the shared list, so it is wired up by the
            // time any view shows it.
            this.HookCompositionVm(composition);

            _compositionVms.Add(composition);

            // Both views are refreshed because the new composition sits in the one shared list,
            // and either of them may need to show it.
            _bundlesView?.Refresh();
            _recipesView?.Refresh();

            this.MarkDirtyUnlessSuppressed();
            this.RefreshTabHeaders();

            if (compositionMode == ItemCompositionMode.Bundle)
            {
                // Selecting the new bundle matters to callers: AddBundleLine reads this selection
                // straight back to find where its line goes.
                if (_bundlesGrid != null)
                    _bundlesGrid.SelectedItem = composition;

                this.RefreshBundleCostSummary();
            }
            else
            {
                // The same holds here: AddCompositionLine reads this selection back after calling
                // this method.
                if (_compositionsGrid != null)
                    _compositionsGrid.SelectedItem = composition;

                // Passing false only updates the summary and the button. A new recipe has no lines
                // yet, so this takes the empty branch and shows the no-components message.
                this.SyncRecipeCost(false);
            }
        }
        private void AddBundleLine()
        {
            // A line can only be added to a bundle that is selected in the bundles grid.
            ItemEditorCompositionVm bundle =
                _bundlesGrid?.SelectedItem as ItemEditorCompositionVm;

            if (bundle == null)
            {
                // With no bundle selected, one is created first and then read back from the grid.
                // If the grid does not exist, the selection stays null and the method stops.
                this.AddComposition(ItemCompositionMode.Bundle);

                bundle = _bundlesGrid?.SelectedItem as ItemEditorCompositionVm;

                if (bundle == null)
                    return;
            }

            // SortOrder counts from 1 in adding order; for example, the third line gets 3. A new
            // bundle line starts at quantity 1 with IsFree set.
            ItemEditorCompositionLineVm line = new ItemEditorCompositionLineVm
            {
                SortOrder = bundle.Lines.Count + 1,
                Qty = 1,
                IsFree = true
            };

            this.HookCompositionLineVm(line);

            bundle.Lines.Add(line);

            this.MarkDirtyUnlessSuppressed();

            // The new line is selected because PickBundleLineComponent reads both grid selections.
            // If the picker is cancelled, the line stays in the bundle without a component.
            _bundleLinesGrid.SelectedItem = line;

            this.PickBundleLineComponent();
        }
        private void PickBundleLineComponent()
        {
            ItemEditorCompositionVm bundle =
                _bundlesGrid?.SelectedItem as ItemEditorCompositionVm;

            ItemEditorCompositionLineVm line =
                _bundleLinesGrid?.SelectedItem as ItemEditorCompositionLineVm;

            // Both a bundle and a line must be selected. Otherwise a message is shown and nothing
            // changes.
            if (bundle == null || line == null)
            {
                this.ShowIssue("اختر سطر الحزمة أولاً.");
                return;
            }

            ItemEditorLookupItem picked = this.ShowItemPicker();

            // A cancelled picker, or closing it with no row chosen, leaves the line unchanged.
            if (picked == null)
                return;

            // The picked id is an ItemUnitId. It is compared with the unit the bundle represents,
            // so a bundle cannot contain itself. When ParentItemUnitId is 0 this check is skipped.
            if (bundle.ParentItemUnitId > 0 && picked.Id == bundle.ParentItemUnitId)
            {
                this.ShowIssue("الحزمة لا يمكن أن تحتوي الوصفة نفسها الممثلة بهذه الوحدة.");
                return;
            }

            // The cost is looked up once, at pick time, and stored on the line. Later changes to
            // the component's own cost do not reach this line until it is picked again.
            line.UnitCost = this.GetUnitCost(picked.Id);
            line.ComponentDisplay = picked.Name;
            line.ComponentItemUnitId = picked.Id;

            this.RefreshBundleCostSummary();
        }

        /// <summary>
        /// Mirrors AddBundleLine for recipes, but no quantity is set. The line therefore counts for
        /// nothing in SyncRecipeCost until a positive Qty is entered.
        /// </summary>
        private void AddCompositionLine()
        {
            ItemEditorCompositionVm recipe =
                _compositionsGrid?.SelectedItem as ItemEditorCompositionVm;

            if (recipe == null)
            {
                this.AddComposition(ItemCompositionMode.Recipe);

                recipe = _compositionsGrid?.SelectedItem as ItemEditorCompositionVm;

                if (recipe == null)
                    return;
            }

            ItemEditorCompositionLineVm line = new ItemEditorCompositionLineVm
            {
                SortOrder = recipe.Lines.Count + 1
            };

            this.HookCompositionLineVm(line);

            recipe.Lines.Add(line);

            this.MarkDirtyUnlessSuppressed();

            _compositionLinesGrid.SelectedItem = line;

            this.PickCompositionLineComponent();
        }
        private void PickCompositionLineComponent()
        {
            // These grids are read without null checks, so this method expects the recipe section
            // to be built already.
            ItemEditorCompositionVm recipe = _compositionsGrid.SelectedItem as ItemEditorCompositionVm;
            ItemEditorCompositionLineVm line = _compositionLinesGrid.SelectedItem as ItemEditorCompositionLineVm;

            if (recipe == null || line == null) { this.ShowIssue("اختر سطر وصفة أولاً."); return; }

            ItemEditorLookupItem picked = this.ShowItemPicker();

            if (picked == null)
                return;

            line.UnitCost = this.GetUnitCost(picked.Id);
            line.ComponentDisplay = picked.Name;
            line.ComponentItemUnitId = picked.Id;

            // The purchase price is synced only when dirty marking is not suppressed, and is never
            // forced. In the suppressed case, only the summary and the button are updated.
            this.SyncRecipeCost(!_suppressDirty, false);
        }
        private ItemEditorLookupItem ShowItemPicker()
        {
            // The picker is a separate right-to-left window, shown as a modal dialog below. The
            // caller is blocked until it closes.
            Window win = new Window
            {
                Title = "اختيار مكوّن",
                Width = 560,
                Height = 480,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = FormKit.UiFont(),
                Background = FormKit.SoftBackgroundBrush()
            };

            DockPanel root = new DockPanel { Margin = new Thickness(12) };

            // DockPanel order decides the layout. The search field docks top and the button row
            // bottom, then the count hint docks top under the field. The grid is added last so it
            // fills what is left.
            FrameworkElement fld = FormKit.Field("ابحث بالاسم أو المعرف", out TextBox txt);
            DockPanel.SetDock(fld, Dock.Top);
            root.Children.Add(fld);

            System.Windows.Controls.StackPanel btnRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 10, 0, 0)
            };
            DockPanel.SetDock(btnRow, Dock.Bottom);

            Button ok = FormKit.ActionButton("اختيار", FormKit.PrimaryBrush(), Brushes.White, 100);
            Button cancel = FormKit.OutlineActionButton("إلغاء", 90);

            btnRow.Children.Add(ok);
            btnRow.Children.Add(CreateSpacer(8));

            btnRow.Children.Add(cancel);

            root.Children.Add(btnRow);

            TextBlock countHint = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                FontSize = 11.5,
                Margin = new Thickness(2, 0, 2, 6)
            };
            DockPanel.SetDock(countHint, Dock.Top);
            root.Children.Add(countHint);

            System.Windows.Controls.DataGrid grid = FormKit.MakeGrid();
            grid.IsReadOnly = true;
            FormKit.AddRoleColumn(grid, "الاسم", "Name", MelroliaColumnRole.PrimaryText, widthDip: 200);

            root.Children.Add(grid);

            // Each search replaces the grid's source with a new result set and shows the row count
            // above the grid.
            void reload()
            {
                var rows = SearchComponents(txt.Text ?? string.Empty);

                countHint.Text = $"{rows.Rows.Count} نتيجة";

                grid.ItemsSource = rows.DefaultView;
            }

            // Every keystroke stops and restarts this 350 ms timer, so the search runs once, after
            // typing pauses. The Tick handler stops the timer, so it never repeats on its own.
            DispatcherTimer debounce = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(350)
            };
            debounce.Tick += delegate
            {
                debounce.Stop();
                reload();
            };
            txt.TextChanged += delegate
            {
                debounce.Stop();
                debounce.Start();
            };
            // A double-click closes the dialog with a true result even when no row is selected. In
            // that case the selection check after the dialog returns null.
            grid.MouseDoubleClick += delegate { win.DialogResult = true; win.Close(); };
            // The OK button does nothing until a row is selected.
            ok.Click += delegate { if (grid.SelectedItem == null) { return; } win.DialogResult = true; win.Close(); };
            cancel.Click += delegate { win.DialogResult = false; win.Close(); };
            // This first load searches with an empty text, so the list is filled before the user
            // types anything.
            reload();

            win.Content = root;

            if (win.ShowDialog() != true)
                return null;

            if (!(grid.SelectedItem is DataRowView dv))
                return null;

            // The returned Id comes from the row's ItemUnitId column and falls back to 0, and the
            // Name falls back to empty. Callers compare this Id with unit ids.
            return new ItemEditorLookupItem
            {
                Id = FormKit.SafeInt(dv, "ItemUnitId", 0),
                Name = FormKit.SafeStr(dv, "Name", "")
            };
        }
        private UIElement BuildScaleSection()
        {
            StackPanel stack = new StackPanel();

            StackPanel bar = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 6)
            };

            // One handler object, with this control as its Owner, serves both the add and the
            // remove buttons.
            ScaleGridHandlers scaleHandlers = new ScaleGridHandlers { Owner = this };
            Button btnAddScale = FormKit.OutlineActionButton("إضافة مستوى تسعير", 140);
            btnAddScale.Click += scaleHandlers.OnAddScaleClick;

            Button btnDelScale = FormKit.OutlineActionButton("حذف المحدد", 140, danger: true);
            btnDelScale.Click += scaleHandlers.OnRemoveScaleClick;

            bar.Children.Add(btnAddScale);
            bar.Children.Add(CreateSpacer(8));

            bar.Children.Add(btnDelScale);

            stack.Children.Add(bar);

            _scaleGrid = FormKit.MakeGrid();
            _scaleGrid.IsReadOnly = false;
            _scaleGrid.CanUserAddRows = false;
            _scaleGrid.MinHeight = 90;
            _scaleGrid.MaxHeight = 180;
            // The scale grid edits _scaleRows in place and blocks the grid's own new-row line, so
            // rows are added only through the add button.
            _scaleGrid.ItemsSource = _scaleRows;

            // The unit column stores the chosen unit's ItemUnitId in the row's UnitLevelId and
            // shows the unit's Name. Its choices come from _unitRowsLookup.
            DataGridComboBoxColumn unitCol = new DataGridComboBoxColumn
            {
                Header = "الوحدة",
                SelectedValueBinding = new Binding("UnitLevelId")
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                SelectedValuePath = "ItemUnitId",
                DisplayMemberPath = "Name",
                Width = 160,
                ItemsSource = _unitRowsLookup
            };

            _scaleGrid.Columns.Add(unitCol);

            // The pricing-profile column stores the chosen item's Id in PricingProfileId. No
            // choices are given to it here.
            DataGridComboBoxColumn profCol = new DataGridComboBoxColumn
            {
                Header = "الجهة المسعّرة",
                SelectedValueBinding = new Binding("PricingProfileId")
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                SelectedValuePath = "Id",
                DisplayMemberPath = "Name",
                Width = 160
            };

            _scaleGrid.Columns.Add(profCol);
            FormKit.AddColumn(_scaleGrid, "الباركود", "Barcode", 90, isReadOnly: false, isNumeric: true);
            FormKit.AddRoleColumn(_scaleGrid, "الاسم", "PriceName", MelroliaColumnRole.PrimaryText, 140, null, true);

            // The four flag columns are built from one list of header and property pairs. Each
            // writes its row's value as soon as it is ticked.
            foreach ((string Head, string Path) flagCol in new[]
                     {
                         ("أساسي", "IsBasic"),
                         ("إضافي", "IsAdditional"),
                         ("حد أدنى", "IsMinimum"),
                         ("حد أقصى", "IsMaximum")
                     })
            {
                _scaleGrid.Columns.Add(new DataGridCheckBoxColumn
                {
                    Header = flagCol.Head,
                    Binding = new Binding(flagCol.Path)
                    {
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    },
                    Width = 90
                });
            }

            // Once the grid is loaded, the combo editor styles are applied again on every scroll,
            // so rows brought into view get them too. If no inner Grid or ScrollViewer is found,
            // no scroll hook is added.
            _scaleGrid.Loaded += delegate
            {
                Grid g = FormKit.FindVisualChild<Grid>(_scaleGrid);

                System.Windows.Controls.ScrollViewer sv =
                    g == null ? null : FormKit.GetScrollViewer(g);

                if (sv != null)
                {
                    sv.ScrollChanged += delegate
                    {
                        ApplyComboEditorStyles(_scaleGrid);
                    };
                }
            };

            ApplyComboEditorStyles(_scaleGrid);
            stack.Children.Add(_scaleGrid);

            // The hint starts empty. It is kept in a field so other code can set its text later.
            _scaleUnavailableHint = new TextBlock
            {
                Text = string.Empty,
                Foreground = FormKit.MutedBrush(),
                FontSize = 11.5,
                Margin = new Thickness(2, 6, 2, 0)
            };
            stack.Children.Add(_scaleUnavailableHint);

            _scaleCard = CreateSectionCard("مستويات التسعير", stack);

            return _scaleCard;
        }

        private UIElement BuildPharmacySection()
        {
            StackPanel stack = new StackPanel();

            _phEnabled = FormKit.Check("مفعّل كخصائص مقياس دوائي");
            stack.Children.Add(_phEnabled);

            Grid grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };

            // The fields sit on a grid of three equal-width columns and five rows.
            for (int i = 0; i < 3; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            for (int r = 0; r < 5; r++)
                grid.RowDefinitions.Add(new RowDefinition());

            // Places one field at a given row and column, with an optional column span, and adds
            // it to the grid.
            void PlaceInGrid(FrameworkElement element, int row, int column, int span = 1)
            {
                Grid.SetRow(element, row);
                Grid.SetColumn(element, column);
                Grid.SetColumnSpan(element, span);
                grid.Children.Add(element);
            }

            PlaceInGrid(FormKit.Field("الاسم العلمي", out _phScientific), 0, 0);

            PlaceInGrid(FormKit.Field("المادة الفعالة", out _phIngredient), 0, 1);
            PlaceInGrid(FormKit.Field("التركيز", out _phConcentration), 0, 2);
            PlaceInGrid(FormKit.Field("بدائل/مرادفات", out _phAlternatives), 1, 0);
            PlaceInGrid(FormKit.Field("الجرعة القياسية", out _phDosage), 1, 1);
            PlaceInGrid(FormKit.Field("الشركة المصنعة", out _phManufacturer), 1, 2);
            PlaceInGrid(FormKit.Field("الشركة المستوردة", out _phCompany), 2, 0);
            PlaceInGrid(FormKit.Field("الشكل الصيدلي", out _phForm), 2, 1);
            PlaceInGrid(FormKit.Field("الفئة الدوائية", out _phCategory), 2, 2);
            // The storage field spans two columns, next to the alert-days field. The notes field
            // spans all three columns of the last row.
            PlaceInGrid(FormKit.Field("شروط الحفظ", out _phStorage), 3, 0, 2);
            PlaceInGrid(FormKit.NumberField("تنبيه انتهاء (يوم)", out _phAlertDays), 3, 2);
            PlaceInGrid(FormKit.Field("ملاحظات", out _phNotes), 4, 0, 3);

            stack.Children.Add(grid);

            StackPanel flagsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(4, 6, 4, 0) };
            _phPrescription = FormKit.Check("يحتاج وصفة");
            _phControlled = FormKit.Check("مراقب");
            _phCold = FormKit.Check("يحفظ بالبراد");
            flagsPanel.Children.Add(_phPrescription);
            flagsPanel.Children.Add(CreateSpacer(18));
            flagsPanel.Children.Add(_phControlled);
            flagsPanel.Children.Add(CreateSpacer(18));
            flagsPanel.Children.Add(_phCold);
            stack.Children.Add(flagsPanel);

            TextBlock hint = new TextBlock
            {
                Text = "اضبط المواصفات والجرعة ليسترشد بها مساعد الصرف والتوافق.",
                Foreground = FormKit.MutedBrush(),
                FontSize = 11.5,
                Margin = new Thickness(4, 6, 4, 0)
            };
            stack.Children.Add(hint);

            _pharmacyCard = CreateSectionCard("بيانات الدواء الصيدلانية", stack);

            return _pharmacyCard;
        }
        private UIElement BuildImageSection()
        {
            System.Windows.Controls.StackPanel inner = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };

            // The preview is a fixed 96-by-96 box. Stretch.Uniform scales the image to fit without
            // changing its proportions.
            _imagePreview = new System.Windows.Controls.Image
            {
                Width = 96,
                Height = 96,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 12, 0)
            };
            inner.Children.Add(_imagePreview);

            StackPanel buttons = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Button btnImport = FormKit.OutlineActionButton("استيراد من الجهاز", 130);
            btnImport.Click += this.OnImportImageClick;
            Button btnClear = FormKit.OutlineActionButton("حذف", 130, danger: true);
            btnClear.Click += this.OnDeleteImageClick;
            _imageHint = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                FontSize = 11.5,
                Margin = new Thickness(0, 8, 0, 0),
                Text = "النسخ والتوليد، ولصق صورة من الحافظة، وإعادة تحميل الأيقونة."
            };
            buttons.Children.Add(btnImport);
            buttons.Children.Add(new Border { Height = 8 });
            buttons.Children.Add(btnClear);
            buttons.Children.Add(_imageHint);

            inner.Children.Add(buttons);

            return CreateSectionCard("صورة الصنف", inner);
        }

        public void UpdateEditability()
        {
            // When CurrentPermission is null, every permission test below is false, so the editor
            // becomes fully read-only and the New and Save buttons are disabled.
            _btnNew.IsEnabled = CurrentPermission != null && CurrentPermission.CanAdd;
            // Without CanViewCost, the purchase-price column is hidden.
            if (_colPurPrice != null) { _colPurPrice.Visibility = ((CurrentPermission != null && CurrentPermission.CanViewCost) ? Visibility.Visible : Visibility.Collapsed); }
            bool canChangePrice = CurrentPermission != null && CurrentPermission.CanChangePrice;
            // Text columns bound to PurPrice, or to a path that starts with Mult, are locked
            // without CanChangePrice. A grid-level read-only setting further down still overrides
            // them.
            foreach (DataGridTextColumn column in _unitsGrid.Columns.OfType<DataGridTextColumn>())
            {
                string bindingPath = ((column.Binding as Binding)?.Path?.Path ?? string.Empty);
                if (bindingPath.StartsWith("Mult", StringComparison.Ordinal) || string.Equals(bindingPath, "PurPrice", StringComparison.Ordinal)) { column.IsReadOnly = !canChangePrice; }
            }
            bool canAddOrEdit = CurrentPermission != null && (CurrentPermission.CanAdd || CurrentPermission.CanEdit);
            // Every grid becomes read-only unless the user can either add or edit.
            _unitsGrid.IsReadOnly = !canAddOrEdit; _storesGrid.IsReadOnly = !canAddOrEdit;
            if (_bundlesGrid != null) { _bundlesGrid.IsReadOnly = !canAddOrEdit; }
            if (_bundleLinesGrid != null) { _bundleLinesGrid.IsReadOnly = !canAddOrEdit; }
            if (_compositionsGrid != null) { _compositionsGrid.IsReadOnly = !canAddOrEdit; }
            if (_compositionLinesGrid != null) { _compositionLinesGrid.IsReadOnly = !canAddOrEdit; }
            if (_scaleGrid != null) { _scaleGrid.IsReadOnly = !canAddOrEdit; }
            if (_bundlesGrid != null)
            {
                foreach (DataGridTextColumn column in _bundlesGrid.Columns.OfType<DataGridTextColumn>())
                {
                    // A bundle's OutputQty column needs both price-change rights and add-or-edit
                    // rights.
                    if (string.Equals((column.Binding as Binding)?.Path?.Path ?? string.Empty, "OutputQty", StringComparison.Ordinal)) { column.IsReadOnly = (!canChangePrice || !canAddOrEdit); }
                }
            }
            if (_btnPercent != null) { _btnPercent.IsEnabled = (canChangePrice && canAddOrEdit); }
            // SetInputsEditable gets the same three rights: changing prices, viewing cost, and
            // adding or editing.
            SetInputsEditable(canChangePrice, CurrentPermission != null && CurrentPermission.CanViewCost, canAddOrEdit);
            UpdateSaveEnabled();
        }
        private void UpdateSaveEnabled()
        {
            // A new item needs CanAdd to be saved, and an existing item needs CanEdit.
            _btnSave.IsEnabled = CurrentPermission != null && (_isNewItem ? CurrentPermission.CanAdd : CurrentPermission.CanEdit);
        }

        /// <summary>
        /// The lookup sources and pricing percents are reloaded and the item list is refreshed. The
        /// tracker is then reset before StartNewItem opens a blank item.
        /// </summary>
        public void ResetAll() { LoadLookupSources(); LoadPricingPercents(); RefreshItemsList(); _tracker.Reset(); StartNewItem(); }
    }
}
