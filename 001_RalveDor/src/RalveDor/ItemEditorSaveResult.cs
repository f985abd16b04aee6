/*
 * Reports a save's outcome: the success flag and message, the saved ItemId, a separate media
 * result, and TempUnitIdMap, which is created with the object and has no setter.
 */
using System.Collections.Generic;

namespace RalveDor
{
    public sealed class ItemEditorSaveResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int ItemId { get; set; }
        public bool MediaFailed { get; set; }
        public string MediaMessage { get; set; }
        public Dictionary<int, int> TempUnitIdMap { get; } = new Dictionary<int, int>();
    }
}
