/*
 * Provides a right-to-left screen for previewing, posting and reversing the monthly amortization
 * of deferred installment interest, with every calculation and ledger write delegated to
 * InstallmentInterestDeferralService. The constructor only builds the controls, so the host must
 * call InitializeSurface afterwards to load fiscal years, run history and the governance check.
 * Choosing a year fills the month list, and any change of year or month clears the held preview.
 * Posting is therefore possible only for a preview built on the current selection. A successful
 * post or reversal reloads the history grid and re-runs the governance check, so the stat cards
 * and banner reflect the ledger after the change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static RalveDor.AppForms.WpfNative.FormKit;

namespace RalveDor.AppForms.WpfNative
{
    public sealed class InstallmentInterestAmortizationWpfSurface : UserControl
    {
        /// <summary>
        /// Id of the acting user, passed through to PostPeriod and CancelRun so the service can
        /// record who performed the run or the reversal.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// Permission flag checked twice: once when deciding whether a valid preview enables the
        /// post button, and again inside PostCurrentPeriod before the service call.
        /// </summary>
        private readonly bool _canPost;
        /// <summary>
        /// Permission flag that sets the initial enabled state of the reverse button and is
        /// re-checked in CancelSelectedRun.
        /// </summary>
        private readonly bool _canCancel;
        /// <summary>
        /// Host-supplied verification prompt that receives a message and returns true to continue;
        /// when it is null, CancelSelectedRun skips the step.
        /// </summary>
        private readonly Func<string, bool> _requirePin;
        /// <summary>
        /// Host-supplied confirmation dialog taking a title and a message; when it is null, posting
        /// and reversing proceed without asking.
        /// </summary>
        private readonly Func<string, string, bool> _confirm;
        private readonly FiscalYear _fy = new FiscalYear();
        private readonly Toast _toast = new Toast();

        private Button _btnTabRun, _btnTabHistory, _btnPreview, _btnPost, _btnRefreshHistory, _btnCancelRun;
        private ComboBox _cmbYear, _cmbMonth;
        private Grid _panelRun, _panelHistory;
        private DataGrid _gridPreview, _gridHistory;
        private TextBlock _lblInfo, _statSlices, _statTotal, _statEntryDate, _statCheck, _statCheckHint;
        private Border _govBar;
        private TextBlock _govText;
        /// <summary>
        /// Raw fiscal-year table kept after loading, so SelectedYearRow can look up the Start and
        /// Finish dates of whichever year is selected.
        /// </summary>
        DataTable _dtYears;
        /// <summary>
        /// Result of the most recent BuildPreview call; PostCurrentPeriod refuses to act while it
        /// is null or not postable, and ClearPreviewState resets it whenever the period changes.
        /// </summary>
        private RalveDor.Classes.InstallmentInterestDeferralService.AmortizationPreview _lastPreview;

        /// <summary>
        /// Stores the permissions and callbacks and builds the whole visual tree, but loads no
        /// data; InitializeSurface must run after construction, because until then the combos and
        /// grids are empty.
        /// </summary>
        public InstallmentInterestAmortizationWpfSurface(int userId, bool canPost, bool canCancel,
            Func<string, bool> requirePin, Func<string, string, bool> confirm)
        {
            _userId = userId;
            _canPost = canPost;
            _canCancel = canCancel;
            _requirePin = requirePin;
            _confirm = confirm;

            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            FontFamily = UiFont();
            Background = SoftBackgroundBrush();

            BuildLayout();
        }

        /// <summary>
        /// Loads years before history and the governance check, then adds the mode warning to the
        /// info text and shows the run tab; any exception in the sequence is logged and shown as a
        /// single toast.
        /// </summary>
        public void InitializeSurface()
        {
            try
            {
                LoadFiscalYears();
                LoadHistory();
                RefreshGovernanceCheck();
                ShowConfiguredOpeningModeWarning();
                SetRunPanel(true);
            }
            catch (Exception ex)
            {
                Bootstrap_Error(ex,
                    "فشل تهيئة نافذة استهلاك تمويل القسط",
                    "حدث خطأ أثناء تحميل بيانات الشاشة.");
            }
        }

        // ------------------------------------------------------------------
        // Layout
        // ------------------------------------------------------------------

        private void BuildLayout()
        {
            // The five rows hold the header, stat cards, governance banner, the star-sized content
            // area that takes the remaining height, and the toast.
            Grid all = new Grid { Background = SoftBackgroundBrush() };
            all.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // header
            all.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // stat cards
            all.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // governance
            all.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            all.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // toast

            all.Children.Add(BuildHeader());
            UIElement stats = BuildStatCards();
            Grid.SetRow(stats, 1);
            all.Children.Add(stats);
            UIElement governance = BuildGovernanceCard();
            Grid.SetRow(governance, 2);
            all.Children.Add(governance);

            Grid content = new Grid { Margin = new Thickness(10, 10, 10, 0) };
            Grid.SetRow(content, 3);
            all.Children.Add(content);
            _panelRun = BuildRunPanel();
            _panelHistory = BuildHistoryPanel();
            // Both panels share one cell of the content grid; SetRunPanel keeps exactly one of
            // them visible by toggling Visibility.
            content.Children.Add(_panelRun);
            content.Children.Add(_panelHistory);

            Grid.SetRow(_toast.Root, 4);
            all.Children.Add(_toast.Root);

            Content = all;
        }

        private UIElement BuildHeader()
        {
            Border bar = new Border
            {
                Background = Brushes.White,
                BorderBrush = LineBrush(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 9, 10, 9)
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel tabs = new StackPanel { Orientation = Orientation.Horizontal };
            // The two tab buttons start with the run tab styled as active, which matches the run
            // panel being visible and the history panel collapsed at construction time.
            _btnTabRun = ActionButton("اجراء الاستهلاك", PrimaryBrush(), Brushes.White, 110);
            _btnTabHistory = ActionButton("سجل الاجراءات", Brushes.White, TextBrush(), 118);
            _btnTabRun.Click += (s, e) => SetRunPanel(true);
            _btnTabHistory.Click += (s, e) => SetRunPanel(false);
            tabs.Children.Add(_btnTabRun);
            tabs.Children.Add(_btnTabHistory);
            Grid.SetColumn(tabs, 0);
            g.Children.Add(tabs);

            StackPanel periodPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            periodPanel.Children.Add(new TextBlock
            {
                Text = "السنة المالية:",
                Foreground = TextBrush(),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0)
            });
            _cmbYear = new ComboBox
            {
                Width = 150,
                Height = 38,
                DisplayMemberPath = "Name",
                SelectedValuePath = "Id",
                BorderBrush = LineBrush(),
                Background = Brushes.White,
                Padding = new Thickness(6)
            };
            // Changing the year rebuilds the month list, and that rebuild also clears any existing
            // preview.
            _cmbYear.SelectionChanged += (s, e) => LoadMonthsForSelectedYear();
            periodPanel.Children.Add(_cmbYear);

            periodPanel.Children.Add(new TextBlock
            {
                Text = "الشهر:",
                Foreground = TextBrush(),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 6, 0)
            });
            // selectedItem text is always "yyyy-MM" so the ComboBox itself must be LTR,
            // otherwise a Western-digit string gets visually reordered by the bidi algorithm
            _cmbMonth = new ComboBox
            {
                Width = 105,
                Height = 38,
                BorderBrush = LineBrush(),
                Background = Brushes.White,
                Padding = new Thickness(6),
                FlowDirection = System.Windows.FlowDirection.LeftToRight
            };
            // Any month change, including the one caused by clearing the items, discards the
            // preview and disables posting, so a preview can never be posted against a different
            // month.
            _cmbMonth.SelectionChanged += (s, e) => ClearPreviewState();
            periodPanel.Children.Add(_cmbMonth);

            _btnPreview = ActionButton("معاينة الاستهلاكات", PrimaryBrush(), Brushes.White, 118);
            _btnPreview.Click += (s, e) => BuildPreview();
            periodPanel.Children.Add(_btnPreview);

            _btnPost = ActionButton("تنفيذ قيود الاستهلاك", SuccessBrush(), Brushes.White, 148);
            // Starts disabled; only BuildPreview can enable it, and only when the preview is
            // postable and the user has the post permission.
            _btnPost.IsEnabled = false;
            _btnPost.Click += (s, e) => PostCurrentPeriod();
            periodPanel.Children.Add(_btnPost);

            Grid.SetColumn(periodPanel, 2);
            g.Children.Add(periodPanel);

            bar.Child = g;
            return bar;
        }

        private UIElement BuildStatCards()
        {
            Grid stats = new Grid { Margin = new Thickness(10, 10, 10, 0) };
            // Four equal star columns, one for each stat card added below.
            for (int i = 0; i < 4; i++)
                stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _statSlices = new TextBlock { Text = "--" };
            _statTotal = new TextBlock { Text = "--" };
            _statEntryDate = new TextBlock { Text = "--" };
            _statCheck = new TextBlock { Text = "--" };
            // The hint line under the governance card; RefreshGovernanceCheck replaces it with
            // either the resolution failure text or the expected and actual balances.
            _statCheckHint = new TextBlock { Text = "بعد التسجيل دون وسيط", Foreground = MutedBrush(), FontSize = 11 };

            Border c1 = StatCard("شرائح مستحقة في الفترة", _statSlices, "عدد الشرائح التي تخص الشهر المحدد",
                new SolidColorBrush(Color.FromRgb(226, 235, 255)), null);
            Border c2 = StatCard("إجمالي الاستهلاك المستحق", _statTotal, "جنيه",
                new SolidColorBrush(Color.FromRgb(232, 242, 255)), null);
            Border c3 = StatCard("تاريخ القيد المقترح", _statEntryDate, "آخر يوم في الشهر المحدد",
                new SolidColorBrush(Color.FromRgb(255, 237, 213)), null);
            Border c4 = StatCard("مطابقة حساب 119/833", _statCheck, "",
                new SolidColorBrush(Color.FromRgb(234, 248, 239)), _statCheckHint);

            Grid.SetColumn(c1, 0); stats.Children.Add(c1);
            Grid.SetColumn(c2, 1); stats.Children.Add(c2);
            Grid.SetColumn(c3, 2); stats.Children.Add(c3);
            Grid.SetColumn(c4, 3); stats.Children.Add(c4);
            return stats;
        }

        private UIElement BuildGovernanceCard()
        {
            _govText = new TextBlock
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = TextBrush(),
                Text = "فحص حوكمة الأصل والمخصص سيظهر هنا."
            };
            // Kept as a field, together with _govText, so SetGovernanceAppearance can recolour the
            // banner between the neutral and the failure palette.
            _govBar = new Border
            {
                Margin = new Thickness(10, 10, 10, 0),
                Padding = new Thickness(12, 9, 12, 9),
                CornerRadius = new CornerRadius(10),
                Background = SoftInfoBrush(),
                BorderBrush = SoftInfoBorderBrush(),
                BorderThickness = new Thickness(1),
                Child = _govText
            };
            return _govBar;
        }

        private Grid BuildRunPanel()
        {
            Grid p = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                }
            };

            _lblInfo = new TextBlock
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Text = "حدد السنة المالية والشهر ثم اضغط «معاينة الاستهلاكات» لعرض الشرائح المستحقة قبل تنفيذها."
            };
            Border info = InfoBar(_lblInfo);
            info.Margin = new Thickness(0, 0, 0, 10);
            p.Children.Add(info);

            // The binding paths here must match the column names of the DataTable that
            // BuildPreview creates, or the cells will render empty.
            _gridPreview = MakeGrid();
            AddColumn(_gridPreview, "رمز الفاتورة", "InvoiceCode", 120);
            AddRoleColumn(_gridPreview, "العميل", "AccName", MelroliaColumnRole.PrimaryText, 180);
            AddColumn(_gridPreview, "فترة الفاتورة", "PeriodText", 130);
            AddColumn(_gridPreview, "الاستهلاك المستحق", "AmountBC", 120, "N2", true);
            AddColumn(_gridPreview, "رقم الشريحة", "PlanID", 85, null, true);

            Border card = Card(new Thickness(12), 16, _gridPreview);
            Grid.SetRow(card, 1);
            p.Children.Add(card);
            return p;
        }

        private Grid BuildHistoryPanel()
        {
            // Collapsed at creation so the run panel is the visible one until the user switches
            // tabs.
            Grid p = new Grid { Visibility = Visibility.Collapsed };
            p.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            p.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            StackPanel actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10)
            };
            _btnRefreshHistory = ActionButton("تحديث السجل", Brushes.White, TextBrush(), 90);
            // Refreshing also re-runs the governance check, because the ledger balances can change
            // alongside the run history.
            _btnRefreshHistory.Click += (s, e) => { LoadHistory(); RefreshGovernanceCheck(); };
            _btnCancelRun = ActionButton("عكس الاجراء المحدد", Brushes.White, DangerBrush(), 260);
            // Only the initial state comes from the permission; CancelSelectedRun checks
            // _canCancel again before doing anything.
            _btnCancelRun.IsEnabled = _canCancel;
            _btnCancelRun.Click += (s, e) => CancelSelectedRun();
            actions.Children.Add(_btnRefreshHistory);
            actions.Children.Add(_btnCancelRun);
            p.Children.Add(actions);

            _gridHistory = MakeGrid();
            // PostId is the column CancelSelectedRun reads from the selected row, and Period is
            // the label it uses in its prompts, so the service's history table has to supply both.
            AddColumn(_gridHistory, "رقم الاجراء", "PostId", 120);
            AddColumn(_gridHistory, "السنة", "FY", 85);
            AddColumn(_gridHistory, "الشهر", "Period", 85);
            AddColumn(_gridHistory, "عدد الشرائح", "SliceCount", 80, null, true);
            AddColumn(_gridHistory, "الاجمالي", "Total", 80, null, true);
            AddColumn(_gridHistory, "تاريخ الاجراء", "PostDate", 130, "yyyy-MM-dd", true);
            AddColumn(_gridHistory, "تاريخ القيد", "EntryDate", 105, "yyyy-MM-dd");
            AddColumn(_gridHistory, "التسلسل المحاسبي", "RegHeadCode", 140, MelroliaColumnMetadata.DescriptionText);
            AddRoleColumn(_gridHistory, "الحالة", "RunStatus", MelroliaColumnRole.Description, 160);

            Border card = Card(new Thickness(12), 16, _gridHistory);
            Grid.SetRow(card, 1);
            p.Children.Add(card);
            return p;
        }

        /// <summary>
        /// Swaps panel visibility and inverts the colours of the two tab buttons so the active tab
        /// is drawn with the primary brush.
        /// </summary>
        private void SetRunPanel(bool run)
        {
            _panelRun.Visibility = run ? Visibility.Visible : Visibility.Collapsed;
            _panelHistory.Visibility = run ? Visibility.Collapsed : Visibility.Visible;
            _btnTabRun.Background = run ? PrimaryBrush() : Brushes.White;
            _btnTabRun.Foreground = run ? Brushes.White : TextBrush();
            _btnTabHistory.Background = run ? Brushes.White : PrimaryBrush();
            _btnTabHistory.Foreground = run ? TextBrush() : Brushes.White;
        }

        /// <summary>
        /// Adds a warning in front of the current info text when the configured mode is anything
        /// other than MODE_TRUST; in that mode the text is left as it is.
        /// </summary>
        private void ShowConfiguredOpeningModeWarning()
        {
            // Guard for the case where the run panel, which creates this label, has not been built
            // yet.
            if (_lblInfo == null) return;
            // Any exception while reading the mode leaves the info text unchanged rather than
            // interrupting initialization.
            try
            {
                string mode = RalveDor.Classes.InstallmentInterestDeferralService.CurrentMode();
                if (mode == RalveDor.Classes.InstallmentInterestDeferralService.MODE_TRUST) return;
                _lblInfo.Text = "تنبية: الاعداد الحالي يستخدم «" + RalveDor.Classes.InstallmentInterestDeferralService.ModeLabel(mode) +
                                "» ولا يستخدم التوازن الافتتاحي." + Environment.NewLine + _lblInfo.Text;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Maps the service's governance result onto the fourth stat card and the banner, with four
        /// possible outcomes: unresolved, matched, difference explained by closed entries, and
        /// unmatched.
        /// </summary>
        private void RefreshGovernanceCheck()
        {
            try
            {
                var gov = RalveDor.Classes.InstallmentInterestDeferralService.BuildGovernanceCheck();
                // When the asset or allowance account could not be resolved there are no balances
                // to compare, so the method shows a failure state and returns before the expected
                // and actual line is written.
                if (!gov.Resolved)
                {
                    _statCheck.Text = "تعذر الفحص";
                    _statCheck.Foreground = DangerBrush();
                    _statCheckHint.Text = "تعذر العثور على حساب الأصل أو المخصص في إعدادات القيود النشطة.";
                    SetGovernanceAppearance(false, gov.Explain());
                    return;
                }
                // Both balances are shown for every resolved result, so the user can see the
                // figures even when they match.
                _statCheckHint.Text = "المتوقع: " + gov.ExpectedBC.ToString("N2") + " | الفعلي: " + gov.LedgerBC.ToString("N2");
                if (gov.IsMatched)
                {
                    _statCheck.Text = "متطابق";
                    _statCheck.Foreground = SuccessBrush();
                    SetGovernanceAppearance(true, gov.Explain());
                }
                else if (gov.DifferenceExplainedByClosedEntries)
                {
                    _statCheck.Text = "تم وجود استهلاكات فعلية في الفترات السابقة للسنة المالية";
                    _statCheck.Foreground = MutedBrush();
                    SetGovernanceAppearance(true, gov.Explain());
                }
                else
                {
                    // Only this unexplained case shows the numeric difference and paints the card
                    // and banner in the danger colours.
                    _statCheck.Text = "غير متطابق - الفرق " + gov.Difference.ToString("N2");
                    _statCheck.Foreground = DangerBrush();
                    SetGovernanceAppearance(false, gov.Explain());
                }
            }
            catch (Exception ex)
            {
                Bootstrap_Error(ex,
                    "فشل فحص الأصل والمخصص في واجهة WPF",
                    "تعذر فحص حوكمة الأصل والمخصص من واجهة WPF.");
            }
        }

        /// <summary>
        /// Matched results use the shared soft info brushes; unmatched results use fixed light-red
        /// background and border colours with danger-coloured text.
        /// </summary>
        private void SetGovernanceAppearance(bool matched, string explain)
        {
            _govText.Text = explain;
            _govText.Foreground = matched ? TextBrush() : DangerBrush();
            _govBar.Background = matched
                ? SoftInfoBrush()
                : new SolidColorBrush(Color.FromRgb(254, 242, 242));
            _govBar.BorderBrush = matched
                ? SoftInfoBorderBrush()
                : new SolidColorBrush(Color.FromRgb(254, 202, 202));
        }

        // ------------------------------------------------------------------
        // Data loading
        // ------------------------------------------------------------------

        private void LoadFiscalYears()
        {
            // Each row must supply FY and Name for the combo items; the table is also stored so
            // the Start and Finish dates can be read later.
            _dtYears = _fy.Data_Get_Years(false);
            List<AccountPickerOption> items = _dtYears.AsEnumerable().Select(r => new AccountPickerOption
            {
                Id = Convert.ToInt32(r["FY"]),
                Name = Convert.ToString(r["Name"])
            }).ToList();
            _cmbYear.ItemsSource = items;

            // Picks the initial year in priority order: the configured active year if it is in the
            // list, then the fiscal year containing today, then the last row. For example, an
            // active id of 0 with today's year id 5 present selects 5.
            int activeFy = global::App.AppSettings2.Default.ActiveFiscalYearID;
            int todayFy = _fy.TryGetTodayFiscalYearId();
            if (activeFy > 0 && items.Any(x => x.Id == activeFy))
                _cmbYear.SelectedValue = activeFy;
            else if (todayFy > 0 && items.Any(x => x.Id == todayFy))
                _cmbYear.SelectedValue = todayFy;
            else if (items.Count > 0)
                _cmbYear.SelectedValue = items[items.Count - 1].Id;

            // Setting SelectedValue above already raises SelectionChanged, which loads the months;
            // this explicit call also covers the case where no year could be selected.
            LoadMonthsForSelectedYear();
        }

        private DataRow SelectedYearRow()
        {
            if (_cmbYear.SelectedValue == null || _dtYears == null) return null;
            // Filters the stored table by the selected FY id; the first matching row is returned,
            // or null when none matches or when nothing is selected.
            DataRow[] rows = _dtYears.Select("FY=" + Convert.ToInt32(_cmbYear.SelectedValue));
            return rows.Length == 0 ? null : rows[0];
        }

        private void LoadMonthsForSelectedYear()
        {
            try
            {
                // Clearing the items also raises the month SelectionChanged handler, and the
                // explicit ClearPreviewState call resets the preview even when no month was
                // selected.
                _cmbMonth.Items.Clear();
                ClearPreviewState();

                DataRow row = SelectedYearRow();
                if (row == null) return;

                DateTime? start = SafeDate(row, "Start");
                DateTime? end = SafeDate(row, "Finish");
                // A missing date, or a Finish that falls before Start, leaves the month list empty
                // and shows a toast instead of throwing.
                if (!start.HasValue || !end.HasValue || end.Value.Date < start.Value.Date)
                {
                    _toast.Show("تواريخ السنة المالية غير مكتملة.", false);
                    return;
                }

                // The loop starts from day 1 of the Start month, so a year that begins mid-month
                // still includes that month. A year that begins on day 15 of month 7 and finishes
                // on the last day of month 6 of the next year yields twelve entries, the last
                // being month 6.
                for (DateTime d = new DateTime(start.Value.Year, start.Value.Month, 1);
                     d <= end.Value; d = d.AddMonths(1))
                {
                    _cmbMonth.Items.Add(d.ToString("yyyy-MM"));
                }
                if (_cmbMonth.Items.Count == 0) return;

                // Start the selection on the current month when applicable (otherwise
                // the last month).
                string today = DateTime.Today.ToString("yyyy-MM");
                int idx = _cmbMonth.Items.IndexOf(today);
                // Selects the entry for the current month when it falls inside the year; for a
                // past or future year the last month is selected instead.
                _cmbMonth.SelectedIndex = idx >= 0 ? idx : _cmbMonth.Items.Count - 1;
            }
            catch (Exception ex)
            {
                Bootstrap_Error(ex,
                    "فشل تحميل بيانات فترات السنة المالية في نافذة استهلاك تمويل القسط",
                    "حدث خطأ أثناء تحميل الشهور. حاول مرة أخرى أو راجع بيانات السنة المالية قديمة أو تالفة");
            }
        }

        /// <summary>
        /// Every control is null-checked because this can run through the month SelectionChanged
        /// handler while BuildHeader is still constructing the controls, before the grid and stat
        /// cards exist.
        /// </summary>
        private void ClearPreviewState()
        {
            _lastPreview = null;
            if (_btnPost != null) _btnPost.IsEnabled = false;
            if (_gridPreview != null) _gridPreview.ItemsSource = null;
            if (_statSlices != null) _statSlices.Text = "--";
            if (_statTotal != null) _statTotal.Text = "--";
            if (_statEntryDate != null) _statEntryDate.Text = "--";
        }

        /// <summary>
        /// Validates the selection and parses it, showing a specific toast for each failure. The
        /// month text is split on '-' into a year part and a month part, and a month outside 1 to
        /// 12 is rejected.
        /// </summary>
        private bool TryGetSelectedPeriod(out int year, out int month)
        {
            year = 0;
            month = 0;
            if (_cmbYear.SelectedValue == null)
            {
                _toast.Show("اختر السنة المالية.", false);
                return false;
            }
            string ym = Convert.ToString(_cmbMonth.SelectedItem);
            if (string.IsNullOrWhiteSpace(ym) || ym.Length < 7)
            {
                _toast.Show("اختر الشهر.", false);
                return false;
            }
            string[] parts = ym.Split('-');
            if (parts.Length < 2 || !int.TryParse(parts[0], out year) || !int.TryParse(parts[1], out month)
                || month < 1 || month > 12)
            {
                _toast.Show("صيغة الشهر غير صحيحة.", false);
                // Reset to zero so that callers never receive partly parsed values from a failed
                // parse.
                year = 0;
                month = 0;
                return false;
            }
            return true;
        }

        private void BuildPreview()
        {
            int year, month;
            if (!TryGetSelectedPeriod(out year, out month)) return;

            try
            {
                // The service decides both the preview lines and whether posting is allowed; the
                // grid is filled with the lines in either case.
                _lastPreview = RalveDor.Classes.InstallmentInterestDeferralService.BuildPreview(year, month);

                DataTable view = new DataTable();
                view.Columns.Add("InvoiceCode");
                view.Columns.Add("AccName");
                view.Columns.Add("PeriodText");
                view.Columns.Add("AmountBC", typeof(decimal));
                view.Columns.Add("PlanID", typeof(int));
                foreach (var line in _lastPreview.Lines)
                {
                    view.Rows.Add(line.InvoiceCode, line.AccName, line.PeriodText, line.AmountBC, line.PlanID);
                }
                _gridPreview.ItemsSource = view.DefaultView;

                // Only a postable preview fills the slice count, total and proposed entry date;
                // otherwise the block reason from the service replaces the info text and is also
                // shown as a toast.
                if (_lastPreview.CanPost)
                {
                    _statSlices.Text = _lastPreview.Lines.Count.ToString("N0");
                    _statTotal.Text = _lastPreview.Total.ToString("N2");
                    _statEntryDate.Text = _lastPreview.CutoffMonthEnd.ToString("yyyy-MM-dd");
                    // Counts the distinct PlanID values among the lines, for the sentence below.
                    // For example, five lines spread over three PlanIDs give three.
                    int maxCapPrior = _lastPreview.Lines.Select(x => x.PlanID).Distinct().Count();
                    _lblInfo.Text = "تم عرض " + _lastPreview.Lines.Count.ToString() + " شريحة تخص فترة " +
                                    maxCapPrior.ToString() + " فاتورة. التاريخ المقترح للقيد " +
                                    _lastPreview.CutoffMonthEnd.ToString("yyyy-MM") +
                                    " و الاستهلاك الفعلي هو " + _lastPreview.Total.ToString("N2") +
                                    ". بعد مراجعة الشرائح اضغط «تأكيد قيد الاستهلاك».";
                    // Even a postable preview leaves the button disabled for a user without the
                    // post permission, and the message then says that only the preview is shown.
                    _btnPost.IsEnabled = _canPost;
                    if (!_canPost)
                        _lblInfo.Text += " صلاحية التنفيذ غير مفعلة لهذا المستخدم، لذلك يتم عرض المعاينة فقط.";
                }
                else
                {
                    _statSlices.Text = "0";
                    _statTotal.Text = "--";
                    _statEntryDate.Text = "--";
                    _btnPost.IsEnabled = false;
                    _lblInfo.Text = _lastPreview.BlockReason;
                    _toast.Show(_lastPreview.BlockReason, false);
                }
            }
            catch (Exception ex)
            {
                Bootstrap_Error(ex,
                    "فشل معاينة الاستهلاكات في نافذة استهلاك تمويل القسط",
                    "حدث خطأ أثناء معاينة الاستهلاكات. لم يتم تنفيذ أي قيد");
            }
        }

        /// <summary>
        /// Re-reads the selected period, then requires a postable preview, the permission and the
        /// user's confirmation, in that order. Because any change of year or month clears the
        /// preview, the period read here is the one that was previewed.
        /// </summary>
        private void PostCurrentPeriod()
        {
            int year, month;
            if (!TryGetSelectedPeriod(out year, out month)) return;
            if (_lastPreview == null || !_lastPreview.CanPost)
            {
                return;
            }
            if (!_canPost)
            {
                _toast.Show("لا تملك صلاحية تنفيذ استهلاك تمويل القسط.", false);
                return;
            }
            // The confirmation repeats the slice count, total and entry month from the held
            // preview, so the user approves the same figures that the grid displays.
            if (_confirm != null && !_confirm.Invoke(
                    "تأكيد قيد استهلاك تمويل القسط",
                    "سيتم تنفيذ قيد استهلاك فائدة آجلة للشريحة المعروضة.\r\n\r\n" +
                    "عدد الشرائح: " + _lastPreview.Lines.Count.ToString() + "\r\n" +
                    "اجمالي المبلغ: " + _lastPreview.Total.ToString("N2") + "\r\n" +
                    "تاريخ القيد: " + _lastPreview.CutoffMonthEnd.ToString("yyyy-MM") + "\r\n\r\n" +
                    "يمكن عكس القيد لاحقا من صفحة «سجل الاجراءات»." + "\r\n" +
                    "هل تريد الاستمرار؟"))
            {
                return;
            }

            try
            {
                // The posting call receives only the year, month and user; the preview serves as a
                // gate here and is not passed to the service.
                var res = RalveDor.Classes.InstallmentInterestDeferralService.PostPeriod(year, month, _userId);
                if (res.Success)
                {
                    _toast.Show(res.Message.Replace("\r\n", " - "), true);
                    // Clearing the preview after success disables the post button, so the same
                    // preview cannot be posted a second time without building a new one.
                    ClearPreviewState();
                    _lblInfo.Text = "تم تنفيذ القيد بالسجل التحليلي " + res.RegHeadCode +
                                    ". يمكن عكس هذا الاجراء من صفحة «سجل الاجراءات» عند الحاجة.";
                    LoadHistory();
                    RefreshGovernanceCheck();
                }
                else _toast.Show(res.Message, false);
            }
            catch (Exception ex)
            {
                Bootstrap_Error(ex,
                    "فشل تنفيذ قيد استهلاك تمويل القسط",
                    "حدث خطأ أثناء تنفيذ القيد. تحقق من اتصال قاعدة البيانات");
            }
        }

        /// <summary>
        /// Replaces the grid source with the service's runs table; any failure is logged and shown
        /// without touching the run panel.
        /// </summary>
        private void LoadHistory()
        {
            try
            {
                DataTable dt = RalveDor.Classes.InstallmentInterestDeferralService.GetRunsHistory();
                _gridHistory.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                Bootstrap_Error(ex,
                    "فشل تحميل سجل إجراءات استهلاك تمويل القسط",
                    "حدث خطأ أثناء تحميل سجل الإجراءات.");
            }
        }

        /// <summary>
        /// Runs the steps in order: a history row must be selected, the cancel permission is
        /// checked, PostId is parsed, then the PIN, a reason and a final confirmation are
        /// collected. Any step that fails or is declined stops the reversal before the service is
        /// called.
        /// </summary>
        private void CancelSelectedRun()
        {
            DataRowView selected = _gridHistory.SelectedItem as DataRowView;
            if (selected == null)
            {
                _toast.Show("اختر اجراء الاستهلاك المطلوب عكسه من السجل.", false);
                return;
            }
            if (!_canCancel)
            {
                _toast.Show("لا تملك صلاحية عكس استهلاك تمويل القسط.", false);
                return;
            }

            int postId;
            // A PostId value that cannot be converted to an integer ends the action with a toast
            // instead of an exception.
            try { postId = Convert.ToInt32(selected["PostId"]); }
            catch { _toast.Show("تعذر قراءة رقم الاجراء.", false); return; }

            string label = Convert.ToString(selected["Period"]);
            if (_requirePin != null && !_requirePin("تأكيد التحقق قبل عكس إجراء استهلاك الفترة " + label + "."))
            {
                return;
            }

            string reason = FormKit.PromptText("سبب عكس الإجراء", "أدخل سبب عكس إجراء الاستهلاك:");
            // A null result means the prompt was dismissed, which returns silently; blank text,
            // checked next, counts as an entered but missing reason and shows a toast.
            if (reason == null) return; // user cancelled
            if (string.IsNullOrWhiteSpace(reason))
            {
                _toast.Show("اكتب سبب العكس قبل التنفيذ.", false);
                return;
            }

            if (_confirm != null && !_confirm.Invoke(
                    "تأكيد عكس استهلاك تمويل القسط",
                    "سيتم عكس الاجراء رقم " + label + " وقيوده الفرعية." + "\r\n" +
                    "لا يمكن التراجع عن هذا الإجراء." + "\r\n\r\n" +
                    "هل تريد الاستمرار؟"))
            {
                return;
            }

            try
            {
                var res = RalveDor.Classes.InstallmentInterestDeferralService.CancelRun(postId, reason, _userId);
                // The service message is shown whatever the outcome, and the Success flag picks
                // between the success and failure toast styles.
                _toast.Show(res.Message.Replace("\r\n", " - "), res.Success);
                if (res.Success)
                {
                    // After a successful reversal the preview is discarded and the history and
                    // governance views are reloaded, so the post button cannot act on a preview
                    // built before the reversal.
                    ClearPreviewState();
                    LoadHistory();
                    RefreshGovernanceCheck();
                }
            }
            catch (Exception ex)
            {
                Bootstrap_Error(ex,
                    "فشل عكس إجراء استهلاك تمويل القسط",
                    "حدث خطأ أثناء عكس الاجراء. تحقق من اتصال قاعدة البيانات المحاسبية.");
            }
        }

        /// <summary>
        /// Shared failure path for every handler: it logs the exception under the Accounting
        /// category at Error severity with the given title, then shows the user-facing message as a
        /// failure toast.
        /// </summary>
        private void Bootstrap_Error(Exception ex, string title, string message)
        {
            RalveDor.Models.DaqiqErrorHandling.TryLogException(
                ex,
                RalveDor.Models.DaqiqErrorCategory.Accounting,
                title,
                "InstallmentInterestAmortizationWpfSurface internal action failed.",
                null,
                message,
                null,
                null,
                null,
                RalveDor.Models.DaqiqErrorSeverity.Error);

            if (_toast != null) _toast.Show(message, false);
        }
    }
}
