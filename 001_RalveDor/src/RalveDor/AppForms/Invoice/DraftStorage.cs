/*
 * Saves, loads, checks and deletes JSON drafts under the user's local application data folder.
 * Each draft lives in a file named from its key. Every operation builds its path through
 * GetDraftPath, which creates the folder and maps the key to a file name with SafeKey.
 */
using System;
using Newtonsoft.Json;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// JSON drafts under %LocalAppData%\RalveDor\drafts (per OS user).
    /// </summary>
    public static class DraftStorage
    {
        private static string DraftDir
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RalveDor", "drafts");
            }
        }

        public static string GetDraftPath(string key)
        {
            // The folder is created on every path lookup, even for Exists and Delete.
            System.IO.Directory.CreateDirectory(DraftDir);
            return System.IO.Path.Combine(DraftDir, SafeKey(key) + ".json");
        }

        public static void Save<T>(string key, T data)
        {
            string path = GetDraftPath(key);
            string json = JsonConvert.SerializeObject(data, Formatting.Indented);
            // Writes the indented JSON as UTF-8 and replaces any draft already saved under the
            // key.
            System.IO.File.WriteAllText(path, json, System.Text.Encoding.UTF8);
        }

        public static bool TryLoad<T>(string key, out T data)
        {
            data = default(T);
            string path = GetDraftPath(key);
            if (!System.IO.File.Exists(path)) return false;
            string json = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
            // JSON errors are not caught. A file whose JSON yields null makes TryLoad return
            // false.
            data = JsonConvert.DeserializeObject<T>(json);
            return data != null;
        }

        public static void Delete(string key)
        {
            string path = GetDraftPath(key);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }

        public static bool Exists(string key)
        {
            return System.IO.File.Exists(GetDraftPath(key));
        }

        /// <summary>
        /// Keys of at most 120 letters, digits, underscores or hyphens are used as they are. Any
        /// other key, such as "inv 12" with its space, becomes "draft_" plus 64 hex digits of its
        /// SHA-256 hash.
        /// </summary>
        private static string SafeKey(string key)
        {
            // A blank key gets a new random name on each call, so separate calls with a blank key
            // point to different files.
            if (string.IsNullOrWhiteSpace(key)) return "draft_" + Guid.NewGuid().ToString("N");
            bool ok = true;
            foreach (char c in key)
            {
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-')) { ok = false; break; }
            }
            if (ok && key.Length <= 120) return key;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                return "draft_" + BitConverter.ToString(h).Replace("-", string.Empty);
            }
        }
    }
}
