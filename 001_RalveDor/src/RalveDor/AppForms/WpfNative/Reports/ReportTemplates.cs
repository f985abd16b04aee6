using RalveDor.AppReports.Builders;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public static class ReportTemplates
    {
        public static StatementPrintTemplate ToStatement(MelroliaPrintTemplate template)
        {
            // Every template other than Official maps to Analytical, so any newly added template
            // value prints as Analytical.
            return template == MelroliaPrintTemplate.Official ? StatementPrintTemplate.Official : StatementPrintTemplate.Analytical;
        }
    }

    public static class ReportOptions
    {
        /// <summary>Hidden "all projects" choice caption named by ProjectPositionReport.cs: returns its own name.</summary>
        public const string AllProjects = nameof(AllProjects);
        /// <summary>The dash a chip shows when there is no value.</summary>
        public const string Dash = "—";

        /// <summary>
        /// Shorthand for a key/caption pair, such as an entry in an option list.
        /// </summary>
        public static System.Collections.Generic.KeyValuePair<string, string> Item(string key, string caption)
        {
            return new System.Collections.Generic.KeyValuePair<string, string>(key, caption);
        }
    }
}
