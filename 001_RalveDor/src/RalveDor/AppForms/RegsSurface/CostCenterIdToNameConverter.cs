/*
 * Converts a cost center id bound in a WPF view into the center's name, in one direction only.
 * Convert parses the value as an int, searches the supplied DataTable by its CosterId column and
 * returns CosterName from the first matching row. When no row matches or the table lacks
 * CosterName, ResolveFromDatabase asks the CostCenter model and caches the answer per id in
 * _fallback. Null, DBNull, unparsable or non-positive values, or a table without CosterId, return
 * the localized empty text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Data;
using RalveDor.Models;

namespace RalveDor.AppForms.RegsSurface
{
    /// <summary>
    /// يربط <c>CosterId</c> باسم المركز من قائمة المراكز المحلية.
    /// </summary>
    public class CostCenterIdToNameConverter : IValueConverter
    {
        internal const string UnknownCenterText = "مركز غير موجود";

        private readonly DataTable _centers;
        private readonly Dictionary<int, string> _fallback = new Dictionary<int, string>();

        public CostCenterIdToNameConverter(DataTable centers)
        {
            _centers = centers;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || value == DBNull.Value || _centers == null
                || !_centers.Columns.Contains("CosterId"))
                return Localization2.UiStrings.EmptyValueText();

            // Parsing the value's string form accepts both the number 12 and the text "12", while
            // text such as "abc" returns the empty text instead of throwing.
            if (!int.TryParse(System.Convert.ToString(value), out int centerId) || centerId <= 0)
                return Localization2.UiStrings.EmptyValueText();

            DataRow[] rows = _centers.Select("CosterId" + " = " + centerId);
            if (rows.Length == 0
                || !_centers.Columns.Contains("CosterName"))
                return ResolveFromDatabase(centerId);

            return System.Convert.ToString(rows[0]["CosterName"]);
        }

        private string ResolveFromDatabase(int centerId)
        {
            string cached;
            if (_fallback.TryGetValue(centerId, out cached))
                return cached;

            // Starts as the unknown-center text, so a blank name or a failed lookup still caches
            // and returns it, and the exception is only logged as a warning.
            string result = UnknownCenterText;
            try
            {
                string name = new CostCenter().GetCostCenterNameById(centerId);
                if (!string.IsNullOrWhiteSpace(name))
                    result = name;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, nameof(CostCenterIdToNameConverter),
                    null,
                    nameof(ResolveFromDatabase),
                    null,
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Warning);
            }

            _fallback[centerId] = result;
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
