/*
 * Two WPF filter controls for report forms: a cost-center combo with an "include sub-centers"
 * check box, and a generic id/name lookup combo that switches to a clickable failure bar. Each is
 * loaded through a Set* method that fills its combo, selects a requested id and raises Changed
 * only for user actions, because a _suppress flag mutes events while loading. The cost-center
 * picker asks MelroliaCostCenterScope, keyed by FormScopeKey, for a locked center; a positive id
 * narrows the list to that subtree and disables the combo. FormScopeKey must therefore be set
 * before SetCenters, which reads the lock at load time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RalveDor.Classes;
using ItemCatalog.Views;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// مرشح مراكز الكلفة (شجرة متعددة المستويات) + خيار «متضمّن الفرعية».
    /// </summary>
    public sealed class CostCenterPicker : Grid
    {
        private readonly ComboBox _combo;
        private readonly CheckBox _children;
        /// <summary>
        /// Holds the loaded centers without the "all" entry, or only the locked subtree, and is the
        /// source SelectedCenterIds searches for descendants.
        /// </summary>
        private IReadOnlyList<ReportCostCenter> _centers;
        /// <summary>
        /// True only inside SetCenters, so programmatic selection and check-box changes made there
        /// do not raise Changed.
        /// </summary>
        private bool _suppress;
        private bool _allowChildren;

        public event Action Changed;

        public CostCenterPicker()
        {
            _centers = new List<ReportCostCenter>();
            _allowChildren = true;
            // The combo takes all remaining width and the check box only what it needs in the
            // second column.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _combo = ReportControlFactory.CreateComboBox();
            _combo.ItemTemplate = ReportControlFactory.CreateDataTemplate(@"<HierarchicalDataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <Border Padding=""4,2"">
    <Border.Style>
      <Style TargetType=""Border"">
        <Style.Triggers>
          <DataTrigger Binding=""{Binding HasChildren}"" Value=""True"">
            <Setter Property=""Background"">
              <Setter.Value>
                <SolidColorBrush Color=""#FFF7F9FC""/>
              </Setter.Value>
            </Setter>
          </DataTrigger>
        </Style.Triggers>
      </Style>
    </Border.Style>
    <TextBlock Text=""{Binding Path}"" TextTrimming=""CharacterEllipsis"" FontSize=""11.5"">
      <TextBlock.Style>
        <Style TargetType=""TextBlock"">
          <Style.Triggers>
            <DataTrigger Binding=""{Binding HasChildren}"" Value=""True"">
              <Setter Property=""FontWeight"" Value=""SemiBold""/>
            </DataTrigger>
          </Style.Triggers>
        </Style>
      </TextBlock.Style>
    </TextBlock>
  </Border>
</HierarchicalDataTemplate>");
            _combo.Resources[SystemColors.HighlightBrushKey] = (System.Windows.Media.Brush)System.Windows.Markup.XamlReader.Parse(
                @"<SolidColorBrush xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" Color=""#EAF2FF""/>");
            // RefreshStates runs first so the check box state matches the new selection; it runs
            // even while suppressed, only OnChanged is muted.
            _combo.SelectionChanged += (s, e) => { RefreshStates(); OnChanged(); };
            AutomationProperties.SetName(_combo, "مركز الكلفة");
            Children.Add(_combo);

            _children = new CheckBox
            {
                Content = "شامل الفرعية (جميع مستويات الشجرة)",
                Foreground = ReportBrushes.TextSoft,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 2, 0),
                ToolTip = "يوسّع المعاينة ليشمل مركز الكلفة المحدّد وكل الفروع تحته حتى آخر مستوى"
            };
            // Both checking and unchecking raise Changed, so listeners see every toggle made by
            // the user.
            _children.Checked += (s, e) => OnChanged();
            _children.Unchecked += (s, e) => OnChanged();
            Grid.SetColumn(_children, 1);
            Children.Add(_children);

            // Sets the check box's enabled state and opacity for the initial, empty selection.
            RefreshStates();
        }

        /// <summary>كل مراكز الكلفة المعروضة (مع «الجميع» في الأعلى).</summary>
        public IReadOnlyList<ReportCostCenter> Centers => _centers;

        /// <summary>مركز الكلفة المحدّد؛ «الجميع» إذا كان الاختيار 0.</summary>
        public ReportCostCenter SelectedCenter
        {
            // A combo item is returned when nothing is locked or its Id is positive, so under a
            // lock an Id-0 "all" item is rejected; with lock 12 and no usable item, a new center
            // for 12 with its looked-up name is returned; otherwise ReportCostCenter.All.
            get
            {
                int locked = MelroliaCostCenterScope.GetLockedCenterId(FormScopeKey);
                var item = _combo.SelectedItem as ReportCostCenter;
                if (item != null && (locked <= 0 || item.Id > 0))
                    return item;
                if (locked > 0)
                    return new ReportCostCenter(locked, string.Empty, MelroliaCostCenterScope.GetCenterName(locked), null);
                return ReportCostCenter.All;
            }
        }

        public string FormScopeKey { get; set; }

        /// <summary>
        /// The selected id is passed through Enforce with the form key, so this can differ from
        /// SelectedCenter.Id; SelectedCenterName handles that mismatch.
        /// </summary>
        public int SelectedCenterId => MelroliaCostCenterScope.Enforce(SelectedCenter.Id, FormScopeKey);

        public string SelectedCenterName
        {
            get
            {
                // Id 0 shows the "all" caption; the selected center's own name is used only when
                // its id equals the enforced id and the name is not blank, else the name is looked
                // up by id.
                int id = SelectedCenterId;
                if (id == 0) return "الجميع";
                return SelectedCenter.Id == id && !string.IsNullOrWhiteSpace(SelectedCenter.Name)
                    ? SelectedCenter.Name
                    : MelroliaCostCenterScope.GetCenterName(id);
            }
        }

        /// <summary>
        /// The check box may stay checked while a center without children is selected; this still
        /// reports false in that case.
        /// </summary>
        public bool IncludeChildren
            => _allowChildren && _children.IsChecked == true && SelectedCenter.HasChildren;

        public bool ChildrenAvailable => _allowChildren && SelectedCenter.HasChildren;

        public ComboBox Combo => _combo;

        public bool AllowIncludeChildren
        {
            get { return _allowChildren; }
            // Not suppressed, so unchecking a checked box here raises Changed through the
            // Unchecked handler.
            set
            {
                _allowChildren = value;
                _children.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                if (!value) _children.IsChecked = false;
            }
        }

        /// <summary>
        /// Uses the enforced id and IncludeChildren, so the list follows both the lock and the
        /// check-box rules.
        /// </summary>
        public IReadOnlyList<int> SelectedCenterIds
            => ReportLookupService.DescendantCenterIds(_centers, SelectedCenterId, IncludeChildren);

        /// <summary>
        /// تحميل مراكز الكلفة.
        /// </summary>
        public void SetCenters(IReadOnlyList<ReportCostCenter> centers, int selectId, bool includeChildren)
        {
            // The finally block resets the flag on every exit, including the early return of the
            // locked branch and any exception.
            _suppress = true;
            try
            {
                int lockedId = MelroliaCostCenterScope.GetLockedCenterId(FormScopeKey);
                // A null list is treated as empty.
                _centers = centers ?? new List<ReportCostCenter>();
                if (lockedId > 0)
                {
                    // The locked id is added explicitly, so the locked center stays in the set
                    // even if the descendant lookup leaves it out.
                    var allowedSubtree = new HashSet<int>(
                        ReportLookupService.DescendantCenterIds(_centers, lockedId, true))
                    {
                        lockedId
                    };
                    // Null entries are dropped, and only the locked center and its descendants
                    // remain; no "all" entry is offered in this branch.
                    var scoped = _centers
                        .Where(c => c != null && allowedSubtree.Contains(c.Id))
                        .ToList();
                    // If the locked center is not among the loaded centers, a single entry is
                    // built from its id and looked-up name so the combo is never empty.
                    if (scoped.Count == 0)
                        scoped.Add(new ReportCostCenter(
                            lockedId,
                            string.Empty,
                            MelroliaCostCenterScope.GetCenterName(lockedId),
                            null));
                    _centers = scoped;

                    _combo.ItemsSource = scoped;
                    // selectId is ignored here; the locked center is selected, or the first scoped
                    // entry if it is missing.
                    _combo.SelectedItem = scoped.FirstOrDefault(c => c.Id == lockedId) ?? scoped[0];
                    _combo.IsEnabled = false;
                    _combo.ToolTip = "الفرع/مركز الكلفة مقيّد حسب صلاحيات المستخدم";
                    // The requested includeChildren is kept only when the feature is allowed and
                    // the locked center actually has children.
                    _children.IsChecked = includeChildren && _allowChildren && SelectedCenter.HasChildren;
                    RefreshStates();
                    return;
                }

                // Re-enables the combo and clears the lock tooltip in case an earlier call locked
                // it.
                _combo.IsEnabled = true;
                _combo.ToolTip = null;
                var list = new List<ReportCostCenter> { ReportCostCenter.All };
                list.AddRange(_centers);
                _combo.ItemsSource = list;
                // An id of 0 or one not in the list falls back to the shared All instance.
                _combo.SelectedItem = list.FirstOrDefault(c => c.Id == selectId) ?? ReportCostCenter.All;
                // Has no children check here; IncludeChildren and RefreshStates hide and disable
                // it for centers without children.
                _children.IsChecked = includeChildren && _allowChildren;
                RefreshStates();
            }
            finally { _suppress = false; }
        }

        /// <summary>الخيار يُفعَّل فقط عندما يكون للمركز المحدّد فروع.</summary>
        private void RefreshStates()
        {
            // The check box is enabled only when the selected center has children, and dimmed to
            // 0.55 otherwise; its checked state is left untouched.
            bool leaf = SelectedCenter.HasChildren;
            _children.IsEnabled = leaf;
            _children.Opacity = leaf ? 1.0 : 0.55;
        }

        private void OnChanged()
        {
            // Drops notifications raised while SetCenters is filling the combo.
            if (_suppress) return;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// مرشّح قائمة منسدلة برمز (id + name) — أصناف/مجموعات/حسابات/بنود/محافظات…
    /// الخيار 0 = «الجميع». واجهة موحّدة للمرشّحات المعتمدة على جدول رموز.
    /// </summary>
    public sealed class ReportLookupPicker : Grid
    {
        private readonly ComboBox _combo;
        private readonly Border _failure;
        private readonly TextBlock _failureText;
        private readonly string _allText;
        /// <summary>
        /// True only inside SetResult, muting selection changes caused by replacing the item list.
        /// </summary>
        private bool _suppress;
        /// <summary>
        /// Set by SetRetrying and cleared by SetResult; while true, clicks on the failure bar raise
        /// nothing.
        /// </summary>
        private bool _busy;

        public event Action Changed;
        public event Action RetryRequested;

        public ReportLookupPicker(string allItemText, string automationName)
        {
            // A blank caption falls back to the Arabic "all" text; others are trimmed.
            _allText = string.IsNullOrWhiteSpace(allItemText) ? "الجميع" : allItemText.Trim();
            _combo = ReportControlFactory.CreateComboBox();
            _combo.ItemTemplate = ReportControlFactory.CreateDataTemplate(@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""><TextBlock Text=""{Binding Name}"" TextTrimming=""CharacterEllipsis""/></DataTemplate>");
            _combo.Resources[SystemColors.HighlightBrushKey] = ReportControlFactory.ParseXaml(
                @"<SolidColorBrush xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" Color=""#EAF2FF""/>");
            _combo.SelectionChanged += (s, e) => OnChanged();
            // Keyboard type-ahead in the combo matches on the item Name.
            TextSearch.SetTextPath(_combo, "Name");
            AutomationProperties.SetName(_combo, automationName ?? string.Empty);
            Children.Add(_combo);

            _failureText = new TextBlock
            {
                FontSize = 11.5,
                Foreground = ReportBrushes.Danger,
                Margin = new Thickness(6, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            var failurePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            failurePanel.Children.Add(ReportGlyphs.Glyph("\uE783", 13, ReportBrushes.Danger));
            failurePanel.Children.Add(_failureText);
            _failure = new Border
            {
                Height = 31,
                CornerRadius = new CornerRadius(8),
                Background = ReportBrushes.DangerSoft,
                BorderBrush = ReportBrushes.DangerBorder,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Visibility = Visibility.Collapsed,
                Child = failurePanel
            };
            // Raises RetryRequested only when no retry is pending, so repeated clicks during a
            // reload do nothing.
            _failure.MouseLeftButtonUp += (s, e) => { if (!_busy) RetryRequested?.Invoke(); };
            AutomationProperties.SetName(_failure, (automationName ?? string.Empty) + " — تعذّر التحميل، اضغط لإعادة المحاولة");
            Children.Add(_failure);
            // Starts with an empty result: a combo holding only the "all" item and a hidden
            // failure bar.
            SetResult(ReportLookupResult.Empty, 0);
        }

        public ComboBox Combo => _combo;
        public IReadOnlyList<ReportLookupItem> Items => _result.Items;
        public bool IsFailed => _result.IsFailed;
        /// <summary>
        /// A failed load does not count as empty, so callers can tell "no rows" from "could not
        /// load".
        /// </summary>
        public bool IsEmpty => !_result.IsFailed && _result.Items.Count == 0;
        public string Error => _result.Error ?? string.Empty;
        public string Reason => _result.Reason ?? string.Empty;
        /// <summary>
        /// The initializer runs before the constructor body, so _result is never null, even before
        /// the constructor's SetResult call.
        /// </summary>
        private ReportLookupResult _result = ReportLookupResult.Empty;

        /// <summary>الصنف المختار (المعرّف 0 = «الجميع»).</summary>
        public ReportLookupItem SelectedItem => _combo.SelectedItem as ReportLookupItem;

        /// <summary>
        /// No selection counts as 0, the same as the "all" item.
        /// </summary>
        public int SelectedId => SelectedItem?.Id ?? 0;
        /// <summary>
        /// Empty for the "all" item, so callers get a name only for a real selection.
        /// </summary>
        public string SelectedName => SelectedItem != null && SelectedItem.Id > 0 ? SelectedItem.Name : string.Empty;

        /// <summary>
        /// تحميل نتيجة جلب تعرض «الجميع» دوماً، أو حالة فشل قابلة للنقر للإعادة.
        /// </summary>
        public void SetResult(ReportLookupResult result, int selectId)
        {
            _suppress = true;
            try
            {
                // Clears the busy flag so a new failure can be retried again.
                _busy = false;
                _result = result ?? ReportLookupResult.Empty;
                // The Id-0 "all" item is always first, even when the load failed.
                var list = new List<ReportLookupItem> { new ReportLookupItem(0, _allText, string.Empty) };
                list.AddRange(_result.Items);
                _combo.ItemsSource = list;
                // selectId 0 or less, or not found (say 7 when no item has Id 7), selects the
                // "all" item.
                _combo.SelectedItem = (selectId > 0 ? list.FirstOrDefault(c => c.Id == selectId) : null) ?? list[0];
                // Restores the text and hand cursor that SetRetrying may have replaced.
                _failureText.Text = "تعذّر التحميل — اضغط لإعادة المحاولة";
                _failure.Cursor = System.Windows.Input.Cursors.Hand;
                // For a failure the tooltip shows Error, then Reason on its own line if not empty,
                // then the retry prompt.
                _failure.ToolTip = IsFailed
                    ? Error + (Reason.Length > 0 ? Environment.NewLine + Reason : string.Empty) + Environment.NewLine + "اضغط لإعادة التحميل"
                    : null;
                // The failure bar and the combo are shown alternately, never both.
                _failure.Visibility = IsFailed ? Visibility.Visible : Visibility.Collapsed;
                _combo.Visibility = IsFailed ? Visibility.Collapsed : Visibility.Visible;
            }
            finally { _suppress = false; }
        }

        /// <summary>
        /// يعرض نص إعادة التحميل على شريط الفشل بينما تُعاد عملية الجلب.
        /// </summary>
        public void SetRetrying()
        {
            // Changes only the bar's text, cursor and busy flag; the bar stays visible until
            // SetResult brings the next result.
            _busy = true;
            _failureText.Text = "جارٍ إعادة تحميل المرشح…";
            _failure.Cursor = System.Windows.Input.Cursors.Wait;
        }

        private void OnChanged()
        {
            if (_suppress) return;
            Changed?.Invoke();
        }
    }
}
