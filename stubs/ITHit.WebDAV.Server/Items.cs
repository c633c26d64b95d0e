// Stand-in for the IT Hit WebDAV engine (ITHit.WebDAV.Server): the item interfaces that this
// program implements and the values that pass through them.
using ITHit.WebDAV.Server.Class2;
using System;
using System.Collections.Generic;
using System.IO;

namespace ITHit.WebDAV.Server
{
    public interface IHierarchyItem
    {
        string Name { get; }
        string Path { get; }
        DateTime Created { get; }
        DateTime Modified { get; }
        void CopyTo(IItemCollection destFolder, string destName, bool deep, MultistatusException multistatus);
        void MoveTo(IItemCollection destFolder, string destName, MultistatusException multistatus);
        void Delete(MultistatusException multistatus);
        IEnumerable<PropertyValue> GetProperties(IList<PropertyName> props, bool allprop);
        IEnumerable<PropertyName> GetPropertyNames();
        void UpdateProperties(IList<PropertyValue> setProps, IList<PropertyName> delProps, MultistatusException multistatus);
    }

    public interface IItemCollection : IHierarchyItem
    {
        IEnumerable<IHierarchyItem> GetChildren(IList<PropertyName> propNames);
    }

    public class PropertyName
    {
        public static readonly PropertyName CREATIONDATE = new PropertyName("creationdate", "DAV:");
        public static readonly PropertyName GETLASTMODIFIED = new PropertyName("getlastmodified", "DAV:");

        public PropertyName(string name, string namespaceUri)
        {
            Name = name;
            NamespaceUri = namespaceUri;
        }

        public string Name { get; private set; }
        public string NamespaceUri { get; private set; }
    }

    public class PropertyValue
    {
        public PropertyValue(PropertyName qualifiedName, string value)
        {
            QualifiedName = qualifiedName;
            Value = value;
        }

        public PropertyName QualifiedName { get; private set; }
        public string Value { get; private set; }
    }
}

namespace ITHit.WebDAV.Server.Class1
{
    public interface IFile : IHierarchyItem
    {
        string ContentType { get; }
        long ContentLength { get; }
        string Etag { get; }
        void Read(Stream output, long startIndex, long count);
        bool Write(Stream content, string contentType, long startIndex, long totalLength);
    }

    public interface IFolder : IItemCollection
    {
        IFile CreateFile(string name);
        void CreateFolder(string name);
    }
}

namespace ITHit.WebDAV.Server.Class2
{
    public enum LockLevel
    {
        Exclusive,
        Shared,
    }

    public interface ILock
    {
        IEnumerable<LockInfo> GetActiveLocks();
        LockResult Lock(LockLevel level, bool isDeep, TimeSpan? requestedTimeOut, string owner);
        RefreshLockResult RefreshLock(string token, TimeSpan? requestedTimeOut);
        void Unlock(string lockToken);
    }

    public class LockInfo
    {
        /// <summary>
        /// This stub drops the lockRoot argument and offers no LockRoot property, unlike the
        /// engine's LockInfo, which reports the lock root.
        /// </summary>
        public LockInfo(LockLevel level, bool isDeep, string token, TimeSpan? timeOut, string owner, string lockRoot)
        {
            Level = level;
            IsDeep = isDeep;
            Token = token;
            TimeOut = timeOut;
            Owner = owner;
        }

        public LockLevel Level { get; private set; }
        public bool IsDeep { get; private set; }
        public string Token { get; private set; }
        public TimeSpan? TimeOut { get; set; }
        public string Owner { get; private set; }
    }

    public class LockResult
    {
        public LockResult(string token, TimeSpan timeOut)
        {
            Token = token;
            TimeOut = timeOut;
        }

        public string Token { get; private set; }
        public TimeSpan TimeOut { get; private set; }
    }

    public class RefreshLockResult
    {
        public RefreshLockResult(LockLevel level, bool isDeep, TimeSpan timeOut, string owner)
        {
            Level = level;
            IsDeep = isDeep;
            TimeOut = timeOut;
            Owner = owner;
        }

        public LockLevel Level { get; private set; }
        public bool IsDeep { get; private set; }
        public TimeSpan TimeOut { get; private set; }
        public string Owner { get; private set; }
    }
}

namespace ITHit.WebDAV.Server.MicrosoftExtensions
{
    public interface IMsItem
    {
        FileAttributes GetFileAttributes();
        void SetFileAttributes(FileAttributes value);
    }
}
