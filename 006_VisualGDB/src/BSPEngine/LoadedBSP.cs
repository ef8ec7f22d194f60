using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BSPEngine
{
	/// <summary>
	/// A BSP read from its folder's BSP.xml, with each MCU's settings joined to its family's.
	/// </summary>
	public partial class LoadedBSP
	{
		public const string DefinitionFileName = "BSP.xml";

		public enum BSPSource
		{
			Package,
			RelativePathReference,
			BuiltIn,
			Synthesized,
		}

		public BoardSupportPackage BSP;
		public LoadedToolchain Toolchain;
		public string Directory;
		public BSPSource Source;
		/// <summary>The multi-version folder this BSP's folder is one version of; null for a plain BSP folder.</summary>
		public MultiVersionContext MultiVersionContext;
		public LoadedMCU[] MCUs = new LoadedMCU[0];
		public List<LoadedDebugMethod> KnownDebugMethods = new List<LoadedDebugMethod>();
		/// <summary>
		/// $$SYS:...$$ variables this BSP sets for its MCUs (SYS:BSP_ROOT after a move, for
		/// example); they win over the defaults built from the folders.
		/// </summary>
		public Dictionary<string, string> SystemVariables = new Dictionary<string, string>();

		/// <summary>
		/// The MCU of this BSP with the given ID (compared ignoring case); null when the BSP has no
		/// such MCU.
		/// </summary>
		public LoadedMCU FindMCUByID(string id)
		{
			if (id == null)
				return null;
			return MCUs?.FirstOrDefault(m => StringComparer.InvariantCultureIgnoreCase.Equals(m?.MCU?.ID, id));
		}

		public static BoardSupportPackage LoadBSPObject(string directory)
		{
			return XmlTools.LoadObject<BoardSupportPackage>(Path.Combine(directory, DefinitionFileName));
		}

		/// <summary>
		/// Reads BSP.xml from the summary's folder. A BSP made for another GNU target than the
		/// toolchain's (or its compatible one) cannot be used with it and is refused.
		/// </summary>
		public static LoadedBSP Load(BSPSummary summary, LoadedToolchain toolchain, BSPSource source)
		{
			var bsp = LoadBSPObject(summary.Directory);
			var tc = toolchain?.Toolchain;
			if (tc != null && !string.IsNullOrEmpty(bsp.GNUTargetID) && bsp.GNUTargetID != tc.GNUTargetID && bsp.GNUTargetID != tc.CompatibleTargetID)
				throw new Exception($"The BSP in {summary.Directory} is for {bsp.GNUTargetID}, not for the {tc.GNUTargetID} toolchain");
			var result = Create(toolchain, summary.Directory, bsp, source);
			result.MultiVersionContext = (summary as ExtendedBSPSummary)?.MultiVersionContext;
			return result;
		}

		/// <summary>
		/// Wraps a package built in memory (for toolchains that bring their own device lists).
		/// </summary>
		public static LoadedBSP SynthesizeForToolchain(LoadedToolchain toolchain, string directory, BoardSupportPackage bsp)
		{
			return Create(toolchain, directory, bsp, BSPSource.Synthesized);
		}

		static LoadedBSP Create(LoadedToolchain toolchain, string directory, BoardSupportPackage bsp, BSPSource source)
		{
			var result = new LoadedBSP { BSP = bsp, Toolchain = toolchain, Directory = directory, Source = source };
			var families = (bsp.MCUFamilies ?? new MCUFamily[0]).Where(f => f.ID != null).GroupBy(f => f.ID).ToDictionary(g => g.Key, g => g.First());
			result.MCUs = (bsp.SupportedMCUs ?? new MCU[0]).Select(m =>
			{
				MCUFamily family = null;
				if (m.FamilyID != null)
					families.TryGetValue(m.FamilyID, out family);
				return new LoadedMCU(result, m, family);
			}).ToArray();
			return result;
		}

		/// <summary>
		/// Joins two command-line flag strings with a space; a null or empty side gives the other.
		/// </summary>
		public static string Combine(string a, string b)
		{
			if (string.IsNullOrEmpty(a))
				return b;
			if (string.IsNullOrEmpty(b))
				return a;
			return a + " " + b;
		}

		/// <summary>
		/// Appends b to a; a null side gives the other (both null give null).
		/// </summary>
		public static T[] Combine<T>(T[] a, T[] b)
		{
			if (a == null)
				return b;
			if (b == null)
				return a;
			return a.Concat(b).ToArray();
		}

		/// <summary>
		/// Joins two strings with the separator, leaving out an empty side.
		/// </summary>
		public static string Combine(string a, string b, string separator)
		{
			if (string.IsNullOrEmpty(a))
				return b;
			if (string.IsNullOrEmpty(b))
				return a;
			return a + separator + b;
		}

		public override string ToString() => BSP?.PackageDescription ?? BSP?.PackageID;

		public class LoadedMCU
		{
			public LoadedBSP BSP;
			public MCU MCU;
			public MCUFamily Family;
			/// <summary>
			/// The MCU with its family's flags, files and variables added to its own.
			/// </summary>
			public MCU ExpandedMCU;

			/// <summary>
			/// The file describing the MCU's registers, as the expanded MCU holds it; setting it
			/// changes the expanded MCU (a relocated BSP points it at the new place).
			/// </summary>
			public string MCUDefinitionFile
			{
				get => ExpandedMCU?.MCUDefinitionFile;
				set
				{
					if (ExpandedMCU != null)
						ExpandedMCU.MCUDefinitionFile = value;
				}
			}

			public LoadedMCU()
			{
			}

			public LoadedMCU(LoadedBSP bsp, MCU mcu, MCUFamily family)
			{
				BSP = bsp;
				MCU = mcu;
				Family = family;
				var expanded = mcu.MemberwiseCloneMCU();
				if (family != null)
				{
					expanded.CompilationFlags = (family.CompilationFlags ?? new ToolFlags()).Merge(mcu.CompilationFlags);
					expanded.AdditionalSourceFiles = Combine(family.AdditionalSourceFiles, mcu.AdditionalSourceFiles);
					expanded.AdditionalHeaderFiles = Combine(family.AdditionalHeaderFiles, mcu.AdditionalHeaderFiles);
					expanded.AdditionalSystemVars = Combine(family.AdditionalSystemVars, mcu.AdditionalSystemVars);
				}
				ExpandedMCU = expanded;
			}

			public override string ToString() => ExpandedMCU?.UserFriendlyName ?? ExpandedMCU?.ID;
		}

		/// <summary>
		/// An MCU together with the values a project chose for its settings.
		/// </summary>
		public class ConfiguredMCU
		{
			public readonly LoadedMCU MCU;
			public readonly Dictionary<string, string> Configuration;
			/// <summary>The mcu.mak file written for this configuration; null when none was generated.</summary>
			public string GeneratedMakFileName;

			public ConfiguredMCU(LoadedMCU mcu, Dictionary<string, string> configuration)
			{
				MCU = mcu;
				Configuration = configuration ?? new Dictionary<string, string>();
			}

			public LoadedBSP BSP => MCU.BSP;
			public MCU ExpandedMCU => MCU.ExpandedMCU;

			/// <summary>
			/// True when the device's memories are known (listed or given by FLASH/RAM sizes).
			/// </summary>
			public bool HasMemoryLayout => ExpandedMCU?.GetEffectiveMemoryMap() != null;

			/// <summary>
			/// The $$NAME$$ variables of this MCU: the BSP, toolchain and shared folders (SYS:...), the
			/// MCU's own system variables, then the chosen settings, which win over the rest.
			/// </summary>
			public Dictionary<string, string> BuildSystemDictionary(SystemDirectories directories)
			{
				var result = new Dictionary<string, string>();
				result["SYS:BSP_ROOT"] = BSP?.Directory;
				if (BSP?.Toolchain != null)
					result["SYS:TOOLCHAIN_ROOT"] = BSP.Toolchain.Directory;
				if (directories.TestFWBase != null)
					result["SYS:TESTFW_BASE"] = directories.TestFWBase;
				if (directories.EFPBase != null)
					result["SYS:EFP_BASE"] = directories.EFPBase;
				foreach (var kv in BSP?.SystemVariables ?? new Dictionary<string, string>())
					result[kv.Key] = kv.Value;
				result["SYS:MCU_ID"] = ExpandedMCU?.ID;
				foreach (var v in ExpandedMCU?.AdditionalSystemVars ?? new SysVarEntry[0])
					result[v.Key] = v.Value;
				foreach (var kv in Configuration)
					result[kv.Key] = kv.Value;
				return result;
			}

			static readonly Regex VariableReference = new Regex(@"\$\$([^$]+)\$\$");

			internal static string Expand(string text, Dictionary<string, string> variables)
			{
				if (text == null)
					return null;
				return VariableReference.Replace(text, m => variables.TryGetValue(m.Groups[1].Value, out var v) && v != null ? v : m.Value);
			}

			static string[] Expand(string[] items, Dictionary<string, string> variables) => items?.Select(s => Expand(s, variables)).ToArray();

			/// <summary>
			/// A copy of the flags with $$NAME$$ references replaced from BuildSystemDictionary; unknown
			/// names stay as they are.
			/// </summary>
			public ToolFlags ExpandToolFlags(ToolFlags flags)
			{
				if (flags == null)
					return null;
				return ExpandToolFlags(BuildSystemDictionary(new SystemDirectories()), flags);
			}

			/// <summary>
			/// A copy of the flags with $$NAME$$ references replaced from the given variables (those
			/// of BuildSystemDictionary with the project's directories, for example); null flags
			/// stand for the MCU's own compilation flags, and an MCU without any gives empty flags.
			/// </summary>
			public ToolFlags ExpandToolFlags(Dictionary<string, string> vars, ToolFlags flags)
			{
				flags = flags ?? ExpandedMCU?.CompilationFlags ?? new ToolFlags();
				vars = vars ?? BuildSystemDictionary(new SystemDirectories());
				var result = flags.Merge(null);
				result.PreprocessorMacros = Expand(flags.PreprocessorMacros, vars);
				result.IncludeDirectories = Expand(flags.IncludeDirectories, vars);
				result.AdditionalLibraryDirectories = Expand(flags.AdditionalLibraryDirectories, vars);
				result.AdditionalLibraries = Expand(flags.AdditionalLibraries, vars);
				result.AdditionalLinkerInputs = Expand(flags.AdditionalLinkerInputs, vars);
				result.CFLAGS = Expand(flags.CFLAGS, vars);
				result.CXXFLAGS = Expand(flags.CXXFLAGS, vars);
				result.ASFLAGS = Expand(flags.ASFLAGS, vars);
				result.LDFLAGS = Expand(flags.LDFLAGS, vars);
				result.COMMONFLAGS = Expand(flags.COMMONFLAGS, vars);
				result.LinkerScript = Expand(flags.LinkerScript, vars);
				return result;
			}

			public override string ToString() => MCU?.ToString();
		}

		public partial class LoadedDebugMethod
		{
			public string Directory;
			public DebugMethod Method;

			/// <summary>
			/// Adds each method of the package file to result, with the package's folder.
			/// </summary>
			public static void LoadMethodsFromPackage(string directory, string packageFile, List<LoadedDebugMethod> result)
			{
				var package = XmlTools.LoadObject<EmbeddedDebugPackage>(packageFile, PropertyEntry.EntryTypes);
				foreach (var method in package.SupportedDebugMethods ?? new DebugMethod[0])
				{
					var loaded = new LoadedDebugMethod { Directory = directory, Method = method, Package = package };
					loaded.LoadExtension();
					result.Add(loaded);
				}
			}

			public override string ToString() => Method?.ToString();
		}

		/// <summary>
		/// A framework package (EFP.xml) and the folder it was read from.
		/// </summary>
		public class LoadedEFP
		{
			public string Directory;
			public EmbeddedFrameworkPackage Package;
		}
	}
}
