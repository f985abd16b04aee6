/*
 * Builds and runs the welcome page: the constructor either fills fixed preview values for the
 * designer or wires events, loads company and user data, starts a one-second clock timer and
 * schedules one deferred company refresh. Quick-access tiles come from a key selection that the
 * WPF picker dialog changes, that application settings persist, and that
 * `FilterAllowedQuickActions` narrows before display. Each tile is a WPF button with a custom
 * template, an icon and accent colour chosen from the key and its caption, and its key in `Tag`.
 * The remaining helpers build the WPF rows, capsules and cards, normalise text and convert GDI+
 * images into frozen WPF bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.XtraEditors;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using System.ComponentModel;
using System.Diagnostics;
using RalveDor.Models;
using RalveDor.Classes;

namespace RalveDor.AppForms.Home;

public partial class FrmHomeWelcome : XtraForm
{
    /// <summary>
    /// Visibility overrides keyed case-insensitively, so keys that differ only in letter case share
    /// one entry.
    /// </summary>
    private readonly Dictionary<string, bool> _startStepHiddenOverrides = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at `int.MinValue` rather than zero; nothing in this part assigns it.
    /// </summary>
    private int _startContextFiscalYearId = int.MinValue;
    /// <summary>
    /// Starts at `long.MinValue`; nothing in this part assigns it.
    /// </summary>
    private long _startContextEpoch = long.MinValue;

    #region Fields
    /// <summary>
    /// WinForms timer, so `OnClockTimerTick` runs on the UI thread and may touch controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new();

    /// <summary>
    /// Keys chosen in the picker, in display order; `PickQuickActions` replaces this list with the
    /// dialog's result.
    /// </summary>
    private List<string> _currentQuickKeys = new();
    /// <summary>
    /// Full action catalog; the picker is offered only the subset that `FilterAllowedQuickActions`
    /// keeps.
    /// </summary>
    private List<FrmHomeTab.QuickActionDef> _allQuickActions = new();
    /// <summary>
    /// Eight fallback keys, used when no stored selection is available.
    /// </summary>
    private readonly string[] _defaultQuickKeys =
    {
        MelroliaNavCatalog.WinEmployees, MelroliaNavCatalog.WinLoans, MelroliaNavCatalog.WinWithdrawals, MelroliaNavCatalog.WinMonthly,
        MelroliaNavCatalog.WinBalance, MelroliaNavCatalog.WinTurning, MelroliaNavCatalog.WinUsers, MelroliaNavCatalog.WinCertificates
    };

    #endregion

    #region Events
    /// <summary>
    /// Carries the key of the chosen quick action; nothing in this part raises it.
    /// </summary>
    public event Action<string>? QuickActionRequested;
    public event Action? NotificationCenterRequested;
    #endregion

    #region  Constructor
    /// <summary>
    /// A null catalog is handed straight to `SetAvailableQuickActions`, which decides how to treat
    /// it.
    /// </summary>
    public FrmHomeWelcome(IEnumerable<FrmHomeTab.QuickActionDef>? availableQuickActions = null)
    {
        // Theme, texts and responsive layout are applied before the designer check, so the
        // designer preview shows the same styling as run time.
        InitializeComponent();
        ApplyTheme();
        ApplyLocalizedTexts();
        InitializeResponsiveLayout();

        // In the designer, only static sample values are shown, and the method returns before any
        // event wiring, data loading or timer start.
        if (ShouldSkipLoad())
        {
            PopulatePreviewValues();
            return;
        }

        // Must be created before `RefreshCompanyLabels` and the deferred refresh, which read
        // company data.
        _companyInfo = new CompanyInfo();
        WireQuickCards();
        RefreshCompanyLabels();
        RefreshCurrentUser();
        RefreshClock();
        // Runs before `InitializeWelcomeHost`, so the catalog is already known when the host is
        // built.
        SetAvailableQuickActions(availableQuickActions);
        InitializeWelcomeHost();
        // The handle usually does not exist yet at this point, so the refresh waits for
        // `HandleCreated`.
        ScheduleDeferredRefresh();

        // Ticks every 1000 ms so the clock label can advance once per second.
        _timer.Interval = 1000;
        _timer.Tick += OnClockTimerTick;
        _timer.Start();

        // Gives a hook for cleanup such as stopping `_timer` and removing event subscriptions when
        // the form goes away.
        this.Disposed += OnFormDisposed;
    }
    #endregion

    #region Design / WPF layout helpers

    /// <summary>
    /// True in the designer: design mode, design-time licensing, or a designer host process.
    /// </summary>
    private bool ShouldSkipLoad()
    {
        // `Process.GetCurrentProcess` can throw; in that case the method answers "not the
        // designer" and the normal load runs.
        try
        {
            if (DesignMode)
                return true;

            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return true;

            // Process names are compared case-insensitively: `devenv` must match exactly, while
            // the other two names only need to appear somewhere in the name.
            string proc = Process.GetCurrentProcess().ProcessName ?? "";
            return proc.Equals("devenv", StringComparison.OrdinalIgnoreCase)
                   || proc.IndexOf("Designer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   proc.IndexOf("Solrelin", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch (InvalidOperationException)
        {
            // The process could not be inspected, so the method falls back to a normal run.
            return false;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
    #endregion

    /// <summary>
    /// Fills every label with fixed sample text so the layout can be judged in the designer without
    /// any database or service.
    /// </summary>
    private void PopulatePreviewValues()
    {
        // Uses a fixed timestamp so the greeting shown in the designer does not change with the
        // clock.
        ApplyGreeting(GetGreetingForHour(new DateTime(2025, 5, 20, 10, 30, 45)));
        lblCurrentUser.Text = "مدير النظام";
        lblDate.Text = "الأحد، 29 يونيو 2023";
        lblTime.Text = "11:35:16 ص";
        lblInfoCompany.Text = "شركة الحلول المتقدمة للتطوير";
        lblInfoActivity.Text = "الحلول البرمجية";
        lblInfoAddress.Text = "المهندسين";
        lblInfoPhone.Text = "01000000000";
        lblInfoEmail.Text = "info@company.example";
        lblInfoCurrency.Text = "ر.س";
        ApplyDefaultQuickCards();
    }

    /// <summary>
    /// Binds six card/icon/caption triples; the cards are fixed controls, so there are always
    /// exactly six slots.
    /// </summary>
    private void WireQuickCards()
    {
        BindQuickCardClick(cardQuick01, lblQuick01Icon, lblQuick01Caption);
        BindQuickCardClick(cardQuick02, lblQuick02Icon, lblQuick02Caption);
        BindQuickCardClick(cardQuick03, lblQuick03Icon, lblQuick03Caption);
        BindQuickCardClick(cardQuick04, lblQuick04Icon, lblQuick04Caption);
        BindQuickCardClick(cardQuick05, lblQuick05Icon, lblQuick05Caption);
        BindQuickCardClick(cardQuick06, lblQuick06Icon, lblQuick06Caption);

        // Removing before adding keeps one subscription even if this method runs more than once;
        // the same pattern is used for `Shown` and `CompanyInfoSaved` below.
        pnlQuickCards.MouseWheel -= HandleQuickCardsWheel;
        pnlQuickCards.MouseWheel += HandleQuickCardsWheel;

        // Hooks wheel scrolling on the whole form tree starting from the form itself.
        AttachWheelScrolling(this);

        // تحديث الهوية عند أول عرض (قد تكون الخدمة قد انتهت أثناء الإقلاع).
        Shown -= OnWelcomeShown;
        Shown += OnWelcomeShown;

        // حفظ معلومات الشركة ينعش بيانات الترحيب.
        FrmComInFo.CompanyInfoSaved -= OnCompanyInfoSaved;
        FrmComInFo.CompanyInfoSaved += OnCompanyInfoSaved;
    }

    /// <summary>من الخدمة (خيط خلفي) — تحديث بعد حفظ معلومات الشركة.</summary>
    private void OnCompanyInfoSaved()
    {
        try
        {
            // If a save completes before the handle exists or after disposal, it is dropped;
            // `BeginInvoke` needs a live handle.
            if (IsDisposed || Disposing || !IsHandleCreated)
                return;
            // When called from a worker thread, the method posts itself to the UI thread and
            // returns there, because `ReloadCompanyInfo` touches controls.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(OnCompanyInfoSaved));
                return;
            }

            ReloadCompanyInfo();
        }
        catch (ObjectDisposedException)
        {
            /* Late save-complete race after navigation replaces this tab. */
        }
        catch (InvalidOperationException)
        {
            /* Handle being destroyed. */
        }
    }

    private void OnWelcomeShown(object? sender, EventArgs e)
    {
        // Layout runs only once the form is visible, since sizes are final only after it is shown.
        RunResponsiveLayout();
        panelMain.Focus();
        // Does nothing if the constructor already scheduled the refresh, because
        // `_deferredCompanyRefreshScheduled` stays true.
        ScheduleDeferredRefresh();
        RestoreCursor();
    }

    /// <summary>
    /// Runs one deferred company refresh, waiting for the window handle when it does not exist yet.
    /// </summary>
    private void ScheduleDeferredRefresh()
    {
        // The flag makes this a one-shot per form; later calls return without scheduling a second
        // refresh.
        if (ShouldSkipLoad() || IsDisposed || Disposing || _deferredCompanyRefreshScheduled)
            return;

        // Set before dispatch so that a re-entrant call during the refresh cannot schedule another
        // one.
        _deferredCompanyRefreshScheduled = true;

        void DeferredRefresh() => ReloadCompanyInfo();

        // With a handle, the refresh runs synchronously on the UI thread or is posted to it from
        // another thread.
        if (IsHandleCreated)
        {
            try
            {
                // Run directly on the UI thread; posted with `BeginInvoke` from any other thread.
                if (InvokeRequired)
                    BeginInvoke(new Action(DeferredRefresh));
                else
                    DeferredRefresh();
            }
            catch (InvalidOperationException)
            {
                // Posting failed, probably because the handle is being torn down, so the flag is
                // cleared to let a later call try again.
                _deferredCompanyRefreshScheduled = false;
            }
        }
        else
        {
            // Declared null first so the lambda can refer to itself and unsubscribe; the handler
            // then runs once at most.
            EventHandler? handleCreated = null;
            handleCreated = (_, __) =>
            {
                // Unsubscribes before refreshing, so a recreated handle does not trigger a second
                // refresh.
                HandleCreated -= handleCreated;
                DeferredRefresh();
            };
            HandleCreated += handleCreated;
        }
    }

    private void PickQuickActions()
    {
        // Assigned only inside the try; any exception or a cancelled dialog returns before this
        // value is used.
        List<string> selection;
        try
        {
            // The picker offers only filtered actions, while its initial checks come from the
            // current selection, which may hold keys the filter dropped.
            List<FrmHomeTab.QuickActionDef> catalog = FilterAllowedQuickActions(_allQuickActions);
            List<string> current = _currentQuickKeys ?? new List<string>();

            // `using` disposes the dialog when this block ends, whether or not it was confirmed.
            using var dlg = new WpfQuickAccessPickerWindow(catalog, current);
            // Makes this form the Win32 owner of the WPF window, so the dialog stays on top of it;
            // reading `Handle` creates the handle if it does not exist yet.
            new System.Windows.Interop.WindowInteropHelper(dlg).Owner = Handle;
            // `ShowDialog` returns `bool?`; both false and null count as cancel and leave the
            // selection unchanged.
            if (dlg.ShowDialog() != true)
                return;

            // A confirmed but null selection becomes an empty list, which leaves no quick actions.
            selection = dlg.SelectedKeys ?? new List<string>();
        }
        catch (Exception ex)
        {
            RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, "FrmHomeWelcome.PromptQuickAccessPicker", "dlg.ShowDialog");
            RalveDor.AppForms.WpfNative.DaqiqDialogs.ErrorFromException(this,
                PublicWorkerArabicCommon.ArCurrentCompany,
                PublicWorkerArabicCommon.ArCouldNotOpenQuickSettings,
                PublicWorkerArabicCommon.ArErrorDetails, ex);
            return;
        }

        // The in-memory selection changes first, so the tiles update even if saving below fails.
        _currentQuickKeys = selection;
        // Goes back to the first page, because the old offset may be past the end of a shorter
        // selection.
        _quickStartIndex = 0;

        try
        {
            // The serialised selection is written to application settings and saved at once; a
            // failure only shows an alert.
            global::App.AppSettings2.Default.QuickActions = BuildQuickActionsValue(_currentQuickKeys);
            global::App.AppSettings2.Default.Save();
        }
        catch (Exception exSave)
        {
            RalveDor.Models.DaqiqErrorHandling.TryLogException(exSave, RalveDor.Models.DaqiqErrorCategory.Ui, "FrmHomeWelcome.PromptQuickAccessPicker", "SaveQuickActions");
            RalveDor.Classes.ClsMain.Instance.ShowErrorAlert(PublicWorkerArabicCommon.ArCouldNotSaveQuickAccessSettings);
        }

        // Runs after the save attempt whatever its outcome, so the display always matches
        // `_currentQuickKeys`.
        try
        {
            ShowQuickPage();
            RefreshQuickActions();
        }
        catch (Exception exUi)
        {
            RalveDor.Models.DaqiqErrorHandling.TryLogException(exUi, RalveDor.Models.DaqiqErrorCategory.Ui, "FrmHomeWelcome.PromptQuickAccessPicker", "RebuildQuickCardsFromCurrentSelection");
            RalveDor.AppForms.WpfNative.DaqiqDialogs.ErrorFromException(
                this,
                PublicWorkerArabicCommon.ArCurrentCompany,
                PublicWorkerArabicCommon.ArCouldNotRebuildQuickAccessCards,
                PublicWorkerArabicCommon.ArErrorDetails,
                exUi);
        }
    }

    /// <summary>
    /// Only user-selected, layout-creatable keys are shown in welcome quick access.
    /// </summary>
    private static List<FrmHomeTab.QuickActionDef> FilterAllowedQuickActions(IEnumerable<FrmHomeTab.QuickActionDef> actions)
    {
        // A null input becomes an empty list. Start-wizard keys and the `WinTurning` and
        // `WinClearDB` keys are always removed, in any letter case.
        var usable = (actions ?? Enumerable.Empty<FrmHomeTab.QuickActionDef>())
            .Where(a => !(HomeTab_QuickActions.IsStartWizardNavKey(a.Key)
                || string.Equals(a.Key, MelroliaNavCatalog.WinTurning, StringComparison.OrdinalIgnoreCase)
                || string.Equals(a.Key, MelroliaNavCatalog.WinClearDB, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Second stage: an action is kept only if `TryCreateSecurityLayoutControl` reports true
        // for its key.
        try
        {
            return usable
                .Where(a => MelroliaShellCommands.TryCreateSecurityLayoutControl(a.Key, out _))
                .ToList();
        }
        catch (Exception ex)
        {
            RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Security, "FrmHomeWelcome.FilterAllowedQuickActions", "MelroliaShellCommands.TryCreateSecurityLayoutControl");
            RalveDor.Classes.ClsMain.Instance.ShowErrorAlert("حدث خطأ أثناء فحص قائمة الشاشات.");
            // If the check throws part way, the first-stage list is returned, so the second stage
            // then filters nothing.
            return usable;
        }
    }

    /// <summary>
    /// The tile's key is kept in `Tag`, and every tile shares `OnTaggedButtonClicked` as its click
    /// handler.
    /// </summary>
    private System.Windows.Controls.Button CreateQuickButton(string key, Dictionary<string, string> glyphsByText)
    {
        // أيقونة + نص داخل عمود واحد، المحتوى مركزي
        var contentColumn = new System.Windows.Controls.StackPanel
        {
            VerticalAlignment   = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        // 26 is the normal-density icon size; `ApplyTileSize` changes it to 22 in compact density,
        // so the two values must stay in step.
        var iconText = new System.Windows.Controls.TextBlock
        {
            Text = ResolveGlyph(key, glyphsByText),
            FontFamily = new System.Windows.Media.FontFamily(MaterialIcons.FontFamilyName),
            FontSize = 26,
            Foreground = new System.Windows.Media.SolidColorBrush(GetAccentColor(key)),
            TextAlignment = System.Windows.TextAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 0, 4)
        };
        contentColumn.Children.Add(iconText);

        // اسم الشاشة تحت الأيقونة مباشرة
        var titleText = new System.Windows.Controls.TextBlock
        {
            Text = GetQuickActionCaption(key),
            FontFamily = GetFontFamily(),
            FontSize = 11,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(15, 23, 42)),
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            MaxHeight = 36,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        contentColumn.Children.Add(titleText);

        // Background, border and padding set here reach the screen only through the template
        // bindings of `CreateTileStyle`.
        var tile = new System.Windows.Controls.Button
        {
            Content = contentColumn,
            Tag = key,
            ToolTip = GetQuickActionCaption(key), // مسمى الشاشة
            Margin = new System.Windows.Thickness(4, 0, 4, 8),
            Padding = new System.Windows.Thickness(8, 4, 8, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            BorderThickness = new System.Windows.Thickness(1),
            BorderBrush = RalveDor.AppForms.WpfNative.FormKit.LineBrush(),
            Background = RalveDor.AppForms.WpfNative.FormKit.ReadOnlyFieldBrush(),
            Cursor = System.Windows.Input.Cursors.Hand,
            Style = CreateTileStyle(14),
            Focusable = true,
            IsTabStop = true
        };

        // `ApplyTileSize` runs last, once `Content` is set, because it finds the icon through the
        // content panel.
        tile.Click += OnTaggedButtonClicked;
        ApplyTileSize(tile);
        return tile;
    }

    private void ApplyTileSize(System.Windows.Controls.Button? tile)
    {
        // A null tile is ignored, so callers can pass a cast result directly.
        if (tile is null) return;

        // Height follows `_wpfCompactDensity`, so this method has to be run again on each tile
        // when the density changes.
        tile.Height = _wpfCompactDensity ? QuickTileHeightCompact : QuickTileHeight;
        var stack = tile.Content as System.Windows.Controls.StackPanel;
        // Expects the layout that `CreateQuickButton` builds: a `StackPanel` whose first child is
        // the icon `TextBlock`; any other content changes only the height.
        var iconText = stack is { Children.Count: > 0 } ? stack.Children[0] as System.Windows.Controls.TextBlock : null;
        if (iconText is not null)
            iconText.FontSize = _wpfCompactDensity ? 22 : 26;
    }

    private System.Windows.Controls.StackPanel CreateInfoRow(string label, string value)
    {
        // Right-to-left horizontal row: in reading order the label comes first and then the value.
        return new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Children =
            {
                new System.Windows.Controls.TextBlock
                {
                    // Drawn in the icon font, so `label` is meant to hold a glyph, not readable
                    // text.
                    Text = label,
                    FontFamily = new System.Windows.Media.FontFamily(MaterialIcons.FontFamilyName),
                    FontSize = 13,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(59, 130, 246)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 0, 0, 0)
                },
                new System.Windows.Controls.TextBlock
                {
                    Text = Localization2.UiStrings.ReferenceSeparator() + value,
                    FontFamily = GetFontFamily(),
                    FontSize = 12.5,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(15, 23, 42)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            }
        };
    }

    /// <summary>كبسولة لكل سطر.</summary>
    private System.Windows.Controls.Border CreateFieldRow(string glyph, System.Windows.Controls.TextBlock text)
    {
        // Rounded pale capsule with a 4-unit bottom margin that spaces stacked rows.
        var capsule = new System.Windows.Controls.Border
        {
            CornerRadius    = new System.Windows.CornerRadius(10),
            Background      = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(248, 250, 252)), // #F8FAFC
            BorderBrush     = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(241, 245, 249)), // #F1F5F9
            BorderThickness = new System.Windows.Thickness(1),
            Padding         = new System.Windows.Thickness(9, 4, 9, 4),
            Margin          = new System.Windows.Thickness(0, 0, 0, 4)
        };

        // Forced left-to-right, so column 0 (auto width, icon) is on the left and the star column
        // takes the rest, whatever direction the parent has.
        var grid = new System.Windows.Controls.Grid { FlowDirection = System.Windows.FlowDirection.LeftToRight };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

        var iconTb = new System.Windows.Controls.TextBlock
        {
            Text = glyph,
            FontFamily = new System.Windows.Media.FontFamily(MaterialIcons.FontFamilyName),
            FontSize = 13,
            Foreground = new System.Windows.Media.SolidColorBrush(
                             System.Windows.Media.Color.FromRgb(59, 130, 246)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 0, 0)
        };
        System.Windows.Controls.Grid.SetColumn(iconTb, 0);
        grid.Children.Add(iconTb);

        // Overwrites the caller's margin; because `text` is added as a child here, it must not
        // already belong to another panel, or WPF throws.
        text.Margin = new System.Windows.Thickness(0, 0, 12, 0);
        System.Windows.Controls.Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        capsule.Child = grid;
        return capsule;
    }

    private System.Windows.Controls.TextBlock CreateHintText(string text)
    {
        // Right-aligned and wrapping, for right-to-left hint text in narrow areas.
        return new System.Windows.Controls.TextBlock
        {
            Text          = text,
            Foreground    = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(31, 41, 55)),
            FontFamily    = GetFontFamily(),
            FontSize      = 11.4,
            FontWeight    = System.Windows.FontWeights.SemiBold,
            TextWrapping  = System.Windows.TextWrapping.Wrap,
            TextAlignment = System.Windows.TextAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
    }

    private System.Windows.Controls.Border CreateCardBorder(
        System.Windows.Thickness margin,
        double radius,
        System.Windows.Media.Color background)
    {
        // Every card gets the same light border and soft shadow; only margin, corner radius and
        // fill vary by caller.
        return new System.Windows.Controls.Border
        {
            Margin = margin,
            CornerRadius = new System.Windows.CornerRadius(radius),
            Background = new System.Windows.Media.SolidColorBrush(background),
            BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(226, 232, 240)),
            BorderThickness = new System.Windows.Thickness(1),
            SnapsToDevicePixels = true,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(15, 23, 42),
                Opacity = 0.08,
                BlurRadius = 14,
                ShadowDepth = 3,
                Direction = 270
            }
        };
    }

    /// <summary>
    /// Replacing the template removes the default button chrome; the new template has no triggers,
    /// so hover and press visuals come only from what the caller sets.
    /// </summary>
    private System.Windows.Style CreateTileStyle(double radius)
    {
        var style = new System.Windows.Style(typeof(System.Windows.Controls.Button));

        var contentPresenter = new System.Windows.FrameworkElementFactory(
            typeof(System.Windows.Controls.ContentPresenter));
        contentPresenter.SetValue(System.Windows.Controls.ContentPresenter.HorizontalAlignmentProperty,
            System.Windows.HorizontalAlignment.Center);
        contentPresenter.SetValue(System.Windows.Controls.ContentPresenter.VerticalAlignmentProperty,
            System.Windows.VerticalAlignment.Center);

        var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty,
            new System.Windows.CornerRadius(radius));
        // Template bindings make the border follow the button's own `Background`, `BorderBrush`,
        // `BorderThickness` and `Padding`, as set in `CreateQuickButton`.
        border.SetValue(System.Windows.Controls.Border.BackgroundProperty,
            new System.Windows.TemplateBindingExtension(
                System.Windows.Controls.Button.BackgroundProperty));
        border.SetValue(System.Windows.Controls.Border.BorderBrushProperty,
            new System.Windows.TemplateBindingExtension(
                System.Windows.Controls.Button.BorderBrushProperty));
        border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty,
            new System.Windows.TemplateBindingExtension(
                System.Windows.Controls.Button.BorderThicknessProperty));
        border.SetValue(System.Windows.Controls.Border.PaddingProperty,
            new System.Windows.TemplateBindingExtension(
                System.Windows.Controls.Button.PaddingProperty));
        border.AppendChild(contentPresenter);

        // Tree: `Border` (rounded by `radius`) wrapping one centred `ContentPresenter`.
        var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button))
        {
            VisualTree = border
        };

        // A new style is built on each call, so every tile gets its own copy.
        style.Setters.Add(new System.Windows.Setter(
            System.Windows.Controls.Control.TemplateProperty, template));
        style.Setters.Add(new System.Windows.Setter(
            System.Windows.UIElement.SnapsToDevicePixelsProperty, true));
        return style;
    }

    private System.Windows.Media.Color GetAccentColor(string key)
    {
        // Lowercased so the key can be matched by `Contains`; the Arabic caption is matched as it
        // is.
        string normalizedKey = (key ?? string.Empty).ToLowerInvariant();
        string layoutTitle = GetQuickActionCaption(key);
        string normalizedTitle = layoutTitle ?? string.Empty;

        // First match wins, so the order of these checks decides the colour when a key or caption
        // fits more than one group; for example, a caption containing "رصيد" reaches the orange
        // branch.
        if (normalizedKey.Contains(MelroliaNavCatalog.WinEmployees)
            || normalizedTitle.Contains("العاملين")
            || normalizedTitle.Contains("العامل"))
        {
            return System.Windows.Media.Color.FromRgb(37, 99, 235);
        }
        if (normalizedKey.Contains(MelroliaNavCatalog.WinLoans)
            || normalizedTitle.Contains("السلف")
            || normalizedTitle.Contains("السلفة"))
        {
            return System.Windows.Media.Color.FromRgb(124, 58, 237);
        }
        if (normalizedKey.Contains(MelroliaNavCatalog.WinWithdrawals)
            || normalizedKey.Contains(MelroliaNavCatalog.WinPayroll)
            || normalizedKey.Contains(MelroliaNavCatalog.WinLineCash)
            || normalizedTitle.Contains("المنصرف")
            || normalizedTitle.Contains("الصرف")
            || normalizedTitle.Contains("مسيرات")
            || normalizedTitle.Contains("خط سلامة"))
        {
            return System.Windows.Media.Color.FromRgb(5, 150, 105);
        }
        if (normalizedKey.Contains(MelroliaNavCatalog.WinMonthly)
            || normalizedKey.Contains(MelroliaNavCatalog.WinBalance)
            || normalizedTitle.Contains("شهرية")
            || normalizedTitle.Contains("رصيد"))
        {
            return System.Windows.Media.Color.FromRgb(234, 88, 12);
        }
        if (normalizedKey.Contains(MelroliaNavCatalog.WinDeposit)
            || normalizedKey.Contains(MelroliaNavCatalog.WinTurning)
            || normalizedTitle.Contains("التوريد")
            || normalizedTitle.Contains("تسليم"))
        {
            return System.Windows.Media.Color.FromRgb(14, 116, 144);
        }
        if (normalizedKey.Contains(MelroliaNavCatalog.WinCertificates)
            || normalizedTitle.Contains("الشهادات")
            || normalizedTitle.Contains("شهادة"))
        {
            return System.Windows.Media.Color.FromRgb(79, 70, 229);
        }

        // Fallback blue, the same colour as the info-row and capsule icons.
        return System.Windows.Media.Color.FromRgb(59, 130, 246);
    }

    /// <summary>
    /// Maps nav item `Name` to `Glyph` for the requested names only, ignoring letter case.
    /// </summary>
    private static Dictionary<string, string> BuildGlyphLookup(List<string> allowedTexts)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Null or empty input returns an empty map, so `ResolveGlyph` falls back to keyword
        // matching.
        if (allowedTexts is null || allowedTexts.Count == 0) return map;

        // A set gives a constant-time membership test for each catalog item.
        var needed = new HashSet<string>(allowedTexts, StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var grp in MelroliaNavCatalog.GetGroups())
            {
                if (grp?.Children is null) continue;
                foreach (var item in grp.Children)
                {
                    if (item is null || string.IsNullOrWhiteSpace(item.Name)) continue;
                    if (!needed.Contains(item.Name)) continue;
                    // When a name appears in several groups, the first glyph found is kept.
                    if (!map.ContainsKey(item.Name)) map[item.Name] = item.Glyph;
                }
            }
        }
        catch (Exception ex)
        {
            // A catalog failure is only logged; the partial map built so far is still returned.
            RalveDor.Models.DaqiqErrorHandling.LogNonCritical(ex, "FrmHomeWelcome.BuildMenuGlyphMap", RalveDor.Models.DaqiqErrorCategory.Ui);
        }
        return map;
    }

    private string ResolveGlyph(string? key, Dictionary<string, string>? glyphsByText)
    {
        // The map is looked up by the action key, so a hit needs an item `Name` equal to the key;
        // a blank glyph counts as a miss.
        if (glyphsByText is not null &&
            glyphsByText.TryGetValue(key ?? string.Empty, out string? g) &&
            !string.IsNullOrWhiteSpace(g))
        {
            return g;
        }

        // Fallback: the key (lowercased) and the caption are tested against keywords in the order
        // below, and the first match wins.
        string normalizedKey = (key ?? string.Empty).ToLowerInvariant();
        string title = GetQuickActionCaption(key) ?? string.Empty;

        // These earlier, more specific checks come before the general ones further down, so their
        // icons take priority.
        if (normalizedKey.Contains(MelroliaNavCatalog.WinEmployees) || title.Contains("العاملين") || title.Contains("العامل"))
            return MaterialIcons.AccountGroupQuick;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinLoans) || title.Contains("السلف") || title.Contains("السلفة"))
            return MaterialIcons.WalletForward;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinWithdrawals) || title.Contains("المنصرف"))
            return MaterialIcons.ArrowUpBoldCircleOutline;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinMonthly) || title.Contains("شهرية"))
            return MaterialIcons.CalendarMonth;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinDeposit) || title.Contains("التوريد"))
            return MaterialIcons.BankDeposit;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinCertificates) || title.Contains("الشهادات") || title.Contains("شهادة"))
            return MaterialIcons.Certificate;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinDashboard) || title.Contains("الرئيسية")) return MaterialIcons.Home;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinPayroll) || title.Contains("المسيرات")) return MaterialIcons.FileTableOutline;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinLineCash) || title.Contains("خط سلامة")) return MaterialIcons.ArrowUpBoldCircleOutline;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinBalance) || title.Contains("رصيد")) return MaterialIcons.CalendarMonth;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinTurning) || title.Contains("تسليم") || title.Contains("ترحيل")) return MaterialIcons.BankDeposit;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinBackup) || title.Contains("النسخ") || title.Contains("الاحتياط")) return MaterialIcons.CloudArrowDownOutline;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinRestore) || title.Contains("استرداد")) return MaterialIcons.CloudArrowUpOutline;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinAttendance) || title.Contains("الحضور")) return MaterialIcons.CalendarCheckOutline;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinReports) || title.Contains("التقارير")) return MaterialIcons.ChartBoxOutline;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinUsers) || title.Contains("المستخدمين")) return MaterialIcons.AccountCogOutline;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinSettings) || title.Contains("الإعدادات")) return MaterialIcons.InformationOutline;
        if (normalizedKey.Contains(MelroliaNavCatalog.WinCompInfo) || title.Contains("معلومات الفرع") || title.Contains("الهوية"))
            return MaterialIcons.OfficeBuilding;
        // Used when nothing matches.
        return MaterialIcons.FileTableOutline;
    }

    private void SetTextIfChanged(System.Windows.Controls.TextBlock? target, string? value)
    {
        // A null target is ignored.
        if (target is null) return;

        // Blank or null input shows the localized empty marker; other input is shown trimmed.
        string text = string.IsNullOrWhiteSpace(value) ? Localization2.UiStrings.EmptyMarker() : value!.Trim();
        // Assigns only on change, so the text property is not set again when nothing has changed.
        if (target.Text != text)
            target.Text = text;
    }

    private string StripLabelPrefix(string? text)
    {
        // Null or blank input returns the empty marker.
        if (string.IsNullOrWhiteSpace(text))
            return Localization2.UiStrings.EmptyMarker();

        string value = text!.Trim();
        // Only the first colon counts, so "A: B: C" becomes "B: C".
        int colonIndex = value.IndexOf(':');
        // A colon at the very end leaves the text unchanged: "Phone:" gives index 5, and 5 + 1 < 6
        // is false, so the result is "Phone:".
        if (colonIndex >= 0 && colonIndex + 1 < value.Length)
            value = value.Substring(colonIndex + 1).Trim();

        // If nothing but spaces follows the colon, the empty marker is returned.
        return !string.IsNullOrWhiteSpace(value) ? value : Localization2.UiStrings.EmptyMarker();
    }

    /// <summary>
    /// Every WPF text element built here uses the one shared font instance.
    /// </summary>
    private System.Windows.Media.FontFamily GetFontFamily() => WpfUiFontShared;

    /// <summary>صورة كـ BitmapSource.</summary>
    private System.Windows.Media.Imaging.BitmapSource? ConvertToBitmapSource(System.Drawing.Image? source)
    {
        // Null input gives null.
        if (source is null) return null;
        // Draws into a new bitmap so that saving works on that copy, not on the caller's image,
        // which stays untouched.
        using var clone = new System.Drawing.Bitmap(source);
        using var ms = new System.IO.MemoryStream();
        // PNG keeps alpha, and `PreservePixelFormat` below keeps the decoded pixel format.
        clone.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        // `OnLoad` reads all pixels at once, so the frame stays valid after the stream is disposed
        // when the method returns.
        var decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(
            ms,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0];
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        frame.Freeze();
        return frame;
    }
}
