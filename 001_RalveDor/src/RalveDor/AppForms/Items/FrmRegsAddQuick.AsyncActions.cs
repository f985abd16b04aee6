/*
 * Runs the quick voucher form's longer actions (deleting, paging through saved vouchers, saving
 * and printing) and holds small nested helper classes that carry captured values such as the owner
 * form, search text, an account id or a cancellation token into row predicates and background
 * work. Navigation shares three pieces of state: regIds (the ids of the loaded page),
 * currentRegIndex within it, and currentPageIndex. Index 0 of page 0 is the newest voucher; higher
 * indexes and pages are older. Before each page load, _navIntent is set so the load knows which
 * direction it serves. Database work runs through Task.Run or helper methods, and failures go to
 * the Melrolia reporting and logging helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AccountModels;
using DevExpress.XtraEditors.Controls;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Items
{
    public partial class FrmRegsAddQuick : FrmTmp
    {
        /// <summary>True when the exception was thrown inside the given type (or a type nested in it,
        /// such as its async and lambda helpers).</summary>
        private static bool IsThrownFrom(Exception ex, Type type)
        {
            // The walk climbs through every enclosing type, so a throw from a type nested in the
            // target still counts. A null exception or a null TargetSite gives a null start, the
            // loop never runs, and the result is false.
            for (Type t = ex?.TargetSite?.DeclaringType; t != null; t = t.DeclaringType)
                if (t == type) return true;
            return false;
        }

        /// <summary>Writes the voucher action (the given suffix after the screen title) to the system log.</summary>
        private void LogRegAction(string action)
        {
            // The log message is the form title plus the action, tagged with the voucher code,
            // Info level, the entity name Regs and the header id as text.
            xClsMain.LogAction(Text + " " + action, xRegs.RegHeadCode, SystemRecord.RecordLevel.Info, action,
                nameof(Regs), Convert.ToString(xRegs.RegHeadID));
        }

        private sealed partial class DeleteRowHandler
        {
            public FrmRegsAddQuick Owner;
            public DevExpress.XtraGrid.Views.Grid.GridView view;

            /// <summary>
            /// Permission is checked before anything is touched, so a user without delete rights
            /// changes nothing.
            /// </summary>
            internal void OnDeleteButtonPressed(object sender, ButtonPressedEventArgs e)
            {
                if (!Owner.Permissions.CanDelete)
                {
                    MessageBox.Show(Localization2.UiStrings.HL());
                    return;
                }

                int rowHandle = view.FocusedRowHandle;
                // A negative focused handle means no data row is focused, so nothing is deleted
                // and totals are not recalculated.
                if (rowHandle >= 0)
                {
                    view.DeleteRow(rowHandle);
                    // Totals are recalculated right after the row goes so the displayed sums match
                    // the remaining rows.
                    Owner.RecalculateTotals();
                }
            }
        }

        private sealed class TextSearchFilter
        {
            public string typed;

            internal bool MatchesSearchText(DataRow row)
            {
                // Deleted rows must be skipped first, because reading a field of a deleted DataRow
                // throws.
                if (row.RowState == DataRowState.Deleted)
                    return false;

                // A row matches if any of the three columns equals the typed text, ignoring case
                // in the current culture. A null column value is swapped for EmptyValueText before
                // comparing.
                return string.Equals(row.Field<string>(Localization2.UiStrings.z()) ?? Localization2.UiStrings.EmptyValueText(), typed, StringComparison.CurrentCultureIgnoreCase) ||
                       string.Equals(row.Field<string>(Localization2.UiStrings.aa()) ?? Localization2.UiStrings.EmptyValueText(), typed, StringComparison.CurrentCultureIgnoreCase) ||
                       string.Equals(row.Field<string>(Localization2.UiStrings.exu()) ?? Localization2.UiStrings.EmptyValueText(), typed, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        private sealed class AccountIdRowFilter
        {
            public int accountId;

            internal bool MatchesAccount(DataRow row)
            {
                // The deleted check comes first and && short-circuits, so Convert.ToInt32 never
                // reads a deleted row's value.
                return row.RowState != DataRowState.Deleted && Convert.ToInt32(row[Localization2.UiStrings.ey()]) == accountId;
            }
        }

        private sealed class AccountSearchHolder
        {
            public string searchText;

            /// <summary>
            /// The first three predicates use string ==, which is ordinal and case-sensitive.
            /// StartsWith without a comparison argument uses the current culture, while Contains is
            /// ordinal.
            /// </summary>
            internal bool MatchesCodeExact(CodedEntity<int, string, string, string> item)
            {
                return item.Code == searchText;
            }

            internal bool MatchesNameExact(CodedEntity<int, string, string, string> item)
            {
                return item.Name == searchText;
            }

            internal bool MatchesCodeNameExact(CodedEntity<int, string, string, string> item)
            {
                return item.CodeName == searchText;
            }

            internal bool MatchesCodeStartsWith(CodedEntity<int, string, string, string> item)
            {
                return item.Code.StartsWith(searchText);
            }

            internal bool MatchesNameStartsWith(CodedEntity<int, string, string, string> item)
            {
                return item.Name.StartsWith(searchText);
            }

            internal bool MatchesNameContains(CodedEntity<int, string, string, string> item)
            {
                return item.Name.Contains(searchText);
            }
        }

        private sealed class AccountIdFieldFilter
        {
            public int accId;

            internal bool MatchesAccountIdField(DataRow row)
            {
                // Field<int> reads the column as a non-nullable int, so a DBNull value there makes
                // the call throw instead of returning false.
                return row.Field<int>(Localization2.UiStrings.ey()) == accId;
            }
        }

        private sealed class AccountIdColumnFilter
        {
            public int accId;

            internal bool MatchesAccountIdColumn(DataRow row)
            {
                return row.Field<int>(Localization2.UiStrings.ey()) == accId;
            }
        }

        private sealed class PendingRegIdSelector
        {
            public FrmRegsAddQuick Owner;
            public Dictionary<int, (string, string)> result;

            /// <summary>
            /// The id comes from the first available value among three candidate columns and is
            /// converted with ToIntSafe.
            /// </summary>
            internal int ExtractRegId(DataRow row)
            {
                return Owner.ToIntSafe(Owner.GetFirstColumnValue(row, new string[] { Localization2.UiStrings.BFe(), Localization2.UiStrings.ey(), Localization2.UiStrings.Bxx() }));
            }

            internal bool IsNewRegId(int regId)
            {
                // Ids of zero or below and ids already collected in result are rejected, so each
                // voucher id enters the dictionary once.
                return regId > 0 && !result.ContainsKey(regId);
            }
        }

        private sealed class RegDetailsLoader
        {
            public CancellationToken ct;
            public FrmRegsAddQuick Owner;
            public int regId;

            internal TablePair<DataTable, DataTable> LoadRegDetails()
            {
                // Cancellation is checked only before the database work starts; once the queries
                // run, the token is not consulted again.
                ct.ThrowIfCancellationRequested();
                if (!Owner.xRegs.xClsDb.CheckConn())
                    throw new Exception(Localization2.UiStrings.EdA());

                // A fresh Regs is built for the id, so loading does not disturb the form's own
                // xRegs. The details table is initialised before the details are fetched into it.
                Regs regs = new Regs { RegHeadID = regId };
                regs.Data_Get_WithID();
                regs.InitializeDetailsTable();
                regs.Data_Get_Details();
                // The pair holds the header table first and the details table second.
                return new TablePair<DataTable, DataTable>(regs.Dt_Get_WithID, regs.Dt_Details);
            }
        }

        private sealed class ManualRegSaveContext
        {
            public FrmRegsAddQuick Owner;
            public bool isUpdate;

            internal void SaveManual()
            {
                Owner.xRegs.SaveManualReg(isUpdate);
            }
        }

        private sealed class PageLoadContext
        {
            public CancellationToken ct;
            public int pageIndex;
            public FrmRegsAddQuick Owner;

            internal (DataTable, List<int>) LoadPage()
            {
                ct.ThrowIfCancellationRequested();
                // The offset counts rows skipped, for example pageIndex 2 with a PageSize of 20
                // gives an offset of 40. The SQL template receives the page size first and the
                // offset second.
                int offset = pageIndex * PageSize;
                string sql = string.Format(Messages.MessageTexts.BAZ(), PageSize, offset);
                DataTable table = new DataTable();
                if (!Owner.xRegs.xClsDb.CheckConn())
                    throw new Exception(Localization2.UiStrings.EdA());

                Owner.xRegs.xClsDb.GetData(sql, null, table);
                // Ids are projected in the row order returned by the query, which is the order
                // navigation steps through.
                List<int> ids = table.AsEnumerable().Select<DataRow, int>(LookupPredicates.Instance.GetIdField).ToList();
                return (table, ids);
            }
        }

        /// <summary>
        /// An exception escaping an async void handler cannot be awaited by the caller, so it is
        /// caught and reported here.
        /// </summary>
        private async void OnAttachmentsClick(object sender, EventArgs e)
        {
            try
            {
                await OpenAttachmentsAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, Messages.MessageTexts.BAz(), Messages.MessageTexts.BaA(), null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private async Task ConfirmAndDeleteAsync()
        {
            // Checks run in order: delete permission, then post permission, save validation, and
            // finally whether the voucher status is permanent. Any failure stops before the
            // confirmation dialog.
            if (!Permissions.CanDelete)
            {
                xClsMain.ShowValidationAlert(Localization2.UiStrings.HL());
                return;
            }
            if (!Permissions.CanPost || !ValidateSaveAllowed(true) || Regs.IsPermanentStatus(xRegs?.RegHeadStatus))
            {
                xClsMain.ShowValidationAlert(Messages.MessageTexts.Baa());
                return;
            }

            string regHeadCode = TxtRegHeadCode != null ? TxtRegHeadCode.Text : Localization2.UiStrings.EmptyValueText();
            if (!MelroliaDialogs.Confirm(this, Messages.MessageTexts.BaB(), string.Concat(Messages.MessageTexts.Bab(), regHeadCode, Messages.MessageTexts.BaC()), Messages.MessageTexts.Bac(), Messages.MessageTexts.BaD(), false, true))
                return;

            // The overlay covers the form while the delete runs in the background, and the finally
            // block removes it whatever the outcome.
            ShowOverlay(null);
            try
            {
                await Task.Run(() => DeleteCurrentReg());
                xClsMain.ShowAlert(Messages.MessageTexts.Bad());
                LogRegAction(Localization2.UiStrings.cGR());
                // After a successful delete the form is reset to a new voucher, so the deleted one
                // is no longer shown.
                InitNewReg();
            }
            catch (InvalidOperationException ex) when (IsThrownFrom(ex, typeof(Regs)))
            {
                // An InvalidOperationException raised within Regs carries a message meant for the
                // user, so it is shown as a validation alert instead of being logged as a database
                // error.
                xClsMain.ShowValidationAlert(ex.Message);
            }
            catch (Exception ex)
            {
                // The header id, or 0 when xRegs is null, is placed in the log context and passed
                // as the record id.
                int regHeadId = xRegs?.RegHeadID ?? 0;
                string context = string.Concat(Messages.MessageTexts.Bae(), regHeadId.ToString(), Localization2.UiStrings.El());
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, Messages.MessageTexts.BaE(), Localization2.UiStrings.Rh(), null, context, null, Localization2.UiStrings.fg(), regHeadId.ToString(), MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Messages.MessageTexts.BaF());
            }
            finally
            {
                HideOverlay();
            }
        }

        private async Task NavigateOlderAsync()
        {
            if (!EnsureAuthorizedAction(Messages.MessageTexts.Baf()))
                return;

            // With no ids loaded, the current page is reloaded with the older intent, leaving the
            // page load to pick the voucher.
            if (regIds.Count == 0)
            {
                _navIntent = NavigationIntent.GoOlder;
                await LoadPageAsync(currentPageIndex, CancellationToken.None);
                return;
            }

            // If the user is not already on the oldest voucher of the page, this jumps straight to
            // it. For example, with 10 ids and index 3, index becomes 9; a second press then loads
            // the next older page.
            if (currentRegIndex < regIds.Count - 1)
            {
                currentRegIndex = regIds.Count - 1;
                await LoadRegAsync(regIds[currentRegIndex], CancellationToken.None);
            }
            else
            {
                _navIntent = NavigationIntent.GoOlder;
                await LoadPageAsync(currentPageIndex + 1, CancellationToken.None);
            }
        }

        private async Task NavigateNewestAsync()
        {
            if (!EnsureAuthorizedAction(Messages.MessageTexts.BaG()))
                return;

            _navIntent = NavigationIntent.GoNewer;
            // The newest voucher is always on page 0, so this reloads that page with the newer
            // intent.
            await LoadPageAsync(0, CancellationToken.None);
        }

        // BtnNext (OnNextRegClick): the newer entry.
        private Task NavigateNextAsync()
        {
            return NavigateNewerAsync();
        }

        private async Task NavigateNewerAsync()
        {
            if (!EnsureAuthorizedAction(Messages.MessageTexts.Bag()))
                return;

            if (regIds.Count == 0)
            {
                _navIntent = NavigationIntent.GoNewer;
                await LoadPageAsync(currentPageIndex, CancellationToken.None);
                return;
            }

            // Moving newer means a lower index. At index 0 the previous page is loaded, and on
            // page 0 an alert says there is nothing newer.
            if (currentRegIndex > 0)
            {
                currentRegIndex = currentRegIndex - 1;
                await LoadRegAsync(regIds[currentRegIndex], CancellationToken.None);
            }
            else if (currentPageIndex > 0)
            {
                _navIntent = NavigationIntent.GoNewer;
                await LoadPageAsync(currentPageIndex - 1, CancellationToken.None);
            }
            else
            {
                xClsMain.ShowAlert(Messages.MessageTexts.BaH());
            }
        }

        private async Task NavigatePreviousAsync()
        {
            if (!EnsureAuthorizedAction(Messages.MessageTexts.Bah()))
                return;

            // Outside edit mode, a pending header id takes priority and is loaded directly without
            // touching the page or index state.
            if (!IsEditMode && pendingRegHeadIdToLoad.HasValue)
            {
                await LoadRegAsync(pendingRegHeadIdToLoad.Value, CancellationToken.None);
                return;
            }

            if (regIds.Count == 0)
            {
                _navIntent = NavigationIntent.GoOlder;
                await LoadPageAsync(currentPageIndex, CancellationToken.None);
                return;
            }

            // Moves one step older. From the last index of the page, it loads the next page with
            // the older intent.
            if (currentRegIndex < regIds.Count - 1)
            {
                currentRegIndex = currentRegIndex + 1;
                await LoadRegAsync(regIds[currentRegIndex], CancellationToken.None);
            }
            else
            {
                _navIntent = NavigationIntent.GoOlder;
                await LoadPageAsync(currentPageIndex + 1, CancellationToken.None);
            }
        }

        private async Task SaveAndPrintAsync()
        {
            // A save already in progress blocks a second one, so the print flag is never set
            // during a running save.
            if (_saveFlowRunning)
            {
                xClsMain.ShowAlertWarin(Localization2.UiStrings.lVO());
                return;
            }

            // The flag tells the save flow to print afterwards. The finally block clears it so
            // later plain saves do not print.
            _printAfterSave = true;
            try
            {
                // The save is an update only when a stored header id exists, the form is in edit
                // mode and no block reason applies; otherwise the voucher is saved as new.
                bool isUpdate = xRegs != null && xRegs.RegHeadID > 0 && IsEditMode && IsNoBlockReason();
                await SaveRegsAsync(isUpdate, false);
            }
            catch (Exception ex)
            {
                ReportException(ex, MelroliaErrorCategory.Printing, Messages.MessageTexts.BaI(), Messages.MessageTexts.Bai());
            }
            finally
            {
                _printAfterSave = false;
            }
        }

        private async Task SaveOrUpdateRegAsync()
        {
            try
            {
                bool isUpdate = xRegs.RegHeadID > 0 && IsEditMode && IsNoBlockReason();
                await SaveRegsAsync(isUpdate, false);
            }
            catch (Exception ex)
            {
                // Any failure is logged under the Business category and shown only as a generic
                // error alert.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, Messages.MessageTexts.BaJ(), Localization2.UiStrings.Rh(), null, Messages.MessageTexts.Baj(), null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Messages.MessageTexts.BaK());
            }
        }
    }
}
