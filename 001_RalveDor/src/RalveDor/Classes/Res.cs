/*
 * Each constant's value is its own identifier, produced by nameof, so renaming a member changes
 * its value with it. All member names in the class differ, so all values differ. Being
 * compile-time constants, the values are copied into calling code when that code is built, so a
 * change here reaches a caller only once the caller is rebuilt.
 */
namespace RalveDor.Classes
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class Res
    {
        public const string DocBankReceipt = nameof(DocBankReceipt);
        public const string IPPrevInterestMisplacedFields = nameof(IPPrevInterestMisplacedFields);
        public const string LoanRegularInstallments = nameof(LoanRegularInstallments);
        /// <summary>
        /// Every value from here through the Sales entry keeps its whole prefixed identifier. For
        /// example, Melrolia_DailyRegister_Kind_Sales equals "Melrolia_DailyRegister_Kind_Sales",
        /// not "Sales". Code that compares these values or strips the shared prefix must work on
        /// the full string.
        /// </summary>
        public const string Melrolia_DailyRegister_Kind_Adjustment = nameof(Melrolia_DailyRegister_Kind_Adjustment);
        public const string Melrolia_DailyRegister_Kind_BankPayment = nameof(Melrolia_DailyRegister_Kind_BankPayment);
        public const string Melrolia_DailyRegister_Kind_BankReceipt = nameof(Melrolia_DailyRegister_Kind_BankReceipt);
        public const string Melrolia_DailyRegister_Kind_BankTransfer = nameof(Melrolia_DailyRegister_Kind_BankTransfer);
        public const string Melrolia_DailyRegister_Kind_CashPayment = nameof(Melrolia_DailyRegister_Kind_CashPayment);
        public const string Melrolia_DailyRegister_Kind_CashReceipt = nameof(Melrolia_DailyRegister_Kind_CashReceipt);
        public const string Melrolia_DailyRegister_Kind_Credit = nameof(Melrolia_DailyRegister_Kind_Credit);
        public const string Melrolia_DailyRegister_Kind_Debit = nameof(Melrolia_DailyRegister_Kind_Debit);
        public const string Melrolia_DailyRegister_Kind_Opening = nameof(Melrolia_DailyRegister_Kind_Opening);
        public const string Melrolia_DailyRegister_Kind_OpeningBank = nameof(Melrolia_DailyRegister_Kind_OpeningBank);
        public const string Melrolia_DailyRegister_Kind_OpeningCash = nameof(Melrolia_DailyRegister_Kind_OpeningCash);
        public const string Melrolia_DailyRegister_Kind_OpeningCustomers = nameof(Melrolia_DailyRegister_Kind_OpeningCustomers);
        public const string Melrolia_DailyRegister_Kind_OpeningInventory = nameof(Melrolia_DailyRegister_Kind_OpeningInventory);
        public const string Melrolia_DailyRegister_Kind_OpeningSuppliers = nameof(Melrolia_DailyRegister_Kind_OpeningSuppliers);
        public const string Melrolia_DailyRegister_Kind_Purchase = nameof(Melrolia_DailyRegister_Kind_Purchase);
        public const string Melrolia_DailyRegister_Kind_Return = nameof(Melrolia_DailyRegister_Kind_Return);
        public const string Melrolia_DailyRegister_Kind_Sales = nameof(Melrolia_DailyRegister_Kind_Sales);
        public const string ProjectCalcLblZero = nameof(ProjectCalcLblZero);
        public const string Sales_Lbl_LossAmount = nameof(Sales_Lbl_LossAmount);
        public const string TreasuryBankDebit = nameof(TreasuryBankDebit);
        public const string TreasuryToAccPayable = nameof(TreasuryToAccPayable);
        /// <summary>
        /// nameof keeps the identifier's case, so this value is the lowercase "bizincome". An
        /// ordinal, case-sensitive comparison with "BizIncome" would not match it.
        /// </summary>
        public const string bizincome = nameof(bizincome);
    }
}
