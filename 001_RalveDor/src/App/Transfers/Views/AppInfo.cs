/*
 * Builds the about and support texts by joining localized lines with the platform newline, and
 * exposes the product name, company name and support phone as constants. Each string.Empty entry
 * in a list becomes a blank line, which splits the text into paragraphs.
 */
using System;
using Localization2;

namespace App.Transfers.Views
{
    internal static class AppInfo
    {
        public const string ProductName = "برنامج نموذج للحسابات والمستودعات";
        public const string CompanyName = "نموذج للبرمجيات";
        public const string SupportPhone = "07000000000";

        public static string GetAboutText()
        {
            return string.Join(Environment.NewLine, new[]
            {
                UiStrings.AboutLine1(),
                string.Empty,
                UiStrings.AboutLine2(),
                UiStrings.AboutLine3(),
                string.Empty,
                UiStrings.AboutLine4()
            });
        }

        public static string GetSupportText()
        {
            return string.Join(Environment.NewLine, new[]
            {
                UiStrings.SupportLine1(),
                string.Empty,
                UiStrings.SupportLine2(),
                UiStrings.SupportLine3(),
                UiStrings.SupportLine4(),
                string.Empty,
                UiStrings.SupportLine5(),
                UiStrings.SupportLine6(),
                UiStrings.SupportLine7(),
                UiStrings.SupportLine8(),
                UiStrings.SupportLine9(),
                string.Empty,
                UiStrings.SupportLine10()
            });
        }
    }
}
