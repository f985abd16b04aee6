/*
 * Loads stock-count screen data on one connection. It first reads the open sessions whose expiry
 * is still in the future, newest start first, then the 20 most recent stock counts by descending
 * CountID along with their line counts. Both queries share the same optional store filter, and the
 * two lists are returned together as a tuple.
 */
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    // ════════════ Stock Count Sessions ════════════════════════════

    public async Task<(IReadOnlyList<StockCountSessionDto> Sessions, IReadOnlyList<StockCountHistoryItemDto> History)>
        GetStockCountSessionsAsync(int? storeId, CancellationToken ct)
    {
        await using var conn = Connection();
        await conn.OpenAsync(ct);

        // Open sessions
        var openSessions = new List<StockCountSessionDto>();
        await using (var cmd = conn.CreateCommand())
        {
            // A session counts as open only with the open status text and an ExpiresAt later than
            // the server's NOW(), so an expired session drops out even if its status was never
            // changed. The starter's name falls back from full name to user name to a label built
            // from the user id.
            cmd.CommandText = """
                SELECT sc.SessionID, sc.StoreID, IFNULL(s.StoreName, ''), sc.StartedBy,
                       COALESCE(NULLIF(u.FullName, ''), u.UserName, CONCAT('مستخدم #', sc.StartedBy)),
                       sc.StartedAt, sc.ExpiresAt, sc.Status, sc.Notes
                FROM melrolia_stock_count_sessions sc
                LEFT JOIN stores s ON s.StoreID = sc.StoreID
                LEFT JOIN users u ON u.UserID = sc.StartedBy
                WHERE sc.Status = 'مفتوحة' AND sc.ExpiresAt > NOW()
                  AND (@sid IS NULL OR sc.StoreID = @sid)
                ORDER BY sc.StartedAt DESC
                """;
            // storeId is bound as given: the SQL lifts the store filter only for NULL, and unlike
            // the movement report, zero is not mapped to null here.
            cmd.Parameters.AddWithValue("@sid", storeId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                openSessions.Add(new StockCountSessionDto(
                    r.GetInt64(0), r.GetInt32(1), r.GetString(2),
                    r.GetInt32(3), r.GetString(4),
                    r.GetDateTime(5), r.GetDateTime(6),
                    r.GetString(7),
                    r.IsDBNull(8) ? null : r.GetString(8)));
        }

        // History: last 20 stock counts from melrolia_stock_counts
        var history = new List<StockCountHistoryItemDto>();
        await using (var historyCmd = conn.CreateCommand())
        {
            historyCmd.CommandText = """
                SELECT c.CountID, c.CountCode, c.StoreID, IFNULL(s.StoreName, ''), c.CountDate, c.Status,
                       IFNULL(c.PlusCost, 0), IFNULL(c.MinusCost, 0),
                       (SELECT COUNT(*) FROM melrolia_stock_count_lines l WHERE l.CountID = c.CountID) AS LinesCount,
                       c.Notes
                FROM melrolia_stock_counts c
                LEFT JOIN stores s ON s.StoreID = c.StoreID
                WHERE (@sid IS NULL OR c.StoreID = @sid)
                ORDER BY c.CountID DESC
                LIMIT 20
                """;
            historyCmd.Parameters.AddWithValue("@sid", storeId);
            await using var r = await historyCmd.ExecuteReaderAsync(ct);
            // Convert.ToInt32 on GetValue accepts whatever integer type the driver returns, such
            // as the 64-bit result of COUNT(*) for the lines count.
            while (await r.ReadAsync(ct))
                history.Add(new StockCountHistoryItemDto(
                    Convert.ToInt32(r.GetValue(0)), r.GetString(1),
                    Convert.ToInt32(r.GetValue(2)), r.GetString(3), r.GetDateTime(4), r.GetString(5),
                    r.GetDecimal(6), r.GetDecimal(7),
                    Convert.ToInt32(r.GetValue(8)),
                    r.IsDBNull(9) ? null : r.GetString(9)));
        }

        return (openSessions, history);
    }
}
