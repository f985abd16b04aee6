/*
 * Builds, revises and checks a contract's milestone payment schedule, and links invoices, progress
 * documents and advance receipts to single milestones through a ContractRepository. The static
 * methods are pure calculations. AllocateByPercent turns specs into money amounts, and
 * SpecsFromExisting turns an active schedule back into percentage specs. Reschedule passes such
 * specs through AllocateByPercent at a new contract value, then moves amounts already billed onto
 * the new rows. ApplyRevision stores a revision and demands an ambient transaction, while the
 * Record methods open their own transaction and load the milestone for update before changing it;
 * Verify and SelfVerify check schedules against the totals they must add up to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>خدمت برنامهٔ پرداخت و باززمان‌بندی مراحل قرارداد</summary>
    public sealed class ContractScheduleService
    {
        /// <summary>تلورانس تساوی مبالغ پول (۰٫۰۱)</summary>
        public static readonly decimal Tolerance = 0.01m;

        /// <summary>
        /// The service's only state. Every instance method reads and writes milestones through it,
        /// and the three Record methods also use its Db to open their transaction.
        /// </summary>
        private readonly ContractRepository _repo;

        /// <summary>سازندهٔ پیش‌فرض با <see cref="DatabaseAccess"/></summary>
        public ContractScheduleService(DatabaseAccess db) : this(new ContractRepository(db)) { }

        /// <summary>سازندهٔ تزریق مخزن</summary>
        public ContractScheduleService(ContractRepository repository)
        {
            // A null repository fails at construction instead of at the first data call.
            _repo = repository ?? throw new ArgumentNullException("repository");
        }

        #region توزیع درصد → مبلغ

        /// <summary>
        /// توزیع نقشهٔ تحویل از تفکیک به درصد یا مبلغ به مبالغ ریالی.
        /// قاعده: ردیف‌های درصدی روی <c>total − Σ مبالغ ثابت</c> توزیع می‌شوند؛
        /// مجموع درصدها باید ۱۰۰ باشد؛ خطای گرد شدن در آخرین ردیف درصدی جبران می‌شود.
        /// </summary>
        public static List<ContractMilestone> AllocateByPercent(decimal total,
            IList<ContractMilestoneSpec> specs, int decimals)
        {
            // Null or empty specs are rejected before any arithmetic, so a successful call returns
            // at least one row.
            if (specs == null || specs.Count == 0)
                throw new ContractRuleException("نقشهٔ تفکیک خالی است. حداقل یک ردیف تفکیک لازم است.");

            // A decimals value outside 0..7 silently falls back to 2 places instead of failing; 0
            // gives whole amounts, as the self-test uses.
            if (decimals < 0 || decimals > 7)
                decimals = 2;

            // The first pass only validates and sums, with percentages and fixed amounts kept
            // apart; no row is built until the whole plan has passed.
            decimal pctSum = 0m, fixedSum = 0m;
            bool hasPercent = false;

            foreach (ContractMilestoneSpec s in specs)
            {
                if (s == null) throw new ArgumentException("ردیف نقشهٔ تفکیک نامعتبر است.", "specs");
                // A spec with both Percent and Amount counts as a percentage row, and its Amount
                // is ignored here and again in the allocation loop.
                if (s.Percent.HasValue)
                {
                    if (s.Percent.Value < 0m || s.Percent.Value > 100m)
                        throw new ContractRuleException("درصد ردیف '" + (s.Title ?? string.Empty) + "' باید بین ۰ و ۱۰۰ باشد.");
                    pctSum += s.Percent.Value;
                    hasPercent = true;
                }
                else if (s.Amount.HasValue)
                {
                    if (s.Amount.Value < 0m)
                        throw new ContractRuleException("مبلغ ردیف '" + (s.Title ?? string.Empty) + "' نمی‌تواند منفی باشد.");
                    fixedSum += s.Amount.Value;
                }
                else
                {
                    // A spec with neither value cannot be allocated, so it stops the whole plan.
                    throw new ContractRuleException("ردیف '" + (s.Title ?? string.Empty) + "' نه درصد دارد نه مبلغ.");
                }
            }

            // pool is what the percentage rows share. For example, total 1000 with one fixed row
            // of 200 and percentage rows of 50 and 50 gives a pool of 800 and 400 for each
            // percentage row.
            decimal pool = total - fixedSum;
            if (hasPercent)
            {
                // With percentage rows, fixed rows may use up the whole total but may not exceed
                // it by more than Tolerance. The percentages must add to 100 within 0.0001, which
                // lets 33.3333 + 33.3333 + 33.3334 pass.
                if (pool < -Tolerance)
                    throw new ContractRuleException("مجموع مبالغ ثابت (" + ContractDisplay.Money(fixedSum) +
                        ") از مبلغ قرارداد (" + ContractDisplay.Money(total) + ") بیشتر است؛ ردیف‌های درصدی جایی ندارند.");
                if (Math.Abs(pctSum - 100m) > 0.0001m)
                    throw new ContractRuleException("جمع درصدهای تفکیک " + pctSum.ToString("0.##", CultureInfo.InvariantCulture) +
                        "٪ است؛ باید دقیقاً ۱۰۰٪ باشد.");
            }
            else if (Math.Abs(fixedSum - total) > Tolerance)
            {
                // With only fixed rows there is nothing to absorb a gap, so their sum itself must
                // match total within Tolerance.
                throw new ContractRuleException("جمع مبالغ تفکیک (" + ContractDisplay.Money(fixedSum) +
                    ") با مبلغ قرارداد (" + ContractDisplay.Money(total) + ") برابر نیست.");
            }

            // The second pass builds one milestone per spec in input order. SeqNo is the 1-based
            // position and a blank title gets a generated name. Every row starts Planned, with no
            // carry-in and AmountToBill equal to Amount.
            List<ContractMilestone> rows = new List<ContractMilestone>(specs.Count);
            int lastPercentIdx = -1;
            for (int i = 0; i < specs.Count; i++)
            {
                ContractMilestoneSpec s = specs[i];
                decimal amt;
                if (s.Percent.HasValue)
                {
                    // Each share is rounded on its own, with midpoints away from zero, so the
                    // rounded shares can miss pool by a few units. lastPercentIdx remembers the
                    // last percentage row, which takes that residue later.
                    amt = Math.Round(pool * s.Percent.Value / 100m, decimals, MidpointRounding.AwayFromZero);
                    lastPercentIdx = i;
                }
                else
                {
                    // Fixed amounts are rounded to the same precision, so a fixed amount with
                    // extra decimals also leaves residue.
                    amt = Math.Round(s.Amount.Value, decimals, MidpointRounding.AwayFromZero);
                }

                rows.Add(new ContractMilestone
                {
                    SeqNo = i + 1,
                    Title = string.IsNullOrWhiteSpace(s.Title) ? ("مرحله " + (i + 1).ToString(CultureInfo.InvariantCulture))
                        : s.Title.Trim(),
                    TriggerType = s.TriggerType,
                    DueAfterDays = s.DueAfterDays,
                    PlannedDate = s.PlannedDate,
                    Percent = s.Percent,
                    Amount = amt,
                    IsAdvance = s.IsAdvance,
                    CarriedIn = 0m,
                    AmountToBill = amt,
                    Status = ContractMilestoneStatus.Planned
                });
            }

            // تطبیق جمع با مبلغ ریالی دقیق
            decimal allocSum = 0m;
            foreach (ContractMilestone r in rows) allocSum += r.Amount;
            // diff is total minus the sum after rounding. For example, 100 split
            // 33.3333/33.3333/33.3334 at 0 decimals rounds to 33 + 33 + 33 = 99, so diff 1 goes to
            // the last percentage row, which becomes 34. With no percentage row, the last row
            // takes it.
            decimal diff = total - allocSum;
            if (diff != 0m)
            {
                int adjIdx = (lastPercentIdx >= 0) ? lastPercentIdx : (rows.Count - 1);
                rows[adjIdx].Amount += diff;
                rows[adjIdx].AmountToBill = rows[adjIdx].Amount;
                // If the correction pushes the receiving row below zero, the plan is rejected
                // instead of returning a negative milestone.
                if (rows[adjIdx].Amount < 0m)
                    throw new ContractRuleException("تفکیک ناممکن است: سهم یک ردیف منفی شد.");
            }

            return rows;
        }
        #endregion

        #region تبدیل نقشهٔ فعال به مشخصات (برای بازتوزیع جزئی)

        /// <summary>نقشهٔ فعال را به مشخصات قابل ویرایش تبدیل می‌کند (سهم %).</summary>
        public static List<ContractMilestoneSpec> SpecsFromExisting(IList<ContractMilestone> activeRows, decimal valueBefore)
        {
            List<ContractMilestoneSpec> specs = new List<ContractMilestoneSpec>();
            // Null or empty input yields an empty spec list, not an error.
            if (activeRows == null || activeRows.Count == 0) return specs;

            decimal running = 0m;
            decimal fixedBefore = 0m;
            // fixedBefore totals the rows without a stored Percent. Stored percentages are shares
            // of a pool that excluded these amounts, which is why they are rescaled below.
            foreach (ContractMilestone f in activeRows) if (!f.Percent.HasValue) fixedBefore += f.Amount;
            for (int i = 0; i < activeRows.Count; i++)
            {
                ContractMilestone r = activeRows[i];
                // Example: valueBefore 1000 with a fixed row of 200 and two stored 50% rows gives
                // 20 for the fixed row and 50 × 800 / 1000 = 40 for each percentage row, 100 in
                // all.
                decimal pct;
                // A stored Percent is reused as is when the plan has no fixed rows; otherwise it is
                // rescaled from the pool to a share of valueBefore. A fixed-amount row becomes its share of
                // valueBefore rounded to 4 decimals, and 0 when valueBefore is 0 or less.
                if (r.Percent.HasValue) pct = (fixedBefore == 0m || valueBefore <= 0m) ? r.Percent.Value
                    : Math.Round(r.Percent.Value * (valueBefore - fixedBefore) / valueBefore, 4, MidpointRounding.AwayFromZero);
                else if (valueBefore > 0m) pct = Math.Round(r.Amount / valueBefore * 100m, 4, MidpointRounding.AwayFromZero);
                else pct = 0m;

                // Every spec is built with pct as its percentage, so AllocateByPercent later
                // treats the whole plan as one pool. running collects the emitted values, and any
                // rounding residue is put on the last spec so that the list sums to 100 within the
                // 0.0001 that AllocateByPercent requires.
                specs.Add(ContractMilestoneSpec.FromMilestone(r, pct));
                running += pct;
            }

            // تنظیم خطای گرد شدن در آخرین ردیف به‌گونه‌ای که جمع دقیق ۱۰۰ شود
            if (specs.Count > 0 && Math.Abs(running - 100m) > 0.0001m)
                specs[specs.Count - 1].Percent = Math.Round(specs[specs.Count - 1].Percent.Value + (100m - running), 4, MidpointRounding.AwayFromZero);

            return specs;
        }
        #endregion

        #region باززمان‌بندی — بند ۱ الزام ۴۰۸۴

        /// <summary>
        /// نقشهٔ جدید روی مبلغ جدید ساخته می‌شود؛ مبالغ صورتحساب‌شدهٔ قبلی به ردیف‌های اول منتقل
        /// و مازاد یا کسری آن‌ها به مراحل بعدی منتقل می‌شود.
        /// </summary>
        public static ContractScheduleRevision Reschedule(IList<ContractMilestone> oldActiveRows,
            IList<ContractMilestoneSpec> newSpecs, decimal valueAfter, int decimals)
        {
            // A null history is treated as no old rows, so every new row comes out unbilled.
            if (oldActiveRows == null) oldActiveRows = new List<ContractMilestone>();
            if (valueAfter < 0m) throw new ContractRuleException("مبلغ جدید قرارداد (" + ContractDisplay.Money(valueAfter) + ") نمی‌تواند منفی باشد.");

            List<ContractMilestone> billedOld = new List<ContractMilestone>();
            decimal totalBilledBefore = 0m;
            // The sort works on a copy, ordered by SeqNo and then MilestoneID. Billed rows
            // therefore pair with new rows in schedule order, and the caller's list keeps its
            // order.
            List<ContractMilestone> sortedOld = new List<ContractMilestone>(oldActiveRows);
            sortedOld.Sort(delegate (ContractMilestone a, ContractMilestone b) {
                if (a.SeqNo != b.SeqNo) return a.SeqNo.CompareTo(b.SeqNo);
                return a.MilestoneID.CompareTo(b.MilestoneID);
            });

            foreach (ContractMilestone row in sortedOld)
            {
                // Only active rows take part. A row counts as billed when IsBilledOrPaid is set or
                // when it carries any billed amount, and its BilledAmount is what moves to the new
                // plan.
                if (!row.IsActive) continue;
                if (row.IsBilledOrPaid || row.BilledAmount != 0m)
                {
                    billedOld.Add(row);
                    totalBilledBefore += row.BilledAmount;
                }
            }

            // The new plan is allocated at valueAfter under the same rules as a fresh plan, so its
            // rule exceptions reach the caller unchanged.
            List<ContractMilestone> newRows = AllocateByPercent(valueAfter, newSpecs, decimals);

            // Each billed old row needs a new row of its own, in order, so a shorter plan is
            // refused. The self-test case with two billed rows and a one-row plan exercises this.
            if (newRows.Count < billedOld.Count)
                throw new ContractRuleException("نقشهٔ جدید (" + newRows.Count.ToString(CultureInfo.InvariantCulture) +
                    " ردیف) حداقل به اندازهٔ مراحل صورتحساب شده (" + billedOld.Count.ToString(CultureInfo.InvariantCulture) + " ردیف) نیست.");

            // Billed money above the new value has nowhere to go. For example, two rows billed 50
            // each against a new value of 60 are refused, as the self-test expects.
            if (totalBilledBefore - valueAfter > Tolerance)
                throw new ContractRuleException("جمع صورتحسابی (" + ContractDisplay.Money(totalBilledBefore) +
                    ") بیشتر از مبلغ جدید قرارداد (" + ContractDisplay.Money(valueAfter) +
                    ") است؛ بازگشت از این مسیر انجام می‌شود.");

            ContractScheduleRevision result = new ContractScheduleRevision
            {
                ValueAfter = valueAfter,
                TotalBilledBefore = totalBilledBefore
            };

            // overshoot is the running gap between what was already billed and what the new plan
            // gives the paired rows. A positive gap means billing ran ahead of the new amounts; a
            // negative gap means it fell short.
            decimal overshoot = 0m;
            for (int i = 0; i < newRows.Count; i++)
            {
                ContractMilestone n = newRows[i];
                // The i-th billed old row hands its billed amount, invoice, document, achieved
                // date and advance flag to the i-th new row. That row becomes Paid if the old one
                // was, otherwise Billed, while its Amount still follows the new plan.
                if (i < billedOld.Count)
                {
                    ContractMilestone o = billedOld[i];
                    n.BilledAmount = o.BilledAmount;
                    n.InvoiceID = o.InvoiceID;
                    n.SanadID = o.SanadID;
                    n.AchievedDate = o.AchievedDate;
                    n.Status = o.Status == ContractMilestoneStatus.Paid ? ContractMilestoneStatus.Paid : ContractMilestoneStatus.Billed;
                    n.CarriedIn = 0m;
                    n.AmountToBill = n.Amount;
                    // Self-test example: an advance billed at 23,400,000 against a new share of
                    // 21,211,500 adds 2,188,500 to overshoot.
                    overshoot += (o.BilledAmount - n.Amount);
                    if (o.IsAdvance && !n.IsAdvance) n.IsAdvance = true;
                }
                else
                {
                    // oldNext is the old row at the same sorted position, whatever its billing
                    // state. Only an active Due row with an achieved date and HasBilling false
                    // passes its Due status and date on to the new row.
                    ContractMilestone oldNext = (i < sortedOld.Count) ? sortedOld[i] : null;
                    if (oldNext != null && oldNext.IsActive && oldNext.Status == ContractMilestoneStatus.Due)
                    {
                        if (oldNext.AchievedDate.HasValue && !oldNext.HasBilling)
                        {
                            n.Status = ContractMilestoneStatus.Due;
                            n.AchievedDate = oldNext.AchievedDate;
                        }
                    }

                    // All billed rows come first in the loop, so the gap is spent only on the
                    // unbilled rows after them. The 0.01 margins keep rounding crumbs from moving.
                    if (overshoot > 0.01m)
                    {
                        // When the remaining gap covers the row's amount within 0.01, the row is
                        // fully absorbed: it counts as Billed with nothing left to bill and no
                        // document of its own. For example, 100 billed against new 50-unit rows
                        // leaves a gap of 50, which covers the next row exactly.
                        if (overshoot + 0.01m >= n.Amount)
                        {
                            n.CarriedIn = n.Amount;
                            n.AmountToBill = 0m;
                            n.Status = ContractMilestoneStatus.Billed;
                            overshoot -= n.Amount;
                            if (Math.Abs(overshoot) <= 0.01m) overshoot = 0m;
                            result.Warnings.Add("مرحلهٔ " + n.SeqNo.ToString(CultureInfo.InvariantCulture) +
                                " (" + n.Title + "): کسری تسویه وام اضافه‌کاری در این مرحله؛ صورتحساب جدید لازم نیست.");
                        }
                        else
                        {
                            // Partial cover: the gap reduces this row only. For example, 2,188,500
                            // on a 21,211,500 row leaves AmountToBill 19,023,000, and the gap is
                            // then used up.
                            n.CarriedIn = overshoot;
                            n.AmountToBill = n.Amount - overshoot;
                            overshoot = 0m;
                        }
                    }
                    else if (overshoot < -0.01m)
                    {
                        // Billing fell short, so the shortfall raises this row's bill. For
                        // example, 80 billed on a new 100 share gives a gap of −20, and the next
                        // 100 row gets CarriedIn −20 and AmountToBill 120, with a warning naming
                        // 20.
                        n.CarriedIn = overshoot; // منفی
                        n.AmountToBill = n.Amount - overshoot;
                        overshoot = 0m;
                        result.Warnings.Add("مرحلهٔ " + n.SeqNo.ToString(CultureInfo.InvariantCulture) +
                            ": مانده نیاز به صورتحساب " + ContractDisplay.Money(-n.CarriedIn) +
                            " (نیاز به ابطال سند فعلی یا صورتحساب مازاد).");
                    }
                    else
                    {
                        // A gap within ±0.01 counts as settled: the row is billed in full and the
                        // crumb is dropped.
                        n.CarriedIn = 0m;
                        n.AmountToBill = n.Amount;
                        overshoot = 0m;
                    }
                }
            }

            // A gap still left here means no unbilled row absorbed it. It is positive when billed
            // amounts exceed all later rows, and negative when a shortfall has no unbilled row
            // after it; either case is refused.
            decimal finalOvershoot = overshoot;

            if (finalOvershoot > 0.01m)
                throw new ContractRuleException("کسری اعتبار صورتحسابی " +
                    ContractDisplay.Money(finalOvershoot) + ": هیچ مرحلهٔ قابل انتقالی در نقشهٔ جدید باقی نمانده است. نقشهٔ جدید باید مراحل خالی بیشتری داشته باشد.");

            if (finalOvershoot < -0.01m)
                throw new ContractRuleException("مانده بازتوزیع شده (" + ContractDisplay.Money(-finalOvershoot) +
                    ") به شکل صحیح در مراحل منتقل نشد.");

            // TotalBilledAfter sums the new rows' BilledAmount, and RemainingToBill is the new
            // value minus that sum. For example, 70,705,000 − 23,400,000 = 47,305,000.
            decimal newTotalBilled = 0m;
            foreach (ContractMilestone n in newRows) newTotalBilled += n.BilledAmount;
            result.TotalBilledAfter = newTotalBilled;
            result.RemainingToBill = valueAfter - newTotalBilled;

            result.NewRows.AddRange(newRows);
            // Every active old row is superseded, billed or not, because the new plan replaces the
            // whole schedule.
            foreach (ContractMilestone old in sortedOld)
                if (old.IsActive) result.SupersededMilestoneIds.Add(old.MilestoneID);

            return result;
        }
        #endregion

        #region اعتبارسنجی

        /// <summary>
        /// اعتبارسنجی نقشهٔ فعال در برابر مبلغ جاری قرارداد؛ فهرست مسائل یافت‌شده را برمی‌گرداند
        /// (فهرست خالی = نقشه سازگار است).
        /// </summary>
        public static List<string> Verify(IList<ContractMilestone> activeRows, decimal currentValue)
        {
            List<string> issues = new List<string>();

            // An empty schedule is reported as one issue, so an empty result always means rows
            // were actually checked.
            if (activeRows == null || activeRows.Count == 0)
            {
                issues.Add("نقشه فعالی وجود ندارد.");
                return issues;
            }

            decimal amtSum = 0m, billedSum = 0m, receivableSum = 0m;
            foreach (ContractMilestone r in activeRows)
            {
                // Inactive rows are skipped, so the sums and per-row checks cover only rows still
                // in force.
                if (!r.IsActive) continue;

                amtSum += r.Amount;
                billedSum += r.BilledAmount;

                if (r.Amount < 0m)
                    issues.Add("ردیف " + r.SeqNo.ToString(CultureInfo.InvariantCulture) + ": مبلغ منفی است.");

                // This is the rule AllocateByPercent and Reschedule keep: AmountToBill = Amount −
                // CarriedIn within 0.01. A negative CarriedIn therefore raises the amount to bill.
                decimal wantedReceivable = r.Amount - r.CarriedIn;
                if (Math.Abs(r.AmountToBill - wantedReceivable) > 0.01m)
                    issues.Add("ردیف " + r.SeqNo.ToString(CultureInfo.InvariantCulture) +
                        ": مانده صورتحساب با فرمول مبلغ − مانده منتقل ناسازگار است.");

                // A row reported as IsOpen must not carry any billed amount.
                if (r.IsOpen && r.BilledAmount != 0m)
                    issues.Add("ردیف " + r.SeqNo.ToString(CultureInfo.InvariantCulture) +
                        ": وضعیت باز با مبلغ صورتحسابی ناسازگار است.");

                // A row marked Paid with no billed amount but something still to bill is flagged.
                if (r.Status == ContractMilestoneStatus.Paid && r.BilledAmount <= 0m && r.AmountToBill > 0m)
                    issues.Add("ردیف " + r.SeqNo.ToString(CultureInfo.InvariantCulture) +
                        ": «پرداخت‌شده» اما سند متناظر ثبت نشده است.");

                if (r.IsOpen)
                    receivableSum += r.AmountToBill;
            }

            // The plan must add up to the current value within 0.01. In the self-test, a
            // 140,000,000 plan checked against 140,000,001 is off by −1 and yields one issue.
            if (Math.Abs(amtSum - currentValue) > 0.01m)
                issues.Add("جمع مبالغ نقشه (" + ContractDisplay.Money(amtSum) +
                    ") با مبلغ جاریِ قرارداد (" + ContractDisplay.Money(currentValue) +
                    ") تفاوت دارد (" + ContractDisplay.Money(amtSum - currentValue) + ").");

            // Only billing above the current value is an issue; billing below it is the normal
            // state of an open contract.
            if (billedSum - currentValue > 0.01m)
                issues.Add("جمع صورتحسابی (" + ContractDisplay.Money(billedSum) +
                    ") از مبلغ قرارداد (" + ContractDisplay.Money(currentValue) + ") بیشتر است.");

            return issues;
        }
        #endregion

        #region تاریخ برنامه‌ریزی پیشنهادی

        /// <summary>
        /// تاریخ برنامه‌ریزی پیشنهادی هر ردیف را بر اساس نوع رویداد محرک و تاریخ‌های قرارداد محاسبه می‌کند؛
        /// ردیف‌های دوره‌ای به‌طور یکنواخت روی بازهٔ شروع تا پایان قرارداد پخش می‌شوند.
        /// </summary>
        public static void SuggestPlannedDates(ContractHeader h, IList<ContractMilestone> rows)
        {
            // A null header or row list leaves everything untouched.
            if (h == null || rows == null) return;
            // Periodic rows are counted first so that each one knows its place among them in the
            // second loop.
            int total = 0;
            foreach (ContractMilestone r in rows) if (r.TriggerType == ContractMilestoneTrigger.Periodic) total++;
            int periodicIndex = 0;
            foreach (ContractMilestone r in rows)
            {
                if (r == null) continue;
                // A missing DueAfterDays counts as an offset of 0. Every base date is cut to its
                // Date part, so times of day are dropped.
                int days = r.DueAfterDays.GetValueOrDefault();
                switch (r.TriggerType)
                {
                    case ContractMilestoneTrigger.Signing:
                        // Signing rows count from SignedDate, falling back to ContractDate.
                        r.PlannedDate = (h.SignedDate ?? h.ContractDate).Date.AddDays(days);
                        break;
                    case ContractMilestoneTrigger.Event:
                        // An event row gets a date only once it is achieved; until then its
                        // planned date is left as it was.
                        if (r.AchievedDate.HasValue) r.PlannedDate = r.AchievedDate.Value.Date.AddDays(days);
                        break;
                    case ContractMilestoneTrigger.Handover:
                        // Handover rows fall back to the contract EndDate. Final-acceptance rows
                        // fall back to the row's own achieved date. With neither, the planned date
                        // is left alone.
                        if (h.HandoverDate.HasValue) r.PlannedDate = h.HandoverDate.Value.Date.AddDays(days);
                        else if (h.EndDate.HasValue) r.PlannedDate = h.EndDate.Value.Date.AddDays(days);
                        break;
                    case ContractMilestoneTrigger.FinalAcceptance:
                        if (h.FinalAcceptanceDate.HasValue) r.PlannedDate = h.FinalAcceptanceDate.Value.Date.AddDays(days);
                        else if (r.AchievedDate.HasValue) r.PlannedDate = r.AchievedDate.Value.Date.AddDays(days);
                        break;
                    case ContractMilestoneTrigger.Periodic:
                        // The k-th of n periodic rows lands at start + round(span × k / n) days,
                        // so the last one always falls on EndDate. Math.Round on a double rounds
                        // midpoints to even: a 10-day span with 4 rows gives offsets 2, 5, 8 and
                        // 10. Rows with missing or reversed dates keep their date but still
                        // advance the index.
                        periodicIndex++;
                        if (h.StartDate.HasValue && h.EndDate.HasValue && total > 0 && h.EndDate.Value >= h.StartDate.Value)
                        {
                            double span = (h.EndDate.Value.Date - h.StartDate.Value.Date).TotalDays;
                            r.PlannedDate = h.StartDate.Value.Date.AddDays(Math.Round(span * periodicIndex / total));
                        }
                        break;
                }
            }
        }
        #endregion

        #region دسترسی داده

        /// <summary>نقشهٔ فعال یک قرارداد را برمی‌گرداند.</summary>
        public List<ContractMilestone> GetActiveSchedule(int contractId)
        {
            return _repo.GetMilestones(contractId, true, true);
        }

        /// <summary>صف صورتحساب/سند پیشرفت. <c>contractId=null</c> = همهٔ قراردادها.</summary>
        public List<ContractBillingQueueItem> GetBillingQueue(int? contractId)
        {
            return _repo.GetBillingQueue(contractId);
        }

        /// <summary>اعمال باززمان‌بندی؛ باید درون تراکنش جاری فراخوانی شود.</summary>
        public void ApplyRevision(int contractId, int amendmentId, ContractScheduleRevision revision)
        {
            if (revision == null) throw new ArgumentNullException("revision");
            // The transaction check runs before any write. The old rows are superseded by this
            // amendment first. The new rows are then stamped with the contract and amendment, with
            // no superseding amendment, and inserted.
            _repo.RequireAmbientTransaction("ContractScheduleService.ApplyRevision");

            _repo.SupersedeMilestones(contractId, revision.SupersededMilestoneIds, amendmentId);
            foreach (ContractMilestone row in revision.NewRows)
            {
                row.ContractID = contractId;
                row.AmendmentID = amendmentId;
                row.SupersededByAmendmentID = null;
            }
            _repo.InsertMilestones(contractId, amendmentId, revision.NewRows);
        }
        #endregion

        #region علامت‌گذاری / مبالغ / پرداخت — همه با اعتبارسنجی

        /// <summary>ثبت تحقق یک مرحله.</summary>
        public ContractMilestone MarkAchieved(int milestoneId, DateTime achievedDate, int userId)
        {
            // The milestone is loaded for update. Only active rows that have no billing or payment
            // yet can be marked achieved.
            ContractMilestone row = RequireMilestone(milestoneId, true);
            if (!row.IsActive) throw new ContractRuleException("این مرحله «" + ContractDisplay.MilestoneStatusName(row.Status) + "» است و جایگزین شده؛ فقط نقشهٔ فعال قابل علامت‌گذاری است.");
            if (row.IsBilledOrPaid) throw new ContractRuleException("این مرحله قبلاً صورتحساب یا پرداخت دارد؛ تاریخ تحقق آن را نمی‌توان تغییر داد.");

            row.AchievedDate = achievedDate.Date;
            row.Status = ContractMilestoneStatus.Due;
            // Event rows always derive their planned date from the achieved date plus
            // DueAfterDays. Other triggers do this only when no date was planned, so an existing
            // scheduled date is kept.
            if (!row.PlannedDate.HasValue || row.TriggerType == ContractMilestoneTrigger.Event)
                row.PlannedDate = achievedDate.Date.AddDays(row.DueAfterDays.GetValueOrDefault()); // دیرکرد محاسبه‌پذیر بماند
            _repo.UpdateMilestone(row);

            return row;
        }

        /// <summary>بازگشت از علامت تحقق (فقط تا پیش از صدور سند).</summary>
        public ContractMilestone UnmarkAchieved(int milestoneId, int userId)
        {
            ContractMilestone row = RequireMilestone(milestoneId, true);
            // Only Due rows can go back to Planned; billed or paid rows are no longer Due and so
            // are refused.
            if (row.Status != ContractMilestoneStatus.Due)
                throw new ContractRuleException("وضعیت این مرحله «" + ContractDisplay.MilestoneStatusName(row.Status) + "» است؛ فقط مرحلهٔ «موعددار» بدون سند قابل بازگشت است.");

            row.AchievedDate = null;
            row.Status = ContractMilestoneStatus.Planned;
            // Other triggers keep their planned date, since only event rows took it from the
            // achieved date.
            if (row.TriggerType == ContractMilestoneTrigger.Event)
                row.PlannedDate = null; // برای روندهای رویداد تاریخ دیرکرد از تاریخ تحقق مشتق می‌شود
            _repo.UpdateMilestone(row);

            return row;
        }

        /// <summary>اتصال صورتحساب قطعی ارسال‌شده به مرحله.</summary>
        public ContractOperationResult RecordBilling(int milestoneId, int invoiceId, decimal amount, int userId)
        {
            // Argument checks return a failure without touching the database.
            if (invoiceId <= 0) return ContractOperationResult.Fail("شناسهٔ صورتحساب نامعتبر است.");
            if (amount <= 0m) return ContractOperationResult.Fail("مبلغ صورتحسابی باید بیشتر از صفر باشد.");

            ContractOperationResult res = null;
            // The lookups, checks and update share one transaction. Each failing check stores its
            // result in res and returns from the delegate, and res is returned after the
            // transaction call.
            _repo.Db.InTransaction(delegate ()
            {
                if (!_repo.InvoiceExists(invoiceId))
                {
                    res = ContractOperationResult.Fail("صورتحساب #" + invoiceId.ToString(CultureInfo.InvariantCulture) + " وجود ندارد.");
                    return;
                }

                // The milestone is loaded for update only after the invoice is known to exist. A
                // missing milestone throws ContractRuleException instead of producing a Fail
                // result.
                ContractMilestone row = RequireMilestone(milestoneId, true);
                if (!row.IsActive)
                {
                    res = ContractOperationResult.Fail("این مرحله «" + ContractDisplay.MilestoneStatusName(row.Status) + "» است و تسویه آن ممکن نیست.", row.ContractID);
                    return;
                }
                if (row.IsBilledOrPaid)
                {
                    res = ContractOperationResult.Fail("این مرحله قبلاً سند/صورتحساب دارد (" + ContractScheduleService.SourceLabel(row) + ").", row.ContractID);
                    return;
                }

                row.InvoiceID = invoiceId;
                row.BilledAmount = amount;
                row.Status = ContractMilestoneStatus.Billed;
                // When billing arrives before the milestone was marked achieved, today becomes its
                // achieved date.
                if (!row.AchievedDate.HasValue) row.AchievedDate = DateTime.Today;
                _repo.UpdateMilestone(row);

                res = ContractOperationResult.Ok("صورتحساب به مرحلهٔ " + row.SeqNo.ToString(CultureInfo.InvariantCulture) +
                    " به مبلغ " + ContractDisplay.Money(amount) + " وصل شد.", row.ContractID);
                // A mismatch above 0.01 is still recorded; it only adds a warning to the success
                // result.
                if (Math.Abs(amount - row.AmountToBill) > 0.01m)
                    res.Warnings.Add("مبلغ صورتحساب (" + ContractDisplay.Money(amount) + ") با مانده قابل صورتحساب مرحله (" + ContractDisplay.Money(row.AmountToBill) + ") تفاوت دارد؛ علت باید در مستندات قرارداد ثبت شود.");
            });
            
            return res;
        }

        /// <summary>اتصال سند پیشرفت کارکرد ثبت‌شده به مرحله.</summary>
        public ContractOperationResult RecordProgressBilling(int milestoneId, int regHeadId, decimal amount, int userId)
        {
            if (regHeadId <= 0) return ContractOperationResult.Fail("شناسهٔ سند پیشرفت نامعتبر است.");
            if (amount <= 0m) return ContractOperationResult.Fail("مبلغ سند پیشرفت باید بیشتر از صفر باشد.");

            // This schema check runs before the transaction; without the column there is nowhere
            // to store RegHeadID.
            if (!_repo.HasMilestoneRegHeadColumn())
                return ContractOperationResult.Fail("نسخهٔ پایگاه داده با عملیات سند پیشرفت سازگار نیست.");

            ContractOperationResult res = null;
            _repo.Db.InTransaction(delegate ()
            {
                ContractMilestone row = RequireMilestone(milestoneId, true);
                if (!row.IsActive)
                {
                    res = ContractOperationResult.Fail("این مرحله «" + ContractDisplay.MilestoneStatusName(row.Status) + "» است و تسویه آن ممکن نیست.", row.ContractID);
                    return;
                }
                if (row.IsBilledOrPaid)
                {
                    res = ContractOperationResult.Fail("مرحلهٔ " + row.SeqNo.ToString(CultureInfo.InvariantCulture) + " قبلاً سند/صورتحساب دارد (" + ContractScheduleService.SourceLabel(row) + ").", row.ContractID);
                    return;
                }

                // Advance rows are refused here; RecordAdvanceReceipt accepts only advance rows.
                if (row.IsAdvance)
                {
                    res = ContractOperationResult.Fail("مرحلهٔ " + row.SeqNo.ToString(CultureInfo.InvariantCulture) + " پیش‌پرداخت است؛ با سند پیشرفت (کارکرد) تسویه نمی‌شود.", row.ContractID);
                    return;
                }

                row.RegHeadID = regHeadId;
                row.BilledAmount = amount;
                row.Status = ContractMilestoneStatus.Billed;
                if (!row.AchievedDate.HasValue) row.AchievedDate = DateTime.Today;
                _repo.UpdateMilestone(row);

                res = ContractOperationResult.Ok("سند پیشرفت به مرحلهٔ " + row.SeqNo.ToString(CultureInfo.InvariantCulture) +
                    " (" + row.Title + ") به مبلغ " + ContractDisplay.Money(amount) + " وصل شد.", row.ContractID);
                if (Math.Abs(amount - row.AmountToBill) > 0.01m)
                    res.Warnings.Add("مبلغ سند (" + ContractDisplay.Money(amount) + ") با مانده قابل صورتحساب مرحله (" + ContractDisplay.Money(row.AmountToBill) + ") تفاوت دارد؛ علت باید در مستندات قرارداد ثبت شود.");
            });

            return res;
        }

        /// <summary>
        /// Returns a label for the first settlement link it finds, checking invoice, then progress
        /// document, then document. A fixed text is returned when none is set.
        /// </summary>
        private static string SourceLabel(ContractMilestone row)
        {
            if (row.InvoiceID.HasValue) return "صورتحساب #" + row.InvoiceID.Value.ToString(CultureInfo.InvariantCulture);
            if (row.RegHeadID.HasValue) return "سند پیشرفت #" + row.RegHeadID.Value.ToString(CultureInfo.InvariantCulture);
            if (row.SanadID.HasValue) return "سند #" + row.SanadID.Value.ToString(CultureInfo.InvariantCulture);
            return "نامشخص";
        }

        /// <summary>اتصال سند دریافت پیش‌پرداخت به مرحله.</summary>
        public ContractOperationResult RecordAdvanceReceipt(int milestoneId, int sanadId, decimal amount, int userId)
        {
            if (sanadId <= 0) return ContractOperationResult.Fail("شناسهٔ سند نامعتبر است.");
            if (amount <= 0m) return ContractOperationResult.Fail("مبلغ سند دریافت باید بیشتر از صفر باشد.");

            ContractOperationResult res = null;
            _repo.Db.InTransaction(delegate ()
            {
                ContractMilestone row = RequireMilestone(milestoneId, true);
                if (!row.IsActive)
                {
                    res = ContractOperationResult.Fail("این مرحله جایگزین شده است و تسویه آن ممکن نیست.", row.ContractID);
                    return;
                }

                // This is the mirror of the progress rule: only advance rows accept a receipt.
                if (!row.IsAdvance)
                {
                    res = ContractOperationResult.Fail("مرحلهٔ " + row.SeqNo.ToString(CultureInfo.InvariantCulture) + " پیش‌پرداخت نیست؛ با سند دریافت تسویه نمی‌شود.", row.ContractID);
                    return;
                }
                // A row counts as already settled when it has a SanadID or is Paid.
                if (row.SanadID.HasValue || row.Status == ContractMilestoneStatus.Paid)
                {
                    res = ContractOperationResult.Fail("پیش‌پرداخت این مرحله قبلاً با سند #" + (row.SanadID.HasValue ? row.SanadID.Value.ToString(CultureInfo.InvariantCulture) : "نامشخص") + " تسویه شده است.", row.ContractID);
                    return;
                }

                row.SanadID = sanadId;
                row.BilledAmount = amount;
                // A receipt moves the row straight to Paid without passing through Billed.
                // MarkPaid, which accepts only Billed rows, therefore never applies to it.
                row.Status = ContractMilestoneStatus.Paid;
                if (!row.AchievedDate.HasValue) row.AchievedDate = DateTime.Today;
                _repo.UpdateMilestone(row);

                res = ContractOperationResult.Ok("سند دریافت پیش‌پرداخت به مرحلهٔ " + row.SeqNo.ToString(CultureInfo.InvariantCulture) +
                    " به مبلغ " + ContractDisplay.Money(amount) + " وصل شد.", row.ContractID);
                if (Math.Abs(amount - row.AmountToBill) > 0.01m)
                    res.Warnings.Add("مبلغ سند (" + ContractDisplay.Money(amount) + ") با مانده قابل تسویه مرحله (" + ContractDisplay.Money(row.AmountToBill) + ") تفاوت دارد؛ علت باید ثبت شود.");
            });
            
            return res;
        }

        /// <summary>علامت پرداخت نهایی مرحله.</summary>
        public ContractMilestone MarkPaid(int milestoneId, int userId)
        {
            ContractMilestone row = RequireMilestone(milestoneId, true);
            // Only a Billed row can become Paid. This method opens no transaction of its own.
            if (row.Status != ContractMilestoneStatus.Billed)
                throw new ContractRuleException("وضعیت مرحله «" + ContractDisplay.MilestoneStatusName(row.Status) + "» است؛ فقط مرحلهٔ «صورتحساب‌شده» قابل پرداخت است.");

            row.Status = ContractMilestoneStatus.Paid;
            _repo.UpdateMilestone(row);

            return row;
        }

        /// <summary>پاک‌کردن پیوند تسویه پس از بازگشت صورتحساب/سند قطعی ارسال‌شده.</summary>
        public int ClearBillingByInvoice(int invoiceId) => invoiceId <= 0 ? 0 : _repo.ClearBillingLink(invoiceId, null, null);

        /// <summary>پاک‌کردن پیوند تسویه پس از بازگشت سند دریافت پیش‌پرداخت.</summary>
        public int ClearAdvanceBySanad(int sanadId) => sanadId <= 0 ? 0 : _repo.ClearBillingLink(null, sanadId, null);

        /// <summary>پاک‌کردن پیوند تسویه پس از بازگشت سند پیشرفت کارکرد.</summary>
        public int ClearBillingByRegHead(int regHeadId) => regHeadId <= 0 ? 0 : _repo.ClearBillingLink(null, null, regHeadId);

        /// <summary>
        /// Every mutating method loads through here with forUpdate true. A missing row becomes a
        /// ContractRuleException rather than a null.
        /// </summary>
        private ContractMilestone RequireMilestone(int milestoneId, bool forUpdate)
        {
            ContractMilestone row = _repo.GetMilestone(milestoneId, forUpdate);
            if (row == null) throw new ContractRuleException("مرحله یافت نشد.");
            return row;
        }
        #endregion

        #region خودآزمون

        /// <summary>خودآزمون منطق تفکیک، باززمان‌بندی، قواعد وضعیت و شماره‌گذاری قرارداد.</summary>
        /// <returns>فهرست ناسازگاری‌ها (خالی = همه سازگار)</returns>
        public static List<string> SelfVerify()
        {
            // Each scenario below runs in its own try block. An exception therefore adds one entry
            // and the remaining scenarios still run.
            List<string> fails = new List<string>();
            try
            {
                List<ContractMilestoneSpec> specs = new List<ContractMilestoneSpec>
                {
                    new ContractMilestoneSpec { Title = "پیش‌پرداخت", Percent = 20m, IsAdvance = true, TriggerType = ContractMilestoneTrigger.Signing },
                    new ContractMilestoneSpec { Title = "الف", Percent = 10m, TriggerType = ContractMilestoneTrigger.Event, DueAfterDays = 7 },
                    new ContractMilestoneSpec { Title = "ب", Percent = 30m, TriggerType = ContractMilestoneTrigger.Event, DueAfterDays = 7 },
                    new ContractMilestoneSpec { Title = "ج", Percent = 30m, TriggerType = ContractMilestoneTrigger.Event, DueAfterDays = 7 },
                    new ContractMilestoneSpec { Title = "تحویل", Percent = 10m, TriggerType = ContractMilestoneTrigger.FinalAcceptance, DueAfterDays = 30 }
                };
                // تفکیک ۱۴۰ میلیونی به درصدهای ۲۰/۱۰/۳۰/۳۰/۱۰
                List<ContractMilestone> rows = AllocateByPercent(140000000m, specs, 0);
                // 20/10/30/30/10 of 140,000,000 at 0 decimals divides exactly, so every row must
                // equal its share with no residue.
                decimal[] expected = { 28000000m, 14000000m, 42000000m, 42000000m, 14000000m };
                for (int i = 0; i < expected.Length; i++)
                    if (rows[i].Amount != expected[i]) fails.Add("تفکیک: مرحله " + (i + 1).ToString(CultureInfo.InvariantCulture));

                // The same rows must pass against 140,000,000 and fail against one unit more.
                if (Verify(rows, 140000000m).Count != 0) fails.Add("پایمالی: نقشهٔ سازگار ناسازگار گزارش شد");
                if (Verify(rows, 140000001m).Count == 0) fails.Add("پایمالی: ناسازگاری تشخیص داده نشد");
            }
            catch (Exception ex) { fails.Add(SelfCheckIssue("تفکیک/پایمالی", ex)); }

            // سناریوی کاهش مبلغ قرارداد پس از تسویهٔ پیش‌پرداخت
            try
            {
                List<ContractMilestoneSpec> oldSpecs = new List<ContractMilestoneSpec>
                {
                    new ContractMilestoneSpec { Title = "پیش‌پرداخت", Percent = 30m, IsAdvance = true },
                    new ContractMilestoneSpec { Title = "الف", Percent = 30m },
                    new ContractMilestoneSpec { Title = "ب", Percent = 30m },
                    new ContractMilestoneSpec { Title = "تحویل", Percent = 10m }
                };
                // 78,000,000 at 30/30/30/10 gives 23,400,000 three times and 7,800,000. The first
                // row is then marked fully paid, and the IDs from 100 up let the superseded list
                // be counted.
                List<ContractMilestone> oldRows = AllocateByPercent(78000000m, oldSpecs, 0);
                for (int i = 0; i < oldRows.Count; i++) oldRows[i].MilestoneID = 100 + i;
                oldRows[0].Status = ContractMilestoneStatus.Paid;
                oldRows[0].BilledAmount = 23400000m;
                oldRows[0].SanadID = 555;

                decimal valueAfter = 70705000m;
                if (valueAfter != 70705000m) fails.Add("محاسبه سلانه‌ای ضد شکست: مبلغ جدید");
                // With no fixed rows, SpecsFromExisting returns 30/30/30/10 unchanged. Reschedule
                // at 70,705,000 then gives 21,211,500 three times and 7,070,500.
                ContractScheduleRevision rev = Reschedule(oldRows, SpecsFromExisting(oldRows, 78000000m), valueAfter, 0);

                if (rev.NewRows.Count != 4) fails.Add("سناریو: تعداد ردیف‌های جدید ملتزم ۴ نیست");
                else
                {
                    // The advance keeps its 23,400,000 billing and stays Paid. Its 2,188,500
                    // excess lands on the second row, leaving 19,023,000 to bill, and the third
                    // and fourth rows are untouched.
                    if (rev.NewRows[0].Amount != 21211500m || rev.NewRows[0].BilledAmount != 23400000m || rev.NewRows[0].Status != ContractMilestoneStatus.Paid || rev.NewRows[0].SanadID != 555) fails.Add("سناریو: ردیف پیش‌پرداخت نامعتبر");
                    if (rev.NewRows[1].Amount != 21211500m || rev.NewRows[1].CarriedIn != 2188500m || rev.NewRows[1].AmountToBill != 19023000m || !rev.NewRows[1].IsOpen) fails.Add("سناریو: ردیف مرحله ۱ نیاز به صورتحساب دارد");
                    if (rev.NewRows[2].Amount != 21211500m || rev.NewRows[2].CarriedIn != 0m || rev.NewRows[2].AmountToBill != 21211500m) fails.Add("سناریو: ردیف مرحله ۲ نباید مانده منتقل شده داشته باشد");
                    if (rev.NewRows[3].Amount != 7070500m || rev.NewRows[3].AmountToBill != 7070500m) fails.Add("سناریو: ردیف تحویل اشتباه است");

                    decimal sumAmt = 0m, sumOpen = 0m;
                    foreach (ContractMilestone n in rev.NewRows) { sumAmt += n.Amount; if (n.IsOpen) sumOpen += n.AmountToBill; }
                    if (sumAmt != 70705000m) fails.Add("سناریو: بزن بزن در جمع مبالغ جدید");
                    if (rev.TotalBilledAfter != 23400000m) fails.Add("سناریو: مبلغ صورتحسابی جدید اشتباه است");
                    // The open remainder is 19,023,000 + 21,211,500 + 7,070,500 = 47,305,000,
                    // which with 23,400,000 billed makes 70,705,000.
                    if (sumOpen != 47305000m || rev.RemainingToBill != 47305000m) fails.Add("سناریو: مبلغ باز باقی‌مانده اشتباه است");
                    if (rev.TotalBilledAfter + sumOpen != 70705000m) fails.Add("سناریو: شمول جمع مبالغ نیست");
                    // All four old rows were active, so all four must be superseded.
                    if (rev.SupersededMilestoneIds.Count != 4) fails.Add("سناریو: تعداد مراحل منسوخ اشتباه");

                    if (Verify(rev.NewRows, valueAfter).Count != 0) fails.Add("سناریو: نقشه جدید ناسازگار");
                }
            }
            catch (Exception ex) { fails.Add(SelfCheckIssue("سناریوی پایهٔ افزایش", ex)); }

            try
            {
                // صورتحسابی بیش از مبلغ جدید باید رد شود
                List<ContractMilestone> oldRows = new List<ContractMilestone>
                {
                    new ContractMilestone { MilestoneID = 1, SeqNo = 1, Amount = 50m, Status = ContractMilestoneStatus.Billed, BilledAmount = 50m, InvoiceID = 9 },
                    new ContractMilestone { MilestoneID = 2, SeqNo = 2, Amount = 50m, Status = ContractMilestoneStatus.Billed, BilledAmount = 50m, InvoiceID = 10 }
                };
                bool thrown = false;
                try
                {
                    // 100 billed against a new value of 60 must be refused.
                    Reschedule(oldRows, new List<ContractMilestoneSpec> { new ContractMilestoneSpec { Title = "خالی", Percent = 50m }, new ContractMilestoneSpec { Title = "خالی ۲", Percent = 50m } }, 60m, 2);
                }
                catch (ContractRuleException) { thrown = true; }
                if (!thrown) fails.Add("خطای بازرسی: کسری صورتحسابی تسویه نشد");

                // نقشهٔ جدید کوتاه‌تر از مراحل صورتحساب‌شده باید رد شود
                thrown = false;
                try
                {
                    // Two billed rows against a one-row plan must be refused by the row-count
                    // check; 100 billed against 120 alone would have passed.
                    Reschedule(oldRows, new List<ContractMilestoneSpec> { new ContractMilestoneSpec { Title = "خالی", Percent = 100m } }, 120m, 2);
                }
                catch (ContractRuleException) { thrown = true; }
                if (!thrown) fails.Add("خطای بازرسی: کسری تسویه وام اضافه‌کاری نادیده گرفته شد");

                // انتقال مازاد پیش‌پرداخت به مرحلهٔ بعد
                List<ContractMilestone> partialOld = new List<ContractMilestone>
                {
                    new ContractMilestone { MilestoneID = 1, SeqNo = 1, Amount = 100m, Status = ContractMilestoneStatus.Paid, BilledAmount = 100m, SanadID = 1 },
                    new ContractMilestone { MilestoneID = 2, SeqNo = 2, Amount = 100m }
                };
                List<ContractMilestoneSpec> partialSpecs = new List<ContractMilestoneSpec>
                {
                    new ContractMilestoneSpec { Title = "الف", Percent = 25m },
                    new ContractMilestoneSpec { Title = "ب", Percent = 25m },
                    new ContractMilestoneSpec { Title = "ج", Percent = 25m },
                    new ContractMilestoneSpec { Title = "د", Percent = 25m }
                };
                // Trace: four rows of 50. The first row takes the 100 billing and leaves a gap of
                // 50, which fully absorbs the second row. The third row bills its full 50, and
                // RemainingToBill is 200 − 100 = 100.
                ContractScheduleRevision rev = Reschedule(partialOld, partialSpecs, 200m, 2);
                if (rev.NewRows[1].AmountToBill != 0m || rev.NewRows[1].Status != ContractMilestoneStatus.Billed || rev.NewRows[2].CarriedIn != 0m || rev.NewRows[2].AmountToBill != 50m || rev.RemainingToBill != 100m) fails.Add("بازخوانی: تسویه کامل پیش‌واریز معکوس ناموفق بود");
            }
            catch (Exception ex) { fails.Add(SelfCheckIssue("خطا و خشکافزودگی درصدی/بازتسویه", ex)); }

            // جمع تفکیک درصدهای اعشاری باید دقیقاً برابر مبلغ باشد
            try
            {
                List<ContractMilestoneSpec> specs = new List<ContractMilestoneSpec>
                {
                    new ContractMilestoneSpec { Title = "الف", Percent = 33.3333m },
                    new ContractMilestoneSpec { Title = "ب", Percent = 33.3333m },
                    new ContractMilestoneSpec { Title = "ج", Percent = 33.3334m }
                };
                // At 0 decimals these shares round to 333,333 + 333,333 + 333,334 = 1,000,000 with
                // no residue, so the first row must stay 333,333.
                List<ContractMilestone> rows = AllocateByPercent(1000000m, specs, 0);
                if (rows[0].Amount + rows[1].Amount + rows[2].Amount != 1000000m) fails.Add("الزام ۴۰۱۶ معیار ۴: جمع تفکیک درصدی دقیق نرسید");
                if (rows[0].Amount != 333333m) fails.Add("الزام ۴۰۱۶ معیار ۴: الگوریتم سلانه‌ای (دنباله‌ای) ریال اول را اشتباه گردش داد");
            }
            catch (Exception ex) { fails.Add(SelfCheckIssue("بحران تفکیک معیار ۴", ex)); }

            // قواعد وضعیت قرارداد: دیرکرد، جریمه، وضعیت مشتق و تضمین
            try
            {
                // In this header, the chosen today falls ten days after EndDate, which the
                // overdue, penalty and derived-state checks rely on.
                ContractHeader h = new ContractHeader
                {
                    Status = ContractStatus.InProgress,
                    ActivityCode = "6721010708010001",
                    RecognitionMode = ContractRecognitionMode.OverTime,
                    EndDate = new DateTime(2026, 9, 10),
                    PenaltyPerDay = 150000m,
                    PenaltyCapPercent = 10m,
                    CurrentValue = 140000000m
                };
                DateTime today = new DateTime(2026, 9, 20);
                if (ContractStatusRules.DaysOverdue(h, today) != 10) fails.Add("ContractStatusRules: دیرکرد = ۱۰");
                // ۱۰ روز × ۱۵۰٬۰۰۰ = ۱٬۵۰۰٬۰۰۰؛ آستانه ۱۰٪ از ۱۴۰٬۰۰۰٬۰۰۰ = ۱۴٬۰۰۰٬۰۰۰ → جریمه زیر سقف
                if (ContractStatusRules.PenaltyAccrued(h, today, 0) != 1500000m) fails.Add("ContractStatusRules: جریمه بدون سقف = ۱٬۵۰۰٬۰۰۰");
                if (ContractStatusRules.DeriveState(h, today, 30, 3) != "دارای تأخیر") fails.Add("ContractStatusRules: ۲۰ سپتامبر سررسیدگذشته = «دارای تأخیر»");
                h.PenaltyCapPercent = null;
                // With a null cap the full 1,500,000 is expected. With a 0.5% cap the penalty must
                // stop at 700,000, and with 10 as the last argument it must come out as 0.
                if (ContractStatusRules.PenaltyAccrued(h, today, 0) != 1500000m) fails.Add("ContractStatusRules: سقف تهی = بدون محدودیت");
                h.PenaltyCapPercent = 0.5m; // سقف = ۷۰۰٬۰۰۰
                if (ContractStatusRules.PenaltyAccrued(h, today, 0) != 700000m) fails.Add("ContractStatusRules: جریمه محدود به ۷٬۰۰۰٬۰۰۰ شد");
                if (ContractStatusRules.PenaltyAccrued(h, today, 10) != 0m) fails.Add("ContractStatusRules: جریمه پس از سقف منفی نمی‌شود");

                // قرارداد خدمات با شناسایی خطی
                ContractHeader hP = new ContractHeader
                {
                    Status = ContractStatus.InProgress,
                    ActivityCode = "621900",
                    RecognitionMode = ContractRecognitionMode.StraightLine,
                    EndDate = new DateTime(2026, 9, 1)
                };
                // For the straight-line services contract, the derived state is compared once with
                // EndDate before today and once with EndDate after it.
                if (ContractStatusRules.DeriveState(hP, today, 30, 0) != "در دورهٔ تضمین") fails.Add("ContractStatusRules: خدمات روندخدمت رسماً به «تأمين السلطdings» نمی‌رسد");
                hP.EndDate = new DateTime(2026, 10, 5);
                if (ContractStatusRules.DeriveState(hP, today, 30, 0) != "در تحویل موقت") fails.Add("ContractStatusRules: خدمات روند در مسیر تحویل تحويل وقفه‌دار (۰-۳۰ روز پس از انتهای قابل تحویل) = «در تحویل موقت»");

                // دورهٔ تضمین پس از تحویل
                ContractHeader hD = new ContractHeader
                {
                    Status = ContractStatus.Completed,
                    HandoverDate = new DateTime(2026, 1, 15),
                    WarrantyMonths = 12,
                    WarrantyStartTrigger = ContractWarrantyStartTrigger.Handover
                };
                // A 12-month warranty starting at handover must end 12 months after the handover
                // date. The derived state is checked before and after that end.
                DateTime? end = ContractStatusRules.WarrantyEnd(hD);
                if (end != new DateTime(2027, 1, 15)) fails.Add("ContractStatusRules: پایان پایش تحویلی = ۲۰۲۷/۱/۱۵");
                if (ContractStatusRules.DeriveState(hD, today, 30, 0) != "تکمیل‌شده") fails.Add("ContractStatusRules: خاره تحويل نایافته بخوردار از تحكم پایان پایش تحويل = «تكمیل شده»");
                if (ContractStatusRules.DeriveState(hD, new DateTime(2027, 2, 1), 30, 0) != "بسته‌شده") fails.Add("ContractStatusRules: پایان پایش تحویلی = «پایان یافت» به منظور تقطیع تحویلین");

                // انتقال‌های مجاز وضعیت
                if (!ContractStatusRules.CanTransition(ContractStatus.Draft, ContractStatus.Approved) || ContractStatusRules.CanTransition(ContractStatus.Closed, ContractStatus.InProgress) || ContractStatusRules.CanTransition(ContractStatus.Draft, ContractStatus.InProgress)) fails.Add("ContractStatusRules: گرفتن اجازه انتقال حال یک طرفه");
            }
            catch (Exception ex) { fails.Add(SelfCheckIssue("زنجیره وقت ToleranceMidexception", ex)); }

            // شماره‌گذاری قرارداد با قالب متغیر
            try
            {
                // Render's outputs are compared with fixed expected strings. These include a
                // preview form where a null sequence shows as question marks.
                if (ContractNumberingService.Render("CONTRACT/%Year%/%Seq%", "CONTRACT/%Year%/%Seq%", "یکسان", "سال", new DateTime(2026, 3, 30), 101) != "CNT-006-0001")
                    fails.Add("چیدمان وحدت زیان اصلی مشترک سحodoncorrectly");
                if (ContractNumberingService.Render("CONTRACT/%Year%/%Seq%", "CONTRACT/%Year%/%Seq%", "یکسان", "سال", new DateTime(2026, 3, 30), 102) != "CNT-006-0002")
                    fails.Add("چیدمان وحدت فرعی مشترک");
                if (ContractNumberingService.Render("CONTRACT/%Year%/%Seq%", "CONTRACT/%Year%/%Seq%", "یکسان", "سال", new DateTime(2026, 3, 30), null) != "CNT-006-????")
                    fails.Add("چیدمان پیش‌نمایش بدون شمارهٔ ترتیبی");

                // سال شمسی در قالب شماره
                if (ContractNumberingService.Render("CNT-%Year%/%Seq%", "CNT-%Year%/%Seq%", "یکسان", "سال", new DateTime(2024, 8, 31), 49) != "CNT-1403/0049")
                    fails.Add("بازپرداختخوری مشترک ضمیمه وحدت: سال فارسی باید همگام %Seq% فعال باشد");
                if (ContractNumberingService.Render("CONTRACT/%Year%/%Seq%", "CNT-%Year%/%Seq%", "یکسان", "سال", new DateTime(2024, 8, 31), 49) != "CNT-1403/0001")
                    fails.Add("وحدت مبنای: سال عمارتی/فارسی همگام %Seq% فعال است");
                if (ContractNumberingService.Render("C/%Year%", "CONTRACT/%Year%/%Seq%", null, null, new DateTime(2026, 1, 1), 7) != "C/1476")
                    fails.Add("چیدمان قالب سال عمارتی");

                // TrySplitManual must split a trailing number from its prefix, so "CNT-1403/0049"
                // yields "CNT-1403/" and 49. LockKeyFor must stay within 64 characters even for a
                // 100-character input.
                string pre; int ser;
                if (!ContractNumberingService.TrySplitManual("CNT-1403/0049", out pre, out ser) || pre != "CNT-1403/" || ser != 49)
                    fails.Add("شناسایی ساختار شبیه شمارهٔ خودکار");

                // کلید قفل شماره‌گذاری نباید بیش از ۶۴ نویسه باشد
                if (ContractNumberingService.LockKeyFor("CNT-006-????").Length > 64 ||
                    ContractNumberingService.LockKeyFor(new string('x', 100)).Length > 64)
                    fails.Add("قاعده ۲۰۰ شکل قالب گسترده‌شده");
            }
            catch (Exception ex) { fails.Add(SelfCheckIssue("ساخت شماره قالب متغیر", ex)); }

            return fails;
        }

        /// <summary>
        /// Builds the failure text for one scenario. Rule exceptions use their own message and are
        /// not logged.
        /// </summary>
        private static string SelfCheckIssue(string caption, Exception ex)
        {
            if (ex is ContractRuleException) return caption + ": " + ex.Message;

            string logged = null;
            // Other exceptions go to the error log, and the id it returns is appended. If logging
            // itself throws, the details go to Trace instead, so this method does not throw from
            // that call.
            try { logged = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Business, "ContractScheduleService", null, "SelfVerify", "خودآزمون «" + caption + "» ناموفق بود", null, null, null, MelroliaErrorSeverity.Error); }
            catch (Exception logEx) { Trace.WriteLine("ContractScheduleService.SelfVerify log failure: " + logEx.Message + "\n" + ex); }

            // When no id came back, the text says so instead of showing an empty number.
            return caption + " ناسازگار — ثبت شماره: " + (string.IsNullOrWhiteSpace(logged) ? "no id" : "#" + logged);
        }
        #endregion
    }
}
