/*
 * Checks that proposed ledger lines would not push cash accounts below zero, and provides small
 * lookup helpers used around posting. CheckCashBalances nets the proposed lines per account in
 * base currency, and per account and currency in foreign amounts. It then loads the touched
 * accounts, keeps those that IsCashRelevant accepts, and compares each net credit with the balance
 * already posted in gl_regitems_tbl. Any shortfall either throws or, when the one-shot
 * BypassNegativeCashGuard flag was set, is written to the audit trail instead. Every query runs on
 * the caller's transaction connection when one is given and through xClsDb otherwise.
 */
using RalveDor.Classes;
using RalveDor.AppForms.Settings;
using DevExpress.XtraEditors;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using RalveDor.Models;
using MySqlDbType = MySql.Data.MySqlClient.MySqlDbType;


namespace RalveDor
{
    public partial class Regs : Classes.Classes_General.ClsStatic
    {

        /// <summary>Extra condition of the cash-balance queries for complete documents; its text was not shipped, so none is added.</summary>
        private const string documentCompleteSql = "";

        /// <summary>
        /// Expects debit and credit in base currency and fcyDebit and fcyCredit in the line's own
        /// currency. It returns when no cash account would go negative, or when the bypass is
        /// audited successfully; otherwise it throws InvalidOperationException.
        /// </summary>
        internal void CheckCashBalances(
            IEnumerable<(int accId, decimal debit, decimal credit, int currencyId, decimal fcyDebit, decimal fcyCredit)> amounts,
            int fiscalYearId, int regHeadType, MySqlTransaction transaction)
        {
            // Opening and closing entries are exempt. Returning here also leaves
            // BypassNegativeCashGuard as it was, because the flag is only cleared below.
            if (MelroliaRegHeadKinds.IsOpening(regHeadType) || regHeadType == MelroliaRegHeadKinds.Closing)
                return;

            // The flag is read and then cleared, so a bypass covers this one check only and later
            // calls see false unless it is set again.
            var bypass = BypassNegativeCashGuard;
            BypassNegativeCashGuard = false;

            // Null input is treated as empty, and lines with no account (accId of zero or less)
            // are ignored.
            var items = (amounts ?? Enumerable.Empty<(int accId, decimal debit, decimal credit, int currencyId, decimal fcyDebit, decimal fcyCredit)>())
                .Where(x => x.accId > 0).ToList();

            // Net credit per account is credit minus debit: a 300 credit and a 100 debit on one
            // account give NetCredit 200. Accounts whose lines cancel to zero cannot lower a
            // balance, so they are dropped.
            var baseByCcy = items.GroupBy(x => x.accId)
                .Select(g => new { accId = g.Key, NetCredit = g.Sum(x => x.credit - x.debit) })
                .Where(x => x.NetCredit != 0).ToList();

            var baseCurrencyId = CurrencyCompat.ResolveBaseCurrencyId();
            // Only lines in a non-base currency with a nonzero foreign amount are netted here,
            // grouped by account and currency pair.
            var fcyByCcy = items
                .Where(x => x.currencyId > 0 && x.currencyId != baseCurrencyId
                    && (x.fcyDebit != 0 || x.fcyCredit != 0))
                .GroupBy(x => new { x.accId, x.currencyId })
                .Select(g => new { g.Key.accId, g.Key.currencyId, NetCredit = g.Sum(x => x.fcyCredit - x.fcyDebit) })
                .Where(x => x.NetCredit != 0).ToList();
            // With nothing to check, no query is run.
            if (baseByCcy.Count == 0 && fcyByCcy.Count == 0) return;

            // Each distinct account gets one numbered parameter (@id0, @id1, ...) for the IN list.
            // Distinct keeps an account that has both base and foreign entries from appearing
            // twice.
            var accIds = baseByCcy.Select(x => x.accId)
                .Concat(fcyByCcy.Select(x => x.accId)).Distinct().ToList();
            var accParams = new List<MySqlParameter>();
            var accNames = new List<string>();
            for (int i = 0; i < accIds.Count; i++)
            {
                var name = "@id" + i;
                accNames.Add(name);
                accParams.Add(new MySqlParameter(name, MySqlDbType.Int32) { Value = accIds[i] });
            }

            var dt = new DataTable();
            var accSql = "SELECT GL_AccountsGroup_Main_TBL_Id AS Id, GL_AccountsGroup_Main_Name AS Ag, GL_AccountsGroup_Main_TBL_Name AS An, GL_Currencies_TBL_Id FROM gl_accountsgroup_main_tbl WHERE GL_AccountsGroup_Main_TBL_Id IN (" + string.Join(",", accNames) + ")";
            // Running on the transaction's own connection lets the lookup take part in the open
            // transaction rather than use a separate connection.
            if (transaction != null)
                using (var cmd = new MySqlCommand(accSql, transaction.Connection, transaction))
                using (var da = new MySqlDataAdapter(cmd)) { cmd.Parameters.AddRange(accParams.ToArray()); da.Fill(dt); }
            else
                xClsDb.GetData(accSql, accParams.ToArray(), dt);

            var violations = new List<string>();
            var cashPrefixes = CashFlowRuleRepository.GetCashAccountPrefixes();
            foreach (DataRow row in dt.Rows)
            {
                var ag = Convert.ToString(row["Ag"]) ?? "";
                var anRow = Convert.ToString(row["An"]) ?? "";
                // Accounts that IsCashRelevant rejects, judged by group name, account name and the
                // configured cash prefixes, are skipped entirely.
                if (!IsCashRelevant(ag, anRow, cashPrefixes)) continue;
                var accId = Convert.ToInt32(row["Id"]);
                // A NULL account currency becomes 0, which later skips the foreign-currency check
                // for that account.
                var accCurrencyId = row["GL_Currencies_TBL_Id"] == DBNull.Value ? 0 : Convert.ToInt32(row["GL_Currencies_TBL_Id"]);
                var lower = RalveDor.Classes.AccountBalanceAnchorSql.LowerBoundClause("GL_RegHead_Ref", "GL_RegHead_Ref_Old");

                var bk = baseByCcy.FirstOrDefault(x => x.accId == accId);
                if (bk != null)
                {
                    var bAdditional = new List<MySqlParameter>
                    {
                        new MySqlParameter("@id", MySqlDbType.Int32) { Value = accId }
                    };
                    // Posted balance is the sum of debits minus credits, narrowed by the
                    // lower-bound clause, the posted-entries filter and documentCompleteSql.
                    var bObj = ExecuteScalarCommand("SELECT SUM(GL_RegItems_TBL_Debit) - SUM(GL_RegItems_TBL_Credit) FROM gl_regitems_tbl WHERE GL_Accounts_Main_TBL_Id = @id" + lower + PostedEntriesSqlFilter.Clause() + documentCompleteSql, bAdditional.ToArray(), transaction);
                    // SUM over no matching rows yields NULL, which counts as a zero balance.
                    var sumNet = bObj == null || bObj == DBNull.Value ? 0m : Convert.ToDecimal(bObj);
                    // The residual is what would remain after the new net credit. A balance of 100
                    // with NetCredit 150 gives −50, a violation. NetCredit 100.004 gives −0.004,
                    // which the 0.005 tolerance allows.
                    var residual = sumNet - bk.NetCredit;
                    if (residual < -0.005m)
                        violations.Add(string.Format("{0} ({1}): المدين {2} − الدائن {3} = {4}", anRow, ag, sumNet, bk.NetCredit, Math.Abs(residual)));
                }

                // This check runs only for accounts held in a non-base currency. It compares only
                // entries in that exact currency, so other foreign amounts on the same account are
                // not tested.
                if (accCurrencyId > 0 && accCurrencyId != baseCurrencyId)
                {
                    var fk = fcyByCcy.FirstOrDefault(x => x.accId == accId && x.currencyId == accCurrencyId);
                    if (fk != null)
                    {
                        var fAdditional = new List<MySqlParameter>
                        {
                            new MySqlParameter("@id", MySqlDbType.Int32) { Value = accId },
                            new MySqlParameter("@cid", MySqlDbType.Int32) { Value = accCurrencyId }
                        };
                        var fObj = ExecuteScalarCommand("SELECT SUM(GL_RegItems_TBL_Fcy_Debit) - SUM(GL_RegItems_TBL_Fcy_Credit) FROM gl_regitems_tbl WHERE GL_Accounts_Main_TBL_Id = @id AND GL_Currencies_TBL_Id = @cid" + lower + PostedEntriesSqlFilter.Clause() + documentCompleteSql, fAdditional.ToArray(), transaction);
                        var fSumNet = fObj == null || fObj == DBNull.Value ? 0m : Convert.ToDecimal(fObj);
                        var fRes = fSumNet - fk.NetCredit;
                        // This tolerance is tighter than the base one: a balance of 50 with
                        // NetCredit 50.000001 gives −0.000001, below −0.0000005, so it is a
                        // violation.
                        if (fRes < -0.0000005m)
                        {
                            var ccyLabel = CurrencyRateContract.CurrencyLabel(xClsDb, accCurrencyId);
                            violations.Add(string.Format("{0} ({1}): رصيد {2}: {3}", anRow, ag, ccyLabel, fSumNet) +
                                string.Format(" − الدائن {0} = {1}", fk.NetCredit, Math.Abs(fRes)));
                        }
                    }
                }
            }

            // No cash account falls short, so the method returns without error.
            if (violations.Count == 0) return;

            // With the bypass set, violations are recorded instead of rejected. The method returns
            // normally only if the audit write succeeds.
            if (bypass)
            {
                try
                {
                    new AuditTrailService(xClsDb).Log(
                        "GL_RegHead_TBL", "CASH_NEG_BYPASS", Convert.ToString(RegHeadRef),
                        string.Format("تجاوز حارس الرصيد النقدي (نوع القيد {0}) — قيد تصريف فائض/دائن مُعتمد من المشرف", regHeadType) +
                        Environment.NewLine + string.Join(Environment.NewLine, violations),
                        UserID, fiscalYearId);
                }
                catch (Exception ex)
                {
                    // An audit failure is logged, then thrown as a user-facing error that wraps
                    // the original. A bypass that cannot be recorded therefore still blocks
                    // posting.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "EnforceCashBalanceInvariant/audit_bypass");
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("تم رفض الترحيل: تعذّر تدوين تجاوز الرصيد النقدي في سجل التدقيق — لا يُسمح بتجاوز غير مُوثَّق." + Environment.NewLine + "تحقق من قاعدة البيانات (مع وجود بصمة داتابيس صحيحة في الإعدادات) ثم أعد المحاولة." + Environment.NewLine + "لم يُرحَّل القيد.", ex));
                }
                return;
            }

            // Without a bypass, every violation is listed in a single exception.
            throw new InvalidOperationException(
                "تم رفض الترحيل: توازن حسابات النقد لن يصبح صفرياً (السالب الناتج غير مسموح)." +
                Environment.NewLine + string.Join(Environment.NewLine, violations) +
                Environment.NewLine + "أنشئ قيد تعديل بالاتجاه الصحيح.");
        }

        /// <summary>يحل الحساب من إعدادات الترحيل أو يرمي — لا تحذير صامت.</summary>
        static int ResolveAccountOrThrow(PostingAccountSettingsService svc, string key)
        {
            // Any exception from the lookup is kept here so it becomes the inner exception of the
            // error thrown below.
            Exception cause = null;
            try
            {
                // The default of 0 marks an unresolved key. A non-positive id and a thrown
                // exception both fall through to the same throw.
                var id = svc.ResolveAccount(key, 0);
                if (id > 0) return id;
            }
            catch (Exception ex) { cause = ex; }
            throw new InvalidOperationException(
                "لا يمكن ترحيل تسوية فارق الصندوق: لم يُضبط الحساب في شاشة إعدادات الترحيل." +
                Environment.NewLine + "الحساب المطلوب: " + key +
                Environment.NewLine + "حل هذا الحساب من شجرة الحسابات ثم أعد الضغط." +
                Environment.NewLine + "بدون ذلك يُرفض القيد ولا يتحول إلى تحذير أبداً.", cause);
        }

        bool HasPostedLines(long regHeadRef, MySqlTransaction transaction = null)
        {
            var parameters = new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = regHeadRef } };
            const string sql = "SELECT COUNT(*) FROM gl_regitems_tbl WHERE GL_RegHead_Ref = @id";
            object result;
            if (transaction != null)
            {
                using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    cmd.Parameters.AddRange(parameters);
                    result = cmd.ExecuteScalar();
                }
            }
            else
                result = xClsDb.ExecuteScalar(sql, parameters);
            // A null result is treated as 0. The method returns true when at least one line exists
            // for the header.
            return Convert.ToInt32(result ?? 0) > 0;
        }

        string GetAccountLabel(long accountId, MySqlTransaction transaction)
        {
            var parameters = new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = accountId } };
            const string sql = "SELECT GL_Accounts_Main_TBL_Name AS Name, GL_Accounts_Main_TBL_Code AS Code FROM gl_accounts_main_tbl WHERE GL_Accounts_Main_TBL_Id = @id";
            var dt = new DataTable();
            if (transaction != null)
                using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
                using (var da = new MySqlDataAdapter(cmd)) { cmd.Parameters.AddRange(parameters); da.Fill(dt); }
            else
                xClsDb.GetData(sql, parameters, dt);

            // An unknown account id yields null for the caller to handle.
            if (dt.Rows.Count == 0) return null;
            var name = Convert.ToString(dt.Rows[0]["Name"]);
            var code = Convert.ToString(dt.Rows[0]["Code"]);
            // The label is the name with the code in parentheses, such as "Cash (1101)". A blank
            // name falls back to a fixed prefix followed by the code.
            if (!string.IsNullOrWhiteSpace(name))
                return name + " (" + code + ")";
            return "حساب رقم " + code;
        }

        int FindLineIdByAccount(long regHeadRef, int accountId, MySqlTransaction transaction = null)
        {
            var parameters = new[]
            {
                new MySqlParameter("@id", MySqlDbType.Int64) { Value = regHeadRef },
                new MySqlParameter("@acc", MySqlDbType.Int32) { Value = accountId }
            };
            // LIMIT 1 returns a single id even when the account appears on several lines of the
            // same header.
            const string sql = "SELECT GL_RegItems_TBL_Id FROM gl_regitems_tbl WHERE GL_RegHead_Ref = @id AND GL_Accounts_Main_TBL_Id = @acc LIMIT 1";
            object result;
            if (transaction != null)
            {
                using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    cmd.Parameters.AddRange(parameters);
                    result = cmd.ExecuteScalar();
                }
            }
            else
                result = xClsDb.ExecuteScalar(sql, parameters);
            // A return value of 0 means the header has no line for that account.
            return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
        }

        public int PostFromLines(long regHeadRef, int regHeadType, string regHeadNotes, string regHeadStatus, int userId, int fiscalYearId,
            int? costCenterId, DateTime createdDate, IEnumerable<RegPostingLine> lines, MySqlTransaction transaction,
            int? currencyId = null, int? baseCurrencyId = null, decimal? exchangeRate = null, DateTime? rateDate = null,
            string rateType = null, long? exchangeRateID = null, string rateSource = null, bool isFxRevaluation = false,
            string sourceDocType = null, long? sourceDocId = null)
        {
            // All arguments are forwarded to the overload that takes an extra boolean after lines,
            // passed as false here.
            return PostFromLines(regHeadRef, regHeadType, regHeadNotes, regHeadStatus, userId, fiscalYearId, costCenterId, createdDate,
                lines, false, transaction, currencyId, baseCurrencyId, exchangeRate, rateDate, rateType, exchangeRateID, rateSource,
                isFxRevaluation, sourceDocType, sourceDocId);
        }

    }
}
