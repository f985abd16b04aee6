/*
 * Turns journal note text containing bracketed machine tags into readable text. Clean finds tags
 * of the form [code] or [code|tail] with TagPattern. It removes each tag whose code holds an
 * underscore or that has a bar part, maps the code through Reason to a fixed Persian phrase, and
 * reads key=value pairs from the tail via CollectPairs. Tidy then collapses the separators and
 * empty brackets left behind, and the collected phrases are used only when no other text survives.
 * SwapIsoDates rewrites year-month-day dates with slashes, and CleanCell adapts Clean to cell
 * values, passing null and DBNull through untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalveDor.Classes
{
    public static class JournalNoteDisplay
    {
        /// <summary>
        /// Matches "[code]" or "[code | tail]". Group 1 is the code, which cannot contain brackets
        /// or a bar; group 2 is the optional tail after the first bar, which cannot contain
        /// brackets. Whitespace just inside the brackets is not captured.
        /// </summary>
        private static readonly Regex TagPattern = new Regex(
            @"\[\s*([^\[\]\|]+?)\s*(?:\|\s*([^\[\]]*?))?\s*\]",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Reads "key = value" pairs from a tag tail; a value stops at a semicolon or bracket, so
        /// "Error=bad row; Id=7" yields two pairs, and the value keeps any spaces before the
        /// semicolon.
        /// </summary>
        private static readonly Regex TailPair = new Regex(
            @"(?<key>[^=;\[\]]+?)\s*=\s*(?<val>[^;\[\]]+)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Four, two and two digits separated by hyphens; the pattern is not anchored, so it also
        /// matches inside longer text.
        /// </summary>
        private static readonly Regex IsoDate = new Regex(
            @"(?<year>\d{4})-(?<month>\d{2})-(?<day>\d{2})",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Runs of two or more separator characters (space, tab, bar, semicolon, Arabic comma,
        /// comma, colon, hyphen, en dash) left around removed tags; Tidy folds each run into one
        /// space.
        /// </summary>
        private static readonly Regex Blanks = new Regex(
            @"[ \t\|;،,:\-–]{2,}",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Runs before Blanks in Tidy, so "a || b" becomes "a  —  b" and then "a — b" instead of
        /// losing the break entirely.
        /// </summary>
        private static readonly Regex RepeatedBars = new Regex(
            @"\|{2,}",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Spaces directly before a closing bracket or parenthesis, dropped so "(x )" reads "(x)".
        /// </summary>
        private static readonly Regex SpaceBeforeCloser = new Regex(
            @"[ ]+(?=[\])])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// An empty pair of brackets or parentheses, possibly holding whitespace and up to two
        /// separator characters, such as "()", "[ ]" or "( - )"; opener and closer may differ, so
        /// "(]" also matches.
        /// </summary>
        private static readonly Regex EmptyBracketArtifacts = new Regex(
            @"[\(\[]\s*[|;،,:\-–]?\s*[|;،,:\-–]?\s*[\)\]]",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// One or more colons at the very end, each with optional whitespace around it, such as a
        /// label left dangling after its tag was removed.
        /// </summary>
        private static readonly Regex TrailingColons = new Regex(
            @"(?:\s*:\s*)+$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Trimmed from both ends as the last Tidy step; the em dash that RepeatedBars inserts is
        /// not among these, so it is kept at an edge.
        /// </summary>
        private static readonly char[] EdgeJunk = new char[]
        {
            ' ', '\t', '|', ';', '-', '\u2013', '\u060C', ',', ':'
        };

        /// <summary>
        /// Returns null or empty input as an empty string, and returns the notes unchanged when
        /// nothing was removed, so untagged text keeps its spacing. Example: "[PR_LeaveFlag]"
        /// leaves only a space, Tidy empties it, and the result is that code's phrase; "late
        /// [PR_LeaveFlag]" becomes "late" and the phrase is dropped because other text remains.
        /// </summary>
        public static string Clean(string notes)
        {
            if (string.IsNullOrEmpty(notes))
            {
                return string.Empty;
            }

            // Fast path: text with neither a bracket nor an equals sign is returned as is, without
            // running any pattern.
            if (notes.IndexOf('[') < 0 && notes.IndexOf('=') < 0)
            {
                return notes;
            }

            var phrases = new List<string>();
            bool stripped = false;

            // Each removed tag becomes a single space rather than nothing, so the words on either
            // side do not run together; Tidy later collapses the extra spaces.
            string output = TagPattern.Replace(notes, match =>
            {
                string first = match.Groups[1].Value;
                Group optionalHalf = match.Groups[2];
                // A plain bracketed word such as "[note]" has no underscore and no bar, so it is
                // kept as written and does not count as a removal.
                if (first.IndexOf('_') < 0 && !optionalHalf.Success)
                {
                    return match.Value;
                }

                stripped = true;
                // Pairs are read from the part after the bar only. An unknown code
                // yields no phrase, but its tag is still removed.
                string phrase = Reason(first, optionalHalf.Success ? optionalHalf.Value.Trim() : string.Empty, CollectPairs(optionalHalf.Value));
                // Phrases keep first-seen order and duplicates are dropped, so several tags
                // mapping to the same text give one phrase.
                if (!string.IsNullOrEmpty(phrase) && !phrases.Contains(phrase))
                {
                    phrases.Add(phrase);
                }

                return " ";
            });

            // Counts as a change only when the text actually differs, so empty brackets alone,
            // such as "()" in otherwise untagged notes, still lead to tidying.
            string collapsed = EmptyBracketArtifacts.Replace(output, string.Empty);
            if (!ReferenceEquals(collapsed, output) && collapsed != output)
            {
                output = collapsed;
                stripped = true;
            }

            // Nothing was removed, so the caller gets the original string rather than a tidied
            // copy.
            if (!stripped)
            {
                return notes;
            }

            output = Tidy(output);
            // All remaining text was tag residue, so the phrases stand in for it, joined by spaced
            // em dashes; when no code was known this stays empty.
            if (output.Length == 0)
            {
                output = string.Join(" — ", phrases);
            }

            // Dates are converted last, so dates in surviving text are rewritten too; phrases
            // built by AppendErrorDetail already had their details converted.
            return SwapIsoDates(output);
        }

        /// <summary>
        /// Keeps null and DBNull as they are so empty cells stay empty; any other value is
        /// converted to text with the invariant culture and cleaned, so the result is then always a
        /// string.
        /// </summary>
        public static object CleanCell(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return value;
            }

            return Clean(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Order matters: empty brackets go first so their separators do not linger, repeated bars
        /// become dashes before Blanks could fold them into a space, and edge junk is trimmed only
        /// after inner runs are collapsed.
        /// </summary>
        private static string Tidy(string text)
        {
            text = EmptyBracketArtifacts.Replace(text, string.Empty);
            text = RepeatedBars.Replace(text, " — ");
            text = Blanks.Replace(text, " ");
            text = SpaceBeforeCloser.Replace(text, string.Empty);
            text = TrailingColons.Replace(text, string.Empty);
            return text.Trim().Trim(EdgeJunk).Trim();
        }

        /// <summary>
        /// Rewrites each year-month-day match as year/month/day; text without any hyphen skips the
        /// pattern, and null comes back as an empty string.
        /// </summary>
        private static string SwapIsoDates(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('-') < 0)
            {
                return text ?? string.Empty;
            }

            return IsoDate.Replace(text, match =>
                match.Groups["year"].Value + "/" + match.Groups["month"].Value +
                (match.Groups["day"].Success ? "/" + match.Groups["day"].Value : string.Empty));
        }

        /// <summary>
        /// Builds a case-insensitive map from a tag tail; the first value for a key wins, so
        /// "Error=a; error=b" keeps "a". An empty tail yields an empty map.
        /// </summary>
        private static Dictionary<string, string> CollectPairs(string fullMatch)
        {
            var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(fullMatch))
            {
                return pairs;
            }

            foreach (Match pair in TailPair.Matches(fullMatch))
            {
                string key = pair.Groups["key"].Value.Trim();
                if (!pairs.ContainsKey(key))
                {
                    pairs[key] = pair.Groups["val"].Value;
                }
            }

            return pairs;
        }

        /// <summary>
        /// Adds ": detail" from the Error pair when it exists and is not blank, trimming the detail
        /// and converting its dates; otherwise the base text is returned alone. Example: base "X"
        /// with Error=" bad " gives "X: bad".
        /// </summary>
        private static string AppendErrorDetail(string baseReason, Dictionary<string, string> pairs)
        {
            string detail;
            if (pairs == null || !pairs.TryGetValue("Error", out detail) || string.IsNullOrWhiteSpace(detail))
            {
                return baseReason;
            }

            return baseReason + ": " + SwapIsoDates(detail.Trim());
        }

        /// <summary>
        /// Maps a tag code to its display phrase with case-sensitive matching; the Importer_, PR_
        /// and Code_ families largely share phrases. operationToken is the whole trimmed tail after
        /// the bar, and pairs is read only by the codes that call AppendErrorDetail.
        /// </summary>
        private static string Reason(string code, string operationToken, Dictionary<string, string> pairs)
        {
            switch (code)
            {
                case "Importer_DuplicateFp":
                    return "تکراری (همان اثر انگشت قبلاً ثبت شده)";
                case "Importer_OfflineForceApplied":
                    return "برداشت آفلاین تأیید استثنا شد";
                case "Importer_HolidayWorked":
                    return "کارکرد در روز تعطیلی مجاز شد";
                case "Importer_MissingPunchOverride":
                    return "نقص ورود/خروج تأیید شد";
                case "Importer_ShiftMismatchOverride":
                    return "شیفت ثبت شده با شیفت برنامه‌ریزی‌شده تطابق نداشت؛ شیفت واقعی ورود/خروج انتخاب شد";
                // A tail of exactly "2" picks the first phrase; any other tail, including none,
                // picks the second.
                case "Importer_RawMultiCheck":
                    return operationToken == "2" ? "چند بررسی اعمال شد" : "چند بررسی یک دقیقه‌ای";
                case "Importer_ExtendByContinuousWork":
                    return "ادامه کار به شیفت بعد دقیقه برای همان مأموریت یا مرخصی ساعتی متصل شد";
                case "Importer_ResolveNightShiftTrailing":
                    return "دقیقه بعد از نیمه‌شب به شیفت شب قبل دقیقه پیوست شد تا کارکرد از رأس ساعت دقیقه محاسبه شود";
                case "Importer_MissingPunchConfirmed":
                    return "نقص ورود/خروج تأیید شد";
                case "Importer_LeaveFlag":
                    return "برداشت در روز مرخصی";
                case "Importer_MergedWithUnmatchedPunch":
                    return "بررسی/اثر انگشت الصاق به برداشت ثبت نشده یا پیدانشده";
                // The tail is appended after a dash, so "[Importer_OfflineCheckMatched|abc]" ends
                // in "— abc"; with no tail the phrase ends in the dash and a space.
                case "Importer_OfflineCheckMatched":
                    return "بررسی الصاق شد — " + operationToken;
                case "Importer_HolidayIgnored":
                    return "ثبت در روز تعطیل در گزارشگیری نادیده گرفته شد";
                case "Importer_ConsecutiveDuplicateSkipped":
                    return "برداشت تکراری نزدیک نادیده گرفته شد";
                case "Importer_UnclassifiedSkipped":
                    return "نوع برداشت نامشخص — ثبت نشد";
                case "Importer_ReclassifyToTotal":
                    return "تغییر نوع برداشت به «غیرحضوری»";
                case "Importer_NoRuleEvent":
                    return "رویداد هشدار گزارشگیری — ثبت نشد";
                case "Importer_DataSkipped":
                    return AppendErrorDetail("ردیف نادیده گرفته شد", pairs);

                case "PR_DuplicateFp":
                    return "تکراری (همان اثر انگشت قبلاً ثبت شده)";
                case "PR_OfflineForceApplied":
                    return "برداشت آفلاین تأیید استثنا شد";
                case "PR_HolidayWorked":
                    return "کارکرد در روز تعطیلی مجاز شد";
                case "PR_MissingPunchOverride":
                    return "نقص ورود/خروج تأیید شد";
                case "PR_ShiftMismatchOverride":
                    return "شیفت ثبت شده با شیفت برنامه‌ریزی‌شده تطابق نداشت؛ شیفت واقعی ورود/خروج انتخاب شد";
                case "PR_RawMultiCheck":
                    return operationToken == "2" ? "چند بررسی اعمال شد" : "چند بررسی یک دقیقه‌ای";
                case "PR_ExtendByContinuousWork":
                    return "ادامه کار به شیفت بعد دقیقه برای همان مأموریت یا مرخصی ساعتی متصل شد";
                case "PR_ResolveNightShiftTrailing":
                    return "دقیقه بعد از نیمه‌شب به شیفت شب قبل دقیقه پیوست شد تا کارکرد از رأس ساعت دقیقه محاسبه شود";
                case "PR_MissingPunchConfirmed":
                    return "نقص ورود/خروج تأیید شد";
                case "PR_LeaveFlag":
                    return "برداشت در روز مرخصی";
                case "PR_MergedWithUnmatchedPunch":
                    return "بررسی/اثر انگشت الصاق به برداشت ثبت نشده یا پیدانشده";
                case "PR_OfflineCheckMatched":
                    return "بررسی الصاق شد — " + operationToken;
                case "PR_HolidayIgnored":
                    return "ثبت در روز تعطیل در گزارشگیری نادیده گرفته شد";
                case "PR_ConsecutiveDuplicateSkipped":
                    return "برداشت تکراری نزدیک نادیده گرفته شد";
                case "PR_UnclassifiedSkipped":
                    return "نوع برداشت نامشخص — ثبت نشد";
                case "PR_ReclassifyToTotal":
                    return "تغییر نوع برداشت به «غیرحضوری»";
                case "PR_NoRuleEvent":
                    return "رویداد هشدار گزارشگیری — ثبت نشد";
                case "PR_DataSkipped":
                    return AppendErrorDetail("ردیف نادیده گرفته شد", pairs);

                case "Code_Duplicate_FingerPrint":
                    return "تکراری (همان اثر انگشت قبلاً ثبت شده)";
                case "Code_Out_Mission":
                    return "برداشت آفلاین تأیید استثنا شد";
                case "Code_Holiday_Worked":
                    return "کارکرد در روز تعطیلی مجاز شد";
                case "Code_Unreaded_Punch":
                    return "نقص ورود/خروج تأیید شد";
                case "Code_DifferenceInEtsData":
                    return "شیفت ثبت شده با شیفت برنامه‌ریزی‌شده تطابق نداشت؛ شیفت واقعی ورود/خروج انتخاب شد";
                case "Code_ManyChekByOneMinute":
                    return "چند بررسی یک دقیقه‌ای";
                case "Code_ManyChek":
                    return "چند بررسی اعمال شد";
                case "Code_Transition_Then_Min_To_Next_Shift":
                    return "ادامه کار به شیفت بعد دقیقه برای همان مأموریت یا مرخصی ساعتی متصل شد";
                case "Code_Punch_After_Midnight":
                    return "دقیقه بعد از نیمه‌شب به شیفت شب قبل دقیقه پیوست شد تا کارکرد از رأس ساعت دقیقه محاسبه شود";
                case "Code_Unreaded_Manage":
                    return "نقص ورود/خروج تأیید شد";
                case "Code_Leave_Mark":
                    return "برداشت در روز مرخصی";
                case "Code_Offline_Book_Mix_Punch":
                    return "بررسی/اثر انگشت الصاق به برداشت ثبت نشده یا پیدانشده";
                case "Code_Out_Book_Mix_Punch":
                    return "بررسی الصاق شد — " + operationToken;
                case "Code_Holiday":
                    return "ثبت در روز تعطیل در گزارشگیری نادیده گرفته شد";
                case "Code_Duplicate_Rep_Punch":
                    return "برداشت تکراری نزدیک نادیده گرفته شد";
                case "Code_Data_Not_Set_For_Arrangment":
                    return "نوع برداشت نامشخص — ثبت نشد";
                case "Code_OperateType_Update":
                    return "تغییر نوع برداشت به «غیرحضوری»";
                case "Code_Event_Of_Report":
                    return "رویداد هشدار گزارشگیری — ثبت نشد";
                case "Code_Duplicate_Val":
                    return "رکورد تکراری در فایل شماره ۲ — ثبت نشد";
                case "Code_UnexpectedData":
                    return AppendErrorDetail("خطای داده نامعتبر", pairs);
                case "Code_Incorrect_PunchData":
                    return AppendErrorDetail("اثر انگشت نامعتبر", pairs);
                case "Code_Incorrect_Kind_Punch":
                    return "فشار روی گزینه ورودی (تردد اشتباه)";
                case "Code_Incorrect_Type_Punch":
                    return "فشار روی گزینه ورودی (ماهیت تردد اشتباه)";
                case "Code_Duplicate_Req_Mis":
                    return "درخواست مأموریت برای این روز تکراری است";
                case "Code_Duplicate_Req_Out":
                    return "درخواست ماموریت ساعتی تکراری است";
                case "Code_Duplicate_Req_Exit":
                    return "درخواست مرخصی ساعتی تکراری است";
                case "Code_Duplicate_Arrangment_Day":
                    return "ثبت تردد برای این تاریخ و شماره پرسنلی در تنظیمات سیستم تکراری است";
                case "Code_Error_In_Read_File":
                    return AppendErrorDetail("خطا در خواندن فایل مرجع", pairs);
                case "Code_Not_Record_In_Program":
                    return "فایل مرجع یافت نشد";

                default:
                    return string.Empty;
            }
        }
    }
}
