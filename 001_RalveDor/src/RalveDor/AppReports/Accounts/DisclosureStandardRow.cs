/*
 * Holds one row of a disclosure report, with the current and previous amounts side by side. Its
 * settable properties carry no validation or computation.
 */
namespace RalveDor.AppReports.Accounts
{
    using DevExpress.XtraReports.UI;

    public sealed class DisclosureStandardRow
    {
        public string GuideNo { get; set; }
        public string Description { get; set; }
        public string DisplayDescription { get; set; }
        public int Level { get; set; }
        public int SortOrder { get; set; }
        public string RowType { get; set; }
        public bool IsBold { get; set; }
        public bool IsTotal { get; set; }
        public decimal CurrentAmount { get; set; }
        public decimal PreviousAmount { get; set; }
        /// <summary>
        /// Nothing here derives ChangeAmount or ChangePercent from the two amounts, so whoever
        /// fills the row must keep them consistent.
        /// </summary>
        public decimal ChangeAmount { get; set; }
        public decimal ChangePercent { get; set; }
        /// <summary>Read by ScheduleDisclosureHelper.SectionRows.cs to find the last coded row and the highest note number.</summary>
        public string Code { get; set; }
        public int NoteNo { get; set; }
    }
}
