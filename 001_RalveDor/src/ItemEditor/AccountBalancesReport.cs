/*
 * Shows account balances for the current year to date in a plain row grid. InitializeReport first
 * loads the lookups so the host's parent account code can be turned into an id. It then asks the
 * balances service for the rows and hands them to ShowRows. Both awaits share one cancellation
 * token, which CancelPendingWork trips.
 */
using System;
using System.Data;
using System.Threading;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;

namespace ItemEditor
{
    /// <summary>
    /// Plainest report surface of FrmAccountBalancesWpfHost: the balances AccountBalancesApplicationService
    /// builds for the active year to date, under the parent account whose code the host hands on.
    /// </summary>
    internal sealed class AccountBalancesReport : PlainRowsSurface, IReportSurface
    {
        private readonly DaqiqReportHost _host;
        private readonly ReportPermissions _permissions;
        private readonly string _parentAccountCode;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public AccountBalancesReport(DaqiqReportHost host, ReportPermissions permissions, string parentAccountCode)
        {
            _host = host;
            _permissions = permissions;
            _parentAccountCode = parentAccountCode;
        }

        public string ActiveGuideKey => string.Empty;

        /// <summary>
        /// As async void, nothing outside can observe failures, so every exception is handled here:
        /// cancellation is silent and any other error goes to Status.
        /// </summary>
        public async void InitializeReport()
        {
            try
            {
                var service = new AccountBalancesApplicationService();
                AccountBalancesLookupsDto lookups = await service.LoadLookupsAsync(_cts.Token);
                // Stays 0 when the code is blank, the lookups carry no parent table, or no row
                // matches.
                int parentId = 0;
                if (!string.IsNullOrWhiteSpace(_parentAccountCode) && lookups.ParentAccounts != null)
                {
                    foreach (DataRow row in lookups.ParentAccounts.Rows)
                    {
                        // The match is exact and case-sensitive. The loop does not stop at a
                        // match, so the last matching row's id wins.
                        if (string.Equals(Convert.ToString(row["AcCode"]), _parentAccountCode, StringComparison.Ordinal))
                            parentId = Convert.ToInt32(row["Account_ID"]);
                    }
                }
                // The range runs from 1 January of the current year through today.
                var request = new AccountBalancesRequest
                {
                    DateFrom = new DateTime(DateTime.Today.Year, 1, 1),
                    DateTo = DateTime.Today,
                    ParentAccountId = parentId
                };
                AccountBalancesResult result = await service.BuildAsync(request, _cts.Token);
                ShowRows(() => result.Rows?.DefaultView);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Status.Text = ex.Message;
            }
        }

        public void CancelPendingWork() => _cts.Cancel();
    }
}
