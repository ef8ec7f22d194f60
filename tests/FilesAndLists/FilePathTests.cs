/*
 * Checks FilePath: how local and remote paths combine, compare and turn into SourcedPath keys, and
 * how the parent checks work.
 */
using Xunit;

namespace Core.Tests.FilesAndLists
{
	public class FilePathTests
	{
		[Fact]
		public void LocalPathCombinesWithBackslashesAndKeysAsLocalFile()
		{
			// A false third argument gives a local path, and true gives a remote one.
			var dir = new FilePath(@"C:\Proj", @"C:\Proj", false);
			var file = dir.Combine("main.c");

			// Path always uses forward slashes, while DisplayPath keeps backslashes for a local
			// path.
			Assert.Equal("C:/Proj/main.c", file.Path);
			Assert.Equal(@"C:\Proj\main.c", file.DisplayPath);
			Assert.Equal(PathKind.Local, file.Kind);
			// Local paths compare without regard to case and accept either slash.
			Assert.True(file.IsSamePath(@"c:\proj\MAIN.C"));

			var key = file.ToLocation();
			// The key holds the display form, and it equals a SourcedPath built from that string
			// alone.
			Assert.Equal(@"C:\Proj\main.c", key.Path);
			Assert.Equal(PathKind.Local, key.Origin);
			Assert.Equal(new SourcedPath(@"C:\Proj\main.c"), key);
		}

		[Fact]
		public void RemotePathCombinesWithSlashesAndComparesCaseSensitively()
		{
			var dir = new FilePath("/home/user", "sftp://host/home/user", true);
			var file = dir.Combine("Makefile");

			Assert.Equal(PathKind.Remote, file.Kind);
			Assert.Equal("sftp://host/home/user/Makefile", file.DisplayPath);
			// Remote paths compare with case, so Makefile and makefile differ.
			Assert.False(file.IsSamePath("/home/user/makefile"));
			Assert.Equal(PathKind.Remote, file.ToLocation().Origin);
		}

		[Fact]
		public void ParentCheckNeedsSameKindAndWholePathComponent()
		{
			var src = new FilePath(@"C:\Proj\src", @"C:\Proj\src", false);

			// The argument is the candidate parent: this asks whether C:\Proj contains src, and a
			// path counts as its own parent.
			Assert.True(src.IsParentOf(new FilePath(@"C:\Proj", @"C:\Proj", false)));
			Assert.True(src.IsParentOf(src));
			// C:\Proj is a prefix of C:\Projects but not a whole path component, so it is not a
			// parent.
			Assert.False(new FilePath(@"C:\Projects", @"C:\Projects", false).IsParentOf(new FilePath(@"C:\Proj", @"C:\Proj", false)));
			// The Path text is the same, but the sftp display form makes it no parent of a local
			// path.
			Assert.False(src.IsParentOf(new FilePath("C:/Proj", "sftp://C:/Proj", false)));
			Assert.False(src.IsParentOf(new FilePath()));
			Assert.Equal(@"C:\Proj", src.GetParent().DisplayPath);
			// A bare name has no separator, so its parent is invalid.
			Assert.False(new FilePath("name", "name", false).GetParent().IsValid);
		}
	}
}
