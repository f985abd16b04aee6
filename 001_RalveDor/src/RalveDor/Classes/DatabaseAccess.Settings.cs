namespace RalveDor.Classes
{
    /// <summary>
    /// The names callers use on DatabaseAccess beside its query methods: the keys of the company settings
    /// table (each named by its key), the connection string in effect, and a one-value lookup.
    /// </summary>
    public partial class DatabaseAccess
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string f_Store_Id = nameof(f_Store_Id);
        public const string f_Store_Title = nameof(f_Store_Title);
        public const string qry_TheStores_View = nameof(qry_TheStores_View);
        public const string SETTING_CompanyName = "SETTING_CompanyName";
        public const string SETTING_CpaOfficeAccountId = "SETTING_CpaOfficeAccountId";
        public const string SETTING_CpaOfficeDb = "SETTING_CpaOfficeDb";
        public const string SETTING_DashboardAccountantEng = "SETTING_DashboardAccountantEng";
        public const string SETTING_DashboardAccountantName = "SETTING_DashboardAccountantName";
        public const string SETTING_DashboardAccountingProviderKey = "SETTING_DashboardAccountingProviderKey";
        public const string SETTING_DashboardInstallationKey = "SETTING_DashboardInstallationKey";
        public const string SETTING_DashboardKey = "SETTING_DashboardKey";
        public const string SETTING_DashboardLicenseKey = "SETTING_DashboardLicenseKey";
        public const string SETTING_DashboardManagerEng = "SETTING_DashboardManagerEng";
        public const string SETTING_DashboardManagerName = "SETTING_DashboardManagerName";
        public const string SETTING_LastFeeJournalHeadId = "SETTING_LastFeeJournalHeadId";

        /// <summary>The connection string of the database the workstation is bound to.</summary>
        public static string Connection_String => DaqiqDbConnectionTuner.Normalize(global::App.AppSettingsStore.Default.DbPath);

        /// <summary>The first value of a field in a table where the caller's condition holds, or null.</summary>
        public static object Get_Val(string field, string table, string condition)
        {
            using (var db = new DatabaseAccess())
            {
                return db.ExecuteScalar("SELECT " + field + " FROM " + table + " WHERE " + condition + " LIMIT 1");
            }
        }
    }
}
