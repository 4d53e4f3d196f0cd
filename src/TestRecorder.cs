/*
 * Sends each finished test result to the enabled exporters and then to the record heap, with every
 * call serialized on one lock. Pile and Push wrap the result in a TestResultRecord. Exporters of
 * type TestRecordTextFileExporter are handled here, by writing a CSV file through a
 * TestRecordDepot at the setup's export path; other exporters use their own Pile or Push. For the
 * text-file route, tracing results are buffered until a root result arrives. The heap receives the
 * result even when exporting throws.
 */
using System;
using Agilent.B1500.Test.Products.ServiceInterface;
using System.Collections;
using Agilent.B1500.Transport.CSVExport;
using Agilent.B1500.Transport.CSVExport.ServiceInterface;

namespace Agilent.B1500.Test.Products
{
    /// <summary>
    /// Defines the functionality of exporting result.
    /// </summary>
    public class TestRecorder
        : ITestRecorder
    {
        #region Construction {} Disposition



        /// <summary>
        /// Initializes attributes with the given arguments.
        /// </summary>
        /// <param name="setup">a non-null test recording setup.</param>
        /// <param name="heap">a non-null test record heap.</param>
        public TestRecorder(TestRecordingSetup setup, TestRecordHeap heap)
        {
            Throw.ForNullArgs(setup, heap);

            // sync guards the exporter calls and the tracing buffer, and every public entry point
            // takes it.
            this.sync = new object();

            this.setup = setup;
            this.heap = heap;
        }
        #endregion

        #region ITestRecorder Members



        /// <summary>
        /// Piles the result data to the internal buffer in this object in specified extent and takes the path of the result.
        /// </summary>
        /// <param name="result">a non-null test result record.</param>
        public TestResultRecord Pile(TestResult result)
        {
            Throw.ForNull(result);

            lock (sync)
            {
                return Pile(new TestResultRecord(result));
            }
        }

        /// <summary>
        /// Exports the result with a set policy and returns stored folder path.
        /// </summary>
        /// <param name="result">a non-null test result record.</param>
        public TestResultRecord Push(TestResult result)
        {
            Throw.ForNull(result);

            lock (sync)
            {
                // Push without the flag passes secure as true to the heap.
                return Push(new TestResultRecord(result), true);
            }
        }

        public TestResultRecord Push(TestResult result, bool secure)
        {
            Throw.ForNull(result);

            lock (sync)
            {
                return Push(new TestResultRecord(result), secure);
            }
        }
        #endregion

        #region Tools



        private TestResultRecord Pile(TestResultRecord result)
        {
            try
            {
                if (setup.Exporting)
                {
                    TestRecordExporter[] exporters = setup.GetExporters();
                    foreach (TestRecordExporter exporter in exporters)
                    {
                        if (exporter.Enabled)
                        {
                            // A TestRecordTextFileExporter is not asked to pile. Instead, the
                            // result goes to ProcessCSVExport, once for each such exporter that is
                            // enabled.
                            if (IsCustomizedCSVExport(exporter))
                            {
                                ProcessCSVExport(result);
                            }
                            else
                            {
                                exporter.Pile(result);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Because this runs in finally, the Preserved flag is set and the heap gets the
                // result even when an exporter throws; the exception still reaches the caller
                // afterwards.
                result.ResultProfile.Preserved = setup.Preserving;

                heap.Pile(result);
            }

            return result;
        }

        private TestResultRecord Push(TestResultRecord result, bool secure)
        {
            try
            {
                if (setup.Exporting)
                {
                    TestRecordExporter[] exporters = setup.GetExporters();
                    foreach (TestRecordExporter exporter in exporters)
                    {
                        if (exporter.Enabled)
                        {
                            if (IsCustomizedCSVExport(exporter))
                            {
                                ProcessCSVExport(result);
                            }
                            else
                            {
                                // The setup's FileNaming formatter builds the file name; the file
                                // name that Push returns is not used here.
                                exporter.Push(result, setup.FileNaming);
                            }
                        }
                    }
                }
            }
            finally
            {
                result.ResultProfile.Preserved = setup.Preserving;

                heap.Push(result, secure);
            }

            return result;
        }

        private bool IsCustomizedCSVExport(TestRecordExporter exporter)
        {
            bool bResult = false;
            // True for TestRecordTextFileExporter and for any type derived from it.
            if (exporter as TestRecordTextFileExporter != null)
            {
                bResult = true;
            }
            return bResult;
        }
        
        private void ExportToCSV(TestResultRecord resultRecord)
        {
            TestRecord testRecord = null;
            string fileName = string.Empty;
            string exportPath = string.Empty;
            TestRecordDepot fileDepot = null;
            bool csvMode = false;

            testRecord = resultRecord.ToTestRecord();

            try
            {
                exportPath = setup.ExportPath;
                // A new depot is made for each export, so it reads the current ExportPath. A
                // SystemException from building it, such as the one DirectoryInfo raises for an
                // empty path, is reported as an invalid export path.
                fileDepot = new TestRecordDepot(exportPath);
            }
            catch (SystemException exc)
            {
                throw new InvalidAutoExportPathException(exportPath, exc);
            }

            if (fileDepot != null)
            {
                // Gets a free full path in the export directory from the setup's FileNaming
                // formatter and the extension from TestResultManager, without creating the file.
                fileName = fileDepot.GetFileNameForCSVExport(setup.FileNaming, testRecord);
                resultRecord.ExporttoCSV(fileName, csvMode, ExportingMode.AutoExporting, fileDepot, testRecord);
            }
        }

        private void ProcessCSVExport(TestResultRecord result)
        {
            ETestKind testKind = setup.CSVSettings.TestKind;
            if (testKind == ETestKind.Tracing)
            {
                // Tracing results are held until the root record marks the end of the test, then
                // exported in arrival order and the buffer emptied, even when an export fails.
                if (result.IsRoot) //the end of this test
                {
                    heapQuickTestResult.Add(result);
                    int iSize = heapQuickTestResult.Count;

                    try
                    {
                        // iSize includes the root just added. If one export throws, the records
                        // after it are not exported, but they are still cleared.
                        for (int i = 0; i < iSize; i++)
                        {
                            TestResultRecord root = heapQuickTestResult[i] as TestResultRecord;
                            ExportToCSV(root);
                        }
                    }
                    finally
                    {
                        heapQuickTestResult.Clear();
                    }
                }
                else
                {
                    heapQuickTestResult.Add(result);
                }
            }
            else
            {
                // Other test kinds are exported as soon as each result arrives.
                ExportToCSV(result);
            }
        }
        #endregion

        #region Fields



        object sync;
        TestRecordingSetup setup;
        TestRecordHeap heap;
        /// <summary>
        /// Tracing results waiting for their root. The buffer lives across calls and is touched
        /// only while sync is held.
        /// </summary>
        ArrayList heapQuickTestResult = new ArrayList();
        #endregion
    }
}
