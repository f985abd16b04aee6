/*
 * Settings for one signature block of a financial package: which parts it shows, its order, and
 * its role, name and date text.
 */
using RalveDor.Models;
using System.Windows.Forms;

namespace RalveDor.AppReports.Common
{
    public sealed class FinancialPackageSignatureSlot
    {
        bool _visible = true;

        public bool Visible { get => _visible; set => _visible = value; }

        /// <summary>
        /// A second name for Visible over the same field; JsonIgnore keeps it out of JSON, so only
        /// Visible is written.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsEnabled { get => _visible; set => _visible = value; }

        public bool ShowName { get; set; } = true;
        public bool ShowSignature { get; set; } = true;
        public bool ShowDate { get; set; } = true;
        public int SortOrder { get; set; }
        public string Role { get; set; }
        public string Name { get; set; }
        public bool ShowInReportFooter { get; set; }
        public string DateText { get; set; }
    }
}
