/*
 * Runs an account add/edit form. The constructor builds the account model, services and grid,
 * hides the tree panel, and wires toolbar, keyboard and lookup handlers; OnHandleCreated adds one
 * more key handler and a Shown handler, once only. Ctrl+Alt shortcuts focus fields, switch
 * main/sub account, set a default price tier or toggle the tree. The grid's edit button checks
 * permission and the row's system flag, then sets xAccount.AccountID and starts BgwEdit. The
 * _initializingLookups flag is shared by the constructor, ReloadLookupsAndData and
 * OnAccountCategoryChanged so category defaults are not applied while lookups are being set up.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Alerter;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using ItemEditor;

namespace RalveDor.AppForms.Accounts;

public partial class FrmAccountAddEdit : FrmTmp
{
    private int lastSplitterPos = 250;
    private string _pendingDeleteCode = string.Empty;
    private string _pendingDeleteName = string.Empty;
    private string _unlockBuffer = string.Empty;
    private bool _treeNeedsRefresh = true;

    public FrmAccountAddEdit()
    {
        // Controls are built before the design-mode check, so the designer still gets the layout
        // while the runtime-only objects below are skipped.
        InitializeAccountForm();

        if (IsInDesignModeSafe())
        {
            return;
        }

        xAccount = new Account();
        xAccountCategory = new AccountCategory();
        xClsMain = ClsMain.Instance;
        _accountValidation = new AccountSaveValidationService();
        alertControl = new AlertControl();

        // Initialize lightweight services after InitializeAccountForm
        _accountCurrencyPolicyService = new AccountCurrencyService(null);

        // Grid and layout setup happens before handlers are wired, and the tree starts hidden with
        // the toggle caption set to match that hidden state.
        InitCurrencyPolicyControls();
        ConfigureViewLayout();
        ConfigureAccountGrid();
        HideTreePanel();
        UpdateToggleTreeCaption(false);

        // KeyPreview lets the form see keys before the focused editor does, which the form-level
        // shortcut handlers rely on.
        KeyPreview = true;
        KeyDown += HandleHelpKey;
        TxtAccountName.Focus();

        this.BtnSave.ItemClick += OnSaveClicked;
        this.BtnDelete.ItemClick += OnDeleteAccountClick;
        this.BtnUpdate.ItemClick += OnEditClicked;
        this.BtnNew.ItemClick += OnNewClicked;
        this.BtnToggleTreeV.ItemClick += OnSplitPanelToggled;

        // With HandleHelpKey above and HandleFormKeyDown added in OnHandleCreated, one key press
        // reaches several form-level handlers in subscription order.
        this.KeyUp += new KeyEventHandler(OnControlKeyDown);
        KeyPreview = true;
        KeyDown += HandleShortcutKeys;

        // Alerts close on their own after 1000 ms, and no close button is shown.
        alertControl.AutoFormDelay = 1000;
        alertControl.ShowCloseButton = false;

        // Record navigation, one extra button and the printer-size lookup are hidden from this
        // form's toolbar.
        BtnFirst.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
        BtnLast.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
        BtnNext.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
        BtnPrev.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
        BtnShowArbahItems.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
        LkpPrinterSizeType.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
        RdMain.CheckedChanged += OnMainAccountChecked;
        RdSub.CheckedChanged += OnSubAccountChecked;
        // The flag brackets the category editor setup; OnAccountCategoryChanged checks it and
        // skips defaults while it is true.
        _initializingLookups = true;
        CmbAccountCat.Properties.ButtonClick += OnAccountCategoryButtonPressed;
        CmbAccountCat.Properties.TextEditStyle = TextEditStyles.Standard;
        CmbAccountCat.Properties.ImmediatePopup = true;
        CmbAccountCat.Properties.PopupFilterMode = PopupFilterMode.StartsWith;
        _initializingLookups = false;
        // Removing before adding keeps exactly one subscription, a pattern ReloadLookupsAndData
        // repeats on every call.
        CmbAccountCat.EditValueChanged -= OnAccountCategoryChanged;
        CmbAccountCat.EditValueChanged += OnAccountCategoryChanged;

        SetupToolTips();
        SetOptionalFieldsVisibility(false, false);
        LookUpParent.KeyDown += ClearParentOnBackspace;
    }

    /// <summary>
    /// Builds an 80-unit report page footer sized to the given width. With a width of 600: the rule
    /// sits at y=5, and the count label at (0,15) is 300 wide. The user/time label is at (350,15),
    /// the signature label at (450,40) and the page-number info at (350,40).
    /// </summary>
    private PageFooterBand ApplyViewMode(float xWidthForFullWidthRows)
    {
        var pageFooter = new PageFooterBand { HeightF = 80f };

        float posY = 5f;
        XRLine line = new()
        {
            LocationF = new PointF(0f, posY),
            SizeF = new SizeF(xWidthForFullWidthRows, 2f),
            LineWidth = 2f
        };
        pageFooter.Controls.Add(line);

        posY += 10f;
        var countLabel = new XRLabel
        {
            LocationF = new PointF(0f, posY),
            SizeF = new SizeF(xWidthForFullWidthRows * 0.5f, 20f),
            Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f),
            TextAlignment = TextAlignment.MiddleLeft
        };
        string countFormat = Messages.MessageTexts.aDA();
        // If xAccount or Dt_Get is null, rowCount is null and the label shows 0.
        int? rowCount = xAccount?.Dt_Get?.Rows.Count;
        countLabel.Text = string.Format(countFormat, rowCount.GetValueOrDefault());
        pageFooter.Controls.Add(countLabel);

        var signatureLabel = new XRLabel
        {
            LocationF = new PointF(xWidthForFullWidthRows - 150f, posY + 25f),
            SizeF = new SizeF(150f, 20f),
            Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f),
            TextAlignment = TextAlignment.MiddleLeft,
            Text = Messages.MessageTexts.aDa()
        };
        pageFooter.Controls.Add(signatureLabel);

        var usernameLabel = new XRLabel
        {
            LocationF = new PointF(xWidthForFullWidthRows - 250f, posY),
            SizeF = new SizeF(250f, 20f),
            Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8f),
            TextAlignment = TextAlignment.MiddleLeft,
            Text = string.Format(Messages.MessageTexts.aDB()
                , global::App.AppSettings2.Default.CurrUserFullName, DateTime.Now)
        };
        pageFooter.Controls.Add(usernameLabel);

        var pageInfo = new XRPageInfo
        {
            LocationF = new PointF(xWidthForFullWidthRows - 250f, posY + 25f),
            SizeF = new SizeF(250f, 20f),
            Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8f),
            TextAlignment = TextAlignment.MiddleLeft,
            PageInfo = PageInfo.NumberOfTotal,
            Format = Messages.MessageTexts.aDb()
        };
        pageFooter.Controls.Add(pageInfo);

        return pageFooter;
    }

    /// <summary>
    /// A window handle can be created more than once, so _accountUxInjected keeps the handlers
    /// below from being attached twice.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        if (IsInDesignModeSafe())
        {
            return;
        }

        if (_accountUxInjected) return;
        _accountUxInjected = true;

        KeyPreview = true;
        KeyDown += HandleFormKeyDown;

        Shown += ApplyLayoutTextsOnShown;
    }

    #region Event Handlers

    /// <summary>
    /// F1 shows help whatever the modifiers are. Every other key is ignored unless both Ctrl and
    /// Alt are held, and any Ctrl+Alt combination, even an unmapped one, is then marked handled.
    /// </summary>
    private void HandleFormKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F1)
        {
            ShowHelp();
            e.Handled = true;
            return;
        }

        if (!e.Control || !e.Alt) return;

        switch (e.KeyCode)
        {
            case Keys.N: // Focus name textbox
                TxtAccountName?.Focus();
                TxtAccountName?.SelectAll();
                break;
            // C and P both focus the parent lookup and open its popup.
            case Keys.C:
            case Keys.P: // Parent: open popup
                LookUpParent?.Focus();
                LookUpParent?.ShowPopup();
                break;
            // The radio button is set first so that PopulateForm(true) runs with the main-account
            // choice already made.
            case Keys.M: // Main account
                if (RdMain != null) RdMain.Checked = true;
                PopulateForm(true);
                break;
            case Keys.S: // Sub account
                if (RdSub != null) RdSub.Checked = true;
                PopulateForm(true);
                break;
            // D and R both call PopulateForm(false) without changing the radio buttons.
            case Keys.D:
            case Keys.R:
                PopulateForm(false);
                break;
            // Top-row and numpad digits 1 to 4 set the default price tier to the same number.
            case Keys.D1:
            case Keys.NumPad1:
                if (LkpDefaultPriceTier != null) LkpDefaultPriceTier.EditValue = 1;
                break;
            case Keys.D2:
            case Keys.NumPad2:
                if (LkpDefaultPriceTier != null) LkpDefaultPriceTier.EditValue = 2;
                break;
            case Keys.D3:
            case Keys.NumPad3:
                if (LkpDefaultPriceTier != null) LkpDefaultPriceTier.EditValue = 3;
                break;
            case Keys.D4:
            case Keys.NumPad4:
                if (LkpDefaultPriceTier != null) LkpDefaultPriceTier.EditValue = 4;
                break;
            // PerformClick routes through the toggle button's own ItemClick handler. It is skipped
            // on a disposed form, and a disposal during the click is swallowed.
            case Keys.T: // Toggle tree panel
                if (BtnToggleTreeV != null && !IsDisposed && !Disposing)
                {
                    try { BtnToggleTreeV.PerformClick(); }
                    catch (ObjectDisposedException) { }
                }
                break;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Ignored during lookup setup; otherwise category defaults are applied before the parent's
    /// category is synced.
    /// </summary>
    private void OnAccountCategoryChanged(object sender, EventArgs e)
    {
        if (_initializingLookups)
        {
            return;
        }

        ApplyCategoryDefaults();
        SyncCategoryFromParent();
    }

    /// <summary>
    /// Reloads account types under the initializing flag, re-attaches the category handler once,
    /// and hides the tree if StartWithTreeHidden is set. It starts BgwLoad only when idle, because
    /// RunWorkerAsync throws on a busy worker.
    /// </summary>
    private void ReloadLookupsAndData(object sender, EventArgs e)
    {
        _initializingLookups = true;
        InitAccountTypes();
        _initializingLookups = false;
        CmbAccountCat.EditValueChanged -= OnAccountCategoryChanged;
        CmbAccountCat.EditValueChanged += OnAccountCategoryChanged;

        if (StartWithTreeHidden)
        {
            HideTreePanel();
            UpdateToggleTreeCaption(false);
        }

        if (!BgwLoad.IsBusy)
        {
            BgwLoad.RunWorkerAsync();
        }

        BuildContextMenu();
    }

    /// <summary>
    /// Only the column named by acK is handled. System rows get the disabled editor unless the
    /// unlock is active.
    /// </summary>
    private void OnCustomRowCellEdit(object sender, CustomRowCellEditEventArgs e)
    {
        if (e.Column is null || e.Column.FieldName != Messages.MessageTexts.acK())
        {
            return;
        }

        GridView view = sender as GridView;

        if (view is null)
        {
            return;
        }

        // ToInt32Safe turns a missing or non-integer id into 0, and an id of 0 skips the database
        // lookup below.
        var accountId = 0;
        var isSystem = false;
        accountId = ToInt32Safe(view.GetRowCellValue(e.RowHandle, Localization2.UiStrings.ey()));

        // The grid's own system column wins when present and non-null; otherwise IsAccountSystem
        // is asked, and a failing query counts as not system.
        var isSystemFromData = view.Columns.ColumnByFieldName(Localization2.UiStrings.bxT()) is not null ? view.GetRowCellValue(e.RowHandle, Localization2.UiStrings.bxT()) : null;
        if (isSystemFromData != null && isSystemFromData != DBNull.Value)
        {
            isSystem = IsTrueValue(isSystemFromData);
        }
        else if (accountId > 0)
        {
            try
            {
                isSystem = xAccount.IsAccountSystem(accountId);
            }
            catch (Exception)
            {
                isSystem = false;
            }
        }

        if (isSystem && !_systemEditUnlockActive)
        {
            e.RepositoryItem = _repEditDisabled;
            return;
        }

        e.RepositoryItem = _repEdit;
    }

    private void OnFocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
    {
        RefreshUpdateButton();
    }

    /// <summary>
    /// Unlike the cell-editor choice, a failing system lookup here is logged and aborts the edit
    /// instead of defaulting to not system.
    /// </summary>
    private void OnEditButtonPressed(object sender, ButtonPressedEventArgs e)
    {
        if (!CurrentPermission.CanEdit)
        {
            xClsMain.ShowValidationAlert(Localization2.UiStrings.Gw());
            return;
        }

        GridView view = CurrentGridView;
        if (view is null || view.FocusedRowHandle < 0)
        {
            return;
        }

        DataRowView rowView = view.GetFocusedRow() as DataRowView;
        if (rowView == null)
        {
            return;
        }

        int accountId = Convert.ToInt32(rowView[Localization2.UiStrings.ey()]);
        string accountName = rowView[Localization2.UiStrings.aa()]?.ToString() ?? Localization2.UiStrings.EmptyValueText();

        bool isSystem;
        object isSystemFromData = rowView.DataView.Table.Columns.Contains(Localization2.UiStrings.bxT()) ? rowView[Localization2.UiStrings.bxT()] : null;
        if (isSystemFromData != null && isSystemFromData != DBNull.Value)
        {
            isSystem = IsTrueValue(isSystemFromData);
        }
        else
        {
            try
            {
                isSystem = xAccount.IsAccountSystem(accountId);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, Messages.MessageTexts.aDD(), Localization2.UiStrings.ael(), null, Messages.MessageTexts.aDd(), null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Messages.MessageTexts.abX());
                return;
            }
        }

        if (isSystem && !_systemEditUnlockActive)
        {
            xClsMain.ShowValidationAlert(Messages.MessageTexts.abx() + accountName + Messages.MessageTexts.abY());
            return;
        }

        // The editor is loaded for this id in BgwEdit; IsNew is cleared first so the shared
        // settings describe an edit, not a new record.
        xAccount.AccountID = accountId;
        global::App.AppSettings2.Default.IsNew = false;
        _pendingViewOnly = !CurrentPermission.CanEdit;
        _showEditorAfterEditClick = true;

        if (layoutControlGroup1 != null)
        {
            layoutControlGroup1.Visibility = LayoutVisibility.Always;
        }

        BtnSave.Visibility = BarItemVisibility.Always;
        SetViewOnly(false);

        // The edit load starts only if the worker is idle, so a second click during a load is
        // dropped.
        if (!BgwEdit.IsBusy)
        {
            BgwEdit.RunWorkerAsync();
        }
    }

    #endregion

    #region Private Helper Methods

    /// <summary>
    /// Converts through an invariant-culture string: 12 and "12" give 12, while "12.5", "abc", null
    /// and DBNull all give 0.
    /// </summary>
    private static int ToInt32Safe(object value)
    {
        if (value == null || value == DBNull.Value)
        {
            return 0;
        }

        if (!int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
        {
            return 0;
        }

        return result;
    }

    /// <summary>
    /// Booleans pass through. Other values become trimmed invariant strings, and a case-insensitive
    /// match of fMr is true. Otherwise any non-zero number is true: "1" and " -3 " are true, while
    /// "0.00", "abc" and blank are false.
    /// </summary>
    private static bool IsTrueValue(object value)
    {
        if (value == null || value == DBNull.Value)
        {
            return false;
        }

        if (value is bool boolValue)
        {
            return boolValue;
        }

        string text = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        text = text.Trim();
        if (string.Equals(text, Localization2.UiStrings.fMr(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) && number != decimal.Zero;
    }

    /// <summary>
    /// Each caption is set only when its layout item exists.
    /// </summary>
    private void ApplyLayoutTexts()
    {
        if (LycAccountName != null) LycAccountName.Text = Localization2.UiStrings.aB();
        if (LycAccountName1 != null) LycAccountName1.Text = Localization2.UiStrings.DCK();
        if (layoutControlItem10 != null) layoutControlItem10.Text = Localization2.UiStrings.IFb();
        if (layoutControlItem6 != null) layoutControlItem6.Text = Localization2.UiStrings.awT();
    }

    /// <summary>
    /// The help text is shown in a modal message box owned by this form.
    /// </summary>
    private void ShowHelp()
    {
        string msg =
            Messages.MessageTexts.aDC();

        MessageBox.Show(this, msg, Messages.MessageTexts.aDc(), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    #endregion

    /// <summary>
    /// Prefers gridView2 and falls back to gridControl's main view when that is a GridView. It
    /// returns null if neither is available, and callers check for that.
    /// </summary>
    private GridView CurrentGridView
    {
        get
        {
            GridView view = gridView2;
            if (view is null)
            {
                view = gridControl?.MainView as GridView;
            }

            return view;
        }
    }

    public bool StartWithGroup1Hidden { get; set; }

    /// <summary>
    /// Defaults to true and is read again on every ReloadLookupsAndData call.
    /// </summary>
    public bool StartWithTreeHidden { get; set; } = true;

    /// <summary>
    /// A cached _pr wins; otherwise permissions are looked up by this form's runtime type name.
    /// </summary>
    private PermissionRecord CurrentPermission
    {
        get { return _pr ?? PermissionService.For(ThisForm); }
    }

    /// <summary>
    /// GetType() gives the runtime type, so a derived form would look up permissions under its own
    /// name.
    /// </summary>
    private string ThisForm
    {
        get { return GetType().Name; }
    }

    private bool IsEditorsReadOnly
    {
        get { return TxtAccountName?.ReadOnly ?? false; }
    }

    public bool StartInBrowseMode { get; set; }

    /// <summary>
    /// Disposes the designer components container before the base form's disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }
}
