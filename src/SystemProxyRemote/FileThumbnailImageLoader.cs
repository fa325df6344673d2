/*
 * Produces a small image for a file. It tries a shell thumbnail of about 128 by 128 first, falls
 * back to the icon associated with the file, and converts the result to Image2D, or returns null
 * when neither is available.
 */
using System;
using System.Drawing;
using System.IO;
using Velletra.Base.Graphics;
using Velletra.HoloSupport;
using SystemProxyRemote.ThumbnailGenerator;

namespace SystemProxyRemote
{
    [Serializable]
    public class FileThumbnailImageLoader : MarshalByRefObject, IDisposable
    {
        public Image2D LoadFileThumbnail(string filename)
        {
            Bitmap bmp = null;
            try
            {
                // BiggerSizeOk lets the provider return an image larger than the requested 128 by
                // 128.
                bmp = WindowsThumbnailProvider.GetThumbnail(filename, 128, 128, ThumbnailOptions.BiggerSizeOk);
            }
            catch (NotImplementedException)
            {
                // No thumbnail handler for this file type; the icon fallback below is tried
                // instead.
                bmp = null;
            }
            catch (FileNotFoundException)
            {
                // A missing file ends here with null and a warning, without trying the icon.
                bmp = null;
                Velletra.Base.Core.DebugOutput.Warning("File Thumbnail requested non-existant file '" + filename + "'.");
                return null;
            }
            catch (IOException e)
            {
                bmp = null;
                Velletra.Base.Core.DebugOutput.Warning(
                    $"File Thumbnail had a problem accessing file '{filename}': '{e}'.");
                // Other IO failures likewise return null without trying the icon.
                return null;
            }

            if (bmp == null)
            {
                try
                {
                    // Reached when the thumbnail provider returned nothing or was not implemented
                    // for the file.
                    var icon = Icon.ExtractAssociatedIcon(filename);
                    if (icon != null)
                    {
                        bmp = icon.ToBitmap();
                    }
                }
                catch (IOException e)
                {
                    bmp = null;
                    Velletra.Base.Core.DebugOutput.Warning("File Thumbnail had a problem accessing file '" + filename +
                                                          "': '" + e.ToString() + "', using backup method.");
                }
            }

            if (bmp != null)
            {
                return ImageLoader.LoadImageFromBitmap(bmp);
            }

            return null;
        }

        public void Dispose()
        {
        }
    }
}
