/*
 * Carries the result of HybridStationChangeGuard.Evaluate: change flags, readable change lines,
 * and a refusal message whose non-blank value makes IsRefused true.
 */
using System.Collections.Generic;

namespace RalveDor.Classes
{
    public sealed class HybridStationChangeCheck
    {
        public string RefusalMessage { get; internal set; }
        public bool IsRefused => !string.IsNullOrWhiteSpace(RefusalMessage);

        public bool Disabling    { get; internal set; }
        public bool Enabling     { get; internal set; }
        public bool PrefixChanged { get; internal set; }
        public bool MasterRoleRemoved { get; internal set; }
        public bool MasterRoleGranted { get; internal set; }

        public List<string> Changes { get; } = new List<string>();
    }
}
