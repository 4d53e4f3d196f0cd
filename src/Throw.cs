/*
 * Argument guards for this namespace: null gives ArgumentNullException and other failures
 * ArgumentException, in both cases without a parameter name or message.
 */
using System;
using Agilent.B1500.ObjectModels;
using Agilent.B1500.Transport;
using Agilent.B1500.Library;
using Agilent.B1500.Test.Methods;

#region Namespace Agilent.B1500.Test.Products

namespace Agilent.B1500.Test.Products
{
	// * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * *

	internal class Throw
	{
		public static void ForNotBindable( Library.ModuleBinding binding )
		{
			ForNull( binding );

			if (!binding.IsBindable) {
				throw new System.ArgumentException();
			}
		}
		public static void ForNull( object x )
		{
			if (x == null) {
				throw new System.ArgumentNullException();
			}
		}

		public static void ForNullArgs( params object[] args )
		{
			ForNull( args );

			foreach (object x in args) {
				ForNull( x );
			}
		}

		/// <summary>
		/// A null array throws ArgumentNullException, but a null element is rethrown as
		/// ArgumentException, so callers can tell the two apart.
		/// </summary>
		public static void ForNullItem( System.Array array )
		{
			ForNull( array );

			try {
				foreach (object arg in array) {
					ForNull( arg );
				}
			}
			catch (System.ArgumentNullException) {
				throw new System.ArgumentException();
			}
		}

		/// <summary>
		/// A null array gives ArgumentNullException; a null or non-bindable element gives
		/// ArgumentException.
		/// </summary>
		public static void ForNotBindableItem( ModuleBinding[] array )
		{
			ForNull( array );

			try {
				foreach (ModuleBinding binding in array) {
					ForNotBindable( binding );
				}
			}
			catch (System.ArgumentNullException) {
				throw new System.ArgumentException();
			}
		}
	}
	
	// * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * *
}

#endregion
