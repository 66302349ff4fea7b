using System.Drawing;

namespace GameLauncher.Src.UI
{
    internal class UIUtil
    {
        /// <summary>
        /// Copies the width×height pixels at (x, y) of img into a new bitmap. Returns null when
        /// either size is zero.
        /// </summary>
        public static Image ClipImage(Image img, int x, int y, int width, int height)
        {
            if (width == 0 || height == 0) return null;
            
            Bitmap destBmp = new Bitmap(width, height);
            using (Graphics graphic = Graphics.FromImage(destBmp))
            {
                Rectangle destRect = new Rectangle(0, 0, width, height);
                Rectangle srcRect = new Rectangle(x, y, width, height);
                graphic.DrawImage(img, destRect, srcRect, GraphicsUnit.Pixel);
            }
            return destBmp;
        }
    }
}
