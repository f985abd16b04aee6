/*
 * Carries a monthly payroll run through a numeric status chain held in pay_payroll.StatusCode.
 * SavePayrollRun prices each worker with Ias19PayrollEngine and writes a draft header, one line
 * per worker and a schedule of maturities. ApprovePayroll moves the run to Approved, PostPayroll
 * books the accrual journal entry, and DisbursePayroll and RemitDeductions pay out net salaries
 * and social insurance; ReversePayrollRun mirrors those entries and sends the run back to
 * Reviewed. Every mutating call first resolves the acting user with ResolveEffectiveUser and
 * checks a delegated G44 access key with IsEmployeeQualified. The PayrollParameters column holds a
 * JSON snapshot of totals and per-worker results: later steps read their amounts from it and add
 * the ids of the journal entries they create, so that JSON is the state the steps share.
 */
using App;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;

namespace RalveDor.AppClasses.Payroll
{
    /// <summary>
    /// طبقة تنفيذ دورة الرواتب بالكامل (إنشاء → اعتماد → ترحيل لحسابات GL → صرف)
    /// مرتبطة بمركز التكلفة الحقيقي ومتكاملة مع القيود المحاسبية الجارية بالنظام
    /// </summary>
    public sealed class PayrollService
    {
        // Names its methods use and the first commit lacks: the active entry status "A" (as the
        // project operations write it), the payroll access key whose G44.* actions its checks
        // match, and the worker categories, stored as their own names.
        private static class Status { public const string ACTIVE = "A"; }
        /// <summary>
        /// Passed as expectedAccessKey to every IsEmployeeQualified call here; each caller also
        /// passes its own LIKE condition, such as '%G44.approve%', which selects the action.
        /// </summary>
        private static class Activate { public const string PayrollKey = "G44"; }
        /// <summary>
        /// The chosen string is stored in each input's WorkerCategory and travels through the
        /// engine results into the EmployeeDetails snapshot, so readers of that JSON compare
        /// against these exact spellings.
        /// </summary>
        private static class WorkerCategories { public const string Saudi = "Saudi"; public const string NonSaudi = "NonSaudi"; }

        /// <summary>
        /// The gates throughout the class compare these codes with &lt; and &gt;= rather than with
        /// equality, so they rely on the order Draft 0 &lt; Reviewed 1 &lt; Approved 2 &lt; Posted
        /// 3 &lt; Disbursed 4; renumbering them would open or close those gates.
        /// </summary>
        public const int StatusDraft = 0;
        public const int StatusReviewed = 1;
        public const int StatusApproved = 2;
        public const int StatusPosted = 3;
        public const int StatusDisbursed = 4;

        /// <summary>
        /// One connection helper is shared by the whole instance; the transactional steps run their
        /// SQL through the conn and tran that _db.InTransaction hands to the callback.
        /// </summary>
        private readonly DatabaseAccess _db;
        /// <summary>
        /// Used only when SavePayrollRun receives null parameters; the loaded parameters are then
        /// frozen into that run's JSON snapshot.
        /// </summary>
        private readonly PayrollSettingsService _settings;

        public PayrollService(DatabaseAccess db = null)
        {
            // A null argument gives a fresh DatabaseAccess, and the settings service is built on
            // the same instance so that both read the same database.
            _db = db ?? new DatabaseAccess();
            _settings = new PayrollSettingsService(_db);
        }

        #region Supervisor delegation

        /// <summary>
        /// فرض الوصول المفوّض: إذا حاول مستخدم القيام بعملية بدلاً من المشرف الأصلي،
        /// يجب أن يكون قد حصل على إذن نشط يشمل مفتاح الوصول المطلوب.
        /// </summary>
        private bool ResolveEffectiveUser(int supervisorUserId, out int effectiveUserId, out string message)
        {
            // Both out values are reset first, so on any false return the caller sees an id of 0
            // and a message explaining the refusal.
            message = string.Empty;
            effectiveUserId = 0;

            // The logged-in id comes from Auth.CurrentUser when it holds a positive id; otherwise
            // the value kept in application settings is used.
            int loggedInUserId = (Auth.CurrentUser != null && Auth.CurrentUser.UserID > 0)
                ? Auth.CurrentUser.UserID
                : AppSettings2.Default.CurrentUserID;

            // A caller-supplied id may differ from the session user only when one of the two is
            // unknown. Example: session user 7 and argument 9 gives false, while session user 7
            // and argument 7 passes.
            if (loggedInUserId > 0 && supervisorUserId > 0 && supervisorUserId != loggedInUserId)
            {
                message = "لا يمكنك منح إذن سريان لمستخدم آخر — يجب أن يكون المستخدم الحالي هو المفوِّض.";
                return false;
            }

            // The session user always wins over the argument; the argument is used only when no
            // session user exists. Example: session 0 and argument 12 gives 12, and both 0 gives
            // false.
            effectiveUserId = loggedInUserId > 0 ? loggedInUserId : supervisorUserId;
            if (effectiveUserId <= 0)
            {
                message = "تحديد المشرف المفوِّض مطلوب لاستخدام الإذن الإضافي.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// هل المستخدم مؤهَّل لتنفيذ العملية؟
        /// مشرف النظام (RoleID=1) مؤهَّل دائماً، وإلا يُبحث عن وصول مفوّض نشط للمستخدم ثم لدوره.
        /// </summary>
        private bool IsEmployeeQualified(int effectiveUserId, string expectedAccessKey, string activeCond)
        {
            // Any exception from the queries or conversions lands in the catch and yields false,
            // so a database failure denies the action instead of allowing it.
            try
            {
                int roleId = 0;
                // The role comes from the in-memory user when ids match, avoiding a query;
                // otherwise it is read from the user table, and a missing row or NULL leaves
                // roleId at 0.
                if (Auth.CurrentUser != null && Auth.CurrentUser.UserID == effectiveUserId)
                {
                    roleId = Auth.CurrentUser.RoleID ?? 0;
                }
                else
                {
                    // A LIMIT 1 scalar read of RoleID; only a non-null result replaces the default
                    // 0.
                    object roleObj = _db.ExecuteScalar(
                        "SELECT RoleID FROM user WHERE UserID = @u LIMIT 1",
                        new MySqlParameter("@u", MySqlDbType.Int32) { Value = effectiveUserId });
                    if (roleObj != null && roleObj != DBNull.Value)
                        roleId = Convert.ToInt32(roleObj);
                }

                // Role 1 returns true before any delegation lookup, so such users pass every check
                // in this class whatever the access key condition says.
                if (roleId == 1)
                    return true; // مشرف نظام — وصول كامل معتمد

                // activeCond is pasted into the WHERE text as it stands, so it must be a complete
                // SQL condition; every caller here passes a fixed literal. This first query counts
                // delegation rows tied directly to the user, binding the access key string to
                // SupervisorUserID.
                object sup = _db.ExecuteScalar(
                    "SELECT COUNT(*) FROM user_access_delegation WHERE " + activeCond + @"
                      AND UserID = @u AND SupervisorUserID = @s",
                    new MySqlParameter("@u", MySqlDbType.Int32) { Value = effectiveUserId },
                    new MySqlParameter("@s", MySqlDbType.VarChar) { Value = expectedAccessKey });
                // A nonzero direct count qualifies at once. Otherwise the next query counts rows
                // tied to the user's role: rows whose UserID or BasedRoleID equals the role id, or
                // equals a TargetRoleID assigned to that role through role_assignment.
                if (sup != null && sup != DBNull.Value && Convert.ToInt32(sup) != 0)
                    return true;

                // دور المستخدم + أدواره المسنودة (RoleAssignment) + BasedRoleID لهذه الأدوار
                object grp = _db.ExecuteScalar(
                    "SELECT COUNT(*) FROM user_access_delegation WHERE " + activeCond + @"
                        AND (UserID = @r
                             OR UserID IN (SELECT TargetRoleID FROM role_assignment WHERE AssigneeRoleID = @r)
                             OR BasedRoleID = @r
                             OR BasedRoleID IN (SELECT TargetRoleID FROM role_assignment WHERE AssigneeRoleID = @r))",
                    new MySqlParameter("@r", MySqlDbType.Int32) { Value = roleId },
                    new MySqlParameter("@s", MySqlDbType.VarChar) { Value = expectedAccessKey });
                // Any nonzero count from the role query qualifies; NULL or zero means no
                // delegation covers the action.
                return grp != null && grp != DBNull.Value && Convert.ToInt32(grp) != 0;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Employees

        /// <summary>
        /// جلب العمال العاملين حالياً لاستخدامهم في شاشة بيان الرواتب
        /// </summary>
        public List<Ias19PayrollEngine.EmployeeSalaryInput> GetActiveEmployeesForPayroll()
        {
            // Builds editable starting inputs for the payroll screen from active workers only
            // (IsActive = 1), ordered by first name.
            var list = new List<Ias19PayrollEngine.EmployeeSalaryInput>();
            DataTable dt = new DataTable();
            _db.GetData(
                @"SELECT WorkerID, WorkerCode, FirstName, LastName, Nationality, Basic, AccountID, TotalSal 
                  FROM wp_worker 
                  WHERE IsActive = 1 
                  ORDER BY FirstName", null, dt);

            foreach (DataRow row in dt.Rows)
            {
                int workerId = Convert.ToInt32(row["WorkerID"]);
                string code = Convert.ToString(row["WorkerCode"]);
                string name = Convert.ToString(row["FirstName"]);
                string nationality = Convert.ToString(row["Nationality"]);

                // A NULL Basic becomes 0, which routes this worker to the fixed fallback amounts
                // below.
                decimal basic = row["Basic"] != DBNull.Value ? Convert.ToDecimal(row["Basic"]) : 0m;
                // AccountID stays null when the column is NULL, and the engine input carries that
                // null forward.
                int? accId = row["AccountID"] != DBNull.Value ? (int?)Convert.ToInt32(row["AccountID"]) : null;
                // Nationality 1 is Saudi and anything else, including NULL, is non-Saudi.
                bool isSaudi = row["Nationality"] != DBNull.Value && Convert.ToInt32(row["Nationality"]) == 1;

                // بناء قيمة افتراضية أولية للراتب والبدلات بناءً على الراتب الأساسي
                decimal defaultAllowances = basic > 0 ? basic * 30m : 1000000m;
                // These defaults feed the input below: the value held in defaultAllowances goes to
                // BasicSalary and the one in defaultAdvances goes to Allowances. Example: Basic
                // 100 gives BasicSalary 3000 (100 × 30), and Basic 0 gives 1000000; Allowances is
                // 200000 for a Saudi worker and 150000 for any other.
                decimal defaultAdvances = isSaudi ? 200000m : 150000m;

                // Overtime hours and every deduction start at zero for the user to fill in. The
                // overtime rate is Basic / 8 × 1.5, rounded to 2 places: Basic 100 gives 12.5 ×
                // 1.5 = 18.75, and Basic 0 falls back to 5000.
                list.Add(new Ias19PayrollEngine.EmployeeSalaryInput
                {
                    WorkerId = workerId,
                    WorkerCode = code,
                    DisplayName = name,
                    AccountId = accId,
                    WorkerCategory = isSaudi ? WorkerCategories.Saudi : WorkerCategories.NonSaudi,
                    BasicSalary = defaultAllowances,
                    Allowances = defaultAdvances,
                    OvertimeHours = 0m,
                    OvertimeRate = (basic > 0 ? Math.Round((basic / 8m) * 1.5m, 2) : 5000m), // أجر ساعة إضافية مبدئي
                    AdvancesDeduction = 0m,
                    AbsenceDeduction = 0m,
                    OtherDeductions = 0m
                });
            }
            return list;
        }

        public void EnsureSampleEmployees()
        {
            // لا يتم إدراج عمال وهميين تلقائياً؛ العمل على العمال الحقيقيين فقط.
        }

        #endregion

        #region Payroll runs CRUD

        /// <summary>
        /// إنشاء أو تحديث مسودة راتب جديدة مع جداولها التفصيلية وملخصها المالي
        /// </summary>
        public OperationResult SavePayrollRun(
            int payrollId,
            string title,
            int year,
            int month,
            int? costCenterId,
            List<Ias19PayrollEngine.EmployeeSalaryInput> employeeInputs,
            Ias19PayrollEngine.PayrollParameters parameters,
            string notes,
            int currentUserId)
        {
            // Success keeps its default false on every early return, and PayrollId echoes the
            // argument until an insert replaces it.
            var res = new OperationResult { PayrollId = payrollId };

            // An empty or null list is refused before any permission check or database read.
            if (employeeInputs == null || employeeInputs.Count == 0)
            {
                res.Message = "يجب إدراج سجلات رواتب الموظفين لحساب المسودة الشهرية.";
                return res;
            }

            if (string.IsNullOrWhiteSpace(title))
            {
                // The default title joins the month and year without zero padding.
                title = $"بيان رواتب شهر {month}/{year}";
            }

            // currentUserId is handed over as the supervisor id; the resolved effectiveUserId is
            // what the rest of the method records.
            if (!ResolveEffectiveUser(currentUserId, out int effectiveUserId, out string supMsg))
            {
                res.Success = false;
                res.Message = supMsg;
                return res;
            }

            // السجلات الجديدة خاضعة لصلاحية الإنشاء، وتعديل المسودة خاضع لصلاحية التعديل — لا توسّع.
            string actionCond = (payrollId <= 0)
                ? "(AccessKey LIKE '%.create%' OR AccessKey LIKE '%-C%' OR AccessKey LIKE '%G44.%create%')"
                : "(AccessKey LIKE '%.modify%' OR AccessKey LIKE '%.create%' OR AccessKey LIKE '%-M%' OR AccessKey LIKE '%-C%' OR AccessKey LIKE '%G44.%modify%')";
            // New runs (payrollId <= 0) need a key matching a create pattern; edits accept either
            // modify or create patterns. Both conditions are fixed LIKE fragments checked inside
            // the delegation queries.
            if (!IsEmployeeQualified(effectiveUserId, Activate.PayrollKey, actionCond))
            {
                res.Success = false;
                res.Message = payrollId <= 0
                    ? "لا توجد صلاحية إنشاء مسيرَّة رواتب جديدة — يرجى إضافة الوصول المفوّض لنفسك من (المستخدمون والصلاحيات ← منح وصول إضافي)، أو استخدام مستخدم مؤهَّل."
                    : "لا توجد صلاحية تعديل مسيرَّة الرواتب — أضف وصولاً مفوّضاً لنفسك أو استخدم مستخدماً مؤهَّلاً.";
                return res;
            }
            // From here on the effective id is what gets written to pay_payroll.UserID, which
            // ApprovePayroll later compares against the approver.
            currentUserId = effectiveUserId;

            if (parameters == null)
            {
                // Parameters loaded here are serialized into ParameterSnapshot, so a run keeps the
                // rates it was priced with even if settings change later.
                parameters = _settings.LoadParameters();
            }

            // إذا كان السجل موجوداً، يجب ألا يكون مرحلاً أو مصروفاً
            if (payrollId > 0)
            {
                // The status is read before the transaction starts. A missing row returns null and
                // passes this check.
                object statusObj = _db.ExecuteScalar(
                    "SELECT StatusCode FROM pay_payroll WHERE PayrollID = @pId",
                    new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });

                if (statusObj != null)
                {
                    int st = Convert.ToInt32(statusObj);
                    // Posted (3) and disbursed (4) runs are refused. Draft, reviewed and approved
                    // runs can still be edited, and the UPDATE below moves an approved run back to Reviewed.
                    if (st >= StatusPosted)
                    {
                        res.Message = "لا يمكن تعديل بيان رواتب أصبح مرحلاً أو تم صرفه. يرجى استخدام إجراء العكس (Reversal).";
                        return res;
                    }
                }
            }

            // Everything from pricing to the writes sits in one try, so an invalid month, a
            // missing payable account or a SQL error all come back as a failed result carrying the
            // exception message.
            try
            {
                // حساب راتب كل موظف
                var calculatedResults = new List<Ias19PayrollEngine.EmployeeSalaryResult>();
                foreach (var emp in employeeInputs)
                {
                    // One worker with a negative net aborts the whole save before anything is
                    // written. Example: gross 1000 with deductions of 1200 gives net -200 and the
                    // run is refused.
                    var calc = Ias19PayrollEngine.CalculateEmployeeSalary(emp, parameters);
                    // التحقق الحسابي السليم → NET ≥ 0 — لا سحب قسري قد ينتج NET سالباً
                    if (calc.NetPayable < 0m)
                    {
                        res.Success = false;
                        res.Message = $"خصومات الموظف «{calc.DisplayName}» تتجاوز صافي راتبه ({calc.NetPayable:N2}) — عالِج الخصم من بيان المعالم والأحقية في G-44 ← الأحقيات وعاد لإعادة الحساب قبل حفظ المسودة.";
                        return res;
                    }
                    calculatedResults.Add(calc);
                }

                // The engine's summary supplies most totals; other deductions are summed here and
                // stored under their own key, which PostPayroll prefers over deriving the figure.
                var summary = Ias19PayrollEngine.SummarizePayroll(calculatedResults);

                decimal totalOtherDeductions = 0m;
                foreach (var r in calculatedResults)
                {
                    totalOtherDeductions += r.OtherDeductions;
                }

                // The period runs from the 1st to the day before the same date next month.
                // Example: month 2 gives the 1st of February to the 28th or 29th. Month 0 or 13
                // makes the DateTime constructor throw, which the catch reports.
                DateTime startDate = new DateTime(year, month, 1);
                DateTime endDate = startDate.AddMonths(1).AddDays(-1);

                // PostPayroll, DisbursePayroll, RemitDeductions, GetPayrollRuns and
                // GetPayrollLines all read keys from this snapshot by name, so renaming a key
                // silently turns the amounts they read into zero or null.
                JObject jo = new JObject
                {
                    ["SnapshotType"] = "PayrollSummary",
                    ["Year"] = year,
                    ["Month"] = month,
                    ["TotalEmployees"] = summary.TotalEmployees,
                    ["TotalBasicSalary"] = summary.TotalBasicSalary,
                    ["TotalAllowances"] = summary.TotalAllowances,
                    ["TotalOvertime"] = summary.TotalOvertime,
                    ["TotalGrossSalary"] = summary.TotalGrossSalary,
                    ["TotalEmployeeSocialSecurity"] = summary.TotalEmployeeSocialSecurity,
                    ["TotalEmployerSocialSecurity"] = summary.TotalEmployerSocialSecurity,
                    ["TotalSocialSecurityRemittance"] = summary.TotalSocialSecurityRemittance,
                    ["TotalIncomeTax"] = summary.TotalIncomeTax,
                    ["TotalAdvancesDeduction"] = summary.TotalAdvancesDeduction,
                    ["TotalAbsenceDeduction"] = summary.TotalAbsenceDeduction,
                    ["TotalOtherDeductions"] = totalOtherDeductions,
                    ["TotalDeductions"] = summary.TotalDeductions,
                    ["TotalNetPayable"] = summary.TotalNetPayable,
                    ["TotalEmployerCost"] = summary.TotalEmployerCost,
                    ["ParameterSnapshot"] = JObject.FromObject(parameters),
                    ["EmployeeDetails"] = JArray.FromObject(calculatedResults)
                };

                // Header, lines and maturities are written through the same conn and tran, so the
                // writes belong to a single transaction.
                _db.InTransaction((conn, tran) =>
                {
                    // A new header is inserted only for payrollId <= 0; any positive id goes to
                    // the UPDATE branch.
                    if (payrollId <= 0)
                    {
                        // This first value is always replaced below, once the sequence is known.
                        string payrollCode = $"PAY-{year}-{month:D2}";

                        // The sequence is the highest PayrollID among codes for the whole year,
                        // not a count per month. Example: if the highest matching PayrollID is 41,
                        // month 3 gives a code ending 03-042; with no match the suffix is 001.
                        using (var seqCmd = new MySqlCommand(
                            "SELECT MAX(PayrollID) FROM pay_payroll WHERE PayrollCode LIKE @pattern", conn, tran))
                        {
                            seqCmd.Parameters.Add(new MySqlParameter("@pattern", MySqlDbType.VarChar)
                            { Value = $"PAY-{year}-%" });
                            object seqObj = seqCmd.ExecuteScalar();
                            int nextSeq = 1;
                            if (seqObj != null && seqObj != DBNull.Value)
                            {
                                nextSeq = Convert.ToInt32(seqObj) + 1;
                            }
                            payrollCode = $"PAY-{year}-{month:D2}-{nextSeq:D3}";
                        }

                        // The header's AccountID is looked up through the chart of accounts only,
                        // with no posting-settings step; a missing account throws and aborts the
                        // save.
                        int payableAccountId = GetAccountIdOrThrow(conn, tran, "رواتب موظفين مستحقة الصرف", "Salary Payable", "Social Insurance Payable (GOSI)");

                        // The parameters bind RunDate and PeriodStart both to the first of the
                        // month and PeriodEnd to the last day. The status literal 0 is Draft, and
                        // the trailing SELECT returns the new id in the same command.
                        string insertHeaderSql = @"
                            INSERT INTO pay_payroll 
                            (PayrollCode, Title, AccountID, CostCenterID, RunDate, PeriodStart, PeriodEnd, 
                             TotalGross, PayrollParameters, StatusCode, Notes, UserID, CreatedAt)
                            VALUES 
                            (@code, @title, @account, @center, @start, @end, @endD, @gross, @params, 0, @notes, @user, NOW());
                            SELECT LAST_INSERT_ID();";

                        using (var cmd = new MySqlCommand(insertHeaderSql, conn, tran))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@code", MySqlDbType.VarChar) { Value = payrollCode });
                            cmd.Parameters.Add(new MySqlParameter("@title", MySqlDbType.VarChar) { Value = title.Trim() });
                            cmd.Parameters.Add(new MySqlParameter("@account", MySqlDbType.Int32) { Value = payableAccountId });
                            // A null or non-positive cost center is stored as NULL, never as 0.
                            cmd.Parameters.Add(new MySqlParameter("@center", MySqlDbType.Int32)
                            { Value = costCenterId.GetValueOrDefault() > 0 ? (object)costCenterId : DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@start", MySqlDbType.Date) { Value = startDate });
                            cmd.Parameters.Add(new MySqlParameter("@end", MySqlDbType.Date) { Value = startDate });
                            cmd.Parameters.Add(new MySqlParameter("@endD", MySqlDbType.Date) { Value = endDate });
                            cmd.Parameters.Add(new MySqlParameter("@gross", MySqlDbType.Decimal) { Value = summary.TotalGrossSalary });
                            // The compact JSON string is the snapshot the later steps parse.
                            cmd.Parameters.Add(new MySqlParameter("@params", MySqlDbType.LongText)
                            { Value = jo.ToString(Newtonsoft.Json.Formatting.None) });
                            cmd.Parameters.Add(new MySqlParameter("@notes", MySqlDbType.VarChar)
                            { Value = (object)notes ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@user", MySqlDbType.Int32) { Value = currentUserId });

                            // The new id is written back into the captured payrollId so that the
                            // line and maturity inserts below attach to the new header.
                            payrollId = Convert.ToInt32(cmd.ExecuteScalar());
                            res.PayrollId = payrollId;
                            res.PayrollCode = payrollCode;
                        }
                    }
                    else
                    {
                        // تحديث المسودة
                        string updateSql = @"
                            UPDATE pay_payroll SET 
                                Title = @title, CostCenterID = @center, TotalGross = @gross, 
                                PayrollParameters = @params, Notes = @notes, UserID = @user, UpdatedAt = NOW(),
                                StatusCode = LEAST(StatusCode, @reviewed)
                            WHERE PayrollID = @pId";
                        // LEAST(StatusCode, Reviewed) moves Approved (2) down to 1 and leaves
                        // Draft 0 and Reviewed 1 as they are, so any edit after approval needs
                        // approval again. PayrollCode and the period columns keep their first
                        // values; a different year or month passed in changes only the JSON.
                        using (var cmd = new MySqlCommand(updateSql, conn, tran))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@title", MySqlDbType.VarChar) { Value = title.Trim() });
                            cmd.Parameters.Add(new MySqlParameter("@center", MySqlDbType.Int32)
                            { Value = costCenterId.GetValueOrDefault() > 0 ? (object)costCenterId : DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@gross", MySqlDbType.Decimal) { Value = summary.TotalGrossSalary });
                            cmd.Parameters.Add(new MySqlParameter("@params", MySqlDbType.LongText)
                            { Value = jo.ToString(Newtonsoft.Json.Formatting.None) });
                            cmd.Parameters.Add(new MySqlParameter("@notes", MySqlDbType.VarChar)
                            { Value = (object)notes ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@user", MySqlDbType.Int32) { Value = currentUserId });
                            // The binding of Reviewed here is what the LEAST in the statement
                            // compares against.
                            cmd.Parameters.Add(new MySqlParameter("@reviewed", MySqlDbType.Int32) { Value = StatusReviewed });
                            cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // مسح الأسطر السابقة للمسودة وإعادة ترحيلها جديدة
                    using (var cmd = new MySqlCommand("DELETE FROM pay_payroll_lines WHERE PayrollID = @pId", conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                        cmd.ExecuteNonQuery();
                    }

                    // Line numbers restart at 1 on every save and follow the order of
                    // employeeInputs.
                    int lineNo = 1;
                    foreach (var emp in calculatedResults)
                    {
                        var empJson = new JObject
                        {
                            ["WorkerID"] = emp.WorkerId,
                            ["WorkerCode"] = emp.WorkerCode,
                            ["FirstName"] = emp.DisplayName,
                            ["BasicSalary"] = emp.BasicSalary,
                            ["Allowances"] = emp.Allowances,
                            ["OvertimeAmount"] = emp.OvertimeAmount,
                            ["GrossSalary"] = emp.GrossSalary,
                            ["EmployeeSocialSecurity"] = emp.EmployeeSocialSecurity,
                            ["EmployerSocialSecurity"] = emp.EmployerSocialSecurity,
                            ["TaxableIncome"] = emp.TaxableIncome,
                            ["IncomeTax"] = emp.IncomeTax,
                            ["AdvancesDeduction"] = emp.AdvancesDeduction,
                            ["AbsenceDeduction"] = emp.AbsenceDeduction,
                            ["OtherDeductions"] = emp.OtherDeductions,
                            ["TotalDeductions"] = emp.TotalDeductions,
                            ["NetPayable"] = emp.NetPayable,
                            ["TotalEmployerCost"] = emp.TotalEmployerCost,
                            ["WorkerCategory"] = emp.WorkerCategory
                        };

                        string lineSql = @"
                            INSERT INTO pay_payroll_lines 
                            (PayrollID, LineNo, AccountID, Description, Debit, Credit, Notes)
                            VALUES 
                            (@pId, @ln, @acc, @desc, @deb, @crd, @notes)";

                        using (var cmd = new MySqlCommand(lineSql, conn, tran))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                            cmd.Parameters.Add(new MySqlParameter("@ln", MySqlDbType.Int32) { Value = lineNo++ });
                            // AccountID is written as NULL. Debit holds the worker's gross and
                            // Credit the net, so these rows are a per-worker record rather than a
                            // balanced entry; GetPayrollLines reads these columns back when the
                            // snapshot is missing.
                            cmd.Parameters.Add(new MySqlParameter("@acc", MySqlDbType.Int32) { Value = DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@desc", MySqlDbType.VarChar) { Value = $"{emp.DisplayName} ({emp.WorkerCode})" });
                            cmd.Parameters.Add(new MySqlParameter("@deb", MySqlDbType.Decimal) { Value = emp.GrossSalary });
                            cmd.Parameters.Add(new MySqlParameter("@crd", MySqlDbType.Decimal) { Value = emp.NetPayable });
                            // The note begins with "PayrollJSON:", not "{", so the JSON branch in
                            // GetPayrollLines never parses these rows and it falls back to the
                            // column mapping.
                            cmd.Parameters.Add(new MySqlParameter("@notes", MySqlDbType.VarChar) { Value = $"PayrollJSON: {emp.NetPayable}" });

                            cmd.ExecuteNonQuery();
                        }
                    }

                    // جدولة الاستحقاقات القادمة (Maturity Dates)
                    using (var cmd = new MySqlCommand("DELETE FROM pay_payroll_matur WHERE PayrollID = @pId", conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                        cmd.ExecuteNonQuery();
                    }

                    // Net pay falls due on the period end, social insurance 15 days later and
                    // income tax 20 days later. RemitDeductions later finds the insurance row by a
                    // word in this title.
                    var matData = new[]
                    {
                        new { Seq = 1, Title = "دفعة صافي الرواتب للموظفين", Amount = summary.TotalNetPayable, Date = endDate },
                        new { Seq = 2, Title = "مستحقات التأمينات ومنشآت", Amount = summary.TotalSocialSecurityRemittance, Date = endDate.AddDays(15) },
                        new { Seq = 3, Title = "ضريبة الدخل للعمالة غير السعودية", Amount = summary.TotalIncomeTax, Date = endDate.AddDays(20) }
                    };

                    foreach (var m in matData)
                    {
                        // Example: a run with zero tax writes rows 1 and 2 only, while a zero net
                        // still writes row 1.
                        if (m.Amount <= 0 && m.Seq > 1) continue; // دفعة صافي الرواتب تُدرج دائماً، والباقي عند وجود مبلغ فقط

                        string matSql = @"
                            INSERT INTO pay_payroll_matur 
                            (PayrollID, Seq, Title, MaturityDate, Amount, StatusCode)
                            VALUES 
                            (@pId, @seq, @title, @date, @amt, 0)";

                        using (var cmd = new MySqlCommand(matSql, conn, tran))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                            cmd.Parameters.Add(new MySqlParameter("@seq", MySqlDbType.Int32) { Value = m.Seq });
                            cmd.Parameters.Add(new MySqlParameter("@title", MySqlDbType.VarChar) { Value = m.Title });
                            // The date's time part is dropped before it is bound to the DATE
                            // column.
                            cmd.Parameters.Add(new MySqlParameter("@date", MySqlDbType.Date) { Value = m.Date.Date });
                            cmd.Parameters.Add(new MySqlParameter("@amt", MySqlDbType.Decimal) { Value = m.Amount });
                            cmd.ExecuteNonQuery();
                        }
                    }
                });

                // Success is set only after InTransaction returns without throwing.
                res.Success = true;
                res.Message = "تم حفظ وثبات بيان الرواتب الشهري بنجاح.";
            }
            catch (Exception e)
            {
                res.Success = false;
                res.Message = "خطأ أثناء حفظ المسودة: " + e.Message;
            }

            return res;
        }

        /// <summary>
        /// اعتماد بيان الرواتب من المشرف (تغيير الحالة من مراجعة إلى اعتماد)
        /// </summary>
        public OperationResult ApprovePayroll(int payrollId, int supervisorUserId, string supervisorPin = null)
        {
            // supervisorUserId goes through the same resolution as the other steps, so the
            // approver is the session user whenever one exists.
            var res = new OperationResult { PayrollId = payrollId };

            if (!ResolveEffectiveUser(supervisorUserId, out int effectiveUserId, out string supMsg))
            {
                res.Success = false;
                res.Message = supMsg;
                return res;
            }

            // Approval needs a key matching G44.approve; role 1 still passes without it.
            if (!IsEmployeeQualified(effectiveUserId, Activate.PayrollKey, "AccessKey LIKE '%G44.approve%'"))
            {
                res.Success = false;
                res.Message = "لا توجد صلاحية اعتماد الرواتب — أضف وصولاً مفوّضاً «G44.approve» لنفسك من (منح وصول إضافي).";
                return res;
            }

            // The lambda cannot return a result, so these captured locals carry the code and
            // outcome out of the transaction.
            string generatedCode = string.Empty;
            bool alreadyApproved = false;

            try
            {
                _db.InTransaction((conn, tran) =>
                {
                    string selSql = @"
                        SELECT p.*, 
                               COALESCE((SELECT SUM(ll.Debit) FROM pay_payroll_lines ll WHERE ll.PayrollID = p.PayrollID), p.AmountSalaries) AS LinesGross
                        FROM pay_payroll p WHERE p.PayrollID = @pId";
                    // The header row is read inside the transaction, and the status, code and
                    // UserID below come from this read.
                    DataTable dt = new DataTable();
                    using (var cmd = new MySqlCommand(selSql, conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                        using (var da = new MySqlDataAdapter(cmd)) da.Fill(dt);
                    }

                    if (dt.Rows.Count == 0)
                        throw new InvalidOperationException("بيان الرواتب غير موجود.");

                    // PayrollCode is captured before the gates so that failure results still carry
                    // the run's code.
                    int currentStatus = Convert.ToInt32(dt.Rows[0]["StatusCode"]);
                    generatedCode = Convert.ToString(dt.Rows[0]["PayrollCode"]);

                    // مبدأ الرقابة الثنائية (Maker-Checker Control) على منشئ البيان
                    int createUserId = dt.Rows[0]["UserID"] != DBNull.Value ? Convert.ToInt32(dt.Rows[0]["UserID"]) : 0;
                    // UserID is overwritten by every SavePayrollRun update, so this compares the
                    // approver with the last user who saved the run, not only its creator. A NULL
                    // UserID becomes 0 and skips the check. This test comes before the status
                    // test, so the last saver gets this error even on an already approved run.
                    if (createUserId > 0 && createUserId == effectiveUserId)
                    {
                        throw new InvalidOperationException("مبدأ الرقابة الثنائية: لا يمكنك اعتماد بيان رواتب قمت بإنشائه بنفسك. يطلب اعتماد المشرف المستقل.");
                    }

                    // Approved, Posted and Disbursed runs are left untouched; the callback returns
                    // normally and the flag turns into a failure message afterwards.
                    if (currentStatus >= StatusApproved)
                    {
                        alreadyApproved = true;
                        return;
                    }

                    // Approval records the approver in ApprovedBy and ApprovedAt. The status moves straight to
                    // Approved from either Draft or Reviewed.
                    string updSql = "UPDATE pay_payroll SET StatusCode = @status, UpdatedAt = NOW(), ApprovedBy = @user, ApprovedAt = NOW() WHERE PayrollID = @pId";
                    using (var cmd = new MySqlCommand(updSql, conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@status", MySqlDbType.Int32) { Value = StatusApproved });
                        cmd.Parameters.Add(new MySqlParameter("@user", MySqlDbType.Int32) { Value = effectiveUserId });
                        cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                        cmd.ExecuteNonQuery();
                    }
                });

                // The code is set before the flag checks so that both outcomes report it.
                res.PayrollCode = generatedCode;
                if (alreadyApproved)
                {
                    res.Success = false;
                    res.Message = "بيان الرواتب معتمد من قبل وتم إقفاله مسبقاً.";
                    return res;
                }

                res.Success = true;
                res.Message = $"تم اعتماد بيان الرواتب {generatedCode} من المشرف المخول والمراجعة الثنائية بنجاح.";
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = "خطأ أثناء الاعتماد: " + ex.Message;
            }

            return res;
        }

        /// <summary>
        /// ترحيل بيان الرواتب المعتمد إلى القيود المحاسبية (من ح/ مصروف الرواتب وحصة المنشأة من التأمينات)
        /// مقابل الرواتب المستحقة والتأمينات الاجتماعية المستحقة والضريبة والسلف والخصومات الأخرى
        /// </summary>
        public OperationResult PostPayroll(int payrollId, int currentUserId)
        {
            // Posting turns an Approved run into one journal entry and marks it Posted; amounts
            // come from the JSON snapshot, not from pay_payroll_lines.
            var res = new OperationResult { PayrollId = payrollId };

            if (!ResolveEffectiveUser(currentUserId, out int effectiveUserId, out string supMsg))
            {
                res.Success = false;
                res.Message = supMsg;
                return res;
            }

            // Posting is gated by the same G44.disburse pattern as disbursement, remittance and
            // the leave provision.
            if (!IsEmployeeQualified(effectiveUserId, Activate.PayrollKey, "AccessKey LIKE '%G44.disburse%'"))
            {
                res.Success = false;
                res.Message = "لا توجد صلاحية تنفيذ/ترحيل الرواتب — أضف وصولاً مفوّضاً «G44.disburse» لنفسك من (منح وصول إضافي).";
                return res;
            }

            // As in ApprovePayroll, these locals carry results and refusal flags out of the
            // transaction callback.
            string payrollCode = string.Empty;
            bool notApproved = false;
            bool alreadyPosted = false;
            int regHeadId = 0;
            string regHeadCode = string.Empty;

            try
            {
                _db.InTransaction((conn, tran) =>
                {
                    string selSql = "SELECT * FROM pay_payroll WHERE PayrollID = @pId";
                    DataTable dt = new DataTable();
                    using (var cmd = new MySqlCommand(selSql, conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                        using (var da = new MySqlDataAdapter(cmd)) da.Fill(dt);
                    }

                    if (dt.Rows.Count == 0) throw new InvalidOperationException("بيان الرواتب غير موجود.");

                    var r = dt.Rows[0];
                    int status = Convert.ToInt32(r["StatusCode"]);
                    payrollCode = Convert.ToString(r["PayrollCode"]);
                    string title = Convert.ToString(r["Title"]);
                    // PeriodEnd supplies the entry date and the fiscal year, so the accrual is
                    // dated on the last day of the month.
                    DateTime payDate = Convert.ToDateTime(r["PeriodEnd"]);
                    int? costCenterId = r["CostCenterID"] != DBNull.Value ? (int?)Convert.ToInt32(r["CostCenterID"]) : null;
                    string paramJson = Convert.ToString(r["PayrollParameters"]);

                    // Only status 2 passes: lower means not yet approved and higher means already
                    // posted. Both refusals return from the callback without writing anything.
                    if (status < StatusApproved)
                    {
                        notApproved = true;
                        return;
                    }
                    if (status >= StatusPosted)
                    {
                        alreadyPosted = true;
                        return;
                    }

                    // A blank snapshot becomes an empty object, so every total below defaults to
                    // 0; malformed JSON throws and is reported by the catch.
                    JObject jData = string.IsNullOrWhiteSpace(paramJson) ? new JObject() : JObject.Parse(paramJson);
                    decimal totalGross = jData.Value<decimal?>("TotalGrossSalary") ?? 0m;
                    decimal employerSS = jData.Value<decimal?>("TotalEmployerSocialSecurity") ?? 0m;
                    decimal empSS = jData.Value<decimal?>("TotalEmployeeSocialSecurity") ?? 0m;
                    decimal totalNet = jData.Value<decimal?>("TotalNetPayable") ?? 0m;
                    decimal totalTax = jData.Value<decimal?>("TotalIncomeTax") ?? 0m;
                    decimal totalAdvances = jData.Value<decimal?>("TotalAdvancesDeduction") ?? 0m;
                    decimal totalAbsences = jData.Value<decimal?>("TotalAbsenceDeduction") ?? 0m;
                    decimal totalDeductions = jData.Value<decimal?>("TotalDeductions") ?? 0m;
                    // When the key is missing, other deductions are derived as the remainder.
                    // Example: total 500, employee SS 100, tax 50, advances 200 and absences 30
                    // give max(0, 500 − 380) = 120.
                    decimal totalOtherDeductions = jData.Value<decimal?>("TotalOtherDeductions") ?? Math.Max(0m, totalDeductions - empSS - totalTax - totalAdvances - totalAbsences);

                    // A zero gross refuses posting, while a zero net is allowed and only a
                    // negative net throws.
                    if (totalGross <= 0m) throw new InvalidOperationException("إجمالي الرواتب صفر.");
                    if (totalNet < 0m) throw new InvalidOperationException("صافي الرواتب سالب — فساد في حسابات الراتب.");

                    // التحقق الاستباقي من وجود الحسابات المحاسبية المخصصة في شجرة الحسابات (COA mapping)
                    var prv = new PostingAccountSettingsService();
                    // Each account is resolved from its posting-settings point first and from the
                    // chart of accounts second; failure throws and rolls the whole posting into a
                    // failed result.
                    int acctGross        = ResolveAccount(conn, tran, prv, "pos2.payroll.expense", 347,  "5211", "مصروف الرواتب والأجور",    "Salary and Wages Expense");
                    // The employer's social security share is debited to the same expense account
                    // as gross pay; no separate lookup is made.
                    int acctEmployerSS   = employerSS > 0m ? acctGross : 0;
                    int acctNet          = ResolveAccount(conn, tran, prv, "pos2.payroll.net", 1733, "2311", "رواتب موظفين مستحقة الصرف", "Salary Payable");
                    // Accounts for optional amounts are resolved only when the amount is positive,
                    // so a missing tax or advances account blocks posting only for runs that
                    // actually need it; 0 marks an unused slot.
                    int acctEmpSS        = empSS + employerSS > 0m ? ResolveAccount(conn, tran, prv, "pos2.payroll.ss", 728, "2321", "تأمينات اجتماعية (حصة العامل والمنشأة) مستحقة", "Social Insurance Payable (GOSI)") : 0;
                    int acctTax          = totalTax > 0m ? ResolveAccount(conn, tran, prv, "pos2.payroll.tax", 730, "2322", "ضريبة الدخل المستقطعة - غير سعودي", "Income Tax Payable") : 0;
                    // Advances and other deductions are resolved with the same point key and
                    // codes, so both credits land in the same account.
                    int acctAdvances     = totalAdvances > 0m ? ResolveAccount(conn, tran, prv, "pos2.payroll.absence", 291, "1321", "أمانات عهد شخصية موظفين", "Employee Personal Advances/Custody") : 0;
                    int acctOtherDed     = totalOtherDeductions > 0m ? ResolveAccount(conn, tran, prv, "pos2.payroll.absence", 291, "1321", "أمانات عهد شخصية موظفين", "Employee Personal Advances/Custody") : 0;
                    // The fiscal year for the period-end date is obtained before the header is
                    // built, and its id is stamped on the entry.
                    int fiscalYearId = new FiscalYear().EnsureOpenYearForDate(payDate.Date);

                    var newHead = new Regs
                    {
                        RegHeadType = 6,
                        CreatedDate = payDate.Date,
                        FiscalYearID = fiscalYearId,
                        UserID = effectiveUserId,
                        RegHeadStatus = Status.ACTIVE,
                        RegHeadNotes = $"قيد إثبات ومحاسبة مسير الرواتب {payrollCode} ({title})"
                    };
                    // The details table must exist before AddGlDetail adds rows to Dt_Details.
                    newHead.InitializeDetailsTable();

                    // sNo advances only when a line is added, so the row indexes stay consecutive
                    // whatever amounts are skipped.
                    int sNo = 1;

                    // مدين: ح/ مصروف الرواتب والبدلات (إجمالي الراتب)
                    AddGlDetail(newHead, acctGross, totalGross, 0m, $"إثبات إجمالي الرواتب والأجور والبدلات {payrollCode}", sNo++, costCenterId.GetValueOrDefault());

                    // مدين: حصة المنشأة من التأمينات الاجتماعية
                    if (employerSS > 0m)
                        AddGlDetail(newHead, acctEmployerSS, employerSS, 0m, $"إثبات حصة المنشأة من التأمينات الاجتماعية {payrollCode}", sNo++, costCenterId.GetValueOrDefault());

                    // دائن: صافي الرواتب المستحقة للموظفين
                    if (totalNet > 0m)
                        AddGlDetail(newHead, acctNet, 0m, totalNet, $"إثبات صافي الرواتب المستحق للموظفين {payrollCode}", sNo++, costCenterId.GetValueOrDefault());

                    // دائن: التأمينات الاجتماعية (حصة العامل والمنشأة مجمعة)
                    decimal totalGosi = empSS + employerSS;
                    // Employee and employer shares are credited together as one line, which is the
                    // amount RemitDeductions later clears.
                    if (totalGosi > 0m)
                        AddGlDetail(newHead, acctEmpSS, 0m, totalGosi, $"إثبات التأمينات الاجتماعية (حصة العامل والمنشأة) {payrollCode}", sNo++, costCenterId.GetValueOrDefault());

                    // دائن: الضريبة
                    if (totalTax > 0m)
                        AddGlDetail(newHead, acctTax, 0m, totalTax, $"إثبات استقطاع ضريبة دخل العمالة الأجنبية لهيئة الزكاة والضريبة {payrollCode}", sNo++, costCenterId.GetValueOrDefault());

                    // دائن: استرداد السلف
                    if (totalAdvances > 0m)
                        AddGlDetail(newHead, acctAdvances, 0m, totalAdvances, $"استرداد سلف الموظفين من الرواتب {payrollCode}", sNo++, costCenterId.GetValueOrDefault());

                    // دائن: خصم الغياب على مصروف الرواتب
                    if (totalAbsences > 0m)
                        AddGlDetail(newHead, acctGross, 0m, totalAbsences, $"تخفيض مصروف الرواتب بخصم الغياب {payrollCode}", sNo++, costCenterId.GetValueOrDefault());

                    // دائن: الخصومات الأخرى
                    if (totalOtherDeductions > 0m)
                        AddGlDetail(newHead, acctOtherDed, 0m, totalOtherDeductions, $"إثبات الخصومات الأخرى من رواتب الموظفين {payrollCode}", sNo++, costCenterId.GetValueOrDefault());

                    // Debits are gross plus employer SS; credits are net, both SS shares, tax,
                    // advances, absences and other deductions. Example: gross 1000, employer SS
                    // 120, employee SS 100, tax 50, net 850 gives 1120 on each side. The entry is
                    // saved on the same conn and tran, and RegHeadID and RegHeadCode are read
                    // after the save.
                    newHead.SaveManualRegInTransaction(false, conn, tran);
                    regHeadId = newHead.RegHeadID;
                    regHeadCode = newHead.RegHeadCode;

                    // حفظ معرفات القيود في JSON الراتب لربطها وتتبعها
                    jData["RegHeadID"] = regHeadId;
                    // These keys link the run to its entry; ReversePayrollRun reverses whatever id
                    // sits under RegHeadID, and GetPayrollRuns shows it.
                    jData["RegHeadCode"] = regHeadCode;

                    // The status change and the updated snapshot are written together.
                    string updSql = "UPDATE pay_payroll SET StatusCode = @status, PayrollParameters = @json WHERE PayrollID = @pId";
                    using (var cmd = new MySqlCommand(updSql, conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@status", MySqlDbType.Int32) { Value = StatusPosted });
                        cmd.Parameters.Add(new MySqlParameter("@json", MySqlDbType.LongText) { Value = jData.ToString(Newtonsoft.Json.Formatting.None) });
                        cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                        cmd.ExecuteNonQuery();
                    }

                    // Every maturity row of the run, including the insurance and tax rows, gets
                    // the posting entry's id and the period-end date; RemitDeductions later
                    // overwrites the insurance row.
                    string upCntr = "UPDATE pay_payroll_matur SET RefDocID = @rId, PaidDate = @date WHERE PayrollID = @pId";
                    using (var cmd = new MySqlCommand(upCntr, conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@rId", MySqlDbType.Int32) { Value = regHeadId });
                        cmd.Parameters.Add(new MySqlParameter("@date", MySqlDbType.Date) { Value = payDate.Date });
                        cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                        cmd.ExecuteNonQuery();
                    }
                });

                res.PayrollCode = payrollCode;
                if (notApproved)
                {
                    res.Success = false;
                    res.Message = "لا يمكن ترحيل الرواتب إلا بعد اعتمادها من المشرف المخول.";
                    return res;
                }
                if (alreadyPosted)
                {
                    res.Success = false;
                    res.Message = "تم ترحيل قيود بيان الرواتب هذا مسبقاً.";
                    return res;
                }

                res.Success = true;
                res.RegHeadId = regHeadId;
                res.RegHeadCode = regHeadCode;
                res.Message = $"تم ترحيل قيود محاسبية مزدوجة متوازنة لبيان الرواتب بنجاح (رقم القيد: {regHeadCode}).";
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = "خطأ أثناء ترحيل الرواتب: " + ex.Message;
            }

            return res;
        }

        /// <summary>
        /// صرف كشف الرواتب (دفع صافي الرواتب للموظفين)
        /// </summary>
        public OperationResult DisbursePayroll(int payrollId, int paymentAccountId, int currentUserId)
        {
            var res = new OperationResult { PayrollId = payrollId };

            if (!ResolveEffectiveUser(currentUserId, out int effectiveUserId, out string supMsg))
            {
                res.Success = false;
                res.Message = supMsg;
                return res;
            }

            if (!IsEmployeeQualified(effectiveUserId, Activate.PayrollKey, "AccessKey LIKE '%G44.disburse%'"))
            {
                res.Success = false;
                res.Message = "لا توجد صلاحية تنفيذ/ترحيل الرواتب — أضف وصولاً مفوّضاً «G44.disburse» لنفسك من (منح وصول إضافي).";
                return res;
            }
            // The effective id, not the argument, is stamped on the disbursement entry.
            currentUserId = effectiveUserId;

            // Only the sign of the account id is checked here; whether the account exists is left
            // to the journal save.
            if (paymentAccountId <= 0)
            {
                res.Message = "يجب تحديد حساب الخزينة أو البنك لصرف مرتبات الموظفين.";
                return res;
            }

            string payrollCode = string.Empty;
            bool notPosted = false;
            bool alreadyDisbursed = false;
            int disbRegHeadId = 0;
            string disbRegCode = string.Empty;

            try
            {
                _db.InTransaction((conn, tran) =>
                {
                    string selSql = "SELECT * FROM pay_payroll WHERE PayrollID = @pId";
                    DataTable dt = new DataTable();
                    using (var cmd = new MySqlCommand(selSql, conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                        using (var da = new MySqlDataAdapter(cmd)) da.Fill(dt);
                    }

                    if (dt.Rows.Count == 0) throw new InvalidOperationException("بيان الرواتب غير موجود.");

                    var pRow = dt.Rows[0];
                    int status = Convert.ToInt32(pRow["StatusCode"]);
                    payrollCode = Convert.ToString(pRow["PayrollCode"]);
                    string title = Convert.ToString(pRow["Title"]);
                    DateTime periodEnd = Convert.ToDateTime(pRow["PeriodEnd"]);
                    int? costCenterId = pRow["CostCenterID"] != DBNull.Value ? (int?)Convert.ToInt32(pRow["CostCenterID"]) : null;
                    string paramJson = Convert.ToString(pRow["PayrollParameters"]);

                    // Only a Posted run (status 3) can be paid; both refusals return from the
                    // callback before anything is written.
                    if (status < StatusPosted)
                    {
                        notPosted = true;
                        return;
                    }
                    if (status >= StatusDisbursed)
                    {
                        alreadyDisbursed = true;
                        return;
                    }

                    // Only TotalNetPayable is read from the snapshot; a missing key gives 0 and
                    // the entry is still built with two zero lines.
                    JObject jData = string.IsNullOrWhiteSpace(paramJson) ? new JObject() : JObject.Parse(paramJson);
                    decimal totalNet = jData.Value<decimal?>("TotalNetPayable") ?? 0m;

                    var prv = new PostingAccountSettingsService();
                    int acctNetPayable = ResolveAccount(conn, tran, prv, "pos2.payroll.net", 1733, "2311", "رواتب موظفين مستحقة الصرف", "Salary Payable");

                    // The disbursement is dated today, not on the period end used by the accrual
                    // entry.
                    int fiscalYearId = new FiscalYear().EnsureOpenYearForDate(DateTime.Now.Date);
                    var newHead = new Regs
                    {
                        RegHeadType = 6,
                        CreatedDate = DateTime.Now.Date,
                        FiscalYearID = fiscalYearId,
                        UserID = currentUserId,
                        RegHeadStatus = Status.ACTIVE,
                        RegHeadNotes = $"صرف صافي قيمة بيان الرواتب {payrollCode} للموظفين"
                    };
                    newHead.InitializeDetailsTable();

                    // Debiting salary payable and crediting the chosen cash or bank account by the
                    // same net amount clears what PostPayroll credited.
                    AddGlDetail(newHead, acctNetPayable, totalNet, 0m, $"إطفاء رصيد استحقاق الرواتب {payrollCode}", 1, costCenterId.GetValueOrDefault());
                    AddGlDetail(newHead, paymentAccountId, 0m, totalNet, $"صرف صافي قيمة بيان الرواتب {payrollCode}", 2, costCenterId.GetValueOrDefault());

                    newHead.SaveManualRegInTransaction(false, conn, tran);
                    disbRegHeadId = newHead.RegHeadID;
                    disbRegCode = newHead.RegHeadCode;

                    jData["DisbursementRegHeadID"] = disbRegHeadId;
                    jData["DisbursementRegCode"] = disbRegCode;

                    // Status becomes Disbursed and the disbursement ids go into the snapshot for
                    // ReversePayrollRun; the maturity rows are left as they are.
                    string updSql = "UPDATE pay_payroll SET StatusCode = @status, PayrollParameters = @json WHERE PayrollID = @pId";
                    using (var cmd = new MySqlCommand(updSql, conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@status", MySqlDbType.Int32) { Value = StatusDisbursed });
                        cmd.Parameters.Add(new MySqlParameter("@json", MySqlDbType.LongText) { Value = jData.ToString(Newtonsoft.Json.Formatting.None) });
                        cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                        cmd.ExecuteNonQuery();
                    }
                });

                // Refusal flags are checked only after the transaction returns, so a refused call
                // commits nothing.
                res.PayrollCode = payrollCode;
                if (notPosted)
                {
                    res.Success = false;
                    res.Message = "يجب ترحيل المسيَّرة محاسبياً قبل صرف الرواتب.";
                    return res;
                }
                if (alreadyDisbursed)
                {
                    res.Success = false;
                    res.Message = "تم صرف كشف الرواتب لهؤلاء العمال مسبقاً.";
                    return res;
                }

                res.Success = true;
                res.RegHeadId = disbRegHeadId;
                res.RegHeadCode = disbRegCode;
                res.Message = $"تم صرف وسداد صافي الرواتب المستحقة للموظفين بنجاح (رقم القيد: {disbRegCode}).";
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = "حدث خطأ أثناء صرف الرواتب: " + ex.Message;
            }

            return res;
        }

        /// <summary>
        /// تخليص وتوريد مستحقات التأمينات الاجتماعية (GOSI) إلى الجهة المختصة
        /// </summary>
        public OperationResult RemitDeductions(int payrollId, int paymentAccountId, int currentUserId)
        {
            var res = new OperationResult { PayrollId = payrollId };

            if (!ResolveEffectiveUser(currentUserId, out int effectiveUserId, out string supMsg))
            {
                res.Success = false;
                res.Message = supMsg;
                return res;
            }

            if (!IsEmployeeQualified(effectiveUserId, Activate.PayrollKey, "AccessKey LIKE '%G44.disburse%'"))
            {
                res.Success = false;
                res.Message = "لا توجد صلاحية تنفيذ/ترحيل الرواتب — أضف وصولاً مفوّضاً «G44.disburse» لنفسك من (منح وصول إضافي).";
                return res;
            }
            currentUserId = effectiveUserId;

            if (paymentAccountId <= 0)
            {
                res.Message = "يجب تحديد حساب الخزينة أو البنك لصرف مستحقات التأمينات والضرائب.";
                return res;
            }

            string payrollCode = string.Empty;
            bool alreadyRemitted = false;
            bool noSS = false;
            bool notPostedRemit = false;
            int remitRegHeadId = 0;
            string remitRegCode = string.Empty;

            try
            {
                _db.InTransaction((conn, tran) =>
                {
                    string selSql = "SELECT * FROM pay_payroll WHERE PayrollID = @pId";
                    DataTable dt = new DataTable();
                    using (var cmd = new MySqlCommand(selSql, conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                        using (var da = new MySqlDataAdapter(cmd)) da.Fill(dt);
                    }

                    if (dt.Rows.Count == 0) throw new InvalidOperationException("بيان الرواتب غير موجود.");

                    payrollCode = Convert.ToString(dt.Rows[0]["PayrollCode"]);
                    string paramJson = Convert.ToString(dt.Rows[0]["PayrollParameters"]);

                    // Both Posted and Disbursed runs pass, since there is no upper bound, so
                    // insurance can be remitted before or after salaries are paid.
                    if (Convert.ToInt32(dt.Rows[0]["StatusCode"]) < StatusPosted)
                    {
                        notPostedRemit = true;
                        return;
                    }

                    JObject jData = string.IsNullOrWhiteSpace(paramJson) ? new JObject() : JObject.Parse(paramJson);
                    // Duplicate remittance is blocked by the RemittanceRegHeadID key in the
                    // snapshot, not by a status, so the status column is never changed here.
                    int? existingRemitRef = jData.Value<int?>("RemittanceRegHeadID");
                    if (existingRemitRef.HasValue && existingRemitRef.Value > 0)
                    {
                        alreadyRemitted = true;
                        return;
                    }

                    // Only the social security remittance total is paid; the income tax maturity
                    // is not settled by this method.
                    decimal totalSSRemitted = jData.Value<decimal?>("TotalSocialSecurityRemittance") ?? 0m;
                    if (totalSSRemitted <= 0m)
                    {
                        noSS = true;
                        return;
                    }

                    var prv = new PostingAccountSettingsService();
                    // The account resolved here is the same social insurance payable that
                    // PostPayroll credited.
                    int acctSSPayable = ResolveAccount(conn, tran, prv, "pos2.payroll.ss", 728, "2321", "تأمينات اجتماعية (حصة العامل والمنشأة) مستحقة", "Social Insurance Payable (GOSI)");

                    int fiscalYearId = new FiscalYear().EnsureOpenYearForDate(DateTime.Now.Date);
                    var newHead = new Regs
                    {
                        RegHeadType = 6,
                        CreatedDate = DateTime.Now.Date,
                        FiscalYearID = fiscalYearId,
                        UserID = currentUserId,
                        RegHeadStatus = Status.ACTIVE,
                        RegHeadNotes = $"تسديد توريد التأمينات الاجتماعية لبيان الرواتب {payrollCode}"
                    };
                    newHead.InitializeDetailsTable();

                    // Cost center 0 is passed, so neither remittance line carries the run's cost
                    // center.
                    AddGlDetail(newHead, acctSSPayable, totalSSRemitted, 0m, $"إطفاء وتسوية رصيد استحقاق التأمينات {payrollCode}", 1, 0);
                    AddGlDetail(newHead, paymentAccountId, 0m, totalSSRemitted, $"سداد مستحقات التأمينات الاجتماعية (GOSI) للجهة المختصة {payrollCode}", 2, 0);

                    newHead.SaveManualRegInTransaction(false, conn, tran);
                    remitRegHeadId = newHead.RegHeadID;
                    remitRegCode = newHead.RegHeadCode;

                    jData["RemittanceRegHeadID"] = remitRegHeadId;
                    jData["RemittanceRegCode"] = remitRegCode;

                    // Only the JSON is updated; StatusCode stays Posted or Disbursed.
                    string upSql = "UPDATE pay_payroll SET PayrollParameters = @json WHERE PayrollID = @pId";
                    using (var cmd = new MySqlCommand(upSql, conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@json", MySqlDbType.LongText) { Value = jData.ToString(Newtonsoft.Json.Formatting.None) });
                        cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                        cmd.ExecuteNonQuery();
                    }

                    // The maturity row is found by an Arabic word in its title, the one
                    // SavePayrollRun writes for the insurance row, so changing that title text
                    // breaks this link.
                    string upCntr = "UPDATE pay_payroll_matur SET RefDocID = @rId, PaidDate = @date WHERE PayrollID = @pId AND Title LIKE '%التأمينات%'";
                    using (var cmd = new MySqlCommand(upCntr, conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@rId", MySqlDbType.Int32) { Value = remitRegHeadId });
                        cmd.Parameters.Add(new MySqlParameter("@date", MySqlDbType.Date) { Value = DateTime.Now.Date });
                        cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                        cmd.ExecuteNonQuery();
                    }
                });

                // The code is reported on every outcome; the flags are checked in the order not
                // posted, already remitted, nothing to remit.
                res.PayrollCode = payrollCode;
                if (notPostedRemit)
                {
                    res.Success = false;
                    res.Message = "يجب ترحيل المسيَّرة محاسبياً قبل توريد التأمينات.";
                    return res;
                }
                if (alreadyRemitted)
                {
                    res.Success = false;
                    res.Message = "تم تخليص وتوريد مستحقات التأمينات لبيان الرواتب هذا مسبقاً.";
                    return res;
                }
                if (noSS)
                {
                    res.Success = false;
                    res.Message = "لا توجد مستحقات تأمينات اجتماعية للتوريد في هذا البيان.";
                    return res;
                }

                res.Success = true;
                res.RegHeadId = remitRegHeadId;
                res.RegHeadCode = remitRegCode;
                res.Message = $"تم تخليص وتوريد مستحقات التأمينات الاجتماعية للمؤسسة العامة بنجاح (رقم القيد: {remitRegCode}).";
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = "حدث خطأ أثناء توريد التأمينات: " + ex.Message;
            }

            return res;
        }

        /// <summary>
        /// عكس/إلغاء (Reverse) بيان الرواتب المرحل والمعتمد بخطوات محاسبية منطقية
        /// </summary>
        public OperationResult ReversePayrollRun(int payrollId, string reason, int currentUserId)
        {
            var res = new OperationResult { PayrollId = payrollId };

            // The reason is required before identity or permission is checked, and its trimmed
            // text goes into each reversal's memo and the snapshot.
            if (string.IsNullOrWhiteSpace(reason))
            {
                res.Success = false;
                res.Message = "يرجى إدخال سبب العكس لضمان دقة الأثر الرقابي أثناء التدقيق.";
                return res;
            }

            if (!ResolveEffectiveUser(currentUserId, out int effectiveUserId, out string supMsg))
            {
                res.Success = false;
                res.Message = supMsg;
                return res;
            }

            if (!IsEmployeeQualified(effectiveUserId, Activate.PayrollKey, "AccessKey LIKE '%G44.reverse%'"))
            {
                res.Success = false;
                res.Message = "لا توجد صلاحية عكس بيان الرواتب المرحل — أضف وصولاً مفوّضاً «G44.reverse» لنفسك من (منح وصول إضافي).";
                return res;
            }

            try
            {
                // The reversal service gets only the transaction object, so its mirrored entries
                // commit or fail with the status update below.
                var reversalService = new ReversalEntryService();
                var today = DateTime.Today;

                // The fiscal year for today must be open, because the reversal entries are dated
                // today.
                _db.InTransaction((conn, tran) =>
                {
                    // التأكد من أن السنة المالية لتاريخ العكس مفتوحة
                    new FiscalYear().EnsureOpenYearForDate(today);

                    var dtHeader = new DataTable();
                    using (var cmd = new MySqlCommand("SELECT * FROM pay_payroll WHERE PayrollID = @pId", conn, tran))
                    {
                        cmd.Parameters.Add("@pId", MySqlDbType.Int32).Value = payrollId;
                        using (var da = new MySqlDataAdapter(cmd)) da.Fill(dtHeader);
                    }

                    if (dtHeader.Rows.Count == 0) throw new InvalidOperationException("بيان الرواتب غير موجود.");

                    var row = dtHeader.Rows[0];
                    int status = Convert.ToInt32(row["StatusCode"]);
                    string payrollCode = Convert.ToString(row["PayrollCode"]);
                    res.PayrollCode = payrollCode;

                    // Posted and Disbursed runs can be reversed; anything lower throws and is
                    // reported as a failure.
                    if (status < StatusPosted)
                        throw new InvalidOperationException("يمكن عكس المسيرَّات المعتمدة والمرحَّلة فقط.");

                    string paramJson = Convert.ToString(row["PayrollParameters"]);
                    JObject jData = string.IsNullOrWhiteSpace(paramJson) ? new JObject() : JObject.Parse(paramJson);

                    // عكس قيد الصرف إذا كان موجوداً
                    int? disbId = jData.Value<int?>("DisbursementRegHeadID");
                    // Entries are reversed newest first: disbursement, then remittance, then the
                    // accrual. Each live id is moved under Original… and its live key is removed,
                    // so a second reversal finds nothing to reverse and RemitDeductions can run
                    // again after reposting.
                    if (disbId.HasValue && disbId.Value > 0)
                    {
                        int revId = reversalService.PostReversalMirrored(disbId.Value, effectiveUserId, $"عكس قيد صرف بيان الرواتب {payrollCode} - السبب: {reason.Trim()}", tran, out string revCode, false, "عكس قيد صرف الرواتب");
                        jData["ReversalDisbursementRegHeadID"] = revId;
                        jData["ReversalDisbursementRegCode"] = revCode;
                        jData["OriginalDisbursementRegHeadID"] = disbId.Value;
                        jData.Remove("DisbursementRegHeadID");
                        jData.Remove("DisbursementRegCode");
                    }

                    // عكس قيد توريد التأمينات
                    int? remitId = jData.Value<int?>("RemittanceRegHeadID");
                    // Remittance is reversed only when one was recorded; runs without it skip this
                    // block.
                    if (remitId.HasValue && remitId.Value > 0)
                    {
                        int revId = reversalService.PostReversalMirrored(remitId.Value, effectiveUserId, $"عكس قيد توريد تأمينات رواتب {payrollCode} - السبب: {reason.Trim()}", tran, out string revCode, false, "عكس قيد توريد تأمينات");
                        jData["ReversalRemittanceRegHeadID"] = revId;
                        jData["ReversalRemittanceRegCode"] = revCode;
                        jData["OriginalRemittanceRegHeadID"] = remitId.Value;
                        jData.Remove("RemittanceRegHeadID");
                        jData.Remove("RemittanceRegCode");
                    }

                    // عكس قيد الترحيل الرئيسي
                    int? regId = jData.Value<int?>("RegHeadID");
                    // The accrual entry is reversed last; if the snapshot holds no RegHeadID, no
                    // accrual reversal is posted and the status still drops below.
                    if (regId.HasValue && regId.Value > 0)
                    {
                        int revId = reversalService.PostReversalMirrored(regId.Value, effectiveUserId, $"عكس قيد ترحيل بيان الرواتب {payrollCode} - السبب: {reason.Trim()}", tran, out string revCode, false, "عكس قيد ترحيل رواتب");
                        jData["ReversalRegHeadID"] = revId;
                        jData["ReversalRegCode"] = revCode;
                        jData["OriginalRegHeadID"] = regId.Value;
                        jData.Remove("RegHeadID");
                        jData.Remove("RegHeadCode");
                    }

                    // مسح الجدولة المالية القادمة
                    using (var cmd = new MySqlCommand("DELETE FROM pay_payroll_matur WHERE PayrollID = @pId", conn, tran))
                    {
                        // Every maturity row for the run is deleted. Only SavePayrollRun recreates
                        // them, so a run approved and posted again without a new save has no
                        // maturity rows.
                        cmd.Parameters.Add("@pId", MySqlDbType.Int32).Value = payrollId;
                        cmd.ExecuteNonQuery();
                    }

                    // إعادة الحالة إلى «مراجعة» بعد العكس
                    jData["IsReversed"] = true;
                    jData["ReversedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    jData["ReversedByUserID"] = effectiveUserId;
                    jData["ReversalReason"] = reason.Trim();

                    string updSql = "UPDATE pay_payroll SET StatusCode = @status, PayrollParameters = @json WHERE PayrollID = @pId";
                    using (var cmd = new MySqlCommand(updSql, conn, tran))
                    {
                        // The run goes back to Reviewed (1), so it must pass ApprovePayroll and
                        // PostPayroll again; SavePayrollRun edits are allowed once more because
                        // the status is below Posted.
                        cmd.Parameters.Add(new MySqlParameter("@status", MySqlDbType.Int32) { Value = StatusReviewed });
                        cmd.Parameters.Add(new MySqlParameter("@json", MySqlDbType.LongText) { Value = jData.ToString(Newtonsoft.Json.Formatting.None) });
                        cmd.Parameters.Add(new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId });
                        cmd.ExecuteNonQuery();
                    }
                });

                // PayrollCode was set inside the callback, so the message shows the reversed run's
                // code.
                res.Success = true;
                res.Message = $"تمت عملية عكس وإلغاء بيان الرواتب {res.PayrollCode} بنجاح. 🔄\nتم توليد قيود الأثر العكسي المتوازن وفقاً لأصول المحاسبة وحماية أثر التدقيق.";
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = "خطأ أثناء عكس المسيرَّة: " + ex.Message;
            }

            return res;
        }

        /// <summary>
        /// استحقاق الإجازات السنوية غير المستغلة للعمال في تاريخ التسوية (Accrued Unused Leave Provision)
        /// </summary>
        public OperationResult PostLeaveProvision(int workerId, decimal unusedDays, decimal dailyRate, int currentUserId)
        {
            // This operation is not tied to a payroll run, so PayrollId stays 0 in the result.
            var res = new OperationResult();

            if (!ResolveEffectiveUser(currentUserId, out int effectiveUserId, out string supMsg))
            {
                res.Success = false;
                res.Message = supMsg;
                return res;
            }

            if (!IsEmployeeQualified(effectiveUserId, Activate.PayrollKey, "AccessKey LIKE '%G44.disburse%'"))
            {
                res.Success = false;
                res.Message = "لا توجد صلاحية تنفيذ التسويات (استحقاق الإجازات) — أضف وصولاً مفوّضاً «G44.disburse» لنفسك من (منح وصول إضافي).";
                return res;
            }
            currentUserId = effectiveUserId;

            // Both inputs must be positive; zero or negative days or rate refuse the posting
            // before any account or name lookup.
            if (unusedDays <= 0m || dailyRate <= 0m)
            {
                res.Message = "لا توجد أيام إجازة متراكمة لتسويتها حسابياً.";
                return res;
            }

            // The engine computes the amount from days and daily rate before any database work.
            decimal amount = Ias19PayrollEngine.CalculateAccumulatedLeaveProvision(unusedDays, dailyRate);

            try
            {
                string workerName = "عامل غير معروف";
                // The name is read outside the transaction; an unknown worker id keeps the
                // placeholder name and the provision is still posted.
                object nameObj = _db.ExecuteScalar("SELECT FirstName FROM wp_worker WHERE WorkerID = @pId", new MySqlParameter("@pId", MySqlDbType.Int32) { Value = workerId });
                if (nameObj != null && nameObj != DBNull.Value) workerName = Convert.ToString(nameObj);

                int regHeadId = 0;
                string regHeadCode = string.Empty;

                _db.InTransaction((conn, tran) =>
                {
                    var prv = new PostingAccountSettingsService();
                    // Debits the leave expense and credits the leave provision by the same amount,
                    // with cost center 0 and today's date; the worker appears only in the memo
                    // text.
                    int acctVacExpense = ResolveAccount(conn, tran, prv, "pos2.payroll.vacexp", 1152, "521", "مصروف الإجازات السنوية", "Vacation Expense");
                    int acctVacProvision = ResolveAccount(conn, tran, prv, "pos2.payroll.vacprov", 1114, "2521", "مخصص رصيد الإجازات المستحقة", "Accrued Leave Provision");
                    int fiscalYearId = new FiscalYear().EnsureOpenYearForDate(DateTime.Now.Date);

                    var newHead = new Regs
                    {
                        RegHeadType = 6,
                        CreatedDate = DateTime.Now.Date,
                        FiscalYearID = fiscalYearId,
                        UserID = currentUserId,
                        RegHeadStatus = Status.ACTIVE,
                        RegHeadNotes = $"قيد استحقاق وإثبات مخصص الإجازات غير المستغلة لعامل {workerName}"
                    };
                    newHead.InitializeDetailsTable();

                    AddGlDetail(newHead, acctVacExpense, amount, 0m, $"إثبات مصروف مخصص إجازة مستحقة ({unusedDays} يوم) - {workerName}", 1, 0);
                    AddGlDetail(newHead, acctVacProvision, 0m, amount, $"قيد مخصص إجازات مستحقة عامل {workerName}", 2, 0);

                    newHead.SaveManualRegInTransaction(false, conn, tran);
                    regHeadId = newHead.RegHeadID;
                    regHeadCode = newHead.RegHeadCode;
                });

                // The result carries the new entry's id and code so the caller can show or open
                // it.
                res.Success = true;
                res.RegHeadId = regHeadId;
                res.RegHeadCode = regHeadCode;
                res.Message = $"تم إثبات مخصص الإجازات بملبغ {amount:N2} د.ل بنجاح (رقم القيد الآلي: {regHeadCode}).";
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = "خطأ أثناء استحقاق الإجازات: " + ex.Message;
            }

            return res;
        }

        /// <summary>
        /// قائمة مسيرات الرواتب مع ملخصاتها المالية وحالاتها
        /// </summary>
        public List<PayrollRunHeader> GetPayrollRuns()
        {
            var list = new List<PayrollRunHeader>();
            DataTable dt = new DataTable();
            // The LEFT JOIN keeps runs that have no cost center; their CostCenterName becomes an
            // empty string. Runs are listed newest id first.
            _db.GetData(
                @"SELECT p.*, cc.CenterName AS CostCenterName
                  FROM pay_payroll p
                  LEFT JOIN cost_center cc ON cc.CenterID = p.CostCenterID
                  ORDER BY p.PayrollID DESC", null, dt);

            foreach (DataRow row in dt.Rows)
            {
                string paramJson = Convert.ToString(row["PayrollParameters"]);
                // Malformed JSON in any row throws out of this method; a blank value becomes an
                // empty object.
                JObject jData = string.IsNullOrWhiteSpace(paramJson) ? new JObject() : JObject.Parse(paramJson);
                int status = Convert.ToInt32(row["StatusCode"]);

                // A code outside 0–4 keeps the Draft text.
                string statusText = "مسودة";
                switch (status)
                {
                    case StatusDraft:
                        statusText = "مسودة";
                        break;
                    case StatusReviewed:
                        statusText = "قيد المراجعة";
                        break;
                    case StatusApproved:
                        statusText = "معتمد";
                        break;
                    case StatusPosted:
                        statusText = "مرحَّل";
                        break;
                    case StatusDisbursed:
                        statusText = "مصروف";
                        break;
                }

                // PeriodStart is the fallback source for Year and Month when the snapshot lacks
                // them.
                DateTime startDate = Convert.ToDateTime(row["PeriodStart"]);

                // Snapshot values win where present: gross falls back to the TotalGross column,
                // net, employer cost and count fall back to 0, and the entry ids are null before
                // posting or after a reversal removes their keys.
                list.Add(new PayrollRunHeader
                {
                    PayrollId = Convert.ToInt32(row["PayrollID"]),
                    PayrollCode = Convert.ToString(row["PayrollCode"]),
                    Title = Convert.ToString(row["Title"]),
                    Year = jData.Value<int?>("Year") ?? startDate.Year,
                    Month = jData.Value<int?>("Month") ?? startDate.Month,
                    StartDate = startDate,
                    EndDate = Convert.ToDateTime(row["PeriodEnd"]),
                    CenterId = row["CostCenterID"] != DBNull.Value ? (int?)Convert.ToInt32(row["CostCenterID"]) : null,
                    CostCenterName = Convert.ToString(row["CostCenterName"]),
                    Status = status,
                    StatusText = statusText,
                    GrossTotal = jData.Value<decimal?>("TotalGrossSalary") ?? Convert.ToDecimal(row["TotalGross"]),
                    NetTotal = jData.Value<decimal?>("TotalNetPayable") ?? 0m,
                    EmployerCostTotal = jData.Value<decimal?>("TotalEmployerCost") ?? 0m,
                    EmployeeCount = jData.Value<int?>("TotalEmployees") ?? 0,
                    RegHeadId = jData.Value<int?>("RegHeadID"),
                    DisbursementRegHeadId = jData.Value<int?>("DisbursementRegHeadID"),
                    RemittanceRegHeadId = jData.Value<int?>("RemittanceRegHeadID"),
                    ApprovedBy = row["ApprovedBy"] != DBNull.Value ? (int?)Convert.ToInt32(row["ApprovedBy"]) : null,
                    ApprovedAt = row["ApprovedAt"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(row["ApprovedAt"]) : null,
                    Notes = Convert.ToString(row["Notes"])
                });
            }
            return list;
        }

        /// <summary>
        /// تفاصيل رواتب الموظفين لمسير محدد: من لقطة JSON أولاً، وإلا من أسطر المسير
        /// </summary>
        public List<Ias19PayrollEngine.EmployeeSalaryResult> GetPayrollLines(int payrollId)
        {
            var list = new List<Ias19PayrollEngine.EmployeeSalaryResult>();
            // Returns per-worker results, preferring the EmployeeDetails array saved in the
            // snapshot.
            DataTable dt = new DataTable();
            _db.GetData(
                "SELECT PayrollParameters FROM pay_payroll WHERE PayrollID = @pId",
                new[] { new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId } }, dt);

            // A missing run or a NULL snapshot skips straight to the line table.
            if (dt.Rows.Count > 0 && dt.Rows[0]["PayrollParameters"] != DBNull.Value)
            {
                string paramJson = Convert.ToString(dt.Rows[0]["PayrollParameters"]);
                if (!string.IsNullOrWhiteSpace(paramJson))
                {
                    try
                    {
                        var details = JObject.Parse(paramJson)["EmployeeDetails"] as JArray;
                        if (details != null && details.Count > 0)
                        {
                            // The array was written with JArray.FromObject from the same result
                            // type in SavePayrollRun, so the property names round-trip; any parse
                            // error is swallowed and the line table is used instead.
                            return details.ToObject<List<Ias19PayrollEngine.EmployeeSalaryResult>>();
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Fallback for runs whose snapshot has no worker details, read in LineNo order.
            DataTable dtLines = new DataTable();
            _db.GetData(
                "SELECT * FROM pay_payroll_lines WHERE PayrollID = @pId ORDER BY LineNo",
                new[] { new MySqlParameter("@pId", MySqlDbType.Int32) { Value = payrollId } }, dtLines);

            foreach (DataRow row in dtLines.Rows)
            {
                string memo = Convert.ToString(row["Notes"]);
                // Only notes beginning with "{" are tried as JSON; lines written by SavePayrollRun
                // start with "PayrollJSON:" and go to the column mapping below.
                if (!string.IsNullOrWhiteSpace(memo) && memo.Trim().StartsWith("{"))
                {
                    try
                    {
                        var parsed = JsonConvert.DeserializeObject<Ias19PayrollEngine.EmployeeSalaryResult>(memo);
                        if (parsed != null)
                        {
                            list.Add(parsed);
                            continue;
                        }
                    }
                    catch
                    {
                    }
                }

                // The mapping fills WorkerId from the AccountID column, which SavePayrollRun
                // writes as NULL, so those rows get 0; DisplayName is the "name (code)" text, and
                // only gross and net are restored.
                list.Add(new Ias19PayrollEngine.EmployeeSalaryResult
                {
                    WorkerId = row["AccountID"] != DBNull.Value ? Convert.ToInt32(row["AccountID"]) : 0,
                    DisplayName = Convert.ToString(row["Description"]),
                    GrossSalary = Convert.ToDecimal(row["Debit"]),
                    NetPayable = Convert.ToDecimal(row["Credit"])
                });
            }
            return list;
        }

        #endregion

        #region Accounting / GL Helpers

        /// <summary>
        /// الإعداد أولاً: pos2.payroll.* في «العمليات ← نقاط الترحيل المحاسبي»،
        /// وإلا البحث في شجرة الحسابات بشرط FixLevel>=3 و IsGroup=0.
        /// </summary>
        private int ResolveAccount(MySqlConnection conn, MySqlTransaction tran, PostingAccountSettingsService pas,
                                   string pointKey, int legacyId, string aliasCode, string nameStartsWith, string nameEnglishStartsWith)
        {
            // The posting-settings service is consulted first with the point key, legacy id and
            // alias code, and any positive result wins.
            if (pas != null && !string.IsNullOrWhiteSpace(pointKey))
            {
                int viaSettings = pas.ResolveAccount(pointKey, legacyId, aliasCode);
                if (viaSettings > 0)
                {
                    return viaSettings;
                }
            }
            // Without a configured point, the chart lookup either finds an account or throws.
            return GetAccountIdOrThrow(conn, tran, aliasCode, nameStartsWith, nameEnglishStartsWith);
        }

        private int GetAccountIdOrThrow(MySqlConnection conn, MySqlTransaction tran, string aliasCode, string nameStartsWith, string nameEnglishStartsWith)
        {
            // The same query runs first with the alias code and then with the Arabic name; each
            // matches AddNum or AccountName exactly, not as a prefix. Only non-group accounts at
            // FixLevel 3 or deeper qualify, an AddNum match outranks a name match, and ties go to
            // the highest AccountID. Example: accounts 40 and 55 both with AddNum 2311 gives 55.
            string querySql = @"
                SELECT AccountID FROM account 
                WHERE (AddNum = @alias OR AccountName = @alias)
                  AND FixLevel >= 3 
                  AND IsGroup = 0 
                ORDER BY 
                    CASE WHEN AddNum = @alias THEN 1 ELSE 2 END ASC,
                    AccountID DESC
                LIMIT 1";
            using (var cmd = new MySqlCommand(querySql, conn, tran))
            {
                cmd.Parameters.Add(new MySqlParameter("@alias", MySqlDbType.VarChar) { Value = aliasCode });
                object obj = cmd.ExecuteScalar();
                if (obj != null && obj != DBNull.Value)
                {
                    return Convert.ToInt32(obj);
                }
            }

            // Second attempt: the Arabic name is bound to the same @alias parameter, so it can
            // also match an AddNum.
            using (var cmd = new MySqlCommand(querySql, conn, tran))
            {
                cmd.Parameters.Add(new MySqlParameter("@alias", MySqlDbType.VarChar) { Value = nameStartsWith });
                object obj = cmd.ExecuteScalar();
                if (obj != null && obj != DBNull.Value)
                {
                    return Convert.ToInt32(obj);
                }
            }

            // Last attempt matches the English name as a prefix through LIKE with a trailing %.
            string sql2 = @"
                SELECT AccountID FROM account 
                WHERE FixLevel >= 3 
                  AND IsGroup = 0 
                  AND AccountNameEnglish LIKE @enName
                ORDER BY AccountID DESC LIMIT 1";
            using (var cmd = new MySqlCommand(sql2, conn, tran))
            {
                cmd.Parameters.Add(new MySqlParameter("@enName", MySqlDbType.VarChar) { Value = nameEnglishStartsWith + "%" });
                object obj = cmd.ExecuteScalar();
                if (obj != null && obj != DBNull.Value)
                {
                    return Convert.ToInt32(obj);
                }
            }

            // Thrown inside the caller's transaction, this ends the whole posting as a failed
            // result naming the missing account.
            throw new InvalidOperationException($"حساب ({aliasCode}) \"{nameStartsWith}\" غير موجود في شجرة الحسابات المحاسبية. يرجى برمجة الحساب أولاً.");
        }

        private void AddGlDetail(Regs payHead, int accountId, decimal debit, decimal credit, string memo, int seq, int costCenterId)
        {
            // Dt_Details exists only after InitializeDetailsTable. Each row is marked "ADD" with
            // an empty RefDocID, and callers fill one of debit or credit and leave the other 0.
            System.Data.DataRow row = payHead.Dt_Details.NewRow();
            row["AccountID"] = accountId;
            row["Debit"] = debit;
            row["Credit"] = credit;
            row["RowMemo"] = memo;
            row["RowStatus"] = "ADD";
            row["RowIndex"] = seq;
            row["RefDocID"] = string.Empty;
            // Non-positive cost centers are stored as 0, which is also what the callers pass when
            // the run has none.
            row["RegCenterID"] = costCenterId > 0 ? costCenterId : 0;
            payHead.Dt_Details.Rows.Add(row);
        }

        #endregion

        /// <summary>
        /// Every public step returns this instead of throwing. Success defaults to false, so early
        /// returns that never set it still report failure.
        /// </summary>
        public sealed class OperationResult
        {
            /// <summary>
            /// Callers should test Success; Message is filled on success and on failure alike.
            /// </summary>
            public bool Success { get; set; }
            public string Message { get; set; }
            public int PayrollId { get; set; }
            public string PayrollCode { get; set; }
            public int RegHeadId { get; set; }
            public string RegHeadCode { get; set; }
        }

        /// <summary>
        /// Read model for the run list, filled only by GetPayrollRuns from the header row and its
        /// JSON snapshot.
        /// </summary>
        public sealed class PayrollRunHeader
        {
            public int PayrollId { get; set; }
            public string PayrollCode { get; set; }
            public string Title { get; set; }
            public int Year { get; set; }
            public int Month { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public int? CenterId { get; set; }
            public string CostCenterName { get; set; }
            public int Status { get; set; }
            public string StatusText { get; set; }
            public decimal GrossTotal { get; set; }
            public decimal NetTotal { get; set; }
            public decimal EmployerCostTotal { get; set; }
            public int EmployeeCount { get; set; }
            public int? RegHeadId { get; set; }
            public int? DisbursementRegHeadId { get; set; }
            public int? RemittanceRegHeadId { get; set; }
            public int? ApprovedBy { get; set; }
            public DateTime? ApprovedAt { get; set; }
            public string Notes { get; set; }
        }
    }
}
