/*
 * Lists all fiscal years and lets a caller select one by its id, which is matched against the
 * first column of each row.
 */
using System.Data;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Accounts
{
    /// <summary>Plainest surface of FrmFinancialPackage: the fiscal years (FiscalYear.GetAll) to build a package for.</summary>
    public sealed class FinancialPackageWpfSurface : PlainRowsSurface
    {
        public void InitializeSurface()
        {
            ShowRows(() => new FiscalYear().GetAll().DefaultView);
        }

        public void SelectFiscalYear(int fiscalYearId)
        {
            // Before rows are shown, or when the source is not a DataView, nothing is selected.
            if (!(Grid.ItemsSource is DataView view))
                return;
            foreach (DataRowView row in view)
            {
                // The loop has no break, so if two rows share an id, the last one stays selected.
                if (System.Convert.ToInt32(row.Row[0]) == fiscalYearId)
                    Grid.SelectedItem = row;
            }
        }
    }
}
