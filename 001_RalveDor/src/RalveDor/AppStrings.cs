/*
 * Exposes program texts as members that each return, through nameof, the identifier of the member
 * itself. They are grouped into top-level static properties, four nested static classes and one
 * instance class reached through Current. Callers read a property or call one of the two params
 * methods, and every path returns the same fixed string for a given member without touching
 * mutable state. Unlike constants, these are properties and methods, so they cannot appear in
 * switch case labels or attribute arguments.
 */
namespace RalveDor
{
    /// <summary>
    /// Strings of the program named by their keys: each returns its own key (a member called with
    /// arguments also returns its key).
    /// </summary>
    internal static class AppStrings
    {
        /// <summary>
        /// Created once when AppStrings is first initialized and shared by every caller.
        /// CurrentStrings keeps no fields, so this instance and any other one return identical
        /// values; readonly only stops the field itself from being reassigned.
        /// </summary>
        internal static readonly CurrentStrings Current = new CurrentStrings();

        /// <summary>
        /// Each getter runs on every read, but nameof is resolved at compile time, so the same
        /// string comes back every time.
        /// </summary>
        internal static string SystemTitle => nameof(SystemTitle);

        internal static string Button_ExportExcel => nameof(Button_ExportExcel);
        internal static string Button_ExportPdf => nameof(Button_ExportPdf);
        internal static string Button_Print => nameof(Button_Print);
        /// <summary>
        /// The value contains no format items, so passing this mask to string.Format returns it
        /// unchanged whatever arguments are given.
        /// </summary>
        internal static string CostCenterStatement_PdfFileNameMask => nameof(CostCenterStatement_PdfFileNameMask);
        internal static string Error_MessageTitle_Error => nameof(Error_MessageTitle_Error);
        internal static string Error_MessageTitle_Info => nameof(Error_MessageTitle_Info);
        internal static string Error_MessageTitle_Validation => nameof(Error_MessageTitle_Validation);
        internal static string Line_AbandonQ => nameof(Line_AbandonQ);
        internal static string MainChoose => nameof(MainChoose);
        internal static string MainConnectionReconnecting => nameof(MainConnectionReconnecting);
        internal static string MainDbDisconnected => nameof(MainDbDisconnected);
        internal static string MainDbPrefix => nameof(MainDbPrefix);
        internal static string MainFiscalYearHeading => nameof(MainFiscalYearHeading);
        internal static string MainFiscalYearPrefix => nameof(MainFiscalYearPrefix);
        internal static string MainNoFiscalYears => nameof(MainNoFiscalYears);
        internal static string MainNoNotifications => nameof(MainNoNotifications);
        internal static string MainNotificationsUpdating => nameof(MainNotificationsUpdating);
        internal static string MainReady => nameof(MainReady);
        internal static string MainReadyNotConnected => nameof(MainReadyNotConnected);
        internal static string MainRefresh => nameof(MainRefresh);
        internal static string MainTimeAmSuffix => nameof(MainTimeAmSuffix);
        internal static string MainTimePmSuffix => nameof(MainTimePmSuffix);
        internal static string MainTooltipConnection => nameof(MainTooltipConnection);
        internal static string MainTooltipFiscalYear => nameof(MainTooltipFiscalYear);
        internal static string MainTooltipNotifications => nameof(MainTooltipNotifications);
        internal static string MainTooltipSyncSettings => nameof(MainTooltipSyncSettings);
        internal static string MainVersionPrefix => nameof(MainVersionPrefix);
        internal static string Print_GeneratedBySystemBrand => nameof(Print_GeneratedBySystemBrand);
        internal static string Print_PdfFileDialogFilter => nameof(Print_PdfFileDialogFilter);
        internal static string Print_SaveAsPdfTitle => nameof(Print_SaveAsPdfTitle);
        internal static string Print_TitleSuffix_Analytical => nameof(Print_TitleSuffix_Analytical);
        internal static string Print_TitleSuffix_Official => nameof(Print_TitleSuffix_Official);
        internal static string Report_ColumnCaptionSerial => nameof(Report_ColumnCaptionSerial);
        internal static string Report_CostCenterStatement_AllCentersLabel => nameof(Report_CostCenterStatement_AllCentersLabel);
        internal static string Report_PdfSavedToPathPrefix => nameof(Report_PdfSavedToPathPrefix);
        /// <summary>
        /// Returns the eleven characters SharedEmpty, so string.IsNullOrEmpty on this value is
        /// false.
        /// </summary>
        internal static string SharedEmpty => nameof(SharedEmpty);
        internal static string StatusClosed => nameof(StatusClosed);
        internal static string StatusOpen => nameof(StatusOpen);
        internal static string StfEc_LoadErr => nameof(StfEc_LoadErr);
        internal static string StfEc_NewBtn => nameof(StfEc_NewBtn);
        internal static string StfEc_NewErr => nameof(StfEc_NewErr);
        internal static string StfEc_NoCenter => nameof(StfEc_NoCenter);
        internal static string StfEc_Title => nameof(StfEc_Title);

        /// <summary>
        /// nameof yields only the simple member name, so Common.CustomerLabel returns CustomerLabel
        /// with no class prefix. A member added to any nested class under a name already used
        /// elsewhere in AppStrings would return the same string as that other member.
        /// </summary>
        internal static class Common
        {
            internal static string CustomerLabel => nameof(CustomerLabel);
            internal static string EmployeeAdvance => nameof(EmployeeAdvance);
            internal static string SupplierLabel => nameof(SupplierLabel);
            internal static string UnknownAccount => nameof(UnknownAccount);
        }

        /// <summary>
        /// These follow the same rule as the other groups, each property returning its own simple
        /// name. GroupReports and GroupReportsAndStatements are therefore different strings, and an
        /// exact comparison between them fails.
        /// </summary>
        internal static class DaqiqNav
        {
            internal static string GroupReports => nameof(GroupReports);
            internal static string GroupReportsAndStatements => nameof(GroupReportsAndStatements);
            internal static string GroupStatements => nameof(GroupStatements);
            internal static string GroupVouchers => nameof(GroupVouchers);
            internal static string GroupWorkshopMaintenance => nameof(GroupWorkshopMaintenance);
            internal static string NavAdvancedReports => nameof(NavAdvancedReports);
            internal static string NavInstallmentStatement => nameof(NavInstallmentStatement);
            internal static string NavMainReports => nameof(NavMainReports);
            internal static string NavRepresentativeStatement => nameof(NavRepresentativeStatement);
        }

        internal static class Invoices
        {
            internal static string AccountUnclassified => nameof(AccountUnclassified);
            internal static string InvoiceTypeCidsab => nameof(InvoiceTypeCidsab);
            internal static string InvoiceTypeExpense => nameof(InvoiceTypeExpense);
            internal static string InvoiceTypeOpening => nameof(InvoiceTypeOpening);
            internal static string InvoiceTypePurchase => nameof(InvoiceTypePurchase);
            internal static string InvoiceTypePurchaseReturn => nameof(InvoiceTypePurchaseReturn);
            /// <summary>
            /// A test for text starting with InvoiceTypeSale matches both this value and
            /// InvoiceTypeSaleReturn; only an exact comparison separates them.
            /// </summary>
            internal static string InvoiceTypeSale => nameof(InvoiceTypeSale);
            internal static string InvoiceTypeSaleReturn => nameof(InvoiceTypeSaleReturn);
            internal static string InvoiceTypeServiceSale => nameof(InvoiceTypeServiceSale);
            internal static string InvoiceTypeUnknown => nameof(InvoiceTypeUnknown);
            internal static string PrefixSuffixClose => nameof(PrefixSuffixClose);
            /// <summary>
            /// Whatever is passed in args is ignored and never formatted into the result, so
            /// VoucherAccountMismatch("x", 5) and VoucherAccountMismatch() both return
            /// VoucherAccountMismatch. A null args array is also accepted because args is never
            /// read.
            /// </summary>
            internal static string VoucherAccountMismatch(params object[] args) => nameof(VoucherAccountMismatch);
            internal static string VoucherEditInvoiceType => nameof(VoucherEditInvoiceType);
            internal static string VoucherSelectDifferent => nameof(VoucherSelectDifferent);
            internal static string VoucherSupplierPrefix => nameof(VoucherSupplierPrefix);
        }

        internal static class Profit
        {
            internal static string ItemProfitTitle => nameof(ItemProfitTitle);
            internal static string ReturnedProfitTitle => nameof(ReturnedProfitTitle);
            /// <summary>
            /// As with VoucherAccountMismatch, the arguments are discarded, so an invoice type
            /// passed here never appears in the returned text.
            /// </summary>
            internal static string UnsupportedInvoiceType(params object[] args) => nameof(UnsupportedInvoiceType);
        }

        /// <summary>
        /// Holds its strings as instance properties rather than static ones, so they are read
        /// through an object, for example AppStrings.Current. The class has no fields, constructor
        /// logic or state.
        /// </summary>
        internal sealed class CurrentStrings
        {
            internal string Active => nameof(Active);
            internal string Category => nameof(Category);
            internal string CheckStockLevels => nameof(CheckStockLevels);
            internal string ItemName => nameof(ItemName);
            internal string Label3 => nameof(Label3);
            internal string LowInventory => nameof(LowInventory);
            /// <summary>
            /// Each Q_ member keeps its full identifier as its value, so Q_1 and Q_10 are different
            /// strings even though Q_10 begins with Q_1. Only an exact comparison tells them apart.
            /// </summary>
            internal string Q_1 => nameof(Q_1);
            internal string Q_10 => nameof(Q_10);
            internal string Q_108 => nameof(Q_108);
            internal string Q_109 => nameof(Q_109);
            internal string Q_110 => nameof(Q_110);
            internal string Q_113 => nameof(Q_113);
            internal string Q_114 => nameof(Q_114);
            internal string Q_14 => nameof(Q_14);
            internal string Q_2 => nameof(Q_2);
            internal string Q_27 => nameof(Q_27);
            internal string Q_28 => nameof(Q_28);
            internal string Q_31 => nameof(Q_31);
            internal string Q_32 => nameof(Q_32);
            internal string Q_33 => nameof(Q_33);
            internal string Q_34 => nameof(Q_34);
            internal string Q_35 => nameof(Q_35);
            internal string Q_36 => nameof(Q_36);
            internal string Q_37 => nameof(Q_37);
            internal string Q_40 => nameof(Q_40);
            internal string Q_42 => nameof(Q_42);
            internal string Q_6 => nameof(Q_6);
            internal string Q_69 => nameof(Q_69);
            internal string Q_70 => nameof(Q_70);
            internal string Q_71 => nameof(Q_71);
            internal string Q_72 => nameof(Q_72);
            internal string Q_73 => nameof(Q_73);
            internal string Q_74 => nameof(Q_74);
            internal string Q_75 => nameof(Q_75);
            internal string Q_76 => nameof(Q_76);
            internal string Q_77 => nameof(Q_77);
            internal string Q_78 => nameof(Q_78);
            internal string Q_79 => nameof(Q_79);
            internal string Q_8 => nameof(Q_8);
            internal string Q_80 => nameof(Q_80);
            internal string Q_81 => nameof(Q_81);
            internal string Q_9 => nameof(Q_9);
            internal string QuantityPicker_14 => nameof(QuantityPicker_14);
            internal string StorePlural => nameof(StorePlural);
            /// <summary>
            /// nameof(Type) binds to this property and returns the four-character string Type.
            /// </summary>
            internal string Type => nameof(Type);
        }
    }
}
