namespace RalveDor
{
    /// <summary>Host names DaqiqNetworkInfo treats as this machine (LAN timeouts, loopback normalising).</summary>
    public static class DaqiqService
    {
        public const string DefaultServerHost = "localhost";
        public const string LocalLoopbackHost = "localhost";
        public const string IpLoopbackHost = "127.0.0.1";
    }
}
