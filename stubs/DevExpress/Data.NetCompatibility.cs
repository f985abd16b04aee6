// Stands in for DevExpress.Data.NetCompatibility.Extensions (DevExpress WinForms suite; no package registry here serves it):
// the string.Contains overload with a StringComparison that .NET Framework 4.8 lacks and AppFormsCatalog calls.
using System;

namespace DevExpress.Data.NetCompatibility.Extensions
{
    public static class StringExtensions
    {
        public static bool Contains(this string source, string value, StringComparison comparisonType)
        {
            return source.IndexOf(value, comparisonType) >= 0;
        }
    }
}
