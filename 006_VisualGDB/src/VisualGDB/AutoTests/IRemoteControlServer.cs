/*
 * Declares the operations a test driver can call on the running extension through one object. It
 * covers reading debug session state (session log, program console, memory explorer, peripheral
 * registers) and changing the environment (packages, SSH connections, tool locations, environment
 * variables). It also reaches project and tool-window objects through further wrapper interfaces.
 * Results are plain values, string arrays and a serializable struct, or other interfaces from this
 * namespace for deeper navigation.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics.SymbolStore;

namespace VisualGDB.AutoTests
{
	public interface IRemoteControlServer
	{
		void RequestSignalsDialog();
		string[] GetGDBSessionLog();
		string GetProgramConsoleContents();
		string[] LookupMemoryExplorerNode(string path);
		TestableMemoryUtilizationSummary GetMemoryExplorerStatistics(string memName);
		IPeripheralRegisterController GetPeripheralRegisterWindow();

		void InstallLatestPackageVersions();
		void EnsureSSHConnectionExists(string hostName, string userName, string password);
		void ReloadBSPList();
		void SetXMingLocation(string location);
		void SetCMakeLocation(string location);
		ILinuxTargetWrapper ConnectToRemoteMachine(string hostName, string userName);
		void EnableGDBServerPortRedirection(int oldPort, int newPort);
		bool IsDebugSessionActive();
		void StartHeaderDiscoveryBarTesting();
		HeaderDiscoveryStateSnapshot GetHeaderDiscoveryStateSnapshot();
		void DisableSettingSuggestionPopupsUntilEndOfSession();
		void SetEnvironmentVariable(string key, string value);
		IRemoteControlledAdvancedProject LookupAdvancedProjectByFullName(string name);
		string GetActiveClangIntelliSenseDocument();		
		IWPFControlWrapper GetToolWindowContents(string windowTitle);
		/// <summary>
		/// Write-only property: callers can set it but cannot read the current value back.
		/// </summary>
		bool AndroidStartupDebuggingEnabled { set; }
		string[] VerifyAssemblyIntegrity();
	}
}
