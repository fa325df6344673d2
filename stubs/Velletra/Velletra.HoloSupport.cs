// Stand-in for the maker's Velletra.HoloSupport.
using System;
using System.IO;

namespace Velletra.HoloSupport
{
    public static class CollabPaths
    {
        public static string ScreenshotsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
    }
}
