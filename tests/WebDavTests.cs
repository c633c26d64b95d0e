/*
 * Tests the program's WebDAV content layer by calling, on each item a DavContext resolves, the
 * same methods the engine would call (GetChildren, Write, Lock, MoveTo and the like), then
 * checking the result on disk under the provider's temporary root or in the raw HTTP text the
 * client received. Every test shares the one Server setup: one Program initialisation, one logger,
 * one root folder and one loopback listener. Each test therefore works in a folder of its own
 * name. Requests are opened one after another in using blocks, so each listener context pairs with
 * the client that sent it and is closed before the next is taken.
 */
using ITHit.WebDAV.Server;
using ITHit.WebDAV.Server.Class1;
using ITHit.WebDAV.Server.Class2;
using ITHit.WebDAV.Server.MicrosoftExtensions;
using ROAMContentLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Xunit;

namespace ROAM_WebDAV_Outlook.Tests
{
    /// <summary>
    /// The engine refuses every request without a valid licence, so each test makes the calls that
    /// the engine makes on the items that DavContext resolves.
    /// </summary>
    public class WebDavTests
    {
        /// <summary>
        /// One collector instance is passed wherever Delete, MoveTo or CopyTo want a
        /// MultistatusException. No test reads it back, so sharing it across tests only matters if
        /// a call adds to it.
        /// </summary>
        private static readonly MultistatusException Multistatus = new MultistatusException();

        /// <summary>
        /// Gives the text as UTF-8 bytes for IFile.Write. The byte count passed beside it must
        /// match, as with "new" and 3, or "[InternetShortcut]" and 18.
        /// </summary>
        private static Stream Body(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// A raw answer is the status line and headers, a blank line, then the body. The body
        /// starts after the first CRLF CRLF, so "...\r\n\r\nhello" gives "hello", and a HEAD answer
        /// gives "". If the separator is missing, IndexOf gives -1 and the text from index 3 is
        /// returned.
        /// </summary>
        private static string ResponseBody(string answer)
        {
            return answer.Substring(answer.IndexOf("\r\n\r\n") + 4);
        }

        /// <summary>
        /// Fails the test unless the action throws DavException or a subclass. It returns that
        /// exception's HTTP status code, so one assertion checks both that the call failed and how.
        /// </summary>
        private static int StatusOf(Action action)
        {
            return Assert.ThrowsAny<DavException>(action).Status.Code;
        }

        /// <summary>
        /// Reads a static member of Program, public or not, trying a field first and then a
        /// property. A name that is neither leaves GetProperty returning null, and the call on it
        /// throws.
        /// </summary>
        private static object Static(string name)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            FieldInfo field = Server.Program.GetField(name, flags);
            return field != null ? field.GetValue(null) : Server.Program.GetProperty(name, flags).GetValue(null);
        }

        [Fact]
        public void LogsErrorsAndDebugLinesIntoTheProvidersLogFolder()
        {
            // The log file sits in the folder that the Server setup put in ROAM_LOG_DIR.
            string log = Path.Combine(Server.LogDir, "ROAM_WebDAV_Outlook.log");
            using (var request = new Request("LOCK", "/logged.txt"))
            {
                // A LOCK on a missing item throws, and the context logs both the error and a debug
                // line about the failed lookup. The log is read only after the using block has
                // answered the request.
                StatusOf(() => request.Item("/logged.txt"));
            }
            Assert.Contains("ERROR Throwing DavException", File.ReadAllText(log));
            Assert.Contains("DEBUG Could not find item that corresponds to path: /logged.txt", File.ReadAllText(log));

            // Without ROAM_DEBUG, Program's initialisation turns debug lines off.
            Environment.SetEnvironmentVariable("ROAM_DEBUG", null);
            // Logging is process-wide and shared by every test, so the finally block restores
            // ROAM_DEBUG and re-runs InitLogging even if an assertion fails.
            try
            {
                Server.Call("InitLogging");
                using (var request = new Request("PROPFIND", "/quiet.txt"))
                {
                    // A PROPFIND on a missing item yields null rather than throwing. Its path
                    // could reach the log only as a debug line, which is now turned off.
                    Assert.Null(request.Item("/quiet.txt"));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("ROAM_DEBUG", "true");
                Server.Call("InitLogging");
            }
            // Passes only if nothing about /quiet.txt was written while debug lines were off.
            Assert.DoesNotContain("/quiet.txt", File.ReadAllText(log));
        }

        [Fact]
        public void ResolvesUrlsToFoldersFilesAndNothing()
        {
            Server.Put("resolve/a.txt", "a");
            // The query string is ignored when resolving, so "/resolve/a.txt?x=1" still finds the
            // file. A folder path with a trailing slash gives DavFolder, and an absent file gives
            // null.
            using (var request = new Request("PROPFIND", "/resolve/a.txt?x=1"))
            {
                Assert.IsType<DavFolder>(request.Item("/resolve/"));
                Assert.IsType<DavFile>(request.Item("/resolve/a.txt?x=1"));
                Assert.Null(request.Item("/resolve/missing.txt"));
            }
        }

        [Fact]
        public void MissingItemsGive404UnderIfModifiedSinceAnd412ForLockUnlessAllowed()
        {
            // With If-Modified-Since on a missing item the lookup throws 404 instead of returning
            // null. Below, a LOCK on the same path throws 412.
            using (var request = new Request("GET", "/nothing.txt", "If-Modified-Since: Sat, 01 Aug 2026 00:00:00 GMT"))
            {
                Assert.Equal(404, StatusOf(() => request.Item("/nothing.txt")));
            }
            using (var request = new Request("LOCK", "/nothing.txt"))
            {
                Assert.Equal(412, StatusOf(() => request.Item("/nothing.txt")));
            }

            // The setting is read when the configuration loads, so it is tried in a domain whose
            // configuration also holds it.
            string config = Server.Root + ".allow.config";
            // Copies the test's own configuration and inserts the setting right after the opening
            // appSettings tag. The Replace does nothing unless that literal tag is in the file.
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("<appSettings>", "<appSettings><add key=\"AllowLockOnMissingResources\" value=\"true\" />"));
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            // Static fields belong to a domain, so inside the new domain the Server setup runs
            // afresh. That gives a separate Program, listener and port, all reading the new
            // configuration.
            AppDomain domain = AppDomain.CreateDomain("AllowLockOnMissingResources", null, setup);
            try
            {
                // AllowedLockProbe derives from MarshalByRefObject, so this is a proxy and its
                // method runs inside the new domain. Only the bool result crosses back.
                var probe = (AllowedLockProbe)domain.CreateInstanceAndUnwrap(typeof(AllowedLockProbe).Assembly.FullName, typeof(AllowedLockProbe).FullName);
                Assert.True(probe.LockOnMissingItemFindsNothing());
            }
            finally
            {
                // Unloading in finally drops the second domain's copy of the program even when the
                // assertion fails.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Public and marshalled by reference so another domain can create it by assembly and type
        /// name. With the setting on, a LOCK on a missing item resolves to null instead of throwing
        /// 412.
        /// </summary>
        public class AllowedLockProbe : MarshalByRefObject
        {
            public bool LockOnMissingItemFindsNothing()
            {
                using (var request = new Request("LOCK", "/nothing.txt"))
                {
                    return request.Item("/nothing.txt") == null;
                }
            }
        }

        [Fact]
        public void ListsAFoldersChildrenWithTheirProperties()
        {
            Server.Put("list/b.txt", "b");
            Directory.CreateDirectory(Server.OnDisk("list/a b"));
            // The listing runs in a separate non-inlined method, so no local of this frame still
            // refers to the wrappers when GC.Collect runs and their finalizers can fire.
            ListChildren();
            // Finalizing the wrappers releases their provider items, which are not COM objects
            // here, and brings the counts that Program.ThreadProc waits on back to 0.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // FolderItemCount is read by reflection, and its Get method returns the current count.
            object folderItemCount = Static("FolderItemCount");
            Assert.Equal(0, folderItemCount.GetType().GetMethod("Get").Invoke(folderItemCount, null));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ListChildren()
        {
            // Depth 1 asks for the folder and its direct children, as a client listing a folder
            // does.
            using (var request = new Request("PROPFIND", "/list/", "Depth: 1"))
            {
                var children = ((IFolder)request.Item("/list/")).GetChildren(new List<PropertyName>()).ToList();
                // Paths percent-encode the space and end folders with a slash, while Name keeps
                // the plain text. The expected order is the folder "a b" before "b.txt".
                Assert.Equal(new[] { "/list/a%20b/", "/list/b.txt" }, children.Select(c => c.Path));
                Assert.Equal(new[] { "a b", "b.txt" }, children.Select(c => c.Name));
                // The folder's first property is expected to be its creation time in UTC, as
                // yyyy-MM-ddTHH:mm:ssZ with no fraction of a second.
                string created = children[0].GetProperties(new List<PropertyName>(), true).First().Value;
                Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$", created);
            }
        }

        [Fact]
        public void ReadsAFileThroughTheGetAndHeadHandlers()
        {
            Server.Put("read/a.txt", "hello");
            using (var request = new Request("GET", "/read/a.txt"))
            {
                // The GET handler writes the whole response. Answer then closes it and returns
                // what the client read.
                Server.GetHandler.ProcessRequest(request.Context, request.Item("/read/a.txt"));
                string answer = request.Answer();
                Assert.StartsWith("HTTP/1.1 200", answer);
                Assert.Contains("ETag: ", answer);
                // A plain GET sends no Content-Disposition; only the "?download" query below adds
                // an attachment header.
                Assert.DoesNotContain("Content-Disposition", answer);
                Assert.Equal("hello", ResponseBody(answer));
            }
            using (var request = new Request("HEAD", "/read/a.txt"))
            {
                Server.HeadHandler.ProcessRequest(request.Context, request.Item("/read/a.txt"));
                string answer = request.Answer();
                Assert.Contains("Content-Length: 5", answer);
                // HEAD sends the same Content-Length as GET, 5 for "hello", but no body.
                Assert.Equal("", ResponseBody(answer));
            }
            using (var request = new Request("GET", "/read/a.txt?download"))
            {
                Server.GetHandler.ProcessRequest(request.Context, request.Item("/read/a.txt?download"));
                Assert.Contains("Content-Disposition: attachment;", request.Answer());
            }
            using (var request = new Request("GET", "/read/a.txt"))
            {
                // The stream gives fewer bytes than asked for at its end.
                var output = new MemoryStream();
                ((IFile)request.Item("/read/a.txt")).Read(output, 3, 10);
                // Read starts at offset 3 and asks for 10 bytes of the 5-byte "hello". Only 2
                // remain, so the output is "lo" and asking past the end is not an error.
                Assert.Equal("lo", Encoding.UTF8.GetString(output.ToArray()));
            }
        }

        [Fact]
        public void GetOnAFolderAnswersAPageLinkingItsChildren()
        {
            Server.Put("page/a b.txt", "a");
            using (var request = new Request("GET", "/page/"))
            {
                Server.GetHandler.ProcessRequest(request.Context, request.Item("/page/"));
                // The folder page links each child by its encoded path, while the visible text
                // keeps the plain name.
                Assert.Contains("<a href=\"/page/a%20b.txt\">a b.txt</a>", ResponseBody(request.Answer()));
            }
            using (var request = new Request("HEAD", "/page/"))
            {
                Server.HeadHandler.ProcessRequest(request.Context, request.Item("/page/"));
                string answer = request.Answer();
                Assert.Contains("Content-Type: text/html", answer);
                // HEAD on a folder answers as HTML with an empty body, matching the GET page's
                // headers.
                Assert.Equal("", ResponseBody(answer));
            }
        }

        [Fact]
        public void PutCreatesAFileAndWritesIt()
        {
            Directory.CreateDirectory(Server.OnDisk("put"));
            using (var request = new Request("PUT", "/put/new.txt"))
            {
                // PUT on a new file finds no item. The file is made through its parent folder, and
                // Write reports success with true.
                Assert.Null(request.Item("/put/new.txt"));
                IFile file = ((IFolder)request.Item("/put/")).CreateFile("new.txt");
                Assert.True(file.Write(Body("new"), "text/plain", 0, 3));
            }
            Assert.Equal("new", File.ReadAllText(Server.OnDisk("put/new.txt")));
        }

        [Fact]
        public void InvalidNamesGive502WithTheExtendedErrorHeader()
        {
            Directory.CreateDirectory(Server.OnDisk("invalid"));
            // The URL carries %5C, an encoded backslash. CreateFile is given the decoded name
            // containing it.
            using (var request = new Request("PUT", "/invalid/a%5Cb"))
            {
                Assert.Equal(502, StatusOf(() => ((IFolder)request.Item("/invalid/")).CreateFile("a\\b")));
                // The extended error header is already on the response when the 502 leaves
                // CreateFile, so the client sees it without the engine handling the exception.
                Assert.Contains("X-MSDAVEXT_Error: 589936; ", request.Answer());
            }
        }

        [Fact]
        public void WritingALockedFileNeedsTheLockToken()
        {
            Server.Put("locked/a.txt", "old");
            string token;
            using (var request = new Request("LOCK", "/locked/a.txt"))
            {
                // A null timeout is accepted, and the lock's token is kept for the later requests.
                token = ((ILock)request.Item("/locked/a.txt")).Lock(LockLevel.Exclusive, false, null, "other").Token;
            }
            using (var request = new Request("PUT", "/locked/a.txt"))
            {
                // Without the token in an If header, writing the locked file fails with 423.
                Assert.Equal(423, StatusOf(() => ((IFile)request.Item("/locked/a.txt")).Write(Body("new"), "text/plain", 0, 3)));
            }
            using (var request = new Request("PUT", "/locked/a.txt", "If: (<opaquelocktoken:" + token + ">)"))
            {
                ((IFile)request.Item("/locked/a.txt")).Write(Body("new"), "text/plain", 0, 3);
            }
            // The checked-out copy holds the new content until the lock ends.
            Assert.Equal("old", File.ReadAllText(Server.OnDisk("locked/a.txt")));
            // Unlock takes the token, and the request also carries it in Lock-Token as a client
            // would send it. Only after this is the checked-out content moved onto the file.
            using (var request = new Request("UNLOCK", "/locked/a.txt", "Lock-Token: <opaquelocktoken:" + token + ">"))
            {
                ((ILock)request.Item("/locked/a.txt")).Unlock(token);
            }
            Assert.Equal("new", File.ReadAllText(Server.OnDisk("locked/a.txt")));
        }

        [Fact]
        public void ShortcutPutIsCachedAndFoundAgain()
        {
            Directory.CreateDirectory(Server.OnDisk("links"));
            using (var request = new Request("PUT", "/links/Site.url"))
            {
                IFile link = ((IFolder)request.Item("/links/")).CreateFile("Site.url");
                // Writes the 18-byte shortcut text with an empty content type.
                link.Write(Body("[InternetShortcut]"), "", 0, 18);
            }
            // A shortcut written this way never reaches the disk; it is kept in the program's
            // cache instead.
            Assert.False(File.Exists(Server.OnDisk("links/Site.url")));
            // The URL differs in case from the cached name. With If-Modified-Since, a missing item
            // would throw 404, so getting a body shows the cache answered.
            using (var request = new Request("GET", "/links/site.url", "If-Modified-Since: Sat, 01 Aug 2026 00:00:00 GMT"))
            {
                IHierarchyItem link = request.Item("/links/Site.url");
                Server.GetHandler.ProcessRequest(request.Context, link);
                Assert.Equal("[InternetShortcut]", ResponseBody(request.Answer()));
                // Deleting the shortcut removes it from the cache, so the PROPFIND below resolves
                // nothing.
                link.Delete(Multistatus);
            }
            using (var request = new Request("PROPFIND", "/links/Site.url"))
            {
                Assert.Null(request.Item("/links/Site.url"));
            }
        }

        [Fact]
        public void MkcolCreatesAFolder()
        {
            Directory.CreateDirectory(Server.OnDisk("mk"));
            using (var request = new Request("MKCOL", "/mk/sub"))
            {
                ((IFolder)request.Item("/mk/")).CreateFolder("sub");
            }
            // MKCOL's folder is made on disk under the provider's root right away.
            Assert.True(Directory.Exists(Server.OnDisk("mk/sub")));
        }

        [Fact]
        public void DeletesAFileAndAFolder()
        {
            Server.Put("del/a.txt", "a");
            Server.Put("del/sub/b.txt", "b");
            using (var request = new Request("DELETE", "/del/a.txt"))
            {
                request.Item("/del/a.txt").Delete(Multistatus);
            }
            using (var request = new Request("DELETE", "/del/sub/"))
            {
                // A folder that still holds a file is deleted along with its contents.
                request.Item("/del/sub/").Delete(Multistatus);
            }
            Assert.Empty(Directory.GetFileSystemEntries(Server.OnDisk("del")));
        }

        [Fact]
        public void RenamesAndMovesFilesAndFolders()
        {
            Server.Put("move/a.txt", "a");
            Server.Put("move/f/x.txt", "x");
            Directory.CreateDirectory(Server.OnDisk("move/to"));
            // Each row is source, destination folder and new name. For a file and then a folder,
            // the first row renames within the same folder and the second moves under the same
            // name. Neither changes folder and name together, which the refusals test shows is
            // forbidden.
            var moves = new[]
            {
                new[] { "/move/a.txt", "/move/", "b.txt" },
                new[] { "/move/b.txt", "/move/to/", "b.txt" },
                new[] { "/move/f/", "/move/", "g" },
                new[] { "/move/g/", "/move/to/", "g" },
            };
            foreach (string[] move in moves)
            {
                using (var request = new Request("MOVE", move[0], "Destination: " + move[1] + move[2]))
                {
                    request.Item(move[0]).MoveTo((IItemCollection)request.Item(move[1]), move[2], Multistatus);
                }
            }
            // After all four moves, "to" is the only entry left in move/.
            Assert.Equal(new[] { "to" }, Directory.GetFileSystemEntries(Server.OnDisk("move")).Select(Path.GetFileName));
            Assert.True(File.Exists(Server.OnDisk("move/to/b.txt")));
            Assert.True(File.Exists(Server.OnDisk("move/to/g/x.txt")));
        }

        [Fact]
        public void CopiesAFileUnderTheShortcutNamingRuleAndAFolder()
        {
            Server.Put("copy/a.pdf", "pdf");
            Server.Put("copy/f/x.txt", "x");
            Directory.CreateDirectory(Server.OnDisk("copy/to"));
            // The requested name "x.pdf copy.url" is stored as "x copy.pdf", as the assertion
            // below checks.
            using (var request = new Request("COPY", "/copy/a.pdf", "Destination: /copy/to/x.pdf%20copy.url"))
            {
                request.Item("/copy/a.pdf").CopyTo((IItemCollection)request.Item("/copy/to/"), "x.pdf copy.url", true, Multistatus);
            }
            using (var request = new Request("COPY", "/copy/f/", "Destination: /copy/to/f/"))
            {
                // Copying a folder brings its files with it.
                request.Item("/copy/f/").CopyTo((IItemCollection)request.Item("/copy/to/"), "f", true, Multistatus);
            }
            Assert.Equal("pdf", File.ReadAllText(Server.OnDisk("copy/to/x copy.pdf")));
            Assert.Equal("x", File.ReadAllText(Server.OnDisk("copy/to/f/x.txt")));
        }

        [Fact]
        public void RefusesMovesThatRenameAndCopiesIntoThemselves()
        {
            Server.Put("refuse/a.txt", "a");
            Directory.CreateDirectory(Server.OnDisk("refuse/f/to"));
            using (var request = new Request("MOVE", "/refuse/a.txt", "Destination: /refuse/f/c.txt"))
            {
                var target = (IItemCollection)request.Item("/refuse/f/");
                // Moving a.txt into f/ as c.txt changes both folder and name, so it is refused
                // with 403.
                Assert.Equal(403, StatusOf(() => request.Item("/refuse/a.txt").MoveTo(target, "c.txt", Multistatus)));
                // Moving f/to/ up into refuse/ as "other" also changes both folder and name,
                // giving 403.
                Assert.Equal(403, StatusOf(() => request.Item("/refuse/f/to/").MoveTo((IItemCollection)request.Item("/refuse/"), "other", Multistatus)));
                // Copying folder f into its own subfolder to/ is refused with 403.
                Assert.Equal(403, StatusOf(() => request.Item("/refuse/f/").CopyTo((IItemCollection)request.Item("/refuse/f/to/"), "f", true, Multistatus)));
            }
            // Both checks show the refused calls left nothing changed on disk.
            Assert.True(File.Exists(Server.OnDisk("refuse/a.txt")));
            Assert.False(Directory.Exists(Server.OnDisk("refuse/f/to/f")));
        }

        [Fact]
        public void LocksRefreshesAndUnlocksAFileAndLocksAFolder()
        {
            Server.Put("lock/a.txt", "a");
            using (var request = new Request("LOCK", "/lock/a.txt"))
            {
                var file = (ILock)request.Item("/lock/a.txt");
                string token = file.Lock(LockLevel.Exclusive, false, TimeSpan.FromMinutes(1), "me").Token;
                Assert.Equal(token, file.GetActiveLocks().Single().Token);
                // Refreshing returns the lock with the new timeout, 5 minutes in place of 1.
                Assert.Equal(TimeSpan.FromMinutes(5), file.RefreshLock(token, TimeSpan.FromMinutes(5)).TimeOut);
                file.Unlock(token);
                Assert.Empty(file.GetActiveLocks());

                var folder = (ILock)request.Item("/lock/");
                Assert.NotNull(folder.Lock(LockLevel.Exclusive, false, null, "me").Token);
                // A folder lock hands back a token but is not listed among the folder's active
                // locks.
                Assert.Empty(folder.GetActiveLocks());

                // A lock past its timeout ends, and the file is written without a token.
                file.Lock(LockLevel.Exclusive, false, TimeSpan.FromMilliseconds(1), "me");
                // After sleeping 20 ms, the 1 ms lock has expired. The write then needs no token
                // and goes straight to the file instead of to a checked-out copy.
                Thread.Sleep(20);
                ((IFile)file).Write(Body("b"), "text/plain", 0, 1);
                Assert.Equal("b", File.ReadAllText(Server.OnDisk("lock/a.txt")));
            }

            // The lock follows its file through a rename and a move, and the unlock there ends it.
            Directory.CreateDirectory(Server.OnDisk("lock/to"));
            string moved;
            using (var request = new Request("LOCK", "/lock/a.txt"))
            {
                moved = ((ILock)request.Item("/lock/a.txt")).Lock(LockLevel.Exclusive, false, null, "me").Token;
            }
            // The If header carries the token, so both moves of the locked file are allowed within
            // this one request.
            using (var request = new Request("MOVE", "/lock/a.txt", "If: (<opaquelocktoken:" + moved + ">)"))
            {
                request.Item("/lock/a.txt").MoveTo((IItemCollection)request.Item("/lock/"), "b.txt", Multistatus);
                request.Item("/lock/b.txt").MoveTo((IItemCollection)request.Item("/lock/to/"), "b.txt", Multistatus);
                var file = (ILock)request.Item("/lock/to/b.txt");
                // After a rename and a move, the lock is found at the file's new path under the
                // same token.
                Assert.Equal(moved, file.GetActiveLocks().Single().Token);
                file.Unlock(moved);
                Assert.Empty(file.GetActiveLocks());
            }
        }

        [Fact]
        public void ShortcutAndReadOnlyFilesCannotBeLocked()
        {
            Server.Put("nolock/a.url", "[InternetShortcut]");
            File.SetAttributes(Server.Put("nolock/ro.txt", "r"), FileAttributes.ReadOnly);
            using (var request = new Request("LOCK", "/nolock/ro.txt"))
            {
                // A .url shortcut and a read-only file are each refused a lock with 403.
                Assert.Equal(403, StatusOf(() => ((ILock)request.Item("/nolock/a.url")).Lock(LockLevel.Exclusive, false, null, "me")));
                Assert.Equal(403, StatusOf(() => ((ILock)request.Item("/nolock/ro.txt")).Lock(LockLevel.Exclusive, false, null, "me")));
                // The extended error header is set on the response before the exception is thrown.
                Assert.Contains("X-MSDAVEXT_Error: 1966082; ", request.Answer());
            }
        }

        [Fact]
        public void ReportsFileAttributes()
        {
            Server.Put("attr/a.txt", "a");
            File.SetAttributes(Server.Put("attr/ro.txt", "r"), FileAttributes.ReadOnly);
            using (var request = new Request("PROPFIND", "/attr/"))
            {
                Assert.Equal(FileAttributes.Archive, ((IMsItem)request.Item("/attr/a.txt")).GetFileAttributes());
                // A read-only file reports ReadOnly added to the Archive that the plain file
                // reports.
                Assert.Equal(FileAttributes.Archive | FileAttributes.ReadOnly, ((IMsItem)request.Item("/attr/ro.txt")).GetFileAttributes());
            }
        }

        [Fact]
        public void FolderIdFileHoldsTheFoldersEntryId()
        {
            Directory.CreateDirectory(Server.OnDisk("ids"));
            // The file name comes from Program's magicFolderIdFilename. No such file is written in
            // the folder beforehand.
            string path = "/ids/" + Static("magicFolderIdFilename");
            using (var request = new Request("GET", path))
            {
                Server.GetHandler.ProcessRequest(request.Context, request.Item(path));
                string entryId = ResponseBody(request.Answer());
                // The entry id from the body, passed back to the content provider, gives the path
                // of the folder it was read from.
                Assert.Equal("/ids/", ((ILSContentProvider)Static("ContentProvider")).getFolderByEntryId(entryId).getPath());
            }
        }

        [Fact]
        public void PutAndMkcolLoseAnExtraTrailingSlash()
        {
            using (var request = new Request("PUT", "/docs/new.txt/"))
            {
                // For PUT the trailing slash is dropped both from the context's RawUrl and from
                // the listener request's Url.
                Assert.Equal("/docs/new.txt", request.Context.Request.RawUrl);
                Assert.Equal("/docs/new.txt", request.Context.ListenerContext.Request.Url.AbsolutePath);
            }
            using (var request = new Request("MKCOL", "/"))
            {
                // A bare "/" keeps its only slash, and GET below keeps its trailing slash, so only
                // the extra slash on PUT and MKCOL is removed.
                Assert.Equal("/", request.Context.Request.RawUrl);
            }
            using (var request = new Request("GET", "/docs/"))
            {
                Assert.Equal("/docs/", request.Context.Request.RawUrl);
            }
        }

        [Fact]
        public void CombineWebPathsAddsASlashOnlyWhereMissing()
        {
            // CombineWebPaths is private, so it is called by reflection.
            MethodInfo combine = typeof(DavContext).GetMethod("CombineWebPaths", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, string, object> combined = (a, b) => combine.Invoke(null, new object[] { a, b });
            Assert.Equal("a/b", combined("a", "b"));
            Assert.Equal("a/b", combined("a/", "b"));
            // A slash is added only when the first part is non-empty and lacks one. Doubled
            // slashes are not merged, and a null second part returns the first.
            Assert.Equal("a//b", combined("a/", "/b"));
            Assert.Equal("b", combined("", "b"));
            Assert.Equal("a", combined("a", null));
        }

        [Fact]
        public void StopCommandOnThePipeClearsListening()
        {
            PropertyInfo listening = Server.Program.GetProperty("Listening");
            var handlePipeCommand = (Action<byte[]>)Delegate.CreateDelegate(typeof(Action<byte[]>),
                Server.Program.GetMethod("handlePipeCommand", BindingFlags.NonPublic | BindingFlags.Static));
            // A random pipe name keeps this handler from clashing with any other pipe on the
            // machine.
            string pipeName = "ROAMWebDAV_Control-" + Guid.NewGuid().ToString("N");
            new LSNamedPipeHandler(pipeName, handlePipeCommand);
            listening.SetValue(null, true);
            try
            {
                // Listening is checked before each command: it must still be true after
                // "ROAM_WebDAV_Go" and become false after "ROAM_WebDAV_Stop".
                foreach (string command in new[] { "ROAM_WebDAV_Go", "ROAM_WebDAV_Stop" })
                {
                    Assert.True((bool)listening.GetValue(null));
                    using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                    {
                        client.Connect(5000);
                        byte[] bytes = Encoding.ASCII.GetBytes(command);
                        client.Write(bytes, 0, bytes.Length);
                    }
                    // Polls at most 40 times with a 50 ms pause, about 2 s. After Go the flag
                    // stays true, so the loop runs to its end before the next check.
                    for (int wait = 0; wait < 40 && (bool)listening.GetValue(null); wait++)
                    {
                        Thread.Sleep(50);
                    }
                }
                Assert.False((bool)listening.GetValue(null));
            }
            finally
            {
                // Listening is reset in finally so other tests do not start with the flag still
                // set.
                listening.SetValue(null, false);
            }
        }

        [Fact]
        public void ServiceListensOnAnotherPortWhenTheKeptOneIsTakenAnswersAndStops()
        {
            // This listener holds a free loopback port, and that port is written as the remembered
            // one, forcing the service to pick another.
            var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            taken.Start();
            int takenPort = ((System.Net.IPEndPoint)taken.LocalEndpoint).Port;
            string portFile = Path.Combine(Server.Root + ".state", "port");
            // File.WriteAllText creates no folders, so the ".state" folder must already exist
            // beside the root.
            File.WriteAllText(portFile, takenPort.ToString());
            Server.Call("InitLogging");
            var service = new Service();
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            try
            {
                // OnStart and OnStop are non-public on Service, so they are invoked by reflection.
                typeof(Service).GetMethod("OnStart", flags).Invoke(service, new object[] { new string[0] });
                // ThreadProc keeps the port it listens on through setListeningPort.
                for (int wait = 0; wait < 100 && File.ReadAllText(portFile) != Static("listeningPort").ToString(); wait++)
                {
                    Thread.Sleep(50);
                }
                // Polling up to 100 times 50 ms, about 5 s, gives the listening thread time to
                // choose a port and store it in the file.
                int port = (int)Static("listeningPort");
                Assert.NotEqual(0, port);
                Assert.NotEqual(takenPort, port);
                Assert.Equal(port.ToString(), File.ReadAllText(portFile));
                string answer = Request.Send(port, "GET", "/");
                // The engine itself answers, and without a valid licence it sends 500 with that
                // message. This proves the service is serving on the new port.
                Assert.StartsWith("HTTP/1.1 500", answer);
                Assert.Contains("The license is not valid.", answer);
            }
            finally
            {
                // OnStop runs even when an assertion fails, and only then is the held port
                // released.
                typeof(Service).GetMethod("OnStop", flags).Invoke(service, null);
                taken.Stop();
            }
        }
    }
}
