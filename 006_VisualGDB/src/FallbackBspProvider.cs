/*
 * Builds an in-memory board support package holding three debug methods: a built-in GDB simulator,
 * a custom GDB stub and a full-custom mode. The two custom methods declare user-editable
 * properties and reference their values through $$...$$ placeholders. Each placeholder name joins
 * the package prefix with a property ID. The nested extension supplies the settings UI for these
 * methods and adjusts a configured method from its saved parameters. The package is built once on
 * the first read of Fallback and reused afterwards.
 */
using System;
using System.Collections.Generic;
using BSPEngine;
using System.IO;
using System.Reflection;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using VisualGDB;
using VisualGDB.WPF.Embedded;
using MeldeTia.Templates;

public class FallbackBspProvider
{
	static LoadedBSP Load()
	{
		LoadedBSP rs = new LoadedBSP();
		rs.BSP = new BoardSupportPackage { PackageID = "com.visualgdb.bsp.builtin.fallback", PackageDescription = "Built-in debug methods" };

		// All three methods use the directory of the running assembly.
		string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		rs.KnownDebugMethods.Add(new LoadedBSP.LoadedDebugMethod
		{
			Directory = dir,
			Method = new DebugMethod
			{
				ID = "gdbsim",
				UserFriendlyName = "Built-in GDB simulator (very basic)",
				GDBStartupCommands = new string[] { "target sim", "load" },
			}
		});

		// Both groups use the package prefix as their ID. A property such as GDBStubEXE is
		// referenced as $$com.visualgdb.dbgfallback.GDBStubEXE$$ in either method.
		var stubProps = new PropertyGroup {UniqueID = FallbackPropertyKeys.PackagePrefix};
		var fullProps = new PropertyGroup { UniqueID = FallbackPropertyKeys.PackagePrefix };

		stubProps.Properties.Add(new PropertyEntry.String { Name = "GDB Stub Executable", UniqueID = "GDBStubEXE" });
		stubProps.Properties.Add(new PropertyEntry.String { Name = "GDB Stub Arguments", UniqueID = "GDBStubArgs" });
		stubProps.Properties.Add(new PropertyEntry.String { Name = "Working Directory", UniqueID = "GDBStubDir" });
		stubProps.Properties.Add(new PropertyEntry.String { Name = "Environment Variables", UniqueID = "GDBStubEnv" });
		// The port fills the :port part of the stub's target-select command.
		stubProps.Properties.Add(new PropertyEntry.Integral { Name = "GDB Port Number", UniqueID = "GDBStubPort", MinValue = 1, MaxValue = 65535, DefaultValue = 2000 });
		stubProps.Properties.Add(new PropertyEntry.Integral { Name = "Startup delay (msec)", UniqueID = "GDBStubStartupDelay" });

		// Copies the six properties added so far into the full-custom group before the two FLASH
		// entries are added, so only the stub method offers those two. Both lists hold the same
		// entry objects.
		fullProps.Properties.AddRange(stubProps.Properties);

		stubProps.Properties.Add(new PropertyEntry.String { Name = "Command to erase FLASH", UniqueID = "GDBStubEraseCmd" });
		// When checked, this property yields load, which fills the third startup command.
		stubProps.Properties.Add(new PropertyEntry.Boolean { Name = "Program FLASH", UniqueID = "GDBStubProgramCmd", ValueForTrue = "load" });

		// The stub method connects with -target-select remote to the host and port, then runs the
		// erase and program commands. The HostName placeholder uses GdbStubPrefix, which is also
		// set as GDBServerHostPrefix.
		rs.KnownDebugMethods.Add(new LoadedBSP.LoadedDebugMethod
		{
			Directory = dir,
			Method = new DebugMethod
			{
				ID = FallbackMethodIds.CustomStubMethodId,
				UserFriendlyName = "Custom GDB Stub",
				AdditionalProperties = new PropertyList { PropertyGroups = new List<PropertyGroup> { stubProps } },
				GDBServerApplication = "$$" + FallbackPropertyKeys.PackagePrefix + "GDBStubEXE$$",
				GDBServerArguments = new DynamicToolArguments { Template = "$$" + FallbackPropertyKeys.PackagePrefix + "GDBStubArgs$$" },
				GDBServerWorkingDir = "$$" + FallbackPropertyKeys.PackagePrefix + "GDBStubDir$$",
				GDBServerEnvironment = "$$" + FallbackPropertyKeys.PackagePrefix + "GDBStubEnv$$",
				GDBServerHostPrefix = FallbackPropertyKeys.GdbStubPrefix,

				UseContinueToStart = true,

				GDBStartupCommands = new[]
				{
					"-target-select remote $$" + FallbackPropertyKeys.GdbStubPrefix + "HostName$$:$$" + FallbackPropertyKeys.PackagePrefix + "GDBStubPort$$",
					"$$" + FallbackPropertyKeys.PackagePrefix + "GDBStubEraseCmd$$",
					"$$" + FallbackPropertyKeys.PackagePrefix + "GDBStubProgramCmd$$",
				},
			},
			Extension = new FallbackDebugMethodExtension(),
		});

		// The properties from here on belong to full-custom mode only. They cover GDB's own
		// arguments, directory, environment, target selection and start command.
		fullProps.Properties.Add(new PropertyEntry.String { Name = "GDB Arguments", UniqueID = "GDBArgs", DefaultValue = "--interpreter mi $(TargetPath)" });
		fullProps.Properties.Add(new PropertyEntry.String { Name = "GDB Directory", UniqueID = "GDBDir"});
		fullProps.Properties.Add(new PropertyEntry.String { Name = "GDB Environment", UniqueID = "GDBEnv" });
		fullProps.Properties.Add(new PropertyEntry.String { Name = "Target selection command", UniqueID = "TargetSelectCmd" });
		fullProps.Properties.Add(new PropertyEntry.String { Name = "Start command", UniqueID = "DebugStartCmd", DefaultValue = "-exec-run"});

		// Full-custom mode reuses the stub server placeholders and has a single startup command,
		// the user's target selection command.
		rs.KnownDebugMethods.Add(new LoadedBSP.LoadedDebugMethod
		{
			Directory = dir,
			Method = new DebugMethod
			{
				ID = FallbackMethodIds.FullCustomMethodId,
				UserFriendlyName = "Full-custom mode",
				AdditionalProperties = new PropertyList { PropertyGroups = new List<PropertyGroup> { fullProps } },
				GDBServerApplication = "$$" + FallbackPropertyKeys.PackagePrefix + "GDBStubEXE$$",
				GDBServerArguments = new DynamicToolArguments { Template = "$$" + FallbackPropertyKeys.PackagePrefix + "GDBStubArgs$$" },
				GDBServerWorkingDir = "$$" + FallbackPropertyKeys.PackagePrefix + "GDBStubDir$$",
				GDBServerEnvironment = "$$" + FallbackPropertyKeys.PackagePrefix + "GDBStubEnv$$",

				GDBArguments = "$$" + FallbackPropertyKeys.PackagePrefix + "GDBArgs$$",
				GDBDirectory = "$$" + FallbackPropertyKeys.PackagePrefix + "GDBDir$$",
				GDBEnvironment = "$$" + FallbackPropertyKeys.PackagePrefix + "GDBEnv$$",

				StartCommandOverride = "$$" + FallbackPropertyKeys.PackagePrefix + "DebugStartCmd$$",
				UseContinueToStart = true,

				GDBStartupCommands = new[]
				{
					"$$" + FallbackPropertyKeys.PackagePrefix + "TargetSelectCmd$$",
				},
			},
			Extension = new FallbackDebugMethodExtension()
		});
		return rs;
	}

	public static LoadedBSP Fallback
	{
		get
		{
			// Built on first read and cached in s_Fallback.
			if (s_Fallback == null)
				s_Fallback = Load();
			return s_Fallback;
		}
	}

	class FallbackDebugMethodExtension : IDebugMethodExtension
	{
		/// <summary>
		/// Returns a settings controller for the two custom methods and null for any other ID, so
		/// gdbsim has no configurator.
		/// </summary>
		public ICustomBSPConfigurator CreateConfigurator(LoadedBSP.ConfiguredMCU mcu, DebugMethod m)
		{
			switch (m.ID)
			{
				case FallbackMethodIds.CustomStubMethodId:
					return new CustomStubMethodControl().Controller;
				case FallbackMethodIds.FullCustomMethodId:
					return new FullCustomMethodControl(mcu).Controller;
			}

			return null;
		}

		public void AdjustDebugMethod(LoadedBSP.ConfiguredMCU mcu, ConfiguredDebugMethod m)
		{
			// Does nothing when there is no method or no parameter set.
			if (m?.Parameters == null)
				return;

			string scalar;

			int val;
			// A startup delay that doesn't parse as an integer is ignored, and GDBServerDelay
			// keeps its value.
			if (m.Parameters.TryGetValue(FallbackPropertyKeys.PackagePrefix + "GDBStubStartupDelay", out scalar) && int.TryParse(scalar, out val))
				m.Method.GDBServerDelay = val;

			// HostName is not one of the declared properties, so an empty value is added when it
			// is absent. The HostName placeholder in the startup command then always has a
			// parameter.
			if (!m.Parameters.TryGetValue(FallbackPropertyKeys.GdbStubPrefix + "HostName", out scalar))
				m.Parameters[FallbackPropertyKeys.GdbStubPrefix + "HostName"] = "";

			switch (m.Method.ID)
			{
				case FallbackMethodIds.CustomStubMethodId:
					// Cloned before the two flags are set, so they change a copy and not the
					// object m.Method referred to before. Each flag is true only when its saved
					// parameter is exactly 1.
					m.Method = m.Method.ShallowClone();
					m.Method.SendCtrlCToGDBServer = m.Parameters.GetOrDefault(FallbackPropertyKeys.PackagePrefix + "SendBreaksToGDBStub") == "1";
					m.Method.GenerateCtrlBreakInsteadOfCtrlC = m.Parameters.GetOrDefault(FallbackPropertyKeys.PackagePrefix + "UseCtrlBreak") == "1";
					break;
			}
		}
	}

	/// <summary>
	/// Parameter names are PackagePrefix plus one of these keys, as in
	/// com.visualgdb.dbgfallback.GDBStubPort. HostName is prefixed with GdbStubPrefix instead.
	/// </summary>
	internal static class FallbackPropertyKeys
	{
		internal const string PackagePrefix = "com.visualgdb.dbgfallback.";
		internal const string GdbStubPrefix = "com.visualgdb.dbgfallback.GDBStub.";
		internal const string GdbStubExeKey = "GDBStubEXE";
		internal const string GdbStubArgsKey = "GDBStubArgs";
		internal const string GdbStubDirKey = "GDBStubDir";
		internal const string GdbStubEnvKey = "GDBStubEnv";
		internal const string GdbStubPortKey = "GDBStubPort";
		internal const string GdbStubEraseCmdKey = "GDBStubEraseCmd";
		internal const string GdbStubProgramCmdKey = "GDBStubProgramCmd";
		internal const string GdbStubStartupDelayKey = "GDBStubStartupDelay";
		internal const string GdbArgsKey = "GDBArgs";
		internal const string GdbDirKey = "GDBDir";
		internal const string GdbEnvKey = "GDBEnv";
		internal const string TargetSelectCmdKey = "TargetSelectCmd";
		internal const string DebugStartCmdKey = "DebugStartCmd";
		internal const string SendBreaksToGdbStubKey = "SendBreaksToGDBStub";
		internal const string UseCtrlBreakKey = "UseCtrlBreak";
	}

	/// <summary>
	/// IDs of the two custom methods; CreateConfigurator and AdjustDebugMethod switch on them.
	/// </summary>
	internal static class FallbackMethodIds
	{
		internal const string CustomStubMethodId = "com.visualgdb.customstub";
		internal const string FullCustomMethodId = "com.visualgdb.fullcustom";
	}

	/// <summary>
	/// Cache behind Fallback, null until the first access.
	/// </summary>
	static LoadedBSP s_Fallback;
}
