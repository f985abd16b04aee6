/*
 * A WPF user control for maintaining payment methods stored in the pay_methods table. Each method
 * has a settlement account, an optional fee percentage with a fee expense account, three flags, a
 * sort order and an optional card image. After construction, InitializeSurface must run once: it
 * builds the controls, loads the account lookups and the method grid, clears the form, and then
 * starts dirty tracking. Selecting a grid row fills the form and sets _editingId. Save inserts or
 * updates depending on that id, then writes any staged image change, reloads the grid and notifies
 * listeners. Every button handler and the grid selection handler run through SafeUi.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppSettings;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using Microsoft.Win32;

namespace RalveDor.AppForms.Invoice
{
    public class PaymentCardsWpfSurface : UserControl
    {
        /// <summary>
        /// Checked by EnsureCanEdit before browsing or removing an image, saving or deleting, and
        /// also passed to the three toggle rows when they are created.
        /// </summary>
        private readonly bool _canEdit;
        /// <summary>
        /// Called after each successful save or delete. The constructor swaps a null argument for a
        /// no-op, so call sites need no null check.
        /// </summary>
        private readonly Action _onCriticalChanged;
        /// <summary>
        /// Attached to the whole control in InitializeSurface and reset there and after each save,
        /// so it only reports edits made since the last reset.
        /// </summary>
        private readonly MelroliaDirtyTracker _tracker = new MelroliaDirtyTracker(RalveDor.Resources.Strings.Brand);
        /// <summary>
        /// Rebuilt from the database on every LoadPaymentMethods call. It gains two computed string
        /// columns, status text and kind text, that the grid displays.
        /// </summary>
        private DataTable _dtMethods;
        /// <summary>
        /// Loaded once in LoadLookups; its DefaultView is the item source of _cboAccount.
        /// </summary>
        private DataTable _dtSettlementAccounts;
        /// <summary>
        /// Loaded once in LoadLookups; its DefaultView is the item source of _cboFeeAccount.
        /// </summary>
        private DataTable _dtExpenseAccounts;
        private Border _warningBar;
        private TextBlock _warningText;
        private DataGrid _grid;
        private TextBox _txtCode;
        private TextBox _txtNameAr;
        private TextBox _txtNameEn;
        private TextBox _txtFeePercent;
        private TextBox _txtOrder;
        private ComboBox _cboKind;
        private ComboBox _cboAccount;
        private ComboBox _cboFeeAccount;
        private ToggleButton _chkRequiresReference;
        private ToggleButton _chkRequiresTerminal;
        private ToggleButton _chkActive;
        private Image _imgPreview;
        /// <summary>
        /// 0 means the form holds a new, unsaved record; a positive value is the id of the row
        /// loaded from the grid or just inserted. SaveRecord uses it to choose between INSERT and
        /// UPDATE, and SavePendingImage and DeleteRecord do nothing while it is 0.
        /// </summary>
        private int _editingId;
        /// <summary>
        /// Stored image file name of the record being edited, as read from its row or as returned
        /// by SaveCardImage. It is passed to DeleteCardImage when a removal is saved.
        /// </summary>
        private string _currentImagePath = string.Empty;
        /// <summary>
        /// Path of a file picked by the user but not yet copied. SavePendingImage copies it, and it
        /// is cleared on save, on row selection and by NewRecord.
        /// </summary>
        private string _pendingImageSourcePath = string.Empty;
        /// <summary>
        /// Staged removal of the stored image, applied only when the record is saved.
        /// </summary>
        private bool _removeImage;

        /// <summary>تتبّع التغيير.</summary>
        public MelroliaDirtyTracker Tracker => _tracker;

        public PaymentCardsWpfSurface(bool canEdit, Action onCriticalChanged = null)
        {
            _canEdit = canEdit;
            // Replacing null with an empty lambda lets SaveRecord and DeleteRecord invoke the
            // callback unconditionally.
            _onCriticalChanged = onCriticalChanged ?? (() => { });
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        /// <summary>
        /// Must be called once, after the constructor and before the control is used, because every
        /// control field is null until BuildLayout runs.
        /// </summary>
        public void InitializeSurface()
        {
            try
            {
                // BuildLayout must come first: LoadLookups, LoadPaymentMethods and NewRecord all
                // write into the controls it creates.
                BuildLayout();
                LoadLookups();
                LoadPaymentMethods();
                NewRecord();
                // Excludes the grid from tracking before Attach, so changing the selected row is
                // not counted as an edit.
                MelroliaDirtyTracker.SetIgnore(_grid, true);
                // Attaching and resetting only after the form is filled keeps the default values
                // written by NewRecord from showing as unsaved changes.
                _tracker.Attach(this);
                _tracker.Reset();
            }
            catch (Exception ex)
            {
                // Failures are only logged here, with no message box, so a failed step can leave
                // the surface partly built or empty.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, nameof(InitializeSurface), nameof(PaymentCardsWpfSurface), null, RalveDor.Resources.Strings.UiStyleToolwindowPayment, null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        private void BuildLayout()
        {
            // Four rows, top to bottom: warning bar, action buttons, the form card, and the grid,
            // which takes all remaining height.
            Grid root = new Grid { Margin = new Thickness(12) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            _warningText = new TextBlock { Foreground = FormKit.DangerBrush(), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, FontFamily = FormKit.UiFont() };
            _warningBar = FormKit.InfoBar(_warningText);
            _warningBar.BorderBrush = FormKit.DangerBrush();
            // Light red fill to match the danger-coloured border and text of the warning.
            _warningBar.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
            // The bar stays hidden until LoadPaymentMethods counts at least one active method with a
            // missing account.
            _warningBar.Visibility = Visibility.Collapsed;
            _warningBar.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(_warningBar, 0);
            root.Children.Add(_warningBar);

            WrapPanel actionBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            Button bNew = FormKit.ActionButton(RalveDor.Resources.Strings.UiActionAdd, FormKit.PrimaryBrush(), Brushes.White, 90);
            bNew.Click += Ev_btnNew_Click;
            actionBar.Children.Add(bNew);
            Button bSave = FormKit.ActionButton(RalveDor.Resources.Strings.CtrlGCxu, FormKit.SuccessBrush(), Brushes.White, 96);
            bSave.Click += Ev_btnSave_Click;
            actionBar.Children.Add(bSave);
            Button bDel = FormKit.ActionButton(RalveDor.Resources.Strings.UiActionDelete, FormKit.DangerBrush(), Brushes.White, 90);
            bDel.Click += Ev_btnDelete_Click;
            actionBar.Children.Add(bDel);
            Button bRef = FormKit.ActionButton(RalveDor.Resources.Strings.UiActionRefresh, FormKit.PrimaryBrush(), Brushes.White, 110);
            bRef.Click += Ev_btnRefresh_Click;
            actionBar.Children.Add(bRef);
            Grid.SetRow(actionBar, 1);
            root.Children.Add(actionBar);

            Grid info = new Grid();
            info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The form takes the flexible width; the image panel on the other side keeps a fixed
            // 230 units.
            info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });

            Grid frm = new Grid();
            // The form is a 3×3 grid of equal columns; cell (2,2) holds the stacked toggles
            // instead of a field.
            for (int i = 0; i < 3; i++) frm.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 3; i++) frm.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Gives each field equal side margins and places it in the given cell, so the calls
            // below only state positions.
            static void Put(Grid g, int row, int col, FrameworkElement fe)
            {
                fe.Margin = new Thickness(4, 0, 4, 0);
                Grid.SetRow(fe, row); Grid.SetColumn(fe, col); g.Children.Add(fe);
            }

            Put(frm, 0, 0, FormKit.Field(RalveDor.Resources.Strings.RalveDor_UserRightsWpf_Columns_0, out _txtCode));
            Put(frm, 0, 1, FormKit.Field(RalveDor.Resources.Strings.VdHV, out _txtNameAr));
            Put(frm, 0, 2, FormKit.Field(RalveDor.Resources.Strings.RalveDor_ModCustomerPriceAgree_3, out _txtNameEn));
            Put(frm, 1, 0, FormKit.ComboField(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_KindLabel, out _cboKind));
            Put(frm, 1, 1, FormKit.ComboField(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_5, out _cboAccount));
            Put(frm, 1, 2, FormKit.NumberField(RalveDor.Resources.Strings.SortOrder, out _txtOrder));
            Put(frm, 2, 0, FormKit.NumberField(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_8, out _txtFeePercent));
            Put(frm, 2, 1, FormKit.ComboField(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_9, out _cboFeeAccount));

            StackPanel flags = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            // Default states: active on, requires reference on, requires terminal off. NewRecord
            // applies the same values again.
            flags.Children.Add(global::ItemEditor.ControlFactory.CreateSettingRowWithToggle(RalveDor.Resources.Strings.UiGenericActive, null, true, null, out _chkActive, null, _canEdit, false, null));
            flags.Children.Add(global::ItemEditor.ControlFactory.CreateSettingRowWithToggle(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_11, null, true, null, out _chkRequiresReference, null, _canEdit, false, null));
            flags.Children.Add(global::ItemEditor.ControlFactory.CreateSettingRowWithToggle(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_12, null, false, null, out _chkRequiresTerminal, null, _canEdit, false, null));
            Put(frm, 2, 2, flags);

            Grid.SetColumn(frm, 0);
            info.Children.Add(frm);

            StackPanel imgPanel = new StackPanel { Margin = new Thickness(10, 0, 4, 0) };
            imgPanel.Children.Add(new TextBlock { Text = RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_13, Foreground = FormKit.MutedBrush(), FontSize = 11.5, Margin = new Thickness(0, 0, 0, 3), FontFamily = FormKit.UiFont() });
            // Fixed height with Uniform stretch scales any picked image to fit the frame without
            // distortion.
            _imgPreview = new Image { Height = 92, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
            Border imgBorder = new Border { BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(4), Background = Brushes.White, Child = _imgPreview };
            imgPanel.Children.Add(imgBorder);

            StackPanel imgButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            Button bImg = FormKit.ActionButton(RalveDor.Resources.Strings.MelroliaModFKType_Text_10, FormKit.PrimaryBrush(), Brushes.White, 90);
            bImg.Click += Ev_btnBrowseImage_Click;
            imgButtons.Children.Add(bImg);
            Button bImgDel = FormKit.ActionButton(RalveDor.Resources.Strings.MelroliaModFKType_1, FormKit.DangerBrush(), Brushes.White, 90);
            bImgDel.Click += Ev_btnDeleteImage_Click;
            imgButtons.Children.Add(bImgDel);
            imgPanel.Children.Add(imgButtons);

            Grid.SetColumn(imgPanel, 1);
            info.Children.Add(imgPanel);

            Border infoCard = FormKit.Card(new Thickness(12), 12, info);
            infoCard.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(infoCard, 2);
            root.Children.Add(infoCard);

            // Grid row selection drives editing through Ev_Grid_SelectionChanged. The columns bind
            // to the same column names that LoadPaymentMethods fills and the selection handler
            // reads.
            _grid = FormKit.MakeGrid();
            _grid.SelectionChanged += Ev_Grid_SelectionChanged;
            FormKit.AddColumn(_grid, RalveDor.Resources.Strings.RalveDor_ModCalenderEvents_Columns_0, RalveDor.Resources.Strings.RalveDor_UserRightsWpf_Columns_0, 90);
            FormKit.AddRoleColumn(_grid, RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_70, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_NameHeader, MelroliaColumnRole.PrimaryText, 160);
            FormKit.AddColumn(_grid, RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_66, RalveDor.Resources.Strings.Melrolia_AlsValues_80, 110);
            FormKit.AddRoleColumn(_grid, RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_68, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_AccountHeader, MelroliaColumnRole.PrimaryText, 180);
            // The fee column uses the Strings.Uv format string, the same format the selection
            // handler applies when copying the fee into the text box.
            FormKit.AddColumn(_grid, RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_60, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_FeeHeader, 80, RalveDor.Resources.Strings.Uv, true, false, false);
            FormKit.AddColumn(_grid, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_16, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_17, 160);
            // Bound to the status column that LoadPaymentMethods adds and fills with text derived
            // from the active flag.
            FormKit.AddColumn(_grid, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_27, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_StatusHeader, 60);
            FormKit.AddColumn(_grid, RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_50, RalveDor.Resources.Strings.Melrolia_AlsValues_84, 70, null, true, false, true);

            Border gridCard = FormKit.Card(new Thickness(6), 12, _grid);
            Grid.SetRow(gridCard, 3);
            root.Children.Add(gridCard);

            // Empty display and value paths make the combo show PaymentMethodItem.ToString(). Code
            // reads and writes the kind through SelectedItem, not SelectedValue.
            _cboKind.DisplayMemberPath = string.Empty;
            _cboKind.SelectedValuePath = string.Empty;
            // Starts with four known kind codes; SetKindByCode can replace this array with a
            // longer copy when a row holds an unknown code.
            _cboKind.ItemsSource = new PaymentMethodItem[]
            {
                new PaymentMethodItem(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_3),
                new PaymentMethodItem(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Kind_2),
                new PaymentMethodItem(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Kind_3),
                new PaymentMethodItem(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Kind_4)
            };
            _cboKind.IsEditable = false;
            // SelectedValue on both account combos is the account id column of the lookup tables;
            // SaveRecord converts it with Convert.ToInt32.
            _cboAccount.DisplayMemberPath = global::RalveDor.Resources.Strings.Melrolia_AlsValuesFn_20;
            _cboAccount.SelectedValuePath = global::RalveDor.Resources.Strings.UbFa;
            _cboFeeAccount.DisplayMemberPath = global::RalveDor.Resources.Strings.Melrolia_AlsValuesFn_20;
            _cboFeeAccount.SelectedValuePath = global::RalveDor.Resources.Strings.UbFa;

            Content = root;
        }

        /// <summary>
        /// Runs a UI action and catches any exception. It logs under the accounting category with
        /// the source name appended, then shows a friendly message, so errors never reach the WPF
        /// dispatcher.
        /// </summary>
        private void SafeUi(Action action, string source)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, source, nameof(PaymentCardsWpfSurface), null, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_18 + source, null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_ErrorContext, MelroliaErrorCategory.Business), global::RalveDor.Resources.Strings.Brand, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only stages the choice: nothing is copied or written to the database until SaveRecord
        /// calls SavePendingImage. Cancelling the dialog leaves the staged state unchanged.
        /// </summary>
        private void BrowseImage()
        {
            if (!EnsureCanEdit()) return;
            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_19,
                Filter = RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_20
            };
            if (dlg.ShowDialog() != true) return;

            _pendingImageSourcePath = dlg.FileName;
            // Picking a file after pressing delete image cancels the staged removal, so
            // SavePendingImage takes only the copy branch.
            _removeImage = false;
            LoadPreview(dlg.FileName);
        }

        /// <summary>
        /// Clears only the preview and stages removal; the stored file and the database column
        /// change only when the record is saved.
        /// </summary>
        private void DeleteImage()
        {
            if (!EnsureCanEdit()) return;
            _pendingImageSourcePath = string.Empty;
            _removeImage = true;
            _imgPreview.Source = null;
        }

        /// <summary>
        /// Shows an image from a disk path. A blank or nonexistent path, or any of the caught
        /// errors, leaves the preview empty instead of failing; other exception types go up to the
        /// caller.
        /// </summary>
        private void LoadPreview(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { _imgPreview.Source = null; return; }
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open after
                // loading.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                // Skips WPF's image cache, so a file replaced at the same path is read again
                // instead of showing the old picture.
                bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // UriKind.Absolute makes a relative path throw UriFormatException, which the catch
                // below turns into an empty preview.
                bi.UriSource = new Uri(path, UriKind.Absolute);
                bi.EndInit();
                // A frozen bitmap is read-only and can no longer be changed after it is assigned.
                bi.Freeze();
                _imgPreview.Source = bi;
            }
            catch (FileFormatException)
            {
                _imgPreview.Source = null;
            }
            catch (IOException)
            {
                _imgPreview.Source = null;
            }
            catch (UnauthorizedAccessException)
            {
                _imgPreview.Source = null;
            }
            catch (NotSupportedException)
            {
                _imgPreview.Source = null;
            }
            catch (UriFormatException)
            {
                _imgPreview.Source = null;
            }
        }

        /// <summary>
        /// ResolveImagePath turns the record id and stored file name into a disk path; LoadPreview
        /// then handles a missing file by clearing the preview.
        /// </summary>
        private void LoadExistingPreview(int id, string fileName)
        {
            string path = MelroliaPaymentCardImageService.ResolveImagePath(id, fileName);
            LoadPreview(path);
        }

        /// <summary>
        /// Applies the staged image change using the caller's open connection. It needs a saved id,
        /// which is why SaveRecord calls it after the insert has set _editingId.
        /// </summary>
        private void SavePendingImage(DatabaseAccess db)
        {
            if (_editingId <= 0) return;

            // Removal runs before the copy, so if both are staged the old file and column are
            // cleared first and the new name is then written.
            if (_removeImage)
            {
                MelroliaPaymentCardImageService.DeleteCardImage(_editingId, _currentImagePath);
                db.RunSql("UPDATE pay_methods SET image_file_name = NULL WHERE id=@id", new MySqlParameter[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = _editingId } });
                _currentImagePath = string.Empty;
                _removeImage = false;
            }

            if (!string.IsNullOrWhiteSpace(_pendingImageSourcePath))
            {
                // Persists the file name returned by SaveCardImage, not the source path, so the
                // column holds whatever name the service chose.
                string savedFileName = MelroliaPaymentCardImageService.SaveCardImage(_editingId, _pendingImageSourcePath);
                db.RunSql("UPDATE pay_methods SET image_file_name=@img WHERE id=@id", new MySqlParameter[]
                {
                    new MySqlParameter("@img", MySqlDbType.VarChar) { Value = savedFileName },
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = _editingId }
                });
                _currentImagePath = savedFileName;
                _pendingImageSourcePath = string.Empty;
            }
        }

        /// <summary>تعبير تصفية الحسابات المعروضة في القوائم المنسدلة
        /// (حسابات الدفع وحسابات مصروف العمولة). تُبنى من
        /// <see cref="RalveDor.AppClasses.Accounts.Chart.ChartFamilyService.SqlVisibilityClause(string)"/>.</summary>
        /// <param name="alias">اسم جدول الحسابات في الاستعلام.</param>
        /// <param name="normalBalance">الطبيعة العادية للحساب.</param>
        private static string SqlLeafOnlyAccountCondition(string alias, string normalBalance)
        {
            // Any exception from building the clause yields "1=1", so the lookups fall back to
            // showing all accounts the rest of the query allows.
            try
            {
                string innerVisibility =
                    RalveDor.AppClasses.Accounts.Chart.ChartFamilyService.SqlVisibilityClause(alias);
                // A blank clause, or one that is already "1=1", means there is no visibility
                // restriction, so no wrapper is built.
                if (string.IsNullOrWhiteSpace(innerVisibility)
                    || innerVisibility == "1=1")
                {
                    return "1=1";
                }
                // Joins resource SQL fragments with the visibility clause, the table alias and the
                // normal balance into one condition placed straight into the query text.
                return RalveDor.Resources.Strings.SqlAccountFilterOpen + innerVisibility + RalveDor.Resources.Strings.SqlAccountFilterAlias + alias + RalveDor.Resources.Strings.SqlAccountFilterBalance + normalBalance + RalveDor.Resources.Strings.SqlAccountFilterClose;
            }
            catch (Exception)
            {
                return "1=1";
            }
        }

        /// <summary>
        /// Fills both account combos. Settlement accounts are limited to cash account code prefixes
        /// and debit normal balance; fee accounts are limited by the expense balance condition.
        /// Both queries share one connection.
        /// </summary>
        private void LoadLookups()
        {
            string cashCond = SqlLeafOnlyAccountCondition("d", "debit");
            string expCond = SqlLeafOnlyAccountCondition("d", RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_ExpenseBalance);

            using (DatabaseAccess db = new DatabaseAccess())
            {
                _dtSettlementAccounts = new DataTable();
                // The prefix condition and cashCond are built as text and placed directly between
                // resource SQL fragments; no parameters are passed.
                db.GetData(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_21 + RalveDor.AppClasses.Accounts.Chart.UasChartMap.SqlPrefixCondition("d.code", CashFlowRuleRepository.GetCashAccountPrefixesForSql()) + RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_22 + cashCond + RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_23, null, _dtSettlementAccounts);
                _dtExpenseAccounts = new DataTable();
                db.GetData(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_24 + expCond + RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_23, null, _dtExpenseAccounts);
            }

            // The item sources are set after the connection is disposed; the filled DataTables
            // stay usable.
            _cboAccount.ItemsSource = _dtSettlementAccounts.DefaultView;
            _cboFeeAccount.ItemsSource = _dtExpenseAccounts.DefaultView;
        }

        /// <summary>
        /// Reloads all methods into the grid, adds display text for status and kind, and counts
        /// active methods with missing accounts to decide whether the warning bar is shown.
        /// </summary>
        private void LoadPaymentMethods()
        {
            _dtMethods = new DataTable();
            using (DatabaseAccess db = new DatabaseAccess())
            {
                db.GetData(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_26, null, _dtMethods);
            }

            // Adds the status and kind text columns only when the query result lacks them, so the
            // assignments in the loop below always have a target.
            if (!_dtMethods.Columns.Contains(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_27))
                _dtMethods.Columns.Add(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_27, typeof(string));
            if (!_dtMethods.Columns.Contains(RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_66))
                _dtMethods.Columns.Add(RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_66, typeof(string));

            int warn = 0;
            foreach (DataRow r in _dtMethods.Rows)
            {
                // A row counts as active only when the flag converts to exactly 1; any other value
                // gives the inactive text.
                bool active = Convert.ToInt32(r[RalveDor.Resources.Strings.RalveDor_ModReferance_Tables_39]) == 1;
                r[RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_27] = active ? RalveDor.Resources.Strings.RalveDor_ModPOSWpf_Columns_11 : RalveDor.Resources.Strings.RalveDor_ModCalender_11;
                r[RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_66] = InvoicePaymentMethodRepository.MethodKindText(Convert.ToString(r[RalveDor.Resources.Strings.QL]));

                // A missing account means an id of 0 or less, or a blank account name column.
                bool missing = Convert.ToInt32(r[RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_AccountIdColumn]) <= 0 || string.IsNullOrWhiteSpace(Convert.ToString(r[RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_68]));
                // A missing fee account applies only when the fee is above zero and the fee
                // account id is not positive.
                bool missingFee = Convert.ToDecimal(r[RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_60]) > 0 && !(Convert.ToInt32(r[RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_28]) > 0);
                // Only active rows are counted. Example: an active row with account 0, an active
                // row with fee 2.5 and fee account 0, and an inactive row with account 0 give warn
                // = 2.
                if (active && (missing || missingFee)) warn++;
            }

            // Replacing the item source can raise SelectionChanged with no DataRowView selected,
            // which the handler's type check ignores.
            _grid.ItemsSource = _dtMethods.DefaultView;

            if (warn > 0)
            {
                // The count is placed between two resource strings to form the warning message.
                _warningText.Text = RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_29 + warn + RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_30;
                _warningBar.Visibility = Visibility.Visible;
            }
            else
            {
                _warningBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Copies the selected row into the form and makes it the record being edited. Any
        /// exception goes through SafeUi.
        /// </summary>
        private void Ev_Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SafeUi(() =>
            {
                // A null or non-row selection, for example during a grid reload, leaves the form
                // as it is.
                if (!(_grid.SelectedItem is DataRowView r)) return;
                _editingId = FormKit.SafeInt(r, RalveDor.Resources.Strings.RalveDor_ModCalender_20, 0);
                _txtCode.Text = FormKit.SafeStr(r, RalveDor.Resources.Strings.RalveDor_ModCalenderEvents_Columns_0, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_34);
                _txtNameAr.Text = FormKit.SafeStr(r, RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_70, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_34);
                _txtNameEn.Text = FormKit.SafeStr(r, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_NameEnColumn, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_34);
                SetKindByCode(FormKit.SafeStr(r, RalveDor.Resources.Strings.QL, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_3));

                int accId = FormKit.SafeInt(r, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_AccountIdColumn, 0);
                // An account id of 0 or less clears the combo rather than selecting a nonexistent
                // item.
                _cboAccount.SelectedValue = accId > 0 ? (object)accId : null;
                // Formatted with invariant culture so SaveRecord, which parses with invariant
                // culture, reads back the same number.
                _txtFeePercent.Text = FormKit.SafeDec(r, RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_60, 0m).ToString(RalveDor.Resources.Strings.Uv, global::System.Globalization.CultureInfo.InvariantCulture);
                int feeAccId = FormKit.SafeInt(r, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_28, 0);
                _cboFeeAccount.SelectedValue = feeAccId > 0 ? (object)feeAccId : null;
                _txtOrder.Text = FormKit.SafeInt(r, RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_50, 0).ToString();
                // Each flag is checked only when its stored value is exactly 1.
                _chkRequiresReference.IsChecked = FormKit.SafeInt(r, RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_65, 0) == 1;
                _chkRequiresTerminal.IsChecked = FormKit.SafeInt(r, RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_55, 0) == 1;
                _chkActive.IsChecked = FormKit.SafeInt(r, RalveDor.Resources.Strings.RalveDor_ModReferance_Tables_39, 0) == 1;

                _currentImagePath = FormKit.SafeStr(r, RalveDor.Resources.Strings.RalveDor_ModFormCollections_Text_52, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_34);
                // Any image staged for the previous record is dropped, so it cannot be saved
                // against this one.
                _pendingImageSourcePath = string.Empty;
                _removeImage = false;
                LoadExistingPreview(_editingId, _currentImagePath);
            }, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_33);
        }

        /// <summary>
        /// Resets the form to an unsaved record with the same toggle defaults BuildLayout uses, and
        /// drops any staged image change.
        /// </summary>
        private void NewRecord()
        {
            _editingId = 0;
            _txtCode.Text = RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_34;
            _txtNameAr.Text = RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_34;
            _txtNameEn.Text = RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_34;
            // Index 0 is the first kind in the array set by BuildLayout, or in the extended array
            // if SetKindByCode has replaced it.
            _cboKind.SelectedIndex = 0;
            _cboAccount.SelectedValue = null;
            _txtFeePercent.Text = RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_35;
            _cboFeeAccount.SelectedValue = null;
            _txtOrder.Text = RalveDor.Resources.Strings.SettingsPage_Department_30;
            _chkRequiresReference.IsChecked = true;
            _chkRequiresTerminal.IsChecked = false;
            _chkActive.IsChecked = true;
            _currentImagePath = string.Empty;
            _pendingImageSourcePath = string.Empty;
            _removeImage = false;
            _imgPreview.Source = null;
        }

        /// <summary>
        /// Returns true for editable surfaces; otherwise it shows a permission warning and returns
        /// false, so callers just return.
        /// </summary>
        private bool EnsureCanEdit()
        {
            if (_canEdit) return true;
            MessageBox.Show(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_36, global::RalveDor.Resources.Strings.AdminPermissionsPageTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Validates in a fixed order and stops at the first failure with a message: code and name
        /// present, account chosen, fee between 0 and 100, and a fee account when the fee is
        /// positive. It then inserts or updates and applies the image change.
        /// </summary>
        private void SaveRecord()
        {
            if (!EnsureCanEdit()) return;

            string code = (_txtCode.Text ?? RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_34).Trim();
            string nameAr = (_txtNameAr.Text ?? RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_34).Trim();
            if (code.Length == 0 || nameAr.Length == 0)
            { MessageBox.Show(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_37, global::RalveDor.Resources.Strings.Brand, MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            int accId = _cboAccount.SelectedValue == null ? 0 : Convert.ToInt32(_cboAccount.SelectedValue);
            if (accId <= 0)
            { MessageBox.Show(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_38, global::RalveDor.Resources.Strings.Brand, MessageBoxButton.OK, MessageBoxImage.Error); return; }

            // Fee parsing uses invariant culture, so the decimal separator is a dot. Example:
            // "2.5" passes, "150" or "-1" is rejected, and 0 and 100 are both allowed.
            if (!decimal.TryParse((_txtFeePercent.Text ?? RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_35).Trim(), global::System.Globalization.NumberStyles.Number, global::System.Globalization.CultureInfo.InvariantCulture, out decimal fee) || fee < 0 || fee > 100)
            { MessageBox.Show(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_39, global::RalveDor.Resources.Strings.Brand, MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            int feeAccId = _cboFeeAccount.SelectedValue == null ? 0 : Convert.ToInt32(_cboFeeAccount.SelectedValue);
            // A fee of exactly 0 needs no fee account; BuildSqlParams then writes NULL for it.
            if (fee > 0 && feeAccId <= 0)
            { MessageBox.Show(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_40, global::RalveDor.Resources.Strings.Brand, MessageBoxButton.OK, MessageBoxImage.Error); return; }

            // Falls back to the default kind code when nothing is selected in the kind combo.
            string methodKind = _cboKind.SelectedItem is PaymentMethodItem o ? o.Code : RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_3;
            int order;
            // Sort order text that is not a whole number is saved as 10 instead of being rejected.
            if (!int.TryParse((_txtOrder.Text ?? RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_34).Trim(), out order)) order = 10;

            using (DatabaseAccess db = new DatabaseAccess())
            {
                if (_editingId <= 0)
                {
                    long newId = db.ExecuteInsertGetId(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_41, BuildSqlParams(code, nameAr, methodKind, accId, feeAccId, fee, order));

                    // Storing the new id turns the form into an edit of the inserted row, so
                    // SavePendingImage can run and a second save updates instead of inserting
                    // again.
                    _editingId = Convert.ToInt32(newId);
                }
                else
                {
                    // The update uses the same parameter set as the insert plus @id, so both
                    // resource SQL texts must use the same parameter names.
                    var p = new List<MySqlParameter>(BuildSqlParams(code, nameAr, methodKind, accId, feeAccId, fee, order))
                    {
                        new MySqlParameter("@id", MySqlDbType.Int32) { Value = _editingId }
                    };
                    db.RunSql(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_42, p.ToArray());
                }

                // Runs inside the same using block, so the image columns are written on the
                // connection just used for the record.
                SavePendingImage(db);
            }

            // The grid reloads before listeners are notified, so it already shows the saved values
            // when they react.
            LoadPaymentMethods();
            _onCriticalChanged();
            AppEvents.RaiseOperationalStateChanged();
            MessageBox.Show(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_43, global::RalveDor.Resources.Strings.Brand, MessageBoxButton.OK, MessageBoxImage.Information);
            // Reset last, so the saved values become the tracker's new baseline.
            _tracker.Reset();
        }

        /// <summary>
        /// Builds the shared insert/update parameters. The English name and the three flags are
        /// read straight from the controls rather than passed in; a fee account id of 0 or less is
        /// stored as DBNull.
        /// </summary>
        private MySqlParameter[] BuildSqlParams(string code, string nameAr, string methodKind, int accId, int feeAccId, decimal fee, int order)
        {
            return new MySqlParameter[]
            {
                new MySqlParameter("@c", MySqlDbType.VarChar) { Value = code },
                new MySqlParameter("@na", MySqlDbType.VarChar) { Value = nameAr },
                new MySqlParameter("@ne", MySqlDbType.VarChar) { Value = (_txtNameEn.Text ?? RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_34).Trim() },
                new MySqlParameter("@k", MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(methodKind) ? RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_3 : methodKind },
                new MySqlParameter("@a", MySqlDbType.Int32) { Value = accId },
                new MySqlParameter("@fa", MySqlDbType.Int32) { Value = feeAccId > 0 ? (object)feeAccId : global::System.DBNull.Value },
                new MySqlParameter("@f", MySqlDbType.Decimal) { Value = fee },
                new MySqlParameter("@rq", MySqlDbType.Int16) { Value = _chkRequiresReference.IsChecked == true ? 1 : 0 },
                new MySqlParameter("@rt", MySqlDbType.Int16) { Value = _chkRequiresTerminal.IsChecked == true ? 1 : 0 },
                new MySqlParameter("@ac", MySqlDbType.Int16) { Value = _chkActive.IsChecked == true ? 1 : 0 },
                new MySqlParameter("@o", MySqlDbType.Int32) { Value = order }
            };
        }

        /// <summary>
        /// Deletes the row for _editingId after a Yes confirmation, then reloads the grid and
        /// notifies listeners the same way a save does.
        /// </summary>
        private void DeleteRecord()
        {
            if (!EnsureCanEdit()) return;
            // With no saved record selected there is nothing to delete, so only an information
            // message is shown.
            if (_editingId <= 0)
            { MessageBox.Show(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_44, global::RalveDor.Resources.Strings.Brand, MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (MessageBox.Show(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_45, global::RalveDor.Resources.Strings.Brand, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            using (DatabaseAccess db = new DatabaseAccess())
            {
                db.RunSql(RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_46, new MySqlParameter[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = _editingId } });
            }

            LoadPaymentMethods();
            _onCriticalChanged();
            AppEvents.RaiseOperationalStateChanged();
        }

        /// <summary>
        /// Pairs a kind code with the display text from MethodKindText; ToString returns that text
        /// because the combo has no display path.
        /// </summary>
        private sealed class PaymentMethodItem
        {
            public PaymentMethodItem(string code) { Code = code ?? string.Empty; Text = InvoicePaymentMethodRepository.MethodKindText(Code); }
            public string Code { get; }
            public string Text { get; }
            public override string ToString() => Text;
        }
        /// <summary>
        /// Selects the kind item whose code matches, ignoring case. A blank code becomes the
        /// default kind code.
        /// </summary>
        private void SetKindByCode(string code)
        {
            string c = (code ?? string.Empty).Trim();
            if (c.Length == 0) c = RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_3;
            // If the item source is not the item array, selects the first item when one exists, or
            // clears the selection.
            if (!(_cboKind.ItemsSource is PaymentMethodItem[] items))
            {
                _cboKind.SelectedIndex = _cboKind.Items.Count > 0 ? 0 : -1;
                return;
            }
            foreach (PaymentMethodItem o in items)
            {
                if (string.Equals(o.Code, c, StringComparison.OrdinalIgnoreCase))
                {
                    _cboKind.SelectedItem = o;
                    return;
                }
            }
            // An unknown code is appended as an extra item and selected, so it is shown and saved
            // back unchanged. Example: four known kinds and a row with code "X" give a five-item
            // array with "X" selected, and that longer array stays in place for later rows.
            PaymentMethodItem[] ext = new PaymentMethodItem[items.Length + 1];
            Array.Copy(items, ext, items.Length);
            ext[items.Length] = new PaymentMethodItem(c);
            _cboKind.ItemsSource = ext;
            _cboKind.SelectedItem = ext[items.Length];
        }

        /// <summary>
        /// Each button handler routes its action through SafeUi with its own source name, so a
        /// failure is logged under that name and shown to the user.
        /// </summary>
        private void Ev_btnNew_Click(object sender, RoutedEventArgs e) => SafeUi(NewRecord, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_47);
        private void Ev_btnSave_Click(object sender, RoutedEventArgs e) => SafeUi(SaveRecord, RalveDor.Resources.Strings.MelroliaFormBase018);
        private void Ev_btnDelete_Click(object sender, RoutedEventArgs e) => SafeUi(DeleteRecord, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_48);
        private void Ev_btnRefresh_Click(object sender, RoutedEventArgs e) => SafeUi(LoadPaymentMethods, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_49);
        private void Ev_btnBrowseImage_Click(object sender, RoutedEventArgs e) => SafeUi(BrowseImage, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_50);
        private void Ev_btnDeleteImage_Click(object sender, RoutedEventArgs e) => SafeUi(DeleteImage, RalveDor.Resources.Strings.RalveDor_PaymentCardsWpf_Text_51);
    }
}
