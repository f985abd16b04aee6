/*
 * Shows a borderless window that hosts a WPF DatabaseHealthView in an ElementHost filling the main
 * panel. Outside design mode, the constructor strips the menus, status bar, bar dock areas and
 * window chrome, then creates the WPF surface. F5 calls the view's Refresh. Esc or the view's
 * CloseRequested event closes the form. On close, the host drops its child and is disposed. If
 * building the surface fails, the error is logged and shown to the user instead of being thrown.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using App.Transfers.Views;
using DevExpress.XtraBars;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using Messages;

namespace RalveDor.AppForms.SystemTools;

/// <summary>
/// Hosts the database-management WPF panel inside a chrome-less form.
/// F5 refreshes, Esc closes.
/// </summary>
public class FrmDbMigrations : FrmTmp
{
    /// <summary>
    /// Set only outside design mode, and passed to PresentToUser when errors are reported.
    /// </summary>
    private readonly ClsMain xClsMain;
    private System.Windows.Forms.Integration.ElementHost _wpfHost;
    private DatabaseHealthView _surface;
    private IContainer components;

    public FrmDbMigrations()
    {
        InitializeComponent();
        // Returns before ClsMain.Instance is read or the WPF surface is built, so the designer
        // only gets the controls from InitializeComponent.
        if (IsInDesignModeSafe()) return;

        xClsMain = ClsMain.Instance;
        ConfigureFormShell();
    }

    private void ConfigureFormShell()
    {
        Text = UiStrings.BuilderDbMigrationsTitle();
        // Lets the form see F5 and Esc before its child controls, which FrmDbMigrations_KeyDown
        // relies on.
        KeyPreview = true;

        MainMenuBar.Visible = false;
        StatusStripBar.Visible = false;
        if (BarManagerControl != null)
        {
            BarManagerControl.MainMenu = null;
            // Nothing merges into the parent's MDI menu.
            BarManagerControl.MdiMenuMergeStyle = BarMdiMenuMergeStyle.Never;
        }
        barDockControl1.Visible = false;
        barDockControl2.Visible = false;
        barDockControl3.Visible = false;
        barDockControl4.Visible = false;
        // Besides hiding them, the dock areas get zero height or width so they take no space
        // around the panel.
        barDockControl1.Height = 0;
        barDockControl2.Height = 0;
        barDockControl3.Width = 0;
        barDockControl4.Width = 0;

        ControlBox = false;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        FormBorderStyle = FormBorderStyle.None;

        PnlMain.Dock = DockStyle.Fill;
        PnlMain.Location = new System.Drawing.Point(0, 0);

        InitializeWpfSurface();
        KeyDown += FrmDbMigrations_KeyDown;
    }

    /// <summary>Creates the WPF view and hosts it inside the panel.</summary>
    private void InitializeWpfSurface()
    {
        try
        {
            _surface = new DatabaseHealthView();
            // Lets the WPF view close this form itself, with the same effect as pressing Esc.
            _surface.CloseRequested += Close;

            _wpfHost = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            PnlMain.Controls.Add(_wpfHost);
            _wpfHost.BringToFront();

            // Subscribed only once the host has been added, so an exception earlier in setup skips
            // this cleanup handler.
            FormClosed += FrmDbMigrations_FormClosed;
        }
        catch (Exception ex)
        {
            ReportUiException(ex, MessageTexts.DbMigrationsSurfaceOperation(), MessageTexts.DbMigrationsSurfaceLoadFailed());
        }
    }

    private void FrmDbMigrations_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
    {
        // _surface stays null if creating the view threw, and then both keys are ignored.
        if (_surface == null) return;

        if (e.KeyCode == System.Windows.Forms.Keys.F5)
        {
            _surface.Refresh();
            // Marks F5 as consumed and returns, so the Escape check below is skipped.
            e.Handled = true;
            return;
        }
        if (e.KeyCode == System.Windows.Forms.Keys.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Release any wait cursor left over from opening the form.
        UseWaitCursor = false;
        try
        {
            // Mouse.OverrideCursor is WPF's application-wide cursor override, and null restores
            // normal cursors in the hosted view.
            System.Windows.Input.Mouse.OverrideCursor = null;
        }
        catch (InvalidOperationException)
        {
            // Clearing is best-effort.
        }
    }

    private void ReportUiException(Exception exception, string operation, string displayMessage)
    {
        // The returned audit code is passed to PresentToUser together with the same display
        // message.
        string auditInstanceCode = MelroliaErrorHandling.LogException(
            exception,
            MelroliaErrorCategory.Ui,
            operation,
            UiStrings.BuilderDbMigrationsName(),
            null,
            displayMessage,
            MessageTexts.DbMigrationsErrorContext(),
            null,
            null,
            MelroliaErrorSeverity.Error);
        MelroliaErrorHandling.PresentToUser(
            xClsMain,
            displayMessage,
            auditInstanceCode,
            MelroliaErrorSeverity.Error,
            true);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        ((ISupportInitialize)PnlMain).BeginInit();
        PnlMain.SuspendLayout();
        SuspendLayout();

        PnlMain.Dock = DockStyle.Fill;
        PnlMain.Location = new System.Drawing.Point(0, 0);
        PnlMain.Size = new System.Drawing.Size(1280, 720);

        Appearance.Options.UseFont = true;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1280, 720);
        ControlBox = false;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        Name = UiStrings.BuilderDbMigrationsName();
        RightToLeftLayout = true;
        Text = UiStrings.BuilderDbMigrationsTitle();

        ((ISupportInitialize)PnlMain).EndInit();
        PnlMain.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion

    private void FrmDbMigrations_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
    {
        if (_wpfHost != null)
        {
            // The child is detached before Dispose, and _wpfHost is then set to null so a second
            // close skips this block.
            _wpfHost.Child = null;
            _wpfHost.Dispose();
            _wpfHost = null;
        }
    }
}
