/*
 * Runs an action on a control's UI thread without throwing when the control is null, disposed, or
 * has no window handle yet. SafeInvoke picks one of three paths. It runs the action inline on the
 * owning thread, or defers it to a one-shot HandleCreated handler when no handle exists, or
 * otherwise queues it with BeginInvoke. The UI overloads are thin wrappers over SafeInvoke.
 */
using System;
using System.Windows.Forms;

namespace RalveDor
{
    public static class ControlExtensions
    {
        public static void SafeInvoke(this Control ctl, Action action)
        {
            if (ctl == null || action == null) return;
            if (ctl.IsDisposed || ctl.Disposing) return;

            // Touch InvokeRequired once: it throws ObjectDisposedException when the
            // handle is gone.
            bool needInvoke;
            try { needInvoke = ctl.InvokeRequired; }
            catch (ObjectDisposedException) { return; }

            // Without a handle, the control's thread can only be trusted as the caller's if a
            // message loop is running here; otherwise the action waits for the handle.
            if (!needInvoke && (ctl.IsHandleCreated || Application.MessageLoop))
            {
                // Same UI thread: execute inline.
                action();
                return;
            }

            if (!ctl.IsHandleCreated)
            {
                // No handle yet: wait for the HandleCreated event (one-shot).
                EventHandler handler = null;
                handler = (_, __) =>
                {
                    try
                    {
                        // The handler unhooks itself first, so the action is queued at most once
                        // even if the handle is later recreated.
                        ctl.HandleCreated -= handler;
                        if (!ctl.IsDisposed && !ctl.Disposing && ctl.IsHandleCreated)
                            ctl.BeginInvoke(action);
                    }
                    catch (ObjectDisposedException) { }
                    catch (InvalidOperationException) { }
                };
                try { ctl.HandleCreated += handler; }
                catch (ObjectDisposedException) { }
                return;
            }

            // BeginInvoke returns at once, so on this path and the deferred one the action runs
            // later, not before SafeInvoke returns.
            try { ctl.BeginInvoke(action); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        public static void UI(this Control ctl, Action action)
            => SafeInvoke(ctl, action);

        public static void UI(this Control ctl, Action<Control> actionWithControl)
        {
            if (ctl == null || actionWithControl == null) return;
            SafeInvoke(ctl, () => actionWithControl(ctl));
        }
    }
}
