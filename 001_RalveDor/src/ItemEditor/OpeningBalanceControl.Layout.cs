/*
 * Builds the whole visual tree of the opening-balance control in one pass and returns it as a
 * five-row Grid: a header, a ribbon card of filters and actions, a status section, the ledger grid
 * card and a footer of totals and commands. The method stores the controls it creates in fields
 * (_year, _category, _txtQuickSearch, _totDebit, _save, _approve and others) so the other members
 * of the partial class can read and update them later. Most ribbon controls share one path:
 * selection, check and text changes all call ApplyRowFilter. Year and date changes go through
 * OnYearSelectionChangedAsync and LoadYearsCombo instead. Order matters in places: handlers are
 * attached after default values are set, and ConfigureLedgerGrid runs before _grid is placed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;

namespace ItemEditor
{
    internal sealed partial class OpeningBalanceControl : UserControl
    {
        /// <summary>
        /// Each call creates fresh controls and overwrites the shared fields, so the fields always
        /// point at the tree most recently returned. The rows are 0 header, 1 ribbon, 2 status, 3
        /// grid card and 4 footer; only row 3 takes the leftover height.
        /// </summary>
        private UIElement BuildContent()
        {
            var root = new Grid
            {
                Margin = new Thickness(12, 10, 12, 10)
            };
            root.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            root.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            root.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            // This star row absorbs whatever height the four Auto rows leave. MinHeight 150 keeps
            // the ledger visible when the window is short, even if the total then overflows.
            root.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = 150
            });
            // Footer (totals + save/approve) — isolated so its height is
            // explicit and is always on screen independently of the grid.
            root.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });

            // In the header, column 0 is star-sized for the title and badge, and column 1 is Auto
            // for the action buttons. The buttons therefore keep their full width at the far edge,
            // while the title area wraps or shrinks.
            var h = new Grid
            {
                Margin = new Thickness(2, 0, 2, 6)
            };
            h.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            h.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            var tlWrap = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            _title = new TextBlock
            {
                Text = GetTitleText(),
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush(),
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            tlWrap.Children.Add(_title);
            // A CornerRadius of 999 is far larger than half the badge height, so WPF clamps it and
            // the border becomes a pill with fully round ends.
            var statsBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // This text is only the initial caption of the account-count badge. Other members of
            // the class are expected to replace it through _lblTreeStatsBadge.
            _lblTreeStatsBadge = new TextBlock
            {
                Text = L.T("إجمالي عدد الحسابات: —"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105))
            };
            statsBadge.Child = _lblTreeStatsBadge;
            tlWrap.Children.Add(statsBadge);
            h.Children.Add(tlWrap);
            var topActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var btnInvTop = FormKit.OutlineActionButton(L.T("فتح قائمة الجرد السنوي"), width: 172, dangerFrame: false);
            btnInvTop.Height = 30;
            btnInvTop.Margin = new Thickness(0, 0, 6, 0);
            FormKit.Tooltip(btnInvTop, L.T("فتح قائمة الجرد السنوي (يفتح جرد سنة السجل المحددة في الفلاتر أدناه)."));
            // The handler reads _year when the button is clicked, not when it is built. It
            // therefore sees the combo box assigned further down, and whatever year is selected at
            // that moment.
            btnInvTop.Click += delegate (object o, RoutedEventArgs e)
            {
                try
                {
                    // The pattern match fails when nothing is selected, when the item is not a
                    // FiscalYearItem, or when its Id is zero or negative. In each of those cases
                    // the user gets an info message and no report opens.
                    if (!(_year.SelectedItem is FiscalYearItem picked) || picked.Id <= 0)
                    {
                        FormKit.Info(this, L.T("الفتح الافتتاحي"), L.T("اختر سنة لها سجل أولاً (أو اضغط «تحميل» بعد الاختيار)."));
                        return;
                    }
                    // The inventory schedule is the disclosure of that kind, opened for the picked
                    // year at its end date.
                    RalveDor.AppReports.Accounts.DisclosureReportLauncher.OpenDisclosure(RalveDor.AppReports.Accounts.DisclosureCatalogHelper.GetAll().Find(d => d.Kind == RalveDor.AppReports.Accounts.DisclosureReportKind.InventorySchedule), picked.Id, null, picked.EndDate, null, false, _owner);
                }
                catch (Exception ex)
                {
                    // Any exception from opening the report is shown as an error dialog with its
                    // message, instead of escaping the click event.
                    FormKit.ShowError(this, L.T("الرصيد الافتتاحي"), ex.Message);
                }
            };
            topActions.Children.Add(btnInvTop);
            var btnCmpTop = FormKit.OutlineActionButton(L.T("إظهار مقارنة بين تقدير النظام والواقع"), width: 108, dangerFrame: false);
            btnCmpTop.Height = 30;
            btnCmpTop.Margin = new Thickness(0, 0, 6, 0);
            FormKit.Tooltip(btnCmpTop, L.T("فتح شاشة مقارنة: القيمة الحالية مقابل تدقيق الجرد Real Audit."));
            btnCmpTop.Click += delegate (object o, RoutedEventArgs e)
            {
                try
                {
                    // The known-form name is passed together with _owner, so the opened screen is
                    // tied to the same owner window that hosts this control.
                    RalveDor.AppForms.Home.DaqiqNavigationBridge.OpenKnownForm(_owner, RalveDor.AppForms.Home.ConstNavigationNames.AssetReconciliation);
                }
                catch (Exception ex)
                {
                    FormKit.ShowError(this, L.T("الرصيد الافتتاحي"), ex.Message);
                }
            };
            topActions.Children.Add(btnCmpTop);
            var btnEditAssetsTop = FormKit.OutlineActionButton(L.T("تعديل الأصول الثابتة"), width: 112, dangerFrame: false);
            btnEditAssetsTop.Height = 30;
            // Because it is not focusable, clicking this button does not take keyboard focus from
            // the control that currently holds it, such as a grid cell being edited.
            btnEditAssetsTop.Focusable = false;
            btnEditAssetsTop.Click += OpenFixedAssetsMasterDataFromOpeningHost;
            topActions.Children.Add(btnEditAssetsTop);
            Grid.SetColumn(topActions, 1);
            h.Children.Add(topActions);
            Grid.SetRow(h, 0);
            root.Children.Add(h);

            var ribbon = new StackPanel();
            _year = new ComboBox
            {
                Width = 165,
                Height = 31,
                FontFamily = FormKit.UiFont(),
                BorderBrush = FormKit.LineBrush(),
                Background = Brushes.White,
                Padding = new Thickness(6, 3, 6, 3),
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            // The year combo box starts empty here. Its items come from LoadYearsCombo, and each
            // selection change goes to OnYearSelectionChangedAsync.
            _year.SelectionChanged += OnYearSelectionChangedAsync;
            asOfPicker = new DaqiqDatePicker
            {
                Width = 126,
                Height = 31,
                FontFamily = FormKit.UiFont(),
                BorderBrush = FormKit.LineBrush(),
                Background = Brushes.White
            };
            // A new as-of date reloads the year list. If that reload changes the selected year,
            // SelectionChanged fires and OnYearSelectionChangedAsync runs as well.
            asOfPicker.SelectedDateChanged += delegate
            {
                LoadYearsCombo();
            };
            _category = new ComboBox
            {
                Width = 128,
                Height = 31,
                FontFamily = FormKit.UiFont(),
                BorderBrush = FormKit.LineBrush(),
                Background = Brushes.White,
                Padding = new Thickness(6, 3, 6, 3),
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            // The default index is set before the SelectionChanged handler is attached, so filling
            // the combo box during construction does not trigger ApplyRowFilter.
            foreach (var c in CategoryCaptions)
                _category.Items.Add(c);
            _category.SelectedIndex = 0;
            _category.SelectionChanged += delegate
            {
                ApplyRowFilter();
            };
            // The width passed here is 0, so MinWidth 96 sets the real lower bound and the caption
            // can widen the button beyond it.
            _load = FormKit.OutlineActionButton(L.T("تحميل"), 0, dangerFrame: false);
            _load.MinWidth = 96;
            _load.Height = 31;
            _load.Margin = new Thickness(0, 2, 10, 2);
            _load.ToolTip = L.T("تحميل الأرصدة المسجلة للسنة والتاريخ المختارين");
            _load.Click += OnLoadClickAsync;

            // خانة بحث سريع ذكية
            var searchGrid = new Grid { MinWidth = 250, Width = 295, Margin = new Thickness(0, 2, 10, 2), VerticalAlignment = VerticalAlignment.Center };
            // The text box and the placeholder below share the single cell of searchGrid, so the
            // placeholder is drawn over the box. IsHitTestVisible=false on the placeholder lets
            // clicks reach the text box underneath.
            _txtQuickSearch = new System.Windows.Controls.TextBox
            {
                Height = 31,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(8, 2, 8, 2),
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1)
            };
            RalveDor.AppForms.WpfNative.MelroliaDirtyTracker.SetIgnore(_txtQuickSearch, true); // خانة بحث سريع — لا تُحسب تعديلاً غير محفوظ
            FormKit.Tooltip(_txtQuickSearch, L.T("بحث فوري"));
            // عنصر Placeholder مرسوم يدوياً بجانب التحرير ليحترم اتجاه RTL تلقائياً
            var searchPlaceholder = new System.Windows.Controls.TextBlock
            {
                Text = L.T("بحث"),
                FontSize = 11.4,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0),
                IsHitTestVisible = false
            };
            // Every keystroke refilters the rows immediately, with no delay. The placeholder shows
            // only while the text is null or empty, so a query made only of spaces still hides it.
            _txtQuickSearch.TextChanged += delegate (object rtxtSearch, TextChangedEventArgs r2)
            {
                if (!string.IsNullOrEmpty(_txtQuickSearch.Text))
                {
                    searchPlaceholder.Visibility = Visibility.Collapsed;
                }
                else
                {
                    searchPlaceholder.Visibility = Visibility.Visible;
                }
                ApplyRowFilter();
            };

            // Enter moves focus into the ledger grid. Marking the key as handled stops it from
            // travelling further, for example to a default button.
            _txtQuickSearch.KeyDown += delegate (object rtxtSearch, System.Windows.Input.KeyEventArgs r2)
            {
                if (r2.Key == System.Windows.Input.Key.Enter)
                {
                    _grid.Focus();
                    r2.Handled = true;
                }
            };
            searchGrid.Children.Add(_txtQuickSearch);
            searchGrid.Children.Add(searchPlaceholder);
            // _rowCount has no text at build time. It sits at the end of the filter strip so a
            // visible-row count can be written into it later.
            _rowCount = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 2, 0, 2),
                TextAlignment = TextAlignment.Left
            };
            // A WrapPanel lets the year, date, category, load, search and count items flow onto
            // extra lines when the ribbon is narrower than their combined width.
            var grp1Stack = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            grp1Stack.Children.Add(BuildLabeledField(L.T("السنة الجديدة"), _year));
            grp1Stack.Children.Add(BuildLabeledField(L.T("التاريخ"), asOfPicker));
            grp1Stack.Children.Add(BuildLabeledField(L.T("التصنيف"), _category));
            grp1Stack.Children.Add(_load);
            grp1Stack.Children.Add(searchGrid);
            grp1Stack.Children.Add(_rowCount);
            ribbon.Children.Add(grp1Stack);

            // IsChecked is set to true before the Checked handler is attached, so the default
            // state does not trigger ApplyRowFilter during construction. The grid starts filtered
            // to child accounts only.
            _hideMain = BuildCheckBox(L.T("إخفاء التجميعات والأبواب الرئيسية (عرض الحسابات الفرعية فقط)"), L.T("إخفاء الحسابات الأبوية كالتجميعات والأصول والالتزامات، ويعرض الحسابات الداخلية النشطة فقط."));
            _hideMain.IsChecked = true;
            _hideMain.Checked += delegate
            {
                ApplyRowFilter();
            };
            _hideMain.Unchecked += delegate
            {
                ApplyRowFilter();
            };

            // This box starts unchecked, so all rows that pass the other filters are visible until
            // the user turns it on. Both its Checked and Unchecked events lead to ApplyRowFilter.
            _chkAffectedOnly = BuildCheckBox(L.T("عرض الحسابات المتأثرة فقط"), L.T("إخفاء الحسابات التي لم يُدخل لها رصيداً ولم تُثقل مجاميع تفريعاتها."));
            _chkAffectedOnly.Checked += delegate
            {
                ApplyRowFilter();
            };
            _chkAffectedOnly.Unchecked += delegate
            {
                ApplyRowFilter();
            };

            // كلاهما في سطر واحد مستقل عن شريط الأزرار الرئيسي
            var checkboxesRow = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            checkboxesRow.Children.Add(_hideMain);
            checkboxesRow.Children.Add(_chkAffectedOnly);
            var chkHint = new TextBlock
            {
                Text = L.T("الخيارات تنطبق على الرصيد الظاهر في الجدول."),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 2, 0, 2)
            };
            checkboxesRow.Children.Add(chkHint);
            ribbon.Children.Add(checkboxesRow);

            // سطر الأزرار الأساسية
            var row1 = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 6, 0, 0)
            };

            // مجموعة (كشف/قوالب)
            _btnExportTemplate = FormKit.ActionButton(L.T("تصدير كشف"), new SolidColorBrush(Color.FromRgb(5, 150, 105)), Brushes.White, 148);
            _btnExportTemplate.Height = 29;
            _btnExportTemplate.FontSize = 11.5;
            _btnExportTemplate.Margin = new Thickness(0, 0, 6, 2);
            FormKit.Tooltip(_btnExportTemplate, L.T("تصدير كشف/قالب Excel للأرصدة"));
            _btnExportTemplate.Click += delegate { ExportTemplate(); };

            _btnImportTemplate = FormKit.ActionButton(L.T("استيراد كشف"), new SolidColorBrush(Color.FromRgb(14, 116, 144)), Brushes.White, 148);
            _btnImportTemplate.Height = 29;
            _btnImportTemplate.FontSize = 11.5;
            _btnImportTemplate.Margin = new Thickness(0, 0, 6, 2);
            FormKit.Tooltip(_btnImportTemplate, L.T("استيراد كشف/قالب Excel للأرصدة"));
            _btnImportTemplate.Click += delegate { ImportTemplate(); };

            // This ribbon button and the footer _paste button both call OnPasteClick, which gives
            // two entry points to the same paste action.
            _btnPasteExcelTop = FormKit.ActionButton(L.T("لصق من Excel"), FormKit.PrimaryBrush(), Brushes.White, 162);
            _btnPasteExcelTop.Height = 29;
            _btnPasteExcelTop.FontSize = 11.5;
            _btnPasteExcelTop.Margin = new Thickness(0, 0, 6, 2);
            FormKit.Tooltip(_btnPasteExcelTop, L.T("لصق الأرصدة مباشرة من Excel"));
            _btnPasteExcelTop.Click += OnPasteClick;

            _btnPlugBalance = FormKit.ActionButton(L.T("سد الفرق للموازنة"), new SolidColorBrush(Color.FromRgb(124, 58, 237)), Brushes.White, 156);
            _btnPlugBalance.Height = 29;
            _btnPlugBalance.FontSize = 11.5;
            _btnPlugBalance.Margin = new Thickness(0, 0, 6, 2);
            FormKit.Tooltip(_btnPlugBalance, L.T("ترحيل فرق الموازنة إلى حساب سد الفرق"));
            _btnPlugBalance.Click += delegate { BalanceSelectedRow(); };
            // BuildActionButton takes a caption, a tooltip and the method to run on click. Here
            // that method is ZeroBalancesInMemory.
            _btnZeroInMemory = BuildActionButton(L.T("تصفير الحقول والإحصائيات"), L.T("تصفير كل الأرصدة في الجدول"), ZeroBalancesInMemory);
            _btnZeroInMemory.Height = 29;
            _btnZeroInMemory.Margin = new Thickness(0, 0, 6, 2);

            // Clicking this button runs ShowGuide. Its colors are then set to a blue palette,
            // overriding whatever BuildActionButton applied. Its right margin is 0 because it is
            // the last button in the row.
            var btnEditAssets = BuildActionButton(L.T("فتح دفتر الأصول الثابتة"), L.T("فتح قائمة عنصري المتابعة لكل نوع أصل ثابت للسنة المحددة، مع الحفظ المحلي والمزامنة السحابية."), ShowGuide);
            btnEditAssets.Height = 29;
            btnEditAssets.Margin = new Thickness(0, 0, 0, 2);
            btnEditAssets.Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175));
            btnEditAssets.BorderBrush = new SolidColorBrush(Color.FromRgb(147, 197, 253));
            btnEditAssets.Background = new SolidColorBrush(Color.FromRgb(239, 246, 255));

            row1.Children.Add(_btnExportTemplate);
            row1.Children.Add(_btnImportTemplate);
            row1.Children.Add(_btnPasteExcelTop);
            row1.Children.Add(_btnPlugBalance);
            row1.Children.Add(_btnZeroInMemory);
            row1.Children.Add(btnEditAssets);
            ribbon.Children.Add(row1);

            // غطاء الريبون — شريط موحد بلون خلفية واحد
            var ribbonCard = FormKit.Card(new Thickness(12, 8, 12, 8), 10, ribbon);
            ribbonCard.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(ribbonCard, 1);
            root.Children.Add(ribbonCard);
            // The settings panel from BuildSettingsPanel is stacked above the status card, and
            // both go into root row 2.
            var statusSection = new StackPanel();
            statusSection.Children.Add(BuildSettingsPanel());
            _statusText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12.4,
                Text = L.T("جاهز. اختر السنة والتاريخ ثم اضغط «تحميل».")
            };
            // _roleText starts collapsed, so it takes no space until another member fills it and
            // makes it visible.
            _roleText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                FontSize = 11.6,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(0, 2, 0, 0),
                Visibility = Visibility.Collapsed
            };
            var sSp = new StackPanel();
            sSp.Children.Add(_statusText);
            sSp.Children.Add(_roleText);
            _statusCard = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 0, 8),
                Child = sSp
            };
            // SetStatus runs only after both _statusText and _statusCard exist. It re-applies the
            // initial ready message with Info severity, so the card's first appearance matches
            // every later status update.
            SetStatus(_statusText.Text, MessageSeverity.Info);
            statusSection.Children.Add(_statusCard);
            Grid.SetRow(statusSection, 2);
            root.Children.Add(statusSection);

            // Inside the card, row 0 holds the filter row at its natural height and row 1 gives
            // the ledger grid all remaining height.
            var gridArea = new Grid();
            gridArea.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            gridArea.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star)
            });
            // ConfigureLedgerGrid is called before _grid is read a few lines below, where it is
            // placed into the card.
            ConfigureLedgerGrid();
            var btBx = BuildFilterRow();
            Grid.SetRow(btBx, 0);
            gridArea.Children.Add(btBx);

            Grid.SetRow(_grid, 1);
            gridArea.Children.Add(_grid);

            // The notice bar shares row 1 with _grid. Because it is added after the grid, WPF
            // draws it on top, so it overlays the ledger instead of pushing it down.
            var overlay = BuildNoticeBar();
            Grid.SetRow(overlay, 1);
            gridArea.Children.Add(overlay);

            var gridCard = FormKit.Card(new Thickness(1), 10, gridArea);
            Grid.SetRow(gridCard, 3);
            root.Children.Add(gridCard);

            // === Frozen footer band ===
            // The totals + action buttons live in their own dedicated row so
            // they never drift or become unreachable when the grid grows or
            // scrolls. They are always visible at the bottom.
            var footer = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            footer.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            footer.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            // The three totals text blocks come from the same builder. They are kept in fields so
            // that totals can be recalculated and written into them elsewhere.
            _totDebit = BuildTitleBlock();
            _totCredit = BuildTitleBlock();
            _totDiff = BuildTitleBlock();
            _lblAffectedFooter = new TextBlock
            {
                Text = L.T("الحسابات المتأثرة"),
                FontWeight = FontWeights.Bold,
                FontSize = 12.5,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The unclassified warning starts collapsed and uses the UnclassifiedAlert brush. It
            // takes up footer space only when something makes it visible.
            _unclassified = new TextBlock
            {
                Foreground = UnclassifiedAlert,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 10, 3),
                TextAlignment = TextAlignment.Left,
                Visibility = Visibility.Collapsed
            };
            var tBar = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Each badge pairs a fixed caption with a live text block. The affected-accounts
            // block's own text starts as the same caption until it is updated.
            tBar.Children.Add(BuildSummaryBadge(L.T("الحسابات المتأثرة"), _lblAffectedFooter, new SolidColorBrush(Color.FromRgb(241, 245, 249))));
            tBar.Children.Add(BuildSummaryBadge(L.T("إجمالي المدين"), _totDebit, DebitChip));
            tBar.Children.Add(BuildSummaryBadge(L.T("إجمالي الدائن"), _totCredit, CreditChip));
            tBar.Children.Add(BuildSummaryBadge(L.T("صافي الفرق"), _totDiff, FormKit.SoftInfoBrush()));
            tBar.Children.Add(_unclassified);
            Grid.SetColumn(tBar, 0);
            footer.Children.Add(tBar);

            // _save, _paste and _clear are built with width 0 and rely on MinWidth. Their height
            // and margin are set together in the loop below.
            _save = FormKit.OutlineActionButton(L.T("حفظ في النظام"), 0, dangerFrame: false);
            _save.MinWidth = 105;
            _save.ToolTip = L.T("حفظ أرصدة السنة المحددة والتاريخ في النظام وتحديث الميزانية فوراً");
            _save.Click += OnSaveClickAsync;
            _paste = FormKit.OutlineActionButton(L.T("لصق من Excel"), 0, dangerFrame: false);
            _paste.MinWidth = 110;
            _paste.ToolTip = L.T("لصق أرصدة نسخها من Excel");
            _paste.Click += OnPasteClick;
            // dangerFrame is true only for this button, which marks deleting the year's balances
            // apart from the other footer actions.
            _clear = FormKit.OutlineActionButton(L.T("حذف الأرصدة وتصفير السنة"), 0, dangerFrame: true);
            _clear.MinWidth = 130;
            _clear.ToolTip = L.T("حذف جميع أرصدة السنة المحددة وتصفيرها لتجنب تعارض الأرصدة");
            _clear.Click += OnClearClickAsync;
            _approve = FormKit.PrimaryButton(L.T("اعتماد فتح السنة وقفل الفترة"), 0);
            _approve.MinWidth = 220;
            // The approve button can be disabled. ShowOnDisabled keeps its tooltip visible in that
            // state, so the user can still read it.
            ToolTipService.SetShowOnDisabled(_approve, true);
            _approve.Click += OnApproveClickAsync;
            var btnStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The four footer buttons get a uniform height of 36 and a trailing margin of 8. They
            // are added to the stack in array order: save, paste, clear, approve.
            Button[] footerButtons = new Button[4]
            {
                _save,
                _paste,
                _clear,
                _approve
            };
            foreach (var btn in footerButtons)
            {
                btn.Height = 36;
                btn.Margin = new Thickness(0, 0, 8, 0);
                btnStack.Children.Add(btn);
            }

            Grid.SetColumn(btnStack, 1);
            footer.Children.Add(btnStack);
            // The footer sits in the last Auto row of root. Because the star row above takes only
            // leftover space, the footer stays at the bottom and keeps its full height.
            Grid.SetRow(footer, 4);
            root.Children.Add(footer);
            // The caller receives the fully wired root. No data is loaded here; balances appear
            // only after loading, such as through the load button.
            return root;
        }
    }
}
