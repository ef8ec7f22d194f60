using BSPEngine;

/// <summary>
/// The automatic fixes a BSP ships for its projects (AutoFixes.xml next to the BSP): which source
/// files, include directories and configuration files provide a symbol, and which framework
/// reference or configuration settings make them part of a project. Entries point at each other
/// by index, one-based where a 0 means "none". Read with XmlTools.LoadObject.
/// </summary>
public class ConfigurationFixDatabase
{
	/// <summary>A source file or include directory that a fix brings into the project.</summary>
	public class ObjectEntry
	{
		/// <summary>The path, with $$SYS:BSP_ROOT$$ for the BSP's directory.</summary>
		public string ObjectName;
		/// <summary>The fragment of Configuration that enables the object; 0 when none is needed.</summary>
		public int OneBasedConfigurationFragmentIndex;
		/// <summary>The framework of Frameworks that contains the object; 0 when it is not part of one.</summary>
		public int OneBasedFrameworkIndex;

		public override string ToString() => ObjectName;
	}

	/// <summary>A symbol defined in one of the source files.</summary>
	public class SecondaryObjectEntry
	{
		/// <summary>The symbol's name.</summary>
		public string ObjectName;
		/// <summary>The zero-based index of the defining file in SourceFiles.</summary>
		public int PrimaryObjectIndex;

		public override string ToString() => ObjectName;
	}

	/// <summary>A framework a fix references, by its ID.</summary>
	public class FrameworkReference
	{
		public string ID;
		/// <summary>
		/// Framework properties the framework needs to work at all; a fix that adds the framework
		/// sets those the project does not set yet.
		/// </summary>
		public SysVarEntry[] MinimalConfiguration;

		public override string ToString() => ID;
	}

	/// <summary>Configuration settings (framework or MCU properties) that a fix applies.</summary>
	public struct ConfigurationFragment
	{
		public SysVarEntry[] RequestedConfiguration;
	}

	/// <summary>A setting of a configuration header that makes the header provide some symbols.</summary>
	public class ConfigurationFileEntry
	{
		/// <summary>The configuration header (as its template names it).</summary>
		public string File;
		/// <summary>The setting (macro) in the header.</summary>
		public string Name;
		/// <summary>The value that enables the symbols.</summary>
		public string Value;
		public string[] ProvidedSymbols;

		public override string ToString() => File + ": " + Name + "=" + Value;
	}

	public ObjectEntry[] SourceFiles;
	public ObjectEntry[] IncludeDirectories;
	public SecondaryObjectEntry[] Symbols;
	public FrameworkReference[] Frameworks;
	public ConfigurationFragment[] ConfigurationTable;
	public ConfigurationFileEntry[] ConfigurationFileEntries;
}
