/*
 * A right-to-left WPF panel for recording a fair-value valuation of an investment property. The
 * user picks a property and a date, sees its cost, accumulated depreciation plus impairment and
 * carrying amount, then enters a fair value with its approach, hierarchy level and disclosure
 * inputs, and saves it through InvestmentPropertyService. BuildLayout creates every control once
 * and keeps the live ones in fields. A property selection runs UpdateSummary, which may prefill
 * the fair value from the asset's last valuation, and any fair-value edit runs UpdateSurplus,
 * which shows fair value minus carrying amount and the percentage. Saving checks permission and
 * inputs, builds a valuation from the form and the selected item, records it and raises
 * ValuationSaved; closing only raises CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppClasses.Assets;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Permission;

namespace RalveDor.AppForms.Assets
{
    /// <summary>
    /// The control never removes itself; a host listens to CloseRequested and ValuationSaved and
    /// decides what happens next.
    /// </summary>
    public sealed class InvestmentPropertyValuationWpfSurface : UserControl
    {
        /// <summary>
        /// Source of the property list and the sink for saved valuations; the constructor falls
        /// back to an instance built with a null argument when none is passed.
        /// </summary>
        private readonly InvestmentPropertyService _service;
        /// <summary>
        /// Always positive after construction, because the constructor forces any resolved value of
        /// zero or below to 1.
        /// </summary>
        private readonly int _currentUserId;
        /// <summary>
        /// Shared with the combo as its ItemsSource; ReloadProperties replaces both the list and
        /// the binding together so SelectProperty searches the same items the combo shows.
        /// </summary>
        private List<InvestmentPropertyItem> _properties;

        // اختيار
        private ComboBox _cboProperty;
        private DatePicker _dpValuationDate;

        // تقييم
        private TextBox _txtFairValue;
        /// <summary>
        /// Remembers the exact text this control wrote into the fair-value box from an asset's last
        /// valuation, so a later property change can tell its own prefill apart from a value the
        /// user typed. Null means the current text was not prefilled.
        /// </summary>
        private string _autoFilledFairValue;
        private TextBox _txtValuerName;
        private CheckBox _chkIndependent;
        private ComboBox _cboApproach;
        private ComboBox _cboHierarchy;
        private TextBox _txtInputs;
        private TextBox _txtUnobservable;
        private TextBox _txtSensitivity;
        private TextBox _txtCapRate;
        private TextBox _txtNotes;

        // بطاقات المعلومات
        private TextBlock _lblCost;
        private TextBlock _lblAccumDep;
        private TextBlock _lblCarryingAmount;
        /// <summary>
        /// Shows fair value minus carrying amount with a sign; its colour is switched by
        /// UpdateSurplus, overriding the brush given when the card was built.
        /// </summary>
        private TextBlock _lblSurplusBadge;
        private TextBlock _lblSurplusExplain;

        /// <summary>
        /// Raised only after RecordValuation returns without throwing, once SavedValuationId and
        /// IsSaved are set.
        /// </summary>
        public event EventHandler ValuationSaved;
        /// <summary>
        /// Raised by both close buttons; nothing else happens on close.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Becomes true on the first successful save and is never set back, not even by ResetForm.
        /// </summary>
        public bool IsSaved { get; private set; }
        /// <summary>
        /// Holds the id returned by the most recent successful save; a failed save leaves the
        /// previous value in place.
        /// </summary>
        public long SavedValuationId { get; private set; }

        /// <summary>
        /// Every argument is optional so the control can be created with no setup. The preselected
        /// asset wins over the default first item.
        /// </summary>
        public InvestmentPropertyValuationWpfSurface(
            InvestmentPropertyService service = null,
            List<InvestmentPropertyItem> properties = null,
            int currentUserId = 0,
            int? preselectedAssetId = null)
        {
            // The service is needed before the next line, which may load the property list from
            // it.
            _service = service ?? new InvestmentPropertyService(null);
            _properties = properties ?? _service.GetInvestmentProperties();
            // User id resolution order: a positive argument, then the logged-in user, then the
            // stored setting. For example, passing 0 with a logged-in user of id 7 gives 7.
            _currentUserId = currentUserId > 0
                ? currentUserId
                : (Auth.CurrentUser?.UserID ?? global::App.AppSettings2.Default.CurrentUserID);
            // Last resort so saved valuations always carry a positive user id.
            if (_currentUserId <= 0) _currentUserId = 1;

            // Set before BuildLayout so all child panels inherit right-to-left flow; docking and
            // margins below are mirrored by it.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            // Must run before any selection change, because the selection handler reads the combo
            // and labels that BuildLayout assigns.
            BuildLayout();

            // Setting the selection here fires SelectionChanged, which fills the summary cards. If
            // the preselected id is not in the list, SelectProperty changes nothing and the combo
            // stays empty; it does not fall back to the first item.
            if (preselectedAssetId.HasValue && preselectedAssetId.Value > 0)
                SelectProperty(preselectedAssetId.Value);
            else if (_properties.Count > 0)
                _cboProperty.SelectedIndex = 0;
        }

        /// <summary>
        /// Reloads from the service, not from the list passed to the constructor, and rebinds the
        /// combo.
        /// </summary>
        public void ReloadProperties(int? selectAssetId = null)
        {
            _properties = _service.GetInvestmentProperties();
            // Rebinding to the new list is needed so the combo shows and selects the freshly
            // loaded items.
            _cboProperty.ItemsSource = _properties;
            // An explicit id is selected when found. Otherwise the first item is chosen only if
            // the combo has no selection, so an existing selection is not overwritten.
            if (selectAssetId.HasValue && selectAssetId.Value > 0)
                SelectProperty(selectAssetId.Value);
            else if (_properties.Count > 0 && _cboProperty.SelectedIndex < 0)
                _cboProperty.SelectedIndex = 0;
        }

        /// <summary>
        /// Finds the item by AssetId and selects it, which triggers UpdateSummary through
        /// SelectionChanged. An empty list or an unknown id leaves the selection as it was.
        /// </summary>
        public void SelectProperty(int assetId)
        {
            if (_properties == null || _properties.Count == 0) return;
            // Matching is on AssetId only; if ids repeat, the first matching item is selected.
            var item = _properties.FirstOrDefault(p => p.AssetId == assetId);
            if (item != null)
                _cboProperty.SelectedItem = item;
        }

        /// <summary>
        /// Builds the whole visual tree in code inside a vertical-only ScrollViewer. It assigns the
        /// input and label fields the handlers depend on, and wires each button and change handler
        /// as it goes.
        /// </summary>
        private void BuildLayout()
        {
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0)
            };

            // MaxWidth keeps very wide windows from stretching the form fields beyond 1400 units.
            var root = new Grid
            {
                Margin = new Thickness(16),
                MaxWidth = 1400,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Five auto-height rows in order: header, info bar, summary card, valuation form and
            // bottom buttons. The Grid.SetRow calls below use these indexes 0 to 4.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // info
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // summary
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // valuation form
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // bottom

            // ─── رأس ───
            var headerCard = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var headerGrid = new DockPanel();

            // The header's save, cancel and close buttons share their click handlers with the
            // bottom row's buttons, so either set behaves the same.
            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var btnSave = FormKit.ActionButton(
                Localization2.UiStrings.InvFairValueSaveButton, FormKit.PrimaryBrush(), Brushes.White, 180);
            btnSave.Click += BtnSave_Click;
            actionsPanel.Children.Add(btnSave);

            var btnCancel = FormKit.OutlineActionButton(Localization2.UiStrings.InvFairValueCancelButton, 120);
            btnCancel.Margin = new Thickness(8, 0, 0, 0);
            btnCancel.Click += BtnCancel_Click;
            actionsPanel.Children.Add(btnCancel);

            var btnClose = FormKit.OutlineActionButton(Localization2.UiStrings.InvFairValueCloseButton, 130);
            btnClose.Margin = new Thickness(8, 0, 0, 0);
            btnClose.Click += BtnClose_Click;
            actionsPanel.Children.Add(btnClose);
            // Docked to the logical left; under RightToLeft flow that side is mirrored. The title
            // panel, added last, takes the remaining space because a DockPanel fills with its last
            // child.
            DockPanel.SetDock(actionsPanel, Dock.Left);
            headerGrid.Children.Add(actionsPanel);

            var titlePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titlePanel.Children.Add(new TextBlock
            {
                Text = Localization2.UiStrings.InvValuationPageTitle,
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush()
            });
            titlePanel.Children.Add(new TextBlock
            {
                Text = Localization2.UiStrings.InvValuationPageSubtitle,
                FontSize = 12.5,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(0, 4, 0, 0)
            });
            headerGrid.Children.Add(titlePanel);

            headerCard.Child = headerGrid;
            Grid.SetRow(headerCard, 0);
            root.Children.Add(headerCard);

            // ─── شريط معلومات ───
            var infoBar = FormKit.InfoBar(new TextBlock
            {
                Text = Localization2.UiStrings.InvValuationMethodHintDuplicate,
                FontSize = 12,
                LineHeight = 19
            });
            // The hint bar sits in row 1, between the header and the summary card.
            infoBar.Margin = new Thickness(0, 0, 0, 14);
            Grid.SetRow(infoBar, 1);
            root.Children.Add(infoBar);

            // ─── 1. العقار والملخص ───
            var summaryCard = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 16, 18, 16),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var summaryPanel = new StackPanel();

            var selectorGrid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            selectorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            selectorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            selectorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var propextPanel = new StackPanel();
            propextPanel.Children.Add(Label(Localization2.UiStrings.InvSelectProperty));
            // The combo shows AssetDisplay and exposes AssetId as SelectedValue. UpdateSummary and
            // BtnSave_Click read SelectedItem as an InvestmentPropertyItem.
            _cboProperty = new ComboBox
            {
                ItemsSource = _properties,
                DisplayMemberPath = nameof(InvestmentPropertyItem.AssetDisplay),
                SelectedValuePath = nameof(InvestmentPropertyItem.AssetId),
                Height = 36,
                FontFamily = FormKit.UiFont(),
                FontSize = 13
            };
            // Attached after ItemsSource is set and before any selection is made, so the first
            // selection made by the constructor does reach UpdateSummary.
            _cboProperty.SelectionChanged += CboProperty_SelectionChanged;
            propextPanel.Children.Add(_cboProperty);
            Grid.SetColumn(propextPanel, 0);
            selectorGrid.Children.Add(propextPanel);

            var datePanel = new StackPanel();
            datePanel.Children.Add(Label(Localization2.UiStrings.InvValuationDate));
            // Starts at the fiscal-year default document date with the time part dropped;
            // ResetForm and the save fallback use the same default.
            _dpValuationDate = new DatePicker
            {
                SelectedDate = MelroliaFiscalYearContext.GetDefaultDocumentDate().Date,
                Height = 36,
                FontFamily = FormKit.UiFont(),
                FontSize = 13
            };
            datePanel.Children.Add(_dpValuationDate);
            Grid.SetColumn(datePanel, 2);
            selectorGrid.Children.Add(datePanel);

            summaryPanel.Children.Add(selectorGrid);

            // بطاقات المعلومات
            var infoCardsGrid = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            // Four equal star columns, one per summary card, matching the column indexes 0 to 3
            // passed to SummaryCard.
            for (int i = 0; i < 4; i++)
                infoCardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Each call builds one card and hands back its value TextBlock through out, which is
            // how the label fields get assigned. Cards without a value brush use the normal text
            // brush.
            SummaryCard(infoCardsGrid, 0, Localization2.UiStrings.InvCost,
                Localization2.UiStrings.InvCurrentCarryingBasis,
                Localization2.UiStrings.InvCostUnit,
                new SolidColorBrush(Color.FromRgb(239, 246, 255)), out _lblCost);
            SummaryCard(infoCardsGrid, 1, Localization2.UiStrings.InvAccumulatedDepreciation,
                Localization2.UiStrings.InvHistoricalDepreciation,
                Localization2.UiStrings.InvAccumulatedDepreciationUnit,
                new SolidColorBrush(Color.FromRgb(254, 242, 242)), out _lblAccumDep, FormKit.DangerBrush());
            SummaryCard(infoCardsGrid, 2, Localization2.UiStrings.InvCarryingValue,
                Localization2.UiStrings.InvCarryingValueBasis,
                Localization2.UiStrings.InvCarryingValueUnit,
                new SolidColorBrush(Color.FromRgb(240, 253, 244)), out _lblCarryingAmount, FormKit.SuccessBrush());
            SummaryCard(infoCardsGrid, 3, Localization2.UiStrings.InvFairValueSurplusDeficit,
                Localization2.UiStrings.InvEstimatedByDisclosedInput,
                Localization2.UiStrings.InvSurplusDeficitUnit,
                new SolidColorBrush(Color.FromRgb(254, 243, 199)), out _lblSurplusBadge, FormKit.PrimaryBrush());

            summaryPanel.Children.Add(infoCardsGrid);

            // Holds the longer surplus or deficit sentence under the cards; UpdateSurplus fills
            // its text and colour.
            _lblSurplusExplain = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = FormKit.SuccessBrush(),
                Margin = new Thickness(4, 6, 4, 0)
            };
            summaryPanel.Children.Add(_lblSurplusExplain);

            summaryCard.Child = summaryPanel;
            Grid.SetRow(summaryCard, 2);
            root.Children.Add(summaryCard);

            // ─── 2. نموذج التقييم ───
            var estCard = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 18, 20, 18),
                Margin = new Thickness(0, 0, 0, 16)
            };
            var estGrid = new Grid();
            estGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            estGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            estGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // العمود الأيسر
            var leftCol = new StackPanel();
            leftCol.Children.Add(Label(Localization2.UiStrings.InvFairValue));
            // The initial text is set inside the initializer, before TextChanged is attached on
            // the next statement, so building the box does not run UpdateSurplus.
            _txtFairValue = new TextBox
            {
                Height = 36,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Text = Localization2.UiStrings.InvZeroRiyal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
                FontFamily = FormKit.UiFont()
            };
            // Every edit, including text set from code by UpdateSummary and ResetForm, recomputes
            // the surplus display.
            _txtFairValue.TextChanged += TxtFairValue_Changed;
            leftCol.Children.Add(_txtFairValue);

            leftCol.Children.Add(Label(Localization2.UiStrings.InvValuationApproach));
            _cboApproach = new ComboBox
            {
                Height = 36,
                Margin = new Thickness(0, 0, 0, 14),
                FontFamily = FormKit.UiFont(),
                FontSize = 13
            };
            // The Tag holds the approach value that gets saved, while Content is only the
            // displayed text; the first item is preselected and is also the save fallback.
            _cboApproach.Items.Add(new ComboBoxItem
            {
                Content = Localization2.UiStrings.InvValuationApproachDuplicate,
                Tag = Localization2.UiStrings.ValuationApproachIncome,
                IsSelected = true
            });
            _cboApproach.Items.Add(new ComboBoxItem
            {
                Content = Localization2.UiStrings.InvValuationApproachMarket,
                Tag = Localization2.UiStrings.ValuationApproachMarket
            });
            _cboApproach.Items.Add(new ComboBoxItem
            {
                Content = Localization2.UiStrings.InvValuationApproachCost,
                Tag = Localization2.UiStrings.ValuationApproachCost
            });
            leftCol.Children.Add(_cboApproach);

            leftCol.Children.Add(Label(Localization2.UiStrings.InvCapRate));
            // Free text; on save it is parsed as a decimal and stored as null when it does not
            // parse.
            _txtCapRate = new TextBox
            {
                Height = 34,
                Text = Localization2.UiStrings.InvCapRateDefault,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
                FontFamily = FormKit.UiFont()
            };
            leftCol.Children.Add(_txtCapRate);

            leftCol.Children.Add(Label(Localization2.UiStrings.InvUnobservableInputs));
            _txtUnobservable = new TextBox
            {
                Height = 34,
                Text = Localization2.UiStrings.InvUnobservableInputsDefault,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
                FontFamily = FormKit.UiFont()
            };
            leftCol.Children.Add(_txtUnobservable);

            Grid.SetColumn(leftCol, 0);
            estGrid.Children.Add(leftCol);

            // العمود الأيمن
            var rightCol = new StackPanel();
            rightCol.Children.Add(Label(Localization2.UiStrings.InvValuer));
            _txtValuerName = new TextBox
            {
                Height = 36,
                Text = Localization2.UiStrings.InvInternalAssessment,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
                FontFamily = FormKit.UiFont()
            };
            rightCol.Children.Add(_txtValuerName);

            var indepCheckPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            // Starts checked; ResetForm checks it again, and only an explicit true counts as
            // independent when saving.
            _chkIndependent = new CheckBox
            {
                Content = Localization2.UiStrings.InvIndependent,
                IsChecked = true,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Foreground = FormKit.TextBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = FormKit.UiFont()
            };
            indepCheckPanel.Children.Add(_chkIndependent);
            rightCol.Children.Add(indepCheckPanel);

            rightCol.Children.Add(Label(Localization2.UiStrings.InvHierarchyLevel));
            _cboHierarchy = new ComboBox
            {
                Height = 36,
                Margin = new Thickness(0, 0, 0, 14),
                FontFamily = FormKit.UiFont(),
                FontSize = 13
            };
            // Tags are ValuationHierarchyLevel values read back on save. Level 3 is listed first
            // and preselected, and it is also the fallback when no tag is found.
            _cboHierarchy.Items.Add(new ComboBoxItem
            {
                Content = Localization2.UiStrings.InvHierarchyLevel3,
                Tag = ValuationHierarchyLevel.Level3,
                IsSelected = true
            });
            _cboHierarchy.Items.Add(new ComboBoxItem
            {
                Content = Localization2.UiStrings.InvHierarchyLevel2,
                Tag = ValuationHierarchyLevel.Level2
            });
            _cboHierarchy.Items.Add(new ComboBoxItem
            {
                Content = Localization2.UiStrings.InvHierarchyLevel1,
                Tag = ValuationHierarchyLevel.Level1
            });
            rightCol.Children.Add(_cboHierarchy);

            rightCol.Children.Add(Label(Localization2.UiStrings.InvSignificantInputs));
            _txtInputs = new TextBox
            {
                Height = 34,
                Text = Localization2.UiStrings.InvSignificantInputsDefault,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
                FontFamily = FormKit.UiFont()
            };
            rightCol.Children.Add(_txtInputs);

            Grid.SetColumn(rightCol, 2);
            estGrid.Children.Add(rightCol);

            // حساسية + ملاحظات
            var notesPanel = new Grid();
            // Three rows: the two-column field grid, then sensitivity, then notes.
            notesPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            notesPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            notesPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The two-column grid is placed inside the notes grid, which then becomes the whole
            // content of the valuation card.
            Grid.SetRow(estGrid, 0);
            notesPanel.Children.Add(estGrid);

            var sensPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 12) };
            sensPanel.Children.Add(Label(Localization2.UiStrings.InvSensitivityAnalysis));
            _txtSensitivity = new TextBox
            {
                Height = 36,
                Text = Localization2.UiStrings.InvSensitivityAnalysisDefault,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontFamily = FormKit.UiFont()
            };
            sensPanel.Children.Add(_txtSensitivity);
            Grid.SetRow(sensPanel, 1);
            notesPanel.Children.Add(sensPanel);

            var notesOuterPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            notesOuterPanel.Children.Add(Label(Localization2.UiStrings.InvValuationNotes));
            _txtNotes = new TextBox
            {
                Height = 44,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                FontFamily = FormKit.UiFont()
            };
            notesOuterPanel.Children.Add(_txtNotes);
            Grid.SetRow(notesOuterPanel, 2);
            notesPanel.Children.Add(notesOuterPanel);

            estCard.Child = notesPanel;
            Grid.SetRow(estCard, 3);
            root.Children.Add(estCard);

            // ─── 3. الأزرار السفلية ───
            var bottomCard = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 12, 18, 12)
            };
            var bottomGrid = new DockPanel();

            // Docked right so this row's buttons sit on the side opposite the header's actions;
            // RightToLeft flow mirrors both.
            var rightBtnPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // A second save button with wider text; it runs the same BtnSave_Click as the header
            // button.
            var btnSave2 = FormKit.ActionButton(
                Localization2.UiStrings.InvSaveValuationAsHistory, FormKit.PrimaryBrush(), Brushes.White, 220);
            btnSave2.Click += BtnSave_Click;
            rightBtnPanel.Children.Add(btnSave2);

            var btnCancel2 = FormKit.OutlineActionButton(Localization2.UiStrings.InvFairValueCancelButton, 120);
            btnCancel2.Margin = new Thickness(10, 0, 0, 0);
            btnCancel2.Click += BtnCancel_Click;
            rightBtnPanel.Children.Add(btnCancel2);

            var btnClose2 = FormKit.OutlineActionButton(Localization2.UiStrings.InvBackToCarryingList, 170);
            btnClose2.Margin = new Thickness(10, 0, 0, 0);
            btnClose2.Click += BtnClose_Click;
            rightBtnPanel.Children.Add(btnClose2);

            DockPanel.SetDock(rightBtnPanel, Dock.Right);
            bottomGrid.Children.Add(rightBtnPanel);

            bottomCard.Child = bottomGrid;
            Grid.SetRow(bottomCard, 4);
            root.Children.Add(bottomCard);

            scroll.Content = root;
            Content = scroll;
        }

        /// <summary>
        /// Shared caption style for every field label, with a small bottom margin above its input.
        /// </summary>
        private static TextBlock Label(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12.5,
                Foreground = FormKit.TextBrush(),
                Margin = new Thickness(0, 0, 0, 5)
            };
        }

        /// <summary>
        /// Builds one coloured card in the given grid column and returns the bold value line
        /// through valueLabel so callers can update it later.
        /// </summary>
        private static void SummaryCard(Grid grid, int col, string title, string sub, string unit,
            Brush background, out TextBlock valueLabel, Brush valueColor = null)
        {
            // Outer cards get no outer margin and inner cards get 5 on each side. With columns 0
            // to 3 this leaves a 10-unit gap between neighbouring cards and flush edges.
            var card = new Border
            {
                Background = background,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(col == 0 ? 0 : 5, 0, col == 3 ? 0 : 5, 0)
            };
            var cardPanel = new StackPanel();
            var topPanel = new DockPanel();
            // The unit is docked to the logical right and the title fills the rest of the top
            // line.
            var unitLabel = new TextBlock
            {
                Text = unit,
                FontSize = 14,
                Margin = new Thickness(0, 0, 6, 0)
            };
            DockPanel.SetDock(unitLabel, Dock.Right);
            topPanel.Children.Add(unitLabel);
            var titleLabel = new TextBlock
            {
                Text = title,
                FontSize = 11.5,
                Foreground = FormKit.MutedBrush(),
                FontWeight = FontWeights.SemiBold
            };
            topPanel.Children.Add(titleLabel);
            cardPanel.Children.Add(topPanel);

            // Placeholder shown until UpdateSummary or UpdateSurplus writes a real value.
            valueLabel = new TextBlock
            {
                Text = "0.00",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = valueColor ?? FormKit.TextBrush(),
                Margin = new Thickness(0, 6, 0, 2)
            };
            cardPanel.Children.Add(valueLabel);

            var subLabel = new TextBlock
            {
                Text = sub,
                FontSize = 10.5,
                Foreground = FormKit.MutedBrush()
            };
            cardPanel.Children.Add(subLabel);

            card.Child = cardPanel;
            Grid.SetColumn(card, col);
            grid.Children.Add(card);
        }

        // ─── اختيار ───
        private void CboProperty_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // All summary and surplus updates on a property change go through UpdateSummary.
            UpdateSummary();
        }

        /// <summary>
        /// Fills the three cost cards from the selected item, manages the fair-value prefill, then
        /// refreshes the surplus. With no selection the cards keep their old text and only the
        /// surplus is recomputed, against a carrying amount of zero.
        /// </summary>
        private void UpdateSummary()
        {
            var selected = _cboProperty.SelectedItem as InvestmentPropertyItem;
            if (selected != null)
            {
                // N2 with the invariant culture gives comma thousands and two decimals; for
                // example, 1234567.5 becomes "1,234,567.50" followed by the currency suffix.
                _lblCost.Text = selected.Cost.ToString("N2", CultureInfo.InvariantCulture) + Localization2.UiStrings.InvSar;
                // This card shows accumulated depreciation and impairment added together; for
                // example, 200000 and 50000 show as "250,000.00".
                _lblAccumDep.Text = (selected.AccumulatedDepreciation + selected.Impairment)
                    .ToString("N2", CultureInfo.InvariantCulture) + Localization2.UiStrings.InvSar;
                _lblCarryingAmount.Text = selected.CarryingAmount.ToString("N2", CultureInfo.InvariantCulture) + Localization2.UiStrings.InvSar;

                // تعبئة تلقائية للقيمة العادلة من آخر تقييم إن وجدت
                decimal inputFv;
                // If the box still holds exactly what the previous property prefilled, it is
                // cleared to the zero text so the old asset's value does not carry over. Text the
                // user edited does not match and is kept.
                if (_autoFilledFairValue != null && _txtFairValue.Text == _autoFilledFairValue)
                    _txtFairValue.Text = Localization2.UiStrings.InvZeroRiyal;
                // The marker is cleared on every selection so it only ever describes a prefill for
                // the current property.
                _autoFilledFairValue = null;
                // The box is prefilled only when the asset has a positive last fair value and the
                // box text parses to zero. This parse uses the current culture and default styles,
                // while UpdateSurplus and the save use the invariant culture with
                // NumberStyles.Any.
                if (selected.LastFairValue > 0 && decimal.TryParse(_txtFairValue.Text, out inputFv) && inputFv == 0)
                {
                    // Example: an asset whose last fair value is 1500000 fills the box with
                    // "1500000.00" and records that text as the marker; switching to an asset with
                    // no last value then clears it again through the check above.
                    _txtFairValue.Text = selected.LastFairValue.ToString("F2", CultureInfo.InvariantCulture);
                    _autoFilledFairValue = _txtFairValue.Text;
                }
            }
            // Called even when the text did not change, so the surplus always reflects the newly
            // selected carrying amount.
            UpdateSurplus();
        }

        // ─── حساب الفائض/العجز التلقائي ───
        private void TxtFairValue_Changed(object sender, TextChangedEventArgs e)
        {
            UpdateSurplus();
        }

        /// <summary>
        /// Recomputes fair value minus carrying amount and the percentage of carrying amount, then
        /// updates the badge and the sentence. It runs on every keystroke and on selection changes.
        /// </summary>
        private void UpdateSurplus()
        {
            var selected = _cboProperty.SelectedItem as InvestmentPropertyItem;
            // With no selection the carrying amount is taken as zero, so the whole entered fair
            // value shows as surplus.
            decimal carrying = selected != null ? selected.CarryingAmount : 0;
            decimal inputFv;
            // The return value is ignored: text that does not parse leaves inputFv at zero.
            // NumberStyles.Any also accepts thousands separators, signs and parentheses, so
            // "1,000,000" parses as 1000000.
            decimal.TryParse(_txtFairValue.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out inputFv);

            // Example: fair value 1000000 against carrying 800000 gives 200000, and the next line
            // gives 25 percent.
            decimal surplusDeficit = inputFv - carrying;
            // The percentage is zero whenever the carrying amount is zero or negative, which
            // avoids dividing by zero.
            decimal pct = carrying > 0 ? (surplusDeficit / carrying) * 100m : 0;

            if (_lblSurplusBadge != null)
            {
                // A result of exactly zero counts as surplus and gets a "+" sign and the success
                // colour; negatives already carry their own minus sign from formatting.
                _lblSurplusBadge.Text = surplusDeficit >= 0
                    ? "+" + surplusDeficit.ToString("N2", CultureInfo.InvariantCulture) + Localization2.UiStrings.InvSar
                    : surplusDeficit.ToString("N2", CultureInfo.InvariantCulture) + Localization2.UiStrings.InvSar;
                _lblSurplusBadge.Foreground = surplusDeficit >= 0 ? FormKit.SuccessBrush() : FormKit.DangerBrush();
            }

            if (_lblSurplusExplain != null)
            {
                // Both localized formats receive the signed amount as argument 0 and the
                // percentage as argument 1, formatted with the invariant culture.
                if (surplusDeficit >= 0)
                {
                    _lblSurplusExplain.Text = string.Format(CultureInfo.InvariantCulture, Localization2.UiStrings.InvSurplusExplain, surplusDeficit, pct);
                    _lblSurplusExplain.Foreground = FormKit.SuccessBrush();
                }
                else
                {
                    _lblSurplusExplain.Text = string.Format(CultureInfo.InvariantCulture, Localization2.UiStrings.InvDeficitExplain, surplusDeficit, pct);
                    _lblSurplusExplain.Foreground = FormKit.DangerBrush();
                }
            }
        }

        /// <summary>
        /// Puts every input back to its default except the property selection, and recomputes the
        /// surplus. It is used by both cancel buttons and is public so a host can clear the form,
        /// for example after a save.
        /// </summary>
        public void ResetForm()
        {
            // Writing the text fires TextChanged; the explicit UpdateSurplus at the end still
            // covers the case where the text was already the zero text and no change event fired.
            _txtFairValue.Text = Localization2.UiStrings.InvZeroRiyal;
            _txtValuerName.Text = Localization2.UiStrings.InvInternalAssessment;
            _chkIndependent.IsChecked = true;
            _cboApproach.SelectedIndex = 0;
            _cboHierarchy.SelectedIndex = 0;
            _txtInputs.Text = Localization2.UiStrings.InvSignificantInputsDefault;
            _txtCapRate.Text = Localization2.UiStrings.InvCapRateDefault;
            _txtUnobservable.Text = Localization2.UiStrings.InvUnobservableInputsDefault;
            _txtSensitivity.Text = Localization2.UiStrings.InvSensitivityAnalysisDefault;
            _txtNotes.Text = string.Empty;
            _dpValuationDate.SelectedDate = MelroliaFiscalYearContext.GetDefaultDocumentDate().Date;
            // Brings the badge and sentence in line with the reset fair value and the current
            // property's carrying amount.
            UpdateSurplus();
        }

        // ─── حفظ ───
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The permission check runs only when a database is applied and a user is logged in;
            // otherwise saving continues without it. If EnsureAllowed reports not allowed, the
            // method returns before any validation or save.
            if (DatabaseAccess.IsDatabaseApplied && Auth.CurrentUser != null
                && !PermissionUI.EnsureAllowed(PermissionService.For(Localization2.UiStrings.InvestmentPropertiesPermissionKey),
                    p => (p.CanAdd || p.CanEdit) && !p.RequireSupervisorEdit, p => p.CanAdd || p.CanEdit || p.RequireSupervisorEdit,
                    Localization2.UiStrings.InvValuationSaveDeniedMessage, Localization2.UiStrings.InvValuationSaveDeniedTitle, null, null))
                return;

            // Checks run in order (property, fair value, valuer) and each failure shows one
            // warning and stops, so only the first problem is reported.
            var selected = _cboProperty.SelectedItem as InvestmentPropertyItem;
            if (selected == null)
            {
                MessageBox.Show(Localization2.UiStrings.InvSelectPropertyRequired, Localization2.UiStrings.InvWarningTitle,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            decimal inputFv;
            // The fair value must parse under the invariant culture and be strictly positive;
            // zero, a negative amount or non-numeric text is rejected.
            if (!decimal.TryParse(_txtFairValue.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out inputFv) || inputFv <= 0)
            {
                MessageBox.Show(Localization2.UiStrings.InvFairValueInvalid, Localization2.UiStrings.InvWarningTitle,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The valuer name is trimmed before the blank check and stored trimmed.
            string valuerName = _txtValuerName.Text.Trim();
            if (string.IsNullOrWhiteSpace(valuerName))
            {
                MessageBox.Show(Localization2.UiStrings.InvValuerNameRequired, Localization2.UiStrings.InvWarningTitle,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A missing selection or missing Tag falls back to the income approach, the same value
            // as the first combo item.
            string approach = (_cboApproach.SelectedItem as ComboBoxItem)?.Tag as string ?? Localization2.UiStrings.ValuationApproachIncome;
            var tagObj = (_cboHierarchy.SelectedItem as ComboBoxItem)?.Tag;
            // Any Tag that is not a ValuationHierarchyLevel falls back to Level 3, the first and
            // default item.
            var level = tagObj is ValuationHierarchyLevel ? (ValuationHierarchyLevel)tagObj : ValuationHierarchyLevel.Level3;
            // An empty or non-numeric cap rate is stored as null rather than blocking the save.
            decimal? capRate = null;
            decimal capRateVal;
            if (decimal.TryParse(_txtCapRate.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out capRateVal))
                capRate = capRateVal;

            // Cost, depreciation, impairment and carrying amount come from the selected item as it
            // was loaded into the list, not from a fresh read. Text inputs are trimmed, and the
            // valuation date falls back to the fiscal-year default when the picker is empty.
            var valuation = new InvestmentPropertyValuation
            {
                AssetId = selected.AssetId,
                AssetCode = selected.AssetCode,
                AssetName = selected.AssetName,
                ValuationDate = _dpValuationDate.SelectedDate ?? MelroliaFiscalYearContext.GetDefaultDocumentDate().Date,
                FairValue = inputFv,
                Cost = selected.Cost,
                AccumulatedDepreciation = selected.AccumulatedDepreciation,
                Impairment = selected.Impairment,
                CarryingAmount = selected.CarryingAmount,
                ValuerName = valuerName,
                IsIndependentValuer = _chkIndependent.IsChecked == true,
                ValuationApproach = approach,
                HierarchyLevel = level,
                SignificantInputs = _txtInputs.Text.Trim(),
                UnobservableInputs = _txtUnobservable.Text.Trim(),
                SensitivityAnalysis = _txtSensitivity.Text.Trim(),
                CapRate = capRate,
                Notes = _txtNotes.Text.Trim(),
                UserId = _currentUserId
            };

            // Any exception from the service is caught and shown as an error; in that case
            // IsSaved, SavedValuationId and the ValuationSaved event are left untouched.
            try
            {
                // The service receives the same user id twice, once inside the valuation and once
                // as an argument.
                long id = _service.RecordValuation(valuation, _currentUserId);
                SavedValuationId = id;
                IsSaved = true;

                // The confirmation shows the asset name, carrying amount, fair value and the
                // valuation's own FairValueSurplusDeficit, in that argument order.
                MessageBox.Show(string.Format(CultureInfo.InvariantCulture, Localization2.UiStrings.InvValuationSavedOk,
                    selected.AssetName, valuation.CarryingAmount, valuation.FairValue, valuation.FairValueSurplusDeficit),
                    Localization2.UiStrings.InvValuationSuccessTitle, MessageBoxButton.OK, MessageBoxImage.Information);

                // Raised after the message box closes. The form is not reset here, so its values
                // stay until a host or the cancel button clears them.
                ValuationSaved?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Localization2.UiStrings.InvValuationSaveFail + ex.Message, Localization2.UiStrings.InvErrorTitle,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Cancel clears the inputs but keeps the selected property and does not raise any event.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            ResetForm();
        }

        /// <summary>
        /// Only signals the host; this control changes no state on close.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
