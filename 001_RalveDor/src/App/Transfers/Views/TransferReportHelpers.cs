/*
 * Loads store-transfer data from the database and turns it into list rows, read-only line details,
 * print models and filter-combo lookups for the transfer views. Each loader gets a DataTable,
 * either through a StoreTransfer instance or DatabaseAccess.GetData, then maps each column through
 * GetValue and the Safe* converters. Those converters turn a missing column, DBNull or an
 * unconvertible value into a default (0, empty string, null date, false) rather than throwing.
 * LoadTransferRows also prepares display texts and a normalized SearchText for client-side
 * filtering. BuildTransferDocument takes a row produced by LoadTransferRows, and no state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.Classes;

namespace App.Transfers.Views
{
    internal static class TransferReportHelpers
    {
        // Combo lookup data ---------------------------------------------
        // Stores, users and fiscal years for the filter combos.
        public static LookupData LoadLookups()
        {
            LookupData r = new LookupData();
            DatabaseAccess db = new DatabaseAccess();

            // Stores come from the lookup cache, and a null table leaves Stores empty. Users and
            // fiscal years are queried directly into fresh tables, so an empty result simply
            // yields an empty list.
            DataTable dtStore = DaqiqLookupCacheService.GetStores(false);
            if (dtStore != null)
            {
                foreach (DataRow dr in dtStore.Rows)
                {
                    int sid = SafeInt(GetValue(dr, DaqiqTexts.DaqiqSqlNames.Id));
                    // Rows with no usable id are skipped: a DBNull id goes to null in GetValue,
                    // then to 0 in SafeInt, and fails this test.
                    if (sid <= 0) continue;
                    r.Stores.Add(new StoreListItem
                    {
                        Id = sid,
                        Name = SafeString(GetValue(dr, DaqiqTexts.DaqiqSqlNames.Name))
                    });
                }
            }

            DataTable dtUser = new DataTable();
            // The combo queries take no parameters, hence the null argument.
            db.GetData(RalveDorery.StoreTransfer.ComboUsersSelect, null, dtUser);
            foreach (DataRow dr in dtUser.Rows)
            {
                int uid = SafeInt(GetValue(dr, MainTexts.MainSqlNames.UserId));
                if (uid <= 0) continue;
                r.Users.Add(new StoreListItem
                {
                    Id = uid,
                    Name = SafeString(GetValue(dr, MainTexts.MainSqlNames.FullName))
                });
            }

            DataTable dtYear = new DataTable();
            db.GetData(RalveDorery.StoreTransfer.ComboFinancialYearsSelect, null, dtYear);
            foreach (DataRow dr in dtYear.Rows)
            {
                int fy = SafeInt(GetValue(dr, DaqiqTexts.DaqiqSqlNames.FiscalYearID));
                if (fy <= 0) continue;
                r.FiscalYears.Add(new StoreListItem
                {
                    Id = fy,
                    Name = SafeString(GetValue(dr, DaqiqTexts.DaqiqSqlNames.FinancialYearCode))
                });
            }

            return r;
        }

        // Transfer headers for the list.
        public static List<TransferListRow> LoadTransferRows(
            RalveDor.StoreTransfer.TransferFilter filter, System.Threading.CancellationToken cancellationToken)
        {
            // Cancellation point before the blocking call.
            cancellationToken.ThrowIfCancellationRequested();

            // The load is synchronous and is checked for cancellation only before and after it. A
            // cancel requested while LoadTransfers runs takes effect once it returns, and the
            // loaded data is then discarded.
            RalveDor.StoreTransfer core = new RalveDor.StoreTransfer();
            core.LoadTransfers(filter);

            cancellationToken.ThrowIfCancellationRequested();

            // A null header table is treated as empty, so the method returns an empty list instead
            // of failing.
            DataTable src = core.Dt_Headers ?? new DataTable();

            List<TransferListRow> rows = new List<TransferListRow>(src.Rows.Count);
            int rownum = 0;
            foreach (DataRow dr in src.Rows)
            {
                // Reading fields of a deleted row would throw, so such rows are skipped. Because
                // rownum is incremented only for kept rows, RowNumber stays contiguous from 1.
                if (dr.RowState == DataRowState.Deleted) continue;

                TransferListRow item = new TransferListRow
                {
                    RowNumber        = ++rownum,
                    TransferID       = SafeInt(GetValue(dr, DaqiqTexts.DaqiqSqlNames.StoreTransferHeader)),
                    TransferNo       = SafeString(GetValue(dr, DaqiqTexts.DaqiqSqlNames.StoreTransferNo)),
                    TransferDate     = SafeDate(GetValue(dr, DaqiqTexts.DaqiqSqlNames.StoreTransferDate)),
                    TransferType     = SafeInt(GetValue(dr, DaqiqTexts.DaqiqSqlNames.StoreTransferType)),
                    TransferTypeName = SafeString(GetValue(dr, DaqiqTexts.DaqiqSqlNames.StoreTransferTypeOne)),
                    SourceStoreName  = SafeString(GetValue(dr, DaqiqTexts.DaqiqSqlNames.SourceStoreName)),
                    DestStoreName    = SafeString(GetValue(dr, DaqiqTexts.DaqiqSqlNames.DestStoreName)),
                    TotalQty         = SafeDecimal(GetValue(dr, MainTexts.MainSqlNames.TotalQuantity)),
                    TotalCost        = SafeDecimal(GetValue(dr, ExpenseTransactionTexts.ExpenseSqlNames.TotalCost)),
                    CreatedByName    = SafeString(GetValue(dr, DaqiqTexts.DaqiqSqlNames.InsRef)),
                    CreatedAt        = SafeDate(GetValue(dr, DaqiqTexts.DaqiqSqlNames.InsDateTime)),
                    Status           = SafeInt(GetValue(dr, DaqiqTexts.DaqiqSqlNames.StoreTransferStatus)),
                    StatusName       = SafeString(GetValue(dr, DaqiqTexts.DaqiqSqlNames.StoreTransferStatusName)),
                    FiscalStatus     = SafeString(GetValue(dr, DaqiqTexts.DaqiqSqlNames.FiscalStatus)),
                    IsFiscalYearClosed = SafeBool(GetValue(dr, DaqiqTexts.DaqiqSqlNames.IsFiscalYearClosed)),
                    FiscalYearID     = SafeInt(GetValue(dr, DaqiqTexts.DaqiqSqlNames.FiscalYearID)),
                    Notes            = SafeString(GetValue(dr, MainTexts.MainSqlNames.RemarksAr)),
                    MovementRef      = SafeInt64(GetValue(dr, DaqiqTexts.DaqiqSqlNames.StockMovementHeaderID))
                };

                // The raw value is read first so that a missing or DBNull column gives a null
                // RegHeadID. A present but unconvertible value becomes 0, not null.
                object regRaw = GetValue(dr, RegistrationHeaderTexts.RegistrationFormsSqlNames.RegistrationForm);
                item.RegHeadID = regRaw == null ? (int?)null : SafeInt(regRaw);

                // List dates are shown to the minute, while CreatedAtPrintText keeps only the day
                // for the print header.
                item.TransferDateText   = item.TransferDate.HasValue ? item.TransferDate.Value.ToString("yyyy-MM-dd HH:mm", DaqiqFormats.Culture) : string.Empty;
                item.CreatedAtText      = item.CreatedAt.HasValue    ? item.CreatedAt.Value.ToString("yyyy-MM-dd HH:mm", DaqiqFormats.Culture) : string.Empty;
                item.CreatedAtPrintText = item.CreatedAt.HasValue    ? item.CreatedAt.Value.ToString("dd/MM/yyyy", DaqiqFormats.Culture)    : string.Empty;
                item.TotalCostText    = DaqiqMoneyPrint.FormatBase(item.TotalCost);
                item.StatusText       = StatusLabel(item.Status);
                // Tests the raw column rather than IsFiscalYearClosed, because SafeBool maps a
                // missing value to false. Without this check, "unknown" would be indistinguishable
                // from "open".
                item.FiscalStatusText = GetValue(dr, DaqiqTexts.DaqiqSqlNames.IsFiscalYearClosed) == null ? DaqiqTexts.Text_NotKnown : (item.IsFiscalYearClosed ? DaqiqTexts.Text_FiscalYearClosing : DaqiqTexts.Text_FiscalYearOpened);
                // The CRLF pair is replaced first so it becomes one space. Replacing the single
                // characters first would turn it into two spaces.
                item.NotesOneLine     = (item.Notes ?? string.Empty).Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
                // SearchText joins ten display fields with spaces, using the raw Notes rather than
                // NotesOneLine, and then normalizes the result. A search box should pass its query
                // through NormalizeArabic too, so both sides compare in the same form.
                item.SearchText       = NormalizeArabic(string.Join(" ", new string[]
                {
                    item.TransferNo, item.TransferDateText, item.TransferTypeName,
                    item.SourceStoreName, item.DestStoreName, item.CreatedByName,
                    item.CreatedAtText, item.StatusText, item.FiscalStatusText, item.Notes
                }));

                rows.Add(item);
            }

            return rows;
        }

        // Transfer lines (read-only detail). The query head depends on
        // whether the received or the sent lines are wanted.
        public static List<TransferLine> LoadTransferLines(
            int transferId, bool isReceived, System.Threading.CancellationToken cancellationToken)
        {
            // Cancellation point before the blocking call.
            cancellationToken.ThrowIfCancellationRequested();

            // The measure-schema column fragment is spliced between the select head and the FROM
            // part only when the measure module reports its schema. Otherwise nothing is inserted.
            string measureSchemaSelect = MeasureModuleGate.HasSchema() ? RalveDorery.StoreTransfer.MeasureSchema : string.Empty;
            // The received and sent queries share the FROM part and differ only in their select
            // head.
            string qry = isReceived
                ? RalveDorery.StoreTransfer.LinesReceivedSelectHead + measureSchemaSelect + RalveDorery.StoreTransfer.LinesSelectFrom
                : RalveDorery.StoreTransfer.LinesSelectHead + measureSchemaSelect + RalveDorery.StoreTransfer.LinesSelectFrom;

            DatabaseAccess db = new DatabaseAccess();

            DataTable dt = new DataTable();
            // The transfer id is bound to the StockMovementHeaderID parameter of the query.
            db.GetData(qry,
                new MySqlParameter[] { new MySqlParameter(MovementDetailTexts.MovementDetailParameters.StockMovementHeaderID, transferId) },
                dt);

            cancellationToken.ThrowIfCancellationRequested();

            List<TransferLine> lines = new List<TransferLine>(dt.Rows.Count);
            int lineNo = 0;
            foreach (DataRow dr in dt.Rows)
            {
                // Read raw so that ResultQty can stay null when the column is absent or DBNull,
                // instead of becoming 0.
                object qtyOverrideRaw = GetValue(dr, ReceivingLineTexts.ReceivingSqlNames.TransferQty);
                TransferLine line = new TransferLine
                {
                    LineNo         = ++lineNo,
                    ItemCode       = SafeString(GetValue(dr, MainTexts.MainSqlNames.Code)),
                    ItemName       = SafeString(GetValue(dr, MainTexts.MainSqlNames.Name)),
                    UnitName       = SafeString(GetValue(dr, MainTexts.MainSqlNames.Unit)),
                    Barcode        = SafeString(GetValue(dr, MainTexts.MainSqlNames.Barcode)),
                    Qty            = SafeDecimal(GetValue(dr, MainTexts.MainSqlNames.Qty)),
                    ToUnitName     = SafeString(GetValue(dr, ReceivingLineTexts.ReceivingSqlNames.ToUnitName)),
                    ResultQty      = qtyOverrideRaw == null ? (decimal?)null : SafeDecimal(qtyOverrideRaw),
                    LineNotes      = SafeString(GetValue(dr, ReceivingHeaderNotesTexts.ReceivingSqlNames.LineNotes))
                };
                // Formats with up to three decimals in invariant culture: 2.5 gives "2.5", 3 gives
                // "3", 1.23456 gives "1.235", and a null ResultQty gives an empty text.
                line.ResultQtyText = line.ResultQty.HasValue ? line.ResultQty.Value.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
                // Append the target unit to the item name when the line converts units.
                string toUnit = SafeString(GetValue(dr, ReceivingLineTexts.ReceivingSqlNames.ToUnitName));
                // For a line converting to "Box", an ItemName of "Sugar" becomes "Sugar", a
                // newline, then "Box". ToUnitName is still kept separately.
                if (!string.IsNullOrWhiteSpace(toUnit))
                    line.ItemName += Environment.NewLine + toUnit;

                // Cost figures are filled only for received lines. Sent lines keep a zero Cost and
                // LineTotalCost and leave both cost texts unset.
                if (isReceived)
                {
                    line.Cost             = SafeDecimal(GetValue(dr, MainTexts.MainSqlNames.Cost));
                    line.LineTotalCost    = SafeDecimal(GetValue(dr, ReceivingLineTexts.ReceivingSqlNames.LineTotalCost));
                    line.CostText         = DaqiqMoneyPrint.FormatBase(line.Cost);
                    line.TotalText        = DaqiqMoneyPrint.FormatBase(line.LineTotalCost);
                }

                lines.Add(line);
            }

            return lines;
        }

        // Detail printing payload.
        public static TransferPrintModel BuildTransferDocument(TransferListRow row)
        {
            if (row == null) throw new ArgumentNullException("row");

            // Reloads the single transfer and its lines. The lines table goes into the print model
            // unchanged, unlike the per-column mapping in LoadTransferLines.
            RalveDor.StoreTransfer core = new RalveDor.StoreTransfer();
            core.LoadTransferByID(row.TransferID);
            core.LoadLines(row.TransferID);

            // The header is seeded from the list row, so the printout still has values if the
            // reload returns no header row.
            TransferPrintHeader header = new TransferPrintHeader
            {
                TransferID           = row.TransferID,
                TransferType         = row.TransferType,
                TransferNo           = row.TransferNo,
                TransferDateText     = row.TransferDateText,
                StatusName           = row.StatusName,
                SourceStoreName      = row.SourceStoreName,
                DestStoreName        = row.DestStoreName,
                CreatedByName        = row.CreatedByName,
                CreatedAtText        = row.CreatedAtPrintText,
                Notes                = row.Notes
            };

            DataTable dtH = core.Dt_Headers;
            // When a header row was loaded, its values override the row's, apart from TransferID.
            // StatusName is recomputed through StatusLabel here, not read from the status-name
            // column.
            if (dtH != null && dtH.Rows.Count > 0)
            {
                DataRow drH = dtH.Rows[0];
                header.TransferType          = SafeInt(GetValue(drH, DaqiqTexts.DaqiqSqlNames.StoreTransferType));
                header.TransferNo            = SafeString(GetValue(drH, DaqiqTexts.DaqiqSqlNames.StoreTransferNo));
                DateTime? td                 = SafeDate(GetValue(drH, DaqiqTexts.DaqiqSqlNames.StoreTransferDate));
                header.TransferDateText      = td.HasValue ? td.Value.ToString("yyyy-MM-dd HH:mm", DaqiqFormats.Culture) : string.Empty;
                header.StatusName            = StatusLabel(SafeInt(GetValue(drH, DaqiqTexts.DaqiqSqlNames.StoreTransferStatus)));
                header.SourceStoreName       = SafeString(GetValue(drH, DaqiqTexts.DaqiqSqlNames.SourceStoreName));
                header.DestStoreName         = SafeString(GetValue(drH, DaqiqTexts.DaqiqSqlNames.DestStoreName));
                header.CreatedByName         = SafeString(GetValue(drH, DaqiqTexts.DaqiqSqlNames.InsRef));
                DateTime? ca                 = SafeDate(GetValue(drH, DaqiqTexts.DaqiqSqlNames.InsDateTime));
                header.CreatedAtText         = ca.HasValue ? ca.Value.ToString("dd/MM/yyyy", DaqiqFormats.Culture) : string.Empty;
                header.Notes                 = SafeString(GetValue(drH, MainTexts.MainSqlNames.RemarksAr));
            }

            // Lines may be null if LoadLines leaves Dt_Lines unset; no check is made here.
            return new TransferPrintModel { Header = header, Lines = core.Dt_Lines };
        }

        public static void DeleteTransfer(int transferId, long movementRef)
        {
            // Deletion goes through the StoreTransfer core together with the movement reference
            // taken from the list row's MovementRef.
            new RalveDor.StoreTransfer().DeleteTransferWithGL(transferId, movementRef);
        }

        internal static string StatusLabel(int s)
        {
            // Maps status codes 0, 1 and 2 to their labels; any other code gets the not-known
            // text. A missing status column converts to 0 through SafeInt and so shows the first
            // label.
            switch (s)
            {
                case 0:  return DaqiqTexts.Text_OutgoingStockOnly;
                case 1:  return DaqiqTexts.Text_ReceivedStockOnly;
                case 2:  return DaqiqTexts.Text_AccountingTransferOnly;
                default: return DaqiqTexts.Text_NotKnown;
            }
        }

        // Strip Arabic tatweel and normalise alef / taa-marbuta / alef-maksura
        // for client-side search.
        internal static string NormalizeArabic(string s)
        {
            // Null and empty input both return an empty string.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            StringBuilder sb = new StringBuilder(s.Length);
            // Latin letters are lowercased so searches ignore their case; Arabic letters have no
            // case and pass through to the switch unchanged.
            string lower = s.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                switch (c)
                {
                    case 'ـ':                                  // tatweel — drop
                        continue;
                    case 'آ': case 'أ': case 'إ':             // alef variants → ا
                        sb.Append('ا');
                        continue;
                    case 'ة':                                  // taa-marbuta → ه
                        sb.Append('ه');
                        continue;
                    case 'ى':                                  // alef-maksura → ي
                        sb.Append('ي');
                        continue;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        // ---------- Internal helpers ----------
        private static object GetValue(DataRow dr, string col)
        {
            // Null is the single "no value" signal for a null row, a column the table lacks, or
            // DBNull. The Safe* helpers rely on it for their defaults.
            if (dr == null || dr.Table == null || !dr.Table.Columns.Contains(col)) return null;
            object o = dr[col];
            return o == DBNull.Value ? null : o;
        }

        /// <summary>
        /// Null becomes an empty string, and other values are converted to text in invariant
        /// culture.
        /// </summary>
        private static string SafeString(object o) { return o == null ? string.Empty : Convert.ToString(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Only format, cast and overflow failures fall back to 0. For example, the text "12.7"
        /// fails to parse and gives 0, the double 12.7 rounds to 13, and 3e10 overflows and gives
        /// 0.
        /// </summary>
        private static int    SafeInt(object o)    { if (o == null) return 0; try { return Convert.ToInt32(o,  CultureInfo.InvariantCulture); } catch (FormatException) { return 0; } catch (InvalidCastException) { return 0; } catch (OverflowException) { return 0; } }
        /// <summary>
        /// Same defaults as SafeInt, widened to 64 bits for movement references.
        /// </summary>
        private static long   SafeInt64(object o)  { if (o == null) return 0L; try { return Convert.ToInt64(o, CultureInfo.InvariantCulture); } catch (FormatException) { return 0L; } catch (InvalidCastException) { return 0L; } catch (OverflowException) { return 0L; } }
        /// <summary>
        /// Same pattern as SafeInt, returning 0m for null or unconvertible values.
        /// </summary>
        private static decimal SafeDecimal(object o) { if (o == null) return 0m; try { return Convert.ToDecimal(o, CultureInfo.InvariantCulture); } catch (FormatException) { return 0m; } catch (InvalidCastException) { return 0m; } catch (OverflowException) { return 0m; } }

        private static DateTime? SafeDate(object o)
        {
            if (o == null) return null;
            // A DateTime value passes through as is. Anything else is parsed as invariant text,
            // and text that does not parse yields null rather than an exception.
            if (o is DateTime) return (DateTime)o;
            DateTime dt;
            if (!DateTime.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return null;
            return dt;
        }

        private static bool SafeBool(object o)
        {
            if (o == null) return false;
            if (o is bool)   return (bool)o;
            // BIT columns may come back as byte[].
            byte[] rawBytes = o as byte[];
            if (rawBytes != null)
            {
                // Any nonzero byte counts as true; an empty array or all-zero bytes is false.
                foreach (byte b in rawBytes) if (b != 0) return true;
                return false;
            }
            // A string is true only if it equals Text_X exactly or Text_True ignoring case.
            // Because this returns directly, a string such as "1" is false and never reaches the
            // numeric test.
            if (o is string) return (string)o == DaqiqTexts.Text_X || string.Equals((string)o, DaqiqTexts.Text_True, StringComparison.OrdinalIgnoreCase);
            // Other values are true when their integer conversion is nonzero; for example, 2 gives
            // true, while decimal 0.5 rounds to 0 and gives false.
            try { return Convert.ToInt64(o, CultureInfo.InvariantCulture) != 0; } catch (FormatException) { return false; } catch (InvalidCastException) { return false; } catch (OverflowException) { return false; }
        }
    }
}
