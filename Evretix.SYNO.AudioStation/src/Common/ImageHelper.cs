using System.IO;
using System.Windows.Media.Imaging;

namespace Evretix.Common
{
    public static class ImageHelper
    {
        /// <summary>
        /// A frozen image, loaded at once, so it can cross threads and the bytes can go.
        /// </summary>
        public static BitmapImage BitmapImageFromByteArray(byte[] bytes)
        {
            BitmapImage image = new BitmapImage();
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }
    }
}
