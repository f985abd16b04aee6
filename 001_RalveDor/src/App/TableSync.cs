/*
 * Keeps a fixed list of tables identical between two MySQL databases by comparing per-table
 * fingerprints and, when they differ, mirroring every row from one side onto the other. In master
 * mode SyncTables pushes master rows onto the slave, and for some tables it first merges new slave
 * rows into master. Otherwise it pulls slave rows onto master. Progress is tracked by stamp rows
 * in each side's settings table, keyed "A3" plus the table name under a reserved id, and
 * StampFilter hides those rows from every data read, count, hash and delete. Stamps are read once
 * per SyncTables call, before the table loop, so stamps written during the loop are not re-read in
 * that call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;

namespace App
{
    internal static class TableSync
    {
        /// <summary>
        /// Reserved settings.id value for stamps on master; PullTable writes here the slave stamp
        /// it last copied, so it can tell when the slave has moved on.
        /// </summary>
        private const string MasterStampStation = "__MASTER__";
        /// <summary>
        /// Reserved settings.id value for stamps on the slave; PushTable stores here the master
        /// fingerprint it last mirrored, and PullTable reads the same stamps to learn which version
        /// the slave holds.
        /// </summary>
        private const string AppliedStampStation = "__CLOUD__";

        /// <summary>
        /// Tables are visited in this order, each with its primary key columns.
        /// container_allocations has a two-column key, which RowKey joins into one string. A table
        /// missing on either database is skipped and does not count as a failure.
        /// </summary>
        private static readonly (string Table, string[] Pk)[] MasterTables = new[]
        {
            ("customers", new[]{"id"}),
            ("users", new[]{"id"}),
            ("container_allocations", new[]{"id","container_id"}),
            ("combustion_types", new[]{"id"}),
            ("container_description", new[]{"id"}),
            ("container_types", new[]{"id"}),
            ("companies", new[]{"id"}),
            ("main_setting", new[]{"id"}),
            ("ports", new[]{"id"}),
            ("openyard", new[]{"id"}),
            ("settings", new[]{"id"}),
            ("profit_or_loss", new[]{"id"}),
            ("ports_fee", new[]{"id"}),
            ("ports_rent", new[]{"id"}),
            ("ports_rent_history", new[]{"id"}),
            ("delivery_list", new[]{"id"}),
            ("delivery_list_notes", new[]{"id"}),
            ("currencies", new[]{"id"}),
            ("exchange_rates", new[]{"id"}),
            ("exchange_rate_history", new[]{"id"}),
            ("user_notifications", new[]{"id"}),
            ("uploads", new[]{"id"}),
            ("permissions", new[]{"id"}),
            ("invoice_discounts", new[]{"id"}),
            ("invoice_queue", new[]{"id"}),
            ("invoice_queue_status_history", new[]{"id"}),
            ("invoice_edit_logs", new[]{"id"}),
            ("invoice_edit_requests", new[]{"id"}),
            ("invoice_restriction_control", new[]{"id"}),
            ("pricing_rules", new[]{"id"}),
            ("daily_inspection_price", new[]{"id"}),
            ("daily_inspection_bulk_price", new[]{"id"}),
            ("transportation_price", new[]{"id"}),
            ("case_price", new[]{"id"}),
            ("excavator_price", new[]{"id"}),
            ("intas_container_price", new[]{"id"}),
            ("broker_commission", new[]{"id"}),
            ("port_service", new[]{"id"}),
            ("carrier_company", new[]{"id"}),
            ("ship_agents", new[]{"id"}),
            ("evacuation_companies", new[]{"id"}),
            ("shipping_line", new[]{"id"}),
            ("delivery_permit_company", new[]{"id"}),
            ("shore_crane_work_price", new[]{"id"}),
            ("transport_shed_fee_queue", new[]{"id"}),
            ("transport_shed_fee_status_history", new[]{"id"}),
            ("transport_shed_ledger_queue", new[]{"id"}),
            ("other_invoices_items", new[]{"id"}),
            ("other_invoices", new[]{"id"}),
            ("other_invoice_status_history", new[]{"id"}),
            ("permission_group_users", new[]{"id"}),
            ("tally", new[]{"id"}),
            ("tally_detail", new[]{"id"}),
            ("tally_report", new[]{"id"}),
            ("daqiq_updates", new[]{"id"}),
            ("daqiq_update_files", new[]{"id"}),
            ("visitor_cards", new[]{"id"})
        };

        /// <summary>
        /// Returns true at once, syncing nothing, when users is missing on either side. It returns
        /// false when reading stamps or probing throws, or when a table in CriticalFkParentTables
        /// fails. Failures in other tables are logged and the result stays true. The counters on
        /// result grow only for tables that were actually mirrored.
        /// </summary>
        public static bool SyncTables(DatabaseAccess master, DatabaseAccess slave, HybridSyncConfig cfg, HybridPushCycleResult result)
        {
            var okAll = true;
            try
            {
                if (!DaqiqSchemaProbeCache.TableExists(master, "users") || !DaqiqSchemaProbeCache.TableExists(slave, "users"))
                    return true;

                // slaveWins maps each table name to the slave's applied stamp. masterWins is
                // needed only for pulling, so master mode leaves it null and never passes it on.
                var slaveWins = ReadStamps(slave, AppliedStampStation);
                var masterWins = cfg.IsMaster ? null : ReadStamps(master, MasterStampStation);
                foreach (var t in MasterTables)
                {
                    try
                    {
                        if (cfg.IsMaster)
                        {
                            if (PushTable(master, slave, t.Table, t.Pk, slaveWins))
                                result.MasterTablesPushed++;
                        }
                        else
                        {
                            if (PullTable(master, slave, t.Table, t.Pk, slaveWins, masterWins))
                                result.MasterTablesPulled++;
                        }

                        // Success clears the table's failure marker. Logging below happens only
                        // when TryMarkFailed returns true, so clearing the marker lets a later
                        // failure be logged again.
                        HybridPushEngine.ClearFailed("MasterData." + t.Table);
                    }
                    catch (Exception ex)
                    {
                        // Only these tables make the whole run report failure.
                        if (CriticalFkParentTables.Contains(t.Table))
                            okAll = false;

                        if (HybridPushEngine.TryMarkFailed("MasterData." + t.Table))
                            DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.General, "HybridMasterDataSync.b." + t.Table, null, "O.b", "الجداول (master) " + t.Table + " بدون كشف تلقائي — عند ظهور الخطأ نفّذ المزامنة يدوياً لهذا الجدول عبر كشف التعارضات أو التجاهل بعد تحليل", null, null, null, DaqiqErrorSeverity.Error);
                    }
                }

                HybridPushEngine.ClearFailed("MasterData.FkParentStamps");
            }
            catch (Exception ex)
            {
                okAll = false;
                if (HybridPushEngine.TryMarkFailed("MasterData.FkParentStamps"))
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.General, "HybridMasterDataSync.A", null, "O.b", "استخدم «كشف التعارضات» ثم «تطبيق» للجدول المذكور، أو استخدم «تجاهل» بعد التحليل", null, null, null, DaqiqErrorSeverity.Error);
            }

            return okAll;
        }

        /// <summary>
        /// Returns true only when the slave table was rewritten. The master fingerprint is compared
        /// with the stamp the slave recorded at its last mirror. For tables outside
        /// MobileWritableMasterTables, slaveHash is just that stamp, so only a change on master
        /// triggers a push. Example: stamp "5:100", master "5:100" and slave "6:140" for a
        /// mobile-writable table. The new slave row is inserted into master, master is rehashed,
        /// and the whole master table is mirrored back.
        /// </summary>
        private static bool PushTable(DatabaseAccess master, DatabaseAccess slave, string table, string[] pk, Dictionary<string, string> slaveWins)
        {
            if (!DaqiqSchemaProbeCache.TableExists(master, table) || !DaqiqSchemaProbeCache.TableExists(slave, table))
                return false;

            var masterHash = ComputeFingerprint(master, table);
            slaveWins.TryGetValue(table, out var appliedStamp);
            if (string.Equals(masterHash, "∅", StringComparison.Ordinal))
            {
                if (string.IsNullOrEmpty(appliedStamp) || string.Equals(appliedStamp, "∅", StringComparison.Ordinal))
                    return false;
            }
            var slaveHash = appliedStamp;
            // The slave fingerprint is computed only when a stamp exists. With no stamp, slaveHash
            // stays empty and no real master fingerprint equals it, so the first push always
            // mirrors. If the slave change added no new keys, master is not rehashed and the
            // mirror replaces the slave's edited rows with master's rows.
            if (MobileWritableMasterTables.Contains(table) && !string.IsNullOrEmpty(appliedStamp))
            {
                slaveHash = ComputeFingerprint(slave, table);
                if (!string.Equals(slaveHash, appliedStamp, StringComparison.Ordinal) && InsertNewRows(master, slave, table, pk))
                    masterHash = ComputeFingerprint(master, table);
            }
            if (string.Equals(masterHash, appliedStamp, StringComparison.Ordinal) && string.Equals(slaveHash, appliedStamp, StringComparison.Ordinal))
                return false;

            var all = new DataTable();
            master.GetData("SELECT * FROM " + QuoteIdentifier(table) + StampFilter(table), null, all);
            if (!MirrorTable(slave, table, pk, all))
                return false;

            // The stamp is written only after MirrorTable returns true, using the master
            // fingerprint taken before the mirror. If the mirror throws or refuses, no stamp is
            // written and the next cycle tries again.
            WriteStamp(slave, table, AppliedStampStation, masterHash);
            return true;
        }

        /// <summary>
        /// Copies into master only those slave rows whose primary key master lacks, restricted to
        /// columns master has. Rows present on both sides are left alone even if their values
        /// differ. Returns true only when at least one row was inserted, which tells PushTable to
        /// rehash master. The inserts run in one transaction, in batches of 50.
        /// </summary>
        private static bool InsertNewRows(DatabaseAccess master, DatabaseAccess slave, string table, string[] pk)
        {
            var slaveRows = new DataTable();
            slave.GetData("SELECT * FROM " + QuoteIdentifier(table) + StampFilter(table), null, slaveRows);
            if (slaveRows.Rows.Count == 0)
                return false;

            var existing = new DataTable();
            master.GetData("SELECT " + string.Join(",", pk.Select(QuoteIdentifier)) + " FROM " + QuoteIdentifier(table) + StampFilter(table), null, existing);
            var existingKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (DataRow r in existing.Rows)
                existingKeys.Add(RowKey(r, pk));

            // Clone copies the schema without any rows, so ImportRow can collect the new rows
            // under the same columns.
            var newRows = slaveRows.Clone();
            foreach (DataRow r in slaveRows.Rows)
            {
                if (!existingKeys.Contains(RowKey(r, pk)))
                    newRows.ImportRow(r);
            }
            if (newRows.Rows.Count == 0)
                return false;

            var mCols = DaqiqSchemaProbeCache.GetTableColumns(master, table);
            var cols = new List<string>();
            foreach (DataColumn col in newRows.Columns)
            {
                if (mCols.Contains(col.ColumnName))
                    cols.Add(col.ColumnName);
            }
            if (cols.Count == 0)
                return false;

            master.InTransaction((conn, tx) =>
            {
                for (var off = 0; off < newRows.Rows.Count; off += 50)
                {
                    var ch = Math.Min(50, newRows.Rows.Count - off);
                    InsertBatch(conn, tx, table, cols, pk, newRows, off, ch);
                }
            });
            return true;
        }

        /// <summary>
        /// Pulls only when the slave has a stamp and it differs from the stamp master last
        /// recorded. In that case the slave's rows replace master's table and the slave stamp is
        /// copied to master. A table the slave has never stamped is never pulled. The decision uses
        /// stamps alone and computes no fingerprints.
        /// </summary>
        private static bool PullTable(DatabaseAccess master, DatabaseAccess slave, string table, string[] pk, Dictionary<string, string> slaveWins, Dictionary<string, string> masterWins)
        {
            if (!DaqiqSchemaProbeCache.TableExists(master, table) || !DaqiqSchemaProbeCache.TableExists(slave, table))
                return false;

            slaveWins.TryGetValue(table, out var bs);
            if (string.IsNullOrEmpty(bs))
                return false;

            masterWins.TryGetValue(table, out var ms);
            if (string.Equals(bs, ms, StringComparison.Ordinal))
                return false;

            var all = new DataTable();
            slave.GetData("SELECT * FROM " + QuoteIdentifier(table) + StampFilter(table), null, all);
            if (!MirrorTable(master, table, pk, all))
                return false;

            WriteStamp(master, table, MasterStampStation, bs);
            return true;
        }

        /// <summary>
        /// Makes the table in targetDb, the receiving side, hold exactly the rows of sourceRows.
        /// Returns false only when an empty source is refused.
        /// </summary>
        private static bool MirrorTable(DatabaseAccess targetDb, string table, string[] pk, System.Data.DataTable sourceRows)
        {
            // An empty source empties the target, except for tables in CoreProtectedFromEmptyWipe.
            // For those the rows are kept, the refusal is logged and false is returned, so the
            // caller writes no stamp. A target that is already empty just returns true.
            if (sourceRows.Rows.Count == 0)
            {
                var cnt = Convert.ToInt64(targetDb.ExecuteScalar("SELECT COUNT(*) FROM " + QuoteIdentifier(table) + StampFilter(table), null) ?? 0L);
                if (cnt > 0)
                {
                    if (CoreProtectedFromEmptyWipe.Contains(table))
                    {
                        if (HybridPushEngine.TryMarkFailed("MasterData.GuardSync." + table))
                            DaqiqErrorHandling.TryLogException(new InvalidOperationException("تخطي مرآة فارغة للجدول: الجدول على السيرفر الرئيسي يحتوي " + cnt.ToString(CultureInfo.InvariantCulture) + " صفاً لكن الجدول الطرفي لا يحتوي أي صف (كشف الجدول المرجع B `" + table + "` فارغاً). لم يُحذف أي شيء على المصدر — حمّل الجدول على الجانب الطرفي أولاً، ثم أعِد زامنة بنفس الهاش."), DaqiqErrorCategory.General, "HybridMasterDataSync.b." + table, null, "O.b", "الجدول الطرفي " + table + " فارغ رغم فجوة هاش عن الرئيسي — حمّل حمولة الجدول من الرئيسي أو أعِد زامنة إن كانت البيانات في الرئيسي صحيحة. وتيرة التشخيص: دورة واحدة كل 24 ساعة لكل جدول في العملية الحالية.", null, null, null, DaqiqErrorSeverity.Error);
                        return false;
                    }

                    targetDb.InTransaction((conn, tx) =>
                    {
                        // Foreign key checks are switched off so parent rows can be deleted while
                        // child rows still reference them. The finally block turns them back on
                        // even if the delete throws, because the setting belongs to the connection
                        // session.
                        using (var c = new MySqlCommand("SET FOREIGN_KEY_CHECKS=0", conn, tx))
                            c.ExecuteNonQuery();
                        try
                        {
                            using (var c = new MySqlCommand("DELETE FROM " + QuoteIdentifier(table) + StampFilter(table), conn, tx))
                                c.ExecuteNonQuery();
                        }
                        finally
                        {
                            using (var c = new MySqlCommand("SET FOREIGN_KEY_CHECKS=1", conn, tx))
                                c.ExecuteNonQuery();
                        }
                    });
                }

                HybridPushEngine.ClearFailed("MasterData.GuardSync." + table);
                return true;
            }

            HybridPushEngine.ClearFailed("MasterData.GuardSync." + table);
            // Only source columns that also exist on the target are written, so extra columns on
            // either side are tolerated. Every primary key column must survive that filter, or
            // rows could not be matched, so the method throws before touching the target.
            var mCols = DaqiqSchemaProbeCache.GetTableColumns(targetDb, table);
            var cols = new List<string>();
            foreach (DataColumn col in sourceRows.Columns)
            {
                if (mCols.Contains(col.ColumnName))
                    cols.Add(col.ColumnName);
            }
            foreach (var k in pk)
            {
                if (!cols.Contains(k, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException("مفتاح المرجع على الرئيسي " + k + " غير موجود في الجدول " + table + " بحسب الهاش. المقابل: debug_logs ثم أعِد زامنة.");
            }

            var sourceKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (DataRow r in sourceRows.Rows)
                sourceKeys.Add(RowKey(r, pk));

            targetDb.InTransaction((conn, tx) =>
            {
                // Target keys are read inside the transaction. Each target row whose key is absent
                // from the source is deleted one at a time, using the null-safe <=> comparison so
                // a NULL key part still matches. Stamp rows of settings never appear here, because
                // this select is filtered.
                var sel = "SELECT " + string.Join(",", pk.Select(QuoteIdentifier)) + " FROM " + QuoteIdentifier(table) + StampFilter(table);
                var ex = new DataTable();
                using (var c = new MySqlCommand(sel, conn, tx))
                using (var adapter = new MySqlDataAdapter(c))
                    adapter.Fill(ex);

                using (var c = new MySqlCommand("SET FOREIGN_KEY_CHECKS=0", conn, tx))
                    c.ExecuteNonQuery();
                try
                {
                    foreach (DataRow r in ex.Rows)
                    {
                        if (sourceKeys.Contains(RowKey(r, pk)))
                            continue;
                        var ps = pk.Select((n, i) => new MySqlParameter("@del" + i.ToString(CultureInfo.InvariantCulture), r[n] ?? DBNull.Value)).ToArray();
                        var w = string.Join(" AND ", pk.Select((n, i) => QuoteIdentifier(n) + " <=> @del" + i.ToString(CultureInfo.InvariantCulture)));
                        using (var c = new MySqlCommand("DELETE FROM " + QuoteIdentifier(table) + " WHERE " + w, conn, tx))
                        {
                            c.Parameters.AddRange(ps);
                            c.ExecuteNonQuery();
                        }
                    }

                    // All source rows are then written through InsertBatch's upsert, so rows
                    // already on the target are updated in place rather than deleted and
                    // reinserted. Example: 250 source rows give batches at offsets 0, 100 and 200,
                    // with sizes 100, 100 and 50.
                    for (var off = 0; off < sourceRows.Rows.Count; off += 100)
                    {
                        var ch = Math.Min(100, sourceRows.Rows.Count - off);
                        InsertBatch(conn, tx, table, cols, pk, sourceRows, off, ch);
                    }
                }
                finally
                {
                    using (var c = new MySqlCommand("SET FOREIGN_KEY_CHECKS=1", conn, tx))
                        c.ExecuteNonQuery();
                }
            });
            return true;
        }
        private static void InsertBatch(MySqlConnection conn, MySqlTransaction tx, string table, List<string> cols, string[] pk, DataTable rows, int from, int n)
        {
            if (n <= 0 || cols.Count == 0)
                return;
            var setCols = cols.Where(c => !pk.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
            var sql = new StringBuilder();
            sql.Append("INSERT INTO " + QuoteIdentifier(table) + " (" + string.Join(",", cols.Select(QuoteIdentifier)) + ") VALUES ");
            var allParams = new System.Collections.Generic.List<MySqlParameter>(cols.Count * n);
            for (var i = 0; i < n; i++)
            {
                var dr = rows.Rows[from + i];
                sql.Append(i > 0 ? "," : "");
                sql.Append("(" + string.Join(",", cols.Select(col => "@p" + i.ToString(CultureInfo.InvariantCulture) + "_" + col)) + ")");
                foreach (var c in cols)
                    allParams.Add(new MySqlParameter("@p" + i.ToString(CultureInfo.InvariantCulture) + "_" + c, dr[c] ?? DBNull.Value));
            }
            if (setCols.Count > 0)
                sql.Append(" ON DUPLICATE KEY UPDATE " + string.Join(",", setCols.Select(c => QuoteIdentifier(c) + "=VALUES(" + QuoteIdentifier(c) + ")")));
            else
                sql.Append(" ON DUPLICATE KEY UPDATE " + QuoteIdentifier(pk[0]) + "=" + QuoteIdentifier(pk[0]));
            using (var c = new MySqlCommand(sql.ToString(), conn, tx))
            {
                c.Parameters.AddRange(allParams.ToArray());
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Fingerprint is "rowcount:sum of row CRC32s", for example "12:3735928559". The count keeps
        /// tables with equal sums but different sizes apart.
        /// </summary>
        private static string ComputeFingerprint(DatabaseAccess d, string table)
        {
            // Columns are sorted case-insensitively, so both databases concatenate values in the
            // same order even when their physical column order differs. Fingerprints can therefore
            // be equal only when the column sets match.
            var ordered = DaqiqSchemaProbeCache.GetTableColumns(d, table).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            var selected = string.Join(",", ordered.Select(c => "IFNULL(" + QuoteIdentifier(c) + ",'∅')"));
            var dt = new DataTable();
            // Each NULL column is read as '∅', so CONCAT never yields NULL. Row CRCs are summed, so
            // an empty table gives a count of 0 and a sum of 0, not the bare "∅".
            d.GetData("SELECT COUNT(*) AS c, IFNULL(SUM(CRC32(CONCAT(" + selected + "))), 0) AS h FROM " + QuoteIdentifier(table) + StampFilter(table), null, dt);
            if (dt.Rows.Count == 0)
                return "∅";
            // Count and sum are formatted with the invariant culture, so the string compares equal
            // across machines and against stamps written earlier.
            return Convert.ToInt64(dt.Rows[0]["c"]).ToString(CultureInfo.InvariantCulture) + ":" + Convert.ToUInt64(dt.Rows[0]["h"]).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the stamps stored under one station id, keyed by table name with the "A3" prefix
        /// removed; for example, key "A3customers" becomes "customers", and lookups ignore case. In
        /// LIKE, "_" matches any single character, so the filter takes keys of "A3" followed by at
        /// least one character. A NULL value is kept as a null entry, which PushTable and PullTable
        /// treat like a missing stamp.
        /// </summary>
        private static Dictionary<string, string> ReadStamps(DatabaseAccess db, string station)
        {
            var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var dt = new DataTable();
            db.GetData("SELECT `key`,`value` FROM `settings` WHERE `id`=@id AND `key` LIKE 'A3_%'", new[] { new MySqlParameter("@id", MySqlDbType.VarChar){ Value = station } }, dt);
            foreach (DataRow r in dt.Rows)
            {
                var k = Convert.ToString(r["key"]);
                if (!string.IsNullOrEmpty(k) && k.Length > 2)
                    m[k.Substring(2)] = r["value"] == DBNull.Value ? null : Convert.ToString(r["value"]);
            }
            return m;
        }

        /// <summary>
        /// Stores the stamp under key "A3" plus the table name and the given station id. ON
        /// DUPLICATE KEY UPDATE replaces the value when the row collides with an existing key.
        /// </summary>
        private static void WriteStamp(DatabaseAccess d, string table, string station, string val)
        {
            d.RunSql("INSERT INTO `settings` (`id`,`key`,`value`) VALUES (@id,@k,@v) ON DUPLICATE KEY UPDATE `value`=@v", new[]
            {
                new MySqlParameter("@k", MySqlDbType.VarChar){ Value = "A3" + table },
                new MySqlParameter("@id", MySqlDbType.VarChar){ Value = station },
                new MySqlParameter("@v", MySqlDbType.VarChar){ Value = val }
            });
        }

        private static string RowKey(DataRow r, string[] pk) => string.Join("\u001F", pk.Select(p => Convert.ToString(r[p], CultureInfo.InvariantCulture)));
        /// <summary>
        /// Doubling any backtick keeps such a name inside one quoted identifier.
        /// </summary>
        private static string QuoteIdentifier(string s) => "`" + s.Replace("`", "``") + "`";
        /// <summary>
        /// For settings only, this hides the rows of the two stamp stations, so mirroring never
        /// copies, counts, hashes or deletes the stamps themselves.
        /// </summary>
        private static string StampFilter(string table) => string.Equals(table, "settings", StringComparison.OrdinalIgnoreCase) ? " WHERE `id` NOT IN ('" + MasterStampStation + "','" + AppliedStampStation + "')" : "";

        /// <summary>
        /// A failure in any of these tables makes SyncTables return false; failures in other tables
        /// are only logged.
        /// </summary>
        private static readonly HashSet<string> CriticalFkParentTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "customers", "container_types", "container_description", "companies", "combustion_types", "users", "ports", "delivery_list", "ship_agents", "settings", "pricing_rules", "carrier_company"
        };

        /// <summary>لا تتبع الماست جدول مستخدم/صلاحيات كمرآة فارغة مستمرّة: قد نتلقى «فارغ» خارجي دون حذف متعمّد على ماست.</summary>
        private static readonly HashSet<string> CoreProtectedFromEmptyWipe = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "customers", "container_types", "container_description", "companies", "combustion_types", "users", "ports", "delivery_list", "settings"
        };

        /// <summary>
        /// In push mode, new rows added on the slave in these tables are merged into master before
        /// master is mirrored back, so the push does not erase them.
        /// </summary>
        private static readonly HashSet<string> MobileWritableMasterTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "container_types", "container_description", "companies", "combustion_types", "ports", "settings", "users", "visitor_cards"
        };
    }
}
