using System;
using System.Collections.Generic;

namespace RalveDor
{
    /// <summary>
    /// Raised by CashFlowClassifierService when an entry still has lines without a cash-flow bucket; it
    /// carries the entry, its label and the pending lines for the screen that asks the user.
    /// </summary>
    public sealed class CashFlowClassificationRequiredException : Exception
    {
        public CashFlowClassificationRequiredException(string message, int regHeadId, string documentLabel, IReadOnlyList<CashFlowUnclassifiedLine> pendingLines)
            : base(message)
        {
            RegHeadId = regHeadId;
            DocumentLabel = documentLabel;
            PendingLines = pendingLines;
        }

        public int RegHeadId { get; }
        public string DocumentLabel { get; }
        public IReadOnlyList<CashFlowUnclassifiedLine> PendingLines { get; }
    }
}
