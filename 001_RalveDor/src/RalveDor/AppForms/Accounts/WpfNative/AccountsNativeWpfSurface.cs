/*
 * Lists the chart of accounts from AccountsNativeRepository on a worker thread and then shows the
 * result as plain rows; InitializeAsync is simply the first RefreshAsync.
 */
using System.Threading.Tasks;
using ItemEditor;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Accounts.WpfNative
{
    /// <summary>Plainest surface of FrmAccountsNativeWpfHost: the chart of accounts as AccountsNativeRepository lists it.</summary>
    public sealed class AccountsNativeWpfSurface : PlainRowsSurface
    {
        private readonly AccountsNativeRepository _repository = new AccountsNativeRepository();

        public Task InitializeAsync() => RefreshAsync();

        public async Task RefreshAsync()
        {
            // Task.Run keeps the repository call off the calling thread, and after the await the
            // method resumes on the captured context, so ShowRows runs on the UI thread when the
            // refresh starts there.
            var rows = await Task.Run(() => _repository.ListAccounts(string.Empty));
            // The lambda returns the rows already loaded, so the lambda itself does not query the
            // repository again.
            ShowRows(() => rows);
        }
    }
}
