using System.Configuration;

namespace App
{
    /// <summary>
    /// Session and user settings. DbPath is kept by AppSettingsStore (the connection settings), so both
    /// classes read and write the same value.
    /// </summary>
    internal sealed class AppSettings2 : ApplicationSettingsBase
    {
        private static AppSettings2 defaultInstance = (AppSettings2)Synchronized(new AppSettings2());

        public static AppSettings2 Default
        {
            get
            {
                return defaultInstance;
            }
        }

        public string DbPath
        {
            get { return AppSettingsStore.Default.DbPath; }
            set { AppSettingsStore.Default.DbPath = value; }
        }

        /// <summary>Text for a key; the key stands for its own text.</summary>
        public string GetText(string key)
        {
            return key;
        }

        [UserScopedSetting, DefaultSettingValue("0")] public int CurrentUserID { get { return (int)this[nameof(CurrentUserID)]; } set { this[nameof(CurrentUserID)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public sbyte ErrType { get { return (sbyte)this[nameof(ErrType)]; } set { this[nameof(ErrType)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool IsNew { get { return (bool)this[nameof(IsNew)]; } set { this[nameof(IsNew)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public int CurrentCostCenterID { get { return (int)this[nameof(CurrentCostCenterID)]; } set { this[nameof(CurrentCostCenterID)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public int ActiveFiscalYearID { get { return (int)this[nameof(ActiveFiscalYearID)]; } set { this[nameof(ActiveFiscalYearID)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public int AccCashBoxID { get { return (int)this[nameof(AccCashBoxID)]; } set { this[nameof(AccCashBoxID)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public int CompanyID { get { return (int)this[nameof(CompanyID)]; } set { this[nameof(CompanyID)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string ComName { get { return (string)this[nameof(ComName)]; } set { this[nameof(ComName)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string ComEnglishName { get { return (string)this[nameof(ComEnglishName)]; } set { this[nameof(ComEnglishName)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string ComActivity { get { return (string)this[nameof(ComActivity)]; } set { this[nameof(ComActivity)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string ComAddress { get { return (string)this[nameof(ComAddress)]; } set { this[nameof(ComAddress)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string ComPhone { get { return (string)this[nameof(ComPhone)]; } set { this[nameof(ComPhone)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string ComPhone1 { get { return (string)this[nameof(ComPhone1)]; } set { this[nameof(ComPhone1)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string CurrName { get { return (string)this[nameof(CurrName)]; } set { this[nameof(CurrName)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string LoginLastUserName { get { return (string)this[nameof(LoginLastUserName)]; } set { this[nameof(LoginLastUserName)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string CurrUserName { get { return (string)this[nameof(CurrUserName)]; } set { this[nameof(CurrUserName)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string CurrUserFullName { get { return (string)this[nameof(CurrUserFullName)]; } set { this[nameof(CurrUserFullName)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string DeviceName { get { return (string)this[nameof(DeviceName)]; } set { this[nameof(DeviceName)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string MacAddress { get { return (string)this[nameof(MacAddress)]; } set { this[nameof(MacAddress)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string IdentifyingNumber { get { return (string)this[nameof(IdentifyingNumber)]; } set { this[nameof(IdentifyingNumber)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string InvoicePrintTemplate { get { return (string)this[nameof(InvoicePrintTemplate)]; } set { this[nameof(InvoicePrintTemplate)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string PosSelectedPrintTemplate { get { return (string)this[nameof(PosSelectedPrintTemplate)]; } set { this[nameof(PosSelectedPrintTemplate)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string PosPrinterNamePath { get { return (string)this[nameof(PosPrinterNamePath)]; } set { this[nameof(PosPrinterNamePath)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string DefultMsgTarheeb { get { return (string)this[nameof(DefultMsgTarheeb)]; } set { this[nameof(DefultMsgTarheeb)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string UiSkinName { get { return (string)this[nameof(UiSkinName)]; } set { this[nameof(UiSkinName)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string UiPalette { get { return (string)this[nameof(UiPalette)]; } set { this[nameof(UiPalette)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string QuickActions { get { return (string)this[nameof(QuickActions)]; } set { this[nameof(QuickActions)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public int BackdateDays { get { return (int)this[nameof(BackdateDays)]; } set { this[nameof(BackdateDays)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public int EditLockMinutes { get { return (int)this[nameof(EditLockMinutes)]; } set { this[nameof(EditLockMinutes)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public double MaxPriceChange { get { return (double)this[nameof(MaxPriceChange)]; } set { this[nameof(MaxPriceChange)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public double MaxLineDiscount { get { return (double)this[nameof(MaxLineDiscount)]; } set { this[nameof(MaxLineDiscount)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public double MaxInvoiceDiscount { get { return (double)this[nameof(MaxInvoiceDiscount)]; } set { this[nameof(MaxInvoiceDiscount)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public double MaxGift { get { return (double)this[nameof(MaxGift)]; } set { this[nameof(MaxGift)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public double MaxExpenses { get { return (double)this[nameof(MaxExpenses)]; } set { this[nameof(MaxExpenses)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public decimal PercentSale1 { get { return (decimal)this[nameof(PercentSale1)]; } set { this[nameof(PercentSale1)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public decimal PercentSale2 { get { return (decimal)this[nameof(PercentSale2)]; } set { this[nameof(PercentSale2)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public decimal PercentSale3 { get { return (decimal)this[nameof(PercentSale3)]; } set { this[nameof(PercentSale3)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public decimal PercentSale4 { get { return (decimal)this[nameof(PercentSale4)]; } set { this[nameof(PercentSale4)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool ShowPrevBalanceInInvoice { get { return (bool)this[nameof(ShowPrevBalanceInInvoice)]; } set { this[nameof(ShowPrevBalanceInInvoice)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool MasterShowPreview { get { return (bool)this[nameof(MasterShowPreview)]; } set { this[nameof(MasterShowPreview)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvPrintChecked { get { return (bool)this[nameof(InvPrintChecked)]; } set { this[nameof(InvPrintChecked)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvShareWhatsAppChecked { get { return (bool)this[nameof(InvShareWhatsAppChecked)]; } set { this[nameof(InvShareWhatsAppChecked)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvAutoDeleteDraftIfExists { get { return (bool)this[nameof(InvAutoDeleteDraftIfExists)]; } set { this[nameof(InvAutoDeleteDraftIfExists)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvRestoreDraftSilently { get { return (bool)this[nameof(InvRestoreDraftSilently)]; } set { this[nameof(InvRestoreDraftSilently)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvQuickCashChecked { get { return (bool)this[nameof(InvQuickCashChecked)]; } set { this[nameof(InvQuickCashChecked)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvPickerShowAllUnits { get { return (bool)this[nameof(InvPickerShowAllUnits)]; } set { this[nameof(InvPickerShowAllUnits)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string ViewPOS { get { return (string)this[nameof(ViewPOS)]; } set { this[nameof(ViewPOS)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvFocusQtyAfterItem { get { return (bool)this[nameof(InvFocusQtyAfterItem)]; } set { this[nameof(InvFocusQtyAfterItem)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public int InvFocusAfterSaveTarget { get { return (int)this[nameof(InvFocusAfterSaveTarget)]; } set { this[nameof(InvFocusAfterSaveTarget)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvClearAccountAfterSave { get { return (bool)this[nameof(InvClearAccountAfterSave)]; } set { this[nameof(InvClearAccountAfterSave)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvBackToItemAfterQty { get { return (bool)this[nameof(InvBackToItemAfterQty)]; } set { this[nameof(InvBackToItemAfterQty)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvoiceFastCashEntry { get { return (bool)this[nameof(InvoiceFastCashEntry)]; } set { this[nameof(InvoiceFastCashEntry)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvoiceRequireIndividualApproval { get { return (bool)this[nameof(InvoiceRequireIndividualApproval)]; } set { this[nameof(InvoiceRequireIndividualApproval)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvoiceEnableConfirmTotalDialog { get { return (bool)this[nameof(InvoiceEnableConfirmTotalDialog)]; } set { this[nameof(InvoiceEnableConfirmTotalDialog)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvoiceRequireReturnReason { get { return (bool)this[nameof(InvoiceRequireReturnReason)]; } set { this[nameof(InvoiceRequireReturnReason)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public int InvoiceFastCashReceivedMode { get { return (int)this[nameof(InvoiceFastCashReceivedMode)]; } set { this[nameof(InvoiceFastCashReceivedMode)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvoiceConfirmRowDeletion { get { return (bool)this[nameof(InvoiceConfirmRowDeletion)]; } set { this[nameof(InvoiceConfirmRowDeletion)] = value; } }
        [UserScopedSetting, DefaultSettingValue("1")] public decimal InvoiceStepQuantity { get { return (decimal)this[nameof(InvoiceStepQuantity)]; } set { this[nameof(InvoiceStepQuantity)] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")] public int InvoicePaymentQueryScope { get { return (int)this[nameof(InvoicePaymentQueryScope)]; } set { this[nameof(InvoicePaymentQueryScope)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvoiceAamlyEntryMode { get { return (bool)this[nameof(InvoiceAamlyEntryMode)]; } set { this[nameof(InvoiceAamlyEntryMode)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvoiceEnterFromNextRow { get { return (bool)this[nameof(InvoiceEnterFromNextRow)]; } set { this[nameof(InvoiceEnterFromNextRow)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvoiceShowQuickCashPanel { get { return (bool)this[nameof(InvoiceShowQuickCashPanel)]; } set { this[nameof(InvoiceShowQuickCashPanel)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvoiceKeepItemRowSelected { get { return (bool)this[nameof(InvoiceKeepItemRowSelected)]; } set { this[nameof(InvoiceKeepItemRowSelected)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvoiceReconfirmCalculationAfterEdit { get { return (bool)this[nameof(InvoiceReconfirmCalculationAfterEdit)]; } set { this[nameof(InvoiceReconfirmCalculationAfterEdit)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string InvoiceBuyer { get { return (string)this[nameof(InvoiceBuyer)]; } set { this[nameof(InvoiceBuyer)] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")] public bool InvoicePosCustomerPanelOpen { get { return (bool)this[nameof(InvoicePosCustomerPanelOpen)]; } set { this[nameof(InvoicePosCustomerPanelOpen)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string InvoicePosCustomerName { get { return (string)this[nameof(InvoicePosCustomerName)]; } set { this[nameof(InvoicePosCustomerName)] = value; } }

        [UserScopedSetting, DefaultSettingValue("")] public string C1 { get { return (string)this[nameof(C1)]; } set { this[nameof(C1)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C2 { get { return (string)this[nameof(C2)]; } set { this[nameof(C2)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C3 { get { return (string)this[nameof(C3)]; } set { this[nameof(C3)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C4 { get { return (string)this[nameof(C4)]; } set { this[nameof(C4)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C6 { get { return (string)this[nameof(C6)]; } set { this[nameof(C6)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C7 { get { return (string)this[nameof(C7)]; } set { this[nameof(C7)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C8 { get { return (string)this[nameof(C8)]; } set { this[nameof(C8)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C9_p { get { return (string)this[nameof(C9_p)]; } set { this[nameof(C9_p)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C10 { get { return (string)this[nameof(C10)]; } set { this[nameof(C10)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C10_p { get { return (string)this[nameof(C10_p)]; } set { this[nameof(C10_p)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C11_p { get { return (string)this[nameof(C11_p)]; } set { this[nameof(C11_p)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C12_p { get { return (string)this[nameof(C12_p)]; } set { this[nameof(C12_p)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C13_p { get { return (string)this[nameof(C13_p)]; } set { this[nameof(C13_p)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C14_p { get { return (string)this[nameof(C14_p)]; } set { this[nameof(C14_p)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C15_p { get { return (string)this[nameof(C15_p)]; } set { this[nameof(C15_p)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string C33_p { get { return (string)this[nameof(C33_p)]; } set { this[nameof(C33_p)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string PrintProfilesJson { get { return (string)this[nameof(PrintProfilesJson)]; } set { this[nameof(PrintProfilesJson)] = value; } }
        [UserScopedSetting, DefaultSettingValue("")] public string PrintConnectionJson { get { return (string)this[nameof(PrintConnectionJson)]; } set { this[nameof(PrintConnectionJson)] = value; } }

        /// <summary>Form key of the costing-policy screen in the permission catalogue.</summary>
        public const string FrmSystemCostingPolicy = "FrmSystemCostingPolicy";

        /// <summary>Names of the invoice print fields and of the extended properties of the invoice table.</summary>
        internal static class InvoiceFieldKeys
        {
            public const string Expenses = "Expenses";
            public const string ExpensesBearerId = "ExpensesBearerId";
            public const string ExpensesValue = "ExpensesValue";
            public const string FhExpenses = "FhExpenses";
            public const string Fhexpenses = "Fhexpenses";
            public const string LabelAccAddrees = "LabelAccAddrees";
            public const string LabelAccName = "LabelAccName";
            public const string LabelAccPhone = "LabelAccPhone";
            public const string LabelAddition = "LabelAddition";
            public const string LabelExchangeRate = "LabelExchangeRate";
            public const string LabelExpensec = "LabelExpensec";
            public const string LabelExpenses = "LabelExpenses";
            public const string LabelFhNote = "LabelFhNote";
            public const string LabelFhPayType = "LabelFhPayType";
            public const string LabelFhType = "LabelFhType";
            public const string LabelMotabaqy = "LabelMotabaqy";
            public const string LabelNetTotalBase = "LabelNetTotalBase";
            public const string LabelNote = "LabelNote";
            public const string LabelNumberInword = "LabelNumberInword";
            public const string LabelRemainingBase = "LabelRemainingBase";
            public const string LabelTotalInWords = "LabelTotalInWords";
            public const string LabelTotalQty = "LabelTotalQty";
            public const string LabelZabonName = "LabelZabonName";
        }
    }
}
