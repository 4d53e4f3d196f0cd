/*
 * Rebuilds a method-level TestSetup from its transport form by offering the package to the tracer
 * catalog, then the primitive catalog, then the application test catalog, and returning the first
 * non-null result. The first two catalogs are static, shared by all callers and replaceable at run
 * time; passing null puts a Null catalog back in place, and each setter returns the catalog now in
 * use.
 */
using System;
using Agilent.B1500.Test.Methods;
using Agilent.B1500.Test.Methods.ApplicationTest;
using Agilent.B1500.Test.Methods.PrimitiveTest;
using Agilent.B1500.Test.Methods.TracerTest;
using Agilent.B1500.Transport;
using Agilent.B1500.Transport.ServiceInterface;
using TestSetup = Agilent.B1500.Test.Methods.TestSetup;

namespace Agilent.B1500.Test.Products
{
	/// <summary>
	/// Convert TestSetup object from transport data.
	/// </summary>
	public class TestSetupImporter
	{
		public TestSetupImporter()
		{
		}

		static PrimitiveTestCatalog primitiveTestCatalog;
		static TracerTestCatalog    tracerTestCatalog;

		/// <summary>
		/// Starts with Null catalogs so Import can call both before any real catalog is set.
		/// </summary>
		static TestSetupImporter()
		{
			primitiveTestCatalog = new NullPrimitiveTestCatalog();
			tracerTestCatalog    = new NullTracerTestCatalog();
		}

		public static PrimitiveTestCatalog SetPrimitiveTestCatalog( PrimitiveTestCatalog catalog )
		{
			if (catalog == null) {
				primitiveTestCatalog = new NullPrimitiveTestCatalog();
			}
			else {
				primitiveTestCatalog = catalog;
			}

			return primitiveTestCatalog;
		}

		public static TracerTestCatalog SetTracerTestCatalog( TracerTestCatalog catalog )
		{
			if (catalog == null) {
				tracerTestCatalog = new NullTracerTestCatalog();
			}
			else {
				tracerTestCatalog = catalog;
			}

			return tracerTestCatalog;
		}

		/// <summary>
		/// Import TestSetup object from transport data.
		/// </summary>
		/// <param name="package">TestSetup object</param>
		/// <returns>Imported test setup</returns>
		public static TestSetup Import( global::Agilent.B1500.Transport.TestSetup package )
		{
			Throw.ForNull( package );

			TestSetup setup;
			if ((setup = tracerTestCatalog.ImportSetup( package )) != null) {
				return setup;
			}
			if ((setup = primitiveTestCatalog.ImportSetup( package )) != null) {
				return setup;
			}
			if ((setup = ApplicationTestManager.Catalog.ImportSetup( package )) != null) {
				return setup;
			}

			// Reached only when all three catalogs return null; the package title is kept in the
			// exception.
			throw new PackageImportFailureException( package.Title, new NotSupportedException( "Not a test setup." ) );
		}
	}
}
