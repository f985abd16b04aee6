/*
 * Hosts a WPF panel inside a Windows Forms window and uses it to edit scale profiles, save item
 * links to a profile, and run sync, preview, clear and connection-test jobs through
 * ScaleSyncService. The constructor builds the panel and attaches its events to the Execute*
 * handlers. Load applies permissions, then loads profiles, items and the sync log in that order,
 * because items and log read the selected profile id. Long operations pass from RunOperationAsync
 * through RunSyncAsync or TestConnectionAsync to RunWithStatusAsync, which marks the form busy,
 * runs the service on a thread-pool thread and posts results back with BeginInvoke. _profiles,
 * _items, _loading, _operationRunning and _cts are shared across these paths, and every failure is
 * routed to ShowAndLog.
 */
using App;
using App.Transfers.Views;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Permission;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalveDor.AppForms.Items
{
    public class FrmScaleSyncCenter : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Prefix of every routine name written to the error log, for example
        /// "FrmScaleSyncCenter.OnLoad" or "FrmScaleSyncCenter.btnSaveLinks".
        /// </summary>
        private const string ThisForm = "FrmScaleSyncCenter";
        /// <summary>
        /// The three stored connection-type values; NormalizeConnectionType maps any stored or
        /// selected text onto exactly one of them.
        /// </summary>
        private const string NetworkTcpMode = "TCP";
        private const string ManualMode = "Manual";
        private const string FileTxtMode = "TxtFile";

        private PermissionRecord _pr;
        /// <summary>
        /// Looks up the permission record for the form's Name on first read and caches it; OnLoad
        /// replaces the cached record with a fresh lookup.
        /// </summary>
        private PermissionRecord PR { get { return _pr ?? (_pr = PermissionService.For(this.Name)); } }
        private readonly ClsMain xClsMain = ClsMain.Instance;

        /// <summary>
        /// Form-level service used for calls made on the UI thread; the background lambdas in
        /// TestConnectionAsync and RunSyncAsync create their own ScaleSyncService instead.
        /// </summary>
        private readonly ScaleSyncService _service = new ScaleSyncService(null);
        /// <summary>
        /// Last table returned by GetProfilesTable; Scale_SelectedProfileRow searches it by the
        /// nScaleID column.
        /// </summary>
        private DataTable _profiles;
        /// <summary>
        /// Items table handed to the panel's grid and later passed to SaveScaleItems, so pending
        /// grid edits must be committed into it before saving.
        /// </summary>
        private DataTable _items;
        /// <summary>
        /// Created for each sync run, cancelled by OnScaleCenterFormClosed and disposed and cleared
        /// by ClearOperationBusy.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// True only while LoadProfiles rebuilds the profile list, so ExecuteScaleProfileChanged
        /// ignores profile changes raised in that window.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set by SetOperationBusy and cleared by ClearOperationBusy; each operation entry point
        /// returns at once while it is true, so only one runs at a time.
        /// </summary>
        private bool _operationRunning;

        private System.Windows.Forms.Integration.ElementHost _host;
        private ScaleSyncPanel _surface;
        /// <summary>
        /// Exception caught while building the panel, kept so OnLoad can show it after the form
        /// exists.
        /// </summary>
        private Exception _buildError;
        private System.ComponentModel.IContainer components;

        public FrmScaleSyncCenter()
        {
            // Runs first so Name and the Load handler are set before wpf adds the host and the PR
            // getter can be used.
            InitializeComponent();
            wpf();
        }

        /// <summary>
        /// Runs on Load; when the panel could not be built it reports the stored error and closes
        /// the form, otherwise it applies permissions and fills the screen.
        /// </summary>
        private void OnLoad(object sender, EventArgs e)
        {
            if (_surface == null)
            {
                DaqiqDialogs.ErrorFromException(
                    this, "مركز مزامنة الموازين", "تعذر بناء واجهة مركز المزامنة",
                    ThisForm, _buildError ?? new InvalidOperationException("فشل بناء السطح."));
                // The close is posted with BeginInvoke so it runs after the Load handler has
                // returned rather than inside it.
                BeginInvoke((MethodInvoker)Close);
                return;
            }
            try
            {
                // لقطة الصلاحية نحسبها على خيط الواجهة ثم نطبقها على السطح
                _pr = PermissionService.For(this.Name);
                ApplyScaleSyncPermissions();
                // ApplyScaleSyncPermissions has already queued a close when viewing is denied;
                // returning here skips every data load.
                if (!PR.CanView) return;

                // The schema check runs before the three loads below.
                _service.EnsureSchema();
                // LoadProfiles selects the first profile when none is selected, which gives
                // LoadItems and LoadSyncLog a profile id to read.
                LoadProfiles();
                LoadItems();
                LoadSyncLog();
            }
            catch (Exception ex)
            {
                ShowAndLog(ex, ThisForm + ".OnLoad", "تعذر أداء العملية");
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Selecting the host moves keyboard focus into the WPF content before the panel is
            // asked to focus its profile field.
            if (_host != null && !_host.IsDisposed) _host.Select();
            _surface?.FocusProfile();
        }

        private void wpf()
        {
            // Right-to-left layout is set before the panel is created and added.
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            try
            {
                _surface = new ScaleSyncPanel();

                // مصادر القوائم المنسدلة
                _surface.SetConnectionItems(BuildConnectionTypesTable().DefaultView);
                // The table builder is called twice so each kind selector gets its own DataTable
                // and view rather than sharing one current position.
                _surface.SetKindItems(BuildValueKindsTable().DefaultView, BuildValueKindsTable().DefaultView);

                // إشعارات السطح ← نفس منطق النموذج
                _surface.ProfileChanged += ExecuteScaleProfileChanged;
                _surface.BarcodeLayoutChanged += ExecutePreviewPlaceholder;
                _surface.RefreshRequested += ExecuteScaleRefresh;
                _surface.NewProfileRequested += ExecuteNewScaleProfile;
                _surface.SaveProfileRequested += ExecuteSaveScaleProfile;
                _surface.SaveLinksRequested += ExecuteSaveScaleLinks;
                _surface.TestConnectionRequested += ExecuteScaleConnectionTest;
                _surface.PreviewRequested += ExecuteScalePreviewItems;
                _surface.SyncSelectedRequested += ExecuteSyncSelectedToScale;
                _surface.SyncAllRequested += ExecuteSyncAllToScale;
                _surface.RetryFailedRequested += ExecuteRetryFailedScaleRecords;
                _surface.ClearScaleRequested += ExecuteClearScaleData;
                // Goes through Form.Close, so the FormClosing discard guard also applies to the
                // panel's own close command.
                _surface.CloseRequested += Close;

                BackColor = System.Drawing.Color.FromArgb(246, 248, 252);
                _host = new System.Windows.Forms.Integration.ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
                // حارس الخروج: يُلغَى الإغلاق عند رفض تجاهل التعديلات غير المحفوظة
                FormClosing += OnScaleCenterFormClosing;
                DaqiqUnsavedMark.Bind(this, _surface.Tracker);
                // فك ربط السطح وإتلاف المضيف عند الإغلاق
                FormClosed += OnScaleCenterFormClosed;
                // Blank fields parse as 0 in ExecutePreviewPlaceholder, so this first preview
                // shows an empty sample PLU and value.
                ExecutePreviewPlaceholder();
            }
            catch (Exception ex)
            {
                // Keeps the exception for OnLoad, logs it with TryLogException, and nulls _surface
                // so OnLoad takes its failure branch and the closing handlers skip panel work.
                _buildError = ex;
                RalveDor.Models.DaqiqErrorHandling.TryLogException(
                    ex, RalveDor.Models.DaqiqErrorCategory.Ui,
                    ThisForm + ".wpf", this.Name, null,
                    "تعذر بناء واجهة مركز المزامنة", null, null, null,
                    RalveDor.Models.DaqiqErrorSeverity.Error);
                _surface = null;
            }
        }

        /// <summary>
        /// Lets the close proceed when another handler already cancelled it, when no panel exists,
        /// or on Windows shutdown or a Task Manager close; otherwise the close is cancelled when
        /// ConfirmDiscard returns false.
        /// </summary>
        private void OnScaleCenterFormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.Cancel) return;
            if (_surface == null) return;
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing) return;
            if (!_surface.ConfirmDiscard(this)) e.Cancel = true;
        }

        private void OnScaleCenterFormClosed(object sender, FormClosedEventArgs e)
        {
            // Cancels a running sync token; ObjectDisposedException is caught and ignored.
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }

            // Detaches every handler that wpf attached, in the same order, so the panel holds no
            // references back to this form.
            if (_surface != null)
            {
                _surface.ProfileChanged -= ExecuteScaleProfileChanged;
                _surface.BarcodeLayoutChanged -= ExecutePreviewPlaceholder;
                _surface.RefreshRequested -= ExecuteScaleRefresh;
                _surface.NewProfileRequested -= ExecuteNewScaleProfile;
                _surface.SaveProfileRequested -= ExecuteSaveScaleProfile;
                _surface.SaveLinksRequested -= ExecuteSaveScaleLinks;
                _surface.TestConnectionRequested -= ExecuteScaleConnectionTest;
                _surface.PreviewRequested -= ExecuteScalePreviewItems;
                _surface.SyncSelectedRequested -= ExecuteSyncSelectedToScale;
                _surface.SyncAllRequested -= ExecuteSyncAllToScale;
                _surface.RetryFailedRequested -= ExecuteRetryFailedScaleRecords;
                _surface.ClearScaleRequested -= ExecuteClearScaleData;
                _surface.CloseRequested -= Close;
            }

            // The child is detached before the host is disposed, then both references are cleared.
            if (_host != null) { _host.Child = null; _host.Dispose(); _host = null; }
            _surface = null;
        }

        /// <summary>
        /// _loading يمنع التنفيذ أثناء إعادة بناء المصادر.
        /// </summary>
        private void ExecuteScaleProfileChanged()
        {
            if (_loading) return;
            // Loads the newly selected profile into the fields, then its items and log; any
            // exception is shown through SafeRun.
            SafeRun(() => { Scale_LoadProfileToControls(); LoadItems(); LoadSyncLog(); },
                "تغيير ملف الميزان");
        }

        private void ExecuteScaleRefresh()
        {
            // Profiles are reloaded first so the selection is settled before items and log are
            // read for it.
            SafeRun(() => { LoadProfiles(); LoadItems(); LoadSyncLog(); }, "تحديث البيانات");
        }

        /// <summary>
        /// The async void handlers below only await RunOperationAsync, which catches every
        /// exception, so nothing escapes to the event source; the string names the routine in the
        /// log.
        /// </summary>
        private async void ExecuteScaleConnectionTest()
        {
            await RunOperationAsync(TestConnectionAsync, "btnTestConnection").ConfigureAwait(true);
        }

        private async void ExecuteScalePreviewItems()
        {
            await RunOperationAsync(() => RunSyncAsync(ScaleSyncMode.Preview), FileTxtMode).ConfigureAwait(true);
        }

        private async void ExecuteSyncSelectedToScale()
        {
            await RunOperationAsync(() => RunSyncAsync(ScaleSyncMode.SyncSelected), "btnSyncSelected").ConfigureAwait(true);
        }

        private async void ExecuteSyncAllToScale()
        {
            await RunOperationAsync(() => RunSyncAsync(ScaleSyncMode.SyncAll), "btnSyncAll").ConfigureAwait(true);
        }

        private async void ExecuteRetryFailedScaleRecords()
        {
            await RunOperationAsync(() => RunSyncAsync(ScaleSyncMode.RetryFailed), "btnRetryFailed").ConfigureAwait(true);
        }

        private async void ExecuteClearScaleData()
        {
            await RunOperationAsync(ClearScaleDataAsync, "btnClearSyncData").ConfigureAwait(true);
        }

        /// <summary>
        /// Awaits the work on the UI context and passes any exception to ShowAndLog with the
        /// routine name ThisForm plus "." plus the operation.
        /// </summary>
        private async Task RunOperationAsync(Func<Task> work, string operation)
        {
            try
            {
                await work().ConfigureAwait(true);
            }
            catch (Exception ex) { ShowAndLog(ex, ThisForm + "." + operation, "تعذر أداء العملية"); }
        }

        /// <summary>
        /// Value holds the stored connection constant and Text the label the panel shows.
        /// </summary>
        private DataTable BuildConnectionTypesTable()
        {
            var table = new DataTable();
            table.Columns.Add("Value", typeof(string));
            table.Columns.Add("Text", typeof(string));
            table.Rows.Add(NetworkTcpMode, "شبكة TCP");
            table.Rows.Add(ManualMode, "يدوي");
            table.Rows.Add(FileTxtMode, "ملف نصي");
            return table;
        }

        /// <summary>
        /// Integer codes 0 to 3 match the cases in GetWeighFieldKindName, with 0 as the unused
        /// kind.
        /// </summary>
        private DataTable BuildValueKindsTable()
        {
            var table = new DataTable();
            table.Columns.Add("Value", typeof(int));
            table.Columns.Add("Text", typeof(string));
            table.Rows.Add(0, "غير مستخدم");
            table.Rows.Add(1, "الوزن");
            table.Rows.Add(2, "السعر");
            table.Rows.Add(3, "كمية / قطع");
            return table;
        }

        /// <summary>
        /// Saving needs Add or Edit, syncing needs Export, Approve or Edit, and clearing needs
        /// Delete; without View the user gets an alert and the close is posted. ClearOperationBusy
        /// calls this again after re-enabling all commands, so denied commands are disabled once
        /// more.
        /// </summary>
        private void ApplyScaleSyncPermissions()
        {
            bool canView = PR.CanView;
            bool canSave = PR.CanAdd || PR.CanEdit;
            bool canSync = PR.CanExport || PR.CanApprove || PR.CanEdit;
            bool canClear = PR.CanDelete;
            if (!canView)
            {
                xClsMain.ShowValidationAlert("لا تملك صلاحية عرض مركز مزامنة الموازين.");
                BeginInvoke((MethodInvoker)Close);
                return;
            }
            if (_surface == null) return;
            _surface.SetCommandStates(PR.CanAdd, canSave, canSave, canSync, canSync, canSync, canView, canView, canClear);
            // Profile fields are locked when the user can neither add nor edit.
            SetProfileEditLock(!canSave);
            _surface.SetItemsEditable(canSave);
        }

        private void SetProfileEditLock(bool locked)
        {
            _surface?.SetProfileFieldsLocked(locked);
        }

        /// <summary>
        /// Resets the panel to a blank new profile; clearing ProfileValue makes
        /// GetSelectedProfileId return 0, so a later save sends ScaleProfileID 0.
        /// </summary>
        private void ExecuteNewScaleProfile()
        {
            if (!PR.CanAdd) { xClsMain.ShowValidationAlert("لا تملك صلاحية إضافة بروفايل."); return; }
            _surface.ProfileValue = null;
            SetTextEditValue(ScaleProfileField.ProfileName, "ميزان TMII 768");
            SetTextEditValue(ScaleProfileField.ScaleModel, string.Empty);
            SetTextEditValue(ScaleProfileField.VendorName, string.Empty);
            _surface.ConnectionTypeValue = NetworkTcpMode;
            SetTextEditValue(ScaleProfileField.IPAddress, string.Empty);
            SetTextEditValue(ScaleProfileField.Port, 9100);
            SetTextEditValue(ScaleProfileField.ExportPath, string.Empty);
            // These defaults place the PLU (start 3, length 5) right after the two-character
            // prefix and the primary value (start 8, length 5) right after the PLU, inside a
            // barcode length of 13.
            SetTextEditValue(ScaleProfileField.BarcodePrefix, "21");
            SetTextEditValue(ScaleProfileField.BarcodeLength, 13);
            SetTextEditValue(ScaleProfileField.PluStart, 3);
            SetTextEditValue(ScaleProfileField.PluLength, 5);
            _surface.PrimaryKindValue = 1;
            SetTextEditValue(ScaleProfileField.PrimaryStart, 8);
            SetTextEditValue(ScaleProfileField.PrimaryLength, 5);
            SetTextEditValue(ScaleProfileField.PrimaryDecimals, 3);
            _surface.SecondaryKindValue = 0;
            SetTextEditValue(ScaleProfileField.SecondaryStart, 0);
            SetTextEditValue(ScaleProfileField.SecondaryLength, 0);
            SetTextEditValue(ScaleProfileField.SecondaryDecimals, 0);
            // The new profile is marked default only when no profiles exist yet.
            _surface.IsDefault = (_profiles == null || _profiles.Rows.Count == 0);
            _surface.IsActive = true;
            SetTextEditValue(ScaleProfileField.Notes, string.Empty);
            // The new profile has no links yet, so the grid is cleared, and both dirty flags are
            // reset so the discard prompt does not fire for the defaults alone.
            _surface.SetItemsTable(null);
            _surface.ResetProfileDirty();
            _surface.ResetLinksDirty();
            SetOperationMessage("تم تجهيز بروفايل جديد. اضغط حفظ الملف.");
        }

        /// <summary>
        /// Reads and validates every field, where ReadStrictInt can throw ScaleFieldException,
        /// saves the profile, then reloads the screen.
        /// </summary>
        private void ExecuteSaveScaleProfile()
        {
            if (!PR.CanAdd && !PR.CanEdit) { xClsMain.ShowValidationAlert("لا تملك صلاحية حفظ بروفايل الميزان."); return; }
            try
            {
                var dto = Scale_ReadProfileFromControls();
                _service.SaveProfile(dto);
                DaqiqDialogs.Info(this, "نجاح", "تم حفظ بروفايل الميزان بنجاح.");
                // The id is read from the DTO after saving; when it is positive it is reselected
                // after LoadProfiles, otherwise LoadProfiles picks the first row if nothing is
                // selected.
                var savedId = dto.ScaleProfileID;
                LoadProfiles();
                if (savedId > 0) _surface.ProfileValue = savedId;
                LoadItems();
                LoadSyncLog();
            }
            catch (Exception ex) { ShowAndLog(ex, ThisForm + ".btnSaveProfile", "تعذر حفظ البروفايل"); }
        }

        private void ExecuteSaveScaleLinks()
        {
            if (!PR.CanAdd && !PR.CanEdit) { xClsMain.ShowValidationAlert("لا تملك صلاحية حفظ الربط."); return; }
            _surface.CommitPendingEdits(); // اعتماد خلية الشبكة المفتوحة قبل القراءة من مصدر البيانات
            var profileId = GetSelectedProfileId();
            // Links need an existing profile; a new, unsaved profile has id 0 and is rejected
            // here.
            if (profileId <= 0) { xClsMain.ShowValidationAlert("اختر بروفايل الميزان."); return; }
            try
            {
                _service.SaveScaleItems(profileId, _items);
                DaqiqDialogs.Info(this, "نجاح", "تم حفظ ربط الباك أب مع بروفايل الميزان.");
                // Reloading shows the stored links and resets the links dirty flag.
                LoadItems();
            }
            catch (Exception ex) { ShowAndLog(ex, ThisForm + ".btnSaveLinks", "تعذر حفظ الربط"); }
        }

        /// <summary>
        /// Saves the profile fields (not the links) first, so the test reads the settings shown on
        /// screen, then runs TestConnection off the UI thread.
        /// </summary>
        private async Task TestConnectionAsync()
        {
            if (_operationRunning) return;
            var profileId = GetSelectedProfileId();
            if (profileId <= 0) { xClsMain.ShowValidationAlert("اختر ملف الميزان أولاً."); return; }
            if (!TrySaveProfileAndLinks(profileId, false, "قبل اختبار الاتصال")) return;

            await RunWithStatusAsync("جاري اختبار الاتصال وإرسال رسالة اختبار...", () =>
            {
                var msg = new ScaleSyncService(null).TestConnection(profileId);
                // The lambda runs on a thread-pool thread, so the message dialog is posted back to
                // the UI thread.
                BeginInvoke((MethodInvoker)delegate { DaqiqDialogs.Info(this, "اختبار الاتصال", msg); });
            }, "btnTestConnection").ConfigureAwait(true);
        }

        /// <summary>
        /// Checks the Delete permission and that a profile is selected, asks for confirmation, then
        /// runs the ClearAll mode through RunSyncAsync, which checks permissions again.
        /// </summary>
        private async Task ClearScaleDataAsync()
        {
            if (_operationRunning) return;
            if (!PR.CanDelete) { xClsMain.ShowValidationAlert("لا تملك صلاحية مسح بيانات الميزان."); return; }
            if (GetSelectedProfileId() <= 0) { xClsMain.ShowValidationAlert("اختر بروفايل الميزان أولاً."); return; }

            var answer = DaqiqDialogs.Confirm(
                this, "تأكيد مسح بيانات الميزان",
                "سيتم مسح أصناف الميزان من الملف فقط: PLU و الباركود و الأسعار و النسخة الاحتياطية للصنف.\n"
                + "مسح الملف لا يحذف بروفايل الميزان؛ وحنفظ سجل عمليات مسح الميزان.\n\n"
                + "هل تريد تنفيذ مسح بيانات الميزان الآن؟", "مسح بيانات الميزان", "إلغاء", false, true);
            if (!answer) return;

            await RunSyncAsync(ScaleSyncMode.ClearAll).ConfigureAwait(true);
        }

        private async Task RunSyncAsync(ScaleSyncMode mode)
        {
            if (_operationRunning) return;

            // Preview is allowed to anyone; ClearAll is allowed with Delete; any mode is allowed
            // with Export, Approve or Edit. A user holding only Delete passes for ClearAll but
            // gets the sync alert for SyncAll.
            if (!(mode == ScaleSyncMode.Preview || (mode == ScaleSyncMode.ClearAll && PR.CanDelete) || PR.CanExport || PR.CanApprove || PR.CanEdit))
            {
                xClsMain.ShowValidationAlert(mode == ScaleSyncMode.ClearAll
                    ? "لا تملك صلاحية مسح بيانات الميزان."
                    : "لا تملك صلاحية تنفيذ المزامنة مع الميزان. أي من صلاحيات طباعة/تنفيذ/تصدير تكفي عملياً.");
                return;
            }

            var profileId = GetSelectedProfileId();
            if (profileId <= 0) { xClsMain.ShowValidationAlert("اختر ملف الميزان أولاً."); return; }

            // Links are saved only before the three sending modes; Preview and ClearAll save only
            // the profile.
            bool saveSettings = (mode == ScaleSyncMode.SyncAll || mode == ScaleSyncMode.SyncSelected || mode == ScaleSyncMode.RetryFailed);
            if (!TrySaveProfileAndLinks(profileId, saveSettings, "قبل تنفيذ المزامنة")) return;

            // الصفوف المحددة لحظة الطلب — تُقرأ على خيط الواجهة
            IEnumerable<int> ids = mode == ScaleSyncMode.SyncSelected ? GetSelectedItemIDs() : null;
            // For SyncSelected, ids is never null here, so Any() is safe; an empty selection stops
            // the run.
            if (mode == ScaleSyncMode.SyncSelected && !ids.Any())
            { xClsMain.ShowValidationAlert("اختر صنفاً واحداً على الأقل من جدول الربط."); return; }

            await RunWithStatusAsync("جاري تنفيذ المزامنة وكتابة الملف...", () =>
            {
                // A fresh token source for this run; its token reaches ExecuteSync so a form close
                // can cancel the run.
                _cts = new CancellationTokenSource();
                ScaleSyncResult result = new ScaleSyncService(null).ExecuteSync(profileId, mode, ids, AppSettings2.Default.CurrentUserID, _cts.Token);
                // Reloads and the result dialog run on the UI thread; a null result or Success
                // false shows a warning, and BuildResultText handles the null.
                BeginInvoke((MethodInvoker)delegate
                {
                    SafeRun(() => { LoadItems(); LoadSyncLog(); }, "RefreshAfterSync");
                    if (result != null && result.Success)
                        DaqiqDialogs.Info(this, "نتيجة مزامنة الميزان", BuildResultText(result));
                    else
                        DaqiqDialogs.Warn(this, "نتيجة مزامنة الميزان", BuildResultText(result));
                });
            }, "RunSync").ConfigureAwait(true);
        }

        /// <summary>
        /// Marks the form busy, runs the work with Task.Run and awaits it back on the UI context;
        /// cancellation shows a cancelled message rather than an error, and the finally block
        /// clears the busy state whatever happened.
        /// </summary>
        private async Task RunWithStatusAsync(string status, Action work, string operationName)
        {
            try
            {
                SetOperationBusy(status);
                await Task.Run(work).ConfigureAwait(true);
                SetOperationMessage("تمت العملية.");
            }
            catch (OperationCanceledException) { SetOperationMessage("تم إلغاء العملية."); }
            catch (Exception ex) { ShowAndLog(ex, ThisForm + "." + (operationName ?? "SafeRun"), "تعذر أداء العملية"); }
            finally { ClearOperationBusy(); }
        }

        /// <summary>
        /// Dirty flags are reset only after the matching save returns; on any exception the error
        /// is shown and false tells the caller to abort the operation.
        /// </summary>
        private bool TrySaveProfileAndLinks(int profileId, bool saveLinks, string operationName)
        {
            try
            {
                SaveProfileSilently();
                _surface.ResetProfileDirty();
                if (saveLinks)
                {
                    SaveItemsSilently(profileId);
                    _surface.ResetLinksDirty();
                }
                return true;
            }
            catch (Exception ex)
            {
                ShowAndLog(ex, ThisForm + "." + operationName, "تعذر حفظ إعدادات المزامنة");
                return false;
            }
        }

        /// <summary>
        /// Saves without a success dialog; it does nothing when the user can neither add nor edit
        /// or when no profile is selected.
        /// </summary>
        private void SaveProfileSilently()
        {
            if ((!PR.CanAdd && !PR.CanEdit) || GetSelectedProfileId() <= 0) return;
            // يقرأ كل القيم ويتحقق منها ثم يحفظ البروفايل.
            _service.SaveProfile(Scale_ReadProfileFromControls());
        }

        /// <summary>
        /// Like SaveProfileSilently, it returns quietly without permission, without a profile id or
        /// when no items table has been loaded.
        /// </summary>
        private void SaveItemsSilently(int profileId)
        {
            if ((!PR.CanAdd && !PR.CanEdit) || profileId <= 0 || _items == null) return;
            // اعتماد التعديلات المعلقة في الشبكة قبل الحفظ.
            _surface.CommitPendingEdits();
            _service.SaveScaleItems(profileId, _items);
        }

        /// <summary>
        /// While _loading is true, any ProfileChanged raised during the list rebuild returns early;
        /// the finally block clears the flag even when loading throws.
        /// </summary>
        private void LoadProfiles()
        {
            _loading = true;
            try
            {
                _profiles = _service.GetProfilesTable();
                _surface.SetProfileItems(_profiles.DefaultView);

                // An existing selection is kept; the first row is chosen only when nothing is
                // selected.
                if (_profiles.Rows.Count > 0 && _surface.ProfileValue == null)
                    _surface.ProfileValue = ToInt(_profiles.Rows[0]["nScaleID"]);

                Scale_LoadProfileToControls();
                _surface.ResetProfileDirty();
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// With no profile the grid is emptied but _items keeps its previous table; otherwise the
        /// table is reloaded and its row count shown in the status line.
        /// </summary>
        private void LoadItems()
        {
            var pid = GetSelectedProfileId();
            if (pid <= 0)
            {
                _surface.SetItemsTable(null);
                _surface.ResetLinksDirty();
                return;
            }

            _items = _service.GetScaleItemsTable(pid);
            _surface.SetItemsTable(_items);
            _surface.ResetLinksDirty();
            SetOperationMessage(string.Format("الأصناف المرتبطة: {0} | اضغط معاينة الملف قبل التصدير.", _items.Rows.Count));
        }

        private void LoadSyncLog()
        {
            var pid = GetSelectedProfileId();
            // Passes the id even when it is 0, with 100 as the count argument.
            _surface.SetJobsTable(_service.GetSyncJobs(pid, 100));
        }

        /// <summary>
        /// Leaves the fields unchanged when the selected id has no row; Math.Max clamps barcode
        /// length, PLU start and PLU length to at least 1, so a stored 0 or DBNull shows as 1.
        /// </summary>
        private void Scale_LoadProfileToControls()
        {
            DataRow row = Scale_SelectedProfileRow();
            if (row == null) return;
            SetTextEditValue(ScaleProfileField.ProfileName, ToStr(row["ProfileName"]));
            SetTextEditValue(ScaleProfileField.ScaleModel, ToStr(row["ScaleModel"]));
            SetTextEditValue(ScaleProfileField.VendorName, ToStr(row["VendorName"]));
            _surface.ConnectionTypeValue = NormalizeConnectionType(ToStr(row["ConnectionType"]));
            SetTextEditValue(ScaleProfileField.IPAddress, ToStr(row["IPAddress"]));
            SetTextEditValue(ScaleProfileField.Port, ToInt(row["Port"]));
            SetTextEditValue(ScaleProfileField.ExportPath, ToStr(row["ExportPath"]));
            SetTextEditValue(ScaleProfileField.BarcodePrefix, ToStr(row["BarcodePrefix"]));
            SetTextEditValue(ScaleProfileField.BarcodeLength, Math.Max(1, ToInt(row["BarcodeLength"])));
            SetTextEditValue(ScaleProfileField.PluStart, Math.Max(1, ToInt(row["PLUStart"])));
            SetTextEditValue(ScaleProfileField.PluLength, Math.Max(1, ToInt(row["PLULength"])));
            _surface.PrimaryKindValue = ToInt(row["PrimaryValueKind"]);
            SetTextEditValue(ScaleProfileField.PrimaryStart, ToInt(row["PrimaryValueStart"]));
            SetTextEditValue(ScaleProfileField.PrimaryLength, ToInt(row["PrimaryValueLength"]));
            SetTextEditValue(ScaleProfileField.PrimaryDecimals, ToInt(row["PrimaryValueDecimals"]));
            _surface.SecondaryKindValue = ToInt(row["SecondaryValueKind"]);
            SetTextEditValue(ScaleProfileField.SecondaryStart, ToInt(row["SecondaryValueStart"]));
            SetTextEditValue(ScaleProfileField.SecondaryLength, ToInt(row["SecondaryValueLength"]));
            SetTextEditValue(ScaleProfileField.SecondaryDecimals, ToInt(row["SecondaryValueDecimals"]));
            _surface.IsDefault = ToBoolLoose(row["IsDefault"]);
            _surface.IsActive = ToBoolLoose(row["IsActive"]);
            SetTextEditValue(ScaleProfileField.Notes, ToStr(row["Notes"]));
            ExecutePreviewPlaceholder();
        }

        /// <summary>
        /// Text fields are trimmed; the numeric fields are read in initializer order, so the first
        /// invalid one throws and stops the read. Port is limited to 0 through 65535, the other
        /// numbers only by int.MaxValue.
        /// </summary>
        private ScaleProfileDto Scale_ReadProfileFromControls()
        {
            return new ScaleProfileDto
            {
                ScaleProfileID = GetSelectedProfileId(),
                ProfileName = GetTextEditValue(ScaleProfileField.ProfileName).Trim(),
                ScaleModel = GetTextEditValue(ScaleProfileField.ScaleModel).Trim(),
                VendorName = GetTextEditValue(ScaleProfileField.VendorName).Trim(),
                ConnectionType = NormalizeConnectionType(Convert.ToString(_surface.ConnectionTypeValue)),
                IPAddress = GetTextEditValue(ScaleProfileField.IPAddress).Trim(),
                Port = ReadStrictInt(ScaleProfileField.Port, "منفذ الشبكة", 65535),
                ExportPath = GetTextEditValue(ScaleProfileField.ExportPath).Trim(),
                BarcodePrefix = GetTextEditValue(ScaleProfileField.BarcodePrefix).Trim(),
                BarcodeLength = ReadStrictInt(ScaleProfileField.BarcodeLength, "طول الباركود"),
                PluStart = ReadStrictInt(ScaleProfileField.PluStart, "بداية PLU"),
                PluLength = ReadStrictInt(ScaleProfileField.PluLength, "طول PLU"),
                PrimaryValueKind = ToInt(_surface.PrimaryKindValue),
                PrimaryValueStart = ReadStrictInt(ScaleProfileField.PrimaryStart, "بداية قيمة الوزن"),
                PrimaryValueLength = ReadStrictInt(ScaleProfileField.PrimaryLength, "طول قيمة الوزن"),
                PrimaryValueDecimals = ReadStrictInt(ScaleProfileField.PrimaryDecimals, "عدد منازل قيمة الوزن"),
                SecondaryValueKind = ToInt(_surface.SecondaryKindValue),
                SecondaryValueStart = ReadStrictInt(ScaleProfileField.SecondaryStart, "بداية القيمة الثانوية"),
                SecondaryValueLength = ReadStrictInt(ScaleProfileField.SecondaryLength, "طول القيمة الثانوية"),
                SecondaryValueDecimals = ReadStrictInt(ScaleProfileField.SecondaryDecimals, "منازل القيمة الثانوية"),
                IsDefault = _surface.IsDefault,
                IsActive = _surface.IsActive,
                Notes = GetTextEditValue(ScaleProfileField.Notes).Trim()
            };
        }

        private DataRow Scale_SelectedProfileRow()
        {
            var id = GetSelectedProfileId();
            if (id <= 0 || _profiles == null) return null;
            // Linear search; returns null when the id is 0 or less, no table is loaded, or no row
            // matches.
            return _profiles.Rows.Cast<DataRow>().FirstOrDefault(r => ToInt(r["nScaleID"]) == id);
        }

        private int GetSelectedProfileId()
        {
            // Converts the selected value through ToInt, so null, a missing panel or non-numeric
            // text all give 0.
            return _surface != null ? ToInt(_surface.ProfileValue) : 0;
        }

        /// <summary>نص قيمة حقل عبر حالة السطح.</summary>
        private string GetTextEditValue(ScaleProfileField field)
        {
            return _surface != null ? (_surface.GetFieldText(field) ?? string.Empty) : string.Empty;
        }

        /// <summary>تمرير قيمة إلى حقل عبر حالة السطح.</summary>
        private void SetTextEditValue(ScaleProfileField field, string value)
        {
            _surface?.SetFieldText(field, value);
        }

        /// <summary>تمرير قيمة رقمية إلى حقل عبر حالة السطح.</summary>
        private void SetTextEditValue(ScaleProfileField field, int value)
        {
            // Invariant culture writes ASCII digits whatever the current culture is.
            _surface?.SetFieldText(field, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// يقرأ رقمًا عربيًا أو إنجليزيًا بصرامة دون تمرير أي قيمة غير مفهومة.
        /// الفارغ يعادل صفر؛ والنص غير الرقمي يوقف العملية برسالة عربية.
        /// </summary>
        private int ReadStrictInt(ScaleProfileField field, string fieldName, int maxValue = int.MaxValue)
        {
            int value;
            // The exception carries the field so ShowAndLog can mark it; with a limit the message
            // states the range, for example a port of 70000 yields "0 to 65535".
            if (TryParseIntStrict(GetTextEditValue(field), maxValue, out value)) return value;
            throw new ScaleFieldException(field,
                maxValue == int.MaxValue
                    ? "حقل " + fieldName + " - تحقق من الصيغة."
                    : "حقل " + fieldName + " - القيمة غير صحيحة. أدخل رقماً من 0 إلى " + maxValue.ToString(CultureInfo.InvariantCulture) + ".");
        }

        /// <summary>
        /// Blank text is valid and yields 0. Otherwise the text must parse as a decimal with no
        /// fraction and lie between 0 and maxValue: "12.0" gives 12, while "12.5", "-1" and "65"
        /// with a limit of 64 are rejected.
        /// </summary>
        private static bool TryParseIntStrict(string text, int maxValue, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return true;
            decimal parsed;
            if (!FormKit.TryParseUserDecimal(text, out parsed)) return false;
            if (parsed != decimal.Truncate(parsed) || parsed < 0 || parsed > maxValue) return false;
            value = (int)parsed;
            return true;
        }

        /// <summary>
        /// Reads the id column named by UnitIdField from each selected row, then drops ids of 0 or
        /// less and duplicates, so 3, 0, 3, 7 becomes 3, 7.
        /// </summary>
        private IEnumerable<int> GetSelectedItemIDs()
        {
            var ids = new List<int>();
            foreach (DataRowView rv in _surface.SelectedItemRows)
                ids.Add(ToInt(rv[Localization2.UiStrings.UnitIdField()]));
            return ids.Where(id => id > 0).Distinct().ToList();
        }

        /// <summary>
        /// Sets the running flag first so a second request arriving during the same operation
        /// returns early.
        /// </summary>
        private void SetOperationBusy(string message)
        {
            _operationRunning = true;
            UseWaitCursor = true;
            _surface?.SetBusy(true);
            SetScaleButtonsEnabled(false);
            SetOperationMessage(message);
        }

        private void ClearOperationBusy()
        {
            _operationRunning = false;
            UseWaitCursor = false;
            _surface?.SetBusy(false);
            SetScaleButtonsEnabled(true);
            // Permissions are re-applied only while the form is alive, and the run's token source
            // is disposed here.
            if (!this.IsDisposed) ApplyScaleSyncPermissions();
            if (_cts != null) { _cts.Dispose(); _cts = null; }
        }

        private void SetScaleButtonsEnabled(bool enabled)
        {
            _surface?.SetCommandsEnabled(enabled);
        }

        private void SetOperationMessage(string message)
        {
            _surface?.SetStatus(message ?? string.Empty);
        }

        /// <summary>
        /// A null result gives a fixed message; the file line is appended only when an export path
        /// is present.
        /// </summary>
        private string BuildResultText(ScaleSyncResult r)
        {
            if (r == null) return "لا توجد نتيجة.";
            string file = string.IsNullOrWhiteSpace(r.ExportFilePath) ? "" : "\nالملف: " + r.ExportFilePath;
            return string.Format(
                "الحالة: {0}\nإجمالي الأصناف: {1}\nنجاح: {2}\nفشل: {3}\nالرسالة: {4}{5}",
                ScaleSyncTexts.StatusText(r.Status), r.TotalItems, r.SuccessCount, r.FailedCount, r.Message, file);
        }

        private void ExecutePreviewPlaceholder()
        {
            if (_surface == null) return;
            string wprefix = GetTextEditValue(ScaleProfileField.BarcodePrefix).Trim();
            int pluLength, primaryLength, primaryDecimals;
            // Each length is capped at 64; when any of the three fails to parse, a warning text
            // replaces the sample.
            if (!TryParseIntStrict(GetTextEditValue(ScaleProfileField.PluLength), 64, out pluLength) ||
                !TryParseIntStrict(GetTextEditValue(ScaleProfileField.PrimaryLength), 64, out primaryLength) ||
                !TryParseIntStrict(GetTextEditValue(ScaleProfileField.PrimaryDecimals), 64, out primaryDecimals))
            {
                _surface.SetBarcodeVisual("البروفايل الحالي يحتوي أرقاماً غير صحيحة." + Environment.NewLine + Environment.NewLine + "صحح الحقول الرقمية قبل عمل معاينة الملف.");
                return;
            }

            string fieldKind = GetWeighFieldKindName(ToInt(_surface.PrimaryKindValue));
            // The PLU sample is pluLength minus 3 zeros (at least one) followed by "001", trimmed
            // from the left to pluLength: length 5 gives "00001", length 2 gives "0001" trimmed to
            // "01".
            string samplePlu = new string('0', Math.Max(1, pluLength - 3)) + "001";
            if (samplePlu.Length > pluLength) samplePlu = samplePlu.Substring(samplePlu.Length - pluLength);

            string sampleValue = "10275";
            // The value sample is cut from the right or padded with leading zeros: length 5 keeps
            // "10275", 3 gives "102", 7 gives "0010275".
            if (sampleValue.Length > primaryLength) sampleValue = sampleValue.Substring(0, primaryLength);
            else sampleValue = sampleValue.PadLeft(primaryLength, '0');

            string separator = Localization2.UiStrings.FieldSeparator();
            _surface.SetBarcodeVisual(
                "البروفايل الحالي يحتوي أرقاماً غير صحيحة." + Environment.NewLine +
                "مثال الباركود الناتج: " + Environment.NewLine +
                wprefix + separator + samplePlu + separator + sampleValue + Environment.NewLine + Environment.NewLine +
                "البادئة: " + (wprefix.Length == 0 ? "غير محددة" : wprefix) + Environment.NewLine + Environment.NewLine +
                "رقم الصنف: " + samplePlu + Environment.NewLine + Environment.NewLine +
                "نوع قيمة الوزن: " + fieldKind + " | المنازل العشرية: " + primaryDecimals.ToString());
        }

        private string GetWeighFieldKindName(int kind)
        {
            // Codes match BuildValueKindsTable; any other code shows the unused label.
            switch (kind)
            {
                case 1: return "الوزن";
                case 2: return "السعر";
                case 3: return "كمية / قطع";
                default: return "غير مستخدم";
            }
        }

        /// <summary>
        /// A null action is ignored; any exception goes to ShowAndLog, with "SafeRun" as the
        /// routine when no name is given.
        /// </summary>
        private void SafeRun(Action action, string operationName)
        {
            try { if (action != null) action(); }
            catch (Exception ex) { ShowAndLog(ex, ThisForm + "." + (operationName ?? "SafeRun"), "تعذر أداء العملية"); }
        }

        private void ShowAndLog(Exception ex, string routine, string uiMessage)
        {
            // رسائل التحقق من الإدخال ليست أعطالاً حقيقية: تُعرض كتنبيه دون تسجيل
            if (ex is InvalidOperationException && RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                // ScaleFieldException derives from InvalidOperationException, so when it is judged
                // user-facing, the failing field is marked on the panel as well.
                var fieldEx = ex as ScaleFieldException;
                if (fieldEx != null) _surface?.ShowFieldError(fieldEx.Field, fieldEx.Message);
                SetOperationMessage(ex.Message);
                DaqiqDialogs.Warn(this, "مركز مزامنة الموازين", uiMessage + Environment.NewLine + ex.Message); return;
            }
            // A failure while logging is swallowed so the error dialog below is still shown.
            try { RalveDor.Models.DaqiqErrorHandling.LogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, routine, this.Name, null, uiMessage, null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error); }
            catch (Exception) { }
            SetOperationMessage(uiMessage);
            DaqiqDialogs.ErrorFromException(this, "مركز مزامنة الموازين", uiMessage, ThisForm, ex);
        }

        /// <summary>
        /// Trimmed and compared case-insensitively: "txt", "File" and "RTEClient" map to TxtFile,
        /// "tcp" maps to TCP, and blank or unknown text falls back to Manual.
        /// </summary>
        private static string NormalizeConnectionType(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Equals("ملف TXT", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("TXT", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("File", StringComparison.OrdinalIgnoreCase))
                return FileTxtMode;
            if (value.Equals(NetworkTcpMode, StringComparison.OrdinalIgnoreCase))
                return NetworkTcpMode;
            if (value.Equals(FileTxtMode, StringComparison.OrdinalIgnoreCase) ||
                value.Equals("RTEClient", StringComparison.OrdinalIgnoreCase))
                return FileTxtMode;
            return ManualMode;
        }

        private static string ToStr(object value)
        {
            // DBNull and null become empty, and other values are trimmed.
            if (value == null || value == DBNull.Value) return string.Empty;
            return Convert.ToString(value)?.Trim() ?? string.Empty;
        }

        private static int ToInt(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            int result;
            // Parses the value's string form, so 12 or "12" give 12, while "abc", true or a
            // decimal such as 5.0 give 0.
            return int.TryParse(Convert.ToString(value), out result) ? result : 0;
        }

        // تحليل مرن للقيمة البولية: bool أو رقم أو نص «1»/«0»/true/false
        private static bool ToBoolLoose(object value)
        {
            if (value == null || value == DBNull.Value) return false;
            if (value is bool) return (bool)value;
            // The numeric types are non-zero for true; anything else goes through its string form,
            // so a decimal 1 gives true while 1.0 or "yes" give false.
            if (value is byte) return (byte)value != 0;
            if (value is short) return (short)value != 0;
            if (value is int) return (int)value != 0;
            if (value is long) return (long)value != 0;
            var s = Convert.ToString(value)?.Trim();
            if (s == "1") return true;
            if (s == "0") return false;
            bool b;
            return bool.TryParse(s, out b) && b;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1080, 600);
            this.MinimumSize = new System.Drawing.Size(900, 560);
            this.Name = "FrmScaleSyncCenter";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "مركز مزامنة الموازين";
            this.Load += new System.EventHandler(this.OnLoad);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Carries the field that failed strict parsing; being an InvalidOperationException lets
        /// ShowAndLog's validation branch show it as a field error instead of logging it.
        /// </summary>
        private sealed class ScaleFieldException : InvalidOperationException
        {
            public ScaleFieldException(ScaleProfileField field, string message) : base(message)
            {
                Field = field;
            }

            public ScaleProfileField Field { get; }
        }
    }
}
