/*
 * Runs the transfer list view's slow operations: initial loading, reading the fiscal date range,
 * deleting a transfer, exporting the grid or one store document, and loading a transfer's detail
 * lines. Most methods do their checks on the UI thread, hand the blocking work to Task.Run, then
 * update controls after the await. They share the _working busy flag, the _shutdown flag and the
 * version counters _rangeVersion and _detailsVersion, which let a later call make an earlier,
 * slower result be thrown away. InitializeAsync applies lookups first, then reloads the fiscal
 * range, then refreshes the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace App.Transfers.Views
{
    internal sealed partial class TransferListView : UserControl
    {
        /// <summary>
        /// Uses the fiscal year picked in _cmbFiscal, or the active fiscal year when the picked id
        /// is zero or negative, then limits both date pickers to that year's range and sets the
        /// default dates.
        /// </summary>
        private async Task LoadFiscalRangeAsync()
        {
            FiscalRangeBuilder builder = new FiscalRangeBuilder();
            builder.fiscalYearId = GetSelectedId(_cmbFiscal);
            if (builder.fiscalYearId <= 0)
                builder.fiscalYearId = GetActiveFiscalYearId();

            // Each call takes a new version number. If calls 1 and 2 overlap and call 1 finishes
            // last, _rangeVersion is already 2, so call 1 returns without touching the pickers.
            int version = Interlocked.Increment(ref _rangeVersion);
            MelroliaReportDateGuard.FiscalDateRange range = await Task.Run(() => builder.BuildRange());
            if (version != _rangeVersion || _shutdown || range == null)
                return;

            _fiscalRange = range;
            // Filter events stay muted while the pickers change, so setting dates does not start a
            // filter refresh for each change. The earlier flag value is restored afterwards rather
            // than false, so an outer suppression stays in force.
            bool suppress = _suppressFilterEvents;
            _suppressFilterEvents = true;
            try
            {
                foreach (DatePicker picker in new DatePicker[] { _dpFrom, _dpTo })
                {
                    // The selection and both bounds are cleared before the new bounds are set, so
                    // the new start and end are not coerced against the old year's limits or the
                    // old selected date.
                    picker.SelectedDate = null;
                    picker.DisplayDateStart = null;
                    picker.DisplayDateEnd = null;
                    picker.DisplayDateStart = range.FiscalStart;
                    picker.DisplayDateEnd = range.FiscalEnd;
                }

                _dpFrom.SelectedDate = range.DefaultFrom;
                _dpTo.SelectedDate = range.DefaultTo;
            }
            finally
            {
                _suppressFilterEvents = suppress;
            }
        }

        /// <summary>
        /// Each check that fails shows a toast and stops: busy, no delete permission, no selected
        /// row, closed fiscal year, a row with Status 1, and finally a declined confirmation.
        /// </summary>
        private async Task DeleteSelectedAsync()
        {
            MovementLogAction context = new MovementLogAction();
            if (_working)
                return;

            PermissionRecord permission = GetCurrentPermission();
            if (permission == null || !permission.CanDelete)
            {
                ShowToast(UiStrings.fwC());
                return;
            }

            TransferListRow row = SelectedRow;
            if (row == null)
            {
                ShowToast(UiStrings.fWX());
                return;
            }

            if (row.IsFiscalYearClosed)
            {
                ShowToast(UiStrings.fwb());
                return;
            }

            if (row.Status == 1)
            {
                ShowToast(UiStrings.fwB());
                return;
            }

            // With no confirmation handler set, the delete is cancelled instead of going ahead
            // unconfirmed.
            Func<string, string, bool> confirm = _confirm;
            if (confirm == null || !confirm(UiStrings.EEf(), MessageTexts.CS() + row.TransferNo + UiStrings.EIx()))
                return;

            // The row's values are copied into the action only after confirmation, and the
            // background lambda reads them from there.
            context.transferId = row.TransferID;
            context.movementRef = row.MovementRef;
            context.transferNo = row.TransferNo;
            context.main = _main;

            try
            {
                SetWorking(true, MessageTexts.Cs());
                await Task.Run(() => context.DeleteTransferAndLog());
                // SetWorking(false) is called separately in each path, so on success the busy
                // state is cleared before the list is reloaded.
                SetWorking(false, null);
                await RefreshAsync(false);
                _toast.Show(UiStrings.EdK(), true);
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                SetWorking(false, null);
                _main.ShowValidationAlert(ex.Message);
            }
            catch (Exception ex)
            {
                SetWorking(false, null);
                LogError(ex, MelroliaErrorCategory.Inventory, MessageTexts.CT(), MessageTexts.Ct(), context.transferId.ToString(CultureInfo.InvariantCulture));
                _main.ShowErrorAlert(MessageTexts.CU());
            }
        }

        /// <summary>
        /// PDF hands off to ExportReport with the chosen template. CSV and the other grid format
        /// ask for a file path, build a table, then write it on a background thread.
        /// </summary>
        private async Task ExportGridAsync()
        {
            GridExportAction export = new GridExportAction();
            if (_working)
                return;

            PermissionRecord permission = GetCurrentPermission();
            if (permission == null || !permission.CanExport)
            {
                ShowToast(UiStrings.BMG());
                return;
            }

            // The visible rows serve the empty check, and they are the data source only for the
            // non-CSV table.
            List<TransferListRow> rows = GetVisibleRows();
            if (rows.Count == 0)
            {
                ShowToast(UiStrings.dOn());
                return;
            }

            MelroliaPrintChoiceResult choice = MelroliaPrintChoiceDialog.AskExport(_owner, MelroliaPrintTemplate.Analytical, UiStrings.fwN(), MessageTexts.Cu(), new MelroliaExportOptions { Formats = MelroliaExportFormats.Grid });
            if (choice == null || choice.IsCancelled)
                return;

            if (choice.Format == MelroliaExportFormat.Pdf)
            {
                ExportReport(choice.TemplateAs<StandardGridPrintExportService.ReportTemplate>());
                return;
            }

            // CSV takes the preview table plus print columns and a report context. The other
            // format takes a table built from the visible rows. In both cases showCost decides
            // whether cost data is included.
            export.csv = choice.Format == MelroliaExportFormat.Csv;
            bool showCost = permission.CanViewCost;
            // The default file name is a prefix plus the current time in a fixed invariant format
            // plus the extension for the chosen format. Cancelling the dialog returns before any
            // table is built.
            using (System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = export.csv ? MessageTexts.CV() : UiStrings.lNn(),
                Title = MessageTexts.Cv(),
                FileName = MessageTexts.CW() + DateTime.Now.ToString(MessageTexts.Cw(), CultureInfo.InvariantCulture) + (export.csv ? UiStrings.BMi() : UiStrings.BMh()),
                DefaultExt = export.csv ? UiStrings.elM() : UiStrings.elP(),
                AddExtension = true
            })
            {
                if (dialog.ShowDialog(_owner) != System.Windows.Forms.DialogResult.OK)
                    return;

                export.path = dialog.FileName;
            }

            export.table = export.csv ? BuildPreviewTable(showCost) : BuildExportTable(rows, showCost);
            export.csvColumns = export.csv ? BuildPrintColumns(showCost) : null;
            export.csvContext = export.csv ? BuildReportContext() : null;

            try
            {
                SetWorking(true, MessageTexts.CX());
                await Task.Run(() => export.Export());
                SetWorking(false, null);
                _toast.Show(MessageTexts.Cx(), true);
            }
            catch (Exception ex)
            {
                SetWorking(false, null);
                LogError(ex, MelroliaErrorCategory.Printing, MessageTexts.CY(), MessageTexts.Cy(), null);
                ShowToast(MessageTexts.CZ());
            }
        }

        /// <summary>
        /// Works in two background steps with a save dialog between them: first the print document
        /// for the selected row is built, then the path is asked for, then the PDF is written.
        /// </summary>
        private async Task ExportStoreDocumentAsync()
        {
            RowPrintOptions options = new RowPrintOptions();
            if (_working)
                return;

            PermissionRecord permission = GetCurrentPermission();
            if (permission == null || !permission.CanExport)
            {
                ShowToast(UiStrings.BMG());
                return;
            }

            options.row = SelectedRow;
            if (options.row == null)
            {
                ShowToast(UiStrings.fWX());
                return;
            }

            options.showCost = permission.CanViewCost;
            MelroliaDocumentPrintSettingsModel settings = MelroliaDocumentPrintSettings.Load(MelroliaPrintScope.StoreDocument);
            options.isA5 = StoreDocumentPrintLayout.UseA5(settings);
            // Paper settings are kept only when settings loaded and are marked as set. A5 is
            // chosen by the layout helper from the same settings.
            options.preservePaper = settings != null && settings.IsSet;

            try
            {
                PdfExportAction action = new PdfExportAction();
                action.Options = options;
                SetWorking(true, MessageTexts.Cz());
                action.document = await Task.Run(() => action.Options.BuildPrintDocument());
                SetWorking(false, null);
                // If the view started closing during the build, it stops before opening any
                // dialog.
                if (_shutdown)
                    return;

                // A null document, missing lines or zero line rows count as nothing to print.
                if (action.document == null || action.document.Lines == null || action.document.Lines.Rows.Count == 0)
                {
                    ShowToast(MessageTexts.cA());
                    return;
                }

                using (System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog())
                {
                    dialog.Filter = UiStrings.cZb();
                    dialog.Title = UiStrings.cZC();
                    // The name joins the transfer type label, the transfer number and a timestamp.
                    // It is sanitized before the extension is added, so the extension is left as
                    // it is.
                    dialog.FileName = SanitizeFileName(
                        TransferReportBuilder.GetSubtitleLabel(action.document.Header.TransferType)
                        + UiStrings.pF()
                        + action.document.Header.TransferNo
                        + UiStrings.pF()
                        + DateTime.Now.ToString(MessageTexts.bT(), CultureInfo.InvariantCulture)) + UiStrings.BMH();

                    if (dialog.ShowDialog(_owner) != System.Windows.Forms.DialogResult.OK)
                        return;

                    action.path = dialog.FileName;
                }

                SetWorking(true, MessageTexts.CX());
                await Task.Run(() => action.ExportPdf());
                SetWorking(false, null);
                // The success toast shows the path that was written.
                _toast.Show(MessageTexts.ca() + action.path, true);
            }
            catch (Exception ex)
            {
                SetWorking(false, null);
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing, MessageTexts.cB(), UiStrings.afV(), null, MessageTexts.cb(), null, null, null, MelroliaErrorSeverity.Error);
                ShowToast(MessageTexts.cC());
            }
        }


        /// <summary>
        /// A failed lookup load does not end initialization. It is logged, an error is shown, and
        /// an empty LookupData is applied so the fiscal range and list still load.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                SetLoading(true);
                LookupData lookups = null;
                try
                {
                    lookups = await Task.Run(() => DelegateCache.Instance.LoadLookups());
                }
                catch (Exception ex)
                {
                    LogError(ex, MelroliaErrorCategory.Inventory, MessageTexts.cd(), MessageTexts.cE(), null);
                    ShowError(MessageTexts.ce());
                }

                if (_shutdown)
                    return;

                ApplyLookups(lookups ?? new LookupData());
                await ReloadFiscalRangeAsync();
                await RefreshAsync(false);
            }
            catch (Exception ex)
            {
                SetLoading(false);
                MelroliaUiGuard.Report(ex, UiStrings.lQH(), UiStrings.afV(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
                ShowError(MessageTexts.ce());
            }
        }

        /// <summary>
        /// Being async void, it catches everything in an outer handler, because nothing awaits it
        /// to see a fault.
        /// </summary>
        private async void LoadDetails()
        {
            try
            {
                TransferMovementLoader loader = new TransferMovementLoader();
                if (!_detailsVisible || _shutdown)
                    return;

                TransferListRow row = SelectedRow;
                // A new version is taken and the previous load is cancelled. An
                // ObjectDisposedException from an already disposed source is ignored.
                int version = Interlocked.Increment(ref _detailsVersion);
                try
                {
                    _detailsCts?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }

                loader.showCost = CanViewCost();
                ShowDetails(row, loader.showCost);
                // The old lines and summary are cleared first, so they never show under a
                // different selected row.
                _linesGrid.ItemsSource = null;
                _linesSummary.Text = string.Empty;
                if (row == null)
                {
                    _linesGrid.Columns.Clear();
                    SetDetailsStatus(MessageTexts.cF());
                    return;
                }

                SetDetailsStatus(MessageTexts.cf());
                loader.CancellationSource = new CancellationTokenSource();
                _detailsCts = loader.CancellationSource;
                loader.transferId = row.TransferID;
                // Transfer types 4 and 5 get their own column layout in BuildLineColumns.
                bool isTransfer = row.TransferType == 4 || row.TransferType == 5;

                try
                {
                    // The token stops the task only if cancellation comes before it starts. The
                    // loader holds the same source, and a cancellation exception ends silently in
                    // the empty catch below.
                    List<TransferLine> lines = await Task.Run(() => loader.LoadMovements(), loader.CancellationSource.Token);
                    // A result from a load that a newer selection has replaced is dropped.
                    if (version != _detailsVersion || _shutdown)
                        return;

                    BuildLineColumns(isTransfer, loader.showCost);
                    _linesGrid.ItemsSource = lines;
                    SetDetailsStatus(lines.Count == 0 ? MessageTexts.cG() : string.Empty);

                    // Summary text is the line count followed by the quantity total. For example,
                    // lines with quantities 2, 5 and 1.5 give a count of 3 and a total of 8.5.
                    string summary = UiStrings.EwY()
                        + lines.Count.ToString(UiStrings.FX(), CultureInfo.InvariantCulture)
                        + MessageTexts.cg()
                        + lines.Sum(line => DelegateCache.Instance.GetLineQty(line)).ToString(UiStrings.baM(), CultureInfo.InvariantCulture);
                    // Total cost is added only for users who may view cost.
                    if (loader.showCost)
                        summary = summary + MessageTexts.cH() + MelroliaMoneyPrint.FormatBase(lines.Sum(line => DelegateCache.Instance.GetLineTotalCost(line)));

                    _linesSummary.Text = lines.Count == 0 ? string.Empty : summary;
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Errors from a load that has been replaced are dropped, so they do not
                    // overwrite the current status.
                    if (version != _detailsVersion)
                        return;

                    LogError(ex, MelroliaErrorCategory.Inventory, MessageTexts.ch(), MessageTexts.cI(), loader.transferId.ToString(CultureInfo.InvariantCulture));
                    SetDetailsStatus(MessageTexts.ci());
                }
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, MessageTexts.cJ(), UiStrings.afV(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }
    }
}
