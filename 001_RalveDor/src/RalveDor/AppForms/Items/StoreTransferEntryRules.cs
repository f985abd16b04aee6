/*
 * Pure rules for a stock-movement entry screen, kept apart from UI and database code. Six kind
 * codes drive display names, print titles, file-name stems and whether a line needs conversion
 * fields. Per-line helpers fill a line from a picked item, recompute the conversion result, the
 * line total, the measure text and the serials. ValidateLines checks convert and assemble lines
 * before PrepareTransfer turns the lines into a StoreTransfer with a DataTable of rows and totals.
 * Excel export reads a thread-static A5 flag that ExportExcelPaperScope sets and restores, and the
 * summary and audit helpers format values for logs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Items.Measure;

namespace RalveDor.AppForms.Items
{
    /// <summary>قواعد نقية لنوافذ الحركة المخزنية - بدون أي UI أو DB.</summary>
    public static class StoreTransferEntryRules
    {
        /// <summary>
        /// Kind codes double as indexes into KindNames, so their values must stay in step with that
        /// array's order. The switches below recognise only 0 to 5.
        /// </summary>
        public const int KindTransfer = 0;
        public const int KindAdjustPlus = 1;
        public const int KindAdjustMinus = 2;
        public const int KindWriteOff = 3;
        public const int KindConvert = 4;
        public const int KindAssemble = 5;

        /// <summary>
        /// Display names are listed in Kind order, because KindName indexes this array directly
        /// with the kind value.
        /// </summary>
        private static readonly string[] KindNames =
        {
            "تحويل بين المخازن",
            "تسوية إضافة (زيادة جرد)",
            "تسوية خصم (عجز جرد)",
            "إتلاف من المخزن",
            "تحويل وحدة",
            "تجميع وحدات"
        };

        /// <summary>
        /// Equals the array length, six here, so it can bound a loop over all kinds.
        /// </summary>
        public static int KindCount { get { return KindNames.Length; } }

        public static string KindName(int kind)
        {
            // Out-of-range kinds such as -1 or 6 fall back to a generic name instead of throwing.
            return kind >= 0 && kind < KindNames.Length ? KindNames[kind] : "حركة مخزنية";
        }

        public static string PrintTitle(int kind)
        {
            switch (kind)
            {
                case KindTransfer: return "إذن تحويل مخزني";
                case KindAdjustPlus: return "إذن تسوية إضافة";
                case KindAdjustMinus: return "إذن تسوية خصم";
                case KindWriteOff: return "إذن إتلاف";
                case KindConvert: return "إذن تحويل وحدة";
                case KindAssemble: return "إذن تجميع وحدات";
                default: return "إذن حركة مخزنية";
            }
        }

        /// <summary>
        /// Stem for export file names. An unknown kind falls back to the transfer stem.
        /// </summary>
        public static string FileNameStem(int kind)
        {
            switch (kind)
            {
                case KindTransfer: return "TransferPermission";
                case KindAdjustPlus: return "AdjustPlusPermission";
                case KindAdjustMinus: return "AdjustMinusPermission";
                case KindWriteOff: return "WriteOffPermission";
                case KindConvert: return "ConvertPermission";
                case KindAssemble: return "AssemblyPermission";
                default: return "TransferPermission";
            }
        }

        /// <summary>
        /// Codes 0, 1 and 2 have names. Any other code is echoed as its number in invariant
        /// culture, so 7 gives "7".
        /// </summary>
        public static string StatusName(int status)
        {
            switch (status)
            {
                case 0: return "مسودة";
                case 1: return "مرحّل";
                case 2: return "ملغي";
                default: return status.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Only convert and assemble kinds carry a target unit and a result quantity. Other kinds
        /// have ResultQty cleared by RecalculateResultQty and are skipped by ValidateLines.
        /// </summary>
        public static bool IsConvertKind(int kind)
        {
            return kind == KindConvert || kind == KindAssemble;
        }

        /// <summary>تحديد إن كان النص يشبه باركود (أرقام مطولة أو يحوي '/' أو '-' أو '*')</summary>
        public static bool IsLikelyBarcode(string text)
        {
            // Works on the trimmed text. An all-digit text of 6 to 20 characters counts, so
            // "1234567" does and "12345" does not. Any text containing '/', '-' or '*' counts
            // regardless of length.
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            if (text.All(char.IsDigit) && text.Length >= 6 && text.Length <= 20)
                return true;
            if (text.Contains("/") || text.Contains("-") || text.Contains("*"))
                return true;
            return false;
        }

        /// <summary>حاصل التحويل: qty × fromFactor ÷ toFactor.</summary>
        public static void RecalculateResultQty(StoreTransferEntryLine line, int kind)
        {
            if (line == null) return;
            // For non-convert kinds the result is cleared, so a value left over from a previous
            // kind is not kept.
            if (!IsConvertKind(kind))
            {
                line.ResultQty = null;
                return;
            }
            decimal qty = line.Qty;
            decimal fromF = line.FromUnitFactory ?? 0m;
            decimal toF = line.ToUnitFactory ?? 0m;
            // A missing factor counts as zero. Any missing or non-positive input therefore leaves
            // ResultQty null, and the division never runs with a zero divisor.
            if (qty <= 0 || fromF <= 0 || toF <= 0)
            {
                line.ResultQty = null;
                return;
            }
            // The factor ratio is taken first and then multiplied. For example, qty 3 with fromF
            // 12 and toF 4 gives 3 × 3 = 9. The result is rounded to four decimals.
            line.ResultQty = Math.Round(qty * (fromF / toF), 4);
        }

        public static void UpdateLineTotal(StoreTransferEntryLine line)
        {
            if (line == null) return;
            // Plain Qty × Cost with no rounding. PrepareTransfer adds up the same product for its
            // total.
            line.LineTotalCost = line.Qty * line.Cost;
        }

        public static decimal InitialCost(FrmItemPicker.PickedItem item)
        {
            if (item == null) return 0m;
            // Uses the purchase price when the stored cost is zero or negative.
            return item.Cost > 0 ? item.Cost : item.PurPrice;
        }

        /// <summary>
        /// Resets every conversion, serial, note and measure field, so a reused line keeps nothing
        /// from the previous item. Quantity starts at 1, so the total equals the cost. Measure info
        /// is cleared here, so AttachMeasure has to run afterwards for measure items.
        /// </summary>
        public static void FillFromPicked(StoreTransferEntryLine line, FrmItemPicker.PickedItem item, decimal availQty, decimal fromFactor)
        {
            if (line == null || item == null) return;
            line.ItemUnitID = item.ItemUnitID;
            line.ItemID = item.ItemID;
            line.ItemName = item.ItemName ?? string.Empty;
            line.UnitName = item.UnitName ?? string.Empty;
            line.Barcode = item.Barcode ?? string.Empty;
            line.Cost = InitialCost(item);
            line.Qty = 1m;
            line.AvailQty = availQty;
            line.FromUnitFactory = fromFactor;
            line.ToItemUnitID = null;
            line.ToUnitName = null;
            line.ToUnitFactory = null;
            line.ResultQty = null;
            line.TargetUnits = null;
            line.LineTotalCost = line.Qty * line.Cost;
            line.SerialIds = string.Empty;
            line.SerialStatus = string.Empty;
            line.Notes = string.Empty;
            line.MeasureInfo = null;
            line.MeasurePerPiece = 0m;
            line.RequestedMeasure = null;
            line.MeasureText = string.Empty;
        }

        /// <summary>(محو/إثبات) معلومات العمود الموحد على سطر حركة مخزنية.</summary>
        public static void AttachMeasure(StoreTransferEntryLine line, MeasureItemInfo info)
        {
            if (line == null) return;
            // Info that is not usable is treated the same as no info.
            line.MeasureInfo = info != null && info.IsUsable ? info : null;
            // A per-piece measure already on the line is kept. It is seeded from the item info
            // only when the line has none.
            if (line.MeasureInfo != null && line.MeasurePerPiece <= 0)
                line.MeasurePerPiece = info.MeasurePerPiece;
            // Recomputed straight away, so RequestedMeasure and MeasureText match the new info.
            RefreshMeasure(line);
        }

        /// <summary>(محو/إثبات) تحديث نص العمود من كمية السطر ووحدة الصنف.</summary>
        [ThreadStatic] private static bool _excelA5;

        /// <summary>While the returned scope lives, the Excel export on this thread lays the receipt out on A5.</summary>
        public static IDisposable ExportExcelPaperScope(bool a5)
        {
            // The previous value is captured so that nested scopes restore the outer setting when
            // disposed in reverse order.
            bool previous = _excelA5;
            _excelA5 = a5;
            return new PaperScope(() => _excelA5 = previous);
        }

        private sealed class PaperScope : IDisposable
        {
            private Action _restore;
            public PaperScope(Action restore) { _restore = restore; }
            /// <summary>
            /// The restore action is cleared before it runs, so a second Dispose does nothing.
            /// </summary>
            public void Dispose() { var r = _restore; _restore = null; r?.Invoke(); }
        }

        /// <summary>Writes the receipt report built from the frozen snapshot to an Excel file.</summary>
        public static void ExportReceiptExcel(StoreTransferPrintSnapshot snapshot, string path)
        {
            // Reads the current thread's flag. To get A5 the call must run on the same thread
            // inside an ExportExcelPaperScope(true).
            StoreTransferEntryPrintBuilder.Build(snapshot, _excelA5).ExportToXlsx(path);
        }

        /// <summary>A measure line with a quantity but no requested measure behind it cannot be saved.</summary>
        public static bool IsMeasureIncomplete(StoreTransferEntryLine line)
        {
            // A RequestedMeasure that is null, zero or negative all count as missing. A line with
            // zero quantity never counts as incomplete.
            return line != null && line.IsMeasure && line.Qty > 0 && !(line.RequestedMeasure > 0);
        }

        public static void RefreshMeasure(StoreTransferEntryLine line)
        {
            if (line == null) return;
            MeasureItemInfo info = line.MeasureInfo;
            // Without measure info, the requested measure and the text are both cleared.
            if (info == null)
            {
                line.RequestedMeasure = null;
                line.MeasureText = string.Empty;
                return;
            }
            MeasureUnit unit = info.FindUnit(line.ItemUnitID);
            // The unit factor becomes 1 when the unit isn't found or its factor isn't positive, so
            // Qty is then read as base units.
            decimal factor = unit != null && unit.Factor > 0 ? unit.Factor : 1m;
            // The line's own per-piece value overrides the item default.
            decimal perPiece = line.MeasurePerPiece > 0 ? line.MeasurePerPiece : info.MeasurePerPiece;
            // For example, Qty 2 in a unit with factor 6 gives a baseQty of 12.
            decimal baseQty = line.Qty * factor;
            // A requested measure that the current base quantity no longer explains is dropped,
            // for instance after Qty is edited. This stops a stale target from being shown or
            // saved.
            if (line.RequestedMeasure.HasValue
                && !MeasureCalculator.RequestedExplains(info, perPiece, line.RequestedMeasure.Value, baseQty))
                line.RequestedMeasure = null;
            // Passes 1 as the per-piece value for items whose base kind is Measure, and the line's
            // per-piece value otherwise.
            decimal covered = MeasureCalculator.CoveredMeasure(
                baseQty, info.BaseKind == MeasureBaseKind.Measure ? 1m : perPiece);
            // A base quantity of zero or less gives empty text.
            line.MeasureText = baseQty <= 0
                ? string.Empty
                : MeasureCalculator.LineText(
                    info.Kind, covered, line.RequestedMeasure,
                    MeasureCalculator.BreakdownText(info, baseQty));
        }

        /// <summary>بقاء القياس: أدخل الكمية المطلوبة بوحدة القياس ⇒ تصعد الكمية لقطع صحيحة
        /// (≥ المطلوب)، ويُحفظ المطلوب ليكون الفرق 0 فيُطبع بدل هدر 8.5 كغ.</summary>
        public static bool ApplyRequestedMeasure(StoreTransferEntryLine line, decimal requested)
        {
            // Returns false without changing anything for lines that are not measure-editable or
            // for requests that are not positive.
            if (line == null || !line.IsMeasureEditable || requested <= 0) return false;
            decimal perPiece = line.MeasurePerPiece > 0 ? line.MeasurePerPiece : line.MeasureInfo.MeasurePerPiece;
            if (perPiece <= 0) return false;
            // The request divided by the per-piece measure goes through CeilPieces and is turned
            // back into the line's quantity by BaseFromPieces. For example, 20 / 6 ≈ 3.33 is
            // passed on.
            line.Qty = line.MeasureInfo.BaseFromPieces(
                MeasureCalculator.CeilPieces(requested / perPiece));
            // Set after Qty, so the RefreshMeasure call that follows sees both values together and
            // keeps the request when the new quantity explains it.
            line.RequestedMeasure = requested;
            RefreshMeasure(line);
            return true;
        }

        public static bool ClearSerials(StoreTransferEntryLine line)
        {
            if (line == null) return false;
            // Reports whether anything was actually cleared, so a caller can tell a real change
            // from a no-op.
            bool changed = !string.IsNullOrEmpty(line.SerialIds) || !string.IsNullOrEmpty(line.SerialStatus);
            line.SerialIds = string.Empty;
            line.SerialStatus = string.Empty;
            return changed;
        }

        public static void ClearConvertFields(StoreTransferEntryLine line)
        {
            if (line == null) return;
            line.ToItemUnitID = null;
            line.ToUnitName = null;
            line.ToUnitFactory = null;
            line.ResultQty = null;
        }

        /// <summary>
        /// The barcode is appended in parentheses only when it is non-blank, giving for example
        /// "Box (123)". Otherwise the result is just the trimmed unit name.
        /// </summary>
        public static string FormatTargetUnit(string unitName, string barcode)
        {
            string u = (unitName ?? string.Empty).Trim();
            string b = (barcode ?? string.Empty).Trim();
            return b.Length > 0 ? u + " (" + b + ")" : u;
        }

        public static string FormatFactor(decimal factor)
        {
            // Shows up to four decimals with trailing zeros dropped and an invariant decimal
            // point: 2.5000 becomes "2.5" and 12 stays "12".
            return factor.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static string TargetUnitDisplay(string unitName, string barcode, decimal factor)
        {
            return FormatTargetUnit(unitName, barcode) + " (معامل " + FormatFactor(factor) + ")";
        }

        /// <summary>
        /// Entries that can't be parsed or aren't positive are dropped. Duplicates are removed,
        /// keeping the first-seen order, so "5, x,3,5,-1" gives [5, 3].
        /// </summary>
        public static List<long> ParseSerialIds(string csv)
        {
            return (csv ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => { long v; return long.TryParse(x.Trim(), out v) ? v : 0L; })
                .Where(x => x > 0)
                .Distinct()
                .ToList();
        }

        public static bool ValidateLines(int kind, IEnumerable<StoreTransferEntryLine> lines,
                                        out string message, out StoreTransferEntryLine invalidLine)
        {
            message = string.Empty;
            invalidLine = null;
            // Non-convert kinds and a null sequence always pass.
            if (!IsConvertKind(kind) || lines == null) return true;
            foreach (StoreTransferEntryLine line in lines)
            {
                // Lines with no unit are skipped, just as PrepareTransfer skips them.
                if (line == null || line.ItemUnitID <= 0) continue;
                // Stops at the first failing line. The checks run in this order: a target unit is
                // chosen, the source and target units differ, and the result is positive.
                if (!line.ToItemUnitID.HasValue)
                {
                    message = "يجب اختيار وحدة الناتج لأسطر التحويل/التجميع.";
                    invalidLine = line;
                    return false;
                }
                if (line.ItemUnitID == line.ToItemUnitID.Value)
                {
                    message = "وحدة الأصل والناتج لا يمكن أن تكونا متطابقتين.";
                    invalidLine = line;
                    return false;
                }
                // A null ResultQty counts as zero, so lines where RecalculateResultQty could not
                // compute a result fail here.
                if ((line.ResultQty ?? 0m) <= 0m)
                {
                    message = "حاصل التحويل يجب أن يكون أكبر من صفر.";
                    invalidLine = line;
                    return false;
                }
            }
            return true;
        }

        /// <summary>بناء بند الحركة المخزنية الجاهز للحفظ من حالة الواجهة.</summary>
        public static StoreTransfer PrepareTransfer(
            int kind,
            int sourceStoreId,
            int? destStoreId,
            string notes,
            DateTime documentDate,
            int fiscalYearId,
            IEnumerable<StoreTransferEntryLine> lines,
            int userId,
            bool isUpdate,
            int transferId,
            string transferNo,
            DateTime? loadedCreatedAt,
            int? costCenterId = null)
        {
            // On update, CreatedAt keeps the loaded timestamp when it is set, and otherwise uses
            // the current time. MovementRef takes the current time's ticks on every call. Status
            // is always 0, and a cost center of zero or less is stored as null.
            StoreTransfer t = new StoreTransfer
            {
                TransferTypeID = kind,
                SourceStoreID = sourceStoreId,
                DestStoreID = destStoreId,
                Notes = notes ?? string.Empty,
                CreatedBy = userId,
                TransferDate = documentDate,
                CreatedAt = isUpdate && loadedCreatedAt.HasValue && loadedCreatedAt.Value != default(DateTime)
                    ? loadedCreatedAt.Value
                    : DateTime.Now,
                FiscalYearID = fiscalYearId,
                MovementRef = DateTime.Now.Ticks,
                Status = 0,
                CostCenterID = costCenterId.HasValue && costCenterId.Value > 0 ? costCenterId : (int?)null
            };
            // New transfers leave TransferID and TransferNo at their defaults.
            if (isUpdate)
            {
                t.TransferID = transferId;
                t.TransferNo = transferNo ?? string.Empty;
            }

            // Serial ids and status are saved only for kinds that StoreTransfer treats as
            // serial-outgoing. Other kinds save empty strings.
            bool serialOut = StoreTransfer.IsSerialOutgoingType(kind);
            decimal totalQty = 0m;
            decimal totalCost = 0m;

            // Cleared first so that the table holds exactly the rows built in this call.
            t.Dt_Lines.Clear();
            foreach (StoreTransferEntryLine line in lines ?? Enumerable.Empty<StoreTransferEntryLine>())
            {
                if (line == null || line.ItemUnitID <= 0) continue;
                DataRow r = t.Dt_Lines.NewRow();
                r[StoreTransfer.COL_ItemUnitID] = line.ItemUnitID;
                r[StoreTransfer.COL_ItemID] = line.ItemID;
                r[StoreTransfer.COL_Qty] = line.Qty;
                r[StoreTransfer.COL_Cost] = line.Cost;
                // A missing source factor is stored as 1. Missing target fields are written as
                // DBNull.
                r["FromUnitFactory"] = line.FromUnitFactory.GetValueOrDefault(1m);
                r["ToItemUnitID"] = line.ToItemUnitID.HasValue ? (object)line.ToItemUnitID.Value : DBNull.Value;
                r["ToUnitFactory"] = line.ToUnitFactory.HasValue ? (object)line.ToUnitFactory.Value : DBNull.Value;
                r["ResultQty"] = line.ResultQty.HasValue ? (object)line.ResultQty.Value : DBNull.Value;
                r[StoreTransfer.COL_Notes] = line.Notes ?? string.Empty;
                r["SerialIds"] = serialOut ? (line.SerialIds ?? string.Empty) : string.Empty;
                r["SerialStatus"] = serialOut ? (line.SerialStatus ?? string.Empty) : string.Empty;
                // Measure columns are filled only for measure lines. RefreshMeasure runs first, so
                // a requested measure that no longer fits is dropped before saving.
                if (line.IsMeasure)
                {
                    RefreshMeasure(line);
                    r["MeasureQty"] = line.RequestedMeasure.HasValue
                        ? (object)line.RequestedMeasure.Value : DBNull.Value;
                    r["MeasurePerPiece"] =
                        line.MeasurePerPiece > 0 ? (object)line.MeasurePerPiece : DBNull.Value;
                    string mt = line.MeasureText ?? string.Empty;
                    // Measure text is cut to its first 255 characters.
                    r["MeasureText"] = mt.Length > 255 ? mt.Substring(0, 255) : mt;
                }
                t.Dt_Lines.Rows.Add(r);
                // Totals count only the rows that were added. The cost total is the unrounded Qty
                // × Cost, the same product as UpdateLineTotal.
                totalQty += line.Qty;
                totalCost += line.Qty * line.Cost;
            }

            t.TotalQty = totalQty;
            t.TotalCost = totalCost;
            return t;
        }

        public static string BuildHeaderSummary(
            int kind,
            string transferNo,
            string transferRef,
            string sourceStoreName,
            string destStoreName,
            int linesCount,
            decimal totalCost,
            int status,
            string notes)
        {
            // The destination and notes segments are left out when they are blank.
            string dest = string.IsNullOrWhiteSpace(destStoreName) ? string.Empty : " → " + destStoreName;
            string note = string.IsNullOrWhiteSpace(notes) ? string.Empty : " | ملاحظات: " + notes.Trim();
            string stat = StatusName(status);
            // The transfer number and reference are inserted as given. The total uses N2 in the
            // current culture.
            return KindName(kind) + " رقم " + transferNo + " | مرجع " + transferRef
                + " | من " + (sourceStoreName ?? string.Empty) + dest
                + " | البنود " + linesCount.ToString()
                + " | الإجمالي " + totalCost.ToString("N2")
                + " | الحالة " + stat + note;
        }

        public static string BuildLineSummary(StoreTransferEntryLine line)
        {
            if (line == null) return string.Empty;
            // Computed from the current Qty and Cost rather than read from LineTotalCost.
            decimal lineTotal = (line.Qty) * (line.Cost);
            // The conversion part appears only when the target unit id is positive. A missing
            // ResultQty shows as zero with four decimals.
            string convert = line.ToItemUnitID.HasValue && line.ToItemUnitID.Value > 0
                ? ("/ ناتج " + (line.ToUnitName ?? string.Empty)
                    + " (" + line.ToItemUnitID.Value.ToString() + ") = "
                    + line.ResultQty.GetValueOrDefault().ToString("N4"))
                : string.Empty;
            string noTxt = string.IsNullOrWhiteSpace(line.Notes) ? string.Empty : " / ملاحظة " + line.Notes;
            return line.ItemName + " | " + line.ItemID.ToString() + " | " + line.ItemUnitID.ToString()
                + " | " + line.UnitName + " | باركود " + line.Barcode + " | الكمية " + line.Qty.ToString("N2")
                + " | تكلفة " + line.Cost.ToString("N2") + " | قيمة السطر " + lineTotal.ToString("N2")
                + " | الرصيد " + line.AvailQty.ToString("N2") + convert + noTxt;
        }

        public static string AuditFieldName(string field)
        {
            // A null field is returned as it is, and unknown field names are returned unchanged.
            if (field == null) return field;
            switch (field)
            {
                case "Qty": return "الكمية";
                case "Cost": return "التكلفة";
                case "AvailQty": return "رصيد متاح";
                case "ToItemUnitID": return "وحدة/صنف الناتج";
                case "FromUnitFactory": return "معامل المصدر";
                case "ToUnitFactory": return "معامل الناتج";
                case "ResultQty": return "الناتج المتوقع";
                default: return field;
            }
        }

        public static string FormatAuditValue(string field, object value)
        {
            // Both null and DBNull are shown as "-".
            if (value == null || value == DBNull.Value) return "-";
            if (value is decimal)
            {
                decimal d = (decimal)value;
                // Factors and the result quantity get four decimals, and other decimals get two.
                // Both use N formatting in the current culture, so 2.5 gives "2.5000" or "2.50"
                // with that culture's separators.
                if (field == "FromUnitFactory" || field == "ToUnitFactory" || field == "ResultQty")
                    return d.ToString("N4");
                return d.ToString("N2");
            }
            // Values that are not decimals are converted with the current culture.
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? "-";
        }
    }
}
