// Stand-in for the larger program's application tests (Agilent.B1500.Test.Methods.ApplicationTest):
// the application setup, its catalog and the exception for a setup whose test definition is
// missing.
using System;
using System.Xml.Serialization;
using Agilent.B1500.Nls;
using Agilent.B1500.Test.Methods;
using Agilent.B1500.Test.Methods.ApplicationTest.ServiceInterface;

namespace Agilent.B1500.Test.Methods.ApplicationTest.ServiceInterface
{
	public class MissingApplicationTestDefinitionException : NlsException
	{
		public MissingApplicationTestDefinitionException( string setupName )
			: base( "The application test definition of the setup '" + setupName + "' is missing." )
		{
		}
	}
}

namespace Agilent.B1500.Test.Methods.ApplicationTest
{
	[XmlType( Namespace = "Agilent.B1500.Test.Methods" )]
	public class ApplicationTestSetup : TestSetup
	{
		public ApplicationTestSetup()
		{
		}

		public ApplicationTestSetup( string setupName, string testName ) : base( setupName, testName )
		{
		}

		internal override string Kind
		{
			get { return "Application"; }
		}
	}

	/// <summary>
	/// Imports application setups; gives null for a package of another kind.
	/// </summary>
	public class ApplicationTestCatalog
	{
		internal ApplicationTestCatalog()
		{
		}

		/// <exception cref="MissingApplicationTestDefinitionException">An application package names no test definition.</exception>
		public TestSetup ImportSetup( Transport.TestSetup package )
		{
			if( package == null ) throw new ArgumentNullException( "package" );
			if( package.Kind == "Application" && string.IsNullOrEmpty( package.TestName ) )
			{
				throw new MissingApplicationTestDefinitionException( package.Title );
			}

			return TestSetup.Import<ApplicationTestSetup>( package, "Application" );
		}
	}

	public static class ApplicationTestManager
	{
		static readonly ApplicationTestCatalog catalog = new ApplicationTestCatalog();

		public static ApplicationTestCatalog Catalog
		{
			get { return catalog; }
		}
	}
}
