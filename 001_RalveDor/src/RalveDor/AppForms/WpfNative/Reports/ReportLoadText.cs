/*
 * Provides the keys for a report shell's buttons, tooltips, filter chips, status badges and empty
 * or error states as constants equal to their identifiers.
 */
namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Hidden-string holder named by ReportShell.Control.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class ReportLoadText
    {
        /// <summary>
        /// Action members come in pairs of label and tip, such as AutoRun and AutoRunTip or Pdf and
        /// PdfTip; each pair holds two distinct values.
        /// </summary>
        internal const string AutoRun = nameof(AutoRun);
        internal const string AutoRunTip = nameof(AutoRunTip);
        internal const string BadgeEmpty = nameof(BadgeEmpty);
        internal const string BadgeSource = nameof(BadgeSource);
        internal const string BadgeTitle = nameof(BadgeTitle);
        /// <summary>
        /// The Chip members name one value per filter shown: account, center, from, to and year.
        /// </summary>
        internal const string ChipAccount = nameof(ChipAccount);
        internal const string ChipCenter = nameof(ChipCenter);
        internal const string ChipFrom = nameof(ChipFrom);
        internal const string ChipTo = nameof(ChipTo);
        internal const string ChipYear = nameof(ChipYear);
        /// <summary>
        /// ErrorHint and ErrorTitle, NoData and NoDataHint, and Idle and IdleHint pair a heading
        /// key with a hint key.
        /// </summary>
        internal const string ErrorHint = nameof(ErrorHint);
        internal const string ErrorTitle = nameof(ErrorTitle);
        internal const string Excel = nameof(Excel);
        internal const string ExcelMenu = nameof(ExcelMenu);
        internal const string ExcelTip = nameof(ExcelTip);
        internal const string Help = nameof(Help);
        internal const string HelpTip = nameof(HelpTip);
        internal const string Idle = nameof(Idle);
        internal const string IdleHint = nameof(IdleHint);
        internal const string Load = nameof(Load);
        internal const string LoadTip = nameof(LoadTip);
        internal const string MoreTip = nameof(MoreTip);
        internal const string NoData = nameof(NoData);
        internal const string NoDataHint = nameof(NoDataHint);
        /// <summary>
        /// NoExportPermission and NoPermission are two distinct values, so one is never matched by
        /// the other.
        /// </summary>
        internal const string NoExportPermission = nameof(NoExportPermission);
        internal const string NoPermission = nameof(NoPermission);
        internal const string Pdf = nameof(Pdf);
        internal const string PdfTip = nameof(PdfTip);
        internal const string Print = nameof(Print);
        internal const string PrintTip = nameof(PrintTip);
        internal const string ReasonCodeHeader = nameof(ReasonCodeHeader);
        /// <summary>
        /// Refresh and Load are different members and different values, as are Settings and
        /// TemplateSettings.
        /// </summary>
        internal const string Refresh = nameof(Refresh);
        internal const string Settings = nameof(Settings);
        internal const string StaleFallback = nameof(StaleFallback);
        internal const string TemplateSettings = nameof(TemplateSettings);
        internal const string TemplateSettingsTip = nameof(TemplateSettingsTip);
        internal const string Validation = nameof(Validation);
    }
}
