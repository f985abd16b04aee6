/*
 * Runs the split step of saving a tree-journal voucher. It reads the fiscal year's bounds and any
 * posted opening balances, then shows a modal dialog where the user picks a summary date and
 * chooses to split, keep or cancel. Keep can apply the existing opening balances and returns.
 * Split builds per-account opening amounts, either from the balanced non-temporary rows or from an
 * imported Excel sheet. It turns them into two lists of posting lines, which the shared
 * DialogState posts in one background call before the surface is reset. DialogState carries the
 * dialog controls, the user's choice and the posting results between these steps.
 */
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Regs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.Classes;
using RalveDor.AppClasses.TreeJournal;
using RalveDor.AppForms.WpfNative;
using tcon = App.AppSettings2;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.RegsSurface
{
    public sealed partial class TreeSheetJournalWpfSurface : UserControl
    {
        /// <summary>
        /// Returns a VoucherSaveResult. Cancelled means nothing was posted. A result with neither
        /// Cancelled nor HandledCompletely comes from the keep option. HandledCompletely and
        /// CommittedSplit are set only after the split has been posted. tempNodes is expected to be
        /// a subset of affectedNodes, since the non-temporary rows are taken as the difference of
        /// the two.
        /// </summary>
        private async Task<VoucherSaveResult> SaveVoucherAsync(List<TreeJournalNode> affectedNodes, List<TreeJournalNode> tempNodes, int fyId, DateTime currentSelectedDate, int selectedCurrId, decimal exchangeRate, bool saveAsDraft, bool foreignEntry, bool printAfterSave)
        {
            // DialogState holds the values the button handlers and PostInTransaction read and
            // write, so each field must be filled before ShowDialog or the post uses it.
            DialogState state = new DialogState();
            state.fyId = fyId;
            state.selectedCurrId = selectedCurrId;
            state.Owner = this;
            state.exchangeRate = exchangeRate;
            VoucherSaveResult result = new VoucherSaveResult();
            // Starts as the caller's date so that every early cancel still returns a date; it is
            // replaced by the picked date once that date passes the range check.
            result.SummaryDate = currentSelectedDate;
            state.fyStart = currentSelectedDate.Date;
            // If the year row is missing, fyStart and fyEnd both stay at the
            // selected date, so the check further down accepts only that date.
            DateTime fyEnd = currentSelectedDate.Date;
            state.fyName = string.Empty;
            // Maps account ID to the signed opening balance already posted for this fiscal year. A
            // non-empty map adds the subtract checkbox and blocks the split path.
            Dictionary<int, decimal> existingOpening = new Dictionary<int, decimal>();
            // Any database failure here shows an error and returns with Cancelled set.
            try
            {
                DatabaseAccess db1 = new DatabaseAccess();
                DataTable yhDt = new DataTable();
                db1.GetData("SELECT tblYears.fyName, tblYears.fyStartDate, tblYears.fyEndDate FROM tblYears WHERE tblYears.fyID = @fy AND IFNULL(tblYears.disableRow,0)=0 LIMIT 1;", new MySqlParameter[1]
                {
                    new MySqlParameter("@fy", MySqlDbType.Int32) { Value = state.fyId }
                }, yhDt);
                if (yhDt.Rows.Count > 0)
                {
                    DataRow r = yhDt.Rows[0];
                    state.fyName = (Convert.ToString(r["fyName"]) ?? string.Empty);
                    state.fyStart = Convert.ToDateTime(r["fyStartDate"]).Date;
                    r = yhDt.Rows[0];
                    fyEnd = Convert.ToDateTime(r["fyEndDate"]).Date;
                }
                DataTable obDt = new DataTable();
                // Reads opening-balance voucher rows (regHeadKind 7) of this fiscal year that pass
                // the posted-entries filter and carry a balance.
                db1.GetData("SELECT tblVouchers.posAccountID, tblVouchers.posAccountBalanceLimit FROM tblVouchers WHERE tblVouchers.posFiscalYearID = @fy AND tblVouchers.regHeadKind = 7 " + DaqiqRegHeadKinds.OpeningClause("tblVouchers", UiStrings.bes()) + UiStrings.luF() + PostedEntriesSqlFilter.Clause("tblVouchers").TrimStart() + @"
AND tblVouchers.posAccountBalanceLimit IS NOT NULL;", new MySqlParameter[1]
                {
                    new MySqlParameter("@fy", MySqlDbType.Int32) { Value = state.fyId }
                }, obDt);
                foreach (DataRow dr in obDt.Rows)
                {
                    int aid = Convert.ToInt32(dr["posAccountID"]);
                    decimal bal = Convert.ToDecimal(dr["posAccountBalanceLimit"]);
                    // The decimal constructor with scale 4 gives 0.0001, so balances at or below
                    // that size are treated as zero and left out. A later row for the same account
                    // overwrites an earlier one rather than adding to it.
                    if (System.Math.Abs(bal) > new decimal(1, 0, 0, false, 4))
                    {
                        existingOpening[aid] = bal;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
                result.Cancelled = true;
                return result;
            }
            // Picks the default date. If today is on or after the year end, the year end is used.
            // Otherwise the selected date is used when it lies after the start and on or before
            // the end; in all other cases today is used. Example: with a year of 2024-01-01 to
            // 2024-12-31, a selected date of 2024-01-01 and today 2024-06-10, the start date fails
            // the strict check, so today is chosen.
            state.defaultSummaryDate = (DateTime.Today >= fyEnd) ? fyEnd : ((currentSelectedDate.Date > state.fyStart && currentSelectedDate.Date <= fyEnd) ? currentSelectedDate.Date : DateTime.Today);
            // Clamps the default into the year, which matters when today falls before the year
            // start.
            if (state.defaultSummaryDate < state.fyStart)
            {
                state.defaultSummaryDate = state.fyStart;
            }
            if (state.defaultSummaryDate > fyEnd)
            {
                state.defaultSummaryDate = fyEnd;
            }
            // Rows not marked temporary. Their debit and credit totals, together with the
            // temporary totals, decide whether the entry can be carried over without an imported
            // file.
            List<TreeJournalNode> nonTempNodes = affectedNodes.Except(tempNodes).ToList();
            decimal rowDebit = nonTempNodes.Sum(CachedDelegates.Instance.GetRowDebit);
            decimal rowCredit = nonTempNodes.Sum(CachedDelegates.Instance.GetRowCredit);
            decimal tempDebit = tempNodes.Sum(CachedDelegates.Instance.GetDebitValue);
            decimal tempCredit = tempNodes.Sum(CachedDelegates.Instance.GetCreditValue);
            // The carry-over path needs at least two non-temporary rows, with both they and the
            // temporary rows balanced to within 0.005.
            bool carryBalanced = nonTempNodes.Count >= 2 && Math.Abs(rowDebit - rowCredit) <= 0.005m && Math.Abs(tempDebit - tempCredit) <= 0.005m;
            // 0 means no button was pressed, so closing the window with its close box counts as a
            // cancel.
            state.chosenOption = 0;
            state.pickedDate = state.defaultSummaryDate;
            state.subtractExistingOpening = false;
            state.Dialog = new Window
            {
                Title = UiStrings.lug(),
                Width = 650,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = FormKit.UiFont(),
                Background = FormKit.SoftBackgroundBrush()
            };
            StackPanel root = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };
            root.Children.Add(new TextBlock
            {
                Text = UiStrings.luH(),
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
                Margin = new Thickness(0, 0, 0, 8)
            });
            root.Children.Add(new TextBlock
            {
                Text = string.Format(UiStrings.luh(), state.fyName, tempNodes.Count, FormatAmount(tempCredit - tempDebit)) + UiStrings.luI(),
                FontSize = 12.2,
                TextWrapping = TextWrapping.Wrap,
                Foreground = FormKit.TextBrush(),
                Margin = new Thickness(0, 0, 0, 12)
            });
            StackPanel dateRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10),
                VerticalAlignment = VerticalAlignment.Center
            };
            dateRow.Children.Add(new TextBlock
            {
                Text = UiStrings.lui(),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            state.dpSummary = new DaqiqDatePicker
            {
                Width = 140,
                Height = 30,
                SelectedDate = state.defaultSummaryDate
            };
            dateRow.Children.Add(state.dpSummary);
            root.Children.Add(dateRow);
            // Cleared first so the handlers can tell that no checkbox exists when there are no
            // opening balances.
            state.chkSubOpening = null;
            if (existingOpening.Count > 0)
            {
                state.chkSubOpening = new CheckBox
                {
                    Content = UiStrings.luJ() + state.fyName + UiStrings.luj(),
                    IsChecked = false,
                    FontSize = 11.6,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14)),
                    Margin = new Thickness(0, 0, 0, 12)
                };
                root.Children.Add(state.chkSubOpening);
            }
            Button btnSplit = FormKit.PrimaryButton(UiStrings.luK(), 0);
            btnSplit.Height = 38;
            btnSplit.HorizontalAlignment = HorizontalAlignment.Stretch;
            btnSplit.Margin = new Thickness(0, 0, 0, 8);
            // The three handlers on DialogState are expected to set chosenOption, pickedDate and
            // subtractExistingOpening and to close the dialog; the code below reads only those
            // fields.
            btnSplit.Click += state.OnSplitClicked;
            root.Children.Add(btnSplit);
            Button btnKeep = FormKit.OutlineActionButton(UiStrings.luk(), 0, false);
            btnKeep.Height = 36;
            btnKeep.HorizontalAlignment = HorizontalAlignment.Stretch;
            btnKeep.Margin = new Thickness(0, 0, 0, 8);
            btnKeep.Click += state.OnKeepClicked;
            root.Children.Add(btnKeep);
            Button btnCancel = FormKit.OutlineActionButton(UiStrings.luL(), 0, true);
            btnCancel.Height = 34;
            btnCancel.HorizontalAlignment = HorizontalAlignment.Right;
            btnCancel.MinWidth = 150;
            btnCancel.Click += state.OnCancelClicked;
            root.Children.Add(btnCancel);
            state.Dialog.Content = root;
            bool? dlgRs = state.Dialog.ShowDialog();
            // A false or null dialog result, or an option still at 0, both end as a cancel with
            // nothing changed.
            if (!dlgRs.GetValueOrDefault() || state.chosenOption == 0)
            {
                result.Cancelled = true;
                return result;
            }
            // The picked date must lie inside the fiscal year, inclusive at both ends; otherwise
            // an error lists the date and both bounds and the save is cancelled.
            if (state.pickedDate < state.fyStart || state.pickedDate > fyEnd)
            {
                ShowError(string.Format(UiStrings.lul(), state.pickedDate, state.fyStart, fyEnd));
                result.Cancelled = true;
                return result;
            }
            result.SummaryDate = state.pickedDate;
            // Option 2 keeps the entry as it is. The existing balances are applied only when the
            // checkbox was ticked. The result is returned neither cancelled nor handled, so the
            // caller goes on with its own save.
            if (state.chosenOption == 2)
            {
                if (state.subtractExistingOpening && existingOpening.Count > 0)
                {
                    ApplyBalances(existingOpening);
                }
                return result;
            }
            // The split posts its own vouchers, so it is refused for an edited voucher or a draft
            // save.
            if (_isEditMode || saveAsDraft)
            {
                ShowError("لا يمكن تنفيذ عملية الفصل أثناء التعديل أو الحفظ كمسودة. قم بتنفيذ الفصل أولاً ثم احفظ.");
                result.Cancelled = true;
                return result;
            }
            Dictionary<int, decimal> newOpeningByAccount = null;
            // Carry-over path: the opening amount of each account is the net of its non-temporary
            // rows.
            if (carryBalanced && existingOpening.Count == 0)
            {
                newOpeningByAccount = nonTempNodes.GroupBy(CachedDelegates.Instance.GetAccountKey).ToDictionary(CachedDelegates.Instance.GetGroupKey, CachedDelegates.Instance.SumNetAmount);
            }
            else
            {
                // With existing opening balances the file path is refused, so the import below
                // runs only when no opening exists and the rows are not balanced.
                if (existingOpening.Count > 0)
                {
                    ShowError(UiStrings.lum() + state.fyName + UiStrings.luN());
                    result.Cancelled = true;
                    return result;
                }
                if (!DaqiqDialogs.Confirm(this, "تأكيد", "تأكيد الفصل بقيد منفصل", "سيتم احتساب رصيد الفصل كأرصدة أول مدة عبر نسخة الأرصدة الافتتاحية.\n\n(لن تتأثر الحركات السابقة في يومية الفصل السابقة وستظل كما هي، ولكن سيتم تثبيت أرصدة أول مدة للحسابات مع قيد لرصيد أول المدة في اليوم الواحد)", "✅ تنفيذ الفصل وتحديث رصيد أول المدة", false, false))
                {
                    result.Cancelled = true;
                    return result;
                }
                OpenFileDialog obDlg = new OpenFileDialog
                {
                    Title = string.Format("اختر ملف الأرصدة الافتتاحية (بداية المدة المالية التي تبدأ من {0:yyyy/MM/dd})", state.fyStart),
                    Filter = "ملفات Excel (*.xlsx)|*.xlsx"
                };
                bool? obRs = obDlg.ShowDialog();
                if (!obRs.GetValueOrDefault() || string.IsNullOrWhiteSpace(obDlg.FileName))
                {
                    result.Cancelled = true;
                    return result;
                }
                // Loads the opening-balance sheet for the year and adds the columns the Excel
                // import fills. SelectPost is pre-set to true for accounts with transactions in
                // active years.
                DataTable obTemplate = new OpeningBalanceJournalService().LoadBalancesSheet(state.fyId, 0);
                obTemplate.Columns.Add("SelectPost", typeof(bool));
                obTemplate.Columns.Add("DebitAmount", typeof(decimal));
                obTemplate.Columns.Add("CreditAmount", typeof(decimal));
                obTemplate.Columns.Add("SignedAmount", typeof(decimal));
                foreach (DataRow row in obTemplate.Rows)
                {
                    row["SelectPost"] = Convert.ToInt64(row["HasTransactionsInActiveYears"]) != 0;
                }
                OpeningBalancePasteResult obPasteResult = OpeningBalanceExcelService.ImportTemplateFile(obDlg.FileName, obTemplate);
                // An import with no matched lines cancels before any posting line is built.
                if (obPasteResult.MatchedLines.Count == 0)
                {
                    ShowError("لا توجد سطور مطابقة داخل الملف المختار.");
                    result.Cancelled = true;
                    return result;
                }
                decimal fileDebit = default(decimal);
                decimal fileCredit = default(decimal);
                newOpeningByAccount = new Dictionary<int, decimal>();
                foreach (OpeningBalanceMatchedLine ml in obPasteResult.MatchedLines)
                {
                    // One line whose account type is not permanent cancels the whole import, even
                    // if other lines are valid.
                    if (!OpeningBalanceJournalService.IsPermanentAccountType(Convert.ToString(ml.TargetRow["actAccountTypeCode"]) ?? string.Empty))
                    {
                        ShowError("رصيد أول مدة مسموح حصراً لحسابات دائمة. يرجى التحقق من الحسابات المالية المقيدة ضمن الملف المختار.");
                        result.Cancelled = true;
                        return result;
                    }
                    fileDebit += ml.Debit;
                    fileCredit += ml.Credit;
                    int aid = Convert.ToInt32(ml.TargetRow["actAccountID"]);
                    // Adds debit minus credit per account, so repeated lines for one account add
                    // up; for example, lines of 100 debit and 30 credit give a net of 70.
                    newOpeningByAccount[aid] = (newOpeningByAccount.ContainsKey(aid) ? newOpeningByAccount[aid] : decimal.Zero) + (ml.Debit - ml.Credit);
                }
                // The scale-3 decimal is 0.005, so the file's total debit and total credit may
                // differ by at most that much.
                if (Math.Abs(fileDebit - fileCredit) > new decimal(5, 0, 0, false, 3))
                {
                    ShowError(string.Format("الملف غير متوازن. مدين: {0:N3} | دائن: {1:N3}", fileDebit, fileCredit));
                    result.Cancelled = true;
                    return result;
                }
            }
            // Net balance of every affected row, temporary or not, grouped by entry account. It is
            // used below as the balance before the split.
            Dictionary<int, decimal> allAffectedAccountIds = affectedNodes.GroupBy(CachedDelegates.Instance.GetEntryAccountId).ToDictionary(CachedDelegates.Instance.GetGroupId, CachedDelegates.Instance.SumGroupNet);
            // The union of affected accounts and opening accounts, so an account that appears only
            // in the opening set still gets an opening line.
            HashSet<int> splitAccIds = new HashSet<int>(allAffectedAccountIds.Keys);
            foreach (int k in newOpeningByAccount.Keys)
            {
                splitAccIds.Add(k);
            }
            state.openLines = new List<RegPostingLine>();
            state.summaryLines = new List<RegPostingLine>();
            // One cost center taken from the header is applied to every line of both vouchers.
            state.hdrCc = DaqiqCostCenterScope.EnforceNullable(GetHeaderCostCenterId(), UiStrings.RI());
            int openLn = 1;
            int sumLn = 1;
            // Accounts are visited in ascending ID order, so the line numbers follow the account
            // IDs.
            foreach (int aid in from x in splitAccIds
orderby x
select x)
            {
                AccountFilter filter = new AccountFilter();
                filter.TargetAccountId = aid;
                decimal oldOpen = (newOpeningByAccount.ContainsKey(aid) ? newOpeningByAccount[aid] : decimal.Zero);
                decimal preBal = (allAffectedAccountIds.ContainsKey(aid) ? allAffectedAccountIds[aid] : decimal.Zero);
                // The carry-over path puts an account's full pre-split balance on the summary
                // voucher only when a temporary row uses that account, and 0 otherwise. The file
                // path posts what is left after the opening: for example, preBal 1000 with oldOpen
                // 600 gives a summary of 400.
                decimal num = (carryBalanced ? (tempNodes.Any(filter.MatchesAccount) ? preBal : decimal.Zero) : (preBal - oldOpen));
                decimal netSummary = num;
                // The scale-4 decimal is 0.0005; amounts at or below that size produce no line. A
                // positive amount becomes a debit and a negative one becomes a credit of its
                // absolute value.
                if (System.Math.Abs(oldOpen) > new decimal(5, 0, 0, false, 4))
                {
                    decimal pd = ((oldOpen > decimal.Zero) ? oldOpen : decimal.Zero);
                    decimal pc = ((oldOpen < decimal.Zero) ? (-oldOpen) : decimal.Zero);
                    state.openLines.Add(new RegPostingLine
                    {
                        AccID = aid,
                        Debit = (foreignEntry ? System.Math.Round(pd * exchangeRate, 6, MidpointRounding.AwayFromZero) : pd),
                        Credit = (foreignEntry ? System.Math.Round(pc * exchangeRate, 6, MidpointRounding.AwayFromZero) : pc),
                        DebitFC = (foreignEntry ? new decimal?(pd) : null),
                        CreditFC = (foreignEntry ? new decimal?(pc) : null),
                        CurrencyID = (foreignEntry ? new int?(selectedCurrId) : null),
                        BaseCurrencyID = _baseCurrencyId,
                        ExchangeRate = exchangeRate,
                        RegType = UiStrings.bDR(),
                        Notes = "جانب دائن بقيمة الرصيد الابتدائي للفصل",
                        LineNo = openLn++,
                        CostCenterID = state.hdrCc
                    });
                }
                // Same sign split and threshold as the opening line, applied to the summary
                // amount.
                if (System.Math.Abs(netSummary) > new decimal(5, 0, 0, false, 4))
                {
                    decimal sd = ((netSummary > decimal.Zero) ? netSummary : decimal.Zero);
                    decimal sc = ((netSummary < decimal.Zero) ? (-netSummary) : decimal.Zero);
                    state.summaryLines.Add(new RegPostingLine
                    {
                        AccID = aid,
                        Debit = (foreignEntry ? System.Math.Round(sd * exchangeRate, 6, MidpointRounding.AwayFromZero) : sd),
                        Credit = (foreignEntry ? System.Math.Round(sc * exchangeRate, 6, MidpointRounding.AwayFromZero) : sc),
                        DebitFC = (foreignEntry ? new decimal?(sd) : null),
                        CreditFC = (foreignEntry ? new decimal?(sc) : null),
                        CurrencyID = (foreignEntry ? new int?(selectedCurrId) : null),
                        BaseCurrencyID = _baseCurrencyId,
                        ExchangeRate = exchangeRate,
                        RegType = UiStrings.bDq(),
                        Notes = "الرصيد النهائي بعد قيود الفصل",
                        LineNo = sumLn++,
                        CostCenterID = state.hdrCc
                    });
                }
            }
            // Each voucher needs at least two lines. A single account on either side cancels the
            // save before anything is written.
            if (state.openLines.Count < 2 || state.summaryLines.Count < 2)
            {
                ShowError("لا توجد أرصدة كافية لترحيل الفصل.");
                result.Cancelled = true;
                return result;
            }
            // The codes and head ID are reset before the post; the success notice and the print
            // step read them from state afterwards.
            state.userId = tcon.Default.CurrentUserID;
            state.openCode = string.Empty;
            state.sumCode = string.Empty;
            state.sumHeadId = 0;
            // Posting runs off the UI thread. An exception thrown there is not caught here and
            // passes to the caller of this method, before the draft is cleared.
            await Task.Run(() => state.PostInTransaction());
            ClearJournalDraft();
            _bannerWip.Visibility = Visibility.Collapsed;
            JournalSaved?.Invoke();
            // Printing is skipped when the post left the summary head ID at 0.
            if (printAfterSave && state.sumHeadId > 0)
            {
                new RegReviewNavigationService(_owner as System.Windows.Forms.Form).PrintReg(state.sumHeadId);
            }
            // The surface is reset only after the JournalSaved listeners and the optional print
            // have run.
            ResetForNewVoucher();
            ShowNotice(string.Format("تم تنفيذ الفصل بنجاح.\r\n\r\nقيد رصيد أول المدة: {0} (تاريخ {1:yyyy/MM/dd})\r\nقيد إعادة الترحيل: {2} (تاريخ {3:yyyy/MM/dd})", state.openCode, state.fyStart, state.sumCode, state.pickedDate), MessageKind.Success);
            // Tells the caller that the split has posted both vouchers, so it must not run its
            // normal save.
            result.HandledCompletely = true;
            result.CommittedSplit = true;
            return result;
        }
    }
}
