/*
 * Checks the internal ProjectPathTransformer, found by reflection. Browsed paths become relative
 * to the project, and relative text-box paths are resolved against it.
 */
using System;
using VelmeNex.WPF.FilesAndLists;
using Xunit;

namespace Core.Tests.FilesAndLists
{
	public class ProjectPathTransformerTests
	{
		// The transformer is internal; selectors find it as an IPathTransformer resource.
		static IPathTransformer Create(string baseDir, bool usePathHelper)
		{
			// Passing true makes GetType throw if the type is missing, so a renamed type fails
			// here and not later.
			var type = typeof(MapPathEventArgs).Assembly.GetType("ProjectPathTransformer", true);
			return (IPathTransformer)Activator.CreateInstance(type, baseDir, usePathHelper);
		}

		static string Map(IPathTransformer transformer, PathMapDirection direction, string path)
		{
			var args = new MapPathEventArgs { Direction = direction, Path = path };
			// MapPath writes its result back into args.Path.
			transformer.MapPath(args);
			return args.Path;
		}

		[Fact]
		public void BrowsedPathsBecomeProjectRelativeAndTextBoxPathsAreResolvedFromTheProject()
		{
			// With true, relative results use forward slashes, and a text-box path is joined to
			// the base folder.
			var unixStyle = Create(@"C:\src\proj", true);
			Assert.Equal("res/icons", Map(unixStyle, PathMapDirection.BrowseToTextBox, @"C:\src\proj\res\icons"));
			Assert.Equal(@"C:\src\proj\res", Map(unixStyle, PathMapDirection.TextBoxToBrowse, "res"));

			var windowsStyle = Create(@"C:\src\proj", false);
			// With false, results keep backslashes and use ".." to step out of the project. A path
			// on another drive stays absolute.
			Assert.Equal(@"..\lib\a.c", Map(windowsStyle, PathMapDirection.BrowseToTextBox, @"C:\src\lib\a.c"));
			Assert.Equal(@"D:\other", Map(windowsStyle, PathMapDirection.BrowseToTextBox, @"D:\other"));
			Assert.Equal(@"C:\src\proj\inc", Map(windowsStyle, PathMapDirection.TextBoxToBrowse, "inc"));
		}
	}
}
