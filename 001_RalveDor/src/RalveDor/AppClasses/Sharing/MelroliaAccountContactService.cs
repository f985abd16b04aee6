/*
 * Reads contact details for existing accounts from the MySQL database and exposes them as
 * AccountContact objects. Load is a single-id wrapper over LoadMany. LoadMany builds one
 * parameterized query for the whole batch. Nothing is written back.
 */
global using DaqiqAccountContactService = RalveDor.AppClasses.Sharing.MelroliaAccountContactService;
using App;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalveDor.AppClasses.Sharing
{
    /// <summary>
    /// يقرأ هاتف حساب موجود من قاعدة البيانات؛ لا يعدّل البيانات.
    /// </summary>
    public static class MelroliaAccountContactService
    {
        /// <summary>
        /// Recomputed on every access from the current DbPath setting, so a changed setting applies
        /// to the next query. A null path becomes an empty string before normalization.
        /// </summary>
        private static string ConnectionString => RalveDor.Classes.MelroliaDbConnectionTuner.Normalize(global::App.AppSettingsStore.Default.DbPath ?? string.Empty);

        public static AccountContact Load(int accountId)
        {
            // Non-positive ids are rejected up front; otherwise the result is the first row
            // LoadMany returns, or null when no row matches.
            if (accountId <= 0) return null;
            var rows = LoadMany(new[] { accountId });
            return rows.Count > 0 ? rows[0] : null;
        }

        public static IReadOnlyList<AccountContact> LoadMany(IEnumerable<int> accountIds)
        {
            var result = new List<AccountContact>();
            // Non-positive and duplicate ids are discarded, and a null or empty list returns an
            // empty result without opening a connection.
            var ids = (accountIds ?? Enumerable.Empty<int>()).Where(x => x > 0).Distinct().ToList();
            if (ids.Count == 0) return result;

            var names = new List<string>(ids.Count);
            var parameters = new List<MySqlParameter>(ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                // One named parameter per id, made from NL() plus the index. For three ids this
                // gives names ending in 0, 1 and 2, which are joined with jw() inside the SQL.
                string name = Localization2.UiStrings.NL() + i.ToString(CultureInfo.InvariantCulture);
                names.Add(name);
                parameters.Add(new MySqlParameter(name, MySqlDbType.Int32) { Value = ids[i] });
            }

            string sql = Localization2.UiStrings.JpQ() + string.Join(Localization2.UiStrings.jw(), names) + Localization2.UiStrings.mc();
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                using (var command = new MySqlCommand(sql, connection))
                {
                    command.Parameters.AddRange(parameters.ToArray());
                    using (var reader = command.ExecuteReader())
                    {
                        // Rows are appended in the order the reader returns them, not necessarily
                        // in the order of accountIds. Convert.ToString turns a database NULL into
                        // an empty string.
                        while (reader.Read())
                        {
                            result.Add(new AccountContact
                            {
                                AccountId = Convert.ToInt32(reader[Localization2.UiStrings.ey()]),
                                AccountCode = Convert.ToString(reader[Localization2.UiStrings.z()]),
                                AccountName = Convert.ToString(reader[Localization2.UiStrings.aa()]),
                                Phone = Convert.ToString(reader[Localization2.UiStrings.ac()])
                            });
                        }
                    }
                }
            }

            return result;
        }

        public sealed class AccountContact
        {
            public int AccountId { get; set; }
            public string AccountCode { get; set; }
            public string AccountName { get; set; }
            public string Phone { get; set; }
            /// <summary>
            /// Counts digit characters anywhere in the text: "0770 123 4567" has 11 digits and
            /// qualifies, while a 9-digit value does not.
            /// </summary>
            public bool HasPhone => !string.IsNullOrWhiteSpace(Phone) && Phone.Count(char.IsDigit) >= 10;
            public string Display
            {
                get
                {
                    // The name falls back to jCP() when blank, and the code is prefixed with
                    // PayTypeSeparator() only when present.
                    string n = string.IsNullOrWhiteSpace(AccountName) ? Localization2.UiStrings.jCP() : AccountName;
                    return !string.IsNullOrWhiteSpace(AccountCode) ? AccountCode + Localization2.UiStrings.PayTypeSeparator() + n : n;
                }
            }
        }
    }
}
