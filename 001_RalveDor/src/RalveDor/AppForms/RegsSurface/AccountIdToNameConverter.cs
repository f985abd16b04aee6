/*
 * Turns an account id bound in a WPF view into a display name, in one direction only. Convert
 * first searches the DataTable passed to the constructor by its AccId column and returns AccName
 * from the first matching row. Ids not found there go to ResolveFromDatabase, which queries the
 * Account model and keeps the result per id in _fallback for the life of the converter. Null,
 * DBNull, a missing table or an id of zero or less return the localized empty text.
 */
using RalveDor.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Data;

namespace RalveDor.AppForms.RegsSurface
{
    public class AccountIdToNameConverter : IValueConverter
    {
        internal const string UnknownAccountText = "حساب غير موجود في الدليل";

        private readonly DataTable _dtAccounts;
        /// <summary>
        /// Caches database lookups by id, including misses stored as UnknownAccountText, so each
        /// unknown id is queried at most once per converter instance.
        /// </summary>
        private readonly Dictionary<long, string> _fallback = new Dictionary<long, string>();

        public AccountIdToNameConverter(DataTable dtAccounts)
        {
            _dtAccounts = dtAccounts;
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || value == DBNull.Value || _dtAccounts == null)
                return Localization2.UiStrings.EmptyValueText();

            // A value that cannot be converted to a number makes ToInt64 throw instead of
            // returning the empty text.
            long accId = System.Convert.ToInt64(value);

            if (accId <= 0)
                return Localization2.UiStrings.EmptyValueText();

            DataRow[] rows = _dtAccounts.Select("AccId" + " = " + accId.ToString());
            if (rows.Length > 0)
                return System.Convert.ToString(rows[0]["AccName"]);

            return ResolveFromDatabase(accId);
        }

        private string ResolveFromDatabase(long accId)
        {
            string cached;
            if (_fallback.TryGetValue(accId, out cached))
                return cached;

            string result = UnknownAccountText;
            try
            {
                // The lookup takes int ids, so an id above int.MaxValue skips the query and is
                // cached as the unknown-account text.
                if (accId <= int.MaxValue)
                {
                    DataTable lookup = new Account().Data_Get_LkpAcc_ByIds(new int[] { (int)accId });
                    if (lookup != null && lookup.Rows.Count > 0 && lookup.Columns.Contains("AccName"))
                    {
                        string name = System.Convert.ToString(lookup.Rows[0]["AccName"]);
                        if (!string.IsNullOrWhiteSpace(name))
                            result = name;
                    }
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, nameof(AccountIdToNameConverter),
                    null, nameof(ResolveFromDatabase),
                    null,
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Warning);
            }

            _fallback[accId] = result;
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
