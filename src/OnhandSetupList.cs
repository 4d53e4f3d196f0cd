/*
 * Holds a named list of on-hand test setups in a bound TestSetupSequence, along with a password
 * and a read-only flag for the softkey menu. Rename and copy lock the instance, check the sequence
 * for a clashing name, change the sequence and then Save, all inside a library transaction. The
 * Import methods rebuild or update the sequence from transport packages and collect failed setups
 * instead of stopping. The Export methods turn the sequence back into packages. Equality, ordering
 * and hashing depend on Name alone, and the nested Binding reaches a list through its module id.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Nls;
using Agilent.B1500.Scripting.Program;
using Agilent.B1500.Test.Methods;
using Agilent.B1500.Test.Methods.ApplicationTest.ServiceInterface;
using Agilent.B1500.Test.Methods.ServiceInterface;
using Agilent.B1500.Test.Products.ServiceInterface;
using Agilent.B1500.Transport;

namespace Agilent.B1500.Test.Products {
	/// <summary>
	/// オンハンドセットアップリスト情報を提供します。
	/// </summary>
	#region ATTRIBUTE
	[FunctionModuleAttribute(typeof(Agilent.B1500.Test.Products.CodeModule), typeof(Agilent.B1500.Test.Products.DataModule), typeof(Agilent.B1500.Library.ServiceInterface.PrivateProfile),
	ModificationControl = false
	)]
	[System.Xml.Serialization.XmlRoot("OnhandSetupList", Namespace = "Agilent.B1500.Test.Products")]
	[System.Runtime.InteropServices.Guid("E9D3B99F-171A-4fe2-A303-096AA9972387")]
	#endregion
	public class OnhandSetupList : FunctionModule, IOnhandSetupList, Agilent.B1500.DataModels.IDescriptor, IComparable, ICloneable {
		#region Member

		/// <summary>
		/// 名称を保持する<see cref="string"/>を示します。
		/// </summary>
		private string name;

		/// <summary>
		/// 説明を保持する<see cref="string"/>を示します。
		/// </summary>
		private string description;

		/// <summary>
		/// テストセットアッププロファイルキーを保有するシーケンスを示します。
		/// <para>シーケンスに存在するキーは永続性を有しています。</para>
		/// </summary>
		private TestSetupSequence.Binding sequence;

		/// <summary>
		/// パスワードを保持する<see cref="string"/>を示します。
		/// </summary>
		private string password;

		/// <summary>
		/// ソフトキーメニューでの表示が読み取り専用であることを保持する<see cref="bool"/>を示します。
		/// true : 読み取り専用
		/// false : 実行可能であることを示します。
		/// </summary>
		private bool readOnly;

		#endregion

		#region Constructor

		/// <summary>
		/// <see cref="OnhandSetupList"/>クラスの新しいインスタンスを初期化します。
		/// </summary>
		public OnhandSetupList()
			: this(string.Empty, string.Empty) {
		}

		/// <summary>
		/// 指定した名称を持つ<see cref="OnhandSetupList"/>クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">名称</param>
		/// <param name="description">説明</param>
		public OnhandSetupList(string name, string description) {
			// The constructor stores name and description exactly as given, without the
			// null-to-empty and trimming rules that the property setters apply.
			this.name = name;
			this.description = description;
			// Each new list starts with its own empty sequence wrapped in a binding.
			this.sequence = new TestSetupSequence.Binding(new TestSetupSequence());
			this.password = string.Empty;
			this.readOnly = false;
		}

		/// <summary>
		/// 指定したクラスに基づくクラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="x">コピー元のクラス</param>
		protected OnhandSetupList(OnhandSetupList x) {
			this.name = x.name;
			this.description = x.description;
			// The binding reference is assigned, not rebuilt, so the new instance and x refer to
			// the same binding object and through it the same sequence.
			this.sequence = x.sequence;
			this.password = x.password;
			this.readOnly = x.readOnly;
		}

		#endregion

		#region Property

		/// <summary>
		/// 名称を取得もしくは設定します。
		/// </summary>
		public string Name {
			get { return this.name; }
			// Null becomes empty and surrounding whitespace is trimmed, so "  A1 " is stored as
			// "A1". Because CompareTo, Equals and GetHashCode use Name, this trimming decides
			// which lists match.
			set { this.name = value == null ? string.Empty : value.Trim(); }
		}

		/// <summary>
		/// 説明を取得もしくは設定します。
		/// </summary>
		public string Description {
			get { return this.description; }
			// Null becomes empty, but unlike Name the text is not trimmed.
			set { this.description = value == null ? string.Empty : value; }
		}

		/// <summary>
		/// タグを取得します。常に null を返します。
		/// </summary>
		public string Tag {
			// No field backs this property, so it is null for every instance.
			get { return null; }
		}

		/// <summary>
		/// パスワードを取得もしくは設定します。
		/// </summary>
		public string Password {
			get { return this.password; }
			// Unlike Name and Description, a null value is stored as given.
			set { this.password = value; }
		}
		
		/// <summary>
		/// ソフトキーメニューでの表示が読み取り専用かを取得もしくは設定します。
		/// </summary>
		public bool ReadOnly {
			get{ return this.readOnly; }
			set{ this.readOnly = value; }
		}
		#endregion

		#region Method

		/// <summary>
		/// パスワードを取得します。
		/// コードモジュールバインディング用
		/// </summary>
		string IOnhandSetupList.GetPassword() {
			return this.password;
		}

		/// <summary>
		/// パスワードを設定します。
		/// コードモジュールバインディング用
		/// </summary>
		/// <param name="pass">新しいパスワード</param>
		void IOnhandSetupList.SetPassword(string pass) {
			this.password = pass;
		}
		
		/// <summary>
		/// ソフトキーメニューでの表示が読み取り専用であることを取得します。
		/// コードモジュールバインディング用
		/// </summary>
		bool IOnhandSetupList.GetReadOnly(){
			return this.readOnly;
		}

		/// <summary>
		/// ソフトキーメニューでの表示を読み取り専用にすることを設定します。
		/// コードモジュールバインディング用
		/// </summary>
		/// <param name="value">読み取り専用か否か</param>
		void IOnhandSetupList.SetReadOnly(bool value) {
			this.readOnly = value;
		}

		/// <summary>
		/// ファイルサイズ一覧を返します。
		/// </summary>
		List<long> IOnhandSetupList.GetFileSize() {
			// Each explicit interface member forwards to the FunctionModule base, so callers
			// holding only IOnhandSetupList get the same values.
			return base.GetFileSize();
		}

		/// <summary>
		/// 最終書き込み時刻を返します。
		/// </summary>
		DateTime IOnhandSetupList.GetLastWriteTime() {
			return base.GetLastWriteTime();
		}

		/// <summary>
		/// 子オブジェクトのファイルサイズ一覧を返します。
		/// </summary>
		List<long> IOnhandSetupList.GetChildrenFileSize() {
			return base.GetChildrenFileSize();
		}
		
		#endregion

		#region Method

		/// <summary>
		/// このオンハンドセットアップリストに含まれるオンハンドセットアップリストレコードの
		/// <see cref="TestSetupSequence"/>オブジェクトを取得します。
		/// <para>コードモジュールバインディング用</para>
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		ITestSetupSequence IOnhandSetupList.Sequence {
			// Both Sequence properties read through the current binding, so assigning
			// SequenceBinding changes what either one returns.
			get { return this.sequence.Bound; }
		}

		/// <summary>
		/// このリストに含まれるオンハンドセットアップリストレコードの<see cref="TestSetupSequence"/>オブジェクトを取得します。
		/// </summary>
		public TestSetupSequence Sequence {
			get { return this.sequence.Bound; }
		}

		/// <summary>
		/// このオンハンドセットアップリストに含まれるオンハンドセットアップリストレコードの
		/// <see cref="TestSetupSequence"/>のバインディングオブジェクトを取得もしくは設定します。
		/// </summary>
		/// <exception cref="ArgumentException">
		/// <see cref="TestSetupSequence"/>のバインド対象がオンハンドセットアップリストレコードではありません。</exception>
		public TestSetupSequence.Binding SequenceBinding {
			get { return this.sequence; }
			set { 
				// The value is validated before the field changes, so a rejected binding leaves
				// the current one in place.
				Throw.ForNotBindable(value);
				this.sequence = value;
			}
		}

		#endregion

		#region IClonable, IComparable

		/// <summary>
		/// この<see cref="OnhandSetupList"/>オブジェクトと同一の値を持つ新しいオブジェクトを作成します。
		/// </summary>
		public object Clone() {
			// The protected copy constructor is used, so the clone shares this instance's sequence
			// binding.
			return new OnhandSetupList(this);
		}

		/// <summary>
		/// 現在のインスタンスを指定されたオブジェクトと比較し、その相対的な値を示す整数を返します。
		/// </summary>
		/// <param name="obj">この<see cref="IComparable"/>と比較している<see cref="IComparable"/></param>
		/// <exception cref="ArgumentException">比較対象は<see cref="OnhandSetupList"/>型でなければなりません</exception>
		/// <returns>この<see cref="IComparable"/>と比較している<see cref="IComparable"/></returns>
		public int CompareTo(object obj) {
		
			try {
				// The as cast gives null for a null argument or another type, and reading
				// other.Name then raises NullReferenceException, which is rethrown as
				// ArgumentException. Lists are ordered by Name using string.CompareTo.
				OnhandSetupList other = obj as OnhandSetupList;
				return this.Name.CompareTo(other.Name);
			} catch( NullReferenceException ) {
				throw new ArgumentException();
			}
		
		}

		/// <summary>
		/// 現在のインスタンスが指定されたオブジェクトと等しいかどうかを判定します。
		/// </summary>
		/// <param name="obj">現在のインスタンスと比較するオブジェクト</param>
		/// <returns>true : 現在のインスタンスが指定されたオブジェクトと等しい場合<br>false : 上記以外の場合</br>
		/// </returns>
		public override bool Equals(object obj) {

			try {
				// Any exception from CompareTo, including the ArgumentException for null or
				// another type, makes Equals return false. Two lists both named "A" are equal
				// whatever their sequences hold.
				return (this.CompareTo(obj) == 0) ? true : false;
			} catch {
				return false;
			}

		}

		/// <summary>
		/// 現在のインスタンスのハッシュ コードを返します。
		/// </summary>
		/// <returns>現在のインスタンスのハッシュ コード</returns>
		public override int GetHashCode() {
			// The hash uses Name only, so it agrees with Equals.
			return this.Name.GetHashCode();
		}

		/// <summary>
		/// 現在のインスタンスの名称を文字列で返します。
		/// </summary>
		/// <returns>現在のインスタンスの名称</returns>
		public override string ToString() {
			return this.name;
		}

		#endregion

		#region Method

		/// <summary>
		/// 指定した<see cref="ITestSetup"/>を同一性テストします。
		/// </summary>
		/// <exception cref="DuplicateOnhandSetupNameException">同名のオンハンドセットアップが存在する場合</exception>
		public void AssertUniqueness(ITestSetup setup) {
			// Takes the same lock on this instance as rename and copy, so a check cannot run in
			// the middle of one of them.
			lock( this ) {
			// A null setup passes without error.
			if( setup == null ) { return; }
			// A non-negative index means a setup with this profile name is already in the list.
			if( this.sequence.Bound.IndexOf(setup.Profile.Name) >= 0 ) {
				throw new DuplicateOnhandSetupNameException(setup.Profile.Name, this.name);
			}
			}
		}

		/// <summary>
		/// 指定した<see cref="ITestSetupProfile"/>を同一性テストします。
		/// </summary>
		/// <exception cref="DuplicateOnhandSetupNameException">同名のオンハンドセットアップが存在する場合</exception>
		public void AssertUniqueness(ITestSetupProfile profile) {
			lock( this ) {
			// A null profile passes without error.
			if( profile == null ) { return; }
			if( this.sequence.Bound.IndexOf(profile.Name) >= 0 ) {
				throw new DuplicateOnhandSetupNameException(profile.Name, this.name);
			}
			}
		}

		/// <summary>
		/// 指定した<see cref="OnHandSetupPackage"/>を同一性テストします。
		/// </summary>
		/// <remarks>
		/// 同一性テストの結果、<see cref="DuplicateOnhandSetupNameException"/>もしくは
		/// Exceptionがスローされます。
		/// </remarks>
		public void Exists(OnHandSetupPackage package) {
			// A null package throws, but a package with no setup returns without any check.
			Throw.ForNull( package );

			lock( this ) {
				OnHandSetup setup = package.OnHandTestSetup;
				if( setup == null ) { return; }

				try {
					// The setup is fully imported only to read its profile name. If its
					// application test definition is missing, the exception is swallowed and the
					// package is treated as having no duplicate.
					Methods.TestSetup testSetup = TestSetupImporter.Import(setup.TestSetup );
					if( this.sequence.Bound.IndexOf(testSetup.Profile.Name) >= 0 ) {
						throw new DuplicateOnhandSetupNameException(testSetup.Profile.Name, this.name);
					}
				}
				catch( MissingApplicationTestDefinitionException ) {
					// Nothing to do
				}
		}
		}

		/// <summary>
		/// 指定したセットアッププロファイルの名称を変更します。
		/// </summary>
		/// <param name="profile">名称を変えられるセットアッププロファイル</param>
		/// <param name="name">新しい名称</param>
		/// <exception cref="DuplicateOnhandSetupNameException">同名のオンハンドセットアップが存在する場合</exception>
		public void RenameSetup(ITestSetupProfile profile, string name) {
			lock( this ) {
				// The transaction opens before the argument checks, so an early return or a thrown
				// argument error still passes through Commit in finally.
				ITransaction transaction = LibraryManager.BeginTransaction();
				try {
					try {
						// Only FunctionLibraryException triggers Rollback. Every path, including
						// the rethrow after Rollback, then runs Commit in finally.
						Throw.ForNullArgs(profile, name);
						// Renaming to the current name does nothing and does not save.
						if( profile.Name == name ) { return; }
						TestSetupSequence ss = this.sequence.Bound;
						int index = ss.IndexOf(profile.Name);
						// A profile that is not in this list is ignored silently.
						if( index < 0 ) { return; }
						// The new name is checked against every entry, so renaming "A" to an
						// existing "B" throws before anything changes.
						if( ss.IndexOf(name) >= 0 ) {
							throw new DuplicateOnhandSetupNameException(name, this.name);
						}
						// The item is renamed in place and keeps its position, then the whole list
						// is saved.
						ss[index].Rename(name);
						Save();
					} catch( FunctionLibraryException ) {
						transaction.Rollback();
						throw;
					}
				} finally {
					transaction.Commit();
				}
			}
		}

		/// <summary>
		/// 指定したセットアッププロファイルを他の名称でコピーします。
		/// </summary>
		/// <param name="profile">名称を写したいセットアッププロファイル</param>
		/// <param name="name">新しい名称</param>
		/// <exception cref="DuplicateOnhandSetupNameException">同名のオンハンドセットアップが存在する場合</exception>
		public void CopySetup(ITestSetupProfile profile, string name) {
			// Nulls are rejected before the lock and the transaction are taken, unlike in
			// RenameSetup.
			Throw.ForNullArgs(profile, name);
			lock( this ) {
				ITransaction transaction = LibraryManager.BeginTransaction();
				try {
					try {
				TestSetupSequence ss = this.sequence.Bound;
				int index = ss.IndexOf(profile.Name);
				if( index < 0 ) { return; }
				if( ss.IndexOf(name) >= 0 ) {
					throw new DuplicateOnhandSetupNameException(name, this.name);
				}
				// The copy is appended at the end of the sequence under the new name.
				ss.Add(ss[index].Copy(name));
				Save();
					} catch( FunctionLibraryException ) {
						transaction.Rollback();
						throw;
					}
				} finally {
					transaction.Commit();
				}
			}
		}

		/// <summary>
		/// 指定したセットアッププロファイルを他の名称でコピーします。
		/// 新しい名称は元の名称の末尾に 1 から始まる連番を括弧で囲んで付加したもので、
		/// 同名のものがある場合は連番を進めます。
		/// <para>
		/// 名称が長すぎる場合は、元の名称の末尾を 1 文字ずつ削って再試行し、
		/// 元の名称が空になった場合は "Copy" を使用します。
		/// </para>
		/// </summary>
		/// <param name="profile">名称を写したいセットアッププロファイル</param>
		public void CopySetup(ITestSetupProfile profile) {
			Throw.ForNull(profile);
			lock( this ) {
				ITransaction transaction = LibraryManager.BeginTransaction();
				try {
					try {
						TestSetupSequence ss = this.sequence.Bound;
						int index = ss.IndexOf(profile.Name);
						if( index < 0 ) { return; }
						string name = profile.Name;
						int extension = 1;
						string newName;
						for( ; ; ) {
							// For "Vth" when "Vth(1)" is taken, the next try is "Vth(2)". If that
							// copy raises TooLongTestSetupNameException, the base name is cut to
							// "Vt" and the same number is retried.
							newName = name + "(" + extension.ToString() + ")";
							if( ss.IndexOf(newName) < 0 ) {
								try {
									ss.Add(ss[index].Copy(newName));
									break;
								} catch( TooLongTestSetupNameException ) {
									// Once the base name has been cut down to empty, it becomes
									// "Copy", so later tries look like "Copy(3)".
									name = name.Length == 0 ? "Copy" : name.Substring(0, name.Length - 1);
									// continue skips the increment, so the shortened name is
									// retried with the same number.
									continue;
								}
							}
							// This line is reached only when the candidate name is already taken.
							++extension;
						}
						// Save runs once, after the copy has been added.
						Save();
					} catch( FunctionLibraryException ) {
						transaction.Rollback();
						throw;
					}
				} finally {
					transaction.Commit();
				}
			}
		}

		/// <summary>
		/// オンハンドセットアップリスト情報インポートパッケージをもとに
		/// 自分自身を初期化します。
		/// </summary>
		public NlsException[] Import(OnHandSetupGroup package) {
			Throw.ForNull(package);
			// The name is assigned directly, bypassing the Name setter's trimming, and the
			// description is left unchanged.
			this.name = package.Name;
			this.password = package.Password;
			this.readOnly = package.ReadOnly;
			// A fresh sequence is built and swapped in only after every setup has been tried, so
			// the old entries are replaced, not merged.
			TestSetupSequence seq = new TestSetupSequence();
			ArrayList ng = new ArrayList();
			for( int i=0; i<package.Setups.Count; i++ ) {
				try {
					OnHandSetup setup = package.Setups[i];
					Methods.TestSetup ts;
					ts = TestSetupImporter.Import(setup.TestSetup);
					seq.Add(new TestSetupSequenceItem(ts, setup.Subjected, setup.Softkey, setup.Repeat));
				} catch( MissingApplicationTestDefinitionException e ) {
					// A failed setup is skipped and recorded while the rest are still added, and
					// the caller gets the failures as the returned array. Any other exception type
					// propagates and leaves the old sequence in place.
					ng.Add(e);
				} catch( NlsException e ) {
					ng.Add(e);
				}
			}
			// Unlike Import(OnHandSetupPackage), this method does not call Save.
			this.sequence = new TestSetupSequence.Binding(seq);
			return (NlsException[])ng.ToArray(typeof(NlsException));
		}

		/// <summary>
		/// オンハンドセットアップ情報インポートパッケージをもとに
		/// セットアップを追加もしくは置き換えます。
		/// </summary>
		public NlsException[] Import(OnHandSetupPackage package) {
			Throw.ForNull(package);
			// The bound sequence is edited in place.
			TestSetupSequence seq = this.sequence.Bound;
			ArrayList ng = new ArrayList();
			try {
				OnHandSetup setup = package.OnHandTestSetup;
				Methods.TestSetup ts = TestSetupImporter.Import(setup.TestSetup);
				// Matching is by profile name: a new name is appended, and an existing one is
				// replaced at its position through SwapAt.
				int index = seq.IndexOf(ts.Profile.Name);
				if( index < 0 ) {
					seq.Add(new TestSetupSequenceItem(ts, setup.Subjected, setup.Softkey, setup.Repeat));
				} else {
					seq.SwapAt(index, new TestSetupSequenceItem(ts, setup.Subjected, setup.Softkey, setup.Repeat));
				}
			} catch( MissingApplicationTestDefinitionException e ) {
				ng.Add(e);
			} catch( NlsException e ) {
				ng.Add(e);
			}
			// Save runs even when the import failed and ng holds the error.
			Save();
			return (NlsException[])ng.ToArray(typeof(NlsException));
		}

		/// <summary>
		/// <see cref="OnHandSetupPackage"/>オブジェクトを取得します。
		/// </summary>
		public OnHandSetupPackage Export(ITestSetupProfile profile) {
			OnHandSetupPackage package = new OnHandSetupPackage();
			TestSetupSequence seq = this.sequence.Bound;
			int index = seq.IndexOf(profile.Name);
			// When the profile's name is not in the list, the package is returned with
			// OnHandTestSetup left unset.
			if( index >= 0 ) {
				Transport.TestSetup ts;
				TestSetupSequenceItem setup = seq[index];
				// The item's setup is written out in transport form through the out parameter.
				setup.Setup.Export(out ts);
				package.OnHandTestSetup = new OnHandSetup(ts, setup.Key, setup.Subjected, setup.TestRepeatCount);
			}
			return package;
		}

		/// <summary>
		/// <see cref="OnHandSetupGroup"/>オブジェクトを取得します。
		/// </summary>
		public OnHandSetupGroup Export() {
			// The group carries the name, password, read-only flag and every setup in sequence
			// order, each with its key, subjected flag and repeat count.
			OnHandSetupGroup group = new OnHandSetupGroup(this.name);
			group.Password = this.password;
			group.ReadOnly = this.readOnly;
			TestSetupSequence seq = this.sequence.Bound;
			for( int i=0; i<seq.Count; i++ ) {
				Transport.TestSetup ts;
				TestSetupSequenceItem setup = seq[i];
				setup.Setup.Export(out ts);
				group.AddSetup(new OnHandSetup(ts, setup.Key, setup.Subjected, setup.TestRepeatCount));
			}
			return group;
		}

		#endregion

		#region Events

		/// <summary>
		/// <see cref="FunctionModule.Save"/>メソッドが呼び出された際に呼び出され、 子オブジェクト群にイベントを通知します。
		/// </summary>
		protected override void OnSave() {
			// ModuleProperties.ObjectModel is set before the base OnSave notifies child objects.
			this.SetProperty(ModuleProperties.ObjectModel);
			base.OnSave();
		}

		#endregion

		#region Class

		/// <summary>
		/// <see cref="OnhandSetupList"/>クラスをデータ項目にバインドするクラスを提供します。
		/// </summary>
		#region Attribute
		[System.Xml.Serialization.XmlRoot("Binding", Namespace = "Agilent.B1500.Test.Products.OnhandSetupList")]
		#endregion
		public class Binding : Agilent.B1500.Library.ModuleBinding,ICloneable {

			#region Constructor

			/// <summary>
			/// <see cref="Binding"/>クラスの新しいインスタンスを初期化します。
			/// </summary>
			public Binding() {
			}

			/// <summary>
			/// <see cref="OnhandSetupList"/>クラスをバインドするデータを設定して
			/// <see cref="Binding"/>クラスの新しいインスタンスを初期化します。
			/// </summary>
			/// <param name="data">バインドデータ</param>
			public Binding(OnhandSetupList data) : base(data) {
			}

			/// <summary>
			/// 指定された<see cref="Binding"/>クラスをコピーして
			/// <see cref="Binding"/>クラスの新しいインスタンスを初期化します。
			/// </summary>
			/// <param name="x">コピー元の<see cref="Binding"/></param>
			protected Binding(Binding x)
				: base(x.ModuleId) {
			}

			#endregion

			#region Property

			/// <summary>
			/// 現在バインドされているデータを取得します。
			/// </summary>
			public OnhandSetupList Bound {
				// The base FunctionModule is cast, so a module of any other type bound here throws
				// InvalidCastException on read.
				get { return (OnhandSetupList)this.FunctionModule; }
			}

			#endregion

			#region ICloneable

			/// <summary>
			/// この<see cref="Binding"/>オブジェクトと同一の値を持つ新しいオブジェクトを作成します。
			/// </summary>
			public virtual OnhandSetupList.Binding Clone() {
				// The copy is built from the module id alone.
				return new Binding(this);
			}
			object ICloneable.Clone() {
				// The untyped Clone forwards to the virtual typed Clone, so any override also
				// applies here.
				return this.Clone();
			}

			#endregion

		}


		#endregion
	}

}
