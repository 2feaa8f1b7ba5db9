using System;
using System.Linq;

namespace Ftdi
{
    /// <summary>
    /// Serializable with a serialization constructor, so the exception can cross remoting or
    /// serialization boundaries.
    /// </summary>
    [Serializable()]
    public class FtdiException : Exception
    {
        public FtdiException() : base() { }
        /// <summary>
        /// Message names the driver call that failed.
        /// </summary>
        public FtdiException(string message) : base(message) { }
        public FtdiException(string message, System.Exception inner) : base(message, inner) { }

        // A constructor is needed for serialization when an
        // exception propagates from a remoting server to the client. 
        protected FtdiException(System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }    
}
