using ValteMex.Orion.Common;
using System;
using System.Runtime.Serialization;

namespace ValteMex.SEUM.Common {

    // This exception class is used to wrap and handle any exceptions and errors that occur within the SEUM Service,
    // that we would like to pass up to the GUI layer.  Please use this exception class sparingly.
    public class SEUMServiceException : SWException  {
        /// <summary>
        /// A parameterless construction still carries a generic message.
        /// </summary>
        public SEUMServiceException() : base("An error occured in the SEUM Service Engine") {
        }

        public SEUMServiceException(string message) : base(message) {
        }

        public SEUMServiceException(string message, Exception innerException) : base(message, innerException) {
        }

        /// <summary>
        /// The serialization constructor lets the exception be rebuilt after crossing a remoting or
        /// serialization boundary.
        /// </summary>
        protected SEUMServiceException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }

}
