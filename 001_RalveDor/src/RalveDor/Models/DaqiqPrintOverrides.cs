global using MelroliaPrintOverrides = RalveDor.Models.DaqiqPrintOverrides;
using RalveDor.Models;
using System;

namespace RalveDor.Models
{
    /// <summary>
    /// خيارات طباعة اختيارية يمكن أن تحملها نية الطباعة بالإضافة إلى حقولها الأساسية.
    /// كل القيم null/false = لا أثر إطلاقاً — سلوك طباعة عادٍ تماماً.
    /// </summary>
    public sealed class DaqiqPrintOverrides
    {
        /// <summary>فرض المعاينة أو تعطيلها لهذا الاستدعاء فقط، أو null للسلوك الافتراضي.</summary>
        public bool? ForcePreview { get; set; }

        /// <summary>احتفظ بمقاس الورق الأصلي للتصميم كما هو دون العودة إلى مقاس الطابعة الافتراضية.</summary>
        public bool PreserveReportPaper { get; set; }

        /// <summary>عدد النسخ من هذا الاستدعاء فقط (لا يمس Copies الدائم للطابعة).</summary>
        public short? Copies { get; set; }

        /// <summary>اسم طابعة مؤقت لهذا الاستدعاء لا يمس الإعداد الدائم.</summary>
        public string PrinterName { get; set; }

        /// <summary>طابعة إيصال حرارية خاصة بهذا الاستدعاء.</summary>
        public string DeviceReceiptPrinterName { get; set; }

        /// <summary>إجراء إكمال بعد جلسة طباعة ناجحة.</summary>
        public Action OnPrinted { get; set; }
    }
}
