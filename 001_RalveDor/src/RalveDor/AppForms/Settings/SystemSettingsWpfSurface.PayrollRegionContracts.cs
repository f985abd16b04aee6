/*
 * Builds the payroll, stock-level, receivables, leave, regional and contracts sections of the
 * system settings surface, and saves their edits. Each Build method fills a StackPanel with
 * FormKit and ControlFactory controls, loads current values from MelroliaSettingsService (payroll
 * reads PayrollSettingsService), and wires buttons, toggles and combos to save handlers. Every
 * save handler first checks _canEditPolicies and only warns when editing is not allowed, then
 * writes through MelroliaSettingsService.Set with _userId and a change note, and sends unexpected
 * exceptions to LogAndShowError. The two module-state combos skip writes that match the stored
 * value. After a write they invalidate the matching gate cache and call ClearCachedSection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RalveDor.AppClasses.Payroll;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using ItemEditor;
using Localization2;

namespace RalveDor.AppForms.Settings
{
    public partial class SystemSettingsWpfSurface : UserControl
    {
        /// <summary>
        /// Lays out the payroll card: two rate fields, the basic-only toggle, ceiling and exemption
        /// fields, and a sticky save bar, wrapped in a resettable card instead of the plain
        /// FormKit.Card the other sections use.
        /// </summary>
        private FrameworkElement BuildPayrollSection()
        {
            var root = new StackPanel();
            var body = new StackPanel();
            // Parameters are loaded once, when the section is built; the fields show that snapshot
            // until the section is rebuilt.
            var svc = new PayrollSettingsService(null);
            var p = svc.LoadParameters();
            body.Children.Add(FormKit.FormRow(
                FormKit.NumberField(UiStrings.hDS(), out var txtEmpRate),
                FormKit.NumberField(UiStrings.hDs(), out var txtEmprRate)));
            // Rates are shown multiplied by 100, so a stored 0.075 appears as 7.5 under the
            // UiStrings.Ku() format; invariant culture keeps the decimal separator the same
            // whatever the user's locale.
            txtEmpRate.Text = (p.EmployeeContributionRate * 100m).ToString(UiStrings.Ku(), System.Globalization.CultureInfo.InvariantCulture);
            txtEmprRate.Text = (p.EmployerContributionRate * 100m).ToString(UiStrings.Ku(), System.Globalization.CultureInfo.InvariantCulture);
            body.Children.Add(ControlFactory.CreateSettingRowWithToggle(UiStrings.hDT(), UiStrings.hDt(), p.SocialSecurityOnBasicOnly, null, out var tglBasicOnly, AppearanceLayout.Company, _canEditPolicies));
            var ceilAndExempt = FormKit.FormRow(
                FormKit.NumberField(UiStrings.hDU(), out var txtCeiling),
                FormKit.NumberField(UiStrings.hDu(), out var txtExemption));
            ceilAndExempt.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(ceilAndExempt);
            // Ceiling and exemption are shown as stored, without the ×100 scaling used for the
            // rates.
            txtCeiling.Text = p.SocialSecurityWageCeiling.ToString(UiStrings.Ku(), System.Globalization.CultureInfo.InvariantCulture);
            txtExemption.Text = p.MonthlyTaxExemption.ToString(UiStrings.Ku(), System.Globalization.CultureInfo.InvariantCulture);
            // The lambda reads the toggle when the bar's action runs, not at build time; "== true"
            // turns an indeterminate (null) IsChecked into false. Only the toggle state is passed
            // to the save handler.
            body.Children.Add(ControlFactory.CreateStickyActionBar(UiStrings.hDV(), UiStrings.hDv(), () => SavePayrollPolicyFlag(tglBasicOnly.IsChecked == true), null, null, _canEditPolicies));
            root.Children.Add(ControlFactory.CreateResettableCard(UiStrings.anC(), UiStrings.hDW(), UiStrings.hDw(), body, null, true));
            return root;
        }

        /// <summary>
        /// Stores the basic-only flag as UiStrings.Ro() for true or UiStrings.RP() for false, with
        /// a change note that also depends on the value.
        /// </summary>
        private void SavePayrollPolicyFlag(bool value)
        {
            try
            {
                // This edit-rights guard recurs in every save handler and returns before any
                // storage call, so a user without rights changes nothing.
                if (!_canEditPolicies) { MessageBox.Show(UiStrings.hDX(), UiStrings.GW(), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                MelroliaSettingsService.Set(UiStrings.te(), value ? UiStrings.Ro() : UiStrings.RP(), _userId, value ? UiStrings.hDY() : UiStrings.hDx());
            }
            catch (Exception ex)
            {
                // Any failure from the settings write is logged and shown rather than propagated
                // to the WPF event that triggered the save.
                LogAndShowError(ex, MelroliaErrorCategory.Ui, UiStrings.hDy(), UiStrings.hDZ(), UiStrings.hDz());
            }
        }
        /// <summary>
        /// Lays out the stock-level card: seven integer fields, three toggles, a phone field and a
        /// sticky save bar; nothing is written until the bar's action runs SaveStockLevelSettings.
        /// </summary>
        private FrameworkElement BuildStockLevelsSection()
        {
            var root = new StackPanel();
            root.Children.Add(FormKit.SectionTitle(UiStrings.aGJ()));
            var body = new StackPanel();
            var cons = FormKit.NumberField(UiStrings.hdA(), out var txtConsumption);
            // Each integer field is filled from GetInt with a literal default (90 here, then 15,
            // 60, 45, 10, 20, 30) passed as the second argument.
            txtConsumption.Text = MelroliaSettingsService.GetInt(UiStrings.hda(), 90).ToString();
            body.Children.Add(cons);
            body.Children.Add(CreateHintText(UiStrings.hdB()));
            var safety = FormKit.NumberField(UiStrings.hdb(), out var txtSafety);
            safety.Margin = new Thickness(0, 12, 0, 0);
            txtSafety.Text = MelroliaSettingsService.GetInt(UiStrings.hdC(), 15).ToString();
            body.Children.Add(safety);
            var coverage = FormKit.NumberField(UiStrings.hdc(), out var txtCoverage);
            coverage.Margin = new Thickness(0, 12, 0, 0);
            txtCoverage.Text = MelroliaSettingsService.GetInt(UiStrings.hdD(), 60).ToString();
            body.Children.Add(coverage);
            body.Children.Add(CreateHintText(UiStrings.hdd()));
            var sea = FormKit.NumberField(UiStrings.hdE(), out var txtSea);
            sea.Margin = new Thickness(0, 12, 0, 0);
            txtSea.Text = MelroliaSettingsService.GetInt(UiStrings.hde(), 45).ToString();
            body.Children.Add(sea);
            var air = FormKit.NumberField(UiStrings.hdF(), out var txtAir);
            air.Margin = new Thickness(0, 12, 0, 0);
            txtAir.Text = MelroliaSettingsService.GetInt(UiStrings.hdf(), 10).ToString();
            body.Children.Add(air);
            var land = FormKit.NumberField(UiStrings.hdG(), out var txtLand);
            land.Margin = new Thickness(0, 12, 0, 0);
            txtLand.Text = MelroliaSettingsService.GetInt(UiStrings.hdg(), 20).ToString();
            body.Children.Add(land);
            var reserve = FormKit.NumberField(UiStrings.hdH(), out var txtReserve);
            reserve.Margin = new Thickness(0, 12, 0, 0);
            txtReserve.Text = MelroliaSettingsService.GetInt(UiStrings.hdh(), 30).ToString();
            body.Children.Add(reserve);
            // The three toggles read their starting state with GetBool; the first two pass true as
            // the default and the third passes false.
            body.Children.Add(ControlFactory.CreateSettingRowWithToggle(UiStrings.hdI(), null, MelroliaSettingsService.GetBool(UiStrings.hdi(), true), null, out var chkDeduct, AppearanceLayout.Company, _canEditPolicies));
            body.Children.Add(ControlFactory.CreateSettingRowWithToggle(UiStrings.hdJ(), null, MelroliaSettingsService.GetBool(UiStrings.hdj(), true), null, out var chkInApp, AppearanceLayout.Company, _canEditPolicies));
            body.Children.Add(ControlFactory.CreateSettingRowWithToggle(UiStrings.hdK(), null, MelroliaSettingsService.GetBool(UiStrings.hdk(), false), null, out var chkWhats, AppearanceLayout.Company, _canEditPolicies, false));
            var phone = FormKit.Field(UiStrings.hdL(), out var txtPhone);
            phone.Margin = new Thickness(0, 10, 0, 0);
            txtPhone.Text = MelroliaSettingsService.GetString(UiStrings.hdl(), string.Empty);
            body.Children.Add(phone);
            // The closure captures the text boxes and toggles themselves, so raw text is read at
            // click time and all parsing is left to SaveStockLevelSettings.
            body.Children.Add(ControlFactory.CreateStickyActionBar(UiStrings.hdM(), UiStrings.hdm(), () => SaveStockLevelSettings(txtConsumption.Text, txtSafety.Text, txtCoverage.Text, txtSea.Text, txtAir.Text, txtLand.Text, txtReserve.Text, chkDeduct.IsChecked == true, chkInApp.IsChecked == true, chkWhats.IsChecked == true, txtPhone.Text), null, null, _canEditPolicies));
            root.Children.Add(FormKit.Card(new Thickness(14), 12, body));
            return root;
        }

        /// <summary>
        /// Validates all seven numeric inputs, then writes eleven settings, shows a confirmation
        /// and calls MarkSaveSucceeded.
        /// </summary>
        private void SaveStockLevelSettings(string consumption, string safety, string coverage, string sea, string air, string land, string reserve, bool deduct, bool inApp, bool whats, string phone)
        {
            try
            {
                if (!_canEditPolicies) { MessageBox.Show(UiStrings.hDX(), UiStrings.GW(), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // All parsing happens before the first Set, so one bad field throws
                // SettingsValidationException and none of the settings is written. Consumption and
                // coverage must be above zero and the other five may be zero; for example, safety
                // "0" passes but consumption "0" is refused.
                var c = ParsePositiveInt(consumption, UiStrings.hdN()); var s = ParseNonNegativeInt(safety, UiStrings.hdn()); var cv = ParsePositiveInt(coverage, UiStrings.hdO()); var se = ParseNonNegativeInt(sea, UiStrings.hdo()); var ai = ParseNonNegativeInt(air, UiStrings.hdP()); var l = ParseNonNegativeInt(land, UiStrings.hdp()); var r = ParseNonNegativeInt(reserve, UiStrings.hdQ());
                MelroliaSettingsService.Set(UiStrings.hda(), c.ToString(), _userId, UiStrings.hdN());
                MelroliaSettingsService.Set(UiStrings.hdC(), s.ToString(), _userId, UiStrings.hdb());
                MelroliaSettingsService.Set(UiStrings.hdD(), cv.ToString(), _userId, UiStrings.hdq());
                MelroliaSettingsService.Set(UiStrings.hde(), se.ToString(), _userId, UiStrings.hdo());
                MelroliaSettingsService.Set(UiStrings.hdf(), ai.ToString(), _userId, UiStrings.hdP());
                MelroliaSettingsService.Set(UiStrings.hdg(), l.ToString(), _userId, UiStrings.hdp());
                MelroliaSettingsService.Set(UiStrings.hdh(), r.ToString(), _userId, UiStrings.hdQ());
                // The three flags use the same true/false encoding as the payroll flag:
                // UiStrings.Ro() or UiStrings.RP().
                MelroliaSettingsService.Set(UiStrings.hdi(), deduct ? UiStrings.Ro() : UiStrings.RP(), _userId, UiStrings.hdR());
                MelroliaSettingsService.Set(UiStrings.hdj(), inApp ? UiStrings.Ro() : UiStrings.RP(), _userId, UiStrings.hdr());
                MelroliaSettingsService.Set(UiStrings.hdk(), whats ? UiStrings.Ro() : UiStrings.RP(), _userId, UiStrings.hdS());
                // A null phone becomes an empty string before trimming, so the stored value is
                // never null.
                MelroliaSettingsService.Set(UiStrings.hdl(), (phone ?? string.Empty).Trim(), _userId, UiStrings.hdL());
                MessageBox.Show(UiStrings.hds(), UiStrings.aTS(), MessageBoxButton.OK, MessageBoxImage.Information);
                // Called only after every write and the confirmation box have run without an
                // exception.
                MarkSaveSucceeded();
            }
            catch (SettingsValidationException ex) { MessageBox.Show(ex.Message, UiStrings.hdT(), MessageBoxButton.OK, MessageBoxImage.Warning); }
            catch (Exception ex) { LogAndShowError(ex, MelroliaErrorCategory.Ui, UiStrings.hdt(), UiStrings.hdU(), UiStrings.aTS()); }
        }

        /// <summary>
        /// Returns the trimmed text as an int only when it parses and is above zero. Null is
        /// treated as empty, which fails to parse. For example, " 12 " gives 12, while "0", "-3",
        /// "abc" or a value beyond int range all throw SettingsValidationException, whose message
        /// is the label followed by UiStrings.hdu().
        /// </summary>
        private static int ParsePositiveInt(string value, string label)
        {
            if (!int.TryParse((value ?? string.Empty).Trim(), out var n) || n <= 0)
                throw new SettingsValidationException(label + UiStrings.hdu());
            return n;
        }

        /// <summary>
        /// Same as ParsePositiveInt except that zero is accepted; only negatives and unparseable
        /// text are refused, with the UiStrings.hdV() suffix.
        /// </summary>
        private static int ParseNonNegativeInt(string value, string label)
        {
            if (!int.TryParse((value ?? string.Empty).Trim(), out var n) || n < 0)
                throw new SettingsValidationException(label + UiStrings.hdV());
            return n;
        }

        /// <summary>
        /// Lays out one free-text field for the receivables scope and a save button. The default
        /// scope and the always-excluded list are built from the Receivables chart definitions and
        /// appear only in the label and hint text.
        /// </summary>
        private FrameworkElement BuildReceivablesSection()
        {
            var root = new StackPanel();
            root.Children.Add(FormKit.SectionTitle(UiStrings.hdv()));
            var body = new StackPanel();
            var defaultScope = RalveDor.AppClasses.Accounts.Chart.UasProvisionFamilies.Receivables.DefaultScope.Join(UiStrings.ld());
            var defaultExcluded = RalveDor.AppClasses.Accounts.Chart.UasProvisionFamilies.Receivables.AlwaysExcluded.Join(UiStrings.Lh());
            var field = FormKit.Field(UiStrings.hdW() + defaultScope + UiStrings.EU(), out var txt);
            // With no stored value the field starts empty; the defaults appear only in the label
            // and hint.
            txt.Text = MelroliaSettingsService.GetString(UiStrings.CmY(), string.Empty);
            body.Children.Add(field);
            body.Children.Add(CreateHintText(UiStrings.hdw() + defaultScope + UiStrings.hdX() + defaultExcluded + UiStrings.hdx()));
            var btn = FormKit.ActionButton(UiStrings.hdY(), FormKit.PrimaryBrush(), Brushes.White, 150);
            btn.Margin = new Thickness(0, 10, 0, 0);
            btn.HorizontalAlignment = HorizontalAlignment.Left;
            // The trimmed text is saved as entered, with no format check, so an empty field stores
            // an empty string; the section title string is used as the change note.
            btn.Click += (s, e) => SaveSettingValue(UiStrings.CmY(), (txt.Text ?? string.Empty).Trim(), UiStrings.hdv());
            body.Children.Add(btn);
            root.Children.Add(FormKit.Card(new Thickness(14), 12, body));
            return root;
        }

        /// <summary>
        /// Lays out the leave card. The carry-over toggle saves on each change, while the
        /// maximum-days field is saved only by its button.
        /// </summary>
        private FrameworkElement BuildLeaveSection()
        {
            var root = new StackPanel();
            root.Children.Add(FormKit.SectionTitle(UiStrings.hdy()));
            var body = new StackPanel();
            // The toggle callback saves at once through SaveLeaveCarryOverFlag; the toggle itself
            // is discarded because nothing reads it later.
            body.Children.Add(ControlFactory.CreateSettingRowWithToggle(UiStrings.hdZ(), UiStrings.hdz(), MelroliaSettingsService.GetBool(UiStrings.BxV(), false), value => SaveLeaveCarryOverFlag(value), out _, AppearanceLayout.Company, _canEditPolicies));
            var maxRow = FormKit.NumberField(UiStrings.hEA(), out var txtMaxDays);
            maxRow.Margin = new Thickness(0, 14, 0, 0);
            // 0 is passed as the default and shown when nothing is stored.
            txtMaxDays.Text = MelroliaSettingsService.GetInt(UiStrings.Bxv(), 0).ToString();
            body.Children.Add(maxRow);
            var btn = FormKit.ActionButton(UiStrings.hEa(), FormKit.PrimaryBrush(), Brushes.White, 150);
            btn.Margin = new Thickness(0, 8, 0, 0);
            btn.HorizontalAlignment = HorizontalAlignment.Left;
            btn.Click += (s, e) => SaveLeaveMaxDays(txtMaxDays.Text);
            body.Children.Add(btn);
            body.Children.Add(CreateHintText(UiStrings.hEB()));
            root.Children.Add(FormKit.Card(new Thickness(14), 12, body));
            return root;
        }

        /// <summary>
        /// Writes the carry-over flag with the Ro/RP encoding and a note chosen by the value.
        /// </summary>
        private void SaveLeaveCarryOverFlag(bool value)
        {
            try
            {
                if (!_canEditPolicies) { MessageBox.Show(UiStrings.hDX(), UiStrings.GW(), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                MelroliaSettingsService.Set(UiStrings.BxV(), value ? UiStrings.Ro() : UiStrings.RP(), _userId,
                    value ? UiStrings.hEC() : UiStrings.hEb());
            }
            catch (Exception ex) { LogAndShowError(ex, MelroliaErrorCategory.Ui, UiStrings.hEc(), UiStrings.hED(), UiStrings.DAe()); }
        }

        /// <summary>
        /// Parses and stores the maximum carry-over days, then confirms and calls
        /// MarkSaveSucceeded.
        /// </summary>
        private void SaveLeaveMaxDays(string text)
        {
            try
            {
                if (!_canEditPolicies) { MessageBox.Show(UiStrings.hDX(), UiStrings.GW(), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // Non-numeric or negative input shows a warning and stores nothing; 0 is accepted.
                if (!int.TryParse((text ?? string.Empty).Trim(), out var days) || days < 0)
                {
                    MessageBox.Show(UiStrings.hEd(), UiStrings.hEE(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The note for 0 is the fixed UiStrings.hEF() text; any other count is formatted
                // into UiStrings.hEe(), so 5 gives string.Format(hEe, 5).
                MelroliaSettingsService.Set(UiStrings.Bxv(), days.ToString(), _userId,
                    days == 0 ? UiStrings.hEF() : string.Format(UiStrings.hEe(), days));
                MessageBox.Show(UiStrings.hEf(), UiStrings.DAe(), MessageBoxButton.OK, MessageBoxImage.Information);
                MarkSaveSucceeded();
            }
            catch (Exception ex) { LogAndShowError(ex, MelroliaErrorCategory.Ui, UiStrings.hEG(), UiStrings.hEg(), UiStrings.DAe()); }
        }

        /// <summary>
        /// Lays out the regional card: a three-state module combo, a toggle that saves on change,
        /// and a print combo that saves on each selection change.
        /// </summary>
        private FrameworkElement BuildRegionalSection()
        {
            var root = new StackPanel();
            root.Children.Add(FormKit.SectionTitle(UiStrings.hEH()));
            var body = new StackPanel();
            body.Children.Add(FormKit.ComboField(UiStrings.hEh(), out var cboState));
            // The empty id means no explicit state; Ro and RP are the two explicit states, so
            // three values are stored in all.
            var states = new List<ComboItem>
            {
                new ComboItem { Id = UiStrings.EmptyValueText(), Name = UiStrings.hEI() },
                new ComboItem { Id = UiStrings.Ro(), Name = UiStrings.hEi() },
                new ComboItem { Id = UiStrings.RP(), Name = UiStrings.hEJ() },
            };
            cboState.ItemsSource = states;
            // Null from GetString and surrounding spaces are both normalized before comparing.
            var stateValue = (MelroliaSettingsService.GetString(UiStrings.hEj(), string.Empty) ?? string.Empty).Trim();
            // Any stored value other than Ro or RP, including one that is not recognized, selects
            // the empty-id item.
            cboState.SelectedValue = stateValue == UiStrings.Ro() || stateValue == UiStrings.RP() ? stateValue : string.Empty;
            // The middle part of the hint is chosen by the gate's current IsEnabled result, read
            // once when the section is built.
            body.Children.Add(CreateHintText(UiStrings.hEK()
                               + (RalveDor.AppClasses.Items.Measure.MeasureModuleGate.IsEnabled()
                                   ? UiStrings.hEL()
                                   : UiStrings.hEk())
                               + UiStrings.hEl()));
            // The handler is attached only after SelectedValue has been set, so loading the stored
            // value does not trigger a save.
            cboState.SelectionChanged += (s, ev) => ApplyBusinessTypeSelection(cboState.SelectedValue as string);
            body.Children.Add(ControlFactory.CreateSettingRowWithToggle(UiStrings.hEM(), UiStrings.hEm(),
                MelroliaSettingsService.GetBool(UiStrings.hEN(), true), value => SaveSettingValue(UiStrings.hEN(), value ? UiStrings.Ro() : UiStrings.RP(), UiStrings.hEM()), out _, AppearanceLayout.Company, _canEditPolicies));
            var printField = FormKit.ComboField(UiStrings.hEn(), out var cboPrint);
            printField.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(printField);
            cboPrint.ItemsSource = new List<ComboItem>
            {
                new ComboItem { Id = UiStrings.dOw(), Name = UiStrings.hEO() },
                new ComboItem { Id = UiStrings.GJw(), Name = UiStrings.hEo() },
            };
            // The ?? covers a null result from GetString, so Trim below cannot run on null.
            var printValue = MelroliaSettingsService.GetString(UiStrings.hEP(), UiStrings.dOw()) ?? UiStrings.dOw();
            // Matching is case-insensitive and anything other than UiStrings.GJw() falls back to
            // UiStrings.dOw().
            cboPrint.SelectedValue = string.Equals(printValue.Trim(), UiStrings.GJw(), StringComparison.OrdinalIgnoreCase)
                ? UiStrings.GJw()
                : UiStrings.dOw();
            // This handler is also attached after the initial selection; a null SelectedValue is
            // saved as UiStrings.dOw().
            cboPrint.SelectionChanged += (s, ev) => SaveSettingValue(UiStrings.hEP(), cboPrint.SelectedValue as string ?? UiStrings.dOw(), UiStrings.hEn());
            body.Children.Add(CreateHintText(UiStrings.hEp()));
            var engineBorder = FormKit.Card(new Thickness(14), 12, body);
            engineBorder.Margin = new Thickness(0, 0, 0, 14);
            root.Children.Add(engineBorder);
            return root;
        }

        /// <summary>
        /// Applies a new module state from the regional combo. It returns early when the value is
        /// unchanged, refuses some disabling changes, and otherwise writes, invalidates the gate
        /// cache and clears the cached section.
        /// </summary>
        private void ApplyBusinessTypeSelection(string id)
        {
            try
            {
                // On denied rights ClearCachedSection is called before returning, unlike the
                // unchanged-value return below.
                if (!_canEditPolicies) { MessageBox.Show(UiStrings.hDX(), UiStrings.GW(), MessageBoxButton.OK, MessageBoxImage.Warning); ClearCachedSection(); return; }
                // Ordinal comparison with null mapped to empty, so choosing the item that is
                // already stored causes no write and no note.
                if (string.Equals((MelroliaSettingsService.GetString(UiStrings.hEj(), string.Empty) ?? string.Empty).Trim(),
                        id ?? string.Empty, StringComparison.Ordinal))
                    return;
                // Refuse turning the module OFF, explicitly or through the default state.
                if (id == UiStrings.RP()
                    || (string.IsNullOrEmpty(id)
                        && !MelroliaBusinessTypeService.SelectedTypes.Any(RalveDor.AppClasses.Items.Measure.MeasureModuleGate.IsDefaultForBusinessType)))
                {
                    // A non-null refusal text blocks the change: it is shown as a warning and
                    // nothing is stored; null lets the write go ahead.
                    var refusal = RalveDor.AppClasses.Items.Measure.MeasureModuleGate.GetDisableRefusal();
                    if (refusal != null)
                    {
                        MessageBox.Show(refusal, UiStrings.hEQ(), MessageBoxButton.OK, MessageBoxImage.Warning);
                        ClearCachedSection();
                        return;
                    }
                }
                // The note is chosen in three ways: one text for Ro, one for RP, and a third for
                // the empty id.
                MelroliaSettingsService.Set(UiStrings.hEj(), id ?? string.Empty, _userId,
                    id == UiStrings.Ro() ? UiStrings.hEr() : id == UiStrings.RP() ? UiStrings.hER() : UiStrings.hEq());
                // Invalidation follows the write, so later gate checks are not answered from a
                // cache filled before the change.
                RalveDor.AppClasses.Items.Measure.MeasureModuleGate.InvalidateCache();
                ClearCachedSection();
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Ui, UiStrings.hES(), UiStrings.hEs(), UiStrings.hET());
            }
        }

        /// <summary>
        /// Generic single-setting writer used by the receivables button and the regional toggle and
        /// print combo; the note is also appended to the error text if the write fails.
        /// </summary>
        private void SaveSettingValue(string key, string value, string note)
        {
            try
            {
                if (!_canEditPolicies) { MessageBox.Show(UiStrings.hDX(), UiStrings.GW(), MessageBoxButton.OK, MessageBoxImage.Warning); ClearCachedSection(); return; }
                MelroliaSettingsService.Set(key, value, _userId, note);
            }
            catch (Exception ex) { LogAndShowError(ex, MelroliaErrorCategory.Ui, UiStrings.hEt(), UiStrings.hEU() + note, UiStrings.hET()); }
        }

        /// <summary>
        /// Lays out the contracts card, which works like the regional section: a three-state combo
        /// saved through ApplyContractsState, a toggle that saves on change, and an optional notice
        /// bar.
        /// </summary>
        private FrameworkElement BuildContractsSection()
        {
            var root = new StackPanel();
            root.Children.Add(FormKit.SectionTitle(UiStrings.hEu()));
            var body = new StackPanel();
            body.Children.Add(FormKit.ComboField(UiStrings.hEh(), out var cboState));
            cboState.ItemsSource = new List<ComboItem>
            {
                new ComboItem { Id = UiStrings.EmptyValueText(), Name = UiStrings.hEV() },
                new ComboItem { Id = UiStrings.Ro(), Name = UiStrings.hEv() },
                new ComboItem { Id = UiStrings.RP(), Name = UiStrings.hEW() },
            };
            // Same normalization as the regional combo: stored values other than Ro or RP select
            // the empty-id item.
            var stateValue = (MelroliaSettingsService.GetString(UiStrings.EVv(), string.Empty) ?? string.Empty).Trim();
            cboState.SelectedValue = stateValue == UiStrings.Ro() || stateValue == UiStrings.RP() ? stateValue : string.Empty;
            // Both gate results are read once at build time and only change the hint wording.
            var contractsVisible = RalveDor.AppForms.Contracts.ContractsModuleGate.IsProjectsAndContractsVisible();
            var contractsEnabled = RalveDor.AppForms.Contracts.ContractsModuleGate.IsEnabled();
            body.Children.Add(CreateHintText(UiStrings.hEw()
                + (contractsVisible ? UiStrings.hEx() : UiStrings.hEX()) + UiStrings.hEY()
                + (contractsEnabled ? UiStrings.hEZ() : UiStrings.hEy()) + UiStrings.hEz()));
            // Attached after SelectedValue is set, so the initial load does not write.
            cboState.SelectionChanged += (s, ev) => ApplyContractsState(cboState.SelectedValue as string);
            body.Children.Add(ControlFactory.CreateSettingRowWithToggle(UiStrings.heA(), UiStrings.hea(),
                MelroliaSettingsService.GetBool(UiStrings.heB(), true), value => SaveContractsSettingValue(UiStrings.heB(), value ? UiStrings.Ro() : UiStrings.RP(), UiStrings.heA()), out _, AppearanceLayout.Company, _canEditPolicies, false));
            var border = FormKit.Card(new Thickness(14), 12, body);
            border.Margin = new Thickness(0, 0, 0, 14);
            root.Children.Add(border);
            // The notice bar is added only when the screen under UiStrings.aFY() is available; its
            // action opens that same screen.
            if (IsScreenAvailable(UiStrings.aFY()))
                root.Children.Add(ControlFactory.CreateNoticeBar(UiStrings.heb(), UiStrings.heC(),
                    () => OpenScreenByKey(UiStrings.aFY())));
            return root;
        }

        /// <summary>
        /// Same flow as ApplyBusinessTypeSelection without the refusal check; after the write it
        /// also calls MelroliaNavCatalog.NotifyVisibilityChanged.
        /// </summary>
        private void ApplyContractsState(string id)
        {
            try
            {
                if (!_canEditPolicies) { MessageBox.Show(UiStrings.hDX(), UiStrings.GW(), MessageBoxButton.OK, MessageBoxImage.Warning); ClearCachedSection(); return; }
                // An unchanged selection returns before the write, the cache invalidation and the
                // navigation notice.
                if (string.Equals((MelroliaSettingsService.GetString(UiStrings.EVv(), string.Empty) ?? string.Empty).Trim(),
                        id ?? string.Empty, StringComparison.Ordinal))
                    return;
                MelroliaSettingsService.Set(UiStrings.EVv(), id ?? string.Empty, _userId,
                    id == UiStrings.Ro() ? UiStrings.hed() : id == UiStrings.RP() ? UiStrings.heD() : UiStrings.hec());
                // The cache is invalidated before navigation is notified, in that order.
                RalveDor.AppForms.Contracts.ContractsModuleGate.InvalidateCache();
                RalveDor.Models.MelroliaNavCatalog.NotifyVisibilityChanged();
                ClearCachedSection();
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Ui, UiStrings.heE(), UiStrings.hee(), UiStrings.anY());
            }
        }

        /// <summary>
        /// Same as SaveSettingValue but with contracts-specific error texts and title.
        /// </summary>
        private void SaveContractsSettingValue(string key, string value, string note)
        {
            try
            {
                if (!_canEditPolicies) { MessageBox.Show(UiStrings.hDX(), UiStrings.GW(), MessageBoxButton.OK, MessageBoxImage.Warning); ClearCachedSection(); return; }
                MelroliaSettingsService.Set(key, value, _userId, note);
            }
            catch (Exception ex) { LogAndShowError(ex, MelroliaErrorCategory.Ui, UiStrings.heF(), UiStrings.hef() + note, UiStrings.anY()); }
        }
   }
}
