/*
 * Serial-number states and the move types that change them. SerialStatus starts at 0, so InStock
 * is the default. SerialMoveType starts at 1, so a zero move type names no member.
 */
namespace RalveDor.AppClasses.Items
{
    public enum SerialStatus
    {
        InStock = 0,
        Sold = 1,
        ReturnedToStock = 2,
        Damaged = 3,
        UnderRepair = 4,
        MissingInCount = 5,
        Cancelled = 6,
    }

    public enum SerialMoveType
    {
        Receive = 1,
        Sell = 2,
        SalesReturn = 3,
        PurchaseReturn = 4,
        Transfer = 5,
        Damage = 6,
        CountAdjust = 7,
        Repair = 8,
        StoreAdjust = 9,
        Cancel = 10,
    }
}
