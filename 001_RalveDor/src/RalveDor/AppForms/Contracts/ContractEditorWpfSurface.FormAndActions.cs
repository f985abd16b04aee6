/*
 * Drives the contract editor form: it enables or locks inputs by contract status and user rights,
 * builds and reads the template's custom fields, and turns the form into the contract document
 * before handing it to the contract service. Saving runs validation (ReadFormValues), then the
 * header copy (CopyFormToHeader), then SaveDraft, then a reload through LoadContract, which
 * re-parses the custom-field schema and repopulates the form. Every later lifecycle action goes
 * through ExecuteAction. Most of them go through RunContractOperation, which runs one service
 * call, reloads the contract from the service, resets the change tracker and raises Saved. The
 * shared state is _doc, _customSpecs, _customInputs and _tracker, and _doc is replaced whenever a
 * reload succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Contracts
{
    public partial class ContractEditorWpfSurface : Grid
    {
        #region إجراءات الحالة والسجلات الفرعية

        /// <summary>
        /// Applies two levels of locking. Commercial terms need both an editable status and write
        /// rights, while contact, site, handover and note fields need only write rights, so they
        /// stay open after the status freezes the terms.
        /// </summary>
        private void UpdateFieldStates()
        {
            bool editable = ContractStatusRules.IsEditable(_doc.Header.Status);
            // Write rights depend on status: while editable, either CanAdd or CanEdit is enough,
            // and once frozen only CanEdit counts. Example: a frozen contract with CanAdd true and
            // CanEdit false gives canWrite false, so every input below is disabled.
            bool canWrite = Permissions != null && (editable ? Permissions.CanAdd || Permissions.CanEdit : Permissions.CanEdit);
            // Each field in this group is open only when the status is editable and the user can
            // write.
            SetControlEnabled(_txtTitle, editable & canWrite);
            SetControlEnabled(_lkpParty, editable & canWrite);
            SetControlEnabled(_cboDirection, editable & canWrite);
            SetControlEnabled(_cboActivity, editable & canWrite);
            SetControlEnabled(_cboRecognition, editable & canWrite);
            SetControlEnabled(_cboPricing, editable & canWrite);
            SetControlEnabled(_cboProject, editable & canWrite);
            // The project controls get both flags separately rather than the combined value, so
            // their own method decides how status and rights mix.
            UpdateProjectControls(editable, canWrite);
            SetControlEnabled(_dtContract, editable & canWrite);
            SetControlEnabled(_dtSigned, editable & canWrite);
            SetControlEnabled(_dtStart, editable & canWrite);
            SetControlEnabled(_dtEnd, editable & canWrite);
            SetControlEnabled(_cboCurrency, editable & canWrite);
            SetControlEnabled(_txtRate, editable & canWrite);
            SetControlEnabled(_chkIncludesTax, editable & canWrite);
            SetControlEnabled(_txtAdvance, editable & canWrite);
            SetControlEnabled(_txtAdvanceRecovery, editable & canWrite);
            SetControlEnabled(_txtRetention, editable & canWrite);
            SetControlEnabled(_cboRetentionRelease, editable & canWrite);
            SetControlEnabled(_txtPenaltyDay, editable & canWrite);
            SetControlEnabled(_txtPenaltyCap, editable & canWrite);
            SetControlEnabled(_txtMaintProvision, editable & canWrite);
            SetControlEnabled(_txtWarrantyMonths, editable & canWrite);
            SetControlEnabled(_cboWarrantyStart, editable & canWrite);
            SetControlEnabled(_pnlCustom, editable & canWrite);

            // These fields skip the status check, so a user with CanEdit can still maintain
            // contacts, site details, handover dates and notes on a frozen contract.
            SetControlEnabled(_txtExternalRef, canWrite);
            SetControlEnabled(_txtPartyRep, canWrite);
            SetControlEnabled(_txtPartyTitle, canWrite);
            SetControlEnabled(_txtPartyPhone, canWrite);
            SetControlEnabled(_txtPartyAddress, canWrite);
            SetControlEnabled(_txtPartyEmail, canWrite);
            SetControlEnabled(_txtOurRep, canWrite);
            SetControlEnabled(_txtOurTitle, canWrite);
            SetControlEnabled(_txtSite, canWrite);
            SetControlEnabled(_txtSiteAddress, canWrite);
            SetControlEnabled(_dtHandover, canWrite);
            SetControlEnabled(_dtFinalAcceptance, canWrite);
            SetControlEnabled(_txtNotes, canWrite);
            // Line and milestone grids follow the same combined rule as the commercial terms.
            SetLinesEditable(editable & canWrite);
            SetMilestonesEditable(editable & canWrite);
            // The hint under the value switches to the frozen-value text once the status is no
            // longer editable.
            _lblValueHint.Text = editable ? Localization2.UiStrings.Evt() : ContractUxText.ValueFrozenHint();
        }

        private static void SetControlEnabled(UIElement element, bool editable)
        {
            // Null controls are skipped, so this can run before every input has been created.
            if (element == null) return;
            element.IsEnabled = editable;
        }

        private void UpdateValueFieldState()
        {
            // Pricing index 1 is treated as unit pricing, where the contract value comes from the
            // lines rather than from typing.
            bool unitPricing = _cboPricing.SelectedIndex == 1;
            // Unlike UpdateFieldStates, this guards against a missing document or header, because
            // the pricing combo can change while no contract is loaded.
            bool editable = _doc != null && _doc.Header != null
                            && ContractStatusRules.IsEditable(_doc.Header.Status);
            // & binds tighter than &&, so this reads (!unitPricing & editable) && rights.
            SetControlEnabled(_txtValue, !unitPricing & editable && Permissions != null && (Permissions.CanAdd || Permissions.CanEdit));
            // Under unit pricing the locked value box is refilled from the current lines each time
            // this runs.
            if (unitPricing) RefreshValueFromLines();
        }
        #endregion

        /// <summary>
        /// Rebuilds the custom-field panel from _customSpecs and _doc.CustomFieldValues. Clearing
        /// both the panel and _customInputs first means that ReadCustomFieldValues later sees only
        /// the controls of the current schema.
        /// </summary>
        private void RebuildCustomFields()
        {
            _pnlCustom.Children.Clear();
            _customInputs.Clear();
            // The section title is always added, so an empty schema still shows a heading followed
            // by the helper text.
            _pnlCustom.Children.Add(FormKit.SectionTitle(ContractUxText.CustomFieldsTitle()));

            if (_customSpecs == null || _customSpecs.Count == 0)
            {
                _pnlCustom.Children.Add(FormKit.HelperText(ContractUxText.CustomFieldsEmpty()));
                return;
            }

            // القيم المخزنة بمفتاح ثابت، والعناوين لا تلمس القيم حتى عند تغييرها.
            Dictionary<string, string> storedValues = _doc.CustomFieldValues
                ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Controls are collected here and flushed in rows of three. Example: seven specs give
            // rows of 3, 3 and 1, and the last row comes from the flush after the loop.
            var bucket = new List<FrameworkElement>();
            for (int i = 0; i < _customSpecs.Count; i++)
            {
                ContractCustomFieldSpec spec = _customSpecs[i];
                string currentValue;
                // A spec with no stored value starts blank, so a new field added to a template
                // shows empty on older contracts.
                if (!storedValues.TryGetValue(spec.Key, out currentValue)) currentValue = string.Empty;
                string label = BuildCustomFieldLabel(spec, i);
                string normalizedType = ContractCustomFieldSpec.NormalizeType(spec.Type);

                FrameworkElement field;
                // A list type with no options does not enter this branch and ends up as a plain
                // text field in the final else.
                if (normalizedType == ContractCustomFieldSpec.TypeList && spec.Options != null
                    && spec.Options.Count > 0)
                {
                    ComboBox combo;
                    field = FormKit.ComboField(label, out combo);
                    // The leading blank entry gives the user a way to pick no value. A stored
                    // value that matches no option leaves SelectedIndex negative, and the next
                    // line then selects that blank entry.
                    combo.Items.Add(string.Empty);
                    foreach (string option in spec.Options) combo.Items.Add(option);
                    combo.SelectedItem = currentValue;
                    if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
                    _customInputs[spec.Key] = combo;
                }
                else if (normalizedType == ContractCustomFieldSpec.TypeNumber
                         || normalizedType == ContractCustomFieldSpec.TypeMoney)
                {
                    TextBox number;
                    field = FormKit.NumberField(label, out number);
                    number.Text = currentValue;
                    _customInputs[spec.Key] = number;
                }
                else if (normalizedType == ContractCustomFieldSpec.TypeDate)
                {
                    DateTime parsed;
                    // A date picker is used only when the stored text is empty or parses as a
                    // date. Any other text goes to the text-box branch below.
                    if (string.IsNullOrWhiteSpace(currentValue) || MelroliaFormats.TryParseDate(currentValue, out parsed))
                    {
                        DatePicker picker;
                        field = FormKit.DateField(label, out picker);
                        picker.SelectedDate = MelroliaFormats.ParseDate(currentValue);
                        _customInputs[spec.Key] = picker;
                    }
                    else
                    {
                        // قيمة قديمة لا يمكن قبولها كتاريخ صريح: تُعرض كنص حتى تُصلح
                        // يدوياً بدل أن يصمت حقل التاريخ ويُخزن قيمة خاطئة.
                        TextBox unreadable;
                        field = FormKit.Field(label, out unreadable);
                        unreadable.Text = currentValue;
                        _customInputs[spec.Key] = unreadable;
                    }
                }
                else
                {
                    TextBox text;
                    field = FormKit.Field(label, out text);
                    text.Text = currentValue;
                    _customInputs[spec.Key] = text;
                }

                // Required specs are only marked visually here, and no check for them takes place
                // in this method.
                if (spec.Required) FormKit.MarkRequired(field);
                bucket.Add(field);
                if (bucket.Count == 3)
                {
                    // Each row is built from a copy of the bucket, so clearing the bucket
                    // afterwards does not empty a row already added.
                    _pnlCustom.Children.Add(FormKit.FormRow(bucket.ToArray()));
                    bucket.Clear();
                }
            }
            if (bucket.Count > 0) _pnlCustom.Children.Add(FormKit.FormRow(bucket.ToArray()));
        }

        /// <summary>
        /// Reads the custom controls back into a case-insensitive map keyed by spec key. Text is
        /// trimmed, the blank combo entry gives an empty string, and an empty date picker also
        /// gives an empty string, so each control always produces a key.
        /// </summary>
        private Dictionary<string, string> ReadCustomFieldValues()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, FrameworkElement> pair in _customInputs)
            {
                if (pair.Value is TextBox)
                {
                    result[pair.Key] = (((TextBox)pair.Value).Text ?? string.Empty).Trim();
                }
                else if (pair.Value is ComboBox)
                {
                    // Convert.ToString turns the selected item into text, and the null-coalescing
                    // fallback keeps the result an empty string when nothing is selected.
                    result[pair.Key] = Convert.ToString(((ComboBox)pair.Value).SelectedItem ?? string.Empty);
                }
                else if (pair.Value is DatePicker)
                {
                    DatePicker picker = (DatePicker)pair.Value;
                    result[pair.Key] = picker.SelectedDate.HasValue
                        ? MelroliaFormats.FormatDate(picker.SelectedDate.Value) : string.Empty;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the label from the spec, or, for a null spec, a fallback label that numbers from
        /// one. Example: position 0 gives a label ending in 1.
        /// </summary>
        private static string BuildCustomFieldLabel(ContractCustomFieldSpec spec, int position)
        {
            if (spec != null) return spec.DisplayLabel(position);
            return "حقل إضافي " + (position + 1).ToString(CultureInfo.InvariantCulture);
        }
        #region طبقة العرض والبيانات

        // The values read from the form in one pass, written from ReadFormValues and CopyFormToHeader.
        private sealed class FormValues
        {
            /// <summary>
            /// Required numbers hold 0 until they are read, and a null in any nullable field means
            /// the user left that box blank.
            /// </summary>
            public decimal ExchangeRate, OriginalValue;
            public decimal? Advance, AdvanceRecovery, Retention, PenaltyPerDay, PenaltyCap, MaintProvision, WarrantyMonths;
        }

        /// <summary>
        /// Reads and range-checks every numeric header input in a fixed order and stops at the
        /// first failure, which has already been reported through ReportValidationError.
        /// </summary>
        private bool ReadFormValues(out FormValues reads)
        {
            // The out value is assigned first because the early returns below must still leave it
            // set. On failure it holds only the values read so far.
            reads = new FormValues();

            decimal rate;
            string message;
            // The exchange rate must lie between zero and decimal.MaxValue, and the trailing flags
            // differ from those used for the contract value.
            if (!FormKit.TryReadDecimalField(_txtRate, ContractUxText.ExchangeRateField(),
                out rate, out message, decimal.Zero, decimal.MaxValue, false, true, false))
            {
                return ReportValidationError(message);
            }
            reads.ExchangeRate = rate;

            // The contract value accepts any decimal from decimal.MinValue up, and the local rate
            // variable is reused to receive it.
            if (!FormKit.TryReadDecimalField(_txtValue, ContractUxText.ValueConsideration(),
                out rate, out message, decimal.MinValue, decimal.MaxValue, true, false, false))
            {
                return ReportValidationError(message);
            }
            reads.OriginalValue = rate;

            // All percentage fields are capped at 100, except penalty per day and warranty months,
            // which have no upper cap beyond decimal.MaxValue.
            if (!ReadOptionalPercent(_txtAdvance, ContractUxText.AdvanceField(), decimal.Zero, 100m, false, out reads.Advance)) return false;
            if (!ReadOptionalPercent(_txtAdvanceRecovery, ContractUxText.AdvanceRecoveryField(), decimal.Zero, 100m, false, out reads.AdvanceRecovery)) return false;
            if (!ReadOptionalPercent(_txtRetention, ContractUxText.RetentionField(), decimal.Zero, 100m, false, out reads.Retention)) return false;
            if (!ReadOptionalPercent(_txtPenaltyDay, ContractUxText.PenaltyPerDayField(), decimal.Zero, decimal.MaxValue, false, out reads.PenaltyPerDay)) return false;
            if (!ReadOptionalPercent(_txtPenaltyCap, ContractUxText.PenaltyCapField(), decimal.Zero, 100m, false, out reads.PenaltyCap)) return false;
            if (!ReadOptionalPercent(_txtMaintProvision, ContractUxText.MaintenanceProvisionField(), decimal.Zero, 100m, false, out reads.MaintProvision)) return false;
            // Only warranty months asks for a whole number, so the int cast in CopyFormToHeader
            // drops no fraction.
            if (!ReadOptionalPercent(_txtWarrantyMonths, ContractUxText.WarrantyMonthsField(), decimal.Zero, decimal.MaxValue, true, out reads.WarrantyMonths)) return false;
            return true;
        }

        /// <summary>
        /// A blank box is valid and returns null after clearing any earlier error mark on it.
        /// Otherwise the text must parse inside the given range, and on failure value stays null
        /// and false is returned.
        /// </summary>
        private bool ReadOptionalPercent(TextBox input, string label, decimal minimum,
            decimal maximum, bool wholeOnly, out decimal? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(input.Text))
            {
                FormKit.ClearFieldError(input);
                return true;
            }
            decimal amount;
            string message;
            if (!FormKit.TryReadDecimalField(input, label, out amount, out message, minimum,
                maximum, false, false, wholeOnly))
            {
                return ReportValidationError(message);
            }
            value = amount;
            return true;
        }

        /// <summary>
        /// Always returns false, so callers can write return ReportValidationError(message). It
        /// also switches the tabs to the first page so the user lands where these fields are shown.
        /// </summary>
        private bool ReportValidationError(string message)
        {
            _toast.Show(message, false);
            if (_tabs != null && _tabs.SelectedIndex != 0) _tabs.SelectedIndex = 0;
            return false;
        }

        /// <summary>
        /// Validation runs before any assignment, so a rejected form leaves _doc.Header exactly as
        /// it was. Only after every field passes are the header, custom values, lines and
        /// milestones replaced.
        /// </summary>
        private bool CopyFormToHeader()
        {
            FormValues reads;
            if (!ReadFormValues(out reads)) return false;

            ContractHeader header = _doc.Header;
            header.Title = (_txtTitle.Text ?? string.Empty).Trim();
            // NormalizeOptionalText stores an empty or whitespace-only box as null rather than as
            // an empty string.
            header.ExternalRef = NormalizeOptionalText(_txtExternalRef.Text);
            header.PartyAccountID = _lkpParty.SelectedAccountId;
            header.PartyRepresentative = NormalizeOptionalText(_txtPartyRep.Text);
            header.PartyTitle = NormalizeOptionalText(_txtPartyTitle.Text);
            header.PartyPhone = NormalizeOptionalText(_txtPartyPhone.Text);
            header.PartyAddress = NormalizeOptionalText(_txtPartyAddress.Text);
            header.PartyEmail = NormalizeOptionalText(_txtPartyEmail.Text);
            header.OurRepresentative = NormalizeOptionalText(_txtOurRep.Text);
            header.OurTitle = NormalizeOptionalText(_txtOurTitle.Text);

            // Direction index 1 means purchase, and every other index, including none selected,
            // means sale.
            header.Direction = _cboDirection.SelectedIndex == 1 ? ContractDirection.Purchase : ContractDirection.Sale;
            // An unselected activity combo (index -1) is clamped to the first activity code.
            header.ActivityCode = ActivityCodes[Math.Max(0, _cboActivity.SelectedIndex)];
            // Enum values here are the combo index plus one. Example: index 2 gives recognition
            // mode 3, and no selection gives mode 1.
            header.RecognitionMode = (ContractRecognitionMode)(byte)(Math.Max(0, _cboRecognition.SelectedIndex) + 1);
            header.PricingMode = (ContractPricingMode)(byte)(Math.Max(0, _cboPricing.SelectedIndex) + 1);
            int projectId = GetSelectedComboId(_cboProject);
            // GetSelectedComboId returns 0 when no project item is selected, which is stored as no
            // cost center.
            header.CenterID = projectId > 0 ? (int?)projectId : null;

            header.SiteName = NormalizeOptionalText(_txtSite.Text);
            header.SiteAddress = NormalizeOptionalText(_txtSiteAddress.Text);
            // An empty contract date falls back to today, while the other dates stay null when
            // empty.
            header.ContractDate = _dtContract.SelectedDate ?? DateTime.Today;
            header.SignedDate = _dtSigned.SelectedDate;
            header.StartDate = _dtStart.SelectedDate;
            header.EndDate = _dtEnd.SelectedDate;
            header.HandoverDate = _dtHandover.SelectedDate;
            header.FinalAcceptanceDate = _dtFinalAcceptance.SelectedDate;

            // With no currency selected, the currency id is stored as 0.
            header.CurrencyID = GetSelectedComboId(_cboCurrency);
            header.ExchangeRate = reads.ExchangeRate;
            header.ValueIncludesTax = _chkIncludesTax.IsChecked.GetValueOrDefault();
            header.OriginalValue = reads.OriginalValue;
            header.AdvancePercent = reads.Advance;
            header.AdvanceRecoveryPercent = reads.AdvanceRecovery;
            header.RetentionPercent = reads.Retention;
            // Index 0 of the retention-release combo means not set. Any other index becomes the
            // enum value of the same number, for example index 2 gives value 2.
            header.RetentionRelease = _cboRetentionRelease.SelectedIndex > 0
                ? (ContractRetentionRelease?)(byte)_cboRetentionRelease.SelectedIndex : null;
            header.PenaltyPerDay = reads.PenaltyPerDay;
            header.PenaltyCapPercent = reads.PenaltyCap;
            header.MaintenanceProvisionPercent = reads.MaintProvision;
            header.WarrantyMonths = reads.WarrantyMonths.HasValue ? (int?)(int)reads.WarrantyMonths.Value : null;
            header.WarrantyStartTrigger = _cboWarrantyStart.SelectedIndex > 0
                ? (ContractWarrantyStartTrigger?)(byte)_cboWarrantyStart.SelectedIndex : null;
            header.Notes = NormalizeOptionalText(_txtNotes.Text);

            string schemaError;
            // The parsed specs are not kept here, because only the error text is used to decide
            // whether the custom values can be trusted to match the schema.
            ContractCustomFieldSpec.ParseSchema(_doc.Template != null
                ? _doc.Template.FieldsSchemaJson : null, out schemaError);
            // When the template schema cannot be read, the stored custom values are kept as they
            // are.
            if (string.IsNullOrEmpty(schemaError))
            {
                Dictionary<string, string> customValues = ReadCustomFieldValues();
                _doc.CustomFieldValues = customValues;
                // An empty map is stored as null JSON rather than as an empty object.
                header.CustomFieldsJson = customValues.Count == 0
                    ? null : ContractCustomFieldSpec.SerializeValues(customValues);
            }

            // Lines and milestones are collected last, so they are replaced only after every
            // header field has been validated.
            _doc.Lines = CollectContractLines();
            _doc.Milestones = CollectMilestones();
            return true;
        }

        #endregion

        /// <summary>
        /// Returns the position of the normalized code in ActivityCodes. An unknown code maps to
        /// the last entry instead of -1, so the combo always gets a valid index.
        /// </summary>
        private static int FindActivityCodeIndex(string activityCode)
        {
            string normalized = ContractActivityCodes.Normalize(activityCode);
            for (int i = 0; i < ActivityCodes.Length; i++)
            {
                if (string.Equals(ActivityCodes[i], normalized, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return ActivityCodes.Length - 1;
        }

        /// <summary>
        /// Selects the ComboItem whose Id matches. When none matches, the first item is selected,
        /// and an empty combo is left untouched.
        /// </summary>
        private static void SelectComboItemById(ComboBox combo, int id)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                ComboItem option = combo.Items[i] as ComboItem;
                if (option != null && option.Id == id)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the Id of the selected ComboItem, or 0 when the combo is null or its selection
        /// is not a ComboItem.
        /// </summary>
        private static int GetSelectedComboId(ComboBox combo)
        {
            return (combo == null ? null : combo.SelectedItem as ComboItem) == null
                ? 0 : ((ComboItem)combo.SelectedItem).Id;
        }

        /// <summary>
        /// Trims the text and turns an empty result into null. Example: "  x " becomes "x", and "
        /// " becomes null.
        /// </summary>
        private static string NormalizeOptionalText(string value)
        {
            string clean = (value ?? string.Empty).Trim();
            return clean.Length == 0 ? null : clean;
        }

        /// <summary>
        /// A null value shows as an empty box, so ReadOptionalPercent reads it back as null.
        /// </summary>
        private static string FormatOptionalDecimal(decimal? value)
        {
            return value.HasValue ? FormatDecimal(value.Value) : string.Empty;
        }

        internal static string FormatDecimal(decimal value)
        {
            return MelroliaDecimalPrecision.FormatSmart(value);
        }

        internal static int GetCurrentUserId()
        {
            // Only configuration errors are caught here: such a failure is logged and user id 0 is
            // returned, while any other exception reaches the caller.
            try { return global::App.AppSettings2.Default.CurrentUserID; }
            catch (System.Configuration.ConfigurationErrorsException error)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(error,
                    MelroliaErrorCategory.Security, "ContractEditorWpfSurface.CurrentUserID",
                    "read disabled Windows authentication session", null,
                    Localization2.UiStrings.EVe(), null, null, null,
                    MelroliaErrorSeverity.Error);
                return 0;
            }
        }

        #region التنفيذ والاعتماد والإجراءات

        /// <summary>
        /// Shows only the actions that apply. An unsaved contract (ContractID of 0 or less) offers
        /// only Save, gated by CanAdd, and a saved one offers whatever the service lists for its
        /// current status.
        /// </summary>
        private void UpdateActionButtons()
        {
            if (_doc == null || _doc.Header == null)
            {
                // Without a loaded document every action button is disabled, along with print and
                // contract text.
                foreach (KeyValuePair<ContractAction, Button> pair in _actionButtons) pair.Value.IsEnabled = false;
                if (_btnPrint != null) _btnPrint.IsEnabled = false;
                if (_btnBody != null) _btnBody.IsEnabled = false;
                return;
            }
            ContractHeader current = _doc.Header;
            bool draft = current.ContractID <= 0;
            List<ContractAction> offered = draft
                ? new List<ContractAction> { ContractAction.Save } : Service.AvailableActions(current.Status);
            var offeredSet = new HashSet<ContractAction>(offered);
            foreach (KeyValuePair<ContractAction, Button> pair in _actionButtons)
            {
                bool enabled = offeredSet.Contains(pair.Key);
                // CanAdd is checked only for saving a draft. For a saved contract, Save follows
                // the service's action list alone.
                if (pair.Key == ContractAction.Save && draft) enabled = Permissions != null && Permissions.CanAdd;
                // ما لا يتفعّل لا يُعرض (أنقى من الأزرار الميتة)
                pair.Value.IsEnabled = enabled;
                // Disabled buttons are collapsed rather than greyed out, so the toolbar shows only
                // usable actions.
                pair.Value.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            }
            // Print and the contract text button need a saved contract plus CanPrint or CanView
            // respectively.
            _btnPrint.IsEnabled = !draft && Permissions != null && Permissions.CanPrint;
            _btnBody.IsEnabled = !draft && Permissions != null && Permissions.CanView;
        }

        /// <summary>
        /// Sends a toolbar action to its handler. Any exception thrown is logged and shown as a
        /// toast that names the action, so a failing action does not break the editor.
        /// </summary>
        private void ExecuteAction(ContractAction action)
        {
            try
            {
                switch (action)
                {
                    case ContractAction.Save: SaveContract(true); break;
                    case ContractAction.Approve: ApproveContract(); break;
                    case ContractAction.StartExecution:
                        // Starting execution asks no confirmation question, because null is passed
                        // as the question.
                        RunContractOperation(action, () => Service.StartExecution(
                            _doc.Header.ContractID, GetCurrentUserId()),
                            null);
                        break;
                    case ContractAction.Suspend:
                        SuspendContract(); break;
                    case ContractAction.Resume:
                        ResumeContract(); break;
                    case ContractAction.Deliver:
                        DeliverHandover(); break;
                    case ContractAction.FinalAccept:
                        AcceptFinal(); break;
                    case ContractAction.Close:
                        CloseContract(); break;
                    case ContractAction.Terminate:
                        TerminateContract(); break;
                    case ContractAction.Cancel:
                        CancelContract(); break;
                    case ContractAction.DeleteDraft:
                        DeleteDraft(); break;
                    case ContractAction.Amend:
                        OpenAmendment(0); break;
                    case ContractAction.Renew:
                        RenewContract(); break;
                    case ContractAction.Print:
                        PrintContract(); break;
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui,
                    "ContractEditorWpfSurface.DoAction(" + action.ToString(),
                    "run contract action", null,
                    Localization2.UiStrings.EWn(), null, null, null,
                    MelroliaErrorSeverity.Error);
                _toast.Show("تعذر تنفيذ الإجراء «" + ContractStatusRules.ActionName(action) + "»: "
                    + MelroliaErrorHandling.ToUserFriendlyMessage(ex,
                        "الرجاء مراجعة إعداد الإجراء المحدد.",
                        MelroliaErrorCategory.Database), false);
            }
        }

        /// <summary>
        /// Saves through SaveDraft and then reloads the contract from the service, so the form
        /// shows stored values and any id the service assigned. The toast flag lets ApproveContract
        /// save without a second success message.
        /// </summary>
        private bool SaveContract(bool toast)
        {
            if (_doc == null || _doc.Header == null) return false;
            // A form that fails validation stops the save before the service is called.
            if (!CopyFormToHeader()) return false;
            ContractOperationResult result = Service.SaveDraft(_doc, GetCurrentUserId());
            if (!result.Success)
            {
                _toast.Show(result.Message, false);
                MelroliaDialogs.Warn(_owner, "حفظ العقد", result.Message);
                return false;
            }
            // A new contract takes the id returned by the service, and an existing one keeps its
            // own id when the result carries none.
            int contractId = result.ContractID > 0 ? result.ContractID : _doc.Header.ContractID;
            LoadContract(contractId);
            // The change tracker is reset only after the reload, so the repopulated fields do not
            // count as user edits.
            if (_tracker != null) _tracker.Reset();
            if (toast) _toast.Show(result.Message, true);
            foreach (string warning in result.Warnings) _toast.Show(warning, true);
            Saved?.Invoke(contractId);
            return true;
        }

        /// <summary>
        /// Replaces _doc only when the service returns a document with a header. A non-positive id
        /// or a failed load leaves the current document and form unchanged.
        /// </summary>
        private void LoadContract(int contractId)
        {
            if (contractId <= 0) return;
            ContractDocument loaded = Service.Load(contractId);
            if (loaded == null || loaded.Header == null) return;
            _doc = loaded;
            string schemaError;
            // The custom-field specs are re-parsed for each loaded contract, and a schema error is
            // shown but does not stop the form from populating.
            _customSpecs = ContractCustomFieldSpec.ParseSchema(_doc.Template != null
                ? _doc.Template.FieldsSchemaJson : null, out schemaError);
            if (!string.IsNullOrEmpty(schemaError)) _toast.Show(schemaError, false);
            PopulateFields();
        }

        private void ApproveContract()
        {
            if (_doc == null || _doc.Header == null) return;
            // Pending edits and an unsaved contract are both saved first, without a toast, and
            // approval stops if that save fails.
            if (_tracker != null && _tracker.IsDirty && !SaveContract(false)) return;
            if (_doc.Header.ContractID <= 0 && !SaveContract(false)) return;

            // Readiness problems are listed as bullet lines in a single warning, and approval does
            // not continue.
            List<string> problems = Service.ValidateForApproval(_doc);
            if (problems.Count > 0)
            {
                MelroliaDialogs.Warn(_owner, "لا يمكن الاعتماد",
                    "العقد لا يجتاز فحص الجاهزية بعد:" + Environment.NewLine
                    + "• " + string.Join(Environment.NewLine + "• ", problems));
                return;
            }

            ContractApprovalRequest request = ContractApprovalDialog.Ask(
                _owner, Service, _doc.Header);
            // A null request means the approval dialog was cancelled.
            if (request == null) return;

            ContractOperationResult result = Service.Approve(_doc.Header.ContractID,
                GetCurrentUserId(), request.ManualNumber, request.EstimatedCost);
            string textWarning = null;
            if (result.Success)
            {
                // The contract text is frozen only after a successful approval. A failed freeze
                // does not undo the approval; it only produces the error dialog below.
                var freezer = new ContractTextService(_db);
                ContractTextResult frozen = freezer.FreezeOnApproval(
                    _doc.Header.ContractID, GetCurrentUserId(), null);
                if (!frozen.Success) textWarning = frozen.Message;
                // Warnings from the freeze are merged into the approval warnings, so they appear
                // in the same toasts and info dialog.
                foreach (string warning in frozen.Warnings) result.Warnings.Add(warning);
            }

            _toast.Show(result.Message, result.Success);
            if (!result.Success)
            {
                MelroliaDialogs.Warn(_owner, "اعتماد العقد", result.Message);
                return;
            }
            if (textWarning != null)
            {
                MelroliaDialogs.Error(_owner, "اعتماد العقد", "تم الاعتماد، لكن تعذّر تجميد نسخة وثيقة العقد."
                    + Environment.NewLine + textWarning,
                    "يمكن إنشاؤها لاحقاً من شاشة نص العقد.", null);
            }
            foreach (string warning in result.Warnings) _toast.Show(warning, true);
            // If there are any warnings, the closing dialog is an info dialog that lists them;
            // otherwise a plain success dialog is shown.
            if (result.Warnings.Count > 0)
            {
                MelroliaDialogs.Info(_owner, "اعتماد العقد",
                    result.Message + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Warnings));
            }
            else
            {
                MelroliaDialogs.Success(_owner, result.Message);
            }
            LoadContract(_doc.Header.ContractID);
            if (_tracker != null) _tracker.Reset();
            Saved?.Invoke(_doc.Header.ContractID);
        }

        /// <summary>
        /// القاعدة العامة للإجراءات اللاحقة للحفظ: سؤال عند الحاجة، تنفيذ واحد عبر
        /// الخدمة، وإعادة قراءة الحالة من الخادم (لا تخمين في الواجهة).
        /// </summary>
        private void RunContractOperation(ContractAction action,
            Func<ContractOperationResult> operation, string question,
            Action<ContractOperationResult> afterSuccess = null)
        {
            // Runs only for a saved contract. The optional question is asked first, and declining
            // it stops before the service is called.
            if (_doc == null || _doc.Header == null || _doc.Header.ContractID <= 0) return;
            if (!string.IsNullOrEmpty(question) && !MelroliaDialogs.Confirm(_owner,
                ContractStatusRules.ActionName(action), question,
                ContractStatusRules.ActionName(action), Localization2.UiStrings.EUA(), false, false))
            {
                return;
            }
            ContractOperationResult result = operation();
            _toast.Show(result.Message, result.Success);
            if (!result.Success)
            {
                MelroliaDialogs.Warn(_owner, ContractStatusRules.ActionName(action), result.Message);
                return;
            }
            foreach (string warning in result.Warnings) _toast.Show(warning, true);
            // The status is always re-read from the service after success rather than changed
            // locally.
            LoadContract(_doc.Header.ContractID);
            if (_tracker != null) _tracker.Reset();
            Saved?.Invoke(_doc.Header.ContractID);
            // The follow-up runs after the reload and tracker reset, so it sees the refreshed
            // document.
            if (afterSuccess != null) afterSuccess(result);
        }

        private void SuspendContract()
        {
            // SuspendAction receives this editor as Owner and the reason typed by the user, and
            // its Execute and OnCompleted serve as the operation and the follow-up.
            var suspend = new SuspendAction();
            suspend.Owner = this;
            suspend.reason = MelroliaDialogs.Ask(_owner, "إيقاف العقد",
                "سبب الإيقاف (لا ينقص الموارد المُخزّنة حتى لو توقف التنفيذ):",
                string.Empty, "الإيقاف غير مسموح والسبب فارغ");
            // A null reason means the prompt was dismissed, so nothing is sent to the service.
            if (suspend.reason == null) return;
            RunContractOperation(ContractAction.Suspend, suspend.Execute, null, suspend.OnCompleted);
        }

        private void ResumeContract()
        {
            // After a successful resume, the linked project is marked as no longer suspended, once
            // the contract has been reloaded.
            RunContractOperation(ContractAction.Resume,
                () => Service.Resume(_doc.Header.ContractID,
                    GetCurrentUserId()),
                null,
                result => SetLinkedProjectSuspended(false));
        }
        #endregion
    }
}
