global using DaqiqUiaProviderGuard = RalveDor.Classes.MelroliaUiaProviderGuard;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RalveDor.Classes
{
    /// <summary>
    /// Keeps UI Automation from reaching controls after a form closes. Providers are disconnected
    /// when the form's handle is destroyed, and the accessibility objects' owner link is cleared on
    /// Disposed. Forms arrive three ways: Attach, the idle sweep and the CBT hook. No field is
    /// locked, and the hook and Idle handler belong to the thread that called EnableGlobal.
    /// </summary>
    public static class MelroliaUiaProviderGuard
    {
        // CBT hook delegate — must be a STORED field so it survives GC while
        // the hook is installed.
        private static HookProcedure _cbtProc;

        // ── CBT hook ─────────────────────────────────────────────────────
        private const int WH_CBT = 5;
        private const int HCBT_DESTROYWND = 4;
        /// <summary>
        /// Zero means no hook is installed; CbtHookProc passes this value on to CallNextHookEx
        /// either way.
        /// </summary>
        private static nint _cbtHook = IntPtr.Zero;
        private static bool _globalEnabled;

        // After UIAutomationCore turns out to be missing (DLL or entry point),
        // the disconnect path is disabled process-wide so the throttled idle
        // sweep does not keep throwing the same exception.
        private static bool _unavailable;
        private static bool _unavailableReported;

        /// <summary>
        /// Must match the native hook signature; nint keeps the handle parameters pointer-sized in
        /// both 32- and 64-bit processes.
        /// </summary>
        private delegate nint HookProcedure(int code, nint wParam, nint lParam);

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", SetLastError = true)]
        private static extern nint SetWindowsHookEx(int idHook, HookProcedure lpfn, nint hMod, uint threadId);

        [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
        private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        // When a form's handle is destroyed, disconnect the accessibility
        // providers of its whole control tree and remember them for the
        // final pass on Disposed.
        private static void OnFormHandleDestroyed(object sender, EventArgs e)
        {
            // Windows Forms destroys and recreates a handle when some properties change while the
            // form stays alive, so that case is skipped.
            if (sender is Form form && !form.RecreatingHandle)
            {
                // GetValue creates the list on the first destroy and returns the same list
                // afterwards, so objects gathered over several destroys accumulate until Disposed.
                var pending = PendingSever.GetValue(form, (key) => new List<object>());
                DisconnectTreeCore(form, pending);
            }
        }

        // ── Private types / fields ─────────────────────────────────────────
        // Weakly-held marker that this form has already been Attached.
        private sealed class FormAttachment
        {
        }

        /// <summary>
        /// Weak keys: an entry never keeps a form alive and disappears when the form is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, FormAttachment> Attached = new ConditionalWeakTable<Form, FormAttachment>();
        private static readonly Guid RawElementProviderSimpleIid = new Guid(Localization2.UiStrings.bwJ());

        // Reflection targets internal Windows Forms members. When they can't be
        // found, the guard silently no-ops rather than throwing at static-init time.
        private static readonly FieldInfo PropAccessibilityField    = typeof(Control).GetField(Localization2.UiStrings.bwj(), BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly PropertyInfo PropertiesProperty     = typeof(Control).GetProperty(Localization2.UiStrings.bwK(), BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo GetObjectMethod          = PropertiesProperty?.PropertyType.GetMethod(Localization2.UiStrings.bwk(), new Type[] { typeof(int) });
        /// <summary>
        /// The key is read once at type initialisation; -1 marks it unreadable, and IsAvailable
        /// treats any negative key as unavailable.
        /// </summary>
        private static readonly int PropAccessibilityKey            = (PropAccessibilityField != null && PropAccessibilityField.FieldType == typeof(int))
                                                                      ? (int)PropAccessibilityField.GetValue(null) : -1;

        /// <summary>
        /// Evaluated on every call; once _unavailable is set this stays false for the rest of the
        /// process.
        /// </summary>
        public static bool IsAvailable =>
            !_unavailable && PropAccessibilityKey >= 0 && PropertiesProperty != null && GetObjectMethod != null;

        // Hooks the form's HandleDestroyed and Disposed events once. Idempotent
        // via ConditionalWeakTable. Safe to call even when the guard is unavailable.
        public static void Attach(Form form)
        {
            if (form == null || form.IsDisposed || !IsAvailable)
                return;
            // Add throws on a duplicate key, so this check makes repeated calls from the sweep and
            // the hook harmless.
            if (Attached.TryGetValue(form, out _))
                return;

            Attached.Add(form, new FormAttachment());
            form.HandleDestroyed += OnFormHandleDestroyed;
            form.Disposed        += OnFormDisposed;
        }

        // Installs the idle sweep and a CBT hook on the calling thread once,
        // so forms opened anywhere get attached before they are destroyed.
        public static void EnableGlobal()
        {
            // A second call returns here, so the Idle handler and the hook are installed at most
            // once.
            if (_globalEnabled) return;
            _globalEnabled = true;

            // Primary: catch every form already open / opened by other code.
            Application.Idle += OnApplicationIdle;

            // Fallback: CBT hook as a safety net for forms the sweep missed.
            _cbtProc = CbtHookProc;
            _cbtHook = SetWindowsHookEx(WH_CBT, _cbtProc, IntPtr.Zero, GetCurrentThreadId());
            // No retry: _globalEnabled is already true, so a later EnableGlobal will not try the
            // hook again.
            if (_cbtHook == IntPtr.Zero)
            {
                // Non-fatal: the Attach path + the 250 ms throttled sweep
                // still apply.
                Trace.WriteLine(Localization2.UiStrings.bwH() + Marshal.GetLastWin32Error());
            }
        }

        // CBT hook procedure: on HCBT_DESTROYWND, attach the form being
        // destroyed if it is one of ours.
        private static nint CbtHookProc(int code, nint wParam, nint lParam)
        {
            // For HCBT_DESTROYWND, wParam is the window about to be destroyed; attaching now still
            // lets OnFormHandleDestroyed run for it.
            if (code == HCBT_DESTROYWND && IsAvailable)
            {
                // FromHandle gives null for windows not owned by a Windows Forms control, and
                // child controls are not Forms, so only forms pass.
                if (Control.FromHandle(wParam) is Form form && !form.RecreatingHandle)
                {
                    Attach(form);          // just in case we missed a Form
                }
            }
            // Always chained, whatever the code, so other hooks on this thread still see the
            // event.
            return CallNextHookEx(_cbtHook, code, wParam, lParam);
        }

        // Global sweep: called whenever the message loop is idle (Application.Idle),
        // so every open Form gets attached before being destroyed.
        private static int _lastSweepTick;
        private const int SweepThrottleMs = 250;

        private static void OnApplicationIdle(object sender, EventArgs e)
        {
            // Throttle: Application.Idle fires after every message batch; this
            // sweep is a safety net so it only needs to run on a human timescale.
            int nowTick = Environment.TickCount;
            // The unsigned difference survives TickCount wrapping: last 2147483600 and now
            // -2147483600 give 96, which is under 250, so the sweep waits.
            if ((uint)(nowTick - _lastSweepTick) < SweepThrottleMs) return;
            // Stamped before the availability check, so even an unavailable guard is looked at no
            // more than every 250 ms.
            _lastSweepTick = nowTick;
            if (!IsAvailable) return;
            Form[] forms;
            try
            {
                // Snapshot the collection: if a message pump re-enters and
                // mutates it, we must not iterate a live FormCollection.
                FormCollection openForms = Application.OpenForms;
                forms = new Form[openForms.Count];
                for (int m = 0; m < forms.Length; m++) forms[m] = openForms[m];
            }
            catch (InvalidOperationException) { return; } // collection changed mid-enumeration
            catch (ArgumentException)          { return; } // defensive
            for (int m = 0; m < forms.Length; m++)
            {
                Form form = forms[m];
                // Attach rejects disposed forms but not ones still disposing, so both are filtered
                // here.
                if (form is null || form.IsDisposed || form.Disposing)
                    continue;
                Attach(form);
            }
        }

        // ── UIA provider disconnection ─────────────────────────────────────
        // Accessibility objects collected per form, so their Owner can be
        // cleared once the form is disposed.
        private static readonly ConditionalWeakTable<Form, List<object>> PendingSever =
            new ConditionalWeakTable<Form, List<object>>();

        /// <summary>
        /// Null when the field cannot be found; SeverOwner then does nothing.
        /// </summary>
        private static readonly FieldInfo OwnerControlField =
            typeof(Control.ControlAccessibleObject)
                .GetField(Localization2.UiStrings.bwL(), BindingFlags.Instance | BindingFlags.NonPublic);

        // Invalidates every wrapper that UI Automation holds for the given provider.
        [DllImport("UIAutomationCore.dll", EntryPoint = "UiaDisconnectProvider")]
        private static extern int UiaDisconnectProvider(nint provider);

        // Disposed: unhook the form, disconnect the form's own provider once
        // more and sever the Owner of every accessibility object collected.
        private static void OnFormDisposed(object sender, EventArgs e)
        {
            if (!(sender is Form form)) return;
            // After this the form raises no further guard callbacks.
            form.HandleDestroyed -= OnFormHandleDestroyed;
            form.Disposed        -= OnFormDisposed;
            var pending = PendingSever.GetValue(form, _ => new List<object>());
            // Only the form's own object is handled here; its children were reached on
            // HandleDestroyed.
            DisconnectControl(form, pending); // final defensive pass

            // Owners are cleared only after the disconnect above, which still needs the objects
            // intact.
            foreach (object accessibleObject in pending)
            {
                SeverOwner(accessibleObject);
            }
            pending.Clear();
            // Drops the entry now rather than when the form is collected.
            PendingSever.Remove(form);
        }

        // Severs the Owner field of a Control.ControlAccessibleObject.
        // No-op for the base AccessibleObject (it has no Owner field) and
        // safe if the runtime field layout changes.
        private static void SeverOwner(object accessibleObject)
        {
            // The type test comes first because FieldInfo.SetValue throws on an object of another
            // type.
            if (OwnerControlField is null || !(accessibleObject is Control.ControlAccessibleObject))
                return;
            OwnerControlField.SetValue(accessibleObject, null);
        }

        // Walks the child controls first so child providers are disconnected
        // before their parent.
        public static void DisconnectTree(Control root)
        {
            DisconnectTreeCore(root, null);
        }

        /// <summary>
        /// A null list, as from DisconnectTree, disconnects without recording, so no owner clearing
        /// follows.
        /// </summary>
        private static void DisconnectTreeCore(Control control, List<object>? pending)
        {
            if (control is null || !IsAvailable) return;
            // Dispose/handle races can alter the control collection underneath
            // us; a partial pass is fine.
            try
            {
                Control.ControlCollection children = control.Controls;
                for (int i = children.Count - 1; i >= 0; i--)
                    DisconnectTreeCore(children[i], pending);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            DisconnectControl(control, pending);
        }

        // Disconnects the UIA provider of a single control's accessibility
        // object and records that object in the pending list.
        private static void DisconnectControl(Control control, List<object>? pending)
        {
            // Only _unavailable is tested here; GetAccessibilityObject checks the rest of
            // IsAvailable.
            if (control is null || _unavailable) return;
            var accessibleObject = GetAccessibilityObject(control);
            if (accessibleObject is null) return;
            // The same object can be reached by repeated destroys and the final pass, so
            // duplicates are kept out.
            if (pending != null && !pending.Contains(accessibleObject))
                pending.Add(accessibleObject);
            nint unknown = IntPtr.Zero;
            nint provider = IntPtr.Zero;
            try
            {
                // Adds a COM reference; a successful QueryInterface adds another, and finally
                // releases each one that was taken.
                unknown = Marshal.GetIUnknownForObject(accessibleObject);
                Guid iid = RawElementProviderSimpleIid;
                // Zero is S_OK; any other result means the object lacks that interface, and
                // nothing is disconnected.
                if (Marshal.QueryInterface(unknown, ref iid, out provider) == 0 && provider != IntPtr.Zero)
                {
                    UiaDisconnectProvider(provider);
                }
                return;
            }
            catch (DllNotFoundException dllNotFoundException)
            {
                // Raised at the first call of the import when the DLL cannot be loaded.
                MarkUnavailable(dllNotFoundException);
                return;
            }
            catch (EntryPointNotFoundException entryPointNotFoundException)
            {
                MarkUnavailable(entryPointNotFoundException);
                return;
            }
            catch (COMException comException)
            {
                // Controls whose provider was already torn down: log and go on.
                Trace.WriteLine(Localization2.UiStrings.bwh() + control.GetType().Name + Localization2.UiStrings.KC() + comException.Message);
                return;
            }
            finally
            {
                if (provider != IntPtr.Zero)
                {
                    Marshal.Release(provider);
                }
                if (unknown != IntPtr.Zero)
                {
                    Marshal.Release(unknown);
                }
            }
        }

        // UIAutomationCore could not be reached. Disable the disconnect path for
        // the rest of the process and report it once.
        private static void MarkUnavailable(Exception exception)
        {
            // Set on every call; the second flag only limits the trace to one line.
            _unavailable = true;
            if (_unavailableReported) return;
            _unavailableReported = true;
            Trace.WriteLine(Localization2.UiStrings.bwI() + exception.GetType().Name + Localization2.UiStrings.FieldSeparator() + exception.Message);
        }

        // Reads the control's cached accessibility object from its internal
        // property store without creating a new one.
        private static object? GetAccessibilityObject(Control control)
        {
            if (!IsAvailable) return null;
            try
            {
                object? properties = PropertiesProperty.GetValue(control, null);
                if (properties is null) return null;
                // Only TargetInvocationException is handled; other reflection exceptions propagate
                // to the caller.
                return GetObjectMethod.Invoke(properties, new object?[] { PropAccessibilityKey });
            }
            catch (TargetInvocationException ex) { Trace.WriteLine(Localization2.UiStrings.bwi() + (ex.InnerException ?? ex).Message); return null; }
        }
    }
}
