// Stand-in for the larger program's transport part (Agilent.B1500.Transport): the packages that
// carry setups, measurement data and on-hand setup lists between programs, as plain
// XML-serializable data. A package's image is its XmlSerializer text.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Agilent.B1500.Transport.ServiceInterface;

namespace Agilent.B1500.Transport
{
	/// <summary>
	/// One named value of a package; Index tells apart values of the same name.
	/// </summary>
	public class Parameter
	{
		public Parameter()
		{
		}

		public Parameter( string name, int index, string value )
		{
			Name = name;
			Index = index;
			Value = value;
		}

		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public int Index { get; set; }

		[XmlIgnore]
		public string Value { get; set; }

		/// <summary>
		/// The value as the element's text, for XmlSerializer only. A value of white space alone
		/// goes in a CDATA section, which the reader keeps (it drops white-space text).
		/// </summary>
		[XmlText]
		[EditorBrowsable( EditorBrowsableState.Never )]
		public XmlNode[] Text
		{
			get
			{
				if( string.IsNullOrEmpty( Value ) )
				{
					return null;
				}

				XmlDocument document = new XmlDocument();
				XmlNode node = Value.Trim().Length == 0 ? (XmlNode)document.CreateCDataSection( Value ) : document.CreateTextNode( Value );
				return new XmlNode[] { node };
			}
			set
			{
				StringBuilder builder = new StringBuilder();
				if( value != null )
				{
					foreach( XmlNode node in value )
					{
						builder.Append( node.Value );
					}
				}
				Value = builder.ToString();
			}
		}

		/// <summary>
		/// Parses the value, written as "True" or "False".
		/// </summary>
		public void GetValue( ref bool value )
		{
			value = bool.Parse( Value ?? string.Empty );
		}

		/// <summary>
		/// Parses the value as an invariant integer.
		/// </summary>
		public void GetValue( ref int value )
		{
			value = int.Parse( Value ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture );
		}

		/// <summary>
		/// Gives the text; a value that was null comes back empty.
		/// </summary>
		public void GetValue( ref string value )
		{
			value = Value ?? string.Empty;
		}
	}

	/// <summary>
	/// Parameters in the order they were added; the name indexer gives the first of that name, or
	/// null.
	/// </summary>
	public class ParameterCollection : List<Parameter>
	{
		public Parameter this[string name]
		{
			get { return Find( p => p.Name == name ); }
		}
	}

	public interface IParameterPack
	{
		ParameterCollection Parameters { get; }

		void AddParameter( string name, int index, string value );
		void AddParameter( string name, int index, int value );
		void AddParameter( string name, int index, bool value );
	}

	public class MetaData
	{
		public MetaData()
		{
			Parameters = new ParameterCollection();
		}

		[XmlArrayItem( "Parameter" )]
		public ParameterCollection Parameters { get; set; }

		public void AddParameter( string name, int index, bool value )
		{
			Parameters.Add( new Parameter( name, index, value ? bool.TrueString : bool.FalseString ) );
		}

		/// <summary>
		/// A pack that reads and writes this metadata's parameters.
		/// </summary>
		public IParameterPack CreateParameterPack()
		{
			return new ParameterPack( this );
		}

		/// <summary>
		/// Adds to the metadata's own collection, values written as invariant text.
		/// </summary>
		private sealed class ParameterPack : IParameterPack
		{
			public ParameterPack( MetaData owner )
			{
				this.owner = owner;
			}

			public ParameterCollection Parameters
			{
				get { return owner.Parameters; }
			}

			public void AddParameter( string name, int index, string value )
			{
				owner.Parameters.Add( new Parameter( name, index, value ) );
			}

			public void AddParameter( string name, int index, int value )
			{
				owner.Parameters.Add( new Parameter( name, index, value.ToString( CultureInfo.InvariantCulture ) ) );
			}

			public void AddParameter( string name, int index, bool value )
			{
				owner.AddParameter( name, index, value );
			}

			private readonly MetaData owner;
		}
	}

	/// <summary>
	/// Settings of the analysis that produced the data; the recorder hands on an empty one.
	/// </summary>
	public class AnalysisSetup
	{
		public AnalysisSetup()
		{
		}
	}

	/// <summary>
	/// One named column of measured values.
	/// </summary>
	public class DataVector
	{
		public DataVector()
		{
			Values = new List<double>();
		}

		public DataVector( string name, IEnumerable<double> values )
		{
			Name = name;
			Values = new List<double>( values );
		}

		[XmlAttribute]
		public string Name { get; set; }

		public List<double> Values { get; set; }
	}

	public class MeasurementData
	{
		public MeasurementData() : this( new MetaData(), new AnalysisSetup() )
		{
		}

		public MeasurementData( MetaData metaData, AnalysisSetup analysisSetup )
		{
			MetaData = metaData;
			AnalysisSetup = analysisSetup;
			Vectors = new List<DataVector>();
		}

		public MetaData MetaData { get; set; }

		public AnalysisSetup AnalysisSetup { get; set; }

		/// <summary>
		/// The data columns, in order; rows are read across them by index.
		/// </summary>
		[XmlArrayItem( "Vector" )]
		public List<DataVector> Vectors { get; set; }
	}

	/// <summary>
	/// What a setup's Export writes: its kind ("Primitive", "Application", "Tracer"), the test
	/// definition's name, the setup's name as Title, and its settings.
	/// </summary>
	public class TestSetup
	{
		public TestSetup()
		{
			Settings = new ParameterCollection();
		}

		[XmlAttribute]
		public string Kind { get; set; }

		[XmlAttribute]
		public string TestName { get; set; }

		[XmlAttribute]
		public string Title { get; set; }

		[XmlArrayItem( "Parameter" )]
		public ParameterCollection Settings { get; set; }
	}

	public class TestData
	{
		public TestData()
		{
		}

		public TestData( TestSetup testSetup, MeasurementData measurementData )
		{
			TestSetup = testSetup;
			MeasurementData = measurementData;
		}

		public TestSetup TestSetup { get; set; }

		public MeasurementData MeasurementData { get; set; }
	}

	/// <summary>
	/// A package of test data; its image is the XmlSerializer text of this class.
	/// </summary>
	public class TestDataSetPackage
	{
		public TestDataSetPackage()
		{
			TestData = new List<TestData>();
		}

		/// <summary>
		/// Reads the package back from a transporter's image. The flag is handed on by callers and
		/// not used.
		/// </summary>
		public TestDataSetPackage( PackageTransporter transporter, bool flag ) : this()
		{
			TestData = PackageImage.Read<TestDataSetPackage>( transporter ).TestData;
		}

		[XmlElement( "TestData" )]
		public List<TestData> TestData { get; set; }

		public void InsertTestData( int index, TestData data )
		{
			TestData.Insert( index, data );
		}

		public void AddTestData( TestData data )
		{
			TestData.Add( data );
		}

		/// <summary>
		/// Calls the action for each test data, in list order.
		/// </summary>
		public void EnumerateTestData( Action<TestData> action )
		{
			foreach( TestData data in TestData.ToArray() )
			{
				action( data );
			}
		}

		public PackageTransporter CreateTransporter()
		{
			return PackageImage.Write( this );
		}
	}

	public class OnHandSetup
	{
		public OnHandSetup()
		{
		}

		public OnHandSetup( TestSetup testSetup, string softkey, bool subjected, int repeat )
		{
			TestSetup = testSetup;
			Softkey = softkey;
			Subjected = subjected;
			Repeat = repeat;
		}

		public TestSetup TestSetup { get; set; }

		public string Softkey { get; set; }

		public bool Subjected { get; set; }

		public int Repeat { get; set; }
	}

	public class OnHandSetupGroup
	{
		public OnHandSetupGroup() : this( string.Empty )
		{
		}

		public OnHandSetupGroup( string name )
		{
			Name = name;
			Password = string.Empty;
			Setups = new List<OnHandSetup>();
		}

		[XmlAttribute]
		public string Name { get; set; }

		public string Password { get; set; }

		public bool ReadOnly { get; set; }

		[XmlElement( "Setup" )]
		public List<OnHandSetup> Setups { get; set; }

		public void AddSetup( OnHandSetup setup )
		{
			Setups.Add( setup );
		}
	}

	/// <summary>
	/// A package of on-hand setup lists, one group per list.
	/// </summary>
	public class OnHandSetupListPackage
	{
		public OnHandSetupListPackage()
		{
			Groups = new List<OnHandSetupGroup>();
		}

		public OnHandSetupListPackage( PackageTransporter transporter ) : this()
		{
			Groups = PackageImage.Read<OnHandSetupListPackage>( transporter ).Groups;
		}

		[XmlElement( "Group" )]
		public List<OnHandSetupGroup> Groups { get; set; }

		public void AddGroup( OnHandSetupGroup group )
		{
			Groups.Add( group );
		}

		public PackageTransporter CreateTransporter()
		{
			return PackageImage.Write( this );
		}
	}

	/// <summary>
	/// A package of one on-hand setup.
	/// </summary>
	public class OnHandSetupPackage
	{
		public OnHandSetupPackage()
		{
		}

		public OnHandSetupPackage( PackageTransporter transporter )
		{
			OnHandTestSetup = PackageImage.Read<OnHandSetupPackage>( transporter ).OnHandTestSetup;
		}

		public OnHandSetup OnHandTestSetup { get; set; }

		public PackageTransporter CreateTransporter()
		{
			return PackageImage.Write( this );
		}
	}

	/// <summary>
	/// Writes and reads package images: XmlSerializer text in UTF-8 without a byte order mark,
	/// no namespace declarations, line breaks kept as character references so that a value
	/// comes back as it went in.
	/// </summary>
	internal static class PackageImage
	{
		public static PackageTransporter Write<T>( T package )
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding( false );
			settings.Indent = true;
			settings.NewLineHandling = NewLineHandling.Entitize;

			XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
			namespaces.Add( string.Empty, string.Empty );

			using( MemoryStream stream = new MemoryStream() )
			{
				using( XmlWriter writer = XmlWriter.Create( stream, settings ) )
				{
					new XmlSerializer( typeof( T ) ).Serialize( writer, package, namespaces );
				}

				return new PackageTransporter( stream.ToArray() );
			}
		}

		public static T Read<T>( PackageTransporter transporter )
		{
			if( transporter == null )
			{
				throw new ArgumentNullException( "transporter" );
			}

			using( Stream stream = transporter.CreateImageStream() )
			{
				return Read<T>( stream );
			}
		}

		/// <summary>
		/// Reads a package from an image stream; DTDs are refused.
		/// </summary>
		public static T Read<T>( Stream image )
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.XmlResolver = null;

			using( XmlReader reader = XmlReader.Create( image, settings ) )
			{
				return (T)new XmlSerializer( typeof( T ) ).Deserialize( reader );
			}
		}
	}
}

namespace Agilent.B1500.Transport.ServiceInterface
{
	/// <summary>
	/// Holds one package's XML image.
	/// </summary>
	public class PackageTransporter : IDisposable
	{
		public PackageTransporter( byte[] image )
		{
			if( image == null )
			{
				throw new ArgumentNullException( "image" );
			}

			this.image = image;
		}

		/// <summary>
		/// A fresh read-only stream over the image.
		/// </summary>
		public Stream CreateImageStream()
		{
			return new MemoryStream( image, false );
		}

		public void StoreTo( Stream stream )
		{
			stream.Write( image, 0, image.Length );
		}

		/// <summary>
		/// Nothing to release: the image stays readable.
		/// </summary>
		public void Dispose()
		{
		}

		private readonly byte[] image;
	}

	public class PackageImportFailureException : Agilent.B1500.Nls.NlsException
	{
		public PackageImportFailureException( string title, Exception inner )
			: base( "The package '" + title + "' holds no test setup that can be imported.", inner )
		{
		}
	}
}
