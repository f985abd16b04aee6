/*
 * Maps month numbers to Arabic names and builds "name year" labels on top of that lookup.
 */
global using MelroliaCalendarNames = RalveDor.Classes.DaqiqCalendarNames;
using System.Globalization;

namespace RalveDor.Classes
{
    /// <summary>
    /// أسماء أشهر التقويم بالعربية.
    /// </summary>
    public static class DaqiqCalendarNames
    {
        private static readonly string[] Months =
        {
            "محرم", "صفر", "ربيع الأول", "ربيع الثاني",
            "جمادى الأولى", "جمادى الثانية", "رجب", "شعبان",
            "رمضان", "شوال", "ذو القعدة", "ذو الحجة"
        };

        public static string MonthName(int month)
        {
            // Out-of-range months such as 0 or 13 come back as their invariant digits instead of
            // throwing.
            if (month < 1 || month > 12) return month.ToString(CultureInfo.InvariantCulture);
            // The array is zero-based, so month 1 reads index 0.
            return Months[month - 1];
        }

        public static string MonthYear(int year, int month)
        {
            return MonthName(month) + " " + year.ToString(CultureInfo.InvariantCulture);
        }
    }
}
