/*
 * Lists the visible top-level windows with a thumbnail and an availability state, and saves a full
 * screenshot of one window to a numbered PNG file. Both methods enumerate windows through
 * WindowsUser32Helpers and identify a window by its title. The Id that GetCaptureOptions hands out
 * is the key that Capture later matches against. Each use builds a fresh screenshotter for the
 * window, which is shut down when that use ends. Capture defers the actual screenshot to the
 * shared scheduler and reports the saved path through the success callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velletra.Base.Core;
using Velletra.Base.Math;
using Velletra.Base.Graphics;
using Velletra.Base.Scheduler;
using Velletra.Comm;
using Velletra.Comm.Comm.RestApi;
using Velletra.HoloSupport;
using Velletra.RtcCommon;
using Velletra.RtcWrapper.Data;
using Velletra.SystemProxy;

namespace SystemProxyRemote
{
    public class Capturer : IProxyCapturer
    {
        IScheduler scheduler;
        
        public Capturer(IScheduler toScheduler)
        {
            scheduler = toScheduler;
        }
        
        /// <summary>
        /// Runs synchronously and reports only through success. Hung windows are left out of the
        /// list, while hidden and blank windows are listed with a null thumbnail.
        /// </summary>
        public void GetCaptureOptions(Action<List<SCapturerOptionsResponseSuccess.CaptureOptionData>> success, Action<ErrorInfo> error)
        {
            var returnList = new List<SCapturerOptionsResponseSuccess.CaptureOptionData>();
            foreach (var window in WindowsUser32Helpers.GetVisibleWindows())
            {
                var resp = new SCapturerOptionsResponseSuccess.CaptureOptionData();
                resp.Id = window.Title;

                var screenshotter = window.BuildAndInitializeScreenshotter();
                var evalResult = screenshotter.EvaluateWindowForAvailability();
                switch (evalResult)
                {
                    case ECaptureAvailability.Available:
                        var bmp = screenshotter.Screenshot();
                        // A failed screenshot drops the window from the list. Shutdown is called
                        // here because continue skips the Shutdown at the end of the loop.
                        if (bmp == null)
                        {
                            screenshotter.Shutdown();
                            continue;
                        }
                        // Rotate180FlipX is the same as a vertical flip, so the bitmap rows are
                        // turned upside down before conversion.
                        bmp.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
                        
                        var image = ImageLoader.LoadImageFromBitmap(bmp);
                        ImageManipulator.FlipRBInline(image);
                        
                        var w = (int) image.Resolution.X;
                        var h = (int) image.Resolution.Y;
                        // Images over 65536 pixels are resized so the longer power-of-two side
                        // becomes 256. For example, rounded sizes of 2048 by 1024 give
                        // 1024*256/2048 = 128, so the thumbnail is 256 by 128. If neither rounded
                        // side exceeds 256, the result is 256 by 256.
                        if (w * h > 65536) // Max size for thumbnail
                        {
                            var nearestPot= new Int2(Helpers.NearestPowerOfTwo(w), Helpers.NearestPowerOfTwo(h));
                            if (nearestPot.x >= nearestPot.y && nearestPot.x > 256)
                            {
                                resp.Thumbnail = ImageManipulator.ResizeImage(image, new Int2(256, nearestPot.y*256/nearestPot.x));
                            }
                            else if (nearestPot.y > nearestPot.x && nearestPot.y > 256)
                            {
                                resp.Thumbnail = ImageManipulator.ResizeImage(image, new Int2(nearestPot.x*256/nearestPot.y, 256));
                            }
                            else
                            {
                                resp.Thumbnail = ImageManipulator.ResizeImage(image, new Int2(256, 256));
                            }
                        }
                        else
                        {
                            resp.Thumbnail = image;
                        }

                        resp.Availability = evalResult;
                        returnList.Add(resp);
                        break;
                    case ECaptureAvailability.Hidden:
                    case ECaptureAvailability.Blank:
                        resp.Thumbnail = null;
                        resp.Availability = evalResult;
                        returnList.Add(resp);
                        break;
                    case ECaptureAvailability.Hung:
                        // Not responding, ignore.
                        break;
                }

                screenshotter.Shutdown();
            }
            success(returnList);
        }

        public void Capture(string id, Action<string> success, Action<ErrorInfo> error)
        {
            // The file name is chosen and its directory created before the window lookup, so the
            // directory exists even when the window is not found.
            var capturePath = FileHelpers.FindNextIncrementalFile(CollabPaths.ScreenshotsPath, "Capture", "", ".png");
            FileHelpers.EnsureDirectoryExists(System.IO.Path.GetDirectoryName(capturePath));
            
            // Matches the exact title. When several windows share a title, the first one
            // enumerated is captured.
            var wind = WindowsUser32Helpers.GetVisibleWindows().FirstOrDefault(wi => wi.Title == id);
            if (wind == null)
            {
                error(new ErrorInfo($"Window {id} not found."));
                return;
            }
            var cap = wind.BuildAndInitializeScreenshotter();
            var evalResult = cap.EvaluateWindowForAvailability();
            // This may move or show the window; ReturnWindowToOriginalPosition undoes that after
            // the screenshot.
            cap.EnsureVisibleIfNeededToScreenshot(evalResult);
            // The screenshot runs as a later scheduler task, after the window's visibility has
            // been adjusted. The closure keeps the screenshotter alive until then.
            scheduler.InsertTask(1, () =>
            {
                var bmp = cap.Screenshot();
                if (bmp == null)
                {
                    // An empty string means no image could be taken; success is still called
                    // rather than error.
                    success("");
                }
                else
                {
                    bmp.Save(capturePath);
                    success(capturePath);
                }
                cap.ReturnWindowToOriginalPosition();
                cap.Shutdown();
            }, "Capture");
        }
    }
}
