/*
 * Carries one stock-count session: its id, store, starting user, display names, and start and
 * expiry times; it holds no logic.
 */
using System;

namespace RalveDor.Classes
{
    public sealed class StockCountSession
    {
        public long SessionID { get; set; }
        public int StoreID { get; set; }
        public string StoreName { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public int StartedBy { get; set; }
        public string StartedByName { get; set; }
    }
}
