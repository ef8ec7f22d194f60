/*
 * Drives the CMake project tree on objects put together by hand: a change group reaching a nested
 * virtual folder, a folder node renamed on disk, and the command state of a file node. Objects
 * whose constructors would need a whole project are made with
 * FormatterServices.GetUninitializedObject. The private fields their code reads are then set
 * through reflection by name, so these tests depend on those field names.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

namespace Core.Tests.CMake
{
    public class CMakeSourceFolderTests
    {
        [Fact]
        public void ChangesReachAFolderTwoLevelsBelowTheRoot()
        {
            var root = new CMakeSourceFolder { Name = "" };
            // The backslash path makes three nested folders below the root. The change group below
            // names the same folder with forward slashes.
            var usb = root.CreateFolderRecursively("Source Files\\Drivers\\USB");

            var changes = new ProjectModel.BacktraceGroup();
            changes.Entries.Add(new ProjectModel.BacktraceEntry2(ProjectModel.SourceKind.Executable, "Source Files/Drivers/USB") { Tags = new[] { "usb.c" } });
            root.ApplyChangesRecursive(changes);

            // The tagged file lands in the USB folder's file list, two levels below the folder on
            // which ApplyChangesRecursive was called.
            Assert.Equal(new[] { "usb.c" }, usb.Files);
        }

        // A folder of the project's directory renamed in the tree: the folder is renamed on disk and
        // its node then names the renamed folder.
        [Fact]
        public void ARenamedFolderNodeNamesTheRenamedFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "folders-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "src", "old"));
            try
            {
                // No constructor runs, so none of the project's fields are set before Rename is
                // called.
                var project = (CMakeProject)FormatterServices.GetUninitializedObject(typeof(CMakeProject));
                var node = new SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.VirtualNode(new DebugContext(dir, ItemSortOrder.Default).GetChild("src/old"));
                new ProjectFolderNode(project, node).Rename("new");

                Assert.True(Directory.Exists(Path.Combine(dir, "src", "new")));
                // The second argument is the failure message, which shows the path the node holds
                // instead.
                Assert.True(node.PathInfo.MatchesPath(Path.Combine(dir, "src", "new")), node.PathInfo.FullPath);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // Answers the override query only when asked about adding the override.
        class AddingOverrideManager : CMakeEditManager
        {
            /// <summary>
            /// The constructor is private, and the test makes this manager with
            /// GetUninitializedObject, so it is not run here.
            /// </summary>
            AddingOverrideManager(ProjectBase project) : base(project) { }
            /// <summary>
            /// Returns the isEnabled argument itself, so the answer is true only for a query made
            /// with isEnabled set.
            /// </summary>
            public override bool IsFileIgnored(IItemExpandable target, bool isEnabled, string sourceFileName) => isEnabled;
        }

        [Fact]
        public void AddOverrideIsOfferedByTheQueryForAddingIt()
        {
            // The file node of a CMake project, with the fields its constructor would set.
            var project = (CMakeProject)FormatterServices.GetUninitializedObject(typeof(CMakeProject));
            // The field is looked up on ProjectBase, the type that declares it, because GetField
            // with NonPublic does not find private fields of a base class through a derived type.
            typeof(ProjectBase).GetField("_EditManager", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(project, FormatterServices.GetUninitializedObject(typeof(AddingOverrideManager)));
            var target = (ProjectModel.BuildTarget)FormatterServices.GetUninitializedObject(typeof(ProjectModel.BuildTarget));
            var item = (CMakeSourceFileItem)FormatterServices.GetUninitializedObject(typeof(CMakeSourceFileItem));
            typeof(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>).GetField("Project", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(item, project);
            typeof(SourceFileItemBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>).GetField("projectItem", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(item,
                new SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode(new DebugContext(Path.GetTempPath(), ItemSortOrder.NewFile).CreateItem("main.c"), target));

            // The command handler is a private nested type, so it is found by name and built
            // through its constructor that takes the item.
            var commands = (CommandHandlerBase)Activator.CreateInstance(typeof(CMakeSourceFileItem).GetNestedType("CMakeSourceFileCommands", BindingFlags.NonPublic), item);
            // With the edit manager set above, this shows that the AddOverride command is enabled
            // for the file node.
            Assert.True(commands.QueryCommandState(CommandId.AddOverride));
        }
    }
}
