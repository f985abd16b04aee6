using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalveDor.Models;

namespace RalveDor.AppClasses.Items.Measure
{
    /// <summary>Exact decimal measurement math with explicit piece rounding.</summary>
    public static class MeasureCalculator
    {
        /// <summary>
        /// Quantities, measures and prices are rounded to 7 decimal places, away from zero, so
        /// results repeat exactly when a line is stored and read back.
        /// </summary>
        private const int QtyScale = 7;

        /// <summary>Display symbol for the item's measured dimension ("م" / "م²").</summary>
        public static string Symbol(MeasureKind kind) { return kind == MeasureKind.Length ? "م" : "م²"; }

        /// <summary>Human label for the dimension ("طول" / "مساحة") — used in mismatch errors.</summary>
        public static string KindTitle(MeasureKind kind) { return kind == MeasureKind.Length ? "طول" : "مساحة"; }

        /// <summary>One piece expressed in the item's measure: م طول, or م² مساحة (length x width in cm).</summary>
        public static decimal MeasurePerPiece(MeasureKind kind, decimal lengthCm, decimal? widthCm)
        {
            // A length of zero or less, or a missing or non-positive width on an area item, yields
            // 0 rather than throwing.
            if (lengthCm <= 0) return 0m;
            // Length items convert cm to m (250 cm gives 2.5 m). Area items convert cm × cm to m²
            // (250 × 122 gives 30500 / 10000 = 3.05 m²).
            if (kind == MeasureKind.Length)
                return Math.Round(lengthCm / 100m, QtyScale, MidpointRounding.AwayFromZero);
            if (widthCm == null || widthCm.Value <= 0) return 0m;
            return Math.Round(lengthCm * widthCm.Value / 10000m, QtyScale, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Rounds up to a whole piece, but a fraction no larger than PieceTolerance counts as
        /// decimal noise. So 2.4 becomes 3, while 3.0000005 stays 3. Zero or negative input gives
        /// 0.
        /// </summary>
        public static decimal CeilPieces(decimal rawPieces)
        {
            if (rawPieces <= 0) return 0m;
            var floor = Math.Floor(rawPieces);
            return rawPieces - floor <= PieceTolerance
                ? floor
                : floor + 1m;
        }

        public static MeasureResult FromMeasure(
            MeasureItemInfo item, decimal requested, bool applySaleRounding, bool returnDocument = false)
        {
            // Validation runs before the division, so a null or unusable item throws the
            // user-facing configuration message first.
            EnsureUsable(item, returnDocument);
            if (requested < 0) throw new ArgumentOutOfRangeException(nameof(requested), "القياس المطلوب لا يمكن أن يكون سالبا.");
            var rawPieces = requested / item.MeasurePerPiece;
            var pieces = CeilPieces(rawPieces);
            var result = BuildResult(item, pieces, applySaleRounding);
            result.RequestedMeasure = requested;
            // Flags any gap between the final piece count and the raw fractional count, even
            // without sale rounding. With 2.5 m pieces, a request for 6 m is 2.4 raw pieces, which
            // becomes 3 pieces covering 7.5 m, so the flag is true.
            result.WasRoundedUp = result.WasRoundedUp ||
                item.PiecesFromBase(result.BaseQty) - rawPieces >
                PieceTolerance;
            return result;
        }

        public static MeasureResult FromUnitQuantity(
            MeasureItemInfo item, MeasureUnit unit, decimal qty, bool applySaleRounding,
            bool returnDocument = false)
        {
            EnsureUsable(item, returnDocument);
            if (unit == null) throw new ArgumentNullException(nameof(unit));
            if (qty < 0) throw new ArgumentOutOfRangeException(nameof(qty), "الكمية لا يمكن أن تكون سالبة.");
            // qty × Factor is the base quantity. Three packs of factor 4 give 12 base units, which
            // are then converted to pieces.
            var rawPieces = item.PiecesFromBase(qty * unit.Factor);
            var pieces = CeilPieces(rawPieces);
            var result = BuildResult(item, pieces, applySaleRounding);
            result.WasRoundedUp = result.WasRoundedUp ||
                item.PiecesFromBase(result.BaseQty) - rawPieces >
                PieceTolerance;
            return result;
        }

        public static MeasureResult FromBaseQuantity(
            MeasureItemInfo item, decimal baseQty, bool applySaleRounding, bool returnDocument = false)
        {
            // item?.BaseUnit lets a null item reach EnsureUsable and fail with the configuration
            // message instead of a NullReferenceException.
            return FromUnitQuantity(item, item?.BaseUnit, baseQty, applySaleRounding, returnDocument);
        }

        /// <summary>Greedy largest-first split of a count into the item's units.</summary>
        public static List<MeasureBreakdownPart> Breakdown(IEnumerable<MeasureUnit> units, decimal baseQty)
        {
            var parts = new List<MeasureBreakdownPart>();
            if (units == null || baseQty <= 0) return parts;
            // Units that are null or have a non-positive factor are dropped, so the divisions
            // below never divide by zero. Sorting by descending factor makes the split greedy,
            // largest unit first.
            var ordered = units.Where(u => u != null && u.Factor > 0).OrderByDescending(u => u.Factor).ToList();
            if (ordered.Count == 0) return parts;
            const decimal tol = 0.000001m;
            var remaining = baseQty;
            foreach (var unit in ordered)
            {
                if (remaining <= tol) break;
                // Adding tol before the floor lets a value such as 29.9999999 over factor 10 count
                // as 3 whole units.
                var count = Math.Floor((remaining + tol) / unit.Factor);
                if (count <= 0) continue;
                parts.Add(new MeasureBreakdownPart { Unit = unit, Count = count });
                remaining -= count * unit.Factor;
            }
            // A remainder smaller than the smallest unit is added to that unit as a fraction, so
            // the parts still add back to baseQty. With factors 10 and 1, 23.5 gives 2 × 10 and
            // 3.5 × 1.
            if (remaining > tol)
            {
                var smallest = ordered[ordered.Count - 1];
                // Parts are matched to units by instance, not by ID.
                var existing = parts.FirstOrDefault(p => ReferenceEquals(p.Unit, smallest));
                var extra = Math.Round(remaining / smallest.Factor, QtyScale, MidpointRounding.AwayFromZero);
                if (existing != null) existing.Count += extra;
                else parts.Add(new MeasureBreakdownPart { Unit = smallest, Count = extra });
            }
            return parts;
        }

        public static string FormatBreakdown(IEnumerable<MeasureBreakdownPart> parts)
        {
            if (parts == null) return string.Empty;
            return string.Join("، ", parts
                .Where(p => p != null && p.Count > 0 && p.Unit != null)
                .Select(p => FormatNumber(p.Count) + " " + (p.Unit.UnitName ?? string.Empty).Trim()));
        }

        public static string BreakdownText(MeasureItemInfo item, decimal baseQty)
        {
            return item == null ? string.Empty : FormatBreakdown(BreakdownForItem(item, baseQty));
        }

        /// <summary>Breakdown chain for an item: for measure-based items the units are expressed in pieces, with a single piece as the smallest step.</summary>
        public static List<MeasureBreakdownPart> BreakdownForItem(MeasureItemInfo item, decimal baseQty)
        {
            // For count-based items the units already count pieces, so they are split as they are.
            if (item.BaseKind == MeasureBaseKind.Piece)
                return Breakdown(item.Units, baseQty);
            // For measure-based items the base unit is left out and each other unit's factor is
            // re-expressed in pieces. A synthetic one-piece unit is then added as the smallest
            // step, and the quantity itself is split in pieces.
            var chain = item.Units
                .Where(u => !item.IsBaseUnit(u))
                .Select(u => new MeasureUnit
                {
                    ItemUnitID = u.ItemUnitID, UnitID = u.UnitID, UnitName = u.UnitName, Factor = item.PiecesFromBase(u.Factor)
                }).ToList();
            chain.Add(new MeasureUnit { UnitName = Localization2.UiStrings.UnknownUnitText(), Factor = 1m });
            return Breakdown(chain, item.PiecesFromBase(baseQty));
        }

        public static decimal CoveredMeasure(decimal baseQty, decimal measurePerPiece)
        {
            return Math.Round(baseQty * measurePerPiece, QtyScale, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// unitFactor is pieces per unit here. A price of 60 for 4 pieces of 2.5 m gives 60 / 10 =
        /// 6 per m. A non-positive denominator yields 0.
        /// </summary>
        public static decimal PricePerMeasure(decimal unitPrice, decimal unitFactor, decimal measurePerPiece)
        {
            var denom = unitFactor * measurePerPiece;
            return denom > 0 ? Math.Round(unitPrice / denom, QtyScale, MidpointRounding.AwayFromZero) : 0m;
        }

        /// <summary>
        /// This is the inverse of PricePerMeasure: 6 per m × 2.5 × 4 gives 60.
        /// </summary>
        public static decimal UnitPriceFromMeasurePrice(decimal pricePerMeasure, decimal unitFactor, decimal measurePerPiece)
        {
            return Math.Round(pricePerMeasure * measurePerPiece * unitFactor, QtyScale, MidpointRounding.AwayFromZero);
        }

        /// <summary>Size display: أ×ب for area, أ for length, from cm values.</summary>
        public static string FormatSize(MeasureSpec spec)
        {
            if (spec == null || spec.LengthCm <= 0) return string.Empty;
            if (spec.Kind == MeasureKind.Length) return "طول " + FormatNumber(spec.LengthCm) + " سم";
            return FormatNumber(spec.LengthCm) + " × " + FormatNumber(spec.WidthCm ?? 0) + " سم";
        }

        public static string FormatNumber(decimal value)
        {
            // G29 drops trailing zeros (2.5000000 prints as 2.5), and the invariant culture keeps
            // '.' as the separator whatever the UI culture.
            return value.ToString("G29", CultureInfo.InvariantCulture);
        }

        /// <summary>Measurement sentence for a line. When the requested measure was rounded up to whole pieces, both
        /// figures are shown so the customer sees what an invoice at sale precision reads.</summary>
        public static string LineText(MeasureKind kind, decimal covered, decimal? requested, string breakdown)
        {
            var segments = new List<string>();
            // The requested figure is shown only when it differs from the covered measure by more
            // than PieceTolerance. Otherwise only the covered measure appears.
            if (requested != null && requested.Value > 0
                && Math.Abs(requested.Value - covered) > PieceTolerance)
            {
                segments.Add("طلبك " + FormatMeasure(requested.Value, kind));
                segments.Add("المقطوع " + FormatMeasure(covered, kind));
            }
            else
                segments.Add("المقطوع " + FormatMeasure(covered, kind));
            if (!string.IsNullOrWhiteSpace(breakdown)) segments.Add(breakdown.Trim());
            return string.Join(" = ", segments);
        }

        /// <summary>True when the typed measure accounts for the stored whole pieces — directly, or once that typed
        /// measure is rounded up to the item's sale unit. Lets an old line keep its typed figure instead of being
        /// shown a fractional piece equivalent; a genuinely broken line fails both ways and renders faithfully.</summary>
        /// <param name="item">The measured item; supplies the sale unit. May be null.</param>
        /// <param name="perPiece">One piece expressed in the item's measure.</param>
        /// <param name="requested">The typed measure.</param>
        /// <param name="baseQty">The stored quantity, already converted to the item's base unit.</param>
        public static bool RequestedExplains(MeasureItemInfo item, decimal perPiece, decimal requested, decimal baseQty)
        {
            if (requested <= 0 || perPiece <= 0 || baseQty <= 0) return false;
            // A piece-priced item is counted in the count base, so its stored quantity is already a piece count.
            var storedPieces = item != null && item.BaseKind == MeasureBaseKind.Measure ? baseQty / perPiece : baseQty;
            // Example: with 2.5 m per piece, 6 m needs 3 pieces. If the sale unit holds 4 pieces,
            // ceil(3 / 4) × 4 = 4, so a stored count of 4 pieces is still explained.
            var rawNeeded = CeilPieces(requested / perPiece);
            if (Math.Abs(rawNeeded - storedPieces) <= PieceTolerance) return true;
            var saleUnit = item?.RoundUnit;
            if (saleUnit == null) return false;
            var saleFactor = item.PiecesFromBase(saleUnit.Factor); // pieces per sale unit
            return saleFactor > 0 &&
                Math.Abs(Math.Ceiling(rawNeeded / saleFactor) * saleFactor - storedPieces) <=
                    PieceTolerance;
        }

        public static string FormatMeasure(decimal value, MeasureKind kind)
        {
            // Display rounds to at most two decimals, unlike FormatNumber, which keeps full
            // precision.
            return value.ToString("0.##", CultureInfo.InvariantCulture) + " " + Symbol(kind);
        }

        private static MeasureResult BuildResult(MeasureItemInfo item, decimal pieces, bool applySaleRounding)
        {
            var result = new MeasureResult();
            // Without sale rounding, or without a RoundUnit, the piece count passes through
            // unchanged.
            var roundUnit = applySaleRounding ? item.RoundUnit : null;
            if (roundUnit != null && pieces > 0)
            {
                // The step is forced to a whole number of pieces, never below 1, so rounded
                // quantities always stay whole pieces.
                var f = Math.Round(item.PiecesFromBase(roundUnit.Factor)); // pieces per sale unit
                if (f < 1m) f = 1m;
                // Subtracting the tolerance keeps an exact multiple from moving up a step. With a
                // step of 4, 8 pieces stay at 8 and 9 pieces become 12.
                var rounded = Math.Ceiling(pieces / f - PieceTolerance) * f;
                // Ensures the rounded count is never below the requested pieces.
                if (rounded < pieces) rounded += f;
                if (rounded > pieces)
                {
                    result.WasRoundedUp = true;
                    result.RoundedToSaleUnit = true;
                }
                pieces = rounded;
            }
            // BaseQty comes from the final piece count, and the breakdown is built from BaseQty.
            // That keeps CoveredMeasure, Parts and the text consistent with what is stored.
            result.BaseQty = item.BaseFromPieces(pieces);
            result.CoveredMeasure = CoveredMeasure(pieces, item.MeasurePerPiece);
            result.Parts = BreakdownForItem(item, result.BaseQty);
            result.BreakdownText = FormatBreakdown(result.Parts);
            return result;
        }

        public static bool IsMeasureUnitName(string unitName)
        {
            return MeasureUnitNames.Classify(unitName) != MeasureUnitNameKind.None;
        }

        /// <summary>True when a unit change is the catalogue's legacy "متر" area-to-length double substitution.</summary>
        public static bool IsAmbiguousMetreCorrection(string fromUnitName, string toUnitName, MeasureKind kind)
        {
            if (MeasureUnitNames.Classify(fromUnitName) != MeasureUnitNameKind.AmbiguousMetre) return false;
            var target = MeasureUnitNames.Classify(toUnitName);
            return kind == MeasureKind.Area
                ? target == MeasureUnitNameKind.Area
                : target == MeasureUnitNameKind.Length;
        }

        /// <summary>Returns a human-readable reason when an item's measure setup cannot be used for sales, or null when it is usable.</summary>
        public static string ConfigurationError(MeasureItemInfo item)
        {
            return ConfigurationError(item, false);
        }

        /// <summary>Sales also require confirmed legacy pack factors; returns check the unit structure only.</summary>
        public static string ConfigurationError(MeasureItemInfo item, bool returnDocument)
        {
            var structure = StructureError(item);
            // A structural error always wins. Returns stop there, and only sales also go through
            // the unconfirmed pack-factor gate.
            if (structure != null || returnDocument) return structure;
            return UnconfirmedPackFactorError(item);
        }

        /// <summary>The structural check shared by sales and returns, with no notion of sale- or return-time adequacy.</summary>
        public static string StructureError(MeasureItemInfo item)
        {
            if (item == null || !item.IsUsable) return "هذا الصنف غير مضبوط للبيع بالأمتار. فعّل القياس من إعدادات الصنف وحدّد الطول والعرض ووحدة الأساس.";
            // Exactly one unit must have factor 1. When the base is a measure unit, that unit must
            // also have a measure unit name.
            var baseUnits = item.Units.Where(u => u.Factor == 1m
                && (!item.BaseIsMeasureUnit || IsMeasureUnitName(u.UnitName))).Count();
            if (baseUnits != 1) return "عدد وحدات هذا الصنف لا يناسب قياس البيع. العدد بعمود القياس يجب أن يكون واحدا.";
            var baseClass = MeasureUnitNames.Classify(item.BaseUnit.UnitName);
            // The ambiguous metre name is accepted as a length base but rejected as an area base.
            if (baseClass == MeasureUnitNameKind.AmbiguousMetre && item.Kind == MeasureKind.Area)
                return "وحدة الأساس \"" + item.BaseUnit.UnitName + "\" غامضة — اكتبها في صيغتها الآمنة: متر مربع، سم مربع، أو قدم مربع.";
            if ((baseClass == MeasureUnitNameKind.Area && item.Kind == MeasureKind.Length)
                || (baseClass == MeasureUnitNameKind.Length && item.Kind == MeasureKind.Area))
                return "وحدة الأساس \"" + item.BaseUnit.UnitName + "\" لا تناسب نوع القياس " + KindTitle(item.Kind) + ".";
            foreach (var unit in item.Units.Where(u => !item.IsBaseUnit(u)))
            {
                // Non-base units must be counted units. A measure name on a pack is rejected.
                if (IsMeasureUnitName(unit.UnitName))
                    return "\"" + unit.UnitName + "\" ليست وحدة بيع رقمية. استخدم شكلا آمنا مثل قطعة، كرتونة، لفة، باكيت، لوح، أو عبوة وحدد المعامل صراحة.";
                var pieces = item.PiecesFromBase(unit.Factor);
                // Each pack must hold a whole number of pieces, at least one. With 2.5 m pieces, a
                // 10 m pack is 4 pieces and passes. A 9 m pack is 3.6 pieces, and the message
                // offers 7.5 m = 3 pieces or 10 m = 4 pieces.
                if (Math.Abs(pieces - Math.Round(pieces)) > PieceTolerance || pieces < 1m)
                {
                    var lowerPieces = Math.Floor(pieces);
                    var upperPieces = lowerPieces + 1m;
                    return "عبوة \"" + unit.UnitName + "\" = " + FormatNumber(pieces) + " قطعة، لكن معامل وحدة العبوة يجب أن يعطي عددا صحيحا من القطع: " + FormatNumber(item.BaseFromPieces(lowerPieces)) + " = " + FormatNumber(lowerPieces) + " قطعة أو " + FormatNumber(item.BaseFromPieces(upperPieces)) + " = " + FormatNumber(upperPieces) + " قطعة. حدد عدد القطع الحقيقي أو معامل وحدة العبوة إلى " + item.BaseUnit.UnitName + ".";
                }
            }
            return null;
        }

        /// <summary>Throws unless the item is usable for measured sales.</summary>
        public static void EnsureUsable(MeasureItemInfo item)
        {
            EnsureUsable(item, false);
        }

        /// <summary>Sale requires both valid unit structure and audited bulk pack factors; return validates the structure.</summary>
        public static void EnsureUsable(MeasureItemInfo item, bool returnDocument)
        {
            var error = ConfigurationError(item, returnDocument);
            if (error != null)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(error));
        }

        /// <summary>Throws when the item's unit structure is wrong, without requiring its pack factors to be confirmed.</summary>
        public static void EnsureStructure(MeasureItemInfo item)
        {
            var error = StructureError(item);
            if (error != null)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(error));
        }

        /// <summary>True when the invoice type returns goods; such lines are held only to the structural check.</summary>
        public static bool IsReturnDocument(int invoiceType)
        {
            // Invoice types 2 and 3 are treated as returns and get only the structural check.
            return invoiceType == InvoiceTypePolicy.SaleReturn || invoiceType == InvoiceTypePolicy.PurchaseReturn;
        }

        /// <summary>For measure-based items, rejects a base quantity that is not a whole number of pieces.</summary>
        public static void GuardWholeBaseQuantity(MeasureItemInfo item, decimal qty, bool returnDocument = false)
        {
            EnsureUsable(item, returnDocument);
            // Count-based items store pieces directly, so only measure-based quantities are
            // checked for whole pieces.
            if (item.BaseKind != MeasureBaseKind.Measure) return;
            var pieces = item.PiecesFromBase(qty);
            if (Math.Abs(pieces - Math.Round(pieces)) > PieceTolerance)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "الصنف \"" + item.ItemName + "\" يُباع بالأمتار: الكمية لا تعادل عددا صحيحا من القطع (" + FormatNumber(FromBaseQuantity(item, qty, false, returnDocument).BaseQty) + " " + item.BaseUnit.UnitName + ")."));
        }

        /// <summary>True for invoice types whose quantities are rounded up to the item's sale unit.</summary>
        public static bool SaleRoundingApplies(int invoiceType)
        {
            // Only invoice types 1 and 7 round quantities up to the sale unit.
            return invoiceType == InvoiceTypePolicy.Sale || invoiceType == InvoiceTypePolicy.ServiceSale;
        }

        public static decimal SteppedBaseQuantity(MeasureItemInfo item, decimal currentBaseQty, int steps,
            bool applySaleRounding, bool returnDocument = false)
        {
            EnsureUsable(item, returnDocument);
            var saleUnit = applySaleRounding ? item.RoundUnit : null;
            // One step is one sale unit in pieces, or one piece when no rounding applies. A
            // negative current quantity is treated as 0.
            var saleFactor = saleUnit == null ? 1m : Math.Round(item.PiecesFromBase(saleUnit.Factor));
            if (saleFactor < 1m) saleFactor = 1m;
            const decimal pieceTolerance = PieceTolerance;
            var currentSaleUnits = item.PiecesFromBase(currentBaseQty < 0 ? 0m : currentBaseQty) / saleFactor;
            var baseUnits = steps >= 0
                ? Math.Ceiling(currentSaleUnits - pieceTolerance)
                : Math.Floor(currentSaleUnits + pieceTolerance);
            // When the current quantity is off the grid, snapping to the grid uses up the first
            // step. With 4-piece steps and 6 pieces held, +1 gives 8 and -1 gives 4. From 8, +1
            // gives 12.
            if (steps > 0 && Math.Abs(baseUnits - currentSaleUnits) > pieceTolerance) steps--;
            else if (steps < 0 && Math.Abs(baseUnits - currentSaleUnits) > pieceTolerance) steps++;
            var pieces = (baseUnits + steps) * saleFactor;
            // The result is clamped at zero pieces.
            if (pieces < 0) pieces = 0;
            return item.BaseFromPieces(pieces);
        }

        /// <summary>App-level backstop: refuses an existing measured line being re-saved at a quantity the sale rounding rule would change.</summary>
        public static void GuardSaleRounding(MeasureItemInfo item, decimal baseQty)
        {
            // This always applies the sales gate and sale rounding. A quantity that rounding would
            // change is refused, and the message reports the quantity the rounding rule gives.
            EnsureUsable(item);
            if (baseQty <= 0) return;
            var canonical = FromBaseQuantity(item, baseQty, true, false);
            if (Math.Abs(canonical.BaseQty - baseQty) <= PieceTolerance) return;
            var baseName = item.BaseUnit.UnitName;
            var round = item.RoundUnit;
            throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                "الصنف \"" + item.ItemName + "\" يُباع " + (round != null ? SoldByWholeText(round.UnitName) : "قطعة فقط") + "، والكمية المحفوظة (" + FormatNumber(baseQty) + " " + baseName + ") تساوي " + FormatNumber(canonical.BaseQty) + " " + baseName + " حسب معامل العبوة. تفاصيل: " + canonical.BreakdownText + "."));
        }

        /// <summary>Arabic phrase "تباع <unit>" with the correct article (ال…).</summary>
        public static string SoldByWholeText(string unitName)
        {
            var name = (unitName ?? string.Empty).Trim();
            if (name.Length == 0) return "قطعة فقط";
            return (name.StartsWith("ا", StringComparison.Ordinal) ? "تباع " + name : "تباع ال" + name) + " فقط";
        }

        /// <summary>Non-base units of a legacy measured item whose factor is a whole number of at least 2; these may be
        /// piece counts recorded as base quantities and are held back for review.</summary>
        public static List<MeasureUnit> LegacyPieceCountPacks(MeasureItemInfo item)
        {
            var packs = new List<MeasureUnit>();
            // Only measure-based items created before the cutoff are checked. An item with no
            // creation time is never treated as legacy.
            if (!IsLegacyPackEra(item)) return packs;
            foreach (var unit in item.Units)
            {
                if (item.IsBaseUnit(unit)) continue;
                // Only whole factors of 2 or more are flagged, because they may be piece counts
                // stored as base quantities.
                if (unit.Factor < 2) continue;
                if (unit.Factor != Math.Floor(unit.Factor)) continue;
                packs.Add(unit);
            }
            return packs;
        }

        public static string LegacyPackWarning(MeasureItemInfo item)
        {
            var guilty = UnconfirmedLegacyPacks(item);
            if (guilty.Count == 0) return null;
            var symbol = item.MeasureSymbol;
            var lines = guilty.Select(u => "• " + (u.UnitName ?? string.Empty).Trim()
                + " = " + FormatNumber(u.Factor) + " " + symbol + " ≈ " + PieceCountText(item.PiecesFromBase(u.Factor))
                + " ولكن معامل وحدة العبوة = " + PieceCountText(u.Factor) + " = " + FormatNumber(item.BaseFromPieces(u.Factor)) + " " + symbol);
            return "الصنف \"" + item.ItemName + "\" يحوي وحدة عبوة مثل "
                + string.Join(" ومثل ", lines)
                + " في مقياس أمتار. هذا النمط مشتبه به من قاعدة قديمة وقد اختفى من الفاتورة النقدية. راجع العبوة فعليا وحدّد 1 أو معامل العبوة الصحيح قبل البيع أو المرتجع. إذا تم ذلك ولم يظهر هذا الإنذار، فسيحفظ هذا الصنف كمعامل عبوة مؤكد.";
        }

        public static bool IsLegacyPackEra(MeasureItemInfo item)
        {
            return item != null && item.Spec != null && item.IsUsable
                && item.BaseKind == MeasureBaseKind.Measure
                && item.Spec.CreatedAt.HasValue
                && item.Spec.CreatedAt.Value < LegacyPackFactorCutoff;
        }

        public static bool PackFactorsConfirmed(MeasureItemInfo item)
        {
            return item != null && item.Spec != null && item.Spec.PackFactorConfirmedAt.HasValue;
        }

        public static List<MeasureUnit> UnconfirmedLegacyPacks(MeasureItemInfo item)
        {
            // Once the pack factors are confirmed, no pack is reported, whatever its factor.
            return PackFactorsConfirmed(item) ? new List<MeasureUnit>() : LegacyPieceCountPacks(item);
        }

        /// <summary>The retail gate: an error while the item's legacy pack factors are unconfirmed, or null.</summary>
        public static string UnconfirmedPackFactorError(MeasureItemInfo item)
        {
            var guilty = UnconfirmedLegacyPacks(item);
            if (guilty.Count == 0) return null;
            var symbol = item.MeasureSymbol;
            var catalogue = string.Join("، ", guilty.Select(u => "عبوة " + TrimmedName(u)
                + " = " + FormatNumber(u.Factor) + " " + symbol + " ≈ " + PieceCountText(item.PiecesFromBase(u.Factor))));
            var proposal = string.Join("، ", guilty.Select(u => "عبوة " + TrimmedName(u)
                + " = " + PieceCountText(u.Factor) + " = " + FormatNumber(item.BaseFromPieces(u.Factor)) + " " + symbol));
            var replacement = guilty.Count == 1
                ? "حدّد " + FormatNumber(guilty[0].Factor) + " " + symbol
                : "حدّد القيمة الفعلية لكل عبوة، أو 1 إذا كانت العبوة قطعة واحدة";
            return "الصنف \"" + item.ItemName + "\" يحوي وحدة عبوة مثل " + catalogue
                + ". هذا النمط مشتبه به من قاعدة قديمة؛ القراءة بعدد القطع: " + proposal
                + ". راجع العبوة فعليا ثم " + replacement + " قبل البيع أو المرتجع. إذا كانت هذه القيم صحيحة، فراجعها واحفظها مرة واحدة في إعدادات الصنف.";
        }

        /// <summary>Describes each pack's factor in the item's measure and in pieces.</summary>
        public static string PackFactorsText(MeasureItemInfo item, IEnumerable<MeasureUnit> packs)
        {
            if (item == null || packs == null) return string.Empty;
            return string.Join("، ", packs.Select(u => "• " + TrimmedName(u)
                + " = " + FormatNumber(u.Factor) + " " + item.MeasureSymbol + " ≈ " + PieceCountText(item.PiecesFromBase(u.Factor))));
        }

        private static string TrimmedName(MeasureUnit unit)
        {
            return (unit.UnitName ?? string.Empty).Trim();
        }

        public static string PieceCountText(decimal count)
        {
            // The plural form is used only for whole counts from 3 to 10.
            var plural = count >= 3m && count <= 10m && count == Math.Floor(count);
            return FormatNumber(count) + (plural ? " قطع" : " قطعة");
        }

        /// <summary>Input preview shown under the measured quantity: "N عبوة = K قطعة = L م".</summary>
        public static string PackConversionText(MeasureItemInfo item, MeasureUnit unit, decimal qty)
        {
            if (item == null || unit == null || !item.IsUsable) return string.Empty;
            var baseQty = qty * unit.Factor;
            return FormatNumber(qty) + " " + (unit.UnitName ?? string.Empty).Trim()
                + " = " + FormatNumber(item.PiecesFromBase(baseQty)) + " قطعة = "
                + FormatMeasure(item.CoveredFromBase(baseQty), item.Kind);
        }

        /// <summary>Tolerance for deciding that a computed piece count is "close enough" to a whole piece.</summary>
        public const decimal PieceTolerance = 0.000001m;

        /// <summary>Items whose measure setup was created before this date may carry legacy pack factors that need review.</summary>
        public static readonly DateTime LegacyPackFactorCutoff = new DateTime(2026, 10, 6);
    }

    /// <summary>Length or area measurement of one item, in cm-based dimensions.</summary>
    public sealed class MeasureSpec
    {
        public int ItemID { get; set; }

        /// <summary>Which dimension this item is measured in: a length item measures in م, an area item in م².</summary>
        public MeasureKind Kind { get; set; } = MeasureKind.Area;

        /// <summary>Measured length in cm: the roll/board length for Kind=Area, the total run in cm for Kind=Length.</summary>
        public decimal LengthCm { get; set; }

        /// <summary>Board/sheet width in cm. Unused when Kind=Length; required, and must be positive, when Kind=Area.</summary>
        public decimal? WidthCm { get; set; }
        public decimal? ThicknessMm { get; set; }

        /// <summary>One piece expressed in the item's measure.</summary>
        public decimal MeasurePerPiece { get; set; }
        public bool MeasureOverridden { get; set; }

        /// <summary>ItemUnitID of the sale unit that quantities on measured lines are rounded up to; null when none.</summary>
        public int? SaleRoundItemUnitID { get; set; }

        /// <summary>When the item's measure setup was created; compared against the legacy pack factor cutoff.</summary>
        public DateTime? CreatedAt { get; set; }

        /// <summary>When an operator reviewed the item's pack factors.</summary>
        public DateTime? PackFactorConfirmedAt { get; set; }

        /// <summary>The user who made that review.</summary>
        public int? PackFactorConfirmedBy { get; set; }

        public MeasureSpec Clone()
        {
            // Every property is a value type, so the shallow copy is fully independent of the
            // source.
            return (MeasureSpec)MemberwiseClone();
        }
    }

    /// <summary>One sale unit of a measured item.</summary>
    public sealed class MeasureUnit
    {
        public int ItemUnitID { get; set; }
        public int UnitID { get; set; }
        public string UnitName { get; set; }

        /// <summary>Base-unit quantity per one of this unit.</summary>
        public decimal Factor { get; set; }
        public bool IsDefault { get; set; }
        public string Barcode { get; set; }
        public decimal SalePrice1 { get; set; }
        public decimal SalePrice2 { get; set; }
        public decimal SalePrice3 { get; set; }
        public decimal SalePrice4 { get; set; }
        public decimal PurPrice { get; set; }

        /// <summary>Factor == 1, i.e. the unit the item's base quantity is counted in.</summary>
        public bool IsBase { get { return Factor == 1m; } }

        public decimal SalePriceForTier(int tier)
        {
            // Any tier other than 2, 3 or 4 falls back to SalePrice1.
            switch (tier)
            {
                case 2: return SalePrice2;
                case 3: return SalePrice3;
                case 4: return SalePrice4;
                default: return SalePrice1;
            }
        }
    }
}
