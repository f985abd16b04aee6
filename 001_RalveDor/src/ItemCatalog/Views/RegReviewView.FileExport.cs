/*
 * Handles the view's F5 reload key and exports review rows to a file the user picks. An export
 * takes either the rows already loaded in the view model or every match of the current filters.
 * Matches are fetched 500 at a time through RegReviewReadService, using the view model's filter
 * and sort values. The rows are then written through an ExportWriter as a header row followed by
 * one numbered row per entry. A success toast shows the file name; any exception is logged and a
 * failure toast is shown instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using WinDialog = System.Windows.Forms.IWin32Window;

namespace ItemCatalog.Views
{
    internal sealed partial class RegReviewView : UserControl
    {
        /// <summary>Grid column (SortMemberPath) to the sort field the read service accepts.</summary>
        private static readonly Dictionary<string, string> SortMap = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "الرقم", "RegHeadCode" },
            { "التاريخ", "CreatedDate" },
            { "الحالة", "StatusText" },
            { "مدين", "TotalDebit" },
            { "دائن", "TotalCredit" },
        };

        /// <summary>F5 reloads the current page from anywhere in the screen.</summary>
        private async void OnViewPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F5) return;
            // Handled is set before the first await, while the routed event is still being
            // dispatched, so no other handler acts on the key.
            e.Handled = true;
            await RunFilterActionAsync(ReloadCurrentPageAsync, nameof(OnViewPreviewKeyDown));
        }

        /// <summary>Writes the loaded page, or every match of the current filters, to the chosen file.</summary>
        private async Task ExportFormatAsync(bool allResults, WinDialog owner, MelroliaExportFormat format)
        {
            string path = ExportDialogs.ShowSaveFileDialog(owner, format, Localization2.UiStrings.ExportButtonText(), nameof(RegReviewView), Localization2.UiStrings.ExportButtonText());
            // A null path ends the export with nothing written and no toast.
            if (path == null) return;
            try
            {
                var rows = new List<RegReviewRowDto>();
                if (!allResults)
                    rows.AddRange(_viewModel.Rows.Select(r => r.Dto));
                else
                {
                    var reader = new RegReviewReadService();
                    for (int page = 0; ; page++)
                    {
                        // Each page repeats the full set of filter values and cannot be cancelled
                        // once started.
                        var result = await reader.SearchAsync(new RegReviewQuery
                        {
                            DateFrom = _viewModel.DateFrom, DateTo = _viewModel.DateTo,
                            AccountId = _viewModel.AccountId, UserId = _viewModel.UserId, CenterId = _viewModel.CenterId, RegType = _viewModel.RegType,
                            StatusText = _viewModel.StatusText, RegHeadCode = _viewModel.RegHeadCode,
                            SortField = _viewModel.SortField, SortDescending = _viewModel.SortDescending,
                            PageIndex = page, PageSize = 500,
                        }, CancellationToken.None);
                        rows.AddRange(result.Items);
                        // A short page or a reached total stops the loop. With TotalCount 1200,
                        // pages 0 and 1 return 500 rows each and page 2 returns 200, which stops
                        // it. With TotalCount 1000, page 1 stops it without an extra empty
                        // request.
                        if (result.Items.Count < 500 || (page + 1) * 500 >= result.TotalCount) break;
                    }
                }
                // The "#" column holds the serial number passed to BuildExportRow.
                var headers = new List<string>
                {
                    "#", nameof(RegReviewRowDto.RegHeadCode), nameof(RegReviewRowDto.CreatedDate), nameof(RegReviewRowDto.RegTypeName),
                    nameof(RegReviewRowDto.StatusText), nameof(RegReviewRowDto.UserName), nameof(RegReviewRowDto.ApproverName), nameof(RegReviewRowDto.Notes),
                    nameof(RegReviewRowDto.TotalDebit), nameof(RegReviewRowDto.TotalCredit), nameof(RegReviewRowDto.TotalDebitFC), nameof(RegReviewRowDto.TotalCreditFC),
                    nameof(RegReviewRowDto.CurrencyCode), nameof(RegReviewRowDto.IsUnbalanced), nameof(RegReviewRowDto.IsClosed),
                };
                int serial = 0;
                // The using block disposes the writer even when a write throws, and the success
                // toast appears only after disposal.
                using (ExportWriter writer = ExportWriter.Create(path, format, EscapeCsvField, nameof(RegReviewView)))
                {
                    await writer.WriteRowAsync(headers, true);
                    // ++serial numbers the first data row 1.
                    foreach (RegReviewRowDto row in rows)
                        await writer.WriteRowAsync(BuildExportRow(row, ++serial), true);
                    await writer.FlushAsync();
                }
                _toast.Show(System.IO.Path.GetFileName(path), true);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, nameof(ExportFormatAsync), nameof(RegReviewView));
                _toast.Show(Localization2.UiStrings.ExportButtonText(), false);
            }
        }
    }
}
