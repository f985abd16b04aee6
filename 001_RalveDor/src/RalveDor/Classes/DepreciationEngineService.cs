using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using System.Data.Common;
using RalveDor.Models;
using App;

namespace RalveDor.Classes
{
    /// <summary>
    /// محرك القيود المجمعة لإهلاك الأصول الثابتة.
    /// يعاين الأشهر غير المُرحّلة حتى شهر القيد، ويرحّلها في قيد يومية واحد، ويلغي الترحيل بقيد رد اعتماد.
    /// أي استثناء (أصل تحت البيع، مدة منفعة غير صحيحة، طريقة غير مدعومة) يُسجَّل كتحذير أو إشعار في المعاينة.
    /// </summary>
    public sealed class DepreciationEngineService
    {
        /// <summary>
        /// Marker text written into the journal notes of every posting run. CancelRun refuses any
        /// journal whose notes do not contain it, so changing this value makes earlier runs
        /// impossible to cancel through that path.
        /// </summary>
        public const string RunMarkerPrefix = "[DEPRECIATION_RUN]";

        /// <summary>
        /// Delegates to AssetEntryMarkers with a null second argument and adds no logic of its own.
        /// </summary>
        public static bool OwnsRegHead(int regHeadId)
        {
            return AssetEntryMarkers.OwnsRegHead(regHeadId, null);
        }

        /// <summary>
        /// Delegates to AssetEntryOwnership.Describe with a null second argument and returns its
        /// result as is.
        /// </summary>
        public static AssetEntryOwnership.Ownership DescribeOwnership(int regHeadId)
        {
            return AssetEntryOwnership.Describe(regHeadId, null);
        }
        /// <summary>
        /// The single FixedAssetService supplies cards, fiscal years, posted-run data, schema setup
        /// and the database access object. Every read in this class goes through it or through its
        /// Db.
        /// </summary>
        private readonly FixedAssetService _assets;
        private DatabaseAccess Db => _assets.Db;

        /// <summary>
        /// The service is built with a null argument and kept for the life of this engine, so all
        /// reads share one FixedAssetService instance.
        /// </summary>
        public DepreciationEngineService()
        {
            _assets = new FixedAssetService(null);
        }

        #region حالة الأصل

        /// <summary>هل الأصل تحت البيع (قُيِّم بصافي القيمة القابلة للتحقق ولا يُهلك حتى البيع)؟</summary>
        public bool IsHeldForSale(FixedAssetCard card)
        {
            // A null card counts as not held for sale instead of throwing.
            return card != null && card.IsHeldForSale;
        }

        /// <summary>
        /// آخر شهر قابل للإهلاك للأصل حتى شهر مرجعي (للعرض): المنتهي عند الاستبعاد، وإلا الشهر المرجعي نفسه.
        /// </summary>
        public DateTime? LastDepreciableMonth(FixedAssetCard card, DateTime asOfMonth)
        {
            // Held-for-sale assets have no depreciable month, so the caller gets null here as it
            // does for a null card.
            if (card == null || card.IsHeldForSale)
                return null;
            // When no system floor can be derived from the fiscal years, the floor becomes the
            // reference month itself. Evaluate then scans at most that single month.
            var floor = FixedAssetService.SystemFloorMonth(_assets.LoadFiscalYears())
                        ?? DepreciationScheduleCalculator.MonthStart(asOfMonth);
            // Posted months and the posted total are read for this one asset. The disposal flag
            // passed to Evaluate is simply card.IsDisposed. Only LastDueMonth is taken from the
            // resulting status.
            var posted = _assets.GetPostedPeriodSet(card.AssetID);
            var postedTotal = _assets.GetPostedRunsTotal(card.AssetID);
            var status = Evaluate(card, asOfMonth, floor, posted, postedTotal, card.IsDisposed);
            return status.LastDueMonth;
        }

        /// <summary>
        /// حالة كل الأصول عند شهر مرجعي: الشهر المستحق التالي، آخر شهر مرحّل، عدد الأشهر غير المسجلة حتى الشهر المرجعي.
        /// يُستخدم في شاشة «الأصول الثابتة → الإهلاك» لإظهار الأصول المتوقفة/الغائبة.
        /// </summary>
        public List<AssetDueStatus> GetDueStatus(DateTime asOfMonth)
        {
            // The schema must be ensured before the run table is queried below.
            _assets.EnsureSchema();
            var floor = FixedAssetService.SystemFloorMonth(_assets.LoadFiscalYears())
                        ?? DepreciationScheduleCalculator.MonthStart(asOfMonth);
            // Posted totals for all assets come from one grouped query covering every year. They
            // feed the remaining-base and completion figures.
            var allPosted = GetPrincipalTotals();
            // Posted months are read only from the year before the floor year onward.
            // LastPostedMonth and the disposal overlap list therefore reflect only that window,
            // while postedTotal still covers all years.
            var priorYearPostedRows = GetPostedRows(floor.Year - 1);
            var cards = _assets.LoadAllCards();
            var result = new List<AssetDueStatus>(cards.Count);
            foreach (var card in cards)
            {
                // Each card filters the shared row list for its own asset, building a (Year,
                // Month) set that Evaluate can test with Contains.
                var posted = new HashSet<(int, int)>(priorYearPostedRows
                    .Where(p => p.AssetID == card.AssetID)
                    .Select(p => (p.Year, p.Month)));
                var postedTotal = allPosted.TryGetValue(card.AssetID, out var t) ? t : 0m;
                // The disposal entry lookup runs only for disposed cards, because the &&
                // short-circuits for all others.
                var hasDisposalRun = card.IsDisposed && _assets.FindDisposalEntry(card).HasValue;
                result.Add(Evaluate(card, asOfMonth, floor, posted, postedTotal, hasDisposalRun));
            }

            return result;
        }

        /// <summary>
        /// Builds one status row per card. It is static but not pure: it overwrites card.Revision
        /// with the revision in force at the reference month, which MonthAmount and the other
        /// calculator calls may then read.
        /// </summary>
        private static AssetDueStatus Evaluate(FixedAssetCard card, DateTime asOfMonth, DateTime floor,
            HashSet<(int, int)> posted, decimal postedTotal, bool hasDisposalRun)
        {
            var status = new AssetDueStatus
            {
                AssetID = card.AssetID,
                AssetCode = card.AssetCode,
                AssetName = card.AssetName,
                AssetAccountCode = card.AssetAccountCode,
                IsActive = card.IsActive,
                IsDisposed = card.IsDisposed,
                DisposalDate = card.DisposalDate,
                HasDisposalEntry = hasDisposalRun,
                IsHeldForSale = card.IsHeldForSale,
                IsNotDepreciable = !card.IsDepreciable,
                IsIdleStopped = card.IsIdle && !card.IsActive,
                NeedsManualUsage = DepreciationScheduleCalculator.RequiresManualUsage(card)
            };

            // The latest posted month is found by the key year*100+month. For example, 2024/03
            // gives 202403, which outranks 2023/12 at 202312.
            if (posted.Count > 0)
            {
                var last = posted.OrderByDescending(p => p.Item1 * 100 + p.Item2).First();
                status.LastPostedMonth = new DateTime(last.Item1, last.Item2, 1);
            }

            var effAsOf = DepreciationScheduleCalculator.MonthStart(asOfMonth);
            // The revision is chosen for the start of the reference month. BuildPreview instead
            // uses the cutoff month's last day, so a revision effective mid-month can differ
            // between the two.
            card.Revision = DepreciationScheduleCalculator.RevisionForMonth(card, effAsOf);
            if (card.IsDisposed)
            {
                // DisposalDate.Value is read whenever IsDisposed is true, so a disposed card
                // without a disposal date throws here.
                var disposal = DepreciationScheduleCalculator.MonthStart(card.DisposalDate.Value);
                foreach (var p in posted.OrderBy(x => x.Item1 * 100 + x.Item2))
                {
                    var pm = new DateTime(p.Item1, p.Item2, 1);
                    // Collects posted months on or after the disposal month, listed in ascending
                    // order, so the screen can show depreciation recorded after the asset left
                    // service.
                    if (pm >= disposal)
                        status.PostedMonthsAtOrAfterDisposal.Add(pm);
                }
            }

            // Remaining base is depreciable base minus opening accumulation and everything posted,
            // floored at zero. Completion uses a 0.0005 tolerance. For example, base 12000,
            // opening 2000 and posted 9999.9996 leave 0.0004, so the asset is completed.
            var accumAfterPosted = card.OpeningAccumDep + postedTotal;
            status.RemainingBase = Math.Max(0m, card.DepreciableBase - accumAfterPosted);
            status.IsCompleted = (card.DepreciableBase - accumAfterPosted) <= 0.0005m;

            // Any of these flags ends evaluation early. FirstDueMonth and LastDueMonth stay null
            // and DueMonthsNotPosted stays empty for such assets.
            if (status.IsHeldForSale || status.IsNotDepreciable || status.IsIdleStopped || status.NeedsManualUsage || status.IsCompleted)
                return status;
            // مدة منفعة صفرية لا يُحسب لها إهلاك.
            if (card.UsefulLifeMonths <= 0)
                return status;

            // أول شهر قابل للحساب ولم يُرحّل
            var from = card.ResumeMonthWithoutRuns;
            if (from < floor)
                from = floor; // لا شيء قبل حقبة البداية مهما كانت حالة الأصل

            // The upper bound is the reference month, pulled back to the month before disposal
            // when the asset is disposed. A disposal on 15 Jun 2024 makes May 2024 the last month
            // scanned.
            var to = effAsOf;
            if (card.IsDisposed)
            {
                var lastDepreciableMonth = DepreciationScheduleCalculator.MonthStart(card.DisposalDate.Value).AddMonths(-1);
                if (lastDepreciableMonth < to)
                    to = lastDepreciableMonth;
            }

            var unposted = new List<DateTime>();
            var accum = accumAfterPosted;
            // Posted months are skipped without changing the running accumulation. Each unposted
            // month adds its computed amount to accum before the next month is priced, so
            // MonthAmount sees what has already been charged and can return zero once the base is
            // used up. Zero months are not listed.
            for (var m = from; m <= to; m = m.AddMonths(1))
            {
                if (posted.Contains((m.Year, m.Month)))
                    continue;
                var amount = DepreciationScheduleCalculator.MonthAmount(card, accum, m);
                if (amount <= 0m)
                    continue;
                accum += amount;
                unposted.Add(m);
            }

            // Both bounds describe the scanned window, not the first and last unposted month. Both
            // are null when the window is empty, for example when the disposal month falls before
            // the floor.
            status.FirstDueMonth = from <= to ? from : (DateTime?)null;
            status.LastDueMonth = from <= to ? to : (DateTime?)null;
            status.DueMonthsNotPosted.AddRange(unposted);
            return status;
        }

        /// <summary>
        /// معاينة القيود المقترحة فقط — لا تنشئ أي قيد.
        /// كل الأشهر من بداية الحقبة إلى شهر القيد غير المُرحلة بعد، مع إشعار بما فات في سنوات سابقة.
        /// </summary>
        public PreviewResult BuildPreview(int fiscalYearId, DateTime cutoffMonth)
        {
            // Every gate below returns this result with a BlockReason and CanPost still false.
            // Only the final step sets CanPost.
            var result = new PreviewResult { FiscalYearID = fiscalYearId };
            _assets.EnsureSchema();

            // An unknown fiscal year id yields null and blocks the preview before anything else is
            // read.
            var fy = GetFiscalYearRange(fiscalYearId);
            if (fy == null)
            {
                result.BlockReason = "الحقبة المالية المحددة غير موجودة.";
                return result;
            }

            result.FiscalYearName = fy.Value.Name;
            if (fy.Value.IsClosed)
            {
                result.BlockReason = "لا يمكن إنشاء قيود في حقبة مالية مغلقة: " + fy.Value.Name + ".";
                return result;
            }

            // The cutoff is normalised to the first of its month, so any day the caller passes
            // selects the whole month.
            var cutoff = new DateTime(cutoffMonth.Year, cutoffMonth.Month, 1);
            var fyStartMonth = new DateTime(fy.Value.Start.Year, fy.Value.Start.Month, 1);
            var fyEndMonth = new DateTime(fy.Value.End.Year, fy.Value.End.Month, 1);
            // The cutoff month must fall inside the fiscal year's month span. With a
            // January–December 2024 year, a cutoff of 01/2025 is blocked, while any day of 12/2024
            // is accepted.
            if (cutoff < fyStartMonth || cutoff > fyEndMonth)
            {
                result.BlockReason = $"شهر القيد {cutoff:MM/yyyy} خارج حدود الحقبة المالية ({fy.Value.Start:d} - {fy.Value.End:d}).";
                return result;
            }

            // تاريخ القيد: نهاية شهر القيد، ولا يتجاوز نهاية الحقبة.
            result.CutoffMonthEnd = cutoff.AddMonths(1).AddDays(-1);
            if (result.CutoffMonthEnd > fy.Value.End)
                result.CutoffMonthEnd = fy.Value.End;

            // لا تحتسب قيود بتاريخ داخل فترة قفل الترحيل.
            var lockDate = GetPostingLockDateSafe();
            result.LockDate = lockDate;
            if (lockDate.HasValue && result.CutoffMonthEnd.Date <= lockDate.Value.Date)
            {
                result.BlockReason = $"تاريخ القيد المستحق ({result.CutoffMonthEnd:dd/MM/yyyy}) واقع حتى تاريخ قفل الترحيل ({lockDate.Value:dd/MM/yyyy}) — غيّر شهر القيد أو عدّل القفل من إعدادات الصيانة أولاً.";
                return result;
            }

            // The system floor falls back to the selected year's first month when it cannot be
            // derived. Posted totals span all years, while the posted-month set starts at the year
            // before the floor year.
            var fiscalYears = _assets.LoadFiscalYears();
            var systemFloor = FixedAssetService.SystemFloorMonth(fiscalYears) ?? fyStartMonth;
            result.SystemFloorMonth = systemFloor;
            var postedTotals = GetPrincipalTotals();
            var postedSet = new HashSet<(int, int, int)>(GetPostedRows(systemFloor.Year - 1)); // AssetID, Year, Month
            var cards = _assets.LoadAllCards();
            // No cards at all blocks the preview with its own message instead of the generic
            // nothing-due message.
            if (cards.Count == 0)
            {
                result.BlockReason = "لا توجد أصول مسجلة.";
                return result;
            }

            int excludedByClassification = 0;
            foreach (var card in cards)
            {
                // The revision is chosen as of the cutoff month's last day. It drives the method
                // caption, the revision notice and later calculator calls for this card.
                card.Revision = DepreciationScheduleCalculator.RevisionForMonth(card, result.CutoffMonthEnd);
                var assetRef = card.AssetCode + " — " + card.AssetName + "";

                // Classification checks run in a fixed order, and the first match skips the card:
                // disposed, not depreciable, idle and stopped, inactive, held for sale. Disposed
                // cards are always skipped; a notice is added only when no disposal entry is
                // found.
                if (card.IsDisposed)
                {
                    if (_assets.FindDisposalEntry(card) == null)
                        result.Infos.Add($"{assetRef} مستبعد بتاريخ {card.DisposalDate:dd/MM/yyyy} — لا قيد إهلاك بعد الاستبعاد.");
                    continue;
                }
                if (!card.IsDepreciable)
                {
                    // Non-depreciable cards get no per-asset notice. They are counted here and
                    // reported once after the loop.
                    excludedByClassification++;
                    continue; // أرض/خردة — مستثناة بالتصنيف
                }
                if (card.IsIdle && !card.IsActive)
                {
                    result.Infos.Add($"{assetRef} متوقف بإنهاء التشغيل — لا إهلاك ولا ترحيل للفترات اللاحقة.");
                    continue;
                }
                if (!card.IsActive)
                {
                    result.Infos.Add($"{assetRef} غير فعال ولا إهلاك له حتى يُعاد تشغيله.");
                    continue;
                }
                if (card.IsHeldForSale)
                {
                    // Held-for-sale assets are listed separately as well, so PostDepreciation can
                    // repeat their names in its success message and audit text.
                    result.HeldForSaleSkipped.Add(card.AssetCode + " — " + card.AssetName);
                    result.Infos.Add($"{assetRef} تحت البيع — لا إهلاك ولا ترحيل، تُعاد المعادلة عند بيعه أو تحويل الفئة في بطاقة الأصل إلى {card.AssetAccountCode}.");
                    continue;
                }

                // Accumulation before this run is opening accumulation plus every active posted
                // amount. Assets with no posted runs contribute zero.
                var postedTotal = postedTotals.TryGetValue(card.AssetID, out var t) ? t : 0m;
                var accumBefore = card.OpeningAccumDep + postedTotal;
                var remaining = card.DepreciableBase - accumBefore;
                // The line is built before the remaining checks, so any later continue simply
                // discards it. The cost center becomes 0 when the card has none.
                var line = new PreviewLine
                {
                    AssetID = card.AssetID,
                    AssetCode = card.AssetCode,
                    AssetName = card.AssetName,
                    ExpenseAccountID = card.DepExpenseAccountID,
                    AccumAccountID = card.AccumDepAccountID,
                    CostCenterID = card.CostCenterID ?? 0,
                    AccumBefore = accumBefore,
                    MethodText = DepreciationScheduleCalculator.MethodCaption(card.EffectiveMethod)
                                 + (card.Revision == null ? string.Empty : " · تعديل من " + DepreciationScheduleCalculator.MonthText(card.Revision.EffectiveMonth))
                };
                // A fully depreciated asset is skipped only when it has no revision history. With
                // a history, it falls through and the monthly loop lets MonthAmount decide whether
                // anything is left.
                if (remaining <= 0.0005m)
                {
                    if (card.RevisionHistory == null || card.RevisionHistory.Count == 0)
                    {
                        result.Infos.Add($"{assetRef} مهلك بالكامل — لا قيمة متبقية.");
                        continue;
                    }
                    // أصل له سجل تعديلات: يُكمل الحساب وفق التعديل.
                }
                // A useful life of zero or less always skips the asset, revision history or not.
                if (card.UsefulLifeMonths <= 0)
                {
                    result.Infos.Add($"{assetRef} مدة المنفعة غير محددة ({card.UsefulLifeMonths} شهراً) — لا إهلاك. حدّد مدة المنفعة (بالأشهر أو بالسنوات) في البطاقة أولاً.");
                    continue;
                }
                // Manual-usage methods are skipped only without revision history. With a history,
                // the per-month method check inside the loop decides instead.
                if (DepreciationScheduleCalculator.RequiresManualUsage(card))
                {
                    if (card.RevisionHistory == null || card.RevisionHistory.Count == 0)
                    {
                        result.Warnings.Add($"{assetRef} طريقة ساعات الإنتاج تحتاج أدخل الشهر السابق لموقع التصحيح كضبط مالي والإضافي من شهر التصحيح يحملها — لم يُحسب إهلاك لهذا الأصل.");
                        continue;
                    }
                }
                // Same pattern for unsupported methods: without revision history the asset is
                // skipped with a warning. Otherwise each month is checked against the method in
                // force for that month.
                if (!DepreciationScheduleCalculator.IsEngineSupported(card.EffectiveMethod))
                {
                    if (card.RevisionHistory == null || card.RevisionHistory.Count == 0)
                    {
                        result.Warnings.Add($"{assetRef} لا توجد آلية حساب مدعومة آلياً للطريقة «{card.EffectiveMethod}» — غيّر الطريقة من شاشة الأصول أو راجع المحاسب قبل الترحيل (لم نعدّ المبدأ الأشهر السابقة).");
                        continue;
                    }
                }
                // A non straight-line method only adds an informational notice and does not stop
                // the calculation.
                if (!card.IsStraightLine)
                {
                    result.Infos.Add($"{assetRef} محسوب بطريقة {DepreciationScheduleCalculator.MethodCaption(card.EffectiveMethod)} بمعدل {card.EffectiveAnnualRatePercent}% سنوياً.");
                }

                if (card.Revision != null)
                {
                    // The residual figure in this notice comes from NetResidualValue at the cutoff
                    // month end, not from the amounts calculated below.
                    result.Infos.Add($"{assetRef} رُصد تعديل على الأصل من تاريخ {DepreciationScheduleCalculator.MonthText(card.Revision.EffectiveMonth)} — المتبقي {card.Revision.RemainingMonths} شهر، والمتبقي للإهلاك {_assets.NetResidualValue(card, result.CutoffMonthEnd):N2} ر.س.");
                }

                // The asset's own start is clamped to the system floor. Months before it are never
                // charged. When the card has no opening accumulation, the asset gets a notice
                // about those months.
                var floor = card.ResumeMonthWithoutRuns;
                if (floor < systemFloor)
                {
                    // أشهر مفقودة قبل بداية الحقبة النشطة: لا تُحمَّل مصروفاً تلقائياً ولا تُتجاهل صامتاً.
                    if (card.OpeningAccumDep <= 0m)
                    {
                        result.Infos.Add($"{assetRef}: أشهر مفقودة من {floor:yyyy/MM} إلى {systemFloor:yyyy/MM} قبل بداية الحقبة — وفق فترة السماح، أدخل الشهر السابق لموقع التوطين كضبط مالي عند بداية الحقبة لكي لا يظهر نقصاً في التقارير.");
                    }

                    floor = systemFloor;
                }
                // Charging starts at the later of the asset start and the fiscal year's first
                // month, so this run never charges a month before the selected year.
                var iFrom = floor > fyStartMonth ? floor : fyStartMonth;
                // Unposted months between the asset start and the month before the year starts are
                // reported as gaps only. For example, start 10/2023 and year start 01/2024 scan
                // 10/2023 to 12/2023.
                if (floor < fyStartMonth)
                    AddPriorYearGaps(card, floor, fyStartMonth.AddMonths(-1), postedSet, fiscalYears, result);

                var first = iFrom;
                var endMonth = cutoff;
                var accum = accumBefore;
                // The month loop runs from the start month to the cutoff month inclusive. The
                // running accumulation feeds each month's amount into the next, as in Evaluate.
                for (var m = first; m <= endMonth; m = m.AddMonths(1))
                {
                    if (postedSet.Contains((card.AssetID, m.Year, m.Month)))
                        continue; // مُرحّل مسبقاً — لا يُكرر
                    // A month's method is the revision's method when that revision names one,
                    // otherwise the card's base method, normalised before the support check.
                    var revision = DepreciationScheduleCalculator.RevisionForMonth(card, m);
                    var monthMethod = DepreciationScheduleCalculator.NormalizeMethod(revision != null && !string.IsNullOrWhiteSpace(revision.Method)
                        ? revision.Method : card.DepreciationMethod);
                    // An unsupported method for one month skips only that month with a warning.
                    // Earlier and later months of the same asset can still be charged.
                    if (!DepreciationScheduleCalculator.IsEngineSupported(monthMethod))
                    {
                        result.Warnings.Add($"{assetRef}: الشهر {m:MM/yyyy} بطريقة {DepreciationScheduleCalculator.MethodCaption(monthMethod)} غير مدعومة آلياً لهذا الشهر — لم يُحسب إهلاك له.");
                        continue;
                    }
                    var monthAmount = DepreciationScheduleCalculator.MonthAmount(card, accum, m);
                    if (monthAmount <= 0m) continue;
                    line.Months.Add((m.Year, m.Month, monthAmount));
                    accum += monthAmount;
                }
                // An asset that ends with no charged months is dropped without a line. Only
                // notices added earlier remain.
                if (line.Months.Count == 0) continue;

                line.MonthsCount = line.Months.Count;
                // Line totals derive from the monthly list. For example, months of 100, 100 and 50
                // give Amount 250, and AccumAfter is AccumBefore plus 250. Net book value uses the
                // cost in force at the cutoff month.
                line.Amount = line.Months.Sum(x => x.Amount);
                line.AccumAfter = line.AccumBefore + line.Amount;
                line.NetBookAfter = DepreciationScheduleCalculator.CostForMonth(card, cutoff) - line.AccumAfter;
                // The period text is one month, or first month to last month joined by an arrow.
                // This holds even if unposted months in between were skipped.
                line.PeriodText = line.Months.Count == 1
                    ? DepreciationScheduleCalculator.MonthText(line.Months[0].Year, line.Months[0].Month)
                    : DepreciationScheduleCalculator.MonthText(line.Months.First().Year, line.Months.First().Month) + " ← " + DepreciationScheduleCalculator.MonthText(line.Months.Last().Year, line.Months.Last().Month);
                // The note marks completion with the same 0.0005 tolerance used for the remaining
                // base. Otherwise it says whether several months were combined.
                line.Note = (card.DepreciableBase - line.AccumAfter) <= 0.0005m
                    ? "اكتمال الإهلاك"
                    : (line.Months.Count > 1 ? "يشمل عدة شهور غير مُرحّلة" : "عادي");
                result.Lines.Add(line);
            }

            if (excludedByClassification > 0)
                result.Infos.Add($"استُبعد {excludedByClassification} أصل بالتصنيف (أرض/خردة) — لا يُهلك نظاماً.");

            // With nothing to post, the block reason carries every warning and notice on separate
            // lines, so the caller sees why each asset produced nothing.
            if (result.Lines.Count == 0)
            {
                result.BlockReason = "لا شيء مستحق للإهلاك في الفترة المختارة."
                                     + (result.Warnings.Count > 0 ? "\n" + string.Join("\n", result.Warnings) : string.Empty)
                                     + (result.Infos.Count > 0 ? "\n" + string.Join("\n", result.Infos) : string.Empty);
                return result;
            }

            // Account names must be filled before the summary is built, because the summary copies
            // the names from the lines.
            EnrichLineAccountNames(result.Lines);
            BuildPreviewAccountSummary(result);

            // Every expense and accumulated account used by the lines is checked through
            // LoadAccountLabels. Any returned entry blocks posting, and the message names each
            // asset whose line touches one of those accounts.
            var mains = AssetCardNotices.LoadAccountLabels(Db,
                result.Lines.SelectMany(x => new[] { x.ExpenseAccountID, x.AccumAccountID }));
            if (mains.Count > 0)
            {
                var blocked = result.Lines.Where(l => mains.ContainsKey(l.ExpenseAccountID)
                                                   || mains.ContainsKey(l.AccumAccountID))
                    .Select(l => l.AssetCode + " — " + l.AssetName).ToList();
                result.BlockReason = "يتضمن هذا القيد حسابات أساسية مقفلة تشغيلياً " + AssetCardNotices.FormatLimitedList(mains.Values, 6) +
                                     ": " + AssetCardNotices.FormatLimitedList(blocked, 6) + "." + Environment.NewLine +
                                     "أزل هذه الأصول من نطاق الترحيل أو عطّل الإقفال من شاشة الحسابات الأساسية قبل الاعتماد؛ لا يفتح المحاسب العادي أي حساب أساسي.";
                return result;
            }

            // Reached only when there are lines, no blocking account and every earlier gate has
            // passed.
            result.CanPost = true;
            return result;
        }

        /// <summary>
        /// Groups one asset's unposted months in the range into runs of consecutive months that
        /// share a fiscal year. Each run is added to PriorYearGaps as soon as it starts and
        /// extended in place.
        /// </summary>
        private static void AddPriorYearGaps(FixedAssetCard card, DateTime fromMonth, DateTime toMonth,
            HashSet<(int AssetID, int Year, int Month)> postedSet, List<AssetFiscalYearInfo> fiscalYears,
            PreviewResult result)
        {
            PriorYearGap current = null;
            string currentKey = null;
            for (var m = fromMonth; m <= toMonth; m = m.AddMonths(1))
            {
                // A posted month ends the current run. The next unposted month starts a new gap
                // even within the same fiscal year, so 10 and 12 unposted with 11 posted give two
                // one-month gaps.
                if (postedSet.Contains((card.AssetID, m.Year, m.Month)))
                {
                    current = null;
                    currentKey = null;
                    continue;
                }

                var fy = FixedAssetService.FindFiscalYearForDate(fiscalYears, m);
                // Months without a fiscal year share the key NO_FY, so consecutive uncovered
                // months merge into one gap.
                var key = fy == null ? "NO_FY" : fy.FiscalYearID.ToString();
                if (current != null && key == currentKey)
                {
                    current.ToMonth = m;
                    current.Months++;
                    continue;
                }

                current = new PriorYearGap
                {
                    AssetID = card.AssetID,
                    AssetCode = card.AssetCode,
                    AssetName = card.AssetName,
                    FromMonth = m,
                    ToMonth = m,
                    Months = 1,
                    FiscalYearName = fy?.Name ?? string.Empty,
                    FiscalYearOpen = fy != null && !fy.IsClosed,
                    NoFiscalYear = fy == null
                };
                currentKey = key;
                result.PriorYearGaps.Add(current);
            }

            // PriorYearGaps holds gaps of all assets, so only this asset's gaps inside the scanned
            // range are turned into messages here.
            foreach (var gap in result.PriorYearGaps.Where(g => g.AssetID == card.AssetID && g.FromMonth >= fromMonth && g.ToMonth <= toMonth))
            {
                var range = gap.Months == 1 ? gap.FromMonth.ToString("MM/yyyy") : $"{gap.FromMonth:MM/yyyy}-{gap.ToMonth:MM/yyyy}";
                var assetRef = $"{gap.AssetCode} — {gap.AssetName}";
                // Gaps in an open fiscal year become warnings. Gaps with no fiscal year, or in a
                // closed one, become notices. None of these months is charged by this run.
                if (gap.FiscalYearOpen)
                {
                    result.Warnings.Add($"{assetRef} يحتوي {gap.Months} شهور قبل الحقبة النشطة ({gap.FiscalYearName}) ولم يُرحّل إهلاكها ({range}) — أدخل الشهر السابق لموقع التصحيح كتعديل مالي والإضافي من بداية الحقبة بافتتاح الحقبة {gap.FiscalYearName} وترحيل الفترة حتى {gap.ToMonth:MM/yyyy}. هذه الحقبة ليست الحقبة النشطة، لذلك لا نستهلك هذه الأشهر تلقائياً.");
                }
                else if (gap.NoFiscalYear)
                {
                    result.Infos.Add($"{assetRef}: شهور ({range}) قبل بداية الحقبة النشطة ولا تتبع حقبة مالية موجودة — سُقطت كفترات سابقة ضمن السماح من غير ترحيل. لترحيلها افتح حقبة مالية تغطيها ثم أدخل الشهر السابق لموقع التصحيح كتعديل مالي.");
                }
                else
                {
                    result.Infos.Add($"{assetRef}: شهور ({range}) سابقة مسقطة ضمن فترة السماح على أن تُستكمل من {gap.FiscalYearName} مباشرة كبيانات بدء، لا عبر مصروف متأخر قبل افتتاح الحقبة.");
                }
            }
        }

        private static void BuildPreviewAccountSummary(PreviewResult result)
        {
            // The list is cleared first so a repeated call does not duplicate entries.
            result.AccountSummary.Clear();
            // Entries are keyed by account id. If an expense and an accumulated account share an
            // id, the same entry collects both debit and credit.
            var byAccount = new Dictionary<int, AccountSummaryLine>();
            foreach (var line in result.Lines)
            {
                if (!byAccount.TryGetValue(line.ExpenseAccountID, out var expenseAccount))
                    byAccount[line.ExpenseAccountID] = expenseAccount = new AccountSummaryLine
                    {
                        AccountID = line.ExpenseAccountID,
                        Account = line.ExpenseAccount
                    };
                expenseAccount.Debit += line.Amount;

                if (!byAccount.TryGetValue(line.AccumAccountID, out var accumAccount))
                    byAccount[line.AccumAccountID] = accumAccount = new AccountSummaryLine
                    {
                        AccountID = line.AccumAccountID,
                        Account = line.AccumAccount
                    };
                accumAccount.Credit += line.Amount;
            }

            // Entries with a positive debit come first, then all are ordered by account text with
            // ordinal comparison.
            result.AccountSummary.AddRange(byAccount.Values
                .OrderByDescending(x => x.Debit > 0 ? 1 : 0)
                .ThenBy(x => x.Account, StringComparer.Ordinal));
        }

        /// <summary>تاريخ قفل الترحيل (null = مفتوح). قفل غير قابل للقراءة لا يمنع المحاسب من المعاينة.</summary>
        private static DateTime? GetPostingLockDateSafe()
        {
            // Any exception while reading the lock date is swallowed and reported as no lock. Both
            // the preview and the cancel check therefore proceed when the lock cannot be read.
            try { return RalveDor.Models.DaqiqPostingLockService.GetLockDate(null); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// يرحّل قيداً واحداً بإهلاك كل الأشهر غير المُرحّلة حتى شهر القيد، وفق المعاينة نفسها المعادة تحت قفل الترحيل،
        /// ويسجل كل شهر مُرحّل لكل أصل في سجل الترحيل.
        /// </summary>
        public PostResult PostDepreciation(int fiscalYearId, DateTime cutoffMonth, int userId)
        {
            var result = new PostResult();
            try
            {
                _assets.EnsureSchema(); // يجب أن يسبق فتح اتصال القيود

                // The Regs object builds the journal entry, and its database object carries the
                // lock, the inserts and the audit line on one connection inside InConnection.
                var reg = new Regs();
                var regDb = reg.xClsDb;
                regDb.InConnection(() =>
                {
                    // لا ترحيلان معاً — وإعادة الفحص تحت القفل.
                    var currentRun = $"شهر {fiscalYearId:0000}";
                    var lockObj = regDb.ExecuteScalar(
                        SqlCatalog.DepreciationLockState,
                        new[] { new MySqlParameter("@recordKey", MySqlDbType.VarChar) { Value = currentRun } });
                    // The lock counts as taken only when the state query returns exactly 1. Null,
                    // DBNull or any other value reports a concurrent run and leaves Success false.
                    if (lockObj == null || lockObj == DBNull.Value || Convert.ToInt32(lockObj) != 1)
                    {
                        result.Message = "فشل التقاط قفل الترحيل — يوجد عملية ترحيل أخرى قيد التنفيذ. أعد المحاولة.";
                        return;
                    }

                    // The try starts only after the lock is taken, so the release in the finally
                    // block runs only for a lock this call holds.
                    try
                    {
                        // The preview is rebuilt under the lock, so months posted by a run that
                        // finished meanwhile are already in its posted set and are not posted
                        // twice.
                        var preview = BuildPreview(fiscalYearId, cutoffMonth);
                        if (!preview.CanPost)
                        {
                            result.Message = preview.BlockReason ?? "المعاينة لا تسمح بالترحيل.";
                            return;
                        }

                        // The journal's fiscal year is resolved from the entry date through
                        // EnsureOpenYearForDate. The run rows still record the fiscalYearId the
                        // caller passed.
                        var regFiscalYearId = new FiscalYear().EnsureOpenYearForDate(preview.CutoffMonthEnd);
                        reg.RegHeadType = 6;
                        reg.CreatedDate = preview.CutoffMonthEnd;
                        reg.FiscalYearID = regFiscalYearId;
                        reg.UserID = userId;
                        reg.RegHeadStatus = "جاري الإنشاء";
                        // The notes must contain RunMarkerPrefix for CancelRun to accept this
                        // journal. They also contain the word GetRunsHistory filters on.
                        reg.RegHeadNotes = $"قيد إهلاك الأشهر حتى {preview.CutoffMonthEnd:dd/MM/yyyy}" +
                                           $" {RunMarkerPrefix} حقبة {fiscalYearId} — {preview.CutoffMonthEnd:dd/MM/yyyy}؛ {preview.Lines.Count} أصل.";
                        reg.InitializeDetailsTable();

                        int lineNo = 1;
                        // Lines are written in ordinal order of asset code. Each asset gives two
                        // rows with consecutive record ids: 1 and 2 for the first asset, 3 and 4
                        // for the next.
                        foreach (var l in preview.Lines.OrderBy(x => x.AssetCode, StringComparer.Ordinal))
                        {
                            // The expense row carries the amount in the Src column and zero in
                            // Dest. The accumulated row mirrors it, matching the debit and credit
                            // sides shown by BuildPreviewAccountSummary.
                            var row1 = reg.Dt_Details.NewRow();
                            row1["RegDetailAccountID"] = l.ExpenseAccountID;
                            row1["RegDetailAmountForeignSrc"] = l.Amount;
                            row1["RegDetailAmountForeignDest"] = 0m;
                            row1["RegDetailRecordNarration"] = "إهلاك " + l.AssetName + " — " + l.AssetCode + " — " + l.PeriodText;
                            row1["RegDetailRecordNarrationID"] = 1;
                            row1["RegDetailRecordID"] = lineNo++;
                            row1["RegDetailDocNo"] = l.AssetCode;
                            row1["CostCenterID"] = l.CostCenterID;
                            reg.Dt_Details.Rows.Add(row1);

                            var row2 = reg.Dt_Details.NewRow();
                            row2["RegDetailAccountID"] = l.AccumAccountID;
                            row2["RegDetailAmountForeignSrc"] = 0m;
                            row2["RegDetailAmountForeignDest"] = l.Amount;
                            row2["RegDetailRecordNarration"] = "مجمع إهلاك " + l.AssetName + " — " + l.AssetCode + " — " + l.PeriodText;
                            row2["RegDetailRecordNarrationID"] = 1;
                            row2["RegDetailRecordID"] = lineNo++;
                            row2["RegDetailDocNo"] = l.AssetCode;
                            row2["CostCenterID"] = l.CostCenterID;
                            reg.Dt_Details.Rows.Add(row2);
                        }

                        // The journal is saved before the run rows because each row needs
                        // reg.RegHeadID. Both happen in the same InTransaction call, with one row
                        // per asset and month.
                        regDb.InTransaction(() =>
                        {
                            reg.SaveManualReg(false);
                            foreach (var l in preview.Lines)
                            {
                                foreach (var (year, month, amount) in l.Months)
                                {
                                    regDb.RunSql(SqlCatalog.DepreciationRunInsert, new[]
                                    {
                                        new MySqlParameter("@assetId", MySqlDbType.Int32) { Value = l.AssetID },
                                        new MySqlParameter("@year", MySqlDbType.Int32) { Value = year },
                                        new MySqlParameter("@month", MySqlDbType.Int32) { Value = month },
                                        new MySqlParameter("@fiscalYearId", MySqlDbType.Int32) { Value = fiscalYearId },
                                        new MySqlParameter("@regHeadId", MySqlDbType.Int32) { Value = reg.RegHeadID },
                                        new MySqlParameter("@amount", MySqlDbType.Decimal) { Value = amount },
                                        new MySqlParameter("@userId", MySqlDbType.Int32) { Value = userId }
                                    });
                                }
                            }
                        });

                        // The success fields are set only after the transaction call returns
                        // without throwing.
                        result.Success = true;
                        result.RegHeadID = reg.RegHeadID;
                        result.RegHeadCode = reg.RegHeadCode;
                        var heldNote = preview.HeldForSaleSkipped.Count == 0 ? string.Empty : "تحت البيع (لا إهلاك ولا ترحيل): " + string.Join("، ", preview.HeldForSaleSkipped);
                        result.Message = "✅ تم ترحيل الإهلاك" + Environment.NewLine +
                                         "قيد اليومية: " + reg.RegHeadCode + Environment.NewLine +
                                         $"{preview.Lines.Count} بند بإجمالي {preview.Total:N2} ر.س." + Environment.NewLine +
                                         $"مُهلك حتى تاريخ: {preview.CutoffMonthEnd:dd/MM/yyyy}" +
                                         (heldNote.Length == 0 ? string.Empty : Environment.NewLine + heldNote) +
                                         (preview.Warnings.Count == 0 ? string.Empty : Environment.NewLine + "تحذيرات: " + string.Join(" | ", preview.Warnings));

                        // The audit line is written after the transaction on the same database
                        // object, not inside it.
                        new AuditTrailService(regDb).Log(AuditTrailService.CreateOp, AuditTrailService.OpDepreciation,
                            Convert.ToString(reg.RegHeadID),
                            $"ترحيل قيد إهلاك {reg.RegHeadCode} حتى {preview.CutoffMonthEnd:dd/MM/yyyy}: {preview.Lines.Count} بند — {preview.Total:N2} ر.س." + (heldNote.Length == 0 ? string.Empty : " | " + heldNote),
                            userId, fiscalYearId);
                    }
                    finally
                    {
                        // Release errors of these two types are swallowed so they cannot replace
                        // the result already built. Other exception types still propagate to the
                        // outer handlers.
                        try
                        {
                            regDb.ExecuteScalar(SqlCatalog.DepreciationLockRelease,
                                new[] { new MySqlParameter("@recordKey", MySqlDbType.VarChar) { Value = currentRun } });
                        }
                        catch (MySqlException) { }
                        catch (InvalidOperationException) { }
                    }
                });
                return result;
            }
            catch (OperationCanceledException cancelEx) when (MelroliaErrorHandling.IsUserFacingValidation(cancelEx))
            {
                result.Message = cancelEx.Message;
                return result;
            }
            catch (InvalidOperationException invEx) when (MelroliaErrorHandling.IsUserFacingValidation(invEx))
            {
                result.Message = invEx.Message;
                return result;
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged, and the user sees only a report number when one
                // is returned.
                var reportNo = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Accounting,
                    "DepreciationEngineService.PostDepreciation", null,
                    did: MelroliaErrorHandling.DidYouMean.ReviewedUncommittedMayRetry,
                    why: MelroliaErrorHandling.Why.ProcedureFailed);
                result.Message = "فشل ترحيل الإهلاك: " + (string.IsNullOrWhiteSpace(reportNo) ? string.Empty : Environment.NewLine + "تقرير الخطأ: " + reportNo + " (أرسل الرقم للدعم)");
                return result;
            }
        }

        #endregion

        #region سجل الترحيل والإلغاء

        /// <summary>
        /// سجل قيود الإهلاك المُرحلة، مجمعة حسب قيد اليومية (كل قيد = فترة ترحيل).
        /// </summary>
        public DataTable GetRunsHistory(int? fiscalYearId = null)
        {
            // Rows are grouped per journal entry. Only journals whose notes contain the @rt word
            // are included.
            _assets.EnsureSchema();
            var parms = new List<MySqlParameter>
            {
                new MySqlParameter("@rt", MySqlDbType.VarChar) { Value = "إهلاك" }
            };
            var filter = " WHERE regheads.RegHeadNotes LIKE CONCAT('%',@rt,'%')";
            // The fiscal year filter applies to the year stored on the run rows and is used only
            // for a positive id.
            if (fiscalYearId.HasValue && fiscalYearId.Value > 0)
            {
                filter += " AND depreciationruns.FiscalYearID=@fiscalYearId";
                parms.Add(new MySqlParameter("@fiscalYearId", MySqlDbType.Int32) { Value = fiscalYearId.Value });
            }

            // When cancel columns exist, cancelled rows are excluded from the total and from
            // AssetsCount. AssetsCount counts run rows, one per asset and month, so 3 assets over
            // 2 months give 6.
            var totalSelect = _assets.HasRunCancelColumns
                ? "SUM(CASE WHEN depreciationruns.IsCancelled=1 THEN 0 ELSE depreciationruns.Amount END)"
                : "SUM(depreciationruns.Amount)";
            var cancelSelect = _assets.HasRunCancelColumns
                ? "COUNT(*)-SUM(CASE WHEN depreciationruns.IsCancelled=1 THEN 1 ELSE 0 END)"
                : "COUNT(*)";
            var cancelCols = _assets.HasRunCancelColumns
                ? ",SUM(CASE WHEN depreciationruns.IsCancelled=1 THEN 1 ELSE 0 END) AS CancelledCount,MAX(depreciationruns.CancelReason) AS CancelReason"
                : string.Empty;
            var dt = new DataTable();
            // Fiscal years are left-joined, so a journal whose fiscal year row is absent still
            // appears with null range columns. Newest entries come first.
            Db.GetData(
                "SELECT regheads.RegHeadID,regheads.RegHeadCode,regheads.CreatedDate,fiscalyears.FiscalYearDateFrom AS FyFrom,fiscalyears.FiscalYearDateTo AS FyTo," +
                totalSelect + " AS Total," + cancelSelect + " AS AssetsCount" + cancelCols +
                " FROM depreciationruns" +
                " INNER JOIN regheads ON regheads.RegHeadID=depreciationruns.RegHeadID" +
                " LEFT JOIN fiscalyears ON fiscalyears.FiscalYearID=regheads.FiscalYearID" +
                filter +
                " GROUP BY regheads.RegHeadID,regheads.RegHeadCode,regheads.CreatedDate,fiscalyears.FiscalYearDateFrom,fiscalyears.FiscalYearDateTo" +
                " ORDER BY regheads.CreatedDate DESC,regheads.RegHeadID DESC;",
                parms.ToArray(), dt);
            return dt;
        }

        /// <summary>
        /// وسم الإلغاء للترحيل، مع قيد رد اعتماد يغني عن حذف قيد اليومية.
        /// </summary>
        public PostResult CancelRun(int regHeadId, int userId, string reason)
        {
            var result = new PostResult();
            // Both arguments are validated before any database work, and each failure returns with
            // Success false.
            if (regHeadId <= 0)
            {
                result.Message = "قيد الترحيل غير محدد.";
                return result;
            }

            if (string.IsNullOrWhiteSpace(reason))
            {
                result.Message = "سبب الإلغاء مطلوب.";
                return result;
            }

            try
            {
                _assets.EnsureSchema();

                var reg = new Regs();
                var regDb = reg.xClsDb;
                regDb.InConnection(() =>
                {
                    // Cancels use one fixed lock key, so only one cancel runs at a time. That key
                    // differs from the posting keys.
                    var currentRun = "إلغاء_ترحيل_الإهلاك";
                    var lockObj = regDb.ExecuteScalar(
                        SqlCatalog.DepreciationLockState,
                        new[] { new MySqlParameter("@recordKey", MySqlDbType.VarChar) { Value = currentRun } });
                    if (lockObj == null || lockObj == DBNull.Value || Convert.ToInt32(lockObj) != 1)
                    {
                        result.Message = "فشل التقاط قفل الإلغاء — يوجد عملية إلغاء أخرى قيد التنفيذ. أعد المحاولة.";
                        return;
                    }

                    try
                    {
                        // Counts this journal's active run rows through RunsActiveClause. The
                        // count is compared later with the rows actually updated.
                        var rowsObj = regDb.ExecuteScalar(
                            "SELECT COUNT(*) FROM depreciationruns WHERE RegHeadID=@rid" + _assets.RunsActiveClause(null, true) + ";",
                            new[] { new MySqlParameter("@rid", MySqlDbType.Int32) { Value = regHeadId } });
                        var rows = rowsObj == null || rowsObj == DBNull.Value ? 0 : Convert.ToInt32(rowsObj);
                        if (rows == 0)
                        {
                            // With no active rows, the message depends on whether the cancel
                            // columns exist in the schema.
                            result.Message = _assets.HasRunCancelColumns
                                ? "هذا الترحيل ملغى أصلاً."
                                : "ترحيل الإهلاك على هذه النسخة لا يدعم الإلغاء المنفصل لأن الأعمدة التتبعية غير مطبقة.";
                            return;
                        }

                        // The journal head may be missing. In that case no reversal is posted, but
                        // the run rows are still marked, with today's date as entryDate.
                        var headCheck = new DataTable();
                        regDb.GetData("SELECT regheads.RegHeadCode,regheads.RegHeadNotes,regheads.CreatedDate,COALESCE(fiscalyears.FiscalYearIsClosed,0) AS FiscalYearIsClosed" +
                                      " FROM regheads LEFT JOIN fiscalyears ON fiscalyears.FiscalYearID=regheads.FiscalYearID WHERE regheads.RegHeadID=@rid LIMIT 1;",
                            new[] { new MySqlParameter("@rid", MySqlDbType.Int32) { Value = regHeadId } }, headCheck);
                        var headExists = headCheck.Rows.Count > 0;
                        var regCode = headExists ? Convert.ToString(headCheck.Rows[0]["RegHeadCode"]) : "رقم غير معروف";
                        var entryDate = headExists ? Convert.ToDateTime(headCheck.Rows[0]["CreatedDate"]).Date : DateTime.Today;
                        string existingReversal = null;
                        if (headExists)
                        {
                            var notes = Convert.ToString(headCheck.Rows[0]["RegHeadNotes"]) ?? string.Empty;
                            // Journals carrying the report-only marker, or lacking
                            // RunMarkerPrefix, are refused with a message explaining which case
                            // applies.
                            if (notes.Contains(SqlCatalog.DepreciationReportOnlyMarker) || !notes.Contains(RunMarkerPrefix))
                            {
                                result.Message = notes.Contains(SqlCatalog.DepreciationReportOnlyMarker)
                                    ? $"قيد الإهلاك {regCode} مسجل كقيد تقريري وغير مرحل على حسابات المجمع — مسح الملغى وقيد الاسترجاع اللذين أنشأتهما مسارات سابقة مباشرة من زر الرجوع، والمجمع لم يُقفل أصلاً فلا يوجد محتوى يسترجعه قيد معاكس."
                                    : $"قيد الإهلاك {regCode} ليس قيد ترحيل إهلاك — إلغاء ترحيل الإهلاك لا ينطبق عليه.";
                                return;
                            }

                            // COALESCE makes a journal with no matching fiscal year row count as
                            // open.
                            if (Convert.ToInt32(headCheck.Rows[0]["FiscalYearIsClosed"]) == 1)
                            {
                                result.Message = $"قيد الإهلاك {regCode} في حقبة مالية مغلقة — لا يُلغى عبر هذا المسار.";
                                return;
                            }

                            var fiscalYearRefBefore = new FiscalYear();
                            // An open fiscal year must exist for the original entry date, because
                            // the reversal is reported with that date. Otherwise the resolver's
                            // error text is shown.
                            if (!fiscalYearRefBefore.TryGetOpenFiscalYearIdForDate(entryDate, out _, out var fyResolveError))
                            {
                                result.Message = $"لا يمكن إلغاء ترحيل الإهلاك {regCode} بتاريخه ({entryDate:dd/MM/yyyy}): {fyResolveError} — أنشئ الحقبة المالية المناسبة ثم أعد المحاولة.";
                                return;
                            }

                            var lockDateForCancel = GetPostingLockDateSafe();
                            // As in the preview, a date on or before the lock date is blocked, and
                            // an unreadable lock does not block.
                            if (lockDateForCancel.HasValue && entryDate <= lockDateForCancel.Value.Date)
                            {
                                result.Message = $"لا يمكن إلغاء ترحيل الإهلاك {regCode} بتاريخه ({entryDate:dd/MM/yyyy}) لأنه واقع حتى تاريخ قفل الترحيل ({lockDateForCancel.Value:dd/MM/yyyy}).";
                                return;
                            }

                            // If a reversal already exists for this journal, no second one is
                            // posted and its code is reported instead.
                            existingReversal = new ReversalEntryService().FindExistingReversalCode(regHeadId);
                        }

                        int reversalId = 0;
                        string reversalCode = string.Empty;
                        int affected = 0;
                        var markCancelled = _assets.HasRunCancelColumns;
                        // The reversal, the row update and the audit line all use the same
                        // connection and transaction.
                        regDb.InTransaction((db, tx) =>
                        {
                            // قيد رد الاعتماد داخل نفس المعاملة.
                            if (headExists && string.IsNullOrWhiteSpace(existingReversal))
                                reversalId = new ReversalEntryService().PostReversalMirrored(regHeadId, userId,
                                    ReversalEntryService.ReasonPrefix + reason.Trim(), tx, out reversalCode, true,
                                    SqlCatalog.DepreciationReportOnlyMarker);

                            // With cancel columns, only not-yet-cancelled rows are marked, and the
                            // reversal id is stored or left NULL. Without them, a self-assigning
                            // update only counts the journal's rows.
                            using (var cmd = new MySqlCommand(
                                       markCancelled
                                           ? "UPDATE depreciationruns SET IsCancelled=1,CancelledBy=@userId,CancelledDate=CURDATE(),CancelReason=@reason,ReversalRegHeadID=@rev WHERE RegHeadID=@rid AND IsCancelled=0;"
                                           : "UPDATE depreciationruns SET RegHeadID=RegHeadID WHERE RegHeadID=@rid;",
                                       db, tx))
                            {
                                cmd.Parameters.AddWithValue("@rid", regHeadId);
                                if (markCancelled)
                                {
                                    cmd.Parameters.AddWithValue("@userId", userId);
                                    // The reason is passed through TrimToLength with a limit of
                                    // 500, while the reversal and audit text use the full trimmed
                                    // reason.
                                    cmd.Parameters.AddWithValue("@reason", FixedAssetService.TrimToLength(reason, 500));
                                    cmd.Parameters.AddWithValue("@rev", reversalId > 0 ? (object)reversalId : DBNull.Value);
                                }
                                affected = cmd.ExecuteNonQuery();
                            }

                            // A count different from the earlier check throws inside the
                            // transaction callback. The audit line is then skipped and the
                            // exception propagates out of InTransaction.
                            if (affected != rows)
                                throw new InvalidOperationException($"تضارب في الإلغاء: توقع {rows} سطر، حدّث {affected} سطر فقط — أُلغي الارجاع.");

                            new AuditTrailService(db, tx).Log(AuditTrailService.CancelOp, AuditTrailService.OpDepreciation,
                                Convert.ToString(regHeadId),
                                $"إلغاء ترحيل الإهلاك {regCode} — السبب: {reason.Trim()}" +
                                (!headExists ? " — قيد اليومية غير موجود." : !string.IsNullOrWhiteSpace(existingReversal) ? $" — قيد الرد موجود مسبقاً: {existingReversal}." : $" — قيد رد الاعتماد: {reversalCode} في {entryDate:dd/MM/yyyy}") +
                                $" — {affected} سطرًا" + (markCancelled ? " ملغى" : " مؤكداً كملغى سابقاً"),
                                userId);
                        });

                        // ReversalDate is set only when a new reversal was posted here, and it
                        // reports the original entry date.
                        result.Success = true;
                        result.RegHeadID = regHeadId;
                        result.RegHeadCode = regCode;
                        result.ReversalRegHeadCode = reversalCode;
                        result.ReversalDate = reversalId > 0 ? entryDate : (DateTime?)null;
                        var markText = markCancelled ? $"تم وسم «ملغى» على {affected} سطر" : $"تم تأكيد الإلغاء السابق لـ{affected} سطر";
                        result.Message = "✅ تم إلغاء ترحيل الإهلاك " + regCode + "." +
                                         (reversalId > 0
                                             ? Environment.NewLine + $"قيد رد الاعتماد {reversalCode} في {entryDate:dd/MM/yyyy} (قيد الإهلاك الأصلي ورصيد المجمع بقيا على حالهما دون أي حذف)."
                                             : !headExists
                                                 ? Environment.NewLine + "(لم يُنشأ قيد رد اعتماد — قيد اليومية غير موجود)."
                                                 : Environment.NewLine + "قيد رد الاعتماد مسجل مسبقاً: " + existingReversal + ".") +
                                         Environment.NewLine + markText;
                    }
                    finally
                    {
                        try
                        {
                            regDb.ExecuteScalar(SqlCatalog.DepreciationLockRelease,
                                new[] { new MySqlParameter("@recordKey", MySqlDbType.VarChar) { Value = currentRun } });
                        }
                        catch (MySqlException) { }
                        catch (InvalidOperationException) { }
                    }
                });
                return result;
            }
            catch (OperationCanceledException cancelEx) when (MelroliaErrorHandling.IsUserFacingValidation(cancelEx))
            {
                result.Message = cancelEx.Message;
                return result;
            }
            catch (InvalidOperationException invEx) when (MelroliaErrorHandling.IsUserFacingValidation(invEx))
            {
                result.Message = invEx.Message;
                return result;
            }
            catch (Exception ex)
            {
                var reportNo = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Accounting,
                    "DepreciationEngineService.CancelRun", null,
                    did: MelroliaErrorHandling.DidYouMean.ReviewedUncommittedMayRetry,
                    why: MelroliaErrorHandling.Why.ProcedureFailed);
                result.Message = "فشل إلغاء ترحيل الإهلاك: " + (string.IsNullOrWhiteSpace(reportNo) ? string.Empty : Environment.NewLine + "تقرير الخطأ: " + reportNo + " (أرسل الرقم للدعم)");
                return result;
            }
        }

        #endregion

        #region قراءة البيانات

        /// <summary>بيانات الحقبة المالية: المعرف والاسم وحدودها وحالة الإغلاق (null إن لم توجد).</summary>
        private (int FiscalYearID, string Name, DateTime Start, DateTime End, bool IsClosed)? GetFiscalYearRange(int fiscalYearId)
        {
            // Reads at most one fiscal year row by id.
            var dt = new DataTable();
            Db.GetData("SELECT FiscalYearID,FiscalYearName,FiscalYearDateFrom,FiscalYearDateTo,FiscalYearIsClosed FROM fiscalyears WHERE FiscalYearID=@rid LIMIT 1;",
                new[] { new MySqlParameter("@rid", MySqlDbType.Int32) { Value = fiscalYearId } }, dt);
            if (dt.Rows.Count == 0)
                return null;

            var row = dt.Rows[0];
            // IsClosed is true only when the stored value is exactly 1.
            return (Convert.ToInt32(row["FiscalYearID"]),
                Convert.ToString(row["FiscalYearName"]),
                Convert.ToDateTime(row["FiscalYearDateFrom"]),
                Convert.ToDateTime(row["FiscalYearDateTo"]),
                Convert.ToInt32(row["FiscalYearIsClosed"]) == 1);
        }

        /// <summary>إجمالي الإهلاك المُرحّل الفعّال لكل أصل.</summary>
        private Dictionary<int, decimal> GetPrincipalTotals()
        {
            var dt = new DataTable();
            // Active runs are summed per asset across all years. A NULL sum becomes 0, and assets
            // without runs are absent, so callers default them to 0.
            Db.GetData("SELECT AssetID,SUM(Amount) AS PostedTotal FROM depreciationruns WHERE 1=1" + _assets.RunsActiveClause(null, true) + " GROUP BY AssetID;",
                null, dt);
            var totals = new Dictionary<int, decimal>();
            foreach (DataRow row in dt.Rows)
            {
                totals[Convert.ToInt32(row["AssetID"])] = row["PostedTotal"] == DBNull.Value ? 0m : Convert.ToDecimal(row["PostedTotal"]);
            }

            return totals;
        }

        /// <summary>الأشهر المُرحّلة الفعّالة (الأصل، السنة، الشهر) ابتداءً من سنة معينة.</summary>
        private List<(int AssetID, int Year, int Month)> GetPostedRows(int fromYear)
        {
            var dt = new DataTable();
            // The bound is on the year only, so a fromYear of 2023 returns every active month from
            // January 2023 onward.
            Db.GetData("SELECT AssetID,`Year`,`Month` FROM depreciationruns WHERE `Year`>=@year" + _assets.RunsActiveClause(null, true) + ";",
                new[] { new MySqlParameter("@year", MySqlDbType.Int32) { Value = fromYear } }, dt);
            var rows = new List<(int AssetID, int Year, int Month)>(dt.Rows.Count);
            foreach (DataRow row in dt.Rows)
            {
                rows.Add((Convert.ToInt32(row["AssetID"]), Convert.ToInt32(row["Year"]), Convert.ToInt32(row["Month"])));
            }

            return rows;
        }

        /// <summary>يملأ أسماء حسابي المصروف والمجمع في بنود المعاينة.</summary>
        private void EnrichLineAccountNames(List<PreviewLine> lines)
        {
            // Ids are distinct integers joined directly into the IN list. An empty list returns
            // early, because IN () would not be valid SQL.
            var ids = lines.SelectMany(x => new[] { x.ExpenseAccountID, x.AccumAccountID }).Distinct().ToList();
            if (ids.Count == 0)
                return;

            var dt = new DataTable();
            Db.GetData("SELECT AccountID,AccountCode,AccountName FROM accounts WHERE AccountID IN (" + string.Join(",", ids) + ");",
                null, dt);
            var names = new Dictionary<int, string>();
            foreach (DataRow row in dt.Rows)
            {
                // Names are formatted as code, hyphen, name. An id missing from the accounts table
                // gets a placeholder label instead of throwing.
                names[Convert.ToInt32(row["AccountID"])] = string.Format("{0} - {1}", row["AccountCode"], row["AccountName"]);
            }

            foreach (var line in lines)
            {
                line.ExpenseAccount = names.TryGetValue(line.ExpenseAccountID, out var expense) ? expense : "(حساب غير معروف)";
                line.AccumAccount = names.TryGetValue(line.AccumAccountID, out var accum) ? accum : "(حساب غير معروف)";
            }
        }

        #endregion

        #region نتائج عامة

        /// <summary>بند مقترح لقيد إهلاك واحد (شهر أو أكثر) لأصل حتى تاريخ القيد؛ غير مُرحّل بعد.</summary>
        public sealed class PreviewLine
        {
            public int AssetID { get; set; }
            public string AssetCode { get; set; }
            public string AssetName { get; set; }
            public int ExpenseAccountID { get; set; }
            public string ExpenseAccount { get; set; }
            public int AccumAccountID { get; set; }
            public string AccumAccount { get; set; }
            public int CostCenterID { get; set; }
            /// <summary>
            /// Each tuple becomes one run row on posting. A month is listed only when its amount is
            /// above zero.
            /// </summary>
            public List<(int Year, int Month, decimal Amount)> Months { get; } = new List<(int, int, decimal)>();
            /// <summary>
            /// Set from Months.Count after the loop, so it matches the list length.
            /// </summary>
            public int MonthsCount { get; set; }
            public string PeriodText { get; set; }
            public decimal Amount { get; set; }
            public decimal AccumBefore { get; set; }
            public decimal AccumAfter { get; set; }
            /// <summary>
            /// Cost in force at the cutoff month minus AccumAfter.
            /// </summary>
            public decimal NetBookAfter { get; set; }
            public string Note { get; set; }
            public string MethodText { get; set; } = string.Empty;
        }

        /// <summary>ملخص أرصدة حسابات قيد الإهلاك المقترح: مدين مصروف الإهلاك ودائن مجمع الإهلاك.</summary>
        public sealed class AccountSummaryLine
        {
            public int AccountID { get; set; }
            public string Account { get; set; } = string.Empty;
            /// <summary>
            /// Debit totals come from expense rows and Credit totals from accumulated rows, so the
            /// two columns balance over the whole summary.
            /// </summary>
            public decimal Debit { get; set; }
            public decimal Credit { get; set; }
        }

        /// <summary>أشهر غير مُرحّلة لأصل قبل بداية الحقبة المختارة، مجمعة حسب الحقبة المالية.</summary>
        public sealed class PriorYearGap
        {
            public int AssetID { get; set; }
            public string AssetCode { get; set; } = string.Empty;
            public string AssetName { get; set; } = string.Empty;
            /// <summary>
            /// Both bounds are first-of-month values, and Months counts the consecutive months
            /// between them inclusive.
            /// </summary>
            public DateTime FromMonth { get; set; }
            public DateTime ToMonth { get; set; }
            public int Months { get; set; }
            public string FiscalYearName { get; set; } = string.Empty;
            /// <summary>
            /// False both for closed fiscal years and for months with no fiscal year. NoFiscalYear
            /// separates those two cases.
            /// </summary>
            public bool FiscalYearOpen { get; set; }
            public bool NoFiscalYear { get; set; }
        }

        public sealed class PreviewResult
        {
            /// <summary>
            /// True only when the preview passed every gate and produced at least one line.
            /// </summary>
            public bool CanPost { get; set; }
            public string BlockReason { get; set; }
            public int FiscalYearID { get; set; }
            public string FiscalYearName { get; set; }
            /// <summary>
            /// Last day of the cutoff month, or the fiscal year end when that comes earlier. It is
            /// the date of the posted journal.
            /// </summary>
            public DateTime CutoffMonthEnd { get; set; }
            public List<PreviewLine> Lines { get; } = new List<PreviewLine>();
            public List<string> Infos { get; } = new List<string>();
            public List<string> HeldForSaleSkipped { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();
            public List<PriorYearGap> PriorYearGaps { get; } = new List<PriorYearGap>();
            public List<AccountSummaryLine> AccountSummary { get; } = new List<AccountSummaryLine>();
            /// <summary>
            /// Recomputed from the lines on every read, so it always matches the current Lines
            /// content.
            /// </summary>
            public decimal Total => Lines.Sum(h => h.Amount);
            public DateTime? SystemFloorMonth { get; set; }
            /// <summary>
            /// The lock date read during the preview, or null when unset or unreadable.
            /// </summary>
            public DateTime? LockDate { get; set; }
        }

        public sealed class PostResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; }
            /// <summary>
            /// Stays empty when no new reversal was posted, including when one already existed.
            /// </summary>
            public string ReversalRegHeadCode { get; set; }
            /// <summary>
            /// Set only when CancelRun posted a new reversal, and then holds the original journal
            /// date.
            /// </summary>
            public DateTime? ReversalDate { get; set; }
        }

        /// <summary>حالة الأصل: الإهلاك المستحق حتى الشهر المرجعي وما رُحّل فعلاً — يغذي شاشة الأصول الثابتة.</summary>
        public sealed class AssetDueStatus
        {
            public int AssetID { get; set; }
            public string AssetCode { get; set; } = string.Empty;
            public string AssetName { get; set; } = string.Empty;
            public string AssetAccountCode { get; set; } = string.Empty;
            public bool IsActive { get; set; }
            public bool IsDisposed { get; set; }
            public DateTime? DisposalDate { get; set; }
            /// <summary>للأصل المستبعد قيد استبعاد مسجل.</summary>
            public bool HasDisposalEntry { get; set; }
            public bool IsHeldForSale { get; set; }
            /// <summary>
            /// True when the remaining base is within 0.0005 of zero.
            /// </summary>
            public bool IsCompleted { get; set; }
            public bool IsNotDepreciable { get; set; }
            /// <summary>
            /// Idle and not active, which is the state the preview reports as stopped.
            /// </summary>
            public bool IsIdleStopped { get; set; }
            /// <summary>طريقة إهلاك لا تُحتسب تلقائياً (ساعات إنتاج/وحدات إنتاج).</summary>
            public bool NeedsManualUsage { get; set; }
            /// <summary>معطّل لكن بلا سبب تشغيلي ولا استبعاد ولا بيع — شذوذ للمراجعة.</summary>
            public bool IsInactiveWithoutDisposal => !IsActive && !IsDisposed && !IsIdleStopped && !IsHeldForSale;
            /// <summary>
            /// Never negative, because Evaluate floors it at zero.
            /// </summary>
            public decimal RemainingBase { get; set; }
            /// <summary>
            /// Months in the due window that are unposted and priced above zero, in ascending
            /// order.
            /// </summary>
            public List<DateTime> DueMonthsNotPosted { get; } = new List<DateTime>();
            public List<DateTime> PostedMonthsAtOrAfterDisposal { get; } = new List<DateTime>();
            /// <summary>
            /// Bounds of the scanned window, both null when the window is empty or evaluation ended
            /// early.
            /// </summary>
            public DateTime? FirstDueMonth { get; set; }
            public DateTime? LastDueMonth { get; set; }
            /// <summary>
            /// Latest month in the posted set passed to Evaluate, which GetDueStatus limits to the
            /// year before the floor year onward.
            /// </summary>
            public DateTime? LastPostedMonth { get; set; }
        }

        #endregion
    }
}
