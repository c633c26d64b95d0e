// Stand-in for ROAMContentLib, the COM library that reaches Outlook on a Windows PC and can't be
// had here: it keeps the items as folders and files under a root folder on disk. Its settings
// come from environment variables (see the README); its own state (the last port, the edit
// copies of checked-out files) lives in a folder beside the root, outside the served tree.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace ROAMContentLib
{
    public class LSContentProviderClass : ILSContentProvider
    {
        internal string Root { get; private set; }
        internal string State { get; private set; }

        public void init(uint parentPID, ref string loggingDir, ref bool debugEnabled, ref bool logEnabled, ref string magicFilename, ref int initialScanPort, ref int minPort, ref int maxPort)
        {
            Root = Environment.GetEnvironmentVariable("ROAM_CONTENT_ROOT");
            if (string.IsNullOrEmpty(Root))
            {
                Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ROAMContent");
            }
            Root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar);
            State = Root + ".state";
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(State);

            string logDir = Environment.GetEnvironmentVariable("ROAM_LOG_DIR");
            if (!string.IsNullOrEmpty(logDir))
            {
                Directory.CreateDirectory(logDir);
                loggingDir = logDir;
                logEnabled = true;
                debugEnabled = "true".Equals(Environment.GetEnvironmentVariable("ROAM_DEBUG"), StringComparison.InvariantCultureIgnoreCase);
            }
            magicFilename = ".folderid";
            minPort = PortSetting("ROAM_MIN_PORT", 49152);
            maxPort = PortSetting("ROAM_MAX_PORT", 65535);
            string portFile = Path.Combine(State, "port");
            initialScanPort = File.Exists(portFile) ? int.Parse(File.ReadAllText(portFile)) : 0;
        }

        private static int PortSetting(string name, int defaultPort)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultPort : int.Parse(value);
        }

        public void setListeningPort(int port)
        {
            File.WriteAllText(Path.Combine(State, "port"), port.ToString());
        }

        /// <summary>
        /// A folder at "/" or "/a/b/" (with or without the last '/'), a file at "/a/b.txt", each
        /// segment escaped; null when nothing is there or a segment can't be a name.
        /// </summary>
        public object getItemByUrl(string url)
        {
            var segments = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
            if (!segments.All(IsValidName))
            {
                return null;
            }
            string relative = string.Join("/", segments);
            if (Directory.Exists(FullPath(relative)))
            {
                return new LSFolderItem(this, relative);
            }
            if (File.Exists(FullPath(relative)))
            {
                return new LSFileItem(this, relative);
            }
            return null;
        }

        public ILSFileItem getFileByEntryId(string entryId)
        {
            return getItemByUrl(UrlOfEntryId(entryId)) as ILSFileItem;
        }

        public ILSFolderItem getFolderByEntryId(string entryId)
        {
            return getItemByUrl(UrlOfEntryId(entryId)) as ILSFolderItem;
        }

        public string combineUrlPathSegments(string path, string name)
        {
            return (path.EndsWith("/") ? path : path + "/") + Uri.EscapeDataString(name);
        }

        /// <summary>
        /// An entry id is the hex of the item's URL path; anything that is not hex gives "".
        /// </summary>
        private static string UrlOfEntryId(string entryId)
        {
            try
            {
                var bytes = Enumerable.Range(0, entryId.Length / 2).Select(i => Convert.ToByte(entryId.Substring(2 * i, 2), 16)).ToArray();
                return Encoding.UTF8.GetString(bytes);
            }
            catch (FormatException)
            {
                return "";
            }
        }

        internal string FullPath(string relative)
        {
            return relative.Length == 0 ? Root : Path.Combine(Root, relative);
        }

        internal static bool IsValidName(string name)
        {
            return name.Length > 0 && name != "." && name != ".." && name.IndexOfAny(new[] { '/', '\\' }) == -1;
        }
    }

    /// <summary>
    /// An item at a path relative to the root, with '/' between unescaped names ("" for the root).
    /// </summary>
    internal abstract class LSItem
    {
        protected readonly LSContentProviderClass provider;
        protected string relative;

        protected LSItem(LSContentProviderClass provider, string relative)
        {
            this.provider = provider;
            this.relative = relative;
        }

        protected string FullPath { get { return provider.FullPath(relative); } }
        protected abstract FileSystemInfo Info { get; }
        protected abstract void MoveOnDisk(string from, string to);

        /// <summary>
        /// The COM library reports a name that can't be used with FileNotFoundException.
        /// </summary>
        protected static string CheckName(string name)
        {
            if (name == null || !LSContentProviderClass.IsValidName(name))
            {
                throw new FileNotFoundException("Invalid name", name);
            }
            return name;
        }

        internal string Child(string name)
        {
            return relative.Length == 0 ? name : relative + "/" + name;
        }

        protected string FullPathIn(ILSFolderItem folder, string name)
        {
            return provider.FullPath(((LSItem)folder).Child(CheckName(name)));
        }

        public string getName()
        {
            return relative.Substring(relative.LastIndexOf('/') + 1);
        }

        public string getPath()
        {
            string path = "/" + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));
            return (this is ILSFolderItem && relative.Length > 0) ? path + "/" : path;
        }

        public string getEntryId()
        {
            return string.Concat(Encoding.UTF8.GetBytes(getPath()).Select(b => b.ToString("X2")));
        }

        public DateTime getCreated()
        {
            return Info.CreationTimeUtc;
        }

        public DateTime getModified()
        {
            return Info.LastWriteTimeUtc;
        }

        public void setName(string name)
        {
            int lastSlash = relative.LastIndexOf('/');
            MoveTo(lastSlash == -1 ? CheckName(name) : relative.Substring(0, lastSlash + 1) + CheckName(name));
        }

        public void moveToFolder(ILSFolderItem folder)
        {
            MoveTo(((LSItem)folder).Child(getName()));
        }

        private void MoveTo(string newRelative)
        {
            MoveOnDisk(FullPath, provider.FullPath(newRelative));
            relative = newRelative;
        }
    }

    internal class LSFolderItem : LSItem, ILSFolderItem
    {
        private Queue<string> childFolders;
        private Queue<string> childItems;

        public LSFolderItem(LSContentProviderClass provider, string relative) : base(provider, relative)
        {
        }

        protected override FileSystemInfo Info { get { return new DirectoryInfo(FullPath); } }

        protected override void MoveOnDisk(string from, string to)
        {
            Directory.Move(from, to);
        }

        public void resetChildFolders()
        {
            childFolders = new Queue<string>(Directory.GetDirectories(FullPath).Select(Path.GetFileName).OrderBy(n => n));
        }

        public ILSFolderItem getNextChildFolder()
        {
            return childFolders.Count == 0 ? null : new LSFolderItem(provider, Child(childFolders.Dequeue()));
        }

        public void resetChildItems()
        {
            childItems = new Queue<string>(Directory.GetFiles(FullPath).Select(Path.GetFileName).OrderBy(n => n));
        }

        public ILSFileItem getNextChildItem()
        {
            return childItems.Count == 0 ? null : new LSFileItem(provider, Child(childItems.Dequeue()));
        }

        public ILSFileItem createFile(string name)
        {
            File.Create(provider.FullPath(Child(CheckName(name)))).Dispose();
            return new LSFileItem(provider, Child(name));
        }

        public void createFolder(string name)
        {
            Directory.CreateDirectory(provider.FullPath(Child(CheckName(name))));
        }

        public void copyTo(ILSFolderItem folder, string name)
        {
            CopyDirectory(FullPath, FullPathIn(folder, name));
        }

        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
            foreach (string directory in Directory.GetDirectories(from))
            {
                CopyDirectory(directory, Path.Combine(to, Path.GetFileName(directory)));
            }
        }

        public void deleteItem()
        {
            Directory.Delete(FullPath, true);
        }
    }

    internal class LSFileItem : LSItem, ILSFileItem
    {
        public LSFileItem(LSContentProviderClass provider, string relative) : base(provider, relative)
        {
        }

        protected override FileSystemInfo Info { get { return new FileInfo(FullPath); } }

        /// <summary>
        /// The checked-out copy that writes go to until unlockFile.
        /// </summary>
        private string EditPath { get { return Path.Combine(provider.State, "edit", relative); } }

        protected override void MoveOnDisk(string from, string to)
        {
            File.Move(from, to);
        }

        public long getContentLength()
        {
            return new FileInfo(FullPath).Length;
        }

        public string getEtag()
        {
            var info = new FileInfo(FullPath);
            return info.LastWriteTimeUtc.Ticks.ToString("x") + "-" + info.Length.ToString("x");
        }

        public bool isReadOnly()
        {
            return new FileInfo(FullPath).IsReadOnly;
        }

        public object getContent()
        {
            return new LSFileStream(FullPath);
        }

        public void lockFile()
        {
            if (isReadOnly())
            {
                throw new UnauthorizedAccessException("The file is read-only");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(EditPath));
            File.Copy(FullPath, EditPath, true);
        }

        public string lockedFileForEditing()
        {
            return File.Exists(EditPath) ? EditPath : "";
        }

        public void unlockFile()
        {
            if (File.Exists(EditPath))
            {
                File.Copy(EditPath, FullPath, true);
                File.Delete(EditPath);
            }
        }

        public void copyTo(ILSFolderItem folder, string name)
        {
            File.Copy(FullPath, FullPathIn(folder, name), true);
        }

        public void deleteItem()
        {
            File.Delete(FullPath);
        }
    }

    /// <summary>
    /// The file's content as a COM stream: Seek and Read, each read opening the file anew.
    /// </summary>
    internal class LSFileStream : IStream
    {
        private readonly string path;
        private long position;

        public LSFileStream(string path)
        {
            this.path = path;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int total = 0;
            using (var stream = File.OpenRead(path))
            {
                stream.Position = position;
                int count;
                while (total < cb && (count = stream.Read(pv, total, cb - total)) > 0)
                {
                    total += count;
                }
            }
            position += total;
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, total);
            }
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long origin = dwOrigin == (int)SeekOrigin.Begin ? 0 : dwOrigin == (int)SeekOrigin.Current ? position : new FileInfo(path).Length;
            position = origin + dlibMove;
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, position);
            }
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void SetSize(long libNewSize) { throw new NotSupportedException(); }
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void Commit(int grfCommitFlags) { throw new NotSupportedException(); }
        public void Revert() { throw new NotSupportedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) { throw new NotSupportedException(); }
        public void Clone(out IStream ppstm) { throw new NotSupportedException(); }
    }
}
