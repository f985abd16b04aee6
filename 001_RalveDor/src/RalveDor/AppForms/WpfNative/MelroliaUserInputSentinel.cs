/*
 * Records, for the whole process, when the user last pressed a key or clicked, keyed by the
 * top-level window that received the input. Ensure installs one instance as a WinForms message
 * filter, and PreFilterMessage notes selected keyboard and mouse messages against their window's
 * Form or root handle. Each note advances a global counter and stores the new value for that
 * window, so callers such as the dirty tracker can compare stamps to tell whether input happened
 * after a given moment.
 */
global using DaqiqUserInputSentinel = RalveDor.AppForms.WpfNative.MelroliaUserInputSentinel;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace RalveDor.AppForms.WpfNative
{
    public sealed class MelroliaUserInputSentinel : WinForms.IMessageFilter
    {

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

        private static MelroliaUserInputSentinel _instance;
        private static long _global;

        /// <summary>
        /// Form keys are held weakly, so a closed form's entry can be collected; raw handle keys
        /// are kept in a dictionary guarded by Gate.
        /// </summary>
        private static readonly ConditionalWeakTable<object, StampHolder> _byKey = new ConditionalWeakTable<object, StampHolder>();
        private static readonly Dictionary<IntPtr, long> _byHandle = new Dictionary<IntPtr, long>();
        private static readonly object Gate = new object();

        private sealed class StampHolder { public long Stamp; }

        private MelroliaUserInputSentinel()
        {
        }

        public static void Ensure()
        {
            if (_instance != null)
                return;
            _instance = new MelroliaUserInputSentinel();
            WinForms.Application.AddMessageFilter(_instance);
        }

        public static long GlobalStamp => Interlocked.Read(ref _global);

        /// <summary>
        /// A key with no recorded input yields 0, which never exceeds a stamp taken earlier; a null
        /// key falls back to the global stamp.
        /// </summary>
        public static long StampFor(object key)
        {
            if (key == null)
                return GlobalStamp;
            if (key is IntPtr handle)
            {
                lock (Gate)
                {
                    return _byHandle.TryGetValue(handle, out long v) ? v : 0;
                }
            }
            if (!_byKey.TryGetValue(key, out StampHolder s))
                return 0;
            return Interlocked.Read(ref s.Stamp);
        }

        public static object KeyOf(System.Windows.Media.Visual element)
        {
            if (element == null)
                return null;
            if (!(PresentationSource.FromVisual(element) is HwndSource hw) || hw.Handle == IntPtr.Zero)
                return null;
            return TopWindow(hw.Handle);
        }

        /// <summary>
        /// Prefers the WinForms Form that hosts the handle, so WPF content inside a form shares the
        /// form's stamp. Otherwise it uses the ancestor that GetAncestor returns for flag 2, or the
        /// handle itself when that call yields zero.
        /// </summary>
        private static object TopWindow(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
                return null;
            var fromLive = WinForms.Control.FromChildHandle(hwnd);
            var form = fromLive?.FindForm();
            if (form != null)
                return form;
            IntPtr root = GetAncestor(hwnd, 2u);
            return root == IntPtr.Zero ? hwnd : (object)root;
        }

        /// <summary>
        /// The global counter advances even when the key is null.
        /// </summary>
        public static void Note(object key)
        {
            long stamp = Interlocked.Increment(ref _global);
            if (key == null)
                return;
            if (key is IntPtr handle)
            {
                lock (Gate)
                {
                    _byHandle[handle] = stamp;
                }
                return;
            }
            var slot = _byKey.GetOrCreateValue(key);
            Interlocked.Exchange(ref slot.Stamp, stamp);
        }

        public bool PreFilterMessage(ref WinForms.Message m)
        {
            switch (m.Msg)
            {
                case 0x100:
                case 0x102:
                case 0x104:
                case 0x201:
                case 0x203:
                case 0x204:
                case 0x207:
                    Note(TopWindow(m.HWnd));
                    break;
            }
            // Returning false lets every message continue to its normal handler.
            return false;
        }
    }

}
