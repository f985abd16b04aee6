/*
 * Plain record for one skipped pull item: when, which entity type and identifiers, and why.
 */
using System;

namespace RalveDor.Classes
{
    public sealed class HybridPullSkipInfo
    {
        public DateTime SkippedAt { get; set; }
        public string EntityType { get; set; }
        public long RemoteId { get; set; }
        public string SyncGuid { get; set; }
        public string Reason { get; set; }
    }
}
