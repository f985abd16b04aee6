/*
 * Evaluates a short arithmetic expression typed by a user and returns a decimal. TryEvaluate first
 * normalizes the text: it strips a pattern, maps multiply, divide and dash symbols and
 * Arabic-Indic digits to ASCII, and collapses whitespace. It then checks the text against an
 * allowed-character pattern and hands it to a recursive-descent parser for +, -, *, /, unary signs
 * and parentheses. Parse and arithmetic errors come back as a false result with a localized
 * message instead of an exception. Each parser instance keeps its own cursor into the text.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using RalveDor.Models;
using Localization2;

namespace App.Transfers.Views
{
    internal static class ExpressionEvaluator
    {
        /// <summary>
        /// All three outputs are reset first, so any failure leaves value 0 and
        /// normalizedExpression null. On success, normalizedExpression is the text that was
        /// actually parsed.
        /// </summary>
        public static bool TryEvaluate(string input, out decimal value, out string normalizedExpression, out string errorMessage)
        {
            value = 0m;
            normalizedExpression = null;
            errorMessage = null;
            string expression = Normalize(input);
            if (string.IsNullOrWhiteSpace(expression))
            {
                errorMessage = UiStrings.ExpressionEmptyMessage();
                return false;
            }
            // Text the allowed pattern rejects never reaches the parser, so it gets the generic
            // invalid message rather than a token-specific one.
            if (!Regex.IsMatch(expression, UiStrings.ExpressionAllowedPattern()))
            {
                errorMessage = UiStrings.ExpressionInvalidMessage();
                return false;
            }
            try
            {
                ExpressionParser parser = new ExpressionParser(expression);
                value = parser.Evaluate();
                normalizedExpression = expression;
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException || ex is ArithmeticException)
            {
                errorMessage = MelroliaErrorHandling.ToUserFriendlyMessage(ex, UiStrings.ExpressionInvalidMessage(), MelroliaErrorCategory.Validation);
                return false;
            }
        }

        private static string Normalize(string input)
        {
            // Stripping runs before the symbol mapping, so the strip pattern sees the letters x
            // and X before they become '*'. The mapping turns ×, x and X into '*', ÷ into '/',
            // minus and en/em dashes into '-', and the Arabic decimal and thousands separators
            // into '.' and ','.
            string text = Regex.Replace((input ?? string.Empty).Trim(), UiStrings.ExpressionStripPattern(), string.Empty, RegexOptions.IgnoreCase)
                .Replace('\u00D7', '*')
                .Replace('x', '*')
                .Replace('X', '*')
                .Replace('\u00F7', '/')
                .Replace('\u2212', '-')
                .Replace('\u2013', '-')
                .Replace('\u2014', '-')
                .Replace('\u066B', '.')
                .Replace('\u066C', ',');
            text = ConvertArabicDigits(text).Replace(UiStrings.RemovableText(), string.Empty);
            // Runs of whitespace collapse to a single FieldSeparator, and the result is trimmed at
            // both ends.
            return Regex.Replace(text, UiStrings.WhitespaceRunPattern(), UiStrings.FieldSeparator()).Trim();
        }

        /// <summary>
        /// Each digit in U+0660–U+0669 is shifted by its offset from U+0660, so U+0663 becomes '0'
        /// + 3 = '3'. All other characters are copied unchanged.
        /// </summary>
        private static string ConvertArabicDigits(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] >= '\u0660' && chars[i] <= '\u0669')
                {
                    chars[i] = (char)('0' + (chars[i] - '\u0660'));
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Grammar: additive = multiplicative (('+'|'-') multiplicative)*, multiplicative = unary
        /// (('*'|'/') unary)*, unary = ('+'|'-') unary | '(' additive ')' | number. So "2+3*4"
        /// gives 14 and "8-3-2" gives 3, because same-level operators apply left to right.
        /// </summary>
        private sealed class ExpressionParser
        {
            private readonly string _text;
            private int _index;

            public ExpressionParser(string text)
            {
                _text = text ?? string.Empty;
                _index = 0;
            }

            /// <summary>
            /// Leftover text is an error. In "2 3", the parser reads 2, then finds "3" remaining
            /// and throws with that remainder appended to the message.
            /// </summary>
            public decimal Evaluate()
            {
                decimal result = ParseAdditive();
                SkipWhitespace();
                if (_index < _text.Length)
                {
                    throw new InvalidOperationException(UiStrings.UnexpectedTokenMessage() + _text.Substring(_index));
                }
                return result;
            }

            private decimal ParseAdditive()
            {
                decimal result = ParseMultiplicative();
                while (true)
                {
                    SkipWhitespace();
                    if (Match('+'))
                    {
                        result += ParseMultiplicative();
                    }
                    else if (Match('-'))
                    {
                        result -= ParseMultiplicative();
                    }
                    else
                    {
                        break;
                    }
                }
                return result;
            }

            private decimal ParseMultiplicative()
            {
                decimal result = ParseUnary();
                while (true)
                {
                    SkipWhitespace();
                    if (Match('*'))
                    {
                        result *= ParseUnary();
                    }
                    else if (Match('/'))
                    {
                        // Zero is checked explicitly so the user sees the localized division
                        // message. "5/(2-2)" throws here.
                        decimal divisor = ParseUnary();
                        if (divisor == 0m)
                        {
                            throw new DivideByZeroException(UiStrings.DivisionByZeroMessage());
                        }
                        result /= divisor;
                    }
                    else
                    {
                        break;
                    }
                }
                return result;
            }

            /// <summary>
            /// Signs recurse, so "--5" gives 5 and "-(2+3)" gives -5. A sign binds tighter than
            /// '*', so "-2*3" is read as (-2)*3.
            /// </summary>
            private decimal ParseUnary()
            {
                SkipWhitespace();
                if (Match('+'))
                {
                    return ParseUnary();
                }
                if (Match('-'))
                {
                    return -ParseUnary();
                }
                if (Match('('))
                {
                    decimal inner = ParseAdditive();
                    SkipWhitespace();
                    if (!Match(')'))
                    {
                        throw new InvalidOperationException(UiStrings.MissingClosingParenthesisMessage());
                    }
                    return inner;
                }
                return ParseNumber();
            }

            /// <summary>
            /// Reads digits and at most one '.'. ".5" parses as 0.5. In "1.5.2" the number stops at
            /// "1.5", and Evaluate then rejects the leftover ".2".
            /// </summary>
            private decimal ParseNumber()
            {
                SkipWhitespace();
                int start = _index;
                bool seenDot = false;
                while (_index < _text.Length)
                {
                    char c = _text[_index];
                    if (char.IsDigit(c))
                    {
                        _index++;
                    }
                    else if (c == '.' && !seenDot)
                    {
                        seenDot = true;
                        _index++;
                    }
                    else
                    {
                        break;
                    }
                }
                if (start == _index)
                {
                    throw new InvalidOperationException(UiStrings.NumberExpectedMessage());
                }
                string token = _text.Substring(start, _index - start);
                // A token such as "." alone, or a digit run too large for decimal, fails TryParse
                // and is reported as an invalid number with the token appended.
                if (!decimal.TryParse(token, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal number))
                {
                    throw new InvalidOperationException(UiStrings.InvalidNumberMessage() + token);
                }
                return number;
            }

            private void SkipWhitespace()
            {
                while (_index < _text.Length && char.IsWhiteSpace(_text[_index]))
                {
                    _index++;
                }
            }

            /// <summary>
            /// The cursor moves only when the expected character is found, so a failed Match lets
            /// the caller try another operator at the same position.
            /// </summary>
            private bool Match(char expected)
            {
                SkipWhitespace();
                if (_index < _text.Length && _text[_index] == expected)
                {
                    _index++;
                    return true;
                }
                return false;
            }
        }
    }
}
