/*
 * Pairs an installment profit result with the dimension its rows were grouped by.
 */
using RalveDor.Models;

namespace App.Transfers.Views
{
    internal sealed class InstallmentProfitContext
    {
        public InstallmentProfitResult Result;
        public InstallmentProfitDimension Dimension;
    }
}
