/// <summary>
/// The kind of the startup project as far as the Android and native commands care: what
/// ProjectTypeDetector found, and with it which commands are shown.
/// </summary>
public enum AndroidProjectKind
{
	/// <summary>No project, or none that could be examined.</summary>
	None,
	/// <summary>The project was examined but matches none of the known kinds.</summary>
	Undefined,
	/// <summary>A project of a type the add-in does not handle.</summary>
	Other,
	/// <summary>A project with the add-in's own settings file.</summary>
	VisualGDB,
	/// <summary>An Android application project built by the IDE's own Android tools.</summary>
	AndroidApp,
	/// <summary>A native library built for the Android platform of the solution.</summary>
	AndroidJniLib,
	/// <summary>An .androidproj packaging project.</summary>
	AndroidPackagingProject,
	/// <summary>An ndk-build project.</summary>
	AndroidNdk,
	/// <summary>A Gradle-built Android project.</summary>
	AndroidGradle,
	/// <summary>A native project built for Windows.</summary>
	WindowsNative,
}
