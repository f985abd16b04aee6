/*
 * Keeps one PNG per item id in an ItemImages folder under the program's base directory and makes
 * scaled previews from it. Every path comes from GetImagePath, so save, check, load and delete all
 * agree on one file per id. A save converts any image that Image.FromFile can read into PNG.
 * GetThumbnailOrDefault returns a scaled copy of the stored picture, or a blank WhiteSmoke bitmap
 * when there is none. Each image returned is a new bitmap, which the caller owns and should
 * dispose.
 */
using System;
using System.Drawing;
using System.IO;

namespace RalveDor
{
    /// <summary>Item pictures kept as files beside the program, one per item id; written from its callers
    /// (item card, item editor): save, delete, path, and thumbnails for the preview.</summary>
    public static class MelroliaItemImageService
    {
        private static string Folder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ItemImages");

        public static string GetImagePath(int itemId) => Path.Combine(Folder, itemId + ".png");

        /// <summary>
        /// An id of zero or below never counts as having an image, even when a file such as 0.png
        /// exists.
        /// </summary>
        public static bool HasImage(int itemId) => itemId > 0 && File.Exists(GetImagePath(itemId));

        public static void SaveItemImage(int itemId, string sourcePath)
        {
            // CreateDirectory returns without error when the folder already exists, so every save
            // can call it.
            Directory.CreateDirectory(Folder);
            using (var image = Image.FromFile(sourcePath))
                image.Save(GetImagePath(itemId), System.Drawing.Imaging.ImageFormat.Png);
        }

        public static void DeleteItemImage(int itemId)
        {
            string path = GetImagePath(itemId);
            // Deleting an id that has no file does nothing.
            if (File.Exists(path)) File.Delete(path);
        }

        public static Image CreateDefaultThumbnail(Size size)
        {
            var bmp = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.WhiteSmoke);
            return bmp;
        }

        public static Image LoadPreviewFromFile(string path, Size size)
        {
            // Image.FromFile holds the file until it is disposed. The using frees the file after
            // Fit has drawn it into its own new bitmap.
            using (var image = Image.FromFile(path))
                return Fit(image, size);
        }

        public static Image GetThumbnailOrDefault(int itemId, Size size)
            => HasImage(itemId) ? LoadPreviewFromFile(GetImagePath(itemId), size) : CreateDefaultThumbnail(size);

        private static Image Fit(Image image, Size size)
        {
            // The smaller ratio keeps the aspect, and a small image is enlarged. Example: 400x200
            // into 100x100 gives min(0.25, 0.5) = 0.25, so the result is 100x50.
            double scale = Math.Min((double)size.Width / image.Width, (double)size.Height / image.Height);
            // Math.Max(1, …) keeps each side at least one pixel, since a Bitmap of width or height
            // 0 throws.
            var bmp = new Bitmap(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
            using (var g = Graphics.FromImage(bmp)) g.DrawImage(image, 0, 0, bmp.Width, bmp.Height);
            return bmp;
        }
    }
}
