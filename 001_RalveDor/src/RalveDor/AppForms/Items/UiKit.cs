using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RalveDor.AppForms.Items
{
    /// <summary>Window helpers of the captionless item dialogs.</summary>
    internal static class UiKit
    {
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>Moves the form with the mouse as if its caption were dragged.</summary>
        public static void DragFormByCaption(Form form)
        {
            if (form == null || form.IsDisposed) return;
            try
            {
                ReleaseCapture();
                SendMessage(form.Handle, WM_NCLBUTTONDOWN, (IntPtr)HT_CAPTION, IntPtr.Zero);
            }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }
    }
}
