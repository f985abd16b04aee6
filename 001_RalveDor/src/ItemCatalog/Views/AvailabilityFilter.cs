/*
 * Three availability filter choices; Any is 0 and so is the default value.
 */
namespace ItemCatalog.Views
{
    internal enum AvailabilityFilter
    {
        Any = 0,
        FreeOnly = 1,
        BusyOnly = 2
    }
}
