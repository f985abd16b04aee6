/*
 * Hosts a WPF store-transfer entry surface inside a DevExpress WinForms form through an
 * ElementHost, and wraps it with permission checks, close confirmation, posting and MDI window
 * routing. The constructor builds the service, surface and host and subscribes to the static
 * cost-policy event. OnShown then checks the view right, applies permissions to the surface,
 * initializes it, and either loads the requested transfer or focuses search. Closing is held back
 * while the surface is busy or has unsaved changes; the save path sets a flag and closes again
 * later through the message loop. FormClosed unsubscribes from the static event and tears down the
 * host, and the sealed subclass's static openers activate a matching open window before creating a
 * new MDI child.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// The public parameterless constructor builds a design-only instance with window properties
    /// but no service, surface or host. Real windows come through the protected constructor, which
    /// only the sealed subclass below calls.
    /// </summary>
    public class FrmStoreTransferWpfHost : XtraForm
    {
        /// <summary>
        /// The same key drives the permission lookup and serves as the context value in the error
        /// logs written here.
        /// </summary>
        internal const string PermissionKey = "FrmStoreTransfer";

        private StoreTransferEntryService _service;
        internal StoreTransferEntryWpfSurface _surface;
        private FormHelpFlyoutService _helpFlyout;
        private ElementHost _host;
        private PermissionRecord _pr;
        /// <summary>
        /// Once true, OnFormClosing skips the unsaved-changes prompt. It is set when the user
        /// answers No, after a successful save, and when the view right is missing.
        /// </summary>
        private bool _closeConfirmed;
        private readonly bool _isDesignInstance;

        /// <summary>
        /// Checks the LicenseManager first, then whether the process name looks like a Visual
        /// Studio designer host. Any exception while reading the process name is swallowed, and the
        /// result is false.
        /// </summary>
        protected static bool IsInDesignMode
        {
            get
            {
                if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                    return true;
                try
                {
                    string processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                    if (processName.IndexOf("devenv", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        processName.IndexOf("VSDesigner", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// With this path _surface stays null, so the routing properties return false and 0, and
        /// OnFormClosing skips its checks.
        /// </summary>
        public FrmStoreTransferWpfHost()
            : this(0, isDesignInstance: true)
        {
        }

        protected FrmStoreTransferWpfHost(int transferID)
            : this(transferID, isDesignInstance: false)
        {
        }

        private FrmStoreTransferWpfHost(int transferID, bool isDesignInstance)
        {
            _isDesignInstance = isDesignInstance;
            // The name comes from the derived FrmStoreTransfer class, not from this base class.
            Name = nameof(FrmStoreTransfer);
            Text = "سند انتقال المخزن";
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            KeyPreview = true;
            ClientSize = new System.Drawing.Size(1200, 680);

            // Design instances stop here, with layout only and no service or surface.
            if (IsInDesignMode || _isDesignInstance)
                return;

            try
            {
                _service = new StoreTransferEntryService();
                MelroliaAppIcon.Apply(this);
                _helpFlyout = new FormHelpFlyoutService(this);

                _surface = new StoreTransferEntryWpfSurface(this, _service, transferID);
                _host = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
                MelroliaUnsavedMark.Bind(this, _surface.Tracker);

                // A static event keeps every subscriber reachable, so OnStudyClosed removes this
                // handler again when the form closes.
                AppCostSettings.PolicyChanged += OnCostPolicyChanged;
                FormClosed += OnStudyClosed;
            }
            catch
            {
                // Construction errors are swallowed only under the designer; at runtime they
                // propagate to the caller, which in the static openers logs them and shows an
                // error dialog.
                if (IsInDesignMode) return;
                throw;
            }
        }

        /// <summary>
        /// OpenNew and OpenForEdit read these two properties to find an already open window for the
        /// same document.
        /// </summary>
        internal bool IsEditModeForRouting => _surface?.IsEditMode == true;
        internal int CurrentTransferIdForRouting => _surface?.CurrentTransferId ?? 0;

        /// <summary>
        /// Fetched lazily and cached in _pr; OnShown overwrites the cache with a fresh lookup.
        /// CanPostTransfer accepts either the post right or the approve right.
        /// </summary>
        private PermissionRecord PR
            => _pr ?? (_pr = PermissionService.For(PermissionKey));

        private bool CanPostTransfer =>
            PR != null && (PR.CanPost || PR.CanApprove);

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (IsInDesignMode) return;

            try
            {
                // Clears both the WinForms wait cursor and the process-wide WPF override cursor,
                // so neither stays on after the window appears.
                UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;

                _pr = PermissionService.For(PermissionKey);
                if (PR == null || !PR.CanView)
                {
                    MelroliaDialogs.Warn(this, "صلاحيات",
                        "تم إلغاء تحميل الشاشة لأنك لا تملك صلاحية عرض سندات الانتقال.");
                    // Setting the flag first keeps this forced close from running into the
                    // unsaved-changes prompt.
                    _closeConfirmed = true;
                    Close();
                    return;
                }

                _surface.ApplyPermissions(PR);
                _surface.InitializeSurface();

                // The ID is positive when the window was opened through OpenForEdit and 0 for a
                // new document. LoadDocumentAsync is started without being awaited, so OnShown
                // returns while the load runs.
                int id = _surface.CurrentTransferId;
                if (id > 0) _surface.LoadDocumentAsync(id);
                else _surface.FocusSearch();
            }
            catch (Exception ex)
            {
                // The error is logged and shown, but the form stays open.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui,
                    "TransferEntry.OnShown", PermissionKey,
                    userMessage: "حدث خطأ أثناء تحميل الصفحة. يرجى المحاولة مرة أخرى.");
                ClsMain.Instance.ShowErrorAlert(
                    "حدث خطأ أثناء تحميل الصفحة. يرجى المحاولة مرة أخرى.");
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The checks are skipped when another handler has already cancelled, when there is no
            // surface (design instance), and on Windows shutdown or Task Manager closing, so those
            // closes are never blocked.
            if (!e.Cancel && _surface != null
                && e.CloseReason != CloseReason.WindowsShutDown
                && e.CloseReason != CloseReason.TaskManagerClosing)
            {
                // A busy surface blocks closing even when nothing is unsaved.
                if (_surface.IsBusy)
                {
                    e.Cancel = true;
                    _surface.ShowMessage(
                        "اكتمال الخادم نشط بالفعل. يرجى الانتظار إلى اكتمال الفحص ثم إغلاق النافذة.", false);
                }
                else if (!_closeConfirmed && _surface.IsDirty)
                {
                    var answer = MelroliaDialogs.ConfirmYesNoCancel(this,
                        "إغلاق السند",
                        "توجد تغييرات غير محفوظة في سند الانتقال." + Environment.NewLine +
                        "اختر (نعم) للحفظ ثم الإغلاق، أو (لا) للإغلاق دون حفظ.",
                        "نعم، أحفظ ثم أُغلق",
                        "لا، أغلق دون حفظ");
                    // No sets the flag so later closing passes skip the prompt. Cancel keeps the
                    // form open, and so does Yes until SaveThenClose has saved and closes it.
                    if (answer == MelroliaDialogResult.No)
                        _closeConfirmed = true;
                    else
                    {
                        e.Cancel = true;
                        if (answer == MelroliaDialogResult.Yes)
                            SaveThenClose();
                    }
                }
            }
            // The base runs on every path, so FormClosing subscribers see the final value of
            // e.Cancel.
            base.OnFormClosing(e);
        }

        /// <summary>
        /// This is async void because OnFormClosing calls it without awaiting, so every exception
        /// must be caught and reported in here. After a successful save, RequestClose starts a new
        /// close pass that passes OnFormClosing because _closeConfirmed is now true.
        /// </summary>
        private async void SaveThenClose()
        {
            try
            {
                // A failed or refused save leaves the form open with the surface's own message.
                if (_surface != null && await _surface.SaveDocumentAsync())
                {
                    _closeConfirmed = true;
                    RequestClose();
                }
            }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, Messages.MessageTexts.bZ(), Localization2.UiStrings.afU(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error); }
        }

        /// <summary>
        /// BeginInvoke posts the close to the message loop, so it runs after the current handler
        /// has returned. CloseIfAlive checks disposal again because the form can be disposed
        /// between posting and running.
        /// </summary>
        internal void RequestClose()
        {
            if (IsDisposed || Disposing) return;
            BeginInvoke((MethodInvoker)CloseIfAlive);
        }

        /// <summary>
        /// The help content is rebuilt on each toggle and handed to the flyout service.
        /// </summary>
        internal void ToggleHelp() => _helpFlyout.Toggle(BuildEntryHelpContent());

        private void OnCostPolicyChanged(AppCostPolicy policy)
        {
            if (IsDisposed || Disposing || _surface == null) return;
            // The caption refresh is posted to the surface's WPF dispatcher, so it runs on that
            // thread whatever thread raised the event. The event is ignored once the form is
            // disposing or has no surface.
            _surface.Dispatcher.BeginInvoke((Action)(() => _surface.RefreshCostPolicyCaption()));
        }

        public void LoadTransfer(int transferID)
        {
            // IDs of 0 or below, and design instances, are ignored without any message.
            if (_surface == null || transferID <= 0) return;
            _surface.LoadDocumentAsync(transferID);
        }

        /// <summary>
        /// Returns true only when PostDraft reports success. The draft is posted on a thread-pool
        /// thread through Task.Run so the UI stays responsive, and the await resumes on the
        /// captured UI context before any message is shown.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> PostTransferAsync(int transferID)
        {
            if (!CanPostTransfer)
            {
                ShowMessage("لا تملك صلاحية ترحيل السندات.");
                return false;
            }

            try
            {
                var outcome = await System.Threading.Tasks.Task.Run(
                    () => _service.PostDraft(transferID));

                if (outcome.Success)
                {
                    ShowMessage($"تم ترحيل سند الانتقال {outcome.TransferNo} بنجاح. تم تحديث أرصدة المخازن تلقائياً بعد الترحيل.", success: true);
                    return true;
                }

                // Validation failures go to the surface's issue display while the form is still
                // alive; any other failure becomes a plain message.
                if (outcome.IsValidation && _surface != null && !IsDisposed)
                    _surface.ShowIssue(outcome.Message);
                else
                    ShowMessage(outcome.Message);
                return false;
            }
            catch (Exception ex)
            {
                // The log entry carries the transfer ID, and the user gets a generic failure
                // message with a false result.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory,
                    "TransferEntry.Post", PermissionKey, entityRef: "transferID=" + transferID);
                ShowMessage("تعذر ترحيل السند. تحقق من رصيد المخزن المصدر والاتصال بقاعدة البيانات.");
                return false;
            }
        }

        private void ShowMessage(string message) => ShowMessage(message, success: false);

        private void ShowMessage(string message, bool success)
        {
            // When the surface is gone or the form is disposing, messages fall back to global
            // alerts: a plain alert for success and a validation alert for failure.
            if (_surface != null && !IsDisposed && !Disposing)
                _surface.ShowMessage(message, success);
            else if (success)
                ClsMain.Instance.ShowAlert(message);
            else
                ClsMain.Instance.ShowValidationAlert(message);
        }

        private static HelpFlyoutContent BuildEntryHelpContent() => new HelpFlyoutContent
        {
            Title = "شرح سند الانتقال",
            Intro = "يعرض سند الانتقال في قسمين اثنين: رأس السند (الهيدر) في الأعلى، وبنود السند في الجدول أسفله. اضغط F1 لإظهار هذه النبذة مرة أخرى.",
            Topics = new System.Collections.Generic.List<HelpTopicItem>
            {
                new HelpTopicItem("ما معنى الرأس؟", "الرأس هو الشريط الأفقي في أعلى الشاشة، ويملأ حقوله صف واحد من اليسار لليمين (الأنماءالأيمن إلى الأيسر يبدأ بـ رقم السند أقصي اليمين). تشمل الرأس بيانات المستند العامة: رقم/تاريخ الانتقال، المخزن المصدر والهدف، ريال التكلفة/العملة والقاعة، النوع والحالة، إلخ. عندما تكون الحالة جديد يكون الرأس مفتوحاً للتعديل."),
                new HelpTopicItem("ما معنى البنود؟", "البنود هي الجدول الكبير الموجود تحت الرأس مباشرة، ويبدأ برقم (م) في أقصى اليمين ثم الصنف والوحدة وMch_no والرصيد والكمية والتكلفة والعنوان. بنود السند العادي لا تسجل سعار جدولاً (لا يتم تتبع لائحة الأسعار). إضافة بند يعني كتابة بند جديد في <strong>صف فارغ واحد في آخر الجدول</strong> فقط. كل صف آخر معه هو بند مسجل مسبقاً."),
                new HelpTopicItem("هل يمكن التعديل إذا كان الرأس مفتوحاً", "هل يمكن التعديل إذا كان الرأس مفتوحاً"),
                new HelpTopicItem("هل الرأس مسموح بتعديله", "هل الرأس مسموح بتعديله"),
                new HelpTopicItem("هل البنود مسموح بتعديلها", "هل البنود مسموح بتعديلها"),
                new HelpTopicItem("هل يمكن حذف الرأس", "هل يمكن حذف الرأس"),
                new HelpTopicItem("هل يمكن حذف البنود", "هل يمكن حذف البنود"),
                new HelpTopicItem("معنى النجمة (*) في الحقول", "معنى النجمة (*) في الحقول"),
                new HelpTopicItem("القيم المعروضة للتحرير فقطписALAً", "القيم المعروضة للتحرير فقطписALAً"),
                new HelpTopicItem("خلفيات الحقول", "خلفيات الحقول"),
                new HelpTopicItem("التحقق قبل الحفظ والترحيل", "التحقق قبل الحفظ والترحيل"),
            }
        };

        /// <summary>
        /// The host's child is detached before the host is disposed, and the field is nulled so
        /// that a second pass does nothing.
        /// </summary>
        private void OnStudyClosed(object sender, FormClosedEventArgs e)
        {
            AppCostSettings.PolicyChanged -= OnCostPolicyChanged;
            _helpFlyout?.Dispose();
            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }

        private void CloseIfAlive()
        {
            if (!IsDisposed && !Disposing)
                Close();
        }
    }

    /// <summary>
    /// A sealed form type with public constructors, plus static openers that route the user to
    /// existing MDI windows.
    /// </summary>
    public sealed class FrmStoreTransfer : FrmStoreTransferWpfHost
    {
        public FrmStoreTransfer() : base(0) { }
        public FrmStoreTransfer(int transferID) : base(transferID) { }

        public static void OpenNew()
        {
            try
            {
                var mdi = RalveDor.AppForms.Home.MelroliaMainWindow.CurrentMdiParent;
                // Without an MDI parent nothing opens, and only an error dialog appears.
                if (mdi == null)
                {
                    MelroliaDialogs.Error(null, "فتح الشاشة",
                        "تعذر فتح شاشة سند الانتقال.",
                        "تأكد من تسجيل الدخول وفتح النافذة الرئيسية.", null);
                    return;
                }
                // A window counts as an open new document when it is not in edit mode and its
                // title contains the same word that OpenNew puts in the title below.
                var existing = System.Windows.Forms.Application.OpenForms
                    .OfType<FrmStoreTransfer>()
                    .FirstOrDefault(f => !f.IsEditModeForRouting && f.Text.Contains("جديد"));
                if (existing != null) { existing.Activate(); return; }

                // The Text set here replaces the title that the base constructor assigned.
                var frm = new FrmStoreTransfer
                {
                    MdiParent = mdi,
                    Text = "سند انتقال مخزن - مستند جديد",
                };
                frm.Show();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory,
                    "TransferEntry.OpenNew", "FrmStoreTransfer");
                MelroliaDialogs.ErrorFromException(null, "فتح الشاشة", "تعذر فتح سند الانتقال",
                    "يرجى المحاولة مرة أخرى أو التواصل مع الدعم الفني.", ex);
            }
        }

        public static void OpenForEdit(int transferID, string transferNo)
        {
            try
            {
                // Non-positive IDs return quietly without opening anything.
                if (transferID <= 0) return;
                var mdi = RalveDor.AppForms.Home.MelroliaMainWindow.CurrentMdiParent;
                if (mdi == null)
                {
                    MelroliaDialogs.Error(null, "فتح الشاشة",
                        "تعذر فتح شاشة سند الانتقال.",
                        "تأكد من تسجيل الدخول وفتح النافذة الرئيسية.", null);
                    return;
                }
                // A window already showing the same transfer ID is brought to the front instead of
                // a second copy being opened.
                var existing = System.Windows.Forms.Application.OpenForms
                    .OfType<FrmStoreTransfer>()
                    .FirstOrDefault(f => f.CurrentTransferIdForRouting == transferID);
                if (existing != null) { existing.Activate(); return; }

                var frm = new FrmStoreTransfer(transferID)
                {
                    MdiParent = mdi,
                    Text = "سند انتقال مخزن - " + transferNo,
                };
                frm.Show();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory,
                    "TransferEntry.OpenForEdit", "FrmStoreTransfer",
                    entityRef: "Transfer No: " + transferNo);
                MelroliaDialogs.ErrorFromException(null, "فتح الشاشة", "تعذر فتح سند الانتقال",
                    "يرجى المحاولة مرة أخرى أو التواصل مع الدعم الفني.", ex);
            }
        }

        /// <summary>
        /// ToString returns DisplayName, so list and combo controls that call ToString show this
        /// text for each unit entry.
        /// </summary>
        public class ItemUnitComboItem
        {
            public int ItemUnitID { get; set; }
            public string DisplayName { get; set; }
            public string UnitName { get; set; }
            public string Barcode { get; set; }
            public decimal UnitFactory { get; set; }
            public override string ToString() => DisplayName;
        }
    }
}
