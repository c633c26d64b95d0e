using System;

namespace ROAM_WebDAV_Outlook
{
    /// <summary>
    /// Escaping of URL paths as the content provider writes them.
    /// </summary>
    public static class EncodeUtil
    {
        /// <summary>
        /// Escapes one path segment, '/' included.
        /// </summary>
        public static string EncodeUrlPart(string part)
        {
            return Uri.EscapeDataString(part);
        }

        /// <summary>
        /// Unescapes a whole path.
        /// </summary>
        public static string DecodeUrlPart(string path)
        {
            return Uri.UnescapeDataString(path);
        }
    }
}
