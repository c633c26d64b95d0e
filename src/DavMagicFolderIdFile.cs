/*
 * Serves a folder's entry id as a small read-only text file, built from the folder's path and id.
 * The id's UTF-8 bytes are fixed in the constructor, and Read hands out slices of them. Write,
 * Delete, CopyTo and MoveTo all throw a 403 DavException. Property updates are accepted and
 * dropped.
 */
using ITHit.WebDAV.Server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ROAM_WebDAV_Outlook
{
    /// <summary>
    /// The invented read-only file Program.magicFolderIdFilename in a folder, whose content is the
    /// folder's entry id.
    /// </summary>
    public class DavMagicFolderIdFile : ITHit.WebDAV.Server.Class1.IFile
    {
        /// <summary>
        /// The containing folder's web path; Path appends the escaped Name to it.
        /// </summary>
        private readonly string folderPath;
        private readonly string folderEntryId;
        /// <summary>
        /// Computed once from the id, so ContentLength counts UTF-8 bytes, not characters: an id of
        /// 10 ASCII hex characters gives 10 bytes.
        /// </summary>
        private readonly byte[] content;
        /// <summary>
        /// Taken when the object is built, and both Created and Modified report it, so the times
        /// follow the instance, not the folder.
        /// </summary>
        private readonly DateTime created = DateTime.UtcNow;

        public DavMagicFolderIdFile(DavContext context, string folderPath, string folderEntryId)
        {
            this.folderPath = folderPath;
            this.folderEntryId = folderEntryId;
            content = Encoding.UTF8.GetBytes(folderEntryId);
            context.Logger.LogDebug("folder id file for " + folderPath);
        }

        public string Name { get { return Program.magicFolderIdFilename; } }
        public string Path { get { return DavContext.CombineWebPaths(folderPath, EncodeUtil.EncodeUrlPart(Name)); } }
        public DateTime Created { get { return created; } }
        public DateTime Modified { get { return created; } }
        public string ContentType { get { return "text/plain"; } }
        public long ContentLength { get { return content.Length; } }
        /// <summary>
        /// The entry id doubles as the ETag, so the tag changes only when the id does.
        /// </summary>
        public string Etag { get { return folderEntryId; } }

        public void Read(Stream output, long startIndex, long count)
        {
            // The range is cast to int and taken straight from content, so it must lie inside it:
            // for 4 bytes, start 1 with count 3 writes bytes 1 to 3.
            output.Write(content, (int)startIndex, (int)count);
        }

        public bool Write(Stream content, string contentType, long startIndex, long totalLength)
        {
            throw ReadOnlyException();
        }

        public void Delete(MultistatusException multistatus)
        {
            throw ReadOnlyException();
        }

        public void CopyTo(IItemCollection destFolder, string destName, bool deep, MultistatusException multistatus)
        {
            throw ReadOnlyException();
        }

        public void MoveTo(IItemCollection destFolder, string destName, MultistatusException multistatus)
        {
            throw ReadOnlyException();
        }

        /// <summary>
        /// Shared by every changing operation, so all of them answer 403 Forbidden with the same
        /// message.
        /// </summary>
        private DavException ReadOnlyException()
        {
            return new DavException("The folder id file is read-only", DavStatus.FORBIDDEN);
        }

        public IEnumerable<PropertyValue> GetProperties(IList<PropertyName> props, bool allprop)
        {
            return new List<PropertyValue>();
        }

        public IEnumerable<PropertyName> GetPropertyNames()
        {
            return new List<PropertyName>();
        }

        /// <summary>
        /// Keeps nothing: set and removed properties are dropped without error, and GetProperties
        /// still returns an empty list.
        /// </summary>
        public void UpdateProperties(IList<PropertyValue> setProps, IList<PropertyName> delProps, MultistatusException multistatus)
        {
        }
    }
}
