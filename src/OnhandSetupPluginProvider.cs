/*
 * Turns the items of an on-hand setup list into program component providers. The group returns one
 * OnhandSetupPluginProvider per sequence item, and only for a list contained in the set. Each
 * provider builds a plugin socket from a clone of its item's setup: primitive setups are preset,
 * tracer setups are first transformed with the tracer options, and any other setup type is
 * rejected. The group's lookups by component or by provider keyword always report no match.
 */
using System;

using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.InterOpModels;
using Agilent.B1500.Conversion;

using Agilent.B1500.Scripting.Program;
using Agilent.B1500.Scripting.Program.ServiceInterface;
using Agilent.B1500.Test.Methods;
using Agilent.B1500.Test.Methods.ServiceInterface;
using Agilent.B1500.Test.Methods.PrimitiveTest;
using Agilent.B1500.Test.Methods.ApplicationTest;
using Agilent.B1500.Test.Methods.TracerTest;
using Agilent.B1500.Test.Bench.ServiceInterface;
using Agilent.B1500.Test.Products.ServiceInterface;
using Agilent.B1500.Test.Products.Transformation;

namespace Agilent.B1500.Test.Products
{
	public class OnhandSetupPluginProvider:AutoMarshalByRefObject, IProgramComponentProvider
	{
		TestSetupSequenceItem item;
		IOptions options;

		public OnhandSetupPluginProvider( TestSetupSequenceItem item, IOptions options )
		{
			Throw.ForNull( item );

			this.item = item;
			this.options = options;
		}

		string IProgramComponentProvider.Name
		{
			get{ return item.Profile.Name; }
		}

		RasterImageBearer IProgramComponentProvider.Icon
		{
			get{ return item.Profile.TestProfile.IconBearer; }
		}

		IProgramComponent IProgramComponentProvider.CreateProgramComponent()
		{
			return this.CreatePluginSocket();
		}

		public IPluginSocket CreatePluginSocket()
		{
			// Works on a clone, so presetting or transforming targets a copy rather than
			// item.Setup itself.
			TestSetup setup = (TestSetup)(item.Setup.Clone());

			if( setup is PrimitiveTestSetup )
			{
				return CreatePluginSocket( setup as PrimitiveTestSetup );
			}
			else if( setup is ApplicationTestSetup )
			{
				return CreatePluginSocket( setup as ApplicationTestSetup );
			}
			else if( setup is TracerTestSetup )
			{
				// options must be non-null here: its tracer options are read, and the constructors
				// do not check for null.
				var transformed = new TracerTestSetupTransformer( options.TracerTestOptions ).Transform( setup as TracerTestSetup );
				return CreatePluginSocket( transformed );
			}

			// Any other setup type ends in NotSupportedException, carrying the setup's ToString
			// text.
			throw new NotSupportedException( setup.ToString() );
		}

		static PluginSocket CreatePluginSocket( PrimitiveTestSetup setup )
		{
			setup.Preset();

			PluginSocket socket = new PluginSocket( new TestSetupPlugin( setup ) );
			// The keyword combines a fixed category label with the name of the setup's test
			// profile.
			socket.ProviderKeyword = ProgramComponentProvider.CombineProviderKeyword( "Primitive Test", setup.Profile.TestProfile.Name );

			return socket;
		}

		static PluginSocket CreatePluginSocket( ApplicationTestSetup setup )
		{
			PluginSocket socket = new PluginSocket( new TestSetupPlugin( setup ) );
			socket.ProviderKeyword = ProgramComponentProvider.CombineProviderKeyword( "Application Test", setup.Profile.TestProfile.Name );

			return socket;
		}
	}

	public class OnhandSetupPluginProviderGroup:AutoMarshalByRefObject, IOnhandSetupPluginProviderGroup
	{
		string name;
		OnhandSetupListSet onhands;
		IOptions options;

		public OnhandSetupPluginProviderGroup( string name, OnhandSetupListSet onhands, IOptions options )
		{
			Throw.ForNullArgs( name, onhands );
			this.name = name;
			this.onhands = onhands;
			this.options = options;
		}

		string IProgramComponentProviderGroup.Name
		{
			get{ return name; }
		}

		Agilent.B1500.DataModels.IDescriptorSet IOnhandSetupPluginProviderGroup.PresetGroups
		{
			get
			{
				return onhands;
			}
		}

		bool IProgramComponentProviderGroup.HasProgramComponentProvider( IProgramComponent component )
		{
			return false;
		}

		bool IProgramComponentProviderGroup.HasProgramComponentProvider( string providerKeyword )
		{
			return false;
		}

		IProgramComponentProvider IProgramComponentProviderGroup.GetProgramComponentProvider( string providerKeyword )
		{
			return null;
		}

		IProgramComponentProvider[] IOnhandSetupPluginProviderGroup.Enumerate( Agilent.B1500.DataModels.IDescriptor presetGroup )
		{
			OnhandSetupList ohsl = presetGroup as OnhandSetupList;
			// A descriptor that is not an OnhandSetupList becomes null. That, or a list not in the
			// set, yields an empty array rather than an error.
			if( !onhands.Contains( ohsl ) ) return new IProgramComponentProvider[]{};

			return CreateProviders( ohsl, options );
		}

		static IProgramComponentProvider[] CreateProviders( OnhandSetupList list, IOptions options )
		{
			// One provider is created per sequence item, in the order ToArray returns.
			TestSetupSequenceItem[] items = list.Sequence.ToArray();
			IProgramComponentProvider[] providers = new IProgramComponentProvider[ items.Length ];
			for( int i=0; i<items.Length; i++ )
			{
				providers[i] = new OnhandSetupPluginProvider( items[i], options );
			}

			return providers;
		}
	}
}
