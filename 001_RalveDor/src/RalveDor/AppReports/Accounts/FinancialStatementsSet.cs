using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppReports.Accounts {
    /// <summary>
    /// معاملات نطاق فحص التسوية بين القوائم المالية الأربع.
    /// </summary>
    public sealed class ReconciliationScope {
        public int FiscalYearId;
        public DateTime AsOf;
        public int CostCenterId;
        public DateTime? CashFlowFrom;
        public bool CashFlowIndirect;
        public bool IncludeClosingEntries = true;
    }

    /// <summary>
    /// مجموعة جداول القوائم الأربع: قائمة المركز المالي وقائمة الدخل والتغيرات في حقوق الملكية
    /// وقائمة التدفقات النقدية.
    /// </summary>
    public sealed class FinancialStatementsSet {
        public DataTable BalanceSheet;
        public DataTable IncomeStatement;
        public DataTable EquityChanges;
        public DataTable CashFlow;
    }

    /// <summary>
    /// عتبة فروق التسوية: فرق مسموح به (افتراضياً 0.01) يُقرأ من الإعدادات العامة.
    /// </summary>
    public static class ReconciliationTolerance {
        /// <summary>مفتاح الإعداد العام الموثق في AppSettings.</summary>
        public const string SettingKey = "Reconciliation.Tolerance.Base";
        /// <summary>الفرق المسموح به افتراضياً (هامش تقريب الطرفيات العشرية).</summary>
        public const decimal Default = 0.01m;
        /// <summary>الحد الأقصى المقبول على الإعداد حتى لا يصبح الفحص مجرد تعطيل للفحص بتسامح كبير جداً.</summary>
        public const decimal Cap = 1.00m;
        /// <summary>التسامح لفحص الرصيد الصفري لكل حساب.</summary>
        public const decimal PerAccountZero = 0.005m;

        /// <summary>العتبة المعتمدة حالياً من الإعداد العام، مُقلَّمة إلى نطاق مقبول، ومعايَرة بعدد خانات العملة الأساسية.</summary>
        public static decimal Base {
            get {
                decimal raw = MelroliaSettingsService.GetDecimal(SettingKey, Default);
                // مع عملة أساسية لا تحوي كسوراً (0 خانة عشرية) تصبح الوحدة الكاملة (1.00)
                // أدنى عتبة مسموح بها.
                if (MelroliaDecimalPrecision.BaseCurrencyDecimals <= 0 && raw < 1.00m)
                    raw = 1.00m;
                // The zero-decimal bump runs before Normalize, so for such a currency the result
                // is always exactly 1.00. A lower or negative setting is raised to 1.00, and a
                // higher one is clamped to Cap.
                return Normalize(raw);
            }
        }

        /// <summary>يقلّم القيمة إلى النطاق من الصفر حتى الحد الأقصى المقبول.</summary>
        public static decimal Normalize(decimal tolerance) {
            // A negative setting becomes zero, so only an exact match after rounding passes.
            if (tolerance < 0m)
                return 0m;
            if (tolerance > Cap)
                return Cap;
            return tolerance;
        }

        /// <summary>الفرق بين الطرفين مقرّباً إلى خانتين عشريتين.</summary>
        public static decimal Difference(decimal left, decimal right) {
            // The difference is always in whole hundredths, rounded away from zero. For example,
            // 0.005 becomes 0.01 and -0.004 becomes 0.00. So any tolerance below 0.01, such as
            // PerAccountZero, admits only a rounded difference of zero.
            return Math.Round(left - right, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>هل الفرق ضمن العتبة المسموح بها (مقارنة مطلقة).</summary>
        public static bool Within(decimal difference, decimal tolerance) {
            // The bound is inclusive: a difference of 0.01 with a tolerance of 0.01 passes. The
            // sign is ignored, so -0.01 passes too.
            return Math.Abs(difference) <= tolerance;
        }
    }

    /// <summary>
    /// نتيجة شرط واحد: تساوي طرفين، أو متجاوز لأن الجدول المواجه له غير مُحتسَب.
    /// الشرط المتجاوز لا يُعدّ فشلاً ولا يُحتسَب ناجحاً.
    /// </summary>
    public sealed class ReconciliationCheck {
        /// <summary>كود قاعدة مستقر للفحص لا يعتمد على النص العربي، مثلاً NL1 أو EquationX.</summary>
        public string Invariant { get; set; } = string.Empty;
        /// <summary>كود قصير مستقر للفحص (مثل «BS≡Eq»، «NL1»، «Per-Account zero»).</summary>
        public string Code { get; set; } = string.Empty;
        /// <summary>وصف الشرط بالعربي.</summary>
        public string Label { get; set; } = string.Empty;
        /// <summary>تسمية دلالية للطرف الأول (مثلاً «المركز المالي — القاعدة»).</summary>
        public string LeftCaption { get; set; } = string.Empty;
        /// <summary>تسمية دلالية للطرف الثاني ولا تحوي الأرقام.</summary>
        public string RightCaption { get; set; } = string.Empty;
        /// <summary>قيمة الطرف الأول، أو null إذا لم تتوفر.</summary>
        public decimal? LeftAmount { get; set; }
        /// <summary>قيمة الطرف الثاني، أو null إذا لم تتوفر.</summary>
        public decimal? RightAmount { get; set; }
        /// <summary>الفرق بين الطرفين، أو null إذا لم يُحسب.</summary>
        public decimal? Difference { get; set; }
        /// <summary>التسامح المعمول به في هذا الشرط لإظهار العتبة في التقرير دون إعادة قراءتها.</summary>
        public decimal Tolerance { get; set; }
        /// <summary>The place of the check in the printed list (FinancialPackageExcelService orders by it).</summary>
        public int SortOrder { get; set; }
        /// <summary>مُصنَّف النتيجة (فشل = خطر، نتيجة جزئية = تحذير، ناجح = طبيعي).</summary>
        public FinancialStatementValidationSeverity Severity { get; set; }
        /// <summary>صحيحة عندما لا ينطبق الشرط فيُتجاوز ولا يُعدّ فشلاً.</summary>
        public bool IsSkipped { get; set; }
        /// <summary>ملاحظة تفسيرية اختيارية (مثلاً «تمت المقارنة كخط مجمّع داخل القائمة»).</summary>
        public string Note { get; set; } = string.Empty;
        /// <summary>فشل يمنع الاعتماد كنهائي (خطر أو أشد)، وليس شرطاً متجاوزاً.</summary>
        public bool IsFailure {
            // Warnings are not failures. A skipped check is never a failure, whatever its
            // Severity.
            get { return !IsSkipped && Severity >= FinancialStatementValidationSeverity.Danger; }
        }
        /// <summary>نص حالة الشرط للجداول (متوازن / تحذير / خطر / متجاوز).</summary>
        public string StatusText {
            get {
                // The skipped state is tested first, so a skipped check's Severity never shows.
                if (IsSkipped) return "متجاوز (لا تنطبق)";
                if (Severity == FinancialStatementValidationSeverity.Danger) return "خطر";
                if (Severity == FinancialStatementValidationSeverity.Warning) return "تحذير";
                // Ok, and any severity not matched above, falls through to balanced.
                return "متوازن";
            }
        }
        public string ToMessage() {
            string message = Label;
            // A skipped message omits amounts and difference. Note is appended even when empty.
            if (IsSkipped) {
                return message + "  ⇢ متجاوز.  " + Note;
            }
            // A missing amount prints as "—" rather than zero, which keeps "not available"
            // distinct from a real zero.
            message += "  ⇢  " + LeftCaption + ":" + FormatAmount(LeftAmount)
                + "   ⇔   " + RightCaption + ":" + FormatAmount(RightAmount);
            if (Difference.HasValue) {
                message += "   |لفرق|=" + FormatAmount(Difference);
            }
            if (!string.IsNullOrWhiteSpace(Note)) {
                message += "  (" + Note + ")";
            }
            return message + ".";
        }

        internal static string FormatAmount(decimal? f) {
            // A null amount never reaches the money formatter.
            if (!f.HasValue) return "—";
            return MelroliaMoneyPrint.FormatBase(f.Value);
        }
    }

    /// <summary>
    /// تقرير تسوية كاملة بين القوائم الأربع لإرفاقه كخاصية إضافية على جداول الطباعة.
    /// </summary>
    public sealed class ReconciliationReport {
        /// <summary>مفتاح الخاصية الإضافية على جداول الطباعة.</summary>
        public const string ExtendedPropertyKey = "FinancialStatementsReconciliation";

        /// <summary>الشروط الناتجة بترتيب العرض.</summary>
        public List<ReconciliationCheck> Checks { get; } = new List<ReconciliationCheck>();
        /// <summary>نص حدود الفترة المجموعة (تاريخ / من–إلى) لعرضه في صف العنوان.</summary>
        public string ScopeCaption { get; set; } = string.Empty;
        /// <summary>القائمة الرئيسية التي يُرفق بها التقرير.</summary>
        public FinancialStatementKind Primary { get; set; }
        /// <summary>فرق مسموح به مستعمَل في الحساب (يُعرض في الرأسية).</summary>
        public decimal Tolerance { get; set; } = ReconciliationTolerance.Default;
        /// <summary>هل اكتمل الفحص على القوائم الأربع؟</summary>
        public bool Completed { get; set; } = true;
        /// <summary>سبب الفشل السريع حينما لا يكتمل الفحص (خطأ تحميل جزئي، إلخ).</summary>
        public string FailureMessage { get; set; } = string.Empty;
        /// <summary>القوائم غير المحسوبة في هذا الفحص.</summary>
        public List<string> UnavailableStatements { get; } = new List<string>();

        public int DangerCount {
            get { return Checks.Count(f => !f.IsSkipped && f.Severity == FinancialStatementValidationSeverity.Danger); }
        }
        public int WarningCount {
            get { return Checks.Count(f => !f.IsSkipped && f.Severity == FinancialStatementValidationSeverity.Warning); }
        }
        public int PassedCount {
            // Warnings count as passed here and also in WarningCount. So PassedCount + DangerCount
            // can exceed the non-skipped count only by nothing; the warnings are simply counted
            // twice across the two figures.
            get { return Checks.Count(f => !f.IsSkipped && f.Severity <= FinancialStatementValidationSeverity.Warning); }
        }
        public int SkippedCount {
            get { return Checks.Count(f => f.IsSkipped); }
        }

        /// <summary>أعلى مُصنَّف شدة بين الشروط غير المتجاوزة.</summary>
        public FinancialStatementValidationSeverity MaxSeverity {
            get {
                // Starting at Ok means an empty list reports Ok, unless the result is partial.
                FinancialStatementValidationSeverity max = FinancialStatementValidationSeverity.Ok;
                foreach (ReconciliationCheck one in Checks) {
                    if (one.IsSkipped) continue;
                    if (one.Severity > max) max = one.Severity;
                }
                // النتيجة الجزئية (قائمة غير محسوبة أو فحص متوقف مبكراً) لا تقل عن التحذير.
                if (!Completed || UnavailableStatements.Count > 0) {
                    // This can only raise the severity. An existing Danger is kept.
                    if (max < FinancialStatementValidationSeverity.Warning) max = FinancialStatementValidationSeverity.Warning;
                }
                return max;
            }
        }
        /// <summary>
        /// Only Danger checks block approval. Warnings, skipped checks and a partial result never
        /// block on their own.
        /// </summary>
        public bool BlocksOfficial { get { return DangerCount > 0; } }
        /// <summary>نص الحالة الإجمالية يعرض في صف عنوان التقرير.</summary>
        public string StatusText {
            get {
                switch (MaxSeverity) {
                    case FinancialStatementValidationSeverity.Danger: return "خطر";
                    case FinancialStatementValidationSeverity.Warning: return "تحذير";
                    default: return "متوازن";
                }
            }
        }
        public string Summary {
            get {
                // Skipped checks are left out of the denominator. For example, 10 checks with 2
                // skipped, 1 danger and 1 warning give "2 من أصل 8".
                int comparable = Checks.Count - SkippedCount;
                string message = "تقرير التسوية — " + StatusText;
                if (DangerCount + WarningCount > 0) {
                    message += " — " + (DangerCount + WarningCount).ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " من أصل " + comparable.ToString(System.Globalization.CultureInfo.InvariantCulture) + " شرطاً";
                } else {
                    message += " — " + comparable.ToString(System.Globalization.CultureInfo.InvariantCulture) + " شرطاً";
                }
                // "0.####" drops trailing zeros under the invariant culture. So 0.01 prints as
                // "0.01" and 1.00 prints as "1".
                message += " — العتبة " + Tolerance.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + ")";
                if (!Completed || UnavailableStatements.Count > 0) {
                    message += " (نتيجة جزئية: إحدى القوائم لم تُحسَب.)";
                }
                return message + ".";
            }
        }
        public string OfficialBlockReason {
            get {
                if (!BlocksOfficial) {
                    return string.Empty;
                }

                List<ReconciliationCheck> dangers = Checks.Where(f => !f.IsSkipped && f.Severity == FinancialStatementValidationSeverity.Danger).ToList();
                // At most six dangers are listed. For example, 9 dangers give six lines plus one
                // line for the remaining 3.
                List<string> sample = dangers.Take(6).Select(f => "● " + f.ToMessage()).ToList();
                if (dangers.Count > 6) {
                    sample.Add("● … و" + (dangers.Count - 6).ToString(System.Globalization.CultureInfo.InvariantCulture) + " شرطاً خطراً آخر.");
                }

                return "❌ تقرير التسوية يحتوي على " + dangers.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " شرطاً خطراً." + System.Environment.NewLine + string.Join(System.Environment.NewLine, sample);
            }
        }

        /// <summary>
        /// يحوّل الشروط الفاشلة وحالات النتيجة الجزئية إلى مشكلات تحقق، أو إلى مشكلة واحدة
        /// ناجحة تحمل الملخص إن لم توجد أي مشكلة.
        /// </summary>
        public List<FinancialStatementValidationIssue> ToIssues() {
            List<FinancialStatementValidationIssue> result = new List<FinancialStatementValidationIssue>();
            // Only checks at Danger or above, and not skipped, become issues. Check-level warnings
            // appear only through the counts in Summary. Issues come in a fixed order: failures,
            // then the unavailable-statements warning, then the early-stop warning.
            foreach (ReconciliationCheck one in Checks.Where(f => f.IsFailure)) {
                result.Add(new FinancialStatementValidationIssue {
                    Code = one.Code,
                    Message = one.ToMessage(),
                    Severity = one.Severity
                });
            }
            if (UnavailableStatements.Count > 0) {
                result.Add(new FinancialStatementValidationIssue {
                    Code = "جزئي",
                    Message = "العائد غير مُحتسَب" + string.Join("، ", UnavailableStatements) + " — لم يُتحقق من اعتماديتها (قائمة γ)..",
                    Severity = FinancialStatementValidationSeverity.Warning
                });
            }
            if (!Completed) {
                result.Add(new FinancialStatementValidationIssue {
                    Code = "متوقف مبكراً",
                    Message = string.IsNullOrWhiteSpace(FailureMessage) ? "تم الإيقاف قبل إتمام الفحص." : FailureMessage,
                    Severity = FinancialStatementValidationSeverity.Warning
                });
            }
            // The Ok summary issue is added only when the list is still empty. A run whose checks
            // have only warnings still gets this issue, and its Summary then reads "تحذير".
            if (result.Count == 0) {
                result.Add(new FinancialStatementValidationIssue {
                    Code = "تم التسوية",
                    Message = Summary,
                    Severity = FinancialStatementValidationSeverity.Ok
                });
            }
            return result;
        }

        /// <summary>يسترجع التقرير من خاصية إضافية على جدول طباعة (null إن لم يكن التقرير قد أُرفق).</summary>
        public static ReconciliationReport From(DataTable table) {
            // Returns null when the table is null or the report was never attached.
            if (table == null || !table.ExtendedProperties.ContainsKey(ExtendedPropertyKey)) {
                return null;
            }

            // The "as" cast also yields null when the key holds a value of another type.
            return table.ExtendedProperties[ExtendedPropertyKey] as ReconciliationReport;
        }
    }
}
