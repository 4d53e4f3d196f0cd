using System;
using System.IO;
using System.Xml.Serialization;
using Agilent.B1500.Nls;
using Agilent.B1500.Conversion;
using Agilent.B1500.InterOpModels;
using Agilent.B1500.Test.Products.ServiceInterface;
using Agilent.B1500.Transport;
using Agilent.B1500.Transport.ServiceInterface;

namespace Agilent.B1500.Test.Products
{
    /// <summary>
    /// Defines the basic functionality to export
    /// any result record, maintain pile of the result
    /// records, and control the storage media.
    /// </summary>
    [XmlRoot("TestRecordExporter", Namespace = "Agilent.B1500.Test.Products")]
    public abstract class TestRecordExporter
        : AutoMarshalByRefObject, ITestRecordExporter
    {
        #region Public interface



        /// <summary>
        /// Gets or sets a value indicating whether exporting is enabled.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }



        /// <summary>
        /// Changes the storage of this exporter.
        /// </summary>
        /// <param name="depot"></param>
        public void SetDepot(ITestRecordDepot depot)
        {
            Throw.ForNull(depot);

            this.depot = depot;
        }

        /// <summary>
        /// Clears the package collector.
        /// </summary>
        public void Clear()
        {
            ClearPackage();
        }



        /// <summary>
        /// Piles the given result in the package.
        /// </summary>
        /// <param name="result"></param>
        public void Pile(TestResultRecord result)
        {
            Throw.ForNull(result);

            // A failure while piling discards everything piled so far, so a partly built
            // multi-part result is never exported later.
            try
            {
                // Piled parts follow in arrival order; the pushed head record goes in front.
                package.AddTestData(result.Pack());
            }
            catch (AutoExportFailureException)
            {
                // Already wrapped; rethrown as is so it is not wrapped twice.
                throw;
            }
            catch (NlsException exc)
            {
                ClearPackage();

                throw new AutoExportFailureException(exc);
            }
            catch (SystemException exc)
            {
                ClearPackage();

                throw new AutoExportFailureException(exc);
            }
        }

        /// <summary>
        /// Pushes the given result in the package,
        /// and exports it to storage media. 
        /// Then, clears the package.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="formatter"></param>
        public string Push(TestResultRecord result, TestRecordFormatter formatter)
        {
            Throw.ForNullArgs(result, formatter);

            string fileName = string.Empty;

            try
            {
                package.InsertTestData(0, result.Pack());

                // The depot picks the file name and also rewrites the index before the stream is
                // returned.
                using (FileStream stream = depot.CreateStream(formatter, result.ToTestRecord(), GetExtension()))
                {
                    // save for calling back
                    fileName = stream.Name;
                    // The stream name is kept before storing so the caller learns the file even
                    // when the name was all that got created.
                    using (PackageTransporter transporter = package.CreateTransporter())
                    {
                        Store(stream, transporter);
                    }
                }
            }
            catch (AutoExportFailureException)
            {
                throw;
            }
            catch (NlsException exc)
            {
                throw new AutoExportFailureException(exc);
            }
            catch (SystemException exc)
            {
                throw new AutoExportFailureException(exc);
            }
            finally // regardless of exporting
            {
                // The package is reset after every push, success or failure, so piled results
                // never leak into the next export.
                ClearPackage();
            }

            return fileName;
        }
		
        #endregion

        #region Protected interface



        /// <summary>
        /// Gets file name extension.
        /// </summary>
        /// <returns></returns>
        protected abstract string GetExtension();

        /// <summary>
        /// Stores result to the file.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="transporter"></param>
        protected abstract void Store(Stream stream, PackageTransporter transporter);

        #endregion

        #region Tools



        /// <summary>
        /// A new package is created rather than emptied, so any transporter made from the old one
        /// is left untouched.
        /// </summary>
        private void ClearPackage()
        {
            package = new TestDataSetPackage();
        }

        #endregion

        #region Construction {} Disposition



        /// <summary>
        /// Initializes attributes with the given depot.
        /// </summary>
        /// <param name="depot">a non-null test record depot.</param>
        protected TestRecordExporter(ITestRecordDepot depot)
        {
            Throw.ForNull(depot);

            // Exporters start disabled; the recorder skips them until Enabled is set.
            enabled = false;
            this.depot = depot;
            package = new TestDataSetPackage();
        }

        #endregion

        #region Fields



        private bool enabled;
        private ITestRecordDepot depot;
        private TestDataSetPackage package;

        #endregion
    }
}
