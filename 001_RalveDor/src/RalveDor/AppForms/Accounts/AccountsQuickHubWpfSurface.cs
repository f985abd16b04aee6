/*
 * Lists the accounts that AccountsNativeRepository returns. _allowAdd is kept from the
 * constructor.
 */
using ItemEditor;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Accounts
{
    /// <summary>Plainest surface of FrmAccountsQuickHub: the accounts list of AccountsNativeRepository.</summary>
    public sealed class AccountsQuickHubWpfSurface : PlainRowsSurface
    {
        private readonly bool _allowAdd;

        public AccountsQuickHubWpfSurface(bool allowAdd)
        {
            _allowAdd = allowAdd;
        }

        public void InitializeSurface()
        {
            // An empty string is passed as the list filter.
            ShowRows(() => new AccountsNativeRepository().ListAccounts(string.Empty));
        }
    }
}
