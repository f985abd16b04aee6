/*
 * A searchable account picker: a text box whose typed text filters a DataTable of accounts into a
 * DataGrid shown in a popup, with optional rows for a fixed default choice, recent picks and a
 * quick-add request. SetSource loads the table into a list of AccountEntry items and a parallel
 * list of their DataRowViews, and selection by id can pull in accounts missing from that list.
 * Typing, the arrow keys and the chevron run ApplyFilter and open the popup, and a click or Enter
 * commits through SelectAccount. Outside clicks, lost focus, Escape and window resizing close the
 * popup, and Refresh then puts back the text of the current selection. SelectionChanged fires only
 * when the selected id differs from the last id reported.
 */
global using DaqiqAccountLookup = RalveDor.AppForms.WpfNative.MelroliaAccountLookup;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using RalveDor.Classes;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>Searchable account picker: text box + popup DataGrid suggestions.</summary>
    public sealed class MelroliaAccountLookup : Grid
    {
        /// <summary>
        /// Raised with no arguments by RaiseIfChanged, only after a user action leads to a
        /// different selected id; SetSelectedById, Clear and SetSource update the id silently.
        /// </summary>
        public event Action SelectionChanged;
        /// <summary>
        /// Receives the trimmed typed text; the quick-add row and the Enter-with-no-results path
        /// only appear or act while at least one handler is attached.
        /// </summary>
        public event Action<string> QuickAddRequested;

        private readonly TextBox _box;
        private readonly Popup _popup;
        private readonly DataGrid _grid;
        private readonly Border _chevronBorder;
        private readonly Polygon _chevronIcon;
        private readonly RotateTransform _chevronRotate;
        /// <summary>
        /// Decides whether a BalanceTotal column is added to the grid; it is fixed for the life of
        /// the control.
        /// </summary>
        private readonly bool _showBalance;
        /// <summary>
        /// When non-null, a null selection displays this text, a fixed row at the top of the popup
        /// selects null, and empty text counts as choosing it.
        /// </summary>
        private readonly string _allItemText;
        /// <summary>
        /// The table most recently passed to SetSource; EnsureRowsById appends late rows to it, so
        /// it is shared with the caller.
        /// </summary>
        private DataTable _sourceTable;
        /// <summary>
        /// Guards EnsureRowsById against re-entry while it is already adding rows.
        /// </summary>
        private bool _ensuringRows;

        private readonly StackPanel _recentPanel;
        private readonly Border _quickAddRow;
        private readonly TextBlock _quickAddText;
        private readonly TextBlock _noResultText;

        /// <summary>
        /// Name of the column that EnsureChartNatureColumn fills with a debit or credit label.
        /// </summary>
        const string ChartNature = "AccountChartNature";
        public const string ChartNatureColumn = ChartNature;

        /// <summary>
        /// _all holds every loaded entry; _filtered is what the grid currently shows, and grid row
        /// indexes map straight to _filtered indexes.
        /// </summary>
        private List<AccountEntry> _all = new List<AccountEntry>();
        private List<AccountEntry> _filtered = new List<AccountEntry>();
        /// <summary>
        /// Null means no account is chosen, or the default item when _allItemText is set.
        /// </summary>
        private AccountEntry _selected;
        /// <summary>
        /// Set only around Refresh writing the box text, so BoxTextChanged ignores that write and
        /// does not reopen the popup.
        /// </summary>
        private bool _suppress;
        /// <summary>
        /// True once Up or Down has moved the highlight since the last filter; Enter on empty text
        /// then picks the highlighted row instead of the default item.
        /// </summary>
        private bool _userNavigated;
        /// <summary>
        /// The id last reported through SelectionChanged, or set silently by SetSelectedById;
        /// RaiseIfChanged compares against it.
        /// </summary>
        private int _lastNotifiedId = 0;

        // منطقة المكوّن الخارجية — مخزّنة لإزالة المعالج عند تدمير المكوّن
        // (تفادياً لتسرّب الذاكرة على جذر النافذة).
        private readonly MouseButtonEventHandler _outsideMouseHandler;
        /// <summary>
        /// Kept hidden at opacity 0 until the popup has been repositioned after opening, then
        /// shown.
        /// </summary>
        private Border _popCard;
        /// <summary>
        /// The top-level element that holds the outside-click and resize handlers while the popup
        /// is open; null when none are attached.
        /// </summary>
        private UIElement _outsideRoot;

        // كاش مصفّى حسب الاختصار ومجموعات الصفوف المقابلة (يُلغى عند تغيير الاختصار).
        // يُلغيان مع كل SetSource — التهيئة تُعيد بناء _preferEntries عند أول استخدام.
        private List<AccountEntry> _preferEntries;
        private List<DataRowView> _preferRows;

        /// <summary>
        /// جرِّد العنصر من أي ارتفاع أو دروعات إجبارية تفرضها السمات الداخلية (FormKit).
        /// </summary>
        public void SetCompactHeight(double height)
        {
            if (height < 26) height = 26;
            
            this.Height = height;
            if (_box != null)
            {
                _box.Height = height;
                // تحسين مرونة الـ Padding للارتفاعات الصغيرة لمنع النص من الخروج من الإطار (Misalignment/Clipping)
                double vPad = Math.Max(2, Math.Floor((height - 22) / 2));
                // Heights below 26 are raised to 26 first; for 30 the vertical padding is
                // floor((30 - 22) / 2) = 4, and for 26 it is 2, the minimum. The right padding of
                // 34 keeps text clear of the chevron.
                _box.Padding = new Thickness(10, vPad, 34, vPad);
                _box.VerticalContentAlignment = VerticalAlignment.Center;
            }
            if (_chevronBorder != null)
            {
                // The chevron stays at least 24 high and otherwise sits 2 below the box height, so
                // 26 gives 24 and 40 gives 38.
                _chevronBorder.Height = Math.Max(24, height - 2);
            }
        }

        /// <summary>
        /// All four read from _selected, so they return 0, null or empty text when nothing is
        /// chosen, including when the default item is shown.
        /// </summary>
        public int    SelectedAccountId => _selected == null ? 0 : _selected.Id;
        public DataRowView SelectedRow  => _selected == null ? null : _selected.Row;
        public string SelectedAccountCode => _selected == null ? string.Empty : (_selected.Code ?? string.Empty);
        public string SelectedAccountName => _selected == null ? string.Empty : (_selected.Name ?? string.Empty);

        // ── اختصارات مخصّصة (اختيارية، لا تؤثّر على السلوك الافتراضي) ──────────────
        // بادئة كود: الصفوف التي يبدأ كودها بها تُقدَّم في عرض الإدخال الفارغ
        // (مثل تفضيل أكواد العملاء 103 عند اختيار عميل).
        private string _preferPrefix = string.Empty;
        public string PreferPrefix
        {
            get { return _preferPrefix; }
            // Clearing both caches makes PreferOrAll rebuild the prefix list on its next call.
            set { _preferPrefix = (value ?? string.Empty).Trim(); _preferEntries = null; _preferRows = null; }
        }

        // قائمة "آخر المُختار" التي يُغذّيها المستدعي.
        private int[] _recentIds = new int[0];
        public int[] RecentIds
        {
            get { return _recentIds; }
            // Null becomes an empty array, and the recent panel is rebuilt right away from the
            // current _all.
            set { _recentIds = value ?? new int[0]; BuildRecentPanel(); }
        }

        // مفتاح اختيار المصدر (نافذة/حقل): عند تعيينه تُفعَّل ذاكرة الاختيارات المتكرّرة
        // بالتخزين المحلي لكل مفتاح معاً.
        private string _recentKey = string.Empty;
        public string RecentKey
        {
            get { return _recentKey; }
            set
            {
                _recentKey = (value ?? string.Empty).Trim();
                // A non-empty key loads that key's stored ids, and SelectAccount later pushes new
                // picks under it; an empty key clears the recent list.
                if (_recentKey.Length > 0) RecentIds = MelroliaRecentAccountsStore.Get(_recentKey);
                else RecentIds = new int[0];
            }
        }

        /// <summary>
        /// Recomputed by ConfigureColumns from the column widths; the popup is never narrower than
        /// the text box.
        /// </summary>
        private double _popupPreferredWidth = 620;

        // مصفوفة موازية للصفوف الخام للبيانات
        private List<DataRowView> _allRows = new List<DataRowView>();

        public MelroliaAccountLookup(bool showBalance = false, string allItemText = null)
        {
            _showBalance  = showBalance;
            // Blank or whitespace text is treated as no default item at all.
            _allItemText  = string.IsNullOrWhiteSpace(allItemText) ? null : allItemText;
            _box = new TextBox
            {
                Height = 38,
                Padding = new Thickness(10, 7, 34, 7),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                TextAlignment = TextAlignment.Left,
                ToolTip = MelroliaAppMessages.SearchResultsHint,
            };
            // The box goes in first and the chevron second, so the chevron draws over the right
            // edge of the box inside the same grid cell.
            Children.Add(_box);

            // سهم خفيف يشير إلى إمكانية الاختيار من نتائج البحث المفلترة
            _chevronRotate = new RotateTransform(0);
            _chevronIcon = new Polygon
            {
                Points = new PointCollection { new Point(1, 1.5), new Point(9, 1.5), new Point(5, 5.5) },
                Width = 10,
                Height = 7,
                Fill            = FormKit.MutedBrush(),
                Stroke          = FormKit.MutedBrush(),
                StrokeThickness = 1.5,
                StrokeLineJoin  = PenLineJoin.Round,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap   = System.Windows.Media.PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = _chevronRotate,
                IsHitTestVisible = false,
            };
            // Not focusable and drawn over the box; its preview click handler toggles the popup.
            _chevronBorder = new Border
            {
                Width = 28,
                Height = 36,
                Margin = new Thickness(1),
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                Cursor = Cursors.Hand,
                Focusable = false,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Child = _chevronIcon
            };
            _chevronBorder.MouseEnter += ChevronEnter;
            _chevronBorder.MouseLeave += ChevronLeave;
            // Handled in the preview phase so the click never reaches the text box under it.
            _chevronBorder.PreviewMouseLeftButtonDown += ChevronClick;
            Children.Add(_chevronBorder);

            _grid = FormKit.MakeGrid();
            _grid.MaxHeight = 250;
            _grid.FontFamily = FormKit.UiFont();
            _grid.CanUserSortColumns = false;
            // The grid never takes focus; the highlight is moved from the box's key handler, so
            // typing keeps going to the text box.
            _grid.Focusable = false;
            _grid.IsTabStop = false;

            // ── تحسين الأداء: التحجيم الافتراضي (Virtualization) لتفادي تجميد الواجهة الأمامية عند المسح السريع ──
            _grid.EnableRowVirtualization = true;
            VirtualizingPanel.SetIsVirtualizing(_grid, true);
            VirtualizingPanel.SetVirtualizationMode(_grid, VirtualizationMode.Recycling);
            VirtualizingPanel.SetScrollUnit(_grid, ScrollUnit.Item);

            _grid.RowHeight  = 34;
            // Preview phase so the row is committed on mouse-down, before the grid's own selection
            // handling.
            _grid.PreviewMouseLeftButtonDown += GridRowClick;

            var panel = new StackPanel();
            // Popup content runs top to bottom: optional default row and divider, recent panel,
            // result grid, no-results text, then the quick-add row.
            if (_allItemText != null) {
                panel.Children.Add(BuildNoAccountRow(_allItemText));
                panel.Children.Add(new Border {
                    Height = 1,
                    Background = FormKit.LineBrush(),
                    Margin = new Thickness(2, 2, 2, 2)
                });
            }
            _recentPanel = new StackPanel { Visibility = Visibility.Collapsed };
            panel.Children.Add(_recentPanel);
            panel.Children.Add(_grid);
            _noResultText = new TextBlock {
                Text = MelroliaLanguage.T("لا توجد نتائج مطابقة", "No matching accounts"),
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(10, 8, 10, 4),
                TextAlignment = TextAlignment.Left,
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(_noResultText);

            // Quick-add row (inside-palette creation): shown only when text is typed
            // and a quick-add handler is attached.
            _quickAddText = new TextBlock
            {
                Foreground = FormKit.PrimaryBrush(),
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            _quickAddRow = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 2, 0, 0),
                Cursor = Cursors.Hand,
                Visibility = Visibility.Collapsed,
                Child = _quickAddText,
                ToolTip = MelroliaAppMessages.QuickAdd,
            };
            _quickAddRow.MouseEnter += QuickAddEnter;
            _quickAddRow.MouseLeave += QuickAddLeave;
            _quickAddRow.PreviewMouseLeftButtonDown += QuickAddClick;
            panel.Children.Add(_quickAddRow);

            // Starts transparent; PresentedPopupOpenPosition sets opacity 1 after alignment and
            // PopupClosed sets it back to 0.
            _popCard = new Border {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(4),
                Margin = new Thickness(6, 4, 6, 10),
                Child = panel,
                FlowDirection = FlowDirection.RightToLeft,
                Opacity = 0,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 14,
                    ShadowDepth = 2,
                    Opacity = 0.15,
                    Color = Color.FromRgb(15, 23, 42)
                }
            };
            var card = _popCard;

            // StaysOpen is true, so the popup never closes by itself; every close path is one of
            // the handlers below.
            _popup = new Popup {
                PlacementTarget = _box,
                Placement = PlacementMode.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                StaysOpen = true, Focusable = false,
                AllowsTransparency = true,
                Child = card
            };
            // معالج ثابت مخزّن لإمكانية فكّه عند تدمير المكوّن.
            _outsideMouseHandler = PresentedOutsideMouseDown;
            _popup.Opened += PopupOpened;
            _popup.Closed += PopupClosed;

            // Typing filters and opens, focus selects all text, keys navigate and commit, and
            // losing focus closes after a deferred check.
            _box.TextChanged  += BoxTextChanged;
            _box.GotKeyboardFocus += BoxGotKeyboardFocus;
            _box.PreviewKeyDown += BoxPreviewKeyDown;
            _box.LostKeyboardFocus += BoxLostFocus;
        }

        public void SetSource(DataTable table)
        {
            // A null table is replaced by an empty one, leaving the lookup with no entries.
            table = table ?? new DataTable();
            // Runs before ConfigureColumns, so the nature column always exists when the grid
            // columns are built.
            EnsureChartNatureColumn(table);

            // Captured before the lists are rebuilt so the same account can be selected again from
            // the new data.
            int previousId = SelectedAccountId;
            _sourceTable = table;
            _all = new List<AccountEntry>(table.Rows.Count);
            _allRows = new List<DataRowView>(table.Rows.Count);

            // Walks DefaultView, so the view's current filter and sort decide which rows load and
            // in what order.
            foreach (DataRowView r in table.DefaultView) {
                string name = FormKit.SafeStr(r, "AccountName");
                _all.Add(new AccountEntry {
                    Row = r,
                    Id = FormKit.SafeInt(r, "Account_ID"),
                    Code = FormKit.SafeStr(r, "AccountCode"),
                    Name = name,
                    Phone = FormKit.SafeStr(r, "AccountPhone"),
                    NormName = AccountLookupUiHelper.NormalizeArabic(name),
                    NormDisplay = AccountLookupUiHelper.NormalizeArabic(FormKit.SafeStr(r, "Account_Display")),
                });
                _allRows.Add(r);
            }
            // The prefix cache refers to the old entries and must be dropped.
            _preferEntries = null; _preferRows = null;
            
            ConfigureColumns(table);
            if (_recentKey.Length > 0) _recentIds = MelroliaRecentAccountsStore.Get(_recentKey);
            BuildRecentPanel();
            // Closing first means a reload never leaves a popup showing rows from the previous
            // table.
            _popup.IsOpen = false;
            // _filtered is reset, but the grid keeps its old ItemsSource until the next
            // ApplyFilter.
            _filtered = _all;
            // Reselects the earlier id, or clears the selection when it is absent or 0, without
            // raising SelectionChanged.
            SetSelectedById(previousId);
        }

        public void SetSelectedById(int accountId)
        {
            // An id missing from _all triggers an attempt to load it first; if that fails,
            // FirstOrDefault yields null and nothing is selected.
            if (accountId > 0 && !_all.Any(r => r.Id == accountId))
                EnsureRowsById(accountId);
            _selected = accountId > 0 ? _all.FirstOrDefault(r => r.Id == accountId) : null;
            // Records the new id as already reported, so programmatic selection never raises
            // SelectionChanged.
            _lastNotifiedId = SelectedAccountId;
            Refresh();
        }

        public void EnsureRowsById(params int[] ids)
        {
            // Returns at once on re-entry, before any SetSource, or for a null or empty id list.
            if (_ensuringRows || _sourceTable == null || ids == null || ids.Length == 0) return;
            try {
                _ensuringRows = true;
                int[] missing = ids
                    .Where(id => id > 0 && !_all.Any(r => r.Id == id))
                    .Distinct()
                    .ToArray();

                // Only ids that are positive and not yet in _all are considered, and none is
                // loaded unless the chart family filter is active.
                if (missing.Length == 0 || !RalveDor.AppClasses.Accounts.Chart.ChartFamilyService.IsFilterActive) return;

                // محاولة استرداد الصف الناقص من نفس مجموعة البيانات ( DataTable ) لتوفير عمليات القراءة من القاعدة.
                if (_sourceTable.Columns.Contains("Account_ID"))
                {
                    // A first pass takes rows already in the source view but absent from _all,
                    // adding each id at most once and without a database query.
                    var reused = new HashSet<int>();
                    foreach (DataRowView rv in _sourceTable.DefaultView)
                    {
                        int id = FormKit.SafeInt(rv, "Account_ID");
                        if (id > 0 && Array.IndexOf(missing, id) >= 0 && !reused.Contains(id))
                        {
                            this.Add(rv);
                            reused.Add(id);
                        }
                    }

                    if (reused.Count > 0)
                    {
                        // Ids found this way are dropped from the missing list, and the method
                        // stops if none remain.
                        missing = missing.Where(id => !reused.Contains(id)).ToArray();
                        _preferEntries = null; _preferRows = null;
                        if (missing.Length == 0) return;
                    }
                }

                // تُجلب فقط الحسابات التي أخفاها فلتر عائلات الدليل من المصدر.
                var families = RalveDor.AppClasses.Accounts.Chart.ChartFamilyService.ReadFamilies(missing);
                // Of the ids still missing, only those with a known family that ChartFamilyService
                // reports as not visible are fetched; ids without a family record are skipped.
                int[] hidden = missing
                    .Where(id => families.TryGetValue(id, out var fp) && !RalveDor.AppClasses.Accounts.Chart.ChartFamilyService.IsVisible(fp))
                    .ToArray();
                if (hidden.Length == 0) return;

                // استعلام مباشر من قاعدة البيانات للحسابات المفقودة فقط.
                var fetched = new Account().Data_Get_LkpAcc_ByIds(hidden);
                // A null or empty fetch result leaves the lookup unchanged.
                if (fetched == null || fetched.Rows.Count == 0) return;

                // Fetched rows are tagged with the value "Late" in this column, which is added to
                // the caller's table on first use.
                if (!_sourceTable.Columns.Contains("_MelroliaLate"))
                    _sourceTable.Columns.Add("_MelroliaLate", typeof(string));

                foreach (DataRow f in fetched.Rows) {
                    DataRow row = _sourceTable.NewRow();
                    // Only columns that exist in the source table and are writable are copied; the
                    // rest stay at their defaults.
                    foreach (DataColumn col in fetched.Columns)
                        if (_sourceTable.Columns.Contains(col.ColumnName) && !_sourceTable.Columns[col.ColumnName].ReadOnly)
                            row[col.ColumnName] = f[col];
                    row["_MelroliaLate"] = "Late";
                    _sourceTable.Rows.Add(row);

                    // استخراج DataRowView للصف المُدمج حديثاً اعتماداً على DefaultView لضمان ربطه وتجميع صفوف النماذج المطلوبة.
                    DataRowView newRv = null;
                    // The new DataRow is looked up in DefaultView to get the view row that the
                    // grid binds to.
                    foreach (DataRowView rv in _sourceTable.DefaultView)
                    {
                        if (rv.Row == row) { newRv = rv; break; }
                    }
                    // If the view's filter hides the new row, no view row is found and the row
                    // stays in the table without being added to the lookup.
                    if (newRv != null) Add(newRv);
                }
                _preferEntries = null; _preferRows = null;
            } catch (Exception ex) {
                // Any failure is logged as a UI warning with a hint to reopen or refresh, and the
                // finally block always clears the re-entry flag.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex,
                    RalveDor.Models.DaqiqErrorCategory.Ui, "MelroliaAccountLookup.EnsureRowsById", null,
                    "إعادة فتح النافذة أو إعادة التحديث لجلب بيانات الحساب",
                    null, null, null, null, RalveDor.Models.DaqiqErrorSeverity.Warning);
            } finally { _ensuringRows = false; }
        }

        private void Add(DataRowView r)
        {
            string name = FormKit.SafeStr(r, "AccountName");
            _all.Add(new AccountEntry {
                Row = r,
                Id = FormKit.SafeInt(r, "Account_ID"),
                Code = FormKit.SafeStr(r, "AccountCode"),
                Name = name,
                Phone = FormKit.SafeStr(r, "AccountPhone"),
                NormName = AccountLookupUiHelper.NormalizeArabic(name),
                NormDisplay = AccountLookupUiHelper.NormalizeArabic(FormKit.SafeStr(r, "Account_Display")),
            });
            // Building a new list gives it a new reference, so ApplyFilter's ReferenceEquals check
            // sees a change and rebinds the grid instead of keeping the old list.
            _allRows = new List<DataRowView>(_allRows) { r };
        }

        public void Clear()
        {
            // Clears through SetSelectedById(0), so the box shows the default text or nothing and
            // no event is raised.
            SetSelectedById(0);
        }

        public void RefreshAndSelect(DataTable newSource, int accountId) {
            // SetSource already restores the previous id; the explicit id then overrides it.
            SetSource(newSource);
            SetSelectedById(accountId);
            _popup.IsOpen = false;
        }

        // ── صفّ ثابت للقيمة الافتراضية (مثل "Cash" في سندات الصرف) بأعلى القائمة ──
        private Border BuildNoAccountRow(string text) {
            var tb = new TextBlock {
                Text = text, Foreground = FormKit.PrimaryBrush(),
                FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Left,
            };
            var row = new Border {
                Background = Brushes.White, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8), Cursor = Cursors.Hand, Child = tb,
            };
            // Hover feedback only; the row's colour goes back to white when the mouse leaves.
            row.MouseEnter += (s, e) => row.Background = FormKit.SoftInfoBrush();
            row.MouseLeave += (s, e) => row.Background = Brushes.White;
            // Selecting null picks the default item and raises SelectionChanged if an account had
            // been chosen.
            row.PreviewMouseLeftButtonDown += (s, e) => { SelectAccount(null); e.Handled = true; };
            return row;
        }

        // ── قائمة "آخر المُختار" (مصدر اختيار محلي، لا سيرفر) ─────────────────────
        private void BuildRecentPanel()
        {
            if (_recentPanel == null) return;
            _recentPanel.Children.Clear();
            _recentPanel.Visibility = Visibility.Collapsed;
            // The panel stays collapsed with no recent ids or no loaded entries.
            if (_recentIds.Length == 0 || _all.Count == 0) return;

            // آخر 5 اختيارات بالترتيب (الأحدث أولاً) مع إلغاء التكرار.
            var recent = new List<AccountEntry>(5);
            // Keeps the order of _recentIds, skips ids that are non-positive, repeated or not
            // loaded, and stops at 5; for ids 7, 7, 0, 9 the panel lists 7 then 9.
            foreach (int id in _recentIds) {
                if (id <= 0 || recent.Any(r => r.Id == id)) continue;
                var row = _all.FirstOrDefault(r => r.Id == id);
                if (row == null) continue;
                recent.Add(row);
                if (recent.Count >= 5) break;
            }
            if (recent.Count == 0) return;

            _recentPanel.Children.Add(new TextBlock {
                Text = MelroliaLanguage.T("آخر المختار", "Recent"),
                Foreground = FormKit.MutedBrush(),
                FontSize = 11,
                Margin = new Thickness(10, 2, 10, 2),
                TextAlignment = TextAlignment.Left,
            });
            // Each handler captures its own loop entry, so clicking a row selects that account.
            foreach (var captured in recent) {
                var tb = new TextBlock {
                    Text = FormatText(captured),
                    Foreground = FormKit.TextBrush(),
                    TextAlignment = TextAlignment.Left,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                var row = new Border {
                    Background = Brushes.White, CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 6, 10, 6), Cursor = Cursors.Hand, Child = tb,
                };
                row.MouseEnter += (s, e) => row.Background = FormKit.SoftInfoBrush();
                row.MouseLeave += (s, e) => row.Background = Brushes.White;
                row.PreviewMouseLeftButtonDown += (s, e) => { SelectAccount(captured); e.Handled = true; };
                _recentPanel.Children.Add(row);
            }
            _recentPanel.Children.Add(new Border {
                Height = 1, Background = FormKit.LineBrush(),
                Margin = new Thickness(2, 4, 2, 4),
            });
        }

        // ── طلب إنشاء حساب جديد بالنص المكتوب ──
        private void EmitQuickAdd() {
            // Does nothing without a handler or with blank text; the popup closes before the
            // handler runs, so the handler can open its own UI.
            var raise = QuickAddRequested;
            string typed = (_box.Text ?? string.Empty).Trim();
            if (raise == null || typed.Length == 0) return;
            _popup.IsOpen = false;
            raise(typed);
        }

        // ── عمود طبيعة الحساب (مدين/دائن) من AccountNature أو من بادئة الكود ──
        public static void EnsureChartNatureColumn(DataTable table)
        {
            // Works on the caller's table in place and adds the column if needed; deleted rows are
            // skipped.
            if (table == null) return;
            if (!table.Columns.Contains(ChartNature)) table.Columns.Add(ChartNature, typeof(string));
            bool hasNatureCol = table.Columns.Contains("AccountNature");
            bool hasCode = table.Columns.Contains("AccountCode");
            foreach (DataRow row in table.Rows) {
                if (row.RowState == DataRowState.Deleted) continue;
                string nature = null;
                int n;
                // A numeric AccountNature of 1 gives the debit label and any other number gives
                // the credit label.
                if (hasNatureCol && row["AccountNature"] != DBNull.Value && int.TryParse(
                        Convert.ToString(row["AccountNature"], System.Globalization.CultureInfo.InvariantCulture), out n))
                    nature = (n == 1) ? "مدين" : "دائن";
                if (nature == null && hasCode && row["AccountCode"] != DBNull.Value) {
                    string code = (Convert.ToString(row["AccountCode"],
                        System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                    // With no usable AccountNature, a trimmed code starting with "20" or "40" is
                    // labelled credit, one starting with "10" or "30" debit, and any other code
                    // gets no label.
                    if (code.StartsWith("20", StringComparison.Ordinal) || code.StartsWith("40", StringComparison.Ordinal))
                        nature = "دائن";
                    else if (code.StartsWith("10", StringComparison.Ordinal) || code.StartsWith("30", StringComparison.Ordinal))
                        nature = "مدين";
                }
                // An unresolved nature is stored as DBNull rather than an empty string.
                row[ChartNature] = (object)nature ?? DBNull.Value;
            }
        }

        private void ConfigureColumns(DataTable t)
        {
            // Columns are rebuilt on every SetSource; each optional column is added only when the
            // table has it.
            _grid.Columns.Clear();
            double totalW = 0;
            FormKit.AddColumn(_grid, "AccountCode", MelroliaLanguage.T("الكود", "Code"), 110, null, isRight: false, isBold: false, isFill: false);
            totalW += 110;
            FormKit.AddColumn(_grid, "AccountName", MelroliaLanguage.T("الحساب", "Account"), 260, null, isRight: false, isBold: false, isFill: false);
            totalW += 260;

            // تّطبيق تنسيق تصنيفات الحسابات (معلومة نمطية، لا تؤثّر على منطق الاختيار)
            if (t.Columns.Contains(ChartNature))
            {
                FormKit.AddColumn(_grid, ChartNature, MelroliaLanguage.T("الطبيعة", "Nature"),  90, null, isRight: false, isBold: false, isFill: false);
                totalW += 90;
            }

            if (t.Columns.Contains("AccountPhone"))    { FormKit.AddColumn(_grid, "AccountPhone",   MelroliaLanguage.T("الهاتف", "Phone"),  110, null, isRight: false, isBold: false, isFill: false); totalW += 110; }
            if (_showBalance && t.Columns.Contains("BalanceTotal"))
            {
                string fmt;
                // Falls back to a fixed two-decimal format if reading the configured format
                // throws.
                try { fmt = RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat; }
                catch { fmt = "#,0.00"; }
                FormKit.AddColumn(_grid, "BalanceTotal",  MelroliaLanguage.T("الرصيد", "Balance"), 110, fmt, isRight: true, isBold: false, isFill: false);
                totalW += 110;
            }

            // Code and name give 370 and the nature column 90 more; with phone that is 570, plus
            // 50 gives 620, and adding balance makes 730.
            _popupPreferredWidth = totalW + 50;
        }

        /// <summary>
        /// The display text for a selection; BoxTextChanged and OpenWithExpansion compare the box
        /// text with it exactly to tell a shown selection from typed text.
        /// </summary>
        private static string FormatText(AccountEntry r) => (r.Code ?? string.Empty) + " | " + (r.Name ?? string.Empty);

        private void ApplyFilter(string text)
        {
            // Digits are normalized and the text trimmed before matching, and empty input shows
            // the prefix list or all entries.
            string input = MelroliaFormats.NormalizeDigits((text ?? string.Empty).Trim()).Trim();
            List<AccountEntry> filtered;

            if (input.Length == 0) {
                filtered = PreferOrAll();
            }
            else
            {
                // Arabic normalization can leave nothing usable, which is then treated like empty
                // input.
                string norm = AccountLookupUiHelper.NormalizeArabic(input);
                if (string.IsNullOrWhiteSpace(norm)) { filtered = PreferOrAll(); }
                else
                {
                    // Matches the normalized text inside the name, the display text, the code or
                    // the phone. For "12", code "1201" ranks 0, a name starting with "12" ranks 1,
                    // and code "3120" ranks 2; ties are ordered by code.
                    filtered = _all.Where(r => r.NormName.Contains(norm)
                                               || r.NormDisplay.Contains(norm)
                                               || r.Code.Contains(norm)
                                               || r.Phone.Contains(norm)).ToList();
                    // الأقرب أولاً: بادئة الكود > بادئة النص > مطابقة داخل النص
                    if (filtered.Count > 1)
                        filtered = filtered.OrderBy(r => (r.Code ?? string.Empty).StartsWith(norm, StringComparison.Ordinal) ? 0
                                                        : r.NormName.StartsWith(norm, StringComparison.Ordinal) ? 1 : 2)
                                           .ThenBy(r => r.Code ?? string.Empty, StringComparer.Ordinal).ToList();
                }
            }

            _filtered = filtered;
            UpdateResultCues(input, filtered.Count);
            // عند الفلتر الافتراضي (الكل أو الاختصار) نُعيد استخدام قوائم الصفوف الجاهزة دون بناء قائمة جديدة
            var rows = ReferenceEquals(filtered, _all) ? _allRows :
                       ReferenceEquals(filtered, _preferEntries) ? _preferRows :
                       filtered.Select(r => r.Row).ToList();
            // The grid is rebound only when the list reference changes, so reopening with the same
            // default list keeps its rows.
            if (!ReferenceEquals(_grid.ItemsSource, rows)) _grid.ItemsSource = rows;
            // Each new filter starts without keyboard navigation, which affects how Enter handles
            // empty text.
            _userNavigated = false;

            if (filtered.Count > 0)
            {
                // The current selection is highlighted and scrolled to if it is in the results;
                // otherwise the first row is highlighted.
                int idx = _selected != null ? filtered.FindIndex(s => s.Id == _selected.Id) : -1;
                _grid.SelectedIndex = idx >= 0 ? idx : 0;
                if (idx > 0) _grid.ScrollIntoView(_grid.SelectedItem);
                else { if (_grid.Items.Count > 0) _grid.ScrollIntoView(_grid.Items[0]); }
            }
        }

        private void UpdateResultCues(string input, int count)
        {
            // The recent panel shows only while nothing is typed and it has rows; the no-results
            // text shows for zero matches, typed or not.
            bool typed = !string.IsNullOrWhiteSpace(input);
            if (_recentPanel != null)
                _recentPanel.Visibility = typed || _recentPanel.Children.Count == 0
                    ? Visibility.Collapsed : Visibility.Visible;
            if (_noResultText != null)
                _noResultText.Visibility = count == 0
                    ? Visibility.Visible : Visibility.Collapsed;
            if (_quickAddRow == null || _quickAddText == null) return;
            // سطر الإضافة السريعة: يظهر عند وجود نص مكتوب ومعالج مرتبط.
            if (typed && QuickAddRequested != null) {
                // Long input is cut for display only; a 45-character entry shows its first 40
                // characters and an ellipsis, while EmitQuickAdd still sends the full text.
                string shown = input.Length > 40 ? input.Substring(0, 40) + "…" : input;
                _quickAddText.Text = MelroliaLanguage.T("إضافة حساب جديد \"" + shown + "\" من هنا", "Add a new account \"" + shown + "\" from here");
                _quickAddRow.Visibility = Visibility.Visible;
            } else {
                _quickAddRow.Visibility = Visibility.Collapsed;
            }
        }

        private List<AccountEntry> PreferOrAll()
        {
            // Without a prefix the full list itself is returned, which lets ApplyFilter reuse
            // _allRows.
            if (_preferPrefix.Length == 0) return _all;
            // Built once per prefix and source and kept until PreferPrefix, SetSource or
            // EnsureRowsById clears it.
            if (_preferEntries == null) {
                _preferEntries = _all.Where(r => (r.Code ?? string.Empty).StartsWith(_preferPrefix, StringComparison.Ordinal)).ToList();
                _preferRows = new List<DataRowView>(_preferEntries.Count);
                foreach (var it in _preferEntries) _preferRows.Add(it.Row);
            }
            return _preferEntries;
        }

        /// <summary>
        /// فتح القائمة مع تهيئة النتائج بناءً على نص المربع الحالي.
        /// </summary>
        private void OpenWithExpansion()
        {
            // إذا كان النص مطابقاً للعنصر المحدد حالياً، اعرض الجميع
            string txt = _box.Text;
            // Text that only shows the current selection, or the default item text, is not used as
            // a search, so the popup opens with the full or prefix list.
            if (_selected != null && string.Equals(txt, FormatText(_selected), StringComparison.Ordinal))
            {
                txt = string.Empty;
            }
            else if (_allItemText != null && string.Equals((txt ?? string.Empty).Trim(), _allItemText, StringComparison.Ordinal))
            {
                txt = string.Empty;
            }

            ApplyFilter(txt);
            _popup.IsOpen = true;
            // The width is set after opening and is at least the box width.
            _popup.Width  = Math.Max(_popupPreferredWidth, _box.ActualWidth);
        }

        // ── Keyboard ────────────────────────────────────────────────
        private void BoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Up or Down opens the popup if needed, then moves the highlight one row, clamped to
            // the list; from -1, Up gives 0, and Down on the last row stays there.
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                if (!_popup.IsOpen) OpenWithExpansion();
                if (_grid.Items.Count > 0)
                {
                    int idx = _grid.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                    if (idx < 0) idx = 0;
                    if (idx > _grid.Items.Count - 1) idx = _grid.Items.Count - 1;
                    _grid.SelectedIndex = idx; _grid.ScrollIntoView(_grid.SelectedItem);
                    _userNavigated = true;
                }
                e.Handled = true; return;
            }
            if (e.Key == Key.Return)
            {
                if (_popup.IsOpen)
                {
                    // Enter with the popup open: empty text with a default item and no arrow
                    // movement picks the default, no matches with text and a handler asks for
                    // quick-add, and anything else commits the highlighted row.
                    if (_allItemText != null && string.IsNullOrWhiteSpace(_box.Text) && !_userNavigated)
                    {
                        SelectAccount(null);
                    }
                    else if (_filtered.Count == 0 && !string.IsNullOrWhiteSpace(_box.Text) && QuickAddRequested != null)
                    {
                        // لا نتائج مطابقة وإمكانية إنشاء فوري → طلب إضافة حساب بالاسم المكتوب.
                        EmitQuickAdd();
                    }
                    else
                    {
                        // Includes empty text when there is no default item, which commits the
                        // highlighted row.
                        SelectHighlighted();
                    }
                    e.Handled = true; return;
                }

                // القائمة مغلقة والنص فارغ: اختيار العنصر الافتراضي.
                if (_allItemText != null && string.IsNullOrWhiteSpace(_box.Text))
                {
                    SelectAccount(null);
                    e.Handled = true;
                    return;
                }
            }
            // Escape closes the popup and Refresh drops any typed text in favour of the current
            // selection's display text.
            if (e.Key == Key.Escape) { _popup.IsOpen = false; Refresh(); e.Handled = true; }
        }

        private void GridRowClick(object sender, MouseButtonEventArgs e)
        {
            // The click may land on a cell's text element, so the handler walks up to the
            // containing row; clicks off any row do nothing but are still marked handled.
            DataGridRow row = FindParent<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row == null) return;
            // Grid item indexes match _filtered indexes because the item list is built from
            // _filtered in the same order.
            int idx = _grid.Items.IndexOf(row.Item);
            if (idx >= 0 && idx < _filtered.Count)
            {
                _grid.SelectedIndex = idx;
                SelectAccount(_filtered[idx]);
            }
            e.Handled = true;
        }

        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = child;
            while (parent != null)
            {
                if (parent is T match) return match;
                // Stops at the grid itself so a header or empty-area click is not mistaken for a
                // row.
                if (parent is DataGrid) return null;
                // Non-visual elements such as text runs have no visual parent, so the logical
                // parent is used for them.
                parent = parent is Visual || parent is Visual3D
                    ? VisualTreeHelper.GetParent(parent)
                    : LogicalTreeHelper.GetParent(parent);
            }
            return null;
        }

        private void SelectHighlighted()
        {
            int i = _grid.SelectedIndex;
            // With no highlight but some items, Enter takes the first row; with no items nothing
            // happens.
            if (i < 0 && _grid.Items.Count > 0) i = 0;
            if (i < 0 || i >= _filtered.Count) return;
            SelectAccount(_filtered[i]);
        }

        private void SelectAccount(AccountEntry row)
        {
            // A real account with a recent key is pushed to the stored list and the panel is
            // rebuilt from the store; the default item is not recorded.
            if (row != null && _recentKey.Length > 0)
            {
                // ذاكرة الاختيارات المتكرّرة: الاختيار يُدفع لرأس القائمة لنفس المفتاح.
                MelroliaRecentAccountsStore.Push(_recentKey, row.Id);
                _recentIds = MelroliaRecentAccountsStore.Get(_recentKey);
                BuildRecentPanel();
            }
            _selected = row;
            _popup.IsOpen = false;
            Refresh();
            // The caret goes to the end of the new text and focus returns to the box, so
            // BoxLostFocus's deferred check leaves it open.
            _box.CaretIndex = _box.Text.Length;
            _box.Focus();
            // Raised last, after the text and popup state are final, so handlers see a consistent
            // control.
            RaiseIfChanged();
        }

        private void Refresh()
        {
            // The flag stops this programmatic text change from filtering and reopening the popup.
            _suppress = true;
            _box.Text = _selected == null
                ? (_allItemText ?? string.Empty)
                : FormatText(_selected);
            _suppress = false;
        }

        private void RaiseIfChanged()
        {
            int id = SelectedAccountId;
            // Reselecting the same account, or selecting null twice, raises nothing.
            if (id == _lastNotifiedId) return;
            _lastNotifiedId = id;
            var raise = SelectionChanged;
            if (raise != null) raise();
        }

        // ── Materializer & Interaction Choreography ───────────────────────────────
        /// <summary>Transform Chevron with elegant EaseOut animation.</summary>
        private void RotateChevron(double angle)
        {
            if (_chevronRotate == null) return;
            // Animates from the current angle, so a toggle midway reverses smoothly; 180 points
            // the chevron up while open and 0 down when closed.
            var anim = new DoubleAnimation(angle, new Duration(TimeSpan.FromMilliseconds(150)))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            _chevronRotate.BeginAnimation(RotateTransform.AngleProperty, anim);
        }

        /// <summary>Attach global outside-click observer to track dropdown closing.</summary>
        private void AttachOutsideObserver()
        {
            DetachOutsideObserver();

            // Climbs the visual tree to the topmost UIElement, normally the window's content or
            // the window itself.
            UIElement root = this;
            DependencyObject cursor = this;
            while (cursor != null)
            {
                if (cursor is UIElement uiCursor)
                    root = uiCursor;
                cursor = VisualTreeHelper.GetParent(cursor);
            }

            // If the control is not in a visual tree yet, no observer is attached and outside
            // clicks will not close the popup.
            if (ReferenceEquals(root, this))
                return;

            _outsideRoot = root;
            // Registered with handledEventsToo so clicks that other controls mark handled still
            // close the popup.
            _outsideRoot.AddHandler(UIElement.PreviewMouseDownEvent, _outsideMouseHandler, true);
            if (_outsideRoot is FrameworkElement fe)
                fe.SizeChanged += OutsideRootSizeChanged;
        }

        /// <summary>Detach outside observer to prevent memory leaks.</summary>
        private void DetachOutsideObserver()
        {
            if (_outsideRoot == null)
                return;

            // Removes the exact delegate stored in the constructor; a new delegate would not match
            // the registration.
            _outsideRoot.RemoveHandler(UIElement.PreviewMouseDownEvent, _outsideMouseHandler);
            if (_outsideRoot is FrameworkElement fe)
                fe.SizeChanged -= OutsideRootSizeChanged;
            _outsideRoot = null;
        }

        private void PresentedOutsideMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_popup == null || _box == null)
                return;

            try
            {
                if (!_popup.IsOpen) return;
                // Clicks on the box, the chevron or inside the popup are ignored; only clicks
                // elsewhere close it.
                if (IsInside(e.OriginalSource)) return;

                _popup.IsOpen = false;
                // An outside click with empty text and a default item picks the default and may
                // raise SelectionChanged; otherwise the typed text is dropped and the selection's
                // text restored.
                if (_allItemText != null && string.IsNullOrWhiteSpace(_box.Text))
                {
                    _selected = null;
                    Refresh();
                    RaiseIfChanged();
                }
                else
                {
                    Refresh();
                }
            }
            catch (InvalidOperationException)
            {
                // نافذة المصدر مغلقة/مدمّرة أثناء التقاط التركيز — لا تفعل شيئاً.
            }
        }

        private void OutsideRootSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resizing the window while open closes the popup, since its alignment was worked out
            // for the old layout.
            if (!_popup.IsOpen) return;
            _popup.IsOpen = false;
            Refresh();
        }

        private bool IsInside(object source)
        {
            DependencyObject d = source as DependencyObject;
            while (d != null)
            {
                // The popup content is a separate visual tree, so its root and child are checked
                // along with this control.
                if (ReferenceEquals(d, this) || ReferenceEquals(d, _popup) || ReferenceEquals(d, _popup.Child))
                    return true;

                d = d is Visual || d is Visual3D
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }

            return false;
        }



        private void PresentedPopupOpenPosition()
        {
            try
            {
                // Runs after layout at Loaded priority; it leaves the position unchanged if the
                // popup has closed, is not laid out yet, or either element has no presentation
                // source.
                if (!_popup.IsOpen) return;
                if (!(_popup.Child is FrameworkElement popupElement)) return;
                if (!popupElement.IsVisible || popupElement.ActualWidth <= 0 || _box.ActualWidth <= 0)
                    return;

                var boxSource = PresentationSource.FromVisual(_box);
                if (boxSource == null || boxSource.CompositionTarget == null)
                    return;

                var popupSource = PresentationSource.FromVisual(popupElement);
                if (popupSource == null || popupSource.CompositionTarget == null)
                    return;
                // The horizontal scale from device pixels to DIPs, treated as 1 if it reads zero
                // or less.
                double dpi = boxSource.CompositionTarget.TransformToDevice.M11;
                if (dpi <= 0) dpi = 1;


                Point boxRight = _box.PointToScreen(new Point(0, 0));
                Point boxRight2 = _box.PointToScreen(new Point(_box.ActualWidth, 0));
                // Screen points can arrive in either order under right-to-left flow, so the larger
                // X is taken as the right edge of each element.
                double targetRight = Math.Max(boxRight.X, boxRight2.X);


                Point popupRight = popupElement.PointToScreen(new Point(0, 0));
                Point popupRight2 = popupElement.PointToScreen(new Point(popupElement.ActualWidth, 0));
                double actualRight = Math.Max(popupRight.X, popupRight2.X);


                // For a box right edge at 1500 px, a popup right edge at 1560 px and a scale of
                // 1.5, the difference is -60 px, or -40 DIP, so HorizontalOffset rises by 40.
                double deltaDevice = targetRight - actualRight;
                double deltaDip = deltaDevice / dpi;

                // Differences under one DIP are ignored so rounding does not move the popup.
                if (Math.Abs(deltaDip) >= 1.0)
                {
                    _popup.HorizontalOffset -= deltaDip;
                }
            }
            catch (InvalidOperationException)
            {
                // نافذة المصدر مغلقة — تخطّ ضبط الموضع فقط (finally أسفل يعيد الشفافية).
            }
            finally
            {
                // إظهار الشفافية بعد إكمال ضبط الموضع لمنع الومضة البصرية
                if (_popup.IsOpen)
                {
                    // Shown only now, after any offset change, and only if the popup is still
                    // open.
                    _popCard.Opacity = 1;
                }
            }
        }

        private void ChevronEnter(object s, MouseEventArgs e) {
            _chevronIcon.Fill = FormKit.PrimaryBrush();
            _chevronIcon.Stroke = _chevronIcon.Fill;
        }

        private void ChevronLeave(object s, MouseEventArgs e) {
            _chevronIcon.Fill = FormKit.MutedBrush();
            _chevronIcon.Stroke = _chevronIcon.Fill;
        }

        private void ChevronClick(object sender, MouseButtonEventArgs e)
        {
            // Handled first so the click does not reach the text box under the chevron.
            e.Handled = true;
            if (_popup.IsOpen) {
                _popup.IsOpen = false;
                Refresh();
            } else {
                // Focus goes to the box before opening so keyboard input and the lost-focus check
                // apply from the start.
                _box.Focus();
                OpenWithExpansion();
            }
        }

        private void QuickAddEnter(object sender, MouseEventArgs e) { _quickAddRow.Background = FormKit.SoftInfoBrush(); }
        private void QuickAddLeave(object sender, MouseEventArgs e) { _quickAddRow.Background = Brushes.White; }
        private void QuickAddClick(object sender, MouseButtonEventArgs e) { e.Handled = true; EmitQuickAdd(); }

        /// <summary>
        /// Turns the chevron, attaches the outside observers, and queues the right-edge alignment
        /// until layout has run.
        /// </summary>
        private void PopupOpened(object sender, EventArgs e) {
            RotateChevron(180);
            AttachOutsideObserver();
            Dispatcher.BeginInvoke(new Action(PresentedPopupOpenPosition), DispatcherPriority.Loaded);
        }

        private void PopupClosed(object sender, EventArgs e) {
            RotateChevron(0);
            DetachOutsideObserver();
            // The offset and opacity are reset so the next open starts from the default placement,
            // hidden until aligned.
            _popup.HorizontalOffset = 0;
            _popCard.Opacity = 0;
        }

        private void BoxTextChanged(object sender, TextChangedEventArgs e) {
            // Ignores text writes from Refresh, and text that equals the current selection's
            // display text, so showing a selection never starts a search.
            if (_suppress) return;
            // لا ترشيح على عنوان الطرف الحالي (الاختيار من الشاشة يحفظ نصاً مصدره FormatText).
            if (_selected != null && string.Equals(_box.Text, FormatText(_selected), StringComparison.Ordinal)) return;
            ApplyFilter(_box.Text);
            _popup.IsOpen = true;
            _popup.Width = Math.Max(_popupPreferredWidth, _box.ActualWidth);
        }

        /// <summary>
        /// Selects all text on focus, so typing replaces the shown account with a new search.
        /// </summary>
        private void BoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            // السلوك الافتراضي في Excel و VFP: تحديد النص بالكامل عند التركيز على الخلية/الحقل
            _box.SelectAll();
        }

        private void BoxLostFocus(object sender, KeyboardFocusChangedEventArgs e) {
            // Deferred at Input priority so the focus change finishes first; clicks that give
            // focus back to the box then keep the popup open.
            Dispatcher.BeginInvoke(new Action(PresentedLostFocusTrigger), DispatcherPriority.Input);
        }

        private void PresentedLostFocusTrigger() {
            if (_box == null || _popup == null) return;
            try
            {
                // Focus still within the box means no real focus loss happened.
                if (_box.IsKeyboardFocusWithin) return;

                _popup.IsOpen = false;
                // As with outside clicks, empty text with a default item chooses the default, and
                // any other typed text is replaced by the selection's display text.
                if (_allItemText != null && string.IsNullOrWhiteSpace(_box.Text))
                {
                    _selected = null;
                    Refresh();
                    RaiseIfChanged();
                }
                else
                {
                    Refresh();
                }
            }
            catch (InvalidOperationException)
            {
                // نافذة المصدر مغلقة/مدمّرة أثناء التقاط التركيز — لا تفعل شيئاً.
            }
        }

        /// <summary>
        /// One loaded account: its view row, id and raw fields, plus name and display text
        /// normalized once at load so filtering does not normalize again on each key.
        /// </summary>
        private sealed class AccountEntry
        {
            public DataRowView Row;
            public int Id;
            public string Code, Name, Phone, NormName, NormDisplay;
        }
    }
}
