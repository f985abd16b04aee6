/*
 * Hosts a WPF accounts surface inside a WinForms form through an ElementHost built in the
 * constructor. When the form is first shown, it checks view permission, then loads the surface
 * asynchronously and, if asked at construction, opens a new-account editor whose callback
 * refreshes the surface. If loading fails, it logs the error, warns the user and opens a modal
 * account dialog instead.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using Localization2;
using Messages;

namespace RalveDor.AppForms.Accounts.WpfNative;

public sealed class FrmAccountsNativeWpfHost : XtraForm
{
    /// <summary>
    /// Fixed at construction and read only in OnShown, after the surface has loaded.
    /// </summary>
    private readonly bool _startNew;
    private System.Windows.Forms.Integration.ElementHost? _host;
    private AccountsNativeWpfSurface? _surface;

    public FrmAccountsNativeWpfHost() : this(false)
    {
    }

    public FrmAccountsNativeWpfHost(bool startNew)
    {
        _startNew = startNew;
        Text = UiStrings.akn();
        Name = UiStrings.aKs();
        StartPosition = FormStartPosition.Manual;
        WindowState = FormWindowState.Normal;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        MinimumSize = new Size(1100, 680);
        // The surface is created here, before OnShown runs, which is why OnShown can dereference
        // it with the null-forgiving operator.
        InitHost();
    }

    private void InitHost()
    {
        _surface = new AccountsNativeWpfSurface();
        _host = new System.Windows.Forms.Integration.ElementHost
        {
            Dock        = DockStyle.Fill,
            Child       = _surface,
        };
        Controls.Add(_host);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);

        // When the check fails, Close is posted through BeginInvoke rather than called directly
        // inside the Shown handler, and nothing is loaded.
        if (!PermissionUI.EnsureCanView(UiStrings.ael(), this))
        {
            BeginInvoke(new Action(Close));
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the editor and message box
            // calls that follow require.
            await _surface!.InitializeAsync().ConfigureAwait(true);

            if (_startNew)
            {
                FrmAccountEditorWpf.OpenNewInTabOrDialog(this, 0, async () =>
                {
                    await _surface!.RefreshAsync().ConfigureAwait(true);
                });
            }
        }
        catch (Exception ex)
        {
            DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, MessageTexts.aGN(), Name, null, MessageTexts.aGn(), null, null, null, DaqiqErrorSeverity.Error);
            MessageBox.Show(MessageTexts.aGO(), UiStrings.kH(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Any exception from loading or from opening the new-account editor ends here and
            // falls back to the modal dialog.
            OpenHostedWpfAccountEditor();
        }
    }

    private void OpenHostedWpfAccountEditor()
    {
        try
        {
            // The using declaration disposes the dialog once ShowDialog returns.
            using var editor = new FrmAccountAddEdit();
            _ = editor.ShowDialog(this);
        }
        catch (Exception ex)
        {
            DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, UiStrings.IOU(), Name, null, UiStrings.IOu(), null, null, null, DaqiqErrorSeverity.Error);
            MessageBox.Show(UiStrings.IOV(), UiStrings.kH(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && _host is not null)
        {
            // The WPF child is detached before the host is disposed and the field is cleared.
            _host.Child = null;
            _host.Dispose();
            _host = null;
        }
        base.Dispose(disposing);
    }
}
