/*
 * Dialog for a progress billing certificate that collects a gross amount, a retention percentage,
 * an advance-recovery percentage and an optional link to a contractual milestone. The base class
 * supplies the lifecycle: BuildInputs creates the controls, OnContextLoaded fills defaults from
 * Context, ApplyDraft loads a saved draft, and BuildDraft reads the controls back into a
 * ProgressBillingDraft. The three later methods use the controls without null checks, so
 * BuildInputs has to run first. Defaults are layered: the contract's rates come first, then the
 * first due milestone, then the constructor prefills, and a measurement-based suggestion applies
 * only when nothing else supplied an amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppClasses.Projects;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Projects.Operations
{
    public sealed class ProgressBillingDialog : ProjectOperationDialogBase
    {
        private TextBox _txtGross;
        private TextBox _txtRetention;
        private TextBox _txtRecovery;
        private ComboBox _cboMilestone;
        private FrameworkElement _milestoneField;
        private TextBlock _lblHint;
        private readonly decimal? _prefillGross;

        // advance-recovery % carried from the selected running advance (0% is a
        // real value for cash advances; falls back to the contract's rate)
        private readonly decimal? _prefillRecoveryPercent;

        /// <summary>
        /// Passes null for both prefills, so the contract's rates, the milestone queue or the
        /// measurement suggestion decide the starting values.
        /// </summary>
        public ProgressBillingDialog(int centerId) : this(centerId, null, null) { }

        public ProgressBillingDialog(int centerId, decimal? prefillGross, decimal? prefillRecoveryPercent = null)
            : base(centerId, "إنشاء مستخلص تقدم", "حفظ المستخلص الجزئي")
        {
            _prefillGross = prefillGross;
            _prefillRecoveryPercent = prefillRecoveryPercent;
        }

        protected override string InputsHint { get { return "إجمالي القيمة يعود المستخلص الجزئي مع المند، والاحتجاز، واسترداد السلف، ثم اعتماده إلى ذمم مالية تلقائياً."; } }

        protected override void BuildInputs(StackPanel panel)
        {
            panel.Children.Add(FormKit.FormRow(
                FormKit.NumberField("إجمالي القيمة (شيكل) *", out _txtGross),
                FormKit.NumberField("نسبة الاحتجاز %", out _txtRetention),
                FormKit.NumberField("نسبة استرداد السلف %", out _txtRecovery)));
            HookText(_txtGross);
            HookText(_txtRetention);
            HookText(_txtRecovery);

            _milestoneField = FormKit.ComboField("الدفعة (مرحلة تعاقدية)", out _cboMilestone);
            // Stays hidden unless OnContextLoaded finds queued milestones or ApplyDraft restores a
            // milestone link.
            _milestoneField.Visibility = Visibility.Collapsed;
            _cboMilestone.SelectionChanged += (_, __) =>
            {
                // The "no milestone" choice has no Tag, so choosing it keeps whatever gross amount
                // is already typed instead of clearing it.
                var sel = _cboMilestone.SelectedItem as Choice;
                var item = sel == null ? null : sel.Tag as ContractBillingQueueItem;
                if (item != null) _txtGross.Text = EditNumber(item.AmountToBill);
                ScheduleRefresh();
            };
            panel.Children.Add(_milestoneField);

            _lblHint = FormKit.HelperText(string.Empty);
            panel.Children.Add(_lblHint);
        }

        protected override void OnContextLoaded()
        {
            if (Context == null) return;
            _txtRetention.Text = EditNumber(Context.ContractRetentionPercent);
            _txtRecovery.Text = EditNumber(Context.ContractAdvanceRecoveryPercent);

            // Id 0 is the "no milestone" entry, and BuildDraft turns it into a null MilestoneID.
            var milestones = new List<Choice> { new Choice { Id = 0, Name = "بدون ربط بدفعة" } };
            foreach (var m in Context.BillingQueue)
                milestones.Add(new Choice
                {
                    Id = m.MilestoneID,
                    Name = "الدفعة " + m.SeqNo + " — " + m.Title + " — " + ProjectOperationsService.Money(m.AmountToBill),
                    Tag = m
                });
            _cboMilestone.ItemsSource = milestones;
            _milestoneField.Visibility = Context.BillingQueue.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (Context.BillingQueue.Count > 0)
            {
                // Index 1 is the first queue item because index 0 is the no-link entry. Setting it
                // fires SelectionChanged, which already fills the gross amount, so the next line
                // repeats that value.
                _cboMilestone.SelectedIndex = 1;                      // pre-select the first due milestone
                _txtGross.Text = EditNumber(Context.BillingQueue[0].AmountToBill);
            }
            else
            {
                _cboMilestone.SelectedIndex = 0;
            }

            // deductions running into the certificate, pre-filled from the
            // selected running advance (0% allowed for cash advances)
            if (_prefillRecoveryPercent != null && _prefillRecoveryPercent.Value >= 0)
                _txtRecovery.Text = EditNumber(_prefillRecoveryPercent.Value);

            // A prefilled gross is used only when it is positive, while a recovery prefill of 0 is
            // accepted. For example, a prefill of (0, 0) leaves the milestone's gross in place but
            // sets recovery to 0.
            if (_prefillGross != null && _prefillGross.Value > 0)
            {
                _txtGross.Text = EditNumber(_prefillGross.Value);
                // The no-link entry has no Tag, so this selection does not overwrite the prefilled
                // gross that was just set.
                _cboMilestone.SelectedIndex = 0;                      // a running amount — not a contractual milestone
            }
            _lblHint.Text = Context.ContractID > 0
                ? "رصيد السلف تحت الاسترداد في هذا العقد: " + ProjectOperationsService.Money(Context.AdvancesBalance) + Localization2.UiStrings.El()
                : "المشروع بلا عقد حفر نشط — يُصرف كمطلوبات مؤقتة على البيان التقدمي إلى أن يُعتمد عقد، عندها يُسوّى تلقائياً. رصيد السلف: " + ProjectOperationsService.Money(Context.AdvancesBalance) + Localization2.UiStrings.El();

            // suggested certificate amount from measurements not yet billed (new drafts only)
            if (EditOf == null && !(_prefillGross != null && _prefillGross.Value > 0) && Context.BillingQueue.Count == 0)
            {
                // The suggestion is dated by the dialog's date picker and falls back to today when
                // no date is chosen.
                var mSvc = new ProjectMeasurementsService(Db);
                var sugg = mSvc.SuggestNextCertificate(CenterId, DtDate.SelectedDate ?? DateTime.Today);
                if (sugg != null)
                {
                    // When Suggested is 0 the gross box is left as it is, but the hint still shows
                    // the measured and previously certified totals.
                    if (sugg.Suggested > 0) _txtGross.Text = ExactNumber(sugg.Suggested);
                    _lblHint.Text += " — مقترح " + ProjectOperationsService.Money(sugg.MeasuredToDate)
                        + " من " + sugg.MeasuredLines + " بند مقاس"
                        + (sugg.LastMeasuredAt != null ? " (آخر قياس " + sugg.LastMeasuredAt.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "")
                        + "، معتمد سابقاً " + ProjectOperationsService.Money(sugg.CertifiedToDate)
                        + (sugg.Suggested > 0 ? Localization2.UiStrings.El() : " — لا جديد للمستخلص.");
                }
            }
        }

        protected override void ApplyDraft(ProjectOperationsService.Draft draft)
        {
            var pb = draft as ProjectOperationsService.ProgressBillingDraft;
            if (pb == null) return;
            if (pb.MilestoneID != null && pb.MilestoneID.Value > 0)
            {
                // If ItemsSource is not yet a List<Choice>, the list starts from just the no-link
                // entry so the saved link can still be shown.
                var milestones = _cboMilestone.ItemsSource as List<Choice> ?? new List<Choice> { new Choice { Id = 0, Name = "بدون ربط بدفعة" } };
                var found = milestones.Find(m => m.Id == pb.MilestoneID.Value);
                if (found == null)
                {
                    // A saved milestone id that is not in the current queue gets a placeholder
                    // entry, so the link stays visible and is written back by BuildDraft.
                    found = new Choice { Id = pb.MilestoneID.Value, Name = "دفعة بلا عقد — #" + pb.MilestoneID.Value + Localization2.UiStrings.EU() };
                    // A new list is assigned instead of adding to the old one, because a plain
                    // List does not notify the ComboBox of changes.
                    milestones = new List<Choice>(milestones) { found };
                    _cboMilestone.ItemsSource = milestones;
                }
                _cboMilestone.SelectedItem = found;
                _milestoneField.Visibility = Visibility.Visible;
            }
            else if (_cboMilestone.Items.Count > 0) _cboMilestone.SelectedIndex = 0;
            // These assignments run after the milestone selection, so the draft's saved figures
            // win over any AmountToBill that the selection handler wrote.
            _txtGross.Text = ExactNumber(pb.GrossAmount);
            _txtRetention.Text = ExactNumber(pb.RetentionPercent);
            _txtRecovery.Text = ExactNumber(pb.AdvanceRecoveryPercent);
        }

        protected override ProjectOperationsService.Draft BuildDraft()
        {
            // Only a selected entry with a positive Id becomes a milestone link. The no-link
            // entry, or no selection at all, gives null.
            var ms = _cboMilestone.SelectedItem as Choice;
            return new ProjectOperationsService.ProgressBillingDraft
            {
                GrossAmount = Dec(_txtGross),
                RetentionPercent = Dec(_txtRetention),
                AdvanceRecoveryPercent = Dec(_txtRecovery),
                MilestoneID = ms != null && ms.Id > 0 ? (int?)ms.Id : null
            };
        }
    }
}
