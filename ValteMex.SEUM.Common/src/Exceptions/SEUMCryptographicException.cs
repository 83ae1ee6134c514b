using System;

namespace ValteMex.SEUM.Common.Exceptions
{
	/// <summary>
	/// Represents a common exception. This exception is thrown when an error occures which is related to encryption/decryption.
	/// </summary>
	public class SEUMCryptographicException : SEUMException
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="SEUMCryptographicException"/> class.
        /// </summary>
		public SEUMCryptographicException() : this(null)
		{
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="SEUMCryptographicException"/> class.
        /// </summary>
        /// <param name="message">The <see cref="Exception.Message"/> .</param>
        public SEUMCryptographicException(string message) : this(message, null)
		{
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="SEUMException"/> class with a specified
        /// error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The <see cref="Exception.Message"/> .</param>
        /// <param name="innerException">The <see cref="Exception.InnerException"/> .</param>
		public SEUMCryptographicException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
