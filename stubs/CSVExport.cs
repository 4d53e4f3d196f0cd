// Stand-in for the larger program's CSV data export part (Agilent.B1500.Transport.CSVExport):
// writes one measurement data set, its setup's values first, as delimited text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Agilent.B1500.Conversion;
using Agilent.B1500.Transport.CSVExport.ServiceInterface;

namespace Agilent.B1500.Transport.CSVExport.ServiceInterface
{
	public enum EDelimiter
	{
		Comma,
		Space,
		Tab
	}

	public enum ETestKind
	{
		Simple,
		Tracing
	}

	/// <summary>
	/// How an export is indexed. ModeB and ModeC are other names of FileAndDirectoryFormat and
	/// FileAndDirectoryAndImageFormat.
	/// </summary>
	public enum ExportingMode
	{
		FileFormat,
		FileAndDirectoryFormat,
		FileAndDirectoryAndImageFormat,
		AutoExporting,
		ExportOnlyChecked,
		ModeB = FileAndDirectoryFormat,
		ModeC = FileAndDirectoryAndImageFormat
	}

	public interface ICSVDataExportSettings
	{
		EDelimiter Delimiter { get; }

		ETestKind TestKind { get; }

		bool DataValueUserFunctionDefined { get; }

		bool DataValueAnalysisFunctionDefined { get; }

		bool DataValueUserFunctionIndirect { get; }

		bool DataValueAnalysisFunctionIndirect { get; }

		bool IsRepeatMeasurement { get; }
	}

	/// <summary>
	/// Settings of the CSV export, saved inside the recording setup.
	/// </summary>
	public class CSVDataExportSettings : ICSVDataExportSettings
	{
		public CSVDataExportSettings()
		{
			Delimiter = EDelimiter.Comma;
			TestKind = ETestKind.Simple;
		}

		public EDelimiter Delimiter { get; set; }

		public ETestKind TestKind { get; set; }

		public bool DataValueUserFunctionDefined { get; set; }

		public bool DataValueAnalysisFunctionDefined { get; set; }

		public bool DataValueUserFunctionIndirect { get; set; }

		public bool DataValueAnalysisFunctionIndirect { get; set; }

		public bool IsRepeatMeasurement { get; set; }
	}

	/// <summary>
	/// Settings of the export to a stream for a spreadsheet program.
	/// </summary>
	public class ExcelDataExportSettings : CSVDataExportSettings
	{
		public ExcelDataExportSettings()
		{
		}
	}
}

namespace Agilent.B1500.Transport.CSVExport
{
	public class CSVDataExportException : Agilent.B1500.Nls.NlsException
	{
		public CSVDataExportException( Exception inner )
			: base( "The CSV data export failed: " + (inner == null ? string.Empty : inner.Message), inner )
		{
		}

		public CSVDataExportException( string fileName, Exception inner )
			: base( "The CSV data export to '" + fileName + "' failed: " + (inner == null ? string.Empty : inner.Message), inner )
		{
			FileName = fileName;
		}

		public string FileName { get; private set; }
	}

	/// <summary>
	/// Writes a measurement data set as delimited text (UTF-8, CRLF): the setup's title line and
	/// one name-value line per setting, a header of the data names and function data names, then
	/// one line per data row.
	/// </summary>
	public class CSVDataExporter
	{
		public CSVDataExporter( MeasurementData data, TestSetup setup, string fileName )
		{
			this.data = data;
			this.setup = setup;
			this.fileName = fileName;
			this.settings = new CSVDataExportSettings();
			this.functionDataNames = new ArrayList();
			this.writtenFileName = string.Empty;
		}

		/// <summary>
		/// Null stands for the default settings (comma delimiter).
		/// </summary>
		public ICSVDataExportSettings ExportSettings
		{
			set { settings = value ?? new CSVDataExportSettings(); }
		}

		/// <summary>
		/// Names of function data added to the header after the data names; a name that is also
		/// a data name is not repeated, and one with no data gives empty cells.
		/// </summary>
		public ArrayList FunctionDataNames
		{
			set { functionDataNames = value ?? new ArrayList(); }
		}

		/// <summary>
		/// Writes to the file name, adding to the file when append is true.
		/// </summary>
		public void ExporttoCSV( bool append )
		{
			try
			{
				using( FileStream stream = new FileStream( fileName, append ? FileMode.Append : FileMode.Create, FileAccess.Write ) )
				{
					Write( stream );
				}
			}
			catch( IOException e )
			{
				throw new CSVDataExportException( fileName, e );
			}
			catch( UnauthorizedAccessException e )
			{
				throw new CSVDataExportException( fileName, e );
			}

			writtenFileName = Path.GetFileName( fileName );
		}

		/// <summary>
		/// Writes the same text into a new memory stream, positioned at its start. There is
		/// nothing to append to, so the flag is not used.
		/// </summary>
		public MemoryStream ExporttoStream( bool append )
		{
			MemoryStream stream = new MemoryStream();
			Write( stream );
			stream.Position = 0;
			return stream;
		}

		/// <summary>
		/// The name, without folder, of the file that ExporttoCSV wrote (empty before it wrote
		/// one); with redirect, the name of a separate settings file, which this exporter never
		/// writes, so empty.
		/// </summary>
		public string GetFilesForIndexing( bool redirect )
		{
			return redirect ? string.Empty : writtenFileName;
		}

		private void Write( Stream stream )
		{
			char delimiter = GetDelimiter();

			using( StreamWriter writer = new StreamWriter( stream, new UTF8Encoding( false ), 4096, true ) )
			{
				writer.NewLine = CsvFields.NewLine;

				if( setup != null )
				{
					writer.WriteLine( CsvFields.Join( new string[] { "TestSetup", setup.Title ?? string.Empty }, delimiter ) );
					if( setup.Settings != null )
					{
						foreach( Parameter parameter in setup.Settings )
						{
							writer.WriteLine( CsvFields.Join( new string[] { parameter.Name, parameter.Value }, delimiter ) );
						}
					}
				}

				List<DataVector> columns = GetColumns();
				if( columns.Count == 0 )
				{
					return;
				}

				string[] fields = new string[columns.Count];
				int length = 0;
				for( int i = 0; i < columns.Count; i++ )
				{
					fields[i] = columns[i].Name;
					length = Math.Max( length, Count( columns[i] ) );
				}
				writer.WriteLine( CsvFields.Join( fields, delimiter ) );

				for( int r = 0; r < length; r++ )
				{
					for( int i = 0; i < columns.Count; i++ )
					{
						fields[i] = r < Count( columns[i] ) ? CsvFields.ToText( columns[i].Values[r] ) : string.Empty;
					}
					writer.WriteLine( CsvFields.Join( fields, delimiter ) );
				}
			}
		}

		/// <summary>
		/// The data set's vectors, then an empty column for each function data name that no
		/// vector and no earlier function name has.
		/// </summary>
		private List<DataVector> GetColumns()
		{
			List<DataVector> columns = new List<DataVector>();
			HashSet<string> names = new HashSet<string>( StringComparer.Ordinal );

			if( data != null && data.Vectors != null )
			{
				foreach( DataVector vector in data.Vectors )
				{
					columns.Add( vector );
					names.Add( vector.Name ?? string.Empty );
				}
			}

			foreach( object item in functionDataNames )
			{
				string name = item == null ? string.Empty : item.ToString();
				if( names.Add( name ) )
				{
					columns.Add( new DataVector( name, new double[0] ) );
				}
			}

			return columns;
		}

		private char GetDelimiter()
		{
			switch( settings.Delimiter )
			{
				case EDelimiter.Space:
					return ' ';
				case EDelimiter.Tab:
					return '\t';
				default:
					return ',';
			}
		}

		private static int Count( DataVector vector )
		{
			return vector.Values == null ? 0 : vector.Values.Count;
		}

		private readonly MeasurementData data;
		private readonly TestSetup setup;
		private readonly string fileName;
		private ICSVDataExportSettings settings;
		private ArrayList functionDataNames;
		private string writtenFileName;
	}
}
