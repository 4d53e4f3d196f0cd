/*
 * Tests the recording and auto-export path: each test sets switches on TestResultManager.Setup,
 * hands results to TestResultManager.Recorder through Pile or Push, then checks
 * TestResultManager.Records and the files written under ExportFolder. Push files a root record and
 * exports it together with the results piled before it. Pile files a non-root record without
 * exporting it. The helpers at the end layer settings on the shared Setup: ExportingSetup sets the
 * path and turns exporting on, TextFileSetup also swaps the raw exporter for the text-file
 * exporter, and WriteXslt supplies a stylesheet for the custom exporter.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Agilent.B1500.Test.Methods;
using Agilent.B1500.Test.Products.ServiceInterface;
using Agilent.B1500.Transport.CSVExport.ServiceInterface;
using Xunit;

namespace Agilent.B1500.Test.Products.Tests
{
	public class RecorderTests : LibraryTest
	{
		#region Recording

		[Fact]
		public void PushedResultIsStoredWithItsSetupAndData()
		{
			// Push files the result as a root, preserved record; the Pile test below shows the
			// opposite flags for a piled one.
			TestResultManager.Recorder.Push( Result( Setup( "Id-Vg" ), "W1", 19 ) );
			UseLibrary( CopyLibrary() );

			// The asserts read the record back after the UseLibrary call, not from the object that
			// was pushed.
			TestRecord record = (TestRecord)TestResultManager.Records.ToArray()[0];
			Assert.Equal( "Id-Vg", record.LeafTestSetup );
			Assert.Equal( "W1", record.TestTarget );
			Assert.Equal( 19, record.IterationIndex );
			Assert.True( record.Preserved );
			Assert.True( record.IsRoot );
			TestResultRecord stored = TestResultManager.Records.QueryResult( record );
			TestSetup setup = stored.RecallSetup();
			Assert.Equal( "Id-Vg", setup.Profile.Name );
			Assert.Equal( "0", setup.Settings["VStart"].Value );
			DataSet data = stored.RecallDataSet();
			Assert.Equal( new[] { "V", "I" }, data.Vectors.Select( v => v.Name ) );
			// Vector index 1 is "I", so these are the three current values stored with the result.
			Assert.Equal( new[] { 1e-9, 2e-6, 4e-6 }, data.Vectors[1].Values );
		}

		[Fact]
		public void PileFilesWithoutDrainingAndPushDrains()
		{
			// Exporting on and heaping off make Setup.Preserving false, so records may drain.
			TestResultManager.Setup.Exporting = true;
			TestResultManager.Setup.Heaping = false;
			TestResultManager.Setup.RawExporter.Enabled = false;
			// With Grace at zero, nothing delays the draining, so its effect is visible right
			// after the next Push.
			TestResultManager.Records.Grace = 0;

			TestResultManager.Recorder.Pile( Result( Setup( "Id-Vg" ), "W1", 1, false ) );

			TestRecord record = (TestRecord)TestResultManager.Records.ToArray()[0];
			Assert.False( record.Preserved );
			Assert.False( record.IsRoot );

			// The Push drains both the piled record and its own, so Records ends at 0, not 1.
			TestResultManager.Recorder.Push( Result( Setup( "Id-Vg" ), "W1", 2 ) );
			Assert.Equal( 0, TestResultManager.Records.Count );
		}

		[Fact]
		public void WithoutRecordingTheHeapStaysAsItIs()
		{
			TestResultManager.Setup.Recording = false;

			// Turning Recording off swaps in a NullTestRecorder, whose Push and Pile add nothing
			// to Records.
			Assert.IsType<NullTestRecorder>( TestResultManager.Recorder );
			TestResultManager.Recorder.Push( Result( Setup( "Id-Vg" ), "W1", 1 ) );
			TestResultManager.Recorder.Pile( Result( Setup( "Id-Vg" ), "W1", 2 ) );
			Assert.Equal( 0, TestResultManager.Records.Count );
		}

		#endregion

		#region Auto-export

		[Fact]
		public void PushWritesOneFilePerEnabledExporterWithThePiledResults()
		{
			TestRecordingSetup setup = ExportingSetup();
			// The raw exporter is left on by ExportingSetup, so with these four there are five
			// enabled exporters and five files.
			setup.RawZipExporter.Enabled = true;
			setup.CsvExporter.Enabled = true;
			setup.XmlssExporter.Enabled = true;
			setup.CustomExporter.XsltPath = WriteXslt();
			setup.CustomExporter.Extension = ".txt";
			setup.CustomExporter.Enabled = true;

			TestResultManager.Recorder.Pile( Result( Setup( "Child" ), "W1", 1, false ) );
			TestResultManager.Recorder.Pile( Result( Setup( "Next" ), "W1", 2, false ) );
			TestResultManager.Recorder.Push( Result( Setup( "Id-Vg" ), "W1", 19 ) );

			ITestRecord record = TestResultManager.Records.ToArray()[0];
			string name = setup.ExemplifyFileName( record );
			Func<string, string> file = extension => Path.Combine( ExportFolder, name + extension );

			XDocument image = XDocument.Load( file( ".xtr" ) );
			// The pushed root comes first in the package, followed by the piled results in the
			// order they were piled.
			Assert.Equal( new[] { "Id-Vg", "Child", "Next" }, image.Root.Elements( "TestData" ).Select( d => (string)d.Element( "TestSetup" ).Attribute( "Title" ) ) );
			using (ZipArchive zip = ZipFile.OpenRead( file( ".ztr" ) )) {
				Assert.Equal( name + ".xtr", Assert.Single( zip.Entries ).Name );
				Assert.Equal( 3, XDocument.Load( zip.Entries[0].Open() ).Root.Elements( "TestData" ).Count() );
			}
			string[] csv = File.ReadAllLines( file( ".csv" ) );
			Assert.Equal( "TestSetup,Id-Vg", csv[0] );
			Assert.Contains( "0.5,2E-06", csv );
			Assert.Contains( "TestSetup,Child", csv );
			Assert.Equal( "Workbook", XDocument.Load( file( ".xml" ) ).Root.Name.LocalName );
			// The stylesheet from WriteXslt joins the three titles with commas, and after the bar
			// counts the vectors of the first TestData, which holds V and I, giving 2.
			Assert.Equal( "Id-Vg,Child,Next|2", File.ReadAllText( file( ".txt" ) ) );

			string[] index = File.ReadAllLines( Path.Combine( ExportFolder, "index.txt" ) );
			// Index lines run from the last exporter written back to the raw .xtr, one line per
			// file.
			Assert.Equal( new[] { ".txt", ".xml", ".csv", ".ztr", ".xtr" }.Select( e => record + "\t->\t" + name + e ), index );
			// Splitting on "<a href=" gives one more piece than there are links, so 6 pieces means
			// 5 links, matching the five index lines.
			Assert.Equal( 5, File.ReadAllText( Path.Combine( ExportFolder, "index.html" ) ).Split( "<a href=" ).Length - 1 );
		}

		[Fact]
		public void TakenNamesAreNumberedAndIndexedNewestFirst()
		{
			TestRecordingSetup setup = ExportingSetup();
			setup.FileNaming.Customizing = true;
			// With this format, target "W" and iteration 7 give the base name "W#7".
			setup.FileNaming.CustomFormat = "{3}#{2}";

			for (int i = 0; i < 3; i++) {
				// Each push of the same result asks for the same name; the second and third get
				// "-2" and "-3" appended.
				TestResultManager.Recorder.Push( Result( Setup( "Id-Vg" ), "W", 7 ) );
			}

			string[] index = File.ReadAllLines( Path.Combine( ExportFolder, "index.txt" ) );
			Assert.Equal( new[] { "W#7-3.xtr", "W#7-2.xtr", "W#7.xtr" }, index.Select( l => l.Split( "\t->\t" )[1] ) );
			Assert.All( index.Select( f => f.Split( "\t->\t" )[1] ), f => Assert.True( File.Exists( Path.Combine( ExportFolder, f ) ) ) );
			string html = File.ReadAllText( Path.Combine( ExportFolder, "index.html" ) );
			// The '#' must reach the HTML as %23, and the newest file, W#7-3, is linked above the
			// oldest.
			Assert.True( html.IndexOf( "href=\"W%237-3.xtr\"" ) < html.IndexOf( "href=\"W%237.xtr\"" ) );
			Assert.DoesNotContain( "href=\"W#", html );
		}

		[Theory]
		[InlineData( "txt" )]
		[InlineData( ".txt" )]
		public void CustomExtensionGetsOnePeriod( string extension )
		{
			TestRecordingSetup setup = ExportingSetup();
			setup.RawExporter.Enabled = false;
			setup.CustomExporter.XsltPath = WriteXslt();
			// Both "txt" and ".txt" must end up as exactly ".txt" on the exported file.
			setup.CustomExporter.Extension = extension;
			setup.CustomExporter.Enabled = true;

			TestResultManager.Recorder.Push( Result( Setup( "Id-Vg" ), "W1", 1 ) );

			string name = setup.ExemplifyFileName( TestResultManager.Records.ToArray()[0] );
			// Only the custom output and the two index files are present, because the raw exporter
			// is off and WriteXslt writes outside ExportFolder.
			Assert.Equal( new[] { name + ".txt", "index.html", "index.txt" }, Directory.GetFiles( ExportFolder ).Select( Path.GetFileName ).Order() );
		}

		[Theory]
		[InlineData( "no path", typeof( NoAutoExportPathException ) )]
		[InlineData( "no xslt", typeof( NoAutoExportXsltException ) )]
		[InlineData( "bad extension", typeof( InvalidAutoExportFileExtensionException ) )]
		public void FailedExportStillFilesTheResult( string fault, Type cause )
		{
			TestRecordingSetup setup = ExportingSetup();
			// Each case breaks one setting: an empty export path, an empty XSLT path, or an
			// extension holding a slash.
			if (fault == "no path") {
				setup.ExportPath = "";
			}
			else {
				setup.RawExporter.Enabled = false;
				setup.CustomExporter.XsltPath = fault == "no xslt" ? "" : WriteXslt();
				setup.CustomExporter.Extension = fault == "no xslt" ? ".csv" : "a/b";
				setup.CustomExporter.Enabled = true;
			}

			// The exporter's own exception arrives wrapped as the InnerException of
			// AutoExportFailureException.
			AutoExportFailureException failure = Assert.Throws<AutoExportFailureException>( () => TestResultManager.Recorder.Push( Result( Setup( "Id-Vg" ), "W1", 1 ) ) );

			Assert.IsType( cause, failure.InnerException );
			// Even though the export failed, the pushed result is still filed as the single
			// record.
			Assert.Equal( "Id-Vg", Assert.Single( TestResultManager.Records.ToArray() ).LeafTestSetup );
		}

		#endregion

		#region Text-file export

		[Theory]
		[InlineData( EDelimiter.Comma, ".CSV", "0.5,2E-06" )]
		[InlineData( EDelimiter.Space, ".PRN", "0.5 2E-06" )]
		[InlineData( EDelimiter.Tab, ".TXT", "0.5\t2E-06" )]
		public void PileAndPushWriteTheDataInTheDelimiter( EDelimiter delimiter, string extension, string row )
		{
			TestRecordingSetup setup = TextFileSetup();
			setup.CSVSettings.Delimiter = delimiter;

			TestResultManager.Recorder.Pile( Result( Setup( "Piled" ), "W1", 1, false ) );
			TestResultManager.Recorder.Push( Result( Setup( "Pushed" ), "W1", 2 ) );

			foreach (ITestRecord record in TestResultManager.Records.ToArray()) {
				// File names use the upper-case extension that goes with the chosen delimiter, one
				// file per record.
				string[] lines = File.ReadAllLines( Path.Combine( ExportFolder, setup.ExemplifyFileName( record ) + extension ) );
				Assert.Contains( row, lines );
				Assert.EndsWith( record.LeafTestSetup, lines[0] );
			}
			// Exactly two files: one for the piled record and one for the pushed record, with no
			// index files beside them.
			Assert.Equal( 2, Directory.GetFiles( ExportFolder ).Length );
		}

		[Fact]
		public void TracingHoldsResultsUntilTheRootComes()
		{
			TestRecordingSetup setup = TextFileSetup();
			// Tracing makes the text-file exporter hold results back until a root result is
			// pushed.
			setup.CSVSettings.TestKind = ETestKind.Tracing;
			setup.FileNaming.Customizing = true;
			setup.FileNaming.CustomFormat = "{3}";

			TestResultManager.Recorder.Pile( Result( Setup( "First" ), "W1", 1, false ) );
			TestResultManager.Recorder.Push( Result( Setup( "Second" ), "W1", 1, false ) );
			// Neither the Pile nor the non-root Push wrote anything yet.
			Assert.False( Directory.Exists( ExportFolder ) && Directory.GetFiles( ExportFolder ).Length > 0 );

			TestResultManager.Recorder.Push( Result( Setup( "Root" ), "W1", 1 ) );

			// All three results share the base name "W1", so the second and third files are
			// numbered, in the order the results arrived.
			string[] firstLines = new[] { "W1.CSV", "W1-2.CSV", "W1-3.CSV" }.Select( f => File.ReadLines( Path.Combine( ExportFolder, f ) ).First() ).ToArray();
			Assert.Equal( new[] { "TestSetup,First", "TestSetup,Second", "TestSetup,Root" }, firstLines );
		}

		#endregion

		#region Recording setup

		[Fact]
		public void PreservingKeepsHeapingAndExportingAndRestoresThem()
		{
			TestRecordingSetup setup = TestResultManager.Setup;
			setup.Exporting = true;
			setup.Heaping = false;

			// Turning Preserving off stores the current Heaping and Exporting values in
			// PreservingContext, then switches Exporting and Recording off.
			setup.Preserving = false;
			Assert.False( setup.PreservingContext.Heaping );
			Assert.True( setup.PreservingContext.Exporting );
			Assert.False( setup.Exporting || setup.Recording );
			Assert.IsType<NullTestRecorder>( TestResultManager.Recorder );

			// Turning it back on restores the stored values and clears the context.
			setup.Preserving = true;
			Assert.False( setup.Heaping );
			Assert.True( setup.Exporting && setup.Recording );
			Assert.Null( setup.PreservingContext );
		}

		[Theory]
		[InlineData( true )]
		[InlineData( false )]
		public void ExportingOnWhilePreservedEndsThePreservation( bool exporting )
		{
			TestRecordingSetup setup = TestResultManager.Setup;
			setup.Preserving = false;

			// Setting Exporting to true during preservation ends it, clearing the context and
			// turning Recording back on. Setting it to false leaves the preservation in place.
			setup.Exporting = exporting;

			Assert.Equal( exporting, setup.PreservingContext == null );
			Assert.Equal( exporting, setup.Recording );
			Assert.Equal( exporting, setup.Exporting );
		}

		[Fact]
		public void ExportPathRulesKeepOrNullifyTheDepot()
		{
			TestRecordingSetup setup = ExportingSetup();

			// A path holding a NUL character is refused, and the previous path stays in place.
			Assert.Throws<InvalidAutoExportPathException>( () => setup.ExportPath = "a\0b" );
			Assert.Equal( ExportFolder, setup.ExportPath );
			TestResultManager.Recorder.Push( Result( Setup( "Id-Vg" ), "W1", 1 ) );
			Assert.Single( Directory.GetFiles( ExportFolder, "*.xtr" ) );

			// An empty path is accepted by the setter, but the next Push then fails with
			// AutoExportFailureException.
			setup.ExportPath = "";
			Assert.Equal( "", setup.ExportPath );
			Assert.Throws<AutoExportFailureException>( () => TestResultManager.Recorder.Push( Result( Setup( "Id-Vg" ), "W1", 2 ) ) );
		}

		[Fact]
		public void ExporterSetterBindsTheExporterToTheDepot()
		{
			TestRecordingSetup setup = ExportingSetup();
			setup.RawExporter.Enabled = false;

			// An exporter assigned through the setter writes into ExportFolder on the next Push
			// with no further setup.
			setup.XmlssExporter = new TestRecordXmlssExporter { Enabled = true };
			TestResultManager.Recorder.Push( Result( Setup( "Id-Vg" ), "W1", 1 ) );

			Assert.Single( Directory.GetFiles( ExportFolder, "*.xml" ) );
		}

		[Theory]
		[InlineData( false, "{0}/{3}", "'Setup Name'['Device ID'(123);" )]
		[InlineData( true, "{0}_{3}_{2}_{4}", "'Setup Name'_'Device ID'_123_#" )]
		public void ExemplifiedFileNameIsTheSampleRecordConformed( bool customizing, string format, string start )
		{
			TestRecordingSetup setup = TestResultManager.Setup;
			setup.FileNaming.Customizing = customizing;
			setup.FileNaming.CustomFormat = format;

			string name = setup.ExemplifyFileName();

			Assert.StartsWith( start, name );
			// Whatever the format, the exemplified name must pass the file-name compliance test.
			Assert.True( TestRecordDepotTraits.FileName.TestCompliance( name ) );
		}

		[Theory]
		[InlineData( "{0}/{3}", typeof( FileNameIncompatibleTestRecordFormatException ) )]
		[InlineData( "{9}", typeof( TestRecordFormatException ) )]
		public void UnfitCustomFormatIsRefused( string format, Type error )
		{
			TestRecordingSetup setup = TestResultManager.Setup;
			setup.FileNaming.Customizing = true;
			setup.FileNaming.CustomFormat = format;

			Assert.IsType( error, Record.Exception( () => setup.ExemplifyFileName() ) );
		}

		#endregion

		#region File-name rules

		[Theory]
		[InlineData( " a/b ", "a_b" )]
		[InlineData( "a?b*c", "a_b_c" )]
		[InlineData( "a\t\tb\n", "ab" )]
		public void ConformReplacesOrDropsWhatFileNamesCannotHold( string value, string conformed )
		{
			Assert.Equal( conformed, TestRecordDepotTraits.FileName.Conform( value ) );
			Assert.True( TestRecordDepotTraits.FileName.TestCompliance( conformed ) );
			// The trimmed input is checked so that only the illegal characters, not the outer
			// spaces, make it fail compliance.
			Assert.False( TestRecordDepotTraits.FileName.TestCompliance( value.Trim() ) );
		}

		[Fact]
		public void HrefEscapesEveryHash()
		{
			// Both hashes are escaped, not only the first.
			Assert.Equal( "a%23b%23", TestRecordDepotTraits.Index.Html.Href.EscapeMetaChars( "a#b#" ) );
		}

		#endregion

		#region Helpers

		private TestRecordingSetup ExportingSetup()
		{
			// The shared Setup is changed in place and returned, so later changes by the caller
			// add to these settings.
			TestRecordingSetup setup = TestResultManager.Setup;
			setup.ExportPath = ExportFolder;
			setup.Exporting = true;
			return setup;
		}

		private TestRecordingSetup TextFileSetup()
		{
			TestRecordingSetup setup = ExportingSetup();
			// Turning raw off leaves the text-file exporter as the only writer.
			setup.RawExporter.Enabled = false;
			setup.TextFileExporter.Enabled = true;
			return setup;
		}

		/// <summary>
		/// An XSLT that writes the titles of the package's test data and the count of its vectors.
		/// </summary>
		private string WriteXslt()
		{
			// The stylesheet goes into Folder rather than ExportFolder, so tests that count
			// exported files do not see it.
			string path = Path.Combine( Folder, "titles.xslt" );
			File.WriteAllText( path,
				"<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>"
				+ "<xsl:output method='text'/><xsl:template match='/'>"
				+ "<xsl:for-each select='TestDataSetPackage/TestData'><xsl:if test='position() &gt; 1'>,</xsl:if><xsl:value-of select='TestSetup/@Title'/></xsl:for-each>"
				+ "|<xsl:value-of select='count(TestDataSetPackage/TestData[1]/MeasurementData/Vectors/Vector)'/>"
				+ "</xsl:template></xsl:stylesheet>" );
			return path;
		}

		#endregion
	}
}
