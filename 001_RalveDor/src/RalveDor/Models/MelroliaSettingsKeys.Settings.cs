/*
 * Maps the names used by installment, reminder, restaurant and module settings to stored setting
 * keys. Most of them alias DaqiqSettingKeys constants and the rest are dotted literals. An alias
 * is the same constant string, so code going through either name reaches the same stored value.
 */
namespace RalveDor.Models
{
    /// <summary>
    /// Keys the settings screen (SystemSettingsWpfSurface), the installment reminder and the module
    /// gates read and write. Where DaqiqSettingKeys already names the row, the key is that same row;
    /// the others are written from their callers in DaqiqSettingKeys' style.
    /// </summary>
    public static partial class MelroliaSettingsKeys
    {
        /// <summary>
        /// Each alias takes the DaqiqSettingKeys value at compile time. Renaming a member here
        /// changes only the name, while changing the DaqiqSettingKeys value moves both names
        /// together.
        /// </summary>
        public const string InstallmentDefaultMonths = DaqiqSettingKeys.InstallmentsDefaultMonths;
        public const string InstallmentMinInstallmentAmount = DaqiqSettingKeys.InstallmentsMinInstallmentBC;
        public const string InstallmentDefaultInterestProfile = DaqiqSettingKeys.InstallmentsDefaultInterestProfileID;
        public const string InstallmentInterestMode = DaqiqSettingKeys.InstallmentsInterestRecognition;
        public const string InstallmentReminderDaysBefore = DaqiqSettingKeys.InstallmentsReminderDaysBefore;
        public const string InstallmentReminderDaysAfter = DaqiqSettingKeys.InstallmentsReminderDaysAfter;
        public const string InstallmentReminderRepeatDays = DaqiqSettingKeys.InstallmentsReminderRepeatDays;
        /// <summary>
        /// The reminder message template is stored under the InstallmentsWhatsAppTemplate key, so
        /// it shares its value with anything that reads that key.
        /// </summary>
        public const string InstallmentReminderMessageTemplate = DaqiqSettingKeys.InstallmentsWhatsAppTemplate;
        public const string InstallmentReminderDailyTime = DaqiqSettingKeys.InstallmentsReminderDailyTime;
        /// <summary>The time InstallmentReminderService falls back to when none is stored.</summary>
        public const string InstallmentReminderDailyTimeDefault = "10:00";
        /// <summary>
        /// These Customer* names repeat keys already named above. For example,
        /// CustomerRemindDaysBefore equals InstallmentReminderDaysBefore, and the same holds for
        /// DaysAfter, RepeatDays and DailyTime, so saving under either name changes what the other
        /// reads.
        /// </summary>
        public const string CustomerRemindDaysBefore = DaqiqSettingKeys.InstallmentsReminderDaysBefore;
        public const string CustomerRemindDaysAfter = DaqiqSettingKeys.InstallmentsReminderDaysAfter;
        public const string CustomerRemindRepeatDays = DaqiqSettingKeys.InstallmentsReminderRepeatDays;
        public const string CustomerReminderAutoEnabled = DaqiqSettingKeys.InstallmentsReminderAutoEnabled;
        public const string CustomerReminderDailyTime = DaqiqSettingKeys.InstallmentsReminderDailyTime;
        public const string CustomerReminderRunOnStartup = DaqiqSettingKeys.InstallmentsReminderRunOnStartup;
        /// <summary>
        /// The literal keys follow an Area.Name dotted pattern. Editing a literal points reads and
        /// writes at a different key, and values saved under the old text are no longer found.
        /// </summary>
        public const string InstallmentAutoCashOnDelivery = "Installments.AutoCashOnDelivery";
        public const string InstallmentNewInvoiceFollowsNow = "Installments.NewInvoiceFollowsNow";
        public const string InstallmentCustomerHighOverdueBalanceBlock = "Installments.CustomerHighOverdueBalanceBlock";
        public const string InstallmentReminderStopWhenSettled = "Installments.ReminderStopWhenSettled";

        public const string TableSalesEnabled = "Restaurant.TableSales.Enabled";
        public const string DeliverySalesEnabled = "Restaurant.DeliverySales.Enabled";
        /// <summary>
        /// These names alias the restaurant-wide service charge keys, which include takeaway and
        /// delivery percentages, so they are not limited to table orders.
        /// </summary>
        public const string TableSalesServiceChargeEnabled = DaqiqSettingKeys.RestaurantServiceChargeEnabled;
        public const string TableSalesServiceChargeDineInPercent = DaqiqSettingKeys.RestaurantServiceChargeDineInPercent;
        public const string TableSalesServiceChargeTakeawayPercent = DaqiqSettingKeys.RestaurantServiceChargeTakeawayPercent;
        public const string TableSalesServiceChargeDeliveryPercent = DaqiqSettingKeys.RestaurantServiceChargeDeliveryPercent;
        public const string TableSalesServiceChargeTaxable = DaqiqSettingKeys.RestaurantServiceChargeIsTaxable;
        public const string TableSalesServiceChargeEntityRevenue = DaqiqSettingKeys.RestaurantServiceChargeIsEntityRevenue;

        /// <summary>
        /// The module gates are the same keys as DaqiqSettingKeys.ContractsEnabled and
        /// MeasureEnabled.
        /// </summary>
        public const string ContractsModuleEnabled = DaqiqSettingKeys.ContractsEnabled;
        public const string MeasureModuleUiEnabled = DaqiqSettingKeys.MeasureEnabled;
        public const string BusinessTypeServices = "Business.Type.Services";
        public const string EnableIntegratedOperations = "Business.IntegratedOperations";
        public const string SilentPrintEnabled = "Invoice.Print.SilentPrint";
        public const string SalesInvoiceBranchBankIbanEnabled = "Invoice.Print.BranchBankIban";
    }
}
