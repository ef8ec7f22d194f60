/*
 * Holds a project's Qt choice and derives from it the qmake command line, the source transfer
 * masks and the Linux packages to install. MakeQMakeCommand selects the launcher from QtVersion:
 * qmake-qt4 for Qt4, qtchooser running qmake for Qt5, or the user's own command for Manual. All
 * three run in $(BuildDir) and pass the makefile path followed by CONFIGNAME. FileTransferMasks
 * and RequiredLinuxPackages are excluded from XML and computed on each read.
 */
using ZalmeZa.Commands;
using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Build.QMake
{
    public class QtConfigurationSettings : IFileTransferSettings
    {
        public enum QtVersionType
        {
            Qt4,
            Qt5,
            Manual
        }

        public string CustomQMakeCommand;
        public string CustomQMakeArgs, CustomQMakeEnvironment;
        public string QMakeSpec;
        public string WindowsQtBinaryDir;
        /// <summary>
        /// New settings default to Qt5, so the qtchooser launcher is used.
        /// </summary>
        public QtVersionType QtVersion = QtVersionType.Qt5;

        public CommandLineAction MakeQMakeCommand(string relMakefilePath, string toolchainDir, bool remote, string configName = "$(ConfigurationName)")
        {
            ModifiedEnvirionment env = new ModifiedEnvirionment();
            // The custom environment string is parsed only in Manual mode; for Qt4 and Qt5 it is
            // ignored, and the command starts with an empty environment.
            if(QtVersion == QtVersionType.Manual && !string.IsNullOrEmpty(CustomQMakeEnvironment))
                env = ModifiedEnvirionment.FromSingleString(CustomQMakeEnvironment);

            // QMAKESPEC is appended after any custom records in every mode. For example, a
            // QMakeSpec of linux-g++ adds QMAKESPEC=linux-g++.
            if(!string.IsNullOrEmpty(QMakeSpec))
                env.Records.Add(new ModifiedEnvirionment.Record("QMAKESPEC", QMakeSpec));

            switch(QtVersion)
            {
                case QtVersionType.Qt4:
                    // With relMakefilePath "project.pro" and the default configName, the arguments
                    // are "project.pro CONFIGNAME=$(ConfigurationName)". The macro is passed
                    // through unexpanded.
                    return new CommandLineAction() { Command = "qmake-qt4", WorkingDirectory = "$(BuildDir)", Arguments = string.Format("{0} CONFIGNAME={1}", relMakefilePath, configName), Environment = env };

                case QtVersionType.Qt5:
                    return new CommandLineAction() { Command = "qtchooser", WorkingDirectory = "$(BuildDir)", Arguments = string.Format("-run-tool=qmake -qt=qt5 {0} CONFIGNAME={1}", relMakefilePath, configName), Environment = env };

                case QtVersionType.Manual:
                    // If CustomQMakeArgs is null, string.Format renders it as empty. The arguments
                    // then begin with a space, as in " project.pro CONFIGNAME=Debug".
                    return new CommandLineAction() { Command = CustomQMakeCommand, WorkingDirectory = "$(BuildDir)", Arguments = string.Format("{0} {1} CONFIGNAME={2}", CustomQMakeArgs, relMakefilePath, configName), Environment = env };

                default:
                    // This branch is reached only for values outside the three enum members, such
                    // as an integer cast to QtVersionType.
                    throw new System.Exception("Unsupported QT version");
            }
        }

        [XmlIgnore]
        public string FileTransferMasks
        {
            // This value comes from the application-wide settings, so every project sees the same
            // masks.
            get { return HostHelpers.AppServices.AppSettings.Common.Files.QtSourceTransferDefaultFileMasks; }
        }

        [XmlIgnore]
        public VisualGDB.Linux_Packages.TestableLinuxPackage[] RequiredLinuxPackages
        {
            get
            {
                // Qt5 requires the QMakeQt5 package and Qt4 requires QMakeQt4. Manual yields an
                // empty array, so no package is required.
                if(QtVersion == QtVersionType.Qt5)
                    return new Linux_Packages.TestableLinuxPackage[] { VisualGDB.Linux_Packages.LinuxPackages.QMakeQt5 };

                if(QtVersion == QtVersionType.Qt4)
                    return new VisualGDB.Linux_Packages.TestableLinuxPackage[] { VisualGDB.Linux_Packages.LinuxPackages.QMakeQt4 };

                else
                    return new VisualGDB.Linux_Packages.TestableLinuxPackage[0];
            }
        }
    }
}
