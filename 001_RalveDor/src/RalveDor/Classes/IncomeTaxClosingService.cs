/*
 * Computes and records income tax during accounting closing. ComputeWorksheet turns pre-tax
 * profit, differences, loss carryforward and either a rate or an assessed amount into the current
 * tax due and the adjustment against tax already booked; GetConfiguredTaxRatePercent supplies a
 * validated rate. LoadTaxExpenseSplit sums posted ledger lines on tax expense accounts into
 * current, deferred and prior-year parts, optionally inside a caller's transaction through
 * LoadData. PostPriorYearAdjustment validates an amount and reason, posts a two-line entry at
 * company cost-center level and writes a matching DaqiqTax row in one transaction, then writes an
 * audit record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.Settings;
using RalveDor.Models;

namespace RalveDor.Classes
{
    public sealed class IncomeTaxClosingService
    {
        public const string TaxRateSettingKey = "Closing.IncomeTax.RatePercent";
        public const decimal DefaultTaxRatePercent = 15m;
        /// <summary>
        /// A loss carryforward may offset at most this share of positive taxable income before
        /// loss.
        /// </summary>
        public const decimal LossOffsetCapShare = 0.50m;
        public const string PriorYearRunKind = "TAXPY";
        public const string PriorYearNoteMarker = "[TAX_PRIOR_YEAR]";

        public sealed class TaxWorksheetInput
        {
            public decimal ProfitBeforeTax { get; set; }
            public decimal RatePercent { get; set; }
            public decimal PermanentDifferences { get; set; }
            public decimal TemporaryDifferences { get; set; }
            public decimal LossCarryforwardAvailable { get; set; }
            /// <summary>
            /// When set, this replaces the rate-based calculation in ComputeWorksheet; a negative
            /// assessment is treated as zero.
            /// </summary>
            public decimal? AssessedCurrentTax { get; set; }
            /// <summary>
            /// Tax already booked for the period. NewCurrentTaxAdjustment is due tax minus this, so
            /// it is negative when more was booked than is due.
            /// </summary>
            public decimal ExistingCurrentTax { get; set; }
        }

        public sealed class TaxWorksheetResult
        {
            public decimal TaxableBeforeLoss { get; set; }
            public decimal LossUsed { get; set; }
            public decimal TaxableIncome { get; set; }
            public decimal DueCurrentTax { get; set; }
            public decimal NewCurrentTaxAdjustment { get; set; }
            public bool FromAssessment { get; set; }
        }

        public sealed class TaxExpenseSplit
        {
            public decimal Current { get; set; }
            public decimal Deferred { get; set; }
            public decimal PriorYear { get; set; }
            /// <summary>
            /// Recomputed and rounded on each read, so it follows any later change to the three
            /// parts.
            /// </summary>
            public decimal Total => RoundToMoney(Current + Deferred + PriorYear);
        }

        public sealed class PriorYearAdjustmentResult
        {
            /// <summary>
            /// Stays false on the zero-amount and short-reason early returns and on every caught
            /// failure; Message then explains why.
            /// </summary>
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; } = string.Empty;
        }

        private readonly DatabaseAccess _db;

        /// <summary>
        /// Without an injected instance a new DatabaseAccess is created; both LoadData and the
        /// posting transaction use it.
        /// </summary>
        public IncomeTaxClosingService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
        }

        /// <summary>
        /// Reads the rate from settings, falling back to DefaultTaxRatePercent. A read failure is
        /// logged and rethrown as a user-facing InvalidOperationException that carries the original
        /// as its inner exception, so callers never compute with a guessed rate.
        /// </summary>
        public static decimal GetConfiguredTaxRatePercent()
        {
            decimal rate;
            try
            {
                rate = DaqiqSettingsService.GetDecimal(TaxRateSettingKey, DefaultTaxRatePercent);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Accounting,
                    "tax_rate_read",
                    null,
                    "AccountingClosing",
                    "GetConfiguredTaxRatePercent",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);

                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "تعذر قراءة نسبة الضريبة المعتمدة. يرجى مراجعة إعدادات المحاسبة والمحاولة مرة أخرى." +
                    Environment.NewLine +
                    "No calculation was completed because the approved tax-rate setting could not be read. Please review the accounting settings and try again.",
                    ex));
            }

            // Both ends are allowed: 0% and 100% pass, while -1% or 100.5% stop the caller before
            // any tax entry is changed.
            if (rate < 0m || rate > 100m)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "نسبة الضريبة المعتمدة غير صالحة: " + rate.ToString("0.##", CultureInfo.InvariantCulture) +
                    "%. يجب أن تكون النسبة بين 0% و100%." + Environment.NewLine +
                    "The configured tax rate must be between 0% and 100%. No tax entry was changed."));
            }

            return rate;
        }

        /// <summary>
        /// Example with RatePercent 20: profit 1000, permanent 200 and temporary -100 give 1100
        /// taxable before loss. With 800 loss available the cap is 550, so LossUsed is 550 and
        /// TaxableIncome is 550, giving due tax of 110; with 50 already booked the adjustment is
        /// 60. A null input returns an all-zero result.
        /// </summary>
        public static TaxWorksheetResult ComputeWorksheet(TaxWorksheetInput input)
        {
            var result = new TaxWorksheetResult();
            if (input == null)
                return result;

            result.TaxableBeforeLoss = RoundToMoney(input.ProfitBeforeTax
                + input.PermanentDifferences
                + input.TemporaryDifferences);

            decimal lossAvailable = Math.Max(0m, input.LossCarryforwardAvailable);
            // A negative loss balance and a negative taxable base are both clamped to zero, so a
            // loss-making year uses no carryforward and has zero taxable income.
            decimal taxablePositive = Math.Max(0m, result.TaxableBeforeLoss);
            result.LossUsed = RoundToBaseCurrency(Math.Min(lossAvailable, taxablePositive * LossOffsetCapShare));
            result.TaxableIncome = RoundToMoney(Math.Max(0m, result.TaxableBeforeLoss - result.LossUsed));

            // An assessment wins over the rate even when it is zero; FromAssessment tells the
            // caller which path produced DueCurrentTax.
            if (input.AssessedCurrentTax.HasValue)
            {
                result.DueCurrentTax = RoundToBaseCurrency(Math.Max(0m, input.AssessedCurrentTax.Value));
                result.FromAssessment = true;
            }
            else
            {
                decimal ratePercent = input.RatePercent;
                // A zero or negative rate yields no tax rather than a negative tax.
                result.DueCurrentTax = ratePercent > 0
                    ? RoundToBaseCurrency(result.TaxableIncome * ratePercent / 100m)
                    : 0m;
            }

            result.NewCurrentTaxAdjustment = RoundToMoney(result.DueCurrentTax - input.ExistingCurrentTax);
            return result;
        }

        /// <summary>
        /// Returns zeros without touching the database when no usable account ID is given;
        /// otherwise it runs a single aggregate query.
        /// </summary>
        public TaxExpenseSplit LoadTaxExpenseSplit(
            IEnumerable<int> taxExpenseAccountIds,
            int fiscalYearId,
            DateTime dateFrom,
            DateTime dateTo,
            bool excludeClosedHeads,
            int? costCenterId = null,
            MySqlTransaction transaction = null)
        {
            var split = new TaxExpenseSplit();
            var ids = new List<int>();
            if (taxExpenseAccountIds != null)
            {
                foreach (int id in taxExpenseAccountIds)
                {
                    // Non-positive IDs are dropped and duplicates are kept once, so each account
                    // gets exactly one parameter.
                    if (id > 0 && !ids.Contains(id))
                        ids.Add(id);
                }
            }

            if (ids.Count == 0)
                return split;

            // The upper bound is the day after dateTo and is compared with < in the query, so
            // entries at any time on dateTo are included.
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@from", MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter("@toEx", MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) },
                new MySqlParameter(PostedEntriesSqlFilter.StatusEnumParameterName, MySqlDbType.VarChar) { Value = PostedEntriesSqlFilter.PostedEnumValue },
                new MySqlParameter(PostedEntriesSqlFilter.StatusParameterName, MySqlDbType.VarChar) { Value = PostedEntriesSqlFilter.PostedValue },
                new MySqlParameter("@prepaidType", MySqlDbType.Int32) { Value = ClosingEntryContract.RegHeadType }
            };

            // Each account gets its own named parameter (@taxId0, @taxId1 and so on), so the IN
            // list holds parameter names, never values.
            var inClauses = new List<string>();
            for (int i = 0; i < ids.Count; i++)
            {
                string name = "@taxId" + i.ToString(CultureInfo.InvariantCulture);
                inClauses.Add(name);
                parameters.Add(new MySqlParameter(name, MySqlDbType.Int32) { Value = ids[i] });
            }

            // A fiscal year or cost center of 0 or less adds no filter on that dimension.
            string fyFilter = string.Empty;
            if (fiscalYearId > 0)
            {
                fyFilter = " AND ld.regFYear_ID = @fy";
                parameters.Add(new MySqlParameter("@fy", MySqlDbType.Int32) { Value = fiscalYearId });
            }

            string costCenterFilter = string.Empty;
            if (costCenterId.HasValue && costCenterId.Value > 0)
            {
                costCenterFilter = " AND (" + CostCenterHierarchyService.Condition("rh.RegHeadCostCenter_ID", costCenterId.Value, "@costCenterID") + ")";
                parameters.Add(new MySqlParameter("@costCenterID", MySqlDbType.Int32) { Value = costCenterId.Value });
            }

            string closedHeadFilter = string.Empty;
            // When requested, heads whose type equals ClosingEntryContract.RegHeadType are left
            // out; IFNULL makes a missing type count as 0, so those heads stay included.
            if (excludeClosedHeads)
            {
                closedHeadFilter = " AND IFNULL(rh.RegHeadType, 0) <> @prepaidType";
            }

            // Current tax is the net debit balance of the matching lines. Deleted heads are
            // dropped in the join, and only posted lines pass the appended PostedEntriesSqlFilter
            // clause.
            string sql = @"
SELECT
    SUM(ld.daqiqDebit - ld.daqiqCredit) AS currentTax,
    SUM(ld.daqiqDeferredTax) AS deferredTax,
    SUM(ld.daqiqpriorTax) AS priorTax
FROM DaqiqRegLD ld
INNER JOIN DaqiqRegHead rh
    ON rh.ID = ld.regID
   AND IFNULL(rh.RegHeadDeleted, 0) = 0
WHERE ld.regAcc_ID IN (" + string.Join(",", inClauses) + @")
  AND rh.RegHeadDate >= @from
  AND rh.RegHeadDate <  @toEx" + fyFilter + costCenterFilter + closedHeadFilter + PostedEntriesSqlFilter.Clause("ld") + ";";

            DataTable dt = LoadData(sql, parameters.ToArray(), transaction);
            // SUM over no matching rows returns NULL, which ToDecimalOrZero turns into 0 for each
            // part.
            if (dt != null && dt.Rows.Count > 0)
            {
                split.Deferred = RoundToMoney(ToDecimalOrZero(dt.Rows[0]["deferredTax"]));
                split.PriorYear = RoundToMoney(ToDecimalOrZero(dt.Rows[0]["priorTax"]));
                split.Current = RoundToMoney(ToDecimalOrZero(dt.Rows[0]["currentTax"]));
            }

            return split;
        }

        /// <summary>
        /// Posts a prior-year correction into the currently open year. Positive values
        /// recognise additional tax as a debit; negative values reverse recognised tax
        /// as a credit.
        /// </summary>
        public PriorYearAdjustmentResult PostPriorYearAdjustment(
            DateTime postingDate,
            decimal signedAmount,
            string reason,
            int userId)
        {
            // Both early exits below return Success false with an explanatory message and create
            // nothing.
            var result = new PriorYearAdjustmentResult();
            decimal amount = RoundToMoney(signedAmount);
            // After RoundToMoney, any absolute value below 0.005 counts as zero and nothing is
            // posted.
            if (Math.Abs(amount) < 0.005m)
            {
                result.Message = "مبلغ تسوية السنوات السابقة صفر، ولم يُنشأ أي قيد.\r\nThe prior-year adjustment is zero, so no entry was created.";
                return result;
            }

            // The reason is trimmed before its length is checked, so padding spaces do not count
            // toward the 10 characters.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 10)
            {
                result.Message = "أدخل سبب تسوية السنوات السابقة بوضوح لا يقل عن 10 أحرف.\r\nEnter a clear prior-year adjustment reason of at least 10 characters. No changes were saved.";
                return result;
            }

            // Catch order matters: user-facing validation messages are passed through unchanged
            // first, then MySQL error 1062 (duplicate key) is reported as an already recorded
            // adjustment, and any other exception is logged with its reference appended to a
            // generic message.
            try
            {
                var settingsService = new PostingAccountSettingsService();
                // Both accounts come from posting settings with no fallback account; any exception
                // marked user-facing while resolving them becomes the result message.
                int currentAccount = settingsService.ResolveRequiredAccount(
                    PostingAccountSettingsService.KeyIncomeTaxCurrentExpense,
                    "مصروف الضريبة الحالي",
                    fallbackAccountId: 0);
                int adjustmentAccount = settingsService.ResolveRequiredAccount(
                    PostingAccountSettingsService.KeyIncomeTaxPriorYearExpense,
                    "مصروف ضريبة سنوات سابقة",
                    fallbackAccountId: 0);

                var fy = new FiscalYear();
                // The entry goes into the fiscal year returned for the posting date, not into the
                // prior year being corrected.
                int currentFyId = fy.EnsureOpenYearForDate(postingDate.Date);
                decimal absoluteAmount = Math.Abs(amount);
                string cleanReason = reason.Trim();
                var lines = new List<Regs.RegPostingLine>();
                // The sign picks the direction. A positive amount debits the current tax expense
                // account and credits the prior-year account. For -250, the prior-year account is
                // debited 250 and the current account credited 250, so both lines balance at the
                // absolute value.
                if (amount > 0)
                {
                    lines.Add(CreatePostingLine(currentAccount, absoluteAmount, 0m,
                        "تحميل الفترة الحالية بمخصص تسوية ضريبة سنوات سابقة", 1));
                    lines.Add(CreatePostingLine(adjustmentAccount, 0m, absoluteAmount,
                        "الاعتراف بزيادة ضريبة سنوات مالية سابقة", 2));
                }
                else
                {
                    lines.Add(CreatePostingLine(adjustmentAccount, absoluteAmount, 0m,
                        "تخفيض مخصص ضريبة سنوات مالية سابقة", 1));
                    lines.Add(CreatePostingLine(currentAccount, 0m, absoluteAmount,
                        "تخفيض ضريبة الفترة الحالية", 2));
                }

                string notes = PriorYearNoteMarker + " " + cleanReason;
                var reg = new Regs();
                // Posting the entry and inserting the DaqiqTax row share one InTransaction
                // callback and its transaction. An exception anywhere in the callback leaves it
                // before the result fields are filled.
                _db.InTransaction((connection, transaction) =>
                {
                    int regHeadId;
                    // The using block forces the session cost center to company level only while
                    // PostFromLines runs, and restores it even if posting throws.
                    using (new CompanyLevelPostingScope())
                    {
                        regHeadId = reg.PostFromLines(
                            regHeadRef: ClsMain.Instance.GetRefCode(), regHeadType: 6, regHeadNotes: notes,
                            regHeadStatus: Regs.SistemNameValue, userId: userId, fiscalYearId: currentFyId, costCenterId: null,
                            createdDate: postingDate.Date.AddHours(12),
                            lines: lines, transaction: transaction);
                    }
                    // A non-positive head ID is treated as failure and thrown, so no DaqiqTax row
                    // is written for an entry that was not created.
                    if (regHeadId <= 0)
                        throw new InvalidOperationException("لم يتم إنشاء قيد تسوية السنوات السابقة.\r\nThe prior-year adjustment entry was not created.");

                    const string costSql = @"
INSERT INTO DaqiqTax
    (RegHeadID, TaxKind, CalculationDate, FiscalYearID, SystemProfit, TaxableIncome,
     TaxOnIncome, adjustmentAmount, PriorYearTax_Amount, stampDuty_Amount, realEstateTax_Amount, RunKind,
     PriorYearReason, CreatedBy, IsDeleted)
VALUES
    (@head, 'adjustment', @date, @fy, 0, 0, 0, @amount, @priorAmount, 0, 0, @kind, @reason, @userId, 0);";
                    using (var command = new MySqlCommand(costSql, connection, transaction))
                    {
                        command.Parameters.Add(new MySqlParameter("@kind", MySqlDbType.VarChar) { Value = PriorYearRunKind });
                        command.Parameters.Add(new MySqlParameter("@fy", MySqlDbType.Int32) { Value = currentFyId });
                        command.Parameters.Add(new MySqlParameter("@date", MySqlDbType.Date) { Value = postingDate.Date });
                        command.Parameters.Add(new MySqlParameter("@head", MySqlDbType.Int32) { Value = regHeadId });
                        command.Parameters.Add(new MySqlParameter("@amount", MySqlDbType.Decimal) { Value = amount });
                        // The signed amount goes into both adjustmentAmount and
                        // PriorYearTax_Amount, so a reversal is stored as a negative value;
                        // RunKind is set from PriorYearRunKind.
                        command.Parameters.Add(new MySqlParameter("@priorAmount", MySqlDbType.Decimal) { Value = amount });
                        command.Parameters.Add(new MySqlParameter("@reason", MySqlDbType.Text) { Value = cleanReason });
                        command.Parameters.Add(new MySqlParameter("@userId", MySqlDbType.Int32) { Value = userId });
                        command.ExecuteNonQuery();
                    }
                    result.RegHeadID = regHeadId;
                    // RegHeadCode is read from the Regs instance after PostFromLines has run on
                    // it.
                    result.RegHeadCode = reg.RegHeadCode;
                });

                result.Success = true;
                result.Message = "تم حفظ تسوية السنوات السابقة. رقم القيد: " + result.RegHeadCode;
                // Audit logging runs after the transaction and in its own try, so an audit failure
                // is logged but neither undoes the saved entry nor changes Success.
                try
                {
                    new AuditTrailService(_db).Log("PriorYearTaxAdjustment", "Save", Convert.ToString(result.RegHeadID),
                        "تسوية السنوات السابقة #" + result.RegHeadCode + " بمبلغ " + amount.ToString("F3", CultureInfo.InvariantCulture) + "؛ السبب: " + cleanReason,
                        userId, currentFyId);
                }
                catch (Exception auditException)
                {
                    DaqiqErrorHandling.TryLogException(auditException, DaqiqErrorCategory.Accounting, "prior_year_adjustment_audit", null, "AccountingClosing", "PriorYearTaxAdjustment", null, null, null, DaqiqErrorSeverity.Error);
                }
            }
            catch (OperationCanceledException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
            }
            catch (Exception ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
            }
            catch (MySqlException ex) when (ex.Number == 1062)
            {
                result.Message = "تم تسجيل هذه التسوية بالفعل. لم يتم إنشاء قيد مكرر.\r\nThis adjustment was already recorded. No duplicate entry was created.";
            }
            catch (Exception ex)
            {
                string category = DaqiqErrorHandling.LogException(ex, DaqiqErrorCategory.Accounting, "prior_year_tax_adjustment", null, "AccountingClosing", "PriorYearTaxAdjustment", null, null, null, DaqiqErrorSeverity.Error);
                result.Message = "تعذر حفظ تسوية السنوات السابقة. لم يتم اعتماد إي تغيير." + (string.IsNullOrWhiteSpace(category) ? string.Empty : Environment.NewLine + "Reference: " + category + ".");
            }
            return result;
        }

        private static Regs.RegPostingLine CreatePostingLine(int accountId, decimal debit, decimal credit, string notes, int lineNo)
        {
            return new Regs.RegPostingLine
            {
                AccID = accountId,
                Debit = debit,
                Credit = credit,
                RegType = "تسوية السنوات المالية السابقة",
                Notes = notes,
                LineNo = lineNo
            };
        }

        /// <summary>
        /// With a transaction, the query runs on that transaction's connection, so it can see rows
        /// written earlier in the same uncommitted transaction; without one, it goes through
        /// DatabaseAccess.GetData.
        /// </summary>
        private DataTable LoadData(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            var dt = new DataTable();
            if (transaction != null)
            {
                using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    command.Parameters.AddRange(parameters);
                    using (var adapter = new MySqlDataAdapter(command))
                    {
                        adapter.Fill(dt);
                    }
                }
            }
            else
            {
                _db.GetData(sql, parameters, dt);
            }

            return dt;
        }

        /// <summary>
        /// Also used by TaxExpenseSplit.Total. In ComputeWorksheet, LossUsed and DueCurrentTax use
        /// RoundToBaseCurrency instead, and the other amounts use this.
        /// </summary>
        internal static decimal RoundToMoney(decimal value)
        {
            return DaqiqDecimalPrecision.RoundToMoney(value);
        }

        private static decimal RoundToBaseCurrency(decimal value)
        {
            return DaqiqDecimalPrecision.RoundToBaseCurrency(value);
        }

        private static decimal ToDecimalOrZero(object value)
        {
            // Null and DBNull become 0; any other value is converted using the invariant culture.
            if (value == null || value == DBNull.Value)
                return 0m;
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
    }
}
