/*
 * Holds one point-of-sale shift's record as plain settable properties, with no validation or
 * computed values; any relation between the cash figures is set by whoever fills it.
 */
namespace RalveDor.AppForms.Invoice;

using System;
using RalveDor.AppClasses.Security;
using RalveDor.AppClasses.ShiftOpen;
using RalveDor.AppClasses.TransactionsmovementsOperations;
using RalveDor.Classes;

public sealed class PosShiftInfo
{
    public long ShiftID { get; set; }
    public int UserID { get; set; }
    public int MainCashBoxID { get; set; }
    public int PosID { get; set; }
    public DateTime OpenedAt { get; set; }
    /// <summary>
    /// Nullable, so a shift record can exist without a close time.
    /// </summary>
    public DateTime? ClosedAt { get; set; }
    public decimal OpeningCash { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal CountedCash { get; set; }
    public decimal CashDifference { get; set; }
    public string Status { get; set; }
}
