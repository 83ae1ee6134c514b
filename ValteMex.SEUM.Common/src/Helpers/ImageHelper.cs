/*
 * Builds PNG thumbnails from raw image bytes or from an already loaded Image. The byte overloads
 * decode the data and hand it to the Image overloads, and the overloads without a size use the
 * default size. Any failure is logged as a warning and returned as an empty array rather than
 * thrown, so callers must check the length.
 */
using System;
using System.Linq;
using System.Drawing;
using System.IO;
using ValteMex.Logging;

namespace ValteMex.SEUM.Common.Helpers
{
    public class ImageHelper
    {
        /// <summary>
        /// GetThumbnailImage scales to exactly the width and height given, so a source image that
        /// is not 4:3 gets stretched to 80 by 60.
        /// </summary>
        public const int DefaultThumbnailWidth = 80;
        public const int DefaultThumbnailHeight = 60; 

        private static readonly Log _log = new Log();

        public static byte[] GetThumbnail(byte[] originalImageData)
        {
            return GetThumbnail(originalImageData, DefaultThumbnailWidth, DefaultThumbnailHeight);
        }

        public static byte[] GetThumbnail(byte[] originalImageData, int thumbnailWidth, int thumbnailHeight)
        {
            try
            {
                // Image.FromStream needs its stream to stay open while the image is used; the
                // nested usings dispose the image first and then the stream.
                using (MemoryStream imageStream = new MemoryStream(originalImageData))
                using (var originalImage = Image.FromStream(imageStream))
                    return GetThumbnail(originalImage, thumbnailWidth, thumbnailHeight);
            }
            catch (Exception ex)
            {
                _log.WarnFormat("Creating screenshot thumbnail failed with unexpected error. Exception = {0}.", ex.Message);
                // An empty array stands for failure, for example when the bytes are not a
                // decodable image or the array is null.
                return new byte[0];
            }
        }

        public static byte[] GetThumbnail(Image originalImage)
        {
            return GetThumbnail(originalImage, DefaultThumbnailWidth, DefaultThumbnailHeight);
        }

        public static byte[] GetThumbnail(Image originalImage, int thumbnailWidth, int thumbnailHeight)
        {
            try
            {
                // The null callback and IntPtr.Zero are the values GetThumbnailImage expects when
                // no abort callback is used.
                using (Image thumbnailImage = originalImage.GetThumbnailImage(thumbnailWidth, thumbnailHeight, null, IntPtr.Zero))
                using (MemoryStream imageStream = new MemoryStream())
                {
                    // The thumbnail is always encoded as PNG, whatever format the source had.
                    thumbnailImage.Save(imageStream, System.Drawing.Imaging.ImageFormat.Png);
                    return imageStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                _log.WarnFormat("Creating screenshot thumbnail failed with unexpected error. Exception = {0}.", ex.Message);
                return new byte[0];
            }
        }
    }
}
