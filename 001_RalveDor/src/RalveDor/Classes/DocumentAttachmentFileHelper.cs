/*
 * Holds the shared file rules of the attachment feature: which extensions may be attached or
 * opened, the MIME type each maps to, and which count as images. It also provides helpers for user
 * messages, unique file names, folder creation and image loading. The extension whitelist is kept
 * twice, once as an ordered array for display text and dialog filters and once as a
 * case-insensitive set for lookups. The blocked-file messages combine the offending path's
 * extension with the allowed list, and all tables are read-only static fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace RalveDor.Classes
{
    /// <summary>
    /// مساعدة ملفات مشتركة للمرفقات.
    /// </summary>
    public static class DocumentAttachmentFileHelper
    {
        /// <summary>
        /// Lookups ignore case, so an upper-case extension finds the same MIME type as its
        /// lower-case form.
        /// </summary>
        private static readonly Dictionary<string, string> _mime =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [Localization2.UiStrings.BMH()] = Localization2.UiStrings.CQb(),
                [Localization2.UiStrings.Cpx()] = Localization2.UiStrings.CQC(),
                [Localization2.UiStrings.CpY()] = Localization2.UiStrings.CQC(),
                [Localization2.UiStrings.Cpy()] = Localization2.UiStrings.CQc(),
                [Localization2.UiStrings.CpZ()] = Localization2.UiStrings.CQD(),
                [Localization2.UiStrings.Cpz()] = Localization2.UiStrings.CQd(),
                [Localization2.UiStrings.CQA()] = Localization2.UiStrings.CQE(),
                [Localization2.UiStrings.CQa()] = Localization2.UiStrings.CQE(),

                [Localization2.UiStrings.CQe()] = Localization2.UiStrings.CQF(),
                [Localization2.UiStrings.CQf()] = Localization2.UiStrings.CQG(),
                [Localization2.UiStrings.CQg()] = Localization2.UiStrings.CQH(),
                [Localization2.UiStrings.BMh()] = Localization2.UiStrings.CQh(),
                [Localization2.UiStrings.CQI()] = Localization2.UiStrings.CQi(),

                [Localization2.UiStrings.CQJ()] = Localization2.UiStrings.CQj(),
            };

        /// <summary>
        /// This order is the order the user sees in AllowedExtensionsText and in the open-file
        /// filter, and because the lookup set below is built from this array, an entry added here
        /// is allowed everywhere.
        /// </summary>
        private static readonly string[] _allowedExtensions =
        {
            Localization2.UiStrings.BMH(), Localization2.UiStrings.Cpy(), Localization2.UiStrings.Cpx(), Localization2.UiStrings.CpY(), Localization2.UiStrings.Cpz(), Localization2.UiStrings.CpZ(), Localization2.UiStrings.CQA(), Localization2.UiStrings.CQa(),
            Localization2.UiStrings.CQK(), Localization2.UiStrings.CQI(), Localization2.UiStrings.BMi(), Localization2.UiStrings.CQe(), Localization2.UiStrings.CQf(), Localization2.UiStrings.CQg(), Localization2.UiStrings.BMh(), Localization2.UiStrings.CQk(),
            Localization2.UiStrings.CQL(), Localization2.UiStrings.CQl(), Localization2.UiStrings.CQJ(), Localization2.UiStrings.CQM(), Localization2.UiStrings.CQm(), Localization2.UiStrings.CQN(), Localization2.UiStrings.CQn()
        };

        private static readonly HashSet<string> _allowedExtensionSet =
            new HashSet<string>(_allowedExtensions, StringComparer.OrdinalIgnoreCase);

        public static string GetMimeType(string ext)
        {
            // Blank and unmapped extensions both fall back to the same default UiStrings value.
            if (string.IsNullOrWhiteSpace(ext)) return Localization2.UiStrings.Cps();
            return _mime.TryGetValue(ext, out var m) ? m : Localization2.UiStrings.Cps();
        }

        public static bool IsAllowedExtension(string pathOrExtension)
        {
            if (string.IsNullOrWhiteSpace(pathOrExtension)) return false;
            string raw = pathOrExtension.Trim();

            string ext;
            try
            {
                // Input counts as a bare extension only when it starts with the UiStrings.El()
                // prefix, contains no path separator and has no further dot after its first
                // character; anything else is treated as a path and reduced with
                // Path.GetExtension.
                ext = raw.StartsWith(Localization2.UiStrings.El(), StringComparison.Ordinal)
                      && raw.IndexOfAny(new[] { '\\', '/' }) < 0
                      && raw.IndexOf('.', 1) < 0
                    ? raw
                    : Path.GetExtension(raw);
            }
            catch (ArgumentException)
            {
                // Path.GetExtension throws ArgumentException for path characters it rejects, so
                // such input is reported as not allowed.
                return false;
            }

            // A file without an extension yields an empty string and is rejected.
            return !string.IsNullOrEmpty(ext) && _allowedExtensionSet.Contains(ext);
        }

        public static string AllowedExtensionsText()
        {
            // The leading dot is stripped from each entry before the entries are joined.
            return string.Join(Localization2.UiStrings.Lh(), _allowedExtensions.Select(f => f.TrimStart('.')));
        }

        public static string OpenFileDialogFilter()
        {
            var exts = string.Join(Localization2.UiStrings.axF(), _allowedExtensions.Select(f => Localization2.UiStrings.bNX() + f));
            return Localization2.UiStrings.CpT() + exts;
        }

        private static string GetExtensionTextForMessage(string path)
        {
            string ext = string.Empty;
            try { ext = Path.GetExtension((path ?? string.Empty).Trim()); }
            catch (ArgumentException) { }

            // A path without an extension gets a fixed placeholder text instead of leaving an
            // empty gap in the message.
            return string.IsNullOrWhiteSpace(ext)
                ? Localization2.UiStrings.CpU()
                : Localization2.UiStrings.Cpt() + ext.Trim() + Localization2.UiStrings.Mr();
        }

        public static string BuildAttachBlockedMessage(string path)
        {
            return Localization2.UiStrings.Cpu()
                   + GetExtensionTextForMessage(path)
                   + Localization2.UiStrings.CpV()
                   + AllowedExtensionsText()
                   + Localization2.UiStrings.El() + Environment.NewLine
                   + Localization2.UiStrings.Cpv();
        }

        public static string BuildOpenBlockedMessage(string path)
        {
            return Localization2.UiStrings.CpW()
                   + GetExtensionTextForMessage(path)
                   + Localization2.UiStrings.Cpw()
                   + Environment.NewLine
                   + Localization2.UiStrings.CpX();
        }

        public static bool IsImageExtension(string ext)
        {
            // Null input is replaced by UiStrings.EmptyValueText() before lowercasing, so it
            // cannot cause a NullReferenceException, and the comparisons are plain equality on the
            // lowercased value.
            string e = (ext ?? Localization2.UiStrings.EmptyValueText()).ToLowerInvariant();
            return e == Localization2.UiStrings.Cpx() || e == Localization2.UiStrings.CpY() ||
                   e == Localization2.UiStrings.Cpy() || e == Localization2.UiStrings.CpZ() ||
                   e == Localization2.UiStrings.Cpz() || e == Localization2.UiStrings.CQA() || e == Localization2.UiStrings.CQa();
        }

        /// <summary>
        /// يعيد مساراً غير مستخدم بإضافة رقم إلى الاسم إذا كان الملف موجوداً مسبقاً.
        /// </summary>
        public static string GetUniqueFilePath(string path)
        {
            // A path that is not in use is returned unchanged.
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            // Numbering starts at 1 and grows until a free name is found, so if report.pdf and the
            // name built for 1 both exist, the name built for 2 is returned.
            int n = 1;
            string candidate;
            do
            {
                candidate = Path.Combine(dir, string.Format(Localization2.UiStrings.CQB(), name, n, ext));
                n++;
            } while (File.Exists(candidate));
            return candidate;
        }

        /// <summary>
        /// ينشئ المجلد إذا لم يكن موجوداً.
        /// </summary>
        public static void EnsureDirectory(string dir)
        {
            // Blank input is ignored, because Directory.CreateDirectory would throw on it.
            if (string.IsNullOrWhiteSpace(dir)) return;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// يحمل صورة من مسار دون قفل الملف.
        /// </summary>
        public static Image LoadImageWithoutLock(string path)
        {
            // GDI+ needs the source stream for the whole life of an Image, so the image is copied
            // into a new Bitmap that stays valid after the stream closes; FileShare.ReadWrite lets
            // other processes keep the file open for writing meanwhile.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var img = Image.FromStream(fs))
                return new Bitmap(img);
        }
    }
}
