using System.Windows.Controls;
using RalveDor.AppClasses.Contracts;

namespace RalveDor.AppForms.Contracts;

// The pieces of the editor's row classes that MilestoneRow and LineRow use and the first commit
// lacks: a combo option, the trigger names in value order (value i+1 at index i, as TriggerToName reads them),
// the line kind names in the order KindToName reads them, and the line row's backing fields.
public partial class ContractEditorWpfSurface : Grid
{
    private static readonly string[] TriggerNames =
    {
        ContractDisplay.MilestoneTriggerName(ContractMilestoneTrigger.Signing),
        ContractDisplay.MilestoneTriggerName(ContractMilestoneTrigger.FixedDate),
        ContractDisplay.MilestoneTriggerName(ContractMilestoneTrigger.Event),
        ContractDisplay.MilestoneTriggerName(ContractMilestoneTrigger.Handover),
        ContractDisplay.MilestoneTriggerName(ContractMilestoneTrigger.FinalAcceptance),
        ContractDisplay.MilestoneTriggerName(ContractMilestoneTrigger.Periodic)
    };

    private static readonly string[] LineKindNames =
    {
        ContractLineKind.Item.ToString(), ContractLineKind.Work.ToString(),
        ContractLineKind.LumpSum.ToString(), ContractLineKind.Heading.ToString()
    };

    /// <summary>A combo option with a hidden id, shown by its text (as in the contract register).</summary>
    private sealed class ComboItem
    {
        public ComboItem(int id, string text) { Id = id; Text = text ?? string.Empty; }
        public int Id { get; private set; }
        public string Text { get; private set; }
        public override string ToString() { return Text; }
    }

    private sealed partial class LineRow
    {
        private readonly ContractLine _model;
        private int _lineNo;
        private string _kindName;
        private string _quantityText;
        private string _unitPriceText;
        private string _warrantyText;
    }
}
