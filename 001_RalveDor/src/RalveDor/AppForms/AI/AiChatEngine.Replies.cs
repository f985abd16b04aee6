/*
 * Builds the chat engine's answer to a user message by trying a chain of answer sources in a fixed
 * order. BuildSessionReply handles a pending choice, account or item phrases and suggested replies
 * first, then hands the rest to ResolveReply. ResolveReply tries keyword intents, a knowledge
 * topic, the screen locator, screen-name matches, scored help-catalog search and the topic
 * classifier, and returns null when none of them answers. Each reply carries text, follow-up
 * suggestions and, for screens and reports, navigation actions. CanAnswer keeps only the
 * suggestions that these same lookups could answer, and GetDefaultSuggestions draws random
 * suggestions under a lock that guards the shared random source and the last drawn set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AiTopicModels;
using RalveDor.AppClasses.AI;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppForms.AI
{
    public sealed partial class AiChatEngine
    {
        /// <summary>
        /// Maps normalized text to an intent key by testing term lists in a fixed priority order
        /// and returning the key of the first list that matches, or null. Order matters because an
        /// earlier list wins even when a later one also matches. Several term families return the
        /// same key (BPC, Boz, BPv), and two branches answer only while the
        /// DaqiqBusinessTypeService sector group is visible.
        /// </summary>
        private static string ResolveIntentKey(string text)
        {
            // Computed up front but read only near the end, where a guide term must appear
            // together with a term from a second list.
            bool hasGuideTerms = ContainsAnyTerm(text, new[]
            {
                UiStrings.FpH(), UiStrings.Fph(), UiStrings.FpI(), UiStrings.Fpi(), UiStrings.FpJ(), UiStrings.Fpj(),
                UiStrings.FpK(), UiStrings.Fpk(), UiStrings.FpL(), UiStrings.Fpl(), UiStrings.FpM(), UiStrings.Fpm(),
                UiStrings.FpN(), UiStrings.Fpn(), UiStrings.FpO(), UiStrings.Fpo(), UiStrings.FpP(), UiStrings.Fpp()
            });

            if (ContainsAnyTerm(text, new[] { UiStrings.Ga(), UiStrings.FpQ(), UiStrings.Fpq(), UiStrings.FpR(), UiStrings.Fpr(), UiStrings.FpS(), UiStrings.Fps(), UiStrings.FpT() }))
                return UiStrings.BPH();

            // Inside this family a more specific sub-list decides the key; the first sub-list is
            // checked before the second, and with neither the general Boz key is returned.
            if (ContainsAnyTerm(text, new[] { UiStrings.chj(), UiStrings.DlQ(), UiStrings.Fpt(), UiStrings.FpU(), UiStrings.Fpu(), UiStrings.FpV(), UiStrings.Fpv() }))
            {
                if (ContainsAnyTerm(text, new[] { UiStrings.FpW(), UiStrings.bEh(), UiStrings.DAV(), UiStrings.DAv(), UiStrings.Fpw(), UiStrings.alC() }))
                    return UiStrings.BPe();
                if (ContainsAnyTerm(text, new[] { UiStrings.FpX(), UiStrings.aAu(), UiStrings.Fpx(), UiStrings.FpY(), UiStrings.Fpy() }))
                    return UiStrings.BPC();
                return UiStrings.Boz();
            }

            // This family shares the BPC and Boz keys with the previous one but uses its own
            // sub-list to pick BPC.
            if (ContainsAnyTerm(text, new[] { UiStrings.FpZ(), UiStrings.Fpz(), UiStrings.FQA(), UiStrings.FQa(), UiStrings.FQB(), UiStrings.FQb(), UiStrings.FQC(), UiStrings.FQc() }))
            {
                if (ContainsAnyTerm(text, new[] { UiStrings.FpX(), UiStrings.aAu(), UiStrings.FcL(), UiStrings.FQD(), UiStrings.FQd(), UiStrings.FQE() }))
                    return UiStrings.BPC();
                return UiStrings.Boz();
            }

            if (ContainsAnyTerm(text, new[] { UiStrings.chK(), UiStrings.de(), UiStrings.FQe(), UiStrings.FQF(), UiStrings.FQf(), UiStrings.FQG(), UiStrings.FQg(), UiStrings.FQH(), UiStrings.FQh() }))
                return UiStrings.BPq();

            if (ContainsAnyTerm(text, new[] { UiStrings.FQI(), UiStrings.CPL(), UiStrings.FQi(), UiStrings.aRX(), UiStrings.FQJ(), UiStrings.FQj() }))
                return UiStrings.BPT();

            if (ContainsAnyTerm(text, new[] { UiStrings.FQK(), UiStrings.FQk(), UiStrings.FQL(), UiStrings.FQl(), UiStrings.FQM(), UiStrings.FQm(), UiStrings.FQN(), UiStrings.FQn(), UiStrings.FQO(), UiStrings.FQo() }))
                return UiStrings.FQP();

            // The visibility check runs once and feeds both sector-dependent branches, so hiding
            // the group turns off both intents.
            bool sectorVisible = DaqiqBusinessTypeService.IsSectorGroupVisible(UiStrings.aMR());
            if (sectorVisible)
            {
                bool directMatch = ContainsAnyTerm(text, new[]
                {
                    UiStrings.FQp(), UiStrings.FQQ(), UiStrings.FQq(), UiStrings.FQR(), UiStrings.FQr(), UiStrings.aPI(),
                    UiStrings.FQS(), UiStrings.FQs(), UiStrings.FQT(), UiStrings.FQt(), UiStrings.FQU(), UiStrings.FQu(),
                    UiStrings.FQV(), UiStrings.FQv(), UiStrings.FQW(), UiStrings.FQw(), UiStrings.FQX()
                });
                // Needs one term from each of the two lists; a term from only one of them does not
                // match.
                bool combinedMatch = ContainsAnyTerm(text, new[] { UiStrings.FQx(), UiStrings.FQY(), UiStrings.FQy(), UiStrings.FQZ(), UiStrings.ClJ(), UiStrings.Clj(), UiStrings.ClK() })
                    && ContainsAnyTerm(text, new[] { UiStrings.FQz(), UiStrings.FqA(), UiStrings.Fqa(), UiStrings.FqB(), UiStrings.aMG() });
                if (directMatch || combinedMatch)
                    return UiStrings.Fqb();
            }

            if (sectorVisible && ContainsAnyTerm(text, new[] { UiStrings.FqC(), UiStrings.Fqc(), UiStrings.FqD(), UiStrings.afY(), UiStrings.Fqa(), UiStrings.Fqd(), UiStrings.FqE(), UiStrings.Fqe(), UiStrings.FqF() }))
                return UiStrings.BpI();

            if (ContainsAnyTerm(text, new[] { UiStrings.chk(), UiStrings.aoZ(), UiStrings.Fqf(), UiStrings.FqG(), UiStrings.Fqg(), UiStrings.FqH() }))
                return UiStrings.Bpk();

            if (ContainsAnyTerm(text, new[] { UiStrings.Fqh(), UiStrings.FqI(), UiStrings.Fqi(), UiStrings.FqJ(), UiStrings.Fqj(), UiStrings.FqK(), UiStrings.Fqk() }))
                return UiStrings.Bpf();

            if (ContainsAnyTerm(text, new[] { UiStrings.FqL(), UiStrings.Fql(), UiStrings.FqM(), UiStrings.eD(), UiStrings.azy() }))
                return UiStrings.BpD();

            // BPv is reached in two ways: guide terms together with this list, or the list below
            // on its own.
            if (hasGuideTerms && ContainsAnyTerm(text, new[]
            {
                UiStrings.Fqm(), UiStrings.FqN(), UiStrings.DVn(), UiStrings.Fqn(), UiStrings.FqO(), UiStrings.Fqo(),
                UiStrings.FqP(), UiStrings.Fqp(), UiStrings.FqQ(), UiStrings.Fqq(), UiStrings.FqR()
            }))
                return UiStrings.BPv();

            if (ContainsAnyTerm(text, new[] { UiStrings.Fqr(), UiStrings.FqS(), UiStrings.Fqs(), UiStrings.FqT() }))
                return UiStrings.BPv();

            // No intent matched; ResolveReply goes on to the knowledge topics.
            return null;
        }

        /// <summary>
        /// Scores every visible help topic and report against the message words and builds a reply
        /// from the best one, or returns false. ResolveReply passes normalized text, so the words
        /// compare against haystacks that were run through the same NormalizeText.
        /// </summary>
        private bool TryBuildHelpReply(string text, out AiChatReply reply)
        {
            reply = null;
            // Splits on spaces and Arabic and Latin punctuation, then keeps distinct words of at
            // least three characters that are not stop words.
            List<string> words = (text ?? string.Empty)
                .Split(new[] { ' ', '؟', '?', '.', '،', ',', ':', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(IsLongEnoughNonStop)
                .Distinct()
                .ToList();
            if (words.Count == 0)
                return false;

            string separator = UiStrings.FieldSeparator();
            // Kind marks each candidate as a help topic (Fqt) or a report (ajI). It later decides
            // which catalog is read again and whether a navigation action is added.
            var candidates = new List<(string Kind, string Key, string Title, string Haystack)>();
            foreach (AppHelpTopicInfo topic in AppHelpCatalog.Items.Values)
            {
                // Entries whose sector key is hidden are never scored, so they can neither answer
                // nor appear as suggestions.
                if (!DaqiqBusinessTypeService.IsSectorKeyVisible(topic.Key))
                    continue;
                string haystack = NormalizeText(topic.Title + separator + topic.ShortDescription + separator + topic.Steps + separator + topic.TipsForOwner);
                candidates.Add((UiStrings.Fqt(), topic.Key, topic.Title, haystack));
            }
            foreach (ReportHelpInfo report in ReportHelpCatalog.Items.Values)
            {
                if (!DaqiqBusinessTypeService.IsSectorKeyVisible(report.Key))
                    continue;
                // A null Tags array is treated as empty.
                string haystack = NormalizeText(report.Title + separator + report.ShortDescription + separator + report.WhenToUse + separator + report.ForOwner + separator
                    + string.Join(separator, report.Tags ?? Array.Empty<string>()));
                candidates.Add((UiStrings.ajI(), report.Key, report.Title, haystack));
            }

            var scored = new List<(int Score, string Kind, string Key, string Title)>();
            foreach (var candidate in candidates)
            {
                string normalizedTitle = NormalizeText(candidate.Title ?? UiStrings.EmptyValueText());
                int score = 0;
                foreach (string word in words)
                {
                    // A word in the title adds 4, and otherwise a hit anywhere in the haystack
                    // adds 1, so a word never counts twice. For words a, b and c, with a in the
                    // title, b only in the steps and c absent, the score is 5.
                    if (normalizedTitle.Contains(word))
                        score += 4;
                    else if (candidate.Haystack.Contains(word))
                        score++;
                }
                if (score > 0)
                    scored.Add((score, candidate.Kind, candidate.Key, candidate.Title));
            }
            if (scored.Count == 0)
                return false;

            // Ties on score are broken by ordinal title order, so the same input always picks the
            // same best entry.
            var ranked = scored
                .OrderByDescending(s => s.Score)
                .ThenBy(s => s.Title, StringComparer.Ordinal)
                .ToList();
            var best = ranked[0];
            // The bar is 2 for one or two words and 3 for three or more. With three words that
            // each hit only the body, a score of 3 passes; with two such hits the score is 2 and
            // the method returns false.
            int minimumScore = Math.Max(2, words.Count >= 3 ? 3 : 2);
            if (best.Score < minimumScore)
                return false;

            var sb = new StringBuilder();
            if (best.Kind == UiStrings.Fqt())
            {
                // The full topic is read back from the catalog by key. A missing entry makes the
                // method return false rather than answer empty.
                AppHelpTopicInfo topic = AppHelpCatalog.Get(best.Key);
                if (topic == null)
                    return false;
                sb.AppendLine(UiStrings.FqU());
                sb.AppendLine();
                sb.AppendLine(UiStrings.Fqu() + topic.Title);
                sb.AppendLine();
                sb.AppendLine(topic.ShortDescription ?? string.Empty);
                // Optional sections are added only when they hold non-blank text, each after a
                // blank line and a header.
                if (!string.IsNullOrWhiteSpace(topic.Steps))
                {
                    sb.AppendLine();
                    sb.AppendLine(UiStrings.FNu());
                    sb.AppendLine(topic.Steps);
                }
                if (!string.IsNullOrWhiteSpace(topic.TipsForOwner))
                {
                    sb.AppendLine();
                    sb.AppendLine(UiStrings.FNH());
                    sb.AppendLine(topic.TipsForOwner);
                }
            }
            else
            {
                ReportHelpInfo report = ReportHelpCatalog.Get(best.Key);
                if (report == null)
                    return false;
                sb.AppendLine(UiStrings.FqV());
                sb.AppendLine();
                sb.AppendLine(UiStrings.Fqu() + report.Title);
                sb.AppendLine();
                sb.AppendLine(report.ShortDescription ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(report.WhenToUse))
                {
                    sb.AppendLine();
                    sb.AppendLine(UiStrings.Fqv());
                    sb.AppendLine(report.WhenToUse);
                }
                if (!string.IsNullOrWhiteSpace(report.ForOwner))
                {
                    sb.AppendLine();
                    sb.AppendLine(UiStrings.FqW());
                    sb.AppendLine(report.ForOwner);
                }
                sb.AppendLine();
                sb.AppendLine(UiStrings.Fqw());
            }

            // Up to three other distinct titles that scored at least 2 come first, taken from the
            // already ranked list, and two fixed suggestions always follow.
            List<string> suggestions = ranked
                .Skip(1)
                .Where(s => s.Score >= 2)
                .Select(s => s.Title)
                .Distinct()
                .Take(3)
                .ToList();
            suggestions.Add(UiStrings.aiT());
            suggestions.Add(UiStrings.aiV());

            var actions = new List<AiChatNavAction>();
            // Only a report gets a navigation action, resolved from its key; topics answer with
            // text alone.
            if (best.Kind == UiStrings.ajI())
            {
                AiChatNavAction action = ArabicDialectNormalizer.ResolveActionByFormKey(best.Key);
                if (action != null)
                    actions.Add(action);
            }

            // TrimEnd drops the newline left by the last AppendLine.
            reply = new AiChatReply { Text = sb.ToString().TrimEnd(), Suggestions = suggestions, Actions = actions };
            return true;
        }

        /// <summary>
        /// Answers only when the knowledge base marks the text as a request to find a screen. The
        /// first match gets a full answer, and each further match is listed with its menu path.
        /// </summary>
        private bool TryBuildScreenReply(string text, out AiChatReply reply)
        {
            reply = null;
            if (!DaqiqKnowledgeBase.IsScreenLocatorIntent(text))
                return false;

            List<DaqiqScreenKnowledge> rows = DaqiqKnowledgeBase.SearchScreens(text, 3);
            if (rows == null || rows.Count == 0)
                return false;

            // Whether the question asks about a benefit changes how BuildScreenAnswer describes
            // the first screen.
            bool benefitQuestion = DaqiqKnowledgeBase.IsBenefitQuestion(text);
            DaqiqScreenKnowledge first = rows[0];
            var sb = new StringBuilder();
            sb.AppendLine(DaqiqKnowledgeBase.BuildScreenAnswer(first, benefitQuestion));
            if (rows.Count > 1)
            {
                sb.AppendLine();
                sb.AppendLine(UiStrings.FqX());
                for (int i = 1; i < rows.Count; i++)
                    sb.AppendLine(UiStrings.EQ() + rows[i].ArabicName + UiStrings.Eq() + rows[i].MenuPath);
            }

            var suggestions = new List<string>();
            // Each further screen gets its own suggestion, then one follow-up about the first
            // screen and the two fixed entries.
            for (int i = 1; i < rows.Count; i++)
                suggestions.Add(UiStrings.Fqx() + rows[i].ArabicName + UiStrings.EIx());
            suggestions.Add(UiStrings.FqY() + first.ArabicName + UiStrings.EIx());
            suggestions.Add(UiStrings.aiT());
            suggestions.Add(UiStrings.aiV());

            var actions = new List<AiChatNavAction>();
            // Navigation actions are skipped when unresolved or when one with the same NavName
            // (ordinal) was already added, and the list stops at three.
            foreach (DaqiqScreenKnowledge row in rows)
            {
                AiChatNavAction action = ArabicDialectNormalizer.ResolveActionByFormKey(row.InternalKey);
                if (action == null || actions.Any(existing => string.Equals(existing.NavName, action.NavName, StringComparison.Ordinal)))
                    continue;
                actions.Add(action);
                if (actions.Count >= 3)
                    break;
            }

            reply = new AiChatReply { Text = sb.ToString().TrimEnd(), Suggestions = suggestions, Actions = actions };
            return true;
        }

        /// <summary>
        /// A null topic falls through to the fallback with no session, so the nearest-title search
        /// there runs on empty text.
        /// </summary>
        private AiChatReply BuildTopicReply(DaqiqKnowledgeTopic topic)
        {
            if (topic == null)
                return BuildFallbackReply(null);

            // The topic's own suggestions are copied, and the two fixed entries are used only when
            // it has none.
            var suggestions = new List<string>(topic.Suggestions ?? new string[0]);
            if (suggestions.Count == 0)
            {
                suggestions.Add(UiStrings.aiT());
                suggestions.Add(UiStrings.aiV());
            }
            return new AiChatReply { Text = topic.Body, Suggestions = suggestions };
        }

        /// <summary>
        /// Builds the reply for a message no source answered and marks it with IsFallbackUnmatched.
        /// Nearest titles come from the session's last user text, limited to three and filtered by
        /// CanAnswer, so fewer may remain.
        /// </summary>
        private AiChatReply BuildFallbackReply(AiChatSession session)
        {
            string lastText = session != null ? session.LastUserText : string.Empty;
            List<string> nearest = DaqiqKnowledgeBase.NearestKnownTitles(lastText, 3)
                .Where(CanAnswer)
                .Take(3)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine(UiStrings.Fqy());
            sb.AppendLine();
            if (nearest.Count > 0)
            {
                sb.AppendLine(UiStrings.FqZ());
                foreach (string title in nearest)
                    sb.AppendLine(UiStrings.EQ() + title);
                sb.AppendLine();
            }
            sb.AppendLine(UiStrings.Fqz());
            sb.AppendLine(UiStrings.FRA());
            sb.AppendLine(UiStrings.FRa());
            sb.AppendLine(UiStrings.FRB());
            sb.AppendLine(UiStrings.FRb());
            sb.AppendLine();
            sb.AppendLine(UiStrings.FRC());

            var reply = new AiChatReply();
            reply.Text = sb.ToString().TrimEnd();
            reply.IsFallbackUnmatched = true;

            var suggestions = new List<string>(nearest);
            // Random default suggestions are appended after the nearest titles, with ordinal
            // duplicates skipped, until the list holds 8.
            foreach (string suggestion in GetDefaultSuggestions())
            {
                if (suggestions.Count >= 8)
                    break;
                if (!suggestions.Contains(suggestion, StringComparer.Ordinal))
                    suggestions.Add(suggestion);
            }
            reply.Suggestions = suggestions;
            return reply;
        }

        /// <summary>
        /// Resolves the text through ResolveReply and, when that gives non-blank text, puts a
        /// header naming the label and the user's text in front of it, then merges in the extra
        /// suggestions. Otherwise it builds the unmatched reply with the hint.
        /// </summary>
        private AiChatReply BuildContextualReply(string rawText, string normalizedText, string userText, string label, string hint, List<string> extraSuggestions)
        {
            AiChatReply resolved = ResolveReply(rawText, normalizedText);
            if (resolved != null && !string.IsNullOrWhiteSpace(resolved.Text))
            {
                var sb = new StringBuilder();
                sb.AppendLine(UiStrings.FRc() + label + UiStrings.FRD() + PreferFirst(userText, UiStrings.EmptyMarker()) + UiStrings.El());
                sb.AppendLine(UiStrings.FRd());
                sb.AppendLine();
                sb.Append(resolved.Text);
                // Changes the reply object that ResolveReply returned instead of building a new
                // one.
                resolved.Text = sb.ToString();
                resolved.Suggestions = MergeSuggestions(resolved.Suggestions, extraSuggestions);
                return resolved;
            }
            return BuildUnmatchedReply(userText, label, hint, extraSuggestions);
        }

        /// <summary>
        /// Tries each source in turn and returns the first answer. Keyword intents run before
        /// knowledge topics, which run before screen search, the help catalogs and finally the
        /// classifier. A null result tells the caller to fall back.
        /// </summary>
        private AiChatReply ResolveReply(string rawText, string normalizedText)
        {
            string intentKey = ResolveIntentKey(normalizedText);
            if (intentKey != null)
                return BuildHelpTopic(intentKey);

            DaqiqKnowledgeTopic topic = DaqiqKnowledgeBase.ResolveTopic(normalizedText);
            if (topic != null)
                return BuildTopicReply(topic);

            AiChatReply screenReply;
            if (TryBuildScreenReply(normalizedText, out screenReply))
                return screenReply;

            // Once the locator has declined, screens are searched anyway, but only those whose
            // name contains a word of the text are kept. A loose search hit therefore does not
            // answer on its own.
            List<DaqiqScreenKnowledge> screens = FilterScreensByName(normalizedText, DaqiqKnowledgeBase.SearchScreens(normalizedText, 3));
            if (screens.Count > 0)
                return BuildScreenListReply(screens);

            AiChatReply helpReply;
            if (TryBuildHelpReply(normalizedText, out helpReply))
                return helpReply;

            // The classifier is the only stage that also receives the raw text.
            HelpArea area = TopicClassifier.ClassifyTopic(rawText, normalizedText);
            if (area != HelpArea.None)
                return BuildSectionReply(area);

            return null;
        }

        /// <summary>
        /// Keeps, in search order, each screen whose normalized Arabic name contains any word of at
        /// least two characters that is not a stop word. The result is empty for a null or empty
        /// screen list or when no word survives.
        /// </summary>
        private static List<DaqiqScreenKnowledge> FilterScreensByName(string text, List<DaqiqScreenKnowledge> screens)
        {
            var matches = new List<DaqiqScreenKnowledge>();
            if (screens == null || screens.Count == 0)
                return matches;

            List<string> words = NormalizeText(text)
                .Split(new[] { ' ', '؟', '?', '.', '،', ',', ':', '(', ')', '!' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(IsAtLeastTwoCharsNonStop)
                .ToList();
            if (words.Count == 0)
                return matches;

            foreach (DaqiqScreenKnowledge screen in screens)
            {
                string name = NormalizeText(screen.ArabicName);
                if (words.Any(word => name.Contains(word)))
                    matches.Add(screen);
            }
            return matches;
        }

        /// <summary>
        /// Expects at least one screen because it reads screens[0]; ResolveReply calls it only when
        /// Count is above zero. Unlike TryBuildScreenReply it adds no navigation actions and never
        /// uses the benefit wording.
        /// </summary>
        private AiChatReply BuildScreenListReply(List<DaqiqScreenKnowledge> screens)
        {
            DaqiqScreenKnowledge first = screens[0];
            var sb = new StringBuilder();
            sb.AppendLine(DaqiqKnowledgeBase.BuildScreenAnswer(first, false));
            if (screens.Count > 1)
            {
                sb.AppendLine();
                sb.AppendLine(UiStrings.FqX());
                for (int i = 1; i < screens.Count; i++)
                    sb.AppendLine(UiStrings.EQ() + screens[i].ArabicName + UiStrings.Eq() + screens[i].MenuPath);
            }

            var suggestions = new List<string>();
            for (int i = 1; i < screens.Count; i++)
                suggestions.Add(UiStrings.Fqx() + screens[i].ArabicName + UiStrings.EIx());
            suggestions.Add(UiStrings.FqY() + first.ArabicName + UiStrings.EIx());

            return new AiChatReply { Text = sb.ToString().TrimEnd(), Suggestions = suggestions };
        }

        /// <summary>
        /// Tells the user the labelled request was not understood and shows the hint. Five nearest
        /// titles are requested so that three can remain after CanAnswer drops the unanswerable
        /// ones.
        /// </summary>
        private AiChatReply BuildUnmatchedReply(string userText, string label, string hint, List<string> extraSuggestions)
        {
            List<string> nearest = DaqiqKnowledgeBase.NearestKnownTitles(userText, 5)
                .Where(CanAnswer)
                .Take(3)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine(UiStrings.FRc() + label + UiStrings.FRD() + PreferFirst(userText, UiStrings.EmptyMarker()) + UiStrings.FRE());
            sb.AppendLine();
            sb.AppendLine(UiStrings.FRe());
            sb.AppendLine(UiStrings.FRF());
            sb.AppendLine(UiStrings.FRf());
            sb.AppendLine(UiStrings.FRG() + hint + UiStrings.El());
            sb.AppendLine(UiStrings.FRg());
            if (nearest.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(UiStrings.FRH());
                foreach (string title in nearest)
                    sb.AppendLine(UiStrings.EQ() + title);
            }

            return new AiChatReply { Text = sb.ToString().TrimEnd(), Suggestions = MergeSuggestions(nearest, extraSuggestions) };
        }

        /// <summary>
        /// Every non-blank primary item is kept once after trimming, while secondary items are
        /// added only while the list holds fewer than 6. A primary list of 3 with 5 new secondary
        /// items gives 6 in total, and a primary list of 7 takes no secondary items.
        /// </summary>
        private static List<string> MergeSuggestions(IEnumerable<string> primary, IEnumerable<string> secondary)
        {
            var merged = new List<string>();
            if (primary != null)
            {
                foreach (string item in primary)
                {
                    if (!string.IsNullOrWhiteSpace(item) && !merged.Contains(item.Trim(), StringComparer.Ordinal))
                        merged.Add(item.Trim());
                }
            }
            if (secondary != null)
            {
                foreach (string item in secondary)
                {
                    if (merged.Count >= 6)
                        break;
                    if (!string.IsNullOrWhiteSpace(item) && !merged.Contains(item.Trim(), StringComparer.Ordinal))
                        merged.Add(item.Trim());
                }
            }
            return merged;
        }

        /// <summary>
        /// Each call builds a new four-entry list, so callers may change it freely.
        /// </summary>
        private static List<string> GetFallbackSuggestions()
        {
            return new List<string> { UiStrings.Fna(), UiStrings.FRh(), UiStrings.FPf(), UiStrings.FLF() };
        }

        private static List<string> GetFollowUpSuggestions()
        {
            return new List<string> { UiStrings.FLK(), UiStrings.FLo(), UiStrings.FRI(), UiStrings.FLA() };
        }
        // =============================================================
        // Session routing and the small predicates the replies share
        // =============================================================

        /// <summary>
        /// A pending choice is answered first; then a message naming an account or an item goes to
        /// its handler; then a calculation; then the help sources in ResolveReply; else the
        /// unmatched fallback.
        /// </summary>
        private AiChatReply BuildSessionReply(string userText, AiChatSession session)
        {
            // A null message becomes empty. LastUserText is stored before any branch so that the
            // fallback can search on it later.
            string raw = userText ?? string.Empty;
            string lowerTrim = raw.Trim().ToLowerInvariant();
            session.LastUserText = raw;

            AiChatReply reply;
            // An open choice from an earlier reply is matched against the trimmed lower-case text
            // before anything else.
            if (TryResolvePendingChoice(lowerTrim, session, out reply))
                return reply;
            // Both patterns are matched case-insensitively on the raw text. The account pattern is
            // tested first, so a message that matches both goes to the account handler.
            if (System.Text.RegularExpressions.Regex.IsMatch(raw, AiChatKeywords.AccountPhrasesRegex, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return HandleAccountMessage(raw, lowerTrim, session);
            if (System.Text.RegularExpressions.Regex.IsMatch(raw, AiChatKeywords.ItemPhrasesRegex, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return HandleItemMessage(raw, lowerTrim, session);
            if (TryBuildSuggestedReply(raw, out reply))
                return reply;
            // ResolveReply gets the raw text and its normalized form, and its null result becomes
            // the fallback reply.
            return ResolveReply(raw, NormalizeText(raw)) ?? BuildFallbackReply(session);
        }

        private AiChatReply BuildReportHelpReply() => BuildSectionReply(HelpArea.Reports);

        /// <summary>Restricted operational roles see no account balances.</summary>
        private static bool CanViewAccountBalances => !RalveDor.Permission.DaqiqCompanyFinancialPrivacyService.IsRestrictedOperationalRole();

        /// <summary>A suggestion is shown unless it carries a technical identifier.</summary>
        private static bool IsSuggestionVisible(string suggestion) => !DaqiqKnowledgeBase.ContainsTechnicalIdentifier(suggestion);

        /// <summary>A suggestion is kept when an intent, a knowledge topic or a screen answers it.</summary>
        private static bool CanAnswer(string suggestion)
        {
            // Blank text after normalization is never answerable. Otherwise the first three stages
            // of ResolveReply are repeated, with the screen search limited to one result.
            string normalized = NormalizeText(suggestion);
            if (normalized.Length == 0) return false;
            return ResolveIntentKey(normalized) != null
                || DaqiqKnowledgeBase.ResolveTopic(normalized) != null
                || DaqiqKnowledgeBase.SearchScreens(normalized, 1).Count > 0;
        }

        /// <summary>
        /// Help-catalog matching needs words of at least three characters, while
        /// FilterScreensByName accepts two.
        /// </summary>
        private static bool IsLongEnoughNonStop(string word) => word != null && word.Length >= 3 && !KbStopWords.Contains(word);

        private static bool IsAtLeastTwoCharsNonStop(string word) => word != null && word.Length >= 2 && !KbStopWords.Contains(word);

        /// <summary>
        /// DefaultSuggestionsCount entries drawn at random from all suggestion banks; a draw equal
        /// to the previous set is drawn once more.
        /// </summary>
        private static List<string> GetDefaultSuggestions()
        {
            // The pool joins the six suggestion banks, then drops blank entries and ordinal
            // duplicates.
            string[] pool = SuggestionBankAnalysis.Concat(SuggestionBankAccounting).Concat(SuggestionBankLocator)
                .Concat(SuggestionBankOperational).Concat(SuggestionBankReports).Concat(SuggestionBankData)
                .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).ToArray();
            // The lock serializes use of the shared random generator and of _lastSuggestionSet
            // across calls.
            lock (SuggestionSync)
            {
                List<string> pick = null;
                // At most two draws are made. When the second draw also repeats the previous set,
                // it is kept anyway.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // Sorting by a random key shuffles the pool. Take returns fewer than
                    // DefaultSuggestionsCount entries when the pool is smaller.
                    pick = pool.OrderBy(_ => SuggestionRandom.Next()).Take(DefaultSuggestionsCount).ToList();
                    if (_lastSuggestionSet == null || !pick.SequenceEqual(_lastSuggestionSet, StringComparer.Ordinal))
                        break;
                }
                _lastSuggestionSet = pick;
                // Returns a copy, so a caller that changes the list cannot alter the stored
                // previous set.
                return new List<string>(pick);
            }
        }
    }

    /// <summary>Role checks of the chat engine, on the signed-in user's role name.</summary>
    internal static class AppSecurityContext
    {
        /// <summary>
        /// Compares the trimmed role name of the current user with each given name, ignoring case.
        /// A missing or blank role never matches, even when an empty name is passed in, and the
        /// given names themselves are not trimmed.
        /// </summary>
        internal static bool HasAnyRole(params string[] roleNames)
        {
            string role = (Auth.CurrentUser?.RoleName ?? string.Empty).Trim();
            return role.Length > 0 && roleNames.Any(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>The balance side labels the dashboard data service writes on a statement.</summary>
    internal static class AiChatBalanceSideLabels
    {
        internal static string Debit => UiStrings.bfe();
    }
}
