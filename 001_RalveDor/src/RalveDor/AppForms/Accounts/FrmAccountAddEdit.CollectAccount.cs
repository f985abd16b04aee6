/*
 * Copies the editors' current values into the shared xAccount object, normalizing each one, so
 * that the later validation and background save both read one filled-in instance. Numeric lookups
 * are parsed and either fall back to a default or leave the old value when the input is bad. Blank
 * optional text fields become null. UpdateMonetaryFlags then finishes the currency fields, and its
 * values replace the ones set here.
 */
using App;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Card;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraTreeList.Nodes;
using System;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppForms.Accounts
{
    // Form for creating and editing an individual account.
    public partial class FrmAccountAddEdit : FrmTmp
    {
        // Collects the selected and typed UI values into the form's Account instance before persisting changes.
        private void CollectAccountFromForm()
        {
            // A new account is forced to ID 0 so that an ID left over from an earlier edit in this
            // form is not kept while adding.
            if (AppSettings2.Default.IsNew)
            {
                xAccount.AccountID = 0;
            }

            // Anything that does not parse as an int becomes tier 1. For example, a blank lookup
            // gives 1 and "3" gives 3.
            xAccount.DefaultPriceTier = (byte)(int.TryParse(LkpDefaultPriceTier?.EditValue?.ToString(), out var priceTier) ? priceTier : 1);
            // Only tiers 1 to 4 are kept. A value of 7 parses fine but is reset to 1 here.
            if (xAccount.DefaultPriceTier < 1 || xAccount.DefaultPriceTier > 4)
            {
                xAccount.DefaultPriceTier = 1;
            }
            xAccount.AccountCode = TxtAccountCode.Text.Trim();
            xAccount.AccountName = TxtAccountName.Text.Trim();
            xAccount.IsMainAccount = RdMain.Checked;
            xAccount.ParentAccountID = GetParentAccountId();

            // EditValue is preferred, and the typed text is used only when the combo has no value.
            // A blank result leaves AccountType as it was.
            var accountTypeValue = CmbAccountType.EditValue?.ToString() ?? CmbAccountType.Text;
            if (!string.IsNullOrWhiteSpace(accountTypeValue))
            {
                xAccount.AccountType = MapAccountTypeCode(accountTypeValue);
            }

            var accountCatValue = CmbAccountCat.EditValue?.ToString();
            // A missing, non-numeric or non-positive category leaves the previous AccountCatID
            // untouched instead of clearing it.
            if (int.TryParse(accountCatValue, out var accountCatID) && accountCatID > 0)
            {
                xAccount.AccountCatID = accountCatID;
            }

            xAccount.Notes = TxtNotes.Text.Trim();
            // Blank contact fields are stored as null rather than empty strings. Notes, by
            // contrast, keeps an empty string.
            xAccount.Email = string.IsNullOrWhiteSpace(TxtEmail.Text) ? null : TxtEmail.Text.Trim();
            xAccount.Phone = string.IsNullOrWhiteSpace(TxtPhone.Text) ? null : TxtPhone.Text.Trim();
            xAccount.Address = string.IsNullOrWhiteSpace(TxtAddress.Text) ? null : TxtAddress.Text.Trim();
            xAccount.ContactPerson = string.IsNullOrWhiteSpace(TxtContactPerson.Text) ? null : TxtContactPerson.Text.Trim();
            xAccount.IsDefault = ChkIsDefault.Checked;
            // RdDaen checked means Credit. Every other state gives Debit, including neither radio
            // being checked.
            xAccount.DMType = RdDaen.Checked ? Account.AccountDirection.Credit : Account.AccountDirection.Debit;
            var creditLimitRaw = FormKit.ParseUserDecimal(TxtCreditLimit.Text, 0m);
            // A parsed limit of zero is stored as null, so entering 0 and giving no limit end up
            // the same.
            xAccount.CreditLimit = creditLimitRaw == 0m ? null : (decimal?)creditLimitRaw;
            xAccount.CurrencyPolicy = ToCurrencyPolicyCode(cmbCurrencyPolicy?.EditValue?.ToString() ?? cmbCurrencyPolicy?.Text);
            var defaultCurrencyValue = lkpDefaultCurrency?.EditValue?.ToString();
            xAccount.DefaultCurrencyID = int.TryParse(defaultCurrencyValue, out var defaultCurrencyID) && defaultCurrencyID > 0
                ? (int?)defaultCurrencyID
                : null;
            xAccount.IsMonetary = chkIsMonetary != null && chkIsMonetary.Checked;
            xAccount.AllowRevaluation = chkAllowRevaluation != null && chkAllowRevaluation.Checked;
            // Runs last because it recomputes CurrencyPolicy, DefaultCurrencyID, IsMonetary and
            // AllowRevaluation from the controls, and may force the monetary flag for cashbox
            // categories. It overwrites the values assigned above whenever both the policy combo
            // and the monetary checkbox exist.
            UpdateMonetaryFlags();
        }
    }
}
