/*
 * Access-denied exception that carries a LicenseFailureReason with its message, so code catching
 * UnauthorizedAccessException can still read why access failed.
 */
using System;

namespace App
{
    internal sealed class AccessDeniedException : UnauthorizedAccessException
    {
        public AccessDeniedException(LicenseFailureReason reason, string message) : base(message)
        {
            Reason = reason;
        }

        public AccessDeniedException(LicenseFailureReason reason, string message, Exception inner) : base(message, inner)
        {
            Reason = reason;
        }

        public LicenseFailureReason Reason { get; private set; }
    }
}
