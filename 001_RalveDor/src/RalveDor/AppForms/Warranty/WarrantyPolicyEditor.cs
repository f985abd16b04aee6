using System;
using RalveDor.AppClasses.Warranty;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Warranty
{
    /// <summary>
    /// The first commit lacks this editor; this is the plainest form its host needs: the policies
    /// of <see cref="WarrantyPolicyService.GetAll"/> in a list.
    /// </summary>
    public sealed class WarrantyPolicyEditor : PlainListSurface
    {
        public WarrantyPolicyEditor(bool canEdit)
            : base(MyStr.s("سياسات الضمان", "Warranty policies"), () => WarrantyPolicyService.GetAll())
        {
            AddButton(MyStr.s("إغلاق", "Close"), () => CloseRequested?.Invoke());
        }

        public event Action CloseRequested;
        public MelroliaDirtyTracker Tracker { get; } = new MelroliaDirtyTracker();

        public void Initialize() => InitializeSurface();
    }
}
