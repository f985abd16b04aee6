/*
 * Carries the from and to dates of a general-ledger print alongside the template and company name
 * that StatementPrintRequest handles, and all of these values are fixed at construction.
 */
using System;
using System.Drawing.Printing;
using MySql.Data.MySqlClient;
using RalveDor.AppForms;
using RalveDor.Classes;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;

using DevExpress.XtraReports.UI;
using static RalveDor.AppForms.WpfNative.SystemConstants;

namespace RalveDor.AppReports.Builders
{
    /// <summary>
    /// طلب طباعة أستاذ الحسابات.
    /// </summary>
    public sealed class GeneralLedgerPrintRequest : StatementPrintRequest
    {
        public GeneralLedgerPrintRequest(StatementPrintTemplate template, DateTime dateFrom, DateTime dateTo, string companyName)
            : base(template, companyName)
        {
            // Both dates are stored as given, and nothing here checks that they are in order.
            DateFrom = dateFrom;
            DateTo = dateTo;
        }

        public DateTime DateFrom { get; }
        public DateTime DateTo { get; }
    }

}
