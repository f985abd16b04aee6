global using MelroliaPrintChoiceText = RalveDor.AppForms.WpfNative.DaqiqPrintChoiceText;
global using DaqiqPrintChoiceResult = RalveDor.AppForms.WpfNative.MelroliaPrintChoiceResult;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ItemEditor;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>The texts a screen puts on the print choice dialog; a blank one keeps the dialog's own.</summary>
    public sealed class DaqiqPrintChoiceText
    {
        public string WindowTitle { get; set; }
        public string Heading { get; set; }
        public string OfficialTitle { get; set; }
        public string OfficialHint { get; set; }
        public string AnalyticalTitle { get; set; }
        public string AnalyticalHint { get; set; }
        public string SkipText { get; set; }

        /// <summary>When set, the official template is shown disabled with this reason.</summary>
        public string OfficialBlockedReason { get; set; }

        /// <summary>The invoice documents' template pair: official / simplified.</summary>
        public static DaqiqPrintChoiceText Invoice
        {
            get { return new DaqiqPrintChoiceText { OfficialTitle = "رسمية", AnalyticalTitle = "مبسطة" }; }
        }

        /// <summary>Null when nothing blocks the official template.</summary>
        public static DaqiqPrintChoiceText ForOfficialGate(string blockedReason)
        {
            return string.IsNullOrWhiteSpace(blockedReason) ? null : new DaqiqPrintChoiceText { OfficialBlockedReason = blockedReason };
        }
    }

    /// <summary>What the operator chose: the template, and for an export the format and range.</summary>
    public sealed class MelroliaPrintChoiceResult
    {
        public static readonly MelroliaPrintChoiceResult Cancelled = new MelroliaPrintChoiceResult { IsCancelled = true };

        public bool IsCancelled { get; private set; }
        public DaqiqPrintTemplate Template { get; internal set; }
        public DaqiqExportFormat Format { get; internal set; }
        public DaqiqExportRange Range { get; internal set; }

        /// <summary>The template as a screen's own template enum, matched by name (Official / Analytical).</summary>
        public T TemplateAs<T>() where T : struct
        {
            T value;
            return Enum.TryParse(Template.ToString(), out value) ? value : default(T);
        }
    }

    /// <summary>What an export offers: formats, the default one, ranges, and the dialog texts.</summary>
    public class DaqiqExportOptions
    {
        public DaqiqExportFormats Formats { get; set; } = DaqiqExportFormats.ExcelPdf;
        public DaqiqExportFormat DefaultFormat { get; set; } = DaqiqExportFormat.Excel;

        /// <summary>Show the template choice for the formats that take one (PDF).</summary>
        public bool TemplateForPdf { get; set; } = true;
        public DaqiqExportRange[] Ranges { get; set; }
        public DaqiqExportRange DefaultRange { get; set; } = DaqiqExportRange.CurrentPage;
        public bool PreferDefaultRange { get; set; }
        public DaqiqPrintChoiceText Text { get; set; }
    }

    public sealed class MelroliaExportOptions : DaqiqExportOptions
    {
    }

    /// <summary>
    /// Asks before printing or exporting, through <see cref="PrintChoiceForm"/>: the template
    /// (official / analytical), and for an export the file format and range. The last template
    /// chosen for a report key is remembered for the session and preselected next time.
    /// </summary>
    public partial class DaqiqPrintChoiceDialog
    {
        private static readonly Dictionary<string, DaqiqPrintTemplate> Remembered = new Dictionary<string, DaqiqPrintTemplate>(StringComparer.OrdinalIgnoreCase);

        protected DaqiqPrintChoiceDialog()
        {
        }

        public static string Pick(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>Only PDF is drawn from the official / analytical templates.</summary>
        public static bool SupportsTemplate(DaqiqExportFormat format)
        {
            return format == DaqiqExportFormat.Pdf;
        }

        /// <summary>The template last chosen for this key, or Official when none was.</summary>
        public static DaqiqPrintTemplate PeekRememberedTemplate(IWin32Window owner, string reportKey)
        {
            DaqiqPrintTemplate template;
            return reportKey != null && Remembered.TryGetValue(reportKey, out template) ? template : DaqiqPrintTemplate.Official;
        }

        public static MelroliaPrintChoiceResult Ask(IWin32Window owner, DaqiqPrintTemplate defaultTemplate, string reportKey = null, string reportTitle = null, DaqiqPrintChoiceText text = null)
        {
            ExportDialogSettings request = NewRequest(Mode.Template, defaultTemplate, reportKey, reportTitle, text);
            if (!PrintChoiceForm.ShowModal(owner, request))
            {
                return MelroliaPrintChoiceResult.Cancelled;
            }
            Remember(reportKey, request.Template);
            return new MelroliaPrintChoiceResult { Template = request.Template };
        }

        /// <summary>A screen's own template enum in and out, matched by name; default(T) (None) when cancelled.</summary>
        public static T AskTemplate<T>(IWin32Window owner, T defaultTemplate, string reportKey = null, string reportTitle = null, DaqiqPrintChoiceText text = null) where T : struct
        {
            DaqiqPrintTemplate template;
            if (!Enum.TryParse(defaultTemplate.ToString(), out template))
            {
                template = DaqiqPrintTemplate.Official;
            }
            MelroliaPrintChoiceResult result = Ask(owner, template, reportKey, reportTitle, text);
            return result.IsCancelled ? default(T) : result.TemplateAs<T>();
        }

        public static MelroliaPrintChoiceResult AskExport(IWin32Window owner, DaqiqPrintTemplate defaultTemplate, string reportKey = null, string reportTitle = null, DaqiqExportOptions options = null)
        {
            options = options ?? new DaqiqExportOptions();
            ExportDialogSettings request = NewRequest(Mode.Export, defaultTemplate, reportKey, reportTitle, options.Text);
            DaqiqExportFormat[] formats = Enum.GetValues(typeof(DaqiqExportFormat)).Cast<DaqiqExportFormat>()
                .Where(f => options.Formats.HasFlag((DaqiqExportFormats)(1 << ((int)f - 1)))).ToArray();
            if (formats.Length == 0)
            {
                formats = new[] { options.DefaultFormat };
            }
            request.Formats = formats;
            request.Format = formats.Contains(options.DefaultFormat) ? options.DefaultFormat : formats[0];
            request.Ranges = options.Ranges ?? Array.Empty<DaqiqExportRange>();
            request.Range = request.Ranges.Length == 0 || request.Ranges.Contains(options.DefaultRange) ? options.DefaultRange : request.Ranges[0];
            request.ShowTemplate = options.TemplateForPdf && defaultTemplate != DaqiqPrintTemplate.None && formats.Any(SupportsTemplate);
            if (!PrintChoiceForm.ShowModal(owner, request))
            {
                return MelroliaPrintChoiceResult.Cancelled;
            }
            if (request.ShowTemplate)
            {
                Remember(reportKey, request.Template);
            }
            return new MelroliaPrintChoiceResult { Template = request.Template, Format = request.Format, Range = request.Range };
        }

        private static ExportDialogSettings NewRequest(Mode mode, DaqiqPrintTemplate defaultTemplate, string reportKey, string reportTitle, DaqiqPrintChoiceText text)
        {
            DaqiqPrintTemplate template = defaultTemplate;
            DaqiqPrintTemplate remembered;
            if (reportKey != null && Remembered.TryGetValue(reportKey, out remembered))
            {
                template = remembered;
            }
            ExportDialogSettings request = new ExportDialogSettings
            {
                Mode = mode,
                Template = template == DaqiqPrintTemplate.None ? DaqiqPrintTemplate.Official : template,
                WindowTitle = Pick(text?.WindowTitle, reportTitle),
                Heading = Pick(text?.Heading, reportTitle),
                OfficialBlockedReason = text?.OfficialBlockedReason
            };
            request.OfficialTitle = Pick(text?.OfficialTitle, request.OfficialTitle);
            request.OfficialHint = Pick(text?.OfficialHint, request.OfficialHint);
            request.AnalyticalTitle = Pick(text?.AnalyticalTitle, request.AnalyticalTitle);
            request.AnalyticalHint = Pick(text?.AnalyticalHint, request.AnalyticalHint);
            request.SkipText = Pick(text?.SkipText, request.SkipText);
            return request;
        }

        private static void Remember(string reportKey, DaqiqPrintTemplate template)
        {
            if (reportKey != null)
            {
                Remembered[reportKey] = template;
            }
        }
    }

    public sealed class MelroliaPrintChoiceDialog : DaqiqPrintChoiceDialog
    {
        private MelroliaPrintChoiceDialog()
        {
        }
    }
}
