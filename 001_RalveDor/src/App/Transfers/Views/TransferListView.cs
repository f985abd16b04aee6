/*
 * Builds a right-to-left WPF screen for listing store transfers inside a WinForms-owned host. The
 * screen has a toolbar, filter fields with type and status chip rows, stat cards, a read-only
 * virtualized grid whose rows and status cells are colored by a Status value, and a details card
 * with its own lines grid that starts hidden behind a zero-width column and a collapsed splitter.
 * The constructor builds the whole tree top-down and keeps references to the controls it needs in
 * fields, which the event handlers then read and update. Filter and search edits go through
 * DispatcherTimer debouncers before a reload. Printing checks the current permission, builds a
 * document from the selected row off the UI thread, and hands the report to the print center. The
 * nested TransferListService wraps the shared transfer helpers for lookups, the row list and
 * per-transfer line tables.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using Form = System.Windows.Forms.Form;

namespace App.Transfers.Views
{
    internal sealed partial class TransferListView : UserControl
    {
        /// <summary>
        /// Returns a rounded white card: a round icon badge docked to one side, with a caption
        /// above the value on the other. The caller passes in valueText and keeps its own reference
        /// to it, so it can later change only its Text. This method restyles that TextBlock (16.5
        /// bold, dark) rather than copying it, so the card shows whatever the caller writes into it
        /// afterwards.
        /// </summary>
        private static Border CreateStatCard(string label, TextBlock valueText, string icon, Color iconBackground, Color iconForeground)
        {
            Border card = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(8, 0, 0, 0),
                MinWidth = 135
            };
            DockPanel content = new DockPanel();
            // A 36×36 border with CornerRadius 18, half its size, draws as a circle. The 10-unit
            // leading margin separates the badge from the text stack.
            Border iconHost = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(iconBackground),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            TextBlock iconText = new TextBlock
            {
                Text = icon,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(iconForeground),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconHost.Child = iconText;
            // The view sets FlowDirection to RightToLeft, which mirrors WPF layout. Dock.Left
            // therefore puts the badge on the visual right, ahead of the texts in reading order.
            DockPanel.SetDock(iconHost, Dock.Left);
            content.Children.Add(iconHost);
            StackPanel texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            TextBlock caption = new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 0, 0, 2)
            };
            // These setters mutate the caller's TextBlock instead of a new one. Every card value
            // gets the same look no matter how the caller created it.
            valueText.FontSize = 16.5;
            valueText.FontWeight = FontWeights.Bold;
            valueText.Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            texts.Children.Add(caption);
            texts.Children.Add(valueText);
            content.Children.Add(texts);
            card.Child = content;
            return card;
        }

        /// <summary>
        /// Rebuilds the stat strip from scratch. Existing cards are removed, and the five value
        /// TextBlock fields are replaced with fresh ones starting at "0" or "0.00". Any code
        /// holding the old TextBlocks stops affecting the screen after a re-render. When showCost
        /// is false, _statCost becomes null, so writers must check for null before setting a cost
        /// total.
        /// </summary>
        private void RenderStats(bool showCost)
        {
            _statsHost.Children.Clear();
            // New TextBlocks are created on every render because CreateStatCard parents each one
            // inside a card. A TextBlock already in the cleared tree is not reused.
            _statCount = new TextBlock { Text = "0" };
            _statDrafts = new TextBlock { Text = "0" };
            _statPosted = new TextBlock { Text = "0" };
            _statQty = new TextBlock { Text = "0.00" };
            _statCost = showCost ? new TextBlock { Text = "0" } : null;
            StackPanel cards = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            // In a horizontal StackPanel under RightToLeft flow, the first child is drawn
            // rightmost. The on-screen order is therefore the reverse of reading these lines
            // bottom-up.
            cards.Children.Add(CreateStatCard("Qty", _statQty, "Σ", Color.FromRgb(238, 242, 255), Color.FromRgb(79, 70, 229)));
            cards.Children.Add(CreateStatCard("مرحّل", _statPosted, "✓", Color.FromRgb(236, 253, 245), Color.FromRgb(5, 150, 105)));
            cards.Children.Add(CreateStatCard("مسودات", _statDrafts, "✎", Color.FromRgb(255, 247, 237), Color.FromRgb(234, 88, 12)));
            cards.Children.Add(CreateStatCard("العدد", _statCount, "#", Color.FromRgb(239, 246, 255), Color.FromRgb(37, 99, 235)));
            if (showCost && _statCost != null)
                cards.Children.Insert(0, CreateStatCard("CostTotal", _statCost, "¤", Color.FromRgb(245, 243, 255), Color.FromRgb(109, 40, 217)));
            _statsHost.Children.Add(cards);
            // Records which layout is currently rendered, with or without the cost card. The field
            // is nullable, so before any render it is distinct from both layouts.
            _statsShowCost = showCost;
        }

        /// <summary>
        /// Builds the central area as a three-column grid. The star-sized list column (at least 360
        /// wide) comes first, then an Auto column for the splitter, then the details column. The
        /// details column starts at width 0 and is kept in _detailsColumn so showing the details
        /// panel can widen it later.
        /// </summary>
        private FrameworkElement BuildMainPanel()
        {
            Grid root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 360 });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _detailsColumn = new ColumnDefinition { Width = new GridLength(0) };
            root.ColumnDefinitions.Add(_detailsColumn);

            DockPanel left = new DockPanel();
            DockPanel top = new DockPanel { Margin = new Thickness(2, 0, 2, 6) };
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(actions, Dock.Right);
            _btnPrintList = FormKit.OutlineActionButton("طباعة القائمة", 118);
            _btnPrintList.Click += OnPrintPreviewClicked;
            _btnPdfList = FormKit.OutlineActionButton("تصدير PDF", 108);
            _btnPdfList.Click += OnExportPdfClicked;
            // The list PDF button is built and wired but starts collapsed, so only the print and
            // Excel actions show until its visibility is changed.
            _btnPdfList.Visibility = Visibility.Collapsed;
            _btnExcel = FormKit.OutlineActionButton("تصدير Excel", 88);
            _btnExcel.Click += OnExportClickedAsync;
            foreach (Button b in new[] { _btnPrintList, _btnPdfList, _btnExcel })
            {
                b.Height = 32;
                // ShowOnDisabled lets each button's tooltip still appear while the button is
                // disabled.
                ToolTipService.SetShowOnDisabled(b, true);
                actions.Children.Add(b);
            }

            // DockPanel order matters here: the actions dock right, the search box docks left, and
            // the count text is added last, so it fills the space between them.
            top.Children.Add(actions);
            // The TextBox and the placeholder share one Grid cell, so the placeholder sits on top
            // of the box. IsHitTestVisible = false on the placeholder lets clicks pass through to
            // the TextBox underneath.
            Grid quickHost = new Grid { Width = 280, VerticalAlignment = VerticalAlignment.Center };
            _txtQuick = new TextBox
            {
                Height = 32,
                Padding = new Thickness(10, 4, 10, 4),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                TextAlignment = TextAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "ابحث عن الاستلام أو المورد"
            };
            _quickPlaceholder = new TextBlock
            {
                Text = "ابحث عن الاستلام أو مورد",
                Foreground = FormKit.MutedBrush(),
                IsHitTestVisible = false,
                Margin = new Thickness(13, 0, 13, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left
            };
            quickHost.Children.Add(_txtQuick);
            quickHost.Children.Add(_quickPlaceholder);
            DockPanel.SetDock(quickHost, Dock.Left);
            top.Children.Add(quickHost);
            _countText = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0),
                TextAlignment = TextAlignment.Left
            };
            top.Children.Add(_countText);
            DockPanel.SetDock(top, Dock.Top);
            left.Children.Add(top);
            // The search handler is attached only after every search-area control exists. A
            // TextChanged raised during construction therefore never reaches a handler that
            // expects _quickPlaceholder or _countText.
            _txtQuick.TextChanged += OnQuickSearchTextChanged;

            // A 3-unit indeterminate bar docked above the grid serves as a slim loading strip. It
            // stays collapsed until a load shows it.
            _progress = new ProgressBar
            {
                Height = 3,
                IsIndeterminate = true,
                Visibility = Visibility.Collapsed,
                BorderThickness = new Thickness(0),
                Foreground = FormKit.PrimaryBrush(),
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 0, 0, 3)
            };
            DockPanel.SetDock(_progress, Dock.Top);
            left.Children.Add(_progress);

            Grid centerHost = new Grid();
            _grid = FormKit.MakeGrid();
            _grid.IsReadOnly = true;
            _grid.SelectionMode = DataGridSelectionMode.Single;
            // The DataGrid-level row background values are cleared so that row colors come from
            // the row style set up in ConfigureRowStyle.
            _grid.ClearValue(DataGrid.RowBackgroundProperty);
            _grid.ClearValue(DataGrid.AlternatingRowBackgroundProperty);
            _grid.CanUserReorderColumns = false;
            _grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            _grid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _grid.EnableRowVirtualization = true;
            _grid.EnableColumnVirtualization = true;
            // Recycling virtualization reuses row containers while scrolling. Any per-row look has
            // to come from bindings and triggers, as the row style and status template do, not
            // from row objects kept between scrolls.
            VirtualizingPanel.SetVirtualizationMode(_grid, VirtualizationMode.Recycling);
            // ConfigureColumns and ConfigureRowStyle both write to _grid, so they must run after
            // MakeGrid has assigned it.
            ConfigureColumns();
            ConfigureRowStyle();
            _grid.SelectionChanged += OnSelectionChanged;
            _grid.MouseDoubleClick += OnGridRowDoubleClick;
            _grid.PreviewKeyDown += OnGridKeyDown;
            centerHost.Children.Add(_grid);

            // The empty-state panel is added to the same cell after the grid, so it draws over the
            // grid when made visible. It starts collapsed.
            _emptyState = FormKit.EmptyState(
                "لا توجد استلامات",
                "جرّب تعديل البحث أو الفلاتر.",
                "إذا كنت قد أنشأت شهادة مصنع فسيظهر السجل هنا بعد تنفيذ ترحيل الاستلام.",
                null);
            _emptyState.Visibility = Visibility.Collapsed;
            centerHost.Children.Add(_emptyState);

            left.Children.Add(centerHost);
            root.Children.Add(FormKit.Card(new Thickness(8, 8, 8, 6), 12, left));

            // The splitter lives in the Auto column. With PreviousAndNext, a drag trades width
            // between the list column and the details column. It is collapsed while details are
            // hidden, so the zero-width details column cannot be dragged open by accident.
            _splitter = new GridSplitter
            {
                Width = 10,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = Brushes.Transparent,
                ResizeDirection = GridResizeDirection.Columns,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                ShowsPreview = false,
                Focusable = false,
                Visibility = Visibility.Collapsed,
                ToolTip = "اسحب لتعديل عرض لوحة التفاصيل"
            };
            Grid.SetColumn(_splitter, 1);
            root.Children.Add(_splitter);

            _detailsCard = BuildDetailsPanel();
            Grid.SetColumn(_detailsCard, 2);
            root.Children.Add(_detailsCard);

            return root;
        }

        /// <summary>
        /// Clears the columns before adding them, so calling this again rebuilds the set instead of
        /// duplicating it. Several columns display a text property but sort on another via
        /// SortMemberPath. For example, the cost column shows CostTotal but sorts by Cost, and the
        /// supplier column sorts by SupplierSortKey. Sorting then follows the underlying values
        /// rather than the formatted strings.
        /// </summary>
        private void ConfigureColumns()
        {
            _grid.Columns.Clear();
            FormKit.AddColumn(_grid, "#", "DispNo", 46, null, alignRight: true);
            FormKit.AddColumn(_grid, "التاريخ", "TxDate", 116);
            FormKit.AddColumn(_grid, "المورد", "SupplierName", 94, null, alignRight: true).SortMemberPath = "SupplierSortKey";
            FormKit.AddColumn(_grid, "المخزن", "WarehouseName", 112);
            FormKit.AddColumn(_grid, "المرجع المورد", "SupplierRef", 118);
            FormKit.AddColumn(_grid, "ملاحظات", "Notes", 118);
            FormKit.AddColumn(_grid, "الكمية", "Qty", 102, "N2", alignRight: true);
            // The cost column is kept in a field so it can be reached after construction without
            // searching Columns.
            _costColumn = FormKit.AddColumn(_grid, "إجمالي المبالغ", "CostTotal", 118, null, alignRight: true);
            _costColumn.SortMemberPath = "Cost";
            FormKit.AddColumn(_grid, "الحالة", "StatusText", 115);
            FormKit.AddColumn(_grid, "رقم السجل", "DeliveryIdText", 96, null, alignRight: true).SortMemberPath = "DeliveryId";
            _grid.Columns.Add(CreateStatusColumn());
            FormKit.AddColumn(_grid, "بواسطة", "CreatedBy", 86);
            // Width 0 with fillWidth makes this the column that takes the leftover width. MinWidth
            // 140 stops it from collapsing when the fixed columns use most of the grid.
            DataGridTextColumn vt = FormKit.AddColumn(_grid, "فاتورة المورد", "SupplierInvoiceRef", 0, null, fillWidth: true);
            vt.MinWidth = 140;
            vt.SortMemberPath = "SupplierInvoiceRef";
            // The new style is based on the column's existing ElementStyle, so the base setters
            // already on it stay in place. It adds ellipsis trimming and a tooltip bound to the
            // same property, which shows the full invoice reference when the cell cuts it off.
            Style veVt = new Style(typeof(TextBlock), vt.ElementStyle);
            veVt.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            veVt.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("SupplierInvoiceRef")));
            vt.ElementStyle = veVt;
            // Runs last, so that it sees every column added above, including the template status
            // column.
            EnsureColumnMinWidths(_grid);
        }

        /// <summary>
        /// Pins the minimum width of each fixed-width column to its starting width, so the user can
        /// widen a column but not shrink it below its design size. For example, the "#" column at
        /// 46 gets MinWidth 46. Star, auto and zero widths are skipped because they fail IsAbsolute
        /// or Value &gt; 0.
        /// </summary>
        private static void EnsureColumnMinWidths(DataGrid g)
        {
            foreach (DataGridColumn col in g.Columns)
            {
                if (col.Width.IsAbsolute && col.Width.Value > 0) col.MinWidth = col.Width.Value;
            }
        }

        /// <summary>
        /// Builds a sortable template column that shows StatusText in a rounded pill. The factory
        /// elements are named "Bd" and "Txt" so the trigger setters can target them by TargetName.
        /// Without triggers the pill is slate gray. Status values 0, 1 and 2 recolor it, and any
        /// other Status value keeps the gray default.
        /// </summary>
        private static DataGridTemplateColumn CreateStatusColumn()
        {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border), "Bd");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetValue(Border.PaddingProperty, new Thickness(10, 1, 10, 2));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(241, 245, 249)));
            border.SetValue(Border.BorderBrushProperty, FormKit.LineBrush());
            border.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
            border.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0));

            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock), "Txt");
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("StatusText"));
            text.SetValue(TextBlock.FontSizeProperty, 11.8);
            text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            text.SetValue(TextBlock.ForegroundProperty, FormKit.TextBrush());
            border.AppendChild(text);

            // Triggers are added to the DataTemplate itself, not to a style, because they must
            // reach the named elements inside the template's visual tree.
            DataTemplate template = new DataTemplate { VisualTree = border };
            template.Triggers.Add(CreateStatusTrigger(0,
                Color.FromRgb(254, 243, 199),
                Color.FromRgb(252, 211, 77),
                Color.FromRgb(146, 64, 14)));
            template.Triggers.Add(CreateStatusTrigger(1,
                Color.FromRgb(220, 252, 231),
                Color.FromRgb(134, 239, 172),
                Color.FromRgb(21, 128, 61)));
            // Only status 2 passes strike: true, so its text is drawn crossed out as well as
            // recolored.
            template.Triggers.Add(CreateStatusTrigger(2,
                Color.FromRgb(254, 226, 226),
                Color.FromRgb(252, 165, 165),
                Color.FromRgb(185, 28, 28), strike: true));

            return new DataGridTemplateColumn
            {
                Header = "العملية",
                Width = new DataGridLength(92),
                CellTemplate = template,
                HeaderStyle = FormKit.HeaderTextStyle(),
                SortMemberPath = "Status",
                CanUserSort = true
            };
        }

        /// <summary>
        /// Creates one trigger that fires when the row item's Status equals the given code. It sets
        /// the pill's background and border on "Bd" and the text color on "Txt". When strike is
        /// true it also adds a strikethrough to "Txt".
        /// </summary>
        private static DataTrigger CreateStatusTrigger(int status, Color background, Color border, Color foreground, bool strike = false)
        {
            DataTrigger trigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("Status"),
                Value = status
            };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(background), "Bd"));
            trigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(border), "Bd"));
            trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(foreground), "Txt"));
            if (strike) trigger.Setters.Add(new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Strikethrough, "Txt"));
            return trigger;
        }

        /// <summary>
        /// Gives every row a white base background, then tints rows by Status 0, 1 or 2. The
        /// IsDetail trigger is added after the status triggers. It sets only Foreground and
        /// ToolTip, not Background, so a detail line keeps its status tint but is drawn gray and
        /// explains that it belongs to a parent row.
        /// </summary>
        private void ConfigureRowStyle()
        {
            System.Windows.Style rowStyle = new System.Windows.Style(typeof(DataGridRow));
            rowStyle.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.White));
            rowStyle.Triggers.Add(CreateRowTrigger(0, Color.FromRgb(255, 252, 232)));
            rowStyle.Triggers.Add(CreateRowTrigger(1, Color.FromRgb(240, 253, 244)));
            rowStyle.Triggers.Add(CreateRowTrigger(2, Color.FromRgb(254, 242, 242)));
            DataTrigger lineTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("IsDetail"),
                Value = true
            };
            lineTrigger.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80))));
            lineTrigger.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, "سطر ضمن الاستلام — لفتح الاستلام استخدم الصف الرئيسي"));
            rowStyle.Triggers.Add(lineTrigger);
            _grid.RowStyle = rowStyle;
        }

        /// <summary>
        /// Returns a trigger that paints the whole row background with the given color when the
        /// item's Status matches. It uses a collection initializer to add its single setter.
        /// </summary>
        private static DataTrigger CreateRowTrigger(int status, Color color)
        {
            return new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("Status"),
                Value = status,
                Setters = { new Setter(Control.BackgroundProperty, new SolidColorBrush(color)) }
            };
        }

        /// <summary>
        /// Builds the details card, which starts collapsed. Top to bottom it holds a header (title,
        /// action buttons, close button), a four-column info grid, a status line and a lines
        /// summary. The lines grid is added last, so it fills the remaining height.
        /// </summary>
        private Border BuildDetailsPanel()
        {
            DockPanel root = new DockPanel();

            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            Button closeBtn = FormKit.OutlineActionButton("✕", 34);
            closeBtn.Height = 30;
            closeBtn.Padding = new Thickness(0);
            closeBtn.Margin = new Thickness(0);
            closeBtn.ToolTip = "إغلاق التفاصيل";
            closeBtn.Click += OnCloseDetailsClicked;
            // The close button is added first and docked right. Under the view's RightToLeft flow
            // it ends up at the far visual end of the header, while the title is the last child
            // and fills the rest.
            DockPanel.SetDock(closeBtn, Dock.Right);
            header.Children.Add(closeBtn);
            header.Children.Add(new TextBlock
            {
                Text = "تفاصيل الاستلام",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left
            });
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _btnDetailsOpen = FormKit.OutlineActionButton("فتح الاستلام", 80);
            _btnDetailsOpen.Click += OnDetailsOpenClicked;
            _btnDetailsPrint = FormKit.OutlineActionButton("طباعة شهادة", 80);
            _btnDetailsPrint.Click += OnPrintClicked;
            _btnDetailsPdf = FormKit.OutlineActionButton("PDF", 70);
            _btnDetailsPdf.Click += OnDetailsPdfClicked;
            // Each details action button gets the same height and trailing gap, and ShowOnDisabled
            // keeps its tooltip visible while disabled.
            foreach (Button b in new[] { _btnDetailsOpen, _btnDetailsPrint, _btnDetailsPdf })
            {
                b.Height = 32;
                b.Margin = new Thickness(0, 0, 6, 0);
                ToolTipService.SetShowOnDisabled(b, true);
                buttons.Children.Add(b);
            }
            DockPanel.SetDock(buttons, Dock.Right);
            // The buttons are inserted at index 1, between the close button and the title, instead
            // of being appended. The title TextBlock must stay the header's last child to fill the
            // remaining space. Appended buttons would take that role and stretch.
            header.Children.Insert(1, buttons);

            // Four columns form two label/value pairs per row: the Auto columns fit labels, and
            // the star columns split the remaining width evenly between the two values.
            _detailsInfo = new Grid { Margin = new Thickness(0, 2, 0, 8) };
            _detailsInfo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _detailsInfo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _detailsInfo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _detailsInfo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            DockPanel.SetDock(_detailsInfo, Dock.Top);
            root.Children.Add(_detailsInfo);

            _detailsStatus = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
                TextAlignment = TextAlignment.Left
            };
            DockPanel.SetDock(_detailsStatus, Dock.Top);
            root.Children.Add(_detailsStatus);

            _linesSummary = new TextBlock
            {
                Foreground = FormKit.TextBrush(),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12.2,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
                TextAlignment = TextAlignment.Left
            };
            DockPanel.SetDock(_linesSummary, Dock.Top);
            root.Children.Add(_linesSummary);

            // The lines grid is the last child of the DockPanel, so it receives all leftover
            // height. Its own scrollbars appear when the lines overflow.
            _linesGrid = FormKit.MakeGrid();
            _linesGrid.IsReadOnly = true;
            _linesGrid.RowHeight = 30;
            _linesGrid.FontSize = 12;
            _linesGrid.CanUserReorderColumns = false;
            _linesGrid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            _linesGrid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            root.Children.Add(_linesGrid);

            Border card = FormKit.Card(new Thickness(12, 10, 12, 10), 12, root);
            card.Visibility = Visibility.Collapsed;
            return card;
        }

        // ─── Fields, constructor, toolbar and filter rows, as the other pieces use them ───
        private readonly Form _owner;
        /// <summary>
        /// Callback taking two strings and returning a bool. It is supplied by the host, so this
        /// view does not build its own confirmation UI.
        /// </summary>
        private readonly Func<string, string, bool> _confirm;
        /// <summary>
        /// Shared single instance from ClsMain.Instance, not an instance created per view.
        /// </summary>
        private readonly ClsMain _main = ClsMain.Instance;
        private readonly TransferListService _service = new TransferListService();
        private readonly StandardGridPrintExportService _printing = new StandardGridPrintExportService();
        private readonly FormKit.Toast _toast = new FormKit.Toast();
        /// <summary>
        /// A set of WinForms forms, so adding the same editor twice has no effect and each form is
        /// recorded at most once.
        /// </summary>
        private readonly HashSet<Form> _hookedEditors = new HashSet<Form>();
        /// <summary>
        /// Filter chips are keyed by filter value, with -1 as the "all" chip. UpdateChipStyles uses
        /// these keys to find the active chip.
        /// </summary>
        private readonly Dictionary<int, Button> _typeChips = new Dictionary<int, Button>();
        private readonly Dictionary<int, Button> _statusChips = new Dictionary<int, Button>();
        /// <summary>
        /// Three debounce timers with different delays: 350 ms for filter edits, 250 ms for quick
        /// search and 200 ms for the details refresh. Each Tick handler runs on the UI dispatcher.
        /// </summary>
        private readonly DispatcherTimer _filterDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        private readonly DispatcherTimer _quickDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        private readonly DispatcherTimer _detailsDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };

        private List<TransferListRow> _rows = new List<TransferListRow>();
        private ListCollectionView _view;
        private MelroliaReportDateGuard.FiscalDateRange _fiscalRange;
        private CancellationTokenSource _loadCts;
        private CancellationTokenSource _detailsCts;
        private string _quickTerm;
        /// <summary>
        /// -1 means no type filter. It matches the "all" chip key added in BuildFilterBar, so that
        /// chip is highlighted at start. The status filter below follows the same rule.
        /// </summary>
        private int _typeFilter = -1;
        private int _statusFilter = -1;
        private int _detailsVersion;
        private int _rangeVersion;
        private int _pendingKeepId;
        /// <summary>
        /// Starting width for the details panel when it is shown, before the user drags the
        /// splitter.
        /// </summary>
        private double _detailsWidth = 480.0;
        /// <summary>
        /// Nullable so that, before RenderStats first runs, the value matches neither the with-cost
        /// nor the without-cost layout.
        /// </summary>
        private bool? _statsShowCost;
        private bool _initialized;
        private bool _shutdown;
        private bool _working;
        private bool _loading;
        private bool _loadedOnce;
        private bool _suppressFilterEvents;
        private bool _detailsVisible;

        private DataGrid _grid;
        private DataGrid _linesGrid;
        private DataGrid _detailsGrid;
        private DataGridTextColumn _costColumn;
        private ColumnDefinition _detailsColumn;
        private GridSplitter _splitter;
        private Border _detailsCard;
        private Border _emptyState;
        private Border _errorBar;
        private Grid _detailsInfo;
        private Grid _statsHost;
        private ProgressBar _progress;
        private TextBox _txtNo;
        private TextBox _txtQuick;
        private ComboBox _cmbFiscal;
        private ComboBox _cmbSource;
        private ComboBox _cmbDest;
        private ComboBox _cmbCreator;
        private DatePicker _dpFrom;
        private DatePicker _dpTo;
        private TextBlock _quickPlaceholder, _countText, _footerText, _busyText, _errorText, _detailsStatus, _linesSummary;
        private TextBlock _statCount, _statDrafts, _statPosted, _statQty, _statCost;
        private Button _btnNew, _btnOpen, _btnDelete, _btnPrint, _btnPdf, _btnPrintSettings, _btnDetails, _btnSearch, _btnReset;
        private Button _btnPrintList, _btnPdfList, _btnExcel;
        private Button _btnDetailsOpen, _btnDetailsPrint, _btnDetailsPdf;

        /// <summary>
        /// Builds the whole screen once. Everything except the footer and main panel is docked to
        /// the top, in the order it appears: toolbar, filters, stats, error bar, toast. The footer
        /// is docked bottom before the main panel is added, so the main panel is the DockPanel's
        /// last child and fills the space left between them.
        /// </summary>
        public TransferListView(Form owner, Func<string, string, bool> confirm)
        {
            _owner = owner;
            _confirm = confirm;
            // Right-to-left flow is set before any child is built, so every nested panel inherits
            // the mirrored layout used for the Arabic labels.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SurfaceBrush();
            // The details grid is created directly here rather than inside one of the Build
            // methods called below.
            _detailsGrid = FormKit.MakeGrid();

            DockPanel root = new DockPanel { Margin = new Thickness(10) };
            FrameworkElement toolbar = BuildToolbar();
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);
            FrameworkElement filters = BuildFilterBar();
            DockPanel.SetDock(filters, Dock.Top);
            root.Children.Add(filters);
            _statsHost = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(_statsHost, Dock.Top);
            root.Children.Add(_statsHost);
            _errorText = new TextBlock { Foreground = FormKit.DangerBrush(), TextWrapping = TextWrapping.Wrap };
            _errorBar = FormKit.InfoBar(_errorText);
            _errorBar.Visibility = Visibility.Collapsed;
            DockPanel.SetDock(_errorBar, Dock.Top);
            root.Children.Add(_errorBar);
            DockPanel.SetDock(_toast.Root, Dock.Top);
            root.Children.Add(_toast.Root);
            FrameworkElement footer = BuildFooter();
            DockPanel.SetDock(footer, Dock.Bottom);
            // The footer must be added before BuildMainPanel's result. Otherwise the footer would
            // be last and take the fill, squeezing the list.
            root.Children.Add(footer);
            root.Children.Add(BuildMainPanel());
            Content = root;

            // Timer ticks are wired only after every control exists, so a tick can never hit a
            // null field.
            _filterDebounce.Tick += OnFilterDebounceTick;
            _quickDebounce.Tick += OnQuickDebounceTick;
            _detailsDebounce.Tick += OnDetailsDebounceTick;
            PreviewKeyDown += OnKeyDownAsync;
            // Any resize recomputes the details width, so the details panel fits after the window
            // size changes.
            SizeChanged += (s, e) => UpdateDetailsWidth();
            // The first render omits the cost card. A later call with true replaces the strip once
            // cost visibility is known.
            RenderStats(false);
        }

        /// <summary>
        /// The selected row's TransferID, or 0 when nothing is selected. Callers can test for 0
        /// instead of checking for null.
        /// </summary>
        private int SelectedTransferId
        {
            get { TransferListRow row = SelectedRow; return row == null ? 0 : row.TransferID; }
        }

        private FrameworkElement BuildToolbar()
        {
            StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            _btnNew = FormKit.PrimaryButton(LN.Get(LK.LN_STORE_TR_TT_NEW));
            _btnNew.Click += OnNewClicked;
            _btnOpen = FormKit.OutlineActionButton(LN.Get(LK.LN_STORE_TR_BTN_VIEW), 0);
            _btnOpen.Click += OnEditClicked;
            _btnDelete = FormKit.OutlineActionButton(LN.Get(LK.LN_STORE_TR_TT_DELETE), 0, false);
            // The async lambda is an async void event handler, so DeleteSelectedAsync is
            // responsible for handling its own exceptions.
            _btnDelete.Click += async (s, e) => await DeleteSelectedAsync();
            _btnPrint = FormKit.OutlineActionButton(LN.Get(LK.LN_STORE_TR_TT_PRINT), 0);
            _btnPrint.Click += OnPrintClicked;
            _btnPdf = FormKit.OutlineActionButton(LN.Get(LK.LN_STORE_TR_TT_PDF), 0);
            _btnPdf.Click += async (s, e) => await ExportStoreDocumentAsync();
            _btnPrintSettings = FormKit.OutlineActionButton(LN.Get(LK.LN_STORE_TR_TT_PRINT_SETTINGS), 0, false);
            _btnPrintSettings.Click += OnPrintSettingsClicked;
            _btnDetails = FormKit.OutlineActionButton(LN.Get(LK.LN_STORE_TR_SELECT_TO_VIEW_DETAILS), 0, false);
            _btnDetails.Click += OnToggleDetailsClicked;
            Button close = FormKit.GhostButton("✕", 34);
            close.Click += OnCloseClicked;
            // The close ghost button joins the same loop, so it too shows its tooltip while
            // disabled.
            foreach (Button b in new[] { _btnNew, _btnOpen, _btnDelete, _btnPrint, _btnPdf, _btnPrintSettings, _btnDetails, close })
            {
                ToolTipService.SetShowOnDisabled(b, true);
                bar.Children.Add(b);
            }
            return bar;
        }

        /// <summary>
        /// Builds the filter area: a wrap panel of fields and the search/reset buttons, then a row
        /// of chips. The fiscal combo has its own handler, separate from the other three combos,
        /// while all four share one key handler. Each out parameter assigns a control field as the
        /// field is built, so the handler wiring below can use those fields directly.
        /// </summary>
        private FrameworkElement BuildFilterBar()
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            WrapPanel fields = new WrapPanel();
            fields.Children.Add(FormKit.Field(LN.Get(LK.LN_STORE_TR_F_NO), out _txtNo));
            fields.Children.Add(FormKit.ComboField(LN.Get(LK.LN_STORE_TR_DET_FISCAL), out _cmbFiscal));
            fields.Children.Add(FormKit.ComboField(LN.Get(LK.LN_STORE_TR_DET_FROM), out _cmbSource));
            fields.Children.Add(FormKit.ComboField(LN.Get(LK.LN_STORE_TR_DET_TO), out _cmbDest));
            fields.Children.Add(FormKit.ComboField(LN.Get(LK.LN_STORE_TR_DET_CREATOR), out _cmbCreator));
            fields.Children.Add(FormKit.DateField(LN.Get(LK.LN_APP_DATE), out _dpFrom));
            fields.Children.Add(FormKit.DateField(LN.Get(LK.LN_APP_DATE), out _dpTo));
            _txtNo.TextChanged += OnNumberTextChanged;
            _cmbFiscal.SelectionChanged += OnFilterChangedAsync;
            foreach (ComboBox combo in new[] { _cmbSource, _cmbDest, _cmbCreator }) combo.SelectionChanged += OnFilterSelectionChanged;
            foreach (ComboBox combo in new[] { _cmbFiscal, _cmbSource, _cmbDest, _cmbCreator }) combo.PreviewKeyDown += OnComboKeyDown;
            foreach (DatePicker picker in new[] { _dpFrom, _dpTo }) picker.SelectedDateChanged += OnFilterDateChanged;
            _btnSearch = FormKit.PrimaryButton(LN.Get(LK.LN_APP_LOADING));
            // Search passes true to ReloadRowsAsync, unlike the debounced path, which passes
            // false.
            _btnSearch.Click += async (s, e) => await ReloadRowsAsync(true);
            _btnReset = FormKit.SecondaryButton(LN.Get(LK.LN_STORE_TR_FILTER_ALL));
            _btnReset.Click += async (s, e) => await ResetFiltersAsync();
            fields.Children.Add(FormKit.ButtonRow(_btnSearch, _btnReset));
            panel.Children.Add(fields);

            StackPanel chips = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            AddChip(chips, _typeChips, true, -1, LN.Get(LK.LN_STORE_TR_FILTER_ALL));
            // Type chips cover codes 0 through 5 plus the -1 "all" chip. Status chips below cover
            // 0 through 2 plus -1. A separator 16 wide divides the two groups visually.
            for (int type = 0; type <= 5; type++) AddChip(chips, _typeChips, true, type, TransferReportBuilder.GetSubtitleLabel(type));
            chips.Children.Add(new Separator { Width = 16 });
            AddChip(chips, _statusChips, false, -1, LN.Get(LK.LN_STORE_TR_FILTER_ALL));
            for (int status = 0; status <= 2; status++) AddChip(chips, _statusChips, false, status, TransferReportHelpers.StatusLabel(status));
            // Highlights the initial chips. With both filters at -1, each group starts with its
            // "all" chip active.
            UpdateChipStyles(_typeChips, _typeFilter);
            UpdateChipStyles(_statusChips, _statusFilter);
            panel.Children.Add(chips);
            return panel;
        }

        /// <summary>
        /// Creates one chip and gives it its own handler object that carries the chip's key, its
        /// group (type or status) and this view. The handler therefore knows which filter to change
        /// without parsing the button. Assigning by indexer means a repeated key replaces the
        /// earlier button in the dictionary, though both stay in the panel.
        /// </summary>
        private void AddChip(Panel host, Dictionary<int, Button> chips, bool isType, int key, string text)
        {
            Button chip = FormKit.OutlineActionButton(text, 0, false);
            chip.ToolTip = text;
            chip.Click += new FilterChipHandler { isType = isType, Owner = this, key = key }.OnChipClicked;
            chips[key] = chip;
            host.Children.Add(chip);
        }

        /// <summary>
        /// Marks exactly the chip whose key equals activeKey with the info colors and resets all
        /// others to the plain look. If activeKey matches no key, every chip in the group is drawn
        /// as inactive.
        /// </summary>
        private static void UpdateChipStyles(Dictionary<int, Button> chips, int activeKey)
        {
            foreach (KeyValuePair<int, Button> pair in chips)
            {
                bool active = pair.Key == activeKey;
                pair.Value.Background = active ? FormKit.SoftInfoBrush() : FormKit.SurfaceBrush();
                pair.Value.BorderBrush = active ? FormKit.SoftInfoBorderBrush() : FormKit.LineBrush();
                pair.Value.Foreground = active ? FormKit.PrimaryBrush() : FormKit.TextBrush();
            }
        }

        /// <summary>
        /// Stops the timer before reloading, so the debounce fires once per burst of edits instead
        /// of repeating every 350 ms while the reload runs.
        /// </summary>
        private async void OnFilterDebounceTick(object sender, EventArgs e)
        {
            _filterDebounce.Stop();
            await ReloadRowsAsync(false);
        }

        /// <summary>Reloads the fiscal date range of the chosen fiscal year into the date pickers.</summary>
        private Task ReloadFiscalRangeAsync()
        {
            return LoadFiscalRangeAsync();
        }

        /// <summary>Prints the selected transfer's document.</summary>
        private async Task PrintSelectedTransferAsync()
        {
            PermissionRecord permission = GetCurrentPermission();
            if (permission == null || !permission.CanPrint) { ShowToast(LN.Get(LK.LN_STORE_TR_DENY_PRINT)); return; }
            // The selected row is read here on the UI thread and stored in the builder. The work
            // passed to Task.Run then never touches the grid from a background thread.
            RowDocumentBuilder builder = new RowDocumentBuilder { row = SelectedRow };
            if (builder.row == null) { ShowToast(LN.Get(LK.LN_STORE_TR_SELECT_FIRST)); return; }
            TransferPrintModel document = await Task.Run(() => builder.BuildDocument());
            // The view may have been shut down while the document was being built. In that case
            // the method returns without showing any toast or report.
            if (_shutdown) return;
            if (document == null || document.Lines == null || document.Lines.Rows.Count == 0) { ShowToast(LN.Get(LK.LN_STORE_TR_NO_LINES)); return; }
            // permission.CanViewCost decides whether the report includes costs. The using block
            // disposes the report once PrintOrPreview returns.
            using (DevExpress.XtraReports.UI.XtraReport report = TransferReportBuilder.BuildTransferReport(document.Header, document.Lines, permission.CanViewCost, true))
                MelroliaPrintCenterService.PrintOrPreview(report, PermissionPage.StoreTransfer);
        }

        /// <summary>Exports the selected transfer's document to PDF; the export keeps its own busy state.</summary>
        private async Task ExportSelectedDocumentPdfAsync()
        {
            // Clears the working state before the export starts, so the export can manage busy
            // status itself.
            SetWorking(false);
            await ExportStoreDocumentAsync();
        }

        /// <summary>
        /// This async void handler catches everything, so a failed grid export is logged under the
        /// Printing category instead of escaping to the dispatcher.
        /// </summary>
        private async void OnExportClickedAsync(object sender, RoutedEventArgs e)
        {
            try { await ExportGridAsync(); }
            catch (Exception ex) { LogError(ex, MelroliaErrorCategory.Printing, "TransferListView.export", "export"); }
        }

        /// <summary>Reads for the list through the shared transfer helpers.</summary>
        private sealed class TransferListService
        {
            public LookupData LoadFilterMeta() => TransferReportHelpers.LoadLookups();

            /// <summary>
            /// Passes CancellationToken.None, so once started the list read cannot be cancelled
            /// through this call.
            /// </summary>
            public List<TransferListRow> LoadList(RalveDor.StoreTransfer.TransferFilter filter) => TransferReportHelpers.LoadTransferRows(filter, CancellationToken.None);

            /// <summary>
            /// Builds a row holding only the transfer ID and asks the shared helper for that
            /// transfer's document. It returns the document's line table, or a new empty DataTable
            /// when there is no document or no lines, so callers never receive null.
            /// </summary>
            public System.Data.DataTable LoadLineDetails(int transferId)
            {
                TransferListRow row = new TransferListRow { TransferID = transferId };
                TransferPrintModel document = TransferReportHelpers.BuildTransferDocument(row);
                return document == null || document.Lines == null ? new System.Data.DataTable() : document.Lines;
            }
        }
    }
}
