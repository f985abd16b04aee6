using System.Configuration;

namespace App
{
    internal sealed partial class AppSettingsStore
    {
        /// <summary>
        /// The database server of the connection, read by the company portfolio.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DBServer
        {
            get { return (string)this[nameof(DBServer)]; }
            set { this[nameof(DBServer)] = value; }
        }
    }
}
