/*
 * Live sync network state and the configured sync mode. Both start at 0, with Offline and
 * StandaloneOffline.
 */
namespace RalveDor.AppClasses.Sync
{
    public enum SyncNetworkState
    {
        Offline = 0,
        Online = 1,
        Syncing = 2,
        LocalOnlyUnmapped = 3
    }

    public enum SystemSyncMode
    {
        StandaloneOffline = 0,
        MultiPcLanOffline = 1,
        HybridSync = 2,
        DirectOnline = 3
    }
}
