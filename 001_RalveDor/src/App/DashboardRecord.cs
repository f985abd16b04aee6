/*
 * Pairs a dashboard snapshot with the time the record was created.
 */
using System;

namespace App
{
    internal sealed class DashboardRecord
    {
        public DateTime CreatedAt { get; set; }
        public RalveDor.Classes.HomeDashboardSnapshot Snapshot { get; set; }
    }
}
