/*
 * Refreshes the notification snapshot asynchronously from the form's Shown handler.
 */
using System;

namespace RalveDor.AppForms.Home
{
    public partial class FrmMainNew : DevExpress.XtraEditors.XtraForm, IDaqiqMainWindow, ItemEditor.IMainNavigationHost
    {
        /// <summary>
        /// Async void fits the event handler signature, so callers cannot await it.
        /// </summary>
        private async void FrmMainNew_Shown(object sender, EventArgs e)
        {
            await RefreshNotificationSnapshotAsync();
        }
    }
}
