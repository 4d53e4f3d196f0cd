/*
 * Holds the descriptive data of one test result and moves it between three forms: time stamps,
 * target, iteration, preservation, flag, remarks, link key, deletion time and a parameter string.
 * XML serialization sees the two main times only through their invariant-culture string
 * properties. Pack and Unpack copy most fields to and from a transport parameter pack under the
 * TestRecord keys. Modify takes over the editable fields of a service TestRecord. String setters
 * turn null into an empty string, so readers get non-null text.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using Agilent.B1500.ObjectModels;
using Agilent.B1500.Transport;
using Agilent.B1500.Test.Products.ServiceInterface;

#region Namespace Agilent.B1500.Test.Products

namespace Agilent.B1500.Test.Products
{
	// * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * *

	[XmlRoot("TestResultProfile", Namespace = "Agilent.B1500.Test.Products")]
	public class TestResultProfile :
		VolatileObject,
		ServiceInterface.ITestResultProfile
	{
		/// <summary>
		/// Defaults give an empty target, the current time as test time, iteration 1 and an empty
		/// link key.
		/// </summary>
		public TestResultProfile()
			: this( string.Empty, DateTime.Now, 1, Guid.Empty )
		{
		}

		public TestResultProfile( string targetTag, DateTime testTimeStamp, int iteration )
			: this( targetTag, testTimeStamp, iteration, Guid.Empty )
		{
		}

		public TestResultProfile( string targetTag, DateTime testTimeStamp, int iteration, Guid linkKey )
		{
			// The record time always comes from the clock, whatever testTimeStamp is passed; new
			// profiles start preserved, with empty texts and DateTime.MinValue as deletion time.
			this.timeStamp = DateTime.Now;
			this.testTarget = ( targetTag == null ) ? string.Empty : targetTag;
			this.testTimeStamp = testTimeStamp;
			this.iterationIndex = iteration;
			this.preserved = true;
			this.flag = string.Empty;
			this.remarks = string.Empty;
			this.linkKey = linkKey;
			this.deleteTimeStamp = DateTime.MinValue;
			this.parameters = string.Empty;
		}

		/// <summary>
		/// Copies every field and is used by Clone, so the clone's fields can change without
		/// touching this profile.
		/// </summary>
		protected TestResultProfile( TestResultProfile x )
			: base( x )
		{
			this.timeStamp = x.timeStamp;
			this.testTarget = x.testTarget;
			this.testTimeStamp = x.testTimeStamp;
			this.iterationIndex = x.iterationIndex;
			this.preserved = x.preserved;
			this.flag = x.flag;
			this.remarks = x.remarks;
			this.linkKey = x.linkKey;
			this.deleteTimeStamp = x.deleteTimeStamp;
			this.parameters = x.parameters;
		}

		[XmlIgnore]
		public DateTime TimeStamp
		{
			get { return timeStamp; }
			set { timeStamp = value; }
		}

		/// <summary>
		/// XML form of TimeStamp, written with the invariant culture's general pattern, which has
		/// no fraction of a second, so a save and load keeps whole seconds only; an unparsable
		/// string makes the setter throw FormatException.
		/// </summary>
		public string FormattedTimeStamp
		{
			get { return timeStamp.ToString( CultureInfo.InvariantCulture ); }
			set { timeStamp = DateTime.Parse( value, CultureInfo.InvariantCulture ); }
		}

		public string TestTarget
		{
			get { return testTarget; }
			set { testTarget = ( value == null ) ? string.Empty : value; }
		}

		[XmlIgnore]
		public DateTime TestTimeStamp
		{
			get { return testTimeStamp; }
			set { testTimeStamp = value; }
		}

		/// <summary>
		/// Same invariant-culture string form for TestTimeStamp, with the same loss of sub-second
		/// precision.
		/// </summary>
		public string FormattedTestTime
		{
			get { return testTimeStamp.ToString( CultureInfo.InvariantCulture ); }
			set { testTimeStamp = DateTime.Parse( value, CultureInfo.InvariantCulture ); }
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
			set { flag = ( value == null ) ? string.Empty : value; }
		}

		public string Remarks
		{
			get { return remarks; }
			set { remarks = ( value == null ) ? string.Empty : value; }
		}

		public Guid LinkKey
		{
			get { return linkKey; }
			set { linkKey = value; }
		}

		/// <summary>
		/// Has no string counterpart, so this class does not write it to XML, and Pack does not
		/// send it either.
		/// </summary>
		[XmlIgnore]
		public DateTime DeleteTimeStamp
		{
			get { return deleteTimeStamp; }
			set { deleteTimeStamp = value; }
		}

		public string Parameters
		{
			get { return parameters; }
			set { parameters = ( value == null ) ? string.Empty : value; }
		}
		
		public override object Clone()
		{
			return new TestResultProfile( this );
		}

		/// <summary>
		/// Copies the editable fields of a service TestRecord and returns this same instance;
		/// record time, test time, iteration index and link key keep their values. A null record
		/// throws ArgumentNullException.
		/// </summary>
		public TestResultProfile Modify( ServiceInterface.TestRecord record )
		{
			Throw.ForNull( record );

			this.Preserved = record.Preserved;
			this.Flag = record.Flag;
			this.Remarks = record.Remarks;
			this.TestTarget = record.TestTarget;
			this.DeleteTimeStamp = record.DeleteTime;
			this.parameters = record.Parameters;

			return this;
		}

		/// <summary>
		/// Writes each field at index 0 under its TransportTraits.TestRecord key, the record time
		/// as an invariant-culture string and the link key as the Guid's text. Test time and
		/// deletion time are not written, so Unpack cannot restore them.
		/// </summary>
		public void Pack( IParameterPack package )
		{
			Throw.ForNull( package );

			package.AddParameter( TransportTraits.TestRecord.RecordTime, 0, this.timeStamp.ToString( CultureInfo.InvariantCulture ) );
			package.AddParameter( TransportTraits.TestRecord.TestTarget, 0, this.testTarget );
			package.AddParameter( TransportTraits.TestRecord.IterationIndex, 0, this.iterationIndex );
			package.AddParameter( TransportTraits.TestRecord.Preservation, 0, this.preserved );
			package.AddParameter( TransportTraits.TestRecord.Flag, 0, this.flag );
			package.AddParameter( TransportTraits.TestRecord.Remarks, 0, this.remarks );
			package.AddParameter( TransportTraits.TestRecord.LinkKey, 0, this.linkKey.ToString() );

			if (this.parameters != null) {
				package.AddParameter( TransportTraits.TestRecord.Parameters, 0, this.parameters );
			}
		}

		/// <summary>
		/// Reverses Pack: a field is overwritten only when its key is present, so missing keys
		/// leave the current value in place.
		/// </summary>
		public void Unpack( IParameterPack package )
		{
			Throw.ForNull( package );

			Parameter timeStampParameter = package.Parameters[TransportTraits.TestRecord.RecordTime];
			if (timeStampParameter != null) {
				string timeValue = String.Empty;
				timeStampParameter.GetValue( ref timeValue );
				// A record time that fails to parse becomes DateTime.MinValue instead of aborting
				// the whole unpack.
				try {
					this.timeStamp = DateTime.Parse( timeValue, CultureInfo.InvariantCulture );
				}
				catch {
					this.timeStamp = DateTime.MinValue;
				}
			}
			Parameter targetParameter = package.Parameters[TransportTraits.TestRecord.TestTarget];
			if (targetParameter != null) {
				targetParameter.GetValue( ref this.testTarget );
			}
			Parameter indexParameter = package.Parameters[TransportTraits.TestRecord.IterationIndex];
			if (indexParameter != null) {
				indexParameter.GetValue( ref this.iterationIndex );
			}
			Parameter preservationParameter = package.Parameters[TransportTraits.TestRecord.Preservation];
			if (preservationParameter != null) {
				preservationParameter.GetValue( ref this.preserved );
			}
			Parameter flagParameter = package.Parameters[TransportTraits.TestRecord.Flag];
			if (flagParameter != null) {
				flagParameter.GetValue( ref this.flag );
			}
			Parameter remarksParameter = package.Parameters[TransportTraits.TestRecord.Remarks];
			if (remarksParameter != null) {
				remarksParameter.GetValue( ref this.remarks );
			}
			Parameter linkKeyParameter = package.Parameters[TransportTraits.TestRecord.LinkKey];
			if (linkKeyParameter != null) {
				string linkValue = Guid.Empty.ToString();
				linkKeyParameter.GetValue( ref linkValue );
				this.linkKey = new Guid( linkValue );
			}
			Parameter paramsParameter = package.Parameters[TransportTraits.TestRecord.Parameters];
			if (paramsParameter != null) {
				paramsParameter.GetValue( ref this.parameters );
			}
		}

		// Implementation data of member variables
		private DateTime timeStamp;
		private string testTarget;
		/// <summary>
		/// Time the test ran, given by the caller; timeStamp instead is set by the public
		/// constructors to the moment the profile was made.
		/// </summary>
		private DateTime testTimeStamp;
		private int iterationIndex;
		private bool preserved;
		private string flag;
		private string remarks;
		private Guid linkKey;
		private DateTime deleteTimeStamp;
		private string parameters;
	}
	
	// * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * *
}

#endregion
