/*
 * Wraps a ManagedToolchain and derives Espressif-specific facts from it. Null-conditional access
 * lets the properties tolerate a null toolchain or any null link in the chain.
 */
using System;
using System.Linq;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.WPF.Embedded
{
	public struct EspressifToolchainInfo
	{
		public readonly ManagedToolchain Toolchain;
		public EspressifToolchainInfo(VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain)
		{
			Toolchain = toolchain;
		}

		/// <summary>
		/// The "!= false" comparison also makes a missing toolchain or ID count as ESP32.
		/// </summary>
		public bool IsESP32 => Toolchain?.BSPToolchain?.Toolchain?.ToolchainID?.Contains("esp32") != false;

		public bool IsCygwin => Toolchain?.ComputedToolchain?.IsCygwin == true;

		public string ToolchainDir => Toolchain?.Location;

		public string GCCVersion => Toolchain?.BSPToolchain?.Toolchain?.GCCVersion;

		public bool SupportsCMake => Toolchain?.ComputedToolchain?.SourceDirMapping?.PathStyle == VisualGDBProjectHelpers.GDBPathStyle.MinGWSingleLetterFolder;
		/// <summary>
		/// Layout version 3 or higher. A null chain compares as false.
		/// </summary>
		public bool UsesStandAloneTools => Toolchain?.BSPToolchain?.Toolchain?.TargetSpecificLayoutVersion >= 3;
		public bool ManagesPythonEnvironments => Toolchain?.BSPToolchain?.Toolchain?.TargetSpecificLayoutVersion >= 4;
	}
}
