namespace Melrolia.MobileGateway.Models;

// ── Item Details — item info + barcodes + per-store balances + recent movements ──
//
// Read by GET /api/mobile/items/{itemId}/details?viewerStoreId={n}.
// All sections in one response so the Mobile UI can render the
// item-detail page in a single fetch.

/// <summary>
/// Per-store balance for an item. <paramref name="Quantity"/> is
/// <c>SUM(DistSign × dist_Qty)</c> across distribution rows for this
/// (item, store) pair.
/// </summary>
public sealed record ItemStoreBalanceDto(
    int StoreId,
    string StoreName,
    decimal Quantity);

/// <summary>
/// One row in a unified transaction ledger. Mixes sales (หน่วยเงิน) and
/// distribution movements (หน่วยหัก/เพิ่ม) so the Mobile UI can render
/// "ความเคลื่อนไหว" with a per-row kind label.
///
/// <para><paramref name="TransKind"/> — label, ready to display:</para>
/// <list type="bullet">
///   <item><description>SALE / SALE_RETURN (sales headers)</description></item>
///   <item><description>SELL / BUY (always-sign distribution)</description></item>
///   <item><description>OUTPUT / INPUT / TRANSFER / ADJUST / REPACK_OUT /
///     REPACK_IN / BARCODE_OUT / BARCODE_IN / SERVICE / EXPIRED /
///     CENTRAL_CONSUME (signed distribution)</description></item>
///   <item><description>STOCK_TAKE / BARCODE_ADJUST (audit corrections)</description></item>
/// </list>
/// </summary>
/// <param name="TransId">Distribution lpad or sales header id.</param>
/// <param name="TransDate">Whole-day timestamp (sales) or full datetime
///   (distribution). Mobile displays date + (time if non-midnight).</param>
/// <param name="StoreId">0 for central-warehouse movements (store_id=NULL).</param>
/// <param name="StoreName">"" for central-warehouse movements.</param>
/// <param name="TransKind">Human label.</param>
/// <param name="Quantity">Sales: positive=sale, negative=return.
///   Distribution: signed by direction (negative = consume/repack-out).</param>
/// <param name="UnitCost">Cost per unit (sales: subtotal/qty proxy; dist:
///   BuyPrice).</param>
/// <param name="Notes">Full note text for sales; truncated dist_Note for
///   distribution. Empty string when unset.</param>
public sealed record ItemMovementDto(
    long TransId,
    System.DateTime TransDate,
    int StoreId,
    string StoreName,
    string TransKind,
    decimal Quantity,
    decimal UnitCost,
    string Notes);

/// <summary>
/// Item-details response — the page payload for the Mobile product detail
/// view. Composed of:
/// <list type="bullet">
///   <item><description>Spec fields (Name/BarCode/Group DoQty/Units/…)
///     — same <see cref="StockItem"/> the list endpoint uses</description></item>
///   <item><description>Total balance across every store</description></item>
///   <item><description>Barcodes of the item</description></item>
///   <item><description>Per-store balance breakdown (top section)</description></item>
///   <item><description>Recent movements ledger (bottom section)</description></item>
///   <item><description>Unit prices (optional)</description></item>
/// </list>
/// </summary>
public sealed record ItemDetailsResponse(
    StockItem Item,
    decimal TotalQuantityAllStores,
    System.Collections.Generic.IReadOnlyList<string> Barcodes,
    System.Collections.Generic.IReadOnlyList<ItemStoreBalanceDto> StoreBalances,
    System.Collections.Generic.IReadOnlyList<ItemMovementDto> RecentMovements,
    System.Collections.Generic.IReadOnlyList<ItemUnitPriceDto>? Units = null);
