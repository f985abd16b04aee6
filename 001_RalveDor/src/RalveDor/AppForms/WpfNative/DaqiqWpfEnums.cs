/*
 * Shared enums for the WPF-native UI: button and dialog kinds, column roles, dialog results,
 * export format and range, guide tones and print templates. Project-wide Melrolia aliases cover
 * several of them.
 */
global using MelroliaColumnRole = RalveDor.AppForms.WpfNative.DaqiqColumnRole;
global using MelroliaDialogResult = RalveDor.AppForms.WpfNative.DaqiqDialogResult;
global using MelroliaExportFormat = RalveDor.AppForms.WpfNative.DaqiqExportFormat;
global using MelroliaExportFormats = RalveDor.AppForms.WpfNative.DaqiqExportFormats;
global using MelroliaExportRange = RalveDor.AppForms.WpfNative.DaqiqExportRange;
global using MelroliaGuideSectionTone = RalveDor.AppForms.WpfNative.DaqiqGuideSectionTone;
global using MelroliaPrintTemplate = RalveDor.AppForms.WpfNative.DaqiqPrintTemplate;
using System;

namespace RalveDor.AppForms.WpfNative
{
    public enum DaqiqButtonKind
    {
        Primary = 0,
        Secondary = 1,
        Accent = 2,
        Danger = 3,
        DangerOutline = 4,
        Success = 5
    }

    public enum DaqiqColumnRole
    {
        Default = 0,
        PrimaryText = 1,
        Description = 2,
        ShortText = 3,
        Amount = 4,
        Number = 5,
        Code = 6,
        Date = 7,
        Status = 8
    }

    public enum DaqiqDialogKind
    {
        Info = 0,
        Success = 1,
        Warning = 2,
        Error = 3,
        Question = 4
    }

    /// <summary>
    /// Cancel is 0, so an unset result reads as cancelled.
    /// </summary>
    public enum DaqiqDialogResult
    {
        Cancel = 0,
        Yes = 1,
        No = 2
    }

    /// <summary>
    /// A single choice numbered 1 to 4. Its numbers are not the bits of DaqiqExportFormats: Csv is
    /// 3 here but 4 there, and Word is 4 here but 8 there. A cast between the two therefore matches
    /// names only for Excel and Pdf.
    /// </summary>
    public enum DaqiqExportFormat
    {
        Excel = 1,
        Pdf = 2,
        Csv = 3,
        Word = 4
    }

    /// <summary>
    /// Flags: Excel, Pdf, Csv and Word are separate bits. ExcelPdf is 3 and Grid is 7 (Excel, Pdf
    /// and Csv); neither includes Word.
    /// </summary>
    [Flags]
    public enum DaqiqExportFormats
    {
        None = 0,
        Excel = 1,
        Pdf = 2,
        Csv = 4,
        Word = 8,
        ExcelPdf = Excel | Pdf,
        Grid = Excel | Pdf | Csv
    }

    public enum DaqiqExportRange
    {
        None = 0,
        CurrentPage = 1,
        AllMatches = 2,
        Checked = 3,
        Filtered = 4
    }

    public enum DaqiqGuideSectionTone
    {
        Emerald = 0,
        Blue = 1,
        Purple = 2,
        Amber = 3,
        Slate = 4
    }

    public enum DaqiqPrintTemplate
    {
        None = 0,
        Analytical = 1,
        Official = 2,
        /// <summary>The export dialog's "no template chosen yet".</summary>
        Standard = None
    }
}
