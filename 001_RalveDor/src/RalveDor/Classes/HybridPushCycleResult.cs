/*
 * Mutable result for one hybrid push cycle: whether it ran, why it was skipped, and per-stage
 * counts that callers fill in, with no logic of its own.
 */
namespace RalveDor.Classes
{
    public sealed class HybridPushCycleResult
    {
        public bool Ran { get; set; }
        public string SkipReason { get; set; }
        public int Enqueued { get; set; }
        public int Pushed { get; set; }
        public int Deferred { get; set; }
        public int Failed { get; set; }
        public int Pulled { get; set; }

        public int PullBlocked { get; set; }

        public int PullSkipped { get; set; }

        public int MasterTablesPushed { get; set; }

        public int MasterTablesPulled { get; set; }
    }
}
