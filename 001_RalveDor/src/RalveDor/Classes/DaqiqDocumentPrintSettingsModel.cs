global using MelroliaDocumentPrintSettingsModel = RalveDor.Classes.DaqiqDocumentPrintSettingsModel;
using System;
using RalveDor.Classes.AutoCompleteStyle;
using RalveDor.Classes.Printing;
using RalveDor.AppForms.Settings;

namespace RalveDor.Classes
{
    /// <summary>Print settings chosen in the document print dialog.</summary>
    public sealed class DaqiqDocumentPrintSettingsModel
    {
        /// <summary>
        /// ExplicitPreview keeps whether the operator actually answered; UsePreview holds the value
        /// in effect.
        /// </summary>
        public bool UsePreview { get; set; }

        /// <summary>The operator's explicit answer; null means "no supported UI choice / use screen default".</summary>
        public bool? ExplicitPreview { get; set; }
        public bool IsSet { get; set; }

        /// <summary>
        /// The comparisons ignore case, so "official" and "Official" both match.
        /// </summary>
        public bool IsOfficial => string.Equals(Template, DaqiqInvoiceFormatSelection.TemplateOfficial, StringComparison.OrdinalIgnoreCase);
        public bool IsA4 => string.Equals(PaperSize, DaqiqPrintSettings.PaperA4, StringComparison.OrdinalIgnoreCase);
        public bool IsA5 => string.Equals(PaperSize, DaqiqPrintSettings.PaperA5, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Roll80 means the POS paper key.
        /// </summary>
        public bool IsRoll80 => string.Equals(PaperSize, DaqiqPrintSettings.PaperPos, StringComparison.OrdinalIgnoreCase);

        /// <summary>Print template: official or simplified.</summary>
        public string Template { get; set; } = "Simplified";
        /// <summary>Paper key: <see cref="DaqiqPrintSettings.PaperA4"/> / <see cref="DaqiqPrintSettings.PaperA5"/> / <see cref="DaqiqPrintSettings.PaperPos"/>.</summary>
        public string PaperSize { get; set; } = DaqiqPrintSettings.PaperA5;
        /// <summary>
        /// Defaults: one copy, terms attached, A5 paper.
        /// </summary>
        public int Copies { get; set; } = 1;
        public bool AttachTerms { get; set; } = true;
    }
}
