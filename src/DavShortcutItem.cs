/*
 * Keeps a shortcut's bytes in an array that each Write rebuilds from the old bytes plus the piece
 * sent, and Read copies slices of it. Delete removes the item from the shared
 * DavContext.cacheShortcutItems by shortcutUrl, so that key must match the one the cache was
 * filled with. Copy and move are refused with 403. Created is fixed at construction, while
 * Modified and the ETag move with each write.
 */
using ITHit.WebDAV.Server;
using System;
using System.Collections.Generic;
using System.IO;

namespace ROAM_WebDAV_Outlook
{
    /// <summary>
    /// A .url shortcut file held in memory: DavFolder.CreateFile makes one on PUT and caches it in
    /// DavContext.cacheShortcutItems under its lowercased URL without leading slashes.
    /// </summary>
    public class DavShortcutItem : ITHit.WebDAV.Server.Class1.IFile
    {
        private readonly DavContext davcontext;
        private readonly string shortcutUrl;
        private readonly string parentPath;
        private readonly string name;
        private readonly DateTime created = DateTime.UtcNow;
        private DateTime modified = DateTime.UtcNow;
        /// <summary>
        /// Starts empty, so a new item has ContentLength 0 until its first Write.
        /// </summary>
        private byte[] content = new byte[0];

        public DavShortcutItem(DavContext context, string shortcutUrl, string parentPath, string name)
        {
            this.davcontext = context;
            this.shortcutUrl = shortcutUrl;
            this.parentPath = parentPath;
            this.name = name;
        }

        public string Name { get { return name; } }
        public string Path { get { return DavContext.CombineWebPaths(parentPath, EncodeUtil.EncodeUrlPart(name)); } }
        public DateTime Created { get { return created; } }
        public DateTime Modified { get { return modified; } }
        /// <summary>
        /// Follows the name's extension; the contentType passed to Write is not kept.
        /// </summary>
        public string ContentType { get { return System.Web.MimeMapping.GetMimeMapping(name); } }
        public long ContentLength { get { return content.Length; } }
        /// <summary>
        /// Hex ticks of the last write, a dash, then the hex length: 300 bytes gives a tag ending
        /// in "-12c".
        /// </summary>
        public string Etag { get { return modified.Ticks.ToString("x") + "-" + content.Length.ToString("x"); } }

        public void Read(Stream output, long startIndex, long count)
        {
            output.Write(content, (int)startIndex, (int)count);
        }

        /// <summary>
        /// Keeps the piece sent at startIndex in a content of totalLength bytes.
        /// </summary>
        public bool Write(Stream content, string contentType, long startIndex, long totalLength)
        {
            davcontext.Logger.LogDebug("writing shortcut " + shortcutUrl);
            // Starts from a copy of the current bytes so a partial write keeps what was there
            // before.
            var stream = new MemoryStream();
            stream.Write(this.content, 0, this.content.Length);
            // Grows the buffer with zero bytes or cuts off old bytes past the new total: 10 old
            // bytes with totalLength 6 leaves 6.
            stream.SetLength(totalLength);
            stream.Position = startIndex;
            // Writes the sent bytes from startIndex on; if they run past totalLength the stream
            // grows again, e.g. start 4 with 5 bytes and total 6 ends with 9 bytes.
            content.CopyTo(stream);
            // The array is replaced only after the copy finishes, so a failing read of the request
            // leaves the old content in place.
            this.content = stream.ToArray();
            modified = DateTime.UtcNow;
            return true;
        }

        public void Delete(MultistatusException multistatus)
        {
            davcontext.Logger.LogDebug("deleting shortcut " + shortcutUrl);
            // Drops only the cache entry; no other storage holds the shortcut.
            DavContext.cacheShortcutItems.Remove(shortcutUrl);
        }

        public void CopyTo(IItemCollection destFolder, string destName, bool deep, MultistatusException multistatus)
        {
            throw new DavException("Shortcuts can't be copied", DavStatus.FORBIDDEN);
        }

        public void MoveTo(IItemCollection destFolder, string destName, MultistatusException multistatus)
        {
            throw new DavException("Shortcuts can't be moved", DavStatus.FORBIDDEN);
        }

        public IEnumerable<PropertyValue> GetProperties(IList<PropertyName> props, bool allprop)
        {
            return new List<PropertyValue>();
        }

        public IEnumerable<PropertyName> GetPropertyNames()
        {
            return new List<PropertyName>();
        }

        public void UpdateProperties(IList<PropertyValue> setProps, IList<PropertyName> delProps, MultistatusException multistatus)
        {
        }
    }
}
