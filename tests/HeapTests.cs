using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.B1500.Analysis.Methods;
using Agilent.B1500.Test.Methods;
using Agilent.B1500.Test.Methods.PrimitiveTest;
using Agilent.B1500.Test.Products.ServiceInterface;
using Agilent.B1500.Transport;
using Agilent.B1500.Transport.ServiceInterface;
using Xunit;

namespace Agilent.B1500.Test.Products.Tests
{
	public class HeapTests : LibraryTest
	{
		/// <summary>
		/// Files one result per name, in order, so the last name is the newest record.
		/// </summary>
		private static ITestRecord[] Fill( params string[] names )
		{
			for (int i = 0; i < names.Length; i++) {
				// Iteration is i + 1 and target "W" + i, so every result differs even under the
				// same setup name.
				TestResultManager.Records.Push( new TestResultRecord( Result( Setup( names[i] ), "W" + i, i + 1 ) ) );
			}
			// ToArray is newest first: Fill( "A", "B", "C" ) gives C, B, A.
			return TestResultManager.Records.ToArray();
		}

		/// <summary>
		/// A copy of the record with the given edits, as a viewer hands it to Modify.
		/// </summary>
		private static TestRecord Edit( ITestRecord record, bool preserved, string flag = "#", int deleted = 0 )
		{
			// DeleteTime is 1 Jan 2024 plus the given days, so deleted: 2 gives 3 Jan 2024.
			return new TestRecord( record ) { Preserved = preserved, Flag = flag, Remarks = "rem", TestTarget = "T2", Parameters = "p=1", DeleteTime = new DateTime( 2024, 1, 1 ).AddDays( deleted ) };
		}

		private string ModuleFile( string type, Guid key )
		{
			// A module file lies under the library folder, in a folder named for its type's full
			// name, as <key in "D" format>.xml.
			return Path.Combine( Folder, "library", type, key.ToString( "D" ) + ".xml" );
		}

		[Fact]
		public void BrowseAndEdit()
		{
			TestRecordHeap heap = TestResultManager.Records;
			ITestRecord[] records = Fill( "A", "B", "C" );

			Assert.Equal( new[] { "C", "B", "A" }, records.Select( r => r.LeafTestSetup ) );
			Assert.Equal( records[1], heap[1] );
			// Cleared first so that WaitOne(0) sees only the signal raised by Modify.
			heap.Changed.Reset();

			heap.Modify( Edit( records[1], true ) );

			Assert.True( heap.Changed.WaitOne( 0 ) );
			ITestRecord held = heap[1];
			Assert.Equal( new object[] { "#", "rem", "T2", "p=1" }, new object[] { held.Flag, held.Remarks, held.TestTarget, held.Parameters } );
			// Modify also reaches the stored result's profile, not just the heap entry; Parameters
			// is checked only on the record.
			TestResultProfile profile = heap.QueryResult( records[1] ).ResultProfile;
			Assert.Equal( new object[] { "#", "rem", "T2" }, new object[] { profile.Flag, profile.Remarks, profile.TestTarget } );

			heap.Remove( records[0] );

			Assert.Equal( 2, heap.Count );
			// Removing a record deletes its stored module file.
			Assert.False( File.Exists( ModuleFile( typeof( TestResultRecord ).FullName, records[0].Key ) ) );
			Assert.Throws<MissingTestRecordException>( () => heap.QueryResult( records[0] ) );
		}

		/// <summary>
		/// With three records: (1, 10) is clamped to 2; (3, 1) starts at the end and is empty; (4,
		/// 1) is past the end, marked by -1.
		/// </summary>
		[Theory]
		[InlineData( 1, 10, 2 )]
		[InlineData( 0, 2, 2 )]
		[InlineData( 3, 1, 0 )]
		[InlineData( 4, 1, -1 )]
		public void GetRangeClampsTheCountAndGivesNullPastTheEnd( int index, int count, int expected )
		{
			ITestRecord[] records = Fill( "A", "B", "C" );

			ITestRecord[] range = TestResultManager.Records.GetRange( index, count );

			// A negative expected count means GetRange returns null.
			if (expected < 0) {
				Assert.Null( range );
			}
			else {
				Assert.Equal( records.Skip( index ).Take( expected ), range );
			}
		}

		[Theory]
		[InlineData( -1, 1 )]
		[InlineData( 0, -1 )]
		public void GetRangeRejectsANegativeIndexOrCount( int index, int count )
		{
			Fill( "A" );

			Assert.Throws<ArgumentOutOfRangeException>( () => TestResultManager.Records.GetRange( index, count ) );
		}

		[Fact]
		public void UnpreservingDrainsBeyondGraceKeepingTheMostRecentlyDeleted()
		{
			TestRecordHeap heap = TestResultManager.Records;
			ITestRecord[] records = Fill( "A", "B", "C" );
			// Grace 1 lets at most one unpreserved record stay.
			heap.SetGrace( 1 );

			// C was deleted before A, so A is the one kept.
			heap.Modify( new ITestRecord[] { Edit( records[2], false, deleted: 2 ), Edit( records[0], false, deleted: 1 ) } );

			Assert.Equal( new[] { "B", "A" }, heap.ToArray().Select( r => r.LeafTestSetup ) );
			Assert.False( File.Exists( ModuleFile( typeof( TestResultRecord ).FullName, records[0].Key ) ) );
		}

		[Fact]
		public void UnpreservingOneRecordDrainsItBeyondGrace()
		{
			TestRecordHeap heap = TestResultManager.Records;
			ITestRecord[] records = Fill( "A", "B" );
			// With grace 0, a single unpreserved record leaves the heap at once.
			heap.SetGrace( 0 );

			heap.Modify( Edit( records[0], false ) );

			Assert.Equal( new[] { records[1] }, heap.ToArray() );
		}

		[Fact]
		public void DiscardToGraceDrainsTheUnpreserved()
		{
			TestRecordHeap heap = TestResultManager.Records;
			ITestRecord[] records = Fill( "A", "B", "C" );
			// Only B is unpreserved. Grace is lowered after Modify, so the drain checked below
			// comes from DiscardToGrace.
			heap.Modify( records.Select( r => (ITestRecord)Edit( r, r.LeafTestSetup != "B" ) ).ToArray() );
			heap.Grace = 0;

			heap.DiscardToGrace();

			Assert.Equal( new[] { "C", "A" }, heap.ToArray().Select( r => r.LeafTestSetup ) );
		}

		[Fact]
		public void RemoveOfSeveralDeletesTheirStoredResults()
		{
			TestRecordHeap heap = TestResultManager.Records;
			ITestRecord[] records = Fill( "A", "B", "C" );
			// This record was never filed; Remove passes over it without throwing.
			ITestRecord stranger = new TestRecord( Guid.NewGuid() );

			heap.Remove( new[] { records[0], stranger, records[2] } );

			Assert.Equal( new[] { records[1] }, heap.ToArray() );
			Assert.Throws<MissingTestRecordException>( () => heap.QueryResult( records[0] ) );
			Assert.Throws<MissingTestRecordException>( () => heap.QueryResult( records[2] ) );
			// Terminate then Reset reloads from disk, so the removal must have been saved.
			TestResultManager.Terminate();
			TestResultManager.Reset();
			Assert.Equal( new[] { records[1] }, TestResultManager.Records.ToArray() );
		}

		[Fact]
		public void PopHeapedGivesTheRecordsFiledSinceTheLastPopOnce()
		{
			TestRecordHeap heap = TestResultManager.Records;
			Fill( "A" );
			// This pop takes A, so the next one holds only what was filed after it.
			heap.PopHeaped();
			ITestRecord[] records = Fill( "B", "C" );

			// Newest first, so Take( 2 ) is C and B; a second pop returns nothing.
			Assert.Equal( records.Take( 2 ), heap.PopHeaped() );
			Assert.Empty( heap.PopHeaped() );
		}

		[Theory]
		[InlineData( false )]
		[InlineData( true )]
		public void KeepAcrossRuns( bool newProcess )
		{
			TestResultManager.Setup.ExportPath = ExportFolder;
			TestResultManager.Setup.CsvExporter.Enabled = true;
			ITestRecord[] records = Fill( "A", "B" );
			TestResultManager.Records.Modify( Edit( records[1], true, "kept" ) );
			TestResultManager.Records.StoreFilter( new TestRecordFilter { Flag = "kept" } );

			TestResultManager.Terminate();
			// Covers both a Reset in the same process and a copied library as a new process would
			// see it.
			if (newProcess) {
				UseLibrary( CopyLibrary() );
			}
			else {
				TestResultManager.Reset();
			}

			// The export path comes back as a full path.
			Assert.Equal( Path.GetFullPath( ExportFolder ), TestResultManager.Setup.ExportPath );
			Assert.True( TestResultManager.Setup.CsvExporter.Enabled );
			Assert.Equal( records, TestResultManager.Records.ToArray() );
			// records is B, A, so index 1 is A, the record flagged "kept".
			Assert.Equal( "kept", TestResultManager.Records[1].Flag );
			Assert.Equal( "kept", TestResultManager.Records.RecallFilter().Flag );
			Assert.Equal( "B", TestResultManager.Records.QueryResult( records[0] ).SetupProfile.Name );
		}

		[Fact]
		public void AHeapOfMoreRecordsThanOneFormattingUnitComesBack()
		{
			// The binary image is written in units of 256 records.
			TestRecord[] records = Enumerable.Range( 0, 300 ).Select( i => new TestRecord( Guid.NewGuid() ) { Remarks = "r" + i } ).ToArray();
#pragma warning disable CS0618
			TestResultManager.Records.RecordsIO = records;
#pragma warning restore CS0618

			TestResultManager.Terminate();
			UseLibrary( CopyLibrary() );

			Assert.Equal( records, TestResultManager.Records.ToArray() );
			Assert.Equal( "r299", TestResultManager.Records[299].Remarks );
		}

		[Fact]
		public void SyncSavesWhatIsHeldAndLoadsWhatIsNot()
		{
			// Sync saves while the manager holds data; after Reset the second Sync loads it back.
			TestResultManager.Setup.Heaping = false;
			TestResultManager.Records.Grace = 7;
			TestResultManager.Records.Pile( new TestResultRecord( Result( Setup( "A" ), "W", 1 ) ) );

			TestResultManager.Sync();
			TestResultManager.Reset();
			TestResultManager.Sync();

			Assert.False( TestResultManager.Setup.Heaping );
			Assert.Equal( 7, TestResultManager.Records.Grace );
			Assert.Equal( "A", TestResultManager.Records[0].LeafTestSetup );
		}

		[Fact]
		public void WithNoSavedHeapRecordsAreCollectedFromTheStoredResults()
		{
			// Without Terminate no heap is saved, so Reset rebuilds the records from the stored
			// results.
			TestResultManager.Records.Pile( new TestResultRecord( Result( Setup( "A" ), "W", 1 ) ) );

			TestResultManager.Reset();

			Assert.Equal( "A", TestResultManager.Records[0].LeafTestSetup );
		}

		[Fact]
		public void MoveAsAPackage()
		{
			Fill( "A" );
			// A non-root result, filed after A, so records is Leaf, A.
			TestResultManager.Records.Push( new TestResultRecord( Result( Setup( "Leaf" ), "W", 2, false ) ) );
			ITestRecord[] records = TestResultManager.Records.ToArray();
			TestResultManager.Records.Modify( Edit( records[1], true, "f" ) );

			PackageTransporter transporter = TestResultManager.Records.Export( records );
			// An empty library, so only imported records appear.
			UseLibrary( Path.Combine( Folder, "other" ) );
			TestResultManager.Records.Import( transporter );

			ITestRecord[] imported = TestResultManager.Records.ToArray();
			Assert.Equal( new[] { "Leaf", "A" }, imported.Select( r => r.LeafTestSetup ) );
			Assert.Equal( new[] { false, true }, imported.Select( r => r.IsRoot ) );
			Assert.Equal( new[] { "f", "rem", "T2" }, new[] { imported[1].Flag, imported[1].Remarks, imported[1].TestTarget } );
			// The imported non-root record gets a new key.
			Assert.DoesNotContain( imported[0].Key, records.Select( r => r.Key ) );
			TestResultRecord result = TestResultManager.Records.QueryResult( imported[1] );
			// The setup and data vectors come through the package unchanged.
			Assert.Equal( "0", ((PrimitiveTestSetup)result.RecallSetup()).Settings["VStart"].Value );
			Assert.Equal( new[] { 0.0, 0.5, 1.0 }, result.RecallDataSet().Vectors[0].Values );
		}

		[Fact]
		public void ExportAsCsvText()
		{
			Fill( "A" );
			TestResultManager.Records.Push( new TestResultRecord( Result( Setup( "Leaf" ), "W", 2, false ) ) );
			Fill( "B" );
			ITestRecord[] records = TestResultManager.Records.ToArray();
			string path = Path.Combine( Folder, "out.csv" );

			TestResultManager.Records.Export( records, path );
			string[] lines = TestResultManager.Records.ExportToStream( records );

			// Only root records write a TestSetup line, newest first; Leaf is skipped.
			Assert.Equal( new[] { "TestSetup,B", "TestSetup,A" }, File.ReadAllLines( path ).Where( l => l.StartsWith( "TestSetup" ) ) );
			// ExportToStream gives the same lines as the file.
			Assert.Equal( File.ReadAllLines( path ), lines );
		}

		[Fact]
		public void ExportAsCsvTextTakesANonRootRecordSelectedManually()
		{
			TestResultManager.Records.Push( new TestResultRecord( Result( Setup( "Leaf" ), "W", 2, false ) ) );
			TestRecord record = (TestRecord)TestResultManager.Records[0];
			// Manual selection lets a non-root record be exported, and the export clears the
			// selection.
			record.IsSelectedManually = true;
			string path = Path.Combine( Folder, "out.csv" );

			TestResultManager.Records.Export( new[] { record }, path );

			Assert.Equal( "TestSetup,Leaf", File.ReadLines( path ).First() );
			Assert.False( record.IsSelectedManually );
		}

		[Fact]
		public void Deposit()
		{
			TestResultManager.Setup.ExportPath = ExportFolder;
			ITestRecord[] records = Fill( "A", "B" );

			string file = TestResultManager.Depository.Deposit( records );

			// The file is named by ExemplifyFileName for the first record, with ".xtr", in the
			// export folder.
			Assert.Equal( Path.Combine( ExportFolder, TestResultManager.Setup.ExemplifyFileName( records[0] ) + ".xtr" ), file );
			TestDataSetPackage package = new TestDataSetPackage( new PackageTransporter( File.ReadAllBytes( file ) ), false );
			Assert.Equal( new[] { "B", "A" }, package.TestData.Select( d => d.TestSetup.Title ) );
		}

		[Fact]
		public void DepositWithTheTextFileExporterWritesACsvFilePerRootRecord()
		{
			TestResultManager.Setup.ExportPath = ExportFolder;
			// With only the text exporter enabled, one CSV is written per root record; Leaf is
			// skipped, so there are 2 files.
			TestResultManager.Setup.RawExporter.Enabled = false;
			TestResultManager.Setup.TextFileExporter.Enabled = true;
			TestResultManager.Records.Push( new TestResultRecord( Result( Setup( "Leaf" ), "W", 2, false ) ) );
			ITestRecord[] records = Fill( "A", "B" );

			TestResultManager.Depository.Deposit( records );

			string[] index = File.ReadAllLines( Path.Combine( ExportFolder, "index.txt" ) );
			// Each index line starts with the record's ToString before a tab; the order here is A
			// then B.
			Assert.Equal( new[] { records[1].ToString(), records[0].ToString() }, index.Select( l => l.Substring( 0, l.IndexOf( '\t' ) ) ) );
			Assert.Equal( 2, Directory.GetFiles( ExportFolder, "*.CSV" ).Length );
		}

		[Fact]
		public void Sizes()
		{
			ITestRecordHeap heap = TestResultManager.Records;
			ITestRecord[] records = Fill( "A", "B" );
			string file = ModuleFile( typeof( TestResultRecord ).FullName, records[0].Key );
			long length = new FileInfo( file ).Length;

			List<long> own = heap.GetFileSize( records.Take( 1 ).ToArray() );
			List<long> children = heap.GetChildrenFileSize( records.Take( 1 ).ToArray() );
			List<long> total = heap.GetTotalFileSize( records.Take( 1 ).ToArray() );

			TestResultRecord result = TestResultManager.Records.QueryResult( records[0] );
			long childLength = new FileInfo( ModuleFile( typeof( DataSet ).FullName, result.DataSetBinding.ModuleId ) ).Length
				+ new FileInfo( ModuleFile( typeof( TestSetupProvider ).FullName, result.SetupProviderBinding.ModuleId ) ).Length;

			// The second element is 4096 here for the one own file and 8192 for the two child
			// files.
			Assert.Equal( new long[] { length, 4096 }, own );
			Assert.Equal( new long[] { childLength, 8192 }, children );
			// Totals are the element-wise sums of own and children.
			Assert.Equal( new long[] { own[0] + children[0], own[1] + children[1] }, total );
			Assert.Equal( File.GetLastWriteTime( file ), heap.GetLastWriteTime( records[0] ) );
		}

		[Fact]
		public void SizesOfARecordNotHeldThrow()
		{
			ITestRecordHeap heap = TestResultManager.Records;
			TestRecord stranger = new TestRecord( Guid.NewGuid() );

			// A record the heap does not hold throws rather than giving zero.
			Assert.Throws<MissingTestRecordException>( () => heap.GetFileSize( new ITestRecord[] { stranger } ) );
			Assert.Throws<MissingTestRecordException>( () => heap.GetLastWriteTime( stranger ) );
		}

		[Fact]
		public void ReAnalysis()
		{
			ITestRecord[] records = Fill( "A" );
			AnalysisSuite suite = new AnalysisSuite( records[0].Key );

			TestResultManager.Records.Modify( suite, Setup( "Re" ) );

			// The library saves a module in place, so the record keeps its key.
			ITestRecord found = TestResultManager.Records.Find( suite );
			Assert.Equal( records[0].Key, suite.StoreKey );
			TestResultRecord result = TestResultManager.Records.QueryResult( found );
			Assert.Equal( "Re", result.RecallSetup().Profile.Name );
			// The data set holds this same suite instance.
			Assert.Same( suite, result.RecallDataSet().Analysis );

			TestResultManager.Terminate();
			// The re-analysed setup is still there in a copied library.
			UseLibrary( CopyLibrary() );
			Assert.Equal( "Re", TestResultManager.Records.QueryResult( found ).RecallSetup().Profile.Name );
		}

		[Fact]
		public void ReAnalysisOfAnUnknownKeyChangesNothing()
		{
			ITestRecord[] records = Fill( "A" );
			AnalysisSuite suite = new AnalysisSuite( Guid.NewGuid() );
			Guid key = suite.StoreKey;

			TestResultManager.Records.Modify( suite, Setup( "Re" ) );

			// An unknown key leaves the suite's key, the heap and the stored setup unchanged.
			Assert.Equal( key, suite.StoreKey );
			Assert.Null( TestResultManager.Records.Find( suite ) );
			Assert.Equal( "A", TestResultManager.Records.QueryResult( records[0] ).RecallSetup().Profile.Name );
		}
	}
}
