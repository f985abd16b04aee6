/*
 * Help topic categories, numbered implicitly from GettingStarted (0); inserting a member mid-list
 * shifts every later number.
 */
using RalveDor.AppClasses;
using RalveDor.AppClasses.Core;

namespace RalveDor.Models
{
    public enum AppHelpCategory
    {
        GettingStarted,
        Basics,
        ItemsInventory,
        SalesInvoices,
        Purchases,
        Accounts,
        ProjectsCostCenters,
        AdvancedAccounting,
        Reports,
        Maintenance,
        HomeTabQuickActions
    }
}
