/*
 * Editing support for the invoice form. It keeps original quantities per item and store under a
 * lock, opens a saved invoice for edit through a background worker, and fills four decimal columns
 * on the loaded lines from the price columns col_SP1 to col_SP4. It also drives the attachments
 * button and its context, audit logging of line edits, the price-tier choice and the account
 * lookup reset. The edit-mode fields set by OpenForEdit decide the document id that attachments
 * and audit checks use. A new invoice instead gets a pending GUID token, so its attachments can be
 * found before it has an id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro
    {
        /// <summary>
        /// Clears the map under _syncLock, the same lock that AddOriginalQuantity and
        /// SnapshotOriginalQuantities take.
        /// </summary>
        private void ClearOriginalQuantities()
        {
            lock (_syncLock)
            {
                _originalQty.Clear();
            }
        }

        /// <summary>
        /// Quantities for the same item and store are summed, and a missing key starts from 0. For
        /// example, adding 3 and then 2 for item 5 in store 1 leaves 5 for that key.
        /// </summary>
        private void AddOriginalQuantity(int itemId, int storeId, decimal qty)
        {
            lock (_syncLock)
            {
                var key = (itemId, storeId);
                _originalQty.TryGetValue(key, out decimal current);
                _originalQty[key] = current + qty;
            }
        }

        /// <summary>
        /// Returns a new dictionary built inside the lock, so the caller can iterate it while other
        /// threads keep adding.
        /// </summary>
        private Dictionary<(int itemId, int storeId), decimal> SnapshotOriginalQuantities()
        {
            lock (_syncLock)
            {
                return new Dictionary<(int itemId, int storeId), decimal>(_originalQty);
            }
        }

        /// <summary>
        /// Ignored for a non-positive id, a disposed form or a load already running. Edit mode, the
        /// invoice id and _loadingInvoice are set before the worker starts, and the worker receives
        /// the id as its argument.
        /// </summary>
        public void OpenForEdit(int invoiceId)
        {
            if (invoiceId <= 0) return;
            if (IsDisposed) return;
            if (bgwLoadInvoice.IsBusy) return;

            // When EnsureEditWindowOpen returns false, nothing is changed and no load starts.
            if (!EnsureEditWindowOpen(global::Messages.MessageTexts.Oo()))
                return;

            _isEditMode = true;
            _currentInvoiceId = invoiceId;
            xClsMain.ShowAlert(global::Messages.MessageTexts.OP());

            _loadingInvoice = true;
            UseWaitCursor = true;
            bgwLoadInvoice.RunWorkerAsync(invoiceId);
        }

        private void LoadLineAmounts(DataTable dtDet)
        {
            void EnsureDecimalColumn(string columnName)
            {
                if (!dtDet.Columns.Contains(columnName))
                    dtDet.Columns.Add(columnName, typeof(decimal));
            }

            if (dtDet == null || dtDet.Rows.Count == 0)
                return;

            // AcceptChanges runs both before and after the price writes, so the loaded rows end up
            // Unchanged and filling these columns does not mark any row as modified.
            dtDet.AcceptChanges();
            EnsureDecimalColumn(global::Localization2.UiStrings.aXz());
            EnsureDecimalColumn(global::Localization2.UiStrings.axA());
            EnsureDecimalColumn(global::Localization2.UiStrings.axa());
            EnsureDecimalColumn(global::Localization2.UiStrings.axB());

            // Collects each positive item id once from the live rows, so the query asks for each
            // item a single time.
            List<int> itemIds = dtDet.AsEnumerable()
                .Where(row => row.RowState != DataRowState.Deleted)
                .Select(row => SafeConvert.ToInt(row[global::Localization2.UiStrings.UnitIdField()]))
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (itemIds.Count == 0)
                return;

            List<MySqlParameter> parameters = new List<MySqlParameter>();
            List<string> placeholders = new List<string>();

            // One named parameter per id is created, each named with a fixed prefix plus its
            // index. The SQL text joins only these names, and the id values travel as Int32
            // parameters.
            for (int i = 0; i < itemIds.Count; i++)
            {
                string p = global::Localization2.UiStrings.NL() + i.ToString();
                placeholders.Add(p);
                parameters.Add(new MySqlParameter(p, MySqlDbType.Int32) { Value = itemIds[i] });
            }

            string sql = global::Messages.MessageTexts.Op() + string.Join(global::Localization2.UiStrings.ld(), placeholders) + global::Localization2.UiStrings.EU();

            DataTable dtCurrent = new DataTable();
            new DatabaseAccess().GetData(sql, parameters.ToArray(), dtCurrent);

            // When the query returns nothing, the added columns stay empty and the rows keep the
            // state from the first AcceptChanges.
            if (dtCurrent.Rows.Count == 0)
                return;

            // Builds a lookup from item id to its four price values. A repeated item id in the
            // result makes ToDictionary throw.
            var dictCurrent = dtCurrent.AsEnumerable()
                .ToDictionary(
                    row => SafeConvert.ToInt(row[global::Localization2.UiStrings.UnitIdField()]),
                    row => new
                    {
                        First = SafeConvert.ToDecimal(row[Constantres.col_SP1]),
                        Second = SafeConvert.ToDecimal(row[Constantres.col_SP2]),
                        Third = SafeConvert.ToDecimal(row[Constantres.col_SP3]),
                        Fourth = SafeConvert.ToDecimal(row[Constantres.col_SP4])
                    }
                );

            for (int i = 0; i < dtDet.Rows.Count; i++)
            {
                DataRow row = dtDet.Rows[i];
                if (row.RowState == DataRowState.Deleted)
                    continue;

                int itemId = SafeConvert.ToInt(row[global::Localization2.UiStrings.UnitIdField()]);
                // A row whose item was not returned by the query keeps whatever values its columns
                // already held.
                if (itemId > 0 && dictCurrent.TryGetValue(itemId, out var p))
                {
                    row[global::Localization2.UiStrings.aXz()] = p.First;
                    row[global::Localization2.UiStrings.axA()] = p.Second;
                    row[global::Localization2.UiStrings.axa()] = p.Third;
                    row[global::Localization2.UiStrings.axB()] = p.Fourth;
                }
            }

            dtDet.AcceptChanges();
        }

        /// <summary>
        /// Prefers the id set by OpenForEdit, then the loaded invoice object's id. A result of 0
        /// means the invoice has no saved id.
        /// </summary>
        private int GetCurrentInvoiceId()
        {
            if (_currentInvoiceId > 0)
                return _currentInvoiceId;

            if (xInvoice != null && xInvoice.InvoiceID > 0)
                return xInvoice.InvoiceID;

            return 0;
        }

        /// <summary>
        /// An invoice type outside the six listed cases falls back to the same string used as
        /// SourceModule in BuildAttachmentContext.
        /// </summary>
        private string GetSourceDocType()
        {
            switch (GetCurrentTypeId())
            {
                case InvoiceTypePolicy.Purchase: return global::Localization2.UiStrings.fl();
                case InvoiceTypePolicy.Sale: return global::Localization2.UiStrings.fK();
                case InvoiceTypePolicy.PurchaseReturn: return global::Localization2.UiStrings.fM();
                case InvoiceTypePolicy.SaleReturn: return global::Localization2.UiStrings.fk();
                case InvoiceTypePolicy.OpeningGoods: return global::Localization2.UiStrings.fO();
                case InvoiceTypePolicy.StockIssue: return global::Localization2.UiStrings.elh();
                default: return global::Localization2.UiStrings.ff();
            }
        }

        /// <summary>
        /// A saved invoice gets null. A new one gets a GUID token created on first use and reused
        /// until ResetPendingAttachmentToken replaces it.
        /// </summary>
        private string GetPendingAttachmentToken()
        {
            if (GetCurrentInvoiceId() > 0)
                return null;

            if (string.IsNullOrWhiteSpace(_attachmentPendingToken))
                _attachmentPendingToken = Guid.NewGuid().ToString(global::Localization2.UiStrings.Pv());

            return _attachmentPendingToken;
        }

        private void ResetPendingAttachmentToken()
        {
            _attachmentPendingToken = Guid.NewGuid().ToString(global::Localization2.UiStrings.Pv());
        }

        private DocumentAttachmentContext BuildAttachmentContext()
        {
            DocumentAttachmentContext ctx = new DocumentAttachmentContext
            {
                SourceModule = global::Localization2.UiStrings.ff(),
                SourceDocType = GetSourceDocType(),
                SourceDocID = GetCurrentInvoiceId()
            };
            // The context carries either a document id or a pending token, never both.
            ctx.PendingToken = ctx.SourceDocID > 0 ? null : GetPendingAttachmentToken();
            ctx.DocumentTitle = global::Localization2.UiStrings.aXp();
            ctx.DocumentCode = string.IsNullOrWhiteSpace(txtInvoiceNo.Text) ? global::Localization2.UiStrings.HZ() : txtInvoiceNo.Text.Trim();
            ctx.DocumentDate = deDate.EditValue != null ? (DateTime?)SafeConvert.ToDateTime(deDate.EditValue) : null;
            ctx.DocumentNotes = string.IsNullOrWhiteSpace(txtNote.Text) ? null : txtNote.Text.Trim();
            ctx.CurrentUserID = global::App.AppSettings2.Default.CurrentUserID;
            // A closed fiscal year locks the attachments and turns off adding, editing and
            // deleting them.
            ctx.IsLocked = _isFiscalYearClosed;
            ctx.CanAdd = !_isFiscalYearClosed;
            ctx.CanEdit = !_isFiscalYearClosed;
            ctx.CanDelete = !_isFiscalYearClosed;
            return ctx;
        }

        /// <summary>
        /// The button is created only once. Later calls return at the first check, so the Click and
        /// Resize handlers are attached a single time.
        /// </summary>
        private void EnsureAttachmentButton()
        {
            if (_btnAttachments != null) return;

            _btnAttachments = new DevExpress.XtraEditors.SimpleButton
            {
                Text = global::Localization2.UiStrings.EOZ(),
                Width = 110,
                Height = 32,
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right
            };
            _btnAttachments.Click += OnAttachmentsClick;
            Controls.Add(_btnAttachments);
            _btnAttachments.BringToFront();
            PositionAttachmentButton();
            Resize += OnResizePositionAttachmentButton;
            RefreshAttachmentCount();
        }

        private void PositionAttachmentButton()
        {
            if (_btnAttachments == null) return;
            // The button sits 20 px from the right edge and 8 px from the top, and its x position
            // never goes below 10. For example, a client width of 800 puts it at x = 800 − 110 −
            // 20 = 670.
            _btnAttachments.Location = new System.Drawing.Point(Math.Max(10, ClientSize.Width - _btnAttachments.Width - 20), 8);
        }

        /// <summary>The attachments button: the invoice's attachments window, then the count on the button.</summary>
        private void OnAttachmentsClick(object sender, EventArgs e)
        {
            try
            {
                using (var viewer = new RalveDor.AppForms.Attachments.FrmDocumentAttachments(BuildAttachmentContext()))
                    viewer.ShowDialog(this);
                // The count is refreshed after the dialog closes, so the caption reflects any
                // attachments added or removed there.
                RefreshAttachmentCount();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, nameof(OnAttachmentsClick), ThisForm, null, null, null, null, null, MelroliaErrorSeverity.Warning);
            }
        }

        private void OpenInvoiceAttachment() => OnAttachmentsClick(this, EventArgs.Empty);

        /// <summary>The attachments hotkey (Ctrl+Shift+A) and the changes menu: the attachments window.</summary>
        private System.Threading.Tasks.Task OpenInvoiceAttachmentAsync()
        {
            OpenInvoiceAttachment();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>The save button saves without printing, through the payment dialog.</summary>
        private void OnSaveInvoiceClick(object sender, EventArgs e) => SaveAsync(false, true);

        /// <summary>The WPF bottom bar's save (and its shortcut): saves through the payment dialog, printing when print-after-save is checked.</summary>
        private System.Threading.Tasks.Task SaveWithPrintOptionAsync()
        {
            SaveAsync(chkPrint != null && chkPrint.Checked, true);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// A zero or null count shows the plain caption. Any failure while counting also resets the
        /// caption instead of raising an error.
        /// </summary>
        private void RefreshAttachmentCount()
        {
            try
            {
                if (_btnAttachments == null) return;
                var ctx = BuildAttachmentContext();
                int count = _attachmentService.GetByDocument(ctx.SourceModule, ctx.SourceDocType, ctx.SourceDocID, ctx.PendingToken)?.Count ?? 0;
                _btnAttachments.Text = count > 0 ? string.Format(global::Messages.MessageTexts.Ei(), count) : global::Localization2.UiStrings.EOZ();
            }
            catch (Exception)
            {
                if (_btnAttachments != null) _btnAttachments.Text = global::Localization2.UiStrings.EOZ();
            }
        }

        private bool IsReadyForInteraction()
        {
            // The form is not ready while it is initializing, loading an invoice, or disposed.
            if (_init || _loadingInvoice || _disposed || IsDisposed)
                return false;

            return true;
        }

        /// <summary>
        /// Both audit checks require the ready state and IsRealEditModeForAudit.
        /// </summary>
        private bool CanAuditChanges()
        {
            return IsReadyForInteraction() && IsRealEditModeForAudit;
        }

        private bool CanAuditEdit()
        {
            return IsReadyForInteraction() && IsRealEditModeForAudit;
        }

        private void AuditLineChange(DataRow row, string columnName, object oldValue, object newValue)
        {
            try
            {
                // تدقيق تعديلات المستخدم على فاتورة قائمة فقط.
                if (!CanAuditEdit())
                    return;

                if (row == null) return;

                string oldText = FormatCellDisplay(oldValue, columnName);
                string newText = FormatCellDisplay(newValue, columnName);
                // Values are compared by their formatted text, so a change whose displayed text
                // stays the same is not logged.
                if (oldText == newText) return;

                // A missing column gives the empty-value text, or 0 for the numeric ids, so the
                // audit entry is still written.
                string itemCode = row.Table.Columns.Contains(global::Localization2.UiStrings.ItemCodeField()) ? (row[global::Localization2.UiStrings.ItemCodeField()]?.ToString() ?? global::Localization2.UiStrings.EmptyValueText()) : global::Localization2.UiStrings.EmptyValueText();
                string itemInternalCode = row.Table.Columns.Contains(global::Localization2.UiStrings.MZ()) ? (row[global::Localization2.UiStrings.MZ()]?.ToString() ?? global::Localization2.UiStrings.EmptyValueText()) : global::Localization2.UiStrings.EmptyValueText();
                string itemName = row.Table.Columns.Contains(global::Localization2.UiStrings.ItemNameField()) ? (row[global::Localization2.UiStrings.ItemNameField()]?.ToString() ?? global::Localization2.UiStrings.EmptyValueText()) : global::Localization2.UiStrings.EmptyValueText();
                int itemId = row.Table.Columns.Contains(global::Localization2.UiStrings.UnitIdField()) ? SafeConvert.ToInt(row[global::Localization2.UiStrings.UnitIdField()]) : 0;
                int detailId = row.Table.Columns.Contains(global::Localization2.UiStrings.hW()) ? SafeConvert.ToInt(row[global::Localization2.UiStrings.hW()]) : 0;

                string details = string.Format(global::Messages.MessageTexts.OQ(), itemCode, itemInternalCode, itemId, detailId, itemName) +
                                 GetPayTypeCaption(columnName) + global::Localization2.UiStrings.KC() + oldText + global::Localization2.UiStrings.LO() + newText;

                LogInvoiceAction(global::Localization2.UiStrings.cGU(), details);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security, global::Messages.MessageTexts.Oq(), global::Localization2.UiStrings.aDr(),
                    null, global::Messages.MessageTexts.OR(), null, global::Localization2.UiStrings.ff(), null, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// A tier the user picked wins. Otherwise a line-wise level from 1 to 4 is normalized and
        /// used, and any other value falls back to GetEffectiveTier.
        /// </summary>
        private int GetPriceTier()
        {
            if (_priceTierOverriddenByUser)
                return GetEffectiveTier();

            int lineWisePriceLevel = ResolveSaleModeWithoutDefault();
            if (lineWisePriceLevel >= 1 && lineWisePriceLevel <= 4)
                return NormalizeTier(lineWisePriceLevel);

            return GetEffectiveTier();
        }

        private void AddLineKeyColumn(DataTable dt)
        {
            if (dt == null) return;

            if (!dt.Columns.Contains(global::Localization2.UiStrings.exu()))
                dt.Columns.Add(global::Localization2.UiStrings.exu(), typeof(string));

            foreach (DataRow row in dt.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                    continue;

                string itemName = Convert.ToString(row[global::Localization2.UiStrings.z()])?.Trim() ?? string.Empty;
                string tierLabel = Convert.ToString(row[global::Localization2.UiStrings.aa()])?.Trim() ?? string.Empty;

                // When both parts are present the key is the name, the separator and the tier
                // label. When the name is blank the label alone is used; otherwise the name alone
                // is used, which may be empty.
                row[global::Localization2.UiStrings.exu()] = !string.IsNullOrWhiteSpace(itemName) && !string.IsNullOrWhiteSpace(tierLabel)
                    ? itemName + global::Localization2.UiStrings.PayTypeSeparator() + tierLabel
                    : !string.IsNullOrWhiteSpace(tierLabel)
                        ? tierLabel
                        : itemName;
            }
        }

        private void SetAccountDisplayMember(bool forceRefresh)
        {
            if (accountLookup == null)
                return;

            // Returns without touching the control when the display member is already set.
            if (string.Equals(accountLookup.Properties.DisplayMember, global::Localization2.UiStrings.aa(), StringComparison.Ordinal))
                return;

            accountLookup.Properties.DisplayMember = global::Localization2.UiStrings.aa();
        }
        private void RefreshAccountLookup()
        {
            if (accountLookup == null || accountLookup.IsDisposed || IsDisposed || Disposing)
                return;

            try
            {
                // A null or DBNull value clears the text instead of refreshing it. Any exception
                // is swallowed so a refresh never interrupts the form.
                if (accountLookup.EditValue == null || accountLookup.EditValue == DBNull.Value)
                {
                    accountLookup.ResetText();
                    accountLookup.Text = string.Empty;
                    return;
                }

                accountLookup.RefreshEditValue();
            }
            catch (Exception)
            {
                // لا نعرض رسالة للمستخدم هنا.
            }
        }
        private void ResetAccountLookup()
        {
            // The flag makes a nested call made during the reset return at once, and the finally
            // block clears it again.
            if (_clearingAccountLookupState)
                return;

            try
            {
                _clearingAccountLookupState = true;

                if (accountLookup == null)
                    return;

                CloseAccountPopup();

                if (accountLookup.EditValue != null && accountLookup.EditValue != DBNull.Value)
                    accountLookup.EditValue = null;

                accountLookup.ResetText();
                if (!string.IsNullOrEmpty(accountLookup.Text))
                    accountLookup.Text = string.Empty;

                GridView view = accountLookup.Properties.View;
                if (view != null)
                {
                    view.ClearSelection();
                    // Setting the invalid row handle leaves no row focused in the popup grid, so
                    // no old account stays highlighted.
                    view.FocusedRowHandle = DevExpress.XtraGrid.GridControl.InvalidRowHandle;
                    view.FocusedColumn = null;
                }

                SetAccountDisplayMember(false);
            }
            catch (Exception)
            {
                // لا تكسر مسار حفظ الفاتورة بسبب تنظيف شكلي لعنصر التحكم.
            }
            finally
            {
                _clearingAccountLookupState = false;
            }
        }
    }
}
