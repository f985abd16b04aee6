/*
 * Shows a right-to-left WPF page that lists letters of credit in a read-only grid, with four
 * summary cards above it and a search box and status filter. The constructor builds every control
 * once through Build and then calls Reload whenever the control's Loaded event fires. Reload
 * fetches the full list from LetterOfCreditService into _allLcs and recomputes the summary cards.
 * ApplyFilters then narrows that cached list into the grid, so typing in the search box or
 * changing the status filter never goes back to the database. The add button, a double-click on a
 * row and the certificate button open modal windows, and the first two reload the list when their
 * dialog reports a save or a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppClasses.LettersOfCredit;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.LettersOfCredit
{
    public sealed class LettersOfCreditWpfSurface : UserControl
    {
        /// <summary>
        /// Shared with both dialogs this page opens, so they work through the same database access
        /// object as the page's service.
        /// </summary>
        private readonly DatabaseAccess _db;
        private readonly LetterOfCreditService _service;
        /// <summary>
        /// Passed unchanged to the editor and details dialogs. When the caller supplies none, it
        /// defaults to 1.
        /// </summary>
        private readonly int _currentUserId;
        /// <summary>
        /// The four KPI fields hold only the value text of each card, as returned by CreateKpiCard,
        /// so Reload can overwrite the numbers without rebuilding the cards.
        /// </summary>
        private TextBlock _kpiActiveCount;
        private TextBlock _kpiTotalFob;
        private TextBlock _kpiTotalLanded;
        private TextBlock _kpiInTransitCount;
        private DataGrid _grid;
        private TextBox _txtSearch;
        private ComboBox _cboStatusFilter;
        /// <summary>
        /// The unfiltered result of the last successful Reload. It starts as an empty list so
        /// ApplyFilters has something to enumerate before the first load. Filtering never modifies
        /// it, so clearing the search or choosing the all option brings back every row.
        /// </summary>
        private List<LetterOfCreditService.LetterOfCreditHeader> _allLcs = new List<LetterOfCreditService.LetterOfCreditHeader>();

        public LettersOfCreditWpfSurface(DatabaseAccess db = null, int currentUserId = 1)
        {
            // A missing database argument is replaced with a fresh DatabaseAccess, so the service
            // and the dialogs never receive null.
            _db = db ?? new DatabaseAccess();
            _service = new LetterOfCreditService(_db);
            _currentUserId = currentUserId;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            // Build must run before Loaded is hooked, because Reload writes to the KPI text blocks
            // and the grid that Build creates. Loaded can fire again when the control is re-added
            // to a visual tree, and each time it does the data is fetched again.
            Build();
            Loaded += (s, e) => Reload();
        }

        /// <summary>
        /// Lays out five rows in order: header, KPI ribbon, info bar, toolbar and grid. Only the
        /// last row is star-sized, so the grid absorbs any extra height and scrolls its own rows.
        /// </summary>
        private void Build()
        {
            var root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Header
            var header = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 12)
            };

            var headerPanel = new DockPanel();

            var buttonsPanel = new StackPanel { Orientation = Orientation.Horizontal };
            var btnAdd = FormKit.ActionButton("➕ استيراد شحنة جديدة", FormKit.PrimaryBrush(), Brushes.White, 190);
            btnAdd.Click += BtnAdd_Click;
            buttonsPanel.Children.Add(btnAdd);

            var btnCertificate = FormKit.OutlineActionButton("📄 طباعة شهادة المصدر", 180, false);
            btnCertificate.Click += BtnCertificate_Click;
            buttonsPanel.Children.Add(btnCertificate);

            var btnRefresh = FormKit.OutlineActionButton("🔄 تحديث", 90, false);
            btnRefresh.Click += BtnRefresh_Click;
            buttonsPanel.Children.Add(btnRefresh);

            // The buttons panel is added first with its dock set. The title panel is added last,
            // so the DockPanel's last-child fill gives it the remaining width.
            DockPanel.SetDock(buttonsPanel, Dock.Right);
            headerPanel.Children.Add(buttonsPanel);

            var titlePanel = new StackPanel();
            titlePanel.Children.Add(new TextBlock { Text = "إعتمادات الإستيراد", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush() });
            titlePanel.Children.Add(new TextBlock { Text = "سجل متابعة شحنات الاستيراد والاعتمادات المستندية", FontSize = 12, Foreground = FormKit.MutedBrush(), Margin = new Thickness(0, 4, 0, 0) });
            headerPanel.Children.Add(titlePanel);

            header.Child = headerPanel;
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // KPIs Ribbon
            var kpiRibbon = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // Four equal star columns, one for each KPI card. The column indices 0 to 3 passed to
            // CreateKpiCard must stay within this count.
            for (int i = 0; i < 4; i++)
                kpiRibbon.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _kpiActiveCount = CreateKpiCard(kpiRibbon, 0, "نشطة الآن", "0", "اعتمادات قابلة للتتبع", new SolidColorBrush(Color.FromRgb(226, 235, 255)));
            _kpiTotalFob = CreateKpiCard(kpiRibbon, 1, "إجمالي FOB", "0.00", "بالدولار الأمريكي", new SolidColorBrush(Color.FromRgb(234, 248, 239)));
            _kpiTotalLanded = CreateKpiCard(kpiRibbon, 2, "الكلفة النهائية", "0.00", "مع المصاريف الإضافية", new SolidColorBrush(Color.FromRgb(232, 242, 255)));
            _kpiInTransitCount = CreateKpiCard(kpiRibbon, 3, "في الطريق", "0", "بضائع تحت المسار", new SolidColorBrush(Color.FromRgb(254, 243, 199)));

            Grid.SetRow(kpiRibbon, 1);
            root.Children.Add(kpiRibbon);

            // Info Bar
            var infoBar = FormKit.InfoBar(new TextBlock
            {
                Text = "يخصم المخزون فقط من الوارد بعد اعتماد الشحنة واكتمال المستندات الأساسية. يعتمد النظام على عملة وكيلة لتجنيب حسابات العملات."
            });
            infoBar.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(infoBar, 2);
            root.Children.Add(infoBar);

            // Toolbar
            var toolbar = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var toolbarPanel = new StackPanel { Orientation = Orientation.Horizontal };
            toolbarPanel.Children.Add(new TextBlock { Text = "بحث الرقم / المورد:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Foreground = FormKit.TextBrush() });
            _txtSearch = new TextBox { Width = 240, Height = 34, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0), BorderBrush = FormKit.LineBrush(), Margin = new Thickness(0, 0, 16, 0) };
            _txtSearch.TextChanged += TxtSearch_TextChanged;
            toolbarPanel.Children.Add(_txtSearch);

            toolbarPanel.Children.Add(new TextBlock { Text = "تصفية الحالة:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Foreground = FormKit.TextBrush() });
            _cboStatusFilter = new ComboBox { Width = 180, Height = 34, VerticalContentAlignment = VerticalAlignment.Center };
            // Each item's Tag carries the status code that ApplyFilters compares with the letter's
            // Status. The item tagged -1 means no status filter.
            _cboStatusFilter.Items.Add(new ComboBoxItem { Content = "الكل", Tag = -1 });
            _cboStatusFilter.Items.Add(new ComboBoxItem { Content = "مسودة", Tag = 0 });
            _cboStatusFilter.Items.Add(new ComboBoxItem { Content = "معتمدة", Tag = 1 });
            _cboStatusFilter.Items.Add(new ComboBoxItem { Content = "مفتوحة بنك", Tag = 2 });
            _cboStatusFilter.Items.Add(new ComboBoxItem { Content = "مقفلة", Tag = 3 });
            // The selection is set before the SelectionChanged handler is attached, so setting the
            // default does not trigger a filter pass during construction.
            _cboStatusFilter.SelectedIndex = 0;
            _cboStatusFilter.SelectionChanged += CboStatus_SelectionChanged;
            toolbarPanel.Children.Add(_cboStatusFilter);

            toolbar.Child = toolbarPanel;
            Grid.SetRow(toolbar, 3);
            root.Children.Add(toolbar);

            // Grid
            var gridBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8)
            };

            // Read-only with single selection, so a double-click always refers to at most one
            // header object. AutoGenerateColumns is off, which means only the columns added below
            // are shown.
            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                RowHeight = 36,
                FontFamily = FormKit.UiFont()
            };
            _grid.MouseDoubleClick += Grid_MouseDoubleClick;

            // Each binding path must match a property name on
            // LetterOfCreditService.LetterOfCreditHeader. A renamed property would leave its
            // column blank rather than raise a compile error.
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "رقم الاعتماد",
                Binding = new System.Windows.Data.Binding("LcCode"),
                Width = 140
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "المورد (المصدر)",
                Binding = new System.Windows.Data.Binding("SupplierName"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "بنك الفتح",
                Binding = new System.Windows.Data.Binding("BankName"),
                Width = 180
            });
            // N2 shows two decimal places with group separators. For example, 12500.5 appears as
            // 12,500.50 under the current culture.
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "FOB بالدولار",
                Binding = new System.Windows.Data.Binding("TotalFobAmount") { StringFormat = "N2" },
                Width = 130
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "سعر الصّرف",
                Binding = new System.Windows.Data.Binding("ExchangeRate") { StringFormat = "N2" },
                Width = 120
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "الكلفة النهائية",
                Binding = new System.Windows.Data.Binding("TotalLandedCost") { StringFormat = "N2" },
                Width = 130
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "تاريخ الفتح",
                Binding = new System.Windows.Data.Binding("OpenDate") { StringFormat = "yyyy-MM-dd" },
                Width = 110
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "الحالة",
                Binding = new System.Windows.Data.Binding("StatusName") { StringFormat = "yyyy-MM-dd" },
                Width = 110
            });

            FormKit.ApplyModernGridStyle(_grid);
            gridBorder.Child = _grid;
            Grid.SetRow(gridBorder, 4);
            root.Children.Add(gridBorder);

            Content = root;
        }

        /// <summary>
        /// Creates a stat card in the given column of the ribbon, puts value in it as the initial
        /// text, and returns only the value TextBlock. The card itself is not kept anywhere else.
        /// </summary>
        private static TextBlock CreateKpiCard(Grid parent, int col, string title, string value, string subtitle, Brush accent)
        {
            var valText = new TextBlock { Text = value };
            var card = FormKit.StatCard(title, valText, subtitle, accent, null);
            Grid.SetColumn(card, col);
            parent.Children.Add(card);
            return valText;
        }

        /// <summary>
        /// Fetches every letter, recomputes the four card values from the full list, then reapplies
        /// the current filters. The cards therefore reflect all letters, whatever the search or
        /// status filter shows.
        /// </summary>
        public void Reload()
        {
            try
            {
                _allLcs = _service.GetLettersOfCredit(null);
                // Active counts statuses 1 and 2, and in transit counts only status 2. The two FOB
                // and landed totals include every status except 4. For example, letters with
                // statuses 1, 2 and 4 and FOB amounts 100, 200 and 50 give active 2, FOB 300.00
                // and in transit 1.
                var activeCount = _allLcs.Count(l => l.Status == 1 || l.Status == 2);
                var totalFob = _allLcs.Where(l => l.Status != 4).Sum(l => l.TotalFobAmount);
                var totalLanded = _allLcs.Where(l => l.Status != 4).Sum(l => l.TotalLandedCost);
                var inTransitCount = _allLcs.Count(l => l.Status == 2);

                _kpiActiveCount.Text = activeCount.ToString();
                _kpiTotalFob.Text = string.Format("{0:N2}", totalFob);
                _kpiTotalLanded.Text = string.Format("{0:N2}", totalLanded);
                _kpiInTransitCount.Text = inTransitCount.ToString();
                
                // Filtering is reapplied after every load so the grid keeps the user's current
                // search and status choice.
                ApplyFilters();
            }
            catch (Exception ex)
            {
                // When the service throws, this message box is the only signal. _allLcs, the cards
                // and the grid keep whatever the previous load produced.
                MessageBox.Show("تعذر تحميل الاعتمادات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a lazy query over _allLcs from the status filter and then the search text, and
        /// binds a materialized copy to the grid. The null-conditional reads of the two inputs
        /// tolerate unassigned controls, but _grid is dereferenced directly, so Build must have run
        /// first.
        /// </summary>
        private void ApplyFilters()
        {
            var filtered = _allLcs.AsEnumerable();

            var selectedStatus = _cboStatusFilter?.SelectedItem as ComboBoxItem;
            // A tag of -1, or no selected item, skips the status condition entirely. Any tag of 0
            // or more keeps only letters whose Status equals it exactly.
            if (selectedStatus != null && Convert.ToInt32(selectedStatus.Tag) >= 0)
            {
                int st = Convert.ToInt32(selectedStatus.Tag);
                filtered = filtered.Where(l => l.Status == st);
            }

            // The text is trimmed, and blank or whitespace-only input adds no condition, so every
            // row that passed the status filter stays.
            var txt = _txtSearch?.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(txt))
            {
                // A row matches when the text appears anywhere in LcCode, Title or SupplierName,
                // ignoring case. Null fields are skipped rather than failing. Title is searched
                // even though the grid has no column for it.
                filtered = filtered.Where(l => 
                    (l.LcCode != null && l.LcCode.IndexOf(txt, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (l.Title != null && l.Title.IndexOf(txt, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (l.SupplierName != null && l.SupplierName.IndexOf(txt, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // ToList evaluates the query now. This hands the grid a fixed snapshot, so later
            // changes to _allLcs do not appear until the next filter pass.
            _grid.ItemsSource = filtered.ToList();
        }

        /// <summary>
        /// Opens the editor modally with null in the second argument. The list reloads only when
        /// the dialog reports IsSaved, so a cancelled dialog costs no database round trip.
        /// </summary>
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new LetterOfCreditEditorDialog(_db, null, _currentUserId);
            dlg.ShowDialog();
            if (dlg.IsSaved)
            {
                Reload();
            }
        }

        private void OpenSelectedLetterOfCredit()
        {
            // The pattern match makes a double-click do nothing unless a header row is selected,
            // for example on an empty grid.
            if (_grid.SelectedItem is LetterOfCreditService.LetterOfCreditHeader selected)
            {
                // The details dialog receives only the LcId, not the cached header. Whether it
                // changed anything is read from HasChanges after it closes.
                var dlg = new LetterOfCreditDetailsDialog(_db, selected.LcId, _currentUserId);
                dlg.ShowDialog();
                if (dlg.HasChanges)
                {
                    Reload();
                }
            }
        }

        /// <summary>
        /// Builds and shows a modal informational window with fixed text about the certificate of
        /// origin. Nothing from the selected letter or the database is used, and closing it changes
        /// no state on this page.
        /// </summary>
        private void BtnCertificate_Click(object sender, RoutedEventArgs e)
        {
            var win = new Window
            {
                Title = "شهادة المصدر",
                Width = 660,
                Height = 520,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = FormKit.UiFont(),
                Background = FormKit.SoftBackgroundBrush()
            };

            var mainGrid = new Grid { Margin = new Thickness(16) };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18),
                SnapsToDevicePixels = true
            };

            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = "شهادة المصدر (Certificate of Origin)",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                Margin = new Thickness(0, 0, 0, 12)
            });

            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.2,
                LineHeight = 22,
                Foreground = FormKit.TextBrush(),
                Text = "في سياق الاستيراد التجاري، تصدر شهادة المنشأ من غرفة التجارة والصناعة في بلد التصدير، وتصادق عليها جهة مختصة، ثم تدقق قبل الدفع أو الشحن. تبين الشهادة بلد المصدر الحقيقي للبضاعة والمنتج، وقد تكون بلدان المصدر والمنشأ مختلفة. في العراق توجد شروط خاصة لملء الشهادة والاستفسارات، وعند وجود ملاحظات ترسل الشهادة للمراجعة." +
                       "\n\n" +
                       "في النظام يتم تحديد بلد المنشأ أو شهادة المنشأ ضمن ملفات مطابقة الفواتير وبوليصة الشحن والرسوم الجمركية والمراقبة، لأن الرسوم الجمركية وإجراءات الإفراج تعتمد على التصنيف الصحيح."
            };

            content.Children.Add(textBlock);
            // The text sits inside a ScrollViewer, so the fixed 520-pixel window height does not
            // clip longer text.
            border.Child = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetRow(border, 0);
            mainGrid.Children.Add(border);

            var closeBtn = FormKit.SecondaryButton("إغلاق", 100);
            closeBtn.HorizontalAlignment = HorizontalAlignment.Left;
            closeBtn.Margin = new Thickness(0, 12, 0, 0);
            // The lambda captures the window created above, so each click closes only its own
            // instance.
            closeBtn.Click += (s, args) => win.Close();
            Grid.SetRow(closeBtn, 1);
            mainGrid.Children.Add(closeBtn);

            win.Content = mainGrid;
            win.ShowDialog();
        }

        /// <summary>
        /// Runs the same full reload as the Loaded event, including the card totals, and keeps the
        /// current filter choices.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        /// <summary>
        /// Each keystroke refilters the in-memory list only. There is no service call, so the grid
        /// updates immediately even when the database is slow.
        /// </summary>
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void CboStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Fires for any double-click on the grid, including on the header.
        /// OpenSelectedLetterOfCredit uses the current selection, not the clicked position.
        /// </summary>
        private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenSelectedLetterOfCredit();
        }
    }
}
