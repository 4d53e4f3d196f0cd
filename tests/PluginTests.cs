/*
 * Tests OnhandSetupPluginProviderGroup and TestSetupImporter. For a list in the managed set, the
 * group gives one provider per setup. Each provider creates a PluginSocket whose plugin carries a
 * separate setup marked as a preset, and a tracer setup arrives as a primitive setup with the same
 * name and settings. The importer asks the tracer catalog first, then the primitive catalog, then
 * the application catalog. Greedy catalogs, which accept every package, show this order, and a
 * package that no catalog accepts fails with the package title in the message.
 */
using System;
using System.Linq;
using Agilent.B1500.Scripting.Program;
using Agilent.B1500.Scripting.Program.ServiceInterface;
using Agilent.B1500.Test.Bench;
using Agilent.B1500.Test.Methods;
using Agilent.B1500.Test.Methods.ApplicationTest;
using Agilent.B1500.Test.Methods.PrimitiveTest;
using Agilent.B1500.Test.Methods.TracerTest;
using Agilent.B1500.Test.Products.ServiceInterface;
using Agilent.B1500.Transport;
using Agilent.B1500.Transport.ServiceInterface;
using Xunit;
using TestSetup = Agilent.B1500.Test.Methods.TestSetup;

namespace Agilent.B1500.Test.Products.Tests
{
	public class PluginTests : LibraryTest
	{
		/// <summary>
		/// Takes every package, as a setup of its own kind.
		/// </summary>
		class GreedyPrimitiveCatalog : PrimitiveTestCatalog
		{
			/// <summary>
			/// Builds a primitive setup from the title and test name whatever the package's kind,
			/// so any package reaching this catalog is taken.
			/// </summary>
			public override TestSetup ImportSetup( Transport.TestSetup package )
			{
				return new PrimitiveTestSetup( package.Title, package.TestName );
			}
		}

		class GreedyTracerCatalog : TracerTestCatalog
		{
			public override TestSetup ImportSetup( Transport.TestSetup package )
			{
				return new TracerTestSetup( package.Title, package.TestName );
			}
		}

		static IOnhandSetupPluginProviderGroup Group()
		{
			// Builds a group over the manager's current set under the name "On-hand".
			return new OnhandSetupPluginProviderGroup( "On-hand", OnhandSetupManager.Onhands, new BenchOptions() );
		}

		static Transport.TestSetup Package( TestSetup setup )
		{
			Transport.TestSetup package;
			setup.Export( out package );
			return package;
		}

		[Fact]
		public void ProvidersGiveOnePluginSocketPerSetup()
		{
			TracerTestSetup tracer = new TracerTestSetup( "Curve", "Tracer" );
			tracer.Settings.Add( new Parameter( "Vce", 0, "5" ) );
			OnhandSetupList list = OnhandTests.List( "A", Setup( "Id-Vg" ), new ApplicationTestSetup( "Vth", "Vth gm" ), tracer );

			IProgramComponentProvider[] providers = Group().Enumerate( list );
			Assert.Equal( new[] { "Id-Vg", "Vth", "Curve" }, providers.Select( provider => provider.Name ) );
			// Primitive and tracer providers use the test name as the icon; the application
			// provider uses its second constructor argument.
			Assert.Equal( new[] { "I/V Sweep", "Vth gm", "Tracer" }, providers.Select( provider => provider.Icon.ImageName ) );

			PluginSocket[] sockets = providers.Select( provider => (PluginSocket)provider.CreateProgramComponent() ).ToArray();
			// The tracer setup's socket is keyed as a primitive test.
			Assert.Equal( new[] { "Primitive Test|I/V Sweep", "Application Test|Vth gm", "Primitive Test|Tracer" }, sockets.Select( socket => socket.ProviderKeyword ) );
			TestSetup[] setups = sockets.Select( socket => ((TestSetupPlugin)socket.Plugin).Setup ).ToArray();
			Assert.True( ((PrimitiveTestSetup)setups[0]).IsPreset );
			Assert.IsType<ApplicationTestSetup>( setups[1] );
			PrimitiveTestSetup transformed = (PrimitiveTestSetup)setups[2];
			Assert.True( transformed.IsPreset );
			Assert.Equal( "Curve", transformed.Profile.Name );
			// The primitive setup keeps the tracer's profile name and its Vce setting.
			Assert.Equal( "5", transformed.Settings["Vce"].Value );

			// The saved setups stay as they were.
			PrimitiveTestSetup saved = (PrimitiveTestSetup)list.Sequence[0].Setup;
			Assert.NotSame( saved, setups[0] );
			Assert.False( saved.IsPreset );
		}

		[Fact]
		public void ListsOutsideTheSetGiveNoProvidersAndOtherSetupsNoSocket()
		{
			// List A is saved in the set. outside has the same name and item but was never added,
			// so the group gives it no providers.
			OnhandSetupList list = OnhandTests.List( "A", new NullTestSetup() );
			OnhandSetupList outside = new OnhandSetupList( "A", "" );
			outside.Sequence.Add( list.Sequence[0] );

			Assert.Empty( Group().Enumerate( outside ) );
			// A NullTestSetup still gets a provider, but creating its component throws
			// NotSupportedException.
			Assert.Throws<NotSupportedException>( () => Assert.Single( Group().Enumerate( list ) ).CreateProgramComponent() );
		}

		[Fact]
		public void ImporterTriesTracerThenPrimitiveThenApplication()
		{
			Transport.TestSetup primitive = Package( Setup( "Id-Vg" ) );
			Transport.TestSetup application = Package( new ApplicationTestSetup( "Vth", "Vth gm" ) );
			Transport.TestSetup tracer = Package( new TracerTestSetup( "Curve", "Tracer" ) );
			Assert.IsType<PrimitiveTestSetup>( TestSetupImporter.Import( primitive ) );
			Assert.IsType<ApplicationTestSetup>( TestSetupImporter.Import( application ) );
			Assert.Equal( "Curve", Assert.IsType<TracerTestSetup>( TestSetupImporter.Import( tracer ) ).Profile.Name );

			TestSetupImporter.SetPrimitiveTestCatalog( new GreedyPrimitiveCatalog() );
			// The tracer package still comes back as a tracer setup because the tracer catalog is
			// asked before the greedy primitive one. The application package is taken by the
			// primitive catalog before the application catalog is asked.
			Assert.IsType<TracerTestSetup>( TestSetupImporter.Import( tracer ) );
			Assert.IsType<PrimitiveTestSetup>( TestSetupImporter.Import( application ) );

			TestSetupImporter.SetTracerTestCatalog( new GreedyTracerCatalog() );
			Assert.IsType<TracerTestSetup>( TestSetupImporter.Import( primitive ) );
		}

		[Theory]
		[InlineData( "Primitive" )]
		[InlineData( "Tracer" )]
		[InlineData( "Oscilloscope" )]
		public void PackageThatNoCatalogTakesFails( string kind )
		{
			// A null catalog takes that kind out of the import chain. With "Oscilloscope", the
			// package's kind is left to the catalogs as they were set up.
			if( kind == "Primitive" ) TestSetupImporter.SetPrimitiveTestCatalog( null );
			if( kind == "Tracer" ) TestSetupImporter.SetTracerTestCatalog( null );
			Transport.TestSetup package = new Transport.TestSetup();
			package.Kind = kind;
			package.TestName = "I/V Sweep";
			package.Title = "Sweep 7";

			PackageImportFailureException e = Assert.Throws<PackageImportFailureException>( () => TestSetupImporter.Import( package ) );
			// The message names the package's title, so the failing setup can be identified.
			Assert.Contains( "Sweep 7", e.Message );
		}
	}
}
