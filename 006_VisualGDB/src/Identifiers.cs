/// <summary>
/// Two classes of string constants: GUID strings written without braces plus display names, and
/// short page key names. LanguageServiceGuid holds the same value as ProjectTypeGuid. As const
/// fields, their values are compiled into every caller.
/// </summary>
public static class VisualKernelIdentifiers
{
	public const string PackageGuid = "F92A9961-F535-4F5C-A350-3C929D33C8F8";
	public const string ProjectTypeGuid = "63A3135F-717F-465B-B256-6ACE424DA1B5";
	public const string ProjectTypeName = "C/C++ (VisualKernel)";
	public const string ProjectKindName = "VisualKernel";
	public const string LanguageServiceGuid = "63A3135F-717F-465B-B256-6ACE424DA1B5";
	public const string EditorFactoryGuid = "8843B243-57DF-4E3D-866B-A60A7D3F6F4B";
}

public static class PageKeys
{
	public const string MainPageKey = "Main";
	public const string DescriptionKey = "Description";
	public const string SuggestForKey = "SuggestFor";
}
