/*
 * Builds a right-to-left frame around report content that comes from outside: a header card with
 * the title and command buttons, a row of scope chips and a stale banner, a filter slot, and a
 * report surface layered with an empty-state card, a busy overlay and a short-lived toast, all
 * under a help panel that spans every row. Commands leave the shell only as events such as
 * LoadRequested, PrintRequested and PdfRequested, so the shell itself never prints or exports.
 * Busy, data, permission and density state live in fields and meet in UpdateCommandState, which is
 * re-run after each change so the buttons and their menu twins agree. An attached load controller
 * drives ShowBusy and HideBusy through its StateChanged event. Keyboard and outer mouse handlers
 * route Esc, Ctrl+Q, Ctrl+P, F5, Enter and clicks outside the validation popup.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative.Reports;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// قالب التقارير العربي. لا يطبع ولا يصدر: هذه مسؤوليات التقرير نفسه.
    /// هذا القالب مسؤول عن: الهوية البصرية، أزرار الأوامر، البطاقة المركزية
    /// للأخطاء، حالة الانشغال، شريط الحالة وأمثلة إيضاح التقرير.
    /// </summary>
    public sealed class ReportShell : UserControl
    {
        private readonly TextBlock _title;
        private readonly WrapPanel _chips;
        private readonly Border _staleBanner;
        private readonly TextBlock _staleText;
        /// <summary>
        /// _pdf, _excel and _templateSettings are shown only at Full density, and _more only below
        /// it. ApplyDensity switches them, and _badge stays collapsed until a validation status
        /// other than None arrives.
        /// </summary>
        private readonly Button _badge, _load, _print, _pdf, _excel, _templateSettings, _help, _more;
        private readonly TextBlock _badgeGlyph, _badgeText;
        private readonly Popup _badgePopup;
        private readonly StackPanel _badgeList;
        private readonly ContextMenu _moreMenu;
        /// <summary>
        /// Menu twins of buttons that move into the «more» menu at narrower densities.
        /// UpdateCommandState copies their enabled state and tooltip from the matching buttons, so
        /// both paths offer the same commands.
        /// </summary>
        private readonly MenuItem _pdfItem, _excelItem, _templateSettingsItem, _autoRunItem;
        private readonly Separator _moreSeparator;
        /// <summary>
        /// Label text blocks captured from ConfigureCommandButton, so ApplyDensity can hide them
        /// and shrink _load and _help to icon width.
        /// </summary>
        private TextBlock _loadLabel;
        private TextBlock _helpLabel;
        /// <summary>
        /// These flags record whether the report wants the auto-run box and the template button at
        /// all. Without them, a later density change back to Full would reveal an element the
        /// report had hidden.
        /// </summary>
        private bool _autoRunAvailable;
        private bool _templateSettingsAvailable;
        /// <summary>
        /// Starts at Full until the command strip reports another value through DensityChanged.
        /// </summary>
        private ReportCommandDensity _density = ReportCommandDensity.Full;
        /// <summary>
        /// Widths that ApplyDensity switches between. At Tiny density _load drops from 114 to 40
        /// units. At any density other than Full, _help drops from 104 to 40.
        /// </summary>
        private const double LoadButtonWidth = 114;
        private const double HelpButtonWidth = 104;
        private const double GlyphButtonWidth = 40;
        /// <summary>أيقونة زر «المزيد»، ولا تحتاج إلى نص عربي.</summary>
        private const string MoreGlyph = "\uE712";
        private readonly CheckBox _autoRun;
        /// <summary>
        /// Set only while SetAutoRun changes the check box. While it is set, the Checked and
        /// Unchecked handlers do not raise AutoRunChanged, so a programmatic restore is not
        /// reported as a user choice.
        /// </summary>
        private bool _syncAutoRun;
        /// <summary>
        /// Carries from OnPreviewKeyDown to OnKeyDown the fact that this Esc press already closed
        /// the help panel. The same key then does not also cancel a load or close the validation
        /// popup.
        /// </summary>
        private bool _escClosedHelp;
        public event Action LoadRequested;
        public event Action PrintRequested, PdfRequested, ExcelRequested, TemplateSettingsRequested, CancelRequested, HelpRequested;
        public event Action<bool> AutoRunChanged;

        private readonly Grid _root;
        private readonly ReportHelpPanel _helpPanel;
        private readonly ContentPresenter _filterHost;
        private readonly ContentPresenter _contentHost;
        private readonly ReportBusyOverlay _busy;
        private readonly Grid _empty;
        private readonly Border _emptyCircle;
        private readonly TextBlock _emptyGlyph, _emptyTitle, _emptyHint;
        private readonly Border _toast;
        private readonly TextBlock _toastText;
        /// <summary>
        /// Each ShowToast restarts the four-second count, and the Tick handler below stops the
        /// timer and hides the toast, so it fires once per toast.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _toastTimer =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };

        /// <summary>
        /// May be null. Attach subscribes to its StateChanged, and the busy overlay's cancel calls
        /// its Cancel when one is attached.
        /// </summary>
        private IReportLoadController _controller;
        /// <summary>
        /// Starts as Empty, and SetValidation substitutes Empty for null, so _validation is never
        /// null when RefreshBadgeList reads it.
        /// </summary>
        private ReportValidationState _validation = ReportValidationState.Empty;
        /// <summary>
        /// Print and export start permitted but no data is present, so print, PDF and Excel begin
        /// disabled until SetHasData(true).
        /// </summary>
        private bool _canPrint = true, _canExport = true, _hasData;

        /// <summary>
        /// Builds the whole tree once. The root grid has four rows: header, chips and stale banner,
        /// filters, and the content area, which takes all remaining height.
        /// </summary>
        public ReportShell()
        {
            this.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            this.FontFamily = ReportGlyphs.UiFont;
            this.Background = ReportBrushes.Page;
            this.UseLayoutRounding = true;
            this.SnapsToDevicePixels = true;
            this.Foreground = ReportBrushes.Text;
            // The shell itself takes no keyboard focus. Its key handlers are reached through
            // routed events raised by focused children such as filter controls.
            Focusable = false;

            _root = new Grid { Margin = new Thickness(10, 6, 10, 8) };
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // صف الترويسة والأوامر في بطاقة واحدة.
            _title = new TextBlock
            {
                FontSize = 15.5,
                FontWeight = FontWeights.Bold,
                Foreground = ReportBrushes.Text,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Left
            };
            // The strip holds the command buttons and reports its density through DensityChanged,
            // which is wired to ApplyDensity further down.
            var commandPanel = new ReportCommandStrip();
            // زر التحقق يشرح حالة التقرير (لا شيء، نجاح، تحذير، خطأ).
            _badgeGlyph = ReportGlyphs.Glyph(ReportGlyphs.Positive, 12, ReportBrushes.Success);
            _badgeText = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(5, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var badgeContent = new StackPanel { Orientation = Orientation.Horizontal };
            badgeContent.Children.Add(_badgeGlyph);
            badgeContent.Children.Add(_badgeText);
            badgeContent.Children.Add(ReportGlyphs.Glyph(ReportGlyphs.Expand, 9, ReportBrushes.Muted));
            // Created with empty text and width 0, then given a composite content of status glyph,
            // badge text and expand arrow. It stays collapsed until SetValidation receives a
            // status other than None.
            _badge = FormKit.OutlineActionButton(string.Empty, 0, false);
            _badge.Content = badgeContent;
            _badge.Height = 31;
            _badge.Padding = new Thickness(10, 0, 10, 0);
            _badge.Margin = new Thickness(0, 0, 8, 0);
            _badge.Visibility = Visibility.Collapsed;
            _badge.ToolTip = ReportLoadText.Validation;
            // Clicking toggles the popup. OnOuterMouseDown ignores clicks on this button, so the
            // toggle is not undone by the outer handler in the same click.
            _badge.Click += (s, e) => ToggleValidationPopup();
            commandPanel.Children.Add(_badge);
            // The out label is kept so ApplyDensity can hide the text at Tiny density and leave
            // only the refresh glyph.
            _load = ConfigureCommandButton(FormKit.GradientPrimaryButton(string.Empty, LoadButtonWidth), ReportGlyphs.Refresh,
                ReportLoadText.Load, ReportLoadText.LoadTip, Brushes.White, out _loadLabel);
            // Goes through RaiseLoad, which drops the request while busy or while the button is
            // disabled.
            _load.Click += (s, e) => RaiseLoad();

            _print = ConfigureCommandButton(FormKit.OutlineActionButton(string.Empty, 82, false), ReportGlyphs.Print,
                ReportLoadText.Print, ReportLoadText.PrintTip, ReportBrushes.PrimaryDark);
            // Each export command re-checks IsEnabled before raising its event. The menu items and
            // keyboard shortcuts apply the same guard, so every entry point obeys
            // UpdateCommandState.
            _print.Click += (s, e) => { if (_print.IsEnabled) PrintRequested?.Invoke(); };

            _pdf = ConfigureCommandButton(FormKit.OutlineActionButton(string.Empty, 68, false), ReportGlyphs.Pdf,
                ReportLoadText.Pdf, ReportLoadText.PdfTip, ReportBrushes.Negative);
            _pdf.Click += (s, e) => { if (_pdf.IsEnabled) PdfRequested?.Invoke(); };

            _excel = ConfigureCommandButton(FormKit.OutlineActionButton(string.Empty, 74, false), ReportGlyphs.Excel,
                ReportLoadText.Excel, ReportLoadText.ExcelTip, ReportBrushes.Positive);
            _excel.Click += (s, e) => { if (_excel.IsEnabled) ExcelRequested?.Invoke(); };

            // قالب الطباعة: زر مستقل يُظهره التقرير فقط عند توفر الحوار.
            _templateSettings = FormKit.OutlineActionButton(ReportLoadText.TemplateSettings, 138, false);
            _templateSettings.Height = 31;
            _templateSettings.FontSize = 11.8;
            _templateSettings.Padding = new Thickness(8, 0, 8, 0);
            _templateSettings.Margin = new Thickness(0, 0, 5, 0);
            _templateSettings.ToolTip = ReportLoadText.TemplateSettingsTip;
            _templateSettings.Visibility = Visibility.Collapsed;
            _templateSettings.Click += (s, e) => TemplateSettingsRequested?.Invoke();

            _help = ConfigureCommandButton(FormKit.OutlineActionButton(string.Empty, HelpButtonWidth, false), ReportGlyphs.Help,
                ReportLoadText.Help, ReportLoadText.HelpTip, ReportBrushes.PrimaryDark, out _helpLabel);
            // The help button gets the soft info colours over the outline style, so it stands
            // apart from the data commands.
            _help.Background = ReportBrushes.InfoSoft;
            _help.BorderBrush = ReportBrushes.InfoBorder;
            _help.Foreground = ReportBrushes.PrimaryDark;
            _help.Click += (s, e) => HelpRequested?.Invoke();

            // MoreGlyph with empty text gives an icon-only button at GlyphButtonWidth. It is
            // hidden at Full density, where every command has its own button.
            _more = ConfigureCommandButton(FormKit.OutlineActionButton(string.Empty, GlyphButtonWidth, false),
                MoreGlyph, string.Empty, ReportLoadText.MoreTip, ReportBrushes.PrimaryDark);
            _more.Visibility = Visibility.Collapsed;
            _more.Click += (s, e) => OpenMoreMenu();

            // The PDF menu item reuses the PDF tooltip text as its header, and its handler tests
            // the PDF button's IsEnabled rather than its own.
            _pdfItem = new MenuItem { Header = ReportLoadText.PdfTip };
            _pdfItem.Click += (s, e) => { if (_pdf.IsEnabled) PdfRequested?.Invoke(); };
            _excelItem = new MenuItem { Header = ReportLoadText.ExcelMenu };
            _excelItem.Click += (s, e) => { if (_excel.IsEnabled) ExcelRequested?.Invoke(); };
            // بند «الإعدادات» في قائمة «المزيد»: قالب الطباعة حين يضيق الشريط عن زره.
            _templateSettingsItem = new MenuItem { Header = ReportLoadText.Settings, Visibility = Visibility.Collapsed };
            _templateSettingsItem.Click += (s, e) => TemplateSettingsRequested?.Invoke();
            _moreSeparator = new Separator();
            _autoRunItem = new MenuItem { Header = ReportLoadText.AutoRun, IsCheckable = true };
            // Setting the check box fires its Checked or Unchecked handler. As a result,
            // AutoRunChanged is raised once through this menu path as well, and the check box
            // remains the single source of the value.
            _autoRunItem.Click += (s, e) => _autoRun.IsChecked = _autoRunItem.IsChecked;
            // The menu opens beneath _more and uses the same right-to-left direction and font as
            // the shell.
            _moreMenu = new ContextMenu
            {
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                FontFamily = ReportGlyphs.UiFont,
                PlacementTarget = _more,
                Placement = PlacementMode.Bottom
            };
            _moreMenu.Items.Add(_pdfItem);
            _moreMenu.Items.Add(_excelItem);
            _moreMenu.Items.Add(_templateSettingsItem);
            _moreMenu.Items.Add(_moreSeparator);
            _moreMenu.Items.Add(_autoRunItem);
            // The menu item's click handler above refers to _autoRun before this assignment. That
            // is fine because the handler runs only after construction finishes.
            _autoRun = new CheckBox
            {
                Content = ReportLoadText.AutoRun,
                FontSize = 11,
                Foreground = ReportBrushes.Muted,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = ReportLoadText.AutoRunTip
            };
            // Both handlers pass the new checked value. They stay silent while _syncAutoRun is
            // set.
            _autoRun.Checked += (s, e) => { if (!_syncAutoRun) AutoRunChanged?.Invoke(true); };
            _autoRun.Unchecked += (s, e) => { if (!_syncAutoRun) AutoRunChanged?.Invoke(false); };
            commandPanel.Children.Add(_autoRun);
            commandPanel.Children.Add(_load);
            commandPanel.Children.Add(_print);
            commandPanel.Children.Add(_pdf);
            commandPanel.Children.Add(_excel);
            commandPanel.Children.Add(_templateSettings);
            commandPanel.Children.Add(_more);
            commandPanel.Children.Add(_help);
            // Density changes from the strip hide or show buttons and then re-run
            // UpdateCommandState.
            commandPanel.DensityChanged += ApplyDensity;

            // Placed in row 0 by default, since no row is set on it.
            var header = new ReportHeaderPanel(_title, commandPanel);
            _root.Children.Add(header);

            // شرائح ملخص النطاق تحت الترويسة.
            _chips = new WrapPanel { Margin = new Thickness(0, 3, 0, 0), Visibility = Visibility.Collapsed };
            _staleText = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ReportBrushes.Warning,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 10, 0)
            };
            // The banner's refresh button uses RaiseLoad, with the same busy and enabled guard as
            // the main load button.
            var staleAction = FormKit.OutlineActionButton(ReportLoadText.Refresh, 0, false);
            staleAction.Height = 24;
            staleAction.FontSize = 11;
            staleAction.Padding = new Thickness(8, 0, 8, 0);
            staleAction.Click += (s, e) => RaiseLoad();
            var staleContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            staleContent.Children.Add(ReportGlyphs.Glyph(ReportGlyphs.Warning, 12, ReportBrushes.Warning));
            staleContent.Children.Add(_staleText);
            staleContent.Children.Add(staleAction);
            // Collapsed until SetStale(true) is called while data is present.
            _staleBanner = new Border
            {
                Background = ReportBrushes.WarningSoft,
                BorderBrush = ReportBrushes.WarningBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(0, 3, 0, 0),
                Visibility = Visibility.Collapsed,
                Child = staleContent
            };
            // Chips and stale banner share one stack in the Auto-height row 1. When both are
            // collapsed, the row shrinks to zero.
            var summaryBar = new StackPanel();
            summaryBar.Children.Add(_chips);
            summaryBar.Children.Add(_staleBanner);
            Grid.SetRow(summaryBar, 1);
            _root.Children.Add(summaryBar);

            // صف الفلاتر يُملأ من التقرير.
            _filterHost = new ContentPresenter { Margin = new Thickness(0, 5, 0, 0) };
            Grid.SetRow(_filterHost, 2);
            _root.Children.Add(_filterHost);

            // منطقة التقرير + الغطاء والفارغ والتنبيهات.
            var contentHost = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            var reportSurface = new Border
            {
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(1),
                SnapsToDevicePixels = true
            };
            // Hosts whatever ReportContent is set to. SetStale dims it to 0.72 opacity while the
            // data is out of date.
            _contentHost = new ContentPresenter();
            reportSurface.Child = _contentHost;
            contentHost.Children.Add(reportSurface);

            // غطاء خلو البيانات بدل الفجوة البيضاء عند ظهور نسخة فارغة.
            _emptyGlyph = ReportGlyphs.Glyph(ReportGlyphs.Report, 26, ReportBrushes.Primary);
            _emptyCircle = new Border
            {
                Width = 64, Height = 64, CornerRadius = new CornerRadius(32),
                Background = ReportBrushes.InfoSoft,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = _emptyGlyph
            };
            _emptyTitle = new TextBlock
            {
                FontSize = 15.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 14, 0, 4),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            _emptyHint = new TextBlock
            {
                FontSize = 12.5,
                Foreground = ReportBrushes.Muted,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460
            };
            var emptyStack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24)
            };
            emptyStack.Children.Add(_emptyCircle);
            emptyStack.Children.Add(_emptyTitle);
            emptyStack.Children.Add(_emptyHint);
            // داخل الورقة نفسها لا طبقة بكامل العرض.
            _empty = new Grid { Background = ReportBrushes.Surface, Margin = new Thickness(1), Visibility = Visibility.Collapsed };
            _empty.Children.Add(emptyStack);
            contentHost.Children.Add(_empty);

            // The same 1-unit inset as the empty card keeps the overlay inside the surface border.
            _busy = new ReportBusyOverlay { Margin = new Thickness(1) };
            // Cancel first raises CancelRequested for the report, then cancels the attached
            // controller if there is one. The report hears of it even when no controller is
            // attached.
            _busy.CancelRequested += () =>
            {
                CancelRequested?.Invoke();
                _controller?.Cancel();
            };
            contentHost.Children.Add(_busy);

            // تنبيه لحظي يظهر فوق المنطقة مدة قصيرة ثم يختفي من تلقاء نفسه.
            _toastText = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
            // Hit testing is off, so clicks pass through the toast to the report underneath while
            // it is shown.
            _toast = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 8, 16, 9),
                Margin = new Thickness(0, 0, 0, 16),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = ReportBrushes.Success,
                Child = _toastText,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 16, ShadowDepth = 2, Direction = 270,
                    Opacity = 0.18, Color = Color.FromRgb(15, 23, 42)
                }
            };
            contentHost.Children.Add(_toast);
            // Stopping inside Tick makes the timer one-shot, and ShowToast starts it again for the
            // next message.
            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); _toast.Visibility = Visibility.Collapsed; };

            Grid.SetRow(contentHost, 3);
            _root.Children.Add(contentHost);

            // نافذة تفاصيل التحقق المنبثقة تحت زر التحقق.
            _badgeList = new StackPanel();
            var badgePopupBorder = new Border
            {
                Width = 400,
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(8, 4, 8, 12),
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                Child = new ScrollViewer
                {
                    MaxHeight = 360,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = _badgeList
                },
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 18, ShadowDepth = 3, Direction = 270,
                    Opacity = 0.16, Color = Color.FromRgb(15, 23, 42)
                }
            };
            // Sets the font on the popup border itself, so the popup's text uses the UI font.
            System.Windows.Documents.TextElement.SetFontFamily(badgePopupBorder, ReportGlyphs.UiFont);
            // StaysOpen is true, so the popup does not close by itself. OnOuterMouseDown, Esc,
            // Unloaded, ShowBusy, SetValidation, OpenMoreMenu and ReleaseTimers close it
            // explicitly.
            _badgePopup = new Popup
            {
                PlacementTarget = _badge,
                Placement = PlacementMode.Bottom,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                StaysOpen = true,
                AllowsTransparency = true,
                Focusable = false,
                Child = badgePopupBorder
            };

            // لوحة المساعدة في الجذر نفسه تغطي الصفوف كلها.
            _helpPanel = new ReportHelpPanel();
            Grid.SetRow(_helpPanel, 0);
            Grid.SetRowSpan(_helpPanel, 4);
            _root.Children.Add(_helpPanel);

            Content = _root;
            // handledEventsToo is true, so these handlers run even after a child has handled the
            // event. OnKeyDown depends on this to inspect e.Handled for Enter.
            AddHandler(PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);
            AddHandler(KeyDownEvent, new KeyEventHandler(OnKeyDown), true);
            AddHandler(PreviewMouseDownEvent, new MouseButtonEventHandler(OnOuterMouseDown), true);
            // Unloading closes the popup and stops the toast timer and busy overlay, so none of
            // them outlive the control.
            Unloaded += (s, e) => { _badgePopup.IsOpen = false; ReleaseTimers(); };
            // A fresh shell shows the Idle card, and print and export start disabled because
            // _hasData is false.
            ShowEmpty(ReportEmptyKind.Idle);
            UpdateCommandState();
        }

        // Properties

        public string Title { get { return _title.Text; } set { _title.Text = value ?? string.Empty; } }
        /// <summary>
        /// SetChips reads this as a ReportFilterBar to suppress duplicate chips. Assign filters
        /// before calling SetChips, or the duplicates stay.
        /// </summary>
        public UIElement FilterContent { get { return _filterHost.Content as UIElement; } set { _filterHost.Content = value; } }
        public UIElement ReportContent { get { return _contentHost.Content as UIElement; } set { _contentHost.Content = value; } }
        /// <summary>
        /// Reads the overlay's own state, so it is true between ShowBusy and HideBusy.
        /// </summary>
        public bool IsBusy { get { return _busy.IsActive; } }
        public ReportValidationState Validation { get { return _validation; } }

        /// <summary>زر التحميل.</summary>
        public Button LoadButton { get { return _load; } }

        /// <summary>ما إذا كانت نافذة تفاصيل التحقق مفتوحة.</summary>
        public bool IsValidationPopupOpen { get { return _badgePopup.IsOpen; } }

        /// <summary>طبقة المساعدة المغطية للتقرير.</summary>
        public ReportHelpPanel HelpPanel { get { return _helpPanel; } }

        /// <summary>التشغيل التلقائي للتقرير عند فتحه.</summary>
        public bool AutoRunEnabled { get { return _autoRun.IsChecked == true; } }

        /// <summary>يضبطه التقرير عند فتحه حسب تذكّر المستخدم وظهور البند أصلًا.</summary>
        public void SetAutoRun(bool enabled, bool visible)
        {
            // The flag is raised before the check box changes and cleared in finally, so
            // AutoRunChanged is not raised for this restore even if a handler throws.
            _syncAutoRun = true;
            try
            {
                _autoRun.IsChecked = enabled;
                _autoRunAvailable = visible;
                // The box is shown only when the report allows it and the density is Full.
                // Otherwise the «more» menu shows it as a checkable item.
                _autoRun.Visibility = visible && _density == ReportCommandDensity.Full ? Visibility.Visible : Visibility.Collapsed;
            }
            finally { _syncAutoRun = false; }
        }

        // API

        public void SetChips(System.Collections.Generic.IEnumerable<ReportChip> chips)
        {
            // Rebuilds from scratch on each call, so passing null or an empty sequence clears the
            // bar and collapses it.
            _chips.Children.Clear();
            var filterBar = FilterContent as ReportFilterBar;
            // Null entries are skipped, as are chips whose caption matches a control already
            // present in the filter bar.
            foreach (var chip in chips ?? Enumerable.Empty<ReportChip>())
                if (chip != null && !DuplicatesControl(chip, filterBar))
                    _chips.Children.Add(BuildChip(chip));
            // The bar is visible only when at least one chip survives the filtering.
            _chips.Visibility = _chips.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// الشرائح التي تكرر عناصر شريط الفلاتر نفسها (السنة، الفترة، المركز،
        /// الحساب) لا تُعرض مرة أخرى.
        /// </summary>
        private static bool DuplicatesControl(ReportChip chip, ReportFilterBar filterBar)
        {
            // With no filter bar hosted, nothing counts as a duplicate and every chip is shown.
            if (filterBar == null || chip == null) return false;
            var caption = chip.Caption ?? string.Empty;
            // Captions are compared ordinally against fixed texts. A year chip is dropped only
            // when the bar actually has a fiscal year picker, and the same holds for the range,
            // centre and account checks.
            if (filterBar.FiscalYearPicker != null && string.Equals(caption, ReportLoadText.ChipYear, StringComparison.Ordinal)) return true;
            if (filterBar.DateRange != null
                && (string.Equals(caption, ReportLoadText.ChipTo, StringComparison.Ordinal)
                    || string.Equals(caption, ReportLoadText.ChipFrom, StringComparison.Ordinal))) return true;
            if (filterBar.CostCenter != null && string.Equals(caption, ReportLoadText.ChipCenter, StringComparison.Ordinal)) return true;
            if (filterBar.Account != null && string.Equals(caption, ReportLoadText.ChipAccount, StringComparison.Ordinal)) return true;
            return false;
        }

        public void SetStale(bool stale, string message = null)
        {
            if (_staleBanner == null) return;
            // The banner appears only over existing data. If stale is false or no data is present,
            // the banner hides and the content returns to full opacity.
            if (!stale || !_hasData)
            {
                _staleBanner.Visibility = Visibility.Collapsed;
                if (_contentHost != null) _contentHost.Opacity = 1;
                return;
            }
            // A blank message falls back to the default stale text, and any other message is
            // trimmed.
            _staleText.Text = string.IsNullOrWhiteSpace(message) ? ReportLoadText.StaleFallback : message.Trim();
            _staleBanner.Visibility = Visibility.Visible;
            if (_contentHost != null) _contentHost.Opacity = 0.72;
        }

        public void SetValidation(ReportValidationState state)
        {
            // A null state becomes Empty, so the badge is treated like state None and collapsed.
            _validation = state ?? ReportValidationState.Empty;
            // تجديد التحقق يطوي النافذة المفتوحة.
            _badgePopup.IsOpen = false;
            if (_validation.Status == ReportValidationStatus.None)
            {
                _badge.Visibility = Visibility.Collapsed;
                return;
            }
            Brush fg, bg, border;
            string glyph;
            // One status picks foreground, background, border and glyph together. The badge and
            // the popup header therefore always share a colour scheme.
            StatusBrushes(_validation.Status, out fg, out bg, out border, out glyph);
            _badge.Background = bg;
            _badge.BorderBrush = border;
            _badgeGlyph.Text = glyph;
            _badgeGlyph.Foreground = fg;
            _badgeText.Text = _validation.BadgeText;
            _badgeText.Foreground = fg;
            _badge.Visibility = Visibility.Visible;
            // The list is rebuilt only when the badge is visible. For None the old list stays but
            // cannot be opened, because OpenValidationPopup requires a visible badge.
            RefreshBadgeList();
        }

        /// <summary>
        /// Hides the empty card and closes the popup before the overlay appears. Running
        /// UpdateCommandState afterwards disables load, print, PDF and Excel while the overlay is
        /// active.
        /// </summary>
        public void ShowBusy(string message, bool cancellable = true)
        {
            HideEmpty();
            _badgePopup.IsOpen = false;
            _busy.Show(message, cancellable);
            UpdateCommandState();
        }

        /// <summary>
        /// The empty card is not shown again here. The caller chooses between SetHasData, ShowEmpty
        /// or leaving the surface as it is.
        /// </summary>
        public void HideBusy()
        {
            _busy.Hide();
            UpdateCommandState();
        }

        /// <summary>البطاقة المركزية للحالة الفارغة أو الخطأ: العنوان والتلميح.</summary>
        public void ShowEmpty(ReportEmptyKind kind, string title = null, string hint = null)
        {
            // NoData and Error get their own glyph and colours. Idle and any other kind fall to
            // the default branch.
            switch (kind)
            {
                case ReportEmptyKind.NoData:
                    _emptyGlyph.Text = ReportGlyphs.Subject;
                    _emptyGlyph.Foreground = ReportBrushes.Muted;
                    _emptyCircle.Background = ReportBrushes.HoverRow;
                    // Only null falls back to the default text. An empty string is kept, giving a
                    // blank title.
                    _emptyTitle.Text = title ?? ReportLoadText.NoData;
                    _emptyHint.Text = hint ?? ReportLoadText.NoDataHint;
                    break;
                case ReportEmptyKind.Error:
                    _emptyGlyph.Text = ReportGlyphs.Warning;
                    _emptyGlyph.Foreground = ReportBrushes.Danger;
                    _emptyCircle.Background = ReportBrushes.DangerSoft;
                    _emptyTitle.Text = title ?? ReportLoadText.ErrorTitle;
                    _emptyHint.Text = hint ?? ReportLoadText.ErrorHint;
                    break;
                default:
                    _emptyGlyph.Text = ReportGlyphs.Report;
                    _emptyGlyph.Foreground = ReportBrushes.Primary;
                    _emptyCircle.Background = ReportBrushes.InfoSoft;
                    _emptyTitle.Text = title ?? ReportLoadText.Idle;
                    _emptyHint.Text = hint ?? ReportLoadText.IdleHint;
                    break;
            }
            _empty.Visibility = Visibility.Visible;
        }

        public void HideEmpty() { _empty.Visibility = Visibility.Collapsed; }

        /// <summary>تنبيه لحظي يختفي من تلقاء نفسه (نجاح الطباعة مثلًا).</summary>
        public void ShowToast(string message, ReportChipTone tone = ReportChipTone.Success)
        {
            // Blank messages are ignored, which leaves the current toast and its timer untouched.
            if (string.IsNullOrWhiteSpace(message)) return;
            _toastText.Text = message.Trim();
            // Danger, Warning and Info map to their own brushes. Success and any other tone get
            // the success background.
            _toast.Background = tone == ReportChipTone.Danger ? ReportBrushes.Danger
                : tone == ReportChipTone.Warning ? ReportBrushes.Warning
                : tone == ReportChipTone.Info ? ReportBrushes.Primary : ReportBrushes.Success;
            _toast.Visibility = Visibility.Visible;
            // Stop then Start restarts the count. A second toast shown three seconds after the
            // first stays a full four seconds.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>يوقف مؤقت التنبيه ويخفي الانشغال ويطوي نافذة التحقق.</summary>
        public void ReleaseTimers()
        {
            // Safe to call more than once. Each step only stops, hides or closes something.
            _toastTimer.Stop();
            _busy.Hide();
            _badgePopup.IsOpen = false;
        }

        public void SetPermissions(bool canPrint, bool canExport)
        {
            _canPrint = canPrint;
            _canExport = canExport;
            // Permissions only feed the enabled flags and tooltips, so buttons stay visible and
            // explain why they are disabled.
            UpdateCommandState();
        }

        public void SetHasData(bool hasData)
        {
            _hasData = hasData;
            // True hides the empty card. False leaves the card as it is, and the caller decides
            // whether to show one.
            if (hasData) HideEmpty();
            UpdateCommandState();
        }

        /// <summary>ربط متحكم التحميل: الحالة تُترجم تلقائيًا إلى انشغال الواجهة.</summary>
        public void Attach(IReportLoadController controller)
        {
            // The previous controller is unsubscribed first, so replacing or clearing it with null
            // leaves no stale handler. The controller's current state is not applied until its
            // next StateChanged.
            if (_controller != null) _controller.StateChanged -= OnStateChanged;
            _controller = controller;
            if (_controller != null) _controller.StateChanged += OnStateChanged;
        }

        /// <summary>يفتح بطاقة التحقق إن كان زرها ظاهرًا.</summary>
        public void OpenValidationPopup()
        {
            // Does nothing while the badge is collapsed, so the popup never opens over an empty or
            // stale list.
            if (_badge.Visibility != Visibility.Visible) return;
            _badgePopup.IsOpen = true;
        }

        public void CloseValidationPopup() { _badgePopup.IsOpen = false; }

        private void OnStateChanged(ReportLoadStatus status)
        {
            // Loading shows the overlay with the controller's busy message. Every other status
            // hides it.
            if (status == ReportLoadStatus.Loading)
                ShowBusy(_controller != null ? _controller.BusyMessage : null);
            else
                HideBusy();
        }

        private void RaiseLoad()
        {
            // Both guards matter: Enter and F5 reach this method without going through the button.
            if (IsBusy || !_load.IsEnabled) return;
            LoadRequested?.Invoke();
        }

        private void UpdateCommandState()
        {
            // Worked example: not busy, data present, canPrint false, canExport true. Load and
            // Excel are enabled, while print and PDF are disabled with the no-permission tip. PDF
            // follows the print permission, not the export one.
            bool busy = _busy.IsActive;
            // الأزرار تبقى مرئية وإن تعطلت، ويوضح تلميحها سبب الامتناع.
            _load.IsEnabled = !busy;
            _print.IsEnabled = !busy && _hasData && _canPrint;
            _pdf.IsEnabled = !busy && _hasData && _canPrint;
            _excel.IsEnabled = !busy && _hasData && _canExport;
            _print.ToolTip = _canPrint ? ReportLoadText.PrintTip : ReportLoadText.NoPermission;
            _pdf.ToolTip = _canPrint ? ReportLoadText.PdfTip : ReportLoadText.NoPermission;
            _excel.ToolTip = _canExport ? ReportLoadText.ExcelTip : ReportLoadText.NoExportPermission;
            // Menu items copy the button state, so the «more» menu obeys the same busy, data and
            // permission rules.
            _pdfItem.IsEnabled = _pdf.IsEnabled;
            _excelItem.IsEnabled = _excel.IsEnabled;
            _pdfItem.ToolTip = _pdf.ToolTip;
            _excelItem.ToolTip = _excel.ToolTip;
        }

        /// <summary>إظهار زر قالب الطباعة وبنده في قائمة «المزيد».</summary>
        public void SetTemplateSettingsAvailable(bool visible)
        {
            // The flag is stored so a later ApplyDensity can bring the button back at Full
            // density.
            _templateSettingsAvailable = visible;
            _templateSettings.Visibility = visible && _density == ReportCommandDensity.Full
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The menu item depends only on availability. The menu itself is reachable only below
            // Full, where the button is hidden.
            _templateSettingsItem.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// في الكثافة الكاملة تظهر الأزرار كلها؛ في الكثافات الضيقة تنتقل PDF وExcel
        /// والإعدادات إلى «المزيد»، وفي الصغرى يبقى زر التحميل أيقونة وحدها.
        /// </summary>
        private void ApplyDensity(ReportCommandDensity density)
        {
            // Stored so SetAutoRun and SetTemplateSettingsAvailable can honour the current density
            // when they run later.
            _density = density;
            bool full = density == ReportCommandDensity.Full;
            // Densities other than Full and Tiny move PDF, Excel and template settings into «more»
            // but keep the load label. Tiny also reduces the load button to its glyph.
            bool tiny = density == ReportCommandDensity.Tiny;
            _pdf.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
            _excel.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
            _templateSettings.Visibility = full && _templateSettingsAvailable ? Visibility.Visible : Visibility.Collapsed;
            _more.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
            _autoRun.Visibility = full && _autoRunAvailable ? Visibility.Visible : Visibility.Collapsed;
            // At Tiny the label is collapsed and its left margin set to 0, so the glyph sits
            // centred in the 40-unit button.
            _loadLabel.Visibility = tiny ? Visibility.Collapsed : Visibility.Visible;
            _loadLabel.Margin = new Thickness(tiny ? 0 : 6, 0, 0, 0);
            _load.Width = tiny ? GlyphButtonWidth : LoadButtonWidth;
            _load.MinWidth = _load.Width;
            // The help label is dropped at every density below Full, which is earlier than the
            // load label.
            if (_helpLabel != null)
            {
                _helpLabel.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
                _helpLabel.Margin = new Thickness(full ? 6 : 0, 0, 0, 0);
                _help.Width = full ? HelpButtonWidth : GlyphButtonWidth;
                _help.MinWidth = _help.Width;
            }
            // Returning to Full closes an open «more» menu, since _more itself becomes hidden.
            if (full) _moreMenu.IsOpen = false;
            UpdateCommandState();
        }

        private void OpenMoreMenu()
        {
            // Before opening, the popup is closed, command state is refreshed and the auto-run
            // item and its separator are synced with the hidden check box.
            _badgePopup.IsOpen = false;
            UpdateCommandState();
            _autoRunItem.Visibility = _autoRunAvailable ? Visibility.Visible : Visibility.Collapsed;
            _moreSeparator.Visibility = _autoRunItem.Visibility;
            // The item's check mark is copied from the check box each time, because the box may
            // have changed while the menu was closed.
            _autoRunItem.IsChecked = _autoRun.IsChecked == true;
            _moreMenu.IsOpen = true;
        }

        /// <summary>
        /// While help is open, the preview pass absorbs every key that does not come from inside
        /// the help panel. Esc and Ctrl+Q close the panel instead.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Cleared on every key, so the flag only ever describes the current press.
            _escClosedHelp = false;
            if (!_helpPanel.IsOpen) return;
            if (e.Key == Key.Escape || (e.Key == Key.Q && Keyboard.Modifiers == ModifierKeys.Control))
            {
                // Only Esc sets the flag. Ctrl+Q closes the panel without marking anything for
                // OnKeyDown's Esc branch.
                _escClosedHelp = e.Key == Key.Escape;
                _helpPanel.Close();
                e.Handled = true;
                return;
            }
            // Keys typed inside the help panel pass through untouched, so its own controls keep
            // working.
            if (FindAncestor<ReportHelpPanel>(e.OriginalSource as DependencyObject) != null) return;
            // Any other key is swallowed, so filters and content behind the open panel do not
            // react.
            e.Handled = true;
        }

        /// <summary>Ctrl+Q مساعدة، Esc إغلاق أو إلغاء، Ctrl+P طباعة، F5 وEnter تحميل.</summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Q raises HelpRequested here whether or not the help panel is open.
            if (e.Key == Key.Q && Keyboard.Modifiers == ModifierKeys.Control)
            {
                HelpRequested?.Invoke();
                e.Handled = true;
                return;
            }
            // While help is open, only Esc goes past this point. F5, Enter and Ctrl+P do nothing.
            if (_helpPanel.IsOpen && e.Key != Key.Escape) return;

            if (e.Key == Key.Escape)
            {
                // Esc steps through one action per press in this order: the help just closed in
                // preview, open help, busy cancel, popup close.
                if (_escClosedHelp) { _escClosedHelp = false; e.Handled = true; return; }
                if (_helpPanel.IsOpen) { _helpPanel.Close(); e.Handled = true; return; }
                // A busy load is cancelled through the overlay's RaiseCancel.
                if (_busy.IsActive) { _busy.RaiseCancel(); e.Handled = true; return; }
                if (_badgePopup.IsOpen) { _badgePopup.IsOpen = false; e.Handled = true; }
                return;
            }
            // Ctrl+P is marked handled even when printing is disabled, so the shortcut goes no
            // further up the tree.
            if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (_print.IsEnabled) PrintRequested?.Invoke();
                e.Handled = true;
                return;
            }
            // F5 loads only without modifiers, so Ctrl+F5 and Shift+F5 are left to other handlers.
            if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None)
            {
                RaiseLoad();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                // Shift+Enter, Ctrl+Enter and other modified Enters never start a load.
                if (Keyboard.Modifiers != ModifierKeys.None) return;
                var origin = e.OriginalSource as DependencyObject;
                // An Enter already handled by a button or a MelroliaAccountLookup was that
                // control's own action, so it must not also start a load. Enter handled by any
                // other control still loads.
                if (e.Handled)
                {
                    if (FindAncestor<ButtonBase>(origin) != null || FindAncestor<MelroliaAccountLookup>(origin) != null) return;
                }
                // Enter on a combo box with its drop-down open chooses an item instead of loading.
                var combo = FindAncestor<ComboBox>(origin);
                if (combo != null && combo.IsDropDownOpen) return;
                // Enter inside an element marked with ReportContentMarker belongs to the report
                // content and does not load.
                if (FindAncestor<ReportContentMarker>(origin) != null) return;
                RaiseLoad();
                // Handled after loading, so no outer handler acts on the same Enter.
                e.Handled = true;
            }
        }

        /// <summary>النقر خارج النافذة يطويها.</summary>
        private void OnOuterMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The handler runs on every mouse press in the shell, but does nothing unless the
            // popup is open.
            if (!_badgePopup.IsOpen) return;
            // نقرة الزر نفسه تبدّل النافذة في Click، فلا تُغلق هنا وإلا أُعيد فتحها.
            if (FindAncestor<Button>(e.OriginalSource as DependencyObject) == _badge) return;
            // A press anywhere else in the shell closes the popup.
            _badgePopup.IsOpen = false;
        }

        private void ToggleValidationPopup() { _badgePopup.IsOpen = !_badgePopup.IsOpen; }

        private void RefreshBadgeList()
        {
            // Rebuilds the whole list, made of a header row, an empty note when there are no
            // messages, one card per message and an optional source line.
            _badgeList.Children.Clear();
            Brush fg, bg, border;
            string glyph;
            StatusBrushes(_validation.Status, out fg, out bg, out border, out glyph);

            // رأس البطاقة: حالة التقرير بوضوح.
            var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            headerRow.Children.Add(new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                Background = bg,
                Child = ReportGlyphs.Glyph(glyph, 14, fg)
            });
            var titleStack = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock { Text = ReportLoadText.BadgeTitle, FontSize = 14, FontWeight = FontWeights.Bold });
            titleStack.Children.Add(new TextBlock { Text = _validation.BadgeText, FontSize = 12, Foreground = fg });
            headerRow.Children.Add(titleStack);
            _badgeList.Children.Add(headerRow);

            // With no messages, a short note stands in for the list under the header.
            if (_validation.Messages.Count == 0)
            {
                _badgeList.Children.Add(new TextBlock
                {
                    Text = ReportLoadText.BadgeEmpty,
                    Foreground = ReportBrushes.Muted,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 4)
                });
            }

            foreach (var msg in _validation.Messages)
            {
                Brush mFg, mBg, mBorder;
                string mGlyph;
                // A message with severity None takes the overall status. For example, a None
                // message under a Warning state is drawn in warning colours.
                StatusBrushes(msg.Severity == ReportValidationStatus.None ? _validation.Status : msg.Severity,
                    out mFg, out mBg, out mBorder, out mGlyph);
                var itemRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                itemRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                itemRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var icon = ReportGlyphs.Glyph(mGlyph, 12, mFg);
                icon.VerticalAlignment = VerticalAlignment.Top;
                icon.Margin = new Thickness(0, 4, 0, 0);
                itemRow.Children.Add(icon);
                var textStack = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
                textStack.Children.Add(new TextBlock { Text = msg.Text, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, LineHeight = 20 });
                // The reason code block is added only for a non-empty code, and it sits collapsed
                // inside an Expander.
                if (msg.Code.Length > 0)
                {
                    // رمز القاعدة بتخطيط LTR، للتشخيص فقط.
                    var codeBlock = new TextBlock
                    {
                        Text = msg.Code,
                        FontSize = 10.5,
                        Foreground = ReportBrushes.Faint,
                        FlowDirection = System.Windows.FlowDirection.LeftToRight,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 2, 0, 0)
                    };
                    // الرمز الداخلي معلومات دعم: يبقى داخل ترويسة قابلة للفتح،
                    // مطويًّا افتراضيًّا.
                    textStack.Children.Add(new Expander
                    {
                        Header = ReportLoadText.ReasonCodeHeader,
                        FontSize = 10.5,
                        Foreground = ReportBrushes.Faint,
                        Margin = new Thickness(0, 2, 0, 0),
                        IsExpanded = false,
                        Content = codeBlock
                    });
                }
                Grid.SetColumn(textStack, 1);
                itemRow.Children.Add(textStack);
                _badgeList.Children.Add(new Border
                {
                    Background = mBg,
                    BorderBrush = mBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 0, 6),
                    Child = itemRow
                });
            }

            // The source line is added only when the caption has visible text, prefixed by the
            // fixed source label.
            if (!string.IsNullOrWhiteSpace(_validation.SourceCaption))
            {
                _badgeList.Children.Add(new TextBlock
                {
                    Text = ReportLoadText.BadgeSource + _validation.SourceCaption,
                    Foreground = ReportBrushes.Muted,
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }
        }

        /// <summary>
        /// زر موحد الشكل (أيقونة + نص) يُظهر تلميحه حتى وهو معطل.
        /// </summary>
        private static Button ConfigureCommandButton(Button button, string glyph, string text, string tip, Brush fg)
        {
            // Overload for buttons whose label never needs to change. The label is discarded.
            TextBlock label;
            return ConfigureCommandButton(button, glyph, text, tip, fg, out label);
        }

        private static Button ConfigureCommandButton(Button button, string glyph, string text, string tip, Brush fg, out TextBlock label)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(ReportGlyphs.Glyph(glyph, 12, fg));
            label = new TextBlock
            {
                Text = text,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(label);
            button.Content = content;
            button.Height = 31;
            button.FontSize = 12;
            button.Padding = new Thickness(8, 0, 8, 0);
            button.ToolTip = tip;
            button.Margin = new Thickness(0, 0, 5, 0);
            // ShowOnDisabled lets a disabled button still show its tooltip, which
            // UpdateCommandState sets to the no-permission text.
            ToolTipService.SetShowOnDisabled(button, true);
            return button;
        }

        /// <summary>
        /// Tone picks the chip colours. None and any tone other than the four listed keep the
        /// neutral text, surface and line brushes.
        /// </summary>
        private static UIElement BuildChip(ReportChip chip)
        {
            Brush fg = ReportBrushes.TextSoft;
            Brush bg = ReportBrushes.Surface;
            Brush border = ReportBrushes.Line;
            switch (chip.Tone)
            {
                case ReportChipTone.Info: fg = ReportBrushes.PrimaryDark; bg = ReportBrushes.InfoSoft; border = ReportBrushes.InfoBorder; break;
                case ReportChipTone.Success: fg = ReportBrushes.Positive; bg = ReportBrushes.SuccessSoft; border = ReportBrushes.SuccessBorder; break;
                case ReportChipTone.Warning: fg = ReportBrushes.Warning; bg = ReportBrushes.WarningSoft; border = ReportBrushes.WarningBorder; break;
                case ReportChipTone.Danger: fg = ReportBrushes.Danger; bg = ReportBrushes.DangerSoft; border = ReportBrushes.DangerBorder; break;
            }
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            // The glyph is optional. The caption is shown only when non-empty, and the value text
            // is shown for every chip.
            if (!string.IsNullOrEmpty(chip.Glyph))
            {
                var glyph = ReportGlyphs.Glyph(chip.Glyph, 10.5, fg);
                glyph.Margin = new Thickness(0, 1, 0, 0);
                stack.Children.Add(glyph);
            }
            if (chip.Caption.Length > 0)
                stack.Children.Add(new TextBlock { Text = chip.Caption, FontSize = 11, Foreground = ReportBrushes.Muted, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = chip.Value, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = fg, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            return new Border
            {
                Background = bg,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(8, 1, 8, 2),
                Margin = new Thickness(0, 0, 5, 2),
                ToolTip = string.IsNullOrWhiteSpace(chip.Tooltip) ? null : (object)chip.Tooltip,
                Child = stack
            };
        }

        /// <summary>
        /// Danger, Warning and Info each have a scheme. Any other status, None included, gets the
        /// success colours and positive glyph.
        /// </summary>
        private static void StatusBrushes(ReportValidationStatus status, out Brush fg, out Brush bg, out Brush border, out string glyph)
        {
            switch (status)
            {
                case ReportValidationStatus.Danger:
                    fg = ReportBrushes.Danger; bg = ReportBrushes.DangerSoft; border = ReportBrushes.DangerBorder; glyph = ReportGlyphs.Danger; break;
                case ReportValidationStatus.Warning:
                    fg = ReportBrushes.Warning; bg = ReportBrushes.WarningSoft; border = ReportBrushes.WarningBorder; glyph = ReportGlyphs.Warning; break;
                case ReportValidationStatus.Info:
                    fg = ReportBrushes.PrimaryDark; bg = ReportBrushes.InfoSoft; border = ReportBrushes.InfoBorder; glyph = ReportGlyphs.Help; break;
                default:
                    fg = ReportBrushes.Positive; bg = ReportBrushes.SuccessSoft; border = ReportBrushes.SuccessBorder; glyph = ReportGlyphs.Positive; break;
            }
        }

        /// <summary>
        /// Returns the element itself if it already has type T. Otherwise it climbs the visual
        /// parent for Visual or Visual3D and the logical parent for other nodes, such as text
        /// elements. A null start returns null.
        /// </summary>
        internal static T FindAncestor<T>(DependencyObject child) where T : DependencyObject
        {
            var current = child;
            while (current != null)
            {
                var typed = current as T;
                if (typed != null) return typed;
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
