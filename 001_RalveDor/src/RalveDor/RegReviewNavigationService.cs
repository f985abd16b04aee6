/*
 * Routes the review host's requests for journal documents to the right editor, printer, sharing
 * flow or attachment dialog. Opening a document first asks IsTreeSheetJournalReg whether its
 * source belongs to the tree-sheet journal screen. If it does, the request goes through
 * OpenInTreeSheetJournal. Otherwise it goes to one reused FrmRegsAddQuick found in
 * Application.OpenForms, or to a fresh one placed by ShowOwnedForm. Printing and sharing both
 * resolve a print selection first and run their work inside
 * FrmRegsAddQuick.BeginPrintSelectionScope. The only instance state is the owner form, and
 * RegEditorClosed tells the host when an editor opened here has closed, or for the tree-sheet
 * screen also when it saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using App;
using RalveDor.AppClasses.Sharing;
using RalveDor.Classes;
using RalveDor.AppForms.Attachments;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms._Regs;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    /// <summary>
    /// Opens, prints and shares journal documents and shows their attachments for the review host.
    /// </summary>
    public sealed class RegReviewNavigationService : IRegReviewNavigationService
    {
        /// <summary>
        /// Owner used to parent editors and dialogs; it may be null, and ShowOwnedForm and
        /// OpenAttachments then fall back to unowned windows.
        /// </summary>
        private readonly Form _owner;

        /// <summary>
        /// Raised when a FrmRegsAddQuick created by this service closes, and for tree-sheet
        /// documents opened via OpenReg also on each save. An editor reused from
        /// Application.OpenForms gets no new subscription in OpenNewReg or OpenReg, so its closing
        /// raises this only if an earlier call here created it.
        /// </summary>
        public event Action RegEditorClosed;

        public RegReviewNavigationService(Form owner)
        {
            _owner = owner;
        }

        /// <summary>Opens a new regs document editor, reusing an open <see cref="FrmRegsAddQuick"/> when there is one.</summary>
        public void OpenNewReg()
        {
            // Only the first live FrmRegsAddQuick is considered, because both branches return, so
            // one editor is shared instead of several being stacked.
            foreach (Form form in Application.OpenForms)
            {
                if (form is FrmRegsAddQuick reused && !form.IsDisposed)
                {
                    // A false answer means the user keeps the current work, so the existing editor
                    // is only restored and surfaced, not reset.
                    if (!reused.ConfirmDiscardUnsavedWork(@"تغییرات سند دفتر ثبت نشده‌ای وجود دارد. برای ایجاد سند جدید، تغییرات فعلی از دست خواهند رفت. ادامه بدهم؟"))
                    {
                        reused.WindowState = System.Windows.Forms.FormWindowState.Normal;
                        reused.BringToFront();
                        reused.Activate();
                        return;
                    }

                    // Accepted: the same form is cleared for a new document, keeping its window
                    // and any handlers attached when it was created.
                    reused.InitNewReg();
                    reused.WindowState = System.Windows.Forms.FormWindowState.Normal;
                    reused.BringToFront();
                    reused.Activate();
                    return;
                }
            }

            var frm = new FrmRegsAddQuick();
            // Subscribed before showing, so the host hears when this new editor closes.
            frm.FormClosed += (sender, e) => RegEditorClosed?.Invoke();
            ShowOwnedForm(frm);
        }

        /// <summary>
        /// Returns false without a query for non-positive ids, and also when the query throws. The
        /// failure is only logged as non-critical, so OpenReg then falls back to the regular
        /// editor. A missing row or NULL RegsSrc is passed on to RegTypePolicy as an empty string.
        /// </summary>
        public static bool IsTreeSheetJournalReg(int regHeadId)
        {
            if (regHeadId <= 0)
            {
                return false;
            }

            try
            {
                object value = new DatabaseAccess().ExecuteScalar(
                    "SELECT `RegsSrc` FROM `tblRegHead` WHERE `ID` = ?id LIMIT 1;",
                    new MySqlParameter("?id", MySqlDbType.Int32) { Value = regHeadId });
                string source = value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
                return RegTypePolicy.IsTreeSheetJournalSource(source);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogNonCritical(ex, "RalveDor/AppServices/RegReviewNavigationService.cs", MelroliaErrorCategory.Database, "regs/nonCriticalLog", null, MelroliaErrorSeverity.Info);
                return false;
            }
        }

        /// <summary>
        /// Returns false only for a non-positive id or when the view permission check fails. Every
        /// other path returns true, including a declined discard prompt, in which case the screen
        /// is only surfaced. An already open tree-sheet host is reused; otherwise a new one is
        /// opened through the shell policy.
        /// </summary>
        public static bool OpenInTreeSheetJournal(int regHeadId, IWin32Window owner, Action onSavedOrClosed = null)
        {
            if (regHeadId <= 0)
            {
                return false;
            }

            if (!PermissionUI.EnsureCanView(SanadPermissionKeys.JournalHeader, owner))
            {
                return false;
            }

            foreach (Form form in Application.OpenForms)
            {
                if (form is FrmTreeSheetJournalWpfHost opened && !opened.IsDisposed)
                {
                    // The discard prompt is skipped when the open host already shows this
                    // document, so asking for the same id again just reloads it. If the prompt is
                    // declined, no callback is attached and the other document stays loaded.
                    if (opened.CurrentRegHeadId != regHeadId && !opened.ConfirmDiscardUnsavedWork(@"تغییرات سند دفتر ثبت نشده‌ای وجود دارد. برای بارگذاری سند افتتاح دفتر، تغییرات فعلی را ثبت یا حذف کنید."))
                    {
                        // Activating the shell tab is preferred; only when no tab hosts the screen
                        // is the form itself restored and focused.
                        if (!MelroliaScreenHostPolicy.TryActivateExistingTab(MelroliaScreenKind.TreeSheetJournal))
                        {
                            opened.WindowState = System.Windows.Forms.FormWindowState.Normal;
                            opened.BringToFront();
                            opened.Activate();
                        }

                        return true;
                    }

                    // onClosedOnce removes both handlers from the form before calling back, so a
                    // closed host keeps none of this caller's delegates. Until then onSavedOnce
                    // fires on every save. Example: saving twice and then closing runs the
                    // callback three times.
                    if (onSavedOrClosed != null)
                    {
                        Action onSavedOnce = () => onSavedOrClosed();
                        FormClosedEventHandler onClosedOnce = null;
                        onClosedOnce = (sender, e) =>
                        {
                            opened.Saved -= onSavedOnce;
                            opened.FormClosed -= onClosedOnce;
                            onSavedOrClosed();
                        };
                        opened.Saved -= onSavedOnce;
                        opened.Saved += onSavedOnce;
                        opened.FormClosed += onClosedOnce;
                    }

                    // The document is loaded after the handlers are in place, then the host is
                    // surfaced the same way as above.
                    opened.LoadRegForEdit(regHeadId);
                    if (!MelroliaScreenHostPolicy.TryActivateExistingTab(MelroliaScreenKind.TreeSheetJournal))
                    {
                        opened.WindowState = System.Windows.Forms.FormWindowState.Normal;
                        opened.BringToFront();
                        opened.Activate();
                    }

                    return true;
                }
            }

            // A new host receives the id in its constructor, so no separate load call follows;
            // here both events call back with no unhooking.
            var frm = new FrmTreeSheetJournalWpfHost(regHeadId);
            if (onSavedOrClosed != null)
            {
                frm.Saved += () => onSavedOrClosed();
                frm.FormClosed += (sender, e) => onSavedOrClosed();
            }

            MelroliaScreenHostPolicy.OpenInShellOrShow(frm, owner, MelroliaScreenKind.TreeSheetJournal);
            return true;
        }

        /// <summary>
        /// Non-positive ids are ignored. Tree-sheet documents go to OpenInTreeSheetJournal with a
        /// callback that raises RegEditorClosed, so the event also fires after saves there.
        /// </summary>
        public void OpenReg(int regHeadId)
        {
            if (regHeadId <= 0)
            {
                return;
            }

            if (IsTreeSheetJournalReg(regHeadId))
            {
                OpenInTreeSheetJournal(regHeadId, _owner, () => RegEditorClosed?.Invoke());
                return;
            }

            foreach (Form form in Application.OpenForms)
            {
                if (form is FrmRegsAddQuick reused && !form.IsDisposed)
                {
                    // Same reuse rule as OpenNewReg: a declined prompt leaves the current document
                    // loaded and only surfaces the editor.
                    if (!reused.ConfirmDiscardUnsavedWork(@"تغییرات سند دفتر ثبت نشده‌ای وجود دارد. برای بارگذاری سند دیگر، تغییرات فعلی را ثبت یا حذف کنید."))
                    {
                        reused.WindowState = System.Windows.Forms.FormWindowState.Normal;
                        reused.BringToFront();
                        reused.Activate();
                        return;
                    }

                    // Accepted: the reused editor loads the requested document in place.
                    reused.InitEditRegFromOutside(regHeadId);
                    reused.WindowState = System.Windows.Forms.FormWindowState.Normal;
                    reused.BringToFront();
                    reused.Activate();
                    return;
                }
            }

            var frm = new FrmRegsAddQuick();
            frm.FormClosed += (sender, e) => RegEditorClosed?.Invoke();
            ShowOwnedForm(frm);
            // The load is queued with BeginInvoke after Show, which has created the handle
            // BeginInvoke needs; it runs once the message loop reaches it, after the form is on
            // screen.
            frm.BeginInvoke(new Action(() => frm.InitEditRegFromOutside(regHeadId)));
        }

        public void PrintReg(int regHeadId)
        {
            if (regHeadId <= 0)
            {
                return;
            }

            // The print selection is asked before anything else, so cancelling it aborts with
            // nothing printed; a null selection counts as cancelled.
            SanadPrintSelection selection = SanadPrintService.ResolvePrintSelection(_owner, MelroliaDocumentPrintSettings.IsControlHeld(), MelroliaPrintScope.Regs);
            if (selection == null || selection.IsCancelled)
            {
                return;
            }

            // Only the first live FrmRegsAddQuick is checked, and it is used only when its
            // RegHeadID equals the requested id. That document then prints from the open form
            // rather than through PrintRegHeadless.
            FrmRegsAddQuick opened = null;
            foreach (Form form in Application.OpenForms)
            {
                if (form is FrmRegsAddQuick open && !open.IsDisposed)
                {
                    opened = open;
                    break;
                }
            }

            if (opened != null && opened.RegHeadID == regHeadId)
            {
                // The scope is opened inside the queued delegate, so it is active when the print
                // actually runs on the form's thread and is disposed right after.
                opened.BeginInvoke(new Action(delegate
                {
                    using (FrmRegsAddQuick.BeginPrintSelectionScope(selection))
                    {
                        opened.PrintLoadedRegPreferSurface();
                    }
                }));

                return;
            }

            // Otherwise the document is printed by id without showing an editor, with the
            // selection scope wrapping the call.
            using (FrmRegsAddQuick.BeginPrintSelectionScope(selection))
            {
                FrmRegsAddQuick.PrintRegHeadless(regHeadId);
            }
        }

        /// <summary>
        /// The ids are cleaned first: null becomes empty, non-positive ids are dropped and
        /// duplicates removed in first-seen order. Example: [5, 0, 5, 7] becomes [5, 7], giving the
        /// plural title, message and base name with the count 2.
        /// </summary>
        public void ShareRegs(IReadOnlyList<int> regHeadIds, int accountId)
        {
            List<int> ids = (regHeadIds ?? new List<int>())
                .Where(delegate (int id) { return id > 0; })
                .Distinct()
                .ToList();

            if (ids.Count == 0)
            {
                ClsMain.Instance.ShowErrorAlert(@"سندی برای ارسال انتخاب نشده است.");
                return;
            }

            // ExportPdf captures the cleaned list, so the PDF is built from these ids and not from
            // the caller's original list.
            MelroliaDocumentShareRequest request = new MelroliaDocumentShareRequest
            {
                Title = ids.Count == 1 ? @"سند دفتر روزنامه" : @"بسته اشتراک " + ids.Count.ToString() + @" سند",
                AccountId = accountId,
                Message = ids.Count == 1 ? @"سند دفتر روزنامه از نرم‌افزار داکیک" : @"بسته " + ids.Count.ToString() + @" سند داکیک",
                FileBaseName = ids.Count == 1 ? @"JournalVoucher" : @"JournalVouchers",
                ExportPdf = filePath => ExportRegsPdf(ids, filePath)
            };

            try
            {
                // The selection is resolved inside the try, so a failure here is logged and shown
                // like a share failure; cancelling ends quietly with no alert.
                SanadPrintSelection selection = SanadPrintService.ResolvePrintSelection(_owner, MelroliaDocumentPrintSettings.IsControlHeld(), MelroliaPrintScope.Regs);
                if (selection == null || selection.IsCancelled)
                {
                    return;
                }

                MelroliaDocumentShareResult result;
                // The print selection scope covers only the Share call.
                using (FrmRegsAddQuick.BeginPrintSelectionScope(selection))
                {
                    result = MelroliaDocumentShareService.Share(_owner, request);
                }

                // A cancelled share stays silent; any other result is summarized in an alert.
                if (result.Cancelled)
                {
                    return;
                }

                ClsMain.Instance.ShowAlert(result.Summarize());
            }
            catch (Exception ex)
            {
                // Any exception from selection or sharing is logged with Error severity and then
                // shown in a dialog; nothing is rethrown.
                MelroliaErrorHandling.TryLogException(ex,
                    MelroliaErrorCategory.Ui,
                    "RalveDor/AppServices/RegReviewNavigationService.cs",
                    "sanad_share_action", null, "regs/regs_share_action", null, null, null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(_owner, "ارسال سند", "ارسال سند دفتر روزنامه با خطا مواجه شد.", "لطفاً دوباره تلاش کنید.", ex);
            }
        }

        /// <summary>
        /// Returns whether filePath holds a PDF afterwards. A single id exports straight to
        /// filePath; several ids each export a chunk file, and the chunks are merged.
        /// </summary>
        private bool ExportRegsPdf(IReadOnlyList<int> ids, string filePath)
        {
            if (ids.Count == 1)
            {
                return FrmRegsAddQuick.ExportRegPdfHeadless(ids[0], filePath);
            }

            List<string> chunks = new List<string>();
            try
            {
                foreach (int regId in ids)
                {
                    // Chunks sit next to the target with the id appended: a target named
                    // JournalVouchers.pdf and id 12 give JournalVouchers_12.pdf in the same
                    // folder.
                    string chunk = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(filePath),
                        System.IO.Path.GetFileNameWithoutExtension(filePath) + @"_" + regId.ToString() + @".pdf");

                    // An id whose export fails or leaves no file is skipped silently, so the
                    // merged file may hold fewer documents than ids. Only files that exist are
                    // tracked for cleanup.
                    if (FrmRegsAddQuick.ExportRegPdfHeadless(regId, chunk) && System.IO.File.Exists(chunk))
                    {
                        chunks.Add(chunk);
                    }
                }

                // When every export failed, failure is reported without calling the merge.
                if (chunks.Count == 0)
                {
                    return false;
                }

                MelroliaPdfMerge.Merge(chunks, filePath);
                // Success is judged by the merged file existing, not by any value from Merge.
                return System.IO.File.Exists(filePath);
            }
            finally
            {
                // The finally deletes every tracked chunk even if a later export or the merge
                // throws. IO and access errors while deleting are swallowed, so cleanup does not
                // replace the result or the original exception. Other exceptions still propagate.
                foreach (string chunk in chunks)
                {
                    try
                    {
                        if (System.IO.File.Exists(chunk))
                        {
                            System.IO.File.Delete(chunk);
                        }
                    }
                    catch (System.IO.IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Opens the attachment dialog modally for one document; a non-positive id or a missing row
        /// returns without showing anything.
        /// </summary>
        public void OpenAttachments(int regHeadId)
        {
            if (regHeadId <= 0)
            {
                return;
            }

            DatabaseAccess db = new DatabaseAccess();
            DataTable dataTable = new DataTable();
            db.GetData(
                @"SELECT `RegNo`, `RegNotes`, `RegDate`, `RegsSrc`, `RegsIsClosed`, `RegsIsSaved`, `AccStatus`, `UserID` FROM `tblRegHead` WHERE `ID` = ?id",
                new MySqlParameter[] { new MySqlParameter("?id", regHeadId) },
                dataTable);

            if (dataTable.Rows.Count == 0)
            {
                return;
            }

            DataRow row = dataTable.Rows[0];
            string documentCode = row["RegNo"] == DBNull.Value ? string.Empty : Convert.ToString(row["RegNo"]);
            string documentNotes = row["RegNotes"] == DBNull.Value ? string.Empty : Convert.ToString(row["RegNotes"]);
            DateTime? documentDate = row["RegDate"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["RegDate"]);
            // NULL flags read as false, so only an explicitly closed or saved flag locks the
            // document.
            bool isClosed = row["RegsIsClosed"] != DBNull.Value && Convert.ToBoolean(row["RegsIsClosed"]);
            bool isSaved = row["RegsIsSaved"] != DBNull.Value && Convert.ToBoolean(row["RegsIsSaved"]);
            var perm = PermissionService.For(SanadPermissionKeys.JournalHeader);
            // canModify passes when PermissionUI finds the edit right held directly or through
            // supervisor approval.
            bool canModify = PermissionUI.HasDirectOrSupervisor(perm, p => p.CanEdit, p => p.RequireSupervisorEdit);
            string accountingStatus = row["AccStatus"] == DBNull.Value ? string.Empty : Convert.ToString(row["AccStatus"]);
            // UserID is read without a DBNull check; Convert.ToInt32 throws on DBNull, so the row
            // must carry a user.
            int docUserId = Convert.ToInt32(row["UserID"]);
            // Any single condition locks the attachments: no permission object, no edit right, the
            // draft policy refusing this user or status, a closed or saved flag, a hard-locked
            // status, or a status not editable by hand. Example: a saved document viewed by a user
            // with full rights is still locked, so CanAdd, CanEdit and CanDelete all come out
            // false.
            bool isLockedByMasterStatus = perm == null || !canModify
                || !ManualJournalDraftPolicy.CanModifyExisting(perm, accountingStatus, docUserId, ManualJournalDraftPolicy.CurrentUserId)
                || isClosed
                || isSaved
                || Regs.IsHardLockedAccountingStatus(accountingStatus)
                || !Regs.IsManualEditableStatus(accountingStatus);

            // DocumentCode falls back to the id when RegNo is blank; for example, id 42 with an
            // empty RegNo shows 42. Even when the document is unlocked, each action flag also
            // needs its own permission. The using disposes the dialog once it closes.
            using (FrmDocumentAttachments frm = new FrmDocumentAttachments(
                new DocumentAttachmentContext
                {
                    SourceModule = @"Regs",
                    SourceDocType = @"RegHead",
                    SourceDocID = regHeadId,
                    PendingToken = null,
                    DocumentTitle = @"سند دفتر روزنامه",
                    DocumentCode = string.IsNullOrWhiteSpace(documentCode) ? regHeadId.ToString() : documentCode,
                    DocumentDate = documentDate,
                    DocumentNotes = documentNotes,
                    CurrentUserID = AppSettings2.Default.CurrentUserID,
                    IsLocked = isLockedByMasterStatus,
                    CanAdd = !isLockedByMasterStatus && perm != null && perm.CanAdd,
                    CanEdit = !isLockedByMasterStatus && perm != null && perm.CanEdit,
                    CanDelete = !isLockedByMasterStatus && perm != null && perm.CanDelete
                }))
            {
                // A disposed owner is replaced by null, so ShowDialog opens without one.
                Form owner = _owner != null && !_owner.IsDisposed ? _owner : null;
                frm.ShowDialog(owner);
            }
        }

        /// <summary>
        /// If the owner is an MDI child, the new form joins the same MDI parent as a sibling.
        /// Otherwise it is owned by a live owner, or else shown unowned. Every branch brings it to
        /// the front.
        /// </summary>
        private void ShowOwnedForm(Form frm)
        {
            if (_owner != null && _owner.MdiParent != null)
            {
                frm.MdiParent = _owner.MdiParent;
                frm.Show();
            }
            else if (_owner != null && !_owner.IsDisposed)
            {
                frm.Show(_owner);
            }
            else
            {
                frm.Show();
            }

            frm.BringToFront();
        }
    }
}
