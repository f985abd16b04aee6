/*
 * Provides two right-to-left WPF windows over LetterOfCreditService: an editor that adds or
 * changes a letter of credit header, and a read-only details view. The editor copies the header
 * into text boxes and date pickers and parses them back on save. It closes with IsSaved set only
 * when the service reports success. The details view lists the header fields and totals and opens
 * the editor for the same id. After a saved edit it sets HasChanges and closes, so the caller
 * reloads instead of this view refreshing itself.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.LettersOfCredit;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.LettersOfCredit
{
    /// <summary>
    /// Adds (lcId null) or edits a letter of credit header and saves it through
    /// LetterOfCreditService.SaveLetterOfCredit; IsSaved tells the list to reload.
    /// </summary>
    public sealed class LetterOfCreditEditorDialog : Window
    {
        /// <summary>
        /// The editor works on a single header object. Save writes the fields into it and passes it
        /// to the service, so a failed save keeps the edits for another try.
        /// </summary>
        private readonly LetterOfCreditService _service;
        private readonly LetterOfCreditService.LetterOfCreditHeader _header;
        private readonly int _currentUserId;
        private TextBox _title, _supplier, _bank, _fob, _notes;
        private DatePicker _issue, _expiry;

        public bool IsSaved { get; private set; }

        public LetterOfCreditEditorDialog(DatabaseAccess db, int? lcId, int currentUserId)
        {
            _service = new LetterOfCreditService(db ?? new DatabaseAccess());
            _currentUserId = currentUserId;
            // A positive id loads that letter and falls back to a blank header when none is found.
            // Otherwise a new header is issued today and expires three months on; for example, 31
            // January gives 30 April because AddMonths clamps to the last day of the month.
            _header = lcId.HasValue && lcId.Value > 0
                ? _service.GetLetterOfCreditById(lcId.Value) ?? new LetterOfCreditService.LetterOfCreditHeader()
                : new LetterOfCreditService.LetterOfCreditHeader { IssueDate = DateTime.Today, ExpiryDate = DateTime.Today.AddMonths(3) };

            Title = _header.LcCode;
            Width = 520;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();

            var stack = new StackPanel { Margin = new Thickness(14) };
            // The labels are the header property names taken through nameof, such as
            // SupplierAccountId; FormKit hands each created box back through out.
            stack.Children.Add(FormKit.Field(nameof(_header.Title), out _title));
            stack.Children.Add(FormKit.Field(nameof(_header.SupplierAccountId), out _supplier));
            stack.Children.Add(FormKit.Field(nameof(_header.BankAccountId), out _bank));
            stack.Children.Add(FormKit.DateField(nameof(_header.IssueDate), out _issue));
            stack.Children.Add(FormKit.DateField(nameof(_header.ExpiryDate), out _expiry));
            stack.Children.Add(FormKit.Field(nameof(_header.TotalFobAmount), out _fob));
            stack.Children.Add(FormKit.Field(nameof(_header.Notes), out _notes));
            _title.Text = _header.Title;
            // Invariant formatting matches the invariant parse in Save, so 1250.5 shows and reads
            // back as 1250.5 in any user culture.
            _supplier.Text = _header.SupplierAccountId.ToString(CultureInfo.InvariantCulture);
            _bank.Text = _header.BankAccountId.ToString(CultureInfo.InvariantCulture);
            _issue.SelectedDate = _header.IssueDate;
            _expiry.SelectedDate = _header.ExpiryDate;
            _fob.Text = _header.TotalFobAmount.ToString(CultureInfo.InvariantCulture);
            _notes.Text = _header.Notes;

            var save = FormKit.PrimaryButton(Localization2.UiStrings.SaveButtonText(), 110);
            save.Margin = new Thickness(0, 10, 0, 0);
            save.HorizontalAlignment = HorizontalAlignment.Left;
            save.Click += (_, __) => Save();
            stack.Children.Add(save);
            Content = stack;
        }

        private void Save()
        {
            // A box that does not parse leaves its value at 0; for example, a blank supplier box
            // saves account 0.
            int.TryParse(_supplier.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int supplierId);
            int.TryParse(_bank.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int bankId);
            decimal.TryParse(_fob.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal fob);
            _header.Title = _title.Text ?? string.Empty;
            _header.SupplierAccountId = supplierId;
            _header.BankAccountId = bankId;
            // A cleared issue date becomes today, and a cleared expiry date takes the issue date.
            _header.IssueDate = _issue.SelectedDate ?? DateTime.Today;
            _header.ExpiryDate = _expiry.SelectedDate ?? _header.IssueDate;
            _header.TotalFobAmount = fob;
            _header.Notes = _notes.Text ?? string.Empty;

            // On failure the service message is shown and the window stays open with IsSaved still
            // false.
            LetterOfCreditService.OperationResult result = _service.SaveLetterOfCredit(_header, _currentUserId);
            if (!result.Success)
            {
                MessageBox.Show(this, result.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // IsSaved is set before Close so the caller can read it after ShowDialog returns.
            IsSaved = true;
            Close();
        }
    }

    /// <summary>
    /// Shows one letter of credit (header and totals) with its edit action; HasChanges tells the
    /// list to reload after an edit was saved.
    /// </summary>
    public sealed class LetterOfCreditDetailsDialog : Window
    {
        public bool HasChanges { get; private set; }

        public LetterOfCreditDetailsDialog(DatabaseAccess db, int lcId, int currentUserId)
        {
            var service = new LetterOfCreditService(db ?? new DatabaseAccess());
            // A missing letter still opens and shows the defaults of a blank header.
            LetterOfCreditService.LetterOfCreditHeader lc = service.GetLetterOfCreditById(lcId) ?? new LetterOfCreditService.LetterOfCreditHeader();

            Title = lc.LcCode;
            Width = 520;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();

            var stack = new StackPanel { Margin = new Thickness(14) };
            // Each row is one wrapping line made of the label, a colon and the value; the labels
            // are property names.
            void Row(string label, string value) =>
                stack.Children.Add(new TextBlock { Text = label + ": " + value, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap });
            Row(nameof(lc.LcCode), lc.LcCode);
            Row(nameof(lc.Title), lc.Title);
            Row(nameof(lc.SupplierName), lc.SupplierName);
            Row(nameof(lc.BankName), lc.BankName);
            // Dates use a fixed invariant yyyy-MM-dd format. The N2 amounts below follow the
            // current culture with two decimals; for example, 1234.5 shows as 1,234.50 under
            // en-US.
            Row(nameof(lc.IssueDate), lc.IssueDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            Row(nameof(lc.ExpiryDate), lc.ExpiryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            Row(nameof(lc.Status), lc.Status.ToString(CultureInfo.InvariantCulture));
            Row(nameof(lc.TotalFobAmount), lc.TotalFobAmount.ToString("N2"));
            Row(nameof(lc.TotalExpenses), lc.TotalExpenses.ToString("N2"));
            Row(nameof(lc.TotalLandedCost), lc.TotalLandedCost.ToString("N2"));
            Row(nameof(lc.Notes), lc.Notes);

            var edit = FormKit.PrimaryButton(Localization2.UiStrings.EditButton(), 110);
            edit.Margin = new Thickness(0, 10, 0, 0);
            edit.HorizontalAlignment = HorizontalAlignment.Left;
            edit.Click += (_, __) =>
            {
                // The editor receives the original db, which may be null and is then replaced
                // inside the editor. The editor loads its own copy of the header, so an edit does
                // not update the text in this view.
                var editor = new LetterOfCreditEditorDialog(db, lcId, currentUserId) { Owner = this };
                editor.ShowDialog();
                // Closing after a save lets the list reload; a cancelled edit leaves this view
                // open with HasChanges false.
                if (editor.IsSaved)
                {
                    HasChanges = true;
                    Close();
                }
            };
            stack.Children.Add(edit);
            Content = stack;
        }
    }
}
