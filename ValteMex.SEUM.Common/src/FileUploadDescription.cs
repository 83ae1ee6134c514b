using System;

namespace ValteMex.SEUM.Common
{
	/// <summary>
	/// Describes a file to be uploaded.
	/// </summary>
	public class FileUploadDescription
	{
		/// <summary>
		/// Gets or sets the filename.
		/// </summary>
		/// <value>The filename.</value>
		public string FileName { get; set; }

		/// <summary>
		/// Gets or sets the size of the file.
		/// </summary>
		/// <value>The size of the file.</value>
        public long FileSize { get; set; }

		/// <summary>
		/// Gets or sets the error that occurred for the file.
		/// </summary>
		/// <value>The error, or <c>null</c> if there was none.</value>
        public Exception Error { get; set; }
	}
}
