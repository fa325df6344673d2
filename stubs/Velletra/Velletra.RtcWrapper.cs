// Stand-in for the maker's WebRTC media engine: no audio or video flows. It makes its media through the
// factories it is given and says which media it made.
using System;
using Velletra.Base.Core;
using Velletra.Base.Scheduler;
using Velletra.RtcCommon;

namespace Velletra.RtcWrapper
{
    public class LocalMediaImpl
    {
        readonly string media;

        public LocalMediaImpl(bool disableAudio, bool disableVideo, bool aec)
        {
            media = $"audio {(disableAudio ? "off" : "on")}, video {(disableVideo ? "off" : "on")}";
        }

        public override string ToString() { return media; }
    }

    public class RemoteMediaImpl : LocalMediaImpl
    {
        public RemoteMediaImpl(bool disableAudio, bool disableVideo, bool aec) : base(disableAudio, disableVideo, aec) { }
    }

    public class RtcSystemWindows
    {
        readonly Func<RtcMode, string> makeMedia;

        public RtcSystemWindows(IScheduler scheduler, Func<RtcMode, bool, LocalMediaImpl> localMediaFactory,
            Func<RtcMode, bool, RemoteMediaImpl> remoteMediaFactory, bool aec)
        {
            makeMedia = mode => $"local media {localMediaFactory(mode, aec)}; remote media {remoteMediaFactory(mode, aec)}";
            DebugOutput.Info("RTC system made.");
        }

        public void Start(RtcMode mode)
        {
            DebugOutput.Info($"RTC started in {mode}: {makeMedia(mode)}.");
        }

        public void Shutdown()
        {
            DebugOutput.Info("RTC system shut down.");
        }
    }
}
