/*
 * Decides whether a project center is billed by contractual measurement, builds the
 * engineering-vs-actual sheet, records new cumulative measurements and suggests the next
 * certificate amount. LoadSheet reads the latest measurement per line and joins it to the original
 * contract lines and the approved amendment lines. It matches by a "C:<lineId>" key first and an
 * "N:<NAME>|<UNIT>" key second, then lists the remaining measurements as free lines.
 * SaveMeasurement builds the same keys through KeyOf and compares each entry with the latest
 * stored row. It then inserts only the changed lines and the audit record on one connection and
 * transaction. ProjectMoneyRounding supplies the rounding and dust helpers these amounts rely on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Contracts;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Projects;

/// <summary>
/// Contractual measurement sheets for measured-contract projects: Approved Contract
/// lines + measured quantities → <c>ProjectMeasuredQuantity</c>.
///
/// - A measurement is cumulative per contract line. Each save inserts new rows;
///   a quantity lower than the latest recorded one is saved with a warning.
/// - Amount-to-date = latest cumulative quantity × unit price, rounded per line.
///   Certificate suggestions are based on the measured amount to date.
/// - Every measurement is written to the audit trail.
/// </summary>
public sealed class ProjectMeasurementsService
{
    /// <summary>
    /// Action name written with the audit record for each saved batch of measurements.
    /// </summary>
    public const string AuditAction = "PROJECT_MEASUREMENT_SAVED";

    /// <summary>
    /// Shared by every profile service, reader and repository this class creates, so all of them
    /// query the same database.
    /// </summary>
    private readonly DatabaseAccess _db;

    /// <summary>
    /// Convenience constructor that creates its own database access object.
    /// </summary>
    public ProjectMeasurementsService() : this(new DatabaseAccess())
    {
    }

    public ProjectMeasurementsService(DatabaseAccess db)
    {
        _db = db ?? throw new ArgumentNullException("db");
    }

    /// <summary>Measurement writes ride the progress/billing operation key.</summary>
    public static string PermissionKey
    {
        // The same key gates the Add permission check in SaveMeasurement and tags the action-log
        // entry after a successful save.
        get { return ProjectOperationsService.PermissionKey(ProjectOperationsService.OperationKind.ProgressBilling); }
    }

    /// <summary>True when the center is a Measured Contract project.</summary>
    public bool IsMeasuredContract(int centerId)
    {
        // Non-positive ids return false without any database call.
        if (centerId <= 0)
        {
            return false;
        }
        var profiles = new ProjectProfileService(_db);
        if (!profiles.IsProjectCenter(centerId))
        {
            return false;
        }
        return IsMeasuredProfile(profiles.LoadProjectProfile(centerId));
    }

    /// <summary>
    /// A null profile counts as not measured. Otherwise either a measured pricing mode or a
    /// measured-contract revenue method is enough, so a project with a different pricing mode still
    /// qualifies through its revenue method.
    /// </summary>
    private static bool IsMeasuredProfile(ProjectProfileService.ProjectProfileData profile)
    {
        return profile != null
               && (ProjectProfileService.NormalizePricingMode(profile.PricingMode) == ProjectProfileService.PricingModes.Measured
                   || ProjectProfileService.NormalizeRevenueMethod(profile.RevenueMethod) == ProjectProfileService.RevenueMethods.MeasuredContractRevenue);
    }

    /// <summary>
    /// Engineering-vs-Actual sheet: every Approved-Contract line (original + approved
    /// amendments) enriched with the latest cumulative measurement as of
    /// <paramref name="asOf"/>, followed by free lines measured but absent from the
    /// contract.
    /// </summary>
    public Sheet LoadSheet(int centerId, DateTime asOf)
    {
        // Table availability is set before the early returns, so even an empty sheet tells the
        // caller whether measurements can be stored.
        var sheet = new Sheet { CenterID = centerId, TableAvailable = ProjectMeasurementsReader.IsAvailable(_db) };
        if (centerId <= 0)
        {
            return sheet;
        }
        var profiles = new ProjectProfileService(_db);
        if (!profiles.IsProjectCenter(centerId))
        {
            return sheet;
        }
        var profile = profiles.LoadProjectProfile(centerId);
        sheet.IsMeasuredContract = IsMeasuredProfile(profile);
        // A project without a contract gets 0 here, which skips the contract block and leaves only
        // free measured lines on the sheet.
        sheet.ContractID = profile.ContractID ?? 0;
        // The lookup expects at most one measured item per LineKey. When the table is missing, an
        // empty dictionary makes every contract line appear unmeasured.
        var measured = sheet.TableAvailable
            ? new ProjectMeasurementsReader(_db)
                .LoadLatestPerLine(centerId, asOf)
                .ToDictionary(item => item.LineKey, StringComparer.Ordinal)
            : new Dictionary<string, ProjectMeasurementsReader.MeasuredLine>(StringComparer.Ordinal);
        // Holds the measured keys already placed on a contract line, so the free-line pass below
        // does not list them a second time.
        var used = new HashSet<string>(StringComparer.Ordinal);

        if (sheet.ContractID > 0 && DaqiqSchemaProbeCache.TableExists(_db, "ContractLine"))
        {
            var contracts = new ContractRepository(_db);
            // Original contract lines come first, followed by approved amendment lines, and both
            // go through the same matching.
            var lines = contracts.GetLines(sheet.ContractID, null, true)
                .Concat(contracts.GetApprovedAmendmentLines(sheet.ContractID));
            foreach (var line in lines)
            {
                // Heading lines carry no quantity and are left off the sheet.
                if (line == null || line.IsHeading)
                {
                    continue;
                }
                var item = new SheetLine
                {
                    ContractLineID = line.LineID,
                    ItemName = (line.Description ?? string.Empty).Trim(),
                    Unit = (line.UnitName ?? string.Empty).Trim(),
                    ContractQuantity = line.Quantity,
                    UnitPrice = line.UnitPrice
                };
                // These keys must have the same format as the reader's LineKey and as KeyOf. For
                // example, description "Concrete " with unit "m3" gives "N:CONCRETE|M3".
                var idKey = "C:" + line.LineID.ToString(CultureInfo.InvariantCulture);
                var nameKey = "N:" + item.ItemName.ToUpperInvariant() + "|" + item.Unit.ToUpperInvariant();
                ProjectMeasurementsReader.MeasuredLine hit;
                // The id key wins. The name/unit key is the fallback for measurements stored
                // without a line id. Two contract lines with the same description and unit both
                // take the same name-keyed measurement.
                if (measured.TryGetValue(idKey, out hit))
                {
                    ApplyMeasurement(item, hit);
                    used.Add(idKey);
                }
                else if (measured.TryGetValue(nameKey, out hit))
                {
                    ApplyMeasurement(item, hit);
                    used.Add(nameKey);
                }
                sheet.Lines.Add(item);
            }
        }

        // Only measurements that matched no contract line remain here, sorted by item name with
        // the default string comparer.
        foreach (var free in measured.Values.Where(it => !used.Contains(it.LineKey))
                                     .OrderBy(it => it.ItemName))
        {
            var item = new SheetLine
            {
                ContractLineID = free.ContractLineID,
                ItemName = free.ItemName,
                Unit = free.Unit,
                ContractQuantity = free.ContractQuantity,
                UnitPrice = free.UnitPrice
            };
            ApplyMeasurement(item, free);
            sheet.Lines.Add(item);
        }
        return sheet;
    }

    /// <summary>
    /// Measured values always replace the Last* fields. Price and contract quantity from the
    /// measurement only fill in when the contract's value is zero or negative, so positive contract
    /// figures take precedence.
    /// </summary>
    private static void ApplyMeasurement(SheetLine item, ProjectMeasurementsReader.MeasuredLine hit)
    {
        item.LastExecutedQuantity = hit.ExecutedQuantity;
        item.LastMeasuredAt = hit.MeasuredAt;
        item.LastAmountToDate = hit.AmountToDate;
        if (item.UnitPrice <= 0m)
        {
            item.UnitPrice = hit.UnitPrice;
        }
        if (item.ContractQuantity <= 0m)
        {
            item.ContractQuantity = hit.ContractQuantity;
        }
    }

    /// <summary>
    /// Persists a measurement: one row per changed line, plus an audit trail record.
    /// Rejections come back as user-facing validation messages.
    /// </summary>
    public SaveResult SaveMeasurement(int centerId, DateTime measureDate, IList<Entry> entries, int userId, string notes = null)
    {
        var result = new SaveResult();
        // Only InvalidOperationExceptions marked user-facing become a failed SaveResult. Any other
        // exception propagates to the caller.
        try
        {
            // The guards run in this order: project id, permission, table, project registration,
            // closed state, measured profile, date. The first failure returns its message and
            // nothing is written.
            if (centerId <= 0)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("اختر مشروعاً قبل تسجيل المقاس."));
            }
            if (!PermissionService.Has(PermissionKey, PermAction.Add))
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا توجد صلاحية لتسجيل مقاسات المشروع."));
            }
            if (!ProjectMeasurementsReader.IsAvailable(_db))
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "جدول المقاسات (ProjectMeasuredQuantity) غير موجود بعد. طبّق الأجندة الآمنة ADD_SEP_PROJECT_MEASUREMENTS_AR أولاً."));
            }
            var profiles = new ProjectProfileService(_db);
            if (!profiles.IsProjectCenter(centerId))
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("المشروع غير مسجل في عقود المشاريع المفصولة."));
            }
            if (profiles.IsProjectClosed(centerId))
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("المشروع مقفل محاسبياً — المقاسات متوقفة."));
            }
            if (!IsMeasuredProfile(profiles.LoadProjectProfile(centerId)))
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "المقاسات التعاقدية متاحة للعقود بطريقة «مقطوع بالمقاسات» أو حيث طريقة الاعتراف بالإيراد «مقاسات تعاقدية» فقط."));
            }
            // Compares calendar days against the local clock, so a measurement dated today is
            // accepted.
            if (measureDate.Date > DateTime.Today)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا يمكن تسجيل مقاس بتاريخ مستقبلي."));
            }

            // Without the ContractLineID column, every entry is keyed by name and unit, even if it
            // carries a line id.
            bool hasLineColumn = DaqiqSchemaProbeCache.ColumnExists(_db, "ProjectMeasuredQuantity", "ContractLineID");
            var reader = new ProjectMeasurementsReader(_db);
            // Using the maximum date fetches the newest row per line regardless of the measure
            // date. A back-dated entry is therefore still compared with the most recent
            // measurement.
            var latest = reader.LoadLatestPerLine(centerId, DateTime.MaxValue.Date)
                .ToDictionary(item => item.LineKey, StringComparer.Ordinal);

            var toWrite = new List<Entry>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // A null list is treated as empty and ends in the "nothing new to record" rejection
            // below.
            foreach (var entry in entries ?? new List<Entry>())
            {
                if (entry == null)
                {
                    continue;
                }
                var name = (entry.ItemName ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("بند مقاس بلا بيان."));
                }
                if (entry.CumulativeQuantity < 0m || entry.UnitPrice < 0m || entry.ContractQuantity < 0m)
                {
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("«" + name + "»: الكميات والأسعار يجب أن تكون غير سالبة."));
                }
                var key = KeyOf(entry, hasLineColumn);
                // Two entries whose keys collide are rejected as duplicates, for example "Tile|M2"
                // and "tile|m2" without line ids.
                if (!seen.Add(key))
                {
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("«" + name + "»: مكرر في الدفعة نفسها."));
                }
                ProjectMeasurementsReader.MeasuredLine previous;
                var hasPrevious = latest.TryGetValue(key, out previous);
                var previousQty = hasPrevious ? previous.ExecutedQuantity : 0m;

                // Example: previous 12.5 and entry 12.50003 differ by 0.00003, which is below the
                // 0.00005 dust, so they count as equal.
                var qtyMatchesLatest = Math.Abs(entry.CumulativeQuantity - previousQty) < QtyDust;
                // An unchanged line is skipped, and so is a zero entry for a never-measured line.
                // Blank rows therefore create no records and cannot trigger the checks that
                // follow.
                if (qtyMatchesLatest && (hasPrevious || entry.CumulativeQuantity == 0m))
                {
                    continue;
                }
                // Only changed lines reach this check, so a back-dated batch fails only for the
                // lines it would actually update.
                if (hasPrevious && measureDate.Date < previous.MeasuredAt.Date)
                {
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                        "«" + name + "»: تاريخ المقاس أسبق من آخر مقاس مسجل (" +
                        previous.MeasuredAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")."));
                }
                // Price is required only for rows about to be written, because the amount is
                // computed as quantity times price.
                if (entry.UnitPrice <= 0m)
                {
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("«" + name + "»: سعر الوحدة مطلوب لحساب الإنجاز بالمبلغ."));
                }
                // A lower cumulative quantity is still saved, with a warning, and later becomes
                // the latest value for that line.
                if (hasPrevious && entry.CumulativeQuantity < previousQty)
                {
                    result.Warnings.Add(
                        "«" + name + "»: الكمية الجديدة أدنى من المقاس السابق (" +
                        previousQty.ToString("#,##0.###", CultureInfo.InvariantCulture) +
                        ") — التصحيح لا يصبغ إلا بأمر تغيير.");
                }
                // No warning is raised when the contract quantity is 0. Example: contract 100 and
                // entry 100.00004 stays within dust and passes silently.
                if (entry.ContractQuantity > 0m && entry.CumulativeQuantity > entry.ContractQuantity + QtyDust)
                {
                    result.Warnings.Add(
                        "«" + name + "»: المقاس التراكمي أكبر من الكمية التعاقدية (" +
                        entry.ContractQuantity.ToString("#,##0.###", CultureInfo.InvariantCulture) + ").");
                }
                toWrite.Add(entry);
            }

            if (toWrite.Count == 0)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "لا توجد كميات جديدة للتسجيل — كل البنود مساوية لآخر مقاس مسجّل."));
            }

            // The optional column and its parameter are appended together, so the column list and
            // the value list stay the same length.
            var sql = "INSERT INTO ProjectMeasuredQuantity (PID, MeasureDate, ItemName, Unit, ContractQuantity, ExecutedQuantity, UnitPrice, AmountToDate, Notes" +
                      (hasLineColumn ? ", ContractLineID" : string.Empty) +
                      ") VALUES (@PID, @Dt, @Item, @Unit, @Contract, @Executed, @Price, @Amount, @Notes" +
                      (hasLineColumn ? ", @Line" : string.Empty) + ")";
            decimal written = 0m;
            // All inserts and the audit record use the same connection and transaction passed in
            // by InTransaction.
            _db.InTransaction((conn, tx) =>
            {
                foreach (var entry in toWrite)
                {
                    // Each line is rounded on its own, following the per-line convention. Example:
                    // 4 × 12.5 = 50.
                    var amount = ProjectMoneyRounding.Round(entry.CumulativeQuantity * entry.UnitPrice);
                    written += amount;
                    // A per-entry note takes precedence over the batch note. An empty result is
                    // stored as NULL below.
                    var entryNotes = string.IsNullOrWhiteSpace(entry.Notes)
                        ? (notes ?? string.Empty).Trim()
                        : entry.Notes.Trim();
                    using (var cmd = new MySqlCommand(sql, conn, tx))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@PID", MySqlDbType.Int32) { Value = centerId });
                        cmd.Parameters.Add(new MySqlParameter("@Dt", MySqlDbType.Date) { Value = measureDate.Date });
                        // Name, unit and notes are cut to 255, 50 and 500 characters. A blank unit
                        // is stored as NULL.
                        cmd.Parameters.Add(new MySqlParameter("@Item", MySqlDbType.VarChar) { Value = Truncate(entry.ItemName.Trim(), 255) });
                        cmd.Parameters.Add(new MySqlParameter("@Unit", MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(entry.Unit) ? (object)DBNull.Value : Truncate(entry.Unit.Trim(), 50) });
                        cmd.Parameters.Add(new MySqlParameter("@Contract", MySqlDbType.Decimal) { Value = entry.ContractQuantity });
                        cmd.Parameters.Add(new MySqlParameter("@Executed", MySqlDbType.Decimal) { Value = entry.CumulativeQuantity });
                        cmd.Parameters.Add(new MySqlParameter("@Price", MySqlDbType.Decimal) { Value = entry.UnitPrice });
                        cmd.Parameters.Add(new MySqlParameter("@Amount", MySqlDbType.Decimal) { Value = amount });
                        cmd.Parameters.Add(new MySqlParameter("@Notes", MySqlDbType.VarChar) { Value = entryNotes.Length == 0 ? (object)DBNull.Value : Truncate(entryNotes, 500) });
                        if (hasLineColumn)
                        {
                            // Only a positive line id is stored. Otherwise the row is saved as a
                            // free measurement with a NULL line id.
                            cmd.Parameters.Add(new MySqlParameter("@Line", MySqlDbType.Int32) { Value = entry.ContractLineID.HasValue && entry.ContractLineID.Value > 0 ? (object)entry.ContractLineID.Value : DBNull.Value });
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
                // The audit detail lists every written item as name=cumulative quantity, for
                // example "Concrete=12.5".
                var audit = new AuditTrailService(conn, tx);
                audit.Log(AuditAction, "ProjectMeasuredQuantity", centerId.ToString(CultureInfo.InvariantCulture),
                    "مقاس تعاقدي — " + measureDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                    "، عدد البنود " + toWrite.Count.ToString(CultureInfo.InvariantCulture) +
                    "، البنود: " + string.Join("؛ ", toWrite.Select(e => e.ItemName.Trim() + "=" + e.CumulativeQuantity.ToString("0.###", CultureInfo.InvariantCulture))),
                    userId, null, centerId);
            });

            result.Success = true;
            result.RowsWritten = toWrite.Count;
            // Re-read after the write and as of today, so the total covers every line's latest
            // amount, not just this batch.
            result.MeasuredToDate = new ProjectMeasurementsReader(_db).SumLatest(centerId, DateTime.Today).AmountToDate;
            result.Message = "تم تسجيل " + toWrite.Count.ToString(CultureInfo.InvariantCulture) +
                             " بند في مقاس " + measureDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                             " — المقاس التراكمي " + ProjectOperationsService.Money(result.MeasuredToDate) + " د.ع.";
            ClsMain.Instance.LogAction(PermissionKey, result.Message, SystemRecord.RecordLevel.Info,
                SystemRecord.Categories.Contracts, ProjectMeasurementsReader.SourceTable, centerId.ToString(CultureInfo.InvariantCulture));
            return result;
        }
        catch (InvalidOperationException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
        {
            result.Message = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Certificate suggestion for a Measured Contract: measured-to-date less
    /// certified so far.
    /// </summary>
    public CertificateSuggestion SuggestNextCertificate(int centerId, DateTime asOf)
    {
        // Returns null when measurement cannot apply or nothing has been measured yet. Callers
        // must handle null rather than a zero suggestion.
        if (!ProjectMeasurementsReader.IsAvailable(_db) || !IsMeasuredContract(centerId))
        {
            return null;
        }
        var totals = new ProjectMeasurementsReader(_db).SumLatest(centerId, asOf);
        if (!totals.HasMeasurements)
        {
            return null;
        }
        // Ledger figures are loaded as of the later of asOf and today. An earlier asOf still
        // compares past measurements with today's certified total.
        var figures = ProjectLedgerFigures.Load(_db, asOf.Date > DateTime.Today ? asOf.Date : DateTime.Today, centerId)
            .FirstOrDefault(item => item.CenterId == centerId);
        return new CertificateSuggestion
        {
            MeasuredToDate = totals.AmountToDate,
            CertifiedToDate = figures != null ? figures.CertifiedToDate : 0m,
            MeasuredLines = totals.LineCount,
            LastMeasuredAt = totals.LastMeasuredAt
        };
    }

    /// <summary>
    /// Must produce keys in the same format as the ones LoadSheet builds. The id form is used only
    /// when the column exists and the id is positive.
    /// </summary>
    private static string KeyOf(Entry entry, bool hasLineColumn)
    {
        if (hasLineColumn && entry.ContractLineID.HasValue && entry.ContractLineID.Value > 0)
        {
            return "C:" + entry.ContractLineID.Value.ToString(CultureInfo.InvariantCulture);
        }
        return "N:" + (entry.ItemName ?? string.Empty).Trim().ToUpperInvariant() + "|" + (entry.Unit ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Expects a non-null value. The callers pass already-trimmed strings.
    /// </summary>
    private static string Truncate(string value, int max)
    {
        return value.Length <= max ? value : value.Substring(0, max);
    }

    #region DTOs

    // Dust below which a re-entered cumulative equals the latest one (no new row).
    private static readonly decimal QtyDust = 0.00005m;

    /// <summary>One row of the Engineering-vs-Actual measurement sheet.</summary>
    public sealed class SheetLine
    {
        public int? ContractLineID { get; set; }
        public string ItemName { get; set; }
        public string Unit { get; set; }
        public decimal ContractQuantity { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>Latest recorded cumulative quantity (0 when never measured).</summary>
        public decimal LastExecutedQuantity { get; set; }
        public DateTime? LastMeasuredAt { get; set; }
        public decimal LastAmountToDate { get; set; }

        /// <summary>
        /// A line is free when it has no positive contract line id. A free line taken from a stored
        /// measurement can still be non-free if that row kept a line id.
        /// </summary>
        public bool IsFreeLine { get { return !ContractLineID.HasValue || ContractLineID.Value <= 0; } }
    }

    /// <summary>Whole Engineering-vs-Actual sheet for one project as of a date.</summary>
    public sealed class Sheet
    {
        public int CenterID { get; set; }
        public bool IsMeasuredContract { get; set; }
        public bool TableAvailable { get; set; }
        public int ContractID { get; set; }
        /// <summary>
        /// Filled by LoadSheet: contract lines first, then free measured lines.
        /// </summary>
        public List<SheetLine> Lines { get; } = new List<SheetLine>();

        public decimal MeasuredToDate
        {
            // Sums the stored, already-rounded amounts rather than recomputing from current
            // prices.
            get { return Lines.Sum(item => item.LastAmountToDate); }
        }
    }

    /// <summary>One line to save: cumulative measured quantity at a price.</summary>
    public sealed class Entry
    {
        public int? ContractLineID { get; set; }
        public string ItemName { get; set; }
        public string Unit { get; set; }
        public decimal ContractQuantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal CumulativeQuantity { get; set; }
        public string Notes { get; set; }
    }

    public sealed class SaveResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int RowsWritten { get; set; }
        public decimal MeasuredToDate { get; set; }
        public List<string> Warnings { get; } = new List<string>();
    }

    /// <summary>Certificate suggestion for measured contracts.</summary>
    public sealed class CertificateSuggestion
    {
        public decimal MeasuredToDate { get; set; }
        public decimal CertifiedToDate { get; set; }
        public int MeasuredLines { get; set; }
        public DateTime? LastMeasuredAt { get; set; }

        public decimal Suggested
        {
            // Example: measured 1,000 and certified 1,200 gives −200, which is clamped to 0. The
            // suggestion is never negative.
            get { return Math.Max(0m, ProjectMoneyRounding.Round(MeasuredToDate - CertifiedToDate)); }
        }
    }

    #endregion
}

/// <summary>
/// Single rounding convention for project documents: three decimals (fils),
/// applied per document line.
/// </summary>
public static class ProjectMoneyRounding
{
    /// <summary>
    /// The same threshold that IsZero uses as a literal.
    /// </summary>
    public const decimal Dust = 0.0005m;

    public static int Scale
    {
        // Number of decimal places in the convention described above.
        get { return 3; }
    }

    public static decimal Round(decimal value)
    {
        // Every rounding in this class goes through this single call.
        return DaqiqDecimalPrecision.RoundToMoney(value);
    }

    /// <summary>Percent of an amount, rounded to money.</summary>
    public static decimal Percent(decimal amount, decimal percent)
    {
        // Example: Percent(2000, 5) = 2000 × 5 / 100 = 100, then rounded.
        return Round(amount * percent / 100m);
    }

    /// <summary>What remains of <paramref name="roundedTotal"/> after subtracting
    /// <paramref name="roundedParts"/>.</summary>
    public static decimal Balance(decimal roundedTotal, params decimal[] roundedParts)
    {
        // Inputs are expected to be rounded already, so the subtraction adds no new rounding.
        // Example: Balance(100, 30, 45.5) = 24.5. Null parts return the total unchanged.
        decimal balance = roundedTotal;
        if (roundedParts != null)
        {
            foreach (decimal part in roundedParts)
            {
                balance -= part;
            }
        }
        return balance;
    }

    /// <summary>True when a difference is only rounding dust (&lt; 0.0005 dinar).</summary>
    public static bool IsZero(decimal value)
    {
        // Example: 0.0004 counts as zero, while 0.0005 does not.
        return Math.Abs(value) < 0.0005m;
    }
}
