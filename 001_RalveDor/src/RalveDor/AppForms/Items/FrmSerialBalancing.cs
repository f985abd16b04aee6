/*
 * Dialog that records serial numbers as opening stock for one item in one store. OnLoad builds a
 * WPF ItemIntakePanel inside an ElementHost and fills its item and store lists. The panel's events
 * then drive the warranty lookup, serial generation, a live count and saving. Saving checks
 * permission, validates each field in turn, asks for confirmation, and then calls
 * MelroliaSerialService.BalanceExistingStock inside one database transaction, closing with OK on
 * success. The _saving flag blocks generation and a second save while a save runs, and all panel
 * handlers are detached when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using App;
using App.Transfers.Views;
using RalveDor.AppClasses.Items;
using RalveDor.AppForms.ItemsSmart;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// Manual serial-number balancing by item and store.
    /// Holds a WPF surface in an ElementHost.
    /// </summary>
    public sealed class FrmSerialBalancing : XtraForm
    {
        /// <summary>
        /// _host and _surface exist only between BuildSurface and the FormClosed handler, which
        /// sets both back to null.
        /// </summary>
        private ElementHost      _host;
        private ItemIntakePanel _surface;
        /// <summary>
        /// True while a save is running. It stays set after a successful save because the form is
        /// then closing.
        /// </summary>
        private bool             _saving;

        /// <summary>
        /// Sets up a fixed-size right-to-left dialog. Its content is built later, in OnLoad.
        /// </summary>
        public FrmSerialBalancing()
        {
            Text = "رصيد أرقام تسلسليّة";
            StartPosition = FormStartPosition.CenterParent;
            RightToLeft       = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize        = new Size(760, 560);
            MinimizeBox       = false;
            MaximizeBox       = false;
            FormBorderStyle   = FormBorderStyle.FixedDialog;
            ShowInTaskbar     = false;
            MelroliaAppIcon.Apply(this);
        }

        /// <summary>
        /// LoadChoices is skipped when the surface could not be built, since that path has already
        /// queued the form to close.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!BuildSurface()) { return; }
            LoadChoices();
        }

        /// <summary>
        /// Gate checked at save time. The first rule needs view and edit without a supervisor
        /// requirement. The second accepts view plus either edit or a supervisor-edit requirement.
        /// PermissionUI.EnsureAllowed decides how the two rules are applied.
        /// </summary>
        private bool EnsureCanBalanceSerials()
        {
            return PermissionUI.EnsureAllowed(
                PermissionService.For(FormEntityTypes.StockSerialBalancing),
                p => p.CanView && p.CanEdit && !p.RequireSupervisorEdit,
                p => p.CanView && (p.CanEdit || p.RequireSupervisorEdit),
                "رصيد أرقام تسلسليّة",
                "رصيد أرقام تسلسليّة",
                this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            var p = PermissionService.For(FormEntityTypes.StockSerialBalancing);
            // Uses the same test as the looser rule above: the form closes when neither edit nor
            // supervisor edit is granted. Close is queued with BeginInvoke so it runs after the
            // Shown event finishes.
            if (!p.CanView || (!p.CanEdit && !p.RequireSupervisorEdit))
            {
                MelroliaDialogs.Warn(this, "تنبيه", "لا توجد صلاحية لهذه الشاشة.");
                DialogResult = DialogResult.Cancel;
                BeginInvoke(new Action(Close));
                return;
            }
            // Focus goes to the host first so keyboard input reaches the WPF panel's item field.
            if (_host != null && !_host.IsDisposed) { _host.Select(); }
            _surface?.FocusItem();
        }

        private bool BuildSurface()
        {
            try
            {
                // The sequence count starts at 10 so generation works without typing a count.
                _surface = new ItemIntakePanel
                {
                    SequenceCountText = "10"
                };
                _surface.SaveRequested += OnSaveRequested;
                _surface.CloseRequested += Close;
                _surface.GenerateRequested += OnGenerateRequested;
                _surface.ItemChanged += OnItemChanged;
                _surface.SerialsChanged += RefreshCount;

                BackColor = Color.FromArgb(246, 248, 252);
                _host = new ElementHost
                {
                    Dock  = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
                // The FormClosed handler undoes the subscriptions made above.
                FormClosed += HostOnFormClosed;
                return true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Ui, "فتح شاشة رصيد الأرقام التسلسليّة",
                    ClsMain.LoggerName);
                MelroliaDialogs.ErrorFromException(this,
                    "خطأ في الواجهة",
                    "تعذر إنشاء شاشة الرصيد.", null, ex);
                BeginInvoke(new Action(Close));
                return false;
            }
        }

        /// <summary>
        /// Removes every handler added in BuildSurface so the panel keeps no references to this
        /// form. The child is detached before the host is disposed.
        /// </summary>
        private void HostOnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_surface != null)
            {
                _surface.SaveRequested -= OnSaveRequested;
                _surface.CloseRequested -= Close;
                _surface.GenerateRequested -= OnGenerateRequested;
                _surface.ItemChanged -= OnItemChanged;
                _surface.SerialsChanged -= RefreshCount;
            }
            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
            _surface = null;
        }

        /// <summary>
        /// Both lists are read over one DatabaseAccess instance. The first store is preselected
        /// from its ColumnKeyValue field, and an empty item list is shown as a warning. A load
        /// failure is logged and shown in the status line; the form stays open.
        /// </summary>
        private void LoadChoices()
        {
            try
            {
                using (var db = new DatabaseAccess())
                {
                    var itemTable = db.GetData(
                        ItemsSmartV2MelroliaSql.SelectBalancingItemsDropdown(),
                        null);
                    _surface.SetItemSource(itemTable.DefaultView);

                    var storeTable = db.GetData(
                        ItemsSmartV2MelroliaSql.SelectBalancingStoresDropdown(),
                        null);
                    _surface.SetStoreSource(storeTable.DefaultView);
                    if (storeTable.Rows.Count > 0)
                    {
                        _surface.StoreValue = storeTable.Rows[0][ProjectConstants.ColumnKeyValue];
                    }

                    if (itemTable.Rows.Count == 0)
                    {
                        SetMessage("هذه الميزة تعمل فقط مع الأصناف المميزة بأرقام تسلسليّة.", true);
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex, "تحميل قوائم الرصيد التسلسليّ");
                SetMessage(MelroliaErrorHandling.ToUserFriendlyMessage(
                    ex, "تعذر تحميل الأصناف والمخازن.", MelroliaErrorCategory.Database), true);
            }
        }

        /// <summary>
        /// Fills the warranty box with the item's default months whenever the selection changes to
        /// a real item. Ids of 0 or less, including a cleared selection, are ignored.
        /// </summary>
        private void OnItemChanged()
        {
            try
            {
                int itemId = ToInt(_surface?.ItemValue);
                if (itemId <= 0) { return; }
                _surface.WarrantyText = MelroliaSerialService
                    .DefaultWarrantyMonths(itemId)
                    .ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                LogException(ex, "جلب ضمان الصنف المختار");
                SetMessage("تعذر جلب ضمان الصنف.", true);
            }
        }

        /// <summary>
        /// Ignored while a save runs. The count must be a whole number from 1 to 2000, and a blank
        /// count fails because blankIsMin is false. The generated serials replace the text box
        /// contents, one per line.
        /// </summary>
        private void OnGenerateRequested()
        {
            try
            {
                if (_surface == null || _saving) { return; }
                string sample = _surface.SequenceSample ?? string.Empty;
                if (string.IsNullOrWhiteSpace(sample))
                {
                    SetMessage(ImportTarget.SequenceSample, "أدخل نموذج الأرقام.");
                    return;
                }
                if (!TryInt(_surface.SequenceCountText, 1, 2000, false, out int count))
                {
                    SetMessage(ImportTarget.SequenceCount,
                        "عدد الأرقام المولّدة بين 1 و 2000.");
                    return;
                }
                var generated = MelroliaSerialService.GenerateSequence(sample, count);
                _surface.SerialsText = string.Join(Environment.NewLine, generated);
                RefreshCount();
            }
            catch (Exception ex)
            {
                LogException(ex, "توليد أرقام تسلسليّة");
                SetMessage("تعذر توليد أرقام.", true);
            }
        }

        /// <summary>
        /// Splits on line breaks, tabs, semicolons and commas, trims each piece and drops blanks,
        /// so mixed separators work. For example, "A1, A2;" followed by a new line with "A3," gives
        /// A1, A2 and A3. Duplicates are not removed here.
        /// </summary>
        private List<string> ParseSerials()
        {
            string text = _surface?.SerialsText ?? string.Empty;
            return text
                .Split(new[] { '\r', '\n', '\t', ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(serial => serial.Trim())
                .Where(serial => serial.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Wired to SerialsChanged and also called after generation, so the status line shows the
        /// parsed serial count rather than the raw line count.
        /// </summary>
        private void RefreshCount()
        {
            SetMessage("عدد الأرقام: " + ParseSerials().Count, false);
        }

        /// <summary>
        /// Validation follows the screen order and stops at the first problem, marking that field:
        /// item, store, serials, cost, warranty, then the current user.
        /// </summary>
        private void OnSaveRequested()
        {
            if (_surface == null || _saving) { return; }
            if (!EnsureCanBalanceSerials()) { return; }
            try
            {
                // unit holds the selected item id.
                int unit = ToInt(_surface.ItemValue);
                int store = ToInt(_surface.StoreValue);
                if (unit <= 0)
                {
                    SetMessage(ImportTarget.Item, "اختر الصنف.");
                    return;
                }
                if (store <= 0)
                {
                    SetMessage(ImportTarget.Store, "اختر المخزن.");
                    return;
                }
                List<string> serials;
                try
                {
                    // Validation failures from normalization are shown on the serials field. Other
                    // exceptions go to the outer handlers.
                    serials = MelroliaSerialService.NormalizeSerials(ParseSerials());
                }
                catch (Exception normalizeEx)
                    when (MelroliaErrorHandling.IsUserFacingValidation(normalizeEx))
                {
                    SetMessage(ImportTarget.Serials, normalizeEx.Message);
                    return;
                }
                if (serials.Count == 0)
                {
                    SetMessage(ImportTarget.Serials,
                        "أدخل أرقامًا أو ولّدها قبل الحفظ.");
                    return;
                }
                // A blank cost passes as 0. Negative or oversized values fail in TryDecimal.
                if (!TryDecimal(_surface.CostText, out decimal cost))
                {
                    SetMessage(ImportTarget.Cost, "سعر التكلفة غير صالح.");
                    return;
                }
                // Warranty accepts whole months from 0 to 240, and a blank box counts as 0.
                if (!TryInt(_surface.WarrantyText, 0, 240, true, out int warranty))
                {
                    SetMessage(ImportTarget.Warranty, "الضمان غير صالح.");
                    return;
                }
                int userId = GetCurrentUserId();
                if (userId <= 0)
                {
                    SetMessage("تعذر تحديد المستخدم الحالي.", true);
                    return;
                }
                if (!MelroliaDialogs.Confirm(
                        this,
                        "تأكيد رصيد تسلسليّ",
                        "سيتم تسجيل " + serials.Count + " سريالًا كرصيد افتتاحيّ بتكلفة صفريّة عند عدم الإدخال (تكلفة الصنف الحاليّة) للصنف والمخزن المختارين، ولن يكون لها قيد محاسبي تلقائي."
                            + Environment.NewLine + "استمرار؟",
                        "رصيد",
                        "إلغاء"))
                {
                    return;
                }
                // The busy state is set before the transaction and reset in finally unless the
                // dialog result is OK.
                _saving = true;
                _surface.SetBusy(true);
                // Validated values are copied into locals that the transaction lambda captures. A
                // cost center id of 0 or less is passed as null, and the stock date is the current
                // local time.
                int store0 = store, unit0 = unit, user0 = userId, warranty0 = warranty;
                decimal cost0 = cost;
                int centerId0 = AppSettings2.Default.CurrentCostCenterID;
                using (var db = new DatabaseAccess())
                {
                    db.InTransaction((conn, tran) =>
                    {
                        MelroliaSerialService.BalanceExistingStock(
                            tran,
                            unit0,
                            store0,
                            serials,
                            cost0,
                            warranty0,
                            DateTime.Now,
                            user0,
                            centerId0 > 0 ? (int?)centerId0 : null);
                    });
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                SetMessage(ex.Message, true);
            }
            catch (Exception ex)
            {
                LogException(ex, "حفظ الرصيد التسلسليّ");
                SetMessage(MelroliaErrorHandling.ToUserFriendlyMessage(
                    ex, "تعذر حفظ الرصيد التسلسليّ.", MelroliaErrorCategory.Database), true);
            }
            finally
            {
                // On success the form is closing, so the panel stays busy. Any failure re-enables
                // it for another attempt.
                if (DialogResult != DialogResult.OK)
                {
                    _saving = false;
                    _surface?.SetBusy(false);
                }
            }
        }

        private void SetMessage(string message, bool isWarning)
        {
            _surface?.ShowStatus(message, isWarning);
        }

        /// <summary>
        /// The field variant also shows the text in the status line as a warning.
        /// </summary>
        private void SetMessage(ImportTarget field, string message)
        {
            SetMessage(message, true);
            _surface?.ShowFieldError(field, message);
        }

        /// <summary>
        /// A blank string is valid and yields 0. Otherwise the text must parse through
        /// FormKit.TryParseUserDecimal and lie between 0 and 999,999,999 inclusive: -5 fails and
        /// 12.5 passes.
        /// </summary>
        private static bool TryDecimal(string text, out decimal value)
        {
            value = 0m;
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }
            if (!FormKit.TryParseUserDecimal(text, out value))
            {
                return false;
            }
            return value >= 0m && value <= 999999999m;
        }

        /// <summary>
        /// Parses through the decimal parser, then requires a whole number within min and max
        /// inclusive. With 0 and 240, both 12 and 12.0 give 12, while 12.5 and 241 fail. A blank
        /// string succeeds with value 0 only when blankIsMin is true and min is 0 or less.
        /// </summary>
        private static bool TryInt(string text, int min, int max,
            bool blankIsMin, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return blankIsMin && min <= 0;
            }
            if (!FormKit.TryParseUserDecimal(text, out decimal number))
            {
                return false;
            }
            if (number != decimal.Truncate(number)
                || number < min
                || number > max)
            {
                return false;
            }
            value = (int)number;
            return true;
        }

        /// <summary>
        /// Any exception while reading the setting is logged and turned into 0, which the save
        /// treats as no current user.
        /// </summary>
        private static int GetCurrentUserId()
        {
            try
            {
                return AppSettings2.Default.CurrentUserID;
            }
            catch (Exception ex)
            {
                LogException(ex, "قراءة هوية المستخدم الحالي");
                return 0;
            }
        }

        /// <summary>
        /// Every failure logged by this form uses the Database category, including UI-side ones
        /// such as generation.
        /// </summary>
        private static void LogException(Exception ex, string failedAction)
        {
            MelroliaErrorHandling.TryLogException(
                ex, MelroliaErrorCategory.Database, failedAction, ClsMain.LoggerName);
        }

        /// <summary>
        /// Null and DBNull map to 0, which callers treat as no selection. Other values go through
        /// Convert.ToInt32, so a non-numeric value throws into the caller's catch.
        /// </summary>
        private static int ToInt(object value)
        {
            return value == null || value == DBNull.Value
                ? 0
                : Convert.ToInt32(value);
        }

    }
}
