// Stand-in for the maker's Velletra.SystemProxy: the globs between the app and the proxy, and the parts
// that answer the capture and RTC globs.
using System;
using System.Collections.Generic;
using Velletra.Base.Graphics;
using Velletra.Base.Net;
using Velletra.Base.Scheduler;
using Velletra.Comm;
using Velletra.Comm.Comm.RestApi;
using Velletra.RtcCommon;
using Velletra.RtcWrapper;

namespace Velletra.SystemProxy
{
    public static class SystemProxyProtocol
    {
        public const int ListenPortTCP = 47810;

        // the globs that the app sends
        public static readonly Type[] ProtocolNetGlobs =
        {
            typeof(CKeepAlive), typeof(CRequestFileThumbnail), typeof(CRequestFileBrowser), typeof(CAddKeyword),
            typeof(CChangeModes), typeof(CRequestCaptureOptions), typeof(CRequestCapture), typeof(CRtcStart)
        };
    }

    public class CKeepAlive { }

    public class CRequestFileThumbnail
    {
        public string AbsoluteFilename;
    }

    public class SResponseFileThumbnail
    {
        public string AbsoluteFilename;
        public Image2D Image;
    }

    public class CRequestFileBrowser
    {
        public int requestId;
        public bool multiSelect;
        public string startingDirectory;
        public List<FileFilter> fileFilters = new List<FileFilter>();
        public long windowHandle;

        public class FileFilter
        {
            public string description;
            public List<string> fileFilters = new List<string>();
        }
    }

    public class SFileBrowserResult
    {
        public enum FileBrowserResultEnum
        {
            Ok,
            Cancel
        }

        public int requestId;
        public FileBrowserResultEnum result;
        public List<string> filenames;
    }

    public class CAddKeyword
    {
        public string newKeyword;
    }

    public class CChangeModes
    {
        public VoiceMode mode;
    }

    public class SVoiceResult
    {
        public VoiceResult voiceResult;
    }

    public class SDebugResult
    {
        public string debugType;
        public string debugMsg;
    }

    public class CRequestCaptureOptions { }

    public class CRequestCapture
    {
        public string id;
    }

    public class SCaptureResult
    {
        public string id;
        public string path;
    }

    public class CRtcStart
    {
        public RtcMode mode;
    }

    public interface IProxyCapturer
    {
        void GetCaptureOptions(Action<List<SCapturerOptionsResponseSuccess.CaptureOptionData>> success, Action<ErrorInfo> error);
        void Capture(string id, Action<string> success, Action<ErrorInfo> error);
    }

    public class CapturerFromProxy
    {
        public CapturerFromProxy(IProxyCapturer capturer, NetGlobSocketTCP socket)
        {
            Action<ErrorInfo> error = socket.SendGlob;
            socket.GetReceiveEvent<CRequestCaptureOptions>().Event += (r, address, port) =>
                capturer.GetCaptureOptions(options => socket.SendGlob(new SCapturerOptionsResponseSuccess { options = options }), error);
            socket.GetReceiveEvent<CRequestCapture>().Event += (r, address, port) =>
                capturer.Capture(r.id, path => socket.SendGlob(new SCaptureResult { id = r.id, path = path }), error);
        }
    }

    public class RtcSystemFromProxy
    {
        RtcSystemWindows system;

        public RtcSystemFromProxy(IScheduler scheduler, NetGlobSocketTCP socket, Func<RtcSystemWindows> factory)
        {
            socket.GetReceiveEvent<CRtcStart>().Event += (r, address, port) => scheduler.InsertTaskImmediate(() =>
            {
                system = system ?? factory();
                system.Start(r.mode);
            }, "CRtcStart");
        }

        public void Shutdown()
        {
            system?.Shutdown();
            system = null;
        }
    }
}
