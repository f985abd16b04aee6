/*
 * Lets the user pick an investment property from a supplied list, review its cost, accumulated
 * depreciation plus impairment and carrying amount, enter a fair value with supporting valuation
 * details, and record the valuation through InvestmentPropertyService. The constructor builds
 * every control in BuildLayout before choosing a property, because the selection change runs
 * UpdatePropertyMetrics, which writes into the metric labels and the fair value box.
 * UpdatePropertyMetrics may prefill the fair value and then refreshes the surplus preview, and
 * typing in the fair value box refreshes that preview directly. Save validates the input, builds
 * an InvestmentPropertyValuation, calls RecordValuation and, on success, exposes IsSaved and
 * SavedValuationId and closes with DialogResult true.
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

namespace RalveDor.AppForms.Assets
{
    public sealed class InvestmentPropertyValuationDialog : Window
    {
        /// <summary>
        /// Required collaborator that persists the valuation; the constructor rejects null.
        /// </summary>
        private readonly InvestmentPropertyService _service;
        /// <summary>
        /// Used twice on save: it is stored on the valuation as UserId and also passed as the
        /// second argument to RecordValuation.
        /// </summary>
        private readonly int _currentUserId;
        /// <summary>
        /// Bound directly as the property combo's ItemsSource, so SelectedItem is an
        /// InvestmentPropertyItem that the metrics, preview and save code cast back; a null list
        /// becomes an empty one, which leaves the combo empty.
        /// </summary>
        private readonly List<InvestmentPropertyItem> _properties;

        /// <summary>
        /// Every control field below is assigned only inside BuildLayout and is null until it has
        /// run.
        /// </summary>
        private ComboBox _cboProperty;
        private DatePicker _dpValuationDate;
        private TextBox _txtFairValue;
        private TextBox _txtValuerName;
        private CheckBox _chkIndependent;
        private ComboBox _cboApproach;
        private ComboBox _cboHierarchy;
        private TextBox _txtInputs;
        private TextBox _txtUnobservable;
        private TextBox _txtSensitivity;
        private TextBox _txtCapRate;
        private TextBox _txtNotes;
        private TextBlock _lblCost;
        private TextBlock _lblAccumDep;
        private TextBlock _lblCarryingAmount;
        private TextBlock _lblSurplusPreview;

        /// <summary>
        /// Set only after RecordValuation returns, so a caller reading these after the dialog
        /// closes sees false and zero when nothing was stored.
        /// </summary>
        public bool IsSaved { get; private set; }
        public long SavedValuationId { get; private set; }

        /// <summary>
        /// currentUserId defaults to 1 when the caller omits it; preselectedAssetId chooses which
        /// property is selected first.
        /// </summary>
        public InvestmentPropertyValuationDialog(
            InvestmentPropertyService service,
            List<InvestmentPropertyItem> properties,
            int currentUserId = 1,
            int? preselectedAssetId = null)
        {
            _service = service ?? throw new ArgumentNullException(Localization2.UiStrings.EZH());
            _properties = properties ?? new List<InvestmentPropertyItem>();
            _currentUserId = currentUserId;

            Title = Localization2.UiStrings.aFC();
            Width = 680;
            Height = 720;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            // Must come before any selection is set, since setting SelectedItem or SelectedIndex
            // raises SelectionChanged, whose handler dereferences the labels and text boxes
            // created here.
            this.BuildLayout();

            // A positive id that matches an AssetId selects that property; a positive id with no
            // match leaves the combo unselected, because the else branch is skipped; a missing or
            // non-positive id selects the first item when the list is not empty.
            if (preselectedAssetId.HasValue && preselectedAssetId.Value > 0)
            {
                InvestmentPropertyItem match = _properties.FirstOrDefault(p => p.AssetId == preselectedAssetId.Value);
                if (match != null)
                {
                    _cboProperty.SelectedItem = match;
                    return;
                }
            }
            else if (_properties.Count > 0)
            {
                _cboProperty.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Children are added to one vertical StackPanel inside a ScrollViewer, so the order of Add
        /// calls is the top-to-bottom order on screen.
        /// </summary>
        private void BuildLayout()
        {
            ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            scroll.Content = panel;
            Content = scroll;

            Border infoBox = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(235, 243, 250)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(184, 218, 242)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 16)
            };
            StackPanel infoStack = new StackPanel();
            infoStack.Children.Add(new TextBlock
            {
                Text = Localization2.UiStrings.Gqe(),
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(12, 84, 150))
            });
            infoStack.Children.Add(new TextBlock
            {
                Text = Localization2.UiStrings.GqF(),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(73, 80, 87)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
            infoBox.Child = infoStack;
            panel.Children.Add(infoBox);

            panel.Children.Add(CreateFieldLabel(Localization2.UiStrings.Gqf()));
            // DisplayMemberPath and SelectedValuePath are property names taken from the
            // localization table, so the displayed text depends on those strings matching members
            // of InvestmentPropertyItem.
            _cboProperty = new ComboBox
            {
                ItemsSource = _properties,
                DisplayMemberPath = Localization2.UiStrings.bjo(),
                SelectedValuePath = Localization2.UiStrings.GqG(),
                Height = 32,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // Subscribed before the constructor sets a selection, so the initial selection fills
            // the metric labels right away.
            _cboProperty.SelectionChanged += this.PropertyCombo_SelectionChanged;
            panel.Children.Add(_cboProperty);

            // The white panel holds three equal-width columns: cost, depreciation plus impairment,
            // and carrying amount, each with a placeholder value until a property is selected.
            Border metricsBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(222, 226, 230)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 14)
            };
            Grid metricsGrid = new Grid();
            metricsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            metricsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            metricsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel costStack = new StackPanel();
            costStack.Children.Add(new TextBlock { Text = Localization2.UiStrings.Gqg(), FontSize = 11, Foreground = Brushes.Gray });
            _lblCost = new TextBlock { Text = Localization2.UiStrings.GqH(), FontWeight = FontWeights.Bold, FontSize = 13 };
            costStack.Children.Add(_lblCost);
            Grid.SetColumn(costStack, 0);
            metricsGrid.Children.Add(costStack);

            StackPanel accumStack = new StackPanel();
            accumStack.Children.Add(new TextBlock { Text = Localization2.UiStrings.Gqh(), FontSize = 11, Foreground = Brushes.Gray });
            _lblAccumDep = new TextBlock
            {
                Text = Localization2.UiStrings.GqH(),
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69))
            };
            accumStack.Children.Add(_lblAccumDep);
            Grid.SetColumn(accumStack, 1);
            metricsGrid.Children.Add(accumStack);

            StackPanel carryStack = new StackPanel();
            carryStack.Children.Add(new TextBlock { Text = Localization2.UiStrings.GqI(), FontSize = 11, Foreground = Brushes.Gray });
            _lblCarryingAmount = new TextBlock
            {
                Text = Localization2.UiStrings.GqH(),
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 123, 255))
            };
            carryStack.Children.Add(_lblCarryingAmount);
            Grid.SetColumn(carryStack, 2);
            metricsGrid.Children.Add(carryStack);

            metricsBorder.Child = metricsGrid;
            panel.Children.Add(metricsBorder);

            // Column 1 is a fixed 16-pixel gap, so the two fields sit in columns 0 and 2; the
            // valuer, approach and cap-rate grids below use the same pattern.
            Grid valGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            valGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            valGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            valGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel dateStack = new StackPanel();
            dateStack.Children.Add(CreateFieldLabel(Localization2.UiStrings.Gqi()));
            // The starting date comes from the fiscal year context with its time part removed;
            // Save uses the same value when the picker is cleared.
            _dpValuationDate = new DatePicker
            {
                SelectedDate = MelroliaFiscalYearContext.GetDefaultDocumentDate().Date,
                Height = 32
            };
            dateStack.Children.Add(_dpValuationDate);
            Grid.SetColumn(dateStack, 0);
            valGrid.Children.Add(dateStack);

            StackPanel fairValueStack = new StackPanel();
            fairValueStack.Children.Add(CreateFieldLabel(Localization2.UiStrings.GqJ()));
            _txtFairValue = new TextBox
            {
                Height = 32,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Text = Localization2.UiStrings.RP()
            };
            // Attached after the initial Text is set, so no preview runs before _lblSurplusPreview
            // exists further down; an earlier trigger would find that label still null.
            _txtFairValue.TextChanged += this.FairValue_TextChanged;
            fairValueStack.Children.Add(_txtFairValue);
            Grid.SetColumn(fairValueStack, 2);
            valGrid.Children.Add(fairValueStack);

            panel.Children.Add(valGrid);

            _lblSurplusPreview = new TextBlock
            {
                Text = Localization2.UiStrings.Gqj(),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69)),
                Margin = new Thickness(0, 0, 0, 14)
            };
            panel.Children.Add(_lblSurplusPreview);

            Grid valuerGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // The valuer name column is twice as wide as the independence checkbox column.
            valuerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            valuerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            valuerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel valuerStack = new StackPanel();
            valuerStack.Children.Add(CreateFieldLabel(Localization2.UiStrings.GqK()));
            _txtValuerName = new TextBox { Height = 32, Text = Localization2.UiStrings.Gqk() };
            valuerStack.Children.Add(_txtValuerName);
            Grid.SetColumn(valuerStack, 0);
            valuerGrid.Children.Add(valuerStack);

            StackPanel indepStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 4)
            };
            // Starts checked; Save records true only when IsChecked is exactly true, so an
            // indeterminate state counts as false.
            _chkIndependent = new CheckBox
            {
                Content = Localization2.UiStrings.GqL(),
                IsChecked = true,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(33, 37, 41))
            };
            indepStack.Children.Add(_chkIndependent);
            Grid.SetColumn(indepStack, 2);
            valuerGrid.Children.Add(indepStack);

            panel.Children.Add(valuerGrid);

            Grid approachGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            approachGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            approachGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            approachGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel approachStack = new StackPanel();
            approachStack.Children.Add(CreateFieldLabel(Localization2.UiStrings.Gql()));
            _cboApproach = new ComboBox { Height = 32 };
            // Each item's Tag is the string stored as ValuationApproach; the first item is
            // preselected, and Save falls back to that same tag when nothing is selected.
            _cboApproach.Items.Add(new ComboBoxItem { Content = Localization2.UiStrings.GqM(), Tag = Localization2.UiStrings.bHV(), IsSelected = true });
            _cboApproach.Items.Add(new ComboBoxItem { Content = Localization2.UiStrings.Gqm(), Tag = Localization2.UiStrings.GqN() });
            _cboApproach.Items.Add(new ComboBoxItem { Content = Localization2.UiStrings.Gqn(), Tag = Localization2.UiStrings.IF() });
            approachStack.Children.Add(_cboApproach);
            Grid.SetColumn(approachStack, 0);
            approachGrid.Children.Add(approachStack);

            StackPanel hierarchyStack = new StackPanel();
            hierarchyStack.Children.Add(CreateFieldLabel(Localization2.UiStrings.GqO()));
            _cboHierarchy = new ComboBox { Height = 32 };
            // Tags are ValuationHierarchyLevel values listed from Level3 down to Level1, with
            // Level3 preselected and also used as the fallback on save.
            _cboHierarchy.Items.Add(new ComboBoxItem { Content = Localization2.UiStrings.Gqo(), Tag = ValuationHierarchyLevel.Level3, IsSelected = true });
            _cboHierarchy.Items.Add(new ComboBoxItem { Content = Localization2.UiStrings.GqP(), Tag = ValuationHierarchyLevel.Level2 });
            _cboHierarchy.Items.Add(new ComboBoxItem { Content = Localization2.UiStrings.Gqp(), Tag = ValuationHierarchyLevel.Level1 });
            hierarchyStack.Children.Add(_cboHierarchy);
            Grid.SetColumn(hierarchyStack, 2);
            approachGrid.Children.Add(hierarchyStack);

            panel.Children.Add(approachGrid);

            panel.Children.Add(CreateFieldLabel(Localization2.UiStrings.GqQ()));
            _txtInputs = new TextBox
            {
                Height = 44,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                Text = Localization2.UiStrings.Gqq(),
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(_txtInputs);

            Grid capRateGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            capRateGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            capRateGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            capRateGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel capStack = new StackPanel();
            capStack.Children.Add(CreateFieldLabel(Localization2.UiStrings.GqR()));
            // Optional field; Save stores null when its text does not parse as a number.
            _txtCapRate = new TextBox { Height = 30, Text = Localization2.UiStrings.Gqr() };
            capStack.Children.Add(_txtCapRate);
            Grid.SetColumn(capStack, 0);
            capRateGrid.Children.Add(capStack);

            StackPanel unobsStack = new StackPanel();
            unobsStack.Children.Add(CreateFieldLabel(Localization2.UiStrings.GqS()));
            _txtUnobservable = new TextBox { Height = 30, Text = Localization2.UiStrings.Gqs() };
            unobsStack.Children.Add(_txtUnobservable);
            Grid.SetColumn(unobsStack, 2);
            capRateGrid.Children.Add(unobsStack);

            panel.Children.Add(capRateGrid);

            panel.Children.Add(CreateFieldLabel(Localization2.UiStrings.GqT()));
            _txtSensitivity = new TextBox
            {
                Height = 36,
                Text = Localization2.UiStrings.Gqt(),
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(_txtSensitivity);

            panel.Children.Add(CreateFieldLabel(Localization2.UiStrings.fzE()));
            // Notes has no starting text and, like the other free-text fields, is trimmed on save.
            _txtNotes = new TextBox { Height = 32, Margin = new Thickness(0, 0, 0, 16) };
            panel.Children.Add(_txtNotes);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Save is a 200-pixel primary button with a right margin that separates it from the
            // 100-pixel outline Cancel button.
            Button btnSave = FormKit.ActionButton(Localization2.UiStrings.GqU(), FormKit.PrimaryBrush(), Brushes.White, 200);
            btnSave.Margin = new Thickness(0, 0, 10, 0);
            btnSave.Click += this.SaveButton_Click;
            buttons.Children.Add(btnSave);
            Button btnCancel = FormKit.OutlineActionButton(Localization2.UiStrings.aI(), 100, false);
            btnCancel.Click += this.CancelButton_Click;
            buttons.Children.Add(btnCancel);
            panel.Children.Add(buttons);
        }

        /// <summary>
        /// Shared label style: semibold 12-point dark text with a 4-pixel bottom gap above its
        /// field.
        /// </summary>
        private static TextBlock CreateFieldLabel(string label)
        {
            return new TextBlock
            {
                Text = label,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(33, 37, 41)),
                Margin = new Thickness(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// The middle label shows depreciation and impairment added together; for example 20,000
        /// depreciation and 5,000 impairment display as 25,000, followed by the localized suffix.
        /// </summary>
        private void UpdatePropertyMetrics()
        {
            InvestmentPropertyItem item = _cboProperty.SelectedItem as InvestmentPropertyItem;
            if (item != null)
            {
                _lblCost.Text = item.Cost.ToString(Localization2.UiStrings.hm(), CultureInfo.InvariantCulture) + Localization2.UiStrings.Gqu();
                _lblAccumDep.Text = (item.AccumulatedDepreciation + item.Impairment).ToString(Localization2.UiStrings.hm(), CultureInfo.InvariantCulture) + Localization2.UiStrings.Gqu();
                _lblCarryingAmount.Text = item.CarryingAmount.ToString(Localization2.UiStrings.hm(), CultureInfo.InvariantCulture) + Localization2.UiStrings.Gqu();

                decimal fv;
                // Prefill only happens when the property has a positive last fair value and the
                // box currently parses to exactly zero, so a figure the user typed survives a
                // switch of property; this parse uses the current culture, while the other parses
                // use the invariant culture.
                if (item.LastFairValue > 0 && decimal.TryParse(_txtFairValue.Text, out fv) && fv == 0)
                {
                    // Setting Text raises TextChanged, so the preview is already refreshed here
                    // before the explicit call below runs again.
                    _txtFairValue.Text = item.LastFairValue.ToString(Localization2.UiStrings.BfQ(), CultureInfo.InvariantCulture);
                }
            }
            // Runs even when nothing is selected, in which case the preview is computed against a
            // carrying amount of zero.
            this.UpdateSurplusPreview();
        }

        /// <summary>
        /// Surplus is fair value minus carrying amount, and the percentage is relative to carrying;
        /// for example, carrying 800,000 and fair value 920,000 give a surplus of 120,000 and 15,
        /// and a fair value of 700,000 gives -100,000 and -12.5. Text that does not parse counts as
        /// 0.
        /// </summary>
        private void UpdateSurplusPreview()
        {
            InvestmentPropertyItem item = _cboProperty.SelectedItem as InvestmentPropertyItem;
            decimal carrying = item != null ? item.CarryingAmount : 0m;
            decimal fv;
            decimal.TryParse(_txtFairValue.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out fv);
            decimal surplus = fv - carrying;
            // A carrying amount of zero or less would make the ratio meaningless or divide by
            // zero, so the percentage is shown as 0.
            decimal surplusPercent = carrying > 0 ? (surplus / carrying) * 100 : 0;

            // Zero or positive uses the green format, negative uses the red one; both receive the
            // signed surplus and percentage as arguments 0 and 1.
            if (surplus >= 0)
            {
                _lblSurplusPreview.Text = string.Format(CultureInfo.InvariantCulture, Localization2.UiStrings.GqV(), new object[] { surplus, surplusPercent });
                _lblSurplusPreview.Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69));
            }
            else
            {
                _lblSurplusPreview.Text = string.Format(CultureInfo.InvariantCulture, Localization2.UiStrings.Gqv(), new object[] { surplus, surplusPercent });
                _lblSurplusPreview.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
            }
        }

        /// <summary>
        /// Checks run in order (property selected, positive fair value, non-blank valuer), and each
        /// failure shows a warning and returns with the dialog still open.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            InvestmentPropertyItem item = _cboProperty.SelectedItem as InvestmentPropertyItem;
            if (item == null)
            {
                MessageBox.Show(this, Localization2.UiStrings.GqW(), Localization2.UiStrings.aL(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            decimal fairValue;
            // Rejects text that does not parse and any value of zero or less.
            if (!decimal.TryParse(_txtFairValue.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out fairValue) || fairValue <= 0)
            {
                MessageBox.Show(this, Localization2.UiStrings.Gqw(), Localization2.UiStrings.aL(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string valuerName = _txtValuerName.Text.Trim();
            if (string.IsNullOrWhiteSpace(valuerName))
            {
                MessageBox.Show(this, Localization2.UiStrings.GqX(), Localization2.UiStrings.aL(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string approach = (_cboApproach.SelectedItem as ComboBoxItem)?.Tag as string ?? Localization2.UiStrings.bHV();
            // Casts the selected item's Tag back to the enum, falling back to Level3 when no item
            // is selected.
            ValuationHierarchyLevel hierarchy = (ValuationHierarchyLevel)((_cboHierarchy.SelectedItem as ComboBoxItem)?.Tag ?? ValuationHierarchyLevel.Level3);

            decimal? capRate = null;
            decimal capTmp;
            if (decimal.TryParse(_txtCapRate.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out capTmp))
            {
                capRate = capTmp;
            }

            // Cost, depreciation, impairment and carrying amount are copied from the selected list
            // item as it was passed in, not reloaded, so the record captures the figures the user
            // saw.
            InvestmentPropertyValuation valuation = new InvestmentPropertyValuation
            {
                AssetId = item.AssetId,
                AssetCode = item.AssetCode,
                AssetName = item.AssetName,
                ValuationDate = _dpValuationDate.SelectedDate ?? MelroliaFiscalYearContext.GetDefaultDocumentDate().Date,
                FairValue = fairValue,
                Cost = item.Cost,
                AccumulatedDepreciation = item.AccumulatedDepreciation,
                Impairment = item.Impairment,
                CarryingAmount = item.CarryingAmount,
                ValuerName = valuerName,
                IsIndependentValuer = _chkIndependent.IsChecked == true,
                ValuationApproach = approach,
                HierarchyLevel = hierarchy,
                SignificantInputs = _txtInputs.Text.Trim(),
                UnobservableInputs = _txtUnobservable.Text.Trim(),
                SensitivityAnalysis = _txtSensitivity.Text.Trim(),
                CapRate = capRate,
                Notes = _txtNotes.Text.Trim(),
                UserId = _currentUserId
            };

            try
            {
                // The service returns the new record id; the third argument is passed as null.
                long recordId = _service.RecordValuation(valuation, _currentUserId, null);
                SavedValuationId = recordId;
                IsSaved = true;

                // The confirmation shows asset name, carrying amount, fair value and the
                // valuation's FairValueSurplusDeficit, which is read from the model rather than
                // the preview calculation.
                MessageBox.Show(this,
                    string.Format(CultureInfo.InvariantCulture, Localization2.UiStrings.Gqx(),
                        item.AssetName, valuation.CarryingAmount, valuation.FairValue, valuation.FairValueSurplusDeficit),
                    Localization2.UiStrings.avB(), MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Localization2.UiStrings.GqY() + ex.Message,
                    Localization2.UiStrings.ak(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PropertyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdatePropertyMetrics();
        }

        private void FairValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.UpdateSurplusPreview();
        }

        /// <summary>
        /// Closes without setting DialogResult, so IsSaved stays false and ShowDialog returns
        /// false.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
