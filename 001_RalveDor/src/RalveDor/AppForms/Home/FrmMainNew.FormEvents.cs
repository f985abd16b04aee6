/*
 * Drives the main window's navigation menu and its lifetime events. RefreshNavigation re-reads
 * settings after clearing caches, then shows or hides individual items, adds or removes the sector
 * workspace group and the projects/contracts group, and reapplies menu enablement. Both
 * RefreshNavigation and SyncSectorGroupElement write the shared _navBaselineVisibility map. A
 * clicked leaf goes through DispatchNavigation, which tries the asset keys, then the contract and
 * project keys, and only then falls back to OpenScreenByKey. Developer tools stay hidden until a
 * code prompt succeeds. Events raised off the UI thread are marshalled through InvokeOnUiThread,
 * and OnFormClosed detaches the handlers the form subscribed.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using System.Reflection;
using DevExpress.XtraEditors;
using DevExpress.XtraBars.Navigation;
using DevExpress.XtraTabbedMdi;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Permission;

namespace RalveDor.AppForms.Home
{
    public partial class FrmMainNew : XtraForm, IDaqiqMainWindow, ItemEditor.IMainNavigationHost
    {
        /// <summary>
        /// Rebuilds menu visibility from current settings. It returns without doing anything once
        /// the form is disposing or the accordion is missing, and any failure is reported through
        /// HandleException instead of being thrown to the caller.
        /// </summary>
        private void RefreshNavigation()
        {
            if (IsDisposed || Disposing || accordionControl1 == null)
                return;
            try
            {
                // Both caches are cleared first so that GetBool here and IsSectorGroupVisible in
                // SyncSectorGroupElement read fresh values rather than values cached earlier in
                // the session.
                RalveDor.Models.DaqiqSettingsService.Invalidate();
                RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.InvalidateCache();
                // When the serials setting is absent it counts as off, because the default passed
                // is false.
                bool serialsEnabled = RalveDor.Models.DaqiqSettingsService.GetBool(
                    RalveDor.Permission.AppPermissionRegistry.ModuleSerials, false);

                if (navBarItemItemSerials != null)
                {
                    navBarItemItemSerials.Visible = serialsEnabled;
                    // The indexer adds or overwrites, so calling this on every refresh never fails
                    // on a key that is already present. The baseline map stays in step with what
                    // was just shown.
                    _navBaselineVisibility[navBarItemItemSerials] = serialsEnabled;
                }
                if (navBarItemWarrantyTracking != null)
                {
                    // Warranty tracking is shown if either feature is on. For example, serials off
                    // with the policy enabled gives visible. When serials are on,
                    // WarrantyPolicyService.IsEnabled is never called because of short-circuit
                    // evaluation.
                    bool warrantyVisible = serialsEnabled ||
                        RalveDor.AppClasses.Warranty.WarrantyPolicyService.IsEnabled();
                    navBarItemWarrantyTracking.Visible = warrantyVisible;
                    _navBaselineVisibility[navBarItemWarrantyTracking] = warrantyVisible;
                }

                // Order matters here. The sector group is synced first. The contracts gate cache
                // is cleared before BuildProjectNavigation asks ContractsModuleGate.IsEnabled.
                // Enablement is applied only after both groups exist or have been removed, and the
                // accordion is repainted last.
                SyncSectorGroupElement();
                RalveDor.AppForms.Contracts.ContractsModuleGate.InvalidateCache();
                BuildProjectNavigation();
                ApplyMenuEnablement();
                accordionControl1.Refresh();
            }
            catch (Exception ex)
            {
                HandleException(ex, DaqiqErrorCategory.Ui,
                    "حدث خطأ أثناء تحديث قوائم النظام.",
                    "RefreshNavBarMenus Main.", false, DaqiqErrorSeverity.Error, null);
            }
        }

        /// <summary>
        /// Keeps the sector workspace group in line with the business-type setting. The group is
        /// found among top-level elements only, by an exact match on its caption. If it should be
        /// visible and is missing, it is added; if it is already present, nothing changes. If it
        /// should be hidden and is present, it is removed.
        /// </summary>
        private void SyncSectorGroupElement()
        {
            AccordionControlElement workspace = accordionControl1.Elements
                .OfType<AccordionControlElement>()
                .FirstOrDefault(e => e.Text == "منصة تشغيل الأنشطة والعقار");
            bool contractsVisible = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService
                .IsSectorGroupVisible(GeneratedUiTextCatalog.ContractsActivitiesSectorGroup);

            if (contractsVisible)
            {
                if (workspace == null)
                    AddSectorGroupMenu();
                return;
            }

            if (workspace != null)
            {
                // ToList takes a snapshot of the direct children, and each one is dropped from the
                // baseline map so that no entries remain for elements that are about to leave the
                // menu. Deeper descendants are not visited.
                foreach (AccordionControlElement child in workspace.Elements.OfType<AccordionControlElement>().ToList())
                    _navBaselineVisibility.Remove(child);
                accordionControl1.Elements.Remove(workspace);
            }
        }

        /// <summary>
        /// Subscribed to the static SyncStatusUpdated event and detached again in OnFormClosed.
        /// </summary>
        private void OnSyncStatusUpdated(object? sender, EventArgs e)
        {
            // InvokeOnUiThread runs the label refresh directly on the UI thread and queues it from
            // any other thread.
            InvokeOnUiThread(RefreshSyncStatusLabel, GeneratedUiTextCatalog.SyncStatusRefreshContext);
        }

        /// <summary>
        /// Stops the sync runtime and detaches handlers. ConnectionChanged, ContextChanged,
        /// CompanyInfoSaved and SyncStatusUpdated are reached through type names, so they are
        /// static events. Without these detaches they would keep referencing and calling into this
        /// closed form.
        /// </summary>
        private void OnFormClosed(object? sender, FormClosedEventArgs e)
        {
            RalveDor.AppClasses.Sync.MelroliaSyncSettings.StopRuntime();
            RalveDor.AppSettings.AppEvents.ConnectionChanged -= OnConnectionChanged;
            RalveDor.AppSettings.AppEvents.ContextChanged -= OnContextChanged;
            FrmComInFo.CompanyInfoSaved -= OnCompanyInfoSaved;
            RalveDor.AppClasses.Sync.MelroliaSyncSettings.SyncStatusUpdated -= OnSyncStatusUpdated;
            lookUpFiscalYear.EditValueChanged -= OnFiscalYearChanged;
            xtraTabbedMdiManager.PageAdded -= ConfigureMdiTabPage;
            accordionControl1.ElementClick -= OnElementClick;
            accordionControl1.ExpandStateChanged -= OnExpandStateChanged;
            KeyDown -= OnKeyDown;
            // The clock timer is stopped and then disposed, so _clockTimer cannot be used after
            // the form has closed.
            _clockTimer.Stop();
            _clockTimer.Dispose();
        }

        /// <summary>
        /// Acts only when a group is expanded. It first scrolls to the group's last child and then
        /// to the group itself, so the header ends up in view with as many children below it as
        /// fit. A failure while scrolling is swallowed so that expanding still completes.
        /// </summary>
        private void OnExpandStateChanged(object? sender, ExpandStateChangedEventArgs e)
        {
            if (e?.Element == null || !e.Element.Expanded)
                return;

            try
            {
                if (e.Element.Elements != null && e.Element.Elements.Count > 0)
                    accordionControl1.MakeElementVisible(e.Element.Elements[e.Element.Elements.Count - 1]);
                accordionControl1.MakeElementVisible(e.Element);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only Item-style leaves navigate, so clicks on groups are ignored. A locked setup or
        /// developer element does nothing at all until developer tools have been unlocked.
        /// </summary>
        private void OnElementClick(object? sender, ElementClickEventArgs e)
        {
            if (e.Element == null || e.Element.Style != ElementStyle.Item) return;

            if (IsLockedSetupElement(e.Element) && !_developerToolsUnlocked)
                return;

            DispatchNavigation(e.Element.Name);
        }

        /// <summary>
        /// Each TryOpen method returns true as soon as it recognises the key. It does so even when
        /// permission is refused or opening fails, so OpenScreenByKey only ever receives keys that
        /// neither handler matched.
        /// </summary>
        private void DispatchNavigation(string screenKey)
        {
            if (TryOpenAssetScreen(screenKey)) return;
            if (TryOpenContractOrProjectScreen(screenKey)) return;
            OpenScreenByKey(screenKey);
        }

        /// <summary>
        /// Compares the key against each contract and project navigation key. It returns true for
        /// any matched key, whether the screen opened, the module gate refused, or permission was
        /// denied. It returns false only when nothing matched. An exception is reported and also
        /// returns true, so the fallback is not attempted.
        /// </summary>
        private bool TryOpenContractOrProjectScreen(string screenKey)
        {
            try
            {
                if (screenKey == GeneratedUiTextCatalog.ProjectFileNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(GeneratedUiTextCatalog.ProjectFilePermissionScreen, this))
                        return true;
                    OpenChildForm<RalveDor.AppForms.Projects.FrmProjectFileWpfHost>(() => new RalveDor.AppForms.Projects.FrmProjectFileWpfHost());
                    return true;
                }

                if (screenKey == GeneratedUiTextCatalog.ContractsNavigationKey)
                {
                    // For contract screens the module gate is checked before the view permission,
                    // so a disabled module stops the request before permissions are considered.
                    if (!RalveDor.AppForms.Contracts.ContractsModuleGate.EnsureEnabled(this))
                        return true;
                    if (!PermissionUI.EnsureCanView(GeneratedUiTextCatalog.ContractsPermissionScreen, this))
                        return true;
                    OpenChildForm<RalveDor.AppForms.Contracts.FrmContractsWpfHost>(() => new RalveDor.AppForms.Contracts.FrmContractsWpfHost());
                    return true;
                }

                if (screenKey == GeneratedUiTextCatalog.NewContractNavigationKey)
                {
                    if (!RalveDor.AppForms.Contracts.ContractsModuleGate.EnsureEnabled(this))
                        return true;
                    if (!PermissionUI.EnsureCanView(GeneratedUiTextCatalog.ContractsPermissionScreen, this))
                        return true;
                    // The new-contract editor is shown modally instead of as an MDI child. The
                    // using block disposes it once ShowDialog returns.
                    using (var editor = new RalveDor.AppForms.Contracts.FrmContractEditorWpfHost())
                        editor.ShowDialog(this);
                    return true;
                }

                if (screenKey == GeneratedUiTextCatalog.ContractTemplatesNavigationKey)
                {
                    if (!RalveDor.AppForms.Contracts.ContractsModuleGate.EnsureEnabled(this))
                        return true;
                    if (!PermissionUI.EnsureCanView(GeneratedUiTextCatalog.ContractTemplatesPermissionScreen, this))
                        return true;
                    OpenChildForm<RalveDor.AppForms.Contracts.FrmContractTemplatesWpfHost>(() => new RalveDor.AppForms.Contracts.FrmContractTemplatesWpfHost());
                    return true;
                }

                if (screenKey == GeneratedUiTextCatalog.LeaseContractsNavigationKey)
                {
                    // Lease contracts skips the module gate and uses the form type's name as its
                    // permission screen. This matches the Tag given to its leaf in
                    // BuildProjectNavigation.
                    if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.Leases.FrmLeaseContracts).Name, this))
                        return true;
                    OpenChildForm<RalveDor.AppForms.Leases.FrmLeaseContracts>(() => new RalveDor.AppForms.Leases.FrmLeaseContracts());
                    return true;
                }

                if (screenKey == GeneratedUiTextCatalog.ProjectBillingNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(GeneratedUiTextCatalog.ProjectBillingPermissionScreen, this))
                        return true;
                    // None of the project operation entries checks the module gate. Each one opens
                    // a modal dialog that is disposed as soon as it closes.
                    using (var dialog = new RalveDor.AppForms.Projects.Operations.ProgressBillingDialog(0))
                        dialog.ShowDialog(this);
                    return true;
                }

                if (screenKey == GeneratedUiTextCatalog.ProjectWagesNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(GeneratedUiTextCatalog.ProjectWagesPermissionScreen, this))
                        return true;
                    using (var dialog = new RalveDor.AppForms.Projects.Operations.WagesDialog(0))
                        dialog.ShowDialog(this);
                    return true;
                }

                if (screenKey == GeneratedUiTextCatalog.ProjectExpenseNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(GeneratedUiTextCatalog.ProjectExpensePermissionScreen, this))
                        return true;
                    using (var dialog = new RalveDor.AppForms.Projects.Operations.ProjectExpenseDialog(0))
                        dialog.ShowDialog(this);
                    return true;
                }

                if (screenKey == GeneratedUiTextCatalog.ProjectSubcontractorNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(GeneratedUiTextCatalog.ProjectSubcontractorPermissionScreen, this))
                        return true;
                    using (var dialog = new RalveDor.AppForms.Projects.Operations.SubcontractorBillDialog(0))
                        dialog.ShowDialog(this);
                    return true;
                }

                if (screenKey == GeneratedUiTextCatalog.ProjectAdvanceNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(GeneratedUiTextCatalog.ProjectAdvancePermissionScreen, this))
                        return true;
                    using (var dialog = new RalveDor.AppForms.Projects.Operations.AdvanceReceiptDialog(0))
                        dialog.ShowDialog(this);
                    return true;
                }

                if (screenKey == GeneratedUiTextCatalog.ProjectCollectionNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(GeneratedUiTextCatalog.ProjectCollectionPermissionScreen, this))
                        return true;
                    using (var dialog = new RalveDor.AppForms.Projects.Operations.ProjectCollectionDialog(0))
                        dialog.ShowDialog(this);
                    return true;
                }

                if (screenKey == GeneratedUiTextCatalog.ProjectCompletionNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(GeneratedUiTextCatalog.ProjectCompletionPermissionScreen, this))
                        return true;
                    using (var dialog = new RalveDor.AppForms.Projects.ProjectCompletionWizardDialog())
                        dialog.ShowDialog(this);
                    return true;
                }

                if (screenKey == GeneratedUiTextCatalog.ProjectCloseNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(GeneratedUiTextCatalog.ProjectClosePermissionScreen, this))
                        return true;
                    using (var dialog = new RalveDor.AppForms.Projects.ProjectFinancialCloseDialog())
                        dialog.ShowDialog(this);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                HandleException(ex, DaqiqErrorCategory.Ui,
                    GeneratedUiTextCatalog.ContractsProjectsOpenError,
                    GeneratedUiTextCatalog.ContractsProjectsOpenContext, false, DaqiqErrorSeverity.Error, null);
                return true;
            }
        }

        /// <summary>
        /// Adds or removes the projects/contracts group according to the contracts module gate, and
        /// can safely be called repeatedly. When the module is disabled, an existing group is
        /// removed. When it is enabled and the group already exists, nothing changes. Otherwise
        /// thirteen leaves are created and tagged with their permission screen names, grouped, and
        /// inserted into the accordion.
        /// </summary>
        private void BuildProjectNavigation()
        {
            try
            {
                bool contractsEnabled;
                try
                {
                    contractsEnabled = RalveDor.AppForms.Contracts.ContractsModuleGate.IsEnabled();
                }
                catch (Exception)
                {
                    // A failing gate is treated as disabled, so the group is removed instead of
                    // the whole rebuild failing.
                    contractsEnabled = false;
                }

                AccordionControlElement existingGroup = accordionControl1.Elements
                    .OfType<AccordionControlElement>()
                    .FirstOrDefault(IsProjectsContractsGroup);
                if (!contractsEnabled)
                {
                    if (existingGroup != null)
                        accordionControl1.Elements.Remove(existingGroup);
                    return;
                }
                // An existing group is left untouched, so the _navBarItem fields keep pointing at
                // its elements. New leaves are only built when no group is present.
                if (existingGroup != null)
                    return;

                // Each leaf gets the same key that TryOpenContractOrProjectScreen compares
                // against. Its Tag holds the permission screen name that the matching branch
                // checks before opening.
                _navBarItemProjectFile = CreateLeafElement(GeneratedUiTextCatalog.ProjectFileNavigationKey, GeneratedUiTextCatalog.ProjectFileNavigationText);
                _navBarItemProjectFile.Tag = GeneratedUiTextCatalog.ProjectFilePermissionScreen;
                _navBarItemContracts = CreateLeafElement(GeneratedUiTextCatalog.ContractsNavigationKey, GeneratedUiTextCatalog.ContractsNavigationText);
                _navBarItemContracts.Tag = GeneratedUiTextCatalog.ContractsPermissionScreen;
                _navBarItemContractNew = CreateLeafElement(GeneratedUiTextCatalog.NewContractNavigationKey, GeneratedUiTextCatalog.NewContractNavigationText);
                _navBarItemContractNew.Tag = GeneratedUiTextCatalog.ContractsPermissionScreen;
                _navBarItemContractTemplates = CreateLeafElement(GeneratedUiTextCatalog.ContractTemplatesNavigationKey, GeneratedUiTextCatalog.ContractTemplatesNavigationText);
                _navBarItemContractTemplates.Tag = GeneratedUiTextCatalog.ContractTemplatesPermissionScreen;
                _navBarItemLeaseContracts = CreateLeafElement(GeneratedUiTextCatalog.LeaseContractsNavigationKey, GeneratedUiTextCatalog.LeaseContractsNavigationText);
                _navBarItemLeaseContracts.Tag = typeof(RalveDor.AppForms.Leases.FrmLeaseContracts).Name;
                _navBarItemProjectBilling = CreateLeafElement(GeneratedUiTextCatalog.ProjectBillingNavigationKey, GeneratedUiTextCatalog.ProjectBillingNavigationText);
                _navBarItemProjectBilling.Tag = GeneratedUiTextCatalog.ProjectBillingPermissionScreen;
                _navBarItemProjectWages = CreateLeafElement(GeneratedUiTextCatalog.ProjectWagesNavigationKey, GeneratedUiTextCatalog.ProjectWagesNavigationText);
                _navBarItemProjectWages.Tag = GeneratedUiTextCatalog.ProjectWagesPermissionScreen;
                _navBarItemProjectExpense = CreateLeafElement(GeneratedUiTextCatalog.ProjectExpenseNavigationKey, GeneratedUiTextCatalog.ProjectExpenseNavigationText);
                _navBarItemProjectExpense.Tag = GeneratedUiTextCatalog.ProjectExpensePermissionScreen;
                _navBarItemProjectSubcontractor = CreateLeafElement(GeneratedUiTextCatalog.ProjectSubcontractorNavigationKey, GeneratedUiTextCatalog.ProjectSubcontractorNavigationText);
                _navBarItemProjectSubcontractor.Tag = GeneratedUiTextCatalog.ProjectSubcontractorPermissionScreen;
                _navBarItemProjectAdvance = CreateLeafElement(GeneratedUiTextCatalog.ProjectAdvanceNavigationKey, GeneratedUiTextCatalog.ProjectAdvanceNavigationText);
                _navBarItemProjectAdvance.Tag = GeneratedUiTextCatalog.ProjectAdvancePermissionScreen;
                _navBarItemProjectCollection = CreateLeafElement(GeneratedUiTextCatalog.ProjectCollectionNavigationKey, GeneratedUiTextCatalog.ProjectCollectionNavigationText);
                _navBarItemProjectCollection.Tag = GeneratedUiTextCatalog.ProjectCollectionPermissionScreen;
                _navBarItemProjectCompletion = CreateLeafElement(GeneratedUiTextCatalog.ProjectCompletionNavigationKey, GeneratedUiTextCatalog.ProjectCompletionNavigationText);
                _navBarItemProjectCompletion.Tag = GeneratedUiTextCatalog.ProjectCompletionPermissionScreen;
                _navBarItemProjectClose = CreateLeafElement(GeneratedUiTextCatalog.ProjectCloseNavigationKey, GeneratedUiTextCatalog.ProjectCloseNavigationText);
                _navBarItemProjectClose.Tag = GeneratedUiTextCatalog.ProjectClosePermissionScreen;

                AccordionControlElement group = CreateGroupElement(
                    GeneratedUiTextCatalog.ProjectsContractsGroupName,
                    GeneratedUiTextCatalog.ProjectsContractsGroupText,
                    global::App.ImageResources.bo_contract,
                    new[]
                    {
                        _navBarItemProjectFile,
                        _navBarItemContracts,
                        _navBarItemContractNew,
                        _navBarItemContractTemplates,
                        _navBarItemLeaseContracts,
                        _navBarItemProjectBilling,
                        _navBarItemProjectWages,
                        _navBarItemProjectExpense,
                        _navBarItemProjectSubcontractor,
                        _navBarItemProjectAdvance,
                        _navBarItemProjectCollection,
                        _navBarItemProjectCompletion,
                        _navBarItemProjectClose
                    });

                AccordionControlElement anchor = accordionControl1.Elements
                    .OfType<AccordionControlElement>()
                    .FirstOrDefault(IsProjectsGroupAnchor);
                // The group is inserted right after the anchor group if one exists, otherwise it
                // is appended. For example, an anchor at index 4 puts the new group at 5. With no
                // anchor and 10 elements, it goes in at 10.
                int insertIndex = anchor != null
                    ? accordionControl1.Elements.IndexOf(anchor) + 1
                    : accordionControl1.Elements.Count;
                accordionControl1.Elements.Insert(insertIndex, group);
            }
            catch (Exception ex)
            {
                HandleException(ex, DaqiqErrorCategory.Ui,
                    GeneratedUiTextCatalog.ProjectNavigationBuildError,
                    GeneratedUiTextCatalog.ProjectNavigationBuildContext, false, DaqiqErrorSeverity.Error, null);
            }
        }

        /// <summary>
        /// Handles the six fixed-asset navigation keys in the same way as the contract handler.
        /// Each permission name comes from the host type's own PermissionScreenName. It returns
        /// false only for keys outside this set.
        /// </summary>
        private bool TryOpenAssetScreen(string screenKey)
        {
            try
            {
                if (screenKey == GeneratedUiTextCatalog.FixedAssetClassesNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(RalveDor.AppForms.Assets.FrmAssetClassesWpfHost.PermissionScreenName, this))
                        return true;
                    OpenChildForm<RalveDor.AppForms.Assets.FrmAssetClassesWpfHost>(() => new RalveDor.AppForms.Assets.FrmAssetClassesWpfHost());
                    return true;
                }
                
                if (screenKey == GeneratedUiTextCatalog.FixedAssetOperationsNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(RalveDor.AppForms.Assets.FrmAssetEventsWpfHost.PermissionScreenName, this))
                        return true;
                    OpenChildForm<RalveDor.AppForms.Assets.FrmAssetEventsWpfHost>(() => new RalveDor.AppForms.Assets.FrmAssetEventsWpfHost());
                    return true;
                }
                
                if (screenKey == GeneratedUiTextCatalog.FixedAssetsImpairmentNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(RalveDor.AppForms.Assets.FrmAssetImpairmentWpfHost.PermissionScreenName, this))
                        return true;
                    OpenChildForm<RalveDor.AppForms.Assets.FrmAssetImpairmentWpfHost>(() => new RalveDor.AppForms.Assets.FrmAssetImpairmentWpfHost());
                    return true;
                }
                
                if (screenKey == GeneratedUiTextCatalog.FixedAssetRegisterNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(RalveDor.AppForms.WpfNative.Reports.Screens.FrmAssetRegisterWpfHost.PermissionScreenName, this))
                        return true;
                    OpenChildForm<RalveDor.AppForms.WpfNative.Reports.Screens.FrmAssetRegisterWpfHost>(() => new RalveDor.AppForms.WpfNative.Reports.Screens.FrmAssetRegisterWpfHost());
                    return true;
                }
                
                if (screenKey == GeneratedUiTextCatalog.FixedAssetReconciliationNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(RalveDor.AppForms.WpfNative.Reports.Screens.FrmAssetReconciliationWpfHost.PermissionScreenName, this))
                        return true;
                    OpenChildForm<RalveDor.AppForms.WpfNative.Reports.Screens.FrmAssetReconciliationWpfHost>(() => new RalveDor.AppForms.WpfNative.Reports.Screens.FrmAssetReconciliationWpfHost());
                    return true;
                }
                
                if (screenKey == GeneratedUiTextCatalog.FixedAssetDepreciationForecastNavigationKey)
                {
                    if (!PermissionUI.EnsureCanView(RalveDor.AppForms.WpfNative.Reports.Screens.FrmDepreciationForecastWpfHost.PermissionScreenName, this))
                        return true;
                    OpenChildForm<RalveDor.AppForms.WpfNative.Reports.Screens.FrmDepreciationForecastWpfHost>(() => new RalveDor.AppForms.WpfNative.Reports.Screens.FrmDepreciationForecastWpfHost());
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                HandleException(ex, DaqiqErrorCategory.Ui,
                    "عذراً، حدث خطأ غير متوقع أثناء فتح مجموعة الأصول والإهلاك.",
                    "TryOpenAssetsScreen Main.", false, DaqiqErrorSeverity.Error, null);
                // Returning true after an error stops DispatchNavigation from passing the same key
                // on to the other handlers.
                return true;
            }
        }

        /// <summary>
        /// Ctrl+Alt+D opens the developer unlock prompt. Handled and SuppressKeyPress stop the
        /// keystroke from going any further.
        /// </summary>
        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e == null)
                return;

            if (e.Control && e.Alt && e.KeyCode == Keys.D)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                PromptDeveloperUnlock();
            }
        }

        /// <summary>
        /// Compares by reference against the menu fields. The setup wizard counts as locked only
        /// while initial setup is locked, whereas the four developer tool items are always treated
        /// as locked.
        /// </summary>
        private bool IsLockedSetupElement(AccordionControlElement? element)
        {
            if (ReferenceEquals(element, navBarItemSetupWizard) && DaqiqFirstRunService.IsInitialSetupLocked) return true;
            return ReferenceEquals(element, navBarItemSystemHealthCheck)
                || ReferenceEquals(element, navBarItemDbMigrations)
                || ReferenceEquals(element, navBarItemInvoiceAccountingTestSuite)
                || ReferenceEquals(element, navBarItemSqlConsole);
        }

        /// <summary>
        /// Applies the same rule as IsLockedSetupElement but by key text, compared
        /// case-insensitively. One of the keys is an inline literal rather than a catalog constant.
        /// </summary>
        private static bool IsDeveloperElementKey(string text)
        {
            if (string.Equals(text, GeneratedUiTextCatalog.InitialSetupNavigationKey, StringComparison.OrdinalIgnoreCase)
                && DaqiqFirstRunService.IsInitialSetupLocked)
                return true;
            return string.Equals(text, GeneratedUiTextCatalog.DatabaseMigrationsNavigationKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "فحص سلامة النظام (SystemHealthCheck)", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, GeneratedUiTextCatalog.InvoiceAccountingTestSuiteNavigationKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, GeneratedUiTextCatalog.SqlConsoleNavigationKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stores the unlock flag and updates visibility. The setup wizard is visible when tools
        /// are unlocked or initial setup is not locked, and its Enabled state always follows its
        /// Visible state. The four tool items are both visible and enabled only when unlocked. Any
        /// null field is skipped.
        /// </summary>
        private void SetDeveloperToolsVisible(bool unlocked)
        {
            _developerToolsUnlocked = unlocked;

            if (navBarItemSetupWizard != null)
            {
                navBarItemSetupWizard.Visible = unlocked || !DaqiqFirstRunService.IsInitialSetupLocked;
                navBarItemSetupWizard.Enabled = navBarItemSetupWizard.Visible;
            }

            foreach (AccordionControlElement? item in new[]
            {
                navBarItemSystemHealthCheck,
                navBarItemDbMigrations,
                navBarItemInvoiceAccountingTestSuite,
                navBarItemSqlConsole
            })
            {
                if (item == null) continue;
                item.Visible = unlocked;
                item.Enabled = unlocked;
            }
        }

        /// <summary>
        /// Returns true at once when tools are already unlocked, and otherwise falls through to the
        /// code prompt.
        /// </summary>
        private bool EnsureDeveloperToolsUnlocked()
        {
            if (_developerToolsUnlocked) return true;
            return PromptDeveloperUnlock();
        }

        /// <summary>
        /// If the code prompt is refused, it returns false and changes nothing. On success it shows
        /// the tools, reapplies menu enablement so the newly shown items get their state, and
        /// confirms with an information box. An exception is reported and counts as not unlocked.
        /// </summary>
        private bool PromptDeveloperUnlock()
        {
            try
            {
                if (!RalveDor.AppForms.SystemTools.FrmDeveloperCodePrompt.Require(this))
                    return false;

                SetDeveloperToolsVisible(true);
                ApplyMenuEnablement();
                MessageBox.Show(this, GeneratedUiTextCatalog.DeveloperSectionUnlocked,
                    GeneratedUiTextCatalog.LauncherTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                HandleException(ex, DaqiqErrorCategory.Ui,
                    "تعذّر فتح بوابة كود المطور.",
                    "OpenDeveloperToolsGate Main.", false, DaqiqErrorSeverity.Error, null);
                return false;
            }
        }

        /// <summary>
        /// Runs the action on the UI thread. It does nothing for a null action or a disposing form.
        /// Before the window handle exists the call is dropped rather than deferred. On the UI
        /// thread the action runs synchronously. From another thread it is queued without waiting
        /// for it to run.
        /// </summary>
        private void InvokeOnUiThread(Action action, string context)
        {
            if (action == null || IsDisposed || Disposing)
                return;

            if (!IsHandleCreated)
                return;

            if (!InvokeRequired)
            {
                action();
                return;
            }

            try
            {
                BeginInvoke(new Action(() =>
                {
                    // Disposal is checked again when the queued call runs, because the form may
                    // close between queuing and execution.
                    if (IsDisposed || Disposing)
                        return;
                    action();
                }));
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Raised by the static AppEvents.ConnectionChanged, possibly off the UI thread, so the
        /// session check is marshalled.
        /// </summary>
        private void OnConnectionChanged()
        {
            InvokeOnUiThread(CheckStaleMemoryAndSession, GeneratedUiTextCatalog.ConnectionChangedContext);
        }

        private void OnContextChanged()
        {
            InvokeOnUiThread(RefreshHeaderLabelsOnContextChange, GeneratedUiTextCatalog.ContextChangedContext);
        }

        /// <summary>
        /// Starts the connection supervisor first and then prepares the window. The remaining steps
        /// load user labels and fiscal years, then tags and menu enablement, then the clock and the
        /// welcome screen. Reloading the panels is deferred through RunDelayed instead of running
        /// inside Load.
        /// </summary>
        private void OnMainFormLoad(object? sender, EventArgs e)
        {
            DaqiqConnectionSupervisor.Start(this);

            try
            {
                foreach (Control child in Controls)
                {
                    if (child is not System.Windows.Forms.MdiClient mdiClient)
                        continue;

                    // DoubleBuffered is a protected member of Control, so setting it on the
                    // MdiClient needs reflection with NonPublic binding. The null-conditional call
                    // covers a property that is not found, and any other failure is ignored by the
                    // empty catch.
                    var doubleBuffered = typeof(Control).GetProperty("DoubleBuffered",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    doubleBuffered?.SetValue(mdiClient, true, null);
                }
            }
            catch
            {
            }

            RefreshUserInfoLabels();
            LoadFiscalYearLookup();
            ApplyNavigationTags();
            ApplyMenuEnablement();
            UpdateClock();
            ScheduleHomeWelcomeOpen(GeneratedUiTextCatalog.HomeWelcomeOpenContext);
            RalveDor.Classes.DaqiqUiPerformanceHelper.RunDelayed(this, GeneratedUiTextCatalog.PanelsReloadContext, ReloadAllPanels, 450, 500);
        }
    }
}
