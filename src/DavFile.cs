using ITHit.WebDAV.Server;
using ITHit.WebDAV.Server.Acl;
using ITHit.WebDAV.Server.MicrosoftExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ITHit.WebDAV.Server.Class1;
using ITHit.WebDAV.Server.Class2;
using System.Runtime.InteropServices;

namespace ROAM_WebDAV_Outlook
{
    public class DavFile : ITHit.WebDAV.Server.Class1.IFile, ILock, IMsItem
    {
        /// <summary>
        /// The current DavContext we are operating under.
        /// </summary>
        DavContext davcontext;

        /// <summary>
        /// our fileItem we are referencing
        /// </summary>
        ROAMContentLib.ILSFileItem fileItem;

        /// <summary>
        /// This is a list of locks we statically hold as we manage it, and HAVE to manage it because Outlook is a Priss
        /// </summary>
        static Dictionary<string, List<LockInfo>> fileLocks = new Dictionary<string, List<LockInfo>>();

        /// <summary>
        /// When each lock with a timeout expires, by its token; a lock with no timeout has no entry.
        /// </summary>
        static Dictionary<string, DateTime> lockExpirations = new Dictionary<string, DateTime>();

        /// <summary>
        /// The url for this file, lower case for better comparison
        /// </summary>
        string itemUrlLower; // lower case for better comparison
        
        /// <summary>
        /// Get our fileItem
        /// </summary>
        public ROAMContentLib.ILSFileItem FileItem
        {
            get
            {
                return fileItem;
            }
        }

        /// <summary>
        /// Create a fileItem we are going to track
        /// </summary>
        /// <param name="context"></param>
        /// <param name="fileItemArg"></param>
        public DavFile(DavContext context, ROAMContentLib.ILSFileItem fileItemArg)
        {
            this.davcontext = context;
            fileItem = fileItemArg;
            // Balanced by the decrement in the finalizer. The count includes instances that are
            // unreachable but not yet finalized.
            Program.FileItemCount.Increase();
            // remember the name in lower case for rapid comparison
            itemUrlLower = this.Path.ToLower();
        }

        /// <summary>
        /// Release our comObject when we deconstruct the file
        /// </summary>
        ~DavFile()
        {
            // The COM reference is released only when the garbage collector finalizes this object,
            // not when the request ends.
            DavContext.ReleaseComObject(ref fileItem);
            Program.FileItemCount.Decrease();
        }

        /// <summary>
        /// The stored list is returned when the key exists, so removing through it changes the
        /// shared state. A missing key gives a new list that is not stored, so anything added to it
        /// is lost. Locks past their timeout are first released as Unlock releases them.
        /// </summary>
        private List<LockInfo> GetSafeLocksForItem()
        {
            lock (fileLocks) 
            {
                if (fileLocks.ContainsKey(itemUrlLower))
                {
                    foreach (var expired in fileLocks[itemUrlLower].Where(l => lockExpirations.ContainsKey(l.Token) && lockExpirations[l.Token] < DateTime.UtcNow).ToList())
                    {
                        // The expiry goes first, so the lookup inside Unlock does not release it again.
                        lockExpirations.Remove(expired.Token);
                        Unlock(expired.Token);
                    }
                }
                if (fileLocks.ContainsKey(itemUrlLower))
                {
                    return fileLocks[itemUrlLower];
                }
                else
                {
                    return new List<LockInfo>();
                }
            }
        }

        public string ContentType
        {
            get
            {
                // ContentType is derived from the name's extension through the IIS MIME table, not
                // from the stored content.
                return this.davcontext.PublicDavMethod(() =>
                {
                    // use IIS mime types definitions
                    return System.Web.MimeMapping.GetMimeMapping(Name);
                });
            }
        }
        public long ContentLength { 
            get
            {
                return davcontext.ComCall(() =>
                 {
                    return fileItem.getContentLength();
                });
            }
        }

        private void readInternal(Stream output, long startIndex, long count)
        {
            System.Runtime.InteropServices.ComTypes.IStream istream = null;
            // The stream writes the number of bytes each Read gave into this int.
            System.IntPtr readCount = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                istream = davcontext.ComCall(() => { return fileItem.getContent(); }) as System.Runtime.InteropServices.ComTypes.IStream;
                if (istream == null) { return; }
                // The stream is positioned once at startIndex, and the loop then reads up to count
                // bytes forward from there, ending early at the end of the stream.
                istream.Seek(startIndex, (int)System.IO.SeekOrigin.Begin, IntPtr.Zero);

                // chunks of 10 MB
                const int chunk_size = 10 * 1024 * 1024;

                long remaining = count;
                {
                    while (remaining > 0)
                    {
                        // Chunk sizes for 25 MB remaining are 10 MB, 10 MB and 5 MB. The int cast
                        // happens only once remaining is at most chunk_size, so it cannot
                        // overflow.
                        int to_read = (remaining > chunk_size) ? chunk_size : ((int)remaining);

                        byte[] buff = new byte[to_read];
                        istream.Read(buff, to_read, readCount);
                        int actualRead = Marshal.ReadInt32(readCount);
                        if (actualRead == 0) { break; }

                        output.Write(buff, 0, actualRead);
                        remaining -= actualRead;
                    }
                }
            }
            catch (System.Net.HttpListenerException) { }
            // Released like every other provider object: only a COM stream is released.
            finally { DavContext.ReleaseComObject(ref istream); Marshal.FreeHGlobal(readCount); }
        }

        public void Read(Stream output, long startIndex, long count)
        {
            davcontext.PublicDavMethod(() =>
            {
                // The header is added before the body is streamed, because headers cannot be set
                // once output has started.
                if (ContainsDownloadParam(davcontext.Request.RawUrl)) { AddContentDisposition(davcontext, Name); }

                davcontext.FileOperation(this, () =>
                {
                    readInternal(output, startIndex, count);
                }, Privilege.Read);
            });
        }

        /// <summary>
        /// Require a token 
        /// We let outlook lock us or any otehr program but we cannot write unless we have it
        /// </summary>
        public void RequireHasToken()
        {
            davcontext.PublicDavMethod(() =>
            {
                // With no locks on the path, any write is allowed. With locks present, one
                // matching token is enough, whether its lock is shared or exclusive.
                var allLocks = GetActiveLocks().ToList();
                if (allLocks.Count == 0) { return; }

                var clientLockTokens = davcontext.Request.ClientLockTokens;
                if (allLocks.Any(l => clientLockTokens.Contains(l.Token))) { return; }

                // this "LockedException" is a helper class in ITHIT to send the correct status code
                // see https://docs.microsoft.com/en-us/previous-versions/office/developer/exchange-server-2003/aa142918(v=exchg.65)
                throw new LockedException();
            });
        }

        public bool Write(Stream content, string contentType, long startIndex, long totalLength)
        {
            return davcontext.PublicDavMethod(() =>
            {
                // The token check runs before the temporary lock below. Otherwise the temporary
                // lock would itself be an active lock the client holds no token for.
                RequireHasToken();

                LockResult tempLockInfo = null;

                try
                {
                    // An empty name means the item is not checked out for editing, so there is no
                    // local file to write into yet.
                    string editFilename = davcontext.ComCall(() => { return fileItem.lockedFileForEditing(); });

                    // sneaky manual auto lock
                    if (string.IsNullOrEmpty(editFilename))
                    {
                        davcontext.Logger.LogDebug("Attempting to write content without an exclusive lock");

                        // This adds an entry to fileLocks and calls lockFile only when no
                        // exclusive lock exists yet. The finally block releases it by token, so a
                        // lock the client already held is never released here.
                        tempLockInfo = Lock(LockLevel.Exclusive, false, null, null);
                        editFilename = davcontext.ComCall(() => { return fileItem.lockedFileForEditing(); });

                        if (string.IsNullOrEmpty(editFilename))
                        {
                            throw new DavException("Failed to get lock file for editing", new FileNotFoundException());
                        }
                    }

                    // Bytes go into the local edit file returned by the item, not into the item
                    // itself.
                    return davcontext.FileOperation(this, () => { return writeInternal(editFilename, content, startIndex, totalLength); }, Privilege.Write);
                }
                finally
                {
                    if (tempLockInfo != null)
                    {
                        Unlock(tempLockInfo.Token);
                    }
                }
            });
        }
        
        private bool writeInternal(string editFilename, Stream content, long startIndex, long totalLength)
        {
            Stream outStream = new FileStream(editFilename, FileMode.Open, FileAccess.ReadWrite);
            using (outStream)
            {
                // The file is resized to the full upload length on every piece. A later piece then
                // seeks inside a file that already has its final size.
                if (outStream.Length != totalLength)
                {
                    outStream.SetLength(totalLength);
                }
                // This fires only when startIndex is past totalLength, for example totalLength 100
                // and startIndex 150, which gives 412.
                if (outStream.Length < startIndex)
                {
                    throw new DavException("Previous piece of file was not uploaded.", DavStatus.PRECONDITION_FAILED);
                }
                outStream.Seek(startIndex, SeekOrigin.Begin);

                // copy content
                byte[] buffer = new byte[40 * 1024]; //for best performance,
                                                                         //set it to the file system cluster size, in our case 40 KB
                int bytesRead;
                try
                {
                    // The read size matches the 40 KB buffer. Each chunk is flushed so the edit
                    // file holds the bytes as they arrive.
                    while ((bytesRead = content.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        outStream.Write(buffer, 0, bytesRead);
                        outStream.Flush();
                    }
                }
                catch (System.Net.HttpListenerException) { return false; }
            }

            return true;
        }

        public string Etag
        {
            get
            {
                return davcontext.ComCall(() => { return fileItem.getEtag(); });
            }
        }

        public string Name
        {
            get
            {
                return davcontext.ComCall(() => { return fileItem.getName(); });
            }
        }

        public DateTime Created
        {
            get
            {
                return davcontext.ComCall(() => { return fileItem.getCreated(); });
            }
        }

        public DateTime Modified
        {
            get
            {
                return davcontext.ComCall(() => { return fileItem.getModified(); });
            }
        }

        public void CopyTo(IItemCollection destFolder, string destName, bool deep, MultistatusException multistatus)
        {
            davcontext.PublicDavMethod(() =>
            {
                // using our FileOperation helper
                davcontext.FileOperation(() =>
                {
                    copyToInternal(destFolder, destName, multistatus);
                });
            });
        }

        /// <summary>
        /// Copy ourselve to a new folder
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="destName"></param>
        /// <param name="multistatus"></param>
        private void copyToInternal(IItemCollection folder, string destName, MultistatusException multistatus)
        {
            // as per the docs this is required for Microsoft to avoid the copy call failing, but it's a fair ask
            DavFolder targetFolder = (DavFolder)folder;
            // Reached only when folder is null. A non-null folder of another type fails at the
            // cast above instead.
            if (targetFolder == null)
            {
                throw new DavException("Target directory doesn't exist", DavStatus.CONFLICT);
            }

            // as per the docs, we try and delete everything here
            string destPath = DavContext.CombineWebPaths(targetFolder.Path, EncodeUtil.EncodeUrlPart(destName));
            try
            {
                // An existing destination is deleted before the copy. If that delete fails, the
                // error is recorded in multistatus and the copy is skipped.
                IHierarchyItem item_to_delete = davcontext.GetHierarchyItem(destPath);
                if (item_to_delete != null) { item_to_delete.Delete(multistatus); }
            }
            catch (DavException ex)
            {
                multistatus.AddInnerException(destPath, ex);
                return;
            }
 
            // now do the actual copy
            try
            {
                davcontext.Logger.LogDebug("copying to " + destName);
                // thanks dropbox, this seems to be how I need to do this (perhaps because of propmatch?)
                if (destName.EndsWith(".url"))
                {
                    // our inner name lacks the .url at the end now
                    destName = destName.Substring(0, destName.Length - 4);

                    // does my current name (before .url) end with a dot.ext?
                    string pth = this.Name;
                    if (pth.EndsWith(".url"))
                    {
                        pth = pth.Substring(0, pth.Length - 4);
                    }

                    // get my current name's extension
                    string ext = "";
                    try
                    {
                        // LastIndexOf gives -1 when there is no dot, Substring(-1) then throws,
                        // and ext stays "".
                        ext = pth.Substring(pth.LastIndexOf('.'));
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                    }

                    // if I have one, my new name needs to have that extension
                    // this is stupid, but we authenticate file hash in the name. ugh
                    if (ext.Length > 0)
                    {
                        // With Name "a.pdf" and destName "x.pdf copy.url", the trimmed name "x.pdf
                        // copy" becomes "x copy.pdf". When ext does not occur in destName, the
                        // name stays unchanged.
                        int nxt = destName.LastIndexOf(ext);
                        if (nxt != -1)
                        {
                            destName = destName.Remove(nxt, ext.Length);
                            destName += ext;
                        }
                    }
                    // then any url extension is appended, and that must be the end
                    // in most cases no extension could not be found (email, no extension etc) and 
                    // destname is unchanged

                    davcontext.Logger.LogDebug("copying shortcut so inner name is " + destName);
                }
                
                // finally invoke our copy method
                davcontext.ComCall(() => { fileItem.copyTo(targetFolder.FolderItem, destName); });
            }
            catch (UnauthorizedAccessException)
            {
                // not 100% sure if this is valid in WebDAV because the user doesnt select directories
                var exception = new NeedPrivilegesException("Not enough privileges");
                // The privilege is reported on this file's own path, not on the target folder.
                exception.AddRequiredPrivilege(Path, Privilege.Bind);
                throw exception;
            }


        }

        public void MoveTo(IItemCollection destFolder, string destName, MultistatusException multistatus)
        {
            davcontext.PublicDavMethod(() =>
            {
                // M$ clients
                RequireHasToken();

                // we are being asked to move it somewhere else
                var davDestFolder = destFolder as DavFolder;
                if (davDestFolder == null)
                {
                    throw new DavException("Failed to locate our folder", DavStatus.INTERNAL_ERROR);
                }

                // Example: "/docs/a/b.txt/" trims to "docs/a/b.txt", giving parent "docs/a" and
                // name "b.txt". A path with no slash has parent "" and is its own name.
                string trimmedPath = this.Path.Trim(' ', '/');
                int li = trimmedPath.LastIndexOf('/');
                // this sourceParent is the cleaned up one 
                string sourceParent = "";
                string sourceName = trimmedPath;
                if (li != -1)
                {
                    sourceParent = trimmedPath.Substring(0, li);
                    sourceName = trimmedPath.Substring(li+1);
                }

                // get parent directory of the source or ""
                // quick thing - get the real names
                string destPathWide = EncodeUtil.DecodeUrlPart(davDestFolder.Path);
                // Decoded so it can be compared with destName, which is compared
                // case-insensitively further down.
                string sourceNameWide = EncodeUtil.DecodeUrlPart(sourceName);
                // only replace me if sourceParent is slightly mis-cased and then comparison logic fails as a result
                if (destPathWide.Trim('/', ' ') == EncodeUtil.DecodeUrlPart(sourceParent))
                { 
                    // rename
                    // this is the problem, is it? http://www.webdav.org/specs/rfc4918.html#rfc.section.9.9.5 ?
                    if (destName.EndsWith(".url"))
                    {
                        // The inner name never carries the ".url" suffix, so it is stripped before
                        // renaming.
                        destName = destName.Substring(0, destName.Length - 4);
                    }
                    davcontext.ComCall(() => {
                        try
                        {
                            // A same-folder move is a rename; the locks follow it below.
                            fileItem.setName(destName);
                        } catch(FileNotFoundException)
                        {
                            // A missing file during rename is reported to the client as an invalid
                            // file name, not as not-found.
                            throw davcontext.setResponseCustomMSDavError(DavContext.CustomMSDavError.InvalidFileFoldername, "Invalid rename to " + destName);
                        }
                        
                    });
                    MoveLocksToNewPath();

                    return;
                }
                // do we want to allow outlook to move files around? I don't think so...
                if (!destName.Equals(sourceNameWide, StringComparison.InvariantCultureIgnoreCase))
                {
                    // just disallow that
                    throw new DavException("Renaming files while moving folders not supported", DavStatus.FORBIDDEN);
                }


                // The locks move to the new path, where later lock lookups and unlocks look for them.
                davcontext.ComCall(() => { fileItem.moveToFolder(davDestFolder.FolderItem); MoveLocksToNewPath(); }); // ROAM doesn't care about PROPFIND response after moving the file.
            });
        }

        public void Delete(MultistatusException multistatus)
        {
            davcontext.PublicDavMethod(() =>
            {
                // M$ clients
                RequireHasToken();

                davcontext.Logger.LogDebug("deleting file " + itemUrlLower);
                // permission of item deletion is checked in parent collection
                davcontext.FileOperation(this, () => {
                    davcontext.ComCall(() => {
                            fileItem.deleteItem();
                        });
                }, Privilege.Unbind);

                // we need to remove all locks
                RemoveAllLocksForPath(itemUrlLower);

            });
        }
        public IEnumerable<PropertyValue> GetProperties(IList<PropertyName> props, bool allprop)
        {
            return new List<PropertyValue>();
        }

        public IEnumerable<PropertyName> GetPropertyNames()
        {
            return new List<PropertyName>();
        }


        public string Path
        {
            get
            {
                return davcontext.ComCall(() => { return fileItem.getPath(); });
            }
        }

        #region class1:IFile

        public void UpdateProperties(IList<PropertyValue> setProps, IList<PropertyName> delProps, MultistatusException multistatus)
        {
        }

        #endregion

        public FileAttributes GetFileAttributes()
        {
            // Files always report Archive, and ReadOnly is added from the item.
            FileAttributes attributes = FileAttributes.Archive; // default for files is Archive
            if (davcontext.ComCall(() => { return fileItem.isReadOnly(); }))
            {
                attributes |= FileAttributes.ReadOnly;
            }
            return attributes;
        }

        public void SetFileAttributes(FileAttributes value)
        {
        }

        public IEnumerable<LockInfo> GetActiveLocks()
        {
            // ToArray hands callers a snapshot, so later lock changes do not alter what they
            // enumerate.
            lock (fileLocks)
            {
                return davcontext.PublicDavMethod(() => { return GetSafeLocksForItem().ToArray(); });
            }

        }

        public LockResult Lock(LockLevel level, bool isDeep, TimeSpan? requestedTimeOut, string owner)
        {
            return davcontext.PublicDavMethod(() =>
            {

                // Shortcut items are refused with 403 before any lock is recorded or taken on the
                // item.
                if (Path.EndsWith(".url"))
                {
                    // We throw 403 Forbidden
                    // http://www.webdav.org/specs/rfc4918.html#rfc.section.9.10.7
                    // We know we can't lock .url files for now
                    throw new DavException("Can't lock shortcut files", DavStatus.FORBIDDEN);
                }

                // Create lock
                var lockInfo = new LockInfo(level, isDeep, Guid.NewGuid().ToString(), requestedTimeOut, owner, null);
                lock (fileLocks)
                {
                    // we've requested a lock, do it, expect exception
                    if (level == LockLevel.Exclusive)
                    {
                        // Only the first exclusive lock calls lockFile. Further exclusive locks on
                        // the same path are just recorded. Shared locks never call lockFile.
                        if (GetSafeLocksForItem().All(li => li.Level != LockLevel.Exclusive))
                        {
                            davcontext.Logger.LogDebug("about to lock " + itemUrlLower);
                            davcontext.ComCall(() => {
                                // lock file on ROAM
                                try
                                {
                                    fileItem.lockFile();
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    // there is super low accesslevel so we cannot lock it
                                    throw davcontext.setResponseCustomMSDavError(DavContext.CustomMSDavError.LockAccessDenied, "Access denied.");
                                }
                            });
                            davcontext.Logger.LogDebug("locked " + itemUrlLower);
                        }

                    }

                    // Add new lock 
                    if (!fileLocks.ContainsKey(itemUrlLower))
                    {
                        // Keys are the lowercased path, so URLs that differ only in case share one
                        // lock list.
                        fileLocks[itemUrlLower] = new List<LockInfo>();
                    }
                    fileLocks[itemUrlLower].Add(lockInfo);
                    if (requestedTimeOut.HasValue) { lockExpirations[lockInfo.Token] = DateTime.UtcNow + requestedTimeOut.Value; }

                }

                // Return lock information
                return new LockResult(lockInfo.Token, lockInfo.TimeOut.GetValueOrDefault(TimeSpan.MaxValue));
            });
        }

        public RefreshLockResult RefreshLock(string token, TimeSpan? requestedTimeOut)
        {
            return davcontext.PublicDavMethod(() =>
            {
                lock (fileLocks)
                {
                    foreach (var lockInfo in GetSafeLocksForItem())
                    {
                        if (lockInfo.Token == token)
                        {
                            // Omitting the requested timeout makes the lock effectively unlimited.
                            lockInfo.TimeOut = requestedTimeOut.GetValueOrDefault(TimeSpan.MaxValue);
                            if (requestedTimeOut.HasValue) { lockExpirations[token] = DateTime.UtcNow + requestedTimeOut.Value; } else { lockExpirations.Remove(token); }
                            return new RefreshLockResult(lockInfo.Level, lockInfo.IsDeep, lockInfo.TimeOut.Value, lockInfo.Owner);
                        }
                    }
                }

                //The server can return the 412 (Precondition Failed) error-response if the lock identified by the lock-token in the If header has timed-out or was removed by another principal.
                throw new DavException("RefreshLock - inconsistent locks", new InvalidOperationException());
            });
        }

        public void Unlock(string lockToken)
        {
            davcontext.PublicDavMethod(() =>
            {
                lock (fileLocks)
                {
                    foreach (var lockInfo in GetSafeLocksForItem())
                    {
                        if (lockInfo.Token == lockToken)
                        {
                            // Removing from the shared list mutates the collection being iterated,
                            // which is why the loop breaks right after.
                            fileLocks[itemUrlLower].Remove(lockInfo);
                            lockExpirations.Remove(lockToken);

                            try
                            {
                                // unlockFile runs only when the removed lock was exclusive and no
                                // other exclusive lock remains on the path.
                                if (lockInfo.Level == LockLevel.Exclusive)
                                {
                                    if (fileLocks[itemUrlLower].All(li => li.Level != LockLevel.Exclusive))
                                    {
                                        davcontext.Logger.LogDebug("about to unlock " + itemUrlLower);
                                        davcontext.ComCall(() => {
                                            fileItem.unlockFile();
                                        });
                                        davcontext.Logger.LogDebug("unlocked " + itemUrlLower);
                                    }
                                }

                            }
                            finally
                            {
                                // clean up if no locks
                                if (fileLocks[itemUrlLower].Count == 0)
                                {
                                    // This runs even if unlockFile throws, so an empty list never
                                    // stays in the dictionary after Unlock.
                                    fileLocks.Remove(itemUrlLower);
                                }
                            }

                            // Only the first lock with a matching token is removed. An unknown
                            // token does nothing and raises no error.
                            break;
                        }
                    }

                }
            });

        }

        /// <summary>
        /// After a rename or move, keys this file's locks under its new path.
        /// </summary>
        private void MoveLocksToNewPath()
        {
            lock (fileLocks)
            {
                string oldUrlLower = itemUrlLower;
                itemUrlLower = Path.ToLower();
                List<LockInfo> locks;
                if (fileLocks.TryGetValue(oldUrlLower, out locks))
                {
                    fileLocks.Remove(oldUrlLower);
                    fileLocks[itemUrlLower] = locks;
                }
            }
        }

        private void RemoveAllLocksForPath(string itemUrlLower)
        {
            lock (fileLocks)
            {
                davcontext.Logger.LogDebug("removing all locks for " + itemUrlLower);
                if (fileLocks.ContainsKey(itemUrlLower))
                {
                    // The list is emptied but the key is kept, so an empty entry stays in the
                    // dictionary.
                    fileLocks[itemUrlLower].ForEach(l => lockExpirations.Remove(l.Token));
                    fileLocks[itemUrlLower].Clear();
                }
            }
        }

        /// <summary>
        /// If this file URL contains a "?download" parameter then we are going to add a content disposition to it
        /// Used when you do save as in browser and we need to know what to call it to make it work
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        internal static bool ContainsDownloadParam(string url)
        {
            int qpos = url.IndexOf('?');
            // qpos must be above 0 and not the last character. "a?download" matches, while "a?"
            // and "?download" do not.
            if(qpos > 0 && qpos < (url.Length -1))
            {
                // Prefix matching means "download=1" and "downloadX" both count.
                return url.Substring(qpos + 1).Split('&').Any(p => p.StartsWith("download"));
            }

            return false;
        }

        /// <summary>
        /// Add a content disposition to this item
        /// </summary>
        /// <param name="name"></param>
        internal static void AddContentDisposition(DavContext context,  string name)
        {
            // internet explorer needs to use UTF8 to not mangle the file name while being downloaded
            if (context.Request.UserAgent != null && context.Request.UserAgent.Contains("MSIE"))
            {
                // Only the MSIE branch sends a file name, encoded as a URL part.
                string nm = EncodeUtil.EncodeUrlPart(name);
                context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + nm + "\"");
            }
            else
            {
                // No file name is sent, so the client derives it from the URL.
                context.Response.AddHeader("Content-Disposition", "attachment;");
                // this also affects opening, but we must have "attachment" in or the suggested filename thing doesn;t work
            }
        }
    }


}
