/*
 * Takes over GET and HEAD for folders, rendering the folder's children as an HTML list. Both
 * methods get the headers and length, but only GET gets the body. Any other item goes on to
 * OriginalHandler, which must be set before the first request.
 */
using ITHit.WebDAV.Server;
using ITHit.WebDAV.Server.Class1;
using ITHit.WebDAV.Server.Extensibility;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace ROAM_WebDAV_Outlook
{
    /// <summary>
    /// GET and HEAD: a folder is answered with a short HTML page linking its children (HEAD gets
    /// the headers only); anything else goes to the engine's own handler.
    /// </summary>
    public class MyCustomGetHandler : IMethodHandler
    {
        public IMethodHandler OriginalHandler { get; set; }

        public void ProcessRequest(DavContextBase context, IHierarchyItem item)
        {
            var folder = item as IFolder;
            if (folder == null)
            {
                OriginalHandler.ProcessRequest(context, item);
                return;
            }

            // The path is unescaped for display, then HTML-encoded, so "/a%20b/" shows as "/a b/".
            string title = HttpUtility.HtmlEncode(EncodeUtil.DecodeUrlPart(folder.Path));
            var page = new StringBuilder("<html><head><title>" + title + "</title></head><body><h1>" + title + "</h1><ul>");
            foreach (IHierarchyItem child in folder.GetChildren(new List<PropertyName>()))
            {
                // The href keeps the child's escaped Path, only attribute-encoded; the link text
                // is the unescaped Name.
                page.AppendFormat("<li><a href=\"{0}\">{1}</a></li>", HttpUtility.HtmlAttributeEncode(child.Path), HttpUtility.HtmlEncode(child.Name));
            }
            page.Append("</ul></body></html>");

            byte[] body = Encoding.UTF8.GetBytes(page.ToString());
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/html; charset=utf-8";
            // Set for HEAD too, so HEAD reports the size that GET would send.
            context.Response.ContentLength = body.Length;
            if (context.Request.HttpMethod == "GET")
            {
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
        }
    }
}
