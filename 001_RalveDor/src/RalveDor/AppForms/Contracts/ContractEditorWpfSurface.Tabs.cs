/*
 * Builds the contract editor's combo-source arrays, the project bar, the editable lines and
 * payment-schedule grids, the read-only amendments and audit grids, the text preview and
 * attachments tabs, and the lifecycle action handlers. Lines and milestones are edited through row
 * wrappers held in collections bound to DataGrids; after each edit a deferred callback renumbers
 * and re-totals, and the Collect methods commit the pending edit and rebuild models numbered by
 * position. The amendment, body and project-creation dialogs run modally. After the amendment and
 * body dialogs close, the contract is re-read from _doc's id; after a new project is created, the
 * project list is reloaded. Lifecycle actions pass a service call to RunContractOperation. The
 * text, attachments and audit tabs refresh themselves each time they become visible.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.Attachments;
using RalveDor.AppForms.Projects;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Contracts
{
    // The pieces of the editor its other parts call and the first commit lacks: the combo sources in
    // enum order, the project bar, the lines / schedule / amendments / text / attachments / audit tabs,
    // and the lifecycle actions, each run through the contract services. Captions are text keys
    // (ContractCatalog.Text returns its key).
    public partial class ContractEditorWpfSurface : Grid
    {
        // ------------------------------------------------------------------ combo sources
        // Index i of each list matches the enum value the loader and CopyFormToHeader map it to.

        /// <summary>Activity codes in the service's order; an unknown code selects the last (Other).</summary>
        private static readonly string[] ActivityCodes = ContractActivityCodes.All;
        /// <summary>
        /// Built by mapping every code through ContractActivityCodes.ToArabic, so ActivityNames[i]
        /// is the caption of ActivityCodes[i] and both arrays always have the same length.
        /// </summary>
        private static readonly string[] ActivityNames = ActivityCodes.Select(ContractActivityCodes.ToArabic).ToArray();
        /// <summary>
        /// Index 0 is Sale and index 1 is Purchase.
        /// </summary>
        private static readonly string[] DirectionNames =
            { ContractDisplay.DirectionName(ContractDirection.Sale), ContractDisplay.DirectionName(ContractDirection.Purchase) };
        private static readonly string[] RecognitionNames =
        {
            ContractDisplay.RecognitionModeName(ContractRecognitionMode.OverTime), ContractDisplay.RecognitionModeName(ContractRecognitionMode.PointInTime),
            ContractDisplay.RecognitionModeName(ContractRecognitionMode.StraightLine), ContractDisplay.RecognitionModeName(ContractRecognitionMode.Silent)
        };
        /// <summary>
        /// Index 1 is UnitPrice; OnLinesEdited relies on this when it tests
        /// _cboPricing.SelectedIndex == 1 to decide whether the contract value follows the lines.
        /// </summary>
        private static readonly string[] PricingNames =
        {
            ContractDisplay.PricingModeName(ContractPricingMode.LumpSum), ContractDisplay.PricingModeName(ContractPricingMode.UnitPrice),
            ContractDisplay.PricingModeName(ContractPricingMode.CostPlus), ContractDisplay.PricingModeName(ContractPricingMode.IndependentPricing)
        };
        /// <summary>Index 0 is "none"; index n is release value n.</summary>
        private static readonly string[] RetentionReleaseNames =
            { ContractDisplay.WarrantyStartName(null), ContractRetentionRelease.AllAtFinalAcceptance.ToString(), ContractRetentionRelease.TwoHalves.ToString() };
        /// <summary>Index 0 is "none"; index n is trigger value n.</summary>
        private static readonly string[] WarrantyStartNames =
        {
            ContractDisplay.WarrantyStartName(null), ContractDisplay.WarrantyStartName(ContractWarrantyStartTrigger.Handover),
            ContractDisplay.WarrantyStartName(ContractWarrantyStartTrigger.FinalAcceptance), ContractDisplay.WarrantyStartName(ContractWarrantyStartTrigger.Signing)
        };

        /// <summary>
        /// A plain List that raises no change notifications, which is why ReloadAmendments sets the
        /// grid's ItemsSource to null and back after refilling it.
        /// </summary>
        private readonly List<AmendmentRow> _amendmentRows = new List<AmendmentRow>();

        /// <summary>
        /// Every toolbar button is built here: a secondary button captioned through
        /// ContractCatalog.Text, at least 80 wide, with a right and bottom margin of 6 so buttons
        /// keep apart when the WrapPanel wraps them.
        /// </summary>
        private static Button BarButton(string key, RoutedEventHandler click)
        {
            Button b = FormKit.SecondaryButton(ContractCatalog.Text(key), 0);
            b.MinWidth = 80;
            b.Margin = new Thickness(0, 0, 6, 6);
            b.Click += click;
            return b;
        }

        /// <summary>
        /// A width of 0 or less gives a star width, so that column takes the space left over;
        /// Description and Title pass 0. The LostFocus trigger writes the typed text into the row
        /// only when the cell loses focus or the edit is committed.
        /// </summary>
        private static DataGridTextColumn TextColumn(string path, string key, double width, bool readOnly = false)
        {
            return new DataGridTextColumn
            {
                Header = ContractCatalog.Text(key),
                Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
                Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
                IsReadOnly = readOnly
            };
        }

        /// <summary>
        /// The column offers plain strings from one of the name arrays, and the bound row property
        /// receives the chosen string itself, not an index. PropertyChanged writes it as soon as
        /// the selection changes.
        /// </summary>
        private static DataGridComboBoxColumn ChoiceColumn(string path, string key, IEnumerable<string> items, double width)
        {
            return new DataGridComboBoxColumn
            {
                Header = ContractCatalog.Text(key),
                ItemsSource = items,
                SelectedItemBinding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(width)
            };
        }

        /// <summary>
        /// The grid is added after the bar and footer so that, as the DockPanel's last child, it
        /// fills the space between them; a null footer is simply left out.
        /// </summary>
        private static UIElement Framed(UIElement bar, UIElement grid, UIElement footer)
        {
            var dock = new DockPanel { Margin = new Thickness(4, 8, 4, 8) };
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);
            if (footer != null) { DockPanel.SetDock(footer, Dock.Bottom); dock.Children.Add(footer); }
            dock.Children.Add(grid);
            return dock;
        }

        /// <summary>
        /// Moves the selected row by step and reselects it at its new index, so repeated clicks
        /// keep moving the same row. It does nothing when nothing is selected or the target falls
        /// outside the list (index 0 with step -1 gives target -1). Callers renumber afterwards.
        /// </summary>
        private static void Move<T>(System.Collections.ObjectModel.ObservableCollection<T> rows, DataGrid grid, int step)
        {
            int index = grid.SelectedIndex;
            int target = index + step;
            if (index < 0 || target < 0 || target >= rows.Count) return;
            rows.Move(index, target);
            grid.SelectedIndex = target;
        }

        // ------------------------------------------------------------------ project bar

        private FrameworkElement BuildProjectBar(FrameworkElement projectField)
        {
            // Puts the caller's project field above a row holding the two project buttons, and
            // keeps both buttons in fields for UpdateProjectControls and RefreshProjectLink.
            var panel = new StackPanel();
            panel.Children.Add(projectField);
            var buttons = new WrapPanel();
            _btnNewProject = BarButton("NewProject", (s, e) => CreateProjectForContract());
            _btnLinkProject = BarButton("LinkProject", (s, e) => LinkSelectedProject());
            buttons.Children.Add(_btnNewProject);
            buttons.Children.Add(_btnLinkProject);
            panel.Children.Add(buttons);
            return panel;
        }

        private void CreateProjectForContract()
        {
            // A result of 0 or less means no project was created, so nothing changes.
            int centerId = FrmProjectFileWpfHost.OpenNewProjectDialog(_owner);
            if (centerId <= 0) return;
            // The list is reloaded before selecting so the new project's id is already among the
            // combo items.
            LoadProjects();
            SelectComboItemById(_cboProject, centerId);
            RefreshProjectLink();
        }

        private void LinkSelectedProject()
        {
            // Links the project chosen in the combo through the service, run as a Save action with
            // no caption; no selection (id 0 or less) does nothing.
            int centerId = GetSelectedComboId(_cboProject);
            if (centerId <= 0) return;
            RunContractOperation(ContractAction.Save,
                () => Service.LinkProject(_doc.Header.ContractID, centerId, GetCurrentUserId()), null);
        }

        /// <summary>New projects while the terms are editable; linking once the contract is approved without a project.</summary>
        private void UpdateProjectControls(bool editable, bool canWrite)
        {
            // True only for a saved contract (ID > 0) that is no longer editable and has no
            // CenterID yet. New projects need editable terms, while linking needs this
            // approved-and-unlinked state; both also need write rights.
            bool approvedUnlinked = _doc != null && _doc.Header != null && _doc.Header.ContractID > 0
                && !editable && !_doc.Header.CenterID.HasValue;
            SetControlEnabled(_btnNewProject, editable && canWrite);
            SetControlEnabled(_btnLinkProject, approvedUnlinked && canWrite);
            // After approval the project choice stays open only for the link.
            if (approvedUnlinked && canWrite) SetControlEnabled(_cboProject, true);
        }

        private void RefreshProjectLink()
        {
            if (_doc == null || _doc.Header == null) return;
            // Same test as in UpdateProjectControls, but editability comes from
            // ContractStatusRules.IsEditable on the stored status rather than from a caller's
            // flag. It swaps the help text and shows the link button only in that state; Collapsed
            // also removes the button from the layout.
            bool approvedUnlinked = _doc.Header.ContractID > 0 && !ContractStatusRules.IsEditable(_doc.Header.Status)
                && !_doc.Header.CenterID.HasValue;
            _lblProjectHelp.Text = approvedUnlinked ? ProjectHelpLinkLater : ProjectHelpDraft;
            _btnLinkProject.Visibility = approvedUnlinked ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnPricingChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised while a document is being loaded do not recompute the value
            // field state.
            if (_loading) return;
            UpdateValueFieldState();
        }

        private void OnCurrencyChanged(object sender, SelectionChangedEventArgs e)
        {
            // While a document is being shown its stored rate stays; a user's choice takes the currency's rate.
            if (_loading) return;
            ApplyCurrencyRate();
        }

        // ------------------------------------------------------------------ lines

        private UIElement BuildLinesPanel()
        {
            // Columns bind to LineRow properties through nameof, so a renamed property breaks the
            // build rather than the binding. LineNo and LineTotal are read-only because the code
            // derives them.
            _gridLines = FormKit.MakeGrid();
            _gridLines.IsReadOnly = false;
            _gridLines.ItemsSource = _lineRows;
            _gridLines.Columns.Add(TextColumn(nameof(LineRow.LineNo), "LineNo", 60, true));
            _gridLines.Columns.Add(ChoiceColumn(nameof(LineRow.KindName), "LineKind", LineKindNames, 110));
            _gridLines.Columns.Add(TextColumn(nameof(LineRow.Description), "Description", 0));
            _gridLines.Columns.Add(TextColumn(nameof(LineRow.UnitName), "Unit", 80));
            _gridLines.Columns.Add(TextColumn(nameof(LineRow.QuantityText), "Quantity", 90));
            _gridLines.Columns.Add(TextColumn(nameof(LineRow.UnitPriceText), "UnitPrice", 110));
            _gridLines.Columns.Add(TextColumn(nameof(LineRow.LineTotalText), "LineTotal", 120, true));
            _gridLines.Columns.Add(TextColumn(nameof(LineRow.WarrantyText), "WarrantyMonths", 90));
            _gridLines.Columns.Add(TextColumn(nameof(LineRow.Notes), "Notes", 150));
            // CellEditEnding fires before the edited value reaches the row, so OnLinesEdited is
            // queued on the Dispatcher to run after the commit; called directly, it would total
            // the old value.
            _gridLines.CellEditEnding += (s, e) => Dispatcher.BeginInvoke(new Action(OnLinesEdited));

            var bar = new WrapPanel();
            _btnLineAdd = BarButton("LineAdd", (s, e) => AddLine(ContractLineKind.Work));
            _btnLineHeading = BarButton("LineHeading", (s, e) => AddLine(ContractLineKind.Heading));
            // Removes the selected line, if there is one, then renumbers and re-totals through
            // OnLinesEdited; unlike milestones, no line is protected from deletion.
            _btnLineDelete = BarButton("LineDelete", (s, e) => { if (_gridLines.SelectedItem is LineRow row) { _lineRows.Remove(row); OnLinesEdited(); } });
            // Renumbering after the move keeps LineNo equal to the position shown.
            _btnLineUp = BarButton("MoveUp", (s, e) => { Move(_lineRows, _gridLines, -1); RenumberLines(); });
            _btnLineDown = BarButton("MoveDown", (s, e) => { Move(_lineRows, _gridLines, 1); RenumberLines(); });
            foreach (Button b in new[] { _btnLineAdd, _btnLineHeading, _btnLineDelete, _btnLineUp, _btnLineDown }) bar.Children.Add(b);
            _lblLinesTotal = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) };
            return Framed(bar, _gridLines, _lblLinesTotal);
        }

        private void AddLine(ContractLineKind kind)
        {
            // The new line gets the next number and is selected; OnLinesEdited renumbers anyway
            // and, under unit pricing, updates the contract value.
            var row = new LineRow(new ContractLine { LineKind = kind, LineNo = _lineRows.Count + 1 });
            _lineRows.Add(row);
            _gridLines.SelectedItem = row;
            OnLinesEdited();
        }

        private void RenumberLines()
        {
            // Numbers always follow position: after deleting the second of three lines, the
            // numbers 1 and 3 become 1 and 2.
            for (int i = 0; i < _lineRows.Count; i++) _lineRows[i].LineNo = i + 1;
        }

        private void OnLinesEdited()
        {
            // Renumbers first, then re-totals, so the summary and any value update see the current
            // rows.
            RenumberLines();
            RefreshTotalsSummary();
            // With unit pricing the contract value follows the lines.
            if (_cboPricing.SelectedIndex == 1 && !_loading) RefreshValueFromLines();
        }

        private void ReloadLines()
        {
            // Rebuilds the rows from _doc.Lines sorted by LineNo; a null list gives an empty grid.
            // OrderBy is stable, so lines sharing a number keep their stored order.
            _lineRows.Clear();
            foreach (ContractLine line in (_doc.Lines ?? new List<ContractLine>()).OrderBy(l => l.LineNo))
                _lineRows.Add(new LineRow(line));
        }

        private List<ContractLine> CollectContractLines()
        {
            // Commits any row still in edit so a typed but uncommitted value is included. Each
            // model then gets LineNo from its position, so the result is numbered 1..n whatever
            // the rows showed.
            _gridLines.CommitEdit(DataGridEditingUnit.Row, true);
            var lines = new List<ContractLine>();
            for (int i = 0; i < _lineRows.Count; i++)
            {
                ContractLine model = _lineRows[i].ApplyToModel();
                model.LineNo = i + 1;
                lines.Add(model);
            }
            return lines;
        }

        private void SetLinesEditable(bool editable)
        {
            // Read-only mode covers the grid and all five line buttons together.
            _gridLines.IsReadOnly = !editable;
            foreach (Button b in new[] { _btnLineAdd, _btnLineHeading, _btnLineDelete, _btnLineUp, _btnLineDown }) SetControlEnabled(b, editable);
        }

        private void RefreshTotalsSummary()
        {
            // Adds LineTotal across every row and shows it after the lines tab caption, formatted
            // by ContractDisplay.Money.
            decimal total = _lineRows.Sum(r => r.LineTotal);
            _lblLinesTotal.Text = ContractCatalog.TabLines() + ": " + ContractDisplay.Money(total);
        }

        private void RefreshValueFromLines()
        {
            // Overwrites the contract value text with the line sum, then refreshes the footer;
            // OnLinesEdited calls this only under unit pricing and outside loading.
            _txtValue.Text = FormatDecimal(_lineRows.Sum(r => r.LineTotal));
            RefreshTotalsSummary();
        }

        // ------------------------------------------------------------------ payment schedule

        private UIElement BuildMilestonesView()
        {
            // Mirrors the lines grid: Status and ToBill are read-only, and IsAdvance is a checkbox
            // bound straight to the row.
            _gridMilestones = FormKit.MakeGrid();
            _gridMilestones.IsReadOnly = false;
            _gridMilestones.ItemsSource = _milestoneRows;
            _gridMilestones.Columns.Add(TextColumn(nameof(MilestoneRow.SeqNo), "SeqNo", 50, true));
            _gridMilestones.Columns.Add(TextColumn(nameof(MilestoneRow.Title), "Title", 0));
            _gridMilestones.Columns.Add(ChoiceColumn(nameof(MilestoneRow.TriggerName), "Trigger", TriggerNames, 130));
            _gridMilestones.Columns.Add(TextColumn(nameof(MilestoneRow.PercentText), "Percent", 70));
            _gridMilestones.Columns.Add(TextColumn(nameof(MilestoneRow.AmountText), "Amount", 110));
            _gridMilestones.Columns.Add(TextColumn(nameof(MilestoneRow.PlannedText), "PlannedDate", 100));
            _gridMilestones.Columns.Add(TextColumn(nameof(MilestoneRow.DueDaysText), "DueAfterDays", 80));
            _gridMilestones.Columns.Add(new DataGridCheckBoxColumn { Header = ContractCatalog.Text("IsAdvance"), Binding = new Binding(nameof(MilestoneRow.IsAdvance)), Width = new DataGridLength(60) });
            _gridMilestones.Columns.Add(TextColumn(nameof(MilestoneRow.StatusText), "Status", 100, true));
            _gridMilestones.Columns.Add(TextColumn(nameof(MilestoneRow.ToBillText), "ToBill", 110, true));
            // Deferred for the same reason as the lines grid; here an edit only re-totals the
            // schedule, without renumbering or touching the contract value.
            _gridMilestones.CellEditEnding += (s, e) => Dispatcher.BeginInvoke(new Action(RefreshMilestoneSummary));

            var bar = new WrapPanel();
            _btnMsAdd = BarButton("MilestoneAdd", (s, e) => AddMilestone());
            _btnMsDelete = BarButton("MilestoneDelete", (s, e) => DeleteMilestone());
            _btnMsUp = BarButton("MoveUp", (s, e) => { Move(_milestoneRows, _gridMilestones, -1); RenumberMilestones(); });
            _btnMsDown = BarButton("MoveDown", (s, e) => { Move(_milestoneRows, _gridMilestones, 1); RenumberMilestones(); });
            foreach (Button b in new[] { _btnMsAdd, _btnMsDelete, _btnMsUp, _btnMsDown }) bar.Children.Add(b);
            _lblScheduleTotal = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) };
            return Framed(bar, _gridMilestones, _lblScheduleTotal);
        }

        private void AddMilestone()
        {
            // The new milestone gets the next sequence number and is selected.
            var row = new MilestoneRow(new ContractMilestone { SeqNo = _milestoneRows.Count + 1 });
            _milestoneRows.Add(row);
            _gridMilestones.SelectedItem = row;
            RefreshMilestoneSummary();
        }

        /// <summary>A milestone that was billed stays: its billing belongs to the books.</summary>
        private void DeleteMilestone()
        {
            // Does nothing when nothing is selected or the selected row reports HasBilling.
            if (!(_gridMilestones.SelectedItem is MilestoneRow row) || row.HasBilling) return;
            _milestoneRows.Remove(row);
            RenumberMilestones();
            RefreshMilestoneSummary();
        }

        private void RenumberMilestones()
        {
            // Keeps SeqNo equal to the position after deletes and moves.
            for (int i = 0; i < _milestoneRows.Count; i++) _milestoneRows[i].SeqNo = i + 1;
        }

        private void ReloadMilestones()
        {
            _milestoneRows.Clear();
            // Rebuilds from _doc.Milestones ordered by SeqNo; a null list leaves the schedule
            // empty.
            foreach (ContractMilestone milestone in (_doc.Milestones ?? new List<ContractMilestone>()).OrderBy(m => m.SeqNo))
                _milestoneRows.Add(new MilestoneRow(milestone));
        }

        private List<ContractMilestone> CollectMilestones()
        {
            // As in CollectContractLines: pending edits are committed first, and SeqNo is
            // reassigned 1..n by position.
            _gridMilestones.CommitEdit(DataGridEditingUnit.Row, true);
            var milestones = new List<ContractMilestone>();
            for (int i = 0; i < _milestoneRows.Count; i++)
            {
                ContractMilestone model = _milestoneRows[i].ApplyToModel();
                model.SeqNo = i + 1;
                milestones.Add(model);
            }
            return milestones;
        }

        private void SetMilestonesEditable(bool editable)
        {
            _gridMilestones.IsReadOnly = !editable;
            foreach (Button b in new[] { _btnMsAdd, _btnMsDelete, _btnMsUp, _btnMsDown }) SetControlEnabled(b, editable);
        }

        private void RefreshMilestoneSummary()
        {
            // The footer shows the sum of milestone amounts; nothing here compares it with the
            // contract value.
            decimal total = _milestoneRows.Sum(r => r.Amount);
            _lblScheduleTotal.Text = ContractCatalog.TabSchedule() + ": " + ContractDisplay.Money(total);
        }

        // ------------------------------------------------------------------ amendments

        private UIElement BuildAmendmentsView()
        {
            // Every column is read-only; amendments are changed only through the amendment dialog.
            _gridAmendments = FormKit.MakeGrid();
            _gridAmendments.Columns.Add(TextColumn(nameof(AmendmentRow.NoText), "AmendmentNo", 50, true));
            _gridAmendments.Columns.Add(TextColumn(nameof(AmendmentRow.Code), "Code", 100, true));
            _gridAmendments.Columns.Add(TextColumn(nameof(AmendmentRow.DateText), "Date", 95, true));
            _gridAmendments.Columns.Add(TextColumn(nameof(AmendmentRow.KindText), "Kind", 120, true));
            _gridAmendments.Columns.Add(TextColumn(nameof(AmendmentRow.ChangeText), "ValueChange", 110, true));
            _gridAmendments.Columns.Add(TextColumn(nameof(AmendmentRow.AfterText), "ValueAfter", 110, true));
            _gridAmendments.Columns.Add(TextColumn(nameof(AmendmentRow.EndText), "EndDateAfter", 95, true));
            _gridAmendments.Columns.Add(TextColumn(nameof(AmendmentRow.StatusText), "Status", 90, true));
            _gridAmendments.Columns.Add(TextColumn(nameof(AmendmentRow.Reason), "Reason", 0, true));

            var bar = new WrapPanel();
            // New passes 0 as the amendment id; Open passes the selected row's id.
            _btnAmNew = BarButton("AmendmentNew", (s, e) => OpenAmendment(0));
            _btnAmOpen = BarButton("AmendmentOpen", (s, e) => OpenAmendment(SelectedAmendmentId()));
            _btnAmPrint = BarButton("AmendmentPrint", (s, e) => PrintAmendment());
            foreach (Button b in new[] { _btnAmNew, _btnAmOpen, _btnAmPrint }) bar.Children.Add(b);
            _lblAmendmentsHint = FormKit.HelperText(string.Empty);
            return Framed(bar, _gridAmendments, _lblAmendmentsHint);
        }

        private int SelectedAmendmentId()
        {
            // Returns 0 when no amendment row is selected.
            return (_gridAmendments.SelectedItem as AmendmentRow)?.Model.AmendmentID ?? 0;
        }

        private void ReloadAmendments()
        {
            _amendmentRows.Clear();
            foreach (ContractAmendment amendment in _doc.Amendments ?? new List<ContractAmendment>())
                _amendmentRows.Add(new AmendmentRow(amendment));
            // Resetting ItemsSource makes the grid re-read the refilled plain list.
            _gridAmendments.ItemsSource = null;
            _gridAmendments.ItemsSource = _amendmentRows;
            // New needs a saved contract, and Open and Print also need at least one amendment.
            bool saved = _doc.Header.ContractID > 0;
            SetControlEnabled(_btnAmNew, saved);
            SetControlEnabled(_btnAmOpen, saved && _amendmentRows.Count > 0);
            SetControlEnabled(_btnAmPrint, saved && _amendmentRows.Count > 0);
        }

        /// <summary>Opens the contract's amendments (the given one is among them), then re-reads the contract.</summary>
        private void OpenAmendment(int amendmentId)
        {
            // Does nothing for an unsaved contract. After the dialog closes it is disposed and the
            // contract is re-read by id, whatever the dialog did.
            if (_doc == null || _doc.Header == null || _doc.Header.ContractID <= 0) return;
            using (var dialog = new ContractAmendmentDialog(_doc.Header.ContractID))
                dialog.ShowDialog(_owner);
            LoadContract(_doc.Header.ContractID);
        }

        private void PrintAmendment()
        {
            // Needs a selected amendment; any non-blank message from the print service is shown as
            // a toast.
            int amendmentId = SelectedAmendmentId();
            if (amendmentId <= 0) return;
            string message = ContractPrintService.PrintAmendment(_owner, _doc.Header.ContractID, amendmentId);
            if (!string.IsNullOrWhiteSpace(message)) _toast.Show(message, false);
        }

        // ------------------------------------------------------------------ contract text

        private UIElement BuildBodyTab()
        {
            // The preview is a read-only RichTextBox, and the banner above it carries the version
            // state.
            _lblBodyState = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            _bodyBanner = new Border { Child = _lblBodyState };
            _bodyPreview = new RichTextBox { IsReadOnly = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var bar = new WrapPanel();
            _btnBodyEdit = BarButton("BodyEdit", (s, e) => OpenBodyEditor());
            _btnBodyRefresh = BarButton("BodyRefresh", (s, e) => ShowBodyPreview());
            bar.Children.Add(_btnBodyEdit);
            bar.Children.Add(_btnBodyRefresh);
            var top = new StackPanel();
            top.Children.Add(bar);
            top.Children.Add(_bodyBanner);
            // The preview is rebuilt each time it becomes visible, so switching to the tab always
            // shows _doc's current text.
            _bodyPreview.IsVisibleChanged += (s, e) => { if (_bodyPreview.IsVisible) ShowBodyPreview(); };
            return Framed(top, _bodyPreview, null);
        }

        private void ShowBodyPreview()
        {
            ContractTextVersion text = _doc?.CurrentText;
            // Prefers RenderedBody, falls back to Body, then to empty text, and shows it as one
            // unformatted paragraph.
            string body = text == null ? string.Empty : (text.RenderedBody ?? text.Body ?? string.Empty);
            _bodyPreview.Document = new FlowDocument(new Paragraph(new Run(body)));
            // With no current text the label reads "BodyMissing"; with version 3 it reads
            // "BodyVersion 3", the number formatted with the invariant culture.
            _lblBodyState.Text = text == null ? ContractCatalog.Text("BodyMissing") : ContractCatalog.Text("BodyVersion") + " " + text.VersionNo.ToString(CultureInfo.InvariantCulture);
        }

        private void OpenBodyEditor()
        {
            // After the editor closes, the contract is re-read and the preview rebuilt so it shows
            // the newly saved text version.
            if (_doc == null || _doc.Header == null || _doc.Header.ContractID <= 0) return;
            using (var editor = new FrmContractBodyEditor(_doc.Header.ContractID))
                editor.ShowDialog(_owner);
            LoadContract(_doc.Header.ContractID);
            ShowBodyPreview();
        }

        // ------------------------------------------------------------------ attachments

        private UIElement BuildAttachmentsTab()
        {
            // The count is refreshed each time the panel becomes visible.
            var panel = new StackPanel { Margin = new Thickness(8) };
            _lblAttachments = FormKit.HelperText(string.Empty);
            _btnAttachments = BarButton("Attachments", (s, e) => OpenAttachments());
            _btnAttachments.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(_lblAttachments);
            panel.Children.Add(_btnAttachments);
            panel.IsVisibleChanged += (s, e) => { if (panel.IsVisible) RefreshAttachmentCount(); };
            return panel;
        }

        private void RefreshAttachmentCount()
        {
            // An unsaved contract (id 0) disables the button and shows a count of 0 without asking
            // the attachment service.
            int contractId = _doc?.Header?.ContractID ?? 0;
            SetControlEnabled(_btnAttachments, contractId > 0);
            int count = contractId > 0 ? new DocumentAttachmentService().GetAttachmentCount(AttachmentsModule, AttachmentsDocType, contractId) : 0;
            _lblAttachments.Text = ContractCatalog.TabAttachments() + ": " + count.ToString(CultureInfo.InvariantCulture);
        }

        private void OpenAttachments()
        {
            if (_doc == null || _doc.Header == null || _doc.Header.ContractID <= 0) return;
            // The attachment context carries the module and document-type constants plus the
            // header's id, title, display number and date; the count is refreshed after the
            // attachments dialog closes.
            var context = new DocumentAttachmentContext
            {
                SourceModule = AttachmentsModule,
                SourceDocType = AttachmentsDocType,
                SourceDocID = _doc.Header.ContractID,
                DocumentTitle = _doc.Header.Title,
                DocumentCode = _doc.Header.DisplayNo,
                DocumentDate = _doc.Header.ContractDate
            };
            using (var form = new FrmDocumentAttachments(context))
                form.ShowDialog(_owner);
            RefreshAttachmentCount();
        }

        // ------------------------------------------------------------------ audit

        private UIElement BuildAuditTab()
        {
            // Columns are generated from the DataTable, so they follow the selected columns
            // ActionCode, UserID and Details. The trail is re-read every time the grid becomes
            // visible.
            _gridAudit = FormKit.MakeGrid();
            _gridAudit.AutoGenerateColumns = true;
            _gridAudit.IsVisibleChanged += (s, e) => { if (_gridAudit.IsVisible) LoadAudit(); };
            return Framed(new TextBlock(), _gridAudit, null);
        }

        /// <summary>The contract's rows of the audit trail (the service logs them under "contract").</summary>
        private void LoadAudit()
        {
            // An unsaved contract binds an empty table, which clears rows left from earlier.
            // EntityRef is compared as text, so the id is formatted with the invariant culture
            // (1042 becomes "1042").
            int contractId = _doc?.Header?.ContractID ?? 0;
            var table = new DataTable();
            if (contractId > 0)
            {
                _db.GetData("SELECT ActionCode, UserID, Details FROM audit_trail WHERE EntityName=@E AND EntityRef=@R",
                    new[]
                    {
                        new MySqlParameter("@E", MySqlDbType.VarChar) { Value = "contract" },
                        new MySqlParameter("@R", MySqlDbType.VarChar) { Value = contractId.ToString(CultureInfo.InvariantCulture) }
                    }, table);
            }
            _gridAudit.ItemsSource = table.DefaultView;
        }

        // ------------------------------------------------------------------ lifecycle actions

        private int ContractId => _doc.Header.ContractID;

        private void DeliverHandover()
        {
            // An empty date picker means today.
            DateTime date = _dtHandover.SelectedDate ?? DateTime.Today;
            RunContractOperation(ContractAction.Deliver, () => Service.Deliver(ContractId, date, GetCurrentUserId()),
                ContractStatusRules.ActionName(ContractAction.Deliver));
        }

        private void AcceptFinal()
        {
            // An empty date picker means today.
            DateTime date = _dtFinalAcceptance.SelectedDate ?? DateTime.Today;
            RunContractOperation(ContractAction.FinalAccept, () => Service.RecordFinalAcceptance(ContractId, date, GetCurrentUserId()),
                ContractStatusRules.ActionName(ContractAction.FinalAccept));
        }

        private void CloseContract()
        {
            // Closes the contract through the service, with the Close action's name as caption.
            RunContractOperation(ContractAction.Close, () => Service.Close(ContractId, GetCurrentUserId()),
                ContractStatusRules.ActionName(ContractAction.Close));
        }

        private void TerminateContract()
        {
            // A null answer from the dialog aborts. Otherwise the contract is terminated as of
            // today with the given reason, and no caption is passed.
            string reason = MelroliaDialogs.Ask(_owner, ContractStatusRules.ActionName(ContractAction.Terminate), ContractCatalog.Text("Reason"));
            if (reason == null) return;
            RunContractOperation(ContractAction.Terminate, () => Service.Terminate(ContractId, DateTime.Today, reason, GetCurrentUserId()), null);
        }

        private void CancelContract()
        {
            // As with termination, a null answer aborts; cancellation carries only the reason.
            string reason = MelroliaDialogs.Ask(_owner, ContractStatusRules.ActionName(ContractAction.Cancel), ContractCatalog.Text("Reason"));
            if (reason == null) return;
            RunContractOperation(ContractAction.Cancel, () => Service.Cancel(ContractId, reason, GetCurrentUserId()), null);
        }

        private void DeleteDraft()
        {
            // Adds a callback that receives the operation result and raises CloseRequested, so the
            // host can close the editor.
            RunContractOperation(ContractAction.DeleteDraft, () => Service.DeleteDraft(ContractId, GetCurrentUserId()),
                ContractStatusRules.ActionName(ContractAction.DeleteDraft), result => CloseRequested?.Invoke());
        }

        /// <summary>A renewal starts the day after this contract ends and runs for the same span (a year when either date is missing).</summary>
        private void RenewContract()
        {
            // The renewal starts the day after EndDate, or tomorrow when EndDate is missing. It
            // keeps the original span: with 364 days from start to end, the new end is newStart
            // plus 364 days.
            ContractHeader h = _doc.Header;
            DateTime newStart = (h.EndDate ?? DateTime.Today).Date.AddDays(1);
            // The span is reused only when both dates exist and the end is after the start; equal
            // or missing dates give newStart plus one year minus one day.
            DateTime newEnd = h.StartDate.HasValue && h.EndDate.HasValue && h.EndDate.Value > h.StartDate.Value
                ? newStart + (h.EndDate.Value - h.StartDate.Value)
                : newStart.AddYears(1).AddDays(-1);
            RunContractOperation(ContractAction.Renew, () => Service.CreateRenewal(ContractId, newStart, newEnd, GetCurrentUserId()),
                ContractStatusRules.ActionName(ContractAction.Renew));
        }

        private void PrintContract()
        {
            // Does nothing for an unsaved contract; any non-blank message from the print service
            // is shown as a toast.
            if (_doc == null || _doc.Header == null || _doc.Header.ContractID <= 0) return;
            string message = ContractPrintService.PrintContract(_owner, _doc.Header.ContractID);
            if (!string.IsNullOrWhiteSpace(message)) _toast.Show(message, false);
        }

        /// <summary>The print button of the action bar.</summary>
        private void Print() => PrintContract();
    }
}
