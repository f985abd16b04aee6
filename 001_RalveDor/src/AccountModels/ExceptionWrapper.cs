/*
 * Logs an exception through DaqiqErrorHandling and returns a wrapping InvalidOperationException
 * marked as user-facing, which the caller is expected to throw. Its message starts with
 * userMessage, adds suggestedFix and then the log marker, each after its separator and only when
 * non-blank. The original exception stays as InnerException.
 */
using System;
using RalveDor.Models;
using Localization2;

namespace AccountModels
{
    internal static class ExceptionWrapper
    {
        internal static Exception Wrap(
            Exception ex,
            string operationName,
            string module,
            string userMessage,
            string suggestedFix,
            DaqiqErrorCategory category = DaqiqErrorCategory.Inventory,
            string hint = null,
            string recordKey = null)
        {
            string marker = DaqiqErrorHandling.LogException(ex, category, operationName, null, module, userMessage, suggestedFix, hint, recordKey, DaqiqErrorSeverity.Error);
            string message = userMessage;
            if (!string.IsNullOrWhiteSpace(suggestedFix))
                message = message + UiStrings.FieldSeparator() + suggestedFix;
            if (!string.IsNullOrWhiteSpace(marker))
                message = message + UiStrings.MarkerSeparator() + marker;
            return DaqiqErrorHandling.MarkUserFacing<InvalidOperationException>(new InvalidOperationException(message, ex));
        }
    }
}
