namespace ROAM_WebDAV_Outlook
{
    using ITHit.WebDAV.Server;
    using ITHit.WebDAV.Server.Class1;
    using ITHit.WebDAV.Server.Extensibility;
    using ROAMContentLib;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.ServiceProcess;
    using System.Threading;
    using System.Diagnostics;

    /// <summary>
    /// Process entry point and request loop: runs as a Windows service when not interactive,
    /// otherwise as a child of a parent process that supplies PipeId and ParentPID on the command
    /// line.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Managed thread ids of ListenerCallback calls still in progress; ThreadProc waits until
        /// this is empty before final cleanup, so every access must hold a lock on the list.
        /// </summary>
        static List<int> workerThreadIds = new List<int>();
        private static DavEngine engine;
        public static ILSContentProvider ContentProvider;
        /// <summary>
        /// Cleared by parent exit, by the pipe stop command or in service mode; ThreadProc's loops
        /// notice the change within about 500 ms.
        /// </summary>
        public static bool Listening { get; set; } = false;

        // A simple wrapper object so that multithreads can do thread-safe
        // increment/decrement operations on the variable.
        internal class LSThreadSafeCounter
        {
            private int count = 0;

            public void Increase()
            {
                Interlocked.Increment(ref count);
            }

            public void Decrease()
            {
                Interlocked.Decrement(ref count);
            }
            /// <summary>
            /// A plain read of the int; it may be a moment behind concurrent Increase or Decrease
            /// calls, which is enough for the shutdown polling loop.
            /// </summary>
            public int Get()
            {
                return count;
            }
        }

        public static LSThreadSafeCounter FolderItemCount = new LSThreadSafeCounter();    // counter of active folder items
        public static LSThreadSafeCounter FileItemCount = new LSThreadSafeCounter();      // counter of active file items

        private static LSNamedPipeHandler namedPipeHandler = null;
        private static bool IsServiceMode => !Environment.UserInteractive;
        private static string pipeId; // used to talk back to COM client via named pipe
        private static uint parentPID = 0;
        private static int listeningPort = 0;
        private static int minPort = 0;
        private static int maxPort = 0;
        private static int initialScanPort = 0;
        private static int delaySecondsOnExit = 0;
        private static LSROAMLogger _logger = new LSROAMLogger();
        public static string magicFolderIdFilename { get; private set; }

        /// <summary>
        /// Order matters: logging and the content provider come first because init fills the port
        /// range that listener setup uses, then config checks, then the engine, then the service or
        /// interactive run.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                InitLogging();
                var command_line_options = new LSSimpleOptions(args);
                if (!IsServiceMode)
                {
                    pipeId = command_line_options.GetStringArg("PipeId");
                    if (string.IsNullOrEmpty(pipeId))
                    {
                        throw new ArgumentException("You need to pass a PipeId command line argument");
                    }
                    var pidStr = command_line_options.GetStringArg("ParentPID");
                    if (pidStr == null)
                    {
                        throw new ArgumentException("You need to pass a ParentPID command line argument");
                    }
                    // Throws FormatException on a non-numeric or negative value; the outer catch
                    // logs it and the process exits.
                    parentPID = uint.Parse(pidStr);
                }

                // useful if debuggning and you want to be able to connect to process 
                var delaySecondsOnExitStr = command_line_options.GetStringArg("DelaySecondsOnExit");
                if (!string.IsNullOrEmpty(delaySecondsOnExitStr))
                {
                    delaySecondsOnExit = int.Parse(delaySecondsOnExitStr);
                }

                // If there are configuration data problems, we won't process anything
                // We want to catch initializatin problems befor that, so we can open a dialog and
                // request corrections, and don't even bother monitoring the Outlook process
                // Otherwise, we'll throw an exception, and when all is said and done, we might abort -
                // no opportunity for the user to fix the settings
                CheckConfigErrors();

                Init();

                if (IsServiceMode)
                {
                    Listening=false;
                    ServiceBase.Run(new Service());
                }
                else
                {
                    Listening=true;
                    // GetProcessById throws ArgumentException if the parent has already exited, so
                    // startup fails instead of serving with no owner.
                    using (Process parentProcess = Process.GetProcessById((int)parentPID))
                    {
                        parentProcess.EnableRaisingEvents = true;
                        parentProcess.Exited += ParentProcess_Exited;
                        namedPipeHandler = new LSNamedPipeHandler("ROAMWebDAV_Control-" + pipeId, handlePipeCommand);
                        // Blocks until Listening turns false and in-flight requests finish; the
                        // using block keeps parentProcess alive so its Exited event can still
                        // fire.
                        ThreadProc();
                    }
                }
            }
            catch (Exception ex)
            {
                var msg = "Could not start service\n     " + ex.Message;
                _logger.LogError(msg, ex);

                // This is just temporary, until we can see the eventLog
                if (!IsServiceMode)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            finally
            {
                // Runs on every exit path, including startup failure; the helper tolerates a null
                // provider.
                DavContext.ReleaseComObject(ref ContentProvider);
                if (delaySecondsOnExit > 0)
                {
                    // For example, DelaySecondsOnExit=30 keeps the process alive for 30000 ms
                    // after shutdown.
                    Thread.Sleep(delaySecondsOnExit * 1000);
                }
            }
        }

        private static void ParentProcess_Exited(object sender, EventArgs e)
        {
            _logger.LogDebug(DateTime.Now.ToString() + " - Parent " + parentPID.ToString() + " exited, closing WebDAV");
            Listening = false;
        }

        /// <summary>
        /// Matches only when the buffer starts with the ASCII bytes of the stop text; extra bytes
        /// after it are ignored. A buffer shorter than that text throws IndexOutOfRangeException.
        /// </summary>
        private static void handlePipeCommand(byte[] pipeBuffer)
        {
            // Check for "Stop" command
            var pipeCommandStop = "ROAM_WebDAV_Stop".ToCharArray();
            for (int i = 0; i < pipeCommandStop.Length; i++)
            {
                // Compares each byte to a char by numeric value, so only single-byte (ASCII)
                // encodings of the command can match.
                if (pipeBuffer[i] != pipeCommandStop[i])
                {
                    return;
                }
            }
            Listening = false;
        }

        private static void Init()
        {
            const string trial = "LICENSE_PLACEHOLDER";
            engine = new DavEngine
            {
                Logger = _logger,
                OutputXmlFormatting = _logger.IsDebugEnabled ? System.Xml.Formatting.Indented : System.Xml.Formatting.None,
                License = trial,
            };

            // Both handlers wrap the engine's original handler, which RegisterMethodHandler
            // returns, so they can fall back to the default GET or HEAD behaviour.
            MyCustomGetHandler getHandler = new MyCustomGetHandler();
            MyCustomGetHandler headHandler = new MyCustomGetHandler();
            getHandler.OriginalHandler = engine.RegisterMethodHandler("GET", getHandler);
            headHandler.OriginalHandler = engine.RegisterMethodHandler("HEAD", headHandler);
        }

        private static void InitLogging()
        {
            try
            {
                ContentProvider =  new LSContentProviderClass();
                var logEnabled = false;
                var debugEnabled = false;
                string loggingDir = null;
                string magicFilename = null;
                // parentPID is still 0 here because InitLogging runs before the command line is
                // parsed.
                ContentProvider.init(parentPID, ref loggingDir, ref debugEnabled, ref logEnabled, ref magicFilename, ref initialScanPort, ref minPort, ref maxPort);   // gets output logging path
                magicFolderIdFilename = magicFilename;
                if (!string.IsNullOrEmpty(loggingDir) && logEnabled)                          // updated logging for new session
                {
                    _logger.LogDirectory = loggingDir;
                    _logger.IsLoggingEnabled = true;
                    _logger.IsDebugEnabled = debugEnabled;
                }

                // The first call to any provider runs the connection thread which does not 
                // LogCallStackAndRelease... here we purposefully run that against an artifical path
                var tickleCallToSetConnection = ContentProvider.getItemByUrl("");
                DavContext.ReleaseComObject(ref tickleCallToSetConnection);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                _logger.LogError("Ignoring COMException - during initial tickle", e);
            }
            // ignore any crashes at this point
            catch (Exception e)
            {
                _logger.LogError("Ignoring Exception - during initial tickle", e);
            }
        }

        private static HttpListener CreateListenerWithPrefix(string uriPrefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(uriPrefix);

            // This string config var makes VERY little sense, but let's not touch it... 
            String suppressAuthUserCheck =
                        System.Configuration.ConfigurationManager.AppSettings["SuppressAuthUserCheck"];
            // Windows authentication is on unless the setting is exactly "true", ignoring case;
            // ValidateRequestUser reads the same setting, so the two stay in step.
            if (string.IsNullOrEmpty(suppressAuthUserCheck) ||
                            !suppressAuthUserCheck.Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                listener.AuthenticationSchemes = AuthenticationSchemes.IntegratedWindowsAuthentication;
                listener.UnsafeConnectionNtlmAuthentication = true;
            }

            listener.IgnoreWriteExceptions = true;
            // Start throws HttpListenerException when the prefix is taken, which
            // GetConfiguredListener catches to try the next port. Mono throws SocketException
            // for a port held by another process; it is reported the same way.
            try
            {
                listener.Start();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                throw new HttpListenerException(e.ErrorCode, e.Message);
            }
            Console.WriteLine("Listening on " + uriPrefix);
            return listener;
        }

        private static HttpListener GetConfiguredListener()
        {
            // On WebDAV client startup, the larger flow looks as its attempting to lock an arbitrary resource of the webdav server, 
            // but is checking whether the WebDAV server itself is running, starting it if that lock fails.
            // While high port numbers may rarely have contention, when they do, our process doesn't back off, crafts a new port, and tries again.
            String uriPrefix =
                            System.Configuration.ConfigurationManager.AppSettings["ListenerPrefix"];
            // Throws NullReferenceException if ListenerPrefix is missing; CheckConfigErrors runs
            // first to reject that case.
            if (!uriPrefix.Contains("[dyn_port]"))
            {
                return CreateListenerWithPrefix(uriPrefix);
            }
            else if (listeningPort != 0)
            {
                var desiredUri = uriPrefix.Replace("[dyn_port]", listeningPort.ToString());
                return CreateListenerWithPrefix(desiredUri);
            }

            HttpListener listener;
            if (initialScanPort != 0)
            {
                try
                {
                    listener = CreateListenerWithPrefix(uriPrefix.Replace("[dyn_port]", initialScanPort.ToString()));
                    return listener;
                }
                catch (HttpListenerException e)
                {
                    _logger.LogError("Failed to listen on last port " + initialScanPort.ToString(), e);
                }
            }

            // For now, throw dice here, so that each thread, when required to start the Listener, picks a different value from the dynamic/private range.
            // Edge cases aside, when the clients are identical processes starting at the same time, each thread selecting a random port will reduce probablilty of retries.
            var randomNumGen = new Random(WindowsIdentity.GetCurrent().Name.GetHashCode());
            // Ports are tried in random order with no repeats: for example, minPort 49152 and
            // maxPort 49155 give 4 candidates, each tried at most once. If maxPort is less than
            // minPort, Range throws.
            var numPorts = maxPort - minPort + 1;
            var candidatePorts = Enumerable.Range(minPort, numPorts).ToList();
            while (candidatePorts.Count > 0)
            {
                var portNumIndex = randomNumGen.Next(0, candidatePorts.Count);
                var portNum = candidatePorts[portNumIndex];
                candidatePorts.RemoveAt(portNumIndex);
                try
                {
                    listener = CreateListenerWithPrefix(uriPrefix.Replace("[dyn_port]", portNum.ToString()));
                    // Actual handling provided by each thread.
                }
                catch (HttpListenerException e) {
                    _logger.LogError ("Failed to listen on next port " + portNum.ToString(), e);
                    Console.WriteLine("Port in use try again " + e.ToString());
                    continue;
                }
                return listener;
            }
            Console.WriteLine("Failed to find any ports exiting ");
            _logger.LogError("Failed to find any ports ", new InvalidProgramException());
            throw new ArgumentOutOfRangeException("Failed to find any ports");
        }
        public static void ThreadProc()
        {
            var listener = GetConfiguredListener();
            if (listeningPort == 0)
            {
                // The chosen port is reported to the content provider only once; later calls reuse
                // listeningPort and take the fixed-port branch.
                listeningPort = (new Uri(listener.Prefixes.First())).Port;
                ContentProvider.setListeningPort(listeningPort);
            }

            while (Listening)
            {
                // One outstanding BeginGetContext at a time; the inner loop polls every 500 ms so
                // a change in Listening is seen even when no request arrives.
                IAsyncResult asyncResult = listener.BeginGetContext(ListenerCallback, listener);
                while (Listening)
                {
                    if (asyncResult.AsyncWaitHandle.WaitOne(500))
                    {
                        break;
                    }
                }
            }

            // Exit cleanly.
            while (true)
            {
                // Make sure any process threads have completed before running a final GC.
                // ListenerCallbacks must relinquish their thread ids prior to exiting.
                lock (workerThreadIds)
                {
                    // Holding the lock while the list is empty means no callback can register
                    // itself between this check and the release wait.
                    if (workerThreadIds.Count == 0)
                    {
                        // Folder and file wrappers presumably decrement these counters as they are
                        // finalized, so GC.Collect is run again until both reach 0. A count that
                        // never drops keeps this loop spinning.
                        while (FolderItemCount.Get() > 0 ||
                            FileItemCount.Get() > 0)
                        {
                            GC.Collect();
                            System.Threading.Thread.Sleep(50);
                        }
                        break;
                    }
                }
                Thread.Sleep(50);
            }

        }

        public static void ListenerCallback(IAsyncResult result)
        {
            lock (workerThreadIds)
            {
                // Registered before any work so shutdown cannot miss a request that has already
                // started.
                workerThreadIds.Add(Thread.CurrentThread.ManagedThreadId);
            }
            HttpListenerContext context = null;
            try
            {
                HttpListener listener = (HttpListener)result.AsyncState;
                // Call EndGetContext to complete the asynchronous operation.
                context = listener.EndGetContext(result);

                // OSXFIX: For some unkown reason we some MKCOL and PUT requests coming
                //         with an extra / on the end of the filename.
                MacOsXPreprocessor.Process(context.Request);

                // Always null, so DavContext relies on listenerContext.User for identity checks.
                IPrincipal principal = null;

                context.Response.SendChunked = false;

                // Create server context for each request.
                DavContext ctx = new DavContext(context, listener.Prefixes, principal, engine.Logger);

                // Perform requested action.
                engine.Run(ctx);
            }
            catch (Exception ex)
            {
                // A request that fails is answered 500 where the answer has not started; an
                // exception left on this pool thread would end the process.
                _logger.LogError("Failed to process request", ex);
                try { context.Response.StatusCode = 500; } catch { }
            }
            finally
            {
                if (context != null) { CloseResponse(context); }
                // We remove our thread id prior to any outbound exit codepaths
                lock (workerThreadIds)
                {
                    workerThreadIds.Remove(Thread.CurrentThread.ManagedThreadId);
                }
            }
        }

        private static void CloseResponse(HttpListenerContext context)
        {
            try
            {
                context.Response.Close();
            }
            catch
            {
                // do nothing, possible exceptions on .Dispose()
            }
        }

        private static void CheckConfigErrors()
        {
            String listenerPrefix =
                            System.Configuration.ConfigurationManager.AppSettings["ListenerPrefix"];
            if (String.IsNullOrEmpty(listenerPrefix))
            {
                throw new Exception("ListenerPrefix section is missing or invalid!");
            }
        }

        // A tiny class presenting a view on a dict of string to string, where
        // the doctionary is initialized by splitting a commmand-line to an exe,
        // using space as the delimiter.
        internal class LSSimpleOptions
        {
            /// <summary>
            /// StringDictionary already lower-cases keys, and a repeated key makes Add throw, so
            /// each option may appear only once.
            /// </summary>
            private StringDictionary dict = new StringDictionary();

            public LSSimpleOptions(string[] args)
            {
                foreach (var option in args)
                {
                    // Splits on the first '=' only, so values may contain '='. Arguments without
                    // '=' are skipped.
                    var keyValue = option.Split(new[] { '=' }, 2);
                    if (keyValue.Length == 2)
                    {
                        dict.Add(keyValue[0].ToLower(), keyValue[1].Trim('"'));
                    }
                }
            }

            public string GetStringArg(string arg)
            {
                if (dict.ContainsKey(arg.ToLower()))
                {
                    return dict[arg.ToLower()];
                }

                return null;
            }

        }
    }
}
