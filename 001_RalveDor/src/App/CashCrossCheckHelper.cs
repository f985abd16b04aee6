using System;

namespace App
{
    internal static class CashCrossCheckHelper
    {
        /// <summary>
        /// Returns null when there is no database, the fiscal year id is not positive, or the lookup
        /// throws; a throw is logged as a warning.
        /// </summary>
        public static decimal? GetLedgerCashSafe(RalveDor.Classes.DatabaseAccess db, int fiscalYearId, DateTime asOfDate, int costCenterId)
        {
            if (db == null || fiscalYearId <= 0) return null;
            try
            {
                return new RalveDor.AppReports.Accounts.FinancialStatementsCrossCheckService(db).GetLedgerCashAsPrinted(fiscalYearId, asOfDate, costCenterId);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Reporting, "ClsAccReports.cs.ShowAccountStatementBalance", null, "maa.quh.bvN", null, null, null, null, severity: RalveDor.Models.DaqiqErrorSeverity.Warning);
                return null;
            }
        }
    }
}
