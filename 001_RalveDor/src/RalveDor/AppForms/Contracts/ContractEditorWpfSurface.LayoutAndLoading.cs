/*
 * Builds the contract editor's main tab and fills it with reference data and with the loaded
 * contract. BuildMainTab creates the controls and stores them in fields through out parameters.
 * LoadParties and its follow-up loaders fill the lookup and combos, and LoadFromTemplate or
 * OpenContract then set _doc and _customSpecs. PopulateFields copies the header into those
 * controls while _loading is set and the change tracker is suspended, so handlers such as
 * OnPartySelected do not write back. UpdateHeading and StatusBrush then render the summary heading
 * from the same header.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Contracts
{
    /// <summary>
    /// The native WPF content of the contract editor.
    /// </summary>
    public partial class ContractEditorWpfSurface : Grid
    {
        // ==================================================================
        // Layout + combo sources + reference-data loader
        // ==================================================================

        private UIElement BuildMainTab()
        {
            // The scroll viewer is the element returned. Every card is stacked inside root, so the
            // whole form scrolls as one column when it is taller than the tab.
            ScrollViewer sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel root = new StackPanel { Margin = new Thickness(4, 8, 4, 8) };
            sv.Content = root;

            // ----- Identity & counterparty -----------------------------------
            Border identity = FormKit.Card(new Thickness(16), 12);
            // The 10-unit bottom margin spaces this card from the next. The other cards repeat it,
            // except the last one (notes).
            identity.Margin = new Thickness(0, 0, 0, 10);
            StackPanel idStack = new StackPanel();
            identity.Child = idStack;
            idStack.Children.Add(FormKit.SectionTitle(Localization2.UiStrings.EvH()));
            // Each FormKit helper returns the labelled wrapper and assigns the editor control to
            // the out field. Later methods such as PopulateFields read these fields, so they work
            // only after BuildMainTab has run.
            idStack.Children.Add(FormKit.FormRow(
                FormKit.MarkRequired(FormKit.Field(Localization2.UiStrings.Evh(), out _txtTitle)),
                FormKit.Field(Localization2.UiStrings.EvI(), out _txtExternalRef)));

            StackPanel partyPanel = FormKit.FieldBase(Localization2.UiStrings.Evi());
            _lkpParty = new MelroliaAccountLookup(false, null);
            // OnPartySelected ignores events raised while _loading is set. Selections made by
            // PopulateFields therefore never prefill the contact boxes.
            _lkpParty.SelectionChanged += OnPartySelected;
            partyPanel.Children.Add(_lkpParty);
            idStack.Children.Add(FormKit.FormRow(
                FormKit.MarkRequired(partyPanel),
                FormKit.ComboField(Localization2.UiStrings.Esx(), out _cboDirection)));

            // PopulateFields maps Purchase to index 1 and every other direction to index 0, so the
            // first two DirectionNames entries must follow that order.
            foreach (string d in DirectionNames)
                _cboDirection.Items.Add(d);

            _cboDirection.SelectedIndex = 0;

            idStack.Children.Add(FormKit.FormRow(
                FormKit.Field(Localization2.UiStrings.EvJ(), out _txtPartyRep),
                FormKit.Field(Localization2.UiStrings.Evj(), out _txtPartyTitle),
                FormKit.Field(Localization2.UiStrings.EvK(), out _txtPartyPhone)));
            idStack.Children.Add(FormKit.FormRow(
                FormKit.Field(Localization2.UiStrings.Evk(), out _txtPartyAddress),
                FormKit.Field(Localization2.UiStrings.EvL(), out _txtPartyEmail)));
            // Our-side title reuses the same label string as the party title field above.
            idStack.Children.Add(FormKit.FormRow(
                FormKit.Field(Localization2.UiStrings.Evl(), out _txtOurRep),
                FormKit.Field(Localization2.UiStrings.Evj(), out _txtOurTitle)));
            root.Children.Add(identity);

            // ----- Scope & linkage -------------------------------------------
            Border scope = FormKit.Card(new Thickness(16), 12);
            scope.Margin = new Thickness(0, 0, 0, 10);
            StackPanel scopeStack = new StackPanel();
            scope.Child = scopeStack;
            scopeStack.Children.Add(FormKit.SectionTitle(Localization2.UiStrings.EvM()));
            scopeStack.Children.Add(FormKit.FormRow(
                FormKit.ComboField(Localization2.UiStrings.ik(), out _cboActivity),
                FormKit.ComboField(Localization2.UiStrings.Evm(), out _cboRecognition),
                FormKit.ComboField(Localization2.UiStrings.cVM(), out _cboPricing)));

            foreach (string a in ActivityNames)
                _cboActivity.Items.Add(a);

            _cboActivity.SelectedIndex = 0;

            foreach (string r in RecognitionNames)
                _cboRecognition.Items.Add(r);

            // Recognition defaults to the second entry. PopulateFields selects RecognitionMode
            // minus 1, so this default is the entry for enum value 2.
            _cboRecognition.SelectedIndex = 1;

            foreach (string p in PricingNames)
                _cboPricing.Items.Add(p);

            _cboPricing.SelectedIndex = 0;
            // The handler is attached after the default index is set, so the initial selection
            // does not run OnPricingChanged. Only later changes by the user or by PopulateFields
            // do.
            _cboPricing.SelectionChanged += OnPricingChanged;

            // The element returned by BuildProjectBar takes the combo's place in the row, while
            // _cboProject still refers to the combo itself.
            scopeStack.Children.Add(FormKit.FormRow(
                BuildProjectBar(FormKit.ComboField(Localization2.UiStrings.EvN(), out _cboProject)),
                FormKit.Field(Localization2.UiStrings.Evn(), out _txtSite),
                FormKit.Field(Localization2.UiStrings.EvO(), out _txtSiteAddress)));

            // This helper text is kept in a field, unlike the other helper texts, so it can be
            // reached after the layout is built.
            _lblProjectHelp = FormKit.HelperText(Localization2.UiStrings.Evo());
            scopeStack.Children.Add(_lblProjectHelp);
            root.Children.Add(scope);

            // ----- Dates, value & currency -----------------------------------
            Border dates = FormKit.Card(new Thickness(16), 12);
            dates.Margin = new Thickness(0, 0, 0, 10);
            StackPanel datesStack = new StackPanel();
            dates.Child = datesStack;
            datesStack.Children.Add(FormKit.SectionTitle(Localization2.UiStrings.EvP()));
            datesStack.Children.Add(FormKit.FormRow(
                FormKit.MarkRequired(FormKit.DateField(Localization2.UiStrings.Evp(), out _dtContract)),
                FormKit.DateField(Localization2.UiStrings.EvQ(), out _dtSigned),
                FormKit.DateField(Localization2.UiStrings.Evq(), out _dtStart),
                FormKit.DateField(Localization2.UiStrings.EvR(), out _dtEnd)));
            datesStack.Children.Add(FormKit.FormRow(
                FormKit.DateField(Localization2.UiStrings.Evr(), out _dtHandover),
                FormKit.DateField(Localization2.UiStrings.EvS(), out _dtFinalAcceptance)));
            datesStack.Children.Add(FormKit.FormRow(
                FormKit.ComboField(Localization2.UiStrings.ih(), out _cboCurrency),
                FormKit.NumberField(Localization2.UiStrings.Evs(), out _txtRate),
                FormKit.NumberField(Localization2.UiStrings.bUb(), out _txtValue)));
            // The currency combo starts empty and LoadCurrencies fills it. Because the handler is
            // attached here, the index LoadCurrencies selects raises OnCurrencyChanged.
            _cboCurrency.SelectionChanged += OnCurrencyChanged;

            _chkIncludesTax = FormKit.Check(Localization2.UiStrings.EvT());
            datesStack.Children.Add(_chkIncludesTax);

            // UpdateHeading writes the current and original contract values into this label.
            _lblCurrentValue = new TextBlock
            {
                FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                Margin = new Thickness(0, 6, 0, 0)
            };
            datesStack.Children.Add(_lblCurrentValue);
            _lblValueHint = FormKit.HelperText(Localization2.UiStrings.Evt());
            datesStack.Children.Add(_lblValueHint);
            root.Children.Add(dates);

            // ----- Terms -----------------------------------------------------
            Border terms = FormKit.Card(new Thickness(16), 12);
            terms.Margin = new Thickness(0, 0, 0, 10);
            StackPanel termsStack = new StackPanel();
            terms.Child = termsStack;
            termsStack.Children.Add(FormKit.SectionTitle(Localization2.UiStrings.EvU()));
            termsStack.Children.Add(FormKit.FormRow(
                FormKit.NumberField(Localization2.UiStrings.Evu(), out _txtAdvance),
                FormKit.NumberField(Localization2.UiStrings.Eti(), out _txtAdvanceRecovery),
                FormKit.NumberField(Localization2.UiStrings.EvV(), out _txtRetention),
                FormKit.ComboField(Localization2.UiStrings.Evv(), out _cboRetentionRelease)));

            foreach (string rr in RetentionReleaseNames)
                _cboRetentionRelease.Items.Add(rr);

            // PopulateFields casts RetentionRelease straight to an index with no offset.
            // RetentionReleaseNames must therefore list entries in enum value order starting at 0.
            _cboRetentionRelease.SelectedIndex = 0;

            termsStack.Children.Add(FormKit.FormRow(
                FormKit.NumberField(Localization2.UiStrings.EvW(), out _txtPenaltyDay),
                FormKit.NumberField(Localization2.UiStrings.Evw(), out _txtPenaltyCap),
                FormKit.NumberField(Localization2.UiStrings.EvX(), out _txtMaintProvision)));
            termsStack.Children.Add(FormKit.HelperText(Localization2.UiStrings.Evx()));

            termsStack.Children.Add(FormKit.FormRow(
                FormKit.NumberField(Localization2.UiStrings.EvY(), out _txtWarrantyMonths),
                FormKit.ComboField(Localization2.UiStrings.EhR(), out _cboWarrantyStart)));

            foreach (string ws in WarrantyStartNames)
                _cboWarrantyStart.Items.Add(ws);

            // As with retention release, WarrantyStartTrigger is cast directly to an index, so
            // WarrantyStartNames must follow the enum order from 0.
            _cboWarrantyStart.SelectedIndex = 0;
            root.Children.Add(terms);

            // ----- Dynamic custom fields -------------------------------------
            Border custom = FormKit.Card(new Thickness(16), 12);
            custom.Margin = new Thickness(0, 0, 0, 10);
            // _pnlCustom keeps the section title as its first child and is held in a field so
            // RebuildCustomFields can work on it once a document is loaded.
            _pnlCustom = new StackPanel();
            _pnlCustom.Children.Add(FormKit.SectionTitle(Localization2.UiStrings.Evy()));
            custom.Child = _pnlCustom;
            root.Children.Add(custom);

            // ----- Notes -----------------------------------------------------
            Border notes = FormKit.Card(new Thickness(16), 12);
            // The notes card is the last one, so it gets no bottom margin.
            StackPanel noteStack = new StackPanel();
            notes.Child = noteStack;
            noteStack.Children.Add(FormKit.SectionTitle(Localization2.UiStrings.Ha()));
            noteStack.Children.Add(FormKit.MultiField(Localization2.UiStrings.EvZ(), out _txtNotes, 80));
            root.Children.Add(notes);

            return sv;
        }

        private void LoadParties()
        {
            // If the account query fails, the failure is logged as a warning and the lookup keeps
            // whatever source it had before.
            try
            {
                Account provider = new Account();
                provider.Data_Get_LkpAcc_All_Sub(null, false, true);
                _lkpParty.SetSource(provider.Dt_Get_LkpAcc);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, Localization2.UiStrings.Evz(),
                    Localization2.UiStrings.EWA(), null, Localization2.UiStrings.EuE(), null, null, null, MelroliaErrorSeverity.Warning);
            }

            // Projects and currencies load outside the try block, so they are still filled when
            // loading parties fails.
            LoadProjects();
            LoadCurrencies();
        }

        private void LoadProjects()
        {
            _cboProject.Items.Clear();
            // A placeholder with id 0 is always added first, so index 0 exists even when the query
            // fails. A null CenterID becomes 0 in PopulateFields, which is the id of this entry.
            _cboProject.Items.Add(new ComboItem(0, Localization2.UiStrings.EWa()));

            try
            {
                // Only MySqlException is caught. Any other exception, such as a failed
                // Convert.ToInt32 on the id column, leaves the method before the placeholder is
                // selected.
                DataTable dt = _db.GetData(Localization2.UiStrings.EuF());
                foreach (DataRow dr in dt.Rows)
                {
                    string no = Convert.ToString(dr[Localization2.UiStrings.CiD()] ?? string.Empty);
                    string nm = Convert.ToString(dr[Localization2.UiStrings.btw()] ?? string.Empty);
                    // The display text is the number, the separator, then the name, or the name
                    // alone when the number is blank. For example, number P-12 and name Tower are
                    // joined with the separator between them.
                    _cboProject.Items.Add(new ComboItem(
                        Convert.ToInt32(dr[Localization2.UiStrings.adj()], CultureInfo.InvariantCulture),
                        string.IsNullOrWhiteSpace(no) ? nm : no + Localization2.UiStrings.PayTypeSeparator() + nm));
                }
            }
            catch (MySqlException ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, Localization2.UiStrings.EWB(),
                    Localization2.UiStrings.EWA(), null, Localization2.UiStrings.EuG(), null, null, null, MelroliaErrorSeverity.Warning);
            }

            _cboProject.SelectedIndex = 0;
        }

        private void LoadCurrencies()
        {
            // No placeholder is added here. After a failed query or an empty result the combo
            // stays empty, and the selection step below is skipped.
            _cboCurrency.Items.Clear();

            try
            {
                DataTable dt = _db.GetData(Localization2.UiStrings.EWb());
                foreach (DataRow dr in dt.Rows)
                {
                    // The id column gives the item id, and the text joins two further columns with
                    // the same separator used for projects.
                    _cboCurrency.Items.Add(new ComboItem(
                        Convert.ToInt32(dr[Localization2.UiStrings.iO()], CultureInfo.InvariantCulture),
                        Convert.ToString(dr[Localization2.UiStrings.nG()] ?? string.Empty) + Localization2.UiStrings.PayTypeSeparator() + Convert.ToString(dr[Localization2.UiStrings.mu()] ?? string.Empty)));
                }
            }
            catch (MySqlException ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, Localization2.UiStrings.EWC(),
                    Localization2.UiStrings.EWA(), null, Localization2.UiStrings.EuI(), null, null, null, MelroliaErrorSeverity.Warning);
            }

            // Selecting index 0 changes the selection from none to the first currency, which
            // raises OnCurrencyChanged through the handler attached in BuildMainTab.
            if (_cboCurrency.Items.Count > 0)
                _cboCurrency.SelectedIndex = 0;
        }

        /// <summary>
        /// Pre-fills the exchange rate from the selected currency's rate to the
        /// base currency.
        /// </summary>
        private void ApplyCurrencyRate()
        {
            int currencyId = GetSelectedComboId(_cboCurrency);
            // An id of zero or less means no usable currency is selected, so the rate box is left
            // as it was.
            if (currencyId <= 0)
                return;

            try
            {
                decimal rate = Service.Repository.GetCurrencyRateToBase(currencyId);
                // Only a positive rate overwrites the box. A zero or negative result keeps the
                // previous text.
                if (rate > 0)
                    _txtRate.Text = FormatDecimal(rate);
            }
            catch (MySqlException ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, Localization2.UiStrings.EWc(),
                    Localization2.UiStrings.EWA(), null, Localization2.UiStrings.EWD(), null, null, null, MelroliaErrorSeverity.Warning);
            }
        }

        private void OnPartySelected()
        {
            // Nothing is written during PopulateFields or when no document is loaded.
            if (_loading || _doc == null || _doc.Header == null)
                return;

            // The selected id is stored even when it is zero or negative. Clearing the lookup
            // therefore clears the header's party, and the early return below then skips the
            // prefill.
            _doc.Header.PartyAccountID = _lkpParty.SelectedAccountId;

            // Pre-populate the party contact fields from the account, but only
            // where the user has not typed something already.
            if (_doc.Header.PartyAccountID <= 0)
                return;

            try
            {
                // A scratch header carrying only the party id goes to ApplyPartyDefaults, so
                // _doc.Header is not touched. Four of its values are then copied, each only into a
                // box that is empty or whitespace; the party title is never prefilled.
                ContractHeader probe = new ContractHeader { PartyAccountID = _doc.Header.PartyAccountID };
                Service.ApplyPartyDefaults(probe);

                if (string.IsNullOrWhiteSpace(_txtPartyRep.Text))
                    _txtPartyRep.Text = probe.PartyRepresentative ?? string.Empty;

                if (string.IsNullOrWhiteSpace(_txtPartyPhone.Text))
                    _txtPartyPhone.Text = probe.PartyPhone ?? string.Empty;

                if (string.IsNullOrWhiteSpace(_txtPartyAddress.Text))
                    _txtPartyAddress.Text = probe.PartyAddress ?? string.Empty;

                if (string.IsNullOrWhiteSpace(_txtPartyEmail.Text))
                    _txtPartyEmail.Text = probe.PartyEmail ?? string.Empty;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, Localization2.UiStrings.EWd(),
                    Localization2.UiStrings.EWA(), null, Localization2.UiStrings.EWE(), null, null, null, MelroliaErrorSeverity.Warning);
            }
        }

        private ContractService Service
        {
            // Created on first use and cached in _service, sharing the form's _db connection
            // object.
            get { return _service ?? (_service = new ContractService(_db)); }
        }

        private ContractAmendmentService Amendments
        {
            // Lazily created and cached in the same way as Service, also over _db.
            get { return _amendments ?? (_amendments = new ContractAmendmentService(_db)); }
        }

        private void LoadFromTemplate(int templateId)
        {
            try
            {
                // New contracts from a template always start with the Sale direction.
                ContractNewSeed seed = Service.NewFromTemplate(templateId, ContractDirection.Sale);
                _doc = new ContractDocument { Header = seed.Header, Template = seed.Template };

                int decimals = Service.Repository.GetCurrencyDecimals(seed.Header.CurrencyID);
                // Milestones are allocated by percent against a total of 0m rather than the
                // header's value, rounded to the currency's decimal places.
                _doc.Milestones = ContractScheduleService.AllocateByPercent(0m, seed.Milestones, decimals);
                // Sequence numbers are rewritten from list order: three milestones get 1, 2 and 3.
                for (int i = 0; i < _doc.Milestones.Count; i++)
                    _doc.Milestones[i].SeqNo = i + 1;

                // A null custom-field list becomes an empty one, so later code can loop over it.
                _customSpecs = seed.CustomFields ?? new List<ContractCustomFieldSpec>();

                foreach (string warning in seed.Warnings)
                    _toast.Show(warning, true);

                // Fields are filled last, after _doc and _customSpecs are both set.
                PopulateFields();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, Localization2.UiStrings.EWe(),
                    Localization2.UiStrings.EWA(), null, Localization2.UiStrings.EWF(), null, null, null, MelroliaErrorSeverity.Error);
                // PopulateFields may not have run, so the controls can still show earlier content.
                // _doc may already hold the new, partly built document.
                _toast.Show(Localization2.UiStrings.EWf(), false);
                // Buttons are refreshed so they reflect whatever document state remains.
                UpdateActionButtons();
            }
        }

        private void OpenContract(int contractId)
        {
            try
            {
                _doc = Service.Load(contractId);
                // When Load returns null, _doc is left null, so guards such as the one in
                // OnPartySelected treat the form as having no document.
                if (_doc == null || _doc.Header == null)
                {
                    _toast.Show(Localization2.UiStrings.EWG(), false);
                    UpdateActionButtons();
                    return;
                }

                string schemaError;
                // A null template passes null JSON to ParseSchema. A schema error is shown but
                // does not stop the fields from being populated with the specs returned.
                _customSpecs = ContractCustomFieldSpec.ParseSchema(_doc.Template?.FieldsSchemaJson, out schemaError);
                if (!string.IsNullOrEmpty(schemaError))
                    _toast.Show(schemaError, false);

                PopulateFields();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, Localization2.UiStrings.EWg(),
                    Localization2.UiStrings.EWA(), null, Localization2.UiStrings.EWH(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(Localization2.UiStrings.EWh(), false);
                UpdateActionButtons();
            }
        }

        private void PopulateFields()
        {
            if (_doc == null || _doc.Header == null)
                return;

            // _loading and the tracker suspension are both released in the finally block. Handlers
            // stay quiet, and the tracker records nothing, even if a step below throws.
            _loading = true;
            IDisposable suspension = _tracker != null ? _tracker.Suspend() : null;
            try
            {
                ContractHeader h = _doc.Header;

                _txtTitle.Text = h.Title ?? string.Empty;
                _txtExternalRef.Text = h.ExternalRef ?? string.Empty;
                _lkpParty.SetSelectedById(h.PartyAccountID);
                _txtPartyRep.Text = h.PartyRepresentative ?? string.Empty;
                _txtPartyTitle.Text = h.PartyTitle ?? string.Empty;
                _txtPartyPhone.Text = h.PartyPhone ?? string.Empty;
                _txtPartyAddress.Text = h.PartyAddress ?? string.Empty;
                _txtPartyEmail.Text = h.PartyEmail ?? string.Empty;
                _txtOurRep.Text = h.OurRepresentative ?? string.Empty;
                _txtOurTitle.Text = h.OurTitle ?? string.Empty;

                // Purchase maps to index 1 and every other direction to 0, matching the
                // DirectionNames order.
                _cboDirection.SelectedIndex = h.Direction == ContractDirection.Purchase ? 1 : 0;
                _cboActivity.SelectedIndex = FindActivityCodeIndex(h.ActivityCode);
                // The enum value minus 1 becomes the index, clamped at 0. Mode 1 gives index 0 and
                // mode 3 gives index 2, and a value of 0 gives max(0, -1) = 0.
                _cboRecognition.SelectedIndex = Math.Max(0, (int)h.RecognitionMode - 1);
                _cboPricing.SelectedIndex = Math.Max(0, (int)h.PricingMode - 1);
                // A null CenterID becomes 0 and selects the placeholder added by LoadProjects.
                SelectComboItemById(_cboProject, h.CenterID.GetValueOrDefault());
                _txtSite.Text = h.SiteName ?? string.Empty;
                _txtSiteAddress.Text = h.SiteAddress ?? string.Empty;

                // An unset contract date (default DateTime) shows today's date. The other dates
                // are nullable and may stay blank.
                _dtContract.SelectedDate = h.ContractDate == default(DateTime) ? DateTime.Today : h.ContractDate;
                _dtSigned.SelectedDate = h.SignedDate;
                _dtStart.SelectedDate = h.StartDate;
                _dtEnd.SelectedDate = h.EndDate;
                _dtHandover.SelectedDate = h.HandoverDate;
                _dtFinalAcceptance.SelectedDate = h.FinalAcceptanceDate;

                SelectComboItemById(_cboCurrency, h.CurrencyID);
                // A rate of zero or less is shown as 1, so a header with rate 0 displays the
                // formatted value of 1.
                _txtRate.Text = FormatDecimal(h.ExchangeRate <= 0 ? 1m : h.ExchangeRate);
                _txtValue.Text = FormatDecimal(h.OriginalValue);
                _chkIncludesTax.IsChecked = h.ValueIncludesTax;

                _txtAdvance.Text = FormatOptionalDecimal(h.AdvancePercent);
                _txtAdvanceRecovery.Text = FormatOptionalDecimal(h.AdvanceRecoveryPercent);
                _txtRetention.Text = FormatOptionalDecimal(h.RetentionPercent);
                // Unlike recognition and pricing, the enum value is used as the index with no
                // offset, and a null value selects index 0.
                _cboRetentionRelease.SelectedIndex = h.RetentionRelease.HasValue ? (int)h.RetentionRelease.Value : 0;
                _txtPenaltyDay.Text = FormatOptionalDecimal(h.PenaltyPerDay);
                _txtPenaltyCap.Text = FormatOptionalDecimal(h.PenaltyCapPercent);
                _txtMaintProvision.Text = FormatOptionalDecimal(h.MaintenanceProvisionPercent);
                // Invariant culture keeps the month count free of culture-specific formatting.
                _txtWarrantyMonths.Text = h.WarrantyMonths.HasValue
                    ? h.WarrantyMonths.Value.ToString(CultureInfo.InvariantCulture)
                    : string.Empty;
                _cboWarrantyStart.SelectedIndex = h.WarrantyStartTrigger.HasValue ? (int)h.WarrantyStartTrigger.Value : 0;
                _txtNotes.Text = h.Notes ?? string.Empty;

                // Once the plain fields are set, the dependent lists, summaries, heading and
                // control states are rebuilt while _loading is still true.
                RebuildCustomFields();
                ReloadLines();
                ReloadMilestones();
                ReloadAmendments();
                RefreshProjectLink();
                RefreshTotalsSummary();
                RefreshMilestoneSummary();
                UpdateHeading();
                UpdateFieldStates();
                UpdateValueFieldState();
                UpdateActionButtons();
            }
            finally
            {
                if (suspension != null)
                    suspension.Dispose();

                _loading = false;
            }
        }

        private void UpdateHeading()
        {
            // _doc.Header is used without a null check, so this method must be called only with a
            // loaded document, as PopulateFields ensures.
            ContractHeader h = _doc.Header;

            // An unsaved contract (id zero or less) shows a fixed label. Otherwise the heading is
            // a prefix plus DisplayNo, with the separator and title appended only when the title
            // is not blank.
            _lblHeading.Text = h.ContractID <= 0
                ? Localization2.UiStrings.aOg()
                : Localization2.UiStrings.DdT() + h.DisplayNo
                  + (string.IsNullOrWhiteSpace(h.Title) ? string.Empty : Localization2.UiStrings.PayTypeSeparator() + h.Title);
            _lblBadge.Text = ContractDisplay.StatusName(h.Status);
            _badgeBox.Background = StatusBrush(h.Status);

            List<string> parts = new List<string>();
            if (h.PartyAccountID > 0)
            {
                try
                {
                    // A MySqlException from the name lookup is swallowed, so the heading still
                    // renders, just without the party part.
                    parts.Add(Localization2.UiStrings.EWI() + Service.Repository.GetAccountName(h.PartyAccountID));
                }
                catch (MySqlException)
                {
                }
            }

            // The current value is always added, so the joined subtitle is never empty.
            parts.Add(Localization2.UiStrings.EWi() + ContractDisplay.Money(h.CurrentValue));

            if (h.EndDate.HasValue)
                parts.Add(Localization2.UiStrings.EWJ() + ContractDisplay.Date(h.EndDate));

            if (h.ApprovedAt.HasValue)
                parts.Add(Localization2.UiStrings.EWj() + ContractDisplay.Date(h.ApprovedAt));

            _lblSub.Text = string.Join(Localization2.UiStrings.EWK(), parts);
            // The tooltip repeats the subtitle so the full text is still readable when the heading
            // is cut off.
            _lblHeading.ToolTip = _lblSub.Text;
            // Current value comes first and original value second, each formatted by
            // ContractDisplay.Money.
            _lblCurrentValue.Text = Localization2.UiStrings.EWk() + ContractDisplay.Money(h.CurrentValue)
                + Localization2.UiStrings.EWL() + ContractDisplay.Money(h.OriginalValue);
        }

        private static Brush StatusBrush(ContractStatus status)
        {
            // Draft and any unlisted status get the muted brush. The other six listed statuses
            // share three brushes in pairs.
            switch (status)
            {
                case ContractStatus.Draft:
                    return FormKit.MutedBrush();
                case ContractStatus.Approved:
                case ContractStatus.InProgress:
                    return FormKit.PrimaryBrush();
                case ContractStatus.Completed:
                case ContractStatus.Closed:
                    return FormKit.SuccessBrush();
                case ContractStatus.Terminated:
                case ContractStatus.Cancelled:
                    return FormKit.DangerBrush();
                default:
                    return FormKit.MutedBrush();
            }
        }
    }
}
