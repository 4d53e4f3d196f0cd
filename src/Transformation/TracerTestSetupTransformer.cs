using System;
using System.Collections.Generic;

using Agilent.B1500.Test.Methods;
using Agilent.B1500.Test.Methods.PrimitiveTest;
using Agilent.B1500.Test.Methods.TracerTest;
using Agilent.B1500.Transport;

namespace Agilent.B1500.Test.Products.Transformation
{
	/// <summary>
	/// Turns a tracer setup into a primitive setup that the program runner can run.
	/// </summary>
	public class TracerTestSetupTransformer
	{
		TracerTestOptions options;

		public TracerTestSetupTransformer( TracerTestOptions options )
		{
			this.options = options;
		}

		/// <summary>
		/// The result is a new setup: it carries copies of the tracer setup's profile (setup name
		/// and test name), settings and function names, and shares nothing with it.
		/// </summary>
		public PrimitiveTestSetup Transform( TracerTestSetup setup )
		{
			Throw.ForNull( setup );

			PrimitiveTestSetup primitive = new PrimitiveTestSetup( setup.Profile.Name, setup.Profile.TestProfile.Name );

			foreach( Parameter parameter in setup.Settings )
			{
				primitive.Settings.Add( new Parameter( parameter.Name, parameter.Index, parameter.Value ) );
			}
			primitive.UserFunctions = new List<string>( setup.UserFunctions );
			primitive.AnalysisFunctions = new List<string>( setup.AnalysisFunctions );

			return primitive;
		}
	}
}
