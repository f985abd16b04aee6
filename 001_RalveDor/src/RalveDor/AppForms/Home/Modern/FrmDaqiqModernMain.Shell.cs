/*
 * Builds and keeps current the main shell's status strip and its notification bell: a
 * right-to-left bar that shows the configured database, the active fiscal year with a selection
 * popup, the cost center, sync status, connection state, a clock and the version. The builder
 * methods create WPF elements and keep the changing ones in fields. The refresh methods update
 * those fields later and return early while they are still null, so the bar must be built before
 * any label shows data. Fiscal years are cached in _fiscalYears by LoadFiscalYears. The resolve,
 * menu and label code all read that cached list, and switching years also refreshes the labels,
 * the home view and the notifications. WinForms timers drive the clock and a periodic notification
 * refresh, and a 400 ms debounce timer folds bursts of refresh requests together before
 * PublishNotifications runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using App;
using RalveDor.AppClasses.BackgroundWorkers;
using RalveDor.AppClasses.Notifications;
using RalveDor.AppClasses.Sync;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.UI.Modern;
using RalveDor.AppClasses.UpdateTools;
using RalveDor.AppForms.Chart_of_Accounts;
using RalveDor.AppForms.ConectionSetting;
using RalveDor.AppForms.DataEntry;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.Journal_Entries;
using RalveDor.AppForms.Reports.AccountReport;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.Settings.Tax.Wpf;
using RalveDor.AppForms.Tools;
using RalveDor.AppForms.UserCenter;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.Services;
using RalveDor.Services.Telemetry;
using RalveDor.Services.Tax;
using IOPath = System.IO.Path;
using MySqlConnectionStringBuilder = MySql.Data.MySqlClient.MySqlConnectionStringBuilder;
using DataTableExtensions = System.Data.DataTableExtensions;
using EnumerableRowCollectionExtensions = System.Data.EnumerableRowCollectionExtensions;

namespace RalveDor.AppForms.Home.Modern
{
    public sealed partial class FrmDaqiqModernMain
    {
        /// <summary>
        /// Builds a three-column grid: the start cluster goes in auto column 0, a star column 1
        /// takes up the free width, and the end cluster goes in auto column 2. Because the grid is
        /// RightToLeft, column 0 sits at the right edge. This method assigns the label, button,
        /// popup and dot fields that the refresh methods test for null, so those methods do nothing
        /// until it has run.
        /// </summary>
        private UIElement BuildTopBar()
        {
            Grid bar = new Grid
            {
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                Background = ModernShellTheme.Surface,
                SnapsToDevicePixels = true
            };
            // Display formatting mode snaps glyphs to the pixel grid, which keeps the small 12 px
            // labels crisp.
            System.Windows.Media.TextOptions.SetTextFormattingMode(
                bar, System.Windows.Media.TextFormattingMode.Display);
            // A one-pixel line pinned to the top of the bar acts as a divider from the content
            // above it.
            Border border = new Border
            {
                Height = 1, Background = ModernShellTheme.Line,
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            // The line is added first so later children draw over it, and it spans all three
            // columns through SetColumnSpan below.
            bar.Children.Add(border);
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumnSpan(border, 3);

            // ----- Start cluster: database identity + fiscal year context -----------
            StackPanel start = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            start.Children.Add(ModernShellTheme.Glyph(ModernShellTheme.IconDatabase, 12, ModernShellTheme.Muted));
            _dbText = CreateLabel(ModernShellTheme.TextSoft, null);
            _dbText.Margin = new Thickness(6, 0, 0, 0);
            _dbText.MaxWidth = 320;
            start.Children.Add(_dbText);
            start.Children.Add(CreateSeparator());
            start.Children.Add(CreateLabel(ModernShellTheme.Muted, AppStrings.MainFiscalYearPrefix));
            _fiscalText = CreateLabel(ModernShellTheme.Text, null);
            _fiscalText.FontWeight = System.Windows.FontWeights.SemiBold;
            StackPanel fiscalContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            fiscalContent.Children.Add(_fiscalText);
            fiscalContent.Children.Add(ModernShellTheme.Glyph(ModernShellTheme.IconChevronDown, 8, ModernShellTheme.Muted));
            ((TextBlock)fiscalContent.Children[1]).Margin = new Thickness(6, 0, 0, 0);
            _fiscalButton = new System.Windows.Controls.Button
            {
                Style = ModernShellTheme.GhostButtonStyle, Content = fiscalContent, Height = 24,
                Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(4, 0, 0, 0),
                ToolTip = AppStrings.MainTooltipFiscalYear
            };
            // The popup opens above the fiscal-year button, and StaysOpen false makes it close
            // when the user clicks elsewhere.
            _fiscalPopup = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = _fiscalButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
                StaysOpen = false, AllowsTransparency = true
            };
            // A click closes the popup if it is open. Otherwise the menu is rebuilt from the
            // current _fiscalYears and active id, so the check mark and the list are never stale
            // when the popup appears.
            _fiscalButton.Click += (s, e) =>
            {
                if (_fiscalPopup.IsOpen) { _fiscalPopup.IsOpen = false; return; }
                _fiscalPopup.Child = BuildFiscalYearMenu();
                _fiscalPopup.IsOpen = true;
            };
            start.Children.Add(_fiscalButton);
            start.Children.Add(CreateSeparator());
            _costCenterText = CreateLabel(ModernShellTheme.TextSoft, null);
            start.Children.Add(_costCenterText);
            Grid.SetColumn(start, 0);
            bar.Children.Add(start);

            // ----- End cluster: sync + connection + clock + version -----------------
            StackPanel end = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The sync summary text is the whole content of a ghost button, so clicking the text
            // opens sync settings.
            _syncText = CreateLabel(ModernShellTheme.Primary, null);
            System.Windows.Controls.Button syncControl = new System.Windows.Controls.Button
            {
                Style = ModernShellTheme.GhostButtonStyle, Content = _syncText, Height = 24,
                Padding = new Thickness(8, 0, 8, 0), ToolTip = AppStrings.MainTooltipSyncSettings
            };
            syncControl.Click += (s, e) => OpenSyncSetting();
            end.Children.Add(syncControl);
            end.Children.Add(CreateSeparator());

            StackPanel connection = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The dot starts green with the ready text, and UpdateConnectionState recolors both
            // when the connection state changes.
            _connectionDot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = ModernShellTheme.Success, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            connection.Children.Add(_connectionDot);
            _connectionText = CreateLabel(ModernShellTheme.Muted, AppStrings.MainReady);
            _connectionText.Margin = new Thickness(6, 0, 0, 0);
            connection.Children.Add(_connectionText);
            System.Windows.Controls.Button connectionControl = new System.Windows.Controls.Button
            {
                Style = ModernShellTheme.GhostButtonStyle, Content = connection, Height = 24,
                Padding = new Thickness(6, 0, 6, 0), ToolTip = AppStrings.MainTooltipConnection
            };
            connectionControl.Click += (s, e) => OpenDbSettings();
            end.Children.Add(connectionControl);
            end.Children.Add(CreateSeparator());

            // The clock label starts empty and is filled by UpdateClock once StartClock runs.
            _clockText = CreateLabel(ModernShellTheme.TextSoft, null);
            _clockText.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            end.Children.Add(_clockText);
            end.Children.Add(CreateSeparator());
            // The version label is set once at build time and never refreshed.
            end.Children.Add(CreateLabel(ModernShellTheme.Faint, AppStrings.MainVersionPrefix + AppVersionInfo.Version));
            Grid.SetColumn(end, 2);
            bar.Children.Add(end);
            return bar;
        }

        /// <summary>
        /// Shared label factory: a null text becomes an empty string, and CharacterEllipsis trims
        /// long text when a MaxWidth is set, as with the 320 px database label.
        /// </summary>
        private static TextBlock CreateLabel(System.Windows.Media.Brush foreground, string text = null)
        {
            return new TextBlock
            {
                Text = text ?? string.Empty,
                FontFamily = ModernShellTheme.UiFont,
                FontSize = 12,
                Foreground = foreground,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        /// <summary>
        /// Returns a 1×14 vertical divider with 12 px of space on each side, placed between items
        /// in both clusters.
        /// </summary>
        private static UIElement CreateSeparator()
        {
            return new Border
            {
                Width = 1, Height = 14, Background = ModernShellTheme.Line,
                Margin = new Thickness(12, 0, 12, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Reads DbPath as a MySQL connection string and shows the display name resolved from its
        /// Database key. The tooltip shows the raw database name, for example MainDbPrefix followed
        /// by acct for a string whose Database is acct. An empty path, or a string the builder
        /// rejects with ArgumentException, leaves the disconnected text and clears the tooltip. The
        /// call then cascades to the cost center, sync and fiscal labels, so one call refreshes the
        /// whole start cluster.
        /// </summary>
        private void RefreshDatabaseLabel()
        {
            // This can run after the form begins disposing, or before BuildTopBar has created the
            // label, and both cases are skipped.
            if (IsDisposed || Disposing || _dbText == null) return;
            string dbName = AppStrings.MainDbDisconnected;
            string tooltip = null;
            string cs = AppSettingsStore.Default?.DbPath ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(cs))
            {
                try
                {
                    string configuredDatabase = new MySqlConnectionStringBuilder(cs).Database ?? string.Empty;
                    dbName = DbCompanyNameService.ResolveDisplayName(configuredDatabase);
                    // The tooltip is set only when a database name exists, so a string without one
                    // assigns null and removes any earlier tooltip.
                    if (!string.IsNullOrWhiteSpace(configuredDatabase)) tooltip = AppStrings.MainDbPrefix + configuredDatabase;
                }
                catch (ArgumentException) { }
            }
            _dbText.Text = dbName;
            _dbText.ToolTip = tooltip;
            RefreshCostCenterText();
            RefreshSyncStatus();
            RefreshFiscalYearText();
        }

        /// <summary>
        /// Reflect the operator's cost-center context in column 0. The name query
        /// runs on a background thread; results are guarded by a monotonic token +
        /// shown-id so a late reply can never overwrite a newer context.
        /// </summary>
        private void RefreshCostCenterText()
        {
            // The method does nothing until BuildTopBar has created the label.
            if (_costCenterText == null) return;
            int id = AppSettings2.Default.CurrentCostCenterID;
            // The token is bumped before the early return, so a lookup already in flight is also
            // invalidated when the context drops to no cost center.
            int query = ++_costCenterQuery;
            // With no applied database or a non-positive id, no query is made: the label shows the
            // shared empty text and the id is recorded as shown.
            if (!DatabaseAccess.IsDatabaseApplied || id <= 0)
            {
                _costCenterShownId = id;
                _costCenterText.Text = AppStrings.SharedEmpty;
                return;
            }
            // The placeholder appears only when the id changes. Re-querying the same id keeps the
            // current name visible until the reply arrives.
            if (id != _costCenterShownId) _costCenterText.Text = "...";
            // The lookup runs on the thread pool so a slow database does not block the UI thread.
            // Any exception becomes a null result instead of a faulted task.
            System.Threading.Tasks.Task
                .Run(() =>
                {
                    try { return DatabaseAccess.Get_Val("Aq_Name", "CostCenter", "ID=" + id); }
                    catch (Exception) { return null; }
                })
                .ContinueWith(task =>
                {
                    // The continuation runs on the default scheduler, off the UI thread, so the
                    // label is only touched inside BeginInvoke, and nothing is posted once the
                    // form is going away.
                    if (IsDisposed || Disposing || task.IsFaulted) return;
                    BeginInvoke(new Action(() =>
                    {
                        // Stale replies are dropped. For example, query 5 starts for id 3, then a
                        // switch to id 7 starts query 6. When the late reply for 5 arrives,
                        // _costCenterQuery is 6, so it is ignored.
                        if (IsDisposed || Disposing || query != _costCenterQuery) return;
                        // A null result, from a failed lookup or a missing row, shows the numeric
                        // id instead, such as 7.
                        string found = task.Result != null ? Convert.ToString(task.Result) : null;
                        _costCenterShownId = id;
                        _costCenterText.Text = found ?? id.ToString();
                    }));
                }, System.Threading.Tasks.TaskScheduler.Default);
        }

        private void RefreshSyncStatus()
        {
            if (_syncText != null)
                _syncText.Text = DaqiqSyncSettings.GetStatusSummary();
        }

        /// <summary>
        /// Reconnecting shows a warning color and Disconnected a danger color. Every other state,
        /// including the normal one, falls to the default of green with the ready text.
        /// _connectionText is not checked because BuildTopBar creates it together with the dot.
        /// </summary>
        private void UpdateConnectionState(DaqiqDatabaseConnectionState state)
        {
            if (_connectionDot == null) return;
            switch (state)
            {
                case DaqiqDatabaseConnectionState.Reconnecting:
                    _connectionDot.Background = ModernShellTheme.Warning;
                    _connectionText.Text = AppStrings.MainConnectionReconnecting;
                    break;
                case DaqiqDatabaseConnectionState.Disconnected:
                    _connectionDot.Background = ModernShellTheme.Danger;
                    _connectionText.Text = AppStrings.MainReadyNotConnected;
                    break;
                default:
                    _connectionDot.Background = ModernShellTheme.Success;
                    _connectionText.Text = AppStrings.MainReady;
                    break;
            }
        }

        /// <summary>
        /// When hybrid sync is the current mode or the hybrid engine is configured, the hybrid
        /// database settings screen opens through the host policy, behind a view-permission check,
        /// and the sync label is refreshed through the callback. Otherwise control falls through to
        /// the plain database settings dialog.
        /// </summary>
        private void OpenSettings()
        {
            if (DaqiqSyncSettings.CurrentSyncMode == SystemSyncMode.HybridSync ||
                DaqiqSyncSettings.IsHybridEngineConfigured)
            {
                if (!PermissionUI.EnsureCanView(RalveDor.AppForms.DbBackp.FrmHybridDatabaseSettings.PermKey, this)) return;
                DaqiqScreenHostPolicy.OpenByPolicy(
                    RalveDor.AppForms.DbBackp.FrmHybridDatabaseSettings.PermKey,
                    () => new RalveDor.AppForms.DbBackp.FrmHybridDatabaseSettings(),
                    this,
                    () => RefreshSyncStatus());
                return;
            }

            OpenDbSettings();
        }

        /// <summary>
        /// Shows FrmDbSettings modally, after a view-permission check keyed by the form's type
        /// name. The application restarts only when the dialog returns OK and also asks for a
        /// restart. That path returns early and skips the sync refresh, and the using block still
        /// disposes the dialog.
        /// </summary>
        private void OpenDbSettings()
        {
            if (!PermissionUI.EnsureCanView(typeof(FrmDbSettings).Name, this)) return;
            using (FrmDbSettings setting = new FrmDbSettings())
            {
                if (setting.ShowDialog(this) == DialogResult.OK && setting.RestartRequested)
                {
                    RestartApplication();
                    return;
                }
            }
            RefreshSyncStatus();
        }

        /// <summary>
        /// Loads the years and writes the resolved id straight into AppSettings2. Unlike
        /// SwitchFiscalYear, this does not go through DaqiqFiscalYearContext or refresh the home
        /// view and notifications. If loading fails, only the label is refreshed, against whatever
        /// list was cached before.
        /// </summary>
        private void ApplyDefaultFiscalYear()
        {
            if (LoadFiscalYears())
            {
                int selected = ResolveActiveFiscalYearId();
                if (selected > 0) AppSettings2.Default.ActiveFiscalYearID = selected;
            }
            RefreshFiscalYearText();
        }

        /// <summary>
        /// Changes the year only when the saved active id is unset or missing from the freshly
        /// loaded list. It then switches through SwitchFiscalYear so every dependent view
        /// refreshes. Otherwise, or when nothing resolves, it only refreshes the label.
        /// </summary>
        private void EnsureFiscalYearSelected()
        {
            if (!LoadFiscalYears()) return;
            int active = AppSettings2.Default.ActiveFiscalYearID;
            if (active <= 0 || !_fiscalYears.Any(row => row.Id == active))
            {
                int targetFiscalYearId = ResolveActiveFiscalYearId();
                if (targetFiscalYearId > 0)
                {
                    SwitchFiscalYear(targetFiscalYearId);
                    return;
                }
            }
            RefreshFiscalYearText();
        }

        /// <summary>
        /// Maps each row into a FiscalYearRow. The direct casts need ID, IsClosed, DateFrom and
        /// DateTo to hold non-null values of those types. An exception reports a database error and
        /// returns false, and _fiscalYears then keeps its previous contents. A DBNull name turns
        /// into an empty string through ToString.
        /// </summary>
        private bool LoadFiscalYears()
        {
            try
            {
                FiscalYear data = new FiscalYear();
                DataTable table = data.Data_Get_Years(true);
                var rows = from row in table.AsEnumerable()
                           select new FiscalYearRow
                           {
                               Id = (int)row["ID"],
                               Name = row["Aq_Name"] != null ? row["Aq_Name"].ToString() : string.Empty,
                               IsClosed = (bool)row["IsClosed"],
                               DateFrom = (DateTime)row["DateFrom"],
                               DateTo = (DateTime)row["DateTo"]
                           };
                _fiscalYears = rows.ToList();
                // Today's year id is stored only after the list succeeds, and
                // ResolveActiveFiscalYearId checks it against that list.
                _todayFiscalYearId = data.TryGetTodayFiscalYearId();
                return true;
            }
            catch (Exception ex)
            {
                ReportUnexpected(ex, DaqiqErrorCategory.Database);
                return false;
            }
        }

        /// <summary>
        /// Returns the first match in this order: the context's resolved id, today's year, the
        /// saved active id (each only if present in _fiscalYears), then the first open year in list
        /// order, then the first row, else 0. Example: rows 1 closed, 2 open, 3 open; the context
        /// returns 9, which is not listed, and today and active are 0, so the result is 2.
        /// </summary>
        private int ResolveActiveFiscalYearId()
        {
            int resolved = DaqiqFiscalYearContext.Resolve();
            if (resolved > 0 && _fiscalYears.Any(row => row.Id == resolved)) return resolved;

            int active = AppSettings2.Default.ActiveFiscalYearID;
            // FirstOrDefault gives 0 when no year is open, and the check below treats that as no
            // candidate.
            int firstOpen = _fiscalYears.Where(row => !row.IsClosed).Select(row => row.Id).FirstOrDefault();
            if (_todayFiscalYearId > 0 && _fiscalYears.Any(row => row.Id == _todayFiscalYearId))
                return _todayFiscalYearId;
            if (active > 0 && _fiscalYears.Any(row => row.Id == active))
                return active;
            if (firstOpen > 0) return firstOpen;
            return _fiscalYears.Count > 0 ? _fiscalYears[0].Id : 0;
        }

        /// <summary>
        /// Shows the Display text of the row matching the saved active id. When there is no match,
        /// for example id 0 or a year removed from the list, it shows the choose prompt.
        /// </summary>
        private void RefreshFiscalYearText()
        {
            if (_fiscalText == null) return;
            FiscalYearRow active = _fiscalYears.FirstOrDefault(row => row.Id == AppSettings2.Default.ActiveFiscalYearID);
            _fiscalText.Text = active != null ? active.Display : AppStrings.MainChoose;
        }

        /// <summary>Selection popup over the active-fiscal-year pill.</summary>
        private UIElement BuildFiscalYearMenu()
        {
            // The fixed 260 px width and RightToLeft flow match the bar. The heading is always
            // present, even when the list is empty.
            StackPanel panel = new StackPanel { Width = 260, FlowDirection = System.Windows.FlowDirection.RightToLeft };
            panel.Children.Add(new TextBlock
            {
                Text = AppStrings.MainFiscalYearHeading, FontFamily = ModernShellTheme.UiFont, FontSize = 12,
                FontWeight = System.Windows.FontWeights.SemiBold, Foreground = ModernShellTheme.Muted,
                Margin = new Thickness(14, 8, 14, 4)
            });
            // An empty list shows a message in place of rows, and the loop below then adds
            // nothing.
            if (_fiscalYears.Count == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = AppStrings.MainNoFiscalYears, FontFamily = ModernShellTheme.UiFont, FontSize = 12.5,
                    Foreground = ModernShellTheme.Muted, Margin = new Thickness(14, 6, 14, 10), TextWrapping = TextWrapping.Wrap
                });
            }
            foreach (FiscalYearRow item in _fiscalYears)
            {
                // The click handler closes over captured, so each row switches to its own year id.
                FiscalYearRow captured = item;
                bool isActive = captured.Id == AppSettings2.Default.ActiveFiscalYearID;
                Grid content = new Grid();
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Only the active row gets a check glyph in the 24 px first column, and its name
                // is also drawn semibold.
                if (isActive) content.Children.Add(ModernShellTheme.Glyph(ModernShellTheme.IconCheck, 12, ModernShellTheme.Primary));
                TextBlock label = new TextBlock
                {
                    Text = captured.Name, FontFamily = ModernShellTheme.UiFont, FontSize = 13,
                    Foreground = ModernShellTheme.Text, FontWeight = isActive ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal
                };
                Grid.SetColumn(label, 1);
                content.Children.Add(label);
                // The status pill uses the closed colors or the open success colors based on
                // IsClosed. Closed years stay selectable.
                UIElement pill = ModernShellTheme.Pill(captured.IsClosed ? AppStrings.StatusClosed : AppStrings.StatusOpen,
                    captured.IsClosed ? ModernShellTheme.Hover : ModernShellTheme.SuccessSoft,
                    captured.IsClosed ? ModernShellTheme.Muted : ModernShellTheme.Success, 10.5);
                Grid.SetColumn(pill, 2);
                content.Children.Add(pill);
                System.Windows.Controls.Button row = new System.Windows.Controls.Button
                {
                    Style = ModernShellTheme.GhostButtonStyle, Content = content,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                    Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(6, 1, 6, 1)
                };
                // The popup closes before switching. Picking the year that is already active is
                // ignored by SwitchFiscalYear.
                row.Click += (s, e) => { _fiscalPopup.IsOpen = false; SwitchFiscalYear(captured.Id); };
                panel.Children.Add(row);
            }
            return WrapPopup(panel);
        }

        /// <summary>
        /// Reloads the year list, for example after years are added or closed, and rebuilds the
        /// popup in place if it is open. It then refreshes the labels, the home view and
        /// notifications. If the reload fails, nothing else runs.
        /// </summary>
        internal void RefreshFiscalYearData()
        {
            if (!LoadFiscalYears()) return;
            if (_fiscalPopup != null && _fiscalPopup.IsOpen) _fiscalPopup.Child = BuildFiscalYearMenu();
            RefreshFiscalYearText();
            RefreshDatabaseLabel();
            _home?.RefreshAll();
            ScheduleNotificationRefresh();
        }

        /// <summary>
        /// Ids of zero or less, and the id already active, are ignored. RefreshFiscalYearText reads
        /// AppSettings2.Default.ActiveFiscalYearID, so the label shows the new year only after
        /// SetActiveFiscalYear has stored it there. Then the database label, home view and
        /// notifications refresh.
        /// </summary>
        private void SwitchFiscalYear(int fiscalYearId)
        {
            if (fiscalYearId <= 0 || fiscalYearId == AppSettings2.Default.ActiveFiscalYearID) return;
            DaqiqFiscalYearContext.SetActiveFiscalYear(fiscalYearId);
            RefreshFiscalYearText();
            RefreshDatabaseLabel();
            _home?.RefreshAll();
            ScheduleNotificationRefresh();
        }

        // ---------------------------------------------------------------- clock

        private void StartClock()
        {
            // Repeat calls are harmless. The WinForms timer ticks each second on the UI thread,
            // and the direct UpdateClock call fills the label before the first tick.
            if (_clockTimer != null) return;
            _clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _clockTimer.Tick += (s, e) => UpdateClock();
            _clockTimer.Start();
            UpdateClock();
        }

        private void StopClock()
        {
            if (_clockTimer == null) return;
            _clockTimer.Stop();
            _clockTimer.Dispose();
            // Clearing the field lets StartClock create a new timer later and makes UpdateClock
            // stop writing.
            _clockTimer = null;
        }

        private void UpdateClock()
        {
            // No work is done while the window is minimized, since the label cannot be seen. The
            // text catches up on the next tick after restore.
            if (_clockTimer == null || _clockText == null || WindowState == FormWindowState.Minimized) return;
            DateTime now = DateTime.Now;
            // hh is the 12-hour form, so 15:07 gives 03:07 with the PM suffix and 00:30 gives
            // 12:30 with the AM suffix. The suffix comes from the hour, not from the culture.
            string time = now.ToString("hh:mm", CultureInfo.InvariantCulture) + (now.Hour < 12 ? AppStrings.MainTimeAmSuffix : AppStrings.MainTimePmSuffix);
            // Invariant culture gives English day names, and the date is written day/month/year
            // after a separator dot.
            _clockText.Text = time + "  ·  " + now.ToString("dddd  dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        // ---------------------------------------------------------------- bell

        private UIElement BuildBellButton()
        {
            // A 38 px grid stacks the bell glyph and the count badge in one cell, and the badge is
            // aligned top-left over the icon.
            Grid glyph = new Grid { Width = 38, Height = 38 };
            glyph.Children.Add(ModernShellTheme.Glyph(ModernShellTheme.IconBell, 16, ModernShellTheme.OnNavy));
            _bellBadgeText = new TextBlock
            {
                FontFamily = ModernShellTheme.UiFont, FontSize = 10, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = ModernShellTheme.OnNavy,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The badge starts Hidden, which keeps its layout space, and it ignores hit testing so
            // clicks on it still reach the bell button.
            _bellBadge = new Border
            {
                MinWidth = 17, Height = 17, CornerRadius = new CornerRadius(9),
                BorderBrush = ModernShellTheme.Navy, BorderThickness = new Thickness(1.5),
                Padding = new Thickness(3, 0, 3, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(4, 3, 0, 0), Visibility = Visibility.Hidden,
                Background = ModernShellTheme.Danger,
                Child = _bellBadgeText, IsHitTestVisible = false
            };
            glyph.Children.Add(_bellBadge);
            System.Windows.Controls.Button bell = new System.Windows.Controls.Button
            {
                Style = ModernShellTheme.NavyGhostButtonStyle, Content = glyph, Padding = new Thickness(0), Width = 40, Height = 40,
                ToolTip = AppStrings.MainTooltipNotifications
            };
            // The button's content is only a glyph, so the automation name gives screen readers a
            // label.
            AutomationProperties.SetName(bell, AppStrings.MainTooltipNotifications);
            _bellPopup = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = bell, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true
            };
            // Toggles like the fiscal popup. Each opening rebuilds the panel from the latest
            // notification snapshot.
            bell.Click += (s, e) =>
            {
                if (_bellPopup.IsOpen) { _bellPopup.IsOpen = false; return; }
                _bellPopup.Child = BuildNotificationPanel();
                _bellPopup.IsOpen = true;
            };
            return bell;
        }

        /// <summary>
        /// Reads _notificationSnapshot once into a local so that the null check and the item list
        /// come from the same snapshot. A null snapshot shows an updating message. A snapshot with
        /// no items, or null Items, shows the empty message. Otherwise up to six items are listed,
        /// sorted by severity's numeric value and then by priority, both highest first.
        /// </summary>
        private UIElement BuildNotificationPanel()
        {
            StackPanel panel = new StackPanel { Width = 360, FlowDirection = System.Windows.FlowDirection.RightToLeft };
            panel.Children.Add(new TextBlock
            {
                Text = AppStrings.MainTooltipNotifications, FontFamily = ModernShellTheme.UiFont, FontSize = 14,
                FontWeight = System.Windows.FontWeights.Bold, Foreground = ModernShellTheme.Text,
                Margin = new Thickness(14, 10, 14, 6)
            });
            NotificationSnapshot snapshot = _notificationSnapshot;
            List<NotificationItem> items = snapshot?.Items?.OrderByDescending(i => (int)i.Severity).ThenByDescending(i => i.Priority).Take(6).ToList();
            if (snapshot == null)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = AppStrings.MainNotificationsUpdating, FontFamily = ModernShellTheme.UiFont,
                    FontSize = 12.5, Foreground = ModernShellTheme.Muted, Margin = new Thickness(14, 6, 14, 10)
                });
            }
            else if (items == null || items.Count == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = AppStrings.MainNoNotifications, FontFamily = ModernShellTheme.UiFont,
                    FontSize = 12.5, Foreground = ModernShellTheme.Muted, Margin = new Thickness(14, 6, 14, 10)
                });
            }
            else
            {
                foreach (NotificationItem item in items) panel.Children.Add(BuildNotificationItem(item));
            }
            StackPanel footer = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(12, 8, 12, 4) };
            System.Windows.Controls.Button refresh = ModernShellTheme.PrimaryButton(AppStrings.MainRefresh);
            // Refresh closes the popup before requesting an immediate refresh, so the next opening
            // shows the new snapshot.
            refresh.Click += (s, e) => { _bellPopup.IsOpen = false; RefreshNotificationNow(); };
            footer.Children.Add(refresh);
            panel.Children.Add(footer);
            return WrapPopup(panel);
        }

        /// <summary>
        /// Critical items get a danger dot, warnings a warning dot, and all others the primary
        /// color. The row is disabled when the item has no navigation name, so only routable items
        /// are clickable.
        /// </summary>
        private UIElement BuildNotificationItem(NotificationItem item)
        {
            System.Windows.Media.Brush dot = item.Severity == NotificationSeverity.Critical ? ModernShellTheme.Danger
                : item.Severity == NotificationSeverity.Warning ? ModernShellTheme.Warning : ModernShellTheme.Primary;
            Grid content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Border dotBorder = new Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = dot,
                VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, 7, 0, 0)
            };
            content.Children.Add(dotBorder);
            StackPanel textPanel = new StackPanel();
            textPanel.Children.Add(new TextBlock
            {
                Text = item.Title ?? string.Empty, FontFamily = ModernShellTheme.UiFont, FontSize = 13,
                FontWeight = System.Windows.FontWeights.SemiBold, Foreground = ModernShellTheme.Text, TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrWhiteSpace(item.Message))
            {
                // The message is optional. MaxHeight with ellipsis trimming keeps a long message
                // from making the row taller than 36 px.
                textPanel.Children.Add(new TextBlock
                {
                    Text = item.Message, FontFamily = ModernShellTheme.UiFont, FontSize = 11.5,
                    Foreground = ModernShellTheme.Muted, TextWrapping = TextWrapping.Wrap, MaxHeight = 36,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
            Grid.SetColumn(textPanel, 1);
            content.Children.Add(textPanel);
            System.Windows.Controls.Button row = new System.Windows.Controls.Button
            {
                Style = ModernShellTheme.GhostButtonStyle, Content = content,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(6, 1, 6, 1),
                IsEnabled = !string.IsNullOrWhiteSpace(item.ActionNavName)
            };
            row.ToolTip = string.IsNullOrWhiteSpace(item.ActionTitle) ? null : item.ActionTitle;
            string nav = item.ActionNavName;
            // When the route yields a form, the popup closes, and the form is pushed into _central
            // only if that host is alive and the flag is Loadthefile. A failed route with a
            // non-empty name is reported as a validation error. An empty name does nothing.
            row.Click += (s, e) =>
            {
                if (EventCentralProvider.TryExecute(nav, out Form form, out Eventbus.EventFlag unexpectedForm) && form != null)
                {
                    if (_central != null && !_central.IsDisposed && unexpectedForm == Eventbus.EventFlag.Loadthefile) _central.Push(form);
                    _bellPopup.IsOpen = false;
                }
                else if (!string.IsNullOrWhiteSpace(nav))
                {
                    ReportUnexpected(new InvalidOperationException("Notification route unavailable: " + nav), DaqiqErrorCategory.Validation);
                }
            };
            return row;
        }

        // ---------------------------------------------------------- notifications

        private void StartNotificationTimer()
        {
            // The periodic timer is created once at NotificationIntervalMs. Its ticks only go
            // through the debounce, and an immediate refresh is scheduled on every call.
            if (_notificationTimer == null)
            {
                _notificationTimer = new System.Windows.Forms.Timer { Interval = NotificationIntervalMs };
                _notificationTimer.Tick += (s, e) => ScheduleNotificationRefresh();
                _notificationTimer.Start();
            }
            ScheduleNotificationRefresh();
        }

        /// <summary>
        /// Both timers are stopped, disposed and set to null. The null-conditional calls allow this
        /// to run when they were never started, and a later start recreates them.
        /// </summary>
        private void StopNotificationTimers()
        {
            _notificationTimer?.Stop();
            _notificationTimer?.Dispose();
            _notificationTimer = null;
            _notificationDebounce?.Stop();
            _notificationDebounce?.Dispose();
            _notificationDebounce = null;
        }

        /// <summary>
        /// Once _cleanedUp is set, no refresh is scheduled. The 400 ms debounce timer is created
        /// lazily, and Stop then Start restarts its countdown on every call. For example, calls at
        /// 0, 150 and 300 ms produce the first tick near 700 ms.
        /// </summary>
        private void ScheduleNotificationRefresh()
        {
            if (_cleanedUp) return;
            if (_notificationDebounce == null)
            {
                _notificationDebounce = new System.Windows.Forms.Timer { Interval = 400 };
                _notificationDebounce.Tick += (s, e) => PublishNotifications();
            }
            _notificationDebounce.Stop();
            _notificationDebounce.Start();
        }
    }
}
