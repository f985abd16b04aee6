/*
 * Supplies string constants whose text equals their own identifiers, covering names such as
 * BtnLoad, CboCurrentYear, GcMain, GvMain, LayoutControlItem1 and TxtAsOfDate. Code can refer to
 * these names through checked symbols, and because each is const, its value is fixed at compile
 * time and usable in switch labels.
 */
namespace RalveDor.AppReports.Accounts
{
    /// <summary>Hidden-string holder named by RptComprehensiveIncomeComparison.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class ControlNames
    {
        /// <summary>
        /// The list is sorted by ordinal text, which is why BtnExportPdf follows BtnExport and
        /// LayoutControlItem10 to LayoutControlItem12 come before LayoutControlItem2.
        /// </summary>
        internal const string BtnExport = nameof(BtnExport);
        internal const string BtnExportPdf = nameof(BtnExportPdf);
        internal const string BtnLoad = nameof(BtnLoad);
        internal const string BtnPrint = nameof(BtnPrint);
        internal const string CboCurrentYear = nameof(CboCurrentYear);
        internal const string CboPreviousYear = nameof(CboPreviousYear);
        internal const string ChkHideZeroRows = nameof(ChkHideZeroRows);
        internal const string GcMain = nameof(GcMain);
        /// <summary>
        /// The two GridLookUpEdit names differ only in their digit, so a lookup by text must match
        /// that digit exactly.
        /// </summary>
        internal const string GridLookUpEdit1View = nameof(GridLookUpEdit1View);
        internal const string GridLookUpEdit2View = nameof(GridLookUpEdit2View);
        internal const string GridView2 = nameof(GridView2);
        internal const string GvMain = nameof(GvMain);
        internal const string LayoutControl1 = nameof(LayoutControl1);
        internal const string LayoutControlGroup1 = nameof(LayoutControlGroup1);
        internal const string LayoutControlItem1 = nameof(LayoutControlItem1);
        internal const string LayoutControlItem10 = nameof(LayoutControlItem10);
        internal const string LayoutControlItem11 = nameof(LayoutControlItem11);
        internal const string LayoutControlItem12 = nameof(LayoutControlItem12);
        internal const string LayoutControlItem2 = nameof(LayoutControlItem2);
        internal const string LayoutControlItem3 = nameof(LayoutControlItem3);
        internal const string LayoutControlItem4 = nameof(LayoutControlItem4);
        internal const string LayoutControlItem5 = nameof(LayoutControlItem5);
        internal const string LayoutControlItem6 = nameof(LayoutControlItem6);
        internal const string LayoutControlItem7 = nameof(LayoutControlItem7);
        internal const string LayoutControlItem8 = nameof(LayoutControlItem8);
        internal const string LayoutControlItem9 = nameof(LayoutControlItem9);
        internal const string LblReportInfo = nameof(LblReportInfo);
        internal const string LkpCostCenters = nameof(LkpCostCenters);
        internal const string RdoReportType = nameof(RdoReportType);
        /// <summary>
        /// Renaming a member changes its string too, so any name stored or compared elsewhere under
        /// the old spelling would stop matching.
        /// </summary>
        internal const string Root = nameof(Root);
        internal const string TxtAsOfDate = nameof(TxtAsOfDate);
    }
}
