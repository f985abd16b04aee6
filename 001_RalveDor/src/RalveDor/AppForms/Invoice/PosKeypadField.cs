/*
 * Carries one numeric field's settings, fixed at construction, with optional bounds and a decimal
 * count, plus a Value that only code in this assembly can assign.
 */
using DevExpress.XtraRichEdit.Fields;
using System.Windows.Forms;

namespace RalveDor.AppForms.Invoice
{
    public sealed class PosKeypadField
    {
        public PosKeypadField(string caption, decimal initialValue, decimal? maxValue = null, decimal? minValue = null, int decimals = 3, bool editable = true)
        {
            Caption = caption ?? string.Empty;
            InitialValue = initialValue;
            MaxValue = maxValue;
            MinValue = minValue;
            // Clamps to 0..7, so -2 becomes 0 and 9 becomes 7.
            Decimals = decimals < 0 ? 0 : (decimals > 7 ? 7 : decimals);
            Editable = editable;
        }

        public string Caption { get; private set; }
        public decimal InitialValue { get; private set; }
        public decimal? MaxValue { get; private set; }
        public decimal? MinValue { get; private set; }
        public int Decimals { get; private set; }
        public bool Editable { get; private set; }
        /// <summary>
        /// The constructor leaves this unset, so it stays 0 until assigned.
        /// </summary>
        public decimal Value { get; internal set; }
    }
}
