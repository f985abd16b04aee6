/*
 * Keeps pharmacy patient and doctor records in a two-tab WPF control, where each tab has an entry
 * form above a data grid of stored records. The constructor builds the whole visual tree first,
 * because the handlers and LoadData use controls that exist only after BuildUi has run. Selecting
 * a grid row copies that record into the form and makes it the current record. Save writes the
 * form back into the current record, passes it to the matching service, reloads both grids and
 * starts a blank record. When editing is not allowed, the save and new buttons are hidden, while
 * the forms and grids stay in place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.Pharmacy;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Holds one current record per tab, and the save for that tab writes into it. It is either a
    /// blank DTO or the one last picked in the grid.
    /// </summary>
    public class PharmacyPatientDoctorWpfSurface : UserControl
    {
        // Patient
        private TextBox _txtPatientName = null!;
        private TextBox _txtPatientPhone = null!;
        private TextBox _txtNationalID = null!;
        private TextBox _txtInsuranceCardNo = null!;
        private TextBox _txtCoveragePercent = null!;
        private TextBox _txtMaxLimit = null!;
        private TextBox _txtChronicDiseases = null!;
        private TextBox _txtAllergies = null!;
        /// <summary>
        /// The grid, the text boxes and the buttons marked null! get their real values in BuildUi,
        /// through FormKit out parameters or direct assignment.
        /// </summary>
        private DataGrid _gridPatients = null!;
        private Button _btnSavePatient = null!;
        private Button _btnNewPatient = null!;

        // Doctor
        private TextBox _txtDoctorName = null!;
        private TextBox _txtSpecialty = null!;
        private TextBox _txtLicenseNo = null!;
        private TextBox _txtDoctorPhone = null!;
        private TextBox _txtClinicAddress = null!;
        private DataGrid _gridDoctors = null!;
        private Button _btnSaveDoctor = null!;
        private Button _btnNewDoctor = null!;

        /// <summary>
        /// Each control instance creates its own pair of services. The save and load calls in this
        /// class go through these two fields.
        /// </summary>
        private readonly MelroliaPharmacyPatientService _patientService = new();
        private readonly MelroliaPharmacyDoctorService _doctorService = new();

        /// <summary>
        /// Replaced by NewPatient and by a grid selection. SavePatient writes the form into
        /// whichever object this field holds at that moment.
        /// </summary>
        private PharmacyPatientDto _currentPatient = new();
        private PharmacyDoctorDto _currentDoctor = new();
        /// <summary>
        /// Read only in the constructor, to decide whether the save and new buttons are shown.
        /// </summary>
        private readonly bool _canEdit;

        public PharmacyPatientDoctorWpfSurface(bool canEdit = true)
        {
            _canEdit = canEdit;
            // Right-to-left flow mirrors every layout below, so column 0 of each form appears at
            // the right edge.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            // Must run before the button loop and LoadData, since both use fields that BuildUi
            // assigns.
            BuildUi();
            if (!_canEdit)
            {
                foreach (var btn in new[] { _btnSavePatient, _btnNewPatient, _btnSaveDoctor, _btnNewDoctor })
                {
                    // Buttons are both disabled and collapsed. Text boxes and grid selection still
                    // respond, so records can be viewed and the form text changed but not saved.
                    if (btn != null) { btn.IsEnabled = false; btn.Visibility = Visibility.Collapsed; }
                }
            }
            // Runs last so that both grids already exist when their ItemsSource is set.
            LoadData();
        }

        private void BuildUi()
        {
            // Patients become the first tab and doctors the second, in the order the items are
            // added.
            TabControl tabs = FormKit.CompactTabs();

            // ── Patients tab ──
            var patientsTab = new TabItem { Header = Localization2.UiStrings.edH() };
            patientsTab.Content = BuildPatientsTab();
            tabs.Items.Add(patientsTab);

            // ── Doctors tab ──
            var doctorsTab = new TabItem { Header = Localization2.UiStrings.iGe() };
            doctorsTab.Content = BuildDoctorsTab();
            tabs.Items.Add(doctorsTab);

            Content = tabs;
        }

        private UIElement BuildPatientsTab()
        {
            var root = new Grid { Margin = new Thickness(12) };
            // Three rows: the title and the form card take their natural height, and the grid
            // takes all remaining height.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid.SetRow(FormKit.SectionTitle(Localization2.UiStrings.iGF()), 0);
            root.Children.Add(FormKit.SectionTitle(Localization2.UiStrings.iGF()));

            // Form
            var card = new Grid { Margin = new Thickness(0, 10, 0, 10) };
            // Three equal columns and three auto rows. The eight fields fill the cells row by row,
            // leaving the cell at row 2, column 2 for the buttons.
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // FormKit.Field returns the labelled container to place in the grid and hands out the
            // inner TextBox. Later code reads and writes only that TextBox.
            var b1 = FormKit.Field(Localization2.UiStrings.iGf(), out _txtPatientName);
            Grid.SetColumn(b1, 0); Grid.SetRow(b1, 0);
            var b2 = FormKit.Field(Localization2.UiStrings.ia(), out _txtPatientPhone);
            Grid.SetColumn(b2, 1); Grid.SetRow(b2, 0);
            var b3 = FormKit.Field(Localization2.UiStrings.iGG(), out _txtNationalID);
            Grid.SetColumn(b3, 2); Grid.SetRow(b3, 0);
            var b4 = FormKit.Field(Localization2.UiStrings.iGg(), out _txtInsuranceCardNo);
            Grid.SetColumn(b4, 0); Grid.SetRow(b4, 1);
            // Coverage and max limit use NumberField, but SavePatient still parses their text
            // itself and rejects what it cannot read.
            var b5 = FormKit.NumberField(Localization2.UiStrings.iGH(), out _txtCoveragePercent);
            Grid.SetColumn(b5, 1); Grid.SetRow(b5, 1);
            var b6 = FormKit.NumberField(Localization2.UiStrings.iGh(), out _txtMaxLimit);
            Grid.SetColumn(b6, 2); Grid.SetRow(b6, 1);
            var b7 = FormKit.Field(Localization2.UiStrings.iGI(), out _txtChronicDiseases);
            Grid.SetColumn(b7, 0); Grid.SetRow(b7, 2);
            var b8 = FormKit.Field(Localization2.UiStrings.iGi(), out _txtAllergies);
            Grid.SetColumn(b8, 1); Grid.SetRow(b8, 2);

            _btnSavePatient = FormKit.GradientPrimaryButton(Localization2.UiStrings.iGJ(), 110);
            _btnSavePatient.Click += BtnSavePatient_Click;
            _btnNewPatient = FormKit.OutlineActionButton(Localization2.UiStrings.HZ(), 90, isDanger: false);
            _btnNewPatient.Margin = new Thickness(8, 0, 0, 0);
            _btnNewPatient.Click += BtnNewPatient_Click;
            var btnsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
            btnsPanel.Children.Add(_btnSavePatient);
            btnsPanel.Children.Add(_btnNewPatient);
            // The button panel sits in the last free cell and aligns to its bottom edge, in line
            // with the text boxes of that row.
            Grid.SetColumn(btnsPanel, 2); Grid.SetRow(btnsPanel, 2);

            // Children are added after their Grid.Row and Grid.Column values are set. WPF reads
            // these attached values at layout time, so the order of these calls does not matter.
            card.Children.Add(b1); card.Children.Add(b2); card.Children.Add(b3);
            card.Children.Add(b4); card.Children.Add(b5); card.Children.Add(b6);
            card.Children.Add(b7); card.Children.Add(b8); card.Children.Add(btnsPanel);

            var cardBorder = FormKit.Card(new Thickness(10), cornerRadius: 8, content: card);
            Grid.SetRow(cardBorder, 1);
            root.Children.Add(cardBorder);

            // Grid
            _gridPatients = FormKit.MakeGrid();
            // The second argument of this column reuses iGf, the same string that labels the name
            // field above.
            FormKit.AddColumn(_gridPatients, Localization2.UiStrings.ifW(), Localization2.UiStrings.iGf(), 200);
            FormKit.AddColumn(_gridPatients, Localization2.UiStrings.ac(), Localization2.UiStrings.aD(), 120);
            FormKit.AddColumn(_gridPatients, Localization2.UiStrings.fxl(), Localization2.UiStrings.iGj(), 130);
            FormKit.AddColumn(_gridPatients, Localization2.UiStrings.iGK(), Localization2.UiStrings.iGk(), 140);
            FormKit.AddColumn(_gridPatients, Localization2.UiStrings.iGL(), Localization2.UiStrings.GQV(), 90);
            FormKit.AddColumn(_gridPatients, Localization2.UiStrings.iGl(), Localization2.UiStrings.iGM(), 110);
            // This handler is the only path from the grid into the form.
            _gridPatients.SelectionChanged += PatientsGrid_SelectionChanged;

            var gridBorder = FormKit.Card(new Thickness(10), cornerRadius: 8, content: _gridPatients);
            gridBorder.Margin = new Thickness(0, 10, 0, 0);
            Grid.SetRow(gridBorder, 2);
            root.Children.Add(gridBorder);

            return root;
        }

        /// <summary>
        /// Builds the doctors tab with the same structure as the patients tab, but its form card
        /// has only two rows for five fields.
        /// </summary>
        private UIElement BuildDoctorsTab()
        {
            var root = new Grid { Margin = new Thickness(12) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid.SetRow(FormKit.SectionTitle(Localization2.UiStrings.iGm()), 0);
            root.Children.Add(FormKit.SectionTitle(Localization2.UiStrings.iGm()));

            var card = new Grid { Margin = new Thickness(0, 10, 0, 10) };
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var d1 = FormKit.Field(Localization2.UiStrings.iGN(), out _txtDoctorName);
            Grid.SetColumn(d1, 0); Grid.SetRow(d1, 0);
            var d2 = FormKit.Field(Localization2.UiStrings.iGn(), out _txtSpecialty);
            Grid.SetColumn(d2, 1); Grid.SetRow(d2, 0);
            var d3 = FormKit.Field(Localization2.UiStrings.iGO(), out _txtLicenseNo);
            Grid.SetColumn(d3, 2); Grid.SetRow(d3, 0);
            var d4 = FormKit.Field(Localization2.UiStrings.ia(), out _txtDoctorPhone);
            Grid.SetColumn(d4, 0); Grid.SetRow(d4, 1);
            var d5 = FormKit.Field(Localization2.UiStrings.iGo(), out _txtClinicAddress);
            Grid.SetColumn(d5, 1); Grid.SetRow(d5, 1);

            _btnSaveDoctor = FormKit.GradientPrimaryButton(Localization2.UiStrings.iGP(), 110);
            _btnSaveDoctor.Click += BtnSaveDoctor_Click;
            _btnNewDoctor = FormKit.OutlineActionButton(Localization2.UiStrings.HZ(), 90, isDanger: false);
            _btnNewDoctor.Margin = new Thickness(8, 0, 0, 0);
            _btnNewDoctor.Click += BtnNewDoctor_Click;
            var btnsPanelD = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
            btnsPanelD.Children.Add(_btnSaveDoctor);
            btnsPanelD.Children.Add(_btnNewDoctor);
            // Row 1, column 2 is the cell left free after the five fields, three in row 0 and two
            // in row 1.
            Grid.SetColumn(btnsPanelD, 2); Grid.SetRow(btnsPanelD, 1);

            card.Children.Add(d1); card.Children.Add(d2); card.Children.Add(d3);
            card.Children.Add(d4); card.Children.Add(d5); card.Children.Add(btnsPanelD);

            var cardBorder = FormKit.Card(new Thickness(10), cornerRadius: 8, content: card);
            Grid.SetRow(cardBorder, 1);
            root.Children.Add(cardBorder);

            // Doctors grid
            _gridDoctors = FormKit.MakeGrid();
            // The name and clinic address columns reuse iGN and iGo, the same strings that label
            // those form fields.
            FormKit.AddColumn(_gridDoctors, Localization2.UiStrings.ifv(), Localization2.UiStrings.iGN(), 200);
            FormKit.AddColumn(_gridDoctors, Localization2.UiStrings.iGp(), Localization2.UiStrings.iGn(), 150);
            FormKit.AddColumn(_gridDoctors, Localization2.UiStrings.iGQ(), Localization2.UiStrings.iGq(), 130);
            FormKit.AddColumn(_gridDoctors, Localization2.UiStrings.ac(), Localization2.UiStrings.aD(), 120);
            FormKit.AddColumn(_gridDoctors, Localization2.UiStrings.iGR(), Localization2.UiStrings.iGo(), 200);
            _gridDoctors.SelectionChanged += DoctorsGrid_SelectionChanged;

            var gridBorder = FormKit.Card(new Thickness(10), cornerRadius: 8, content: _gridDoctors);
            gridBorder.Margin = new Thickness(0, 10, 0, 0);
            Grid.SetRow(gridBorder, 2);
            root.Children.Add(gridBorder);

            return root;
        }

        // ── Patient handlers ──
        private void BtnSavePatient_Click(object? s, RoutedEventArgs e) => SavePatient();
        private void BtnNewPatient_Click(object? s, RoutedEventArgs e) => NewPatient();

        /// <summary>
        /// Copies the form into _currentPatient, saves it, reloads both grids, and then clears the
        /// form for a new entry.
        /// </summary>
        private void SavePatient()
        {
            try
            {
                // The fallback applies only when Text is null. Both paths are then trimmed, so
                // surrounding spaces are not stored.
                _currentPatient.PatientName = (_txtPatientName.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                _currentPatient.Phone = (_txtPatientPhone.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                _currentPatient.NationalID = (_txtNationalID.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                _currentPatient.InsuranceCardNo = (_txtInsuranceCardNo.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                // Empty text saves 0. Other text that does not parse under the current culture
                // stops the save, and the catch below shows the warning.
                if (!decimal.TryParse(_txtCoveragePercent.Text, out decimal cp) && !string.IsNullOrWhiteSpace(_txtCoveragePercent.Text))
                    throw new FormatException(RalveDor.Classes.MelroliaAmountFormat.InvalidNumberMessage);
                // When TryParse fails, cp is 0, which is where the empty-text 0 comes from. If the
                // throw above fires, the four text values have already been written into
                // _currentPatient, but nothing reaches the service.
                _currentPatient.InsuranceCoveragePercent = cp;
                // Same rule as the coverage percent: empty text saves a limit of 0.
                if (!decimal.TryParse(_txtMaxLimit.Text, out decimal ml) && !string.IsNullOrWhiteSpace(_txtMaxLimit.Text))
                    throw new FormatException(RalveDor.Classes.MelroliaAmountFormat.InvalidNumberMessage);
                _currentPatient.InsuranceMaxLimit = ml;
                // Chronic diseases and allergies are stored exactly as typed, with no trimming and
                // no null fallback, unlike the four fields above.
                _currentPatient.ChronicDiseases = _txtChronicDiseases.Text;
                _currentPatient.Allergies = _txtAllergies.Text;
                // LoadData and NewPatient run only after the service returns. If it throws, both
                // are skipped and the form keeps the user's input for another try.
                _patientService.SavePatient(_currentPatient);
                LoadData();
                NewPatient();
            }
            catch (Exception ex)
            {
                // Any exception from the number checks or from the service ends up here. Its
                // message is shown as a warning, and the control stays usable.
                MessageBox.Show(ex.Message, Localization2.UiStrings.aL(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void NewPatient()
        {
            // A fresh DTO means the next save builds a new record and does not write into the one
            // last selected or saved.
            _currentPatient = new PharmacyPatientDto();
            _txtPatientName.Text = string.Empty;
            _txtPatientPhone.Text = string.Empty;
            _txtNationalID.Text = string.Empty;
            _txtInsuranceCardNo.Text = string.Empty;
            _txtCoveragePercent.Text = string.Empty;
            _txtMaxLimit.Text = string.Empty;
            _txtChronicDiseases.Text = string.Empty;
            _txtAllergies.Text = string.Empty;
        }

        // ── Doctor handlers ──
        private void BtnSaveDoctor_Click(object? s, RoutedEventArgs e) => SaveDoctor();
        private void BtnNewDoctor_Click(object? s, RoutedEventArgs e) => NewDoctor();

        /// <summary>
        /// Follows the same steps as SavePatient. The doctor form has no numeric fields, so any
        /// exception here comes from the service call.
        /// </summary>
        private void SaveDoctor()
        {
            try
            {
                _currentDoctor.DoctorName = (_txtDoctorName.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                _currentDoctor.Specialty = (_txtSpecialty.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                _currentDoctor.LicenseNo = (_txtLicenseNo.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                _currentDoctor.Phone = (_txtDoctorPhone.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                _currentDoctor.ClinicAddress = (_txtClinicAddress.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                _doctorService.SaveDoctor(_currentDoctor);
                LoadData();
                NewDoctor();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Localization2.UiStrings.aL(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void NewDoctor()
        {
            // Starts a blank doctor record and empties the five doctor fields. Grid selection is
            // left as it is.
            _currentDoctor = new PharmacyDoctorDto();
            _txtDoctorName.Text = string.Empty;
            _txtSpecialty.Text = string.Empty;
            _txtLicenseNo.Text = string.Empty;
            _txtDoctorPhone.Text = string.Empty;
            _txtClinicAddress.Text = string.Empty;
        }

        private void LoadData()
        {
            // Patients are loaded by a search with EmptyValueText as the term, and doctors through
            // GetActiveDoctors. Both grids are reloaded on every call, even after a save on only
            // one tab.
            _gridPatients.ItemsSource = _patientService.SearchPatients(Localization2.UiStrings.EmptyValueText());
            _gridDoctors.ItemsSource = _doctorService.GetActiveDoctors();
        }

        private void PatientsGrid_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            // When the grid has no selection, SelectedItem is null, the type check fails, and the
            // form keeps its current text and record.
            if (_gridPatients.SelectedItem is PharmacyPatientDto p)
            {
                // The selected row object becomes the current record, so the next save writes the
                // form into it.
                _currentPatient = p;
                _txtPatientName.Text = p.PatientName;
                _txtPatientPhone.Text = p.Phone;
                _txtNationalID.Text = p.NationalID;
                _txtInsuranceCardNo.Text = p.InsuranceCardNo;
                // The format from HTR() must give text that decimal.TryParse in SavePatient can
                // read back, or saving the record unchanged would stop with a warning.
                _txtCoveragePercent.Text = p.InsuranceCoveragePercent.ToString(Localization2.UiStrings.HTR());
                // Uses the same HTR() format as the coverage percent, so this value must also be
                // readable by the parse in SavePatient.
                _txtMaxLimit.Text = p.InsuranceMaxLimit.ToString(Localization2.UiStrings.HTR());
                _txtChronicDiseases.Text = p.ChronicDiseases;
                _txtAllergies.Text = p.Allergies;
            }
        }

        private void DoctorsGrid_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            if (_gridDoctors.SelectedItem is PharmacyDoctorDto d)
            {
                // As on the patients tab, the selected doctor becomes the target of the next
                // SaveDoctor.
                _currentDoctor = d;
                _txtDoctorName.Text = d.DoctorName;
                _txtSpecialty.Text = d.Specialty;
                _txtLicenseNo.Text = d.LicenseNo;
                _txtDoctorPhone.Text = d.Phone;
                _txtClinicAddress.Text = d.ClinicAddress;
            }
        }
    }
}
