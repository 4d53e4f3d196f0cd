// Stand-in for the larger program's compression part (Agilent.B1500.Compression.Zip): a zip
// archive of one named entry, written and read through System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace Agilent.B1500.Compression.Zip
{
	public class ZipCompressor
	{
		public ZipCompressor()
		{
		}

		/// <summary>
		/// Writes to destination a zip archive holding one entry of that name with the bytes of
		/// source from its current position. The archive is complete when this returns, and
		/// destination is left open.
		/// </summary>
		public void Compress( Stream source, Stream destination, string entryName )
		{
			if( source == null )
			{
				throw new ArgumentNullException( "source" );
			}
			if( destination == null )
			{
				throw new ArgumentNullException( "destination" );
			}
			if( string.IsNullOrEmpty( entryName ) )
			{
				throw new ArgumentException( "A zip entry needs a name.", "entryName" );
			}

			using( ZipArchive archive = new ZipArchive( destination, ZipArchiveMode.Create, true ) )
			{
				ZipArchiveEntry entry = archive.CreateEntry( entryName, CompressionLevel.Optimal );

				using( Stream entryStream = entry.Open() )
				{
					source.CopyTo( entryStream );
				}
			}
		}

		/// <summary>
		/// Copies the bytes of the named entry of the zip archive in source into destination.
		/// Source is left open; an archive without that entry gives FileNotFoundException.
		/// </summary>
		public void Decompress( Stream source, string entryName, Stream destination )
		{
			if( source == null )
			{
				throw new ArgumentNullException( "source" );
			}
			if( destination == null )
			{
				throw new ArgumentNullException( "destination" );
			}

			using( ZipArchive archive = new ZipArchive( source, ZipArchiveMode.Read, true ) )
			{
				ZipArchiveEntry entry = archive.GetEntry( entryName );

				if( entry == null )
				{
					throw new FileNotFoundException( "The zip archive holds no entry '" + entryName + "'.", entryName );
				}

				using( Stream entryStream = entry.Open() )
				{
					entryStream.CopyTo( destination );
				}
			}
		}
	}
}
