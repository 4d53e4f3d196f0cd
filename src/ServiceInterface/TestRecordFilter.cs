namespace Agilent.B1500.Test.Products.ServiceInterface
{
	/// <summary>
	/// What a viewer of the heap shows; an empty text matches every record.
	/// </summary>
	public interface ITestRecordFilter
	{
		string LeafTestSetup { get; }
		string TestTarget { get; }
		string Flag { get; }
		string Remarks { get; }
	}

	/// <summary>
	/// The filter the heap keeps for its viewers (StoreFilter, RecallFilter).
	/// </summary>
	public class TestRecordFilter : ITestRecordFilter
	{
		public TestRecordFilter()
		{
			leafTestSetup = string.Empty;
			testTarget = string.Empty;
			flag = string.Empty;
			remarks = string.Empty;
		}

		public TestRecordFilter( ITestRecordFilter source )
		{
			Throw.ForNull( source );

			LeafTestSetup = source.LeafTestSetup;
			TestTarget = source.TestTarget;
			Flag = source.Flag;
			Remarks = source.Remarks;
		}

		public string LeafTestSetup
		{
			get { return leafTestSetup; }
			set { leafTestSetup = ( value == null ) ? string.Empty : value; }
		}

		public string TestTarget
		{
			get { return testTarget; }
			set { testTarget = ( value == null ) ? string.Empty : value; }
		}

		public string Flag
		{
			get { return flag; }
			set { flag = ( value == null ) ? string.Empty : value; }
		}

		public string Remarks
		{
			get { return remarks; }
			set { remarks = ( value == null ) ? string.Empty : value; }
		}

		private string leafTestSetup;
		private string testTarget;
		private string flag;
		private string remarks;
	}
}
