/*
 * Predicates for matching item editor lookup items, either by trimmed name against a default name
 * ignoring case or by id against a stored unit id.
 */
using RalveDor.AppForms.WpfNative;
using Localization2;
using System;
using System.Windows.Controls;

namespace ItemEditor
{
    internal sealed partial class ItemEditorControl : UserControl
    {
        private sealed partial class DefaultNameFilter
        {
            internal bool MatchesName(ItemEditorLookupItem item)
            {
                // A null name is replaced by the empty-value text before trimming, so it matches
                // only if defaultName equals that text.
                return string.Equals((item.Name ?? UiStrings.EmptyValueText()).Trim(), defaultName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class UnitIdMatcher
        {
            /// <summary>
            /// Defaults to zero until assigned.
            /// </summary>
            public int unitId;

            internal bool MatchesUnitId(ItemEditorLookupItem item)
            {
                return item.Id == unitId;
            }
        }

        private struct GridContainer
        {
            public Grid grid;
        }
    }
}
