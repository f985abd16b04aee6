using System.Data;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro
    {
        // Name holders the screen reads: template codes, schema and column names, labels and keys.
        // Their texts are not part of the source: as with the hidden-string classes each member
        // holds its own name, except where the screen's own code shows the value (the aliases of
        // the settled-debit query, the cache groups that DaqiqLookupCacheService uses, empty and
        // zero values).

        // Field names of the lines grid, as the grid's columns are added (FrmInvoicePro.GridSetup.cs).
        private static string colQty => Localization2.UiStrings.QuantityField();
        private static string colPrice => Localization2.UiStrings.PriceField();
        private static string colDiscount => Localization2.UiStrings.DiscountField();
        private static string colDiscountPercent => Messages.MessageTexts.DiscountPercentField;
        private static string colItemName => Localization2.UiStrings.ItemNameField();
        private static string colUnitName => Localization2.UiStrings.UnitNameField();
        private static string colDiscountIsManual => Invoice_DB.colIsManualLineDisc;

        /// <summary>The form key the load path logs and scopes cost centers by.</summary>
        private string FormID => nameof(FrmInvoicePro);

        /// <summary>
        /// Load outcome codes of RunLoadInvoiceWork: 0 loaded, 1 no connection, 2 exception, 3 no
        /// header row, 4 no lines; the last two are the not-found cases.
        /// </summary>
        private static class LoadInvErrorType
        {
            public const int None = 0;
            public const int InvoiceNotFoundByNumber = 3;
            public const int InvoiceNotFoundBySearch = 4;
            public const int NoPermission = 5;
            public const int EmptyInvoiceNumber = 6;
        }

        // Column names of the currency, price-tier and purchase-line tables, each named as the
        // member says (as in InvoiceLineColumnNames.cs).
        private const string ColInvoiceItemID = "InvoiceItemID";

        private static class CurrencyCols
        {
            public const string CurrID = "CurrID";
            public const string CurrName = "CurrName";
            public const string CurrDolarName = "CurrDolarName";
            public const string Currency_English = "Currency_English";
        }

        private static class Constantres
        {
            public const string col_SP1 = "SP1";
            public const string col_SP2 = "SP2";
            public const string col_SP3 = "SP3";
            public const string col_SP4 = "SP4";
        }

        private static class Acc_PurchaseInvoicesDetailsFields
        {
            public const string ItemId = "ItemId";
            public const string LineQtyBase = "LineQtyBase";
        }

        // SQL catalog of the shift and origin-invoice reads, its parameters, and the shift link
        // statements: the SQL text is not part of the source, so each holds its own name.
        private static class Inv5
        {
            public const string S06 = nameof(S06);
            public const string S07 = nameof(S07);
            public const string S08 = nameof(S08);
        }

        private static class VamkoSalesPageContract
        {
            public const string ParamCash = "@" + nameof(ParamCash);
            public const string ParamInvoiceId = "@" + nameof(ParamInvoiceId);
        }

        private static class MelroliaSalesSyncSql
        {
            public const string SyncShiftInvoiceLinksAfterSave = nameof(SyncShiftInvoiceLinksAfterSave);
            public const string UpdateInvoiceShiftLink = nameof(UpdateInvoiceShiftLink);
        }

        /// <summary>Field names of the optional grid columns.</summary>
        private static class C
        {
            public const string DiscountValue = nameof(DiscountValue);
            public const string GiftQuantity = nameof(GiftQuantity);
            public const string UnitSalePrice = nameof(UnitSalePrice);
        }

        private static class StandardInvoiceLanguages
        {
            internal static class Codes
            {
                public const string Arabic = nameof(Arabic);
                public const string English = nameof(English);
                public const string Farsi = nameof(Farsi);
            }
        }

        private static class PosShiftInvoiceUi
        {
            public const string LabelClosed = nameof(LabelClosed);
            public const string LabelOpenFormat = nameof(LabelOpenFormat);
        }

        // Item tables the line editors pick from: the full lookups and the current item's rows.
        private DataTable _allItemsTable, _allItemUnitsTable, _allItemBatchesTable, _allItemBarcodesTable;
        private DataTable _itemUnitsTable, _itemBatchesTable, _itemBarcodesTable;

        // Account panel buttons whose captions follow the chosen account.
        private DevExpress.XtraEditors.SimpleButton btnOpenAccountStatement = new DevExpress.XtraEditors.SimpleButton();
        private DevExpress.XtraEditors.SimpleButton btnNewRefundInvoice = new DevExpress.XtraEditors.SimpleButton();

        // Line columns the return and composition checks read, joined to the line column holders
        // where one names the same column.
        private const string ColStoreID = ClsFactory.FNStoreID;
        private const string ColCompositionType = PosColumns.CompositionType;
        private const string ColLineKind = PosColumns.LineKind;
        private const string ColBatchNumber = Invoice_DB.colBatchNo;
        private const string ColIsBundlePack = "IsBundlePack";
        private const string ColIsRecipePack = "IsRecipePack";
        private const string ColTracksExpiry = "TracksExpiry";
        private const string ColunmnInvQty = Invoice_DB.colQty;
        private const string ColunmnInvItemClass2 = "ItemClass2";

        // Number patterns and separators of the measure cells; the separators are hidden texts.
        private const string F3Format = "F3";
        private const string MeasureMulSep = nameof(MeasureMulSep);
        private const string PercentSymbolWithSpace = nameof(PercentSymbolWithSpace);

        private static class AppKeys
        {
            public const string frmInvoicePro = nameof(FrmInvoicePro);
        }

        /// <summary>Values of the single cash-drawer split (kind "Cash" as the screen writes it).</summary>
        private static class DaqiqInvoicePaymentStatusDictionary
        {
            public const string Cash = "Cash";
        }

        private static class PosInvoiceSalePageContract
        {
            public const string MethodKindCash = "Cash";
        }

        private static class DaqiqInvoicePaymentSettlementStatus
        {
            public const string Paid = nameof(Paid);
        }

        // Setting key, grid columns, number format and message of the screen; the key, columns
        // and message are hidden texts, so each holds its own name.
        private static class KeysMelroliaErrors
        {
            public const string ReturnInvoiceRequiresOriginInvoice = nameof(ReturnInvoiceRequiresOriginInvoice);
        }

        private static class ReportGridCols
        {
            public const string IsSpecialPrice = nameof(IsSpecialPrice);
            public const string UnitPrice = nameof(UnitPrice);
        }

        private static class ProjectStyling
        {
            public const string QtyFormat = RalveDor.AppForms.WpfNative.DaqiqFormats.Quantity;
        }

        private static class MessageUiHelper
        {
            public const string FriendlyDataLoadErrorText = nameof(FriendlyDataLoadErrorText);
        }

        /// <summary>Captions of the line grid; hidden texts, so each holds its own name.</summary>
        private static class UiText
        {
            public const string Discount = nameof(Discount);
            public const string Empty = nameof(Empty);
            public const string Gift = nameof(Gift);
            public const string LineTotal = nameof(LineTotal);
            public const string LoadPermissionSkipped = nameof(LoadPermissionSkipped);
            public const string Price = nameof(Price);
            public const string PurchasePrice = nameof(PurchasePrice);
            public const string Qty = nameof(Qty);
            public const string WarrantyWithTerms = nameof(WarrantyWithTerms);
        }

        /// <summary>The account's saved sale screen (1 to 4); anything else is none.</summary>
        private static class InvDataValueConstants
        {
            public const int ScreenNone = 0;

            public static int NormalizeSavedScreenValue(int value)
            {
                return value >= 1 && value <= 4 ? value : ScreenNone;
            }
        }

        /// <summary>Head of the item-unit conversion query; the SQL text is not part of the source, so it holds its own name.</summary>
        private static string SelectConversion(bool includeInactive) => nameof(SelectConversion);

        private static class TemplatePaths
        {
            public const string InvoiceEnglish = nameof(InvoiceEnglish);
            public const string InvoiceFarsi = nameof(InvoiceFarsi);
            public const string Official = nameof(Official);
            public const string StandardInvoiceA4Ganeral = nameof(StandardInvoiceA4Ganeral);
            public const string StandardInvoiceA4Official = nameof(StandardInvoiceA4Official);
            public const string StandardInvoiceA5Ganeral = nameof(StandardInvoiceA5Ganeral);
            public const string StandardInvoicePos80mm = nameof(StandardInvoicePos80mm);
            public const string StandardInvoicePos80mmBarcode = nameof(StandardInvoicePos80mmBarcode);
        }

        private static class DaqiqInvoiceSchema
        {
            public const string ColAccountName = nameof(ColAccountName);
            public const string ColAvgPrice = nameof(ColAvgPrice);
            public const string ColBillId = nameof(ColBillId);
            public const string ColIdAccount = nameof(ColIdAccount);
            public const string ColLineId = nameof(ColLineId);
            public const string ColPric = nameof(ColPric);
            public const string ColProduct = nameof(ColProduct);
            public const string ColProductQty = nameof(ColProductQty);
            public const string ParamJsCo = "@JsCo";
            public const string S_IN = nameof(S_IN);
            public const string S_PV = nameof(S_PV);
            public const string S_RV = nameof(S_RV);
            public const string SqlCompanyId = "CompanyID";
            public const string SqlIdAccount = "IDAccount";
            public const string SqlSettledDebit = "SettledDebit";
            public const string T_ACC_JOURNAL_DETAILS = nameof(T_ACC_JOURNAL_DETAILS);
            public const string T_ACC_JOURNAL_HEADER = nameof(T_ACC_JOURNAL_HEADER);
        }

        private static class OrderContextColumns
        {
            public const string AccAddress = nameof(AccAddress);
            public const string AccName = nameof(AccName);
            public const string AccPhone = nameof(AccPhone);
            public const string Address = nameof(Address);
            public const string BusinessDay = nameof(BusinessDay);
            public const string CustomerName = nameof(CustomerName);
            public const string DailyOrderNo = nameof(DailyOrderNo);
            public const string OrderNotes = nameof(OrderNotes);
            public const string Phone = nameof(Phone);
            public const string SaleMode = nameof(SaleMode);
            public const string TableNo = nameof(TableNo);
        }

        private static class AppConstantNames
        {
            public const string ColAccID = nameof(ColAccID);
            public const string ColCcID = nameof(ColCcID);
            public const string ColCcName = nameof(ColCcName);
            public const string ColCurrID = nameof(ColCurrID);
            public const string ColCurrName = nameof(ColCurrName);
            public const string ColPayTypeID = nameof(ColPayTypeID);
            public const string ColPayTypeName = nameof(ColPayTypeName);
            public const string ColPriceTierID = nameof(ColPriceTierID);
            public const string ColPriceTierName = nameof(ColPriceTierName);
            public const string ColStoreName = nameof(ColStoreName);
            public const string ModuleCode = nameof(ModuleCode);
        }

        private static class PosShiftNoSaleReceiptUi
        {
            public const string AdditionsLabel = nameof(AdditionsLabel);
            public const string DefaultCurrencySuffix = nameof(DefaultCurrencySuffix);
            public const string DiscountLabel = nameof(DiscountLabel);
            public const string GrossLabel = nameof(GrossLabel);
            public const string NetArrowSeparator = nameof(NetArrowSeparator);
            public const string ShiftUnavailable = nameof(ShiftUnavailable);
            public const string SummaryMetricSeparator = nameof(SummaryMetricSeparator);
            public const string TaxLabel = nameof(TaxLabel);
            public const string UnknownUser = nameof(UnknownUser);
            public const string WithholdingLabel = nameof(WithholdingLabel);
            public const string Zero = nameof(Zero);
            public const string ZeroCashWithDash = nameof(ZeroCashWithDash);
        }

        private static class MelroliaCacheGroups
        {
            public const string AccountOptions = "tbl_accs";
            public const string StoreOptions = "stores";
            public const string CostCenterOptions = "cost_center";
            public const string UnitOfMeasureOptions = "units";
            public const string ItemTaxRelated = nameof(ItemTaxRelated);
            public const string PriceTierOptions = nameof(PriceTierOptions);
            public const string PriceListMaster = nameof(PriceListMaster);
        }

        private static class DbKeys
        {
            public const string EmptyString = "";
            public const int ZeroInt = 0;
            public const string Yes = nameof(Yes);
            public const string No = nameof(No);
        }

        private static class DsKeys
        {
            public const string ExpensesBase = nameof(ExpensesBase);
            public const string ExpensesBaseConverted = nameof(ExpensesBaseConverted);
            public const string ExpensesBearerId = nameof(ExpensesBearerId);
            public const string FhCustomerPrevBalance = nameof(FhCustomerPrevBalance);
            public const string HasCustomerAccount = nameof(HasCustomerAccount);
        }

        private static class UIMessages
        {
            public const string InvalidData = nameof(InvalidData);
            public const string ValidationError = nameof(ValidationError);
        }

        /// <summary>The error source the screen's log entries carry.</summary>
        private static class RalveDorErrorHandler
        {
            public static string Source() => nameof(FrmInvoicePro);
        }
    }
}
