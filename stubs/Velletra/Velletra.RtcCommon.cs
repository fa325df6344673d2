// Stand-in for the maker's Velletra.RtcCommon.
using System;

namespace Velletra.RtcCommon
{
    [Flags]
    public enum RtcMode
    {
        Audio = 1,
        Video = 2,
        AudioVideo = Audio | Video
    }

    public static class RtcModeExtensions
    {
        public static bool IsAudioEnabled(this RtcMode mode) { return (mode & RtcMode.Audio) != 0; }
        public static bool IsVideoEnabled(this RtcMode mode) { return (mode & RtcMode.Video) != 0; }
    }
}
