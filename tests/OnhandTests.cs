/*
 * Tests the on-hand setup lists in OnhandSetupManager.Onhands: name order and uniqueness, the
 * effective list, saving through Terminate and Sync, moving lists and setups in packages, renaming
 * and copying setups, and background warm-up. List builds and saves a list. Reset, or UseLibrary
 * on a copied or new folder, drops what the manager holds, so any assertion made after it checks
 * what reached the disk. A fresh library holds one list whose name is empty, and that list sorts
 * before the named ones.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Agilent.B1500.Nls;
using Agilent.B1500.Test.Methods;
using Agilent.B1500.Test.Methods.ApplicationTest;
using Agilent.B1500.Test.Methods.ApplicationTest.ServiceInterface;
using Agilent.B1500.Test.Methods.ServiceInterface;
using Agilent.B1500.Test.Products.ServiceInterface;
using Agilent.B1500.Transport;
using Agilent.B1500.Transport.ServiceInterface;
using Xunit;
using TestSetup = Agilent.B1500.Test.Methods.TestSetup;

namespace Agilent.B1500.Test.Products.Tests
{
	public class OnhandTests : LibraryTest
	{
		/// <summary>
		/// Shortcut to the manager's list set. The manager is static, so every test here shares
		/// this set between Resets.
		/// </summary>
		static OnhandSetupListSet Onhands
		{
			get { return OnhandSetupManager.Onhands; }
		}

		/// <summary>
		/// Adds a list holding the setups (soft keys K1, K2, ...) and saves it.
		/// </summary>
		internal static OnhandSetupList List( string name, params TestSetup[] setups )
		{
			OnhandSetupList list = Onhands.Add( name );
			for( int i = 0; i < setups.Length; i++ )
			{
				// Item i gets the key "K" + (i + 1) and i + 1 as its last argument. For example,
				// the first item gets K1 with 1, and FavoriteSetupIsAddedOrReplacedInPlace reads
				// that 1 back as TestRepeatCount.
				list.Sequence.Add( new TestSetupSequenceItem( setups[i], i % 2 == 0, "K" + (i + 1), i + 1 ) );
			}
			// Without Save, the list would be missing after a Reset or from a copied library.
			list.Save();
			return list;
		}

		static string[] Names( OnhandSetupList list )
		{
			return list.Sequence.ToArray().Select( item => item.Profile.Name ).ToArray();
		}

		static string[] ListNames()
		{
			return Onhands.Enumerate().Select( list => list.Name ).ToArray();
		}

		/// <summary>
		/// Wraps one setup's transport image in an on-hand package under the given soft key with 3
		/// as its last argument. The favorite test reads the 3 back as the repeat count of the
		/// replaced setup.
		/// </summary>
		static PackageTransporter SetupPackage( TestSetup setup, string key )
		{
			Transport.TestSetup image;
			setup.Export( out image );
			OnHandSetupPackage package = new OnHandSetupPackage();
			package.OnHandTestSetup = new OnHandSetup( image, key, true, 3 );
			return package.CreateTransporter();
		}

		[Fact]
		public void ListsStaySortedAndKeepTheEffectiveList()
		{
			OnhandSetupList b = Onhands.Add( "B" );
			Onhands.EffectiveList = b;
			Onhands.Add( "A" );

			// "A" is added after "B" but sorts before it. Assert.Same shows that the effective
			// list stays the same object after the insertion moves its index.
			Assert.Equal( new[] { "", "A", "B" }, ListNames() );
			Assert.Same( b, Onhands.EffectiveList );
			OnhandSetupManager.Reset();
			Assert.Equal( "B", Onhands.EffectiveList.Name );
		}

		[Fact]
		public void ListNamesAreUniqueAndRemovedListsGo()
		{
			OnhandSetupList a = Onhands.Add( "A" );
			OnhandSetupList b = Onhands.Add( "B" );
			Onhands.EffectiveList = b;

			// " A " counts as a duplicate of "A", so names are compared without their outer
			// spaces. The failed Add does not change the effective list.
			Assert.Throws<DuplicateOnhandSetupListNameException>( () => Onhands.Add( " A " ) );
			Assert.Same( b, Onhands.EffectiveList );
			Assert.Throws<DuplicateOnhandSetupListNameException>( () => Onhands.SetName( a, "B" ) );
			// A list that was never added to the set cannot be renamed through it.
			Assert.Throws<ArgumentException>( () => Onhands.SetName( new OnhandSetupList( "X", "" ), "Y" ) );

			Onhands.EffectiveList = a;
			Onhands.SetName( a, "C" );
			Assert.Equal( new[] { "", "B", "C" }, ListNames() );
			Onhands.Add( "D" );
			// Neither the rename nor the removal is followed by Save, yet after Reset only "", C
			// and D remain. The effective list, set to a before the rename, comes back as C.
			Onhands.Remove( b );

			OnhandSetupManager.Reset();
			Assert.Equal( new[] { "", "C", "D" }, ListNames() );
			Assert.Equal( "C", Onhands.EffectiveList.Name );
		}

		[Fact]
		public void EffectiveListIsAlwaysOneOfTheSet()
		{
			Assert.Equal( "", Onhands.EffectiveList.Name );
			OnhandSetupManager.Reset();
			Assert.Equal( new[] { "" }, ListNames() );

			Assert.Throws<ArgumentException>( () => Onhands.EffectiveList = new OnhandSetupList( "X", "" ) );
			Onhands.Add( "A" );
			Onhands.Add( "B" );
			// With three lists, index 5 ends up at the last index, 2, which is "B".
			Onhands.EffectiveListIndex = 5;
			Assert.Equal( "B", Onhands.EffectiveList.Name );
			Assert.Equal( 2, Onhands.EffectiveListIndex );
		}

		[Theory]
		[InlineData( false )]
		[InlineData( true )]
		public void TerminatedListsComeBack( bool newProcess )
		{
			List( "A", Setup( "Id-Vg" ), new ApplicationTestSetup( "Vth", "Vth gm" ) );
			Onhands.EffectiveList = List( "B" );
			OnhandSetupManager.Terminate();

			// true copies the saved files to a fresh folder, as a new process would find them;
			// false reloads from the same folder.
			if( newProcess )
			{
				UseLibrary( CopyLibrary() );
			}
			else
			{
				OnhandSetupManager.Reset();
			}

			Assert.Equal( new[] { "", "A", "B" }, ListNames() );
			Assert.Equal( 2, Onhands.EffectiveListIndex );
			// Index 1 is "A" in name order. The checks show that the setup kind, a setting's value
			// and a soft key all survive the reload.
			TestSetupSequenceItem[] items = Onhands.Enumerate()[1].Sequence.ToArray();
			Assert.Equal( new[] { "Id-Vg", "Vth" }, items.Select( item => item.Profile.Name ) );
			Assert.IsType<ApplicationTestSetup>( items[1].Setup );
			Assert.Equal( "0", items[0].Setup.Settings["VStart"].Value );
			Assert.Equal( "K2", items[1].Key );
		}

		[Fact]
		public void SyncSavesWhatIsHeldOrLoads()
		{
			Onhands.Add( "A" );
			Onhands.EffectiveListIndex = 1;
			// This first Sync happens while the set is held and saves it. After Reset, the second
			// Sync loads it back.
			OnhandSetupManager.Sync();
			OnhandSetupManager.Reset();
			OnhandSetupManager.Sync();

			// Held since Sync loaded it: the set's file is no longer needed.
			Directory.Delete( Path.Combine( Folder, "library", typeof( OnhandSetupListSet ).FullName ), true );
			Assert.Equal( new[] { "", "A" }, ListNames() );
			Assert.Equal( 1, Onhands.EffectiveListIndex );
		}

		[Fact]
		public void ListsTravelInPackages()
		{
			OnhandSetupList a = List( "A", Setup( "Id-Vg" ), Setup( "Vth" ) );
			OnhandSetupList b = List( "B", Setup( "gm" ) );
			// The set still holds the list with the empty name, so exporting the whole set throws
			// until that list is renamed "Z".
			Assert.Throws<UnnamedOnhandSetupListExportException>( () => Onhands.Export() );
			Onhands.SetName( Onhands.Enumerate()[0], "Z" );
			PackageTransporter all = Onhands.Export();
			// The lists are passed as b then a, so a is the package's last list.
			PackageTransporter some = Onhands.Export( new IOnhandSetupList[] { b, a } );
			Onhands.EffectiveList = a;
			PackageTransporter effective = Onhands.ExportEffectiveList();

			UseLibrary( Path.Combine( Folder, "other" ) );
			// Imported into an empty library, the effective list's package leaves one list, named
			// "0". That list becomes effective and holds A's two setups.
			Assert.Empty( Onhands.Import( effective, "A", "0" ) );
			Assert.Equal( new[] { "0" }, ListNames() );
			Assert.Equal( new[] { "Id-Vg", "Vth" }, Names( Onhands.EffectiveList ) );
			// The package's last list becomes effective, not the last by name.
			Assert.Empty( Onhands.Import( some ) );
			Assert.Equal( new[] { "0", "A", "B" }, ListNames() );
			Assert.Equal( "A", Onhands.EffectiveList.Name );
			Assert.Equal( new[] { "gm" }, Names( Onhands.Enumerate()[2] ) );
			// The package holds A, B and Z, and A and B already exist here, so the import is
			// refused.
			Assert.Throws<DuplicateOnhandSetupListNameException>( () => Onhands.Import( all ) );

			IOnhandSetupList[] imported;
			UseLibrary( Path.Combine( Folder, "third" ) );
			OnhandSetupList kept = Onhands.Add( "Kept" );
			Onhands.EffectiveList = kept;
			// Unlike Import(some) above, importing the whole set leaves the effective list on
			// Kept. The lists A, B and Z are reported through imported.
			Onhands.Import( all, out imported );
			Assert.Equal( new[] { "A", "B", "Z" }, imported.Select( list => list.Name ) );
			Assert.Equal( new[] { "", "A", "B", "Kept", "Z" }, ListNames() );
			Assert.Same( kept, Onhands.EffectiveList );
		}

		[Fact]
		public void FavoriteSetupIsAddedOrReplacedInPlace()
		{
			Onhands.EffectiveList = List( "A", Setup( "Id-Vg" ), Setup( "Vth" ) );
			PackageTransporter favorite = Onhands.ExportFavoriteSetup( Onhands.EffectiveList.Sequence[0].Profile );
			// List A already holds a setup named Id-Vg, the favorite's name, so Exists throws.
			Assert.Throws<DuplicateOnhandSetupNameException>( () => Onhands.Exists( favorite ) );

			Onhands.EffectiveList = List( "B", Setup( "Vth" ) );
			Onhands.Exists( favorite );
			// The favorite Id-Vg is added to B. The package for Vth then replaces B's own Vth in
			// its place, taking key K8 and repeat count 3 from the package.
			Assert.Empty( Onhands.ImportSetup( favorite ) );
			Assert.Empty( Onhands.ImportSetup( SetupPackage( Setup( "Vth" ), "K8" ) ) );

			OnhandSetupManager.Reset();
			TestSetupSequenceItem[] items = Onhands.EffectiveList.Sequence.ToArray();
			Assert.Equal( new[] { "Vth", "Id-Vg" }, items.Select( item => item.Profile.Name ) );
			Assert.Equal( new[] { "K8", "K1" }, items.Select( item => item.Key ) );
			Assert.Equal( new[] { 3, 1 }, items.Select( item => item.TestRepeatCount ) );
		}

		[Fact]
		public void SetupsThatFailToImportComeBackAsErrors()
		{
			// The middle setup has an empty second argument. Its import fails with a single error
			// while the other two setups still arrive.
			Onhands.EffectiveList = List( "A", Setup( "Id-Vg" ), new ApplicationTestSetup( "Vth", "" ), Setup( "gm" ) );
			PackageTransporter package = Onhands.ExportEffectiveList();
			UseLibrary( Path.Combine( Folder, "other" ) );

			NlsException[] errors = Onhands.Import( package );
			Assert.IsType<MissingApplicationTestDefinitionException>( Assert.Single( errors ) );
			Assert.Equal( new[] { "Id-Vg", "gm" }, Names( Onhands.EffectiveList ) );

			// With no primitive catalog, importing a primitive package reports one
			// PackageImportFailureException and leaves the list unchanged.
			TestSetupImporter.SetPrimitiveTestCatalog( null );
			errors = Onhands.ImportSetup( SetupPackage( Setup( "Id-Vg" ), "K1" ) );
			Assert.IsType<PackageImportFailureException>( Assert.Single( errors ) );
			Assert.Equal( new[] { "Id-Vg", "gm" }, Names( Onhands.EffectiveList ) );
		}

		[Fact]
		public void SetupsAreRenamedAndCopiedUnderUniqueNames()
		{
			OnhandSetupList list = List( "A", Setup( "Id-Vg" ), Setup( "Vth" ) );
			TestSetupProfile first = list.Sequence[0].Profile;

			Assert.Throws<DuplicateOnhandSetupNameException>( () => list.RenameSetup( first, "Vth" ) );
			Assert.Throws<DuplicateOnhandSetupNameException>( () => list.CopySetup( first, "Vth" ) );
			Assert.Throws<DuplicateOnhandSetupNameException>( () => list.AssertUniqueness( first ) );
			Assert.Equal( new[] { "Id-Vg", "Vth" }, Names( list ) );

			list.RenameSetup( first, "Id" );
			list.CopySetup( first, "Id-2" );
			// Copies made without a name take the stem plus "(1)", then "(2)". "Id-3" is not in
			// the list, so the next line does not throw.
			list.CopySetup( first );
			list.CopySetup( first );
			list.AssertUniqueness( Setup( "Id-3" ) );

			OnhandSetupManager.Reset();
			// The renamed setup keeps its position, and each copy is appended in the order it was
			// made.
			Assert.Equal( new[] { "Id", "Vth", "Id-2", "Id(1)", "Id(2)" }, Names( Onhands.Enumerate()[1] ) );
		}

		[Fact]
		public void CopiesOfLongNamesAreShortened()
		{
			string name = new string( 'x', TestSetupProfile.MaxNameLength - 1 );
			OnhandSetupList list = List( "A", Setup( name ) );

			list.CopySetup( list.Sequence[0].Profile );
			list.CopySetup( list.Sequence[0].Profile );

			// Appending "(1)" to a name one short of the maximum would exceed the limit by two.
			// The stem is cut to MaxNameLength - 3 characters, so stem plus "(1)" is exactly
			// MaxNameLength long.
			string stem = name.Substring( 0, TestSetupProfile.MaxNameLength - 3 );
			Assert.Equal( new[] { name, stem + "(1)", stem + "(2)" }, Names( list ) );
		}

		[Fact]
		public void WarmUpWarmsTheEffectiveListAfterTheDelay()
		{
			Onhands.EffectiveList = List( "A", Setup( "Id-Vg" ), Setup( "Vth" ) );
			TestSetupSequenceItem[] items = Onhands.EffectiveList.Sequence.ToArray();
			Stopwatch watch = Stopwatch.StartNew();

			Onhands.StartWarmingUpEffectiveList( TimeSpan.FromMilliseconds( 300 ) );
			// Polls for up to 10 seconds so that a slow machine does not fail the test before
			// warm-up ends.
			while( !items.All( item => item.Setup.IsWarm ) && watch.Elapsed < TimeSpan.FromSeconds( 10 ) )
			{
				Thread.Sleep( 20 );
			}

			Assert.True( items.All( item => item.Setup.IsWarm ) );
			// Warm-up must not finish before the 300 ms delay has passed.
			Assert.True( watch.Elapsed >= TimeSpan.FromMilliseconds( 300 ) );
		}

		[Fact]
		public void StoppedWarmUpLeavesTheSetupsCold()
		{
			Onhands.EffectiveList = List( "A", Setup( "Id-Vg" ) );

			Onhands.StartWarmingUpEffectiveList( TimeSpan.FromSeconds( 1.5 ) );
			// The background thread takes the request up first.
			Thread.Sleep( 500 );
			// The stop comes about 1 s before the delay ends, and the 1.5 s sleep that follows
			// runs past the original deadline.
			Onhands.StopWarmingUpEffectiveList();
			Thread.Sleep( 1500 );

			Assert.False( Onhands.EffectiveList.Sequence[0].Setup.IsWarm );
		}

		[Fact]
		public void DisposedSetsEndTheirWarmUpThreads()
		{
			// Each of the 100 sets starts a warm-up with a 10 s delay and is disposed at once. If
			// the threads outlived their sets, the thread count would stay about 100 higher, so
			// the check allows fewer than 50.
			int before = Process.GetCurrentProcess().Threads.Count;
			for( int i = 0; i < 100; i++ )
			{
				OnhandSetupListSet set = new OnhandSetupListSet();
				set.StartWarmingUpEffectiveList( TimeSpan.FromSeconds( 10 ) );
				set.Dispose();
			}
			Stopwatch watch = Stopwatch.StartNew();
			while( Process.GetCurrentProcess().Threads.Count - before >= 50 && watch.Elapsed < TimeSpan.FromSeconds( 10 ) )
			{
				Thread.Sleep( 20 );
			}

			Assert.InRange( Process.GetCurrentProcess().Threads.Count - before, int.MinValue, 49 );
		}
	}
}
