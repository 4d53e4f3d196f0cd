// Stand-in for the larger program's analysis part (Agilent.B1500.Analysis): only the analysis
// suite that the record heap finds and re-keys its records by.
using System;
using Agilent.B1500.Analysis.Methods.ServiceInterface;

namespace Agilent.B1500.Analysis
{
}

namespace Agilent.B1500.Analysis.Methods.ServiceInterface
{
	public interface IAnalysisSuite
	{
	}
}

namespace Agilent.B1500.Analysis.Methods
{
	/// <summary>
	/// An analysis of recorded data; StoreKey is the key of the test record it was made from.
	/// </summary>
	public class AnalysisSuite : IAnalysisSuite
	{
		public AnalysisSuite() : this( Guid.Empty )
		{
		}

		public AnalysisSuite( Guid storeKey )
		{
			StoreKey = storeKey;
		}

		public Guid StoreKey { get; private set; }

		/// <summary>
		/// Points the suite at another record, as the heap does after saving a modified record.
		/// </summary>
		public void SetStoreKey( Guid key )
		{
			StoreKey = key;
		}
	}
}
