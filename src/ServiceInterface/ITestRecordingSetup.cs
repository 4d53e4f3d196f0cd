namespace Agilent.B1500.Test.Products.ServiceInterface
{
	/// <summary>
	/// How results are recorded: the file naming and the exporters of the export folder.
	/// </summary>
	public interface ITestRecordingSetup
	{
		ITestRecordFormatter FileNaming { get; }
		ITestRecordExporter RawExporter { get; }
		ITestRecordExporter RawZipExporter { get; }
		ITestRecordExporter CsvExporter { get; }
		ITestRecordExporter TextFileExporter { get; }
		ITestRecordExporter XmlssExporter { get; }
		ITestRecordCustomExporter CustomExporter { get; }
	}

	/// <summary>
	/// Names a record: by its own text, or by a custom format of its fields.
	/// </summary>
	public interface ITestRecordFormatter
	{
		string Format();
		string Format( ITestRecord record );
	}

	public interface ITestRecordExporter
	{
		bool Enabled { get; set; }

		void Clear();
	}

	/// <summary>
	/// An exporter that applies a user's XSLT to the package image.
	/// </summary>
	public interface ITestRecordCustomExporter : ITestRecordExporter
	{
		string XsltPath { get; set; }
		string Extension { get; set; }
		string DefaultExtension { get; set; }
	}

	/// <summary>
	/// Sends chosen records through the enabled exporters into the export folder.
	/// </summary>
	public interface ITestResultDepository
	{
		ITestRecordingSetup Setup { get; }

		string Deposit( ITestRecord[] records );
	}
}
