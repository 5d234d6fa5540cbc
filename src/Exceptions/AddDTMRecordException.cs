using System;
using System.Runtime.Serialization;
using OEMFDTContainer.Runtime.Callbacks.Exceptions;

namespace SydaRio.FdtContainer.DbAdapter.Exceptions
{
    [Serializable]
    public class AddDTMRecordException : DbAdapter2Exception
    {
        /// <summary> The default constructor. </summary>
        public AddDTMRecordException() {}

        /// <summary> This constructor initializes the exception with a specific error message. </summary>
        /// <param name="message">The exception's error message. </param>
        public AddDTMRecordException(string message) : base(message) {}

        /// <summary> This constructor creates a new exception that is based upon an existing exception </summary>
        /// <param name="message">The exception's error message. </param>
        /// <param name="innerException">The inner exception that this exception is based upon.</param>
        public AddDTMRecordException(string message, Exception innerException) : base(message, innerException) {}

        /// <summary> This constructor is used when the object is being constructed from a serialized stream. </summary>
        /// <param name="info">The serialized stream information. </param>
        /// <param name="context">The serialized stream context. </param>
        protected AddDTMRecordException(SerializationInfo info, StreamingContext context) : base(info, context){}
    }
}
