/*
 * An exception for failed server connections, offering the usual message, inner-exception and
 * serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace ValteMex.SEUM.Recorder
{
    internal class OrionConnectionException : Exception
    {
        /// <summary>
        /// Without arguments, a fixed connection-error message is used.
        /// </summary>
        public OrionConnectionException()
            : base("An error occured while connecting to the Orion server.")
        {
        }

        public OrionConnectionException(string message)
            : base(message)
        {
        }

        public OrionConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets the exception be rebuilt from serialized data.
        /// </summary>
        protected OrionConnectionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
