/*
 * Plays the app's end of the link in tests: a loopback listener on a port the system picks takes
 * the proxy's connection, and globs pass as lines of type name, a space and JSON. Start hosts a
 * SystemProxyServer in this process, handing it the port before Accept blocks for the connection,
 * then runs the scheduler on a background thread. Tests that launch the proxy as its own process
 * call Accept alone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Velletra.Base.Net;
using Velletra.Base.Scheduler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SystemProxyRemote.Tests
{
    // The app's end: a loopback listener that the proxy connects to.
    public class App : IDisposable
    {
        /// <summary>
        /// Runs once, before the first App is made, so NetworkListener's one reading thread serves
        /// the server socket of every test.
        /// </summary>
        static App()
        {
            NetworkListener.StartListenerThread();
        }

        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Scheduler scheduler = new Scheduler();
        readonly SystemProxyServer server = new SystemProxyServer();
        TcpClient client;
        StreamReader reader;

        public App()
        {
            // Started here so that Port gives the real port rather than 0.
            listener.Start();
        }

        public int Port => ((IPEndPoint) listener.LocalEndpoint).Port;

        public App Start()
        {
            server.Initialize(scheduler, Port);
            Accept();
            new Thread(scheduler.ConsumeCurrentThreadForScheduling) { IsBackground = true }.Start();
            return this;
        }

        public void Accept()
        {
            client = listener.AcceptTcpClient();
            client.ReceiveTimeout = 20000;
            reader = new StreamReader(client.GetStream());
        }

        public void Send(string line)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        // the next glob of that type that matches, passing over the others
        public JObject Expect(string type, Func<JObject, bool> match = null)
        {
            while (true)
            {
                // At the end of the stream ReadLine gives null and this throws, so the test fails
                // instead of looping.
                var line = reader.ReadLine().Split(new[] { ' ' }, 2);
                var glob = JObject.Parse(line[1]);
                if (line[0] == type && (match?.Invoke(glob) ?? true))
                    return glob;
            }
        }

        public static string Run(string program, string arguments)
        {
            return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd();
        }

        public void Dispose()
        {
            server.Shutdown();
            scheduler.StopSchedulerThread();
            client?.Close();
            listener.Stop();
        }
    }
}
