/*
 * Records audit events as rows through an insert statement with parameters, then copies most of
 * them into the system log under a fixed Arabic message from DescribeAction. The constructor used
 * decides where the insert runs: either on a caller's connection and transaction, or through a
 * DatabaseAccess instance. Log inserts first and mirrors second, and only mirrors after the insert
 * succeeds. An insert failure is logged and rethrown when an explicit or ambient transaction is
 * active, so the caller's work rolls back; outside a transaction it is swallowed. Mirror failures
 * are always logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using MySql.Data.MySqlClient;
using RalveDor.Models;

namespace RalveDor.Classes
{
    public sealed partial class AuditTrailService
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string CancelOp = nameof(CancelOp);
        /// <summary>
        /// None of these four codes has a case in DescribeAction or an entry in NoMirror, so if one
        /// is passed to Log it is mirrored with the raw code itself as the message.
        /// </summary>
        public const string CreateOp = nameof(CreateOp);
        public const string EntityRegs6 = nameof(EntityRegs6);
        public const string OpDepreciation = nameof(OpDepreciation);
        /// <summary>
        /// Null when the transaction constructor receives a connection, so in that mode
        /// IsTransactional cannot see an ambient transaction and only _transaction counts.
        /// </summary>
        private readonly DatabaseAccess _db;
        /// <summary>
        /// When non-null, Log runs the insert directly on this connection instead of going through
        /// _db.
        /// </summary>
        private readonly MySqlConnection _txConnection;
        private readonly MySqlTransaction _transaction;

        // قوائم العمليات المسجلة (للاستخدام من التطبيق)
        public const string ActionOpeningEntryGenerated = "OPENING_ENTRY_GENERATED";
        public const string ActionClosingEntryPosted    = "CLOSING_ENTRY_POSTED";
        public const string ActionReversalPosted        = "REVERSAL_POSTED";
        public const string ActionFiscalYearClosed      = "FISCAL_YEAR_CLOSED";
        public const string ActionFiscalYearReopened    = "FISCAL_YEAR_REOPENED";
        public const string ActionAssetCardSaved        = "ASSET_CARD_SAVED";
        public const string ActionAssetCardDeleted      = "ASSET_CARD_DELETED";
        public const string ActionDepreciationPosted    = "DEPRECIATION_POSTED";
        public const string ActionDepreciationCancelled = "DEPRECIATION_CANCELLED";
        public const string ActionProvisionPosted       = "PROVISION_POSTED";
        public const string ActionProvisionCancelled    = "PROVISION_CANCELLED";
        public const string ActionDeferredTaxPosted     = "DEFERRED_TAX_POSTED";
        public const string ActionFxRevaluationReversed = "FX_REVALUATION_REVERSED";
        public const string ActionProductionPosted      = "PRODUCTION_POSTED";
        public const string ActionProductionCancelled   = "PRODUCTION_CANCELLED";
        public const string ActionProductionPlanned     = "PRODUCTION_PLANNED";
        public const string ActionProductionStatusChanged = "PRODUCTION_STATUS_CHANGED";
        public const string ActionStockCountPosted      = "STOCK_COUNT_POSTED";
        public const string ActionStockCountCancelled   = "STOCK_COUNT_CANCELLED";
        public const string ActionStockCountFreezeReleased = "STOCK_COUNT_FREEZE_RELEASED";
        public const string ActionProjectRevenuePosted   = "PROJECT_REVENUE_POSTED";
        public const string ActionProjectRevenueCancelled = "PROJECT_REVENUE_CANCELLED";
        public const string ActionAppSettingChanged     = "APP_SETTING_CHANGED";
        public const string ActionCostPolicyChanged     = "COST_POLICY_CHANGED";
        public const string ActionCostPolicyLocked      = "COST_POLICY_LOCKED";
        public const string ActionAssetDisposed         = "ASSET_DISPOSED";
        public const string ActionPrepOrderStatusChanged = "PREP_ORDER_STATUS_CHANGED";
        public const string ActionWorkshopWorkerSaved   = "WORKSHOP_WORKER_SAVED";
        public const string ActionVehicleSaved          = "VEHICLE_SAVED";
        public const string ActionProductionOrderReady = "PRODUCTION_ORDER_READY";
        public const string ActionProductionOrderReopened = "PRODUCTION_ORDER_REOPENED";
        public const string ActionProductionOrderCopied = "PRODUCTION_ORDER_COPIED";
        public const string ActionProductionWorkersAssigned = "PRODUCTION_WORKERS_ASSIGNED";
        /// <summary>
        /// The stored code differs from the constant name, so logs must be searched by the string
        /// value.
        /// </summary>
        public const string ActionSuspenseCleared       = "CAPITALIZED_SUSPENSE_CLEARED";
        public const string ActionInventoryGuardOverridden = "MANUAL_INVENTORY_OVERRIDE";
        public const string ActionCentralUserSaved      = "CENTRAL_USER_SAVED";
        public const string ActionCentralUserSynced     = "CENTRAL_USER_SYNCED";
        public const string ActionUserPermissionsChanged = "USER_PERMISSIONS_CHANGED";
        public const string ActionRolePermissionsChanged = "ROLE_PERMISSIONS_CHANGED";
        public const string ActionUserPermissionsResetToRole = "USER_PERMISSIONS_RESET_TO_ROLE";
        public const string ActionRolePolicyChanged     = "ROLE_POLICY_CHANGED";
        public const string ActionRoleCreated           = "ROLE_CREATED";
        public const string ActionDatabaseInitialized   = "DATABASE_INITIALIZED";
        public const string ActionSerialWrittenOff      = "SERIAL_WRITE_OFF";
        public const string ActionChartFamiliesChanged  = "CHART_FAMILIES_CHANGED";
        public const string ActionNegativeCashOverride  = "NEGATIVE_CASH_OVERRIDE";
        public const string ActionCashRefundNonCashOverride = "CASH_REFUND_NONCASH_OVERRIDE";
        public const string ActionInvoicePrinted        = "INVOICE_PRINTED";
        public const string ActionSanadPrinted          = "SANAD_PRINTED";
        public const string ActionPosCashDrawerManualOpen = "POS_CASH_DRAWER_MANUAL_OPEN";
        public const string ActionItemsBulkSaved        = "ITEMS_BULK_SAVED";
        public const string ActionInvoiceDeleted        = "INVOICE_DELETED";
        public const string ActionSanadDeleted          = "SANAD_DELETED";
        public const string ActionJournalDeleted        = "JOURNAL_DELETED";
        public const string ActionFiscalYearDeleted     = "FISCAL_YEAR_DELETED";
        public const string ActionExchangeRateDeleted   = "EXCHANGE_RATE_DELETED";
        public const string ActionAuditLogPurged        = "AUDIT_LOG_PURGED";
        public const string ActionSystemLogCleanup      = "SYSTEM_LOG_CLEANUP";
        public const string ActionSystemLogEntryArchived = "SYSTEM_LOG_ENTRY_ARCHIVED";

        /// <summary>
        /// Leaves _txConnection and _transaction null, so every insert goes through RunSql and
        /// IsTransactional depends only on the ambient transaction that _db reports.
        /// </summary>
        public AuditTrailService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
        }

        /// <summary>منشئ يعمل باتصال/معاملة موجودة (للاستخدام داخل قيد محاسبي).</summary>
        public AuditTrailService(MySqlConnection transactionConnection, MySqlTransaction transaction)
        {
            // With a connection, _db stays null and the audit row joins the passed transaction.
            _txConnection = transactionConnection;
            _transaction = transaction;
            // With a null connection the transaction is still kept, so the insert runs through a
            // new DatabaseAccess while IsTransactional is already true and the mirror receives
            // that transaction.
            if (_txConnection == null)
                _db = new DatabaseAccess();
        }

        /// <summary>
        /// Read in the catch of Log to choose between rethrowing and returning normally.
        /// </summary>
        private bool IsTransactional => _transaction != null || (_db != null && _db.CurrentAmbientTransaction != null);

        /// <summary>
        /// Called at the start of every Log but does nothing, so the insert relies on the table
        /// already existing.
        /// </summary>
        private void EnsureTable() { /* no-op */ }

        /// <summary>
        /// يسجل حدثاً في سجل التدقيق.
        /// - UserID: إن تُرك كقيمة سالبة/صفر يُلتقط من المستخدم الحالي في الجلسة.
        /// - FiscalYearID/CostCenterID: اختياري (NULL = غير محدد).
        /// </summary>
        public void Log(string actionCode, string entityName, string entityRef, string details,
                        int userId, int? fiscalYearId = null, int? costCenterId = null)
        {
            try
            {
                EnsureTable();
                // Example: a userId of 0 or -5 falls back to the session user. If that is also 0,
                // or reading it throws (which gives 0), @U is stored as NULL.
                int effectiveUser = userId > 0 ? userId : CurrentUserId();
                // A null actionCode becomes an empty string, while other null texts and missing
                // ids become DBNull, so the action column always gets a value.
                var prms = new[]
                {
                    new MySqlParameter("@A", MySqlDbType.VarChar)  { Value = actionCode ?? "" },
                    new MySqlParameter("@E", MySqlDbType.VarChar)  { Value = (object)entityName ?? DBNull.Value },
                    new MySqlParameter("@R", MySqlDbType.VarChar)  { Value = (object)entityRef ?? DBNull.Value },
                    new MySqlParameter("@FY", MySqlDbType.Int32)   { Value = fiscalYearId.HasValue ? (object)fiscalYearId.Value : DBNull.Value },
                    new MySqlParameter("@CC", MySqlDbType.Int32)   { Value = costCenterId.HasValue ? (object)costCenterId.Value : DBNull.Value },
                    new MySqlParameter("@U", MySqlDbType.Int32)    { Value = effectiveUser > 0 ? (object)effectiveUser : DBNull.Value },
                    new MySqlParameter("@D", MySqlDbType.Text)     { Value = (object)details ?? DBNull.Value }
                };
                if (_txConnection != null)
                {
                    // Binding the command to the caller's transaction makes the audit row commit
                    // or roll back together with the accounting work it describes.
                    using (var cmd = new MySqlCommand(SqlInsert, _txConnection, _transaction))
                    {
                        cmd.Parameters.AddRange(prms);
                        cmd.ExecuteNonQuery();
                    }
                }
                else _db.RunSql(SqlInsert, prms);

                // Reached only after the insert succeeds. An insert exception jumps to the catch,
                // so no system-log copy exists for an event whose audit row failed.
                MirrorToSystemLog(actionCode, entityName, entityRef, details);
            }
            catch (Exception ex)
            {
                // The final argument records whether this failure will abort the caller's
                // transaction or be swallowed.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "Log", null, "LogFailed",
                    IsTransactional ? "AbortedByTransaction" : "ReturnedSafe");
                // Rethrowing stops the surrounding transaction from committing without its audit
                // row. Outside a transaction the event is lost and Log returns normally.
                if (IsTransactional) throw; // لا تُكمل داخل معاملة
            }
        }

        /// <summary>
        /// Codes in this set are still inserted into the audit table but skip the system log. The
        /// comparison ignores case, whereas DescribeAction matches exactly.
        /// </summary>
        private static readonly HashSet<string> NoMirror = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            AuditTrailService.ActionWorkshopWorkerSaved,
            AuditTrailService.ActionVehicleSaved,
            AuditTrailService.ActionPrepOrderStatusChanged,
            AuditTrailService.ActionProductionOrderCopied,
            AuditTrailService.ActionProductionOrderReopened,
            AuditTrailService.ActionProductionOrderReady,
            AuditTrailService.ActionProductionWorkersAssigned,
            AuditTrailService.ActionProductionPlanned,
            AuditTrailService.ActionInvoicePrinted,
            AuditTrailService.ActionFiscalYearReopened,
            AuditTrailService.ActionOpeningEntryGenerated,
        };

        private void MirrorToSystemLog(string code, string entityName, string entityRef, string details)
        {
            // A null or blank code is never mirrored, even though Log has already inserted it,
            // storing an empty string for null.
            if (string.IsNullOrWhiteSpace(code) || NoMirror.Contains(code))
                return;
            try
            {
                // A code with no matching case comes back unchanged, so the system-log message is
                // the code text itself.
                var msg = DescribeAction(code);
                // Null details become an empty description here, while the audit row stores NULL
                // for the same input.
                var desc = details ?? string.Empty;
                // Passes the explicit transaction, otherwise the ambient one from _db, otherwise
                // null, so the system-log row follows whatever transaction the audit row used.
                // With a caller connection, _db is null and only _transaction can be passed.
                new SystemRecord().Insert(msg, desc, SystemRecord.RecordLevel.Audit,
                    code, entityName, entityRef, null, null, null, null,
                    _transaction ?? (_db != null ? _db.CurrentAmbientTransaction : null));
            }
            catch (Exception exM)
            {
                // Swallowed even inside a transaction, so a failed system-log copy never rolls
                // back the caller's work or the audit row.
                MelroliaErrorHandling.TryLogException(exM, MelroliaErrorCategory.Accounting, "MirrorToSystemLog",
                    null, "LogFailed", "ReturnedSafe");
            }
        }

        /// <summary>
        /// يعيد رسالة عربية ثابتة لرمز العملية لعرضها في سجل النظام.
        /// </summary>
        public static string DescribeAction(string actionCode)
        {
            // A null code is switched as an empty string, which matches no case, so the default
            // branch returns the original null.
            switch (actionCode ?? string.Empty)
            {
                // Matching is exact and case-sensitive; for example "opening_entry_generated"
                // falls through to the default branch and is shown unchanged.
                case AuditTrailService.ActionOpeningEntryGenerated:    return "تم توليد قيد الافتتاح للعام المحدد";
                case AuditTrailService.ActionClosingEntryPosted:       return "تم ترحيل قيد الإقفال ونقل إلى عام لاحق";
                case AuditTrailService.ActionReversalPosted:           return "تم ترحيل قيد عكسي لتصحيح سابق";
                case AuditTrailService.ActionFiscalYearClosed:         return "تم إقفال العام المالي";
                case AuditTrailService.ActionFiscalYearReopened:       return "تم إعادة فتح العام المالي";
                case AuditTrailService.ActionFiscalYearDeleted:        return "تم حذف عام مالي قبل أي تشغيل";
                case AuditTrailService.ActionAssetCardSaved:           return "تم حفظ بطاقة الأصل";
                case AuditTrailService.ActionAssetCardDeleted:         return "تم حذف بطاقة الأصل";
                case AuditTrailService.ActionAssetDisposed:            return "تم استبعاد/بيع أصل ثابت";
                case AuditTrailService.ActionDepreciationPosted:       return "تم ترحيل قيد إهلاك/استهلاك";
                case AuditTrailService.ActionDepreciationCancelled:    return "تم إلغاء قيد الإهلاك";
                case AuditTrailService.ActionProvisionPosted:          return "تم ترحيل قيد مخصص/احتياطي";
                case AuditTrailService.ActionProvisionCancelled:       return "تم إلغاء قيد المخصص";
                case AuditTrailService.ActionDeferredTaxPosted:        return "تم ترحيل قيد الضريبة المؤجلة";
                case AuditTrailService.ActionFxRevaluationReversed:    return "تم عكس قيد إعادة التقييم";
                case AuditTrailService.ActionProductionPosted:         return "تم ترحيل أمر إنتاج جاهزاً";
                case AuditTrailService.ActionProductionCancelled:      return "تم إلغاء أمر إنتاج";
                case AuditTrailService.ActionProductionPlanned:        return "تم إنشاء أمر/خطة إنتاج";
                case AuditTrailService.ActionProductionStatusChanged:  return "تم تغيير حالة أمر الإنتاج";
                case AuditTrailService.ActionStockCountPosted:         return "تم ترحيل قيد جرد مخزني";
                case AuditTrailService.ActionStockCountCancelled:      return "تم إلغاء قيد جرد مخزني";
                case AuditTrailService.ActionStockCountFreezeReleased: return "تم فك تجميد القيود المخزنية للجرد";
                case AuditTrailService.ActionProjectRevenuePosted:     return "تم ترحيل إثبات إيراد مشروع";
                case AuditTrailService.ActionProjectRevenueCancelled:  return "تم إلغاء إثبات إيراد مشروع";
                case AuditTrailService.ActionAppSettingChanged:        return "تم تغيير إعداد من الإعدادات العامة";
                case AuditTrailService.ActionCostPolicyChanged:        return "تم تعديل سياسة التكلفة";
                case AuditTrailService.ActionCostPolicyLocked:         return "تم تعديل تجميد/قفل سياسة التكلفة";
                case AuditTrailService.ActionPrepOrderStatusChanged:   return "تم تغيير حالة أمر التحضير";
                case AuditTrailService.ActionWorkshopWorkerSaved:      return "تم حفظ بيانات الموظف/المورد";
                case AuditTrailService.ActionVehicleSaved:             return "تم حفظ بيانات المركبة المساندة";
                case AuditTrailService.ActionProductionOrderReady:     return "تم تحويل أمر الإنتاج إلى جاهز";
                case AuditTrailService.ActionProductionOrderReopened:  return "تم إعادة أمر الإنتاج إلى مسودة";
                case AuditTrailService.ActionProductionOrderCopied:    return "تم نسخ أمر إنتاج";
                case AuditTrailService.ActionProductionWorkersAssigned: return "تم تعيين الموظفين/التكاليف في الإنتاج";
                case AuditTrailService.ActionSuspenseCleared:          return "تم إقفال حساب الانتظار للرسملة";
                case AuditTrailService.ActionInventoryGuardOverridden: return "تم تعديل عنصر غير مدعوماً";
                case AuditTrailService.ActionCentralUserSaved:         return "تم حفظ مستخدم المزامنة";
                case AuditTrailService.ActionCentralUserSynced:        return "تمت مزامنة حسابات الرسوم بالمستخدم المركزي";
                case AuditTrailService.ActionUserPermissionsChanged:   return "تم تعديل صلاحيات المستخدم";
                case AuditTrailService.ActionRolePermissionsChanged:   return "تم تعديل صلاحيات الدور";
                case AuditTrailService.ActionUserPermissionsResetToRole: return "إعادة صلاحيات الدور الرقابية (أثر افتراضي)";
                case AuditTrailService.ActionRolePolicyChanged:        return "تم تحديث سياسة الدور";
                case AuditTrailService.ActionRoleCreated:              return "تم إنشاء دور صلاحية";
                case AuditTrailService.ActionDatabaseInitialized:      return "تم إعداد قاعدة البيانات";
                case AuditTrailService.ActionSerialWrittenOff:         return "شطب وحدة بأمر إقفال إنتاج";
                case AuditTrailService.ActionChartFamiliesChanged:     return "تم تغيير عائلات الدليل الفعالة";
                case AuditTrailService.ActionNegativeCashOverride:     return "تجاوز الرصيد النقدي السالب في سند الصرف";
                case AuditTrailService.ActionCashRefundNonCashOverride:return "صرف قيمة مردودٍ نقداً بتجاوز رقابي (مستحق عند الدفع)";
                case AuditTrailService.ActionInvoicePrinted:           return "طباعة/معاينة فاتورة";
                case AuditTrailService.ActionSanadPrinted:             return "طباعة سند";
                case AuditTrailService.ActionPosCashDrawerManualOpen:  return "فتح درج النقدية يدوياً من نقطة البيع";
                case AuditTrailService.ActionItemsBulkSaved:           return "حفظ/تعديل دفعي لبنود الفواتير";
                case AuditTrailService.ActionInvoiceDeleted:           return "حذف فاتورة لا توجد عليها دفعات";
                case AuditTrailService.ActionSanadDeleted:             return "حذف سند";
                case AuditTrailService.ActionJournalDeleted:           return "حذف قيد يومية بتحديد صريح";
                case AuditTrailService.ActionExchangeRateDeleted:      return "حذف سعر صرف";
                case AuditTrailService.ActionAuditLogPurged:           return "تنظيف سجل التدقيق";
                case AuditTrailService.ActionSystemLogCleanup:          return "تنظيف سجل النظام القديم (الحرج معزول فقط)";
                case AuditTrailService.ActionSystemLogEntryArchived:   return "أرشفة حدث حرج قبل الحذف النهائي";
                default:                                               return actionCode; // رمز مخصص غير قياسي: يُعرض كما هو
            }
        }

        /// <summary>
        /// Any exception while reading the setting yields 0, which Log then stores as a NULL user
        /// rather than failing the event.
        /// </summary>
        private static int CurrentUserId()
        {
            try { return global::App.AppSettings2.Default.CurrentUserID; } catch { return 0; }
        }
    }
}
