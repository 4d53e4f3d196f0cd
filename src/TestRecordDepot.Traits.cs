/*
 * Holds the naming rules the test record depot applies to its export folder: the file names of the
 * text and HTML indexes, the separator between a record's label and its file, the serial suffix
 * for duplicate names, and character checks for file and path names. FileName builds its set of
 * rejected characters once, in a static constructor. TestCompliance checks a name against that
 * set, and Conform rewrites a name so that it passes. Href escapes characters that would change
 * the meaning of a link.
 */
using System;
using System.IO;
using System.Text;

namespace Agilent.B1500.Test.Products
{
    public class TestRecordDepotTraits
    {
        #region Construction



        public TestRecordDepotTraits()
        { }
        #endregion

        #region Index file



        public class Index
        {
            #region Construction {} Disposition



            // nothing
            #endregion



            #region Text file



            public class Text
            {
                #region Construction {} Disposition



                // nothing
                #endregion

                public const string FileName = "index.txt";
                /// <summary>
                /// Each line of the text index is the record label, then this separator, then the
                /// file name. The depot splits each line at the first occurrence of the separator,
                /// so a label that contains it would be split at the wrong place.
                /// </summary>
                public const string Separator = "\t->\t";
            }
            #endregion

            #region Html file



            public class Html
            {
                #region Construction {} Disposition



                // nothing
                #endregion

                #region Public attributes



                public const string FileName = "index.html";
                #endregion



                #region Href item



                public class Href
                {
                    #region Meta characters



                    // for escaping inside
#pragma warning disable 169
                    public const string MetaChars = "#";
#pragma warning restore
                    #endregion

                    /// <summary>
                    /// Replaces each character of MetaChars with a percent sign and its lowercase
                    /// hex code. So '#' becomes "%23", and a file named "a#1.csv" is linked as
                    /// "a%231.csv" instead of starting a URL fragment.
                    /// </summary>
                    public static string EscapeMetaChars(string value)
                    {
                        for (int index = 0;
                            index < MetaChars.Length; ++index)
                        {
                            char c = MetaChars[index];

                            value = value.Replace(c.ToString(), "%" + ((int)c).ToString("x"));
                        }

                        return value;
                    }
                }
                #endregion
            }
            #endregion
        }
        #endregion
        #region Record file



        public class Record
        {
            /// <summary>
            /// Placed between a name and its revision number when the name is already taken, giving
            /// "name-2.csv", then "name-3.csv".
            /// </summary>
            public const string SerialPrefix = "-";

            /// <summary>
            /// Used for CSV export to replace the invalid chars in data's name
            /// </summary>
            public const Char AltPathChar = '_';
        }
        #endregion
        #region File name



        public class FileName
        {
            /// <summary>
            /// Builds Exceptions from the platform's invalid path characters, plus the volume and
            /// directory separators and the '?' and '*' wildcards. Set drops control characters
            /// because TestCompliance and Conform handle those separately through char.IsControl.
            /// </summary>
            static FileName()
            {
                StringBuilder exceptions = new StringBuilder();

                // characters from system
                foreach (char invalidPathChar in Path.GetInvalidPathChars())
                {
                    Set(exceptions, invalidPathChar);
                }

                Set(exceptions, Path.VolumeSeparatorChar);
                Set(exceptions, Path.DirectorySeparatorChar);
                Set(exceptions, Path.AltDirectorySeparatorChar);

                Set(exceptions, '?');
                Set(exceptions, '*');

                FileName.Exceptions = exceptions.ToString();
            }

            /// <summary>
            /// Returns false at the first character that is in Exceptions or is a control
            /// character; an empty string passes.
            /// </summary>
            public static bool TestCompliance(string value)
            {
                Throw.ForNull(value);

                foreach (char c in value)
                {
                    if (Exceptions.IndexOf(c) >= 0 || char.IsControl(c))
                    {
                        return false;
                    }
                }

                return true;
            }

            public static string Conform(string value)
            {
                Throw.ForNull(value);

                // Trimming comes first, so leading and trailing whitespace, tabs included, is
                // dropped instead of being replaced.
                value = value.Trim();

                foreach (char c in Exceptions)
                {
                    // Each rejected character becomes an underscore, so on Windows "a:b/c" becomes
                    // "a_b_c".
                    value = value.Replace(c, '_');
                }

                for (int index = 0; index < value.Length;)
                {
                    char c = value[index];

                    if (char.IsControl(c))
                    {
                        value = value.Replace(c.ToString(), null);
                    }
                    else
                    {
                        ++index;
                    }
                }

                return value;
            }

            /// <summary>
            /// Adds c only if it is not a control character and is not already present, which keeps
            /// Exceptions free of duplicates.
            /// </summary>
            private static void Set(StringBuilder exceptions, char c)
            {
                if (!char.IsControl(c))
                {
                    if (exceptions.ToString().IndexOf(c) < 0)
                    {
                        exceptions.Append(c);
                    }
                }
            }

            public static readonly string Exceptions;
        }
        #endregion
        #region Path name



        public class PathName
        {
            /// <summary>
            /// Only characters from Path.GetInvalidPathChars are rejected, so separators, volume
            /// colons and wildcards pass and full paths are accepted.
            /// </summary>
            public static bool TestCompliance(string value)
            {
                foreach (char c in Path.GetInvalidPathChars())
                {
                    if (value.IndexOf(c) >= 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }
        #endregion
    }
}
