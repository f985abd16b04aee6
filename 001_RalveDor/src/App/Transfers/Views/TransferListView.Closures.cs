/*
 * Event handlers and small helper objects for the transfer list view. Selection changes refresh
 * the buttons and schedule the details pane, print and PDF export run through RunOperationAsync
 * with a message text, quick-search typing restarts a debounce timer, and the control width sets
 * the details pane size and visibility. Each nested class holds a few values and exposes one
 * method that passes them to TransferReportHelpers, the report builder or the grid export service,
 * so the work can be handed over as a delegate. FilterChipHandler writes a chip's key into its
 * owning view and restarts that view's filter debounce.
 */
namespace App.Transfers.Views
{
    internal sealed partial class TransferListView : global::System.Windows.Controls.UserControl
    {
        private void OnSelectionChanged(object sender, global::System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Buttons are refreshed before the details pane is scheduled, so they match the new
            // selection even if the details load is deferred.
            UpdateButtons();
            ScheduleDetails(false);
        }

        private void OnCloseDetailsClicked(object sender, global::System.Windows.RoutedEventArgs e)
        {
            SetDetailsVisible(false);
        }

        private void OnDetailsOpenClicked(object sender, global::System.Windows.RoutedEventArgs e)
        {
            EditSelectedTransfer();
        }

        /// <summary>
        /// The handler is async void because it is an event handler; RunOperationAsync receives the
        /// print method as a Func&lt;Task&gt; together with a message text.
        /// </summary>
        private async void OnPrintClicked(object sender, global::System.Windows.RoutedEventArgs e)
        {
            await RunOperationAsync(new global::System.Func<global::System.Threading.Tasks.Task>(PrintSelectedTransferAsync), Messages.MessageTexts.Cn());
        }

        private async void OnDetailsPdfClicked(object sender, global::System.Windows.RoutedEventArgs e)
        {
            await RunOperationAsync(new global::System.Func<global::System.Threading.Tasks.Task>(ExportSelectedDocumentPdfAsync), Messages.MessageTexts.CO());
        }

        private void OnQuickSearchTextChanged(object sender, global::System.Windows.Controls.TextChangedEventArgs e)
        {
            // The placeholder shows only while the box is empty; any character, including a space,
            // hides it.
            this._quickPlaceholder.Visibility = ((!string.IsNullOrEmpty(this._txtQuick.Text)) ? global::System.Windows.Visibility.Collapsed : global::System.Windows.Visibility.Visible);
            // Stopping and then starting the timer restarts its interval, so fast typing leads to
            // one search after the last keystroke.
            this._quickDebounce.Stop();
            this._quickDebounce.Start();
        }

        private void UpdateDetailsWidth()
        {
            // After shutdown, size changes no longer touch the details layout.
            if (this._shutdown)
            {
                return;
            }
            double actualWidth = this.ActualWidth;
            // The pane gets 24% of the control width, clamped to 420–620. For example, 2000 gives
            // 480, 1500 gives 360 which is raised to 420, and 3000 gives 720 which is lowered to
            // 620.
            this._detailsWidth = global::System.Math.Max(420.0, global::System.Math.Min(620.0, actualWidth * 0.24));
            // The pane is shown only at 1500 or wider, so shrinking to 1499 hides a pane that was
            // open.
            SetDetailsVisible(actualWidth >= 1500.0);
        }

        /// <summary>
        /// Each instance method reads only its argument, and the static Func fields match their
        /// shapes, so the single shared Instance can supply all these delegates.
        /// </summary>
        [global::System.Serializable]
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();

            public static global::System.Func<LookupData> CachedLookupsFactory;

            public static global::System.Func<TransferListRow, bool> CachedOpenFilter;

            public static global::System.Func<TransferListRow, bool> CachedCompletedFilter;

            public static global::System.Func<TransferListRow, decimal> CachedTotalQty;

            public static global::System.Func<TransferListRow, decimal> CachedTotalCost;

            public static global::System.Func<TransferLine, decimal> CachedLineQty;

            public static global::System.Func<TransferLine, decimal> CachedLineCost;

            public static global::System.Func<global::System.Data.DataColumn, string> CachedColumnTitle;

            internal LookupData LoadLookups()
            {
                return TransferReportHelpers.LoadLookups();
            }

            internal bool IsOpen(TransferListRow row)
            {
                // Status 0 counts as open and 1 as completed; any other status matches neither
                // filter.
                return row.Status == 0;
            }

            internal bool IsCompleted(TransferListRow row)
            {
                return row.Status == 1;
            }

            internal decimal GetTotalQty(TransferListRow row)
            {
                return row.TotalQty;
            }

            internal decimal GetTotalCost(TransferListRow row)
            {
                return row.TotalCost;
            }

            internal decimal GetLineQty(TransferLine line)
            {
                return line.Qty;
            }

            internal decimal GetLineTotalCost(TransferLine line)
            {
                return line.LineTotalCost;
            }

            internal string GetColumnTitle(global::System.Data.DataColumn column)
            {
                // Column names pass through the same CSV escaping as the cell values in
                // RowCellFormatter.
                return TransferListView.EscapeCsvField(column.ColumnName);
            }
        }

        /// <summary>
        /// Matches a store whose Id equals the stored value; ActiveKeyFilter and TargetIdFilter
        /// apply the same test.
        /// </summary>
        private sealed class ActiveIdFilter
        {
            public int active;

            internal bool MatchesActiveId(StoreListItem store)
            {
                return store.Id == this.active;
            }
        }

        private sealed class TargetIdFilter
        {
            public int TargetId;

            internal bool MatchesTargetId(StoreListItem store)
            {
                return store.Id == this.TargetId;
            }
        }

        private sealed class FiscalRangeBuilder
        {
            public int fiscalYearId;

            internal global::RalveDor.AppReports.Common.DaqiqReportDateGuard.FiscalDateRange BuildRange()
            {
                // The default range is taken from the fiscal year id alone, with null as the
                // second argument.
                return global::RalveDor.AppReports.Common.DaqiqReportDateGuard.GetDefaultRange(this.fiscalYearId, null);
            }
        }

        /// <summary>
        /// The token is read from CancellationSource when FetchTransfers runs, so the source must
        /// be set first, or a NullReferenceException follows; cancelling it then reaches
        /// LoadTransferRows.
        /// </summary>
        private sealed class TransferFetchClosure
        {
            public global::RalveDor.StoreTransfer.TransferFilter filter;

            public global::System.Threading.CancellationTokenSource CancellationSource;

            internal global::System.Collections.Generic.List<TransferListRow> FetchTransfers()
            {
                return TransferReportHelpers.LoadTransferRows(this.filter, this.CancellationSource.Token);
            }
        }

        private sealed class SortColumnFilter
        {
            public global::System.Windows.Controls.DataGridColumn column;

            internal bool MatchesSortColumn(global::System.ComponentModel.SortDescription sort)
            {
                // The names are compared as plain strings, so a column with no SortMemberPath
                // matches only a sort whose PropertyName is also null.
                return sort.PropertyName == this.column.SortMemberPath;
            }
        }

        private sealed class KeepIdFilter
        {
            public int keepId;

            internal bool MatchesKeepId(TransferListRow row)
            {
                // Matches on TransferID only, so a reloaded row with the same id also matches.
                return row.TransferID == this.keepId;
            }
        }

        private sealed class TransferMovementLoader
        {
            public int transferId;

            public bool showCost;

            public global::System.Threading.CancellationTokenSource CancellationSource;

            internal global::System.Collections.Generic.List<TransferLine> LoadMovements()
            {
                // showCost is passed to the loader along with the id, so the lines come back with
                // or without cost according to that flag.
                return TransferReportHelpers.LoadTransferLines(this.transferId, this.showCost, this.CancellationSource.Token);
            }
        }

        private sealed class RowDocumentBuilder
        {
            public TransferListRow row;

            internal TransferPrintModel BuildDocument()
            {
                return TransferReportHelpers.BuildTransferDocument(this.row);
            }
        }

        /// <summary>
        /// BuildPrintDocument uses only row; showCost, isA5 and preservePaper are read later by
        /// PdfExportAction through its Options field.
        /// </summary>
        private sealed class RowPrintOptions
        {
            public TransferListRow row;

            public bool showCost;

            public bool isA5;

            public bool preservePaper;

            internal TransferPrintModel BuildPrintDocument()
            {
                return TransferReportHelpers.BuildTransferDocument(this.row);
            }
        }

        private sealed class PdfExportAction
        {
            public TransferPrintModel document;

            public string path;

            public TransferListView.RowPrintOptions Options;

            internal void ExportPdf()
            {
                // The report is disposed as soon as the PDF is written. The cost and A5 flags
                // come from the print options, not from the document.
                using (global::DevExpress.XtraReports.UI.XtraReport report = TransferReportBuilder.BuildTransferReport(this.document.Header, this.document.Lines, this.Options.showCost, this.Options.isA5))
                {
                    // preservePaper is passed on unchanged, and path is the output file for the
                    // PDF.
                    global::RalveDor.Models.MelroliaPrintCenterService.ExportReportToPdf(report, Localization2.UiStrings.BlL(), this.path, this.Options.preservePaper);
                }
            }
        }

        private sealed class GridExportAction
        {
            public bool csv;

            public global::System.Data.DataTable table;

            public global::System.Collections.Generic.List<global::RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition> csvColumns;

            public string path;

            public global::RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext csvContext;

            internal void Export()
            {
                // For CSV the column definitions and report context shape the output; the other
                // branch writes the table alone and does not use csvColumns or csvContext.
                if (this.csv)
                {
                    global::RalveDor.AppReports.Common.StandardGridPrintExportService.WriteCsv(this.table, this.csvColumns, this.path, this.csvContext);
                    return;
                }
                TransferListView.SaveTableToFile(this.table, this.path);
            }
        }

        private sealed class RowCellFormatter
        {
            public global::System.Data.DataRow row;

            internal string FormatCell(global::System.Data.DataColumn column)
            {
                // The cell is formatted first and escaped afterwards, so escaping applies to the
                // formatted text and not to the raw value.
                return TransferListView.EscapeCsvField(TransferListView.FormatCellValue(this.row[column]));
            }
        }

        private sealed class MovementLogAction
        {
            public int transferId;

            public long movementRef;

            public global::RalveDor.Classes.ClsMain main;

            public string transferNo;

            internal void DeleteTransferAndLog()
            {
                // The delete runs outside the try block, so its failures reach the caller, while
                // the logging below runs only after a successful delete.
                TransferReportHelpers.DeleteTransfer(this.transferId, this.movementRef);
                try
                {
                    // The id and movement reference are formatted with the invariant culture, so
                    // the log text does not change with the user's locale.
                    this.main.LogAction(Localization2.UiStrings.fVZ(), Messages.MessageTexts.Cp() + this.transferNo + Localization2.UiStrings.fuS() + this.transferId.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + Messages.MessageTexts.CQ() + this.movementRef.ToString(global::System.Globalization.CultureInfo.InvariantCulture), global::RalveDor.Classes.SystemRecord.RecordLevel.Warning, Localization2.UiStrings.cGR(), Localization2.UiStrings.aVJ(), this.transferId.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
                }
                catch (global::System.Exception exception)
                {
                    // A logging failure is only recorded as an Inventory error and is not
                    // rethrown, so the finished delete is not reported as failed.
                    global::RalveDor.Models.DaqiqErrorHandling.TryLogException(exception, global::RalveDor.Models.DaqiqErrorCategory.Inventory, Messages.MessageTexts.Cq(), Localization2.UiStrings.afV(), null, Messages.MessageTexts.CR() + this.transferNo + Messages.MessageTexts.Cr(), null, Localization2.UiStrings.aVJ(), this.transferId.ToString(global::System.Globalization.CultureInfo.InvariantCulture), global::RalveDor.Models.DaqiqErrorSeverity.Error);
                }
            }
        }

        private sealed class ActiveKeyFilter
        {
            public int active;

            internal bool MatchesActiveKey(StoreListItem store)
            {
                return store.Id == this.active;
            }
        }

        private sealed class FilterChipHandler
        {
            public bool isType;

            public TransferListView Owner;

            public int key;

            internal void OnChipClicked(object sender, global::System.Windows.RoutedEventArgs e)
            {
                // isType chooses the group: the type filter and type chips, or the status filter
                // and status chips.
                if (this.isType)
                {
                    // Clicking the chip that is already active returns at once, so no restyle or
                    // reload is triggered.
                    if (Owner._typeFilter == key)
                    {
                        return;
                    }
                    Owner._typeFilter = key;
                    // Styles are updated only for the clicked group's chips, using the new key to
                    // mark the active one.
                    TransferListView.UpdateChipStyles(Owner._typeChips, key);
                }
                else
                {
                    if (Owner._statusFilter == key)
                    {
                        return;
                    }
                    Owner._statusFilter = key;
                    TransferListView.UpdateChipStyles(Owner._statusChips, key);
                }
                // Both groups reach this point only after a real change, and the filter is
                // reapplied through the debounce rather than immediately.
                Owner.RestartFilterDebounce();
            }
        }
    }
}
