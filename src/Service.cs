using System.ServiceProcess;
using System.Threading;

namespace ROAM_WebDAV_Outlook
{
    /// <summary>
    /// The Windows service that Main runs when not interactive, under the name ServiceInstaller
    /// registers. The request loop runs on its own thread between OnStart and OnStop.
    /// </summary>
    public class Service : ServiceBase
    {
        private Thread listenerThread;

        public Service()
        {
            ServiceName = "ROAM WebDAV Outlook";
        }

        protected override void OnStart(string[] args)
        {
            Program.Listening = true;
            listenerThread = new Thread(Program.ThreadProc);
            listenerThread.Start();
        }

        /// <summary>
        /// ThreadProc returns once the requests in flight are done.
        /// </summary>
        protected override void OnStop()
        {
            Program.Listening = false;
            listenerThread.Join();
        }
    }
}
