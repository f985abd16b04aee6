using System;
using System.Data;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;

namespace RalveDor.AppForms.RegsSurface
{
    /// <summary>
    /// Plainest form of the journal-entry surface of FrmRegsAddQuick: the lines of the open entry
    /// (Regs.Dt_Details) in a grid; saving, printing and export stay with the form's own code.
    /// </summary>
    public sealed class RegsQuickWpfSurface : PlainRowsSurface
    {
        private System.Windows.Forms.Form _owner;
        private PermissionRecord _permissions;
        private int? _regHeadId;

        public MelroliaDirtyTracker Tracker { get; } = new MelroliaDirtyTracker();

        public bool IsDirty => Tracker.IsDirty;

        public void InitializeSurface(System.Windows.Forms.Form owner, PermissionRecord permissions, int? regHeadId)
        {
            _owner = owner;
            _permissions = permissions;
            if (regHeadId.HasValue)
                LoadRegForEdit(regHeadId.Value);
        }

        public void LoadRegForEdit(int regHeadId)
        {
            _regHeadId = regHeadId;
            ShowRows(() =>
            {
                var regs = new Regs { RegHeadID = regHeadId };
                regs.Data_Get_Details();
                return regs.Dt_Details.DefaultView;
            });
            Tracker.Reset();
        }

        public void LoadVoucherDetails(DataTable details)
        {
            ShowRows(() => details?.DefaultView);
        }

        public void ResetForNewVoucher()
        {
            _regHeadId = null;
            Grid.ItemsSource = null;
            Tracker.Reset();
        }

        public bool ConfirmDiscardUnsaved(string whatHappensNext) => !IsDirty;

        /// <summary>The plain surface has no print layout of its own; the form prints through its own path.</summary>
        public void PrintLoadedRegFromOutside()
        {
        }

        public bool ExportLoadedRegPdfFromOutside(string path) => false;
    }
}
