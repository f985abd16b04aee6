/*
 * Keeps an automatic on-disk draft of an unsaved new invoice and offers it back when the form
 * starts. A timer tick runs AutoSaveDraft, and when the edit version has moved it starts SaveDraft
 * on a background task. SaveDraft reads the grid and header controls on the UI thread, builds a
 * schema-2 DraftSnapshot and writes it under GetDraftKey. TryRestoreDraftOnStart loads that
 * snapshot and drops it if it fails the validity, expiry, content or suppression checks; otherwise
 * it asks the user, or restores silently, and replays the header fields and lines on the UI
 * thread. Every snapshot is tied to a database signature, a user id and an invoice type. When the
 * user declines a draft, its content fingerprint is kept under a separate storage key
 * (GetDraftStorageKey), so the same content is neither saved nor offered again.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraEditors;
using Newtonsoft.Json;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro
    {
        /* ---------------------- تهيئة النماذج ---------------------- */
        private string ComputeFormKey()
        {
            // The database signature is computed first so the form key changes whenever the target
            // server, port, database or instance id changes.
            string dbSignature = ComputeDatabaseSignature();

            // SHA256 على قاعدة البيانات + المستخدم + نوع الفاتورة يضمن ثباتاً بين الجلسات وعزلاً عبر المستخدمين.
            string identity = string.Join(global::Localization2.UiStrings.kc(), new object[] { global::Localization2.UiStrings.Cmx(), dbSignature, global::App.AppSettings2.Default.CurrentUserID, GetCurrentTypeId() });
            using (SHA256 sha = SHA256.Create())
            {
                string hashHex = BitConverter
                    .ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity)))
                    .Replace(global::Localization2.UiStrings.EmptyMarker(), string.Empty);
                // The key is cut to at most 24 characters, and a shorter hash string is returned
                // whole.
                return hashHex.Length > 24 ? hashHex.Substring(0, 24) : hashHex;
            }
        }

        // بصمة قاعدة البيانات (host:port:db) بدون كلمة المرور.
        private string ComputeDatabaseSignature()
        {
            // A null DbPath becomes an empty string, so both the parse and the fallback hash
            // always have input.
            string connString = global::App.AppSettingsStore.Default.DbPath ?? string.Empty;
            try
            {
                // Only server, port and database are read from the parsed builder, so changing the
                // user name, a timeout or any other option leaves the signature unchanged.
                MySql.Data.MySqlClient.MySqlConnectionStringBuilder b = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(connString, false);
                // Host and database are trimmed and lower-cased, so the same server written with
                // different case or spaces gives the same signature. The port is formatted with
                // the invariant culture so the text does not vary by locale.
                string host = (b.Server ?? string.Empty).Trim().ToLowerInvariant();
                string port = b.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string database = (b.Database ?? string.Empty).Trim().ToLowerInvariant();
                string identity = string.Join(global::Localization2.UiStrings.kc(), new string[] { host, port, database });
                // The instance id from DatabaseInstanceIdCache is appended to the address
                // identity. Two databases with the same host, port and name but different instance
                // ids therefore get different signatures, and a null id joins as an empty string.
                string instanceId = global::App.DatabaseInstanceIdCache.GetDatabaseInstanceId(identity);
                string identityWithProof = string.Join(global::Localization2.UiStrings.kc(), new string[] { identity, instanceId ?? string.Empty });
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identityWithProof))).Replace(global::Localization2.UiStrings.EmptyMarker(), string.Empty);
            }
            catch
            {
                // في حالة الفشل: بصمة احتياطية من نص الاتصال كاملاً.
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(connString))).Replace(global::Localization2.UiStrings.EmptyMarker(), string.Empty);
            }
        }

        /// <summary>
        /// A draft is accepted only when all of these hold: its schema is 2, its user id is
        /// positive and equals the current user, its signature matches the current database
        /// signature ignoring case, and its invoice type equals the form's current type. Any
        /// mismatch returns false, and TryRestoreDraftOnStart then deletes the file.
        /// </summary>
        private bool IsDraftValid(DraftSnapshot draft)
        {
            if (draft == null) return false;
            if (draft.DraftSchemaVersion != 2) return false;
            // A user id of 0 or below is rejected even when the current user id is the same value.
            if (draft.UserId <= 0 || draft.UserId != global::App.AppSettings2.Default.CurrentUserID) return false;
            // نتحقق من البصمة لا من ConnectionString الكاملة.
            if (string.IsNullOrWhiteSpace(draft.DatabaseSignature)
                || !string.Equals(draft.DatabaseSignature, ComputeDatabaseSignature(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (draft.InvoiceType != GetCurrentTypeId()) return false;

            return true;
        }
        /// <summary>
        /// Age is measured from SavedAt in local time. For example, a draft saved 49 hours ago
        /// gives 49 &gt; 48 and is expired, while one saved 47.5 hours ago is kept. A null draft or
        /// a default SavedAt always counts as expired.
        /// </summary>
        private bool IsDraftExpired(DraftSnapshot draft)
        {
            if (draft == null) return true;
            if (draft.SavedAt == DateTime.MinValue) return true;
            return (DateTime.Now - draft.SavedAt).TotalHours > 48;
        }
        /// <summary>
        /// The suppression record lives under GetDraftStorageKey, not under the draft key. A
        /// fingerprint is suppressed only when the stored fingerprint, database signature and user
        /// id all match. An empty fingerprint is never suppressed, and an expired record is deleted
        /// and treated as absent.
        /// </summary>
        private bool IsFingerprintSuppressed(string fingerprint)
        {
            if (string.IsNullOrWhiteSpace(fingerprint)) return false;

            if (DraftStorage.TryLoad<SuppressionRecord>(GetDraftStorageKey(), out SuppressionRecord record)
                && record != null)
            {
                // Records written by SuppressFingerprint carry ExpiresAt = DateTime.MaxValue, so
                // this branch removes only records that were stored with an earlier expiry.
                if (record.ExpiresAt <= DateTime.Now)
                {
                    DraftStorage.Delete(GetDraftStorageKey());
                    return false;
                }
                return string.Equals(record.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(record.DatabaseSignature, ComputeDatabaseSignature(), StringComparison.OrdinalIgnoreCase)
                    && record.UserId == global::App.AppSettings2.Default.CurrentUserID;
            }
            // شكل قديم = string. نحافظ عليه للترحيل التدريجي.
            if (DraftStorage.TryLoad<string>(GetDraftStorageKey(), out string legacyFingerprint)
                && !string.IsNullOrWhiteSpace(legacyFingerprint)
                && string.Equals(legacyFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
            {
                // A legacy plain-string record matches on the fingerprint alone, with no database
                // or user check.
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only one suppression record exists at a time: each call overwrites the previous one
        /// under the same key. A blank fingerprint stores nothing.
        /// </summary>
        private void SuppressFingerprint(string fingerprint)
        {
            if (string.IsNullOrWhiteSpace(fingerprint)) return;
            DraftStorage.Save(GetDraftStorageKey(), new SuppressionRecord
            {
                Fingerprint = fingerprint,
                DatabaseSignature = ComputeDatabaseSignature(),
                UserId = global::App.AppSettings2.Default.CurrentUserID,
                SuppressedAt = DateTime.Now,
                ExpiresAt = DateTime.MaxValue
            });
        }

        /// <summary>
        /// The hash covers the invoice type, date, store, cost center, account, contact text, note,
        /// payment ids, amount fields and the serialized lines. SavedAt, user and signature are
        /// left out, so the same content saved again hashes the same. Discount percent, withholding
        /// and the expenses bearer are also left out, so changing only those keeps the fingerprint.
        /// A null draft gives an empty string, which is never suppressed.
        /// </summary>
        private static string ComputeFingerprint(DraftSnapshot draft)
        {
            if (draft == null) return string.Empty;
            string identity = string.Join(global::Localization2.UiStrings.kc(), new object[] {
                draft.InvoiceType, draft.InvoiceDate.ToString(global::Localization2.UiStrings.hy()), draft.StoreId,
                draft.CostCenterId, draft.AccId, draft.AccName ?? string.Empty, draft.Phone ?? string.Empty,
                draft.Address ?? string.Empty, draft.Note ?? string.Empty, draft.PayTypeId, draft.CashBoxId,
                draft.Discount, draft.Expenses, draft.Additions, draft.TaxAmount, draft.Paid, draft.Net,
                draft.Remaining, draft.LinesJson ?? string.Empty });

            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace(global::Localization2.UiStrings.EmptyMarker(), string.Empty);
            }
        }

        /* ---------------------- حفــظ المســودة ----------------------- */
        public void InitDraftAutoSave()
        {
            // The timer fires every 8000 ms, i.e. every 8 seconds. Removing the handler before
            // adding it means repeated calls to InitDraftAutoSave still attach it only once.
            _draftTimer.Interval = 8000;
            _draftTimer.Tick -= OnDraftTimerTick;
            _draftTimer.Tick += OnDraftTimerTick;
            _draftTimer.Start();
        }
        private void OnDraftTimerTick(object sender, EventArgs e)
        {
            AutoSaveDraft();
        }

        /// <summary>
        /// Runs on a pool thread started by AutoSaveDraft. The token is checked between steps so a
        /// cancelled save stops before the copy, the count or the write.
        /// </summary>
        private void SaveDraft(CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return;

            DataTable dtSnapshot = Lines;
            if (dtSnapshot == null) return;

            // لا نحفظ أثناء وجود محرر خلية نشط في الشبكة.
            // Grid state is read on the UI thread, and the call waits for it. The tick is skipped
            // while a cell editor is open, because its value may not be in the table yet.
            bool editorBusy = InvokeOnUiWithResult(() => gridControl != null && gridControl.FocusedView != null && gridControl.FocusedView.IsEditing);
            // An open cell editor skips this tick without touching the file. The version stays
            // unsaved, so a later tick tries again.
            if (editorBusy) return;

            if (ct.IsCancellationRequested) return;
            // The copy gives serialization and counting a table that the UI can keep changing
            // while the save runs.
            DataTable dtCopy = dtSnapshot.Copy();

            if (ct.IsCancellationRequested) return;

            // Lines are counted on the copy, with the same rule TryRestoreDraftOnStart uses, so a
            // draft that is saved also passes the restore's line check.
            int realLines = CountRealLines(dtCopy);
            string path = GetDraftKey();
            // When there are no real lines, any earlier draft is removed rather than leaving stale
            // content behind.
            if (realLines <= 0)
            {
                // لا فائدة من حفظ مسودة فارغة، فنحاول حذف أي ملف سابق بصمت.
                try { DraftStorage.Delete(path); } catch (Exception) { }
                return;
            }

            // These fields must stay in line with IsDraftValid and ComputeFingerprint. Version 2
            // is the only schema accepted on restore.
            // The header controls are read on the UI thread; the call waits for the snapshot.
            DraftSnapshot draft = InvokeOnUiWithResult(() => new DraftSnapshot
            {
                DraftSchemaVersion = 2,
                DatabaseSignature = ComputeDatabaseSignature(),
                UserId = global::App.AppSettings2.Default.CurrentUserID,
                SavedAt = DateTime.Now,
                InvoiceType = GetCurrentTypeId(),
                InvoiceCode = global::Localization2.UiStrings.EmptyValueText(),
                InvoiceDate = SafeConvert.ToDateTime(deDate.EditValue),
                StoreId = ResolveDefaultStoreId(),
                CostCenterId = LkpCostCenter.EditValue != null ? (int?)SafeConvert.ToInt(LkpCostCenter.EditValue) : null,
                AccId = accountLookup.EditValue != null ? (int?)SafeConvert.ToInt(accountLookup.EditValue) : null,
                AccName = (txtAccName.Text ?? global::Localization2.UiStrings.EmptyValueText()).Trim(),
                Phone = (txtPhone.Text ?? global::Localization2.UiStrings.EmptyValueText()).Trim(),
                Address = (txtAddress.Text ?? global::Localization2.UiStrings.EmptyValueText()).Trim(),
                Note = (txtNote.Text ?? global::Localization2.UiStrings.EmptyValueText()).Trim(),
                PayTypeId = _payTypeId,
                CashBoxId = _cashBoxId,
                Discount = _hdrDiscount,
                DiscountPercent = _hdrDiscountPercent,
                ExpensesBearerId = _hdrExpensesBearerId,
                Expenses = _hdrExpenses,
                Additions = _hdrAdditions,
                TaxAmount = _hdrTaxAmount,
                WithholdingAmount = _hdrWithholdingAmount,
                WithholdingPercent = _hdrWithholdingPercent,
                Paid = _hdrPaid,
                Net = _hdrNet,
                Remaining = _hdrRemaining,
                LinesJson = JsonConvert.SerializeObject(dtCopy)
            });
            // A null snapshot from the UI call ends the save without writing.
            if (draft == null) return;

            // The fingerprint is checked before writing, so content the user already declined is
            // deleted instead of being written back.
            string currentFp = ComputeFingerprint(draft);
            if (IsFingerprintSuppressed(currentFp))
            {
                // المستخدم رفض هذه النسخة سابقاً؛ نمسح الملف ونتوقف.
                DraftStorage.Delete(path);
                return;
            }
            DraftStorage.Save(path, draft);
            // Recording the current version makes AutoSaveDraft skip later ticks until another
            // edit moves _draftVersion.
            _draftLastSavedVersion = Interlocked.Read(ref _draftVersion);
            InvokeOnUiWithResult(() => DateTime.Now);
        }

        /// <summary>A header field changed: the change counts like any other edit for the draft.</summary>
        private void AutoSave()
        {
            // Header edits go through MarkDirty, which feeds the dirty state and version that
            // AutoSaveDraft checks.
            MarkDirty();
        }

        /// <summary>
        /// Timer tick: a new, dirty invoice whose draft version moved since the last save is
        /// written in the background; one save runs at a time and a newer tick cancels nothing.
        /// </summary>
        private void AutoSaveDraft()
        {
            // Nothing is saved while the form is initializing or loading an invoice, or while the
            // invoice has no unsaved changes.
            if (_init || _loadingInvoice || !_state.IsDirty) return;
            // An existing invoice opened for edit is never drafted; only new invoices are.
            if (_isEditMode && _currentInvoiceId > 0) return;
            // Equal versions mean nothing changed since the last save or restore, so the tick does
            // nothing.
            if (Interlocked.Read(ref _draftVersion) == Interlocked.Read(ref _draftLastSavedVersion)) return;
            // CompareExchange moves _draftSaving from 0 to 1. If a save still holds it, this tick
            // returns, so saves never overlap; the finally block resets the flag to 0.
            if (Interlocked.CompareExchange(ref _draftSaving, 1, 0) != 0) return;
            // The token is taken before the task starts, so cancelling _draftCts reaches the save
            // already in flight.
            CancellationToken ct = _draftCts.Token;
            System.Threading.Tasks.Task.Run(() =>
            {
                // A failing save is swallowed. Because the saved version is not updated, the next
                // tick tries again.
                try { SaveDraft(ct); }
                catch (Exception) { }
                finally { Interlocked.Exchange(ref _draftSaving, 0); }
            });
        }

        /// <summary>Header lookups reloaded for a restored document, with its cost center selected again.</summary>
        private void RefreshDocumentContextLookups(int? costCenterId, int? accountId)
        {
            RefreshHeaderLookups();
            // A null or non-positive id leaves the lookup as RefreshHeaderLookups left it.
            if (costCenterId.HasValue && costCenterId.Value > 0) LkpCostCenter.EditValue = costCenterId.Value;
            if (accountId.HasValue && accountId.Value > 0) accountLookup.EditValue = accountId.Value;
        }

        /// <summary>Every live line of the table has its amounts worked out again.</summary>
        private void RecalculateAllLinAmounts(DataTable table)
        {
            if (table == null) return;
            // Deleted rows are skipped because reading the current values of a deleted DataRow
            // throws.
            foreach (DataRow row in table.Rows)
                if (row.RowState != DataRowState.Deleted) RecalculateLine(row);
        }

        private void ConfigureInvoiceBinding() => ConfigureInvoiceGridView();

        /// <summary>The grid shows the bound lines and the totals follow them.</summary>
        private void LoadLinesToGrid()
        {
            gridView?.RefreshData();
            RecalculateInvoiceTotal();
        }

        /// <summary>Sets the paid amount; net and remaining are taken as given, else remaining follows net less paid.</summary>
        private void SetHdr(decimal paid, decimal? net, decimal? remaining)
        {
            _hdrPaid = paid;
            if (net.HasValue) _hdrNet = net.Value;
            // With net left null, remaining follows the stored net. For example, net 100 and paid
            // 30 give a remaining of 70.
            _hdrRemaining = remaining ?? (_hdrNet - paid);
            RefreshTotalsSummary();
        }

        /// <summary>A restored or new document starts with no draft edits counted.</summary>
        private void ResetDraftVersionState()
        {
            // Both counters go to 0 together, so AutoSaveDraft sees no pending edits until the
            // next MarkDirty.
            Interlocked.Exchange(ref _draftVersion, 0);
            Interlocked.Exchange(ref _draftLastSavedVersion, 0);
        }

        /* ---------------------- استعــادة المســودة ----------------------- */
        public void TryRestoreDraftOnStart()
        {
            // Any unexpected failure is logged, reported to the user and followed by deleting the
            // draft, so a broken file is not offered again on every start.
            try
            {
                string path = GetDraftKey();
                if (!DraftStorage.TryLoad(path, out DraftSnapshot draft) || draft == null)
                    return;

                // A draft with no serialized lines has nothing to restore and is removed.
                if (string.IsNullOrWhiteSpace(draft.LinesJson))
                {
                    DraftStorage.Delete(path);
                    return;
                }

                // نتحقق من النوع + قاعدة البيانات + المستخدم.
                if (!IsDraftValid(draft))
                {
                    DraftStorage.Delete(path);
                    return;
                }
                // انتهاء 48 ساعة.
                if (IsDraftExpired(draft))
                {
                    DraftStorage.Delete(path);
                    return;
                }

                // If the form already holds real lines, the draft is left on disk and not applied.
                if (CountRealLines(Lines) > 0) return;
                // لا نسترد مسودة بنفس بصمتها التي رفضها المستخدم.
                string draftFingerprint = ComputeFingerprint(draft);
                if (IsFingerprintSuppressed(draftFingerprint))
                {
                    DraftStorage.Delete(path);
                    return;
                }
                DataTable dt;
                // Lines that cannot be deserialized count as a corrupt draft, which is deleted.
                try { dt = JsonConvert.DeserializeObject<DataTable>(draft.LinesJson); }
                catch (Exception)
                {
                    DraftStorage.Delete(path);
                    return;
                }

                if (dt == null)
                {
                    DraftStorage.Delete(path);
                    return;
                }

                // RegisterInvoiceColumns runs on the loaded table before its lines are counted,
                // and again before the table is bound.
                RegisterInvoiceColumns(dt);
                int realLines = CountRealLines(dt);
                if (realLines <= 0)
                {
                    DraftStorage.Delete(path);
                    return;
                }
                // With InvAutoDeleteDraftIfExists set, a draft that passed every check is still
                // discarded, without a prompt.
                if (global::App.AppSettings2.Default.InvAutoDeleteDraftIfExists)
                {
                    DraftStorage.Delete(path);
                    return;
                }

                // استرداد صامت للمسودات الحديثة (حتى 3 ساعات).
                double draftAgeHours = (DateTime.Now - draft.SavedAt).TotalHours;
                // A silent restore needs both the setting and an age of at most 3 hours. With the
                // setting on, a draft 2.5 hours old restores without asking and one 4 hours old
                // shows the prompt.
                bool silentRestore = global::App.AppSettings2.Default.InvRestoreDraftSilently && draftAgeHours <= 3;
                if (!silentRestore)
                {
                    // The prompt shows the line count, the save time and the age in hours.
                    // Math.Max clamps a negative age, from a SavedAt later than now, to 0.
                    bool confirmed = ShowConfirmDialog(
                        global::Messages.MessageTexts.OK() + string.Format(global::Messages.MessageTexts.Ok(), realLines) + global::Messages.MessageTexts.OL() +
                        MelroliaFormats.FormatDateTime(draft.SavedAt) + global::Localization2.UiStrings.gc() + string.Format(global::Messages.MessageTexts.Ol(), Math.Max(0d, draftAgeHours)) + global::Messages.MessageTexts.OM(),
                        global::Messages.MessageTexts.Om());
                    if (!confirmed)
                    {
                        // The fingerprint is stored before the file is deleted, so SaveDraft will
                        // not write identical content back on its next tick.
                        SuppressFingerprint(draftFingerprint);
                        DraftStorage.Delete(path);
                        return;
                    }
                }

                // While the replay runs, _loadingInvoice is set, so AutoSaveDraft and
                // IsReadyForInteraction ignore the edits it triggers. The finally block clears the
                // flag even when a step throws.
                Action restore = delegate {
                    _loadingInvoice = true;
                    try
                    {
                        // The draft always comes back as a new, unsaved invoice, with a fresh
                        // attachment token and zeroed draft versions.
                        _isEditMode = false;
                        _currentInvoiceId = 0;
                        ResetPendingAttachmentToken();
                        ResetDraftVersionState();

                        deDate.EditValue = draft.InvoiceDate;
                        // The lookups are refreshed and the cost center and account reapplied both
                        // before and after the text fields are set.
                        RefreshDocumentContextLookups(draft.CostCenterId, draft.AccId);
                        accountLookup.EditValue = draft.AccId;
                        txtAccName.Text = draft.AccName;
                        txtPhone.Text = draft.Phone;
                        txtAddress.Text = draft.Address;
                        txtNote.Text = draft.Note;
                        RefreshDocumentContextLookups(draft.CostCenterId, draft.AccId);

                        RegisterInvoiceColumns(dt);
                        // Line amounts are recomputed before the table is bound, so the grid and
                        // LoadLinesToGrid's totals start from recalculated rows.
                        RecalculateAllLinAmounts(dt);
                        gridControl.DataSource = dt;
                        ConfigureInvoiceBinding(); LoadLinesToGrid();

                        _payTypeId = draft.PayTypeId;
                        _cashBoxId = draft.CashBoxId;
                        _hdrDiscount = draft.Discount;
                        _hdrDiscountPercent = draft.DiscountPercent;
                        _hdrExpensesBearerId = draft.ExpensesBearerId;
                        _hdrExpenses = draft.Expenses;
                        _hdrAdditions = draft.Additions;
                        _hdrTaxAmount = draft.TaxAmount;
                        _hdrWithholdingAmount = draft.WithholdingAmount;
                        _hdrWithholdingPercent = draft.WithholdingPercent;
                        // Net and remaining are passed as null, so SetHdr keeps the net from the
                        // totals just recalculated and sets remaining to net minus the restored
                        // paid amount.
                        SetHdr(draft.Paid, null, null);

                        RefreshAttachmentCount();
                        UpdateTypeButton();
                        // The restored state counts as saved, so the next tick does not rewrite it
                        // until the user edits something.
                        _draftLastSavedVersion = Interlocked.Read(ref _draftVersion);
                    }
                    finally
                    {
                        _loadingInvoice = false;
                    }
                };

                InvokeOnUi(restore);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, global::Messages.MessageTexts.ON(), global::Localization2.UiStrings.aDr(), null, global::Messages.MessageTexts.On(), null, null, null, MelroliaErrorSeverity.Error);
                ShowInfoMessage(global::Messages.MessageTexts.OO());
                try { DraftStorage.Delete(GetDraftKey()); } catch (Exception) { }
            }
        }

        /// <summary>
        /// A row counts when it has a positive item id and a positive quantity, or a positive
        /// quantity and a positive total. A missing column reads as 0. For example, quantity 2 with
        /// item 0 and total 50 counts, while any row with quantity 0 never counts.
        /// </summary>
        private int CountRealLines(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return 0;
            string colItemId = dt.Columns.Contains(global::Localization2.UiStrings.UnitIdField()) ? global::Localization2.UiStrings.UnitIdField() : null;
            string colQty = dt.Columns.Contains(global::Localization2.UiStrings.QuantityField()) ? global::Localization2.UiStrings.QuantityField() : null;
            string colTotal = dt.Columns.Contains(global::Localization2.UiStrings.TotalField()) ? global::Localization2.UiStrings.TotalField() : null;
            int count = 0;
            foreach (DataRow row in dt.Rows)
            {
                int itemId = 0;
                decimal qty = 0m;
                decimal total = 0m;
                if (colItemId != null) itemId = SafeConvert.ToInt(row[colItemId]);
                if (colQty != null) qty = SafeConvert.ToDecimal(row[colQty]);
                if (colTotal != null) total = SafeConvert.ToDecimal(row[colTotal]);
                if (itemId > 0 && qty > 0m)
                    count++;
                else if (qty > 0m && total > 0m)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Both the draft file and the suppression record are removed, each in its own try, so a
        /// failure on one still lets the other be deleted.
        /// </summary>
        private void DeleteAllDrafts()
        {
            // تنظيف ملفات المسودة يتم بصمت.
            try { DraftStorage.Delete(GetDraftKey()); } catch (Exception) { }
            try { DraftStorage.Delete(GetDraftStorageKey()); } catch (Exception) { }
        }
    }
}
