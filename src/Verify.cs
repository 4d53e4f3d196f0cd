/*
 * Guards that return their argument once checked, so a value can be validated inline; failures
 * throw as the matching Throw methods do.
 */
using Agilent.B1500.ObjectModels;
using Agilent.B1500.Library;

#region Namespace Agilent.B1500.Test.Products

namespace Agilent.B1500.Test.Products
{
	// * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * *

	internal class Verify
	{
		public static ModuleBinding Bindable( ModuleBinding binding )
		{
			Throw.ForNull( binding );
			Throw.ForNotBindable( binding );

			return binding;
		}

		public static object NotNull( object x )
		{
			Throw.ForNull( x );
			return x;
		}
	}
}

#endregion
