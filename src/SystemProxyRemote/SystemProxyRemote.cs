/*
 * Runs a process that connects over TCP to the loopback address and serves requests for window
 * capture, file dialogs, file thumbnails, voice input and RTC. Main sets up logging, the network
 * listener and a scheduler, initializes SystemProxyServer, then hands its thread to the scheduler.
 * A self-rescheduling check stops the scheduler when the socket is gone or no keepalive has
 * arrived for a minute, after which Main shuts everything down. SystemProxyServer wires each
 * feature controller to the one socket and buffers debug output until the connection exists. After
 * that it forwards most categories of debug output to the remote side.
 */
using Velletra.Base.Collections;
using Velletra.Base.Core;
using Velletra.Base.Net;
using Velletra.Base.Scheduler;
using Velletra.Comm.Comm;
using Velletra.RtcCommon;
using Velletra.SystemProxy;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SystemProxyRemote
{
    public class SystemProxyRemote
    {
        private static Scheduler scheduler;
        private static SystemProxyServer sps;

        /// <summary>
        /// One minute without a keepalive counts as a dead connection.
        /// </summary>
        private static TimeSpan deadSystemTimeout = new TimeSpan(0,0,1,0);
        private static int Main(string[] args) {
            
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            
            SslFixery.Fix();

            int listenerPort = SystemProxyProtocol.ListenPortTCP;
            // Given one or two values, the first is the port: {"5000"} connects to 5000 with no
            // logger, and {"5000","x"} also builds a logger from "x". Three values keep the
            // default port but still build the logger from the second value. A non-numeric port
            // makes Int32.Parse throw.
            if (args.Length >= 1 && args.Length <= 2) {
                listenerPort = Int32.Parse(args[0]);
            }
            
            if (args.Length > 1)
            {
                var dol = new DebugOutputLogger(args[1], true);
                dol.LogCategory("print");
                dol.LogCategory("warning");
                dol.LogCategory("error");
                dol.LogCategory("info");
                dol.LogCategory("rtc");
                dol.LogCategory("log");
                dol.LogCategory("progress");

                DebugOutput.Info("Logging enabled.");
            }

            DebugOutput.MessageEvent += (c,m) => { Console.Out.WriteLine($"{c}:\t{m}"); };
            
            // start tcp listener thread
            NetworkListener.StartListenerThread();
            
            // create Scheduler
            scheduler = new Scheduler();

            // create new proxyserver obj
            sps = new SystemProxyServer();
            NetworkListener.ExceptionOccured += (e,msg) =>
            {
                DebugOutput.Error("Error occured: " + e.ToString());
                sps?.SendDebugOutput("error", e.ToString());
            };
            sps.Initialize(scheduler, listenerPort);

            Console.Out.WriteLine("Awaiting requests.");
            scheduler.InsertTask(reportFrequency, DoTestStillAlive, "Main");
            // Blocks until StopSchedulerThread is called, which DoTestStillAlive does.
            scheduler.ConsumeCurrentThreadForScheduling();
            
            // Shutdown may already have run in DoTestStillAlive; its null checks let this second
            // call pass without effect.
            sps.Shutdown();
            sps = null;
            
            NetworkListener.StopListenerThread();
            return 0;
        }

        private static double reportFrequency = 0.1;
        private static void DoTestStillAlive()
        {
            // Exits when the socket failed to connect, was disposed or disconnected, or the last
            // keepalive is older than deadSystemTimeout. Otherwise the check queues itself again
            // after reportFrequency.
            if (!sps.IsRunning || DateTimeCache.UtcNow - sps.LastKeepAliveTime > deadSystemTimeout)
            {
                Console.Out.WriteLine("Exitting due to keepalive failure.");
                scheduler.StopSchedulerThread();
                sps.Shutdown();
                return;
            }
            
            scheduler.InsertTask(reportFrequency, DoTestStillAlive, "DoTestStillAlive");
        }
    }


    public class SystemProxyServer
    {
        IScheduler scheduler;
        NetGlobSocketTCP socket;

        public FileThumbnailImageLoader ThumbnailLoader { get; private set; }
        public ServerVoiceController VoiceManager { get; private set; }
        public RtcSystemFromProxy RtcSystemFromProxy { get; private set; }
        public CapturerFromProxy CapturerFromProxy { get; private set; }
        public FileBrowserController FileBrowserController { get; private set; }

        /// <summary>
        /// False once ShutdownSocket or a failed ConnectTo has nulled the socket.
        /// </summary>
        public bool IsRunning => socket != null && socket.Socket.Connected;
        public DateTime LastKeepAliveTime { get;private set; }

        public void Initialize(IScheduler scheduler, int listenerPort)
        {
            this.scheduler = scheduler;
            LastKeepAliveTime = DateTimeCache.UtcNow;
            
            // we may have debug outputs that occured before we were able to connect to server
            var queuedMessages = new List<Pair<string, string>>();
            // Messages logged before the connection exists are buffered and replayed in order once
            // ConnectTo succeeds.
            DebugOutput.MessageEventDelegate trackDebugMessages = (c, m) =>
            {
                queuedMessages.Add(new Pair<string, string>(c, m));
            };
            DebugOutput.MessageEvent += trackDebugMessages;
            
            // add our remoting object
            socket = new NetGlobSocketTCP(SystemProxyProtocol.ProtocolNetGlobs);

            VoiceManager = new ServerVoiceController(socket);
            // The RTC system is built through a factory; its local and remote media receive the
            // negated audio and video enabled flags of the requested mode together with aec.
            RtcSystemFromProxy = new RtcSystemFromProxy(scheduler, socket, () =>
            {
                return new Velletra.RtcWrapper.RtcSystemWindows(scheduler,
                    (mode, aec) => new Velletra.RtcWrapper.LocalMediaImpl(!mode.IsAudioEnabled(), !mode.IsVideoEnabled(), aec),
                    (mode, aec) => new Velletra.RtcWrapper.RemoteMediaImpl(!mode.IsAudioEnabled(), !mode.IsVideoEnabled(), aec),
                    true
                    );
            });
            CapturerFromProxy = new CapturerFromProxy(new Capturer(scheduler), socket);
            FileBrowserController = new FileBrowserController(scheduler, socket);

            socket.GetReceiveEvent<CKeepAlive>().Event += Recv_KeepAlive;
            socket.GetReceiveEvent<CRequestFileThumbnail>().Event += Recv_CRequestFileThumbnail;

            socket.SocketConnectionKilled += Handle_SocketKilled;

            // connect to server!
            if (!socket.ConnectTo(System.Net.IPAddress.Loopback, listenerPort))
            {
                // After a failed connection the socket is dropped, so IsRunning is false and the
                // first keepalive check ends the process.
                socket = null;
                return;
            }
            
            // send queued debug messages
            DebugOutput.MessageEvent -= trackDebugMessages;
            queuedMessages.ForEach(p =>
            {
                SendDebugOutput(p.A, p.B);
            });
            // From here on, debug output goes straight to the remote side.
            DebugOutput.MessageEvent += SendDebugOutput;
        }

        void Recv_KeepAlive(CKeepAlive eventData, System.Net.IPAddress sourceaddress, int sourceport)
        {
            // The timestamp is written on the scheduler thread, the same thread on which the
            // keepalive check reads it.
            scheduler.InsertTaskImmediate(() => { LastKeepAliveTime = DateTimeCache.UtcNow; }, "Recv_KeepAlive");
        }

        void Handle_SocketKilled(NetGlobSocket netGlobSocket)
        {
            DebugOutput.Log("Socket Killed. Terminate.");
            // The socket is disposed at once, while the controllers are shut down later by a
            // scheduler task.
            ShutdownSocket();
            scheduler.InsertTaskImmediate(Shutdown, "Handle_SocketKilled");
        }
        
        public void Shutdown() {
            try
            {
                VoiceManager?.Shutdown();
                VoiceManager = null;
            }
            catch (Exception e)
            {
                DebugOutput.Log("Error while shutting down voice manager: " + e.ToString());
            }

            try
            {
                RtcSystemFromProxy?.Shutdown();
                RtcSystemFromProxy = null;
            }
            catch (Exception e)
            {
                DebugOutput.Log("Error while shutting down RtcSystemFromProxy: " + e.ToString());
            }

            try
            {
                ThumbnailLoader?.Dispose();
                ThumbnailLoader = null;
            }
            catch (Exception e)
            {
                DebugOutput.Log("Error while shutting down thumbnail loader: " + e.ToString());
            }

            FileBrowserController?.Shutdown();
            ShutdownSocket();
        }
        
        void ShutdownSocket()
        {
            if (socket != null)
            {
                // Locks the socket object while it is disposed and the field is cleared. A failing
                // Dispose is logged, and the field is cleared anyway.
                lock (socket)
                {
                    try
                    {
                        socket.Dispose();
                    }
                    catch (Exception e)
                    {
                        DebugOutput.Log("Error while shutting down proxy socket: " + e.ToString());
                    }

                    socket = null;
                }
            }
        }

        void Recv_CRequestFileThumbnail(CRequestFileThumbnail e, System.Net.IPAddress sourceaddress, int sourceport)
        {
            scheduler.InsertTaskImmediate(() =>
            {
                // The loader is created on the first request and reused until Shutdown disposes
                // it.
                ThumbnailLoader = ThumbnailLoader ?? new FileThumbnailImageLoader();
                var res = new SResponseFileThumbnail();
                res.AbsoluteFilename = e.AbsoluteFilename;
                res.Image = ThumbnailLoader.LoadFileThumbnail(e.AbsoluteFilename);
                socket?.SendGlob(res);
            }, "Recv_CRequestFileThumbnail");
        }

        public void SendDebugOutput(string msgType, string msgContent)
        {
            // Log, verbose and net messages are never forwarded.
            if (msgType == "log" || msgType == "verbose" || msgType == "net")
                return;

            // Sending is queued on the scheduler with zero delay instead of running on the
            // caller's thread. A socket that is null when the task runs drops the message.
            scheduler?.InsertTask(0, () =>
            {
                var debugRes = new SDebugResult();
                debugRes.debugType = msgType;
                debugRes.debugMsg = msgContent;
                socket?.SendGlob(debugRes);
            }, "SendDebugOutput");
        }
    }
}
