/*
 * Keeps an in-memory list of TestRecord summaries for stored TestResultRecord modules, with the
 * newest at the front, and persists that list with this module through base.Save inside library
 * transactions. Push, Pile and PushRange save a result module, insert its summary at index 0 of
 * both records and heaping, and may trim old unpreserved entries through Drain. Remove, Modify,
 * Import and the export and query methods find the stored summary with IndexOf, then reach its
 * backing module through GetBoundFor. A single mutex guards the lists and the filter. After a
 * change, Changed is signalled, and the record list is stored as zip-compressed, binary-formatted
 * chunks.
 */
using System.IO;

namespace Agilent.B1500.Test.Products
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Threading;
    using System.Xml.Serialization;

    using Agilent.B1500.Analysis;
    using Agilent.B1500.Analysis.Methods;
    using Agilent.B1500.Analysis.Methods.ServiceInterface;
    using Agilent.B1500.Compression.Zip;
    using Agilent.B1500.InterOpModels;
    using Agilent.B1500.Library;
    using Agilent.B1500.Library.ServiceInterface;
    using Agilent.B1500.Test.Methods;
    using Agilent.B1500.Test.Products.ServiceInterface;
    using Agilent.B1500.Transport;
    using Agilent.B1500.Transport.CSVExport.ServiceInterface;
    using Agilent.B1500.Transport.ServiceInterface;
    using TestSetup = Agilent.B1500.Test.Methods.TestSetup;

    /// <summary>
    /// Manages all the test records. The user interface (e.g ODB) should use this in order to load, save, ...test records.
    /// </summary>
    [Guid("EC7898E8-60DA-42fb-819E-F16B6AC195FA")]
    [FunctionModule(typeof(CodeModule), typeof(DataModule), typeof(PrivateProfile), ModificationControl = true)]
    public class TestRecordHeap
        : FunctionModule
        , ITestRecordHeap
    {
        /// <summary>
        /// Grace is clamped at 0 by a literal in the Grace setter and in SetGrace.
        /// </summary>
        public const int MinimumGrace = 0;
        public const int DefaultGrace = 100;
        /// <summary>
        /// FrameSize and SetFrameSize raise anything below this floor to it.
        /// </summary>
        public const int MinimumFrameSize = 10;
        public const int DefaultFrameSize = 5000;

        /// <summary>
        /// Zip entry name shared by compression and decompression; both sides must use the same
        /// name or the entry is not found on load.
        /// </summary>
        private const string compressionEntry = "BinaryFormattedRecords";
        /// <summary>
        /// Number of records serialized per BinaryFormatter call, so that a large list is written
        /// as several arrays instead of one.
        /// </summary>
        private const int binaryFormattingTestRecordUnit = 256;

        /// <summary>
        /// Signalled by AssertChange and SecureChange after each change, and reset in
        /// OnInitialized; being auto-reset, each Set releases a single waiter.
        /// </summary>
        private AutoResetEvent changed;
        /// <summary>
        /// Guards records, heaping and filter. Several methods lock it before calling private
        /// helpers that take no lock themselves, so the helpers rely on the caller holding it.
        /// </summary>
        private Mutex mutex;

        // Notes this collection should be HEAPED collection.
        // When a TestRecord is registered, it should be inserted at the beginning of this collection.
        private ArrayList records;
        /// <summary>
        /// Records added by Pile, Push or PushRange since the last PopHeaped, newest first. Discard
        /// and Import touch only records, so Drain can remove an entry from records while it is
        /// still listed here.
        /// </summary>
        private ArrayList heaping;
        /// <summary>
        /// Number of unpreserved records that Drain keeps; the most recently deleted ones survive.
        /// </summary>
        private int grace;
        private int frameSize;
        /// <summary>
        /// Returned as the same instance by Filter and RecallFilter; StoreFilter replaces it with a
        /// copy.
        /// </summary>
        private TestRecordFilter filter;

        /// <summary>
        /// Initializes a new instance of the TestRecordHeap class.
        /// </summary>
        public TestRecordHeap()
        {
            // Created unsignalled, so waiters block until the first change.
            this.changed = new AutoResetEvent(false);
            this.mutex = new Mutex();
            this.records = new ArrayList();
            this.heaping = new ArrayList();
            this.grace = DefaultGrace;
            this.frameSize = DefaultFrameSize;
            this.filter = new TestRecordFilter();
        }

        /// <summary>
        /// The getter returns null, so nothing is produced from this property; the setter still
        /// loads a record array into the heap.
        /// </summary>
        [Obsolete("Get accessor is nullified and set accessor is left for xml data compatibility.")]
        public TestRecord[] RecordsIO
        {
            get
            {
                return null;
            }

            set
            {
                Throw.ForNullItem(value);

                this.mutex.WaitOne();

                try
                {
                    // Replaces the list with a copy of the array; heaping is left unchanged.
                    this.records = new ArrayList(value);
                }
                finally
                {
                    this.mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Serialized form of the whole record list. Reading it builds zip bytes, and assigning it
        /// replaces records with the decoded content.
        /// </summary>
        public byte[] CompressedBinaryFormattedRecords
        {
            get
            {
                this.mutex.WaitOne();

                try
                {
                    // The temp file work runs under the mutex, so the list cannot change while its
                    // chunks are being written.
                    return CompressBinaryFormattedRecords();
                }
                finally
                {
                    this.mutex.ReleaseMutex();
                }
            }

            set
            {
                this.mutex.WaitOne();
                try
                {
                    // Clears records before reading, so the assigned bytes fully replace the
                    // current list.
                    this.DecompressBinaryFormattedRecords(value);
                }
                finally
                {
                    this.mutex.ReleaseMutex();
                }
            }
        }

        public TestRecordFilter Filter
        {
            get
            {
                this.mutex.WaitOne();

                try
                {
                    // Returns the live filter object, not a copy.
                    return this.filter;
                }
                finally
                {
                    this.mutex.ReleaseMutex();
                }
            }

            set
            {
                // The setter rejects null, whereas StoreFilter replaces null with a default
                // filter.
                Throw.ForNull(value);

                this.mutex.WaitOne();

                try
                {
                    this.filter = value;
                }
                finally
                {
                    this.mutex.ReleaseMutex();
                }
            }
        }

        #region ITestRecordHeap
        /// <inheritdoc/>
        [XmlIgnore]
        public AutoResetEvent Changed
        {
            get
            {
                return this.changed;
            }
        }

        /// <inheritdoc/>
        public int Count
        {
            get
            {
                // Read without taking the mutex.
                return this.records.Count;
            }
        }

        /// <inheritdoc/>
        public int Grace
        {
            get
            {
                return this.grace;
            }

            set
            {
                // Clamps negatives to 0 (for example -5 becomes 0) without calling
                // NotifyModification, unlike SetGrace.
                this.grace = (value < 0) ? 0 : value;
            }
        }

        /// <inheritdoc/>
        public int FrameSize
        {
            get
            {
                return this.frameSize;
            }

            set
            {
                // Raises small values to the minimum, for example 3 becomes 10, without calling
                // NotifyModification.
                this.frameSize = (value < MinimumFrameSize) ? MinimumFrameSize : value;
            }
        }

        /// <inheritdoc/>
        public TestRecordHeap Collect()
        {
            // Rebuilds only when the list is empty, and the emptiness test happens before the lock
            // is taken. Because CollectTestResults yields an empty list on failure, a later
            // Collect tries again.
            if (this.records.Count == 0)
            {
                this.mutex.WaitOne();

                try
                {
                    // The list is replaced by summaries of every TestResultRecord module instance
                    // the library enumerates.
                    this.records = CollectTestResults();
                }
                finally
                {
                    this.mutex.ReleaseMutex();
                }
            }

            // Returns this heap so that calls can be chained.
            return this;
        }

        /// <inheritdoc/>
        [XmlIgnore]
        public ITestRecord this[int index]
        {
            get
            {
                this.mutex.WaitOne();

                try
                {
                    // An out-of-range index throws from ArrayList; the finally block still
                    // releases the mutex.
                    return (ITestRecord) this.records[index];                    
                }
                finally
                {
                    this.mutex.ReleaseMutex();
                }
            }
        }

        /// <inheritdoc/>
        public int SetGrace(int value)
        {
            // Clamps and then reports the value actually stored. For example, SetGrace(-3) with
            // grace 100 stores 0, notifies once and returns 0.
            value = (value < 0) ? 0 : value;

            // Notifies only on a real change, so calling again with the same value produces no
            // modification.
            if (this.grace != value)
            {
                this.grace = value;
                this.NotifyModification();
            }

            return grace;
        }

        /// <inheritdoc/>
        public int SetFrameSize(int value)
        {
            // For example, SetFrameSize(4) stores 10 and returns 10; notification happens only
            // when the stored size changes.
            value = (value < MinimumFrameSize) ? MinimumFrameSize : value;

            if (this.frameSize != value)
            {
                this.frameSize = value;
                NotifyModification();
            }

            return this.frameSize;
        }

        /// <inheritdoc/>
        public void DiscardToGrace()
        {
            this.mutex.WaitOne();

            // Library work runs in a transaction. On FunctionLibraryException it is rolled back
            // and the exception is rethrown; on every path the finally block then calls Commit and
            // releases the mutex.
            var t = LibraryManager.BeginTransaction();

            try
            {
                // Drain returns a non-zero value only when it actually discarded something, so the
                // heap is saved only after a real trim.
                if (this.Drain() > 0)
                {
                    this.SecureChange();
                }
            }
            catch (FunctionLibraryException)
            {
                t.Rollback();
                throw;
            }
            finally
            {
                t.Commit();
                
                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public ITestRecord[] PopHeaped()
        {
            this.mutex.WaitOne();

            try
            {
                // The array is built before the finally block runs, so the caller receives the
                // entries and each one is popped only once.
                return (ITestRecord[])this.heaping.ToArray(typeof(ITestRecord));
            }
            finally
            {
                // Cleared even when building the array throws.
                this.heaping.Clear();
                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public ITestRecord[] GetRange(int index, int count)
        {
            this.mutex.WaitOne();

            try
            {
                // Negative arguments throw ArgumentOutOfRangeException.
                if ((index < 0) || (count < 0))
                {
                    throw new ArgumentOutOfRangeException();
                }

                // An index past the end returns null, while an index equal to Count returns an
                // empty array.
                if (index > this.records.Count)
                {
                    return null;
                }

                // The count is clipped to what remains. With 7 records, GetRange(5, 10) gives
                // range 2 and returns indices 5 and 6.
                int range = this.records.Count - index;

                return (ITestRecord[]) this.records.GetRange(index, (count < range) ? count : range).ToArray(typeof(ITestRecord));
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public void Secure()
        {
            this.mutex.WaitOne();

            var t = LibraryManager.BeginTransaction();

            try
            {
                // Persists this module, that is, the record list and the filter, without
                // signalling Changed.
                base.Save();
            }
            catch (FunctionLibraryException)
            {
                t.Rollback();
                throw;
            }
            finally
            {
                t.Commit();
                
                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public void Pile(TestResultRecord result)
        {
            Throw.ForNull(result);

            this.mutex.WaitOne();

            var t = LibraryManager.BeginTransaction();

            try
            {
                // The result module is saved before its summary is taken, so the summary reflects
                // the saved state.
                result.Save();

                TestRecord record = result.ToTestRecord();

                // The same TestRecord instance goes into both lists, at the front.
                this.records.Insert(0, record);
                this.heaping.Insert(0, record);
                // Notifies and signals without Drain and without saving the heap, unlike Push.
                this.AssertChange();
            }
            catch (FunctionLibraryException)
            {
                t.Rollback();
                throw;
            }
            finally
            {
                t.Commit();
                
                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public void Push(TestResultRecord result)
        {
            // Defaults to saving the heap after the push.
            this.Push(result, true);
        }

        /// <inheritdoc/>
        public void Push(TestResultRecord result, bool secure)
        {
            Throw.ForNull(result);

            this.mutex.WaitOne();

            var t = LibraryManager.BeginTransaction();

            try
            {
                result.Save();

                TestRecord record = result.ToTestRecord();

                this.records.Insert(0, record);
                this.heaping.Insert(0, record);

                // Trims unpreserved records beyond grace before the change is announced; the new
                // record can itself be discarded if its DeleteTime ranks low.
                this.Drain();

                // With secure false, the heap is marked modified and signalled but not saved.
                if (secure)
                {
                    SecureChange();
                }
                else
                {
                    AssertChange();
                }
            }
            catch (FunctionLibraryException)
            {
                t.Rollback();
                throw;
            }
            finally
            {
                t.Commit();

                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public void PushRange(TestResultRecord[] results)
        {
            Throw.ForNullItem(results);

            this.mutex.WaitOne();

            var t = LibraryManager.BeginTransaction();

            try
            {
                // Each result is inserted at index 0, so the array ends up reversed at the front:
                // [A, B, C] gives a list starting C, B, A.
                for (int idx = 0; idx < results.Length; ++idx)
                {
                    results[idx].Save();

                    TestRecord record = results[idx].ToTestRecord();

                    // A Save failure partway through leaves the earlier elements already inserted
                    // in both lists.
                    this.records.Insert(0, record);
                    this.heaping.Insert(0, record);
                }

                // Drain and the save run once for the whole batch, not once per element.
                this.Drain();

                SecureChange();
            }
            catch (FunctionLibraryException)
            {
                t.Rollback();
                throw;
            }
            finally
            {
                t.Commit();

                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public void Remove(ITestRecord target)
        {
            this.mutex.WaitOne();

            var t = LibraryManager.BeginTransaction();

            try
            {
                // IndexOf matches through Equals on the stored records.
                int index = this.records.IndexOf(target);

                if (index < 0)
                {
                    // A missing target returns early; the finally block still commits and
                    // releases.
                    return;
                }

                Discard((TestRecord)this.records[index]);

                SecureChange();
            }
            catch (FunctionLibraryException)
            {
                t.Rollback();
                throw;
            }
            finally
            {
                t.Commit();
                
                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public void Remove(ITestRecord[] targets)
        {
            Throw.ForNull(targets);

            this.mutex.WaitOne();

            var t = LibraryManager.BeginTransaction();

            try
            {
                // Missing targets are skipped, and the heap is saved even if none were found.
                for (int n = 0; n < targets.Length; ++n)
                {
                    int index = this.records.IndexOf(targets[n]);

                    if (index < 0)
                    {
                        continue;
                    }

                    Discard((TestRecord)this.records[index]);
                }

                SecureChange();
            }
            catch (FunctionLibraryException)
            {
                t.Rollback();
                throw;
            }
            finally
            {
                t.Commit();
                
                this.mutex.ReleaseMutex();
            }
        }
    
        /// <inheritdoc/>
        public void Modify(ITestRecord target)
        {
            this.mutex.WaitOne();

            var t = LibraryManager.BeginTransaction();

            try
            {
                int index = this.records.IndexOf(target);

                if (index < 0)
                {
                    return;
                }

                TestRecord current = (TestRecord)this.records[index];

                // Detects a record losing its preserved flag; it then becomes a drain candidate
                // and can push the unpreserved count over grace.
                bool drain = !target.Preserved && current.Preserved;

                // Copies the target's values into the stored instance, so references held by other
                // callers see the update.
                current.Assign(target);

                if (drain)
                {
                    Drain();
                }

                SecureChange();
            }
            catch (FunctionLibraryException)
            {
                t.Rollback();
                throw;
            }
            finally
            {
                t.Commit();
                
                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public void Modify(ITestRecord[] targets)
        {
            Throw.ForNull(targets);

            this.mutex.WaitOne();

            var t = LibraryManager.BeginTransaction();

            try
            {
                // Counts the records that lose their preserved flag, so that Drain runs once after
                // all assignments instead of once per record.
                int shifter = 0;

                for (int n = 0; n < targets.Length; ++n)
                {
                    ITestRecord target = targets[n];
                    int index = this.records.IndexOf(target);

                    if (index < 0)
                    {   
                        continue;
                    }

                    TestRecord current = (TestRecord)this.records[index];

                    if (!target.Preserved && current.Preserved)
                    {
                        shifter += 1;
                    }

                    current.Assign(target);
                }
                
                if (shifter > 0)
                {
                    Drain();
                }

                SecureChange();
            }
            catch (FunctionLibraryException)
            {
                t.Rollback();
                throw;
            }
            finally
            {
                t.Commit();

                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public void Modify(IAnalysisSuite suite)
        {
            this.Modify(suite, null);
        }

        /// <inheritdoc/>
        public void Modify(IAnalysisSuite suite, TestSetup setup)
        {
            AnalysisSuite s = suite as AnalysisSuite;

            // Suites that are not AnalysisSuite are ignored without error.
            if (s == null)
            {
                return;
            }

            this.Modify(s, setup);
        }

        /// <inheritdoc/>
        public ITestRecord Find(IAnalysisSuite suite)
        {
            AnalysisSuite s = suite as AnalysisSuite;

            // Returns null for suites that are not AnalysisSuite.
            if (s == null)
            {
                return null;
            }

            return this.Find(s);
        }

        /// <inheritdoc/>
        public ITestRecord[] ToArray()
        {
            this.mutex.WaitOne();

            try
            {
                // A new array is returned, but its elements are the stored record instances.
                return (ITestRecord[])this.records.ToArray(typeof(ITestRecord));
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public ITestRecordFilter RecallFilter()
        {
            this.mutex.WaitOne();

            try
            {
                // Returns the stored instance; callers that change it alter the heap's filter
                // without any notification.
                return this.filter;
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public void StoreFilter(ITestRecordFilter filter)
        {
            this.mutex.WaitOne();

            var t = LibraryManager.BeginTransaction();

            try
            {
                // Stores a copy of the given filter, so later changes by the caller do not affect
                // the heap; null gives a default filter.
                this.filter = (filter == null) ? new TestRecordFilter() : new TestRecordFilter(filter);

                NotifyModification();

                // Saves directly without setting Changed.
                base.Save();
            }
            catch (FunctionLibraryException)
            {
                t.Rollback();
                throw;
            }
            finally
            {
                t.Commit();

                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public TestResultRecord QueryResult(ITestRecord target)
        {
            Throw.ForNull(target);

            this.mutex.WaitOne();

            try
            {
                int index = this.records.IndexOf(target);

                if (index < 0)
                {
                    // The exception carries a TestRecord, so a foreign ITestRecord is wrapped in a
                    // new TestRecord first.
                    throw new MissingTestRecordException((target is TestRecord) ? target as TestRecord : new TestRecord(target));
                }

                TestRecord record = (TestRecord)this.records[index];
                TestResultRecord bound = this.GetBoundFor(record);

                // Hands the stored record to the bound module's ResultProfile before returning.
                // Every lookup below does the same before using the module.
                bound.ResultProfile.Modify(record);

                return bound;
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public void Import(PackageTransporter transporter)
        {
            Throw.ForNull(transporter);

            this.mutex.WaitOne();

            var t = LibraryManager.BeginTransaction();

            try
            {
                // Each test data entry in the package becomes a saved TestResultRecord and a
                // summary in the list.
                TestDataSetPackage package = new TestDataSetPackage(transporter, false);

                int sinkers = 0;
                int count = 0;

                package.EnumerateTestData
                (
                    td =>
                    {
                        // Each entry is saved as a new module, whose summary is then taken.
                        TestResultRecord bound = new TestResultRecord().Unpack(td);

                        bound.Save();

                        var record = bound.ToTestRecord();

                        // Only unpreserved imports can exceed grace, so Drain is skipped when none
                        // arrive.
                        if (!record.Preserved)
                        {
                            ++sinkers;
                        }

                        // Inserting at a rising index keeps package order ahead of the existing
                        // records: with [X, Y] and imports A, B, the list becomes [A, B, X, Y].
                        // Imports are not added to heaping.
                        this.records.Insert(count++, record);
                    }
                );

                // When Drain does run, it also counts unpreserved records that were already in the
                // list.
                if (sinkers > 0)
                {
                    Drain();
                }

                SecureChange();
            }
            catch (FunctionLibraryException)
            {
                t.Rollback();
                throw;
            }
            finally
            {
                t.Commit();

                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public void Export(ITestRecord[] targets, string filePath)
        {
            // The first exported record writes the CSV with append false, and every later one
            // appends.
            this.Export_Common(targets,
                (bound,append)=>
                bound.ExporttoCSV(filePath, append, ExportingMode.ExportOnlyChecked)
                );
        }

        /// <inheritdoc/>
        public String[] ExportToStream(ITestRecord[] targets)
        {
            string[] array = null;
            // Collects lines across all exported records; each callback rereads its own stream and
            // appends to this list.
            List<string> tempList = new List<string>();

            this.Export_Common(targets,
                (bound, append) =>
                {
                    MemoryStream ms = bound.ExporttoStream(append, ExportingMode.ExportOnlyChecked);
                    ms.Position = 0;

                    StreamReader reader = new StreamReader(ms);

                    while (!reader.EndOfStream)
                    {
                        tempList.Add(reader.ReadLine());
                    }

                    // Reassigned after every record with the cumulative lines, so the final value
                    // holds all of them.
                    array= tempList.ToArray();
                }
                );

            // Stays null when no target was exported.
            return array;
        }

        /// <summary>
        /// Runs exportMethod for each target found in the list, passing whether output should be
        /// appended.
        /// </summary>
        public void Export_Common(ITestRecord[] targets, Action<TestResultRecord, bool> exportMethod)
        {
            Throw.ForNullItem(targets);

            this.mutex.WaitOne();
            // Uses the caller's object, not the stored one, unlike Export(targets).
            TestRecord item = null;
            bool append = false;
            try
            {
                for (int idx = 0; idx < targets.Length; ++idx)
                {
                    int index = this.records.IndexOf(targets[idx]);

                    if (index >= 0)
                    {
                        item = targets[idx] as TestRecord;
                        // Root records are always exported. A non-root record is exported only
                        // when it is manually selected, and that flag is then cleared.
                        if (!item.IsRoot)
                        {
                            if (!item.IsSelectedManually) { continue; }

                            item.IsSelectedManually = false;
                        }

                        TestResultRecord bound = this.GetBoundFor(item);

                        bound.ResultProfile.Modify(item);

                        // Append is false for the first export and true for every export after it.
                        exportMethod(bound, append);

                        append = true;
                    }
                }
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }

        /// <inheritdoc/>
        public PackageTransporter Export(ITestRecord[] targets)
        {
            Throw.ForNullItem(targets);

            this.mutex.WaitOne();

            try
            {
                // Missing targets are skipped; each found record's module is packed into one
                // package.
                TestDataSetPackage package = new TestDataSetPackage();

                for (int idx = 0; idx < targets.Length; ++idx)
                {
                    int index = this.records.IndexOf(targets[idx]);

                    if (index >= 0)
                    {
                        TestRecord item = (TestRecord)this.records[index];
                        TestResultRecord bound = this.GetBoundFor(item);

                        bound.ResultProfile.Modify(item);
                        package.AddTestData(bound.Pack());
                    }
                }

                // The transporter wraps every packed test data entry added above.
                return package.CreateTransporter();
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns two totals, file size at index 0 and directory size at index 1, summed over all
        /// targets. An empty array gives [0, 0].
        /// </summary>
        List<long> ITestRecordHeap.GetFileSize(ITestRecord[] targets)
        {
            long totalFileSize, totalDirSize;
            totalFileSize = totalDirSize = 0;
            List<long> list = new List<long>();

            this.mutex.WaitOne();
            try
            {
                for (int idx = 0; idx < targets.Length; ++idx)
                {
                    int index = this.records.IndexOf(targets[idx]);

                    if (index < 0)
                    {
                        // Unlike the export methods, a missing target aborts the whole sum.
                        throw new MissingTestRecordException((targets[idx] is TestRecord) ? targets[idx] as TestRecord : new TestRecord(targets[idx]));
                    }

                    TestRecord item = (TestRecord)this.records[index];
                    TestResultRecord bound = this.GetBoundFor(item);

                    bound.ResultProfile.Modify(item);
                    List<long> sizeList = bound.GetFileSize();

                    // Reads index 0 as file size and index 1 as directory size from the module's
                    // list.
                    totalFileSize += sizeList[0];
                    totalDirSize += sizeList[1];
                        }
                // The returned list holds exactly these two entries.
                list.Add(totalFileSize);
                list.Add(totalDirSize);
                return list;
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Same shape as GetFileSize, but sums the sizes of each record's children.
        /// </summary>
        List<long> ITestRecordHeap.GetChildrenFileSize(ITestRecord[] targets)
        {
            long totalFileSize, totalDirSize;
            totalFileSize = totalDirSize = 0;
            List<long> list = new List<long>();

            this.mutex.WaitOne();

            try
            {
                for (int idx = 0; idx < targets.Length; ++idx)
                {
                    int index = this.records.IndexOf(targets[idx]);

                    if (index < 0)
                    {
                        throw new MissingTestRecordException((targets[idx] is TestRecord) ? targets[idx] as TestRecord : new TestRecord(targets[idx]));
                    }

                    TestRecord item = (TestRecord)this.records[index];
                    TestResultRecord bound = this.GetBoundFor(item);

                    bound.ResultProfile.Modify(item);
                    List<long> sizeList = bound.GetChildrenFileSize();

                    totalFileSize += sizeList[0];
                    totalDirSize += sizeList[1];
                }
                list.Add(totalFileSize);
                list.Add(totalDirSize);
                return list;
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Adds each record's own sizes to its children's, for example 10 own plus 30 children
        /// gives 40 for that record.
        /// </summary>
        List<long> ITestRecordHeap.GetTotalFileSize(ITestRecord[] targets)
        {
            long totalFileSize, totalDirSize;
            totalFileSize = totalDirSize = 0;
            List<long> list = new List<long>();
            this.mutex.WaitOne();

            try
            {
                for (int idx = 0; idx < targets.Length; ++idx)
                {
                    int index = this.records.IndexOf(targets[idx]);

                    if (index < 0)
                    {
                        throw new MissingTestRecordException((targets[idx] is TestRecord) ? targets[idx] as TestRecord : new TestRecord(targets[idx]));
                    }

                    TestRecord item = (TestRecord)this.records[index];
                    TestResultRecord bound = this.GetBoundFor(item);

                    bound.ResultProfile.Modify(item);
                    List<long> sizeListParent = bound.GetFileSize();
                    List<long> sizeListChildren = bound.GetChildrenFileSize();
                    totalFileSize += sizeListParent[0] + sizeListChildren[0];
                    totalDirSize += sizeListParent[1] + sizeListChildren[1];
                }
                list.Add(totalFileSize);
                list.Add(totalDirSize);
                return list;
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Missing records throw MissingTestRecordException; otherwise this returns the bound
        /// module's last write time.
        /// </summary>
        DateTime ITestRecordHeap.GetLastWriteTime(ITestRecord testRecord)
        {
            this.mutex.WaitOne();

            try
            {
                int index = this.records.IndexOf(testRecord);

                if (index < 0)
                {
                    throw new MissingTestRecordException((testRecord is TestRecord) ? testRecord as TestRecord : new TestRecord(testRecord));
                }

                TestRecord item = (TestRecord)this.records[index];
                TestResultRecord bound = this.GetBoundFor(item);

                bound.ResultProfile.Modify(item);

                DateTime time = bound.GetLastWriteTime();

                return time;
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }
        #endregion

        #region Protected Method
        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            // The handles are closed only on explicit disposal.
            if (disposing)
            {
                this.mutex.Close();
                this.changed.Close();
            }

            base.Dispose(disposing);
        }

        /// <inheritdoc/>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Clears any signal left over from initialization, so waiters see only later changes.
            this.changed.Reset();
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Resolves the backing TestResultRecord from the record's key, turning
        /// ModuleNotFoundException into MissingTestRecordException.
        /// </summary>
        private TestResultRecord GetBoundFor(TestRecord record)
        {
            try
            {
                return (TestResultRecord)new ModuleBinding(record.Key).FunctionModule;
            }
            catch (ModuleNotFoundException ex)
            {
                // Keeps the original exception as the inner one.
                throw new MissingTestRecordException(record, ex);
            }
        }

        /// <summary>
        /// Keeps the grace most recently deleted unpreserved records and discards the rest;
        /// preserved records are never counted or removed. For example, with grace 2 and four
        /// unpreserved records deleted at t1 &lt; t2 &lt; t3 &lt; t4, the sorted order is t4, t3,
        /// t2, t1, so t2 and t1 are discarded and 4 is returned.
        /// </summary>
        private int Drain()
        {
            List<TestRecord> candidates = new List<TestRecord>();

            // The outer test compares grace with all records, preserved ones included; if grace
            // exceeds that count, nothing is examined and 0 is returned.
            if (this.grace <= this.records.Count)
            {
                // Filter sinkers here.
                for (int idx = 0; idx < this.records.Count; ++idx)
                {
                    TestRecord item = (TestRecord)this.records[idx];

                    if (!item.Preserved)
                    {
                        candidates.Add(item);
                    }
                }

                // Nothing is trimmed when the unpreserved records fit within grace; returning 0
                // here lets callers skip saving.
                if (this.grace >= candidates.Count)
                {
                    // Do not drain if candidates are less than count of grace.
                    return 0;
                }

                // Sorts newest DeleteTime first, so the oldest fall past the grace index.
                candidates.Sort(CompareByDeleteTime);

                for (int candidateIdx = 0; candidateIdx < candidates.Count; ++candidateIdx)
                {
                    // Positions grace and beyond are discarded; with grace 0, every unpreserved
                    // record goes.
                    if (this.grace <= candidateIdx)
                    {
                        this.Discard(candidates[candidateIdx]);
                    }
                }
            }

            // Returns the number of candidates, not the number discarded; after the early exit
            // above, this is greater than 0 only when something was discarded.
            return candidates.Count;
        }

        /// <summary>
        /// The arguments are compared in reverse order, which gives descending DeleteTime order.
        /// </summary>
        private static int CompareByDeleteTime(TestRecord candidateA, TestRecord candidateB)
        {
            return candidateB.DeleteTime.CompareTo(candidateA.DeleteTime);
        }

        /// <summary>
        /// Deletes the backing module and removes the summary from records; heaping is not touched.
        /// </summary>
        private void Discard(TestRecord record)
        {
            try
            {
                TestResultRecord bound = this.GetBoundFor(record);

                bound.Remove();
            }
            catch (MissingTestRecordException)
            {
                // Can ignore it.
            }
            finally
            {
                // Removed from the list even when the module is missing or its removal throws.
                this.records.Remove(record);
            }
        }

        /// <summary>
        /// Rebinds a suite's data set, and the setup when one is given, to the stored result
        /// module, then refreshes the summary.
        /// </summary>
        private void Modify(AnalysisSuite suite, TestSetup setup)
        {
            Throw.ForNull(suite);

            this.mutex.WaitOne();

            var t = LibraryManager.BeginTransaction();

            try
            {
                // Builds a probe from the store key so that IndexOf can match the stored record.
                TestRecord key = new TestRecord(suite.StoreKey);

                int index = this.records.IndexOf(key);

                if (index < 0)
                {
                    return;
                }

                TestRecord current = (TestRecord)this.records[index];
                TestResultRecord bound = this.GetBoundFor(current);

                bound.ResultProfile.Modify(current);

                // Without a setup, only the data set is rebound before saving.
                if (setup == null)
                {
                    bound.RebindDataSet(suite).Save();
                }
                else
                {
                    bound.RebindDataSet(suite).RebindSetup(setup).Save();
                }

                // Replaces the list entry with a new summary taken from the saved module.
                this.records[index] = (TestRecord)(current = bound.ToTestRecord());

                // Points the suite at the key of the refreshed summary so that later Find and
                // Modify calls locate it.
                suite.SetStoreKey(current.Key);

                SecureChange();
            }
            catch (FunctionLibraryException)
            {
                t.Rollback();
                throw;
            }
            finally
            {
                t.Commit();
                
                this.mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns the stored instance matching the suite's store key, or null.
        /// </summary>
        private TestRecord Find(AnalysisSuite suite)
        {
            Throw.ForNull(suite);

            this.mutex.WaitOne();

            try
            {
                int index = this.records.IndexOf(new TestRecord(suite.StoreKey));
                TestRecord found = (index < 0) ? null : (TestRecord)this.records[index];

                return found;
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Marks the module modified and signals waiters without persisting anything.
        /// </summary>
        private void AssertChange()
        {   
            NotifyModification();

            this.changed.Set();
        }

        /// <summary>
        /// Marks the module modified, saves it inside its own transaction (nested in the caller's)
        /// and signals Changed only if the save succeeds.
        /// </summary>
        private void SecureChange()
        {
            var t = LibraryManager.BeginTransaction();

            try
            {
                NotifyModification();

                base.Save();
                
                // Placed after the save, so a failed save never releases waiters.
                this.changed.Set();
            }
            catch (FunctionLibraryException)
            {
                t.Rollback();
                throw;
            }
            finally
            {
                t.Commit();
            }
        }

        /// <summary>
        /// Writes the records to a temp file as consecutive TestRecord arrays, then zips that file
        /// into memory under compressionEntry.
        /// </summary>
        private byte[] CompressBinaryFormattedRecords()
        {
            // GetTempFileName creates an empty file, which is why FileMode.Open succeeds.
            using (Stream s = new AutoFileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite))
            {
                var f = CreateTestRecordFormatter();

                const int units = binaryFormattingTestRecordUnit;

                TestRecord[] t = new TestRecord[units];

                // The Length test forces one pass when the list is empty, so an empty array is
                // written and the stream always holds at least one array.
                for (int n = 0; (n < this.records.Count) || (s.Length == 0);)
                {
                    int remain = this.records.Count - n;
                    // Reuses the 256-element buffer for full chunks and allocates an exact-size
                    // array for the last one. For example, 600 records give chunks of 256, 256 and
                    // 88.
                    TestRecord[] u = (t.Length < remain) ? t : new TestRecord[remain];

                    this.records.CopyTo(n, u, 0, u.Length); n += u.Length;

                    // Each chunk is a separate serialized graph, which the loader reads back one
                    // after another.
                    f.Serialize(s, u);
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    s.Position = 0;

                    // Compresses from the start of the file into the memory stream.
                    new ZipCompressor().Compress(s, ms, compressionEntry);

                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Reverses CompressBinaryFormattedRecords: unzips the entry, then appends each
        /// deserialized array in order.
        /// </summary>
        private void DecompressBinaryFormattedRecords(byte[] value)
        {
            using (MemoryStream ms = new MemoryStream(value))
            {
                using (Stream s = new AutoFileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite))
                {
                    // Extracts the named entry into the temp file, which is then read from its
                    // start.
                    new ZipCompressor().Decompress(ms, compressionEntry, s);
                    
                    s.Position = 0;

                    var f = CreateTestRecordFormatter();

                    // The old list is cleared only after decompression succeeds.
                    this.records.Clear();

                    // Reads arrays until the end of the stream, so any number of chunks is
                    // restored in the order written.
                    while (s.Position < s.Length)
                    {
                        var u = (TestRecord[])f.Deserialize(s);
                        
                        this.records.AddRange(u);
                    }
                }
            }
        }

        /// <summary>
        /// Serialization and deserialization both build the formatter here, so the stream is read
        /// with the same settings it was written with.
        /// </summary>
        private static BinaryFormatter CreateTestRecordFormatter()
        {
            var context = new StreamingContext(StreamingContextStates.All);
            var selector = new SurrogateSelector();

            // TestRecord instances are written and read through this surrogate, not through their
            // default serialization.
            selector.AddSurrogate(typeof(TestRecord), context, new TestRecord.SerializationSurrogate());

            var formatter = new BinaryFormatter(selector, context);

            // Sets how type names are written in the stream, for both writing and reading.
            formatter.TypeFormat = FormatterTypeStyle.XsdString;

            return formatter;
        }

        /// <summary>
        /// Builds summaries from every TestResultRecord module instance the library enumerates,
        /// skipping instances of any other type.
        /// </summary>
        private static ArrayList CollectTestResults()
        {
            try
            {
                ArrayList records = new ArrayList();

                // Modules that do not cast to TestResultRecord are skipped.
                foreach (IFunctionModule module in LibraryManager.EnumerateModuleInstances(typeof(TestResultRecord)))
                {
                    TestResultRecord rr = module as TestResultRecord;

                    if (rr != null)
                    {
                        records.Add(rr.ToTestRecord());
                    }
                }

                return records;
            }
            catch (Exception)
            {
                // Any failure gives an empty list, not a partial one.
                return new ArrayList();
            }
        }
        #endregion
    }
}
