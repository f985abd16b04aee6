using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>قاموس أنواع أحداث دورة الحياة. يطابق قيم النوع المخزَّنة في عمود EventKind.</summary>
    public static class AssetEventKinds
    {
        /// <summary>
        /// The values are stored in the EventKind column and compared ordinally after Trim.
        /// Renaming one stops stored events from matching.
        /// </summary>
        public const string Acquisition        = "Acquisition";        // اقتناء لاحق/تأسيسي
        public const string Addition           = "Addition";           // إضافة/زيادة على الأصل
        public const string RevisionOfEstimate = "RevisionOfEstimate"; // تعديل تقديري (عمر/قيمة متبقية)
        public const string Transfer           = "Transfer";           // نقل نوع محاسبي
        public const string CostCenterChange   = "CostCenterChange";   // تغيير مركز التكلفة
        public const string Idle               = "Idle";               // خروج من الخدمة
        public const string Resume             = "Resume";             // عودة للخدمة
        public const string Impairment         = "Impairment";         // انخفاض قيمة
        public const string ImpairmentReversal = "ImpairmentReversal"; // عكس انخفاض
        public const string HeldForSale        = "HeldForSale";        // محتفظ به برسم البيع
        public const string Disposal           = "Disposal";           // استبعاد/شطب
        public const string DisposalReversal   = "DisposalReversal";   // إلغاء استبعاد
        public const string FairValueValuation = "FairValueValuation"; // تقويم بالقيمة العادلة
        /// <summary>
        /// Note records a remark only, and MayPostEntry returns false for it.
        /// </summary>
        public const string Note               = "Note";               // ملاحظة على دورة الحياة (بلا قيد)
        // Kinds the event services name beside the ones above; stored the same way, as their own name.
        public const string IdleStart          = "IdleStart";
        public const string IdleEnd            = "IdleEnd";
        public const string CapitalEnhancement = "CapitalEnhancement";
        public const string AccountingReclass  = "AccountingReclass";
        public const string Restatement        = "Restatement";
        public const string FairValueMeasurement = "FairValueMeasurement";
        public const string Sale               = "Sale";
        public const string Revaluation        = "Revaluation";
        public const string ImpairmentDisposed = "ImpairmentDisposed";
        public const string Disposed           = "Disposed";
        public const string DisposalReversed   = "DisposalReversed";
        public const string DisposalBasis      = "DisposalBasis";

        /// <summary>أنواع الأحداث المدعومة للتسجيل.</summary>
        public static readonly string[] SupportedKinds =
        {
            RevisionOfEstimate, Addition, Transfer, CostCenterChange, Idle, Resume, Note
        };

        /// <summary>
        /// SupportedKinds lists only seven kinds for registration, but Caption covers all of them
        /// so any stored kind still displays. An unknown kind shows as its trimmed raw value, and a
        /// null or blank kind gets a generic caption.
        /// </summary>
        public static string Caption(string kind)
        {
            switch ((kind ?? string.Empty).Trim())
            {
                case Acquisition: return "اقتناء لاحق";
                case Addition: return "إضافة / زيادة";
                case RevisionOfEstimate: return "تعديل تقديري";
                case Transfer: return "نقل نوع";
                case CostCenterChange: return "تغيير مركز تكلفة";
                case Idle: return "خروج من الخدمة";
                case Resume: return "عودة للخدمة";
                case Impairment: return "انخفاض قيمة";
                case ImpairmentReversal: return "عكس انخفاض";
                case HeldForSale: return "رسم البيع";
                case Disposal: return "استبعاد / شطب";
                case DisposalReversal: return "إلغاء استبعاد";
                case FairValueValuation: return "تقويم بالقيمة العادلة";
                case Note: return "ملاحظة";
                default: return string.IsNullOrWhiteSpace(kind) ? "حدث أصل" : kind.Trim();
            }
        }

        /// <summary>الأحداث التي قد ينشئ ترحيلها قيدًا — باقي الأنواع توثيق بلا قيد.</summary>
        public static bool MayPostEntry(string kind)
        {
            // Only Transfer, Idle, Resume and Addition return true. Every other kind returns
            // false, including Disposal and Impairment. True means an entry is possible; the
            // preview's PostsEntry reflects whether lines were actually produced.
            string k = (kind ?? string.Empty).Trim();
            return k == AssetEventKinds.Transfer
                || k == AssetEventKinds.Idle
                || k == AssetEventKinds.Resume
                || k == AssetEventKinds.Addition;
        }
    }

    /// <summary>سطر قيد مولَّد من الحدث المعروض على الشاشة.</summary>
    public sealed class AssetEventEntryLine
    {
        public int AccountID { get; set; }
        public string Account { get; set; } = string.Empty;
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>بيانات إدخال حدث دورة الحياة.</summary>
    public sealed class AssetEventRequest
    {
        public int AssetID { get; set; }
        /// <summary>
        /// MayPostEntry returns false for this default kind.
        /// </summary>
        public string EventKind { get; set; } = AssetEventKinds.RevisionOfEstimate;
        /// <summary>
        /// Evaluated for each new instance, with the time of day dropped.
        /// </summary>
        public DateTime EffectiveDate { get; set; } = DaqiqFiscalYearContext.GetDefaultDocumentDate().Date;
        public string Notes { get; set; } = string.Empty;
        public int? RemainingLifeMonths { get; set; }
        public decimal? ResidualValueAfter { get; set; }
        public decimal Amount { get; set; }
        public int CounterAccountID { get; set; }
        public string MethodAfter { get; set; } = string.Empty;
        /// <summary>الإضافة (AssetEventKinds.Addition): هل يُنشأ قيد للمبلغ المضاف؟</summary>
        public bool PostAdditionEntry { get; set; }
        // نقل النوع المحاسبي (AssetEventKinds.Transfer):
        public int? ToAssetClassID { get; set; }
        public int? ToAssetAccountID { get; set; }
        public int? ToAccumDepAccountID { get; set; }
        public int? ToDepExpenseAccountID { get; set; }
        /// <summary>مركز التكلفة الجديد.</summary>
        public int? ToCostCenterID { get; set; }
        /// <summary>خروج من الخدمة / العودة للخدمة: الحساب المحوَّل إليه/منه.</summary>
        public int IdleAccountID { get; set; }
        /// <summary>خروج من الخدمة: إبقاء الاندثار ساريا (الافتراضي: لا).</summary>
        public bool ContinueDepreciation { get; set; }
    }

    /// <summary>معاينة بيانات الحدث قبل الترحيل.</summary>
    public sealed class AssetEventPreview
    {
        public int AssetID { get; set; }
        public string AssetCode { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public string EventKind { get; set; } = string.Empty;
        /// <summary>
        /// Recomputed from EventKind on every read, so it follows later changes to EventKind.
        /// </summary>
        public string KindCaption { get { return AssetEventKinds.Caption(EventKind); } }
        public DateTime EffectiveMonth { get; set; }
        /// <summary>السنة المالية لتاريخ الحدث.</summary>
        public int FiscalYearID { get; set; }
        /// <summary>اسم السنة المالية لتاريخ الحدث.</summary>
        public string FiscalYearName { get; set; } = string.Empty;
        /// <summary>
        /// Cost feeds the clamped NetBookValueAtEvent and CarryingAtEvent. For example, cost 1000,
        /// accumulated 600 and provision 150 give net book 400 and carrying 250. With accumulated
        /// 1200, both are 0.
        /// </summary>
        public decimal Cost { get; set; }
        /// <summary>مجمع الاندثار وقت الحدث.</summary>
        public decimal AccumulatedAtEvent { get; set; }
        /// <summary>صافي القيمة الدفترية وقت الحدث = التكلفة − المجمع (لا يقل عن صفر).</summary>
        public decimal NetBookValueAtEvent { get { return Math.Max(0, Cost - AccumulatedAtEvent); } }
        /// <summary>مخصص الانخفاض الساري وقت الحدث.</summary>
        public decimal ProvisionAtEvent { get; set; }
        /// <summary>القيمة المحملة وقت الحدث = التكلفة − المجمع − مخصص الانخفاض (لا تقل عن صفر).</summary>
        public decimal CarryingAtEvent { get { return Math.Max(0, Cost - AccumulatedAtEvent - ProvisionAtEvent); } }
        public decimal ResidualNetAfter { get; set; }
        public decimal ProvisionCarried { get; set; }
        public int ProvisionFromAccountID { get; set; }
        public int ProvisionToAccountID { get; set; }
        public decimal IdleMovedAmount { get; set; }
        public decimal MonthlyBefore { get; set; }
        public decimal MonthlyAfter { get; set; }
        public int RemainingMonthsAfter { get; set; }
        public decimal ResidualAfter { get; set; }
        public string MethodAfter { get; set; } = string.Empty;
        /// <summary>
        /// These get-only lists are created with the object and are never null, so callers add to
        /// them instead of replacing them.
        /// </summary>
        public List<string> Infos { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>سطور القيد المولَّد من الحدث (فارغة لأحداث بلا قيد).</summary>
        public List<AssetEventEntryLine> EntryLines { get; } = new List<AssetEventEntryLine>();
        /// <summary>سبب المنع، وإن وُجد لا يُرحَّل الحدث.</summary>
        public string BlockReason { get; set; }
        /// <summary>
        /// A null or empty reason allows posting, but a whitespace-only reason still blocks it.
        /// </summary>
        public bool CanPost { get { return string.IsNullOrEmpty(BlockReason); } }
        /// <summary>هل ينشئ الترحيل قيدًا؛ وإلا فهو توثيق بلا قيد.</summary>
        public bool PostsEntry { get { return EntryLines.Count > 0; } }
        /// <summary>
        /// Recomputed from EntryLines on each read. With no lines, both totals are 0.
        /// </summary>
        public decimal EntryDebitTotal { get { return EntryLines.Sum(l => l.Debit); } }
        public decimal EntryCreditTotal { get { return EntryLines.Sum(l => l.Credit); } }
        /// <summary>وصف حركات بطاقة الأصل حتى يعرف المستخدم ما يتغير بتسجيل الحدث.</summary>
        public string CardChangeSummary { get; set; } = string.Empty;
    }

    /// <summary>نتيجة ترحيل حدث دورة الحياة.</summary>
    public sealed class AssetEventPostResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public long EventID { get; set; }
        public int RegHeadID { get; set; }
        public string RegHeadCode { get; set; } = string.Empty;
    }
}
