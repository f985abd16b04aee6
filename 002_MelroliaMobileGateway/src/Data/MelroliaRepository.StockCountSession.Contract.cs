using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    public async Task<StockCountSessionDto> CreateStockCountSessionAsync(int storeId, SessionUser? user, string? notes, CancellationToken ct)
    {
        await using var conn = Connection();
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The code uses the local clock down to milliseconds, as SC-yyyyMMdd-HHmmssfff.
        var code = $"SC-{DateTime.Now:yyyyMMdd}-{DateTime.Now:HHmmssfff}";

        await using (var cmd = new MySqlCommand(@"
INSERT INTO smartsync_stock_count_sessions(SessionCode,WhID,UserID,Notes)
VALUES(@code,@wh,@user,@notes)", conn, tx))
        {
            cmd.Parameters.AddWithValue("@code", code);
            cmd.Parameters.AddWithValue("@wh", storeId);
            // A missing user is stored as 0, and null notes as an empty string.
            cmd.Parameters.AddWithValue("@user", user?.UserId ?? 0);
            cmd.Parameters.AddWithValue("@notes", notes ?? "");
            await cmd.ExecuteNonQueryAsync(ct);
        }

        int id;
        // LAST_INSERT_ID is per connection, so it must run on this connection after the insert to
        // return the new session's id.
        await using (var idCmd = new MySqlCommand("SELECT LAST_INSERT_ID();", conn, tx))
        {
            id = Convert.ToInt32(await idCmd.ExecuteScalarAsync(ct));
        }

        await tx.CommitAsync(ct);

        // Timestamps come from the app clock rather than the database, and notes are returned
        // exactly as passed in.
        return new StockCountSessionDto(id, code, storeId, "مفتوح", DateTime.Now, DateTime.Now, user?.UserId ?? 0, user?.DisplayName, notes, true, null, new List<StockCountScanDto>());
    }
}
