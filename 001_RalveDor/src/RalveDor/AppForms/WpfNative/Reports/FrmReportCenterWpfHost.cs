/*
 * Windows Forms window that shows the report center as a WPF surface inside an ElementHost filling
 * the form, laid out right-to-left. The surface is created in the constructor but initialized only
 * once the form is shown. It is detached and released when the form closes. An initialization
 * failure is logged and shown in an error dialog instead of propagating.
 */
#nullable disable
using System;
using DevExpress.XtraEditors;
using RalveDor.Models;
using Localization2;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using WpfMouse = System.Windows.Input.Mouse;

namespace RalveDor.AppForms.WpfNative.Reports;

/// <summary>
/// XtraForm host for the report center; hosts a WPF root element via ElementHost.
/// </summary>
public sealed class FrmReportCenterWpfHost : XtraForm
{
    private ElementHost? _host;
    private ReportCenterWpfSurface? _surface;

    public FrmReportCenterWpfHost()
    {
        Name = UiStrings.MelroliaReportsWpfHost();
        Text = UiStrings.ReportCenterWpfHostText();
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        StartPosition = FormStartPosition.Manual;
        WindowState = FormWindowState.Normal;
        MinimumSize = new Size(900, 560);

        _surface = new ReportCenterWpfSurface();
        _host = new ElementHost
        {
            Dock = DockStyle.Fill,
            Child = _surface
        };
        Controls.Add(_host);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            // Clears both the WinForms wait cursor and any application-wide WPF cursor override
            // before initialization, so neither stays busy-looking.
            UseWaitCursor = false;
            WpfMouse.OverrideCursor = null;
            _surface.InitializeSurface();
        }
        catch (Exception ex)
        {
            MelroliaErrorHandling.TryLogException(
                ex,
                MelroliaErrorCategory.Ui,
                UiStrings.InternalErrorCode(),
                Name,
                userMessage: UiStrings.ReportWpfHostInitializationProblem());
            MelroliaDialogs.ErrorFromException(
                this,
                UiStrings.ReportCenterWpfHostText(),
                UiStrings.ReportWpfHostInitializationProblem(),
                UiStrings.StringOrEmpty(),
                ex);
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (_host != null)
        {
            // Detaches the WPF surface before disposing the host, then drops both references so
            // later code sees nulls.
            _host.Child = null;
            _host.Dispose();
            _host = null;
        }

        _surface = null;
        base.OnFormClosed(e);
    }
}
