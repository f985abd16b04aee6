/*
 * Gives a WPF panel where the user types SQL for the database named in the saved connection
 * settings, runs it with a button or Ctrl+Enter, and sees the rows in a grid, with a status strip
 * and an error strip below. Every run goes through ExecuteCurrent. It strips comments, reads the
 * first keyword, and refuses PREPARE/EXECUTE, CALL, references to other schemas and
 * structure-changing statements before anything reaches the database. A lone read statement goes
 * straight to ExecuteRead; any other non-empty text goes to ExecuteNonQuery, which asks for
 * confirmation, runs inside a transaction, then asks whether to commit or roll back. The _busy
 * flag and SetBusy bracket each database call, _lastResult keeps the last read for TSV copying,
 * and each outcome is logged through SystemRecord.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.SystemTools
{
    // ===================================================================
    //   شاشة استعلامات SQL — التنفيذ عبر Ctrl+Enter،
    //   منع CREATE/ALTER/DROP/RENAME/
    //   TRUNCATE من إنشاء الجداول والتعديل عليها
    //   من داخل النظام (البنية من melrolia.sql فقط).
    // ===================================================================
    public sealed class SqlConsoleWpfSurface : UserControl
    {
        // ---- العناصر ----
        private TextBox _editor;
        /// <summary>
        /// Columns are generated from whatever DataTable the last successful read returned, so the
        /// grid's shape changes with each query; it is read-only and copies cells with their
        /// headers.
        /// </summary>
        private DataGrid _grid;
        /// <summary>
        /// Holds the refusal or failure text shown in the banner; SetError clears it when a run
        /// starts, and CopyError copies whatever it holds.
        /// </summary>
        private TextBox _errorBox;
        /// <summary>
        /// SetMeta rewrites the row, time and status labels together, while SetMetaKindOnly touches
        /// only _lblKind, so copy feedback leaves the last run's row count and time in place.
        /// </summary>
        private TextBlock _lblDb;
        private TextBlock _lblRows;
        private TextBlock _lblTime;
        private TextBlock _lblKind;
        private Button _btnRun;
        private Button _btnClear;
        private Button _btnCopyResults;
        private Button _btnCopyError;

        /// <summary>
        /// The DataTable of the most recent successful read; write statements and failed runs leave
        /// it unchanged, so CopyResults still copies the earlier read after them.
        /// </summary>
        private DataTable _lastResult;
        /// <summary>
        /// True only between SetBusy(true) and the finally block that clears it; ExecuteCurrent and
        /// the Clear button return early while it is set.
        /// </summary>
        private bool _busy;

        // ---------------- الألوان ----------------
        private static readonly Brush PageBg = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(245, 247, 251)));
        private static readonly Brush TextMain = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(17, 24, 39)));
        private static readonly Brush TextMuted = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(107, 114, 128)));
        private static readonly Brush LineBorder = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(226, 232, 240)));
        private static readonly Brush FieldBg = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(248, 250, 252)));
        private static readonly Brush Primary = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(37, 99, 235)));
        private static readonly Brush Danger = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(190, 18, 60)));
        private static readonly Brush Success = FormKit.Frozen(new SolidColorBrush(Color.FromRgb(22, 101, 52)));
        /// <summary>
        /// WPF tries each comma-separated family in order, so the text falls back to the next font
        /// when the first is not installed; MonoFont does the same for the editor, error box and
        /// badge.
        /// </summary>
        private static readonly FontFamily UiFont = new FontFamily("Segoe UI, Tahoma, Arial, sans-serif");
        private static readonly FontFamily MonoFont = new FontFamily("Consolas, Courier New, monospace");

        // ---------------- تصنيف الاستعلامات ----------------
        private static readonly HashSet<string> ReadKeywords =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SELECT", "SHOW", "DESC", "DESCRIBE", "EXPLAIN", "WITH" };

        // كلمات تعديل البنية الممنوعة من داخل النظام.
        private static readonly HashSet<string> DdlKeywords =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CREATE", "ALTER", "DROP", "TRUNCATE", "RENAME" };

        /// <summary>
        /// Checked against the comment-stripped text; with multiline on, it finds a structure
        /// keyword at the start of any line or after a semicolon, not only at the very start.
        /// Example: "UPDATE t SET a = 1; DROP TABLE t" passes the first-word test because it starts
        /// with UPDATE, but "; DROP" matches here and the whole text is refused. The \b keeps names
        /// such as CREATED_AT from matching.
        /// </summary>
        private static readonly Regex SchemaMutationRegex = new Regex(
            @"(?im)(^|;|\n)\s*(CREATE|ALTER|DROP|TRUNCATE|RENAME)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Shown in the banner and in a message box, and written to the log, whenever
        /// ExecuteCurrent refuses a structure-changing statement.
        /// </summary>
        private const string DdlRefusedMessage =
            "تعديل بنية قاعدة البيانات ممنوع من داخل النظام (CREATE/ALTER/DROP/TRUNCATE/RENAME). " +
            "البنية والبذور من القالب melrolia.sql عبر المثبّت أو عند إنشاء قاعدة جديدة، والتحديثات من حزمة التحديث (upgrade_databases.cmd) على الخادم.";

        // مخططات مسموح ذكرها غير قاعدة البيانات الحالية.
        private static readonly HashSet<string> AllowedForeignSchemas =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "bd_system_errors", "information_schema", "mysql" };

        // ================================================================
        public SqlConsoleWpfSurface()
        {
            // The page reads right to left for the Arabic labels; the editor, grid and error box
            // switch back to left to right so SQL and result columns read normally.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = UiFont;
            Background = PageBg;
            // BuildSurface must run first, because the label RefreshDbLabel writes is created
            // inside BuildMetaStrip.
            BuildSurface();
            RefreshDbLabel();
        }

        // ---------------- زرّ مدمج بتدرج الهوية ----------------
        private static LinearGradientBrush IdentityGradient()
        {
            // Returns a new, unshared brush on each call, going from the first colour to the
            // second along a 45-degree axis; it fills the run button and the header badge.
            return new LinearGradientBrush(
                Color.FromRgb(37, 99, 235),
                Color.FromRgb(14, 165, 233),
                45);
        }

        // ---------------- بناء الواجهة ----------------
        private void BuildSurface()
        {
            var page = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(20),
                BorderBrush = LineBorder,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(12),
                Padding = new Thickness(18, 14, 18, 12),
            };

            // Six rows: the header and toolbar size to their content, the editor and results split
            // the remaining height 2:3, and the error banner and status strip size to their
            // content at the bottom. Each child is placed with Grid.SetRow, either here or inside
            // its builder.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // header
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // toolbar
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) }); // editor
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) }); // results
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // error banner
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // meta

            // BuildHeader sets its own row index (0), as BuildErrorBanner and BuildMetaStrip do
            // for rows 4 and 5.
            root.Children.Add(BuildHeader());

            var toolbar = BuildToolbar();
            Grid.SetRow(toolbar, 1);
            root.Children.Add(toolbar);

            // ---- محرّر SQL ----
            _editor = new TextBox
            {
                FontFamily = MonoFont,
                FontSize = 14,
                AcceptsReturn = true,
                AcceptsTab = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Thickness(10, 8, 10, 8),
                Background = FieldBg,
                BorderBrush = LineBorder,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 8),
                Text = "SHOW TABLES;",
            };
            // A preview handler runs before the TextBox handles the key, which lets Ctrl+Enter run
            // the query instead of inserting a line break.
            _editor.PreviewKeyDown += Editor_PreviewKeyDown;

            var editorWrap = new Border
            {
                Background = FieldBg,
                BorderBrush = LineBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 0, 8),
                Child = _editor,
            };
            // The wrapping Border draws the rounded outline and fill, so the TextBox's own border
            // and background from its initializer are removed here; without this a square frame
            // would show inside the rounded one.
            _editor.BorderThickness = new Thickness(0);
            _editor.Background = Brushes.Transparent;
            Grid.SetRow(editorWrap, 2);
            root.Children.Add(editorWrap);

            // ---- شبكة النتائج ----
            _grid = new DataGrid
            {
                AutoGenerateColumns = true,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserSortColumns = true,
                CanUserResizeColumns = true,
                SelectionMode = DataGridSelectionMode.Extended,
                SelectionUnit = DataGridSelectionUnit.CellOrRowHeader,
                ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
                HeadersVisibility = DataGridHeadersVisibility.All,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                FontSize = 12.5,
                FlowDirection = FlowDirection.LeftToRight,
                Background = Brushes.White,
                BorderBrush = LineBorder,
                BorderThickness = new Thickness(1),
                RowHeaderWidth = 34,
            };
            var resultsWrap = new Border
            {
                CornerRadius = new CornerRadius(12),
                BorderBrush = LineBorder,
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(1),
                Child = _grid,
            };
            // As with the editor, the rounded wrapper draws the frame, so the grid's own border is
            // dropped.
            _grid.BorderThickness = new Thickness(0);
            Grid.SetRow(resultsWrap, 3);
            root.Children.Add(resultsWrap);

            // ---- شريط الخطأ ----
            root.Children.Add(BuildErrorBanner());

            // ---- شريط الحالة ----
            root.Children.Add(BuildMetaStrip());

            page.Child = root;
            Content = page;
        }

        // ======================= رأس =======================
        private UIElement BuildHeader()
        {
            // Column 0 sizes to the badge and column 1 takes the rest, so the wrapping subtitle
            // breaks onto new lines instead of widening the page.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var badge = new Border
            {
                Width = 46, Height = 46, CornerRadius = new CornerRadius(14),
                Background = IdentityGradient(),
                Margin = new Thickness(0, 0, 12, 0),
                Child = new TextBlock
                {
                    Text = "SQL",
                    FontFamily = MonoFont, FontSize = 18, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(new TextBlock
            {
                Text = "استعلامات SQL",
                FontSize = 17, FontWeight = FontWeights.Bold,
                Foreground = TextMain,
            });
            txt.Children.Add(new TextBlock
            {
                Text = "تنفيذ استعلام الـ SELECT / INSERT / UPDATE / DELETE / SHOW مباشرة على قاعدة البيانات. Ctrl+Enter للتنفيذ.",
                FontSize = 11.5,
                Foreground = TextMuted,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
            Grid.SetColumn(txt, 1);
            grid.Children.Add(txt);

            Grid.SetRow(grid, 0);
            return grid;
        }

        // ======================= شريط الأدوات =======================
        private UIElement BuildToolbar()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10),
            };

            // The run button and Ctrl+Enter both go through ExecuteCurrent, so every run gets the
            // same checks.
            _btnRun = MakeButton("تنفيذ الاستعلام", IdentityGradient(), Brushes.White, Brushes.Transparent);
            _btnRun.Click += (s, e) => ExecuteCurrent();
            panel.Children.Add(_btnRun);

            _btnClear = MakeButton("مسح", Brushes.White, TextMain, LineBorder);
            _btnClear.Margin = new Thickness(10, 0, 0, 0);
            // Clearing is skipped while a query runs; SetBusy also disables this button for that
            // time.
            _btnClear.Click += (s, e) => { if (!_busy) _editor.Clear(); };
            panel.Children.Add(_btnClear);

            // Copies _lastResult rather than the grid, so the user's column sort and cell
            // selection do not affect the copied text.
            _btnCopyResults = MakeButton("نسخ النتائج (TSV)", Brushes.White, TextMain, LineBorder);
            _btnCopyResults.Margin = new Thickness(10, 0, 0, 0);
            _btnCopyResults.Click += (s, e) => CopyResults();
            panel.Children.Add(_btnCopyResults);

            return panel;
        }

        // ======================= شريط الخطأ =======================
        private UIElement BuildErrorBanner()
        {
            // Row 0 holds the label and the copy button; row 1 holds the read-only error text,
            // which scrolls once it grows past 130 units.
            var wrap = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            wrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            wrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var lblErr = new TextBlock
            {
                Text = "رسالة الخطأ:",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Danger,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 2, 4),
            };
            Grid.SetColumn(lblErr, 0);
            head.Children.Add(lblErr);

            // This button stays enabled during runs, because SetBusy does not touch it.
            _btnCopyError = MakeButton("نسخ رسالة الخطأ", Brushes.White, Danger, LineBorder);
            _btnCopyError.Padding = new Thickness(16, 5, 16, 5);
            _btnCopyError.FontSize = 11.5;
            _btnCopyError.Click += (s, e) => CopyError();
            Grid.SetColumn(_btnCopyError, 1);
            head.Children.Add(_btnCopyError);

            Grid.SetRow(head, 0);
            wrap.Children.Add(head);

            // As a read-only TextBox, the message can be selected and copied in part. It is
            // cleared at the start of each run and on empty input.
            _errorBox = new TextBox
            {
                IsReadOnly = true,
                FontFamily = MonoFont, FontSize = 12.5,
                Foreground = Danger,
                TextWrapping = TextWrapping.Wrap,
                FlowDirection = FlowDirection.LeftToRight,
                MinHeight = 44, MaxHeight = 130,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = new SolidColorBrush(Color.FromRgb(254, 242, 242)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(252, 213, 213)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 6, 8, 6),
            };
            Grid.SetRow(_errorBox, 1);
            wrap.Children.Add(_errorBox);

            Grid.SetRow(wrap, 4);
            return wrap;
        }

        // ======================= شريط الحالة =======================
        private UIElement BuildMetaStrip()
        {
            // The labels are separated by dot separators and keep their placeholder text until the
            // first SetMeta call, except the database label, which the constructor fills at once.
            var border = new Border
            {
                Background = FieldBg,
                BorderBrush = LineBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 7, 12, 7),
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            _lblDb = MakeMetaLabel("قاعدة البيانات: —");
            _lblRows = MakeMetaLabel("نتائج: —");
            _lblTime = MakeMetaLabel("زمن التنفيذ: —");
            _lblKind = MakeMetaLabel("الحالة: —");
            sp.Children.Add(_lblDb);
            sp.Children.Add(MakeMetaSep());
            sp.Children.Add(_lblRows);
            sp.Children.Add(MakeMetaSep());
            sp.Children.Add(_lblTime);
            sp.Children.Add(MakeMetaSep());
            sp.Children.Add(_lblKind);
            border.Child = sp;
            Grid.SetRow(border, 5);
            return border;
        }

        private static TextBlock MakeMetaLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = TextMain,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        private static TextBlock MakeMetaSep()
        {
            return new TextBlock
            {
                Text = " · ",
                FontSize = 12,
                Foreground = TextMuted,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        // ======================= أزرار =======================
        private static Button MakeButton(string text, Brush bg, Brush fg, Brush border)
        {
            var btn = new Button
            {
                Content = text,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = fg,
                Background = bg,
                BorderBrush = border,
                Padding = new Thickness(22, 8, 22, 8),
                Cursor = Cursors.Hand,
                Focusable = true,
            };
            // The template replaces the standard button chrome with a Border that has 12-unit
            // rounded corners. Its fill and outline are bound to the button's own Background and
            // BorderBrush, so each caller's colours, including the gradient, show through, and the
            // content sits centred with a fixed margin.
            var template = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            bd.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            bd.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            cp.SetValue(ContentPresenter.MarginProperty, new Thickness(22, 8, 22, 8));
            bd.AppendChild(cp);
            template.VisualTree = bd;
            btn.Template = template;
            return btn;
        }

        // ---------------- Ctrl+Enter = تنفيذ ----------------
        private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter: تنفيذ (يُمنَع الإدخال العادي عبر Handled=true).
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Marking the event handled stops the TextBox from inserting a line break, since
                // AcceptsReturn is on; a plain Enter still adds a new line.
                e.Handled = true;
                ExecuteCurrent();
            }
        }

        // ---------------- تمكين/تعطيل التفاعل أثناء التنفيذ ----------------
        private void SetBusy(bool busy)
        {
            // Disables the run, clear and copy-results buttons and the editor, and sets the flag
            // that ExecuteCurrent checks first, so no second run starts from these controls until
            // the finally block in ExecuteRead or ExecuteNonQuery calls SetBusy(false).
            _busy = busy;
            _btnRun.IsEnabled = !busy;
            _btnClear.IsEnabled = !busy;
            _btnCopyResults.IsEnabled = !busy;
            _editor.IsEnabled = !busy;
        }

        // ---------------- المسار الموحّد ----------------
        private void ExecuteCurrent()
        {
            // Re-entry guard: nothing happens while a previous run has not finished.
            if (_busy) return;

            string sqlText = StripSqlComments(_editor.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(sqlText))
            {
                // Empty or comment-only input clears the banner and resets the status strip
                // without touching the database.
                SetError(null);
                SetMeta(0, -1, "—");
                return;
            }

            // Empty when the text does not start with a letter or underscore, e.g. "(SELECT 1)".
            // Such text matches no keyword set and falls through to the confirmed write path.
            string firstWord = GetFirstWord(sqlText).ToUpperInvariant();

            // (0) PREPARE/EXECUTE/DEALLOCATE PREPARE: مرفوضة قبل الوصول إلى قاعدة البيانات.
            if (Regex.IsMatch(sqlText, @"^\s*(PREPARE|EXECUTE|DEALLOCATE\s+PREPARE)\b", RegexOptions.IgnoreCase))
            {
                // Refused before any database call. Like the other refusals below, this goes
                // through SetUserMessage (banner, message box and an Error-level log entry) and
                // then returns.
                SetUserMessage("جمل PREPARE/EXECUTE/DEALLOCATE PREPARE غير مدعومة من هذه الشاشة.", sqlText, firstWord);
                return;
            }

            // (0ب) CALL صريح على إجراء مخزّن — مرفوض من هذه الشاشة.
            if (string.Equals(firstWord, "CALL", StringComparison.OrdinalIgnoreCase))
            {
                // CALL is matched as the first keyword of the comment-stripped text, in any letter
                // case.
                SetUserMessage("تنفيذ الإجراءات المخزّنة (CALL) غير مسموح من هذه الشاشة.", sqlText, firstWord);
                return;
            }

            // (1) جملة تخصّ قاعدة بيانات أخرى — مرفوضة.
            string cross = DetectCrossDatabase(sqlText);
            // A non-null result is the first schema name found that is neither the active database
            // nor in AllowedForeignSchemas.
            if (cross != null)
            {
                SetUserMessage("الجدول/المخطط \"" + cross + "\" يشير إلى قاعدة بيانات مختلفة. هذه الشاشة مخصّصة لقاعدة بيانات النظام ("
                         + GetActiveDatabase() + ") فقط، فلا يُنفَّذ من هنا.", sqlText, firstWord);
                return;
            }

            // (2) تعديل بنية الجداول (CREATE/ALTER/DROP/TRUNCATE/RENAME) من داخل النظام — مرفوض تماماً.
            if (DdlKeywords.Contains(firstWord) || SchemaMutationRegex.IsMatch(sqlText))
            {
                // Two tests: the first keyword alone catches "drop table t", and
                // SchemaMutationRegex catches a structure keyword that starts a later line or
                // statement.
                SetUserMessage(DdlRefusedMessage, sqlText, firstWord);
                return;
            }

            // (3) استعلام قراءة — تنفيذ مباشر بلا تأكيد.
            if (ReadKeywords.Contains(firstWord) && CountStatements(sqlText) <= 1)
            {
                // A read skips confirmation and the transaction only when one statement is
                // present; "SELECT 1; SELECT 2" counts as two and goes to ExecuteNonQuery with its
                // prompts instead. WITH counts as a read keyword here.
                ExecuteRead(sqlText, firstWord);
                return;
            }

            // (4) استعلام تغيير بيانات — تأكيد صريح ثم تنفيذ ضمن معاملة.
            ExecuteNonQuery(sqlText, firstWord);
        }

        // ---------------- المسار الموحّد: تنفيذ استعلام قراءة ----------------
        private void ExecuteRead(string sqlText, string kind)
        {
            // The banner is cleared before the call, so an old error never sits next to fresh
            // results.
            SetError(null);
            SetBusy(true);

            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                DataTable dt = new DataTable();
                // A new DatabaseAccess is created and disposed for each read, and the stripped
                // text goes to GetData with a null parameter list.
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    db.GetData(sqlText, null, dt);
                }
                sw.Stop();

                // The grid and _lastResult change only after GetData returns; when it throws, both
                // keep the previous result.
                _lastResult = dt;
                _grid.ItemsSource = dt.DefaultView;

                // The stopwatch started before the DatabaseAccess was created, so the time shown
                // covers opening, executing and filling the table.
                SetMeta(dt.Rows.Count, sw.ElapsedMilliseconds, kind + " (قراءة)");
                LogToSystem("تنفيذ استعلام SQL (قراءة)",
                    BuildLog(sqlText, "تم الاستعلام بنجاح، الصفوف: " + dt.Rows.Count + "، الزمن " + sw.ElapsedMilliseconds + " ms"),
                    SystemRecord.RecordLevel.Info, "تنفيذ");
            }
            catch (MySqlException ex)
            {
                sw.Stop();
                // Both catch blocks do the same work; for a MySqlException, ShowError adds the
                // server error number.
                ShowError(ex, sqlText, kind + " (قراءة)");
            }
            catch (Exception ex)
            {
                sw.Stop();
                ShowError(ex, sqlText, kind + " (قراءة)");
            }
            finally
            {
                // Runs on success and failure alike, re-enabling the controls.
                SetBusy(false);
            }
        }

        // ---------------- المسار الموحّد: تنفيذ استعلام تغيير مع تأكيد ----------------
        private void ExecuteNonQuery(string sqlText, string kind)
        {
            // The statement count only feeds the warning text; the whole text is still sent in one
            // ExecuteNonQuery call.
            int stmtCount = CountStatements(sqlText);
            string stmtNote = stmtCount > 1
                ? "\nيحتوي النصّ على " + stmtCount + " جملة مفصولة بـ ;"
                : string.Empty;
            // The first confirmation shows the target database, the keyword, the length and a
            // shortened copy of the text from QuerySummary (at most 18 lines and about 1200
            // characters).
            string deepWarning =
                "سيتمّ تنفيذ استعلام على قاعدة البيانات «" + GetActiveDatabase() + "».\nنوع الجملة: " + kind +
                "\nطول النصّ: " + sqlText.Length.ToString("N0") + " حرفاً\nالجملة:\n\n" +
                QuerySummary(sqlText, 18, 1200) +
                "\n" + stmtNote +
                "\n\nاستخدم هذه الشاشة بحذر. هل تريد المتابعة؟";

            // No is the default, so pressing Enter cancels. A cancel writes only the status strip:
            // the banner, the grid and the busy state are left as they were, and nothing is
            // logged.
            var ask = MessageBox.Show(deepWarning, "تأكيد تنفيذ مباشر", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
            if (ask != MessageBoxResult.Yes)
            {
                SetMeta(0, -1, kind + " — ألغى المستخدم");
                return;
            }

            // The banner is cleared and the controls locked only after the user agrees.
            SetError(null);
            SetBusy(true);

            Stopwatch sw = Stopwatch.StartNew();
            // Declared outside the try so that the catch blocks roll back, and the finally block
            // disposes, the same connection.
            DatabaseAccess db = null;
            bool committed = false;
            int affected = 0;
            try
            {
                db = new DatabaseAccess();
                // The statement runs inside the transaction opened here, so its effect can still
                // be undone when the user answers the second prompt.
                db.BeginTransaction();

                // The explicit cast picks the overload that takes a MySqlParameter array and
                // passes no parameters; the return value is the affected-row count reported for
                // the text.
                affected = db.ExecuteNonQuery(sqlText, (MySql.Data.MySqlClient.MySqlParameter[])null);

                sw.Stop();

                // The transaction stays open while this second dialog waits. Its default is No, so
                // Enter rolls back. The stopwatch was stopped before the prompt, so the user's
                // time at the dialog is not counted.
                var resp = MessageBox.Show(
                    "نجح التنفيذ.\nعدد الصفوف المتأثرة: " + affected +
                    "\nزمن التنفيذ: " + sw.ElapsedMilliseconds + " ms" +
                    "\n\nهل تريد حفظ التغييرات (Commit)؟" +
                    "\n\nاختر «نعم» للحفظ،\nأو «لا» للتراجع (Rollback).",
                    "تأكيد الحفظ",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

                if (resp == MessageBoxResult.Yes)
                {
                    db.CommitTransaction();
                    committed = true;
                }
                else
                {
                    db.RollbackTransaction();
                    committed = false;
                }

                // The rollback message marks the affected count as simulated, since the rows were
                // changed and then undone. A commit is logged at Warning level and a rollback at
                // Info.
                string msg = committed
                    ? "تم الحفظ (Commit)، صفوف متأثرة: " + affected
                    : "تمّ التراجع (Rollback)، صفوف متأثرة: " + affected + " (محاكاة)";
                SetMeta(affected, sw.ElapsedMilliseconds, kind + (committed ? " — تم الحفظ" : " — تراجع"));
                LogToSystem("تنفيذ استعلام SQL (تغيير)",
                    BuildLog(sqlText, msg + "، الزمن " + sw.ElapsedMilliseconds + " ms"),
                    committed ? SystemRecord.RecordLevel.Warning : SystemRecord.RecordLevel.Info, "تنفيذ");
            }
            catch (MySqlException ex)
            {
                sw.Stop();
                // Any failure lands here, including one thrown by Commit or Rollback itself;
                // RollbackQuietly then tries another rollback and logs, rather than throws, if
                // that fails.
                RollbackQuietly(db);
                ShowError(ex, sqlText, kind + " — فشل + تراجع");
            }
            catch (Exception ex)
            {
                sw.Stop();
                RollbackQuietly(db);
                ShowError(ex, sqlText, kind + " — فشل + تراجع");
            }
            finally
            {
                // Disposal comes after the rollback attempt in the catch blocks; the null check
                // covers a DatabaseAccess constructor that threw.
                db?.Dispose();
                SetBusy(false);
            }
        }

        private static void RollbackQuietly(DatabaseAccess db)
        {
            // Null when the DatabaseAccess constructor threw. A failing rollback is logged under
            // the Database category with Error severity and swallowed, so the original failure
            // still reaches ShowError.
            if (db == null) return;
            try { db.RollbackTransaction(); }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "DataBase/SqlConsoleWpfSurface/RollbackQuietly",
                    "SqlConsoleWpfSurface", null, "فشل التراجع عن المعاملة بعد خطأ التنفيذ", null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Line breaks are normalised to \n. Whole lines are then added until 18 are shown or the
        /// next raw line would push the total past 1200 characters, and each shown line longer than
        /// 160 characters is cut to 160 plus an ellipsis.
        /// </summary>
        private static string QuerySummary(string sqlText, int maxLines = 18, int maxChars = 1200)
        {
            if (string.IsNullOrEmpty(sqlText))
                return "—";
            string normalized = sqlText.Replace("\r\n", "\n");
            string[] lines = normalized.Split('\n');
            StringBuilder sb = new StringBuilder();

            int shown = 0;
            foreach (string l in lines)
            {
                if (shown >= maxLines) break;
                // This limit test uses the uncut line length. Example: a single 1300-character
                // line fails it at once, so nothing is shown and the note reports 1 hidden line.
                if (sb.Length + l.Length + 1 > maxChars) break;
                if (shown > 0) sb.Append('\n');
                sb.Append(l.Length > 160 ? l.Substring(0, 160) + "…" : l);
                shown++;
            }
            int notShown = lines.Length - shown;
            // The note appears when lines were dropped or when cutting made the text more than two
            // characters shorter. Example: one 500-character line is shown as 161 characters;
            // notShown is 0, but 161 < 498, so the note is added with a count of 0.
            if (notShown > 0 || sb.Length < (sqlText.Length - 2))
                sb.Append("\n… (أُخفي من العرض ")
                  .Append(Math.Max(notShown, 0).ToString("N0"))
                  .Append(" سطر لتوفير المساحة — النصّ الكامل في المحرّر)");

            return sb.ToString();
        }

        // ---------------- رسائل المستخدم والأخطاء ----------------
        private void SetUserMessage(string message, string sqlText, string kind)
        {
            // Refusals go to the banner and to a modal box, and are logged at Error level with the
            // full SQL. SetMeta(0, -1) shows 0 rows and a dash for the time.
            SetError(message);
            SetMeta(0, -1, kind + " — خطأ");
            MessageBox.Show(message, "استعلام SQL", MessageBoxButton.OK, MessageBoxImage.Hand);
            LogToSystem("رسالة من نظام استعلام SQL",
                BuildLog(sqlText, "رسالة: " + message),
                SystemRecord.RecordLevel.Error, "رسالة");
        }

        private void ShowError(Exception ex, string sqlText, string kind)
        {
            // Unlike SetUserMessage, execution failures appear only in the banner and the log,
            // with no message box. A MySqlException with a positive number N and message M becomes
            // the MySQL prefix, #N, then M; number 0 and other exception types keep the plain
            // message.
            string msg = ex?.Message ?? "خطأ غير معروف من قاعدة البيانات.";
            var myEx = ex as MySqlException;
            if (myEx != null && myEx.Number > 0)
                msg = "خطأ MySQL ‎#" + myEx.Number + "‏: " + msg;
            // The inner exception's message is appended only when it adds text not already in msg;
            // the result is then capped at 1200 characters plus an ellipsis.
            if (ex?.InnerException != null && !string.IsNullOrWhiteSpace(ex.InnerException.Message)
                && !msg.Contains(ex.InnerException.Message))
            {
                msg += "\nالسبب الفعلي: " + ex.InnerException.Message;
            }
            if (msg.Length > 1200)
                msg = msg.Substring(0, 1200) + "…";

            SetError("فشل التنفيذ:\n" + msg);
            SetMeta(0, -1, kind + " — خطأ");
            LogToSystem("خطأ في استعلام SQL",
                BuildLog(sqlText, "الخطأ: " + msg),
                SystemRecord.RecordLevel.Error, "خطأ");
        }

        // ---------------- نسخ الخطأ / النتائج ----------------
        private void CopyResults()
        {
            try
            {
                // There is nothing to copy until a read has succeeded; an empty result that has
                // columns still copies its header line.
                if (_lastResult == null || _lastResult.Columns.Count == 0)
                {
                    SetMetaKindOnly("لا توجد نتائج لنسخها");
                    return;
                }
                var sb = new StringBuilder();
                for (int i = 0; i < _lastResult.Columns.Count; i++)
                {
                    if (i > 0) sb.Append('\t');
                    sb.Append(_lastResult.Columns[i].ColumnName);
                }
                sb.Append(Environment.NewLine);
                foreach (DataRow row in _lastResult.Rows)
                {
                    for (int c = 0; c < _lastResult.Columns.Count; c++)
                    {
                        if (c > 0) sb.Append('\t');
                        object v = row[c];
                        // Null and DBNull become empty cells and other values go through
                        // Convert.ToString. Tabs and line breaks inside a value become spaces, so
                        // each row stays on one line with the right number of columns.
                        string cell = v == null || v == DBNull.Value ? string.Empty : Convert.ToString(v);
                        sb.Append(cell.Replace("\t", " ").Replace("\r", " ").Replace("\n", " "));
                    }
                    sb.Append(Environment.NewLine);
                }
                string payload = sb.ToString();
                if (string.IsNullOrEmpty(payload))
                {
                    SetMetaKindOnly("لا توجد نتائج لنسخها");
                    return;
                }
                Clipboard.SetText(payload);
                SetMetaKindOnly("تم نسخ " + _lastResult.Rows.Count + " صف (TAB-separated)");
            }
            catch (ExternalException)
            {
                // Clipboard failures reported as ExternalException, which includes COMException,
                // show as a busy clipboard in the status label; other exceptions are not caught
                // here.
                SetMetaKindOnly("تعذّر النسخ: الحافظة مشغولة");
            }
        }

        private void CopyError()
        {
            try
            {
                // Copies the whole banner text, including the failure prefix ShowError adds.
                string txt = _errorBox.Text ?? string.Empty;
                if (string.IsNullOrWhiteSpace(txt))
                {
                    SetMetaKindOnly("لا توجد رسالة خطأ لنسخها");
                    return;
                }
                Clipboard.SetText(txt);
                SetMetaKindOnly("تم نسخ رسالة الخطأ");
            }
            catch (ExternalException)
            {
                SetMetaKindOnly("تعذّر النسخ: الحافظة مشغولة");
            }
        }

        // ---------------- مساعدين للواجهة ----------------
        private void SetError(string text) { _errorBox.Text = text ?? string.Empty; }

        /// <summary>
        /// A negative row count or time means not applicable and shows a dash. The database label
        /// is refreshed on every call, so it follows changes to the settings.
        /// </summary>
        private void SetMeta(int rows, long ms, string kind)
        {
            _lblRows.Text = "نتائج: " + (rows >= 0 ? rows.ToString() : "—");
            _lblTime.Text = "زمن التنفيذ: " + (ms >= 0 ? ms + " ms" : "—");
            _lblKind.Text = "الحالة: " + (kind ?? "—");
            RefreshDbLabel();
        }

        private void SetMetaKindOnly(string kind) { _lblKind.Text = "الحالة: " + (kind ?? "—"); }

        /// <summary>
        /// An empty database name, from missing or unparsable settings, shows as a dash.
        /// </summary>
        private void RefreshDbLabel()
        {
            _lblDb.Text = "قاعدة البيانات: " + (string.IsNullOrWhiteSpace(GetActiveDatabase()) ? "—" : GetActiveDatabase());
        }

        // ---------------- أدوات ----------------
        // يُزيل تعليقات الكتلة وتعليقات الأسطر (-- و #).
        private static string StripSqlComments(string sql)
        {
            // Block comments go first, then -- and # line comments, and each match becomes one
            // space so the tokens on either side stay apart. A line comment counts only at the
            // start of the text or after whitespace, so "a-- b" is left alone; a marker inside a
            // quoted string or backtick name is kept.
            if (string.IsNullOrEmpty(sql)) return string.Empty;
            string noBlock = ReplaceOutsideLiterals(sql, @"/\*.*?\*/");
            string noLine = ReplaceOutsideLiterals(noBlock, @"(?<=^|\s)--[^\n]*");
            return ReplaceOutsideLiterals(noLine, @"(?<=^|\s)#[^\n]*");
        }

        // يستبدل ما يطابق النمط بمسافة مع إبقاء النصوص الحرفية والمعرّفات المقتبسة كما هي.
        private static string ReplaceOutsideLiterals(string input, string pattern)
        {
            return Regex.Replace(input,
                @"'(?:[^'\\]|\\.|'')*'|""(?:[^""\\]|\\.|"""")*""|`[^`]*`|" + pattern,
                m => m.Value.Length > 0 && (m.Value[0] == '\'' || m.Value[0] == '"' || m.Value[0] == '`') ? m.Value : " ",
                RegexOptions.Singleline);
        }

        // كلمة المفتاح الأولى بعد إزالة التعليقات والمسافات.
        private static string GetFirstWord(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql)) return string.Empty;
            // Matches a leading run of letters, digits, underscores and $ that does not start with
            // a digit; text starting with a digit, a quote or a parenthesis gives an empty string.
            Match m = Regex.Match(sql.TrimStart(), @"^[A-Za-z_][A-Za-z0-9_$]*");
            if (!m.Success) return string.Empty;
            return m.Value;
        }

        // عدد الجمل غير الفارغة المفصولة بحرف ';'.
        private static int CountStatements(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql)) return 0;
            // Splits on every semicolon and counts the non-blank pieces: "SELECT 1;" gives 1 and
            // "SELECT 1; SELECT 2" gives 2. Text made only of semicolons still counts as 1, and
            // blank text as 0.
            string[] parts = sql.Split(';');
            int n = 0;
            foreach (string p in parts)
            {
                if (!string.IsNullOrWhiteSpace(p)) n++;
            }
            return n == 0 ? 1 : n;
        }

        // اكتشاف جملة تخصّ قاعدة بيانات أخرى (اسم مخطط مسبوق بـ FROM/JOIN/USE/… ومتبوع بنقطة، أو اسم قاعدة بعد USE).
        private static string DetectCrossDatabase(string sql)
        {
            string active = GetActiveDatabase();
            // Group 1 captures a schema in two ways. The first is a name followed by a dot after
            // FROM, JOIN, INTO, UPDATE, TABLE, DESCRIBE, DESC, EXPLAIN, SHOW COLUMNS FROM or USE;
            // the second is the bare name after USE, unless it is INDEX or KEY. Example with
            // active database shop: "SELECT * FROM shop.a JOIN other.b" skips shop and returns
            // other, while "USE mysql" returns null because mysql is allowed.
            var rx = new Regex(@"\b(?:(?:FROM|JOIN|INTO|UPDATE|TABLE|DESCRIBE|DESC|EXPLAIN|SHOW\s+COLUMNS\s+FROM|USE)\s+`?(?<1>[A-Za-z0-9_$]+)`?\.|USE\s+(?!(?:INDEX|KEY)\b)`?(?<1>[A-Za-z0-9_$]+)`?)", RegexOptions.IgnoreCase);
            foreach (Match m in rx.Matches(sql))
            {
                string owner = m.Groups[1].Value;
                if (string.IsNullOrWhiteSpace(owner)) continue;
                // When the active database name is empty it never equals a captured name, so every
                // qualified reference outside the allowed list is refused.
                if (string.Equals(owner, active, StringComparison.OrdinalIgnoreCase)) continue;
                if (AllowedForeignSchemas.Contains(owner)) continue;
                return owner;
            }
            return null;
        }

        // قاعدة البيانات الحالية من سلسلة الاتصال في الإعدادات.
        private static string GetActiveDatabase()
        {
            // Read from the saved connection string on every call, so a settings change shows up
            // at the next check; a string that MySqlConnectionStringBuilder rejects with
            // ArgumentException gives an empty name.
            string cs = global::App.AppSettingsStore.Default.DbPath;
            if (string.IsNullOrWhiteSpace(cs)) return string.Empty;
            try
            {
                var b = new MySqlConnectionStringBuilder(cs);
                return b.Database ?? string.Empty;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }

        // نصّ السجلّ: الاستعلام (مقطوعاً عند 4000 حرف) متبوعاً بوصف النتيجة.
        private static string BuildLog(string sqlText, string notes)
        {
            string sql = sqlText ?? string.Empty;
            // Capped at 4000 characters plus an ellipsis, so a very long script does not swell
            // each log entry.
            if (sql.Length > 4000) sql = sql.Substring(0, 4000) + "…";
            return "SQL: " + sql + " — " + notes;
        }

        private static void LogToSystem(string actionName, string notes, SystemRecord.RecordLevel level, string actionDescription)
        {
            try
            {
                // Insert gets the action, notes, level, description and this screen's name, with
                // the remaining arguments null. Any exception is swallowed, so a logging failure
                // never changes what the user sees.
                new SystemRecord().Insert(actionName, notes, level, actionDescription, "استعلامات SQL",
                    null, null, null, null, null, null);
            }
            catch (Exception)
            {
                // فشل التسجيل لا يُعطِّل شاشة الاستعلامات.
            }
        }

    }
}
