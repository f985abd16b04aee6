/*
 * Defines the format names and the result type for contract text operations. ContractTextFormats
 * reduces any format string to one of two canonical values. ContractTextResult carries the
 * outcome, IDs, body hash and warnings, and its Fail and Ok factories replace a null message with
 * an empty one.
 */
using System;
using System.Collections.Generic;

namespace RalveDor.AppClasses.Contracts
{
    public static class ContractTextFormats
    {
        public const string Rtf = "RTF";
        public const string Text = "TEXT";
        // The names the contract text service uses for the same two formats.
        public const string Rich = Rtf;
        public const string Plain = Text;

        /// <summary>
        /// Null becomes empty and then fails to match; " rtf " is trimmed to "rtf", which matches
        /// "RTF" ignoring case, so it returns true.
        /// </summary>
        public static bool IsRtf(string format) =>
            string.Equals((format ?? string.Empty).Trim(), Rtf, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Any other value, such as "HTML", an empty string or null, becomes Text, so the result is
        /// always one of the two constants.
        /// </summary>
        public static string Normalize(string format) => IsRtf(format) ? Rtf : Text;
    }

    public sealed class ContractTextResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int TextID { get; set; }
        public int VersionNo { get; set; }
        public string BodyHash { get; set; }
        /// <summary>
        /// Get-only and starts empty; warnings are added to this same list.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        public static ContractTextResult Fail(string message) =>
            new ContractTextResult { Success = false, Message = message ?? string.Empty };

        public static ContractTextResult Ok(string message) =>
            new ContractTextResult { Success = true, Message = message ?? string.Empty };
    }
}
