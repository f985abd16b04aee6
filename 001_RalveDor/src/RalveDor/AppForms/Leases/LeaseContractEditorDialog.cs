// LeaseContractEditorDialog — Create / edit a Lease Contract header (the **lessor** side).
// Captures all PV inputs: lessor, cost center, start date, term, periodic conversion,
// payment, rate (with a live PV preview), IDC, lease incentives, restoration obligation.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppClasses.Leases;
using static RalveDor.AppClasses.Leases.Ifrs16LeaseEngine;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using Localization2;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Leases
{
    /// <summary>
    /// Static builder for a modal lease contract editor. The static fields are shared by every
    /// call. ShowDialog builds the whole window in code: dropdowns filled from the database, text
    /// inputs for the money and rate values, and a preview card that is recomputed on each edit. On
    /// save, the same parameter builder used by the preview supplies the values passed to the lease
    /// service.
    /// </summary>
    public static class LeaseContractEditorDialog
    {
        /// <summary>
        /// One shared database helper. The three Load methods use it to fill the lessor, class and
        /// cost-center dropdowns each time the dialog opens.
        /// </summary>
        private static readonly DatabaseAccess _db = new DatabaseAccess();
        /// <summary>
        /// One shared service instance. It receives the save call with the contract id, so a
        /// positive id updates a contract and any other id adds one.
        /// </summary>
        private static readonly LeaseService _leaseService = new LeaseService();

        /// <summary>
        /// Blocks until the window closes, because Window.ShowDialog is modal. The onSaved callback
        /// runs only after a successful save, once the window is already closed, and may be null.
        /// The contractId value only chooses the window title and is passed to the save call; the
        /// form itself always opens with default values.
        /// </summary>
        public static void ShowDialog(Window owner, int contractId, int userId,
            Action<LeaseService.OperationResult> onSaved)
        {
            Window win = new Window
            {
                Title = contractId > 0 ? LangManager.GetStr("TitleEditLease") : LangManager.GetStr("TitleAddLease"),
                Width = 720, Height = 720,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = FormKit.UiFont(),
                Background = FormKit.SoftBackgroundBrush(),
                Owner = owner,
                ShowInTaskbar = false,
                ResizeMode = ResizeMode.NoResize
            };

            ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel root = new StackPanel { Margin = new Thickness(16) };
            scroll.Content = root;

            Border info = FormKit.InfoBar(new TextBlock
            {
                Text = LangManager.GetStr("MsgLeaseHeaderInfo"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            });
            info.Margin = new Thickness(0, 0, 0, 10);
            root.Children.Add(info);

            // The title box starts with a localized default text. Save trims it and refuses a
            // blank result, so a title made only of spaces is rejected.
            root.Children.Add(FormKit.Field(LangManager.GetStr("HdrTitle"), out TextBox txtTitle));
            txtTitle.Text = LangManager.GetStr("PjtLeaseNewRow");

            // Lessor (partner)
            StackPanel lessorPanel = FormKit.FieldBase(LangManager.GetStr("HdrPartner"));
            ComboBox cmbLessor = new ComboBox { Height = 36, Background = Brushes.White, Margin = new Thickness(0, 4, 0, 8) };
            // Items are LessorItem objects rather than strings. The ComboBox shows each one
            // through its ToString, and save reads the Id back from SelectedItem.
            foreach (LessorItem l in LoadLessors()) cmbLessor.Items.Add(l);
            // The first lessor is preselected when any exist. If the query returns no rows,
            // nothing is selected and save stops with the select-lessor warning.
            if (cmbLessor.Items.Count > 0) cmbLessor.SelectedIndex = 0;
            lessorPanel.Children.Add(cmbLessor);
            root.Children.Add(lessorPanel);

            // Lease class
            StackPanel classPanel = FormKit.FieldBase(LangManager.GetStr("LblLeaseClass"));
            ComboBox cmbClass = new ComboBox { Height = 36, Background = Brushes.White, Margin = new Thickness(0, 4, 0, 8) };
            foreach (ClassItem c in LoadLeaseClasses()) cmbClass.Items.Add(c);
            // With no classes loaded, SelectedItem stays null and save falls back to class id 0.
            if (cmbClass.Items.Count > 0) cmbClass.SelectedIndex = 0;
            classPanel.Children.Add(cmbClass);
            root.Children.Add(classPanel);

            // Cost center + Start date
            Grid gCenterStart = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            gCenterStart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gCenterStart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            gCenterStart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel centerPanel = FormKit.FieldBase(LangManager.GetStr("LblCostCenter"));
            ComboBox cmbCenter = new ComboBox { Height = 36, Background = Brushes.White, Margin = new Thickness(0, 4, 0, 0) };
            System.Collections.Generic.List<CenterItem> centers = LoadCostCenters();
            // A sentinel item with Id 0 goes first, so index 0 is always valid. Choosing it saves
            // cost center 0, meaning no cost center.
            cmbCenter.Items.Add(new CenterItem { Id = 0, Name = LangManager.GetStr("LblNoCostCenter") });
            foreach (CenterItem cc in centers) cmbCenter.Items.Add(cc);
            cmbCenter.SelectedIndex = 0;
            centerPanel.Children.Add(cmbCenter);
            Grid.SetColumn(centerPanel, 0);
            gCenterStart.Children.Add(centerPanel);

            StackPanel startPanel = FormKit.FieldBase(LangManager.GetStr("LblLeaseStart"));
            // Defaults to today. If the picker is cleared, BuildParams also falls back to today.
            DatePicker dpStart = new DatePicker { SelectedDate = DateTime.Today, Height = 36, Margin = new Thickness(0, 4, 0, 0) };
            startPanel.Children.Add(dpStart);
            Grid.SetColumn(startPanel, 2);
            gCenterStart.Children.Add(startPanel);

            root.Children.Add(gCenterStart);

            // Term, payment, frequency, rate
            Grid g = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // Star columns 0, 2, 4 and 6 hold the term, frequency, payment and rate fields. The
            // fixed 10-unit columns between them are only gutters.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel termPanel = FormKit.FieldBase(LangManager.GetStr("HdrTerm"));
            // Term is in months. An empty, non-numeric, zero or negative entry is replaced by 36
            // in BuildParams, so the preview never runs with a zero term.
            TextBox txtTerm = new TextBox { Text = "36", Height = 36, Margin = new Thickness(0, 4, 0, 0) };
            termPanel.Children.Add(txtTerm);
            Grid.SetColumn(termPanel, 0);
            g.Children.Add(termPanel);

            StackPanel freqPanel = FormKit.FieldBase(LangManager.GetStr("HdrFrequency"));
            ComboBox cmbFreq = new ComboBox { Height = 36, Background = Brushes.White, Margin = new Thickness(0, 4, 0, 0) };
            // Months is the number of months per payment. BuildParams uses it to convert the
            // annual rate into a rate per payment period.
            cmbFreq.Items.Add(new FrequencyItem { Months = 1, Name = LangManager.GetStr("LblMonthly") });
            cmbFreq.Items.Add(new FrequencyItem { Months = 3, Name = LangManager.GetStr("LblQuarterly") });
            cmbFreq.Items.Add(new FrequencyItem { Months = 6, Name = LangManager.GetStr("LblSemiAnn") });
            cmbFreq.Items.Add(new FrequencyItem { Months = 12, Name = LangManager.GetStr("LblAnnual") });
            cmbFreq.SelectedIndex = 0;
            freqPanel.Children.Add(cmbFreq);
            Grid.SetColumn(freqPanel, 2);
            g.Children.Add(freqPanel);

            StackPanel pmtPanel = FormKit.FieldBase(LangManager.GetStr("HdrPayment"));
            TextBox txtPmt = new TextBox { Text = "0.000", Height = 36, Margin = new Thickness(0, 4, 0, 0) };
            pmtPanel.Children.Add(txtPmt);
            Grid.SetColumn(pmtPanel, 4);
            g.Children.Add(pmtPanel);

            StackPanel ratePanel = FormKit.FieldBase(LangManager.GetStr("HdrRate"));
            // Annual rate in percent, for example 9.000 meaning 9%, parsed with the invariant
            // culture, so the decimal separator is a dot.
            TextBox txtRate = new TextBox { Text = "9.000", Height = 36, Margin = new Thickness(0, 4, 0, 0) };
            ratePanel.Children.Add(txtRate);
            Grid.SetColumn(ratePanel, 6);
            g.Children.Add(ratePanel);

            root.Children.Add(g);

            // Advance + Short-term exemption checkboxes
            StackPanel checkRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // The advance flag is passed to the engine as IsAdvance. Both boxes are wired to
            // Checked and Unchecked so the preview follows either change.
            CheckBox chkAdvance = new CheckBox { Content = LangManager.GetStr("CkLeaseAdvance"), Margin = new Thickness(0, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center };
            CheckBox chkExempt = new CheckBox { Content = LangManager.GetStr("LblShortTermExempt"), VerticalAlignment = VerticalAlignment.Center };
            checkRow.Children.Add(chkAdvance);
            checkRow.Children.Add(chkExempt);
            root.Children.Add(checkRow);

            // IDC + Incentives + RestorationObl
            Grid gCosts = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            gCosts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gCosts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            gCosts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gCosts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            gCosts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel idcPanel = FormKit.FieldBase(LangManager.GetStr("LblInitialDirectCosts"));
            // IDC, incentives and restoration all parse the same way as the payment: text that
            // does not parse becomes 0 rather than raising an error.
            TextBox txtDirCost = new TextBox { Text = "0.000", Height = 36, Margin = new Thickness(0, 4, 0, 0) };
            idcPanel.Children.Add(txtDirCost);
            Grid.SetColumn(idcPanel, 0);
            gCosts.Children.Add(idcPanel);

            StackPanel incPanel = FormKit.FieldBase(LangManager.GetStr("LblLeaseIncentives"));
            TextBox txtIncentive = new TextBox { Text = "0.000", Height = 36, Margin = new Thickness(0, 4, 0, 0) };
            incPanel.Children.Add(txtIncentive);
            Grid.SetColumn(incPanel, 2);
            gCosts.Children.Add(incPanel);

            StackPanel restPanel = FormKit.FieldBase(LangManager.GetStr("LblRestorationObligation"));
            TextBox txtRestoration = new TextBox { Text = "0.000", Height = 36, Margin = new Thickness(0, 4, 0, 0) };
            restPanel.Children.Add(txtRestoration);
            Grid.SetColumn(restPanel, 4);
            gCosts.Children.Add(restPanel);

            root.Children.Add(gCosts);

            // Live PV preview card
            Border pvCard = new Border
            {
                Background = Brushes.White,
                BorderBrush = FormKit.PrimaryBrush(),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 6, 0, 14)
            };
            StackPanel pvStack = new StackPanel();
            TextBlock pvHeader = new TextBlock
            {
                Text = LangManager.GetStr("LblPreview"),
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush(),
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 8)
            };
            pvStack.Children.Add(pvHeader);

            Grid pvGrid = new Grid();
            pvGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pvGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pvGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Each stat card starts at "0" and is overwritten by recalc. Keep these references,
            // because UpdateStat writes into them by position.
            Border statPv = Stat(LangManager.GetStr("LblPresentValue"), "0", FormKit.PrimaryBrush());
            Border statRou = Stat(LangManager.GetStr("LblRouValue"), "0", FormKit.SuccessBrush());
            Border statDep = Stat(LangManager.GetStr("PvMonthlyDep"), "0", FormKit.TextBrush());
            Grid.SetColumn(statPv, 0); Grid.SetColumn(statRou, 1); Grid.SetColumn(statDep, 2);
            pvGrid.Children.Add(statPv); pvGrid.Children.Add(statRou); pvGrid.Children.Add(statDep);
            pvStack.Children.Add(pvGrid);

            Grid pvGrid2 = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            pvGrid2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pvGrid2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pvGrid2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Second row of preview figures, filled from the same schedule result as the first
            // row.
            Border statInt = Stat(LangManager.GetStr("PvTotalInterest"), "0", FormKit.DangerBrush());
            Border statTotalPmt = Stat(LangManager.GetStr("PvTotalPayments"), "0", FormKit.TextBrush());
            Border statY1Int = Stat(LangManager.GetStr("PvYear1Interest"), "0", FormKit.MutedBrush());
            Grid.SetColumn(statInt, 0); Grid.SetColumn(statTotalPmt, 1); Grid.SetColumn(statY1Int, 2);
            pvGrid2.Children.Add(statInt); pvGrid2.Children.Add(statTotalPmt); pvGrid2.Children.Add(statY1Int);
            pvStack.Children.Add(pvGrid2);

            pvCard.Child = pvStack;
            root.Children.Add(pvCard);

            // Wire live recalculation to every input change.
            Action recalc = () =>
            {
                try
                {
                    LeaseScheduleResult r = Ifrs16LeaseEngine.ComputeSchedule(BuildParams(txtTerm, txtPmt, txtRate, cmbFreq,
                        txtDirCost, txtIncentive, txtRestoration, chkAdvance, dpStart, chkExempt));
                    UpdateStat(statPv, r.InitialLiability.ToString("N3") + " " + LangManager.GetStr("SarCur"));
                    UpdateStat(statRou, r.InitialRouCost.ToString("N3") + " " + LangManager.GetStr("SarCur"));
                    UpdateStat(statDep, r.MonthlyDepreciation.ToString("N3") + " " + LangManager.GetStr("SarCur"));
                    UpdateStat(statInt, r.TotalInterest.ToString("N3") + " " + LangManager.GetStr("SarCur"));
                    UpdateStat(statTotalPmt, r.TotalPayments.ToString("N3") + " " + LangManager.GetStr("SarCur"));
                    UpdateStat(statY1Int, r.Year1Interest.ToString("N3") + " " + LangManager.GetStr("SarCur"));
                }
                catch { /* form still half-filled */ }
            };
            // Every input that feeds BuildParams is wired here, so a control added to BuildParams
            // also needs a handler or the preview will lag behind it. The notes and title boxes
            // are not inputs to the computation.
            txtTerm.TextChanged += (_, __) => recalc();
            txtPmt.TextChanged += (_, __) => recalc();
            txtRate.TextChanged += (_, __) => recalc();
            txtDirCost.TextChanged += (_, __) => recalc();
            txtIncentive.TextChanged += (_, __) => recalc();
            txtRestoration.TextChanged += (_, __) => recalc();
            cmbFreq.SelectionChanged += (_, __) => recalc();
            chkAdvance.Checked += (_, __) => recalc();
            chkAdvance.Unchecked += (_, __) => recalc();
            chkExempt.Checked += (_, __) => recalc();
            chkExempt.Unchecked += (_, __) => recalc();
            dpStart.SelectedDateChanged += (_, __) => recalc();
            // One run after wiring fills the card with the defaults (36 months, monthly, 0
            // payment, 9%) before the window is shown.
            recalc();

            // Notes
            root.Children.Add(FormKit.Field(LangManager.GetStr("LblNotes"), out TextBox txtNotes));

            // Actions
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            Button btnSave = FormKit.ActionButton(LangManager.GetStr("BtnSaveLease"), FormKit.SuccessBrush(), Brushes.White, 160);
            Button btnCancel = FormKit.ActionButton(LangManager.GetStr("BtnCloseTxt"), Brushes.White, FormKit.TextBrush(), 90);
            btnCancel.Margin = new Thickness(10, 0, 0, 0);
            // Closes without saving, and onSaved is not called.
            btnCancel.Click += (_, __) => win.Close();

            // Validates in order: title first, then lessor. Each failure shows a warning and
            // returns with the window still open. Class and cost center are optional and become 0
            // when missing.
            btnSave.Click += (_, __) =>
            {
                string title = txtTitle.Text.Trim();
                if (string.IsNullOrWhiteSpace(title))
                {
                    MessageBox.Show(win, LangManager.GetStr("MsgLeaseTitleRequired"), LangManager.GetStr("AppName"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                LessorItem lessor = cmbLessor.SelectedItem as LessorItem;
                if (lessor == null)
                {
                    MessageBox.Show(win, LangManager.GetStr("MsgSelectLeaseLessor"), LangManager.GetStr("AppName"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                int classId = (cmbClass.SelectedItem as ClassItem)?.Id ?? 0;
                int costCenterId = (cmbCenter.SelectedItem as CenterItem)?.Id ?? 0;
                // Uses the same BuildParams as the preview, so the saved values match the figures
                // the user last saw, including the 36-month and zero fallbacks for bad input.
                LeaseParameters p = BuildParams(txtTerm, txtPmt, txtRate, cmbFreq,
                    txtDirCost, txtIncentive, txtRestoration, chkAdvance, dpStart, chkExempt);

                LeaseService.OperationResult result = _leaseService.SaveLeaseContract(
                    contractId, title, lessor.Id, classId, costCenterId, p, txtNotes.Text.Trim(), userId);

                // On success the window closes before onSaved runs, so the callback can refresh
                // its owner without this dialog on top. On failure the window stays open with the
                // user's input intact.
                if (result.Success)
                {
                    MessageBox.Show(win, result.Message, LangManager.GetStr("OkTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                    win.Close();
                    onSaved?.Invoke(result);
                }
                else
                {
                    MessageBox.Show(win, result.Message, LangManager.GetStr("ErrSaveTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            actions.Children.Add(btnSave);
            actions.Children.Add(btnCancel);
            root.Children.Add(actions);

            win.Content = scroll;
            win.ShowDialog();
        }

        /// <summary>
        /// Builds a small label-and-value card. UpdateStat depends on this layout: a StackPanel
        /// child whose second element is the value TextBlock.
        /// </summary>
        private static Border Stat(string label, string val, Brush fg)
        {
            Border card = new Border
            {
                Background = FormKit.SoftBackgroundBrush(),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8),
                Margin = new Thickness(4)
            };
            StackPanel s = new StackPanel();
            TextBlock lbl = new TextBlock { Text = label, FontSize = 11, Foreground = FormKit.MutedBrush() };
            TextBlock valueText = new TextBlock { Text = val, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = fg, Margin = new Thickness(0, 2, 0, 0) };
            s.Children.Add(lbl); s.Children.Add(valueText);
            card.Child = s;
            return card;
        }

        private static void UpdateStat(Border card, string val)
        {
            // Pattern checks make the update do nothing if the card layout changes, instead of
            // throwing. A changed layout would therefore freeze the figure silently.
            if (card.Child is StackPanel s && s.Children.Count > 1 && s.Children[1] is TextBlock tb)
                tb.Text = val;
        }

        /// <summary>
        /// Turns raw control text into engine parameters and never throws on bad numbers: decimals
        /// that fail to parse are 0. NumberStyles.Any with the invariant culture reads "1,250.5" as
        /// 1250.5, because the comma is taken as a thousands separator.
        /// </summary>
        private static LeaseParameters BuildParams(TextBox txtTerm, TextBox txtPmt, TextBox txtRate, ComboBox cmbFreq,
            TextBox txtDirCost, TextBox txtIncentive, TextBox txtRestoration,
            CheckBox chkAdvance, DatePicker dpStart, CheckBox chkExempt)
        {
            int.TryParse(txtTerm.Text.Trim(), out int term);
            if (term <= 0) term = 36;
            // Falls back to monthly if no frequency is selected, which keeps the rate conversion
            // below from dividing by zero.
            int freqMonths = (cmbFreq.SelectedItem as FrequencyItem)?.Months ?? 1;
            decimal.TryParse(txtPmt.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal pmt);
            decimal.TryParse(txtRate.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal annualRate);
            decimal.TryParse(txtDirCost.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal idc);
            decimal.TryParse(txtIncentive.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal incentives);
            decimal.TryParse(txtRestoration.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal restoration);

            return new LeaseParameters
            {
                LeaseTermMonths = term,
                PaymentFrequencyMonths = freqMonths,
                PeriodicPayment = pmt,
                AnnualDiscountRatePercent = annualRate,
                /* PeriodicDiscountRatePercent: convert annual → periodic */
                PeriodicDiscountRatePercent = freqMonths == 1
                    ? annualRate / 12m
                    : annualRate / 100m / (12m / freqMonths) * 100m,
                IsAdvance = chkAdvance.IsChecked == true,
                InitialDirectCosts = idc,
                LeaseIncentives = incentives,
                RestorationObligation = restoration,
                StartDate = dpStart.SelectedDate ?? DateTime.Today,
                IsExempt = chkExempt.IsChecked == true,
                ExemptionReason = chkExempt.IsChecked == true ? LangManager.GetStr("LblShortTermLease") : ""
            };
        }

        /// <summary>
        /// Display wrapper for a lessor row. ToString joins code and name with the shared
        /// separator, which is the text the ComboBox shows.
        /// </summary>
        private sealed class LessorItem
        {
            public int Id { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            public override string ToString() { return Code + UiStrings.PayTypeSeparator() + Name; }
        }

        private sealed class ClassItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Pairs a payment interval in months with its localized label. Only Months reaches the
        /// engine.
        /// </summary>
        private sealed class FrequencyItem
        {
            public int Months { get; set; }
            public string Name { get; set; }
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Id 0 is reserved for the no-cost-center entry added in ShowDialog, so database rows are
        /// expected to use other ids.
        /// </summary>
        private sealed class CenterItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Both the SQL text and the column names come from LangManager keys. A null table gives an
        /// empty list. Convert.ToInt32 throws on a DBNull id, while Convert.ToString turns a DBNull
        /// code or name into an empty string.
        /// </summary>
        private static System.Collections.Generic.List<LessorItem> LoadLessors()
        {
            System.Collections.Generic.List<LessorItem> list = new System.Collections.Generic.List<LessorItem>();
            string sql = LangManager.GetStr("SqlLeaseLessorsList");
            using (System.Data.DataTable dt = _db.GetData(sql, null))
            {
                if (dt != null)
                    foreach (System.Data.DataRow r in dt.Rows)
                        list.Add(new LessorItem
                        {
                            Id = Convert.ToInt32(r[LangManager.GetStr("ColId")]),
                            Code = Convert.ToString(r[LangManager.GetStr("ColCode")]),
                            Name = Convert.ToString(r[LangManager.GetStr("ColName")])
                        });
            }
            return list;
        }

        /// <summary>
        /// Same pattern as LoadLessors, but the id column name comes from the LblClassId key rather
        /// than ColId.
        /// </summary>
        private static System.Collections.Generic.List<ClassItem> LoadLeaseClasses()
        {
            System.Collections.Generic.List<ClassItem> list = new System.Collections.Generic.List<ClassItem>();
            string sql = LangManager.GetStr("SqlLeaseClassesList");
            using (System.Data.DataTable dt = _db.GetData(sql, null))
            {
                if (dt != null)
                    foreach (System.Data.DataRow r in dt.Rows)
                        list.Add(new ClassItem
                        {
                            Id = Convert.ToInt32(r[LangManager.GetStr("LblClassId")]),
                            Name = Convert.ToString(r[LangManager.GetStr("ColName")])
                        });
            }
            return list;
        }

        /// <summary>
        /// Same pattern again. The display name is read from the column named by the LblBranchName
        /// key, and the sentinel entry is added by the caller, not here.
        /// </summary>
        private static System.Collections.Generic.List<CenterItem> LoadCostCenters()
        {
            System.Collections.Generic.List<CenterItem> list = new System.Collections.Generic.List<CenterItem>();
            string sql = LangManager.GetStr("SqlLeaseCostCentersList");
            using (System.Data.DataTable dt = _db.GetData(sql, null))
            {
                if (dt != null)
                    foreach (System.Data.DataRow r in dt.Rows)
                        list.Add(new CenterItem
                        {
                            Id = Convert.ToInt32(r[LangManager.GetStr("ColId")]),
                            Name = Convert.ToString(r[LangManager.GetStr("LblBranchName")])
                        });
            }
            return list;
        }
    }
}
