/*
 * Defines the data module type for test products, with no added behavior.
 */
namespace Agilent.B1500.Test.Products {
	public class DataModule : Library.ServiceInterface.DataModule {

		#region Constructor

		public DataModule() {
		}

		#endregion

	}

}
