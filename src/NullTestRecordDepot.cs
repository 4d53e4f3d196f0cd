using System.IO;

namespace Agilent.B1500.Test.Products {
	/// <summary>
	/// 構造格納先として、何も指定されていないときに機能するクラスを提供します。
	/// </summary>
	/// <remarks>
	/// <para>
	/// <see cref="NullTestRecordDepot"/>クラスは、<see cref="ITestRecordDepot"/>を実装し、
	/// 構造格納先として、何も指定されていないときに機能するクラスです。
	/// 構造格納先は示されず、また、ストリームの取得を試みると<see cref="ServiceInterface.NoAutoExportPathException"/>
	/// がスローされます。
	/// </para>
	/// </remarks>
	public class NullTestRecordDepot : ITestRecordDepot {
		#region Constructor

		/// <summary>
		/// <see cref="NullTestRecordDepot"/>クラスの新しいインスタンスを初期化します。
		/// </summary>
		public NullTestRecordDepot() {

		}
		#endregion

		#region Method

		/// <summary>
		/// 常にstring.Empty
		/// </summary>
		public string DirectoryPath {
			// There is no export directory, so callers get an empty path rather than null.
			get { return string.Empty; }
		}

		/// <summary>
		/// 指定した記録を書式化し、ファイル名として適合させた<see cref="string"/>を返します。
		/// </summary>
		/// <param name="formatter">記録を書式化するフォーマッタ</param>
		/// <param name="record">ファイル名の元となる記録</param>
		/// <returns>ファイル名</returns>
		public string Conform(TestRecordFormatter formatter, Agilent.B1500.Test.Products.ServiceInterface.ITestRecord record) {
			Throw.ForNullArgs(formatter, record);
			// File names can still be produced without a directory, because only the formatter and
			// the file name rules are involved.
			return TestRecordDepotTraits.FileName.Conform(formatter.Format(record));

		}

		/// <summary>
		/// 常に<see cref="ServiceInterface.NoAutoExportPathException"/>をスローします。
		/// </summary>
		/// <param name="formatter">無視されます。</param>
		/// <param name="record">無視されます。</param>
		/// <param name="extension">無視されます。</param>
		/// <returns>システムファイルストリーム</returns>
		public FileStream CreateStream(TestRecordFormatter formatter, Agilent.B1500.Test.Products.ServiceInterface.ITestRecord record, string extension) {
			// Signals that automatic export has no destination; callers must catch this rather
			// than expect a stream.
			throw new ServiceInterface.NoAutoExportPathException();
		}

		#endregion

	}

}
