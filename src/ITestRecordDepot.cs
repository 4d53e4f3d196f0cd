/*
 * Declares a store with a directory path that, for a formatter and a test record, returns a string
 * or opens a file stream for an extension.
 */
using System.IO;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Test.Products.ServiceInterface;

namespace Agilent.B1500.Test.Products
{
	public interface ITestRecordDepot
	{
		string DirectoryPath { get; }

		string Conform( TestRecordFormatter formatter, ITestRecord record );
		FileStream CreateStream( TestRecordFormatter formatter, ITestRecord record, string extension );
	}
}
