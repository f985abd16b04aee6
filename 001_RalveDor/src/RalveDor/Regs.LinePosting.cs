/*
 * Posts a double-entry journal document. PostFromLines nets and filters the caller's posting
 * lines, validates accounts, balance, cost centers and the fiscal date, and fills in default cost
 * centers. It then loads the header values into this instance's own properties, writes the header,
 * and inserts one RegLines row per line on a single required transaction. The instance's
 * properties are shared state: they hold the header first, are overwritten for each line to build
 * that line's insert parameters, and the header currency values are restored afterwards.
 * PostPreparedOpeningEntry and PostSanadDocument shape their input and delegate, MarkHeadClosed
 * changes a header's status on its own, and SumWithFallbackColumn totals a DataTable with a
 * per-row fallback column.
 */
using RalveDor.AppForms.Projects;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor
{
public partial class Regs : ClsStatic
{
        /// <summary>
        /// Persists a journal document (header + lines) inside the given transaction, or the ambient one when none is passed.
        /// Returns the new header id, or 0 when no lines were supplied.
        /// </summary>
        public int PostFromLines(long regHeadRef,int regHeadType,string regHeadNotes,string regHeadStatus,int userId,int fiscalYearId,int? costCenterId,DateTime createdDate,
        IEnumerable<RegPostingLine> lines,bool isClosed,MySqlTransaction transaction,int? currencyId = null,int? baseCurrencyId = null,decimal? exchangeRate = null,DateTime? rateDate = null,
        string rateType = null,long? exchangeRateID = null,string rateSource = null,bool isFxRevaluation = false,string sourceDocType = null,long? sourceDocId = null)
        {
            // An explicit transaction takes precedence over the ambient one. The resolved
            // transaction is then passed to every later check, read and write, so validations see
            // the same uncommitted state that the inserts will join.
            var effectiveTransaction = transaction ?? xClsDb.CurrentAmbientTransaction;

            // Every accounting write must be able to participate in exactly one active
            // transaction, either the caller's explicit transaction or an ambient one. Do not silently fall back
            // to an autocommit POST path because partial header/line writes are not rollback safe.
            if (effectiveTransaction == null)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "لا يمكن ترحيل القيود بدون معاملة نشطة." + Environment.NewLine +
                    "يجب البدء بمعاملة أو التأكد من وجود معاملة ambient قبل الترحيل."));
            }

            // A null collection becomes an empty list and null items are dropped, so later LINQ
            // steps never dereference null. The list holds the caller's own RegPostingLine
            // objects, so the netting and cost-center edits below are visible to the caller.
            var sourceData = lines == null ? new List<RegPostingLine>() : lines.Where(x => x != null).ToList();

            // Lines that carry both a debit and a credit are netted to one side before totals are computed.
            foreach (var line in sourceData)
            {
                // Only lines with both sides positive are netted. Properties cannot be passed by
                // ref, so the helper works on local copies and the results are written back to the
                // line.
                if (line.Debit > 0m && line.Credit > 0m)
                {
                    var debit = line.Debit;
                    var credit = line.Credit;
                    JournalLineNettingHelper.NormalizeDebitCredit(ref debit, ref credit, 7);
                    line.Debit = debit;
                    line.Credit = credit;
                }
            }

            // Lines with no amount on either side are discarded. Lines with LineNo of zero or less
            // sort after all numbered lines, and OrderBy is stable, so they keep their input
            // order. For example, LineNo 3, 0, 1 posts as 1, 3, 0.
            var postableLines = sourceData
                .Where(x => x.Debit != 0m || x.Credit != 0m)
                .OrderBy(x => x.LineNo <= 0 ? int.MaxValue : x.LineNo)
                .ToList();
            // This is counted before zero-amount lines are removed, so "nothing was passed" can be
            // told apart from "only empty lines were passed".
            var hasActualInputLines = sourceData.Count > 0;

            if (postableLines.Count == 0)
            {
                // An empty input returns 0 without touching the database. Input made only of
                // zero-amount lines is instead a user-facing error that reports the document type
                // and reference.
                if (!hasActualInputLines)
                {
                    return 0;
                }

                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "تعذر ترحيل القيد لأن الأسطر المدخلة لا تحتوي على حسابات صالحة." + Environment.NewLine +
                    "نوع المستند=" + regHeadType + "، مرجع الترويسة=" + regHeadRef + Environment.NewLine +
                    "الرجاء حذف الأسطر الفارغة أو إدخال الحساب المقابل في كل سطر يحتوي مبلغاً أو نسبة."));
            }

            // Lines with no account or a non-positive account id are collected, and unnumbered
            // lines are reported as 0. Passing this check is what lets every later step read
            // AccID.Value without a null test.
            var missingAccountLines = postableLines
                .Where(x => !x.AccID.HasValue || x.AccID.Value <= 0)
                .Select(x => x.LineNo <= 0 ? 0 : x.LineNo)
                .ToList();

            if (missingAccountLines.Count > 0)
            {
                var displayedMissingLines = string.Join(", ", missingAccountLines.Take(20));
                // The message lists at most 20 line numbers. With 25 missing lines it shows the
                // first 20 followed by ", ..." while the count still reads 25.
                if (missingAccountLines.Count > 20)
                {
                    displayedMissingLines += ", ...";
                }

                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    string.Format("يوجد {0} سطر/أسطر بلا حساب ضمن المستند. لا يمكن ترحيل القيد حتى يتم إدخال الحساب المقابل لكل سطر.", missingAccountLines.Count) + Environment.NewLine +
                    "الأسطر المتأثرة: " + displayedMissingLines + Environment.NewLine +
                    "الرجاء حذف الأسطر الفارغة أو تحديد الحسابات المطلوبة قبل الحفظ."));
            }

            // Rounding adjustments are applied before the balance check, which receives only
            // (account, debit, credit) tuples plus identifying values for its message.
            BalanceLinesToRounding(postableLines, regHeadType, regHeadRef);

            EnsureJournalBalancedOrThrow(
                postableLines.Select(x => (x.AccID.Value, x.Debit, x.Credit)),
                string.Format("تعذر ترحيل القيد المالي لأن مجموع المدين لا يساوي مجموع الدائن في جميع الأسطر التي تنتمي إلى ترويسة القيد المالي (نوع المستند رقم {0}).", regHeadType),
                regHeadType,
                fiscalYearId,
                userId,
                regHeadRef.ToString());

            // Only head types 0 and 2 with no source document type get derived cost centers. A
            // line keeps any positive cost center it already has. Otherwise it takes its account's
            // positive default from the lookup.
            if (regHeadType == 0 || regHeadType == 2)
            {
                if (string.IsNullOrWhiteSpace(sourceDocType))
                {
                    var derivedCostCenters = Account.ResolveDefaultCostCentersForAccounts(
                        xClsDb,
                        postableLines.Where(x => x.AccID.HasValue).Select(x => x.AccID.Value),
                        effectiveTransaction);
                    if (derivedCostCenters.Count > 0)
                    {
                        foreach (var line in postableLines)
                        {
                            if (line.CostCenterID.HasValue && line.CostCenterID.Value > 0)
                            {
                                continue;
                            }

                            if (line.AccID.HasValue &&
                                derivedCostCenters.TryGetValue(line.AccID.Value, out var derivedCostCenterId) &&
                                derivedCostCenterId > 0)
                            {
                                line.CostCenterID = derivedCostCenterId;
                            }
                        }

                        // A missing header cost center is filled only when all positive account
                        // defaults agree. Defaults {10, 10} give 10, while {10, 12} leave the
                        // header unset. All looked-up accounts count here, including accounts of
                        // lines that kept their own cost center.
                        if ((!costCenterId.HasValue || costCenterId.Value <= 0))
                        {
                            var distinctHeaderDefaults = derivedCostCenters.Values
                                .Where(x => x > 0)
                                .Distinct()
                                .ToList();
                            if (distinctHeaderDefaults.Count == 1)
                            {
                                costCenterId = distinctHeaderDefaults[0];
                            }
                        }
                    }
                }
            }

            // Project validation runs after derivation, so it checks the filled-in line and header
            // cost centers.
            var projectValidation = new ProjectCostCenterValidationService(xClsDb);
            projectValidation.EnsureCanPostRegLines(costCenterId, postableLines, regHeadType);

            EnsureNotReferenced(postableLines.Select(x => x.AccID.Value), effectiveTransaction);
            EnsureAccountsAcceptPostings(
                postableLines.Select(x => (x.AccID.Value, x.Debit, x.Credit, x.Notes)),
                regHeadType,
                regHeadNotes,
                effectiveTransaction);
            ValidateDateInFiscalYear(fiscalYearId, createdDate, effectiveTransaction);

            // The reference must be positive. Then the lookup below must return null; any non-null
            // value means the reference is already tied to another entry, and that value is shown
            // in the error.
            if (regHeadRef <= 0)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "تعذر ترحيل القيد لأن الترويسة المرجعية غير مهيأة." + Environment.NewLine +
                    "يجب البدء بمعاملة أو التأكد من وجود معاملة ambient قبل الترحيل."));
            }

            var existingPostingMarker = GetAccountLabel(regHeadRef, effectiveTransaction);
            if (existingPostingMarker != null)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    string.Format("تعذر ترحيل القيد لأن الترويسة المرجعية {0} مستخدمة مسبقاً في قيد مالي آخر ({1}).", regHeadRef, existingPostingMarker) + Environment.NewLine +
                    "الترويسة المرجعية يجب أن تكون فريدة لكل قيد مالي." + Environment.NewLine +
                    "الرجاء إعادة محاولة الترحيل أو الرجوع إلى القيد الأصلي المرتبط بهذه الترويسة."));
            }

            // RegHeadID starts at 0 here, and the method returns whatever it holds after the write
            // steps below.
            RegHeadID = 0;
            RegHeadRef = regHeadRef;
            RegHeadType = regHeadType;
            RegHeadNotes = regHeadNotes;
            // A blank status falls back to the same fixed status text that
            // PostPreparedOpeningEntry passes.
            RegHeadStatus = string.IsNullOrWhiteSpace(regHeadStatus) ? "محسوب" : regHeadStatus;
            UserID = userId;
            FiscalYearID = fiscalYearId;
            CreatedDate = createdDate;
            UpdatedDate = createdDate;
            IsClosed = isClosed;
            CostCenterID = costCenterId;
            // For currency fields, a null argument keeps the instance's current value. RateDate is
            // the exception: it falls back to createdDate. RateSource changes only when a
            // non-blank value is given.
            CurrencyID = currencyId ?? CurrencyID;
            BaseCurrencyID = baseCurrencyId ?? BaseCurrencyID;
            ExchangeRate = exchangeRate ?? ExchangeRate;
            RateDate = rateDate ?? createdDate;
            RateType = DocumentExchangeRateService.NormalizeRateType(string.IsNullOrWhiteSpace(rateType) ? RateType : rateType);
            ExchangeRateID = exchangeRateID ?? ExchangeRateID;
            if (!string.IsNullOrWhiteSpace(rateSource)) RateSource = rateSource;
            IsFxRevaluation = isFxRevaluation;
            SourceDocType = sourceDocType;
            SourceDocID = sourceDocId;

            ResolveCurrencyAndRates();
            CheckCashBalances(
                postableLines.Select(x => (x.AccID.Value, x.Debit, x.Credit, x.CurrencyID ?? 0, x.DebitFC ?? 0m, x.CreditFC ?? 0m)),
                fiscalYearId,
                regHeadType,
                effectiveTransaction);
            // The entry code is generated only after every validation has passed and the header
            // currency is resolved.
            GenerateNewRegCode(createdDate);

            RegenerateOnConnection(effectiveTransaction, false);

            var syncRegType = CashFlowSyncService.ResolveSourceModule(regHeadType);

            var saveParams = new List<MySqlParameter[]>(postableLines.Count);
            // Header values are the fallback for lines that carry no currency data of their own.
            var postHeaderCur = CurrencyID.GetValueOrDefault();
            var postHeaderBase = BaseCurrencyID.GetValueOrDefault();
            var postHeaderRate = ExchangeRate;
            var postHeaderRateDate = RateDate;
            var postHeaderRateType = RateType;
            // The column list is the same for every row. Each parameter array collected in
            // saveParams is inserted against it.
            var insertColumns = GetInsertColumnNames();
            foreach (var line in postableLines)
            {
                RegAccID = line.AccID;
                RegM = line.Debit;
                RegD = line.Credit;

                // Each currency value falls back from the line to the header snapshot. RateDate
                // falls further back to createdDate when both the line and the header lack one.
                CurrencyID = line.CurrencyID ?? postHeaderCur;
                BaseCurrencyID = line.BaseCurrencyID ?? postHeaderBase;
                ExchangeRate = line.ExchangeRate ?? postHeaderRate;
                RateDate = line.RateDate ?? postHeaderRateDate ?? createdDate;
                RateType = string.IsNullOrWhiteSpace(line.RateType) ? postHeaderRateType : line.RateType;

                // Explicit foreign amounts are used as given. Otherwise a base amount under
                // 0.000001 in magnitude gives 0 without calling the converter, and any other
                // amount is converted using the line's resolved currency, base currency and rate.
                // For example, Debit 0 gives RegMFC 0.
                RegMFC = line.DebitFC ?? (Math.Abs(line.Debit) < 0.000001m ? 0m : CurrencyCompat.ResolveForeignAmount(line.Debit, null, null, CurrencyID ?? 0, BaseCurrencyID ?? 0, ExchangeRate));
                RegDFC = line.CreditFC ?? (Math.Abs(line.Credit) < 0.000001m ? 0m : CurrencyCompat.ResolveForeignAmount(line.Credit, null, null, CurrencyID ?? 0, BaseCurrencyID ?? 0, ExchangeRate));
                RegType = line.RegType ?? "قيد عملية";
                RegNotes = line.Notes;
                RegNoPaper = line.NoPaper;
                RegNo = line.LineNo;
                // The header fallback here is costCenterId, which may already have been derived
                // above.
                CostCenterID = line.CostCenterID ?? costCenterId;

                // The flag is set only while this line's rates are resolved and its parameters
                // built. Resetting it in finally keeps it from leaking into later saves on this
                // instance when an exception is thrown.
                _keepExplicitLineForeignAmounts = line.DebitFC.HasValue || line.CreditFC.HasValue;
                try
                {
                    ResolveCurrencyAndRates();
                    saveParams.Add(BuildUpdateParameters());
                }
                finally
                {
                    _keepExplicitLineForeignAmounts = false;
                }
            }

            // All line rows go through one helper call. Every statement it builds runs on the
            // effective transaction.
            MelroliaMultiRowInsert.Execute(
                "RegLines",
                insertColumns,
                saveParams,
                (s, arr) => xClsDb.ExecuteNonQuery(s, effectiveTransaction, arr),
                500);
            // After the insert, the header currency values are restored. The per-line fields such
            // as RegAccID, RegM and RegNotes still hold the last line's values.
            CurrencyID = postHeaderCur;
            BaseCurrencyID = postHeaderBase;
            ExchangeRate = postHeaderRate;
            RateDate = postHeaderRateDate;
            RateType = postHeaderRateType;

            // Cash-flow sync runs only after all lines are inserted, using the header id and the
            // source module resolved from the head type.
            _cashFlowSync.SyncAfterSaveOrUpdate(
                RegHeadID,
                regHeadType,
                syncRegType,
                regHeadRef,
                effectiveTransaction);

            return RegHeadID;
        }

        private List<string> GetInsertColumnNames()
        {
            // A new list is built on each call, so a caller can change it without affecting other
            // calls.
            return new List<string>
            {
                "RegHeadID",
                "RegAccID",
                "RegNotes",
                "RegNoPaper",
                "RegM",
                "RegD",
                "CurrencyID",
                "BaseCurrencyID",
                "ExchangeRate",
                "RegMFC",
                "RegDFC",
                "RegType",
                "RegNo",
                "CostCenterID"
            };
        }

        public void MarkHeadClosed(int regHeadId, MySqlTransaction transaction = null)
        {
            // A non-positive id is rejected before any database call.
            if (regHeadId <= 0)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "لا يمكن إغلاق قيد غير محدد لأن معرف الترويسة غير صالح." + Environment.NewLine +
                    "الرجاء التحقق من بيانات القيد قبل إعادة المحاولة."));
            }

            var prm = new MySqlParameter[]
            {
                new MySqlParameter("?Val", MySqlDbType.VarChar) { Value = "مغلق" },
                new MySqlParameter("?id", MySqlDbType.Int32) { Value = regHeadId }
            };

            int updatedRows;
            // With a transaction, the update runs on that transaction's connection with a
            // 30-second timeout. Without one, it goes through xClsDb with no transaction.
            if (transaction != null)
            {
                using (var cmUpd = new MySqlCommand("UPDATE reghead SET RegHeadStatus=?Val WHERE RegHeadID=?id", transaction.Connection, transaction))
                {
                    cmUpd.CommandTimeout = 30;
                    cmUpd.Parameters.AddRange(prm);
                    updatedRows = cmUpd.ExecuteNonQuery();
                }
            }
            else
            {
                updatedRows = xClsDb.ExecuteNonQuery("UPDATE reghead SET RegHeadStatus=?Val WHERE RegHeadID=?id", prm);
            }

            // Zero affected rows is treated as a missing or deleted header and raised as a
            // user-facing error.
            if (updatedRows < 1)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    string.Format("تعذر إغلاق القيد الحالي رقم {0} لأن السجل غير موجود أو تم حذفه.", regHeadId) + Environment.NewLine +
                    "الرجاء التحقق من سجل القيد قبل إعادة المحاولة."));
            }
        }

        /// <summary>
        /// Posts a head-type 1 opening entry from prepared <see cref="RegPostingLine"/> rows.
        /// Returns 0 when <paramref name="preparedLines"/> is empty (nothing to post).
        /// </summary>
        public int PostPreparedOpeningEntry(
            IEnumerable<RegPostingLine> preparedLines,
            string fiscalYearName,
            int fiscalYearId,
            int? costCenterId,
            int userId,
            DateTime createdDate,
            MySqlTransaction transaction)
        {
            // The input is enumerated once. An empty or null input returns 0 before a reference
            // code is requested.
            var lines = preparedLines == null ? new List<RegPostingLine>() : preparedLines.ToList();
            if (lines.Count == 0)
            {
                return 0;
            }

            // Each call takes a new reference from GetRefCode and posts as head type 1. No
            // currency arguments are passed, so the header currency fields keep this instance's
            // current values.
            return PostFromLines(
                xClsMain.GetRefCode(),
                1,
                "قيد إقفال/افتتاح سنة " + fiscalYearName,
                "محسوب",
                userId,
                fiscalYearId,
                costCenterId,
                createdDate,
                lines,
                isClosed: false,
                transaction: transaction);
        }

        private static decimal SumWithFallbackColumn(DataTable dt, string preferredBaseColumn, string fallbackColumn)
        {
            // A null or empty table sums to 0.
            if (dt == null || dt.Rows.Count == 0)
            {
                return 0m;
            }

            // Deleted rows are skipped, since their current values cannot be read. Each row uses
            // the preferred column and switches to the fallback column only when that amount is
            // exactly zero. Preferred 0 with fallback 50 counts 50, and preferred 30 with fallback
            // 50 counts 30.
            return dt.AsEnumerable()
                .Where(dr => dr.RowState != DataRowState.Deleted)
                .Sum(dr =>
                {
                    var amount = OperationResolutionHelper.DataRowTryGetDecimal(dr, preferredBaseColumn);
                    return amount == 0m ? OperationResolutionHelper.DataRowTryGetDecimal(dr, fallbackColumn) : amount;
                });
        }

        /// <summary>
        /// Posts a voucher from (account, amount) pairs by turning them into voucher posting lines.
        /// </summary>
        public int PostSanadDocument(
            Sanad sanad,
            List<(int? AccID, decimal Amount)> accounts,
            MySqlTransaction transaction,
            decimal discountAmount = 0m,
            Sanad.TasdedDiscountKind discountKind = Sanad.TasdedDiscountKind.None)
        {
            // A null account list becomes an empty list. Each pair becomes a line whose cost
            // center is the voucher's CenterID, and the result goes to the overload that takes
            // SanadPostingAccountLine rows.
            var accountLines = accounts == null
                ? new List<SanadPostingAccountLine>()
                : accounts.Select(x => new SanadPostingAccountLine
                {
                    AccID = x.AccID,
                    Amount = x.Amount,
                    CostCenterID = sanad.CenterID
                }).ToList();
            return PostSanadDocument(
                sanad,
                accountLines,
                transaction,
                discountAmount,
                discountKind);
        }
    }
}
