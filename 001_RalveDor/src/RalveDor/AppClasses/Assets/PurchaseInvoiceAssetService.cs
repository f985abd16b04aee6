/*
 * Turns one purchase-invoice line into a fixed-asset card. It validates the request, loads the
 * active asset class together with its type defaults, derives an asset code, residual value and
 * card fields, then hands the card to FixedAssetService.SaveCard. Each database step runs either
 * on a caller-supplied connection and transaction or, when none is given, through ClsDb and the
 * service's own overload. Failures come back as an InvoiceAssetLineResult with Success false and a
 * message, and nothing here commits or rolls back the caller's transaction.
 */
#nullable disable
using System;
using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppClasses.Assets
{
    /// <summary>
    /// إنشاء بطاقة أصل ثابت من سطر فاتورة شراء.
    /// </summary>
    public sealed class PurchaseInvoiceAssetService
    {
        private readonly ClsDb _db = new ClsDb();
        private readonly FixedAssetService _assetService = new FixedAssetService(null);

        /// <summary>
        /// LineCost must be above zero and AssetClassID must be positive. A SupplierAccountID of 0
        /// or less is stored on the card as no supplier.
        /// </summary>
        public sealed class InvoiceAssetLineRequest
        {
            public int InvoiceID { get; set; }
            /// <summary>
            /// Defaults to today's date and becomes the card's AcquisitionDate.
            /// </summary>
            public DateTime InvoiceDate { get; set; } = DateTime.Today;
            public int? RegHeadID { get; set; }
            public int SupplierAccountID { get; set; }
            public int? CostCenterID { get; set; }

            /// <summary>كلفة سطر الفاتورة.</summary>
            public decimal LineCost { get; set; }

            public int AssetClassID { get; set; }

            /// <summary>اسم الأصل — يُؤخذ رمز الفئة إن كان فارغاً.</summary>
            public string AssetName { get; set; } = string.Empty;
            public string Custodian { get; set; } = string.Empty;
            public string Location { get; set; } = string.Empty;
            public string SerialNo { get; set; } = string.Empty;
            public string Notes { get; set; } = string.Empty;
        }

        /// <summary>
        /// Success stays false unless the card is saved, and AssetID and AssetCode are filled only
        /// on success.
        /// </summary>
        public sealed class InvoiceAssetLineResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public int AssetID { get; set; }
            public string AssetCode { get; set; } = string.Empty;
        }

        /// <summary>
        /// When conn is given, tx is passed with it to every command and to SaveCard, so the class
        /// lookup, the code sequence and the save all share the caller's transaction.
        /// </summary>
        public InvoiceAssetLineResult CreateCardFromInvoiceLine(
            InvoiceAssetLineRequest req,
            int userId,
            MySqlConnection conn = null,
            MySqlTransaction tx = null)
        {
            var result = new InvoiceAssetLineResult();
            // Checks run in order (null request, non-positive cost, non-positive class), and each
            // returns early with Success still false.
            if (req == null)
            {
                result.Message = "طلب إنشاء الأصل فارغ.";
                return result;
            }
            if (req.LineCost <= 0)
            {
                result.Message = "كلفة سطر الفاتورة يجب أن تكون أكبر من صفر.";
                return result;
            }
            if (req.AssetClassID <= 0)
            {
                result.Message = "اختر فئة الأصل الثابت في شاشة الفاتورة.";
                return result;
            }

            try
            {
                // The inner join drops a class whose FixedAssetTypeID has no matching type row,
                // and IsActive = 1 drops inactive classes. Both cases end in the same not-found
                // message.
                const string classSql = @"
SELECT c.*, ft.DefaultUsefulLifeMonths, ft.DefaultDepMethod
FROM fixed_asset_classes c
INNER JOIN fixed_asset_types ft ON ft.ID = c.FixedAssetTypeID
WHERE c.ID = @Cid AND c.IsActive = 1
LIMIT 1";

                DataRow cls = null;
                if (conn != null)
                {
                    using (var cmd = new MySqlCommand(classSql, conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@Cid", req.AssetClassID);
                        using (var da = new MySqlDataAdapter(cmd))
                        {
                            var dt = new DataTable();
                            da.Fill(dt);
                            if (dt.Rows.Count > 0) cls = dt.Rows[0];
                        }
                    }
                }
                else
                {
                    using (var dt = _db.GetData(classSql, new MySqlParameter("@Cid", req.AssetClassID)))
                    {
                        if (dt != null && dt.Rows.Count > 0) cls = dt.Rows[0];
                    }
                }

                if (cls == null)
                {
                    result.Message = $"فئة الأصل #{req.AssetClassID} غير نشطة أو غير موجودة.";
                    return result;
                }

                // Null class defaults fall back to 0 for the account IDs, 60 months of useful life
                // and 0% residual. Only the asset account is checked below, so the
                // accumulated-depreciation and expense accounts may stay 0.
                int assetAcc = cls["DefaultAssetAccountID"] == DBNull.Value ? 0 : Convert.ToInt32(cls["DefaultAssetAccountID"]);
                int accumAcc = cls["DefaultAccumDepAccountID"] == DBNull.Value ? 0 : Convert.ToInt32(cls["DefaultAccumDepAccountID"]);
                int depExp = cls["DefaultDepExpenseAccountID"] == DBNull.Value ? 0 : Convert.ToInt32(cls["DefaultDepExpenseAccountID"]);
                int usefulMonths = cls["DefaultUsefulLifeMonths"] == DBNull.Value ? 60 : Convert.ToInt32(cls["DefaultUsefulLifeMonths"]);
                decimal residualPct = cls["DefaultResidualPct"] == DBNull.Value ? 0 : Convert.ToDecimal(cls["DefaultResidualPct"]);
                string method = Convert.ToString(cls["DefaultDepMethod"]) ?? "StraightLine";
                bool depreciable = Convert.ToInt32(cls["IsDepreciable"]) != 0;

                if (assetAcc <= 0)
                {
                    result.Message = $"فئة {cls["ClassCode"]} لا تملك حساب أصل ثابت مخولاً.";
                    return result;
                }

                // The code is generated before the card is saved, on the same connection and
                // transaction.
                string assetCode = NextAssetCode(assetAcc, conn, tx);
                // A whitespace-only name also falls back to ClassCode, and a given name is
                // trimmed.
                string assetName = !string.IsNullOrWhiteSpace(req.AssetName)
                    ? req.AssetName.Trim()
                    : Convert.ToString(cls["ClassCode"]);

                // Residual is the class percentage of the line cost, rounded to 3 decimals. For
                // example, 1000 at 10% gives 100.000, and 1234.567 at 5% gives 61.728.
                decimal residual = Math.Round(req.LineCost * (residualPct / 100m), 3);

                var card = new FixedAssetCard
                {
                    AssetCode = assetCode,
                    AssetName = assetName,
                    AssetClassID = req.AssetClassID,
                    AssetAccountID = assetAcc,
                    AccumDepAccountID = accumAcc,
                    DepExpenseAccountID = depExp,
                    CostCenterID = req.CostCenterID,
                    AcquisitionDate = req.InvoiceDate,
                    Cost = req.LineCost,
                    ResidualValue = residual,
                    UsefulLifeMonths = usefulMonths,
                    DepreciationMethod = method,
                    IsDepreciable = depreciable,
                    AcquisitionRegHeadID = req.RegHeadID,
                    SupplierAccountID = req.SupplierAccountID > 0 ? req.SupplierAccountID : (int?)null,
                    Custodian = req.Custodian,
                    Location = req.Location,
                    SerialNo = req.SerialNo,
                    Notes = string.IsNullOrWhiteSpace(req.Notes)
                        ? $"أصل من فاتورة شراء #{req.InvoiceID}"
                        : req.Notes,
                    Status = "Active",
                    IsActive = true
                };

                // SaveCard signals failure with a non-empty string, so null or empty means the
                // card was saved.
                string err = conn != null
                    ? _assetService.SaveCard(card, userId, conn, tx)
                    : _assetService.SaveCard(card, userId);

                if (!string.IsNullOrEmpty(err))
                {
                    result.Message = "فشل حفظ بطاقة الأصل: " + err;
                    return result;
                }

                result.Success = true;
                // AssetID is taken from the card as SaveCard leaves it, since nothing here
                // computes it.
                result.AssetID = card.AssetID;
                result.AssetCode = card.AssetCode;
                result.Message = $"تم إنشاء بطاقة الأصل {card.AssetCode} — {card.AssetName}.";
            }
            catch (Exception ex)
            {
                // Any exception from the lookups, conversions or save becomes a failed result that
                // carries its message.
                result.Success = false;
                result.Message = "استثناء أثناء إنشاء بطاقة الأصل: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Builds the asset code from the asset account's code. It joins a prefix from UiStrings,
        /// up to the first four characters of the account code and a marker, then adds a sequence
        /// number formatted with SequenceNumberFormat().
        /// </summary>
        private string NextAssetCode(
            int assetAccountId,
            MySqlConnection conn = null,
            MySqlTransaction tx = null)
        {
            // UiStrings.DefaultAccountCode() is kept when the account query returns no row or
            // DBNull.
            string accountCode = UiStrings.DefaultAccountCode();
            string accountSql = UiStrings.AccountCodeQuery();
            if (conn != null)
            {
                using (var cmd = new MySqlCommand(accountSql, conn, tx))
                {
                    cmd.Parameters.AddWithValue("@Cid", assetAccountId);
                    object value = cmd.ExecuteScalar();
                    if (value != null && value != DBNull.Value)
                        accountCode = Convert.ToString(value).Trim();
                }
            }
            else
            {
                using (var dt = _db.GetData(accountSql, new MySqlParameter("@Cid", assetAccountId)))
                {
                    if (dt != null && dt.Rows.Count > 0)
                        accountCode = Convert.ToString(dt.Rows[0][UiStrings.AccountCodeColumn()]).Trim();
                }
            }

            // Codes longer than four characters are cut, so 12010 contributes 1201, while 120 is
            // used whole.
            string prefix = UiStrings.AssetCodePrefix()
                + (accountCode.Length > 4 ? accountCode.Substring(0, 4) : accountCode)
                + UiStrings.EmptyMarker();

            // next keeps its starting value of 1 on the ClsDb path when no row comes back.
            int next = 1;
            string sequenceSql = UiStrings.AssetSequenceQuery();
            if (conn != null)
            {
                // On the caller's connection, the sequence query gets LockingClause() appended and
                // runs inside tx. The ClsDb path runs it without that clause.
                using (var cmd = new MySqlCommand(sequenceSql + UiStrings.LockingClause(), conn, tx))
                {
                    // The pattern is the prefix plus LikeWildcard(), so only existing codes
                    // sharing this prefix feed the sequence.
                    cmd.Parameters.AddWithValue(UiStrings.CodePatternParameter(), prefix + UiStrings.LikeWildcard());
                    next = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            else
            {
                using (var dt = _db.GetData(sequenceSql,
                    new MySqlParameter(UiStrings.CodePatternParameter(), prefix + UiStrings.LikeWildcard())))
                {
                    if (dt != null && dt.Rows.Count > 0)
                        next = Convert.ToInt32(dt.Rows[0][0]);
                }
            }

            return prefix + next.ToString(UiStrings.SequenceNumberFormat());
        }
    }
}
