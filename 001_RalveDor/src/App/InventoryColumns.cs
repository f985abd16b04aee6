/*
 * Holds one column name string in a constant so that callers share one spelling.
 */
namespace App
{
    internal static class InventoryColumns
    {
        public const string RawMaterialInventoryColumn = "RawMaterialInventoryAccID";
    }
}
