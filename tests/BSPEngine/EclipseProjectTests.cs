/*
 * Builds a small project on disk, a .project with linked resources and a .cproject with three
 * configurations, and checks what EclipseProject reads from it. It reads the project's name and
 * configurations, the tool options of a configuration's toolchain, and its source list with linked
 * files resolved. _Root holds the project folder demo and a sibling lib folder.
 */
using System;
using System.IO;
using System.Linq;
using BSPEngine;
using BSPEngine.Eclipse;
using Xunit;

namespace Core.Tests.BSPEngine
{
    public class EclipseProjectTests : IDisposable
    {
        readonly string _Root = Path.Combine(Path.GetTempPath(), "eclipse-" + Guid.NewGuid().ToString("N"));
        readonly string _Dir;

        public EclipseProjectTests()
        {
            _Dir = Path.Combine(_Root, "demo");
            Directory.CreateDirectory(_Dir);
            Directory.CreateDirectory(Path.Combine(_Root, "lib"));
            File.WriteAllText(Path.Combine(_Root, "lib", "util.c"), "");
            File.WriteAllText(Path.Combine(_Dir, "main.c"), "");
            // util.c is linked one level above the project folder. gone.c is linked but never
            // created, and virt is a virtual folder of type 2 rather than a file.
            File.WriteAllText(Path.Combine(_Dir, ".project"), @"<projectDescription><name>demo</name><linkedResources>
  <link><name>lib/util.c</name><type>1</type><locationURI>PARENT-1-PROJECT_LOC/lib/util.c</locationURI></link>
  <link><name>lib/gone.c</name><type>1</type><locationURI>PARENT-1-PROJECT_LOC/lib/gone.c</locationURI></link>
  <link><name>virt</name><type>2</type><locationURI>virtual:/virtual</locationURI></link>
</linkedResources></projectDescription>");
            // Only demo.debug.1 gets a toolchain, and broken.3 has no build storage module at all.
            File.WriteAllText(Path.Combine(_Dir, ".cproject"), "<cproject><storageModule moduleId=\"org.eclipse.cdt.core.settings\">" +
                Configuration("demo.debug.1", true) + Configuration("demo.release.2", false) +
                "<cconfiguration id=\"broken.3\"/></storageModule></cproject>");
        }

        /// <summary>
        /// The include path keeps surrounding spaces and a ${ProjDirPath} macro, so the reader has
        /// to trim and expand it.
        /// </summary>
        static string Configuration(string id, bool withToolchain) =>
            $"<cconfiguration id=\"{id}\"><storageModule moduleId=\"cdtBuildSystem\"><configuration artifactName=\"demo\">" +
            (withToolchain ? "<folderInfo><toolChain superClass=\"gnu.toolchain\"><tool superClass=\"gnu.c.compiler\">" +
                "<option superClass=\"gnu.c.compiler.include.paths\"><listOptionValue value=\" ${ProjDirPath}/inc \"/></option>" +
                "</tool></toolChain></folderInfo>" : "") +
            "<sourceEntries><entry kind=\"sourcePath\" flags=\"VALUE_WORKSPACE_PATH\" name=\"main.c\"/></sourceEntries></configuration></storageModule></cconfiguration>";

        public void Dispose() => Directory.Delete(_Root, true);

        [Fact]
        public void ConfigurationsToolsAndSourcesAreReadFromTheProjectFiles()
        {
            Assert.True(EclipseProject.ExistsInDirectory(_Dir));
            var project = new EclipseProject(_Dir);

            Assert.Equal("demo", project.Name);
            // broken.3 is not listed, so a cconfiguration without build data is dropped.
            Assert.Equal(new[] { "demo.debug.1", "demo.release.2" }, project.Configurations.Select(c => c.ID));
            var debug = Assert.Single(project.NonReleaseConfigurationsIfAny);
            Assert.Equal(EclipseProject.KnownConfigurationType.Debug, debug.Type);

            var toolchain = debug.RequireTools(EclipseTool.CCompiler);
            // The path is ${ProjDirPath} expanded to the project folder, with the spaces trimmed.
            // The inc folder never exists, hence ReturnEvenIfMissing.
            Assert.Equal(new[] { Path.Combine(_Dir, "inc") },
                toolchain.Compiler.ReadList("gnu.c.compiler.include.paths", PathTranslationFlags.ReturnEvenIfMissing));
            Assert.Empty(toolchain.Compiler.ReadList("gnu.c.compiler.defs", optional: true));
            // An absent option gives an empty list only when it is optional; otherwise it throws.
            Assert.Throws<Exception>(() => toolchain.Compiler.ReadList("gnu.c.compiler.defs"));
            // Asking for a linker the toolchain lacks throws. So does asking for any tool on the
            // release configuration, which has no toolchain.
            Assert.Throws<Exception>(() => debug.RequireTools(EclipseTool.CCompiler | EclipseTool.CPPLinker));
            Assert.Throws<Exception>(() => project.Configurations[1].RequireTools(EclipseTool.CCompiler));

            // The order is normalised before comparing. The missing gone.c and the virtual folder
            // do not appear, and util.c resolves through its link to the lib folder outside the
            // project.
            var sources = debug.ParseSourceList().OrderBy(s => s.VirtualPath).ToArray();
            Assert.Equal(new[] { "lib/util.c", "main.c" }, sources.Select(s => s.VirtualPath));
            Assert.Equal(Path.Combine(_Root, "lib", "util.c"), sources[0].FullPath);
            Assert.Equal(Path.Combine(_Dir, "main.c"), sources[1].FullPath);
        }
    }
}
