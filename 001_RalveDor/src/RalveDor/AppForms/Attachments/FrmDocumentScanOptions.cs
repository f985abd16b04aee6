/*
 * Shows a borderless dialog hosting a WPF scanner-settings surface through an ElementHost, and
 * returns the chosen options in Result. On load it checks view permission, then fills the device
 * list and default values; without permission, commands stay disabled until OnShown confirms
 * access. Every input change recomputes whether Start is enabled. Start validates the fields in a
 * fixed order, makes sure the attachment root exists when storing in the system, and only then
 * builds Result and sets DialogResult to OK. Surface event handlers are detached and the host is
 * disposed when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;

namespace RalveDor.AppForms.Attachments
{
    /// <summary>
    /// Hosts the WPF scanner settings surface inside a WinForms form.
    /// </summary>
    public partial class FrmDocumentScanOptions
        : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Inclusive DPI bounds used by TryGetResolution and quoted in the resolution error
        /// message.
        /// </summary>
        private const int MinResolutionDpi = 75;
        private const int MaxResolutionDpi = 600;
        private const string ScreenKey = "FrmDocumentScanOptions";

        private readonly DocumentAttachmentService _service =
            new DocumentAttachmentService();

        private ElementHost _host;
        private global::AiTopicModels.ExportView _surface;
        /// <summary>
        /// False until permission is confirmed; it gates both StartEnabled and StartScan.
        /// </summary>
        private bool _permitted;

        /// <summary>Selected options after DialogResult == OK.</summary>
        public DocumentScanOptionsModel Result { get; private set; }

        public FrmDocumentScanOptions()
        {
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!CreateScanSurface())
                return;

            // Without permission the surface stays visible but its commands are disabled and no
            // devices or defaults are loaded.
            _permitted = PermissionService.For(ScreenKey).CanView;
            if (!_permitted)
            {
                _surface.SetCommandsEnabled(false);
                return;
            }

            BindScanDevices();
            BindDefaults();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            if (!PermissionUI.EnsureCanView(ScreenKey, this))
            {
                // Posted so the close runs after OnShown returns instead of during it.
                BeginInvoke(new Action(Close));
                return;
            }

            // If EnsureCanView passes after OnLoad found no permission, commands are enabled and
            // the skipped device and default binding is done here.
            if (!_permitted && _surface != null)
            {
                _permitted = true;
                _surface.SetCommandsEnabled(true);
                BindScanDevices();
                BindDefaults();
            }

            if (_host != null && !_host.IsDisposed)
                _host.Select();

            _surface?.QueueFocus();
        }

        private bool CreateScanSurface()
        {
            try
            {
                _surface = new global::AiTopicModels.ExportView();
                _surface.StartRequested += StartScan;
                _surface.CancelRequested += CancelDialog;
                _surface.BrowseRequested += BrowseForFolder;
                // Refresh requests reuse the initial binding method, which also recomputes the
                // Start state.
                _surface.RefreshDevicesRequested += BindScanDevices;
                _surface.InputChanged += RefreshStartState;
                _surface.DragRequested += DragWindow;

                BackColor = Color.FromArgb(246, 248, 252);
                _host = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
                // Cleanup is registered only when the surface was created, so DisposeScanSurface
                // always has a surface to detach.
                FormClosed += DisposeScanSurface;
                return true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex,
                    MelroliaErrorCategory.Ui, "Attachment.ScanSurfaceCreate",
                    ScreenKey, sourceService: CorePermissionCatalog.DocumentsModule,
                    severity: MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this,
                    RalveDor.Classes.VisualStyle.QuickErrorTitle,
                    "تعذر تجهيز نافذة خيارات الماسح الضوئي.",
                    "فشل إنشاء مكوّن الإعدادات.",
                    ex);
                // Deferred close from inside OnLoad; returning false stops OnLoad from continuing.
                BeginInvoke(new Action(Close));
                return false;
            }
        }

        private void DisposeScanSurface(object sender, FormClosedEventArgs e)
        {
            if (_surface != null)
            {
                _surface.StartRequested -= StartScan;
                _surface.CancelRequested -= CancelDialog;
                _surface.BrowseRequested -= BrowseForFolder;
                _surface.RefreshDevicesRequested -= BindScanDevices;
                _surface.InputChanged -= RefreshStartState;
                _surface.DragRequested -= DragWindow;
            }

            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }

            _surface = null;
        }

        private void DragWindow()
        {
            // The form has no border, so dragging is done through the surface's drag request.
            global::AiTopicModels.UiKit.DragFormByCaption(this);
        }

        private void BindScanDevices()
        {
            if (_surface == null) return;

            // A null list from the service is treated as empty. The third argument flags the
            // no-device state, and the status text includes the device count.
            List<string> devices = _service.GetScanDevices()
                ?? new List<string>();
            _surface.UpdateDevices(devices, devices.Count > 0
                ? "تم العثور على " + devices.Count.ToString(CultureInfo.InvariantCulture) + " جهاز ماسح ضوئي."
                : "لم يتم العثور على جهاز ماسح متاح محلياً.", devices.Count == 0);
            RefreshStartState();
        }

        private void BindDefaults()
        {
            if (_surface == null) return;

            Text = "خيارات المسح الضوئي";
            string root = DocumentAttachmentPathHelper.GetConfiguredAttachmentRoot();
            // The subtitle names the configured root, or says a folder will be requested when
            // saving if none is configured.
            _surface.Subtitle = string.IsNullOrWhiteSpace(root)
                ? "سيُطلب تحديد مجلد المرفقات عند تنفيذ الحفظ في النظام."
                : "الحفظ في النظام الداخلي: " + root;

            // The default file name is "Scan_" followed by the current local date and time down to
            // seconds, formatted with the invariant culture.
            _surface.FileName = "Scan_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            _surface.OutputType = "PDF";
            _surface.DpiText = "300";
            _surface.ColorMode = "Grayscale";
            _surface.StoreInSystem = true;
            _surface.SaveExtraCopy = false;
            // Recomputed because the defaults change the inputs that Start depends on.
            RefreshStartState();
        }

        private void RefreshStartState()
        {
            if (_surface == null) return;
            // Start requires permission, a device, a file name and at least one storage target;
            // the DPI value is checked only when Start is pressed.
            _surface.StartEnabled = _permitted
                && !string.IsNullOrWhiteSpace(_surface.DeviceName)
                && !string.IsNullOrWhiteSpace(_surface.FileName)
                && (_surface.StoreInSystem || _surface.SaveExtraCopy);
        }

        private void BrowseForFolder()
        {
            if (_surface == null) return;

            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "اختر مجلداً لحفظ نسخة إضافية من الملف.";
                // The extra-copy path changes only when the user confirms the folder dialog.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    _surface.ExtraCopyPath = dialog.SelectedPath;
            }
        }

        private void CancelDialog()
        {
            // Result stays null on cancel; it is assigned only by StartScan.
            DialogResult = DialogResult.Cancel;
        }

        private void StartScan()
        {
            // Values are read once up front so that validation and Result use the same snapshot.
            if (_surface == null || !_permitted) return;

            string deviceName = _surface.DeviceName;
            string outputFileName = _surface.FileName;
            bool storeInSystem = _surface.StoreInSystem;
            bool saveExtraCopy = _surface.SaveExtraCopy;
            string extraCopyPath = _surface.ExtraCopyPath;

            // Validation stops at the first failure in this order: device, file name, DPI, storage
            // choice, extra-copy folder. Each failure marks its own field and leaves the dialog
            // open.
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                _surface.SetDeviceError("اختر جهاز الماسح الضوئي أولاً.");
                return;
            }

            if (string.IsNullOrWhiteSpace(outputFileName))
            {
                _surface.SetFileNameError("اكتب اسم الملف الناتج.");
                return;
            }

            int resolutionDpi;
            if (!TryGetResolution(_surface.DpiText, out resolutionDpi))
            {
                _surface.SetDpiError("الدقة يجب أن تكون رقماً صحيحاً بين "
                    + MinResolutionDpi.ToString() + " و "
                    + MaxResolutionDpi.ToString() + " نقطة/إنش.");
                return;
            }

            if (!storeInSystem && !saveExtraCopy)
            {
                _surface.ShowStorageError("اختر بديلاً واحداً للتخزين على الأقل.");
                return;
            }

            if (saveExtraCopy && string.IsNullOrWhiteSpace(extraCopyPath))
            {
                _surface.SetExtraPathError("أدخل مجلداً صالحاً للنسخة الإضافية.");
                return;
            }

            // External backup must not update the system attachment root.
            if (storeInSystem)
            {
                try
                {
                    // A cancellation here keeps the dialog open silently; any other failure is
                    // logged and reported, and Result is not set.
                    DocumentAttachmentPathHelper.EnsureConfiguredAttachmentRoot(this, false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex,
                        MelroliaErrorCategory.General, "Attachment.ScanRootEnsure",
                        ScreenKey, sourceService: CorePermissionCatalog.DocumentsModule,
                        severity: MelroliaErrorSeverity.Error);
                    MelroliaDialogs.ErrorFromException(this,
                        RalveDor.Classes.VisualStyle.ActionSaveTitle,
                        "تعذر تجهيز مجلد حفظ المرفقات. ألغِ الحفظ داخل النظام أو فعّل نسخة إضافية.",
                        "فشل التأكد من مجلد المرفقات.",
                        ex);
                    return;
                }
            }

            // Device name, file name and folder are trimmed; a null extra-copy path becomes an
            // empty string.
            Result = new DocumentScanOptionsModel
            {
                DeviceName = deviceName.Trim(),
                OutputFileName = outputFileName.Trim(),
                OutputType = _surface.OutputType,
                ResolutionDpi = resolutionDpi,
                ColorMode = _surface.ColorMode,
                StoreInSystem = storeInSystem,
                SaveExtraCopy = saveExtraCopy,
                ExtraCopyFolder = (extraCopyPath ?? string.Empty).Trim()
            };

            // Setting DialogResult ends a modal ShowDialog, so Result must already be assigned at
            // this point.
            DialogResult = DialogResult.OK;
        }

        private static bool TryGetResolution(string text, out int resolution)
        {
            resolution = 0;
            decimal parsed;

            // Parsing goes through the app's user-decimal parser, so the text is read as a
            // decimal, not an integer.
            if (string.IsNullOrWhiteSpace(text)
                || !FormKit.TryParseUserDecimal(text, out parsed))
                return false;

            // Only whole values within the bounds pass. For example, "300" and "300.0" give 300,
            // while "300.5", "72" and "601" are rejected; 75 and 600 themselves are accepted.
            if (parsed != decimal.Truncate(parsed)
                || parsed < MinResolutionDpi
                || parsed > MaxResolutionDpi)
                return false;

            resolution = (int)parsed;
            return true;
        }
    }
}
