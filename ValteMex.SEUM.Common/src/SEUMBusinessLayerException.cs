using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using ValteMex.Orion.Common;

namespace ValteMex.SEUM.Common
{
    /// <summary>
    /// Serializable, with the serialization constructor below, so it can cross AppDomain or
    /// remoting boundaries.
    /// </summary>
    [Serializable]
    public class SEUMBusinessLayerException : SWException
    {
        #region Properties

        /// <summary>
        /// Only the (message, errorType) constructor and deserialization set this. The other
        /// constructors leave it at the enum's default value.
        /// </summary>
        public SEUMBusinessLayerErrorType ErrorType { get; set; }

        /// <summary>
        /// Only deserialization sets ServerStackTrace here, so callers fill it in themselves, for
        /// example from a received fault.
        /// </summary>
        public String ServerStackTrace { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SEUMBusinessLayerException"/> class.
        /// </summary>
        public SEUMBusinessLayerException()
            : base("An error occured while accessing the SEUM Service Engine.")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SEUMBusinessLayerException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public SEUMBusinessLayerException(string message)
            : this(message, SEUMBusinessLayerErrorType.Unknown)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SEUMBusinessLayerException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="errorType">Type of the error.</param>
        public SEUMBusinessLayerException(string message, SEUMBusinessLayerErrorType errorType)
            : base(message)
        {
            // The single-string constructor passes SEUMBusinessLayerErrorType.Unknown here.
            ErrorType = errorType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SEUMBusinessLayerException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public SEUMBusinessLayerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SEUMBusinessLayerException"/> class.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// The <paramref name="info"/> parameter is null.
        /// </exception>
        /// <exception cref="T:System.Runtime.Serialization.SerializationException">
        /// The class name is null or <see cref="P:System.Exception.HResult"/> is zero (0).
        /// </exception>
        protected SEUMBusinessLayerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            ErrorType = (SEUMBusinessLayerErrorType)info.GetValue("ErrorType", typeof(SEUMBusinessLayerErrorType));
            ServerStackTrace = info.GetString("ServerStackTrace");
        }

        #endregion

        /// <summary>
        /// Writes ErrorType and ServerStackTrace beside the exception's own data.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorType", ErrorType);
            info.AddValue("ServerStackTrace", ServerStackTrace);
        }
    }
}
