/*
 * Picks a new local-Win32 or remote-Unix settings provider for the given build type.
 */
using VisualGDBProjectHelpers;

public class BuildSettingsProviderFactory
{
	public static BuildSettingsProvider CreateProvider(BuildType enSettingsType)
	{
		switch (enSettingsType)
		{
			case BuildType.LocalWin32: return new LocalWin32SettingsProvider();
			case BuildType.RemoteUnix: return new RemoteUnixSettingsProvider();
		}
		// Any other build type lands here, so callers must handle null.
		return null;
	}
}
