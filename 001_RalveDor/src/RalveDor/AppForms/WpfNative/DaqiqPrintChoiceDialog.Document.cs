/*
 * Shows the print settings dialog for a document screen's scope. It combines what that scope
 * offers with the user's saved settings, and shows PrintChoiceForm in Document mode. If the user
 * confirms, the choices are saved for the scope and returned. The saved settings seed the next
 * call for the same scope. Cancelling returns null and leaves the saved settings unchanged.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using ItemEditor;
using RalveDor.Classes;
using RalveDor.Classes.Printing;

namespace RalveDor.AppForms.WpfNative
{
    public partial class DaqiqPrintChoiceDialog
    {
        /// <summary>
        /// Asks a document screen's print settings (template, paper, copies, preview, terms) with
        /// the options its scope offers, saves them for the user, and returns them; null when
        /// cancelled.
        /// </summary>
        public static MelroliaDocumentPrintSettingsModel AskDocumentSettings(IWin32Window owner, DaqiqPrintScope scope)
        {
            // The scope decides which choices are offered and what the defaults are.
            DaqiqDocumentPrintOptions options = DaqiqDocumentPrintOptions.For(scope);
            MelroliaDocumentPrintSettingsModel current = MelroliaDocumentPrintSettings.Load(scope);
            // The preselected template follows the saved IsOfficial flag. The report key is null,
            // so NewRequest does not consult the session's remembered templates.
            ExportDialogSettings request = NewRequest(Mode.Document, current.IsOfficial ? DaqiqPrintTemplate.Official : DaqiqPrintTemplate.Analytical, null, options.Caption, options.Text);
            request.Subheading = options.Subheading;
            request.ShowTemplate = options.ShowTemplate;
            request.TemplateOnlyForA4 = options.TemplateOnlyForA4;
            // The offered papers come from the scope's flags, in the order A5, A4 and then the 80
            // mm roll.
            List<string> papers = new List<string>();
            if (options.Papers.HasFlag(DaqiqPaperChoices.A5)) papers.Add(DaqiqPrintSettings.PaperA5);
            if (options.Papers.HasFlag(DaqiqPaperChoices.A4)) papers.Add(DaqiqPrintSettings.PaperA4);
            if (options.Papers.HasFlag(DaqiqPaperChoices.Roll80)) papers.Add(DaqiqPrintSettings.PaperPos);
            request.Papers = papers.ToArray();
            // A saved paper is kept only if the scope still offers it. For example, a saved A4
            // under a scope offering only A5 falls back to the scope's default paper.
            request.Paper = papers.Contains(current.PaperSize) ? current.PaperSize : options.DefaultPaper;
            request.ShowCopies = options.ShowCopies;
            request.Copies = current.Copies;
            request.ShowPreview = options.ShowPreview;
            // IsSet tells saved settings from never-saved ones. Before the first save, preview
            // starts at the scope's default.
            request.UsePreview = current.IsSet ? current.UsePreview : options.DefaultPreview;
            request.ShowAttachTerms = options.ShowAttachTerms;
            request.AttachTerms = current.AttachTerms;
            // A cancelled dialog returns null and saves nothing.
            if (!PrintChoiceForm.ShowModal(owner, request))
            {
                return null;
            }
            // An official choice maps to the official format. Every other template maps to the
            // simplified one. IsSet marks the saved values as user-chosen for the next load.
            MelroliaDocumentPrintSettingsModel chosen = new MelroliaDocumentPrintSettingsModel
            {
                Template = request.Template == DaqiqPrintTemplate.Official ? DaqiqInvoiceFormatSelection.TemplateOfficial : DaqiqInvoiceFormatSelection.TemplateSimplified,
                PaperSize = request.Paper,
                Copies = request.Copies,
                UsePreview = request.UsePreview,
                AttachTerms = request.AttachTerms,
                IsSet = true
            };
            MelroliaDocumentPrintSettings.Save(scope, chosen);
            return chosen;
        }
    }
}
