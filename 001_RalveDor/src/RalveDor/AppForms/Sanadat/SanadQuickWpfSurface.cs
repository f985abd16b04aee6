/*
 * Shows either all vouchers read by Sanad.Data_Get, or the single voucher opened by id through
 * Sanad.Data_Get_WithID. Which one depends on InitialSanadId when InitializeSurface runs, so the
 * host must set that property first. Opening by id also raises TitleChanged with the id text.
 */
using System;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;

namespace RalveDor.AppForms.Sanadat
{
    /// <summary>Plainest surface of FrmSanadQuickWpfHost: the vouchers that Sanad.Data_Get reads, opened by id through Sanad.Data_Get_WithID.</summary>
    public sealed class SanadQuickWpfSurface : PlainRowsSurface
    {
        private readonly System.Windows.Forms.Form _owner;
        private readonly PermissionRecord _permissions;
        private readonly int _sanadType;

        public SanadQuickWpfSurface(System.Windows.Forms.Form owner, PermissionRecord permissions, int sanadType)
        {
            _owner = owner;
            _permissions = permissions;
            _sanadType = sanadType;
        }

        public int InitialSanadId { get; set; }
        public int DefaultAccountId { get; set; }

        public MelroliaDirtyTracker Tracker { get; } = new MelroliaDirtyTracker();

        public event Action<string> TitleChanged;

        public void InitializeSurface()
        {
            // A positive id, e.g. 42, opens only that voucher and skips the full list. Zero or a
            // negative id falls through to the list.
            if (InitialSanadId > 0)
            {
                OpenVoucherFromOutside(InitialSanadId);
                return;
            }
            ShowRows(() =>
            {
                var sanad = new Sanad();
                sanad.Data_Get();
                return sanad.Dt_Get.DefaultView;
            });
        }

        /// <summary>Nothing is edited on this plain surface, so there is nothing to save.</summary>
        public bool TrySave() => !Tracker.IsDirty;

        /// <summary>
        /// The table is filled inside the delegate handed to ShowRows. The result is true when
        /// Dt_Get_WithID holds at least one row when checked afterwards, so an id with no match
        /// gives false. TitleChanged still fires, e.g. with "42", whether or not a row was found.
        /// </summary>
        public bool OpenVoucherFromOutside(int sanadId)
        {
            var sanad = new Sanad { ShID = sanadId };
            ShowRows(() =>
            {
                sanad.Data_Get_WithID();
                return sanad.Dt_Get_WithID.DefaultView;
            });
            TitleChanged?.Invoke(sanadId.ToString());
            return sanad.Dt_Get_WithID.Rows.Count > 0;
        }
    }
}
