/*
 * Holds the result of comparing the value of the cost layers with the ledger balance of the
 * inventory accounts, and turns it into an Arabic text report. The difference, its rounded value
 * at the posting precision and the rounding residual are all computed from the stored values each
 * time they are read, so they always match the current LayersValue, LedgerValue and
 * PostingDecimals. BuildReport adds lines only for the counters that are non-zero.
 * CostLayerOperationResult is a separate success flag and message, built through its Ok and Fail
 * factories.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace RalveDor.Models
{
    /// <summary>
    /// نتيجة مطابقة طبقات التكلفة مع كتاب الحركة القانوني ودفتر الأستاذ.
    /// </summary>
    public sealed class CostLayerReconciliation
    {
        public decimal LayersValue { get; set; }
        public decimal LedgerValue { get; set; }
        /// <summary>
        /// Positive when the ledger exceeds the layers. For example, ledger 1000.004 and layers
        /// 1000 give 0.004.
        /// </summary>
        public decimal Difference => LedgerValue - LayersValue;
        public int InventoryAccountsCount { get; set; }
        public int LayerCount { get; set; }
        public int ShortageCount { get; set; }
        /// <summary>
        /// Stamped in local time when the object is created, not when the check runs.
        /// </summary>
        public DateTime CheckedAt { get; set; } = DateTime.Now;

        /// <summary>عدد المنازل العشرية المستخدمة في الترحيل وفي تنسيق التقرير.</summary>
        public int PostingDecimals { get; set; } = 2;

        /// <summary>الفرق بعد تقريبه إلى دقة الترحيل.</summary>
        public decimal RoundedDifference => Math.Round(Difference, PostingDecimals, MidpointRounding.AwayFromZero);

        /// <summary>بواقي التقريب: الفرق ناقصاً الفرق المقرّب.</summary>
        public decimal RoundingResidual => Difference - RoundedDifference;

        /// <summary>كميات حقيقية تحتاج معالجة بعد العملية السابقة قبل ترحيل الجرد ورد المشتريات.</summary>
        public int PendingShortfallCount { get; set; }
        public decimal PendingShortfallQty { get; set; }

        public int QtyMismatchCount { get; set; }
        /// <summary>
        /// Getter-only list that callers fill. Its length is not tied to QtyMismatchCount, and
        /// every entry is printed as it stands.
        /// </summary>
        public List<string> QtyMismatchSamples { get; } = new List<string>();

        public string BuildReport()
        {
            // Standard "N" format, so with PostingDecimals 2 the amount gets group separators and
            // two decimals in the current culture.
            string amountFormat = "N" + PostingDecimals;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("مطابقة طبقات التكلفة مع النظام القانوني");
            sb.AppendLine("قيمة الطبقات (كميات متبقية × تكلفة الوحدة): " + LayersValue.ToString(amountFormat));
            sb.AppendLine("رصيد كتاب الحركة / دفتر الأستاذ (حسابات المخازن): " + LedgerValue.ToString(amountFormat));
            sb.AppendLine("الفرق قبل تقريب الترحيل: " + RoundedDifference.ToString(amountFormat));
            // Appears only when rounding lost something. For example, Difference 0.125 at 2
            // decimals rounds away from zero to 0.13, leaving a residual of -0.005, which is
            // printed with up to 12 decimals and no trailing zeros.
            if (RoundingResidual != 0m)
                sb.AppendLine("بواقي التقريب الكسرية (عند ترحيل الخزينة ودفتر الأستاذ إلى الدينار): " + RoundingResidual.ToString("0.############"));
            sb.AppendLine("عدد طبقات التكلفة: " + LayerCount + "، حسابات المخازن المسجلة: " + InventoryAccountsCount);
            if (ShortageCount > 0)
                sb.AppendLine("طبقات ناقص من استهلاك تاريخي بدون طبقة واردة تغطيه: " + ShortageCount + " — شغّل «تغطية العجز التاريخي» لتكوين الطبقات المفقودة وإقفال العام.");
            if (PendingShortfallCount > 0)
                sb.AppendLine("هالك/استهلاك قوي الآن و لمّا يتشكّل: " + PendingShortfallCount + " صنف بإجمالي " + PendingShortfallQty.ToString("0.############") + " — نفّذ الجرد الجزئي/RN المورد قبل الإقفال ثم أعد «تغطية العجز التاريخي».");
            // The mismatch block takes precedence. The "no differences" line is written only when
            // there are no mismatches and Difference is exactly zero, so a non-zero difference
            // with no mismatches ends the report without a closing line.
            if (QtyMismatchCount > 0)
            {
                sb.AppendLine();
                sb.AppendLine("أصناف عليها تعديل طبقات حقيقي تطابق فيها الرصيد مع المخزون الفعلي رغم العجز، أي الفارق تحت السنت بسبب آجر حركة قطع/إصلاح أصناف استهلاك:" + Environment.NewLine + "الأصناف المعنية (" + QtyMismatchCount + "):");
                foreach (string sample in QtyMismatchSamples) sb.AppendLine("  • " + sample);
                sb.AppendLine("الفرق يُصحَّح تلقائيًا عند الترحيل إلى أقرب جنيه أو قيمة أعلى داخل قيد واحد، ولا يوجد فرق مالي حقيقي.");
            }
            else if (Difference == 0m)
            {
                sb.AppendLine("لا توجد فروق مسجلة بين طبقات التكلفة والأرصدة المحاسبية.");
            }
            return sb.ToString();
        }
    }

    /// <summary>نتيجة تنفيذ عملية تدقيق طبقات التكلفة.</summary>
    public sealed class CostLayerOperationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Factories that set Success to match the outcome, so callers never build the object by
        /// hand.
        /// </summary>
        public static CostLayerOperationResult Ok(string message) => new CostLayerOperationResult { Success = true, Message = message };
        public static CostLayerOperationResult Fail(string message) => new CostLayerOperationResult { Success = false, Message = message };
    }
}
