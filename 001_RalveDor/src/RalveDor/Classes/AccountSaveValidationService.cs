/*
 * Checks an Account model before it is saved and reports the first problem as a message plus the
 * form field to focus. ValidateBeforeSave runs an ordered chain of checks on the normalized model.
 * Those checks query regaccounts for system status, parent validity, children and the stored row,
 * and look for posted transactions when the tree position changes. GetDuplicateKind separately
 * reports a clash on code, name or phone; when editing it compares against the stored row so that
 * unchanged values are not checked again. Database access goes through xClsDb from ClsStatic, and
 * phone checks are delegated to AccountDuplicateGuard.Find.
 */
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Accounts;
using RalveDor.Classes.Classes_General;

namespace RalveDor.Classes
{
    /// <summary>
    /// نتیجه اعتبارسنجی قبل از ذخیره حساب.
    /// </summary>
    public sealed class AccountSaveValidationResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// The field the form should focus to correct the problem; None when no particular field
        /// applies.
        /// </summary>
        public AccountFormFocusField FocusField { get; set; }

        public static AccountSaveValidationResult Success()
        {
            return new AccountSaveValidationResult
            {
                IsValid = true,
                Message = string.Empty,
                FocusField = AccountFormFocusField.None
            };
        }

        public static AccountSaveValidationResult Fail(string message, AccountFormFocusField focusField = AccountFormFocusField.None)
        {
            return new AccountSaveValidationResult
            {
                IsValid = false,
                Message = message,
                FocusField = focusField
            };
        }
    }

    /// <summary>
    /// اعتبارسنجی حسابداری قبل از ذخیره حساب.
    /// </summary>
    public sealed class AccountSaveValidationService : ClsStatic
    {
        /// <summary>
        /// بررسی قبل از ذخیره (ایجاد یا ویرایش).
        /// </summary>
        /// <param name="allowSystemEdit">
        /// در حالت false برای حساب‌های سیستمی (IsSys=true) اجازه ویرایش داده نمی‌شود.
        /// </param>
        public AccountSaveValidationResult ValidateBeforeSave(Account model, bool isNew, bool allowSystemEdit = false)
        {
            if (model == null)
            {
                return AccountSaveValidationResult.Fail(MelroliaMessages.GeneralInvalidInput);
            }

            // A new account never brings an ID into the checks, so the system-flag, children and
            // stored-row lookups below do not run for it.
            if (isNew)
            {
                model.AccountID = 0;
            }

            // Normalization changes the caller's model in place before any value is inspected.
            model.NormalizeModel();

            if (string.IsNullOrWhiteSpace(model.AccountName))
            {
                return AccountSaveValidationResult.Fail(MelroliaMessages.AccountNameRequired, AccountFormFocusField.AccountName);
            }

            // A new main account must name a positive parent. Together with the non-main check
            // below, this means every new account needs a parent, while an existing main account
            // may have none.
            if (isNew && model.IsMainAccount && (!model.ParentAccountID.HasValue || model.ParentAccountID.Value <= 0))
            {
                return AccountSaveValidationResult.Fail("برای ایجاد حساب تفصیلی سطح اول، انتخاب حساب سطح دوم الزامی است.", AccountFormFocusField.ParentAccount);
            }

            // Skipped for new accounts and when allowSystemEdit is true. A missing row or a null
            // flag counts as non-system; only a stored 1 blocks the edit.
            if (!isNew && !allowSystemEdit && model.AccountID > 0)
            {
                object sysResult = xClsDb.ExecuteScalar(
                    @"SELECT COALESCE(IsSys, 0) FROM regaccounts WHERE ID=@AccountID LIMIT 1",
                    new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = model.AccountID });
                if (sysResult != null && sysResult != DBNull.Value && Convert.ToInt32(sysResult) == 1)
                {
                    return AccountSaveValidationResult.Fail("حساب‌های سیستمی قابل ویرایش نیستند.", AccountFormFocusField.None);
                }
            }

            if (!model.IsMainAccount && (!model.ParentAccountID.HasValue || model.ParentAccountID.Value <= 0))
            {
                return AccountSaveValidationResult.Fail("حساب تفصیل باید تحت یک حساب سطح دوم ثبت شود.", AccountFormFocusField.ParentAccount);
            }

            // A missing type and a missing category both direct the form to the parent field.
            if (string.IsNullOrWhiteSpace(model.AccountType))
            {
                return AccountSaveValidationResult.Fail(MelroliaMessages.ClassificationRequired, AccountFormFocusField.ParentAccount);
            }

            if (model.AccountCatID <= 0)
            {
                return AccountSaveValidationResult.Fail(MelroliaMessages.AccountTypeRequired, AccountFormFocusField.ParentAccount);
            }

            // These checks run only when a positive parent ID is present. A deleted parent fails
            // the existence test, and a live parent must have IsDetailable set.
            if (model.ParentAccountID.HasValue && model.ParentAccountID.Value > 0)
            {
                if (!ParentExists(model.ParentAccountID.Value))
                {
                    return AccountSaveValidationResult.Fail(MelroliaMessages.AccountTreeInvalidParent, AccountFormFocusField.ParentAccount);
                }

                if (!IsParentDetailable(model.ParentAccountID.Value))
                {
                    return AccountSaveValidationResult.Fail(MelroliaMessages.AccountTreeParentNotDetailable, AccountFormFocusField.ParentAccount);
                }
            }

            // The model's own parent rules run after the database checks and supply their own
            // message.
            if (!model.ValidateParentRules(out string message))
            {
                return AccountSaveValidationResult.Fail(message, AccountFormFocusField.ParentAccount);
            }

            // An edit without a positive ID is rejected here; the earlier checks that needed the
            // ID were skipped for it.
            if (!isNew && model.AccountID <= 0)
            {
                return AccountSaveValidationResult.Fail(MelroliaMessages.GeneralInvalidInput);
            }

            if (!isNew)
            {
                // An account that still has live children may not become a detail account.
                bool hasChildren = HasChildren(model.AccountID);
                if (hasChildren && !model.IsMainAccount)
                {
                    return AccountSaveValidationResult.Fail(
                        "حساب تحت زیرمجموعه قابل تبدیل به تفصیل نیست.",
                        AccountFormFocusField.ParentAccount);
                }

                DataRow current = LoadAccountRow(model.AccountID);
                if (current == null)
                {
                    return AccountSaveValidationResult.Fail(MelroliaMessages.AccountNotFound);
                }

                bool currentIsMain = ReadBool(current["IsMainAccount"]);
                // Comparing int? values treats two nulls as equal, so an account that had no
                // parent and still has none is unchanged. Moving from parent 10 to parent 12, or
                // flipping the main flag, counts as a structural change.
                bool structureChanged = (ParentFromRow(current) != model.ParentAccountID) || (currentIsMain != model.IsMainAccount);

                if (structureChanged)
                {
                    // Posted transactions block only structural changes; renames and other edits
                    // pass even when the account has activity. The reason text is appended to the
                    // standard message.
                    string reason = DescribeTransactions(model.AccountID);
                    if (reason != null)
                    {
                        return AccountSaveValidationResult.Fail(
                            string.Concat(
                                MelroliaMessages.AccountTreeMoveBlockedHasTransactions,
                                ". دلیل: ",
                                reason,
                                "."),
                            AccountFormFocusField.None);
                    }
                }
            }

            return AccountSaveValidationResult.Success();
        }

        /// <summary>
        /// نوع تکرار کد، نام یا تلفن حساب را در صورت وجود برمی‌گرداند.
        /// </summary>
        public AccountDuplicateKind GetDuplicateKind(Account model, bool isNew)
        {
            if (model == null)
            {
                return AccountDuplicateKind.None;
            }

            // As in ValidateBeforeSave, normalization changes the passed model in place before any
            // comparison.
            model.NormalizeModel();

            if (isNew)
            {
                // One round trip returns both flags. The code is checked only when it is
                // non-blank, and the name is matched lower-cased against the normalized new name
                // across all live accounts.
                const string sql = @"
SELECT
    IIF(
        @CheckCode = 1
        AND TRIM(COALESCE(@AccountCode, '')) <> ''
        AND EXISTS (
            SELECT 1
            FROM regaccounts
            WHERE COALESCE(IsDelete,0)=0
              AND LOWER(COALESCE(AccountCode,'')) = LOWER(@AccountCode)
        ),
        1,
        0) AS CodeExists,
    IIF(
        NOT EXISTS (
            SELECT 1
            FROM regaccounts
            WHERE COALESCE(IsDelete,0)=0
              AND LOWER(COALESCE(AccountName,'')) = LOWER(@NormalizedName)
        ),
        0,
        1) AS NameExists";

                var dtNew = new DataTable();
                xClsDb.GetData(
                    sql,
                    new[]
                    {
                        new MySqlParameter("@CheckCode", MySqlDbType.Bit) { Value = !string.IsNullOrWhiteSpace(model.AccountCode) },
                        new MySqlParameter("@AccountCode", MySqlDbType.VarChar) { Value = model.AccountCode ?? string.Empty },
                        new MySqlParameter("@NormalizedName", MySqlDbType.VarChar) { Value = model.NormalizeAccountName(model.AccountName) }
                    },
                    dtNew);
                // An empty result counts as no duplicate.
                if (dtNew.Rows.Count == 0)
                {
                    return AccountDuplicateKind.None;
                }

                bool codeExists = Convert.ToInt32(dtNew.Rows[0]["CodeExists"]) > 0;
                bool nameExists = Convert.ToInt32(dtNew.Rows[0]["NameExists"]) > 0;
                // Code and name clashes take precedence, so the phone is looked up only when both
                // the code and the name are free.
                if (codeExists && nameExists)
                {
                    return AccountDuplicateKind.CodeAndName;
                }

                if (codeExists)
                {
                    return AccountDuplicateKind.Code;
                }

                if (nameExists)
                {
                    return AccountDuplicateKind.Name;
                }

                return FindPhoneDuplicateKind(model, isNew: true);
            }

            // An edit without a positive ID, or without a live stored row, reports no duplicate.
            if (model.AccountID <= 0)
            {
                return AccountDuplicateKind.None;
            }

            DataRow current = LoadAccountRow(model.AccountID);
            if (current == null)
            {
                return AccountDuplicateKind.None;
            }

            string currentCode = ReadString(current["AccountCode"]).Trim();
            string currentName = (ReadString(current["AccountName"]) ?? string.Empty).Trim();
            string newCode = (model.AccountCode ?? string.Empty).Trim();
            string newName = model.NormalizeAccountName(model.AccountName);
            // Changes are judged case-insensitively against the stored values, and the stored name
            // is normalized the same way as the new one. Renaming "Bank" to "bank" therefore
            // counts as no change and skips the name lookup.
            bool codeChanged = !string.Equals(currentCode, newCode, StringComparison.OrdinalIgnoreCase);
            bool nameChanged = !string.Equals(model.NormalizeAccountName(currentName), newName, StringComparison.OrdinalIgnoreCase);

            // When neither the code nor the name changed, only the phone is checked.
            if (!codeChanged && !nameChanged)
            {
                return FindPhoneDuplicateKind(model, isNew: false);
            }

            // Each flag is evaluated only when its value changed (and, for the code, only when it
            // is non-blank), and the account's own row is excluded by ID.
            const string sql2 = @"
SELECT
    IIF(
        @CheckCode = 1
        AND @CheckCode = 1
        AND TRIM(COALESCE(@AccountCode, '')) <> ''
        AND EXISTS (
            SELECT 1
            FROM regaccounts
            WHERE COALESCE(IsDelete,0)=0
              AND ID<>@AccountID
              AND LOWER(COALESCE(AccountCode,'')) = LOWER(@AccountCode)
        ),
        1,
        0) AS CodeExists,
    IIF(
        @CheckName = 1
        AND EXISTS (
            SELECT 1
            FROM regaccounts
            WHERE COALESCE(IsDelete,0)=0
              AND ID<>@AccountID
              AND LOWER(COALESCE(AccountName,'')) = LOWER(@NormalizedName)
        ),
        1,
        0) AS NameExists";

            var dtExisting = new DataTable();
            xClsDb.GetData(
                sql2,
                new[]
                {
                    new MySqlParameter("@CheckCode", MySqlDbType.Bit) { Value = codeChanged && !string.IsNullOrWhiteSpace(newCode) },
                    new MySqlParameter("@CheckName", MySqlDbType.Bit) { Value = nameChanged },
                    new MySqlParameter("@AccountCode", MySqlDbType.VarChar) { Value = newCode },
                    new MySqlParameter("@NormalizedName", MySqlDbType.VarChar) { Value = newName },
                    new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = model.AccountID }
                },
                dtExisting);

            if (dtExisting.Rows.Count == 0)
            {
                return AccountDuplicateKind.None;
            }

            bool dupCode = Convert.ToInt32(dtExisting.Rows[0]["CodeExists"]) > 0;
            bool dupName = Convert.ToInt32(dtExisting.Rows[0]["NameExists"]) > 0;
            if (dupCode && dupName)
            {
                return AccountDuplicateKind.CodeAndName;
            }

            if (dupCode)
            {
                return AccountDuplicateKind.Code;
            }

            if (dupName)
            {
                return AccountDuplicateKind.Name;
            }

            return FindPhoneDuplicateKind(model, isNew: false);
        }

        /// <summary>
        /// Passes no name, so Find compares only the phone; an edited account excludes itself. Any
        /// result other than a phone hit maps to None.
        /// </summary>
        private AccountDuplicateKind FindPhoneDuplicateKind(Account model, bool isNew)
        {
            AccountDuplicateGuard.DuplicateInfo hit = AccountDuplicateGuard.Find(
                xClsDb,
                accountName: null,
                phone: model.Phone,
                excludeAccountId: isNew ? 0 : model.AccountID);

            return hit != null && hit.Field == AccountDuplicateGuard.DuplicateField.Phone
                ? AccountDuplicateKind.Phone
                : AccountDuplicateKind.None;
        }

        /// <summary>بررسی وجود زیرمجموعه.</summary>
        public bool HasChildren(int accountId)
        {
            // Counts live rows whose ParentAccountID is this account; a non-positive ID returns
            // false without a query.
            if (accountId <= 0)
            {
                return false;
            }

            object value = xClsDb.ExecuteScalar(
                "SELECT COUNT(*) FROM regaccounts WHERE COALESCE(IsDelete,0)=0 AND ParentAccountID=@AccountID",
                new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = accountId });
            return value != null && value != DBNull.Value && Convert.ToInt32(value) > 0;
        }

        /// <summary>بررسی وجود تراکنش برای انتقال ساختاری.</summary>
        public bool HasTransactions(int accountId)
        {
            // True whenever DescribeTransactions returns a reason.
            return DescribeTransactions(accountId) != null;
        }

        /// <summary>
        /// دلیل غیرمجاز بودن جابه‌جایی ساختاری (در صورت وجود تراکنش).
        /// </summary>
        public string DescribeTransactions(int accountId)
        {
            if (accountId <= 0)
            {
                return null;
            }

            string kind = null;
            // FindPostedBalanceKind takes a connection and a transaction, so the lookup runs
            // inside InTransaction. Its result, null when nothing is posted, is returned as the
            // reason.
            xClsDb.InTransaction((connection, transaction) =>
            {
                kind = AccountTreeMoveService.FindPostedBalanceKind(connection, transaction, accountId);
            });
            return kind;
        }

        private bool ParentExists(int parentId)
        {
            // A deleted or missing parent counts zero rows and fails.
            object value = xClsDb.ExecuteScalar(
                "SELECT COUNT(*) FROM regaccounts WHERE COALESCE(IsDelete,0)=0 AND ID=@AccountID",
                new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = parentId });
            return value != null && value != DBNull.Value && Convert.ToInt32(value) > 0;
        }

        private bool IsParentDetailable(int parentId)
        {
            object value = xClsDb.ExecuteScalar(
                @"SELECT COALESCE(IsDetailable, 0) FROM regaccounts where COALESCE(IsDelete,0)=0 AND ID=@AccountID LIMIT 1",
                new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = parentId });
            // A null IsDetailable value, or a deleted or missing parent, reads as not detailable.
            return value != null && value != DBNull.Value && Convert.ToBoolean(value);
        }

        private DataRow LoadAccountRow(int accountId)
        {
            if (accountId <= 0)
            {
                return null;
            }

            // COALESCE turns nulls into empty strings and zeros, but ParentAccountID is left raw
            // so ParentFromRow can distinguish "no parent" from a real parent.
            const string sql = @"
SELECT 
    ID AS AccountID,
    COALESCE(AccountCode, '') AS AccountCode,
    COALESCE(AccountName, '') AS AccountName,
    ParentAccountID,
    COALESCE(IsMainAccount, 0) AS IsMainAccount,
    COALESCE(AccountType, '') AS AccountType,
    COALESCE(AccountCatID, 0) AS AccountCatID,
    COALESCE(IsSys, 0) AS IsSys
FROM regaccounts
WHERE COALESCE(IsDelete, 0)=0 AND ID=@AccountID
LIMIT 1";

            var dt = new DataTable();
            xClsDb.GetData(sql, new[] { new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = accountId } }, dt);
            // Null when the ID is not positive or the account is missing or deleted; callers treat
            // this as AccountNotFound or as no duplicate.
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        private static int ReadInt(object value)
        {
            // Null and DBNull read as 0.
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        private static int? ParentFromRow(DataRow row)
        {
            if (row["ParentAccountID"] == null || row["ParentAccountID"] == DBNull.Value)
            {
                return null;
            }

            return Convert.ToInt32(row["ParentAccountID"]);
        }

        private static bool ReadBool(object value)
        {
            return value != null && value != DBNull.Value && Convert.ToBoolean(value);
        }

        private static byte ReadByte(object value)
        {
            return value == null || value == DBNull.Value ? (byte)0 : Convert.ToByte(value);
        }

        private static string ReadString(object value)
        {
            // Null and DBNull read as an empty string, so the Trim calls in GetDuplicateKind never
            // receive null.
            return value == null || value == DBNull.Value ? string.Empty : value.ToString();
        }

        private static decimal? ReadNullableDecimal(object value)
        {
            // Null and DBNull stay null instead of becoming 0.
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            return Convert.ToDecimal(value);
        }
    }
}
