/*
 * Helper types for the settings surface. Most hold captured controls, the owning surface or a
 * lookup value, so their methods can be attached as WPF event handlers or passed as LINQ
 * predicates. Business-type cards share one BusinessTypeCardSync: its updating flag stops the
 * Checked/Unchecked handlers from re-entering while they flip other boxes, and its orderedChoice
 * list keeps pick order until SyncOrderedChoice passes it to ApplyBusinessTypes. The payroll,
 * prefix and service-charge handlers write settings themselves; each checks _canEditPolicies
 * first, confirms success and calls MarkSaveSucceeded, and sends any exception to LogAndShowError.
 * The other form states pass raw control values to methods on the surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.Payroll;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace RalveDor.AppForms.Settings
{
    public partial class SystemSettingsWpfSurface : UserControl
    {
        /// <summary>
        /// Turns on the business-types editor only when the user may edit policies and the
        /// developer gate session is unlocked. It then rebuilds the selected section and reapplies
        /// the current search text. The flag is set before the refresh, so anything the refresh
        /// reads sees the new value. If the search box does not exist yet, null text is passed.
        /// </summary>
        private void ApplyEditingState()
        {
            _businessTypesEditingExpanded = _canEditPolicies && DaqiqDeveloperGate.IsSessionUnlocked;
            RefreshSelectedSection();
            ApplySearchFilter(_settingsSearchBox?.Text);
        }

        /// <summary>
        /// One navigation entry of the settings surface. Build makes its content on demand, and
        /// CachedContent keeps the result, so IsCreated is the only "already built" signal here. Id
        /// is just Title, so two sections with the same title cannot be told apart by Id.
        /// </summary>
        private sealed class SettingsSection
        {
            public string Title;
            public string Icon;
            public string[] ScreenKeys;
            public string Keywords;
            public string Help;
            /// <summary>
            /// Factory for the section body. Its result is expected to land in CachedContent, which
            /// is what IsCreated tests.
            /// </summary>
            public Func<FrameworkElement> Build;
            public Button NavButton;
            public bool RequiresDeveloperUnlock;
            public bool FillViewport;
            /// <summary>
            /// Compared without regard to case by ScreenRequest.MatchesStandaloneKey; ScreenKey
            /// returns this same value.
            /// </summary>
            public string StandaloneScreenKey;
            public FrameworkElement CachedContent;
            public FrameworkElement CachedShell;
            /// <summary>
            /// Search text for the section. CorpusMatcher tests it with string.Contains, which is
            /// ordinal and case-sensitive, so the corpus and the term must already share the same
            /// casing.
            /// </summary>
            public string SearchCorpus;
            public string QuickCorpus;

            /// <summary>A section is known by its title.</summary>
            public string Id => Title;
            /// <summary>The screen that opens this section on its own.</summary>
            public string ScreenKey => StandaloneScreenKey;
            /// <summary>True once the section's controls have been built.</summary>
            public bool IsCreated => CachedContent != null;
        }

        /// <summary>
        /// Id/Name pair used as a combo box item. The selection handlers below cast SelectedItem to
        /// this type and act on Id, and they ignore a null selection or an item of any other type.
        /// </summary>
        private sealed class ComboItem
        {
            public string Id
            {
                get;
                set;
            }
            public string Name
            {
                get;
                set;
            }
        }
        /// <summary>
        /// Carries only a message for a rejected settings value; it adds no fields beyond
        /// Exception.
        /// </summary>
        private sealed class SettingsValidationException : Exception
        {
            public SettingsValidationException(string message) : base(message) { }
        }
        /// <summary>
        /// Combo item for a cost policy code. ToString returns Text, so a ComboBox with no display
        /// path shows Text while Value carries the DaqiqCostPolicyCode.
        /// </summary>
        private sealed class ComboItem2
        {
            public string Text
            {
                get;
                set;
            }
            public DaqiqCostPolicyCode Value
            {
                get;
                set;
            }
            public override string ToString() => Text;
        }

        /// <summary>
        /// Stateless predicates and projections reached through the single Instance and passed as
        /// method groups, for example to Where and Select in SyncOrderedChoice. The static fields
        /// are delegate slots whose signatures match those methods.
        /// </summary>
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();

            public static Func<string, bool> TextPredicate;
            public static Action<string> TextAction;
            public static Func<string, bool> ReservedPredicate;
            public static Func<bool> FlagFunc;
            public static Func<string, string, bool> EquivalencePredicate;
            public static Func<InstallmentInterestProfile, bool> ProfileNotDefault;
            public static Func<DaqiqDirtyTracker, bool> DirtyPredicate;
            public static Func<string, bool> HasTextPredicate;
            public static Func<SettingsSection, bool> GeneralSectionPredicate;
            public static Func<KeyValuePair<DaqiqBusinessType, CheckBox>, bool> CheckedEntryPredicate;
            public static Func<KeyValuePair<DaqiqBusinessType, CheckBox>, DaqiqBusinessType> CheckedEntryKey;
            public static Func<string, string> ChartLabelFunc;
            public static Func<string, int> CatalogCountFunc;
            public static Func<KeyValuePair<string, bool>, string> EntryToKey;
            public static Func<SettingsSection, bool> SectionTitlePredicate;
            public static Func<DaqiqBusinessType, string> BusinessTypeTitleFunc;

            internal bool IsExcluded(string text)
            {
                return false;
            }

            internal void NoOpText(string text)
            {
            }

            internal bool IsReserved(string text)
            {
                return false;
            }

            internal bool IsUnlocked()
            {
                return false;
            }

            internal bool AreEquivalent(string first, string second)
            {
                return false;
            }

            /// <summary>
            /// True when the profile's Mode differs, ignoring case, from one localized mode string.
            /// The profile must not be null, because Mode is read directly.
            /// </summary>
            internal bool IsNotDefaultMode(InstallmentInterestProfile profile)
            {
                return !string.Equals(profile.Mode, Localization2.UiStrings.BLw(), StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// A null tracker counts as not dirty, so a check for any dirty tracker can run over a
            /// list that contains nulls.
            /// </summary>
            internal bool IsDirty(DaqiqDirtyTracker tracker)
            {
                return tracker != null && tracker.IsDirty;
            }

            /// <summary>
            /// Whitespace counts as empty: "  " gives false and " a " gives true.
            /// </summary>
            internal bool HasText(string text)
            {
                return !string.IsNullOrWhiteSpace(text);
            }

            /// <summary>
            /// Exact, case-sensitive comparison of the section title with one localized title.
            /// </summary>
            internal bool IsGeneralSection(SettingsSection section)
            {
                return section.Title == Localization2.UiStrings.hCN();
            }

            /// <summary>
            /// An indeterminate (null) IsChecked counts as unchecked.
            /// </summary>
            internal bool IsEntryChecked(KeyValuePair<DaqiqBusinessType, CheckBox> entry)
            {
                return entry.Value.IsChecked.GetValueOrDefault();
            }

            internal DaqiqBusinessType GetBusinessType(KeyValuePair<DaqiqBusinessType, CheckBox> entry)
            {
                return entry.Key;
            }

            /// <summary>
            /// Wraps the family's short title between two localized strings to build the chart
            /// label.
            /// </summary>
            internal string FormatChartLabel(string family)
            {
                return Localization2.UiStrings.aDZ() + ChartFamilyService.ShortTitle(family) + Localization2.UiStrings.Mr();
            }

            internal int GetCatalogCount(string family)
            {
                return ChartFamilyService.CatalogCount(family);
            }

            /// <summary>
            /// Projects a family-to-flag entry to its key, for example to collect family names from
            /// a choice map.
            /// </summary>
            internal string GetEntryKey(KeyValuePair<string, bool> entry)
            {
                return entry.Key;
            }

            /// <summary>
            /// Same exact title comparison as IsGeneralSection, shaped for the
            /// SectionTitlePredicate slot.
            /// </summary>
            internal bool HasSectionTitle(SettingsSection section)
            {
                return section.Title == Localization2.UiStrings.hCN();
            }

            /// <summary>
            /// Takes the display title from the business type's definition in
            /// DaqiqBusinessTypeService.
            /// </summary>
            internal string GetBusinessTypeTitle(DaqiqBusinessType type)
            {
                return DaqiqBusinessTypeService.GetDefinition(type).Title;
            }
        }

        /// <summary>
        /// Holds the clicked button so a section search can find the section whose NavButton is
        /// that same button instance.
        /// </summary>
        private sealed class ClickContext
        {
            public Button button;

            internal bool MatchesNavButton(SettingsSection section)
            {
                return section.NavButton == button;
            }
        }

        /// <summary>
        /// Holds one section's corpus text so that search terms can be tested against it in a LINQ
        /// call.
        /// </summary>
        private sealed class CorpusMatcher
        {
            public string corpus;

            internal bool CorpusContains(string term)
            {
                return corpus.Contains(term);
            }
        }

        /// <summary>
        /// Bound to one section's navigation button. A click shows that section. Any exception is
        /// logged and shown through the outer class's static LogAndShowError, with the section
        /// title appended to the message, so it does not escape the WPF event.
        /// </summary>
        private sealed class NavClickHandler
        {
            public SystemSettingsWpfSurface Owner;
            public SettingsSection section;

            internal void OnSectionClick(object sender, RoutedEventArgs e)
            {
                try
                {
                    Owner.ShowSection(section);
                }
                catch (Exception ex)
                {
                    LogAndShowError(ex, DaqiqErrorCategory.Ui, Messages.MessageTexts.YX(), Messages.MessageTexts.Yx() + section.Title, Localization2.UiStrings.aiJ());
                }
            }
        }

        /// <summary>
        /// Opens a separate screen by passing sKey to the owner's _openScreen. A failure is
        /// reported with the section's title as the caption.
        /// </summary>
        private sealed class ScreenOpenHandler
        {
            public SystemSettingsWpfSurface Owner;
            public SettingsSection section;
            public string sKey;

            internal void OnOpenScreenClick(object sender, RoutedEventArgs e)
            {
                try
                {
                    Owner._openScreen(sKey);
                }
                catch (Exception ex)
                {
                    LogAndShowError(ex, DaqiqErrorCategory.Ui, Messages.MessageTexts.YY(), Messages.MessageTexts.Yy(), section.Title);
                }
            }
        }

        /// <summary>
        /// Shared state for the business-type card grid. cardBorders and checks are keyed by the
        /// same types, and orderedChoice records the order in which types were checked. updating is
        /// the re-entry guard used by every BusinessTypeCardState, and updateCardVisuals is called
        /// after each change.
        /// </summary>
        private sealed class BusinessTypeCardSync
        {
            public Dictionary<DaqiqBusinessType, Border> cardBorders;
            public Dictionary<DaqiqBusinessType, CheckBox> checks;
            public bool updating;
            public List<DaqiqBusinessType> orderedChoice;
            public Action updateCardVisuals;
            public SystemSettingsWpfSurface Owner;

            /// <summary>
            /// A card counts as selected only if a check box exists for its key and that box is
            /// checked. Selected cards get a 2-pixel primary-brush border on the fixed
            /// RGB(239,246,255) fill; all others get a 1-pixel line-brush border on white.
            /// </summary>
            internal void UpdateCardBorders()
            {
                foreach (KeyValuePair<DaqiqBusinessType, Border> card in cardBorders)
                {
                    CheckBox check;
                    bool selected = checks.TryGetValue(card.Key, out check) && check.IsChecked.GetValueOrDefault();
                    card.Value.BorderThickness = new Thickness(selected ? 2 : 1);
                    card.Value.BorderBrush = selected ? FormKit.PrimaryBrush() : FormKit.LineBrush();
                    card.Value.Background = selected ? new SolidColorBrush(Color.FromRgb(239, 246, 255)) : Brushes.White;
                }
            }

            /// <summary>
            /// Builds the final list to apply. Checked types keep their order from orderedChoice,
            /// checked types missing from it are added in the dictionary's enumeration order, and
            /// unchecked types are dropped. The current business type then moves to the front, but
            /// only if it is checked. Example: orderedChoice [B, A], checked {A, B, C}, current A
            /// gives [B, A], then [B, A, C], then [A, B, C].
            /// </summary>
            internal void SyncOrderedChoice(object sender, RoutedEventArgs e)
            {
                HashSet<DaqiqBusinessType> checkedTypes = new HashSet<DaqiqBusinessType>(
                    checks.Where(DelegateCache.Instance.IsEntryChecked).Select(DelegateCache.Instance.GetBusinessType));
                List<DaqiqBusinessType> ordered = orderedChoice.Where(checkedTypes.Contains).ToList();
                foreach (KeyValuePair<DaqiqBusinessType, CheckBox> entry in checks)
                {
                    if (entry.Value.IsChecked.GetValueOrDefault() && !ordered.Contains(entry.Key))
                    {
                        ordered.Add(entry.Key);
                    }
                }
                DaqiqBusinessType current = DaqiqBusinessTypeService.Current;
                if (ordered.Remove(current))
                {
                    ordered.Insert(0, current);
                }
                Owner.ApplyBusinessTypes(ordered);
            }
        }

        /// <summary>
        /// Handlers for one card. check and type identify the card, and Owner is the sync object
        /// that all cards share.
        /// </summary>
        private sealed class BusinessTypeCardState
        {
            public CheckBox check;
            public DaqiqBusinessType type;
            public BusinessTypeCardSync Owner;

            /// <summary>
            /// A press that starts on the check box itself is left to the box, which toggles on its
            /// own; otherwise the box would flip twice. A press anywhere else on the card flips the
            /// box, and an indeterminate box becomes checked. Setting IsChecked raises the box's
            /// Checked or Unchecked event.
            /// </summary>
            internal void OnCardMouseDown(object sender, MouseButtonEventArgs e)
            {
                if (e.OriginalSource is CheckBox)
                {
                    return;
                }
                check.IsChecked = !check.IsChecked.GetValueOrDefault();
            }

            /// <summary>
            /// Comprehensive excludes every other type. Checking it resets orderedChoice to just
            /// [Comprehensive] and unchecks all other boxes. Checking any other type removes
            /// Comprehensive from the list, unchecks its box and appends the type once. The boxes
            /// unchecked here raise their own handlers, which return at once while updating is
            /// true, so the list is not edited twice. The finally block clears the flag even if
            /// something throws.
            /// </summary>
            internal void OnTypeChecked(object sender, RoutedEventArgs e)
            {
                if (Owner.updating)
                {
                    return;
                }
                Owner.updating = true;
                try
                {
                    if (type == DaqiqBusinessType.Comprehensive)
                    {
                        Owner.orderedChoice.Clear();
                        Owner.orderedChoice.Add(type);
                        foreach (KeyValuePair<DaqiqBusinessType, CheckBox> entry in Owner.checks)
                        {
                            if (entry.Key != type)
                            {
                                entry.Value.IsChecked = false;
                            }
                        }
                    }
                    else
                    {
                        Owner.orderedChoice.Remove(DaqiqBusinessType.Comprehensive);
                        CheckBox comprehensiveCheck;
                        if (Owner.checks.TryGetValue(DaqiqBusinessType.Comprehensive, out comprehensiveCheck))
                        {
                            comprehensiveCheck.IsChecked = false;
                        }
                        if (!Owner.orderedChoice.Contains(type))
                        {
                            Owner.orderedChoice.Add(type);
                        }
                    }
                    Owner.updateCardVisuals();
                }
                finally
                {
                    Owner.updating = false;
                }
            }

            /// <summary>
            /// Removes the type from the pick order; Remove does nothing if the type is not in the
            /// list. The guard skips this while another handler is changing boxes.
            /// </summary>
            internal void OnTypeUnchecked(object sender, RoutedEventArgs e)
            {
                if (Owner.updating)
                {
                    return;
                }
                Owner.updating = true;
                try
                {
                    Owner.orderedChoice.Remove(type);
                    Owner.updateCardVisuals();
                }
                finally
                {
                    Owner.updating = false;
                }
            }
        }

        /// <summary>
        /// Records the user's choice for one extra chart family and asks the owner to refresh all
        /// family checks. While _extraRefreshing is set, changes made by that refresh are ignored,
        /// so they cannot overwrite _extraFamilyChoice. An indeterminate box is stored as false.
        /// </summary>
        private sealed class ExtraFamilyCardState
        {
            public string FamilyName;
            public CheckBox FamilyCheck;
            public SystemSettingsWpfSurface Owner;

            internal void OnExtraFamilyToggled(object sender, RoutedEventArgs e)
            {
                if (Owner._extraRefreshing)
                {
                    return;
                }
                Owner._extraFamilyChoice[FamilyName] = FamilyCheck.IsChecked.GetValueOrDefault();
                Owner.RefreshExtraFamilyChecks();
            }
        }

        /// <summary>
        /// True for a different family whose closure, computed from that family alone, contains
        /// Family, meaning the other family brings Family in. Family itself is always excluded.
        /// </summary>
        private sealed class ExtraFamilyRefreshState
        {
            public string Family;

            internal bool IsOtherFamilyOf(string other)
            {
                return other != Family && ChartFamilyService.Closure(new string[] { other }).Contains(Family);
            }
        }

        /// <summary>
        /// Holds the effective family sets before (now) and after (next) a change, so that families
        /// can be filtered by whether they are missing from either set.
        /// </summary>
        private sealed class ExtraFamilySaveContext
        {
            public ChartFamilyService.EffectiveSet now;
            public ChartFamilyService.EffectiveSet next;

            internal bool IsNotInNow(string family)
            {
                return !now.Families.Contains(family);
            }

            internal bool IsNotInNext(string family)
            {
                return !next.Families.Contains(family);
            }
        }

        /// <summary>
        /// Tests membership in the InUse list of the next effective set.
        /// </summary>
        private sealed class FamilyProbe
        {
            public ChartFamilyService.EffectiveSet next;

            internal bool IsInUse(string family)
            {
                return next.InUse.Contains(family);
            }
        }

        /// <summary>
        /// Splits families against an in-use list and an extra list. IsExtraOnly reads Probe.next,
        /// so Probe must be set before it is called.
        /// </summary>
        private sealed class ExtraFamilyFilter
        {
            public List<string> inUse;
            public List<string> extra;
            public FamilyProbe Probe;

            /// <summary>
            /// True for a family that is not in use but is listed in the next set's Extra.
            /// </summary>
            internal bool IsExtraOnly(string family)
            {
                return !inUse.Contains(family) && Probe.next.Extra.Contains(family);
            }

            /// <summary>
            /// True for a family that is in neither the in-use list nor the extra list.
            /// </summary>
            internal bool IsUnclaimed(string family)
            {
                return !inUse.Contains(family) && !extra.Contains(family);
            }
        }

        /// <summary>
        /// Launch handler for a screen card. A failure message gets the card title appended after a
        /// localized prefix.
        /// </summary>
        private sealed class ScreenCardContext
        {
            public SystemSettingsWpfSurface Owner;
            public string screenKey;
            public string title;

            internal void OnLaunchClick(object sender, RoutedEventArgs e)
            {
                try
                {
                    Owner._openScreen(screenKey);
                }
                catch (Exception ex)
                {
                    LogAndShowError(ex, DaqiqErrorCategory.Ui, Messages.MessageTexts.YZ(), Localization2.UiStrings.hmV() + title, Localization2.UiStrings.aiJ());
                }
            }
        }

        /// <summary>
        /// Finds the section for a screen key, ignoring case. A null key matches a section whose
        /// StandaloneScreenKey is also null, because string.Equals treats two nulls as equal.
        /// </summary>
        private sealed class ScreenRequest
        {
            public string screenKey;

            internal bool MatchesStandaloneKey(SettingsSection section)
            {
                return string.Equals(section.StandaloneScreenKey, screenKey, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Finds a section by title, ignoring case; if several titles match, which one wins depends
        /// on the caller's LINQ call.
        /// </summary>
        private sealed class SectionTitleMatcher
        {
            public string title;

            internal bool MatchesSectionTitle(SettingsSection section)
            {
                return string.Equals(section.Title, title, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class PayrollFormState
        {
            public SystemSettingsWpfSurface Owner;
            public TextBox txtEmpRate;
            public TextBox txtEmprRate;
            public TextBox txtCeiling;
            public TextBox txtExemption;
            public PayrollSettingsService svc;
            public ToggleButton tglBasicOnly;

            /// <summary>
            /// Each field is parsed with -1 as the fallback, so a fallback result fails the range
            /// checks below. Rates are entered as percentages from 0 to 100 and stored as
            /// fractions, so 12.5 is saved as 0.125. The ceiling and exemption only need to be zero
            /// or more; they have no upper bound. An exception from saving is reported in the
            /// Database category.
            /// </summary>
            internal void SavePayrollSettings()
            {
                try
                {
                    if (!Owner._canEditPolicies)
                    {
                        MessageBox.Show(Localization2.UiStrings.hDX(), Localization2.UiStrings.GW(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    decimal employeeRate = FormKit.ParseUserDecimal(txtEmpRate.Text, -1m);
                    decimal employerRate = FormKit.ParseUserDecimal(txtEmprRate.Text, -1m);
                    decimal ceiling = FormKit.ParseUserDecimal(txtCeiling.Text, -1m);
                    decimal exemption = FormKit.ParseUserDecimal(txtExemption.Text, -1m);
                    if (employeeRate < 0m || employeeRate > 100m || employerRate < 0m || employerRate > 100m)
                    {
                        MessageBox.Show(Messages.MessageTexts.Yz(), Messages.MessageTexts.yA(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    if (ceiling < 0m || exemption < 0m)
                    {
                        MessageBox.Show(Messages.MessageTexts.ya(), Messages.MessageTexts.yA(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    svc.SaveParameters(new Ias19PayrollEngine.PayrollParameters
                    {
                        EmployeeContributionRate = employeeRate / 100m,
                        EmployerContributionRate = employerRate / 100m,
                        SocialSecurityOnBasicOnly = tglBasicOnly.IsChecked.GetValueOrDefault(),
                        SocialSecurityWageCeiling = ceiling,
                        MonthlyTaxExemption = exemption
                    });
                    MessageBox.Show(Messages.MessageTexts.yB(), Messages.MessageTexts.yA(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    Owner.MarkSaveSucceeded();
                }
                catch (Exception ex)
                {
                    LogAndShowError(ex, DaqiqErrorCategory.Database, Messages.MessageTexts.yb(), Messages.MessageTexts.yC(), Messages.MessageTexts.yA());
                }
            }
        }

        private sealed class StockLevelsFormState
        {
            public SystemSettingsWpfSurface Owner;
            public TextBox txtConsumption;
            public TextBox txtSafety;
            public TextBox txtCoverage;
            public TextBox txtSea;
            public TextBox txtAir;
            public TextBox txtLand;
            public TextBox txtReserve;
            public ToggleButton chkDeduct;
            public ToggleButton chkInApp;
            public ToggleButton chkWhats;
            public TextBox txtPhone;

            /// <summary>
            /// Passes the raw texts and toggle states on unchanged, with indeterminate toggles read
            /// as false; parsing and validation happen in the owner's SaveStockLevelSettings.
            /// </summary>
            internal void SaveStockLevelSettings()
            {
                Owner.SaveStockLevelSettings(txtConsumption.Text, txtSafety.Text, txtCoverage.Text, txtSea.Text, txtAir.Text, txtLand.Text, txtReserve.Text,
                    chkDeduct.IsChecked.GetValueOrDefault(), chkInApp.IsChecked.GetValueOrDefault(), chkWhats.IsChecked.GetValueOrDefault(), txtPhone.Text);
            }
        }

        private sealed class PrefixesSaveHandler
        {
            public SystemSettingsWpfSurface Owner;
            public TextBox txtPrefixes;

            /// <summary>
            /// Stores the prefix text trimmed, and a null Text is stored as an empty string. The
            /// edit permission is checked before anything is written.
            /// </summary>
            internal void SavePrefixes(object sender, RoutedEventArgs e)
            {
                try
                {
                    if (!Owner._canEditPolicies)
                    {
                        MessageBox.Show(Localization2.UiStrings.hDX(), Localization2.UiStrings.GW(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    DaqiqSettingsService.Set(Localization2.UiStrings.CmY(), (txtPrefixes.Text ?? string.Empty).Trim(), Owner._userId, Messages.MessageTexts.yc());
                    MessageBox.Show(Messages.MessageTexts.yD(), Localization2.UiStrings.aTS(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    Owner.MarkSaveSucceeded();
                }
                catch (Exception ex)
                {
                    LogAndShowError(ex, DaqiqErrorCategory.Ui, Messages.MessageTexts.yd(), Messages.MessageTexts.yE(), Localization2.UiStrings.aTS());
                }
            }
        }

        private sealed class LeaveFormState
        {
            public SystemSettingsWpfSurface Owner;
            public TextBox txtMaxDays;

            /// <summary>
            /// Passes the carry-over toggle state straight to the owner.
            /// </summary>
            internal void OnMaxDaysToggled(bool enabled)
            {
                Owner.SaveLeaveCarryOverFlag(enabled);
            }

            /// <summary>
            /// Sends the raw max-days text to the owner, which parses and saves it.
            /// </summary>
            internal void OnMaxDaysApplied(object sender, RoutedEventArgs e)
            {
                Owner.SaveLeaveMaxDays(txtMaxDays.Text);
            }
        }

        private sealed class RegionalFormState
        {
            public ComboBox cboState;
            public SystemSettingsWpfSurface Owner;
            public ComboBox cboPrint;

            /// <summary>
            /// Applies the picked business type by Id. A null or non-ComboItem selection, such as a
            /// cleared box, is ignored.
            /// </summary>
            internal void OnStateSelected(object sender, SelectionChangedEventArgs e)
            {
                ComboItem item = cboState.SelectedItem as ComboItem;
                if (item != null)
                {
                    Owner.ApplyBusinessTypeSelection(item.Id);
                }
            }

            /// <summary>
            /// The toggle chooses one of two stored values and the matching audit message.
            /// </summary>
            internal void OnPrintToggled(bool enabled)
            {
                Owner.SaveSettingValue(Localization2.UiStrings.hEN(),
                    enabled ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP(),
                    enabled ? Messages.MessageTexts.yF() : Messages.MessageTexts.ye());
            }

            /// <summary>
            /// Saves the picked print option's Id. The audit message depends on whether that Id
            /// equals one particular localized value.
            /// </summary>
            internal void OnPrintSelected(object sender, SelectionChangedEventArgs e)
            {
                ComboItem item = cboPrint.SelectedItem as ComboItem;
                if (item != null)
                {
                    Owner.SaveSettingValue(Localization2.UiStrings.hEP(), item.Id,
                        item.Id == Localization2.UiStrings.GJw() ? Messages.MessageTexts.yG() : Messages.MessageTexts.yf());
                }
            }
        }

        private sealed class ContractsFormState
        {
            public ComboBox cboState;
            public SystemSettingsWpfSurface Owner;

            /// <summary>
            /// Passes the picked contracts state Id to the owner, and does nothing when there is no
            /// ComboItem selection.
            /// </summary>
            internal void OnStateChanged(object sender, SelectionChangedEventArgs e)
            {
                ComboItem item = cboState.SelectedItem as ComboItem;
                if (item != null)
                {
                    Owner.ApplyContractsState(item.Id);
                }
            }

            /// <summary>
            /// Stores one of two values for the contracts flag, with a message that matches the new
            /// state.
            /// </summary>
            internal void OnFlagToggled(bool enabled)
            {
                Owner.SaveContractsSettingValue(Localization2.UiStrings.heB(),
                    enabled ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP(),
                    enabled ? Messages.MessageTexts.yH() : Messages.MessageTexts.yg());
            }

            /// <summary>
            /// Opens the contracts screen through the owner's _openScreen; no error handling is
            /// added here.
            /// </summary>
            internal void OnOpenScreenRequested()
            {
                Owner._openScreen(Localization2.UiStrings.aFY());
            }
        }

        /// <summary>
        /// Handlers for the installment settings section. profileIds runs parallel to the items of
        /// cboDefaultProfile, so a combo index doubles as an index into this list.
        /// </summary>
        private sealed class InstallmentSettingsHandler
        {
            public SystemSettingsWpfSurface Owner;
            public TextBox txtDefaultMonths;
            public TextBox txtMinInstallment;
            public ComboBox cboDefaultProfile;
            public List<int> profileIds;
            public TextBox txtDaysBefore;
            public TextBox txtDaysAfter;
            public TextBox txtRepeatDays;
            public TextBox txtTemplate;
            public TextBox txtDailyTime;

            internal void OnRequireFlagToggled(bool enabled)
            {
                Owner.SaveBoolSetting(Localization2.UiStrings.aye(), enabled, enabled ? Localization2.UiStrings.iKW() : Messages.MessageTexts.yh());
            }

            internal void OnEnabledFlagToggled(bool enabled)
            {
                Owner.SaveBoolSetting(Localization2.UiStrings.heh(), enabled, enabled ? Messages.MessageTexts.yi() : Messages.MessageTexts.yI());
            }

            internal void OnModeToggled(bool enabled)
            {
                // Saves one of two localized deferral-mode values, chosen by the toggle.
                Owner.SaveDeferralMode(enabled ? Localization2.UiStrings.CXM() : Localization2.UiStrings.CXl());
            }

            internal void OnInstallmentDefaultsApplied(object sender, RoutedEventArgs e)
            {
                Owner.SaveInterestSettings(txtDefaultMonths.Text, txtMinInstallment.Text);
            }

            /// <summary>
            /// Maps the selected index to a profile id. For example, index 2 saves profileIds[2].
            /// An index of -1 (no selection) or one past the end of the list is ignored. The audit
            /// message has the selected item's text appended.
            /// </summary>
            internal void OnDefaultProfileChanged(object sender, SelectionChangedEventArgs e)
            {
                int index = cboDefaultProfile.SelectedIndex;
                if (index < 0 || index >= profileIds.Count)
                {
                    return;
                }
                Owner.SaveIntSetting(Localization2.UiStrings.hen(), profileIds[index], Messages.MessageTexts.yJ() + Convert.ToString(cboDefaultProfile.SelectedItem));
            }

            internal void OnShowInstallmentProfilesClick(object sender, RoutedEventArgs e)
            {
                Owner.ShowInstallmentProfilesDialog();
            }

            /// <summary>
            /// Sends the five raw reminder texts to the owner, which handles parsing and saving.
            /// </summary>
            internal void OnReminderSave(object sender, RoutedEventArgs e)
            {
                Owner.SaveReminderSettings(txtDaysBefore.Text, txtDaysAfter.Text, txtRepeatDays.Text, txtTemplate.Text, txtDailyTime.Text);
            }

            internal void OnReminderFlagToggled(bool enabled)
            {
                Owner.SaveBoolSetting(Localization2.UiStrings.CYf(), enabled, enabled ? Messages.MessageTexts.yK() : Messages.MessageTexts.yj());
            }

            internal void OnDailyFlagToggled(bool enabled)
            {
                Owner.SaveBoolSetting(Localization2.UiStrings.CYG(), enabled, enabled ? Messages.MessageTexts.yL() : Messages.MessageTexts.yk());
            }
        }

        /// <summary>
        /// Handlers for the service-charge section: a button that opens the related screen, and a
        /// save for the enable flag, three amounts and two accounting flags.
        /// </summary>
        private sealed class ServiceChargeSaveHandler
        {
            public SystemSettingsWpfSurface Owner;
            public ToggleButton chkScEnabled;
            public TextBox txtDineIn;
            public TextBox txtTakeaway;
            public TextBox txtDelivery;
            public ToggleButton chkScTaxable;
            public ToggleButton chkScEntityRevenue;

            internal void OnServiceChargeOpenClick(object sender, RoutedEventArgs e)
            {
                Owner.OpenScreenByKey(Localization2.UiStrings.hDj());
            }

            /// <summary>
            /// Writes six settings, one Set call at a time. If one call throws, the calls before it
            /// have already run, the rest are skipped, and the catch reports the failure. Toggles
            /// are stored as one of two localized values. A null amount text falls back to the same
            /// localized value used for "off" before trimming.
            /// </summary>
            internal void SaveServiceChargeSettings()
            {
                try
                {
                    if (!Owner._canEditPolicies)
                    {
                        MessageBox.Show(Localization2.UiStrings.hDX(), Localization2.UiStrings.GW(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    DaqiqSettingsService.Set(Localization2.UiStrings.hFv(), chkScEnabled.IsChecked.GetValueOrDefault() ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP(), Owner._userId, Messages.MessageTexts.yl());
                    DaqiqSettingsService.Set(Localization2.UiStrings.hFw(), (txtDineIn.Text ?? Localization2.UiStrings.RP()).Trim(), Owner._userId, Messages.MessageTexts.yM());
                    DaqiqSettingsService.Set(Localization2.UiStrings.hFx(), (txtTakeaway.Text ?? Localization2.UiStrings.RP()).Trim(), Owner._userId, Messages.MessageTexts.ym());
                    DaqiqSettingsService.Set(Localization2.UiStrings.hFy(), (txtDelivery.Text ?? Localization2.UiStrings.RP()).Trim(), Owner._userId, Messages.MessageTexts.yN());
                    DaqiqSettingsService.Set(Localization2.UiStrings.hFz(), chkScTaxable.IsChecked.GetValueOrDefault() ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP(), Owner._userId, Messages.MessageTexts.yn());
                    DaqiqSettingsService.Set(Localization2.UiStrings.hfa(), chkScEntityRevenue.IsChecked.GetValueOrDefault() ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP(), Owner._userId, Messages.MessageTexts.yO());
                    MessageBox.Show(Messages.MessageTexts.yo(), Messages.MessageTexts.yP(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    Owner.MarkSaveSucceeded();
                }
                catch (Exception ex)
                {
                    LogAndShowError(ex, DaqiqErrorCategory.Database, Messages.MessageTexts.yp(), Messages.MessageTexts.yQ(), Localization2.UiStrings.agb());
                }
            }
        }
    }
}
