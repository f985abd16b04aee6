using System;

namespace RalveDor.Models
{
    /// <summary>An error the caller has handled and goes on from: it is only logged, as a warning.</summary>
    public static class HandledError
    {
        public static void Ignore(Exception ex, DaqiqErrorCategory category, string operation, string message)
        {
            DaqiqErrorHandling.TryLogException(ex, category, operation, null, null, message, null, null, null, DaqiqErrorSeverity.Warning);
        }
    }
}
