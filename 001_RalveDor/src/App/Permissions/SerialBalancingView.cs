/*
 * Shows a searchable grid panel with one extra action, which opens a modal serial-balancing form.
 * Header texts, grid columns and the extra button are supplied as overrides to the shared lookup
 * panel base. When the form closes with OK, the grid is searched again and an info message is
 * shown. An exception raised while the form is open is caught here, logged, and shown to the user
 * as a warning.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;
using MySql.Data.MySqlClient;

namespace App.Permissions
{
    internal sealed class SerialBalancingView : global::ItemEditor.LookupPanelBase
    {
        public SerialBalancingView(bool f) : base(f) { }

        protected override string HeaderTitle
        {
            get
            {
                return Localization2.UiStrings.aga();
            }
        }

        protected override string HeaderSubtitle
        {
            get
            {
                return Messages.MessageTexts.ahr();
            }
        }

        /// <summary>
        /// Returns an empty query text and adds nothing to the parameters list.
        /// </summary>
        protected override string BuildBaseQuery(List<MySqlParameter> parameters)
        {
            return string.Empty;
        }

        protected override void ConfigureGrid(DataGrid grid)
        {
            // Columns are added in call order, so reordering these calls reorders the grid; two of
            // them use the PrimaryText role, and only the fifth column passes a format text and a
            // true flag.
            FormKit.AddColumn(grid, Messages.MessageTexts.ahS(), Localization2.UiStrings.awp(), 170d, null, false, false, false);
            FormKit.AddRoleColumn(grid, Localization2.UiStrings.Xl(), Localization2.UiStrings.aDq(), MelroliaColumnRole.PrimaryText, 200d, null, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.ahs(), Localization2.UiStrings.bUC(), 100d, null, false, false, false);
            FormKit.AddColumn(grid, Localization2.UiStrings.XN(), Localization2.UiStrings.XK(), 120d, null, false, false, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.ahT(), Localization2.UiStrings.aXC(), 100d, Localization2.UiStrings.hm(), true, false, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.aht(), Localization2.UiStrings.Za(), 120d, null, false, false, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.ahU(), Localization2.UiStrings.yr(), 120d, null, false, false, false);
            FormKit.AddRoleColumn(grid, Messages.MessageTexts.ahu(), Localization2.UiStrings.yS(), MelroliaColumnRole.PrimaryText, 170d, null, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.ahV(), Localization2.UiStrings.jbA(), 115d, Localization2.UiStrings.gv(), false, false, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.ahv(), Messages.MessageTexts.ahW(), 110d, null, false, false, false);
        }

        protected override IEnumerable<Button> CreateExtraButtons()
        {
            Button balanceButton = FormKit.OutlineActionButton(Messages.MessageTexts.Bjw(), 130d, false);
            // The enabled state is copied from base.CanEdit once, when the button is built, and
            // this code does not update it later.
            balanceButton.IsEnabled = base.CanEdit;
            balanceButton.Click += new System.Windows.RoutedEventHandler(this.OnBalanceClick);
            // Because this is an iterator, the button is built only when the caller enumerates the
            // result.
            yield return balanceButton;
        }

        private void BalanceSerials()
        {
            try
            {
                using (FrmSerialBalancing f = new FrmSerialBalancing())
                {
                    // Only an OK result refreshes the grid; any other result leaves it unchanged
                    // and shows nothing.
                    if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // The search is started before the info message, so the grid already
                        // reflects the balancing when the message appears.
                        base.RunSearch();
                        global::ItemEditor.LookupPanelBase.ShowInfo(Messages.MessageTexts.ahw());
                    }
                }
            }
            catch (Exception f)
            {
                // The using block has already disposed the form by the time this runs; the
                // exception is logged with a context text, and the user sees only a generic
                // warning.
                this.LogError(f, Messages.MessageTexts.ahX());
                global::ItemEditor.LookupPanelBase.ShowWarning(Messages.MessageTexts.ahx());
            }
        }

        private void OnBalanceClick(object f, System.Windows.RoutedEventArgs g)
        {
            this.BalanceSerials();
        }
    }
}
