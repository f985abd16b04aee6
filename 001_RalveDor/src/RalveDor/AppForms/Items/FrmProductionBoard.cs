/*
 * Hosts the production board surface in a WinForms form and adds a full-screen mode. F11 and the
 * surface's FullScreenRequested event both call ToggleFullScreen; Escape leaves full screen.
 * EnterFullScreen saves the border style and window state, and ExitFullScreen restores them, with
 * _isFullScreen guarding both so repeated calls do nothing. When the form is an MDI child,
 * toggling opens a separate full-screen board window instead of changing the current one.
 * Supervisor PIN checks from the surface are shown with this form as owner.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using System.Windows.Forms.Integration;

namespace RalveDor.AppForms.Items
{
    public sealed class FrmProductionBoard : DevExpress.XtraEditors.XtraForm
    {
        private ElementHost _host;
        private ProductionBoardWpfSurface _surface;
        private bool _isFullScreen;
        /// <summary>
        /// Valid only while _isFullScreen is true; these are the values ExitFullScreen puts back.
        /// </summary>
        private FormBorderStyle _prevBorderStyle;
        private FormWindowState _prevWindowState;

        public FrmProductionBoard() : this(false) { }

        public FrmProductionBoard(bool startFullScreen)
        {
            this.Text = "لوحة الكرت الليفي";
            this.Name = "FrmProductionBoard";
            // With startFullScreen the window state is already Maximized when EnterFullScreen
            // runs. That value is the one saved, so Escape returns a maximized window with its
            // original border.
            this.StartPosition = startFullScreen ? FormStartPosition.CenterScreen : FormStartPosition.Manual;
            this.WindowState = startFullScreen ? FormWindowState.Maximized : FormWindowState.Normal;
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.ClientSize = new Size(1200, 640);

            BuildSurface();

            // KeyPreview lets the form's KeyDown handler see F11 and Escape before the focused
            // child control handles them.
            this.KeyPreview = true;
            this.KeyDown += OnBoardKeyDown;

            if (startFullScreen)
            {
                EnterFullScreen();
            }

            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(OnFormClosedRelease);
        }

        /// <summary>Toggles full-screen mode. Used by F11 and the surface's full-screen request.</summary>
        public void ToggleFullScreen()
        {
            try
            {
                // An MDI child cannot cover the screen, so a new top-level board is created in
                // full-screen mode and this window is left unchanged. Every call opens another
                // window.
                if (this.MdiParent != null)
                {
                    FrmProductionBoard secondWindow = new FrmProductionBoard(true);
                    secondWindow.Show();
                    return;
                }

                if (_isFullScreen)
                {
                    ExitFullScreen();
                }
                else
                {
                    EnterFullScreen();
                }
            }
            catch (Exception ex)
            {
                // The error is logged and a message box is shown; the window keeps whatever state
                // it had reached before the exception.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui,
                    "ProductionBoard.FullScreen.Failed", this.Name,
                    sourceService: "RalveDor/AppForms/Items/FrmProductionBoard.cs");

                MessageBox.Show(this, "تعذّر تغيير وضع الشاشة الكاملة.", "لوحة الكرت الليفي",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void EnterFullScreen()
        {
            if (_isFullScreen) return;

            _prevBorderStyle = this.FormBorderStyle;
            _prevWindowState = this.WindowState;

            this.FormBorderStyle = FormBorderStyle.None;
            // Going through Normal makes the maximize happen again after the border is removed.
            // Setting Maximized alone on a window that is already maximized would change nothing.
            this.WindowState = FormWindowState.Normal;
            this.WindowState = FormWindowState.Maximized;
            // TopMost keeps the borderless window above other windows; ExitFullScreen clears it
            // first.
            this.TopMost = true;

            _isFullScreen = true;
        }

        private void ExitFullScreen()
        {
            if (!_isFullScreen) return;

            this.TopMost = false;
            this.FormBorderStyle = _prevBorderStyle;
            this.WindowState = _prevWindowState;

            _isFullScreen = false;
        }

        private void BuildSurface()
        {
            var p = PermissionService.For(this.Name);
            // A null permission entry gives read-only access to the board.
            bool canEdit = p != null && p.CanEdit;

            this._surface = new ProductionBoardWpfSurface(
                AppSettings2.Default.CurrentUserID,
                canEdit,
                RequireSupervisorPin);

            // The surface's full-screen request takes the same path as F11, including opening a
            // new window when this form is an MDI child.
            this._surface.FullScreenRequested += ToggleFullScreen;

            this._host = new ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = this._surface
            };
            this.Controls.Add(this._host);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                this.UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui,
                    "ProductionBoard.FormShown.Failed", this.Name,
                    sourceService: "RalveDor/AppForms/Items/FrmProductionBoard.cs");
                WpfNative.DaqiqDialogs.ErrorFromException(this,
                    "لوحة الكرت الليفي",
                    "تعذّر تحميل لوحة الكرت الليفي.",
                    "متابعة",
                    ex);
            }
        }

        private void OnBoardKeyDown(object s, KeyEventArgs ea)
        {
            // F11 is handled in any mode, but Escape only acts in full screen, so Escape in a
            // normal window passes through to the controls.
            if (ea.KeyCode == Keys.F11)
            {
                ToggleFullScreen();
                ea.Handled = true;
                return;
            }
            if (ea.KeyCode == Keys.Escape && _isFullScreen)
            {
                ExitFullScreen();
                ea.Handled = true;
            }
        }

        private void OnFormClosedRelease(object s, FormClosedEventArgs e)
        {
            if (this._host != null)
            {
                this._host.Child = null;
                this._host.Dispose();
                this._host = null;
            }
        }

        /// <summary>
        /// Passed to the surface as a callback so the PIN dialog is owned by this form; the result
        /// tells the surface whether to go ahead with the operation.
        /// </summary>
        private bool RequireSupervisorPin(string operationLabel)
        {
            return FrmSupervisorPin.Require(operationLabel, this);
        }
    }
}
