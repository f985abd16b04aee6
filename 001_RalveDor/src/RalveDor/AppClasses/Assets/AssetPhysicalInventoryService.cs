/*
 * Supports a physical count of fixed assets. It builds a count sheet of active assets with their
 * current book values, settles items marked missing or damaged by posting a zero-proceeds
 * disposal, and formats printable settlement texts. GenerateInventorySheet produces an
 * InventorySessionSummary in which every item starts as Matched. Each item's VerifiedStatus is
 * then set per item, and items are passed one at a time to SettleDiscrepancy. Book values come
 * from FixedAssetService.GetAccumulatedDepreciation, and disposals go through
 * AssetDisposalService.PostDisposal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using DevExpress.XtraEditors;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Assets
{
    /// <summary>
    /// Physical inventory verification (جرد) + discrepancy settlement (Write-off / Disposal).
    /// </summary>
    public sealed class AssetPhysicalInventoryService
    {
        private readonly ClsDb _db = new ClsDb();
        private readonly FixedAssetService _assetService = new FixedAssetService(null);
        private readonly AssetDisposalService _disposalService = new AssetDisposalService();

        /// <summary>
        /// Status codes stored in InventoryItem.VerifiedStatus and compared by exact string
        /// equality. Caption maps each code to its Arabic label and anything else to an
        /// undetermined label.
        /// </summary>
        public static class PhysicalStatus
        {
            public const string Matched = "Matched";
            public const string Missing = "Missing";
            public const string Damaged = "Damaged";
            public const string Surplus = "Surplus";

            public static string Caption(string status)
            {
                if (status == Matched) return "موجود";
                if (status == Missing) return "مفقود";
                if (status == Damaged) return "تالف";
                if (status == Surplus) return "زيادة";
                return "غير محدد";
            }
        }

        public sealed class InventoryFilter
        {
            public string Location { get; set; } = string.Empty;
            public string Custodian { get; set; } = string.Empty;
            public int? AssetClassID { get; set; }
            public bool IncludeFullyDepreciated { get; set; } = true;
        }

        /// <summary>
        /// One asset on the count sheet. Cost, AccumulatedDep and NetBookValue are captured when
        /// the sheet is generated; VerifiedStatus, VerificationNotes and VerifiedAt hold the
        /// counting result.
        /// </summary>
        public sealed class InventoryItem
        {
            public int AssetID { get; set; }
            public string AssetCode { get; set; } = string.Empty;
            public string AssetName { get; set; } = string.Empty;
            public string ClassName { get; set; } = string.Empty;
            public string Location { get; set; } = string.Empty;
            public string Custodian { get; set; } = string.Empty;
            public string SerialNo { get; set; } = string.Empty;
            public decimal Cost { get; set; }
            public decimal AccumulatedDep { get; set; }
            public decimal NetBookValue { get; set; }
            public string SystemStatus { get; set; } = "Active";
            public string VerifiedStatus { get; set; } = PhysicalStatus.Matched;
            public string VerificationNotes { get; set; } = string.Empty;
            public DateTime? VerifiedAt { get; set; }

            /// <summary>
            /// A small tolerance rather than exact zero absorbs rounding in the net book value; the
            /// sheet filter uses the same 0.001 threshold.
            /// </summary>
            public bool IsFullyDepreciated => NetBookValue <= 0.001m;
        }

        /// <summary>
        /// GenerateInventorySheet fills only the expected side of these totals. The missing,
        /// damaged and surplus counts and DiscrepancyBookValue stay at zero there.
        /// </summary>
        public sealed class InventorySessionSummary
        {
            /// <summary>
            /// Defaults to the fiscal context's default document date.
            /// </summary>
            public DateTime SessionDate { get; set; } = MelroliaFiscalYearContext.GetDefaultDocumentDate().Date;
            public string FilterDescription { get; set; } = string.Empty;
            public List<InventoryItem> Items { get; } = new List<InventoryItem>();
            public int TotalExpected { get; set; }
            public int TotalMatched { get; set; }
            public int TotalMissing { get; set; }
            public int TotalDamaged { get; set; }
            public int TotalSurplus { get; set; }
            public decimal TotalExpectedCost { get; set; }
            public decimal TotalExpectedBookValue { get; set; }
            public decimal DiscrepancyBookValue { get; set; }
        }

        /// <summary>
        /// Lists active, non-deleted assets joined to their class and ordered by asset code,
        /// optionally narrowed by location, custodian and class. The location and custodian filters
        /// match substrings through parameterised LIKE, so "Store" also matches "Main Store". The
        /// class filter applies only when its ID is positive.
        /// </summary>
        public InventorySessionSummary GenerateInventorySheet(InventoryFilter filter)
        {
            var summary = new InventorySessionSummary();
            var sb = new StringBuilder(@"
                SELECT a.AssetID, a.AssetCode, a.AssetName, c.ClassName, a.Location, a.Custodian,
                       a.SerialNo, a.Cost, a.Status
                FROM FixedAssets a
                INNER JOIN FixedAssetClasses c ON c.AssetClassID=a.AssetClassID
                WHERE COALESCE(a.DeletedAt,'')='' AND a.Status='Active'");

            var parameters = new List<MySqlParameter>();
            if (!string.IsNullOrWhiteSpace(filter.Location))
            {
                sb.Append(" AND a.Location LIKE @loc");
                parameters.Add(new MySqlParameter("@loc", "%" + filter.Location.Trim() + "%"));
            }

            if (!string.IsNullOrWhiteSpace(filter.Custodian))
            {
                sb.Append(" AND a.Custodian LIKE @cust");
                parameters.Add(new MySqlParameter("@cust", "%" + filter.Custodian.Trim() + "%"));
            }

            if (filter.AssetClassID.HasValue && filter.AssetClassID.Value > 0)
            {
                sb.Append(" AND a.AssetClassID=@cid");
                parameters.Add(new MySqlParameter("@cid", filter.AssetClassID.Value));
            }

            // ORDER BY must follow all optional conditions, so it is appended last.
            sb.Append(" ORDER BY a.AssetCode");

            using (DataTable dt = _db.GetData(sb.ToString(), parameters.ToArray()))
            {
                if (dt != null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        int assetId = Convert.ToInt32(row["AssetID"]);
                        decimal cost = Convert.ToDecimal(row["Cost"]);
                        // One accumulated-depreciation lookup per asset, so the cost of building
                        // the sheet grows with the number of assets.
                        decimal accum = _assetService.GetAccumulatedDepreciation(assetId);
                        // Clamped at zero: with cost 1000, an accumulation of 1200 gives 0, while
                        // an accumulation of 400 gives 600.
                        decimal nbv = Math.Max(0m, cost - accum);

                        // Fully depreciated assets are left off the sheet only when the filter
                        // asks for that; they are then also excluded from every total.
                        if (!filter.IncludeFullyDepreciated && nbv <= 0.001m)
                        {
                            continue;
                        }

                        var item = new InventoryItem
                        {
                            AssetID = assetId,
                            AssetCode = Convert.ToString(row["AssetCode"]),
                            AssetName = Convert.ToString(row["AssetName"]),
                            ClassName = Convert.ToString(row["ClassName"]),
                            Location = Convert.ToString(row["Location"]),
                            Custodian = Convert.ToString(row["Custodian"]),
                            SerialNo = Convert.ToString(row["SerialNo"]),
                            Cost = cost,
                            AccumulatedDep = accum,
                            NetBookValue = nbv,
                            SystemStatus = Convert.ToString(row["Status"]),
                            VerifiedStatus = PhysicalStatus.Matched
                        };

                        summary.Items.Add(item);
                        summary.TotalExpected++;
                        summary.TotalExpectedCost += cost;
                        summary.TotalExpectedBookValue += nbv;
                    }
                }
            }

            // Every item starts as Matched, so before any counting the sheet reports all expected
            // assets as found.
            summary.TotalMatched = summary.TotalExpected;
            return summary;
        }

        /// <summary>
        /// Posts a disposal for assets found missing or damaged during the count.
        /// </summary>
        public string SettleDiscrepancy(
            InventoryItem item,
            string settlementAction,
            int userId,
            string committeeNotes,
            DateTime? sessionDate = null)
        {
            // Returns null when there is nothing to settle or the disposal posted, and an error
            // message otherwise. An item without a positive AssetID is rejected before any status
            // check.
            if (item == null || item.AssetID <= 0)
            {
                return "بيانات الأصل غير صحيحة.";
            }

            // Matched items, and any status other than Missing or Damaged such as Surplus, return
            // null without touching the database.
            if (item.VerifiedStatus == PhysicalStatus.Matched)
            {
                return null;
            }

            if (item.VerifiedStatus == PhysicalStatus.Missing || item.VerifiedStatus == PhysicalStatus.Damaged)
            {
                // The session date takes precedence over the item's own VerifiedAt, and only the
                // date part is used.
                DateTime? candidateDate = (sessionDate ?? item.VerifiedAt)?.Date;
                // The candidate date is used only when FiscalYear finds an open fiscal year for
                // it. Otherwise, or when no date was given, posting falls back to the fiscal
                // context's default document date.
                DateTime postDate = candidateDate.HasValue
                    && new FiscalYear().TryGetOpenFiscalYearIdForDate(candidateDate.Value, out int _, out string _)
                        ? candidateDate.Value
                        : MelroliaFiscalYearContext.GetDefaultDocumentDate().Date;

                // Proceeds are fixed at zero, and the notes record the status caption followed by
                // the committee notes text.
                var request = new AssetDisposalRequest
                {
                    AssetID = item.AssetID,
                    DisposalDate = postDate,
                    Proceeds = 0m,
                    Notes = "خروج لجرد افتراضي — حالة الجرد: "
                            + PhysicalStatus.Caption(item.VerifiedStatus)
                            + " — قرار إداري: " + committeeNotes
                };

                // When posting fails, the disposal service's own message is passed back unchanged.
                AssetDisposalPostResult result = _disposalService.PostDisposal(request, userId);
                if (!result.Success)
                {
                    return result.Message;
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// Builds plain text for one of three forms chosen by docKind. "WRITE_OFF" lists location,
        /// custodian and book value. "DISPOSAL" adds cost, accumulated depreciation, the counted
        /// status, extraDetails and userOrCommittee. Any other value, including null, gives the
        /// short third form. extraDetails and userOrCommittee appear only in the disposal form.
        /// </summary>
        public static string GenerateChapter5DocumentText(
            string docKind,
            InventoryItem item,
            string userOrCommittee,
            string extraDetails)
        {
            // The printed date is always the fiscal context's default document date, never the
            // session or verification date.
            DateTime date = MelroliaFiscalYearContext.GetDefaultDocumentDate().Date;
            var sb = new StringBuilder();
            sb.AppendLine("═══════════════════════════════════════════════════════════");
            sb.AppendLine("الفصل الخامس: نموذج تأكيد الجرد المحاسبي والإداري للأصول الثابتة");
            sb.AppendLine("نموذج مستند الجرد والتسوية");
            sb.AppendLine("═══════════════════════════════════════════════════════════");

            if (docKind == "WRITE_OFF")
            {
                sb.AppendLine("[أ] نموذج احتساب خسائر الشطب النهائي لأصل مفقود محاسبيًا");
                sb.AppendLine("التاريخ: " + date.ToString("yyyy-MM-dd"));
                sb.AppendLine("بيان الأصل: " + item.AssetName + " — كود: " + item.AssetCode);
                sb.AppendLine("التصنيف: " + item.ClassName + " — الرقم التسلسلي: " + item.SerialNo);
                sb.AppendLine("الموقع: " + item.Location);
                sb.AppendLine("العهدة: " + item.Custodian);
                // Amounts are formatted with two decimals using the current culture.
                sb.AppendLine("القيمة الدفترية المسجلة وقت الحصر: " + item.NetBookValue.ToString("0.00"));
                sb.AppendLine("البيان القانوني المرفق: مرفق بموجب التقرير اللجاني المحاضب...");
                sb.AppendLine("═══════════════════════════════════════════════════════════");
            }
            else if (docKind == "DISPOSAL")
            {
                sb.AppendLine("[ب] نموذج محضر نقل الحيازة والملكية الفكرية القانونية للأصول التالفة/الخردة");
                sb.AppendLine("التاريخ: " + date.ToString("yyyy-MM-dd"));
                sb.AppendLine("بيان الأصل: " + item.AssetName + " — كود: " + item.AssetCode);
                sb.AppendLine("التكلفة الأصلية: " + item.Cost.ToString("0.00") + " | مجمع الإهلاك: " + item.AccumulatedDep.ToString("0.00"));
                sb.AppendLine("القيمة الدفترية: " + item.NetBookValue.ToString("0.00"));
                sb.AppendLine("حالة التسليم بموجب الجرد الميداني: " + PhysicalStatus.Caption(item.VerifiedStatus));
                sb.AppendLine("تفاصيل الحريق أو الضرر حسب السجلات الميدانية: " + extraDetails);
                sb.AppendLine("التوقيع الرسمي للجهاز التنفيذي / اللجنة الخارجية: " + userOrCommittee + " (إقرار تعهد كامل)");
                sb.AppendLine("═══════════════════════════════════════════════════════════");
            }
            else
            {
                sb.AppendLine("[ج] محضر عجز واختلان غير مشكوك فيهما تحت مسؤولية العهدة الشخصية");
                sb.AppendLine("التاريخ: " + date.ToString("yyyy-MM-dd"));
                sb.AppendLine("بيان الأصل: " + item.AssetName + " (كود: " + item.AssetCode + ")");
                sb.AppendLine("الموقع: " + item.Location + " — العهدة: " + item.Custodian);
            }

            // This closing separator is appended for every form, after whatever the chosen branch
            // wrote.
            sb.AppendLine("═══════════════════════════════════════════════════════════");
            return sb.ToString();
        }
    }
}
