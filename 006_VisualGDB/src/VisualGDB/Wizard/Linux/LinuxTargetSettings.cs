/*
 * Groups build and deployment settings for a Linux target: build and deploy hosts, deployment
 * directory, tool flags and toolchain data. XmlIgnore fields are runtime-only and skipped in XML.
 */
using BSPEngine;
using ZalmeZa.Commands;
using System.Xml.Serialization;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Wizard.Toolchains;
using VisualGDBProjectHelpers;

namespace VisualGDB.Wizard.Linux
{
	public struct LinuxTargetSettings
	{
		public bool BuildOnWindows;
		[XmlIgnore]
		internal CompilerProbe.ToolchainTestResult ToolchainTestResult;
		public RemoteHostSettings BuildHost, DeployHost;

		public string DeploymentDirectory;
		[XmlIgnore]
		public ManagedToolchain ManagedToolchain;
		
		public ToolFlags ToolFlags;
		public bool SkipDeploymentTests;
		[XmlIgnore]
		internal IFileTransferSettings ExternalBuildSettings;

		/// <summary>
		/// Reads through ManagedToolchain, which XmlIgnore leaves unset after deserialization, so
		/// it must be assigned at runtime first.
		/// </summary>
		public ToolchainDefinition Toolchain => ManagedToolchain.ComputedToolchain;
	}
}
