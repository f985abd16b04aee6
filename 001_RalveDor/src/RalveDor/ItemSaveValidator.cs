/*
 * Checks an item editor aggregate before saving and collects every problem into one result object
 * instead of stopping at the first. Validate runs the section checks in a fixed order: header,
 * units, store levels, accounts, compositions, scale settings and measure settings. The unit check
 * returns the list of usable unit rows with their grid indices, and the store, composition, scale
 * and measure checks take that list as their reference set of units. Database lookups go through
 * the injected checks object. Each message carries a section title and, where it concerns a grid
 * row, that row's zero-based index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor
{
    /// <summary>
    /// Holds no state beyond the database checks object, so one instance can validate many
    /// aggregates in turn.
    /// </summary>
    public sealed class ItemSaveValidator
    {
        /// <summary>
        /// Section titles passed with every error or warning so each message is grouped under the
        /// editor section it belongs to.
        /// </summary>
        private const string SecIdentity = "التعريف";
        private const string SecUnits = "الوحدات والأسعار";
        private const string SecStores = "المخازن";
        private const string SecAccounts = "الحسابات";
        private const string SecComposition = "التركيب";
        private const string SecScale = "الميزان";
        private const string SecPharmacy = "البيانات الطبية";
        private const string SecMeasure = "القياس والتعبئة";

        /// <summary>
        /// Public so other code can show the same text; inside this class it is raised for a
        /// Service item that has neither a revenue nor an expense account id above zero.
        /// </summary>
        public const string ServiceAccountRequiredMessage = "الصنف الخدمي يجب أن يحمل حساباً تشغيلياً واحداً يُعلن طبيعته: «حساب الإيراد التشغيلي» إن كان خدمةً تُباع (فاتورة بيع خدمات)، أو «حساب المصروف التشغيلي» إن كان خدمةً أو مستلزَماً يُشترى ويُحمَّل مصروفاً مباشرةً (فاتورة شراء مستهلك). بلا أحدهما لا يعرف النظامُ طبيعته فيعامله خدمةً إيرادية بالافتراض: سطرُ الشراء المستهلك يُرفَض وقت الترحيل لأنه لا يجد حساب مصروف، أو يُرحَّل على حسابٍ مركزيٍّ لم تقصده - ولا يظهر الخللُ إلا في القوائم المالية بعد أن تُرحَّل فواتير.";

        private readonly IItemEditorDbChecks _db;

        public ItemSaveValidator(IItemEditorDbChecks dbChecks)
        {
            // A null dependency fails here at construction rather than later on the first database
            // lookup.
            _db = dbChecks ?? throw new ArgumentNullException(nameof(dbChecks));
        }

        /// <summary>
        /// Returns a result even for a null aggregate; in that case it holds one identity-section
        /// error with no row index and no other check runs.
        /// </summary>
        public ItemValidationResult Validate(ItemEditorAggregate a)
        {
            var r = new ItemValidationResult();
            if (a == null) { r.AddError(SecIdentity, "النموذج فارغ.", null); return r; }

            ValidateHeader(a, r);
            // Must run before the checks below: they read the returned real units, and a unit row
            // rejected for a missing or unknown unit is left out of that list, so references to it
            // are reported as missing.
            var realUnits = ValidateUnits(a, r);
            ValidateStoreLevels(a, realUnits, r);
            ValidateAccounts(a, r);
            ValidateComposition(a, realUnits, r);
            ValidateScaleSettings(a, realUnits, r);
            ValidateMeasure(a, realUnits, r);
            return r;
        }

        /// <summary>
        /// Runs only when measure settings exist and are enabled; each failed rule adds its own
        /// error and checking goes on, so one bad setting can produce several messages.
        /// </summary>
        private static void ValidateMeasure(ItemEditorAggregate a,
            List<(int Index, ItemUnitDto Unit)> realUnits, ItemValidationResult r)
        {
            var m = a.Measure;
            if (m == null || !m.Enabled) return;

            // A missing header counts as Stockable, so in that case the item-type rule does not
            // fire.
            int itemType = a.Header == null ? (int)ItemType.Stockable : a.Header.ItemType;
            switch ((ItemType)itemType)
            {
                case ItemType.Stockable:
                case ItemType.Assembly:
                    break;
                default:
                    r.AddError(SecMeasure, "القياس والتعبئة متاحان للصنف المخزوني والمُركَّب فقط.", null);
                    break;
            }
            if (m.Kind != (int)RalveDor.AppClasses.Items.Measure.MeasureKind.Length
                && m.Kind != (int)RalveDor.AppClasses.Items.Measure.MeasureKind.Area)
                r.AddError(SecMeasure, "نوع القياس يجب أن يكون «متر طولي» أو «متر مربع».", null);
            if (m.LengthCm <= 0)
                r.AddError(SecMeasure, "الطول المعياري لكل قطعة يجب أن يكون أكبر من صفر.", null);
            // Only Area needs a width; Length needs only the piece length and the quantity per
            // piece.
            if (m.Kind == (int)RalveDor.AppClasses.Items.Measure.MeasureKind.Area
                && (!m.WidthCm.HasValue || m.WidthCm.Value <= 0))
                r.AddError(SecMeasure, "نوع القياس «متر مربع» يلزمه عرضٌ على الأقل للقطعة.", null);
            if (m.MeasurePerPiece <= 0)
                r.AddError(SecMeasure, "الكمية المعيارية لكل قطعة يجب أن تكون أكبر من صفر.", null);

            var mUnits = (realUnits ?? new List<(int Index, ItemUnitDto Unit)>())
                .Select(x => x.Unit).Where(u => u != null).ToList();
            // True when at least one factor-1 unit also has a measure unit name; it decides which
            // factor-1 units count as the base below.
            bool metreBase = mUnits.Any(f => f.UnitFactor == 1m
                && RalveDor.AppClasses.Items.Measure.MeasureCalculator.IsMeasureUnitName(f.UnitName));
            // The base unit must be unique. With metreBase, only factor-1 units with a measure
            // name count, so a metre at factor 1 next to a non-measure unit at factor 1 gives a
            // count of 1 and passes. Without it, every factor-1 unit counts, so two of them give 2
            // and fail.
            if (mUnits.Count(f => f.UnitFactor == 1m && (!metreBase
                || RalveDor.AppClasses.Items.Measure.MeasureCalculator.IsMeasureUnitName(f.UnitName)))
                != 1)
                r.AddError(SecMeasure, "يجب تحديد وحدة أساسية واحدة من بين أصناف الصنف "
                    + "(بمعامل ١، وهي وحدة القياس).", null);

            // Builds the calculator's view of the item from the edited values, so the structure
            // check and the opening-balance checks below judge unsaved data rather than stored
            // rows.
            var info = new RalveDor.AppClasses.Items.Measure.MeasureItemInfo
            {
                Spec = new RalveDor.AppClasses.Items.Measure.MeasureSpec
                {
                    Kind = (RalveDor.AppClasses.Items.Measure.MeasureKind)m.Kind,
                    MeasurePerPiece = m.MeasurePerPiece
                }
            };
            info.SetUnits(mUnits.Select(f => new RalveDor.AppClasses.Items.Measure.MeasureUnit
            {
                ItemUnitID = f.ItemUnitId,
                UnitName = f.UnitName,
                Factor = f.UnitFactor
            }));
            string structureError = RalveDor.AppClasses.Items.Measure.MeasureCalculator
                .StructureError(info);
            if (structureError != null) r.AddError(SecMeasure, structureError, null);

            // Only opening balances that are new, or whose quantity differs from the loaded value,
            // are checked, so an unchanged older balance is not flagged again. Zero balances are
            // skipped.
            foreach (var lv in a.StoreLevels.Where(x => x.RowState != ItemEditRowState.Deleted
                && x.OpeningQty > 0
                && (x.RowState == ItemEditRowState.Added || x.OpeningQty != x.OriginalOpeningQty)))
            {
                var unit = info.FindUnit(lv.ItemUnitId);
                // A balance whose unit is not the base unit gets one error and skips the
                // whole-piece test.
                if (!info.IsBaseUnit(unit))
                {
                    r.AddError(SecMeasure, "رصيد افتتاحي بوحدةٍ مشتقة: الرصيد يُدخَل بالمتر دائماً، "
                        + "أدخِل بوحدة القياس وستُشتق الأصناف تلقائياً.", null);
                    continue;
                }
                // The whole-piece test needs a positive quantity per piece and a base unit that is
                // a measure unit.
                if (m.MeasurePerPiece > 0 && info.BaseIsMeasureUnit)
                {
                    decimal pieces = info.PiecesFromBase(lv.OpeningQty);
                    // The tolerance absorbs decimal rounding: 3.0000001 pieces passes, while
                    // 3.333… is off by about 0.333 and is flagged.
                    if (Math.Abs(pieces - Math.Round(pieces)) > 0.000001m)
                        r.AddError(SecMeasure, "الرصيد الافتتاحي بغير مضاعف القطعة "
                            + "(أصل الرصيد يجب أن يكون عدداً مكتملاً من القطع).", null);
                }
            }
            if (mUnits.Any(f => f.TracksSerial))
                r.AddError(SecMeasure, "نوع القياس والتتبع بالسريال لا يجتمعان.", null);
            // A null or zero id means no sale rounding unit was chosen, so nothing is checked.
            int? roundId = m.SaleRoundItemUnitId;
            if (roundId.HasValue && roundId.Value != 0)
            {
                var roundUnit = mUnits.FirstOrDefault(f => f.ItemUnitId == roundId.Value);
                // The rounding unit must be one of the real units and must not be the base unit
                // under the rule used for the base-unit count above.
                if (roundUnit == null || (roundUnit.UnitFactor == 1m
                    && (!metreBase || RalveDor.AppClasses.Items.Measure.MeasureCalculator
                        .IsMeasureUnitName(roundUnit.UnitName))))
                    r.AddError(SecMeasure, "وحدة التقريب في البيع يجب أن تكون "
                        + "عبوةً مشتقة، فالبيع بالمتر مباشرةً لا يُقرَّب.", null);
            }
        }

        /// <summary>
        /// Reads the header without a null check; the code and category checks make database
        /// lookups.
        /// </summary>
        private void ValidateHeader(ItemEditorAggregate a, ItemValidationResult r)
        {
            var h = a.Header;
            if (string.IsNullOrWhiteSpace(h.Name))
                r.AddError(SecIdentity, "اسم الصنف العربي مطلوب.");
            if (h.UseLatinAsDefault && string.IsNullOrWhiteSpace(h.LatinName))
                r.AddError(SecIdentity, "اسم الصنف اللاتيني مطلوب عند تفعيل استخدامه.");
            if (h.CategoryId <= 0)
                r.AddError(SecIdentity, "مجموعة الصنف مطلوبة.");
            else if (!_db.CategoryExists(h.CategoryId))
                r.AddError(SecIdentity, "مجموعة الصنف المختارة غير موجودة.");

            string code = (h.Code ?? string.Empty).Trim();
            // An empty code is not checked; passing the item's id lets the lookup tell this item's
            // own code apart from another item's.
            if (code.Length > 0 && _db.IsItemCodeUsed(code, h.ItemId))
                r.AddError(SecIdentity, "كود الصنف «" + code + "» مستخدم لصنفٍ آخر.");

            // Accepts item type values 0 through 5 only.
            if (h.ItemType < 0 || h.ItemType > 5)
                r.AddError(SecIdentity, "نوع الصنف الوظيفي غير مُعرَّف.");

            if (h.VatRatePercent.HasValue
                && (h.VatRatePercent.Value < 0 || h.VatRatePercent.Value > 100))
                r.AddError(SecIdentity, "نسبة ضريبة القيمة المضافة لا يمكن أن تكون "
                    + "أقل من 0 أو تزيد على 100.");
            // Only a warning: the exemption wins and the fixed rate stays stored but is not
            // applied.
            if (h.VatExempt && h.VatRatePercent.HasValue && h.VatRatePercent.Value > 0)
                r.AddWarning(SecIdentity, "الصنف معفى من الضريبة مع تثبيت نسبة — النسبة لن تُستخدم.");
        }

        /// <summary>
        /// Returns the unit rows that passed the unit-id checks, each paired with its index in the
        /// units grid; later sections use this list.
        /// </summary>
        private List<(int Index, ItemUnitDto Unit)> ValidateUnits(
            ItemEditorAggregate a, ItemValidationResult r)
        {
            var realUnits = new List<(int, ItemUnitDto)>();
            // One map for primary and alternate barcodes, compared case-insensitively, holding the
            // row where each barcode first appeared; a barcode may appear once in the whole
            // screen.
            var barcodeRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < a.Units.Count; i++)
            {
                var u = a.Units[i];
                // Deleted rows and rows with nothing filled in are neither validated nor counted
                // as real units.
                if (u.RowState == ItemEditRowState.Deleted || u.IsCompletelyEmpty) continue;

                if (u.UnitId <= 0)
                {
                    r.AddError(SecUnits, "يجب اختيار الوحدة لهذا الصف.", rowIndex: i);
                    // A row without a valid unit is skipped at once, so its barcode and price
                    // checks do not run and it never reaches the real-unit list.
                    continue;
                }
                if (!_db.UnitExists(u.UnitId))
                {
                    r.AddError(SecUnits, "الوحدة المختارة لا تحتوي على علاقة صحيحة.", rowIndex: i);
                    continue;
                }

                string pb = (u.PrimaryBarcode ?? string.Empty).Trim();
                if (pb.Length == 0)
                    r.AddError(SecUnits, "الباركود الأساسي مطلوب لكل صف وحدة فعلي.", rowIndex: i);
                else
                {
                    if (barcodeRows.TryGetValue(pb, out int prev))
                        r.AddError(SecUnits, string.Format(
                            "الباركود «{0}» مكرر في الصف {1} داخل شاشة الصنف.", pb, prev + 1), rowIndex: i);
                    else
                        barcodeRows[pb] = i;

                    // The row's own item unit id is passed so the global lookup can tell its own
                    // saved barcode apart from another item's.
                    if (_db.IsBarcodeUsedGlobally(pb, u.ItemUnitId))
                        r.AddError(SecUnits, "الباركود «" + pb + "» مستخدم في صنفٍ آخر.", rowIndex: i);
                }

                if (u.UnitFactor <= 0)
                    r.AddError(SecUnits, "معامل التحويل يجب أن يكون أكبر من صفر.", rowIndex: i);
                if (u.PurPrice < 0 || u.SalePrice1 < 0 || u.SalePrice2 < 0 || u.SalePrice3 < 0 || u.SalePrice4 < 0)
                    r.AddError(SecUnits, "الأسعار لا يمكن أن تكون سالبة.", rowIndex: i);
                if (u.WarrantyMonths < 0 || u.WarrantyMonths > 1200)
                    r.AddError(SecUnits, "مدة الضمان بالأشهر خارج النطاق.", rowIndex: i);

                if (u.TracksSerial && !u.SerialRequiredOnIn && !u.SerialRequiredOnOut)
                    r.AddWarning(SecUnits, "السيريال مفعّل مع عدم الإلزام بالإدخال/السحب على نفس الصف.", rowIndex: i);
                if (!u.TracksSerial && u.WarrantyMonths > 0)
                    r.AddWarning(SecUnits, "مدة الضمان مُدخلة مع عدم تفعيل تتبع السيريال.", rowIndex: i);

                // Checked only when both prices are above zero, so an unset price never triggers
                // it.
                if (u.PurPrice > 0 && u.SalePrice1 > 0 && u.SalePrice1 < u.PurPrice)
                    r.AddWarning(SecUnits, "سعر التجزئة الأول (" + u.SalePrice1.ToString("N2")
                        + ") أدنى من سعر الشراء (" + u.PurPrice.ToString("N2") + ").", rowIndex: i);

                // Alternate barcodes share the duplicate map with primaries, so an alternate that
                // equals any primary or alternate on the screen is an error, even on its own row.
                for (int ai = 0; ai < u.AlternateBarcodes.Count; ai++)
                {
                    var ab = u.AlternateBarcodes[ai];
                    string bc = (ab.Barcode ?? string.Empty).Trim();
                    if (bc.Length == 0)
                    {
                        r.AddError(SecUnits, string.Format("الباركود البديل في الصف {0} فارغ.", i + 1), rowIndex: i);
                        continue;
                    }
                    if (barcodeRows.TryGetValue(bc, out int seen))
                        r.AddError(SecUnits, "الباركود البديل «" + bc + "» مكرر داخل شاشة الصنف.", rowIndex: i);
                    else
                        barcodeRows[bc] = i;

                    // Only active alternates are looked up globally; inactive ones are still
                    // checked for blanks and on-screen duplicates.
                    if (ab.IsActive && _db.IsBarcodeUsedGlobally(bc, u.ItemUnitId))
                        r.AddError(SecUnits, "الباركود البديل «" + bc + "» مستخدم في صنفٍ آخر.", rowIndex: i);
                }

                // Rows with barcode, factor or price errors are still added; only a missing or
                // unknown unit leaves a row out.
                realUnits.Add((i, u));
            }

            // Exactly one default unit is required; these branches report zero rows, no default,
            // or more than one default, and at most one of them fires.
            if (realUnits.Count == 0)
                r.AddError(SecUnits, "يجب إضافة وحدة واحدة على الأقل قبل الحفظ.");
            else if (!realUnits.Any(x => x.Item2.IsDefault))
                r.AddError(SecUnits, "يجب تحديد وحدة افتراضية واحدة على الأقل.");
            else if (realUnits.Count(x => x.Item2.IsDefault) > 1)
                r.AddError(SecUnits, "لا يمكن تحديد أكثر من وحدة واحدة كافتراضية.");

            // One error per repeated unit, attached to the first row that uses it.
            foreach (var g in realUnits.Where(x => x.Item2.UnitId > 0)
                .GroupBy(x => x.Item2.UnitId).ToList())
            {
                if (g.Count() > 1)
                    r.AddError(SecUnits, "لا يمكن تكرار نفس الوحدة في أكثر من صفٍ داخل شاشة الصنف.",
                        rowIndex: g.First().Item1);
            }

            return realUnits;
        }

        private void ValidateStoreLevels(
            ItemEditorAggregate a, List<(int Index, ItemUnitDto Unit)> realUnits, ItemValidationResult r)
        {
            // Store rows may only point at item unit ids from the real-unit list built by the unit
            // check.
            var unitIds = new HashSet<int>(realUnits.Select(x => x.Unit.ItemUnitId));
            var dedupe = new HashSet<string>();

            for (int i = 0; i < a.StoreLevels.Count; i++)
            {
                var lv = a.StoreLevels[i];
                if (lv.RowState == ItemEditRowState.Deleted || lv.IsCompletelyEmpty) continue;

                // Store, unit presence and unit ownership are checked in order, and each failure
                // ends that row's checks, so a row gets at most one of these errors.
                if (lv.StoreId <= 0)
                {
                    r.AddError(SecStores, "يجب اختيار المخزن.", rowIndex: i);
                    continue;
                }
                if (!_db.StoreExists(lv.StoreId))
                {
                    r.AddError(SecStores, "المخزن المختار غير موجود.", rowIndex: i);
                    continue;
                }
                if (lv.ItemUnitId == 0)
                {
                    r.AddError(SecStores, "يجب اختيار الوحدة لهذا الصف.", rowIndex: i);
                    continue;
                }
                if (!unitIds.Contains(lv.ItemUnitId))
                {
                    r.AddError(SecStores, "الوحدة المختارة غير موجودة داخل شاشة الصنف.", rowIndex: i);
                    continue;
                }

                // Store and unit together form the key, so the same store may appear again with
                // another unit.
                string key = lv.StoreId + "|" + lv.ItemUnitId;
                if (!dedupe.Add(key))
                    r.AddError(SecStores, "تكرار نفس المخزن مع نفس الوحدة مرتين.", rowIndex: i);

                if (lv.OpeningQty < 0) r.AddError(SecStores, "الرصيد الافتتاحي لا يمكن أن يكون سالباً.", rowIndex: i);
                if (lv.MinQty < 0 || lv.MaxQty < 0 || lv.ReorderQty < 0)
                    r.AddError(SecStores, "حدود المخزون لا يمكن أن تكون سالبة.", rowIndex: i);
                // A maximum of zero means no maximum, so the minimum is compared only against a
                // positive maximum.
                if (lv.MaxQty > 0 && lv.MinQty > lv.MaxQty)
                    r.AddError(SecStores, "الحد الأدنى لا يمكن أن يكون أكبر من الحد الأقصى.", rowIndex: i);
                if (lv.ReorderQty > 0 && lv.MaxQty > 0 && lv.ReorderQty > lv.MaxQty)
                    r.AddWarning(SecStores, "حد إعادة الطلب أكبر من الحد الأقصى.", rowIndex: i);
            }

            // Raised once for the whole grid, not per row, when an item type that is not
            // stock-tracked has any live row with a positive opening balance.
            if (!ItemTypePolicy.IsStockTracked(a.Header.ItemType) && a.StoreLevels.Any(x =>
                       x.RowState != ItemEditRowState.Deleted && !x.IsCompletelyEmpty && x.OpeningQty > 0))
                r.AddError(SecStores, "صنف من نوع " + ItemTypePolicy.GetDisplayName(a.Header.ItemType)
                    + " لا يَحمِل صفوف مخزن مباشرة "
                    + "— المخزن يَقتنيه صنفه المخزوني الأب أو الميزان.");

            // For expiry-tracked types only new or changed positive balances are rejected, so a
            // balance already loaded with the item passes.
            if (Item.IsExpiryTrackedItemType(a.Header.ItemType) && a.StoreLevels.Any(x =>
                x.RowState != ItemEditRowState.Deleted && !x.IsCompletelyEmpty && x.OpeningQty > 0
                && x.OpeningQty != x.OriginalOpeningQty))
                r.AddError(SecStores, "أصناف التصنيع المتبقية والعينات المجانية تدخل الرصيد الافتتاحي دائماً من شاشة الدفعات المستقلة فقط.");
        }

        private void ValidateAccounts(ItemEditorAggregate a, ItemValidationResult r)
        {
            // A missing accounts object is treated as a new empty one so the checks below do not
            // meet null.
            var acc = a.OperationalAccounts ?? new ItemOperationalAccountsDto();
            if (a.Header != null && a.Header.ItemType == (int)ItemType.Service
                && acc.RevenueAccountId <= 0 && acc.ExpenseAccountId <= 0)
                r.AddError(SecAccounts, ServiceAccountRequiredMessage);

            // Together with the Service rule above, a Service item must carry exactly one of the
            // revenue and expense accounts.
            if (acc.RevenueAccountId > 0 && acc.ExpenseAccountId > 0)
                r.AddError(SecAccounts, "لا يمكن تحديد حساب ربح وحساب خسارة معاً - التحضير للصنف الواحد مسار واحد.");
            if (acc.RevenueAccountId > 0 && !_db.AccountExists(acc.RevenueAccountId))
                r.AddError(SecAccounts, "حساب الربح المحدد غير موجود.");
            if (acc.ExpenseAccountId > 0 && !_db.AccountExists(acc.ExpenseAccountId))
                r.AddError(SecAccounts, "حساب الخسارة المحدد غير موجود.");
            if (acc.CostCenterId > 0 && !_db.CostCenterExists(acc.CostCenterId))
                r.AddError(SecAccounts, "مركز التكلفة المحدد غير موجود.");
            // When set, this account must exist and the item type must be Raw; both can fail and
            // give two errors.
            if (acc.RawMaterialInventoryAccountId > 0)
            {
                if (!_db.AccountExists(acc.RawMaterialInventoryAccountId))
                    r.AddError(SecAccounts, "حساب المخزون المحدد تحت أصناف التصنيع غير موجود.");
                if (a.Header != null && a.Header.ItemType != (int)ItemType.Raw)
                    r.AddError(SecAccounts, "حساب المخزون الخاص بأصناف التصنيع مُخصص لصنف «خامة للتصنيع» فقط. "
                        + "نوع الصنف الحالي: " + ItemTypePolicy.GetDisplayName(a.Header.ItemType) + ".");
            }
            // A direct-expense purchase needs an expense account id above zero.
            if (acc.UseDirectExpenseOnPurchase && acc.ExpenseAccountId <= 0)
                r.AddError(SecAccounts, "الصنف مُحدد للإدخال المباشر في المصروف - مطلوب "
                    + "حساب مصروفٍ تشغيليٍّ لحمله، وإلا يعجز الترحيل عن وصفه فيضيع الإدخال.");
        }

        private void ValidateComposition(
            ItemEditorAggregate a, List<(int Index, ItemUnitDto Unit)> realUnits, ItemValidationResult r)
        {
            // A null or empty list means the item has no composition, which is allowed.
            if (a.Compositions == null || a.Compositions.Count == 0) return;

            var parentsSeen = new HashSet<string>();
            foreach (var c in a.Compositions)
            {
                if (c == null || c.Mode == ItemCompositionMode.None) continue;
                // Mode plus parent unit forms the key, so a parent unit can have one composition
                // per mode; entries with mode None are skipped.
                string key = ((int)c.Mode) + "|" + c.ParentItemUnitId;
                if (!parentsSeen.Add(key))
                    r.AddError(SecComposition, "يوجد أكثر من تركيب مكرر لنفس الوحدة الأب وفق نفس النوع.");

                ValidateSingleComposition(a, c, realUnits, r);
            }
        }

        /// <summary>
        /// Checks one composition against this item's real units; a component unit that is not
        /// local is looked up in the database.
        /// </summary>
        private void ValidateSingleComposition(
            ItemEditorAggregate a, ItemCompositionDto c, List<(int Index, ItemUnitDto Unit)> realUnits, ItemValidationResult r)
        {
            var realUnitIds = new HashSet<int>(realUnits.Select(x => x.Unit.ItemUnitId));

            // A parent unit id of zero or one outside the real units gives the same error.
            if (c.ParentItemUnitId == 0 || (c.ParentItemUnitId != 0 && !realUnitIds.Contains(c.ParentItemUnitId)))
                r.AddError(SecComposition, "الوحدة الأب للتركيب مطلوبة، وتُختار من بين الوحدات الحقيقية فقط.");
            if (c.OutputQty <= 0)
                r.AddError(SecComposition, "الكمية الأساسية الناتجة من التركيب يجب أن تكون أكبر من صفر.");

            var realLines = new List<(int, ItemCompositionLineDto)>();
            var dup = new HashSet<int>();
            for (int i = 0; i < c.Lines.Count; i++)
            {
                var ln = c.Lines[i];
                if (ln.IsCompletelyEmpty) continue;

                // A line without a component unit skips its other checks and is not counted as a
                // real line.
                if (ln.ComponentItemUnitId <= 0)
                {
                    r.AddError(SecComposition, "كل سطر مكوّن يجب أن يحتوي على وحدة مكوّن.", rowIndex: i);
                    continue;
                }
                // The quantity and percentage checks do not stop the line; it still goes through
                // the duplicate test and is counted.
                if (ln.Qty <= 0) r.AddError(SecComposition, "كمية المكوّن يجب أن تكون أكبر من صفر.", rowIndex: i);
                if (ln.WastePct < 0) r.AddError(SecComposition, "نسبة الهالك لا يمكن أن تكون سالبة.", rowIndex: i);
                if (ln.LineDiscountPct < 0 || ln.LineDiscountValue < 0)
                    r.AddError(SecComposition, "الخصم على سطر التركيب لا يمكن أن يكون سالباً.", rowIndex: i);

                if (!dup.Add(ln.ComponentItemUnitId))
                    r.AddError(SecComposition, "لا يمكن تكرار نفس مكوّن الوحدة في نفس التركيب أكثر من مرة.", rowIndex: i);
                // A component can be one of this item's units or any item unit known to the
                // database; the lookup runs only when it is not local.
                if (ln.ComponentItemUnitId > 0 && !realUnitIds.Contains(ln.ComponentItemUnitId)
                    && !_db.ItemUnitExists(ln.ComponentItemUnitId))
                    r.AddError(SecComposition, "وحدة المكوّن المختارة غير موجودة.", rowIndex: i);

                realLines.Add((i, ln));
            }

            // With no real lines the self-reference and price checks are skipped.
            if (realLines.Count == 0)
            {
                r.AddError(SecComposition, "التركيب المحدد لا يحتوي على أي مكوّن فعلي - أضِف سطر مكوّنٍ واحداً على الأقل أو احذف التركيب.");
                return;
            }

            // A line whose component is the parent unit itself is an error in Recipe and Bundle
            // modes; other modes do not check it.
            bool hasSelfRef = realLines.Any(x => x.Item2.ComponentItemUnitId == c.ParentItemUnitId);
            if (c.Mode == ItemCompositionMode.Recipe && hasSelfRef)
                r.AddError(SecComposition, "الوصفة لا يجوز أن تحتوي على مكوّن مطابق للوحدة الأب نفسها.");
            if (c.Mode == ItemCompositionMode.Bundle && hasSelfRef)
                r.AddError(SecComposition, "العرض لا يجوز أن يحتوي على مكوّن مطابق للوحدة الأب نفسها.");

            // Checked only for Bundle mode, where a price of zero still passes.
            if (c.Mode == ItemCompositionMode.Bundle && c.BundleSalePrice < 0)
                r.AddError(SecComposition, "سعر العرض المحدد لا يمكن أن يكون سالباً.");
        }

        private void ValidateScaleSettings(
            ItemEditorAggregate a, List<(int Index, ItemUnitDto Unit)> realUnits, ItemValidationResult r)
        {
            // Scale settings are optional; with none, nothing is checked.
            if (a.ScaleSettings == null || a.ScaleSettings.Count == 0) return;

            var realUnitIds = new HashSet<int>(realUnits.Select(x => x.Unit.ItemUnitId));
            var dedupe = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < a.ScaleSettings.Count; i++)
            {
                var cfg = a.ScaleSettings[i];
                // A row is live if it is active or accepts scale labels; an inactive row that does
                // not accept labels needs no PLU.
                bool hasContent = cfg.IsActive || cfg.AcceptScaleLabel;
                string plu = (cfg.ScalePlu ?? string.Empty).Trim();

                // A unit id of zero passes; any other id must belong to a real unit, and failing
                // this skips the row's other checks.
                if (cfg.ItemUnitId != 0 && !realUnitIds.Contains(cfg.ItemUnitId))
                {
                    r.AddError(SecScale, "الوحدة المختارة في إعداد الميزان تعود لوحدة غير موجودة داخل الصنف.",
                        rowIndex: i);
                    continue;
                }
                if (hasContent && plu.Length == 0)
                    r.AddError(SecScale, "الرقم المخزن PLU مطلوب لصف ميزان مفعّل أو قابل لاستقبال الباركود من الميزان.",
                        rowIndex: i);

                // PLU duplicates are checked among active rows only, case-insensitively, against
                // the first active row to use the code, named one-based in the message.
                if (cfg.IsActive && plu.Length > 0)
                {
                    if (dedupe.TryGetValue(plu, out int prev))
                        r.AddError(SecScale, string.Format(
                            "الرقم المخزن «{0}» مكرر داخل الصنف (أول ظهور للصف {1}).", plu, prev + 1), rowIndex: i);
                    else
                        dedupe[plu] = i;
                }
            }
        }
    }
}
