/*
 * Loads the home tab's dashboard summary off the UI thread and chooses what the tab shows: the
 * summary, a default state, an unavailable state or a message. LoadDashboardAsync passes each
 * request through checks on form lifetime, the data service, the view permission, a load already
 * running and two time windows. It then runs LoadSummary on a worker task and resumes on the UI
 * context to show the result. Fields shared across calls record a load in progress, a pending
 * reload with its force flag, and the last load time. A request made during a load cancels that
 * load and is replayed through ReloadDashboard from the finally block. The file also defines the
 * quick-action type and lists the tab's buttons.
 */
using DevExpress.Utils.Svg;
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using Messages;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalveDor.AppForms.Home
{
    public partial class FrmHomeTab : XtraForm
    {
        /// <summary>
        /// Holds a quick action's key, captions, icon and permission key. The static icon
        /// properties read the image resource again on every access.
        /// </summary>
        public sealed class QuickActionDef
        {
            public string Key { get; set; }
            public string Caption { get; set; }
            public string ShortCaption { get; set; }
            public SvgImage Icon { get; set; }
            public string PermissionKey { get; set; }

            // Icons of the home tab's fixed quick buttons, from the application's image resources.
            public static SvgImage ItemsSvg => global::App.ImageResources.bo_sale_item;
            public static SvgImage SaleInvoiceSvg => global::App.ImageResources.bo_sale;
            public static SvgImage PurchaseInvoiceSvg => global::App.ImageResources.bo_invoice;
            public static SvgImage PaymentVoucherSvg => global::App.ImageResources.paymentrefund;
            public static SvgImage ReceiptVoucherSvg => global::App.ImageResources.business_cash;
            public static SvgImage TrialBalanceSvg => global::App.ImageResources.accounting;
            public static SvgImage HubSvg => global::App.ImageResources.about;
            public static SvgImage RestartSvg => global::App.ImageResources.Refresh;

            /// <summary>
            /// Uses ShortCaption unless it is null, empty or only whitespace, in which case Caption
            /// is returned, even if Caption is null.
            /// </summary>
            public override string ToString()
            {
                return string.IsNullOrWhiteSpace(ShortCaption) ? Caption : ShortCaption;
            }
        }

        // حد أدنى بين عمليات التحميل لتقليل الضغط
        private static readonly TimeSpan DashboardMinRefreshGap = TimeSpan.FromSeconds(3);

        private void RefreshDashboard() { ReloadDashboard(false); }
        /// <summary>
        /// Uses the dirty flag as the force argument, so only a dirty dashboard requests a forced
        /// reload.
        /// </summary>
        private void RefreshIfDirty()
        {
            ReloadDashboard(_dashboardDirty);
        }

        /// <summary>
        /// Stops the timer and detaches OnClockTick before disposing it. Its event-handler
        /// signature lets it be attached to a form event.
        /// </summary>
        private void DisposeClockTimer(object sender, EventArgs e)
        {
            _clockTimer.Stop();
            _clockTimer.Tick -= new EventHandler(this.OnClockTick);
            _clockTimer.Dispose();
        }

        /// <summary>
        /// Yields seven buttons; the about-hub and restart buttons are left out here and added only
        /// in EnumerateActionButtons.
        /// </summary>
        private IEnumerable<SimpleButton> EnumerateQuickButtons()
        {
            yield return btnQuickItems;
            yield return btnQuickSaleInvoice;
            yield return btnQuickPurchaseInvoice;
            yield return btnQuickPaymentVoucher;
            yield return btnQuickReceiptVoucher;
            yield return btnQuickTrialBalance;
            yield return btnAiChat;
        }

        private IEnumerable<SimpleButton> EnumerateActionButtons()
        {
            yield return btnQuickItems;
            yield return btnQuickSaleInvoice;
            yield return btnQuickPurchaseInvoice;
            yield return btnQuickPaymentVoucher;
            yield return btnQuickReceiptVoucher;
            yield return btnQuickTrialBalance;
            yield return btnAiChat;
            yield return btnAboutHub;
            yield return btnRestart;
        }

        /// <summary>
        /// Returns early without loading when a guard fails; otherwise performs one load and
        /// replays any request that arrived while it ran.
        /// </summary>
        private async Task LoadDashboardAsync(bool forceRefresh)
        {
            if (!IsHandleCreated || Disposing || IsDisposed)
            {
                return;
            }

            // Without a data service, a message is shown and the load flags are left unchanged, so
            // later calls try again.
            if (_dataService == null)
            {
                ShowMessageState(null, MessageTexts.ei());
                return;
            }

            // Marks the dashboard as loaded, clean and just stamped, so both time windows throttle
            // later calls exactly as after a real load.
            if (!_canViewDashboardData)
            {
                ShowUnavailableState();
                _dashboardLoadedOnce = true;
                _dashboardDirty = false;
                _lastDashboardLoadAt = DateTime.Now;
                return;
            }

            // Records the request, ORs in its force flag so an unforced call cannot cancel an
            // earlier forced one, and cancels the running load; the finally block replays it.
            if (_isReloadingDashboard)
            {
                _reloadRequested = true;
                _forceReloadRequested = _forceReloadRequested || forceRefresh;
                CancelDashboardLoad();
                return;
            }

            // Applies even when dirty: an unforced call 2 seconds after the last load is dropped,
            // while one 4 seconds after moves on to the next check.
            if (!forceRefresh && DateTime.Now - _lastDashboardLoadAt < DashboardMinRefreshGap)
            {
                return;
            }

            // A clean, loaded dashboard reloads unforced only after 45 seconds: at 20 seconds the
            // call returns, at 50 seconds it proceeds.
            if (!forceRefresh && !_dashboardDirty && _dashboardLoadedOnce && DateTime.Now - _lastDashboardLoadAt < TimeSpan.FromSeconds(45.0))
            {
                return;
            }

            // The new source goes into _loadCts, which the finally block clears only while it
            // still refers to this source.
            CancelDashboardLoad();
            CancellationTokenSource cancellationSource = new CancellationTokenSource();
            _loadCts = cancellationSource;
            CancellationToken cancellationToken = cancellationSource.Token;
            _isReloadingDashboard = true;

            try
            {
                try
                {
                    ClearKpiValues();
                    // The token only stops Task.Run from starting a cancelled task; LoadSummary
                    // does not receive it, so a running load completes and its result is dropped
                    // below. Resuming on the captured context keeps the following control updates
                    // on the UI thread.
                    HomeTabSummaryDto summary = await Task.Run(() => _dataService.LoadSummary(forceRefresh), cancellationToken).ConfigureAwait(continueOnCapturedContext: true);
                    // The form may have closed or a cancel may have arrived during the await, so
                    // nothing is shown in that case.
                    if (cancellationToken.IsCancellationRequested || _formClosed || IsDisposed || Disposing)
                    {
                        return;
                    }

                    if (summary == null)
                    {
                        ShowMessageState(null, UiStrings.GfR());
                    }
                    else if (summary.FiscalYearId <= 0)
                    {
                        // With no valid fiscal year, a listed failure shows a message with its
                        // trace code; otherwise the default state is shown.
                        if (summary.Failures != null && summary.Failures.Has(UiStrings.bVj()))
                        {
                            ShowMessageState(summary.Failures.TraceCode, MessageTexts.eJ());
                        }
                        else
                        {
                            ShowDefaultState();
                        }
                    }
                    else
                    {
                        ApplySummary(summary);
                    }

                    // Null and no-fiscal-year summaries count as completed loads too, and they
                    // reset fault reporting.
                    _dashboardLoadedOnce = true;
                    _dashboardDirty = false;
                    _lastDashboardLoadAt = DateTime.Now;
                    _dashboardLoadFaultReported = false;
                    _dashboardLoadFaultCode = null;
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Only the first failure in a row is logged; later failures reuse the stored
                    // code until a completed load clears it.
                    if (!_dashboardLoadFaultReported)
                    {
                        _dashboardLoadFaultReported = true;
                        _dashboardLoadFaultCode = LogUiException(ex, MessageTexts.ej(), DaqiqErrorSeverity.Error, MessageTexts.eK());
                    }

                    if (!_formClosed && !IsDisposed && !Disposing)
                    {
                        ShowMessageState(_dashboardLoadFaultCode, null);
                    }
                }
            }
            finally
            {
                if (_loadCts == cancellationSource)
                {
                    _loadCts = null;
                }

                // The force flag of a cancelled load carries over to the replay.
                if (cancellationToken.IsCancellationRequested)
                {
                    _forceReloadRequested = _forceReloadRequested || forceRefresh;
                }

                cancellationSource.Dispose();
                // Cleared before the replay, so the replayed call is not treated as a load already
                // running.
                _isReloadingDashboard = false;
                // When the form closed during the load, _db is disposed here, after the worker
                // task has returned.
                if (_formClosed)
                {
                    _db?.Dispose();
                }
                else if (_reloadRequested && IsHandleCreated && !IsDisposed && !Disposing)
                {
                    // Pending flags are copied and reset before the replay is scheduled, so
                    // requests after this point form a new pending set.
                    bool pendingForceRefresh = _forceReloadRequested;
                    _reloadRequested = false;
                    _forceReloadRequested = false;
                    InvokeSafely(() => ReloadDashboard(pendingForceRefresh));
                }
            }
        }
    }
}
