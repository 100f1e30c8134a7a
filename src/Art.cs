using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace RalneTec {
    internal static class Art {
        // The icon's nearest image, scaled smoothly to size by size; null when the file is missing
        // or unreadable, so the caller falls back to a stock icon.
        public static Bitmap Picture(string path, int size) {
            try {
                using (Icon icon = new Icon(path, size, size))
                using (Bitmap nearest = icon.ToBitmap()) {
                    Bitmap picture = new Bitmap(size, size);
                    using (Graphics g = Graphics.FromImage(picture)) {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(nearest, 0, 0, size, size);
                    }
                    return picture;
                }
            } catch (IOException) { return null; }
            catch (ArgumentException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
    }
}
