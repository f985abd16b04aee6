/*
 * Print template for statements; Formal is an alias of Official (2), and 0 names no template.
 */
using DevExpress.XtraPrintingLinks;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Core;
using RalveDor.AppReports.Common;
namespace RalveDor.AppReports.Builders
{
    public enum StatementPrintTemplate
    {
        Analytical = 1,
        Official = 2,
        Formal = Official
    }
}
