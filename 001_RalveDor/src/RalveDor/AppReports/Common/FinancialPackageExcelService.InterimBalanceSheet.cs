/*
 * Builds the display-only interim balance sheet adjustment. It fetches the period profit from an
 * income-statement comparison, optionally also the profit of an earlier fiscal year, and passes
 * both to Apply. Apply finds or creates the profit rows, inserts an ETR_CLOSING row carrying the
 * profit, and adds the profit to the profit, prior-profit and total rows. It then absorbs small
 * residual differences and records status and diagnostics in the table's ExtendedProperties before
 * running financial-position validation. The nested TextChunkEnumerator lazily splits text into
 * chunks that fit a width, breaking at spaces where it can.
 */
global using DaqiqInterimBalanceSheet = RalveDor.AppReports.Common.MelroliaInterimBalanceSheet;
using ClosedXML.Excel;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using MySql.Data.MySqlClient;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;

namespace RalveDor.AppReports.Common
{
    public sealed partial class FinancialPackageExcelService
    {
        /// <summary>
        /// Lazy sequence of text chunks, each at most maxChars long. The state field drives it: -2
        /// means a fresh enumerable, 0 means about to start, 1 means a middle chunk was just
        /// yielded, 2 means the last chunk was yielded, and -1 means running or finished.
        /// </summary>
        private sealed class TextChunkEnumerator : IEnumerable<string>, IEnumerable, IEnumerator<string>, IDisposable, IEnumerator
        {
            private int state;
            private string currentChunk;
            private int initialThreadId;
            private string text;
            /// <summary>
            /// Set by the creator before enumeration. GetEnumerator copies it into text for the
            /// enumerator it returns.
            /// </summary>
            public string sourceText;
            private int maxChars;
            /// <summary>
            /// Copied into maxChars by GetEnumerator, so changing it after enumeration has started
            /// has no effect on that enumeration.
            /// </summary>
            public int chunkWidth;
            private string remainingText;
            private int breakIndex;

            /// <summary>
            /// The thread id is recorded so that GetEnumerator can hand back this same instance
            /// only on the creating thread. Any other thread gets a fresh copy.
            /// </summary>
            [DebuggerHidden]
            public TextChunkEnumerator(int initialState)
            {
                this.state = initialState;
                this.initialThreadId = Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Dropping remainingText releases the text still to be split. Setting state to -2
                // makes any later MoveNext fall to the default branch and return false.
                this.remainingText = null;
                this.state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (this.state)
                {
                    // Covers -1 and -2, so once the sequence has finished or been disposed, every
                    // further call returns false.
                    default:
                        return false;
                    case 0:
                        this.state = -1;
                        // On the first call the input is normalised once: null becomes empty, two
                        // separator strings are replaced by FieldSeparator, and outer whitespace
                        // is trimmed. An empty result yields no chunks at all.
                        this.remainingText = (this.text ?? string.Empty)
                            .Replace(UiStrings.Dkc(), UiStrings.FieldSeparator())
                            .Replace(UiStrings.gc(), UiStrings.FieldSeparator())
                            .Trim();
                        break;
                    case 1:
                        this.state = -1;
                        // Resumes after a middle chunk by dropping the part already returned,
                        // which is everything before breakIndex, and trimming the space it broke
                        // at.
                        this.remainingText = this.remainingText.Substring(this.breakIndex).Trim();
                        break;
                    case 2:
                        this.state = -1;
                        return false;
                }

                // Works as an if, because the body always returns. Each MoveNext yields at most
                // one chunk, and the next call resumes through state 1.
                while (this.remainingText.Length > this.maxChars)
                {
                    // Searches backward from index maxChars, which is valid because the text is
                    // longer than maxChars here. Example with maxChars 5 and "aaa bbb ccc": the
                    // space at 3 gives "aaa", then "bbb" from "bbb ccc", then "ccc" as the final
                    // chunk.
                    this.breakIndex = this.remainingText.LastIndexOf(' ', this.maxChars);
                    if (this.breakIndex <= 0)
                    {
                        // If there is no usable space, or the only space is at the start, the
                        // chunk is cut hard at maxChars. This can split a word.
                        this.breakIndex = this.maxChars;
                    }

                    this.currentChunk = this.remainingText.Substring(0, this.breakIndex).Trim();
                    this.state = 1;
                    return true;
                }

                // Reached only on the first pass, when the text is empty after trimming. In every
                // other case the remainder is non-empty here, because it was trimmed from a longer
                // string.
                if (this.remainingText.Length <= 0)
                {
                    return false;
                }

                this.currentChunk = this.remainingText;
                // State 2 makes the next MoveNext return false. This ends the sequence after the
                // final chunk.
                this.state = 2;
                return true;
            }

            string IEnumerator<string>.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.currentChunk;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // The sequence cannot be rewound. To enumerate again, call GetEnumerator on the
                // enumerable.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.currentChunk;
                }
            }

            [DebuggerHidden]
            IEnumerator<string> IEnumerable<string>.GetEnumerator()
            {
                TextChunkEnumerator enumerator;
                // The instance is reused only if it has never been enumerated, or has been
                // disposed, and the caller is on the creating thread. Otherwise a new enumerator
                // is returned, so concurrent or repeated enumerations do not share state.
                if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
                {
                    this.state = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new TextChunkEnumerator(0);
                }

                enumerator.text = this.sourceText;
                enumerator.maxChars = this.chunkWidth;
                return enumerator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<string>)this).GetEnumerator();
            }
        }

        /// <summary>
        /// Small field holders: a table, worksheet and row cursors, and a column-to-row map. They
        /// carry no logic of their own.
        /// </summary>
        private struct ComparisonState
        {
            public DataTable current;
        }

        private struct SheetRowCursor
        {
            public IXLWorksheet Worksheet;
            public int RowNumber;
        }

        private struct ColumnRowIndex
        {
            public Dictionary<string, int> rows;
            public string col;
        }

        private struct SectionCursor
        {
            public IXLWorksheet Worksheet;
            public int RowNumber;
        }

        private struct SheetWriter
        {
            public IXLWorksheet Worksheet;
            public int RowNumber;
        }

        private struct RowFilterContext
        {
            public DataTable table;
            public DataRowView RowView;
        }
    }

    public static class MelroliaInterimBalanceSheet
    {
        /// <summary>
        /// Used by Apply to find an existing profit row by its trimmed بند_تفسيري label, and to
        /// label the row it creates when none exists.
        /// </summary>
        public const string ProfitLineText = "ربح الفترة (غير مرحّل)";
        public const string LossLineText = "خسارة الفترة (غير مرحّلة)";

        /// <summary>
        /// بند تلخيصي: مجموع حقوق الملكية.
        /// </summary>
        private const string EquityTotalLine = "مجموع حقوق الملكية";

        /// <summary>
        /// بند تلخيصي: مجموع الالتزامات وحقوق الملكية.
        /// </summary>
        private const string GrandTotalLine = "مجموع الالتزامات وحقوق الملكية";

        /// <summary>
        /// Same as the overload below, but throws away the failure trace.
        /// </summary>
        public static decimal? GetIncomeStatementProfit(int fiscalYearId, DateTime asOfDate, int costCenterId) =>
            GetIncomeStatementProfit(fiscalYearId, asOfDate, costCenterId, out _);

        /// <summary>
        /// Returns the net income for the fiscal year up to asOfDate, or null when the year id is
        /// not positive or the read fails. On failure, failureTrace holds the logged trace, or the
        /// UiStrings.CsU() fallback when logging produced none.
        /// </summary>
        public static decimal? GetIncomeStatementProfit(int fiscalYearId, DateTime asOfDate, int costCenterId, out string failureTrace)
        {
            failureTrace = null;
            if (fiscalYearId <= 0)
            {
                return null;
            }

            try
            {
                // The time part of asOfDate is dropped. Both null arguments are passed through to
                // the comparison service unchanged.
                DataTable dtIs = new IncomeStatementComparisonService(new DatabaseAccess(), DaqiqRegHeadKinds.Closing)
                    .GetIncomeStatementComparison(
                        fiscalYearId,
                        null,
                        asOfDate.Date,
                        null,
                        costCenterId);
                return ProfitFromIncomeStatement(dtIs);
            }
            catch (Exception ex)
            {
                // Logging is wrapped in its own try so that a failing logger cannot replace the
                // original error. Its failure is reported only at Info level.
                try
                {
                    failureTrace = MelroliaErrorHandling.LogException(
                        ex,
                        MelroliaErrorCategory.Reporting,
                        "تحضير الميزانية العمومية — قراءة قائمة الدخل",
                        null,
                        UiStrings.DSm(),
                        UiStrings.DSN(),
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Error);
                }
                catch (Exception logException)
                {
                    // تسجيل الخطأ أفضل جهد.
                    MelroliaErrorHandling.LogNonCritical(
                        logException,
                        "MelroliaInterimBalanceSheet.GetIncomeStatementProfit",
                        MelroliaErrorCategory.Reporting,
                        null,
                        UiStrings.DSm(),
                        MelroliaErrorSeverity.Info);
                }

                if (string.IsNullOrWhiteSpace(failureTrace))
                {
                    failureTrace = UiStrings.CsU();
                }

                return null;
            }
        }

        /// <summary>
        /// Separates "unknown" (null) from "zero" (0m). Callers such as Apply treat null as profit
        /// unavailable.
        /// </summary>
        public static decimal? ProfitFromIncomeStatement(DataTable dt)
        {
            if (dt == null || !dt.Columns.Contains("بند_تفسيري"))
            {
                return null;
            }

            // An empty table counts as zero profit only when the table explicitly marks its tests
            // as failed with a boxed false. A missing flag, or any other value, gives null.
            if (dt.Rows.Count == 0)
            {
                object flag = dt.ExtendedProperties.ContainsKey("اختبارات_القائمة_ناجحة")
                    ? dt.ExtendedProperties["اختبارات_القائمة_ناجحة"] : null;
                if (flag is bool b && !b)
                {
                    return 0m;
                }
                return null;
            }

            foreach (DataRow r in dt.Rows)
            {
                // The first row whose label matches exactly, using an ordinal comparison, decides
                // the result. Later matches are ignored.
                if (!string.Equals(Convert.ToString(r["بند_تفسيري"]), "صافي_الدخل_للمرحلة", StringComparison.Ordinal))
                {
                    continue;
                }

                // A matching row with a DBNull value, or a table with no value column, counts as
                // zero profit rather than unknown.
                if (!dt.Columns.Contains("القيمة_الحالية") || r["القيمة_الحالية"] == DBNull.Value)
                {
                    return 0m;
                }

                return Convert.ToDecimal(r["القيمة_الحالية"]);
            }

            return null;
        }

        /// <summary>
        /// Applies only the current-period profit. No previous-period profit is passed, so Apply
        /// treats it as zero.
        /// </summary>
        public static bool ApplyCurrentPeriod(
            DataTable positionTable,
            decimal? profit,
            string failureTrace)
        {
            return Apply(positionTable, profit, null, failureTrace);
        }

        public static bool ApplyWithIncomeStatementProfit(DataTable dt, int fiscalYearId, DateTime asOfDate, int costCenterId)
        {
            if (dt == null)
            {
                return false;
            }

            string profitFailureTrace;
            decimal? profitCurrent = GetIncomeStatementProfit(
                fiscalYearId, asOfDate, costCenterId, out profitFailureTrace);
            decimal? profitPrevious = null;

            // Both ExtendedProperties lookups return null when the key is absent. Convert.ToString
            // then gives an empty string, which matches neither excluded model.
            object reportingModel = dt.ExtendedProperties.Contains(UiStrings.Dfl())
                ? dt.ExtendedProperties[UiStrings.Dfl()]
                : null;

            object approachScopeDate = dt.ExtendedProperties.Contains("نطاق_منهج_المركز_المالي")
                ? dt.ExtendedProperties["نطاق_منهج_المركز_المالي"] : null;
            // A previous-period profit is fetched only when a scope date is stored and the
            // reporting model is not one of the two excluded values, compared case-insensitively.
            if (approachScopeDate is DateTime scopeDate
                && !string.Equals(Convert.ToString(reportingModel),
                    UiStrings.Dfo(), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(Convert.ToString(reportingModel),
                    UiStrings.Caz(), StringComparison.OrdinalIgnoreCase))
            {
                int scopeYearId = ResolveFiscalYearIdForDate(scopeDate.Date);
                // The previous profit is fetched only when the scope date falls in a known fiscal
                // year that differs from the current one. If it is the same year, profitPrevious
                // stays null and Apply uses zero.
                if (scopeYearId > 0 && scopeYearId != fiscalYearId)
                {
                    profitPrevious = GetIncomeStatementProfit(scopeYearId, scopeDate.Date, costCenterId, out string previousTrace);
                    // The current period's failure trace takes priority. The previous period's
                    // trace is kept only when the current fetch left none.
                    if (string.IsNullOrWhiteSpace(profitFailureTrace))
                    {
                        profitFailureTrace = previousTrace;
                    }
                }
            }

            return Apply(dt, profitCurrent, profitPrevious, profitFailureTrace);
        }

        private static int ResolveFiscalYearIdForDate(DateTime asOfDate)
        {
            using (DatabaseAccess db = new DatabaseAccess())
            {
                object value = db.ExecuteScalar(
                    "SELECT `رقم_السنة_المالية` FROM `qu_السنوات_المالية` " +
                    "WHERE @asOfDate BETWEEN `تاريخ_بداية_السنة` AND `تاريخ_نهاية_السنة` LIMIT 1",
                    new MySqlParameter("asOfDate", MySqlDbType.Date) { Value = asOfDate.Date });
                // Returns 0 when no fiscal year contains the date. Callers treat 0 as "not found".
                // LIMIT 1 picks a single row if ranges overlap.
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
            }
        }

        /// <summary>
        /// يعدّل DataTable قائمة المركز المالي بإضافة بنود الأرباح/الخسائر. هذا النوع رؤية عرض فقط — الأرصدة والقيود في قاعدة البيانات لا تُعدَّل.
        /// </summary>
        public static bool Apply(DataTable dt, decimal? incomeStatementProfitCurrent = null,
            decimal? incomeStatementProfitPrevious = null, string profitUnavailableTrace = null)
        {
            try
            {
                // Returns false without touching the table when it has no rows or lacks the label
                // or current-value columns. ApplyProfitToRow later writes القيمة_الحالية without
                // checking it exists, which is why it must be present here.
                if (dt == null || dt.Rows.Count == 0)
                {
                    return false;
                }

                if (!dt.Columns.Contains("بند_تفسيري") || !dt.Columns.Contains("القيمة_الحالية"))
                {
                    return false;
                }

                // These amounts are read from ExtendedProperties and default to 0. They are
                // overwritten further down with the remaining differences, so a second call would
                // read residuals, not the original totals.
                decimal unpostedCurrent = GetDecimalExt(dt, "قيمة_قيد_غير_مقفل");
                decimal unpostedPrevious = GetDecimalExt(dt, "قيمة_قيد_غير_مقفل_السنة_السابقة");

                // The current income statement counts as missing only when both flags are boxed
                // true.
                bool incomeStatementMissing = GetBoolExt(dt, UiStrings.DSo()) && GetBoolExt(dt, UiStrings.DfM());
                bool previousIncomeStatementMissing = GetBoolExt(dt, UiStrings.DSP());
                bool profitAvailable = incomeStatementProfitCurrent.HasValue;

                // Profit is unknown but not declared missing. The table is marked as failed, with
                // a message that includes the unposted amount and any trace, and validated without
                // any profit rows being added.
                if (!profitAvailable && !incomeStatementMissing)
                {
                    dt.ExtendedProperties[UiStrings.bpv()] = true;
                    dt.ExtendedProperties["قائمة_الدخل_حالة_النجاح"] = UiStrings.DSQ();
                    dt.ExtendedProperties[UiStrings.DSq()] = profitUnavailableTrace ?? string.Empty;
                    dt.ExtendedProperties[UiStrings.DSR()] = UiStrings.DSr()
                        + string.Format(UiStrings.DSS(), unpostedCurrent)
                        + (string.IsNullOrWhiteSpace(profitUnavailableTrace)
                            ? UiStrings.El()
                            : UiStrings.bpx() + profitUnavailableTrace + UiStrings.eP());
                    new FinancialStatementValidationService().ApplyFinancialPositionValidation(dt);
                    return false;
                }

                // A declared-missing statement forces zero, and a null profit also becomes zero
                // through GetValueOrDefault. Rounding follows the statement precision.
                decimal profitCurrent = MelroliaDecimalPrecision.RoundStatement(
                    incomeStatementMissing ? 0m : incomeStatementProfitCurrent.GetValueOrDefault());
                decimal profitPrevious = MelroliaDecimalPrecision.RoundStatement(
                    previousIncomeStatementMissing ? 0m : incomeStatementProfitPrevious.GetValueOrDefault());

                // The decimal constructor gives 0.5 when statements have no decimals, and 0.005
                // otherwise. With two decimals, for example, a profit of 0.004 counts as zero.
                decimal declineThreshold = MelroliaDecimalPrecision.StatementDecimals <= 0
                    ? new decimal(5, 0, 0, false, 1) : new decimal(5, 0, 0, false, 3);
                // If the current statement is missing and the previous profit is negligible, the
                // default profit lines are flagged to be left out and no rows are added.
                if (incomeStatementMissing && Math.Abs(profitPrevious) < declineThreshold)
                {
                    dt.ExtendedProperties["قائمة_الدخل_حذف_الأرباح_والخسائر_الافتراضية"] = true;
                    new FinancialStatementValidationService().ApplyFinancialPositionValidation(dt);
                    return false;
                }

                // Nothing to show when every amount is below the threshold. This path returns
                // without running validation.
                if (Math.Abs(profitCurrent) < declineThreshold && Math.Abs(profitPrevious) < declineThreshold
                    && Math.Abs(unpostedCurrent) < declineThreshold && Math.Abs(unpostedPrevious) < declineThreshold)
                {
                    return false;
                }

                int rIdxProfit = -1;
                int rIdxPriorProfit = -1;
                int rIdxTotalLiability = -1;
                string totalLiabilityLine = "مجموع_الالتزامات_وحقوق_الملكية";

                // The scan keeps the first ProfitLineText row, but the last DPW row and the last
                // total row. Labels are trimmed before comparing.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow r = dt.Rows[i];
                    string interpretiveLine = (Convert.ToString(r["بند_تفسيري"]) ?? string.Empty).Trim();
                    if (rIdxProfit < 0 && interpretiveLine == ProfitLineText)
                    {
                        rIdxProfit = i;
                    }

                    if (interpretiveLine == UiStrings.DPW())
                    {
                        rIdxPriorProfit = i;
                    }

                    if (interpretiveLine == totalLiabilityLine)
                    {
                        rIdxTotalLiability = i;
                    }
                }

                if (rIdxProfit < 0 || rIdxPriorProfit < 0)
                {
                    // New rows need _row_order values after every existing row. maxRow starts at
                    // 9000 and jumps to ro + 10 whenever a row's order reaches it. It can only
                    // grow, so it ends above every existing value. For example, orders 9005 and
                    // 9012 give 9015.
                    int maxRow = 9000;
                    if (dt.Columns.Contains("_row_order"))
                    {
                        foreach (DataRow r in dt.Rows)
                        {
                            int ro = GetRowOrderValue(r, "_row_order", 0);
                            if (ro >= maxRow)
                            {
                                maxRow = ro + 10;
                            }
                        }
                    }

                    // An equity section exists if any HEADER row's label contains "حقوق الملكية".
                    // The HEADER comparison ignores case.
                    bool hasEquitySection = false;
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string line = (Convert.ToString(dt.Rows[i]["بند_تفسيري"]) ?? "").Trim();
                        if (line.Contains("حقوق الملكية") && string.Equals(Convert.ToString(dt.Rows[i]["النوع_السطر"]), "HEADER", StringComparison.OrdinalIgnoreCase))
                        {
                            hasEquitySection = true;
                            break;
                        }
                    }

                    // A header is added only when the profit row is also missing, so the new
                    // profit row appears under it.
                    if (!hasEquitySection && rIdxProfit < 0)
                    {
                        DataRow br = dt.NewRow();
                        foreach (DataColumn c in dt.Columns)
                        {
                            br[c] = DBNull.Value;
                        }

                        SetRowCell(dt, br, "بند_تفسيري", "حقوق الملكية");
                        SetRowCell(dt, br, "الفئة_المنطقية", "حقوق الملكية");
                        SetRowCell(dt, br, "نوع_العرض", UiStrings.bas());
                        SetRowCell(dt, br, "مرجع_الربط_بالحسابات", "");
                        SetRowCell(dt, br, "النوع_السطر", "HEADER");
                        SetRowCell(dt, br, "هل_مقفل", true);
                        SetRowCell(dt, br, "مقفل_ولكنه_مركب", false);
                        SetRowCell(dt, br, "تضمين_في_السرد", true);
                        SetRowCell(dt, br, "مستوى_الرتبة", 0);
                        SetRowCell(dt, br, "_row_order", ++maxRow);
                        if (rIdxPriorProfit >= 0)
                        {
                            // Inserting at the prior-profit index pushes that row, and any total
                            // row at or after it, down by one. The stored indices are bumped to
                            // match.
                            dt.Rows.InsertAt(br, rIdxPriorProfit);
                            if (rIdxTotalLiability >= rIdxPriorProfit)
                            {
                                rIdxTotalLiability++;
                            }

                            rIdxPriorProfit++;
                        }
                        else
                        {
                            dt.Rows.Add(br);
                        }
                    }

                    if (rIdxProfit < 0)
                    {
                        decimal profitNmc = GetDecimalExt(dt, "الأرباح_دون_قيد_الإقفال_فعليّاً");
                        decimal profitNmcPrior = GetDecimalExt(dt, "الأرباح_دون_قيد_الإقفال_السنة_السابقة_فعليّاً");

                        DataRow pr = dt.NewRow();
                        foreach (DataColumn c in dt.Columns)
                        {
                            pr[c] = DBNull.Value;
                        }

                        SetRowCell(dt, pr, "بند_تفسيري", ProfitLineText);
                        SetRowCell(dt, pr, "الفئة_المنطقية", ProfitLineText);
                        SetRowCell(dt, pr, "نوع_العرض", "");
                        SetRowCell(dt, pr, "مرجع_الربط_بالحسابات", "");
                        SetRowCell(dt, pr, "النوع_السطر", "COMPUTED_TOTAL");
                        SetRowCell(dt, pr, "هل_مقفل", true);
                        SetRowCell(dt, pr, "مقفل_ولكنه_مركب", true);
                        SetRowCell(dt, pr, "تضمين_في_السرد", true);
                        SetRowCell(dt, pr, "مستوى_الرتبة", 0);
                        // The new profit row starts from the stored profit-without-closing
                        // amounts. The period profit itself is added later by ApplyProfitToRow.
                        SetRowCell(dt, pr, "القيمة_الحالية", profitNmc);
                        // A previous amount no larger than 0.005 in absolute value is stored as
                        // DBNull. This keeps the previous column blank instead of showing zero.
                        SetRowCell(dt, pr, "القيمة_السابقة",
                            Math.Abs(profitNmcPrior) > 0.005m ? (object)profitNmcPrior : DBNull.Value);
                        SetRowVDeltaPercent(dt, pr, profitNmc, profitNmcPrior);
                        SetRowCell(dt, pr, "_row_order", ++maxRow);
                        if (rIdxPriorProfit >= 0)
                        {
                            // The profit row goes just before the prior-profit row, so it takes
                            // over that index while the prior-profit row moves down one place.
                            rIdxProfit = rIdxPriorProfit;
                            dt.Rows.InsertAt(pr, rIdxPriorProfit);
                            if (rIdxTotalLiability >= rIdxPriorProfit)
                            {
                                rIdxTotalLiability++;
                            }

                            rIdxPriorProfit++;
                        }
                        else
                        {
                            dt.Rows.Add(pr);
                            rIdxProfit = dt.Rows.Count - 1;
                        }
                    }

                    // A missing prior-profit row is always appended at the end, even after a
                    // profit row that was itself appended.
                    if (rIdxPriorProfit < 0)
                    {
                        decimal interimProfit = GetDecimalExt(dt, "قيمة_الربح_للمعالجة_الداخلية");
                        decimal interimProfitPrior = GetDecimalExt(dt, "قيمة_الربح_للمعالجة_الداخلية_السنة_السابقة");

                        DataRow prPrior = dt.NewRow();
                        foreach (DataColumn c in dt.Columns)
                        {
                            prPrior[c] = DBNull.Value;
                        }

                        SetRowCell(dt, prPrior, "بند_تفسيري", UiStrings.DPW());
                        SetRowCell(dt, prPrior, "الفئة_المنطقية", UiStrings.DPW());
                        SetRowCell(dt, prPrior, "نوع_العرض", "");
                        SetRowCell(dt, prPrior, "مرجع_الربط_بالحسابات", "");
                        SetRowCell(dt, prPrior, "النوع_السطر", "COMPUTED_TOTAL");
                        SetRowCell(dt, prPrior, "هل_مقفل", true);
                        SetRowCell(dt, prPrior, "مقفل_ولكنه_مركب", true);
                        SetRowCell(dt, prPrior, "تضمين_في_السرد", true);
                        SetRowCell(dt, prPrior, "مستوى_الرتبة", 0);
                        SetRowCell(dt, prPrior, "القيمة_الحالية", interimProfit);
                        SetRowCell(dt, prPrior, "القيمة_السابقة",
                            Math.Abs(interimProfitPrior) > 0.005m ? (object)interimProfitPrior : DBNull.Value);
                        SetRowVDeltaPercent(dt, prPrior, interimProfit, interimProfitPrior);
                        SetRowCell(dt, prPrior, "_row_order", ++maxRow);
                        dt.Rows.Add(prPrior);
                        rIdxPriorProfit = dt.Rows.Count - 1;
                    }
                }

                // Rows are captured as references before the next InsertAt shifts positions. The
                // integer indices are not used after that insert.
                DataRow profitRow = dt.Rows[rIdxProfit];
                DataRow priorProfitRow = dt.Rows[rIdxPriorProfit];
                DataRow totalRow = rIdxTotalLiability >= 0 ? dt.Rows[rIdxTotalLiability] : null;

                DataRow unpostedRow = dt.NewRow();
                foreach (DataColumn c in dt.Columns)
                {
                    unpostedRow[c] = DBNull.Value;
                }

                // The ETR_CLOSING row's label and category follow the sign of the rounded current
                // profit. Zero counts as profit.
                SetRowCell(dt, unpostedRow, "بند_تفسيري",
                    profitCurrent >= 0 ? "أرباح_دون_قيد_الإقفال" : "خسائر_دون_قيد_الإقفال");
                SetRowCell(dt, unpostedRow, "الفئة_المنطقية",
                    profitCurrent >= 0 ? "أرباح_دون_قيد_الإقفال" : "خسائر_دون_قيد_الإقفال");
                SetRowCell(dt, unpostedRow, "نوع_العرض", "");
                SetRowCell(dt, unpostedRow, "مرجع_الربط_بالحسابات", "");
                SetRowCell(dt, unpostedRow, UiStrings.Dfh(), UiStrings.FieldSeparator());
                SetRowCell(dt, unpostedRow, "النوع_السطر", "ETR_CLOSING");
                SetRowCell(dt, unpostedRow, "هل_مقفل", true);
                SetRowCell(dt, unpostedRow, "مقفل_ولكنه_مركب", false);
                SetRowCell(dt, unpostedRow, "تضمين_في_السرد", true);
                // The row takes the profit row's level, or level 1 when that cell is empty or not
                // numeric.
                SetRowCell(dt, unpostedRow, "مستوى_الرتبة", GetRowOrderValue(profitRow, "مستوى_الرتبة", 1));
                SetRowCell(dt, unpostedRow, "القيمة_الحالية", profitCurrent);
                SetRowCell(dt, unpostedRow, "القيمة_السابقة",
                    Math.Abs(profitPrevious) > 0.005m ? (object)profitPrevious : DBNull.Value);
                SetRowVDeltaPercent(dt, unpostedRow, profitCurrent, profitPrevious);

                if (dt.Columns.Contains("_row_order"))
                {
                    // Every row whose order is at least the profit row's moves up by one, and the
                    // new row takes the freed value. For example, profit 9011 and total 9013
                    // become 9012 and 9014, and the new row gets 9011, so sorting places it right
                    // above the profit row.
                    int ins = GetRowOrderValue(profitRow, "_row_order", 0);
                    foreach (DataRow r in dt.Rows)
                    {
                        int ro = GetRowOrderValue(r, "_row_order", 0);
                        if (ro >= ins)
                        {
                            r["_row_order"] = ro + 1;
                        }
                    }

                    unpostedRow["_row_order"] = ins;
                }

                // The physical insert mirrors the order numbers: the new row goes directly before
                // the profit row.
                dt.Rows.InsertAt(unpostedRow, rIdxProfit);

                // The same profit deltas are added to the profit row, the prior-profit row and, if
                // found, the total row. This keeps the equity and grand-total figures consistent
                // with the inserted line.
                ApplyProfitToRow(dt, profitRow, profitCurrent, profitPrevious);
                ApplyProfitToRow(dt, priorProfitRow, profitCurrent, profitPrevious);
                if (totalRow != null)
                {
                    ApplyProfitToRow(dt, totalRow, profitCurrent, profitPrevious);
                }

                // The residual is the unposted amount not explained by the income-statement
                // profit.
                decimal interimRrmDifference = MelroliaDecimalPrecision.RoundStatement(unpostedCurrent - profitCurrent);

                decimal interimRppDifference = MelroliaDecimalPrecision.RoundStatement(unpostedPrevious - profitPrevious);

                decimal interimTolerance = ReconciliationTolerance.Base;
                // Uses the stored imbalance when present, and otherwise the unposted amount
                // itself, to check that the imbalance is close to the profit.
                decimal rawRrmDiffAfterInsert = dt.ExtendedProperties.Contains("فرق_غير_متوازن_RRM")
                    ? GetDecimalExt(dt, "فرق_غير_متوازن_RRM") : unpostedCurrent;
                // A small residual is absorbed into the rows. For example, unposted 1000.40
                // against profit 1000.00 gives a difference of 0.40, which is within
                // max(tolerance, 2), and the raw gap is also 0.40, within 0.6. So 0.40 is added to
                // all four rows and the residual becomes 0.
                if (interimRrmDifference != 0m
                    && Math.Abs(interimRrmDifference) <= Math.Max(interimTolerance, 2m)
                    && Math.Abs(rawRrmDiffAfterInsert - profitCurrent) <= 0.6m)
                {
                    AddToRowColumn(dt, profitRow, "القيمة_الحالية", interimRrmDifference);
                    AddToRowColumn(dt, priorProfitRow, "القيمة_الحالية", interimRrmDifference);
                    if (totalRow != null)
                    {
                        AddToRowColumn(dt, totalRow, "القيمة_الحالية", interimRrmDifference);
                    }

                    AddToRowColumn(dt, unpostedRow, "القيمة_الحالية", interimRrmDifference);
                    profitCurrent += interimRrmDifference;
                    interimRrmDifference = 0m;
                }

                // The unposted keys now hold the remaining residuals, not the original amounts.
                dt.ExtendedProperties["قيمة_قيد_غير_مقفل"] = interimRrmDifference;
                dt.ExtendedProperties["قيمة_قيد_غير_مقفل_السنة_السابقة"] = interimRppDifference;
                dt.ExtendedProperties["الميزان_متوازن_الأرصدة"] = true;
                dt.ExtendedProperties[UiStrings.DSX()] = MelroliaDecimalPrecision.RoundStatement(profitCurrent);
                // profitAvailable is false here only when the statement was declared missing and
                // zero profit was used.
                dt.ExtendedProperties["قائمة_الدخل_حالة_النجاح"] =
                    profitAvailable ? "نجحت" : "غير_متوفرة_أو_غير_مكتملة";

                // The diagnostic message is written only when the remaining residual falls outside
                // the base tolerance.
                if (!ReconciliationTolerance.Within(interimRrmDifference, interimTolerance))
                {
                    dt.ExtendedProperties["رسالة_تشخيصية_الفرق"] =
                        "إجمالي الخصوم وحقوق الملكية = " + MelroliaMoneyPrint.FormatBase(profitCurrent) +
                        " بينما مجموع الموجودات = " + MelroliaMoneyPrint.FormatBase(unpostedCurrent) +
                        " | تبقى فرق = " + MelroliaMoneyPrint.FormatBase(interimRrmDifference) +
                        " | سبب غالب: ربح الفترة القادمة من قائمة الدخل (٤٣٠٥) غير مدمج في الخصوم، وقد يكون ناتجاً من قيود/فواتير تالفة في قاعدة البيانات تحتاج إصلاحاً في شريحة حر.";
                }

                // Each of these keys is increased only if it already holds a number. Absent keys
                // stay absent.
                AddToNumericExtendedProperty("الأرباح_دون_قيد_الإقفال_فعليّاً", profitCurrent, ref dt);
                AddToNumericExtendedProperty("الأرباح_دون_قيد_الإقفال_السنة_السابقة_فعليّاً", profitPrevious, ref dt);
                AddToNumericExtendedProperty("قيمة_الربح_للمعالجة_الداخلية", profitCurrent, ref dt);
                AddToNumericExtendedProperty("قيمة_الربح_للمعالجة_الداخلية_السنة_السابقة", profitPrevious, ref dt);
                AddToNumericExtendedProperty("الربح_او_الخسارة_داخل_الفترة_الحالية", profitCurrent, ref dt);
                AddToNumericExtendedProperty("الربح_او_الخسارة_داخل_الفترة_السابقة", profitPrevious, ref dt);
                new FinancialStatementValidationService().ApplyFinancialPositionValidation(dt);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as false. Rows inserted or changed before
                // the exception remain in the table.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    UiStrings.Dsb(),
                    null,
                    UiStrings.DSm(),
                    UiStrings.DsC(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                return false;
            }
        }

        /// <summary>
        /// Adds delta to a cell and treats an empty cell as 0. When the current value changes, the
        /// difference and percentage cells are recomputed against the row's previous value.
        /// </summary>
        private static void AddToRowColumn(DataTable dt, DataRow row, string column, decimal delta)
        {
            if (row == null || dt == null || !dt.Columns.Contains(column))
            {
                return;
            }

            decimal total = GetDecimalCell(row, column) + delta;
            row[column] = total;
            if (string.Equals(column, "القيمة_الحالية", StringComparison.OrdinalIgnoreCase))
            {
                SetRowVDeltaPercent(dt, row, total, GetDecimalCell(row, "القيمة_السابقة"));
            }
        }

        /// <summary>
        /// The previous value is updated only if the column exists. Otherwise it is read as 0 for
        /// the percentage calculation.
        /// </summary>
        private static void ApplyProfitToRow(DataTable dt, DataRow row, decimal currentDelta, decimal priorDelta)
        {
            decimal curCh = GetDecimalCell(row, "القيمة_الحالية") + currentDelta;
            row["القيمة_الحالية"] = curCh;

            decimal pr = GetDecimalCell(row, "القيمة_السابقة");
            if (dt.Columns.Contains("القيمة_السابقة"))
            {
                pr += priorDelta;
                row["القيمة_السابقة"] = pr;
            }

            SetRowVDeltaPercent(dt, row, curCh, pr);
        }

        /// <summary>
        /// Both cells are optional. The percentage is measured against the absolute previous value,
        /// so the sign shows the direction of change. For example, current 150 and previous -100
        /// give 250.00. A previous value of 0.005 or less leaves the percentage blank.
        /// </summary>
        private static void SetRowVDeltaPercent(DataTable dt, DataRow row, decimal cTotal, decimal pTotal)
        {
            if (dt.Columns.Contains("فرق_القيمين"))
            {
                row["فرق_القيمين"] = cTotal - pTotal;
            }

            if (dt.Columns.Contains("نسبة_التغيير"))
            {
                row["نسبة_التغيير"] = Math.Abs(pTotal) > 0.005M
                    ? (object)Math.Round((cTotal - pTotal) / Math.Abs(pTotal) * 100M, 2)
                    : DBNull.Value;
            }
        }

        /// <summary>
        /// Silently skips columns the table lacks. A null value is stored as DBNull.
        /// </summary>
        private static void SetRowCell(DataTable dt, DataRow row, string column, object value)
        {
            if (dt.Columns.Contains(column))
            {
                row[column] = value ?? DBNull.Value;
            }
        }

        /// <summary>
        /// Returns 0 for a missing column, DBNull, or a value that cannot be converted to decimal.
        /// </summary>
        private static decimal GetDecimalCell(DataRow row, string column)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0m;
            }

            try
            {
                return Convert.ToDecimal(row[column]);
            }
            catch (FormatException)
            {
                return 0m;
            }
            catch (InvalidCastException)
            {
                return 0m;
            }
            catch (OverflowException)
            {
                return 0m;
            }
        }

        /// <summary>
        /// Returns fallback instead of throwing when the cell is missing, empty or not convertible
        /// to int.
        /// </summary>
        private static int GetRowOrderValue(DataRow row, string column, int fallback)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return fallback;
            }

            try
            {
                return Convert.ToInt32(row[column]);
            }
            catch (FormatException)
            {
                return fallback;
            }
            catch (InvalidCastException)
            {
                return fallback;
            }
            catch (OverflowException)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns 0 for a missing, null or non-numeric property. Callers cannot tell a missing
        /// amount from a real zero.
        /// </summary>
        private static decimal GetDecimalExt(DataTable dt, string key)
        {
            if (dt == null || !dt.ExtendedProperties.Contains(key) || dt.ExtendedProperties[key] == null)
            {
                return 0m;
            }

            try
            {
                return Convert.ToDecimal(dt.ExtendedProperties[key]);
            }
            catch (FormatException)
            {
                return 0m;
            }
            catch (InvalidCastException)
            {
                return 0m;
            }
            catch (OverflowException)
            {
                return 0m;
            }
        }

        /// <summary>
        /// True only for a boxed bool true. Strings such as "true" and any other type read as
        /// false.
        /// </summary>
        private static bool GetBoolExt(DataTable dt, string key)
        {
            object v = dt.ExtendedProperties.Contains(key) ? dt.ExtendedProperties[key] : null;
            return v is bool b && b;
        }

        /// <summary>
        /// Only keys that already hold a decimal, double, float, int or long are updated. The sum
        /// is rounded to statement precision and stored back as decimal.
        /// </summary>
        private static void AddToNumericExtendedProperty(string key, decimal addValue, ref DataTable dt)
        {
            object cur = dt.ExtendedProperties.Contains(key) ? dt.ExtendedProperties[key] : null;
            if (!(cur is decimal || cur is double || cur is float || cur is int || cur is long))
            {
                return;
            }

            dt.ExtendedProperties[key] = MelroliaDecimalPrecision.RoundStatement(Convert.ToDecimal(cur) + addValue);
        }
    }
}
