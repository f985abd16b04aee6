/*
 * Defines the closed set of derived contract state names as string constants, a fixed badge
 * display order and an Arabic label lookup. The global using lets every file in the project refer
 * to the class as ContractDerivedState. Values are compared as exact strings, so whatever produces
 * a state must use these constants verbatim.
 */
global using ContractDerivedState = RalveDor.AppClasses.Contracts.ContractDerivedStates;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>الحالات المشتقة من القاعدة — مصادر مغلقة مع ترجمتها العربية.</summary>
    public static class ContractDerivedStates
    {
        /// <summary>
        /// Unknown is not in BadgeOrder, and ToArabic gives it the default text.
        /// </summary>
        public const string Unknown = "Unknown";
        public const string Draft = "Draft";
        public const string Approved = "Approved";
        public const string Active = "Active";
        public const string InProgress = "InProgress";
        public const string Completed = "Completed";
        public const string ReadyToClose = "ReadyToClose";
        public const string InWarranty = "InWarranty";
        public const string Delayed = "Delayed";
        public const string NearExpiry = "NearExpiry";
        public const string Expired = "Expired";
        public const string Suspended = "Suspended";
        public const string Closed = "Closed";
        public const string Terminated = "Terminated";
        public const string Cancelled = "Cancelled";
        // States the contract register names beside the ones above, stored as their own name.
        public const string Extended = "Extended";
        public const string Renewable = "Renewable";
        public const string Archived = "Archived";

        /// <summary>ترتيب الشارات في لائحة المستخدم.</summary>
        public static readonly string[] BadgeOrder =
        {
            Draft, InProgress, Active, Delayed, Expired,
            NearExpiry, InWarranty, ReadyToClose, Completed, Closed,
            Terminated, Approved, Suspended, Cancelled
        };

        /// <summary>
        /// Matches the input exactly and case-sensitively, with no trimming or normalization, so
        /// "delayed" or " Delayed" get the default text. Null becomes an empty string and also gets
        /// the default, as do Unknown, Extended, Renewable and Archived, which have no case here.
        /// </summary>
        public static string ToArabic(string derivedState)
        {
            switch ((derivedState ?? string.Empty))
            {
                case Delayed: return "متأخر";
                case Expired: return "منتهٍ";
                case NearExpiry: return "قارب الانتهاء";
                case InWarranty: return "ضمان";
                case ReadyToClose: return "مهيأ للإقفال";
                case Completed: return "مكتمل";
                case InProgress: return "قيد التنفيذ";
                case Active: return "ساري";
                case Approved: return "معتمد";
                case Draft: return "مسودة";
                case Suspended: return "معلّق";
                case Closed: return "مقفل";
                case Terminated: return "مُفسخ";
                case Cancelled: return "ملغى";
                default: return "غير محسوب";
            }
        }
    }
}
