/*
 * Builds SQL text fragments that split ledger lines into revenue, cost and debit or credit
 * amounts, and picks localized labels for document kinds and result signs. The fragment builders
 * only join the column names, aliases and parameter placeholders they are given, so the caller's
 * query must use those names and bind those parameters. A WipCondition result fits the
 * wipCondition argument of CostExpr and the two financial expressions. ResolveWipParentCode reads
 * an account code from the database, giving an empty string when nothing resolves.
 */
using System;
using System.Globalization;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.Projects;

namespace RalveDor.Classes
{
    /// <summary>طبقة مركزية لمحورة القيود بين المركز المالي ونتيجة النشاط.</summary>

    public static partial class CenterResultSql
    {
        /// <summary>
        /// Joins MelroliaRegHeadKinds.OpeningKinds with commas in invariant culture for use inside
        /// an SQL IN (...). The list is rebuilt on every read.
        /// </summary>
        public static string OpeningKindsList
        {
            get { return string.Join(",", Array.ConvertAll(MelroliaRegHeadKinds.OpeningKinds, x => x.ToString(CultureInfo.InvariantCulture))); }
        }

        public static string WipCondition(
            string accountIdColumn,
            string accountCodeColumn,
            string wipParentCodeParam)
        {
            // Matches the account whose id column equals the parameter, or any account whose code
            // starts with the parameter followed by a dot. For example, 'A1' matches 'A1.1' and
            // 'A1.1.2' but not 'A10'. The outer parentheses keep the OR from mixing with the
            // caller's AND chain.
            return " ("
                + accountIdColumn + " = " + wipParentCodeParam + " OR "
                + accountCodeColumn + " LIKE CONCAT("
                + wipParentCodeParam + ", '.%'))";
        }

        public static string ProjectLifeToDateCondition(
            string headAlias,
            string lineAlias,
            string ownWipAccountColumn)
        {
            // True for lines whose header has register type 7, or whose header is one of the
            // opening kinds and whose line account equals ownWipAccountColumn. The aliases must
            // match the caller's FROM clause.
            return " ("
                + headAlias + ".register_type = "
                + 7.ToString(CultureInfo.InvariantCulture)
                + " OR ("
                + headAlias + ".register_type IN (" + OpeningKindsList + ")"
                + " AND " + lineAlias + ".account_id = " + ownWipAccountColumn
                + "))";
        }

        public static string RevenueExpr(
            string accountTypeColumn,
            string debitColumn,
            string creditColumn)
        {
            // Account types 6 and 7 give credit minus debit, so credit 150 gives 150 and a debit
            // of 40 gives -40. Every other type gives 0, so the expression can be summed over all
            // lines.
            return "CASE WHEN " + accountTypeColumn + " IN (6,7)"
                + " THEN (" + creditColumn + " - " + debitColumn + ") ELSE 0 END";
        }

        public static string CostExpr(
            string accountTypeColumn,
            string debitColumn,
            string creditColumn,
            string wipCondition)
        {
            // Debit minus credit, only for type 8 lines that also meet wipCondition. wipCondition
            // is pasted after AND without extra parentheses, so it should arrive already wrapped,
            // as WipCondition returns it.
            return "CASE WHEN " + accountTypeColumn + " = 8 AND " + wipCondition
                + " THEN (" + debitColumn + " - " + creditColumn + ") ELSE 0 END";
        }

        public static string FinancialDebitExpr(
            string accountTypeColumn,
            string debitColumn,
            string wipCondition)
        {
            // Uses the same type and WIP filter as FinancialCreditExpr, so debit and credit totals
            // cover the same set of lines.
            return "CASE WHEN " + accountTypeColumn + " IN (1,2,3) AND " + wipCondition
                + " THEN " + debitColumn + " ELSE 0 END";
        }

        public static string FinancialCreditExpr(
            string accountTypeColumn,
            string creditColumn,
            string wipCondition)
        {
            return "CASE WHEN " + accountTypeColumn + " IN (1,2,3) AND " + wipCondition
                + " THEN " + creditColumn + " ELSE 0 END";
        }

        /// <summary>يحلّ رمز حساب WIP_PARENT من معرّفه في الإعدادات.</summary>
        public static string ResolveWipParentCode(DatabaseAccess db)
        {
            int accountId = ProjectProfileService.TryResolveWipParentAccountId();
            // A non-positive id or a missing db returns empty instead of throwing, so an empty
            // result signals that no code is available.
            if (accountId <= 0 || db == null)
            {
                return string.Empty;
            }

            // Soft-deleted accounts are excluded, so a setting that points at a deleted account
            // also yields an empty string.
            const string sql = "SELECT code FROM uas_accounts WHERE id = @id AND deleted_at IS NULL";
            object value = db.ExecuteScalar(
                sql,
                new[] { new MySqlParameter("id", MySqlDbType.Int32) { Value = accountId } });

            if (value == null || value == DBNull.Value)
            {
                return string.Empty;
            }

            // Trimmed so that surrounding spaces don't end up in comparisons built from the code.
            return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        public static string DocumentKindName(int regHeadType)
        {
            // 21 and 70 share the opening-inventory label. Any unlisted value, including 0 or
            // negative numbers, falls back to Res.LoanRegularInstallments.
            switch (regHeadType)
            {
                case 1: return Res.Melrolia_DailyRegister_Kind_CashReceipt;
                case 2: return Res.Melrolia_DailyRegister_Kind_CashPayment;
                case 3: return Res.Melrolia_DailyRegister_Kind_BankReceipt;
                case 4: return Res.Melrolia_DailyRegister_Kind_BankPayment;
                case 5: return Res.Melrolia_DailyRegister_Kind_BankTransfer;
                case 6: return Res.Melrolia_DailyRegister_Kind_Purchase;
                case 7: return Res.Melrolia_DailyRegister_Kind_Sales;
                case 8: return Res.Melrolia_DailyRegister_Kind_Return;
                case 9: return Res.Melrolia_DailyRegister_Kind_Debit;
                case 10: return Res.Melrolia_DailyRegister_Kind_Credit;
                case 11: return Res.Melrolia_DailyRegister_Kind_Adjustment;
                case 20: return Res.Melrolia_DailyRegister_Kind_Opening;
                case 21:
                case 70: return Res.Melrolia_DailyRegister_Kind_OpeningInventory;
                case 71: return Res.Melrolia_DailyRegister_Kind_OpeningCash;
                case 72: return Res.Melrolia_DailyRegister_Kind_OpeningBank;
                case 73: return Res.Melrolia_DailyRegister_Kind_OpeningCustomers;
                case 74: return Res.Melrolia_DailyRegister_Kind_OpeningSuppliers;
                default: return Res.LoanRegularInstallments;
            }
        }

        public static string FinancialLabel(int regHeadType)
        {
            // Only 5 and 4 get their own labels; every other value returns Res.DocBankReceipt.
            if (regHeadType == 5)
            {
                return Res.TreasuryToAccPayable;
            }
            if (regHeadType == 4)
            {
                return Res.TreasuryBankDebit;
            }
            return Res.DocBankReceipt;
        }

        public static string ResultWord(decimal result)
        {
            // Decided by sign alone with no rounding, so 0.0001 already counts as income and only
            // an exact 0 gets the zero label.
            if (result > 0)
            {
                return Res.bizincome;
            }
            if (result < 0)
            {
                return Res.Sales_Lbl_LossAmount;
            }
            return Res.ProjectCalcLblZero;
        }
    }
}
