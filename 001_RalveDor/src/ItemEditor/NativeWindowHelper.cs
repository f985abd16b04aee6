using System;
using System.Windows.Forms;

namespace ItemEditor
{
    /// <summary>
    /// The hand-over of the screen between the start's windows: a new main window stays hidden
    /// until it is shown, and the sign-in window ends once the main window is on screen.
    /// </summary>
    public static class NativeWindowHelper
    {
        /// <summary>
        /// Runs action once, the first time form is shown.
        /// </summary>
        public static void RunWhenShown(Form form, Action action)
        {
            EventHandler handler = null;
            handler = delegate
            {
                form.Shown -= handler;
                action();
            };
            form.Shown += handler;
        }

        /// <summary>
        /// The main window takes the screen over from the sign-in window: once it is shown it comes
        /// to the front and endHandoff closes the sign-in window.
        /// </summary>
        public static void ApplyOwnership(Form form, Action endHandoff)
        {
            RunWhenShown(form, delegate
            {
                form.Activate();
                endHandoff?.Invoke();
            });
        }

        /// <summary>
        /// Keeps the form of handle transparent until it is first shown, so it never appears half
        /// drawn.
        /// </summary>
        public static void CloakWindowHandle(IntPtr handle)
        {
            Form form = Control.FromHandle(handle) as Form;
            if (form == null)
                return;
            double opacity = form.Opacity;
            form.Opacity = 0;
            RunWhenShown(form, delegate { form.Opacity = opacity; });
        }

        /// <summary>
        /// Paints the control of handle at once instead of waiting for the message loop.
        /// </summary>
        public static void ShowWindowHandleForcePaint(IntPtr handle)
        {
            Control.FromHandle(handle)?.Update();
        }

        /// <summary>
        /// Lets go of a window that leaves the hand-over. Nothing is held on a window here beyond
        /// the Shown handlers, which remove themselves, so there is nothing to undo.
        /// </summary>
        public static void Release(IntPtr handle)
        {
        }
    }
}
