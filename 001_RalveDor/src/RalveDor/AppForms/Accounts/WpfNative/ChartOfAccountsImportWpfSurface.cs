/*
 * Builds a right-to-left WPF screen for importing a chart of accounts from Excel or CSV and drives
 * a fixed sequence against ChartOfAccountsImportService. The user saves a template, picks a file
 * that is parsed straight into _parsedRows, and runs a preview that validates those rows under the
 * chosen import mode. A commit is then possible only when the preview says so. The import mode,
 * the parsed rows and the current preview are shared state. Changing the mode or the file clears
 * the preview, so a commit can only use a preview built from the current rows and mode. Rollback
 * is separate and takes a batch reference typed by the user; a successful commit or rollback
 * raises ImportCompleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;

namespace RalveDor.AppForms.Accounts.WpfNative
{
    /// <summary>
    /// سطح WPF لاستيراد قائمة الحسابات
    /// </summary>
    public sealed class ChartOfAccountsImportWpfSurface : UserControl
    {
        /// <summary>
        /// Instance used for the three asynchronous operations: validation, commit and rollback.
        /// Template generation and file parsing are called statically on the class instead.
        /// </summary>
        private readonly ChartOfAccountsImportService _service = new ChartOfAccountsImportService();
        private readonly PermissionRecord _pr;
        /// <summary>
        /// Starts as AddOnly to match _rbAddOnly, which is created already checked. The
        /// radio-button handlers change it and clear the preview.
        /// </summary>
        private ChartOfAccountsImportService.ImportMode _currentMode = ChartOfAccountsImportService.ImportMode.AddOnly;
        /// <summary>
        /// Starts empty and is replaced by each successful ParseFile call. OnPreviewAsync and
        /// SetBusy read its Count to decide whether a preview can run.
        /// </summary>
        private List<ChartOfAccountsImportService.ImportRow> _parsedRows = new List<ChartOfAccountsImportService.ImportRow>();
        /// <summary>
        /// Null until a preview finishes for the current file and mode. ResetPreview sets it back
        /// to null, and a successful commit does too. OnCommitAsync and SetBusy test it and its
        /// CanCommit flag before allowing a commit.
        /// </summary>
        private ChartOfAccountsImportService.PreviewResult _currentPreview;

        // عناصر واجهة المستخدم
        private TextBlock _txtFilePath;
        private RadioButton _rbAddOnly;
        private RadioButton _rbAddAndUpdate;
        private RadioButton _rbMapOldToNew;
        private Button _btnBrowse;
        private Button _btnDownloadExcel;
        private Button _btnDownloadCsv;
        private Button _btnPreview;
        private Button _btnCommit;
        private Button _btnRollback;
        private TextBlock _kpiTotal;
        private TextBlock _kpiAdd;
        private TextBlock _kpiUpdate;
        private TextBlock _kpiError;
        private TextBlock _kpiOpening;
        private DataGrid _grid;
        private ComboBox _cmbFilter;
        private TextBlock _txtStatus;
        private Border _statusBanner;

        /// <summary>
        /// Raised only after a successful commit or rollback, so a hosting view can reload its
        /// accounts.
        /// </summary>
        public event Action ImportCompleted;

        /// <summary>
        /// The permission record is optional; when it is omitted, it is looked up for the current
        /// user. The whole visual tree is built once, here.
        /// </summary>
        public ChartOfAccountsImportWpfSurface(PermissionRecord pr = null)
        {
            // The current user ID is formatted with the invariant culture, so the lookup key does
            // not depend on the machine's regional settings.
            _pr = pr ?? PermissionService.For(AppSettings2.Default.CurrentUserID.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // With right-to-left flow, grid column 0 is drawn on the right. The Auto-width button
            // columns in the header rows therefore appear on the left.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("Segoe UI, Arial, sans-serif");
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));
            Content = BuildRoot();
        }

        /// <summary>
        /// Assembles the screen in a DockPanel. Order matters: header (top), status bar (bottom),
        /// KPI bar (top), then the main content, which as the last child fills the space left over.
        /// </summary>
        private UIElement BuildRoot()
        {
            var root = new DockPanel { Margin = new Thickness(16) };
            
            // الشريط العلوي - الرؤوس والأزرار
            var header = BuildHeader();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            // الشريط السفلي - الحالة
            var status = BuildStatusBar();
            // The status bar is added before the main content so it keeps its bottom dock; the
            // last child would otherwise take that space.
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);

            // شريط KPI
            var kpiBar = BuildKpiBar();
            DockPanel.SetDock(kpiBar, Dock.Top);
            root.Children.Add(kpiBar);

            // المحتوى الرئيسي
            var mainContent = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            
            // شريط الفلاتر
            var filterRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var filterPanel = new StackPanel { Orientation = Orientation.Horizontal };
            filterPanel.Children.Add(new TextBlock 
            { 
                Text = "عرض:", 
                VerticalAlignment = VerticalAlignment.Center, 
                Margin = new Thickness(0, 0, 8, 0),
                Foreground = SecondaryText(),
                FontSize = 12
            });
            // The three items are matched by position in HandleFilterChanged: 0 shows all rows, 1
            // valid only, 2 rows with errors only.
            _cmbFilter = new ComboBox 
            { 
                Width = 170, 
                Height = 32
            };
            _cmbFilter.Items.Add("الكل");
            _cmbFilter.Items.Add("صالح فقط");
            _cmbFilter.Items.Add("به أخطاء فقط");
            _cmbFilter.SelectedIndex = 0;
            // The handler is attached after SelectedIndex is set, so setting the default does not
            // trigger filtering during construction.
            _cmbFilter.SelectionChanged += (_, __) => HandleFilterChanged();
            filterPanel.Children.Add(_cmbFilter);

            filterRow.Children.Add(filterPanel);
            DockPanel.SetDock(filterRow, Dock.Top);
            mainContent.Children.Add(filterRow);

            // جدول البيانات
            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = BorderBrush(),
                Background = Brushes.White,
                BorderBrush = BorderBrush(),
                BorderThickness = new Thickness(1),
                RowHeight = 36,
                ColumnHeaderHeight = 38,
                FontSize = 12.2,
                SelectionMode = DataGridSelectionMode.Single
            };
            // SetupGridColumns needs _grid to exist already, so it can only run after the grid is
            // created above.
            SetupGridColumns();
            mainContent.Children.Add(_grid);

            // mainContent is the last child, so it takes all remaining space between the KPI bar
            // and the status bar.
            root.Children.Add(mainContent);
            return root;
        }

        /// <summary>
        /// Builds the header card in three parts: the title with the template-download buttons, the
        /// import-mode radio buttons, and the file picker with the Preview, Commit and Rollback
        /// actions.
        /// </summary>
        private UIElement BuildHeader()
        {
            var panel = new Border
            {
                Background = Brushes.White,
                BorderBrush = BorderBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var stack = new StackPanel();

            // الصف العلوي - العنوان وأزرار الإضافة
            var topRow = new Grid();
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleStack = new StackPanel();
            titleStack.Children.Add(new TextBlock 
            { 
                Text = "📊 استيراد الدليل المحاسبي",
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = DarkText()
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = "قم بتنزيل ملف Excel النموذجي، املأ البيانات ثم ارفعه لاستيراد الحسابات",
                FontSize = 11.5,
                Foreground = SecondaryText(),
                Margin = new Thickness(0, 3, 0, 0)
            });
            topRow.Children.Add(titleStack);

            var templatePanel = new StackPanel { Orientation = Orientation.Horizontal };
            // MakeButton's arguments are background then foreground, so these template buttons are
            // white with primary-coloured text.
            _btnDownloadExcel = MakeButton("📥 تنزيل قالب Excel", Brushes.White, PrimaryBrush(), 140);
            _btnDownloadExcel.ToolTip = "تنزيل قالب Excel جاهز للتعبئة";
            _btnDownloadExcel.Click += (_, __) => OnDownloadExcelTemplate();
            _btnDownloadCsv = MakeButton("📄 تنزيل CSV", Brushes.White, PrimaryBrush(), 130);
            _btnDownloadCsv.ToolTip = "تنزيل قالب CSV جاهز للتعبئة";
            _btnDownloadCsv.Click += (_, __) => OnDownloadCsvTemplate();
            templatePanel.Children.Add(_btnDownloadExcel);
            templatePanel.Children.Add(_btnDownloadCsv);
            
            Grid.SetColumn(templatePanel, 1);
            topRow.Children.Add(templatePanel);
            stack.Children.Add(topRow);

            // خط فاصل
            stack.Children.Add(new Border { Height = 1, Background = BorderBrush(), Margin = new Thickness(0, 12, 0, 12) });

            // خيارات الاستيراد
            var optionsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            optionsRow.Children.Add(new TextBlock { Text = "نوع الاستيراد:", FontWeight = FontWeights.SemiBold, Foreground = DarkText(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
            
            // IsChecked is set inside the initializer, before any Checked handler is attached. The
            // default selection therefore does not call ResetPreview, which would otherwise touch
            // _grid before it exists.
            _rbAddOnly = new RadioButton { Content = "إضافة حسابات جديدة فقط", IsChecked = true, Margin = new Thickness(0, 0, 16, 0) };
            _rbAddAndUpdate = new RadioButton { Content = "إضافة + تحديث الأسماء فقط", Margin = new Thickness(0, 0, 16, 0) };
            _rbMapOldToNew = new RadioButton { Content = "إضافة + ربط القديم بالجديد (تحديث الأرصدة)" };
            
            // Each mode change discards the current preview, because validation results depend on
            // the mode. A preview made for one mode is never committed under another.
            _rbAddOnly.Checked += (_, __) => { _currentMode = ChartOfAccountsImportService.ImportMode.AddOnly; ResetPreview(); };
            _rbAddAndUpdate.Checked += (_, __) => { _currentMode = ChartOfAccountsImportService.ImportMode.AddAndUpdateNames; ResetPreview(); };
            _rbMapOldToNew.Checked += (_, __) => { _currentMode = ChartOfAccountsImportService.ImportMode.MapOldToNew; ResetPreview(); };
            
            optionsRow.Children.Add(_rbAddOnly);
            optionsRow.Children.Add(_rbAddAndUpdate);
            optionsRow.Children.Add(_rbMapOldToNew);
            stack.Children.Add(optionsRow);

            // صف الملف والأزرار
            var fileRow = new Grid();
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var filePanel = new StackPanel { Orientation = Orientation.Horizontal };
            _btnBrowse = MakeButton("📁 اختيار ملف", Brushes.White, DarkText(), 125);
            _btnBrowse.Click += (_, __) => OnBrowse();
            
            filePanel.Children.Add(_btnBrowse);
            _txtFilePath = new TextBlock 
            { 
                Text = "لم يتم اختيار ملف", 
                Foreground = SecondaryText(), 
                VerticalAlignment = VerticalAlignment.Center, 
                Margin = new Thickness(10, 0, 10, 0),
                FontSize = 12
            };
            filePanel.Children.Add(_txtFilePath);
            
            fileRow.Children.Add(filePanel);

            var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal };
            _btnPreview = MakeButton("🔍 فحص البيانات", PrimaryBrush(), Brushes.White, 120);
            // Preview stays disabled until OnBrowse reads a file successfully; Commit stays
            // disabled until a preview reports CanCommit.
            _btnPreview.IsEnabled = false;
            // The async lambda returns void, as WPF event handlers require. Exceptions are caught
            // inside OnPreviewAsync itself.
            _btnPreview.Click += async (_, __) => await OnPreviewAsync();
            
            _btnCommit = MakeButton("✅ تنفيذ الاستيراد", SuccessBrush(), Brushes.White, 150);
            _btnCommit.IsEnabled = false;
            _btnCommit.ToolTip = "تنفيذ الاستيراد بعد فحص البيانات";
            _btnCommit.Click += async (_, __) => await OnCommitAsync();
            
            // Rollback does not depend on a loaded file or preview, and SetBusy never changes its
            // enabled state. It stays clickable the whole time.
            _btnRollback = MakeButton("↩️ تراجع (Rollback)", Brushes.White, DangerBrush(), 140);
            _btnRollback.ToolTip = "التراجع عن عملية استيراد سابقة باستخدام رقمها المرجعي";
            _btnRollback.Click += async (_, __) => await OnRollbackAsync();
            
            actionsPanel.Children.Add(_btnPreview);
            actionsPanel.Children.Add(_btnCommit);
            actionsPanel.Children.Add(_btnRollback);
            
            Grid.SetColumn(actionsPanel, 1);
            fileRow.Children.Add(actionsPanel);
            
            stack.Children.Add(fileRow);

            panel.Child = stack;
            return panel;
        }

        /// <summary>
        /// Lays out five KPI cards in a nine-column grid. The cards sit at even columns 0 to 8,
        /// separated by fixed 8-pixel spacer columns, and the last card is 1.3 stars wide so the
        /// larger opening-balance figure has more room.
        /// </summary>
        private UIElement BuildKpiBar()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });

            // Each call keeps only the value TextBlock; DisplayPreview and ResetPreview later
            // change its text. The dash means no preview is loaded, and the opening-balance card
            // uses 0.00 instead.
            _kpiTotal = MakeKpi(grid, 0, "إجمالي الصفوف", "—", Color.FromRgb(241, 245, 249), Color.FromRgb(30, 41, 59));
            _kpiAdd = MakeKpi(grid, 2, "إضافة جديدة", "—", Color.FromRgb(240, 253, 244), Color.FromRgb(22, 101, 52));
            _kpiUpdate = MakeKpi(grid, 4, "تحديث أسماء", "—", Color.FromRgb(239, 246, 255), Color.FromRgb(29, 78, 216));
            _kpiError = MakeKpi(grid, 6, "صفوف بها أخطاء", "—", Color.FromRgb(254, 242, 242), Color.FromRgb(185, 28, 28));
            _kpiOpening = MakeKpi(grid, 8, "إجمالي الأرصدة الافتتاحية", "0.00", Color.FromRgb(254, 243, 199), Color.FromRgb(180, 83, 9));

            return grid;
        }

        /// <summary>
        /// Creates a coloured card with a label and a large value, places it in the given column of
        /// parent, and returns the value TextBlock so the caller can update it later.
        /// </summary>
        private static TextBlock MakeKpi(Grid parent, int column, string label, string value, Color bg, Color fg)
        {
            var border = new Border
            {
                Background = new SolidColorBrush(bg),
                BorderBrush = BorderBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8)
            };

            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = SecondaryText(), TextAlignment = TextAlignment.Center });
            var valueText = new TextBlock
            {
                Text = value,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(fg),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 3, 0, 0)
            };
            stack.Children.Add(valueText);
            
            border.Child = stack;
            Grid.SetColumn(border, column);
            parent.Children.Add(border);
            return valueText;
        }

        /// <summary>
        /// The status banner and its text block are stored in fields so SetStatus and SetBusy can
        /// change the message and its colour later.
        /// </summary>
        private UIElement BuildStatusBar()
        {
            _statusBanner = new Border
            {
                Background = Brushes.White,
                BorderBrush = BorderBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 8, 0, 0)
            };
            _txtStatus = new TextBlock { Text = "جاهز – اختر ملف Excel أو CSV أو تنزيل القالب", Foreground = SecondaryText(), FontSize = 12 };
            _statusBanner.Child = _txtStatus;
            return _statusBanner;
        }

        /// <summary>
        /// Columns are defined by hand and bound by property name to the preview's row objects. A
        /// renamed property would leave its column empty, with no build error.
        /// </summary>
        private void SetupGridColumns()
        {
            _grid.Columns.Clear();
            _grid.Columns.Add(new DataGridTextColumn { Header = "#", Binding = new System.Windows.Data.Binding("RowNumber"), Width = new DataGridLength(50) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "رقم الحساب (13 رقم)", Binding = new System.Windows.Data.Binding("FullCode"), Width = new DataGridLength(110) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "المستوى", Binding = new System.Windows.Data.Binding("Level"), Width = new DataGridLength(90) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "اسم الحساب", Binding = new System.Windows.Data.Binding("Name"), Width = new DataGridLength(1.6, DataGridLengthUnitType.Star) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "الطبيعة", Binding = new System.Windows.Data.Binding("NatureName"), Width = new DataGridLength(80) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "ضريبي", Binding = new System.Windows.Data.Binding("IsTaxApplicable"), Width = new DataGridLength(65) });
            // N2 shows two decimals with group separators, in the binding's culture.
            _grid.Columns.Add(new DataGridTextColumn { Header = "رصيد افتتاحي", Binding = new System.Windows.Data.Binding("OpeningBalance") { StringFormat = "N2" }, Width = new DataGridLength(110) });
            // The bool IsValid is shown as a text label through the converter defined at the end
            // of the class.
            _grid.Columns.Add(new DataGridTextColumn { Header = "الحالة", Binding = new System.Windows.Data.Binding("IsValid") { Converter = new BoolToStatusConverter() }, Width = new DataGridLength(85) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "رسائل الخطأ", Binding = new System.Windows.Data.Binding("ErrorMessage"), Width = new DataGridLength(2.2, DataGridLengthUnitType.Star) });
        }

        /// <summary>
        /// Asks for a save path, then writes the template bytes from the service. Both generation
        /// and write failures are caught and shown in the status bar. If the dialog is cancelled,
        /// nothing happens.
        /// </summary>
        private void OnDownloadExcelTemplate()
        {
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*",
                FileName = "قالب_استيراد_الحسابات_13_رقم.xlsx"
            };
            if (sfd.ShowDialog() == true)
            {
                try
                {
                    var bytes = ChartOfAccountsImportService.GenerateExcelTemplate();
                    File.WriteAllBytes(sfd.FileName, bytes);
                    SetStatus($"✅ تم حفظ قالب Excel في: {sfd.FileName}", true);
                }
                catch (Exception ex)
                {
                    SetStatus($"❌ فشل تنزيل القالب: {ex.Message}", false);
                }
            }
        }

        /// <summary>
        /// Works like the Excel template download, but the service returns the template as text
        /// instead of bytes.
        /// </summary>
        private void OnDownloadCsvTemplate()
        {
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = "قالب_استيراد_الحسابات_13_رقم.csv"
            };
            if (sfd.ShowDialog() == true)
            {
                try
                {
                    var csv = ChartOfAccountsImportService.GenerateCsvTemplate();
                    // Written with Encoding.UTF8, which in .NET adds a byte-order mark; this helps
                    // spreadsheet programs detect the Arabic text.
                    File.WriteAllText(sfd.FileName, csv, System.Text.Encoding.UTF8);
                    SetStatus($"✅ تم حفظ قالب CSV في: {sfd.FileName}", true);
                }
                catch (Exception ex)
                {
                    SetStatus($"❌ فشل تنزيل القالب: {ex.Message}", false);
                }
            }
        }

        /// <summary>
        /// Picks a file, resets the preview state, and parses the file right away. Only the row
        /// count is shown; validation waits for the Preview button.
        /// </summary>
        private void OnBrowse()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel files (*.xlsx; *.xls)|*.xlsx;*.xls|CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                Title = "اختر ملف الحسابات (Excel أو CSV)"
            };
            if (dlg.ShowDialog() == true)
            {
                _txtFilePath.Text = dlg.FileName;
                // Preview is enabled before parsing and disabled again in the catch block if
                // parsing throws.
                _btnPreview.IsEnabled = true;
                _btnCommit.IsEnabled = false;
                ResetPreview();
                
                try
                {
                    // ParseFile runs on the UI thread, so a large workbook blocks the window until
                    // it returns.
                    _parsedRows = ChartOfAccountsImportService.ParseFile(dlg.FileName);
                    SetStatus($"✅ تم قراءة {_parsedRows.Count} صف من الملف. اضغط 'فحص البيانات' للمتابعة.", true);
                }
                catch (Exception ex)
                {
                    // ParseFile threw, so _parsedRows still holds the previous file's rows.
                    // Clearing them keeps an earlier file from being previewed under the new file
                    // name.
                    _parsedRows.Clear();
                    _btnPreview.IsEnabled = false;
                    SetStatus($"❌ فشل قراءة الملف: {ex.Message}", false);
                }
            }
        }

        /// <summary>
        /// Validates the parsed rows under the current mode, then fills the KPI cards and the grid.
        /// The status line says whether commit is possible; the finally block restores the buttons.
        /// </summary>
        private async Task OnPreviewAsync()
        {
            // Without parsed rows, nothing is validated and the busy state is never entered.
            if (_parsedRows.Count == 0) return;
            SetBusy(true, "جاري فحص البيانات...");
            try
            {
                // The mode is captured before the await. The radio buttons stay enabled during
                // validation, so the user may switch modes meanwhile.
                var mode = _currentMode;
                var preview = await _service.ValidateAndPreviewAsync(_parsedRows, mode);
                // If the mode changed while validation ran, the result belongs to the old mode and
                // is dropped. ResetPreview has already cleared the screen, and the finally block
                // still ends the busy state.
                if (mode != _currentMode) return;
                _currentPreview = preview;
                DisplayPreview(_currentPreview);
                // Applies the filter currently chosen in the combo box, so the grid shows the new
                // rows through it.
                HandleFilterChanged();
                
                // The two enabled settings below are overwritten by SetBusy(false) in finally.
                // That call derives the same value from _currentPreview.CanCommit.
                if (_currentPreview.CanCommit)
                {
                    _btnCommit.IsEnabled = true;
                    SetStatus($"✅ الفحص اكتمل: {_currentPreview.ValidAddCount} إضافة جديدة, {_currentPreview.ValidUpdateCount} تحديث اسم جاهزين للتنفيذ.", true);
                }
                else
                {
                    _btnCommit.IsEnabled = false;
                    SetStatus($"⚠️ {_currentPreview.ErrorCount} صفوف تحتوي على أخطاء. صحح الملف وأعد المحاولة.", false);
                }
            }
            catch (Exception ex)
            {
                SetStatus($"❌ خطأ في الفحص: {ex.Message}", false);
            }
            finally
            {
                // Restores the cursor and re-enables buttons from current state. No text is
                // passed, so the result message set above stays visible.
                SetBusy(false);
            }
        }

        /// <summary>
        /// Asks for confirmation using the preview's add and update counts, then commits that
        /// preview for the current user. On success the file and preview state are cleared so the
        /// same rows cannot be committed twice.
        /// </summary>
        private async Task OnCommitAsync()
        {
            // ResetPreview nulls _currentPreview, so after a mode switch or a new file this
            // returns without committing.
            if (_currentPreview == null || !_currentPreview.CanCommit) return;
            
            // Nothing is committed unless the user confirms; the message repeats the counts the
            // preview is about to apply.
            if (!DaqiqDialogs.Confirm(
                this,
                "تأكيد تنفيذ الاستيراد",
                $"سيتم إضافة {_currentPreview.ValidAddCount} حساب جديد وتحديث {_currentPreview.ValidUpdateCount} حساب." + Environment.NewLine +
                "يمكن التراجع عن الحسابات المضافة لاحقاً باستخدام الرقم المرجعي للعملية." + Environment.NewLine + Environment.NewLine +
                "هل تريد المتابعة؟",
                "تنفيذ الاستيراد", 
                "إلغاء"))
                return;

            SetBusy(true, "جاري تنفيذ الاستيراد...");
            try
            {
                // The preview object itself is passed, so only the rows validated by the last
                // preview are committed, not a fresh parse of the file.
                var result = await _service.CommitImportAsync(_currentPreview, AppSettings2.Default.CurrentUserID);
                if (result.Success)
                {
                    SetStatus(result.Message, true);
                    DaqiqDialogs.Info(this, "نجاح", result.Message);
                    // With the preview null and the rows empty, SetBusy(false) in finally also
                    // keeps Preview and Commit disabled, so the user must pick a file again. The
                    // KPI cards and grid keep the last preview until ResetPreview runs.
                    _currentPreview = null;
                    _parsedRows = new List<ChartOfAccountsImportService.ImportRow>();
                    _btnCommit.IsEnabled = false;
                    _btnPreview.IsEnabled = false;
                    // Raised only on success; a failed result or an exception leaves the host
                    // unaware.
                    ImportCompleted?.Invoke();
                }
                else
                {
                    SetStatus($"❌ فشل الاستيراد: {result.Message}", false);
                    DaqiqDialogs.Error(this, "خطأ في الاستيراد", result.Message);
                }
            }
            catch (Exception ex)
            {
                SetStatus($"❌ فشل الاستيراد: {ex.Message}", false);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Asks for a batch reference, asks for confirmation, then asks the service to roll that
        /// batch back. It does not depend on the loaded file or preview, and it raises
        /// ImportCompleted on success.
        /// </summary>
        private async Task OnRollbackAsync()
        {
            var input = DaqiqDialogs.Ask(this, "تراجع عن استيراد", "أدخل الرقم المرجعي للعملية (مثال: IMP-20250101120000):");
            // An empty or whitespace-only answer cancels. Any other text is passed on exactly as
            // typed, untrimmed.
            if (string.IsNullOrWhiteSpace(input)) return;

            // The batch reference is shown in the confirmation text so the user can check it
            // before anything is deleted.
            if (!DaqiqDialogs.Confirm(
                this,
                "تأكيد التراجع",
                $"سيتم حذف جميع الحسابات التي تم إضافتها في العملية {input}." + Environment.NewLine +
                "لن يتم التأثير على الحسابات القديمة التي تم تحديث أسمائها." + Environment.NewLine + Environment.NewLine +
                "هل أنت متأكد؟",
                "تراجع (Rollback)",
                "إلغاء",
                false, true))
                return;

            SetBusy(true, "جاري التراجع...");
            try
            {
                var result = await _service.RollbackBatchAsync(input, AppSettings2.Default.CurrentUserID);
                if (result.Success)
                {
                    SetStatus(result.Message, true);
                    DaqiqDialogs.Info(this, "نجاح", result.Message);
                    // Raised so the host can reload accounts removed by the rollback, the same way
                    // it does after a commit.
                    ImportCompleted?.Invoke();
                }
                else
                {
                    SetStatus($"❌ فشل التراجع: {result.Message}", false);
                    DaqiqDialogs.Error(this, "خطأ في التراجع", result.Message);
                }
            }
            catch (Exception ex)
            {
                SetStatus($"❌ فشل التراجع: {ex.Message}", false);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Writes the preview's totals into the KPI cards; the grid rows are set separately by
        /// HandleFilterChanged. A null preview leaves the cards unchanged.
        /// </summary>
        private void DisplayPreview(ChartOfAccountsImportService.PreviewResult preview)
        {
            if (preview == null) return;
            
            // Counts use N0 with the invariant culture: 1234 becomes "1,234" whatever the user's
            // regional settings.
            _kpiTotal.Text = preview.TotalRows.ToString("N0", CultureInfo.InvariantCulture);
            _kpiAdd.Text = preview.ValidAddCount.ToString("N0", CultureInfo.InvariantCulture);
            _kpiUpdate.Text = preview.ValidUpdateCount.ToString("N0", CultureInfo.InvariantCulture);
            _kpiError.Text = preview.ErrorCount.ToString("N0", CultureInfo.InvariantCulture);
            // The card shows debit plus credit, not their difference: 1500 debit and 2500 credit
            // appear as "4,000.00".
            _kpiOpening.Text = (preview.TotalOpeningDebit + preview.TotalOpeningCredit).ToString("N2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets the grid's rows from the current preview according to the combo-box index. Without
        /// a preview the grid is emptied.
        /// </summary>
        private void HandleFilterChanged()
        {
            if (_currentPreview == null || _currentPreview.Rows == null)
            {
                _grid.ItemsSource = null;
                return;
            }
            
            // Falls back to index 0, showing all rows, if the combo box has not been created yet.
            int filter = _cmbFilter != null ? _cmbFilter.SelectedIndex : 0;
            
            if (filter == 1)
            {
                // ToList takes a snapshot, so the grid holds its own list, separate from the
                // preview's Rows collection.
                _grid.ItemsSource = _currentPreview.Rows.Where(r => r.IsValid).ToList();
            }
            else if (filter == 2)
            {
                _grid.ItemsSource = _currentPreview.Rows.Where(r => !r.IsValid).ToList();
            }
            else
            {
                _grid.ItemsSource = _currentPreview.Rows.ToList();
            }
        }

        /// <summary>
        /// Clears the preview and puts every KPI card back to its empty placeholder. It does not
        /// touch _parsedRows, the file path or the button states.
        /// </summary>
        private void ResetPreview()
        {
            _currentPreview = null;
            _grid.ItemsSource = null;
            _kpiTotal.Text = "—";
            _kpiAdd.Text = "—";
            _kpiUpdate.Text = "—";
            _kpiError.Text = "—";
            _kpiOpening.Text = "0.00";
        }

        /// <summary>
        /// info true shows the text in green, false in red. The null check allows calls before the
        /// status bar exists.
        /// </summary>
        private void SetStatus(string text, bool info)
        {
            if (_txtStatus != null)
            {
                _txtStatus.Text = text;
                _txtStatus.Foreground = info ? SuccessBrush() : DangerBrush();
            }
        }

        /// <summary>
        /// Passing text shows a progress message in blue; SetBusy(false) with no text leaves the
        /// current message. Buttons are re-enabled from state, not restored to earlier values.
        /// </summary>
        private void SetBusy(bool busy, string text = null)
        {
            if (text != null && _txtStatus != null)
            {
                _txtStatus.Text = text;
                _txtStatus.Foreground = PrimaryBrush();
            }
            // OverrideCursor is application-wide, so the wait cursor appears over every window
            // until it is cleared.
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
            if (_btnBrowse != null) _btnBrowse.IsEnabled = !busy;
            // Preview is usable only when not busy and rows were parsed.
            if (_btnPreview != null) _btnPreview.IsEnabled = !busy && _parsedRows.Count > 0;
            // Commit is usable only when not busy and the current preview allows it. This keeps
            // the button in line with state after every operation.
            if (_btnCommit != null) _btnCommit.IsEnabled = !busy && _currentPreview != null && _currentPreview.CanCommit;
        }

        /// <summary>
        /// Each helper returns a new brush on every call, so changing one element's brush never
        /// affects another element.
        /// </summary>
        private static Brush PrimaryBrush() => new SolidColorBrush(Color.FromRgb(37, 99, 235));
        private static Brush SuccessBrush() => new SolidColorBrush(Color.FromRgb(22, 163, 74));
        private static Brush DangerBrush() => new SolidColorBrush(Color.FromRgb(220, 38, 38));
        private static Brush DarkText() => new SolidColorBrush(Color.FromRgb(15, 23, 42));
        private static Brush SecondaryText() => new SolidColorBrush(Color.FromRgb(100, 116, 139));
        private static Brush BorderBrush() => new SolidColorBrush(Color.FromRgb(226, 232, 240));

        /// <summary>
        /// Builds the common header button: fixed 36-pixel height, a minimum width from the caller,
        /// the given background and foreground colours, and a hand cursor.
        /// </summary>
        private static Button MakeButton(string text, Brush bg, Brush fg, double minWidth)
        {
            return new Button
            {
                Content = text,
                Height = 36,
                MinWidth = minWidth,
                Margin = new Thickness(4, 0, 4, 0),
                Background = bg,
                Foreground = fg,
                BorderBrush = BorderBrush(),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Padding = new Thickness(12, 0, 12, 0)
            };
        }

        /// <summary>
        /// Converts the row's IsValid flag into the status label shown in the grid.
        /// </summary>
        private sealed class BoolToStatusConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Only a real bool gets a valid or error label; null or any other type shows a
                // dash.
                if (value is bool b)
                    return b ? "✅ صالح" : "❌ خطأ";
                return "—";
            }
            
            /// <summary>
            /// The grid is read-only, so no value is ever written back through this converter.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
