// Stand-in for the larger program's test methods part (Agilent.B1500.Test.Methods): test setups
// with their profiles and settings, the modules that keep a setup, a data set or a sequence of
// on-hand setups in the module library, and the warmer that prepares a sequence's setups.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Agilent.B1500.Analysis.Methods;
using Agilent.B1500.InterOpModels;
using Agilent.B1500.Library;
using Agilent.B1500.Nls;
using Agilent.B1500.Test.Methods.ApplicationTest;
using Agilent.B1500.Test.Methods.PrimitiveTest;
using Agilent.B1500.Test.Methods.ServiceInterface;
using Agilent.B1500.Test.Methods.TracerTest;
using Agilent.B1500.Transport;

namespace Agilent.B1500.Test.Methods
{
	/// <summary>
	/// The test definition that a setup is made for.
	/// </summary>
	public class TestProfile
	{
		public TestProfile()
		{
			Name = string.Empty;
		}

		[XmlAttribute]
		public string Name { get; set; }

		/// <summary>
		/// The test's icon, an image named after the test.
		/// </summary>
		[XmlIgnore]
		public RasterImageBearer IconBearer
		{
			get { return new RasterImageBearer( Name ); }
		}
	}

	/// <summary>
	/// A setup's name and the test definition it is made for.
	/// </summary>
	[XmlInclude( typeof( NullTestSetupProfile ) )]
	[XmlType( Namespace = "Agilent.B1500.Test.Methods" )]
	public class TestSetupProfile : ITestSetupProfile
	{
		/// <summary>
		/// Longest setup name that renaming or copying a sequence item accepts.
		/// </summary>
		public const int MaxNameLength = 32;

		public TestSetupProfile()
		{
			Name = string.Empty;
			TestProfile = new TestProfile();
		}

		[XmlAttribute]
		public string Name { get; set; }

		public TestProfile TestProfile { get; set; }
	}

	/// <summary>
	/// Profile of no setup: empty name, empty test name.
	/// </summary>
	[XmlType( Namespace = "Agilent.B1500.Test.Methods" )]
	public class NullTestSetupProfile : TestSetupProfile
	{
		public NullTestSetupProfile()
		{
		}
	}

	/// <summary>
	/// A test setup: its profile, its settings and the names of the function data (user and
	/// analysis functions) that it defines. A setup is saved inside its module by XmlSerializer;
	/// Clone is a round trip through it.
	/// </summary>
	[XmlInclude( typeof( PrimitiveTestSetup ) )]
	[XmlInclude( typeof( ApplicationTestSetup ) )]
	[XmlInclude( typeof( TracerTestSetup ) )]
	[XmlInclude( typeof( NullTestSetup ) )]
	[XmlType( Namespace = "Agilent.B1500.Test.Methods" )]
	public abstract class TestSetup : ITestSetup, ICloneable
	{
		protected TestSetup() : this( string.Empty, string.Empty )
		{
		}

		protected TestSetup( string setupName, string testName )
		{
			Profile = new TestSetupProfile();
			Profile.Name = setupName;
			Profile.TestProfile.Name = testName;
			Settings = new ParameterCollection();
			UserFunctions = new List<string>();
			AnalysisFunctions = new List<string>();
		}

		public TestSetupProfile Profile { get; set; }

		ITestSetupProfile ITestSetup.Profile
		{
			get { return Profile; }
		}

		[XmlArrayItem( "Parameter" )]
		public ParameterCollection Settings { get; set; }

		[XmlArrayItem( "Function" )]
		public List<string> UserFunctions { get; set; }

		[XmlArrayItem( "Function" )]
		public List<string> AnalysisFunctions { get; set; }

		/// <summary>
		/// True once Warm has run on this instance; a clone starts cold.
		/// </summary>
		[XmlIgnore]
		public bool IsWarm { get; private set; }

		/// <summary>
		/// The kind that Export writes and the catalogs import: "Primitive", "Application",
		/// "Tracer" or "Null".
		/// </summary>
		internal abstract string Kind { get; }

		public string[] GetUserFuncDataNames()
		{
			return UserFunctions.ToArray();
		}

		public string[] GetAnalysisFuncDataNames()
		{
			return AnalysisFunctions.ToArray();
		}

		/// <summary>
		/// Data names that the user functions refer to (here the functions' own names). When
		/// <paramref name="first"/> is false an earlier query of the analysis functions has
		/// already given the names the two share, so those are left out.
		/// </summary>
		public string[] GetUserFuncRefDataNames( bool first )
		{
			return SelectRefDataNames( UserFunctions, AnalysisFunctions, first );
		}

		/// <summary>
		/// Data names that the analysis functions refer to (here the functions' own names). When
		/// <paramref name="first"/> is false an earlier query of the user functions has already
		/// given the names the two share, so those are left out.
		/// </summary>
		public string[] GetAnalysisFuncRefDataNames( bool first )
		{
			return SelectRefDataNames( AnalysisFunctions, UserFunctions, first );
		}

		/// <summary>
		/// A deep copy of the same concrete type (XmlSerializer round trip).
		/// </summary>
		public object Clone()
		{
			XmlSerializer serializer = new XmlSerializer( GetType() );
			using( MemoryStream stream = new MemoryStream() )
			{
				serializer.Serialize( stream, this );
				stream.Position = 0;
				return serializer.Deserialize( stream );
			}
		}

		/// <summary>
		/// Writes the transport package of this setup: kind, test name, setup name as Title and a
		/// copy of the settings. The function names are not carried.
		/// </summary>
		public void Export( out Transport.TestSetup package )
		{
			package = new Transport.TestSetup();
			package.Kind = Kind;
			package.TestName = Profile.TestProfile.Name;
			package.Title = Profile.Name;
			CopySettings( Settings, package.Settings );
		}

		/// <summary>
		/// Prepares the setup for a quick start; afterwards IsWarm is true.
		/// </summary>
		public void Warm()
		{
			IsWarm = true;
		}

		/// <summary>
		/// Builds a setup of type T from a package of the given kind, or gives null for a package
		/// of another kind.
		/// </summary>
		internal static T Import<T>( Transport.TestSetup package, string kind ) where T : TestSetup, new()
		{
			if( package == null ) throw new ArgumentNullException( "package" );
			if( package.Kind != kind ) return null;

			T setup = new T();
			setup.Profile.Name = package.Title;
			setup.Profile.TestProfile.Name = package.TestName;
			if( package.Settings != null ) CopySettings( package.Settings, setup.Settings );

			return setup;
		}

		static void CopySettings( ParameterCollection source, ParameterCollection target )
		{
			foreach( Parameter parameter in source )
			{
				target.Add( new Parameter( parameter.Name, parameter.Index, parameter.Value ) );
			}
		}

		static string[] SelectRefDataNames( List<string> names, List<string> others, bool first )
		{
			if( first ) return names.ToArray();

			return names.FindAll( name => !others.Contains( name ) ).ToArray();
		}
	}

	/// <summary>
	/// The setup of no test: what a record without a setup recalls.
	/// </summary>
	[XmlType( Namespace = "Agilent.B1500.Test.Methods" )]
	public class NullTestSetup : TestSetup
	{
		public NullTestSetup()
		{
			Profile = new NullTestSetupProfile();
		}

		internal override string Kind
		{
			get { return "Null"; }
		}
	}

	/// <summary>
	/// The plug-in that the program runner runs for an on-hand setup.
	/// </summary>
	public class TestSetupPlugin
	{
		public TestSetupPlugin( TestSetup setup )
		{
			if( setup == null ) throw new ArgumentNullException( "setup" );

			Setup = setup;
		}

		public TestSetup Setup { get; }
	}

	/// <summary>
	/// Base of the metadata key tables that the parts of the program share.
	/// </summary>
	public class TransportTraits
	{
		protected TransportTraits()
		{
		}
	}

	/// <summary>
	/// A module holding the named data columns of a measurement.
	/// </summary>
	[XmlRoot( "DataSet", Namespace = "Agilent.B1500.Test.Methods" )]
	public class DataSet : FunctionModule
	{
		public DataSet()
		{
			Vectors = new List<DataVector>();
		}

		[XmlArrayItem( "Vector" )]
		public List<DataVector> Vectors { get; set; }

		/// <summary>
		/// The analysis made of this data; not saved with the module.
		/// </summary>
		[XmlIgnore]
		public AnalysisSuite Analysis { get; set; }

		/// <summary>
		/// Adds a column.
		/// </summary>
		public void Add( string name, params double[] values )
		{
			Vectors.Add( new DataVector( name, values ) );
		}

		/// <summary>
		/// Appends copies of the columns to the measurement data.
		/// </summary>
		public void Pack( MeasurementData data )
		{
			if( data == null ) throw new ArgumentNullException( "data" );

			foreach( DataVector vector in Vectors )
			{
				data.Vectors.Add( new DataVector( vector.Name, vector.Values ) );
			}
		}

		/// <summary>
		/// Replaces the columns with copies of the measurement data's.
		/// </summary>
		public DataSet Unpack( MeasurementData data )
		{
			if( data == null ) throw new ArgumentNullException( "data" );

			Vectors = new List<DataVector>();
			foreach( DataVector vector in data.Vectors )
			{
				Vectors.Add( new DataVector( vector.Name, vector.Values ) );
			}

			return this;
		}

		[XmlType( Namespace = "Agilent.B1500.Test.Methods.DataSet" )]
		public class Binding : ModuleBinding
		{
			public Binding()
			{
			}

			public Binding( DataSet data ) : base( data )
			{
			}

			protected Binding( Binding x ) : base( x.ModuleId )
			{
			}

			[XmlIgnore]
			public DataSet Bound
			{
				get { return (DataSet)FunctionModule; }
			}

			/// <summary>
			/// A binding to the same module.
			/// </summary>
			public DataSet.Binding Clone()
			{
				return new Binding( this );
			}
		}
	}

	/// <summary>
	/// A module keeping one test setup, as a test record recorded it.
	/// </summary>
	[XmlRoot( "TestSetupProvider", Namespace = "Agilent.B1500.Test.Methods" )]
	public class TestSetupProvider : FunctionModule
	{
		public TestSetupProvider()
		{
		}

		/// <summary>
		/// Keeps a copy of the setup, so later changes to the given one do not reach it.
		/// </summary>
		public TestSetupProvider( TestSetup setup )
		{
			Setup = setup == null ? null : (TestSetup)setup.Clone();
		}

		public TestSetup Setup { get; set; }

		[XmlIgnore]
		public TestSetupProfile Profile
		{
			get { return Setup.Profile; }
		}

		/// <summary>
		/// A copy of the kept setup.
		/// </summary>
		public TestSetup Recall()
		{
			return (TestSetup)Setup.Clone();
		}

		[XmlType( Namespace = "Agilent.B1500.Test.Methods.TestSetupProvider" )]
		public class Binding : ModuleBinding
		{
			public Binding()
			{
			}

			public Binding( TestSetupProvider provider ) : base( provider )
			{
			}

			[XmlIgnore]
			public TestSetupProvider Bound
			{
				get { return (TestSetupProvider)FunctionModule; }
			}
		}
	}
}

namespace Agilent.B1500.Test.Methods.ServiceInterface
{
	public interface ITestSetupProfile
	{
		string Name { get; }
	}

	public interface ITestSetup
	{
		ITestSetupProfile Profile { get; }
	}

	public interface ITestSetupSequence
	{
	}

	public class TooLongTestSetupNameException : NlsException
	{
		public TooLongTestSetupNameException( string name )
			: base( "The test setup name '" + name + "' is longer than " + TestSetupProfile.MaxNameLength + " characters." )
		{
		}
	}

	/// <summary>
	/// One setup of an on-hand sequence, with its soft key, whether it is subjected to a run, and
	/// how often the test repeats.
	/// </summary>
	public class TestSetupSequenceItem
	{
		public TestSetupSequenceItem()
		{
		}

		public TestSetupSequenceItem( TestSetup setup, bool subjected, string key, int testRepeatCount )
		{
			if( setup == null ) throw new ArgumentNullException( "setup" );

			Setup = setup;
			Subjected = subjected;
			Key = key;
			TestRepeatCount = testRepeatCount;
		}

		public TestSetup Setup { get; set; }

		public bool Subjected { get; set; }

		public string Key { get; set; }

		public int TestRepeatCount { get; set; }

		[XmlIgnore]
		public TestSetupProfile Profile
		{
			get { return Setup.Profile; }
		}

		/// <exception cref="TooLongTestSetupNameException">The name is longer than TestSetupProfile.MaxNameLength.</exception>
		public void Rename( string name )
		{
			AssertName( name );
			Setup.Profile.Name = name;
		}

		/// <summary>
		/// A new item holding a copy of the setup under the given name, with the same key,
		/// subjection and repeat count.
		/// </summary>
		/// <exception cref="TooLongTestSetupNameException">The name is longer than TestSetupProfile.MaxNameLength.</exception>
		public TestSetupSequenceItem Copy( string name )
		{
			AssertName( name );
			TestSetup setup = (TestSetup)Setup.Clone();
			setup.Profile.Name = name;

			return new TestSetupSequenceItem( setup, Subjected, Key, TestRepeatCount );
		}

		static void AssertName( string name )
		{
			if( name == null ) throw new ArgumentNullException( "name" );
			if( name.Length > TestSetupProfile.MaxNameLength ) throw new TooLongTestSetupNameException( name );
		}
	}

	/// <summary>
	/// A module holding an ordered sequence of setups, each named uniquely by its setup name.
	/// </summary>
	[XmlRoot( "TestSetupSequence", Namespace = "Agilent.B1500.Test.Methods" )]
	public class TestSetupSequence : FunctionModule, ITestSetupSequence
	{
		readonly object sync = new object();

		public TestSetupSequence()
		{
			Items = new List<TestSetupSequenceItem>();
		}

		[XmlArrayItem( "Item" )]
		public List<TestSetupSequenceItem> Items { get; set; }

		public int Count
		{
			get { lock( sync ) return Items.Count; }
		}

		public TestSetupSequenceItem this[int index]
		{
			get { lock( sync ) return Items[index]; }
		}

		/// <summary>
		/// Index of the item whose setup has the given name, or -1.
		/// </summary>
		public int IndexOf( string name )
		{
			lock( sync )
			{
				return Items.FindIndex( item => item.Setup.Profile.Name == name );
			}
		}

		public void Add( TestSetupSequenceItem item )
		{
			if( item == null ) throw new ArgumentNullException( "item" );

			lock( sync ) Items.Add( item );
		}

		/// <summary>
		/// Puts the item in place of the one at the index.
		/// </summary>
		public void SwapAt( int index, TestSetupSequenceItem item )
		{
			if( item == null ) throw new ArgumentNullException( "item" );

			lock( sync ) Items[index] = item;
		}

		public TestSetupSequenceItem[] ToArray()
		{
			lock( sync ) return Items.ToArray();
		}

		/// <summary>
		/// A warmer over the setups the sequence holds now.
		/// </summary>
		public Agilent.B1500.Test.Methods.TestSetupSequence.Warmer CreateWarmer( TimeSpan delay )
		{
			TestSetupSequenceItem[] items = ToArray();
			TestSetup[] setups = new TestSetup[ items.Length ];
			for( int i = 0; i < items.Length; i++ )
			{
				setups[i] = items[i].Setup;
			}

			return new Agilent.B1500.Test.Methods.TestSetupSequence.Warmer( setups, delay );
		}

		[XmlType( Namespace = "Agilent.B1500.Test.Methods.ServiceInterface.TestSetupSequence" )]
		public class Binding : ModuleBinding
		{
			public Binding()
			{
			}

			public Binding( TestSetupSequence sequence ) : base( sequence )
			{
			}

			[XmlIgnore]
			public TestSetupSequence Bound
			{
				get { return (TestSetupSequence)FunctionModule; }
			}
		}
	}
}

namespace Agilent.B1500.Test.Methods.TestSetupSequence
{
	/// <summary>
	/// Warms the setups of a sequence one after another after a delay; Stop cuts the delay short
	/// and keeps the setups not yet warmed cold.
	/// </summary>
	public class Warmer
	{
		readonly object sync = new object();
		readonly TestSetup[] setups;
		readonly TimeSpan delay;
		bool stopped;

		internal Warmer( TestSetup[] setups, TimeSpan delay )
		{
			this.setups = setups;
			this.delay = delay;
		}

		/// <summary>
		/// Waits the delay, then warms each setup in order unless stopped; returns when done or
		/// stopped.
		/// </summary>
		public void Warm()
		{
			Stopwatch watch = Stopwatch.StartNew();
			lock( sync )
			{
				for( ; ; )
				{
					if( stopped ) return;
					TimeSpan left = delay - watch.Elapsed;
					if( left <= TimeSpan.Zero ) break;
					Monitor.Wait( sync, left );
				}
			}

			foreach( TestSetup setup in setups )
			{
				lock( sync )
				{
					if( stopped ) return;
				}
				setup.Warm();
			}
		}

		public void Stop()
		{
			lock( sync )
			{
				stopped = true;
				Monitor.PulseAll( sync );
			}
		}
	}
}
