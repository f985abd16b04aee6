#nullable disable
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.TreeJournal;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.RegsSurface;

public sealed partial class TreeSheetJournalWpfSurface
{
    private void BuildLayout()
    {
        TreeSheetJournalHandlers handlers = new TreeSheetJournalHandlers();
        handlers.Owner = this;
        Grid rootGrid = new Grid();
        Grid mainGrid = new Grid()
        {
            Margin = new Thickness(10.0, 6.0, 10.0, 6.0)
        };
        mainGrid.RowDefinitions.Add(new RowDefinition()
        {
            Height = GridLength.Auto
        });
        mainGrid.RowDefinitions.Add(new RowDefinition()
        {
            Height = GridLength.Auto
        });
        mainGrid.RowDefinitions.Add(new RowDefinition()
        {
            Height = new GridLength(1.0, GridUnitType.Star)
        });
        mainGrid.RowDefinitions.Add(new RowDefinition()
        {
            Height = GridLength.Auto
        });
        StackPanel bannerStack = new StackPanel();
        this._bannerLock = new Border()
        {
            Background = new SolidColorBrush(Color.FromRgb(254, 243, 199)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(7.0),
            Padding = new Thickness(10.0, 5.0, 10.0, 5.0),
            Margin = new Thickness(0.0, 0.0, 0.0, 4.0),
            Visibility = Visibility.Collapsed
        };
        this._lblLockNotice = new TextBlock()
        {
            FontWeight = FontWeights.Bold,
            FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9)),
            TextWrapping = TextWrapping.Wrap
        };
        this._bannerLock.Child = this._lblLockNotice;
        bannerStack.Children.Add(this._bannerLock);
        this._bannerWip = new Border()
        {
            Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(147, 197, 253)),
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(7.0),
            Padding = new Thickness(10.0, 4.0, 10.0, 4.0),
            Margin = new Thickness(0.0, 0.0, 0.0, 4.0),
            Visibility = Visibility.Collapsed
        };
        Grid wipGrid = new Grid();
        wipGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        wipGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = GridLength.Auto
        });
        wipGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = GridLength.Auto
        });
        this._lblWipText = new TextBlock()
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
            FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175))
        };
        wipGrid.Children.Add(this._lblWipText);
        Button btnWipAction = ApplyCompactButtonLayout(FormKit.ActionButton(Localization2.UiStrings.FFg(), FormKit.PrimaryBrush(), Brushes.White, 0.0), 26.0);
        btnWipAction.Margin = new Thickness(8.0, 0.0, 5.0, 0.0);
        btnWipAction.Click += handlers.HandleRestoreDraftClick;
        Grid.SetColumn(btnWipAction, 1);
        wipGrid.Children.Add(btnWipAction);
        Button btnWipDismiss = ApplyCompactButtonLayout(FormKit.OutlineActionButton(Localization2.UiStrings.FFH(), 0.0, false), 26.0);
        btnWipDismiss.Margin = new Thickness(0.0);
        btnWipDismiss.Click += handlers.HandleDismissDraftClick;
        Grid.SetColumn(btnWipDismiss, 2);
        wipGrid.Children.Add(btnWipDismiss);
        this._bannerWip.Child = wipGrid;
        bannerStack.Children.Add(this._bannerWip);
        Border headerCard = FormKit.Card(new Thickness(10.0, 5.0, 10.0, 5.0), 9.0, null);
        headerCard.Margin = new Thickness(0.0, 0.0, 0.0, 5.0);
        StackPanel headerStack = new StackPanel();
        Grid titleGrid = new Grid()
        {
            Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
        };
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = GridLength.Auto
        });
        StackPanel titlePanel = new StackPanel()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        this._lblTitle = new TextBlock()
        {
            Text = Localization2.UiStrings.FFh(),
            ToolTip = Localization2.UiStrings.FFI(),
            FontSize = 14.0,
            FontWeight = FontWeights.Bold,
            Foreground = FormKit.PrimaryBrush(),
            VerticalAlignment = VerticalAlignment.Center
        };
        titlePanel.Children.Add(this._lblTitle);
        Border statsBadge = new Border()
        {
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(999.0),
            Padding = new Thickness(8.0, 1.0, 8.0, 1.0),
            Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        this._lblTreeStatsBadge = new TextBlock()
        {
            Text = Localization2.UiStrings.FFi(),
            FontSize = 10.8,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105))
        };
        statsBadge.Child = this._lblTreeStatsBadge;
        titlePanel.Children.Add(statsBadge);
        titleGrid.Children.Add(titlePanel);
        StackPanel titleActions = new StackPanel()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Button btnInsertMain = ApplyCompactButtonLayout(FormKit.OutlineActionButton(Localization2.UiStrings.FFJ(), 0.0, false), 27.0);
        FormKit.Tooltip(btnInsertMain, Localization2.UiStrings.FFj());
        btnInsertMain.Click += handlers.HandleInsertMainClick;
        titleActions.Children.Add(btnInsertMain);
        Button btnInsertSub = ApplyCompactButtonLayout(FormKit.OutlineActionButton(Localization2.UiStrings.FFK(), 0.0, false), 27.0);
        FormKit.Tooltip(btnInsertSub, Localization2.UiStrings.FFk());
        btnInsertSub.Click += handlers.HandleInsertSubClick;
        titleActions.Children.Add(btnInsertSub);
        this._btnAttach = ApplyCompactButtonLayout(FormKit.ActionButton(Localization2.UiStrings.FFL(), FormKit.PrimaryBrush(), Brushes.White, 0.0), 27.0);
        this._btnAttach.Click += handlers.HandleAttachClick;
        titleActions.Children.Add(this._btnAttach);
        Button btnKeyboard = ApplyCompactButtonLayout(FormKit.OutlineActionButton(Localization2.UiStrings.EPu(), 0.0, false), 27.0);
        btnKeyboard.Margin = new Thickness(0.0);
        btnKeyboard.Focusable = false;
        btnKeyboard.Click += handlers.HandleToggleKeyboard;
        titleActions.Children.Add(btnKeyboard);
        Grid.SetColumn(titleActions, 1);
        titleGrid.Children.Add(titleActions);
        headerStack.Children.Add(titleGrid);
        Grid fieldsGrid = new Grid();
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1.1, GridUnitType.Star)
        });
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(0.9, GridUnitType.Star)
        });
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(0.7, GridUnitType.Star)
        });
        fieldsGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1.4, GridUnitType.Star)
        });
        this._cboRegType = new ComboBox()
        {
            Height = 30.0,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        this._cboRegType.SelectionChanged += this.OnRegTypeChanged;
        AddFormField(fieldsGrid, 0, Localization2.UiStrings.DSj(), this._cboRegType, false);
        this._dtDate = new MelroliaDatePicker()
        {
            Height = 30.0,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        this._dtDate.SelectedDateChanged += this.OnRegTypeChanged;
        AddFormField(fieldsGrid, 1, Localization2.UiStrings.FFl(), this._dtDate, false);
        this._txtRegCode = CreateNoticeTextBox(true);
        this._txtRegCode.IsTabStop = false;
        AddFormField(fieldsGrid, 2, Localization2.UiStrings.FFM(), this._txtRegCode, false);
        this._txtNoPaper = CreateNoticeTextBox(false);
        AddFormField(fieldsGrid, 3, Localization2.UiStrings.CuD(), this._txtNoPaper, false);
        this._cboCurrency = new ComboBox()
        {
            Height = 30.0,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        this._cboCurrency.SelectionChanged += handlers.HandleCurrencySelectionChanged;
        AddFormField(fieldsGrid, 4, Localization2.UiStrings.ih(), this._cboCurrency, false);
        this._txtRate = CreateNoticeTextBox(false);
        this._txtRate.FlowDirection = FlowDirection.LeftToRight;
        this._txtRate.TextAlignment = TextAlignment.Center;
        MelroliaWpfMathInputBehavior.Attach(this._txtRate, false, 6, false, false, new Action<string>(handlers.ShowWarning), new Action<string>(handlers.ShowError));
        AddFormField(fieldsGrid, 5, Localization2.UiStrings.awo(), this._txtRate, false);
        this._cboHeaderCostCenter = new ComboBox()
        {
            Height = 30.0,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        this._cboHeaderCostCenter.SelectionChanged += handlers.HandleHeaderCostCenterChanged;
        bool sectorGroupVisible = MelroliaBusinessTypeService.IsSectorGroupVisible(Localization2.UiStrings.aMr());
        AddFormField(fieldsGrid, 6, sectorGroupVisible ? Localization2.UiStrings.FFN() : Localization2.UiStrings.FFm(), this._cboHeaderCostCenter, true);
        headerStack.Children.Add(fieldsGrid);
        Grid notesGrid = new Grid()
        {
            Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
        };
        notesGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = GridLength.Auto
        });
        notesGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        notesGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = GridLength.Auto
        });
        notesGrid.Children.Add(new TextBlock()
        {
            Text = Localization2.UiStrings.FFn(),
            FontSize = 11.0,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0.0, 0.0, 6.0, 0.0)
        });
        this._txtNotes = CreateNoticeTextBox(false);
        this._txtNotes.Height = 28.0;
        FormKit.Tooltip(this._txtNotes, Localization2.UiStrings.FFO());
        Grid.SetColumn(this._txtNotes, 1);
        notesGrid.Children.Add(this._txtNotes);
        this._btnFillBlankNotes = ApplyCompactButtonLayout(FormKit.OutlineActionButton(Localization2.UiStrings.FFo(), 0.0, false), 28.0);
        this._btnFillBlankNotes.Margin = new Thickness(6.0, 0.0, 0.0, 0.0);
        FormKit.Tooltip(this._btnFillBlankNotes, Localization2.UiStrings.FFP());
        this._btnFillBlankNotes.Click += handlers.HandleFillBlankNotesClick;
        Grid.SetColumn(this._btnFillBlankNotes, 2);
        notesGrid.Children.Add(this._btnFillBlankNotes);
        headerStack.Children.Add(notesGrid);
        headerCard.Child = headerStack;
        bannerStack.Children.Add(headerCard);
        Grid.SetRow(bannerStack, 0);
        mainGrid.Children.Add(bannerStack);
        Border filterCard = FormKit.Card(new Thickness(10.0, 5.0, 10.0, 5.0), 9.0, null);
        filterCard.Margin = new Thickness(0.0, 0.0, 0.0, 5.0);
        StackPanel filterStack = new StackPanel();
        Grid filterGrid = new Grid();
        filterGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1.6, GridUnitType.Star)
        });
        filterGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        filterGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        filterGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = GridLength.Auto
        });
        Grid searchGrid = new Grid()
        {
            Margin = new Thickness(0.0, 0.0, 6.0, 0.0)
        };
        this._txtSearch = CreateNoticeTextBox(false);
        this._txtSearch.Height = 30.0;
        this._txtSearch.Padding = new Thickness(8.0, 2.0, 10.0, 2.0);
        FormKit.Tooltip(this._txtSearch, Localization2.UiStrings.FFp());
        this._txtSearch.TextChanged += handlers.HandleSearchTextChanged;
        searchGrid.Children.Add(this._txtSearch);
        handlers.searchPlaceholder = new TextBlock()
        {
            Text = Localization2.UiStrings.FFQ(),
            FontSize = 11.0,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8.0, 0.0, 8.0, 0.0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false
        };
        this._txtSearch.TextChanged += handlers.UpdateSearchPlaceholder;
        searchGrid.Children.Add(handlers.searchPlaceholder);
        filterGrid.Children.Add(searchGrid);
        this._cboNatureFilter = new ComboBox()
        {
            Height = 30.0,
            FontSize = 11.2,
            Margin = new Thickness(0.0, 0.0, 6.0, 0.0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        this._cboNatureFilter.Items.Add(new ComboBoxItem() { Content = Localization2.UiStrings.FFq(), Tag = TreeNatureFilter.All });
        this._cboNatureFilter.Items.Add(new ComboBoxItem() { Content = Localization2.UiStrings.FFR(), Tag = TreeNatureFilter.DebitNormal });
        this._cboNatureFilter.Items.Add(new ComboBoxItem() { Content = Localization2.UiStrings.FFr(), Tag = TreeNatureFilter.CreditNormal });
        this._cboNatureFilter.Items.Add(new ComboBoxItem() { Content = Localization2.UiStrings.FFS(), Tag = TreeNatureFilter.Asset });
        this._cboNatureFilter.Items.Add(new ComboBoxItem() { Content = Localization2.UiStrings.FFs(), Tag = TreeNatureFilter.Liability });
        this._cboNatureFilter.Items.Add(new ComboBoxItem() { Content = Localization2.UiStrings.dg(), Tag = TreeNatureFilter.Equity });
        this._cboNatureFilter.Items.Add(new ComboBoxItem() { Content = Localization2.UiStrings.FFT(), Tag = TreeNatureFilter.Revenue });
        this._cboNatureFilter.Items.Add(new ComboBoxItem() { Content = Localization2.UiStrings.FFt(), Tag = TreeNatureFilter.Expense });
        this._cboNatureFilter.SelectedIndex = 0;
        this._cboNatureFilter.SelectionChanged += handlers.HandleNatureFilterChanged;
        Grid.SetColumn(this._cboNatureFilter, 1);
        filterGrid.Children.Add(this._cboNatureFilter);
        this._cboFilterCostCenter = new ComboBox()
        {
            Height = 30.0,
            FontSize = 11.2,
            Margin = new Thickness(0.0, 0.0, 6.0, 0.0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        this._cboFilterCostCenter.SelectionChanged += handlers.HandleCostCenterFilterChanged;
        FormKit.Tooltip(this._cboFilterCostCenter, MelroliaBusinessTypeService.IsSectorGroupVisible(Localization2.UiStrings.aMr()) ? Localization2.UiStrings.FFu() : Localization2.UiStrings.FFU());
        Grid.SetColumn(this._cboFilterCostCenter, 2);
        filterGrid.Children.Add(this._cboFilterCostCenter);
        WrapPanel togglesPanel = new WrapPanel()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        this._chkHideMain = CreateCheckBox(Localization2.UiStrings.FFV(), Localization2.UiStrings.FFv());
        this._chkHideMain.Checked += handlers.HandleHideMainChecked;
        this._chkHideMain.Unchecked += handlers.HandleHideMainUnchecked;
        togglesPanel.Children.Add(this._chkHideMain);
        this._chkAffectedOnly = CreateCheckBox(Localization2.UiStrings.FFW(), Localization2.UiStrings.FFw());
        this._chkAffectedOnly.Checked += handlers.HandleAffectedOnlyChecked;
        this._chkAffectedOnly.Unchecked += handlers.HandleAffectedOnlyUnchecked;
        togglesPanel.Children.Add(this._chkAffectedOnly);
        this._chkShowBalances = CreateCheckBox(Localization2.UiStrings.FFX(), Localization2.UiStrings.FFx());
        this._chkShowBalances.Checked += handlers.HandleShowBalancesChecked;
        this._chkShowBalances.Unchecked += handlers.HandleShowBalancesUnchecked;
        togglesPanel.Children.Add(this._chkShowBalances);
        this._chkShowAllFamilies = CreateCheckBox(Localization2.UiStrings.FFY(), Localization2.UiStrings.FFy());
        this._chkShowAllFamilies.Margin = new Thickness(2.0, 0.0, 0.0, 0.0);
        this._chkShowAllFamilies.Visibility = ChartFamilyService.Effective().AllVisible ? Visibility.Collapsed : Visibility.Visible;
        this._chkShowAllFamilies.Checked += handlers.HandleLoadAllAccounts;
        this._chkShowAllFamilies.Unchecked += handlers.HandleLoadAccounts;
        togglesPanel.Children.Add(this._chkShowAllFamilies);
        Grid.SetColumn(togglesPanel, 3);
        filterGrid.Children.Add(togglesPanel);
        filterStack.Children.Add(filterGrid);
        WrapPanel toolsPanel = new WrapPanel()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0.0, 4.0, 0.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        this._btnExportTemplate = ApplyCompactButtonLayout(FormKit.ActionButton(Localization2.UiStrings.FFZ(), new SolidColorBrush(Color.FromRgb(5, 150, 105)), Brushes.White, 0.0), 28.0);
        FormKit.Tooltip(this._btnExportTemplate, Localization2.UiStrings.FFz());
        this._btnExportTemplate.Click += handlers.HandleExportTemplateClick;
        this._btnImportTemplate = ApplyCompactButtonLayout(FormKit.ActionButton(Localization2.UiStrings.FfA(), new SolidColorBrush(Color.FromRgb(14, 116, 144)), Brushes.White, 0.0), 28.0);
        FormKit.Tooltip(this._btnImportTemplate, Localization2.UiStrings.Ffa());
        this._btnImportTemplate.Click += handlers.HandleImportTemplateClick;
        this._btnPasteExcel = ApplyCompactButtonLayout(FormKit.ActionButton(Localization2.UiStrings.FfB(), FormKit.PrimaryBrush(), Brushes.White, 0.0), 28.0);
        FormKit.Tooltip(this._btnPasteExcel, Localization2.UiStrings.Ffb());
        this._btnPasteExcel.Click += handlers.HandlePasteExcelClick;
        this._btnPlugBalance = ApplyCompactButtonLayout(FormKit.ActionButton(Localization2.UiStrings.FfC(), new SolidColorBrush(Color.FromRgb(124, 58, 237)), Brushes.White, 0.0), 28.0);
        FormKit.Tooltip(this._btnPlugBalance, Localization2.UiStrings.Ffc());
        this._btnPlugBalance.Click += handlers.HandlePlugBalanceClick;
        this._btnSplitCenter = CreateActionButton(Localization2.UiStrings.FfD(), MelroliaBusinessTypeService.IsSectorGroupVisible(Localization2.UiStrings.aMr()) ? Localization2.UiStrings.FfE() : Localization2.UiStrings.Ffd(), new Action(this.SplitSelectedNode));
        this._btnClearAmounts = CreateActionButton(Localization2.UiStrings.Ffe(), Localization2.UiStrings.FfF(), new Action(this.ClearNodes));
        Button btnExpandAll = CreateActionButton(Localization2.UiStrings.Fff(), Localization2.UiStrings.FfG(), new Action(handlers.ExpandAllNodes));
        Button btnCollapseAll = CreateActionButton(Localization2.UiStrings.Ffg(), Localization2.UiStrings.FfH(), new Action(handlers.CollapseAllNodes));
        Button btnGuide = CreateActionButton(Localization2.UiStrings.Ffh(), Localization2.UiStrings.FfI(), new Action(this.ShowGuide));
        btnGuide.Margin = new Thickness(0.0);
        btnGuide.Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175));
        btnGuide.BorderBrush = new SolidColorBrush(Color.FromRgb(147, 197, 253));
        btnGuide.Background = new SolidColorBrush(Color.FromRgb(239, 246, 255));
        toolsPanel.Children.Add(this._btnExportTemplate);
        toolsPanel.Children.Add(this._btnImportTemplate);
        toolsPanel.Children.Add(this._btnPasteExcel);
        toolsPanel.Children.Add(this._btnPlugBalance);
        toolsPanel.Children.Add(this._btnSplitCenter);
        toolsPanel.Children.Add(this._btnClearAmounts);
        toolsPanel.Children.Add(btnExpandAll);
        toolsPanel.Children.Add(btnCollapseAll);
        toolsPanel.Children.Add(btnGuide);
        filterStack.Children.Add(toolsPanel);
        filterCard.Child = filterStack;
        Grid.SetRow(filterCard, 1);
        mainGrid.Children.Add(filterCard);
        Border gridCard = FormKit.Card(new Thickness(0.0), 9.0, null);
        gridCard.Margin = new Thickness(0.0, 0.0, 0.0, 5.0);
        this.BuildJournalGrid();
        Grid gridHost = new Grid();
        gridHost.Children.Add(this._grid);
        gridHost.Children.Add(this.BuildNoticeBar());
        gridCard.Child = gridHost;
        Grid.SetRow(gridCard, 2);
        mainGrid.Children.Add(gridCard);
        Border footerCard = FormKit.Card(new Thickness(10.0, 5.0, 10.0, 5.0), 9.0, null);
        Grid footerGrid = new Grid();
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = GridLength.Auto
        });
        WrapPanel summaryPanel = new WrapPanel()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Border pillBorder;
        this._lblAffectedCount = CreateBadgeText(Localization2.UiStrings.Ffi(), Color.FromRgb(241, 245, 249), Color.FromRgb(51, 65, 85), out pillBorder);
        summaryPanel.Children.Add((UIElement)this._lblAffectedCount.Parent);
        this._lblTotalDebit = CreateBadgeText(Localization2.UiStrings.FfJ(), Color.FromRgb(239, 246, 255), Color.FromRgb(30, 64, 175), out pillBorder);
        summaryPanel.Children.Add((UIElement)this._lblTotalDebit.Parent);
        this._lblTotalCredit = CreateBadgeText(Localization2.UiStrings.Ffj(), Color.FromRgb(245, 243, 255), Color.FromRgb(109, 40, 217), out pillBorder);
        summaryPanel.Children.Add((UIElement)this._lblTotalCredit.Parent);
        this._lblBalanceState = CreateBadgeText(Localization2.UiStrings.FfK(), Color.FromRgb(241, 245, 249), Color.FromRgb(100, 116, 139), out this._pillBalanceState);
        summaryPanel.Children.Add(this._pillBalanceState);
        footerGrid.Children.Add(summaryPanel);
        WrapPanel footerActions = new WrapPanel()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        this._btnApproveReadOnlyDraft = ApplyCompactButtonLayout(FormKit.ActionButton(Localization2.UiStrings.Ffk(), new SolidColorBrush(Color.FromRgb(22, 163, 74)), Brushes.White, 0.0), 32.0);
        this._btnApproveReadOnlyDraft.Visibility = Visibility.Collapsed;
        this._btnApproveReadOnlyDraft.Click += handlers.HandleApproveReadOnlyDraftAsync;
        footerActions.Children.Add(this._btnApproveReadOnlyDraft);
        this._btnSave = ApplyCompactButtonLayout(FormKit.ActionButton(Localization2.UiStrings.FfL(), FormKit.PrimaryBrush(), Brushes.White, 0.0), 32.0);
        this._btnSave.Click += handlers.HandleSaveAsync;
        footerActions.Children.Add(this._btnSave);
        this._btnSavePrint = ApplyCompactButtonLayout(FormKit.ActionButton(Localization2.UiStrings.Ffl(), new SolidColorBrush(Color.FromRgb(22, 163, 74)), Brushes.White, 0.0), 32.0);
        this._btnSavePrint.Click += handlers.HandleSavePrintAsync;
        footerActions.Children.Add(this._btnSavePrint);
        this._btnSaveDraft = ApplyCompactButtonLayout(FormKit.ActionButton(Localization2.UiStrings.FfM(), new SolidColorBrush(Color.FromRgb(217, 119, 6)), Brushes.White, 0.0), 32.0);
        FormKit.Tooltip(this._btnSaveDraft, Localization2.UiStrings.Ffm());
        this._btnSaveDraft.Click += handlers.HandleLoadAsync;
        footerActions.Children.Add(this._btnSaveDraft);
        this._btnPrintOnly = ApplyCompactButtonLayout(FormKit.OutlineActionButton(Localization2.UiStrings.ajY(), 0.0, false), 32.0);
        this._btnPrintOnly.Visibility = Visibility.Collapsed;
        this._btnPrintOnly.Click += handlers.HandlePrintOnlyClick;
        footerActions.Children.Add(this._btnPrintOnly);
        this._btnNew = ApplyCompactButtonLayout(FormKit.OutlineActionButton(Localization2.UiStrings.FfN(), 0.0, false), 32.0);
        this._btnNew.Margin = new Thickness(0.0);
        this._btnNew.Click += handlers.HandleNewClick;
        footerActions.Children.Add(this._btnNew);
        Grid.SetColumn(footerActions, 1);
        footerGrid.Children.Add(footerActions);
        footerCard.Child = footerGrid;
        Grid.SetRow(footerCard, 3);
        mainGrid.Children.Add(footerCard);
        rootGrid.Children.Add(mainGrid);
        this.Content = rootGrid;
        this._searchDebounceTimer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromMilliseconds(180.0)
        };
        this._searchDebounceTimer.Tick += handlers.HandleSearchDebounceTick;
    }
}
