using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;
using ValteMex.Logging;

namespace ValteMex.SEUM.Common.Player
{

	/// <summary>
	/// Represents the image created while playing a test. Maintains an image type and the actual data of that image.
	/// </summary>
	[DataContract(Name = "PageScreenshot", Namespace = "http://schemas.vendor.example/2008/SEUM")]
	[Serializable]
	public class PageScreenshot : IDisposable, ICloneable
	{

		/// <summary>
		/// Logger
		/// </summary>
		private static readonly Log _log = new Log();

		/// <summary>
		/// Status whether the object has been already disposed.
		/// </summary>
		private bool disposed;

		[DataMember(Name = "imageStream")]
		private MemoryStream _imageStream;

		[DataMember(Name = "imageType")]
		private PageScreenshotType _imageType;

		/// <summary>
		/// Initializes a new instance of the <see cref="PageScreenshot"/> class.
		/// </summary>
		public PageScreenshot(Guid id)
		{
			Id = id;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PageScreenshot"/> class.
		/// </summary>
		/// <param name="imageStream">Image stream containing data of stored image.</param>
		public PageScreenshot(Stream imageStream) : this(Guid.NewGuid(), imageStream)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PageScreenshot"/> class.
		/// </summary>
		/// <param name="imageStream">Image stream containing data of stored image.</param>
		public PageScreenshot(Guid id, Stream imageStream) : this(id)
		{
			_imageType = PageScreenshotType.TIFF;
			_imageStream = new MemoryStream((int)imageStream.Length);
			try
			{
				using (Image image = Image.FromStream(imageStream))
				{
					ImageCodecInfo[] info = ImageCodecInfo.GetImageEncoders();
					int info_number = 0;
					for (info_number = 0; info_number < info.Length; info_number++)
					{
						if (info[info_number].MimeType == "image/tiff")
						{
							break;
						}
					}

					// Create an encoder parameter for the color depth
					EncoderParameter myEncoderParameter = new EncoderParameter(Encoder.ColorDepth, 8L);
					// Add the color depth parameter to the list
					EncoderParameters myEncoderParameters = new EncoderParameters(1)
						{
							Param = { [0] = myEncoderParameter }
						};

					try
					{
						image.Save(_imageStream, info[info_number], myEncoderParameters);
					}
					catch (System.Runtime.InteropServices.ExternalException ex)
					{
						_log.WarnFormat("Failed to use 8bit colors on tiff, trying to use 24bits {0}", ex);
						myEncoderParameter = new EncoderParameter(Encoder.ColorDepth, 24L);
						myEncoderParameters.Param[0] = myEncoderParameter;
						_imageStream.SetLength(0);
						image.Save(_imageStream, info[info_number], myEncoderParameters);
						
					}
				}
			}
			catch (Exception e)
			{
				_log.ErrorFormat("Failed to compress snapshot {0}", e);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PageScreenshot"/> class.
		/// </summary>
		/// <param name="buffer">Image data.</param>
		public PageScreenshot(Guid id, byte[] buffer) : this(id)
		{
			_imageType = PageScreenshotType.TIFF;
			_imageStream = new MemoryStream(buffer);
		}

		/// <summary>
		/// Gets the type of the image stored.
		/// </summary>
		public PageScreenshotType ImageType
		{
			get { return _imageType; }
		}

		/// <summary>
		/// Gets the image stream.
		/// </summary>
		/// <returns>Image data stream in the <see cref="ImageType">stored format</see>.</returns>
		public MemoryStream GetImageStream()
		{
			return _imageStream == null ? null : new MemoryStream(_imageStream.ToArray());
		}

		/// <summary>
		/// Gets or sets the ID of the step or action this screenshot is assigned to.
		/// </summary>
		[DataMember(Name = "id")]
		public Guid Id { get; set; }

		/// <summary>
		/// Disposes this instance.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes the object contents.
		/// </summary>
		/// <param name="disposing">
		/// This method is called by both the <c>Dispose()</c> and finalizer methods.  The value of <c>disposing</c>
		/// indicates in which situation the method was called.  When this method is called with a value of false, it was
		/// called by the garbage collector's finalizer method.  Because we don't need to free any managed resources at that
		/// point, the work is skipped.  When it's called with a value of true, it was called by the <c>Dispose()</c> method
		/// and should perform all of the object's disposal and resource reclamation.
		/// </param>
		protected void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Free managed code here
					if (_imageStream != null)
					{
						_imageStream.Dispose();
					}
				}
			}
			disposed = true;
		}

		// Destructor
		~PageScreenshot()
		{
			Dispose(false);
		}

		/// <summary>
		/// Clones this screenshot.
		/// </summary>
		/// <returns>Clone of this object.</returns>
		public PageScreenshot Clone()
		{
			return _imageStream == null ? new PageScreenshot(Id) : new PageScreenshot(Id, _imageStream.ToArray());
		}

		object ICloneable.Clone()
		{
			return Clone();
		}
	}
}
