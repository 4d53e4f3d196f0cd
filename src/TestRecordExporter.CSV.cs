using System;
using System.IO;
using System.Xml.Serialization;
using Agilent.B1500.Conversion;
using Agilent.B1500.Test.Products.ServiceInterface;
using Agilent.B1500.Transport.ServiceInterface;

namespace Agilent.B1500.Test.Products
{
    /// <summary>
    /// Exports result data to a CSV file.
    /// </summary>
    [XmlRoot("TestRecordCsvExporter", Namespace = "Agilent.B1500.Test.Products")]
    public class TestRecordCsvExporter
        : TestRecordExporter
    {
        #region Construction {} Disposition



        /// <summary>
        /// Initializes attributes with no-storage-media depot.
        /// </summary>
        public TestRecordCsvExporter()
            : this(new NullTestRecordDepot()) { }

        /// <summary>
        /// Initializes attributes with the given depot.
        /// </summary>
        /// <param name="depot">a non-null test record depot.</param>
        public TestRecordCsvExporter(ITestRecordDepot depot)
            : base(depot) { }

        #endregion

        #region TestRecordExporter overridables



        /// <summary>
        /// Overrides the method for gaining the expected file name extension for exporting.
        /// </summary>
        /// <returns>the expected file name extension.</returns>
        protected override string GetExtension()
        {
            return Default.Extension;
        }

        /// <summary>
        /// Overrides the method for storing data to a stream with CSV file format.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="transporter"></param>
        protected override void Store(Stream stream, PackageTransporter transporter)
        {
            ((Convertor)new CsvConvertor(transporter.CreateImageStream())).StoreTo(stream);
        }

        #endregion

        #region Default

        /// <summary>
        /// Specifies the default values of this class.
        /// </summary>
        public struct Default
        {
            /// <summary>
            /// Default file name extension for exporting.
            /// </summary>
            public const string Extension = ".csv";
        }
        #endregion
    }

    [XmlRoot("TestRecordCustomExporter", Namespace = "Agilent.B1500.Test.Products")]
    public class TestRecordCustomExporter
        : TestRecordExporter, Agilent.B1500.Test.Products.ServiceInterface.ITestRecordCustomExporter
    {
        #region Construction {} Disposition



        /// <summary>
        /// Initializes attributes with no-storage-media depot.
        /// </summary>
        public TestRecordCustomExporter()
            : this(new NullTestRecordDepot()) { }

        /// <summary>
        /// Initializes attributes with the given depot.
        /// </summary>
        /// <param name="depot">a non-null test record depot.</param>
        public TestRecordCustomExporter(ITestRecordDepot depot)
            : base(depot) 
        {
            xsltPath = string.Empty;
            extension = Default.Extension;
            defaultExtension = null;
        }

        #endregion

        #region Public interface



        /// <summary>
        /// Gets or sets XSLT path string for customized export.
        /// </summary>
        public string XsltPath
        {
            get { return xsltPath; }

            // Null becomes empty, which Store treats as "no XSLT chosen" and rejects.
            set { xsltPath = value == null ? string.Empty : value.Trim(); }
        }

        /// <summary>
        /// Gets or sets the file name extension for customized export.
        /// </summary>
        public string Extension
        {
            get { return extension; }

            // Null falls back to ".csv"; an empty string is kept and later gets a lone period
            // prefixed by the depot.
            set { extension = value == null ? Default.Extension : value.Trim(); }
        }



        public string DefaultExtension
        {
			// Returns ".csv" whenever any value, even empty, was set, and empty when none was; the
			// set value itself is never returned.
			get { return defaultExtension != null ? Default.Extension: string.Empty; }
			set { defaultExtension = value; }
        }

        #endregion

        #region TestRecordExporter overridables

        /// <summary>
        /// Overrides the method for gaining the expected file name extension for exporting.
        /// </summary>
        /// <returns>the expected file name extension.</returns>
        protected override string GetExtension()
        {
            return extension;
        }

        /// <summary>
        /// Overrides the method for storing data to a stream transformed by the XSLT.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="transporter"></param>
        protected override void Store(Stream stream, PackageTransporter transporter)
        {
            // Checked at store time, after the target file was already created and indexed.
            if (xsltPath.Length == 0)
            {
                throw new NoAutoExportXsltException();
            }

            // Only characters invalid in a path are rejected; the file's existence is left to the
            // FileStream open below.
            if (!TestRecordDepotTraits.PathName.TestCompliance(xsltPath))
            {
                throw new InvalidAutoExportXsltException(this.xsltPath);
            }

            // Opened read-only and closed after each export, so the XSLT can be edited between
            // exports.
            using (Stream xslt = new FileStream(xsltPath, FileMode.Open, FileAccess.Read))
            {
                new Convertor(xslt, transporter.CreateImageStream()).StoreTo(stream);
            }
        }

        #endregion

        #region Default

        /// <summary>
        /// Specifies the default values of this class.
        /// </summary>
        public struct Default
        {
            /// <summary>
            /// Default file name extension for exporting.
            /// </summary>
            public const string Extension = ".csv";
        }
        #endregion

        #region Fields



        string xsltPath;
        string extension;
		string defaultExtension;

        #endregion
    }
}
