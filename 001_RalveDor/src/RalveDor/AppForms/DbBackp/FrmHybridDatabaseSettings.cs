namespace RalveDor.AppForms.DbBackp
{
    /// <summary>
    /// The hybrid database settings screen under the name the modern main window uses; the
    /// screen itself is FrmHybridStationWpfHost.
    /// </summary>
    public class FrmHybridDatabaseSettings : Sync.FrmHybridStationWpfHost
    {
        /// <summary>The view-permission key the modern window checks (hidden-style: its own name).</summary>
        public const string PermKey = nameof(FrmHybridDatabaseSettings);
    }
}
