/*
 * Detects whether an account name or phone number is already used by another live account. Find
 * checks the trimmed name first and returns on the first hit, then compares phone numbers reduced
 * to digits. EnsureNotDuplicate turns any hit into an exception whose text comes from
 * DuplicateInfo.BuildMessage. Each call receives the database handle from its caller.
 */
using System;
using System.Text;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// یکتایی نام و شماره تلفن حساب.
    /// </summary>
    public static class AccountDuplicateGuard
    {
        /// <summary>نرمال‌سازی تلفن: فقط ارقام.</summary>
        public static string NormalizePhone(string phone)
        {
            // Keeps only the ASCII digits 0-9, so "+98 (21) 555-1234" becomes "98215551234". Null,
            // blank or digit-free input gives an empty string, which Find treats as "no phone to
            // check".
            if (string.IsNullOrWhiteSpace(phone))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(phone.Length);
            foreach (char ch in phone)
            {
                if (ch >= '0' && ch <= '9')
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Describes the first conflicting account found and records which field collided.
        /// </summary>
        public sealed class DuplicateInfo
        {
            public DuplicateField Field { get; set; }
            public int ExistingAccountID { get; set; }
            public string ExistingAccountName { get; set; }
            public string ExistingAccountCode { get; set; }

            /// <summary>
            /// Returns an empty string when Field is None.
            /// </summary>
            public string BuildMessage()
            {
                if (Field == DuplicateField.Name)
                {
                    return "حساب با این نام قبلاً ثبت شده: " + ExistingAccountName + " (کد " + ExistingAccountCode + ").";
                }

                if (Field == DuplicateField.Phone)
                {
                    return "حساب با این تلفن قبلاً ثبت شده: " + ExistingAccountName + " (کد " + ExistingAccountCode + ").";
                }

                return string.Empty;
            }
        }

        public enum DuplicateField
        {
            None = 0,
            Name = 1,
            Phone = 2
        }

        /// <summary>
        /// A null db is replaced by a new DatabaseAccess. excludeAccountId lets an edited account
        /// avoid matching itself; the default of 0 excludes only a row whose ID is 0.
        /// </summary>
        public static DuplicateInfo Find(DatabaseAccess db, string accountName, string phone, int excludeAccountId = 0)
        {
            if (db == null)
            {
                db = new DatabaseAccess();
            }

            // A blank name skips the name lookup entirely. FindPhoneDuplicateKind depends on this
            // and passes a null name to check the phone alone.
            string trimmedName = (accountName ?? string.Empty).Trim();
            if (trimmedName.Length > 0)
            {
                var dt = db.GetData(
                    "SELECT ID, AccountCode, AccountName FROM regaccounts " +
                    "WHERE COALESCE(IsDelete,0)=0 AND TRIM(AccountName) = TRIM(@Name) " +
                    "AND ID <> @ExcludeID LIMIT 1",
                    new MySqlParameter("@Name", MySqlDbType.VarChar) { Value = trimmedName },
                    new MySqlParameter("@ExcludeID", MySqlDbType.Int32) { Value = excludeAccountId });

                // The name hit returns here, so an account that clashes on both name and phone is
                // reported only as a name duplicate.
                if (dt != null && dt.Rows.Count > 0)
                {
                    return new DuplicateInfo
                    {
                        Field = DuplicateField.Name,
                        ExistingAccountID = Convert.ToInt32(dt.Rows[0]["ID"]),
                        ExistingAccountName = Convert.ToString(dt.Rows[0]["AccountName"]),
                        ExistingAccountCode = Convert.ToString(dt.Rows[0]["AccountCode"])
                    };
                }
            }

            string normalizedPhone = NormalizePhone(phone);
            if (normalizedPhone.Length > 0)
            {
                // The stored phone is stripped of '-', ' ', '(', ')' and '+' only, while the parameter is
                // already digits only. A stored "021-555" matches input "021555".
                var dt = db.GetData(
                    "SELECT ID, AccountCode, AccountName FROM regaccounts " +
                    "WHERE COALESCE(IsDelete,0)=0 " +
                    "AND Phone IS NOT NULL AND TRIM(Phone) <> '' " +
                    "AND REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(TRIM(Phone), '-', ''), ' ', ''), '(', ''), ')', ''), '+', '') = " +
                    "REPLACE(REPLACE(REPLACE(@Phone, '-', ''), ' ', ''), '(', '') " +
                    "AND ID <> @ExcludeID LIMIT 1",
                    new MySqlParameter("@Phone", MySqlDbType.VarChar) { Value = normalizedPhone },
                    new MySqlParameter("@ExcludeID", MySqlDbType.Int32) { Value = excludeAccountId });

                if (dt != null && dt.Rows.Count > 0)
                {
                    return new DuplicateInfo
                    {
                        Field = DuplicateField.Phone,
                        ExistingAccountID = Convert.ToInt32(dt.Rows[0]["ID"]),
                        ExistingAccountName = Convert.ToString(dt.Rows[0]["AccountName"]),
                        ExistingAccountCode = Convert.ToString(dt.Rows[0]["AccountCode"])
                    };
                }
            }

            // Null means neither the name nor the phone collides.
            return null;
        }

        /// <summary>
        /// Throws InvalidOperationException carrying the message from BuildMessage, and returns
        /// normally when Find finds nothing.
        /// </summary>
        public static void EnsureNotDuplicate(DatabaseAccess db, string accountName, string phone, int excludeAccountId = 0)
        {
            DuplicateInfo hit = Find(db, accountName, phone, excludeAccountId);
            if (hit != null)
            {
                throw new InvalidOperationException(hit.BuildMessage());
            }
        }
    }
}
