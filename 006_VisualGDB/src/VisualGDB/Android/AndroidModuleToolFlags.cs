/*
 * Holds the per-module compiler and linker settings of an ndk-build module.
 */
namespace VisualGDB.Android {
    public class AndroidModuleToolFlags {
        public string[] IncludeDirectories;
        public string[] StaticLibraries;
        public string[] SharedLibraries;
        public string[] SystemLibraries;
        public string CFLAGS;
        public string CXXFLAGS;
        public string LDFLAGS;
        public string LOCAL_CPP_FEATURES;
        /// <summary>
        /// Marking the conversion obsolete with error set to true makes any code that uses it fail
        /// to compile.
        /// </summary>
        [System.Obsolete("Deprecated", true)]
        public static implicit operator BSPEngine.ToolFlags(AndroidModuleToolFlags androidFlags) {
            if (androidFlags == null) {
                return null;
            }
            // Null maps to null; otherwise the static, shared and system library lists are merged
            // in that order by LoadedBSP.Combine into AdditionalLinkerInputs, and
            // LOCAL_CPP_FEATURES is not carried over.
            return new BSPEngine.ToolFlags(){IncludeDirectories = androidFlags.IncludeDirectories, AdditionalLinkerInputs = BSPEngine.LoadedBSP.Combine<string>(BSPEngine.LoadedBSP.Combine<string>(androidFlags.StaticLibraries, androidFlags.SharedLibraries), androidFlags.SystemLibraries), CFLAGS = androidFlags.CFLAGS, CXXFLAGS = androidFlags.CXXFLAGS, LDFLAGS = androidFlags.LDFLAGS};
        }
        public AndroidModuleToolFlags() {
        }
    }
}
