/*
 * Shows a running ledger statement for one workshop worker's follow-up account, built entirely in
 * code as a WPF window. The constructor resolves the worker and account details from the database,
 * then builds the layout, then fills it. Reload reads posted journal lines for the account in the
 * chosen date range, starts from an opening balance taken from everything before the range, and
 * keeps a running credit-minus-debit balance per row. When no account is linked, a banner offers
 * to create one, after which the details are re-read and the statement is reloaded. The date
 * buttons and the clear button also funnel into Reload.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Workshop
{
    public sealed class WorkerAccountStatementDialog : Window
    {
        /// <summary>
        /// Zero or negative means no worker is known, and LoadWorkerInfo then falls back to looking
        /// up the account alone.
        /// </summary>
        private readonly int _workerId;
        private string _workerCode;
        private string _workerName;
        private string _roleTitle;
        private string _phone;
        /// <summary>
        /// Not readonly because the account can be supplied by the caller, found on the worker's
        /// row, or created later from the banner button. Every check for a linked account uses a
        /// value above zero.
        /// </summary>
        private int _accountId;
        private string _accountCode;
        private string _accountName;
        private readonly DatabaseAccess _db = new DatabaseAccess();
        /// <summary>
        /// Bound once as the grid's ItemsSource, so Reload only clears and refills this collection
        /// and the grid follows automatically.
        /// </summary>
        private readonly ObservableCollection<StatementRowVm> _rows = new ObservableCollection<StatementRowVm>();

        private DatePicker _dpFrom;
        private DatePicker _dpTo;
        private DataGrid _grid;
        private TextBlock _lblWorkerInfo;
        private TextBlock _lblAccountInfo;
        private TextBlock _statOpening;
        private TextBlock _statDebit;
        private TextBlock _statCredit;
        private TextBlock _statBalance;
        private Border _bannerNoAccount;
        private Button _btnCreateAccount;

        /// <summary>
        /// The three calls must stay in this order: the header text reads the fields filled by
        /// LoadWorkerInfo, and Reload writes into the stat blocks and reads the date pickers that
        /// BuildUi creates.
        /// </summary>
        public WorkerAccountStatementDialog(int workerId, string workerName = null, int accountId = 0)
        {
            _workerId = workerId;
            _workerName = workerName;
            _accountId = accountId;
            Title = "کارتەحسابی کرێکار";
            Width = 980;
            Height = 650;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            LoadWorkerInfo();
            BuildUi();
            Reload();
        }

        /// <summary>
        /// Fills the worker and account fields. A positive worker id wins; otherwise a positive
        /// account id is used; with neither, nothing is queried and the fields keep what the
        /// constructor set.
        /// </summary>
        private void LoadWorkerInfo()
        {
            if (_workerId > 0)
            {
                var dt = new DataTable();
                _db.GetData("SELECT * FROM v_workshop_registered_workers WHERE worker_id = @id", new[]
                {
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = _workerId }
                }, dt);

                if (dt.Rows.Count > 0)
                {
                    var r = dt.Rows[0];
                    _workerCode = Convert.ToString(r["worker_code"]);
                    _workerName = Convert.ToString(r["worker_name"]);
                    _roleTitle = Convert.ToString(r["role_title"]);
                    _phone = Convert.ToString(r["phone"]);
                    // The account id is only overwritten when the view has one, so an id passed to
                    // the constructor or just created survives a worker row whose account column
                    // is null.
                    if (r["account_id"] != DBNull.Value) _accountId = Convert.ToInt32(r["account_id"]);
                    _accountCode = Convert.ToString(r["account_code"]);
                    _accountName = Convert.ToString(r["account_name"]);
                }
            }
            else if (_accountId > 0)
            {
                var dt = new DataTable();
                _db.GetData("SELECT code AS account_code, name AS account_name FROM accounts WHERE id = @id", new[]
                {
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = _accountId }
                }, dt);
                if (dt.Rows.Count > 0)
                {
                    _accountCode = Convert.ToString(dt.Rows[0]["account_code"]);
                    _accountName = Convert.ToString(dt.Rows[0]["account_name"]);
                    // With no worker row to read, the account's own name stands in for the worker
                    // name, but only if the caller gave none.
                    if (string.IsNullOrEmpty(_workerName)) _workerName = _accountName;
                }
            }
        }

        private void BuildUi()
        {
            var root = new DockPanel { Margin = new Thickness(14) };
            Content = root;

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(header, Dock.Top);
            var hp = new StackPanel();

            hp.Children.Add(new TextBlock
            {
                Text = "کارتەحسابی کرێکار：" + (_workerName ?? ""),
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush()
            });

            // Missing code and phone show a dash, and an empty role falls back to a fixed default
            // label rather than blank text.
            _lblWorkerInfo = new TextBlock
            {
                Text = "کۆدی کرێکار：" + (_workerCode ?? "—") +
                       "　懇کارمەندی：" + (string.IsNullOrEmpty(_roleTitle) ? "کرێکار" : _roleTitle) +
                       "　懇مۆبایل：" + (string.IsNullOrEmpty(_phone) ? "—" : _phone),
                Foreground = FormKit.MutedBrush(),
                FontSize = 12,
                Margin = new Thickness(0, 3, 0, 0)
            };
            hp.Children.Add(_lblWorkerInfo);

            // The label text and its colour both depend on whether an account is linked;
            // BtnCreateAccount_Click rewrites both when an account is created.
            _lblAccountInfo = new TextBlock
            {
                Text = _accountId > 0
                    ? "ژمارە و ئەژمارۆکی بەدواداچوون：" + _accountCode + " — " + _accountName
                    : "هەژماری بەدواداچوون نەکراوەتەوە",
                Foreground = _accountId > 0 ? FormKit.SuccessBrush() : FormKit.DangerBrush(),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 0)
            };
            hp.Children.Add(_lblAccountInfo);

            header.Children.Add(hp);
            root.Children.Add(header);

            var stats = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(stats, Dock.Top);

            // The stat blocks start at "0" and are overwritten by Reload; the credit and debit
            // totals cover only the rows inside the date range, not the opening amount.
            _statOpening = new TextBlock { FontSize = 15, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), Text = "0" };
            _statCredit  = new TextBlock { FontSize = 15, FontWeight = FontWeights.Bold, Foreground = FormKit.SuccessBrush(), Text = "0" };
            _statDebit   = new TextBlock { FontSize = 15, FontWeight = FontWeights.Bold, Foreground = FormKit.PrimaryBrush(), Text = "0" };
            _statBalance = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = FormKit.DangerBrush(), Text = "0" };

            var cardOpening = FormKit.StatCard("پێشینەی دراوە", _statOpening, "شێوەتەوشە جویار", FormKit.SoftInfoBrush());
            var cardCredit  = FormKit.StatCard("کۆی داواکراو", _statCredit, "واو واو واو واو واو", FormKit.SoftInfoBrush());
            var cardDebit   = FormKit.StatCard("کۆی درابەتەوە", _statDebit, "داڵدەن و داڵدەن", FormKit.SoftInfoBrush());
            var cardBalance = FormKit.StatCard("ماوەی حسابی هەژمار", _statBalance, "دراو = داواکراو − درابەتەوە", FormKit.SoftInfoBrush());

            cardOpening.Margin = new Thickness(0, 0, 8, 0);
            cardCredit.Margin = new Thickness(0, 0, 8, 0);
            cardDebit.Margin = new Thickness(0, 0, 8, 0);

            stats.Children.Add(cardOpening);
            stats.Children.Add(cardCredit);
            stats.Children.Add(cardDebit);
            stats.Children.Add(cardBalance);
            root.Children.Add(stats);

            // Visible only while no account is linked; BtnCreateAccount_Click collapses it once an
            // account exists.
            _bannerNoAccount = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x1e, 0xef, 0x44, 0x44)),
                BorderBrush = FormKit.DangerBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 10),
                Visibility = _accountId > 0 ? Visibility.Collapsed : Visibility.Visible
            };
            DockPanel.SetDock(_bannerNoAccount, Dock.Top);
            var bannerDock = new DockPanel();
            _btnCreateAccount = FormKit.PrimaryButton("هەژماری", 280);
            DockPanel.SetDock(_btnCreateAccount, Dock.Left);
            _btnCreateAccount.Click += BtnCreateAccount_Click;
            bannerDock.Children.Add(_btnCreateAccount);
            bannerDock.Children.Add(new TextBlock
            {
                Text = "زانیاری っझ　「هەژماری」 هژماری پشکێزخستنی قەرزی کگریفنانی بەدواداچوون و دانپێدینی چەرخی B-۳۴۱ لەژماردەخرێت.",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = FormKit.DangerBrush(),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            _bannerNoAccount.Child = bannerDock;
            root.Children.Add(_bannerNoAccount);

            var filter = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(filter, Dock.Top);
            filter.Children.Add(new TextBlock { Text = "لە ڕێکەوت", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            _dpFrom = new DatePicker { Width = 130, Margin = new Thickness(0, 0, 12, 0) };
            // The default range runs from the first day of the current year to today; Reload uses
            // both values as its filter.
            _dpFrom.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            filter.Children.Add(_dpFrom);

            filter.Children.Add(new TextBlock { Text = "بۆ ڕێکەوت", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            _dpTo = new DatePicker { Width = 130, Margin = new Thickness(0, 0, 12, 0) };
            _dpTo.SelectedDate = DateTime.Today;
            filter.Children.Add(_dpTo);

            var btnRefresh = FormKit.OutlineActionButton("ڕێکەوتی نوێ", 110);
            btnRefresh.Click += BtnRefresh_Click;
            filter.Children.Add(btnRefresh);

            // Clearing both dates makes Reload skip the opening balance and list the account's
            // whole posted history.
            var btnClear = FormKit.OutlineActionButton("بەتەواوی پاکسەکەوە", 95);
            btnClear.Margin = new Thickness(6, 0, 0, 0);
            btnClear.Click += BtnClear_Click;
            filter.Children.Add(btnClear);

            root.Children.Add(filter);

            var footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            var btnClose = FormKit.OutlineActionButton("間لام", 95);
            DockPanel.SetDock(btnClose, Dock.Left);
            btnClose.Click += (_, __) => Close();
            footer.Children.Add(btnClose);
            root.Children.Add(footer);

            // The grid is added to the root last, so with the DockPanel's default last-child fill
            // it takes all the space left between the top panels and the bottom footer.
            _grid = FormKit.MakeGrid();
            _grid.IsReadOnly = true;
            _grid.ItemsSource = _rows;

            // Each column binds to a StatementRowVm property by name, so renaming a property there
            // breaks its column without a compile error.
            FormKit.AddColumn(_grid, "بەروار", "DateText", 95);
            FormKit.AddColumn(_grid, "جۆری بەدواداچوون", "OpType", 120);
            FormKit.AddColumn(_grid, "ژمارە", "Reference", 110);
            FormKit.AddRoleColumn(_grid, "شرۆڤە و باس", "Statement", MelroliaColumnRole.PrimaryText, 250);
            FormKit.AddColumn(_grid, "کۆی درابەتەوە", "DebitText", 110, null, true);
            FormKit.AddColumn(_grid, "کۆی داواکراو", "CreditText", 110, null, true);
            FormKit.AddColumn(_grid, "ماوەی هەژمار", "BalanceText", 120, null, true);

            root.Children.Add(FormKit.Card(new Thickness(4), 8, _grid));
        }

        /// <summary>
        /// Asks the worker service to ensure an accrual account exists for this worker under the
        /// current user id, and only a positive returned id updates the window.
        /// </summary>
        private void BtnCreateAccount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var svc = new WorkshopWorkerService();
                int newId = svc.EnsureWorkerAccrualAccount(_workerId, _workerName, global::App.AppSettings2.Default.CurrentUserID);
                if (newId > 0)
                {
                    _accountId = newId;
                    // Re-reading the details picks up the new account's code and name; this must
                    // happen before the label text is rebuilt from those fields.
                    LoadWorkerInfo();
                    _bannerNoAccount.Visibility = Visibility.Collapsed;
                    _lblAccountInfo.Text = "ژمارە و ئەژمارۆکی بەدواداچوون：" + _accountCode + " — " + _accountName;
                    _lblAccountInfo.Foreground = FormKit.SuccessBrush();
                    // Reload now passes its account check and reads the new account's lines.
                    Reload();
                    MelroliaDialogs.Info(this, "وەدیهەنان", "هەژماری بەدواداچوون بە سەرکەوتوویی ساخەکرایەوە.");
                }
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                MelroliaDialogs.Warn(this, "ڕێگەپێنەدراو", ex.Message);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "ورکشاپ", nameof(WorkerAccountStatementDialog), null, "ناتوانرێت هەژماری بەدواداچوون ساخەبکرێتەوە.");
                MelroliaDialogs.ErrorFromException(this, "ڕێگەپێنەدراو", "ناتوانرێت هەژماری بەدواداچوون ساخەبکرێتەوە.", "ئەگەر هەژمارێکی هاوشێوە هەیە، پشکێز بکە بە زیادکردنی هەژماری کرێکار.", ex);
            }
        }

        /// <summary>
        /// Rebuilds the grid and stat cards from the database. With no linked account, it shows
        /// zeros and runs no query.
        /// </summary>
        private void Reload()
        {
            _rows.Clear();
            if (_accountId <= 0)
            {
                _statOpening.Text = "0";
                _statDebit.Text = "0";
                _statCredit.Text = "0";
                _statBalance.Text = "0";
                return;
            }

            try
            {
                decimal opening = 0m;

                if (_dpFrom.SelectedDate.HasValue)
                {
                    // The opening balance is credit minus debit over posted lines strictly before
                    // the From date. The lines query below uses >= on the same value, so each
                    // entry falls in exactly one of the two.
                    string openSql = "SELECT COALESCE(SUM(jel.credit),0) - COALESCE(SUM(jel.debit),0) FROM acc_journal_entry_lines jel JOIN acc_journal_entries je ON je.id = jel.entry_id WHERE jel.account_id = @acc AND " + PostedEntriesSqlFilter.Clause() + " AND je.entry_date < @from";
                    object os = _db.ExecuteScalar(openSql,
                        new MySqlParameter("@acc", MySqlDbType.Int32) { Value = _accountId },
                        new MySqlParameter("@from", MySqlDbType.DateTime) { Value = _dpFrom.SelectedDate.Value.Date });
                    // A null or DBNull scalar counts as zero. Conversion uses the invariant
                    // culture so the decimal is not read through the UI culture.
                    opening = os == null || os == DBNull.Value ? 0m : Convert.ToDecimal(os, CultureInfo.InvariantCulture);
                }

                // The To date is sent as the next day at midnight and compared with <, so entries
                // at any time on the chosen To day are included. Sorting by entry date, then
                // creation time, gives the running balance a fixed order for entries on the same
                // date.
                string linesSql = "SELECT je.entry_date AS entry_date, jel.description AS description, jel.debit AS debit, jel.credit AS credit, je.entry_number AS entry_number, je.description AS entry_description, je.reference_type AS reference_type, je.created_at AS created_at " +
                    "FROM acc_journal_entry_lines jel " +
                    "JOIN acc_journal_entries je ON je.id = jel.entry_id " +
                    "WHERE jel.account_id = @acc AND " + PostedEntriesSqlFilter.Clause() + " AND (@from IS NULL OR je.entry_date >= @from) AND (@to IS NULL OR je.entry_date < @to) " +
                    "ORDER BY je.entry_date, je.created_at";

                var dt = new DataTable();
                // A missing date is sent as DBNull, which makes its "@x IS NULL" test true and
                // leaves that side of the range open.
                _db.GetData(linesSql, new[]
                {
                    new MySqlParameter("@acc", MySqlDbType.Int32) { Value = _accountId },
                    new MySqlParameter("@from", MySqlDbType.DateTime) { Value = _dpFrom.SelectedDate.HasValue ? (object)_dpFrom.SelectedDate.Value.Date : DBNull.Value },
                    new MySqlParameter("@to", MySqlDbType.DateTime) { Value = _dpTo.SelectedDate.HasValue ? (object)_dpTo.SelectedDate.Value.Date.AddDays(1) : DBNull.Value }
                }, dt);

                // The running balance starts at the opening amount. For example, opening 100, then
                // a credit of 50 gives 150, then a debit of 30 gives 120.
                decimal balance = opening;
                decimal totalDebit = 0m;
                decimal totalCredit = 0m;

                // The synthetic opening row appears only when a From date is set and the opening
                // amount is non-zero. A negative opening shows its absolute value under debit, and
                // a positive one shows under credit.
                if (_dpFrom.SelectedDate.HasValue && opening != 0m)
                {
                    _rows.Add(new StatementRowVm
                    {
                        DateText = _dpFrom.SelectedDate.Value.ToString("yyyy-MM-dd"),
                        OpType = "پێشینەی دراوە",
                        Reference = "—",
                        Statement = "ڕۆژی چەرخ بۆ حسابی کۆتایی (لەژمار نەهێنراوی بەدوای ڕێپێدانی دانپێدینی چەرخی B-۳۴۱)",
                        DebitText = opening < 0m ? (-opening).ToString("N2") : "—",
                        CreditText = opening > 0m ? opening.ToString("N2") : "—",
                        BalanceText = balance.ToString("N2")
                    });
                }

                foreach (DataRow r in dt.Rows)
                {
                    // DBNull amounts count as zero, so a line with only one side filled still
                    // updates both totals correctly.
                    decimal deb = r["debit"] == DBNull.Value ? 0m : Convert.ToDecimal(r["debit"], CultureInfo.InvariantCulture);
                    decimal cre = r["credit"] == DBNull.Value ? 0m : Convert.ToDecimal(r["credit"], CultureInfo.InvariantCulture);
                    totalDebit += deb;
                    totalCredit += cre;
                    balance += cre - deb;

                    DateTime d = Convert.ToDateTime(r["entry_date"]);
                    string op = TranslateRefType(Convert.ToString(r["reference_type"]));
                    string num = Convert.ToString(r["entry_number"]);
                    string desc = Convert.ToString(r["description"]);

                    _rows.Add(new StatementRowVm
                    {
                        DateText = d.ToString("yyyy-MM-dd"),
                        OpType = op,
                        Reference = num,
                        Statement = desc,
                        DebitText = deb > 0m ? deb.ToString("N2") : "—",
                        CreditText = cre > 0m ? cre.ToString("N2") : "—",
                        BalanceText = balance.ToString("N2")
                    });
                }

                // The final balance equals opening plus total credit minus total debit, matching
                // the last row's balance column whenever rows exist.
                _statOpening.Text = opening.ToString("N2");
                _statCredit.Text = totalCredit.ToString("N2");
                _statDebit.Text = totalDebit.ToString("N2");
                _statBalance.Text = balance.ToString("N2");
            }
            catch (Exception ex)
            {
                // Any database or conversion failure is logged and shown. The rows added before
                // the failure stay in the grid.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "ژ」拿keched", nameof(WorkerAccountStatementDialog), null, "ناتوانرێت کارتێلەحسابی کرێکار بخرێتەوە.");
                MelroliaDialogs.ErrorFromException(this, "هەڵە", "ناتوانرێت کارتێلەحسابی کرێکار بخرێتەوە.", "لەوانەیە لێژدانی داته‌بنەوە کێشەی هەبێت.", ex);
            }
        }

        /// <summary>
        /// Maps a journal entry's reference type to a display label. Blank or whitespace input gets
        /// a fixed label, and two of the types also accept an "exp:"-prefixed form. Matching is
        /// done on the trimmed text and is case-sensitive; an unknown type is returned unchanged,
        /// untrimmed.
        /// </summary>
        private static string TranslateRefType(string rt)
        {
            if (string.IsNullOrWhiteSpace(rt)) return "لێژدان";
            var s = rt.Trim();
            if (s == "workshop_work_completion") return "吻لی کارکردن";
            if (s == "workshop_operation_activity") return "چالاکی کردن";
            if (s == "workshop_payment_expense" || s == "exp:workshop_payment_expense") return "پشکێزخستنی داواکاری";
            if (s == "Dismissal" || s == "exp:Dismissal") return "گشتی داواکاری";
            if (s == "direct_expense") return "خەرجی ڕاستەوخۆ";
            return rt;
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Reload();
        /// <summary>
        /// Both pickers are nulled before Reload, so the reload sees an open range on both ends.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            _dpFrom.SelectedDate = null;
            _dpTo.SelectedDate = null;
            Reload();
        }

        /// <summary>
        /// One grid row, with every value already formatted as text. Reload builds these, and
        /// nothing edits them afterwards because the grid is read-only.
        /// </summary>
        public sealed class StatementRowVm
        {
            public string DateText { get; set; }
            public string OpType { get; set; }
            public string Reference { get; set; }
            public string Statement { get; set; }
            public string DebitText { get; set; }
            public string CreditText { get; set; }
            /// <summary>
            /// Holds the running balance after this row, already including the opening amount.
            /// </summary>
            public string BalanceText { get; set; }
        }
    }
}
