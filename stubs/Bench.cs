// Stand-in for the larger program's test bench (Agilent.B1500.Test.Bench): the options that the
// program loading the plug-ins hands to the on-hand setup providers.
using System;
using Agilent.B1500.Test.Bench.ServiceInterface;
using Agilent.B1500.Test.Methods.TracerTest;

namespace Agilent.B1500.Test.Bench.ServiceInterface
{
	public interface IOptions
	{
		TracerTestOptions TracerTestOptions { get; }
	}
}

namespace Agilent.B1500.Test.Bench
{
	/// <summary>
	/// Plain options of the bench; a program that loads the plug-ins makes one and hands it in.
	/// </summary>
	public class BenchOptions : IOptions
	{
		public BenchOptions()
		{
			TracerTestOptions = new TracerTestOptions();
		}

		public TracerTestOptions TracerTestOptions { get; set; }
	}
}
