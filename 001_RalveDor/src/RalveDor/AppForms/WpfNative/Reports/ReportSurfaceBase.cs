/*
 * Hosts one report screen: a shell, a filter bar and a load controller typed by the result type.
 * InitializeReport composes the surface once, waits for the filters to initialise, and may run a
 * first automatic load. Each load passes through RequestLoadAsync to LoadQueryAsync, which hands
 * the query to the controller and records the query and result only after ApplyResult succeeds.
 * Filter changes made after a load go through a 300 ms debounce that either reloads or marks the
 * view stale. Print, PDF and Excel requests use the last loaded state. CancelPendingWork closes
 * the surface for good, and every step re-checks the closed flag after each await.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// TResult must be a reference type because a null LoadedResult is how the surface tells that
    /// nothing has loaded yet.
    /// </summary>
    public abstract class ReportSurfaceBase<TResult> : UserControl, IReportSurface
        where TResult : class
    {
        /// <summary>
        /// Cancelled once, in CancelPendingWork. Its token goes to filter initialisation and is
        /// exposed as LifetimeToken, so that work stops when the surface closes.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        /// <summary>
        /// Each filter change restarts this timer, so only the last change in a burst reaches the
        /// Tick handler.
        /// </summary>
        private readonly DispatcherTimer _filterDebounceTimer;
        /// <summary>
        /// Never null: it starts empty, and SetChips swaps in a new list.
        /// </summary>
        private IReadOnlyList<ReportChip> _chips = new List<ReportChip>();
        /// <summary>
        /// Set once by Compose. It also makes RequestLoadAsync ignore calls made before the surface
        /// is composed.
        /// </summary>
        private bool _composed;
        /// <summary>
        /// Set only by CancelPendingWork and never reset. Code after each await checks it because
        /// the surface may have closed while it waited.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// True for the whole of InitializeReport. It blocks a second initialisation and keeps
        /// filter changes during setup from scheduling reloads.
        /// </summary>
        private bool _initializing;

        protected ReportSurfaceBase(
            DaqiqReportHost host,
            ReportPermissions permissions,
            string reportKey,
            string reportTitle)
        {
            Host = host;
            // A null permissions object gets a fixed default, so later reads of Permissions need
            // no null check.
            Permissions = permissions ?? new ReportPermissions(true, false, false);
            ReportKey = reportKey ?? string.Empty;
            ReportTitle = reportTitle ?? string.Empty;
            // A DispatcherTimer raises Tick on the dispatcher thread, so the handler can touch
            // Shell and Filters directly.
            _filterDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _filterDebounceTimer.Tick += (sender, e) =>
            {
                // Stopping first makes each tick one-shot; OnFiltersChanged starts the timer again
                // on the next change.
                _filterDebounceTimer.Stop();
                // A debounced reload only applies after a successful load, and it is skipped while
                // the controller is still loading.
                if (_closed || _initializing || LoadedQuery == null
                    || !Filters.IsReady || Controller.IsLoading)
                {
                    return;
                }
                ReportQuery query;
                string reason;
                // Invalid filters are ignored quietly here; the reason reaches the user only
                // through a manual load.
                if (!Filters.TryBuildQuery(out query, out reason) || query == null)
                {
                    return;
                }
                // If the user changes a filter and then changes it back, the fingerprints match
                // again, so the stale mark is cleared and nothing reloads.
                if (string.Equals(query.Fingerprint, LoadedQuery.Fingerprint, StringComparison.Ordinal))
                {
                    Shell.SetStale(false);
                    return;
                }
                // With auto-run on, the reload goes through the full manual path, validation
                // included. Observe catches its failures because a Tick handler cannot await.
                if (Shell.AutoRunEnabled)
                {
                    Shell.SetStale(false);
                    Observe(RequestLoadAsync(), "auto-reload");
                }
                else
                {
                    Shell.SetStale(true, "المرشحات تغيّرت — اضغط تحديث لتطبيقها.");
                }
            };
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = ReportGlyphs.UiFont;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            Background = ReportBrushes.Page;

            Shell = new ReportShell { Title = ReportTitle };
            Filters = new ReportFilterBar(ReportKey);
            // Each load runs LoadData inside the object returned by
            // CostCenterHierarchyService.IncludeDescendants, called with the query's
            // IncludeChildCenters flag (false for a null query). The using block disposes that
            // object whether LoadData returns or throws.
            Controller = new ReportLoadController<TResult>((query, token) =>
            {
                using (CostCenterHierarchyService.IncludeDescendants(query != null && query.IncludeChildCenters))
                {
                    return LoadData(query, token);
                }
            });
            // Only the shell and controller are wired here. ConfigureFilters and BuildContent run
            // later in Compose, so a derived class's constructor has finished before its overrides
            // are called.
            Shell.Attach(Controller);
            Shell.SetPermissions(Permissions.CanPrint, Permissions.CanExport);
            Content = Shell;
        }

        protected DaqiqReportHost Host { get; }
        protected ReportPermissions Permissions { get; }
        protected string ReportKey { get; }
        protected string ReportTitle { get; }
        public virtual string ActiveGuideKey
        {
            get { return ReportKey; }
        }
        protected ReportShell Shell { get; }
        protected ReportFilterBar Filters { get; }
        protected ReportLoadController<TResult> Controller { get; }
        /// <summary>
        /// Stays null until Compose runs. RunOutput reaches it only after a load, and a load can
        /// only happen after Compose.
        /// </summary>
        protected ReportOutputService Output { get; private set; }
        /// <summary>
        /// LoadedQuery and LoadedResult are set together, and only after ApplyResult succeeds. A
        /// null LoadedQuery turns off debounced reloads, ReloadIfLoaded and output.
        /// </summary>
        protected ReportQuery LoadedQuery { get; private set; }
        protected TResult LoadedResult { get; private set; }
        protected IReadOnlyList<ReportChip> LoadedChips => _chips;
        /// <summary>
        /// Set by the derived class. While it is null, the default BuildOutputRequest returns null
        /// and RunOutput does nothing.
        /// </summary>
        protected StatementGrid PrimaryGrid { get; set; }
        protected System.Windows.Forms.IWin32Window Owner
        {
            // When Host is not null it is cast to IWin32Window, so it must implement that
            // interface. ReportMessages.ResolveOwner is used only when Host is null.
            get { return (System.Windows.Forms.IWin32Window)Host ?? ReportMessages.ResolveOwner(this); }
        }
        protected bool IsClosed => _closed;
        protected CancellationToken LifetimeToken => _lifetime.Token;

        protected abstract void ConfigureFilters(ReportFilterBar bar);
        protected abstract UIElement BuildContent();
        /// <summary>
        /// Called through the controller with the controller's token and inside the cost-centre
        /// scope created in the constructor.
        /// </summary>
        protected abstract TResult LoadData(ReportQuery query, CancellationToken cancellationToken);
        /// <summary>
        /// If this throws, the failure is shown as a render error, and LoadedQuery and LoadedResult
        /// keep their earlier values.
        /// </summary>
        protected abstract void ApplyResult(ReportQuery query, TResult result);
        /// <summary>
        /// Decides whether the empty panel is hidden or shows the NoData title and hint.
        /// </summary>
        protected abstract bool HasData(TResult result);
        /// <summary>
        /// Chooses how a blocked load is reported: Manual shows a warning box, Auto writes the text
        /// into the idle empty panel.
        /// </summary>
        private enum LoadReason
        {
            Manual = 0,
            Auto = 1
        }

        /// <summary>
        /// The default null builder and null writer are passed as they are to ReportOutputService
        /// in Compose.
        /// </summary>
        protected virtual IReportPrintBuilder CreatePrintBuilder()
        {
            return null;
        }

        protected virtual IReportExcelWriter CreateExcelWriter()
        {
            return null;
        }

        /// <summary>
        /// A non-blank return blocks the load, and that text becomes the blocked-load message.
        /// </summary>
        protected virtual string ValidateQuery(ReportQuery query)
        {
            return null;
        }

        protected virtual bool AutoLoadOnOpen => false;

        /// <summary>
        /// Reads the stored auto-run preference for ReportKey. The default is true when
        /// AutoLoadOnOpen is set or the filter bar has saved filters. If reading fails, the error
        /// is reported and AutoLoadOnOpen alone decides.
        /// </summary>
        private bool ResolveDefaultAutoRun()
        {
            try
            {
                return ReportUserPreferences.AutoRun(ReportKey, AutoLoadOnOpen || Filters.HasSavedFilters);
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, "reports-surface.resolve-auto-run", ReportKey, null, DaqiqErrorCategory.Ui, DaqiqErrorSeverity.Error);
                return AutoLoadOnOpen;
            }
        }

        protected virtual string BusyMessage(ReportQuery query)
        {
            return "جارٍ تحميل " + ReportTitle + "…";
        }

        /// <summary>
        /// Used as the error panel title, as the log message, and as the fallback text for
        /// ReportLoadErrors.UserMessage.
        /// </summary>
        protected virtual string LoadFailedMessage => "تعذّر إكمال تصنيف " + ReportTitle + ".";

        /// <summary>
        /// These null defaults are passed straight to Shell.ShowEmpty.
        /// </summary>
        protected virtual string NoDataTitle => null;
        protected virtual string NoDataHint => null;
        protected virtual string IdleTitle => null;
        protected virtual string IdleHint => null;
        protected virtual ReportOfficialGate OfficialGate => ReportOfficialGate.ConfirmOnDanger;

        protected virtual bool ShowFinancialTemplateButton => false;

        protected virtual string OutputTitle => ReportTitle;

        /// <summary>
        /// Returning false stops RunOutput. The message is shown only when it is not blank.
        /// </summary>
        protected virtual bool CanRunOutput(ReportOutputAction action, out string message)
        {
            message = null;
            return true;
        }

        /// <summary>
        /// Builds the request from the primary grid, the loaded query, the chips and the shell's
        /// validation, and attaches the loaded result as Payload.
        /// </summary>
        protected virtual ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            if (PrimaryGrid == null)
            {
                return null;
            }
            var request = ReportOutputRequest.FromGrid(
                ReportKey, OutputTitle, LoadedQuery, PrimaryGrid, LoadedChips, Shell.Validation);
            request.Payload = LoadedResult;
            return request;
        }

        protected virtual void OnFiltersReady()
        {
        }

        /// <summary>
        /// Awaited after the filters are ready and before auto-run is decided, so work started here
        /// finishes before the first automatic load.
        /// </summary>
        protected virtual Task OnFiltersReadyAsync()
        {
            OnFiltersReady();
            return Task.CompletedTask;
        }

        protected virtual void OnClosed()
        {
        }

        /// <summary>
        /// Because this is async void, every exception is caught inside. Order: compose once,
        /// initialise the filters under a busy overlay, show the idle panel, run the ready hook,
        /// then settle auto-run and maybe load.
        /// </summary>
        public async void InitializeReport()
        {
            if (_closed || _initializing)
            {
                return;
            }
            _initializing = true;
            try
            {
                Compose();
                Shell.ShowBusy("جارٍ تجهيز التصنيف…");
                Filters.SetBusy(true);
                try
                {
                    // Closing the surface cancels this wait; the resulting
                    // OperationCanceledException is dropped by the outer catch.
                    await Filters.InitializeAsync(_lifetime.Token);
                }
                finally
                {
                    // The busy state is cleared only while the surface is still open, so nothing
                    // touches the UI after CancelPendingWork.
                    if (!_closed)
                    {
                        Shell.HideBusy();
                        Filters.SetBusy(false);
                    }
                }
                if (_closed)
                {
                    return;
                }
                Shell.ShowEmpty(ReportEmptyKind.Idle, IdleTitle, IdleHint);
                await OnFiltersReadyAsync();
                if (_closed)
                {
                    return;
                }
                var autoLoad = ResolveDefaultAutoRun();
                Shell.SetAutoRun(autoLoad, visible: true);
                // No automatic load when auto-run is off, when something has already loaded (for
                // example from OnFiltersReadyAsync), or when a load is running.
                if (!autoLoad || LoadedQuery != null || Controller.IsLoading)
                {
                    return;
                }
                // When the filter bar blocks auto-run because of the period, the idle panel shows
                // the clamp hint instead. Its title depends on whether the date filter is in AsOf
                // mode or range mode, and the user must adjust the dates and press refresh.
                if (Filters.AutoRunBlockedByPeriod)
                {
                    var asOf = Filters.DateRange != null
                        && Filters.DateRange.Mode == ReportDateMode.AsOf;
                    Shell.SetHasData(false);
                    Shell.ShowEmpty(
                        ReportEmptyKind.Idle,
                        asOf ? "التاريخ خارج النطاق المسموح" : "الفترة خارج النطاق المسموح",
                        Filters.PeriodClampHint + Environment.NewLine
                        + (asOf
                            ? "عدّل تاريخ الجرد عندك ثمّ اضغط تحديث."
                            : "عدّل الفترة عندك ثمّ اضغط تحديث."));
                    return;
                }
                // Uses the Auto reason, so blocked filters show up in the idle panel rather than
                // in a dialog.
                await RequestAutoLoadAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // An error that arrives after closing is dropped without logging.
                if (_closed)
                {
                    return;
                }
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Reporting,
                    ReportKey + "-init",
                    ReportKey,
                    null,
                    "فشل تجهيز " + ReportTitle + ".",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                Shell.ShowEmpty(
                    ReportEmptyKind.Error,
                    "تعذّر تجهيز المرشحات",
                    ReportLoadErrors.UserMessage(ex, "أعد فتح التقرير أو راجع سجل الأخطاء."));
            }
            finally
            {
                _initializing = false;
            }
        }

        /// <summary>
        /// Idempotent. _closed is set first so pending continuations bail out; then the timer
        /// stops, the lifetime token is cancelled (a disposed source is tolerated), and the
        /// controller and shell timers are released before the OnClosed hook runs. A closed surface
        /// cannot be reopened.
        /// </summary>
        public void CancelPendingWork()
        {
            if (_closed)
            {
                return;
            }
            _closed = true;
            _filterDebounceTimer.Stop();
            try
            {
                _lifetime.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            Controller.Dispose();
            Shell.ReleaseTimers();
            OnClosed();
        }

        public Task RequestLoadAsync()
        {
            return RequestLoadAsync(LoadReason.Manual);
        }

        protected Task RequestAutoLoadAsync()
        {
            return RequestLoadAsync(LoadReason.Auto);
        }

        /// <summary>
        /// Does nothing before Compose, after closing, or while the filters are not ready.
        /// Filter-build failures and non-blank ValidateQuery results go to ShowRequestLoadBlocked.
        /// A successful build that yields a null query reaches LoadQueryAsync, which returns at
        /// once.
        /// </summary>
        private async Task RequestLoadAsync(LoadReason reason)
        {
            if (_closed || !_composed || !Filters.IsReady)
            {
                return;
            }
            ReportQuery query;
            string reason_ar;
            if (!Filters.TryBuildQuery(out query, out reason_ar))
            {
                ShowRequestLoadBlocked(reason, reason_ar);
                return;
            }
            var validation = ValidateQuery(query);
            if (!string.IsNullOrWhiteSpace(validation))
            {
                ShowRequestLoadBlocked(reason, validation);
                return;
            }
            await LoadQueryAsync(query);
        }

        /// <summary>
        /// A blank reason is replaced with a fixed prompt; other reasons are trimmed. For an Auto
        /// load, SetHasData(false) is called before the idle panel is shown.
        /// </summary>
        private void ShowRequestLoadBlocked(LoadReason reason, string message)
        {
            var text = string.IsNullOrWhiteSpace(message)
                ? "مرّر المرشحات المطلوبة ثمّ اضغط تحديث."
                : message.Trim();
            if (reason == LoadReason.Auto)
            {
                Shell.SetHasData(false);
                Shell.ShowEmpty(
                    ReportEmptyKind.Idle,
                    text,
                    IdleHint);
            }
            else
            {
                ReportMessages.Warning(Owner, text, ReportTitle);
            }
        }

        /// <summary>
        /// Protected so a derived class can load its own query, which skips TryBuildQuery and
        /// ValidateQuery. The pending debounce is stopped so it cannot start a second load for the
        /// same change.
        /// </summary>
        protected async Task LoadQueryAsync(ReportQuery query)
        {
            if (_closed || query == null)
            {
                return;
            }
            _filterDebounceTimer.Stop();
            Shell.SetStale(false);
            Controller.BusyMessage = BusyMessage(query);
            Filters.SetBusy(true);
            ReportLoadOutcome<TResult> outcome;
            try
            {
                // The finally re-enables the filters even if LoadAsync throws. That exception then
                // goes to the caller, either Observe or InitializeReport.
                outcome = await Controller.LoadAsync(query);
            }
            finally
            {
                if (!_closed)
                {
                    Filters.SetBusy(false);
                }
            }
            if (_closed)
            {
                return;
            }
            switch (outcome.Status)
            {
                // ApplyResult runs before the loaded state changes, so after a render failure
                // LoadedQuery and LoadedResult still describe the earlier load.
                case ReportLoadStatus.Completed:
                    try
                    {
                        ApplyResult(query, outcome.Result);
                    }
                    catch (Exception renderEx)
                    {
                        ShowLoadFailure(renderEx, "render");
                        break;
                    }
                    LoadedQuery = query;
                    LoadedResult = outcome.Result;
                    Shell.SetStale(false);
                    var hasData = HasData(outcome.Result);
                    Shell.SetHasData(hasData);
                    if (hasData)
                    {
                        Shell.HideEmpty();
                    }
                    else
                    {
                        Shell.ShowEmpty(ReportEmptyKind.NoData, NoDataTitle, NoDataHint);
                    }
                    // Filters are remembered only after a completed load, never after a failed or
                    // cancelled one.
                    Filters.RememberFilters(query);
                    break;
                case ReportLoadStatus.Failed:
                    ShowLoadFailure(outcome.Error, "load");
                    break;
                // After a cancelled load, a previously loaded result stays on screen; with nothing
                // loaded, the idle panel comes back.
                case ReportLoadStatus.Cancelled:
                    Shell.ShowToast("ألغيت عملية التحميل السابقة.", ReportChipTone.Warning);
                    if (LoadedResult == null)
                    {
                        Shell.ShowEmpty(ReportEmptyKind.Idle, IdleTitle, IdleHint);
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies current filters at once, without the debounce timer and without checking
        /// auto-run. If they match the loaded fingerprint, it only clears the stale mark. Otherwise
        /// it takes the manual path, so invalid filters produce a warning box.
        /// </summary>
        protected void ReloadIfLoaded()
        {
            if (_closed || LoadedQuery == null || Controller.IsLoading)
            {
                return;
            }
            _filterDebounceTimer.Stop();
            ReportQuery query;
            string reason;
            if (Filters.IsReady
                && Filters.TryBuildQuery(out query, out reason)
                && query != null
                && string.Equals(query.Fingerprint, LoadedQuery.Fingerprint, StringComparison.Ordinal))
            {
                Shell.SetStale(false);
                return;
            }
            Observe(RequestLoadAsync(), "global-filter-reload");
        }

        /// <summary>
        /// Copies the sequence into a new list, so later changes to the caller's collection do not
        /// affect the chips; null becomes an empty list.
        /// </summary>
        protected void SetChips(IEnumerable<ReportChip> chips)
        {
            _chips = (chips ?? Enumerable.Empty<ReportChip>()).ToList();
            Shell.SetChips(_chips);
        }

        /// <summary>
        /// Ignored without a host or for a blank title.
        /// </summary>
        protected void SetDynamicTitle(string title)
        {
            if (Host != null && !string.IsNullOrWhiteSpace(title))
            {
                Host.UpdateTitle(title);
            }
        }

        /// <summary>
        /// Ignored for a null target or once the surface is closed; the dialog is owned by Owner.
        /// </summary>
        protected void OpenDrill(DrillTarget target)
        {
            if (target == null || _closed)
            {
                return;
            }
            DrillDownService.Open(target, Owner);
        }

        protected static bool CanDrill(DrillTarget sample)
        {
            return sample != null && DrillDownService.CanOpen(sample);
        }

        /// <summary>
        /// Needs a loaded query and result, and CanRunOutput must pass. A build exception is logged
        /// and shown as an error box, and a null request ends the call quietly.
        /// </summary>
        protected void RunOutput(ReportOutputAction action)
        {
            if (_closed || LoadedQuery == null || LoadedResult == null)
            {
                return;
            }
            string gateMessage;
            if (!CanRunOutput(action, out gateMessage))
            {
                if (!string.IsNullOrWhiteSpace(gateMessage))
                {
                    ReportMessages.Warning(Owner, gateMessage, ReportTitle);
                }
                return;
            }
            ReportOutputRequest request;
            try
            {
                request = BuildOutputRequest(action);
            }
            catch (Exception buildEx)
            {
                DaqiqErrorHandling.TryLogException(
                    buildEx,
                    DaqiqErrorCategory.Printing,
                    ReportKey + "-output-build",
                    ReportKey,
                    null,
                    "تعذّر تجهيز مخرجات " + ReportTitle + ".",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                ReportMessages.Error(
                    Owner,
                    "تعذّر تجهيز مخرجات " + ReportTitle + "." + Environment.NewLine + "راجع سجل الأخطاء لمزيد من التفاصيل.",
                    "خطأ");
                return;
            }
            if (request == null)
            {
                return;
            }
            // Fills any blank field from the loaded state. For example, a request whose Title is
            // "" gets OutputTitle, and empty header chips get LoadedChips.
            if (string.IsNullOrWhiteSpace(request.ReportKey))
            {
                request.ReportKey = ReportKey;
            }
            if (string.IsNullOrWhiteSpace(request.Title))
            {
                request.Title = OutputTitle;
            }
            if (request.Query == null)
            {
                request.Query = LoadedQuery;
            }
            if (request.HeaderChips == null || request.HeaderChips.Count == 0)
            {
                request.HeaderChips = LoadedChips;
            }
            // A validation whose status is None counts as missing, so it is replaced by the
            // shell's validation.
            if (request.Validation == null || request.Validation.Status == ReportValidationStatus.None)
            {
                request.Validation = Shell.Validation;
            }
            if (request.Payload == null)
            {
                request.Payload = LoadedResult;
            }
            // The toast appears only for a Done result that carries a non-blank message.
            var result = Output.Run(Owner, action, request, Permissions.ToOutput());
            if (result.Status == ReportOutputStatus.Done
                && !string.IsNullOrWhiteSpace(result.Message))
            {
                Shell.ShowToast(result.Message, ReportChipTone.Success);
            }
        }

        /// <summary>
        /// Runs once. ConfigureFilters runs before FiltersChanged is subscribed, so changes made
        /// while configuring never reach OnFiltersChanged. The output service is created with the
        /// overridable print builder, Excel writer and OfficialGate.
        /// </summary>
        private void Compose()
        {
            if (_composed)
            {
                return;
            }
            _composed = true;
            ConfigureFilters(Filters);
            Filters.FiltersChanged += OnFiltersChanged;
            Shell.FilterContent = Filters;
            Shell.ReportContent = BuildContent();
            Output = new ReportOutputService(CreatePrintBuilder(), CreateExcelWriter())
            {
                OfficialGate = OfficialGate
            };
            Shell.LoadRequested += () => Observe(RequestLoadAsync(), "load");
            Shell.HelpRequested += ShowHelp;
            Shell.HelpPanel.OpenGuideRequested += OpenFullGuide;
            Shell.AutoRunChanged += OnAutoRunChanged;
            Shell.PrintRequested += () => DispatchOutput(ReportOutputAction.Preview);
            Shell.PdfRequested += () => DispatchOutput(ReportOutputAction.Pdf);
            Shell.ExcelRequested += () => DispatchOutput(ReportOutputAction.Excel);
            Shell.SetTemplateSettingsAvailable(ShowFinancialTemplateButton);
            Shell.TemplateSettingsRequested += OnTemplateSettingsRequested;
        }

        protected virtual void OnTemplateSettingsSaved(
            RalveDor.AppReports.Common.FinancialPackageTemplateSettings settings)
        {
        }

        /// <summary>
        /// Restarts the timer, so five quick edits give one tick 300 ms after the last edit.
        /// Nothing is scheduled before the first load or during initialisation.
        /// </summary>
        private void OnFiltersChanged()
        {
            if (_closed || _initializing || LoadedQuery == null || !Filters.IsReady)
            {
                return;
            }
            _filterDebounceTimer.Stop();
            _filterDebounceTimer.Start();
        }

        /// <summary>
        /// Falls back to ReportKey for a blank guide key. The guide is shown modally and disposed
        /// when it closes; failures are only reported.
        /// </summary>
        private void OpenFullGuide(string guideKey)
        {
            try
            {
                using (var guide = new FrmReportGuide())
                {
                    guide.SelectReport(string.IsNullOrWhiteSpace(guideKey) ? ReportKey : guideKey);
                    guide.ShowDialog(Owner);
                }
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, "reports-surface.open-full-guide", ReportKey, null, DaqiqErrorCategory.Ui, DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Keeps output exceptions from escaping the shell's event handlers; the action name is
        /// added to the error tag.
        /// </summary>
        private void DispatchOutput(ReportOutputAction action)
        {
            try
            {
                RunOutput(action);
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, "reports-surface.output." + action, ReportKey, null, DaqiqErrorCategory.Ui, DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Awaits a task started from an event handler so its failure is reported rather than left
        /// unobserved; cancellation is ignored.
        /// </summary>
        private async void Observe(Task task, string operation)
        {
            try
            {
                await task;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, operation, ReportKey, null, DaqiqErrorCategory.Ui, DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// The key is read once, so the guide link opens the same guide the help window was shown
        /// for.
        /// </summary>
        private void ShowHelp()
        {
            var key = ActiveGuideKey;
            DaqiqScreenGuideWindow.ShowForKey(
                key,
                this,
                OutputTitle,
                actionText: null,
                actionGuide: null,
                onAction: null,
                guideLinkText: "افتح دليل التشغيل القياسي",
                onGuideLinkClick: () => OpenFullGuide(key));
        }

        /// <summary>
        /// Saves the preference and shows a toast. Turning auto-run on after a load calls
        /// ReloadIfLoaded, so filter changes made while it was off are applied right away.
        /// </summary>
        private void OnAutoRunChanged(bool enabled)
        {
            try
            {
                ReportUserPreferences.SetAutoRun(ReportKey, enabled);
                Shell.ShowToast(
                    enabled
                        ? "التحميل التلقائي مفعّل لهذا التقرير."
                        : "التحميل التلقائي معطّل — اضغط تحديث لتحميل النتائج.",
                    ReportChipTone.Info);
                if (enabled && LoadedQuery != null)
                {
                    ReloadIfLoaded();
                }
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, "reports-surface.auto-run", ReportKey, null, DaqiqErrorCategory.Ui, DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// The settings window is owned by this control's window when one exists, and
        /// OnTemplateSettingsSaved runs only when the dialog returns true.
        /// </summary>
        private void OnTemplateSettingsRequested()
        {
            try
            {
                var window = new FinancialPackageTemplateSettingsWindow(null);
                var owner = System.Windows.Window.GetWindow(this);
                if (owner != null)
                {
                    window.Owner = owner;
                }
                if (window.ShowDialog() == true)
                {
                    OnTemplateSettingsSaved(window.Settings);
                }
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, "financial-template.settings", ReportKey, null, DaqiqErrorCategory.Ui, DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// A failure counts as structured when ReportLoadErrors.ArabicReason gives non-blank text.
        /// That text is shown as the panel hint, the failure is not logged, and a warning box
        /// follows. Any other failure is logged when an exception exists, gets no hint, and ends in
        /// an error box that points to the error log.
        /// </summary>
        private void ShowLoadFailure(Exception ex, string operation)
        {
            Shell.SetHasData(false);
            var generic = ReportLoadErrors.UserMessage(ex, LoadFailedMessage);
            var structured = !string.IsNullOrWhiteSpace(ReportLoadErrors.ArabicReason(ex));
            if (!structured && ex != null)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Reporting,
                    ReportKey + "-" + operation,
                    ReportKey,
                    null,
                    LoadFailedMessage,
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
            }
            Shell.ShowEmpty(
                ReportEmptyKind.Error,
                LoadFailedMessage,
                structured ? ReportLoadErrors.ArabicReason(ex) : null);
            // A rule rejection is EXPECTED data, not a defect → quiet warning, no bug prompt.
            if (structured)
            {
                ReportMessages.Warning(Owner, generic, ReportTitle);
            }
            else
            {
                ReportMessages.Error(
                    Owner,
                    generic + Environment.NewLine + "راجع سجل الأخطاء لمزيد من التفاصيل.",
                    ReportTitle);
            }
        }
    }
}
