using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// حزمة النسخة الاحتياطية: أرشيف zip يحوي ملف قاعدة البيانات (<see cref="DatabaseEntryName"/>)
    /// والمرفقات أسفل مجلد <c>files/</c>، مع manifest يسجّل لكل مرفق مساره الأصلي وحجمه،
    /// ويُسمّى بامتداد <see cref="BundleExtension"/>.
    /// </summary>
    public static class DaqiqBackupBundle
    {
        public const string BundleExtension = ".dqz";
        public const string DatabaseEntryName = "database.sql";
        public const string ManifestEntryName = "manifest.tsv";
        private const string FilesPrefix = "files/";

        /// <summary>
        /// يبني الحزمة من ملف .sql مُنتَج ومن قائمة ملفاتٍ على القرص.
        /// </summary>
        public static long Create(string sqlFilePath, IList<BundleFile> files, string outBundlePath)
        {
            if (string.IsNullOrWhiteSpace(sqlFilePath) || !File.Exists(sqlFilePath))
                throw new FileNotFoundException("ملف قاعدة البيانات غير موجود", sqlFilePath);

            long totalFileBytes = 0;
            StringBuilder manifest = new StringBuilder();
            List<string> missing = new List<string> { };

            using (FileStream fs = new FileStream(outBundlePath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create, false, new UTF8Encoding(false)))
            {
                AddFile(zip, DatabaseEntryName, sqlFilePath);

                int index = 0;
                if (files != null)
                {
                    foreach (BundleFile f in files)
                    {
                        if (f == null || string.IsNullOrWhiteSpace(f.OriginalPath)) { continue; }

                        string original = f.OriginalPath;

                        if (!FileExistsSafe(original)) { continue; }

                        index++;
                        string entryName = FilesPrefix + index.ToString(CultureInfo.InvariantCulture) + GetSafeExtension(original);

                        long size;
                        try
                        {
                            size = new FileInfo(original).Length;
                            AddFile(zip, entryName, original);
                        }
                        catch (Exception ex)
                        {
                            // ملف واحد متعذّر لا يُسقط النسخة احتياطياً كاملاً.
                            missing.Add(original + " — " + ex.Message);
                            continue;
                        }

                        totalFileBytes += size;
                        // سطر manifest: اسم الإدخال ثم المسار المصدر ثم الحجم — مسارات ويندوز
                        // قد تحوي علامات ترقيم، فيُفصل الحقول بالتاب لا بالنقطتين.
                        manifest.Append(entryName).Append('\t').Append(original).Append('\t')
                                .Append(size.ToString(CultureInfo.InvariantCulture)).Append('\n');
                    }
                }

                AddText(zip, ManifestEntryName, manifest.ToString());
            }

            if (missing.Count > 0)
            {
                RalveDor.Models.DaqiqErrorHandling.LogError(
                    "النسخة الاحتياطية: تعذّر إدخال " + missing.Count.ToString(CultureInfo.InvariantCulture) +
                    " ملف/ملفات في الحزمة:" + Environment.NewLine + string.Join(Environment.NewLine, missing.ToArray()),
                    RalveDor.Models.DaqiqErrorCategory.General,
                    "DaqiqBackupBundle.Create",
                    null,
                    "BackupBundle.Partial",
                    "حُفظت النسخة الاحتياطية بدون " + missing.Count.ToString(CultureInfo.InvariantCulture) + " مرفق متعذّر.");
            }

            return totalFileBytes;
        }

        /// <summary>
        /// هل يبدو هذا الملف أرشيف zip؟
        /// الفحص بالتوقيع الثنائي وحده — لا يفتح الأرشيف.
        /// </summary>
        public static bool LooksLikeBundle(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] sig = new byte[4];
                    if (fs.Read(sig, 0, 4) < 4) return false;
                    // توقيع zip: PK\x03\x04
                    return sig[0] == 0x50 && sig[1] == 0x4B && sig[2] == 0x03 && sig[3] == 0x04;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// هل هذا الملف حزمة نسخة احتياطية حقاً؟ <c>‎.dqz</c> امتداد قابل للتغيير قبل
        /// الاختيار، فالواجهة تستعمله للترشيح لا للإثبات. الإثبات يحتاج إلى أرشيف zip
        /// صحيح يحوي مدخل قاعدة البيانات — وإلا يُرفض قبل أن يبدأ أي حذفٍ أو استعادة،
        /// لأن اكتشاف ذلك بعد البدء يترك قاعدةً ممحوةً لا تُفتح.
        /// </summary>
        public static bool IsBundle(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] sig = new byte[4];
                    if (fs.Read(sig, 0, 4) < 4) return false;
                    if (sig[0] != 0x50 || sig[1] != 0x4B || sig[2] != 0x03 || sig[3] != 0x04)
                        return false;
                }

                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    return zip.GetEntry(DatabaseEntryName) != null;
                }
            }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// يستخرج database.sql من الحزمة إلى ملف مؤقت.
        /// </summary>
        public static void ExtractSql(string bundlePath, string outSqlPath)
        {
            using (ZipArchive zip = ZipFile.OpenRead(bundlePath))
            {
                ZipArchiveEntry entry = zip.GetEntry(DatabaseEntryName);
                if (entry == null)
                    throw new InvalidOperationException("الحزمة لا تحوي ملف قاعدة البيانات");
                entry.ExtractToFile(outSqlPath, true);
            }
        }

        /// <summary>
        /// يعيد ملفات المرفقات إلى أماكنها الأصلية التي سجّلها manifest.
        /// يرفض مساراً نسبياً أو يحوي ترقيم الأرشيف (zip slip)، ويتخطّى ملفاً موجوداً
        /// أصلاً بدلاً من الكتابة فوقه — فالمسار الأصلي قد يشير إلى ملف لم تمسّه
        /// عملية الاستعادة، والكتابة عليه تفسد ما لا علاقة له بالحزمة.
        /// </summary>
        public static RestoreOutcome RestoreFiles(string bundlePath)
        {
            RestoreOutcome outcome = new RestoreOutcome { };
            List<string> errors = new List<string> { };

            using (ZipArchive zip = ZipFile.OpenRead(bundlePath))
            {
                ZipArchiveEntry manifestEntry = zip.GetEntry(ManifestEntryName);
                if (manifestEntry == null)
                    return outcome;   // حزمة بلا مرفقات — لا شيء يُرجع

                string manifestText;
                using (StreamReader sr = new StreamReader(manifestEntry.Open(), new UTF8Encoding(false)))
                    manifestText = sr.ReadToEnd();

                string[] lines = manifestText.Split(new char[] { '\n' });
                foreach (string raw in lines)
                {
                    if (string.IsNullOrWhiteSpace(raw)) { continue; }
                    string line = raw.TrimEnd(new char[] { '\r' });
                    string[] parts = line.Split(new char[] { '\t' });
                    if (parts.Length < 2) { continue; }

                    string entryName = parts[0];
                    string originalPath = parts[1];
                    outcome.HadAttachments = true;

                    if (!IsSafeRestorePath(originalPath))
                    {
                        outcome.Failed += 1;
                        errors.Add(originalPath + " — مسار غير آمن");
                        continue;
                    }

                    try
                    {
                        if (File.Exists(originalPath))
                        {
                            // موجود أصلاً — لا يُلمس.
                            outcome.Kept += 1;
                            continue;
                        }

                        ZipArchiveEntry src = zip.GetEntry(entryName);
                        if (src == null)
                        {
                            outcome.Failed += 1;
                            errors.Add(originalPath + " — ملف غائب من الحزمة");
                            continue;
                        }

                        string dir = Path.GetDirectoryName(originalPath);
                        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        src.ExtractToFile(originalPath, false);
                        outcome.Restored += 1;
                    }
                    catch (Exception ex)
                    {
                        outcome.Failed += 1;
                        errors.Add(originalPath + " — " + ex.Message);
                    }
                }
            }

            if (errors.Count > 0)
            {
                RalveDor.Models.DaqiqErrorHandling.LogError(
                    "مرفقات النسخة الاحتياطية: تعذّرت استعادة " + errors.Count.ToString(CultureInfo.InvariantCulture) +
                    " ملف/ملفات:" + Environment.NewLine + string.Join(Environment.NewLine, errors.ToArray()),
                    RalveDor.Models.DaqiqErrorCategory.General,
                    "DaqiqBackupBundle.RestoreFiles",
                    null,
                    "BackupBundle.Partial",
                    "تعذّرت استعادة " + errors.Count.ToString(CultureInfo.InvariantCulture) + " مرفق.");
            }

            return outcome;
        }

        /// <summary>
        /// عدد المرفقات في الحزمة ومجموع أحجامها. يُعاد صفران إن تعذّرت قراءة الحزمة.
        /// </summary>
        public static void ReadAttachmentStats(string bundlePath, out int count, out long bytes)
        {
            count = 0;
            bytes = 0;

            if (string.IsNullOrWhiteSpace(bundlePath) || !File.Exists(bundlePath))
                return;

            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(bundlePath))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        if (!entry.FullName.StartsWith(FilesPrefix, StringComparison.Ordinal))
                            continue;

                        count += 1;
                        bytes += entry.Length;
                    }
                }
            }
            catch (InvalidDataException) { count = 0; bytes = 0; }
            catch (IOException) { count = 0; bytes = 0; }
            catch (UnauthorizedAccessException) { count = 0; bytes = 0; }
        }

        /// <summary>
        /// المسار الأصلي يُقرأ من manifest ويُستخرج إليه الملف، فيجب ألا يحوي ترقيم
        /// الأرشيف ولا أن يكون نسبياً — وإلا وُضع الملف خارج مساره المقصود.
        /// </summary>
        private static bool IsSafeRestorePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            if (path.IndexOf("..", StringComparison.Ordinal) >= 0)
                return false;

            try
            {
                if (!Path.IsPathRooted(path))
                    return false;

                return path.IndexOfAny(Path.GetInvalidPathChars()) < 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>هل الملف موجود؟ أي خطأ في الفحص يُعدّ غياباً.</summary>
        private static bool FileExistsSafe(string path)
        {
            try
            {
                return File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// اللاحقة تتبع الملف الأصلي، بعد قصّها واستبدال ما لا يصلح منها في اسم الإدخال.
        /// </summary>
        private static string GetSafeExtension(string path)
        {
            try
            {
                string ext = Path.GetExtension(path) ?? string.Empty;
                if (ext.Length > 12) { ext = ext.Substring(0, 12); }
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    ext = ext.Replace(c, '_');
                }
                return ext;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void AddFile(ZipArchive zip, string entryName, string sourcePath)
        {
            ZipArchiveEntry entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using (System.IO.Stream entryStream = entry.Open())
            using (FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                source.CopyTo(entryStream);
            }
        }

        private static void AddText(ZipArchive zip, string entryName, string text)
        {
            ZipArchiveEntry entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using (System.IO.Stream entryStream = entry.Open())
            using (StreamWriter sw = new StreamWriter(entryStream, new UTF8Encoding(false)))
                sw.Write(text);
        }

        /// <summary>ملف يُدخل في الحزمة مع مساره الأصلي في الجهاز.</summary>
        public sealed class BundleFile
        {
            public string OriginalPath;
            public long SizeBytes;
        }

        /// <summary>نتيجة استعادة المرفقات.</summary>
        public sealed class RestoreOutcome
        {
            public int Restored;
            public int Kept;
            public int Failed;
            public bool HadAttachments;

            /// <summary>وصف قصير للنتيجة يُعرض في رسالة إتمام الاستعادة.</summary>
            public string Summary()
            {
                if (!HadAttachments)
                    return "";

                string s = "المرفقات: استُعيد " + Restored.ToString();
                if (Kept > 0)
                    s += " وبقي " + Kept.ToString() + " قائماً مسبقاً";
                if (Failed > 0)
                    s += " وتعذّر " + Failed.ToString();
                return s + ".";
            }
        }
    }
}
