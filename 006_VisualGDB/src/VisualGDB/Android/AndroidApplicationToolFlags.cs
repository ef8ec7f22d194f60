/*
 * Plain holder for application-wide NDK build settings whose field names follow Application.mk
 * variables; it has no behavior.
 */
namespace VisualGDB.Android {
    public class AndroidApplicationToolFlags {
        public string APP_ABI;
        public string NDK_TOOLCHAIN_VERSION;
        public string APP_STL;
        public string CFLAGS;
        public string CXXFLAGS;
        public string LDFLAGS;
        public string TestFlags;
        public AndroidApplicationToolFlags() {
        }
    }
}
