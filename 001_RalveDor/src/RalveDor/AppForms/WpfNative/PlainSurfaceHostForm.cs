using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// The plainest host a navigation entry can open when the first commit lacks its form: a
    /// window with one WPF surface in an ElementHost, built when the form is shown.
    /// </summary>
    public abstract class PlainSurfaceHostForm : XtraForm
    {
        private System.Windows.Forms.Integration.ElementHost _host;

        protected PlainSurfaceHostForm(string permissionKey, string title)
        {
            Name = permissionKey;
            Text = title;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(1100, 700);
        }

        /// <summary>Whether the signed-in user may edit on this screen (add or edit right).</summary>
        protected bool CanEdit
        {
            get
            {
                RalveDor.Permission.PermissionRecord record = RalveDor.Permission.PermissionService.For(Name);
                return record != null && (record.CanAdd || record.CanEdit);
            }
        }

        protected abstract System.Windows.UIElement BuildSurface();

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            System.Windows.UIElement surface = BuildSurface();
            _host = new System.Windows.Forms.Integration.ElementHost { Dock = DockStyle.Fill, Child = surface };
            Controls.Add(_host);
            (surface as PlainListSurface)?.InitializeSurface();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_host != null) { _host.Child = null; _host.Dispose(); _host = null; }
            base.OnFormClosed(e);
        }
    }
}
