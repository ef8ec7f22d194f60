using System;

class KernelReleaseNode : BuildRequest3
{
	public readonly VisualGDB.LinuxKernel.KernelRelease Release;
	public string ReleasePath;

	public KernelReleaseNode(VisualGDB.LinuxKernel.KernelRelease r, string path)
	{
		Release = r;
		ReleasePath = path;
	}
	/// <summary>
	/// Falls back to a fixed ID when no release path is known, so all such nodes share one
	/// identity.
	/// </summary>
	public string UniqueID { get { return ReleasePath ?? "vkrnl://kernel_release"; } }
	public ProjectImageList.ImageIndex Image => ProjectImageList.ImageIndex.VisualKernel;

	public override string ToString()
	{
		// Shows the file name without its extension when a path exists, and falls back to the
		// release string if the path cannot be parsed.
		if (ReleasePath != null) {
			try { return System.IO.Path.GetFileNameWithoutExtension(ReleasePath); } catch { }
		}
		return Release.Version.Release;
	}
}
