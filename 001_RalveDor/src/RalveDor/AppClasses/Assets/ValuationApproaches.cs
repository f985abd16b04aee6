/*
 * Maps the three valuation-approach codes to Arabic display names and returns any other input
 * unchanged, with null becoming empty.
 */
using System;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Assets
{
    public static class ValuationApproaches
    {
        public const string Market = "Market";
        public const string Income = "Income";
        public const string Cost = "Cost";

        /// <summary>
        /// The match is exact and case-sensitive after trimming, so " Market " matches but "market"
        /// falls through and is returned as given.
        /// </summary>
        public static string GetArabicName(string approach)
        {
            string value = (approach ?? string.Empty).Trim();
            if (value == Market)
            {
                return "السوق";
            }

            if (value == Income)
            {
                return "العائد";
            }

            if (value == Cost)
            {
                return "التكلفة";
            }

            return approach ?? string.Empty;
        }
    }
}
