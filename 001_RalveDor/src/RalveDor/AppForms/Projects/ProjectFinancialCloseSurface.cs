/*
 * A WPF panel for closing a project's accounts: the user picks a project, sees its completion
 * checks, a grid of financial figures, cost totals by kind and a status history, and can close or
 * reopen the project. The constructor only builds the controls. The host must call
 * InitializeSurface, which fills the project list and then calls Reload. Reload asks
 * ProjectFinancialCloseService for the checks and, when the checks carry figures, the summary, and
 * keeps both in fields that the buttons and check actions read later. Every action calls the
 * service, sets Changed when the call succeeds, and then reloads, so the screen always shows the
 * state after the change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// The host creates it, calls InitializeSurface, and can read Changed and CenterId after the
    /// user is done to see whether anything changed and which project was last shown.
    /// </summary>
    public sealed class ProjectFinancialCloseSurface : WpfUserControl
    {
        /// <summary>
        /// One service instance per surface. It does all checks, summaries and state changes.
        /// </summary>
        private readonly ProjectFinancialCloseService _service = new ProjectFinancialCloseService();
        /// <summary>
        /// The toast's root sits in the first row of the root grid, above the header. It is used
        /// for messages that need no dialog, such as a refused close or a finished retention
        /// transfer.
        /// </summary>
        private readonly FormKit.Toast _toast = new FormKit.Toast();
        /// <summary>
        /// The user id is passed to Close, Reopen and TransferRetentionToCustomer.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// Gates the Close button and the retention-transfer action. Reopening is gated separately
        /// by the service's CanReopen.
        /// </summary>
        private readonly bool _canClose;
        /// <summary>
        /// Called each time a dialog is shown, so the owner window is looked up when it is needed
        /// rather than at construction.
        /// </summary>
        private readonly Func<System.Windows.Forms.IWin32Window> _owner;

        /// <summary>
        /// Zero or less means no project is selected, and Reload then shows only the placeholder
        /// verdict. It changes in LoadProjects when it defaults to the first project, and in
        /// OnProjectChanged.
        /// </summary>
        private int _centerId;
        /// <summary>
        /// Both hold the results of the last Reload. The summary stays null when the checks have no
        /// Figures, and DoClose and RunAction read these fields rather than querying again.
        /// </summary>
        private ProjectCloseChecks _checks;
        private ProjectFinalSummary _summary;

        private ComboBox _cboProject;
        private TextBlock _lblHeader;
        /// <summary>
        /// The status chip stays collapsed until a Reload finds a summary.
        /// </summary>
        private Border _statusChip;
        private TextBlock _statusChipText;
        private StackPanel _checksList;
        private TextBlock _lblVerdict;
        private Border _verdictBar;

        /// <summary>
        /// Twelve value labels plus two hint labels, created and placed in BuildStats and filled by
        /// BindSummary.
        /// </summary>
        private TextBlock _sValue, _sCost, _sRevenue, _sProfit, _sProfitHint;
        // مالى
        private TextBlock _sBilled, _sCollected, _sCustomer;
        // تسوية
        private TextBlock _sRetention, _sAdvances;
        // مخصصات وفارق
        private TextBlock _sMaint, _sLoss;
        // المسجّل فى دفاتر المشروع
        private TextBlock _sResult, _sResultHint;
        private DataGrid _gridKinds;
        private DataGrid _gridLog;
        /// <summary>
        /// The note entered here is passed to Close. Reopen uses it as its reason when it is not
        /// blank.
        /// </summary>
        private TextBox _txtNotes;
        private Button _btnClose, _btnReopen, _btnRefresh;

        /// <summary>
        /// Set to true after any successful close, reopen or retention transfer, and never set back
        /// to false.
        /// </summary>
        public bool Changed { get; private set; }
        public int CenterId { get { return _centerId; } }

        /// <summary>
        /// Builds the control tree only. No database work happens until InitializeSurface is
        /// called.
        /// </summary>
        public ProjectFinancialCloseSurface(int centerId, int userId, bool canClose, Func<System.Windows.Forms.IWin32Window> owner)
        {
            _centerId = centerId;
            _userId = userId;
            _canClose = canClose;
            // A null owner becomes a function that returns null, so every later _owner() call can
            // run without a null check.
            _owner = owner ?? (() => null);

            // The whole surface lays out right to left. SetHint switches single runs back to left
            // to right where numbers need it.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            Content = BuildSurface();
        }

        /// <summary>
        /// The root grid has four rows: toast, header, scrolling body and button bar. Only the body
        /// row is star-sized, so the header and buttons stay in place while the body scrolls.
        /// </summary>
        private UIElement BuildSurface()
        {
            var root = new Grid { Background = FormKit.SoftBackgroundBrush() };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // رأس الشاشة + المشروع
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // أزرار الإغلاق

            Grid.SetRow(_toast.Root, 0);
            root.Children.Add(_toast.Root);

            var header = BuildHeader();
            Grid.SetRow(header, 1);
            root.Children.Add(header);

            var stack = new StackPanel { Margin = new Thickness(14, 0, 14, 0) };

            // The verdict text is written by Reload, with a placeholder when no project is
            // selected.
            _lblVerdict = new TextBlock();
            _verdictBar = FormKit.InfoBar(_lblVerdict);
            _verdictBar.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(_verdictBar);

            stack.Children.Add(FormKit.SectionTitle(Localization2.UiStrings.eUq()));
            // Reload clears this panel and adds one CheckRow per check each time it runs.
            _checksList = new StackPanel();
            stack.Children.Add(_checksList);

            var statTitle = FormKit.SectionTitle(Localization2.UiStrings.eUR());
            statTitle.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(statTitle);
            stack.Children.Add(BuildStats());

            // Star widths of 1 and 1.4 split the width about 42% and 58%; for example, 1000 pixels
            // gives roughly 417 for cost kinds and 583 for the log.
            var bottom = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });

            var leftStack = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            leftStack.Children.Add(FormKit.SectionTitle(Localization2.UiStrings.eUr()));
            _gridKinds = FormKit.MakeGrid();
            // The height cap keeps each grid from growing with its row count inside the vertical
            // ScrollViewer, which gives its content unlimited height.
            _gridKinds.MaxHeight = 220;
            FormKit.AddColumn(_gridKinds, Localization2.UiStrings.dHb(), Localization2.UiStrings.bLN(), 180, null, false, false, true);
            FormKit.AddColumn(_gridKinds, Localization2.UiStrings.Cuh(), Localization2.UiStrings.aXD(), 130, null, true, false, false);
            FormKit.AddColumn(_gridKinds, Localization2.UiStrings.ETM(), Localization2.UiStrings.eUS(), 90, null, true, false, false);
            leftStack.Children.Add(_gridKinds);
            Grid.SetColumn(leftStack, 0);
            bottom.Children.Add(leftStack);

            var rightStack = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            rightStack.Children.Add(FormKit.SectionTitle(Localization2.UiStrings.eUs()));
            _gridLog = FormKit.MakeGrid();
            _gridLog.MaxHeight = 220;
            FormKit.AddColumn(_gridLog, Localization2.UiStrings.Exv(), Localization2.UiStrings.wf(), 130, null, false, false, false);
            FormKit.AddColumn(_gridLog, Localization2.UiStrings.eUT(), Localization2.UiStrings.eUt(), 100, null, false, false, false);
            FormKit.AddColumn(_gridLog, Localization2.UiStrings.eUU(), Localization2.UiStrings.eUu(), 100, null, false, false, false);
            FormKit.AddColumn(_gridLog, Localization2.UiStrings.tr(), Localization2.UiStrings.aXN(), 110, null, false, false, false);
            FormKit.AddColumn(_gridLog, Localization2.UiStrings.eUV(), Localization2.UiStrings.etR(), 110, null, false, false, false);
            FormKit.AddColumn(_gridLog, Localization2.UiStrings.HA(), Localization2.UiStrings.Ha(), 200, null, false, false, true);
            rightStack.Children.Add(_gridLog);
            Grid.SetColumn(rightStack, 1);
            bottom.Children.Add(rightStack);

            stack.Children.Add(bottom);

            // The notes box is handed out through the out parameter, and DoClose and DoReopen read
            // it.
            var notesWrap = FormKit.Field(Localization2.UiStrings.eUv(), out _txtNotes);
            notesWrap.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(notesWrap);

            var scroller = new ScrollViewer
            {
                Content = stack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            Grid.SetRow(scroller, 2);
            root.Children.Add(scroller);

            var buttons = BuildButtons();
            Grid.SetRow(buttons, 3);
            root.Children.Add(buttons);

            return root;
        }

        /// <summary>
        /// The header card holds the title, the status chip, a helper line, and a row with the
        /// project combo and a text line that Reload fills with customer, contract and date
        /// details.
        /// </summary>
        private UIElement BuildHeader()
        {
            var card = FormKit.Card(new Thickness(16, 12, 16, 12), 14, null);
            card.Margin = new Thickness(14, 12, 14, 8);
            var g = new StackPanel();

            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock
            {
                Text = Localization2.UiStrings.afa(),
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            _statusChipText = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12.5
            };
            // Starts collapsed and is made visible only in Reload's summary branch.
            _statusChip = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(12, 0, 0, 0),
                Background = FormKit.PrimaryBrush(),
                Child = _statusChipText,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            titleRow.Children.Add(_statusChip);
            g.Children.Add(titleRow);
            g.Children.Add(FormKit.HelperText(Localization2.UiStrings.eUW()));

            var projField = FormKit.ComboField(Localization2.UiStrings.aXq(), out _cboProject);
            _cboProject.DisplayMemberPath = Localization2.UiStrings.Yi();
            // The handler is attached before LoadProjects sets the selection. LoadProjects makes
            // the selected item's Id equal _centerId first, so the handler skips its reload, and
            // InitializeSurface reloads explicitly.
            _cboProject.SelectionChanged += OnProjectChanged;

            _lblHeader = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                FontSize = 12.5,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(8, 0, 0, 10)
            };
            var headerCol = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Bottom };
            headerCol.Children.Add(_lblHeader);

            var row = FormKit.FormRow(projField, headerCol);
            row.Margin = new Thickness(0, 8, 0, 0);
            g.Children.Add(row);

            card.Child = g;
            return card;
        }

        /// <summary>
        /// Four equal columns by three auto rows hold twelve stat cards. The labels are created
        /// first because each StatCard takes its value label, and for two cards a hint label.
        /// </summary>
        private UIElement BuildStats()
        {
            var grid = new Grid();
            for (int c = 0; c < 4; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int r = 0; r < 3; r++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _sValue = StatValue();
            _sCost = StatValue();
            _sRevenue = StatValue();
            _sProfit = StatValue();
            _sBilled = StatValue();
            _sCollected = StatValue();
            _sCustomer = StatValue();
            _sRetention = StatValue();
            _sAdvances = StatValue();
            _sMaint = StatValue();
            _sLoss = StatValue();
            _sResult = StatValue();
            _sProfitHint = StatHint();
            _sResultHint = StatHint();

            // Place takes the column before the row, so each block of four calls fills one row
            // from column 0 to 3.
            Place(grid, 0, 0, FormKit.StatCard(Localization2.UiStrings.bUb(), _sValue, Localization2.UiStrings.etN(), FormKit.SoftInfoBrush(), null));
            Place(grid, 1, 0, FormKit.StatCard(Localization2.UiStrings.etn(), _sCost, Localization2.UiStrings.etO(), FormKit.SoftInfoBrush(), null));
            Place(grid, 2, 0, FormKit.StatCard(Localization2.UiStrings.eUw(), _sRevenue, Localization2.UiStrings.EUQ(), FormKit.SoftInfoBrush(), null));
            // Only the profit card and the ledger-result card carry a hint label, which
            // BindSummary fills.
            Place(grid, 3, 0, FormKit.StatCard(Localization2.UiStrings.eto(), _sProfit, Localization2.UiStrings.etP(), FormKit.SoftInfoBrush(), _sProfitHint));

            Place(grid, 0, 1, FormKit.StatCard(Localization2.UiStrings.DEC(), _sBilled, Localization2.UiStrings.aOQ(), FormKit.SoftInfoBrush(), null));
            Place(grid, 1, 1, FormKit.StatCard(Localization2.UiStrings.eUX(), _sCollected, Localization2.UiStrings.aOy(), FormKit.SoftInfoBrush(), null));
            Place(grid, 2, 1, FormKit.StatCard(Localization2.UiStrings.cyx(), _sCustomer, Localization2.UiStrings.aoQ(), FormKit.SoftInfoBrush(), null));
            Place(grid, 3, 1, FormKit.StatCard(Localization2.UiStrings.eTc(), _sRetention, Localization2.UiStrings.arB(), FormKit.SoftInfoBrush(), null));

            Place(grid, 0, 2, FormKit.StatCard(Localization2.UiStrings.cxh(), _sAdvances, Localization2.UiStrings.asQ(), FormKit.SoftInfoBrush(), null));
            Place(grid, 1, 2, FormKit.StatCard(Localization2.UiStrings.eUx(), _sMaint, Localization2.UiStrings.aPi(), FormKit.SoftInfoBrush(), null));
            Place(grid, 2, 2, FormKit.StatCard(Localization2.UiStrings.eUY(), _sLoss, Localization2.UiStrings.aor(), FormKit.SoftInfoBrush(), null));
            Place(grid, 3, 2, FormKit.StatCard(Localization2.UiStrings.eUy(), _sResult, Localization2.UiStrings.aRH(), FormKit.SoftInfoBrush(), _sResultHint));

            return grid;
        }

        private UIElement BuildButtons()
        {
            // The numbers are button widths.
            _btnClose = FormKit.DangerButton(Localization2.UiStrings.eUZ(), 200);
            _btnReopen = FormKit.SecondaryButton(Localization2.UiStrings.eUz(), 180);
            _btnRefresh = FormKit.SecondaryButton(Localization2.UiStrings.HX(), 110);

            // Each action runs inside MelroliaUiGuard, which takes the captions used when the
            // action throws.
            _btnClose.Click += delegate { MelroliaUiGuard.Run(() => DoClose(), Localization2.UiStrings.euL(), Localization2.UiStrings.euk(), Localization2.UiStrings.eul()); };
            _btnReopen.Click += delegate { MelroliaUiGuard.Run(() => DoReopen(), Localization2.UiStrings.euM(), Localization2.UiStrings.euk(), Localization2.UiStrings.eum()); };
            // Refresh re-reads the current project without rebuilding the project list.
            _btnRefresh.Click += delegate { MelroliaUiGuard.Run(Reload, Localization2.UiStrings.euN(), Localization2.UiStrings.euk(), null); };

            var stack = FormKit.ButtonRow(_btnClose, _btnReopen, _btnRefresh);
            stack.Margin = new Thickness(14, 8, 14, 12);
            return stack;
        }

        /// <summary>
        /// Factory for the bold value label of a stat card.
        /// </summary>
        private static TextBlock StatValue()
        {
            return new TextBlock
            {
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush()
            };
        }

        /// <summary>
        /// Factory for the smaller muted line under a stat value.
        /// </summary>
        private static TextBlock StatHint()
        {
            return new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                FontSize = 12
            };
        }

        /// <summary>
        /// Every card gets the same 6-pixel margin, giving 12 pixels between neighbours.
        /// </summary>
        private static void Place(Grid grid, int col, int row, Border card)
        {
            Grid.SetColumn(card, col);
            Grid.SetRow(card, row);
            card.Margin = new Thickness(6, 6, 6, 6);
            grid.Children.Add(card);
        }

        /// <summary>
        /// Clears the inlines first so repeated reloads do not pile up runs. The caption run is
        /// added only when the caption is non-empty. The percentage is formatted with the invariant
        /// culture and then the suffix, in a left-to-right run so its digits and sign keep their
        /// order inside the right-to-left layout.
        /// </summary>
        private static void SetHint(TextBlock target, string caption, decimal percent)
        {
            target.Inlines.Clear();
            if (!string.IsNullOrEmpty(caption))
                target.Inlines.Add(new Run(caption));
            target.Inlines.Add(new Run(percent.ToString(Localization2.UiStrings.Ku(), CultureInfo.InvariantCulture) + Localization2.UiStrings.lh())
            {
                FlowDirection = FlowDirection.LeftToRight
            });
        }

        /// <summary>
        /// The order matters: LoadProjects may change _centerId to the first listed project, and
        /// Reload must see that value.
        /// </summary>
        public void InitializeSurface()
        {
            LoadProjects();
            Reload();
        }

        /// <summary>
        /// Builds the combo list from the ledger figures loaded for today, adding a suffix to the
        /// captions of closed projects. It selects the item whose Id matches _centerId. If there is
        /// no match and no project was given, it falls back to the first item. For example, with
        /// _centerId 0 and ids [5, 9], item 5 is selected and _centerId becomes 5. With _centerId 7
        /// and no 7 in the list, nothing is selected but _centerId stays 7.
        /// </summary>
        private void LoadProjects()
        {
            var list = new List<ProjectRef>();
            using (DatabaseAccess db = new DatabaseAccess())
            {
                foreach (ProjectLedgerFigures fig in ProjectLedgerFigures.Load(db, DateTime.Today, 0))
                    list.Add(new ProjectRef { Id = fig.CenterId, Caption = fig.Caption + (fig.IsClosed ? Localization2.UiStrings.etV() : string.Empty) });
            }
            // The database connection is already disposed here, since only plain ProjectRef
            // objects are bound.
            _cboProject.ItemsSource = list;

            ProjectRef sel = list.FirstOrDefault(delegate (ProjectRef x) { return x.Id == _centerId; });
            if (sel == null && _centerId <= 0 && list.Count > 0)
            {
                sel = list[0];
                _centerId = sel.Id;
            }
            _cboProject.SelectedItem = sel;
        }

        /// <summary>
        /// Rebuilds everything shown for the current project: checks, header, status chip, verdict,
        /// stats, grids, and button state.
        /// </summary>
        public void Reload()
        {
            _checksList.Children.Clear();

            // With no project, Close is disabled and Reopen hidden, and the method returns before
            // any service call.
            if (_centerId <= 0)
            {
                _lblVerdict.Text = Localization2.UiStrings.etX();
                _btnClose.IsEnabled = false;
                _btnReopen.Visibility = Visibility.Collapsed;
                return;
            }

            _checks = _service.Check(_centerId);
            // Without ledger figures there is no summary, and BindSummary and FillCostKindsAndLog
            // show placeholders or empty grids.
            _summary = _checks.Figures == null ? null : _service.Summary(_centerId);

            if (_summary != null)
            {
                // Each part of the header line appears only when its value exists. The completion
                // part shows either the date or a fallback text. The close date appears only when
                // the project is both closed and has a ClosedOn date.
                _lblHeader.Text = (string.IsNullOrEmpty(_summary.CustomerName) ? string.Empty : Localization2.UiStrings.cXZ() + _summary.CustomerName + Localization2.UiStrings.ArabicWordsSeparator())
                                + (string.IsNullOrEmpty(_summary.ContractNo) ? string.Empty : Localization2.UiStrings.euA() + _summary.ContractNo + Localization2.UiStrings.eua())
                                + (_summary.CompletedOn.HasValue ? Localization2.UiStrings.eub() + MelroliaFormats.FormatDate(_summary.CompletedOn.Value) + Localization2.UiStrings.ArabicWordsSeparator() : Localization2.UiStrings.euB())
                                + (_summary.ClosedOn.HasValue && _summary.IsClosed ? Localization2.UiStrings.euc() + MelroliaFormats.FormatDate(_summary.ClosedOn.Value) : Localization2.UiStrings.euC());
                // The chip gets an extra suffix for a project that is completed but not yet
                // closed. Its colour is muted when closed, success when completed, and primary
                // otherwise.
                _statusChipText.Text = _summary.StatusArabic + (_summary.IsCompleted && !_summary.IsClosed ? Localization2.UiStrings.euD() : string.Empty);
                _statusChip.Background = _summary.IsClosed ? FormKit.MutedBrush() : (_summary.IsCompleted ? FormKit.SuccessBrush() : FormKit.PrimaryBrush());
                _statusChip.Visibility = Visibility.Visible;
            }

            foreach (ProjectCompletionCheck item in _checks.Items)
                _checksList.Children.Add(CheckRow(item));

            // The verdict checks closed first, then zero blocking failures, and otherwise puts the
            // count in its text. For example, two blocking failures give prefix + "2" + suffix.
            int failures = _checks.BlockingFailures.Count();
            if (_checks.IsClosed)
                _lblVerdict.Text = Localization2.UiStrings.eud();
            else if (failures == 0)
                _lblVerdict.Text = Localization2.UiStrings.euE();
            else
                _lblVerdict.Text = Localization2.UiStrings.eue() + failures.ToString() + Localization2.UiStrings.euF();

            // Both run after the checks are shown, and both read the _summary set above.
            BindSummary();
            FillCostKindsAndLog();

            // Close needs both the user's right and the service's verdict, and is hidden once the
            // project is closed. Reopen is shown only for a closed project and is enabled only
            // when the service allows it.
            _btnClose.IsEnabled = _canClose && _checks.CanClose;
            _btnClose.Visibility = _checks.IsClosed ? Visibility.Collapsed : Visibility.Visible;
            _btnReopen.Visibility = _checks.IsClosed ? Visibility.Visible : Visibility.Collapsed;
            _btnReopen.IsEnabled = _checks.IsClosed && _service.CanReopen();
        }

        /// <summary>
        /// Each check becomes a card with three columns: a round badge with the check's glyph, its
        /// title and detail, and an optional action button.
        /// </summary>
        private Border CheckRow(ProjectCompletionCheck item)
        {
            var card = FormKit.Card(new Thickness(12, 8, 12, 8), 12, null);
            card.Margin = new Thickness(0, 0, 0, 6);
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Green means passed, danger means a blocking failure, and the amber literal means a
            // failure that does not block.
            Brush badge = item.Passed ? FormKit.SuccessBrush()
                        : (item.Blocking ? FormKit.DangerBrush() : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC7, 0x7D, 0))); // #C77D00
            var dot = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                Background = badge,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = item.Glyph,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            Grid.SetColumn(dot, 0);
            g.Children.Add(dot);

            var titleStack = new StackPanel();
            titleStack.Children.Add(new TextBlock
            {
                Text = item.Title + (item.Passed ? string.Empty : (item.Blocking ? Localization2.UiStrings.eUC() : Localization2.UiStrings.eUb())),
                FontWeight = FontWeights.SemiBold,
                FontSize = 13.5,
                Foreground = FormKit.TextBrush()
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = item.Detail,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = FormKit.MutedBrush(),
                FontSize = 12.5,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(titleStack, 1);
            g.Children.Add(titleStack);

            // A button is added only when the check offers an action and names a non-empty hook.
            if (item.HasAction && !string.IsNullOrEmpty(item.ActionHook))
            {
                var btn = FormKit.SecondaryButton(item.SuggestedAction, 0);
                btn.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                btn.Margin = new Thickness(12, 0, 0, 0);
                // Copied into a local so each button's closure keeps its own item's hook.
                string hook = item.ActionHook;
                // The hook name is appended to the guard's caption, so any failure report names
                // the action that failed.
                btn.Click += delegate { MelroliaUiGuard.Run(() => RunAction(hook), Localization2.UiStrings.lSp() + hook, Localization2.UiStrings.euk(), Localization2.UiStrings.lSQ()); };
                Grid.SetColumn(btn, 2);
                g.Children.Add(btn);
            }

            card.Child = g;
            return card;
        }

        /// <summary>
        /// One hook, compared against a localized key, is handled here as a retention transfer.
        /// Every other hook is resolved through ProjectCompletionRegistration and run through
        /// ProjectNavigationHooks. Both paths reload afterwards so the checks reflect what the
        /// action did.
        /// </summary>
        private void RunAction(string hook)
        {
            System.Windows.Forms.IWin32Window owner = _owner();
            if (hook == Localization2.UiStrings.eTe())
            {
                // The retention transfer needs the same right as closing.
                if (!_canClose)
                {
                    MelroliaDialogs.Warn(owner, Localization2.UiStrings.euf(), Localization2.UiStrings.euG(), null);
                    return;
                }
                // The amount shown in the confirmation comes from the last summary, or 0 when
                // there is none.
                decimal retention = _summary == null ? 0m : _summary.Retention;
                if (!MelroliaDialogs.Confirm(owner, Localization2.UiStrings.eug(),
                        Localization2.UiStrings.euH() + MelroliaFormats.FormatMoney(retention, 0) + Localization2.UiStrings.euh(),
                        Localization2.UiStrings.aj(), Localization2.UiStrings.aK(), false, false))
                    return;
                // Only user-facing validation errors are shown here. Any other exception
                // propagates to the MelroliaUiGuard wrapper around the click.
                try
                {
                    ProjectCloseResult result = _service.TransferRetentionToCustomer(_centerId, _userId);
                    Changed = true;
                    _toast.Show(result.Message, true);
                }
                catch (InvalidOperationException vex) when (MelroliaErrorHandling.IsUserFacingValidation(vex))
                {
                    MelroliaDialogs.Warn(owner, Localization2.UiStrings.eug(), vex.Message, null);
                }
                // Reloads after both success and a validation warning, so the checks always show
                // the current state.
                Reload();
                return;
            }

            ProjectNavigationHooks.Invoke(ProjectCompletionRegistration.ResolveHook(hook), owner, _centerId);
            Reload();
        }

        /// <summary>
        /// With no summary, every value label gets the same placeholder and the method returns.
        /// Otherwise each figure is formatted as money, and profit and ledger result are coloured
        /// by sign, with zero counted as non-negative.
        /// </summary>
        private void BindSummary()
        {
            if (_summary == null)
            {
                foreach (TextBlock label in new[] { _sValue, _sCost, _sRevenue, _sProfit, _sBilled, _sCollected, _sCustomer, _sRetention, _sAdvances, _sMaint, _sLoss, _sResult })
                    label.Text = Localization2.UiStrings.li();
                return;
            }
            _sValue.Text = MelroliaFormats.FormatMoney(_summary.ContractValue, 0);
            _sCost.Text = MelroliaFormats.FormatMoney(_summary.FinalCost, 0);
            _sRevenue.Text = MelroliaFormats.FormatMoney(_summary.Revenue, 0);
            _sProfit.Text = MelroliaFormats.FormatMoney(_summary.Profit, 0);
            _sProfit.Foreground = _summary.Profit >= 0m ? FormKit.SuccessBrush() : FormKit.DangerBrush();

            // The profit card's hint shows the margin percentage through SetHint.
            SetHint(_sProfitHint, Localization2.UiStrings.eUF(), _summary.MarginPercent);

            _sBilled.Text = MelroliaFormats.FormatMoney(_summary.Billed, 0);
            _sCollected.Text = MelroliaFormats.FormatMoney(_summary.Collected, 0);
            _sCustomer.Text = MelroliaFormats.FormatMoney(_summary.CustomerBalance, 0);

            _sRetention.Text = MelroliaFormats.FormatMoney(_summary.Retention, 0);
            _sAdvances.Text = MelroliaFormats.FormatMoney(_summary.Advances, 0);

            _sMaint.Text = MelroliaFormats.FormatMoney(_summary.MaintenanceProvision, 0);
            _sLoss.Text = MelroliaFormats.FormatMoney(_summary.LossProvision, 0);

            _sResult.Text = MelroliaFormats.FormatMoney(_summary.ResultInLedger, 0);
            _sResult.Foreground = _summary.ResultInLedger >= 0m ? FormKit.SuccessBrush() : FormKit.DangerBrush();
            // The provisions net figure is always shown. The incidental revenue part is added only
            // when that amount is non-zero.
            _sResultHint.Text = Localization2.UiStrings.euI() + MelroliaFormats.FormatMoney(_summary.ProvisionsNet, 0) +
                                (_summary.IncidentalRevenue == 0m ? string.Empty
                                                                  : Localization2.UiStrings.eui() + MelroliaFormats.FormatMoney(_summary.IncidentalRevenue, 0));
        }

        /// <summary>
        /// Both grids are given list copies. The log is sorted by LogID from highest to lowest, so
        /// the newest entries by id come first.
        /// </summary>
        private void FillCostKindsAndLog()
        {
            _gridKinds.ItemsSource = _summary == null ? null : _summary.CostByKind.ToList();
            _gridLog.ItemsSource = _summary == null ? null : _summary.StatusLog.OrderByDescending(delegate (ProjectStatusLogEntry x) { return x.LogID; }).ToList();
        }

        /// <summary>
        /// Checks the stored verdict again before asking for confirmation, and refuses with a toast
        /// when there are no checks or they do not allow closing. Validation errors from Close are
        /// shown as warnings. Any other exception goes up to the MelroliaUiGuard around the button
        /// click.
        /// </summary>
        private void DoClose()
        {
            if (_checks == null || !_checks.CanClose)
            {
                _toast.Show(Localization2.UiStrings.etW(), false);
                return;
            }

            System.Windows.Forms.IWin32Window owner = _owner();
            if (!MelroliaDialogs.Confirm(owner, Localization2.UiStrings.eUZ(), Localization2.UiStrings.euJ(), Localization2.UiStrings.aj(), Localization2.UiStrings.aK(), false, false))
                return;

            try
            {
                ProjectCloseResult result = _service.Close(_centerId, _userId, _txtNotes.Text);
                Changed = true;
                MelroliaDialogs.Info(owner, Localization2.UiStrings.aoC(), result.Message, null);
            }
            catch (InvalidOperationException vex) when (MelroliaErrorHandling.IsUserFacingValidation(vex))
            {
                MelroliaDialogs.Warn(owner, Localization2.UiStrings.aoC(), vex.Message, null);
            }
            // The project list is rebuilt because closed projects carry a caption suffix, then the
            // view is reloaded.
            LoadProjects();
            Reload();
        }

        /// <summary>
        /// The reason comes from the notes box, or from a prompt when the box is blank. A blank
        /// answer or a cancelled prompt stops the reopen before the service is called. The reason
        /// is trimmed before it is sent.
        /// </summary>
        private void DoReopen()
        {
            System.Windows.Forms.IWin32Window owner = _owner();
            string note = _txtNotes.Text;
            if (string.IsNullOrWhiteSpace(note))
                note = MelroliaDialogs.Ask(owner, Localization2.UiStrings.eUz(), Localization2.UiStrings.euj(), null, Localization2.UiStrings.al());
            if (string.IsNullOrWhiteSpace(note))
                return;

            try
            {
                ProjectCloseResult result = _service.Reopen(_centerId, _userId, note.Trim());
                Changed = true;
                MelroliaDialogs.Info(owner, Localization2.UiStrings.eUz(), result.Message, null);
            }
            catch (InvalidOperationException vex) when (MelroliaErrorHandling.IsUserFacingValidation(vex))
            {
                MelroliaDialogs.Warn(owner, Localization2.UiStrings.eUz(), vex.Message, null);
            }
            // Same refresh order as DoClose, so the combo caption loses the closed suffix.
            LoadProjects();
            Reload();
        }

        /// <summary>
        /// Reloads only for a real change of project. A null selection or the same Id, as when
        /// LoadProjects re-selects the current project, does nothing.
        /// </summary>
        private void OnProjectChanged(object sender, SelectionChangedEventArgs e)
        {
            ProjectRef sel = _cboProject.SelectedItem as ProjectRef;
            if (sel != null && sel.Id != _centerId)
            {
                _centerId = sel.Id;
                MelroliaUiGuard.Run(Reload, Localization2.UiStrings.euK(), Localization2.UiStrings.euk(), null);
            }
        }

        /// <summary>
        /// Item type for the project combo. Id is the centre id handed to the service.
        /// </summary>
        private sealed class ProjectRef
        {
            public int Id { get; set; }
            public string Caption { get; set; }
        }
    }
}
