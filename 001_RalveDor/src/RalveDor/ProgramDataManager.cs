using RalveDor.AppSettings;
using System;
using System.IO;
using System.Text;

namespace RalveDor
{
    /// <summary>
    /// مدير الملفات المهمة في البرنامج
    /// يتحقق من وجود الملفات في C:\ProgramData\MelroliaMMF ومزامنتها إن لزم.
    /// </summary>
    public static class ProgramDataManager
    {
        /// <summary>الملفات الأساسية التي يعتمد عليها تشغيل التطبيق.</summary>
        private static readonly string[] RequiredFiles = new string[]
        {
            "daqiqconnectionforMax.mmf"
        };

        /// <summary>
        /// المجلد الأساسي للبيانات (مطلق).
        /// Returns the absolute path of the application's data directory.
        /// </summary>
        public static string BaseDirectory { get; private set; }

        /// <summary>
        /// تهيئة المدير
        /// Initialise <see cref="BaseDirectory"/> to the shared
        /// ProgramData folder.
        /// </summary>
        static ProgramDataManager()
        {
            // The folder is CommonApplicationData\ProductFolderName\CompanyName, fixed once per
            // process when the class is first used.
            BaseDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Program.ProductFolderName,
                Program.CompanyName);
        }

        /// <summary>
        /// التحقق من وجود جميع الملفات الأساسية ومزامنتها
        /// </summary>
        public static void EnsureAllFilesExist()
        {
            try
            {
                // Make sure the directory itself exists before we try to sync
                // into it.
                Directory.CreateDirectory(BaseDirectory);

                // Decide policy:
                //   CreateIfMissing=true  → required files must be synced
                //   CreateIfMissing=false → missing files are skipped silently
                bool autoCreate = ResolveCreateIfMissing();

                foreach (var fileName in RequiredFiles)
                {
                    // When auto-create is on, a file missing from both folders throws
                    // FileNotFoundException out of startup. When it is off, the same case is
                    // swallowed.
                    if (autoCreate)
                    {
                        EnsureFileExists(fileName);
                    }
                    else
                    {
                        TryEnsureOptionalFile(fileName);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Best-effort read of the CreateIfMissing setting of the database
        /// profiles. Returns <c>false</c> on any exception.
        /// </summary>
        private static bool ResolveCreateIfMissing()
        {
            try
            {
                var loaded = AppConfigService.LoadSafe();
                // A null config or null profiles counts as false, so the files are handled as
                // optional.
                return loaded?.DatabaseProfiles?.CreateIfMissing ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Try to ensure an optional file exists in BaseDirectory, silently
        /// degrading on any error so a missing optional file doesn't abort
        /// startup. Never throws.
        /// </summary>
        public static string TryEnsureOptionalFile(string fileName)
        {
            // Every failure yields an empty string, so callers must treat empty as "file
            // unavailable".
            try
            {
                string sourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                string dataPath = Path.Combine(BaseDirectory, fileName);

                // If both source and destination are missing, skip silently.
                if (!File.Exists(sourcePath) && !File.Exists(dataPath))
                {
                    // Checked up front so the usual missing case returns empty without raising
                    // FileNotFoundException.
                    return string.Empty;
                }

                return EnsureFileExists(fileName);
            }
            catch (IOException)
            {
                return string.Empty;
            }
            catch (UnauthorizedAccessException)
            {
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// التحقق من وجود ملف معين ومزامنته إن لزم
        /// </summary>
        /// <param name="fileName">اسم الملف (مثل: misbahu_alaqfal.ico)</param>
        /// <returns>المسار الكامل للملف في C:\ProgramData\MelroliaMMF</returns>
        public static string EnsureFileExists(string fileName)
        {
            string dataPath = Path.Combine(BaseDirectory, fileName);
            string sourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);

            bool dataExists = File.Exists(dataPath);
            bool sourceExists = File.Exists(sourcePath);

            // 1. لا يوجد الملف في المشروع ولا في الداتا
            if (!sourceExists && !dataExists)
            {
                // Both copies missing is the only case that throws here; callers that must not
                // fail go through TryEnsureOptionalFile.
                throw new FileNotFoundException(
                    "الملف غير موجود في المشروع أو في الداتا: " + sourcePath + " أو " + dataPath + " - " + fileName,
                    fileName
                );
            }

            // 2. الملف موجود في الداتا بس مش في المشروع → يستخدم الداتا
            if (!sourceExists && dataExists)
            {
                // Without an install copy, the existing data copy is returned as is, with no
                // compare and no read-only clearing.
                return dataPath;
            }

            // 3. نسخ الملف من المشروع إلى الداتا إذا كان غير موجود أو مختلف
            bool needCopy = !dataExists;
            if (!needCopy && sourceExists)
            {
                FileInfo sourceInfo = new FileInfo(sourcePath);
                FileInfo dataInfo = new FileInfo(dataPath);

                // Copy when the lengths differ or the source is strictly newer. Example: both 2048
                // bytes, with the source written later, gives a copy; if the data copy is the
                // later one, it is kept.
                needCopy = (sourceInfo.Length != dataInfo.Length) ||
                           (File.GetLastWriteTimeUtc(sourcePath) > File.GetLastWriteTimeUtc(dataPath));
            }

            if (needCopy && sourceExists)
            {
                // Clear read-only first, because File.Copy with overwrite fails on a read-only
                // destination.
                EnsureWritable(dataPath);
                File.Copy(sourcePath, dataPath, overwrite: true);
            }

            // This runs even when nothing was copied, so an existing read-only data copy becomes
            // writable on every call.
            EnsureWritable(dataPath);

            return dataPath;
        }

        /// <summary>
        /// Only IO and access errors are swallowed; any other exception reaches the caller.
        /// </summary>
        private static void EnsureWritable(string dataPath)
        {
            try
            {
                FileInfo dataInfo = new FileInfo(dataPath);
                if (dataInfo.Exists && dataInfo.IsReadOnly)
                {
                    dataInfo.IsReadOnly = false;
                }
            }
            catch (IOException)
            {
                // Best effort only. If ProgramData is mounted read-only, the copy path should still fail clearly next.
            }
            catch (UnauthorizedAccessException)
            {
                // Best effort only. The later File.Copy call will surface a clear access error if needed.
            }
        }

        /// <summary>
        /// الحصول على مسار ملف في الداتا
        /// </summary>
        public static string GetRequiredFilePath(string fileName)
        {
            // This can copy and can throw exactly as EnsureFileExists does.
            return EnsureFileExists(fileName);
        }

        /// <summary>
        /// التحقق من وجود جميع الملفات بدون محاولة النسخ
        /// </summary>
        public static bool AllFilesExist()
        {
            // Only the data folder is checked. The install folder is never consulted and nothing
            // is copied.
            foreach (string fileName in RequiredFiles)
            {
                if (!File.Exists(Path.Combine(BaseDirectory, fileName)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// الحصول على حالة جميع الملفات
        /// </summary>
        public static string GetFilesStatus()
        {
            StringBuilder status = new StringBuilder();
            status.AppendLine("حالة الملفات في " + BaseDirectory);
            status.AppendLine();

            // This only reports existence; it never copies or changes attributes.
            foreach (string fileName in RequiredFiles)
            {
                string dataPath = Path.Combine(BaseDirectory, fileName);
                string sourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);

                bool dataExists = File.Exists(dataPath);
                bool sourceExists = File.Exists(sourcePath);

                string dataStatus = dataExists ? "موجود" : "غير موجود";
                string sourceStatus = sourceExists ? "موجود" : "غير موجود";

                status.AppendLine(fileName + ":");
                status.AppendLine("  في C:\\ProgramData\\MelroliaMMF: " + dataStatus);
                status.AppendLine("  في المشروع: " + sourceStatus + " (" + sourcePath);
                status.AppendLine();
            }

            return status.ToString();
        }
    }
}
