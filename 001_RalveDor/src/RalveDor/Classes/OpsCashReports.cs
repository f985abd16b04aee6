/*
 * Builds two voucher reports over paymentvouchers that share the same filters: a register with one
 * row per voucher, and a detail report with one row per voucher line. The date range is half-open,
 * from the start of dateFrom to midnight after dateTo, so the whole last day is included. A null
 * or blank filter turns itself off in SQL. When a cost center is locked, only vouchers with a
 * detail line in that center are returned. Both results pass through ReportFormatHelper before
 * returning.
 */
using App;
using RalveDor.AppSettings;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace RalveDor.Classes
{
    public class OpsCashReports : ClsStatic
    {
        /// <summary>
        /// Returns at most 2000 vouchers, ordered by date, then type, then number.
        /// </summary>
        public DataTable GetVouchersRegister(
            DateTime dateFrom,
            DateTime dateTo,
            int? voucherType = null,
            string userName = null,
            int? cashBoxAccId = null,
            int? accountId = null)
        {
            DataTable dt = new DataTable("VouchersRegister");
            // @DateTo is the next midnight, so dateFrom and dateTo on the same day at 15:00 cover
            // that whole day. The user name is trimmed and matched as a case-insensitive
            // substring.
            List<MySqlParameter> parms = new List<MySqlParameter>
            {
                new MySqlParameter("@DateFrom", MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter("@DateTo", MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) },
                new MySqlParameter("@DocumentTypeId", MySqlDbType.Int32) { Value = voucherType.HasValue ? (object)voucherType.Value : DBNull.Value },
                new MySqlParameter("@UserName", MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(userName) ? (object)DBNull.Value : userName.Trim() },
                new MySqlParameter("@CashBoxAccId", MySqlDbType.Int32) { Value = cashBoxAccId.HasValue ? (object)cashBoxAccId.Value : DBNull.Value },
                new MySqlParameter("@AccountId", MySqlDbType.Int32) { Value = accountId.HasValue ? (object)accountId.Value : DBNull.Value }
            };
            // A center id above zero adds the EXISTS filter. The id is written with the invariant
            // culture so the SQL number has no culture-specific characters. The filter matches
            // detail lines on the exact voucher date and time.
            int lockedCenter = MelroliaCostCenterScope.LockedCenterId;
            string costDocClause = lockedCenter > 0
                ? @" 
          AND EXISTS (
            SELECT 1 FROM paymentvouchersdetails cpv
            WHERE cpv.DocumentTypeId= v.DocumentTypeId
              AND cpv.DocumentNo = v.DocumentNo
              AND cpv.FDate = v.FDate
              AND cpv.CostCenterId = " + lockedCenter.ToString(CultureInfo.InvariantCulture) + @" )"
                : string.Empty;
            string sql = @"
SELECT
    v.DocumentTypeId,
    t.DocumentTypeName,
    v.DocumentNo,
    DATE(v.FDate) AS FDate,
    v.TradeAccountId,
    acc.ResponsibilityName AS AccountName,
    v.CashBoxAccId,
    cashbox.ResponsibilityName AS CashBoxName,
    v.Amounti,
    v.Amounty,
    v.Notes,
    v.UserName
FROM paymentvouchers v
LEFT JOIN documenttypes t ON t.DocumentTypeId = v.DocumentTypeId
LEFT JOIN tradeaccounts acc ON acc.ResponsibilityId = v.TradeAccountId
LEFT JOIN tradeaccounts cashbox ON cashbox.ResponsibilityId = v.CashBoxAccId
WHERE v.FDate >= @DateFrom AND v.FDate < @DateTo
  AND (@DocumentTypeId IS NULL OR v.DocumentTypeId = @DocumentTypeId)
  AND (@UserName IS NULL OR LOWER(v.UserName) LIKE CONCAT('%', LOWER(@UserName), '%'))
  AND (@CashBoxAccId IS NULL OR v.CashBoxAccId = @CashBoxAccId)
  AND (@AccountId IS NULL OR v.TradeAccountId = @AccountId)
  " + costDocClause + @"
ORDER BY v.FDate, v.DocumentTypeId, v.DocumentNo
LIMIT 2000;";

            DatabaseAccess.GetData(sql, parms.ToArray(), dt);
            ReportFormatHelper.FillShTypeNames(dt, "ShType", "ShTypeName");
            ReportFormatHelper.InitializeCurrencyInfo(dt, null);
            return dt;
        }

        /// <summary>
        /// Uses the same filters and cost center rule as the register but returns voucher lines.
        /// The LEFT JOIN keeps a voucher with no lines as one row with empty line columns. The cap
        /// of 5000 counts lines, not vouchers.
        /// </summary>
        public DataTable GetVouchersDetails(
            DateTime dateFrom,
            DateTime dateTo,
            int? voucherType = null,
            string userName = null,
            int? cashBoxAccId = null,
            int? accountId = null)
        {
            DataTable dt = new DataTable("VouchersDetails");
            List<MySqlParameter> parms = new List<MySqlParameter>
            {
                new MySqlParameter("@DateFrom", MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter("@DateTo", MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) },
                new MySqlParameter("@DocumentTypeId", MySqlDbType.Int32) { Value = voucherType.HasValue ? (object)voucherType.Value : DBNull.Value },
                new MySqlParameter("@UserName", MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(userName) ? (object)DBNull.Value : userName.Trim() },
                new MySqlParameter("@CashBoxAccId", MySqlDbType.Int32) { Value = cashBoxAccId.HasValue ? (object)cashBoxAccId.Value : DBNull.Value },
                new MySqlParameter("@AccountId", MySqlDbType.Int32) { Value = accountId.HasValue ? (object)accountId.Value : DBNull.Value }
            };
            int lockedCenter = MelroliaCostCenterScope.LockedCenterId;
            // Same rule as the register: a locked center keeps only vouchers that have a line in
            // that center, compared on the exact date.
            string costDocClause = lockedCenter > 0
                ? @" 
  AND EXISTS (
    SELECT 1 FROM paymentvouchersdetails cpv
    WHERE cpv.DocumentTypeId=v.DocumentTypeId
      AND cpv.DocumentNo = v.DocumentNo
      AND cpv.FDate = v.FDate
      AND cpv.CostCenterId = " + lockedCenter.ToString(CultureInfo.InvariantCulture) + @" )"
                : string.Empty;
            // Lines are joined on the date part only, while the cost center check compares full
            // dates. AmountInBase is the absolute base amount and AmountIn_Bese keeps the sign, so
            // Amount -50 at rate 2 gives 100 and -100.
            string sql = @"
SELECT
    v.DocumentTypeId,
    t.DocumentTypeName,
    v.DocumentNo,
    DATE(v.FDate) AS FDate,
    v.TradeAccountId,
    acc.ResponsibilityName AS AccountName,
    v.CashBoxAccId,
    cashbox.ResponsibilityName AS CashBoxName,
    v.Amounti,
    v.Amounty,
    v.Notes,
    v.UserName,
    pvd.fRow,
    pvd.DocFromType AS DebitCredit,
    pvd.ClearingAccountId,
    clr.ResponsibilityName AS ClearingAccountName,
    pvd.Amount,
    abs(pvd.Amount * pvd.CurrencyRate) AS AmountInBase,
    (pvd.Amount * pvd.CurrencyRate) AS AmountIn_Bese,
    pvd.CurrencyRate,
    pvd.CostCenterId,
    pvd.ItemNotes
FROM paymentvouchers v
LEFT JOIN paymentvouchersdetails pvd
    ON pvd.DocumentTypeId=v.DocumentTypeId
    AND pvd.DocumentNo = v.DocumentNo
    AND DATE(pvd.FDate) = DATE(v.FDate)
LEFT JOIN documenttypes t ON t.DocumentTypeId = v.DocumentTypeId
LEFT JOIN tradeaccounts acc ON acc.ResponsibilityId = v.TradeAccountId
LEFT JOIN tradeaccounts cashbox ON cashbox.ResponsibilityId = v.CashBoxAccId
LEFT JOIN tradeaccounts clr ON clr.ResponsibilityId = pvd.ClearingAccountId
WHERE v.FDate >= @DateFrom AND v.FDate < @DateTo
  AND (@DocumentTypeId IS NULL OR v.DocumentTypeId = @DocumentTypeId)
  AND (@UserName IS NULL OR LOWER(v.UserName) LIKE CONCAT('%', LOWER(@UserName), '%'))
  AND (@CashBoxAccId IS NULL OR v.CashBoxAccId = @CashBoxAccId)
  AND (@AccountId IS NULL OR v.TradeAccountId = @AccountId)
  " + costDocClause + @"
ORDER BY v.DocumentTypeId, v.DocumentNo, pvd.fRow
LIMIT 5000;";

            DatabaseAccess.GetData(sql, parms.ToArray(), dt);
            ReportFormatHelper.FillShTypeNames(dt, "ShType", "ShTypeName");
            ReportFormatHelper.InitializeCurrencyInfo(dt, null);
            return dt;
        }
    }
}
