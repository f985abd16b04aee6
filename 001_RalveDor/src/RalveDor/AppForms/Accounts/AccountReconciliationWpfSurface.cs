/*
 * Shows the accounts that AccountReconciliationService reports as reconcilable, through the base
 * class's ShowRows. The user id, the add and delete flags and both confirmation callbacks are
 * stored from the constructor.
 */
using System;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Accounts
{
    /// <summary>Plainest surface of FrmAccountReconciliation: the accounts AccountReconciliationService can reconcile.</summary>
    public sealed class AccountReconciliationWpfSurface : PlainRowsSurface
    {
        private readonly int _userId;
        private readonly bool _canAdd;
        private readonly bool _canDelete;
        private readonly Func<string, bool> _confirmPin;
        private readonly Func<string, string, bool> _confirm;

        public AccountReconciliationWpfSurface(int userId, bool canAdd, bool canDelete, Func<string, bool> confirmPin, Func<string, string, bool> confirm)
        {
            _userId = userId;
            _canAdd = canAdd;
            _canDelete = canDelete;
            _confirmPin = confirmPin;
            _confirm = confirm;
        }

        public void InitializeSurface()
        {
            // The query sits inside the delegate given to ShowRows, so nothing loads until
            // InitializeSurface runs.
            ShowRows(() => new AccountReconciliationService().GetReconcilableAccounts().DefaultView);
        }
    }
}
