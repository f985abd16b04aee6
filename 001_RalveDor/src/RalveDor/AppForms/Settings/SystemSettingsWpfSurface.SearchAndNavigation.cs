/*
 * Drives the settings panel's search and its section navigation. A section is matched against a
 * query in two steps: first its cheap QuickCorpus, then, if that fails, a corpus built lazily from
 * its title, keywords, screen keys and the text found in its built visual tree. Each section's
 * content, search corpus and wrapping shell are built once and cached on the SettingsSection
 * itself, so anything that needs a rebuild must clear those caches first. ShowSection highlights
 * the nav button, places the content in a grid shell or in the shared ScrollViewer, hides tagged
 * elements that don't match the search, and then refreshes the statistics cards and health badge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using Localization2;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.MessageBox;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfGrid = System.Windows.Controls.Grid;
using WpfMessageBox = System.Windows.MessageBox;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace RalveDor.AppForms.Settings
{
    public partial class SystemSettingsWpfSurface : UserControl
    {
        /// <summary>
        /// The quick corpus is tried first because the full corpus forces the section's content to
        /// be built, which is the expensive part. A null section never matches, and a blank query
        /// matches every non-null section because ContainsAllTerms returns true for it.
        /// </summary>
        private bool MatchesSection(SettingsSection s, string query) {
            if (s == null)
                return false;
            if (ContainsAllTerms(s.QuickCorpus ?? string.Empty, query))
                return true;
            return ContainsAllTerms(GetSearchCorpus(s), query);
        }

        /// <summary>
        /// Does nothing until the hint block exists. A blank query shows the neutral hint in the
        /// muted brush. Otherwise the text depends on the count: 0 gives hgu in the danger brush,
        /// and 3 gives hgs + "3" + hgT + hgU in the primary brush, with hgt used in place of hgT
        /// only when the count is exactly 1.
        /// </summary>
        private void UpdateSearchHint(string q, int matchCount) {
            if (_searchHint == null)
                return;
            if (string.IsNullOrEmpty(q)) {
                _searchHint.Text = UiStrings.hgS();
                _searchHint.Foreground = FormKit.MutedBrush();
                return;
            }
            _searchHint.Text = matchCount == 0 ? UiStrings.hgu() : UiStrings.hgs() + matchCount + (matchCount == 1 ? UiStrings.hgt() : UiStrings.hgT()) + UiStrings.hgU();
            _searchHint.Foreground = matchCount == 0 ? FormKit.DangerBrush() : FormKit.PrimaryBrush();
        }

        /// <summary>
        /// Invokes the section's Build delegate on first use and keeps the result. If Build is null
        /// or returns null, CachedContent stays null, so Build is tried again on the next call.
        /// </summary>
        private FrameworkElement GetSectionContent(SettingsSection s) {
            if (s == null)
                return null;
            if (s.CachedContent == null)
                s.CachedContent = s.Build?.Invoke();
            return s.CachedContent;
        }

        /// <summary>
        /// Computed once per section and cached in SearchCorpus. Building it forces the section
        /// content to be created, because CollectSearchText walks that tree. Blank or null parts,
        /// such as a missing Title, are dropped before the parts are joined with FieldSeparator,
        /// and the joined result is normalized so it can be compared with a normalized query.
        /// </summary>
        private string GetSearchCorpus(SettingsSection s) {
            if (s == null)
                return string.Empty;
            if (s.SearchCorpus == null) {
                var parts = new List<string> { s.Title, s.Keywords, s.ScreenKeys == null ? string.Empty : string.Join(UiStrings.FieldSeparator(), s.ScreenKeys) };
                CollectSearchText(GetSectionContent(s), parts);
                s.SearchCorpus = NormalizeForSearch(string.Join(UiStrings.FieldSeparator(), parts.Where(p => !string.IsNullOrWhiteSpace(p))));
            }
            return s.SearchCorpus;
        }

        /// <summary>
        /// Depth-first walk of the visual tree. A TextBlock contributes its Text. Otherwise a
        /// ContentControl contributes its Content, but only when that content is a string. Any
        /// FrameworkElement also adds a string Tag and a string ToolTip. Children are visited in
        /// every case, so non-string content is searched through its own descendants.
        /// </summary>
        private static void CollectSearchText(DependencyObject dep, ICollection<string> parts) {
            if (dep == null || parts == null)
                return;
            if (dep is TextBlock tb)
                parts.Add(tb.Text);
            else if (dep is ContentControl cc && cc.Content is string ss)
                parts.Add(ss);
            if (dep is FrameworkElement fe) {
                if (fe.Tag is string tag)
                    parts.Add(tag);
                if (fe.ToolTip is string tip)
                    parts.Add(tip);
            }
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(dep);
            for (int i = 0; i < n; i++)
                CollectSearchText(System.Windows.Media.VisualTreeHelper.GetChild(dep, i), parts);
        }

        /// <summary>
        /// The query is split on spaces and every term must occur in the corpus. For example, "tax
        /// rate" gives the terms "tax" and "rate", and the result is true only if both are found.
        /// string.Contains is ordinal and case-sensitive, so callers must pass a corpus and query
        /// that are both already normalized.
        /// </summary>
        private static bool ContainsAllTerms(string normalizedCorpus, string query) {
            if (string.IsNullOrWhiteSpace(query))
                return true;
            return query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).All(t => normalizedCorpus.Contains(t));
        }

        /// <summary>
        /// Only elements whose string Tag starts with the hgV prefix, compared ordinally, are
        /// filtered. The rest of such a tag is normalized and matched, and the element is collapsed
        /// when the match fails. The return stops the descent, so tagged elements nested inside an
        /// already filtered one are not evaluated on their own. Elements without the prefix are
        /// left as they are and their children are searched.
        /// </summary>
        private static void ApplyTagFilter(DependencyObject d, string query) {
            if (d == null)
                return;
            if (d is FrameworkElement fe && fe.Tag is string tag) {
                if (tag.StartsWith(UiStrings.hgV(), StringComparison.Ordinal)) {
                    string corpus = NormalizeForSearch(tag.Substring(UiStrings.hgV().Length));
                    fe.Visibility = ContainsAllTerms(corpus, query) ? Visibility.Visible : Visibility.Collapsed;
                    return;
                }
            }
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < n; i++)
                ApplyTagFilter(System.Windows.Media.VisualTreeHelper.GetChild(d, i), query);
        }

        /// <summary>
        /// Null-safe. It trims, lowercases with the invariant culture, then maps three substrings
        /// to one shared replacement and two more substrings to their own replacements. Queries and
        /// corpora must both pass through here so that differing spellings reduce to the same text
        /// before ordinal matching.
        /// </summary>
        private static string NormalizeForSearch(string t) {
            return (t ?? string.Empty).Trim().ToLowerInvariant()
                .Replace(UiStrings.HtI(), UiStrings.Htc()).Replace(UiStrings.Hti(), UiStrings.Htc()).Replace(UiStrings.HtJ(), UiStrings.Htc())
                .Replace(UiStrings.HtG(), UiStrings.Htb()).Replace(UiStrings.Htg(), UiStrings.HTY());
        }

        /// <summary>
        /// Bold 15pt text that cuts off with an ellipsis rather than wrapping.
        /// </summary>
        private static TextBlock CreateTitleBlock() {
            return new TextBlock {
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                FontFamily = FormKit.UiFont(),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        /// <summary>
        /// Sets the margin and minimum width on the element it receives and returns that same
        /// element, so the call can be used inline inside an initializer.
        /// </summary>
        private static FrameworkElement ApplyCardLayout(FrameworkElement f) {
            f.Margin = new Thickness(0, 0, 10, 0);
            f.MinWidth = 210;
            return f;
        }

        /// <summary>
        /// The button starts in the unselected style, and ShowSection applies the highlight. The
        /// click handler captures this section, so each button always opens the section it was made
        /// for.
        /// </summary>
        private Button CreateNavButton(SettingsSection s) {
            var b = new Button {
                Content = s.Icon + UiStrings.ReferenceSeparator() + s.Title,
                Height = 40,
                Margin = new Thickness(0, 2, 0, 2),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(10, 0, 10, 0),
                FontSize = 13.5,
                FontFamily = FormKit.UiFont(),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = FormKit.TextBrush(),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = FormKit.RoundedButtonTemplate()
            };
            b.Click += (sender, _) => ShowSection(s);
            return b;
        }

        /// <summary>
        /// An unavailable section is ignored completely, so the previous highlight and content stay
        /// on screen.
        /// </summary>
        private void ShowSection(SettingsSection section) {
            if (!IsSectionAvailable(section))
                return;
            // The previous button's style is reset first, so at most one button is highlighted. If
            // section.NavButton is null, no button ends up highlighted.
            if (_activeNavButton != null) {
                _activeNavButton.Background = System.Windows.Media.Brushes.Transparent;
                _activeNavButton.Foreground = FormKit.TextBrush();
                _activeNavButton.FontWeight = FontWeights.Normal;
            }
            _activeNavButton = section.NavButton;
            if (_activeNavButton != null) {
                _activeNavButton.Background = FormKit.SoftInfoBrush();
                _activeNavButton.Foreground = FormKit.PrimaryBrush();
                _activeNavButton.FontWeight = FontWeights.Bold;
            }

            FrameworkElement inner = GetSectionContent(section);
            // FillViewport sections bypass the ScrollViewer and go into a two-row grid. The
            // toolbar takes its natural height and the content gets all of the remaining space.
            if (section.FillViewport && inner != null) {
                // The shell is built once, so its help text and open button reflect the section as
                // it was at first display, until RefreshSelectedSection clears the cache.
                if (section.CachedShell == null) {
                    var gridShell = new WpfGrid();
                    gridShell.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                    gridShell.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    var gTool = new WpfGrid { Margin = new Thickness(0, 0, 0, 6) };
                    gTool.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    gTool.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
                    if (!string.IsNullOrWhiteSpace(section.Help)) {
                        var tbHelp = new TextBlock {
                            Text = UiStrings.hgv() + section.Help,
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 11.8,
                            FontFamily = FormKit.UiFont(),
                            Foreground = FormKit.MutedBrush(),
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        WpfGrid.SetColumn(tbHelp, 0);
                        gTool.Children.Add(tbHelp);
                    }
                    // The open button appears only when the section has a standalone screen key.
                    // The key is copied into a local so the click handler captures a plain string.
                    if (!string.IsNullOrWhiteSpace(section.StandaloneScreenKey)) {
                        var bOpen = FormKit.SecondaryButton(UiStrings.hgW(), 155);
                        bOpen.Height = 28;
                        bOpen.FontSize = 11.2;
                        bOpen.Margin = new Thickness(8, 0, 0, 0);
                        string sKey = section.StandaloneScreenKey;
                        bOpen.Click += (_, __) => OpenScreenByKey(sKey);
                        WpfGrid.SetColumn(bOpen, 1);
                        gTool.Children.Add(bOpen);
                    }
                    WpfGrid.SetRow(gTool, 0);
                    gridShell.Children.Add(gTool);
                    WpfGrid.SetRow(inner, 1);
                    gridShell.Children.Add(inner);
                    section.CachedShell = gridShell;
                }
                // When the host is currently showing the shared ScrollViewer, it is detached
                // before the grid shell is placed in the host.
                if (_contentScroll != null && _contentHost.Content == _contentScroll)
                    _contentHost.Content = null;
                _contentHost.Content = section.CachedShell;
                RefreshStatistics();
                // Returns early, so this path skips the text-value capture and the tag filtering
                // that scrolling sections receive.
                return;
            }

            // With help text, the content is stacked under an info bar in a cached StackPanel.
            // Without help text, the content itself goes into the scroll viewer.
            FrameworkElement scrollChild = inner;
            if (!string.IsNullOrWhiteSpace(section.Help) && inner != null) {
                if (section.CachedShell == null) {
                    var pnl = new StackPanel();
                    var heroSection = FormKit.InfoBar(new TextBlock {
                        Text = UiStrings.eiD() + section.Help,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 12.2,
                        FontFamily = FormKit.UiFont(),
                        Foreground = FormKit.TextBrush()
                    });
                    heroSection.Margin = new Thickness(0, 0, 0, 10);
                    pnl.Children.Add(heroSection);
                    pnl.Children.Add(inner);
                    section.CachedShell = pnl;
                }
                scrollChild = section.CachedShell;
            }
            // A single ScrollViewer is created on first use and then reused for every scrolling
            // section. The assignments below are skipped when the content is unchanged.
            if (_contentScroll == null)
                _contentScroll = new ScrollViewer {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                };
            if (_contentScroll.Content != scrollChild)
                _contentScroll.Content = scrollChild;
            if (_contentHost.Content != _contentScroll)
                _contentHost.Content = _contentScroll;
            // The current search is applied on display, so a section opened while a query is
            // active shows only its matching tagged rows. The filter runs on inner rather than on
            // the shell, so the help bar is never hidden.
            CaptureTextBoxValues(scrollChild);
            ApplyTagFilter(inner, NormalizeForSearch(_settingsSearchBox?.Text));
            RefreshStatistics();
        }

        /// <summary>
        /// Cost-policy cards are visible only when inventory and warehouses are enabled, and their
        /// values are filled in only in that case. The missing-settings count turns red when any
        /// setting is missing or the inspection failed. A failed inspection with a total of 0 shows
        /// the dbu marker instead of "0". The warning bar and the top badge follow the same
        /// condition.
        /// </summary>
        private void RefreshStatistics() {
            try {
                bool businessTypesOn = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
                System.Windows.Visibility businessVis = businessTypesOn ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                if (_statPolicyCard != null)
                    _statPolicyCard.Visibility = businessVis;
                if (_statLockCard != null)
                    _statLockCard.Visibility = businessVis;
                if (_statLastChangeCard != null)
                    _statLastChangeCard.Visibility = businessVis;

                if (businessTypesOn) {
                    var costState = CostPolicyService.GetState();
                    _statPolicyValue.Text = CostPolicyService.GetPolicyDisplayName(costState.Policy);
                    _statLockValue.Text = costState.IsLocked ? UiStrings.fWA() + (costState.LockedAt.HasValue ? UiStrings.bKU() + costState.LockedAt.Value.ToString(UiStrings.hy()) : UiStrings.EmptyValueText()) : UiStrings.hgw();
                    _statLockValue.Foreground = costState.IsLocked ? FormKit.SuccessBrush() : FormKit.MutedBrush();
                    _statLastChangeValue.Text = costState.EffectiveFrom.HasValue ? costState.EffectiveFrom.Value.ToString(UiStrings.BDy()) : UiStrings.EmptyMarker();
                }

                var summary = CriticalSettingsService.GetSummary();
                _statMissingValue.Text = summary.HadInspectionFailure && summary.Total == 0 ? UiStrings.dbu() : summary.Total.ToString();
                _statMissingValue.Foreground = summary.Total > 0 || summary.HadInspectionFailure ? FormKit.DangerBrush() : FormKit.SuccessBrush();

                if (summary.Total > 0 || summary.HadInspectionFailure) {
                    _warningText.Text = UiStrings.HrB() + summary.BuildDetailsText() + UiStrings.hgX();
                    _warningBar.Visibility = System.Windows.Visibility.Visible;
                    if (_topHealthBadge != null && _topHealthText != null) {
                        _topHealthBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 242, 242));
                        _topHealthBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 165, 165));
                        _topHealthText.Foreground = FormKit.DangerBrush();
                        _topHealthText.Text = UiStrings.hgx() + summary.Total.ToString();
                    }
                } else {
                    _warningBar.Visibility = System.Windows.Visibility.Collapsed;
                    if (_topHealthBadge != null && _topHealthText != null) {
                        _topHealthBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 253, 245));
                        _topHealthBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(167, 243, 208));
                        _topHealthText.Foreground = FormKit.SuccessBrush();
                        _topHealthText.Text = UiStrings.hgY();
                    }
                }
                // Cleared after a successful refresh, so the first failure after a recovery is
                // logged again, while repeated failures in a row are logged only once.
                _statsRefreshFailureLogged = false;
            } catch (Exception ex) {
                if (!_statsRefreshFailureLogged) {
                    _statsRefreshFailureLogged = true;
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, UiStrings.hgy(), UiStrings.aiI(), null, UiStrings.hgZ(), null, null, null, MelroliaErrorSeverity.Error);
                }
                // Each control is null-checked here because the failure may have happened before
                // they were created. The count shows a marker, and the warning bar shows the
                // user-friendly form of the exception.
                if (_statMissingValue != null)
                    _statMissingValue.Text = UiStrings.dbu();
                if (_warningText != null && _warningBar != null) {
                    _warningText.Text = UiStrings.hgz() + MelroliaErrorHandling.ToUserFriendlyMessage(ex, UiStrings.hHA(), MelroliaErrorCategory.Ui);
                    _warningBar.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Every assignment rebuilds the setup section, including one that sets the same value
        /// again.
        /// </summary>
        public bool IsBusinessTypesEditingExpanded {
            get { return _businessTypesEditingExpanded; }
            set {
                _businessTypesEditingExpanded = value;
                RefreshSelectedSection();
            }
        }

        /// <summary>
        /// Finds the section whose Id equals eJm and drops its cached content and shell, so the
        /// next display rebuilds them with the current expansion state. It redraws immediately only
        /// if that section is the one currently selected. Otherwise the rebuild waits until the
        /// user opens it.
        /// </summary>
        private void RefreshSelectedSection() {
            var secSetup = _sections.FirstOrDefault(x => x.Id == Localization2.UiStrings.eJm());
            if (secSetup != null) {
                secSetup.CachedContent = null; 
                secSetup.CachedShell = null; 
                if (_activeNavButton != null && _activeNavButton == secSetup.NavButton)
                    ShowSection(secSetup);
            }
        }
    }
}
