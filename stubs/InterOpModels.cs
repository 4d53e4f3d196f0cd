// Stand-in for the larger program's interoperation models part (Agilent.B1500.InterOpModels):
// the remoting base class, a self-deleting file stream and the image reference.
using System;
using System.IO;

namespace Agilent.B1500.InterOpModels
{
	/// <summary>
	/// Base of the objects handed across application boundaries by reference.
	/// </summary>
	public class AutoMarshalByRefObject : MarshalByRefObject
	{
		protected AutoMarshalByRefObject()
		{
		}
	}

	/// <summary>
	/// A file stream that deletes its file when it is disposed (meant for temporary files).
	/// </summary>
	public class AutoFileStream : FileStream
	{
		private readonly string path;

		public AutoFileStream( string path, FileMode mode, FileAccess access )
			: base( path, mode, access )
		{
			this.path = Name;
		}

		protected override void Dispose( bool disposing )
		{
			try
			{
				base.Dispose( disposing );
			}
			finally
			{
				if (disposing)
				{
					try
					{
						File.Delete( this.path );
					}
					catch (IOException)
					{
						// Best effort: a file still in use elsewhere stays behind.
					}
					catch (UnauthorizedAccessException)
					{
						// Best effort, as above.
					}
				}
			}
		}
	}

	/// <summary>
	/// Refers to a raster image (an icon) by its name.
	/// </summary>
	public class RasterImageBearer
	{
		public RasterImageBearer()
		{
		}

		public RasterImageBearer( string imageName )
		{
			ImageName = imageName;
		}

		public string ImageName { get; set; }
	}
}
