/*
 * Previews and posts percentage-of-completion revenue for one project center as of the chosen
 * date. When the context loads, the project's revenue method decides whether the dialog is in
 * manual mode, which shows an editable completion percentage. RefreshPreview asks
 * ProjectRevenueRecognitionService for this center's line and lists cost, percentage, cumulative
 * and prior revenue, the revenue delta, the cost transfer and any loss-provision change, and it
 * enables posting only when allowed. Post checks permission and, in manual mode, first saves a
 * changed percentage to the project profile. It then rebuilds the preview, asks for confirmation
 * and posts, restoring the old percentage if the posting does not complete.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Projects.Operations
{
    /// <summary>
    /// Recognizes project revenue by percentage of completion and posts the difference
    /// versus what was already recognized, after showing a preview of the amounts.
    /// </summary>
    public sealed class ProgressUpdateDialog : ProjectOperationDialogBase
    {
        private TextBox _txtPercent;
        private FrameworkElement _percentField;
        private TextBlock _lblMethod;
        /// <summary>
        /// The last preview line found for this center. RefreshPreview sets it to null when there
        /// is no project context.
        /// </summary>
        private ProjectRevenueRecognitionService.PreviewLine _line;
        /// <summary>
        /// True when the project's revenue method matches the manual method name. It controls both
        /// the visible percentage input and the save-first path in Post.
        /// </summary>
        private bool _manual;

        public ProgressUpdateDialog(int centerId)
            : base(centerId, MyStr.s("تحديث نسبة الإنجاز", "Update progress"),
                   MyStr.s("يثبت الإنجاز المualer للدخل والحسابات الدائمة لخصم التكلفة.", "Records incremental revenue recognition and transfers of project costs to sales cost."))
        {
        }

        protected override string InputsHint
        {
            get
            {
                return MyStr.s("يتم حساب الدخل المثبت تدريجيًا تلقائيًا من تراكم التكاليف أو من نسبة الإنجاز الموحدة المسجلة. ويظهر تقدير الدخل المثبت تدريجيًا والفرق المثبت قبل إثبات حركات اليومية. ويرتب الاستقبال مدين العملاء والدائن المبيعات والذمم، مدينًا حساب تكلفة المشروع ودائنًا رصيد التكلفة المحلول إلى تكلفة المبيعات، مع تعديل احتياطي خسائر العقود عند الحاجة. وهي معاملة مطابقة وغير قابلة للتعديل.", "Recognized revenue is calculated automatically from accumulated costs or from the recorded completion percentage. The preview then shows revenue, cost transfer and any loss-provision reversal/provision before posting. The posting debits trade receivable and credits sales; debits project cost and credits cost transfer to sales cost; and it adjusts the contract loss-provision reserve when required — a peer, immutable transaction.");
            }
        }

        protected override void BuildInputs(StackPanel panel)
        {
            _lblMethod = FormKit.HelperText(string.Empty);
            panel.Children.Add(_lblMethod);

            _percentField = FormKit.NumberField(MyStr.s("نسبة الإنجاز المسجلة (%)", "Recorded completion (%)"), out _txtPercent);
            HookText(_txtPercent);
            // Hidden until OnContextLoaded confirms manual mode.
            _percentField.Visibility = Visibility.Collapsed;
            panel.Children.Add(_percentField);
        }

        protected override void OnRootBuilt()
        {
            // The preview is written as text runs into LblExplanation, so the base grid is hidden
            // and the post button gets a revenue-specific caption.
            GridLines.Visibility = Visibility.Collapsed;
            BtnPost.Content = MyStr.s("تثبيت الدخل", "Recognize revenue");
        }

        protected override void OnContextLoaded()
        {
            if (Context == null) return;
            // The comparison ignores letter case, so a method stored as "manual" in any casing
            // still counts as manual.
            _manual = string.Equals(Context.RevenueMethod, ProjectRevenueRecognitionService.MethodManual, StringComparison.OrdinalIgnoreCase);
            _percentField.Visibility = _manual ? Visibility.Visible : Visibility.Collapsed;
            // The box starts at the stored percentage, so the save-first path only triggers after
            // the user edits it.
            _txtPercent.Text = EditNumber(Context.CompletionPercent);
            _lblMethod.Text = _manual
                ? MyStr.s("نسبة الإنجاز الموحدة المسجلة: ", "Recorded unified completion percentage: ") + EditNumber(Context.CompletionPercent) + MyStr.s("٪", "%")
                : MyStr.s("الطريقة المطابقة: الدخل المتراكم حسب نسبة تراكم التكاليف", "Matching method: Revenue calculated from accumulated cost -to-cost percentage");
        }

        public override void RefreshPreview()
        {
            // Without a context there is nothing to preview. The message depends on whether a
            // center id was given at all.
            if (Context == null)
            {
                _line = null;
                ShowBlock(CenterId > 0
                    ? MyStr.s("تعذر العثور على مشروع لهذا المركز المali.", "A project wasn't found for this financial center.")
                    : MyStr.s("اختر صفًا في المشاريع.", "Select a project row."));
                return;
            }

            // The time part is dropped, and today is used when no date is selected. Post applies
            // the same rule, so the preview and the posting use the same date.
            DateTime asOf = (DtDate.SelectedDate ?? DateTime.Today).Date;
            ProjectRevenueRecognitionService engine = new ProjectRevenueRecognitionService();
            ProjectRevenueRecognitionService.PreviewResult preview = engine.BuildPreview(CenterId, asOf);
            // The preview can hold several lines; only the one whose CenterID equals this dialog's
            // center is used.
            _line = Enumerable.FirstOrDefault(preview.Lines, delegate (ProjectRevenueRecognitionService.PreviewLine candidate) { return candidate.CenterID == CenterId; });

            if (_line == null)
            {
                ShowBlock(MyStr.s("تعذر إنشاء سطر المطابقة لهذا المشروع في تاريخ الدخل هذا.", "The recognition line could not be created for this project at the chosen revenue date."));
                return;
            }

            LblExplanation.Inlines.Clear();
            LblExplanation.Foreground = FormKit.TextBrush();
            AddLine(MyStr.s("التكلفة المتراكمة", "Incurred cost"), ProjectOperationsService.Money(_line.CostIncurred));
            AddLine(MyStr.s("نسبة الإنجاز", "Completion percentage"), _line.PercentUsed);
            AddLine(MyStr.s("إجمالي الدخل المستحق التراكمي في هذا التاريخ", "Total cumulative revenue due as of this date"), ProjectOperationsService.Money(_line.CumulativeRevenueDue));
            AddLine(MyStr.s("الدخل المثبت سابقًا", "Revenue recognized previously"), ProjectOperationsService.Money(_line.RevenueRecognizedBefore));
            // The label follows the sign of RevenueDelta, while the value is shown as an absolute
            // amount. For example, a delta of -1200 appears as 1200 under the reverse label.
            AddLine(_line.RevenueDelta >= 0 ? MyStr.s("الفرق الواجب إثباته من الدخل", "Revenue difference to be recognized") : MyStr.s("الفرق الواجب عكسه", "Reverse difference"), ProjectOperationsService.Money(Math.Abs(_line.RevenueDelta)));
            AddLine(MyStr.s("تكلفة تدويرها إلى تكلفة المبيعات", "Cost to be rolled to cost of sales"), ProjectOperationsService.Money(_line.CostTransfer));
            // Loss-provision changes below 0.0005 in absolute value are treated as zero and not
            // listed. Post uses the same threshold in its confirmation text.
            if (Math.Abs(_line.LossProvisionDelta) >= 0.0005m)
                AddLine(_line.LossProvisionDelta > 0 ? MyStr.s("احتياطي خسارة العقد المراد إثباته", "Contract loss provision to be recognized") : MyStr.s("احتياطي خسائر العقود المراد عكسه", "Contract loss-provision reserve to be reversed"), ProjectOperationsService.Money(Math.Abs(_line.LossProvisionDelta)));

            if (_manual)
            {
                decimal selectedPercent = Dec(_txtPercent);
                // A difference of at least 0.0001 percentage points counts as an edit. For
                // example, stored 40 and entered 55 adds the save-first notice, while 40.00005
                // does not.
                if (Math.Abs(selectedPercent - Context.CompletionPercent) >= 0.0001m)
                {
                    LblExplanation.Inlines.Add(new Run(MyStr.s("سيتم حفظ المدخل أولًا: ", "Entry will be saved first: ")) { Foreground = FormKit.PrimaryBrush() });
                    LblExplanation.Inlines.Add(new Run(EditNumber(selectedPercent) + MyStr.s("٪", "%")) { FlowDirection = FlowDirection.LeftToRight, Foreground = FormKit.PrimaryBrush() });
                    LblExplanation.Inlines.Add(new Run(MyStr.s(" كالنسبة الموحدة الجديدة، ثم يُطبق النسبة الفعلية للعقد على الدخل التعاقدي.", " as the new unified percentage, then applies the project's actual contract percentage to contractual revenue.") + Environment.NewLine) { Foreground = FormKit.PrimaryBrush() });
                }
            }

            // A blocked line stops posting only when the dialog is not manual or the percentage is
            // unchanged. After a manual edit, the preview still reflects the stored percentage, so
            // the button stays enabled and Post re-evaluates the line after saving the new value.
            if (!_line.CanPost)
            {
                if (!_manual || Math.Abs(Dec(_txtPercent) - Context.CompletionPercent) < 0.0001m)
                {
                    LblExplanation.Inlines.Add(new Run(_line.BlockReason) { Foreground = FormKit.DangerBrush() });
                    LblWarnings.Visibility = Visibility.Collapsed;
                    BtnPost.IsEnabled = false;
                    return;
                }
            }

            if (preview.Warnings.Count > 0)
            {
                // Each warning becomes its own bulleted line.
                LblWarnings.Text = MyStr.s("• ", "• ") + string.Join(Environment.NewLine + MyStr.s("• ", "• "), preview.Warnings);
                LblWarnings.Visibility = Visibility.Visible;
            }
            else
            {
                LblWarnings.Visibility = Visibility.Collapsed;
            }
            // Reached when the line can post, or when a manual edit may change the outcome.
            BtnPost.IsEnabled = true;
        }

        private void AddLine(string label, string value)
        {
            LblExplanation.Inlines.Add(new Run(label + ": "));
            LblExplanation.Inlines.Add(new Run(value) { FontWeight = System.Windows.FontWeights.Bold });
            LblExplanation.Inlines.Add(new Run(Environment.NewLine));
        }

        /// <summary>
        /// The percentage overload formats with four decimals in invariant culture, so 37.5 becomes
        /// "37.5000%". It forces left-to-right flow so the digits and sign keep their order in a
        /// right-to-left layout.
        /// </summary>
        private void AddLine(string label, decimal value)
        {
            LblExplanation.Inlines.Add(new Run(label + ": "));
            LblExplanation.Inlines.Add(new Run(value.ToString(MyStr.s("N4", "N4"), System.Globalization.CultureInfo.InvariantCulture) + MyStr.s("٪", "%")) { FontWeight = System.Windows.FontWeights.Bold, FlowDirection = FlowDirection.LeftToRight });
            LblExplanation.Inlines.Add(new Run(Environment.NewLine));
        }

        protected override void Post()
        {
            if (Context == null)
            {
                Toast.Show(MyStr.s("اختر صفًا في المشاريع.", "Select a project row."), false);
                return;
            }
            // Permission is checked with the Add action against the operation's localized name.
            if (!RalveDor.Permission.PermissionService.Has(MyStr.s("تحديث نسبة الإنجاز", "Update progress"), PermAction.Add))
            {
                DaqiqDialogs.Warn(this, MyStr.s("أمر تثبيت الدخل", "Revenue Recognition Transaction"), MyStr.s("لا تملك صلاحية إثبات دخل المشروع.", "You don't have permission to recognize project revenue."));
                return;
            }

            DateTime asOf = (DtDate.SelectedDate ?? DateTime.Today).Date;
            ProjectRevenueRecognitionService engine = new ProjectRevenueRecognitionService();
            // Set only after a manual edit has been saved. The finally block uses it to write the
            // previous value back.
            decimal? savedPercent = null;
            // Becomes true only after a successful post. Until then, any return or exception leads
            // to the restore in finally.
            bool posted = false;

            try
            {
                if (_manual)
                {
                    decimal selectedPercent = Dec(_txtPercent);
                    // The range is inclusive, so both 0 and 100 are accepted.
                    if (selectedPercent < 0 || selectedPercent > 100)
                    {
                        DaqiqDialogs.Warn(this, OperationTitle, MyStr.s("نسبة الإنجاز يجب أن تقع بين 0٪ و100٪.", "Progress percentage must be between 0% and 100%."));
                        return;
                    }
                    if (Math.Abs(selectedPercent - Context.CompletionPercent) >= 0.0001m)
                    {
                        // The old value is captured before saving so it can be restored if the
                        // posting does not complete.
                        savedPercent = Context.CompletionPercent;
                        ProjectProfileService profileService = new ProjectProfileService(Db);
                        ProjectProfileService.ProjectProfileData profile = profileService.LoadProjectProfile(CenterId);
                        profile.CompletionPercent = selectedPercent;
                        profileService.EnsureProjectProfileState(CenterId, MyStr.s("سحب_عربون_المشروع", "ProjectAdvanceDraw"), Context.CenterCode, Context.CenterName, false, profile);
                        // The context is reloaded so that the later confirmation and any restore
                        // work from the saved profile values.
                        ReloadContext();
                    }
                }

                // The preview is rebuilt after any save, so the line reflects the newly stored
                // percentage rather than the one shown earlier.
                ProjectRevenueRecognitionService.PreviewResult preview = engine.BuildPreview(CenterId, asOf);
                ProjectRevenueRecognitionService.PreviewLine line = Enumerable.FirstOrDefault(preview.Lines, delegate (ProjectRevenueRecognitionService.PreviewLine candidate) { return candidate.CenterID == CenterId; });
                if (line == null || !line.CanPost)
                {
                    // The display is refreshed to the current state before the warning. The
                    // finally block then restores any percentage saved above.
                    RefreshPreview();
                    DaqiqDialogs.Warn(this, OperationTitle, line == null ? MyStr.s("Not found in recognition row.", "Not found in recognition row.") : line.BlockReason);
                    return;
                }

                // The confirmation shows RevenueDelta and LossProvisionDelta with their signs,
                // unlike the preview, which shows absolute values.
                bool confirm = DaqiqDialogs.Confirm(this,
                    MyStr.s("تثبيت الدخل", "Confirm revenue recognition"),
                    MyStr.s("سيقوم البرنامج بإثبات الدخل المستحق أوتوماتيكيًا لمشروع ", "The application will automatically recognize the revenue due for the project ") + Context.CenterName + MyStr.s(" بتاريخ ", " on ") + DaqiqFormats.FormatDate(asOf) + MyStr.s(". الدخل الجديد المثبت: ", ". New revenue recognized: ") + ProjectOperationsService.Money(line.RevenueDelta) + MyStr.s("، وتحويل التكلفة: ", ", and cost transfer: ") + ProjectOperationsService.Money(line.CostTransfer)
                    + (Math.Abs(line.LossProvisionDelta) >= 0.0005m ? MyStr.s("، وتعديل احتياطي خسائر العقد: ", ", with contract loss provision adjustment: ") + ProjectOperationsService.Money(line.LossProvisionDelta) : string.Empty)
                    + MyStr.s(". هل تريد التثبيت؟", ". Do you want to proceed?"),
                    MyStr.s("نعم، تثبيت الدخل", "Yes, recognize revenue"), MyStr.s("رجوع", "Cancel"), true, false);
                // Cancelling here also triggers the restore in finally.
                if (!confirm) return;

                ProjectRevenueRecognitionService.PostResult result = engine.PostRecognition(line, asOf, CurrentUserId());
                if (!result.Success)
                {
                    Toast.Show(result.Message, false);
                    DaqiqDialogs.Warn(this, OperationTitle, result.Message);
                    RefreshPreview();
                    return;
                }

                // Set before Close so that the finally block keeps the new percentage.
                posted = true;
                Toast.Show(result.Message.Replace(Environment.NewLine, MyStr.s(" — ", " — ")), true);
                DaqiqDialogs.Success(this, result.Message);
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            }
            finally
            {
                // For example, with stored 40 and entered 55, if the user cancels the
                // confirmation, the profile is saved at 55, then written back to 40 and the
                // context reloaded.
                if (!posted && savedPercent.HasValue) RestorePercent(savedPercent.Value);
            }
        }

        /// <summary>
        /// Writes the given percentage back into the project profile and reloads the context. A
        /// missing profile leaves everything unchanged.
        /// </summary>
        private void RestorePercent(decimal percent)
        {
            try
            {
                ProjectProfileService profileService = new ProjectProfileService(Db);
                ProjectProfileService.ProjectProfileData profile = profileService.LoadProjectProfile(CenterId);
                if (profile == null) return;
                profile.CompletionPercent = percent;
                profileService.EnsureProjectProfileState(CenterId, MyStr.s("سحب_عربون_المشروع", "ProjectAdvanceDraw"), Context.CenterCode, Context.CenterName, false, profile);
                ReloadContext();
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, MyStr.s("التقدم", "Progress"), MyStr.s("فشل استعادة النسبة السابقة بعد إلغاء أمر الدخل.", "Failed to restore the previous percentage after the revenue order was cancelled."), MyStr.s("الحسابات (Accounting)/المشاريع (Projects)", "Accounting/Projects"), Models.DaqiqErrorCategory.Ui, Models.DaqiqErrorSeverity.Error);
            }
        }

        protected override ProjectOperationsService.Draft BuildDraft()
        {
            // This dialog posts through the recognition service in Post, so any call to the draft
            // builder ends in NotSupportedException.
            throw new NotSupportedException(MyStr.s("لا يدير هذا الأمر مسودة عامة للخدمة كغيره من الأوامر.", "This command does not manage the general draft shared with the other commands."));
        }
    }
}
