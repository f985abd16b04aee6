/*
 * Matches normalized Arabic query text against the knowledge topics and screen entries, builds
 * screen answers, and strips technical identifiers from text shown to users. The matching methods
 * run Normalize on both sides, so queries, titles, phrases and keywords are compared in one folded
 * form: lower case, unified letter variants, Western digits, no diacritics and single spaces.
 * ResolveTopic picks one best topic above a threshold, SearchScreens ranks screens by token hits,
 * and NearestKnownTitles combines topic hits with SearchScreens results for suggestions. The
 * FormName-to-Arabic map used by SanitizeUserFacingText is built lazily under SyncRoot on first
 * use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RalveDor.Permission;

namespace RalveDor.AppClasses.AI
{
    public static partial class DaqiqKnowledgeBase
    {
        /// <summary>
        /// Scores every topic against the query and returns the highest scorer, or null when the
        /// query is blank or the best score is under 10. The argument is normalized again here, so
        /// raw user text is accepted too.
        /// </summary>
        public static DaqiqKnowledgeTopic ResolveTopic(string normalizedQuery)
        {
            string q = Normalize(normalizedQuery);
            if (string.IsNullOrWhiteSpace(q))
                return null;

            DaqiqKnowledgeTopic best = null;
            int bestScore = 0;
            foreach (DaqiqKnowledgeTopic t in Topics)
            {
                int score = 0;
                string title = Normalize(t.Title);
                // A title equal to or contained in the query adds 20, which alone clears the
                // threshold of 10.
                if (q.Equals(title, StringComparison.Ordinal) || q.Contains(title))
                    score += 20;

                foreach (string phrase in t.Phrases ?? Array.Empty<string>())
                {
                    string p = Normalize(phrase);
                    if (string.IsNullOrWhiteSpace(p))
                        continue;
                    // Only the first matching tier counts for each phrase: exact 18, phrase of at
                    // least 4 chars inside the query 14, query inside the phrase (both at least 5
                    // chars) 10, fuzzy match for phrases of at least 6 chars 8. The fuzzy check
                    // compares each query word with the whole phrase, so it mainly helps
                    // single-word phrases.
                    if (q.Equals(p, StringComparison.Ordinal))
                        score += 18;
                    else if (p.Length >= 4 && q.Contains(p))
                        score += 14;
                    else if (p.Length >= 5 && q.Length >= 5 && p.Contains(q))
                        score += 10;
                    else if (p.Length >= 6 && IsFuzzyMatch(q, p))
                        score += 8;
                }

                foreach (string kw in t.Keywords ?? Array.Empty<string>())
                {
                    string k = Normalize(kw);
                    if (string.IsNullOrWhiteSpace(k)) continue;
                    // An exact keyword scores 15 and passes the threshold alone, while partial
                    // hits give only 4 each. Two partial hits (8) stay below 10; a third (12)
                    // passes.
                    if (q.Equals(k, StringComparison.Ordinal)) score += 15;
                    else if (k.Length >= 4 && q.Contains(k)) score += 4;
                    else if (k.Length >= 5 && q.Length >= 5 && k.Contains(q)) score += 4;
                }

                // A strict comparison means that on a tie the topic listed earlier in Topics wins.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = t;
                }
            }

            // Below threshold the topic is a weak guess.
            return bestScore >= 10 ? best : null;
        }

        /// <summary>
        /// Look up a single topic by its stable key.
        /// Returns null when the key is unknown.
        /// </summary>
        public static DaqiqKnowledgeTopic GetTopic(string key)
        {
            // Compares keys ordinally, ignoring case, without Normalize; when keys repeat, the
            // first entry in Topics is returned.
            return Topics.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Locator phrases of 4 chars or fewer must match as whole words, and longer ones match as
        /// substrings. Any benefit phrase also counts as locator intent.
        /// </summary>
        public static bool IsScreenLocatorIntent(string normalized)
        {
            string q = Normalize(normalized);
            if (string.IsNullOrWhiteSpace(q)) return false;
            foreach (string p in LocatorPhrases)
            {
                string pn = Normalize(p);
                // The whole-word rule stops short function words from matching inside longer words
                // that happen to contain them.
                if (!string.IsNullOrWhiteSpace(pn) && (pn.Length <= 4 ? MatchesWholePhrase(q, pn) : q.Contains(pn))) return true;
            }
            foreach (string p in BenefitPhrases)
                if (q.Contains(Normalize(p))) return true;
            return false;
        }

        /// <summary>Tokens like "اين"/"وين"/"وش" are function words, but short words still need a boundary check. Longer punctuation variants use substring matching.</summary>
        private static bool MatchesWholePhrase(string q, string word)
        {
            if (string.IsNullOrWhiteSpace(q) || string.IsNullOrWhiteSpace(word)) return false;
            // The word must be preceded by the start or whitespace and followed by whitespace or
            // the end. Regex.Escape keeps punctuation in the word literal.
            return System.Text.RegularExpressions.Regex.IsMatch(
                q, @"(^|\s)" + System.Text.RegularExpressions.Regex.Escape(word) + @"(\s|$)");
        }

        /// <summary>
        /// Runs the same benefit-phrase check as the second loop of IsScreenLocatorIntent, but
        /// without the blank-query guard.
        /// </summary>
        public static bool IsBenefitQuestion(string normalized)
        {
            string q = Normalize(normalized);
            foreach (string p in BenefitPhrases)
                if (q.Contains(Normalize(p))) return true;
            return false;
        }

        /// <summary>
        /// Ranks screens by how the query tokens hit each screen's Arabic name and keywords, and
        /// returns up to take screens (3 when take is zero or negative).
        /// </summary>
        public static List<DaqiqScreenKnowledge> SearchScreens(string query, int take)
        {
            var list = new List<DaqiqScreenKnowledge>();
            string q = Normalize(query);
            if (string.IsNullOrWhiteSpace(q)) return list;

            // Tokens shorter than 3 chars are dropped, and duplicates are removed so a repeated
            // word cannot score twice.
            var tokens = q.Split(new[] { ' ', '؟', '?', '.', '،', ',', ':', '(', ')', '!' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => x.Length >= 3).Distinct(StringComparer.Ordinal).ToList();
            if (tokens.Count == 0) return list;

            var scored = new List<KeyValuePair<int, DaqiqScreenKnowledge>>();
            foreach (DaqiqScreenKnowledge screen in Screens)
            {
                string ar = Normalize(screen.ArabicName);
                int score = 0;
                // The whole Arabic name inside the query adds 12, but only for names of at least 4
                // chars.
                if (q.Contains(ar) && ar.Length >= 4) score += 12;
                // Each token scores once: 6 if the name contains it, else 4 for the first keyword
                // hit, else 3 for a fuzzy name match or 2 for a fuzzy keyword match. For example,
                // one token in the name and one in a keyword give 10. Keywords are compared as
                // stored, without Normalize.
                foreach (string token in tokens)
                {
                    if (ar.Contains(token)) score += 6;
                    else
                    {
                        bool keywordHit = false;
                        foreach (string key in screen.Keywords)
                        {
                            if (key.Contains(token) || (token.Contains(key) && key.Length >= 4)) { score += 4; keywordHit = true; break; }
                        }
                        if (!keywordHit)
                        {
                            if (IsFuzzyMatch(ar, token)) score += 3;
                            else if (screen.Keywords.Any(key => IsFuzzyMatch(key, token))) score += 2;
                        }
                    }
                }

                // Screens in the group "الموظفين" lose 2 points when they score at all, so they
                // rank below equal-scoring screens of other groups. A lone fuzzy keyword hit (2)
                // drops to 0 and the screen is left out.
                if (string.Equals(screen.GroupName, "الموظفين", StringComparison.OrdinalIgnoreCase) && score > 0)
                    score -= 2;

                if (score > 0) scored.Add(new KeyValuePair<int, DaqiqScreenKnowledge>(score, screen));
            }

            // Sorting by name after score gives a stable order on ties. The filter drops scores
            // under 2, such as a fuzzy name hit of 3 reduced to 1 by the group penalty.
            return scored.OrderByDescending(x => x.Key).ThenBy(x => x.Value.ArabicName, StringComparer.Ordinal).Where(x => x.Key >= 2).Select(x => x.Value).Take(take <= 0 ? 3 : take).ToList();
        }

        /// <summary>
        /// Collects topic titles whose keyword (at least 3 chars) or phrase (at least 4 chars)
        /// appears in the query, in Topics order, then adds screens from SearchScreens. Topic
        /// titles come first, so they take the limited slots before screens.
        /// </summary>
        public static List<string> NearestKnownTitles(string query, int take)
        {
            var titles = new List<string>();
            foreach (DaqiqKnowledgeTopic topic in Topics)
            {
                string q = Normalize(query);
                if ((topic.Keywords ?? Array.Empty<string>()).Any(k => Normalize(k).Length >= 3 && q.Contains(Normalize(k))) || (topic.Phrases ?? Array.Empty<string>()).Any(p => Normalize(p).Length >= 4 && q.Contains(Normalize(p))))
                    titles.Add(topic.Title);
            }
            foreach (DaqiqScreenKnowledge screen in SearchScreens(query, take))
            {
                // The kind word keeps a screen or report entry textually distinct from a topic
                // title with the same wording when Distinct runs.
                string kind = screen.IsReport ? "تقرير " : "شاشة ";
                titles.Add(kind + screen.ArabicName);
            }
            return titles.Distinct(StringComparer.Ordinal).Take(take <= 0 ? 3 : take).ToList();
        }

        /// <summary>
        /// Returns empty for a null screen. Otherwise it writes a header, then the benefit and path
        /// sections in the order chosen by benefitFirst, then the steps numbered from 1 when
        /// present. TrimEnd removes the final newline.
        /// </summary>
        public static string BuildScreenAnswer(DaqiqScreenKnowledge screen, bool benefitFirst)
        {
            if (screen == null) return string.Empty;
            var sb = new StringBuilder();
            sb.AppendLine(screen.IsReport ? ("تقرير " + screen.ArabicName) : screen.ArabicName);
            sb.AppendLine();
            if (benefitFirst)
            {
                sb.AppendLine("الفائدة:");
                sb.AppendLine(screen.Benefit);
                sb.AppendLine();
                sb.AppendLine("المسار:");
                sb.AppendLine("- " + screen.MenuPath);
            }
            else
            {
                sb.AppendLine("المسار:");
                sb.AppendLine("- " + screen.MenuPath);
                sb.AppendLine();
                sb.AppendLine("الفائدة:");
                sb.AppendLine(screen.Benefit);
            }
            if (screen.Steps != null && screen.Steps.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("الخطوات:");
                for (int i = 0; i < screen.Steps.Length; i++)
                    sb.AppendLine((i + 1) + ". " + screen.Steps[i]);
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// FormName → shared Arabic title (built once from AppFormsCatalog).
        /// </summary>
        private static Dictionary<string, string> TechnicalToArabic
        {
            // Every read takes the lock, even after the map is built. Entries are skipped when
            // null, when the name or title is blank, or when the title has no Arabic letters. A
            // later entry with the same FormName overwrites an earlier one.
            get
            {
                lock (SyncRoot)
                {
                    if (_technicalToArabic == null)
                    {
                        _technicalToArabic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (PermissionCatalogEntry entry in AppFormsCatalog.AllEntries)
                        {
                            if (entry == null || string.IsNullOrWhiteSpace(entry.FormName) || string.IsNullOrWhiteSpace(entry.Title))
                                continue;
                            if (!HasArabicLetters(entry.Title))
                                continue;
                            _technicalToArabic[entry.FormName] = CleanScreenTitle(entry.Title);
                        }
                    }
                    return _technicalToArabic;
                }
            }
        }

        /// <summary>
        /// Final-pass replacement: any technical identifier that survived (extra forms,
        /// dotted names, report IDs) is either replaced or stripped so end-users never
        /// see raw FormName/log strings.
        /// </summary>
        public static string SanitizeUserFacingText(string text)
        {
            // A null input returns empty, and whitespace-only text is returned unchanged.
            if (string.IsNullOrWhiteSpace(text))
                return text ?? string.Empty;

            string s = text;

            // First, replace any known FormName word-by-word with its Arabic title.
            foreach (KeyValuePair<string, string> kv in TechWordToArabic)
                s = Regex.Replace(s, @"\b" + Regex.Escape(kv.Key) + @"\b", kv.Value);

            // Catch what's missed by TechWordToArabic
            s = RxFormOrReport.Replace(s, m => DaqiqKnowledgeBase.TechnicalToArabic.TryGetValue(m.Value, out var ar) ? ar : string.Empty);
            // Any remaining dotted, camel-case or snake-case identifiers are removed outright,
            // which can leave the separators tidied below.
            s = RxDottedCamel.Replace(s, string.Empty);
            s = RxSnakeCase.Replace(s, string.Empty);

            // Tidy any leftover artifacts (doubled separators, leading bullets without content).
            s = Regex.Replace(s, @"[•\-]{2,}", " ");            // collapse double bullets e.g. "- -"
            s = Regex.Replace(s, @"(^|[(\s])[:；][)]", string.Empty); // remove "():)"
            // Three or more line breaks become one blank line written with "\n", even if the text
            // used "\r\n".
            s = Regex.Replace(s, @"(\r?\n){3,}", "\n\n");
            s = Regex.Replace(s, @"\(\s*\)", string.Empty, RegexOptions.Multiline);          // remove empty parentheses "( )"
            // A line holding only a bullet is emptied, but its line break remains.
            s = Regex.Replace(s, @"^\s*[•\-]\s*$", string.Empty, RegexOptions.Multiline); // strip lines that are only a bullet
            return s;
        }

        /// <summary>
        /// True if the text still contains a CamelCase/snake_case/known-form identifier.
        /// </summary>
        public static bool ContainsTechnicalIdentifier(string text)
        {
            // Checks the same three patterns that SanitizeUserFacingText removes, so it can test
            // whether sanitized text still carries an identifier.
            if (string.IsNullOrWhiteSpace(text)) return false;
            return RxFormOrReport.IsMatch(text) || RxDottedCamel.IsMatch(text) || RxSnakeCase.IsMatch(text);
        }

        /// <summary>
        /// Canonical normalization: lower-casing, digit and alef/ta-marbuta folding,
        /// diacritic removal and whitespace collapsing.
        /// </summary>
        public static string Normalize(string text)
        {
            // Blank or null text normalizes to an empty string.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            // Ultra-fast path. One pass decides (without allocating) whether the text
            // is already canonical: no upper-case, no unfolded Arabic letter, no
            // dialect or Eastern-Arabic digit, no diacritic, no tatweel and no
            // whitespace that needs collapsing. Such text is returned as-is.
            bool fastPath = true, hasSurrogate = false, previousWasSpace = true;
            // previousWasSpace starts true, so a leading space disables the fast path, as do a
            // double space or any whitespace other than ' '. For example, "abc" is returned as the
            // same instance, while " abc" or "Abc" goes to NormalizeArabicText.
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // A surrogate stops the scan and sends the text to the regex pipeline below.
                if (char.IsSurrogate(ch)) { hasSurrogate = true; break; }
                if (char.IsWhiteSpace(ch))
                {
                    if (ch != ' ' || previousWasSpace) fastPath = false;
                    previousWasSpace = true;
                    continue;
                }
                previousWasSpace = false;
                if (ch != char.ToLowerInvariant(ch) || NormalizeArabicChar(ch) != ch || IsArabicDiacritic(ch)) fastPath = false;
            }
            if (!hasSurrogate)
            {
                if (previousWasSpace) fastPath = false; // trailing whitespace
                return fastPath ? text : NormalizeArabicText(text);
            }

            // Surrogate-pair text is rare — keep the straightforward regex pipeline.
            string s = text.Trim().ToLowerInvariant();
            s = s.Replace('٠', '0').Replace('١', '1').Replace('٢', '2').Replace('٣', '3').Replace('٤', '4').Replace('٥', '5').Replace('٦', '6').Replace('٧', '7').Replace('٨', '8').Replace('٩', '9');
            s = s.Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا');
            s = s.Replace('ة', 'ه').Replace('ى', 'ي').Replace('ؤ', 'و').Replace('ئ', 'ي');
            // Besides the diacritics and whitespace handled next, this path removes U+2066.
            s = s.Replace("\u2066", string.Empty);
            s = RxArabicDiacritics.Replace(s, string.Empty);
            s = RxWhitespaceRun.Replace(s, " ").Trim();
            return s;
        }

        private static string NormalizeArabicText(string text)
        {
            // Leading whitespace is dropped because pendingSpace is set only once something is
            // written. A whitespace run becomes one space, emitted only before the next kept char,
            // so trailing whitespace disappears. For example, "  Ab  c " becomes "ab c".
            var sb = new StringBuilder(text.Length);
            bool pendingSpace = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (char.IsWhiteSpace(ch)) { if (sb.Length > 0) pendingSpace = true; continue; }
                ch = char.ToLowerInvariant(ch);
                if (IsArabicDiacritic(ch)) continue;
                if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                sb.Append(NormalizeArabicChar(ch));
            }
            return sb.ToString();
        }

        private static char NormalizeArabicChar(char ch)
        {
            // Both Arabic-Indic digit ranges map to ASCII by offset; for example, U+0663 becomes
            // '0' + 3 = '3'. Every other char goes to the dialect normalizer.
            if (ch >= '\u0660' && ch <= '\u0669') return (char)('0' + (ch - '\u0660'));
            if (ch >= '\u06F0' && ch <= '\u06F9') return (char)('0' + (ch - '\u06F0'));
            return ArabicDialectNormalizer.NormalizeDialectChar(ch);
        }

        private static bool IsArabicDiacritic(char ch)
        {
            // Tatweel, the harakat range and superscript alef are all treated as removable marks.
            return ch == '\u0640'
                || (ch >= '\u064B' && ch <= '\u065F')
                || ch == '\u0670';
        }

        private static bool HasArabicLetters(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // U+0621 to U+064A is the basic Arabic letter block. Titles without such a letter are
            // kept out of the map.
            foreach (char c in text)
                if (c >= 0x0621 && c <= 0x064A) return true;
            return false;
        }

        /// <summary>Each word of the title once more without the Arabic article "ال", so "الفواتير" is also found as "فواتير".</summary>
        private static IEnumerable<string> EnumerateAliases(string title)
        {
            // Only the stripped forms are yielded. Words of 3 or fewer chars and words without the
            // prefix yield nothing, so a stripped alias keeps at least 2 chars.
            foreach (string word in EnumerateWords(title))
            {
                if (word.Length > 3 && word.StartsWith("ال", StringComparison.Ordinal)) yield return word.Substring(2);
            }
        }

        /// <summary>
        /// Splits on single spaces only, so it relies on already-normalized input, and it drops
        /// one-char tokens.
        /// </summary>
        private static IEnumerable<string> EnumerateWords(string normalized)
        {
            if (string.IsNullOrWhiteSpace(normalized)) yield break;
            foreach (string token in normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.Length >= 2) yield return token;
            }
        }

        /// <summary>
        /// A substring hit matches first. Otherwise each word of text is compared with the token
        /// within edit distance 1 for tokens of 4 to 6 chars, or 2 for tokens of 7 or more.
        /// </summary>
        private static bool IsFuzzyMatch(string text, string token)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(token)) return false;
            if (text.Contains(token)) return true;

            // Do not approximate very short tokens; they create the worst false positives.
            if (token.Length < 4) return false;

            int maxDistance = token.Length >= 7 ? 2 : 1;
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string word in words)
            {
                // Two words whose lengths differ by more than maxDistance cannot be within that
                // distance, so EditDistance is skipped for them.
                if (Math.Abs(word.Length - token.Length) > maxDistance) continue;
                if (EditDistance(word, token) <= maxDistance) return true;
            }
            return false;
        }

        /// <summary>
        /// Levenshtein distance over two rolling rows. Arbitrary token lengths, no fixed buffer; bounded by the
        /// small input vocabularies used by the caller (one keyword token vs one Arabic word token).
        /// </summary>
        private static int EditDistance(string left, string right)
        {
            // Against an empty string the distance is the other string's length, with null treated
            // as empty.
            if (string.IsNullOrEmpty(left)) return (right ?? string.Empty).Length;
            if (string.IsNullOrEmpty(right)) return left.Length;

            int[] previous = new int[right.Length + 1];
            int[] current = new int[right.Length + 1];
            // The first row holds the distance from an empty prefix of left to each prefix of
            // right, which is j insertions.
            for (int j = 0; j <= right.Length; j++) previous[j] = j;

            for (int i = 1; i <= left.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= right.Length; j++)
                {
                    int cost = left[i - 1] == right[j - 1] ? 0 : 1;
                    // Takes the cheapest of an insertion, a deletion, or a substitution that is
                    // free when the chars are equal.
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                // After the swap, previous holds the row just computed, so once the loop ends the
                // answer sits in previous; for example, "kitten" against "sitting" gives 3.
                int[] swap = previous; previous = current; current = swap;
            }
            return previous[right.Length];
        }
    }
}
