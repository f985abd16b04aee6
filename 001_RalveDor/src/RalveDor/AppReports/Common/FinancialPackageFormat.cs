/*
 * Output format for a financial package; starts at 1, so 0 is none.
 */
using DevExpress.XtraPrintingLinks;
using RalveDor.AppClasses.Core;
using RalveDor.AppReports.Common;
namespace RalveDor.AppReports.Common
{
    public enum FinancialPackageFormat
    {
        Pdf = 1,
        Word = 2,
    }
}
