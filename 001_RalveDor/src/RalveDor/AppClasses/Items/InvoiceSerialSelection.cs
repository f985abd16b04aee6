/*
 * Carries the ID, number, unit cost and optional layer of one chosen serial.
 */
namespace RalveDor.AppClasses.Items
{
    public sealed class InvoiceSerialSelection
    {
        public long SerialID { get; set; }
        public string SerialNo { get; set; }
        public decimal UnitCost { get; set; }
        public long? LayerID { get; set; }
    }
}
