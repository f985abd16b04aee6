/*
 * Opens or renews a store's open stock-count session inside one transaction. It first marks open
 * sessions past ExpiresAt as ended, then locks any remaining open row with FOR UPDATE, and either
 * extends that row by four hours or inserts a new one. After committing, it reloads the store's
 * sessions through GetStockCountSessionsAsync and returns the matching entry.
 */
using MySqlConnector;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    public async Task<StockCountSessionDto> OpenStockCountSessionAsync(int storeId, SessionUser user, string? notes, CancellationToken ct)
    {
        await using var c = Connection();
        await c.OpenAsync(ct);
        await using var tx = await c.BeginTransactionAsync(ct);

        // تنظيف أي جلسات منتهية تلقائياً في هذا المخزن (أكثر من 4 ساعات بدون إغلاق)
        await using (var cleanup = new MySqlCommand(@"
UPDATE melrolia_stock_count_sessions
SET Status = 'منتهية', ClosedAt = NOW()
WHERE StoreID = @sid AND Status = 'مفتوحة' AND ExpiresAt <= NOW()", c, tx))
        {
            cleanup.Parameters.AddWithValue("@sid", storeId);
            await cleanup.ExecuteNonQueryAsync(ct);
        }

        // جلب الجلسة المفتوحة النشطة حصرياً بقفل الصفوف (FOR UPDATE) لمنع وصول شخصين في نفس اللحظة
        await using (var checkCmd = new MySqlCommand(@"
SELECT SessionID, StartedBy, StartedAt, ExpiresAt, Notes
FROM melrolia_stock_count_sessions
WHERE StoreID = @sid AND Status = 'مفتوحة'
LIMIT 1
FOR UPDATE", c, tx))
        {
            checkCmd.Parameters.AddWithValue("@sid", storeId);
            await using var reader = await checkCmd.ExecuteReaderAsync(ct);
            if (await reader.ReadAsync(ct))
            {
                var existingSessionId = reader.GetInt64(0);
                var startedBy = reader.GetInt32(1);

                // The reader is disposed here because MySqlConnector allows only one open reader
                // per connection, and the renew command below runs on the same connection.
                await reader.DisposeAsync();

                // إذا كانت للحساب الحالي، نجددها ونعيدها (امتداد جلسة الجرد الحالية)
                if (startedBy != user.Id && user.RoleId != 1)
                {
                    throw new InvalidOperationException($"المخزن رقم ({storeId}) مجمّد حالياً بجلسة جرد مفتوحة بواسطة مستخدم آخر (#{startedBy}). لا يمكن فتح جلسة موازية.");
                }

                await using (var renewCmd = new MySqlCommand(@"
UPDATE melrolia_stock_count_sessions
SET ExpiresAt = DATE_ADD(NOW(), INTERVAL 4 HOUR), Notes = COALESCE(@notes, Notes)
WHERE SessionID = @id", c, tx))
                {
                    renewCmd.Parameters.AddWithValue("@id", existingSessionId);
                    // A null notes value is sent as DBNull, so COALESCE keeps the notes already
                    // stored.
                    renewCmd.Parameters.AddWithValue("@notes", notes ?? (object)DBNull.Value);
                    await renewCmd.ExecuteNonQueryAsync(ct);
                }

                await tx.CommitAsync(ct);

                // The reload runs after the commit, so the returned session shows the new
                // four-hour expiry.
                var renewedSessions = await GetStockCountSessionsAsync(storeId, ct);
                return renewedSessions.Sessions.First(s => s.SessionId == existingSessionId);
            }
        }

        // إنشاء جلسة جديدة مفتوحة (صالحة لمدة 4 ساعات)
        long newSessionId;
        await using (var insCmd = new MySqlCommand(@"
INSERT INTO melrolia_stock_count_sessions
(StoreID, StartedAt, ExpiresAt, StartedBy, Status, Notes)
VALUES
(@sid, NOW(), DATE_ADD(NOW(), INTERVAL 4 HOUR), @uid, 'مفتوحة', @notes);
SELECT LAST_INSERT_ID();", c, tx))
        {
            insCmd.Parameters.AddWithValue("@sid", storeId);
            insCmd.Parameters.AddWithValue("@uid", user.Id);
            insCmd.Parameters.AddWithValue("@notes", notes ?? (object)DBNull.Value);
            // The INSERT and SELECT LAST_INSERT_ID() run as one batch on the same connection, so
            // the scalar result is the new SessionID.
            var res = await insCmd.ExecuteScalarAsync(ct);
            newSessionId = Convert.ToInt64(res);
        }

        await tx.CommitAsync(ct);

        var sessions = await GetStockCountSessionsAsync(storeId, ct);
        return sessions.Sessions.First(s => s.SessionId == newSessionId);
    }
}
