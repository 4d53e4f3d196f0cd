/*
 * Holds one recorded result's fields for the record heap. The constructors build an empty record,
 * a record holding only a key, or a copy. Assign copies only the user-editable fields. Equality
 * and hashing use the key alone, and ToString builds the display name. A nested surrogate writes
 * and reads every private field for binary serialization.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Agilent.B1500.Test.Products.ServiceInterface
{
	/// <summary>
	/// A record of the heap; records are the same when their keys are, whatever their other
	/// fields hold.
	/// </summary>
	public class TestRecord : ITestRecord
	{
		#region Construction

		/// <summary>
		/// The string fields start as empty text rather than null; Key and LinkKey stay Guid.Empty
		/// and both times stay DateTime.MinValue.
		/// </summary>
		public TestRecord()
		{
			rootTestSetup = string.Empty;
			leafTestSetup = string.Empty;
			testTarget = string.Empty;
			flag = string.Empty;
			remarks = string.Empty;
			parameters = string.Empty;
		}

		/// <summary>
		/// A record that stands only for its key, for looking a record up.
		/// </summary>
		public TestRecord( Guid key ) : this()
		{
			// Because Equals compares keys only, this record matches any record with the same key,
			// for example in a collection search.
			this.key = key;
		}

		/// <summary>
		/// This constructor does not chain to this(), so string fields take the source's values as
		/// they are, null included.
		/// </summary>
		public TestRecord( ITestRecord source )
		{
			Throw.ForNull( source );

			key = source.Key;
			linkKey = source.LinkKey;
			recordTime = source.RecordTime;
			rootTestSetup = source.RootTestSetup;
			leafTestSetup = source.LeafTestSetup;
			iterationIndex = source.IterationIndex;
			isSelectedManually = source.IsSelectedManually;
			// Assign copies the six editable fields. Together with the seven lines above, all
			// thirteen fields are copied.
			Assign( source );
		}

		#endregion

		#region Properties

		public Guid Key
		{
			get { return key; }
			set { key = value; }
		}

		public Guid LinkKey
		{
			get { return linkKey; }
			set { linkKey = value; }
		}

		public DateTime RecordTime
		{
			get { return recordTime; }
			set { recordTime = value; }
		}

		/// <summary>
		/// The leaf setup's name when the result is the root one of its test, else empty.
		/// </summary>
		public string RootTestSetup
		{
			get { return rootTestSetup; }
			// The setter keeps null as given. IsRoot reads both null and empty as false.
			set { rootTestSetup = value; }
		}

		public string LeafTestSetup
		{
			get { return leafTestSetup; }
			set { leafTestSetup = value; }
		}

		public string TestTarget
		{
			get { return testTarget; }
			set { testTarget = value; }
		}

		public int IterationIndex
		{
			get { return iterationIndex; }
			set { iterationIndex = value; }
		}

		public bool Preserved
		{
			get { return preserved; }
			set { preserved = value; }
		}

		public string Flag
		{
			get { return flag; }
			set { flag = value; }
		}

		public string Remarks
		{
			get { return remarks; }
			set { remarks = value; }
		}

		public DateTime DeleteTime
		{
			get { return deleteTime; }
			set { deleteTime = value; }
		}

		public string Parameters
		{
			get { return parameters; }
			set { parameters = value; }
		}

		public bool IsRoot
		{
			// A record counts as root exactly when it has a non-empty root setup name.
			get { return !string.IsNullOrEmpty( rootTestSetup ); }
		}

		public bool IsSelectedManually
		{
			get { return isSelectedManually; }
			set { isSelectedManually = value; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Copies the fields a user edits: preservation, flag, remarks, target, delete time and
		/// parameters.
		/// </summary>
		public void Assign( ITestRecord source )
		{
			// Key, link key, record time, setup names, iteration and manual selection stay
			// untouched, so the record keeps its identity.
			Throw.ForNull( source );

			preserved = source.Preserved;
			flag = source.Flag;
			remarks = source.Remarks;
			testTarget = source.TestTarget;
			deleteTime = source.DeleteTime;
			parameters = source.Parameters;
		}

		public override bool Equals( object obj )
		{
			// Any ITestRecord implementation with the same key counts as equal, whatever its
			// class. Null, or an object that is not a record, gives false.
			ITestRecord other = obj as ITestRecord;

			return other != null && other.Key == key;
		}

		public override int GetHashCode()
		{
			// Hashing the key alone keeps the hash consistent with Equals. The key must not change
			// while the record sits in a hashed collection.
			return key.GetHashCode();
		}

		/// <summary>
		/// For example "Id-Vg[Device(19);2008/02/18 16:54:17]"; the depot conforms the characters
		/// a file name cannot hold.
		/// </summary>
		public override string ToString()
		{
			// Invariant culture fixes the digits and the "/" and ":" separators. For example, leaf
			// "Id-Vg", target "Wafer1" and iteration 2 give "Id-Vg[Wafer1(2);" followed by the
			// time and "]".
			return leafTestSetup + "[" + testTarget + "(" + iterationIndex.ToString( CultureInfo.InvariantCulture ) + ");"
				+ recordTime.ToString( "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture ) + "]";
		}

		#endregion

		#region SerializationSurrogate

		/// <summary>
		/// Writes and reads every field of a record for the heap's binary image.
		/// </summary>
		public class SerializationSurrogate : ISerializationSurrogate
		{
			public void GetObjectData( object obj, SerializationInfo info, StreamingContext context )
			{
				// The cast throws InvalidCastException for any object that is not a TestRecord.
				TestRecord record = (TestRecord)obj;

				// Each value name written here must match the name read back in SetObjectData, so
				// change both together.
				info.AddValue( "Key", record.key );
				info.AddValue( "LinkKey", record.linkKey );
				info.AddValue( "RecordTime", record.recordTime );
				info.AddValue( "RootTestSetup", record.rootTestSetup );
				info.AddValue( "LeafTestSetup", record.leafTestSetup );
				info.AddValue( "TestTarget", record.testTarget );
				info.AddValue( "IterationIndex", record.iterationIndex );
				info.AddValue( "Preserved", record.preserved );
				info.AddValue( "Flag", record.flag );
				info.AddValue( "Remarks", record.remarks );
				info.AddValue( "DeleteTime", record.deleteTime );
				info.AddValue( "Parameters", record.parameters );
				info.AddValue( "IsSelectedManually", record.isSelectedManually );
			}

			public object SetObjectData( object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector )
			{
				// Fills the instance that is passed in and returns that same instance. A value
				// name that is missing from the info makes the read throw SerializationException.
				TestRecord record = (TestRecord)obj;

				record.key = (Guid)info.GetValue( "Key", typeof( Guid ) );
				record.linkKey = (Guid)info.GetValue( "LinkKey", typeof( Guid ) );
				record.recordTime = info.GetDateTime( "RecordTime" );
				record.rootTestSetup = info.GetString( "RootTestSetup" );
				record.leafTestSetup = info.GetString( "LeafTestSetup" );
				record.testTarget = info.GetString( "TestTarget" );
				record.iterationIndex = info.GetInt32( "IterationIndex" );
				record.preserved = info.GetBoolean( "Preserved" );
				record.flag = info.GetString( "Flag" );
				record.remarks = info.GetString( "Remarks" );
				record.deleteTime = info.GetDateTime( "DeleteTime" );
				record.parameters = info.GetString( "Parameters" );
				record.isSelectedManually = info.GetBoolean( "IsSelectedManually" );

				return record;
			}
		}

		#endregion

		#region Fields

		private Guid key;
		private Guid linkKey;
		private DateTime recordTime;
		private string rootTestSetup;
		private string leafTestSetup;
		private string testTarget;
		private int iterationIndex;
		private bool preserved;
		private string flag;
		private string remarks;
		private DateTime deleteTime;
		private string parameters;
		private bool isSelectedManually;

		#endregion
	}
}
