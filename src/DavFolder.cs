using System;
using System.Collections.Generic;
using ITHit.WebDAV.Server;
using ITHit.WebDAV.Server.Acl;
using ITHit.WebDAV.Server.Class1;

namespace ROAM_WebDAV_Outlook
{
    /// <summary>
    /// Represents a WebDAV folder.
    /// </summary>
    public class DavFolder : IFolder, ITHit.WebDAV.Server.Class2.ILock
    {
        private ROAMContentLib.ILSFolderItem folderItem;
        private DavContext davcontext;

        /// <summary>
        /// Exposed internally so a DavFolder that is the target of a move or copy can hand its raw
        /// store item to moveToFolder or copyTo.
        /// </summary>
        internal ROAMContentLib.ILSFolderItem FolderItem { get { return folderItem; } }

        public DavFolder(DavContext context, ROAMContentLib.ILSFolderItem folderItemArg)
        {
            davcontext = context;
            folderItem = folderItemArg;
            Program.FolderItemCount.Increase();
        }

        /// <summary>
        /// Each constructor call increments FolderItemCount and each finalizer decrements it, so
        /// the count covers wrappers not yet finalized, not only those in use. The store item is
        /// released only here, never when a request ends.
        /// </summary>
        ~DavFolder()
        {
            DavContext.ReleaseComObject(ref folderItem);
            Program.FolderItemCount.Decrease();
        }

        //----------------------------------------------------------------------
        //     IItemCollection
        //----------------------------------------------------------------------

        /// <summary>
        /// This method returns all child items (files, folders) of this folder.
        /// </summary>
        /// <param name="propNames">Requested property names. Not used here.</param>
        /// <returns>All child folder and files.</returns>
        public IEnumerable<IHierarchyItem> GetChildren(IList<PropertyName> propNames)
        {
            // Child folders are listed first, then files. Each enumeration is reset before reading
            // because getNextChild* continues from the last position. A null result ends the loop.
            // Every child gets a new wrapper, so a large folder adds that many to FolderItemCount.
            return davcontext.PublicDavMethod
            (() =>
            {
                List<IHierarchyItem> list = new List<IHierarchyItem>();
                davcontext.ComCall(() => folderItem.resetChildFolders());
                while ( true )
                {
                    ROAMContentLib.ILSFolderItem childFolder = davcontext.ComCall<ROAMContentLib.ILSFolderItem>(()=>
                    {
                        return folderItem.getNextChildFolder();
                    });
                    if (childFolder == null)
                        break;
                    list.Add(new DavFolder(davcontext, childFolder));
                }
                davcontext.ComCall(() => folderItem.resetChildItems());
                while ( true )
                {
                    ROAMContentLib.ILSFileItem childFile = davcontext.ComCall<ROAMContentLib.ILSFileItem>(()=>
                    {
                        return folderItem.getNextChildItem();
                    });
                    if (childFile == null)
                        break;
                    list.Add(new DavFile(davcontext, childFile));
                }

                return list;
            });
        }

        //----------------------------------------------------------------------
        //     IFolder
        //----------------------------------------------------------------------

        /// <summary>
        /// Creates new empty file.
        /// </summary>
        /// <param name="name">Name of the file.</param>
        public IFile CreateFile(string name)
        {
            return davcontext.PublicDavMethod<IFile>
            (() =>
            {
                // EndsWith here is case-sensitive, so "Link.URL" takes the ordinary file branch.
                if (name.EndsWith(".url"))
                {
                    davcontext.Logger.LogDebug("CreateFile creating shortcut " + name);

                    //Copy sometimes doesn't work, the dest folder already has the file created, which may be a shortcut
                    //Calling CreateFile and getting here, when testing copy and paste shortcut in Windows
                    string shortcutUrl;
                    // Only a PUT request carries the shortcut's own URL. Any other method reaching
                    // this point cannot build the cache key and is rejected.
                    if (davcontext.Request.HttpMethod == "PUT")
                        shortcutUrl = davcontext.Request.RawUrl; //   /welcome/favorites/google.url
                    else
                        throw DavContext.BuildInvalidProgramExceptionWhenDebugging(davcontext, "CreateFile called but couldn't get shortcut url");

                    // Cache key rule: leading slashes are removed and the key is lowercased, e.g.
                    // "/Welcome/Favorites/Google.url" becomes "welcome/favorites/google.url". Any
                    // lookup must normalise the URL the same way or it will miss.
                    shortcutUrl = shortcutUrl.TrimStart(new char[] { '/' }).ToLower();
                    davcontext.Logger.LogDebug("caching shortcut " + shortcutUrl);
                    // This branch makes no call on folderItem; the item returned is the cached
                    // DavShortcutItem.
                    DavShortcutItem fileItem = new DavShortcutItem(davcontext, shortcutUrl, Path, name);
                    DavContext.cacheShortcutItems.Add(shortcutUrl, fileItem);
                    return fileItem;
                }
                else
                {
                    davcontext.Logger.LogDebug("CreateFile " + name);

                    ROAMContentLib.ILSFileItem createdItem = davcontext.ComCall<ROAMContentLib.ILSFileItem>(() =>
                    {
                        // The store signals a rejected name with FileNotFoundException. That is
                        // turned into the InvalidFileFoldername error response; any other
                        // exception passes through to ComCall unchanged.
                        try
                        {
                            return folderItem.createFile(name);
                        }
                        catch (System.IO.FileNotFoundException)
                        {
                            throw davcontext.setResponseCustomMSDavError(DavContext.CustomMSDavError.InvalidFileFoldername, "Create invalid file " + name);
                        }
                    });
                    return new DavFile(davcontext, createdItem);
                }
            });
        }

        /// <summary>
        /// Calculates all the recursive subfolders and files of the Outlook folder to copy or move
        /// origFolder:"\docs\copythis"       destFolderPath:"\docs\folder\copythis"
        /// \docs\copythis\file.txt   => \docs\folder\copythis\file.txt
        /// \docs\copythis\folder2    => \docs\folder\copythis\folder2
        /// \docs\copythis\folder2\file2.txt   => \docs\folder\copythis\folder2\file2.txt
        /// </summary>
        /// <param name="origFolder"></param>
        /// <param name="destFolderPath"></param>
        private List<string> CalculateSubPaths(DavFolder origFolder, string destFolderPath)
        {
            // Depth-first: a folder's destination path is added before the paths of its contents,
            // so creating paths in list order always creates a parent before its children. An
            // empty folder adds only its own path.
            List<string> list = new List<string>();

            var children = origFolder.GetChildren(new List<PropertyName>());
            foreach (IHierarchyItem item in children)
            {
                var childName = item.Name;
                davcontext.Logger.LogDebug("child " + childName);
                var childDest = davcontext.ComCall<string>(() => Program.ContentProvider.combineUrlPathSegments(destFolderPath, childName));
                if (item is DavFile)
                {
                    davcontext.Logger.LogDebug("copy child item " + childDest);
                    list.Add(childDest);
                }
                else if (item is DavFolder)
                {
                    davcontext.Logger.LogDebug("copy child folder " + childDest);
                    list.Add(childDest);
                    list.AddRange(CalculateSubPaths(item as DavFolder, childDest));
                }
            }

            return list;
        }


        /// <summary>
        /// Creates new folder.
        /// </summary>
        /// <param name="name">Folder name.</param>
        public void CreateFolder(string name)
        {
            davcontext.PublicDavMethod(() =>
            {
                // An ArgumentException from the create or from combining the path is reported as a
                // DavException naming the folder.
                try
                {
                    davcontext.Logger.LogDebug("CreateFolder " + name);
                    // A rejected folder name is mapped to InvalidFileFoldername, as in CreateFile.
                    davcontext.ComCall(() =>
                    {
                        try
                        {
                            folderItem.createFolder(name);
                        }
                        catch (System.IO.FileNotFoundException)
                        {
                            throw davcontext.setResponseCustomMSDavError(DavContext.CustomMSDavError.InvalidFileFoldername, "Create invalid folder " + name);
                        }
                    });

                    davcontext.ComCall<String>(() =>
                    {
                        return Program.ContentProvider.combineUrlPathSegments(Path, name);
                    });
                }
                catch (ArgumentException e)
                {
                    throw new DavException("Unable to create folder with name " + name, e);
                }
            });
        }

        /// <summary>
        /// Deletes WebDAV folder.
        /// </summary>
        /// <param name="multistatus">Response with statuses for locked resources.per failed resource.</param>
        /// <returns>Returns list of locked resources.</returns>
        public void Delete(MultistatusException multistatus)
        {
            davcontext.PublicDavMethod(() =>
            {
                var path = Path;
                davcontext.Logger.LogDebug("deleting folder " + path);
                // The delete runs inside FileOperation with the Unbind privilege, not as a bare
                // COM call.
                davcontext.FileOperation(this, () =>
                {
                    davcontext.ComCall(() => folderItem.deleteItem());
                }, Privilege.Unbind);

            });
        }

        /// <summary>
        /// Returns item property values.
        /// </summary>
        /// <param name="props">Requested properties. This method call is only used to get the read-only properties not returned by other properties WriteProperty(item.GetProperties(item.GetPropertyNames()), item.Name);.</param>
        /// <param name="allprop">True when all the proeprties are requested. False when some properties are rrequested and those will be returned from the GetProperties call.</param>
        /// <returns></returns>
        public IEnumerable<PropertyValue> GetProperties(IList<PropertyName> props, bool allprop)
        {
            // Both properties are returned whatever props and allprop ask for. The "u" pattern
            // gives "yyyy-MM-dd HH:mm:ssZ"; replacing the space gives "yyyy-MM-ddTHH:mm:ssZ". "u"
            // does no time-zone conversion, so the Z suffix holds only if Created and Modified are
            // already UTC.
            return new List<PropertyValue>
            {
                new PropertyValue(PropertyName.CREATIONDATE, Created.ToString("u").Replace(' ', 'T')),
                new PropertyValue(PropertyName.GETLASTMODIFIED, Modified.ToString("u").Replace(' ', 'T'))
            };
        }

        /// <summary>
        /// Returns item property names.
        /// </summary>
        /// <returns>Returns list of properties.</returns>
        public IEnumerable<PropertyName> GetPropertyNames()
        {
            return new List<PropertyName>{
                PropertyName.CREATIONDATE,
                PropertyName.GETLASTMODIFIED
            };
        }

        /// <summary>
        /// Updates item properties. A property can be updated with a new value or can be removed.
        /// </summary>
        /// <param name="setProps">Properties to update. If property already exists it should be updated with the new value.</param>
        /// <param name="delProps">Properties to delete. Nonexistent properties should be ignored</param>
        /// <param name="multistatus">A response listing exception per property.</param>
        public void UpdateProperties(IList<PropertyValue> setProps, IList<PropertyName> delProps, MultistatusException multistatus)
        {
            //Outlook sends everything as read-write but setting any attribute fails.
        }


        //------------------------------------------------------------------------
        //	 IHierarchyItem
        //------------------------------------------------------------------------

        /// <summary>
        /// Returns item path.
        /// </summary>
        public string Path { get {  return davcontext.ComCall<String>(() => folderItem.getPath()); } }

        /// <summary>
        /// Moves the folder with all its subitems to another location.
        /// </summary>
        /// <param name="destFolder">Target folder.</param>
        /// <param name="destName">New folder name.</param>
        /// <param name="multistatus">Response listing failed items/subitems.</param>
        public void MoveTo(IItemCollection destFolder, string destName, MultistatusException multistatus)
        {
            davcontext.PublicDavMethod(() =>
            {
                // Only another DavFolder can be a target, because moveToFolder needs its store
                // item.
                var davDestFolder = destFolder as DavFolder;
                if (davDestFolder == null)
                {
                    throw new DavException("Missing folder", DavStatus.INTERNAL_ERROR);
                }

                // Splitting at the last slash, e.g. "/docs/a/b/" becomes "docs/a/b", with parent
                // "docs/a" and foldername "b". A top-level "docs" gives parent "" and foldername
                // "docs".
                var path = Path.Trim(new char[] { ' ', '/' });
                var lastSlashPos = path.LastIndexOf('/');
                var parent = "";
                var foldername = path;
                if (lastSlashPos != -1)
                {
                    parent = path.Substring(0, lastSlashPos);
                    foldername = path.Substring(lastSlashPos + 1);
                }

                var destPath = davDestFolder.Path;
                // The destination is decoded and trimmed the same way as parent so the two can be
                // compared directly.
                destPath = EncodeUtil.DecodeUrlPart(destPath).Trim(new char[] { ' ', '/' });
                parent = EncodeUtil.DecodeUrlPart(parent);
                foldername = EncodeUtil.DecodeUrlPart(foldername);

                // Same parent means the request is a rename. The comparison is ordinal and
                // case-sensitive, so a parent that differs only in case is treated as a move.
                if (destPath == parent)
                {
                    //renaming
                    davcontext.ComCall(() =>
                    {
                        try
                        {
                            folderItem.setName(destName);
                        }
                        catch (System.IO.FileNotFoundException)
                        {
                            throw davcontext.setResponseCustomMSDavError(DavContext.CustomMSDavError.InvalidFileFoldername, "Invalid rename to " + destName);
                        }
                    });
                }
                else
                {
                    // A move to another parent must keep the name; only the case may differ. Move
                    // and rename are never done in one request.
                    if (!destName.Equals(foldername, StringComparison.InvariantCultureIgnoreCase))
                    {
                        throw new DavException("Renaming folder while moving parent folders not supported", DavStatus.FORBIDDEN);
                    }

                    davcontext.ComCall(() => 
                        { 
                            folderItem.moveToFolder(davDestFolder.FolderItem);
                            folderItem.getPath(); //Test if no exception
                        });
                }
            });
        }

        /// <summary>
        /// Item name. Name is used to move this item and is returned in the DAV:displayname property, so WebDAV client can display readable item name.
        /// </summary>
        public string Name
        {
            get { return davcontext.ComCall<string>(() => folderItem.getName()); }
        }

        /// <summary>
        /// Item creation date.
        /// </summary>
        public DateTime Created { get { return davcontext.ComCall<DateTime>(() => folderItem.getCreated()); } }

        /// <summary>
        /// Item modification date.
        /// </summary>
        public DateTime Modified { get { return davcontext.ComCall<DateTime>(() => folderItem.getModified()); } }

        /// <summary>
        /// Copies the folder with all its subitems to another location.
        /// </summary>
        /// <param name="destFolder">Destination folder.</param>
        /// <param name="destName">Destination folder name.</param>
        /// <param name="deep">Copy folder contents recursively.</param>
        /// <param name="multistatus">Response listing failed items/subitems.</param>
        public void CopyTo(IItemCollection destFolder, string destName, bool deep, MultistatusException multistatus)
        {
            davcontext.PublicDavMethod(() =>
            {
                // A missing or foreign target folder is reported as CONFLICT, unlike MoveTo, which
                // reports INTERNAL_ERROR.
                var davDestFolder = destFolder as DavFolder;
                if (davDestFolder == null)
                {
                    throw new DavException("Target folder doesn't exist", DavStatus.CONFLICT);
                }

                // Rejects copying a folder into itself or into any folder below it, which would
                // otherwise copy into its own subtree.
                if (isRecursive(davDestFolder))
                {
                    throw new DavException("Cannot copy to subfolder", DavStatus.FORBIDDEN);
                }

                var path = Path.Trim(new char[] { ' ', '/' });
                var lastSlashPos = path.LastIndexOf('/');
                var parent = "";
                var foldername = path;
                if (lastSlashPos != -1)
                {
                    parent = path.Substring(0, lastSlashPos);
                    foldername = path.Substring(lastSlashPos + 1);
                }

                var destPath = davDestFolder.Path;
                destPath = EncodeUtil.DecodeUrlPart(destPath);
                foldername = EncodeUtil.DecodeUrlPart(foldername);

                // Copy cannot rename. destName must match the source name ignoring case.
                if (!destName.Equals(foldername, StringComparison.InvariantCultureIgnoreCase) )
                {
                    //Rename folders not supported together with copying or moving
                    throw new DavException("Renaming folder while copying folders not supported", DavStatus.FORBIDDEN);
                }

                davcontext.ComCall(()=>
                {
                    // The decoded source name is passed, not destName, so the copy keeps the
                    // source's exact casing.
                    folderItem.copyTo(davDestFolder.FolderItem, foldername);
                    folderItem.getPath();   //test if path with collision is correct
                });
            });
        }

        //------------------------------------------------------------------------
        //	ILock
        //------------------------------------------------------------------------

        /// <summary>
        /// Returns a list of active locks or an empty list when item is not locked. We didn't implement locking, so always returns an empty list for win client.
        /// </summary>
        /// <remarks>
        /// This method is used by Microsoft Webclient in a See WebDAV Protocol: Lock & Unlock
        /// http://msdn.microsoft.com/en-us/library/ff385475.aspx
        /// for more details.
        /// </remarks>
        /// <returns>Returns collection of active locks.</returns>
        public IEnumerable<ITHit.WebDAV.Server.Class2.LockInfo> GetActiveLocks()
        {
           // Nothing is recorded by Lock, so this is always empty and no request is ever refused
           // because of a lock.
           return new List<ITHit.WebDAV.Server.Class2.LockInfo>();
        }

        /// <summary>
        /// Locks the item.
        /// </summary>
        /// <remarks>
        /// This method is used by Microsoft Webclient in a See WebDAV Protocol: Lock & Unlock
        /// http://msdn.microsoft.com/en-us/library/ff385475.aspx
        /// for more details.
        /// </remarks>
        /// <param name="level">Lock level - exclusive or shared.</param>
        /// <param name="isDeep">Recursively lock all child items.</param>
        /// <param name="requestedTimeOut">Request lock timeout.</param>
        /// <param name="owner">Owner information.</param>
        /// <returns>Returns LockResult object.</returns>
        public ITHit.WebDAV.Server.Class2.LockResult Lock(ITHit.WebDAV.Server.Class2.LockLevel level, bool isDeep, TimeSpan? requestedTimeOut, string owner)
        {
            //We won't check locks by the server.
            return new ITHit.WebDAV.Server.Class2.LockResult(new Guid().ToString(), TimeSpan.MaxValue);
        }

        /// <summary>
        /// Refresh active lock expiration date.
        /// </summary>
        /// <param name="token">Lock token to update.</param>
        /// <param name="requestedTimeOut">Requested timeout.</param>
        /// <returns>Lock result.</returns>
        public ITHit.WebDAV.Server.Class2.RefreshLockResult RefreshLock(string token, TimeSpan? requestedTimeOut)
        {
            // No lock state is looked up; any token is answered as a shared, non-deep lock with
            // the requested timeout, or TimeSpan.MaxValue when none is given.
            return new ITHit.WebDAV.Server.Class2.RefreshLockResult(ITHit.WebDAV.Server.Class2.LockLevel.Shared, false, requestedTimeOut.GetValueOrDefault(TimeSpan.MaxValue), "");
        }


        /// <summary>
        /// Unlocks the item. We didn't implement locking, so nothing to do here for win client.
        /// </summary>
        /// <remarks>
        /// This method is used by Microsoft Webclient in a See WebDAV Protocol: Lock & Unlock
        /// http://msdn.microsoft.com/en-us/library/ff385475.aspx
        /// for more details.
        /// </remarks>
        /// <param name="lockToken">Lock Token</param>
        public void Unlock(string lockToken)
        {
        }


        /// <summary>
        /// Returns true if <paramref name="destFolder"/> is this folder or one of its subfolders.
        /// </summary>
        /// <param name="destFolder">Destination folder to test.</param>
        /// <returns>True - <paramref name="destFolder"/> is child of this folder, false - otherwise.</returns>
        private bool isRecursive(DavFolder destFolder)
        {
            if (destFolder == null)
            {
                throw new DavException("Missing folder", DavStatus.INTERNAL_ERROR);
            }
            // Trailing slashes are removed so "docs/a/" and "docs/a" compare equal. E.g. path
            // "docs/a" matches dest "docs/a" and "docs/a/b" but not "docs/ab", because the next
            // character must be '/'. An empty path matches every destination.
            string path = Path.TrimEnd('/');
            string destPath = destFolder.Path.TrimEnd('/');
            return destPath.StartsWith(path) &&
                (path.Length == 0 || destPath.Length == path.Length || destPath[path.Length] == '/');
        }
    }
}
