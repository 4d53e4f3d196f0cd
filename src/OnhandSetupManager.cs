/*
 * Holds one process-wide OnhandSetupListSet. It is loaded lazily from the default module instance,
 * or created empty when no module is found. Terminate saves it and drops it, Sync loads it or
 * saves it, and Reset drops it.
 */
using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Test.Products.ServiceInterface;

namespace Agilent.B1500.Test.Products
{
	public class OnhandSetupManager
	{
		private static OnhandSetupListSet onhands = null;

		static OnhandSetupManager()
		{
		}

		public static OnhandSetupListSet Onhands
		{
			get
			{
				if( onhands != null ) return onhands;
				return onhands = RecallOnhands();
			}
		}

		public static void Terminate()
		{
			if( onhands!=null )
			{
				onhands.Save();
				onhands = null;
			}
		}

		public static void Sync()
		{
			if( onhands == null )
			{
				onhands = RecallOnhands();
			}
			else
			{
				// Only need to be saved.
				onhands.Save();
			}
		}

		public static void Reset()
		{
			// Drops the instance without saving or disposing it, so the next read of Onhands
			// recalls it again.
			onhands = null;
		}

		private static OnhandSetupListSet RecallOnhands()
		{
			try
			{
				return (OnhandSetupListSet)FunctionModule.CreateDefaultModuleInstance( typeof(OnhandSetupListSet) ); 
			}
			catch( ModuleNotFoundException )
			{
				return new OnhandSetupListSet();
			}
		}
	}
}
