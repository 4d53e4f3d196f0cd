using System;
using System.Collections.Generic;
using Agilent.B1500.DataModels;
using Agilent.B1500.Scripting.Program.ServiceInterface;
using Agilent.B1500.Test.Methods.ServiceInterface;

namespace Agilent.B1500.Test.Products.ServiceInterface
{
	/// <summary>
	/// One on-hand setup list.
	/// </summary>
	public interface IOnhandSetupList
	{
		string Name { get; }
		ITestSetupSequence Sequence { get; }

		string GetPassword();
		void SetPassword( string pass );
		bool GetReadOnly();
		void SetReadOnly( bool value );
		List<long> GetFileSize();
		DateTime GetLastWriteTime();
		List<long> GetChildrenFileSize();
	}

	/// <summary>
	/// The on-hand setup lists, sorted by name, one of them effective.
	/// </summary>
	public interface IOnhandSetupListSet : IDescriptorSet, ICloneable
	{
		IOnhandSetupList EffectiveList { get; set; }

		IOnhandSetupList[] Enumerate();
		IOnhandSetupList Add( string name );
	}

	/// <summary>
	/// Gives the program runner one plug-in provider per setup of an on-hand setup list.
	/// </summary>
	public interface IOnhandSetupPluginProviderGroup : IProgramComponentProviderGroup
	{
		IDescriptorSet PresetGroups { get; }

		IProgramComponentProvider[] Enumerate( IDescriptor presetGroup );
	}
}
