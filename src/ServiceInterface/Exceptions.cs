/*
 * Defines the exceptions of the products' service interface. Each is an NlsException whose English
 * message is built from the constructor's arguments, optionally with an inner cause. They cover
 * automatic-export failures, bad record formats, a record missing from the heap, and name clashes
 * or a missing name in on-hand setup lists.
 */
using System;
using Agilent.B1500.Nls;

namespace Agilent.B1500.Test.Products.ServiceInterface
{
	#region Automatic export

	/// <summary>
	/// An exporter failed; the cause is the inner exception.
	/// </summary>
	public class AutoExportFailureException : NlsException
	{
		/// <summary>
		/// The message reads inner.Message directly, so inner must not be null here.
		/// </summary>
		public AutoExportFailureException( Exception inner )
			: base( "Automatic export failed: " + inner.Message, inner )
		{
		}
	}

	/// <summary>
	/// Carries the path of the export file that could not be created, with the cause as the inner
	/// exception.
	/// </summary>
	public class AutoExportFileCreationException : NlsException
	{
		public AutoExportFileCreationException( string path, Exception inner )
			: base( "The export file '" + path + "' cannot be created.", inner )
		{
		}
	}

	/// <summary>
	/// Carries the path of the export index that could not be written, with the cause as the inner
	/// exception.
	/// </summary>
	public class AutoExportIndexCreationException : NlsException
	{
		public AutoExportIndexCreationException( string path, Exception inner )
			: base( "The export index '" + path + "' cannot be written.", inner )
		{
		}
	}

	public class AutoExportPathCreationException : NlsException
	{
		/// <summary>
		/// Chains to the two-argument form with no inner exception.
		/// </summary>
		public AutoExportPathCreationException( string path )
			: this( path, null )
		{
		}

		public AutoExportPathCreationException( string path, Exception inner )
			: base( "The export folder '" + path + "' cannot be created.", inner )
		{
		}
	}

	public class InvalidAutoExportPathException : NlsException
	{
		/// <summary>
		/// Chains to the two-argument form with no inner exception.
		/// </summary>
		public InvalidAutoExportPathException( string path )
			: this( path, null )
		{
		}

		public InvalidAutoExportPathException( string path, Exception inner )
			: base( "'" + path + "' is not a valid export folder.", inner )
		{
		}
	}

	public class InvalidAutoExportFileExtensionException : NlsException
	{
		/// <summary>
		/// The extension is quoted as given.
		/// </summary>
		public InvalidAutoExportFileExtensionException( string extension )
			: base( "'" + extension + "' is not a valid file name extension." )
		{
		}
	}

	public class InvalidAutoExportXsltException : NlsException
	{
		/// <summary>
		/// The XSLT path is quoted as given.
		/// </summary>
		public InvalidAutoExportXsltException( string path )
			: base( "'" + path + "' is not a valid XSLT path." )
		{
		}
	}

	public class NoAutoExportPathException : NlsException
	{
		/// <summary>
		/// Takes no arguments, because the message only states that no export folder is set.
		/// </summary>
		public NoAutoExportPathException()
			: base( "No export folder is set." )
		{
		}
	}

	public class NoAutoExportXsltException : NlsException
	{
		public NoAutoExportXsltException()
			: base( "No XSLT is set for the custom export." )
		{
		}
	}

	#endregion

	#region Record naming

	public class TestRecordFormatException : NlsException
	{
		/// <summary>
		/// Quotes the rejected format and keeps the parse failure as the inner exception.
		/// </summary>
		public TestRecordFormatException( string format, Exception inner )
			: base( "'" + format + "' is not a valid record format.", inner )
		{
		}
	}

	public class FileNameIncompatibleTestRecordFormatException : NlsException
	{
		/// <summary>
		/// The invalid characters are appended as given, after the colon.
		/// </summary>
		public FileNameIncompatibleTestRecordFormatException( string format, string invalidChars )
			: base( "The record format '" + format + "' holds one of the characters a file name cannot hold: " + invalidChars )
		{
		}
	}

	#endregion

	#region Record heap

	public class MissingTestRecordException : NlsException
	{
		/// <summary>
		/// Chains to the two-argument form with no inner exception.
		/// </summary>
		public MissingTestRecordException( TestRecord record )
			: this( record, null )
		{
		}

		/// <summary>
		/// The message names the record through its ToString. A null record concatenates as empty
		/// text.
		/// </summary>
		public MissingTestRecordException( TestRecord record, Exception inner )
			: base( "The record '" + record + "' is not in the record heap.", inner )
		{
		}
	}

	#endregion

	#region On-hand setup lists

	public class DuplicateOnhandSetupListNameException : NlsException
	{
		/// <summary>
		/// Raised for a list name that is already taken.
		/// </summary>
		public DuplicateOnhandSetupListNameException( string listName )
			: base( "An on-hand setup list named '" + listName + "' exists already." )
		{
		}
	}

	public class DuplicateOnhandSetupNameException : NlsException
	{
		/// <summary>
		/// Names both the setup and the list that already holds a setup of that name.
		/// </summary>
		public DuplicateOnhandSetupNameException( string setupName, string listName )
			: base( "The on-hand setup list '" + listName + "' holds a setup named '" + setupName + "' already." )
		{
		}
	}

	public class UnnamedOnhandSetupListExportException : NlsException
	{
		/// <summary>
		/// Takes no arguments: the list has no name to quote.
		/// </summary>
		public UnnamedOnhandSetupListExportException()
			: base( "An on-hand setup list without a name cannot be exported." )
		{
		}
	}

	#endregion
}
