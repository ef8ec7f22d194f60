/// <summary>
/// String keys grouped by what they label: project source entries, frameworks, project identity and
/// coverage settings, and test framework and linker script settings. Each is a compile-time
/// constant, so its text is copied into every assembly that uses it and a changed value takes
/// effect only once those assemblies are rebuilt. The string is what gets matched, so a constant
/// can be renamed freely but editing its text changes what is looked up.
/// </summary>
public static class ProjectFileTokens
{
	public static class ProjectSourceKeys
	{
		public const string SourceFileKey = "SOURCE_FILE";
		public const string ResourceHeaderKey = "RESOURCE_HEADER";
		public const string SectionKey = "SECTION";
		public const string SourceTargetKey = "SOURCE_TARGET";
	}

	public static class FrameworkKeys
	{
		public const string FrameworkIdKey = "FRAMEWORK_ID";
		public const string FrameworkLocationKey = "FRAMEWORK_LOCATION";
		public const string FrameworkCaptionKey = "FRAMEWORK_CAPTION";
		public const string FrameworkTypeKey = "FRAMEWORK_TYPE";
	}

	public static class ProjectKeys
	{
		/// <summary>
		/// ID, VERSION, MCU, ROOT and SOURCE carry no prefix, unlike most keys here; SOURCE and
		/// SOURCE_FILE are different keys.
		/// </summary>
		public const string ProjectIdKey = "ID";
		public const string ProjectVersionKey = "VERSION";
		public const string McuKey = "MCU";
		public const string RootKey = "ROOT";
		public const string SourceKey = "SOURCE";
		public const string ExplicitLocationKey = "EXPLICIT_LOCATION";
		public const string ConfigurableProjectKey = "CONFIGURABLE_PROJECT";
		public const string ConfiguratorIdKey = "CONFIGURATOR_ID";
		public const string GeneratedProjectProfileKey = "GENERATED_PROJECT_PROFILE";
		public const string CoverageEnabledKey = "COVERAGE_ENABLED";
		public const string TargetsExcludedFromCoverageKey = "TARGETS_EXCLUDED_FROM_COVERAGE";
	}

	public static class TestKeys
	{
		public const string BspAliasKey = "BSP_ALIAS";
		public const string TestFrameworkIdKey = "TEST_FRAMEWORK_ID";
		public const string TestFrameworkNameKey = "TEST_FRAMEWORK_NAME";
		public const string TestFrameworkTargetKey = "TEST_FRAMEWORK_TARGET";
		public const string IsDummyKey = "IS_DUMMY";
		public const string ReferencedResourcesKey = "REFERENCED_RESOURCES";
		public const string LinkerScriptKey = "LINKER_SCRIPT";
		public const string ExplicitLinkerScriptKey = "EXPLICIT_LINKER_SCRIPT";
	}
}
