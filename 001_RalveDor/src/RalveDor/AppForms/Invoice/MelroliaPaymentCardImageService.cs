using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Images of the payment cards: copies kept under the user's profile, named by the method id,
    /// and the thumbnails the payment screens show.
    /// </summary>
    internal static class MelroliaPaymentCardImageService
    {
        private static string ImageDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RalveDor", "payment-cards");
            }
        }

        /// <summary>A stored name resolves inside the image folder; a full path is kept as it is.</summary>
        public static string ResolveImagePath(int methodId, string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return string.Empty;
            return Path.IsPathRooted(fileName) ? fileName : Path.Combine(ImageDir, fileName);
        }

        /// <summary>Copies the chosen file into the image folder and returns the stored file name.</summary>
        public static string SaveCardImage(int methodId, string sourcePath)
        {
            Directory.CreateDirectory(ImageDir);
            string fileName = "card_" + methodId + "_" + DateTime.Now.Ticks + Path.GetExtension(sourcePath);
            File.Copy(sourcePath, Path.Combine(ImageDir, fileName), true);
            return fileName;
        }

        /// <summary>Removes the stored file; a missing file is not an error.</summary>
        public static void DeleteCardImage(int methodId, string fileName)
        {
            string path = ResolveImagePath(methodId, fileName);
            if (path.Length > 0 && File.Exists(path)) File.Delete(path);
        }

        public static Image GetThumbnailOrDefault(int methodId, string fileName, Size size)
        {
            string path = ResolveImagePath(methodId, fileName);
            if (path.Length > 0 && File.Exists(path))
            {
                try { return LoadPreviewFromFile(path, size); }
                catch (Exception) { }
            }
            return CreateDefaultThumbnail(size);
        }

        /// <summary>Reads the file without keeping it locked and scales it to fit the size.</summary>
        public static Image LoadPreviewFromFile(string path, Size size)
        {
            using (var stream = new MemoryStream(File.ReadAllBytes(path)))
            using (var source = Image.FromStream(stream))
            {
                var thumb = new Bitmap(size.Width, size.Height);
                using (var g = Graphics.FromImage(thumb))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.Clear(Color.White);
                    double scale = Math.Min((double)size.Width / source.Width, (double)size.Height / source.Height);
                    int w = (int)(source.Width * scale), h = (int)(source.Height * scale);
                    g.DrawImage(source, (size.Width - w) / 2, (size.Height - h) / 2, w, h);
                }
                return thumb;
            }
        }

        /// <summary>A plain card outline for methods without an image.</summary>
        public static Image CreateDefaultThumbnail(Size size)
        {
            var thumb = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(thumb))
            using (var border = new Pen(Color.FromArgb(148, 163, 184), 2))
            using (var stripe = new SolidBrush(Color.FromArgb(226, 232, 240)))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.FromArgb(248, 250, 252));
                g.FillRectangle(stripe, 0, size.Height / 4, size.Width, size.Height / 5);
                g.DrawRectangle(border, 1, 1, size.Width - 3, size.Height - 3);
            }
            return thumb;
        }
    }
}
