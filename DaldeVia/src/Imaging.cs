using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DaldeVia
{
    public static class Imaging
    {
        /// <summary>
        /// Draws the picture in FileName on a white Width x Height image, inside a margin of Padding
        /// pixels on each side. ScaleMode "Stretch" fills that box; any other value keeps the
        /// picture's proportions and centres it.
        /// </summary>
        static public Image SizeImage(string FileName, string ScaleMode, int Width, int Height, int Padding)
        {
            using (Image source = Image.FromFile(FileName))
            {
                int boxWidth = Width - 2 * Padding;
                int boxHeight = Height - 2 * Padding;
                int drawWidth = boxWidth;
                int drawHeight = boxHeight;
                if (ScaleMode != "Stretch")
                {
                    double scale = Math.Min((double)boxWidth / source.Width, (double)boxHeight / source.Height);
                    drawWidth = (int)Math.Round(source.Width * scale);
                    drawHeight = (int)Math.Round(source.Height * scale);
                }
                Bitmap result = new Bitmap(Width, Height);
                using (Graphics graphics = Graphics.FromImage(result))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImage(source, Padding + (boxWidth - drawWidth) / 2, Padding + (boxHeight - drawHeight) / 2, drawWidth, drawHeight);
                }
                return result;
            }
        }

        /// <summary>
        /// The image's bytes in JPEG form.
        /// </summary>
        static public byte[] ImageToByte(Image Image)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Image.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }
    }
}
