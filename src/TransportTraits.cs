/*
 * Supplies the metadata parameter names used to pack and unpack test records; each is the scope
 * prefix plus the field, so the entry point becomes "TestRecord.EntryPoint".
 */
using Agilent.B1500.Transport;

namespace Agilent.B1500.Test.Products
{
    public class TransportTraits : global::Agilent.B1500.Test.Methods.TransportTraits
    {
		public TransportTraits()
        {
        }

		public class TestRecord
		{
			public const string Scope = "TestRecord.";

			public const string EntryPoint = Scope + "EntryPoint";
			public const string RecordTime = Scope + "RecordTime";
			public const string TestTarget = Scope + "TestTarget";
			public const string IterationIndex = Scope + "IterationIndex";
			public const string Preservation = Scope + "Preservation";
			public const string Flag = Scope + "Flag";
			public const string Remarks = Scope + "Remarks";
			public const string LinkKey = Scope + "LinkKey";
			public const string Parameters = Scope + "Parameters";
		}
    }
}
