/*
 * Runs the business-type change flow and builds the costing, VAT, posting-lock and price-approval
 * panel of the settings surface. ApplyBusinessTypes checks policy permission and an unlocked
 * developer session, then asks MelroliaBusinessTypeService to evaluate the selection. It shows a
 * confirmation that includes BuildChangeSummary's family breakdown and takes a backup; only after
 * that succeeds does it commit, then rebuild navigation through RebuildNavigation.
 * BuildCostingAndPoliciesPanel stores its controls in shared fields such as _cboPolicy,
 * _txtTolerance and _engineStateText, which the cost-layer commands later read or refresh. Each
 * engine command checks state and permission, confirms, asks for a supervisor PIN, then calls
 * CostLayerRebuildService and refreshes the engine label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.CodableProfile;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppFunctions;
using RalveDor.Models;
using RalveDor.UIHelpers;
using RalveDor.ViewModels;
using ItemEditor;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// WPF-native system configuration surface inside the shop settings area.
    /// </summary>
    public partial class SystemSettingsWpfSurface : UserControl
    {
        /// <summary>
        /// Produces the family section of the confirmation text, or an empty string when there is
        /// nothing to report; ApplyBusinessTypes appends it only when its length is above zero. The
        /// heading line comes first, followed by added, kept and hidden lines in that order, joined
        /// by newlines. For example, two added families, none kept and one hidden give three lines:
        /// heading, added, hidden.
        /// </summary>
        private static string BuildChangeSummary(MelroliaBusinessType target, MelroliaBusinessTypeService.BusinessTypeChangeResult decision)
        {
            // A null decision is handled like one whose three lists are all empty, so the caller
            // never receives a heading with nothing under it.
            if (decision == null || decision.AddedFamilies.Count == 0 && decision.KeptFamilies.Count == 0 && decision.HiddenFamilies.Count == 0)
            {
                return string.Empty;
            }
            List<string> lines = new List<string> { AppText.Tx("SSET_BTYPE_FAM_HEAD") };
            if (decision.AddedFamilies.Count > 0)
            {
                // The added line also carries SumDistinctFamilyCounts for those families, placed
                // between the account text keys.
                lines.Add(AppText.Tx("SSET_BTYPE_FAM_ADDED") + FamilyTitlesText(decision.AddedFamilies) + AppText.Tx("SSET_BTYPE_FAM_ACCOUNTS") + SumDistinctFamilyCounts(decision.AddedFamilies) + AppText.Tx("SSET_BTYPE_FAM_ADDED_END"));
            }
            if (decision.KeptFamilies.Count > 0)
            {
                // The probe's next field holds whatever ChartFamilyService.EffectiveFor returns
                // for the target. An exception there is swallowed and handled like a null result,
                // so a failing lookup falls back to the plain notes instead of aborting the
                // confirmation.
                FamilyProbe probe = new FamilyProbe();
                probe.next = null;
                try
                {
                    probe.next = ChartFamilyService.EffectiveFor(target, null);
                }
                catch (Exception)
                {
                    probe.next = null;
                }
                // With no effective result, kept families are described only by
                // decision.KeptFamilyNotes, one prefixed line per note; an empty notes list adds
                // nothing here.
                if (probe.next == null)
                {
                    foreach (string note in decision.KeptFamilyNotes)
                    {
                        lines.Add(AppText.Tx("SSET_BTYPE_FAM_NOTE") + note);
                    }
                }
                else
                {
                    // Kept families are passed through three predicates: the probe's IsInUse, then
                    // the filter's IsExtraOnly and IsUnclaimed, and each non-empty result becomes
                    // its own line. Probe is set before any predicate runs, and inUse and extra
                    // are filled in that order ahead of the next query.
                    ExtraFamilyFilter filter = new ExtraFamilyFilter();
                    filter.Probe = probe;
                    filter.inUse = decision.KeptFamilies.Where(filter.Probe.IsInUse).ToList();
                    filter.extra = decision.KeptFamilies.Where(filter.IsExtraOnly).ToList();
                    List<string> unclaimed = decision.KeptFamilies.Where(filter.IsUnclaimed).ToList();
                    if (filter.inUse.Count > 0)
                    {
                        lines.Add(AppText.Tx("SSET_BTYPE_FAM_INUSE") + FamilyTitlesText(filter.inUse) + AppText.Tx("SSET_BTYPE_FAM_END"));
                    }
                    if (filter.extra.Count > 0)
                    {
                        lines.Add(AppText.Tx("SSET_BTYPE_FAM_EXTRA") + FamilyTitlesText(filter.extra) + AppText.Tx("SSET_BTYPE_FAM_END"));
                    }
                    if (unclaimed.Count > 0)
                    {
                        lines.Add(AppText.Tx("SSET_BTYPE_FAM_UNCLAIMED") + FamilyTitlesText(unclaimed) + AppText.Tx("SSET_BTYPE_FAM_END"));
                    }
                }
            }
            // Hidden families are listed last, after any kept-family lines.
            if (decision.HiddenFamilies.Count > 0)
            {
                lines.Add(AppText.Tx("SSET_BTYPE_FAM_HIDDEN") + FamilyTitlesText(decision.HiddenFamilies) + AppText.Tx("SSET_BTYPE_FAM_HIDDEN_END"));
            }
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>Override hook for the business-type backup step.</summary>
        public Func<bool> BackupOverride { get; set; }

        /// <summary>Override hook for the confirmation that starts a business-type change.</summary>
        public Func<string, bool> ConfirmActivityChangeOverride { get; set; }

        /// <summary>Override hook that receives user-facing status messages instead of message boxes.</summary>
        public Action<string> ActivityNoticeOverride { get; set; }

        /// <summary>
        /// Routes user messages. When ActivityNoticeOverride is set, only the message text reaches
        /// it and the title and icon are dropped; otherwise a single-button WPF message box shows
        /// all three.
        /// </summary>
        private void ShowMessage(string message, string title, MessageBoxImage image)
        {
            if (ActivityNoticeOverride != null)
            {
                ActivityNoticeOverride(message);
                return;
            }

            MessageBox.Show(message, title, MessageBoxButton.OK, image);
        }

        /// <summary>
        /// Wraps a single type in a one-element array, so it goes through the same checks,
        /// evaluation, backup and commit as a multi-type selection.
        /// </summary>
        private void ApplyBusinessType(MelroliaBusinessType target)
        {
            ApplyBusinessTypes(new[] { target });
        }

        /// <summary>
        /// Runs the whole business-type change in this order: permission, developer session,
        /// non-empty distinct selection, service evaluation and refusal, confirmation, backup,
        /// commit, cache and navigation refresh, result message. Each early exit calls
        /// RefreshSelectedSection, and nothing is written before the backup succeeds.
        /// </summary>
        private void ApplyBusinessTypes(IEnumerable<MelroliaBusinessType> selectedTypes)
        {
            try
            {
                // Both gate failures also collapse the editing area by clearing
                // _businessTypesEditingExpanded before the refresh.
                if (!_canEditPolicies)
                {
                    ShowMessage("تغيير نمط النشاط يتطلّب صلاحية الإشراف العليا.", "أنماط النشاط", MessageBoxImage.Warning);
                    _businessTypesEditingExpanded = false;
                    RefreshSelectedSection();
                    return;
                }
                if (!MelroliaDeveloperGate.IsSessionUnlocked)
                {
                    ShowMessage("يجب تفعيل وضع المطوّر قبل إدخال مؤشرات هوية التشغيل. لا تتغيّر هذه المؤشرات عبر حالة مسجلة للعمل اليومي.", "أنماط النشاط", MessageBoxImage.Warning);
                    _businessTypesEditingExpanded = false;
                    RefreshSelectedSection();
                    return;
                }
                // A null sequence counts as empty, and Distinct drops repeats, so selecting the
                // same type twice evaluates and saves it once. An empty result stops with a
                // warning.
                List<MelroliaBusinessType> targets = (selectedTypes ?? Enumerable.Empty<MelroliaBusinessType>()).Distinct().ToList();
                if (targets.Count == 0)
                {
                    ShowMessage("اختر نمط نشاط واحدًا على الأقل.", "أنماط النشاط", MessageBoxImage.Warning);
                    RefreshSelectedSection();
                    return;
                }
                // EvaluateSelection only previews the change. The write happens later in
                // SetSelection, whose own returned result drives the final message.
                MelroliaBusinessTypeService.BusinessTypeChangeResult decision = MelroliaBusinessTypeService.EvaluateSelection(targets, null);
                // The first distinct target is the context passed to BuildChangeSummary. The
                // display text joins every target's DisplayName with " + ", so two types A and B
                // appear as "A + B".
                MelroliaBusinessType primaryLabelContext = targets[0];
                string targetDisplay = string.Join(" + ", targets.Select(target => target.DisplayName()));
                if (decision.IsRefused)
                {
                    ShowMessage(decision.RefusalMessage, "أنماط النشاط", MessageBoxImage.Warning);
                    RefreshSelectedSection();
                    return;
                }

                string message = "سيتم تغيير مؤشرات هوية التشغيل إلى: " + targetDisplay + "." + Environment.NewLine
                    + "الحالة المسجلة ومكوّنها الرئيسي والخيارات الاختيارية لا تتغيّر.";
                // Kept-flag notes and the family summary are each appended after a blank line, and
                // only when non-empty, so a plain change shows just the two-line base text.
                if (decision.KeptFlagNotes.Count > 0)
                {
                    message += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, decision.KeptFlagNotes);
                }
                string extensionImpactDetail = BuildChangeSummary(primaryLabelContext, decision);
                if (extensionImpactDetail.Length > 0)
                {
                    message += Environment.NewLine + Environment.NewLine + extensionImpactDetail;
                }
                // When the confirmation override is set, it replaces the Yes/No box entirely. Any
                // answer other than true (or Yes) cancels before the backup and the write.
                if (!(ConfirmActivityChangeOverride != null
                    ? ConfirmActivityChangeOverride(message)
                    : MessageBox.Show(message, "أنماط النشاط", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
                {
                    RefreshSelectedSection();
                    return;
                }

                // The backup must succeed before SetSelection runs. With BackupOverride set, its
                // result alone decides and there is no fallback; an exception counts as failure
                // and is logged under the database category.
                bool backupSucceeded = false;
                if (BackupOverride != null)
                {
                    try { backupSucceeded = BackupOverride(); }
                    catch (Exception ex)
                    {
                        backupSucceeded = false;
                        MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, AppText.Tx("SSET_BTYPE_BACKUP_OVERRIDE"), null, null, null, null, null, null, MelroliaErrorSeverity.Error);
                    }
                }
                else
                {
                    // Without an override, _runBackup is tried first. If it returns false or
                    // throws, a second attempt goes through
                    // MelroliaBackupPolicyService.CreateBackup with the BeforeRepair reason, and
                    // only a non-null result with Success true counts.
                    try { backupSucceeded = _runBackup(); }
                    catch (Exception ex)
                    {
                        backupSucceeded = false;
                        MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, AppText.Tx("SSET_BTYPE_BACKUP_RUN"), null, null, null, null, null, null, MelroliaErrorSeverity.Error);
                    }
                    if (!backupSucceeded)
                    {
                        try
                        {
                            var backupService = new MelroliaBackupPolicyService();
                            MelroliaBackupResult result = backupService.CreateBackup(MelroliaBackupReason.BeforeRepair, null, null);
                            backupSucceeded = result != null && result.Success;
                        }
                        catch (Exception ex)
                        {
                            backupSucceeded = false;
                            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, AppText.Tx("SSET_BTYPE_BACKUP_RECOVERY"), null, null, null, null, null, null, MelroliaErrorSeverity.Error);
                        }
                    }
                }
                // When every attempt fails, the change is abandoned with an error message and
                // SetSelection is never reached.
                if (!backupSucceeded)
                {
                    ShowMessage(
                        "تعذّر إنشاء نسخة احتياطية محلية قبل تغيير نمط النشاط." + Environment.NewLine
                        + "تأكد من توفر صلاحية الكتابة لمجلد النسخ الاحتياطي، ثم أعد المحاولة.",
                        "أنماط النشاط",
                        MessageBoxImage.Error);
                    RefreshSelectedSection();
                    return;
                }

                // After the write, the critical-settings summary cache is invalidated and the
                // company-info-saved and nav-visibility notifications are raised for their
                // listeners. The editing area collapses, and navigation is rebuilt and reopened on
                // the section titled with the same string used for these messages.
                MelroliaBusinessTypeService.BusinessTypeChangeResult outcome = MelroliaBusinessTypeService.SetSelection(targets, _userId);
                CriticalSettingsService.InvalidateSummaryCache();
                FrmComInFo.RaiseCompanyInfoSaved();
                MelroliaNavCatalog.NotifyVisibilityChanged();
                _businessTypesEditingExpanded = false;
                RebuildNavigation("أنماط النشاط");

                // The result message uses outcome, not the earlier decision. A null outcome skips
                // the notes and sync lines but still reports the change and the backup reminder;
                // the sync line appears only when the applied change added or hid a family.
                string resultText = "تم تغيير مؤشرات هوية التشغيل إلى: " + targetDisplay + "." + Environment.NewLine;
                if (outcome != null && outcome.KeptFlagNotes.Count > 0)
                {
                    resultText += string.Join(Environment.NewLine, outcome.KeptFlagNotes) + Environment.NewLine;
                }
                if (outcome != null && (outcome.AddedFamilies.Count > 0 || outcome.HiddenFamilies.Count > 0))
                {
                    resultText += "يلزم مزامنة الشجرة المحاسبية لبناء/إخفاء العائلات الخاصة بالحالة المطبقة." + Environment.NewLine;
                }
                resultText += "النسخة الاحتياطية ما زالت متاحة عند الحاجة لتجنب فقدان البيانات.";

                ShowMessage(resultText, "أنماط النشاط", MessageBoxImage.Information);
            }
            catch (MelroliaBusinessTypeService.BusinessTypeChangeRefusedException ex)
            {
                // A refusal thrown anywhere in the flow is shown as a warning, which ShowMessage
                // can reroute to the notice override.
                ShowMessage(ex.Message, "أنماط النشاط", MessageBoxImage.Warning);
                RefreshSelectedSection();
            }
            catch (Exception ex)
            {
                // Other failures refresh the section first. With a notice override set, only the
                // exception message goes there and nothing is logged; otherwise LogAndShowError
                // handles both logging and display.
                RefreshSelectedSection();
                if (ActivityNoticeOverride != null)
                {
                    ActivityNoticeOverride(ex.Message);
                    return;
                }
                LogAndShowError(ex, MelroliaErrorCategory.Ui, AppText.Tx("SSET_BTYPE_APPLY"), AppText.Tx("SSET_BTYPE_APPLY_RECOVERY"), "أنماط النشاط");
            }
        }

        /// <summary>
        /// Recreates the section list and its nav buttons, then restores the filter and the
        /// selection. With no title given, the title of the section whose nav button currently
        /// matches is captured before BuildSections replaces _sections, so that section is reopened
        /// afterwards.
        /// </summary>
        private void RebuildNavigation(string title = null)
        {
            string selectedTitle = title;
            if (string.IsNullOrWhiteSpace(selectedTitle))
            {
                SettingsSection existing = _sections.FirstOrDefault(section => IsNavButtonMatch(section));
                selectedTitle = existing == null ? null : existing.Title;
            }
            // The old active button belongs to the discarded set, so the reference is cleared
            // before the new buttons are made.
            _activeNavButton = null;
            BuildSections();

            // Each new button is stored on its section so later code can reach it through the
            // section. With no nav panel, the sections are rebuilt without buttons.
            if (_navPanel != null)
            {
                _navPanel.Children.Clear();
                foreach (SettingsSection section in _sections)
                {
                    Button navButton = CreateNavButton(section);
                    section.NavButton = navButton;
                    _navPanel.Children.Add(navButton);
                }
            }

            // The current search text is reapplied to the new buttons, with a null box counting as
            // empty text, before the chosen section is opened and statistics are refreshed.
            ApplySearchFilter(_settingsSearchBox?.Text ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(selectedTitle))
            {
                OpenSectionByTitle(selectedTitle);
            }
            RefreshStatistics();
        }

        /// <summary>
        /// Builds the costing-and-policies section as one vertical stack. It holds the statistics
        /// panel when present, an inventory-only block, the VAT card, the posting-lock card, an
        /// optional gardening card and the price-approval notice, in that order.
        /// </summary>
        private FrameworkElement BuildCostingAndPoliciesPanel()
        {
            StackPanel stack = new StackPanel();
            bool inventoryVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();

            // A WPF element can have only one parent, so the shared _statsPanel is detached from
            // its current Panel host before being placed at the top of this stack.
            if (_statsPanel != null)
            {
                if (_statsPanel.Parent is Panel statsHost)
                {
                    statsHost.Children.Remove(_statsPanel);
                }
                stack.Children.Add(_statsPanel);
            }

            // The pricing-policy, cost-layer engine and capitalized-expense cards are built only
            // when inventory is visible. The fields they set (_policyStateText, _cboPolicy,
            // _txtReason, _txtTolerance, _engineStateText) are assigned only in that case.
            if (inventoryVisible)
            {
                stack.Children.Add(FormKit.SectionTitle("سياسة تسعير بند مخزني جديد"));
            CostPolicyState currentPolicy = CostPolicyService.GetState();
            _policyStateText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = FormKit.MutedBrush(), FontFamily = FormKit.UiFont(), Margin = new Thickness(0, 4, 0, 10) };
            UpdatePolicyStateText(currentPolicy);
            StackPanel policyBody = new StackPanel();
            policyBody.Children.Add(_policyStateText);
            policyBody.Children.Add(FormKit.ComboField(AppText.Tx("SSET_COST_POLICY"), out _cboPolicy));
            _cboPolicy.DisplayMemberPath = AppText.Tx("DACT_NAME");
            _cboPolicy.SelectedValuePath = AppText.Tx("DACT_VALUE");
            _cboPolicy.ItemsSource = new List<ComboItem2>
            {
                new ComboItem2 { Text = AppText.Tx("SSET_FIFO_NAME"), Value = MelroliaCostPolicyCode.FIFO },
                new ComboItem2 { Text = AppText.Tx("SSET_WA_NAME"), Value = MelroliaCostPolicyCode.WAVG }
            };
            // WAVG selects the second item; any other stored policy code, FIFO included, shows the
            // first.
            _cboPolicy.SelectedIndex = currentPolicy.Policy == MelroliaCostPolicyCode.WAVG ? 1 : 0;

            policyBody.Children.Add(FormKit.MultiField(AppText.Tx("SSET_COST_REASON"), out _txtReason, 60));
            Button policyButton = FormKit.ActionButton(AppText.Tx("SSET_COST_APPLY"), FormKit.PrimaryBrush(), Brushes.White, 160);
            policyButton.Margin = new Thickness(0, 10, 0, 0);
            policyButton.HorizontalAlignment = HorizontalAlignment.Left;
            policyButton.Click += OnApplyPolicyClicked;
            policyBody.Children.Add(policyButton);
            // The lock badge is added in the danger colour only when BuildLockBadgeText returns
            // text; null means no badge.
            string policyLockBadge = MelroliaModeGuardService.BuildLockBadgeText(AppText.Tx("SSET_GUARD_POLICY_LOCK"));
            if (policyLockBadge != null)
            {
                policyBody.Children.Add(new TextBlock { Text = policyLockBadge, TextWrapping = TextWrapping.Wrap, Foreground = FormKit.DangerBrush(), FontFamily = FormKit.UiFont(), Margin = new Thickness(0, 8, 0, 0) });
            }
            TextBlock policyNote = new TextBlock { Text = AppText.Tx("SSET_COST_POLICY_NOTE"), TextWrapping = TextWrapping.Wrap, Foreground = FormKit.MutedBrush(), FontFamily = FormKit.UiFont() };
            policyBody.Children.Add(new Border { Margin = new Thickness(0, 10, 0, 0), Child = policyNote });
            Border policyCard = FormKit.Card(new Thickness(14), 12, policyBody);
            policyCard.Margin = new Thickness(0, 0, 0, 14);
            stack.Children.Add(policyCard);

            stack.Children.Add(FormKit.SectionTitle("محرك تكاليف وحدات الأصناف (طبقات التكلفة)"));
            stack.Children.Add(BuildEngineCard());

            // The capitalized-expense clearing section sits inside the inventory block, so it
            // needs both inventory visibility and IsApplicable.
            if (CapitalizedExpenseClearingService.IsApplicable)
            {
                stack.Children.Add(FormKit.SectionTitle(AppText.Tx("CEX_APPLY_GROUP")));
                stack.Children.Add(BuildSuspenseSection());
            }
            }

            stack.Children.Add(FormKit.SectionTitle("معدل الضريبة والشامل"));
            StackPanel vatBody = new StackPanel();
            vatBody.Children.Add(FormKit.NumberField(AppText.Tx("VAT_RATE_1"), out _txtVatRate));
            // The VAT rate defaults to 0 when unset and is written with the invariant culture, so
            // a fractional rate shows a period separator such as "12.5" whatever the UI culture.
            _txtVatRate.Text = MelroliaSettingsService.GetDecimal(DaqiqSettingKeys.VatRatePercent, 0m).ToString(CultureInfo.InvariantCulture);
            vatBody.Children.Add(ControlFactory.CreateSettingRowWithToggle(AppText.Tx("VAT_INC_LABEL"), AppText.Tx("VAT_SET_INC"), MelroliaSettingsService.GetBool(DaqiqSettingKeys.VatPricesIncludeTax, false), null, out _chkVatInclusive, AppearanceLayout.Company, _canEditPolicies, false, null));
            Button vatSaveButton = FormKit.ActionButton(AppText.Tx("VAT_SAVE_BTN"), FormKit.SuccessBrush(), Brushes.White, 180);
            vatSaveButton.Margin = new Thickness(0, 10, 0, 0);
            vatSaveButton.HorizontalAlignment = HorizontalAlignment.Left;
            vatSaveButton.Click += OnSaveVatClicked;
            vatBody.Children.Add(vatSaveButton);
            Border vatCard = FormKit.Card(new Thickness(14), 12, vatBody);
            vatCard.Margin = new Thickness(0, 0, 0, 14);
            stack.Children.Add(vatCard);

            stack.Children.Add(FormKit.SectionTitle(SettingsSearchCatalog.TextOf(SettingsSearchIndex.ModeLockMe)));
            stack.Children.Add(ModeLockSettingsUi.BuildPostingLockCard(_userId));

            // The gardening configuration card is added only when that screen's permission key is
            // available.
            if (IsScreenAvailable(SupervisorConfigurationGateService.GardeningConfigPermissionKey))
            {
                stack.Children.Add(FormKit.SectionTitle(AppText.Tx("SUP_GARDEN_TITLE")));
                stack.Children.Add(BuildScreenCard(SupervisorConfigurationGateService.GardeningConfigPermissionKey, AppText.Tx("SUP_GARDEN_NAME"), AppText.Tx("SUP_GARDEN_DESC")));
            }

            stack.Children.Add(FormKit.SectionTitle("موافقة السعر"));
            stack.Children.Add(ControlFactory.CreateNoticeBar(AppText.Tx("VAT_PRC_HLPR"), AppText.Tx("VAT_PRC_HLPR_BODY"),
                new Action(ShowPolicyInfo)));

            return stack;
        }

        /// <summary>
        /// Builds the engine card. _engineStateText is created before RefreshEngineState runs
        /// because that method writes to it. The tolerance box starts from ModeLockSettingsUi's
        /// default text and is later read by ReadTolerance.
        /// </summary>
        private Border BuildEngineCard()
        {
            StackPanel body = new StackPanel();
            _engineStateText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold, FontFamily = FormKit.UiFont(), Margin = new Thickness(0, 0, 0, 8) };
            RefreshEngineState();
            body.Children.Add(_engineStateText);

            TextBlock note = new TextBlock
            {
                Text = "القاعدة: خط الأساس هذا يخص الأصناف الجديدة فقط، والأصناف ذات الرصيد السابق تبقى بطبقتها الافتتاحية حتى يتوازن الرصيد قبل الإضافة. هذا الفصل يعمل مع الإشراف الأدنى، ويبقى الفرز المنفصل بين موظف دخول إضافات الأسعار وموظف الموافقة بصلاحيات سبع الإشراف العليا. التعبئة المتقدمة باستير V3 تجمع بين الصندوق والمخزن والتكلفة وسجل الدفع في خطوة رقابية واحدة، كما يمكن تنفيذ عقود بيع متعددة الوجبات فوريًا عند إنهاء العقد.",
                TextWrapping = TextWrapping.Wrap, Foreground = FormKit.MutedBrush(), FontFamily = FormKit.UiFont(),
                Margin = new Thickness(0, 0, 0, 10)
            };
            body.Children.Add(note);

            FrameworkElement toleranceField = FormKit.NumberField("حد تسوية الفروق بالدينار", out _txtTolerance);
            toleranceField.MaxWidth = 320;
            toleranceField.HorizontalAlignment = HorizontalAlignment.Right;
            _txtTolerance.Text = ModeLockSettingsUi.DefaultLayerEngineToleranceText;
            body.Children.Add(toleranceField);

            WrapPanel buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };

            Button activateButton = FormKit.ActionButton("تفعيل محرك الطبقات", FormKit.PrimaryBrush(), Brushes.White, 190);
            activateButton.Click += OnRebuildCostLayersClicked;
            buttons.Children.Add(activateButton);

            Button reconcileButton = FormKit.ActionButton("فحص توازن الطبقات", FormKit.PrimaryBrush(), Brushes.White, 140);
            reconcileButton.Click += OnReconcileLayersClicked;
            buttons.Children.Add(reconcileButton);

            Button rebuildButton = FormKit.ActionButton("بدء تشغيل المحرك", FormKit.SuccessBrush(), Brushes.White, 140);
            rebuildButton.Click += OnActivateCostingEngineClicked;
            buttons.Children.Add(rebuildButton);

            Button deactivateButton = FormKit.ActionButton("تعطيل المحرك", FormKit.DangerBrush(), Brushes.White, 165);
            deactivateButton.Click += OnDeactivateEngineClicked;
            buttons.Children.Add(deactivateButton);

            body.Children.Add(buttons);
            Border card = FormKit.Card(new Thickness(14), 12, body);
            card.Margin = new Thickness(0, 0, 0, 14);
            return card;
        }
        /// <summary>
        /// Shows ItemCostingEngine.IsEnabled in the label's text and colour: the success colour
        /// when layers are on, the muted colour for the moving-average default.
        /// </summary>
        private void RefreshEngineState()
        {
            bool active = ItemCostingEngine.IsEnabled();
            _engineStateText.Text = active ? "المحرك النشط: طبقات التكلفة مفعّلة" : "المحرك النشط: طريقة المتوسط المتحرك (افتراضي)";
            _engineStateText.Foreground = active ? FormKit.SuccessBrush() : FormKit.MutedBrush();
        }

        /// <summary>
        /// Runs a command and, if it throws, logs the exception under the accounting category with
        /// action as its context, then shows a friendly warning. The finally block clears
        /// Mouse.OverrideCursor even after a throw; the engine commands reset the cursor only on
        /// their normal path.
        /// </summary>
        private void RunGuarded(Action command, string action)
        {
            try
            {
                command();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, action, AppText.Tx("SSET_INV_MOD"), null, AppText.Tx("SSET_ENG_OP_HELPER"), null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, AppText.Tx("SSET_ENG_OP_HELPER"), MelroliaErrorCategory.Inventory), AppText.Tx("DLG_ERROR"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Parses the tolerance with the invariant culture; unparseable or negative text becomes
        /// 0.01. For example, "0.5" gives 0.5, "abc" gives 0.01, "-3" gives 0.01 and "0" stays 0. A
        /// null Text falls back to the SSET_ZERO_NUM text before trimming.
        /// </summary>
        private decimal ReadTolerance()
        {
            decimal tolerance;
            if (!decimal.TryParse((_txtTolerance.Text ?? AppText.Tx("SSET_ZERO_NUM")).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out tolerance) || tolerance < 0m)
            {
                tolerance = 0.01m;
            }
            return tolerance;
        }

        /// <summary>
        /// Rebuilds cost layers from history after four checks, cheapest first: senior permission,
        /// a confirmation naming the effective policy, an expected-balance prompt where blank input
        /// stops, then the supervisor PIN. The trimmed expected balance is passed to
        /// RebuildFromHistoryGuarded as unparsed text.
        /// </summary>
        private void RebuildCostLayers()
        {
            if (!_hasSeniorPermission)
            {
                MessageBox.Show(AppText.Tx("SSET_REBLD_PERM"), AppText.Tx("DLG_ALERT"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!_confirm(AppText.Tx("SSET_REBLD_TTL"),
                AppText.Tx("SSET_REBLD_CONF_1") + CostPolicyService.GetPolicyDisplayName(CostPolicyService.GetEffectivePolicy()) + AppText.Tx("SSET_REBLD_CONF_2")))
            {
                return;
            }
            string expectedBalance = FormKit.PromptText(AppText.Tx("SSET_REBLD_TTL"), AppText.Tx("SSET_GUARD_EXPECT_PROMPT"));
            if (string.IsNullOrWhiteSpace(expectedBalance))
            {
                return;
            }
            bool supervisorOk = _requireSupervisorPin(AppText.Tx("SSET_INV_CORR"));
            if (!supervisorOk)
            {
                return;
            }
            Mouse.OverrideCursor = Cursors.Wait;
            CostLayerOperationResult result = CostLayerRebuildService.RebuildFromHistoryGuarded(_userId, expectedBalance.Trim(), supervisorOk);
            Mouse.OverrideCursor = null;
            // The engine label is refreshed before the result is checked, so it is current even
            // when the rebuild reports failure.
            RefreshEngineState();
            if (!result.Success)
            {
                MessageBox.Show(result.Message, AppText.Tx("DLG_ERROR"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // On success, a fresh reconciliation runs and its report is appended to the service
            // message, so the user sees a post-rebuild check in the same box.
            CostLayerReconciliation verify = CostLayerRebuildService.Reconcile();
            MessageBox.Show(result.Message + AppText.Tx("SSET_ENG_VERIFY") + verify.BuildReport(), AppText.Tx("DLG_ERROR"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Runs a reconciliation and compares the absolute Difference with the tolerance, capped at
        /// 1.00. For example, a field value of 5 gives 1.00, so a difference of -0.75 passes and
        /// 1.20 does not; the verdict follows the report in one box.
        /// </summary>
        private void ShowReconciliation()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            CostLayerReconciliation report = CostLayerRebuildService.Reconcile();
            Mouse.OverrideCursor = null;
            decimal tolerance = Math.Min(ReadTolerance(), 1.00m);
            string verdict = Math.Abs(report.Difference) <= tolerance
                ? "الفرق ضمن حد التسوية " + tolerance.ToString("N2") + " دينار: النظام في حالة توازن."
                : "الفرق خارج حد التسوية " + tolerance.ToString("N2") + " دينار: استخدم زر بدء تشغيل المحرك بالبديل الصريح.";
            MessageBox.Show(report.BuildReport() + AppText.Tx("SSET_NL_NL") + verdict, AppText.Tx("SSET_RECON_CHECK_T"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Starts the layer engine. An already-enabled engine returns before the permission check;
        /// otherwise permission, confirmation and supervisor PIN must all pass. The Yes/No answer
        /// becomes the manual flag passed with the tolerance to ActivateEngine, and the final icon
        /// depends on whether the engine is enabled afterwards, not on the outcome text.
        /// </summary>
        private void ActivateCostingEngine()
        {
            if (ItemCostingEngine.IsEnabled())
            {
                MessageBox.Show(AppText.Tx("SSET_ENG_ALR_ON"), AppText.Tx("DLG_ERROR"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!_hasSeniorPermission)
            {
                MessageBox.Show(AppText.Tx("SSET_ENG_ACT_PERM"), AppText.Tx("DLG_ALERT"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!_confirm(AppText.Tx("SSET_ENG_CFRM_TTL"), AppText.Tx("SSET_ENG_CFRM_BODY")))
            {
                return;
            }
            if (!_requireSupervisorPin(AppText.Tx("SSET_ENG_CFRM_TTL")))
            {
                return;
            }
            bool manual = MessageBox.Show(AppText.Tx("SSET_ENG_OPEN_CONF"), AppText.Tx("SSET_ENG_OVR_TTL"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            Mouse.OverrideCursor = Cursors.Wait;
            string outcome = CostLayerRebuildService.ActivateEngine(_userId, ReadTolerance(), manual);
            Mouse.OverrideCursor = null;
            RefreshEngineState();
            MessageBox.Show(outcome, AppText.Tx("DLG_ERROR"), MessageBoxButton.OK, ItemCostingEngine.IsEnabled() ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        /// <summary>
        /// Switches the engine off after an enabled-state check, senior permission, a non-blank
        /// expected value and the supervisor PIN. A null return from DeactivateEngine shows the
        /// SSET_ENG_DEACT_OK text, and any other return is shown as-is with the error icon; the
        /// label is refreshed either way.
        /// </summary>
        private void DeactivateCostingEngine()
        {
            if (!ItemCostingEngine.IsEnabled())
            {
                MessageBox.Show(AppText.Tx("SSET_DEP_ALR_OFF"), AppText.Tx("DLG_ERROR"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!_hasSeniorPermission)
            {
                MessageBox.Show(AppText.Tx("SSET_ENG_DEACT_PERM"), AppText.Tx("DLG_ALERT"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string expected = FormKit.PromptText(AppText.Tx("SSET_DEP_TTL"), AppText.Tx("SSET_GUARD_DEP_PROMPT"));
            if (string.IsNullOrWhiteSpace(expected))
            {
                return;
            }
            if (!_requireSupervisorPin(AppText.Tx("SSET_DEP_TTL")))
            {
                return;
            }
            // Unlike the other engine commands, no wait cursor is set around this call.
            string outcome = CostLayerRebuildService.DeactivateEngine(_userId, expected.Trim());
            RefreshEngineState();
            if (outcome == null)
            {
                MessageBox.Show(AppText.Tx("SSET_ENG_DEACT_OK"), AppText.Tx("DLG_ERROR"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show(outcome, AppText.Tx("DLG_ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }
}
