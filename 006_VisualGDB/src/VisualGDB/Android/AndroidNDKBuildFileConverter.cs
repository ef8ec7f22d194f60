/*
 * Pairs a regex with a set of folder names, and lists the module kinds AndroidModuleType can name.
 */
using MeldeTia;
using System.Text.RegularExpressions;


namespace VisualGDB.Android
{
	public struct AndroidEABIInfo
	{
		public SerializableRegexNocase Regex;
		public string[] FolderNames;
	}

	public enum AndroidModuleType { BUILD_SHARED_LIBRARY, BUILD_STATIC_LIBRARY, PREBUILT_SHARED_LIBRARY, PREBUILT_STATIC_LIBRARY, BUILD_EXECUTABLE }
}
