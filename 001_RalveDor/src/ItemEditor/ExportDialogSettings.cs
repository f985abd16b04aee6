/*
 * Holds the settings and texts that configure an export dialog: its mode, titles, hints, template,
 * range, output format, paper, copies and which options are shown. It contains no logic and every
 * member is an auto-property, so callers fill an instance and the dialog reads it. Members without
 * initializers start at their type defaults (null, false or the enum's zero value).
 */
using System;

namespace ItemEditor
{
    internal sealed class ExportDialogSettings
    {
        public Mode Mode { get; set; }
        public string WindowTitle { get; set; }
        public string Heading { get; set; }
        public string Subheading { get; set; }
        public string AcceptText { get; set; }
        public string KeyHint { get; set; }
        public string OfficialBlockedReason { get; set; }
        public RalveDor.AppForms.WpfNative.DaqiqPrintTemplate Template { get; set; }
        public RalveDor.AppForms.WpfNative.DaqiqExportRange Range { get; set; }
        public bool Remembered { get; set; }
        public bool ShowSkipOption { get; set; }
        public bool Skip { get; set; }
        public bool TemplateOnlyForA4 { get; set; }
        public bool UsePreview { get; set; }
        public bool ShowAttachTerms { get; set; }

        /// <summary>
        /// Each of these text properties is filled from a localized string call when an instance is
        /// created, and callers may overwrite it.
        /// </summary>
        public string OfficialTitle { get; set; } = Localization2.UiStrings.EsG();
        public string AnalyticalTitle { get; set; } = Localization2.UiStrings.IvJ();
        public string OfficialHint { get; set; } = Localization2.UiStrings.Ivj();
        public string AnalyticalHint { get; set; } = Localization2.UiStrings.IvK();
        public string SkipText { get; set; } = Localization2.UiStrings.Ivk();
        public bool ShowTemplate { get; set; } = true;
        /// <summary>
        /// By default the choice is between Excel and Pdf, and Format starts on Excel, the first
        /// entry.
        /// </summary>
        public RalveDor.AppForms.WpfNative.DaqiqExportFormat[] Formats { get; set; } = new[] { RalveDor.AppForms.WpfNative.DaqiqExportFormat.Excel, RalveDor.AppForms.WpfNative.DaqiqExportFormat.Pdf };
        public RalveDor.AppForms.WpfNative.DaqiqExportFormat Format { get; set; } = RalveDor.AppForms.WpfNative.DaqiqExportFormat.Excel;
        /// <summary>
        /// Ranges starts as an empty array rather than null, so it can be enumerated without a null
        /// check.
        /// </summary>
        public RalveDor.AppForms.WpfNative.DaqiqExportRange[] Ranges { get; set; } = Array.Empty<RalveDor.AppForms.WpfNative.DaqiqExportRange>();
        public string[] Papers { get; set; } = new[] { Localization2.UiStrings.Oq(), Localization2.UiStrings.OQ() };
        /// <summary>
        /// Paper is set from the same call as the first entry of Papers.
        /// </summary>
        public string Paper { get; set; } = Localization2.UiStrings.Oq();
        public bool ShowCopies { get; set; } = true;
        public bool ShowPreview { get; set; } = true;
        /// <summary>
        /// Copies starts at 1, and nothing in this class limits its range.
        /// </summary>
        public int Copies { get; set; } = 1;
        public bool AttachTerms { get; set; } = true;

    }
}
