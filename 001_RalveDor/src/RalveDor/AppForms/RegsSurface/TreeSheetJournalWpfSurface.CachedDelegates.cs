/*
 * Holds the helper objects behind the tree-sheet journal surface. One class holds static delegate
 * slots and instance predicates and selectors over journal nodes, grid columns, permission
 * records, strings, ints and tuples. The rest carry captured values into event handlers, filters
 * and deferred actions. A slot starts null and is filled on first use by assigning a method group
 * bound to Instance, as SumNetAmount and SumGroupNet do, so one delegate is reused for later
 * calls. Handler and filter objects read their public fields when invoked, so those fields must be
 * assigned before the method is attached or called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalveDor.AppClasses.TreeJournal;
using RalveDor.AppForms._Regs;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using Localization2;

namespace RalveDor.AppForms.RegsSurface
{
    public sealed partial class TreeSheetJournalWpfSurface : UserControl
    {
        /// <summary>
        /// Each static slot is independent, so two slots with the same signature and equal results
        /// still cache separate delegates. The methods read only their argument and, in
        /// SumNetAmount and SumGroupNet, the static slots, so which object they are bound to does
        /// not change the result.
        /// </summary>
        [Serializable]
        private sealed class CachedDelegates
        {
            /// <summary>
            /// Like every slot here, this one is null until code assigns it; a reader must use the
            /// `slot ?? (slot = Instance.Method)` form or check for null before invoking.
            /// </summary>
            public static Func<TreeJournalNode, bool> CachedEditableFilter;
            public static Func<TreeJournalNode, bool> CachedIsNotMainFilter;
            public static Func<TreeJournalNode, int> CachedAccountIdSelector;
            public static Func<TreeJournalNode, TreeJournalNode> CachedNodeSelector;
            public static Func<DataGridColumn, bool> CachedVisibleColumnFilter;
            public static Func<DataGridColumn, int> CachedColumnIndexSelector;
            public static Func<DataGridColumn, bool> CachedColumnShownFilter;
            public static Func<char, bool> CachedFileCharFilter;
            public static Func<TreeJournalNode, bool> CachedAffectedFilter;
            public static Func<TreeJournalNode, bool> CachedSplitCloneFilter;
            public static Func<TreeJournalNode, bool> CachedNonMainFilter;
            public static Func<TreeJournalNode, bool> CachedAffectedLineFilter;
            public static Func<TreeJournalNode, bool> CachedSplitCloneLineFilter;
            public static Func<TreeJournalNode, bool> CachedNonMainLineFilter;
            public static Func<TreeJournalNode, bool> CachedSplitCloneRowFilter;
            public static Func<TreeJournalNode, bool> CachedNonMainRowFilter;
            public static Func<PermissionRecord, bool> CachedEditableRecordFilter;
            public static Func<PermissionRecord, bool> CachedSupervisorRecordFilter;
            public static Func<TreeJournalNode, bool> CachedAffectedEntryFilter;
            public static Func<TreeJournalNode, decimal> CachedDebitSelector;
            public static Func<TreeJournalNode, decimal> CachedCreditSelector;
            public static Func<TreeJournalNode, bool> CachedAmountFilter;
            public static Func<TreeJournalNode, bool> CachedAccountTypeFilter;
            public static Func<TreeJournalNode, bool> CachedAmountRowFilter;
            public static Func<string, bool> CachedPrefixFilter;
            public static Func<ValueTuple<int, decimal, decimal>, int> CachedTupleKeySelector;
            public static Func<int, bool> CachedPositiveFilter;
            public static Func<TreeJournalNode, bool> CachedDetailRowFilter;
            public static Func<TreeJournalNode, int> CachedRowAccountSelector;
            public static Func<TreeJournalNode, TreeJournalNode> CachedRowSelector;
            public static Func<TreeJournalNode, decimal> CachedRowDebitSelector;
            public static Func<TreeJournalNode, decimal> CachedRowCreditSelector;
            public static Func<TreeJournalNode, decimal> CachedDebitValueSelector;
            public static Func<TreeJournalNode, decimal> CachedCreditValueSelector;
            public static Func<TreeJournalNode, int> CachedAccountKeySelector;
            public static Func<IGrouping<int, TreeJournalNode>, int> CachedGroupKeySelector;
            /// <summary>
            /// Assigned from inside SumNetAmount on its first call, and then reused by every later
            /// call.
            /// </summary>
            public static Func<TreeJournalNode, decimal> CachedNetAmountSelector;
            public static Func<IGrouping<int, TreeJournalNode>, decimal> CachedGroupNetSum;
            public static Func<TreeJournalNode, int> CachedEntryAccountSelector;
            public static Func<IGrouping<int, TreeJournalNode>, int> CachedGroupIdSelector;
            /// <summary>
            /// Filled by SumGroupNet on first use, separately from CachedNetAmountSelector,
            /// although both hold a Debit minus Credit selector.
            /// </summary>
            public static Func<TreeJournalNode, decimal> CachedNetValueSelector;
            public static Func<IGrouping<int, TreeJournalNode>, decimal> CachedGroupNetValueSum;
            public static Func<int, int> CachedIntIdentity;
            public static Func<TreeJournalNode, bool> CachedEntryDetailFilter;
            public static Func<TreeJournalNode, int> CachedEntryAccountIdSelector;
            public static Func<TreeJournalNode, TreeJournalNode> CachedEntrySelector;
            /// <summary>
            /// The one shared target for method groups bound to slots, created when the class is
            /// first touched; every lazy assignment in this file binds to it.
            /// </summary>
            public static readonly CachedDelegates Instance = new CachedDelegates();

            /// <summary>
            /// Main-account nodes always give false. A detail node passes if it has a positive
            /// debit, a positive credit or notes that are not blank. Failing those, the cost center
            /// decides. Example: Debit 0, Credit 0, Notes "  " and CostCenterId 7 gives true
            /// through the last line, while the same node with CostCenterId null gives false.
            /// </summary>
            internal bool IsEditableDetail(TreeJournalNode t)
            {
                if (t.IsMainAccount)
                    return false;
                if (t.Debit > 0m || t.Credit > 0m || !string.IsNullOrWhiteSpace(t.Notes))
                    return true;
                return t.CostCenterId.HasValue;
            }

            /// <summary>
            /// True only for nodes that are neither main accounts nor split clones; IsDetailRow and
            /// IsDetailEntry apply the same two tests.
            /// </summary>
            internal bool IsDetailNonClone(TreeJournalNode t)
            {
                return !t.IsMainAccount && !t.IsSplitClone;
            }

            internal int SelectAccountId(TreeJournalNode t)
            {
                return t.AccountId;
            }

            /// <summary>
            /// Identity selector, so a projection through it yields the same node references, not
            /// copies.
            /// </summary>
            internal TreeJournalNode SelectNode(TreeJournalNode t)
            {
                return t;
            }

            /// <summary>
            /// Reads Visibility directly, so a null column throws here, unlike IsColumnShown.
            /// </summary>
            internal bool IsColumnVisible(DataGridColumn t)
            {
                return t.Visibility == Visibility.Visible;
            }

            /// <summary>
            /// Returns the column's current on-screen position, which can differ from its place in
            /// the Columns collection after reordering.
            /// </summary>
            internal int GetColumnDisplayIndex(DataGridColumn t)
            {
                return t.DisplayIndex;
            }

            /// <summary>
            /// Null-tolerant variant: a null column gives false instead of throwing, and Hidden as
            /// well as Collapsed count as not shown.
            /// </summary>
            internal bool IsColumnShown(DataGridColumn t)
            {
                return t != null && t.Visibility == Visibility.Visible;
            }

            /// <summary>
            /// Path.GetInvalidFileNameChars returns a new array on each call, and Contains scans
            /// it, so filtering an n-character string builds n arrays. The result is true when the
            /// character may appear in a file name.
            /// </summary>
            internal bool IsNotInvalidFileChar(char t)
            {
                return !Path.GetInvalidFileNameChars().Contains(t);
            }

            /// <summary>
            /// IsAffectedNode, IsAffectedLine and IsAffectedEntry all return the IsAffected flag
            /// unchanged.
            /// </summary>
            internal bool IsAffectedNode(TreeJournalNode t)
            {
                return t.IsAffected;
            }

            internal bool IsSplitCloneNode(TreeJournalNode t)
            {
                return t.IsSplitClone;
            }

            internal bool IsNotMainAccount(TreeJournalNode t)
            {
                return !t.IsMainAccount;
            }

            internal bool IsAffectedLine(TreeJournalNode t)
            {
                return t.IsAffected;
            }

            internal bool IsSplitCloneLine(TreeJournalNode t)
            {
                return t.IsSplitClone;
            }

            internal bool IsNonMainLine(TreeJournalNode t)
            {
                return !t.IsMainAccount;
            }

            internal bool IsSplitCloneRow(TreeJournalNode t)
            {
                return t.IsSplitClone;
            }

            internal bool IsNonMainRow(TreeJournalNode t)
            {
                return !t.IsMainAccount;
            }

            /// <summary>
            /// Returns the record's CanEdit flag; a null record throws.
            /// </summary>
            internal bool CanEditRecord(PermissionRecord t)
            {
                return t.CanEdit;
            }

            internal bool RequiresSupervisorEdit(PermissionRecord t)
            {
                return t.RequireSupervisorEdit;
            }

            internal bool IsAffectedEntry(TreeJournalNode t)
            {
                return t.IsAffected;
            }

            /// <summary>
            /// Returns the raw debit, so any sum built on it includes zero and negative values as
            /// stored.
            /// </summary>
            internal decimal GetDebit(TreeJournalNode t)
            {
                return t.Debit;
            }

            internal decimal GetCredit(TreeJournalNode t)
            {
                return t.Credit;
            }

            /// <summary>
            /// A positive amount on either side of a non-main node is required. Zero or negative
            /// amounts on both sides give false, so Debit 0 and Credit -5 is rejected. HasAmountRow
            /// applies the identical test.
            /// </summary>
            internal bool HasAmount(TreeJournalNode t)
            {
                return !t.IsMainAccount && (t.Debit > 0m || t.Credit > 0m);
            }

            /// <summary>
            /// Ordinal, case-insensitive comparison against the two UiStrings values. When
            /// AccountType is null and the UiStrings value is not, string.Equals returns false for
            /// that comparison instead of throwing.
            /// </summary>
            internal bool IsAccountTypeMatch(TreeJournalNode t)
            {
                return string.Equals(t.AccountType, UiStrings.BVp(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(t.AccountType, UiStrings.baU(), StringComparison.OrdinalIgnoreCase);
            }

            internal bool HasAmountRow(TreeJournalNode t)
            {
                return !t.IsMainAccount && (t.Debit > 0m || t.Credit > 0m);
            }

            /// <summary>
            /// Ordinal and case-sensitive, so casing must match exactly; StartsWith is an instance
            /// call, so a null string throws.
            /// </summary>
            internal bool StartsWithPrefix(string t)
            {
                return t.StartsWith(UiStrings.lUq(), StringComparison.Ordinal);
            }

            /// <summary>
            /// Returns the int component of the tuple and ignores both decimals; the Item1 values
            /// are left as they are, so equal keys stay equal.
            /// </summary>
            internal int GetFirstItem(ValueTuple<int, decimal, decimal> x)
            {
                return x.Item1;
            }

            /// <summary>
            /// Zero and negative values are rejected, so only ints of 1 and above pass.
            /// </summary>
            internal bool IsPositive(int t)
            {
                return t > 0;
            }

            /// <summary>
            /// Same test as IsDetailNonClone: main accounts and split clones are both excluded.
            /// </summary>
            internal bool IsDetailRow(TreeJournalNode t)
            {
                return !t.IsMainAccount && !t.IsSplitClone;
            }

            internal int GetRowAccountId(TreeJournalNode t)
            {
                return t.AccountId;
            }

            internal TreeJournalNode SelectRow(TreeJournalNode t)
            {
                return t;
            }

            internal decimal GetRowDebit(TreeJournalNode t)
            {
                return t.Debit;
            }

            internal decimal GetRowCredit(TreeJournalNode t)
            {
                return t.Credit;
            }

            internal decimal GetDebitValue(TreeJournalNode t)
            {
                return t.Debit;
            }

            internal decimal GetCreditValue(TreeJournalNode t)
            {
                return t.Credit;
            }

            internal int GetAccountKey(TreeJournalNode t)
            {
                return t.AccountId;
            }

            /// <summary>
            /// Returns the key the group was formed on, which is whatever int the preceding GroupBy
            /// selector produced.
            /// </summary>
            internal int GetGroupKey(IGrouping<int, TreeJournalNode> t)
            {
                return t.Key;
            }

            /// <summary>
            /// Sums Debit minus Credit over the group and assigns the node selector to its slot on
            /// the first call only. Example: nodes with (Debit 100, Credit 0) and (Debit 0, Credit
            /// 30) give 70; a group with more credit than debit gives a negative total.
            /// Enumerable.Sum returns 0 for an empty sequence.
            /// </summary>
            internal decimal SumNetAmount(IGrouping<int, TreeJournalNode> t)
            {
                return t.Sum(CachedNetAmountSelector ?? (CachedNetAmountSelector = Instance.GetNetAmount));
            }

            /// <summary>
            /// Positive when debit exceeds credit, negative when credit exceeds debit, and zero
            /// when the two are equal.
            /// </summary>
            internal decimal GetNetAmount(TreeJournalNode t)
            {
                return t.Debit - t.Credit;
            }

            internal int GetNodeAccountId(TreeJournalNode t)
            {
                return t.AccountId;
            }

            internal int GetGroupId(IGrouping<int, TreeJournalNode> t)
            {
                return t.Key;
            }

            /// <summary>
            /// Same calculation as SumNetAmount, but it caches its selector in
            /// CachedNetValueSelector, so the two slots fill independently.
            /// </summary>
            internal decimal SumGroupNet(IGrouping<int, TreeJournalNode> t)
            {
                return t.Sum(CachedNetValueSelector ?? (CachedNetValueSelector = Instance.GetNetValue));
            }

            internal decimal GetNetValue(TreeJournalNode t)
            {
                return t.Debit - t.Credit;
            }

            /// <summary>
            /// Identity over ints, passing each value through unchanged.
            /// </summary>
            internal int SelectInt(int t)
            {
                return t;
            }

            internal bool IsDetailEntry(TreeJournalNode t)
            {
                return !t.IsMainAccount && !t.IsSplitClone;
            }

            internal int GetEntryAccountId(TreeJournalNode t)
            {
                return t.AccountId;
            }

            internal TreeJournalNode SelectEntry(TreeJournalNode t)
            {
                return t;
            }
        }

        /// <summary>
        /// Bridges UI events to the surface. Owner must be set before any handler is attached, and
        /// searchPlaceholder before UpdateSearchPlaceholder can be raised, because every handler
        /// dereferences its field without a null check.
        /// </summary>
        private sealed class TreeSheetJournalHandlers
        {
            public TreeSheetJournalWpfSurface Owner;
            public TextBlock searchPlaceholder;

            internal void HandleRestoreDraftClick(object sender, RoutedEventArgs e)
            {
                Owner.RestoreJournalDraft();
            }

            /// <summary>
            /// The draft is cleared through a static call before the banner is hidden, so it is
            /// removed even though no surface state is read.
            /// </summary>
            internal void HandleDismissDraftClick(object sender, RoutedEventArgs e)
            {
                TreeSheetJournalWpfSurface.ClearJournalDraft();
                Owner._bannerWip.Visibility = Visibility.Collapsed;
            }

            /// <summary>
            /// Both insert handlers route through NavigateTo and differ only in the UiStrings value
            /// they pass.
            /// </summary>
            internal void HandleInsertMainClick(object sender, RoutedEventArgs e)
            {
                Owner.NavigateTo(UiStrings.anU());
            }

            internal void HandleInsertSubClick(object sender, RoutedEventArgs e)
            {
                Owner.NavigateTo(UiStrings.aqu());
            }

            internal void HandleAttachClick(object sender, RoutedEventArgs e)
            {
                Owner.OpenAttachments();
            }

            /// <summary>
            /// Toggling the keyboard is best effort: any exception from Toggle is caught and
            /// discarded, so a failure neither reaches the dispatcher nor changes the surface.
            /// </summary>
            internal void HandleToggleKeyboard(object sender, RoutedEventArgs e)
            {
                try
                {
                    FrmPosVirtualKeyboard.Toggle(Owner._owner, null, false);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Skipped while _isInitializing is set, so currency values assigned during setup do
            /// not recompute the rate; otherwise UpdateExchangeRate is called with true.
            /// </summary>
            internal void HandleCurrencySelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                if (!Owner._isInitializing)
                    Owner.UpdateExchangeRate(true);
            }

            internal void ShowWarning(string message)
            {
                Owner.ShowNotice(message, MessageKind.Warning);
            }

            internal void ShowError(string message)
            {
                Owner.ShowNotice(message, MessageKind.Error);
            }

            /// <summary>
            /// Every user change marks the tracker dirty, but the visible nodes are refreshed only
            /// when _cboFilterCostCenter holds an int above zero. A null selection, a non-int value
            /// or 0 marks the sheet dirty and leaves the view unchanged.
            /// </summary>
            internal void HandleHeaderCostCenterChanged(object sender, SelectionChangedEventArgs e)
            {
                if (Owner._isInitializing)
                    return;

                Owner._tracker.MarkDirty();
                if (Owner._cboFilterCostCenter?.SelectedValue is int costCenterId && costCenterId > 0)
                    Owner.RefreshVisibleNodes();
            }

            internal void HandleFillBlankNotesClick(object sender, RoutedEventArgs e)
            {
                Owner.ApplyNotesToAffected();
            }

            /// <summary>
            /// Filtering is deferred to ScheduleSearch; the refresh itself happens in
            /// HandleSearchDebounceTick.
            /// </summary>
            internal void HandleSearchTextChanged(object sender, TextChangedEventArgs e)
            {
                Owner.ScheduleSearch();
            }

            /// <summary>
            /// The placeholder is visible for a null or empty search text and collapsed as soon as
            /// any character, including a space, is typed.
            /// </summary>
            internal void UpdateSearchPlaceholder(object sender, TextChangedEventArgs e)
            {
                searchPlaceholder.Visibility = string.IsNullOrEmpty(Owner._txtSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
            }

            /// <summary>
            /// Both filter-combo handlers ignore changes made while the owner is initializing, then
            /// refresh.
            /// </summary>
            internal void HandleNatureFilterChanged(object sender, SelectionChangedEventArgs e)
            {
                if (!Owner._isInitializing)
                    Owner.RefreshVisibleNodes();
            }

            internal void HandleCostCenterFilterChanged(object sender, SelectionChangedEventArgs e)
            {
                if (!Owner._isInitializing)
                    Owner.RefreshVisibleNodes();
            }

            /// <summary>
            /// Checked and unchecked events run the same refresh, so either state change re-applies
            /// the filters.
            /// </summary>
            internal void HandleHideMainChecked(object sender, RoutedEventArgs e)
            {
                Owner.RefreshVisibleNodes();
            }

            internal void HandleHideMainUnchecked(object sender, RoutedEventArgs e)
            {
                Owner.RefreshVisibleNodes();
            }

            internal void HandleAffectedOnlyChecked(object sender, RoutedEventArgs e)
            {
                Owner.RefreshVisibleNodes();
            }

            internal void HandleAffectedOnlyUnchecked(object sender, RoutedEventArgs e)
            {
                Owner.RefreshVisibleNodes();
            }

            /// <summary>
            /// The checkbox state is passed straight through: checked shows the balance columns and
            /// unchecked hides them.
            /// </summary>
            internal void HandleShowBalancesChecked(object sender, RoutedEventArgs e)
            {
                Owner.SetBalanceColumnsVisible(true);
            }

            internal void HandleShowBalancesUnchecked(object sender, RoutedEventArgs e)
            {
                Owner.SetBalanceColumnsVisible(false);
            }

            /// <summary>
            /// HandleLoadAllAccounts and HandleLoadAccounts make the identical ReloadAccountTree
            /// call, and both skip it while initializing.
            /// </summary>
            internal void HandleLoadAllAccounts(object sender, RoutedEventArgs e)
            {
                if (!Owner._isInitializing)
                    Owner.ReloadAccountTree(true, null);
            }

            internal void HandleLoadAccounts(object sender, RoutedEventArgs e)
            {
                if (!Owner._isInitializing)
                    Owner.ReloadAccountTree(true, null);
            }

            internal void HandleExportTemplateClick(object sender, RoutedEventArgs e)
            {
                Owner.ExportToExcel();
            }

            internal void HandleImportTemplateClick(object sender, RoutedEventArgs e)
            {
                Owner.ImportFromExcel();
            }

            internal void HandlePasteExcelClick(object sender, RoutedEventArgs e)
            {
                Owner.PasteFromClipboard();
            }

            internal void HandlePlugBalanceClick(object sender, RoutedEventArgs e)
            {
                Owner.AutoBalanceNode();
            }

            internal void ExpandAllNodes()
            {
                Owner.SetAllExpanded(true);
            }

            internal void CollapseAllNodes()
            {
                Owner.SetAllExpanded(false);
            }

            /// <summary>
            /// The handler is async void, so it returns to the dispatcher at the first await, and
            /// an exception from the awaited call is raised on the synchronization context rather
            /// than returned to the event source.
            /// </summary>
            internal async void HandleApproveReadOnlyDraftAsync(object sender, RoutedEventArgs e)
            {
                await Owner.SaveWithOverrideAsync(false);
            }

            internal async void HandleSaveAsync(object sender, RoutedEventArgs e)
            {
                // Save and save-and-print use the same call and differ only in the first argument.
                await Owner.SaveRegAsync(false, false);
            }

            internal async void HandleSavePrintAsync(object sender, RoutedEventArgs e)
            {
                await Owner.SaveRegAsync(true, false);
            }

            /// <summary>
            /// Same async void behaviour as the save handlers: the reload continues after the click
            /// event has returned.
            /// </summary>
            internal async void HandleLoadAsync(object sender, RoutedEventArgs e)
            {
                await Owner.ReloadAsync();
            }

            internal void HandlePrintOnlyClick(object sender, RoutedEventArgs e)
            {
                Owner.PrintRegister();
            }

            internal void HandleNewClick(object sender, RoutedEventArgs e)
            {
                Owner.ConfirmResetIfDirty();
            }

            /// <summary>
            /// Stopping the timer first keeps it from ticking again until something restarts it, so
            /// one burst of typing yields one refresh.
            /// </summary>
            internal void HandleSearchDebounceTick(object sender, EventArgs e)
            {
                Owner._searchDebounceTimer.Stop();
                Owner.RefreshVisibleNodes();
            }
        }

        /// <summary>
        /// allowedManual must be assigned before the predicate runs; membership is a linear scan of
        /// the array by RegTypeOpt.ID.
        /// </summary>
        private sealed class AllowedManualFilter
        {
            public int[] allowedManual;

            internal bool IsAllowedManual(RegTypeOpt t)
            {
                return allowedManual.Contains(t.ID);
            }
        }

        /// <summary>
        /// Holds one set of filter inputs for a pass over the nodes; changing a field between calls
        /// changes the outcome for later nodes.
        /// </summary>
        private sealed class JournalRowFilter
        {
            public string[] tokens;
            public TreeNatureFilter natureFilter;
            public int? ccFilter;
            public int? headerCcId;
            public bool affectedOnly;

            /// <summary>
            /// Main-account nodes are rejected before the static MatchesFilter is consulted, so
            /// they never pass, whatever the tokens or flags are.
            /// </summary>
            internal bool MatchesFilter(TreeJournalNode t)
            {
                return !t.IsMainAccount && TreeSheetJournalWpfSurface.MatchesFilter(t, tokens, natureFilter, ccFilter, headerCcId, affectedOnly);
            }
        }

        /// <summary>
        /// includeSet must be non-null when the predicate runs; membership follows
        /// TreeJournalNode's equality, which is by reference unless the type overrides Equals and
        /// GetHashCode.
        /// </summary>
        private sealed class IncludeSetFilter
        {
            public HashSet<TreeJournalNode> includeSet;

            internal bool IsInIncludeSet(TreeJournalNode t)
            {
                return includeSet.Contains(t);
            }
        }

        private sealed class CellFocusHelper
        {
            public TreeSheetJournalWpfSurface Surface;
            public TreeJournalNode target;
            public DataGridColumn column;

            /// <summary>
            /// Locates the cell for target and column through FindCellContainer. When a cell is
            /// found it gets both logical and keyboard focus. When FindCellContainer returns null,
            /// the grid itself is focused instead.
            /// </summary>
            internal void FocusTargetCell()
            {
                DataGridCell cell = Surface.FindCellContainer(target, column);
                if (cell != null)
                {
                    cell.Focus();
                    Keyboard.Focus(cell);
                    return;
                }
                Surface._grid.Focus();
            }
        }

        private sealed class ManualRegPermanentAction
        {
            public bool negativeCashOverrideApproved;
            public int targetId;
            public int uid;

            /// <summary>
            /// Builds a new Regs for each call and passes targetId, uid and the override flag in
            /// that order, so the three fields must be set first.
            /// </summary>
            internal void MakePermanent()
            {
                Regs regs = new Regs();
                regs.MakeManualRegPermanent(targetId, uid, negativeCashOverrideApproved);
            }
        }

        private sealed class EditRegFromOutsideAction
        {
            public FrmRegsAddQuick frmQuick;
            public int targetRegId;

            /// <summary>
            /// frmQuick must be assigned before this runs; targetRegId is passed as is, including
            /// 0.
            /// </summary>
            internal void EditRegFromOutside()
            {
                frmQuick.InitEditRegFromOutside(targetRegId);
            }
        }

        private sealed class ActionHandler
        {
            public Action onClick;

            /// <summary>
            /// With onClick null the click does nothing, and otherwise the captured action runs
            /// once for each click.
            /// </summary>
            internal void HandleClick(object sender, RoutedEventArgs e)
            {
                onClick?.Invoke();
            }
        }

        private sealed class PeriodSeedContext
        {
            public FrmTreeSheetJournalWpfHost hostForm;
            public int fiscalYearId;
            public DateTime asOfDate;
            public IReadOnlyList<ValueTuple<int, decimal, decimal>> lines;

            /// <summary>
            /// Seeds the host only when its Loaded event fires, passing the captured fiscal year,
            /// date and lines at that moment.
            /// </summary>
            internal void HandleLoaded(object sender, EventArgs e)
            {
                hostForm.LoadPeriodSummarySeed(fiscalYearId, asOfDate, lines);
            }
        }

        private sealed partial class DialogState
        {
            /// <summary>
            /// OnSplitClicked sets this to 2; the dialog reads it together with pickedDate and
            /// subtractExistingOpening.
            /// </summary>
            public int chosenOption;
            public DateTime pickedDate;
            public MelroliaDatePicker dpSummary;
            public DateTime defaultSummaryDate;
            public bool subtractExistingOpening;
            public CheckBox chkSubOpening;
            public Window Dialog;
            public string fyName;
            public int userId;
            public int fyId;
            public int? hdrCc;
            public DateTime fyStart;
            public List<Regs.RegPostingLine> openLines;
            public int selectedCurrId;
            public TreeSheetJournalWpfSurface Owner;
            public decimal exchangeRate;
            public string openCode;
            public int sumHeadId;
            public List<Regs.RegPostingLine> summaryLines;
            public string sumCode;
            public Action<MySqlConnection, MySqlTransaction> TransactionAction;

            /// <summary>
            /// Records the split choice and the date: the picker's date with its time part removed,
            /// or defaultSummaryDate when nothing is picked. The subtract flag is true only for a
            /// checkbox that exists and is checked, so null, unchecked or indeterminate gives
            /// false. Setting DialogResult then closes a window shown with ShowDialog. Example: a
            /// picker value of 14:30 on some day becomes midnight of that day.
            /// </summary>
            internal void OnSplitClicked(object sender, RoutedEventArgs e)
            {
                chosenOption = 2;
                DateTime? selected = dpSummary.SelectedDate;
                pickedDate = selected.HasValue ? selected.GetValueOrDefault().Date : defaultSummaryDate;
                subtractExistingOpening = chkSubOpening != null && chkSubOpening.IsChecked.GetValueOrDefault();
                Dialog.DialogResult = true;
            }
        }
    }
}
