/*
 * Turns contract enum values, money amounts and dates into display strings. Each enum mapper is a
 * pure switch that falls back either to a dash or to a fixed label for values it does not list.
 * The methods are static and share no state, so they can be called in any order. Money and dates
 * use the invariant culture, so the output does not follow the current thread culture. The file
 * also defines ContractRuleException, a subtype of InvalidOperationException that takes only a
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// Arabic labels for the contract enums.
    /// </summary>
    public static class ContractDisplay
    {
        /// <summary>
        /// Any value outside the eight listed statuses, such as an integer cast to the enum, shows
        /// as a dash instead of throwing.
        /// </summary>
        public static string StatusName(ContractStatus status)
        {
            switch (status)
            {
                case ContractStatus.Draft:      return "مسودّة";
                case ContractStatus.Approved:   return "معتمد";
                case ContractStatus.InProgress: return "قيد التنفيذ";
                case ContractStatus.Suspended:  return "موقوف مؤقتاً";
                case ContractStatus.Completed:  return "منجز";
                case ContractStatus.Closed:     return "مغلق";
                case ContractStatus.Terminated: return "منفسخ";
                case ContractStatus.Cancelled:  return "ملغى";
                default:                        return "—";
            }
        }

        /// <summary>
        /// This is a two-way choice: every value other than Purchase, including undefined ones,
        /// gets the sale label.
        /// </summary>
        public static string DirectionName(ContractDirection direction)
            => direction == ContractDirection.Purchase ? "شراء" : "بيع";

        /// <summary>
        /// Only OverTime and StraightLine have their own cases. PointInTime and any other value
        /// fall to the default point-in-time label.
        /// </summary>
        public static string RecognitionModeName(ContractRecognitionMode mode)
        {
            switch (mode)
            {
                case ContractRecognitionMode.OverTime:      return "بمرور الزمن";
                case ContractRecognitionMode.StraightLine:  return "خطّ مستقيم";
                default:                                    return "عند نقطة زمنية";
            }
        }

        /// <summary>
        /// LumpSum has no case of its own and is served by the default label, so an unknown value
        /// also reads as lump sum.
        /// </summary>
        public static string PricingModeName(ContractPricingMode mode)
        {
            switch (mode)
            {
                case ContractPricingMode.UnitPrice: return "أسعار الوحدات";
                case ContractPricingMode.CostPlus:  return "التكلفة زائد";
                default:                            return "مقطوع";
            }
        }

        /// <summary>
        /// Unlisted trigger values show as a dash, unlike the recognition and pricing mappers
        /// above, which fall back to a real label.
        /// </summary>
        public static string MilestoneTriggerName(ContractMilestoneTrigger trigger)
        {
            switch (trigger)
            {
                case ContractMilestoneTrigger.Signing:       return "عند التوقيع";
                case ContractMilestoneTrigger.FixedDate:     return "تاريخ ثابت";
                case ContractMilestoneTrigger.Event:         return "حدث";
                case ContractMilestoneTrigger.Handover:      return "عند التسليم";
                case ContractMilestoneTrigger.FinalAcceptance: return "عند الاستلام النهائي";
                case ContractMilestoneTrigger.Periodic:      return "دوري";
                default:                                     return "—";
            }
        }

        public static string MilestoneStatusName(ContractMilestoneStatus status)
        {
            switch (status)
            {
                case ContractMilestoneStatus.Planned:  return "مخطّطة";
                case ContractMilestoneStatus.Due:      return "مستحقّة";
                case ContractMilestoneStatus.Billed:   return "مفوتَرة";
                case ContractMilestoneStatus.Paid:     return "مدفوعة";
                case ContractMilestoneStatus.SupersededByAmendment: return "مستعاضٌ عنها بملحق";
                case ContractMilestoneStatus.Cancelled: return "ملغاة";
                default:                               return "—";
            }
        }

        public static string AmendmentStatusName(ContractAmendmentStatus status)
        {
            switch (status)
            {
                case ContractAmendmentStatus.Draft:    return "مسودّة";
                case ContractAmendmentStatus.Approved: return "معتمد";
                case ContractAmendmentStatus.Rejected: return "مرفوض";
                default:                               return "—";
            }
        }

        /// <summary>
        /// CumulativeCatchUp is reached only through the default branch, so an undefined value also
        /// gets its label.
        /// </summary>
        public static string IfrsTreatmentName(ContractIfrsTreatment treatment)
        {
            switch (treatment)
            {
                case ContractIfrsTreatment.Prospective:    return "مستقبلية";
                case ContractIfrsTreatment.SeparateContract: return "عقد منفصل";
                default:                                   return "تجميعية";
            }
        }

        /// <summary>
        /// A null argument and any value other than New, Return or Reprice both fall through to the
        /// dash at the end.
        /// </summary>
        public static string ChangeTypeName(ContractLineChangeType? changeType)
        {
            if (changeType.HasValue)
            {
                switch (changeType.Value)
                {
                    case ContractLineChangeType.New:     return "بند جديد";
                    case ContractLineChangeType.Return:  return "مرتجع";
                    case ContractLineChangeType.Reprice: return "تغيير سعر";
                }
            }
            return "—";
        }

        /// <summary>
        /// A null trigger, or one outside the three listed starts, also ends at the dash.
        /// </summary>
        public static string WarrantyStartName(ContractWarrantyStartTrigger? trigger)
        {
            if (trigger.HasValue)
            {
                switch (trigger.Value)
                {
                    case ContractWarrantyStartTrigger.FinalAcceptance: return "من الاستلام النهائي";
                    case ContractWarrantyStartTrigger.Signing:         return "من التوقيع";
                    case ContractWarrantyStartTrigger.Handover:        return "من التسليم";
                }
            }
            return "—";
        }

        /// <summary>
        /// Treats the enum as bit flags. Each of the six known bits adds its label in a fixed
        /// order, and the labels are joined with an Arabic comma and a space. For Scope | Price the
        /// result is the scope label, then the separator, then the price label. None gives a dash,
        /// while a value holding only bits outside these six gives an empty string.
        /// </summary>
        public static string KindFlagsName(ContractAmendmentKind kind)
        {
            if (kind == ContractAmendmentKind.None)
                return "—";

            var parts = new List<string>();
            if ((kind & ContractAmendmentKind.Scope)                != 0) parts.Add("نطاق العمل");
            if ((kind & ContractAmendmentKind.Price)                != 0) parts.Add("السعر");
            if ((kind & ContractAmendmentKind.Extension)            != 0) parts.Add("المدّة");
            if ((kind & ContractAmendmentKind.Reschedule)           != 0) parts.Add("الجدول");
            if ((kind & ContractAmendmentKind.VariableConsideration) != 0) parts.Add("مقابل متغيّر");
            if ((kind & ContractAmendmentKind.TerminationSettlement) != 0) parts.Add("تسوية إنهاء");
            return string.Join("، ", parts);
        }

        /// <summary>
        /// N2 with the invariant culture gives a comma thousands separator and exactly two
        /// decimals, so 1234.5 becomes 1,234.50.
        /// </summary>
        public static string Money(decimal value)
            => value.ToString("N2", CultureInfo.InvariantCulture);

        /// <summary>
        /// The custom pattern with the invariant culture keeps the Gregorian calendar and slash
        /// separators whatever the thread culture is. The time of day is dropped, and null becomes
        /// a dash.
        /// </summary>
        public static string Date(DateTime? value)
            => value.HasValue ? value.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) : "—";
    }

    /// <summary>
    /// Because it derives from InvalidOperationException, handlers that catch that base type also
    /// catch this one.
    /// </summary>
    public sealed class ContractRuleException : InvalidOperationException
    {
        public ContractRuleException(string message) : base(message) { }
    }
}
