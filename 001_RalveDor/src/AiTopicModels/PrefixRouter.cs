/*
 * Maps a mode, a name and a flag to one of a fixed set of result strings, and tests whether a name
 * belongs to a larger fixed set. ResolveName trims the name, picks a branch by mode and flag, then
 * runs prefix checks in a set order, returning on the first match. StartsWithAny does the prefix
 * test and is case-sensitive, while IsKnown looks names up in Known, which ignores case. The only
 * state is Known, which is built once when the class is first used and never changed afterwards.
 */
using System;
using System.Collections.Generic;

namespace AiTopicModels
{
    internal static class PrefixRouter
    {
        internal static bool IsKnown(string name)
        {
            // Blank names are turned away before the lookup, and the lookup ignores case.
            return !string.IsNullOrWhiteSpace(name) && Known.Contains(name);
        }

        internal static string ResolveName(int mode, string name, bool flag)
        {
            // A null name becomes empty, and trimming lets a name with leading spaces still match
            // a prefix.
            string text = (name ?? string.Empty).Trim();
            switch (mode)
            {
                case 2:
                    // Mode 2 never looks at the name, so only the flag decides the result.
                    return flag ? Localization2.UiStrings.Ba() : Localization2.UiStrings.BA();
                case 3:
                    // Without the flag, the aS prefix is checked before the DpQ/Dpq pair and wins
                    // over it. With the flag, aS is never checked.
                    return flag ? (StartsWithAny(text, Localization2.UiStrings.DpQ(), Localization2.UiStrings.Dpq()) ? Localization2.UiStrings.ar() : Localization2.UiStrings.at()) : (StartsWithAny(text, Localization2.UiStrings.aS()) ? Localization2.UiStrings.@as() : (StartsWithAny(text, Localization2.UiStrings.DpQ(), Localization2.UiStrings.Dpq()) ? Localization2.UiStrings.aR() : Localization2.UiStrings.aT()));
                // This covers every mode other than 2 and 3, including 0 and negative values.
                default:
                    if (flag)
                    {
                        // A name that matches several prefixes gets the result of the earliest
                        // check here.
                        if (StartsWithAny(text, Localization2.UiStrings.DPh(), Localization2.UiStrings.DPi()))
                        {
                            return Localization2.UiStrings.BJ();
                        }
                        if (StartsWithAny(text, Localization2.UiStrings.CAJ()))
                        {
                            return Localization2.UiStrings.BD();
                        }
                        // The Dho prefix is also checked in the branch without the flag, but there
                        // it gives Bf rather than BG.
                        return StartsWithAny(text, Localization2.UiStrings.Dho()) ? Localization2.UiStrings.BG() : Localization2.UiStrings.BI();
                    }
                    // Without the flag, five checks run in turn, and CAJ comes last, unlike the
                    // flag branch where it comes second.
                    if (StartsWithAny(text, Localization2.UiStrings.DhI()))
                    {
                        return Localization2.UiStrings.BB();
                    }
                    if (StartsWithAny(text, Localization2.UiStrings.ekd()))
                    {
                        return Localization2.UiStrings.BE();
                    }
                    if (StartsWithAny(text, Localization2.UiStrings.Doz(), Localization2.UiStrings.DPa()))
                    {
                        return Localization2.UiStrings.aQ();
                    }
                    if (StartsWithAny(text, Localization2.UiStrings.Dho()))
                    {
                        return Localization2.UiStrings.Bf();
                    }
                    // A blank name matches no prefix, so it ends at Bg here, or at BI when the
                    // flag is set.
                    return StartsWithAny(text, Localization2.UiStrings.CAJ()) ? Localization2.UiStrings.Bc() : Localization2.UiStrings.Bg();
            }
        }

        private static bool StartsWithAny(string text, params string[] prefixes)
        {
            // A blank or whitespace-only name returns false before any prefix is tried.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            foreach (string value in prefixes)
            {
                // The ordinal comparison matches case exactly and does not depend on culture.
                if (text.StartsWith(value, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Known holds every value ResolveName can return, plus others. The collection initializer
        /// calls Add, which skips duplicates instead of throwing.
        /// </summary>
        private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Localization2.UiStrings.BI(),
            Localization2.UiStrings.Bh(),
            Localization2.UiStrings.bj(),
            Localization2.UiStrings.BJ(),
            Localization2.UiStrings.Bi(),
            Localization2.UiStrings.BD(),
            Localization2.UiStrings.Bc(),
            Localization2.UiStrings.Bg(),
            Localization2.UiStrings.BV(),
            Localization2.UiStrings.aQ(),
            Localization2.UiStrings.BB(),
            Localization2.UiStrings.Bb(),
            Localization2.UiStrings.BE(),
            Localization2.UiStrings.Be(),
            Localization2.UiStrings.Bf(),
            Localization2.UiStrings.BG(),
            Localization2.UiStrings.Ba(),
            Localization2.UiStrings.BA(),
            Localization2.UiStrings.aX(),
            Localization2.UiStrings.CN(),
            Localization2.UiStrings.aw(),
            Localization2.UiStrings.CP(),
            Localization2.UiStrings.aY(),
            Localization2.UiStrings.Cq(),
            Localization2.UiStrings.ax(),
            Localization2.UiStrings.Cs(),
            Localization2.UiStrings.az(),
            Localization2.UiStrings.aZ(),
            Localization2.UiStrings.au(),
            Localization2.UiStrings.av(),
            Localization2.UiStrings.ay(),
            Localization2.UiStrings.Cx(),
            Localization2.UiStrings.aq(),
            Localization2.UiStrings.ar(),
            Localization2.UiStrings.at(),
            Localization2.UiStrings.DE(),
            Localization2.UiStrings.@as(),
            Localization2.UiStrings.aR(),
            Localization2.UiStrings.aT()
        };
    }
}
