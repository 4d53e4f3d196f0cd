/*
 * Collects test results and writes them to disk according to a saved recording setup.
 * TestRecordingSetup holds the recording, heaping and exporting switches, the export folder, the
 * file-name formatter and six exporters; all six exporters share one depot built from that folder.
 * Its Preserving property saves the heaping and exporting switches and restores them later.
 * TestResultDepository.Deposit visits the enabled exporters in the setup's fixed order and either
 * pushes heap results through an exporter or writes CSV files record by record. TestResultManager
 * loads one setup and one record heap into static fields on first use and builds the recorder and
 * depository on top of them. It drops those derived objects whenever the cached setup or heap is
 * saved, synced or reset, and keeps the last setup package and indexed file lists from its CSV and
 * stream exports in static fields.
 */
namespace Agilent.B1500.Test.Products
{
	using System;
	using System.Collections;
	using System.Globalization;
	using System.IO;
	using System.Xml.Serialization;
	using Agilent.B1500.Library;

	// Definitions
	using DataSet = Agilent.B1500.Test.Methods.DataSet;
	using ITestRecord = Agilent.B1500.Test.Products.ServiceInterface.ITestRecord;
	using ITestRecordingSetup = Agilent.B1500.Test.Products.ServiceInterface.ITestRecordingSetup;
	using ITestRecordFormatter = Agilent.B1500.Test.Products.ServiceInterface.ITestRecordFormatter;
	using ITestRecordExporter = Agilent.B1500.Test.Products.ServiceInterface.ITestRecordExporter;
	using ITestRecordCustomExporter = Agilent.B1500.Test.Products.ServiceInterface.ITestRecordCustomExporter;
	using ITestResultDepository = Agilent.B1500.Test.Products.ServiceInterface.ITestResultDepository;
	using InvalidAutoExportPathException = Agilent.B1500.Test.Products.ServiceInterface.InvalidAutoExportPathException;
	using FileNameIncompatibleTestRecordFormatException = Agilent.B1500.Test.Products.ServiceInterface.FileNameIncompatibleTestRecordFormatException;
	using ModuleNotFoundException = Agilent.B1500.Library.ServiceInterface.ModuleNotFoundException;
	using PrivateProfile = Agilent.B1500.Library.ServiceInterface.PrivateProfile;
	using PackageTransporter = Agilent.B1500.Transport.ServiceInterface.PackageTransporter;
	using AutoMarshalByRefObject = Agilent.B1500.InterOpModels.AutoMarshalByRefObject;
	using ZipCompressor = Agilent.B1500.Compression.Zip.ZipCompressor;
	using XmlssConvertor = Agilent.B1500.Conversion.XmlssConvertor;
	using Setups = Agilent.B1500.Transport;
	using TestRecord = Agilent.B1500.Test.Products.ServiceInterface.TestRecord;
	using TestSetup = Agilent.B1500.Test.Methods.TestSetup;

	/// <summary>
	/// An aggregation of test result data, setup, and profile about the result.
	/// </summary>
	public class TestResult
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TestResult"/> class.
		/// </summary>
		/// <param name="setup">Test setup.</param>
		public TestResult( TestSetup setup ) : this( setup , new DataSet() , new TestResultProfile() )
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TestResult"/> class.
		/// </summary>
		/// <param name="setup">Test setup.</param>
		/// <param name="data">Data set.</param>
		/// <param name="profile">Test result profile.</param>
		public TestResult( TestSetup setup , DataSet data , TestResultProfile profile ) : this( setup , data , profile , false )
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TestResult"/> class.
		/// </summary>
		/// <param name="setup">Test setup.</param>
		/// <param name="data">Data set.</param>
		/// <param name="profile">Test result profile.</param>
		/// <param name="isRoot">Whether this test result is root one.</param>
		public TestResult( TestSetup setup , DataSet data , TestResultProfile profile , bool isRoot )
		{
			// All three objects are checked before any field is set, so the getters return exactly
			// the instances passed in; the one-argument constructor supplies a fresh DataSet and
			// TestResultProfile.
			Throw.ForNullArgs( setup,data,profile );

			this.setup = setup;
			this.data = data;
			this.profile = profile;
			// Only the four-argument constructor can make isRoot true; the other two constructors
			// pass false.
			this.isRoot = isRoot;
		}

		/// <summary><para>Gets the test setup with which the results were produced.</para><para>結果を取得するために使用されたテスト設定を返します。</para></summary>
		public TestSetup Setup
		{
			get { return setup; }
		}

		/// <summary><para>Gets the test data acquired through a test.</para><para>テストで得られたデータを返します。</para></summary>
		public DataSet Data
		{
			get { return data; }
		}

		/// <summary><para>Gets the profile concerned with the result.</para><para>結果に係るプロフィールを返します。</para></summary>
		public TestResultProfile Profile
		{
			get { return profile; }
		}

		/// <summary><para>Gets the flag indicating whether this result is root one of repeat measurement.</para><para>リピート測定のルートの試験結果かどうかを返します。</para></summary>
		public bool IsRoot
		{
			get { return isRoot; }
		}

		// Variables
		private TestSetup setup;
		private DataSet data;
		private TestResultProfile profile;
		private bool isRoot;
	}

	/// <summary>
	/// Being a FunctionModule lets TestResultManager load this class with
	/// CreateDefaultModuleInstance and write it back with Save; its public read-write properties
	/// are what gets serialized under the XmlRoot element.
	/// </summary>
	[FunctionModuleAttribute( typeof( CodeModule ) , typeof( DataModule ) , typeof( PrivateProfile ) , ModificationControl = false )]
	[System.Runtime.InteropServices.Guid( "5AB323C5-10B0-45f3-BE10-E550989D7DA3" )]
	[XmlRoot("TestRecordingSetup",Namespace = "Agilent.B1500.Test.Products")]
    public class TestRecordingSetup : FunctionModule,ITestRecordingSetup
    {
		// Constructions
		/// <summary>
		/// Initializes a new instance of the <see cref="TestRecordingSetup"/> class.
		/// </summary>
		public TestRecordingSetup()
		{
			// Defaults: recording and heaping are on, every other switch is off and no preserve
			// context is held, so a fresh setup records and heaps but does not export to a folder.
			recording = true;
            heaping = true;
            exportToExcel = false;
            saveExcel = false;
            saveExcelPath = "";
            saveExcelFormat = ".xls";
            saveExcelOnFolderExport = false;
            saveExcelFormatOnFolderExport = ".xls";
            saveImage = false;
            saveImagePath = "";
            saveImageExtension = ".bmp";
            saveImageOnFolderExport = false;
            saveImageExtensionOnFolderExport = ".bmp";
			exporting = false;
			saveDataOnFolderExport = false;
			preservingContext = null;

			// Setup default depot
			depot = new NullTestRecordDepot();

			// raw export object creation
			fileNaming = new TestRecordFormatter();
			// Every exporter receives the same depot object; ExportPath later replaces it in all
			// of them together, so they always write to one folder.
			rawExporter = new TestRecordRawExporter( depot );
			// Only the raw exporter starts enabled, so a fresh setup produces .xtr files and
			// nothing else.
			rawExporter.Enabled = true;

			// zipped raw export object creation
			rawZipExporter = new TestRecordRawZipExporter( depot );
			rawZipExporter.Enabled = false;

			// csv export object creation
			csvExporter = new TestRecordCsvExporter( depot );
			csvExporter.Enabled = false;

			// xml spreadsheet export object creation
			xmlssExporter = new TestRecordXmlssExporter( depot );
			xmlssExporter.Enabled = false;

			// custom export object creation
			customExporter = new TestRecordCustomExporter( depot );
			customExporter.Enabled = false;

			// Both settings objects have public setters, so a deserialized setup may replace these
			// defaults.
			csvSettings = new Agilent.B1500.Transport.CSVExport.ServiceInterface.CSVDataExportSettings();
			excelSettings = new Agilent.B1500.Transport.CSVExport.ServiceInterface.ExcelDataExportSettings();

			//text exporter creation
			textFileExporter = new TestRecordTextFileExporter( depot );
			textFileExporter.Enabled = false;
		}

		// Operations
		/// <summary>
		/// <para>Gets or sets whether to record test results.</para>
		/// <para>テスト結果を記録するかどうかを取得または設定します。</para>
		/// </summary>
		public bool Recording
		{
			get { return recording; }

			set { recording = value; }
		}

        /// <summary>
        /// <para>CSVファイルの取り込み設定を取得または設定します。</para>
        /// </summary>
        public Agilent.B1500.Transport.CSVExport.ServiceInterface.CSVDataExportSettings CSVSettings
        {
            get { return csvSettings; }
            set { csvSettings = value; }
        }

        /// <summary>
        /// <para>EXCELファイルの取り込み設定を取得または設定します。</para>
        /// </summary>
        public Agilent.B1500.Transport.CSVExport.ServiceInterface.ExcelDataExportSettings ExcelSettings
        {
            get { return excelSettings; }
            set { excelSettings = value; }
        }

		/// <summary>
		/// <para>Gets or sets whether automatically heap test results in a test session.</para>
		/// <para>テスト試行中、テストセットアップごとにテスト結果を自動的に取り込みするかどうかを取得または設定します。</para>
		/// </summary>
		public bool Heaping
		{
			get { return heaping; }

			// Goes through SetHeaping, which drops the value while a PreserveContext is held.
			set { SetHeaping( value ); }
		}

        /// <summary>
        /// These Excel and image options are plain stored values; Preserving, ExportPath and the
        /// exporters do not touch them.
        /// </summary>
        public bool ExportToExcel
        {
            get { return exportToExcel; }

            set {  exportToExcel = value; }
        }
        public bool SaveExcel
        {
            get { return saveExcel; }

            set { saveExcel = value; }
        }

        public string SaveExcelPath
        {
            get { return saveExcelPath; }

            set { saveExcelPath = value; }
        }

        public string SaveExcelFormat
        {
            get { return saveExcelFormat; }

            set { saveExcelFormat = value; }
        }

        public bool SaveExcelOnFolderExport
        {
            get { return saveExcelOnFolderExport; }
            set { saveExcelOnFolderExport = value; }
        }

        public string SaveExcelFormatOnFolderExport
        {
            get { return saveExcelFormatOnFolderExport; }
            set { saveExcelFormatOnFolderExport = value; }
        }

        public bool SaveImage
        {
            get { return saveImage; }

            set { saveImage = value; }
        }

        public string SaveImagePath
        {
            get { return saveImagePath; }

            set { saveImagePath = value; }
        }

        public string SaveImageExtension
        {
            get { return saveImageExtension; }

            set { saveImageExtension = value; }
        }

        public bool SaveImageOnFolderExport
        {
            get { return saveImageOnFolderExport; }
            set { saveImageOnFolderExport = value; }
        }

        public string SaveImageExtensionOnFolderExport
        {
            get { return saveImageExtensionOnFolderExport; }
            set { saveImageExtensionOnFolderExport = value; }
        }
		
        /// <summary>
        /// <para>Gets or sets whether to store test result explicitly in a selected directory.</para>
        /// <para>テスト結果を指定のディレクトリストアするかどうかを取得または設定します。</para>
        /// </summary>
		public bool Exporting
		{
			get { return exporting; }

			// Goes through SetExporting, which can also end an active preserve state; see there.
			set { SetExporting( value ); }
		}

		/// <summary>
		/// <para>Gets whether data export folder have priority.</para>
		/// <para>データフォルダの指定が優先されるかどうかを取得する</para>
		/// </summary>
		public bool SaveDataOnFolderExport
		{
			get { return saveDataOnFolderExport; }
			set { saveDataOnFolderExport = value; }
		}

		/// <summary>
		/// <para>Gets or sets whether to temporarily suppress the follwoing operations; store test result, explicitness of test session termination, implicitness of test session initiation.</para>
		/// <para>テスト結果の記録，テスト試行中設定によるテスト結果の取込み，テスト試行の開始/終了を一時的に制御するかどうかを取得または設定します。</para>
		/// </summary>
		[XmlIgnore]
		public bool Preserving
		{
			// Computed from recording, exporting and heaping rather than stored, so what persists
			// is those switches plus PreservingContext.
			get { return GetPreserving(); }

			set { SetPreserving( value ); }
		}

		/// <summary>
		/// <para>Gets or sets the values restored when <see cref="Preserving"/> is set to true again.</para>
		/// <para>次回の復元で元に戻される値を取得または設定します。</para>
		/// </summary>
		public PreserveContext PreservingContext
		{
			get { return preservingContext; }

			// The context is serialized with the setup, so a preserve state survives a reload;
			// assigning a non-null context directly freezes SetHeaping without changing any
			// switch.
			set { preservingContext = value; }
		}

        public string ExportPath
		{
            // Reads through to the depot, so after a failed set it still reports the folder of the
            // last depot built successfully.
            get { return depot.DirectoryPath; }

			// Null and whitespace-only values become empty after Trim, which puts every exporter
			// back on a NullTestRecordDepot; other values are trimmed first, e.g. " out " becomes
			// "out".
			set { SetExportPath( ( value == null ) ? String.Empty : value.Trim() ); }
        }

		[XmlIgnore]
		ITestRecordFormatter ITestRecordingSetup.FileNaming { get { return fileNaming; } }

		/// <summary>
		/// for xml serialization &amp; UI.
		/// </summary>
		public TestRecordFormatter FileNaming
		{
			get { return fileNaming; }

			// Null is replaced by a default formatter, so fileNaming is never null when
			// AssertFileNamingValidity or depot.Conform reads it.
			set { fileNaming = ( value == null ) ? new TestRecordFormatter() : value; }
		}

		[XmlIgnore]
		ITestRecordExporter ITestRecordingSetup.RawExporter { get { return rawExporter; } }

		public TestRecordRawExporter RawExporter
		{
			get { return rawExporter; }

			// A null value gets a new exporter, and either way the exporter is re-pointed at the
			// current depot. An exporter read from XML before or after ExportPath therefore still
			// ends up sharing the setup's depot.
			set { ( rawExporter = ( value == null ) ? new TestRecordRawExporter() : value ).SetDepot( depot ); }
		}

		[XmlIgnore]
		ITestRecordExporter ITestRecordingSetup.RawZipExporter { get { return rawZipExporter; } }

		public TestRecordRawZipExporter RawZipExporter
		{
			get { return rawZipExporter; }

			// Same null replacement and depot rebinding as RawExporter.
			set { ( rawZipExporter = ( value == null ) ? new TestRecordRawZipExporter() : value ).SetDepot( depot ); }
		}

		[XmlIgnore]
		ITestRecordExporter ITestRecordingSetup.CsvExporter { get { return csvExporter; } }

		[XmlIgnore]
		ITestRecordExporter ITestRecordingSetup.TextFileExporter { get { return textFileExporter; } }

		public TestRecordTextFileExporter TextFileExporter
		{
			get { return textFileExporter; }

			// Same null replacement and depot rebinding as RawExporter.
			set { ( textFileExporter = ( value == null ) ? new TestRecordTextFileExporter() : value ).SetDepot( depot ); }
		}

		public TestRecordCsvExporter CsvExporter
		{
			get { return csvExporter; }

			// Same null replacement and depot rebinding as RawExporter.
			set { ( csvExporter = ( value == null ) ? new TestRecordCsvExporter() : value ).SetDepot( depot ); }
		}

		[XmlIgnore]
		ITestRecordExporter ITestRecordingSetup.XmlssExporter { get { return xmlssExporter; } }

		public TestRecordXmlssExporter XmlssExporter
		{
			get { return xmlssExporter; }

			// Same null replacement and depot rebinding as RawExporter.
			set { ( xmlssExporter = ( value == null ) ? new TestRecordXmlssExporter() : value ).SetDepot( depot ); }
		}

		[XmlIgnore]
		ITestRecordCustomExporter ITestRecordingSetup.CustomExporter { get { return customExporter; } }

		public TestRecordCustomExporter CustomExporter
		{
			get { return customExporter; }

			set
			{
				( customExporter = ( value == null ) ? new TestRecordCustomExporter() : value ).SetDepot( depot );

				// A custom exporter whose DefaultExtension is not .csv and that has no XSLT path
				// has its Extension forced to .csv; one with an XSLT path or a .csv default keeps
				// its extension.
				if ( customExporter.DefaultExtension!=".csv" && customExporter.XsltPath.Length==0 )
				{
					customExporter.Extension = ".csv";
				}
			}
		}

		/// <summary>
		/// Builds a preview name from a made-up record so a format can be checked before any test
		/// runs; a non-compliant custom format throws before Conform is reached.
		/// </summary>
		public string ExemplifyFileName()
		{
			AssertFileNamingValidity();

			return depot.Conform( fileNaming , ExemplifyTestRecord() );
		}

		/// <summary>
		/// Same as the parameterless overload, but uses a real record, which must not be null.
		/// </summary>
		public string ExemplifyFileName( ITestRecord record )
		{
			Throw.ForNull( record );

			AssertFileNamingValidity();

			return depot.Conform( fileNaming , record );
		}

		// Implementation
		public TestRecordExporter[] GetExporters()
		{
			// A new array is built on each call, but the exporter objects inside it are the live
			// ones held by this setup.
			return CreateExporterArray();
		}

		private void SetHeaping( bool heaping )
		{
			// While preserving, heaping stays frozen; the value passed here is discarded, not
			// queued for the restore.
			if ( preservingContext != null )
				return;

			this.heaping = heaping;
		}

		private void SetExporting( bool exporting )
		{
			if ( preservingContext != null )
			{
				// Turning exporting on while preserving ends the preserve state: recording comes
				// back on and the context is discarded, but heaping is not restored from it.
				// Turning exporting off while preserving keeps the context.
				if ( exporting )
				{
					recording = true;
				
					preservingContext = null;
				}
			}

			// Written in every case, so exporting changed during preserving is overwritten by the
			// context if Preserving is later set true.
			this.exporting = exporting;
		}

		private bool GetPreserving()
		{
			// True when recording and either not exporting or also heaping. Example: the defaults
			// (recording, heaping, not exporting) give true; after Preserving is set false,
			// recording is false, so false; recording and exporting with heaping off also gives
			// false even though no context is held.
			return recording && ( ( ! exporting ) || heaping );
		}

		private void SetPreserving( bool preserving )
		{
			if ( preserving )
			{
				// Restoring always turns recording on; heaping and exporting come back only when a
				// context exists, otherwise they keep their current values.
				recording = true;

				// heaping / exporting value will be restored.
				if ( preservingContext!= null )
				{
					heaping = preservingContext.Heaping;
					exporting = preservingContext.Exporting;
				
					// Clearing the context lifts the freeze in SetHeaping and the special case in
					// SetExporting.
					preservingContext = null;
				}
			}
			else
			{
				// heaping / exporting value will be saved temporarily.
				recording = false;

				// The switches are captured before being cleared; setting Preserving false twice
				// captures the already-cleared false values and overwrites the first snapshot.
				preservingContext = new PreserveContext( heaping , exporting );

				heaping = false;
				exporting = false;
			}
		}

		private TestRecordExporter[] CreateExporterArray()
		{
			// Fixed order: raw, zipped raw, CSV, XML spreadsheet, custom, text file. Deposit
			// visits exporters in this order, so of the enabled exporters the text-file one sets
			// the returned file name last.
			TestRecordExporter[] exporters = new TestRecordExporter[]
			{
				rawExporter ,
				rawZipExporter ,
				csvExporter ,
				xmlssExporter ,
				customExporter,
				textFileExporter
			};

			return exporters;
		}

		private void SetExportPath( String path )
		{
			// The path arrives already trimmed and non-null from the ExportPath setter.
			if ( path.Length == 0 )
			{
				NullifyDepot();

				return;
			}

			UpdateDepot( path );
		}

		private void NullifyDepot()
		{
			depot = new NullTestRecordDepot();

            TestRecordExporter[] exporters = CreateExporterArray();

			foreach ( TestRecordExporter exporter in exporters )
			{
				exporter.SetDepot( depot );
			}
		}

		private void UpdateDepot( String path )
		{
			try
			{
				// The field is assigned only if construction succeeds; a SystemException leaves
				// the old depot and exporters untouched and is rethrown wrapped with the rejected
				// path.
				depot = new TestRecordDepot( path );
			}
			catch ( SystemException ex )
			{
				throw new InvalidAutoExportPathException( path , ex );
			}

			TestRecordExporter[] exporters = CreateExporterArray();

			foreach ( TestRecordExporter exporter in exporters )
			{
				// Rebinding every exporter keeps them all on one folder; an exporter replaced
				// later picks the depot up in its own setter.
				exporter.SetDepot( depot );
			}
		}

		private void AssertFileNamingValidity()
		{
			// Only customized formats are checked. The exception carries the raw CustomFormat and
			// the list from TestRecordDepotTraits.FileName.Exceptions.
			if ( fileNaming.Customizing &&
				! TestRecordDepotTraits.FileName.TestCompliance( fileNaming.Format() ) )
			{
				throw new FileNameIncompatibleTestRecordFormatException( fileNaming.CustomFormat , TestRecordDepotTraits.FileName.Exceptions );
			}
		}

		private static TestRecord ExemplifyTestRecord()
		{
			// These placeholder values only feed ExemplifyFileName; RecordTime is the current
			// time, so two previews can differ.
			return new TestRecord()
			{
				RecordTime = DateTime.Now ,

				LeafTestSetup = "'Setup Name'" ,
				TestTarget = "'Device ID'" ,
				IterationIndex = 123 ,
				Flag = "#" ,
				Remarks = "'Remarks'" ,
			};
		}

		/// <summary>
		/// Snapshot of heaping and exporting taken when Preserving is set false. The parameterless
		/// constructor (heaping on, exporting off) matches the setup's defaults and serves code
		/// that creates the context without arguments.
		/// </summary>
		public class PreserveContext
		{
			/// <summary>
			/// The public fields and the public properties below expose the same two values.
			/// </summary>
			public Boolean heaping;
			public Boolean exporting;

			public PreserveContext() : this( true , false )
			{
			}

			public PreserveContext( Boolean heaping , Boolean exporting )
			{
				this.heaping = heaping;
				this.exporting = exporting;
			}

			/// <remarks>for external/COM program</remarks>
			public Boolean Heaping
			{
				get { return heaping; }
				set { heaping = value; }
			}

			/// <remarks>for external/COM program</remarks>
			public Boolean Exporting
			{
				get { return exporting; }
				set { exporting = value; }
			}
		}

		// Variables
		private bool recording;
		private bool heaping;
		private bool exportToExcel;
		private bool saveExcel;
		private string saveExcelPath;
		private string saveExcelFormat;
		private bool saveExcelOnFolderExport;
		private string saveExcelFormatOnFolderExport;
		private bool saveImage;
		private string saveImagePath;
		private string saveImageExtension;
		private bool saveImageOnFolderExport;
		private string saveImageExtensionOnFolderExport;
		private bool exporting;
		private bool saveDataOnFolderExport;
		private PreserveContext preservingContext;
		private ITestRecordDepot depot;
		private TestRecordFormatter fileNaming;
		private TestRecordRawExporter rawExporter;
		private TestRecordRawZipExporter rawZipExporter;
		private TestRecordCsvExporter csvExporter;
		private TestRecordXmlssExporter xmlssExporter;
		private TestRecordCustomExporter customExporter;
		private Agilent.B1500.Transport.CSVExport.ServiceInterface.CSVDataExportSettings csvSettings;
		private Agilent.B1500.Transport.CSVExport.ServiceInterface.ExcelDataExportSettings excelSettings;
		private TestRecordTextFileExporter textFileExporter;
    }

	[XmlRoot("TestRecordRawExporter",Namespace = "Agilent.B1500.Test.Products")]
	public class TestRecordRawExporter : TestRecordExporter
	{
		public struct Default
		{
			public const String Extension = ".xtr";
		}

		// Constructions
		public TestRecordRawExporter() : this( new NullTestRecordDepot() )
		{
		}

		public TestRecordRawExporter( ITestRecordDepot depot ) : base( depot )
		{
		}

		// Operations
		protected override String GetExtension()
		{
			return Default.Extension;
		}

		// Implementation
		protected override void Store( Stream stream , PackageTransporter transporter )
		{
			// Writes the package unchanged; the file name gets .xtr from GetExtension.
			transporter.StoreTo( stream );
		}
	}

	[XmlRoot("TestRecordRawZipExporter",Namespace = "Agilent.B1500.Test.Products")]
	public class TestRecordRawZipExporter : TestRecordExporter
	{
		public struct Default
		{
			public const String Extension = ".ztr";
		}

		// Constructions
		public TestRecordRawZipExporter() : this( new NullTestRecordDepot() )
		{
		}

		public TestRecordRawZipExporter( ITestRecordDepot depot ) : base( depot )
		{
		}

		// Operations
		protected override String GetExtension()
		{
			return Default.Extension;
		}

		// Implementation
		protected override void Store( Stream stream , PackageTransporter transporter )
		{
			FileStream file = stream as FileStream;
			// The entry is named after the target file with the .xtr extension, e.g. a file
			// run.ztr yields the entry run.xtr; a stream that is not a FileStream gets the fixed
			// name 1.xtr.
			String entryName = ( file == null ? "1.xtr" : Path.GetFileName( Path.ChangeExtension( file.Name , TestRecordRawExporter.Default.Extension ) ) );

			// The image stream is disposed once compression into stream finishes; stream itself is
			// left open for the caller.
			using ( Stream imageStream = transporter.CreateImageStream() )
			{
				ZipCompressor compressor = new ZipCompressor();

				compressor.Compress( imageStream , stream , entryName );
			}
		}
	}

    /// <summary>
    /// for Text file for Excel.
    /// </summary>
    [XmlRoot( "TestRecordTextFileExporter" , Namespace = "Agilent.B1500.Test.Products" )]
	public class TestRecordTextFileExporter : TestRecordExporter
	{
        /// <summary>
        /// Returned with this exact casing, unlike the upper-cased result of
        /// TestResultManager.GetExtension.
        /// </summary>
        private const String strExt = ".Csv";

		public TestRecordTextFileExporter()
			: this( new NullTestRecordDepot() )
		{ }

		public TestRecordTextFileExporter( ITestRecordDepot depo )
			: base( depo )
        { }

		protected override String GetExtension()
		{
            return strExt;
		}

		/// <summary>
		/// Deposit never pushes through this exporter; it recognizes the type and writes CSV
		/// through TestResultDepository.ExportToCSV instead.
		/// </summary>
		protected override void Store( Stream stream , PackageTransporter transporter )
		{
        }
	}

	[XmlRoot( "TestRecordXmlssExporter" , Namespace = "Agilent.B1500.Test.Products" )]
	public class TestRecordXmlssExporter : TestRecordExporter
	{
		public struct Default
		{
			public const String Extension = ".xml";
		}

		// Constructions
		public TestRecordXmlssExporter() : this( new NullTestRecordDepot() )
		{
		}

		public TestRecordXmlssExporter( ITestRecordDepot depot ) : base( depot )
		{
		}

		// Operations
		protected override String GetExtension()
		{
			return Default.Extension;
		}

		// Implementation
		protected override void Store( Stream stream , PackageTransporter transporter )
		{
			( new XmlssConvertor( transporter.CreateImageStream() ) ).StoreTo( stream );
		}
	}

    public class TestResultDepository : AutoMarshalByRefObject,ITestResultDepository
    {
		// Constructions
		public TestResultDepository( TestRecordingSetup setup , TestRecordHeap heap )
		{
			Throw.ForNullArgs( setup,heap );

			this.setup = setup;
			this.heap = heap;
		}

		// Operations
		public ITestRecordingSetup Setup
		{
			get { return setup; }
		}

		/// <summary>
		/// Returns the file name set by the last enabled exporter that produced one, or empty when
		/// no exporter is enabled or records is empty.
		/// </summary>
		public String Deposit( ITestRecord[] records )
		{
			Throw.ForNullArgs( records );

			var exportedFileName = string.Empty;

			// The lock serializes Deposit calls on the same depository, so one exporter's Pile and
			// Push sequence does not interleave with another call's.
			lock ( this )
			{
				TestRecordExporter[] exporters = setup.GetExporters();

				// The TestRecords of arry is exported in reverse order.
				foreach ( TestRecordExporter exporter in exporters )
				{
					if ( exporter.Enabled )
					{
						// The text-file exporter is handled record by record through ExportToCSV
						// rather than through Pile and Push.
						if (IsCustomizedCSVExport(exporter))
						{
							exportedFileName = ExportToCSV(records);
						}
						else  // raw data export
						{
							// Walks from the last record to the first: every record except index 0
							// is Piled, then index 0 is Pushed with the setup's file naming and
							// its name is kept. With 3 records the calls are Pile(2), Pile(1),
							// Push(0); with 0 records the condition fails at once and nothing is
							// written.
							for (int i = records.Length; (i = i - 1) >= 0; )
							{
								if (i > 0)
									exporter.Pile(heap.QueryResult(records[i]));
								else
									exportedFileName = exporter.Push(heap.QueryResult(records[i]), setup.FileNaming);
							}
						}
					}
				}
			}

			return exportedFileName;
		}

		/// <summary>
		/// True only for TestRecordTextFileExporter or a subclass of it.
		/// </summary>
		bool IsCustomizedCSVExport(TestRecordExporter exporter)
		{
			var ret = false;

			TestRecordTextFileExporter csvExporter = exporter as TestRecordTextFileExporter;
			if (csvExporter != null)
			{
				ret = true;
			}

			return ret;
		}

		/// <summary>
		/// Writes one CSV for each root record and for each non-root record flagged
		/// IsSelectedManually; returns the name for the last record written, or empty when every
		/// record is skipped.
		/// </summary>
		string ExportToCSV(ITestRecord[] records)
		{
            var result = default(TestResultRecord);
            var testRecord = default(TestRecord);
			var rootExportedFileName = string.Empty;
			var exportFolder = string.Empty;
			var testDepot = default(TestRecordDepot);

			int recordCount = records.Length;
			bool repeatMeasurement = false;

			for(int i = 0; i < recordCount; i++)
			{
                // The records are read as TestRecord, because IsRoot and IsSelectedManually are
                // taken from that type.
                testRecord = records[i] as TestRecord;

				// If TestRecord is not Root and this record is manually selected, Export will be executed excluptionally.
				if (!testRecord.IsRoot)
				{
					// The manual-selection flag is cleared as it is used, so the same non-root
					// record is skipped on a later Deposit unless it is selected again.
					if (!testRecord.IsSelectedManually)
						continue;
					else
						testRecord.IsSelectedManually = false;
				}

				result = heap.QueryResult( testRecord );

				try
				{
					exportFolder = setup.ExportPath;
					// A new depot is built from the current ExportPath for each record written;
					// construction errors surface as InvalidAutoExportPathException carrying the
					// folder.
					testDepot = new TestRecordDepot(exportFolder);
				}
				catch (SystemException ex)
				{
					throw new InvalidAutoExportPathException(exportFolder, ex);
				}

				if( testDepot!= null )
				{
					var fileName = testDepot.GetFileNameForCSVExport( setup.FileNaming , testRecord );
					// Every record is written with repeatMeasurement false and the
					// FileAndDirectoryAndImageFormat mode.
					result.ExporttoCSV( fileName, repeatMeasurement , Transport.CSVExport.ServiceInterface.ExportingMode.FileAndDirectoryAndImageFormat , testDepot , testRecord);

					rootExportedFileName = fileName;
				}
			}

			return rootExportedFileName;
		}

		// Variables
		private TestRecordingSetup setup;
        private TestRecordHeap heap;
    }

    public class TestResultManager
    {
		// Profiles / Properties
		public static TestRecordingSetup Setup	// Sync on Instance
		{
			// The first read loads the default module instance; later reads return the cached
			// setup until Terminate or Reset clears it.
			get { return ( setup != null ) ? setup : ( setup = RecallSetup() ); }
		}

		public static TestRecordHeap Records	// Sync on Instance & Collect
		{
			get { return ( records != null ) ? records : ( records = RecallRecords() ); }
		}

		public static ITestRecorder Recorder
		{
			// Re-evaluated on every read: while Setup.Recording is true the cached TestRecorder is
			// returned, otherwise a new NullTestRecorder. Turning Recording back on returns the
			// same TestRecorder as before.
			get { return GetRecorder(); }
		}

        public static TestResultDepository Depository
        {
            get { return ( depository != null ) ? depository : ( depository = CreateDepository() ); }
        }

		// Operations
		public static void Terminate()
		{
            // The derived objects are dropped first because they were built from the setup and
            // heap being saved; they are rebuilt on next access.
            depository = null;
			recorder = null;
			testRecorder = null;

			if ( records != null )
			{
				// Records are saved before the setup, and each is cleared only after its Save
				// returns, so an exception from Save leaves that object cached.
				records.Save();
				records = null;
			}

			if ( setup != null )
			{
				setup.Save();
				setup = null;
			}
		}

		/// <summary>
		/// Unlike Terminate, keeps the cached objects: missing ones are loaded and present ones are
		/// saved.
		/// </summary>
		public static void Sync()
		{
            depository = null;
            recorder = null;
			testRecorder = null;

			if ( records == null )
			{
				records = RecallRecords();
			}
			else
			{
				records.Save();
			}

			if ( setup == null )
			{
				setup = RecallSetup();
			}
			else
			{
				setup.Save();
			}
		}

		/// <summary>
		/// Discards everything without saving; the next access reloads from the default module
		/// instances.
		/// </summary>
		public static void Reset()
		{
            depository = null;
            recorder = null;
			testRecorder = null;
			records = null;
			setup = null;
		}

		// Implementation
		private static TestRecordingSetup RecallSetup()
		{
			try
			{
				// Falls back to a default-constructed setup only when no module is found; other
				// exceptions propagate.
				return (TestRecordingSetup) FunctionModule.CreateDefaultModuleInstance( typeof( TestRecordingSetup ) );
			}
			catch ( ModuleNotFoundException )
			{
				return new TestRecordingSetup();
			}
		}

		private static TestRecordHeap RecallRecords()
		{
			try
			{
				// Any exception, not just a missing module, falls back to a new heap after
				// Collect().
				return (TestRecordHeap) FunctionModule.CreateDefaultModuleInstance( typeof( TestRecordHeap ) );
			}
			catch ( Exception )
			{
				return ( new TestRecordHeap() ).Collect();
			}
		}

		private static TestRecorder CreateRecorder()
		{
            // Reuses the cached setup and heap, or loads and caches them, so the recorder works on
            // the same instances that Setup and Records return.
            var setup = default(TestRecordingSetup);

			if ( TestResultManager.setup != null )
			{
				setup = TestResultManager.setup;
			}
			else
			{
				setup = RecallSetup ();
				TestResultManager.setup = setup;
			}

            var records = default(TestRecordHeap);

			if ( TestResultManager.records != null )
			{
				records = TestResultManager.records;
			}
			else
			{
				records = RecallRecords();
				TestResultManager.records = records;
			}

			return new TestRecorder( setup , records );
		}

		private static TestResultDepository CreateDepository()
		{
            // Same reuse-or-load rule as CreateRecorder, so the depository and the recorder share
            // one setup and one heap.
            var setup = default(TestRecordingSetup);

			if ( TestResultManager.setup != null )
			{
				setup = TestResultManager.setup;
			}
			else
			{
				setup = RecallSetup ();
				TestResultManager.setup = setup;
			}

            var records = default(TestRecordHeap);

			if ( TestResultManager.records != null )
			{
				records = TestResultManager.records;
			}
			else
			{
				records = RecallRecords();
				TestResultManager.records = records;
			}

			return new TestResultDepository( setup , records );
		}

		private static ITestRecorder GetRecorder()
		{
            // Loads and caches the setup if it is absent, the same as the Setup getter.
            var setup = TestResultManager.setup ?? ( TestResultManager.setup = RecallSetup() );

			if ( setup.Recording == true )
			{
				recorder = testRecorder ?? ( testRecorder = CreateRecorder() );
			}
			else
			{
				recorder = new NullTestRecorder();
			}

			return recorder;
		}

		public static void ExportToCSV( Transport.MeasurementData dataPackage ,
										TestSetup testSetup ,
										String fileName,
										Boolean isRoot,
                                        Boolean bAppend,
										Transport.CSVExport.ServiceInterface.ExportingMode nMode)
		{
			try
			{
				Transport.CSVExport.ServiceInterface.CSVDataExportSettings csvExportSettings = Setup.CSVSettings;
				// mUserFunction is true only for the first indirect name request. Example: with
				// both indirect flags set, GetUserFuncRefDataNames(true) then
				// GetAnalysisFuncRefDataNames(false) are called; with only the analysis flag set,
				// it is called with true.
				Boolean mUserFunction = true;
                // Names are appended in a fixed order: user-defined, analysis-defined, user
                // indirect, analysis indirect; duplicates are kept.
                var dataNames = new ArrayList();

				if( csvExportSettings.DataValueUserFunctionDefined == true )
				{
					AddDataNames(testSetup.GetUserFuncDataNames(), dataNames);
				}

				if( csvExportSettings.DataValueAnalysisFunctionDefined == true )
				{
					AddDataNames(testSetup.GetAnalysisFuncDataNames(), dataNames);
				}

				if( csvExportSettings.DataValueUserFunctionIndirect == true )
				{
					AddDataNames(testSetup.GetUserFuncRefDataNames( mUserFunction ), dataNames );
					mUserFunction = false;
				}

				if( csvExportSettings.DataValueAnalysisFunctionIndirect == true )
				{
					AddDataNames(testSetup.GetAnalysisFuncRefDataNames( mUserFunction ), dataNames);
					mUserFunction = false;
				}

				// create setup package
				ExportTestSetup(testSetup, csvExportSettings.IsRepeatMeasurement, csvExportSettings.TestKind);

				// setupPackage is the static field just refreshed by ExportTestSetup; because it
				// is shared, the package paired with dataPackage is whichever one the last
				// ExportTestSetup call produced.
				var csvDataExporter = new Agilent.B1500.Transport.CSVExport.CSVDataExporter(dataPackage, setupPackage, fileName);
				csvDataExporter.ExportSettings =(Agilent.B1500.Transport.CSVExport.ServiceInterface.ICSVDataExportSettings ) csvExportSettings;
				csvDataExporter.FunctionDataNames = dataNames;
				csvDataExporter.ExporttoCSV(bAppend);

				// Both directory modes store the indexed file lists, plain and redirected, for
				// GetIndexdFileList; FileFormat leaves the values from an earlier export in place.
				switch ((Transport.CSVExport.ServiceInterface.ExportingMode)nMode)
				{
					case Transport.CSVExport.ServiceInterface.ExportingMode.FileAndDirectoryAndImageFormat:
						strindexedFileName = csvDataExporter.GetFilesForIndexing(false);
						strindexedRedirectFileName = csvDataExporter.GetFilesForIndexing(true);
						break;

					case Transport.CSVExport.ServiceInterface.ExportingMode.FileAndDirectoryFormat:
						strindexedFileName = csvDataExporter.GetFilesForIndexing(false);
						strindexedRedirectFileName = csvDataExporter.GetFilesForIndexing(true);
						break;

					case Transport.CSVExport.ServiceInterface.ExportingMode.FileFormat:
						break;
				}

			}
			catch ( Transport.CSVExport.CSVDataExportException )
			{
				// Exporter exceptions pass through unchanged and other SystemExceptions are
				// wrapped, so callers see CSVDataExportException for both.
				throw;
			}
			catch ( SystemException ex )
			{
				throw new Transport.CSVExport.CSVDataExportException( ex );
			}
		}

		/// <summary>
		/// Follows the same steps as ExportToCSV, but uses Setup.ExcelSettings and the fixed name
		/// STREAM and returns the in-memory output instead of writing a file.
		/// </summary>
		public static MemoryStream ExportToStream(Transport.MeasurementData dataPackage,
								TestSetup testSetup,
								Boolean isRoot,
								Boolean bAppend,
								Transport.CSVExport.ServiceInterface.ExportingMode nMode)
		{
			MemoryStream stream = null;

			try
			{
				// The Excel settings are read through the CSVDataExportSettings type, so the same
				// four flags choose which function data names are included.
				Transport.CSVExport.ServiceInterface.CSVDataExportSettings csvExportSettings = Setup.ExcelSettings;
				bool mUserFunction = true;
                var dataNames = new ArrayList();

				if( csvExportSettings.DataValueUserFunctionDefined == true )
				{
					AddDataNames(testSetup.GetUserFuncDataNames(), dataNames);
				}

				if( csvExportSettings.DataValueAnalysisFunctionDefined == true )
				{
					AddDataNames(testSetup.GetAnalysisFuncDataNames(), dataNames);
				}

				if( csvExportSettings.DataValueUserFunctionIndirect == true )
				{
					AddDataNames(testSetup.GetUserFuncRefDataNames( mUserFunction ), dataNames );
					mUserFunction = false;
				}

				if( csvExportSettings.DataValueAnalysisFunctionIndirect == true )
				{
					AddDataNames(testSetup.GetAnalysisFuncRefDataNames( mUserFunction ), dataNames);
					mUserFunction = false;
				}

				// create setup package
				ExportTestSetup(testSetup, csvExportSettings.IsRepeatMeasurement, csvExportSettings.TestKind);

				var csvDataExporter = new Agilent.B1500.Transport.CSVExport.CSVDataExporter(dataPackage, setupPackage, "STREAM" );
				csvDataExporter.ExportSettings =(Agilent.B1500.Transport.CSVExport.ServiceInterface.ICSVDataExportSettings ) csvExportSettings;
				csvDataExporter.FunctionDataNames = dataNames;
				stream = csvDataExporter.ExporttoStream(bAppend);

				switch ((Transport.CSVExport.ServiceInterface.ExportingMode)nMode)
				{
					case Transport.CSVExport.ServiceInterface.ExportingMode.FileAndDirectoryAndImageFormat:
						strindexedFileName = csvDataExporter.GetFilesForIndexing(false);
						strindexedRedirectFileName = csvDataExporter.GetFilesForIndexing(true);
						break;

					case Transport.CSVExport.ServiceInterface.ExportingMode.FileAndDirectoryFormat:
						strindexedFileName = csvDataExporter.GetFilesForIndexing(false);
						strindexedRedirectFileName = csvDataExporter.GetFilesForIndexing(true);
						break;

					case Transport.CSVExport.ServiceInterface.ExportingMode.FileFormat:
						break;
				}
			}
			catch ( Transport.CSVExport.CSVDataExportException )
			{
				throw;
			}
			catch ( SystemException ex )
			{
				throw new Transport.CSVExport.CSVDataExportException(ex);
			}

			// Exceptions are rethrown, so a returned value is always whatever ExporttoStream
			// produced.
			return stream;
		}

		private static void AddDataNames(String[] source, ArrayList target )
		{
			// Copies every name in source order; an empty array adds nothing.
			for (int i = 0, j = source.Length; i < j; i++ )
			{
				target.Add( source[i] );
			}
		}

		/// <summary>
		/// Returns the list stored by the last export that ran in a directory mode; empty until one
		/// has run.
		/// </summary>
		public static String GetIndexdFileList(Boolean bRedirect)
		{
			var fileName = string.Empty;

			if (bRedirect == true)
			{
				fileName = strindexedRedirectFileName;
			}
			else
			{
				fileName = strindexedFileName;
			}

			return fileName;
		}

		private static void ExportTestSetup(TestSetup testSetup, Boolean bRepeatMeasurement, Transport.CSVExport.ServiceInterface.ETestKind testKind)
		{
			// Every path leaves this flag true, so setupPackage is replaced by a fresh export from
			// testSetup on each call, whatever the repeat and test-kind values are.
			var bCreateSetupPackage = true;

			if (bRepeatMeasurement == true)
			{
				if (testKind == Transport.CSVExport.ServiceInterface.ETestKind.Simple)
				{
					bCreateSetupPackage = true;
				}
				else if (setupPackage == null)
				{
					bCreateSetupPackage = true;
				}
			}

			if (bCreateSetupPackage == true)
			{
				// The field is cleared before Export, so an Export that throws before assigning
				// its out value leaves null rather than the previous package.
				setupPackage = null;
				testSetup.Export(out setupPackage);
			}
		}

		public static String GetExtension()
		{
            Transport.CSVExport.ServiceInterface.CSVDataExportSettings exportSettings = Setup.CSVSettings;
			Transport.CSVExport.ServiceInterface.EDelimiter eDelimiter = exportSettings.Delimiter;
			var strExt = string.Empty;

			// Comma and any unlisted delimiter give .CSV, Space gives .PRN and Tab gives .TXT,
			// after the invariant upper-casing below.
			switch (eDelimiter)
			{
				case Transport.CSVExport.ServiceInterface.EDelimiter.Comma:
					strExt = ".Csv";
				break;

				case Transport.CSVExport.ServiceInterface.EDelimiter.Space:
					strExt = ".PRN";
				break;

				case Transport.CSVExport.ServiceInterface.EDelimiter.Tab:
					strExt = ".Txt";
				break;

				default:
					strExt = ".Csv";
				break;
			}

			return strExt.ToUpper(CultureInfo.InvariantCulture);
		}

		// Feature / Property
		private static TestRecordingSetup setup = null;
		private static TestRecordHeap records = null;

		/// <summary>
		/// testRecorder keeps the real recorder while Recording is switched off and on; recorder
		/// only holds whatever GetRecorder last returned.
		/// </summary>
		private static TestRecorder testRecorder = null;
		private static ITestRecorder recorder = null;
        private static TestResultDepository depository = null;

		/// <summary>
		/// Filled by the two directory export modes and read by GetIndexdFileList.
		/// </summary>
		private static String strindexedFileName = String.Empty;
		private static String strindexedRedirectFileName = String.Empty;
		/// <summary>
		/// Written by ExportTestSetup and read by the CSVDataExporter built right after it in
		/// ExportToCSV and ExportToStream.
		/// </summary>
		private static Setups.TestSetup setupPackage = null;
	}
}
