namespace RalveDor.AppForms.ConectionSetting
{
    /// <summary>
    /// The hybrid sync settings screen under the name the classic main window uses; the screen
    /// itself is FrmHybridStationWpfHost.
    /// </summary>
    public class FrmHybridSyncSettings : Sync.FrmHybridStationWpfHost
    {
    }
}
