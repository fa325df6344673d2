/*
 * Answers file-browser requests that arrive on the socket by showing an open-file dialog on a
 * dedicated STA thread, then sends the chosen file names back with the request id. Each new
 * request, and Shutdown, aborts every tracked dialog thread under a lock on the controller. The
 * result is sent through the scheduler, and once Shutdown has nulled the socket that send does
 * nothing.
 */
using Velletra.Base.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Velletra.Base.Net;
using Velletra.Base.Scheduler;
using Velletra.SystemProxy;

namespace SystemProxyRemote
{
    public class FileBrowserController
    {
        private readonly IScheduler scheduler;
        private NetGlobSocketTCP socket;

        /// <summary>
        /// Dialog threads started by requests; read and changed under lock(this) by both the
        /// receive handler and Shutdown.
        /// </summary>
        private List<Thread> fbThreads = new List<Thread>();

        public FileBrowserController(IScheduler scheduler, NetGlobSocketTCP sk)
        {
            DebugOutput.Log("FBC Init");
            this.scheduler = scheduler;
            socket = sk;
            socket.GetReceiveEvent<CRequestFileBrowser>().Event += Recv_CRequestFileBrowser;
        }

        public void Shutdown()
        {
            // The socket is cleared before the aborts, so a dialog result still being posted is
            // dropped by the null-conditional send.
            socket = null;
            lock (this) {
                foreach (var t in fbThreads) t.Abort();
                fbThreads.Clear();
            }
        }

        void Recv_CRequestFileBrowser(CRequestFileBrowser r, IPAddress sourceaddress, int sourceport)
        {
            try
            {
                lock (this)
                {
                    // A new request replaces any open dialog. Errors from aborting are swallowed
                    // so the new dialog still opens.
                    foreach (var t in fbThreads) t.Abort();
                    fbThreads.Clear();
                }
            }
            catch (Exception)
            {
                // do nothing
            }
            var thread = new Thread(() =>
            {
                var dialog = new OpenFileDialog();
                dialog.Multiselect = r.multiSelect;
                dialog.InitialDirectory = string.IsNullOrWhiteSpace(r.startingDirectory) ? null : r.startingDirectory;

                // With groups Images (*.png, *.jpg) and Text (*.txt), the filter becomes "All
                // Expected Files|*.png;*.jpg;*.txt|Images|*.png;*.jpg|Text|*.txt|All Files
                // (*.*)|*.*". With one group the combined entry is left out, and with none only
                // All Files remains.
                var expectFilter = "All Expected Files|" +
                                   string.Join(";", r.fileFilters.SelectMany(ff => ff.fileFilters).Distinct().ToList());
                
                var filterStr = string.Join("|", r.fileFilters.Select(fts => fts.description + "|" + string.Join(";", fts.fileFilters)));
                
                var allFiles = "All Files (*.*)|*.*";
                
                if (r.fileFilters.Count < 1)
                    dialog.Filter = allFiles;
                else if (r.fileFilters.Count == 1)
                    dialog.Filter = filterStr + "|" + allFiles;
                else
                    dialog.Filter = expectFilter + "|" + filterStr + "|" + allFiles;

                // A zero handle shows the dialog with no owner; otherwise the raw handle from the
                // request becomes its owner window.
                var window = (r.windowHandle == 0) ? null : new WindowIntPtrHandle { Handle = new IntPtr(r.windowHandle) };
                var res = dialog.ShowDialog(window);

                var fbr = new SFileBrowserResult();
                fbr.result = (res == DialogResult.OK)
                    ? SFileBrowserResult.FileBrowserResultEnum.Ok
                    : SFileBrowserResult.FileBrowserResultEnum.Cancel;
                // File names are filled only on OK; any other dialog result sends Cancel with no
                // names.
                if (res == DialogResult.OK) fbr.filenames = dialog.FileNames.ToList();
                fbr.requestId = r.requestId;

                scheduler.InsertTaskImmediate(() => { socket?.SendGlob(fbr); }, "Recv_CRequestFileBrowser");
            });
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // This is required to have a UI occur on the same thread.
                // There is no mac or linux variant of this.
                thread.SetApartmentState(ApartmentState.STA);
            }

            thread.Name = $"File Browser Request ({r.requestId})";
            lock (this)
            {
                fbThreads.Add(thread);
            }

            thread.Start();
        }
    }

    public class WindowIntPtrHandle : IWin32Window
    {
        public IntPtr Handle { get; set; }
    }
}
