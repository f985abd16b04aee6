/*
 * Manages lease contracts through draft, approval and interest posting, and keeps each contract's
 * inputs and derived figures as JSON in lease_parameters_json. SaveLeaseContract,
 * ApproveLeaseContract, PostMonthlyInterest and GetLeaseScheduleTable each call
 * Ifrs16LeaseEngine.ComputeSchedule, and all but the save rebuild its parameters from that JSON.
 * Saving writes a status-0 row. Approval requires status 0, creates the asset and journal entry
 * for non-exempt leases plus the payment rows, then sets status 1. Interest posting requires
 * status 1 or more and records each posted period in the JSON. Write methods run inside
 * DatabaseAccess.InTransaction and report outcomes through OperationResult.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalveDor.AppClasses.Leases
{
    /// <summary>
    /// محرك عقود الإيجار حسب IFRS 16.
    /// يتفاعل مع جداول: lease_contracts, lease_schedule, fixed_assets.
    /// </summary>
    public sealed class LeaseService
    {
        public const string ActivityCodeLease      = "LEASE";
        /// <summary>
        /// Audit action codes passed to AuditTrailService.Log. The save, approval and
        /// interest-posting methods each log under their own code, keyed by the contract id as a
        /// string.
        /// </summary>
        public const string AuditActionLeaseSaved   = "LEASE_CONTRACT_SAVED";
        public const string AuditActionLeaseApproved= "LEASE_CONTRACT_APPROVED";
        public const string AuditActionLeaseInterestPosted= "LEASE_INTEREST_POSTED";
        public const string AuditActionLeaseTerminated= "LEASE_CONTRACT_TERMINATED";

        /// <summary>
        /// Single DatabaseAccess instance used for the read queries (GetData) and for the write
        /// methods' transactions (InTransaction). The private resolvers instead receive the
        /// connection and transaction, so their lookups run inside the caller's transaction.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Result object returned by every write method. Success starts false, so the early
        /// validation returns only need to set Message. Caught exceptions also produce Success =
        /// false, with the exception text appended to an Arabic prefix.
        /// </summary>
        public sealed class OperationResult
        {
            public Boolean Success   { get; set; }
            public String  Message   { get; set; }
            public Int32   ContractId{ get; set; }
            public String  ContractNo{ get; set; }
            /// <summary>
            /// The asset and journal-entry fields keep their defaults unless approval fills them;
            /// PostMonthlyInterest fills only RegHeadId and RegHeadCode.
            /// </summary>
            public Int32   AssetId   { get; set; }
            public String  AssetCode { get; set; }
            public Int32   RegHeadId { get; set; }
            public String  RegHeadCode{ get; set; }
        }

        // ── جلب جميع العقود مع ملخص البارامترات ────────────────
        public DataTable GetLeaseContracts(String statusFilter = null, String search = null)
        {
            // Returns the contract list, newest start date first, with lessor and cost-center
            // names joined in and extra columns unpacked from the JSON parameters. The SQL is
            // built from fragments: the fixed SELECT, a WHERE 1 = 1 anchor so each optional filter
            // can be appended as an AND clause, and the filters themselves.
            DataTable dt = new DataTable();
            List<String> parts = new List<String>
            {
                @"SELECT lc.id, lc.contract_no, lc.title, lc.start_date, lc.end_date,
                         lc.total_payments,
                         lc.status, lc.recognized_at, lc.terminated_at, lc.notes,
                         lc.lease_parameters_json,
                         lc.lessor_account_id, a_lessor.name AS lessor_name,
                         lc.cost_center_id, cc.name AS cost_center_name
                  FROM lease_contracts lc
                  LEFT JOIN accounts     a_lessor ON a_lessor.id = lc.lessor_account_id
                  LEFT JOIN cost_centers cc       ON cc.id       = lc.cost_center_id",
                " WHERE 1 = 1"
            };
            // Parameters are collected alongside the SQL fragments, so only placeholders actually
            // present in the query get a value.
            List<MySqlParameter> filterParams = new List<MySqlParameter>();

            Int32 st;
            // The status filter is applied only when it parses as an integer. Null, blank, the
            // literal ALL, or any non-numeric text leaves all statuses in the result; for example
            // "1" adds lc.status = 1, while "ALL" adds nothing.
            if (!String.IsNullOrWhiteSpace(statusFilter) && statusFilter != "ALL" && Int32.TryParse(statusFilter, out st))
            {
                parts.Add(" AND lc.status = @status");
                filterParams.Add(new MySqlParameter("@status", MySqlDbType.Byte) { Value = (Byte)st });
            }
            if (!String.IsNullOrWhiteSpace(search))
            {
                parts.Add(" AND (lc.contract_no LIKE @q OR lc.title LIKE @q)");
                // Search text is trimmed and wrapped in wildcards, so "  LSC-2 " becomes %LSC-2%
                // and matches that text anywhere in the contract number or title. The value
                // travels as a parameter, not as SQL text.
                filterParams.Add(new MySqlParameter("@q", MySqlDbType.VarChar) { Value = "%" + search.Trim() + "%" });
            }

            String inner = " " + String.Join(" ", parts);
            // The assembled query is wrapped as the derived table t, so the ORDER BY is applied
            // once over the filtered result, whatever filters were appended.
            _db.GetData("SELECT * FROM (" + inner + ") t ORDER BY t.start_date DESC", filterParams.ToArray(), dt);

            // أضف أعمدة محسوبة من بارامترات JSON
            dt.Columns.Add("lease_term_months",  typeof(Int32));
            dt.Columns.Add("periodic_payment",   typeof(Decimal));
            dt.Columns.Add("initial_liability",  typeof(Decimal));
            dt.Columns.Add("initial_rou_cost",   typeof(Decimal));
            dt.Columns.Add("fixed_asset_id",     typeof(Int32));
            dt.Columns.Add("is_exempt",          typeof(Boolean));
            dt.Columns.Add("status_label",       typeof(String));

            // Fills the computed columns row by row from lease_parameters_json, with missing JSON
            // keys becoming 0 or false through GetValueOrDefault. Rows with empty JSON keep DBNull
            // in every computed column. A parse or conversion error stops filling that row where
            // it occurred, and the exception is discarded.
            foreach (DataRow row in dt.Rows)
            {
                String jsonStr = Convert.ToString(row["lease_parameters_json"], CultureInfo.InvariantCulture);
                if (!String.IsNullOrWhiteSpace(jsonStr))
                {
                    try
                    {
                        JObject p = JObject.Parse(jsonStr);
                        row["lease_term_months"] = p.Value<Int32?>("lease_term_months").GetValueOrDefault();
                        row["periodic_payment"]  = p.Value<Decimal?>("periodic_payment").GetValueOrDefault();
                        row["initial_liability"] = p.Value<Decimal?>("initial_liability").GetValueOrDefault();
                        row["initial_rou_cost"]  = p.Value<Decimal?>("initial_rou_cost").GetValueOrDefault();
                        row["fixed_asset_id"]    = p.Value<Int32?>("fixed_asset_id").GetValueOrDefault();
                        Boolean exempt = p.Value<Boolean?>("is_exempt").GetValueOrDefault();
                        row["is_exempt"]  = exempt;
                        // status_label is set only here, so it reflects the exemption flag, not
                        // lc.status. Exempt contracts get the Arabic label for exemption and all
                        // others get IFRS 16.
                        row["status_label"] = exempt ? "إعفاء" : "IFRS 16";
                    }
                    catch { }
                }
            }
            return dt;
        }

        // ── جلب عقد واحد ───────────────────────────────────────
        public DataRow GetLeaseContractById(Int32 contractId)
        {
            // Loads one contract with its lessor account's name, id and code and the cost center
            // name. lc.* already includes cost_center_id, which is selected again alongside the
            // joined names.
            DataTable dt = new DataTable();
            _db.GetData(
                @"SELECT lc.*, a.name AS account_name, a.id AS account_id_ref, a.code AS account_code, cc.name AS cost_center_name, lc.cost_center_id
                  FROM lease_contracts lc
                  LEFT JOIN accounts a ON a.id = lc.lessor_account_id
                  LEFT JOIN cost_centers cc ON cc.id = lc.cost_center_id
                  WHERE lc.id = @cid LIMIT 1",
                new[] { new MySqlParameter("@cid", MySqlDbType.Int32) { Value = contractId } }, dt);
            // Returns null when no row has that id; GetLeaseScheduleTable treats null as an empty
            // result. The returned row belongs to the local DataTable.
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        // ── حل حساب حق الاستخدام (الأصل) ─────────────────────
        private static Int32 ResolveRouAccount(
            MySqlConnection cn, MySqlTransaction txn, Int32 groupId)
        {
            // Resolves the right-of-use asset account in three steps. First, a positive groupId is
            // looked up as a posting_accounts id; approval passes the contract's stored
            // asset_class_id here. A row with a positive account_id is returned, while a missing
            // row, NULL or zero falls through to the next step.
            if (groupId > 0)
            {
                using (MySqlCommand cmdG = new MySqlCommand(
                    "SELECT account_id FROM posting_accounts WHERE id = @gid LIMIT 1", cn, txn))
                {
                    cmdG.Parameters.Add(new MySqlParameter("@gid", MySqlDbType.Int32) { Value = groupId });
                    Object resG = cmdG.ExecuteScalar();
                    if (resG != null && resG != DBNull.Value && Convert.ToInt32(resG) > 0)
                        return Convert.ToInt32(resG);
                }
            }
            // Second step: the first posting_accounts row of account_type 267 whose account_id is
            // not also listed under account_type 266. Any non-NULL value returned here is used as
            // is.
            using (MySqlCommand cmd = new MySqlCommand(
                @"SELECT account_id FROM posting_accounts WHERE account_type = 267 AND account_id NOT IN 
                  (SELECT account_id FROM posting_accounts WHERE account_type = 266) LIMIT 1", cn, txn))
            {
                Object res = cmd.ExecuteScalar();
                if (res != null && res != DBNull.Value) return Convert.ToInt32(res);
            }
            // Last step: any active account with type_id 5. If all three steps find nothing, the
            // exception leaves the InTransaction delegate and ApproveLeaseContract's catch turns
            // it into a failed result.
            using (MySqlCommand cmd = new MySqlCommand(
                @"SELECT id FROM accounts WHERE type_id = 5 AND is_active = 1 LIMIT 1", cn, txn))
            {
                Object res = cmd.ExecuteScalar();
                if (res != null && res != DBNull.Value) return Convert.ToInt32(res);
            }
            throw new InvalidOperationException("لا يمكن العثور على حساب تحليلي مناسب.");
        }

        // ── حل حساب الربح/الخسارة غير المحققة ────────────────
        private static Int32 ResolveUnrealizedPL(MySqlConnection cn, MySqlTransaction txn, Int32 groupId)
        {
            // Uses the same group lookup as ResolveRouAccount: a positive groupId is read from
            // posting_accounts, and a positive account_id is returned directly.
            if (groupId > 0)
            {
                using (MySqlCommand cmdG = new MySqlCommand(
                    "SELECT account_id FROM posting_accounts WHERE id = @gid LIMIT 1", cn, txn))
                {
                    cmdG.Parameters.Add(new MySqlParameter("@gid", MySqlDbType.Int32) { Value = groupId });
                    Object resG = cmdG.ExecuteScalar();
                    if (resG != null && resG != DBNull.Value && Convert.ToInt32(resG) > 0)
                        return Convert.ToInt32(resG);
                }
            }
            // The fallbacks run in order: the first active account whose code starts with 2985,
            // then the first active account with type_id 6. If neither exists, the method throws
            // instead of returning a default.
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT id FROM accounts WHERE code LIKE '2985%' AND is_active = 1 LIMIT 1", cn, txn))
            { Object r = cmd.ExecuteScalar(); if (r != null && r != DBNull.Value) return Convert.ToInt32(r); }
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT id FROM accounts WHERE type_id = 6 AND is_active = 1 LIMIT 1", cn, txn))
            { Object r = cmd.ExecuteScalar(); if (r != null && r != DBNull.Value) return Convert.ToInt32(r); }
            throw new InvalidOperationException("لا يمكن العثور على حساب الربح/الخسارة غير المحققة.");
        }

        // ── حل حساب دائني الإيجار حسب مدة العقد (قصيرة أو طويلة) ──
        private static Int32 ResolveLeasePayableAccount(
            MySqlConnection cn, MySqlTransaction txn, PostingAccountSettingsService svc,
            Int32 leaseTermMonths, Int32 fallback)
        {
            // Chooses the payable account by lease length when a settings service is given. Terms
            // of 12 months or less use the short-term key and account type 90, and longer terms
            // use the long-term key and type 267; for example 12 months counts as short and 13 as
            // long. A positive id from ResolveAccount is returned.
            if (svc != null)
            {
                String key  = leaseTermMonths <= 12
                    ? PostingAccountSettingsService.KeyLeasePayableShort
                    : PostingAccountSettingsService.KeyLeasePayableLong;
                String name = leaseTermMonths <= 12
                    ? "دائنو الإيجار - قصيرة الأجل"
                    : "دائنو الإيجار - طويلة الأجل";
                Int32 accountType = leaseTermMonths <= 12 ? 90 : 267;
                Int32 configuredId = svc.ResolveAccount(key, accountType, name);
                if (configuredId > 0) return configuredId;
            }
            // When the service is absent or returns no positive id, the first active account of
            // account_type 90 is used for every term length, so long leases can also resolve to
            // this account.
            using (MySqlCommand cmd = new MySqlCommand(
                @"SELECT id FROM accounts
                  WHERE account_type = 90 AND is_active = 1 LIMIT 1", cn, txn))
            { Object r = cmd.ExecuteScalar(); if (r != null && r != DBNull.Value && Convert.ToInt32(r) > 0) return Convert.ToInt32(r); }
            // The final fallback is the caller's value. Both callers pass the contract's lessor
            // account, so this method has no error path of its own for a missing account.
            return fallback;
        }

        // ── حل حساب الالتزامات ───────────────────────────────
        private static Int32 ResolveLeaseLiabilityAccount(
            MySqlConnection cn, MySqlTransaction txn, PostingAccountSettingsService svc, Int32 groupId)
        {
            // Resolution order: the posting_accounts row for a positive groupId, then the
            // configured long-term lease-liability key with account type 441, then the first
            // active account of that type. The settings step is skipped when svc is null.
            if (groupId > 0)
            {
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT account_id FROM posting_accounts WHERE id = @gid LIMIT 1", cn, txn))
                {
                    cmd.Parameters.Add(new MySqlParameter("@gid", MySqlDbType.Int32) { Value = groupId });
                    Object res = cmd.ExecuteScalar();
                    if (res != null && res != DBNull.Value && Convert.ToInt32(res) > 0)
                        return Convert.ToInt32(res);
                }
            }
            if (svc != null)
            {
                Int32 cfgId = svc.ResolveAccount(
                    PostingAccountSettingsService.KeyLeaseLiabilityLong, 441, "التزامات الإيجار - طويلة الاجل");
                if (cfgId > 0) return cfgId;
            }
            using (MySqlCommand cmd = new MySqlCommand(
                @"SELECT id FROM accounts WHERE account_type = 441 AND is_active = 1 LIMIT 1", cn, txn))
            { Object r = cmd.ExecuteScalar(); if (r != null && r != DBNull.Value) return Convert.ToInt32(r); }
            // This resolver takes no fallback parameter, unlike the payable and finance resolvers,
            // so an unresolved liability account stops the approval with this exception.
            throw new InvalidOperationException("لا يمكن العثور على حساب التزامات الإيجار.");
        }

        // ── حل حساب رسوم التمويل الدائنة ─────────────────────
        private static Int32 ResolveFinanceCreditAccount(
            MySqlConnection cn, MySqlTransaction txn, PostingAccountSettingsService svc, Int32 fallback)
        {
            // Used only for the initial-direct-costs credit line. It tries the configured
            // finance-credit key with account type 724, then the first active account of type 724
            // with a positive id, then the fallback. Approval passes the resolved payable account
            // as the fallback.
            if (svc != null)
            {
                Int32 configuredId = svc.ResolveAccount(
                    PostingAccountSettingsService.KeyLeaseFinanceCredit,
                    724, "مصاريف تمويلية (التزام الإيجار)");
                if (configuredId > 0) return configuredId;
            }
            using (MySqlCommand cmd = new MySqlCommand(
                @"SELECT id FROM accounts
                  WHERE account_type = 724 AND is_active = 1 LIMIT 1", cn, txn))
            { Object r = cmd.ExecuteScalar(); if (r != null && r != DBNull.Value && Convert.ToInt32(r) > 0) return Convert.ToInt32(r); }
            return fallback;
        }

        // ── حل حساب التزام الاستعادة ─────────────────────────
        private static Int32 ResolveRestorationAccount(
            MySqlConnection cn, MySqlTransaction txn, Int32 fallback)
        {
            // Has no settings step: it takes the first active account whose code starts with 230,
            // and otherwise returns the fallback. Approval passes the resolved payable account as
            // the fallback.
            using (MySqlCommand cmd = new MySqlCommand(
                @"SELECT id FROM accounts WHERE code LIKE '230%' AND is_active = 1 LIMIT 1", cn, txn))
            {
                Object res = cmd.ExecuteScalar();
                if (res != null && res != DBNull.Value && Convert.ToInt32(res) > 0) return Convert.ToInt32(res);
            }
            return fallback;
        }

        // ── إضافة سطر إلى تفاصيل القيد ───────────────────────
        private static void TxnAddDetailRow(
            Regs reg, Int32 accountId, Decimal debit, Decimal credit,
            String note, Int32 lineOrder, Int32 costCenterId)
        {
            // Appends one journal line to reg.Dt_Details. The table must already have its columns,
            // which is why both callers run InitializeDetailsTable before the first call. Each
            // call in this class passes zero on either the debit or the credit side.
            DataRow dr = reg.Dt_Details.NewRow();
            dr["account_id"]     = accountId;
            dr["debit"]          = debit;
            dr["credit"]         = credit;
            dr["notes"]          = note;
            // Every line gets the currency IQD and an empty reference, whatever the contract.
            dr["currency"]       = "IQD";
            dr["line_order"]     = lineOrder;
            dr["reference"]      = String.Empty;
            // Non-positive cost center ids are stored as 0. Callers pass ccid.GetValueOrDefault(),
            // so a contract without a cost center also yields 0 here.
            dr["cost_center_id"] = costCenterId > 0 ? costCenterId : 0;
            reg.Dt_Details.Rows.Add(dr);
        }

        // ── إضافة أو تحديث عقد الإيجار ───────────────────────
        public OperationResult SaveLeaseContract(
            Int32 contractId, String title, Int32 lessorAccountId,
            Int32 assetClassId, Int32 costCenterId,
            Ifrs16LeaseEngine.LeaseParameters p, String notes, Int32 userId)
        {
            // Creates a new contract when contractId is 0 or less, and otherwise updates an
            // existing status-0 contract. Validation failures return here with Success false and a
            // message, before any database work. ContractId is preset so an update result reports
            // the id it targeted.
            OperationResult res = new OperationResult { ContractId = contractId };

            if (String.IsNullOrWhiteSpace(title))
                { res.Message = "يرجى إدخال عنوان العقد."; return res; }
            if (lessorAccountId <= 0)
                { res.Message = "يرجى اختيار جهة الإيجار."; return res; }
            // A null parameter object is rejected together with a non-positive term, so p is
            // non-null from here on.
            if (p == null || p.LeaseTermMonths <= 0)
                { res.Message = "يرجى إدخال مدة الإيجار بالأشهر."; return res; }
            // Only the three add-on amounts are checked for sign here; the payment amount and
            // discount rates go to the engine as given.
            if (p.InitialDirectCosts < 0 || p.LeaseIncentives < 0 || p.RestorationObligation < 0)
                { res.Message = "لا يمكن أن تكون التكاليف أو الحوافز سالبة."; return res; }

            try
            {
                // The schedule is computed before the transaction opens. Its totals are stored
                // both in dedicated columns and in the JSON, so the list query can show them
                // without recomputing.
                Ifrs16LeaseEngine.LeaseScheduleResult schedule = Ifrs16LeaseEngine.ComputeSchedule(p);

                // التحقق من أن إجمالي الالتزام + مصاريف - حوافز ≥ صفر
                if (!p.IsExempt && (schedule.InitialLiability
                    + p.InitialDirectCosts + p.RestorationObligation
                    - p.LeaseIncentives) < Decimal.Zero)
                {
                    // Reached for a non-exempt lease when liability plus direct costs plus
                    // restoration minus incentives is negative. For example, 1,000 + 50 + 0 −
                    // 1,200 = −150 is rejected. Exempt leases skip this check.
                    res.Message = "إجمالي التكاليف المبدئية (التزام الإيجار + تكاليف مباشرة + استعادة) لا يمكن أن يكون سالباً.";
                    return res;
                }

                // بناء بارامترات JSON
                JObject jo = new JObject
                {
                    ["standard"]                         = "IFRS16",
                    ["lease_term_months"]                = p.LeaseTermMonths,
                    ["payment_frequency_months"]         = p.PaymentFrequencyMonths,
                    ["periodic_payment"]                 = p.PeriodicPayment,
                    ["annual_discount_rate_pct"]         = p.AnnualDiscountRatePercent,
                    ["periodic_discount_rate_pct"]       = p.PeriodicDiscountRatePercent,
                    ["is_advance"]                       = p.IsAdvance,
                    ["initial_direct_costs"]             = p.InitialDirectCosts,
                    ["lease_incentives"]                 = p.LeaseIncentives,
                    ["restoration_obligation"]           = p.RestorationObligation,
                    ["initial_liability"]                = schedule.InitialLiability,
                    ["initial_rou_cost"]                 = schedule.InitialRouCost,
                    ["monthly_depreciation"]             = schedule.MonthlyDepreciation,
                    ["total_interest"]                   = schedule.TotalInterest,
                    ["total_payments"]                   = schedule.TotalPayments,
                    ["is_exempt"]                        = p.IsExempt,
                    ["exemption_reason"]                 = p.ExemptionReason
                };
                // asset_class_id is stored as JSON null when it is not positive. Approval reads it
                // back with GetValueOrDefault, so null becomes 0 and the resolvers skip their
                // group lookup.
                jo["asset_class_id"] = assetClassId > 0 ? (Int32?)assetClassId : null;

                // The end date is the day before the term's anniversary: a lease starting on the
                // 15th with a 12-month term ends on the 14th of the same month one year later.
                // AddMonths clamps to the end of shorter months, so a start on the 31st with a
                // one-month term can end on the 27th.
                DateTime endDate = p.StartDate.AddMonths(p.LeaseTermMonths).AddDays(-1);

                // حفظ/تحديث العقد — في معاملة ذرية واحدة
                _db.InTransaction(delegate(MySqlConnection cn, MySqlTransaction txn)
                {
                    // Everything below runs inside one InTransaction delegate, so the insert or
                    // update and the audit entry are written together. Any exception leaves the
                    // delegate and reaches the catch at the end of the method.
                    if (contractId <= 0)
                    {
                        // ── INSERT
                        String contractNo = "LSC-" + p.StartDate.Year.ToString() + "-TEMP";
                        // The contract number is the current row count plus one, zero-padded to
                        // four digits and prefixed with the start year. For example, with 41
                        // existing rows and a start in year Y it becomes LSC-Y-0042. The TEMP
                        // value is always overwritten, and a NULL count falls back to sequence 1.
                        using (MySqlCommand seqCmd = new MySqlCommand(
                            "SELECT COUNT(*) FROM lease_contracts", cn, txn))
                        {
                            Object seqRes = seqCmd.ExecuteScalar();
                            Int32 count = 1;
                            if (seqRes != null && seqRes != DBNull.Value)
                                count = Convert.ToInt32(seqRes) + 1;
                            contractNo = String.Format("LSC-{0}-{1:D4}", p.StartDate.Year, count);
                        }

                        // New contracts are inserted with status 0, the only status
                        // ApproveLeaseContract accepts, and with lease_type FINANCE.
                        // LAST_INSERT_ID in the same command returns the new id through
                        // ExecuteScalar.
                        const String sql = @"
                            INSERT INTO lease_contracts
                                (contract_no, lease_type, title, lessor_account_id, cost_center_id,
                                 start_date, recognized_at, end_date, total_payments, initial_liability,
                                 lease_parameters_json, status, notes, created_by, created_at)
                            VALUES
                                (@cno,@ltp,@ttl,@lac,@ccid,@sdt,@rdt,@etdt,@tp,@il,@lpj,0,@lnt,@uid,NOW());
                            SELECT LAST_INSERT_ID();";
                        using (MySqlCommand cmd = new MySqlCommand(sql, cn, txn))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@cno",  MySqlDbType.VarChar)  { Value = contractNo });
                            cmd.Parameters.Add(new MySqlParameter("@ltp",  MySqlDbType.VarChar)  { Value = "FINANCE" });
                            cmd.Parameters.Add(new MySqlParameter("@ttl",  MySqlDbType.VarChar)  { Value = title.Trim() });
                            cmd.Parameters.Add(new MySqlParameter("@lac",  MySqlDbType.Int32)    { Value = lessorAccountId });
                            cmd.Parameters.Add(new MySqlParameter("@ccid", MySqlDbType.Int32)    { Value = costCenterId > 0 ? (Object)costCenterId : DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@sdt",  MySqlDbType.Date)     { Value = p.StartDate.Date });
                            // While the contract has status 0, recognized_at holds the start date;
                            // approval overwrites it with NOW().
                            cmd.Parameters.Add(new MySqlParameter("@rdt",  MySqlDbType.Date)     { Value = p.StartDate.Date });
                            cmd.Parameters.Add(new MySqlParameter("@etdt", MySqlDbType.Date)     { Value = endDate.Date });
                            cmd.Parameters.Add(new MySqlParameter("@tp",   MySqlDbType.Decimal)  { Value = schedule.TotalPayments });
                            cmd.Parameters.Add(new MySqlParameter("@il",   MySqlDbType.Decimal)  { Value = schedule.InitialLiability });
                            cmd.Parameters.Add(new MySqlParameter("@lpj",  MySqlDbType.JSON)     { Value = jo.ToString(Formatting.None) });
                            cmd.Parameters.Add(new MySqlParameter("@lnt",  MySqlDbType.VarChar)  { Value = (Object)notes ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@uid",  MySqlDbType.Int32)    { Value = userId });
                            // The id returned by LAST_INSERT_ID replaces the non-positive id the
                            // caller passed.
                            res.ContractId = Convert.ToInt32(cmd.ExecuteScalar());
                            res.ContractNo = contractNo;
                        }
                    }
                    else
                    {
                        // ── UPDATE
                        const String sql = @"UPDATE lease_contracts
                            SET title=@ttl, lessor_account_id=@lac, cost_center_id=@ccid,
                                start_date=@sdt, recognized_at=@rdt,
                                end_date=@etdt, total_payments=@tp, initial_liability=@il,
                                lease_parameters_json=@lpj, notes=@lnt
                            WHERE id = @cid AND status = 0";
                        // The WHERE clause limits edits to status 0, so contracts with any other
                        // status cannot be changed through this method. contract_no and lease_type
                        // are never updated.
                        using (MySqlCommand cmd = new MySqlCommand(sql, cn, txn))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@ttl",  MySqlDbType.VarChar)  { Value = title.Trim() });
                            cmd.Parameters.Add(new MySqlParameter("@lac",  MySqlDbType.Int32)    { Value = lessorAccountId });
                            cmd.Parameters.Add(new MySqlParameter("@ccid", MySqlDbType.Int32)    { Value = costCenterId > 0 ? (Object)costCenterId : DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@sdt",  MySqlDbType.Date)     { Value = p.StartDate.Date });
                            cmd.Parameters.Add(new MySqlParameter("@rdt",  MySqlDbType.Date)     { Value = p.StartDate.Date });
                            cmd.Parameters.Add(new MySqlParameter("@etdt", MySqlDbType.Date)     { Value = endDate.Date });
                            cmd.Parameters.Add(new MySqlParameter("@tp",   MySqlDbType.Decimal)  { Value = schedule.TotalPayments });
                            cmd.Parameters.Add(new MySqlParameter("@il",   MySqlDbType.Decimal)  { Value = schedule.InitialLiability });
                            cmd.Parameters.Add(new MySqlParameter("@lpj",  MySqlDbType.JSON)     { Value = jo.ToString(Formatting.None) });
                            cmd.Parameters.Add(new MySqlParameter("@lnt",  MySqlDbType.VarChar)  { Value = (Object)notes ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@cid",  MySqlDbType.Int32)    { Value = contractId });
                            // Zero affected rows means no draft (status 0) contract has this id.
                            // Throwing leaves the delegate before the audit entry is written.
                            if (cmd.ExecuteNonQuery() == 0)
                                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("العقد غير موجود أو لا يمكن تعديله."));
                        }
                    }

                    // The audit entry uses the same connection and transaction as the contract
                    // row, and it records the cost center only when that id is positive.
                    new AuditTrailService(cn, txn).Log(
                        AuditActionLeaseSaved, Regs.RegTablesForAudit, res.ContractId.ToString(),
                        String.Format("حفظ عقد الإيجار {0} — المدة {1} شهر — الالتزام الأولي {2:N2}",
                            res.ContractNo, p.LeaseTermMonths, schedule.InitialLiability),
                        userId, null, costCenterId > 0 ? (Int32?)costCenterId : null);
                });

                res.Success = true;
                res.Message = "تم حفظ عقد الإيجار بنجاح.";
            }
            catch (Exception ex)
            {
                // User-facing and unexpected exceptions both end here: Success is false and the
                // message is the Arabic prefix followed by the exception text.
                res.Success = false;
                res.Message = "خطأ في حفظ عقد الإيجار: " + ex.Message;
            }
            return res;
        }

        // ── اعتماد عقد الإيجار ──────────────────────────────
        // ينشئ أصل حق الاستخدام والقيد المحاسبي الأولي وجدول الدفعات
        public OperationResult ApproveLeaseContract(Int32 contractId, Int32 userId)
        {
            // Turns a status-0 contract into a recognised lease in one transaction. It re-reads
            // the contract and recomputes the schedule from the stored JSON. For non-exempt leases
            // it creates the right-of-use asset and journal entry, and it then rebuilds the
            // schedule rows and marks the contract approved.
            OperationResult res = new OperationResult { ContractId = contractId };
            if (contractId <= 0)
                { res.Message = "يرجى اختيار عقد صالح."; return res; }

            try
            {
                // The contract is read again inside the transaction, so the status check and JSON
                // come from the same transaction as the update at the end.
                _db.InTransaction(delegate(MySqlConnection cn, MySqlTransaction txn)
                {
                    DataRow row = null;
                    using (MySqlCommand cmd = new MySqlCommand(
                        @"SELECT id, contract_no, title, lessor_account_id,
                                 start_date, lease_parameters_json,
                                 status, cost_center_id
                          FROM lease_contracts
                          WHERE id = @cid", cn, txn))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@cid", MySqlDbType.Int32) { Value = contractId });
                        using (MySqlDataReader rdr = cmd.ExecuteReader())
                        {
                            DataTable dt = new DataTable(); dt.Load(rdr);
                            if (dt.Rows.Count == 0)
                                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("العقد غير موجود."));
                            row = dt.Rows[0];
                        }
                    }

                    // Only status 0 is accepted, so a second approval of the same contract is
                    // rejected before any asset or entry is created.
                    if (Convert.ToInt32(row["status"]) != 0)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                            "يمكن اعتماد العقود الجديدة فقط (الحالة الحالية ليست 'جديد')."));

                    String contractNo  = Convert.ToString(row["contract_no"]);
                    String title       = Convert.ToString(row["title"]);
                    Int32 lessorAccId  = Convert.ToInt32(row["lessor_account_id"]);
                    DateTime startDate = Convert.ToDateTime(row["start_date"]);
                    Int32? ccid        = row["cost_center_id"] == DBNull.Value ? (Int32?)null : Convert.ToInt32(row["cost_center_id"]);
                    String jsonStr     = Convert.ToString(row["lease_parameters_json"]);

                    // Empty JSON yields an empty object, and every parameter then takes the
                    // literal default given in the initializer below.
                    JObject jo = !String.IsNullOrWhiteSpace(jsonStr)
                        ? JObject.Parse(jsonStr) : new JObject();

                    // Parameters are rebuilt from the saved JSON, and any missing key falls back
                    // to the default given here. The start date comes from the start_date column,
                    // not from the JSON.
                    Ifrs16LeaseEngine.LeaseParameters p = new Ifrs16LeaseEngine.LeaseParameters
                    {
                        LeaseTermMonths               = jo.Value<Int32?>("lease_term_months").GetValueOrDefault(36),
                        PaymentFrequencyMonths         = jo.Value<Int32?>("payment_frequency_months").GetValueOrDefault(1),
                        PeriodicPayment               = jo.Value<Decimal?>("periodic_payment").GetValueOrDefault(1000000m),
                        AnnualDiscountRatePercent      = jo.Value<Decimal?>("annual_discount_rate_pct").GetValueOrDefault(12m),
                        PeriodicDiscountRatePercent    = jo.Value<Decimal?>("periodic_discount_rate_pct").GetValueOrDefault(1m),
                        IsAdvance                      = jo.Value<Boolean?>("is_advance").GetValueOrDefault(false),
                        InitialDirectCosts            = jo.Value<Decimal?>("initial_direct_costs").GetValueOrDefault(0),
                        LeaseIncentives               = jo.Value<Decimal?>("lease_incentives").GetValueOrDefault(0),
                        RestorationObligation          = jo.Value<Decimal?>("restoration_obligation").GetValueOrDefault(0),
                        StartDate                     = startDate,
                        IsExempt                      = jo.Value<Boolean?>("is_exempt").GetValueOrDefault(false),
                        ExemptionReason               = jo.Value<String>("exemption_reason") ?? String.Empty
                    };

                    // The schedule is recomputed here instead of being read from the saved totals,
                    // so the asset cost and entry amounts come from this fresh computation.
                    Ifrs16LeaseEngine.LeaseScheduleResult schedule = Ifrs16LeaseEngine.ComputeSchedule(p);

                    Int32 fixedAssetId = 0;
                    String assetCode   = String.Empty;
                    Int32 regHeadId    = 0;
                    String regHeadCode = String.Empty;

                    // Exempt leases skip the asset and the journal entry. fixedAssetId and
                    // regHeadId then stay 0 and are stored as JSON null below, while the schedule
                    // rows are still written.
                    if (!p.IsExempt)
                    {
                        PostingAccountSettingsService pas = new PostingAccountSettingsService();

                        // asset_class_id from the JSON is the group id the resolvers look up in
                        // posting_accounts; a value of 0 skips that first step.
                        Int32 assetClassId   = jo.Value<Int32?>("asset_class_id").GetValueOrDefault();
                        Int32 rouAccount     = ResolveRouAccount(cn, txn, assetClassId);
                        Int32 plAccount      = ResolveUnrealizedPL(cn, txn, assetClassId);
                        Int32 liabAccount    = ResolveLeaseLiabilityAccount(cn, txn, pas, assetClassId);
                        // All accounts are resolved before any insert is issued, so a resolver
                        // exception stops the approval before the asset row is written.
                        Int32 payableAccount = ResolveLeasePayableAccount(cn, txn, pas, p.LeaseTermMonths, lessorAccId);

                        // إنشاء أصل حق الاستخدام
                        String newAssetCode = "ROU-" + contractNo;
                        // The asset code is ROU- followed by the contract number, for example
                        // ROU-LSC-Y-0042. The purchase cost is the initial right-of-use cost, the
                        // useful life is the lease term in months, and depreciation starts on the
                        // lease start date.
                        using (MySqlCommand cmd = new MySqlCommand(
                            @"INSERT INTO fixed_assets
                                (asset_code, asset_name, asset_account_id, accumulated_account_id,
                                 expense_account_id, cost_center_id, purchase_date, purchase_cost,
                                 useful_life_months, depreciation_start_date, asset_class_id,
                                 supplier_account_id, notes, created_at)
                              VALUES
                                (@cno, @anm, @aac, @acc, @eac, @ccid, @pdt, @pcost,
                                 @ulm, @dsd, @acid, @sup, @lnt, NOW());
                              SELECT LAST_INSERT_ID();", cn, txn))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@cno",   MySqlDbType.VarChar) { Value = newAssetCode });
                            cmd.Parameters.Add(new MySqlParameter("@anm",   MySqlDbType.VarChar) { Value = "حق استخدام - " + title });
                            cmd.Parameters.Add(new MySqlParameter("@aac",   MySqlDbType.Int32)   { Value = rouAccount });
                            cmd.Parameters.Add(new MySqlParameter("@acc",   MySqlDbType.Int32)   { Value = plAccount });
                            cmd.Parameters.Add(new MySqlParameter("@eac",   MySqlDbType.Int32)   { Value = liabAccount });
                            cmd.Parameters.Add(new MySqlParameter("@ccid",  MySqlDbType.Int32)   { Value = (Object)ccid ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@pdt",   MySqlDbType.Date)    { Value = startDate.Date });
                            cmd.Parameters.Add(new MySqlParameter("@pcost", MySqlDbType.Decimal) { Value = schedule.InitialRouCost });
                            cmd.Parameters.Add(new MySqlParameter("@ulm",   MySqlDbType.Int32)   { Value = p.LeaseTermMonths });
                            cmd.Parameters.Add(new MySqlParameter("@dsd",   MySqlDbType.Date)    { Value = startDate.Date });
                            cmd.Parameters.Add(new MySqlParameter("@acid",  MySqlDbType.Int32)   { Value = assetClassId > 0 ? (Object)assetClassId : DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@sup",   MySqlDbType.Int32)   { Value = lessorAccId });
                            cmd.Parameters.Add(new MySqlParameter("@lnt",   MySqlDbType.VarChar) { Value = "أصل حق استخدام لعقد الإيجار " + contractNo });
                            // The new asset id comes from LAST_INSERT_ID in the same command; it
                            // is later linked to the journal entry and stored in the JSON.
                            fixedAssetId = Convert.ToInt32(cmd.ExecuteScalar());
                            assetCode    = newAssetCode;
                        }

                        // إنشاء القيد اليومي التلقائي
                        Int32 fiscalYr = new FiscalYear().EnsureOpenYearForDate(startDate.Date);
                        // The entry is dated at the lease start date, booked into the fiscal year
                        // that EnsureOpenYearForDate returns for that date, and created with
                        // approved status.
                        Regs regManual = new Regs();
                        regManual.RegHeadType         = 6;
                        regManual.CreatedDate         = startDate.Date;
                        regManual.FiscalYearID        = fiscalYr;
                        regManual.UserID              = userId;
                        regManual.RegHeadStatus       = Regs.RegHeadStatus_Approved;
                        regManual.RegHeadNotes        = "قيد تلقائي - عقد إيجار " + contractNo + " (IFRS 16)";
                        regManual.InitializeDetailsTable();

                        // Lines are numbered in insertion order starting at 1, and an optional
                        // line takes a number only when it is added.
                        int lineOrder = 1;
                        // Debits are the right-of-use cost plus any incentives; credits are the
                        // liability, direct costs and restoration obligation. The entry balances
                        // only when the engine's right-of-use cost equals liability + direct costs
                        // + restoration − incentives. For example, with 1,000, 50, 30 and 80, a
                        // cost of 1,000 gives 1,080 on each side.
                        TxnAddDetailRow(regManual, rouAccount,
                            schedule.InitialRouCost, Decimal.Zero,
                            "حق استخدام الأصل - " + contractNo, lineOrder++, ccid.GetValueOrDefault());
                        // The incentive line is debited to the payable account, the same account
                        // that the next line credits with the liability.
                        if (p.LeaseIncentives > Decimal.Zero)
                            TxnAddDetailRow(regManual, payableAccount,
                                p.LeaseIncentives, Decimal.Zero,
                                "حافز مدفوع مقدماً - " + contractNo, lineOrder++, ccid.GetValueOrDefault());
                        TxnAddDetailRow(regManual, payableAccount,
                            Decimal.Zero, schedule.InitialLiability,
                            "التزام إيجار - " + contractNo, lineOrder++, ccid.GetValueOrDefault());
                        if (p.InitialDirectCosts > Decimal.Zero)
                        {
                            // Direct costs are credited to the finance-credit account, which falls
                            // back to the payable account when nothing else resolves.
                            Int32 initCostAcc = ResolveFinanceCreditAccount(cn, txn, pas, payableAccount);
                            TxnAddDetailRow(regManual, initCostAcc,
                                Decimal.Zero, p.InitialDirectCosts,
                                "تكاليف مباشرة مقدماً - " + contractNo, lineOrder++, ccid.GetValueOrDefault());
                        }
                        if (p.RestorationObligation > Decimal.Zero)
                        {
                            // The restoration obligation goes to the payable account when no
                            // active account code starts with 230.
                            Int32 restAcc = ResolveRestorationAccount(cn, txn, payableAccount);
                            TxnAddDetailRow(regManual, restAcc,
                                Decimal.Zero, p.RestorationObligation,
                                "التزام استعادة - " + contractNo, lineOrder++, ccid.GetValueOrDefault());
                        }

                        // The entry is saved on this connection and transaction, and RegHeadID and
                        // RegHeadCode are read from the object after the save.
                        regManual.SaveManualRegInTransaction(false, cn, txn);
                        regHeadId = regManual.RegHeadID;
                        regHeadCode = regManual.RegHeadCode;

                        // Links the asset to its recognition entry. This update needs both ids, so
                        // it can only run after the entry is saved.
                        using (MySqlCommand cmd = new MySqlCommand(
                            @"UPDATE fixed_assets
                              SET posting_register_entry_id = @reh
                              WHERE id = @id", cn, txn))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@reh", MySqlDbType.Int32) { Value = regHeadId });
                            cmd.Parameters.Add(new MySqlParameter("@id",  MySqlDbType.Int32) { Value = fixedAssetId });
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // إنشاء جدول الدفعات
                    using (MySqlCommand cmd = new MySqlCommand(
                        "DELETE FROM lease_schedule WHERE lease_contract_id = @cid", cn, txn))
                    { cmd.Parameters.Add(new MySqlParameter("@cid", MySqlDbType.Int32) { Value = contractId }); cmd.ExecuteNonQuery(); }

                    // Existing schedule rows for the contract are deleted first, so the inserted
                    // set has exactly one row per engine line from this computation. Only the
                    // period number, label, due date and payment amount are stored;
                    // GetLeaseScheduleTable recomputes the other figures on demand.
                    foreach (Ifrs16LeaseEngine.LeaseScheduleLine line in schedule.Lines)
                    {
                        using (MySqlCommand cmd = new MySqlCommand(
                            @"INSERT INTO lease_schedule
                                (lease_contract_id, period_no, period_label, period_date, payment_amount)
                              VALUES
                                (@lcid, @pno, @plbl, @pdt, @pay)", cn, txn))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@lcid", MySqlDbType.Int32)   { Value = contractId });
                            cmd.Parameters.Add(new MySqlParameter("@pno", MySqlDbType.Int32)   { Value = line.PeriodNumber });
                            // The period label is the period number and the contract number joined
                            // by a hyphen, for example 3-LSC-Y-0042.
                            cmd.Parameters.Add(new MySqlParameter("@plbl", MySqlDbType.VarChar){ Value = String.Format("{0}-{1}", line.PeriodNumber, contractNo) });
                            cmd.Parameters.Add(new MySqlParameter("@pdt", MySqlDbType.Date)     { Value = line.DueDate.Date });
                            cmd.Parameters.Add(new MySqlParameter("@pay", MySqlDbType.Decimal)  { Value = line.PaymentAmount });
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // حفظ مراجع الأصل والقيد في بارامترات JSON
                    jo["fixed_asset_id"]            = fixedAssetId > 0 ? (Int32?)fixedAssetId : null;
                    // The created references go back into the same JSON object, with zero ids
                    // stored as null, so an exempt approval records nulls and empty codes.
                    jo["asset_code"]                = assetCode;
                    jo["posting_register_entry_id"] = regHeadId > 0 ? (Int32?)regHeadId : null;
                    jo["posting_register_entry_code"] = regHeadCode;

                    // تحديث حالة العقد
                    using (MySqlCommand cmd = new MySqlCommand(
                        @"UPDATE lease_contracts
                          SET status = 1, recognized_at = NOW(), approved_by = @uid,
                              lease_parameters_json = @lpj
                          WHERE id = @cid", cn, txn))
                    {
                        // The status-0 check at the top of the delegate guards this update. It
                        // also moves recognized_at from the start date to the approval time and
                        // replaces the JSON with the version that carries the new references.
                        cmd.Parameters.Add(new MySqlParameter("@uid", MySqlDbType.Int32)   { Value = userId });
                        cmd.Parameters.Add(new MySqlParameter("@lpj", MySqlDbType.JSON)   { Value = jo.ToString(Formatting.None) });
                        cmd.Parameters.Add(new MySqlParameter("@cid", MySqlDbType.Int32)   { Value = contractId });
                        cmd.ExecuteNonQuery();
                    }

                    // The audit text names the asset and entry codes when an asset was created,
                    // and otherwise marks the contract as exempt.
                    AuditTrailService audit = new AuditTrailService(cn, txn);
                    audit.Log(AuditActionLeaseApproved, Regs.RegTablesForAudit, contractId.ToString(),
                        "اعتماد عقد الإيجار " + contractNo
                        + (fixedAssetId > 0 ? " — أصل: " + assetCode + " — قيد تلقائي: " + regHeadCode : " (إعفاء)"),
                        userId, null, ccid);

                    // The result fields are filled inside the delegate, after every database step
                    // above has succeeded.
                    res.Success   = true;
                    res.ContractNo = contractNo;
                    res.AssetId    = fixedAssetId;
                    res.AssetCode  = assetCode;
                    res.RegHeadId  = regHeadId;
                    res.RegHeadCode= regHeadCode;
                    res.Message   = "تم اعتماد عقد الإيجار " + contractNo + " بنجاح"
                        + (fixedAssetId > 0 ? " — أصل: " + assetCode + " — قيد تلقائي: " + regHeadCode + "." : ".");
                });
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = "خطأ في اعتماد العقد: " + ex.Message;
            }
            return res;
        }

        // ── ترحيل فائدة شهرية ──────────────────────────────
        public OperationResult PostMonthlyInterest(Int32 contractId, Int32 periodNumber,
                                                   DateTime postingDate, Int32 userId)
        {
            // Posts the interest for one schedule period as an approved journal entry. It then
            // records the entry id for that period in the contract JSON, so a period with a stored
            // positive id cannot be posted again.
            OperationResult res = new OperationResult { ContractId = contractId };
            if (contractId <= 0 || periodNumber <= 0)
                { res.Message = "يرجى تحديد العقد والفترة."; return res; }

            try
            {
                _db.InTransaction(delegate(MySqlConnection cn, MySqlTransaction txn)
                {
                    DataRow row = null;
                    using (MySqlCommand cmd = new MySqlCommand(
                        @"SELECT id, contract_no, title, lessor_account_id,
                                 start_date, lease_parameters_json,
                                 status, cost_center_id
                          FROM lease_contracts
                          WHERE id = @cid", cn, txn))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@cid", MySqlDbType.Int32) { Value = contractId });
                        using (MySqlDataReader rdr = cmd.ExecuteReader())
                        {
                            DataTable dt = new DataTable(); dt.Load(rdr);
                            if (dt.Rows.Count == 0)
                                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("العقد غير موجود."));
                            row = dt.Rows[0];
                        }
                    }

                    // Any status below 1 means the contract has not been approved, and interest
                    // cannot be posted.
                    if (Convert.ToInt32(row["status"]) < 1)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("يجب اعتماد العقد قبل ترحيل الفوائد."));

                    String contractNo  = Convert.ToString(row["contract_no"]);
                    Int32  lessorAccId = Convert.ToInt32(row["lessor_account_id"]);
                    Int32? ccid        = row["cost_center_id"] == DBNull.Value ? (Int32?)null : Convert.ToInt32(row["cost_center_id"]);
                    String jsonStr     = Convert.ToString(row["lease_parameters_json"]);

                    JObject jo = !String.IsNullOrWhiteSpace(jsonStr) ? JObject.Parse(jsonStr) : new JObject();

                    // التحقق من عدم تكرار ترحيل نفس الفترة
                    JObject intFlags = jo["interest_posted"] as JObject ?? new JObject();
                    // interest_posted is a JSON object keyed by the period number as an
                    // invariant-culture string, with the entry id as the value. For example,
                    // period 3 posted as entry 57 is stored as "3": 57.
                    String perKey = periodNumber.ToString(CultureInfo.InvariantCulture);
                    if (intFlags[perKey] != null)
                    {
                        // A key blocks posting only when its value is a positive id; a stored 0
                        // lets the period be posted again.
                        Int32 prevReg = intFlags.Value<Int32?>(perKey).GetValueOrDefault();
                        if (prevReg > 0)
                            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(String.Format(
                                "تم ترحيل فائدة الفترة {0} مسبقاً (قيد رقم: {1}). لا يمكن الترحيل مرتين.",
                                periodNumber, intFlags.Value<Int32>(perKey))));
                    }

                    // منع الترحيل للعقود المُعفاة
                    if (jo.Value<Boolean?>("is_exempt").GetValueOrDefault())
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                            "لا يمكن ترحيل الفوائد على عقد معفى من IFRS 16."));

                    // Only the payment-related keys and the start date are set here; initial
                    // direct costs, incentives, restoration and the exemption flag are not. Exempt
                    // contracts were already rejected above.
                    Ifrs16LeaseEngine.LeaseParameters p = new Ifrs16LeaseEngine.LeaseParameters
                    {
                        LeaseTermMonths            = jo.Value<Int32?>("lease_term_months").GetValueOrDefault(36),
                        PaymentFrequencyMonths     = jo.Value<Int32?>("payment_frequency_months").GetValueOrDefault(1),
                        PeriodicPayment           = jo.Value<Decimal?>("periodic_payment").GetValueOrDefault(1000000m),
                        AnnualDiscountRatePercent  = jo.Value<Decimal?>("annual_discount_rate_pct").GetValueOrDefault(12m),
                        PeriodicDiscountRatePercent= jo.Value<Decimal?>("periodic_discount_rate_pct").GetValueOrDefault(1m),
                        IsAdvance                 = jo.Value<Boolean?>("is_advance").GetValueOrDefault(false),
                        StartDate                 = Convert.ToDateTime(row["start_date"])
                    };

                    Ifrs16LeaseEngine.LeaseScheduleResult schedule = Ifrs16LeaseEngine.ComputeSchedule(p);

                    // Periods are 1-based: a period number above the schedule's line count is
                    // rejected, and period 3 maps to Lines[2].
                    if (periodNumber > schedule.Lines.Count)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(String.Format(
                            "رقم الفترة {0} أكبر من الفترات المجدولة ({1}).",
                            periodNumber, schedule.Lines.Count)));

                    Ifrs16LeaseEngine.LeaseScheduleLine line = schedule.Lines[periodNumber - 1];
                    // A period with no positive interest ends the delegate early with Success true
                    // and an informational message. No entry is created and no flag is stored, so
                    // the same period can be requested again later.
                    if (line.InterestExpense <= Decimal.Zero)
                    {
                        res.Success = true;
                        res.Message = String.Format("لا توجد فائدة مستحقة للفترة {0}.", periodNumber);
                        return;
                    }

                    // The debit account comes from the lease-interest setting through
                    // ResolveRequiredAccount. The credit side reuses the term-based payable
                    // resolution from approval with the same arguments.
                    PostingAccountSettingsService pas = new PostingAccountSettingsService();
                    Int32 interestExpAccount = pas.ResolveRequiredAccount(
                        PostingAccountSettingsService.KeyLeaseInterestDebit, "فوائد عقود الإيجار",
                        414, "مصاريف الفوائد / القروض", true);
                    Int32 payableAccount = ResolveLeasePayableAccount(cn, txn, pas, p.LeaseTermMonths, lessorAccId);

                    // إنشاء قيد الفائدة
                    Int32 fiscalYr = new FiscalYear().EnsureOpenYearForDate(postingDate.Date);
                    // The entry is dated at postingDate, not at the schedule due date, and uses
                    // the fiscal year that EnsureOpenYearForDate returns for that date.
                    Regs regManual = new Regs();
                    regManual.RegHeadType         = 6;
                    regManual.CreatedDate         = postingDate.Date;
                    regManual.FiscalYearID        = fiscalYr;
                    regManual.UserID              = userId;
                    regManual.RegHeadStatus       = Regs.RegHeadStatus_Approved;
                    regManual.RegHeadNotes        = String.Format(
                        "قيد تلقائي - فائدة عقد إيجار {0} الفترة {1} بمبلغ {2:N2}",
                        contractNo, periodNumber, line.InterestExpense);
                    regManual.InitializeDetailsTable();

                    int lineOrder = 1;
                    // Two lines of equal amount keep the entry balanced: interest expense is
                    // debited and the payable account is credited. The debit note embeds
                    // postingDate in the current culture's default format.
                    TxnAddDetailRow(regManual, interestExpAccount,
                        line.InterestExpense, Decimal.Zero,
                        String.Format("فائدة عقد الإيجار - {0} الفترة {1} ({2})",
                            contractNo, periodNumber, postingDate), lineOrder++, ccid.GetValueOrDefault());
                    TxnAddDetailRow(regManual, payableAccount,
                        Decimal.Zero, line.InterestExpense,
                        String.Format("فوائد مستحقة - {0} الفترة {1}",
                            contractNo, periodNumber), lineOrder++, ccid.GetValueOrDefault());

                    // The entry must be saved before its RegHeadID can be recorded as the period's
                    // flag.
                    regManual.SaveManualRegInTransaction(false, cn, txn);

                    // تحديث flags في lease_parameters_json
                    intFlags[perKey] = regManual.RegHeadID;
                    // The updated flag object goes back into the JSON, and the next statement
                    // writes the whole lease_parameters_json column.
                    jo["interest_posted"] = intFlags;

                    using (MySqlCommand cmd = new MySqlCommand(
                        @"UPDATE lease_contracts
                          SET lease_parameters_json = @lpj
                          WHERE id = @cid", cn, txn))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@lpj", MySqlDbType.JSON)   { Value = jo.ToString(Formatting.None) });
                        cmd.Parameters.Add(new MySqlParameter("@cid", MySqlDbType.Int32)   { Value = contractId });
                        cmd.ExecuteNonQuery();
                    }

                    // The format string uses its arguments out of order: {0}, the entry code,
                    // appears last in the text, after the contract, period and amount. The fiscal
                    // year is also passed to the audit log.
                    new AuditTrailService(cn, txn).Log(
                        AuditActionLeaseInterestPosted, Regs.RegTablesForAudit, contractId.ToString(),
                        String.Format("ترحيل فائدة عقد {1} — الفترة {2} — المبلغ {3:N2} — قيد رقم: {0}",
                            regManual.RegHeadCode, contractNo, periodNumber, line.InterestExpense),
                        userId, fiscalYr, ccid);

                    // The result fields are set inside the delegate, only after the flag update
                    // and the audit entry have succeeded.
                    res.Success    = true;
                    res.RegHeadId  = regManual.RegHeadID;
                    res.RegHeadCode= regManual.RegHeadCode;
                    res.Message   = String.Format(
                        "تم ترحيل فائدة الفترة {1} بمبلغ {2:N2} — قيد رقم: {0}",
                        regManual.RegHeadCode, periodNumber, line.InterestExpense);
                });
            }
            catch (Exception ex)
            {
                // Errors raised inside the delegate, such as a repeat posting or an exempt
                // contract, also arrive here and become Success false, with their text after the
                // Arabic prefix.
                res.Success = false;
                res.Message = "خطأ في ترحيل الفائدة: " + ex.Message;
            }
            return res;
        }

        // ── جلب جدول الدفعات لعقد ───────────────────────────
        public DataTable GetLeaseScheduleTable(Int32 contractId)
        {
            // Builds a display table of the full amortisation schedule by recomputing it from the
            // contract's JSON; the stored lease_schedule rows are not read.
            DataTable dt = new DataTable();
            dt.Columns.Add("period_number",        typeof(Int32));
            dt.Columns.Add("due_date",             typeof(DateTime));
            dt.Columns.Add("opening_liability",    typeof(Decimal));
            dt.Columns.Add("interest_expense",     typeof(Decimal));
            dt.Columns.Add("payment_amount",       typeof(Decimal));
            dt.Columns.Add("principal_reduction",  typeof(Decimal));
            dt.Columns.Add("closing_liability",    typeof(Decimal));
            dt.Columns.Add("current_portion",      typeof(Decimal));
            dt.Columns.Add("non_current_portion",  typeof(Decimal));
            dt.Columns.Add("depreciation_expense",  typeof(Decimal));
            dt.Columns.Add("accumulated_depreciation", typeof(Decimal));

            // A missing contract or empty JSON returns the table with its columns but no rows.
            DataRow row = GetLeaseContractById(contractId);
            if (row == null) return dt;

            String jsonStr = Convert.ToString(row["lease_parameters_json"]);
            if (String.IsNullOrWhiteSpace(jsonStr)) return dt;

            // A JSON parse error here is not caught and reaches the caller, unlike in
            // GetLeaseContracts.
            JObject jo = JObject.Parse(jsonStr);
            Ifrs16LeaseEngine.LeaseParameters p = new Ifrs16LeaseEngine.LeaseParameters
            {
                LeaseTermMonths            = jo.Value<Int32?>("lease_term_months").GetValueOrDefault(36),
                PaymentFrequencyMonths      = jo.Value<Int32?>("payment_frequency_months").GetValueOrDefault(1),
                PeriodicPayment            = jo.Value<Decimal?>("periodic_payment").GetValueOrDefault(1000000m),
                AnnualDiscountRatePercent   = jo.Value<Decimal?>("annual_discount_rate_pct").GetValueOrDefault(12m),
                PeriodicDiscountRatePercent = jo.Value<Decimal?>("periodic_discount_rate_pct").GetValueOrDefault(1m),
                IsAdvance                  = jo.Value<Boolean?>("is_advance").GetValueOrDefault(false),
                InitialDirectCosts        = jo.Value<Decimal?>("initial_direct_costs").GetValueOrDefault(0),
                LeaseIncentives           = jo.Value<Decimal?>("lease_incentives").GetValueOrDefault(0),
                RestorationObligation     = jo.Value<Decimal?>("restoration_obligation").GetValueOrDefault(0),
                StartDate                  = Convert.ToDateTime(row["start_date"])
            };

            // The parameters match those read at approval, except that the exemption flag is not
            // set, so an exempt contract still gets a computed schedule here.
            Ifrs16LeaseEngine.LeaseScheduleResult sched = Ifrs16LeaseEngine.ComputeSchedule(p);
            foreach (Ifrs16LeaseEngine.LeaseScheduleLine line in sched.Lines)
            {
                // Values are added by position and must stay in the same order as the columns
                // declared above.
                dt.Rows.Add(
                    line.PeriodNumber, line.DueDate,
                    line.OpeningLiability, line.InterestExpense, line.PaymentAmount,
                    line.PrincipalReduction, line.ClosingLiability,
                    line.CurrentPortion, line.NonCurrentPortion,
                    line.DepreciationExpense, line.AccumulatedDepreciation);
            }
            return dt;
        }
    }
}
