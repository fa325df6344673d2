// Stand-in for Windows' user32 window helpers, on X11 here: the named top-level windows of the display.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Velletra.Comm.Comm.RestApi;

namespace Velletra.RtcWrapper.Data
{
    public static class WindowsUser32Helpers
    {
        const string X11 = "libX11.so.6";
        static readonly IntPtr display = XInitThreads() == 0 ? IntPtr.Zero : XOpenDisplay(null);

        public static List<Window> GetVisibleWindows()
        {
            var windows = new List<Window>();
            XQueryTree(display, XDefaultRootWindow(display), out _, out _, out var children, out var count);
            for (int i = 0; i < count; i++)
            {
                var handle = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                if (XFetchName(display, handle, out var name) != 0)
                {
                    windows.Add(new Window { Title = Marshal.PtrToStringAnsi(name), handle = handle });
                    XFree(name);
                }
            }
            if (children != IntPtr.Zero)
                XFree(children);
            return windows.FindAll(w => w.Title != "");
        }

        public class Window
        {
            public string Title;
            internal IntPtr handle;

            public Screenshotter BuildAndInitializeScreenshotter() { return new Screenshotter { window = handle }; }
        }

        public class Screenshotter
        {
            internal IntPtr window;
            bool mappedForShot;

            XWindowAttributes Attributes()
            {
                XGetWindowAttributes(display, window, out var attributes);
                return attributes;
            }

            public ECaptureAvailability EvaluateWindowForAvailability()
            {
                return Attributes().map_state == 2 ? ECaptureAvailability.Available : ECaptureAvailability.Hidden;
            }

            public Bitmap Screenshot()
            {
                var a = Attributes();
                if (a.map_state != 2)
                    return null;
                var bmp = new Bitmap(a.width, a.height);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                    g.CopyFromScreen(a.x, a.y, 0, 0, new Size(a.width, a.height));
                return bmp;
            }

            public void EnsureVisibleIfNeededToScreenshot(ECaptureAvailability availability)
            {
                mappedForShot = availability == ECaptureAvailability.Hidden;
                if (mappedForShot)
                {
                    XMapWindow(display, window);
                    XFlush(display);
                }
            }

            public void ReturnWindowToOriginalPosition()
            {
                if (mappedForShot)
                {
                    XUnmapWindow(display, window);
                    XFlush(display);
                }
            }

            public void Shutdown() { } // holds nothing: the display stays open
        }

        [StructLayout(LayoutKind.Sequential)]
        struct XWindowAttributes
        {
            public int x, y, width, height, border_width, depth;
            public IntPtr visual, root;
            public int c_class, bit_gravity, win_gravity, backing_store;
            public IntPtr backing_planes, backing_pixel;
            public int save_under;
            public IntPtr colormap;
            public int map_installed, map_state;
            public IntPtr all_event_masks, your_event_mask, do_not_propagate_mask, override_redirect, screen;
        }

        [DllImport(X11)] static extern int XInitThreads();
        [DllImport(X11)] static extern IntPtr XOpenDisplay(string name);
        [DllImport(X11)] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport(X11)] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport(X11)] static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
        [DllImport(X11)] static extern int XFree(IntPtr data);
        [DllImport(X11)] static extern int XGetWindowAttributes(IntPtr display, IntPtr window, out XWindowAttributes attributes);
        [DllImport(X11)] static extern int XMapWindow(IntPtr display, IntPtr window);
        [DllImport(X11)] static extern int XUnmapWindow(IntPtr display, IntPtr window);
        [DllImport(X11)] static extern int XFlush(IntPtr display);
    }
}
