/*
 * Describes one fiscal year. Contains compares dates only, so any time on the start or end day
 * counts as inside.
 */
using System;

namespace RalveDor.Classes
{
    public sealed class AssetFiscalYearInfo
    {
        public int FiscalYearID { get; set; }
        public string Name { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsClosed { get; set; }

        public bool Contains(DateTime d) => d.Date >= StartDate.Date && d.Date <= EndDate.Date;
    }
}
