/*
 * Stores one test result as a function module: its profile, a map of XML appendices, a binding to
 * the provider of the test setup, a binding to the measured data set, and a root flag.
 * ToTestRecord summarises it for the service layer, and Pack and Unpack convert it to and from
 * transport TestData. The two export methods hand the same packed measurement data to
 * TestResultManager for CSV output, in some modes followed by index files written through a depot.
 * Missing bindings are tolerated by the Recall and setup-profile helpers, which fall back to null
 * objects or an empty data set, and data sets are saved each time they are bound.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Agilent.B1500.ObjectModels;
using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Transport;
using Agilent.B1500.Transport.ServiceInterface;
using Agilent.B1500.Transport.CSVExport.ServiceInterface;
using Agilent.B1500.Test.Methods;
using Agilent.B1500.Test.Products.ServiceInterface;
using TestSetup = Agilent.B1500.Test.Methods.TestSetup;

#region Namespace Agilent.B1500.Test.Products

namespace Agilent.B1500.Test.Products
{
	// * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * *

	[XmlRoot("TestResultRecord", Namespace = "Agilent.B1500.Test.Products")]
	[Library.FunctionModule( typeof( CodeModule ),
							 typeof( DataModule ),
							 typeof( Library.ServiceInterface.PrivateProfile ),
							 ModificationControl = false )]
	[GuidAttribute("B72F68C3-5AC5-4c2c-9124-392CC9986884")]
	public class TestResultRecord :
		FunctionModule,
		ServiceInterface.ITestResultRecord,
		ICloneable
	{
		/// <summary>
		/// Record with nothing bound yet; the Recall helpers return their fallbacks until bindings
		/// are set or Unpack runs.
		/// </summary>
		public TestResultRecord()
		{
			this.resultProfile = new TestResultProfile();				// TestResultProfile
			this.appendices = new XmlAppendixMap();						// XmlAppendixMap
			this.setupProvider = null;									// TestSetupProvider.Binding
			this.dataSet = null;										// DataSet.Binding
			this.isRoot = false;
		}

		/// <summary>
		/// Builds a provider for the result's setup and saves the result's data set before binding
		/// both; a null result throws ArgumentNullException.
		/// </summary>
		public TestResultRecord( TestResult result )
		{
			Throw.ForNull( result );

			this.resultProfile = result.Profile;										// TestResultProfile
			this.appendices = new XmlAppendixMap();										// XmlAppendixMap
			this.setupProvider = new TestSetupProvider.Binding( new TestSetupProvider( result.Setup ) );	// TestSetupProvider.Binding
			this.dataSet = CreateBinding( result.Data );								// DataSet.Binding
			this.isRoot = result.IsRoot;
		}

		/// <summary>
		/// Profile and appendices are cloned, but both bindings are shared, so the copy and this
		/// record refer to the same setup provider and data set.
		/// </summary>
		protected TestResultRecord( TestResultRecord x )
		{
			this.resultProfile = (TestResultProfile)x.resultProfile.Clone();	// TestResultProfile
			this.appendices = (XmlAppendixMap)x.appendices.Clone();				// XmlAppendixMap
			this.setupProvider = x.setupProvider;								// TestSetupProvider.Binding
			this.dataSet = x.dataSet;											// DataSet.Binding
			this.isRoot = x.isRoot;
		}

		[XmlIgnore]
		ITestResultProfile ITestResultRecord.ResultProfile
		{
			get { return this.resultProfile; }
		}

		public TestResultProfile ResultProfile
		{
			get { return this.resultProfile; }
			set {
				Throw.ForNull( value );
				this.resultProfile = value;
			}
		}

		[XmlIgnore]
		IXmlAppendixMap ITestResultRecord.Appendices
		{
			get { return this.appendices; }
		}

		public XmlAppendixMap Appendices
		{
			get { return this.appendices; }
			set
			{
				Throw.ForNull( value );
				this.appendices = value;
			}
		}

		[XmlIgnore]
		Test.Methods.ServiceInterface.ITestSetupProfile ITestResultRecord.SetupProfile
		{
			get { return this.GetSetupProfile(); }
		}

		/// <summary>
		/// Computed from the setup provider on each read and not serialized; it falls back to a
		/// NullTestSetupProfile when no provider is bound.
		/// </summary>
		[XmlIgnore]
		public Test.Methods.TestSetupProfile SetupProfile
		{
			get { return this.GetSetupProfile(); }
		}

		/// <summary>
		/// The setter rejects null with ArgumentNullException and a binding that is not bindable
		/// with ArgumentException; DataSetBinding keeps the same rule.
		/// </summary>
		public TestSetupProvider.Binding SetupProviderBinding
		{
			get { return this.setupProvider; }
			set {
				Throw.ForNotBindable( value );
				this.setupProvider = value;
			}
		}

		public DataSet.Binding DataSetBinding
		{
			get { return this.dataSet; }
			set {
				Throw.ForNotBindable( value );
				this.dataSet = value;
			}
		}

		public bool IsRoot
		{
			get { return this.isRoot; }
			set { this.isRoot = value; }
		}

		#region Public Methods

		public virtual object Clone()
		{
			return new TestResultRecord( this );
		}

		/// <summary>
		/// Returns a NullTestSetup when the binding or its provider is null; a
		/// NullReferenceException raised inside Recall is treated the same way.
		/// </summary>
		public TestSetup RecallSetup()
		{
			try {
				return this.setupProvider.Bound.Recall();
			}
			catch (System.NullReferenceException) {
				return new NullTestSetup();
			}
		}

		/// <summary>
		/// Returns a new empty DataSet when no binding is set, so Pack and the exports always have
		/// an object to pack.
		/// </summary>
		public DataSet RecallDataSet()
		{
			try {
				return this.dataSet.Bound;
			}
			catch (System.NullReferenceException) {
				return new DataSet();
			}
		}

		/// <summary>
		/// Attaches the suite to the bound data set, then saves it and replaces the binding with a
		/// fresh one; with no data set bound the record comes back unchanged.
		/// </summary>
		public TestResultRecord RebindDataSet( Analysis.Methods.AnalysisSuite suite )
		{
			Throw.ForNull( suite );

			if (this.dataSet != null) {
				this.dataSet.Bound.Analysis = suite;
				this.dataSet = CreateBinding( this.dataSet.Bound );
			}

			return this;
		}

		/// <summary>
		/// Binds a provider for the new setup and removes the old provider, which the finally block
		/// does even when creating the new binding throws. When no provider was bound, the given
		/// setup is not stored and the record comes back unchanged.
		/// </summary>
		public TestResultRecord RebindSetup( TestSetup setup )
		{
			Throw.ForNull( setup );

			if (this.setupProvider != null) {
				TestSetupProvider provider = this.setupProvider.Bound;
				try {
					this.setupProvider = new TestSetupProvider.Binding( new TestSetupProvider( setup ) );
				}
				finally {
					provider.Remove();
				}
			}

			return this;
		}

		/// <summary>
		/// RootTestSetup carries the setup name only for root records and is empty otherwise, while
		/// LeafTestSetup always carries it; without a bound provider both names come from
		/// NullTestSetupProfile.
		/// </summary>
		public Agilent.B1500.Test.Products.ServiceInterface.TestRecord ToTestRecord()
		{
			return new Agilent.B1500.Test.Products.ServiceInterface.TestRecord
			{
				Key					= this.ModuleId,
				LinkKey				= this.resultProfile.LinkKey,
				RecordTime			= this.resultProfile.TimeStamp,
				RootTestSetup		= isRoot ? this.GetSetupProfile().Name : string.Empty,
				LeafTestSetup		= this.GetSetupProfile().Name,
				TestTarget			= this.resultProfile.TestTarget,
				IterationIndex		= this.resultProfile.IterationIndex,
				Preserved			= this.resultProfile.Preserved,
				Flag				= this.resultProfile.Flag,
				Remarks				= this.resultProfile.Remarks,
				DeleteTime			= this.resultProfile.DeleteTimeStamp,
				Parameters			= this.resultProfile.Parameters,
			};
		}

		/// <summary>
		/// Builds measurement data whose metadata holds the root flag and the packed profile, adds
		/// the data set, and passes it with the recalled setup to TestResultManager. ModeB and
		/// ModeC then write index files. A SystemException from export or indexing is rethrown as
		/// CSVDataExportException naming the path; failures while building the data, before the
		/// try, are not wrapped.
		/// </summary>
		public void ExporttoCSV( string filePath, bool bAppend, ExportingMode exportingMode, TestRecordDepot depot = null, ITestRecord record = null )
		{
			MeasurementData measurementData = new MeasurementData( new MetaData(), new AnalysisSetup() );

			TestSetup testSetup = this.RecallSetup();
			measurementData.MetaData.AddParameter( TransportTraits.TestRecord.EntryPoint, 0, isRoot  );
			this.resultProfile.Pack( measurementData.MetaData.CreateParameterPack() );

			DataSet dataSet = this.RecallDataSet();
			dataSet.Pack( measurementData );

			try {
				TestResultManager.ExportToCSV( measurementData, testSetup, filePath, isRoot, bAppend, exportingMode );
				switch (exportingMode) {
					case ExportingMode.ModeB: { CreateIndexFile( depot, record ); break; }
					case ExportingMode.ModeC: { CreateIndexFile( depot, record ); break; }
				}
			}
			catch (SystemException e) {
				throw new B1500.Transport.CSVExport.CSVDataExportException( filePath, e );
			}
		}

		/// <summary>
		/// Same steps as ExporttoCSV, but returns the stream from TestResultManager, and wrapped
		/// exceptions name the stream instead of a path.
		/// </summary>
		public System.IO.MemoryStream ExporttoStream( bool bAppend, ExportingMode exportingMode, TestRecordDepot depot = null, ITestRecord record = null )
		{
			System.IO.MemoryStream stream = null;
			MeasurementData measurementData = new MeasurementData( new MetaData(), new AnalysisSetup() );

			TestSetup testSetup = this.RecallSetup();
			measurementData.MetaData.AddParameter( TransportTraits.TestRecord.EntryPoint, 0, isRoot );
			this.resultProfile.Pack( measurementData.MetaData.CreateParameterPack() );

			DataSet dataSet = this.RecallDataSet();
			dataSet.Pack( measurementData );

			try {
				stream = TestResultManager.ExportToStream( measurementData, testSetup, isRoot, bAppend, exportingMode );
				switch (exportingMode) {
					case ExportingMode.ModeB: { CreateIndexFile( depot, record ); break; }
					case ExportingMode.ModeC: { CreateIndexFile( depot, record ); break; }
				}
			}
			catch (SystemException e) {
				throw new Agilent.B1500.Transport.CSVExport.CSVDataExportException( "in Stream", e );
			}

			return stream;
		}

		/// <summary>
		/// Does nothing unless both depot and record are given. Fetches two index lists, first with
		/// false and then with true, and for each non-empty one sets the depot's redirection flag
		/// to that same value before indexing, so each list is indexed under its own flag.
		/// </summary>
		void CreateIndexFile( TestRecordDepot depot, ITestRecord record )
		{		
			if ((depot != null) && (record != null))
			{
				string IndexFileList = TestResultManager.GetIndexdFileList(false);
				if (IndexFileList.Length > 0)
				{
					depot.SetRedirectionFlag(false);
					depot.Index(record, IndexFileList);
				}
				IndexFileList = TestResultManager.GetIndexdFileList(true);
				if (IndexFileList.Length > 0)
				{
					depot.SetRedirectionFlag(true);
					depot.Index(record, IndexFileList);
				}
			}
		}

		/// <summary>
		/// Produces the form Unpack reads back: the same metadata as the exports plus the setup
		/// exported as a transport TestSetup. With nothing bound, an empty data set and a
		/// NullTestSetup are packed.
		/// </summary>
		public TestData Pack()
		{
			MeasurementData measurementData = new MeasurementData( new MetaData(), new AnalysisSetup() );

			measurementData.MetaData.AddParameter( TransportTraits.TestRecord.EntryPoint, 0, isRoot );
			this.resultProfile.Pack( measurementData.MetaData.CreateParameterPack() );
			this.RecallDataSet().Pack( measurementData );

			Transport.TestSetup testSetup;
			this.RecallSetup().Export( out testSetup );

			return new TestData( testSetup, measurementData );
		}

		/// <summary>
		/// Restores the record from TestData in place and returns it; profile fields absent from
		/// the metadata keep their values, while data set and setup are rebuilt and rebound. The
		/// setup goes through TestSetupImporter, which throws PackageImportFailureException when no
		/// catalog accepts it.
		/// </summary>
		public TestResultRecord Unpack( TestData package )
		{
			Throw.ForNull( package );

			// Local default, so a missing entry-point parameter yields false rather than the
			// field's previous value.
			bool isRoot = false;
			Parameter entryPointParameter = package.MeasurementData.MetaData.Parameters[TransportTraits.TestRecord.EntryPoint];
			if (entryPointParameter != null) {
				entryPointParameter.GetValue( ref isRoot );
			}
			this.isRoot = isRoot;
			this.resultProfile.Unpack( package.MeasurementData.MetaData.CreateParameterPack() );
			this.dataSet = CreateBinding( new DataSet().Unpack( package.MeasurementData ) );
			this.setupProvider = new TestSetupProvider.Binding( new Methods.TestSetupProvider( TestSetupImporter.Import( package.TestSetup ) ) );
			return this;
		}

		#endregion

		#region Protected Methods

		protected override void OnSave()
		{
			this.SetProperty( ModuleProperties.TypeTruncatedName );
			base.OnSave();
		}

		#endregion

		#region Search Implementation

		TestSetupProfile GetSetupProfile()
		{
			try {
				return this.setupProvider.Bound.Profile;
			}
			catch (System.NullReferenceException) {
				return new NullTestSetupProfile();
			}
		}

		/// <summary>
		/// Saves the data set, then returns a clone of a new binding to it; RebindDataSet and
		/// Unpack also come through here, so every rebinding saves the data again.
		/// </summary>
		private static DataSet.Binding CreateBinding( DataSet data )
		{
			data.Save();
			return new DataSet.Binding( data ).Clone();
		}

		#endregion

		#region Fields

		private TestResultProfile resultProfile;
		private XmlAppendixMap appendices;
		private TestSetupProvider.Binding setupProvider;
		private DataSet.Binding dataSet;
		private bool isRoot;

		#endregion

		#region Binding

		[XmlRoot("Binding", Namespace = "Agilent.B1500.Test.Products.TestResultRecord")]
		public class Binding :
			ModuleBinding,
			ICloneable
		{
			public Binding()
			{
			}

			public Binding( TestResultRecord record )
				: base( record )
			{
			}

			protected Binding( Binding x )
				: base( x.ModuleId )
			{
			}

			public TestResultRecord Bound
			{
				// A bound module of another type makes this cast throw InvalidCastException.
				get { return (TestResultRecord)this.FunctionModule; }
			}

			public virtual Binding Clone()
			{
				// The copy is built from the module id alone, so it refers to the same record as
				// this binding.
				return new Binding( this );
			}

			object ICloneable.Clone()
			{
				return this.Clone();
			}
		}

		#endregion
	}
	
	// * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * *
}

#endregion
