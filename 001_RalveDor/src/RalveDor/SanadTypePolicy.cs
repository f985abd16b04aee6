/*
 * Maps the two voucher type codes to display names, both in C# and as a SQL CASE expression.
 */
namespace RalveDor
{
    using System.Collections.Generic;

    /// <summary>Voucher type codes, display names and SQL type labels.</summary>
    public static class SanadTypePolicy
    {
        public const int Payment = 1;
        public const int Receipt = 2;

        public static string GetTypeName(int sanadType)
        {
            switch (sanadType)
            {
                case Payment: return @"پرداخت";
                case Receipt: return @"دریافت";
                // Unknown codes get a generic label that includes the code itself.
                default: return @"جز: " + sanadType + @" متفرقه";
            }
        }

        public static IReadOnlyList<KeyValuePair<int, string>> AllTypes
        {
            get
            {
                return new List<KeyValuePair<int, string>>
                {
                    new KeyValuePair<int, string>(Payment, @"پرداخت"),
                    new KeyValuePair<int, string>(Receipt, @"دریافت")
                };
            }
        }

        /// <summary>
        /// column is placed in the SQL verbatim. The literals 1 and 2 match Payment and Receipt,
        /// and the ELSE label omits the code that GetTypeName adds.
        /// </summary>
        public static string BuildTypeSqlCase(string column)
        {
            return @"CASE " + column + @" WHEN 1 THEN 'پرداخت' WHEN 2 THEN 'دریافت' ELSE 'متفرقه' END";
        }
    }
}
