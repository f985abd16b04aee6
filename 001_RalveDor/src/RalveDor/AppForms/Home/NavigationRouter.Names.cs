namespace RalveDor.AppForms.Home
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class AddNewItems
    {
        public const string NewClientAdd = nameof(NewClientAdd);
        public const string NewEmployeeAdd = nameof(NewEmployeeAdd);
        public const string NewMedicianAdd = nameof(NewMedicianAdd);
        public const string NewSuppliersAdd = nameof(NewSuppliersAdd);
        public const string RestartProgram = nameof(RestartProgram);
    }
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class DaqiqSectorKeywords
    {
        public const string Concrete = nameof(Concrete);
        public const string Vehicle = nameof(Vehicle);
        public const string Workshop = nameof(Workshop);
    }
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class DaqiqScriptService
    {
        public const string RestartHelperFileName = nameof(RestartHelperFileName);
    }
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaModuleBootstrap
    {
        public const string ModuleId = nameof(ModuleId);
    }
}
