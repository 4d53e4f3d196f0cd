/*
 * Tests XmlAppendixMap, which holds XML documents under string keys. The tests check that a
 * record's appendices come back after the manager terminates and the library is reloaded from a
 * copy. They also check that a map and its clone change independently, that a Set that fails
 * leaves the map unchanged, and that assigning Pairs copies the entries. Read parses a stored
 * stream into one string, so a single comparison such as ":chart log" checks the namespace, the
 * element name and the attribute together.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

namespace Agilent.B1500.Test.Products.Tests
{
	public class AppendixTests : LibraryTest
	{
		/// <summary>
		/// Wraps XML text as UTF-8 bytes in a stream, the form that Set and the record's appendices
		/// take.
		/// </summary>
		private static MemoryStream Xml( string text )
		{
			return new MemoryStream( Encoding.UTF8.GetBytes( text ) );
		}

		/// <summary>
		/// The document element's namespace, name and attribute v (the module file's XML may
		/// declare the empty namespace again).
		/// </summary>
		private static string Read( XmlAppendixMap map, string key )
		{
			XmlDocument dom = new XmlDocument();
			dom.Load( map.GetAsMemoryStream( key ) );
			XmlElement e = dom.DocumentElement;
			// For "<a v=\"2\" />" in no namespace this gives ":a 2". A missing attribute gives an
			// empty string, so "<b />" reads ":b ".
			return e.NamespaceURI + ":" + e.LocalName + " " + e.GetAttribute( "v" );
		}

		[Fact]
		public void AppendicesSurviveSavingAndLoadingTheRecord()
		{
			TestResultRecord record = new TestResultRecord( Result( Setup( "A" ), "W", 1 ) );
			record.Appendices.Set( "chart", Xml( "<chart v=\"log\" />" ) );
			TestResultManager.Records.Push( record );

			// Terminate writes the records, and UseLibrary on a copy drops what the manager holds.
			// The record can then only come back from the files that Terminate wrote.
			TestResultManager.Terminate();
			UseLibrary( CopyLibrary() );

			XmlAppendixMap loaded = TestResultManager.Records.QueryResult( TestResultManager.Records[0] ).Appendices;
			Assert.Equal( new[] { "chart" }, loaded.GetKeys() );
			Assert.Equal( ":chart log", Read( loaded, "chart" ) );
		}

		[Fact]
		public void SetLeavesAClonedMapAndAFailedLoadAsTheyWere()
		{
			XmlAppendixMap map = new XmlAppendixMap();
			map.Set( "a", Xml( "<a />" ) );
			map.Set( "b", Xml( "<b />" ) );
			XmlAppendixMap clone = (XmlAppendixMap)map.Clone();

			map.Set( "a", Xml( "<a v=\"2\" />" ) );
			clone.Set( "b", Xml( "<b v=\"3\" />" ) );
			// "<a" is not well-formed, so Set throws. The asserts below show that "a" still holds
			// v="2" and that the count stays at 2.
			Assert.Throws<XmlException>( () => map.Set( "a", Xml( "<a" ) ) );

			Assert.Equal( 2, map.Count );
			Assert.Equal( new[] { "a", "b" }, clone.GetKeys().OrderBy( k => k ) );
			Assert.Equal( ":a 2", Read( map, "a" ) );
			Assert.Equal( ":b ", Read( map, "b" ) );
			Assert.Equal( ":a ", Read( clone, "a" ) );
			Assert.Equal( ":b 3", Read( clone, "b" ) );
			// An unknown key gives an empty stream rather than an exception.
			Assert.Equal( 0, map.GetAsMemoryStream( "none" ).Length );
		}

		[Fact]
		public void PairsCarryTheMapAndANullPairLeavesItAsItWas()
		{
			XmlAppendixMap map = new XmlAppendixMap();
			map.Set( "a", Xml( "<a v=\"1\" />" ) );
			XmlAppendixMap copy = new XmlAppendixMap();
			copy.Pairs = map.Pairs;

			// The array ends with a null entry, so the assignment throws ArgumentException. The
			// asserts show that copy still holds only "a" and has not gained "b".
			Assert.Throws<ArgumentException>( () => copy.Pairs = new[] { new XmlAppendixMap.Pair( "b", null ), null } );

			Assert.Equal( new[] { "a" }, copy.GetKeys() );
			Assert.Equal( ":a 1", Read( copy, "a" ) );
		}
	}
}
