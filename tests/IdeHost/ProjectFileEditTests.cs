using System;
using System.IO;
using System.Runtime.InteropServices;
using GalleRio.CppEngine;
using IdeHost;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.VSPackage;
using Xunit;

namespace Core.Tests.IdeHost
{
    // Projects opened as the example IDE host opens them (its IDE stand-ins, the package sited with
    // them, the project file opened through the package's factory into the host's solution): the
    // hierarchy that shows a project is the project's FileLoader, so the project's edits of its
    // files go through the IDE's open documents (the host's text buffers) and are saved with them.
    public class ProjectFileEditTests
    {
        // The package sited with the host's IDE services, in a folder of its own.
        sealed class Host : IDisposable
        {
            public readonly string dir = Path.Combine(Path.GetTempPath(), "ide-" + Guid.NewGuid().ToString("N"));
            readonly string unattended = Environment.GetEnvironmentVariable("AGENT_WORKFOLDER");
            public readonly Solution solution = new Solution();
            public readonly IdeServiceProvider ide;
            public readonly VisualKernelPackage package;

            public Host()
            {
                Directory.CreateDirectory(dir);
                Environment.SetEnvironmentVariable("AGENT_WORKFOLDER", dir);
                package = new VisualKernelPackage();
                ide = Program.CreateIde(solution);
                ((IVsPackage)package).SetSite(ide);
            }

            public void Dispose()
            {
                ((IVsPackage)package).Close();
                Environment.SetEnvironmentVariable("AGENT_WORKFOLDER", unattended);
                Directory.Delete(dir, true);
            }
        }

        // A module's source file added as the add-item command adds it once its dialog is answered
        // (ItemCommandHandler: the project's file handler writes the file to the module, in the
        // project's file scope), then renamed as the tree renames it. The module's model is made
        // here: its configuration needs the add-in's IDE-side host, which the example host lacks.
        [Fact]
        public void AFileAddedToAKernelModuleEntersItsObjectListAndARenameRenamesTheEntry()
        {
            using var host = new Host();
            string dir = host.dir;
            string makefile = Path.Combine(dir, "Makefile");
            using (var writer = new StreamWriter(makefile))
                LinuxKernelModuleBuilder.WriteMakefile(writer, "demo", "main.o", null);
            string file = Path.Combine(dir, "demo.vkrnlproj");
            File.WriteAllText(file, @"<?xml version=""1.0""?>
<VisualGDBProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <Project xsi:type=""com.visualgdb.project.linux.kernel""><DirectAccessDirectory>" + dir + @"</DirectAccessDirectory></Project>
  <Build xsi:type=""com.visualgdb.build.linux.kernel.module""><MakeFilePathRelativeToSourceDir>Makefile</MakeFilePathRelativeToSourceDir></Build>
  <Debug xsi:type=""com.visualgdb.debug.linux.kernel""><KernelConnection xsi:type=""com.visualgdb.debug.linux.kernel.connection.custom""><Host>localhost</Host></KernelConnection></Debug>
</VisualGDBProjectSettings2>");
            var project = (KernelProject)((ProjectHierarchy)host.solution.OpenProject(file)).ItemInfo;

            ItemNode.KernelModuleItem module;
            using (var context = new ProjectContext4(project.ProjectSettings2, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, null))
                module = new ItemNode.KernelModuleItem(null, null, context, null);
            var added = new DebugContext(dir, ItemSortOrder.NewFile).CreateItem("extra.c");
            using (project.CreatePathScope(PathTransform.ToRemote, new[] { added.FullPath }))
            using (var session = new BuildSession())
                ((ITargetAdapter<ItemNode>)project).Handler.WriteFolders(module, new[] { added }, session, null, AddOptions.Target);
            Assert.Contains("KERNEL_MODULE_OBJECT_FILE_LIST := main.o extra.o", File.ReadAllText(makefile));

            using (project.Rename(new SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.FileNode(added, module), "renamed.c").Scope)
            {
            }
            Assert.Contains("KERNEL_MODULE_OBJECT_FILE_LIST := main.o renamed.o", File.ReadAllText(makefile));
        }

        // An include directory added to a CMake target as the header discovery bar adds it (the
        // language service's IBuildSettingsAccesor). The project opens through the package's CMake
        // project factory, which the package registers for no file extension, so the host's
        // solution has no factory for it; the target is the one its code model would list.
        [Fact]
        public void AnIncludeDirectoryAddedToACMakeTargetIsWrittenToItsCMakeLists()
        {
            using var host = new Host();
            string dir = host.dir;
            string lists = Path.Combine(dir, "CMakeLists.txt");
            File.WriteAllText(lists, "cmake_minimum_required(VERSION 3.10)\nproject(demo C)\nadd_executable(demo main.c)\n");
            string file = Path.Combine(dir, "demo.vgdbcmake");
            File.WriteAllText(file, @"<?xml version=""1.0""?>
<VisualGDBProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <Project xsi:type=""com.visualgdb.project.windows"" />
  <Build xsi:type=""com.visualgdb.build.cmake""><ProjectModeSettings><TargetSpecificSettings /></ProjectModeSettings></Build>
</VisualGDBProjectSettings2>");
            Guid iid = typeof(IVsHierarchy).GUID;
            IntPtr unknown;
            int canceled;
            ErrorHandler.ThrowOnFailure(new ObraVik.VSPackage.AdvancedProjectFactory(host.package).CreateProject(file, dir, "demo", (uint)__VSCREATEPROJFLAGS.CPF_OPENFILE, ref iid, out unknown, out canceled));
            var hierarchy = (ProjectHierarchy)Marshal.GetObjectForIUnknown(unknown);
            Marshal.Release(unknown);
            var project = (CMakeProject)hierarchy.ItemInfo;

            var target = new PipelineTargetItem(project, new CMakeServerClient.Message.Reply.CodeModel.Target { name = "demo", fullName = "demo", sourceDirectory = dir, type = "EXECUTABLE" });
            project.AddIncludeDirectories(new[] { new AutoDiscoveredDirectory { BuildPath = Path.Combine(dir, "inc") } }, new DiscoveredHeaderDirectoryAddContext.SpecificTarget(DiscoveredHeaderDirectoryAddContext.TargetType.CMake, new object[] { target }, target));
            // The edit is in the IDE's open document, which the IDE's Save All writes.
            ErrorHandler.ThrowOnFailure(((IVsRunningDocumentTable)host.ide.GetService(typeof(SVsRunningDocumentTable))).SaveDocuments(0, hierarchy, VSConstants.VSITEMID_ROOT, 0));
            Assert.Contains("target_include_directories(demo PRIVATE inc)", File.ReadAllText(lists));
        }

        // An Arduino sketch's project (an embedded external project whose build is not CMake)
        // opened through the same factory: it opens as an Arduino project.
        [Fact]
        public void AnEmbeddedProjectWithoutACMakeBuildOpensAsAnArduinoProject()
        {
            using var host = new Host();
            string file = Path.Combine(host.dir, "sketch.vgdbproj");
            File.WriteAllText(file, @"<?xml version=""1.0""?>
<VisualGDBProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <Project xsi:type=""com.visualgdb.project.external.arduino"" />
  <Build xsi:type=""com.visualgdb.build.external.arduino"" />
</VisualGDBProjectSettings2>");
            Guid iid = typeof(IVsHierarchy).GUID;
            IntPtr unknown;
            int canceled;
            ErrorHandler.ThrowOnFailure(new ObraVik.VSPackage.AdvancedProjectFactory(host.package).CreateProject(file, host.dir, "sketch", (uint)__VSCREATEPROJFLAGS.CPF_OPENFILE, ref iid, out unknown, out canceled));
            var hierarchy = (ProjectHierarchy)Marshal.GetObjectForIUnknown(unknown);
            Marshal.Release(unknown);
            Assert.IsType<ArduinoProject2>(hierarchy.ItemInfo);
        }
    }
}