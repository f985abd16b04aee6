/*
 * Manages the account's currency settings: a policy chosen from three display labels, an optional
 * default currency, and the monetary and revaluation flags. The combo holds the display labels,
 * while the account stores one of the codes Single, AllCurrencies or SpecificMonetaryAccounts.
 * ToCurrencyPolicyCode and ToCurrencyPolicyDisplay convert between labels and codes. The loaders
 * fill the controls from the account, from a data row or from defaults while
 * _loadingCurrencyPolicyUi is set, so the change handlers ignore those programmatic updates.
 * UpdateCurrencyControlStates keeps the dependent controls consistent, and UpdateMonetaryFlags
 * applies the cashbox rules and writes the final values back to xAccount.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppForms.Accounts
{
    // Currency policy, default currency, and monetary account behavior
    public partial class FrmAccountAddEdit
    {
        /// <summary>
        /// Sets up the currency controls; any control that is null is skipped. Only
        /// ObjectDisposedException and InvalidOperationException are caught, and they end setup
        /// partway through with no message; any other exception propagates.
        /// </summary>
        private void InitCurrencyPolicyControls()
        {
            try
            {
                if (grpCurrencyPolicy != null)
                {
                    grpCurrencyPolicy.Dock = DockStyle.Fill;
                    grpCurrencyPolicy.RightToLeft = RightToLeft.Yes;
                    grpCurrencyPolicy.AppearanceCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F, FontStyle.Bold);
                    grpCurrencyPolicy.AppearanceCaption.Options.UseFont = true;
                    grpCurrencyPolicy.AppearanceCaption.Options.UseTextOptions = true;
                    grpCurrencyPolicy.AppearanceCaption.TextOptions.HAlignment = HorzAlignment.Center;
                }

                if (cmbCurrencyPolicy != null)
                {
                    // Detaching before attaching stops a repeated call from subscribing the
                    // handler twice.
                    cmbCurrencyPolicy.SelectedIndexChanged -= OnCurrencyPolicyChanged;
                    // HideTextEditor stops typing in the combo, so the user can only pick one of
                    // the three labels.
                    cmbCurrencyPolicy.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
                    cmbCurrencyPolicy.Properties.Items.Clear();
                    cmbCurrencyPolicy.Properties.Items.AddRange(new object[]
                    {
                        "محاسباتی صرفاً",
                        "یک ارز (ALL)",
                        "خاص حسابهای ارزی"
                    });
                    cmbCurrencyPolicy.SelectedIndexChanged += OnCurrencyPolicyChanged;

                    // The combo defaults to the Single label only when both its value and its text
                    // are blank, so an existing choice survives re-initialization.
                    if (string.IsNullOrWhiteSpace(Convert.ToString(cmbCurrencyPolicy.EditValue))
                        && string.IsNullOrWhiteSpace(cmbCurrencyPolicy.Text))
                    {
                        cmbCurrencyPolicy.EditValue = ToCurrencyPolicyDisplay("Single");
                    }
                }

                if (lkpDefaultCurrency != null)
                {
                    lkpDefaultCurrency.Properties.NullText = UiStrings.EmptyValueText();
                    lkpDefaultCurrency.Properties.TextEditStyle = TextEditStyles.Standard;
                    lkpDefaultCurrency.Properties.ImmediatePopup = true;
                    lkpDefaultCurrency.Properties.PopupFilterMode = PopupFilterMode.StartsWith;
                    lkpDefaultCurrency.Properties.SearchMode = SearchMode.AutoComplete;
                    // Starts disabled; UpdateCurrencyControlStates enables it only under the
                    // SpecificMonetaryAccounts policy.
                    lkpDefaultCurrency.Enabled = false;
                }

                if (chkIsMonetary != null)
                {
                    chkIsMonetary.CheckedChanged -= OnIsMonetaryChanged;
                    chkIsMonetary.Text = "حساب ارزی (ارزی بودن حساب)";
                    chkIsMonetary.Properties.Caption = chkIsMonetary.Text;
                    chkIsMonetary.CheckedChanged += OnIsMonetaryChanged;
                }

                if (chkAllowRevaluation != null)
                {
                    chkAllowRevaluation.Text = "محاسبه مابه‌التفاوت ارزی (صرف حساب)";
                    chkAllowRevaluation.Properties.Caption = chkAllowRevaluation.Text;
                    // Stays disabled until the monetary box is checked, which OnIsMonetaryChanged
                    // or UpdateCurrencyControlStates then reflect.
                    chkAllowRevaluation.Enabled = false;
                }

                UpdateCurrencyControlStates();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Normalizes the value first, then maps the code to its label. For example,
        /// "allcurrencies" becomes AllCurrencies and then the "(ALL)" label, while any unknown
        /// value shows the Single label.
        /// </summary>
        private string ToCurrencyPolicyDisplay(string value)
        {
            var normalized = ToCurrencyPolicyCode(value);
            return normalized == "AllCurrencies" ? "یک ارز (ALL)" :
                   normalized == "SpecificMonetaryAccounts" ? "خاص حسابهای ارزی" : "محاسباتی صرفاً";
        }

        /// <summary>
        /// Accepts either an English code in any case or one of the display labels, after trimming
        /// and upper-casing. The labels still match after ToUpperInvariant because their only Latin
        /// letters are already upper case. Null, blank, "Single", the first label and anything else
        /// unrecognized all map to Single.
        /// </summary>
        private string ToCurrencyPolicyCode(string value)
        {
            var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (normalized == "ALLCURRENCIES" || normalized == "یک ارز (ALL)")
                return "AllCurrencies";
            if (normalized == "SPECIFICMONETARYACCOUNTS" || normalized == "خاص حسابهای ارزی")
                return "SpecificMonetaryAccounts";
            return "Single";
        }

        private void LoadCurrencyPolicyFromAccount()
        {
            if (cmbCurrencyPolicy == null) return;
            // The flag makes OnCurrencyPolicyChanged skip while EditValue is set here; the finally
            // block clears it even if setting the value throws.
            _loadingCurrencyPolicyUi = true;
            try
            {
                cmbCurrencyPolicy.EditValue = ToCurrencyPolicyDisplay(string.IsNullOrWhiteSpace(xAccount.CurrencyPolicy)
                    ? "Single"
                    : xAccount.CurrencyPolicy);
                UpdateCurrencyControlStates();
            }
            finally
            {
                _loadingCurrencyPolicyUi = false;
            }
        }

        private void LoadCurrencyLookup()
        {
            if (lkpDefaultCurrency == null) return;

            DataTable currencyTable = new DataTable();
            // Loads every row of tblcurrencydef ordered by code. With cur_id as ValueMember,
            // EditValue holds the currency ID that CollectAccountFromForm and UpdateMonetaryFlags
            // parse as an int.
            xAccount.xClsDb.GetData($"SELECT cur_id, cur_code, cur_name FROM tblcurrencydef ORDER BY cur_code", null, currencyTable);
            lkpDefaultCurrency.Properties.DataSource = currencyTable;
            lkpDefaultCurrency.Properties.DisplayMember = "cur_name";
            lkpDefaultCurrency.Properties.ValueMember = "cur_id";
            // PopulateColumns creates one column per table field, which the caption and visibility
            // changes below then adjust. Each change is guarded in case a field is absent.
            lkpDefaultCurrency.Properties.PopulateColumns();
            if (lkpDefaultCurrency.Properties.Columns["cur_id"] != null)
                lkpDefaultCurrency.Properties.Columns["cur_id"].Visible = false;
            if (lkpDefaultCurrency.Properties.Columns["cur_code"] != null)
                lkpDefaultCurrency.Properties.Columns["cur_code"].Caption = "کد ارز";
            if (lkpDefaultCurrency.Properties.Columns["cur_name"] != null)
                lkpDefaultCurrency.Properties.Columns["cur_name"].Caption = "نام ارز";
            if (lkpDefaultCurrency.Properties.Columns["cur_name"] != null)
                lkpDefaultCurrency.Properties.Columns["cur_name"].Visible = false;
        }

        /// <summary>
        /// Fills the currency controls from a data row. Each column is optional: a missing column
        /// or DBNull falls back to unchecked, Single, or no currency. Nothing is loaded when the
        /// row or the policy combo is null.
        /// </summary>
        private void LoadAccountFromRow(DataRow data)
        {
            if (data == null || cmbCurrencyPolicy == null) return;

            _loadingCurrencyPolicyUi = true;
            try
            {
                if (chkIsMonetary != null)
                    chkIsMonetary.Checked = data.Table.Columns.Contains("IsMonetary") && data["IsMonetary"] != DBNull.Value && Convert.ToInt32(data["IsMonetary"]) == 1;
                if (chkAllowRevaluation != null)
                    chkAllowRevaluation.Checked = data.Table.Columns.Contains("AllowRevaluation") && data["AllowRevaluation"] != DBNull.Value && Convert.ToInt32(data["AllowRevaluation"]) == 1;
                var policy = data.Table.Columns.Contains("CurrencyPolicy") && data["CurrencyPolicy"] != DBNull.Value
                    ? data["CurrencyPolicy"].ToString()
                    : "Single";
                cmbCurrencyPolicy.EditValue = ToCurrencyPolicyDisplay(policy);
                if (lkpDefaultCurrency != null)
                    lkpDefaultCurrency.EditValue = data.Table.Columns.Contains("DefaultCurrencyID") && data["DefaultCurrencyID"] != DBNull.Value
                        ? (object)data["DefaultCurrencyID"]
                        : null;
                // Runs after every value is set. If the loaded policy is not
                // SpecificMonetaryAccounts, it clears the default currency just assigned. If the
                // row is not monetary, it also clears AllowRevaluation.
                UpdateCurrencyControlStates();
            }
            finally
            {
                _loadingCurrencyPolicyUi = false;
            }
        }

        /// <summary>
        /// Returns the currency controls to their defaults: Single policy, no currency, and both
        /// flags off.
        /// </summary>
        private void ResetCurrencyPolicyUi()
        {
            if (cmbCurrencyPolicy == null) return;

            _loadingCurrencyPolicyUi = true;
            try
            {
                cmbCurrencyPolicy.EditValue = ToCurrencyPolicyDisplay("Single");
                if (lkpDefaultCurrency != null)
                    lkpDefaultCurrency.EditValue = null;
                if (chkIsMonetary != null)
                    chkIsMonetary.Checked = false;
                if (chkAllowRevaluation != null)
                    chkAllowRevaluation.Checked = false;
                UpdateCurrencyControlStates();
            }
            finally
            {
                _loadingCurrencyPolicyUi = false;
            }
        }

        private void OnCurrencyPolicyChanged(object sender, EventArgs e)
        {
            // Programmatic loads set this flag and call UpdateCurrencyControlStates themselves, so
            // this handler stays out of the way during a load.
            if (_loadingCurrencyPolicyUi) return;
            UpdateCurrencyControlStates();
        }

        private void OnIsMonetaryChanged(object sender, EventArgs e)
        {
            if (_loadingCurrencyPolicyUi) return;
            if (chkAllowRevaluation == null)
                return;

            // Revaluation can be on only for a monetary account. Unchecking monetary clears it,
            // and the box's enabled state follows the monetary state.
            if (!chkIsMonetary.Checked)
            {
                chkAllowRevaluation.Checked = false;
            }
            chkAllowRevaluation.Enabled = chkIsMonetary.Checked;
        }

        private void UpdateCurrencyControlStates()
        {
            // Both controls are needed to apply the rules; if either is missing, nothing changes.
            if (cmbCurrencyPolicy == null || lkpDefaultCurrency == null)
                return;

            var normalizedPolicy = ToCurrencyPolicyCode(cmbCurrencyPolicy.EditValue?.ToString() ?? cmbCurrencyPolicy.Text);
            // Only SpecificMonetaryAccounts enables the default currency. Under Single or
            // AllCurrencies the lookup is disabled and cleared, so DefaultCurrencyID is then
            // collected as null.
            lkpDefaultCurrency.Enabled = string.Equals(normalizedPolicy, "SpecificMonetaryAccounts", StringComparison.OrdinalIgnoreCase);
            if (!lkpDefaultCurrency.Enabled)
            {
                lkpDefaultCurrency.EditValue = null;
            }

            if (chkAllowRevaluation != null && chkIsMonetary != null)
            {
                chkAllowRevaluation.Enabled = chkIsMonetary.Checked;
                if (!chkIsMonetary.Checked)
                {
                    chkAllowRevaluation.Checked = false;
                }
            }
        }

        /// <summary>
        /// Applies the cashbox rules and writes the currency fields to xAccount; it is called at
        /// the end of CollectAccountFromForm. An account counts as a cashbox when its own category
        /// is in CASHBOX_CAT_IDS, or failing that, when its parent's category (read from
        /// tblaccounts) is.
        /// </summary>
        private void UpdateMonetaryFlags()
        {
            if (cmbCurrencyPolicy == null || chkIsMonetary == null)
                return;

            var currentParentId = GetParentAccountId();
            // An empty or unparsable category becomes 0, which never counts as a cashbox.
            var currentCategoryId = int.TryParse(CmbAccountCat?.EditValue?.ToString(), out var cc) ? cc : 0;
            bool treatAsCashbox = currentCategoryId > 0 && CASHBOX_CAT_IDS.Contains(currentCategoryId);
            // The parent is queried only when the account's own category did not already decide
            // the question and a positive parent ID is selected.
            if (!treatAsCashbox && currentParentId.HasValue && currentParentId.Value > 0)
            {
                try
                {
                    var parentCatRaw = xAccount.xClsDb.ExecuteScalar(
                        "SELECT AccountCatID FROM tblaccounts WHERE AccountID = @AccountID",
                        new MySql.Data.MySqlClient.MySqlParameter("@AccountID", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = currentParentId.Value });
                    // A missing parent row or a null category reads as 0, so the account is not
                    // treated as a cashbox.
                    int parentCatId = (parentCatRaw != null && parentCatRaw != DBNull.Value) ? Convert.ToInt32(parentCatRaw) : 0;
                    treatAsCashbox = parentCatId > 0 && CASHBOX_CAT_IDS.Contains(parentCatId);
                }
                catch (Exception ex)
                {
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "FrmAccountAddEdit.SyncCurrencyPolicyFromUi", UiStrings.ael(), null, "خطا در بررسی والد حساب", null, null, null, DaqiqErrorSeverity.Error);
                    // On failure treatAsCashbox stays false. The error is logged every time, but
                    // the alert is shown only once per form instance.
                    if (!_parentCashCategoryAlertShown)
                    {
                        _parentCashCategoryAlertShown = true;
                        xClsMain.ShowErrorAlert(
                            "خطا در بررسی حساب والد در پایگاه داده. اطلاعات دسته‌بندی والد در دسترس نیست و کادر حسابی ارزی تنظیم نشد.");
                    }
                }
            }

            // A cashbox account is forced to monetary. Setting Checked raises OnIsMonetaryChanged,
            // which enables revaluation unless a load is in progress.
            if (treatAsCashbox && !chkIsMonetary.Checked)
            {
                chkIsMonetary.Checked = true;
            }

            // A cashbox gets AllCurrencies only when no policy text is shown; an explicit choice
            // is left alone.
            if (treatAsCashbox && string.IsNullOrWhiteSpace(cmbCurrencyPolicy.Text))
            {
                cmbCurrencyPolicy.EditValue = ToCurrencyPolicyDisplay("AllCurrencies");
            }

            xAccount.CurrencyPolicy = ToCurrencyPolicyCode(cmbCurrencyPolicy.EditValue?.ToString() ?? cmbCurrencyPolicy.Text);
            var defaultCurrencyValue = lkpDefaultCurrency?.EditValue?.ToString();
            xAccount.DefaultCurrencyID = int.TryParse(defaultCurrencyValue, out var defaultCurrencyID) && defaultCurrencyID > 0
                ? (int?)defaultCurrencyID
                : null;
            xAccount.IsMonetary = chkIsMonetary.Checked;
            // Revaluation is stored only together with the monetary flag, matching the UI rule in
            // UpdateCurrencyControlStates.
            xAccount.AllowRevaluation = chkAllowRevaluation.Checked && chkIsMonetary.Checked;
        }
    }
}
