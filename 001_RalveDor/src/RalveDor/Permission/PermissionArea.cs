/*
 * Two permission areas, General at 0 and Documents at 1.
 */
namespace RalveDor.Permission
{
    public enum PermissionArea
    {
        General = 0,
        Documents = 1
    }
}
