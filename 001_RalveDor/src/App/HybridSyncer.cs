/*
 * Copies business documents from a source MySQL database to a target one, and removes them again,
 * matching each document on both sides by a sync GUID string. SyncEntity sends one of four entity
 * type keys to a Push method. That method reads the header and every related table from the source
 * first, then writes them inside one target transaction that opens with an existence check, so a
 * repeated push inserts nothing. New target ids are collected in local-to-target maps and used to
 * rewrite foreign keys in child rows. RunEntitySync runs the matching Delete method,
 * SyncEntityWithGuid chains a delete and a push, and schema probes decide which tables and columns
 * are read, written or removed.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using RalveDor.Classes;
using RalveDor.Models;
using Strings = Localization2.UiStrings;

namespace App
{
    /// <summary>
    /// هستهٔ انتقال داده از دیتابیس محلی به دیتابیس ابری با SyncGUID مشترک.
    /// برای هر سند (هدر + بدنه) یک Transaction روی مقصد باز می‌شود.
    /// </summary>
    internal sealed class HybridSyncer
    {
        // وضعیت پرداخت فاکتورهای تسویه‌شده که پس از درج تسویه روی فاکتور ابری به‌روزرسانی می‌شود.
        private static readonly string[] InvoicePaymentStateColumns =
        {
            Strings.ng(),
            Strings.nN(),
            Strings.nh(),
            Strings.no()
        };

        /// <summary>
        /// Read side: every Query, QueryRow and QueryIfTableExists call, and the direct
        /// ExecuteScalar lookups, go through this connection wrapper.
        /// </summary>
        private readonly DatabaseAccess _source;
        /// <summary>
        /// Write side: all inserts, updates, deletes and existence checks run on it through
        /// InTransaction, and its schema is probed separately from the source's.
        /// </summary>
        private readonly DatabaseAccess _target;
        /// <summary>
        /// Supplies StationPrefix and StationID, used for invoice number suffixes and for filling
        /// an empty station column during inserts.
        /// </summary>
        private readonly HybridSyncConfig _cfg;

        /// <summary>
        /// All three dependencies are required; a null argument throws ArgumentNullException naming
        /// the parameter, so later members never recheck them.
        /// </summary>
        public HybridSyncer(DatabaseAccess source, DatabaseAccess target, HybridSyncConfig cfg)
        {
            _source = source ?? throw new ArgumentNullException("source");
            _target = target ?? throw new ArgumentNullException("target");
            _cfg = cfg ?? throw new ArgumentNullException("cfg");
        }

        /// <summary>
        /// Sends one document to its push method by entity type; a blank or whitespace GUID throws
        /// before any database work is done.
        /// </summary>
        public void SyncEntity(string entityType, long localId, string syncGuid)
        {
            if (string.IsNullOrWhiteSpace(syncGuid))
                throw new InvalidOperationException("SyncGUID برای انتقال ابری تهی است.");

            // Null becomes empty and surrounding spaces are dropped, but the comparisons below are
            // ordinal and case-sensitive, so a key that differs only in case falls through to the
            // final throw, whose message carries the untrimmed input.
            string normalizedType = (entityType ?? string.Empty).Trim();
            if (normalizedType == Strings.ff())
            {
                // Each branch returns right after its push, so exactly one push method runs per
                // call.
                PushInvoice(localId, syncGuid);
                return;
            }
            if (normalizedType == Strings.fG())
            {
                PushSalesHeader(localId, syncGuid);
                return;
            }
            if (normalizedType == Strings.aVI())
            {
                PushRegister(localId, syncGuid);
                return;
            }
            if (normalizedType == Strings.aVJ())
            {
                PushTransfer(localId, syncGuid);
                return;
            }
            throw new InvalidOperationException("نوع موجودیت پشتیبانی نمی‌شود: " + entityType);
        }

        /// <summary>نسخهٔ ابری موجود را حذف و سند را دوباره منتقل می‌کند.</summary>
        public void SyncEntityWithGuid(string entityType, long localId, string syncGuid)
        {
            // The delete must come first: otherwise each push's existence check would find the
            // current target copy and return without writing. The two calls use separate target
            // transactions, the delete's InTransaction finishing before the push opens its own.
            RunEntitySync(entityType, syncGuid);
            SyncEntity(entityType, localId, syncGuid);
        }

        /// <summary>
        /// Unlike SyncEntity, a blank GUID is not an error here: the call does nothing and opens no
        /// transaction. An unrecognised entity type still opens the transaction and runs the two
        /// bracketing statements, but deletes nothing.
        /// </summary>
        public void RunEntitySync(string entityType, string syncGuid)
        {
            if (string.IsNullOrWhiteSpace(syncGuid))
            {
                return;
            }

            _target.InTransaction((con, tx) =>
            {
                // The statement from Strings.lAE() runs before any delete, and the one from
                // Strings.lAe() runs in the finally block, so the second executes even when a
                // delete throws; both use the same connection and transaction.
                ExecuteStatement(con, tx, Strings.lAE());
                try
                {
                    // Same normalisation as in SyncEntity: trimmed, then compared ordinally.
                    string normalizedType = (entityType ?? string.Empty).Trim();
                    if (normalizedType == Strings.ff())
                    {
                        DeleteInvoice(con, tx, syncGuid);
                    }
                    else if (normalizedType == Strings.fG())
                    {
                        DeleteSalesHeader(con, tx, syncGuid);
                    }
                    else if (normalizedType == Strings.aVI())
                    {
                        DeleteRegister(con, tx, syncGuid);
                    }
                    else if (normalizedType == Strings.aVJ())
                    {
                        DeleteTransfer(con, tx, syncGuid);
                    }
                }
                finally
                {
                    ExecuteStatement(con, tx, Strings.lAe());
                }
            });
        }

        /// <summary>
        /// Removes the target copy of an invoice found by its GUID; if no copy exists the method
        /// returns without touching anything.
        /// </summary>
        private void DeleteInvoice(MySqlConnection con, MySqlTransaction tx, string syncGuid)
        {
            long? cloudInvoiceId = FindIdBySyncGuid(con, tx, Strings.BbI(), Strings.mG(), syncGuid);
            if (!cloudInvoiceId.HasValue)
            {
                return;
            }

            // The linked register head id is read first, before anything is removed; it stays 0
            // when the scalar is null or DBNull, which later skips DeleteRegisterHead.
            long regHeadId = 0L;
            using (MySqlCommand cmd = new MySqlCommand(Strings.cDo(), con, tx))
            {
                cmd.Parameters.Add(CreateIdParameter(Strings.NL(), cloudInvoiceId.Value));
                object value = cmd.ExecuteScalar();
                if (value != null && value != DBNull.Value)
                {
                    regHeadId = Convert.ToInt64(value);
                }
            }

            // These two statements run only when the target has both tables; if either table is
            // absent, neither statement runs.
            if (MelroliaSchemaProbeCache.TableExists(_target, Strings.cDP()) && MelroliaSchemaProbeCache.TableExists(_target, Strings.Byo()))
            {
                ExecuteNonQuery(con, tx, Strings.cDp(), CreateIdParameter(Strings.NL(), cloudInvoiceId.Value));
                ExecuteNonQuery(con, tx, Strings.cDQ(), CreateIdParameter(Strings.NL(), cloudInvoiceId.Value));
            }

            // Child tables are cleared by the invoice id column from Strings.cDq();
            // DeleteFromTable silently skips any table the target lacks, so a partial target
            // schema does not stop the delete.
            DeleteFromTable(con, tx, Strings.bRt(), Strings.cDq(), CreateIdParameter(Strings.NL(), cloudInvoiceId.Value));
            DeleteFromTable(con, tx, Strings.cDR(), Strings.cDq(), CreateIdParameter(Strings.NL(), cloudInvoiceId.Value));
            DeleteFromTable(con, tx, Strings.cDr(), Strings.cDq(), CreateIdParameter(Strings.NL(), cloudInvoiceId.Value));
            DeleteFromTable(con, tx, Strings.cDS(), Strings.cDq(), CreateIdParameter(Strings.NL(), cloudInvoiceId.Value));
            DeleteFromTable(con, tx, Strings.cDs(), Strings.cDq(), CreateIdParameter(Strings.NL(), cloudInvoiceId.Value));
            DeleteFromTable(con, tx, Strings.bkj(), Strings.cDq(), CreateIdParameter(Strings.NL(), cloudInvoiceId.Value));
            DeleteFromTable(con, tx, Strings.NP(), Strings.cDq(), CreateIdParameter(Strings.NL(), cloudInvoiceId.Value));

            // The register head is handled after the child rows and before the final statement on
            // the invoice itself.
            if (regHeadId > 0L)
            {
                DeleteRegisterHead(con, tx, regHeadId);
            }

            // Runs last, once every dependent table above has been handled.
            ExecuteNonQuery(con, tx, Strings.cDT(), CreateIdParameter(Strings.NL(), cloudInvoiceId.Value));
        }

        /// <summary>
        /// Same pattern as DeleteInvoice, applied to the sales header: locate it by GUID, capture
        /// its register head id, clear two child tables, remove the register head, then run the
        /// final statement.
        /// </summary>
        private void DeleteSalesHeader(MySqlConnection con, MySqlTransaction tx, string syncGuid)
        {
            long? cloudShId = FindIdBySyncGuid(con, tx, Strings.bBp(), Strings.cbx(), syncGuid);
            if (!cloudShId.HasValue)
            {
                return;
            }

            long regHeadId = 0L;
            using (MySqlCommand cmd = new MySqlCommand(Strings.cDt(), con, tx))
            {
                cmd.Parameters.Add(CreateIdParameter(Strings.NL(), cloudShId.Value));
                object value = cmd.ExecuteScalar();
                if (value != null && value != DBNull.Value)
                {
                    regHeadId = Convert.ToInt64(value);
                }
            }

            DeleteFromTable(con, tx, Strings.bPo(), Strings.cDU(), CreateIdParameter(Strings.NL(), cloudShId.Value));
            DeleteFromTable(con, tx, Strings.cDu(), Strings.cDU(), CreateIdParameter(Strings.NL(), cloudShId.Value));

            if (regHeadId > 0L)
            {
                DeleteRegisterHead(con, tx, regHeadId);
            }

            ExecuteNonQuery(con, tx, Strings.cDV(), CreateIdParameter(Strings.NL(), cloudShId.Value));
        }

        /// <summary>
        /// Removes a target register head found by GUID, together with its dependent rows.
        /// </summary>
        private void DeleteRegister(MySqlConnection con, MySqlTransaction tx, string syncGuid)
        {
            long? cloudRegHeadId = FindIdBySyncGuid(con, tx, Strings.aEa(), Strings.aEb(), syncGuid);
            if (!cloudRegHeadId.HasValue)
            {
                return;
            }

            // A second reference value is read through Strings.cDv(); it stays 0 when absent,
            // which skips the transaction delete below.
            long regHeadRef = 0L;
            using (MySqlCommand cmd = new MySqlCommand(Strings.cDv(), con, tx))
            {
                cmd.Parameters.Add(CreateIdParameter(Strings.NL(), cloudRegHeadId.Value));
                object value = cmd.ExecuteScalar();
                if (value != null && value != DBNull.Value)
                {
                    regHeadRef = Convert.ToInt64(value);
                }
            }

            if (regHeadRef > 0L && MelroliaSchemaProbeCache.TableExists(_target, Strings.bkj()))
            {
                // The delete statement is chosen by whether the target table has the column from
                // Strings.cDW(); both variants take the reference under the parameter name from
                // Strings.cDx().
                string deleteTransSql = MelroliaSchemaProbeCache.ColumnExists(_target, Strings.bkj(), Strings.cDW()) ? Strings.cDX() : Strings.cDw();
                ExecuteNonQuery(con, tx, deleteTransSql, CreateIdParameter(Strings.cDx(), regHeadRef));
            }

            // Runs only when the target has the table from Strings.cDY(); the same table check
            // guards the equivalent step in DeleteRegisterHead.
            if (MelroliaSchemaProbeCache.TableExists(_target, Strings.cDY()))
            {
                ExecuteNonQuery(con, tx, Strings.cDy(), CreateIdParameter(Strings.NL(), cloudRegHeadId.Value));
            }

            // Body rows are removed before the final head statement runs.
            DeleteFromTable(con, tx, Strings.cDZ(), Strings.cDz(), CreateIdParameter(Strings.NL(), cloudRegHeadId.Value));
            ExecuteNonQuery(con, tx, Strings.cdA(), CreateIdParameter(Strings.NL(), cloudRegHeadId.Value));
        }

        /// <summary>
        /// Transfers are matched not by a stored GUID but by a movement reference embedded in the
        /// GUID text.
        /// </summary>
        private void DeleteTransfer(MySqlConnection con, MySqlTransaction tx, string syncGuid)
        {
            long movementRef;
            // The GUID must start with the Strings.cCP() prefix, in any case, and the characters
            // after the first three must parse as a positive integer. For example, if those
            // characters are "42", movementRef is 42; "0" or "-5" make the method return silently.
            if (!syncGuid.StartsWith(Strings.cCP(), StringComparison.OrdinalIgnoreCase)
                || !long.TryParse(syncGuid.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out movementRef)
                || movementRef <= 0L)
            {
                return;
            }

            // Without the target transfer table nothing can be found, so the method stops here.
            if (!MelroliaSchemaProbeCache.TableExists(_target, Strings.cCl()))
            {
                return;
            }

            long cloudTransferId;
            // The target transfer id is looked up by movementRef; no match returns before any
            // delete runs.
            using (MySqlCommand cmd = new MySqlCommand(Strings.cda(), con, tx))
            {
                cmd.Parameters.Add(CreateIdParameter(Strings.cDx(), movementRef));
                object value = cmd.ExecuteScalar();
                if (value == null || value == DBNull.Value)
                {
                    return;
                }
                cloudTransferId = Convert.ToInt64(value);
            }

            // Child rows are removed by transfer id first. DeleteRegisterHead then receives
            // movementRef itself, not a target id, and the statement on the transfer row runs
            // last.
            DeleteFromTable(con, tx, Strings.bkj(), Strings.cdB(), CreateIdParameter(Strings.NL(), cloudTransferId));
            DeleteFromTable(con, tx, Strings.cdb(), Strings.cdB(), CreateIdParameter(Strings.NL(), cloudTransferId));
            DeleteRegisterHead(con, tx, movementRef);
            ExecuteNonQuery(con, tx, Strings.cdC(), CreateIdParameter(Strings.NL(), cloudTransferId));
        }

        /// <summary>
        /// Shared by all four delete paths. A zero or negative reference means no register head is
        /// linked, so nothing runs.
        /// </summary>
        private void DeleteRegisterHead(MySqlConnection con, MySqlTransaction tx, long regHeadRef)
        {
            if (regHeadRef <= 0L)
            {
                return;
            }

            // The first statement depends on the target having the table from Strings.cDY(); the
            // other two always run, in this order, each bound to the parameter named by
            // Strings.cDx().
            if (MelroliaSchemaProbeCache.TableExists(_target, Strings.cDY()))
            {
                ExecuteNonQuery(con, tx, Strings.cdc(), CreateIdParameter(Strings.cDx(), regHeadRef));
            }
            ExecuteNonQuery(con, tx, Strings.cdD(), CreateIdParameter(Strings.cDx(), regHeadRef));
            ExecuteNonQuery(con, tx, Strings.cdd(), CreateIdParameter(Strings.cDx(), regHeadRef));
        }

        /// <summary>
        /// Deletes rows from a table that may be absent: when the target lacks the table the call
        /// does nothing. Table and column names are spliced into the SQL text between the two
        /// Strings fragments, and only the id travels as a parameter.
        /// </summary>
        private void DeleteFromTable(MySqlConnection con, MySqlTransaction tx, string table, string column, MySqlParameter parameter)
        {
            if (!MelroliaSchemaProbeCache.TableExists(_target, table))
            {
                return;
            }

            ExecuteNonQuery(con, tx, Strings.cdE() + table + Strings.cde() + column, parameter);
        }

        /// <summary>
        /// Runs parameterless SQL inside the given transaction; it is used for the statements that
        /// bracket RunEntitySync.
        /// </summary>
        private static void ExecuteStatement(MySqlConnection con, MySqlTransaction tx, string sql)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, con, tx))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A null parameter is allowed and means the SQL runs without parameters.
        /// </summary>
        private static void ExecuteNonQuery(MySqlConnection con, MySqlTransaction tx, string sql, MySqlParameter parameter)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, con, tx))
            {
                if (parameter != null)
                {
                    cmd.Parameters.Add(parameter);
                }
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Pushes one invoice. Every source read happens before the target transaction opens, so
        /// the transaction holds only writes and target lookups.
        /// </summary>
        private void PushInvoice(long localId, string syncGuid)
        {
            // A missing source invoice throws with localId in the message, and nothing is written.
            DataRow header = QueryRow(Strings.cdF(), new MySqlParameter(Strings.NL(), MySqlDbType.Int64) { Value = localId });
            if (header == null)
            {
                throw new InvalidOperationException(Strings.cdf() + localId.ToString() + Strings.eP());
            }

            long regHeadId = Convert.ToInt64(header[Strings.mg()]);
            DataTable details = Query(Strings.cdG(), CreateIdParameter(Strings.NL(), localId));
            // Each optional child table is read only if it exists on the source; a null DataTable
            // later counts as no rows in InsertRows.
            DataTable trans = QueryIfTableExists(Strings.bkj(), Strings.cdg(), CreateIdParameter(Strings.NL(), localId));
            DataTable batches = QueryIfTableExists(Strings.cDS(), Strings.cdH(), CreateIdParameter(Strings.NL(), localId));
            DataTable comps = QueryIfTableExists(Strings.cDr(), Strings.cdh(), CreateIdParameter(Strings.NL(), localId));
            DataTable measures = QueryIfTableExists(Strings.cDR(), Strings.cdI(), CreateIdParameter(Strings.NL(), localId));
            DataTable splits = QueryIfTableExists(Strings.bRt(), Strings.cdi(), CreateIdParameter(Strings.NL(), localId));
            DataTable instPlans = QueryIfTableExists(Strings.Byo(), Strings.cdJ(), CreateIdParameter(Strings.NL(), localId));
            DataTable instRows = null;
            // instRows are fetched only when plans exist and the source has the Strings.cDP()
            // table. The plan ids in column Strings.BZP() are formatted invariantly and joined
            // with Strings.ld() into the query text; for example, plans 7 and 9 contribute "7" and
            // "9" joined by that separator.
            if (instPlans != null && instPlans.Rows.Count > 0 && MelroliaSchemaProbeCache.TableExists(_source, Strings.cDP()))
            {
                string planIds = string.Join(Strings.ld(), instPlans.AsEnumerable()
                    .Select(row => Convert.ToInt64(row[Strings.BZP()]).ToString(CultureInfo.InvariantCulture)));
                instRows = Query(Strings.cdj() + planIds + Strings.cdK());
            }

            // The invoice's register data is loaded with no extra heads.
            RegisterPack regPack = LoadRegisterPack(regHeadId, null);

            _target.InTransaction((con, tx) =>
            {
                // Idempotency check: if an invoice with this GUID already exists on the target,
                // the whole push returns and the transaction writes nothing.
                if (FindIdBySyncGuid(con, tx, Strings.BbI(), Strings.mG(), syncGuid).HasValue)
                {
                    return;
                }

                // Starts from any invoice number override and falls back to an empty
                // case-insensitive dictionary, so the linked-invoice remap below can still be
                // added.
                Dictionary<string, object> headerOverrides = BuildInvoiceNumberOverrides(con, tx, header)
                    ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                // When the header points at another source invoice, that invoice's GUID is looked
                // up on the source and its target id replaces the local one. A blank GUID leaves
                // the local value as copied. A GUID with no target row throws SyncConfigException,
                // so the linked invoice has to be pushed first.
                if (header.Table.Columns.Contains(Strings.BxY()) && header[Strings.BxY()] != DBNull.Value)
                {
                    long linkedInvoiceId = Convert.ToInt64(header[Strings.BxY()]);
                    if (linkedInvoiceId > 0L)
                    {
                        object linkedGuidValue = _source.ExecuteScalar(Strings.LzW(), new MySqlParameter[] { CreateIdParameter(Strings.NL(), linkedInvoiceId) });
                        string linkedGuid = linkedGuidValue == null || linkedGuidValue == DBNull.Value ? null : Convert.ToString(linkedGuidValue);
                        if (!string.IsNullOrWhiteSpace(linkedGuid))
                        {
                            long? cloudLinkedId = FindIdBySyncGuid(con, tx, Strings.BbI(), Strings.mG(), linkedGuid);
                            if (cloudLinkedId.HasValue)
                            {
                                headerOverrides[Strings.BxY()] = cloudLinkedId.Value;
                            }
                            else
                            {
                                throw new SyncConfigException(Strings.Lzw());
                            }
                        }
                    }
                }

                // An empty override set is passed as null; either way InsertRow skips the id
                // column Strings.mG(), so the target assigns a new id.
                long cloudInvoiceId = InsertRow(con, tx, Strings.BbI(), header, Strings.mG(), headerOverrides.Count > 0 ? headerOverrides : null);
                // Detail rows are inserted with the new invoice id forced into Strings.mG(). The
                // SQL built around cloudInvoiceId lists their new ids, which are paired with the
                // source rows by position into detailMap.
                Dictionary<long, long> detailMap = InsertRowsWithIdMap(
                    con,
                    tx,
                    Strings.NP(),
                    details,
                    Strings.adF(),
                    new Dictionary<string, object> { { Strings.mG(), cloudInvoiceId } },
                    Strings.LzX() + cloudInvoiceId.ToString(CultureInfo.InvariantCulture) + Strings.Lzx());

                // Child rows get the new invoice id and have their detail references rewritten
                // through detailMap; a reference not found in the map keeps its source value.
                InsertRows(con, tx, Strings.bkj(), trans, Strings.bAb(), row =>
                {
                    Dictionary<string, object> overrides = new Dictionary<string, object> { { Strings.mG(), cloudInvoiceId } };
                    RemapId(row, Strings.cVi(), detailMap, overrides);
                    return overrides;
                });
                InsertRows(con, tx, Strings.cDS(), batches, Strings.LzY(), row =>
                {
                    Dictionary<string, object> overrides = new Dictionary<string, object> { { Strings.mG(), cloudInvoiceId } };
                    RemapId(row, Strings.adF(), detailMap, overrides);
                    RemapId(row, Strings.cVi(), detailMap, overrides);
                    return overrides;
                });
                InsertRows(con, tx, Strings.cDr(), comps, Strings.Lzy(), row =>
                {
                    Dictionary<string, object> overrides = new Dictionary<string, object> { { Strings.mG(), cloudInvoiceId } };
                    RemapId(row, Strings.adF(), detailMap, overrides);
                    RemapId(row, Strings.cVi(), detailMap, overrides);
                    return overrides;
                });
                // With a null id column nothing is skipped, so measure rows carry every column the
                // target also has, including any source id.
                InsertRows(con, tx, Strings.cDR(), measures, null, row =>
                {
                    Dictionary<string, object> overrides = new Dictionary<string, object> { { Strings.mG(), cloudInvoiceId } };
                    RemapId(row, Strings.adF(), detailMap, overrides);
                    return overrides;
                });
                // Split rows only need the invoice id replaced.
                InsertRows(con, tx, Strings.bRt(), splits, Strings.HOp(), row =>
                    new Dictionary<string, object> { { Strings.mG(), cloudInvoiceId } });

                // Plans are written only when the target also has the plan table. planMap then
                // rewrites the plan reference of each row in instRows, and those rows get no
                // invoice override.
                if (instPlans != null && instPlans.Rows.Count > 0 && MelroliaSchemaProbeCache.TableExists(_target, Strings.Byo()))
                {
                    Dictionary<long, long> planMap = InsertRowsWithIdMap(
                        con,
                        tx,
                        Strings.Byo(),
                        instPlans,
                        Strings.BZP(),
                        new Dictionary<string, object> { { Strings.mG(), cloudInvoiceId } },
                        Strings.LzZ() + cloudInvoiceId.ToString(CultureInfo.InvariantCulture) + Strings.Lzz());
                    if (instRows != null && instRows.Rows.Count > 0)
                    {
                        InsertRows(con, tx, Strings.cDP(), instRows, Strings.CYJ(), row =>
                        {
                            Dictionary<string, object> overrides = new Dictionary<string, object>();
                            RemapId(row, Strings.BZP(), planMap, overrides);
                            return overrides;
                        });
                    }
                }

                // The register pack is written last, inside the same transaction; heads already
                // present on the target by GUID are reused rather than inserted.
                InsertRegisterPack(con, tx, regPack);
            });
        }

        /// <summary>
        /// Makes a code unique on the target within a scope. It returns null, meaning keep the
        /// source code, when the row lacks either column, when the code is blank, or when the code
        /// is not already used in that scope.
        /// </summary>
        private Dictionary<string, object> BuildUniqueCodeOverrides(
            MySqlConnection con,
            MySqlTransaction tx,
            string table,
            string codeColumn,
            string scopeColumn,
            DataRow row,
            string syncGuid)
        {
            if (row == null || !row.Table.Columns.Contains(codeColumn) || !row.Table.Columns.Contains(scopeColumn))
            {
                return null;
            }

            string code = row[codeColumn] == DBNull.Value ? string.Empty : Convert.ToString(row[codeColumn]).Trim();
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            // A DBNull scope counts as 0.
            int scope = row[scopeColumn] == DBNull.Value ? 0 : Convert.ToInt32(row[scopeColumn]);
            string countSql = Strings.CZB() + table + Strings.cCs() + codeColumn + Strings.cdk() + scopeColumn + Strings.cdL();
            using (MySqlCommand cmd = new MySqlCommand(countSql, con, tx))
            {
                cmd.Parameters.Add(new MySqlParameter(Strings.cdl(), MySqlDbType.VarChar) { Value = code });
                cmd.Parameters.Add(new MySqlParameter(Strings.bAs(), MySqlDbType.Int32) { Value = scope });
                // A count of zero means the source code is free as it is, so no override is
                // needed.
                if (Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) == 0L)
                {
                    return null;
                }
            }

            // The suffix core is the first four characters of the GUID, after removing occurrences
            // of Strings.EmptyMarker(), upper-cased. A blank GUID, or one shorter than four
            // characters, uses Strings.cdM() instead.
            string suffixCore = !string.IsNullOrWhiteSpace(syncGuid) && syncGuid.Length >= 4
                ? syncGuid.Replace(Strings.EmptyMarker(), string.Empty).Substring(0, 4).ToUpperInvariant()
                : Strings.cdM();

            // Up to five candidates are tried. Attempt 0 appends the marker and the core; attempts
            // 1 to 4 also append the attempt number. For example, core "AB12" gives marker+"AB12",
            // then marker+"AB121", marker+"AB122", and so on. If all five are taken, null is
            // returned and the source code is kept.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                string suffix = attempt == 0
                    ? Strings.EmptyMarker() + suffixCore
                    : Strings.EmptyMarker() + suffixCore + attempt.ToString(CultureInfo.InvariantCulture);
                // Candidates are capped at 48 characters by shortening the code, never the suffix,
                // and at least one code character always remains. For example, a 46-character code
                // with a 5-character suffix keeps 43 code characters, and 43 + 5 = 48.
                string candidate = code.Length + suffix.Length > 48
                    ? code.Substring(0, Math.Max(1, 48 - suffix.Length)) + suffix
                    : code + suffix;
                using (MySqlCommand cmd = new MySqlCommand(countSql, con, tx))
                {
                    cmd.Parameters.Add(new MySqlParameter(Strings.cdl(), MySqlDbType.VarChar) { Value = candidate });
                    cmd.Parameters.Add(new MySqlParameter(Strings.bAs(), MySqlDbType.Int32) { Value = scope });
                    if (Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) == 0L)
                    {
                        // The override is keyed by the code column, in a case-insensitive
                        // dictionary like the others passed to InsertRow here.
                        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { codeColumn, candidate } };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the same clash test as BuildUniqueCodeOverrides, but for the invoice number column
        /// and using the fixed query from Strings.cdm(). It returns null when a column is missing,
        /// the number is blank, or nothing clashes.
        /// </summary>
        private Dictionary<string, object> BuildInvoiceNumberOverrides(MySqlConnection con, MySqlTransaction tx, DataRow header)
        {
            if (header == null || !header.Table.Columns.Contains(Strings.mi()) || !header.Table.Columns.Contains(Strings.mO()))
            {
                return null;
            }

            string invoiceNumber = header[Strings.mi()] == DBNull.Value ? string.Empty : Convert.ToString(header[Strings.mi()]).Trim();
            if (string.IsNullOrEmpty(invoiceNumber))
            {
                return null;
            }

            int scope = header[Strings.mO()] == DBNull.Value ? 0 : Convert.ToInt32(header[Strings.mO()]);
            using (MySqlCommand cmd = new MySqlCommand(Strings.cdm(), con, tx))
            {
                cmd.Parameters.Add(new MySqlParameter(Strings.cdl(), MySqlDbType.VarChar) { Value = invoiceNumber });
                cmd.Parameters.Add(new MySqlParameter(Strings.bAs(), MySqlDbType.Int32) { Value = scope });
                if (Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) == 0L)
                {
                    return null;
                }
            }

            // When no StationPrefix is set, the last six characters of StationID are used, or all
            // of it if shorter. For example, StationID "ST-0001234" (10 characters) gives
            // "001234". A null StationID falls back to Strings.cdN().
            string stationPrefix = (_cfg?.StationPrefix ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(stationPrefix))
            {
                string stationId = (_cfg?.StationID ?? Strings.cdN()).Trim();
                stationPrefix = stationId.Length > 6 ? stationId.Substring(stationId.Length - 6) : stationId;
            }

            // Only one attempt is made: the number gets the marker and the station prefix, then is
            // cut to 48 characters. Unlike the code helper, the result is not re-checked against
            // the target.
            string newNumber = invoiceNumber + Strings.EmptyMarker() + stationPrefix;
            if (newNumber.Length > 48)
            {
                newNumber = newNumber.Substring(0, 48);
            }

            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { Strings.mi(), newNumber } };
        }

        /// <summary>
        /// Pushes a sales header with its body, settlements and register data. Settled invoices
        /// must already exist on the target; this method never pushes them.
        /// </summary>
        private void PushSalesHeader(long localId, string syncGuid)
        {
            DataRow header = QueryRow(Strings.cdn(), new MySqlParameter(Strings.NL(), MySqlDbType.Int64) { Value = localId });
            if (header == null)
            {
                throw new InvalidOperationException(Strings.cdO() + localId.ToString() + Strings.eP());
            }

            // The main register head id comes from column Strings.cdo().
            long regHeadId = Convert.ToInt64(header[Strings.cdo()]);
            DataTable body = Query(Strings.cdP(), CreateIdParameter(Strings.NL(), localId));
            DataTable settlements = QueryIfTableExists(Strings.bPo(), Strings.cdp(), CreateIdParameter(Strings.NL(), localId));

            List<long> extraRegHeadIds = new List<long>();
            // Settlement rows may reference further register heads through Strings.cdQ(). The
            // distinct positive ones are loaded with the main head, so their target ids are known
            // when the settlements are written.
            if (settlements != null && settlements.Columns.Contains(Strings.cdQ()))
            {
                extraRegHeadIds = settlements.AsEnumerable()
                    .Where(row => row[Strings.cdQ()] != DBNull.Value && Convert.ToInt64(row[Strings.cdQ()]) > 0L)
                    .Select(row => Convert.ToInt64(row[Strings.cdQ()]))
                    .Distinct()
                    .ToList();
            }

            RegisterPack regPack = LoadRegisterPack(regHeadId, extraRegHeadIds);

            Dictionary<long, string> invoiceGuidByLocalId = new Dictionary<long, string>();
            if (settlements != null)
            {
                IEnumerable<long> settledInvoiceIds = settlements.AsEnumerable()
                    .Where(row => row[Strings.mG()] != DBNull.Value)
                    .Select(row => Convert.ToInt64(row[Strings.mG()]))
                    .Distinct();
                // Each settled invoice needs a non-blank GUID on the source; the first one without
                // a GUID throws SyncConfigException before the target is touched.
                foreach (long invoiceLocalId in settledInvoiceIds)
                {
                    object guidValue = _source.ExecuteScalar(Strings.cdq(), new MySqlParameter[] { new MySqlParameter(Strings.NL(), MySqlDbType.Int64) { Value = invoiceLocalId } });
                    string invoiceGuid = guidValue == null || guidValue == DBNull.Value ? null : Convert.ToString(guidValue);
                    if (string.IsNullOrWhiteSpace(invoiceGuid))
                    {
                        throw new SyncConfigException(Strings.cdR() + invoiceLocalId.ToString() + Strings.cdr());
                    }
                    invoiceGuidByLocalId[invoiceLocalId] = invoiceGuid;
                }
            }

            // Source invoice headers are cached for the payment state update at the end; an
            // invoice whose header query returns no row simply gets no update.
            Dictionary<long, DataRow> settledInvoiceHeaders = new Dictionary<long, DataRow>();
            foreach (long invoiceLocalId in invoiceGuidByLocalId.Keys)
            {
                DataRow invoiceHeader = QueryRow(Strings.cdF(), new MySqlParameter(Strings.NL(), MySqlDbType.Int64) { Value = invoiceLocalId });
                if (invoiceHeader != null)
                {
                    settledInvoiceHeaders[invoiceLocalId] = invoiceHeader;
                }
            }

            _target.InTransaction((con, tx) =>
            {
                // Idempotency check by GUID on the sales header table; an existing copy ends the
                // push with no writes.
                if (FindIdBySyncGuid(con, tx, Strings.bBp(), Strings.cbx(), syncGuid).HasValue)
                {
                    return;
                }

                Dictionary<long, long> cloudInvoiceIdByLocal = new Dictionary<long, long>();
                // Each settled invoice's GUID must resolve to a target id; otherwise
                // SyncConfigException is thrown before the sales header is inserted.
                foreach (KeyValuePair<long, string> pair in invoiceGuidByLocalId)
                {
                    long? cloudInvoiceId = FindIdBySyncGuid(con, tx, Strings.BbI(), Strings.mG(), pair.Value);
                    if (!cloudInvoiceId.HasValue)
                    {
                        throw new SyncConfigException(string.Concat(Strings.lAA(), pair.Value, Strings.eP()));
                    }
                    cloudInvoiceIdByLocal[pair.Key] = cloudInvoiceId.Value;
                }

                // The header code in Strings.wu() is made unique within the Strings.wS() scope,
                // using the sales header's GUID for the suffix.
                Dictionary<string, object> headerOverrides = BuildUniqueCodeOverrides(con, tx, Strings.bBp(), Strings.wu(), Strings.wS(), header, syncGuid);
                long cloudShId = InsertRow(con, tx, Strings.bBp(), header, Strings.cbx(), headerOverrides);
                InsertRows(con, tx, Strings.cDu(), body, Strings.LCp(), row =>
                    new Dictionary<string, object> { { Strings.cbx(), cloudShId } });

                // The register pack is inserted after the header and body but before the
                // settlements, because the settlements need regMap.
                Dictionary<long, long> regMap = InsertRegisterPack(con, tx, regPack);

                // Each settlement gets the new header id and the target id of its invoice. When
                // its referenced register head was mapped, it also gets that head's target id; an
                // unmapped reference keeps its source value.
                InsertRows(con, tx, Strings.bPo(), settlements, Strings.lAa(), row =>
                {
                    Dictionary<string, object> overrides = new Dictionary<string, object> { { Strings.cbx(), cloudShId } };
                    long invoiceLocalId = Convert.ToInt64(row[Strings.mG()]);
                    overrides[Strings.mG()] = cloudInvoiceIdByLocal[invoiceLocalId];
                    if (row.Table.Columns.Contains(Strings.cdQ()) && row[Strings.cdQ()] != DBNull.Value)
                    {
                        long regRef = Convert.ToInt64(row[Strings.cdQ()]);
                        long cloudRegRef;
                        if (regRef > 0L && regMap.TryGetValue(regRef, out cloudRegRef))
                        {
                            overrides[Strings.cdQ()] = cloudRegRef;
                        }
                    }
                    return overrides;
                });

                // Finally, the payment state columns of each settled invoice are copied onto its
                // target row.
                foreach (KeyValuePair<long, DataRow> pair in settledInvoiceHeaders)
                {
                    UpdateInvoicePaymentState(con, tx, cloudInvoiceIdByLocal[pair.Key], pair.Value);
                }
            });
        }

        /// <summary>
        /// Pushes a register head by local id, plus its opening transactions and any linked stock
        /// count. There is no up-front existence check; InsertRegisterPack reuses a head already on
        /// the target by GUID.
        /// </summary>
        private void PushRegister(long localId, string syncGuid)
        {
            RegisterPack pack = new RegisterPack();
            // The pack is loaded directly with Strings.cdS(), not through LoadRegisterPack; if no
            // rows come back, the method throws with localId.
            LoadRegisterHeads(pack, Strings.cdS(), new MySqlParameter(Strings.NL(), MySqlDbType.Int64) { Value = localId });
            if (pack.Headers.Count == 0)
            {
                throw new InvalidOperationException(Strings.cds() + localId.ToString() + Strings.eP());
            }

            DataRow firstHead = pack.Headers[0];
            // The reference from Strings.aEB() on the first head drives the opening-transaction
            // query; it is 0 when missing, which skips that query.
            long regHeadRef = firstHead.Table.Columns.Contains(Strings.aEB()) && firstHead[Strings.aEB()] != DBNull.Value
                ? Convert.ToInt64(firstHead[Strings.aEB()])
                : 0L;

            DataTable openingTrans = null;
            if (regHeadRef > 0L && MelroliaSchemaProbeCache.TableExists(_source, Strings.bkj()))
            {
                // The query text depends on whether the source table has the Strings.cDW() column;
                // the target check later makes the same choice on its own schema.
                string openingSql = MelroliaSchemaProbeCache.ColumnExists(_source, Strings.bkj(), Strings.cDW()) ? Strings.cdt() : Strings.cdT();
                openingTrans = Query(openingSql, CreateIdParameter(Strings.cDx(), regHeadRef));
            }

            DataRow stockCountHeader = null;
            DataTable stockCountLines = null;
            DataTable stockCountTrans = null;
            // A stock count is looked for only when the source has its table; its lines and
            // transactions are then read by the count id from Strings.cdu().
            if (MelroliaSchemaProbeCache.TableExists(_source, Strings.CMX()))
            {
                stockCountHeader = QueryRow(Strings.cdU(), CreateIdParameter(Strings.NL(), localId));
                if (stockCountHeader != null)
                {
                    long countId = Convert.ToInt64(stockCountHeader[Strings.cdu()]);
                    stockCountLines = QueryIfTableExists(Strings.cdV(), Strings.cdv(), CreateIdParameter(Strings.cdW(), countId));
                    stockCountTrans = QueryIfTableExists(Strings.bkj(), Strings.cdw(), CreateIdParameter(Strings.cdW(), countId));
                }
            }

            _target.InTransaction((con, tx) =>
            {
                Dictionary<long, long> regMap = InsertRegisterPack(con, tx, pack);

                // Opening transactions are copied only when the target has none yet for
                // regHeadRef, counted with the query that matches the target's schema. The rows
                // are copied with only the id column skipped and no overrides.
                if (openingTrans != null && openingTrans.Rows.Count > 0 && MelroliaSchemaProbeCache.TableExists(_target, Strings.bkj()))
                {
                    string existingSql = MelroliaSchemaProbeCache.ColumnExists(_target, Strings.bkj(), Strings.cDW()) ? Strings.lAb() : Strings.lAB();
                    using (MySqlCommand cmd = new MySqlCommand(existingSql, con, tx))
                    {
                        cmd.Parameters.Add(CreateIdParameter(Strings.cDx(), regHeadRef));
                        if (Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) == 0L)
                        {
                            InsertRows(con, tx, Strings.bkj(), openingTrans, Strings.bAb(), null);
                        }
                    }
                }

                // The stock count is matched on the target by its GUID, taken from column
                // Strings.fFX().
                if (stockCountHeader != null && MelroliaSchemaProbeCache.TableExists(_target, Strings.CMX()))
                {
                    string countGuid = Convert.ToString(stockCountHeader[Strings.fFX()]);
                    long? cloudCountId = null;
                    using (MySqlCommand cmd = new MySqlCommand(Strings.lAC(), con, tx))
                    {
                        cmd.Parameters.Add(new MySqlParameter(Strings.cdl(), MySqlDbType.VarChar) { Value = countGuid });
                        object value = cmd.ExecuteScalar();
                        if (value != null && value != DBNull.Value)
                        {
                            cloudCountId = Convert.ToInt64(value);
                        }
                    }

                    long? cloudFirstRegId = null;
                    // Both register references on the count are mapped through regMap; one whose
                    // local id was not in this pack stays null.
                    if (stockCountHeader.Table.Columns.Contains(Strings.LxM()) && stockCountHeader[Strings.LxM()] != DBNull.Value)
                    {
                        long localRegId = Convert.ToInt64(stockCountHeader[Strings.LxM()]);
                        long mappedId;
                        if (regMap.TryGetValue(localRegId, out mappedId))
                        {
                            cloudFirstRegId = mappedId;
                        }
                    }

                    long? cloudSecondRegId = null;
                    if (stockCountHeader.Table.Columns.Contains(Strings.Lxm()) && stockCountHeader[Strings.Lxm()] != DBNull.Value)
                    {
                        long localRegId = Convert.ToInt64(stockCountHeader[Strings.Lxm()]);
                        long mappedId;
                        if (regMap.TryGetValue(localRegId, out mappedId))
                        {
                            cloudSecondRegId = mappedId;
                        }
                    }

                    // With no target count yet, the header is inserted with both references
                    // replaced (DBNull when unmapped), then lines and transactions pointing at the
                    // new count id. The return ends the transaction body.
                    if (!cloudCountId.HasValue)
                    {
                        Dictionary<string, object> headerOverrides = new Dictionary<string, object>
                        {
                            { Strings.LxM(), cloudFirstRegId.HasValue ? (object)cloudFirstRegId.Value : DBNull.Value },
                            { Strings.Lxm(), cloudSecondRegId.HasValue ? (object)cloudSecondRegId.Value : DBNull.Value }
                        };
                        long newCountId = InsertRow(con, tx, Strings.CMX(), stockCountHeader, Strings.cdu(), headerOverrides);
                        InsertRows(con, tx, Strings.cdV(), stockCountLines, Strings.cfF(), row =>
                            new Dictionary<string, object> { { Strings.cdu(), newCountId } });
                        InsertRows(con, tx, Strings.bkj(), stockCountTrans, Strings.bAb(), row =>
                            new Dictionary<string, object> { { Strings.cVI(), newCountId } });
                        return;
                    }

                    // An existing count only has each mapped register reference updated; a null
                    // one leaves that column as it is.
                    if (cloudFirstRegId.HasValue)
                    {
                        using (MySqlCommand cmd = new MySqlCommand(Strings.lAc(), con, tx))
                        {
                            cmd.Parameters.Add(CreateIdParameter(Strings.cDA(), cloudFirstRegId.Value));
                            cmd.Parameters.Add(CreateIdParameter(Strings.cdW(), cloudCountId.Value));
                            cmd.ExecuteNonQuery();
                        }
                    }

                    if (cloudSecondRegId.HasValue)
                    {
                        using (MySqlCommand cmd = new MySqlCommand(Strings.lAD(), con, tx))
                        {
                            cmd.Parameters.Add(CreateIdParameter(Strings.gdS(), cloudSecondRegId.Value));
                            cmd.Parameters.Add(CreateIdParameter(Strings.cdW(), cloudCountId.Value));
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Pushes a stock transfer together with its lines, transactions and register heads.
        /// </summary>
        private void PushTransfer(long localId, string syncGuid)
        {
            DataRow header = QueryRow(Strings.cdX(), CreateIdParameter(Strings.NL(), localId));
            long movementRefFromGuid;
            // When no header matches localId, the movement reference parsed from the GUID (same
            // rule as in DeleteTransfer) is tried as a second lookup; if both lookups fail, the
            // method throws.
            if (header == null
                && !string.IsNullOrWhiteSpace(syncGuid)
                && syncGuid.StartsWith(Strings.cCP(), StringComparison.OrdinalIgnoreCase)
                && long.TryParse(syncGuid.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out movementRefFromGuid)
                && movementRefFromGuid > 0L)
            {
                header = QueryRow(Strings.cdx(), CreateIdParameter(Strings.cdY(), movementRefFromGuid));
            }

            if (header == null)
            {
                throw new InvalidOperationException(Strings.cdy() + localId.ToString() + Strings.eP());
            }

            // transferId and movementRef come from whichever source header was found, which may
            // not match localId when the fallback lookup was used.
            long transferId = Convert.ToInt64(header[Strings.cdZ()]);
            long movementRef = Convert.ToInt64(header[Strings.cCN()]);
            DataTable lines = QueryIfTableExists(Strings.cdb(), Strings.cdz(), CreateIdParameter(Strings.NL(), transferId));
            // Transactions are read by both the transfer id and the movement reference.
            DataTable trans = QueryIfTableExists(Strings.bkj(), Strings.cEA(), CreateIdParameter(Strings.NL(), transferId), CreateIdParameter(Strings.cdY(), movementRef));

            List<long> extraRegHeadIds = new List<long>();
            // A positive register head id on the header is loaded as an extra head, besides those
            // found by movementRef.
            if (header.Table.Columns.Contains(Strings.aEb()) && header[Strings.aEb()] != DBNull.Value)
            {
                long regHeadId = Convert.ToInt64(header[Strings.aEb()]);
                if (regHeadId > 0L)
                {
                    extraRegHeadIds.Add(regHeadId);
                }
            }

            RegisterPack regPack = LoadRegisterPack(movementRef, extraRegHeadIds);

            _target.InTransaction((con, tx) =>
            {
                // Idempotency is checked by movementRef, not by GUID: an existing target transfer
                // with that reference ends the push.
                using (MySqlCommand cmd = new MySqlCommand(Strings.lAd(), con, tx))
                {
                    cmd.Parameters.Add(CreateIdParameter(Strings.cdY(), movementRef));
                    object existing = cmd.ExecuteScalar();
                    if (existing != null && existing != DBNull.Value)
                    {
                        return;
                    }
                }

                Dictionary<long, long> regMap = InsertRegisterPack(con, tx, regPack);
                Dictionary<string, object> headerOverrides = new Dictionary<string, object>();
                // If the header has a register head column, it gets the target id when mapped and
                // DBNull otherwise, so a source id never reaches the target.
                if (header.Table.Columns.Contains(Strings.aEb()) && header[Strings.aEb()] != DBNull.Value)
                {
                    long regHeadId = Convert.ToInt64(header[Strings.aEb()]);
                    long cloudRegHeadId;
                    if (regHeadId > 0L && regMap.TryGetValue(regHeadId, out cloudRegHeadId))
                    {
                        headerOverrides[Strings.aEb()] = cloudRegHeadId;
                    }
                    else
                    {
                        headerOverrides[Strings.aEb()] = DBNull.Value;
                    }
                }

                // Lines and transactions take the new transfer id in column Strings.cdZ().
                long cloudTransferId = InsertRow(con, tx, Strings.cCl(), header, Strings.cdZ(), headerOverrides);
                InsertRows(con, tx, Strings.cdb(), lines, Strings.cfF(), row =>
                    new Dictionary<string, object> { { Strings.cdZ(), cloudTransferId } });
                InsertRows(con, tx, Strings.bkj(), trans, Strings.bAb(), row =>
                    new Dictionary<string, object> { { Strings.cdZ(), cloudTransferId } });
            });
        }

        /// <summary>
        /// Collects the register heads for a document: first those the Strings.cEa() query returns
        /// for regHeadId, then each extra id not among them, loaded one by one with Strings.cdS().
        /// </summary>
        private RegisterPack LoadRegisterPack(long regHeadId, List<long> extraRegHeadIds)
        {
            RegisterPack pack = new RegisterPack();
            LoadRegisterHeads(pack, Strings.cEa(), new MySqlParameter(Strings.cEB(), MySqlDbType.Int64) { Value = regHeadId });
            if (extraRegHeadIds != null)
            {
                // The seen set holds only ids from the first query; a null extra list loads
                // nothing more.
                HashSet<long> seen = new HashSet<long>(pack.Headers.Select(row => Convert.ToInt64(row[Strings.aEb()])));
                foreach (long extraId in extraRegHeadIds.Where(id => !seen.Contains(id)))
                {
                    LoadRegisterHeads(pack, Strings.cdS(), new MySqlParameter(Strings.NL(), MySqlDbType.Int64) { Value = extraId });
                }
            }
            return pack;
        }

        /// <summary>
        /// Adds every row the query returns to the pack, with its body stored under the head id.
        /// Cash flow rows are fetched only when the source has the Strings.cDY() table and the body
        /// is not empty; body ids from Strings.cED() are joined with Strings.ld() into the query
        /// text.
        /// </summary>
        private void LoadRegisterHeads(RegisterPack pack, string sql, MySqlParameter parameter)
        {
            DataTable heads = Query(sql, parameter);
            bool hasCashFlow = MelroliaSchemaProbeCache.TableExists(_source, Strings.cDY());
            foreach (DataRow head in heads.Rows)
            {
                long headId = Convert.ToInt64(head[Strings.aEb()]);
                pack.Headers.Add(head);
                DataTable body = Query(Strings.cEb(), CreateIdParameter(Strings.NL(), headId));
                pack.BodyByHead[headId] = body;
                if (hasCashFlow && body.Rows.Count > 0)
                {
                    string bodyIds = string.Join(Strings.ld(), body.AsEnumerable()
                        .Select(row => Convert.ToInt64(row[Strings.cED()]).ToString(CultureInfo.InvariantCulture)));
                    pack.CashFlowByHead[headId] = Query(Strings.cEC() + bodyIds + Strings.cEc());
                }
            }
        }

        /// <summary>
        /// Writes a pack and returns a map from source head id to target head id, including heads
        /// that already existed on the target. A null or empty pack returns an empty map.
        /// </summary>
        private Dictionary<long, long> InsertRegisterPack(MySqlConnection con, MySqlTransaction tx, RegisterPack pack)
        {
            Dictionary<long, long> cloudIdByLocal = new Dictionary<long, long>();
            if (pack == null || pack.Headers.Count == 0)
            {
                return cloudIdByLocal;
            }

            foreach (DataRow head in pack.Headers)
            {
                long headId = Convert.ToInt64(head[Strings.aEb()]);
                string headGuid = head.Table.Columns.Contains(Strings.cCU()) && head[Strings.cCU()] != DBNull.Value
                    ? Convert.ToString(head[Strings.cCU()])
                    : null;
                // A head whose GUID is already on the target is reused as it is: its body and cash
                // flow are not written again, and its date and balance checks are skipped.
                if (!string.IsNullOrWhiteSpace(headGuid))
                {
                    long? existingId = FindIdBySyncGuid(con, tx, Strings.aEa(), Strings.aEb(), headGuid);
                    if (existingId.HasValue)
                    {
                        cloudIdByLocal[headId] = existingId.Value;
                        continue;
                    }
                }

                // Each new head must pass the closed-period and lock checks, then the balance and
                // account checks, before anything is inserted for it; a failure throws.
                EnsureDateOpen(con, tx, head);
                DataTable body;
                if (!pack.BodyByHead.TryGetValue(headId, out body))
                {
                    body = null;
                }
                ValidateRegisterBody(con, tx, head, body);

                // The head code in Strings.WY() is made unique within the Strings.bFt() scope
                // using the head's own GUID; when that GUID is null, the Strings.cdM() fallback
                // core is used.
                Dictionary<string, object> headOverrides = BuildUniqueCodeOverrides(con, tx, Strings.aEa(), Strings.WY(), Strings.bFt(), head, headGuid);
                long cloudRegHeadId = InsertRow(con, tx, Strings.aEa(), head, Strings.aEb(), headOverrides);
                cloudIdByLocal[headId] = cloudRegHeadId;

                // Body ids are mapped so that cash flow rows can be repointed; the new head id is
                // forced into Strings.aEb().
                Dictionary<long, long> regIdMap = InsertRowsWithIdMap(
                    con,
                    tx,
                    Strings.cDZ(),
                    body,
                    Strings.cED(),
                    new Dictionary<string, object> { { Strings.aEb(), cloudRegHeadId } },
                    Strings.cEd() + cloudRegHeadId.ToString(CultureInfo.InvariantCulture) + Strings.cEE());

                DataTable cashFlow;
                if (pack.CashFlowByHead.TryGetValue(headId, out cashFlow))
                {
                    // Cash flow rows get their body reference through regIdMap and, where they
                    // have the column, the new head id.
                    InsertRows(con, tx, Strings.cDY(), cashFlow, null, row =>
                    {
                        Dictionary<string, object> overrides = new Dictionary<string, object>();
                        RemapId(row, Strings.cED(), regIdMap, overrides);
                        if (row.Table.Columns.Contains(Strings.aEb()))
                        {
                            overrides[Strings.aEb()] = cloudRegHeadId;
                        }
                        return overrides;
                    });
                }
            }

            return cloudIdByLocal;
        }

        /// <summary>
        /// Rejects a head whose date falls in a closed period. A head without the date column, or
        /// with a DBNull date, passes unchecked.
        /// </summary>
        private static void EnsureDateOpen(MySqlConnection con, MySqlTransaction tx, DataRow head)
        {
            if (head == null || !head.Table.Columns.Contains(Strings.bBg()) || head[Strings.bBg()] == DBNull.Value)
            {
                return;
            }

            // Only the calendar date is compared; the time of day is dropped.
            DateTime documentDate = Convert.ToDateTime(head[Strings.bBg()], CultureInfo.InvariantCulture).Date;
            using (MySqlCommand cmd = new MySqlCommand(Strings.cEe(), con, tx))
            {
                cmd.Parameters.Add(new MySqlParameter(Strings.bct(), MySqlDbType.Date) { Value = documentDate });
                object closedBy = cmd.ExecuteScalar();
                // Any non-null result means the date is closed; the exception names the date,
                // formatted with Strings.hy(), and the returned value.
                if (closedBy != null && closedBy != DBNull.Value)
                {
                    throw new InvalidOperationException(
                        Strings.cEF()
                        + documentDate.ToString(Strings.hy(), CultureInfo.InvariantCulture)
                        + Strings.cEf()
                        + Convert.ToString(closedBy, CultureInfo.InvariantCulture)
                        + Strings.cEG());
                }
            }

            // A second check then runs through MelroliaPostingLockService, using the same
            // transaction.
            MelroliaPostingLockService.EnsureDateNotLocked(documentDate, tx);
        }

        /// <summary>
        /// Checks a register body before it is inserted: debits must balance credits, and the
        /// account check query must return no rows. A null or empty body, or one lacking any of the
        /// three columns, is not checked.
        /// </summary>
        private static void ValidateRegisterBody(MySqlConnection con, MySqlTransaction tx, DataRow head, DataTable body)
        {
            if (body == null || body.Rows.Count == 0
                || !body.Columns.Contains(Strings.BFe())
                || !body.Columns.Contains(Strings.WX())
                || !body.Columns.Contains(Strings.Ww()))
            {
                return;
            }

            decimal debitTotal = 0m;
            decimal creditTotal = 0m;
            HashSet<long> accountIds = new HashSet<long>();
            foreach (DataRow row in body.Rows)
            {
                if (row[Strings.WX()] != DBNull.Value)
                {
                    debitTotal += Convert.ToDecimal(row[Strings.WX()], CultureInfo.InvariantCulture);
                }
                if (row[Strings.Ww()] != DBNull.Value)
                {
                    creditTotal += Convert.ToDecimal(row[Strings.Ww()], CultureInfo.InvariantCulture);
                }
                if (row[Strings.BFe()] != DBNull.Value)
                {
                    accountIds.Add(Convert.ToInt64(row[Strings.BFe()], CultureInfo.InvariantCulture));
                }
            }

            // DBNull amounts are skipped. The difference is rounded to 7 places and compared with
            // a tolerance of 0.0005. For example, debits 100.0004 against credits 100 pass
            // (difference 0.0004), while debits 100.001 against credits 100 throw (difference
            // 0.001).
            decimal difference = Math.Round(debitTotal - creditTotal, 7, MidpointRounding.AwayFromZero);
            if (Math.Abs(difference) > 0.0005m)
            {
                throw new SyncStateException(
                    Strings.cEg() + DescribeRegisterHead(head)
                    + Strings.cEH() + debitTotal.ToString(Strings.XS(), CultureInfo.InvariantCulture)
                    + Strings.cEh() + creditTotal.ToString(Strings.XS(), CultureInfo.InvariantCulture)
                    + Strings.cEI() + Math.Abs(difference).ToString(Strings.lJ(), CultureInfo.InvariantCulture)
                    + Strings.cEi());
            }

            // With no account ids, the account lookup is skipped.
            if (accountIds.Count == 0)
            {
                return;
            }

            // One Int64 parameter is created per distinct account id, named Strings.bEn() plus an
            // index from 0; for example, three accounts give suffixes 0, 1 and 2. The names are
            // joined into the query text while the values stay parameters.
            List<string> parameterNames = new List<string>();
            List<MySqlParameter> parameters = new List<MySqlParameter>();
            int index = 0;
            foreach (long accountId in accountIds)
            {
                string parameterName = Strings.bEn() + index.ToString(CultureInfo.InvariantCulture);
                parameterNames.Add(parameterName);
                parameters.Add(new MySqlParameter(parameterName, MySqlDbType.Int64) { Value = accountId });
                index++;
            }

            using (MySqlCommand cmd = new MySqlCommand(Strings.cEJ() + string.Join(Strings.ld(), parameterNames) + Strings.cEj(), con, tx))
            {
                cmd.Parameters.AddRange(parameters.ToArray());
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    // Only the first returned row is reported; two of its columns go into the
                    // SyncStateException message.
                    if (reader.Read())
                    {
                        throw new SyncStateException(
                            Strings.cEg() + DescribeRegisterHead(head)
                            + Strings.cEK() + Convert.ToString(reader[Strings.z()], CultureInfo.InvariantCulture)
                            + Strings.PayTypeSeparator() + Convert.ToString(reader[Strings.aa()], CultureInfo.InvariantCulture)
                            + Strings.cEk());
                    }
                }
            }
        }

        /// <summary>
        /// Builds a label for error messages from up to three labelled parts (number, reference and
        /// date), each included only when its column is present and not DBNull. It returns an empty
        /// string when none is present or when head is null.
        /// </summary>
        private static string DescribeRegisterHead(DataRow head)
        {
            if (head == null)
            {
                return string.Empty;
            }

            string number = head.Table.Columns.Contains(Strings.WY()) && head[Strings.WY()] != DBNull.Value
                ? Convert.ToString(head[Strings.WY()], CultureInfo.InvariantCulture)
                : string.Empty;
            string reference = head.Table.Columns.Contains(Strings.aEB()) && head[Strings.aEB()] != DBNull.Value
                ? Convert.ToString(head[Strings.aEB()], CultureInfo.InvariantCulture)
                : string.Empty;
            string date = head.Table.Columns.Contains(Strings.bBg()) && head[Strings.bBg()] != DBNull.Value
                ? Convert.ToDateTime(head[Strings.bBg()], CultureInfo.InvariantCulture).ToString(Strings.hy(), CultureInfo.InvariantCulture)
                : string.Empty;

            List<string> parts = new List<string>();
            if (number.Length > 0)
            {
                parts.Add(Strings.BzQ() + number);
            }
            if (reference.Length > 0)
            {
                parts.Add(Strings.cEL() + reference);
            }
            if (date.Length > 0)
            {
                parts.Add(Strings.cEl() + date);
            }

            // The parts are joined by Strings.Lh() and wrapped by Strings.lf() and Strings.EU().
            if (parts.Count != 0)
            {
                return Strings.lf() + string.Join(Strings.Lh(), parts) + Strings.EU();
            }
            return string.Empty;
        }

        /// <summary>
        /// Copies the payment state columns from a source invoice header to its target row. A
        /// column is sent only when both the source table and the target table have it; with no
        /// column in common, no statement runs.
        /// </summary>
        private void UpdateInvoicePaymentState(MySqlConnection con, MySqlTransaction tx, long cloudInvoiceId, DataRow sourceHeader)
        {
            HashSet<string> targetColumns = MelroliaSchemaProbeCache.GetTableColumns(_target, Strings.BbI());
            List<string> assignments = new List<string>();
            List<MySqlParameter> parameters = new List<MySqlParameter>();
            foreach (string column in InvoicePaymentStateColumns)
            {
                if (sourceHeader.Table.Columns.Contains(column) && targetColumns.Contains(column))
                {
                    string parameterName = Strings.cEM() + column;
                    assignments.Add(Strings.BhO() + column + Strings.cEm() + parameterName);
                    // Each parameter is named Strings.cEM() plus its column name, so the names
                    // stay distinct; the invoice id goes under Strings.cEN().
                    parameters.Add(new MySqlParameter(parameterName, sourceHeader[column] ?? DBNull.Value));
                }
            }

            if (assignments.Count == 0)
            {
                return;
            }

            parameters.Add(new MySqlParameter(Strings.cEN(), MySqlDbType.Int64) { Value = cloudInvoiceId });
            using (MySqlCommand cmd = new MySqlCommand(Strings.cEn() + string.Join(Strings.jw(), assignments) + Strings.cEO(), con, tx))
            {
                cmd.Parameters.AddRange(parameters.ToArray());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds the lookup from idColumn and table, binds the GUID as a VarChar parameter, and
        /// returns the scalar as a long, or null when it is null or DBNull. If several rows match,
        /// ExecuteScalar yields the first column of the first row.
        /// </summary>
        private long? FindIdBySyncGuid(MySqlConnection con, MySqlTransaction tx, string table, string idColumn, string syncGuid)
        {
            using (MySqlCommand cmd = new MySqlCommand(Strings.cCr() + idColumn + Strings.cEo() + table + Strings.cEP(), con, tx))
            {
                cmd.Parameters.Add(new MySqlParameter(Strings.cCu(), MySqlDbType.VarChar) { Value = syncGuid });
                object value = cmd.ExecuteScalar();
                if (value != null && value != DBNull.Value)
                {
                    return Convert.ToInt64(value);
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the source row's columns that the target table also has, minus the id column
        /// (compared case-insensitively), in source order. It throws when nothing is left, since no
        /// insert can be built without columns.
        /// </summary>
        private List<string> GetInsertColumns(DataRow row, string table, string skipColumn)
        {
            HashSet<string> targetColumns = MelroliaSchemaProbeCache.GetTableColumns(_target, table);
            List<string> columns = new List<string>();
            foreach (DataColumn column in row.Table.Columns)
            {
                if (skipColumn != null && string.Equals(column.ColumnName, skipColumn, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (targetColumns.Contains(column.ColumnName))
                {
                    columns.Add(column.ColumnName);
                }
            }

            if (columns.Count == 0)
            {
                throw new InvalidOperationException(Strings.cEp() + table + Strings.cEQ());
            }
            return columns;
        }

        /// <summary>
        /// Value precedence: an override always wins, and a null override becomes DBNull. Next, the
        /// Strings.cCW() column takes _cfg.StationID when its source value is null or DBNull.
        /// Otherwise the source value is used.
        /// </summary>
        private object GetColumnValue(DataRow row, string column, IReadOnlyDictionary<string, object> overrides)
        {
            object overrideValue;
            if (overrides != null && overrides.TryGetValue(column, out overrideValue))
            {
                return overrideValue ?? DBNull.Value;
            }

            if (string.Equals(column, Strings.cCW(), StringComparison.OrdinalIgnoreCase))
            {
                object existing = row[column];
                if (existing != null && existing != DBNull.Value)
                {
                    return existing;
                }
                return _cfg.StationID;
            }

            return row[column] ?? DBNull.Value;
        }

        /// <summary>
        /// Inserts one row and returns the statement's scalar result as its new id, or 0 when that
        /// result is null or DBNull. Each column name is wrapped in Strings.BhO() on both sides,
        /// and each value is bound as a parameter named Strings.cES() plus the column.
        /// </summary>
        private long InsertRow(MySqlConnection con, MySqlTransaction tx, string table, DataRow row, string idColumn, IReadOnlyDictionary<string, object> overrides)
        {
            List<string> columns = GetInsertColumns(row, table, idColumn);
            StringBuilder sql = new StringBuilder();
            sql.Append(Strings.cEq()).Append(table).Append(Strings.cER())
                .Append(string.Join(Strings.jw(), columns.Select(column => Strings.BhO() + column + Strings.BhO())))
                .Append(Strings.awB())
                .Append(string.Join(Strings.jw(), columns.Select(column => Strings.cES() + column)))
                .Append(Strings.cEr());

            using (MySqlCommand cmd = new MySqlCommand(sql.ToString(), con, tx))
            {
                foreach (string column in columns)
                {
                    cmd.Parameters.Add(new MySqlParameter(Strings.cES() + column, GetColumnValue(row, column, overrides)));
                }
                object newId = cmd.ExecuteScalar();
                return newId == null || newId == DBNull.Value ? 0L : Convert.ToInt64(newId);
            }
        }

        /// <summary>
        /// Inserts a whole table's rows; it does nothing when the DataTable is null or empty, or
        /// when the target lacks the table.
        /// </summary>
        private void InsertRows(
            MySqlConnection con,
            MySqlTransaction tx,
            string table,
            DataTable rows,
            string idColumn,
            Func<DataRow, Dictionary<string, object>> overridesForRow)
        {
            if (rows == null || rows.Rows.Count == 0)
            {
                return;
            }
            if (!MelroliaSchemaProbeCache.TableExists(_target, table))
            {
                return;
            }

            // The column list is worked out once, from the first row; all rows share its
            // DataTable, so the same set applies to each of them.
            List<string> columns = GetInsertColumns(rows.Rows[0], table, idColumn);
            List<MySqlParameter[]> parameterSets = new List<MySqlParameter[]>(rows.Rows.Count);
            foreach (DataRow row in rows.Rows)
            {
                // The override callback runs once per row; a null callback means no overrides.
                Dictionary<string, object> overrides = overridesForRow != null ? overridesForRow(row) : null;
                parameterSets.Add(columns
                    .Select(column => new MySqlParameter(Strings.bGf() + column, GetColumnValue(row, column, overrides)))
                    .ToArray());
            }

            // MelroliaMultiRowInsert.Execute receives the table, the columns, the parameter sets
            // and 100; each SQL text and parameter array it hands to the delegate runs on con and
            // tx.
            MelroliaMultiRowInsert.Execute(table, columns, parameterSets, (sql, parameters) =>
            {
                using (MySqlCommand cmd = new MySqlCommand(sql, con, tx))
                {
                    cmd.Parameters.AddRange(parameters);
                    cmd.ExecuteNonQuery();
                }
            }, 100);
        }

        /// <summary>
        /// Inserts rows and returns a map from source id to target id. The pairing is positional:
        /// after the insert, insertedIdsSql is read and the nth id is matched to the nth source
        /// row, so that query must return exactly the new rows, in insertion order.
        /// </summary>
        private Dictionary<long, long> InsertRowsWithIdMap(
            MySqlConnection con,
            MySqlTransaction tx,
            string table,
            DataTable rows,
            string idColumn,
            Dictionary<string, object> fixedOverrides,
            string insertedIdsSql)
        {
            Dictionary<long, long> cloudIdByLocal = new Dictionary<long, long>();
            if (rows == null || rows.Rows.Count == 0)
            {
                return cloudIdByLocal;
            }

            // Every row gets the same fixed overrides.
            InsertRows(con, tx, table, rows, idColumn, row => fixedOverrides);

            List<long> insertedIds = new List<long>();
            using (MySqlCommand cmd = new MySqlCommand(insertedIdsSql, con, tx))
            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    insertedIds.Add(Convert.ToInt64(reader.GetValue(0)));
                }
            }

            // A count mismatch, for example 3 rows inserted but 4 ids read, throws with both
            // counts instead of pairing ids wrongly.
            if (insertedIds.Count != rows.Rows.Count)
            {
                throw new InvalidOperationException(
                    Strings.cEs() + table
                    + Strings.cET() + insertedIds.Count.ToString()
                    + Strings.cEt() + rows.Rows.Count.ToString()
                    + Strings.cEU());
            }

            for (int index = 0; index < rows.Rows.Count; index++)
            {
                cloudIdByLocal[Convert.ToInt64(rows.Rows[index][idColumn])] = insertedIds[index];
            }
            return cloudIdByLocal;
        }

        /// <summary>
        /// Adds a target id override for a foreign key column only when the row has the column, its
        /// value is not DBNull, and the id is in the map; otherwise the row's own value is copied.
        /// </summary>
        private static void RemapId(DataRow row, string column, IReadOnlyDictionary<long, long> idMap, Dictionary<string, object> overrides)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return;
            }

            long localId = Convert.ToInt64(row[column]);
            long cloudId;
            if (idMap != null && idMap.TryGetValue(localId, out cloudId))
            {
                overrides[column] = cloudId;
            }
        }

        /// <summary>
        /// Every id parameter is created as Int64.
        /// </summary>
        private static MySqlParameter CreateIdParameter(string name, long value)
        {
            return new MySqlParameter(name, MySqlDbType.Int64) { Value = value };
        }

        /// <summary>
        /// An empty parameter array is passed to GetData as null.
        /// </summary>
        private DataTable Query(string sql, params MySqlParameter[] pars)
        {
            DataTable table = new DataTable();
            _source.GetData(sql, pars == null || pars.Length == 0 ? null : pars, table);
            return table;
        }

        /// <summary>
        /// Returns null instead of an empty table when the source lacks the table; every caller
        /// here treats null as no rows.
        /// </summary>
        private DataTable QueryIfTableExists(string table, string sql, params MySqlParameter[] pars)
        {
            if (!MelroliaSchemaProbeCache.TableExists(_source, table))
            {
                return null;
            }
            return Query(sql, pars);
        }

        /// <summary>
        /// Returns the first row, or null when there is none; any additional rows are ignored.
        /// </summary>
        private DataRow QueryRow(string sql, params MySqlParameter[] pars)
        {
            DataTable table = Query(sql, pars);
            if (table.Rows.Count != 0)
            {
                return table.Rows[0];
            }
            return null;
        }

        /// <summary>
        /// Holds the register heads for one push: Headers in load order, BodyByHead per head id,
        /// and CashFlowByHead only for heads whose cash flow was loaded.
        /// </summary>
        private sealed class RegisterPack
        {
            public List<DataRow> Headers { get; } = new List<DataRow>();

            public Dictionary<long, DataTable> BodyByHead { get; } = new Dictionary<long, DataTable>();

            public Dictionary<long, DataTable> CashFlowByHead { get; } = new Dictionary<long, DataTable>();
        }
    }
}
