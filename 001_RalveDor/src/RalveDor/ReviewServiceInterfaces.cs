/*
 * Declares the contracts the review and editor screens depend on, split per screen into read,
 * command and navigation sets. Review reads and commands are asynchronous and take a
 * CancellationToken. Navigation members return void and run synchronously, as do the item-editor
 * query, command and check members. Searches return a PagedResult of row DTOs, while totals come
 * from a separate GetTotalsAsync that sits beside a LastTotals property, so rows and totals are
 * fetched as two calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RalveDor
{
    // The services of the review and editor screens, as the screens call them. Each interface holds
    // the members its callers use that the class beside it (same name without "I") has.

    public interface IItemCatalogReadService
    {
        /// <summary>
        /// Item and invoice searches also take a field-access argument; the reg and sanad searches
        /// take none.
        /// </summary>
        Task<PagedResult<ItemCatalogRowDto>> SearchAsync(ItemCatalogQuery query, ItemCatalogFieldAccess access, CancellationToken cancellationToken);
    }

    public interface IItemCatalogCommandService
    {
        Task<DeleteItemResultDto> DeleteAsync(int itemId, CancellationToken cancellationToken);
        /// <summary>
        /// Deletes several items in one call from a list of ids and returns its own result type,
        /// separate from the single-item DeleteAsync above.
        /// </summary>
        Task<BulkDeleteItemsResultDto> DeleteManyAsync(IReadOnlyList<int> itemIds, CancellationToken cancellationToken);
    }

    public interface IItemCatalogNavigationService
    {
        void OpenNewItem();
        void OpenItem(int itemId);
        /// <summary>
        /// storeId defaults to 0, so a caller that names only the item unit passes 0.
        /// </summary>
        void OpenItemMovement(int itemUnitId, int storeId = 0);
        void OpenItemPricing(int itemId);
        void OpenItemAliases(int itemId);
    }

    public interface IRegReviewReadService
    {
        /// <summary>
        /// LastTotals takes no query and no token; GetTotalsAsync is the member that takes a query.
        /// </summary>
        RegReviewTotalsDto LastTotals { get; }
        Task<PagedResult<RegReviewRowDto>> SearchAsync(RegReviewQuery query, CancellationToken cancellationToken);
        Task<RegReviewTotalsDto> GetTotalsAsync(RegReviewQuery query, CancellationToken cancellationToken);
        Task<RegLinesDto> GetRegLinesAsync(int regHeadId, CancellationToken cancellationToken);
    }

    public interface IRegReviewCommandService
    {
        /// <summary>
        /// Reg, sanad and invoice deletes take lists of target DTOs rather than bare ids, unlike
        /// the item deletes.
        /// </summary>
        Task<DeleteRegsResultDto> DeleteAsync(IReadOnlyList<RegDeleteTargetDto> targets, CancellationToken cancellationToken);
        Task<MakePermanentResultDto> MakePermanentAsync(int regHeadId, CancellationToken cancellationToken);
        /// <summary>
        /// Same as the overload above with an added negativeCashOverrideApproved flag; both
        /// overloads return MakePermanentResultDto.
        /// </summary>
        Task<MakePermanentResultDto> MakePermanentAsync(int regHeadId, bool negativeCashOverrideApproved, CancellationToken cancellationToken);
    }

    public interface IRegReviewNavigationService
    {
        void OpenNewReg();
        void OpenReg(int regHeadId);
        void PrintReg(int regHeadId);
        void ShareRegs(IReadOnlyList<int> regHeadIds, int accountId);
        void OpenAttachments(int regHeadId);
    }

    public interface ISanadReviewReadService
    {
        SanadReviewTotalsDto LastTotals { get; }
        Task<PagedResult<SanadReviewRowDto>> SearchAsync(SanadReviewQuery query, CancellationToken cancellationToken);
        Task<SanadReviewTotalsDto> GetTotalsAsync(SanadReviewQuery query, CancellationToken cancellationToken);
        Task<SanadLinesDto> GetSanadLinesAsync(int shId, CancellationToken cancellationToken);
    }

    public interface ISanadReviewCommandService
    {
        Task<DeleteSanadsResultDto> DeleteAsync(IReadOnlyList<SanadDeleteTargetDto> targets, CancellationToken cancellationToken);
    }

    public interface ISanadReviewNavigationService
    {
        void OpenNewSanad();
        /// <summary>
        /// Sanad navigation takes whole review rows, whereas reg and invoice navigation take ids.
        /// </summary>
        void OpenSanad(SanadReviewRowDto row);
        void PrintSanad(SanadReviewRowDto row);
        void PrintSanads(IReadOnlyList<SanadReviewRowDto> rows);
        void ShareSanads(IReadOnlyList<SanadReviewRowDto> rows, int accountId);
    }

    public interface IInvoiceReviewReadService
    {
        InvoiceReviewTotalsDto LastTotals { get; }
        Task<PagedResult<InvoiceReviewRowDto>> SearchAsync(InvoiceReviewQuery query, InvoiceReviewFieldAccess access, CancellationToken cancellationToken);
        Task<InvoiceReviewTotalsDto> GetTotalsAsync(InvoiceReviewQuery query, CancellationToken cancellationToken);
        /// <summary>
        /// Lines take the same field-access argument as the search, while GetTotalsAsync does not.
        /// </summary>
        Task<InvoiceLinesDto> GetInvoiceLinesAsync(int invoiceId, InvoiceReviewFieldAccess access, CancellationToken cancellationToken);
    }

    public interface IInvoiceReviewCommandService
    {
        Task<DeleteInvoicesResultDto> DeleteAsync(IReadOnlyList<InvoiceDeleteTargetDto> targets, CancellationToken cancellationToken);
        Task<SettlementPrecheckDto> PrecheckSettlementAsync(IReadOnlyList<int> invoiceIds, CancellationToken cancellationToken);
    }

    public interface IInvoiceReviewNavigationService
    {
        void OpenNewInvoice();
        void OpenInvoice(int invoiceId);
        /// <summary>
        /// payNowByInvoiceBC is optional and defaults to null; it is keyed by int.
        /// </summary>
        void OpenBatchSettlement(int accountId, string accountName, IReadOnlyList<InvoiceTasdedInfoDto> invoices, IReadOnlyDictionary<int, decimal> payNowByInvoiceBC = null);
        void OpenSettlementSanadat(int invoiceId);
        void OpenInvoiceJournal(long invoiceRef, string regHeadCode);
        void OpenInstallmentsForInvoice(string invoiceCode);
        void ShareInvoices(IReadOnlyList<int> invoiceIds, int accountId);
    }

    public interface IMultiVoucherApplicationService
    {
        /// <summary>
        /// Load and delete go by sanadId, while save takes the whole draft; DeleteAsync returns no
        /// value and GetEditBlockReasonAsync returns a string.
        /// </summary>
        Task<MultiVoucherDraft> LoadAsync(int sanadId, CancellationToken cancellationToken);
        Task<MultiVoucherSaveResult> SaveAsync(MultiVoucherDraft draft, CancellationToken cancellationToken);
        Task DeleteAsync(int sanadId, CancellationToken cancellationToken);
        Task<string> GetEditBlockReasonAsync(int sanadId, CancellationToken cancellationToken);
    }

    public interface IItemEditorQueryService
    {
        /// <summary>
        /// Synchronous and without a CancellationToken, like the rest of the item-editor members
        /// below.
        /// </summary>
        ItemEditorAggregate LoadAggregate(int itemId);
    }

    public interface IItemEditorCommandService
    {
        /// <summary>
        /// Create and Update both take the whole aggregate and return the same ItemEditorSaveResult
        /// type.
        /// </summary>
        ItemEditorSaveResult Create(ItemEditorAggregate aggregate);
        ItemEditorSaveResult Update(ItemEditorAggregate aggregate);
    }

    public interface IItemEditorDbChecks
    {
        /// <summary>
        /// The barcode and item-code checks take a second id alongside the value; every other check
        /// takes a single id.
        /// </summary>
        bool IsBarcodeUsedGlobally(string barcode, int exceptItemUnitId);
        bool CategoryExists(int categoryId);
        bool IsItemCodeUsed(string code, int exceptItemId);
        bool UnitExists(int unitId);
        bool StoreExists(int storeId);
        bool AccountExists(int accountId);
        bool CostCenterExists(int costCenterId);
        bool ItemUnitExists(int itemUnitId);
    }
}
