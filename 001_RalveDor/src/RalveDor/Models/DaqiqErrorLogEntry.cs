using System;

namespace RalveDor.Models
{
    /// <summary>
    /// يمثل سجلًا موحدًا للأخطاء التي يتم تسجيلها أثناء تشغيل النظام.
    /// الهدف هو جمع الخصائص الأساسية التي سيستخدمها كل من:
    /// - Repository
    /// - Service
    /// - Form
    /// - ReportService
    /// - Error Dashboard
    ///
    /// هذا الملف لا ينفذ أي منطق قاعدة بيانات أو واجهة.
    /// هو فقط يحدد شكل البيانات الرسمية الموحدة لسجلات الأخطاء.
    /// </summary>
    public sealed class DaqiqErrorLogEntry
    {
        /// <summary>
        /// كود الخطأ الرسمي المعتمد داخل النظام.
        /// أمثلة:
        /// SALES_INVOICE_GENERATE_PDF_FAILED
        /// PURCHASE_INVOICE_GENERATE_PDF_FAILED
        /// DATABASE_CONNECTION_FAILED
        /// BACKUP_EXPORT_FAILED
        /// </summary>
        public string ErrorCode { get; set; }

        /// <summary>
        /// المسار أو الفئة الرئيسية للخطأ.
        /// تساعد في التصنيف والتحليل.
        /// </summary>
        public DaqiqErrorCategory Category { get; set; }

        /// <summary>
        /// الرسالة التي ستظهر للمستخدم داخل الواجهة.
        /// يفضل أن تكون بلغة عربية واضحة ومباشرة.
        /// مثال:
        /// تعذر إنشاء ملف PDF للفاتورة المحددة في الوقت الحالي.
        /// </summary>
        public string UserMessage { get; set; }

        /// <summary>
        /// الرسالة التقنية التفصيلية التي تخص المطور أو المسؤول فقط.
        /// هذه لن تظهر دائمًا للمستخدم النهائي.
        /// </summary>
        public string TechnicalMessage { get; set; }

        /// <summary>
        /// اقتراح الحل إن أمكن.
        /// مثال:
        /// تأكد من توفر مسار التخزين أو أعد المحاولة بعد إغلاق الملف المفتوح.
        /// </summary>
        public string SuggestedFix { get; set; }

        /// <summary>
        /// الفورم أو الجزء من الواجهة الذي بدأ العملية.
        /// مثال:
        /// FrmSalesList
        /// FrmInvoice
        /// FrmBackupMaintenance
        /// </summary>
        public string SourceForm { get; set; }

        /// <summary>
        /// الخدمة التي نشأ منها الخطأ، إذا كانت موجودة.
        /// مثال:
        /// ReportService
        /// SalesService
        /// PurchaseService
        /// BackupService
        /// </summary>
        public string SourceService { get; set; }

        /// <summary>
        /// اسم العملية التي كان النظام يحاول تنفيذها.
        /// مثال:
        /// GenerateSalesInvoicePdf
        /// SaveInvoice
        /// ExportBackup
        /// OpenPrintPreview
        /// </summary>
        public string OperationName { get; set; }

        /// <summary>
        /// الاسم المنطقي للكيان المرتبط بالخطأ.
        /// مثال:
        /// InvBill
        /// cls_Products
        /// CashboxTransaction
        /// Category
        /// </summary>
        public string EntityName { get; set; }

        /// <summary>
        /// المعرف المنطقي للكيان المرتبط بالخطأ.
        /// يفضل أن يُحفظ كنص حتى يمكن دعم أي نوع مفاتيح.
        /// مثال:
        /// 52
        /// 27
        /// 210
        /// </summary>
        public string EntityRef { get; set; }

        /// <summary>
        /// مستوى الخطورة.
        /// </summary>
        public DaqiqErrorSeverity Severity { get; set; }

        /// <summary>
        /// وقت حدوث الخطأ.
        /// </summary>
        public DateTime OccurredAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Correlation/Trace ID for linking all logs of one incident across UI, services, and database operations.
        /// </summary>
        public string CorrelationId { get; set; }

        /// <summary>
        /// الاستثناء الأصلي إن وُجد.
        /// يفيد في التشخيص الداخلي، لكن يجب ألا يُعرض مباشرة على المستخدم.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// قاعدة البيانات التي تم تنفيذ العملية عليها.
        /// </summary>
        public string DatabaseKey { get; set; }
    }
}
