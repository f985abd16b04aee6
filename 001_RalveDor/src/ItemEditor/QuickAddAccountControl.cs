/*
 * Collects the name, phone and notes of a new account on a small right-to-left form, builds an
 * Account.QuickAcc from the trimmed entries and inserts it through Account.AddQuickAccountToDb.
 * The host learns what happened through events. AccountSaved carries the model and the new id
 * after each successful insert. CloseRequested carries true after a save that closes the form and
 * false on Cancel. DragRequested fires when the title is pressed. With stayOpenAfterSave the boxes
 * are emptied after each save, so one form can enter several accounts in a row.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppForms.Accounts;

namespace ItemEditor
{
    /// <summary>
    /// Plainest form of the quick-add surface of FrmAccountQuickAddNew: name, phone and notes of a
    /// new customer, supplier, employee or cash account, saved through Account.AddQuickAccountToDb.
    /// </summary>
    internal sealed class QuickAddAccountControl : UserControl
    {
        private readonly System.Windows.Forms.Form _owner;
        private readonly int? _categoryId;
        private readonly string _groupTitle;
        private readonly bool _stayOpenAfterSave;
        private readonly string _quickRuleKey;
        private readonly int _editAccountId;
        private readonly string _editPermissionKey;
        private readonly TextBox _name = new TextBox();
        private readonly TextBox _phone = new TextBox();
        private readonly TextBox _notes = new TextBox();
        private readonly TextBlock _status = new TextBlock();

        public event Action<FrmAccountQuickAddNew.AccountCreatedEventArgs> AccountSaved;
        public event Action<bool> CloseRequested;
        public event Action DragRequested;

        /// <summary>
        /// Stores the settings for Save and BuildAccountModel and builds the whole layout in code.
        /// The stack reads top to bottom: title, name, phone, notes, OK, Cancel, then the status
        /// line that shows save results and errors.
        /// </summary>
        public QuickAddAccountControl(System.Windows.Forms.Form owner, int? categoryId, string groupTitle, string initialName,
            bool stayOpenAfterSave, string quickRuleKey, int editAccountId, string editPermissionKey)
        {
            _owner = owner;
            _categoryId = categoryId;
            _groupTitle = groupTitle;
            _stayOpenAfterSave = stayOpenAfterSave;
            _quickRuleKey = quickRuleKey;
            _editAccountId = editAccountId;
            _editPermissionKey = editPermissionKey;
            _name.Text = initialName ?? string.Empty;

            var title = new TextBlock { Text = groupTitle ?? string.Empty, FontWeight = FontWeights.Bold, Margin = new Thickness(6) };
            // Pressing the title only raises DragRequested. Moving the window is left to the
            // handler.
            title.MouseLeftButtonDown += (s, e) => DragRequested?.Invoke();
            var save = new Button { Content = "OK", Margin = new Thickness(6) };
            save.Click += (s, e) => Save();
            var cancel = new Button { Content = "Cancel", Margin = new Thickness(6) };
            cancel.Click += (s, e) => CloseRequested?.Invoke(false);
            var panel = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
            panel.Children.Add(title);
            panel.Children.Add(_name);
            panel.Children.Add(_phone);
            panel.Children.Add(_notes);
            panel.Children.Add(save);
            panel.Children.Add(cancel);
            panel.Children.Add(_status);
            Content = panel;
        }

        /// <summary>
        /// Trims every text box. A null category id becomes 0, and the group title given to the
        /// constructor is stored as the category name. The quick rule key is passed through
        /// unchanged.
        /// </summary>
        public Account.QuickAcc BuildAccountModel()
        {
            return new Account.QuickAcc
            {
                AccountName = _name.Text.Trim(),
                CategoryId = _categoryId ?? 0,
                CategoryName = _groupTitle,
                Phone = _phone.Text.Trim(),
                Notes = _notes.Text.Trim(),
                QuickRuleKey = _quickRuleKey
            };
        }

        private void Save()
        {
            try
            {
                Account.QuickAcc model = BuildAccountModel();
                // The insert runs before AccountSaved fires, so the event always carries a real
                // returned id. If AddQuickAccountToDb throws, no event fires, the boxes keep their
                // text for another try, and the catch shows the message. An exception thrown
                // inside an AccountSaved handler lands in the same catch.
                int id = new Account().AddQuickAccountToDb(model);
                AccountSaved?.Invoke(new FrmAccountQuickAddNew.AccountCreatedEventArgs { Account = model, CreatedId = id });
                // Staying open clears the three boxes and puts the trimmed name of the account
                // just saved on the status line, which confirms the save without closing.
                // Otherwise the host is asked to close with true, meaning an account was saved.
                if (_stayOpenAfterSave)
                {
                    _name.Text = string.Empty;
                    _phone.Text = string.Empty;
                    _notes.Text = string.Empty;
                    _status.Text = model.AccountName;
                }
                else
                {
                    CloseRequested?.Invoke(true);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. The form stays open and no event is raised.
                _status.Text = ex.Message;
            }
        }
    }
}
