/*
 * Loads one journal entry by its header id and returns its header, ordered lines, totals, a
 * balance flag and the actions the caller may take on it. The user's effective permissions are
 * checked first. The header row is then read together with its user and fiscal year, and the lines
 * are read with their accounts and cost centers over the same open connection. Totals and a
 * fallback paper note come from the lines. Edit, delete and print rights come from
 * EvaluateJournalEntryCapabilities, using the header's status, closed flags and source type.
 */
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    public async Task<JournalEntryDetailDto> GetJournalEntryDetailAsync(SessionUser user, int regHeadId, CancellationToken ct)
    {
        var permissions = await GetEffectivePermissionsAsync(user, ct);
        // Either permission is enough to open the entry; with neither, the method throws before
        // any connection is opened.
        if (!permissions.CanViewJournals && !permissions.CanCreateJournal)
            throw new UnauthorizedAccessException("ليست لديك صلاحية استعراض القيود المحاسبية.");

        // Both queries share this connection, and the header reader is disposed at the end of its
        // block before the line query runs.
        await using var connection = Connection();
        await connection.OpenAsync(ct);

        int id;
        string code;
        DateTime date;
        int type;
        string status;
        bool isClosed;
        string sourceType;
        long? sourceId;
        string headNotes;
        string userName;
        bool yearClosed;
        await using (var command = new MySqlCommand(@"
SELECT rh.RegHeadID,
       IFNULL(rh.RegHeadCode, CAST(rh.RegHeadID AS CHAR)),
       rh.CreatedDate,
       IFNULL(rh.RegHeadType, 2),
       IFNULL(rh.RegHeadStatus, 'دائمي'),
       CAST(IFNULL(rh.IsClosed, 0) AS UNSIGNED),
       rh.SourceDocType,
       rh.SourceDocID,
       rh.RegHeadNotes,
       COALESCE(NULLIF(u.FullName, ''), u.UserName, 'النظام'),
       CAST(IFNULL(fy.IsClosed, 0) AS UNSIGNED)
FROM regs_h rh
LEFT JOIN users u ON u.UserID = rh.UserID
LEFT JOIN fiscal_years fy ON fy.FiscalYearID = rh.FiscalYearID
WHERE rh.RegHeadID = @id
LIMIT 1", connection))
        {
            command.Parameters.AddWithValue("@id", regHeadId);
            await using var reader = await command.ExecuteReaderAsync(ct);
            // An unknown header id returns null instead of throwing, so callers must check the
            // result before using it.
            if (!await reader.ReadAsync(ct))
                return null;

            id = Convert.ToInt32(reader.GetValue(0));
            code = reader.IsDBNull(1) ? id.ToString(System.Globalization.CultureInfo.InvariantCulture) : reader.GetString(1);
            date = reader.IsDBNull(2) ? DateTime.Today : reader.GetDateTime(2);
            type = Convert.ToInt32(reader.GetValue(3));
            status = reader.IsDBNull(4) ? "دائمي" : reader.GetString(4);
            // Both closed flags are cast to UNSIGNED in the query and missing values become 0, so
            // ToBool always receives a number here.
            isClosed = ToBool(reader.GetValue(5));
            sourceType = reader.IsDBNull(6) ? null : reader.GetString(6);
            sourceId = reader.IsDBNull(7) ? null : Convert.ToInt64(reader.GetValue(7));
            headNotes = reader.IsDBNull(8) ? null : reader.GetString(8);
            userName = reader.IsDBNull(9) ? null : reader.GetString(9);
            yearClosed = ToBool(reader.GetValue(10));
        }

        var lines = new List<JournalEntryLineDetailDto>();
        // Lines are ordered by RegNo and then by RegID, so lines that share a number keep id
        // order. A header with no lines gives an empty list and totals of zero.
        await using (var command = new MySqlCommand(@"
SELECT rb.RegID,
       IFNULL(rb.RegNo, 1),
       rb.RegAccID,
       IFNULL(a.AccountCode, ''),
       IFNULL(a.AccountName, ''),
       IFNULL(rb.RegM, 0),
       IFNULL(rb.RegD, 0),
       rb.RegNotes,
       rb.RegNoPaper,
       IFNULL(rb.CostCenterID, 1),
       IFNULL(cc.CenterName, 'مقر رئيسي'),
       IFNULL(rb.CurrencyID, 1),
       IFNULL(rb.ExchangeRate, 1)
FROM regs_b rb
LEFT JOIN accounts a ON a.AccountID = rb.RegAccID
LEFT JOIN costcenters cc ON cc.CenterID = rb.CostCenterID
WHERE rb.RegHeadID = @id
ORDER BY rb.RegNo ASC, rb.RegID ASC", connection))
        {
            command.Parameters.AddWithValue("@id", regHeadId);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Columns 1, 3–6 and 9–12 are wrapped in IFNULL in the query, so the direct typed
                // reads do not meet NULL; only the notes and paper number columns are checked.
                lines.Add(new JournalEntryLineDetailDto(
                    reader.GetInt32(0),
                    reader.GetInt32(1),
                    reader.GetInt32(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetDecimal(5),
                    reader.GetDecimal(6),
                    reader.IsDBNull(7) ? null : reader.GetString(7),
                    reader.IsDBNull(8) ? null : reader.GetString(8),
                    reader.GetInt32(9),
                    reader.GetString(10),
                    reader.GetInt32(11),
                    reader.GetDecimal(12)));
            }
        }

        var debit = lines.Sum(x => x.Debit);
        var credit = lines.Sum(x => x.Credit);
        // Header notes take priority. When they are blank, the first line with non-blank notes is
        // used, and if there is none the value stays null.
        var paper = headNotes;
        if (string.IsNullOrWhiteSpace(paper))
            paper = lines.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Notes))?.Notes;

        var (canEdit, canDelete, canPrint, restrictionReason) = EvaluateJournalEntryCapabilities(status, isClosed, yearClosed, sourceType, permissions);
        // The entry counts as unbalanced when the totals differ by more than 0.0005. For example,
        // debit 100.000 against credit 99.999 is unbalanced, while a difference of 0.0004 is not.
        // The display type name is resolved from both the numeric type and the source type.
        var summary = new JournalEntrySummaryDto(
            id,
            code,
            date,
            type,
            ResolveRegHeadTypeName(type, sourceType),
            status,
            isClosed,
            sourceType,
            sourceId,
            debit,
            credit,
            Math.Abs(debit - credit) > 0.0005m,
            paper,
            userName,
            lines.Count,
            canEdit,
            canDelete,
            canPrint,
            restrictionReason);

        return new JournalEntryDetailDto(summary, lines);
    }
}
