global using DaqiqSqlScriptReader = RalveDor.AppClasses.SystemTools.MelroliaSqlScriptReader;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// خواندن اسکریپت SQL خروجی دامپ در حالت استریم — حافظه بر حسب بزرگترین مفردهٔ واحد
    /// است، نه کل فایل.
    ///
    /// مرزبندی با تشخیص رشته/بک‌تیک/توضیح انجام می‌شود:
    /// داخل آن‌ها پایان مفرده شناسایی نمی‌شود؛ حتی اگر یک رشته حاوی جداکننده
    /// باشد به اشتباه جدا نخواهد شد — ناسازگاری کلاسیک `split(';')`.
    /// </summary>
    public static class MelroliaSqlScriptReader
    {
        /// <summary>
        /// Kinds returned by TryClassify: PROCEDURE and FUNCTION both map to KindRoutine, and the
        /// others are the matched keyword in upper case.
        /// </summary>
        public const string KindTable   = "TABLE";
        public const string KindView    = "VIEW";
        public const string KindTrigger = "TRIGGER";
        public const string KindRoutine = "ROUTINE";
        public const string KindEvent   = "EVENT";

        private const string DelimiterKeyword = "DELIMITER";

        /// <summary>
        /// Skips any number of DEFINER=, ALGORITHM= and SQL SECURITY clauses and an optional IF NOT
        /// EXISTS, then captures the keyword as group 1 and the name as group 2, either
        /// backtick-quoted with `` allowed inside or bare up to whitespace, a backtick or '('.
        /// </summary>
        private static readonly Regex CreateRx = new Regex(
            @"^\s*CREATE\s+(?:(?:DEFINER|ALGORITHM)\s*=\s*[^\s]+\s+|SQL\s+SECURITY\s+(?:DEFINER|INVOKER)\s+)*(TABLE|VIEW|TRIGGER|PROCEDURE|FUNCTION|EVENT)\s+(?:IF\s+NOT\s+EXISTS\s+)?(`(?:``|[^`])+`|[^\s`(]+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Same idea for DROP; a bare name ends at whitespace, a backtick or ';'.
        /// </summary>
        private static readonly Regex DropRx = new Regex(
            @"^\s*DROP\s+(?:DEFINER\s*=\s*[^\s]+\s+)?(TABLE|VIEW|TRIGGER|PROCEDURE|FUNCTION|EVENT)\s+(?:IF\s+EXISTS\s+)?(`(?:``|[^`])+`|[^\s`;]+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex ExecCommentOpenRx = new Regex(
            @"/\*!\d*\s*",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Text is trimmed, LineNumber is the 1-based physical line where the statement began, and
        /// Index is its 1-based position among the yielded statements.
        /// </summary>
        public sealed class Statement
        {
            public string Text;
            public int LineNumber;
            public int Index;
        }

        public static IEnumerable<Statement> ReadFile(string sqlFilePath)
        {
            // Because this is an iterator, the argument check and the file opening happen only on
            // the first MoveNext, not at the call.
            if (string.IsNullOrWhiteSpace(sqlFilePath))
                throw new ArgumentException("مسیر فایل خالی است.", nameof(sqlFilePath));

            // UTF-8 without BOM is the default, but a byte order mark overrides it; the buffer is
            // 64 KiB, and the file closes when enumeration ends or is disposed.
            using (var reader = new StreamReader(sqlFilePath, new UTF8Encoding(false), true, 1 << 16))
            {
                foreach (var s in Read(reader))
                    yield return s;
            }
        }

        /// <summary>خواندن SQL حرف به حرف؛ بی اشغال حافظه‌ای مهم به ازای هر مفرده.</summary>
        public static IEnumerable<Statement> Read(TextReader reader)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));

            // Starts as ";" and is replaced by each DELIMITER directive, e.g. "$$" for routine
            // bodies.
            var delim = ";";
            var sb = new StringBuilder();
            // Set once non-whitespace content is seen; text that is only whitespace or comments is
            // never yielded.
            var hasToken = false;
            var state = ScanState.Normal;
            char quote = '\0';
            int stmtLine = 1, physLine = 0, idx = 0;
            var lineBuffer = new StringBuilder();

            var execCommentSkipped = false;

            while (TryReadLine(reader, lineBuffer, out var line, out var lineDelim))
            {
                physLine++;

                // A directive is honoured only in normal state, outside an executable comment and
                // with no statement pending; e.g. "DELIMITER $$" sets delim to "$$". The line
                // itself is dropped and sb, which can then hold only whitespace, is cleared.
                if (state == ScanState.Normal && !execCommentSkipped && !hasToken && IsDelimiterLine(line))
                {
                    var lineStmt = ExtractDelimiter(line);
                    // Reached for a line such as "DELIMITER " followed only by spaces, since
                    // IsDelimiterLine accepts it but no word follows.
                    if (lineStmt.Length == 0)
                        throw new InvalidDataException("هدر Delimiter خالی است (خط " + physLine.ToString(CultureInfo.InvariantCulture) + ").");
                    delim = lineStmt;

                    sb.Clear();
                    continue;
                }

                // Records where a new statement starts only while nothing is pending.
                if (!hasToken && sb.Length == 0)
                    stmtLine = physLine;

                var lineComment = false;
                for (int i = 0, n = line.Length; i < n; i++)
                {
                    char c = line[i];
                    char d = i + 1 < n ? line[i + 1] : '\0';

                    switch (state)
                    {
                        // Comment text is discarded, but one space replaces it on close so the
                        // tokens on either side don't merge.
                        case ScanState.BlockComment:
                            if (c == '*' && d == '/')
                            {
                                state = ScanState.Normal;
                                sb.Append(' ');
                                i++;
                            }
                            break;

                        case ScanState.SingleQuote:
                        case ScanState.DoubleQuote:
                            sb.Append(c);
                            // A backslash escapes the next character and both are kept; if it ends
                            // the line, i++ just leaves the loop and the line break is appended
                            // afterwards.
                            if (c == '\\')
                            {
                                if (i + 1 < n) sb.Append(d);
                                i++;
                            }
                            else if (c == quote)
                            {
                                // A doubled quote such as '' stays inside the string.
                                if (d == quote)
                                {
                                    sb.Append(d);
                                    i++;
                                }
                                else
                                {
                                    state = ScanState.Normal;
                                }
                            }
                            break;

                        case ScanState.Backtick:
                            sb.Append(c);
                            if (c == '`')
                            {
                                // A doubled backtick stays inside the identifier.
                                if (d == '`')
                                { sb.Append(d); i++; }
                                else
                                {
                                    state = ScanState.Normal;
                                }
                            }
                            break;

                        default:
                            // The delimiter is matched ordinally and may be several characters;
                            // for "END$$" with delim "$$" the statement is yielded and i skips the
                            // second '$'. An empty statement such as the gap in ";;" is not
                            // yielded and consumes no Index.
                            if (!execCommentSkipped && MatchLiteral(line, i, delim))
                            {
                                var stmtText = sb.ToString().Trim();
                                if (hasToken && stmtText.Length > 0)
                                    yield return new Statement
                                    {
                                        Text       = stmtText,
                                        LineNumber = stmtLine,
                                        Index      = ++idx,
                                    };

                                sb.Clear();
                                hasToken = false;
                                i += delim.Length - 1;
                                // Text after a delimiter on the same line is attributed to that
                                // line.
                                stmtLine = physLine;
                            }
                            else if (execCommentSkipped && c == '*' && d == '/')
                            {
                                sb.Append("*/");
                                execCommentSkipped = false;
                                i++;
                            }
                            else if (c == '-' && d == '-'
                                && (i + 2 >= n || char.IsWhiteSpace(line[i + 2])))
                            {
                                lineComment = true;
                                i = n;
                            }
                            else if (c == '#')
                            {
                                lineComment = true;
                                i = n;
                            }
                            else if (c == '/' && d == '*')
                            {
                                char commentMark = i + 2 < n ? line[i + 2] : '\0';
                                if (commentMark == '!' || commentMark == '+')
                                {
                                    execCommentSkipped = true;
                                    sb.Append("/*");
                                    hasToken = true;
                                    i++;
                                }
                                else
                                {
                                    state = ScanState.BlockComment;
                                    i++;
                                }
                            }
                            else if (c == '\'' || c == '"')
                            {
                                state = c == '\'' ? ScanState.SingleQuote : ScanState.DoubleQuote;
                                // Remembered so that only the same quote character closes the
                                // string, letting a " appear inside '...'.
                                quote = c;
                                sb.Append(c);
                                hasToken = true;
                            }
                            else if (c == '`')
                            {
                                state = ScanState.Backtick;
                                sb.Append(c);
                                hasToken = true;
                            }
                            else
                            {
                                sb.Append(c);
                                if (!char.IsWhiteSpace(c))
                                    hasToken = true;
                            }
                            break;
                    }
                }

                if (state != ScanState.BlockComment && (hasToken || sb.Length > 0 || lineComment))
                {

                    // Inside a quote or backtick the line's own terminator is kept, so the literal
                    // is unchanged; otherwise a break is added only once the statement has
                    // content, using "\n" if the last line had none. Nothing is added inside a
                    // block comment.
                    if (state == ScanState.SingleQuote || state == ScanState.DoubleQuote || state == ScanState.Backtick)
                        sb.Append(lineDelim);
                    else if (hasToken)
                        sb.Append(lineDelim.Length > 0 ? lineDelim : "\n");
                }
            }

            // At end of input, an open string, identifier or comment raises InvalidDataException
            // citing the statement's start line; statements already yielded stay with the caller.
            if (state != ScanState.Normal || execCommentSkipped)
                throw new InvalidDataException(
                    (state == ScanState.BlockComment || execCommentSkipped ? "توضیح" : "متن")
                    + $" جداشده در خط {stmtLine.ToString(CultureInfo.InvariantCulture)} بدون بستن.");

            // A final statement with no trailing delimiter is still yielded.
            var tail = sb.ToString().Trim();
            if (hasToken && tail.Length > 0)
                yield return new Statement
                {
                    Text       = tail,
                    LineNumber = stmtLine,
                    Index      = ++idx,
                };
        }

        /// <summary>
        /// Reads character by character and splits on "\n", "\r\n" or a lone "\r", reporting which
        /// one ended the line; returns false only when nothing at all was read, so input ending in
        /// a newline produces no extra empty line.
        /// </summary>
        private static bool TryReadLine(TextReader reader, StringBuilder buffer, out string line, out string lineDelim)
        {
            buffer.Clear();
            lineDelim = string.Empty;
            int ch;
            bool any = false;
            while ((ch = reader.Read()) >= 0)
            {
                any = true;
                if (ch == '\n')
                {
                    lineDelim = "\n";
                    break;
                }
                if (ch == '\r')
                {
                    if (reader.Peek() == '\n')
                    {
                        reader.Read();
                        lineDelim = "\r\n";
                        break;
                    }
                    lineDelim = "\r";
                    break;
                }
                buffer.Append((char)ch);
            }
            line = buffer.ToString();
            return any;
        }

        private static bool IsDelimiterLine(string line)
        {
            int i = 0;
            while (i < line.Length && char.IsWhiteSpace(line[i]))
                i++;
            // At least one character must follow the keyword, and it must be whitespace:
            // "DELIMITER" alone or "DELIMITERX" gives false.
            if (line.Length - i <= DelimiterKeyword.Length)
                return false;
            if (string.Compare(line, i, DelimiterKeyword, 0, DelimiterKeyword.Length, StringComparison.OrdinalIgnoreCase) != 0)
                return false;
            return char.IsWhiteSpace(line[i + DelimiterKeyword.Length]);
        }

        /// <summary>جداکنندهٔ تازه: نخستین واژه پس از DELIMITER.</summary>
        private static string ExtractDelimiter(string commentLine)
        {
            // IsDelimiterLine has already placed the keyword at the start after whitespace; the
            // first run of non-whitespace after it is returned, e.g. "DELIMITER // x" gives "//".
            var start = commentLine.IndexOf(DelimiterKeyword, StringComparison.OrdinalIgnoreCase) + DelimiterKeyword.Length;
            var rest = commentLine.Substring(start).Trim();
            int end = 0;
            while (end < rest.Length && !char.IsWhiteSpace(rest[end]))
                end++;
            return rest.Substring(0, end);
        }

        private static bool MatchLiteral(string line, int pos, string literal)
        {
            // The bounds check keeps the compare from reading past the line's end.
            if (pos + literal.Length > line.Length)
                return false;
            return string.CompareOrdinal(line, pos, literal, 0, literal.Length) == 0;
        }

        /// <summary>
        /// تشخیص نوع و نام شیء در سر مفرده‌های CREATE و DROP.
        /// </summary>
        public static bool TryClassify(string statement, out string kind, out string name, out bool isCreate)
        {
            kind     = null;
            name     = null;
            isCreate = false;

            if (string.IsNullOrWhiteSpace(statement))
                return false;

            var head = statement.Length > 1200 ? statement.Substring(0, 1200) : statement;
            head = ExecCommentOpenRx.Replace(head, " ").Replace("*/", " ");

            // CREATE is tried before DROP, and isCreate is set only for CREATE.
            var m = CreateRx.Match(head);
            if (m.Success)
                isCreate = true;
            else
            {
                m = DropRx.Match(head);
                if (!m.Success)
                    return false;
            }

            var k = m.Groups[1].Value.ToUpperInvariant();
            kind = k == "PROCEDURE" || k == "FUNCTION" ? KindRoutine : k;

            // Uses group 3 when it matched with text, otherwise group 2; the result is true only
            // when a non-empty name remains after unquoting.
            var raw = m.Groups[3].Success && m.Groups[3].Value.Length > 0
                      ? m.Groups[3].Value
                      : m.Groups[2].Value;
            name = UnquoteMysqlIdentifier(raw);
            return name.Length > 0;
        }

        private static string UnquoteMysqlIdentifier(string t)
        {
            var s = (t ?? string.Empty).Trim();
            // Strips the outer backticks and undoubles inner ones, e.g. "`a``b`" becomes "a`b"; a
            // bare name is only trimmed.
            if (s.Length >= 2 && s[0] == '`' && s[s.Length - 1] == '`')
                s = s.Substring(1, s.Length - 2).Replace("``", "`");
            return s;
        }

        private enum ScanState { Normal, SingleQuote, DoubleQuote, Backtick, BlockComment }
    }
}
