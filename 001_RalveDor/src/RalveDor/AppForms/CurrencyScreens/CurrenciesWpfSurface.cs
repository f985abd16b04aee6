/*
 * Shows the currency list as plain rows. The constructor keeps the add, edit and delete flags and
 * a confirm callback. InitializeSurface then hands ShowRows a loader that reads the currencies and
 * returns the default view of their table.
 */
using System;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.CurrencyScreens
{
    /// <summary>Plainest surface of FrmCurrenciesWpf: the currencies that Currencies.Data_Get reads.</summary>
    public sealed class CurrenciesWpfSurface : PlainRowsSurface
    {
        private readonly bool _canAdd;
        private readonly bool _canEdit;
        private readonly bool _canDelete;
        private readonly Func<string, string, bool> _confirm;

        public CurrenciesWpfSurface(bool canAdd, bool canEdit, bool canDelete, Func<string, string, bool> confirm)
        {
            _canAdd = canAdd;
            _canEdit = canEdit;
            _canDelete = canDelete;
            _confirm = confirm;
        }

        public void InitializeSurface()
        {
            // The loader builds a new Currencies object each time it runs, and calls Data_Get
            // before Dt_Get is read.
            ShowRows(() =>
            {
                var currencies = new Currencies();
                currencies.Data_Get();
                return currencies.Dt_Get.DefaultView;
            });
        }
    }
}
