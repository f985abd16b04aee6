/*
 * Reads one item and all its editor sections from MySQL into an ItemEditorAggregate, and serves
 * paged item lists for the editor's search. LoadAggregate fills the header first, which throws
 * when the item row is missing. It then loads units, alternate barcodes attached to those units,
 * store levels, accounts, compositions with their lines, scale settings, pharmacy profile and
 * measure spec, and finally stores a fingerprint of the loaded state. Each section reads columns
 * through the GetString, GetInt, GetDecimal and GetBool helpers, which turn missing columns and
 * DBNull into empty, zero or false.
 */
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    /// <summary>IItemEditorQueryService — reads the ItemEditorAggregate from the DB.</summary>
    public sealed class ItemEditorQueryService : IItemEditorQueryService
    {
        /// <summary>
        /// Shared by every query in this service; the constructor creates a new DatabaseAccess when
        /// none is passed.
        /// </summary>
        private readonly RalveDor.Classes.DatabaseAccess _db;

        /// <summary>
        /// One page of the item editor's item list: the items matching the term (name, code or, when the
        /// table exists, an alternate barcode), with the page clamped to the last one that exists.
        /// </summary>
        public DatabaseModule.ItemEditorListPage ListMasterPage(string term, int pageIndex, int pageSize, bool includeAltBarcodes)
        {
            // A null term is treated as empty. An empty term leaves the filter blank and binds no
            // parameters, so every item is counted and listed.
            term = (term ?? string.Empty).Trim();
            string filter = string.Empty;
            // A factory rather than one array, so the count query and the page query each get
            // their own freshly built MySqlParameter objects.
            Func<MySqlParameter[]> parameters = () => new MySqlParameter[0];
            if (term.Length > 0)
            {
                // The term is LIKE-escaped once, then wrapped with the wildcard on both sides for
                // the contains parameter and only at the end for the prefix parameter.
                string escapedTerm = RalveDor.AppForms.WpfNative.FormKit.EscapeLike(term);
                // The alternate-barcode clause is appended to the search filter only when
                // includeAltBarcodes is true.
                filter = string.Concat(Messages.MessageTexts.ItemsSearchFilter(),
                    includeAltBarcodes ? Messages.MessageTexts.ItemsAltBarcodeFilter() : string.Empty);
                parameters = () => new[]
                {
                    new MySqlParameter(Localization2.UiStrings.ItemsContainsParam(),
                        Localization2.UiStrings.LikeWildcard() + escapedTerm + Localization2.UiStrings.LikeWildcard()),
                    new MySqlParameter(Localization2.UiStrings.ItemsPrefixParam(), escapedTerm + Localization2.UiStrings.LikeWildcard())
                };
            }

            object count = _db.ExecuteScalar(string.Concat(Messages.MessageTexts.ItemsCountQueryHead(), filter, Localization2.UiStrings.CountQuerySuffix()), parameters());
            // A null scalar counts as zero items.
            int total = Convert.ToInt32(count ?? 0);
            // A page size of 0 or less is raised to 1, which also keeps the division below from
            // dividing by zero.
            int size = Math.Max(1, pageSize);
            // The page is clamped to the range 0 to the last page. For example, with total 45 and
            // size 20 the last page is (45-1)/20 = 2, a request for page 5 becomes 2 with offset
            // 40, and HasMoreRows is 60 < 45, false. With total 0, (0-1)/20 truncates to 0, so
            // page 0 is returned. A negative request also becomes 0.
            int page = Math.Max(0, Math.Min(pageIndex, Math.Max(0, (total - 1) / size)));
            var table = new DataTable();
            // Size and offset (page*size) are formatted into the SQL text as integers, while the
            // search term travels only through the parameters.
            _db.GetData(string.Format(Messages.MessageTexts.ItemsPageQueryFormat(),
                Item.EffectiveItemNameSql(Localization2.UiStrings.ItemTableAlias()), filter, size, page * size),
                parameters(), table);
            return new DatabaseModule.ItemEditorListPage
            {
                Rows = table.DefaultView,
                PageIndex = page,
                HasMoreRows = (page + 1) * size < total
            };
        }

        public ItemEditorQueryService(RalveDor.Classes.DatabaseAccess db = null)
        {
            _db = db ?? new RalveDor.Classes.DatabaseAccess();
        }

        public ItemEditorAggregate LoadAggregate(int itemId)
        {
            // Non-positive ids are rejected before any query runs.
            if (itemId <= 0)
            {
                throw new System.ArgumentException(Localization2.UiStrings.Liy(), Localization2.UiStrings.LiZ());
            }

            ItemEditorAggregate aggregate = new ItemEditorAggregate();

            // Load each subsection
            LoadHeader(itemId, aggregate);
            // Units must be loaded before LoadAltBarcodes, which attaches each barcode to an
            // already loaded unit and skips its query when there are no units.
            LoadUnits(itemId, aggregate);
            LoadAltBarcodes(itemId, aggregate);
            LoadStoreLevels(itemId, aggregate);
            LoadOperationalAccounts(itemId, aggregate);
            LoadCompositions(itemId, aggregate);
            LoadScaleSettings(itemId, aggregate);
            LoadPharmacyProfile(itemId, aggregate);
            LoadMeasure(itemId, aggregate);
            // The fingerprint is taken only after all sections are filled, so it covers the
            // complete loaded state.
            aggregate.LoadedFingerprint = global::App.AggregateFingerprint.ComputeFingerprint(aggregate);

            return aggregate;
        }

        /// <summary>
        /// يحمّل مواصفات القياس (إن وُجدت) من MeasureItemService.
        /// إن لم توجد مواصفة: يترك Measure.Enabled=false (وهي الحالة الافتراضية).
        /// </summary>
        private void LoadMeasure(int itemId, ItemEditorAggregate aggregate)
        {
            // Measure is reset to a fresh DTO first, so it is never null even when the schema
            // check or the spec lookup returns early.
            aggregate.Measure = new ItemMeasureSpecDto();

            if (!RalveDor.AppClasses.Items.Measure.MeasureModuleGate.HasSchema())
            {
                // الجدول غير موجود → ارجع المواصفة الفارغة (Enabled=false).
                return;
            }

            var spec = RalveDor.AppClasses.Items.Measure.MeasureItemService.LoadSpec(_db, itemId);
            if (spec == null) return;

            // Only a found spec sets Enabled, and Kind is stored as the enum's integer value.
            aggregate.Measure = new ItemMeasureSpecDto
            {
                Enabled = true,
                Kind = (int)spec.Kind,
                LengthCm = spec.LengthCm,
                WidthCm = spec.WidthCm,
                ThicknessMm = spec.ThicknessMm,
                MeasurePerPiece = spec.MeasurePerPiece,
                MeasureOverridden = spec.MeasureOverridden,
                SaleRoundItemUnitId = spec.SaleRoundItemUnitID
            };
        }

        private void LoadHeader(int itemId, ItemEditorAggregate aggregate)
        {
            DataTable headerTable = new DataTable();
            _db.GetData(
                Localization2.UiStrings.Liz(),
                new[] { new MySqlParameter(Localization2.UiStrings.CvC(), itemId) },
                headerTable);

            // A missing item row throws InvalidOperationException carrying the requested itemId in
            // its Data dictionary, which aborts LoadAggregate before any other section is read.
            if (headerTable.Rows.Count == 0)
            {
                throw new InvalidOperationException(Localization2.UiStrings.LJA())
                {
                    Data = { [Localization2.UiStrings.bot()] = itemId }
                };
            }

            DataRow row = headerTable.Rows[0];
            ItemEditorAggregate target = aggregate;
            // Optional columns fall back when absent. IsActive defaults to true when its column is
            // missing, and VatExempt defaults to false. VatRatePercent becomes null rather than 0
            // when its column is absent or DBNull, keeping "no rate" apart from a zero rate.
            // ShowInPos uses its column when present and not DBNull; otherwise it is true for
            // every item type except 3. For example, type 3 with no ShowInPos value loads as
            // false.
            ItemHeaderDto h = new ItemHeaderDto
            {
                ItemId = itemId,
                Code = GetString(row, Localization2.UiStrings.My()),
                Name = GetString(row, Localization2.UiStrings.MA()),
                LatinName = GetString(row, Localization2.UiStrings.cVG()),
                UseLatinAsDefault = GetBool(row, Localization2.UiStrings.LiN()),
                CategoryId = GetInt(row, Localization2.UiStrings.Bze()),
                ItemType = GetInt(row, Localization2.UiStrings.aYc()),
                IsActive = !headerTable.Columns.Contains(Localization2.UiStrings.tR()) || GetBool(row, Localization2.UiStrings.tR()),
                ShowInPos = (headerTable.Columns.Contains(Localization2.UiStrings.HnT()) && row[Localization2.UiStrings.HnT()] != DBNull.Value)
                    ? GetBool(row, Localization2.UiStrings.HnT())
                    : (GetInt(row, Localization2.UiStrings.aYc()) != 3),
                VatExempt = headerTable.Columns.Contains(Localization2.UiStrings.HqL()) && GetBool(row, Localization2.UiStrings.HqL()),
                VatRatePercent = (headerTable.Columns.Contains(Localization2.UiStrings.Hql()) && row[Localization2.UiStrings.Hql()] != DBNull.Value)
                    ? (decimal?)Convert.ToDecimal(row[Localization2.UiStrings.Hql()])
                    : (decimal?)null
            };
            target.Header = h;
        }

        private void LoadUnits(int itemId, ItemEditorAggregate aggregate)
        {
            DataTable unitsTable = new DataTable();
            _db.GetData(
                Localization2.UiStrings.LJa(),
                new[] { new MySqlParameter(Localization2.UiStrings.CvC(), itemId) },
                unitsTable);

            foreach (DataRow row in unitsTable.Rows)
            {
                // Each unit starts in the Unchanged state. Absent or null columns become empty
                // strings, zeros or false through the helpers.
                aggregate.Units.Add(new ItemUnitDto
                {
                    ItemUnitId = GetInt(row, Localization2.UiStrings.hv()),
                    RowState = ItemEditRowState.Unchanged,
                    UnitId = GetInt(row, Localization2.UiStrings.boR()),
                    UnitName = GetString(row, Localization2.UiStrings.Mz()),
                    PrimaryBarcode = GetString(row, Localization2.UiStrings.MZ()),
                    UnitFactor = GetDecimal(row, Localization2.UiStrings.BYo()),
                    PurPrice = GetDecimal(row, Localization2.UiStrings.aXZ()),
                    SalePrice1 = GetDecimal(row, Localization2.UiStrings.aXz()),
                    SalePrice2 = GetDecimal(row, Localization2.UiStrings.axA()),
                    SalePrice3 = GetDecimal(row, Localization2.UiStrings.axa()),
                    SalePrice4 = GetDecimal(row, Localization2.UiStrings.axB()),
                    Color = GetString(row, Localization2.UiStrings.ayb()),
                    Size = GetString(row, Localization2.UiStrings.fIA()),
                    IsDefault = GetBool(row, Localization2.UiStrings.ByJ()),
                    TracksSerial = GetBool(row, Localization2.UiStrings.Clv()),
                    SerialRequiredOnIn = GetBool(row, Localization2.UiStrings.flG()),
                    SerialRequiredOnOut = GetBool(row, Localization2.UiStrings.flg()),
                    WarrantyMonths = GetInt(row, Localization2.UiStrings.epk()),
                    Notes = GetString(row, Localization2.UiStrings.HA())
                });
            }
        }

        private void LoadAltBarcodes(int itemId, ItemEditorAggregate aggregate)
        {
            if (aggregate.Units.Count == 0) { return; }

            DataTable barcodesTable = new DataTable();
            _db.GetData(
                Localization2.UiStrings.LJB(),
                new[] { new MySqlParameter(Localization2.UiStrings.CvC(), itemId) },
                barcodesTable);

            foreach (DataRow row in barcodesTable.Rows)
            {
                int unitId = GetInt(row, Localization2.UiStrings.hv());
                // Barcodes are matched to units by ItemUnitId with a linear search per row. A row
                // whose unit was not loaded is dropped, and a null barcode id becomes 0.
                ItemUnitDto targetUnit = aggregate.Units.FirstOrDefault(u => u.ItemUnitId == unitId);
                if (targetUnit != null)
                {
                    targetUnit.AlternateBarcodes.Add(new ItemUnitAltBarcodeDto
                    {
                        BarcodeId = row[Localization2.UiStrings.ceP()] == DBNull.Value ? 0L : Convert.ToInt64(row[Localization2.UiStrings.ceP()]),
                        Barcode = GetString(row, Localization2.UiStrings.MZ()),
                        IsActive = GetBool(row, Localization2.UiStrings.tR()),
                        Notes = GetString(row, Localization2.UiStrings.HA())
                    });
                }
            }
        }

        private void LoadStoreLevels(int itemId, ItemEditorAggregate aggregate)
        {
            DataTable storeTable = new DataTable();
            _db.GetData(
                Localization2.UiStrings.LJb(),
                new[] { new MySqlParameter(Localization2.UiStrings.CvC(), itemId) },
                storeTable);

            foreach (DataRow row in storeTable.Rows)
            {
                // OpeningQty and OriginalOpeningQty are both read from the same column, so
                // OriginalOpeningQty keeps the value as loaded.
                aggregate.StoreLevels.Add(new ItemStoreLevelDto
                {
                    StoreId = GetInt(row, Localization2.UiStrings.hW()),
                    ItemUnitId = GetInt(row, Localization2.UiStrings.hv()),
                    RowState = ItemEditRowState.Unchanged,
                    OpeningQty = GetDecimal(row, Localization2.UiStrings.IZo()),
                    OriginalOpeningQty = GetDecimal(row, Localization2.UiStrings.IZo()),
                    CurrentQty = GetDecimal(row, Localization2.UiStrings.hw()),
                    MinQty = GetDecimal(row, Localization2.UiStrings.cJq()),
                    MaxQty = GetDecimal(row, Localization2.UiStrings.cJR()),
                    ReorderQty = GetDecimal(row, Localization2.UiStrings.cJr())
                });
            }
        }

        private void LoadOperationalAccounts(int itemId, ItemEditorAggregate aggregate)
        {
            DataTable accountsTable = new DataTable();
            _db.GetData(
                Localization2.UiStrings.LJC(),
                new[] { new MySqlParameter(Localization2.UiStrings.CvC(), itemId) },
                accountsTable);

            // With no account row the section is still created, with only IsActive set to false,
            // so OperationalAccounts is assigned either way. Otherwise only the first row is used.
            if (accountsTable.Rows.Count == 0)
            {
                aggregate.OperationalAccounts = new ItemOperationalAccountsDto
                {
                    IsActive = false
                };
                return;
            }

            DataRow row = accountsTable.Rows[0];
            aggregate.OperationalAccounts = new ItemOperationalAccountsDto
            {
                RevenueAccountId = GetInt(row, Localization2.UiStrings.gsa()),
                ExpenseAccountId = GetInt(row, Localization2.UiStrings.gsb()),
                CostCenterId = GetInt(row, Localization2.UiStrings.BhT()),
                RawMaterialInventoryAccountId = GetInt(row, Localization2.UiStrings.kFF()),
                UseDirectExpenseOnPurchase = GetBool(row, Localization2.UiStrings.fMR()),
                IsActive = GetBool(row, Localization2.UiStrings.tR()),
                Notes = GetString(row, Localization2.UiStrings.HA())
            };
        }

        private void LoadCompositions(int itemId, ItemEditorAggregate aggregate)
        {
            // The bundle sale price select fragment depends on whether the schema has that column.
            // Either way, BundleSalePrice goes through GetDecimal, which gives 0 if the column is
            // absent from the result.
            string bundlePriceSelect = RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.HasBundleSalePriceColumn(_db)
                ? Localization2.UiStrings.LJD()
                : Localization2.UiStrings.LJc();
            DataTable compositionsTable = new DataTable();
            _db.GetData(
                Localization2.UiStrings.LJd() + bundlePriceSelect + Localization2.UiStrings.LJE(),
                new[] { new MySqlParameter(Localization2.UiStrings.CvC(), itemId) },
                compositionsTable);

            // Without compositions the lines query is skipped.
            if (compositionsTable.Rows.Count == 0) { return; }

            // All lines of the item are fetched in one query and distributed below by composition
            // id, so each composition scans the whole line table.
            DataTable linesTable = new DataTable();
            _db.GetData(
                Localization2.UiStrings.LJe(),
                new[] { new MySqlParameter(Localization2.UiStrings.CvC(), itemId) },
                linesTable);

            foreach (DataRow row in compositionsTable.Rows)
            {
                long compositionId = row[Localization2.UiStrings.cet()] == DBNull.Value ? 0L : Convert.ToInt64(row[Localization2.UiStrings.cet()]);
                // Mode 2 maps to MenuComponent and 1 to Kit. Every other value, including 0 from a
                // missing or null column, maps to Recipe.
                int modeValue = GetInt(row, Localization2.UiStrings.fMp());
                ItemCompositionDto compositionDto = new ItemCompositionDto
                {
                    CompositionId = compositionId,
                    Mode = modeValue == 2 ? ItemCompositionMode.MenuComponent : modeValue == 1 ? ItemCompositionMode.Kit : ItemCompositionMode.Recipe,
                    ParentItemUnitId = GetInt(row, Localization2.UiStrings.BbX()),
                    Name = GetString(row, Localization2.UiStrings.HNC()),
                    PickerCaption = GetString(row, Localization2.UiStrings.HNc()),
                    SaleVariantCode = GetString(row, Localization2.UiStrings.HND()),
                    SaleVariantBarcode = GetString(row, Localization2.UiStrings.HNd()),
                    BundleSalePrice = GetDecimal(row, Localization2.UiStrings.Hmy()),
                    OutputQty = GetDecimal(row, Localization2.UiStrings.BbY()),
                    IsActive = GetBool(row, Localization2.UiStrings.tR()),
                    Notes = GetString(row, Localization2.UiStrings.HA())
                };

                foreach (DataRow lineRow in linesTable.Rows)
                {
                    long lineCompositionId = lineRow[Localization2.UiStrings.cet()] == DBNull.Value ? 0L : Convert.ToInt64(lineRow[Localization2.UiStrings.cet()]);
                    // Matching lines are added in the order the lines query returned them.
                    if (lineCompositionId != compositionId) { continue; }

                    compositionDto.Lines.Add(new ItemCompositionLineDto
                    {
                        ComponentItemUnitId = GetInt(lineRow, Localization2.UiStrings.Bbx()),
                        Qty = GetDecimal(lineRow, Localization2.UiStrings.hw()),
                        WastePct = GetDecimal(lineRow, Localization2.UiStrings.Bby()),
                        SortOrder = GetInt(lineRow, Localization2.UiStrings.bxt()),
                        PricingMode = GetInt(lineRow, Localization2.UiStrings.Cid()),
                        LineDiscountPct = GetDecimal(lineRow, Localization2.UiStrings.HLn()),
                        LineDiscountValue = GetDecimal(lineRow, Localization2.UiStrings.HLO()),
                        IsFree = GetBool(lineRow, Localization2.UiStrings.HLo()),
                        Notes = GetString(lineRow, Localization2.UiStrings.HA())
                    });
                }

                aggregate.Compositions.Add(compositionDto);
            }
        }

        private void LoadScaleSettings(int itemId, ItemEditorAggregate aggregate)
        {
            DataTable scaleTable = new DataTable();
            _db.GetData(
                Localization2.UiStrings.LJF(),
                new[] { new MySqlParameter(Localization2.UiStrings.CvC(), itemId) },
                scaleTable);

            foreach (DataRow row in scaleTable.Rows)
            {
                aggregate.ScaleSettings.Add(new ItemScaleSettingDto
                {
                    ItemUnitId = GetInt(row, Localization2.UiStrings.hv()),
                    ScaleProfileId = GetInt(row, Localization2.UiStrings.cev()),
                    ScalePlu = GetString(row, Localization2.UiStrings.fIC()),
                    LabelPrintName = GetString(row, Localization2.UiStrings.HpF()),
                    AcceptScaleLabel = GetBool(row, Localization2.UiStrings.Hpf()),
                    AllowManualSale = GetBool(row, Localization2.UiStrings.HpG()),
                    PreventMergeLines = GetBool(row, Localization2.UiStrings.Hpg()),
                    PriceSource = GetInt(row, Localization2.UiStrings.HpH()),
                    IsActive = GetBool(row, Localization2.UiStrings.tR()),
                    Notes = GetString(row, Localization2.UiStrings.HA())
                });
            }
        }

        private void LoadPharmacyProfile(int itemId, ItemEditorAggregate aggregate)
        {
            DataTable pharmaTable = new DataTable();
            _db.GetData(
                Localization2.UiStrings.GBQ(),
                new[] { new MySqlParameter(Localization2.UiStrings.CvC(), itemId) },
                pharmaTable);

            // With no pharmacy row, Pharmacy is left as the aggregate already had it.
            if (pharmaTable.Rows.Count == 0) { return; }

            DataRow row = pharmaTable.Rows[0];
            // Negative DefaultExpiryAlertDays values are clamped to 0; for example, -5 loads as 0.
            aggregate.Pharmacy = new ItemPharmacyProfileDto
            {
                IsEnabled = GetBool(row, Localization2.UiStrings.FA()),
                ScientificName = GetString(row, Localization2.UiStrings.GBK()),
                ActiveIngredient = GetString(row, Localization2.UiStrings.Cyu()),
                Concentration = GetString(row, Localization2.UiStrings.CyV()),
                Alternatives = GetString(row, Localization2.UiStrings.GBk()),
                Dosage = GetString(row, Localization2.UiStrings.GBL()),
                Manufacturer = GetString(row, Localization2.UiStrings.CyW()),
                PharmaCompany = GetString(row, Localization2.UiStrings.GBl()),
                PharmaForm = GetString(row, Localization2.UiStrings.Cyv()),
                PharmaCategory = GetString(row, Localization2.UiStrings.GBM()),
                StorageConditions = GetString(row, Localization2.UiStrings.GBm()),
                Notes = GetString(row, Localization2.UiStrings.HA()),
                PrescriptionRequired = GetBool(row, Localization2.UiStrings.GBN()),
                ControlledDrug = GetBool(row, Localization2.UiStrings.GBn()),
                ColdStorage = GetBool(row, Localization2.UiStrings.GBO()),
                DefaultExpiryAlertDays = Math.Max(0, GetInt(row, Localization2.UiStrings.GBo()))
            };
        }

        private static string GetString(DataRow row, string column)
        {
            // A missing column or DBNull yields an empty string, never null, so loaded text
            // members such as Code and Name are never null.
            return row.Table.Columns.Contains(column)
                && row[column] != DBNull.Value
                ? Convert.ToString(row[column]) ?? string.Empty
                : string.Empty;
        }

        private static int GetInt(DataRow row, string column)
        {
            // A missing column or DBNull gives 0. Present values go through Convert.ToInt32, which
            // throws on text that is not a number.
            return (row.Table.Columns.Contains(column) && row[column] != DBNull.Value)
                ? Convert.ToInt32(row[column])
                : 0;
        }

        private static decimal GetDecimal(DataRow row, string column)
        {
            // Same fallback as GetInt, yielding 0m.
            return (row.Table.Columns.Contains(column) && row[column] != DBNull.Value)
                ? Convert.ToDecimal(row[column])
                : 0m;
        }

        private static bool GetBool(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return false;
            }
            object val = row[column];
            // Non-bool values are parsed as decimal with the current culture, so 1, "1" or "2" are
            // true and 0 or "0" are false. Text that is not a number is true only when it equals
            // the BIx() string, ignoring case.
            if (val is bool bval) { return bval; }
            return decimal.TryParse(Convert.ToString(val), out decimal numericValue)
                ? numericValue != decimal.Zero
                : string.Equals(Convert.ToString(val), Localization2.UiStrings.BIx(), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Result types of the item editor's list queries.</summary>
    public static class DatabaseModule
    {
        /// <summary>
        /// Holds one page of ListMasterPage. Rows views the page's DataTable, and PageIndex is the
        /// page after clamping, which may differ from the request. HasMoreRows tells whether rows
        /// exist past this page.
        /// </summary>
        public sealed class ItemEditorListPage
        {
            public DataView Rows { get; set; }
            public int PageIndex { get; set; }
            public bool HasMoreRows { get; set; }
        }
    }
}
