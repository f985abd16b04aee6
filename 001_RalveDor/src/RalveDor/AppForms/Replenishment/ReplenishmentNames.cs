namespace RalveDor.AppForms.Replenishment
{
    // Names the replenishment profile uses whose values were not shipped: each returns its own name.
    public static class DefaultOpenData
    {
        public static class ApplyScope
        {
            public const string Suppliers = "Suppliers";
        }
    }
}
