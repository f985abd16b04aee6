/*
 * Builds the text and controls for the invoice form's side panels. These are a multi-line batch
 * and expiry summary for an item row, account note lines, a details flyout and an account flyout
 * with profile, last-transaction and action sections. Null-tolerant cell readers feed the text
 * builders, which collect lines in a list and join the non-blank ones with newlines. Account data
 * flows from LoadAccountSummary, which runs an account query, GetAccountBalance and a
 * last-transaction query, into an AccountInfo object. Showing, closing and reloading the account
 * card all pass a delegate to InvokeOnUi.
 */
using RalveDor.AppClasses.SystemTools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraEditors;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, RalveDor.Classes.IDaqiqGridLayoutOwner
    {
        /// <summary>قراءة رقم صحيح من DataRow بأمان</summary>
        private static int ReadIntCell(DataRow row, string col)
        {
            // Returns 0 when the row is null, has no table, lacks the column or holds DBNull; any
            // other value is handed to SafeConvert.ToInt.
            if (row == null || row.Table == null || !row.Table.Columns.Contains(col) ||
                row[col] == DBNull.Value)
                return 0;
            return SafeConvert.ToInt(row[col]);
        }

        /// <summary>
        /// Builds a multi-line text about an item row: serial flag, awQ text, two expiry dates, a
        /// status, days to expiry and, when storeId is positive, batch stock in that store. Returns
        /// an empty string when the feature check fails, the row or its table is missing, itemId is
        /// not positive, or none of the four source columns carries a value.
        /// </summary>
        private string BuildBatchSummary(DataRow row, int storeId, int itemId)
        {
            // The whole summary is suppressed when IsExpiryBatchesVisible returns false, before
            // the row is touched.
            if (!DaqiqBusinessTypeService.IsExpiryBatchesVisible())
                return string.Empty;
            if (row == null || row.Table == null || itemId <= 0)
                return string.Empty;

            // Each flag needs the column to exist and hold a value. The awQ column counts only
            // when its text is non-blank, and the two date columns only when they are not DBNull.
            bool hasSerial = row.Table.Columns.Contains(Localization2.UiStrings.HHS()) && SafeConvert.ToBoolean(row[Localization2.UiStrings.HHS()]);
            bool hasBarcode = row.Table.Columns.Contains(Localization2.UiStrings.awQ()) &&
                              !string.IsNullOrWhiteSpace(Convert.ToString(row[Localization2.UiStrings.awQ()]));
            bool hasOpenExpiry = row.Table.Columns.Contains(Localization2.UiStrings.cvk()) && row[Localization2.UiStrings.cvk()] != DBNull.Value;
            bool hasOfferExpiry = row.Table.Columns.Contains(Localization2.UiStrings.cvL()) && row[Localization2.UiStrings.cvL()] != DBNull.Value;
            if (!hasSerial && !hasBarcode && !hasOpenExpiry && !hasOfferExpiry)
                return string.Empty;

            List<string> parts = new List<string>();
            // If this text comes back blank, the line below substitutes MessageTexts.qd() for it.
            string invoiceOrBatch = GetTextCell(row, Localization2.UiStrings.awQ(), Localization2.UiStrings.EmptyValueText());
            DateTime? openExpiry = GetDateCell(row, Localization2.UiStrings.cvk());
            DateTime? offerExpiry = GetDateCell(row, Localization2.UiStrings.cvL());
            // Warning window in days for the near-expiry checks. A missing column gives 30, and a
            // stored zero or negative value is replaced with 30 on the next line, so a stored 0
            // behaves like 30.
            int expiryWarnDays = GetIntCell(row, Localization2.UiStrings.cvl(), 30);
            if (expiryWarnDays <= 0) expiryWarnDays = 30;

            // These four lines are added whenever the early checks pass, even if their values are
            // empty. FormatDateText supplies the empty marker for a null date.
            parts.Add(Messages.MessageTexts.qC() + (hasSerial ? Messages.MessageTexts.qD() : Messages.MessageTexts.qc()));
            parts.Add(Localization2.UiStrings.ifi() + (string.IsNullOrWhiteSpace(invoiceOrBatch) ? Messages.MessageTexts.qd() : invoiceOrBatch));
            parts.Add(Messages.MessageTexts.qE() + FormatDateText(openExpiry));
            parts.Add(Messages.MessageTexts.qe() + FormatDateText(offerExpiry));

            // A status stored in the HkU column wins. Only a blank one is derived. With 30 warn
            // days, an offer expiry 10 days ahead is not past and 10 <= 30, so cvq() is used; 45
            // days ahead gives cvr(). A serial item with no offer expiry gets HLv(). With neither
            // a serial flag nor an offer expiry, no status line is added.
            string defaultStatus = GetTextCell(row, Localization2.UiStrings.HkU(), Localization2.UiStrings.EmptyValueText());
            if (string.IsNullOrWhiteSpace(defaultStatus))
            {
                if (hasSerial && !offerExpiry.HasValue) defaultStatus = Localization2.UiStrings.HLv();
                else if (offerExpiry.HasValue && offerExpiry.Value.Date < DateTime.Today) defaultStatus = Localization2.UiStrings.cvR();
                else if (offerExpiry.HasValue && offerExpiry.Value.Date <= DateTime.Today.AddDays(expiryWarnDays)) defaultStatus = Localization2.UiStrings.cvq();
                else if (offerExpiry.HasValue) defaultStatus = Localization2.UiStrings.cvr();
            }
            if (!string.IsNullOrWhiteSpace(defaultStatus)) parts.Add(Localization2.UiStrings.LP() + defaultStatus);

            if (offerExpiry.HasValue)
            {
                // Compares dates only, so the time of day plays no part. An expiry 3 days ago
                // gives daysLeft -3, printed as 3 after qF(). Values from 0 up to the warn window
                // use qf(), and anything later gets the fixed qG() line.
                int daysLeft = (offerExpiry.Value.Date - DateTime.Today).Days;
                if (daysLeft < 0) parts.Add(Messages.MessageTexts.qF() + Math.Abs(daysLeft).ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.Fnh());
                else if (daysLeft <= expiryWarnDays) parts.Add(Messages.MessageTexts.qf() + daysLeft.ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.Fnh());
                else parts.Add(Messages.MessageTexts.qG());
            }

            if (storeId > 0)
            {
                // Batches are loaded from the resolver on every call, with true as the third
                // argument. A null or empty table adds the qI() line instead of the stock totals.
                DataTable batches = _invoiceBehaviorResolver.LoadAvailableBatches(itemId, storeId, true);
                if (batches != null && batches.Rows.Count > 0)
                {
                    decimal paid = 0;
                    decimal bonus = 0;
                    DateTime? nearest = null;
                    string nearestBatch = string.Empty;
                    // Rows with zero or negative quantity, or with no CmE column, are skipped. A
                    // true gZW flag counts the quantity as bonus, and anything else counts as
                    // paid. Only paid batches compete for the nearest expiry, and a strictly
                    // earlier date is needed to replace the current one, so on a tie the first
                    // batch seen is kept. With paid batches expiring in 40 and 10 days and a bonus
                    // batch expiring in 5, the 10-day batch is chosen.
                    foreach (DataRow batch in batches.Rows)
                    {
                        decimal qty = batch.Table.Columns.Contains(Localization2.UiStrings.CmE()) ? SafeConvert.ToDecimal(batch[Localization2.UiStrings.CmE()]) : 0m;
                        if (qty <= 0) continue;
                        bool isOffer = batch.Table.Columns.Contains(Localization2.UiStrings.gZW()) && SafeConvert.ToBoolean(batch[Localization2.UiStrings.gZW()]);
                        DateTime? expiry = batch.Table.Columns.Contains(Localization2.UiStrings.cvL()) && batch[Localization2.UiStrings.cvL()] != DBNull.Value
                            ? Convert.ToDateTime(batch[Localization2.UiStrings.cvL()]).Date
                            : (DateTime?)null;
                        if (isOffer)
                        {
                            bonus += qty;
                        }
                        else
                        {
                            paid += qty;
                            if (expiry.HasValue && (!nearest.HasValue || expiry.Value.Date < nearest.Value.Date))
                            {
                                nearest = expiry.Value.Date;
                                // The batch's awQ text is kept together with its date for the
                                // nearest-expiry line.
                                nearestBatch = Convert.ToString(batch[Localization2.UiStrings.awQ()]) ?? string.Empty;
                            }
                        }
                    }

                    // Once batches exist, the paid total is printed even when every row was
                    // skipped and it is 0. The bonus line appears only when bonus is positive, and
                    // the nearest line only when some paid batch had an expiry date.
                    parts.Add(Messages.MessageTexts.qg() + FormatDecimalValue(paid));
                    if (bonus > 0) parts.Add(Messages.MessageTexts.qH() + FormatDecimalValue(bonus));
                    if (nearest.HasValue) parts.Add(Messages.MessageTexts.qh() + TrimOrDefault(nearestBatch) + Localization2.UiStrings.qK() + FormatDateText(nearest));
                }
                else
                {
                    parts.Add(Messages.MessageTexts.qI());
                }
            }

            // Blank entries are dropped before joining, so no empty lines appear between parts.
            return string.Join(Environment.NewLine, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// Collects note lines from the row. AppendNonEmptyPart receives the shared
        /// DetailsBuildState by ref, so the parts it appends go into the same list that is joined
        /// at the end.
        /// </summary>
        private string BuildAccountNotes(DataRow row, int storeId, int itemId)
        {
            DetailsBuildState state = default(DetailsBuildState);
            state.row = row;
            state.parts = new List<string>();
            AppendNonEmptyPart(Localization2.UiStrings.bwF(), Localization2.UiStrings.My(), ref state);
            AppendNonEmptyPart(Localization2.UiStrings.fgg(), Localization2.UiStrings.fkG(), ref state);
            AppendNonEmptyPart(Localization2.UiStrings.awt(), Localization2.UiStrings.HA(), ref state);
            // A true value in the ly column appends the fixed qi() line after the three
            // column-based parts.
            if (state.row.Table.Columns.Contains(Localization2.UiStrings.ly()) && SafeConvert.ToBoolean(state.row[Localization2.UiStrings.ly()]))
                state.parts.Add(Messages.MessageTexts.qi());

            return string.Join(Environment.NewLine, state.parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// Disables and hides the horizontal scroll bar of the details body, then switches on
        /// AutoScroll. Any exception from these property sets is swallowed, so form setup carries
        /// on.
        /// </summary>
        private void ConfigureDetailsScrolling()
        {
            try
            {
                if (flyDetailsBody == null) return;
                flyDetailsBody.HorizontalScroll.Enabled = false;
                flyDetailsBody.HorizontalScroll.Visible = false;
                flyDetailsBody.AutoScroll = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns defaultValue for a missing row, table or column, for DBNull and for
        /// whitespace-only text; otherwise returns the trimmed text.
        /// </summary>
        private string GetTextCell(DataRow row, string col, string defaultValue = "")
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                return defaultValue;
            string s = Convert.ToString(row[col]);
            return string.IsNullOrWhiteSpace(s) ? defaultValue : s.Trim();
        }

        /// <summary>
        /// Same guards as GetTextCell. The fallback applies only to a missing row or column or to
        /// DBNull; any other present value goes to SafeConvert.ToDecimal.
        /// </summary>
        private decimal GetDecimalCell(DataRow row, string col, decimal fallback = 0m)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                return fallback;
            return SafeConvert.ToDecimal(row[col]);
        }

        /// <summary>
        /// Same guards as GetDecimalCell, with the present value converted by SafeConvert.ToInt.
        /// BuildBatchSummary passes 30 as the fallback here.
        /// </summary>
        private int GetIntCell(DataRow row, string col, int fallback = 0)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                return fallback;
            return SafeConvert.ToInt(row[col]);
        }

        /// <summary>
        /// Keeps only the date part. A present value that Convert.ToDateTime cannot parse throws
        /// rather than returning null.
        /// </summary>
        private DateTime? GetDateCell(DataRow row, string col)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                return null;
            return Convert.ToDateTime(row[col]).Date;
        }

        /// <summary>
        /// Formats through DaqiqFormats.FormatDate, passing the empty marker as its second
        /// argument.
        /// </summary>
        private static string FormatDateText(DateTime? date)
        {
            return RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(date, Localization2.UiStrings.EmptyMarker());
        }

        /// <summary>
        /// Finds a store name in the DataTable bound to LkpStore by matching the xZP column to
        /// storeId and reading Xo. A data source that is not a DataTable, a non-positive id, no
        /// matching row or any exception all yield the empty marker.
        /// </summary>
        private string GetStoreName(int storeId)
        {
            try
            {
                if (!(LkpStore?.Properties?.DataSource is System.Data.DataTable storeTable) || storeId <= 0)
                    return Localization2.UiStrings.EmptyMarker();

                System.Data.DataRow row = storeTable
                    .AsEnumerable()
                    .FirstOrDefault(r => r != null && r[Localization2.UiStrings.xZP()] != DBNull.Value && Convert.ToInt32(r[Localization2.UiStrings.xZP()]) == storeId);

                return row?[Localization2.UiStrings.Xo()]?.ToString() ?? Localization2.UiStrings.EmptyMarker();
            }
            catch (Exception)
            {
                return Localization2.UiStrings.EmptyMarker();
            }
        }

        /// <summary>
        /// Detaches all children, then disposes them.
        /// </summary>
        private void ClearControlChildren(Control ctrl)
        {
            if (ctrl == null) return;
            // The children are copied first because Controls.Clear empties the collection that
            // would otherwise be enumerated.
            List<Control> removed = ctrl.Controls.Cast<Control>().ToList();
            ctrl.Controls.Clear();
            if (removed.Count == 0) return;
            Action disposeAction = () =>
            {
                foreach (Control child in removed)
                {
                    // Each dispose has its own try, so one failing child does not stop the rest.
                    try { if (!child.IsDisposed) child.Dispose(); } catch (Exception) { }
                }
            };
            // With a live handle, disposal is posted through BeginInvoke and runs after the
            // current message is handled. Without a handle, or on a disposed form, it runs at
            // once.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(disposeAction);
            else disposeAction();
        }

        /// <summary>
        /// Unlike GetDecimalCell, this has no DBNull guard and no fallback parameter. A missing
        /// row, table or column gives 0, and any present value goes straight to
        /// SafeConvert.ToDecimal.
        /// </summary>
        private decimal GetDecimalValue2(DataRow row, string col)
        {
            if (row != null && row.Table != null && row.Table.Columns.Contains(col))
                return SafeConvert.ToDecimal(row[col]);
            return 0m;
        }

        /// <summary>
        /// Rebuilds the details flyout with a summary card followed by a hint panel, then centers
        /// the stack in the body. Returns early when the flyout is missing or disposed, or when its
        /// stack or body does not exist.
        /// </summary>
        private void RebuildDetailsFlyout()
        {
            if (flyDetails == null || flyDetails.IsDisposed) return;
            if (flyDetailsStack == null || flyDetailsBody == null) return;

            // Layout is suspended during the rebuild and resumed in finally, so an exception still
            // restores layout.
            flyDetailsStack.SuspendLayout();
            try
            {
                ClearControlChildren(flyDetailsStack);
                // Row styles and the row count are reset along with the children, so no stale rows
                // remain before AddRowItem adds the new ones.
                flyDetailsStack.RowStyles.Clear();
                flyDetailsStack.RowCount = 0;
                AddRowItem(flyDetailsStack, flyDetailsBody, flyDetails, CreateSummaryCard(Localization2.UiStrings.HGe(), Messages.MessageTexts.qJ(), Localization2.UiStrings.BGs()));
                AddRowItem(flyDetailsStack, flyDetailsBody, flyDetails, CreateHintPanel(Localization2.UiStrings.Dki(), Messages.MessageTexts.qj()));
                CenterLayoutTable(flyDetailsBody, flyDetailsStack, flyDetails);
            }
            finally
            {
                flyDetailsStack.ResumeLayout();
            }
        }

        /// <summary>
        /// Handles a new value typed into the account lookup. Blank text, a missing table, or a
        /// name already present in the GpE column (compared case-insensitively) ends without
        /// action. Otherwise the quick-add dialog opens, and a created account is appended to
        /// Dt_Get_LkpAcc and selected.
        /// </summary>
        private void HandleAccountQuickAdd(object sender, DevExpress.XtraEditors.Controls.ProcessNewValueEventArgs e)
        {
            string typed = (e.DisplayValue ?? Localization2.UiStrings.EmptyValueText()).ToString().Trim();
            if (string.IsNullOrEmpty(typed)) return;

            var dt = xAccount?.Dt_Get_LkpAcc;
            if (dt == null) return;
            bool exists = dt.AsEnumerable().Any(r =>
                string.Equals(r.Field<string>(Localization2.UiStrings.GpE()) ?? Localization2.UiStrings.EmptyValueText(), typed, StringComparison.OrdinalIgnoreCase));
            if (exists) return;

            int? cat = null;
            string catName = null;
            // A null LkpType becomes -1 and falls to the default case with no category. Purchase,
            // purchase return and opening goods pass 172 with the GKD() caption, while sale and
            // sale return pass 156 with eoN().
            switch (Convert.ToInt32(LkpType.EditValue ?? -1))
            {
                case InvoiceTypePolicy.Purchase:
                case InvoiceTypePolicy.PurchaseReturn:
                case InvoiceTypePolicy.OpeningGoods:
                    cat = 172;
                    catName = Localization2.UiStrings.GKD();
                    break;
                case InvoiceTypePolicy.Sale:
                case InvoiceTypePolicy.SaleReturn:
                    cat = 156;
                    catName = Localization2.UiStrings.eoN();
                    break;
                default:
                    cat = null;
                    catName = null;
                    break;
            }

            // The lookup popup is closed before the modal dialog opens.
            CloseAccountPopup();

            int? newId = ShowQuickAddAccountDialog(typed, cat, catName);
            if (newId.HasValue && newId.Value > 0)
            {
                // Row values come from _lastQuickAdded, which ShowQuickAddAccountDialog sets when
                // the dialog returns OK. If it is null, the name falls back to the typed text and
                // the other text fields to EmptyValueText().
                var r = dt.NewRow();
                r[Localization2.UiStrings.ey()] = newId.Value;
                r[Localization2.UiStrings.aa()] = _lastQuickAdded?.AccountName ?? typed;
                r[Localization2.UiStrings.z()] = _lastQuickAdded?.AccountCode ?? Localization2.UiStrings.EmptyValueText();
                r[Localization2.UiStrings.iW()] = _lastQuickAdded?.Address ?? Localization2.UiStrings.EmptyValueText();
                r[Localization2.UiStrings.ac()] = _lastQuickAdded?.Phone ?? Localization2.UiStrings.EmptyValueText();
                r[Localization2.UiStrings.DAt()] = _lastQuickAdded?.CategoryName ?? Localization2.UiStrings.EmptyValueText();
                // The new row's ad column starts at 0.
                r[Localization2.UiStrings.ad()] = 0m;
                // The exu text is formatted with CBr() from the code and the name when a code
                // exists; otherwise it is the name alone.
                r[Localization2.UiStrings.exu()] = !string.IsNullOrWhiteSpace(_lastQuickAdded?.AccountCode)
                    ? string.Format(Localization2.UiStrings.CBr(), _lastQuickAdded?.AccountCode, r[Localization2.UiStrings.aa()])
                    : r[Localization2.UiStrings.aa()]?.ToString() ?? Localization2.UiStrings.EmptyValueText();

                dt.Rows.Add(r);
                // EditValue is set only after the row is added, so the lookup can find the new id.
                // Setting e.Handled tells the editor the value was accepted; after a cancelled
                // dialog it stays false.
                accountLookup.EditValue = newId.Value;

                SetAccountDisplayMember(false);
                RefreshAccountLookup();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows FrmAccountQuickAddNew modally over the containing form, or over this form when
        /// FindForm returns null. On OK it stores dlg.Result in _lastQuickAdded and returns the
        /// created id only when it is positive. Cancel or a non-positive id returns null, and the
        /// using block disposes the dialog in every case.
        /// </summary>
        private int? ShowQuickAddAccountDialog(string name, int? cat, string catName)
        {
            using (var dlg = new RalveDor.AppForms.Accounts.FrmAccountQuickAddNew(cat, catName, name, false, null, 0, null))
            {
                Form owner = FindForm() ?? this;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.TopMost = false;
                if (dlg.ShowDialog(owner) == DialogResult.OK)
                {
                    _lastQuickAdded = dlg.Result;
                    int createdId = dlg.CreatedAccountId;
                    return createdId > 0 ? (int?)createdId : null;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates the account flyout once; a panel that exists and is not disposed is kept as is.
        /// Its size is held between 480x480 and 600x640, starting at a 540x560 client area.
        /// </summary>
        private void CreateAccountFlyout()
        {
            if (flyAccount != null && !flyAccount.IsDisposed) return;
            flyAccount = new FlyoutPanel
            {
                Name = Messages.MessageTexts.qK(),
                ClientSize = new Size(540, 560),
                MinimumSize = new Size(480, 480),
                MaximumSize = new Size(600, 640),
                Padding = new Padding(0)
            };

            // The content is a WPF summary card inside an ElementHost. The card's close request
            // goes to CloseAccountFlyout and its statement request to SelectAccountById.
            _accountCardWpfSurface = new InvoiceAccountSummaryCardWpfSurface();
            _accountCardWpfSurface.CloseRequested += CloseAccountFlyout;
            _accountCardWpfSurface.StatementRequested += SelectAccountById;

            _accountCardHost = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _accountCardWpfSurface
            };
            flyAccount.Controls.Add(_accountCardHost);
        }

        /// <summary>
        /// Rebuilds the account stack in a fixed order: summary card, profile panel,
        /// last-transaction panel, then the action row. It then centers the stack and calls
        /// InvokeDeferredRefresh while layout is still suspended, and resumes layout in finally.
        /// </summary>
        private void RebuildAccountFlyout()
        {
            if (flyAccountStack == null) return;
            flyAccountStack.SuspendLayout();
            try
            {
                flyAccountStack.Controls.Clear();
                flyAccountStack.RowStyles.Clear();
                flyAccountStack.RowCount = 0;

                AddRowItem(flyAccountStack, flyAccountBody, flyAccount, CreateSummaryCard(Localization2.UiStrings.FtF(), Messages.MessageTexts.qk(), Localization2.UiStrings.BgJ()));

                DevExpress.XtraEditors.PanelControl profilePanel = new DevExpress.XtraEditors.PanelControl
                {
                    Width = 560,
                    Height = 176,
                    BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder
                };
                profilePanel.Appearance.BackColor = Color.FromArgb(249, 250, 252);
                profilePanel.Appearance.Options.UseBackColor = true;
                profilePanel.Padding = new Padding(0);
                profilePanel.Margin = new Padding(0, 0, 0, 10);

                // The label fields are reassigned on every rebuild, so any later writes to lblAcc*
                // reach the new controls. They are added to the panel from status to name.
                lblAccName = CreateCaption(Messages.MessageTexts.qL(), Color.FromArgb(36, 52, 84), FontStyle.Bold);
                lblAccPhone = CreateCaption(Localization2.UiStrings.Ghv(), default, FontStyle.Regular);
                lblAccAddress = CreateCaption(Localization2.UiStrings.GhV(), default, FontStyle.Regular);
                lblAccBalance = CreateCaption(Messages.MessageTexts.ql(), Color.FromArgb(25, 119, 78), FontStyle.Bold);
                lblAccStatus = CreateCaption(Messages.MessageTexts.qM(), Color.FromArgb(102, 112, 128), FontStyle.Bold);
                profilePanel.Controls.Add(lblAccStatus);
                profilePanel.Controls.Add(lblAccBalance);
                profilePanel.Controls.Add(lblAccAddress);
                profilePanel.Controls.Add(lblAccPhone);
                profilePanel.Controls.Add(lblAccName);
                AddRowItem(flyAccountStack, flyAccountBody, flyAccount, profilePanel);

                DevExpress.XtraEditors.PanelControl lastTransactionPanel = new DevExpress.XtraEditors.PanelControl
                {
                    Width = 560,
                    Height = 106,
                    BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder
                };
                lastTransactionPanel.Appearance.BackColor = Color.White;
                lastTransactionPanel.Appearance.Options.UseBackColor = true;
                lastTransactionPanel.Padding = new Padding(0);
                lastTransactionPanel.Margin = new Padding(0, 0, 0, 10);

                lblAccLastTrans = CreateCaption(Messages.MessageTexts.qm(), default, FontStyle.Regular);
                // No wrapping with word ellipsis keeps long text on one trimmed line.
                lblAccLastTrans.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
                lblAccLastTrans.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisWord;
                lblAccLastTrans.Height = 92;
                lblAccLastTrans.Dock = DockStyle.Fill;
                var title = CreateCaption(Localization2.UiStrings.eVf(), Color.FromArgb(38, 54, 86), FontStyle.Bold);
                title.Dock = DockStyle.Top;
                // The fill label is added before the top-docked title, so WinForms docks the title
                // first and the label takes the remaining space.
                lastTransactionPanel.Controls.Add(lblAccLastTrans);
                lastTransactionPanel.Controls.Add(title);
                AddRowItem(flyAccountStack, flyAccountBody, flyAccount, lastTransactionPanel);

                DevExpress.XtraEditors.PanelControl actionPanel = new DevExpress.XtraEditors.PanelControl
                {
                    Width = 560,
                    Height = 92,
                    BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder
                };
                actionPanel.Appearance.BackColor = Color.White;
                actionPanel.Appearance.Options.UseBackColor = true;
                actionPanel.Padding = new Padding(0);
                actionPanel.Margin = new Padding(0, 0, 0, 0);

                // With right-to-left flow, the first button added sits at the right edge, and
                // buttons wrap to a new line when the panel is too narrow.
                FlowLayoutPanel flowActions = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = true,
                    BackColor = Color.White,
                    RightToLeft = RightToLeft.Yes
                };

                btnOpenStatement = CreateActionButton(Messages.MessageTexts.qN(), Color.FromArgb(60, 80, 160), Color.White);
                // The handler is removed before it is added, so a button never carries it twice.
                btnOpenStatement.Click -= OnStatementClick;
                btnOpenStatement.Click += OnStatementClick;

                btnQuickPayment = CreateActionButton(Messages.MessageTexts.qn(), Color.FromArgb(220, 80, 80), Color.White);
                btnQuickPayment.Click -= OnQuickPaymentClick;
                btnQuickPayment.Click += OnQuickPaymentClick;

                btnQuickReceipt = CreateActionButton(Messages.MessageTexts.qO(), Color.FromArgb(60, 180, 80), Color.White);
                btnQuickReceipt.Click -= OnQuickReceiptClick;
                btnQuickReceipt.Click += OnQuickReceiptClick;

                btnCloseFlyout = CreateActionButton(Localization2.UiStrings.il(), Color.FromArgb(108, 117, 125), Color.White);
                btnCloseFlyout.Click += OnAccountFlyoutClosing;

                flowActions.Controls.Add(btnOpenStatement);
                flowActions.Controls.Add(btnQuickPayment);
                flowActions.Controls.Add(btnQuickReceipt);
                flowActions.Controls.Add(btnCloseFlyout);
                actionPanel.Controls.Add(flowActions);
                AddRowItem(flyAccountStack, flyAccountBody, flyAccount, actionPanel);
                CenterLayoutTable(flyAccountBody, flyAccountStack, flyAccount);

                InvokeDeferredRefresh();
            }
            finally
            {
                flyAccountStack.ResumeLayout();
            }
        }

        /// <summary>
        /// Takes the account id from accountLookup and falls back to the WPF header lookup's
        /// selection when that id is not positive. With no account, a warning is shown and nothing
        /// opens. Otherwise the form and id are captured in an AccountCardState, whose
        /// ShowAccountFlyout is passed to InvokeOnUi.
        /// </summary>
        private void ShowAccountCard()
        {
            AccountCardState state = new AccountCardState();
            state.Form = this;
            state.AccountId = Convert.ToInt32(accountLookup?.EditValue ?? 0);
            if (state.AccountId <= 0 && _headerWpfSurface?.AccountLookup?.SelectedAccountId > 0)
                state.AccountId = _headerWpfSurface.AccountLookup.SelectedAccountId;

            if (state.AccountId <= 0)
            {
                RalveDor.AppForms.WpfNative.DaqiqDialogs.Warn(this, Localization2.UiStrings.aL(), Messages.MessageTexts.qo(), null);
                return;
            }

            InvokeOnUi(state.ShowAccountFlyout);
        }

        private void CloseAccountFlyout()
        {
            InvokeOnUi(HideAccountFlyouts);
        }

        /// <summary>
        /// Closes only when the shown flag is set and _proAccountFlyout exists and is visible; any
        /// other combination opens the card.
        /// </summary>
        private void ToggleAccountFlyout()
        {
            if (_accountFlyoutShown && _proAccountFlyout != null && _proAccountFlyout.Visible)
            {
                CloseAccountFlyout();
                return;
            }

            ShowAccountCard();
        }

        /// <summary>
        /// Builds the balance SQL from the qP() base text plus the posted-entries filter and a
        /// lower-bound clause on CNo, binding the account id and DateTime.Now as parameters. The
        /// raw scalar is returned, and the caller handles null and DBNull.
        /// </summary>
        private object GetAccountBalance(int accId)
        {
            string q = Messages.MessageTexts.qP() + RalveDor.Classes.PostedEntriesSqlFilter.Clause(null) + RalveDor.Classes.AccountBalanceAnchorSql.LowerBoundClause(Localization2.UiStrings.CNo(), Messages.MessageTexts.qp());
            return database.ExecuteScalar(q, new MySqlParameter[]
            {
                new MySqlParameter(Localization2.UiStrings.CPV(), accId),
                new MySqlParameter(Messages.MessageTexts.qp(), DateTime.Now)
            });
        }

        /// <summary>
        /// Fills an AccountInfo from the account row, then the balance, then the last transaction.
        /// If no account row is found, the object is returned with its defaults and neither of the
        /// other queries runs. A failure outside the transaction-row block logs a database warning,
        /// sets BalanceUnavailable and puts placeholder texts in the name, type, phone and address.
        /// </summary>
        private AccountInfo LoadAccountSummary(int accId)
        {
            AccountInfo details = new AccountInfo();
            try
            {
                string accountQuery = Messages.MessageTexts.qQ();
                DataTable dtAccount = new DataTable();
                MySqlParameter[] accountParams = new MySqlParameter[] { new MySqlParameter(Localization2.UiStrings.CPV(), accId) };
                database.GetData(accountQuery, accountParams, dtAccount);

                if (dtAccount.Rows.Count > 0)
                {
                    DataRow acc = dtAccount.Rows[0];
                    details.AccountName = acc[Localization2.UiStrings.aa()]?.ToString() ?? Localization2.UiStrings.FR();
                    details.Phone = acc[Localization2.UiStrings.ac()]?.ToString() ?? Localization2.UiStrings.EmptyMarker();
                    details.Address = acc[Localization2.UiStrings.iW()]?.ToString() ?? Localization2.UiStrings.EmptyMarker();
                    details.AccountType = acc[Localization2.UiStrings.DAt()]?.ToString() ?? Localization2.UiStrings.FR();
                }
                else
                {
                    return details;
                }

                // A null or DBNull balance becomes 0 and is not marked unavailable.
                object balanceObj = GetAccountBalance(accId);
                if (balanceObj != null && balanceObj != DBNull.Value)
                {
                    details.Balance = Convert.ToDecimal(balanceObj);
                }
                else
                {
                    details.Balance = 0m;
                }

                string txQuery = Messages.MessageTexts.qq();
                DataTable dtTx = new DataTable();
                database.GetData(txQuery, new MySqlParameter[] { new MySqlParameter(Localization2.UiStrings.CPV(), accId) }, dtTx);

                // Only the first returned row is used, and only when its CNo date is present. A
                // failure while reading it logs a UI warning and keeps the fields already set.
                if (dtTx.Rows.Count > 0)
                {
                    DataRow tx = dtTx.Rows[0];
                    if (tx[Localization2.UiStrings.CNo()] != DBNull.Value)
                    {
                        try
                        {
                            details.LastTransactionDate = Convert.ToDateTime(tx[Localization2.UiStrings.CNo()]);
                            int jt = tx[Localization2.UiStrings.bes()] != DBNull.Value ? Convert.ToInt32(tx[Localization2.UiStrings.bes()]) : 0;
                            string voucherNo = tx[Localization2.UiStrings.WY()]?.ToString() ?? Localization2.UiStrings.EmptyValueText();
                            // The label is the type name, then the voucher number wrapped in Er()
                            // and EU(), then the separator and the debit or credit side. Debit
                            // wins when both amounts are positive. The notes get the larger
                            // amount, so debit 0 and credit 250 gives the credit side and 250.
                            details.LastTransactionType = TransactionTypeLabel(jt);
                            if (!string.IsNullOrEmpty(voucherNo)) details.LastTransactionType += Localization2.UiStrings.Er() + voucherNo + Localization2.UiStrings.EU();
                            details.LastTransactionNotes = RalveDor.Classes.JournalNoteDisplay.Clean(tx[Localization2.UiStrings.Wx()]?.ToString());
                            decimal txDebit = tx[Localization2.UiStrings.Ww()] != DBNull.Value ? Convert.ToDecimal(tx[Localization2.UiStrings.Ww()]) : 0m;
                            decimal txCredit = tx[Localization2.UiStrings.WX()] != DBNull.Value ? Convert.ToDecimal(tx[Localization2.UiStrings.WX()]) : 0m;
                            string txSide = Localization2.UiStrings.EmptyValueText();
                            if (txDebit > 0)
                                txSide = Localization2.UiStrings.bfe();
                            else if (txCredit > 0)
                                txSide = Localization2.UiStrings.bfd();
                            if (!string.IsNullOrEmpty(txSide)) details.LastTransactionType = details.LastTransactionType + Localization2.UiStrings.PayTypeSeparator() + txSide;
                            decimal txAmount = Math.Max(txDebit, txCredit);
                            if (txAmount > 0)
                                details.LastTransactionNotes = details.LastTransactionNotes + Localization2.UiStrings.PayTypeSeparator() + RalveDor.Classes.DaqiqMoneyPrint.FormatBase(txAmount);
                        }
                        catch (Exception ex)
                        {
                            DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, Messages.MessageTexts.qR(), Localization2.UiStrings.aDr(), null, Messages.MessageTexts.qr(), null, null, null, DaqiqErrorSeverity.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, Messages.MessageTexts.qS(), Localization2.UiStrings.aDr(), null, Messages.MessageTexts.qs(), null, null, null, DaqiqErrorSeverity.Warning);
                details.BalanceUnavailable = true;
                details.AccountType = Localization2.UiStrings.CsU();
                details.AccountName = Localization2.UiStrings.CsU();
                details.Phone = Localization2.UiStrings.EmptyMarker();
                details.Address = Localization2.UiStrings.EmptyMarker();
            }
            return details;
        }

        /// <summary>
        /// Maps codes 1 to 11 from the bes column to fixed captions. Any other value, including the
        /// 0 used when bes is DBNull, gets qT().
        /// </summary>
        private string TransactionTypeLabel(int invoiceNo)
        {
            switch (invoiceNo)
            {
                case 1: return Localization2.UiStrings.EV();
                case 2: return Localization2.UiStrings.Ev();
                case 3: return Localization2.UiStrings.EW();
                case 4: return Localization2.UiStrings.OO();
                case 5: return Localization2.UiStrings.EX();
                case 6: return Localization2.UiStrings.Ex();
                case 7: return Localization2.UiStrings.EY();
                case 8: return Localization2.UiStrings.SimplifiedInvoiceTitle();
                case 9: return Localization2.UiStrings.fQ();
                case 10: return Localization2.UiStrings.TaxInvoiceTitle();
                case 11: return Localization2.UiStrings.fq();
                default: return Messages.MessageTexts.qT();
            }
        }

        /// <summary>
        /// Passes ShowAccountDetails to InvokeOnUi.
        /// </summary>
        private void ReloadAccountData()
        {
            InvokeOnUi(ShowAccountDetails);
        }
    }
}
