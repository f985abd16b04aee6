/*
 * Prints or exports a contract, or one of its amendments, as a DevExpress report after checking
 * rights and loading the contract from the database. Each public entry point passes an export flag
 * to a private worker. The worker validates ids, checks the permission, opens one DatabaseAccess,
 * and works out why the official template might be blocked. It then asks the user for a template
 * (and a format when exporting), resolves the body text, builds the report and dispatches it.
 * User-facing problems come back as Arabic message strings, while null means the user cancelled or
 * the job finished; unexpected exceptions are logged and replaced by a generic message.
 */
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Contracts;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace RalveDor.AppClasses.Contracts;

public static class ContractPrintService
{
    public const string ContractReportKey = "contract.document";
    public const string AmendmentReportKey = "contract.amendment";

    public static string PrintContract(IWin32Window owner, int contractId)
        => PrintOrExportContract(owner, contractId, false);

    public static string ExportContract(IWin32Window owner, int contractId)
        => PrintOrExportContract(owner, contractId, true);

    /// <summary>
    /// Shared worker for contract print and export: the export flag picks the permission checked,
    /// the dialog variant and the dispatch path, and the return value is a message for the caller
    /// to show or null.
    /// </summary>
    private static string PrintOrExportContract(IWin32Window owner, int contractId, bool export)
    {
        if (contractId <= 0) return "رقم العقد غير صالح.";

        var aPermission = PermissionService.For("MAPP_Contracts");
        // A missing permission entry counts as denied; export needs CanExport and printing needs
        // CanPrint, so holding one right does not grant the other.
        if (aPermission == null || (export ? !aPermission.CanExport : !aPermission.CanPrint))
            return export ? "ليس لديك صلاحية تصدير العقود." : "ليس لديك صلاحية طباعة العقود.";

        try
        {
            // One connection serves every service created in this call and is disposed when the
            // try block exits, including when an exception is thrown.
            using var aDb = new DatabaseAccess();
            var aContracts = new ContractService(aDb);
            if (!aContracts.IsAvailable) return "ميزة العقود غير مفعّلة في قاعدة البيانات.";

            var aDoc = aContracts.Load(contractId);
            if (aDoc == null || aDoc.Header == null) return "العقد غير موجود.";

            // The blocker is worked out before the dialog opens so the official option can be
            // disabled with a reason; for a contract the version checked is the document's current
            // text.
            var aBlocker = OfficialBlockedReason(aDoc, aDoc.CurrentText);
            var aChoice = PromptChoice(owner, export, "طباعة عقد", "العقد",
                "طباعة نسخة رسمية جالسة على نموذج (الهيدر) — تظهر ختم الموافقة عند الاعتماد.",
                "طباعة تحليلية بدون هيدر — معلومات العقد والشروط والبنود حسب الحالة.",
                aBlocker);
            if (aChoice.IsCancelled) return null;
            var aOfficial = aChoice.Template == DaqiqPrintTemplate.Official;

            // ResolveBody reports a fatal problem through aBodyError, which stops the job, and a
            // non-fatal one through aWarning, which is shown before printing continues.
            var aBodySource = ResolveBody(aDb, aDoc, null, aOfficial,
                out var aBodyNotice, out var aFooter, out var aBodyError, out var aWarning);
            if (aBodyError != null) return aBodyError;
            if (aWarning != null)
                DaqiqDialogs.Warn(owner, export ? "تصدير العقد" : "طباعة العقد", aWarning, null);

            var aReport = ContractDocumentReport.Build(aDoc, aBodySource, aOfficial, aFooter, aBodyNotice);
            if (aReport == null) return "تعذر إنشاء التقرير.";
            return PrintOrExportReport(owner, aReport, aChoice, export, "عقد " + aDoc.Header.DisplayNo, "طباعة عقد");
        }
        catch (Exception aErr)
        {
            // The contract id is logged in invariant culture, and the user only sees the generic
            // failure message.
            DaqiqErrorHandling.TryLogException(aErr, DaqiqErrorCategory.Printing,
                "ContractPrintService.PrintOrExportContract",
                null, "ContractsPrint", "PrintOrExportContract", null, "ContractId", contractId.ToString(CultureInfo.InvariantCulture),
                DaqiqErrorSeverity.Error);
            return "تعذر إتمام العملية.";
        }
    }

    public static string PrintAmendment(IWin32Window owner, int contractId, int amendmentId)
        => PrintOrExportAmendment(owner, contractId, amendmentId, false);

    public static string ExportAmendment(IWin32Window owner, int contractId, int amendmentId)
        => PrintOrExportAmendment(owner, contractId, amendmentId, true);

    /// <summary>
    /// Same flow as the contract worker, but it uses the amendments permission, requires both ids
    /// to be positive and loads the amendment, its lines and its milestones as well.
    /// </summary>
    private static string PrintOrExportAmendment(IWin32Window owner, int contractId, int amendmentId, bool export)
    {
        if (contractId <= 0 || amendmentId <= 0) return "رقم العقد أو الملحق غير صالح.";

        var aPermission = PermissionService.For("MAPP_Contract_Amendments");
        if (aPermission == null || (export ? !aPermission.CanExport : !aPermission.CanPrint))
            return export ? "ليس لديك صلاحية تصدير الملاحق." : "ليس لديك صلاحية طباعة الملاحق.";

        try
        {
            using var aDb = new DatabaseAccess();
            var aContracts = new ContractService(aDb);
            if (!aContracts.IsAvailable) return "ميزة العقود غير مفعّلة في قاعدة البيانات.";

            var aDoc = aContracts.Load(contractId);
            if (aDoc == null || aDoc.Header == null) return "العقد غير موجود.";

            var aAmendments = new ContractAmendmentService(aDb);
            var aAmd = aAmendments.GetAmendment(amendmentId);
            if (aAmd == null) return "الملحق غير موجود.";

            var aText = new ContractTextService(aDb);
            // The text version is looked up by contract and amendment id; a null result becomes a
            // blocker in OfficialBlockedReason.
            var aVersion = aText.GetCurrent(contractId, amendmentId);

            // Only an approved amendment can get the official stamp; any other status blocks the
            // official option whatever its text version looks like.
            var aBlocker = aAmd.Status == ContractAmendmentStatus.Approved
                ? OfficialBlockedReason(aDoc, aVersion)
                : "يُنشأ الختم الرسمي بعد اعتماد الملحق.";
            var aChoice = PromptChoice(owner, export, "طباعة ملحق", "الملحق",
                "طباعة الملحق الرسمي على نموذج (الهيدر) — يظهر ختم الموافقة عند الاعتماد.",
                "طباعة الملحق التحليلي بدون هيدر — البيان والشروط حسب الحالة.",
                aBlocker);
            if (aChoice.IsCancelled) return null;
            var aOfficial = aChoice.Template == DaqiqPrintTemplate.Official;

            var aBodySource = ResolveBody(aDb, aDoc, aAmd, aOfficial,
                out var aBodyNotice, out var aFooter, out var aBodyError, out var aWarning);
            if (aBodyError != null) return aBodyError;
            if (aWarning != null)
                DaqiqDialogs.Warn(owner, export ? "تصدير الملحق" : "طباعة الملحق", aWarning, null);

            var aAmdLines = aAmendments.GetAmendmentLines(contractId, amendmentId);
            var aAllMilestones = aContracts.Repository.GetMilestones(contractId, false, false);
            var aUpToEnergyAmd = new List<ContractMilestone>();
            var aOnlyThisEnergyAmd = new List<ContractMilestone>();
            // A milestone can land in both lists. For example, with amendmentId 5, a milestone
            // whose SupersededByAmendmentID and AmendmentID are both 5 is added to aUpToEnergyAmd
            // and to aOnlyThisEnergyAmd.
            foreach (var aMs in aAllMilestones)
            {
                if (aMs.SupersededByAmendmentID == amendmentId) aUpToEnergyAmd.Add(aMs);
                if (aMs.AmendmentID == amendmentId) aOnlyThisEnergyAmd.Add(aMs);
            }

            var aReport = ContractAmendmentReport.Build(aDoc, aAmd, aAmdLines, aUpToEnergyAmd, aOnlyThisEnergyAmd,
                aBodySource, aOfficial, aFooter, aBodyNotice);
            if (aReport == null) return "تعذر إنشاء التقرير.";
            // The amendment code names the saved file; when it is null the contract's display
            // number is used instead.
            return PrintOrExportReport(owner, aReport, aChoice, export, "ملحق " + (aAmd.AmendmentCode ?? aDoc.Header.DisplayNo), "طباعة ملحق");
        }
        catch (Exception aErr)
        {
            DaqiqErrorHandling.TryLogException(aErr, DaqiqErrorCategory.Printing,
                "ContractPrintService.PrintOrExportAmendment",
                null, "ContractsPrint", "PrintOrExportAmendment", null, "AmendmentId", amendmentId.ToString(CultureInfo.InvariantCulture),
                DaqiqErrorSeverity.Error);
            return "تعذر إتمام العملية.";
        }
    }

    /// <summary>
    /// Builds the dialog text once, then shows either the print dialog or the export dialog, which
    /// also asks for a file format; the blocker text lets the dialog disable the official option.
    /// </summary>
    private static DaqiqPrintChoiceResult PromptChoice(IWin32Window owner, bool export, string title, string subject,
        string officialHint, string analyticalHint, string blocker)
    {
        var aText = new DaqiqPrintChoiceText
        {
            WindowTitle = export ? "اختر نموذج التصدير — " + subject : "اختر نموذج الطباعة — " + subject,
            Heading = "اختر النموذج المناسب",
            OfficialTitle = "رسمي — على نموذج الهيدر",
            OfficialHint = officialHint,
            AnalyticalTitle = "تحليلي — بدون هيدر",
            AnalyticalHint = analyticalHint,
            OfficialBlockedReason = blocker
        };
        // Both dialogs preselect the official template; export limits the formats to PDF and Word,
        // with PDF as the default.
        if (!export) return DaqiqPrintChoiceDialog.Ask(owner, DaqiqPrintTemplate.Official, title, subject, aText);
        var aChoice = new DaqiqExportOptions
        {
            Formats = DaqiqExportFormats.Pdf | DaqiqExportFormats.Word,
            DefaultFormat = DaqiqExportFormat.Pdf,
            TemplateForPdf = true,
            Text = aText
        };
        return DaqiqPrintChoiceDialog.AskExport(owner, DaqiqPrintTemplate.Official, title, subject, aChoice);
    }

    // -------- Verification ---------------------------------------------------

    /// <summary>
    /// Null when a frozen official version with an intact hash exists; otherwise the reason the
    /// "تقرير رسمي" choice is unavailable (the dialog disables it and offers the analytical one).
    /// </summary>
    public static string OfficialBlockedReason(ContractDocument doc, ContractTextVersion version)
    {
        if (doc == null || doc.Header == null) return "العقد غير موجود.";
        // Drafts and unnumbered contracts are rejected before the version is examined, so they
        // report this reason even when a frozen version exists.
        if (doc.Header.IsDraft || !doc.Header.IsNumbered)
            return "النسخة الرسمية متاحة فقط للعقود المسجلة برقم رسمي (اعتماد قبل 1447/01/01). اعتمد العقد ثم أعد الطباعة.";
        if (version == null || !version.IsFrozen)
            return "لا توجد نسخة نصية مجمدة لهذا العقد بعد.";
        // The integrity check supplies its own error text, which is returned unchanged.
        if (!ContractTextService.VerifyFrozen(version, out var error))
            return error;
        return null;
    }

    /// <summary>
    /// Resolves the body to print: the official choice uses the frozen rendered text when one exists;
    /// otherwise the current text version (or the template's default body) is merged.
    /// Returns the body or null, plus a notice for the report, the footer to print and a non-fatal warning.
    /// </summary>
    private static string ResolveBody(DatabaseAccess db, ContractDocument doc, ContractAmendment amendment, bool official,
        out string notice, out string footer, out string error, out string warning)
    {
        error = null;
        warning = null;
        footer = null;
        notice = null;

        var aTextService = new ContractTextService(db);
        var aVersion = aTextService.GetCurrent(doc.Header.ContractID, amendment?.AmendmentID);

        // A frozen version skips rendering entirely: its stored rendered body is returned as is,
        // with a verification footer and no notice.
        if (official && aVersion != null && aVersion.IsFrozen)
        {
            // The dialog only offers official when verification passed.
            footer = ContractTextService.VerificationFooter(aVersion);
            return aVersion.RenderedBody;
        }

        // From here on the body is merged live, so a notice explains why it is not the frozen
        // official text; which notice is used depends on whether the contract is a draft or
        // unnumbered.
        notice = doc.Header.IsDraft || !doc.Header.IsNumbered
            ? "لم يُستخدم الرقم الرسمي: ستظهر علامة «... /» في مكان رقم العقد."
            : "جارٍ استخدام القالب النصي الافتراضي؛ اعتمد نسخة نصية مجمدة قبل الطباعة الرسمية.";

        string aSource, aFormat;
        // An empty version body falls back to the template's default body, and the format comes
        // from whichever source supplied the text.
        if (aVersion != null && !string.IsNullOrEmpty(aVersion.Body))
        {
            aSource = aVersion.Body;
            aFormat = aVersion.Format;
        }
        else
        {
            aSource = ContractTextService.BodyFromTemplate(doc.Template, out aFormat);
        }
        // With no body from either source the method returns null without an error, and the report
        // is then built with a null body.
        if (string.IsNullOrEmpty(aSource)) return null;

        var aContext = aTextService.BuildContext(doc, amendment);
        var aCustomKeys = new List<string>(ContractTextService.CustomKeysOf(doc.Template));
        var aRender = ContractTextService.RenderForPrint(aSource, aFormat, aContext, aCustomKeys);
        // A failed render stops the job with the renderer's message; in that case warning stays
        // null.
        if (aRender.Failed)
        {
            error = aRender.FailureMessage;
            return null;
        }

        // Unknown tokens stay in the output and only trigger a warning. The singular wording is
        // used for exactly one token; two or more get the plural wording, joined with an Arabic
        // comma.
        if (aRender.HasUnknown)
            warning = "تنبيه: "
                + (aRender.UnknownTokens.Count == 1 ? "رمز غير معروف بقي كما هو" : "رموز غير معروفة بقيت كما هي")
                + ": " + string.Join("، ", aRender.UnknownTokens) + Environment.NewLine
                + "ويمكن إضافة رموز جديدة من «مرجع الرموز» في الإعدادات.";

        // Every body returned from this point is RTF: an RTF render passes through unchanged and a
        // plain render is converted.
        return ContractTextFormats.IsRtf(aRender.Format)
            ? aRender.Body
            : ContractTextService.PlainToRtf(aRender.Body);
    }

    // -------- Report dispatch ------------------------------------------------

    private static string PrintOrExportReport(IWin32Window owner, DevExpress.XtraReports.UI.XtraReport report,
        DaqiqPrintChoiceResult choice, bool export, string titleBase, string reportLabel)
    {
        // Printing hands the report to the print center and never opens a save dialog.
        if (!export)
        {
            DaqiqPrintCenterService.PrintOrPreview(report, "العقود");
            return null;
        }
        // Any format other than Word is saved as PDF.
        var aIsWord = choice.Format == DaqiqExportFormat.Word;
        var aExt = aIsWord ? ".docx" : ".pdf";
        using var aSave = new SaveFileDialog
        {
            Title = aIsWord ? "حفظ كمستند Word" : "حفظ كملف PDF",
            Filter = aIsWord ? "مستند Word (*.docx)|*.docx" : "ملف PDF (*.pdf)|*.pdf",
            FileName = SanitizeFileName(titleBase) + aExt,
            OverwritePrompt = true,
            AddExtension = true
        };
        // Cancelling the save dialog ends with null, the same result as a successful save.
        if (aSave.ShowDialog(owner) != DialogResult.OK) return null;
        // The document is generated only after a file name has been chosen, so cancelling the
        // dialog skips rendering.
        report.CreateDocument();
        if (aIsWord) report.ExportToDocx(aSave.FileName);
        else report.ExportToPdf(aSave.FileName);
        DaqiqDialogs.Success(owner, "تم الحفظ في:\n" + aSave.FileName);
        return null;
    }

    private static string SanitizeFileName(string name)
    {
        // A null name becomes the default name. Each invalid file-name character becomes an
        // underscore, so "A/B" gives "A_B", and a name left empty after trimming also falls back
        // to the default.
        var aSafe = (name ?? "مستند").Trim();
        foreach (var aBad in Path.GetInvalidFileNameChars())
            aSafe = aSafe.Replace(aBad, '_');
        return aSafe.Length == 0 ? "مستند" : aSafe;
    }
}
