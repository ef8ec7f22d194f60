/*
 * Starts a two-page toolchain import wizard and provides containers that save an imported
 * toolchain and return its key. The custom container tests the toolchain and writes
 * CustomToolchain.xml into the import directory when it is untested or edited. If that directory
 * cannot be written, it links with the save flag set instead. The BSP container only wraps its
 * loaded toolchain and creates the link.
 */
using BSPEngine;
using System.IO;
using ZalmeZa.Commands;
using System.Windows;
using static VisualGDB.Common_GUI.WPF.AdvancedToolchainSelectionControl;
using VisualGDB.Wizard.Windows;
using VisualGDB.WPF.Wizards;

namespace VisualGDB.WPF.Wizards.Toolchains
{
	static class ToolchainImportWizard
	{
		class State
		{
			public bool IsLinux;
			public Backend.NewToolchainEngine.CustomToolchain LinuxToolchain;
			public Toolchain EmbeddedToolchain;
		}

		public static void Run()
		{
			// Each page is created only to get its controller; the wizard window works with the
			// controllers.
			var typePage = new ToolchainTypePage().Controller;
			var editPage = new ToolchainEditPage().Controller;
			State state = new State();

			typePage.ExportData += p =>
			{
			};

			var wizard = new WPFWizardWindow("Import a Toolchain", typePage, editPage){MinWidth = 800, MinHeight = 400};
			wizard.Controller.ShowBanner = false;
			wizard.Controller.WizardFinishing += (s, e) =>
			{
			};

			HostHelpers.ShowWindowDialog(wizard);
		}
	}


	public class ImportedCustomToolchainContainer : IImportedToolchainContainer
	{
		bool _IsUntested;
		RemoteHostSettings _ResolvedHost;
		ToolchainImportSource _Location;

		public ImportedCustomToolchainContainer(Backend.NewToolchainEngine.CustomToolchain mutableToolchain, RemoteHostSettings resolvedHost, ToolchainImportSource location, bool isUntested)
		{
			MutableToolchain = mutableToolchain;
			_IsUntested = isUntested;
			_ResolvedHost = resolvedHost;
			_Location = location;
		}

		public Backend.NewToolchainEngine.CustomToolchain MutableToolchain { get; }

		/// <summary>
		/// Testing runs before the write. While serializing, Location is set to "." so the saved
		/// file refers to its own directory. On an I/O or access error, the original Location is
		/// restored and savedToMainDirectory is passed as true to CreateLinkUnderLocalAppData.
		/// Other exceptions propagate out of Save.
		/// </summary>
		public ToolchainKey Save(bool toolchainEdited)
		{
			bool savedToMainDirectory = false;

			if (_IsUntested || toolchainEdited)
			{
				CustomToolchainImporter.TestToolchain(_ResolvedHost, MutableToolchain, _Location.Directory);
				var savedLocation = MutableToolchain.Toolchain.Location;
				MutableToolchain.Toolchain.Location = ".";
				try
				{
					var path = System.IO.Path.Combine(_Location.Directory, "CustomToolchain.xml");
					XmlTools.SaveObject(MutableToolchain, path);
				}
				catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
				{
					savedToMainDirectory = true;
					MutableToolchain.Toolchain.Location = savedLocation;
				}
			}

			var toolchain = new Backend.NewToolchainEngine.ManagedToolchain(MutableToolchain, new ToolchainSource.Imported(_Location.Directory), HostFormatter.GetIdentity(_ResolvedHost));
			toolchain.CreateLinkUnderLocalAppData(savedToMainDirectory);
			HostHelpers.InitializeStatics();
			return toolchain.Key;
		}
	}

	public class ImportedBSPToolchainContainer : IImportedToolchainContainer
	{
		bool _IsUntested;

		public ImportedBSPToolchainContainer(LoadedToolchain toolchain, bool isUntested)
		{
			MutableToolchain = toolchain;
			_IsUntested = isUntested;
		}

		public LoadedToolchain MutableToolchain { get; }

		/// <summary>
		/// No test or XML write happens here. The link is always created with false, whatever
		/// toolchainEdited is.
		/// </summary>
		public ToolchainKey Save(bool toolchainEdited)
		{
			var toolchain = new Backend.NewToolchainEngine.ManagedToolchain(MutableToolchain);
			toolchain.CreateLinkUnderLocalAppData(false);
			return toolchain.Key;
		}
	}
}
