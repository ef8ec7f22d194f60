/*
 * Tests VcProjectFolder and the file wrappers it returns against fake project-engine objects.
 * FakeObject<T>.Create builds an object whose members answer through a lambda keyed by accessor
 * name, such as get_Name. Every handler here throws NotSupportedException for any member it does
 * not handle. Each Config holds the plain state behind one fake file configuration, so a write
 * through a wrapper can be checked on the Config afterwards. Filter and File nest into a tree that
 * Wrap turns into an IProjectFolder, which AllFiles flattens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalleRio;
using Microsoft.VisualStudio.VCProjectEngine;
using Xunit;

namespace Core.Tests.Projects
{
	/// <summary>
	/// The wrappers of project-engine files and folders (012's VcProjectFolder and VcProjectFile) over a fake engine.
	/// </summary>
	public class ProjectFileTests
	{
		/// <summary>
		/// Tool defaults to a plain object; the Release case below shows that reading a custom
		/// property from such a configuration throws InvalidOperationException.
		/// </summary>
		class Config { public string Name; public bool Excluded; public object Tool = new object(); }

		/// <summary>
		/// Item takes a 1-based index, so Item(1) returns items[0].
		/// </summary>
		static IVCCollection Collection(object[] items) => FakeObject<IVCCollection>.Create((m, a) =>
			m == "get_Count" ? items.Length : m == "Item" ? items[(int)a[0] - 1] : m == "GetEnumerator" ? (object)items.GetEnumerator() : throw new NotSupportedException(m));

		static object ConfigObject(Config c) => FakeObject<VCFileConfiguration>.Create((m, a) =>
		{
			switch (m)
			{
				case "get_Name": return c.Name;
				case "get_ExcludedFromBuild": return c.Excluded;
				case "set_ExcludedFromBuild": c.Excluded = (bool)a[0]; return null;
				// Evaluate substitutes only $(Configuration), which is all the macro test needs.
				case "Evaluate": return ((string)a[0]).Replace("$(Configuration)", c.Name);
				case "get_Tool": return c.Tool;
				default: throw new NotSupportedException(m);
			}
		});

		/// <summary>
		/// Each read of get_FileConfigurations builds new fakes, but they share the same Config
		/// objects, so state written through one is seen by the next.
		/// </summary>
		static VCFile File(string path, params Config[] configs) => FakeObject<VCFile>.Create((m, a) =>
			m == "get_FullPath" ? path : m == "get_FileConfigurations" ? (object)Collection(configs.Select(ConfigObject).ToArray()) : throw new NotSupportedException(m));

		/// <summary>
		/// A null subfolder array makes get_Filters return null, yet the wrapper must still report
		/// an empty Subfolders list, as the first test checks.
		/// </summary>
		static VCFilter Filter(string name, VCFilter[] subfolders, params VCFile[] files) => FakeObject<VCFilter>.Create((m, a) =>
			m == "get_Name" ? name : m == "get_Filters" ? (subfolders == null ? null : Collection(subfolders)) : m == "get_Files" ? (object)Collection(files) : throw new NotSupportedException(m));

		static IProjectFolder Wrap(VCFilter folder) => new VcProjectFolder(folder);

		static IEnumerable<IProjectFile> AllFiles(IProjectFolder folder) => folder.Files.Concat(folder.Subfolders.SelectMany(AllFiles));

		[Fact]
		public void FilesOfAFolderTreeAreExcludedPerConfiguration()
		{
			var mainDebug = new Config { Name = "Debug|ARM" };
			var mainRelease = new Config { Name = "Release|ARM", Excluded = true };
			var sub = Filter("Drivers", null, File("/p/drivers/uart.c", new Config { Name = "Debug|ARM", Excluded = true }));
			var root = Wrap(Filter("Sources", new[] { sub }, File("/p/main.c", mainDebug, mainRelease)));

			Assert.Equal("Drivers", root.Subfolders.Single().Name);
			Assert.Empty(root.Subfolders.Single().Subfolders);
			// Only uart.c is excluded for Debug|ARM. main.c's Debug|ARM configuration is not
			// excluded, and its Release exclusion does not count.
			Assert.Equal(new[] { "/p/drivers/uart.c" }, AllFiles(root).Where(f => f.IsExcludedFromBuild("Debug|ARM")).Select(f => f.FullPath));

			var main = root.Files.Single();
			// Configurations are matched by full name, so Debug|ARM and Release|ARM change. Debug
			// matches none, so that call is ignored and the name reads as not excluded.
			main.ExcludeFromBuild("Debug|ARM", true);
			main.ExcludeFromBuild("Release|ARM", false);
			main.ExcludeFromBuild("Debug", false);
			Assert.True(mainDebug.Excluded);
			Assert.False(mainRelease.Excluded);
			Assert.False(main.IsExcludedFromBuild("Debug"));
		}

		[Fact]
		public void MacrosAndCustomPropertiesComeFromTheNamedConfiguration()
		{
			var rules = FakeObject<IVCRulePropertyStorage>.Create((m, a) => m == "GetEvaluatedPropertyValue" ? "value of " + a[0] : throw new NotSupportedException(m));
			var file = Wrap(Filter("Sources", null, File("/p/a.c", new Config { Name = "Debug", Tool = rules }, new Config { Name = "Release" }))).Files.Single();

			// Configurations are looked up by name; an unknown name gives null for both macros and
			// custom properties rather than throwing.
			Assert.Equal("obj/Debug/a.o", file.ExpandMacros("Debug", "obj/$(Configuration)/a.o"));
			Assert.Null(file.ExpandMacros("Other", "$(Configuration)"));
			Assert.Equal("value of LinkerScript", file.GetCustomPropertyValue("Debug", "LinkerScript"));
			Assert.Throws<InvalidOperationException>(() => file.GetCustomPropertyValue("Release", "LinkerScript"));
			Assert.Null(file.GetCustomPropertyValue("Other", "LinkerScript"));
			// Wrapping null is refused at construction with ArgumentException.
			Assert.Throws<ArgumentException>(() => Wrap(null));
		}
	}
}
