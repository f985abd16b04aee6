/*
 * Provides the helpers behind the invoice entry form: summary cards and action buttons, height
 * measurement for wrapped right-to-left text, and placement of flyout popups beside a control or
 * grid cell so they stay inside the screen's working area. Dirty tracking is shared between
 * MarkDirty and MarkClean. MarkClean records the current user-input stamp and draft version, and
 * MarkDirty only sets the flag once that stamp has advanced. CloseForm and ConfirmDiscardChanges
 * read the flag to decide whether to prompt, and BuildDiscardMessage supplies the prompt text. The
 * remaining methods write audit log entries, validate cash-party and credit-sale choices before
 * saving, and compose the keys that drafts are stored under.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.Utils;
using System.Data;
using System.Linq;
using RalveDor.Classes;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : global::DevExpress.XtraEditors.XtraForm, IDisposable, global::RalveDor.Classes.IDaqiqGridLayoutOwner
    {
        // ── helpers ───────────────────────────────────────────────────────
        /// <summary>
        /// ساخت یک کارت اطلاعاتی
        /// کارت‌ها فقط Label هستند — بدون button یا نشانگر فشردن.
        /// </summary>
        private System.Windows.Forms.Control CreateSummaryCard(string toman, string heading)
        {
            // Builds a fixed 122x64 borderless panel; the 8-pixel right and 6-pixel bottom margins
            // keep neighbouring cards apart.
            var card = new DevExpress.XtraEditors.PanelControl
            {
                Width = 122, Height = 64,
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder
            };
            card.Appearance.BackColor = System.Drawing.Color.FromArgb(247, 249, 252);
            card.Margin  = new System.Windows.Forms.Padding(0, 0, 8, 6);
            card.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            // DevExpress ignores Appearance.BackColor unless UseBackColor is set, so without this
            // line the light card background would not show.
            card.Appearance.Options.UseBackColor = true;

            // The heading label is 28 pixels high, in bold 9pt, and drawn darker than the value so
            // it stands out.
            var lblHead = new DevExpress.XtraEditors.LabelControl
            {
                Text = heading,
                Dock = System.Windows.Forms.DockStyle.Top, AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal, Height = 28
            };
            lblHead.Appearance.Font      = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9f, System.Drawing.FontStyle.Bold);
            lblHead.Appearance.ForeColor = System.Drawing.Color.FromArgb(25, 51, 88);
            lblHead.Appearance.Options.UseFont = true;
            lblHead.Appearance.Options.UseForeColor = true;
            // HAlignment on TextOptions only applies while UseTextOptions is true; the same
            // pairing is repeated for the value label below.
            lblHead.Appearance.Options.UseTextOptions = true;
            lblHead.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            var lblVal = new DevExpress.XtraEditors.LabelControl
            {
                Text = toman,
                Dock = System.Windows.Forms.DockStyle.Top, AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal, Height = 20
            };
            lblVal.Appearance.Font      = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.1f, System.Drawing.FontStyle.Regular);
            lblVal.Appearance.ForeColor = System.Drawing.Color.FromArgb(102, 112, 128);
            lblVal.Appearance.Options.UseFont = true;
            lblVal.Appearance.Options.UseForeColor = true;
            lblVal.Appearance.Options.UseTextOptions = true;
            lblVal.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            // Top-dock: نخست مقدار (عدد)، سپس عنوان.
            card.Controls.Add(lblVal);
            // Both labels dock Top, and WinForms docks the most recently added control first, so
            // the heading is placed against the top edge and the value sits beneath it.
            card.Controls.Add(lblHead);
            return card;
        }

        /// <summary>
        /// Creates a 170x36 button in bold 8.8pt with the given background and foreground colours;
        /// each Use* flag is needed for its Appearance value to take effect.
        /// </summary>
        private DevExpress.XtraEditors.SimpleButton CreateActionButton(string text, System.Drawing.Color bg, System.Drawing.Color fg)
        {
            var b = new DevExpress.XtraEditors.SimpleButton
            {
                Text   = text,
                Width  = 170, Height = 36,
                Margin = new System.Windows.Forms.Padding(0, 0, 8, 8)
            };
            b.Appearance.Font      = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.8f, System.Drawing.FontStyle.Bold);
            b.Appearance.BackColor = bg;
            b.Appearance.ForeColor = fg;
            b.Appearance.Options.UseFont       = true;
            b.Appearance.Options.UseBackColor  = true;
            b.Appearance.Options.UseForeColor  = true;
            b.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;

            return b;
        }

        /// <summary>
        /// Returns the height a block of text needs when word-wrapped right to left at the given
        /// width, with a floor of 20 pixels.
        /// </summary>
        private static int MeasureTextHeight(string text, System.Drawing.Font font, int width)
        {
            // Blank or null text skips measuring and gets the 20-pixel minimum.
            if (string.IsNullOrWhiteSpace(text))
                return 20;

            // Widths below 120 are raised to 120, so very narrow columns are not measured as many
            // one-word lines; int.MaxValue leaves the height unbounded.
            var maxWidth = System.Math.Max(120, width);
            var size = System.Windows.Forms.TextRenderer.MeasureText(
                text,
                font,
                new System.Drawing.Size(maxWidth, int.MaxValue),
                System.Windows.Forms.TextFormatFlags.Right |
                System.Windows.Forms.TextFormatFlags.RightToLeft |
                System.Windows.Forms.TextFormatFlags.TextBoxControl |
                System.Windows.Forms.TextFormatFlags.WordBreak);

            // Adds 4 pixels of padding and keeps the 20-pixel floor; for example, text measured at
            // 30 pixels high returns 34, and a 12-pixel measurement returns 20.
            return System.Math.Max(20, size.Height + 4);
        }

        private static string TrimOrDefault(string name)
        {
            // Null or whitespace-only names are replaced by the empty marker string, and any other
            // name is returned trimmed.
            return string.IsNullOrWhiteSpace(name) ? Localization2.UiStrings.EmptyMarker() : name.Trim();
        }


        private static string FormatDecimalAmount(decimal v)
        {
            // Delegates to the shared grid decimal formatter, so amounts shown here match the
            // grid's formatting.
            return DaqiqGridDecimalFormatHelper.FormatValue(v);
        }

        private static string FormatDecimalValue(decimal v)
        {
            // Uses the same formatter as FormatDecimalAmount, so both produce identical text for
            // the same value.
            return DaqiqGridDecimalFormatHelper.FormatValue(v);
        }
        // ── Popup positioning: below the anchor, auto-flip if it would overflow the screen ──
        private void PositionPopupBelowControl(FrmInvoicePro.FlyoutPanel form, System.Windows.Forms.Control anchor)
        {
            // A missing or disposed popup, or a missing anchor, leaves the popup where it is.
            if (form == null || form.IsDisposed || anchor == null)
                return;

            // Converts the anchor's client origin to screen coordinates so that it can be compared
            // with the monitor's working area.
            var anchorBounds = new System.Drawing.Rectangle(anchor.PointToScreen(System.Drawing.Point.Empty), anchor.Size);
            var workingArea  = System.Windows.Forms.Screen.FromControl(anchor).WorkingArea;
            // By default the popup's right edge lines up with the anchor's right edge, with its
            // top 8 pixels below the anchor.
            var x = anchorBounds.Right - form.Width;
            var y = anchorBounds.Bottom + 8;
            // If the popup would come within 10 pixels of the working area's bottom, it is moved
            // above the anchor instead, with the same 8-pixel gap.
            if (y + form.Height > workingArea.Bottom - 10)
                y = anchorBounds.Top - form.Height - 8;
            // These four clamps keep a 10-pixel inset from every edge. For example, with an anchor
            // right edge at 100 and a popup 300 wide, x starts at -200 and is clamped to Left +
            // 10. The bottom clamp runs last, so for a popup taller than the area it decides the
            // final position.
            if (x < workingArea.Left  + 10) x = workingArea.Left + 10;
            if (x + form.Width > workingArea.Right - 10) x = workingArea.Right - form.Width - 10;
            if (y < workingArea.Top + 10) y = workingArea.Top + 10;
            if (y + form.Height > workingArea.Bottom - 10) y = workingArea.Bottom - form.Height - 10;
            form.Location = new System.Drawing.Point(x, y);
        }

        /// <summary>
        /// Places the popup against a grid cell using the same offsets and clamping as
        /// PositionPopupBelowControl; if the cell's bounds cannot be obtained, it uses the fallback
        /// point in grid-control coordinates.
        /// </summary>
        private void PositionPopupAtCell(FrmInvoicePro.FlyoutPanel form, GridView view, int rowHandle, GridColumn column, System.Drawing.Point fallback)
        {
            if (form == null || form.IsDisposed || view == null || view.GridControl == null)
                return;

            // With no column given, it tries the focused column first, then the item code column,
            // then the item display column.
            if (column == null)
                column = view.FocusedColumn ?? view.Columns[Localization2.UiStrings.ItemCodeField()] ?? view.Columns[Localization2.UiStrings.ItemDisplayField()];

            var cellBounds = System.Drawing.Rectangle.Empty;
            // Cell bounds come from the view's layout info. If the row is scrolled out of view,
            // the bounds are empty, or the lookup throws, cellBounds stays empty and the fallback
            // point is used.
            try
            {
                var viewInfo = view.GetViewInfo() as GridViewInfo;
                var cellInfo = viewInfo?.GetGridCellInfo(rowHandle, column);
                if (cellInfo != null && !cellInfo.Bounds.IsEmpty)
                    cellBounds = cellInfo.Bounds;
            }
            catch (Exception) { /* bounds unavailable — fall back to the anchor point */ }

            // Cell bounds are relative to the GridControl, so both the cell's location and the
            // fallback point are converted through the GridControl.
            var screenPoint = cellBounds.IsEmpty
                ? view.GridControl.PointToScreen(fallback == System.Drawing.Point.Empty ? System.Drawing.Point.Empty : fallback)
                : view.GridControl.PointToScreen(cellBounds.Location);
            // With no cell bounds, the anchor is a 1x1 rectangle at the fallback point, so the
            // popup's right edge lines up with that point.
            var anchorBounds = cellBounds.IsEmpty
                ? new System.Drawing.Rectangle(screenPoint, new System.Drawing.Size(1, 1))
                : new System.Drawing.Rectangle(screenPoint, cellBounds.Size);
            // Screen.FromPoint picks the monitor that contains the anchor, so on multi-monitor
            // setups the clamping uses that monitor's working area.
            var workingArea = System.Windows.Forms.Screen.FromPoint(screenPoint).WorkingArea;

            // Placement and clamping repeat PositionPopupBelowControl step for step: below the
            // cell, flipped above if needed, then kept 10 pixels inside every edge.
            var x = anchorBounds.Right - form.Width;
            var y = anchorBounds.Bottom + 8;
            if (y + form.Height > workingArea.Bottom - 10)
                y = anchorBounds.Top - form.Height - 8;
            if (x < workingArea.Left + 10) x = workingArea.Left + 10;
            if (x + form.Width > workingArea.Right - 10) x = workingArea.Right - form.Width - 10;
            if (y < workingArea.Top + 10) y = workingArea.Top + 10;
            if (y + form.Height > workingArea.Bottom - 10) y = workingArea.Bottom - form.Height - 10;
            form.Location = new System.Drawing.Point(x, y);
        }

        private bool HasUserInputSinceClean()
        {
            // True only when the sentinel's stamp for this form is strictly greater than the stamp
            // recorded by the last MarkClean, meaning user input has arrived since then.
            return RalveDor.AppForms.WpfNative.MelroliaUserInputSentinel.StampFor(this) > _cleanInputStamp;
        }

        private void MarkDirty()
        {
            // Changes made during initialisation or while an invoice is loading never mark the
            // form dirty.
            if (_init || _loadingInvoice)
                return;

            // Edits made in code, with no user input since the last clean point, are ignored, so
            // populating fields does not trigger an unsaved-changes prompt.
            if (!HasUserInputSinceClean())
                return;

            // هر تغییر کاربر نسخهٔ پیش‌نویس را بالا می‌برد.
            System.Threading.Interlocked.Increment(ref _draftVersion);

            // Once the form is dirty, later edits only increase the draft version; the title and
            // permissions are refreshed only when the form goes from clean to dirty.
            if (_state.IsDirty)
                return;

            _state.IsDirty = true;
            RefreshDirtyIndicator();

            // Permissions are reapplied on the UI thread because which actions are enabled can
            // depend on the dirty flag.
            InvokeOnUi(ApplyPermissions);
        }

        private void MarkClean()
        {
            _state.IsDirty = false;
            // Recording the current input stamp means the next MarkDirty needs new user input
            // before it takes effect.
            _cleanInputStamp = RalveDor.AppForms.WpfNative.MelroliaUserInputSentinel.StampFor(this);
            RefreshDirtyIndicator();
            InvokeOnUi(ApplyPermissions);
            // Volatile.Read pairs with the Interlocked.Increment in MarkDirty, so the recorded
            // saved version is the latest draft version at clean time.
            _draftLastSavedVersion = System.Threading.Volatile.Read(ref _draftVersion);
        }

        private void RefreshDirtyIndicator()
        {
            // The dirty marker appears in the form title, and RefreshFormTitle is always sent
            // through InvokeOnUi.
            InvokeOnUi(RefreshFormTitle);
        }

        private static string GetTypeLabel(int invoiceTypeId)
        {
            // Maps an invoice type id to its display label. The Purchase case returns
            // TaxInvoiceKeyword, and any id not listed gets the default label.
            switch (invoiceTypeId)
            {
                case InvoiceTypePolicy.Purchase: return Localization2.UiStrings.TaxInvoiceKeyword();
                case InvoiceTypePolicy.Sale: return Localization2.UiStrings.InvoiceType1Label();
                case InvoiceTypePolicy.PurchaseReturn: return Localization2.UiStrings.InvoiceType2Label();
                case InvoiceTypePolicy.SaleReturn: return Localization2.UiStrings.InvoiceType3Label();
                case InvoiceTypePolicy.OpeningGoods: return Localization2.UiStrings.InvoiceType4Label();
                case InvoiceTypePolicy.StockIssue: return Localization2.UiStrings.InvoiceType5Label();
                case InvoiceTypePolicy.ConsumablePurchase: return Localization2.UiStrings.InvoiceType6Label();
                case InvoiceTypePolicy.ServiceSale: return Localization2.UiStrings.InvoiceType7Label();
                default: return Localization2.UiStrings.DefaultInvoiceTypeLabel();
            }
        }

        private void CloseForm()
        {
            // If there are unsaved changes, the user must confirm. Declining returns without
            // closing, and drafts are kept.
            if (_state.IsDirty)
            {
                if (ShowDiscardDialog(Messages.MessageTexts.UnsavedChangesTitle(), BuildDiscardMessage() + Environment.NewLine + Messages.MessageTexts.DiscardOnClosePrompt(), Localization2.UiStrings.CloseWithoutSavingText()))
                {
                    DeleteAllDrafts();
                    // The flag is set before Close so that it is already true while the form's
                    // closing logic runs for this close.
                    _closeDiscardConfirmed = true;
                    Close();
                }
                return;
            }
            // A clean form deletes its drafts and closes without asking.
            DeleteAllDrafts();
            Close();
        }

        private string BuildDiscardMessage()
        {
            string typeName = GetTypeLabel(GetCurrentTypeId());
            // Counts only rows that are neither Deleted nor Detached; for example, three live rows
            // and one deleted row give a count of 3.
            int lineCount = 0;
            var lines = Lines;
            if (lines != null)
                foreach (DataRow row in lines.Rows)
                    if (row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached)
                        lineCount++;
            string visitorName = (txtAccName?.Text ?? string.Empty).Trim();
            // The account name is wrapped in its prefix and suffix only when it is not blank;
            // otherwise it adds nothing to the message.
            string vn = string.IsNullOrWhiteSpace(visitorName) ? string.Empty : (Messages.MessageTexts.AccountNamePrefix() + visitorName + Localization2.UiStrings.AccountNameSuffix());
            // An invoice with no live lines gets the empty-invoice wording instead of the
            // formatted line summary.
            if (lineCount <= 0)
                return Localization2.UiStrings.EmptyInvoicePrefix() + typeName + vn + Messages.MessageTexts.EmptyInvoiceSuffix();
            return string.Format(Messages.MessageTexts.InvoiceLinesSummaryFormat(), typeName, lineCount, vn);
        }

        private void ApplyButtonTooltips()
        {
            try
            {
                if (btnSave != null && !btnSave.IsDisposed)
                {
                    // The save button caption takes two lines, with the shortcut hint under the
                    // caption.
                    btnSave.Text = Localization2.UiStrings.SaveButtonCaption() + Environment.NewLine + Messages.MessageTexts.SaveShortcutHint();
                    btnSave.ToolTip = Messages.MessageTexts.SaveTooltip();
                }
                // Each control is skipped if it is null or already disposed, so this can run
                // during teardown.
                if (btnNew != null && !btnNew.IsDisposed) btnNew.ToolTip = Messages.MessageTexts.NewTooltip();
                if (btnDelete != null && !btnDelete.IsDisposed) btnDelete.ToolTip = Messages.MessageTexts.DeleteTooltip();
                if (chkPrint != null && !chkPrint.IsDisposed) chkPrint.ToolTip = Messages.MessageTexts.PrintAfterSaveTooltip();
                if (txtItem != null && !txtItem.IsDisposed) txtItem.ToolTip = Messages.MessageTexts.ItemSearchTooltip();

                // The empty-grid painter is attached here too, so every call to
                // ApplyButtonTooltips also (re)attaches it.
                AttachEmptyGridDrawHandler();
            }
            catch (System.ObjectDisposedException) { }
            catch (System.InvalidOperationException) { }
        }

        private void ShowEditorDeferred(System.Windows.Forms.Control editor)
        {
            // Focus is requested through InvokeOnUi rather than called directly; a null editor
            // makes the queued call do nothing.
            InvokeOnUi(() => editor?.Focus());
        }

        private void AttachEmptyGridDrawHandler()
        {
            var view = InvoiceView;
            if (view == null)
                return;

            // Removing the handler before adding it keeps a single subscription however many times
            // this method runs.
            view.CustomDrawEmptyForeground -= DrawEmptyGridMessage;
            view.CustomDrawEmptyForeground += DrawEmptyGridMessage;
        }

        private void DrawEmptyGridMessage(object sender, CustomDrawEventArgs e)
        {
            // Only a GridView with no rows is custom-drawn; in every other case the default
            // painting is left alone.
            if (!(sender is GridView view) || view.RowCount > 0)
                return;

            using (var titleFont = new Font(Localization2.UiStrings.DefaultFontFamily(), 12f, FontStyle.Bold))
            using (var hintFont = new Font(Localization2.UiStrings.DefaultFontFamily(), 9.5f))
            using (var titleBrush = new SolidBrush(Color.FromArgb(120, 120, 120)))
            using (var hintBrush = new SolidBrush(Color.FromArgb(150, 150, 150)))
            {
                var format = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Near,
                    FormatFlags = StringFormatFlags.DirectionRightToLeft
                };

                var bounds = e.Bounds;
                // The title is placed one third of the way down the empty area in a 30-pixel band;
                // the hint follows 4 pixels below in a 56-pixel band, both centred right to left.
                var titleRect = new RectangleF(bounds.X, bounds.Y + bounds.Height / 3f, bounds.Width, 30);
                var hintRect = new RectangleF(bounds.X, titleRect.Bottom + 4, bounds.Width, 56);
                e.Graphics.DrawString(Messages.MessageTexts.EmptyInvoiceTitle(), titleFont, titleBrush, titleRect, format);
                e.Graphics.DrawString(Messages.MessageTexts.AddItemHint(), hintFont, hintBrush, hintRect, format);
            }

            // Marking the event handled stops the grid from painting its own empty-area content
            // over the message.
            e.Handled = true;
        }

        private void FocusRowOnUi(DataRow row)
        {
            // The lookup runs through InvokeOnUi, so this can be called from code that is not on
            // the UI thread.
            InvokeOnUi(() =>
            {
                var view = InvoiceView;
                if (view == null || row == null || row.Table == null)
                    return;

                // The DataTable index is turned into a view row handle, which allows for sorting
                // and grouping. A row not in the table gives index -1, and a negative handle
                // leaves focus unchanged.
                int rowHandle = view.GetRowHandle(row.Table.Rows.IndexOf(row));
                if (rowHandle >= 0)
                    view.FocusedRowHandle = rowHandle;
            });
        }

        private bool ConfirmDiscardChanges()
        {
            // A clean form allows discarding without showing a dialog.
            if (!_state.IsDirty)
                return true;

            // Unlike CloseForm, this only asks the user; it neither deletes drafts nor closes the
            // form.
            return ShowDiscardDialog(Messages.MessageTexts.UnsavedChangesTitle(), BuildDiscardMessage() + Environment.NewLine + Messages.MessageTexts.DiscardPrompt(), Messages.MessageTexts.DiscardButtonText());
        }

        // ──────────────────── بارگذاری داده‌های اولیه ────────────────────

        private void LoadInvoiceState()
        {
            try
            {
                // The previous-balance box and the print check box are set from application
                // settings before the price-tier steps run.
                boxPrevBalance.Visible = global::App.AppSettings2.Default.ShowPrevBalanceInInvoice;
                chkPrint.Checked = global::App.AppSettings2.Default.InvPrintChecked;
                ApplyShareWhatsAppState();
                RestoreQuickCashState();
                // The price-tier lookup is bound before the effective and current tiers are read,
                // because those reads depend on it.
                BindPriceTierLookup();
                _globalDefaultTier = GetEffectiveTier();
                _currentTier = GetPriceTier();
                // Lines are recalculated only when no live line exists, including when Lines is
                // null (the null result becomes false and is negated), so lines already loaded
                // keep their values.
                if (!(Lines?.Rows.Cast<DataRow>().Any(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached) ?? false))
                    RecalculateLines();
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining steps; it is logged as a Business error, and the
                // user is shown a fallback status message instead of an exception.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Business, Messages.MessageTexts.LoadStateErrorMessage(), Localization2.UiStrings.InvoiceFormSourceName(), null, Messages.MessageTexts.LoadStateErrorDetail(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                ShowInfoMessage(Messages.MessageTexts.LoadStateFallbackStatus());
            }
        }

        private void EnsureNetAmountColumn()
        {
            var dt = Lines;
            if (dt == null) return;
            // Adds the net-amount column as decimal if it is missing, so the loop below can always
            // read and write it.
            if (!dt.Columns.Contains(Localization2.UiStrings.NetAmountField()))
                dt.Columns.Add(Localization2.UiStrings.NetAmountField(), typeof(decimal));
            foreach (DataRow row in dt.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;
                decimal raw = default;
                // A read that throws is treated as 0, so that row is backfilled instead of
                // aborting the loop.
                try { raw = DaqiqDecimalPrecision.ToDecimalOrZero(row[Localization2.UiStrings.NetAmountField()]); } catch (Exception) { raw = default; }
                // Net amounts of zero or below are replaced with the line amount; for example, a
                // net of 0 with a line amount of 250000 becomes 250000, while a positive net is
                // kept.
                if (raw <= 0M)
                    row[Localization2.UiStrings.NetAmountField()] = DaqiqDecimalPrecision.ToDecimalOrZero(SafeConvert.ToDecimal(row[Localization2.UiStrings.LineAmountField()]));
            }
        }

        private void LogInvoiceAction(string actionType, string customMessage = "")
        {
            try
            {
                // Nothing is logged until the form is ready for interaction.
                if (!IsReadyForInteraction()) return;

                // Header changes are logged only if change auditing is allowed.
                if (actionType == Localization2.UiStrings.HeaderActionKey() && !CanAuditChanges()) return;

                // Delete, line and line-change actions need edit auditing or the new-invoice line
                // logging flag. Delete is checked again below and needs edit auditing whatever the
                // flag is.
                if (actionType == Localization2.UiStrings.DeleteActionKey() || actionType == Localization2.UiStrings.LineActionKey() || actionType == Localization2.UiStrings.LineChangeActionKey())
                {
                    if (!CanAuditEdit() && !_auditLogLinesInNewInvoice) return;
                }

                if (actionType == Localization2.UiStrings.DeleteActionKey() && !CanAuditEdit()) return;

                // A save is not logged when all of these hold: pay type 0, no header discount, a
                // type text without the processing keyword, and no checked lines.
                if (actionType == Localization2.UiStrings.SaveActionKey() && 
                    _payTypeId == 0 && !(_hdrDiscount > 0M) && 
                    !(LkpType?.Text ?? Localization2.UiStrings.EmptyValueText()).Contains(Localization2.UiStrings.ProcessingTypeKeyword()) && 
                    CountCheckedLines(Lines) <= 0) 
                    return;

                string processName = LkpType?.Text ?? Localization2.UiStrings.EmptyValueText();
                string payTypeName = GetPayTypeLabel(_payTypeId);
                string accName = (txtAccName?.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                // If the free-text account name is blank, the account lookup's text is used
                // instead.
                if (string.IsNullOrWhiteSpace(accName))
                    accName = accountLookup?.Text ?? Localization2.UiStrings.EmptyValueText();
                string store = LkpStore?.Text ?? Localization2.UiStrings.EmptyValueText();
                string costCenter = LkpCostCenter?.Text ?? Localization2.UiStrings.EmptyValueText();
                int lineCount = 0;
                decimal totalAmount = 0;
                if (Lines != null)
                {
                    // Counts non-deleted rows and adds up their Total field; the header discount,
                    // expenses, additions, net, paid and remaining come from header fields.
                    foreach (DataRow row in Lines.Rows)
                    {
                        if (row.RowState != DataRowState.Deleted)
                        {
                            lineCount++;
                            totalAmount += SafeConvert.ToDecimal(row[Localization2.UiStrings.TotalField()]);
                        }
                    }
                    // Besides building the message, these two calls run column preparation and
                    // currency defaults on Lines as part of every logged action.
                    PrepareTableColumns(Lines);
                    ApplyCurrencyDefaultsToRows(Lines);
                }
                // The invoice number comes from the text box, or from the loaded invoice's code if
                // the text box is missing.
                var invoiceNum = (txtInvoiceNo?.Text ?? xInvoice?.InvoiceCode ?? Localization2.UiStrings.EmptyValueText()).Trim();
                var invoiceRef = (xInvoice?.InvoiceRef ?? 0L).ToString();
                // The id comes from the loaded invoice if there is one, otherwise from
                // _currentInvoiceId.
                var invoiceId  = (xInvoice?.InvoiceID   ?? _currentInvoiceId).ToString();
                string basicInfo = Messages.MessageTexts.LogTypeLabel() + processName + Messages.MessageTexts.LogInvoiceNoLabel() + invoiceNum + Messages.MessageTexts.LogInvoiceIdLabel() + invoiceId + Messages.MessageTexts.LogInvoiceRefLabel() + invoiceRef + Localization2.UiStrings.LogSeparator() + string.Format(Messages.MessageTexts.LogDateFormat(), SafeConvert.ToDateTime(deDate.EditValue)) + Messages.MessageTexts.LogAccountLabel() + accName + Messages.MessageTexts.LogPayTypeLabel() + payTypeName + Messages.MessageTexts.LogStoreLabel() + store + Messages.MessageTexts.LogCostCenterLabel() + costCenter + Localization2.UiStrings.LogSeparator() + string.Format(Messages.MessageTexts.LogLineCountFormat(), lineCount) + Messages.MessageTexts.LogTotalLabel() + DaqiqMoneyPrint.FormatBase(totalAmount) + Messages.MessageTexts.LogDiscountLabel() + DaqiqMoneyPrint.FormatBase(_hdrDiscount) + Messages.MessageTexts.LogExpensesLabel() + DaqiqMoneyPrint.FormatBase(_hdrExpenses) + Messages.MessageTexts.LogAdditionsLabel() + DaqiqMoneyPrint.FormatBase(_hdrAdditions) + Messages.MessageTexts.LogNetLabel() + DaqiqMoneyPrint.FormatBase(_hdrNet) + Messages.MessageTexts.LogPaidLabel() + DaqiqMoneyPrint.FormatBase(_hdrPaid) + Messages.MessageTexts.LogRemainingLabel() + DaqiqMoneyPrint.FormatBase(_hdrRemaining);
                if (!string.IsNullOrWhiteSpace(customMessage))
                    basicInfo += Localization2.UiStrings.LogNoteSeparator() + customMessage;

                string actionTitle;
                // Each known action key maps to its own title; any other key gets the generic
                // title.
                if (actionType == Localization2.UiStrings.SaveActionKey()) actionTitle = Messages.MessageTexts.SaveActionTitle();
                else if (actionType == Localization2.UiStrings.HeaderActionKey()) actionTitle = Messages.MessageTexts.HeaderActionTitle();
                else if (actionType == Localization2.UiStrings.PrintActionKey()) actionTitle = Localization2.UiStrings.PrintActionTitle();
                else if (actionType == Localization2.UiStrings.DeleteActionKey()) actionTitle = Messages.MessageTexts.DeleteActionTitle();
                else if (actionType == Localization2.UiStrings.LineActionKey()) actionTitle = Messages.MessageTexts.LineActionTitle();
                else if (actionType == Localization2.UiStrings.LineChangeActionKey()) actionTitle = Messages.MessageTexts.LineChangeActionTitle();
                else actionTitle = Messages.MessageTexts.GenericActionTitle();
                // Logged at Level1_Critical against the invoice entity, using the invoice id as
                // the record key and the invoice reference when the id text is blank.
                xClsMain.LogAction(actionTitle, basicInfo, SystemRecord.RecordLevel.Level1_Critical, actionType, Localization2.UiStrings.InvoiceEntityName(), !string.IsNullOrWhiteSpace(invoiceId) ? invoiceId : invoiceRef);
            }
            catch (Exception ex)
            {
                // Logging failures are recorded under the Security category and not rethrown, so a
                // failed audit write never interrupts the action.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Security, Messages.MessageTexts.AuditLogErrorMessage(), Localization2.UiStrings.InvoiceFormSourceName(), null, Messages.MessageTexts.AuditLogErrorDetail(), null, Localization2.UiStrings.InvoiceEntityName(), null, RalveDor.Models.DaqiqErrorSeverity.Error);
            }
        }

        private string BuildRowSummary(DataRow row)
        {
            // A null row gives the empty value text instead of throwing.
            if (row == null) return Localization2.UiStrings.EmptyValueText();
            try
            {
                // Each field is read only if its column exists; a missing column gives the empty
                // value text for text fields, 0 for numbers, and false for the gift flag.
                var itemCode = row.Table.Columns.Contains(Localization2.UiStrings.ItemCodeField())    ? row[Localization2.UiStrings.ItemCodeField()]?.ToString()    ?? Localization2.UiStrings.EmptyValueText() : Localization2.UiStrings.EmptyValueText();
                var itemDisplay = row.Table.Columns.Contains(Localization2.UiStrings.ItemDisplayField()) ? row[Localization2.UiStrings.ItemDisplayField()]?.ToString() ?? Localization2.UiStrings.EmptyValueText() : Localization2.UiStrings.EmptyValueText();
                var itemName = row.Table.Columns.Contains(Localization2.UiStrings.ItemNameField())    ? row[Localization2.UiStrings.ItemNameField()]?.ToString()    ?? Localization2.UiStrings.EmptyValueText() : Localization2.UiStrings.EmptyValueText();
                int unitId     = row.Table.Columns.Contains(Localization2.UiStrings.UnitIdField())   ? SafeConvert.ToInt(row[Localization2.UiStrings.UnitIdField()])      : 0;
                int storeId    = row.Table.Columns.Contains(Localization2.UiStrings.StoreIdField())  ? SafeConvert.ToInt(row[Localization2.UiStrings.StoreIdField()])     : 0;
                decimal qty    = row.Table.Columns.Contains(Localization2.UiStrings.QuantityField()) ? SafeConvert.ToDecimal(row[Localization2.UiStrings.QuantityField()]) : 0;
                decimal price  = row.Table.Columns.Contains(Localization2.UiStrings.PriceField())    ? SafeConvert.ToDecimal(row[Localization2.UiStrings.PriceField()])    : 0;
                decimal disc   = row.Table.Columns.Contains(Localization2.UiStrings.DiscountField()) ? SafeConvert.ToDecimal(row[Localization2.UiStrings.DiscountField()]) : 0;
                decimal total  = row.Table.Columns.Contains(Localization2.UiStrings.TotalField())    ? SafeConvert.ToDecimal(row[Localization2.UiStrings.TotalField()])    : 0;
                decimal amt    = row.Table.Columns.Contains(Localization2.UiStrings.LineAmountField()) ? SafeConvert.ToDecimal(row[Localization2.UiStrings.LineAmountField()]) : 0;
                bool isGift    = row.Table.Columns.Contains(Localization2.UiStrings.IsGiftField()) && SafeConvert.ToBoolean(row[Localization2.UiStrings.IsGiftField()]);

                return string.Format(Messages.MessageTexts.RowSummaryFormat(), itemCode, itemDisplay, unitId, storeId, itemName) +
                       string.Format(Messages.MessageTexts.RowAmountsFormat(), qty, price, disc, total, amt, isGift ? Localization2.UiStrings.YesText() : Localization2.UiStrings.NoText());
            }
            catch (Exception)
            {
                // Any conversion or access error produces the fixed error summary rather than an
                // exception.
                return Messages.MessageTexts.RowSummaryError();
            }
        }

        /// <summary>
        /// Pay types 1 and 2 need an account; CheckCreditSale switches to 2 after an account is
        /// picked.
        /// </summary>
        private bool IsAccountRequiredType(int payTypeId) => payTypeId == 1 || payTypeId == 2;

        private bool ValidateCashAccount(int payTypeId)
        {
            // Pay types that need no account, and adjustment invoice types, always pass.
            if (!IsAccountRequiredType(payTypeId)) return true;
            
            int pt = GetCurrentTypeId();
            if (IsAdjustmentInvoiceType(pt)) return true;

            int accId = SafeConvert.ToInt(accountLookup.EditValue);
            // Sales and service sales may not use the configured cash-customer account, and
            // purchases and consumable purchases may not use the cash-supplier account. A
            // configured id of 0 or less turns the check off.
            if ((pt == InvoiceTypePolicy.Sale || pt == InvoiceTypePolicy.ServiceSale) && CashCustomerAccountId > 0 && accId == CashCustomerAccountId)
            {
                ShowWarningMessage(Messages.MessageTexts.CashCustomerNotAllowed());
                return false;
            }
            if ((pt == InvoiceTypePolicy.Purchase || pt == InvoiceTypePolicy.ConsumablePurchase) && CashSupplierAccountId > 0 && accId == CashSupplierAccountId)
            {
                ShowWarningMessage(Messages.MessageTexts.CashSupplierNotAllowed());
                return false;
            }
            return true;
        }

        private bool IsCashPartyAccount()
        {
            // Uses the same cash-account rules as ValidateCashAccount but only returns the result,
            // without showing a warning; adjustment types and an unset account give false.
            int pt = GetCurrentTypeId();
            if (IsAdjustmentInvoiceType(pt)) return false;

            int accId = SafeConvert.ToInt(accountLookup.EditValue);
            if (accId <= 0) return false;

            if ((pt == InvoiceTypePolicy.Sale || pt == InvoiceTypePolicy.ServiceSale) && CashCustomerAccountId > 0 && accId == CashCustomerAccountId)
                return true;

            if ((pt == InvoiceTypePolicy.Purchase || pt == InvoiceTypePolicy.ConsumablePurchase) && CashSupplierAccountId > 0 && accId == CashSupplierAccountId)
                return true;

            return false;
        }

        private bool CheckCreditSale(ref int payType, ref decimal fixedPaid, ref decimal balancedLast, decimal net)
        {
            int pt = GetCurrentTypeId();

            // Only purchase, sale, consumable-purchase and service-sale invoices with pay type 0,
            // nothing fixed as paid and a positive net go through the credit checks; anything else
            // passes and the ref values are left unchanged.
            if (!(pt == InvoiceTypePolicy.Purchase || pt == InvoiceTypePolicy.Sale || pt == InvoiceTypePolicy.ConsumablePurchase || pt == InvoiceTypePolicy.ServiceSale) || payType != 0 || fixedPaid > 0 || net <= 0)
                return true;

            // With no permission record loaded, the credit permission check is skipped.
            if (_permissionRecord != null && !_permissionRecord.CanSellCredit)
            {
                ShowWarningMessage(Messages.MessageTexts.CreditSaleNotPermitted());
                return false;
            }

            int accId = SafeConvert.ToInt(accountLookup.EditValue);
            bool isCashCust = (pt == InvoiceTypePolicy.Sale || pt == InvoiceTypePolicy.ServiceSale) && CashCustomerAccountId > 0 && accId == CashCustomerAccountId;
            bool isCashSup = (pt == InvoiceTypePolicy.Purchase || pt == InvoiceTypePolicy.ConsumablePurchase) && CashSupplierAccountId > 0 && accId == CashSupplierAccountId;

            // A credit invoice cannot be issued to the cash customer or cash supplier account,
            // because credit needs a real party to carry the balance.
            if (isCashCust || isCashSup)
            {
                ShowWarningMessage(Messages.MessageTexts.CashAccountCreditNotAllowed());
                return false;
            }
            // The user must confirm the credit sale; cancelling shows a warning and stops the
            // save.
            if (!RalveDor.AppForms.WpfNative.DaqiqDialogs.Confirm(this, Messages.MessageTexts.CreditSaleConfirmTitle(), Messages.MessageTexts.CreditSaleConfirmMessage() + Environment.NewLine + Messages.MessageTexts.CreditSaleConfirmHint(), Messages.MessageTexts.CreditSaleConfirmYes(), Messages.MessageTexts.CreditSaleConfirmNo(), false, false))
            {
                ShowWarningMessage(Messages.MessageTexts.CreditSaleCancelled());
                return false;
            }
            // The account lookup table is reloaded from the lookup cache if it is null or empty,
            // so the picker always has rows to show.
            if (xAccount.Dt_Get_LkpAcc == null || xAccount.Dt_Get_LkpAcc.Rows.Count == 0)
                xAccount.Dt_Get_LkpAcc = DaqiqLookupCacheService.GetInvoiceAccounts(false);
            string accType = (pt == InvoiceTypePolicy.Purchase || pt == InvoiceTypePolicy.ConsumablePurchase) ? Messages.MessageTexts.SupplierAccountType() : Messages.MessageTexts.CustomerAccountType();
            // Purchases offer supplier accounts and the other types offer customer accounts; the
            // current account is preselected when its id is positive.
            var picked = FrmInvoiceAccountPickerPopup.Pick(this, xAccount.Dt_Get_LkpAcc, accType, Messages.MessageTexts.SelectAccountTitle(), SafeConvert.ToInt(accountLookup.EditValue) > 0 ? SafeConvert.ToInt(accountLookup.EditValue) : new int?(), pt);
            // Closing the picker, or picking an id of 0 or less, returns false without a further
            // warning.
            if (picked == null || picked.AccountID <= 0)
                return false;
            accountLookup.EditValue = picked.AccountID;
            txtAccName.Text = picked.AccountName ?? string.Empty;
            txtPhone.Text   = picked.Phone ?? string.Empty;
            txtAddress.Text = picked.Address ?? string.Empty;
            // On success the invoice becomes pay type 2 with nothing paid, and the whole net
            // carries as balance; for example, a net of 1,000,000 gives a balancedLast of
            // 1,000,000.
            payType = 2;
            fixedPaid = 0M;
            balancedLast = net;
            return true;
        }

        private static int CountCheckedLines(DataTable lines)
        {
            // Returns 0 when the table is null or has no checked-flag column.
            if (lines == null || !lines.Columns.Contains(Messages.MessageTexts.CheckedFlagColumn())) return 0;
            int count = 0;
            foreach (DataRow row in lines.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                object v = row[Messages.MessageTexts.CheckedFlagColumn()];
                // Deleted rows and null or DBNull flags are skipped; any other value counts if
                // Convert.ToBoolean returns true.
                if (v != null && v != DBNull.Value && Convert.ToBoolean(v)) count++;
            }
            return count;
        }
        private string GetDraftKey()
        {
            // An invoice being edited with a positive id gets its own per-invoice key; every other
            // case shares DraftKeyNew.
            if (_isEditMode && _currentInvoiceId > 0)
                return GetDraftKey((long)_currentInvoiceId);
            return DraftKeyNew;
        }

        private string GetDraftStorageKey()
        {
            // The storage key is the draft key plus a fixed suffix, so it changes whenever the
            // draft key changes.
            return GetDraftKey() + Messages.MessageTexts.DraftStorageSuffix();
        }

        private string BuildDraftKey(bool clearedFlag, long invoiceId)
        {
            // When clearedFlag is true, the key names the invoice id; when it is false, the
            // new-invoice segment is used and invoiceId is ignored. Both end with the separator
            // and the form key.
            string target = clearedFlag ? Messages.MessageTexts.DraftInvoicePrefix() + invoiceId.ToString() : Messages.MessageTexts.DraftNewInvoiceSegment();
            return Messages.MessageTexts.DraftKeyPrefix() + target + Localization2.UiStrings.DraftKeySeparator() + ComputeFormKey();
        }
    }
}
