/// <summary>
/// A suggested settings change made from a fix of the BSP's automatic fix database: referencing
/// the framework (and setting the configuration) that provides a missing include directory.
/// </summary>
public partial class CppProjectArgumentExtractor
{
	private partial class ProjectSettingsAccessor
	{
		partial class FixConfigurationChange
		{
			public FixConfigurationChange(FrameworkFixer.FrameworkFix fix)
			{
				Fix = fix ?? throw new System.ArgumentNullException(nameof(fix));
			}

			/// <summary>The row text of the found-directories list: what the fix does.</summary>
			public override string ToString() => Fix.ToString();
		}
	}
}
