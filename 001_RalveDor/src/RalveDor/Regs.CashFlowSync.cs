/*
 * Builds the SQL parameters for a journal document's header and lines, loads one line's values
 * from a DataRow, and keeps the cash-flow side tables in step with the document. Both parameter
 * builders call ResolveCurrencyAndRates first, so currency and rate fields are settled before they
 * are copied into parameters. LoadFromRow fills the instance's per-line fields, which
 * BuildUpdateParameters later reads, and ResetDefaults clears part of that state between lines.
 * SyncCashFlow picks between a full sync and a delete that keeps a snapshot of stored cash-flow
 * lines: LoadLines reads them, the sync deletes, and InsertLines writes them back, all on the
 * given transaction. ValidateCashBox throws a user-facing exception when the chosen cash box
 * account's code is not under a configured cash root.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor
{
    public partial class Regs : Classes.Classes_General.ClsStatic
    {
        #region Global variables

        /// <summary>
        /// پارامترهای مشترک هدر سند.
        /// </summary>
        private MySqlParameter[] BuildInsertParameters()
        {
            // Header parameters; ResolveCurrencyAndRates must run first because CurrencyID,
            // BaseCurrencyID and ExchangeRate are read right after it. Null and zero are mapped so
            // the database never gets placeholder values: null notes and blank SourceDocType
            // become DBNull, and ExchangeRateID and CostCenterID are sent only when greater than
            // zero.
            ResolveCurrencyAndRates();
            // An unset CreatedDate (DateTime.MinValue) and a null RateDate both fall back to the
            // current time. Notes are cut to 500 characters and SourceDocType to 50 before
            // binding.
            var param = new MySqlParameter[]
                {
                    new MySqlParameter("@RegHeadCode", MySqlDbType.VarChar) { Value = RegHeadCode },
                    new MySqlParameter("@RegHeadType",MySqlDbType.Int32 ){Value = RegHeadType },
                    new MySqlParameter("@RegHeadNotes",MySqlDbType.Text){Value = TruncateText(RegHeadNotes, 500) ?? (object)DBNull.Value},
                    new MySqlParameter("@RegHeadStatus",MySqlDbType.VarChar){Value = RegHeadStatus},
                    new MySqlParameter("@UserID",MySqlDbType.Int32){Value = UserID },
                    new MySqlParameter("@IsClosed",MySqlDbType.Bit){Value = IsClosed },
                    new MySqlParameter("@FiscalYearID",MySqlDbType.Int32){Value = FiscalYearID },
                    new MySqlParameter("@CreatedDate",MySqlDbType.DateTime){Value = CreatedDate == DateTime.MinValue ? DateTime.Now : CreatedDate},
                    new MySqlParameter("@CurrencyID",MySqlDbType.Int32){Value = CurrencyID},
                    new MySqlParameter("@BaseCurrencyID",MySqlDbType.Int32){Value = BaseCurrencyID},
                    new MySqlParameter("@ExchangeRate",MySqlDbType.Decimal){ Value = ExchangeRate},
                    new MySqlParameter("@RateDate",MySqlDbType.DateTime){ Value = RateDate ?? DateTime.Now},
                    new MySqlParameter("@RateType",MySqlDbType.VarChar){ Value = Classes.DocumentExchangeRateService.NormalizeRateType(RateType)},
                    new MySqlParameter("@ExchangeRateID",MySqlDbType.Int64){ Value = ExchangeRateID.HasValue && ExchangeRateID.Value > 0 ? (object)ExchangeRateID.Value : DBNull.Value},
                    new MySqlParameter("@RateSource",MySqlDbType.VarChar){ Value = RateSource ?? string.Empty },
                    new MySqlParameter("@CostCenterID",MySqlDbType.Int32){ Value = CostCenterID != null && CostCenterID.Value > 0 ? (object)CostCenterID.Value : DBNull.Value },
                    new MySqlParameter("@SourceDocType", MySqlDbType.VarChar) { Value = !string.IsNullOrWhiteSpace(SourceDocType) ? (object)TruncateText(SourceDocType, 50) : DBNull.Value },
                    new MySqlParameter("@RegHeadID",MySqlDbType.Int32){Value = RegHeadID }

                };
            return param;
        }

        /// <summary>
        /// Clears only the per-line paper number, account, debit/credit amounts (base and foreign)
        /// and notes; currency, RegType, RegNo and CostCenterID keep the previous line's values
        /// until LoadFromRow overwrites them.
        /// </summary>
        private void ResetDefaults()
        {
            RegNoPaper = String.Empty;
            RegAccID = 0;

            RegM = 0;
            RegMFC = 0;

            RegD = 0;
            RegDFC = 0;

            RegNotes = String.Empty;
        }

        /// <summary>
        /// Line parameters read the fields that LoadFromRow filled. The cost center goes through
        /// GetValidCostCenterId, so 0 or a negative id is stored as NULL, the same way the header
        /// builder treats it.
        /// </summary>
        private MySqlParameter[] BuildUpdateParameters()
        {
            int? normalizedCostCenterID = GetValidCostCenterId();
            ResolveCurrencyAndRates();

            // A null RegAccID becomes DBNull. Text fields are truncated first (notes to 500, paper
            // number to 50, RegType to RegTypeMaxLength), and a null result is sent as DBNull.
            MySqlParameter[] param =
                {
                    new MySqlParameter("@RegHeadID",MySqlDbType.Int32){Value = RegHeadID},
                    new MySqlParameter("@RegAccID",MySqlDbType.Int32){Value=RegAccID ?? (object)DBNull.Value},
                    new MySqlParameter("@RegNotes",MySqlDbType.Text){Value=TruncateText(RegNotes, 500)??(object)DBNull.Value},
                    new MySqlParameter("@RegNoPaper",MySqlDbType.VarChar){Value=TruncateText(RegNoPaper, 50)??(object)DBNull.Value},
                    new MySqlParameter("@RegM",MySqlDbType.Decimal){Value=RegM},
                    new MySqlParameter("@RegD",MySqlDbType.Decimal){Value=RegD},
                    new MySqlParameter("@CurrencyID",MySqlDbType.Int32){Value=CurrencyID},
                    new MySqlParameter("@BaseCurrencyID",MySqlDbType.Int32){Value=BaseCurrencyID},
                    new MySqlParameter("@ExchangeRate",MySqlDbType.Decimal){ Value = ExchangeRate},
                    new MySqlParameter("@RegMFC",MySqlDbType.Decimal){Value=RegMFC },
                    new MySqlParameter("@RegDFC",MySqlDbType.Decimal){Value=RegDFC },

                    new MySqlParameter("@RegType",MySqlDbType.VarChar){Value=TruncateText(RegType, RegTypeMaxLength)??(object)DBNull.Value},
                    new MySqlParameter("@RegNo",MySqlDbType.Int32){Value=RegNo },
                    new MySqlParameter("@CostCenterID",MySqlDbType.Int32){Value=normalizedCostCenterID ?? (object)DBNull.Value}
                };

            return param;
        }

        /// <summary>
        /// Treats a cost center id as valid only when it is positive.
        /// </summary>
        private int? GetValidCostCenterId()
        {
            int? raw = CostCenterID;
            // GetValueOrDefault turns null into 0, so null, 0 and negatives all return null; for
            // example 7 gives 7 and -1 gives null.
            return raw.GetValueOrDefault() > 0 ? raw : null;
        }

        /// <summary>
        /// Fills this instance's line fields from one grid or table row. Optional columns are
        /// checked with Columns.Contains, so a table without them still loads and falls back to
        /// header or default values. The index is used as the line number when the row carries
        /// none.
        /// </summary>
        private void LoadFromRow(DataRow row, int index, int? headerCurrencyId, int? headerBaseCurrencyId, decimal headerRate)
        {
            int lineCurrencyId;
            RegAccID = row[regs.RegAccID] == DBNull.Value ? (int?)null : Convert.ToInt32(row[regs.RegAccID]);
            lineCurrencyId = row.Table.Columns.Contains(regs.CurrencyId)
                && row[regs.CurrencyId] != DBNull.Value
                    ? Convert.ToInt32(row[regs.CurrencyId])
                    : 0;
            // A line currency above zero overrides the header. The base currency then comes from
            // the row if present, otherwise from the header. The rate comes from the row only when
            // positive: with line currency 3 and a rate cell of 0, headerRate is used.
            if (lineCurrencyId > 0)
            {
                CurrencyID = lineCurrencyId;
                BaseCurrencyID = row.Table.Columns.Contains(regs.BaseCurrencyId) && row[regs.BaseCurrencyId] != DBNull.Value
                    ? Convert.ToInt32(row[regs.BaseCurrencyId])
                    : headerBaseCurrencyId;
                decimal lineRate = row.Table.Columns.Contains(regs.Rate) && row[regs.Rate] != DBNull.Value
                    ? MelroliaDecimalPrecision.ToDecimalOrZero(row[regs.Rate])
                    : 0;
                ExchangeRate = lineRate > 0 ? lineRate : headerRate;
            }
            else
            {
                // With no line currency, all three currency values come from the header, so any
                // rate stored on the row is ignored.
                CurrencyID = headerCurrencyId;
                BaseCurrencyID = headerBaseCurrencyId;
                ExchangeRate = headerRate;
            }
            // A NULL debit or credit becomes 0. The foreign-currency amounts are also 0 when their
            // column is missing.
            RegM = row[regs.Debit] == DBNull.Value
                    ? 0
                    : MelroliaDecimalPrecision.ToDecimalOrZero(row[regs.Debit]);
            RegMFC = row.Table.Columns.Contains(regs.DebitFc)
                     && row[regs.DebitFc] != DBNull.Value
                         ? MelroliaDecimalPrecision.ToDecimalOrZero(row[regs.DebitFc])
                         : 0;

            RegD = row[regs.Credit] == DBNull.Value
                ? 0
                : MelroliaDecimalPrecision.ToDecimalOrZero(row[regs.Credit]);
            RegDFC = row.Table.Columns.Contains(regs.CreditFc)
                     && row[regs.CreditFc] != DBNull.Value
                         ? MelroliaDecimalPrecision.ToDecimalOrZero(row[regs.CreditFc])
                         : 0;
            RegNotes = row.Table.Columns.Contains(regs.Notes) && row[regs.Notes] != DBNull.Value
                ? row[regs.Notes].ToString()
                : String.Empty;
            // Defaults when the column is missing or NULL: RegType becomes Commercial_Sanad, RegNo
            // becomes the passed index, and the paper number becomes the header code.
            RegType = row.Table.Columns.Contains(regs.RegType) && row[regs.RegType] != DBNull.Value
                ? row[regs.RegType].ToString()
                : clsStaticRegTypes.Commercial_Sanad;
            RegNo = row.Table.Columns.Contains(regs.RegNo) && row[regs.RegNo] != DBNull.Value
                ? Convert.ToInt32(row[regs.RegNo])
                : index;
            RegNoPaper = row.Table.Columns.Contains(regs.RegNoPaper) && row[regs.RegNoPaper] != DBNull.Value
                ? row[regs.RegNoPaper].ToString()
                : RegHeadCode;
            // A missing or NULL cost center gives null. A stored 0 stays 0 here and is only turned
            // into NULL later by GetValidCostCenterId.
            CostCenterID = row.Table.Columns.Contains(regs.CostCenterID) && row[regs.CostCenterID] != DBNull.Value
                ? Convert.ToInt32(row[regs.CostCenterID])
                : (int?)null;
            // True when either side has a base amount that is effectively zero (below 0.000001)
            // but a foreign amount that is present (above 0.0000005). For example, RegM = 0 with
            // RegMFC = 100 sets it. Because && binds tighter than ||, each side is tested as its
            // own pair.
            _keepExplicitLineForeignAmounts =
                Math.Abs(RegM) < (decimal)0.000001 && Math.Abs(RegMFC) > (decimal)0.0000005
                || Math.Abs(RegD) < (decimal)0.000001 && Math.Abs(RegDFC) > (decimal)0.0000005;
        }

        /// <summary>
        /// Runs only SqlDeleteAdditionalCashFlow for the current RegHeadID, inside the caller's
        /// transaction.
        /// </summary>
        private void DeleteLinesByHead(MySqlTransaction trans)
        {
            MySqlParameter[] p = new[]
            {
                new MySqlParameter("@RegHeadID", MySqlDbType.Int32) { Value = RegHeadID }
            };
            RunCommand(regs.SqlDeleteAdditionalCashFlow, p, trans);
        }

        /// <summary>
        /// Runs only SqlDeleteCashFlowTotal for the current RegHeadID.
        /// </summary>
        private void DeleteSecondaryLines(MySqlTransaction trans)
        {
            MySqlParameter[] p = new[]
            {
                new MySqlParameter("@RegHeadID", MySqlDbType.Int32) { Value = RegHeadID }
            };
            RunCommand(regs.SqlDeleteCashFlowTotal, p, trans);
        }

        /// <summary>
        /// Runs both delete statements, in that order, for an explicit header id instead of
        /// RegHeadID.
        /// </summary>
        private void DeleteLinesById(int regHeadID, MySqlTransaction trans)
        {
            MySqlParameter[] p = new[]
            {
                new MySqlParameter("@RegHeadID", MySqlDbType.Int32) { Value = regHeadID }
            };
            RunCommand(regs.SqlDeleteAdditionalCashFlow, p, trans);
            RunCommand(regs.SqlDeleteCashFlowTotal, p, trans);
        }

        /// <summary>
        /// Reads the stored cash-flow lines for a header into CashFlowEntry objects. An id of 0 or
        /// less returns an empty list without querying.
        /// </summary>
        private List<CashFlowEntry> LoadLines(int regHeadID, MySqlTransaction trans)
        {
            List<CashFlowEntry> snapshot = new List<CashFlowEntry>();
            if (regHeadID <= 0)
                return snapshot;

            DataTable table = new DataTable();
            MySqlParameter[] p = new[]
            {
                new MySqlParameter("@RegHeadID", MySqlDbType.Int32) { Value = regHeadID }
            };

            // With a transaction, the query runs on that transaction's connection and inside it,
            // so it sees rows written earlier in the same unit of work. Without one, it goes
            // through DatabaseAccess.GetData.
            if (trans != null)
            {
                using (MySqlCommand command = new MySqlCommand(regs.SqlSelectAdditionalCashFlow, trans.Connection, trans))
                using (MySqlDataAdapter da = new MySqlDataAdapter(command))
                {
                    command.Parameters.AddRange(p);
                    da.Fill(table);
                }
            }
            else
            {
                DatabaseAccess.GetData(regs.SqlSelectAdditionalCashFlow, p, table);
            }

            foreach (DataRow row in table.Rows)
            {
                // A NULL account becomes 0, which InsertLines later skips, and a NULL Section
                // stays DBNull. Convert.ToString maps NULL text to an empty string. RegNo,
                // IsNonCash, ExcludeFromCashFlow and SourceDocID are converted directly, so a NULL
                // in any of them throws.
                snapshot.Add(new CashFlowEntry
                {
                    RegNo = Convert.ToInt32(row[regs.RegNo]),
                    RegAccID = row[regs.RegAccID] == DBNull.Value ? 0 : Convert.ToInt32(row[regs.RegAccID]),
                    Section = row[regs.Section] == DBNull.Value ? (object)DBNull.Value : Convert.ToInt32(row[regs.Section]),
                    Bucket = Convert.ToString(row[regs.Category]),
                    IsNonCash = Convert.ToInt32(row[regs.IsNonCash]) == 1,
                    ExcludeFromCashFlow = Convert.ToInt32(row[regs.ExcludeFromCashFlow]) == 1,
                    SourceModule = Convert.ToString(row[regs.SourceModule]),
                    SourceDocType = Convert.ToString(row[regs.SourceDocType]),
                    SourceDocID = Convert.ToInt64(row[regs.SourceDocID]),
                    AutoRuleCode = Convert.ToString(row[regs.AutoRuleCode]),
                    Notes = Convert.ToString(row[regs.Notes])
                });
            }

            return snapshot;
        }

        /// <summary>
        /// Writes snapshot lines back under the given header id, one insert per line on the same
        /// transaction. It does nothing for an id of 0 or less or a null or empty list.
        /// </summary>
        private void InsertLines(int regHeadID, List<CashFlowEntry> snapshot, MySqlTransaction trans)
        {
            if (regHeadID <= 0 || snapshot == null || snapshot.Count == 0)
                return;

            foreach (CashFlowEntry line in snapshot)
            {
                // Null entries and entries without a positive account are dropped instead of
                // failing the whole save.
                if (line == null || line.RegAccID <= 0)
                    continue;

                // Empty strings are sent as NULL, so text that LoadLines read as "" from a NULL
                // cell goes back as NULL.
                MySqlParameter[] p = new[]
                {
                    new MySqlParameter("@RegHeadID", MySqlDbType.Int32) { Value = regHeadID },
                    new MySqlParameter("@RegNo", MySqlDbType.Int32) { Value = line.RegNo },
                    new MySqlParameter("@RegAccID", MySqlDbType.Int32) { Value = line.RegAccID },
                    new MySqlParameter("@Section", MySqlDbType.Int32) { Value = line.Section ?? DBNull.Value },
                    new MySqlParameter("@Category", MySqlDbType.VarChar) { Value = string.IsNullOrEmpty(line.Bucket) ? (object)DBNull.Value : line.Bucket },
                    new MySqlParameter("@IsNonCash", MySqlDbType.Bit) { Value = line.IsNonCash },
                    new MySqlParameter("@ExcludeFromCashFlow", MySqlDbType.Bit) { Value = line.ExcludeFromCashFlow },
                    new MySqlParameter("@SourceModule", MySqlDbType.VarChar) { Value = string.IsNullOrEmpty(line.SourceModule) ? (object)DBNull.Value : line.SourceModule },
                    new MySqlParameter("@SourceDocType", MySqlDbType.VarChar) { Value = string.IsNullOrEmpty(line.SourceDocType) ? (object)DBNull.Value : line.SourceDocType },
                    new MySqlParameter("@SourceDocID", MySqlDbType.Int64) { Value = line.SourceDocID },
                    new MySqlParameter("@AutoRuleCode", MySqlDbType.VarChar) { Value = string.IsNullOrEmpty(line.AutoRuleCode) ? (object)DBNull.Value : line.AutoRuleCode },
                    new MySqlParameter("@Notes", MySqlDbType.VarChar) { Value = string.IsNullOrEmpty(line.Notes) ? (object)DBNull.Value : line.Notes }
                };

                RunCommand(regs.SqlInsertAdditionalCashFlowSnapshot, p, trans);
            }
        }

        /// <summary>
        /// For a status that is not financially effective, the stored lines are read before
        /// SyncAfterDelete and inserted again after it, so they survive the delete; reading them
        /// after the delete would lose them. An effective status gets a full save/update sync as a
        /// general entry.
        /// </summary>
        private void SyncCashFlow(MySqlTransaction trans)
        {
            if (!IsFinanciallyEffectiveStatus(RegHeadStatus))
            {
                List<CashFlowEntry> snapshot = LoadLines(RegHeadID, trans);
                _cashFlowSync.SyncAfterDelete(RegHeadID, trans);
                InsertLines(RegHeadID, snapshot, trans);
                return;
            }

            _cashFlowSync.SyncAfterSaveOrUpdate(
                RegHeadID,
                RegHeadType,
                CashFlowDocumentTypes.GeneralEntry,
                RegHeadRef,
                trans);
        }

        /// <summary>
        /// Always runs the full save/update sync, whatever RegHeadStatus is.
        /// </summary>
        private void SyncCashFlowOnSave(MySqlTransaction trans)
        {
            _cashFlowSync.SyncAfterSaveOrUpdate(
                RegHeadID,
                RegHeadType,
                CashFlowDocumentTypes.GeneralEntry,
                RegHeadRef,
                trans);
        }

        public bool BypassNegativeCashGuard { get; set; }

        /// <summary>
        /// Null code or name is treated as empty, and the code is trimmed. A code starting with
        /// "5202" (ordinal compare) is relevant at once. Otherwise the code must lie under one of
        /// the cash roots and the name must contain the given text.
        /// </summary>
        private static bool IsCashRelevant(string accCode, string accName, string[] cashRoots)
        {
            var code = (accCode ?? string.Empty).Trim();
            var name = (accName ?? string.Empty).Trim();
            if (code.StartsWith("5202", StringComparison.Ordinal))
                return true;

            return CashFlowRuleRepository.IsWithinCashRoots(code, cashRoots)
                   && (name.Contains("مانده") || name.Contains("مانده"));
        }

        /// <summary>
        /// Checks the account behind ShCashBoxID. It returns silently when there is no account, the
        /// id is 0 or less, or no row is found, and it throws only when the found code is outside
        /// every cash root.
        /// </summary>
        private void ValidateCashBox(Sanad account, MySqlTransaction trans)
        {
            if (account == null || account.ShCashBoxID <= 0)
                return;

            DataTable accountRow = new DataTable();
            MySqlParameter[] accountParm = new[]
            {
                new MySqlParameter("@ShCashBoxID", MySqlDbType.Int32) { Value = account.ShCashBoxID }
            };

            // Inside a transaction the lookup runs on the transaction's connection, matching how
            // LoadLines reads.
            if (trans != null)
            {
                using (MySqlCommand command = new MySqlCommand(regs.SqlSelectAccountByID, trans.Connection, trans))
                using (MySqlDataAdapter da = new MySqlDataAdapter(command))
                {
                    command.Parameters.AddRange(accountParm);
                    da.Fill(accountRow);
                }
            }
            else
            {
                DatabaseAccess.GetData(regs.SqlSelectAccountByID, accountParm, accountRow);
            }

            if (accountRow.Rows.Count == 0)
                return;

            string accCode = (Convert.ToString(accountRow.Rows[0][clsStatic.Acc_Code]) ?? string.Empty).Trim();
            string accName = (Convert.ToString(accountRow.Rows[0][clsStatic.AccTitle]) ?? string.Empty).Trim();
            string[] cashRoots = CashFlowRuleRepository.GetCashAccountPrefixes();

            if (CashFlowRuleRepository.IsWithinCashRoots(accCode, cashRoots))
                return;

            // Marked user-facing so the message is shown to the user. The cash roots are sorted
            // ordinally so the list appears in a stable order whatever order the repository
            // returns them in.
            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                $"شرط تعارف: در این سند حساب نقد/بانک معتبر ثبت نشده (انتخاب قبلی: «{accCode}» — {accName}).\n\n" +
                "لطفاً برای پرداخت یا دریافت نقدی، یکی از حساب‌های با ریشه‌های زیر را از دفترکل انتخاب کنید:\n" +
                string.Join(", ", cashRoots.OrderBy(c => c, StringComparer.Ordinal)) + ".\n\n" +
                Environment.NewLine +
                "اگر قصد خروج دیگری است، نوع سند یا ارز را تغییر دهید تا تراکنش نقدی لغو شود."));
        }
        #endregion
    }
}
