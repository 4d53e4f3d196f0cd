/*
 * Defines the code module type for test products, with no added behavior.
 */
namespace Agilent.B1500.Test.Products {
	public class CodeModule : Library.ServiceInterface.CodeModule {

		#region Constructor

		public CodeModule() {
		}

		#endregion

	}

}
