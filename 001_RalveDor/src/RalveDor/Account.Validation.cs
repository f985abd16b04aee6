/*
 * Cleans and checks an Account's own fields before they are saved, and exposes the column names
 * and chart-driven code prefixes that the lookup code in the class relies on. NormalizeModel trims
 * text, turns blank optional fields into null and pulls numeric settings back into range.
 * ApplyPreserveOrRegenerateCodePolicy calls it first and then ValidateParentRules. The parent
 * check walks the stored hierarchy with one query per level, so it sees the tree as committed, not
 * the unsaved edit.
 */
using ItemEditor;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using RalveDor.AppClasses.FiscalPeriods;

namespace RalveDor
{
    public partial class Account
    {
        /// <summary>Column names of the account lookup table (Data_Get_LkpAcc*), as its SQL names them.</summary>
        public static class I
        {
            public const string ID = "AccountID";
            public const string Code = "AccountCode";
            public const string Name = "AccountName";
            public const string Phone = "Phone";
        }
        // Quick rule keys and the cost-center form key named by the CPA office integration; their
        // stored values are not in the repo, so each is its own name (callers fall back to codes).
        public const string QUICK_KEY_CLIENTS_DISTRIBUTORS = nameof(QUICK_KEY_CLIENTS_DISTRIBUTORS);
        public const string QUICK_KEY_OTHER_OPERATING_REVENUE = nameof(QUICK_KEY_OTHER_OPERATING_REVENUE);
        public const string QUICK_KEY_SALES_PURCHASES = nameof(QUICK_KEY_SALES_PURCHASES);
        public const string KOSOT_TBL = nameof(KOSOT_TBL);
        /// <summary>The accounts table, as the schema names it.</summary>
        public const string TBL_Account = "accounts";

        // Party/role account families — resolved per the active chart via UasChartMap.
        public static string[] CustomerAccountPrefixes
        {
            // The prefix arrays are fetched from UasChartMap on every read, not held here, so
            // switching the active chart changes the customer, supplier and employee-advance
            // filters on the next lookup query without any invalidation.
            get { return UasChartMap.Position.Customers.Prefixes; }
        }

        public static string[] SupplierAccountPrefixes
        {
            get { return UasChartMap.Position.Suppliers.Prefixes; }
        }

        public static string[] EmployeeAdvanceAccountPrefixes
        {
            get { return UasChartMap.Position.EmployeeAdvances.Prefixes; }
        }

        /// <summary>
        /// Trims the ends and collapses every run of whitespace, tabs and newlines included, into
        /// one space, so "  Main   Cash\tBox " becomes "Main Cash Box"; null or blank input yields
        /// an empty string. The duplicate and category checks compare names in this form.
        /// </summary>
        public string NormalizeAccountName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            return Regex.Replace(value.Trim(), @"\s+", " ");
        }

        public string NormalizeAccountCode(string value)
        {
            return !string.IsNullOrWhiteSpace(value) ? value.Trim() : string.Empty;
        }

        public void NormalizeModel()
        {
            AccountName = NormalizeAccountName(AccountName);
            AccountCode = NormalizeAccountCode(AccountCode);
            Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
            Email = string.IsNullOrWhiteSpace(Email) ? null : Email.Trim();
            Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim();
            Address = string.IsNullOrWhiteSpace(Address) ? null : Address.Trim();
            ContactPerson = string.IsNullOrWhiteSpace(ContactPerson) ? null : ContactPerson.Trim();
            // Any price tier outside 1..4 falls back to 1, so 0 or 7 both become 1 while 3 is
            // kept.
            DefaultPriceTier = DefaultPriceTier >= 1 && DefaultPriceTier <= 4 ? DefaultPriceTier : (byte)1;
            CurrencyPolicy = string.IsNullOrWhiteSpace(CurrencyPolicy) ? "المحاسبية" : CurrencyPolicy.Trim();
            // Zero or negative currency and cost-center ids are treated as not set and stored as
            // null, so a 0 from an empty picker is saved as null rather than as id 0.
            DefaultCurrencyID = DefaultCurrencyID.HasValue && DefaultCurrencyID.Value > 0 ? DefaultCurrencyID : null;
            DefaultCostCenterID = DefaultCostCenterID.HasValue && DefaultCostCenterID.Value > 0 ? DefaultCostCenterID : null;
        }

        public bool ValidateParentRules(out string message)
        {
            message = string.Empty;

            // The self-parent test applies only to an account already saved. A new account has
            // AccountID 0, and WouldCreateCircularReference also returns false for it, so a new
            // account passes both checks.
            if (AccountID > 0 && ParentAccountID.HasValue && ParentAccountID.Value == AccountID)
            {
                message = "حساب الأب لا يمكن أن يكون نفس الحساب.";
                return false;
            }

            if (ParentAccountID.HasValue && ParentAccountID.Value > 0 &&
                WouldCreateCircularReference(AccountID, ParentAccountID.Value))
            {
                message = "تم اكتشاف علاقة دائرية بين الحسابات.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Climbs from the proposed parent toward the root, reading each ancestor's ParentAccountID
        /// with its own query, and reports a cycle if the climb reaches accountId. Example: moving
        /// account 5 under 9, where 9's parent is 12 and 12's parent is 5, visits 9, 12 and then 5,
        /// so the result is true. Non-positive ids return false at once.
        /// </summary>
        public bool WouldCreateCircularReference(int accountId, int newParentId)
        {
            if (accountId <= 0 || newParentId <= 0) return false;
            if (accountId == newParentId) return true;

            var visited = new HashSet<int>();
            int? cursor = newParentId;

            while (cursor.HasValue && cursor.Value > 0)
            {
                // A repeated id means the stored tree already loops above the new parent; that is
                // reported as circular too, and it also stops the climb from running forever.
                if (!visited.Add(cursor.Value))
                    return true;

                if (cursor.Value == accountId)
                    return true;

                var parentValue = xClsDb.ExecuteScalar(
                    @"SELECT ParentAccountID
                      FROM tblaccounts
                      WHERE AccountID = @Id",
                    new MySqlParameter("@Id", MySqlDbType.Int32) { Value = cursor.Value });

                // A missing row or a null parent means the top of the chain was reached without
                // meeting accountId.
                if (parentValue == null || parentValue == DBNull.Value)
                    break;

                cursor = Convert.ToInt32(parentValue);
            }

            return false;
        }

        /// <summary>
        /// Blank names count as not existing. The match is exact on the normalized name within one
        /// AccountCatID, so "Cash  Box" and "Cash Box" collide, but the same name in another
        /// category does not.
        /// </summary>
        public bool ExistsAccountNameInCategory(string name, int categoryId)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            var cleanName = NormalizeAccountName(name);
            var sql = "SELECT COUNT(AccountID) FROM tblaccounts WHERE AccountCatID=@AccountCatID AND AccountName=@AccountName";

            return Convert.ToInt32(xClsDb.ExecuteScalar(sql,
                new MySqlParameter("@AccountCatID", MySqlDbType.Int32) { Value = categoryId },
                new MySqlParameter("@AccountName", MySqlDbType.VarChar) { Value = cleanName })) > 0;
        }
    }
}
