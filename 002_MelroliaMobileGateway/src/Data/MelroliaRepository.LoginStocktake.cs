/*
 * Reads database connection settings from configuration, signs mobile users in, looks up their
 * default cash box and cost center, and records a mobile stocktake as a stock document with lines.
 * Both public operations open their own connection from ConnOpts and call SetSessionTimeZone
 * before querying. LoginAsync checks credentials and then reuses the same connection for
 * ResolveUserDefaultsAsync. PostStockCountAsync validates the request and creates the document
 * header through one stored procedure. It then adds each usable line through another, all inside
 * one transaction that commits only after the last line.
 */
using System.Data;
using System.Text.Json;
using MySqlConnector;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    private readonly string _server;
    private readonly int _port;
    private readonly string _db;
    private readonly string _user;
    private readonly string _pass;
    private readonly string _timezone;
    private readonly ILogger<MelroliaRepository> _logger;

    /// <summary>
    /// Each setting falls back to a fixed default when its key is absent. The values are captured
    /// once here and reused by every ConnOpts call.
    /// </summary>
    public MelroliaRepository(IConfiguration cfg, ILogger<MelroliaRepository> logger)
    {
        _logger = logger;
        _server = cfg["MySql:Server"] ?? "127.0.0.1";
        // A missing or non-numeric port falls back to 3306. For example, "abc" gives 3306 and
        // "3307" gives 3307.
        _port = int.TryParse(cfg["MySql:Port"], out var port) ? port : 3306;
        _db = cfg["MySql:Database"] ?? "melrolia";
        _user = cfg["MySql:User"] ?? "root";
        _pass = cfg["MySql:Password"] ?? "<DB_PASSWORD>";
        _timezone = cfg["MySql:Timezone"] ?? "+03:30";
    }

    /// <summary>
    /// Builds a fresh options object on each call. utf8mb4 lets full Unicode text, such as the
    /// Arabic and Persian strings used here, round-trip through the connection.
    /// </summary>
    private MySqlConnectOptions ConnOpts() => new()
    {
        Server = _server,
        Port = (uint)_port,
        Database = _db,
        UserID = _user,
        Password = _pass,
        CharacterSet = "utf8mb4"
    };

    // ─────────────────────────────────────
    // 1) Login
    // ─────────────────────────────────────
    public async Task<LoginResponse?> LoginAsync(string username, string password, CancellationToken ct)
    {
        // Both inputs are trimmed before use, while the stored password is compared exactly as
        // read.
        var u = (username ?? "").Trim();
        var p = (password ?? "").Trim();
        // A blank username returns null without touching the database.
        if (u.Length == 0) return null;

        await using var conn = new MySqlConnection(ConnOpts().ConnectionString);
        await conn.OpenAsync(ct);
        await SetSessionTimeZone(conn, ct);

        await using var cmd = new MySqlCommand(@"
SELECT UserID, Username, FullName, Enable, Password
FROM Users
WHERE Username = @u AND Enable = 1
LIMIT 1", conn);

        cmd.Parameters.AddWithValue("@u", u);

        await using var rdr = await cmd.ExecuteReaderAsync(ct);
        // An unknown or disabled user returns null, the same result as a wrong password, so
        // callers cannot tell these cases apart.
        if (!await rdr.ReadAsync(ct)) return null;

        var userId = rdr.GetInt32(0);
        var userName = rdr.GetString(1);
        var fullName = rdr.IsDBNull(2) ? null : rdr.GetString(2);
        var enable = rdr.GetInt32(3);
        var storedPass = rdr.IsDBNull(4) ? "" : rdr.GetString(4);
        // The reader must be closed before the same connection runs the defaults query, since a
        // MySQL connection allows only one open reader at a time.
        await rdr.CloseAsync();

        // Simple password: direct comparison (codes_UF.Password stores plain text)
        if (storedPass != p) return null;

        // Pre-resolve CashBoxID and CostCenterID so scan-in-call never needs them
        var (cashBoxId, defaultCostCenterId) = await ResolveUserDefaultsAsync(conn, userId, null, ct);

        // Enable is always 1 here because the query filters on it. FiscalYearId is a fixed value,
        // the same one PostStockCountAsync passes to the document procedure.
        return new LoginResponse(
            IsSuccessed: true,
            ErrorText: null,
            UserId: userId,
            UserName: userName,
            FullName: fullName,
            Enable: enable,
            FiscalYearId: 1404,
            CashBoxId: cashBoxId,
            DefaultCostCenterId: defaultCostCenterId
        );
    }

    // ─────────────────────────────────────
    // 1.5) Resolve user defaults (CashBoxID + CostCenterID)
    //      Falls back to CashBoxID alone when the full query fails
    // ─────────────────────────────────────
    private static async Task<(int? CashBoxId, int? DefaultCostCenterId)> ResolveUserDefaultsAsync(
        MySqlConnection c, int userId, MySqlTransaction? tx, CancellationToken ct)
    {
        // A non-positive id returns no defaults without running a query.
        if (userId <= 0) return (null, null);

        try
        {
            await using var cmd = new MySqlCommand(@"
SELECT u.CashBoxID, u.DefaultCostCenterID
FROM users u
WHERE u.UserID = @uid
LIMIT 1", c, tx);

            cmd.Parameters.AddWithValue("@uid", userId);

            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            if (await rdr.ReadAsync(ct))
            {
                int? cb = rdr.IsDBNull(0) ? (int?)null : Convert.ToInt32(rdr.GetValue(0));
                int? dcc = rdr.IsDBNull(1) ? (int?)null : Convert.ToInt32(rdr.GetValue(1));
                // Zero or negative stored ids are reported as null, so callers only see positive
                // ids. For example, CashBoxID 0 and DefaultCostCenterID 7 give (null, 7).
                return (cb is > 0 ? cb : null, dcc is > 0 ? dcc : null);
            }
        }
        catch
        {
            // If the two-column query fails, a second query reads CashBoxID alone and leaves the
            // cost center null. A failure there is swallowed too and ends in (null, null).
            try
            {
                await using var cmd = new MySqlCommand("SELECT CashBoxID FROM users WHERE UserID = @uid LIMIT 1", c, tx);

                cmd.Parameters.AddWithValue("@uid", userId);
                var v = await cmd.ExecuteScalarAsync(ct);
                if (v != null && v != DBNull.Value && Convert.ToInt32(v) > 0)
                    return (Convert.ToInt32(v), null);
            }
            catch
            {
            }
        }

        // Also reached when no user row matches the id.
        return (null, null);
    }

    // ─────────────────────────────────────
    // 1.6) Resolve user's CashBoxID (fallback for EventCashBoxID when not sent in requests)
    // ─────────────────────────────────────
    private static async Task<int?> ResolveUserCashBoxIdAsync(MySqlConnection c, int userId, MySqlTransaction? tx, CancellationToken ct)
    {
        // Unlike ResolveUserDefaultsAsync, this has no try/catch, so a query failure reaches the
        // caller along with any transaction it passed in.
        if (userId <= 0) return null;

        await using var cmd = new MySqlCommand(@"
SELECT CashBoxID FROM users WHERE UserID = @uid LIMIT 1", c, tx);

        cmd.Parameters.AddWithValue("@uid", userId);
        var v = await cmd.ExecuteScalarAsync(ct);
        if (v == null || v == DBNull.Value) return null;
        var id = Convert.ToInt32(v);
        return id > 0 ? id : null;
    }

    // ─────────────────────────────────────
    // ⭐ API 21.1 — PostStockCount (mobile stocktake)
    // ─────────────────────────────────────
    public async Task<PostStockCountResponse> PostStockCountAsync(PostStockCountMobileRequest? req, CancellationToken ct)
    {
        // Argument checks return a failed response before any connection is opened. A missing
        // DocType defaults to 101, and a missing DocDate defaults to the current local time.
        if (req is null) return new PostStockCountResponse(false, "Request is null.");

        var docType = req.DocType ?? 101;
        var docDate = req.DocDate ?? DateTime.Now;
        var userId = req.UserId ?? 0;
        var warehouseId = req.WarehouseId ?? 0;

        if (userId <= 0) return new PostStockCountResponse(false, "UserId نامعتبر است.");
        if (warehouseId <= 0) return new PostStockCountResponse(false, "WarehouseId نامعتبر است.");
        if (req.Lines is null || req.Lines.Count == 0)
            return new PostStockCountResponse(false, "Lines خالی است.");

        await using var conn = new MySqlConnection(ConnOpts().ConnectionString);
        await conn.OpenAsync(ct);
        await SetSessionTimeZone(conn, ct);

        // The header and the lines share this transaction, so a failure on any line also removes
        // the header.
        await using var tx = await conn.BeginTransactionAsync(ct);

        try
        {
            // 1) Create doc
            int guidId;
            string serial;
            long docId;
            {
                // The header procedure returns the new document id, guid id and serial through
                // output parameters. The guid id links every line to this header, while the serial
                // is used only in the success message.
                await using var cmdDoc = new MySqlCommand(@"
CALL sp_stockdocs_create(@p_branchid,@p_fiscalyearid,@p_doctype,@p_docserial,@p_docdate,@p_userid,
                          @p_refguidid,@p_refserial,@p_refdate,@p_costcenterid,@p_staffid,@p_warehouseid,
                          @p_afterapprove,@p_description,@p_headerattrsjson,
                          @o_stockdocid,@o_sysdate,@o_sysyearmonth,@o_guidid,@o_docserial)", conn, tx);

                cmdDoc.Parameters.Add("@p_branchid", MySqlDbType.Int32).Value = req.BranchId ?? 1;
                cmdDoc.Parameters.Add("@p_fiscalyearid", MySqlDbType.Int32).Value = 1404;
                cmdDoc.Parameters.Add("@p_doctype", MySqlDbType.Int32).Value = docType;
                cmdDoc.Parameters.Add("@p_docserial", MySqlDbType.String).Value = DBNull.Value;
                // Only the date part of DocDate is stored, here and again as the reference date.
                cmdDoc.Parameters.Add("@p_docdate", MySqlDbType.DateTime).Value = docDate.Date;
                cmdDoc.Parameters.Add("@p_userid", MySqlDbType.Int32).Value = userId;
                // A non-blank DocCode is trimmed and sent as the reference guid id. A blank one
                // becomes DB null.
                cmdDoc.Parameters.Add("@p_refguidid", MySqlDbType.String).Value = string.IsNullOrWhiteSpace(req.DocCode) ? DBNull.Value : req.DocCode!.Trim();
                cmdDoc.Parameters.Add("@p_refserial", MySqlDbType.String).Value = DBNull.Value;
                cmdDoc.Parameters.Add("@p_refdate", MySqlDbType.DateTime).Value = docDate.Date;
                cmdDoc.Parameters.Add("@p_costcenterid", MySqlDbType.Int32).Value = (object?)req.CostCenterId ?? DBNull.Value;
                cmdDoc.Parameters.Add("@p_staffid", MySqlDbType.Int32).Value = (object?)req.StaffId ?? DBNull.Value;
                cmdDoc.Parameters.Add("@p_warehouseid", MySqlDbType.Int32).Value = warehouseId;
                cmdDoc.Parameters.Add("@p_afterapprove", MySqlDbType.Int32).Value = 0;
                cmdDoc.Parameters.Add("@p_description", MySqlDbType.Text).Value = string.IsNullOrWhiteSpace(req.HeaderDescription) ? "Mobile stocktake" : req.HeaderDescription!.Trim();
                cmdDoc.Parameters.Add("@p_headerattrsjson", MySqlDbType.Text).Value = DBNull.Value;

                cmdDoc.Parameters.Add("@o_stockdocid", MySqlDbType.Int64).Direction = ParameterDirection.Output;
                cmdDoc.Parameters.Add("@o_sysdate", MySqlDbType.Int32).Direction = ParameterDirection.Output;
                cmdDoc.Parameters.Add("@o_sysyearmonth", MySqlDbType.Int32).Direction = ParameterDirection.Output;
                cmdDoc.Parameters.Add("@o_guidid", MySqlDbType.Int32).Direction = ParameterDirection.Output;
                cmdDoc.Parameters.Add("@o_docserial", MySqlDbType.String).Direction = ParameterDirection.Output;

                await cmdDoc.ExecuteNonQueryAsync(ct);

                // An output value may come back boxed as another numeric type, so anything other
                // than an exact int or long is passed through Convert.
                guidId = cmdDoc.Parameters["@o_guidid"].Value is int gid ? gid : Convert.ToInt32(cmdDoc.Parameters["@o_guidid"].Value);
                serial = cmdDoc.Parameters["@o_docserial"].Value?.ToString() ?? "";
                docId = cmdDoc.Parameters["@o_stockdocid"].Value is long did ? did : Convert.ToInt64(cmdDoc.Parameters["@o_stockdocid"].Value);
            }

            // 2) Insert lines (ItemID + AmountMain)
            await using var cmdLine = new MySqlCommand(@"
CALL sp_il_stockdoc_line_add_v2(@p_guidid,@p_sccodeid,@p_statuscode,@p_stockid,@p_costcenterid,@p_warehouseid,
                               @p_costfactor,@p_docserial,@p_dlineserial,@p_logserial,@p_uomid,@p_numirr,
                               @p_Quantity,@p_p_mpartnum,@p_labelnum,@p_itemid,@p_amountmain,
                               @o_rowid,@o_costfactor,@o_docserial,@o_autoserial,@o_SysDate,@o_SysYearMonth,
                               @o_GuidID,@o_dlineserial,@o_uomid,@o_logserial)", conn, tx);

            // missing counts lines rejected for lacking an item or a unit. Null lines and lines
            // with no count or a zero count are dropped without being counted.
            var missing = 0;
            var prepared = new List<(int itemId, decimal qty, decimal? amountMain, int uomId)>(req.Lines.Count);

            // For example, five lines made up of a null line, one with no ItemId, one with
            // CountQty 0, one with no unit at all and one complete line give one prepared line and
            // missing = 2.
            foreach (var l in req.Lines)
            {
                if (l is null) continue;
                if (l.ItemId is null || l.ItemId <= 0) { missing++; continue; }
                if (l.CountQty is null || l.CountQty.Value == 0) continue;
                // The unit comes from the line, then from the item's default unit. When neither is
                // positive, the line is counted as missing.
                var uomId = l.UomId ?? l.ItemDefaultUomId ?? 0;
                if (uomId <= 0) { missing++; continue; }

                prepared.Add((l.ItemId.Value, l.CountQty.Value, l.AmountMain, uomId));
            }

            // One perf scope covers every line call and is disposed when the method exits.
            await using var scope = await BeginPerfScopeAsync(conn, tx, "api.poststockcount", ct);
            var activeScope = scope;

            var inserted = 0;
            foreach (var p in prepared)
            {
                // The same command is reused for every line. The callback passed here refills its
                // parameters with this line's item, unit, quantity and amount.
                var ran = await RunPerfStoredProcedureAsync(
                    conn,
                    cmdLine,
                    scope,
                    () =>
                    {
                        // Parameters written as null ?? DBNull.Value are always sent as DB null.
                        // Both stock id and warehouse id receive the request's warehouse.
                        PopulateParams(cmdLine, new()
                        {
                            ["@p_guidid"] = guidId,
                            ["@p_sccodeid"] = 0,
                            ["@p_statuscode"] = 0,
                            ["@p_stockid"] = warehouseId,
                            ["@p_costcenterid"] = (object?)req.CostCenterId ?? DBNull.Value,
                            ["@p_warehouseid"] = warehouseId,
                            ["@p_costfactor"] = (object?)null ?? DBNull.Value,
                            ["@p_docserial"] = "",
                            ["@p_dlineserial"] = (object?)null ?? DBNull.Value,
                            ["@p_logserial"] = (object?)null ?? DBNull.Value,
                            ["@p_uomid"] = p.uomId,
                            ["@p_numirr"] = (object?)null ?? DBNull.Value,
                            ["@p_Quantity"] = p.qty,
                            ["@p_p_mpartnum"] = (object?)null ?? DBNull.Value,
                            ["@p_labelnum"] = (object?)null ?? DBNull.Value,
                            ["@p_itemid"] = p.itemId,
                            ["@p_amountmain"] = (object?)p.amountMain ?? DBNull.Value
                        });
                    },
                    activeScope);

                // After a call reports false, later lines pass null instead of the scope, while
                // the scope itself stays open until disposal.
                if (!ran)
                {
                    activeScope = null;
                }

                // Each prepared line is executed here, so after the loop completes inserted equals
                // the number of prepared lines.
                await cmdLine.ExecuteNonQueryAsync(ct);
                inserted++;
            }

            // The commit also happens when every line was filtered out, which leaves a header with
            // no lines.
            await tx.CommitAsync(ct);

            // The rejected part appears only when missing is above zero. For example, serial S
            // with 3 lines and 1 rejected shows S, 3 and then 1 in that order.
            var msg = $"IsSuccessed=True | o_ReturnedText=سند شمارش ثبت شد: {serial} (لاین‌ها: {inserted}" + (missing > 0 ? $" | رد شده: {missing}" : "") + ")";
            return new PostStockCountResponse(true, msg, docId, guidId, serial);
        }
        catch (Exception ex)
        {
            // Rollback discards the header and any lines already added. The returned error text
            // has CR and LF replaced by spaces so the message stays on one line.
            await tx.RollbackAsync(ct);
            _logger.LogError(ex, "PostStockCount failed");
            return new PostStockCountResponse(false, ex.Message.Replace("\r", " ").Replace("\n", " "));
        }
    }

}
