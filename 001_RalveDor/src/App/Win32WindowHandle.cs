/*
 * Wraps a raw window handle in the Windows Forms IWin32Window interface, so the handle can be
 * passed wherever that interface is expected.
 */
using System;
using System.Windows.Interop;

namespace App
{
    internal sealed class Win32WindowHandle : System.Windows.Forms.IWin32Window
    {
        public Win32WindowHandle(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }
    }
}
