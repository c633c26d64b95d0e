// Stand-in for the IT Hit WebDAV engine (ITHit.WebDAV.Server): the statuses and the exceptions
// that carry them, with the members that this program calls.
using System;
using System.Collections.Generic;

namespace ITHit.WebDAV.Server
{
    public class DavStatus
    {
        public static readonly DavStatus FORBIDDEN = new DavStatus(403, "Forbidden");
        public static readonly DavStatus NOT_FOUND = new DavStatus(404, "Not Found");
        public static readonly DavStatus CONFLICT = new DavStatus(409, "Conflict");
        public static readonly DavStatus PRECONDITION_FAILED = new DavStatus(412, "Precondition Failed");
        public static readonly DavStatus INTERNAL_ERROR = new DavStatus(500, "Internal Server Error");

        public DavStatus(int code, string description)
        {
            Code = code;
            Description = description;
        }

        public int Code { get; private set; }
        public string Description { get; private set; }
    }

    public class DavException : Exception
    {
        public DavException(string message, DavStatus status) : base(message)
        {
            Status = status;
        }

        public DavException(string message, Exception innerException) : base(message, innerException)
        {
            Status = DavStatus.INTERNAL_ERROR;
        }

        public DavStatus Status { get; private set; }
    }

    /// <summary>
    /// Collects the errors of the items that failed, each under its path.
    /// </summary>
    public class MultistatusException : DavException
    {
        private readonly List<KeyValuePair<string, DavException>> innerExceptions = new List<KeyValuePair<string, DavException>>();

        public MultistatusException() : base("Multi-Status", new DavStatus(207, "Multi-Status"))
        {
        }

        public void AddInnerException(string path, DavException exception)
        {
            innerExceptions.Add(new KeyValuePair<string, DavException>(path, exception));
        }
    }
}

namespace ITHit.WebDAV.Server.Class2
{
    public class LockedException : DavException
    {
        public LockedException() : base("Locked", new DavStatus(423, "Locked"))
        {
        }
    }
}

namespace ITHit.WebDAV.Server.Acl
{
    public enum Privilege
    {
        Read,
        Write,
        Bind,
        Unbind,
    }

    public class NeedPrivilegesException : DavException
    {
        private readonly List<KeyValuePair<string, Privilege>> requiredPrivileges = new List<KeyValuePair<string, Privilege>>();

        public NeedPrivilegesException(string message) : base(message, DavStatus.FORBIDDEN)
        {
        }

        public void AddRequiredPrivilege(string path, Privilege privilege)
        {
            requiredPrivileges.Add(new KeyValuePair<string, Privilege>(path, privilege));
        }
    }
}

namespace ITHit.WebDAV.Server.Quota
{
    public class InsufficientStorageException : DavException
    {
        public InsufficientStorageException() : base("Insufficient Storage", new DavStatus(507, "Insufficient Storage"))
        {
        }
    }
}
