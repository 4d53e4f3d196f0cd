// Stand-in for the larger program's national language support part (Agilent.B1500.Nls):
// only the base exception that the importers and exporters catch.
using System;

namespace Agilent.B1500.Nls
{
	/// <summary>
	/// Base of the program's own exceptions; it derives from Exception, not SystemException, so
	/// callers can catch the two apart.
	/// </summary>
	public class NlsException : Exception
	{
		public NlsException()
		{
		}

		public NlsException( string message ) : base( message )
		{
		}

		public NlsException( string message, Exception inner ) : base( message, inner )
		{
		}
	}
}
