namespace VisualGDB.Linux_Packages
{
    /// <summary>
    /// The Linux packages the product installs on build and target machines when they are
    /// missing: the Debian name (and the RPM name where it differs) and how to tell that the
    /// package is already there.
    /// </summary>
    public static class LinuxPackages
    {
        static TestableLinuxPackage Create(string id, string name, string debianPackage, string rpmPackage, string binary, params string[] alternativeBinaries)
        {
            return new TestableLinuxPackage
            {
                ID = id,
                UserFriendlyName = name,
                DefaultPackageName = debianPackage,
                AlternativeRPMPackageName = rpmPackage,
                BinaryToCheck = binary,
                AlternativeBinaries = alternativeBinaries.Length > 0 ? alternativeBinaries : null,
            };
        }

        /// <summary>
        /// The C/C++ compiler and make, as one meta-package on Debian.
        /// </summary>
        public static readonly TestableLinuxPackage BuildEssential = Create("build-essential", "Build tools (gcc, g++, make)", "build-essential", "gcc-c++", "make");

        public static readonly TestableLinuxPackage GCC = Create("gcc", "GCC", "g++", "gcc-c++", "g++");
        public static readonly TestableLinuxPackage Make = Create("make", "Make", "make", null, "make");
        public static readonly TestableLinuxPackage Binutils = Create("binutils", "Binutils", "binutils", null, "ld", "objdump");
        public static readonly TestableLinuxPackage LLVMClang = Create("clang", "Clang", "clang", null, "clang");
        public static readonly TestableLinuxPackage Python = Create("python", "Python", "python3", null, "python3", "python");
        public static readonly TestableLinuxPackage Pkg_config = Create("pkg-config", "pkg-config", "pkg-config", "pkgconfig", "pkg-config");
        public static readonly TestableLinuxPackage CMake = Create("cmake", "CMake", "cmake", null, "cmake");
        public static readonly TestableLinuxPackage Ninja = Create("ninja", "Ninja", "ninja-build", null, "ninja", "ninja-build");
        public static readonly TestableLinuxPackage GdbServer = Create("gdbserver", "gdbserver", "gdbserver", "gdb-gdbserver", "gdbserver");
        public static readonly TestableLinuxPackage Valgrind = Create("valgrind", "Valgrind", "valgrind", null, "valgrind");

        /// <summary>
        /// Qt 5 development files with qmake.
        /// </summary>
        public static readonly TestableLinuxPackage QMakeQt5 = Create("qt5-qmake", "Qt 5 development files", "qtbase5-dev", "qt5-qtbase-devel", "qmake-qt5", "qmake");
        public static readonly TestableLinuxPackage QMakeQt4 = Create("qt4-qmake", "Qt 4 development files", "libqt4-dev", "qt-devel", "qmake-qt4", "qmake");

        /// <summary>
        /// What the kernel's graphical configurator (make xconfig) builds against.
        /// </summary>
        public static readonly TestableLinuxPackage QtDevelopment = Create("qt-dev", "Qt development files", "qtbase5-dev", "qt5-qtbase-devel", "qmake-qt5", "qmake");

        /// <summary>
        /// The library the kernel's console configurator (make menuconfig) builds against.
        /// </summary>
        public static readonly TestableLinuxPackage Ncurses = new TestableLinuxPackage
        {
            ID = "ncurses-dev",
            UserFriendlyName = "ncurses development files",
            DefaultPackageName = "libncurses-dev",
            AlternativeRPMPackageName = "ncurses-devel",
            CommandLineTests = new[] { "test -e /usr/include/ncurses.h || test -e /usr/include/ncurses/ncurses.h" },
        };

        /// <summary>
        /// Headers of the running kernel, needed to build kernel modules.
        /// </summary>
        public static readonly TestableLinuxPackage KernelModulePackage = new TestableLinuxPackage
        {
            ID = "kernel-headers",
            UserFriendlyName = "Kernel headers",
            DefaultPackageName = "linux-headers-generic",
            AlternativeRPMPackageName = "kernel-devel",
            CommandLineTests = new[] { "test -d /lib/modules/$(uname -r)/build" },
        };

        /// <summary>
        /// Mounting Windows shares through the kernel's CIFS file system.
        /// </summary>
        public static readonly TestableLinuxPackage SMBMounterSysFile = Create("cifs-utils", "CIFS mount tools", "cifs-utils", null, "mount.cifs");

        /// <summary>
        /// Mounting Windows shares without kernel support, through the SMB client library.
        /// </summary>
        public static readonly TestableLinuxPackage SMBMounterSharedObject = new TestableLinuxPackage
        {
            ID = "libsmbclient",
            UserFriendlyName = "SMB client library",
            DefaultPackageName = "libsmbclient",
            LibraryToCheck = "libsmbclient.so",
        };
    }
}
