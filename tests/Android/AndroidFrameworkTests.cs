/*
 * Checks how an AndroidFramework loaded from XML sets up a sample project and resolves its
 * directory lists. Each test instance gets its own temporary folder, which Write fills before the
 * code runs and Dispose removes recursively. The sample's setup actions then run in order against
 * a project folder and a framework folder inside it.
 */
using System;
using System.IO;
using BSPEngine;
using VisualGDB.Android.Frameworks;
using Xunit;

namespace Core.Tests.Android
{
    public class AndroidFrameworkTests : IDisposable
    {
        /// <summary>
        /// The 32-digit hexadecimal GUID keeps the folders of parallel test instances apart, and
        /// the folder exists as soon as the field is initialised.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "framework-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Creates any missing parent folders first, so callers can pass nested paths such as
        /// "fw/assets/img/logo.txt"; returns the full path.
        /// </summary>
        string Write(string relativePath, string text)
        {
            string path = Path.Combine(dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void AFrameworkSampleIsSetUpInANewProjectFolder()
        {
            string xml = Write("fw/framework.xml", @"<AndroidFramework xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
  <Name>Demo</Name>
  <MainSourceDirectory>src</MainSourceDirectory>
  <NDKModuleDirectories><string>jni</string><string>$(NDK_ROOT)/sources</string></NDKModuleDirectories>
  <Samples><AdvancedProjectTemplate><Name>Hello</Name><ProjectRoot>samples/hello</ProjectRoot><AdditionalSetupActions>
    <SetupAction xsi:type='CopyFile'><SourcePath>extra/config.h</SourcePath><TargetPath>jni/include/config.h</TargetPath></SetupAction>
    <SetupAction xsi:type='CopyDirectory'><SourcePath>assets</SourcePath><TargetPath>assets</TargetPath></SetupAction>
    <SetupAction xsi:type='DeleteFile'><Path>jni/old.c</Path></SetupAction>
    <SetupAction xsi:type='DeleteFile'><Path>jni/gone.c</Path></SetupAction>
    <SetupAction xsi:type='FindAndReplace'><Path>jni/main.c</Path><Find>FW_[A-Z]+</Find><Replace>$1x</Replace></SetupAction>
  </AdditionalSetupActions></AdvancedProjectTemplate></Samples>
</AndroidFramework>");
            Write("fw/extra/config.h", "#define CONFIG 1");
            Write("fw/assets/img/logo.txt", "logo");
            Write("project/jni/old.c", "old");
            Write("project/jni/main.c", "int a = FW_ONE + FW_TWO;\nint b = 0;");

            var framework = XmlTools.LoadObject<AndroidFramework>(xml);
            // The module directories below are resolved from the folder of XMLFilePath, so it is
            // set to the file just loaded.
            framework.XMLFilePath = xml;
            var sample = framework.Samples[0];
            // The first argument is the project folder that targets and deletions refer to; the
            // second is the framework folder that copy sources come from. DeleteFile on
            // jni/gone.c, which never existed, must not stop the loop.
            foreach (var action in sample.AdditionalSetupActions)
                action.Execute(Path.Combine(dir, "project"), Path.Combine(dir, "fw"));

            Assert.Equal("#define CONFIG 1", File.ReadAllText(Path.Combine(dir, "project/jni/include/config.h")));
            Assert.Equal("logo", File.ReadAllText(Path.Combine(dir, "project/assets/img/logo.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "project/jni/old.c")));
            // Both matches of FW_[A-Z]+ become the literal text $1x, and the second line, which
            // has no match, stays as it was.
            Assert.Equal(new[] { "int a = $1x + $1x;", "int b = 0;" }, File.ReadAllLines(Path.Combine(dir, "project/jni/main.c")));
            // "jni" is joined onto fw/src, the MainSourceDirectory under the XML file's folder,
            // while the $( macro entry is kept as given. With no Java reference list the property
            // is null.
            Assert.Equal(new[] { Path.Combine(dir, "fw", "src", "jni"), "$(NDK_ROOT)/sources" }, framework.AbsoluteNDKModuleDirectories);
            Assert.Null(framework.AbsoluteJavaReferenceDirectories);

            // Copying a file again onto the one already there fails.
            Assert.Throws<IOException>(() => sample.AdditionalSetupActions[0].Execute(Path.Combine(dir, "project"), Path.Combine(dir, "fw")));
        }

        [Theory]
        [InlineData(null, "/fw")]
        [InlineData("/opt/sources", "/opt/sources")]
        public void ModuleDirectoriesAreResolvedAgainstTheSourceRoot(string mainSourceDirectory, string root)
        {
            // With no MainSourceDirectory the root is the XML file's folder, "/fw"; an absolute
            // one replaces it. An empty entry yields the root itself, a relative one is appended
            // with "/", and absolute or macro entries pass through unchanged.
            var framework = new AndroidFramework { XMLFilePath = "/fw/framework.xml", MainSourceDirectory = mainSourceDirectory };
            Assert.Equal(new[] { root, root + "/jni", "/abs/dir", "$(X)" }, framework.ConvertDirectoriesToAbsolute(new[] { "", "jni", "/abs/dir", "$(X)" }));
        }
    }
}
