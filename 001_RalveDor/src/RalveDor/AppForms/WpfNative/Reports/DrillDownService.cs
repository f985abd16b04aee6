/*
 * Routes report drill-down requests to handlers. DrillDownService takes the first registered
 * handler whose TargetType matches the target's runtime type and runs its permission gate. It then
 * either re-activates a form already open under the target's DedupKey or asks the handler to open
 * one through the current IDrillTabHost. Opened forms are remembered by weak reference and dropped
 * on FormClosed, and one lock guards the handler list and that map. FallbackDrillTabHost is the
 * default host: it embeds forms in an MDI container reachable from the owner, or else shows them
 * centered as top-level windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Outcome of a drill request.</summary>
    public sealed class DrillOutcome
    {
        public DrillOutcome(DrillOutcomeStatus status, string message)
        {
            Status = status;
            // A null message is stored as empty, so callers can display Message without a null
            // check.
            Message = message ?? string.Empty;
        }

        public DrillOutcomeStatus Status { get; }
        public string Message { get; }
        /// <summary>
        /// The NotSupported, Denied and Failed results that Open returns all read as false here.
        /// </summary>
        public bool Succeeded => Status == DrillOutcomeStatus.Opened || Status == DrillOutcomeStatus.Activated;
    }

    /// <summary>Default tab host; shows forms modelessly.</summary>
    public sealed class FallbackDrillTabHost : IDrillTabHost
    {
        public void Show(Form form, string title, IWin32Window owner)
        {
            // A null form is ignored quietly, which suits handlers that show nothing.
            if (form == null)
                return;

            // Embed into the owner's MDI host when there is one; otherwise show a top-level form.
            Form host = FindOwnerForm(owner);
            if (host != null)
            {
                Home.DaqiqScreenHostPolicy.HostAsMdiChild(form, host, null);
            }
            else
            {
                form.StartPosition = FormStartPosition.CenterScreen;
                form.Show();
            }

            // The title is applied after showing. It is skipped if the form was disposed
            // meanwhile, and a blank title keeps the form's own Text.
            if (!form.IsDisposed && !string.IsNullOrWhiteSpace(title))
                form.Text = title;
        }

        /// <summary>
        /// Example: if the owner is a control inside an MDI child, FindForm gives the child and its
        /// MdiParent is returned. A plain top-level owner gives null, so Show falls back to a
        /// standalone window.
        /// </summary>
        internal static Form FindOwnerForm(IWin32Window owner)
        {
            Form formFromWindow = AsHostForm(owner);
            if (formFromWindow == null) return null;
            if (formFromWindow.MdiParent != null) return formFromWindow.MdiParent;
            if (formFromWindow.IsMdiContainer) return formFromWindow;
            return null;
        }

        public void Activate(Form form)
        {
            if (form == null || form.IsDisposed)
                return;

            // A minimized form is restored first, otherwise BringToFront and Activate would leave
            // it minimized.
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            form.BringToFront();
            form.Activate();
        }

        /// <summary>
        /// Owners that are only IWin32Window handles and not Controls give null.
        /// </summary>
        internal static Form AsHostForm(IWin32Window owner)
        {
            var c = owner as Control;
            if (c == null) return null;
            return c as Form ?? c.FindForm();
        }
    }

    /// <summary>
    /// Resolves a DrillTarget to its registered IDrillDownHandler, checks the handler's
    /// permission gate, and reuses an already open form for the same target instead of
    /// opening a duplicate.
    /// </summary>
    public static class DrillDownService
    {
        /// <summary>
        /// Sync guards Handlers and OpenForms. TabHost is read and written outside the lock.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Weak references keep this map from holding forms alive, and keys compare ordinally, so
        /// case differences make distinct entries.
        /// </summary>
        private static readonly Dictionary<string, WeakReference<Form>> OpenForms =
            new Dictionary<string, WeakReference<Form>>(StringComparer.Ordinal);
        /// <summary>
        /// Order matters because FindHandler takes the first handler whose TargetType the target is
        /// an instance of.
        /// </summary>
        private static readonly List<IDrillDownHandler> Handlers = new List<IDrillDownHandler>
        {
            new global::DrillHandlers.AccountStatementDrillHandler(),
            new global::DrillHandlers.JournalEntryDrillHandler(),
            new global::App.Disclosures.RootDisclosureDrillHandler(),
            new global::App.Disclosures.ScheduleDisclosureDrillHandler(),
            new global::DrillHandlers.NavScreenDrillHandler()
        };

        private static IDrillTabHost _tabHost = new FallbackDrillTabHost();
        public static IDrillTabHost TabHost
        {
            get { return _tabHost; }
            // Assigning null restores the fallback, so TabHost is never null.
            set { _tabHost = value ?? new FallbackDrillTabHost(); }
        }

        public static void Register(IDrillDownHandler handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            lock (Sync)
            {
                // A handler for the same exact TargetType is replaced, and the new one goes to the
                // end. An earlier handler for a base type would therefore still match first.
                Handlers.RemoveAll(r => r.TargetType == handler.TargetType);
                Handlers.Add(handler);
            }
        }

        /// <summary>True when a handler targets the concrete type and the permission gate passes.</summary>
        public static bool CanOpen(DrillTarget target)
        {
            // Shows no messages, and an exception in the gate counts as false.
            if (target == null) return false;
            IDrillDownHandler handler = FindHandler(target);
            return handler != null && IsAllowedSafe(handler, target, out _);
        }

        public static DrillOutcome Open(DrillTarget target, IWin32Window owner)
        {
            if (target == null)
                return new DrillOutcome(DrillOutcomeStatus.Failed, "لا يوجد هدف استعراض.");

            IDrillDownHandler handler = FindHandler(target);
            if (handler == null)
            {
                // Besides returning NotSupported, the user gets an info message.
                ReportMessages.Info(owner, "لا يتوفر استعراض لهذا الرقم.", "استعراض");
                return new DrillOutcome(DrillOutcomeStatus.NotSupported, "لا يتوفر استعراض لهذا الرقم.");
            }

            if (!IsAllowedSafe(handler, target, out string reason))
            {
                // A handler that denies without a reason gets a generic message built from the
                // target title.
                string denied = string.IsNullOrWhiteSpace(reason) ? "لا تملك صلاحية فتح " + target.Title : reason;
                ReportMessages.Warning(owner, denied, "صلاحية غير كافية");
                return new DrillOutcome(DrillOutcomeStatus.Denied, denied);
            }

            // Idempotent reuse: focus / reload the same per-target host instead of stacking a duplicate.
            string key = target.DedupKey;
            // Reuse is checked only after the permission gate, so a denied user never has an
            // existing form activated.
            Form existing = FindReusable(key);
            if (existing != null)
            {
                // TryReload's result is ignored, and the form is activated whether or not it
                // reloaded.
                handler.TryReload(existing, target);
                TabHost.Activate(existing);
                return new DrillOutcome(DrillOutcomeStatus.Activated, target.Title);
            }

            // Only the handler's Open is guarded here. Exceptions from TryReload or Activate above
            // propagate to the caller.
            try
            {
                Form created = handler.Open(target, owner, TabHost);
                // A null or disposed result is not tracked, yet the outcome is still Opened.
                if (created != null && !created.IsDisposed)
                {
                    // Any stale entry for the key is overwritten with the new form.
                    lock (Sync) { OpenForms[key] = new WeakReference<Form>(created); }
                    // The handler captures the key, so closing the form removes that key's entry.
                    created.FormClosed += (s, e) => { lock (Sync) { OpenForms.Remove(key); } };
                }
                return new DrillOutcome(DrillOutcomeStatus.Opened, target.Title);
            }
            catch (Exception ex)
            {
                // Logged under "report.drilldown/" plus the target Kind. The user sees a
                // database-connection hint, and the outcome carries a friendly message derived
                // from the exception.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "report.drilldown/" + target.Kind, null, "RalveDor.AppForms.Reports.DrillDownService.Open", "تعذر فتح استعراض " + target.Title, null, null, null, MelroliaErrorSeverity.Error);
                ReportMessages.Error(owner, "تعذر فتح استعراض " + target.Title + "." + Environment.NewLine + "تحقق من اتصال قاعدة البيانات ثم أعد المحاولة.", "تعذر الفتح");
                return new DrillOutcome(DrillOutcomeStatus.Failed, MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر فتح " + target.Title + ".", MelroliaErrorCategory.Ui));
            }
        }

        private static IDrillDownHandler FindHandler(DrillTarget target)
        {
            lock (Sync)
                return Handlers.FirstOrDefault(h => h.TargetType.IsInstanceOfType(target));
        }

        private static Form FindReusable(string key)
        {
            lock (Sync)
            {
                // An entry is reused only while the weak target is alive and the form is not
                // disposed.
                if (OpenForms.TryGetValue(key, out WeakReference<Form> wr)
                    && wr.TryGetTarget(out Form form)
                    && form != null
                    && !form.IsDisposed)
                    return form;

                // Dead entries are pruned here. Removing a missing key does nothing.
                OpenForms.Remove(key);
                return null;
            }
        }

        private static bool IsAllowedSafe(IDrillDownHandler handler, DrillTarget target, out string reason)
        {
            try
            {
                // A throwing gate is logged and treated as a denial with a "cannot verify now"
                // reason.
                return handler.IsAllowed(target, out reason);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "report.drilldown.allow/" + target.Kind, null, "RalveDor.AppForms.Reports.DrillDownService.Open", "تعذر التحقق من صلاحية الاستعراض", null, null, null, MelroliaErrorSeverity.Error);
                reason = "تعذر التحقق من الصلاحية الآن: " + target.Title;
                return false;
            }
        }
    }
}
