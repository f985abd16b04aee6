/*
 * Sets or clears the application-wide WPF mouse cursor override to the wait cursor, silently
 * ignoring any exception the assignment throws.
 */
using System;
using System.Windows.Input;

namespace App.Transfers.Views
{
    internal static class WaitCursorHelper
    {
        public static void SetBusyCursor(bool busy)
        {
            try
            {
                global::System.Windows.Input.Mouse.OverrideCursor = busy ? Cursors.Wait : null;
            }
            catch (Exception)
            {
            }
        }
    }
}
