/*
 * Stores and reads the per-invoice payment splits in the pay-currency table. Saving first
 * normalizes the splits: it drops invalid entries and merges duplicates by settlement account,
 * method and reference. It then marks every existing row of the invoice voided and inserts the
 * merged set, either in its own transaction or inside one the caller supplies. Loading returns
 * only rows that are not voided. A schema check runs before each save or load, and its success is
 * cached per database key under a shared lock: the full contract for standalone calls, a lighter
 * probe for calls inside a caller's transaction.
 */
using DevExpress.XtraEditors;
using RalveDor.AppClasses;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;


namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// مخزن جدول تفکیک پرداخت فاکتور.
    /// </summary>
    public static class InvoiceMultiCashBoxRepository
    {
        /// <summary>
        /// Every query in this class targets this one table.
        /// </summary>
        private const string PayCurrencyTable = RalveDor.Classes.MelroliaTableNames.InvPayCurrency;
        /// <summary>
        /// Guards both cache sets below, which are static and shared across threads.
        /// </summary>
        private static readonly object EnsureSchemaSync = new object();
        /// <summary>
        /// Holds the database keys whose full schema contract has already passed, so later
        /// standalone calls skip validation.
        /// </summary>
        private static readonly HashSet<string> EnsuredSplitSchemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A separate cache for the in-transaction probe, which checks fewer columns. Passing one
        /// check does not mark the other as done.
        /// </summary>
        private static readonly HashSet<string> EnsuredSplitSchemasInTransaction = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lists the same 19 columns in the same order as InsertSql and BuildInsertParams. Adding a
        /// column means changing all three.
        /// </summary>
        private static readonly string[] SplitInsertColumns = new[]
        {
            "InvoiceID","CashBoxID","CashBoxName","PayAmount","PayMethod","Notes","SourceForm",
            "PaymentMethodID","SettlementAccountID","ReferenceNo","TerminalNo","ChequeNo","ChequeDueDate",
            "FeeAmount","NetSettlementAmount","SettlementStatus","ShiftID","MethodKind","IsCashDrawer"
        };
        /// <summary>
        /// The full column contract. It also covers ID, SettlementVoucherID, CreatedAt and
        /// UpdatedAt, which are checked but never written on insert.
        /// </summary>
        private static readonly string[] RequiredSplitColumns = new[]
        {
            "ID","InvoiceID","PaymentMethodID","CashBoxID","SettlementAccountID","CashBoxName",
            "PayAmount","FeeAmount","NetSettlementAmount","PayMethod","ReferenceNo","TerminalNo",
            "ChequeNo","ChequeDueDate","SettlementStatus","SettlementVoucherID","ShiftID","MethodKind",
            "IsCashDrawer","Notes","CreatedAt","UpdatedAt"
        };

        /// <summary>
        /// Keys both caches, so each active database is validated separately.
        /// </summary>
        private static string CurrentKey()
        {
            return RalveDor.Classes.MelroliaDatabaseContext.CurrentKey;
        }

        /// <summary>
        /// The lock is held during the database validation, so concurrent callers wait instead of
        /// validating twice. The key is cached only after both checks succeed. A failure is logged
        /// and rethrown, so the next call tries again.
        /// </summary>
        public static void EnsureSchema()
        {
            string key = CurrentKey();
            lock (EnsureSchemaSync)
            {
                if (EnsuredSplitSchemas.Contains(key)) return;
                try
                {
                    using (var db = new DatabaseAccess())
                    {
                        MelroliaSchemaContract.ValidateApplicationSchema(db, false);
                        ValidateSchemaContract(db);
                    }
                    EnsuredSplitSchemas.Add(key);
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                        operationName: EntityForms.InvSalesInvoiceName,
                        entityName: MelroliaDocumentTypeNames.InvoicePaymentSplit, sourceForm: nameof(InvoiceMultiCashBoxRepository));
                    throw;
                }
            }
        }

        public static void SaveInvoicePaymentSplits(int invoiceId, IEnumerable<InvoicePaymentSplit> splits, string sourceForm)
        {
            // Passes a null transaction, which makes the save open its own connection and
            // transaction.
            SaveInvoicePaymentSplits(invoiceId, splits, sourceForm, null);
        }

        /// <summary>
        /// A non-positive invoiceId returns silently and writes nothing. With a transaction, the
        /// caller owns commit and rollback; without one, this method commits or rolls back itself.
        /// Either way, errors are logged and rethrown.
        /// </summary>
        public static void SaveInvoicePaymentSplits(int invoiceId, IEnumerable<InvoicePaymentSplit> splits, string sourceForm, MySqlTransaction transaction)
        {
            if (invoiceId <= 0) return;
            // Normalizing first means both paths write the same merged, filtered list. If every
            // split is invalid, the list is empty.
            var list = NormalizeSplitsForPersistence(splits);
            try
            {
                if (transaction != null)
                {
                    EnsureSchema(transaction);
                    ReplaceSplits(invoiceId, list, sourceForm, transaction);
                    return;
                }

                EnsureSchema();
                using (var db = new DatabaseAccess())
                {
                    db.BeginTransaction();
                    try
                    {
                        // Rows are voided rather than deleted, and loads filter on IsVoided = 0,
                        // so only the newly inserted set is visible. An empty list therefore
                        // leaves the invoice with no active splits.
                        db.RunSql(
                            "UPDATE `" + PayCurrencyTable + "` SET `IsVoided` = 1 WHERE `InvoiceID`=@InvoiceID",
                            new MySqlParameter("@InvoiceID", invoiceId));
                        foreach (var s in list)
                            db.RunSql(InsertSql(), BuildInsertParams(invoiceId, s, sourceForm));
                        db.CommitTransaction();
                    }
                    catch { db.RollbackTransaction(); throw; }
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                    operationName: EntityForms.InvSalesInvoiceName, entityRef: invoiceId.ToString(), entityName: MelroliaDocumentTypeNames.InvoicePaymentSplit,
                    sourceService: MelroliaTableNames.InvPayCurrency, sourceForm: nameof(InvoiceMultiCashBoxRepository));
                throw;
            }
        }

        /// <summary>
        /// Returns an empty table for a non-positive id. On any error it logs and returns the table
        /// as it stands instead of throwing, so callers cannot tell a failure from an invoice with
        /// no payments.
        /// </summary>
        public static DataTable LoadInvoicePaymentSplits(int invoiceId)
        {
            var dt = new DataTable();
            if (invoiceId <= 0) return dt;
            try
            {
                EnsureSchema();
                using (var db = new DatabaseAccess())
                {
                    db.GetData(
                        "SELECT * FROM `" + PayCurrencyTable + "` WHERE `InvoiceID`=@InvoiceID AND `IsVoided`=0 ORDER BY `ID`",
                        new[] { new MySqlParameter("@InvoiceID", invoiceId) },
                        dt);
                }
                return dt;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                    operationName: EntityForms.InvSalesInvoiceName, entityRef: invoiceId.ToString(), entityName: MelroliaDocumentTypeNames.InvoicePaymentSplit,
                    sourceService: MelroliaTableNames.InvPayCurrency, sourceForm: nameof(InvoiceMultiCashBoxRepository));
                return dt;
            }
        }

        /// <summary>
        /// Builds typed splits from the loaded rows. The account comes from SettlementAccountID, or
        /// from CashBoxID when that is not positive, and is written to both properties. Rows with
        /// no account or an amount of zero or less are skipped. Missing or unconvertible columns
        /// fall back to defaults through the To* helpers.
        /// </summary>
        public static List<InvoicePaymentSplit> LoadInvoicePaymentSplitList(int invoiceId)
        {
            var list = new List<InvoicePaymentSplit>();
            foreach (DataRow row in LoadInvoicePaymentSplits(invoiceId).Rows)
            {
                int cb = ToInt(row, "SettlementAccountID"); if (cb <= 0) cb = ToInt(row, "CashBoxID");
                decimal amount = ToDecimal(row, "PayAmount");
                if (cb <= 0 || amount <= 0) continue;
                list.Add(new InvoicePaymentSplit
                {
                    CashBoxID = cb,
                    CashBoxName = ToStr(row, "CashBoxName"),
                    Amount = amount,
                    PayMethod = ToStr(row, "PayMethod"),
                    Notes = ToStr(row, "Notes"),
                    PaymentMethodID = ToInt(row, "PaymentMethodID"),
                    SettlementAccountID = cb,
                    ReferenceNo = ToStr(row, "ReferenceNo"),
                    TerminalNo = ToStr(row, "TerminalNo"),
                    ChequeNo = ToStr(row, "ChequeNo"),
                    ChequeDueDate = ToDate(row, "ChequeDueDate"),
                    FeeAmount = ToDecimal(row, "FeeAmount"),
                    NetSettlementAmount = ToDecimal(row, "NetSettlementAmount"),
                    SettlementStatus = ToStr(row, "SettlementStatus"),
                    ShiftID = ToLong(row, "ShiftID"),
                    MethodKind = ToStr(row, "MethodKind"),
                    IsCashDrawer = ToBool(row, "IsCashDrawer")
                });
            }
            return list;
        }

        /// <summary>
        /// The lighter check used inside a caller's transaction. A null transaction or connection
        /// throws. The cache is read under the lock and then released, so the probes run unlocked
        /// and two threads may both probe before one records the key. A missing table or missing
        /// column throws InvalidOperationException naming it, and the key is recorded only after
        /// every probe passes.
        /// </summary>
        public static void EnsureSchema(MySqlTransaction transaction)
        {
            if (transaction == null || transaction.Connection == null)
                throw new InvalidOperationException(MelroliaStandardMessages.InternalErrorConnectionRequired);
            string key = CurrentKey();
            lock (EnsureSchemaSync)
            {
                if (EnsuredSplitSchemasInTransaction.Contains(key)) return;
            }
            if (!TryTableExists(transaction, PayCurrencyTable))
                throw new InvalidOperationException("جدول " + PayCurrencyTable + " در پایگاه داده فعال موجود نیست. ایجاد جدول باید خارج از تراکنش فاکتور به مدیر سامانه گزارش شود.");
            // The extended settlement columns. The older base columns are not probed here.
            string[] requiredCols = new[]
            {
                "PaymentMethodID","SettlementAccountID","ReferenceNo","TerminalNo","ChequeNo","ChequeDueDate",
                "FeeAmount","NetSettlementAmount","SettlementStatus","SettlementVoucherID","ShiftID","MethodKind","IsCashDrawer"
            };
            foreach (string c in requiredCols)
            {
                if (!TryColumnExists(transaction, PayCurrencyTable, c))
                    throw new InvalidOperationException("ستون «" + c + "» در جدول " + PayCurrencyTable + " موجود نیست.");
            }
            lock (EnsureSchemaSync) { EnsuredSplitSchemasInTransaction.Add(key); }
        }

        private static bool TryTableExists(MySqlTransaction transaction, string tableName)
        {
            using (var db = new DatabaseAccess())
            {
                return RalveDor.Classes.MelroliaSchemaProbeCache.TableExists(db, tableName);
            }
        }

        private static bool TryColumnExists(MySqlTransaction transaction, string tableName, string columnName)
        {
            using (var db = new DatabaseAccess())
            {
                return RalveDor.Classes.MelroliaSchemaProbeCache.ColumnExists(db, tableName, columnName);
            }
        }

        private static void ReplaceSplits(int invoiceId, List<InvoicePaymentSplit> splits, string sourceForm, MySqlTransaction transaction)
        {
            // Voids the invoice's current rows on the caller's connection and transaction, so the
            // void and the inserts commit or roll back together.
            using (var del = new MySqlCommand("UPDATE `" + PayCurrencyTable + "` SET `IsVoided` = 1 WHERE `InvoiceID`=@InvoiceID", transaction.Connection, transaction))
            {
                del.Parameters.AddWithValue("@InvoiceID", invoiceId);
                del.ExecuteNonQuery();
            }
            // Builds one parameter array per split, in the same column order as
            // SplitInsertColumns.
            var rows = new List<MySqlParameter[]>(splits.Count);
            foreach (var s in splits)
                rows.Add(BuildInsertParams(invoiceId, s, sourceForm));
            // MelroliaMultiRowInsert builds the SQL. The callback runs each generated statement
            // and its parameters on the caller's connection and transaction, with a 60-second
            // timeout.
            MelroliaMultiRowInsert.Execute(PayCurrencyTable, SplitInsertColumns, rows, (sql, ps) =>
            {
                using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    cmd.CommandTimeout = 60;
                    cmd.Parameters.AddRange(ps);
                    cmd.ExecuteNonQuery();
                }
            }, 100);
        }

        private static string InsertSql()
        {
            return "INSERT INTO `" + PayCurrencyTable + "` (`InvoiceID`,`CashBoxID`,`CashBoxName`,`PayAmount`,`PayMethod`,`Notes`,`SourceForm`," +
                "`PaymentMethodID`,`SettlementAccountID`,`ReferenceNo`,`TerminalNo`,`ChequeNo`,`ChequeDueDate`," +
                "`FeeAmount`,`NetSettlementAmount`,`SettlementStatus`,`ShiftID`,`MethodKind`,`IsCashDrawer`) VALUES " +
                "(@InvoiceID,@CashBoxID,@CashBoxName,@PayAmount,@PayMethod,@Notes,@SourceForm," +
                "@PaymentMethodID,@SettlementAccountID,@ReferenceNo,@TerminalNo,@ChequeNo,@ChequeDueDate," +
                "@FeeAmount,@NetSettlementAmount,@SettlementStatus,@ShiftID,@MethodKind,@IsCashDrawer)";
        }

        /// <summary>
        /// Both CashBoxID and SettlementAccountID receive the resolved account, but only
        /// SettlementAccountID becomes NULL when the account is not positive. Net settlement uses
        /// the split's own value when positive, else Amount minus FeeAmount floored at zero: 100
        /// with fee 2.5 gives 97.5, and 100 with fee 120 gives 0. Null strings become empty, a
        /// non-positive method or shift id becomes NULL, and a blank status becomes Pending.
        /// </summary>
        private static MySqlParameter[] BuildInsertParams(int invoiceId, InvoicePaymentSplit s, string sourceForm)
        {
            int accId = s.SettlementAccountID > 0 ? s.SettlementAccountID : s.CashBoxID;
            decimal net = s.NetSettlementAmount > 0 ? s.NetSettlementAmount : Math.Max(0M, s.Amount - s.FeeAmount);
            return new[]
            {
                new MySqlParameter("@InvoiceID", invoiceId),
                new MySqlParameter("@CashBoxID", accId),
                new MySqlParameter("@CashBoxName", s.CashBoxName ?? string.Empty),
                new MySqlParameter("@PayAmount", s.Amount),
                new MySqlParameter("@PayMethod", s.PayMethod ?? string.Empty),
                new MySqlParameter("@Notes", s.Notes ?? string.Empty),
                new MySqlParameter("@SourceForm", sourceForm ?? string.Empty),
                new MySqlParameter("@PaymentMethodID", s.PaymentMethodID <= 0 ? DBNull.Value : (object)s.PaymentMethodID),
                new MySqlParameter("@SettlementAccountID", accId <= 0 ? DBNull.Value : (object)accId),
                new MySqlParameter("@ReferenceNo", s.ReferenceNo ?? string.Empty),
                new MySqlParameter("@TerminalNo", s.TerminalNo ?? string.Empty),
                new MySqlParameter("@ChequeNo", s.ChequeNo ?? string.Empty),
                new MySqlParameter("@ChequeDueDate", s.ChequeDueDate.HasValue ? (object)s.ChequeDueDate.Value.Date : DBNull.Value),
                new MySqlParameter("@FeeAmount", s.FeeAmount),
                new MySqlParameter("@NetSettlementAmount", net),
                new MySqlParameter("@SettlementStatus", string.IsNullOrWhiteSpace(s.SettlementStatus) ? "Pending" : s.SettlementStatus),
                new MySqlParameter("@ShiftID", s.ShiftID > 0 ? (object)s.ShiftID : DBNull.Value),
                new MySqlParameter("@MethodKind", s.MethodKind ?? string.Empty),
                new MySqlParameter("@IsCashDrawer", s.IsCashDrawer ? 1 : 0)
            };
        }

        /// <summary>
        /// Null splits, splits without a positive account and splits with a non-positive amount are
        /// dropped. The rest merge when the account matches and so does a case-insensitive key. The
        /// key is the method id when positive, otherwise the PayMethod text, followed by the
        /// ReferenceNo. Result order follows first appearance.
        /// </summary>
        private static List<InvoicePaymentSplit> NormalizeSplitsForPersistence(IEnumerable<InvoicePaymentSplit> raw)
        {
            var result = new List<InvoicePaymentSplit>();
            foreach (var s in raw ?? Enumerable.Empty<InvoicePaymentSplit>())
            {
                int accId = s == null ? 0 : (s.SettlementAccountID > 0 ? s.SettlementAccountID : s.CashBoxID);
                if (s == null || accId <= 0 || s.Amount <= 0) continue;
                // Example keys: method 3 with reference "A1" gives "3|A1"; no method id, PayMethod
                // "Card" and no reference gives "Card|".
                string methodKey = (s.PaymentMethodID <= 0 ? (s.PayMethod ?? string.Empty) : s.PaymentMethodID.ToString()) + "|" + (s.ReferenceNo ?? string.Empty);
                var existing = result.FirstOrDefault(x => (x.SettlementAccountID > 0 ? x.SettlementAccountID : x.CashBoxID) == accId
                    && string.Equals((x.PaymentMethodID <= 0 ? x.PayMethod ?? string.Empty : x.PaymentMethodID.ToString()) + "|" + (x.ReferenceNo ?? string.Empty), methodKey, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    // Every stored entry is a clone with both account ids set, so the match above
                    // finds it through SettlementAccountID.
                    result.Add(CloneWithSettlementAccount(s, accId));
                    continue;
                }
                // Two splits of 40 and 60 on the same account and key become one entry of 100,
                // with fees summed and net summed then floored at zero. TerminalNo, cheque data,
                // status and the other fields stay as the first split had them.
                existing.Amount += s.Amount;
                existing.FeeAmount += s.FeeAmount;
                existing.NetSettlementAmount = Math.Max(0M, existing.NetSettlementAmount + s.EffectiveNetSettlementAmount);
                // A blank name or note on the first entry is filled from the later split; a
                // non-blank one is kept.
                if (string.IsNullOrWhiteSpace(existing.CashBoxName)) existing.CashBoxName = s.CashBoxName ?? string.Empty;
                if (string.IsNullOrWhiteSpace(existing.Notes)) existing.Notes = s.Notes ?? string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Copies the split and stores the resolved account in both id fields. It applies the same
        /// net and status defaults as BuildInsertParams and turns null strings into empty ones.
        /// </summary>
        private static InvoicePaymentSplit CloneWithSettlementAccount(InvoicePaymentSplit s, int accId)
        {
            return new InvoicePaymentSplit
            {
                CashBoxID = accId,
                SettlementAccountID = accId,
                CashBoxName = s.CashBoxName ?? string.Empty,
                Amount = s.Amount,
                PayMethod = s.PayMethod ?? string.Empty,
                Notes = s.Notes ?? string.Empty,
                PaymentMethodID = s.PaymentMethodID,
                ReferenceNo = s.ReferenceNo ?? string.Empty,
                TerminalNo = s.TerminalNo ?? string.Empty,
                ChequeNo = s.ChequeNo ?? string.Empty,
                ChequeDueDate = s.ChequeDueDate,
                FeeAmount = s.FeeAmount,
                NetSettlementAmount = s.NetSettlementAmount > 0 ? s.NetSettlementAmount : Math.Max(0M, s.Amount - s.FeeAmount),
                SettlementStatus = string.IsNullOrWhiteSpace(s.SettlementStatus) ? "Pending" : s.SettlementStatus,
                ShiftID = s.ShiftID,
                MethodKind = s.MethodKind ?? string.Empty,
                IsCashDrawer = s.IsCashDrawer
            };
        }

        /// <summary>
        /// Checks the full RequiredSplitColumns list. It runs only on the standalone EnsureSchema
        /// path.
        /// </summary>
        private static void ValidateSchemaContract(DatabaseAccess db)
        {
            MelroliaSchemaContract.ValidateRequiredColumns(db, PayCurrencyTable, RequiredSplitColumns);
        }

        /// <summary>
        /// Each To* helper returns its type's default (0, false, null or an empty string) for a
        /// null row, a missing column, a DBNull value or a failed conversion, so no single bad cell
        /// stops a load.
        /// </summary>
        private static int ToInt(DataRow row, string column)
        {
            try { return row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value ? 0 : Convert.ToInt32(row[column]); }
            catch { return 0; }
        }

        private static long ToLong(DataRow row, string column)
        {
            try { return row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value ? 0L : Convert.ToInt64(row[column]); }
            catch { return 0L; }
        }

        private static decimal ToDecimal(DataRow row, string column)
        {
            try { return row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value ? 0M : Convert.ToDecimal(row[column]); }
            catch { return 0M; }
        }

        private static bool ToBool(DataRow row, string column)
        {
            try { return row != null && row.Table.Columns.Contains(column) && row[column] != DBNull.Value && Convert.ToBoolean(row[column]); }
            catch { return false; }
        }

        private static DateTime? ToDate(DataRow row, string column)
        {
            // Keeps only the date part and drops the time of day.
            try { return row != null && row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? (DateTime?)Convert.ToDateTime(row[column]).Date : null; }
            catch { return null; }
        }

        private static string ToStr(DataRow row, string column)
        {
            try { return row != null && row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? Convert.ToString(row[column]) ?? string.Empty : string.Empty; }
            catch { return string.Empty; }
        }

        // Audit module and document type of the payment splits; hidden texts, each its own name.
        private static class EntityForms
        {
            public const string InvSalesInvoiceName = nameof(InvSalesInvoiceName);
        }

        private static class MelroliaDocumentTypeNames
        {
            public const string InvoicePaymentSplit = nameof(InvoicePaymentSplit);
        }
    }
}
