/// <summary>
/// Kinds of Android project the New Project wizard creates or imports; the source and platform
/// pages show their panels by it.
/// </summary>
public static class ProjectTypes
{
	public enum ProjectType
	{
		/// <summary>A new application built with ndk-build makefiles.</summary>
		NewApp,
		/// <summary>A new application built with CMake.</summary>
		NewCMakeApp,
		/// <summary>A new application built with Gradle.</summary>
		NewGradleApp,
		/// <summary>A new native library.</summary>
		NativeLibrary,
		/// <summary>A new project from a user template.</summary>
		NewFromTemplate,
		/// <summary>A copy of one of the NDK samples.</summary>
		CloneNdkSample,
		/// <summary>A sample of an installed framework.</summary>
		FrameworkSample,
		/// <summary>An existing project on disk.</summary>
		ImportExisting,
		/// <summary>An imported existing application.</summary>
		ImportedApp,
		/// <summary>An imported existing library.</summary>
		ImportedLibrary,
		/// <summary>A Gradle-based project.</summary>
		Gradle,
	}
}
