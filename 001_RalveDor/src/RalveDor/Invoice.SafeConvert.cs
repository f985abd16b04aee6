/*
 * Turns loosely typed values into int, decimal, bool, DateTime or string. Null and DBNull give the
 * type's default, and a value already of the target type passes through. Otherwise an
 * invariant-culture conversion is tried and then a text parse, with failure giving the default.
 */
using System;
using System.Globalization;

namespace RalveDor
{
    public partial class Invoice
    {
        /// <summary>
        /// Reads grid cells, editor values and data-row fields that may be null, DBNull or text;
        /// a value that cannot be read gives the type's default.
        /// </summary>
        public class SafeConvert
        {
            /// <summary>
            /// The protected constructor blocks direct creation but allows derivation. The
            /// AppForms.Invoice SafeConvert below relies on that.
            /// </summary>
            protected SafeConvert() { }

            public static int ToInt(object value)
            {
                if (value == null || value == DBNull.Value) return 0;
                if (value is int i) return i;
                // Convert rounds fractions to even, so 2.5 gives 2 and 3.5 gives 4. Text such as
                // "1,000" or an overflowing value makes Convert throw; the fallback parse then
                // gives 1000 or 0 respectively.
                try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
                catch { return int.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out int n) ? n : 0; }
            }

            public static decimal ToDecimal(object value)
            {
                if (value == null || value == DBNull.Value) return 0m;
                if (value is decimal d) return d;
                try { return Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
                catch { return decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal n) ? n : 0m; }
            }

            public static bool ToBoolean(object value)
            {
                if (value == null || value == DBNull.Value) return false;
                if (value is bool b) return b;
                string s = value.ToString().Trim();
                if (bool.TryParse(s, out bool parsed)) return parsed;
                // Text other than true or false counts as true only when it parses as a nonzero
                // number. "1" and "-0.5" are true, while "0" and "yes" are false.
                return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal n) && n != 0m;
            }

            public static bool ToBool(object value)
            {
                return ToBoolean(value);
            }

            public static DateTime ToDateTime(object value)
            {
                if (value == null || value == DBNull.Value) return DateTime.MinValue;
                if (value is DateTime dt) return dt;
                // Unparsable text gives DateTime.MinValue, the same as null. Callers cannot tell a
                // missing date from a bad one.
                return DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed) ? parsed : DateTime.MinValue;
            }

            public static string ToString(object value)
            {
                return value == null || value == DBNull.Value ? string.Empty : value.ToString();
            }
        }
    }
}

namespace RalveDor.AppForms.Invoice
{
    /// <summary>The invoice screens name RalveDor.Invoice's SafeConvert without its class.</summary>
    public class SafeConvert : global::RalveDor.Invoice.SafeConvert
    {
    }
}
