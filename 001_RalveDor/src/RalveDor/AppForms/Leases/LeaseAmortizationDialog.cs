using System;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.Leases;

namespace RalveDor.AppForms.Leases
{
    /// <summary>
    /// The lease's amortization schedule, which the lease register opens and the first commit
    /// lacks, in its plainest form: <see cref="LeaseService.GetLeaseScheduleTable"/> in a grid.
    /// </summary>
    internal static class LeaseAmortizationDialog
    {
        public static void ShowDialog(Window owner, int contractId, string contractNumber, string assetName, int userId, Action closed)
        {
            var grid = new DataGrid { AutoGenerateColumns = true, IsReadOnly = true };
            grid.ItemsSource = new LeaseService().GetLeaseScheduleTable(contractId).DefaultView;
            var window = new Window
            {
                Owner = owner,
                Title = contractNumber + " - " + assetName,
                Width = 900,
                Height = 560,
                FlowDirection = FlowDirection.RightToLeft,
                Content = grid
            };
            window.ShowDialog();
            closed?.Invoke();
        }
    }
}
