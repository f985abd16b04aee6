/*
 * Runs SQL either through a DatabaseAccess helper or directly on a caller-supplied MySqlConnection
 * and MySqlTransaction, and the constructor used decides which. Each method checks _conn: when it
 * is null the call goes to _db, otherwise a MySqlCommand bound to the connection and transaction
 * is built and run. The caller owns the connection and transaction, and this class never opens,
 * commits or closes them. Audit trail services are created on the same path, so their writes can
 * share the caller's transaction.
 */
#nullable enable
using System;
using System.Data;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace App
{
    // =========================================================================
    // Transaction QUERY EXECUTOR
    //
    // Normal mode   → pass DatabaseAccess instance
    // Transaction mode → pass MySqlConnection + MySqlTransaction
    // =========================================================================
    internal sealed class DbGateway
    {
        private readonly DatabaseAccess _db;
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Accepted without a null check, unlike the connection.
        /// </summary>
        private readonly MySqlTransaction _tx;

        public DbGateway(DatabaseAccess db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        public DbGateway(MySqlConnection conn, MySqlTransaction tx)
        {
            _conn = conn ?? throw new ArgumentNullException(nameof(conn));
            _tx = tx;
        }

        /// <summary>
        /// Exactly one of _db and _conn is set per instance, so this also tells which path every
        /// method takes.
        /// </summary>
        public bool IsExternalTransaction => _conn != null;
        public DatabaseAccess OwnDb => _db;
        public MySqlConnection Connection => _conn;
        public MySqlTransaction Transaction => _tx;

        public DataTable Query(string sql, MySqlParameter[] p = null)
        {
            var dt = new DataTable();
            if (_conn == null)
            {
                _db.GetData(sql, p, dt);
                return dt;
            }

            using (var cmd = new MySqlCommand(sql, _conn, _tx))
            {
                // Null or empty parameter arrays are skipped, so parameterless SQL works
                // unchanged.
                if (p != null && p.Length > 0) cmd.Parameters.AddRange(p);
                // DataTable.Load reads every row, then the reader is disposed, so the connection
                // is free for the next command.
                using (var r = cmd.ExecuteReader()) dt.Load(r);
            }
            return dt;
        }

        public object ExecuteScalar(string sql, MySqlParameter[] p = null)
        {
            if (_conn == null) return _db.ExecuteScalar(sql, p);
            using (var cmd = new MySqlCommand(sql, _conn, _tx))
            {
                if (p != null && p.Length > 0) cmd.Parameters.AddRange(p);
                return cmd.ExecuteScalar();
            }
        }

        public int ExecuteNonQuery(string sql, MySqlParameter[] p = null)
        {
            if (_conn == null) return _db.ExecuteNonQuery(sql, p);
            using (var cmd = new MySqlCommand(sql, _conn, _tx))
            {
                if (p != null && p.Length > 0) cmd.Parameters.AddRange(p);
                return cmd.ExecuteNonQuery();
            }
        }

        public long ExecuteInsertGetId(string sql, MySqlParameter[] p = null)
        {
            if (_conn == null) return _db.ExecuteInsertGetId(sql, p);
            using (var cmd = new MySqlCommand(sql, _conn, _tx))
            {
                if (p != null && p.Length > 0) cmd.Parameters.AddRange(p);
                cmd.ExecuteNonQuery();
                // Taken from this command's own insert, so no separate id query is needed.
                return cmd.LastInsertedId;
            }
        }

        public AuditTrailService CreateAuditTrail()
        {
            // Audit writes join the caller's transaction and commit or roll back with it.
            if (_conn != null)
                return new AuditTrailService(_conn, _tx);
            return new AuditTrailService(_db);
        }
    }
}
