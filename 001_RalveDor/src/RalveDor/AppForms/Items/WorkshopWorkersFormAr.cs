namespace RalveDor.AppForms.Items
{
    // Title, registration name and messages of the workshop workers screen, whose text was not shipped:
    // each returns its own name.
    public static class WorkshopWorkersFormAr
    {
        public const string FormTitle = "FormTitle";
        public const string FormRegistrationName = "FormRegistrationName";
        public const string NoViewPermission = "NoViewPermission";
        public const string NoViewPermissionTitle = "NoViewPermissionTitle";
        public const string ErrorLoad = "ErrorLoad";
        public const string ErrorLoadOperation = "ErrorLoadOperation";
    }
}
