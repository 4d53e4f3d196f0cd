// Stand-in for the larger program's tracer tests (Agilent.B1500.Test.Methods.TracerTest): the
// tracer setup, the catalog that imports it from a transport package, and the tracer options.
using System;
using System.Xml.Serialization;
using Agilent.B1500.Test.Methods;

namespace Agilent.B1500.Test.Methods.TracerTest
{
	[XmlType( Namespace = "Agilent.B1500.Test.Methods" )]
	public class TracerTestSetup : TestSetup
	{
		public TracerTestSetup()
		{
		}

		public TracerTestSetup( string setupName, string testName ) : base( setupName, testName )
		{
		}

		internal override string Kind
		{
			get { return "Tracer"; }
		}
	}

	/// <summary>
	/// Options of the tracer tests, handed to the tracer setup transformer.
	/// </summary>
	public class TracerTestOptions
	{
	}

	/// <summary>
	/// Imports tracer setups; gives null for a package of another kind.
	/// </summary>
	public class TracerTestCatalog
	{
		public TracerTestCatalog()
		{
		}

		public virtual TestSetup ImportSetup( Transport.TestSetup package )
		{
			return TestSetup.Import<TracerTestSetup>( package, "Tracer" );
		}
	}

	/// <summary>
	/// The catalog in use until a real one is set: it imports nothing.
	/// </summary>
	public class NullTracerTestCatalog : TracerTestCatalog
	{
		public NullTracerTestCatalog()
		{
		}

		public override TestSetup ImportSetup( Transport.TestSetup package )
		{
			return null;
		}
	}
}
