/*
 * Stand-in for the FDT container's runtime assembly (namespace OEMFDTContainer.Runtime), which the
 * host hands in when it loads the database adapter. It holds only what the adapter and the host
 * example use, and no logic beyond raising the record events.
 */
namespace OEMFDTContainer.Runtime
{
    /// <summary>
    /// Access modes of a project file or project record; the three read-only spellings are one mode.
    /// </summary>
    public enum DataAccessModeEnum
    {
        Readonly = 0,
        ReadOnly = Readonly,
        Read = Readonly,
        RW = 1,
        ReadWrite = 2,
        Incremental = 3,
        Temp = 4,
    }

    /// <summary>
    /// The user on whose behalf the host opens or locks a record.
    /// </summary>
    public class UserInformation
    {
        public UserInformation(string userName)
        {
            this.UserName = userName;
        }

        public string UserName { get; private set; }
    }

    /// <summary>
    /// Marks the runtime assembly for the adapter's deserialization binder.
    /// </summary>
    public static class RuntimeFactory
    {
    }
}

namespace OEMFDTContainer.Runtime.Exceptions
{
    using System;

    public class DBAdapterRecordReadException : Exception
    {
        public DBAdapterRecordReadException(string message, Exception innerException) : base(message, innerException) {}
    }

    public class DBAdapterRecordWriteException : Exception
    {
        public DBAdapterRecordWriteException(string message, Exception innerException) : base(message, innerException) {}
    }
}

namespace OEMFDTContainer.Runtime.Callbacks.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Base of the exceptions that a database adapter throws to the host.
    /// </summary>
    [Serializable]
    public class DbAdapter2Exception : Exception
    {
        public DbAdapter2Exception() {}

        public DbAdapter2Exception(string message) : base(message) {}

        public DbAdapter2Exception(string message, Exception innerException) : base(message, innerException) {}

        protected DbAdapter2Exception(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }

    [Serializable]
    public class ProjectNotClosedException : DbAdapter2Exception
    {
        public ProjectNotClosedException(string message) : base(message) {}
    }

    [Serializable]
    public class ProjectAlreadyExistException : DbAdapter2Exception
    {
        public ProjectAlreadyExistException(string message) : base(message) {}
    }

    [Serializable]
    public class ProjectNotExistException : DbAdapter2Exception
    {
        public ProjectNotExistException(string message) : base(message) {}

        public ProjectNotExistException(string message, Exception innerException) : base(message, innerException) {}
    }
}
