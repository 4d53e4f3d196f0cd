namespace Agilent.B1500.Test.Products.ServiceInterface
{
	/// <summary>
	/// The argument numbers of a record format: the default "{4} {0} [{3}({2}) {5}; {1}]" reads
	/// flag, test [target(iteration) remarks; time].
	/// </summary>
	public enum TestRecordFormatItems
	{
		TEST = 0,
		TIME = 1,
		ITER = 2,
		TARGET = 3,
		FLAG = 4,
		REMARKS = 5,
	}
}
