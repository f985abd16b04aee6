/*
 * Hosts a right-to-left WPF screen for previewing and posting project revenue recognition, and for
 * cancelling earlier posted runs. The constructor only builds the controls. InitializeSurface must
 * be called afterwards to load history and the first preview. Each preview is a DataTable built
 * from the service's PreviewResult. The selected grid row is mapped back to its PreviewLine by
 * center id. That line drives the stat cards and whether Post is enabled. Posting and cancelling
 * go through RunAction, which blocks re-entry and disables the action buttons while the call runs.
 */
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppForms.Projects;


namespace RalveDor.AppForms.Projects
{
    public sealed class ProjectRevenueWpfSurface : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Values injected by the host. _requirePin and _confirm may be null, and every call site
        /// then skips that PIN prompt or confirmation instead of failing.
        /// </summary>
        private readonly int _userId;
        private readonly bool _canPost;
        private readonly bool _canCancel;
        private readonly Func<string, bool> _requirePin;
        private readonly Func<string, string, bool> _confirm;

        private readonly Classes.ProjectRevenueRecognitionService _service = new Classes.ProjectRevenueRecognitionService();
        private readonly FormKit.Toast _toast = new FormKit.Toast();
        private Button _btnTabRun;
        private Button _btnTabHistory;
        private Button _btnPreview;
        private Button _btnPost;
        private DatePicker _dtAsOf;
        private DataGrid _gridPreview;
        private DataGrid _gridHistory;
        private Grid _panelRun;
        private Grid _panelHistory;
        private TextBlock _lblInfo;
        private TextBlock _statContract;
        private TextBlock _statPercent;
        private TextBlock _statRevDelta;
        private TextBlock _statCost;
        /// <summary>
        /// Result of the last successful BuildPreview. It is null before any preview and after
        /// ClearPreview. GetSelectedLine uses it to find the PreviewLine behind the selected row.
        /// </summary>
        private Classes.ProjectRevenueRecognitionService.PreviewResult _preview;
        /// <summary>
        /// Re-entry flag for RunAction, so a second click during a running Preview, Post or Cancel
        /// is ignored.
        /// </summary>
        private bool _actionInProgress;
        /// <summary>
        /// The date the current _preview was computed for. Post refuses to post when it differs
        /// from the picker's date.
        /// </summary>
        private DateTime? _previewAsOf;
        /// <summary>
        /// Only builds the visual tree here; no data is loaded until the host calls
        /// InitializeSurface.
        /// </summary>
        public ProjectRevenueWpfSurface(int userId, bool canPost, bool canCancel, Func<string, bool> requirePin, Func<string, string, bool> confirm)
        {
            _userId = userId;
            _canPost = canPost;
            _canCancel = canCancel;
            _requirePin = requirePin;
            _confirm = confirm;
            // The whole surface is right-to-left; the date picker overrides this back to
            // left-to-right in CreateHeader.
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            BuildShell();
        }

        public void InitializeSurface()
        {
            try
            {
                // The date is set first so that the BuildPreview call below uses today. The date
                // change also triggers ClearPreview through the SelectedDateChanged handler.
                _dtAsOf.SelectedDate = DateTime.Today;
                LoadHistory();
                // The run tab is shown before the preview is built so the user lands on the
                // preview grid.
                ShowRun(true);
                // BuildPreview and LoadHistory catch their own errors, so this outer catch only
                // sees failures from the remaining steps.
                BuildPreview();
            }
            catch (Exception ex)
            {
                HandleError(ex, Localization2.UiStrings.enI(), Localization2.UiStrings.eni());
            }
        }

        private void BuildShell()
        {
            // Four rows: header with tabs and actions, stat cards, a star-sized content row that
            // takes the remaining height, and the toast.
            Grid page = new Grid { Background = FormKit.SoftBackgroundBrush() };
            // === Rows ===
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // header + tabs + actions
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // stats
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // content
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // toast

            // === Header ===
            page.Children.Add(CreateHeader());

            // === Stats ===
            UIElement stats = CreateStats();
            Grid.SetRow(stats, 1);
            page.Children.Add(stats);

            // === Content ===
            Grid content = new Grid { Margin = new Thickness(10, 10, 10, 0) };
            Grid.SetRow(content, 2);
            page.Children.Add(content);

            _panelRun = CreateRunPanel();
            _panelHistory = CreateHistoryPanel();
            // The run and history panels share the same cell; ShowRun switches which one is
            // visible rather than swapping children.
            content.Children.Add(_panelRun);
            content.Children.Add(_panelHistory);

            // === Toast ===
            Grid.SetRow(_toast.Root, 3);
            page.Children.Add(_toast.Root);

            Content = page;
        }

        private UIElement CreateHeader()
        {
            // The header is a white bar with a bottom line only. Tabs go in the first auto column
            // and the date and actions in the last, with a star column between them absorbing the
            // spare width.
            Border header = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 9, 10, 9)
            };
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // === Tabs ===
            StackPanel tabs = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Initial colors match SetTabStyle's selected state for the run tab and unselected
            // state for the history tab, agreeing with the ShowRun(true) call in
            // InitializeSurface.
            _btnTabRun = FormKit.ActionButton("تشغيل", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 105);
            _btnTabHistory = FormKit.ActionButton("سجل التشغيل", System.Windows.Media.Brushes.White, FormKit.TextBrush(), 115);
            _btnTabRun.Click += delegate { ShowRun(true); };
            _btnTabHistory.Click += delegate { ShowRun(false); };
            tabs.Children.Add(_btnTabRun);
            tabs.Children.Add(_btnTabHistory);
            Grid.SetColumn(tabs, 0);
            grid.Children.Add(tabs);

            // === As-of / Actions ===
            StackPanel actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            actions.Children.Add(new TextBlock { Text = "أثر على تاريخ:", Foreground = FormKit.TextBrush(), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
            // === Date as-of ===
            _dtAsOf = new MelroliaDatePicker
            {
                Width = 130,
                Height = 38,
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
                BorderBrush = FormKit.LineBrush()
            };
            // Any date change discards the preview, so a preview computed for one date cannot be
            // posted under another.
            _dtAsOf.SelectedDateChanged += delegate { ClearPreview(); };
            actions.Children.Add(_dtAsOf);
            _btnPreview = FormKit.ActionButton("معاينة الحساب", FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 130);
            // Preview and Post both go through RunAction so they cannot overlap and the buttons
            // stay disabled while they run.
            _btnPreview.Click += delegate { RunAction(delegate { BuildPreview(); }); };
            actions.Children.Add(_btnPreview);
            _btnPost = FormKit.ActionButton("ترحيل الصفقة الحالية", FormKit.SuccessBrush(), System.Windows.Media.Brushes.White, 165);
            // Post starts disabled; only UpdateStats enables it, once a postable line is selected
            // and the user has post permission.
            _btnPost.IsEnabled = false;
            _btnPost.Click += delegate { RunAction(delegate { Post(); }); };
            actions.Children.Add(_btnPost);
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);
            header.Child = grid;
            return header;
        }

        private UIElement CreateStats()
        {
            // Four equal star columns, one per stat card. Each value shows a dash until
            // UpdateStats fills it from the selected line.
            Grid grid = new Grid { Margin = new Thickness(10, 10, 10, 0) };
            for (int i = 0; i < 4; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            _statContract = new TextBlock { Text = "—" };
            _statPercent = new TextBlock { Text = "—" };
            _statRevDelta = new TextBlock { Text = "—" };
            _statCost = new TextBlock { Text = "—" };
            Border a = FormKit.StatCard("القيمة التعاقدية", _statContract, "إجمالي العقد", new SolidColorBrush(Color.FromRgb(226, 235, 255)));
            Border b = FormKit.StatCard("نسبة الإنجاز", _statPercent, "الطريقة % أو عقد مكتمل", new SolidColorBrush(Color.FromRgb(255, 237, 213)));
            Border c = FormKit.StatCard("الإيراد في الترحيل", _statRevDelta, "الفرق بين المستحق والمُرحّل", new SolidColorBrush(Color.FromRgb(234, 248, 239)));
            Border d = FormKit.StatCard("تكلفة محوّلة", _statCost, "لا أثر مباشر علي الصفقة المالية", new SolidColorBrush(Color.FromRgb(232, 242, 255)));
            Grid.SetColumn(a, 0);
            grid.Children.Add(a);
            Grid.SetColumn(b, 1);
            grid.Children.Add(b);
            Grid.SetColumn(c, 2);
            grid.Children.Add(c);
            Grid.SetColumn(d, 3);
            grid.Children.Add(d);
            return grid;
        }

        private Grid CreateRunPanel()
        {
            Grid grid = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } } };
            _lblInfo = new TextBlock { Text = "اختر تاريخ وقم بالمعاينة لعرض مقترح اعتراف الإيرادات للمراكز النشطة." };
            Border info = FormKit.InfoBar(_lblInfo);
            info.Margin = new Thickness(0, 0, 0, 10);
            grid.Children.Add(info);
            // Bound column names refer to DataTable columns created in BuildPreview, so renaming a
            // column there means renaming the binding here. CenterName is put in the table but not
            // shown.
            _gridPreview = FormKit.MakeGrid();
            FormKit.AddColumn(_gridPreview, "المركز", "CenterID", 70);
            FormKit.AddRoleColumn(_gridPreview, "كود", "CenterCode", MelroliaColumnRole.PrimaryText, 180);
            FormKit.AddColumn(_gridPreview, "الطريقة", "RecognitionMethod", 85);
            FormKit.AddColumn(_gridPreview, "قيمة العقد", "ContractValue", 105, "N2", true);
            FormKit.AddColumn(_gridPreview, "التكلفة التقديرية", "EstimatedTotalCost", 105, "N2", true);
            FormKit.AddColumn(_gridPreview, "التكلفة الفعلية", "CostIncurred", 100, "N2", true);
            FormKit.AddColumn(_gridPreview, "الإنجاز %", "PercentUsed", 70, "P2", true);
            FormKit.AddColumn(_gridPreview, "الإيراد المستحق", "CumulativeRevenueDue", 105, "N2", true);
            FormKit.AddColumn(_gridPreview, "المُرحّل قبل", "RevenueRecognizedBefore", 100, "N2", true);
            FormKit.AddColumn(_gridPreview, "الصافي التغيير", "RevenueDelta", 100, "N2", true);
            FormKit.AddColumn(_gridPreview, "تحويل تكلفة", "CostTransfer", 95, "N2", true);
            FormKit.AddColumn(_gridPreview, "إنخفاض قيمة", "LossProvisionDelta", 100, "N2", true);
            FormKit.AddColumn(_gridPreview, "الحالة", "Status", 260);
            // Selecting a row refreshes the stat cards and re-evaluates whether Post is enabled
            // for that line.
            _gridPreview.SelectionChanged += delegate { UpdateStats(); };
            Border table = FormKit.Card(new Thickness(12), 16, _gridPreview);
            Grid.SetRow(table, 1);
            grid.Children.Add(table);
            return grid;
        }

        private Grid CreateHistoryPanel()
        {
            // Starts collapsed because the run panel is the default view.
            Grid grid = new Grid { Visibility = System.Windows.Visibility.Collapsed };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            StackPanel tools = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            Button refresh = FormKit.ActionButton("تحديث", System.Windows.Media.Brushes.White, FormKit.TextBrush(), 90);
            // Refresh calls LoadHistory directly, not through RunAction, so it is not blocked
            // while another action runs.
            refresh.Click += delegate { LoadHistory(); };
            Button cancel = FormKit.ActionButton("إلغاء القيد للتصحيح فقط", System.Windows.Media.Brushes.White, FormKit.DangerBrush(), 235);
            // Cancel is enabled only with cancel permission. The PIN, confirmation and reason
            // prompts in CancelSelected come on top of this.
            cancel.IsEnabled = _canCancel;
            cancel.Click += delegate { RunAction(delegate { CancelSelected(); }); };
            tools.Children.Add(refresh);
            tools.Children.Add(cancel);
            grid.Children.Add(tools);
            // Bindings refer to columns of the table returned by GetRunsHistory. CancelSelected
            // also reads a run id column and UserName from the selected row.
            _gridHistory = FormKit.MakeGrid();
            FormKit.AddRoleColumn(_gridHistory, "كود", "CenterCode", MelroliaColumnRole.PrimaryText, 180);
            FormKit.AddColumn(_gridHistory, "التاريخ", "RunDate", 95, "yyyy-MM-dd");
            FormKit.AddColumn(_gridHistory, "الإنجاز %", "PercentUsed", 75, "P2", true);
            FormKit.AddColumn(_gridHistory, "الصافي التغيير", "RevenueDelta", 105, "N2", true);
            FormKit.AddColumn(_gridHistory, "تكلفة محوّلة", "CostTransferAmount", 105, "N2", true);
            FormKit.AddColumn(_gridHistory, "المستخدم", "UserName", 110);
            FormKit.AddColumn(_gridHistory, "وقت التسجيل", "CreatedAt", 135, "yyyy-MM-dd HH:mm");
            Border authority = FormKit.Card(new Thickness(12), 16, _gridHistory);
            Grid.SetRow(authority, 1);
            grid.Children.Add(authority);
            return grid;
        }

        /// <summary>
        /// Switches only visibility and tab colors; neither grid is reloaded, so the preview and
        /// history keep their current contents.
        /// </summary>
        private void ShowRun(bool run)
        {
            _panelRun.Visibility = run
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _panelHistory.Visibility = run
                ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SetTabStyle(
                _btnTabRun,
                run);
            SetTabStyle(
                _btnTabHistory,
                !run);
        }

        private static void SetTabStyle(
            Button button,
            bool selected)
        {
            button.Background = selected
                ? FormKit.PrimaryBrush()
                : System.Windows.Media.Brushes.White;
            button.Foreground = selected
                ? System.Windows.Media.Brushes.White
                : FormKit.TextBrush();
        }

        /// <summary>
        /// Runs an action with re-entry blocked and both action buttons disabled. Exceptions still
        /// propagate to the caller, but the finally block always releases the flag.
        /// </summary>
        private void RunAction(Action action)
        {
            if (_actionInProgress)
            {
                return;
            }
            _actionInProgress = true;
            // A null Preview button counts as enabled, so the finally block never disables a
            // button that was not there to begin with.
            bool previewWasEnabled = _btnPreview == null || _btnPreview.IsEnabled;
            if (_btnPreview != null)
            {
                _btnPreview.IsEnabled = false;
            }
            if (_btnPost != null)
            {
                _btnPost.IsEnabled = false;
            }
            try
            {
                action();
            }
            finally
            {
                _actionInProgress = false;
                // Only Preview is restored to its earlier state. Post is re-derived by UpdateStats
                // from the current selection and permissions, so a post that cleared the preview
                // leaves it disabled.
                if (_btnPreview != null)
                {
                    _btnPreview.IsEnabled = previewWasEnabled;
                }
                UpdateStats();
            }
        }

        /// <summary>
        /// Drops the preview and its date, empties the grid, and disables Post. UpdateStats then
        /// sees no selected line and resets the stat cards to the empty marker.
        /// </summary>
        private void ClearPreview()
        {
            _preview = null;
            _previewAsOf = null;
            if (_gridPreview != null)
            {
                _gridPreview.ItemsSource = null;
            }
            if (_btnPost != null)
            {
                _btnPost.IsEnabled = false;
            }
            if (_lblInfo != null)
            {
                _lblInfo.Text = Localization2.UiStrings.eny();
            }
            UpdateStats();
        }

        private void BuildPreview()
        {
            try
            {
                // A cleared picker falls back to today. .Date strips the time so this value
                // compares equal to the one Post recomputes.
                DateTime asOf = (_dtAsOf.SelectedDate ?? DateTime.Today).Date;
                // The zero first argument is passed as is. Only the as-of date varies between
                // calls here.
                _preview = _service.BuildPreview(0, asOf);
                // Recorded right after the service call, so it always describes the date of the
                // preview now held in _preview.
                _previewAsOf = asOf;

                DataTable table = new DataTable();
                // The first column's name comes from a localized key. GetSelectedLine reads the
                // center id back by that same key, so both places must keep using it.
                table.Columns.Add(Localization2.UiStrings.adj(), typeof(int));
                table.Columns.Add("CenterCode");
                table.Columns.Add("CenterName");
                table.Columns.Add("RecognitionMethod");
                table.Columns.Add("ContractValue", typeof(decimal));
                table.Columns.Add("EstimatedTotalCost", typeof(decimal));
                table.Columns.Add("CostIncurred", typeof(decimal));
                table.Columns.Add("PercentUsed", typeof(decimal));
                table.Columns.Add("CumulativeRevenueDue", typeof(decimal));
                table.Columns.Add("RevenueRecognizedBefore", typeof(decimal));
                table.Columns.Add("RevenueDelta", typeof(decimal));
                table.Columns.Add("CostTransfer", typeof(decimal));
                table.Columns.Add("LossProvisionDelta", typeof(decimal));
                table.Columns.Add("Status");

                foreach (Classes.ProjectRevenueRecognitionService.PreviewLine line in _preview.Lines)
                {
                    // Any method value other than the one compared here gets the second label, so
                    // only two texts ever appear in the grid.
                    string methodText = line.Method == Localization2.UiStrings.CIN()
                        ? Localization2.UiStrings.CYd()
                        : Localization2.UiStrings.CIt();
                    table.Rows.Add(
                        line.CenterID,
                        line.CenterCode,
                        line.CenterName,
                        methodText,
                        line.ContractValue,
                        line.EstimatedTotalCost,
                        line.CostIncurred,
                        line.PercentUsed,
                        line.CumulativeRevenueDue,
                        line.RevenueRecognizedBefore,
                        line.RevenueDelta,
                        line.CostTransfer,
                        line.LossProvisionDelta,
                        line.CanPost ? Localization2.UiStrings.enZ() : line.BlockReason);
                }
                // Replacing the ItemsSource drops the selection, so the UpdateStats call below
                // shows empty stats and disables Post until a row is picked.
                _gridPreview.ItemsSource = table.DefaultView;

                // Info text priority is: no lines, then warnings (only the first two, joined by a
                // separator), then a postable-to-total count. For example, five lines with three
                // postable formats 3 and 5 into the message.
                if (_preview.Lines.Count == 0)
                {
                    _lblInfo.Text = Localization2.UiStrings.enz();
                }
                else if (_preview.Warnings.Count > 0)
                {
                    _lblInfo.Text = string.Join(Localization2.UiStrings.DJs(), _preview.Warnings.Take(2));
                }
                else
                {
                    _lblInfo.Text = string.Format(Localization2.UiStrings.eOA(), _preview.Lines.Count(l => l.CanPost), _preview.Lines.Count);
                }
                UpdateStats();
            }
            catch (Exception ex)
            {
                // If the service call succeeded but a later step failed, _preview and _previewAsOf
                // keep the new values while the grid may still show earlier rows.
                HandleError(ex, Localization2.UiStrings.eOa(), Localization2.UiStrings.eOB());
            }
        }

        /// <summary>
        /// Maps the selected grid row to its PreviewLine by center id and returns the first match.
        /// Returns null when nothing is selected or no preview exists.
        /// </summary>
        private Classes.ProjectRevenueRecognitionService.PreviewLine GetSelectedLine()
        {
            DataRowView row = _gridPreview.SelectedItem as DataRowView;
            if (row == null || _preview == null)
            {
                return null;
            }
            int centerId = Convert.ToInt32(row[Localization2.UiStrings.adj()]);
            return _preview.Lines.FirstOrDefault(l => l.CenterID == centerId);
        }

        private void UpdateStats()
        {
            Classes.ProjectRevenueRecognitionService.PreviewLine line = GetSelectedLine();
            // Each card shows the empty marker when no line is selected. PercentUsed is formatted
            // with P2, which multiplies by 100, so 0.4567 shows as 45.67 with the culture's
            // percent sign, followed by an extra suffix string.
            _statContract.Text = line == null ? Localization2.UiStrings.EmptyMarker() : line.ContractValue.ToString("N2");
            _statPercent.Text = line == null ? Localization2.UiStrings.EmptyMarker() : line.PercentUsed.ToString("P2") + Localization2.UiStrings.lh();
            _statRevDelta.Text = line == null ? Localization2.UiStrings.EmptyMarker() : line.RevenueDelta.ToString("N2");
            _statCost.Text = line == null ? Localization2.UiStrings.EmptyMarker() : line.CostTransfer.ToString("N2");
            // All three conditions are required: permission, a selected line, and a line the
            // service marked postable.
            _btnPost.IsEnabled = _canPost && line != null && line.CanPost;
        }

        /// <summary>
        /// Re-checks every condition behind the Post button, in order: selection, line postable,
        /// permission, and an unchanged date. Each failure shows a toast and returns without
        /// calling the service.
        /// </summary>
        private void Post()
        {
            Classes.ProjectRevenueRecognitionService.PreviewLine line = GetSelectedLine();
            if (line == null)
            {
                _toast.Show(Localization2.UiStrings.eOb(), false);
                return;
            }
            if (!line.CanPost)
            {
                _toast.Show(line.BlockReason, false);
                return;
            }
            if (!_canPost)
            {
                _toast.Show(Localization2.UiStrings.eOC(), false);
                return;
            }

            DateTime asOf = (_dtAsOf.SelectedDate ?? DateTime.Today).Date;
            // The picker's date must equal the preview's date. A null picker resolves to today, so
            // the check also catches a preview built for another day while the picker is empty.
            if (!_previewAsOf.HasValue || _previewAsOf.Value != asOf)
            {
                _toast.Show(Localization2.UiStrings.eOc() + MelroliaFormats.FormatDate(asOf) + Localization2.UiStrings.eOD(), false);
                return;
            }

            if (_confirm != null)
            {
                string methodText = line.Method == Localization2.UiStrings.CIN()
                    ? Localization2.UiStrings.CYd()
                    : Localization2.UiStrings.CIt();
                // The message places the sign-dependent word after RevenueDelta. A zero delta
                // takes the same word as a positive one. The loss provision sentence is added only
                // when that delta is non-zero, with a separate word for increase or decrease.
                string message = string.Format(
                        Localization2.UiStrings.eOE(),
                        line.CenterName,
                        MelroliaFormats.FormatDate(_previewAsOf.Value),
                        line.PercentUsed,
                        methodText,
                        line.RevenueDelta,
                        line.RevenueDelta >= 0m ? Localization2.UiStrings.eOF() : Localization2.UiStrings.eOe(),
                        line.CostTransfer)
                    + (line.LossProvisionDelta != 0m
                        ? string.Format(
                            Localization2.UiStrings.eOf(),
                            line.LossProvisionDelta,
                            line.LossProvisionDelta > 0m ? Localization2.UiStrings.eOg() : Localization2.UiStrings.eOG())
                        : string.Empty)
                    + Localization2.UiStrings.eOH();
                if (!_confirm(Localization2.UiStrings.eOd(), message))
                {
                    return;
                }
            }

            try
            {
                // Posts the line exactly as previewed, using the preview's own date rather than
                // re-reading the picker.
                Classes.ProjectRevenueRecognitionService.PostResult result = _service.PostRecognition(line, _previewAsOf.Value, _userId);
                // Newlines in the service message are replaced before it reaches the toast.
                _toast.Show(result.Message.Replace(Environment.NewLine, Localization2.UiStrings.LB()), result.Success);
                if (result.Success)
                {
                    // After a successful post, history is reloaded and the preview rebuilt so the
                    // grid shows the service's updated values; the rebuild also clears the
                    // selection.
                    LoadHistory();
                    BuildPreview();
                }
            }
            catch (Exception ex)
            {
                HandleError(ex, Localization2.UiStrings.eOh(), Localization2.UiStrings.CJG());
            }
        }

        private void LoadHistory()
        {
            try
            {
                // On failure the grid keeps whatever it was showing before, and the error is
                // logged and shown as a toast.
                _gridHistory.ItemsSource = _service.GetRunsHistory().DefaultView;
            }
            catch (Exception ex)
            {
                HandleError(ex, Localization2.UiStrings.eOI(), Localization2.UiStrings.eOi());
            }
        }

        /// <summary>
        /// Cancels the selected history run only after a chain of gates: confirmation, then PIN,
        /// then a non-blank reason. A null _confirm or _requirePin skips that gate.
        /// </summary>
        private void CancelSelected()
        {
            DataRowView row = _gridHistory.SelectedItem as DataRowView;
            if (row == null)
            {
                _toast.Show(Localization2.UiStrings.eOJ(), false);
                return;
            }
            long runId = Convert.ToInt64(row[Localization2.UiStrings.cfj()]);
            // UserName is read only if the history table has that column; otherwise the prompts
            // are built with an empty label.
            string runLabel = row.Row.Table.Columns.Contains("UserName") ? Convert.ToString(row["UserName"]) : string.Empty;

            if (_confirm != null && !_confirm(
                    Localization2.UiStrings.eOj(),
                    Localization2.UiStrings.eOK() + runLabel + Localization2.UiStrings.eOk() + Environment.NewLine
                    + Localization2.UiStrings.eOL() + Environment.NewLine
                    + Localization2.UiStrings.eOl() + Environment.NewLine
                    + Localization2.UiStrings.eOM() + Environment.NewLine
                    + Localization2.UiStrings.eOm()))
            {
                return;
            }
            if (_requirePin != null && !_requirePin(Localization2.UiStrings.eON() + runLabel + Localization2.UiStrings.EU()))
            {
                return;
            }

            string reason = FormKit.PromptText(Localization2.UiStrings.eOn(), Localization2.UiStrings.eOO());
            // A null reason is treated as the prompt being dismissed and returns silently. Empty
            // or whitespace text gets a toast instead.
            if (reason == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(reason))
            {
                _toast.Show(Localization2.UiStrings.eOo(), false);
                return;
            }

            try
            {
                Classes.ProjectRevenueRecognitionService.PostResult result = _service.CancelRun(runId, _userId, reason);
                // Uses ?. here, so a null message reaches the toast as null instead of throwing.
                _toast.Show(result.Message?.Replace(Environment.NewLine, Localization2.UiStrings.LB()), result.Success);
                if (result.Success)
                {
                    // On success the preview is rebuilt as well as the history, since cancelling a
                    // run can change what each center shows as already recognized.
                    LoadHistory();
                    BuildPreview();
                }
            }
            catch (Exception ex)
            {
                HandleError(ex, Localization2.UiStrings.eOP(), Localization2.UiStrings.eOp());
            }
        }

        /// <summary>
        /// Shared error path: logs under the Accounting category at Error severity with the given
        /// operation name, then shows userMessage as a failure toast. The exception is not
        /// rethrown.
        /// </summary>
        private void HandleError(Exception ex, string operation, string userMessage)
        {
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, operation, Localization2.UiStrings.eOQ(), null, userMessage, null, null, null, MelroliaErrorSeverity.Error);
            _toast.Show(userMessage, false);
        }
    }
}
