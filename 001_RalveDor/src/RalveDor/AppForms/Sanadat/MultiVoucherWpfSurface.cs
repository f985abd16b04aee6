/*
 * Shows the lines of one voucher. The host sets InitialSanadId before calling InitializeSurface.
 * That method loads the draft through MultiVoucherApplicationService and hands its Lines to the
 * inherited ShowRows.
 */
using System;
using System.Threading;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;

namespace RalveDor.AppForms.Sanadat
{
    /// <summary>Plainest surface of FrmMultiVoucherWpfHost: the lines of the voucher that MultiVoucherApplicationService loads.</summary>
    public sealed class MultiVoucherWpfSurface : PlainRowsSurface
    {
        private readonly System.Windows.Forms.Form _owner;
        private readonly PermissionRecord _permissions;

        public MultiVoucherWpfSurface(System.Windows.Forms.Form owner, PermissionRecord permissions)
        {
            _owner = owner;
            _permissions = permissions;
        }

        public int InitialSanadId { get; set; }

        public MelroliaDirtyTracker Tracker { get; } = new MelroliaDirtyTracker();

        public async void InitializeSurface()
        {
            // An id of zero or below loads nothing, and the surface keeps whatever it already
            // shows.
            if (InitialSanadId <= 0)
                return;
            try
            {
                var draft = await new RalveDor.MultiVoucherApplicationService().LoadAsync(InitialSanadId, CancellationToken.None);
                ShowRows(() => draft.Lines);
            }
            catch (Exception ex)
            {
                // Load failures go to the status text so they do not escape this async void
                // method, where nothing could catch them.
                Status.Text = ex.Message;
            }
        }
    }
}
