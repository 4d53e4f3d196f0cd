using System;
using System.IO;
using Agilent.B1500.Test.Methods;
using Agilent.B1500.Test.Methods.PrimitiveTest;
using Agilent.B1500.Test.Methods.TracerTest;
using Xunit;

// The managers are static: no two tests may run at once.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Agilent.B1500.Test.Products.Tests
{
	/// <summary>
	/// Gives each test an empty module library and export folder, fresh managers, and the
	/// catalogs set the way the program sets them.
	/// </summary>
	public abstract class LibraryTest : IDisposable
	{
		protected readonly string Folder;

		protected LibraryTest()
		{
			Folder = Directory.CreateTempSubdirectory( "products-" ).FullName;
			UseLibrary( Path.Combine( Folder, "library" ) );
			TestSetupImporter.SetPrimitiveTestCatalog( new PrimitiveTestCatalog() );
			TestSetupImporter.SetTracerTestCatalog( new TracerTestCatalog() );
		}

		protected string ExportFolder
		{
			get { return Path.Combine( Folder, "export" ); }
		}

		/// <summary>
		/// Points the library at a folder and drops what the managers hold; a copy of a saved
		/// library is what a new process would find.
		/// </summary>
		protected static void UseLibrary( string path )
		{
			Environment.SetEnvironmentVariable( "MODULE_LIBRARY", path );
			TestResultManager.Reset();
			OnhandSetupManager.Reset();
		}

		protected string CopyLibrary()
		{
			string copy = Path.Combine( Folder, "copy" );
			foreach (string file in Directory.GetFiles( Path.Combine( Folder, "library" ), "*", SearchOption.AllDirectories )) {
				string target = Path.Combine( copy, Path.GetRelativePath( Path.Combine( Folder, "library" ), file ) );
				Directory.CreateDirectory( Path.GetDirectoryName( target ) );
				File.Copy( file, target );
			}
			return copy;
		}

		protected static PrimitiveTestSetup Setup( string name )
		{
			PrimitiveTestSetup setup = new PrimitiveTestSetup( name, "I/V Sweep" );
			setup.Settings.Add( new Transport.Parameter( "VStart", 0, "0" ) );
			return setup;
		}

		protected static TestResult Result( TestSetup setup, string target, int iteration, bool isRoot = true )
		{
			DataSet data = new DataSet();
			data.Add( "V", 0.0, 0.5, 1.0 );
			data.Add( "I", 1e-9, 2e-6, 4e-6 );
			return new TestResult( setup, data, new TestResultProfile( target, DateTime.Now, iteration ), isRoot );
		}

		public void Dispose()
		{
			TestResultManager.Reset();
			OnhandSetupManager.Reset();
			try {
				Directory.Delete( Folder, true );
			}
			catch (IOException) {
			}
		}
	}
}
