using System.Drawing;
using System.Drawing.Drawing2D;
using QRCoder;

namespace Continuum
{
    internal static class QrCode
    {
        /// <summary>
        /// A size×size picture of the QR code of text, black on white with its quiet zone.
        /// </summary>
        public static Image Render(string text, int size)
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M))
            using (QRCode code = new QRCode(data))
            using (Bitmap modules = code.GetGraphic(1))
            {
                Bitmap image = new Bitmap(size, size);
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(modules, new Rectangle(0, 0, size, size));
                }
                return image;
            }
        }
    }
}
