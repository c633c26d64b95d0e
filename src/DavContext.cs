using ITHit.WebDAV.Server;
using ITHit.WebDAV.Server.Acl;
using ITHit.WebDAV.Server.Class1;
using ITHit.WebDAV.Server.Extensibility;
using ITHit.WebDAV.Server.Quota;
using ROAMContentLib;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web;
using System.Threading;

namespace ROAM_WebDAV_Outlook
{
    /// <summary>
    /// Per-request context: checks that the caller is the process user, maps URLs to
    /// content-provider items, and turns COM and IO failures into DavException results.
    /// </summary>
    public class DavContext : DavContextBase
    {
        
        // Custom MS Dav Error Codes eg:    X-MSDAVEXT_Error: 589936; 'File/folder name is invalid.'
        public enum CustomMSDavError
        {
            InvalidFileFoldername = 589936,
            /// <summary>
            /// Both access-denied codes go out as 403 through setResponseCustomMSDavError;
            /// InvalidFileFoldername goes out as 502.
            /// </summary>
            AccessDenied =        917656,  // we want an HTTP 403  FORBIDDEN response
            LockAccessDenied =    1966082,  // we want an HTTP 403  FORBIDDEN response
        }

        private readonly ILogger logger;

        // http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382%28v=vs.85%29.aspx
        private const int ERROR_DISK_FULL = 112;

        private bool _allowingMissingResourceLock;
        private HttpListenerContext listenerContext;

        public HttpListenerContext ListenerContext { get { return listenerContext; } }

        /// <summary>
        /// Workaround to allow using BuildInvalidProgramExceptionWhenDebugging kind of API's when you need to throw an exception after catching one
        /// </summary>
        internal static Exception BuildInvalidProgramExceptionWhenDebugging(DavContext davcontext, string msg)
        {
            var exception = new InvalidProgramException(msg);
            return BuildInvalidProgramExceptionWhenDebugging(davcontext, msg, exception);
        }
        /// <summary>
        /// Never returns a DavException: one passed in is logged and thrown here, so callers only
        /// get back a wrapped general exception to throw.
        /// </summary>
        internal static Exception BuildInvalidProgramExceptionWhenDebugging(DavContext davcontext, string msg, Exception ex)
        {
            davcontext.logger.LogError(msg, ex);
            // WebDAV Exceptions are expected, and have internal logic
            if (ex is DavException)
            {
                throw ex;
            }

            // otherwise its a general exception
            return new DavException(msg, ex);
        }

        // cache of path to items for shortcuts ignoring case
        internal static SortedDictionary<String, DavShortcutItem> cacheShortcutItems
            = new SortedDictionary<string, DavShortcutItem>();

        /// <summary>
        /// Inserts a single '/' only when the first part lacks one: "a" + "b" gives "a/b", "a/" +
        /// "b" gives "a/b", and "a/" + "/b" gives "a//b".
        /// </summary>
        internal static String CombineWebPaths(string encodedSegment1, string encodedSegment2)
        {
            if (string.IsNullOrEmpty(encodedSegment2))
            {
                return encodedSegment1;
            }

            if (string.IsNullOrEmpty(encodedSegment1))
            {
                return encodedSegment2;
            }

            var combined = encodedSegment1;
            {
                if (combined[combined.Length-1] != '/')
                {
                    combined += '/';
                }
                combined += encodedSegment2;
            }
            return combined;
        }

        public DavContext(HttpListenerContext listenerContext, HttpListenerPrefixCollection prefixes, IPrincipal principal, ILogger logger) : base(listenerContext, prefixes)
        {
            this.logger = logger;
            this.listenerContext = listenerContext;

            _allowingMissingResourceLock = false;

            String allowingMissingResourceLock = ConfigurationManager.AppSettings["AllowLockOnMissingResources"];
            if (!string.IsNullOrEmpty(allowingMissingResourceLock))
            {
                _allowingMissingResourceLock = allowingMissingResourceLock.Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }
        }

        public ILogger Logger { get { return logger; } }

        private void ValidateRequestUser()
        {
            // This string config var makes VERY little sense, but let's not touch it... 
            String suppressAuthUserCheck =
                            System.Configuration.ConfigurationManager.AppSettings["SuppressAuthUserCheck"];
            // This check is the reverse of the listener's; with no authentication, User is null,
            // so the check must be skipped whenever authentication is off.
            if (!string.IsNullOrEmpty(suppressAuthUserCheck) &&
                            suppressAuthUserCheck.Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            var requestIdentity = listenerContext.User.Identity;
            var requestWindowsIdentity = listenerContext.User.Identity as WindowsIdentity;
            var processIdentity = WindowsIdentity.GetCurrent();

            var processIdentityStr = processIdentity.Name;
            var requestIdentityStr = requestIdentity.Name;

            var identError = string.Format("Process started as {0}, request as {1}", processIdentityStr, requestIdentityStr);
            if (requestWindowsIdentity == null)
            {
                var identityException = new DavException("Invalid request identity: " + identError, DavStatus.FORBIDDEN);
                logger.LogError(identityException.Message, identityException);
                throw identityException;
            }

            // Compares SIDs, not names, so only the same account as the running process is
            // accepted.
            if (!processIdentity.User.Equals(requestWindowsIdentity.User))
            {
                var identityException = new DavException("Invalid request identity for process: " + identError, DavStatus.FORBIDDEN);
                logger.LogError(identityException.Message, identityException);
                throw identityException;
            }
        }

        public override IHierarchyItem GetHierarchyItem(string path)
        {
            // Client has connected to engine's port - time to start processing the request
            return PublicDavMethod<IHierarchyItem>(() =>
            {
                ValidateRequestUser();

                // ignore query strings
                {
                    // cut off any query part - .NET doesnt expose it so we have to split it manually
                    int queryPartLoc = path.IndexOf('?');
                    if (queryPartLoc > -1)
                    {
                        path = path.Remove(queryPartLoc);
                    }
                }
				
                if (path.EndsWith(".url") == true &&
					listenerContext.Request.HttpMethod == "GET" && 
					listenerContext.Request.Headers.AllKeys.Contains("If-Modified-Since"))
                {
					// Dropping the conditional header makes .url GETs return full content and
					// never 304.
					listenerContext.Request.Headers.Remove("If-Modified-Since");
				}

                // check for cached shortcuts
                string key = path.ToLower();

                // The incoming path has a leading slash; our shortcuts (at least for now) don't
                // Having a slash in our cache makes our search fail., so whack this guy off...
                key = key.TrimStart('/');
                if (cacheShortcutItems.ContainsKey(key) == true)
                {
                    logger.LogDebug("found shortcut item " + path);
                    return cacheShortcutItems[key];
                }

                // There's no original item at this url, but we can use the trailing parts as token we understand,
                // and return some other item that Outlook Webdav can't see natively even when HideFolderIdDotFiles is set
                bool returnInventedItem = path.EndsWith(Program.magicFolderIdFilename);
                if (returnInventedItem)
                {
                    // If the path contains no '/', LastIndexOf returns -1 and Substring throws;
                    // the wrapper turns that into a DavException.
                    var lastBackslash = path.LastIndexOf('/');
                    path = path.Substring(0, lastBackslash);
                }

                var item = ComCall(() => { return Program.ContentProvider.getItemByUrl(path); });

                if (item is ILSFolderItem)
                {
                    DavFolder folderItem = new DavFolder(this, item as ILSFolderItem);
                    if (returnInventedItem)
                    {
                        var folderContentId = ComCall(() => { return folderItem.FolderItem.getEntryId(); });
                        return new DavMagicFolderIdFile(this, path, folderContentId);
                    }
                    return folderItem;
                }
                else if (item is ILSFileItem && !returnInventedItem)
                {
                    return new DavFile(this, item as ILSFileItem);
                }

                // item not found at target location, and we don't want a magic item
                logger.LogDebug("Could not find item that corresponds to path: " + path);

                // Short circut 404 responses for known Outlook calls that won't return with new metadata but instead break the client processing
                // This does mean that test clien requesting this header need to have it added to the if logic as well.
                if (listenerContext.Request.Headers.AllKeys.Any(i => i.Equals("If-Modified-Since", StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new DavException("File not found and bad header so 404", DavStatus.NOT_FOUND);
                }

                // Lock requests on missing resources are rejected unless AllowLockOnMissingResources is set
                if (!_allowingMissingResourceLock && listenerContext.Request.HttpMethod.Equals("LOCK", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new DavException("Failed to lock missing resource", DavStatus.PRECONDITION_FAILED);
                }

                // Null tells the engine that no item exists at the path.
                return null;
            });
        }

        internal IFile GetFileByEntryId(string entryId)
        {
            var item = ComCall(() => { return Program.ContentProvider.getFileByEntryId(entryId); });
            if (item != null)
            {
                return new DavFile(this, item);
            }
            // item not found at target location, and we don't want a magic item
            logger.LogDebug("Could not find item that corresponds to entryid: " + entryId);
            return null;
        }

        internal IFolder GetFolderByEntryId(string entryId)
        {
            var item = ComCall(() => { return Program.ContentProvider.getFolderByEntryId(entryId); });
            if (item != null)
            {
                return new DavFolder(this, item);
            }
            // item not found at target location, and we don't want a magic item
            logger.LogDebug("Could not find folder that corresponds to entryid: " + entryId);
            return null;
        }

        public DavException setResponseCustomMSDavError(CustomMSDavError davError, string headerMessage)
        {
            /* The X-MSDAVEXT_Error HTTP response header "provides additional WebDAV-related information about status codes returned by the Microsoft Web Server Extensions"
             * http://msdn.microsoft.com/en-us/library/windows/desktop/aa138876(v=exchg.65).aspx
             *  "the Microsoft WebDAV redirector client retrieves the HTTP response header X-MSDAVEXT_Error only for specific 400 and 500-class errors. 
             *  These errors are defined in the Microsoft WebDAV Protocol Extension (MS-WDV) under section 3.2.5.3"
             *  http://download.microsoft.com/documents/uk/interop/80c9680167004b4da633e5261a3d66ab/ms-wdvsoe.pdf
             *   3.2.5.3 Dealing with errors
             *   To deliver extended error information from the server to the redirector, webDAV clients SHOULD retrieve the optional HTTP response header X-MSDAVEXT_Error, defined as follows:
             *   1. The X-MSDAVEXT_Error header field name is case-insensitive.
             *   2. The X-MSDAVEXT_Error header field value MUST follow the 1#token rule specified in RFC 2616 [RFC2616].
             *   3. A token is one of the side-effect errors as specified in the [MS-WDVME].
             *   4. When WebDAV clients encounter a response whose response header includes X-MSDAVEXT_Error, the WebDAV clients SHOULD deliver the HTTP status code and message to its client. The WebDAV client MUST ignore the X-MSDAVEXT_Error response header field.
             */
            string headerContents = string.Format("{0}; {1}", (int)davError, HttpUtility.UrlEncode(headerMessage));

            base.Response.AddHeader("X-MSDAVEXT_Error", headerContents);


            return new DavException(headerMessage, davError != CustomMSDavError.InvalidFileFoldername ? DavStatus.FORBIDDEN : new DavStatus(502, "BAD GATEWAY"));
        }

        internal T FileOperation<T>(IHierarchyItem item, Func<T> func, Privilege privilege)
        {
            try
            {
                return func.Invoke();
            }
            catch (UnauthorizedAccessException)
            {
                var exception = new NeedPrivilegesException("Not enough privileges");
                exception.AddRequiredPrivilege(item.Path, privilege);
                throw exception;
            }
            catch (IOException e)
            {
                // The low 16 bits of the HRESULT hold the Win32 code; 112 means disk full, which
                // becomes 507 Insufficient Storage. Any other IO failure becomes 409 Conflict.
                if ((Marshal.GetHRForException(e) & 0xFFFF) == ERROR_DISK_FULL)
                {
                    throw new InsufficientStorageException();
                }
                throw new DavException(e.Message, DavStatus.CONFLICT);
            }
        }

        internal void FileOperation(IHierarchyItem item, Action action, Privilege privilege)
        {
            try
            {
                action.Invoke();
            }
            catch (UnauthorizedAccessException)
            {
                var exception = new NeedPrivilegesException("Not enough privileges");
                exception.AddRequiredPrivilege(item.Path, privilege);
                throw exception;
            }
            catch (IOException e)
            {
                if ((Marshal.GetHRForException(e) & 0xFFFF) == ERROR_DISK_FULL)
                {
                    throw new InsufficientStorageException();
                }
                throw new DavException(e.Message, DavStatus.CONFLICT);
            }
        }

        internal void FileOperation(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (IOException e)
            {
                if ((Marshal.GetHRForException(e) & 0xFFFF) == ERROR_DISK_FULL)
                {
                    throw new InsufficientStorageException();
                }
                throw new DavException(e.Message, DavStatus.CONFLICT);
            }
        }

        /// <summary>
        /// Every exception is turned into a DavException; the exception text and COM stack trace go
        /// into the message.
        /// </summary>
        internal void ComCall(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (DavException ex1)
            {
                logger.LogError("Rethrowing DavException", ex1);
                throw; //expected exception, rethrow
            }
            catch (COMException ex)
            {
                logger.LogError("Throwing COMException", ex);

                // convert COM Exception to DavException
                throw new DavException("COM Exception: " + ex.ErrorCode.ToString() + " - " + ex.Message + " - " + ex.StackTrace, ex);
            }
            catch (UnauthorizedAccessException)
            {
                // Adds the X-MSDAVEXT_Error header to the response as a side effect before
                // throwing the 403.
                throw this.setResponseCustomMSDavError(CustomMSDavError.AccessDenied, "Access denied.");
            }
            catch (Exception ex)
            {
                logger.LogError("Throwing Exception", ex);
                throw new DavException("COM Exception: " + ex.Message + " - " + ex.StackTrace, ex);
            }
        }

        internal T ComCall<T>(Func<T> func)
        {
            try
            {
                return func.Invoke();
            }
            catch (DavException ex1)
            {
                logger.LogError("Rethrowing DavException", ex1);
                throw; //expected exception, rethrow
            }
            catch (COMException ex)
            {
                logger.LogError("Throwing COMException", ex);

                // convert COM Exception to DavException
                throw new DavException("COM Exception: " + ex.ErrorCode.ToString() + " - " + ex.Message + " - " + ex.StackTrace, ex);
            }
            catch (UnauthorizedAccessException)
            {
                throw this.setResponseCustomMSDavError(CustomMSDavError.AccessDenied, "Access denied.");
            }
            catch (Exception ex)
            {
                logger.LogError("Throwing Exception", ex);
                throw new DavException("COM Exception: " + ex.Message + " - " + ex.StackTrace, ex);
            }
        }

        internal void PublicDavMethod(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (DavException e)
            {
                logger.LogError("Throwing DavException ", e);
                throw;
            }
            catch (Exception e)
            {
                logger.LogError("Throwing Exception", e);
                throw new DavException("Exception: " + e.Message + " - " + e.StackTrace, e);
            }
        }

        internal T PublicDavMethod<T>(Func<T> func)
        {
            try
            {
                return func.Invoke();
            }
            catch (DavException e)
            {
                logger.LogError("Throwing DavException ", e);
                throw;
            }
            catch (Exception e)
            {
                logger.LogError("Throwing Exception", e);
                throw new DavException("Exception: " + e.Message + " - " + e.StackTrace, e);
            }
        }

        /// <summary>
        /// Works on any T; only what Marshal.IsComObject reports as a COM object is released, since
        /// Marshal.ReleaseComObject throws ArgumentException for anything else.
        /// The caller's reference is always reset to default.
        /// </summary>
        internal static void ReleaseComObject<T>(ref T item)
        {
            object sendtoCom = item;
            if (sendtoCom != null && Marshal.IsComObject(sendtoCom))
            {
                Marshal.ReleaseComObject(sendtoCom);
                // This only clears the local copy; the item = default line below is what clears
                // the caller's variable.
                sendtoCom = null;
            }
            item = default(T);
        }
    }
}
