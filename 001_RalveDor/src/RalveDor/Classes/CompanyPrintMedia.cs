using System;

namespace RalveDor.Classes
{
    /// <summary>
    /// The company images that prints use (stamp, signature, QR), written from CompanyInfo: it
    /// rejects an image before the save and drops what prints cached after the company row changes.
    /// </summary>
    public static class CompanyPrintMedia
    {
        /// <summary>Largest image a company column takes (MySQL MEDIUMBLOB).</summary>
        private const int MaxImageBytes = 16 * 1024 * 1024 - 1;

        public static event EventHandler Invalidated;

        public static void Invalidate() => Invalidated?.Invoke(null, EventArgs.Empty);

        public static void ValidateImage(byte[] image, string fieldName)
        {
            if (image != null && image.Length > MaxImageBytes)
                throw new ArgumentException(fieldName, fieldName);
        }
    }
}
