/*
 * Writes settings files for an Android app and for a kernel extension, loads them the way the
 * command-line program does, and builds a project context from each. The xsi:type of the Debug
 * element selects the settings class and the deployer, and starting a session through either
 * deployer ends in OperationCanceledException. A third test builds the Android session directly to
 * check how it looks up the SDK.
 */
using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using Xunit;

namespace Core.Tests.Projects
{
    // Settings files of an Android app (ndk-build) and of a macOS kernel extension, read as the
    // command-line program reads them.
    public class AndroidAndKextDebugSubsystemTests : UnattendedHost
    {
        /// <summary>
        /// The xsi:type attributes select the project, build and debug classes; AndroidProjectPath
        /// uses the $(ProjectDir) variable.
        /// </summary>
        const string Android = @"<?xml version=""1.0""?>
<VisualGDBProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <ConfigurationName>Debug</ConfigurationName>
  <Project xsi:type=""com.visualgdb.project.android""><AndroidProjectPath>$(ProjectDir)</AndroidProjectPath></Project>
  <Build xsi:type=""com.visualgdb.build.android"" />
  <Debug xsi:type=""com.visualgdb.debug.android""><PreferredDevice>emulator-5554</PreferredDevice><LocalPort>5040</LocalPort></Debug>
</VisualGDBProjectSettings2>";

        /// <summary>
        /// A linux project type with SSH build and deployment hosts, a custom build that runs
        /// xcodebuild, and a kext debug section giving the target location.
        /// </summary>
        const string Kext = @"<?xml version=""1.0""?>
<VisualGDBProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <ConfigurationName>Debug</ConfigurationName>
  <Project xsi:type=""com.visualgdb.project.linux"">
    <BuildHost><HostName>buildmac</HostName><Transport>SSH</Transport></BuildHost>
    <DeploymentHost><HostName>targetmac</HostName><Transport>SSH</Transport></DeploymentHost>
  </Project>
  <Build xsi:type=""com.visualgdb.build.custom"">
    <BuildCommand><Command>xcodebuild</Command></BuildCommand>
  </Build>
  <Debug xsi:type=""com.visualgdb.debug.kext""><TargetKEXTLocation>/Library/Extensions</TargetKEXTLocation></Debug>
</VisualGDBProjectSettings2>";

        /// <summary>
        /// dir is a member of UnattendedHost, and every call writes the same file name, so each
        /// call replaces the previous file; the caller owns the returned context and must dispose
        /// it.
        /// </summary>
        ProjectContext4 Open(string text, out VisualGDBProjectSettings2 settings)
        {
            string file = Path.Combine(dir, "app-Debug.vgdbsettings");
            File.WriteAllText(file, text);
            settings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(file));
            return new ProjectContext4(settings, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, null);
        }

        [Fact]
        public void TheAndroidDebugSettingsGiveTheAndroidDeployerWhichStopsAtTheLicenceCheck()
        {
            VisualGDBProjectSettings2 settings;
            using (var context = Open(Android, out settings))
            {
                // The Debug element comes back as AndroidDebugSubsystemSettings carrying
                // PreferredDevice and LocalPort.
                var debug = Assert.IsType<AndroidDebugSubsystemSettings>(settings.Debug);
                Assert.Equal("emulator-5554", debug.PreferredDevice);
                Assert.Equal(5040, debug.LocalPort);
                // The context picks its deployer from the type of the debug settings.
                var deployer = Assert.IsType<AndroidDebugSubsystem>(context.DebugDeployer);
                // The licence-client stand-in refuses every key, so starting a session is cancelled.
                Assert.Throws<OperationCanceledException>(() => deployer.CreateDebugSession(context, null));
            }
        }

        [Fact]
        public void TheKextDebugSettingsGiveTheKextDeployerWhichStopsAtTheLicenceCheck()
        {
            VisualGDBProjectSettings2 settings;
            using (var context = Open(Kext, out settings))
            {
                // The kext settings come back with TargetKEXTLocation read from the file.
                Assert.Equal("/Library/Extensions", Assert.IsType<KEXTDebugSubsystemSettings>(settings.Debug).TargetKEXTLocation);
                var deployer = Assert.IsType<KextDebugSubsystem>(context.DebugDeployer);
                Assert.Throws<OperationCanceledException>(() => deployer.CreateDebugSession(context, null));
            }
        }

        // Behind the licence check the session start looks for adb of the Android SDK first; this
        // machine has no SDK location set, so the start fails naming the SDK, before any device
        // or gdb is looked for.
        [Fact]
        public void AnAndroidSessionStartWithoutTheSdkFailsNamingIt()
        {
            VisualGDBProjectSettings2 settings;
            using (var context = Open(Android, out settings))
            using (var session = new AndroidDebugSession(context, (AndroidDebugSubsystemSettings)settings.Debug, null))
            {
                // Assert.Throws<Exception> requires exactly Exception, not a derived type, so a
                // more specific exception here would fail the test.
                var error = Assert.Throws<Exception>(() => session.ApplySettings(null, false));
                Assert.Contains("Android SDK", error.Message);
                // After the failed ApplySettings the session has no Current value.
                Assert.Null(session.Current);
            }
        }
    }
}
