using System;
using System.Data;
using System.Globalization;

namespace RalveDor.Classes
{
    public sealed partial class DashboardDataService
    {
        /// <summary>The balance-sheet template table the dashboard reads its extended totals from.</summary>
        private struct BalanceSheetHolder
        {
            public DataTable Table;
        }

        /// <summary>A month or date text as a short Persian-calendar date (yyyy/MM, with the day
        /// when the text has one); text that is not a date comes back as it is.</summary>
        private static string GetShortDateTimePersian(string text)
        {
            DateTime date;
            if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return text;
            PersianCalendar pc = new PersianCalendar();
            string month = pc.GetYear(date).ToString("0000", CultureInfo.InvariantCulture) + "/" + pc.GetMonth(date).ToString("00", CultureInfo.InvariantCulture);
            return text.Length > 7 ? month + "/" + pc.GetDayOfMonth(date).ToString("00", CultureInfo.InvariantCulture) : month;
        }
    }
}
