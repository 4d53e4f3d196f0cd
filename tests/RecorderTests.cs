using System.IO;
using System.Linq;
using Agilent.B1500.Test.Products.ServiceInterface;
using Xunit;

namespace Agilent.B1500.Test.Products.Tests
{
	public class RecorderTests : LibraryTest
	{
		[Fact]
		public void PushedResultIsTheNewestRecord()
		{
			TestResultManager.Recorder.Push( Result( Setup( "Id-Vg" ), "W1", 19 ) );

			ITestRecord record = TestResultManager.Records.ToArray()[0];
			Assert.Equal( "Id-Vg", record.LeafTestSetup );
			Assert.Equal( "W1", record.TestTarget );
			Assert.Equal( 19, record.IterationIndex );
		}
	}
}
