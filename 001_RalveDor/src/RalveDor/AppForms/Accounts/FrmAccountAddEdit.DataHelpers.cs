/*
 * Provides helpers used while collecting and saving the account. They map account type aliases to
 * stored values, turn a duplicate kind into a validation message, and read the chosen parent
 * account ID from the parent lookup. None of them changes form state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DevExpress.XtraEditors;
using RalveDor.Classes;
using Messages;

namespace RalveDor.AppForms.Accounts
{
    // Account type normalization and parent account extraction helpers
    public partial class FrmAccountAddEdit
    {
        // Normalizes legacy/shorthand account type strings to the canonical DB-stored values.
        private string MapAccountTypeCode(string accountType)
        {
            // The dictionary uses the default case-sensitive comparer, so "Holding" becomes
            // "Expense" but "holding" passes through unchanged.
            var aliases = new Dictionary<string, string>
            {
                { "RealAccount", "BalanceSheet" },
                { "Merchandise", "BalanceSheet" },
                { "Financial", "Revenue" },
                { "NominalAccount", "Expense" },
                { "Holding", "Expense" },
                { "TemporaryAccount", "Temporary" }
            };

            // Input is trimmed first. A value with no alias is returned trimmed, and null becomes
            // an empty string.
            accountType = accountType?.Trim();
            return aliases.TryGetValue(accountType ?? string.Empty, out var normalized)
                ? normalized
                : accountType ?? string.Empty;
        }

        // Maps a duplicate kind to a user-facing message and shows a validation alert.
        private void ShowDuplicateAccountAlert(AccountDuplicateKind duplicateKind)
        {
            switch (duplicateKind)
            {
                case AccountDuplicateKind.Code:
                    xClsMain.ShowValidationAlert("کد حساب تکراری می‌باشد");
                    break;
                case AccountDuplicateKind.Name:
                    xClsMain.ShowValidationAlert("نام حساب تکراری می‌باشد");
                    break;
                case AccountDuplicateKind.CodeAndName:
                    xClsMain.ShowValidationAlert("کد و نام حساب هر دو تکراری می‌باشند");
                    break;
                // Any other value falls back to the generic MessageTexts.abs() text.
                default:
                    xClsMain.ShowValidationAlert(MessageTexts.abs());
                    break;
            }
        }

        // Extracts the selected parent account ID from the LookUpEdit row view.
        // Falls back to EditValue as int or string parse when no row-view column is available.
        private int? GetParentAccountId()
        {
            // A null lookup, a null EditValue or DBNull means no parent, and the method returns
            // null.
            var editedValue = LookUpParent?.EditValue;
            if (editedValue == null || editedValue == DBNull.Value)
                return null;

            // The selected data row's AccountID is preferred, so the result is the row's AccountID
            // even if EditValue holds another field.
            if (LookUpParent.GetSelectedDataRow() is DataRowView rowView
                && rowView.Row.Table.Columns.Contains("AccountID")
                && rowView["AccountID"] != null
                && rowView["AccountID"] != DBNull.Value)
            {
                var rawSelectedValue = rowView["AccountID"];
                if (rawSelectedValue is int parsedSelectedValue)
                {
                    return parsedSelectedValue;
                }

                if (int.TryParse(Convert.ToString(rawSelectedValue), out var fromRow))
                {
                    return fromRow;
                }
            }

            if (editedValue is int parsed)
            {
                return parsed;
            }

            // As a last resort, EditValue's text is parsed. For example, the string "15" gives 15,
            // while "abc" gives null.
            return int.TryParse(Convert.ToString(editedValue), out var fallback) ? (int?)fallback : null;
        }
    }
}
