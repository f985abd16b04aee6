/*
 * Builds the item editor's visual tree in code and wires its controls to the class's fields and
 * event handlers. BuildEditorLayout stacks these parts in a DockPanel: a header row of actions, a
 * collapsed issues bar, the toast root, the identity card and a four-tab TabControl. The identity
 * card holds the name, code, category and type inputs, a collapsible extra panel driven through
 * ApplyIdentityExtraExpanded, and an image preview. Several labels and controls depend on
 * MelroliaBusinessTypeService visibility checks, which are read while the tree is built. Typed
 * category names go through QuickAddCategory, which defers SelectOrAddCategory on the dispatcher
 * to reuse or insert a category and reload the lookups.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor;
using RalveDor.AppClasses;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using Localization2;

namespace ItemEditor
{
internal sealed partial class ItemEditorControl : UserControl
{
    /// <summary>
    /// Assigns _editorTitle, _btnSave, _btnNew, _issuesText, _issuesBar, _editorTabs and the tab
    /// fields, so it must run before anything reads them. _toast must already exist because its
    /// Root is docked here. Children docked Top stack in the order they are added. _editorTabs is
    /// added last with no dock and fills the remaining space, since DockPanel's LastChildFill
    /// defaults to true.
    /// </summary>
    private UIElement BuildEditorLayout()
    {
        var dock = new DockPanel { Margin = new Thickness(12, 0, 0, 0) };

        // Header: title + action buttons in a single row
        var headerDock = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Added first so the header sits above the issues bar, toast and identity card.
        DockPanel.SetDock(headerDock, Dock.Top);
        dock.Children.Add(headerDock);

        _editorTitle = new TextBlock
        {
            Text = UiStrings.IyP(),
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = FormKit.TextBrush(),
            VerticalAlignment = VerticalAlignment.Center
        };
        headerDock.Children.Add(_editorTitle);

        var actionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // As the last child of headerDock, actionRow takes the remaining width whatever its dock.
        // HorizontalAlignment.Left packs the buttons against the title instead of spreading them.
        DockPanel.SetDock(actionRow, Dock.Left);

        _btnSave = FormKit.ActionButton(UiStrings.FIE(), FormKit.PrimaryBrush(), Brushes.White, 130);
        FormKit.Tooltip(_btnSave, UiStrings.Iyp());
        _btnSave.Click += OnSaveClick;
        _btnNew = FormKit.OutlineActionButton(UiStrings.FfN(), 110, false);
        FormKit.Tooltip(_btnNew, UiStrings.IyQ());
        _btnNew.Click += OnNewClick;
        var btnClose = FormKit.OutlineActionButton(UiStrings.GFD(), 110, false);
        btnClose.Click += OnCloseButtonClick;

        var guideButton = MelroliaScreenGuideWindow.CreateGuideButton(
            UiStrings.EPt(),
            UiStrings.Iyq(),
            ShowScreenGuide,
            38);

        // Insertion order sets the visual order: save, new, guide, close, then the muted hint
        // text. Gaps are 8 units between buttons and 10 before the hint.
        actionRow.Children.Add(_btnSave);
        actionRow.Children.Add(CreateSpacer(8));
        actionRow.Children.Add(_btnNew);
        actionRow.Children.Add(CreateSpacer(8));
        actionRow.Children.Add(guideButton);
        actionRow.Children.Add(CreateSpacer(8));
        actionRow.Children.Add(btnClose);
        actionRow.Children.Add(CreateSpacer(10));
        actionRow.Children.Add(new TextBlock
        {
            Text = UiStrings.IMg(),
            Foreground = FormKit.MutedBrush(),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        });

        headerDock.Children.Add(actionRow);

        _issuesText = new TextBlock
        {
            Foreground = FormKit.DangerBrush(),
            TextWrapping = TextWrapping.Wrap
        };
        // Starts collapsed, so it takes no space until made visible. Its message is whatever is
        // written into _issuesText.
        _issuesBar = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(254, 242, 242)),
            BorderBrush = FormKit.DangerBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 10),
            Visibility = Visibility.Collapsed,
            Child = _issuesText
        };
        DockPanel.SetDock(_issuesBar, Dock.Top);
        dock.Children.Add(_issuesBar);

        // Docked between the issues bar and the identity card, so a visible toast pushes the
        // identity card down rather than overlaying it.
        DockPanel.SetDock(_toast.Root, Dock.Top);
        dock.Children.Add(_toast.Root);

        var identityBlock = BuildIdentitySection();
        DockPanel.SetDock(identityBlock, Dock.Top);
        dock.Children.Add(identityBlock);

        _editorTabs = new TabControl
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 6, 0, 0)
        };

        var unitsStoresPanel = new StackPanel();
        unitsStoresPanel.Children.Add(BuildUnitsSection());
        unitsStoresPanel.Children.Add(CreateMeasureCard());
        unitsStoresPanel.Children.Add(BuildStoresSection());
        // Both flags are read once here and select the header text for the units and recipes tabs
        // at build time.
        var invVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
        var saleModesVisible = MelroliaBusinessTypeService.IsRestaurantSaleModesVisible();
        TextBlock unitsHeaderTxt;
        // The units and advanced header labels go to a local. The bundles and recipes labels are
        // kept in fields so their text can be reached after the build.
        _tabUnitsStores = CreateTabItem(
            invVisible ? UiStrings.Iyr() : UiStrings.IyR(),
            unitsStoresPanel, out unitsHeaderTxt);
        _tabBundles = CreateTabItem(UiStrings.IyS(), BuildBundlesTab(), out _tabBundlesHeaderTxt);
        _tabRecipes = CreateTabItem(
            saleModesVisible ? UiStrings.IyT() : UiStrings.Iys(),
            BuildCompositionsTab(), out _tabRecipesHeaderTxt);
        var advancedPanel = new StackPanel();
        advancedPanel.Children.Add(BuildAccountsSection());
        advancedPanel.Children.Add(BuildScaleSection());
        advancedPanel.Children.Add(BuildPharmacySection());
        _tabAdvanced = CreateTabItem(UiStrings.Iyt(), advancedPanel, out unitsHeaderTxt);

        _editorTabs.Items.Add(_tabUnitsStores);
        _editorTabs.Items.Add(_tabBundles);
        _editorTabs.Items.Add(_tabRecipes);
        _editorTabs.Items.Add(_tabAdvanced);
        // Opens on the units and stores tab.
        _editorTabs.SelectedIndex = 0;

        dock.Children.Add(_editorTabs);
        return dock;
    }

    /// <summary>
    /// The header TextBlock is handed back through the out parameter so the caller can change the
    /// tab title later. The content is wrapped in a ScrollViewer with automatic vertical scrolling,
    /// so a long section scrolls inside its tab instead of stretching the editor.
    /// </summary>
    private static TabItem CreateTabItem(string header, UIElement content, out TextBlock headerLabel)
    {
        headerLabel = new TextBlock
        {
            Text = header,
            FontSize = 12.8,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(6, 3, 6, 3)
        };
        var body = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 4, 2, 4),
            Content = content
        };
        return new TabItem { Header = headerLabel, Content = body };
    }

    /// <summary>
    /// An empty fixed-width Border used as a horizontal gap in horizontal StackPanels. Returning
    /// FrameworkElement lets a caller hide it along with a neighbour, as is done for
    /// _posCheckSpacer.
    /// </summary>
    private static FrameworkElement CreateSpacer(double width)
    {
        return new Border { Width = width };
    }

    /// <summary>
    /// Puts the section title above the child inside a FormKit card. The 12-unit bottom margin
    /// keeps stacked cards apart.
    /// </summary>
    private Border CreateSectionCard(string title, UIElement child)
    {
        var sp = new StackPanel();
        sp.Children.Add(FormKit.SectionTitle(title));
        sp.Children.Add(child);
        var card = FormKit.Card(new Thickness(14), 12, sp);
        card.Margin = new Thickness(0, 0, 0, 12);
        return card;
    }

    /// <summary>
    /// Returns the card plus two callbacks. setExpanded shows or hides the body and updates the
    /// toggle label. setSubtitle shows or hides a small badge next to the title.
    /// </summary>
    private Border CreateExpandableSection(
        string title, UIElement child, bool expandedByDefault,
        out Action<bool> setExpanded, out Action<string> setSubtitle)
    {
        var outer = new StackPanel();

        // The transparent background makes the whole header hit-testable, so clicks on its empty
        // areas still raise MouseLeftButtonDown; a null background would let them fall through.
        var header = new DockPanel
        {
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, 4)
        };

        var toggleBadge = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        var toggleText = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = FormKit.PrimaryBrush()
        };
        toggleBadge.Child = toggleText;
        DockPanel.SetDock(toggleBadge, Dock.Left);
        header.Children.Add(toggleBadge);

        var titleStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        var titleText = FormKit.SectionTitle(title);
        titleText.Margin = new Thickness(0);
        titleStack.Children.Add(titleText);

        var subtitleBadge = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(191, 219, 254)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        var subtitleText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(29, 78, 216))
        };
        subtitleBadge.Child = subtitleText;
        titleStack.Children.Add(subtitleBadge);

        header.Children.Add(titleStack);

        var body = new Border
        {
            Child = child,
            Margin = new Thickness(0, 8, 0, 0)
        };

        // Captured by the click handler's closure, so each section built by this method keeps its
        // own expanded state.
        var isExpanded = expandedByDefault;
        Action<bool> applyExpanded = expanded =>
        {
            body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            toggleText.Text = expanded ? UiStrings.Iyn() : UiStrings.Iyo();
        };
        // Applied once before the card is returned so the body visibility and toggle label already
        // match expandedByDefault on first display.
        applyExpanded(isExpanded);

        // Clicking anywhere on the header, not only the badge, flips the state.
        header.MouseLeftButtonDown += (s, e) =>
        {
            isExpanded = !isExpanded;
            applyExpanded(isExpanded);
        };

        setExpanded = applyExpanded;
        // Null, empty or whitespace text collapses the badge and leaves its old text in place. For
        // example, "  " hides it, while "3" sets the text and shows it.
        setSubtitle = text =>
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                subtitleBadge.Visibility = Visibility.Collapsed;
                return;
            }

            subtitleText.Text = text;
            subtitleBadge.Visibility = Visibility.Visible;
        };

        outer.Children.Add(header);
        outer.Children.Add(body);

        var card = FormKit.Card(new Thickness(14), 12, outer);
        card.Margin = new Thickness(0, 0, 0, 12);
        return card;
    }

    /// <summary>
    /// Left column is star-sized for the inputs and the right column auto-sized to the image block.
    /// Binds _cmbType to the collection _itemTypes holds at this moment, so _itemTypes must be set
    /// before this runs.
    /// </summary>
    private UIElement BuildIdentitySection()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();

        // صف الإدخال الأساسي: الاسم / الرمز / الصنف / النوع.
        var primaryGrid = new Grid();
        // Star weights 1.6, 0.95, 1.15 and 1.05 add up to 4.75, so the name column gets about 34%
        // of the row width (1.6 / 4.75) and the code column about 20%.
        primaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        primaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.95, GridUnitType.Star) });
        primaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
        primaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
        primaryGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddToGrid(primaryGrid, FormKit.MarkRequired(FormKit.Field(UiStrings.Xi(), out _txtName)), 0, 0, 1);
        AddToGrid(primaryGrid, FormKit.Field(UiStrings.cVf(), out _txtCode), 0, 1, 1);
        AddToGrid(primaryGrid, FormKit.MarkRequired(FormKit.ComboField(UiStrings.aXP(), out _cmbCategory)), 0, 2, 1);
        AddToGrid(primaryGrid, FormKit.ComboField(UiStrings.fgg(), out _cmbType), 0, 3, 1);
        left.Children.Add(primaryGrid);

        // شريط الخيارات: زر «خيارات إضافية» على اليسار + مفاتيح
        // التشغيل (مفعّل / عرض في نقطة البيع).
        var extraBar = new DockPanel { Margin = new Thickness(4, 6, 4, 0) };

        var extraToggle = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 3, 10, 3),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Read once here. businessVisibleToken chooses the collapsed toggle label and whether the
        // packaging option is shown. posVisibleToken controls the POS checkbox, its spacer and its
        // default value.
        var businessVisibleToken = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
        var posVisibleToken = MelroliaBusinessTypeService.IsPosVisible();
        _identityExtraToggleText = new TextBlock
        {
            Text = businessVisibleToken ? UiStrings.Iyu() : UiStrings.IyU(),
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = FormKit.PrimaryBrush()
        };
        extraToggle.Child = _identityExtraToggleText;
        DockPanel.SetDock(extraToggle, Dock.Left);
        extraBar.Children.Add(extraToggle);

        var togglesStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        _chkActive = FormKit.Check(UiStrings.cQP());
        // A new item starts out active.
        _chkActive.IsChecked = true;
        togglesStack.Children.Add(_chkActive);

        _posCheckSpacer = CreateSpacer(18);
        // The spacer is hidden together with the POS checkbox so no empty gap is left after the
        // active checkbox.
        _posCheckSpacer.Visibility = posVisibleToken ? Visibility.Visible : Visibility.Collapsed;
        togglesStack.Children.Add(_posCheckSpacer);

        _chkShowInPos = FormKit.Check(UiStrings.IyV());
        // Checked by default only when POS is visible, so when the checkbox is hidden it also
        // stays unchecked.
        _chkShowInPos.IsChecked = posVisibleToken;
        _chkShowInPos.Visibility = posVisibleToken ? Visibility.Visible : Visibility.Collapsed;
        FormKit.Tooltip(_chkShowInPos, UiStrings.Iyv());
        togglesStack.Children.Add(_chkShowInPos);

        extraBar.Children.Add(togglesStack);
        left.Children.Add(extraBar);

        // صف الإدخال الإضافي القابل للطي: الاسم اللاتيني والإعفاء والضريبة ومواد التغليف.
        var extraGrid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        // Four equal star columns over two auto-height rows.
        for (var i = 0; i < 4; i++)
            extraGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        extraGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        extraGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        AddToGrid(extraGrid, FormKit.Field(UiStrings.Lm(), out _txtLatin), 0, 0, 2);
        _chkUseLatin = FormKit.Check(UiStrings.IyW());
        AddToGrid(extraGrid, WrapCheckBox(_chkUseLatin), 0, 2, 1);
        _chkVatExempt = FormKit.Check(UiStrings.Iyw());
        AddToGrid(extraGrid, WrapCheckBox(_chkVatExempt), 0, 3, 1);

        AddToGrid(extraGrid, FormKit.NumberField(UiStrings.IyX(), out _txtVatRate), 1, 0, 1);
        _chkPackagingMaterial = FormKit.Check(UiStrings.Iyx());
        _chkPackagingMaterial.ToolTip = UiStrings.IyY();
        // Checking and unchecking go to different handlers: OnPackagingMaterialChecked on check,
        // NormalizeUnitNotes on uncheck.
        _chkPackagingMaterial.Checked += OnPackagingMaterialChecked;
        _chkPackagingMaterial.Unchecked += NormalizeUnitNotes;
        _packagingCheckHost = WrapCheckBox(_chkPackagingMaterial);
        // The host and the checkbox are both hidden so the grid cell takes no space when inventory
        // is not visible.
        _packagingCheckHost.Visibility = businessVisibleToken ? Visibility.Visible : Visibility.Collapsed;
        _chkPackagingMaterial.Visibility = businessVisibleToken ? Visibility.Visible : Visibility.Collapsed;
        AddToGrid(extraGrid, _packagingCheckHost, 1, 1, 3);

        // Starts collapsed; expansion state and the toggle label are kept in step through
        // ApplyIdentityExtraExpanded.
        _identityExtraPanel = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(4, 6, 4, 0),
            Visibility = Visibility.Collapsed,
            Child = extraGrid
        };
        left.Children.Add(_identityExtraPanel);

        extraToggle.MouseLeftButtonDown += OnIdentityHeaderMouseDown;

        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        var image = new StackPanel
        {
            Margin = new Thickness(12, 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The 68-unit image inside the 74-unit host leaves 3 units per side, 1 of which is the
        // border.
        _imagePreview = new Image { Width = 68, Height = 68, Stretch = Stretch.Uniform };
        var imageHost = new Border
        {
            Width = 74,
            Height = 74,
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = _imagePreview,
            ToolTip = UiStrings.Iyy()
        };
        image.Children.Add(imageHost);

        var imageButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        };
        var btnImage = FormKit.OutlineActionButton(UiStrings.IyZ(), 56, false);
        btnImage.Height = 24;
        btnImage.FontSize = 11;
        btnImage.Padding = new Thickness(4, 0, 4, 0);
        btnImage.Click += OnPickImageClick;
        // A narrow 24-unit square button with zero padding so its short label fits.
        var btnDelImage = FormKit.OutlineActionButton(UiStrings.Eiv(), 24, true);
        btnDelImage.Height = 24;
        btnDelImage.FontSize = 11;
        btnDelImage.Padding = new Thickness(0);
        FormKit.Tooltip(btnDelImage, UiStrings.Iyz());
        btnDelImage.Click += OnClearImageClick;
        imageButtons.Children.Add(btnImage);
        imageButtons.Children.Add(CreateSpacer(4));
        imageButtons.Children.Add(btnDelImage);
        image.Children.Add(imageButtons);

        _imageHint = new TextBlock { Visibility = Visibility.Collapsed };
        Grid.SetColumn(image, 1);
        grid.Children.Add(image);

        // Must come after the FormKit.ComboField calls, because those assign _cmbType and
        // _cmbCategory through their out parameters. Both combos share the same display and value
        // member paths.
        _cmbType.ItemsSource = _itemTypes;
        _cmbType.DisplayMemberPath = UiStrings.gN();
        _cmbType.SelectedValuePath = UiStrings.Cww();
        _cmbType.SelectionChanged += OnTypeSelectionChanged;
        _cmbCategory.DisplayMemberPath = UiStrings.gN();
        _cmbCategory.SelectedValuePath = UiStrings.Cww();
        // Editable so a category name that is not in the list can be typed. Key presses and focus
        // loss are then handled by OnCategoryKeyDown and OnCategoryFocusChanged.
        _cmbCategory.IsEditable = true;
        _cmbCategory.PreviewKeyDown += OnCategoryKeyDown;
        _cmbCategory.LostKeyboardFocus += OnCategoryFocusChanged;

        var card = FormKit.Card(new Thickness(12, 10, 12, 10), 12, grid);
        card.Margin = new Thickness(0, 0, 0, 6);
        return card;
    }

    /// <summary>
    /// Stores the state first, then updates the UI. The null checks allow a call before
    /// BuildIdentitySection has created the panel and label. The collapsed label re-reads the
    /// visibility service, which gives the same choice as the initial text set in
    /// BuildIdentitySection.
    /// </summary>
    private void ApplyIdentityExtraExpanded(bool expanded)
    {
        _identityExtraExpanded = expanded;
        if (_identityExtraPanel != null)
            _identityExtraPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        if (_identityExtraToggleText != null)
        {
            var businessVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            _identityExtraToggleText.Text = expanded ? UiStrings.IZA() :
                businessVisible ? UiStrings.Iyu() : UiStrings.IyU();
        }
    }

    /// <summary>
    /// Bottom-aligns the checkbox in its grid cell with an 8-unit bottom margin, so it sits at the
    /// lower edge of a row shared with labelled input fields.
    /// </summary>
    private static FrameworkElement WrapCheckBox(CheckBox chk)
    {
        return new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 8),
            Children = { chk }
        };
    }

    /// <summary>
    /// Runs on the dispatcher after QuickAddCategory with the typed name; without a name it uses the
    /// fixed category name. An existing case-insensitive match is reused.
    /// A new row is selected only when the insert returns an id above zero. Any exception leaves
    /// the current selection as it was.
    /// </summary>
    private void SelectOrAddCategory(string name = null)
    {
        // The catch also ensures control returns normally to the dispatcher lambda in
        // QuickAddCategory, so its _catQuickAddBusy reset still runs after a failed insert.
        try
        {
            var targetName = name ?? UiStrings.FlN();
            // If _categories is null, existing is null and the method goes on to insert a new
            // category.
            var existing = _categories?.FirstOrDefault(c => string.Equals(c.Name, targetName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                _cmbCategory.SelectedValue = existing.Id;
                return;
            }

            var category = new ItemCategory();
            var newId = category.AddQuickCategoryToDb(targetName);
            // Cache invalidation and LoadLookupSources run before the selection, so the new id is
            // among the loaded categories when SelectedValue is set. An id of zero or below leaves
            // everything unchanged.
            if (newId > 0)
            {
                MelroliaCacheInvalidationService.MarkItemCategoriesDirty(UiStrings.IZa());
                LoadLookupSources();
                _cmbCategory.SelectedValue = newId;
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Example: typing "  Drinks " when a category "drinks" exists trims to "Drinks", matches it
    /// case-insensitively, selects its id and closes the drop-down without inserting. Only a name
    /// with no match reaches the deferred insert.
    /// </summary>
    private void QuickAddCategory(string text = null)
    {
        if (_catQuickAddBusy)
            return;

        // An explicit text argument takes precedence over the combo's current text; either is
        // trimmed before comparison.
        var normalized = (text ?? _cmbCategory.Text ?? UiStrings.EmptyValueText()).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return;

        // Returns early when the current selection already has a positive id and the same name, so
        // a focus loss after choosing from the list does nothing.
        if (_cmbCategory.SelectedItem is ItemEditorLookupItem selectedItem
            && selectedItem.Id > 0
            && string.Equals(selectedItem.Name, normalized, StringComparison.OrdinalIgnoreCase))
            return;

        var existing = _categories?.FirstOrDefault(c => string.Equals(c.Name, normalized, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            _cmbCategory.SelectedValue = existing.Id;
            _cmbCategory.IsDropDownOpen = false;
            return;
        }

        // The flag is set before the add is queued and cleared once it has run, so a key press and
        // a focus loss arriving together queue only one add. At Background priority the add runs
        // after the key or focus event that triggered it has finished.
        _catQuickAddBusy = true;
        // The drop-down is closed right away, before the deferred add runs.
        _cmbCategory.IsDropDownOpen = false;
        Dispatcher.BeginInvoke(new Action(() => { SelectOrAddCategory(normalized); _catQuickAddBusy = false; }), System.Windows.Threading.DispatcherPriority.Background);
    }
}
}
