// Stand-in for the larger program's conversion part (Agilent.B1500.Conversion): turns the image
// of a test data set package into CSV text, an XML Spreadsheet 2003 workbook, or whatever a
// user's XSLT makes of it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Agilent.B1500.Transport;

namespace Agilent.B1500.Conversion
{
	/// <summary>
	/// Applies an XSLT to a package image; subclasses write the image in a fixed format instead.
	/// </summary>
	public class Convertor
	{
		/// <summary>
		/// Compiles the XSLT (no DTD, no document(), no scripts, no imports) and reads the image.
		/// Both streams are read here and left open.
		/// </summary>
		public Convertor( Stream xslt, Stream image )
		{
			if( xslt == null )
			{
				throw new ArgumentNullException( "xslt" );
			}
			if( image == null )
			{
				throw new ArgumentNullException( "image" );
			}

			transform = new XslCompiledTransform();
			using( XmlReader reader = XmlReader.Create( xslt, CreateReaderSettings() ) )
			{
				transform.Load( reader, XsltSettings.Default, null );
			}

			using( XmlReader reader = XmlReader.Create( image, CreateReaderSettings() ) )
			{
				document = new XPathDocument( reader );
			}
		}

		/// <summary>
		/// Reads the image as a test data set package for a subclass's own StoreTo.
		/// </summary>
		protected Convertor( Stream image )
		{
			if( image == null )
			{
				throw new ArgumentNullException( "image" );
			}

			package = PackageImage.Read<TestDataSetPackage>( image );
		}

		/// <summary>
		/// The package read by the protected constructor; null for an XSLT convertor.
		/// </summary>
		protected TestDataSetPackage Package
		{
			get { return package; }
		}

		/// <summary>
		/// Writes the XSLT's result with the XSLT's own output settings (UTF-8 without a byte
		/// order mark unless the XSLT names another encoding). The stream is left open.
		/// </summary>
		public virtual void StoreTo( Stream stream )
		{
			if( transform == null )
			{
				throw new InvalidOperationException( "This convertor holds no XSLT." );
			}

			XmlWriterSettings settings = transform.OutputSettings.Clone();
			if( settings.Encoding is UTF8Encoding )
			{
				settings.Encoding = new UTF8Encoding( false );
			}
			settings.CloseOutput = false;

			using( XmlWriter writer = XmlWriter.Create( stream, settings ) )
			{
				transform.Transform( document, null, writer, null );
			}
		}

		private static XmlReaderSettings CreateReaderSettings()
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.XmlResolver = null;
			return settings;
		}

		private readonly XslCompiledTransform transform;
		private readonly XPathDocument document;
		private readonly TestDataSetPackage package;
	}

	/// <summary>
	/// Writes each test data of the image as comma-separated lines (UTF-8, CRLF), a blank line
	/// between two test data.
	/// </summary>
	public class CsvConvertor : Convertor
	{
		public CsvConvertor( Stream image ) : base( image )
		{
		}

		public override void StoreTo( Stream stream )
		{
			using( StreamWriter writer = new StreamWriter( stream, new UTF8Encoding( false ), 4096, true ) )
			{
				writer.NewLine = CsvFields.NewLine;

				bool first = true;
				foreach( TestData data in Package.TestData )
				{
					if( !first )
					{
						writer.WriteLine();
					}
					first = false;

					foreach( object[] row in TestDataSheet.CreateRows( data ) )
					{
						string[] fields = new string[row.Length];
						for( int i = 0; i < row.Length; i++ )
						{
							fields[i] = CsvFields.ToText( row[i] );
						}
						writer.WriteLine( CsvFields.Join( fields, ',' ) );
					}
				}
			}
		}
	}

	/// <summary>
	/// Writes the image as an XML Spreadsheet 2003 workbook, one worksheet per test data, with
	/// the same rows as the CSV convertor.
	/// </summary>
	public class XmlssConvertor
	{
		private const string SpreadsheetNamespace = "urn:schemas-microsoft-com:office:spreadsheet";

		public XmlssConvertor( Stream image )
		{
			if( image == null )
			{
				throw new ArgumentNullException( "image" );
			}

			package = PackageImage.Read<TestDataSetPackage>( image );
		}

		public void StoreTo( Stream stream )
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding( false );
			settings.Indent = true;
			settings.CloseOutput = false;

			using( XmlWriter writer = XmlWriter.Create( stream, settings ) )
			{
				writer.WriteStartDocument();
				writer.WriteProcessingInstruction( "mso-application", "progid=\"Excel.Sheet\"" );
				writer.WriteStartElement( "Workbook", SpreadsheetNamespace );
				writer.WriteAttributeString( "xmlns", "o", null, "urn:schemas-microsoft-com:office:office" );
				writer.WriteAttributeString( "xmlns", "x", null, "urn:schemas-microsoft-com:office:excel" );
				writer.WriteAttributeString( "xmlns", "ss", null, SpreadsheetNamespace );

				HashSet<string> names = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
				foreach( TestData data in package.TestData )
				{
					string title = data.TestSetup == null ? null : data.TestSetup.Title;
					WriteWorksheet( writer, CreateSheetName( title, names ), TestDataSheet.CreateRows( data ) );
				}

				// A workbook needs one worksheet at least.
				if( package.TestData.Count == 0 )
				{
					WriteWorksheet( writer, CreateSheetName( null, names ), new List<object[]>() );
				}

				writer.WriteEndElement();
				writer.WriteEndDocument();
			}
		}

		private static void WriteWorksheet( XmlWriter writer, string name, List<object[]> rows )
		{
			writer.WriteStartElement( string.Empty, "Worksheet", SpreadsheetNamespace );
			writer.WriteAttributeString( "ss", "Name", SpreadsheetNamespace, name );
			writer.WriteStartElement( string.Empty, "Table", SpreadsheetNamespace );

			foreach( object[] row in rows )
			{
				writer.WriteStartElement( string.Empty, "Row", SpreadsheetNamespace );
				foreach( object cell in row )
				{
					writer.WriteStartElement( string.Empty, "Cell", SpreadsheetNamespace );
					if( cell != null )
					{
						bool number = cell is double && double.IsFinite( (double)cell );

						writer.WriteStartElement( string.Empty, "Data", SpreadsheetNamespace );
						writer.WriteAttributeString( "ss", "Type", SpreadsheetNamespace, number ? "Number" : "String" );
						writer.WriteString( CsvFields.ToText( cell ) );
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		/// <summary>
		/// A worksheet name from the setup's title: at most 31 characters, none of []:*?/\, no
		/// apostrophe at either end, unique in the workbook regardless of case.
		/// </summary>
		private static string CreateSheetName( string title, HashSet<string> used )
		{
			const int limit = 31;

			StringBuilder builder = new StringBuilder( title ?? string.Empty );
			for( int i = 0; i < builder.Length; i++ )
			{
				if( "[]:*?/\\".IndexOf( builder[i] ) >= 0 || char.IsControl( builder[i] ) )
				{
					builder[i] = '_';
				}
			}

			string stem = builder.ToString().Trim().Trim( '\'' );
			if( stem.Length == 0 )
			{
				stem = "TestData";
			}
			if( stem.Length > limit )
			{
				stem = stem.Substring( 0, limit );
			}

			string name = stem;
			for( int n = 2; used.Contains( name ); n++ )
			{
				string suffix = " (" + n.ToString( CultureInfo.InvariantCulture ) + ")";
				name = stem.Substring( 0, Math.Min( stem.Length, limit - suffix.Length ) ).TrimEnd( '\'' ) + suffix;
			}

			used.Add( name );
			return name;
		}

		private readonly TestDataSetPackage package;
	}

	/// <summary>
	/// The rows that the convertors write for one test data: the setup's title, its settings,
	/// the metadata parameters, a header of data names, then the data rows. A cell is a string,
	/// a double, or null for an empty cell.
	/// </summary>
	internal static class TestDataSheet
	{
		public static List<object[]> CreateRows( TestData data )
		{
			List<object[]> rows = new List<object[]>();

			TestSetup setup = data.TestSetup;
			if( setup != null )
			{
				rows.Add( new object[] { "TestSetup", setup.Title ?? string.Empty } );
				AddParameters( rows, setup.Settings );
			}

			MeasurementData measurement = data.MeasurementData;
			if( measurement != null )
			{
				if( measurement.MetaData != null )
				{
					AddParameters( rows, measurement.MetaData.Parameters );
				}

				List<DataVector> vectors = measurement.Vectors ?? new List<DataVector>();
				if( vectors.Count > 0 )
				{
					object[] header = new object[vectors.Count];
					int length = 0;
					for( int i = 0; i < vectors.Count; i++ )
					{
						header[i] = vectors[i].Name ?? string.Empty;
						length = Math.Max( length, Count( vectors[i] ) );
					}
					rows.Add( header );

					for( int r = 0; r < length; r++ )
					{
						object[] row = new object[vectors.Count];
						for( int i = 0; i < vectors.Count; i++ )
						{
							row[i] = r < Count( vectors[i] ) ? (object)vectors[i].Values[r] : null;
						}
						rows.Add( row );
					}
				}
			}

			return rows;
		}

		private static void AddParameters( List<object[]> rows, ParameterCollection parameters )
		{
			if( parameters == null )
			{
				return;
			}

			foreach( Parameter parameter in parameters )
			{
				rows.Add( new object[] { parameter.Name ?? string.Empty, parameter.Value ?? string.Empty } );
			}
		}

		private static int Count( DataVector vector )
		{
			return vector.Values == null ? 0 : vector.Values.Count;
		}
	}

	/// <summary>
	/// Delimited text by the CSV rules: a field holding the delimiter, a quote or a line break is
	/// quoted, its quotes doubled. Numbers are written invariant and round-trippable.
	/// </summary>
	internal static class CsvFields
	{
		public const string NewLine = "\r\n";

		public static string ToText( object cell )
		{
			if( cell == null )
			{
				return string.Empty;
			}
			if( cell is double )
			{
				return ((double)cell).ToString( "R", CultureInfo.InvariantCulture );
			}
			return cell.ToString();
		}

		public static string Quote( string field, char delimiter )
		{
			if( field == null )
			{
				return string.Empty;
			}
			if( field.IndexOf( delimiter ) < 0 && field.IndexOfAny( new char[] { '"', '\r', '\n' } ) < 0 )
			{
				return field;
			}
			return "\"" + field.Replace( "\"", "\"\"" ) + "\"";
		}

		public static string Join( IList<string> fields, char delimiter )
		{
			StringBuilder builder = new StringBuilder();
			for( int i = 0; i < fields.Count; i++ )
			{
				if( i > 0 )
				{
					builder.Append( delimiter );
				}
				builder.Append( Quote( fields[i], delimiter ) );
			}
			return builder.ToString();
		}
	}
}
