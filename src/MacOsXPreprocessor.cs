using System;
using System.Net;
using System.Reflection;

namespace ROAM_WebDAV_Outlook
{
    /// <summary>
    /// Some clients send PUT and MKCOL with an extra '/' after the file or folder name; it is
    /// dropped from the request before the engine sees it.
    /// </summary>
    public static class MacOsXPreprocessor
    {
        public static void Process(HttpListenerRequest request)
        {
            if (request.HttpMethod != "PUT" && request.HttpMethod != "MKCOL")
            {
                return;
            }
            Uri url = request.Url;
            string path = url.AbsolutePath;
            if (path.Length <= 1 || !path.EndsWith("/"))
            {
                return;
            }

            string rawUrl = request.RawUrl;
            int queryStart = rawUrl.IndexOf('?');
            int slash = (queryStart == -1 ? rawUrl.Length : queryStart) - 1;
            string newRawUrl = rawUrl[slash] == '/' ? rawUrl.Remove(slash, 1) : rawUrl;
            var newUrl = new Uri(url.GetLeftPart(UriPartial.Authority) + path.Substring(0, path.Length - 1) + url.Query);

            // HttpListenerRequest has no setters: its private fields are found by what they hold,
            // not by a runtime's field names.
            foreach (FieldInfo field in typeof(HttpListenerRequest).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                object value = field.GetValue(request);
                if (field.FieldType == typeof(string) && rawUrl.Equals(value))
                {
                    field.SetValue(request, newRawUrl);
                }
                else if (field.FieldType == typeof(Uri) && url.Equals(value))
                {
                    field.SetValue(request, newUrl);
                }
            }
        }
    }
}
