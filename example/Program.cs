/*
 * Runs the recording and on-hand setup services from the console. It registers the import
 * catalogs, points the shared recording setup at the folder given as the only argument with CSV
 * export on, and pushes two results of one primitive setup. It then prints the heap's records and
 * the file names in that folder. Next it finds or adds an on-hand list named Example, makes it the
 * effective list, imports the setup into it as a package and prints each plug-in provider's name
 * and keyword. Finally it terminates both managers.
 */
using System;
using System.IO;
using Agilent.B1500.Scripting.Program;
using Agilent.B1500.Scripting.Program.ServiceInterface;
using Agilent.B1500.Test.Bench;
using Agilent.B1500.Test.Methods;
using Agilent.B1500.Test.Methods.PrimitiveTest;
using Agilent.B1500.Test.Methods.TracerTest;
using Agilent.B1500.Test.Products.ServiceInterface;
using Agilent.B1500.Transport;

namespace Agilent.B1500.Test.Products.Example
{
	/// <summary>
	/// Records two results into the export folder, then lists the plug-ins that an on-hand list
	/// holding their setup gives the program runner. Usage: dotnet run --project example -- FOLDER
	/// </summary>
	public static class Program
	{
		public static int Main( string[] args )
		{
			// Exactly one argument is accepted; any other count prints the usage and exits with
			// code 2.
			if (args.Length != 1) {
				Console.Error.WriteLine( "usage: dotnet run --project example -- FOLDER" );
				return 2;
			}

			// The host's part: the catalogs that import setups, and the recording setup.
			TestSetupImporter.SetPrimitiveTestCatalog( new PrimitiveTestCatalog() );
			TestSetupImporter.SetTracerTestCatalog( new TracerTestCatalog() );

			TestRecordingSetup recording = TestResultManager.Setup;
			recording.ExportPath = args[0];
			recording.Exporting = true;
			recording.CsvExporter.Enabled = true;

			PrimitiveTestSetup setup = new PrimitiveTestSetup( "Id-Vg", "I/V Sweep" );
			setup.Settings.Add( new Parameter( "VgStop", 0, "1.0" ) );

			// The Id values scale with the iteration, so the two records hold different data:
			// iteration 1 gives 2e-6 and 4e-6, iteration 2 gives 4e-6 and 8e-6.
			for (int iteration = 1; iteration <= 2; iteration++) {
				DataSet data = new DataSet();
				data.Add( "Vg", 0.0, 0.5, 1.0 );
				data.Add( "Id", 1e-9, 2e-6 * iteration, 4e-6 * iteration );
				TestResultManager.Recorder.Push( new TestResult( setup, data, new TestResultProfile( "Wafer1", DateTime.Now, iteration ) ) );
			}

			Console.WriteLine( "Records, newest first:" );
			foreach (ITestRecord record in TestResultManager.Records.ToArray()) {
				Console.WriteLine( "  " + record );
			}
			Console.WriteLine( "Files in " + recording.ExportPath + ":" );
			string[] files = Directory.GetFiles( recording.ExportPath );
			// An ordinal sort keeps the listing order independent of culture and of the order the
			// file system returns.
			Array.Sort( files, StringComparer.Ordinal );
			foreach (string file in files) {
				Console.WriteLine( "  " + Path.GetFileName( file ) );
			}

			// An on-hand list holding the setup; importing a setup of the same name replaces it.
			OnhandSetupListSet onhands = OnhandSetupManager.Onhands;
			// Array.Find matches the name exactly and returns null when nothing matches. A rerun
			// therefore reuses the Example list instead of adding a second list of that name.
			OnhandSetupList list = Array.Find( onhands.Enumerate(), l => l.Name == "Example" ) ?? onhands.Add( "Example" );
			onhands.EffectiveList = list;

			Transport.TestSetup package;
			setup.Export( out package );
			OnHandSetupPackage favorite = new OnHandSetupPackage { OnHandTestSetup = new OnHandSetup( package, "F1", true, 1 ) };
			onhands.ImportSetup( favorite.CreateTransporter() );

			Console.WriteLine( "Plug-ins of the on-hand list '" + list.Name + "':" );
			IOnhandSetupPluginProviderGroup group = new OnhandSetupPluginProviderGroup( "On-hand setups", onhands, new BenchOptions() );
			foreach (IProgramComponentProvider provider in group.Enumerate( list )) {
				// The cast throws InvalidCastException if a provider creates a component that is
				// not a PluginSocket.
				PluginSocket socket = (PluginSocket)provider.CreateProgramComponent();
				Console.WriteLine( "  " + provider.Name + ": " + socket.ProviderKeyword );
			}

			TestResultManager.Terminate();
			OnhandSetupManager.Terminate();
			return 0;
		}
	}
}
