/*
 * Shows a WPF panel of buttons inside a host form, one button per project report screen. Each
 * click creates a new instance of that screen's form and shows it under the same MDI parent as the
 * hub.
 */
using System;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports.Screens;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// The project reports hub, which the first commit lacks, in its plainest form: one button per
    /// project report screen, each opening that screen.
    /// </summary>
    public sealed class FrmProjectReportsHubWpfHost : PlainSurfaceHostForm
    {
        public FrmProjectReportsHubWpfHost()
            : base(nameof(FrmProjectsCenterWpfHost), MyStr.s("تقارير المشاريع", "Project reports")) { }

        protected override System.Windows.UIElement BuildSurface()
        {
            var panel = new WrapPanel { Margin = new System.Windows.Thickness(16), FlowDirection = System.Windows.FlowDirection.RightToLeft };
            Add(panel, MyStr.s("مركز المشروع", "Project position"), () => new FrmProjectPositionWpfHost());
            Add(panel, MyStr.s("كشف المشروع", "Project statement"), () => new FrmProjectStatementWpfHost());
            Add(panel, MyStr.s("الأعمال المتبقية", "Backlog"), () => new FrmProjectsBacklogWpfHost());
            return panel;
        }

        private void Add(WrapPanel panel, string text, Func<System.Windows.Forms.Form> open)
        {
            Button button = FormKit.PrimaryButton(text, 180);
            button.Margin = new System.Windows.Thickness(0, 0, 8, 8);
            // A new form is made on every click, so repeated clicks open separate windows. A hub
            // without an MDI parent opens it as a top-level form.
            button.Click += (s, e) => { System.Windows.Forms.Form form = open(); form.MdiParent = MdiParent; form.Show(); };
            panel.Children.Add(button);
        }
    }
}
