/*
 * Declares the contract of the heap of recorded results. It offers indexed access and paging, a
 * grace count and a frame size, and removal and modification by record or by analysis suite. It
 * also keeps a viewer filter, transfers records through package transporters, files and streams,
 * and reports file sizes and write times.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Agilent.B1500.Analysis.Methods.ServiceInterface;
using Agilent.B1500.Transport.ServiceInterface;

namespace Agilent.B1500.Test.Products.ServiceInterface
{
	/// <summary>
	/// The recorded test results, newest first.
	/// </summary>
	public interface ITestRecordHeap
	{
		/// <summary>
		/// An AutoResetEvent returns to unsignaled after releasing one waiter, so each signal wakes
		/// only one thread waiting on it.
		/// </summary>
		AutoResetEvent Changed { get; }
		int Count { get; }
		int Grace { get; set; }
		int FrameSize { get; set; }
		ITestRecord this[int index] { get; }

		/// <summary>
		/// These are method forms of the Grace and FrameSize settings that also return an int.
		/// </summary>
		int SetGrace( int value );
		int SetFrameSize( int value );
		void DiscardToGrace();
		ITestRecord[] PopHeaped();
		ITestRecord[] GetRange( int index, int count );
		void Secure();
		void Remove( ITestRecord target );
		void Remove( ITestRecord[] targets );
		void Modify( ITestRecord target );
		void Modify( ITestRecord[] targets );
		void Modify( IAnalysisSuite suite );
		void Modify( IAnalysisSuite suite, Agilent.B1500.Test.Methods.TestSetup setup );
		/// <summary>
		/// Looks a record up from an analysis suite rather than from a record or key.
		/// </summary>
		ITestRecord Find( IAnalysisSuite suite );
		ITestRecord[] ToArray();
		ITestRecordFilter RecallFilter();
		void StoreFilter( ITestRecordFilter filter );
		/// <summary>
		/// Import and Export are counterparts over a PackageTransporter. The other Export overload
		/// writes the chosen records to a file path.
		/// </summary>
		void Import( PackageTransporter transporter );
		PackageTransporter Export( ITestRecord[] targets );
		void Export( ITestRecord[] targets, string filePath );
		string[] ExportToStream( ITestRecord[] targets );

		List<long> GetFileSize( ITestRecord[] targets );
		List<long> GetChildrenFileSize( ITestRecord[] targets );
		List<long> GetTotalFileSize( ITestRecord[] targets );
		DateTime GetLastWriteTime( ITestRecord testRecord );
	}
}
