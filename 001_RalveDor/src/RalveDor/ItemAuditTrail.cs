/*
 * Builds readable audit text for item card saves and writes it through AuditTrailService on the
 * caller's open transaction, so the audit row commits or rolls back with the save itself.
 * LogCreated describes the whole new item. LogUpdated compares a before snapshot with an after
 * snapshot and writes nothing when no tracked section differs. Both methods look up category,
 * store, account and cost-center names through one ReferenceNameResolver per call, which queries
 * on the same transaction and caches each answer. Both end in Save, which trims and caps the text
 * before logging it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    /// <summary>
    /// سجل التدقيق لتغييرات بطاقات الأصناف، يُكتب داخل معاملة الحفظ نفسها.
    /// </summary>
    public static class ItemAuditTrail
    {
        /// <summary>
        /// LogCreated passes ActionItemCreated and LogUpdated passes ActionItemUpdated to Save as
        /// the action argument of AuditTrailService.Log.
        /// </summary>
        public const string ActionItemCreated = "ITEM_CREATED";
        public const string ActionItemUpdated = "ITEM_UPDATED";
        public const string ActionPackFactorsConfirmed = "ITEM_PACK_FACTORS_CONFIRMED";

        /// <summary>
        /// Save always passes SourceItemCard as the module argument, whatever the caller gave as
        /// source; the caller's source appears only as the first line of the text body.
        /// </summary>
        public const string SourceItemCard = "بطاقة الصنف";
        public const string SourceInvoiceQuickAdd = "الإضافة السريعة من الفاتورة";

        /// <summary>
        /// Invariant culture keeps numbers and ids in one format whatever the thread culture, so
        /// the Fmt strings that LogUpdated compares stay stable.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Save cuts longer text at this many characters and then appends a newline and a
        /// truncation notice, so the stored text can be slightly longer than this limit.
        /// </summary>
        private const int MaxDetailsChars = 20000;

        #region نقاط الدخول

        /// <summary>
        /// يسجّل إنشاء صنف جديد داخل معاملة الحفظ.
        /// </summary>
        public static void LogCreated(
            MySqlTransaction tx,
            int itemId,
            ItemEditorAggregate a,
            string source)
        {
            // A missing transaction or connection throws, because the audit has to be written
            // inside the save's transaction; unusable item data returns silently instead and logs
            // nothing.
            if (tx == null || tx.Connection == null)
                throw new InvalidOperationException("تدقيق الصنف يتطلب معاملة قاعدة بيانات مفتوحة.");
            if (itemId <= 0 || a == null || a.Header == null)
                return;

            // One resolver per call, so its name cache lasts only for this single log entry.
            var lk = new ReferenceNameResolver(tx);
            var h = a.Header;

            var sb = new StringBuilder();
            sb.Append("المصدر: ").Append(source).AppendLine();
            sb.Append("رقم الصنف: ").Append(itemId)
              .Append(" | الاسم: ").Append(TrimOrEmpty(h.Name))
              .Append(" | رمز النظام: ").Append(TrimOrNone(h.Code))
              .Append(" | نوع الصنف: ").Append(ItemTypePolicy.GetDisplayName(h.ItemType))
              .Append(" | التصنيف: ").Append(lk.ResolveCategoryName(h.CategoryId))
              .Append(" | الحالة: ").Append(h.IsActive ? "نشط" : "موقوف")
              .AppendLine();
            // The Latin name line is written only when it is non-blank, and the VAT line only when
            // the item is exempt or has its own rate, so a new item on the company default shows
            // no VAT line.
            if (!string.IsNullOrWhiteSpace(h.LatinName))
                sb.Append("الاسم اللاتيني: ").Append(TrimOrEmpty(h.LatinName)).AppendLine();
            if (h.VatExempt || h.VatRatePercent.HasValue)
                sb.Append("الضريبة: ").Append(Vat(h.VatExempt, h.VatRatePercent)).AppendLine();

            // Deleted and completely empty units are left out; the list is materialized because it
            // is enumerated again for opening balances and compositions.
            var units = CleanUnits(a).ToList();
            sb.AppendLine("الوحدات:");
            foreach (var u in units)
            {
                sb.Append("  - ").Append(DescribeUnit(u))
                  .Append(" | المعامل: ").Append(Fmt(u.UnitFactor))
                  .Append(" | سعر الشراء: ").Append(Fmt(u.PurPrice))
                  .Append(" | سعر بيع 1: ").Append(Fmt(u.SalePrice1));
                if (u.IsDefault) sb.Append(" | وحدة أساسية");
                if (u.TracksSerial) sb.Append(" | يتطلب متابعة تسلسلية");
                sb.AppendLine();
                // AltBarcodes trims each barcode, tags inactive ones and drops case-insensitive
                // duplicates; the line is written only when at least one barcode remains.
                var alts = AltBarcodes(u);
                if (alts.Count > 0)
                    sb.Append("    بدائل الباركود: ").Append(string.Join(", ", alts)).AppendLine();
            }

            // Only live, non-empty store rows with a positive opening quantity are listed; rows
            // with a zero or negative quantity are omitted.
            var openings = a.StoreLevels
                .Where(sl => sl != null && sl.RowState != ItemEditRowState.Deleted
                              && !sl.IsCompletelyEmpty && sl.OpeningQty > 0)
                .ToList();
            if (openings.Count > 0)
            {
                sb.AppendLine("الرصيد الافتتاحي:");
                foreach (var sl in openings)
                {
                    // The unit is matched among the clean units only. When no unit matches, the
                    // row is labelled by its id and the purchase price falls back to 0, so its
                    // value shows as 0. For example, a quantity of 12 at 2.5 gives a value of 30,
                    // rounded to 7 places to match Fmt.
                    var unit = units.FirstOrDefault(u => u.ItemUnitId == sl.ItemUnitId);
                    decimal pp = unit != null ? unit.PurPrice : 0m;
                    sb.Append("  - ").Append(unit != null ? DescribeUnit(unit) : "وحدة رقم " + sl.ItemUnitId + " (محذوفة)")
                      .Append(" | المخزن: ").Append(lk.ResolveStoreName(sl.StoreId))
                      .Append(" | الكمية: ").Append(Fmt(sl.OpeningQty))
                      .Append(" × سعر الشراء: ").Append(Fmt(pp))
                      .Append(" = قيمة ").Append(Fmt(Math.Round(sl.OpeningQty * pp, 7)))
                      .AppendLine();
                }
            }

            // Accounts returns an empty string when no linked id is above 0, and then the line is
            // skipped.
            var accounts = Accounts(a.OperationalAccounts, lk);
            if (accounts.Length > 0)
                sb.Append("الربط التحليلي: ").Append(accounts).AppendLine();

            // Sigs counts only compositions that have a mode, a parent among the clean units and
            // at least one valid line. When there is any, Compositions writes summary counts, not
            // the lines themselves.
            if (Sigs(a.Compositions, units.Select(u => u.ItemUnitId)).Count > 0)
                sb.Append("التجميع: ").Append(Compositions(a.Compositions,
                    units.Select(u => u.ItemUnitId))).AppendLine();

            Save(tx, ActionItemCreated, itemId, sb);
        }

        /// <summary>
        /// يسجّل تعديل صنف قائم بمقارنة لقطتي ما قبل الحفظ وما بعده داخل معاملة الحفظ.
        /// </summary>
        public static void LogUpdated(
            MySqlTransaction tx,
            int itemId,
            ItemEditorAggregate before,
            ItemEditorAggregate after,
            string source)
        {
            if (tx == null || tx.Connection == null)
                throw new InvalidOperationException("تدقيق الصنف يتطلب معاملة قاعدة بيانات مفتوحة.");
            // Both snapshots and both headers are needed to diff; without them nothing is logged.
            if (itemId <= 0 || before == null || after == null || before.Header == null || after.Header == null)
                return;

            var lk = new ReferenceNameResolver(tx);
            var changes = new List<string>();

            var hb = before.Header;
            var ha = after.Header;

            // Strings are compared after trimming, so whitespace-only edits are not reported;
            // TrimOrNone turns both null and blank into the same none placeholder.
            AddIfChanged(changes, "الاسم", TrimOrEmpty(hb.Name), TrimOrEmpty(ha.Name));
            AddIfChanged(changes, "الاسم اللاتيني", TrimOrNone(hb.LatinName), TrimOrNone(ha.LatinName));
            AddIfChanged(changes, "رمز النظام", TrimOrNone(hb.Code), TrimOrNone(ha.Code));
            // Ids are compared raw but shown as resolved names; LookupName shows an id of 0 or
            // less as the none placeholder.
            if (hb.CategoryId != ha.CategoryId)
                changes.Add("التصنيف: " + lk.ResolveCategoryName(hb.CategoryId) + " ← " + lk.ResolveCategoryName(ha.CategoryId));
            if (hb.ItemType != ha.ItemType)
                changes.Add("نوع الصنف: " + ItemTypePolicy.GetDisplayName(hb.ItemType) + " ← " + ItemTypePolicy.GetDisplayName(ha.ItemType));
            if (hb.IsActive != ha.IsActive)
                changes.Add("الحالة: " + (hb.IsActive ? "نشط" : "موقوف") + " ← " + (ha.IsActive ? "نشط" : "موقوف"));
            // VAT is compared through its display text, so an exempt item reads the same whether
            // or not a rate is also set.
            AddIfChanged(changes, "الضريبة", Vat(hb.VatExempt, hb.VatRatePercent), Vat(ha.VatExempt, ha.VatRatePercent));

            // الوحدات: إضافة/تعديل/حذف.
            bool priceChanged = false;
            // Unit lines are gathered in three passes, in this order: added (+), deleted (-), then
            // modified (~).
            var unitLines = new List<string>();
            foreach (var nu in after.Units.Where(u => u != null
                                                      && u.RowState == ItemEditRowState.Added && !u.IsCompletelyEmpty))
            {
                unitLines.Add("  + " + DescribeUnit(nu) + " | المعامل: " + Fmt(nu.UnitFactor)
                              + (nu.IsDefault ? " | أساسية" : string.Empty)
                              + " (جديدة)");
            }
            // Only deleted units with an id above 0, meaning rows that already existed, are
            // listed. Each is described from the before snapshot when found there, so the stored
            // name and barcode are shown.
            foreach (var du in after.Units.Where(u => u != null
                                                       && u.RowState == ItemEditRowState.Deleted && u.ItemUnitId > 0))
            {
                var old = before.Units.FirstOrDefault(u => u.ItemUnitId == du.ItemUnitId) ?? du;
                unitLines.Add("  - " + DescribeUnit(old) + " (محذوفة)");
            }
            foreach (var au in after.Units.Where(u => u != null
                                                      && u.RowState == ItemEditRowState.Modified
                                                      && !u.IsCompletelyEmpty))
            {
                // A modified unit that has no match in the before snapshot is skipped entirely,
                // including its price check.
                var old = before.Units.FirstOrDefault(u => u.ItemUnitId == au.ItemUnitId);
                if (old == null)
                    continue;
                var ch = new List<string>();
                AddIfChanged(ch, "الباركود الأساسي", TrimOrEmpty(old.PrimaryBarcode), TrimOrEmpty(au.PrimaryBarcode));
                if (old.UnitId != au.UnitId)
                    ch.Add("نوع الوحدة: " + TrimOrNone(old.UnitName) + " ← " + TrimOrNone(au.UnitName));
                // On the new side a factor of zero or less is shown as 1; with an old factor of 1
                // and a new factor of 0, both render as "1" and no change is listed.
                AddIfChanged(ch, "المعامل", Fmt(old.UnitFactor), Fmt(au.UnitFactor <= 0 ? 1m : au.UnitFactor));
                if (old.IsDefault != au.IsDefault)
                    ch.Add("أساسية: " + Yn(old.IsDefault) + " ← " + Yn(au.IsDefault));
                if (old.TracksSerial != au.TracksSerial)
                    ch.Add("تسلسل: " + Yn(old.TracksSerial) + " ← " + Yn(au.TracksSerial));
                if (old.SerialRequiredOnIn != au.SerialRequiredOnIn || old.SerialRequiredOnOut != au.SerialRequiredOnOut)
                    ch.Add("الرقم عند الإدخال/الإخراج: " + Yn(old.SerialRequiredOnIn) + "/" + Yn(old.SerialRequiredOnOut)
                           + " ← " + Yn(au.SerialRequiredOnIn) + "/" + Yn(au.SerialRequiredOnOut));
                // A negative warranty on the new side counts as 0 before the comparison.
                if (old.WarrantyMonths != Math.Max(0, au.WarrantyMonths))
                    ch.Add("مدة الضمان: " + old.WarrantyMonths + " ← " + Math.Max(0, au.WarrantyMonths));

                // Alternate barcodes are diffed as lists of display strings; because the inactive
                // tag is part of the string, switching a barcode's active flag makes it appear as
                // both removed and added.
                var oldAlts = AltBarcodes(old);
                var newAlts = AltBarcodes(au);
                var added = newAlts.Where(b => !oldAlts.Contains(b)).ToList();
                var removed = oldAlts.Where(b => !newAlts.Contains(b)).ToList();
                if (added.Count > 0)
                    ch.Add("بدائل مضافة: " + string.Join(", ", added));
                if (removed.Count > 0)
                    ch.Add("بدائل محذوفة: " + string.Join(", ", removed));

                // A difference in any of the five prices only sets priceChanged and adds no unit
                // line; priceChanged is not part of the early-return check further down.
                if (old.PurPrice != au.PurPrice || old.SalePrice1 != au.SalePrice1
                    || old.SalePrice2 != au.SalePrice2 || old.SalePrice3 != au.SalePrice3 || old.SalePrice4 != au.SalePrice4)
                    priceChanged = true;

                if (ch.Count > 0)
                    unitLines.Add("  ~ " + DescribeUnit(au) + ": " + string.Join("؛ ", ch));
            }

            // الأرصدة الافتتاحية: المفتاح = (وحدة، مخزن)، والحذف يصفّر الرصيد.
            var oldStoreQty = new Dictionary<ValueTuple<int, int>, decimal>();
            // Opening quantities are keyed by (ItemUnitId, StoreId); rows whose unit or store id
            // is not positive are skipped, and a later row with the same key overwrites an earlier
            // one.
            foreach (var sl in before.StoreLevels.Where(sl => sl != null && sl.ItemUnitId > 0 && sl.StoreId > 0))
                oldStoreQty[ValueTuple.Create(sl.ItemUnitId, sl.StoreId)] = sl.OpeningQty;
            // The new map starts as a copy of the old one, so untouched rows keep their quantity.
            // A deleted row sets the quantity to 0, while an added or modified row that is
            // completely empty leaves the earlier value in place.
            var newStoreQty = new Dictionary<ValueTuple<int, int>, decimal>(oldStoreQty);
            foreach (var la in after.StoreLevels.Where(sl => sl != null && sl.ItemUnitId > 0 && sl.StoreId > 0))
            {
                var key = ValueTuple.Create(la.ItemUnitId, la.StoreId);
                if (la.RowState == ItemEditRowState.Deleted)
                    newStoreQty[key] = 0m;
                else if (la.RowState == ItemEditRowState.Added || la.RowState == ItemEditRowState.Modified)
                {
                    if (!la.IsCompletelyEmpty)
                        newStoreQty[key] = la.OpeningQty;
                }
            }
            var storeLines = new List<string>();
            // The keys of both maps are walked in unit-then-store order so the output is stable; a
            // key missing from either map reads as 0 through TryGetValue.
            foreach (var key in oldStoreQty.Keys.Union(newStoreQty.Keys).OrderBy(k => k.Item1).ThenBy(k => k.Item2))
            {
                decimal oq, nq;
                oldStoreQty.TryGetValue(key, out oq);
                newStoreQty.TryGetValue(key, out nq);
                // Quantities are compared at 7 decimals, the same precision Fmt prints; for
                // example, 5 and 5.00000001 round to the same value, so no line is written.
                if (Math.Round(oq, 7) == Math.Round(nq, 7))
                    continue;
                // The after snapshot is searched first and the before snapshot second, so a unit
                // deleted in this save still gets a description.
                var unit = after.Units.FirstOrDefault(u => u.ItemUnitId == key.Item1)
                           ?? before.Units.FirstOrDefault(u => u.ItemUnitId == key.Item1);
                // The per-unit purchase price is appended only when the new quantity is positive
                // and the unit was found.
                storeLines.Add("  ~ " + (unit == null ? "وحدة رقم " + key.Item1 + " (محذوفة)" : DescribeUnit(unit))
                               + " | المخزن: " + lk.ResolveStoreName(key.Item2)
                               + " | الكمية: " + Fmt(oq) + " ← " + Fmt(nq)
                               + (nq > 0 && unit != null ? " (قيمة " + Fmt(unit.PurPrice) + " للوحدة)" : string.Empty));
            }

            // A snapshot without linked accounts is replaced by a new default DTO, so the four id
            // comparisons below always have two objects to compare.
            var ba = before.OperationalAccounts ?? new ItemOperationalAccountsDto();
            var aa = after.OperationalAccounts ?? new ItemOperationalAccountsDto();
            var accChanges = new List<string>();
            if (ba.RevenueAccountId != aa.RevenueAccountId)
                accChanges.Add("حساب الإيراد: " + lk.ResolveAccountName(ba.RevenueAccountId) + " ← " + lk.ResolveAccountName(aa.RevenueAccountId));
            if (ba.ExpenseAccountId != aa.ExpenseAccountId)
                accChanges.Add("حساب المصروف: " + lk.ResolveAccountName(ba.ExpenseAccountId) + " ← " + lk.ResolveAccountName(aa.ExpenseAccountId));
            if (ba.CostCenterId != aa.CostCenterId)
                accChanges.Add("مركز التكلفة: " + lk.ResolveCostCenterName(ba.CostCenterId) + " ← " + lk.ResolveCostCenterName(aa.CostCenterId));
            if (ba.RawMaterialInventoryAccountId != aa.RawMaterialInventoryAccountId)
                accChanges.Add("حساب مخزون المواد: " + lk.ResolveAccountName(ba.RawMaterialInventoryAccountId) + " ← " + lk.ResolveAccountName(aa.RawMaterialInventoryAccountId));

            // After-side parents come only from clean units, while before-side parents include
            // every unit in the snapshot, so a composition whose parent unit was deleted drops out
            // of the new set and counts as a change.
            var afterParents = CleanUnits(after).Select(u => u.ItemUnitId).ToList();
            var beforeParents = before.Units.Select(u => u.ItemUnitId).ToList();
            var oldSet = Sigs(before.Compositions, beforeParents);
            var newSet = Sigs(after.Compositions, afterParents);
            // Compositions are compared as sets of canonical signatures, so line order and
            // duplicate compositions do not affect the result.
            bool compChanged = !oldSet.SetEquals(newSet);

            // Nothing is written when every section is empty and the compositions are unchanged.
            if (changes.Count == 0 && unitLines.Count == 0 && storeLines.Count == 0 && accChanges.Count == 0 && !compChanged)
                return;

            var sb = new StringBuilder();
            sb.Append("المصدر: ").Append(source).AppendLine();
            sb.Append("رقم الصنف: ").Append(itemId).Append(" | الاسم: ").Append(TrimOrEmpty(ha.Name)).AppendLine();

            // This section label is written even when the header produced no changes and only
            // other sections differ.
            sb.AppendLine("بطاقة الصنف:");
            foreach (var c in changes) sb.AppendLine(c);
            if (unitLines.Count > 0)
            {
                sb.AppendLine("الوحدات:");
                foreach (var l in unitLines) sb.AppendLine(l);
            }
            if (storeLines.Count > 0)
            {
                sb.AppendLine("الأرصدة الافتتاحية:");
                foreach (var l in storeLines) sb.AppendLine(l);
            }
            if (accChanges.Count > 0)
                sb.Append("الربط التحليلي: ").Append(string.Join(" | ", accChanges)).AppendLine();
            // Compositions are shown only as before ← after summary counts, not line by line.
            if (compChanged)
                sb.Append("التجميع: ").Append(Compositions(before.Compositions, beforeParents))
                  .Append(" ← ").Append(Compositions(after.Compositions, afterParents)).AppendLine();
            // This note is added only when at least one modified unit that matched in the before
            // snapshot had a price difference.
            if (priceChanged) sb.AppendLine("ملاحظة: قد يُولِّد تغيير الأسعار قيود إعادة تقييم تلقائية في المخزن والإنتاج للكمية القائمة حاليًا.");
            Save(tx, ActionItemUpdated, itemId, sb);
        }


        #endregion

        #region خفايا مشتركة

        private static void Save(MySqlTransaction tx, string action, int itemId, StringBuilder sb)
        {
            // Trailing whitespace is removed before the length is measured, so the final newline
            // does not count toward the cap.
            string data = sb.ToString().TrimEnd(); // لا مسافات خلفية قبل الاقتصاص
            if (data.Length > MaxDetailsChars)
                data = data.Substring(0, MaxDetailsChars) + Environment.NewLine + "... [تم اقتصاص السجل لتجنب السعة الزائدة]";
            // The service is built on the transaction's own connection and transaction, so the
            // audit row commits together with the item save.
            var svc = new AuditTrailService(tx.Connection, tx);
            // The item id is passed as an invariant-culture string; the other trailing arguments
            // are fixed values here.
            svc.Log(action, SourceItemCard, itemId.ToString(Inv), data, 0, null, null);
        }

        /// <summary>
        /// A null Units list is treated as empty; deleted rows and completely empty rows are
        /// dropped.
        /// </summary>
        private static IEnumerable<ItemUnitDto> CleanUnits(ItemEditorAggregate a)
        {
            return (a.Units ?? new List<ItemUnitDto>()).Where(u => u != null
                && u.RowState != ItemEditRowState.Deleted && !u.IsCompletelyEmpty);
        }

        /// <summary>
        /// A blank unit name falls back to its UnitId. The result always starts with the ItemUnitId
        /// and ends with the primary barcode or the none placeholder.
        /// </summary>
        private static string DescribeUnit(ItemUnitDto u)
        {
            string nm = string.IsNullOrWhiteSpace(u.UnitName) ? "وحدة رقم " + u.UnitId : u.UnitName.Trim();
            return "وحدة رقم " + u.ItemUnitId + " | الاسم: " + nm + " بباركود " + TrimOrNone(u.PrimaryBarcode);
        }

        private static List<string> AltBarcodes(ItemUnitDto u)
        {
            return (u.AlternateBarcodes ?? new List<ItemUnitAltBarcodeDto>())
                .Where(b => b != null && !string.IsNullOrWhiteSpace(b.Barcode))
                .Select(b => b.Barcode.Trim() + (b.IsActive ? string.Empty : " (غير نشط)"))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Builds one canonical string for each kept composition, made of its mode, parent, output
        /// quantity and active flag plus its valid lines, each line joining component, quantity,
        /// waste, pricing mode, discounts and free flag. Lines are sorted ordinally, so their order
        /// does not matter. Compositions with no valid line are skipped, and identical compositions
        /// collapse into one set entry.
        /// </summary>
        private static HashSet<string> Sigs(List<ItemCompositionDto> comps, IEnumerable<int> parents)
        {
            var want = new HashSet<int>(parents ?? Enumerable.Empty<int>());
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in (comps ?? new List<ItemCompositionDto>()).Where(k => k != null
                                  && k.Mode != ItemCompositionMode.None && want.Contains(k.ParentItemUnitId)))
            {
                var lines = (c.Lines ?? new List<ItemCompositionLineDto>())
                    .Where(l => l != null && l.ComponentItemUnitId > 0 && l.Qty > 0)
                    .Select(l => l.ComponentItemUnitId + "|" + Fmt(l.Qty) + "|" + Fmt(l.WastePct) + "|"
                                 + l.PricingMode + "|" + Fmt(l.LineDiscountPct) + "|" + Fmt(l.LineDiscountValue)
                                 + "|" + (l.IsFree ? 1 : 0))
                    .OrderBy(s => s, StringComparer.Ordinal).ToList();
                if (lines.Count == 0)
                    continue;
                set.Add((int)c.Mode + "#" + c.ParentItemUnitId + "#" + Fmt(c.OutputQty) + "#"
                        + (c.IsActive ? 1 : 0) + "#" + string.Join(";", lines));
            }
            return set;
        }

        /// <summary>
        /// Applies the same filters as Sigs, then counts bundles and recipes and totals their valid
        /// lines. For example, bundles with 3 and 2 lines plus a recipe with 4 give 2 bundles, 1
        /// recipe and 9 components.
        /// </summary>
        private static string Compositions(List<ItemCompositionDto> comps, IEnumerable<int> parents)
        {
            var want = new HashSet<int>(parents ?? Enumerable.Empty<int>());
            var kept = (comps ?? new List<ItemCompositionDto>())
                .Where(c => c != null && c.Mode != ItemCompositionMode.None && want.Contains(c.ParentItemUnitId))
                .Select(c => new { c.Mode, Lines = (c.Lines ?? new List<ItemCompositionLineDto>())
                    .Count(l => l != null && l.ComponentItemUnitId > 0 && l.Qty > 0) })
                .Where(c => c.Lines > 0).ToList();
            if (kept.Count == 0)
                return "بلا تكوينات مجمّعة";
            int b = kept.Count(c => c.Mode == ItemCompositionMode.Bundle);
            int r = kept.Count(c => c.Mode == ItemCompositionMode.Recipe);
            return (b > 0 ? "طقم: " + b + "، " : string.Empty)
                   + (r > 0 ? "وصفة: " + r + "، " : string.Empty)
                   + "(" + kept.Sum(c => c.Lines) + " مكوّن إجمالًا)";
        }

        /// <summary>
        /// Only ids above 0 are included, in a fixed order, joined with " | ".
        /// </summary>
        private static string Accounts(ItemOperationalAccountsDto ops, ReferenceNameResolver lk)
        {
            if (ops == null)
                return string.Empty;
            var parts = new List<string>();
            if (ops.RevenueAccountId > 0) parts.Add("حساب الإيراد: " + lk.ResolveAccountName(ops.RevenueAccountId));
            if (ops.ExpenseAccountId > 0) parts.Add("حساب المصروف: " + lk.ResolveAccountName(ops.ExpenseAccountId));
            if (ops.CostCenterId > 0) parts.Add("مركز التكلفة: " + lk.ResolveCostCenterName(ops.CostCenterId));
            if (ops.RawMaterialInventoryAccountId > 0) parts.Add("حساب مخزون المواد: " + lk.ResolveAccountName(ops.RawMaterialInventoryAccountId));
            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Null and empty count as equal, and the comparison is ordinal, so a change of case alone
        /// is reported.
        /// </summary>
        private static void AddIfChanged(List<string> list, string label, string a, string b)
        {
            if (!string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal))
                list.Add(label + ": " + a + " ← " + b);
        }

        /// <summary>
        /// Exemption takes precedence over any rate; with neither, the company default is shown.
        /// </summary>
        private static string Vat(bool exempt, decimal? rate)
        {
            if (exempt)
                return "معفى من الضريبة";
            if (rate.HasValue)
                return "نسبة خاصة " + Fmt(rate.Value) + "%";
            return "افتراضي الشركة";
        }

        private static string Yn(bool v) { return v ? "نعم" : "لا"; }
        private static string TrimOrEmpty(string v) { return (v ?? string.Empty).Trim(); }
        private static string TrimOrNone(string v) { return string.IsNullOrWhiteSpace(v) ? "(بلا)" : v.Trim(); }

        /// <summary>
        /// Prints up to 7 decimals without trailing zeros and rounds any further digits; 2.50
        /// becomes "2.5" and 3 becomes "3".
        /// </summary>
        private static string Fmt(decimal v)
        {
            return v.ToString("0.#######", Inv);
        }

        #endregion

        #region استعلامات تسميات (ترويسة تدقيق قراءة فقط)

        /// <summary>
        /// يجلب أسماء التصنيفات والمخازن والحسابات ومراكز التكلفة داخل المعاملة مع تخزين مؤقت.
        /// </summary>
        private sealed class ReferenceNameResolver
        {
            private readonly MySqlTransaction _tx;
            /// <summary>
            /// The cache key is the SQL text plus the id, so the same id looked up in different
            /// tables does not collide.
            /// </summary>
            private readonly Dictionary<string, string> _cache =
                new Dictionary<string, string>(StringComparer.Ordinal);

            public ReferenceNameResolver(MySqlTransaction tx)
            {
                _tx = tx;
            }

            public string ResolveCategoryName(int id)
            {
                return LookupName("SELECT name FROM item_categories WHERE category_id = @id LIMIT 1", id);
            }

            public string ResolveStoreName(int id)
            {
                return LookupName("SELECT store_name FROM stores WHERE store_id = @id LIMIT 1", id);
            }

            public string ResolveAccountName(int id)
            {
                return LookupName("SELECT account_name FROM acc_chart_of_accounts WHERE account_id = @id LIMIT 1", id);
            }

            public string ResolveCostCenterName(int id)
            {
                return LookupName("SELECT center_name FROM cost_centers WHERE cost_center_id = @id LIMIT 1", id);
            }

            private string LookupName(string sql, int id)
            {
                // Ids of 0 or less return the placeholder without a query and are not cached.
                if (id <= 0)
                    return "(بلا)";
                string key = sql + id.ToString(Inv);
                string cached;
                if (_cache.TryGetValue(key, out cached))
                    return cached;
                // The command runs on the save's connection and transaction, so the lookup takes
                // place inside that transaction.
                using (var cmd = new MySqlCommand(sql, _tx.Connection, _tx))
                {
                    cmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int32) { Value = id });
                    object raw = cmd.ExecuteScalar();
                    string name = raw == null || raw == DBNull.Value ? string.Empty : Convert.ToString(raw, Inv).Trim();
                    // A missing or blank name becomes an unknown label carrying the id, and a
                    // found name gets its id appended. Both results are cached, so a repeated id
                    // costs only one query per resolver.
                    cached = name.Length == 0 ? "غير معروف: رقم " + id.ToString(Inv) : name + " (رقم " + id.ToString(Inv) + ")";
                }
                _cache[key] = cached;
                return cached;
            }
        }

        #endregion
    }
}
