/*
 * A plain settable property bag that describes an optional third balance sheet column, with its
 * on/off flag, caption, comparison source, fiscal year and dates, and no logic of its own.
 */
using RalveDor.Models;
using DevExpress.XtraGrid.Columns;
using MySql.Data.MySqlClient;
using System;
using System.Windows.Forms;

namespace RalveDor.AppReports.Accounts
{
    public sealed class BalanceSheetThirdColumnResult
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Caption starts as an empty string, so it is not null unless null is assigned.
        /// </summary>
        public string Caption { get; set; } = string.Empty;

        public FinancialComparisonPreviousSource Source { get; set; }
        public int? SourceFiscalYearId { get; set; }
        public bool UseOpeningEntryOnly { get; set; }
        public DateTime? DisplayAsOfDate { get; set; }
        public DateTime? QueryEndDate { get; set; }
        public DateTime? ManualSnapshotDate { get; set; }
    }
}
