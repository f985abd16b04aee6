/*
 * Reads a center's measurement rows up to a given day and keeps only the newest row for each
 * contract line, or for each item and unit pair when there is no contract line. LoadLatestPerLine
 * shapes its query around the optional columns that DaqiqSchemaProbeCache reports as present. It
 * sorts the rows newest first, so the first row seen for each LineKey is the latest one. SumLatest
 * totals those lines. A measurement tied to a certificate is kept only if its joined head passes
 * the posted-entries condition, and unlinked measurements are always kept.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    public sealed class ProjectMeasurementsReader
    {
        public const string TableName        = "daqiq_project_measurements";
        public const string SourceTable      = TableName;
        public const string ContractLineColumn = "ContractLineID";
        public const string CertificateColumn  = "CertificateRegHeadID";

        private readonly DatabaseAccess _db;

        public ProjectMeasurementsReader(DatabaseAccess db) => _db = db ?? throw new ArgumentNullException(nameof(db));

        public static bool IsAvailable(DatabaseAccess db)
            => db != null && DaqiqSchemaProbeCache.TableExists(db, TableName);

        public List<MeasuredLine> LoadLatestPerLine(int centerId, DateTime asOf)
        {
            var list = new List<MeasuredLine>();
            // A non-positive center or a missing table gives an empty list without running any
            // query.
            if (centerId <= 0 || !IsAvailable(_db)) return list;

            // If a column is absent, the query selects NULL under the same alias, so the row
            // mapping below stays unchanged; without the certificate column, the join and the
            // posted filter are dropped as well.
            var hasContractLine = DaqiqSchemaProbeCache.ColumnExists(_db, TableName, ContractLineColumn);
            var hasCertificate = DaqiqSchemaProbeCache.ColumnExists(_db, TableName, CertificateColumn);
            // The alias "h" must match the alias of the certificate head join in the query.
            var postedSql = PostedEntriesSqlFilter.Condition("h");
            // The descending order on MeasuredAt, then MeasurementID, is what makes the first-seen
            // row per key the newest, with the higher ID winning ties on the same timestamp.
            var sql =
                "SELECT m.`MeasurementID`, " +
                (hasContractLine ? "m.`ContractLineID`" : "NULL") +
                " AS `ContractLineID`, m.`ItemName`, m.`Unit`, " +
                "m.`ContractQuantity`, m.`ExecutedQuantity`, m.`UnitPrice`, m.`AmountToDate`, " +
                "m.`MeasuredAt`, " +
                (hasCertificate ? "m.`CertificateRegHeadID`" : "NULL") +
                " AS `CertificateRegHeadID` " +
                "FROM `" + TableName + "` m " +
                (hasCertificate ? "LEFT JOIN `daqiq_certificate_reg_head` h ON h.`CertificateRegHeadID` = m.`CertificateRegHeadID` " : string.Empty) +
                "WHERE m.`CenterID` = @CenterID AND DATE(m.`MeasuredAt`) <= @AsOf " +
                (hasCertificate ? "AND (m.`CertificateRegHeadID` IS NULL OR " + postedSql + ") " : string.Empty) +
                "ORDER BY m.`MeasuredAt` DESC, m.`MeasurementID` DESC;";
            // AsOf is sent as a date only and compared with DATE(MeasuredAt), so every measurement
            // on the asOf day is included, whatever its time.
            var rows = _db.GetData(sql, new[]
            {
                new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = centerId },
                new MySqlParameter("@AsOf", MySqlDbType.Date) { Value = asOf.Date },
            });
            // Ordinal comparison is enough because the item and unit parts of a key are already
            // trimmed and upper-cased.
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (DataRow row in rows.Rows)
            {
                var item = new MeasuredLine
                {
                    MeasurementID   = Convert.ToInt64(row["MeasurementID"], CultureInfo.InvariantCulture),
                    ContractLineID  = row["ContractLineID"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["ContractLineID"], CultureInfo.InvariantCulture),
                    ItemName        = row["ItemName"] == DBNull.Value ? string.Empty : Convert.ToString(row["ItemName"], CultureInfo.InvariantCulture),
                    Unit            = row["Unit"] == DBNull.Value ? string.Empty : Convert.ToString(row["Unit"], CultureInfo.InvariantCulture),
                    ContractQuantity = Dec(row["ContractQuantity"]),
                    ExecutedQuantity = Dec(row["ExecutedQuantity"]),
                    UnitPrice        = Dec(row["UnitPrice"]),
                    AmountToDate     = Dec(row["AmountToDate"]),
                    MeasuredAt       = Convert.ToDateTime(row["MeasuredAt"], CultureInfo.InvariantCulture).Date,
                    CertificateRegHeadID = row["CertificateRegHeadID"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["CertificateRegHeadID"], CultureInfo.InvariantCulture),
                };
                if (seenKeys.Add(item.LineKey))
                    list.Add(item);
            }
            return list;
        }

        public MeasuredTotals SumLatest(int centerId, DateTime asOf)
        {
            // LineCount counts distinct keys, and AmountToDate adds each kept line's cumulative
            // amount.
            var t = new MeasuredTotals();
            foreach (var line in LoadLatestPerLine(centerId, asOf))
            {
                t.LineCount++;
                t.AmountToDate += line.AmountToDate;
                // Tracks the latest day across the lines; it stays null when there are none.
                if (!t.LastMeasuredAt.HasValue || line.MeasuredAt > t.LastMeasuredAt.Value)
                    t.LastMeasuredAt = line.MeasuredAt;
            }
            // Rounding is applied once to the total, not to each line.
            t.AmountToDate = RalveDor.AppForms.Projects.ProjectMoneyRounding.Round(t.AmountToDate);
            return t;
        }

        /// <summary>
        /// A null or DBNull value reads as zero, so a missing amount adds nothing to the totals.
        /// </summary>
        private static decimal Dec(object v)
            => v == null || v == DBNull.Value ? decimal.Zero : Convert.ToDecimal(v, CultureInfo.InvariantCulture);

        public sealed class MeasuredLine
        {
            public long MeasurementID { get; internal set; }
            public int? ContractLineID { get; internal set; }
            public string ItemName { get; internal set; }
            public string Unit { get; internal set; }
            public decimal ContractQuantity { get; internal set; }
            public decimal ExecutedQuantity { get; internal set; }
            public decimal UnitPrice { get; internal set; }
            public decimal AmountToDate { get; internal set; }
            public DateTime MeasuredAt { get; internal set; }
            public int? CertificateRegHeadID { get; internal set; }

            /// <summary>کلید بند برای اجتناب از جمع مضاعف.</summary>
            public string LineKey
            {
                get
                {
                    // A contract line ID of zero or less counts as absent. The key then falls back
                    // to item and unit, so " concrete " with "m3" gives "IU:CONCRETE|M3".
                    if (ContractLineID.HasValue && ContractLineID.Value > 0)
                        return "CL:" + ContractLineID.Value.ToString(CultureInfo.InvariantCulture);
                    return "IU:" + Normalize(ItemName) + "|" + Normalize(Unit);
                }
            }

            private static string Normalize(string s) => (s ?? string.Empty).Trim().ToUpperInvariant();
        }

        public sealed class MeasuredTotals
        {
            public int LineCount { get; internal set; }
            public decimal AmountToDate { get; internal set; }
            public DateTime? LastMeasuredAt { get; internal set; }
            /// <summary>
            /// False exactly when LoadLatestPerLine returned no lines, for example when the center
            /// ID is not positive or the table is missing.
            /// </summary>
            public bool HasMeasurements => LineCount > 0;
        }
    }
}
