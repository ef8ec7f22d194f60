/*
 * Describes one ndk-build module: the line range it spans, its name, what it builds, its sources
 * and exported includes, and its per-module tool flags, which start as an empty non-null object.
 */
namespace VisualGDB.Android {
    public class AndroidModule {
        public int StartLine;
        public int Endline;
        public string Name;
        public AndroidModuleType OutputType;
        public string[] LocalSourceFiles;
        public string[] LocalExportIncludes;
        public AndroidModuleToolFlags Flags = new AndroidModuleToolFlags();
        public AndroidModule(int start, int end) {
            StartLine = start;
            Endline = end;
        }
        /// <summary>
        /// The parameterless constructor marks both line numbers as -1.
        /// </summary>
        public AndroidModule() : this(-1, -1) {
        }
        /// <summary>
        /// Builds a readable label from the output type and name, e.g. BUILD_STATIC_LIBRARY with
        /// Name "foo" gives "static library called foo", and an empty Name gives "... with unknown
        /// name".
        /// </summary>
        public override string ToString() {
            string b = "";
            switch (OutputType) {
            case AndroidModuleType.BUILD_SHARED_LIBRARY:
                b += "shared library";
                break;
            case AndroidModuleType.BUILD_STATIC_LIBRARY:
                b += "static library";
                break;
            case AndroidModuleType.PREBUILT_SHARED_LIBRARY:
                b += "prebuilt shared library";
                break;
            case AndroidModuleType.PREBUILT_STATIC_LIBRARY:
                b += "prebuilt static library";
                break;
            case AndroidModuleType.BUILD_EXECUTABLE:
                b += "executable";
                break;
            default:
                b += "unknown library type";
                break;
            }
            b += " ";
            if (string.IsNullOrEmpty(Name)) {
                b += "with unknown name";
            } else {
                b = b + "called " + Name;
            }
            return b;
        }
    }
}
