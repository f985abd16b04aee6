namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    // Band captions of the asset register's amount columns, whose text was not shipped: each returns its own name.
    public static partial class ReportHeaders
    {
        public const string Accum = "Accum";
        public const string CostCaption = "CostCaption";
    }
}
