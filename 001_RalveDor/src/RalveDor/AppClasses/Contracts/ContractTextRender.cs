/*
 * Holds what a contract text render produced: the body, its format (RTF by default), a count of
 * numbered sections, and lists of unknown tokens and empty fields gathered along the way. Failure
 * state can be set only inside the assembly. Each Describe method turns one of those lists into a
 * Persian message for the user, or returns null when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace RalveDor.AppClasses.Contracts
{
    public sealed class ContractTextRender
    {
        /// <summary>
        /// Starts empty rather than null, so readers can use Body without a null check.
        /// </summary>
        public string Body { get; set; } = string.Empty;
        public string Format { get; set; } = ContractTextFormats.Rtf;
        public int NumberedSections { get; set; }

        /// <summary>
        /// Get-only list: callers add to it in place and cannot replace it, so HasUnknown and
        /// DescribeUnknown always see the same instance.
        /// </summary>
        public List<string> UnknownTokens { get; } = new List<string>();
        public List<string> EmptyFields { get; } = new List<string>();

        public bool HasUnknown => UnknownTokens.Count > 0;
        public bool Failed { get; internal set; }
        public string FailureMessage { get; internal set; }

        public string DescribeUnknown()
        {
            // Returns null, not an empty string, when there is nothing to report, so callers can
            // test for null to skip the message.
            if (UnknownTokens.Count == 0)
                return null;

            return "توکن ناشناخته: " +
                   (UnknownTokens.Count == 1 ? "" : "‌") +
                   "عبارت زیر در متن تعبیه شده ولی در مأخذ داده تعریف نشده است: " +
                   string.Join("، ", UnknownTokens) +
                   Environment.NewLine +
                   "ابتدا نام‌های دسترس را در کاتالوگ توکن‌ها بررسی کنید (احتمال نادرست بودن املا یا حروف بزرگ و کوچک).";
        }

        public string DescribeEmpty()
        {
            if (EmptyFields.Count == 0)
                return null;

            // Same joining as DescribeUnknown, but the list is framed by a fixed sentence before
            // it and a fixed parenthetical after it.
            return "پیشوند زیر به عنوان فیلد خالی قابل تعیین نیست و فقط مقدار آن درج می‌شود: " +
                   string.Join("، ", EmptyFields) +
                   " (فیلدهای خالی را از ایران 4870 باز تولید کنید).";
        }
    }
}
