namespace Agilent.B1500.Test.Products {
	/// <summary>
	/// 記録を一切行わない<see cref="ITestRecorder"/>を提供します。
	/// </summary>
	public class NullTestRecorder : ITestRecorder {

		#region Method

		/// <summary>
		/// 何も書き込まず、空の<see cref="TestResultRecord"/>を返します。
		/// </summary>
		/// <param name="result">無視されます。</param>
		public TestResultRecord Pile(TestResult result) {
			// A fresh empty record is returned on every call so callers never receive null.
			return new TestResultRecord();
		}

		/// <summary>
		/// 何も書き込まず、空の<see cref="TestResultRecord"/>を返します。
		/// </summary>
		/// <param name="result">無視されます。</param>
		public TestResultRecord Push(TestResult result) {
			return new TestResultRecord();
		}

		/// <summary>
		/// 何も書き込まず、空の<see cref="TestResultRecord"/>を返します。
		/// </summary>
		/// <param name="result">無視されます。</param>
		/// <param name="secure">無視されます。</param>
		public TestResultRecord Push(TestResult result, bool secure) {
			return new TestResultRecord();
		}

		#endregion

	}
}
