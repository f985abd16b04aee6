using RalveDor.AppClasses.Restaurant;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Card settlement, which the first commit lacks, in its plainest form: the card payments still
    /// waiting for settlement from <see cref="MelroliaCardSettlementService.GetPendingCardSplits"/>.
    /// </summary>
    public sealed class FrmCardSettlementWpfHost : PlainSurfaceHostForm
    {
        public FrmCardSettlementWpfHost()
            : base("FrmCardSettlement", MyStr.s("تسوية البطاقات", "Card settlement")) { }

        protected override System.Windows.UIElement BuildSurface() =>
            new ServiceList(MyStr.s("دفعات البطاقات المعلقة", "Pending card payments"), () => MelroliaCardSettlementService.GetPendingCardSplits());
    }
}
