/*
 * Maintains exchange rates between currency pairs, with a grid on the left listing every stored
 * rate and an editor panel on the right that captures one rate at a time. The constructor builds
 * the controls, fills the rate-type combo, defines the grid columns and wires the buttons. Load
 * defers the currency lookups and the grid fill, and OnShown checks the view right and then
 * enables buttons per right. AppSettings2.Default.IsNew and xRate.RateID are the shared state that
 * decides whether Save inserts or updates: AddNewItem sets new mode with RateID 0, and the grid's
 * edit button loads a row through GetItemData and leaves new mode. Changing the currencies, date
 * or rate type prefills the rate from a stored value, and a plain Enter anywhere on the form
 * saves.
 */
#region Using Directives

using App;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

#endregion

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// شاشة إدارة أسعار صرف العملات.
    /// </summary>
    public class FrmExchangeRates : MelroliaTmpFormBase
    {
        #region Permissions

        private const string ThisForm = "FrmExchangeRates";
        /// <summary>
        /// Cached by OnShown. Until then, every read of PR asks PermissionService again for this
        /// form's Name.
        /// </summary>
        private RalveDor.Permission.PermissionRecord _pr;
        private RalveDor.Permission.PermissionRecord PR =>
            _pr ?? RalveDor.Permission.PermissionService.For(Name);

        #endregion

        #region Declaration

        /// <summary>
        /// Serves as both the data source for the grid and the record being edited. Its RateID
        /// picks the row that Update and Delete act on.
        /// </summary>
        private readonly ExchangeRates xRate = new ExchangeRates();
        private readonly Currencies xCurrency = new Currencies();
        private readonly ClsMain xClsMain = ClsMain.Instance;
        private readonly ClsDb _db;
        private readonly MultiCurrencyUiService _currencyUi;
        /// <summary>
        /// Currency lookup table shared by both currency editors, so they list the same rows.
        /// </summary>
        private DataTable _dtCurrencies = new DataTable();
        /// <summary>
        /// Kept so ConfigureGridColumns can leave this one column editable while every other column
        /// is made read-only.
        /// </summary>
        private GridColumn _colEdit;

        /// <summary>
        /// Pairs a stored rate-type code with its display caption. ToString returns the caption, so
        /// the combo shows the caption while its EditValue holds the whole option object.
        /// </summary>
        private sealed class RateTypeOption
        {
            public string Code { get; }
            public string Caption { get; }

            public RateTypeOption(string code, string caption)
            {
                Code = code;
                Caption = caption;
            }

            public override string ToString()
            {
                return Caption;
            }
        }

        /// <summary>
        /// Fixed list used both to fill the combo and to map codes or captions back to options. Its
        /// order is the order shown in the combo.
        /// </summary>
        private readonly RateTypeOption[] _rateTypeOptions =
        {
            new RateTypeOption(DocumentExchangeRateService.RateTypeOperational, DocumentExchangeRateService.RateTypeOperationalArabic),
            new RateTypeOption(DocumentExchangeRateService.RateTypeAccounting, DocumentExchangeRateService.RateTypeAccountingArabic),
            new RateTypeOption(DocumentExchangeRateService.RateTypeClosing, DocumentExchangeRateService.RateTypeClosingArabic)
        };

        #endregion

        /// <summary>
        /// منشئ الشاشة.
        /// </summary>
        public FrmExchangeRates()
        {
            // Must run first, because every call below uses controls that it creates.
            InitializeComponent();
            _db = new ClsDb();
            _currencyUi = new MultiCurrencyUiService(_db);

            // Replaces the designer's plain caption strings in the combo with RateTypeOption
            // objects, so the selection carries a code.
            InitializeRateTypeEditor();
            ConfigureGridColumns();

            BtnSave.ItemClick += BtnSave_ItemClick;
            BtnDelete.ItemClick += BtnDelete_ItemClick;
            BtnUpdate.ItemClick += BtnUpdate_ItemClick;
            BtnNew.ItemClick += BtnNew_ItemClick;

            // Hides the inherited navigation and printing items, which this screen does not use.
            BtnShowArbahItems.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnToggleTreeV.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            LkpPrinterSizeType.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnFirst.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnLast.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnNext.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            BtnPrev.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            StatusStripBar.Visible = false;

            // KeyPreview lets the form see keys before the focused editor does, so Enter can be
            // turned into Save from any field.
            KeyPreview = true;
            KeyDown += FrmExchangeRates_KeyDown;

            // Each of these four inputs can change which stored rate applies. AddNewItem and
            // PopulateControlsFromRow set them too, so the lookup also fires while they fill the
            // panel.
            LkpFromCurrency.EditValueChanged += Rate_InputChanged;
            LkpToCurrency.EditValueChanged += Rate_InputChanged;
            DtpRateDate.EditValueChanged += Rate_InputChanged;
            CmbRateType.EditValueChanged += Rate_InputChanged;
        }

        /// <summary>
        /// Only an unmodified Enter saves. The key press is suppressed, so Enter in the notes memo
        /// saves instead of starting a new line.
        /// </summary>
        private void FrmExchangeRates_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return && !e.Control && !e.Alt && !e.Shift)
            {
                BtnSave.PerformClick();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void FrmExchangeRates_Load(object sender, EventArgs e)
        {
            // Hands the initial data load to the helper instead of running it inline in Load.
            MelroliaUiPerformanceHelper.RunDelayed(this, nameof(deferredInitialLoad), deferredInitialLoad, 500, 700);
        }

        protected override void OnShown(EventArgs e)
        {
            // The view right is checked here, after the base class has shown the form. Without
            // that right, the form shows a warning and closes before any button state is applied.
            base.OnShown(e);

            // صلاحيات العرض أولاً
            _pr = RalveDor.Permission.PermissionService.For(Name);
            if (!PR.CanView)
            {
                MessageBox.Show(
                    ImageResources.NotAuthorized,
                    ImageResources.txtInformtion,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                Close();
                return;
            }

            ApplyScreenPermissions();
        }

        /// <summary>
        /// Currencies are bound before the grid loads, because GetAllItems ends in AddNewItem,
        /// which sets both lookups to the base currency id and needs their data in place.
        /// </summary>
        private void deferredInitialLoad()
        {
            using (MelroliaPerformanceScope.Begin(nameof(deferredInitialLoad) + ".Currencies", 500))
            {
                GetAllCurrencies();
            }
            using (MelroliaPerformanceScope.Begin(nameof(deferredInitialLoad) + ".Grid", 500))
            {
                GetAllItems();
            }
        }

        private void ApplyScreenPermissions()
        {
            // Save is enabled for either right. Save_Rate checks the matching right before it
            // inserts or updates.
            BtnSave.Enabled = PR.CanAdd || PR.CanEdit;
            BtnUpdate.Enabled = PR.CanEdit;
            BtnDelete.Enabled = PR.CanDelete;
            // New is allowed for either right, matching Save, since Save may end in an insert or
            // an update.
            BtnNew.Enabled = PR.CanAdd || PR.CanEdit;

            if (Gc != null)
            {
                Gc.Enabled = PR.CanView;
            }

            if (Gv != null)
            {
                // Only the edit-button column is left editable by ConfigureGridColumns, so this
                // flag only decides whether that button responds.
                Gv.OptionsBehavior.Editable = PR.CanAdd || PR.CanEdit;
            }
        }

        /// <summary>
        /// BeginUpdate/EndUpdate batch the item changes. HideTextEditor limits the user to picking
        /// a listed type instead of typing one.
        /// </summary>
        private void InitializeRateTypeEditor()
        {
            if (CmbRateType == null)
            {
                return;
            }

            CmbRateType.Properties.BeginUpdate();
            try
            {
                CmbRateType.Properties.Items.Clear();
                foreach (RateTypeOption option in _rateTypeOptions)
                {
                    CmbRateType.Properties.Items.Add(option);
                }

                CmbRateType.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
                SetRateTypeEditorValue(DocumentExchangeRateService.RateTypeOperational);
            }
            finally
            {
                CmbRateType.Properties.EndUpdate();
            }
        }

        /// <summary>
        /// Trims the value, then matches it against each option's code (ordinal, ignoring case) or
        /// caption (current culture, ignoring case). This way both stored codes and captions
        /// resolve, and a code with stray spaces matches after Trim. Blank or unknown input gives
        /// null.
        /// </summary>
        private RateTypeOption FindRateTypeOption(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string key = value.Trim();
            foreach (RateTypeOption option in _rateTypeOptions)
            {
                if (string.Equals(option.Code, key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(option.Caption, key, StringComparison.CurrentCultureIgnoreCase))
                {
                    return option;
                }
            }

            return null;
        }

        /// <summary>
        /// An unknown value is not rejected: the combo receives the normalized string itself as its
        /// edit value, even though that string is not one of its items.
        /// </summary>
        private void SetRateTypeEditorValue(string value)
        {
            RateTypeOption option = FindRateTypeOption(value);
            CmbRateType.EditValue = option != null
                ? option
                : (object)DocumentExchangeRateService.NormalizeRateType(value);
        }

        /// <summary>
        /// Resolves in three steps. An option object gives its code, then a plain string is matched
        /// against codes and captions, and anything still unmatched goes through NormalizeRateType.
        /// </summary>
        private string GetSelectedRateType()
        {
            if (CmbRateType.EditValue is RateTypeOption option)
            {
                return option.Code;
            }

            string raw = Convert.ToString(CmbRateType.EditValue)?.Trim();
            RateTypeOption matched = FindRateTypeOption(raw);
            if (matched != null)
            {
                return matched.Code;
            }

            return DocumentExchangeRateService.NormalizeRateType(raw);
        }

        /// <summary>
        /// Used by the grid, so rows that store a code show its caption. A value that matches
        /// nothing is shown as its own text.
        /// </summary>
        private string GetRateTypeDisplayText(object value)
        {
            if (value is RateTypeOption option)
            {
                return option.Caption;
            }

            RateTypeOption matched = FindRateTypeOption(Convert.ToString(value));
            return matched?.Caption ?? Convert.ToString(value);
        }

        #region Data

        /// <summary>
        /// Errors are routed to HandleException, so a failed lookup load leaves the editors unbound
        /// rather than stopping the form.
        /// </summary>
        private void GetAllCurrencies()
        {
            try
            {
                xCurrency.Data_Get_Lkp(false);
                _dtCurrencies = xCurrency.Dt_Get_Lkp;
                _currencyUi.BindCurrencyLookup(LkpFromCurrency, viewFromCurrency, _dtCurrencies);
                _currencyUi.BindCurrencyLookup(LkpToCurrency, viewToCurrency, _dtCurrencies);
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Currency, nameof(GetAllCurrencies), nameof(GetAllCurrencies));
            }
        }

        /// <summary>
        /// Puts the panel into insert mode. Setting both currencies to the base currency makes
        /// Rate_InputChanged see the same id twice and force the rate to 1. The explicit 1 set
        /// below gives the same result when the base id is not positive.
        /// </summary>
        private void AddNewItem()
        {
            AppSettings2.Default.IsNew = true;
            xRate.RateID = 0;

            int baseCurrencyId = _currencyUi.GetBaseCurrencyId();
            LkpFromCurrency.EditValue = baseCurrencyId;
            LkpToCurrency.EditValue = baseCurrencyId;

            DtpRateDate.EditValue = DateTime.Today;
            SetRateTypeEditorValue(DocumentExchangeRateService.RateTypeOperational);
            SpnExchangeRate.EditValue = 1m;
            TxtSource.Text = string.Empty;
            TxtNotes.Text = string.Empty;
            ChIsManual.Checked = true;
            ChIsActive.Checked = true;

            LkpFromCurrency.Focus();
        }

        /// <summary>
        /// Fields are checked in screen order. The first failure turns its caption red, focuses the
        /// field and stops, so captions of later fields keep their old colour until a later pass
        /// reaches them. Equal from and to currencies pass.
        /// </summary>
        private bool CheckValidation()
        {
            if (MultiCurrencyUiService.SafeToInt(LkpFromCurrency.EditValue) <= 0)
            {
                LycFromCurrency.AppearanceItemCaption.ForeColor = Color.Red;
                LkpFromCurrency.Focus();
                return false;
            }
            LycFromCurrency.AppearanceItemCaption.ForeColor = Color.Black;

            if (MultiCurrencyUiService.SafeToInt(LkpToCurrency.EditValue) <= 0)
            {
                LycToCurrency.AppearanceItemCaption.ForeColor = Color.Red;
                LkpToCurrency.Focus();
                return false;
            }
            LycToCurrency.AppearanceItemCaption.ForeColor = Color.Black;

            if (SpnExchangeRate.Value <= 0)
            {
                LycExchangeRate.AppearanceItemCaption.ForeColor = Color.Red;
                SpnExchangeRate.Focus();
                return false;
            }
            LycExchangeRate.AppearanceItemCaption.ForeColor = Color.Black;

            return true;
        }

        /// <summary>
        /// Copies the editors into xRate just before the save. The time part of the date is
        /// dropped, so rates are keyed by day. CreatedBy is filled from the current user on both
        /// the insert and the update path.
        /// </summary>
        private void PopulateExchangeRate()
        {
            xRate.FromCurrencyID = MultiCurrencyUiService.SafeToInt(LkpFromCurrency.EditValue);
            xRate.ToCurrencyID = MultiCurrencyUiService.SafeToInt(LkpToCurrency.EditValue);
            xRate.RateDate = DtpRateDate.DateTime.Date;
            xRate.RateType = GetSelectedRateType();
            xRate.ExchangeRate = Convert.ToDecimal(SpnExchangeRate.Value);
            xRate.Source = TxtSource.Text?.Trim();
            xRate.Notes = TxtNotes.Text?.Trim();
            xRate.IsManual = ChIsManual.Checked;
            xRate.IsActive = ChIsActive.Checked;
            xRate.CreatedBy = (int?)AppSettings2.Default.CurrentUserID;
        }

        /// <summary>
        /// A null row is ignored. A null RateDate falls back to today, and a missing or null
        /// IsManual/IsActive column leaves its box unchecked. The rate is set after the currencies,
        /// date and type, so it replaces whatever value their change handlers looked up.
        /// </summary>
        private void PopulateControlsFromRow(DataRow row)
        {
            if (row == null)
            {
                return;
            }

            LkpFromCurrency.EditValue = MultiCurrencyUiService.SafeToInt(row["FromCurrencyID"]);
            LkpToCurrency.EditValue = MultiCurrencyUiService.SafeToInt(row["ToCurrencyID"]);
            DtpRateDate.EditValue = row["RateDate"] == DBNull.Value ? (object)DateTime.Today : Convert.ToDateTime(row["RateDate"]);
            SetRateTypeEditorValue(Convert.ToString(row["RateType"]));
            SpnExchangeRate.EditValue = Convert.ToDecimal(row["ExchangeRate"]);
            TxtSource.Text = Convert.ToString(row["Source"]);
            TxtNotes.Text = Convert.ToString(row["Notes"]);
            ChIsManual.Checked = row.Table.Columns.Contains("IsManual") && row["IsManual"] != DBNull.Value
                && Convert.ToBoolean(row["IsManual"]);
            ChIsActive.Checked = row.Table.Columns.Contains("IsActive") && row["IsActive"] != DBNull.Value
                && Convert.ToBoolean(row["IsActive"]);
        }

        /// <summary>
        /// Waits until both currencies have positive ids. The same currency on both sides forces a
        /// rate of 1. Otherwise it asks for a stored rate for the pair, day and type, and only a
        /// positive result replaces the typed value, so a lookup that returns 0 keeps the user's
        /// entry.
        /// </summary>
        private void Rate_InputChanged(object sender, EventArgs e)
        {
            int fromId = MultiCurrencyUiService.SafeToInt(LkpFromCurrency.EditValue);
            int toId = MultiCurrencyUiService.SafeToInt(LkpToCurrency.EditValue);
            if (fromId <= 0 || toId <= 0)
            {
                return;
            }

            if (fromId == toId)
            {
                SpnExchangeRate.EditValue = 1m;
                return;
            }

            try
            {
                decimal existingRate = xRate.GetRateValue(fromId, toId, DtpRateDate.DateTime.Date, GetSelectedRateType());
                if (existingRate > 0)
                {
                    SpnExchangeRate.EditValue = existingRate;
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Currency, nameof(Rate_InputChanged), nameof(Rate_InputChanged));
            }
        }

        /// <summary>
        /// Reloads every rate into the grid and then calls AddNewItem. After each refresh,
        /// including the one after a save or delete, the panel is back in insert mode with RateID
        /// 0.
        /// </summary>
        private void GetAllItems()
        {
            try
            {
                using (MelroliaPerformanceScope.Begin(nameof(GetAllItems) + ".Query", 500))
                {
                    xRate.Data_Get();
                }

                MelroliaUiPerformanceHelper.SetGridDataSourceFast(Gc, Gc.MainView as GridView, xRate.Dt_Get, nameof(GetAllItems));

                using (MelroliaPerformanceScope.Begin(nameof(GetAllItems) + ".SelectFirst", 300))
                {
                    AddNewItem();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Currency, nameof(GetAllItems), ImageResources.ThisForm);
            }
        }

        /// <summary>
        /// Validation runs before anything is copied to xRate. The right is re-checked for the
        /// actual mode, because the Save button is enabled for either right. A duplicate check
        /// guards each write. Only a successful write reaches the grid reload. MySqlException is
        /// caught first, so database errors are reported under the Database category and anything
        /// else under Currency.
        /// </summary>
        private void Save_Rate()
        {
            if (!CheckValidation())
            {
                return;
            }

            PopulateExchangeRate();

            try
            {
                if (AppSettings2.Default.IsNew)
                {
                    if (!PR.CanAdd)
                    {
                        xClsMain.ShowValidationAlert(ImageResources.NotAuthorized);
                        return;
                    }

                    if (xRate.IsDuplicateForInsert())
                    {
                        xClsMain.ShowValidationAlert(ImageResources.CheckDate);
                        return;
                    }

                    xRate.Insert();
                    xClsMain.ShowAlert(ImageResources.AddItem);
                }
                else
                {
                    if (!PR.CanEdit)
                    {
                        xClsMain.ShowValidationAlert(ImageResources.NotAuthorized);
                        return;
                    }

                    if (xRate.IsDuplicateForUpdate())
                    {
                        xClsMain.ShowValidationAlert(ImageResources.CheckDate);
                        return;
                    }

                    xRate.Update();
                    xClsMain.ShowAlert(ImageResources.UpdateItem);
                }

                GetAllItems();
            }
            catch (MySql.Data.MySqlClient.MySqlException ex)
            {
                HandleException(ex, MelroliaErrorCategory.Database, nameof(Save_Rate), ImageResources.DataExists);
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Currency, nameof(Save_Rate), ImageResources.DataExists);
            }
        }

        /// <summary>
        /// Remembers the current RateID and restores it when no row comes back or the load throws,
        /// so xRate still points at the record shown in the editor. Edit mode is entered only after
        /// the controls have been filled.
        /// </summary>
        private void GetItemData(long RateID)
        {
            var previousId = xRate.RateID;
            try
            {
                xRate.RateID = RateID;
                xRate.Data_Get_WithID();

                if (xRate.Dt_Get_WithID.Rows.Count == 0)
                {
                    xRate.RateID = previousId;
                    xClsMain.ShowValidationAlert(ImageResources.NoData);
                    return;
                }

                PopulateControlsFromRow(xRate.Dt_Get_WithID.Rows[0]);
                AppSettings2.Default.IsNew = false;
            }
            catch (Exception ex)
            {
                xRate.RateID = previousId;
                HandleException(ex, MelroliaErrorCategory.Currency, nameof(GetItemData), nameof(GetItemData));
            }
        }

        /// <summary>
        /// Deletes the focused grid row, not the record open in the editor. The confirmation shows
        /// FromCurrencyName and the date formatted as yyyy-MM-dd. The previous RateID is restored
        /// unless the delete succeeded, and in that case the reload resets it to 0 anyway.
        /// </summary>
        private void Delete_rate()
        {
            GridView gView = Gc.MainView as GridView;
            if (gView == null || gView.FocusedRowHandle < 0)
            {
                xClsMain.ShowValidationAlert(ImageResources.NoSelectForm);
                return;
            }

            DataRowView row = gView.GetFocusedRow() as DataRowView;
            if (row == null)
            {
                return;
            }

            long rateId = Convert.ToInt64(row["RateID"]);
            string fromCode = Convert.ToString(row["FromCurrencyName"]);
            string rateDate = Convert.ToDateTime(row["RateDate"]).ToString("yyyy-MM-dd");

            if (MessageBox.Show(ImageResources.ConfirmDelete + "\n" + fromCode + " - " + rateDate, ImageResources.UGroupName, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes)
            {
                return;
            }

            var previousId = xRate.RateID;
            var deleted = false;
            try
            {
                xRate.RateID = rateId;
                if (xRate.Delete())
                {
                    deleted = true;
                    xClsMain.ShowAlert(ImageResources.DeleteItem);
                    GetAllItems();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Currency, nameof(Delete_rate), ImageResources.NoSelectForm);
            }
            finally
            {
                if (!deleted)
                    xRate.RateID = previousId;
            }
        }

        #endregion

        #region Form grid

        /// <summary>
        /// Builds the columns in code after clearing any designer columns. The handler is removed
        /// before it is added, so calling this again does not format each cell twice.
        /// </summary>
        private void ConfigureGridColumns()
        {
            GridView gridView = Gc.MainView as GridView;
            if (gridView == null)
            {
                return;
            }

            gridView.Columns.Clear();
            gridView.ColumnPanelRowHeight = 26;
            gridView.RowHeight = 26;
            MelroliaUiPerformanceHelper.ApplyFastGridDefaults(gridView);
            gridView.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            gridView.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;

            // Unsubscribing first keeps exactly one subscription even if the columns are rebuilt.
            gridView.CustomColumnDisplayText -= GridView_CustomColumnDisplayText;
            gridView.CustomColumnDisplayText += GridView_CustomColumnDisplayText;

            gridView.Columns.AddRange(new GridColumn[]
            {
                new GridColumn
                {
                    FieldName = "RateID",
                    Caption = ImageResources.Id,
                    Visible = false
                },
                new GridColumn
                {
                    FieldName = "FromCurrencyName",
                    Caption = "من عملة",
                    Visible = true,
                    VisibleIndex = 0
                },
                new GridColumn
                {
                    FieldName = "RateDate",
                    Caption = ImageResources.Date,
                    Visible = true,
                    VisibleIndex = 1
                },
                new GridColumn
                {
                    FieldName = "RateType",
                    Caption = "نوع السعر",
                    Visible = true,
                    VisibleIndex = 2
                },
                new GridColumn
                {
                    FieldName = "ExchangeRate",
                    Caption = "سعر الصرف",
                    Visible = true,
                    VisibleIndex = 3
                },
                new GridColumn
                {
                    FieldName = "Source",
                    Caption = "المصدر",
                    Visible = true,
                    VisibleIndex = 4
                },
                new GridColumn
                {
                    FieldName = "IsManual",
                    Caption = "يدوي",
                    Visible = true,
                    VisibleIndex = 5
                },
                new GridColumn
                {
                    FieldName = "IsActive",
                    Caption = ImageResources.Active,
                    Visible = true,
                    VisibleIndex = 6
                }
            });

            // DisableTextEditor leaves only the glyph button active in this column, so clicking
            // the cell cannot be used to type a value.
            RepositoryItemButtonEdit buttonEdit = new RepositoryItemButtonEdit
            {
                TextEditStyle = TextEditStyles.DisableTextEditor
            };
            buttonEdit.Buttons[0].Kind = ButtonPredefines.Glyph;
            buttonEdit.Buttons[0].ImageOptions.Image = ImageResources.icons8_edit_row_16;
            // Loads the focused row into the editor and switches to update mode. It does nothing
            // when the focused row is not a DataRowView.
            buttonEdit.ButtonClick += (s, ee) =>
            {
                if (gridView.FocusedRowHandle < 0)
                {
                    xClsMain.ShowValidationAlert(ImageResources.NoSelectForm);
                    return;
                }

                DataRowView row = gridView.GetFocusedRow() as DataRowView;
                if (row == null)
                {
                    return;
                }

                GetItemData(Convert.ToInt64(row["RateID"]));
            };

            // This column has no FieldName, so it is unbound and shows only the edit button. It is
            // the one column left editable so the button can be clicked.
            _colEdit = new GridColumn
            {
                Caption = ImageResources.Edit,
                ColumnEdit = buttonEdit,
                Visible = true,
                VisibleIndex = 7,
                Width = 35,
                OptionsColumn = { AllowEdit = true, ReadOnly = false }
            };
            gridView.Columns.Add(_colEdit);
            // The editor is registered with the grid control that owns the column using it.
            Gc.RepositoryItems.Add(buttonEdit);

            // Every bound column is locked, so grid editing is limited to the edit button, as
            // ApplyScreenPermissions expects.
            foreach (GridColumn column in gridView.Columns)
            {
                if (column != _colEdit)
                {
                    column.OptionsColumn.AllowEdit = false;
                    column.OptionsColumn.ReadOnly = true;
                }
            }

            ArabicReportLayoutHelper.ApplyGridLayout(gridView);
        }

        /// <summary>
        /// Replaces display text only for RateType, IsActive and IsManual. Every other column keeps
        /// the grid's own formatting.
        /// </summary>
        private void GridView_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            if (e.Column == null)
            {
                return;
            }

            if (string.Equals(e.Column.FieldName, "RateType", StringComparison.OrdinalIgnoreCase))
            {
                e.DisplayText = GetRateTypeDisplayText(e.Value);
                return;
            }

            if (string.Equals(e.Column.FieldName, "IsActive", StringComparison.OrdinalIgnoreCase))
            {
                e.DisplayText = ConvertYesNoColumnDisplayText(e.Value, ImageResources.Active, ImageResources.NotActive);
                return;
            }

            if (string.Equals(e.Column.FieldName, "IsManual", StringComparison.OrdinalIgnoreCase))
            {
                e.DisplayText = ConvertYesNoColumnDisplayText(e.Value, ImageResources.Yes, ImageResources.No);
            }
        }

        /// <summary>
        /// Tries each form in turn. Null or DBNull gives no, and a bool maps directly. An integer
        /// gives yes only for 1, so 2 gives no. The strings True/False in any case and 1/0 map
        /// next. Any other text is returned trimmed, so "yes" shows as "yes".
        /// </summary>
        private static string ConvertYesNoColumnDisplayText(object value, string yesText, string noText)
        {
            if (value == null || value == DBNull.Value)
            {
                return noText;
            }

            if (value is bool boolValue)
            {
                return boolValue ? yesText : noText;
            }

            if (int.TryParse(Convert.ToString(value), out int intValue))
            {
                return intValue == 1 ? yesText : noText;
            }

            string text = Convert.ToString(value);
            text = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
            if (string.Equals(text, "True", StringComparison.OrdinalIgnoreCase) || text == "1")
            {
                return yesText;
            }

            if (string.Equals(text, "False", StringComparison.OrdinalIgnoreCase) || text == "0")
            {
                return noText;
            }

            return text;
        }

        #endregion

        #region Event handler

        private void BtnSave_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            Save_Rate();
        }

        private void BtnDelete_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            Delete_rate();
        }

        /// <summary>
        /// Refresh reloads the grid and, through GetAllItems, also clears the editor back to insert
        /// mode.
        /// </summary>
        private void BtnUpdate_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            GetAllItems();
        }

        /// <summary>
        /// Same reset as after a refresh, but without reloading the grid.
        /// </summary>
        private void BtnNew_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            AddNewItem();
        }

        #endregion

        #region Designer

        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraGrid.GridControl Gc;
        private DevExpress.XtraGrid.Views.Grid.GridView Gv;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraEditors.GridLookUpEdit LkpFromCurrency;
        private DevExpress.XtraGrid.Views.Grid.GridView viewFromCurrency;
        private DevExpress.XtraEditors.GridLookUpEdit LkpToCurrency;
        private DevExpress.XtraGrid.Views.Grid.GridView viewToCurrency;
        private DevExpress.XtraEditors.DateEdit DtpRateDate;
        private DevExpress.XtraEditors.ComboBoxEdit CmbRateType;
        private DevExpress.XtraEditors.SpinEdit SpnExchangeRate;
        private DevExpress.XtraEditors.TextEdit TxtSource;
        private DevExpress.XtraEditors.MemoEdit TxtNotes;
        private DevExpress.XtraEditors.CheckEdit ChIsManual;
        private DevExpress.XtraEditors.CheckEdit ChIsActive;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemGrid;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem LycFromCurrency;
        private DevExpress.XtraLayout.LayoutControlItem LycToCurrency;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemRateDate;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemRateType;
        private DevExpress.XtraLayout.LayoutControlItem LycExchangeRate;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemSource;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemNotes;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemManual;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemActive;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem1;

        /// <summary>
        /// Disposes the designer container along with the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the designer layout with the grid on the left and the editor group on the right.
        /// The plain rate-type caption strings added here are replaced later by
        /// InitializeRateTypeEditor.
        /// </summary>
        private void InitializeComponent()
        {
            Gc = new DevExpress.XtraGrid.GridControl();
            Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            LkpFromCurrency = new DevExpress.XtraEditors.GridLookUpEdit();
            viewFromCurrency = new DevExpress.XtraGrid.Views.Grid.GridView();
            LkpToCurrency = new DevExpress.XtraEditors.GridLookUpEdit();
            viewToCurrency = new DevExpress.XtraGrid.Views.Grid.GridView();
            DtpRateDate = new DevExpress.XtraEditors.DateEdit();
            CmbRateType = new DevExpress.XtraEditors.ComboBoxEdit();
            SpnExchangeRate = new DevExpress.XtraEditors.SpinEdit();
            TxtSource = new DevExpress.XtraEditors.TextEdit();
            TxtNotes = new DevExpress.XtraEditors.MemoEdit();
            ChIsManual = new DevExpress.XtraEditors.CheckEdit();
            ChIsActive = new DevExpress.XtraEditors.CheckEdit();
            Root = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItemGrid = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            LycFromCurrency = new DevExpress.XtraLayout.LayoutControlItem();
            LycToCurrency = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemRateDate = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemRateType = new DevExpress.XtraLayout.LayoutControlItem();
            LycExchangeRate = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemSource = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemNotes = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemManual = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemActive = new DevExpress.XtraLayout.LayoutControlItem();
            emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
            ((System.ComponentModel.ISupportInitialize)PnlMain).BeginInit();
            PnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)Gc).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Gv).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)LkpFromCurrency.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewFromCurrency).BeginInit();
            ((System.ComponentModel.ISupportInitialize)LkpToCurrency.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewToCurrency).BeginInit();
            ((System.ComponentModel.ISupportInitialize)DtpRateDate.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)DtpRateDate.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)CmbRateType.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)SpnExchangeRate.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtSource.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtNotes.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)ChIsManual.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)ChIsActive.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Root).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemGrid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)LycFromCurrency).BeginInit();
            ((System.ComponentModel.ISupportInitialize)LycToCurrency).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemRateDate).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemRateType).BeginInit();
            ((System.ComponentModel.ISupportInitialize)LycExchangeRate).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemSource).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemNotes).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemManual).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemActive).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem1).BeginInit();
            SuspendLayout();
            // 
            // PnlMain
            // 
            PnlMain.Controls.Add(layoutControl1);
            PnlMain.Location = new System.Drawing.Point(0, 45);
            PnlMain.Margin = new System.Windows.Forms.Padding(2, 5, 2, 5);
            PnlMain.Size = new System.Drawing.Size(1834, 976);
            // 
            // Gc
            // 
            Gc.Location = new System.Drawing.Point(6, 6);
            Gc.MainView = Gv;
            Gc.Name = "Gc";
            Gc.Size = new System.Drawing.Size(1374, 960);
            Gc.TabIndex = 0;
            Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { Gv });
            // 
            // Gv
            // 
            Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            Gv.Appearance.HeaderPanel.Options.UseFont = true;
            Gv.Appearance.Row.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            Gv.Appearance.Row.Options.UseFont = true;
            Gv.DetailHeight = 400;
            Gv.GridControl = Gc;
            Gv.Name = "Gv";
            Gv.OptionsView.RowAutoHeight = true;
            Gv.OptionsView.ShowGroupPanel = false;
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(LkpFromCurrency);
            layoutControl1.Controls.Add(LkpToCurrency);
            layoutControl1.Controls.Add(DtpRateDate);
            layoutControl1.Controls.Add(CmbRateType);
            layoutControl1.Controls.Add(SpnExchangeRate);
            layoutControl1.Controls.Add(TxtSource);
            layoutControl1.Controls.Add(TxtNotes);
            layoutControl1.Controls.Add(ChIsManual);
            layoutControl1.Controls.Add(ChIsActive);
            layoutControl1.Controls.Add(Gc);
            layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            layoutControl1.Location = new System.Drawing.Point(2, 2);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new System.Drawing.Size(1830, 972);
            layoutControl1.TabIndex = 1;
            layoutControl1.Text = "layoutControl1";
            // 
            // LkpFromCurrency
            // 
            LkpFromCurrency.Location = new System.Drawing.Point(1392, 12);
            LkpFromCurrency.Name = "LkpFromCurrency";
            LkpFromCurrency.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            LkpFromCurrency.Properties.Appearance.Options.UseFont = true;
            LkpFromCurrency.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            LkpFromCurrency.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpFromCurrency.Properties.PopupView = viewFromCurrency;
            LkpFromCurrency.Size = new System.Drawing.Size(349, 38);
            LkpFromCurrency.StyleController = layoutControl1;
            LkpFromCurrency.TabIndex = 4;
            // 
            // viewFromCurrency
            // 
            viewFromCurrency.DetailHeight = 400;
            viewFromCurrency.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            viewFromCurrency.Name = "viewFromCurrency";
            viewFromCurrency.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewFromCurrency.OptionsView.ShowGroupPanel = false;
            // 
            // LkpToCurrency
            // 
            LkpToCurrency.Location = new System.Drawing.Point(1392, 54);
            LkpToCurrency.Name = "LkpToCurrency";
            LkpToCurrency.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            LkpToCurrency.Properties.Appearance.Options.UseFont = true;
            LkpToCurrency.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            LkpToCurrency.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            LkpToCurrency.Properties.PopupView = viewToCurrency;
            LkpToCurrency.Size = new System.Drawing.Size(349, 38);
            LkpToCurrency.StyleController = layoutControl1;
            LkpToCurrency.TabIndex = 5;
            // 
            // viewToCurrency
            // 
            viewToCurrency.DetailHeight = 400;
            viewToCurrency.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            viewToCurrency.Name = "viewToCurrency";
            viewToCurrency.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewToCurrency.OptionsView.ShowGroupPanel = false;
            // 
            // DtpRateDate
            // 
            DtpRateDate.EditValue = null;
            DtpRateDate.Location = new System.Drawing.Point(1392, 96);
            DtpRateDate.Name = "DtpRateDate";
            DtpRateDate.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            DtpRateDate.Properties.Appearance.Options.UseFont = true;
            DtpRateDate.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            DtpRateDate.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            DtpRateDate.Size = new System.Drawing.Size(349, 38);
            DtpRateDate.StyleController = layoutControl1;
            DtpRateDate.TabIndex = 6;
            // 
            // CmbRateType
            // 
            CmbRateType.Location = new System.Drawing.Point(1392, 138);
            CmbRateType.Name = "CmbRateType";
            CmbRateType.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            CmbRateType.Properties.Appearance.Options.UseFont = true;
            CmbRateType.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            CmbRateType.Properties.Items.AddRange(new object[]
            {
                DocumentExchangeRateService.RateTypeOperationalArabic,
                DocumentExchangeRateService.RateTypeAccountingArabic,
                DocumentExchangeRateService.RateTypeClosingArabic
            });
            CmbRateType.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            CmbRateType.Size = new System.Drawing.Size(349, 38);
            CmbRateType.StyleController = layoutControl1;
            CmbRateType.TabIndex = 7;
            // 
            // SpnExchangeRate
            // 
            SpnExchangeRate.EditValue = new decimal(new int[] { 1, 0, 0, 0 });
            SpnExchangeRate.Location = new System.Drawing.Point(1392, 180);
            SpnExchangeRate.Name = "SpnExchangeRate";
            SpnExchangeRate.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            SpnExchangeRate.Properties.Appearance.Options.UseFont = true;
            SpnExchangeRate.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            SpnExchangeRate.Properties.MaskSettings.Set("mask", "n4");
            SpnExchangeRate.Properties.MaxValue = new decimal(new int[] { 999999999, 0, 0, 0 });
            SpnExchangeRate.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 262144 });
            SpnExchangeRate.Size = new System.Drawing.Size(349, 38);
            SpnExchangeRate.StyleController = layoutControl1;
            SpnExchangeRate.TabIndex = 8;
            // 
            // TxtSource
            // 
            TxtSource.Location = new System.Drawing.Point(1392, 222);
            TxtSource.Name = "TxtSource";
            TxtSource.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            TxtSource.Properties.Appearance.Options.UseFont = true;
            TxtSource.Size = new System.Drawing.Size(349, 38);
            TxtSource.StyleController = layoutControl1;
            TxtSource.TabIndex = 9;
            // 
            // TxtNotes
            // 
            TxtNotes.Location = new System.Drawing.Point(1392, 264);
            TxtNotes.Name = "TxtNotes";
            TxtNotes.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            TxtNotes.Properties.Appearance.Options.UseFont = true;
            TxtNotes.Size = new System.Drawing.Size(349, 38);
            TxtNotes.StyleController = layoutControl1;
            TxtNotes.TabIndex = 10;
            // 
            // ChIsManual
            // 
            ChIsManual.EditValue = true;
            ChIsManual.Location = new System.Drawing.Point(1393, 307);
            ChIsManual.Name = "ChIsManual";
            ChIsManual.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            ChIsManual.Properties.Appearance.Options.UseFont = true;
            ChIsManual.Properties.Caption = "يدوي";
            ChIsManual.Size = new System.Drawing.Size(424, 27);
            ChIsManual.StyleController = layoutControl1;
            ChIsManual.TabIndex = 11;
            // 
            // ChIsActive
            // 
            ChIsActive.EditValue = true;
            ChIsActive.Location = new System.Drawing.Point(1393, 340);
            ChIsActive.Name = "ChIsActive";
            ChIsActive.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            ChIsActive.Properties.Appearance.Options.UseFont = true;
            ChIsActive.Properties.Caption = ImageResources.Active;
            ChIsActive.Size = new System.Drawing.Size(424, 27);
            ChIsActive.StyleController = layoutControl1;
            ChIsActive.TabIndex = 12;
            // 
            // Root
            // 
            Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItemGrid, layoutControlGroup1, emptySpaceItem1 });
            Root.Name = "Root";
            Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            Root.Size = new System.Drawing.Size(1830, 972);
            Root.TextVisible = false;
            // 
            // layoutControlItemGrid
            // 
            layoutControlItemGrid.Control = Gc;
            layoutControlItemGrid.Location = new System.Drawing.Point(0, 0);
            layoutControlItemGrid.Name = "layoutControlItemGrid";
            layoutControlItemGrid.Size = new System.Drawing.Size(1380, 966);
            layoutControlItemGrid.TextVisible = false;
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.AppearanceGroup.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            layoutControlGroup1.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            layoutControlGroup1.AppearanceItemCaption.Options.UseFont = true;
            layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[]
            {
                LycFromCurrency, LycToCurrency, layoutControlItemRateDate, layoutControlItemRateType, LycExchangeRate,
                layoutControlItemSource, layoutControlItemNotes, layoutControlItemManual, layoutControlItemActive
            });
            layoutControlGroup1.Location = new System.Drawing.Point(1380, 0);
            layoutControlGroup1.Name = "layoutControlGroup1";
            layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            layoutControlGroup1.Size = new System.Drawing.Size(444, 374);
            layoutControlGroup1.TextVisible = false;
            // 
            // LycFromCurrency
            // 
            LycFromCurrency.Control = LkpFromCurrency;
            LycFromCurrency.Location = new System.Drawing.Point(0, 0);
            LycFromCurrency.Name = "LycFromCurrency";
            LycFromCurrency.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            LycFromCurrency.Size = new System.Drawing.Size(430, 42);
            LycFromCurrency.Text = "من عملة";
            // 
            // LycToCurrency
            // 
            LycToCurrency.Control = LkpToCurrency;
            LycToCurrency.Location = new System.Drawing.Point(0, 42);
            LycToCurrency.Name = "LycToCurrency";
            LycToCurrency.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            LycToCurrency.Size = new System.Drawing.Size(430, 42);
            LycToCurrency.Text = "إلى عملة";
            // 
            // layoutControlItemRateDate
            // 
            layoutControlItemRateDate.Control = DtpRateDate;
            layoutControlItemRateDate.Location = new System.Drawing.Point(0, 84);
            layoutControlItemRateDate.Name = "layoutControlItemRateDate";
            layoutControlItemRateDate.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            layoutControlItemRateDate.Size = new System.Drawing.Size(430, 42);
            layoutControlItemRateDate.Text = ImageResources.Date;
            // 
            // layoutControlItemRateType
            // 
            layoutControlItemRateType.Control = CmbRateType;
            layoutControlItemRateType.Location = new System.Drawing.Point(0, 126);
            layoutControlItemRateType.Name = "layoutControlItemRateType";
            layoutControlItemRateType.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            layoutControlItemRateType.Size = new System.Drawing.Size(430, 42);
            layoutControlItemRateType.Text = "نوع السعر";
            // 
            // LycExchangeRate
            // 
            LycExchangeRate.Control = SpnExchangeRate;
            LycExchangeRate.Location = new System.Drawing.Point(0, 168);
            LycExchangeRate.Name = "LycExchangeRate";
            LycExchangeRate.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            LycExchangeRate.Size = new System.Drawing.Size(430, 42);
            LycExchangeRate.Text = "سعر الصرف";
            // 
            // layoutControlItemSource
            // 
            layoutControlItemSource.Control = TxtSource;
            layoutControlItemSource.Location = new System.Drawing.Point(0, 210);
            layoutControlItemSource.Name = "layoutControlItemSource";
            layoutControlItemSource.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            layoutControlItemSource.Size = new System.Drawing.Size(430, 42);
            layoutControlItemSource.Text = "المصدر";
            // 
            // layoutControlItemNotes
            // 
            layoutControlItemNotes.Control = TxtNotes;
            layoutControlItemNotes.Location = new System.Drawing.Point(0, 252);
            layoutControlItemNotes.Name = "layoutControlItemNotes";
            layoutControlItemNotes.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            layoutControlItemNotes.Size = new System.Drawing.Size(430, 42);
            layoutControlItemNotes.Text = "ملاحظات";
            // 
            // layoutControlItemManual
            // 
            layoutControlItemManual.Control = ChIsManual;
            layoutControlItemManual.Location = new System.Drawing.Point(0, 294);
            layoutControlItemManual.Name = "layoutControlItemManual";
            layoutControlItemManual.Size = new System.Drawing.Size(430, 33);
            layoutControlItemManual.TextVisible = false;
            // 
            // layoutControlItemActive
            // 
            layoutControlItemActive.Control = ChIsActive;
            layoutControlItemActive.Location = new System.Drawing.Point(0, 327);
            layoutControlItemActive.Name = "layoutControlItemActive";
            layoutControlItemActive.Size = new System.Drawing.Size(430, 33);
            layoutControlItemActive.TextVisible = false;
            // 
            // emptySpaceItem1
            // 
            emptySpaceItem1.Location = new System.Drawing.Point(1380, 374);
            emptySpaceItem1.Name = "emptySpaceItem1";
            emptySpaceItem1.Size = new System.Drawing.Size(444, 592);
            // 
            // FrmExchangeRates
            // 
            Appearance.Options.UseFont = true;
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1834, 1066);
            Margin = new System.Windows.Forms.Padding(2, 5, 2, 5);
            Name = "FrmExchangeRates";
            Text = "أسعار الصرف";
            Load += FrmExchangeRates_Load;
            ((System.ComponentModel.ISupportInitialize)PnlMain).EndInit();
            PnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)Gc).EndInit();
            ((System.ComponentModel.ISupportInitialize)Gv).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)LkpFromCurrency.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewFromCurrency).EndInit();
            ((System.ComponentModel.ISupportInitialize)LkpToCurrency.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewToCurrency).EndInit();
            ((System.ComponentModel.ISupportInitialize)DtpRateDate.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)DtpRateDate.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)CmbRateType.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)SpnExchangeRate.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtSource.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtNotes.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)ChIsManual.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)ChIsActive.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)Root).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemGrid).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).EndInit();
            ((System.ComponentModel.ISupportInitialize)LycFromCurrency).EndInit();
            ((System.ComponentModel.ISupportInitialize)LycToCurrency).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemRateDate).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemRateType).EndInit();
            ((System.ComponentModel.ISupportInitialize)LycExchangeRate).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemNotes).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemManual).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemActive).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
