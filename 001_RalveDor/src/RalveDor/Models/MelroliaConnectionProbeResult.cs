/*
 * Holds a connection check's outcome: a success flag, a message for the user and any caught
 * exception.
 */
using System;

namespace RalveDor.Models
{
    public sealed class MelroliaConnectionProbeResult
    {
        public bool IsConnected { get; set; }

        public string UserMessage { get; set; }

        public Exception Exception { get; set; }
    }
}
