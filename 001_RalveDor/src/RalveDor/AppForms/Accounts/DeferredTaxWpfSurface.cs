/*
 * Shows the deferred-tax items for the active fiscal year through ShowRows. The user id, the save,
 * void and delete flags and the confirm callback are stored from the constructor.
 */
using System;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Accounts
{
    /// <summary>Plainest surface of FrmDeferredTax: the deferred-tax items of the active fiscal year (DeferredTaxService).</summary>
    public sealed class DeferredTaxWpfSurface : PlainRowsSurface
    {
        private readonly int _userId;
        private readonly bool _canSave;
        private readonly bool _canVoid;
        private readonly bool _canDelete;
        private readonly Func<string, string, bool> _confirm;

        public DeferredTaxWpfSurface(int userId, bool canSave, bool canVoid, bool canDelete, Func<string, string, bool> confirm)
        {
            _userId = userId;
            _canSave = canSave;
            _canVoid = canVoid;
            _canDelete = canDelete;
            _confirm = confirm;
        }

        public void InitializeSurface()
        {
            // The fiscal year id is read from the settings when the delegate runs, not when the
            // surface is constructed.
            ShowRows(() => new DeferredTaxService().GetItems(global::App.AppSettings2.Default.ActiveFiscalYearID).DefaultView);
        }
    }
}
