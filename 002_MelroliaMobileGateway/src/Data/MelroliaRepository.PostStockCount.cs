/*
 * Posts a mobile stock count for one store as a single database transaction. Each counted quantity
 * is compared with the locked book quantity, and the code records the count header and lines,
 * writes a stock movement per difference, and adds a cost layer for each surplus. It then raises
 * up to two journal entries, one for total surplus and one for total shortage. A named server lock
 * serializes postings, and a tag built from the client operation key is kept in the header notes,
 * so a repeated request returns the earlier result instead of posting twice. The steps run in
 * order: lock, duplicate check, fiscal-year and store checks, line evaluation, inserts, journal
 * entries, session close, commit, then an audit log outside the transaction.
 */
using System.Globalization;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// اعتماد وترحيل الجرد المخزني
    /// </summary>
    public async Task<PostStockCountResponse> PostStockCountAsync(
        PostStockCountRequest request,
        SessionUser user,
        CancellationToken ct)
    {
        // Empty or missing line lists are rejected before any connection is opened.
        if (request.Lines == null || request.Lines.Count == 0)
            throw new InvalidOperationException("لا يمكن ترحيل جرد مخزني فارغ.");

        // A null key becomes an empty string and fails the next check. Only the trimmed key is
        // tagged, so surrounding spaces do not make a different operation.
        var opKey = (request.ClientOperationKey ?? "").Trim();
        if (string.IsNullOrWhiteSpace(opKey))
            throw new InvalidOperationException("مفتاح العملية (ClientOperationKey) مطلوب لضمان عدم تكرار ترحيل الجرد.");

        // The connection is declared at method scope, so it is disposed only after the finally
        // block below has released the lock on it.
        await using var conn = Connection();
        await conn.OpenAsync(ct);

        // Lets the finally block release only a lock that this call actually obtained.
        var lockAcquired = false;
        try
        {
            // GET_LOCK waits up to 15 seconds for the named lock, which is held by this
            // connection's session. Any concurrent posting, for any store, waits here, and any
            // result other than 1 is refused.
            await using (var lockCmd = new MySqlCommand("SELECT GET_LOCK('melrolia_stock_count', 15)", conn))
            {
                var acquired = Convert.ToInt32(await lockCmd.ExecuteScalarAsync(ct) ?? 0);
                if (acquired != 1)
                    throw new InvalidOperationException("توجد عملية اعتماد جرد أخرى قيد التنفيذ حالياً. يرجى المحاولة بعد لحظات.");

                lockAcquired = true;
            }

            // Every write from here until commit belongs to this transaction. An exception before
            // commit leaves it uncommitted, and it is disposed that way.
            await using var tx = await conn.BeginTransactionAsync(ct);

            // For example, key "abc" gives "[OPKEY:abc]". The same tag is appended to Notes on
            // insert, which is how this query finds an earlier posting.
            var tag = $"[OPKEY:{opKey}]";
            await using (var dupCmd = new MySqlCommand(@"
SELECT c.CountID, c.CountCode, c.StoreID, IFNULL(s.StoreName,''), c.CountDate, c.Status,
       IFNULL(c.PlusCost,0), IFNULL(c.MinusCost,0), c.RegHeadIDPlus, c.RegHeadIDMinus
FROM melrolia_stock_counts c
LEFT JOIN stores s ON s.StoreID = c.StoreID
WHERE c.Notes LIKE @tag
LIMIT 1
FOR UPDATE", conn, tx))
            {
                // The surrounding % signs match the tag anywhere in Notes, including after
                // user-written notes.
                dupCmd.Parameters.AddWithValue("@tag", $"%{tag}%");

                await using var dupReader = await dupCmd.ExecuteReaderAsync(ct);
                // A matching row means the key was already posted. Its stored values are returned
                // with IsIdempotentReplay true, nothing new is written, and the lock is still
                // released in finally.
                if (await dupReader.ReadAsync(ct))
                {
                    return new PostStockCountResponse(
                        CountId: Convert.ToInt32(dupReader.GetValue(0)),
                        CountCode: dupReader.GetString(1),
                        StoreId: Convert.ToInt32(dupReader.GetValue(2)),
                        StoreName: dupReader.GetString(3),
                        CountDate: dupReader.GetDateTime(4),
                        Status: dupReader.GetString(5),
                        PlusCost: dupReader.GetDecimal(6),
                        MinusCost: dupReader.GetDecimal(7),
                        RegHeadIdPlus: dupReader.IsDBNull(8) ? null : Convert.ToInt32(dupReader.GetValue(8)),
                        RegHeadIdMinus: dupReader.IsDBNull(9) ? null : Convert.ToInt32(dupReader.GetValue(9)),
                        IsIdempotentReplay: true
                    );
                }
            }

            // A missing date falls back to server local time. This one date is used for the fiscal
            // year, header, movements, cost layers and journal entries.
            var countDate = request.CountDate ?? DateTime.Now;
            // Supplies the FiscalYearId and BaseCurrencyId used by the header, the movements and
            // both journal entries.
            var fiscal = await EnsureOpenFiscalYearForDateAsync(conn, tx, countDate, ct);

            await EnsureStoreNotFrozenByOtherUserAsync(conn, tx, request.StoreId, user.Id, allowSelfSession: true, ct);

            // This fallback label is kept when no store row or name is found. The name only feeds
            // journal notes, the log and the response.
            var storeName = $"مخزن #{request.StoreId}";
            await using (var sn = new MySqlCommand("SELECT StoreName FROM stores WHERE StoreID = @sid LIMIT 1", conn, tx))
            {
                sn.Parameters.AddWithValue("@sid", request.StoreId);
                var v = await sn.ExecuteScalarAsync(ct);
                if (v != null && v != DBNull.Value)
                    storeName = Convert.ToString(v) ?? storeName;
            }

            // Every line is evaluated before any insert because the header row needs both totals
            // first. Each tuple keeps its snapshot, so the second loop does not read stock again.
            var lines = new List<(StockCountLineInput Input, ItemStockCostSnapshot Snapshot, decimal Diff, decimal DiffCost)>();
            decimal totalPlusCost = 0m;
            decimal totalMinusCost = 0m;

            // Sorting by ItemUnitId means item rows are locked in ascending id order. Repeated
            // ItemUnitIds are not merged and are processed as separate lines.
            foreach (var line in request.Lines.OrderBy(x => x.ItemUnitId))
            {
                // Reads with lockForUpdate true, so the book quantity and cost used here belong to
                // rows this transaction requested locked.
                var snap = await ReadItemStockAndCostAsync(conn, tx, line.ItemUnitId, request.StoreId, lockForUpdate: true, ct);

                // حماية ضد تغيّر الرصيد الدفتري أثناء تعبئة الجرد على الموبايل
                if (line.ExpectedSystemQty.HasValue &&
                    Math.Abs(line.ExpectedSystemQty.Value - snap.SystemQty) > 0.0001m)
                {
                    // The tolerance is 0.0001: expected 12 against a book 12.00005 passes, but
                    // 12.001 throws. Lines without ExpectedSystemQty skip this check.
                    throw new InvalidOperationException(
                        $"تغيّر الرصيد الدفتري للصنف [{snap.ItemName}] أثناء الجرد من ({line.ExpectedSystemQty.Value:0.###}) إلى ({snap.SystemQty:0.###}). " +
                        "يرجى تحديث المعاينة ومراجعة الفروقات قبل الاعتماد.");
                }

                // Rounds to 4 decimals, half away from zero, so 7.12345 becomes 7.1235. Zero is
                // allowed; any negative count is rejected.
                var counted = Math.Round(line.CountedQty, 4, MidpointRounding.AwayFromZero);
                if (counted < 0)
                    throw new InvalidOperationException($"الكمية المعدودة للصنف [{snap.ItemName}] لا يمكن أن تكون سالبة.");

                // Worked example: book 10 and counted 7.5 give diff -2.5, a shortage.
                var diff = Math.Round(counted - snap.SystemQty, 4, MidpointRounding.AwayFromZero);
                // A zero or negative cost is rejected only when there is a difference. An item
                // with diff 0 passes whatever its cost.
                if (diff != 0 && snap.UnitCost <= 0)
                    throw new InvalidOperationException($"الصنف [{snap.ItemName}] به فرق جرد ({diff:0.###}) ولكن كلفته الدفترية صفر. حدد كلفة الصنف أولاً.");

                // Continuing the example at unit cost 4, RoundToMoney(2.5 × 4) adds 10 to
                // totalMinusCost. Both totals therefore hold positive amounts.
                var diffCost = RoundToMoney(Math.Abs(diff) * snap.UnitCost);
                if (diff > 0) totalPlusCost += diffCost;
                else if (diff < 0) totalMinusCost += diffCost;

                lines.Add((line, snap, diff, diffCost));
            }

            // The tag always ends the notes, so the duplicate check can find it whether or not the
            // user wrote notes.
            var notes = string.IsNullOrWhiteSpace(request.Notes)
                ? tag
                : $"{request.Notes.Trim()} {tag}";

            // 'TEMP' is a placeholder because the real code derives from the auto-increment id.
            // LAST_INSERT_ID in the same batch returns that id.
            await using var ins = new MySqlCommand(@"
INSERT INTO melrolia_stock_counts
(CountCode, StoreID, CountDate, FiscalYearID, Status, PlusCost, MinusCost, Notes, UserID, CreatedAt)
VALUES
('TEMP', @sid, @dt, @fy, 'معتمد', @plus, @minus, @notes, @uid, NOW());
SELECT LAST_INSERT_ID();", conn, tx);
            ins.Parameters.AddWithValue("@sid", request.StoreId);
            ins.Parameters.AddWithValue("@dt", countDate);
            ins.Parameters.AddWithValue("@fy", fiscal.FiscalYearId);
            ins.Parameters.AddWithValue("@plus", totalPlusCost);
            ins.Parameters.AddWithValue("@minus", totalMinusCost);
            ins.Parameters.AddWithValue("@notes", notes);
            ins.Parameters.AddWithValue("@uid", user.Id);

            var countId = Convert.ToInt32(await ins.ExecuteScalarAsync(ct));
            // Id 42 gives "SC-000042"; ids above 999999 simply print more digits.
            var code = $"SC-{countId:D6}";

            await using var upCode = new MySqlCommand("UPDATE melrolia_stock_counts SET CountCode = @code WHERE CountID = @id", conn, tx);
            upCode.Parameters.AddWithValue("@code", code);
            upCode.Parameters.AddWithValue("@id", countId);
            await upCode.ExecuteNonQueryAsync(ct);

            // This second pass writes the saved evaluations: one count line per input, plus
            // movements and layers for non-zero differences.
            foreach (var (input, snap, diff, diffCost) in lines)
            {
                await using var insL = new MySqlCommand(@"
INSERT INTO melrolia_stock_count_lines
(CountID, ItemUnitID, SystemQty, CountedQty, UnitCost, DiffQty, DiffCost)
VALUES
(@cid, @iuid, @sys, @cnt, @cost, @diff, @dcost)", conn, tx);
                insL.Parameters.AddWithValue("@cid", countId);
                insL.Parameters.AddWithValue("@iuid", input.ItemUnitId);
                insL.Parameters.AddWithValue("@sys", snap.SystemQty);
                insL.Parameters.AddWithValue("@cnt", input.CountedQty);
                insL.Parameters.AddWithValue("@cost", snap.UnitCost);
                insL.Parameters.AddWithValue("@diff", diff);
                // The stored DiffCost is signed, -10 in the example, while the totals and
                // movements use the positive amount.
                insL.Parameters.AddWithValue("@dcost", diff >= 0 ? diffCost : -diffCost);
                await insL.ExecuteNonQueryAsync(ct);

                // A zero difference keeps its count line but writes no movement, cost layer or
                // journal amount.
                if (diff == 0) continue;
                var txType = diff > 0 ? 1 : 0; // واردة إذا زيادة، صادرة إذا عجز
                var opType = diff > 0 ? 91 : 92; // جرد موجب/سالب
                var absQty = Math.Abs(diff);

                // The movement carries the absolute quantity at the snapshot unit cost in the base
                // currency at rate 1. RefID ties it to the new count id.
                await using var insTx = new MySqlCommand(@"
INSERT INTO itemtransactions
(ItemUnitID, StoreID, Quantity, Cost, CurrencyID, ExchangeRate, CostFC, TotalCostFC, TotalCostBC,
 TransType, LineKind, AffectsStock, AffectsCost, OperationalOnly, OpType, RefType, RefID, TransDate, Notes, UserID)
VALUES
(@iuid, @sid, @qty, @cost, @curr, 1, @cost, @tcost, @tcost,
 @ttype, 0, b'1', b'1', b'0', @optype, 90, @refid, @dt, @notes, @uid)", conn, tx);
                insTx.Parameters.AddWithValue("@iuid", input.ItemUnitId);
                insTx.Parameters.AddWithValue("@sid", request.StoreId);
                insTx.Parameters.AddWithValue("@qty", absQty);
                insTx.Parameters.AddWithValue("@cost", snap.UnitCost);
                insTx.Parameters.AddWithValue("@curr", fiscal.BaseCurrencyId);
                insTx.Parameters.AddWithValue("@tcost", diffCost);
                insTx.Parameters.AddWithValue("@ttype", txType);
                insTx.Parameters.AddWithValue("@optype", opType);
                insTx.Parameters.AddWithValue("@refid", countId);
                insTx.Parameters.AddWithValue("@dt", countDate);
                insTx.Parameters.AddWithValue("@notes", $"تسوية جرد مخزني [{code}]");
                insTx.Parameters.AddWithValue("@uid", user.Id);
                await insTx.ExecuteNonQueryAsync(ct);

                // Only a surplus adds a cost layer, fully remaining, at the book unit cost. A
                // shortage writes only the outgoing movement.
                if (diff > 0)
                {
                    await using var insLay = new MySqlCommand(@"
INSERT INTO item_cost_layers
(ItemUnitID, StoreID, LayerDate, OriginalQty, RemainingQty, UnitCost, SourceDocType, SourceDocID, CreatedAt)
VALUES
(@iuid, @sid, @dt, @qty, @qty, @cost, 'StockCountPlus', @cid, NOW())", conn, tx);
                    insLay.Parameters.AddWithValue("@iuid", input.ItemUnitId);
                    insLay.Parameters.AddWithValue("@sid", request.StoreId);
                    insLay.Parameters.AddWithValue("@dt", countDate);
                    insLay.Parameters.AddWithValue("@qty", absQty);
                    insLay.Parameters.AddWithValue("@cost", snap.UnitCost);
                    insLay.Parameters.AddWithValue("@cid", countId);
                    await insLay.ExecuteNonQueryAsync(ct);
                }
            }

            int? regPlus = null;
            int? regMinus = null;

            // The inventory account is resolved once and used by both entries: debited for a
            // surplus, credited for a shortage.
            var invAccountId = await ResolvePostingRuleAccountAsync(
                conn, tx,
                "STR_INVENTORY",
                "INV_INVENTORY_GOODS",
                ct);

            // Each entry is posted only when its total is above zero. A count with no differences
            // posts none and leaves both ids null.
            if (totalPlusCost > 0)
            {
                var gainAccountId = await ResolvePostingRuleAccountAsync(
                    conn, tx,
                    "STR_ADJUSTMENT_GAIN",
                    "STR_DIFF_CHARGE_INCOME",
                    ct);

                // A balanced two-line entry: debit inventory and credit the gain account, each for
                // totalPlusCost.
                regPlus = await PostJournalEntryAsync(
                    c: conn, tx: tx,
                    regHeadType: 72,
                    prefix: "ADJ+",
                    entryDate: countDate,
                    fiscalYearId: fiscal.FiscalYearId,
                    baseCurrencyId: fiscal.BaseCurrencyId,
                    userId: user.Id,
                    sourceDocType: "MELROLIA_STOCK_COUNT",
                    sourceDocId: countId,
                    noPaper: code,
                    headerNotes: $"قيد زيادة جرد مخزني [{code}] - {storeName}",
                    lines: new List<(int AccountId, decimal Debit, decimal Credit, string Narration)>
                    {
                        (invAccountId, totalPlusCost, 0m, $"زيادة مخزون بموجب الجرد [{code}]"),
                        (gainAccountId, 0m, totalPlusCost, $"فائض جرد مخزني [{code}]"),
                    },
                    ct: ct,
                    costCenterId: 0);
            }

            if (totalMinusCost > 0)
            {
                var lossAccountId = await ResolvePostingRuleAccountAsync(
                    conn, tx,
                    "STR_SHORTAGE_NORMAL",
                    "STR_WRITEOFF_EXPENSE",
                    ct);

                // The mirror of the surplus entry: debit the loss account and credit inventory,
                // each for totalMinusCost.
                regMinus = await PostJournalEntryAsync(
                    c: conn, tx: tx,
                    regHeadType: 73,
                    prefix: "ADJ-",
                    entryDate: countDate,
                    fiscalYearId: fiscal.FiscalYearId,
                    baseCurrencyId: fiscal.BaseCurrencyId,
                    userId: user.Id,
                    sourceDocType: "MELROLIA_STOCK_COUNT",
                    sourceDocId: countId,
                    noPaper: code,
                    headerNotes: $"قيد عجز جرد مخزني [{code}] - {storeName}",
                    lines: new List<(int AccountId, decimal Debit, decimal Credit, string Narration)>
                    {
                        (lossAccountId, totalMinusCost, 0m, $"عجز جرد مخزني [{code}]"),
                        (invAccountId, 0m, totalMinusCost, $"تخفيض مخزون بموجب الجرد [{code}]"),
                    },
                    ct: ct,
                    costCenterId: 0);
            }

            // When no entry was posted, this update is skipped and both columns stay as inserted.
            if (regPlus.HasValue || regMinus.HasValue)
            {
                await using var upReg = new MySqlCommand(@"
UPDATE melrolia_stock_counts
SET RegHeadIDPlus = @rp, RegHeadIDMinus = @rm
WHERE CountID = @cid", conn, tx);
                upReg.Parameters.AddWithValue("@rp", regPlus ?? (object)DBNull.Value);
                upReg.Parameters.AddWithValue("@rm", regMinus ?? (object)DBNull.Value);
                upReg.Parameters.AddWithValue("@cid", countId);
                await upReg.ExecuteNonQueryAsync(ct);
            }

            // Closes every open session of this store and links it to the count. If none is open,
            // nothing changes and posting continues.
            await using var closeSession = new MySqlCommand(@"
UPDATE melrolia_stock_count_sessions
SET Status = 'مغلقة', ClosedAt = NOW(), ClosedBy = @uid, CountID = @cid
WHERE StoreID = @sid AND Status = 'مفتوحة'", conn, tx);
            closeSession.Parameters.AddWithValue("@uid", user.Id);
            closeSession.Parameters.AddWithValue("@cid", countId);
            closeSession.Parameters.AddWithValue("@sid", request.StoreId);
            await closeSession.ExecuteNonQueryAsync(ct);

            // All writes become visible together here. Any exception thrown earlier discards them.
            await tx.CommitAsync(ct);

            // Runs after commit and outside the transaction. If logging throws, the count is
            // already saved, and a retry with the same key returns it as a replay.
            await LogSystemRecordAsync(
                user.Id,
                $"اعتماد جرد مخزني [{code}]",
                $"تم ترحيل الجرد للمخزن ({storeName}) بزيادة ({totalPlusCost:0.###}) وعجز ({totalMinusCost:0.###}).",
                "MOBILE_STOCK_COUNT_POST",
                "melrolia_stock_counts",
                countId.ToString(CultureInfo.InvariantCulture),
                "Info",
                user.DeviceName,
                null,
                ct);

            // A fresh posting reports IsIdempotentReplay false.
            return new PostStockCountResponse(
                countId,
                code,
                request.StoreId,
                storeName,
                countDate,
                "معتمد",
                totalPlusCost,
                totalMinusCost,
                regPlus,
                regMinus,
                false);
        }
        finally
        {
            // Runs on success, on the replay return and on any exception, including the lock
            // refusal, where the flag is still false.
            if (lockAcquired)
            {
                try
                {
                    // CancellationToken.None lets a cancelled request still release the lock.
                    // Errors are swallowed so they cannot replace the exception already in flight.
                    await using var unlockCmd = new MySqlCommand("SELECT RELEASE_LOCK('melrolia_stock_count')", conn);
                    await unlockCmd.ExecuteScalarAsync(CancellationToken.None);
                }
                catch { }
            }
        }
    }
}
