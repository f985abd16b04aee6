/*
 * Builds the bundle and recipe tabs of the item editor and keeps their headers, dirty state and
 * bundle cost summary up to date. Each tab builder stacks a hint card, add and delete buttons, a
 * grid of compositions bound to a filtered view, line buttons and a grid for component lines. Cost
 * columns and summary cards are added only when CurrentPermission allows cost viewing. The
 * builders store the grids and summary text blocks in fields, and the refresh methods read those
 * fields. HookCompositionVm wires change callbacks so edits mark the tracker dirty and recount the
 * tab headers. GetUnitCost and RefreshBundleCostSummary turn unit prices and component lines into
 * the cost, price and margin text.
 */
#nullable enable

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppClasses.SystemTools;
using MySql.Data.MySqlClient;

namespace ItemEditor
{
    internal sealed partial class ItemEditorControl : UserControl
    {
        /// <summary>
        /// Builds the bundles tab and assigns _bundlesGrid, _bundleLinesGrid and, with cost
        /// permission, _bundleCostSummaryText and _bundleCostSummaryCard, which
        /// RefreshBundleCostSummary reads later.
        /// </summary>
        private UIElement BuildBundlesTab()
        {
            // Runs before _bundlesView and _unitRowsLookup are bound below, so the views are ready
            // before any grid uses them.
            EnsureFilteredViews();
            StackPanel stack = new StackPanel();

            Border hintCard = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(254, 249, 195)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(253, 224, 71)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 8),
                Child = new TextBlock
                {
                    Text = "يمكن تثبيت كمية الباقة أو منعها من التعديل لاحقاً حسب إعداد الصنف نفسه.",
                    FontSize = 11.8,
                    Foreground = new SolidColorBrush(Color.FromRgb(113, 63, 18)),
                    TextWrapping = TextWrapping.Wrap
                }
            };

            stack.Children.Add(hintCard);

            StackPanel topButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 6)
            };

            // Both top buttons act on whole bundles, while the line buttons further down act on
            // the components of a bundle.
            Button btnAdd = FormKit.ActionButton("إضافة صنف مركب (باقة)", FormKit.PrimaryBrush(), Brushes.White, 165);
            btnAdd.Height = 32;
            btnAdd.Click += OnAddBundleClick;

            Button btnRemove = FormKit.OutlineActionButton("حذف المحدد", 140, danger: true);
            btnRemove.Height = 32;
            btnRemove.Click += OnDeleteBundleClick;

            topButtons.Children.Add(btnAdd);
            topButtons.Children.Add(CreateSpacer(8));
            topButtons.Children.Add(btnRemove);
            stack.Children.Add(topButtons);

            // Editable, but CanUserAddRows is false, so new bundles come only through the add
            // button handler and never from a blank grid row.
            _bundlesGrid = FormKit.MakeGrid();
            _bundlesGrid.IsReadOnly = false;
            _bundlesGrid.CanUserAddRows = false;
            _bundlesGrid.MinHeight = 95;
            _bundlesGrid.MaxHeight = 165;
            _bundlesGrid.ItemsSource = _bundlesView;

            // The combo column writes the Id of the chosen lookup row into ParentItemUnitId and
            // shows its Name. PropertyChanged pushes the value as soon as it is picked, rather
            // than waiting for the cell edit to commit.
            DataGridComboBoxColumn colBundleUnit = new DataGridComboBoxColumn
            {
                Header = "وحدة الباقة",
                SelectedValueBinding = new Binding(nameof(ItemEditorCompositionVm.ParentItemUnitId))
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                SelectedValuePath = "Id",
                DisplayMemberPath = "Name",
                Width = 155,
                ItemsSource = _unitRowsLookup
            };
            _bundlesGrid.Columns.Add(colBundleUnit);

            // Bound by the string path "Name" rather than nameof, so the compiler does not check
            // this binding if the property is renamed.
            FormKit.AddRoleColumn(_bundlesGrid, "Name", "اسم الباقة", DaqiqColumnRole.PrimaryText, 195);
            FormKit.AddColumn(_bundlesGrid, nameof(ItemEditorCompositionVm.SaleVariantBarcode), "باركود الباقة", 140, locked: false, allowZero: true, allowNegative: false);
            FormKit.AddRoleColumn(_bundlesGrid, nameof(ItemEditorCompositionVm.BundleSalePrice), "سعر بيع الباقة", DaqiqColumnRole.Number, 130, "n2");
            FormKit.AddRoleColumn(_bundlesGrid, nameof(ItemEditorCompositionVm.BundleNote), "ملاحظة", DaqiqColumnRole.Description, 145);

            _bundlesGrid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "نشطة",
                Binding = new Binding(nameof(ItemEditorCompositionVm.IsActive))
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = 65
            });

            // Selection changes drive the handler for the selected bundle, and
            // RefreshBundleCostSummary prefers the selected row when it picks a bundle.
            _bundlesGrid.SelectionChanged += OnBundleSelectionChanged;
            // Applied after every column has been added, so the combo column defined above
            // receives the editor styles.
            ApplyComboEditorStyles(_bundlesGrid);
            stack.Children.Add(_bundlesGrid);

            StackPanel bundleLinesButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 6)
            };

            Button btnAddBundleItem = FormKit.OutlineActionButton("إضافة صنف لمكونات الباقة", 180);
            btnAddBundleItem.Height = 31;
            btnAddBundleItem.Click += OnBundleLineAddClick;

            // The quick-item button is wired to OnBundleLineEditClick, not to an add handler.
            Button btnAddBundleQuickItem = FormKit.OutlineActionButton("إضافة صنف سريع", 145);
            btnAddBundleQuickItem.Height = 31;
            btnAddBundleQuickItem.Click += OnBundleLineEditClick;

            Button btnRemoveBundleItem = FormKit.OutlineActionButton("حذف المحدد", 110, danger: true);
            btnRemoveBundleItem.Height = 31;
            btnRemoveBundleItem.Click += OnBundleLineDeleteClick;

            bundleLinesButtons.Children.Add(btnAddBundleItem);
            bundleLinesButtons.Children.Add(CreateSpacer(8));
            bundleLinesButtons.Children.Add(btnAddBundleQuickItem);
            bundleLinesButtons.Children.Add(CreateSpacer(8));
            bundleLinesButtons.Children.Add(btnRemoveBundleItem);
            stack.Children.Add(bundleLinesButtons);

            // This method assigns no ItemsSource to the lines grid.
            _bundleLinesGrid = FormKit.MakeGrid();
            _bundleLinesGrid.IsReadOnly = false;
            _bundleLinesGrid.CanUserAddRows = false;
            _bundleLinesGrid.MinHeight = 105;
            _bundleLinesGrid.MaxHeight = 210;

            // The trailing false is passed only for the component display column, which shows the
            // component name rather than an editable quantity.
            FormKit.AddRoleColumn(_bundleLinesGrid, nameof(ItemEditorCompositionLineVm.ComponentDisplay), "المكون", DaqiqColumnRole.PrimaryText, 220, null, false);
            FormKit.AddRoleColumn(_bundleLinesGrid, nameof(ItemEditorCompositionLineVm.Qty), "كمية المكون", DaqiqColumnRole.Number, 90, "n2");
            // In this grid the optional-item column comes before the cost columns. The recipe
            // lines grid puts it after them, so column positions differ between the two line
            // grids.
            _bundleLinesGrid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "عنصر اختياري؟",
                Binding = new Binding(nameof(ItemEditorCompositionLineVm.IsFree))
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = 105
            });

            // Cost columns exist only when CurrentPermission is non-null and CanViewCost is true, so the column
            // set and positions differ by permission. Code that indexes columns by position must
            // not assume they are present.
            if (CurrentPermission != null && CurrentPermission.CanViewCost)
            {
                FormKit.AddRoleColumn(_bundleLinesGrid, nameof(ItemEditorCompositionLineVm.UnitCost), "تكلفة المكون", DaqiqColumnRole.Number, 100, "n2", locked: false);
                FormKit.AddRoleColumn(_bundleLinesGrid, nameof(ItemEditorCompositionLineVm.LineTotalCost), "إجمالي التكلفة", DaqiqColumnRole.Number, 115, "n2", locked: false);
            }

            FormKit.AddRoleColumn(_bundleLinesGrid, nameof(ItemEditorCompositionLineVm.Notes), "ملاحظات", DaqiqColumnRole.Description, 150);

            stack.Children.Add(_bundleLinesGrid);

            // When cost permission is absent, _bundleCostSummaryText is not created here, and
            // RefreshBundleCostSummary returns at once on that null field.
            if (CurrentPermission != null && CurrentPermission.CanViewCost)
            {
                // Placeholder with three figures. RefreshBundleCostSummary replaces it with five
                // figures, adding the sale price and the margin.
                _bundleCostSummaryText = new TextBlock
                {
                    Text = "التكلفة: 0.00  |  إجمالي المكونات: 0.00  |  إجمالي تكلفة الباقة: 0.00",
                    FontSize = 12,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52)),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };

                _bundleCostSummaryCard = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(240, 253, 244)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(187, 247, 208)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 8, 0, 2),
                    Child = _bundleCostSummaryText
                };

                stack.Children.Add(_bundleCostSummaryCard);
            }

            return CreateSectionCard("سطور مكونات الباقات (الصناديق)", stack);
        }

        /// <summary>
        /// Builds the recipes tab in the same shape as the bundles tab. It also stores the finished
        /// card in _compositionsCard and, with cost permission, creates the sync button and the
        /// recipe cost summary.
        /// </summary>
        private UIElement BuildCompositionsTab()
        {
            EnsureFilteredViews();
            StackPanel stack = new StackPanel();
            // Read once per build, so the hint text, the name column header and the card title
            // reflect the business type at the time this tab is built.
            bool isRestaurant = DaqiqBusinessTypeService.IsRestaurantSaleModesVisible();

            Border hintCard = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(191, 219, 254)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 8),
                Child = new TextBlock
                {
                    Text = isRestaurant
                        ? "هذه الأنواع تخص قسم المطاعم وقوائم الأطباق. يمكن أن تكون كل وصفة مسودة طبخ، طبق مباع، أو وجبة."
                        : "هذه الأنواع تخص قسم المطاعم. يمكن أن تكون كل وصفة مسودة طبخ، طبق مباع، أو وجبة.",
                    FontSize = 11.8,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 138)),
                    TextWrapping = TextWrapping.Wrap
                }
            };

            stack.Children.Add(hintCard);

            StackPanel topButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 6)
            };

            Button btnAdd = FormKit.ActionButton("إضافة طبق / وجبة", FormKit.PrimaryBrush(), Brushes.White, 175);
            btnAdd.Height = 32;
            btnAdd.Click += OnAddRecipeClick;

            Button btnRemove = FormKit.OutlineActionButton("حذف المحدد", 145, danger: true);
            btnRemove.Height = 32;
            btnRemove.Click += OnDeleteRecipeClick;

            topButtons.Children.Add(btnAdd);
            topButtons.Children.Add(CreateSpacer(8));
            topButtons.Children.Add(btnRemove);
            stack.Children.Add(topButtons);

            _compositionsGrid = FormKit.MakeGrid();
            _compositionsGrid.IsReadOnly = false;
            _compositionsGrid.CanUserAddRows = false;
            _compositionsGrid.MinHeight = 90;
            _compositionsGrid.MaxHeight = 155;
            // Bound to _recipesView, and the bundles grid to _bundlesView, both prepared by
            // EnsureFilteredViews.
            _compositionsGrid.ItemsSource = _recipesView;

            // Same unit lookup and binding as the bundle unit column: the chosen row's Id is
            // written into ParentItemUnitId.
            DataGridComboBoxColumn colOuterUnit = new DataGridComboBoxColumn
            {
                Header = "وحدة الخارجية",
                SelectedValueBinding = new Binding(nameof(ItemEditorCompositionVm.ParentItemUnitId))
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                SelectedValuePath = "Id",
                DisplayMemberPath = "Name",
                Width = 175,
                ItemsSource = _unitRowsLookup
            };
            _compositionsGrid.Columns.Add(colOuterUnit);

            FormKit.AddRoleColumn(_compositionsGrid, "Name", isRestaurant ? "اسم الطبق / الوصفة" : "اسم الوصفة", DaqiqColumnRole.PrimaryText, 220);
            FormKit.AddRoleColumn(_compositionsGrid, nameof(ItemEditorCompositionVm.SaleVariantBarcode), "باركود الوصفة", DaqiqColumnRole.Number, 110, "n2");

            var colActive = new DataGridCheckBoxColumn
            {
                Header = "نشطة",
                Binding = new Binding(nameof(ItemEditorCompositionVm.IsActive))
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = 70
            };
            _compositionsGrid.Columns.Add(colActive);

            _compositionsGrid.SelectionChanged += OnRecipeSelectionChanged;
            ApplyComboEditorStyles(_compositionsGrid);
            stack.Children.Add(_compositionsGrid);

            StackPanel recipeLinesButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 6)
            };

            Button btnAddRecipeItem = FormKit.OutlineActionButton("إضافة مكوّن / خامة", 180);
            btnAddRecipeItem.Height = 31;
            btnAddRecipeItem.Click += OnRecipeLineAddClick;

            Button btnAddRecipeQuickItem = FormKit.OutlineActionButton("إضافة صنف سريع", 130);
            btnAddRecipeQuickItem.Height = 31;
            btnAddRecipeQuickItem.Click += OnRecipeLineEditClick;

            Button btnRemoveRecipeItem = FormKit.OutlineActionButton("حذف المحدد", 105, danger: true);
            btnRemoveRecipeItem.Height = 31;
            btnRemoveRecipeItem.Click += OnRecipeLineRemoveClick;

            recipeLinesButtons.Children.Add(btnAddRecipeItem);
            recipeLinesButtons.Children.Add(CreateSpacer(8));
            recipeLinesButtons.Children.Add(btnAddRecipeQuickItem);
            recipeLinesButtons.Children.Add(CreateSpacer(8));
            recipeLinesButtons.Children.Add(btnRemoveRecipeItem);
            stack.Children.Add(recipeLinesButtons);

            // Recipe lines add a waste percentage column that bundle lines do not have.
            _compositionLinesGrid = FormKit.MakeGrid();
            _compositionLinesGrid.IsReadOnly = false;
            _compositionLinesGrid.CanUserAddRows = false;
            _compositionLinesGrid.MinHeight = 105;
            _compositionLinesGrid.MaxHeight = 210;

            FormKit.AddRoleColumn(_compositionLinesGrid, nameof(ItemEditorCompositionLineVm.ComponentDisplay), "المكوّن / الخامة", DaqiqColumnRole.PrimaryText, 200, null, false);
            FormKit.AddRoleColumn(_compositionLinesGrid, nameof(ItemEditorCompositionLineVm.Qty), "كمية المكون", DaqiqColumnRole.Number, 105, "n2");
            FormKit.AddRoleColumn(_compositionLinesGrid, nameof(ItemEditorCompositionLineVm.WastePct), "الهدر %", DaqiqColumnRole.Number, 85, "n2");

            // Same permission check as the bundles tab. Without it, this grid has no cost columns
            // and no summary card is built.
            if (CurrentPermission != null && CurrentPermission.CanViewCost)
            {
                FormKit.AddRoleColumn(_compositionLinesGrid, nameof(ItemEditorCompositionLineVm.UnitCost), "تكلفة المكون", DaqiqColumnRole.Number, 95, "n2", locked: false);
                FormKit.AddRoleColumn(_compositionLinesGrid, nameof(ItemEditorCompositionLineVm.LineTotalCost), "إجمالي التكلفة", DaqiqColumnRole.Number, 125, "n2", locked: false);
            }

            _compositionLinesGrid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "عنصر اختياري؟",
                Binding = new Binding(nameof(ItemEditorCompositionLineVm.IsFree))
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = 85
            });

            FormKit.AddRoleColumn(_compositionLinesGrid, nameof(ItemEditorCompositionLineVm.Notes), "ملاحظات", DaqiqColumnRole.Description, 140);

            stack.Children.Add(_compositionLinesGrid);

            if (CurrentPermission != null && CurrentPermission.CanViewCost)
            {
                // LastChildFill makes the summary text, added last, take the space left after the
                // button docked to the left.
                DockPanel recipeCostLine = new DockPanel { LastChildFill = true };

                _btnSyncRecipeCostNow = FormKit.OutlineActionButton("مزامنة التكلفة", 145);
                _btnSyncRecipeCostNow.Height = 28;
                _btnSyncRecipeCostNow.Margin = new Thickness(8, 0, 0, 0);
                // The sync button recalculates the recipe cost at once.
                _btnSyncRecipeCostNow.Click += OnSyncRecipeCostClick;
                DockPanel.SetDock(_btnSyncRecipeCostNow, Dock.Left);
                recipeCostLine.Children.Add(_btnSyncRecipeCostNow);

                _recipeCostSummaryText = new TextBlock
                {
                    Text = "تكلفة الوصفة الحالية: 0.00",
                    FontSize = 12,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 138)),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                recipeCostLine.Children.Add(_recipeCostSummaryText);

                _recipeCostSummaryCard = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(191, 219, 254)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 8, 0, 2),
                    Child = recipeCostLine
                };

                stack.Children.Add(_recipeCostSummaryCard);
            }

            // The card is kept in a field and also returned.
            _compositionsCard = CreateSectionCard(isRestaurant ? "الوصفات والأطباق وسطورها" : "الوصفات وسطورها", stack);
            return _compositionsCard;
        }

        /// <summary>
        /// While _suppressDirty is true, change callbacks never mark the tracker dirty. Any code
        /// that sets the flag has to clear it again, or later user edits will go unrecorded.
        /// </summary>
        private void MarkDirtyUnlessSuppressed()
        {
            if (!_suppressDirty)
            {
                _tracker.MarkDirty();
            }
        }

        /// <summary>
        /// Recounts compositions on every call. Any mode other than Recipe counts as a bundle. For
        /// example, two bundle entries and one Recipe entry give a bundles header showing 2 and a
        /// recipes header showing 1. A header field that is still null is skipped.
        /// </summary>
        private void RefreshTabHeaders()
        {
            int bundleCount = _compositionVms.Count(x => x.Mode != ItemCompositionMode.Recipe);
            int recipeCount = _compositionVms.Count(x => x.Mode == ItemCompositionMode.Recipe);
            // Chooses between the restaurant wording (recipes, dishes and meals) and the plain
            // recipes wording, the same check the recipes tab uses.
            bool restaurant = DaqiqBusinessTypeService.IsRestaurantSaleModesVisible();

            if (_tabBundlesHeaderTxt != null)
            {
                _tabBundlesHeaderTxt.Text = bundleCount > 0
                    ? $"صناديق مسجلة ({bundleCount})"
                    : "لا توجد صناديق";
            }

            if (_tabRecipesHeaderTxt != null)
            {
                _tabRecipesHeaderTxt.Text = restaurant
                    ? recipeCount > 0 ? $"وصفات وأطباق ووجبات ({recipeCount})" : "لا توجد وصفات أو أطباق"
                    : recipeCount > 0 ? $"وصفات مسجلة ({recipeCount})" : "لا توجد وصفات";
            }
        }

        /// <summary>
        /// Null input is ignored. Each composition change marks the tracker dirty, unless
        /// suppressed, and updates the tab counts.
        /// </summary>
        private void HookCompositionVm(ItemEditorCompositionVm? vm)
        {
            if (vm == null) { return; }

            // Assigned with =, not +=, so hooking the same view model again replaces the callback
            // instead of running it twice.
            vm.ChangedCallback = () =>
            {
                MarkDirtyUnlessSuppressed();
                RefreshTabHeaders();
            };

            // Only lines already in vm.Lines are hooked here. A line added later needs its own
            // HookCompositionLineVm call to get a callback.
            foreach (ItemEditorCompositionLineVm line in vm.Lines)
            {
                HookCompositionLineVm(line);
            }
        }

        private void HookCompositionLineVm(ItemEditorCompositionLineVm? line)
        {
            if (line == null) { return; }

            // A line change refreshes all grids. This callback does not call
            // MarkDirtyUnlessSuppressed itself.
            line.ChangedCallback = RefreshAllGrids;
        }

        /// <summary>
        /// Every path that cannot produce a cost returns 0: a non-positive id, CurrentPermission null or without
        /// CanViewCost, a service item type, or any exception from the query or cost service.
        /// Callers cannot tell an unknown cost from a true zero.
        /// </summary>
        private decimal GetUnitCost(int comp)
        {
            // Checked before any database access, so users without cost permission trigger no
            // query.
            if (comp <= 0 || CurrentPermission == null || !CurrentPermission.CanViewCost)
            {
                return 0m;
            }

            try
            {
                // A parameterised scalar lookup. A null result falls back to type 0 through the ??
                // operator.
                int compType = Convert.ToInt32(_db.ExecuteScalar(
                    "SELECT ItemType FROM items WHERE ItemID = @ID LIMIT 1;",
                    new MySqlParameter("@ID", comp))
                    ?? 0);

                // Service items carry no unit cost, so they return zero without calling the cost
                // service.
                if (ItemTypePolicy.IsService(compType))
                {
                    return 0m;
                }

                return DaqiqTraditionalCostService.ResolveUnitCost(comp, 0);
            }
            catch
            {
                return 0m;
            }
        }

        /// <summary>
        /// Writes the cost breakdown for one bundle into _bundleCostSummaryText. It does nothing
        /// when the text block was not built, which happens without cost permission.
        /// </summary>
        private void RefreshBundleCostSummary()
        {
            if (_bundleCostSummaryText == null)
            {
                return;
            }

            // Uses the selected row of the bundles grid when it is a composition view model.
            // Otherwise it falls back to the first non-recipe composition. With no bundle at all,
            // it shows the zero placeholder.
            ItemEditorCompositionVm? bundle = _bundlesGrid?.SelectedItem as ItemEditorCompositionVm
                ?? _compositionVms.FirstOrDefault(x => x.Mode != ItemCompositionMode.Recipe);
            if (bundle == null)
            {
                _bundleCostSummaryText.Text = "التكلفة: 0.00  |  إجمالي المكونات: 0.00  |  إجمالي تكلفة الباقة: 0.00";
                return;
            }

            // Matches the unit row whose ItemUnitId equals the bundle's ParentItemUnitId. Failing
            // that, it uses the factor-1 unit only if exactly one exists. For example, factors 1,
            // 6 and 12 with no id match select the factor-1 row, while two factor-1 rows give null
            // and a pack cost of 0.
            ItemEditorUnitRow? packUnit = _unitRows.FirstOrDefault(x => x.ItemUnitId == bundle.ParentItemUnitId)
                ?? (_unitRows.Count(x => x.UnitFactor == 1m) == 1
                    ? _unitRows.First(x => x.UnitFactor == 1m)
                    : null);

            // A negative PurPrice is clamped to 0. When the price is 0 and the unit has a positive
            // id, GetUnitCost is asked for a cost, and it can still return 0.
            decimal packUnitCost = packUnit != null ? Math.Max(0m, packUnit.PurPrice) : 0m;
            if (packUnitCost <= 0m && packUnit != null && packUnit.ItemUnitId > 0)
            {
                packUnitCost = GetUnitCost(packUnit.ItemUnitId);
            }

            decimal componentsTotal = 0m;
            // Lines that are null, or that have no component unit, a non-positive quantity or a
            // non-positive unit cost, add nothing. For example, lines of 2 × 3.50 and 1 × 0 give a
            // components total of 7.00.
            foreach (ItemEditorCompositionLineVm line in bundle.Lines)
            {
                if (line == null || line.ComponentItemUnitId <= 0 || line.Qty <= 0m || line.UnitCost <= 0m)
                {
                    continue;
                }

                componentsTotal += line.Qty * line.UnitCost;
            }

            // The pack unit cost plus the component total. For example, a pack of 5.00 plus
            // components of 7.00 gives 12.00.
            decimal totalBundleCost = packUnitCost + componentsTotal;
            // The bundle's own price wins when it is positive. Otherwise SalePrice1 of the pack
            // unit is used, or 0 when there is no pack unit.
            decimal salePrice = bundle.BundleSalePrice > 0m
                ? bundle.BundleSalePrice
                : packUnit?.SalePrice1 ?? 0m;
            // Despite the variable name, this is an amount, not a percentage. For example, a sale
            // price of 15.00 and a cost of 12.00 give a margin of 3.00, and a price below the cost
            // gives a negative value.
            decimal marginPercent = salePrice - totalBundleCost;

            // N2 formats each figure with two decimals in the current culture.
            _bundleCostSummaryText.Text = $"التكلفة: {packUnitCost:N2}  |  إجمالي المكونات: {componentsTotal:N2}  |  إجمالي الكلفة: {totalBundleCost:N2}"
                + $"  |  سعر الباقة: {salePrice:N2}  |  الهامش: {marginPercent:N2}";
        }
    }
}
