using ITHit.WebDAV.Server;
using ITHit.WebDAV.Server.Extensibility;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ROAM_WebDAV_Outlook.Tests
{
    /// <summary>
    /// The program's own parts set up as Main does (content provider and logging, then the engine
    /// with its GET and HEAD handlers), the provider's root a temporary folder of this process, and a loopback
    /// listener whose requests become DavContexts as in Program.ListenerCallback.
    /// </summary>
    internal static class Server
    {
        public static readonly Type Program = typeof(DavContext).Assembly.GetType("ROAM_WebDAV_Outlook.Program");
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "roam-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        public static readonly string LogDir = Root + ".log";
        public static readonly IMethodHandler GetHandler;
        public static readonly IMethodHandler HeadHandler;
        public static readonly HttpListener Listener = new HttpListener();
        public static readonly int Port;

        static Server()
        {
            // Mono's System.Web, in a domain with no entry assembly such as the test runner's,
            // swaps the configuration system when it first reads its encoder settings, and the
            // test's appSettings are lost; the default encoder reads no settings.
            System.Web.Util.HttpEncoder.Current = System.Web.Util.HttpEncoder.Default;
            Environment.SetEnvironmentVariable("ROAM_CONTENT_ROOT", Root);
            Environment.SetEnvironmentVariable("ROAM_LOG_DIR", LogDir);
            Environment.SetEnvironmentVariable("ROAM_DEBUG", "true");
            Call("InitLogging");
            Call("Init");
            // The engine hands back the handler it replaces: Program.Init's own, put back at once.
            var engine = (DavEngine)Field("engine");
            GetHandler = engine.RegisterMethodHandler("GET", null);
            engine.RegisterMethodHandler("GET", GetHandler);
            HeadHandler = engine.RegisterMethodHandler("HEAD", null);
            engine.RegisterMethodHandler("HEAD", HeadHandler);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Listener.Prefixes.Add("http://localhost:" + Port + "/");
            Listener.Start();
        }

        public static object Call(string method, params object[] args)
        {
            return Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        public static object Field(string name)
        {
            return Program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// Writes a file under the provider's root, making its folders; returns its full path.
        /// </summary>
        public static string Put(string relative, string text)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public static string OnDisk(string relative)
        {
            return Path.Combine(Root, relative);
        }
    }

    /// <summary>
    /// One WebDAV request sent to the listener: the DavContext built for it, then the answer that
    /// the client got once the response is closed.
    /// </summary>
    internal class Request : IDisposable
    {
        private readonly Task<string> reply;
        private string answer;

        public Request(string method, string url, params string[] headers)
        {
            reply = Task.Run(() => Send(Server.Port, method, url, headers));
            HttpListenerContext listenerContext = Server.Listener.GetContext();
            MacOsXPreprocessor.Process(listenerContext.Request);
            listenerContext.Response.SendChunked = false;
            Context = new DavContext(listenerContext, Server.Listener.Prefixes, null, (ILogger)Server.Field("_logger"));
        }

        public DavContext Context { get; private set; }

        public IHierarchyItem Item(string path)
        {
            return Context.GetHierarchyItem(path);
        }

        public string Answer()
        {
            if (answer == null)
            {
                Context.ListenerContext.Response.Close();
                answer = reply.Result;
            }
            return answer;
        }

        public void Dispose()
        {
            Answer();
        }

        public static string Send(int port, string method, string url, params string[] headers)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                string text = method + " " + url + " HTTP/1.1\r\nHost: localhost:" + port + "\r\nContent-Length: 0\r\nConnection: close\r\n"
                    + string.Concat(headers.Select(h => h + "\r\n")) + "\r\n";
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
