/*
 * Holds two path entry kinds. One joins a root and a relative part into a slash-separated form and
 * a Windows form; the other reports a source-to-target pair.
 */
using System;

internal partial class PathMapping : PathMapperBase
{
	public abstract partial class PathEntry
	{
		public class RelativePathEntry : PathEntry
		{
			readonly string root;
			readonly string relativePath;

			public RelativePathEntry(string root, string relativePath)
			{
				this.root = root;
				this.relativePath = relativePath;
			}

			public override string ForwardSlashPath => "/" + relativePath;
			/// <summary>
			/// For root C:\src and relative part a/b.c this yields C:\src\a\b.c. Forward slashes
			/// anywhere, the root included, become backslashes.
			/// </summary>
			public override string WindowsPath => (root + "\\" + relativePath).Replace('/', '\\');
		}

		public class MappedPathEntry : PathEntry
		{
			readonly hi2.PathRoot root;
			readonly string target;
			readonly string source;

			public MappedPathEntry(hi2.PathRoot root, string target, string source)
			{
				this.root = root;
				this.target = target;
				this.source = source;
			}

			public override string ToString() => $"{source} => {target}";

			public override string Source => source;
			public override string Target => target;
		}
	}
}
