/*
 * Settings window that hosts a WPF system log viewer, optionally narrowed by a correlation filter
 * handed to the viewer. InitializeSurfaceContent uses the viewer created in BuildSurface, so it
 * depends on BuildSurface running first. Closing the form shuts the viewer down if one was built.
 */
using System.Windows;
using System.Windows.Forms;

namespace RalveDor.AppForms.Settings
{
    public sealed class FrmSystemLogWpfHost : SettingsSectionHostBase
    {
        private ItemEditor.SystemLogViewer _surface;
        /// <summary>
        /// Null when the parameterless constructor is used; passed to the viewer unchanged.
        /// </summary>
        private readonly string _correlationFilter;

        public FrmSystemLogWpfHost()
            : this(null)
        {
        }

        public FrmSystemLogWpfHost(string correlationFilter)
        {
            _correlationFilter = correlationFilter;
            FormClosed += OnFormClosed;
        }

        protected override string PermissionKey
        {
            get { return UiText.SystemLogPermissionKey(); }
        }

        protected override string TitleText
        {
            get { return UiText.SystemLogTitle(); }
        }

        protected override UIElement BuildSurface(bool canEdit)
        {
            // The viewer is kept in a field so InitializeSurfaceContent and OnFormClosed reach the
            // same instance; canEdit is not used here.
            _surface = new ItemEditor.SystemLogViewer(this, _correlationFilter);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.Initialize();
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // Covers a form that closes before BuildSurface has created a viewer.
            if (_surface != null)
            {
                _surface.Shutdown();
            }
        }
    }
}
