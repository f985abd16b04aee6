/*
 * Opens and reuses the application's invoice-related windows (invoice editor, batch settlement,
 * settlement vouchers, journal entry, installments) and exports invoices as PDFs for sharing, all
 * relative to a single owner form. Every window is displayed through ShowFormAsMdi, which places
 * it as an MDI sibling of the owner, as an owned window, or as a plain top-level form. Callers
 * learn about outcomes only through the two events, which are wired to the FormClosed handlers of
 * the windows this service itself creates. Share requests pass a PDF export callback to the share
 * service, which decides the target path and calls back into ExportInvoicesShareImpl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App;
using RalveDor.AppClasses.Sharing;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.Sanadat;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    public sealed class InvoiceReviewNavigationService : IInvoiceReviewNavigationService
    {
        /// <summary>
        /// May be null; ShowFormAsMdi falls back to a plain Show in that case.
        /// </summary>
        private readonly Form _owner;

        public InvoiceReviewNavigationService(Form owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Raised when an invoice editor created by this service closes; an editor that is reused
        /// gets no extra handler, so one editor never raises it twice.
        /// </summary>
        public event Action InvoiceEditorClosed;

        /// <summary>
        /// Raised only when a settlement window closes after reporting WasSaved, not on cancel.
        /// </summary>
        public event Action SettlementSaved;

        public void OpenNewInvoice()
        {
            // Only one invoice editor is kept: an open one is restored and focused instead of
            // creating another.
            foreach (Form f in Application.OpenForms)
            {
                if (f is FrmInvoicePro existing && !f.IsDisposed)
                {
                    f.WindowState = FormWindowState.Normal;
                    existing.BringToFront();
                    f.Activate();
                    return;
                }
            }

            FrmInvoicePro frm = new FrmInvoicePro(Localization2.UiStrings.MN(), Localization2.UiStrings.xA());
            frm.FormClosed += (s, ev) => InvoiceEditorClosed?.Invoke();
            ShowFormAsMdi(frm);
        }

        /// <summary>
        /// Ids of zero or below are ignored without any message.
        /// </summary>
        public void OpenInvoice(int invoiceId)
        {
            if (invoiceId <= 0)
            {
                return;
            }

            FrmInvoicePro existing = null;
            foreach (Form f in Application.OpenForms)
            {
                // Unlike OpenNewInvoice, an editor whose handle is not yet created is skipped
                // here, so a new editor is built instead of loading into one that is not yet
                // shown.
                if (f is FrmInvoicePro o && !f.IsDisposed && f.IsHandleCreated)
                {
                    existing = o;
                    break;
                }
            }

            if (existing != null)
            {
                existing.WindowState = FormWindowState.Normal;
                existing.BringToFront();
                existing.Activate();
                existing.Focus();
                existing.OpenForEdit(invoiceId);
                return;
            }

            FrmInvoicePro frm = new FrmInvoicePro(null, null)
            {
                Tag = invoiceId
            };

            frm.FormClosed += (s, ev) => InvoiceEditorClosed?.Invoke();

            // Loading is deferred until the form is first shown, so OpenForEdit runs on a
            // displayed window rather than during construction.
            frm.Shown += (s, ev) =>
            {
                if (s is FrmInvoicePro g && !g.IsDisposed)
                {
                    g.OpenForEdit(invoiceId);
                }
            };

            ShowFormAsMdi(frm);
        }

        /// <summary>
        /// Only one settlement window may be open; a second request restores the existing one,
        /// shows an error alert and discards the new arguments.
        /// </summary>
        public void OpenBatchSettlement(int accountId, string accountName, IReadOnlyList<InvoiceTasdedInfoDto> invoices, IReadOnlyDictionary<int, decimal> payNowByInvoiceBC = null)
        {
            foreach (Form f in Application.OpenForms)
            {
                if (f is FrmSanadTasdedInvoices existing && !f.IsDisposed)
                {
                    existing.WindowState = FormWindowState.Normal;
                    existing.BringToFront();
                    existing.Activate();
                    ClsMain.Instance.ShowErrorAlert(Localization2.UiStrings.LlN());
                    return;
                }
            }

            // A null list becomes an empty one; RemainingBC and Rimining both take the DTO's
            // Remaining value.
            List<InvoiceTasdedInfo> items = (invoices ?? new List<InvoiceTasdedInfoDto>())
                .Select(i => new InvoiceTasdedInfo
                {
                    InvoiceID = i.InvoiceId,
                    InvoiceRef = i.InvoiceRef,
                    InvoiceCode = i.InvoiceCode,
                    InvoiceDate = i.InvoiceDate,
                    Rimining = i.Remaining,
                    RemainingBC = i.Remaining,
                    RemainingFC = i.RemainingFC,
                    InvoiceCurrencyID = i.InvoiceCurrencyId,
                    BaseCurrencyID = i.BaseCurrencyId,
                    InvoiceRate = i.InvoiceRate,
                    InvoiceCurrencyCode = i.InvoiceCurrencyCode
                })
                .ToList();

            FrmSanadTasdedInvoices frm = new FrmSanadTasdedInvoices(accountId, accountName ?? string.Empty, items);
            // Seeding happens before the form is shown, and only when at least one amount is
            // supplied.
            if (payNowByInvoiceBC != null && payNowByInvoiceBC.Count > 0)
            {
                frm.SeedPayNowBC(payNowByInvoiceBC);
            }

            // frm is captured directly, so WasSaved is read from the closing form itself.
            frm.FormClosed += (s, e) =>
            {
                if (frm.WasSaved)
                {
                    SettlementSaved?.Invoke();
                }
            };

            ShowFormAsMdi(frm);
        }

        public void OpenSettlementSanadat(int invoiceId)
        {
            if (invoiceId <= 0)
            {
                return;
            }

            FrmSanadWpfHost frm = new FrmSanadWpfHost();
            frm.SetExternalSettlementFilter(invoiceId, Localization2.UiStrings.aHb(), Localization2.UiStrings.Lln());
            ShowFormAsMdi(frm);
        }

        /// <summary>
        /// Looks up the journal head id linked to invoiceRef and opens it in the quick journal
        /// editor, after a view-permission check.
        /// </summary>
        public void OpenInvoiceJournal(long invoiceRef, string regHeadCode)
        {
            if (invoiceRef <= 0)
            {
                ClsMain.Instance.ShowErrorAlert(Localization2.UiStrings.LlO());
                return;
            }

            try
            {
                DatabaseAccess db = new DatabaseAccess();
                object val = db.ExecuteScalar(Localization2.UiStrings.Llo(), new MySqlParameter(Localization2.UiStrings.aWj(), MySqlDbType.Int64)
                {
                    Value = invoiceRef
                });
                // A missing row or DBNull maps to 0, which the next check treats as "no journal";
                // a value that does not fit an int throws and lands in the catch below.
                int regHeadId = val == null || val == DBNull.Value ? 0 : Convert.ToInt32(val);

                if (regHeadId <= 0)
                {
                    // When regHeadCode is non-blank its trimmed value is embedded in the message;
                    // otherwise a generic message is used.
                    string message = string.IsNullOrWhiteSpace(regHeadCode) ? Localization2.UiStrings.LlQ() : Localization2.UiStrings.LlP() + regHeadCode.Trim() + Localization2.UiStrings.Llp();
                    ClsMain.Instance.ShowErrorAlert(message);
                    return;
                }

                if (!PermissionUI.EnsureCanView(nameof(FrmRegsAddQuick), _owner))
                {
                    return;
                }

                FrmRegsAddQuick frm = new FrmRegsAddQuick();
                // The form is shown before LoadRegForEdit, so the entry is loaded into an already
                // displayed window.
                ShowFormAsMdi(frm);
                frm.LoadRegForEdit(regHeadId);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, Localization2.UiStrings.Llq(), Localization2.UiStrings.age(), null, Localization2.UiStrings.LlR());
                ClsMain.Instance.ShowErrorAlert(Localization2.UiStrings.Llr());
            }
        }

        /// <summary>
        /// invoiceCode is passed through unchecked; the filter is applied after the window is
        /// shown.
        /// </summary>
        public void OpenInstallmentsForInvoice(string invoiceCode)
        {
            try
            {
                FrmInstallmentsWpfHost frm = new FrmInstallmentsWpfHost();
                ShowFormAsMdi(frm);
                frm.FilterByInvoiceCode(invoiceCode);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, Localization2.UiStrings.LlS(), Localization2.UiStrings.age(), null, Localization2.UiStrings.Lls());
                ClsMain.Instance.ShowErrorAlert(Localization2.UiStrings.LlT());
            }
        }

        /// <summary>
        /// Printing is handled from the invoice editor, so this just opens the invoice.
        /// </summary>
        public void PrintInvoice(int invoiceId)
        {
            OpenInvoice(invoiceId);
        }

        public void ShareInvoices(IReadOnlyList<int> invoiceIds, int accountId)
        {
            // Read first, before any dialog appears, so it reflects the key state at the moment of
            // the call.
            bool skipPrintDialog = DaqiqDocumentPrintSettings.IsControlHeld();
            // Drops non-positive ids and duplicates; for example [5, 0, 5, 7] becomes [5, 7].
            List<int> ids = (invoiceIds ?? new List<int>()).Where(x => x > 0).Distinct().ToList();
            if (ids.Count == 0)
            {
                ClsMain.Instance.ShowErrorAlert(Localization2.UiStrings.Llt());
                return;
            }

            try
            {
                DaqiqDocumentPrintSettingsModel model = DaqiqDocumentPrintSettings.Resolve(_owner, DaqiqPrintScope.InvoiceSale, skipPrintDialog, false);
                // A null model means print settings were not resolved; the method stops without an
                // alert.
                if (model == null)
                {
                    return;
                }

                string templateCode = InvoiceReports.ResolveArabicInvoiceTemplate(model);

                DaqiqDocumentShareRequest request = new DaqiqDocumentShareRequest
                {
                    Title = ids.Count == 1 ? Localization2.UiStrings.Llu() : Localization2.UiStrings.EQQ() + ids.Count.ToString() + Localization2.UiStrings.LlU(),
                    AccountId = accountId,
                    Message = ids.Count == 1 ? Localization2.UiStrings.Llv() : Localization2.UiStrings.Gqa() + ids.Count.ToString() + Localization2.UiStrings.LlV(),
                    FileBaseName = ids.Count == 1 ? Localization2.UiStrings.MP() : Localization2.UiStrings.FrT(),
                    ExportPdf = path => ExportInvoicesShareImpl(ids, path, templateCode)
                };

                DaqiqDocumentShareResult result = DaqiqDocumentShareService.Share(_owner, request);
                if (result.Cancelled)
                {
                    return;
                }

                ClsMain.Instance.ShowAlert(result.Summarize());
            }
            catch (Exception oex) when (DaqiqErrorHandling.IsUserFacingValidation(oex))
            {
                DaqiqDialogs.Warn(_owner, Localization2.UiStrings.LlW(), oex.Message);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, Localization2.UiStrings.Llw(), Localization2.UiStrings.age(), null, Localization2.UiStrings.LlX());
                ClsMain.Instance.ShowErrorAlert(Localization2.UiStrings.Llx());
            }
        }

        /// <summary>
        /// Exports one PDF per invoice and, for several invoices, merges them into targetPdf;
        /// returns whether the final file exists.
        /// </summary>
        private bool ExportInvoicesShareImpl(IReadOnlyList<int> invoiceIds, string targetPdf, string templateCode)
        {
            if (invoiceIds.Count == 1)
            {
                // A single invoice is exported straight to the target path with no temporary
                // files.
                return InvoiceReports.ExportInvoicePdf(invoiceIds[0], targetPdf, templateCode);
            }

            List<string> temps = new List<string>();
            try
            {
                foreach (int id in invoiceIds)
                {
                    // Each temporary file sits beside the target and is named from the target's
                    // base name plus the invoice id, so ids [5, 7] give two distinct files.
                    string one = Path.Combine(Path.GetDirectoryName(targetPdf), Path.GetFileNameWithoutExtension(targetPdf) + Localization2.UiStrings.pF() + id.ToString() + Localization2.UiStrings.BMH());
                    // An invoice whose export fails or leaves no file is skipped silently, so the
                    // merged PDF may hold fewer invoices than requested.
                    if (InvoiceReports.ExportInvoicePdf(id, one, templateCode) && File.Exists(one))
                    {
                        temps.Add(one);
                    }
                }

                if (temps.Count == 0)
                {
                    return false;
                }

                DaqiqPdfMerge.Merge(temps, targetPdf);
                // Success is judged by the merged file existing, not by the merge call itself.
                return File.Exists(targetPdf);
            }
            finally
            {
                // Temporary files are removed whether the merge succeeds or throws; files that
                // cannot be deleted are left in place without error.
                foreach (string t in temps)
                {
                    try
                    {
                        if (File.Exists(t))
                        {
                            File.Delete(t);
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Opens frm next to the owner: as an MDI child of the owner's MDI parent if it has one,
        /// else owned by the owner if it is still alive, else unowned.
        /// </summary>
        private void ShowFormAsMdi(Form frm)
        {
            // The MdiParent check comes first, so an owner that is an MDI child always places the
            // new form in the same MDI container.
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

            // Applied in every branch so the new window ends up on top of its siblings.
            frm.BringToFront();
        }
    }
}
