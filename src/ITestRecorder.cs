/*
 * Declares three calls that each turn a TestResult into a TestResultRecord.
 */
namespace Agilent.B1500.Test.Products
{
	public interface ITestRecorder
	{
		TestResultRecord Pile( TestResult result );
		TestResultRecord Push( TestResult result );
		TestResultRecord Push( TestResult result, bool secure );
	}
}
