// Stand-in for the larger program's program runner (Agilent.B1500.Scripting.Program): the
// component and provider interfaces that the on-hand setup plug-ins implement, and the socket
// that carries a plug-in.
using System;
using Agilent.B1500.InterOpModels;
using Agilent.B1500.Scripting.Program.ServiceInterface;

namespace Agilent.B1500.Scripting.Program.ServiceInterface
{
	public interface IProgramComponent
	{
	}

	public interface IPluginSocket : IProgramComponent
	{
	}

	public interface IProgramComponentProvider
	{
		string Name { get; }

		RasterImageBearer Icon { get; }

		IProgramComponent CreateProgramComponent();
	}

	public interface IProgramComponentProviderGroup
	{
		string Name { get; }

		bool HasProgramComponentProvider( IProgramComponent component );

		bool HasProgramComponentProvider( string providerKeyword );

		IProgramComponentProvider GetProgramComponentProvider( string providerKeyword );
	}
}

namespace Agilent.B1500.Scripting.Program
{
	/// <summary>
	/// Wraps a plug-in (a TestSetupPlugin) for the program runner; ProviderKeyword names the
	/// provider that made it.
	/// </summary>
	public class PluginSocket : IPluginSocket
	{
		public PluginSocket( object plugin )
		{
			if( plugin == null ) throw new ArgumentNullException( "plugin" );

			Plugin = plugin;
		}

		public object Plugin { get; }

		public string ProviderKeyword { get; set; }
	}

	public static class ProgramComponentProvider
	{
		/// <summary>
		/// Joins a category and a name into one keyword, "category|name".
		/// </summary>
		public static string CombineProviderKeyword( string category, string name )
		{
			return category + "|" + name;
		}
	}
}
