/*
 * Shows exchange rates as plain rows. The constructor keeps the save, edit and delete flags and a
 * confirm callback. The async InitializeSurface reads the rates on a pool thread, then hands
 * ShowRows a view of them.
 */
using System;
using System.Threading.Tasks;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.CurrencyScreens
{
    /// <summary>Plainest surface of FrmExchangeRatesWpf: the rates that ExchangeRates.Data_Get reads.</summary>
    public sealed class ExchangeRatesWpfSurface : PlainRowsSurface
    {
        private readonly bool _canSave;
        private readonly bool _canEdit;
        private readonly bool _canDelete;
        private readonly Func<string, string, bool> _confirm;

        public ExchangeRatesWpfSurface(bool canSave, bool canEdit, bool canDelete, Func<string, string, bool> confirm)
        {
            _canSave = canSave;
            _canEdit = canEdit;
            _canDelete = canDelete;
            _confirm = confirm;
        }

        public async Task InitializeSurface()
        {
            var rates = new ExchangeRates();
            // Data_Get runs through Task.Run, and the await resumes on the captured context, if
            // there is one, before ShowRows is called.
            await Task.Run(() => rates.Data_Get());
            // This loader only returns the view of rates already read, so no database read happens
            // inside it.
            ShowRows(() => rates.Dt_Get.DefaultView);
        }
    }
}
