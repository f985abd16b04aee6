namespace RalveDor.AppClasses.AccDB_Tables
{
    // Table names the project insights probe and join, whose values were not shipped: each returns the
    // name of its own holder, so the schema probe finds no such table and that part is left out.
    public static class Facility
    {
        public static class Contracts { public const string TABLE_NAME = "Contracts"; }
        public static class FacilityDetails { public const string TABLE_NAME = "FacilityDetails"; }
        public static class Invoice { public const string TABLE_NAME = "Invoice"; }
    }

    public static class Inventory
    {
        public static class ItemUnit { public const string TABLE_NAME = "ItemUnit"; }
        public static class ProjectItemLog { public const string TABLE_NAME = "ProjectItemLog"; }
        public static class UnitTransaction { public const string TABLE_NAME = "UnitTransaction"; }
    }
}
