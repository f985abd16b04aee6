/*
 * Holds one place result with its query, name, region, country, time zone and coordinates, and
 * builds a readable label from them.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace App.Transfers.Views
{
    internal sealed class GeoLocation
    {
        public string Query { get; set; }
        public string Name { get; set; }
        public string Country { get; set; }
        public string Admin1 { get; set; }
        public string Timezone { get; set; }
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }

        public string DisplayName
        {
            get
            {
                var sb = new StringBuilder();
                sb.Append(Safe(Name));
                // Adds the region only when it is set and differs from the name, ignoring case, so
                // a duplicate is not shown.
                if (!string.IsNullOrWhiteSpace(Admin1) && !string.Equals(Admin1, Name, StringComparison.OrdinalIgnoreCase))
                    sb.Append(Localization2.UiStrings.PayTypeSeparator() + Admin1);
                if (!string.IsNullOrWhiteSpace(Country))
                    sb.Append(Localization2.UiStrings.PayTypeSeparator() + Country);
                // Strips spaces and hyphens from both ends, such as leading separator characters
                // when the name is blank.
                return sb.ToString().Trim(' ', '-');
            }
        }
        /// <summary>
        /// Returns an empty string for null or whitespace, otherwise the trimmed value.
        /// </summary>
        private static string Safe(string s) { return string.IsNullOrWhiteSpace(s) ? string.Empty : s.Trim(); }
    }
}
