using VisualGDB.Backend.Subsystems.Build.CMake;

/// <summary>
/// One build type of a CMake project as the IDE shows it among the solution configurations
/// (Debug, Release, RelWithDebInfo, MinSizeRel). Its name becomes CMAKE_BUILD_TYPE, written in the
/// case the project mode asks for. Project kinds derive their own (the Android one adds the ABI).
/// </summary>
internal class CMakeBuildConfiguration : IFileSource
{
	public readonly CMakeProject Owner;
	public readonly string Name;
	public readonly bool IsDebug;

	public CMakeBuildConfiguration(CMakeProject owner, string name, bool isDebug)
	{
		Owner = owner;
		Name = name;
		IsDebug = isDebug;
	}

	/// <summary>The ABI the configuration builds for; null where the project kind has none.</summary>
	public virtual string Abi => null;

	/// <summary>The platform name the IDE shows next to the configuration; null for the default one.</summary>
	public virtual string PlatformName => Abi;

	public string Title => Name;
	public string Description => IsDebug ? Name + " (debug)" : Name;
	public bool? IsEnabled => true;

	/// <summary>The name written in <paramref name="nameCase"/>: "DEBUG", "debug" or "Debug".</summary>
	public string GetBuildTypeName(CMakeBuildSubsystemSettings.ConfigurationTypeCase nameCase)
	{
		if (string.IsNullOrEmpty(Name))
			return Name;
		switch (nameCase)
		{
			case CMakeBuildSubsystemSettings.ConfigurationTypeCase.Upper:
				return Name.ToUpperInvariant();
			case CMakeBuildSubsystemSettings.ConfigurationTypeCase.Lower:
				return Name.ToLowerInvariant();
			default:
				return char.ToUpperInvariant(Name[0]) + Name.Substring(1).ToLowerInvariant();
		}
	}

	public override string ToString() => Name;
}
