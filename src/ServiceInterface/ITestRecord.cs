using System;

namespace Agilent.B1500.Test.Products.ServiceInterface
{
	/// <summary>
	/// What the record heap shows of one recorded test result.
	/// </summary>
	/// <remarks>
	/// ToString names the record in index.txt and, without a custom format, its exported files.
	/// </remarks>
	public interface ITestRecord
	{
		Guid Key { get; }
		Guid LinkKey { get; }
		DateTime RecordTime { get; }
		string RootTestSetup { get; }
		string LeafTestSetup { get; }
		string TestTarget { get; }
		int IterationIndex { get; }
		bool Preserved { get; }
		string Flag { get; }
		string Remarks { get; }
		DateTime DeleteTime { get; }
		string Parameters { get; }
		bool IsRoot { get; }
		bool IsSelectedManually { get; }
	}
}
