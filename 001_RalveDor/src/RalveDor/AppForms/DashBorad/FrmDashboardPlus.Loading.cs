/*
 * Loads the dashboard when the form is shown and refreshes it when tabs change. OnShown checks the
 * view permission, applies permissions, and then starts one initial RefreshAsync. RefreshAsync
 * builds a filter and, if the filter key is unchanged, takes the summary and tab data from _cache.
 * Otherwise it cancels any earlier load, runs the data service on a worker thread, caches the
 * results and binds them back on the UI thread. Other helpers wrap a TableLayoutPanel in an
 * auto-scrolling panel, supply light and dark colour palettes, and walk control trees.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraTab;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalveDor.AppForms.DashBorad
{
    public partial class FrmDashboardPlus : XtraForm
    {
        /// <summary>
        /// The PropertyInfo for the non-public Control.DoubleBuffered property is looked up once
        /// per type, so it can be set through reflection on controls that do not expose it.
        /// </summary>
        private static readonly PropertyInfo _doubleBufferedProperty =
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Captions of dashboard columns that hold text (description, notes, record type) rather
        /// than amounts.
        /// </summary>
        private static readonly string[] NonMoneyDashboardColumns =
        {
            "الوصف",
            "ملاحظات",
            "نوع السجل"
        };

        /// <summary>
        /// This is async void, so any exception that escapes would reach the message loop; the
        /// try/catch below keeps errors inside the form.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // At design time the method returns before the permission service or any data load is
            // touched.
            if (MelroliaErrorHandling.IsDesignTime(this)) return;
            try
            {
                _permission = PermissionService.For("FrmDashBorad");
                // A null permission object is treated the same as a denied view right: the user is
                // warned and the form closes before any load starts.
                if (_permission == null || !_permission.CanView)
                {
                    MessageBox.Show(this, "ليس لديك صلاحية لفتح لوحة التحكم +.", "صلاحيات",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                    return;
                }

                // Permissions are applied on every show, before the once-only guard, while data is
                // loaded only on the first show.
                ApplyPermissions();

                if (_loadedOnce) return;
                _loadedOnce = true;

                // ConfigureAwait(true) resumes on the UI thread, because RefreshAsync goes on to
                // update controls after its awaits.
                await RefreshAsync(false).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // The failure is logged and a message is shown, but the form is left open rather
                // than closed.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "فتح لوحة التحكم +", "FrmDashBorad",
                    null, "OnShown", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(this, "تعذر فتح لوحة التحكم +. يرجى مراجعة سجل الأخطاء.", "ERP",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Colours for one theme; the private setters mean a palette can only come from the two
        /// factory methods below.
        /// </summary>
        private sealed class ThemePalette
        {
            public Color FormBack { get; private set; }
            public Color CardBack { get; private set; }
            public Color EditorBack { get; private set; }
            public Color Border { get; private set; }
            public Color GridLine { get; private set; }
            public Color Text { get; private set; }
            public Color MutedText { get; private set; }
            public Color Primary { get; private set; }
            public Color Success { get; private set; }
            public Color Danger { get; private set; }
            public Color Purple { get; private set; }
            public Color Orange { get; private set; }
            public Color Cyan { get; private set; }
            public Color Selection { get; private set; }

            public static ThemePalette CreateLightPalette()
            {
                return new ThemePalette
                {
                    FormBack = Color.FromArgb(246, 247, 251),
                    CardBack = Color.White,
                    EditorBack = Color.White,
                    Border = Color.FromArgb(224, 230, 240),
                    GridLine = Color.FromArgb(226, 232, 240),
                    Text = Color.FromArgb(17, 24, 39),
                    MutedText = Color.FromArgb(100, 116, 139),
                    Primary = Color.FromArgb(37, 99, 235),
                    Success = Color.FromArgb(16, 185, 129),
                    Danger = Color.FromArgb(239, 68, 68),
                    Purple = Color.FromArgb(139, 92, 246),
                    Orange = Color.FromArgb(249, 115, 22),
                    Cyan = Color.FromArgb(6, 182, 212),
                    Selection = Color.FromArgb(232, 240, 255)
                };
            }

            public static ThemePalette CreateDarkPalette()
            {
                return new ThemePalette
                {
                    FormBack = Color.FromArgb(5, 27, 48),
                    CardBack = Color.FromArgb(7, 45, 77),
                    EditorBack = Color.FromArgb(9, 38, 65),
                    Border = Color.FromArgb(28, 83, 125),
                    GridLine = Color.FromArgb(35, 82, 118),
                    Text = Color.FromArgb(226, 232, 240),
                    MutedText = Color.FromArgb(148, 163, 184),
                    Primary = Color.FromArgb(59, 130, 246),
                    Success = Color.FromArgb(34, 197, 94),
                    Danger = Color.FromArgb(248, 81, 73),
                    Purple = Color.FromArgb(168, 85, 247),
                    Orange = Color.FromArgb(251, 146, 60),
                    Cyan = Color.FromArgb(34, 211, 238),
                    Selection = Color.FromArgb(22, 78, 120)
                };
            }
        }

        /// <summary>
        /// Marks a filter error that RefreshAsync shows to the user as a plain warning without
        /// logging it.
        /// </summary>
        private sealed class FilterDateException : Exception
        {
            public FilterDateException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Pairs a chart kind with the points to draw for it.
        /// </summary>
        private sealed class ChartBinding
        {
            public DashboardChartKind Kind { get; set; }
            public List<DashboardChartPointDto> Points { get; set; }
        }

        /// <summary>
        /// Puts a fixed-height layout at the top of an auto-scrolling panel, so content taller than
        /// the page scrolls instead of being squeezed. The starting width is the page width minus
        /// 18, with a minimum of 300; for example, a 1000-pixel page gives 982.
        /// </summary>
        private Panel CreateScrollableSection(XtraTabPage page, TableLayoutPanel layout, string name, int height, float[] rowHeights)
        {
            Panel scrollPanel = new Panel();
            scrollPanel.Name = name;
            scrollPanel.Dock = DockStyle.Fill;
            scrollPanel.AutoScroll = true;
            scrollPanel.RightToLeft = RightToLeft.Yes;
            scrollPanel.Padding = new Padding(0, 0, 0, 10);
            scrollPanel.Margin = new Padding(0);

            if (layout.Parent != null)
                layout.Parent.Controls.Remove(layout);

            // Row heights become absolute before the height is fixed, so rows keep their sizes
            // instead of sharing the space in proportion.
            ApplyRowHeights(layout, rowHeights);

            layout.Dock = DockStyle.Top;
            layout.AutoSize = false;
            layout.Location = new Point(0, 0);
            layout.Margin = new Padding(0);
            layout.Padding = new Padding(0, 0, 0, 10);
            layout.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            layout.Size = new Size(Math.Max(300, page.ClientSize.Width - 18), height);

            scrollPanel.Controls.Add(layout);
            BindScrollLayout(scrollPanel, layout, height);
            page.Controls.Add(scrollPanel);
            // Bringing the panel to the front puts it first in docking order among the page's
            // controls.
            scrollPanel.BringToFront();
            return scrollPanel;
        }

        /// <summary>
        /// Keeps the layout's width in step with the panel on every resize, and runs once right
        /// away so the first size is correct before any resize happens.
        /// </summary>
        private void BindScrollLayout(Panel scrollPanel, TableLayoutPanel layout, int height)
        {
            if (scrollPanel == null || layout == null) return;
            EventHandler resizeHandler = delegate
            {
                // Room is left for the vertical scrollbar and a 4-pixel margin. For example, a
                // client width of 1000 with no side padding and a 17-pixel scrollbar gives 979;
                // anything below 300 is raised to 300.
                int width = scrollPanel.ClientSize.Width
                          - scrollPanel.Padding.Left
                          - scrollPanel.Padding.Right
                          - SystemInformation.VerticalScrollBarWidth
                          - 4;

                if (width < 300)
                    width = 300;

                layout.SuspendLayout();
                try
                {
                    layout.Width = width;
                    layout.Height = height;
                    layout.MinimumSize = new Size(width, height);
                    // A width of 0 in AutoScrollMinSize means only vertical scrolling; the height
                    // adds the panel's padding, so a 800 layout with padding 0 and 10 needs 810.
                    scrollPanel.AutoScrollMinSize = new Size(0, height + scrollPanel.Padding.Top + scrollPanel.Padding.Bottom);
                }
                finally
                {
                    // ResumeLayout(false) does not force an immediate layout pass inside the
                    // resize event.
                    layout.ResumeLayout(false);
                }
            };

            scrollPanel.Resize += resizeHandler;
            resizeHandler(scrollPanel, EventArgs.Empty);
        }

        private void ApplyRowHeights(TableLayoutPanel layout, float[] rowHeights)
        {
            // A null or empty array leaves the existing row styles untouched.
            if (layout == null || rowHeights == null || rowHeights.Length == 0) return;

            // Existing styles are cleared first; otherwise the new absolute rows would be added
            // after the old ones.
            layout.RowStyles.Clear();
            layout.RowCount = rowHeights.Length;

            for (int i = 0; i < rowHeights.Length; i++)
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeights[i]));
        }

        /// <summary>
        /// The refresh button goes through InitializeAsync, not through RefreshAsync.
        /// </summary>
        private async void OnRefreshClickedAsync(object sender, EventArgs e)
        {
            await InitializeAsync().ConfigureAwait(true);
        }

        private void ToggleDarkMode(object sender, EventArgs e)
        {
            ApplyTheme(!_darkMode);
        }

        /// <summary>
        /// The refresh here is not forced, so switching back to a tab with the same filter is
        /// served from the cache.
        /// </summary>
        private async void OnTabPageChangedAsync(object sender, TabPageChangedEventArgs e)
        {
            await RefreshAsync(false).ConfigureAwait(true);
        }

        /// <summary>
        /// Loads the summary and the selected tab's data for the current filter. If forceRefresh is
        /// false, the filter is not dirty and both cache entries exist, nothing is loaded.
        /// </summary>
        private async Task RefreshAsync(bool forceRefresh)
        {
            if (MelroliaErrorHandling.IsDesignTime(this) || IsDisposed) return;

            DashboardFilterDto filter;
            try
            {
                // A FilterDateException only shows its own message as a warning; any other error
                // in building the filter is logged and reported as an error.
                filter = BuildFilter();
            }
            catch (FilterDateException ex)
            {
                MessageBox.Show(this, ex.Message, "لوحة التحكم +", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Validation, "قراءة فلاتر لوحة التحكم", "FrmDashBorad",
                    null, "BuildFilter", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(this, "تعذر قراءة فلاتر لوحة التحكم. يرجى مراجعة سجل الأخطاء.", "لوحة التحكم +",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            DashboardTabCode tab = GetSelectedTabCode();
            DashboardTabLoadState tabState = _tabStates[tab];
            string tabCacheKey = BuildTabCacheKey(filter, tab);
            string summaryCacheKey = BuildFilterCacheKey(filter);

            // All of these must hold for a cache hit: no forced refresh, no dirty filter, the tab
            // last loaded with this filter key, and both the tab entry and the summary entry
            // present.
            if (!forceRefresh && !_filterDirty && tabState.LastFilterKey == filter.CacheKey
                && _cache.ContainsKey(tabCacheKey) && _cache.ContainsKey(summaryCacheKey))
            {
                ApplySummary((DashboardSummaryDto)_cache[summaryCacheKey]);
                ApplyTabData(tab, _cache[tabCacheKey]);
                SetTabStatus(tab, "تم العرض من البيانات المحفوظة", false);
                return;
            }

            // The previous load is cancelled before a new token source replaces it, so an older
            // load still running sees cancellation and its results are dropped.
            CancelLoads();
            _loadCts = new CancellationTokenSource();
            CancellationToken token = _loadCts.Token;
            SetRefreshState(tab, true);
            ResetKpiValues();

            try
            {
                DashboardSummaryDto summary = null;
                object data = null;
                // The service calls run on the thread pool and write summary and data through the
                // closure. Cancellation is checked between the steps, and the lambda returns true
                // if a cancellation was seen or thrown.
                bool cancelled = await Task.Run(() =>
                {
                    try
                    {
                        DashboardDataService service = new DashboardDataService();
                        if (token.IsCancellationRequested) return true;
                        summary = service.LoadSummary(filter, token);
                        if (token.IsCancellationRequested) return true;
                        data = LoadTabData(service, tab, filter, token);
                        return token.IsCancellationRequested;
                    }
                    catch (OperationCanceledException)
                    {
                        return true;
                    }
                }).ConfigureAwait(true);

                if (cancelled)
                {
                    SetTabStatus(tab, "تم إلغاء التحميل", false);
                    return;
                }

                // The token may be cancelled after the worker has finished, or the form may have
                // been disposed during the await; either way the results are dropped without any
                // status message.
                if (token.IsCancellationRequested || IsDisposed) return;

                // The cache and tab state are written only after a successful load, so a failed or
                // cancelled load never leaves entries behind.
                _cache[summaryCacheKey] = summary;
                _cache[tabCacheKey] = data;
                tabState.LastFilterKey = filter.CacheKey;
                tabState.LoadedAt = DateTime.Now;
                _filterDirty = false;

                ApplySummary(summary);
                ApplyTabData(tab, data);
                // Permissions are applied again after the new data has been bound.
                ApplyPermissions();

                // The Financial tab gets no status text from this method; other tabs get the time
                // of the update, and Overview also gets a summary label.
                if (tab == DashboardTabCode.Overview)
                    SetTabStatus(tab, "آخر تحديث: " + DateTime.Now.ToString("yyyy/MM/dd HH:mm") + " - ملخص عام", false);
                else if (tab != DashboardTabCode.Financial)
                    SetTabStatus(tab, "آخر تحديث: " + DateTime.Now.ToString("yyyy/MM/dd HH:mm"), false);
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // Validation errors are shown as warnings and are not logged.
                string message = MelroliaErrorHandling.ToUserFriendlyMessage(ex, null, MelroliaErrorCategory.Validation);
                ShowKpiHints(null, "يرجى مراجعة الفلاتر المحددة.");
                SetTabStatus(tab, message, true);
                MessageBox.Show(this, message, "لوحة التحكم +", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (OperationCanceledException)
            {
                // This handles cancellation thrown outside the worker lambda; the lambda catches
                // its own.
                SetTabStatus(tab, "تم إلغاء التحميل", false);
            }
            catch (Exception ex)
            {
                // Other errors are logged, and the returned error id, if not blank, is added to
                // the message so the user can quote it.
                string errorId = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Database, "تحميل بيانات لوحة التحكم", "FrmDashBorad",
                    null, "RefreshAsync", null, null, null, MelroliaErrorSeverity.Error);
                ShowKpiHints(errorId, null);
                string message = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر تحميل بيانات لوحة التحكم.", MelroliaErrorCategory.Database);
                if (!string.IsNullOrWhiteSpace(errorId))
                    message = message + " (رقم الخطأ: " + errorId.Trim() + ")";
                SetTabStatus(tab, message, true);
                MessageBox.Show(this, message, "لوحة التحكم +", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The refresh state is cleared on every path, including the early returns after
                // cancellation or disposal.
                SetRefreshState(tab, false);
            }
        }

        /// <summary>
        /// Goes depth-first through every descendant of type T, yielding each parent before its
        /// children; the root control itself is not included.
        /// </summary>
        private IEnumerable<T> EnumerateControls<T>(Control rootControl) where T : Control
        {
            if (rootControl == null) yield break;
            foreach (Control item in rootControl.Controls)
            {
                if (item is T typed) yield return typed;
                foreach (T child in EnumerateControls<T>(item))
                    yield return child;
            }
        }
    }
}
