using System;
using System.Globalization;

namespace RalveDor.Helpers
{
    /// <summary>Reads a money value that came from the database or a report (decimal, number, text, DBNull) as a decimal.</summary>
    internal static class DbMoneyHelper
    {
        /// <summary>Null, DBNull and text that is no number give 0; text is read with the invariant culture first.</summary>
        internal static decimal ParseDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            if (value is decimal d) return d;
            if (value is IConvertible && !(value is string)) return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            decimal parsed;
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)) return parsed;
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed) ? parsed : 0m;
        }
    }
}
