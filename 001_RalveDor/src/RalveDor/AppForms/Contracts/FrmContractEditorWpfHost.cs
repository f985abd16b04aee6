/*
 * Windows Forms window that hosts the WPF contract editor surface inside an ElementHost filling
 * the client area. When first shown, it checks view permission and the contracts module gate; for
 * a new contract it also requires add permission and a template choice, and it closes itself if
 * any of these fail. It then builds the surface, wires its close and save events, attaches it to
 * the host before initializing it, and takes the window title from it. Closing is cancelled when
 * the surface declines to leave, and after closing the handlers are unhooked and the host is
 * released.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Contracts;

/// <summary>المضيف لمحرّر العقود WPF: الصّفحة بكاملها WPF أصليّة.</summary>
public class FrmContractEditorWpfHost : XtraForm
{
    private ElementHost? _host;
    private ContractEditorWpfSurface? _surface;
    private readonly int _contractId;
    private readonly int _templateId;
    /// <summary>
    /// Permission record name used for both the view check and the add check.
    /// </summary>
    private const string PermissionKey = "FrmContracts";

    /// <summary>
    /// Stays 0 unless the surface raises Saved, so callers can tell whether a save happened.
    /// </summary>
    public int SavedContractID { get; private set; }

    public FrmContractEditorWpfHost() : this(0, 0)
    {
    }

    public FrmContractEditorWpfHost(int contractId) : this(contractId, 0) { }

    private FrmContractEditorWpfHost(int contractId, int templateId)
    {
        _contractId = contractId;
        _templateId = templateId;
        Name = "FrmContractEditorWpfHost";
        // Provisional title, replaced by the surface's own title once the surface is initialized.
        Text = contractId > 0 ? "دفتر العقود" : "عقد جديد";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(1280, 800);
        WindowState = FormWindowState.Normal;
        RalveDor.Models.DaqiqAppIcon.Apply(this);
        BackColor = DaqiqScreenHostPolicy.PageColor;
        _host = new ElementHost { Dock = DockStyle.Fill, BackColor = BackColor };
        Controls.Add(_host);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            var rec = PermissionService.For(PermissionKey);
            if (rec == null || !rec.CanView)
            {
                DaqiqDialogs.Warn(this, "تحذير", "لا تملك صلاحية عرض دفتر العقود.");
                Close();
                return;
            }

            if (!ContractsModuleGate.EnsureEnabled(this))
            {
                Close();
                return;
            }

            var templateId = _templateId;
            // A new contract with no template needs add permission and a picked template, and
            // cancelling the picker closes the window.
            if (_contractId <= 0 && templateId <= 0)
            {
                if (!rec.CanAdd)
                {
                    DaqiqDialogs.Warn(this, "تحذير", "لا تملك صلاحية إضافة عقد جديد.");
                    Close();
                    return;
                }

                using (var picker = new ContractTemplatePickerDialog())
                {
                    if (picker.ShowDialog(this) != DialogResult.OK)
                    {
                        Close();
                        return;
                    }

                    templateId = picker.SelectedTemplateId;
                }
            }

            _surface = new ContractEditorWpfSurface(this, _contractId, templateId);
            _surface.CloseRequested += CloseFromSurface;
            _surface.Saved += OnSurfaceSaved;
            // Recreates the host if it has been disposed, so the surface is given a live parent.
            if (_host == null || _host.IsDisposed)
            {
                _host = new ElementHost { Dock = DockStyle.Fill, BackColor = BackColor };
                Controls.Add(_host);
            }

            _host.Child = _surface;
            _surface.InitializeSurface(); // بعد تعيين النافذة المالكة حتى تظهر حوارات الصواني والتأكيد طبقة واحدة.
            Text = _surface.WindowTitle;
        }
        catch (Exception ex)
        {
            DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "FrmContractEditorWpfHost.Show", Name, null,
                "تعذّر فتح دفتر العقود.", null, null, null, DaqiqErrorSeverity.Error);
            DaqiqDialogs.Error(this, "دفتر العقود", "تعذّر فتح دفتر العقود.", "خطأ");
            Close();
        }
    }

    private void OnSurfaceSaved(int contractId)
    {
        SavedContractID = contractId;
        if (_surface != null) Text = _surface.WindowTitle;
    }

    private void CloseFromSurface() => Close();

    /// <summary>
    /// Close requests raised by the surface pass through here as well, so a declined leave cancels
    /// them too.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_surface != null && !_surface.ConfirmLeave())
        {
            e.Cancel = true;
            return;
        }

        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (_surface != null)
        {
            // The handlers are removed and the child is detached before the host is disposed, so
            // the closed form keeps no link to the surface.
            _surface.CloseRequested -= CloseFromSurface;
            _surface.Saved -= OnSurfaceSaved;
        }

        if (_host != null)
        {
            _host.Child = null;
            _host.Dispose();
            _host = null;
        }

        base.OnFormClosed(e);
    }
}
