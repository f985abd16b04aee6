/*
 * Handles item entry on the invoice form. It tells hand typing from barcode-scanner bursts by
 * keystroke timing, and sends stray scanner keys into the item input or out of grid cell editors.
 * It drives a debounced live item picker that follows the item text box, and reads picker counts
 * and pages through a short-lived dictionary cache. It also themes the entry panel by invoice
 * type, resolves the price tier and looks up a single item row by stored procedure. Timing state
 * is shared between methods: _liveBurst* fields, _globalScannerBuffer with _globalScannerLastTick,
 * and _itemPickerPopup. WireLiveItemSearch must run before text changes can start the debounce
 * timer.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RalveDor;
using RalveDor.Models;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.DXErrorProvider;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Card;
using DevExpress.XtraGrid.Columns;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.Items;
using RalveDor.Classes;
using RalveDor.Permission;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using DevExpress.XtraGrid.Views.Grid;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        /// <summary>
        /// Ignores non-positive ids and a disposed form, and runs SelectAccountById later through
        /// BeginInvoke. A failure is logged as a warning and never thrown to the caller.
        /// </summary>
        public void SelectAccountFromGlobalSearch(int accountId)
        {
            if (accountId <= 0 || IsDisposed)
                return;
            _prefillAccountId = accountId;
            Action apply = delegate
            {
                try
                {
                    SelectAccountById(accountId);
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "فاتورة مشتريات PRO", "جلب معرّف عنوان البحث", null, "تعذّر تعيين حساب العنوان من الفاتورة الابتدائية المحفوظة.", null, null, null, MelroliaErrorSeverity.Warning);
                }
            };
            // BeginInvoke needs a window handle, so before the handle exists the call waits for
            // Shown. Each call made before Shown adds its own handler, so each such id is applied
            // in turn.
            if (IsHandleCreated)
                BeginInvoke(apply);
            else
                Shown += delegate
                {
                    BeginInvoke(apply);
                };
        }

        #region ظهور مباشر للصنف غلى نافذة الفاتورة

        /// <summary>يستبعد الإدخال الآلي (مسدس باركود / QR) حتى لا يبدأ البحث ويسبق إدخال الأرقام الكاملة.</summary>
        private bool IsScannerBurst(string text)
        {
            // Returns true when the text looks machine-entered. Text with no letter and no
            // whitespace counts as a burst, so purely numeric typing never starts a live search.
            // Text with a letter counts only if it arrived fast enough.
            if (string.IsNullOrWhiteSpace(text))
                return false;
            string s = MelroliaFormats.NormalizeDigits(text).Trim();
            if (s.Length == 0)
                return false;
            if (IsBarcodeCandidate(s))
                return true;
            // The loop stops at the first letter or whitespace, so only that first one decides. In
            // "ab cd" the letter comes first, so hasControl stays false and the timing test still
            // applies.
            bool hasLetter = false, hasControl = false;
            foreach (char ch in s)
            {
                if (char.IsWhiteSpace(ch))
                {
                    hasControl = true;
                    break;
                }
                if (char.IsLetter(ch))
                {
                    hasLetter = true;
                    break;
                }
            }
            if (!hasLetter && !hasControl)
                return true;
            // burst is the number of characters added since RecordLiveTyping last started a burst.
            // At least 4 must arrive with no more than 45 ms per gap. For example, 6 characters
            // are allowed a span of 5 × 45 = 225 ms; typing "abcd" over 600 ms fails the test.
            int burst = s.Length - _liveBurstFromLen;
            if (!hasControl && burst >= 4)
            {
                int span = _liveBurstLastTick - _liveBurstStartTick;
                // Environment.TickCount is an int that wraps to negative values, so a negative
                // span is rejected rather than read as a fast burst.
                if (span >= 0 && span <= (burst - 1) * 45)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A burst goes on while each new text extends the previous one and arrives within 75 ms of
        /// the last change. Otherwise a new burst starts now. It counts from the previous length
        /// when the text still grows, or from 0 when the text was replaced or shortened. Example:
        /// after a pause at "ab", "c" starts a burst at length 2, and quick "def" makes "abcdef" a
        /// burst of 6 - 2 = 4.
        /// </summary>
        private void RecordLiveTyping(string text)
        {
            int now = Environment.TickCount;
            bool incremental = text.Length > _lastLiveTypedText.Length
                && text.StartsWith(_lastLiveTypedText, StringComparison.Ordinal);
            if (!incremental || now - _liveBurstLastTick > 75)
            {
                _liveBurstFromLen = incremental ? _lastLiveTypedText.Length : 0;
                _liveBurstStartTick = now;
            }
            _liveBurstLastTick = now;
            _lastLiveTypedText = text;
        }

        /// <summary>
        /// Catches keys typed while focus is outside the item input and returns true only when the
        /// key was consumed. It ignores keys during init or invoice loading, and when either item
        /// input already has focus, since that input types normally. Other text inputs are left to
        /// grid scan detection. Exceptions are swallowed and give false, so normal key handling
        /// goes on.
        /// </summary>
        private bool TryHandleGlobalScannerKey(Keys keyData)
        {
            try
            {
                if (_init || _loadingInvoice || IsDisposed || Disposing)
                    return false;
                if (_headerWpfSurface?.TxtItemBarcode != null && _headerWpfSurface.TxtItemBarcode.IsKeyboardFocusWithin)
                    return false;
                if (txtItem != null && txtItem.ContainsFocus)
                    return false;
                if (IsTextInputFocused())
                    return HandleGridScannerKey(keyData);
                if ((keyData & (Keys.Control | Keys.Alt)) != 0)
                    return false;
                char? printable = KeyToChar(keyData);
                if (printable == null)
                    return false;
                int now = Environment.TickCount;
                // A key within 85 ms of the previous one continues the same scan.
                // HandleGridScannerKey also writes _globalScannerLastTick, so its keys count
                // toward this gap.
                bool continuation = now - _globalScannerLastTick <= 85;
                _globalScannerLastTick = now;
                CloseItemPicker();
                if (_headerWpfSurface?.TxtItemBarcode != null)
                {
                    // Example: '1' after an idle pause replaces any old text with "1"; '2' 30 ms
                    // later gives "12". txtItem is kept equal to the WPF box.
                    string nextText = (continuation ? _headerWpfSurface.TxtItemBarcode.Text ?? string.Empty : string.Empty) + printable.Value;
                    _headerWpfSurface.TxtItemBarcode.Text = nextText;
                    txtItem.Text = nextText;
                    FocusWpfItemInput(false);
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// While a grid cell editor is open, it copies printable keys into _globalScannerBuffer and
        /// returns false, so the editor still gets them. On Enter it decides whether the run was a
        /// scan. The buffer is emptied when there is no editor, when the focused row's unit id is
        /// not positive, or when the focused column is one of the four listed fields. A modifier or
        /// unmapped key also empties it.
        /// </summary>
        private bool HandleGridScannerKey(Keys keyData)
        {
            if (gridView == null || gridView.ActiveEditor == null)
            {
                _globalScannerBuffer = string.Empty;
                return false;
            }
            if (gridView.FocusedRowHandle >= 0)
            {
                DataRow focusedRow = gridView.GetDataRow(gridView.FocusedRowHandle);
                if (focusedRow != null && SafeConvert.ToInt(focusedRow[Localization2.UiStrings.UnitIdField()]) <= 0)
                {
                    _globalScannerBuffer = string.Empty;
                    return false;
                }
            }
            string fieldName = gridView.FocusedColumn?.FieldName ?? string.Empty;
            if (fieldName == Localization2.UiStrings.HA() || fieldName == Localization2.UiStrings.ItemCodeField()
                || fieldName == Localization2.UiStrings.MZ() || fieldName == Localization2.UiStrings.Hkt())
            {
                _globalScannerBuffer = string.Empty;
                return false;
            }

            int now = Environment.TickCount;
            if (keyData == Keys.Return || keyData == Keys.Return)
            {
                // Enter counts as the end of a scan only with at least 6 buffered characters, the
                // last one at most 80 ms old, and IsBarcodeCandidate agreeing. A person who types
                // "123456" and pauses half a second before Enter is not intercepted.
                if (_globalScannerBuffer.Length >= 6 && now - _globalScannerLastTick <= 80 && IsBarcodeCandidate(_globalScannerBuffer))
                {
                    string scannedText = _globalScannerBuffer;
                    _globalScannerBuffer = string.Empty;
                    // DevExpress HideEditor closes the cell editor and discards its edit, so the
                    // scanned characters do not stay in the cell. The text then goes through
                    // ProcessItemInput as an item code.
                    gridView.HideEditor();
                    CloseItemPicker();
                    if (_headerWpfSurface?.TxtItemBarcode != null)
                        _headerWpfSurface.TxtItemBarcode.Text = scannedText;
                    txtItem.Text = scannedText;
                    FocusWpfItemInput(false);
                    ProcessItemInput();
                    return true;
                }
                _globalScannerBuffer = string.Empty;
                return false;
            }
            if ((keyData & (Keys.Control | Keys.Alt)) != 0)
            {
                _globalScannerBuffer = string.Empty;
                return false;
            }
            char? printable = KeyToChar(keyData);
            if (printable == null)
            {
                _globalScannerBuffer = string.Empty;
                return false;
            }

            // A gap over 45 ms drops earlier characters, so only a run of rapid keys builds up.
            // Keys at 0, 20 and 40 ms give three characters; one at 200 ms starts over with one.
            if (_globalScannerBuffer.Length > 0 && now - _globalScannerLastTick > 45)
                _globalScannerBuffer = string.Empty;
            _globalScannerBuffer += printable.Value.ToString();
            _globalScannerLastTick = now;
            return false;
        }

        /// <summary>
        /// Decides whether printable keys are meant as typing in some field other than the item
        /// input. It checks the WPF header fields and any open grid editor. It then checks a
        /// focused grid cell on a row with a non-positive unit id, or in one of the listed editable
        /// columns. Last it finds the innermost focused WinForms control.
        /// </summary>
        private bool IsTextInputFocused()
        {
            if (_headerWpfSurface != null)
            {
                if (_headerWpfSurface.TxtNotes != null && _headerWpfSurface.TxtNotes.IsKeyboardFocusWithin) return true;
                if (_headerWpfSurface.TxtAccountName != null && _headerWpfSurface.TxtAccountName.IsKeyboardFocusWithin) return true;
                if (_headerWpfSurface.AccountLookup != null && _headerWpfSurface.AccountLookup.IsKeyboardFocusWithin) return true;
                if (_headerWpfSurface.MoreFlyout != null && _headerWpfSurface.MoreFlyout.IsKeyboardFocusWithin) return true;
                if (_headerWpfSurface.DpDate != null && _headerWpfSurface.DpDate.IsKeyboardFocusWithin) return true;
            }
            if (gridView != null && gridView.ActiveEditor != null)
                return true;
            if (gridControl != null && gridControl.ContainsFocus && gridView != null && gridView.FocusedRowHandle >= 0)
            {
                DataRow row = gridView.GetDataRow(gridView.FocusedRowHandle);
                if (row != null && SafeConvert.ToInt(row[Localization2.UiStrings.UnitIdField()]) <= 0)
                    return true;
                string field = gridView.FocusedColumn?.FieldName ?? string.Empty;
                if (field == Localization2.UiStrings.ItemCodeField() || field == Localization2.UiStrings.MZ() || field == Localization2.UiStrings.QuantityField()
                    || field == Localization2.UiStrings.PriceField() || field == Localization2.UiStrings.DiscountField() || field == Messages.MessageTexts.mN()
                    || field == Localization2.UiStrings.IF() || field == Localization2.UiStrings.HA() || field == Localization2.UiStrings.awQ()
                    || field == Localization2.UiStrings.Hkt())
                    return true;
            }
            Control focused = ActiveControl;
            // Nested ContainerControls each hold their own ActiveControl, so the walk goes down to
            // the real focused control, for example form → user control → TextEdit. txtItem is
            // excluded because that case was handled before this method is reached.
            while (focused is ContainerControl container && container.ActiveControl != null)
                focused = container.ActiveControl;
            return (focused is TextBoxBase || focused is TextEdit) && focused != txtItem;
        }

        /// <summary>
        /// Maps only digits, numpad digits, letters, minus and period; every other key gives null,
        /// which callers treat as not part of a scan. Shift with a top-row digit gives null, Shift
        /// with a letter gives uppercase, and Shift with minus gives '_'. Caps Lock is not checked,
        /// so Keys.B alone gives 'b'.
        /// </summary>
        private static char? KeyToChar(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            bool shift = (keyData & Keys.Shift) == Keys.Shift;
            if (key >= Keys.D0 && key <= Keys.D9)
                return shift ? new char?() : new char?((char)('0' + (key - Keys.D0)));
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
                return (char)('0' + (key - Keys.NumPad0));
            if (key >= Keys.A && key <= Keys.Z)
            {
                char letter = (char)('A' + (key - Keys.A));
                return shift ? letter : char.ToLowerInvariant(letter);
            }
            if (key == Keys.OemMinus || key == Keys.Subtract)
                return shift ? new char?('_') : new char?('-');
            if (key == Keys.OemPeriod || key == Keys.Decimal)
                return new char?('.');
            return null;
        }

        /// <summary>
        /// The _liveItemWired flag keeps the handlers from being attached twice. The timer interval
        /// LiveItemSearchDelayMs is the debounce delay, and the timer is stopped when the form
        /// closes.
        /// </summary>
        private void WireLiveItemSearch()
        {
            if (_liveItemWired)
                return;
            _liveItemWired = true;
            _liveItemTimer = new System.Windows.Forms.Timer();
            _liveItemTimer.Interval = LiveItemSearchDelayMs;
            _liveItemTimer.Tick += OnLiveSearchTick;

            txtItem.TextChanged += OnItemTextChanged;
            txtItem.Leave += OnItemTextLeave;
            FormClosed += StopLiveItemTimer;
        }

        /// <summary>
        /// Live search runs only when the form is not loading or being disposed, and the user is in
        /// an item input. That is either an editable txtItem that contains focus or a focused WPF
        /// barcode box.
        /// </summary>
        private bool CanLiveSearch()
        {
            bool wpfFocused = _headerWpfSurface?.TxtItemBarcode != null && _headerWpfSurface.TxtItemBarcode.IsFocused;
            return !_init && !_loadingInvoice && !IsDisposed && !Disposing
                && ((txtItem != null && !txtItem.Properties.ReadOnly && txtItem.ContainsFocus) || wpfFocused);
        }

        /// <summary>التوصيات النشطة حالياً (مع استبعاد المنتقي الثقيل غير الحي).</summary>
        private FrmItemPicker GetLiveItemPicker()
        {
            // Only a picker marked LiveCompanion is returned. An open non-live picker gives null,
            // which OnLiveSearchTick uses to leave that picker alone.
            FrmItemPicker p = _itemPickerPopup;
            if (p == null || p.IsDisposed || !p.LiveCompanion)
                return null;
            return p;
        }

        /// <summary>
        /// Each change stops the timer and starts it again, so the search fires one delay after the
        /// last keystroke. RecordLiveTyping runs before any early return, so the burst timing stays
        /// current even when search is not allowed.
        /// </summary>
        private void OnItemTextChanged(object sender, EventArgs e)
        {
            if (_liveItemTimer == null)
                return;
            _liveItemTimer.Stop();
            string text = txtItem?.Text ?? string.Empty;
            RecordLiveTyping(text);
            if (!CanLiveSearch())
                return;
            string typed = text.Trim();
            // Under 2 characters, or input that looks scanned, closes an open live picker and
            // starts no search.
            if (typed.Length < 2 || IsScannerBurst(typed))
            {
                if (GetLiveItemPicker() != null)
                    CloseItemPicker();
                return;
            }
            _liveItemTimer.Start();
        }

        /// <summary>
        /// Stops the timer first so each tick runs once. It checks the conditions again because
        /// focus or text may have changed during the delay.
        /// </summary>
        private void OnLiveSearchTick(object sender, EventArgs e)
        {
            _liveItemTimer.Stop();
            try
            {
                if (!CanLiveSearch())
                    return;
                string typed = (txtItem.Text ?? string.Empty).Trim();
                if (typed.Length < 2 || IsScannerBurst(typed))
                {
                    if (GetLiveItemPicker() != null)
                        CloseItemPicker();
                    return;
                }

                FrmItemPicker picker = GetLiveItemPicker();
                // An open live picker is refreshed in place rather than replaced.
                if (picker != null)
                {
                    picker.UpdateExternalSearch(typed);
                    return;
                }
                // A non-live picker is already open, so no live popup is opened on top of it.
                if (_itemPickerPopup != null && !_itemPickerPopup.IsDisposed)
                    return;

                ShowItemPicker(typed);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.Pb(), Localization2.UiStrings.aDr(), null, Messages.MessageTexts.PC(), null, null, null, MelroliaErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// The picker gets this form's callbacks for counting, loading rows, invoice type, unit
        /// toggle, cost visibility and tier. It is placed below the anchor point within the form's
        /// bounds. _itemPickerPopup is set before Show so later ticks find it through
        /// GetLiveItemPicker.
        /// </summary>
        private void ShowItemPicker(string typed)
        {
            int storeId = ResolveDefaultStoreId();
            FrmItemPicker picker = new FrmItemPicker(CountPickerItemsA, LoadLookupTableWide,
                GetCurrentTypeId, storeId, 50,
                IsShowAllUnitsEnabled, SetShowAllUnits,
                CanViewCostAmounts,
                LoadLookupTableNarrow,
                ComputeTier,
                GetTierLabel);
            picker.ConfigureLive(true);
            picker.SetExternalSearchText(typed);
            picker.ShowInTaskbar = false;
            picker.PlaceBelowAnchor(GetPickerScreenLocation(), Bounds);

            _itemPickerPopup = picker;
            picker.Deactivate += OnItemPickerDeactivate;
            picker.ItemsConfirmed += OnItemsPicked;
            picker.FormClosed += OnItemPickerClosed;
            picker.Show(this);
        }

        private bool HandleLivePickerKey(KeyEventArgs e)
        {
            // Enter and Tab stop a pending search even when no picker is shown, so no popup opens
            // after the entry is committed.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                _liveItemTimer?.Stop();
            FrmItemPicker picker = GetLiveItemPicker();
            if (picker == null || !picker.Visible)
                return false;
            // Returns true when the key was consumed. Arrow keys move the highlight one row
            // (false) and page keys move a page (true). Escape closes the picker, and F2 closes it
            // and focuses the WPF item input.
            switch (e.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                    picker.MoveExternalHighlight(e.KeyCode == Keys.Down ? 1 : -1, false);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return true;
                case Keys.PageDown:
                case Keys.PageUp:
                    picker.MoveExternalHighlight(e.KeyCode == Keys.PageDown ? 1 : -1, true);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return true;
                case Keys.Escape:
                    CloseItemPicker();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return true;
                case Keys.F2:
                    CloseItemPicker();
                    FocusWpfItemInput(true);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return true;
                case Keys.Tab:
                case Keys.Return:
                    string typedExact = (txtItem.Text ?? string.Empty).Trim();
                    // Scanned-looking text closes the picker and lets the key pass, so normal item
                    // processing handles the code. If ConfirmExternal confirms nothing, the picker
                    // also closes and the key passes on.
                    if (IsScannerBurst(typedExact))
                    {
                        CloseItemPicker();
                        return false;
                    }
                    if (picker.ConfirmExternal())
                    {
                        e.Handled = true;
                        e.SuppressKeyPress = true;
                        return true;
                    }
                    CloseItemPicker();
                    return false;
                default:
                    return false;
            }
        }

        private void OnItemTextLeave(object sender, EventArgs e)
        {
            // At Leave time focus may not yet have moved, for example into the picker. Posting the
            // check lets it run after the focus change has finished.
            BeginInvoke(new Action(HidePickerWhenUnfocused));
        }

        private static bool CanAddInvoiceLines()
        {
            // A missing permission record counts as no right to add.
            PermissionRecord permission = PermissionService.For(Localization2.UiStrings.aIw());
            return permission != null && permission.CanAdd;
        }

        private void ShowWarning(string itemName, string storeName)
        {
            MelroliaDialogs.Warn(this, Localization2.UiStrings.fmM(), Localization2.UiStrings.fmm() + itemName + Localization2.UiStrings.fmN() + storeName + Localization2.UiStrings.fmn() + Environment.NewLine + Messages.MessageTexts.Pc(), null);
        }

        private static ColorPair GetTierColors(int type)
        {
            // Each listed invoice type gets its own background/foreground pair, and any other type
            // value uses the default pair.
            switch (type)
            {
                case InvoiceTypePolicy.Purchase:
                    return new ColorPair(219, 234, 254, 30, 64, 175);
                case InvoiceTypePolicy.PurchaseReturn:
                    return new ColorPair(254, 243, 199, 180, 83, 9);
                case InvoiceTypePolicy.SaleReturn:
                    return new ColorPair(255, 228, 230, 190, 18, 60);
                case InvoiceTypePolicy.OpeningGoods:
                    return new ColorPair(237, 233, 254, 109, 40, 217);
                case InvoiceTypePolicy.StockIssue:
                    return new ColorPair(241, 245, 249, 51, 65, 85);
                case InvoiceTypePolicy.ConsumablePurchase:
                    return new ColorPair(207, 250, 254, 14, 116, 144);
                case InvoiceTypePolicy.ServiceSale:
                    return new ColorPair(204, 251, 241, 13, 148, 136);
                default:
                    return new ColorPair(209, 250, 229, 5, 150, 105);
            }
        }
        /// <summary>
        /// The _typeThemeWired flag keeps the handler single. The theme is applied now for the
        /// current type and again on every type change.
        /// </summary>
        private void WireTypeTheme()
        {
            if (_typeThemeWired)
                return;
            _typeThemeWired = true;
            LkpType.EditValueChanged += OnTypeChangedApplyTierTheme;
            ApplyTierTheme();
        }

        /// <summary>
        /// Paints the entry panel and the two balance boxes with the background, the spin editors
        /// with both colours, and the labels with the foreground. The Use* options must be set for
        /// these appearance colours to take effect. Null controls are skipped and errors are only
        /// logged.
        /// </summary>
        private void ApplyTierTheme()
        {
            if (IsDisposed || Disposing || pnlEntry == null)
                return;
            try
            {
                ColorPair theme = GetTierColors(GetCurrentTypeId());
                pnlEntry.Appearance.BackColor = theme.Back;
                pnlEntry.Appearance.Options.UseBackColor = true;
                foreach (PanelControl balanceBox in new[]
                {
                    boxTotalInvoice,
                    boxPrevBalance
                })
                {
                    if (balanceBox == null)
                        continue;
                    balanceBox.Appearance.BackColor = theme.Back;
                    balanceBox.Appearance.Options.UseBackColor = true;
                }
                foreach (SpinEdit spin in new[]
                {
                    spTotalInvoice,
                    spPrevBalance
                })
                {
                    if (spin == null)
                        continue;
                    spin.Properties.Appearance.BackColor = theme.Back;
                    spin.Properties.Appearance.ForeColor = theme.Fore;
                    spin.Properties.Appearance.Options.UseBackColor = true;
                    spin.Properties.Appearance.Options.UseForeColor = true;
                }
                foreach (LabelControl label in new[]
                {
                    lblBoxTotal1,
                    lblBoxTotal2
                })
                {
                    if (label == null)
                        continue;
                    label.Appearance.ForeColor = theme.Fore;
                    label.Appearance.Options.UseForeColor = true;
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.PD(), Localization2.UiStrings.aDr(), null, Messages.MessageTexts.Pd(), null, null, null, MelroliaErrorSeverity.Warning);
            }
        }
        private int ComputeTier()
        {
            // The result is 0 for purchase-priced types and otherwise always 1 to 4. The stored tier comes
            // first, then the effective tier, then 1.
            if (IsPurchasePricedType(GetCurrentTypeId()))
                return 0;
            // Example: a stored tier of 0 falls back to an effective tier of 3, giving 3; an
            // effective tier of 7 gives 1.
            int tier = GetPriceTier();
            if (tier < 1 || tier > 4)
                tier = GetEffectiveTier();
            return tier >= 1 && tier <= 4 ? tier : 1;
        }

        private string GetTierLabel()
        {
            int tier = ComputeTier();
            // Tier 0, used for purchase-priced types, gets its own label; the other tiers get a
            // prefix plus the tier name.
            return tier == 0 ? Localization2.UiStrings.fkS() : Messages.MessageTexts.PE() + GetTierName(tier);
        }

        /// <summary>
        /// The tier is clamped to 1–4 and stored in _currentTier before any check, even when
        /// nothing else follows. A confirmation is shown only when the tier really changes and the
        /// invoice has lines. Declining leaves existing line prices untouched while _currentTier
        /// already holds the new tier.
        /// </summary>
        private void ChangeTier(int previousTier, int tier)
        {
            if (tier < 1 || tier > 4)
                tier = 1;
            _currentTier = tier;
            if (previousTier == tier || Lines == null || Lines.Rows.Count == 0 || IsDisposed)
                return;
            if (MelroliaDialogs.Confirm(this, Messages.MessageTexts.Pe(), Messages.MessageTexts.PF() + GetTierName(tier) + Messages.MessageTexts.Pf() + GetTierName(previousTier) + Localization2.UiStrings.FAe() + Environment.NewLine + Messages.MessageTexts.PG() + Environment.NewLine + Messages.MessageTexts.Pg(), Messages.MessageTexts.PH(), Messages.MessageTexts.Ph(), false, false))
                ReapplyTierPricesToLines(tier);
        }
        #endregion
        #region Row updates
        /// <summary>
        /// After an item is added, opens the editor of the measure column on the last row when the
        /// setting allows it and the column is editable. Otherwise, and on any exception, focus
        /// returns to txtItem with its text selected.
        /// </summary>
        private void FocusQuantityAfterItem()
        {
            try
            {
                if (gridView == null || gridView.DataRowCount <= 0)
                {
                    txtItem.Focus();
                    txtItem.SelectAll();
                    return;
                }

                if (!global::App.AppSettings2.Default.InvFocusQtyAfterItem)
                {
                    txtItem.Focus();
                    txtItem.SelectAll();
                    return;
                }

                int visibleIndex = gridView.DataRowCount - 1;
                // A negative visible handle falls back to GetRowHandle for the same index.
                int rowHandle = gridView.GetVisibleRowHandle(visibleIndex);
                if (rowHandle < 0)
                    rowHandle = gridView.GetRowHandle(visibleIndex);

                GridColumn colQty = GetMeasureColumnForRow(rowHandle);

                if (colQty == null || !colQty.OptionsColumn.AllowEdit)
                {
                    txtItem.Focus();
                    txtItem.SelectAll();
                    return;
                }

                // Posted through BeginInvoke so the editor opens after the current event has
                // finished.
                BeginInvoke((Action)delegate
                {
                    gridView.FocusedRowHandle = rowHandle;
                    gridView.FocusedColumn = colQty;
                    gridView.ShowEditor();
                });
            }
            catch (Exception)
            {
                txtItem.Focus();
                txtItem.SelectAll();
            }
        }

        /// <summary>
        /// Blank input gives null without a query. The trimmed text, store id and current cost
        /// policy go to the stored procedure. Costs are applied to the result, and only the first
        /// row is returned, or null if there are none. A failure is logged and thrown again as a
        /// user-facing InvalidOperationException that names the input and keeps the original as
        /// inner exception.
        /// </summary>
        private DataRow FindItemRow(string inputTxt, int storeId)
        {
            if (string.IsNullOrWhiteSpace(inputTxt)) return null;
            inputTxt = inputTxt.Trim();
            int costPolicy = (int)AppCostSettings.CurrentPolicy;
            string spName = Messages.MessageTexts.PI();

            try
            {
                DataTable dt = new DataTable();
                database.GetData(spName,
                    new MySqlParameter[]
                    {
                        new MySqlParameter(Localization2.UiStrings.Kua(), MySqlDbType.VarChar) { Value = inputTxt },
                        new MySqlParameter(Localization2.UiStrings.bRL(), MySqlDbType.Int32) { Value = storeId },
                        new MySqlParameter(Localization2.UiStrings.fVh(), MySqlDbType.Int32) { Value = costPolicy }
                    },
                    dt);

                ApplyCostsToTable(dt, storeId, costPolicy);
                return dt.Rows.Count > 0 ? dt.Rows[0] : null;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, Messages.MessageTexts.Pi(), Localization2.UiStrings.aDr(), null, Messages.MessageTexts.PJ(), null, null, null, MelroliaErrorSeverity.Error);
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(Messages.MessageTexts.Pj() + (inputTxt ?? string.Empty) + Messages.MessageTexts.PK() + Environment.NewLine + Messages.MessageTexts.Pk() + Environment.NewLine + Messages.MessageTexts.PL(), ex));
            }
        }

        #endregion

        #region Live item-name search for grid cell & header
        /// <summary>
        /// Counts and pages use different prefixes, so both kinds of entry share one dictionary
        /// without colliding.
        /// </summary>
        private string BuildPickerCacheKey(string prefix, int storeId, string searchText, int pageIndex, int pageSize)
        {
            // The key holds storeId, invoice type, the show-all-units flag, page, page size and
            // trimmed search text, so changing any of these misses the cache. The search text goes
            // last.
            return prefix + Localization2.UiStrings.kc() + storeId.ToString(System.Globalization.CultureInfo.InvariantCulture) + Localization2.UiStrings.kc()
                + GetCurrentTypeId().ToString(System.Globalization.CultureInfo.InvariantCulture) + Localization2.UiStrings.kc()
                + (PickerShowAllUnits ? Localization2.UiStrings.bov() : Messages.MessageTexts.Pl()) + Localization2.UiStrings.kc()
                + pageIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + Localization2.UiStrings.kc()
                + pageSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + Localization2.UiStrings.kc()
                + (searchText ?? string.Empty).Trim();
        }

        /// <summary>
        /// An entry is a hit only for 2 seconds after it was stored. Older entries are treated as a
        /// miss but stay in the dictionary until it is cleared. On a miss the outputs are null and
        /// 0. Count entries hold a null table, so a hit can return dt == null.
        /// </summary>
        private bool TryGetCachedPickerPage(string sCacheKey, out DataTable dt, out int total)
        {
            lock (_pickerPageCacheSync)
            {
                ValueTuple<DateTime, DataTable, int> entry;
                if (_pickerPageCache.TryGetValue(sCacheKey, out entry)
                    && (DateTime.UtcNow - entry.Item1).TotalSeconds <= 2.0)
                {
                    dt = entry.Item2;
                    total = entry.Item3;
                    return true;
                }
            }

            dt = null;
            total = 0;
            return false;
        }

        private void CachePickerPage(string sCacheKey, DataTable dt, int total)
        {
            lock (_pickerPageCacheSync)
            {
                // Once more than 32 entries exist the whole cache is dropped before adding, so it
                // never holds more than 33.
                if (_pickerPageCache.Count > 32)
                    _pickerPageCache.Clear();

                _pickerPageCache[sCacheKey] = new ValueTuple<DateTime, DataTable, int>(DateTime.UtcNow, dt, total);
            }
        }

        private int CountPickerItems(string srch, int storeId)
        {
            // Page 0 and size 0 mark a count entry. A cached total is returned without calling the
            // data source, and a fresh total is stored with a null table.
            string sCacheKey = BuildPickerCacheKey(Messages.MessageTexts.PM(), storeId, srch, 0, 0);
            DataTable cachedRows;
            int cachedTotal;
            if (TryGetCachedPickerPage(sCacheKey, out cachedRows, out cachedTotal))
                return cachedTotal;

            int total = _invoicePickerSource.CountSearch(storeId, GetCurrentTypeId(), srch ?? string.Empty, PickerShowAllUnits, 2001, false);
            CachePickerPage(sCacheKey, null, total);
            return total;
        }

        private DataTable SearchItemsByTokens(string text, int storeId, int limit)
        {
            // Splits the text into terms and queries directly, with no caching.
            string[] tokens = global::App.Transfers.Views.SearchText.SplitSearchTerms(text);
            return _invoicePickerSource.SearchByTokens(storeId, GetCurrentTypeId(), tokens, PickerShowAllUnits, limit, false);
        }

        private DataTable LoadPickerPage(string srch, int storeId, int page, int pageSize)
        {
            try
            {
                // Pages are 1-based and become an offset. Page 3 with size 50 starts at row (3 -
                // 1) × 50 = 100; a page below 1 becomes 1 and a size of 0 or less becomes 50.
                if (page < 1)
                    page = 1;
                if (pageSize <= 0)
                    pageSize = 50;

                string sCacheKey = BuildPickerCacheKey(Localization2.UiStrings.cWb(), storeId, srch, page, pageSize);
                DataTable cachedRows;
                int cachedTotal;
                if (TryGetCachedPickerPage(sCacheKey, out cachedRows, out cachedTotal) && cachedRows != null)
                    return cachedRows;

                DataTable page1 = _invoicePickerSource.SearchPageRows(
                    storeId,
                    GetCurrentTypeId(),
                    srch ?? string.Empty,
                    PickerShowAllUnits,
                    (page - 1) * pageSize,
                    pageSize,
                    false);

                // The stored total is this page's row count, not the overall count. Cache hits
                // hand back the same DataTable instance that was stored.
                CachePickerPage(sCacheKey, page1, page1.Rows.Count);
                return page1;
            }
            catch (Exception ex)
            {
                // On failure the error is logged and a warning shown, and an empty table is
                // returned so the picker shows no rows instead of failing.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, Messages.MessageTexts.Pm(), Localization2.UiStrings.aDr(), null, Messages.MessageTexts.PN(), null, null, null, MelroliaErrorSeverity.Error);
                ShowWarningMessage(Messages.MessageTexts.Pn());
                return new DataTable();
            }
        }

        /// <summary>
        /// Read from the settings once and then kept. A read failure gives false, and
        /// SetShowAllUnits replaces the kept value.
        /// </summary>
        private bool PickerShowAllUnits
        {
            get
            {
                if (!_pickerShowAllUnits.HasValue)
                {
                    try
                    {
                        _pickerShowAllUnits = global::App.AppSettings2.Default.InvPickerShowAllUnits;
                    }
                    catch (Exception)
                    {
                        _pickerShowAllUnits = false;
                    }
                }

                return _pickerShowAllUnits.Value;
            }
        }

        private void SetShowAllUnits(bool showAll)
        {
            // The in-memory flag changes first and the caches are cleared, so the next search
            // reloads. If saving the preference fails, that is only logged and the new flag stays
            // in force for this form.
            _pickerShowAllUnits = showAll;

            ClearPickerCaches();
            try
            {
                InvoiceUserPreferenceService.RunWithBaseline(g => g.InvPickerShowAllUnits = showAll);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.PO(), Localization2.UiStrings.aDr(), null, Messages.MessageTexts.Po(), null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Resets the single last-source cache fields and empties the page cache under the same
        /// lock that the cache reads and writes use.
        /// </summary>
        private void ClearPickerCaches()
        {
            _lastPickerSourceCache = null;
            _lastPickerSourceCacheKey = string.Empty;
            _lastPickerSourceCacheAt = DateTime.MinValue;
            lock (_pickerPageCacheSync)
            {
                _pickerPageCache.Clear();
            }
        }
        #endregion
    }
}
