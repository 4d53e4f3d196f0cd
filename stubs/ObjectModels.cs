// Stand-in for the larger program's object models part (Agilent.B1500.ObjectModels): the base
// of the cloneable value objects that count their own changes.
using System;

namespace Agilent.B1500.ObjectModels
{
	/// <summary>
	/// A cloneable object that counts its changes; a copy starts with the count of its source.
	/// </summary>
	public abstract class VolatileObject
	{
		private int volatility;

		protected VolatileObject()
		{
		}

		protected VolatileObject( VolatileObject x )
		{
			if (x == null)
			{
				throw new ArgumentNullException( "x" );
			}

			this.volatility = x.volatility;
		}

		/// <summary>
		/// How many times the object was marked changed (read-only, so XmlSerializer skips it).
		/// </summary>
		public int Volatility
		{
			get { return this.volatility; }
		}

		public abstract object Clone();

		/// <summary>
		/// Marks the object changed.
		/// </summary>
		protected void Volatilize()
		{
			++this.volatility;
		}
	}
}
