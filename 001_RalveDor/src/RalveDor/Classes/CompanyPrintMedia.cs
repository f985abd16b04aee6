using System;
using System.Drawing;
using System.IO;

namespace RalveDor.Classes
{
    /// <summary>
    /// The company images that prints use (stamp, signature, QR), written from CompanyInfo: it
    /// rejects an image before the save and drops what prints cached after the company row changes.
    /// </summary>
    public sealed partial class CompanyPrintMedia
    {
        /// <summary>Largest image a company column takes (MySQL MEDIUMBLOB).</summary>
        private const int MaxImageBytes = 16 * 1024 * 1024 - 1;

        public static event EventHandler Invalidated;

        public static void Invalidate() => Invalidated?.Invoke(null, EventArgs.Empty);

        public byte[] StampImage { get; private set; }
        public byte[] SignatureImage { get; private set; }
        public byte[] SocialQrImage { get; private set; }

        /// <summary>A new Bitmap of the stored bytes (the caller disposes it); bytes that are no image throw ArgumentException.</summary>
        public static Image Decode(byte[] bytes, string slotKey)
        {
            if (bytes == null || bytes.Length == 0) return null;
            using (var ms = new MemoryStream(bytes))
            using (var original = Image.FromStream(ms))
                return new Bitmap(original);
        }

        public static void ValidateImage(byte[] image, string fieldName)
        {
            if (image != null && image.Length > MaxImageBytes)
                throw new ArgumentException(fieldName, fieldName);
        }
    }
}
