/*
 * Groups name constants into nested static classes, each outer class holding an inner class of
 * column, parameter or query names. Every member is a const string set through nameof, so its
 * value always matches its identifier and follows any rename made with a refactoring tool. Two
 * outer classes each nest a class called ReceivingSqlNames, and they stay distinct because each is
 * reached through its own outer class. Nothing here holds state, so the constants can be read in
 * any order.
 */
namespace App.Transfers.Views
{
    // Name holders read by TransferReportHelpers: column names, parameter names, labels and the
    // store-transfer query catalog. Their texts are not part of the source; as with the hidden-string
    // classes, each member holds its own name, so a query built from the catalog fails at run time.
    internal static class DaqiqTexts
    {
        /// <summary>
        /// DaqiqSqlNames.Name and MainSqlNames.Name are separate constants that share the value
        /// "Name". A reference must be qualified by its outer class to say which one it means.
        /// </summary>
        internal static class DaqiqSqlNames
        {
            public const string DestStoreName = nameof(DestStoreName);
            public const string FinancialYearCode = nameof(FinancialYearCode);
            public const string FiscalStatus = nameof(FiscalStatus);
            public const string FiscalYearID = nameof(FiscalYearID);
            public const string Id = nameof(Id);
            public const string InsDateTime = nameof(InsDateTime);
            public const string InsRef = nameof(InsRef);
            public const string IsFiscalYearClosed = nameof(IsFiscalYearClosed);
            public const string Name = nameof(Name);
            public const string SourceStoreName = nameof(SourceStoreName);
            public const string StockMovementHeaderID = nameof(StockMovementHeaderID);
            public const string StoreTransferDate = nameof(StoreTransferDate);
            public const string StoreTransferHeader = nameof(StoreTransferHeader);
            public const string StoreTransferNo = nameof(StoreTransferNo);
            public const string StoreTransferStatus = nameof(StoreTransferStatus);
            public const string StoreTransferStatusName = nameof(StoreTransferStatusName);
            public const string StoreTransferType = nameof(StoreTransferType);
            public const string StoreTransferTypeOne = nameof(StoreTransferTypeOne);
        }
        /// <summary>
        /// The Text_ members sit directly on DaqiqTexts, not in DaqiqSqlNames. Their nameof values
        /// keep the Text_ prefix, so Text_True holds "Text_True" and not a word such as true.
        /// </summary>
        public const string Text_AccountingTransferOnly = nameof(Text_AccountingTransferOnly);
        public const string Text_FiscalYearClosing = nameof(Text_FiscalYearClosing);
        public const string Text_FiscalYearOpened = nameof(Text_FiscalYearOpened);
        public const string Text_NotKnown = nameof(Text_NotKnown);
        public const string Text_OutgoingStockOnly = nameof(Text_OutgoingStockOnly);
        public const string Text_ReceivedStockOnly = nameof(Text_ReceivedStockOnly);
        public const string Text_TransferTypeDamaged = nameof(Text_TransferTypeDamaged);
        public const string Text_TransferTypeIn = nameof(Text_TransferTypeIn);
        public const string Text_TransferTypeOut = nameof(Text_TransferTypeOut);
        public const string Text_True = nameof(Text_True);
        public const string Text_X = nameof(Text_X);
    }
    internal static class ExpenseTransactionTexts
    {
        internal static class ExpenseSqlNames
        {
            public const string TotalCost = nameof(TotalCost);
        }
    }
    internal static class MainTexts
    {
        internal static class MainSqlNames
        {
            public const string Barcode = nameof(Barcode);
            public const string Code = nameof(Code);
            public const string Cost = nameof(Cost);
            public const string FullName = nameof(FullName);
            public const string Name = nameof(Name);
            public const string Qty = nameof(Qty);
            public const string RemarksAr = nameof(RemarksAr);
            public const string TotalQuantity = nameof(TotalQuantity);
            public const string Unit = nameof(Unit);
            public const string UserId = nameof(UserId);
        }
    }
    internal static class MovementDetailTexts
    {
        internal static class MovementDetailParameters
        {
            /// <summary>
            /// This parameter name and DaqiqSqlNames.StockMovementHeaderID are separate constants
            /// with the same value, "StockMovementHeaderID".
            /// </summary>
            public const string StockMovementHeaderID = nameof(StockMovementHeaderID);
        }
    }
    internal static class RalveDorery
    {
        /// <summary>
        /// Holds six catalog entries, and each value is the entry's own name, so ComboUsersSelect
        /// holds "ComboUsersSelect".
        /// </summary>
        internal static class StoreTransfer
        {
            public const string ComboFinancialYearsSelect = nameof(ComboFinancialYearsSelect);
            public const string ComboUsersSelect = nameof(ComboUsersSelect);
            public const string LinesReceivedSelectHead = nameof(LinesReceivedSelectHead);
            public const string LinesSelectFrom = nameof(LinesSelectFrom);
            public const string LinesSelectHead = nameof(LinesSelectHead);
            public const string MeasureSchema = nameof(MeasureSchema);
        }
    }
    internal static class ReceivingHeaderNotesTexts
    {
        /// <summary>
        /// This has the same inner class name as the one in ReceivingLineTexts, but the two are
        /// distinct types, so LineNotes can't be reached through
        /// ReceivingLineTexts.ReceivingSqlNames.
        /// </summary>
        internal static class ReceivingSqlNames
        {
            public const string LineNotes = nameof(LineNotes);
        }
    }
    internal static class ReceivingLineTexts
    {
        /// <summary>
        /// TransferQty, ToUnitName and LineTotalCost live only here, not in the ReceivingSqlNames
        /// of ReceivingHeaderNotesTexts.
        /// </summary>
        internal static class ReceivingSqlNames
        {
            public const string LineTotalCost = nameof(LineTotalCost);
            public const string ToUnitName = nameof(ToUnitName);
            public const string TransferQty = nameof(TransferQty);
        }
    }
    internal static class RegistrationHeaderTexts
    {
        internal static class RegistrationFormsSqlNames
        {
            public const string RegistrationForm = nameof(RegistrationForm);
        }
    }
}
