// Stand-in for the IT Hit WebDAV engine (ITHit.WebDAV.Server): the per-request context over the
// real HttpListenerContext, with the members that this program calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace ITHit.WebDAV.Server
{
    public abstract class DavContextBase
    {
        protected DavContextBase(HttpListenerContext listenerContext, HttpListenerPrefixCollection prefixes)
        {
            Request = new DavRequest(listenerContext.Request);
            Response = new DavResponse(listenerContext.Response);
        }

        public DavRequest Request { get; private set; }
        public DavResponse Response { get; private set; }

        /// <summary>
        /// The item at the path, or null when there is none.
        /// </summary>
        public abstract IHierarchyItem GetHierarchyItem(string path);
    }

    public class DavRequest
    {
        private readonly HttpListenerRequest request;

        internal DavRequest(HttpListenerRequest request)
        {
            this.request = request;
        }

        public string HttpMethod { get { return request.HttpMethod; } }
        public string RawUrl { get { return request.RawUrl; } }
        public string UserAgent { get { return request.UserAgent; } }

        /// <summary>
        /// The lock tokens named in the If and Lock-Token headers, without the angle brackets and
        /// the opaquelocktoken: scheme.
        /// </summary>
        public IList<string> ClientLockTokens
        {
            get
            {
                string headers = request.Headers["If"] + " " + request.Headers["Lock-Token"];
                return Regex.Matches(headers, "<(?:opaquelocktoken:)?([^>]*)>")
                    .Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            }
        }
    }

    public class DavResponse
    {
        private readonly HttpListenerResponse response;

        internal DavResponse(HttpListenerResponse response)
        {
            this.response = response;
        }

        public void AddHeader(string name, string value)
        {
            response.AddHeader(name, value);
        }

        public int StatusCode { get { return response.StatusCode; } set { response.StatusCode = value; } }
        public string ContentType { get { return response.ContentType; } set { response.ContentType = value; } }
        public long ContentLength { get { return response.ContentLength64; } set { response.ContentLength64 = value; } }
        public Stream OutputStream { get { return response.OutputStream; } }
    }
}
