using System;

namespace RalveDor.Classes
{
    /// <summary>
    /// الربط السريع للـ LAN — مستخدم واحد على الشبكة كلها.
    /// </summary>
    public static class DaqiqLanQuickConnect
    {
        /// <summary>مستخدم موحّد للـ LAN السريع.</summary>
        public const string LanUser = "daqiq_lan";

        /// <summary>
        /// سر تشغيلي موحّد للعملاء.
        /// </summary>
        public const string LanOperationalKey = "<LAN_OPERATIONAL_KEY>";

        public const uint DefaultPort = 3307;
        public const string DefaultDatabase = "daqiq_ifrs";

        /// <summary>
        /// هل يطابق الملف ملف الربط السريع؟
        /// </summary>
        public static bool IsQuickLanProfile(string userId, string password, uint port, bool useSsl)
        {
            // A profile using SSL never counts as the quick LAN profile.
            if (useSsl) return false;
            // Port 0 is treated as the default port.
            if (port != 0 && port != DefaultPort) return false;
            // A blank user id counts as the quick profile whatever the password.
            if (string.IsNullOrWhiteSpace(userId)) return true;
            // The user is trimmed and compared ignoring case; the password must match exactly,
            // with null taken as empty.
            return string.Equals(userId.Trim(), LanUser, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(password ?? string.Empty, LanOperationalKey, StringComparison.Ordinal);
        }

        public static readonly string[] AllowedLanHostPatterns =
        {
            "192.168.*.*",
            "10.0.0.*",
            "localhost",
            "127.0.0.1",
            "LOCALHOST"
        };
    }
}
