/*
 * Holds serializable settings for NDK-based Android builds. The base class carries platform,
 * Cygwin, argument and debug options read by NdkBuildRunner. The derived class, stored under its
 * XmlType name, adds JNI-only, ANT, keystore, clean and framework options.
 */
using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Build
{
	public class AndroidNDKSettingsBase : BuildSubsystemSettingsBase
	{
		public string AndroidPlatform, CygwinPath, AdditionalBuildArguments, IntelliSenseEABI;
		public bool IsDebugConfiguration, DoNotEditAndroidManifest, CopyGDBServerBinaries;
	}

	[XmlType("com.visualgdb.build.android")]
	public class AndroidBuildSubsystemSettings : AndroidNDKSettingsBase
	{
		public bool JNIOnlyBuild;
		public string AdditionalANTArguments, AdditionalDirectoriesToDeleteOnClean, KeystorePath;
		public AndroidFrameworkReference[] ReferencedFrameworks;
		public bool DeleteANTFilesOnClean;
		public VisualGDBProjectHelpers.AndroidCustomActions CustomActions;
	}
}
