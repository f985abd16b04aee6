/*
 * Returns a random quote, preferring quotes that contain any of the given keywords. Quotes load
 * once, on first use, from a UTF-8 text file in a folder under the application base directory,
 * skipping blank and comment lines. If the file is missing, unreadable or empty, a built-in list
 * of 41 localized quotes is used. The lock serializes use of the shared Random instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Localization2;

namespace App.Transfers.Views
{
    internal sealed class QuoteProvider
    {
        private List<string> _quotes;
        private readonly object _sync = new object();
        private readonly Random _random = new Random();

        /// <summary>
        /// Keywords split on spaces, and a quote matches if it contains any word, ignoring case.
        /// The break adds each quote at most once. When nothing matches, the full list is used
        /// rather than returning no quote.
        /// </summary>
        public string GetRandomQuote(string keywords)
        {
            EnsureLoaded();
            List<string> candidates = _quotes;
            if (!string.IsNullOrWhiteSpace(keywords))
            {
                List<string> matches = new List<string>();
                string[] words = keywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string quote in candidates)
                {
                    foreach (string word in words)
                    {
                        if (quote.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            matches.Add(quote);
                            break;
                        }
                    }
                }
                if (matches.Count > 0)
                {
                    candidates = matches;
                }
            }
            if (candidates.Count == 0)
            {
                return UiStrings.NoQuotesFallback();
            }
            // Random is not thread-safe, so calls to Next are serialized.
            lock (_sync)
            {
                return candidates[_random.Next(candidates.Count)];
            }
        }

        /// <summary>
        /// After the first call, _quotes is never null, even when the built-in fallback was used,
        /// so later calls return at once.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_quotes != null)
            {
                return;
            }
            List<string> loaded = new List<string>();
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UiStrings.QuotesFolderName(), UiStrings.QuotesFileName());
                if (File.Exists(path))
                {
                    foreach (string rawLine in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        // Lines are trimmed before the comment-prefix check, so indented comment
                        // lines are skipped too.
                        string line = rawLine == null ? string.Empty : rawLine.Trim();
                        if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith(UiStrings.CommentLinePrefix()))
                        {
                            loaded.Add(line);
                        }
                    }
                }
            }
            catch (IOException)
            {
                // Lines read before an I/O or access error are discarded, so the fallback applies
                // instead of a partial list.
                loaded.Clear();
            }
            catch (UnauthorizedAccessException)
            {
                loaded.Clear();
            }
            // This also covers a missing file and a file that holds only blank or comment lines.
            if (loaded.Count == 0)
            {
                loaded.AddRange(GetBuiltInQuotes());
            }
            _quotes = loaded;
        }

        private static IEnumerable<string> GetBuiltInQuotes()
        {
            return new[]
            {
                UiStrings.Quote01(), UiStrings.Quote02(), UiStrings.Quote03(), UiStrings.Quote04(), UiStrings.Quote05(),
                UiStrings.Quote06(), UiStrings.Quote07(), UiStrings.Quote08(), UiStrings.Quote09(), UiStrings.Quote10(),
                UiStrings.Quote11(), UiStrings.Quote12(), UiStrings.Quote13(), UiStrings.Quote14(), UiStrings.Quote15(),
                UiStrings.Quote16(), UiStrings.Quote17(), UiStrings.Quote18(), UiStrings.Quote19(), UiStrings.Quote20(),
                UiStrings.Quote21(), UiStrings.Quote22(), UiStrings.Quote23(), UiStrings.Quote24(), UiStrings.Quote25(),
                UiStrings.Quote26(), UiStrings.Quote27(), UiStrings.Quote28(), UiStrings.Quote29(), UiStrings.Quote30(),
                UiStrings.Quote31(), UiStrings.Quote32(), UiStrings.Quote33(), UiStrings.Quote34(), UiStrings.Quote35(),
                UiStrings.Quote36(), UiStrings.Quote37(), UiStrings.Quote38(), UiStrings.Quote39(), UiStrings.Quote40(),
                UiStrings.Quote41()
            };
        }
    }
}
