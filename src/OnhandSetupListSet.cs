/*
 * Keeps a sorted collection of on-hand setup lists and persists it as a function module, with one
 * list chosen as the effective list by a stored position. Most operations hold one mutex around
 * the bindings, the position and the warmer. Add, Remove and the imports also run inside a library
 * transaction, and the changing operations call Save. Steps that re-sort the bindings first
 * capture the effective list by reference and reselect it afterward, because a sort can move it to
 * another position. A background thread, woken through an event, builds a warmer for the effective
 * list's sequence and runs it outside the lock.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.DataModels;
using Agilent.B1500.Nls;
using Agilent.B1500.Transport;
using Agilent.B1500.Transport.ServiceInterface;
using Agilent.B1500.Test.Products.ServiceInterface;
using Agilent.B1500.Test.Methods.ServiceInterface;
using Agilent.B1500.Test.Methods.TestSetupSequence;

namespace Agilent.B1500.Test.Products
{
	[XmlRoot( "OnhandSetupListSet", Namespace="Agilent.B1500.Test.Products" )]
	[FunctionModule( typeof( CodeModule ), typeof( DataModule ), typeof( PrivateProfile ), ModificationControl=false )]
	[Guid( "4134C078-BB62-43b4-B740-AE6AD3E6CA2A" )]
	public class OnhandSetupListSet:FunctionModule, IOnhandSetupListSet
	{
		/// <summary>
		/// Guards bindings, effectiveListIndex and warmer. It is set to null on dispose, and the
		/// warm-up thread checks for that to know it must end.
		/// </summary>
		private Mutex mutex;
		/// <summary>
		/// Holds OnhandSetupList.Binding objects kept in BindingComparer order, so a list's
		/// position can change whenever lists are added, renamed or imported.
		/// </summary>
		private ArrayList bindings;
		/// <summary>
		/// Position of the effective list in the sorted bindings. After a removal it can point past
		/// the end until GetEffectiveList clamps it.
		/// </summary>
		private int effectiveListIndex;
		private Warmer warmer;
		/// <summary>
		/// effectiveListChanged and effectiveListCompleted are only handed out through the two
		/// properties below. warmerAsserter wakes the warm-up thread and is also the lock object
		/// shared with Dispose.
		/// </summary>
		private AutoResetEvent effectiveListChanged, effectiveListCompleted, warmerAsserter;
		/// <summary>
		/// Delay given to the next warmer the thread creates; starts at one second and is replaced
		/// by StartWarmingUpEffectiveList.
		/// </summary>
		private TimeSpan warmerDelay;

		public OnhandSetupListSet()
		{
			mutex = new Mutex();
			bindings = new ArrayList();
			effectiveListIndex = 0;
			warmer = null;
			effectiveListChanged = new AutoResetEvent( false );
			effectiveListCompleted = new AutoResetEvent( false );
			warmerAsserter = new AutoResetEvent( false );
			warmerDelay = TimeSpan.FromSeconds( 1.0 );

			// The warm-up thread starts with every instance and ends when the set is disposed; as a
			// background thread it does not keep the process from exiting.
			new Thread( new ThreadStart( warmerProcedure ) ){ Priority=ThreadPriority.BelowNormal, IsBackground=true }.Start();
		}

		public OnhandSetupList.Binding[] Bindings
		{
			get
			{
				mutex.WaitOne();
				try
				{
					// Returns a new array, so callers cannot reorder or resize the shared list
					// through it.
					return (OnhandSetupList.Binding[])bindings.ToArray( typeof(OnhandSetupList.Binding) );
				}
				finally
				{
					mutex.ReleaseMutex();
				}
			}
			set
			{
				// Validated before locking: a null item, or two bindings whose lists compare
				// equal, rejects the whole value and leaves the current bindings as they were.
				ThrowForInconsistency( value );

				mutex.WaitOne();
				try
				{
					bindings.Clear();
					bindings.AddRange( value );
					// effectiveListIndex is not adjusted here, so afterwards it indexes into the
					// new sorted order.
					bindings.Sort( new BindingComparer() );
				}
				finally
				{
					mutex.ReleaseMutex();
				}
			}
		}

		[XmlIgnore()]
		int IDescriptorSet.Count
		{
			get
			{
				mutex.WaitOne();
				try
				{
					return bindings.Count;
				}
				finally
				{
					mutex.ReleaseMutex();
				}
			}
		}

		[XmlIgnore()]
		IDescriptor IDescriptorSet.this[int index]
		{
			get
			{
				mutex.WaitOne();
				try
				{
					if( index<0 || index>=bindings.Count ) throw new ArgumentOutOfRangeException();
					return GetBound( index );
				}
				finally
				{
					mutex.ReleaseMutex();
				}
			}
		}

		[XmlIgnore()]
		public AutoResetEvent EffectiveListChangeAsserter
		{
			get{ return effectiveListChanged; }
		}

		[XmlIgnore()]
		public AutoResetEvent EffectiveListChangeSyncer
		{
			get{ return effectiveListCompleted; }
		}

		[XmlIgnore()]
		IOnhandSetupList IOnhandSetupListSet.EffectiveList
		{
			get
			{
				return EffectiveList;
			}
			set
			{
				// A value that is not an OnhandSetupList becomes null; IndexOf then finds no match
				// and SetEffectiveList throws ArgumentException.
				EffectiveList = value as OnhandSetupList;
			}
		}

		[XmlIgnore()]
		public OnhandSetupList EffectiveList
		{
			get
			{
				bool noBinding = false;

				mutex.WaitOne();
				try
				{
					// Emptiness is read before GetEffectiveList, because on an empty set that call
					// creates and selects an unnamed list. Save then runs only after the mutex is
					// released.
					noBinding = bindings.Count == 0;
					return GetEffectiveList();
				}
				finally
				{
					mutex.ReleaseMutex();
					if( noBinding )
					{
						// At this point, a new OnhandSetupList was created.
						Save();
					}
				}
			}
			set
			{
				mutex.WaitOne();
				try
				{
					SetEffectiveList( value );
				}
				finally
				{
					mutex.ReleaseMutex();
				}
				Save();
			}
		}

		/// <summary>
		/// Neither locked nor validated. A value past the end is clamped to the last list on the
		/// next GetEffectiveList call.
		/// </summary>
		public int EffectiveListIndex
		{
			get{ return effectiveListIndex; }
			set{ effectiveListIndex = value; }
		}

		object ICloneable.Clone()
		{
			// Returns this same instance rather than a copy, so a "clone" shares the bindings, the
			// mutex and the selection.
			return this;
		}

		bool IDescriptorSet.Contains( IDescriptor item )
		{
			mutex.WaitOne();
			try
			{
				// Matches by name only, so a different list that has the same name counts as
				// contained.
				return item==null ? false : Find( item.Name )>=0;
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		}

		public bool Contains( IOnhandSetupList item )
		{
			mutex.WaitOne();
			try
			{
				// Matches the list object through IndexOf, not its name as the IDescriptorSet
				// overload does.
				return IndexOf( item )>=0;
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		}

		int IDescriptorSet.IndexOf( IDescriptor item )
		{
			mutex.WaitOne();
			try
			{
				return item==null ? -1 : Find( item.Name );
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		}

		IDescriptor[] IDescriptorSet.ToArray()
		{
			OnhandSetupList[] cArray = Enumerate();
			IDescriptor[] dArray = new IDescriptor[ cArray.Length ];
			cArray.CopyTo( dArray, 0 );

			return dArray;
		}

		IOnhandSetupList[] IOnhandSetupListSet.Enumerate()
		{
			OnhandSetupList[] cArray = Enumerate();
			IOnhandSetupList[] onhandArray = new IOnhandSetupList[ cArray.Length ];
			cArray.CopyTo( onhandArray, 0 );

			return onhandArray;
		}

		public OnhandSetupList[] Enumerate()
		{
			mutex.WaitOne();
			try
			{
				return EnumerateBounds();
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		}

		public void SetName( IOnhandSetupList ohsl, string name )
		{
			// Null becomes empty and the name is trimmed. An unchanged name returns before
			// locking, without saving.
			name = name==null ? String.Empty : name.Trim();
			if( ohsl.Name==name ) return;

			mutex.WaitOne();
			try
			{
				int index = IndexOf( ohsl );
				// Throws ArgumentException for a list not in this set. A name another list already
				// has throws the duplicate exception; an empty name is accepted if no other list
				// has it.
				if( index < 0 ) throw new ArgumentException();
				if( Find(name) >= 0 ) throw new DuplicateOnhandSetupListNameException( name );

				// Captured before the rename so that SetEffectiveList can find the same object
				// after the sort.
				OnhandSetupList effective = GetEffectiveList();
				GetBound( index ).Name = name;
				// The new name can move the list: sorted again, so the saved index keeps its list.
				bindings.Sort( new BindingComparer() );
				SetEffectiveList( effective );
			}
			finally
			{
				mutex.ReleaseMutex();
			}

			Save();
		}

		IOnhandSetupList IOnhandSetupListSet.Add( string name )
		{
			return Add( name );
		}

		public OnhandSetupList Add( string name )
		{
			mutex.WaitOne();
			ITransaction transaction = LibraryManager.BeginTransaction();
			try
			{
				// On an empty set this read itself creates an unnamed list. Add("") on an empty
				// set therefore throws the duplicate-name exception against that new list.
				OnhandSetupList effective = GetEffectiveList();
				OnhandSetupList ohsl;
				try
				{
					// Null becomes empty and the name is trimmed before AddBinding checks it for
					// duplicates.
					ohsl = AddBinding( name==null ? String.Empty : name.Trim() );
				}
				finally
				{
					// Runs even when adding fails, so a duplicate-name exception still leaves the
					// previous list selected; on success it comes before the index is saved.
					SetEffectiveList( effective );
				}
				Save();
				return ohsl;
			}
			catch( FunctionLibraryException )
			{
				// FunctionLibraryException failures roll back the transaction before being
				// rethrown.
				transaction.Rollback();
				throw;
			}
			finally
			{
				transaction.Commit();
				mutex.ReleaseMutex();
			}
		}

		public void Remove( IOnhandSetupList ohsl )
		{
			mutex.WaitOne();
			ITransaction transaction = LibraryManager.BeginTransaction();
			try
			{
				try
				{
					OnhandSetupList effective = GetEffectiveList();
					try
					{
						// When the effective list itself is removed, nothing is reselected. For
						// example, with three lists and index 2 removed, the index stays 2 and the
						// next read clamps it to 1.
						if( Object.ReferenceEquals( effective, ohsl )) effective = null;
						RemoveBound( ohsl );
					}
					finally
					{
						// Reselected by reference, since removing an earlier list shifts this one
						// down by one; this comes before the index is saved.
						if( effective != null ) SetEffectiveList( effective );
					}
					Save();
				}
				catch( FunctionLibraryException )
				{
					transaction.Rollback();
					throw;
				}
			}
			finally
			{
				transaction.Commit();
				mutex.ReleaseMutex();
			}
		}

		public NlsException[] ImportSetup( PackageTransporter transporter )
		{
			Throw.ForNull( transporter );

			mutex.WaitOne();
			ITransaction transaction = LibraryManager.BeginTransaction();
			try
			{
				// Adds no lists: the package is loaded into the effective list itself, which is
				// created unnamed if the set is empty.
				OnhandSetupList effective = GetEffectiveList();
				NlsException[] errors = ImportOhs( transporter );
				SetEffectiveList( effective );

				return errors;
			}
			catch( FunctionLibraryException )
			{
				transaction.Rollback();
				throw;
			}
			finally
			{
				// Save runs even when the import throws, and it runs before the transaction
				// commits; the other imports keep the same order.
				Save();
				transaction.Commit();
				mutex.ReleaseMutex();
			}
		}

		public NlsException[] Import( PackageTransporter transporter )
		{
			Throw.ForNull( transporter );

			mutex.WaitOne();
			ITransaction transaction = LibraryManager.BeginTransaction();
			try
			{
				IOnhandSetupList[] added;
				NlsException[] errors = ImportOhsls( transporter, out added );

				// The last group in package order becomes effective, whatever its sorted position.
				// With an empty package, the previous selection stays.
				if( added.Length > 0 ) SetEffectiveList( added[added.Length-1] );

				return errors;
			}
			catch( FunctionLibraryException )
			{
				transaction.Rollback();
				throw;
			}
			finally
			{
				Save();
				transaction.Commit();
				mutex.ReleaseMutex();
			}
		}

		public NlsException[] Import( PackageTransporter transporter, string sourceName, string destinationName )
		{
			Throw.ForNullArgs( transporter, sourceName, destinationName );

			mutex.WaitOne();
			ITransaction transaction = LibraryManager.BeginTransaction();
			try
			{
				// Only the group named sourceName is renamed, to destinationName; every other
				// group keeps its own name.
				Dictionary<string, string> renames = new Dictionary<string, string>();
				renames[sourceName] = destinationName;

				IOnhandSetupList[] added;
				NlsException[] errors = ImportOhsls( transporter, renames, out added );

				if( added.Length > 0 ) SetEffectiveList( added[added.Length-1] );

				return errors;
			}
			catch( FunctionLibraryException )
			{
				transaction.Rollback();
				throw;
			}
			finally
			{
				Save();
				transaction.Commit();
				mutex.ReleaseMutex();
			}
		}

		public NlsException[] Import( PackageTransporter transporter, out IOnhandSetupList[] imported )
		{
			Throw.ForNull( transporter );

			mutex.WaitOne();
			ITransaction transaction = LibraryManager.BeginTransaction();
			try
			{
				// Unlike the other overloads, this one keeps the previous selection and returns
				// the new lists through imported instead.
				OnhandSetupList effective = GetEffectiveList();
				try
				{
					return ImportOhsls( transporter, out imported );
				}
				finally
				{
					SetEffectiveList( effective );
				}
			}
			catch( FunctionLibraryException )
			{
				transaction.Rollback();
				throw;
			}
			finally
			{
				Save();
				transaction.Commit();
				mutex.ReleaseMutex();
			}
		}

		public PackageTransporter Export()
		{
			mutex.WaitOne();
			try
			{
				OnHandSetupListPackage package = new OnHandSetupListPackage();

				for( int i=0; i<bindings.Count; i++ )
				{
					OnhandSetupList bound = GetBound( i );
					// One unnamed list aborts the whole export. That includes the unnamed list an
					// empty set gets from GetEffectiveList, which blocks export until it is
					// renamed.
					if( bound.Name.Length == 0 ) throw new UnnamedOnhandSetupListExportException();
					package.AddGroup( bound.Export() );
				}

				return package.CreateTransporter();
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		}

		public PackageTransporter Export( IOnhandSetupList[] exportees )
		{
			Throw.ForNullArgs( exportees );

			mutex.WaitOne();
			try
			{
				OnHandSetupListPackage package = new OnHandSetupListPackage();

				for( int i=0; i<exportees.Length; i++ )
				{
					// Each exportee must be a concrete OnhandSetupList; whether it belongs to this
					// set is not checked.
					OnhandSetupList exportee = exportees[i] as OnhandSetupList;
					if( exportee==null ) throw new ArgumentException();

					if( exportee.Name.Length == 0 ) throw new UnnamedOnhandSetupListExportException();
					package.AddGroup( exportee.Export() );
				}

				return package.CreateTransporter();
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		}

		public PackageTransporter ExportEffectiveList()
		{
			mutex.WaitOne();
			try
			{
				OnHandSetupListPackage package = new OnHandSetupListPackage();

				OnhandSetupList effectiveList = GetEffectiveList();
				// On an empty set, GetEffectiveList creates an unnamed list, and this check then
				// rejects it.
				if( effectiveList.Name.Length == 0 ) throw new UnnamedOnhandSetupListExportException();
				package.AddGroup( effectiveList.Export() );

				return package.CreateTransporter();
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		}

		public PackageTransporter ExportFavoriteSetup( ITestSetupProfile profile )
		{
			mutex.WaitOne();
			try
			{
				OnHandSetupPackage package = new OnHandSetupPackage();

				// The result comes from the effective list's Export for the given profile, as a
				// setup package rather than a list package.
				OnhandSetupList effectiveList = GetEffectiveList();
				package = effectiveList.Export( profile );

				return package.CreateTransporter();
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		}

		public void StartWarmingUpEffectiveList( TimeSpan delay )
		{
			mutex.WaitOne();
			try
			{
				// A running warmer is stopped first. Because the event auto-resets, several calls
				// made before the thread wakes produce one warmer, and that warmer uses the latest
				// delay.
				if( warmer != null ) warmer.Stop();
				warmerDelay = delay;

				warmerAsserter.Set();
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		}

		public void StopWarmingUpEffectiveList()
		{
			mutex.WaitOne();
			try
			{
				if( warmer != null )
				{
					// Stops only the current warmer. The thread stays blocked on warmerAsserter
					// until the next start.
					warmer.Stop();
					warmer = null;
				}
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Reads the effective list as the property does, which may create and save an empty one.
		/// </summary>
		public void Exists( PackageTransporter transporter )
		{
			// Takes no lock of its own; the EffectiveList getter takes and releases the mutex.
			OnHandSetupPackage package = new OnHandSetupPackage( transporter );

			OnhandSetupList effectiveList = EffectiveList;
			effectiveList.Exists( package );
		}

		protected override void Dispose( bool disposing )
		{
			// Only the first call does this work: once mutex is null, later calls go straight to
			// the base.
			if( disposing && mutex!=null )
			{
				// Stopped under the warm-up thread's lock: the stop waits for that thread to let the
				// mutex go, so it never holds or waits on a closed mutex; woken, it finds it gone and
				// ends.
				lock( warmerAsserter )
				{
					StopWarmingUpEffectiveList();
					mutex.Close();
					mutex = null;
				}
				warmerAsserter.Set();
			}

			base.Dispose( disposing );
		}

		protected override void OnSave()
		{
			// Sets this module property on every save, before the base class saves.
			SetProperty( ModuleProperties.ModificationDisabledSuccessfully );
			base.OnSave();
		}

		/// <summary>
		/// Callers must hold the mutex and pass an index from 0 to Count-1; otherwise the ArrayList
		/// indexer throws.
		/// </summary>
		private OnhandSetupList GetBound( int index )
		{
			return ((OnhandSetupList.Binding)bindings[index]).Bound;
		}

		/// <summary>
		/// Linear scan with == against each bound list. Returns the first matching position, or -1.
		/// </summary>
		private int IndexOf( IOnhandSetupList ohsl )
		{
			for( int i=0; i<bindings.Count; i++)
			{
				if( GetBound( i ) == ohsl ) return i;
			}
			return -1;
		}

		/// <summary>
		/// Linear, ordinal and case-sensitive name comparison. Returns the first match, or -1.
		/// </summary>
		private int Find( string name )
		{
			for( int i=0; i<bindings.Count; i++)
			{
				if( GetBound( i ).Name == name ) return i;
			}
			return -1;
		}

		OnhandSetupList[] EnumerateBounds()
		{
			OnhandSetupList[] array = new OnhandSetupList[ bindings.Count ];
			for( int i = 0; i < array.Length; i++ )
			{
				array[ i ] = GetBound( i );
			}

			return array;
		}

		/// <summary>
		/// Changes state while reading. An empty set gets a new unnamed list, selected at 0. An
		/// index past the end is clamped and stored: index 5 with three bindings becomes 2.
		/// </summary>
		private OnhandSetupList GetEffectiveList()
		{
			if( bindings.Count == 0 )
			{
				AddBinding( String.Empty );
				return GetBound( effectiveListIndex = 0 );
			} 
			else if( effectiveListIndex >= bindings.Count )
			{
				return GetBound( effectiveListIndex = bindings.Count - 1 );
			} 
			else
			{
				return GetBound( effectiveListIndex );
			} 
		}

		/// <summary>
		/// Stores the list's current sorted position, so it must follow any re-sort. Throws
		/// ArgumentException when the list is not in the set.
		/// </summary>
		private void SetEffectiveList( IOnhandSetupList ohsl )
		{
			int index = IndexOf( ohsl );
			if( index < 0 ) throw new ArgumentException();

			effectiveListIndex = index;
		}

		private OnhandSetupList AddBinding( string name )
		{
			// Test for empty name is omitted intentionally.
			if( Find( name )>=0 ) throw new DuplicateOnhandSetupListNameException(name);

			OnhandSetupList ohsl = new OnhandSetupList( name, String.Empty );
			bindings.Add( new OnhandSetupList.Binding( ohsl ) );
			// Sorting on every add keeps the order, so callers locate the new list by reference
			// afterward rather than by its position.
			bindings.Sort( new BindingComparer() );

			return ohsl;
		}

		private void RemoveBound( IOnhandSetupList ohsl )
		{
			int index = IndexOf( ohsl );
			// A list not in the set is ignored without error. Otherwise the binding is dropped
			// before the list's own Remove runs.
			if( index < 0 ) return;

			OnhandSetupList bound = GetBound( index );
			bindings.RemoveAt( index );

			bound.Remove();
		}

		private NlsException[] ImportOhs( PackageTransporter transporter )
		{
			OnHandSetupPackage package = new OnHandSetupPackage( transporter );

			ArrayList errors = new ArrayList();

			OnhandSetupList effectiveList = GetEffectiveList();
			errors.AddRange( effectiveList.Import( package ) );

			return (NlsException[])errors.ToArray( typeof(NlsException) );
		}

		private NlsException[] ImportOhsls( PackageTransporter transporter, out IOnhandSetupList[] imported )
		{
			OnHandSetupListPackage package = new OnHandSetupListPackage( transporter );

			ArrayList errors = new ArrayList();

			imported = new IOnhandSetupList[ package.Groups.Count ];
			for( int i=0; i<package.Groups.Count; i++ )
			{
				string name = package.Groups[i].Name;

				// A clash throws partway through the loop, and groups handled before it remain
				// bound in memory.
				if( Find( name ) >= 0 ) throw new DuplicateOnhandSetupListNameException( name );

				OnhandSetupList ohsl = new OnhandSetupList( name, String.Empty );
				ohsl.Password = package.Groups[i].Password;
				ohsl.ReadOnly = package.Groups[i].ReadOnly;

				errors.AddRange( ohsl.Import( package.Groups[i] ) );

				bindings.Add( new OnhandSetupList.Binding( ohsl ) );
				// Sorted after each group, so imported keeps package order while bindings stay in
				// sorted order.
				bindings.Sort( new BindingComparer() );

				imported[i] = ohsl;
			}

			return (NlsException[])errors.ToArray( typeof(NlsException) );
		}

		private NlsException[] ImportOhsls( PackageTransporter transporter, Dictionary<string, string> renames, out IOnhandSetupList[] imported )
		{
			OnHandSetupListPackage package = new OnHandSetupListPackage( transporter );

			ArrayList errors = new ArrayList();

			imported = new IOnhandSetupList[ package.Groups.Count ];
			for( int i=0; i<package.Groups.Count; i++ )
			{
				string source = package.Groups[i].Name;
				// The duplicate check and the new list both use the final name, after any rename.
				string name = renames.ContainsKey( source ) ? renames[source] : source;

				if( Find( name ) >= 0 ) throw new DuplicateOnhandSetupListNameException( name );

				OnhandSetupList ohsl = new OnhandSetupList( name, String.Empty );
				ohsl.Password = package.Groups[i].Password;
				ohsl.ReadOnly = package.Groups[i].ReadOnly;

				errors.AddRange( ohsl.Import( package.Groups[i] ) );

				ohsl.Name = name;
				bindings.Add( new OnhandSetupList.Binding( ohsl ) );
				bindings.Sort( new BindingComparer() );

				imported[i] = ohsl;
			}

			return (NlsException[])errors.ToArray( typeof(NlsException) );
		}

		/// <summary>
		/// Orders bindings by their bound lists' CompareTo. Any failure, including a null or
		/// non-Binding argument, surfaces as ArgumentException.
		/// </summary>
		class BindingComparer:IComparer
		{
			public int Compare( object x, object y )
			{
				OnhandSetupList.Binding bx = x as OnhandSetupList.Binding;
				OnhandSetupList.Binding by = y as OnhandSetupList.Binding;

				try
				{
					return bx.Bound.CompareTo( by.Bound );
				}
				catch
				{
					throw new ArgumentException();
				}
			}
		}

		/// <summary>
		/// Compares every pair, for example (0,1), (0,2) and (1,2) for three bindings. Lists that
		/// compare equal count as duplicates, and a ModuleNotFoundException raised while comparing
		/// is also reported as ArgumentException.
		/// </summary>
		private static void ThrowForInconsistency( OnhandSetupList.Binding[] bindings )
		{
			Throw.ForNullItem( bindings );

			try
			{
				for( int i=0; i<bindings.Length; i++ )
				{
					for( int j=i+1; j<bindings.Length; j++ )
					{
						if( bindings[i].Bound.CompareTo( bindings[j].Bound )==0 ) throw new ArgumentException();
					}
				}
			}
			catch( ModuleNotFoundException )
			{
				throw new ArgumentException();
			}
		}

		void warmerProcedure()
		{
			// Warmer lives until the set is disposed.
			while( true )
			{
				// Blocks until StartWarmingUpEffectiveList or Dispose sets the event.
				warmerAsserter.WaitOne();

				Warmer current;
				// The lock is held only long enough to check for disposal and take the mutex,
				// never across warming.
				lock( warmerAsserter )
				{
					if( mutex == null ) return;
					mutex.WaitOne();
				}
				try
				{
					// Reads the bindings and assigns the warmer under the mutex, so a stop either
					// comes first or stops this warmer; warmed through a local that a stop cannot
					// null.
					current = warmer = GetEffectiveList().Sequence.CreateWarmer( warmerDelay );
				}
				finally
				{
					mutex.ReleaseMutex();
				}
				// Warm runs outside the mutex, so the set stays usable and
				// StopWarmingUpEffectiveList can stop this warmer meanwhile.
				current.Warm();
				// At this point the warmer exits normally.
			}
		}
	}
}
