/*
 * Builds the detail view of one voucher from a MySQL database using a single connection and three
 * queries run one after another. The header query returns one row or ends with null. That row's
 * reference and id then look up a registration code. Its account id, if above zero, drives a
 * balance query. The results, together with a type label and category pair from helpers on the
 * same partial class, fill the returned DTO.
 */
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    public async Task<VoucherDetailDto?> GetVoucherDetailAsync(int voucherId, CancellationToken ct)
    {
        await using var conn = Connection();
        await conn.OpenAsync(ct);

        // Declared outside the command block so the values outlive the reader, which must be
        // disposed before the next command runs on this connection.
        int shId;
        long shRef;
        string shCode;
        int typeValue;
        DateTime date;
        int cashBoxId;
        string cashBoxName;
        int accountId;
        string accountName;
        string? accountPhone;
        decimal amount;
        string? notes;
        string? noPaper;
        string? userName;
        string? entrySource;
        string? accountCode;

        // Grouping includes the line account, so with LIMIT 1 the amount sums only the lines of
        // the one account group returned. A header with no lines still yields a row, with account
        // 0 and amount 0.
        await using (var cmd = new MySqlCommand(@"
SELECT sh.ShID,
       IFNULL(sh.ShRef, 0),
       IFNULL(sh.ShCode, CAST(sh.ShID AS CHAR)),
       sh.ShType,
       sh.ShDate,
       IFNULL(sh.ShCashBoxID, 0),
       IFNULL(cb.AccountName, ''),
       IFNULL(sb.SbAccID, 0),
       IFNULL(acc.AccountName, ''),
       acc.Phone,
       IFNULL(SUM(sb.SbAmount), 0),
       sh.ShNotes,
       sh.ShNoPaper,
       u.FullName,
       sh.EntrySource,
       acc.AccountCode
FROM sanad_h sh
LEFT JOIN sanad_b sb ON sb.ShID = sh.ShID
LEFT JOIN accounts cb ON cb.AccountID = sh.ShCashBoxID
LEFT JOIN accounts acc ON acc.AccountID = sb.SbAccID
LEFT JOIN users u ON u.UserID = sh.UserID
WHERE sh.ShID = @id
GROUP BY sh.ShID, sh.ShRef, sh.ShCode, sh.ShType, sh.ShDate, sh.ShCashBoxID, cb.AccountName, sb.SbAccID, acc.AccountName, acc.Phone, sh.ShNotes, sh.ShNoPaper, u.FullName, sh.EntrySource, acc.AccountCode
LIMIT 1", conn))
        {
            cmd.Parameters.AddWithValue("@id", voucherId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // An unknown voucher id returns null before any further query runs.
            if (!await reader.ReadAsync(ct)) return null;

            // Columns wrapped in IFNULL in the SQL are read without null checks. The rest are
            // tested with IsDBNull first.
            shId = reader.GetInt32(0);
            shRef = reader.GetInt64(1);
            shCode = reader.GetString(2);
            typeValue = reader.GetInt32(3);
            date = reader.GetDateTime(4);
            cashBoxId = reader.GetInt32(5);
            cashBoxName = reader.GetString(6);
            accountId = reader.GetInt32(7);
            accountName = reader.GetString(8);
            accountPhone = reader.IsDBNull(9) ? null : reader.GetString(9);
            amount = reader.GetDecimal(10);
            notes = reader.IsDBNull(11) ? null : reader.GetString(11);
            noPaper = reader.IsDBNull(12) ? null : reader.GetString(12);
            userName = reader.IsDBNull(13) ? null : reader.GetString(13);
            entrySource = reader.IsDBNull(14) ? null : reader.GetString(14);
            accountCode = reader.IsDBNull(15) ? null : reader.GetString(15);
        }

        string? registrationCode = null;
        // A row can match either by reference or by source-document link. The highest RegHeadID
        // wins, and no match leaves the code null.
        await using (var registrationCmd = new MySqlCommand(@"
SELECT RegHeadCode FROM regs_h
WHERE RegHeadRef = @ref OR (SourceDocType = 'Sanad' AND SourceDocID = @id)
ORDER BY RegHeadID DESC LIMIT 1", conn))
        {
            registrationCmd.Parameters.AddWithValue("@ref", shRef);
            registrationCmd.Parameters.AddWithValue("@id", shId);
            object? registrationResult = await registrationCmd.ExecuteScalarAsync(ct);
            registrationCode = registrationResult == null || registrationResult == DBNull.Value
                ? null
                : Convert.ToString(registrationResult);
        }

        // Remaining balance: the account's current balance plus the voucher amount
        // for type 2 vouchers, minus it for all other types.
        decimal remainingBalance = 0m;
        decimal currentBalance = 0m;
        // Account 0 means no line account was found, so both balances stay 0.
        var hasRemainingBalance = accountId > 0;
        if (hasRemainingBalance)
        {
            // Only rows whose trimmed status is empty or one of the listed values count toward the
            // balance.
            await using var balanceCmd = new MySqlCommand(@"
SELECT IFNULL(SUM(IFNULL(RegM,0) - IFNULL(RegD,0)), 0)
FROM vw_accountsregs
WHERE AccountID = @accId AND TRIM(IFNULL(RegHeadStatus, '')) IN ('', 'عادي', 'دائمي', 'مرحل', 'مقفل')", conn);
            balanceCmd.Parameters.AddWithValue("@accId", accountId);
            object? balanceResult = await balanceCmd.ExecuteScalarAsync(ct);
            // The outer IFNULL in the SQL always yields a number, so the conversion gets a value
            // even when the account has no rows.
            currentBalance = Convert.ToDecimal(balanceResult ?? 0m);
            // For example, a current balance of 500 with an amount of 120 gives 620 for type 2 and
            // 380 for any other type.
            remainingBalance = typeValue == 2
                ? RoundToMoney(currentBalance + amount)
                : RoundToMoney(currentBalance - amount);
        }

        // The category pair comes from the entry source, account code and account name, any of
        // which may be null or empty here.
        var (majorCategory, mediumCategory) = MatchVoucherCategory(entrySource, accountCode, accountName);

        return new VoucherDetailDto(
            shId,
            shCode,
            typeValue,
            ResolveVoucherTypeLabel(typeValue, entrySource),
            date,
            cashBoxId,
            cashBoxName,
            accountId,
            accountName,
            accountPhone,
            amount,
            remainingBalance,
            currentBalance,
            notes,
            noPaper,
            registrationCode,
            userName,
            entrySource,
            majorCategory,
            mediumCategory,
            accountCode);
    }
}
