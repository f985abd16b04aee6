/*
 * Turns exceptions into display text, or into a user-facing exception, through the
 * DaqiqErrorHandling helpers. Each method first handles a null exception and exceptions already
 * flagged by IsUserFacingValidation. ReportError and ReportAccountingError then log the fault and
 * build text from the caller's fallback. ToUserException instead wraps a friendly message in a new
 * InvalidOperationException that is marked user-facing.
 */
using System;
using RalveDor.Models;

namespace ProjectReports
{
    internal static class ErrorReporter
    {
        public static string ReportError(Exception ex, string source, string fallback)
        {
            // A null exception yields the fallback unchanged; a flagged validation exception keeps
            // its own message and is not logged.
            if (ex == null) return fallback;
            if (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex)) return ex.Message;
            string token = RalveDor.Models.DaqiqErrorHandling.LogException(ex,
                RalveDor.Models.DaqiqErrorCategory.Business, source, null,
                Localization2.UiStrings.uZ(), fallback,
                null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
            // If the logger returns a blank token, the result is the fallback followed by Jfc();
            // otherwise the token sits between bpx() and EU() before Jfc().
            return fallback + (string.IsNullOrWhiteSpace(token) ? string.Empty : Localization2.UiStrings.bpx() + token + Localization2.UiStrings.EU())
                + Localization2.UiStrings.Jfc();
        }
        public static string ReportAccountingError(Exception ex, string module, string fallback)
        {
            if (ex == null) return fallback;
            if (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex)) return ex.Message;
            string friendly = RalveDor.Models.DaqiqErrorHandling.ToUserFriendlyMessage(ex,
                Localization2.UiStrings.bOe(), RalveDor.Models.DaqiqErrorCategory.Accounting);
            // bOe() is passed as the default and then compared against the result, so an unchanged
            // default or a blank message adds no second line.
            string display = fallback + (friendly == Localization2.UiStrings.bOe() || string.IsNullOrWhiteSpace(friendly)
                ? string.Empty : Environment.NewLine + Localization2.UiStrings.bJf() + friendly);
            // The method returns whatever LogFaultForResult gives back for the composed display
            // text.
            return RalveDor.Models.DaqiqErrorHandling.LogFaultForResult(ex,
                RalveDor.Models.DaqiqErrorCategory.Accounting, module,
                Localization2.UiStrings.uZ(), display, RalveDor.Models.DaqiqErrorSeverity.Error);
        }
        public static InvalidOperationException ToUserException(Exception ex, string module)
        {
            if (ex == null || RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex)) return null;
            string friendly = RalveDor.Models.DaqiqErrorHandling.ToUserFriendlyMessage(ex,
                Localization2.UiStrings.bOe(), RalveDor.Models.DaqiqErrorCategory.Business);
            // Returns null when there is nothing to convert, so callers must check for null before
            // throwing the result.
            if (friendly == Localization2.UiStrings.bOe() || string.IsNullOrWhiteSpace(friendly)) return null;
            // The original exception is kept as the inner exception, and the module name is placed
            // before KC() and the message.
            return RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                module + Localization2.UiStrings.KC() + friendly, ex));
        }
    }
}
