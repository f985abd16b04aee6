/*
 * Turns phone numbers into a digits-only normalized form and resolves them to customer contact
 * details. LookupByPhone tries three queries in a fixed order: a phone directory, then accounts,
 * then orders. It returns the first row found, tagged with a Source string that tells which query
 * matched. RecordContactFromInvoice writes a contact back after trimming and length-capping each
 * field. Both methods ignore numbers whose normalized form has fewer than seven digits. Lookup
 * failures end in a null result, while write failures are logged as warnings and not rethrown.
 */
using System;
using System.Data;
using System.Text;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.Invoice
{
    /// <summary>
    /// Result of a lookup. String properties default to empty rather than null, and LinkedAccountID
    /// and LastOrderAt stay null when the matching source has no value for them.
    /// </summary>
    public sealed class CustomerPhoneContactInfo
    {
        public int? LinkedAccountID { get; set; }
        public int OrdersCount { get; set; }
        public DateTime? LastOrderAt { get; set; }
        public string NormalizedPhone { get; set; } = string.Empty;
        public string DisplayPhone { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string LastAddress { get; set; } = string.Empty;
        public string SecondaryAddress { get; set; } = string.Empty;
        public string DefaultNotes { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
    }

    public static class CustomerPhoneDirectoryService
    {
        /// <summary>The Source of a match found in the call and WhatsApp directory (the first lookup below).</summary>
        public static string SourceTelephonyWhatsApp => Localization2.UiStrings.KZz();

        /// <summary>
        /// Returns an empty string for null or whitespace input. Otherwise it keeps only digits, so
        /// spaces, dashes, plus signs and letters are dropped. It then applies at most one prefix
        /// rewrite and caps the result at 32 characters.
        /// </summary>
        public static string NormalizePhone(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }
            StringBuilder digits = new StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                if (c >= '0' && c <= '9')
                {
                    digits.Append(c);
                }
                else if (c >= '\u0660' && c <= '\u0669')
                {
                    digits.Append((char)('0' + (c - '\u0660')));
                }
                else if (c >= '\u06F0' && c <= '\u06F9')
                {
                    digits.Append((char)('0' + (c - '\u06F0')));
                }
            }
            string phone = digits.ToString();
            // Only the first matching branch applies. The first drops five leading digits and the
            // second drops three, each putting RP() in their place. The third keeps all ten digits
            // and prepends RP(). The length guards make sure enough digits remain after the prefix
            // is removed.
            if (phone.StartsWith(Localization2.UiStrings.gwb(), StringComparison.Ordinal) && phone.Length >= 14)
            {
                phone = Localization2.UiStrings.RP() + phone.Substring(5);
            }
            else if (phone.StartsWith(Localization2.UiStrings.gwC(), StringComparison.Ordinal) && phone.Length >= 12)
            {
                phone = Localization2.UiStrings.RP() + phone.Substring(3);
            }
            else if (phone.Length == 10 && phone.StartsWith(Localization2.UiStrings.DPT(), StringComparison.Ordinal))
            {
                phone = Localization2.UiStrings.RP() + phone;
            }
            // The 32-character cap matches the cap that RecordContactFromInvoice applies to the
            // display form.
            if (phone.Length > 32)
            {
                phone = phone.Substring(0, 32);
            }
            return phone;
        }

        /// <summary>
        /// Returns null when the number is too short or when no query returns a row.
        /// </summary>
        public static CustomerPhoneContactInfo LookupByPhone(string rawPhone)
        {
            string normalized = NormalizePhone(rawPhone);
            if (normalized.Length < 7)
            {
                return null;
            }
            // The trimmed raw text is kept as the display fallback. It is also passed next to the
            // normalized form to the account and order queries.
            string display = (rawPhone ?? string.Empty).Trim();

            // Only MySqlException is caught here, so other exceptions from this block, such as a
            // missing column name in the row indexer, reach the caller. The two later blocks catch
            // every exception.
            try
            {
                DataTable directory = new DataTable();
                new DatabaseAccess().GetData(
                    Localization2.UiStrings.KZX(),
                    new MySqlParameter[] { new MySqlParameter(Localization2.UiStrings.KZx(), normalized) },
                    directory);
                // Only the first returned row is used; which row comes first is up to the query.
                if (directory.Rows.Count > 0)
                {
                    DataRow row = directory.Rows[0];
                    CustomerPhoneContactInfo info = new CustomerPhoneContactInfo
                    {
                        NormalizedPhone = Convert.ToString(row[Localization2.UiStrings.gwT()] ?? normalized),
                        DisplayPhone = Convert.ToString(row[Localization2.UiStrings.JkW()] ?? display),
                        CustomerName = Convert.ToString(row[Localization2.UiStrings.mK()] ?? string.Empty).Trim(),
                        LastAddress = Convert.ToString(row[Localization2.UiStrings.Jkw()] ?? string.Empty).Trim(),
                        SecondaryAddress = Convert.ToString(row[Localization2.UiStrings.KZY()] ?? string.Empty).Trim(),
                        DefaultNotes = Convert.ToString(row[Localization2.UiStrings.KZy()] ?? string.Empty).Trim()
                    };
                    info.LinkedAccountID = row[Localization2.UiStrings.JkX()] != DBNull.Value
                        ? (int?)Convert.ToInt32(row[Localization2.UiStrings.JkX()])
                        : null;
                    // A NULL order count becomes 0.
                    info.OrdersCount = row[Localization2.UiStrings.cTB()] == DBNull.Value ? 0 : Convert.ToInt32(row[Localization2.UiStrings.cTB()]);
                    info.LastOrderAt = row[Localization2.UiStrings.KZZ()] != DBNull.Value
                        ? (DateTime?)Convert.ToDateTime(row[Localization2.UiStrings.KZZ()])
                        : null;
                    info.Source = Localization2.UiStrings.KZz();
                    return info;
                }
            }
            catch (MySqlException)
            {
            }

            // Account fallback. It reaches here only when the directory found nothing or threw a
            // MySqlException. OrdersCount is fixed at 0, and LastOrderAt and SecondaryAddress are
            // left unset.
            try
            {
                DataTable accounts = new DataTable();
                new DatabaseAccess().GetData(
                    Localization2.UiStrings.KzA(),
                    new MySqlParameter[]
                    {
                        new MySqlParameter(Localization2.UiStrings.Kza(), display),
                        new MySqlParameter(Localization2.UiStrings.KZx(), normalized)
                    },
                    accounts);
                if (accounts.Rows.Count > 0)
                {
                    DataRow row = accounts.Rows[0];
                    CustomerPhoneContactInfo info = new CustomerPhoneContactInfo { NormalizedPhone = normalized };
                    info.DisplayPhone = Convert.ToString(row[Localization2.UiStrings.ac()] ?? display).Trim();
                    info.CustomerName = Convert.ToString(row[Localization2.UiStrings.aa()] ?? string.Empty).Trim();
                    info.LastAddress = Convert.ToString(row[Localization2.UiStrings.iW()] ?? string.Empty).Trim();
                    info.DefaultNotes = Convert.ToString(row[Localization2.UiStrings.HA()] ?? string.Empty).Trim();
                    info.LinkedAccountID = row[Localization2.UiStrings.ey()] != DBNull.Value
                        ? (int?)Convert.ToInt32(row[Localization2.UiStrings.ey()])
                        : null;
                    info.OrdersCount = 0;
                    info.Source = Localization2.UiStrings.aXK();
                    return info;
                }
            }
            catch
            {
            }

            // Order fallback. Unlike the directory branch, a NULL order count becomes 1 here
            // rather than 0.
            try
            {
                DataTable orders = new DataTable();
                new DatabaseAccess().GetData(
                    Localization2.UiStrings.KzB(),
                    new MySqlParameter[]
                    {
                        new MySqlParameter(Localization2.UiStrings.Kza(), display),
                        new MySqlParameter(Localization2.UiStrings.KZx(), normalized)
                    },
                    orders);
                if (orders.Rows.Count > 0)
                {
                    DataRow row = orders.Rows[0];
                    CustomerPhoneContactInfo info = new CustomerPhoneContactInfo { NormalizedPhone = normalized };
                    info.DisplayPhone = Convert.ToString(row[Localization2.UiStrings.ac()] ?? display).Trim();
                    info.CustomerName = Convert.ToString(row[Localization2.UiStrings.mj()] ?? string.Empty).Trim();
                    info.LastAddress = Convert.ToString(row[Localization2.UiStrings.iW()] ?? string.Empty).Trim();
                    info.DefaultNotes = Convert.ToString(row[Localization2.UiStrings.Hkz()] ?? string.Empty).Trim();
                    info.OrdersCount = row[Localization2.UiStrings.Kzb()] == DBNull.Value ? 1 : Convert.ToInt32(row[Localization2.UiStrings.Kzb()]);
                    info.LastOrderAt = row[Localization2.UiStrings.mr()] != DBNull.Value
                        ? (DateTime?)Convert.ToDateTime(row[Localization2.UiStrings.mr()])
                        : null;
                    info.Source = Localization2.UiStrings.KzC();
                    return info;
                }
            }
            catch
            {
            }

            // No source matched, or every query failed.
            return null;
        }

        /// <summary>
        /// Returns silently for numbers under seven normalized digits. Display is capped at 32
        /// characters, name at 150, and address and notes at 500 each, all after trimming. Null
        /// arguments become empty strings.
        /// </summary>
        public static void RecordContactFromInvoice(string rawPhone, string customerName, string address, string notes, int? linkedAccountId = null)
        {
            string normalized = NormalizePhone(rawPhone);
            if (normalized.Length < 7)
            {
                return;
            }
            string display = (rawPhone ?? string.Empty).Trim();
            if (display.Length > 32)
            {
                display = display.Substring(0, 32);
            }
            string name = (customerName ?? string.Empty).Trim();
            if (name.Length > 150)
            {
                name = name.Substring(0, 150);
            }
            string addressText = (address ?? string.Empty).Trim();
            if (addressText.Length > 500)
            {
                addressText = addressText.Substring(0, 500);
            }
            string notesText = (notes ?? string.Empty).Trim();
            if (notesText.Length > 500)
            {
                notesText = notesText.Substring(0, 500);
            }
            // Only a positive id is stored, so 0, negative values and null are all written as
            // database NULL.
            object accountValue = linkedAccountId.HasValue && linkedAccountId.Value > 0 ? (object)linkedAccountId.Value : DBNull.Value;
            try
            {
                new DatabaseAccess().RunSql(
                    Localization2.UiStrings.Kzc(),
                    new MySqlParameter[]
                    {
                        new MySqlParameter(Localization2.UiStrings.KZx(), normalized),
                        new MySqlParameter(Localization2.UiStrings.KzD(), display),
                        new MySqlParameter(Localization2.UiStrings.baC(), name),
                        new MySqlParameter(Localization2.UiStrings.JKN(), addressText),
                        new MySqlParameter(Localization2.UiStrings.cRr(), notesText),
                        new MySqlParameter(Localization2.UiStrings.aYR(), accountValue)
                    });
            }
            catch (Exception ex)
            {
                // A failed write is logged as a Business warning and swallowed, so saving the
                // invoice is not interrupted.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Business,
                    Localization2.UiStrings.Kzd(),
                    null,
                    null,
                    Localization2.UiStrings.KzE(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Warning);
            }
        }
    }
}
