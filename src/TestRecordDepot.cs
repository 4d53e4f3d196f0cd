/*
 * Keeps exported test result files in one directory, giving each file a unique, conformed name and
 * recording it in a text index and an HTML index. CreateStream and GetFileNameForCSVExport both
 * lock the depot, create the directory on demand and pick a free name through SecureFileName;
 * CreateStream also opens the file and then calls Index. Index writes the new entry followed by
 * the old index.txt into a temporary file, rebuilds index.html from it, and then replaces
 * index.txt with it, so the newest entry comes first. The redirection flag appends "-s" to the
 * labels written after it is set.
 */
using System;
using System.IO;
using Agilent.B1500.Test.Products.ServiceInterface;
using Agilent.B1500.Transport.CSVExport.ServiceInterface;

namespace Agilent.B1500.Test.Products
{
    /// <summary>
    /// Provides a specific storage media with directory structure for
    /// test result record exporter to store result data.
    /// </summary>
    public class TestRecordDepot
        : ITestRecordDepot
    {
        #region Construction {} Disposition



        /// <summary>
        /// Initializes attributes with the given path.
        /// </summary>
        /// <param name="path">a non-empty path string.</param>
        public TestRecordDepot(string path)
        {
            // Only characters the platform forbids in paths are rejected here; the directory
            // itself is not created until a file is requested.
            if (!TestRecordDepotTraits.PathName.TestCompliance(path))
            {
                throw new InvalidAutoExportPathException(path);
            }

            this.directory = new DirectoryInfo(path);
        }

        #endregion

        #region Public interface

        /// <summary>
        /// Gets the path string to this depot.
        /// </summary>
        public string DirectoryPath
        {
            get { return this.directory.FullName;}
        }
        #endregion

        #region ITestRecordDepot Members



        /// <summary>
        /// Conforms a file name to meet with the depot rules.
        /// </summary>
        /// <param name="formatter">a non-null text relay.</param>
        /// <param name="record">a non-null test result object.</param>
        /// <returns>the conformation result.</returns>
        public string Conform(TestRecordFormatter formatter, ITestRecord record)
        {
            Throw.ForNullArgs(formatter, record);

            // Applies the formatter's text and then the FileName rules, without adding an
            // extension or checking for files that already exist.
            return TestRecordDepotTraits.FileName.Conform(formatter.Format(record));
        }

        /// <summary>
        /// Creates a non-null file as specified.
        /// </summary>
        /// <param name="formatter">a non-null text relay.</param>
        /// <param name="record">a non-null test result object.</param>
        /// <param name="extension">a non-null file name extension.</param>
        /// <returns>a non-null readable file.</returns>
        public FileStream CreateStream(TestRecordFormatter formatter, ITestRecord record, string extension)
        {
            Throw.ForNullArgs(formatter, record, extension);

            // The extension is checked with the file name rules, so "csv" and ".csv" pass, while
            // one containing a separator or '?' is rejected before any disk work.
            if (!TestRecordDepotTraits.FileName.TestCompliance(extension))
            {
                throw new InvalidAutoExportFileExtensionException(extension);
            }

            // The lock keeps directory creation, name choice, file creation and the index rewrite
            // together, so two exports through this depot cannot pick the same free name or
            // interleave their index updates.
            lock (this)
            {
                SecureDirectory();

                string fileName = SecureFileName(formatter, record, extension);

                string path = Path.Combine(directory.FullName, fileName);
                try
                {
                    // FileMode.Create would overwrite an existing file, but SecureFileName has
                    // already picked a name that was not on disk.
                    FileStream stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
                    try
                    {
                        // If indexing fails, the stream is closed before the exception moves on,
                        // because the caller never receives the stream to close it.
                        Index(record, fileName);
                    }
                    catch
                    {
                        stream.Close();

                        throw;
                    }

                    return stream;
                }
                catch (SystemException exc)
                {
                    // A SystemException from opening the file or from indexing is reported under
                    // the full file path.
                    throw new AutoExportFileCreationException(path, exc);
                }
            }
        }
        #endregion
	
        #region Tools



        /// <summary>
        /// Secures the directory to which is the relative path of the root.
        /// </summary>
        private void SecureDirectory()
        {
            try
            {
                // DirectoryInfo.Create also creates missing parent directories and does nothing if
                // the directory already exists.
                directory.Create();
            }
            catch (SystemException exc)
            {
                throw new AutoExportPathCreationException(directory.FullName, exc);
            }

            // A directory that is still absent after Create raises the same exception type, this
            // time without an inner cause.
            if (!directory.Exists)
            {
                throw new AutoExportPathCreationException(directory.FullName);
            }
        }

        /// <summary>
        /// Secures the file name to which is the name under the specified directory,
        /// and indexes the new file in given result object.
        /// </summary>
        /// <param name="formatter">a non-null text relay.</param>
        /// <param name="record">a non-null test result object.</param>
        /// <param name="extension">a non-null file name extension.</param>
        /// <returns></returns>
        private string SecureFileName(TestRecordFormatter formatter, ITestRecord record, string extension)
        {
            // Builds and conforms the name exactly as Conform does.
            string fileName = TestRecordDepotTraits.FileName.Conform(formatter.Format(record));

            extension = PrefixPeriod(extension);
            string file = fileName + extension;

            // Revisions start at 2 so the unnumbered file counts as the first: if "Id-Vg.csv"
            // exists the result is "Id-Vg-2.csv", and if that exists too, "Id-Vg-3.csv".
            int revision = 2;
            while (File.Exists(Path.Combine(directory.FullName, file)))
            {
                file = fileName + TestRecordDepotTraits.Record.SerialPrefix + revision + extension;
                ++revision;
            }

            return file;
        }

        private string PrefixPeriod(string value)
        {
            const char PERIOD = '.';

            // IndexOf returns 0 only when the value already starts with a period, so "csv" becomes
            // ".csv" and ".csv" stays as it is; an empty value becomes ".".
            return value.IndexOf(PERIOD) == 0 ? value : PERIOD + value;
        }

        /// <summary>
        /// Indexes specified file in specified result
        /// object.
        /// </summary>
        /// <param name="record">a non-null test result object.</param>
        /// <param name="file">a non-null file.</param>
        public void Index(ITestRecord record, string file)
        {
            // The new index is built in a randomly named file in the same directory and only then
            // swapped in for index.txt, so the old index stays readable while the new one is
            // written.
            string temporaryIndexFile = Path.Combine(directory.FullName, Path.GetRandomFileName());
            // This overload returns only after its using block has closed the temporary file, so
            // the file is complete and no longer open when it is moved.
            Index(temporaryIndexFile, record, file);

            string indexFile = Path.Combine(directory.FullName, TestRecordDepotTraits.Index.Text.FileName);
            try
            {
                // File.Delete does not throw when index.txt is missing, as on the first export;
                // the delete has to come first because File.Move fails when the target already
                // exists.
                File.Delete(indexFile);
                File.Move(temporaryIndexFile, indexFile);
            }
            catch (SystemException exc)
            {
                throw new AutoExportIndexCreationException(indexFile, exc);
            }
        }
        
        /// <summary>
        /// One stream serves both steps: the text entries are written to it, and then it is rewound
        /// and read back to build index.html.
        /// </summary>
        private void Index(string path, ITestRecord record, string file)
        {
            try
            {
                // Text
                using (FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    WriteIndexText(stream, record, file);

                    // HTML

                    stream.Position = 0;

                    // The rewind just above is needed because writing leaves the position at the
                    // end, where the reader would find no lines.
                    CreateIndexHtml(stream);
                }
            }
            catch (SystemException exc)
            {
                throw new AutoExportIndexCreationException(path, exc);
            }
        }

        /// <summary>
        /// Writes one line (label, separator, file name) and then appends every byte of the current
        /// index.txt after it, so entries run newest first.
        /// </summary>
        private void WriteIndexText(FileStream stream, ITestRecord record, string file)
        {
            // append new record
            StreamWriter writer = new StreamWriter(stream);
            string customName = record.ToString();
            // With redirection set, the label gets "-s" appended, so "Id-Vg" is listed as
            // "Id-Vg-s".
            if (bRedirection)
            {
                customName += "-s";
            }
            writer.WriteLine(customName + TestRecordDepotTraits.Index.Text.Separator + file);
            // The writer buffers text. Flushing puts the new line on the stream before
            // AppendIndexText writes raw bytes, which would otherwise land ahead of it.
            writer.Flush();

            // reload files
            AppendIndexText(stream);
        }

        /// <summary>
        /// Copies index.txt onto the end of oStream in chunks of streamBufferSize bytes.
        /// OpenOrCreate leaves an empty index.txt if none existed, so the first export copies
        /// nothing.
        /// </summary>
        private void AppendIndexText(FileStream oStream)
        {
            string indexFile = Path.Combine(directory.FullName, TestRecordDepotTraits.Index.Text.FileName);
            try
            {
                using (FileStream logStream = new FileStream(indexFile, FileMode.OpenOrCreate, FileAccess.Read))
                {
                    byte[] buffer = new byte[streamBufferSize];
                    int readCount = 0;
                    while ((readCount = logStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        oStream.Write(buffer, 0, readCount);
                    }
                }
            }
            catch (SystemException exc)
            {
                throw new AutoExportIndexCreationException(indexFile, exc);
            }
        }

        private void CreateIndexHtml(FileStream stream)
        {
            // index.html is rewritten in full from the lines on the stream each time, never
            // appended to.
            string htmlFile = Path.Combine(directory.FullName, TestRecordDepotTraits.Index.Html.FileName);
            try
            {
                using (StreamWriter writer = new StreamWriter(htmlFile))
                {
                    BeginIndexHtml(writer);

                    try
                    {
                        StreamReader reader = new StreamReader(stream);

                        string record;
                        string file;
                        for (string line = reader.ReadLine();
                            line != null; line = reader.ReadLine())
                        {
                            // A line without the separator is skipped and does not end the
                            // listing.
                            if (!ParseIndexText(line, out record, out file))
                                continue;

                            WriteIndexHtml(writer, record, file);
                        }
                    }
                    finally
                    {
                        // The closing tags are written even if reading the entries fails, before
                        // the exception propagates.
                        EndIndexHtml(writer);
                    }
                }
            }
            catch (SystemException exc)
            {
                throw new AutoExportIndexCreationException(htmlFile, exc);
            }
        }

        /// <summary>
        /// Splits at the first separator: "Id-Vg\t-&gt;\tId-Vg.csv" gives record "Id-Vg" and file
        /// "Id-Vg.csv". Without a separator, both outputs are null and false is returned.
        /// </summary>
        private bool ParseIndexText(string line, out string record, out string file)
        {
            const string SEPARATOR = TestRecordDepotTraits.Index.Text.Separator;

            int index = line.IndexOf(SEPARATOR);

            if (index < 0)
            {
                record = null;
                file = null;

                return false;
            }

            record = line.Substring(0, index);
            file = line.Substring(index + SEPARATOR.Length);

            return true;
        }

        private void BeginIndexHtml(StreamWriter writer)
        {
            // Opens the page and the table; each WriteIndexHtml row and EndIndexHtml's closing
            // tags complete them.
            writer.WriteLine(@"<html><body><b><u>User Information</u></b><br>Selections checked in the Identification section and/or the Setup data 
                                            section may be saved to the xxx-s file. Where, xxx indicates the file name
                                            of the test result data.For example, the Id-Vg[(19);2008_02_18 16_54_17]-s.csv 
                                            file stores the selections associated with the test result data
                                            Id-Vg[(19);2008_02_18 16_54_17].csv<table>");
        }

        private void WriteIndexHtml(StreamWriter writer, string record, string file)
        {
            // Each row links to the file by its bare name, which resolves inside the depot
            // directory, with '#' escaped; the label is written unchanged.
            writer.WriteLine(
                "<tr><td><a href=\""
                + TestRecordDepotTraits.Index.Html.Href.EscapeMetaChars(file) + "\""
                + ">"
                + record
                + "</a></td></tr>");
        }

        private void EndIndexHtml(StreamWriter writer)
        {
            writer.WriteLine("</table></body></html>");
        }

        /// <summary>
        /// Picks a free full path for an export the same way CreateStream does, under the same
        /// lock, using the extension from TestResultManager. It creates no file and writes no index
        /// entry.
        /// </summary>
        public string GetFileNameForCSVExport(TestRecordFormatter formatter, ITestRecord record)
        {
            string fileName = string.Empty;
            string extension = TestResultManager.GetExtension();
            
            Throw.ForNullArgs(formatter, record);
            lock (this)
            {
                SecureDirectory();
                string file = SecureFileName(formatter, record, extension);
                fileName = Path.Combine(directory.FullName, file);
            }
            
            return fileName;
        }

        /// <summary>
        /// Affects only index entries written after the call; existing lines keep their labels.
        /// </summary>
        public void SetRedirectionFlag(bool bFlag)
        {
            bRedirection = bFlag;
        }
        #endregion
		
        #region Fields



        /// <summary>
        /// Chunk size in bytes for copying the old index into the new one.
        /// </summary>
        const int streamBufferSize = 4096;

        const string strUserInfo = @"Selections checked in the Identification section and/or the Setup data 
                                            section may be saved to the xxx-s file. Where, xxx indicates the file name
                                            of the test result data.For example, the Id-Vg[(19);2008_02_18 16_54_17]-s.csv 
                                            file stores the selections associated with the test result data
                                            Id-Vg[(19);2008_02_18 16_54_17].csv";

        /// <summary>
        /// Root of the depot. The DirectoryInfo object is made in the constructor, but the
        /// directory on disk is created only by SecureDirectory.
        /// </summary>
        DirectoryInfo directory;
        //Id-Vg1(19).csv->data
        //Id-Vg1(19)-s.csv->setting
        bool bRedirection;
        #endregion
    }
}
