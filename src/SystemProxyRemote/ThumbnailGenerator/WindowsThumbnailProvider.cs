/*
 * Produces a Bitmap thumbnail of a file or folder by asking the Windows shell through COM. The
 * path becomes a shell item exposing IShellItemImageFactory, and the GDI bitmap handle it returns
 * is turned into a managed Bitmap and then released.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace SystemProxyRemote.ThumbnailGenerator
{
    [Flags]
    public enum ThumbnailOptions
    {
        BiggerSizeOk = 0x1
    }

    public static class WindowsThumbnailProvider
    {
        // Asks the Windows shell for the file's thumbnail; without a Windows shell the caller falls back to the file's icon.
        public static Bitmap GetThumbnail(string filename, int width, int height, ThumbnailOptions options)
        {
            // Folders pass this check too, since the shell can render images for directories as
            // well as files.
            if (!File.Exists(filename) && !Directory.Exists(filename))
                throw new FileNotFoundException("File not found.", filename);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                throw new NotImplementedException("No Windows shell to ask for thumbnails.");

            SHCreateItemFromParsingName(Path.GetFullPath(filename), IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out var factory);
            // GetImage keeps its HRESULT return, so a failure code is turned into an exception
            // here. SHCreateItemFromParsingName has PreserveSig false and throws on its own.
            Marshal.ThrowExceptionForHR(factory.GetImage(new Size(width, height), options, out var hbitmap));
            try
            {
                return Image.FromHbitmap(hbitmap);
            }
            finally
            {
                // This runs even when the conversion throws, so the GDI handle from GetImage is
                // not leaked.
                DeleteObject(hbitmap);
            }
        }

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItemImageFactory
        {
            [PreserveSig]
            int GetImage(Size size, ThumbnailOptions flags, out IntPtr hbitmap);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void SHCreateItemFromParsingName(string path, IntPtr bindContext, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItemImageFactory item);

        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr handle);
    }
}
