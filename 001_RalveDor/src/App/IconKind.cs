/*
 * Lists seven icon choices, each pinned to an explicit number from 0 to 6.
 */
namespace App
{
    internal enum IconKind
    {
        Phone = 0,
        Mail = 1,
        Pin = 2,
        Building = 3,
        Document = 4,
        Calendar = 5,
        ShieldCheck = 6
    }
}
