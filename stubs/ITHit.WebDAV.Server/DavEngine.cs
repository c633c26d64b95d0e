// Stand-in for the IT Hit WebDAV engine (ITHit.WebDAV.Server), which no registry serves: only the
// members that this program calls. It knows no licence key scheme, so Run refuses every request.
using ITHit.WebDAV.Server.Class1;
using ITHit.WebDAV.Server.Extensibility;
using System;
using System.Collections.Generic;
using System.Text;

namespace ITHit.WebDAV.Server
{
    public interface ILogger
    {
        void LogError(string message, Exception exception);
        void LogDebug(string message);
    }

    public class DavEngine
    {
        private readonly Dictionary<string, IMethodHandler> handlers = new Dictionary<string, IMethodHandler>
        {
            { "GET", new FileGetHandler(true) },
            { "HEAD", new FileGetHandler(false) },
        };

        public ILogger Logger { get; set; }
        public System.Xml.Formatting OutputXmlFormatting { get; set; }
        public string License { get; set; }

        /// <summary>
        /// Keeps the handler for the method and returns the one it replaces, or null.
        /// </summary>
        public IMethodHandler RegisterMethodHandler(string method, IMethodHandler handler)
        {
            IMethodHandler original;
            handlers.TryGetValue(method, out original);
            handlers[method] = handler;
            return original;
        }

        /// <summary>
        /// The engine serves only under a valid licence key, and no key is valid here: the request
        /// is answered with 500 and dispatched to no handler.
        /// </summary>
        public void Run(DavContextBase context)
        {
            const string refusal = "The license is not valid.";
            if (Logger != null)
            {
                Logger.LogDebug(context.Request.HttpMethod + " " + context.Request.RawUrl);
                Logger.LogError(refusal, new DavException(refusal, DavStatus.INTERNAL_ERROR));
            }
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(refusal);
                context.Response.StatusCode = 500;
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.ContentLength = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception)
            {
                // the client went away; nothing is left to answer
            }
        }

        /// <summary>
        /// The engine's own GET and HEAD: a file's headers, and for GET its bytes.
        /// </summary>
        private class FileGetHandler : IMethodHandler
        {
            private readonly bool withBody;

            public FileGetHandler(bool withBody)
            {
                this.withBody = withBody;
            }

            public void ProcessRequest(DavContextBase context, IHierarchyItem item)
            {
                IFile file = item as IFile;
                if (file == null)
                {
                    throw new DavException("Not found", DavStatus.NOT_FOUND);
                }
                long length = file.ContentLength;
                context.Response.StatusCode = 200;
                context.Response.ContentType = file.ContentType;
                context.Response.ContentLength = length;
                context.Response.AddHeader("ETag", file.Etag);
                context.Response.AddHeader("Last-Modified", file.Modified.ToUniversalTime().ToString("r"));
                if (withBody)
                {
                    file.Read(context.Response.OutputStream, 0, length);
                }
            }
        }
    }
}

namespace ITHit.WebDAV.Server.Extensibility
{
    public interface IMethodHandler
    {
        void ProcessRequest(DavContextBase context, IHierarchyItem item);
    }
}
