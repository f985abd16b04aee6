/*
 * Supplies the invoice item picker with rows from MySQL: plain item units, bundles (composition
 * type 1) and, optionally, recipes (type 2), all merged into one fixed-shape DataTable.
 * BuildPickerSource loads the catalog directly through AppendMaterialRows and AppendBundleRows.
 * The search methods first run the combined query from BuildSearchSql and keep only its unit and
 * bundle ids. HydratePickedRows then re-queries priced rows for those ids in the original order.
 * Every priced query passes through WithOptionalActiveOnlyPrice, which fills placeholders based on
 * schema and costing policy, and FilterPickerRowsByType decides which rows fit the invoice type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Invoice;

/// <summary>مصدر كتالوج الفاتورة — مواد + حِزَم (CompositionType=1) + تركيبات (CompositionType=2).</summary>
public sealed class InvoiceItemPickerSourceService
{
    private const int CompositionTypeBundle = 1;
    private const int CompositionTypeRecipe = 2;
    private const int PickerSelectionModeRecipe = 2;
    /// <summary>
    /// The only instance state. Every query, and the schema checks behind the POS and bundle-price
    /// fragments, goes through this one DatabaseAccess.
    /// </summary>
    private readonly DatabaseAccess _db = new();

    /// <summary>الحد الافتراضي لعدد الصفوف التي تُعدّ في قاعدة البيانات.</summary>
    public const int DefaultCountCap = 2001;

    /// <summary>
    /// Uses ItemNameLatin only when UseLatinNameAsDefault is 1 and the trimmed Latin name is
    /// non-empty, otherwise ItemName. If the chosen text trims to empty, it falls back to the raw
    /// ItemName, or to '' when that is null. Example: flag 1 with Latin name "  " gives ItemName.
    /// </summary>
    private const string DisplayNameExpr =
        "COALESCE(NULLIF(TRIM(CASE WHEN CAST(IFNULL(i.UseLatinNameAsDefault,0) AS UNSIGNED)=1 AND TRIM(IFNULL(i.ItemNameLatin,''))<>'' THEN i.ItemNameLatin ELSE i.ItemName END),''), IFNULL(i.ItemName,''))";

    /// <summary>
    /// For recipes (type 2), a non-blank PickerCaption wins, then the item display name. For other
    /// composition types the order is PickerCaption, CompositionName, then the item display name.
    /// NULLIF(TRIM(...),'') makes a blank caption count as missing.
    /// </summary>
    private const string BundleDisplayNameExpr =
        "CASE WHEN h.CompositionType = 2 THEN COALESCE(NULLIF(TRIM(h.PickerCaption),''), COALESCE(NULLIF(TRIM(CASE WHEN CAST(IFNULL(i.UseLatinNameAsDefault,0) AS UNSIGNED)=1 AND TRIM(IFNULL(i.ItemNameLatin,''))<>'' THEN i.ItemNameLatin ELSE i.ItemName END),''), IFNULL(i.ItemName,''))) ELSE COALESCE(NULLIF(TRIM(h.PickerCaption),''), NULLIF(TRIM(h.CompositionName),''), COALESCE(NULLIF(TRIM(CASE WHEN CAST(IFNULL(i.UseLatinNameAsDefault,0) AS UNSIGNED)=1 AND TRIM(IFNULL(i.ItemNameLatin,''))<>'' THEN i.ItemNameLatin ELSE i.ItemName END),''), IFNULL(i.ItemName,''))) END";

    private const string NormalMatchSql =
        "(iu.Barcode = @Search OR i.ItemCode = @Search OR COALESCE(NULLIF(TRIM(CASE WHEN CAST(IFNULL(i.UseLatinNameAsDefault,0) AS UNSIGNED)=1 AND TRIM(IFNULL(i.ItemNameLatin,''))<>'' THEN i.ItemNameLatin ELSE i.ItemName END),''), IFNULL(i.ItemName,'')) LIKE @Like OR i.ItemName LIKE @Like OR IFNULL(i.ItemNameLatin,'') LIKE @Like OR iu.Barcode LIKE @Like OR i.ItemCode LIKE @Like OR EXISTS (SELECT 1 FROM itemunit_barcodes bx WHERE bx.ItemUnitID = iu.ItemUnitID AND COALESCE(bx.IsActive, 1) = 1 AND (bx.Barcode = @Search OR bx.Barcode LIKE @Like)))";

    private const string BundleMatchSql =
        "(IFNULL(h.SaleVariantBarcode,'') = @Search OR IFNULL(h.SaleVariantCode,'') = @Search OR IFNULL(h.PickerCaption,'') LIKE @Like OR IFNULL(h.CompositionName,'') LIKE @Like OR COALESCE(NULLIF(TRIM(CASE WHEN CAST(IFNULL(i.UseLatinNameAsDefault,0) AS UNSIGNED)=1 AND TRIM(IFNULL(i.ItemNameLatin,''))<>'' THEN i.ItemNameLatin ELSE i.ItemName END),''), IFNULL(i.ItemName,'')) LIKE @Like OR IFNULL(i.ItemName,'') LIKE @Like OR IFNULL(i.ItemNameLatin,'') LIKE @Like OR IFNULL(h.SaleVariantBarcode,'') LIKE @Like OR IFNULL(h.SaleVariantCode,'') LIKE @Like)";

    /// <summary>
    /// Joins item name, Latin name, code and barcode into one space-separated text, so a single
    /// LIKE checks a token against all of them at once.
    /// </summary>
    private const string NormalHaystackParts =
        "CONCAT_WS(' ', IFNULL(i.ItemName,''), IFNULL(i.ItemNameLatin,''), IFNULL(i.ItemCode,''), IFNULL(iu.Barcode,''))";

    /// <summary>
    /// Bundle counterpart of the material text: composition name, caption, item names and the
    /// variant code and barcode, joined by spaces.
    /// </summary>
    private const string BundleHaystackParts =
        "CONCAT_WS(' ', IFNULL(h.CompositionName,''), IFNULL(h.PickerCaption,''), IFNULL(i.ItemName,''), IFNULL(i.ItemNameLatin,''), IFNULL(h.SaleVariantCode,''), IFNULL(h.SaleVariantBarcode,''))";

    /// <summary>
    /// Puts the fragments from HNu() and HNV() around the expression. SearchByTokens appends each
    /// token's LIKE comparison to this result.
    /// </summary>
    private static string WrapHaystack(string haystack)
        => Localization2.UiStrings.HNu() + haystack + Localization2.UiStrings.HNV();

    /// <summary>
    /// Each Append call applies limit and offset to its own query, so one call can return up to
    /// limit materials plus limit bundles, and limit more recipes. Example: limit 50 with recipes
    /// gives up to 150 rows before filtering. Filtering runs after merging, so a page may hold
    /// fewer rows than the limit.
    /// </summary>
    public DataTable BuildPickerSource(
        int storeId,
        int invoiceType,
        string searchText = "",
        bool includeRecipesInCatalog = false,
        int? categoryId = null,
        int limit = 0,
        int offset = 0,
        bool posOnly = false)
    {
        var dt = BuildPickerTable();
        // A null searchText is turned into an empty string before each query, so the parameters
        // always hold a string.
        AppendMaterialRows(dt, storeId, searchText ?? string.Empty, categoryId, limit, offset, posOnly);
        AppendBundleRows(dt, storeId, searchText ?? string.Empty, CompositionTypeBundle, categoryId, limit, offset, posOnly);
        if (includeRecipesInCatalog)
        {
            // Recipe rows are loaded only here. FilterPickerRowsByType still drops them unless the
            // invoice is a Sale or SaleReturn.
            AppendBundleRows(dt, storeId, searchText ?? string.Empty, CompositionTypeRecipe, categoryId, limit, offset, posOnly);
        }
        return FilterPickerRowsByType(dt, invoiceType, includeRecipesInCatalog, posOnly);
    }

    /// <summary>
    /// Same as the main overload with no category, no paging and no POS restriction.
    /// </summary>
    public DataTable BuildPickerSource(int storeId, int invoiceType, string searchText, bool includeRecipesInCatalog)
        => BuildPickerSource(storeId, invoiceType, searchText, includeRecipesInCatalog, null, 0, 0, false);

    /// <summary>
    /// Fixed invoice type 1 with recipes excluded.
    /// </summary>
    public DataTable BuildPickerSource(int storeId, string searchText = "")
        => BuildPickerSource(storeId, 1, searchText, false, null, 0, 0, false);

    /// <summary>صفحة من نتائج البحث ثم تحميل الأسعار لصفوف الصفحة فقط.</summary>
    public DataTable SearchPageRows(int storeId, int invoiceType, string searchText, bool showAllUnits, int offset, int take, bool posOnly = false)
    {
        // The trimmed text is bound as-is for exact matches. For LIKE matches it is bound again
        // with the UiStrings.lh() fragment on both sides.
        var search = (searchText ?? string.Empty).Trim();
        // The search SQL gets the same three clause fragments that CountSearch uses, so the page
        // and the count cover the same rows. The HNX() tail is where the offset and take
        // parameters are used.
        var sql = BuildSearchSql(invoiceType,
            Localization2.UiStrings.HNv(),
            Localization2.UiStrings.HNW(),
            Localization2.UiStrings.HNw(), posOnly) + Localization2.UiStrings.HNX();
        var raw = new DataTable();
        // Offset is clamped to at least 0 and take to at least 1. Example: offset -5 with take 0
        // is sent as offset 0 with take 1.
        _db.GetData(sql, new MySqlParameter[]
        {
            new MySqlParameter(Localization2.UiStrings.axk(), search),
            new MySqlParameter(Localization2.UiStrings.GFN(), Localization2.UiStrings.lh() + search + Localization2.UiStrings.lh()),
            new MySqlParameter(Localization2.UiStrings.HNx(), (showAllUnits ? 1 : 0)),
            new MySqlParameter(Localization2.UiStrings.cvC(), Math.Max(0, offset)),
            new MySqlParameter(Localization2.UiStrings.Fze(), Math.Max(1, take))
        }, raw);
        // Only the unit and bundle id columns of the raw rows are used. Prices and the other
        // columns come from the hydration queries.
        return HydratePickedRows(raw, storeId, invoiceType, posOnly);
    }

    public int CountSearch(int storeId, int invoiceType, string searchText, bool showAllUnits, int cap = DefaultCountCap, bool posOnly = false)
    {
        var search = (searchText ?? string.Empty).Trim();
        // Wraps the same search SQL as SearchPageRows in the HNY()/HNy() fragments. The cap
        // parameter is clamped to at least 1.
        var sql =
            Localization2.UiStrings.HNY() +
            BuildSearchSql(invoiceType,
                Localization2.UiStrings.HNv(),
                Localization2.UiStrings.HNW(),
                Localization2.UiStrings.HNw(), posOnly) +
            Localization2.UiStrings.HNy();
        var scalar = _db.ExecuteScalar(sql, new MySqlParameter[]
        {
            new MySqlParameter(Localization2.UiStrings.axk(), search),
            new MySqlParameter(Localization2.UiStrings.GFN(), Localization2.UiStrings.lh() + search + Localization2.UiStrings.lh()),
            new MySqlParameter(Localization2.UiStrings.HNx(), (showAllUnits ? 1 : 0)),
            new MySqlParameter(Localization2.UiStrings.cTl(), Math.Max(1, cap))
        });
        // A null or DBNull scalar counts as 0 matches. Any other value is converted to an int with
        // invariant culture.
        return scalar is null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
    }

    /// <summary>بحث بعدة كلمات (AND بين الكلمات).</summary>
    public DataTable SearchByTokens(int storeId, int invoiceType, IReadOnlyList<string> normalizedTokens, bool showAllUnits, int cap, bool posOnly = false)
    {
        // Blank tokens are dropped and the rest trimmed. Only the first 8 are used, so a ten-word
        // query searches on its first eight words.
        var tokens = (normalizedTokens ?? Array.Empty<string>()).Where(static x => !string.IsNullOrWhiteSpace(x)).Select(static x => x.Trim()).Take(8).ToList();
        if (tokens.Count == 0)
        {
            // With no usable token, an empty table of the picker shape comes back and no query
            // runs.
            return BuildPickerTable();
        }

        var materialHaystack = WrapHaystack(Localization2.UiStrings.HNZ());
        var bundleHaystack = WrapHaystack(Localization2.UiStrings.HNz());
        var materialAnd = new StringBuilder(Localization2.UiStrings.lf());
        var bundleAnd = new StringBuilder(Localization2.UiStrings.lf());
        // Binds the same parameter names as SearchPageRows so the shared search SQL finds all of
        // them. @Search is empty, @Like is the lh() fragment alone, the offset is fixed at 0 and
        // cap is the row limit, clamped to at least 1.
        var parameters = new List<MySqlParameter>
        {
            new(Localization2.UiStrings.axk(), string.Empty),
            new(Localization2.UiStrings.GFN(), Localization2.UiStrings.lh()),
            new(Localization2.UiStrings.HNx(), MySqlDbType.Int32) { Value = showAllUnits ? 1 : 0 },
            new(Localization2.UiStrings.cvC(), MySqlDbType.Int32) { Value = 0 },
            new(Localization2.UiStrings.Fze(), MySqlDbType.Int32) { Value = Math.Max(1, cap) }
        };
        // Each token i appends the haystack, the HnA() fragment and the number i. It adds a
        // parameter named BAy() plus i that holds the token wrapped in lh(). From the second token
        // on, axl() joins the conditions. Example: tokens "abc" and "12" give two conditions with
        // parameters suffixed 0 and 1.
        for (var i = 0; i < tokens.Count; i++)
        {
            if (i > 0)
            {
                materialAnd.Append(Localization2.UiStrings.axl());
                bundleAnd.Append(Localization2.UiStrings.axl());
            }

            materialAnd.Append(materialHaystack).Append(Localization2.UiStrings.HnA()).Append(i);
            bundleAnd.Append(bundleHaystack).Append(Localization2.UiStrings.HnA()).Append(i);
            parameters.Add(new MySqlParameter(Localization2.UiStrings.BAy() + i.ToString(), Localization2.UiStrings.lh() + tokens[i] + Localization2.UiStrings.lh()));
        }

        // Each builder started with the lf() fragment and is closed with a parenthesis before use.
        materialAnd.Append(')');
        bundleAnd.Append(')');
        // clausePrefix is empty because the token conditions are complete clauses.
        var sql = BuildSearchSql(invoiceType, materialAnd.ToString(), bundleAnd.ToString(), string.Empty, posOnly) + Localization2.UiStrings.HNX();
        var raw = new DataTable();
        _db.GetData(sql, parameters.ToArray(), raw);
        return HydratePickedRows(raw, storeId, invoiceType, posOnly);
    }

    /// <summary>
    /// Checks the schema on every call and picks the POS fragment that fits whether the show-in-POS
    /// column exists.
    /// </summary>
    private string PosSellAvailableWhereClause()
        => MelroliaSchemaContract.HasItemShowInPosColumn(_db)
            ? Localization2.UiStrings.HnB()
            : Localization2.UiStrings.Hna();

    /// <summary>
    /// Checks on every call whether the bundle sale price column exists and returns one of two
    /// select expressions to match.
    /// </summary>
    private string BundleSalePriceSelectExpr()
        => MelroliaSchemaContract.HasBundleSalePriceColumn(_db)
            ? Localization2.UiStrings.Hnb()
            : Localization2.UiStrings.RP();

    /// <summary>
    /// The same POS clause gets a different closing fragment for bundles than for materials.
    /// </summary>
    private string PosOnlyFilter(bool forBundles)
    {
        var pos = PosSellAvailableWhereClause();
        return forBundles
            ? Localization2.UiStrings.lf() + pos + Localization2.UiStrings.HnC()
            : Localization2.UiStrings.lf() + pos + Localization2.UiStrings.Hnc();
    }

    /// <summary>
    /// Joins a material part and a bundle part, each with its own price-type clause, optional POS
    /// filter and search clause, with clausePrefix placed before each search clause. For Sale and
    /// SaleReturn the bundle part uses Czl(), the same fragment PriceTypeClause returns for unknown
    /// invoice types, rather than the material clause.
    /// </summary>
    private string BuildSearchSql(
        int invoiceType,
        string normalSearchClause,
        string bundleSearchClause,
        string clausePrefix,
        bool posSellAvailableOnly = false)
    {
        var materialPriceTypes = PriceTypeClause(invoiceType, true);
        var bundlePriceTypes = invoiceType == InvoiceTypePolicy.Sale || invoiceType == InvoiceTypePolicy.SaleReturn
            ? Localization2.UiStrings.Czl()
            : PriceTypeClause(invoiceType, false);
        var materialPos = posSellAvailableOnly ? Localization2.UiStrings.HnD() + PosOnlyFilter(false) : string.Empty;
        var bundlePos = posSellAvailableOnly ? Localization2.UiStrings.Hnd() + PosOnlyFilter(true) : string.Empty;
        return Localization2.UiStrings.HnE() + materialPriceTypes + Localization2.UiStrings.EU() + materialPos +
               Localization2.UiStrings.Hne() + clausePrefix + normalSearchClause +
               Localization2.UiStrings.HnF() + bundlePriceTypes + Localization2.UiStrings.EU() + bundlePos +
               Localization2.UiStrings.Hnf() + clausePrefix + bundleSearchClause + Localization2.UiStrings.HnG();
    }

    /// <summary>
    /// Only Sale and SaleReturn treat materials and bundles differently: materials get the extra
    /// HnI() fragment. Purchase and PurchaseReturn share one fragment, as do OpeningGoods and
    /// StockIssue. Unknown types get Czl().
    /// </summary>
    private static string PriceTypeClause(int invoiceType, bool forMaterials)
    {
        switch (invoiceType)
        {
            case InvoiceTypePolicy.Purchase:
            case InvoiceTypePolicy.PurchaseReturn:
                return Localization2.UiStrings.Hng();
            case InvoiceTypePolicy.ConsumablePurchase:
                return Localization2.UiStrings.HnH();
            case InvoiceTypePolicy.Sale:
            case InvoiceTypePolicy.SaleReturn:
                return Localization2.UiStrings.Hnh() + (forMaterials ? Localization2.UiStrings.HnI() : string.Empty);
            case InvoiceTypePolicy.ServiceSale:
                return Localization2.UiStrings.Hni();
            case InvoiceTypePolicy.OpeningGoods:
            case InvoiceTypePolicy.StockIssue:
                return Localization2.UiStrings.HnJ();
            default:
                return Localization2.UiStrings.Czl();
        }
    }

    /// <summary>
    /// Rows with a bundle id above 0 are bundle keys and all others are item-unit keys. At most two
    /// IN queries run, and their rows are indexed by (unit id, bundle id). The original key order
    /// is then replayed, so the output keeps the search order. Keys with no priced row are dropped,
    /// and a key that appears twice in the search rows is copied twice.
    /// </summary>
    private DataTable HydratePickedRows(DataTable rows, int storeId, int invoiceType, bool posOnly = false)
    {
        var result = BuildPickerTable();
        if (rows is null || rows.Rows.Count == 0)
        {
            return result;
        }

        var orderedKeys = new List<(int ItemUnitId, int BundleId)>();
        var itemUnitIds = new List<int>();
        var bundleIds = new List<int>();
        foreach (DataRow row in rows.Rows)
        {
            var itemUnitId = ToInt(row[Localization2.UiStrings.UnitIdField()]);
            var bundleId = ToInt(row[Localization2.UiStrings.cet()]);
            orderedKeys.Add((itemUnitId, bundleId));
            if (bundleId > 0)
            {
                bundleIds.Add(bundleId);
            }
            else
            {
                itemUnitIds.Add(itemUnitId);
            }
        }

        // If a price query returns the same key more than once, the last row read wins.
        var pricedRowsByKey = new Dictionary<(int ItemUnitId, int BundleId), DataRow>();

        if (itemUnitIds.Count > 0)
        {
            var t = new DataTable();
            var inM = new List<MySqlParameter> { new(Localization2.UiStrings.BzO(), storeId) };
            // Binds storeId first, then one parameter per item unit id for the IN list.
            var w = BuildSqlInClauseParameterNames(Localization2.UiStrings.bDG(), itemUnitIds, inM);
            _db.GetData(WithOptionalActiveOnlyPrice(BuildMaterialsSql(Localization2.UiStrings.axP() + w + Localization2.UiStrings.EU(), 0)), inM.ToArray(), t);
            foreach (DataRow r in t.Rows)
            {
                // Material keys always use bundle id 0, matching how they were collected above.
                pricedRowsByKey[(ToInt(r[Localization2.UiStrings.UnitIdField()]), 0)] = r;
            }
        }

        if (bundleIds.Count > 0)
        {
            var t = new DataTable();
            // The composition type is bound as the bundle type for this lookup.
            var bp = new List<MySqlParameter> { new(Localization2.UiStrings.BzO(), storeId), new(Localization2.UiStrings.HLQ(), CompositionTypeBundle) };
            var inC = BuildSqlInClauseParameterNames(Localization2.UiStrings.cdl(), bundleIds, bp);
            _db.GetData(WithOptionalActiveOnlyPrice(BuildBundlesSql(Localization2.UiStrings.Hnj() + inC + Localization2.UiStrings.EU(), 0)), bp.ToArray(), t);
            foreach (DataRow r in t.Rows)
            {
                // Bundle keys combine the unit id and the bundle id from the priced row, the same
                // tuple the search rows produced.
                pricedRowsByKey[(ToInt(r[Localization2.UiStrings.UnitIdField()]), ToInt(r[Localization2.UiStrings.cet()]))] = r;
            }
        }

        foreach (var key in orderedKeys)
        {
            if (pricedRowsByKey.TryGetValue(key, out var source))
            {
                // Each row is copied through a one-row table so CopyRows applies its column
                // matching and type conversion.
                CopyRows(result, ToSingleRowTable(source));
            }
        }

        // Recipes are not allowed here, so recipe rows never reach search results.
        return FilterPickerRowsByType(result, invoiceType, false, posOnly);
    }

    /// <summary>
    /// Clone copies only the schema. ImportRow then copies the row's values and state into it.
    /// </summary>
    private static DataTable ToSingleRowTable(DataRow dr)
    {
        var t = dr.Table.Clone();
        t.ImportRow(dr);
        return t;
    }
    /// <summary>
    /// Creates parameters named prefix0 through prefixN-1, with the index written in invariant
    /// culture, and returns the names joined by ld(). Example: prefix P with ids 7 and 9 adds P0 =
    /// 7 and P1 = 9. An empty list gives an empty string, so callers only use this when they have
    /// ids.
    /// </summary>
    private static string BuildSqlInClauseParameterNames(string parameterPrefix, IList<int> values, List<MySqlParameter> parameters)
    {
        var names = new List<string>(values.Count);
        for (var i = 0; i < values.Count; i++)
        {
            var paramName = parameterPrefix + i.ToString(CultureInfo.InvariantCulture);
            names.Add(paramName);
            parameters.Add(new MySqlParameter(paramName, values[i]));
        }

        return string.Join(Localization2.UiStrings.ld(), names);
    }

    /// <summary>
    /// Replaces three placeholders: the POS availability clause, the bundle sale price expression,
    /// and a unit-cost expression. The cost expression depends on whether the costing engine is
    /// enabled and whether the effective policy is FIFO. Both are read again on every call, so the
    /// SQL can change between calls.
    /// </summary>
    private string WithOptionalActiveOnlyPrice(string sqlWithOptionalActivePriceWhere)
    {
        var engineEnabled = ItemCostingEngine.IsEnabled();
        var fifo = engineEnabled && CostPolicyService.GetEffectivePolicy() == MelroliaCostPolicyCode.FIFO;
        var incoming = BuildPickerUnitCostIncomingReplacingInv(Localization2.UiStrings.HnK());
        var engineValueInner = Localization2.UiStrings.Hnk() + incoming + Localization2.UiStrings.HnL();
        string inner;
        if (engineEnabled)
        {
            var fifoB = fifo ? Localization2.UiStrings.HnM() : Localization2.UiStrings.Hnl();
            inner = Localization2.UiStrings.Hnm() + fifoB + Localization2.UiStrings.HnN() + engineValueInner + Localization2.UiStrings.Hnn();
        }
        else
        {
            inner = Localization2.UiStrings.HnO() + engineValueInner + Localization2.UiStrings.Hnn();
        }
        // Wraps the cost expression in the Hno() and jw() fragments with the literal 7 and closes
        // it with EU().
        inner = Localization2.UiStrings.Hno() + inner + Localization2.UiStrings.jw() + 7.ToString() + Localization2.UiStrings.EU();
        return sqlWithOptionalActivePriceWhere
            .Replace(Localization2.UiStrings.HnP(), PosSellAvailableWhereClause())
            .Replace(Localization2.UiStrings.Hnp(), BundleSalePriceSelectExpr())
            .Replace(Localization2.UiStrings.HnQ(), inner);

        // Always uses the two fixed fragments built around param. When the engine is enabled, a
        // FIFO or non-FIFO fragment goes before them. The local function reads engineEnabled and
        // fifo from the enclosing method.
        string BuildPickerUnitCostIncomingReplacingInv(string param)
        {
            var first = Localization2.UiStrings.HnW() + param + Localization2.UiStrings.Hnw();
            var second = Localization2.UiStrings.HnX() + param + Localization2.UiStrings.Hnx();
            if (!engineEnabled)
            {
                return Localization2.UiStrings.Hnm() + first + Localization2.UiStrings.HnY() + second + Localization2.UiStrings.Hny() + param + Localization2.UiStrings.HnZ();
            }

            var policyPart = fifo
                ? Localization2.UiStrings.HOa() + param + Localization2.UiStrings.HOB()
                : Localization2.UiStrings.Hnz() + param + Localization2.UiStrings.HOA();
            return Localization2.UiStrings.Hnm() + policyPart + Localization2.UiStrings.HnY() + first + Localization2.UiStrings.HnY() + second + Localization2.UiStrings.Hny() + param + Localization2.UiStrings.HnZ();
        }
    }

    /// <summary>
    /// With limit above 0 the Hnr() tail is used, which relies on the offset and limit parameters
    /// the Append methods bind. A limit of 0, as in hydration, uses axF() and binds no paging
    /// parameters.
    /// </summary>
    private static string BuildMaterialsSql(string whereClause, int limit = 0)
        => Localization2.UiStrings.Hnq() + whereClause + Localization2.UiStrings.HnR() + (limit > 0 ? Localization2.UiStrings.Hnr() : Localization2.UiStrings.axF());

    private void AppendMaterialRows(DataTable result, int storeId, string search, int? categoryId, int limit, int offset, bool posOnly)
    {
        var t = new DataTable();
        var where = Localization2.UiStrings.HnS();
        // `is > 0` is false for null, 0 and negative ids, so no category filter and no category
        // parameter are added for them.
        if (categoryId is > 0)
        {
            where = Localization2.UiStrings.Hns() + where + Localization2.UiStrings.EU();
        }

        // Applied after the category wrap, so the POS filter is placed before the already
        // category-wrapped clause.
        if (posOnly)
        {
            where = PosOnlyFilter(false) + Localization2.UiStrings.CWP() + where + Localization2.UiStrings.EU();
        }

        var p = new List<MySqlParameter>
        {
            new(Localization2.UiStrings.BzO(), storeId),
            new(Localization2.UiStrings.axk(), search),
            new(Localization2.UiStrings.GFN(), Localization2.UiStrings.lh() + search + Localization2.UiStrings.lh())
        };
        if (categoryId is > 0)
        {
            p.Add(new MySqlParameter(Localization2.UiStrings.fOT(), categoryId.Value));
        }

        // Paging parameters are added only when the SQL tail uses them, so the parameter list and
        // the query stay in step.
        if (limit > 0)
        {
            p.Add(new MySqlParameter(Localization2.UiStrings.cvC(), Math.Max(0, offset)));
            p.Add(new MySqlParameter(Localization2.UiStrings.cvb(), limit));
        }

        _db.GetData(WithOptionalActiveOnlyPrice(BuildMaterialsSql(where, limit)), p.ToArray(), t);

        CopyRows(result, t);
    }

    /// <summary>
    /// Fills only the columns both tables share. The fMR() column becomes an int or DBNull, the
    /// HnT() column becomes a bool (null gives false), and other values are copied as they are.
    /// Destination columns missing from the source keep their default value.
    /// </summary>
    private static void CopyRows(DataTable dest, DataTable source)
    {
        foreach (DataRow sr in source.Rows)
        {
            var r = dest.NewRow();
            foreach (DataColumn c in dest.Columns)
            {
                if (source.Columns.Contains(c.ColumnName))
                {
                    var o = sr[c.ColumnName];
                    if (c.ColumnName == Localization2.UiStrings.fMR())
                    {
                        r[c.ColumnName] = o is null || o == DBNull.Value ? DBNull.Value : Convert.ToInt32(o);
                    }
                    else if (c.ColumnName == Localization2.UiStrings.HnT())
                    {
                        r[c.ColumnName] = ToBool(o);
                    }
                    else
                    {
                        r[c.ColumnName] = o ?? DBNull.Value;
                    }
                }
            }
            dest.Rows.Add(r);
        }
    }

    /// <summary>
    /// Same tail rule as BuildMaterialsSql: the Hnr() paging tail only when limit is above 0.
    /// </summary>
    private static string BuildBundlesSql(string whereClause, int limit = 0)
        => Localization2.UiStrings.Hnt() + whereClause + Localization2.UiStrings.HnU() + (limit > 0 ? Localization2.UiStrings.Hnr() : Localization2.UiStrings.axF());

    /// <summary>
    /// Same steps as AppendMaterialRows with an added composition type parameter. BuildPickerSource
    /// calls it once for bundles and, when recipes are enabled, again for recipes.
    /// </summary>
    private void AppendBundleRows(DataTable result, int storeId, string search, int compositionType, int? categoryId, int limit, int offset, bool posOnly)
    {
        var t = new DataTable();
        var where = Localization2.UiStrings.Hnu();
        if (categoryId is > 0)
        {
            where = Localization2.UiStrings.HnV() + where + Localization2.UiStrings.EU();
        }

        if (posOnly)
        {
            where = PosOnlyFilter(true) + Localization2.UiStrings.CWP() + where + Localization2.UiStrings.EU();
        }

        var p = new List<MySqlParameter>
        {
            new(Localization2.UiStrings.BzO(), storeId),
            new(Localization2.UiStrings.HLQ(), compositionType),
            new(Localization2.UiStrings.axk(), search),
            new(Localization2.UiStrings.GFN(), Localization2.UiStrings.lh() + search + Localization2.UiStrings.lh())
        };
        if (categoryId is > 0)
        {
            p.Add(new MySqlParameter(Localization2.UiStrings.fOT(), categoryId.Value));
        }

        if (limit > 0)
        {
            p.Add(new MySqlParameter(Localization2.UiStrings.cvC(), Math.Max(0, offset)));
            p.Add(new MySqlParameter(Localization2.UiStrings.cvb(), limit));
        }

        _db.GetData(WithOptionalActiveOnlyPrice(BuildBundlesSql(where, limit)), p.ToArray(), t);

        CopyRows(result, t);
    }

    /// <summary>
    /// Builds a new table with the same schema and copies in only the matching rows. The source
    /// table is left unchanged.
    /// </summary>
    private DataTable FilterPickerRowsByType(DataTable source, int invoiceType, bool includeRecipesInCatalog = false, bool posOnly = false)
    {
        var out_ = source.Clone();
        foreach (var dr in source.Rows.Cast<DataRow>().Where(x => MatchesInvoice(x, posOnly, includeRecipesInCatalog, invoiceType)))
        {
            out_.ImportRow(dr);
        }

        return out_;
    }

    /// <summary>يُرجع null عند غياب القيمة أو تعذّر قراءتها.</summary>
    private static bool? ParseCatalogFlag(object? o)
    {
        if (o is null || o == DBNull.Value)
        {
            return null;
        }

        if (o is bool b)
        {
            return b;
        }

        if (o is byte by)
        {
            return by != 0;
        }

        if (o is short s)
        {
            return s != 0;
        }

        if (o is int i)
        {
            return i != 0;
        }

        if (o is long l)
        {
            return l != 0;
        }

        var st = Convert.ToString(o);
        if (int.TryParse(st, out var n))
        {
            return n != 0;
        }

        if (bool.TryParse(st, out var bb))
        {
            return bb;
        }

        return null;
    }

    /// <summary>
    /// The one output shape for every public method. Rows from the SQL only fill the columns whose
    /// names match.
    /// </summary>
    private static DataTable BuildPickerTable()
        => new(Localization2.UiStrings.Hnv())
        {
            Columns =
            {
                { Localization2.UiStrings.bot(), typeof(int) }, { Localization2.UiStrings.UnitIdField(), typeof(int) }, { Localization2.UiStrings.boR(), typeof(int) }, { Localization2.UiStrings.cet(), typeof(int) }, { Localization2.UiStrings.fMp(), typeof(int) }, { Localization2.UiStrings.fMQ(), typeof(int) },
                { Localization2.UiStrings.MZ(), typeof(string) }, { Localization2.UiStrings.My(), typeof(string) }, { Localization2.UiStrings.ItemCodeField(), typeof(string) }, { Localization2.UiStrings.me(), typeof(string) }, { Localization2.UiStrings.fMq(), typeof(string) }, { Localization2.UiStrings.ItemNameField(), typeof(string) }, { Localization2.UiStrings.Hmq(), typeof(string) }, { Localization2.UiStrings.BYo(), typeof(decimal) }, { Localization2.UiStrings.ByJ(), typeof(int) },
                { Localization2.UiStrings.Bze(), typeof(int) }, { Localization2.UiStrings.mf(), typeof(string) }, { Localization2.UiStrings.aXz(), typeof(decimal) }, { Localization2.UiStrings.axA(), typeof(decimal) }, { Localization2.UiStrings.axa(), typeof(decimal) }, { Localization2.UiStrings.axB(), typeof(decimal) }, { Localization2.UiStrings.Hmy(), typeof(decimal) },
                { Localization2.UiStrings.aXZ(), typeof(decimal) }, { Localization2.UiStrings.fMV(), typeof(decimal) }, { Localization2.UiStrings.cJq(), typeof(decimal) }, { Localization2.UiStrings.cJR(), typeof(decimal) }, { Localization2.UiStrings.cJr(), typeof(decimal) }, { Localization2.UiStrings.GOA(), typeof(decimal) }, { Localization2.UiStrings.GOB(), typeof(DateTime) }, { Localization2.UiStrings.hW(), typeof(int) }, { Localization2.UiStrings.Xo(), typeof(string) }, { Localization2.UiStrings.IF(), typeof(decimal) },
                { Localization2.UiStrings.aYc(), typeof(int) }, { Localization2.UiStrings.HnT(), typeof(bool) }, { Localization2.UiStrings.fMR(), typeof(int) }, { Localization2.UiStrings.HHS(), typeof(bool) }, { Localization2.UiStrings.gYj(), typeof(bool) }, { Localization2.UiStrings.gYK(), typeof(bool) }
            }
        };

    /// <summary>
    /// Null and DBNull give 0, which HydratePickedRows reads as no bundle.
    /// </summary>
    private static int ToInt(object? v) => v is null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
    /// <summary>
    /// Unlike ParseCatalogFlag, a missing value gives false. Strings are tried as bool before int.
    /// Example: "True" gives true, "2" gives true, "abc" gives false.
    /// </summary>
    private static bool ToBool(object? v)
    {
        if (v is null || v == DBNull.Value)
        {
            return false;
        }

        if (v is bool b)
        {
            return b;
        }

        if (v is byte bb)
        {
            return bb != 0;
        }

        if (v is short i)
        {
            return i != 0;
        }

        if (v is int ii)
        {
            return ii != 0;
        }

        if (v is long l)
        {
            return l != 0;
        }

        var s = Convert.ToString(v);
        if (bool.TryParse(s, out var pb))
        {
            return pb;
        }

        return int.TryParse(s, out var pi) && pi != 0;
    }

    private static bool MatchesInvoice(DataRow x, bool posOnly, bool includeRecipesInCatalog, int invoiceType)
    {
        // The POS check comes first: with posOnly set, a row whose HnT() value is false is
        // rejected whatever its type.
        if (posOnly && x.Table.Columns.Contains(Localization2.UiStrings.HnT()) && !ToBool(x[Localization2.UiStrings.HnT()]))
        {
            return false;
        }

        var compF = x.Table.Columns.Contains(Localization2.UiStrings.fMp()) ? ToInt(x[Localization2.UiStrings.fMp()]) : 0;
        var compT = x.Table.Columns.Contains(Localization2.UiStrings.fMQ()) ? ToInt(x[Localization2.UiStrings.fMQ()]) : 0;
        // A row is a recipe if either composition column holds type 2. Such a row is kept only
        // when recipes are allowed and the invoice is Sale or SaleReturn.
        if (compF == CompositionTypeRecipe || compT == CompositionTypeRecipe)
        {
            return includeRecipesInCatalog && (invoiceType == InvoiceTypePolicy.Sale || invoiceType == InvoiceTypePolicy.SaleReturn);
        }

        var ptId = ToInt(x[Localization2.UiStrings.aYc()]);
        var catalogFlag = ParseCatalogFlag(x[Localization2.UiStrings.fMR()]);
        var recipeFlag = ToBool(x[Localization2.UiStrings.gYj()]);
        var kitchenFlag = ToBool(x[Localization2.UiStrings.gYK()]);
        var otherFlag = ToBool(x[Localization2.UiStrings.HHS()]);
        var isType1 = ptId == 1;
        // A price type 1 row in POS mode stays only if its catalog flag is explicitly false. A
        // missing flag also rejects it.
        if (posOnly && isType1 && catalogFlag != false)
        {
            return false;
        }

        var isType3 = ptId == 3;
        var isType4OrOther = ptId == 4 || otherFlag;
        var isType5 = ptId == 5;
        // For type 1 rows a missing catalog flag counts as both true and false, so such a row
        // passes both the purchase-side and the sale-side tests. Example: ptId 1 with a null flag
        // is kept for ConsumablePurchase and for ServiceSale.
        var flagMissing = isType1 && !catalogFlag.HasValue;
        var flagTrueOrMissing = isType1 && (catalogFlag.GetValueOrDefault() || flagMissing);
        var flagFalseOrMissing = isType1 && (catalogFlag == false || flagMissing);
        // Price types 0, 2, 3, 4 and 5, or any row with the HHS() flag set, count as general
        // types.
        var generalType = ptId == 0 || ptId == 2 || isType3 || isType4OrOther || isType5;
        switch (invoiceType)
        {
            case InvoiceTypePolicy.Purchase:
            case InvoiceTypePolicy.PurchaseReturn:
                return generalType || flagTrueOrMissing;
            case InvoiceTypePolicy.ConsumablePurchase:
                return flagTrueOrMissing;
            case InvoiceTypePolicy.Sale:
            case InvoiceTypePolicy.SaleReturn:
                // Sale types keep rows whose type 1 catalog flag is false or missing, general
                // types, and rows with the recipe or kitchen flag. Example: ptId 1 with flag true
                // is kept only if one of those two flags is set.
                return flagFalseOrMissing || generalType || recipeFlag || kitchenFlag;
            case InvoiceTypePolicy.ServiceSale:
                return flagFalseOrMissing;
            case InvoiceTypePolicy.OpeningGoods:
            case InvoiceTypePolicy.StockIssue:
                return generalType;
            default:
                // Invoice types not listed here accept every row that reaches this switch.
                return true;
        }
    }
}
