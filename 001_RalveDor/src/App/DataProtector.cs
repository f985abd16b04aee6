/*
 * Encrypts a string with Windows DPAPI under the current-user scope and a fixed entropy, and
 * stores it as Base64 after a "DPAPIv1:" marker. Unprotect reverses this. For text without the
 * marker, it decodes plain Base64 and decrypts under the machine scope instead. Null or empty
 * input is returned unchanged in both directions.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace App
    {
    /// <summary>
    /// تشفير سر الاتصال باستخدام DPAPI لطبقة Windows.
    /// الشكل المخزن الجديد: DPAPIv1:&lt;Base64&gt;
    /// </summary>
    internal static class DataProtector
    {
        /// <summary>
        /// Protect and Unprotect must use the same entropy bytes. Changing this text makes every
        /// stored value undecryptable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalveDor::DbPath::v1");

        public static string Protect(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return plainText;
            var data = Encoding.UTF8.GetBytes(plainText);
            var protectedBytes = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
            return "DPAPIv1:" + Convert.ToBase64String(protectedBytes);
        }

        public static string Unprotect(string storedText)
        {
            if (string.IsNullOrEmpty(storedText)) return storedText;

            if (storedText.StartsWith("DPAPIv1:", StringComparison.OrdinalIgnoreCase))
            {
                // Substring(8) skips exactly the 8 characters of "DPAPIv1:". The marker match
                // ignores case, so "dpapiv1:" also reaches this branch.
                var bytes = Convert.FromBase64String(storedText.Substring(8));
                var plain = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }

            // توافق مع نسخ سابقة كانت تستخدم DPAPI بدون بادئة أو بـ LocalMachine.
            {
                // Non-Base64 text throws FormatException here, and data that will not decrypt
                // under the machine scope throws CryptographicException; neither is caught.
                var bytes = Convert.FromBase64String(storedText);
                var plain = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
