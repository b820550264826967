using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace SphereBrowser
{
    /// <summary>
    /// Makes the thumbnail of a file: pictures are scaled down so that their longer side is
    /// at most the given size, other files give their icon drawn at that size.
    /// </summary>
    class Extractor
    {
        static string[] m_imageExtensions = { ".bmp", ".dib", ".gif", ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".tif", ".tiff", ".ico", ".wmf", ".emf" };

        public Extractor()
        {
        }

        // Saves the thumbnail as png into p_thumbPath and returns it in p_image (the caller disposes it)
        public static bool SaveThumbnailImage(string p_fileName, int p_size, string p_thumbPath, ref Image p_image)
        {
            if (!File.Exists(p_fileName))
                return false;

            Bitmap thumb;
            if (Array.IndexOf(m_imageExtensions, Path.GetExtension(p_fileName).ToLower()) >= 0)
            {
                using (FileStream stream = new FileStream(p_fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image source = Image.FromStream(stream))
                {
                    float scale = Math.Min(1f, (float)p_size / Math.Max(source.Width, source.Height));
                    thumb = Draw(source, Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)));
                }
            }
            else
            {
                using (Icon icon = Icon.ExtractAssociatedIcon(p_fileName))
                using (Bitmap source = icon.ToBitmap())
                {
                    thumb = Draw(source, p_size, p_size);
                }
            }

            thumb.Save(p_thumbPath, ImageFormat.Png);
            p_image = thumb;
            return true;
        }

        static Bitmap Draw(Image p_source, int p_width, int p_height)
        {
            Bitmap bitmap = new Bitmap(p_width, p_height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(p_source, new Rectangle(0, 0, p_width, p_height));
            }
            return bitmap;
        }
    }
}
