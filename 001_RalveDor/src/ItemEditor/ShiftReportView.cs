/*
 * Builds a right-to-left shift-history screen in code: a header, a filter bar with user and
 * cash-box combos, a status choice and a search box, a button bar, a read-only grid, and a summary
 * column. It loads no data itself. Buttons, Enter in the search box, a double-click on a data row,
 * and the F5, F2, Ctrl+P and Escape shortcuts only raise events for the host. The host fills the
 * combos with LoadUsers and LoadCashBoxes, then pushes results in through ShowRows and
 * ShowSummary, and can call ClearResults to show the loading overlay while a query runs. When the
 * filter bar builds a query, OnQueryBuilding adds the selected user and cash-box ids, with 0
 * meaning nothing chosen. The empty/loading message is an overlay stacked over the grid, toggled
 * by ShowEmpty and HideEmpty rather than replacing the grid.
 */
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using ItemCatalog.Views;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.Classes;

namespace ItemEditor
{
    /// <summary>
    /// سطح WPF بومی مرکز شیفت‌ها:
    /// هدر + فیلتر با <see cref="ReportFilterBar"/> + نوار دکمه‌های یک‌خطی
    /// (جستجو + <c>ریست</c> و «بازکردن/مشاهده/پیش‌نمایش/چاپ/بستن») +
    /// جدول تاریخچه + ستون خلاصه فقط‌خواندنِ سمت‌چپ.
    /// کنترل صرفاً «نمایش + رویداد» است؛ تنها یک سطرِ واقعی جدول می‌تواند انتخاب شود.
    /// </summary>
    internal sealed class ShiftReportView : UserControl
    {
        public const string ReportKey = "FrmPosShiftCenter";
        /// <summary>
        /// OnQueryBuilding stores the selected user and cash-box ids in the query's choices under
        /// these two keys. StatusChoiceKey names the segmented status choice registered on the
        /// filter bar, and StatusAll is its default option, which ResetFilters restores.
        /// </summary>
        public const string UserChoiceKey = "shiftuser";
        public const string CashBoxChoiceKey = "shiftbox";
        public const string StatusChoiceKey = "status";
        public const string StatusAll = "all";

        /// <summary>
        /// Both combos expect LookupItem entries; SelectCombo treats the first item with Id 0 as
        /// the "all" fallback.
        /// </summary>
        private readonly ComboBox _users;
        private readonly ComboBox _cashBoxes;
        private readonly TextBox _search;
        private readonly DataGrid _grid;
        private readonly TextBlock _countText;
        private readonly TextBlock _emptyTitle;
        private readonly TextBlock _emptyHint;
        /// <summary>
        /// Overlay holding the empty/loading message; it shares one grid cell with _grid and is
        /// added after it, so it draws on top when visible.
        /// </summary>
        private readonly Border _empty;
        /// <summary>
        /// Holds only the rows that ShowSummary rebuilds; the summary title sits in the parent
        /// panel, so clearing this one keeps the title.
        /// </summary>
        private readonly StackPanel _summary;
        private readonly Button _btnSearch;
        private readonly Button _btnReset;
        private readonly Button _btnOpenNew;
        private readonly Button _btnView;
        private readonly Button _btnPreview;
        private readonly Button _btnPrint;
        private readonly Button _btnClose;

        public ShiftReportView()
        {
            // Inherited by every child, so all grids are mirrored: column 0 is drawn on the right,
            // and anything in a last column ends up on the left edge.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            Background = ReportBrushes.Page;
            TextElement.SetForeground(this, ReportBrushes.Text);

            // Rows in order: header, filter bar, button bar, and a star row that gives the
            // remaining height to the grid and summary.
            Grid root = new Grid { Margin = new Thickness(14, 10, 14, 12) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // هدر
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // فیلترها (راست‌چین)
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // نوار دکمه‌ها
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // شبکه

            // ---- هدر ----
            StackPanel headers = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            headers.Children.Add(new TextBlock
            {
                Text = ApplicationCaptions.ShiftCenterTitle,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = ReportBrushes.Text,
                TextAlignment = TextAlignment.Left
            });
            headers.Children.Add(new TextBlock
            {
                Text = ApplicationCaptions.ShiftCenterSubtitle,
                FontSize = 12.5,
                Foreground = ReportBrushes.Muted,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap
            });
            root.Children.Add(headers);

            // ---- فیلتر (راست‌چین) ----
            Filters = new ReportFilterBar(MelroliaLocalization.Common.ShowReport);
            Filters.CalendarYearWithoutFiscalYear = true;
            Filters.UseDateRange(ReportDateMode.Range, PosShiftCodec.DatePreset);

            // SelectedUserId reads the Id of the selected LookupItem from this combo and falls
            // back to 0.
            _users = ReportControlFactory.CreateComboBox();
            _users.DisplayMemberPath = MelroliaLocalization.Posting.FieldName;
            AutomationProperties.SetName(_users, ApplicationCaptions.OpenedBy);
            Filters.AddCustomField(ApplicationCaptions.OpenedBy, _users, 1.2, 170);

            _cashBoxes = ReportControlFactory.CreateComboBox();
            _cashBoxes.DisplayMemberPath = MelroliaLocalization.Posting.FieldName;
            AutomationProperties.SetName(_cashBoxes, ApplicationCaptions.CashBoxTitle);
            Filters.AddCustomField(ApplicationCaptions.CashBoxTitle, _cashBoxes, 1.2, 180);

            // The open and closed option keys are the same PosShiftCodec values that ShowRows
            // compares raw status text against, so the filter and the grid's status column use one
            // set of codes.
            Filters.AddChoice(StatusChoiceKey,
                MelroliaLocalization.Common.Status,
                new[]
                {
                    new KeyValuePair<string, string>(StatusAll, MelroliaLocalization.Inventory.AllStatuses),
                    new KeyValuePair<string, string>(PosShiftCodec.Open, ApplicationCaptions.ShiftStatusOpen),
                    new KeyValuePair<string, string>(PosShiftCodec.Closed, ApplicationCaptions.ShiftStatusClosed)
                },
                StatusAll,
                null,
                true);

            _search = new TextBox
            {
                Height = 38,
                FontFamily = FormKit.UiFont(),
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left,
                ToolTip = ApplicationCaptions.ShiftSearchHint
            };
            AutomationProperties.SetName(_search, MelroliaLocalization.Common.Search);
            // Enter in the search box raises SearchRequested directly, without waiting for the
            // search button.
            _search.KeyDown += SearchOnKeyDown;
            Filters.AddCustomField(MelroliaLocalization.Common.Search, _search, 1.6, 200);
            // User and cash box are custom fields, not choices owned by the bar, so their ids are
            // injected into each query here.
            Filters.QueryBuilding += OnQueryBuilding;
            Grid.SetRow(Filters, 1);
            root.Children.Add(Filters);

            // ---- نوار دکمه‌ها: جستجوی یک‌خطی یکسان + لبه عملیات ----
            Grid bar = new Grid { Margin = new Thickness(0, 10, 0, 10) };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            WrapPanel leftButtons = new WrapPanel { Orientation = Orientation.Horizontal };
            _btnSearch = Standard(
                FormKit.GradientPrimaryButton(MelroliaLocalization.Common.Search, 104),
                MelroliaLocalization.Common.SearchCommandTooltip);
            // The buttons only forward to events; with no subscriber, a click does nothing.
            _btnSearch.Click += (sender, e) => SearchRequested?.Invoke();
            _btnReset = Standard(
                FormKit.OutlineActionButton(MelroliaLocalization.Common.Reset, 118),
                MelroliaLocalization.Common.ResetCommandTooltip);
            _btnReset.Click += (sender, e) => ResetRequested?.Invoke();
            leftButtons.Children.Add(_btnSearch);
            leftButtons.Children.Add(_btnReset);
            // A 1-pixel vertical rule separating search/reset from the shift actions.
            leftButtons.Children.Add(new Border
            {
                Width = 1,
                Height = 30,
                Background = ReportBrushes.Line,
                Margin = new Thickness(4, 0, 12, 0)
            });

            _btnOpenNew = Standard(
                FormKit.PrimaryButton(ApplicationCaptions.OpenShift, 158),
                ApplicationCaptions.OpenShiftCommandTooltip);
            _btnOpenNew.Click += (sender, e) => OpenNewRequested?.Invoke();
            _btnView = Standard(
                FormKit.OutlineActionButton(MelroliaLocalization.Common.Open, 156),
                MelroliaLocalization.Common.OpenSelectedCommandTooltip);
            _btnView.Click += (sender, e) => OpenSelectedRequested?.Invoke();
            _btnPreview = Standard(
                FormKit.OutlineActionButton(MelroliaLocalization.Common.PrintPreview, 96),
                MelroliaLocalization.Common.PrintPreviewCommandTooltip);
            _btnPreview.Click += (sender, e) => PreviewRequested?.Invoke();
            _btnPrint = Standard(
                FormKit.OutlineActionButton(MelroliaLocalization.Common.MenuPrint, 96),
                MelroliaLocalization.Common.PrintDocumentCommandTooltip);
            _btnPrint.Click += (sender, e) =>
            {
                // The value from MelroliaDocumentPrintSettings.IsControlHeld is read at click time
                // and passed as PrintRequested's argument; the Ctrl+P shortcut in OnPreviewKeyDown
                // always passes false instead.
                bool direct = MelroliaDocumentPrintSettings.IsControlHeld();
                PrintRequested?.Invoke(direct);
            };
            leftButtons.Children.Add(_btnOpenNew);
            leftButtons.Children.Add(_btnView);
            leftButtons.Children.Add(_btnPreview);
            leftButtons.Children.Add(_btnPrint);
            bar.Children.Add(leftButtons);

            _btnClose = Standard(
                FormKit.OutlineActionButton(MelroliaLocalization.Common.Cancel, 90, danger: false),
                MelroliaLocalization.Common.CloseCommandTooltip);
            // Overrides the 8-pixel trailing margin that Standard gave it, since this button
            // stands alone at the edge of the bar.
            _btnClose.Margin = new Thickness(0);
            _btnClose.Click += (sender, e) => CloseRequested?.Invoke();
            Grid.SetColumn(_btnClose, 2);
            bar.Children.Add(_btnClose);
            Grid.SetRow(bar, 2);
            root.Children.Add(bar);

            // ---- ستون خلاصه + شبکه ----
            Grid content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });
            Grid.SetRow(content, 3);
            root.Children.Add(content);

            Grid listArea = new Grid();
            listArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            listArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            _countText = new TextBlock
            {
                FontSize = 12,
                Foreground = ReportBrushes.Muted,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(4, 0, 4, 6)
            };
            listArea.Children.Add(_countText);

            _grid = FormKit.MakeGrid();
            // فهرست فقط‌خواندنی است؛ ارتفاع ردیف‌ها و ترتیب ستون‌ها ثابت می‌مانند.
            _grid.RowHeight = 40;
            _grid.FontSize = 13;
            _grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            _grid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _grid.CanUserReorderColumns = false;
            _grid.CanUserResizeRows = false;
            AutomationProperties.SetName(_grid, ApplicationCaptions.ShiftCenterTitle);
            BuildColumns();
            // Forwarded without arguments; handlers read SelectedRow, which filters out unusable
            // rows.
            _grid.SelectionChanged += (sender, e) => SelectionChanged?.Invoke();
            _grid.MouseDoubleClick += GridOnMouseDoubleClick;

            _emptyTitle = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            _emptyHint = new TextBlock
            {
                FontSize = 12.5,
                Foreground = ReportBrushes.Muted,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460,
                Margin = new Thickness(0, 6, 0, 0)
            };
            StackPanel emptyContent = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24)
            };
            emptyContent.Children.Add(_emptyTitle);
            emptyContent.Children.Add(_emptyHint);
            // Starts collapsed, but the constructor's final ShowEmpty call makes it visible with
            // the loading title. IsHitTestVisible false lets mouse input reach the grid
            // underneath.
            _empty = new Border
            {
                Background = ReportBrushes.Surface,
                Child = emptyContent,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };

            // Order matters: _empty is added second so it covers _grid in the same cell.
            Grid gridStack = new Grid();
            gridStack.Children.Add(_grid);
            gridStack.Children.Add(_empty);
            Border gridSurface = new Border
            {
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(1),
                Child = gridStack,
                SnapsToDevicePixels = true
            };
            Grid.SetRow(gridSurface, 1);
            listArea.Children.Add(gridSurface);
            content.Children.Add(listArea);

            // ستون خلاصه آماری «بر اساس فیلترها» (فقط‌خواندنِ سمت چپ صفحه).
            _summary = new StackPanel();
            StackPanel summaryPanel = new StackPanel();
            summaryPanel.Children.Add(new TextBlock
            {
                Text = ApplicationCaptions.ShiftSummaryTitle,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = ReportBrushes.Text,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8)
            });
            summaryPanel.Children.Add(_summary);
            Border summaryBox = new Border
            {
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 22, 0, 0),
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = summaryPanel
                }
            };
            Grid.SetColumn(summaryBox, 2);
            content.Children.Add(summaryBox);

            Content = root;
            // PreviewKeyDown tunnels, so the shortcuts are seen before the focused child (search
            // box or grid) handles the key.
            PreviewKeyDown += OnPreviewKeyDown;
            // Starting state, before the host supplies data: the loading overlay over an empty
            // grid and the empty-summary message.
            ShowEmpty(ApplicationCaptions.ShiftLoadingTitle, null);
            ShowSummary(null, ApplicationCaptions.ShiftSummaryEmpty);
        }

        public ReportFilterBar Filters { get; private set; }

        /// <summary>
        /// Returns 0 when nothing is selected or the item is not a LookupItem; 0 is also the id of
        /// the "all" entry by SelectCombo's convention.
        /// </summary>
        public int SelectedUserId => _users.SelectedItem is LookupItem item ? item.Id : 0;
        public int SelectedCashBoxId => _cashBoxes.SelectedItem is LookupItem item ? item.Id : 0;
        /// <summary>
        /// The setter turns null into an empty string, so SearchText never returns null.
        /// </summary>
        public string SearchText { get => _search.Text ?? string.Empty; set => _search.Text = value ?? string.Empty; }

        /// <summary>سطر واقعی ردیف جاری جدول؛ سطر حذف‌شده یا جداشده رد می‌شود.</summary>
        public DataRow SelectedRow
        {
            get
            {
                // Returns null when the selected item is not a DataRowView, or when its row is
                // deleted or detached; reading fields from a deleted DataRow throws, so callers
                // get null instead.
                if (!(_grid.SelectedItem is DataRowView view)
                    || view.Row == null
                    || view.Row.RowState == DataRowState.Deleted
                    || view.Row.RowState == DataRowState.Detached)
                {
                    return null;
                }
                return view.Row;
            }
        }

        public event Action SearchRequested;
        public event Action ResetRequested;
        public event Action OpenNewRequested;
        public event Action OpenSelectedRequested;
        public event Action PreviewRequested;
        /// <summary>
        /// Carries the print-mode flag: the print button passes the result of IsControlHeld, and
        /// Ctrl+P passes false.
        /// </summary>
        public event Action<bool> PrintRequested;
        public event Action CloseRequested;
        public event Action SelectionChanged;

        /// <summary>پر کردن فهرست کاربران.</summary>
        public void LoadUsers(IList<LookupItem> source, int selectedId)
        {
            FillCombo(_users, source, selectedId);
        }

        /// <summary>پر کردن فهرست صندوق‌ها.</summary>
        public void LoadCashBoxes(IList<LookupItem> source, int selectedId)
        {
            FillCombo(_cashBoxes, source, selectedId);
        }

        /// <summary>
        /// The argument is used as the end of the range. Its time part is dropped, and the start is
        /// seven days earlier, so a value at 15:30 on day D gives D−7 through D. If the filter bar
        /// has no date range, nothing changes.
        /// </summary>
        public void ApplyDateRange(DateTime from)
        {
            ReportDateRangePicker range = Filters.DateRange;
            if (range == null)
            {
                return;
            }
            DateTime normalized = from.Date;
            DateTime week = normalized.AddDays(-7);
            range.SetRange(week, normalized);
            // Clearing the picker first makes assigning the start date an actual change, so a
            // SelectedDateChanged notification is raised even when the picker already held that
            // date.
            range.FromPicker.SelectedDate = null;
            range.FromPicker.SelectedDate = week;
        }

        /// <summary>ریست تمام فیلترهای تاریخچه به پیش‌فرض هفت روز اخیر.</summary>
        public void ResetFilters(DateTime from)
        {
            // Each combo goes to its first Id 0 item; if a combo has no such item, its selection
            // becomes null. The status choice returns to StatusAll, and the search text is
            // cleared.
            ApplyDateRange(from);
            SelectCombo(_users, 0);
            SelectCombo(_cashBoxes, 0);
            ReportSegmentedChoice status = Filters.ChoiceControl(StatusChoiceKey);
            if (status != null)
            {
                status.Select(StatusAll);
            }
            _search.Text = string.Empty;
        }

        /// <summary>انتخاب کاربر با شناسه مشخص.</summary>
        public void SelectUser(int userId) => SelectCombo(_users, userId);

        /// <summary>انتخاب صندوق با شناسه مشخص.</summary>
        public void SelectCashBox(int cashBoxId) => SelectCombo(_cashBoxes, cashBoxId);

        /// <summary>
        /// نمایش جدول و انتخاب ردیف با شناسه <paramref name="selectedId"/>
        /// یا در نبود آن، نخستین ردیف.
        /// </summary>
        public void ShowRows(DataTable table, long selectedId)
        {
            // Detaching the old source first means a null table leaves the grid empty; in that
            // case only the count text is cleared and the overlay keeps its current state.
            _grid.ItemsSource = null;
            if (table == null)
            {
                _countText.Text = string.Empty;
                return;
            }

            // ستون نمایشی «وضعیت» (باز/بسته) در حافظه ساخته می‌شود؛
            // مقدار خام ستون وضعیت بدون تغییر می‌ماند.
            if (!table.Columns.Contains(PosShiftCodec.StatusDisplayColumn))
            {
                table.Columns.Add(PosShiftCodec.StatusDisplayColumn, typeof(string));
            }
            int open = 0;
            foreach (DataRow row in table.Rows)
            {
                // DBNull becomes an empty string. Matching is case-insensitive, so any casing of
                // the open or closed code gets the localized caption; other values are shown as
                // the raw text.
                string raw = row[PosShiftCodec.Status] == DBNull.Value
                    ? string.Empty
                    : Convert.ToString(row[PosShiftCodec.Status]);
                bool isOpen = string.Equals(raw, PosShiftCodec.Open, StringComparison.OrdinalIgnoreCase);
                bool isClosed = string.Equals(raw, PosShiftCodec.Closed, StringComparison.OrdinalIgnoreCase);
                if (isOpen)
                {
                    open++;
                }
                row[PosShiftCodec.StatusDisplayColumn] = isOpen
                    ? ApplicationCaptions.ShiftStatusOpen
                    : isClosed ? ApplicationCaptions.ShiftStatusClosed : raw;
            }
            // Writing the display column marks each row Modified; AcceptChanges sets them back to
            // Unchanged. This also commits any changes the caller had pending and removes rows
            // marked Deleted.
            table.AcceptChanges();
            _grid.ItemsSource = table.DefaultView;
            // With 12 rows of which 3 are open, the text is the prefix, "12", then ShiftOfWhich
            // and "3"; with no open shifts the second part is left out. Counts use invariant
            // digits.
            _countText.Text = ApplicationCaptions.ShiftSelectedCountPrefix
                + table.Rows.Count.ToString(CultureInfo.InvariantCulture)
                + (open > 0
                    ? ApplicationCaptions.ShiftOfWhich + open.ToString(CultureInfo.InvariantCulture)
                    : string.Empty);

            // An empty result shows the overlay with both title and hint instead of a blank grid.
            if (table.Rows.Count == 0)
            {
                ShowEmpty(ApplicationCaptions.ShiftEmptyTitle, ApplicationCaptions.ShiftEmptyHint);
            }
            else
            {
                HideEmpty();
                object target = null;
                // Searches DefaultView, so the view's current sort decides which row counts as
                // first. A selectedId of 0 or less skips matching, and the first row is selected.
                foreach (DataRowView view in table.DefaultView)
                {
                    if (selectedId > 0 && FormKit.SafeLong(view, PosShiftCodec.Id, 0L) == selectedId)
                    {
                        target = view;
                        break;
                    }
                }
                _grid.SelectedItem = target ?? table.DefaultView[0];
                if (_grid.SelectedItem != null)
                {
                    // Scrolls the chosen row into view, which matters when the preserved selection
                    // is far down the list.
                    _grid.ScrollIntoView(_grid.SelectedItem);
                }
            }
        }

        /// <summary>پاک کردن جدول و نمایش وضعیت «در حال بارگیری».</summary>
        public void ClearResults()
        {
            // Shows the loading overlay with its hint; the summary column is not touched here.
            _grid.ItemsSource = null;
            _countText.Text = string.Empty;
            ShowEmpty(ApplicationCaptions.ShiftLoadingTitle, ApplicationCaptions.ShiftLoadingHint);
        }

        /// <summary>
        /// پر کردن ستون خلاصه آماری (فقط‌خواندنِ سمت چپ صفحه).
        /// مقادیر چپ‌چین نمایش داده می‌شوند؛ مقادیر دارای
        /// <see cref="ReportLine.Ltr"/> چپ‌به‌راست و راست‌چین نمایش داده می‌شوند.
        /// </summary>
        public void ShowSummary(IList<ReportLine> items, string emptyMessage)
        {
            // A null or empty list shows only the muted emptyMessage (null becomes empty text).
            _summary.Children.Clear();
            if (items == null || items.Count == 0)
            {
                _summary.Children.Add(new TextBlock
                {
                    Text = emptyMessage ?? string.Empty,
                    Foreground = ReportBrushes.Muted,
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Left
                });
                return;
            }
            foreach (ReportLine item in items)
            {
                // Each line is a two-column grid: a fixed 104-pixel caption and a star-width value
                // that wraps.
                Grid row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.Children.Add(new TextBlock
                {
                    Text = item.Caption,
                    Foreground = ReportBrushes.Muted,
                    FontSize = 12.3,
                    TextAlignment = TextAlignment.Left,
                    TextWrapping = TextWrapping.Wrap
                });
                TextBlock value = new TextBlock
                {
                    Text = item.Value,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = item.Tone < 0
                        ? ReportBrushes.Negative
                        : item.Tone > 0 ? ReportBrushes.Positive : ReportBrushes.Text
                };
                // Ltr values switch to left-to-right flow so numbers and Latin text read correctly
                // inside the right-to-left page.
                if (item.Ltr)
                {
                    value.FlowDirection = FlowDirection.LeftToRight;
                    value.TextAlignment = TextAlignment.Right;
                }
                else
                {
                    value.TextAlignment = TextAlignment.Left;
                }
                Grid.SetColumn(value, 1);
                row.Children.Add(value);
                _summary.Children.Add(row);
            }
        }

        private void BuildColumns()
        {
            // Used as a StringFormat: a format such as N0 becomes "{0:N0}" in the four-argument
            // Add.
            string numberFormat = UiFactory.GetNumericFormat();

            // Calls with four arguments, including null, get the left-to-right, right-aligned cell
            // style; those with three arguments use the shared FormKit cell style. Either way the
            // binding uses the DataRowView indexer with the column name.
            Add(PosShiftCodec.Id, ApplicationCaptions.ShiftColumnRow, 90, null);
            Add(PosShiftCodec.User, ApplicationCaptions.OpenedBy, 150);
            Add(PosShiftCodec.CashBoxName, ApplicationCaptions.CashBoxTitle, 160);
            Add(PosShiftCodec.OpeningAmount, ApplicationCaptions.ShiftColumnOpeningAmount, 130);
            Add(PosShiftCodec.OpenedAt, ApplicationCaptions.ShiftColumnOpenedAt, 140,
                PosShiftCodec.ViewDateTimePattern);
            Add(PosShiftCodec.ClosedAt, ApplicationCaptions.ShiftColumnClosedAt, 140,
                PosShiftCodec.ViewDateTimePattern);
            Add(PosShiftCodec.SystemTotal, ApplicationCaptions.ShiftColumnSystemTotal, 110, numberFormat);
            Add(PosShiftCodec.ActualTotal, ApplicationCaptions.ShiftColumnActualTotal, 115, numberFormat);
            Add(PosShiftCodec.Difference, ApplicationCaptions.ShiftColumnDifference, 110, numberFormat);
            Add(PosShiftCodec.InvoiceCount, ApplicationCaptions.ShiftColumnInvoiceCount, 105, numberFormat);
            Add(PosShiftCodec.OpenNote, ApplicationCaptions.ShiftColumnOpenNote, 80, null);
            Add(PosShiftCodec.CloseNote, ApplicationCaptions.ShiftColumnCloseNote, 95, null);
            Add(PosShiftCodec.StatusDisplayColumn, MelroliaLocalization.Common.Status, 85);
            Add(PosShiftCodec.TenantSubdomain, ApplicationCaptions.ShiftColumnTenant, 220);
        }

        private void Add(string binding, string header, double width)
        {
            // One-way, read-only binding. SortMemberPath is the raw column name, so header sorting
            // goes through the DataView on the underlying values.
            DataGridTextColumn column = new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding("[" + binding + "]") { Mode = System.Windows.Data.BindingMode.OneWay },
                Width = new DataGridLength(width),
                ElementStyle = FormKit.CellTextStyle(),
                HeaderStyle = FormKit.HeaderTextStyle(),
                IsReadOnly = true,
                SortMemberPath = binding
            };
            _grid.Columns.Add(column);
        }

        /// <summary>
        /// ستونی با سلول چپ‌به‌راست و متن راست‌چین؛ در صورت وجود
        /// <paramref name="stringFormat"/> مقدار با همان فرمت نمایش داده می‌شود.
        /// </summary>
        private void Add(string binding, string header, double width, string stringFormat)
        {
            // With an invariant ConverterCulture, dates and numbers use the same separators
            // whatever the UI culture is.
            System.Windows.Data.Binding binder = new System.Windows.Data.Binding("[" + binding + "]")
            {
                Mode = System.Windows.Data.BindingMode.OneWay,
                ConverterCulture = CultureInfo.InvariantCulture
            };
            // With a null or blank format, the value is shown as converted, with no StringFormat.
            if (!string.IsNullOrWhiteSpace(stringFormat))
            {
                binder.StringFormat = "{0:" + stringFormat + "}";
            }
            // A fresh Style per column gives these cells left-to-right flow, right alignment,
            // vertical centring and 8-pixel side padding.
            Style cellStyle = new Style(typeof(TextBlock));
            cellStyle.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight));
            cellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
            cellStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            cellStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            cellStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(8, 0, 8, 0)));
            DataGridTextColumn column = new DataGridTextColumn
            {
                Header = header,
                Binding = binder,
                Width = new DataGridLength(width),
                ElementStyle = cellStyle,
                HeaderStyle = FormKit.HeaderTextStyle(),
                IsReadOnly = true,
                SortMemberPath = binding
            };
            _grid.Columns.Add(column);
        }

        /// <summary>
        /// Gives every bar button the same height, font size and 8-pixel trailing margin, and shows
        /// its tooltip even while the button is disabled.
        /// </summary>
        private static Button Standard(Button button, string tooltip)
        {
            button.Height = 44;
            button.FontSize = 13.5;
            button.Margin = new Thickness(0, 0, 8, 0);
            button.ToolTip = tooltip;
            ToolTipService.SetShowOnDisabled(button, true);
            return button;
        }

        /// <summary>
        /// A null or blank hint collapses the hint line, so the title stays centred on its own.
        /// </summary>
        private void ShowEmpty(string title, string hint)
        {
            _emptyTitle.Text = title ?? string.Empty;
            _emptyHint.Text = hint ?? string.Empty;
            _emptyHint.Visibility = string.IsNullOrWhiteSpace(hint) ? Visibility.Collapsed : Visibility.Visible;
            _empty.Visibility = Visibility.Visible;
        }

        private void HideEmpty() => _empty.Visibility = Visibility.Collapsed;

        private static void FillCombo(ComboBox combo, IList<LookupItem> source, int selectedId)
        {
            // A null source becomes an empty list; the combo is then cleared, and SelectCombo
            // finds nothing and sets the selection to null.
            combo.ItemsSource = source ?? new List<LookupItem>();
            SelectCombo(combo, selectedId);
        }

        /// <summary>گزینه دارای شناسهٔ داده‌شده یا در نبود آن گزینه «همه».</summary>
        private static void SelectCombo(ComboBox combo, int id)
        {
            LookupItem exact = null;
            LookupItem all = null;
            foreach (object raw in combo.Items)
            {
                if (!(raw is LookupItem item))
                {
                    continue;
                }
                if (item.Id == 0 && all == null)
                {
                    all = item;
                }
                if (item.Id == id)
                {
                    exact = item;
                    break;
                }
            }
            combo.SelectedItem = exact ?? all;
        }

        private void SearchOnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Return)
            {
                return;
            }
            // Marking the key handled stops the Enter from being processed further by the text
            // box.
            e.Handled = true;
            SearchRequested?.Invoke();
        }

        private void OnQueryBuilding(ReportQueryBuilder query)
        {
            // Ids are written as invariant strings, so user 12 gives "12" and no selection gives
            // "0".
            query.Choices[UserChoiceKey] = SelectedUserId.ToString(CultureInfo.InvariantCulture);
            query.Choices[CashBoxChoiceKey] = SelectedCashBoxId.ToString(CultureInfo.InvariantCulture);
        }

        private void GridOnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // فقط دابل‌کلیک روی ردیف داده؛ هدر و فضای خالی انتخاب نمی‌کنند.
            if (UiFactory.FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject) == null)
            {
                return;
            }
            e.Handled = true;
            OpenSelectedRequested?.Invoke();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+P only checks that Control is among the modifiers, so Ctrl+Shift+P also
            // matches. F5, F2 and Escape require that no modifier is held.
            bool control = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None)
            {
                // Setting Handled during the tunnelling pass keeps the key from reaching the
                // focused child; for example, F2 never reaches the DataGrid.
                e.Handled = true;
                SearchRequested?.Invoke();
            }
            else if (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                OpenNewRequested?.Invoke();
            }
            else if (control && e.Key == Key.P)
            {
                e.Handled = true;
                PrintRequested?.Invoke(false);
            }
            else if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                CloseRequested?.Invoke();
            }
        }
    }
}
