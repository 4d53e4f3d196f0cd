// Stand-in for the larger program's primitive tests (Agilent.B1500.Test.Methods.PrimitiveTest):
// the primitive setup and the catalog that imports it from a transport package.
using System;
using System.Xml.Serialization;
using Agilent.B1500.Test.Methods;

namespace Agilent.B1500.Test.Methods.PrimitiveTest
{
	[XmlType( Namespace = "Agilent.B1500.Test.Methods" )]
	public class PrimitiveTestSetup : TestSetup
	{
		public PrimitiveTestSetup()
		{
		}

		public PrimitiveTestSetup( string setupName, string testName ) : base( setupName, testName )
		{
		}

		/// <summary>
		/// True once Preset has run: the setup is made ready to be handed to the program runner.
		/// </summary>
		public bool IsPreset { get; set; }

		internal override string Kind
		{
			get { return "Primitive"; }
		}

		public void Preset()
		{
			IsPreset = true;
		}
	}

	/// <summary>
	/// Imports primitive setups; gives null for a package of another kind.
	/// </summary>
	public class PrimitiveTestCatalog
	{
		public PrimitiveTestCatalog()
		{
		}

		public virtual TestSetup ImportSetup( Transport.TestSetup package )
		{
			return TestSetup.Import<PrimitiveTestSetup>( package, "Primitive" );
		}
	}

	/// <summary>
	/// The catalog in use until a real one is set: it imports nothing.
	/// </summary>
	public class NullPrimitiveTestCatalog : PrimitiveTestCatalog
	{
		public NullPrimitiveTestCatalog()
		{
		}

		public override TestSetup ImportSetup( Transport.TestSetup package )
		{
			return null;
		}
	}
}
