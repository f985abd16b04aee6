/*
 * Shares an exported PDF document over WhatsApp with one or more recipients. Share resolves the
 * account, phone and message, then opens ShareDialog with a lazy export callback. It exports the
 * PDF if the dialog has not already done so and sends it to each chosen recipient, recording one
 * result per recipient. Exports live in a temp share folder that is cleaned before each share.
 * MelroliaShareAccountGuard checks that a selection names exactly one account, and
 * MelroliaPdfMerge concatenates exported PDFs.
 */
global using DaqiqDocumentShareRequest = RalveDor.AppClasses.Sharing.MelroliaDocumentShareRequest;
global using DaqiqDocumentShareResult = RalveDor.AppClasses.Sharing.MelroliaDocumentShareResult;
global using DaqiqDocumentShareService = RalveDor.AppClasses.Sharing.MelroliaDocumentShareService;
global using DaqiqPdfMerge = RalveDor.AppClasses.Sharing.MelroliaPdfMerge;
global using DaqiqShareAccountGuard = RalveDor.AppClasses.Sharing.MelroliaShareAccountGuard;
using RalveDor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RalveDor.AppClasses.Sharing
{
    public sealed class MelroliaDocumentShareRequest
    {
        public string Title { get; set; } = Localization2.UiStrings.Jpq();
        public int AccountId { get; set; }
        public string AccountNameHint { get; set; } = string.Empty;
        public string PhoneHint { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>مفتاح قالب واتساب لتوليد نص الرسالة.</summary>
        public string TemplateKey { get; set; }
        /// <summary>
        /// Share copies these into a new case-insensitive dictionary, so the caller's dictionary is
        /// never changed.
        /// </summary>
        public IDictionary<string, string> TemplateVariables { get; set; }
        public string FileBaseName { get; set; } = Localization2.UiStrings.eb();
        public string TemplateDisplayName { get; set; } = string.Empty;
        /// <summary>
        /// Required by Share. It receives the target file path and returns whether the export
        /// succeeded; Share also checks that the file exists afterwards.
        /// </summary>
        public Func<string, bool> ExportPdf { get; set; }
    }

    /// <summary>
    /// A recipient is in one of three states: Sent, Failed, or neither, which counts as manual in
    /// ManualCount.
    /// </summary>
    public sealed class MelroliaShareRecipientResult
    {
        public string Phone { get; set; } = string.Empty;
        public bool Sent { get; set; }
        public bool Failed { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public sealed class MelroliaDocumentShareResult
    {
        public bool Cancelled { get; set; }
        public List<MelroliaShareRecipientResult> Recipients { get; } = new List<MelroliaShareRecipientResult>();
        public int SentCount => Recipients.Count(x => x.Sent);
        public int FailedCount => Recipients.Count(x => x.Failed);
        public int ManualCount => Recipients.Count(x => !x.Sent && !x.Failed);

        /// <summary>
        /// One recipient yields just its message, with hSV() in front when it failed. With several
        /// recipients, a headline gives the total and only the non-zero counts, followed by one
        /// line per recipient. Example: three recipients, two sent and one failed, produce
        /// Jpr()+"3"+JpS()+"2"+JpT()+"1" and no manual part.
        /// </summary>
        public string Summarize()
        {
            if (Cancelled) return string.Empty;
            if (Recipients.Count == 0) return Localization2.UiStrings.JpR();
            if (Recipients.Count == 1) return (Recipients[0].Failed ? Localization2.UiStrings.hSV() : string.Empty) + Recipients[0].Message;

            string headline = Localization2.UiStrings.Jpr() + Recipients.Count.ToString();
            if (SentCount > 0) headline += Localization2.UiStrings.JpS() + SentCount.ToString();
            if (ManualCount > 0) headline += Localization2.UiStrings.Jps() + ManualCount.ToString();
            if (FailedCount > 0) headline += Localization2.UiStrings.JpT() + FailedCount.ToString();
            var lines = new List<string>
            {
                headline + Localization2.UiStrings.El()
            };
            foreach (var item in Recipients)
            {
                lines.Add((item.Failed ? Localization2.UiStrings.hSV() : item.Sent ? Localization2.UiStrings.EGd() : Localization2.UiStrings.EQ()) + item.Phone + Localization2.UiStrings.PayTypeSeparator() + item.Message);
            }
            return string.Join(Environment.NewLine, lines);
        }
    }

    public static class MelroliaShareAccountGuard
    {
        public sealed class GuardResult
        {
            public bool Allowed { get; set; }
            public int AccountId { get; set; }
            public string Reason { get; set; } = string.Empty;
        }

        /// <summary>
        /// Allows the selection only when it contains exactly one distinct positive id and no
        /// non-positive entries. [5,5] is allowed with id 5. [5,0] is refused but still reports
        /// AccountId 5. [5,7] is refused with a count of 2. An empty list is refused with Jpt(),
        /// and a list with only non-positive ids with JpU().
        /// </summary>
        public static GuardResult RequireSingleAccount(IEnumerable<int> accountIds)
        {
            var ids = (accountIds ?? Enumerable.Empty<int>()).ToList();
            if (ids.Count == 0) return new GuardResult { Allowed = false, Reason = Localization2.UiStrings.Jpt() };
            var unique = ids.Where(x => x > 0).Distinct().ToList();
            if (unique.Count == 0) return new GuardResult { Allowed = false, Reason = Localization2.UiStrings.JpU() };
            if (unique.Count == 1 && ids.Any(x => x <= 0))
            {
                return new GuardResult { Allowed = false, AccountId = unique[0], Reason = Localization2.UiStrings.Jpu() };
            }
            if (unique.Count > 1)
            {
                return new GuardResult { Allowed = false, Reason = Localization2.UiStrings.JpV() + unique.Count.ToString() + Localization2.UiStrings.Jpv() };
            }
            return new GuardResult { Allowed = true, AccountId = unique[0] };
        }
    }

    public static class MelroliaDocumentShareService
    {
        /// <summary>
        /// Both CleanupOldExports and SanitizeFileName use this folder under the user's temp path.
        /// </summary>
        private static string ShareFolder => Path.Combine(Path.GetTempPath(), Localization2.UiStrings.rX(), Localization2.UiStrings.GqA());

        /// <summary>
        /// Returns a result with Cancelled set when the dialog is dismissed, no recipients are
        /// chosen, or the export produces no file. Otherwise it returns one recipient entry per
        /// chosen phone.
        /// </summary>
        public static MelroliaDocumentShareResult Share(IWin32Window owner, MelroliaDocumentShareRequest request)
        {
            if (request == null) throw new ArgumentNullException(Localization2.UiStrings.bSK());
            if (request.ExportPdf == null) throw new ArgumentException(Localization2.UiStrings.JpW(), Localization2.UiStrings.bSK());

            var result = new MelroliaDocumentShareResult();
            // Cleanup runs before a new path is chosen, so old exports never pile up across
            // shares.
            CleanupOldExports();

            MelroliaAccountContactService.AccountContact account = null;
            if (request.AccountId > 0)
            {
                account = MelroliaAccountContactService.Load(request.AccountId);
            }
            string accountName = account != null
                ? account.Display
                : string.IsNullOrWhiteSpace(request.AccountNameHint) ? Localization2.UiStrings.Jpw() : request.AccountNameHint;

            Dictionary<string, string> templateVariables = null;
            string message = request.Message;
            // Template rendering runs only when a key is given. If rendering yields blank text,
            // the request's own Message is kept.
            if (!string.IsNullOrWhiteSpace(request.TemplateKey))
            {
                templateVariables = request.TemplateVariables != null
                    ? new Dictionary<string, string>(request.TemplateVariables, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string resolvedName = account != null && !string.IsNullOrWhiteSpace(account.AccountName)
                    ? account.AccountName
                    : string.IsNullOrWhiteSpace(request.AccountNameHint) ? Localization2.UiStrings.EuP() : request.AccountNameHint.Trim();
                // A caller-supplied CYR() value is kept unless it is missing or blank; only then
                // is the resolved account name filled in.
                if (!templateVariables.ContainsKey(Localization2.UiStrings.CYR()) || string.IsNullOrWhiteSpace(templateVariables[Localization2.UiStrings.CYR()]))
                {
                    templateVariables[Localization2.UiStrings.CYR()] = resolvedName;
                }

                string rendered = MelroliaWhatsAppTemplateService.Render(request.TemplateKey, templateVariables, null);
                if (!string.IsNullOrWhiteSpace(rendered))
                {
                    message = rendered;
                }
            }

            // The account's stored phone takes priority over PhoneHint; the hint is used, trimmed,
            // only when no account phone is available.
            string phone = account != null && !string.IsNullOrWhiteSpace(account.Phone) ? account.Phone : (request.PhoneHint ?? string.Empty).Trim();

            // The path is fixed before the dialog opens. SanitizeFileName may already have deleted
            // a stale file at that path.
            string path = SanitizeFileName(request.FileBaseName);
            bool alreadyExported = false;

            // Handed to the dialog so the panel can trigger the export on demand. After one
            // success it returns the cached path, and it exports again only if the file has since
            // disappeared. It returns empty on failure, and exceptions from ExportPdf are not
            // caught here.
            Func<string> ensureExported = () =>
            {
                if (alreadyExported && File.Exists(path))
                {
                    return path;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (request.ExportPdf(path) && File.Exists(path))
                {
                    alreadyExported = true;
                    return path;
                }

                return string.Empty;
            };

            using (var dialog = new ProjectReports.ShareDialog(
                request.Title,
                accountName,
                phone,
                message,
                Path.GetFileName(path),
                request.TemplateDisplayName,
                ensureExported))
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    // A PDF exported during the dialog is deleted on cancel. Delete errors are
                    // ignored, so cancelling cannot fail.
                    if (alreadyExported && File.Exists(path))
                    {
                        try { File.Delete(path); } catch { }
                    }

                    result.Cancelled = true;
                    return result;
                }

                var recipients = dialog.Recipients;
                string shareMessage = dialog.Message;
                if (recipients.Count == 0)
                {
                    result.Cancelled = true;
                    return result;
                }

                // This covers the case where the user confirmed without the panel ever exporting.
                // Exceptions that are not user-facing validation errors are logged and rethrown,
                // while validation errors propagate without logging.
                bool exported = alreadyExported && File.Exists(path);
                if (!exported)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        exported = request.ExportPdf(path);
                        alreadyExported = exported;
                    }
                    catch (Exception ex) when (!RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
                    {
                        RalveDor.Models.DaqiqErrorHandling.TryLogException(
                            ex,
                            RalveDor.Models.DaqiqErrorCategory.Reporting,
                            Localization2.UiStrings.JpX(),
                            null,
                            Localization2.UiStrings.Jpx(),
                            Localization2.UiStrings.JpY());
                        throw;
                    }
                }
                // A false export result or a missing file ends the share as cancelled rather than
                // sending without an attachment.
                if (!exported || !File.Exists(path))
                {
                    result.Cancelled = true;
                    return result;
                }

                var share = new WhatsAppShareService();
                // While automatic sending is unavailable, every recipient after the first needs an
                // explicit OK. Declining marks that recipient and all later ones as Failed with
                // JQa() and stops the loop.
                bool autoAvailable = WhatsAppShareService.IsAutomatedProviderConfigured();
                for (int index = 0; index < recipients.Count; index++)
                {
                    string phoneItem = recipients[index];
                    if (!autoAvailable && index > 0)
                    {
                        // fallback متتالِ: بعد الإرسال اليدوي الأول نسمح للمستخدم بإلغاء الباقي.
                        if (MessageBox.Show(
                            owner,
                            Localization2.UiStrings.Jpy() + index.ToString() + Localization2.UiStrings.JpZ() + recipients.Count.ToString() + Localization2.UiStrings.Jpz() + phoneItem + Localization2.UiStrings.JQA(),
                            request.Title,
                            MessageBoxButtons.OKCancel,
                            MessageBoxIcon.Asterisk) != DialogResult.OK)
                        {
                            for (int j = index; j < recipients.Count; j++)
                            {
                                result.Recipients.Add(new MelroliaShareRecipientResult
                                {
                                    Phone = recipients[j],
                                    Sent = false,
                                    Failed = true,
                                    Message = Localization2.UiStrings.JQa()
                                });
                            }
                            break;
                        }
                    }

                    var item = new MelroliaShareRecipientResult { Phone = phoneItem };
                    try
                    {
                        var outcome = share.Share(
                            phoneItem,
                            shareMessage,
                            path,
                            !WhatsAppShareService.IsAutomatedProviderConfigured(),
                            request.TemplateKey,
                            templateVariables);
                        item.Sent = outcome.SentAutomatically;
                        item.Message = outcome.UserMessage;
                        // The flag follows the last outcome. Example: with a provider configured,
                        // if the first send comes back not automatic, the prompt appears before
                        // the second recipient.
                        autoAvailable = outcome.SentAutomatically;
                    }
                    catch (Exception ex)
                    {
                        item.Sent = false;
                        item.Failed = true;
                        autoAvailable = false;
                        item.Message = RalveDor.Models.DaqiqErrorHandling.ToUserFriendlyMessage(ex, Localization2.UiStrings.JQB(), RalveDor.Models.DaqiqErrorCategory.Ui);
                        RalveDor.Models.DaqiqErrorHandling.TryLogException(
                            ex,
                            RalveDor.Models.DaqiqErrorCategory.Ui,
                            Localization2.UiStrings.JQb(),
                            null,
                            Localization2.UiStrings.Jpx(),
                            Localization2.UiStrings.JQC() + phoneItem + Localization2.UiStrings.El());
                    }

                    result.Recipients.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes files matching the JQc() pattern whose last write was more than 24 hours ago.
        /// Per-file and folder-level IO and access errors are swallowed, so cleanup never stops a
        /// share.
        /// </summary>
        private static void CleanupOldExports()
        {
            try
            {
                if (!Directory.Exists(ShareFolder)) return;
                var cutoff = DateTime.Now.AddDays(-1);
                foreach (var file in Directory.GetFiles(ShareFolder, Localization2.UiStrings.JQc()))
                {
                    try
                    {
                        if (File.GetLastWriteTime(file) < cutoff)
                        {
                            File.Delete(file);
                        }
                    }
                    catch (IOException)
                    {
                        // A currently attached document will be cleaned later.
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Returns a full path in ShareFolder, not just a name. Invalid file-name characters become
        /// '-', every ReferenceSeparator() is replaced by FieldSeparator(), and the ends are
        /// trimmed. The base name falls back to eb() when nothing is left and is cut to 110
        /// characters.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            string safe = string.IsNullOrWhiteSpace(value) ? Localization2.UiStrings.eb() : value.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(invalid, '-');
            }
            while (safe.Contains(Localization2.UiStrings.ReferenceSeparator()))
            {
                safe = safe.Replace(Localization2.UiStrings.ReferenceSeparator(), Localization2.UiStrings.FieldSeparator());
            }
            safe = safe.Trim(' ', '.', '-', '_');
            if (string.IsNullOrWhiteSpace(safe)) safe = Localization2.UiStrings.eb();
            if (safe.Length > 110) safe = safe.Substring(0, 110).TrimEnd(' ', '.', '-', '_');
            Directory.CreateDirectory(ShareFolder);
            string path = Path.Combine(ShareFolder, safe + Localization2.UiStrings.BMH());
            // An existing file is deleted so the name can be reused. If it is locked, a timestamp
            // formatted with HZS() is appended after pF() instead.
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                    return path;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                string stamp = DateTime.Now.ToString(Localization2.UiStrings.HZS(), CultureInfo.InvariantCulture);
                return Path.Combine(ShareFolder, safe + Localization2.UiStrings.pF() + stamp + Localization2.UiStrings.BMH());
            }
            return path;
        }
    }

    /// <summary>
    /// Merges already-exported PDF files in order.
    /// </summary>
    public static class MelroliaPdfMerge
    {
        /// <summary>
        /// A null source list or blank target throws. Sources that are blank or do not exist are
        /// dropped, and if none remain a FileNotFoundException is thrown.
        /// </summary>
        public static void Merge(IReadOnlyList<string> sourcePaths, string targetPath)
        {
            if (sourcePaths == null) throw new ArgumentNullException(Localization2.UiStrings.JQD());
            if (string.IsNullOrWhiteSpace(targetPath)) throw new ArgumentException(Localization2.UiStrings.CRC(), Localization2.UiStrings.JQd());

            var sources = sourcePaths.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)).ToList();
            if (sources.Count == 0) throw new FileNotFoundException(Localization2.UiStrings.JQE(), targetPath);

            if (sources.Count == 1)
            {
                try
                {
                    // A single source is opened only to confirm it is a readable PDF, and a
                    // failure is wrapped in InvalidOperationException. It is then copied, unless
                    // it already is the target; paths are compared as full paths, ignoring case.
                    using (PdfSharp.Pdf.IO.PdfReader.Open(sources[0], PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                    {
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(Localization2.UiStrings.JQe(), ex);
                }

                if (!string.Equals(Path.GetFullPath(sources[0]), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(sources[0], targetPath, overwrite: true);
                }
                return;
            }

            using (var merged = new PdfSharp.Pdf.PdfDocument())
            {
                var skipped = new List<string>();
                // Keeps the first error, which becomes the inner exception
                // and the logged one.
                Exception firstError = null;
                foreach (string path in sources)
                {
                    try
                    {
                        using (var input = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                        {
                            // Pages are appended in source order, so the merged document keeps the
                            // order of sourcePaths.
                            foreach (PdfSharp.Pdf.PdfPage page in input.Pages)
                            {
                                merged.AddPage(page);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // ملف تالف واحد لا يُسقط الدمج كاملاً (نجاح جزئي).
                        skipped.Add(Path.GetFileName(path));
                        if (firstError == null) firstError = ex;
                    }
                }

                // A merge fails only when no pages were gathered. Otherwise, skipped files are
                // logged with their names and the partial result is saved.
                if (merged.PageCount == 0)
                {
                    throw new InvalidOperationException(Localization2.UiStrings.JQF(), firstError);
                }
                if (skipped.Count > 0)
                {
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(
                        firstError,
                        RalveDor.Models.DaqiqErrorCategory.Reporting,
                        Localization2.UiStrings.JQf(),
                        null,
                        Localization2.UiStrings.JQG(),
                        Localization2.UiStrings.JQg() + skipped.Count.ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.JQH() + string.Join(Localization2.UiStrings.Lh(), skipped));
                }
                merged.Save(targetPath);
            }
        }
    }
}
