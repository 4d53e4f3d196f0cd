using System;
using System.IO;
using Agilent.B1500.Test.Methods.ServiceInterface;

namespace Agilent.B1500.Test.Products.ServiceInterface
{
	/// <summary>
	/// A stored test result: its profile, its appendices and its setup's profile.
	/// </summary>
	public interface ITestResultRecord
	{
		ITestResultProfile ResultProfile { get; }
		IXmlAppendixMap Appendices { get; }
		ITestSetupProfile SetupProfile { get; }
	}

	public interface ITestResultProfile
	{
		DateTime TimeStamp { get; }
		string TestTarget { get; }
		int IterationIndex { get; }
		bool Preserved { get; }
		string Flag { get; }
		string Remarks { get; }
	}

	/// <summary>
	/// XML documents kept beside a result, by key.
	/// </summary>
	public interface IXmlAppendixMap
	{
		int Count { get; }

		string[] GetKeys();
		MemoryStream GetAsMemoryStream( string key );
		void Set( string key, MemoryStream ms );
	}
}
