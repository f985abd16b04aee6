global using MelroliaImportTemplateInfo = RalveDor.AppClasses.SystemTools.DaqiqImportTemplateInfo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Localization2;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// مصدر إصدار البرنامج الذي تُشتق منه أسماء نماذج الاستيراد ورؤوسها.
    /// الإصدار بصيغة Major.Minor.Build من إصدار التجميعة.
    /// </summary>
    public static class DaqiqImportTemplateInfo
    {
        private static string _version;

        /// <summary>الإصدار بصيغة Major.Minor.Build بلا Revision.</summary>
        public static string AppVersion
        {
            get
            {
                if (_version != null) { return _version; }

                try
                {
                    Version v = Assembly.GetExecutingAssembly().GetName().Version;
                    _version = v == null
                        ? string.Empty
                        : v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Build.ToString();
                }
                catch
                {
                    _version = string.Empty;
                }

                return _version;
            }
        }

        /// <summary>
        /// اسم ملف النموذج: النوع، ثم مفتاح الملف إن وُجد، ثم الإصدار.
        /// </summary>
        public static string BuildFileName(string kind, string profileKey)
        {
            string name = "Import_" + SanitizeKey(kind) + "_Template";

            string key = SanitizeKey(profileKey);
            if (key.Length > 0) { name = name + "_" + key; }

            if (AppVersion.Length > 0) { name = name + "_v" + AppVersion; }

            return name + ".xlsx";
        }

        /// <summary>
        /// اسم ملف مقروء من العنوان، ثم الملف إن وُجد، ثم الإصدار.
        /// </summary>
        public static string BuildArabicFileName(string title, string profileTitle)
        {
            // العنوان لا يُثق به وحده: نعقّمه قبل أن يصير اسم ملف.
            string name = SanitizeArabicName(title);
            if (name.Length == 0) { name = "نموذج النظام"; }

            string profile = SanitizeArabicName(profileTitle);
            if (profile.Length > 0) { name = name + " - " + profile; }

            string version = SanitizeArabicName(AppVersion);
            if (version.Length > 0) { name = name + " - " + version; }

            return name + ".xlsx";
        }

        /// <summary>
        /// يحذف من النص ما لا يصلح في اسم ملف، والنقاط في آخره.
        /// </summary>
        private static string SanitizeArabicName(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { return string.Empty; }

            char[] invalid = Path.GetInvalidFileNameChars();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string src = text.Trim();
            for (int i = 0; i < src.Length; i++)
            {
                char ch = src[i];
                if (Array.IndexOf(invalid, ch) < 0) { sb.Append(ch); }
            }
            return sb.ToString().Trim().TrimEnd('.');
        }

        /// <summary>
        /// سطور رأس النموذج: العنوان، ثم الملف إن وُجد، ثم الإصدار وتاريخ التصدير،
        /// ثم سطر الملاحظات وسطر فارغ.
        /// </summary>
        public static List<string> HeaderLines(string title, string profileTitle)
        {
            List<string> lines = new List<string>
    {
        title
    };

            if (!string.IsNullOrWhiteSpace(profileTitle))
            {
                lines.Add("الملف: " + profileTitle.Trim());
            }

            string releaseLine = "الإصدار: " + (AppVersion.Length > 0 ? AppVersion : "—") +
                                 " — تاريخ التصدير: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"); lines.Add(releaseLine);

            lines.Add("ملاحظات التعبئة");
            lines.Add(UiStrings.EmptyValueText());

            return lines;
        }

        /// <summary>مفتاح آمن للاستعمال داخل اسم ملف: حروف وأرقام وشرطات.</summary>
        private static string SanitizeKey(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) { return string.Empty; }

            StringBuilder sb = new StringBuilder();
            string text = raw.Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-') { sb.Append(ch); }
            }
            return sb.ToString();
        }
    }
}
