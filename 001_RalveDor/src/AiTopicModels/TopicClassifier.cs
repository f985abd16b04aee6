/*
 * Maps a user message plus its context to a single HelpArea by keyword search. ClassifyTopic joins
 * and normalizes the two strings once, then tests nine keyword groups in a fixed sequence through
 * ContainsAny, returning the area of the first group that hits, or Unknown if none do. ContainsAny
 * runs every keyword through the same Normalize as the text, so both sides are compared in one
 * lowercase, spelling-unified, punctuation-free form. No state is kept between calls.
 */
using System;
using System.Text.RegularExpressions;

namespace AiTopicModels
{
    internal static class TopicClassifier
    {
        /// <summary>
        /// Group order is priority: text holding both an accounting keyword and an inventory
        /// keyword returns AccountingGeneral, because the Inventory test is never reached. Moving a
        /// group changes the result for overlapping messages.
        /// </summary>
        public static HelpArea ClassifyTopic(string message, string context)
        {
            // Null context or message count as empty; the space keeps the last word of context
            // from fusing with the first word of message, so a hit may come from either part. If
            // both are blank the normalized text is empty and every group misses.
            string normalized = Normalize((context ?? string.Empty) + " " + (message ?? string.Empty));

            // Accounting
            if (ContainsAny(normalized, Localization2.UiStrings.dda(), Localization2.UiStrings.arI(), Localization2.UiStrings.bfd(),
                Localization2.UiStrings.bfe(), Localization2.UiStrings.FyV(), Localization2.UiStrings.FPG(), Localization2.UiStrings.aVi(),
                Localization2.UiStrings.Fyv(), Localization2.UiStrings.FyW(), Localization2.UiStrings.Fyw(), Localization2.UiStrings.aXF(),
                Localization2.UiStrings.FyX(), Localization2.UiStrings.Fyx(), Localization2.UiStrings.FyY())) return HelpArea.AccountingGeneral;

            // Inventory
            if (ContainsAny(normalized, Localization2.UiStrings.Fux(), Localization2.UiStrings.Fyy(), Localization2.UiStrings.FuY(),
                Localization2.UiStrings.FyZ(), Localization2.UiStrings.aVk(), Localization2.UiStrings.Fyz(), Localization2.UiStrings.FZA(),
                Localization2.UiStrings.FZa(), Localization2.UiStrings.aXC(), Localization2.UiStrings.FZB(), Localization2.UiStrings.Lr(),
                Localization2.UiStrings.FZb(), Localization2.UiStrings.aGv())) return HelpArea.Inventory;

            // Invoices
            if (ContainsAny(normalized, Localization2.UiStrings.Frs(), Localization2.UiStrings.MP(), Localization2.UiStrings.FrT(),
                Localization2.UiStrings.dYF(), Localization2.UiStrings.lU(), Localization2.UiStrings.FZC(), Localization2.UiStrings.FZc(),
                Localization2.UiStrings.bNe(), Localization2.UiStrings.bNh(), Localization2.UiStrings.FZD(), Localization2.UiStrings.aMd())) return HelpArea.Invoices;

            // Projects and cost centers
            if (ContainsAny(normalized, Localization2.UiStrings.FNt(), Localization2.UiStrings.FVX(), Localization2.UiStrings.FVz(),
                Localization2.UiStrings.aOc(), Localization2.UiStrings.BtC(), Localization2.UiStrings.Btf(), Localization2.UiStrings.Fva(),
                Localization2.UiStrings.aok(), Localization2.UiStrings.FvB(), Localization2.UiStrings.Fvb(), Localization2.UiStrings.FvC(),
                Localization2.UiStrings.Fvc(), Localization2.UiStrings.FvD(), Localization2.UiStrings.FvE())) return HelpArea.ProjectsCostCenters;

            // Reports
            if (ContainsAny(normalized, Localization2.UiStrings.aji(), Localization2.UiStrings.ajj(), Localization2.UiStrings.FZd(),
                Localization2.UiStrings.aHs(), Localization2.UiStrings.FZE(), Localization2.UiStrings.FZe(), Localization2.UiStrings.aKE(),
                Localization2.UiStrings.FZF(), Localization2.UiStrings.FZf(), Localization2.UiStrings.FZG(), Localization2.UiStrings.DVm())) return HelpArea.Reports;

            // General settings and users
            if (ContainsAny(normalized, Localization2.UiStrings.aVq(), Localization2.UiStrings.GW(), Localization2.UiStrings.aVR(),
                Localization2.UiStrings.FZg(), Localization2.UiStrings.cHs(), Localization2.UiStrings.FZH(), Localization2.UiStrings.FZh(),
                Localization2.UiStrings.EjH(), Localization2.UiStrings.FZI(), Localization2.UiStrings.FZi(), Localization2.UiStrings.FZJ(),
                Localization2.UiStrings.FZj())) return HelpArea.Permissions;

            // Backup and restore
            if (ContainsAny(normalized, Localization2.UiStrings.FZK(), Localization2.UiStrings.chD(), Localization2.UiStrings.FZk(),
                Localization2.UiStrings.cHQ(), Localization2.UiStrings.FZL(), Localization2.UiStrings.FZl(), Localization2.UiStrings.FZM(),
                Localization2.UiStrings.FZm(), Localization2.UiStrings.FZN())) return HelpArea.BackupRestore;

            // Errors and logs
            if (ContainsAny(normalized, Localization2.UiStrings.aIk(), Localization2.UiStrings.FXL(), Localization2.UiStrings.FXl(),
                Localization2.UiStrings.ak(), Localization2.UiStrings.FZn(), Localization2.UiStrings.FZO(), Localization2.UiStrings.FZo(),
                Localization2.UiStrings.FZP(), Localization2.UiStrings.FZp(), Localization2.UiStrings.FZQ())) return HelpArea.ErrorsLogs;

            // Settings and printing
            if (ContainsAny(normalized, Localization2.UiStrings.FZq(), Localization2.UiStrings.FZR(), Localization2.UiStrings.FZr(),
                Localization2.UiStrings.FZS(), Localization2.UiStrings.FZs(), Localization2.UiStrings.FZT(), Localization2.UiStrings.ajD(),
                Localization2.UiStrings.FZt(), Localization2.UiStrings.DOf(), Localization2.UiStrings.FZU(), Localization2.UiStrings.FZu())) return HelpArea.SettingsPrinters;

            // Reached when none of the nine groups finds a keyword, including for blank input.
            return HelpArea.Unknown;
        }

        /// <summary>
        /// Substring test: returns true on the first keyword whose normalized form occurs anywhere
        /// in text, so a keyword also matches inside a longer word.
        /// </summary>
        private static bool ContainsAny(string text, params string[] words)
        {
            if (string.IsNullOrWhiteSpace(text) || words == null) return false;
            for (int i = 0; i < words.Length; i++)
            {
                // Keywords are normalized on every call; one that normalizes to empty is skipped,
                // since IndexOf with an empty needle returns 0 and would match any text.
                string word = Normalize(words[i]);
                if (!string.IsNullOrWhiteSpace(word) && text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns empty for null or whitespace; otherwise lowercases with invariant rules, folds
        /// three alef forms to bare alef, teh marbuta to heh and alef maksura to yeh, then
        /// collapses each run of characters that are neither letters nor decimal digits into one
        /// space and trims. Example: "Stock-Report!!" becomes "stock report".
        /// </summary>
        private static string Normalize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            text = text.ToLowerInvariant();
            text = text.Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا')
                   .Replace('ة', 'ه').Replace('ى', 'ي');
            // Combining marks are not in \p{L}, so a diacritic inside a word becomes a space and
            // splits that word in two, in text and keywords alike. Arabic-Indic digits are \p{Nd}
            // and are kept.
            text = Regex.Replace(text, @"[^\p{L}\p{Nd}]+", " ").Trim();
            return text;
        }
    }
}
