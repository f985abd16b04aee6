/*
 * Carries one equity component's opening, adjustment, individual movements and closing amounts,
 * with a flag and a key identifying the component.
 */
namespace RalveDor.AppReports.Accounts
{
    public sealed class EquityComponentFigures
    {
        public bool Present;
        public decimal Opening;
        public decimal Adjustment;
        public decimal Oci;
        public decimal Profit;
        public decimal Dividends;
        public decimal Reserve;
        public decimal Capital;
        public decimal Transfer;
        public decimal LossWriteOff;
        public decimal Policy;
        public decimal Minority;
        public decimal OtherMovement;
        public decimal Closing;

        public string Key = string.Empty;

        /// <summary>
        /// Sums only the ten movement fields, leaving out Opening, Adjustment and Closing.
        /// </summary>
        public decimal Movements =>
            this.Oci + this.Profit + this.Dividends + this.Reserve + this.Capital + this.Transfer
            + this.LossWriteOff + this.Policy + this.Minority + this.OtherMovement;
    }
}
