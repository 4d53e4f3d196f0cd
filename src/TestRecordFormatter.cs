/*
 * Turns a test record into the text used as its export file name. With customizing on and a
 * non-empty pattern it fills a composite format string; otherwise it uses the record's own
 * ToString. Arguments sit at the positions given by the TestRecordFormatItems values, so
 * placeholder {n} takes the item whose value is n.
 */
using System;
using System.Xml.Serialization;
using Agilent.B1500.InterOpModels;
using Agilent.B1500.Test.Products.ServiceInterface;

namespace Agilent.B1500.Test.Products
{
    [XmlRoot("TestRecordFormatter", Namespace = "Agilent.B1500.Test.Products")]
    public class TestRecordFormatter
        : AutoMarshalByRefObject, ITestRecordFormatter
    {
        #region Construction {} Disposition



        /// <summary>
        /// The default pattern is stored, but it is not applied until Customizing is turned on.
        /// </summary>
        public TestRecordFormatter()
            : this("{4} {0} [{3}({2}) {5}; {1}]") { }

        public TestRecordFormatter(string format)
        {
            customizing = false;
            // A null format becomes empty and any other is trimmed; Format treats an empty pattern
            // as no pattern.
            customFormat = format == null ? string.Empty : format.Trim();
        }

        #endregion

        #region Public interface



        public bool Customizing
        {
            get { return customizing; }
            set { customizing = value; }
        }

        public string CustomFormat
        {
            get { return customFormat; }
            set { customFormat = value == null ? string.Empty : value.Trim(); }
        }

        #endregion

        #region ITestRecordFormatter Members

        public string Format()
        {
            try
            {
                // With null arguments every placeholder renders as empty text, so only the literal
                // parts remain. A malformed pattern, or a placeholder index at or beyond
                // argumentCount, still raises the wrapped exception. Without customizing, the
                // result is empty.
                return customizing && customFormat.Length > 0
                    ? string.Format(customFormat, CreateNullArguments())
                    : string.Empty;
            }
            catch (FormatException exc)
            {
                throw new TestRecordFormatException(customFormat, exc);
            }
        }

        public string Format(ITestRecord record)
        {
            Throw.ForNull(record);

            try
            {
                // Any placeholder without a matching slot raises FormatException, which is
                // reported together with the pattern.
                return customizing && customFormat.Length > 0
                    ? string.Format(customFormat, CreateArguments(record))
                    : record.ToString();
            }
            catch (FormatException exc)
            {
                throw new TestRecordFormatException(customFormat, exc);
            }
        }

        #endregion

        #region Tools


        /// <summary>
        /// One slot per TestRecordFormatItems value, so any placeholder index at or above this
        /// count makes string.Format throw FormatException.
        /// </summary>
        private static readonly int argumentCount = Enum.GetValues(typeof (TestRecordFormatItems)).Length;


        private static object[] CreateArguments(ITestRecord record)
        {
            object[] arguments = new object[argumentCount];

            arguments[(int) TestRecordFormatItems.TIME] = record.RecordTime;
            arguments[(int) TestRecordFormatItems.TEST] = record.LeafTestSetup;
            arguments[(int) TestRecordFormatItems.ITER] = record.IterationIndex;
            arguments[(int) TestRecordFormatItems.TARGET] = record.TestTarget;
            arguments[(int) TestRecordFormatItems.FLAG] = record.Flag;
            arguments[(int) TestRecordFormatItems.REMARKS] = record.Remarks;
        
            return arguments;
        }

        private static object[] CreateNullArguments()
        {
            object[] arguments = new object[argumentCount];

            arguments[(int) TestRecordFormatItems.TIME] = null;
            arguments[(int) TestRecordFormatItems.TEST] = null;
            arguments[(int) TestRecordFormatItems.ITER] = null;
            arguments[(int) TestRecordFormatItems.TARGET] = null;
            arguments[(int) TestRecordFormatItems.FLAG] = null;
            arguments[(int) TestRecordFormatItems.REMARKS] = null;
        
            return arguments;
        }
        #endregion

        #region Fields

        private bool customizing;
        private string customFormat;

        #endregion
    }
}
