/*
 * Maps free-form contract activity text onto a closed set of uppercase codes, then derives an
 * Arabic label and an execution flag from the normalized code. Normalize is the single gate:
 * ToArabic and IsExecutionActivity both pass their input through it first, so any case or padding
 * variant of a code behaves exactly like the code itself.
 */
using System;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>أكواد أنشطة العقد المعتمدة.</summary>
    public static partial class ContractActivityCodes
    {
        public const string Construction = "CONSTRUCTION";
        public const string Installation = "INSTALLATION";
        public const string Supply = "SUPPLY";
        public const string Maintenance = "MAINTENANCE";
        public const string License = "LICENSE";
        public const string Service = "SERVICE";
        public const string Other = "OTHER";

        public static readonly string[] All =
        {
            Construction, Installation, Supply, Maintenance, License, Service, Other
        };

        /// <summary>
        /// Trims and upper-cases with the invariant culture, then matches ordinally, so " supply "
        /// returns SUPPLY; null, empty or unrecognized text such as "xyz" returns OTHER instead of
        /// failing.
        /// </summary>
        public static string Normalize(string code)
        {
            code = (code ?? string.Empty).Trim().ToUpperInvariant();
            foreach (string item in All)
            {
                if (string.Equals(item, code, StringComparison.Ordinal)) return item;
            }
            return Other;
        }

        public static string ToArabic(string code)
        {
            switch (Normalize(code))
            {
                case Construction: return "تشييد وبناء";
                case Installation: return "تركيب";
                case Supply: return "توريد وسلع";
                case Maintenance: return "صيانة";
                case License: return "ترخيص وخدمة سحابية";
                case Service: return "خدمة أو استشارة";
                default: return "نشاط آخر";
            }
        }

        /// <summary>
        /// True only for CONSTRUCTION and INSTALLATION after normalization, so "installation" is
        /// true, and unknown text, which normalizes to OTHER, is false.
        /// </summary>
        public static bool IsExecutionActivity(string code)
        {
            string value = Normalize(code);
            return value == Construction || value == Installation;
        }
    }
}
