/*
 * Builds the settings panel that shows the selected business types and the extra chart-family
 * options, and saves the extra-family choice. BuildBusinessTypesPanel reads the effective family
 * set once. It then draws either read-only cards or editable checkbox cards, depending on the edit
 * permission, the developer session and the expansion flag, and always ends with
 * BuildExtraFamiliesSection. That section fills shared instance fields: the checkbox, hint and
 * choice dictionaries and the saved, type, module and in-use family sets. RefreshExtraFamilyChecks
 * and SaveExtraFamilies later read these fields, so the section must be built before either runs.
 * Saving evaluates the choice, previews the families added and removed, asks for confirmation,
 * writes, and then re-shows the first created section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Accounts;
using Localization2;

namespace RalveDor.AppForms.Settings
{
    public partial class SystemSettingsWpfSurface : UserControl
    {
        private FrameworkElement BuildBusinessTypesPanel() // لوحة «أنواع العمل والتوسع»
        {
            var content = new StackPanel { Tag = UiStrings.BusinessTypesSectionTag() };
            content.Children.Add(FormKit.SectionTitle(UiStrings.BusinessTypesTitle()));
            content.Children.Add(new TextBlock
            {
                Text = UiStrings.BusinessTypesIntro(),
                Foreground = FormKit.MutedBrush(),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 14)
            });

            // الأنواع السارية والمجموعات التابعة لها تُقرأ مرة واحدة في بداية عرض اللوحة.
            var plan = SafeLoadEffectiveSet();
            // True only when the plan loaded and it either hides some families or carries no
            // reason. When the plan failed to load, this is false: the family descriptions stay
            // hidden and the extra section shows the unavailable message instead of checkboxes.
            bool fewerThanWhole = plan != null && (!plan.AllVisible || string.IsNullOrEmpty(plan.Reason));
            // Materialised once so that the read-only card order and the starting order of the
            // editing list both follow the stored selection; the set built from it serves the
            // membership checks.
            var selected = MelroliaBusinessTypeService.SelectedTypes.ToList();
            var selectedSet = new HashSet<MelroliaBusinessType>(selected);
            // Editing needs all three at once: policy permission, an unlocked developer session
            // and the expanded flag; any one missing falls back to read-only cards.
            bool editing = _canEditPolicies && MelroliaDeveloperGate.IsSessionUnlocked && _businessTypesEditingExpanded;

            var grid = new WrapPanel { Tag = UiStrings.BusinessTypesGridTag() };
            // Read-only mode draws cards only for the selected types, always with the highlighted
            // style.
            if (!editing)
            {
                foreach (var t in selected)
                {
                    var def = MelroliaBusinessTypeService.GetDefinition(t);
                    var panel = new StackPanel();
                    var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
                    titleRow.Children.Add(new TextBlock
                    {
                        Text = UiStrings.SelectedTypeMark() + def.Icon + UiStrings.ReferenceSeparator() + def.Title,
                        FontSize = 14,
                        FontWeight = FontWeights.Bold,
                        Foreground = FormKit.PrimaryBrush()
                    });
                    panel.Children.Add(titleRow);
                    panel.Children.Add(new TextBlock { Text = def.Note, TextWrapping = TextWrapping.Wrap, Foreground = FormKit.MutedBrush(), FontSize = 12, Margin = new Thickness(0, 8, 0, 0) });
                    // Per-type family lists appear only when the effective set is partial; with a
                    // full set they would add nothing.
                    if (fewerThanWhole)
                    {
                        panel.Children.Add(new TextBlock { Text = DescribeTypeFamilies(t), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 6, 0, 0) });
                    }

                    // The tag joins a fixed prefix with the enum value, so each card can be found
                    // by its type.
                    grid.Children.Add(new Border
                    {
                        Tag = UiStrings.BusinessTypeCardTagPrefix() + t,
                        Child = panel,
                        Width = 240,
                        Padding = new Thickness(12),
                        Margin = new Thickness(0, 0, 10, 10),
                        CornerRadius = new CornerRadius(10),
                        BorderThickness = new Thickness(2),
                        BorderBrush = FormKit.PrimaryBrush(),
                        Background = new SolidColorBrush(Color.FromRgb(239, 246, 255))
                    });
                }

                content.Children.Add(grid);
                // Exactly one of three tails is added: a read-only note without permission, an
                // unlock button when the session is locked, or an edit button otherwise.
                if (!_canEditPolicies)
                {
                    content.Children.Add(new TextBlock
                    {
                        Tag = UiStrings.BusinessTypesReadOnlyTag(),
                        Text = UiStrings.BusinessTypesReadOnlyNote(),
                        Foreground = FormKit.MutedBrush(),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 8, 0, 8)
                    });
                }
                else if (!MelroliaDeveloperGate.IsSessionUnlocked)
                {
                    content.Children.Add(new TextBlock
                    {
                        Tag = UiStrings.BusinessTypesLockedTag(),
                        Text = UiStrings.BusinessTypesLockedNote(),
                        FontWeight = FontWeights.SemiBold,
                        Foreground = FormKit.TextBrush(),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 8, 0, 8)
                    });

                    var unlockButton = FormKit.SecondaryButton(UiStrings.UnlockDeveloperButton(), 200);
                    unlockButton.Tag = UiStrings.UnlockDeveloperButtonTag();
                    unlockButton.Click += OnDeveloperGateClicked;
                    content.Children.Add(unlockButton);
                }
                else
                {
                    content.Children.Add(new TextBlock { Tag = UiStrings.BusinessTypesEditableTag(), Text = UiStrings.BusinessTypesEditableNote(), Foreground = FormKit.MutedBrush(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
                    var editButton = FormKit.SecondaryButton(UiStrings.EditBusinessTypesButton(), 200);
                    editButton.Tag = UiStrings.EditBusinessTypesButtonTag();
                    editButton.Click += OnExpandBusinessTypesEditingClicked;
                    content.Children.Add(editButton);
                }
            }
            else
            {
                // وضع التعديل: ترتيب ثابت — لا يُعاد ترتيب بطاقة عند تفعيل/إلغاء تفعيل غيرها.
                var checks = new Dictionary<MelroliaBusinessType, CheckBox>();
                var cardBorders = new Dictionary<MelroliaBusinessType, Border>();
                // Starts in the stored order. The updater below removes unchecked types and
                // appends newly checked ones at the end, so existing cards keep their place in the
                // saved order.
                var orderedChoice = new List<MelroliaBusinessType>(selected);
                // Re-entrancy guard. The updater sets each checkbox's IsChecked, which raises
                // Checked/Unchecked and would call the updater again; nested calls return at once.
                bool updating = false;
                Action updateCardVisuals = null!;

                updateCardVisuals = () =>
                {
                    if (updating)
                    {
                        return;
                    }

                    updating = true;
                    try
                    {
                        // The desired set is rebuilt from every checkbox rather than from the one
                        // that changed, so card styles and the order list always match the boxes.
                        var desired = new HashSet<MelroliaBusinessType>();
                        foreach (var kv in checks)
                        {
                            if (kv.Value.IsChecked == true)
                            {
                                desired.Add(kv.Key);
                            }
                        }

                        // Trace: the order starts as [A, B]. Checking C gives desired {A, B, C},
                        // nothing is removed and C is appended, giving [A, B, C]. Unchecking A
                        // then gives [B, C].
                        orderedChoice.RemoveAll(t => !desired.Contains(t));
                        foreach (var t in desired)
                        {
                            if (!orderedChoice.Contains(t))
                            {
                                orderedChoice.Add(t);
                            }
                        }

                        // Re-applies the same highlighted or plain style used when the cards were
                        // first created, and keeps every checkbox enabled.
                        foreach (var kv in cardBorders)
                        {
                            bool on = desired.Contains(kv.Key);
                            kv.Value.BorderBrush = on ? FormKit.PrimaryBrush() : FormKit.LineBrush();
                            kv.Value.BorderThickness = new Thickness(on ? 2 : 1);
                            kv.Value.Background = on ? new SolidColorBrush(Color.FromRgb(239, 246, 255)) : Brushes.White;
                            if (checks.TryGetValue(kv.Key, out var chk))
                            {
                                chk.IsChecked = on;
                                chk.IsEnabled = true;
                            }
                        }
                    }
                    finally
                    {
                        updating = false;
                    }
                };

                // Editing mode lists every defined type, not just the selected ones; each checkbox
                // starts from the stored selection.
                foreach (var t in MelroliaBusinessTypeService.Definitions)
                {
                    var type = t.Type;
                    var selectedForType = selectedSet.Contains(type);
                    var chk = new CheckBox
                    {
                        Tag = UiStrings.BusinessTypeCheckTagPrefix() + type,
                        Content = t.Icon + UiStrings.ReferenceSeparator() + t.Title,
                        IsChecked = selectedForType,
                        IsEnabled = true,
                        FontSize = 14,
                        FontWeight = FontWeights.SemiBold
                    };
                    checks.Add(type, chk);

                    var innerPanel = new StackPanel();
                    innerPanel.Children.Add(chk);
                    innerPanel.Children.Add(new TextBlock { Text = t.Note, TextWrapping = TextWrapping.Wrap, Foreground = FormKit.MutedBrush(), FontSize = 12, Margin = new Thickness(0, 8, 0, 0) });
                    if (fewerThanWhole)
                    {
                        innerPanel.Children.Add(new TextBlock { Text = DescribeTypeFamilies(type), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 6, 0, 0) });
                    }

                    var card = new Border
                    {
                        Tag = UiStrings.BusinessTypeCardTagPrefix() + type,
                        Child = innerPanel,
                        Width = 240,
                        Padding = new Thickness(12),
                        Margin = new Thickness(0, 0, 10, 10),
                        CornerRadius = new CornerRadius(10),
                        BorderThickness = new Thickness(selectedForType ? 2 : 1),
                        BorderBrush = selectedForType ? FormKit.PrimaryBrush() : FormKit.LineBrush(),
                        Background = selectedForType ? new SolidColorBrush(Color.FromRgb(239, 246, 255)) : Brushes.White,
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    cardBorders.Add(type, card);
                    // Clicking anywhere on the card flips the checkbox; an indeterminate (null)
                    // state becomes checked. The flip raises Checked/Unchecked, which runs the
                    // updater.
                    card.MouseLeftButtonUp += (_, __) => { chk.IsChecked = chk.IsChecked != true; };
                    chk.Checked += (_, __) => updateCardVisuals();
                    chk.Unchecked += (_, __) => updateCardVisuals();

                    grid.Children.Add(card);
                }

                content.Children.Add(new TextBlock { Text = UiStrings.BusinessTypesEditHint(), TextWrapping = TextWrapping.Wrap, Foreground = FormKit.PrimaryBrush(), Margin = new Thickness(0, 0, 0, 12) });
                content.Children.Add(grid);

                var actions = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
                var saveBt = FormKit.PrimaryButton(UiStrings.SaveBusinessTypesButton(), 220);
                saveBt.Tag = UiStrings.SaveBusinessTypesButtonTag();
                saveBt.Margin = new Thickness(0, 0, 10, 0);
                // Passes a copy of the ordered list, so later toggles do not change the list
                // handed to ApplyBusinessTypes.
                saveBt.Click += (_, __) => ApplyBusinessTypes(orderedChoice.ToList());
                actions.Children.Add(saveBt);

                var cancelBt = FormKit.SecondaryButton(UiStrings.CancelButton(), 150);
                cancelBt.Tag = UiStrings.CancelBusinessTypesButtonTag();
                cancelBt.Click += OnCollapseBusinessTypesEditingClicked;
                actions.Children.Add(cancelBt);
                content.Children.Add(actions);
            }

            // The extra-family section is appended in both modes and reuses the same plan and
            // flag, so both parts reflect one read of the effective set.
            content.Children.Add(BuildExtraFamiliesSection(plan, fewerThanWhole));
            return content;
        }

        /// <summary>
        /// Any exception is logged as a warning and turned into null; callers treat null as
        /// "effective set unavailable" instead of failing the panel.
        /// </summary>
        private static ChartFamilyService.EffectiveSet SafeLoadEffectiveSet()
        {
            try
            {
                return ChartFamilyService.Effective();
            }
            catch (Exception exception)
            {
                Models.DaqiqErrorHandling.TryLogException(exception, Models.DaqiqErrorCategory.Ui, UiStrings.LoadEffectiveFamiliesContext(), UiStrings.SettingsLogSource(), null, UiStrings.LoadEffectiveFamiliesDetail(), null, null, null, Models.DaqiqErrorSeverity.Warning);
                return null;
            }
        }

        /// <summary>أسماء المجموعات المعروضة مفصولة بفاصل.</summary>
        private static string FamilyTitlesText(IEnumerable<string> families)
        {
            // Output follows the order of ChartFamilyService.All, not the input order. Names
            // absent from All are dropped, duplicates appear once, and null input yields an empty
            // join.
            var set = new HashSet<string>(families ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            return string.Join(UiStrings.ListSeparator(), ChartFamilyService.All.Where(set.Contains).Select(ChartFamilyService.Title).ToArray());
        }

        /// <summary>مجموع أعداد المجموعات بلا تكرار.</summary>
        private static string SumDistinctFamilyCounts(IEnumerable<string> families)
        {
            // Duplicates are counted once. For example ["a", "a", "b"] with catalog counts 3 and 5
            // gives 8, formatted with the invariant culture; null input gives 0.
            return (families ?? Enumerable.Empty<string>()).Distinct().Sum(ChartFamilyService.CatalogCount).ToString(UiStrings.CountFormat(), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Describes the families a type brings in. When the type covers at least as many families
        /// as the catalog holds, it uses the "all families" wording with the total; otherwise it
        /// lists the titles. In both cases the account total is appended. Any failure yields an
        /// empty string, so the card shows a blank line instead of breaking the panel.
        /// </summary>
        private static string DescribeTypeFamilies(MelroliaBusinessType type)
        {
            try
            {
                var relevant = ChartFamilyService.TypeFamilies(type);
                if (relevant.Count >= ChartFamilyService.All.Count)
                {
                    return UiStrings.AllFamiliesNotePrefix() + ChartFamilyService.All.Count + UiStrings.AccountsCountSeparator() + SumDistinctFamilyCounts(relevant) + UiStrings.AllFamiliesNoteSuffix();
                }

                return UiStrings.TypeFamiliesNotePrefix() + FamilyTitlesText(relevant) + UiStrings.AccountsCountSeparator() + SumDistinctFamilyCounts(relevant) + UiStrings.TypeFamiliesNoteSuffix();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private FrameworkElement BuildExtraFamiliesSection(ChartFamilyService.EffectiveSet plan, bool fewerThanWhole) // المجموعات الهامشية
        {
            var content = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            content.Children.Add(FormKit.SectionTitle(UiStrings.ExtraFamiliesTitle()));
            var card = new StackPanel();
            card.Children.Add(CreateHintText(UiStrings.ExtraFamiliesIntro()));
            // Entries from an earlier build are dropped. In the early-return path below these
            // dictionaries stay empty, so RefreshExtraFamilyChecks does nothing.
            _extraFamilyChecks.Clear();
            _extraFamilyNotes.Clear();
            _extraFamilyChoice.Clear();

            // No checkboxes are shown when the set is full or unknown; the message tells the two
            // cases apart by whether the plan loaded.
            if (!fewerThanWhole)
            {
                card.Children.Add(CreateHintText(plan == null ? UiStrings.ExtraFamiliesUnavailable() : UiStrings.ExtraFamiliesNotNeeded()));
                var border = FormKit.Card(new Thickness(18), 12, card);
                border.Margin = new Thickness(0, 0, 0, 14);
                content.Children.Add(border);
                return content;
            }

            // Null sets from the plan become empty sets. All copies use ordinal comparison to
            // match the lookups below.
            _extraSaved = new HashSet<string>(plan.Extra ?? new HashSet<string>(), StringComparer.Ordinal);
            _extraFromType = new HashSet<string>(plan.FromType ?? new HashSet<string>(), StringComparer.Ordinal);
            // توسّع النوع يجمع مجموعات تجرّ كل منها الأخرى — نعرض الداخلة فعلياً لا الإدخال الخام فقط.
            _extraFromModules = ChartFamilyService.Closure(plan.FromModules ?? new HashSet<string>());
            // Becomes false when reading in-use families fails. No family is then locked for being
            // in use, and a note tells the user that this status is unknown.
            bool ienabled = true;
            _extraLockedInUse = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // Without an applied database the in-use set stays empty, so nothing is locked for
                // use.
                if (Classes.DatabaseAccess.IsDatabaseApplied)
                {
                    using var lockDb = new Classes.DatabaseAccess();
                    // Closing over the in-use keys also locks the families that the in-use ones
                    // pull in.
                    _extraLockedInUse = ChartFamilyService.Closure(ChartFamilyService.ReadInUse(lockDb).Keys);
                }
            }
            catch (Exception exception)
            {
                ienabled = false;
                Models.DaqiqErrorHandling.TryLogException(exception, Models.DaqiqErrorCategory.Ui, UiStrings.ReadFamiliesInUseContext(), UiStrings.SettingsLogSource(), null, UiStrings.ReadFamiliesInUseDetail(), null, null, null, Models.DaqiqErrorSeverity.Warning);
            }

            var grid = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            foreach (string family in ChartFamilyService.SelectableExtras)
            {
                string f = family;
                // The user's working choice starts from the saved extra set.
                _extraFamilyChoice[f] = _extraSaved.Contains(f);
                var chk = new CheckBox
                {
                    Content = new TextBlock { Text = ChartFamilyService.Title(f) + UiStrings.AccountsCountSeparator() + SumDistinctFamilyCounts(new[] { f }) + UiStrings.ExtraFamilyAccountsSuffix(), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold },
                    Foreground = FormKit.TextBrush(),
                    VerticalContentAlignment = VerticalAlignment.Top
                };
                // WPF raises Click only for user clicks, not for IsChecked changes made in code.
                // The choice map therefore records explicit picks, while refresh-driven changes
                // leave it untouched. During a refresh the handler stops after recording.
                chk.Click += (_, __) =>
                {
                    _extraFamilyChoice[f] = chk.IsChecked == true;
                    if (_extraRefreshing)
                    {
                        return;
                    }

                    RefreshExtraFamilyChecks();
                };
                var hint = new TextBlock { FontSize = 11, Foreground = FormKit.MutedBrush(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(22, 2, 0, 0) };
                var item = new StackPanel { Width = 330, Margin = new Thickness(0, 0, 14, 10) };
                item.Children.Add(chk);
                item.Children.Add(hint);
                grid.Children.Add(item);
                _extraFamilyChecks[f] = chk;
                _extraFamilyNotes[f] = hint;
            }

            card.Children.Add(grid);
            if (!ienabled)
            {
                card.Children.Add(CreateHintText(UiStrings.FamiliesInUseUnknownNote()));
            }

            // When every selectable extra already comes from the type, there is nothing to choose
            // and saving is disabled. An empty selectable list also counts as all automatic.
            bool allAuto = ChartFamilyService.SelectableExtras.All(_extraFromType.Contains);
            if (allAuto)
            {
                card.Children.Add(CreateHintText(UiStrings.AllExtrasFromTypeNote()));
            }

            var apply = FormKit.GradientPrimaryButton(UiStrings.SaveExtraFamiliesButton(), double.NaN);
            apply.HorizontalAlignment = HorizontalAlignment.Left;
            apply.Margin = new Thickness(0, 10, 0, 0);
            apply.IsEnabled = _canEditPolicies && !allAuto;
            apply.Click += OnSaveExtraFamiliesClicked;
            card.Children.Add(apply);
            if (!_canEditPolicies)
            {
                card.Children.Add(CreateHintText(UiStrings.ExtraFamiliesReadOnlyNote()));
            }

            // The first refresh applies lock reasons and hints before the card is shown.
            RefreshExtraFamilyChecks();
            var border2 = FormKit.Card(new Thickness(18), 12, card);
            border2.Margin = new Thickness(0, 0, 0, 14);
            content.Children.Add(border2);
            return content;
        }

        /// <summary>
        /// Checks run in a fixed order (type, then modules, then in use), and the first match
        /// supplies the shown reason.
        /// </summary>
        private string GetExtraLockReason(string family) // سبب إقفال الخيار (وإن لم يكن مقفلاً يُعاد null)
        {
            if (_extraFromType.Contains(family))
            {
                return UiStrings.LockedByTypeReason();
            }

            if (_extraFromModules.Contains(family))
            {
                return UiStrings.LockedByModulesReason();
            }

            if (_extraLockedInUse.Contains(family))
            {
                return UiStrings.LockedByUseReason();
            }

            return null;
        }

        private void RefreshExtraFamilyChecks() // يُعاد رسم مربعات المجموعات الهامشية بحسب التوسّع المُستمَد في كل لحظة
        {
            // Returns early when no checkboxes were built, for example when the effective set was
            // full or unavailable.
            if (_extraFamilyChecks.Count == 0)
            {
                return;
            }

            _extraRefreshing = true;
            try
            {
                // The pulled list holds the choice entries that pass IsMissingEnabledItem; it is
                // computed once per refresh before any box changes.
                var pulled = _extraFamilyChoice.Where(IsMissingEnabledItem).Select(kv => kv.Key).ToList();
                foreach (var kv in _extraFamilyChecks)
                {
                    string family = kv.Key;
                    var chk = kv.Value;
                    var hint = _extraFamilyNotes[family];
                    // A locked family is shown checked and disabled with its reason, whatever the
                    // user picked.
                    string source = GetExtraLockReason(family);
                    if (source != null)
                    {
                        chk.IsChecked = true;
                        chk.IsEnabled = false;
                        hint.Text = source;
                        continue;
                    }

                    _extraFamilyChoice.TryGetValue(family, out var explicitPick);
                    // Trace: if the pulled list is [X] and the closure of X contains Y, then Y,
                    // when not picked explicitly, shows as checked, disabled and "pulled by X".
                    var cause = pulled.Where(other => other != family && ChartFamilyService.Closure(new[] { other }).Contains(family)).ToList();
                    // An explicit pick wins over being pulled, so the user can still untick it.
                    if (!explicitPick && cause.Count > 0)
                    {
                        chk.IsChecked = true;
                        chk.IsEnabled = false;
                        hint.Text = UiStrings.PulledByPrefix() + FamilyTitlesText(cause) + UiStrings.PulledBySuffix();
                        continue;
                    }

                    chk.IsEnabled = _canEditPolicies;
                    chk.IsChecked = explicitPick;
                    // Four hint cases: picked and saved, picked but not yet saved (pending add),
                    // saved but unpicked (pending remove), and neither (empty).
                    hint.Text = explicitPick ? (_extraSaved.Contains(family) ? UiStrings.ExtraSavedNote() : UiStrings.ExtraPendingAddNote()) : _extraSaved.Contains(family) ? UiStrings.ExtraPendingRemoveNote() : string.Empty;
                }
            }
            finally
            {
                _extraRefreshing = false;
            }
        }

        private void SaveExtraFamilies() // حفظ المجموعات الهامشية المؤشّرة مع معاينة الأثر قبل الكتابة
        {
            // Permission is checked again here, independent of the button's enabled state.
            if (!_canEditPolicies)
            {
                MessageBox.Show(UiStrings.NoPolicyPermission(), UiStrings.ExtraFamiliesCaption(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var chosen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string family in ChartFamilyService.SelectableExtras)
                {
                    // For locked families the forced checkmark is ignored: they stay in the extra
                    // set only if they were already saved, so a lock never writes them in.
                    if (GetExtraLockReason(family) != null)
                    {
                        if (_extraSaved.Contains(family))
                        {
                            chosen.Add(family);
                        }
                    }
                    else if (_extraFamilyChoice.TryGetValue(family, out var explicitPick) && explicitPick)
                    {
                        chosen.Add(family);
                    }
                }

                // Saved families outside the selectable list are carried over, so this save cannot
                // drop them.
                foreach (string family in _extraSaved.Where(family => !ChartFamilyService.SelectableExtras.Contains(family)))
                {
                    chosen.Add(family);
                }

                // The evaluation can refuse with a message or report no change; both cases stop
                // before any preview or write.
                var outcome = ChartFamilyService.EvaluateExtra(chosen);
                if (outcome.IsRefused)
                {
                    // رفض صريح مع السبب.
                    MessageBox.Show(outcome.RefusalMessage, UiStrings.ExtraFamiliesCaption(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!outcome.HasChanges)
                {
                    MessageBox.Show(UiStrings.NoExtraChanges(), UiStrings.ExtraFamiliesCaption(), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Preview: compares the current effective families with those the current types
                // plus the new choice would give. With current {A, B} and next {A, C}, A is kept,
                // C is listed as added and B as removed.
                var plan = ChartFamilyService.Effective();
                var nextEffective = ChartFamilyService.EffectiveForSelection(MelroliaBusinessTypeService.SelectedTypes, chosen);
                var enabling = nextEffective.Families.Where(family => !plan.Families.Contains(family)).ToList();
                var disabling = plan.Families.Where(family => !nextEffective.Families.Contains(family)).ToList();

                var break_ = System.Environment.NewLine;
                var message = UiStrings.ExtraConfirmIntro();
                if (enabling.Count > 0)
                {
                    // Account counts are shown only for the families being added.
                    message += break_ + break_ + UiStrings.ExtraAddingPrefix() + FamilyTitlesText(enabling) + UiStrings.AccountsCountSeparator() + SumDistinctFamilyCounts(enabling) + UiStrings.ExtraAddingSuffix();
                }

                if (disabling.Count > 0)
                {
                    message += break_ + break_ + UiStrings.ExtraRemovingPrefix() + FamilyTitlesText(disabling) + UiStrings.ListClosingSuffix();
                }

                message += break_ + break_ + UiStrings.ExtraConfirmQuestion();
                // Any answer other than Yes cancels without writing.
                if (MessageBox.Show(message, UiStrings.ExtraFamiliesCaption(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                // The write is followed by a cache invalidation, so disclosure data is not read
                // from the old family set.
                ChartFamilyService.SetExtra(chosen, _userId);
                DisclosureCatalogHelper.InvalidateCache();
                MessageBox.Show(UiStrings.ExtraSavedMessage() + break_ + UiStrings.ExtraSavedFollowUp(), UiStrings.ExtraFamiliesCaption(), MessageBoxButton.OK, MessageBoxImage.Information);

                // The first section marked as created has its cached content cleared before it is
                // shown again, so it is not redisplayed from the old content.
                var section = _sections.FirstOrDefault(item => item.IsCreated);
                if (section != null)
                {
                    section.CachedContent = null;
                    ShowSection(section);
                }
            }
            catch (ChartFamilyChangeRefusedException refusal)
            {
                MessageBox.Show(refusal.Message, UiStrings.ExtraFamiliesCaption(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, Models.DaqiqErrorCategory.Ui, UiStrings.SaveExtraFamiliesContext(), UiStrings.SaveExtraFamiliesFailed(), UiStrings.ExtraFamiliesCaption());
            }
        }
    }
}
