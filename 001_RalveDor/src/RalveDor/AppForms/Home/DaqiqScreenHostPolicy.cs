/*
 * Decides whether a navigation name opens as a shell tab or as a modal popup, and opens forms to
 * match. Resolve looks the name up in a case-insensitive registry of popup exceptions, and any
 * other name, including null or blank, gets the shared tab decision. OpenByPolicy acts on that
 * decision: tab screens reuse an open tab, or else are built and sent to TryOpenInShell, which
 * prefers the active Modern shell and then an MDI parent. HostAsMdiChild and
 * PrepareForShellHosting remove window chrome, tint hosted WPF surfaces and turn on double
 * buffering before showing a form. Shared state is the static registry and a set of form types
 * already warned about.
 */
global using MelroliaScreenHostPolicy = RalveDor.AppForms.Home.DaqiqScreenHostPolicy;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Linq;
using RalveDor.AppForms.Home.Modern;
using RalveDor.AppForms.Home.Modern.Business;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Home
{
    /// <summary>Resolved strategy for showing a feature form.</summary>
    public sealed class DaqiqScreenHostDecision
    {
        /// <summary>How the screen should be shown.</summary>
        public DaqiqScreenHostMode Mode { get; private set; }

        /// <summary>Why a popup is used (not a workflow exception).</summary>
        public DaqiqPopupReason Reason { get; private set; }

        /// <summary>Developer-facing rationale.</summary>
        public string Note { get; private set; }

        /// <summary>
        /// The constructor is internal and every property has a private setter, so a decision
        /// cannot change after it is built, which lets one instance such as TabDecision be handed
        /// to every caller.
        /// </summary>
        internal DaqiqScreenHostDecision(DaqiqScreenHostMode mode, DaqiqPopupReason reason, string note)
        {
            Mode = mode;
            Reason = reason;
            Note = note;
        }

        /// <summary>True when this screen should live inside the shell document area.</summary>
        public bool IsTab
        {
            get { return Mode == DaqiqScreenHostMode.Tab; }
        }

        /// <summary>Debug summary for tests and logs.</summary>
        public override string ToString()
        {
            // A popup decision with reason QuickAdd prints as "Popup(QuickAdd)", because string
            // concatenation uses the enum member name.
            if (Mode == DaqiqScreenHostMode.Tab) return "Tab";
            return "Popup(" + Reason + ")";
        }
    }

    /// <summary>Single source of truth for tab vs popup screen hosting.</summary>
    public static class DaqiqScreenHostPolicy
    {
        /// <summary>
        /// Returned for every name not in Popups, with reason None and no note.
        /// </summary>
        private static readonly DaqiqScreenHostDecision TabDecision =
            new DaqiqScreenHostDecision(DaqiqScreenHostMode.Tab, DaqiqPopupReason.None, null);

        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so a name matches whatever its casing. A duplicate
        /// key would make the collection initializer throw inside the static initializer, and the
        /// class could then not be used at all.
        /// </summary>
        private static readonly Dictionary<string, DaqiqScreenHostDecision> Popups =
            new Dictionary<string, DaqiqScreenHostDecision>(StringComparer.OrdinalIgnoreCase)
            {
                { FrmDaqiqModernMain.NavName_QuickAddPersonWithCar, Popup(DaqiqPopupReason.QuickAdd, "Existing quick-entry modal from the legacy car+person page.") },
                { FrmDaqiqModernMain.NavName_QuickAddPerson, Popup(DaqiqPopupReason.QuickAdd, "Existing quick-entry modal from the legacy person-only page.") },
                { FrmDaqiqModernMain.NavName_QuickAddCar, Popup(DaqiqPopupReason.QuickAdd, "Existing quick-entry modal from the inventory grid.") },
                { FrmDaqiqModernMain.NavName_InventoryYard, Popup(DaqiqPopupReason.QuickAdd, "Existing quick-add car-to-yard modal from the inventory grid.") },
                { FrmDaqiqModernMain.NavName_QuickAddSale, Popup(DaqiqPopupReason.QuickAdd, "Existing quick-add sale modal from the inventory grid.") },

                { FrmDaqiqModernMain.NavName_YardOperations, Popup(DaqiqPopupReason.SystemDialog, "Confirm/result modal spawned from the yard modal.") },
                { FrmDaqiqModernMain.NavName_YardMovement, Popup(DaqiqPopupReason.SystemDialog, "Quick-add yard movement modal preserved during migration.") },
                { FrmDaqiqModernMain.NavName_PaintContinueReport, Popup(DaqiqPopupReason.SystemDialog, "Result grid spawned from the yard modal.") },
                { FrmDaqiqModernMain.NavName_BackupRestoreTool, Popup(DaqiqPopupReason.SystemDialog, "Maintenance dialog; no Modern tab in Phase 7.") },
                { FrmDaqiqModernMain.NavName_HelpAbout, Popup(DaqiqPopupReason.SystemDialog, "Simple About/help dialog.") }
            };

        /// <summary>
        /// Holds full type names with ordinal comparison. It is static and shared, which is why
        /// LogAlreadyCreatedHandle locks it.
        /// </summary>
        private static readonly HashSet<string> _handleWarned = new HashSet<string>(StringComparer.Ordinal);

        private static DaqiqScreenHostDecision Popup(DaqiqPopupReason reason, string note)
        {
            return new DaqiqScreenHostDecision(DaqiqScreenHostMode.Popup, reason, note);
        }

        /// <summary>Resolve the host decision for a Modern navigation name.</summary>
        public static DaqiqScreenHostDecision Resolve(string navName)
        {
            DaqiqScreenHostDecision decision;
            // The blank check runs before TryGetValue, because a null key would make the
            // dictionary throw. Blank names fall through to the tab decision.
            if (!string.IsNullOrWhiteSpace(navName) && Popups.TryGetValue(navName, out decision))
                return decision;
            return TabDecision;
        }

        /// <summary>True when the Modern nav name should be embedded as a document tab.</summary>
        public static bool IsTab(string navName)
        {
            return Resolve(navName).IsTab;
        }

        /// <summary>Known popup registry entries (explicit exceptions only).</summary>
        public static IEnumerable<KeyValuePair<string, DaqiqScreenHostDecision>> PopupEntries
        {
            // Sorts case-insensitively by key so the listing order is stable. The query runs again
            // on each enumeration.
            get { return Popups.OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>Surface color for tabs and hosted shell children.</summary>
        public static Color PageColor
        {
            get
            {
                var bg = ModernShellTheme.Page.Color;
                // Rebuilding from R, G and B alone gives a fully opaque color (alpha 255), even if
                // the theme color carried transparency.
                return Color.FromArgb(bg.R, bg.G, bg.B);
            }
        }

        /// <summary>Embed a non-Modern form as a real child of the shell document area (fallback when Modern shell is unavailable).</summary>
        public static void HostAsMdiChild(Form form, Form mdiParent, string navName = null)
        {
            // An unusable form is ignored without error, but a missing, disposed or non-container
            // parent throws, since nothing could host the form.
            if (form == null || form.IsDisposed || form.Disposing)
                return;
            if (mdiParent == null || mdiParent.IsDisposed || !mdiParent.IsMdiContainer)
                throw new InvalidOperationException("A valid MDI parent is required to host " + form.GetType().Name);

            // The check runs before any preparation, so it sees whether the caller created the
            // handle early. Only the first form of each type is logged.
            if (form.IsHandleCreated)
                LogAlreadyCreatedHandle(form, navName);

            PrepareForShellHosting(form);
            EnableDoubleBuffering(form);

            // SuspendLayout batches the property changes below. ResumeLayout(false) skips an
            // immediate layout pass, because Show lays the form out anyway.
            form.SuspendLayout();
            try
            {
                form.ControlBox = false;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowIcon = false;
                form.TopMost = false;
                form.FormBorderStyle = FormBorderStyle.None;
                form.WindowState = FormWindowState.Normal;
                form.StartPosition = FormStartPosition.Manual;
                // MdiParent is assigned last, after the border, state and position are set for a
                // borderless child.
                form.MdiParent = mdiParent;
            }
            finally
            {
                form.ResumeLayout(false);
            }

            form.Show();
            // The profile name is built from the type name, for example "FrmX_WinForms_General",
            // and 450 is passed as the delay argument.
            DaqiqUiPerformanceHelper.ApplyFormPerformanceProfileDelayed(form, form.GetType().Name + "_WinForms_General", 450);
        }
        /// <summary>
        /// Apply shell-hosting preparation (hosted-form hook, ElementHost page tint).
        /// </summary>
        public static void PrepareForShellHosting(Form form)
        {
            if (form == null || form.IsDisposed)
                return;

            var hosted = form as IDaqiqShellHostedForm;
            if (hosted != null)
            {
                // A failing hook is logged as a warning and not rethrown, so hosting continues
                // without it.
                try { hosted.PrepareForShellHosting(); }
                catch (Exception ex)
                {
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui,
                        "DaqiqScreenHostPolicy.PrepareForShellHosting", form.GetType().Name,
                        null, "Shell hosting preparation failed.", null, null, null, DaqiqErrorSeverity.Warning);
                }
            }

            // Scans controls already on the form, starting at depth 0.
            DisableParentBackgroundPaint(form, 0);

            ControlEventHandler onAdded = null;
            // Handles controls added later. An added ElementHost is tinted directly, and any other
            // control has its descendants scanned starting at depth 1, so they reach the depth cap
            // sooner.
            onAdded = delegate (object sender, ControlEventArgs e)
            {
                var host = e.Control as ElementHost;
                if (host != null)
                {
                    LiftElementHostChrome(host);
                }
                else if (e.Control != null)
                {
                    DisableParentBackgroundPaint(e.Control, 1);
                }
            };
            form.ControlAdded += onAdded;
            // Detaches the handler when the form is disposed, so the form does not keep the
            // closure subscribed.
            form.Disposed += delegate
            {
                form.ControlAdded -= onAdded;
            };
        }

        /// <summary>Recursively tint ElementHost WPF hosts found up to three levels deep.</summary>
        private static void DisableParentBackgroundPaint(Control root, int depth)
        {
            // Recursion stops once depth exceeds 3. Called on the form at depth 0, it scans
            // controls down to those inside a container at depth 3. It never descends into an
            // ElementHost.
            if (root == null || depth > 3)
                return;

            foreach (Control child in root.Controls)
            {
                var host = child as ElementHost;
                if (host != null)
                {
                    LiftElementHostChrome(host);
                    continue;
                }

                if (child.Controls.Count > 0)
                    DisableParentBackgroundPaint(child, depth + 1);
            }
        }

        /// <summary>Give a non-transparent ElementHost that matches its parent's color the page color.</summary>
        private static void LiftElementHostChrome(ElementHost host)
        {
            if (host == null || host.IsDisposed || host.BackColorTransparent)
                return;

            var parent = host.Parent;
            // Only a host whose color equals its parent's is changed. For example, a host left on
            // the panel's gray becomes the page color, while a host given its own color stays as
            // it is.
            if (parent != null && host.BackColor == parent.BackColor)
                host.BackColor = PageColor;
        }

        private static void EnableDoubleBuffering(Form form)
        {
            try
            {
                // DoubleBuffered is a protected property, so it can only be set through non-public
                // reflection. Any failure is logged at Info level and hosting goes on.
                PropertyInfo property = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
                if (property != null)
                    property.SetValue(form, true, null);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.LogNonCritical(ex, "DaqiqScreenHostPolicy.EnableDoubleBuffering", DaqiqErrorCategory.Ui, form.GetType().Name, null, DaqiqErrorSeverity.Info);
            }
        }

        private static void LogAlreadyCreatedHandle(Form form, string navName)
        {
            string typeName = form.GetType().FullName;
            // The lock guards the shared static set. Add returns false for a type name already
            // present, so each form type is warned about at most once per process.
            lock (_handleWarned)
            {
                if (!_handleWarned.Add(typeName))
                    return; // Already warned for this form type this session.
            }
            // The log call runs outside the lock, so logging does not hold up other callers.
            DaqiqErrorHandling.LogWarning(
                "HostAsMdiChild received a form visible before mount: " + typeName
                    + (string.IsNullOrEmpty(navName) ? string.Empty : " for nav " + navName) + ".",
                DaqiqErrorCategory.Ui,
                "DaqiqScreenHostPolicy.HostAsMdiChild",
                form.GetType().Name,
                null,
                "Form handle was created before shell hosting.",
                null,
                null,
                null);
        }

        private static FrmDaqiqModernMain ModernMain
        {
            get
            {
                // Yields a shell only when the current main window is the Modern form and not
                // disposed. Null sends callers to the MDI fallback.
                var shell = DaqiqMainWindow.Current as FrmDaqiqModernMain;
                return shell != null && !shell.IsDisposed ? shell : null;
            }
        }

        private static Form ResolveMdiParent(IWin32Window owner)
        {
            // Lookup order: the tracked MDI parent first, then the owner's MdiParent, and then the
            // owner itself if it is an MDI container.
            var tracked = DaqiqMainWindow.CurrentMdiParent;
            if (tracked != null && !tracked.IsDisposed)
                return tracked;

            var ownerForm = owner as Form;
            if (ownerForm == null && owner != null)
                ownerForm = Control.FromHandle(owner.Handle) as Form;

            if (ownerForm == null)
                return null;

            if (ownerForm.MdiParent != null)
                return ownerForm.MdiParent;

            return ownerForm.IsMdiContainer ? ownerForm : null;
        }

        /// <summary>
        /// Show a hosted form inside the Modern shell when a shell is active.
        /// Otherwise the owner is used to find an MDI parent.
        /// </summary>
        public static bool TryOpenInShell(Form form, IWin32Window owner, string navName)
        {
            if (form == null || form.IsDisposed)
                return false;

            var shell = ModernMain;
            if (shell != null)
            {
                // The shell path always reports success, and the shell's tab method takes over the
                // form.
                shell.OpenFormInTab(form, navName);
                return true;
            }

            // Fallback when no Modern shell is active.
            var mdiParent = ResolveMdiParent(owner);
            // False means the form was not shown, and the caller must decide what to do with it.
            if (mdiParent == null)
                return false;

            HostAsMdiChild(form, mdiParent, navName);
            return true;
        }

        /// <summary>
        /// Preferred child-screen opener for business operations: shell when possible,
        /// a plain modeless window only as a fallback for contexts without a shell parent.
        /// </summary>
        public static void OpenInShellOrShow(Form form, IWin32Window owner, string navName)
        {
            if (form == null || form.IsDisposed)
                return;

            if (TryOpenInShell(form, owner, navName))
                return;

            // Last resort is a modeless window, owned by the owner when one is given.
            if (owner != null)
                form.Show(owner);
            else
                form.Show();
        }

        /// <summary>Activate an existing document tab for this navigation name, if any.</summary>
        public static bool TryActivateExistingTab(string navName)
        {
            var shell = ModernMain;
            return shell != null && shell.TryActivateTab(navName);
        }

        /// <summary>
        /// Policy-aware open: workflow screens reuse an existing tab and otherwise go through the shell;
        /// true popup registries stay modal.
        /// </summary>
        public static void OpenByPolicy(string navName, Func<Form> factory, IWin32Window owner, Action afterClosed = null)
        {
            if (factory == null)
                return;

            if (Resolve(navName).IsTab)
            {
                // An open tab is reused before the factory runs, so no second form is built for a
                // screen already open.
                if (TryActivateExistingTab(navName))
                    return;

                Form form = factory();
                if (form == null)
                    return;

                // Runs the callback whenever the form closes, whether it ends up in a tab, in an
                // MDI child or in the modal fallback.
                if (afterClosed != null)
                    form.FormClosed += delegate { afterClosed(); };

                if (TryOpenInShell(form, owner, navName))
                    return;

                // No shell — show modally instead.
                using (form)
                    form.ShowDialog(owner);
                return;
            }

            // Popup path: the form is shown modally and disposed. If the factory returns null, the
            // method returns before the callback, so the callback does not run.
            using (Form form = factory())
            {
                if (form == null)
                    return;
                form.ShowDialog(owner);
            }

            // Popups call the callback directly after the dialog closes, not through FormClosed,
            // so it runs exactly once.
            if (afterClosed != null)
                afterClosed();
        }
    }
}
