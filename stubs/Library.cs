// Stand-in for the larger program's module library (Agilent.B1500.Library): function modules
// kept as XML files under the folder that MODULE_LIBRARY names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Serialization;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library.ServiceInterface
{
	public class CodeModule
	{
		protected CodeModule()
		{
		}
	}

	public class DataModule
	{
		protected DataModule()
		{
		}
	}

	/// <summary>
	/// Profile type named in the function module attributes.
	/// </summary>
	public class PrivateProfile
	{
	}

	public interface IFunctionModule
	{
	}

	public interface ITransaction
	{
		void Commit();
		void Rollback();
	}

	public enum ModuleProperties
	{
		ObjectModel,
		ModificationDisabledSuccessfully,
		TypeTruncatedName,
	}

	public class FunctionLibraryException : Agilent.B1500.Nls.NlsException
	{
		public FunctionLibraryException( string message, Exception inner ) : base( message, inner )
		{
		}
	}

	public class ModuleNotFoundException : FunctionLibraryException
	{
		public ModuleNotFoundException( string what ) : base( "No module " + what + " in the module library.", null )
		{
		}
	}
}

namespace Agilent.B1500.Library
{
	[AttributeUsage( AttributeTargets.Class )]
	public class FunctionModuleAttribute : Attribute
	{
		public FunctionModuleAttribute( Type codeModule, Type dataModule, Type profile )
		{
			CodeModule = codeModule;
			DataModule = dataModule;
			Profile = profile;
		}

		public Type CodeModule { get; }

		public Type DataModule { get; }

		public Type Profile { get; }

		/// <summary>
		/// True when the module tells the library of its changes (NotifyModification): Save then
		/// writes only a module never written or changed since.
		/// </summary>
		public bool ModificationControl { get; set; }
	}

	/// <summary>
	/// A module of the library. Its state lives in fields only, so that XmlSerializer writes
	/// nothing of the base class into the module file.
	/// </summary>
	public abstract class FunctionModule : IFunctionModule, IDisposable
	{
		internal Guid moduleId;

		/// <summary>Count of NotifyModification calls.</summary>
		internal int changes;

		/// <summary>The change count at the last write of the module file; -1 when never written.</summary>
		internal int writtenChanges;

		private readonly HashSet<ModuleProperties> properties;

		protected FunctionModule()
		{
			this.moduleId = Guid.NewGuid();
			this.writtenChanges = -1;
			this.properties = new HashSet<ModuleProperties>();
		}

		protected Guid ModuleId
		{
			get { return this.moduleId; }
		}

		/// <summary>
		/// Runs OnSave: the base one saves the child modules, then writes this module.
		/// </summary>
		public void Save()
		{
			if (!ModuleStore.EnterSave( this ))
			{
				return;
			}

			try
			{
				OnSave();
			}
			finally
			{
				ModuleStore.LeaveSave( this );
			}
		}

		/// <summary>
		/// Deletes the files of this module and of its child modules, and forgets their live
		/// instances.
		/// </summary>
		public void Remove()
		{
			ModuleStore.Remove( this, new HashSet<FunctionModule>( ReferenceEqualityComparer.Instance ) );
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// {bytes of the module file, bytes it takes on disk in whole 4 KiB blocks}.
		/// </summary>
		public List<long> GetFileSize()
		{
			return ModuleStore.Sizes( ModuleStore.FileLength( this ) );
		}

		/// <summary>
		/// GetFileSize summed over the child modules, recursively.
		/// </summary>
		public List<long> GetChildrenFileSize()
		{
			var visited = new HashSet<FunctionModule>( ReferenceEqualityComparer.Instance ) { this };
			long bytes = 0;
			long blocks = 0;

			ModuleStore.SumChildren( this, visited, ref bytes, ref blocks );

			return new List<long> { bytes, blocks };
		}

		public DateTime GetLastWriteTime()
		{
			return ModuleStore.LastWriteTime( this );
		}

		/// <summary>
		/// Loads the type's default instance (the first of its kind saved) afresh from its file.
		/// </summary>
		/// <exception cref="ModuleNotFoundException">The type has no default instance, or its file is gone.</exception>
		public static FunctionModule CreateDefaultModuleInstance( Type moduleType )
		{
			return ModuleStore.LoadDefault( moduleType );
		}

		protected void SetProperty( ModuleProperties property )
		{
			lock (this.properties)
			{
				this.properties.Add( property );
			}
		}

		/// <summary>
		/// Marks the module changed, so that Save writes it under ModificationControl.
		/// </summary>
		protected void NotifyModification()
		{
			lock (ModuleStore.Sync)
			{
				++this.changes;
			}
		}

		protected virtual void OnSave()
		{
			foreach (FunctionModule child in ModuleStore.Children( this ))
			{
				child.Save();
			}

			ModuleStore.Write( this );
		}

		protected virtual void OnInitialized()
		{
		}

		protected virtual void Dispose( bool disposing )
		{
		}

		internal void Initialized()
		{
			OnInitialized();
		}
	}

	/// <summary>
	/// Refers to a module by its ModuleId; the id is what its XML carries.
	/// </summary>
	public class ModuleBinding
	{
		protected ModuleBinding()
		{
		}

		/// <summary>
		/// Binds the module and holds it as the live instance of its id, so that the binding
		/// resolves before the module is saved.
		/// </summary>
		protected ModuleBinding( FunctionModule module )
		{
			if (module == null)
			{
				throw new ArgumentNullException( "module" );
			}

			ModuleId = module.moduleId;
			ModuleStore.Register( module );
		}

		public ModuleBinding( Guid moduleId )
		{
			ModuleId = moduleId;
		}

		[XmlAttribute]
		public Guid ModuleId { get; set; }

		/// <summary>
		/// Whether the id names a live or saved module; false for an empty id.
		/// </summary>
		[XmlIgnore]
		public bool IsBindable
		{
			get { return ModuleStore.CanResolve( ModuleId ); }
		}

		/// <summary>
		/// The live instance of the id, else the module loaded from its file; null for an empty id.
		/// </summary>
		/// <exception cref="ModuleNotFoundException">The id is neither live nor saved.</exception>
		[XmlIgnore]
		public FunctionModule FunctionModule
		{
			get { return ModuleStore.Resolve( ModuleId ); }
		}
	}

	public static class LibraryManager
	{
		/// <summary>
		/// Begins a transaction; transactions nest, and Rollback restores every module file that
		/// saves and removals replaced since the outermost one began.
		/// </summary>
		public static ITransaction BeginTransaction()
		{
			ModuleStore.BeginTransaction();
			return new Transaction();
		}

		/// <summary>
		/// Every saved module of the type: its live instance where one is held, else loaded.
		/// </summary>
		public static IFunctionModule[] EnumerateModuleInstances( Type moduleType )
		{
			return ModuleStore.Enumerate( moduleType );
		}

		private sealed class Transaction : ITransaction
		{
			private bool ended;

			public void Commit()
			{
				lock (ModuleStore.Sync)
				{
					if (this.ended)
					{
						return;
					}

					this.ended = true;
					ModuleStore.EndTransaction();
				}
			}

			public void Rollback()
			{
				lock (ModuleStore.Sync)
				{
					if (!this.ended)
					{
						ModuleStore.Rollback();
					}
				}
			}
		}
	}

	/// <summary>
	/// The files, live instances and transaction of the library. Sync guards the library's own
	/// state only; module code (OnSave, OnInitialized, property accessors run by XmlSerializer)
	/// always runs outside it, so that a module's own locks never wait on the library's.
	/// </summary>
	internal static class ModuleStore
	{
		internal static readonly object Sync = new object();

		private const string FolderVariable = "MODULE_LIBRARY";
		private const string DefaultFileName = "default";
		private const long BlockSize = 4096;

		private static readonly Dictionary<string, Dictionary<Guid, FunctionModule>> live = new Dictionary<string, Dictionary<Guid, FunctionModule>>( StringComparer.Ordinal );
		private static readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();
		private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>( StringComparer.Ordinal );

		private static int depth;
		private static readonly Dictionary<string, byte[]> kept = new Dictionary<string, byte[]>( StringComparer.Ordinal );
		private static readonly HashSet<(string Folder, Guid Id)> touched = new HashSet<(string Folder, Guid Id)>();

		[ThreadStatic]
		private static HashSet<FunctionModule> saving;

		[ThreadStatic]
		private static HashSet<(string Folder, Guid Id)> loading;

		#region Folder and files

		/// <summary>
		/// MODULE_LIBRARY, else module-library under the local application data folder; read on
		/// every operation.
		/// </summary>
		internal static string Folder()
		{
			string folder = Environment.GetEnvironmentVariable( FolderVariable );

			if (string.IsNullOrEmpty( folder ))
			{
				folder = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "module-library" );
			}

			return Path.TrimEndingDirectorySeparator( Path.GetFullPath( folder ) );
		}

		private static string TypeFolder( string folder, Type type )
		{
			return Path.Combine( folder, type.FullName );
		}

		private static string ModulePath( string folder, Type type, Guid id )
		{
			return Path.Combine( TypeFolder( folder, type ), id.ToString( "D" ) + ".xml" );
		}

		private static Dictionary<Guid, FunctionModule> Live( string folder )
		{
			Dictionary<Guid, FunctionModule> modules;

			if (!live.TryGetValue( folder, out modules ))
			{
				live.Add( folder, modules = new Dictionary<Guid, FunctionModule>() );
			}

			return modules;
		}

		/// <summary>
		/// Searches the type folders for the id's file; null when none (or its type is unknown).
		/// </summary>
		private static string Find( string folder, Guid id, out Type type )
		{
			type = null;

			if (!Directory.Exists( folder ))
			{
				return null;
			}

			string name = id.ToString( "D" ) + ".xml";

			foreach (string typeFolder in Directory.GetDirectories( folder ))
			{
				string path = Path.Combine( typeFolder, name );

				if (File.Exists( path ))
				{
					type = TypeOf( Path.GetFileName( typeFolder ) );

					if (type != null)
					{
						return path;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Maps a type folder's name back to the FunctionModule type of that full name among the
		/// loaded assemblies.
		/// </summary>
		private static Type TypeOf( string fullName )
		{
			Type type;

			if (types.TryGetValue( fullName, out type ))
			{
				return type;
			}

			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				type = assembly.GetType( fullName, false );

				if ((type != null) && typeof( FunctionModule ).IsAssignableFrom( type ))
				{
					types.Add( fullName, type );
					return type;
				}
			}

			return null;
		}

		private static XmlSerializer Serializer( Type type )
		{
			lock (serializers)
			{
				XmlSerializer serializer;

				if (!serializers.TryGetValue( type, out serializer ))
				{
					serializers.Add( type, serializer = new XmlSerializer( type ) );
				}

				return serializer;
			}
		}

		private static bool IsModificationControlled( Type type )
		{
			var attribute = type.GetCustomAttribute<FunctionModuleAttribute>( true );

			return (attribute != null) && attribute.ModificationControl;
		}

		internal static List<long> Sizes( long length )
		{
			return new List<long> { length, (length + BlockSize - 1) / BlockSize * BlockSize };
		}

		internal static long FileLength( FunctionModule module )
		{
			lock (Sync)
			{
				var file = new FileInfo( ModulePath( Folder(), module.GetType(), module.moduleId ) );

				return file.Exists ? file.Length : 0;
			}
		}

		internal static DateTime LastWriteTime( FunctionModule module )
		{
			lock (Sync)
			{
				return File.GetLastWriteTime( ModulePath( Folder(), module.GetType(), module.moduleId ) );
			}
		}

		#endregion

		#region Live instances and loading

		internal static void Register( FunctionModule module )
		{
			lock (Sync)
			{
				Live( Folder() )[module.moduleId] = module;
			}
		}

		internal static bool CanResolve( Guid id )
		{
			if (id == Guid.Empty)
			{
				return false;
			}

			lock (Sync)
			{
				string folder = Folder();
				Type type;

				return Live( folder ).ContainsKey( id ) || (Find( folder, id, out type ) != null);
			}
		}

		internal static FunctionModule Resolve( Guid id )
		{
			if (id == Guid.Empty)
			{
				return null;
			}

			string folder;
			string path;
			Type type;

			lock (Sync)
			{
				folder = Folder();

				FunctionModule module;

				if (Live( folder ).TryGetValue( id, out module ))
				{
					return module;
				}

				path = Find( folder, id, out type );
			}

			if (path == null)
			{
				throw new ModuleNotFoundException( id.ToString( "D" ) + " (library folder " + folder + ")" );
			}

			return Load( folder, type, id, path, false );
		}

		/// <summary>
		/// Reads a module file. The new instance becomes the live instance of its id, unless
		/// another one became live meanwhile and <paramref name="replace"/> is false; then that
		/// one is returned. OnInitialized runs on a newly registered instance.
		/// </summary>
		private static FunctionModule Load( string folder, Type type, Guid id, string path, bool replace )
		{
			var key = (folder, id);

			loading = loading ?? new HashSet<(string Folder, Guid Id)>();

			if (!loading.Add( key ))
			{
				throw new FunctionLibraryException( "Module " + id.ToString( "D" ) + " refers back to itself while it loads (" + path + ").", null );
			}

			try
			{
				byte[] image;

				lock (Sync)
				{
					try
					{
						image = File.ReadAllBytes( path );
					}
					catch (FileNotFoundException)
					{
						throw new ModuleNotFoundException( id.ToString( "D" ) + " (file " + path + ")" );
					}
					catch (DirectoryNotFoundException)
					{
						throw new ModuleNotFoundException( id.ToString( "D" ) + " (file " + path + ")" );
					}
					catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
					{
						throw new FunctionLibraryException( "Cannot read module file " + path + ": " + e.Message, e );
					}
				}

				FunctionModule module;

				try
				{
					using (var stream = new MemoryStream( image ))
					{
						module = (FunctionModule)Serializer( type ).Deserialize( stream );
					}
				}
				catch (InvalidOperationException e)
				{
					throw new FunctionLibraryException( "Cannot read module file " + path + ": " + Describe( e ), e );
				}

				lock (Sync)
				{
					Dictionary<Guid, FunctionModule> modules = Live( folder );
					FunctionModule held;

					if (!replace && modules.TryGetValue( id, out held ))
					{
						return held;
					}

					module.moduleId = id;
					module.writtenChanges = module.changes;
					modules[id] = module;
				}

				module.Initialized();

				return module;
			}
			finally
			{
				loading.Remove( key );
			}
		}

		private static string Describe( Exception e )
		{
			string text = e.Message;

			for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
			{
				text += " " + inner.Message;
			}

			return text;
		}

		internal static FunctionModule LoadDefault( Type moduleType )
		{
			if (moduleType == null)
			{
				throw new ArgumentNullException( "moduleType" );
			}

			if (!typeof( FunctionModule ).IsAssignableFrom( moduleType ))
			{
				throw new ArgumentException( moduleType.FullName + " is not a function module.", "moduleType" );
			}

			string folder;
			string path;
			Guid id;

			lock (Sync)
			{
				folder = Folder();

				string defaultFile = Path.Combine( TypeFolder( folder, moduleType ), DefaultFileName );

				if (!File.Exists( defaultFile ) || !Guid.TryParse( File.ReadAllText( defaultFile ).Trim(), out id ))
				{
					throw new ModuleNotFoundException( "by default of " + moduleType.FullName + " (library folder " + folder + ")" );
				}

				path = ModulePath( folder, moduleType, id );

				if (!File.Exists( path ))
				{
					throw new ModuleNotFoundException( id.ToString( "D" ) + " by default of " + moduleType.FullName + " (file " + path + ")" );
				}
			}

			return Load( folder, moduleType, id, path, true );
		}

		internal static IFunctionModule[] Enumerate( Type moduleType )
		{
			if (moduleType == null)
			{
				throw new ArgumentNullException( "moduleType" );
			}

			string folder;
			var ids = new List<Guid>();

			lock (Sync)
			{
				folder = Folder();

				string typeFolder = TypeFolder( folder, moduleType );

				if (Directory.Exists( typeFolder ))
				{
					foreach (string file in Directory.GetFiles( typeFolder, "*.xml" ))
					{
						Guid id;

						if (Guid.TryParse( Path.GetFileNameWithoutExtension( file ), out id ))
						{
							ids.Add( id );
						}
					}
				}
			}

			ids.Sort();

			var modules = new List<IFunctionModule>();

			foreach (Guid id in ids)
			{
				FunctionModule module;

				lock (Sync)
				{
					Live( folder ).TryGetValue( id, out module );
				}

				try
				{
					modules.Add( module ?? Load( folder, moduleType, id, ModulePath( folder, moduleType, id ), false ) );
				}
				catch (ModuleNotFoundException)
				{
					// Removed since the folder was listed.
				}
			}

			return modules.ToArray();
		}

		#endregion

		#region Children

		/// <summary>
		/// The modules that the values of the module's public ModuleBinding properties (and
		/// arrays of them) resolve to; bindings that do not resolve are left out.
		/// </summary>
		internal static List<FunctionModule> Children( FunctionModule module )
		{
			var children = new List<FunctionModule>();

			foreach (PropertyInfo property in module.GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance ))
			{
				Type type = property.PropertyType;
				bool single = typeof( ModuleBinding ).IsAssignableFrom( type );
				bool array = type.IsArray && typeof( ModuleBinding ).IsAssignableFrom( type.GetElementType() );

				if ((!single && !array) || (property.GetGetMethod() == null) || (property.GetIndexParameters().Length > 0))
				{
					continue;
				}

				object value;

				try
				{
					value = property.GetValue( module );
				}
				catch (TargetInvocationException e)
				{
					ExceptionDispatchInfo.Capture( e.InnerException ?? e ).Throw();
					throw;
				}

				IEnumerable bindings = single ? new object[] { value } : (IEnumerable)value;

				if (bindings == null)
				{
					continue;
				}

				foreach (ModuleBinding binding in bindings)
				{
					if ((binding == null) || !binding.IsBindable)
					{
						continue;
					}

					FunctionModule child;

					try
					{
						child = binding.FunctionModule;
					}
					catch (ModuleNotFoundException)
					{
						continue;
					}

					if ((child != module) && !children.Exists( c => c == child ))
					{
						children.Add( child );
					}
				}
			}

			return children;
		}

		internal static void SumChildren( FunctionModule module, HashSet<FunctionModule> visited, ref long bytes, ref long blocks )
		{
			foreach (FunctionModule child in Children( module ))
			{
				if (!visited.Add( child ))
				{
					continue;
				}

				List<long> sizes = Sizes( FileLength( child ) );

				bytes += sizes[0];
				blocks += sizes[1];

				SumChildren( child, visited, ref bytes, ref blocks );
			}
		}

		#endregion

		#region Save and remove

		/// <summary>
		/// False when the module is already being saved on this thread (a binding cycle).
		/// </summary>
		internal static bool EnterSave( FunctionModule module )
		{
			saving = saving ?? new HashSet<FunctionModule>( ReferenceEqualityComparer.Instance );

			return saving.Add( module );
		}

		internal static void LeaveSave( FunctionModule module )
		{
			saving.Remove( module );
		}

		/// <summary>
		/// Writes the module file (skipped under ModificationControl for a module written and not
		/// changed since), makes the module live and, if the type has no default instance with a
		/// file, makes it the default.
		/// </summary>
		internal static void Write( FunctionModule module )
		{
			Type type = module.GetType();
			Guid id = module.moduleId;
			string folder;
			string path;
			int changes;

			lock (Sync)
			{
				folder = Folder();
				path = ModulePath( folder, type, id );
				changes = module.changes;

				if (IsModificationControlled( type ) && (module.writtenChanges == changes) && File.Exists( path ))
				{
					Live( folder )[id] = module;
					return;
				}
			}

			byte[] image;

			try
			{
				using (var stream = new MemoryStream())
				{
					Serializer( type ).Serialize( stream, module );
					image = stream.ToArray();
				}
			}
			catch (InvalidOperationException e)
			{
				throw new FunctionLibraryException( "Cannot write module " + id.ToString( "D" ) + " of " + type.FullName + ": " + Describe( e ), e );
			}

			lock (Sync)
			{
				string typeFolder = TypeFolder( folder, type );
				string defaultFile = Path.Combine( typeFolder, DefaultFileName );

				try
				{
					Directory.CreateDirectory( typeFolder );

					Keep( path, folder, id );
					File.WriteAllBytes( path, image );

					if (!HasDefault( typeFolder, defaultFile ))
					{
						Keep( defaultFile, folder, Guid.Empty );
						File.WriteAllText( defaultFile, id.ToString( "D" ) );
					}
				}
				catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
				{
					throw new FunctionLibraryException( "Cannot write module file " + path + ": " + e.Message, e );
				}

				module.writtenChanges = changes;
				Live( folder )[id] = module;
			}
		}

		private static bool HasDefault( string typeFolder, string defaultFile )
		{
			Guid id;

			return File.Exists( defaultFile )
				&& Guid.TryParse( File.ReadAllText( defaultFile ).Trim(), out id )
				&& File.Exists( Path.Combine( typeFolder, id.ToString( "D" ) + ".xml" ) );
		}

		internal static void Remove( FunctionModule module, HashSet<FunctionModule> visited )
		{
			if (!visited.Add( module ))
			{
				return;
			}

			List<FunctionModule> children = Children( module );

			lock (Sync)
			{
				string folder = Folder();
				string path = ModulePath( folder, module.GetType(), module.moduleId );

				try
				{
					if (File.Exists( path ))
					{
						Keep( path, folder, module.moduleId );
						File.Delete( path );
					}
				}
				catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
				{
					throw new FunctionLibraryException( "Cannot delete module file " + path + ": " + e.Message, e );
				}

				Live( folder ).Remove( module.moduleId );
				module.writtenChanges = -1;
			}

			foreach (FunctionModule child in children)
			{
				Remove( child, visited );
			}
		}

		#endregion

		#region Transaction

		internal static void BeginTransaction()
		{
			lock (Sync)
			{
				++depth;
			}
		}

		internal static void EndTransaction()
		{
			lock (Sync)
			{
				if ((depth > 0) && (--depth == 0))
				{
					kept.Clear();
					touched.Clear();
				}
			}
		}

		/// <summary>
		/// Within a transaction, keeps the file's bytes (null: no file) the first time it is
		/// touched, and notes the module id (Guid.Empty for a file of no module).
		/// </summary>
		private static void Keep( string path, string folder, Guid id )
		{
			if (depth == 0)
			{
				return;
			}

			if (!kept.ContainsKey( path ))
			{
				kept.Add( path, File.Exists( path ) ? File.ReadAllBytes( path ) : null );
			}

			if (id != Guid.Empty)
			{
				touched.Add( (folder, id) );
			}
		}

		/// <summary>
		/// Restores the kept files and forgets the live instances of the touched modules (a
		/// forgotten instance that is saved again is written again).
		/// </summary>
		internal static void Rollback()
		{
			lock (Sync)
			{
				var failures = new List<string>();

				foreach (KeyValuePair<string, byte[]> file in kept)
				{
					try
					{
						if (file.Value == null)
						{
							File.Delete( file.Key );
						}
						else
						{
							Directory.CreateDirectory( Path.GetDirectoryName( file.Key ) );
							File.WriteAllBytes( file.Key, file.Value );
						}
					}
					catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
					{
						failures.Add( file.Key + ": " + e.Message );
					}
				}

				foreach ((string folder, Guid id) in touched)
				{
					FunctionModule module;
					Dictionary<Guid, FunctionModule> modules = Live( folder );

					if (modules.TryGetValue( id, out module ))
					{
						module.writtenChanges = -1;
						modules.Remove( id );
					}
				}

				kept.Clear();
				touched.Clear();

				if (failures.Count > 0)
				{
					throw new FunctionLibraryException( "Cannot restore module files: " + string.Join( "; ", failures ), null );
				}
			}
		}

		#endregion
	}
}
