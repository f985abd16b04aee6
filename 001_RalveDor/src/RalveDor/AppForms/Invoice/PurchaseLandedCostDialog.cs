/*
 * Lets the user spread a charge over a purchase invoice's lines through a modal WPF window that
 * the constructor builds in full through BuildShell. The work moves in three steps that all go
 * through PurchaseLandedCostService. LoadPreview computes per-line shares and enables posting only
 * when the preview allows it. DoPost sends the amount, basis, date, credit account and notes, and
 * DoUndo reverses a selected posted document. The history grid is loaded when the window loads and
 * reloaded after each successful post or undo, and status and error text from every step appears
 * in one label beside the action buttons.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.Settings;
using System.Windows.Automation;
using RalveDor.Models;
using SystemFormsForm = System.Windows.Forms.Form;
using Window = System.Windows.Window;
using Grid = System.Windows.Controls.Grid;
using Binding = System.Windows.Data.Binding;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Modal WPF dialog for spreading a purchase invoice's non-item charges over
    /// its lines. The user enters an amount, picks a basis and a credit account,
    /// reviews the computed per-line preview, and then posts. Earlier postings
    /// are listed below and can be undone.
    /// </summary>
    public sealed class PurchaseLandedCostDialog : Window
    {
        /// <summary>
        /// Identify the invoice and the acting user for every service call; both are fixed for the
        /// dialog's lifetime.
        /// </summary>
        private readonly int _invoiceId;
        private readonly int _userId;
        private TextBox _txtCharge;
        private TextBox _txtNotes;
        private TextBox _txtCancelReason;
        private DatePicker _dtDate;
        private ComboBox _cmbBasis;
        private MelroliaAccountLookup _lkCredit;
        private DataGrid _gridPreview;
        private DataGrid _gridDocs;
        private TextBlock _lblStatus;
        private Button _btnPost;
        /// <summary>
        /// Non-null only when the most recent preview allowed posting. It is cleared on every new
        /// preview, when the amount or basis changes, and after a successful post.
        /// </summary>
        private LandedCostPreview _preview;

        /// <summary>Opens the dialog for the given invoice and shows it as modal.</summary>
        public static void ShowFor(int invoiceId, string invoiceCode, int userId)
        {
            var dialog = new PurchaseLandedCostDialog(invoiceId, invoiceCode, userId);
            // If a Windows Forms form is active, its handle becomes the dialog's native owner so
            // the modal window stays tied to it; with none active the dialog has no owner.
            // ShowDialog blocks until the window closes.
            var owner = SystemFormsForm.ActiveForm;
            if (owner != null)
            {
                var handle = new WindowInteropHelper(dialog);
                handle.Owner = owner.Handle;
            }
            dialog.ShowDialog();
        }

        private PurchaseLandedCostDialog(int invoiceId, string invoiceCode, int userId)
        {
            _invoiceId = invoiceId;
            _userId = userId;
            Title = MelroliaContent.PurLndTitlePrefix + invoiceCode;
            Width = 960;
            Height = 700;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            // Content is built before Loaded is wired, so every control field is set by the time
            // OnLoaded calls LoadHistory.
            Content = BuildShell();
            Loaded += OnLoaded;
        }

        private UIElement BuildShell()
        {
            // Five rows: info bar, input fields, preview grid, action bar and history. The two
            // star rows split the leftover height 3:2, so 500 pixels left over gives the preview
            // 300 and the history 200.
            Grid shell = new Grid { Margin = new Thickness(14) };
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });

            Border info = FormKit.InfoBar(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = MelroliaContent.PurLndInfo
            });
            info.Margin = new Thickness(0, 0, 0, 10);
            shell.Children.Add(info);

            WrapPanel panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            _txtCharge = AddField(panel, MelroliaContent.PurLndFieldAmount,
                new TextBox { Width = 140, Height = 32, FlowDirection = System.Windows.FlowDirection.LeftToRight });
            // The amount box accepts non-negative input with up to six decimals and a standalone
            // percent; its informational and error messages go to the status label through the two
            // callbacks.
            MelroliaWpfMathInputBehavior.Attach(_txtCharge, allowNegative: false,
                maxDecimals: 6, interceptEnterWhenFormula: false, allowStandalonePercent: true,
                OnMathInputInfo, OnMathInputError);
            _dtDate = AddField(panel, MelroliaContent.BtnDate,
                new DatePicker { Width = 140, Height = 32, SelectedDate = DateTime.Today });
            // Item order matters: SelectedBasis reads index 1 as the quantity basis and everything
            // else as the value basis.
            _cmbBasis = AddField(panel, MelroliaContent.PurLndFieldBasis, new ComboBox
            {
                Width = 140,
                Height = 32,
                ItemsSource = new[] { MelroliaContent.PurLndBasisValue, MelroliaContent.PurLndBasisQty },
                SelectedIndex = 0
            });
            _lkCredit = new MelroliaAccountLookup(showBalance: false) { Width = 280 };
            var settings = new PostingAccountSettingsService();
            var accounts = settings.GetAccountsLookup(onlyVisibleFamilies: true);
            // Clone copies only the columns, so detailOnly starts empty and receives just the rows
            // whose group flag is 0. If the table has no group column, no row is imported and the
            // lookup stays empty.
            var detailOnly = accounts.Clone();
            foreach (DataRow row in accounts.Rows)
            {
                if (accounts.Columns.Contains(MelroliaContent.ColIsGroup) &&
                    Convert.ToInt32(row[MelroliaContent.ColIsGroup]) == 0)
                    detailOnly.ImportRow(row);
            }
            _lkCredit.SetSource(detailOnly);
            AddField(panel, MelroliaContent.PurLndFieldCreditAccount, _lkCredit);
            _txtNotes = AddField(panel, MelroliaContent.HdrNotes, new TextBox { Width = 260, Height = 32 });
            Grid.SetRow(panel, 1);
            shell.Children.Add(panel);

            // The first argument of each column repeats a column name of the table LoadPreview
            // builds, so the two sets of names must change together.
            _gridPreview = FormKit.MakeGrid();
            _gridPreview.IsReadOnly = true;
            FormKit.AddColumn(_gridPreview, MelroliaContent.ColItem, MelroliaContent.PurLndColItem, 260);
            FormKit.AddColumn(_gridPreview, MelroliaContent.ColQty, MelroliaContent.PurLndColQty, 90, "N2", numeric: true);
            FormKit.AddColumn(_gridPreview, MelroliaContent.PurLndShareCol, MelroliaContent.PurLndColShare, 110, "N2", numeric: true);
            FormKit.AddColumn(_gridPreview, MelroliaContent.WacColInventory, MelroliaContent.PurLndColInventory, 110, "N2", numeric: true);
            FormKit.AddColumn(_gridPreview, MelroliaContent.WacColCogs, MelroliaContent.PurLndColCogs, 130, "N2", numeric: true);
            Border previewCard = FormKit.Card(new Thickness(8), 12, _gridPreview);
            Grid.SetRow(previewCard, 2);
            shell.Children.Add(previewCard);

            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
            Button btnPreview = FormKit.ActionButton(MelroliaContent.PurLndBtnPreview, FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 130);
            btnPreview.Click += (s, e) => LoadPreview();
            _btnPost = FormKit.ActionButton(MelroliaContent.PurLndBtnPost, FormKit.SuccessBrush(), System.Windows.Media.Brushes.White, 130);
            // Post stays disabled until LoadPreview finds a postable preview.
            _btnPost.IsEnabled = false;
            _btnPost.Click += (s, e) => DoPost();
            // Only the amount and the basis feed BuildPreview, so only their changes discard the
            // preview; a new date, credit account or notes keep it.
            _txtCharge.TextChanged += (s, e) => { _btnPost.IsEnabled = false; _preview = null; };
            _cmbBasis.SelectionChanged += (s, e) => { _btnPost.IsEnabled = false; _preview = null; };
            Button btnClose = FormKit.ActionButton(MelroliaContent.BtnClose, System.Windows.Media.Brushes.White, FormKit.TextBrush(), 90);
            btnClose.Click += (s, e) => Close();
            _lblStatus = new TextBlock
            {
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 520
            };
            actions.Children.Add(btnPreview);
            actions.Children.Add(_btnPost);
            actions.Children.Add(btnClose);
            actions.Children.Add(_lblStatus);
            Grid.SetRow(actions, 3);
            shell.Children.Add(actions);

            DockPanel historyDock = new DockPanel();
            // The reason box and the undo button sit above the history grid and act on its
            // selected row.
            StackPanel cancelBar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(cancelBar, System.Windows.Controls.Dock.Top);
            cancelBar.Children.Add(new TextBlock { Text = MelroliaContent.PurLndSelectedDocLabel, FontWeight = FontWeights.Bold, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
            _txtCancelReason = new TextBox { Width = 260, Height = 30, ToolTip = MelroliaContent.PurLndUndoHint };
            Button btnUndo = FormKit.ActionButton(MelroliaContent.PurLndBtnUndo, System.Windows.Media.Brushes.White, FormKit.TextBrush(), 190);
            btnUndo.Click += (s, e) => DoUndo();
            cancelBar.Children.Add(_txtCancelReason);
            cancelBar.Children.Add(btnUndo);
            historyDock.Children.Add(cancelBar);
            _gridDocs = FormKit.MakeGrid();
            _gridDocs.IsReadOnly = true;
            // These column names must match the table ListForInvoice returns; DoUndo also reads
            // the status and id columns from the selected row.
            FormKit.AddColumn(_gridDocs, MelroliaContent.PurLndColCode, MelroliaContent.HdrDate, 100, "d");
            FormKit.AddColumn(_gridDocs, MelroliaContent.PurLndColCharge, MelroliaContent.ColAmount, 110, "N2", numeric: true);
            FormKit.AddColumn(_gridDocs, MelroliaContent.PurLndColInventoryPart, MelroliaContent.PurLndColInventory, 110, "N2", numeric: true);
            FormKit.AddColumn(_gridDocs, MelroliaContent.PurLndColCogsPart, MelroliaContent.PurLndColCogs, 130, "N2", numeric: true);
            FormKit.AddColumn(_gridDocs, MelroliaContent.PurLndColStatus, MelroliaContent.PaidLabelStatus, 80);
            FormKit.AddColumn(_gridDocs, MelroliaContent.PurLndColReason, MelroliaContent.ColNotes, 0, null, fill: true);
            historyDock.Children.Add(_gridDocs);
            Grid.SetRow(historyDock, 4);
            shell.Children.Add(historyDock);
            return shell;
        }

        /// <summary>
        /// Wraps a control under a small muted label, adds the pair to the panel and returns the
        /// same control typed as T, so a caller can assign its field in one expression.
        /// </summary>
        private static T AddField<T>(Panel panel, string label, T control) where T : System.Windows.FrameworkElement
        {
            StackPanel stack = new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
            stack.Children.Add(new TextBlock { Text = label, Foreground = FormKit.MutedBrush(), FontSize = 11, Margin = new Thickness(0, 0, 0, 3) });
            stack.Children.Add(control);
            panel.Children.Add(stack);
            return control;
        }

        /// <summary>
        /// Accepts only text that FormKit can parse to a positive decimal; inputs such as "0" or
        /// "-5" set the invalid-amount status, move focus back to the box and return false. Both
        /// preview and post call this.
        /// </summary>
        private bool TryReadCharge(out decimal charge)
        {
            if (!FormKit.TryParseUserDecimal(_txtCharge.Text, out charge) || charge <= 0m)
            {
                SetStatus(MelroliaContent.PurLndInvalidAmount, false);
                _txtCharge.Focus();
                return false;
            }
            return true;
        }

        private LandedCostBasis SelectedBasis
        {
            // Index -1 (no selection) and index 0 both map to the value basis.
            get { return _cmbBasis.SelectedIndex == 1 ? LandedCostBasis.Quantity : LandedCostBasis.Value; }
        }

        private void SetStatus(string text, bool ok)
        {
            _lblStatus.Text = text;
            // Success text uses the success brush and failure text uses firebrick; every message
            // in the dialog passes through here.
            _lblStatus.Foreground = ok ? FormKit.SuccessBrush() : System.Windows.Media.Brushes.Firebrick;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // History is first loaded only once the window has loaded.
            LoadHistory();
        }

        private void OnMathInputInfo(string message)
        {
            SetStatus(message, true);
        }

        private void OnMathInputError(string message)
        {
            SetStatus(message, false);
        }

        private void LoadPreview()
        {
            // State is reset first, so an invalid amount or a blocked preview leaves Post disabled
            // and keeps no preview.
            _btnPost.IsEnabled = false;
            _preview = null;
            decimal charge;
            if (!TryReadCharge(out charge))
                return;
            LandedCostPreview preview = PurchaseLandedCostService.BuildPreview(_invoiceId, charge, SelectedBasis);
            DataTable lines = new DataTable();
            lines.Columns.Add(MelroliaContent.ColItem, typeof(string));
            lines.Columns.Add(MelroliaContent.ColQty, typeof(decimal));
            lines.Columns.Add(MelroliaContent.PurLndShareCol, typeof(decimal));
            lines.Columns.Add(MelroliaContent.WacColInventory, typeof(decimal));
            lines.Columns.Add(MelroliaContent.WacColCogs, typeof(decimal));
            // The grid shows the computed lines even when posting is blocked, so the user can see
            // the split behind the block reason.
            foreach (LandedCostLine line in preview.Lines)
                lines.Rows.Add(line.ItemDisplay, line.Quantity, line.Share, line.InventoryPart, line.CogsPart);
            _gridPreview.ItemsSource = lines.DefaultView;
            if (!preview.CanPost)
            {
                // A missing block reason falls back to the generic blocked message.
                SetStatus(preview.BlockReason ?? MelroliaContent.PurLndBlocked, false);
                return;
            }
            _preview = preview;
            _btnPost.IsEnabled = true;
            // Amounts use invariant N2 formatting, so 1234.5 shows as 1,234.50 whatever the
            // machine culture.
            SetStatus(MelroliaContent.PurLndStatusPreview + charge.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + MelroliaContent.PurLndTotalInventoryLabel +
                      preview.TotalInventory.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + MelroliaContent.PurLndTotalCogsLabel +
                      preview.TotalCogs.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + MelroliaContent.PurLndAdjustBase, true);
        }

        private void DoPost()
        {
            // _preview is non-null only after a postable preview whose amount and basis have not
            // changed since, so the amount read again below equals the previewed one.
            if (_preview == null)
                return;
            decimal charge;
            if (!TryReadCharge(out charge))
                return;
            // A credit account id of 0 or less means none is chosen.
            if (_lkCredit.SelectedAccountId <= 0)
            {
                SetStatus(MelroliaContent.PurLndSelectCredit, false);
                return;
            }
            // A cleared date picker falls back to today.
            DateTime date = _dtDate.SelectedDate ?? DateTime.Today;
            // The confirmation formats the amount in the current culture, defaults to No and reads
            // right to left; any answer but Yes aborts with nothing posted.
            if (System.Windows.MessageBox.Show(this,
                    MelroliaContent.PurLndPostConfirmPrefix + charge.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + MelroliaContent.PurLndPostConfirmSuffix,
                    MelroliaContent.PurLndBtnPost,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No,
                    MessageBoxOptions.RtlReading) != MessageBoxResult.Yes)
                return;
            CostLayerOperationResult result = PurchaseLandedCostService.Post(
                _invoiceId, charge, SelectedBasis, date, _lkCredit.SelectedAccountId, _txtNotes.Text, _userId);
            SetStatus(result.Message, result.Success);
            // On failure the preview and the Post button stay as they were so the user can retry;
            // on success both are reset, so the same preview cannot be posted twice.
            if (result.Success)
            {
                _btnPost.IsEnabled = false;
                _preview = null;
                LoadHistory();
            }
        }

        private void DoUndo()
        {
            // Undo works on the history grid's selected row; the row's status text must equal the
            // posted status string, otherwise the row is treated as already undone.
            DataRowView row = _gridDocs.SelectedItem as DataRowView;
            if (row == null)
            {
                SetStatus(MelroliaContent.PurLndSelectDoc, false);
                return;
            }
            if (Convert.ToString(row[MelroliaContent.PurLndColStatus]) != MelroliaContent.PurLndStatusPosted)
            {
                SetStatus(MelroliaContent.PurLndAlreadyUndone, false);
                return;
            }
            if (System.Windows.MessageBox.Show(this, MelroliaContent.PurLndUndoConfirm,
                    MelroliaContent.PurLndUndoConfirmTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No,
                    MessageBoxOptions.RtlReading) != MessageBoxResult.Yes)
                return;
            // The document id comes from the row's id column, and the reason text is passed as
            // typed, whether empty or not.
            CostLayerOperationResult result = PurchaseLandedCostService.Undo(
                Convert.ToInt32(row[MelroliaContent.ColId]), _txtCancelReason.Text, _userId);
            SetStatus(result.Message, result.Success);
            if (result.Success)
            {
                // The reason box is cleared only after a successful undo, so a failed attempt
                // keeps the typed reason.
                _txtCancelReason.Text = string.Empty;
                LoadHistory();
            }
        }

        private void LoadHistory()
        {
            // Replacing ItemsSource with a fresh view drops the current grid selection.
            DataTable docs = PurchaseLandedCostService.ListForInvoice(_invoiceId);
            _gridDocs.ItemsSource = docs.DefaultView;
        }
    }
}
