/*
 * Generates a CMake script (bsp.cmake) from a board support package and writes a .ver file beside
 * it to mark it as current. GenerateBspFile skips work when that pair is up to date. Otherwise it
 * reloads the package, either from BSP.xml in the installation directory or by round-tripping the
 * given object through XML, and it also stops for packages that name a build engine. Generate
 * appends four named blocks in a fixed order (system variables, family/MCU/conditional flags,
 * framework loading, framework instantiation), writes them out, then writes the .ver file. The
 * path-to-condition map built in the constructor is shared by every source and framework emission.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Embedded.CMake;

class BspCmakeWriter : CMakeWriterBase
{
	readonly BoardSupportPackage bsp;

	/// <summary>
	/// Keys compare case-insensitively, so paths differing only in case share one condition.
	/// </summary>
	Dictionary<string, Condition> _conditionsByPath = new Dictionary<string, Condition>(StringComparer.InvariantCultureIgnoreCase);
	public const string BspFileName = "bsp.cmake";
	public BspCmakeWriter(BoardSupportPackage bsp)
	{
		this.bsp = bsp;
		// A null FileConditions leaves the map empty; for duplicate paths the last entry wins.
		foreach(var fc in this.bsp.FileConditions ?? new FileCondition[] { })
			_conditionsByPath[fc.FilePath] = fc.ConditionToInclude;
	}

	/// <summary>
	/// Returns true only when the script exists, its .ver file exists, and that file's text exactly
	/// equals GeneratedHeader; any other content forces regeneration.
	/// </summary>
	public static bool IsUpToDate(string bspInstallationDir, string fileName = null)
	{
		if (fileName == null)
			fileName = BspFileName;
		string file_path = Path.Combine(bspInstallationDir, fileName);
		if (!File.Exists(file_path))
			return false;
		file_path+= ".ver";
		if (!File.Exists(file_path))
			return false;
		if (File.ReadAllText(file_path) != GeneratedHeader)
			return false;
		return true;
	}

	private void GenerateDynamicFlagVariables()
	{
		using (CommentBlock("visualgdb_bsp_compute_mcu_family_flags", "family"))
		{
			bool first = true;
			foreach (var mcu in bsp.MCUFamilies.EnsureNotNull())
			{
				// The first family opens the if chain and later ones become elseif branches, each
				// comparing the family argument to the family ID as strings.
				AddLine(first ? "if" : "elseif", "\"${family}\" STREQUAL \"" + mcu.ID + "\"");
				first = false;
				using (AddIndent())
				{
					EmitToolFlags(mcu.CompilationFlags, true, VariableScope.ParentScope);
					EmitSourceList(_conditionsByPath, "_sources", true, VariableScope.ParentScope, mcu.AdditionalSourceFiles, mcu.AdditionalHeaderFiles);
				}
			}
			// With no families no if was written, so endif is skipped to keep the script balanced.
			if (!first)
				AddLine("endif", "");
		}
		AddNewLine();

		using (CommentBlock("visualgdb_bsp_compute_mcu_flags", "mcu"))
		{
			bool first = true;
			Dictionary<string, KeilCPUType> cpuCollections = null;
			foreach (var mcu in bsp.SupportedMCUs)
			{
				AddLine(first ? "if" : "elseif", "\"${mcu}\" STREQUAL \"" + mcu.ID + "\"");
				first = false;
				using (AddIndent())
				{
					EmitToolFlags(mcu.CompilationFlags, true, VariableScope.ParentScope);
					EmitSourceList(_conditionsByPath, "_sources", true, VariableScope.ParentScope, mcu.AdditionalSourceFiles, mcu.AdditionalHeaderFiles);
					var kx = mcu.KeilExtension;
					if (kx != null)
					{
						// The Keil CPU table is looked up only once an MCU with a Keil extension
						// is reached; if it is unavailable, the CPU-specific flags below are
						// skipped.
						if (cpuCollections == null)
							cpuCollections = KnownFiles.KeilCpuTypes.Value?.ToOverridingDictionary(c => c.ID);
						EmitScalarSet("_keil_entry_point", kx.EntryPoint ?? "", VariableScope.ParentScope);
						EmitScalarSet("_keil_first_symbol", kx.FirstSymbol ?? "", VariableScope.ParentScope);
						string base_flags = ""; 
						// 0xFFFFFFFF means no base is given. For example, RAMBase 0x20000000 with
						// FLASHBase 0xFFFFFFFF yields "--rw-base 0x20000000" once Trim drops the
						// leading space.
						if (mcu.RAMBase != 0xFFFFFFFF)
							base_flags += string.Format(" --rw-base 0x{0:x8}", mcu.RAMBase);
						if (mcu.FLASHBase != 0xFFFFFFFF)
							base_flags += string.Format(" --ro-base 0x{0:x8}", mcu.FLASHBase);
						
						EmitScalarSet("_keil_base_flags", base_flags.Trim(), VariableScope.ParentScope);

						// A missing CPUType is looked up as the empty string.
						var cpu_defs = cpuCollections == null ? null : cpuCollections.GetOrDefault(kx.CPUType ?? "");
						if (cpu_defs != null)
						{
							EmitSetCommand("_keil_armcc_flags", ValueMerge.Replace2, cpu_defs.ClassicFlags?.Split(' '), VariableScope.ParentScope);
							EmitSetCommand("_keil_armclang_flags", ValueMerge.Replace2, cpu_defs.ClangFlags?.Split(' '), VariableScope.ParentScope);
						}
					}
				}
			}
			// An MCU name matching no branch reaches this else and stops CMake with a fatal error.
			AddLine("else", "");
			using (AddIndent())
				AddLine("message", "FATAL_ERROR \"Unknown MCU: ${mcu}\"");
			AddLine("endif", "");
		}
		AddNewLine();

		using (CommentBlock("visualgdb_bsp_compute_conditional_flags", null))
		{
			foreach (var flags in bsp.ConditionalFlags.EnsureNotNull())
			{
				// Entries lacking either a condition or flags contribute nothing.
				if (flags.FlagCondition == null || flags.Flags == null)
					continue;
				var conv = ConditionTranslator.Translate(flags.FlagCondition);
				// The translator may return helper lines that must precede the if block using its
				// condition text.
				if (conv.Lines != null)
				{
					foreach (var sf in conv.Lines)
						AddLine(sf);
				}
				using (AddConditionalBlock(conv.Text))
					EmitToolFlags(flags.Flags, true, VariableScope.Propagate);
			}
			// Runs after all conditional blocks, so each of these variables is passed to
			// EmitInheritVariable once, with whatever the branches set.
			foreach (string name in new string[] { "_includes", "_defines", "_cflags", "_ldflags", "_linker_script" })
				EmitInheritVariable(name);
		}
		AddNewLine();
	}
	private void InstantiateReferencedFrameworks()
	{
		using (CommentBlock("visualgdb_bsp_instantiate_referenced_frameworks", null))
		{
			// Cleared before the frameworks are emitted.
			EmitScalarSet("_framework_libraries", "", VariableScope.None);
			EmitFrameworks(EmbeddedFrameworkType.BSP, bsp.Frameworks, _conditionsByPath, FrameworkEmitMode.EmitSources, false);
		}
	}
	private void DownloadReferencedFrameworks()
	{
		using (CommentBlock("visualgdb_bsp_load_referenced_frameworks", null))
			EmitFrameworks(EmbeddedFrameworkType.BSP, bsp.Frameworks, _conditionsByPath, FrameworkEmitMode.LoadVariables, false);
	}
	/// <summary>
	/// Records each emitted name so it is later inherited and listed in _bsp_variables; the set
	/// lists a name assigned in several branches only once.
	/// </summary>
	void AddBasicVar(string name, string value, HashSet<string> dict)
	{
		EmitScalarSet(name, value, VariableScope.None);
		dict.Add(name);
	}
	private void AddSystemVarInit()
	{
		using (CommentBlock("visualgdb_bsp_load_system_variables", null))
		{
			HashSet<string> references = new HashSet<string>();
			bool first_entry = true;
			// Default family when the matched MCU has no FamilyID.
			AddBasicVar("BSP_MCU_FAMILY", "UNDEFINED", references);
			foreach (var mcu in bsp.SupportedMCUs)
			{
				AddLine(first_entry ? "if" : "elseif", "\"${BSP_MCU}\" STREQUAL \"" + mcu.ID + "\"");
				first_entry = false;
				using (AddIndent())
				{
					if (!string.IsNullOrEmpty(mcu.FamilyID))
						AddBasicVar("BSP_MCU_FAMILY", mcu.FamilyID, references);
					foreach (SysVarEntry var in mcu.AdditionalSystemVars.EnsureNotNull())
						AddBasicVar(ConditionTranslator.ToConfigVariable(var.Key), var.Value, references);
					EmitConfigurableProperties(mcu.ConfigurableProperties);
				}
			}
			AddLine("else", "");
			using (AddIndent())
				AddLine("message", "FATAL_ERROR \"Unknown MCU: ${mcu}\"");
			AddLine("endif", "");
			first_entry = true;
			// This chain has no else, so an unknown or UNDEFINED family simply adds nothing.
			if (!bsp.MCUFamilies.IsNullOrEmpty())
			{
				foreach (var mcu in bsp.MCUFamilies)
				{
					AddLine(first_entry ? "if" : "elseif", "\"${BSP_MCU_FAMILY}\" STREQUAL \"" + mcu.ID + "\"");
					first_entry = false;
					using (AddIndent())
					{
						foreach (SysVarEntry var in mcu.AdditionalSystemVars.EnsureNotNull())
							AddBasicVar(ConditionTranslator.ToConfigVariable(var.Key), var.Value, references);
						EmitConfigurableProperties(mcu.ConfigurableProperties);
					}
				}
				AddLine("endif", "");
			}
			AddNewLine();

			foreach (string variableName in references)
				EmitInheritVariable(variableName);

			EmitSetCommand("_bsp_variables", ValueMerge.Replace2, references, VariableScope.ParentScope);
		}
	}
	/// <summary>
	/// The calls' order is the order of the blocks in the file. The .ver file is written only after
	/// WriteToFile returns, so a failed write leaves IsUpToDate false.
	/// </summary>
	public void Generate(string outputDir)
	{
		AddSystemVarInit();
		GenerateDynamicFlagVariables();
		DownloadReferencedFrameworks();
		InstantiateReferencedFrameworks();
		var path = Path.Combine(outputDir, BspFileName);
		WriteToFile(path);
		File.WriteAllText(path + ".ver", CMakeWriterBase.GeneratedHeader);
	}

	public static void GenerateBspFile(BoardSupportPackage bsp, string bspInstallationDir, bool forceInvalidation = false)
	{
		// forceInvalidation skips the freshness check.
		if (!forceInvalidation && IsUpToDate(bspInstallationDir))
			return;

		string bspPath = Path.Combine(bspInstallationDir, "BSP.xml");
		// A BSP.xml on disk overrides the passed object; the passed object is required only when
		// that file is absent.
		if (File.Exists(bspPath))
			bsp = XmlTools.LoadObject<BoardSupportPackage>(bspPath);
		else
		{
			//Re-deserialize to flush all data like inactive defaults
			string serialized = XmlTools.SaveObjectToString(bsp ?? throw new Exception("BSP object is undefined"));
			bsp = XmlTools.LoadObjectFromString<BoardSupportPackage>(serialized);
		}

		// Packages naming a BuildEngineID get no script and no .ver file.
		if (!string.IsNullOrEmpty(bsp.BuildEngineID))
			return;

		BspCmakeWriter cfg = new BspCmakeWriter(bsp);
		cfg.Generate(bspInstallationDir);
	}
}
