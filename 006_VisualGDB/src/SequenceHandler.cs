using System;
using VisualGDB.LinuxKernel;

/// <summary>
/// The node of a kernel project's tree that shows the kernel release the project builds against
/// (under its References folder). Opening it or asking for its properties opens the release's
/// project file when it has one, and otherwise makes the release's version the project's kernel.
/// </summary>
internal class SequenceHandler : ProjectTreeBase
{
	KernelReleaseNode _Record;

	public SequenceHandler(KernelProject project, KernelReleaseNode record) : base(project, false)
	{
		_Record = record;
		Metadata = record.Image;
		ItemPath = new FilePath("vkrnl://kernel_release_reference");
		// Falls back to "(unknown kernel)" only when ToString gives null.
		ShortName = record.ToString() ?? "(unknown kernel)";
		Context = new ReleaseCommands(this);
	}

	/// <summary>
	/// A newer record of the same release (same UniqueID) replaces the node's one and its label;
	/// any other object does not match.
	/// </summary>
	public override bool MatchesSource(object source)
	{
		KernelReleaseNode record = source as KernelReleaseNode;
		if (record == null || record.UniqueID != _Record.UniqueID)
			return false;
		_Record = record;
		ShortName = record.ToString() ?? "(unknown kernel)";
		return true;
	}

	/// <summary>
	/// Every failure, including a record without a release, is logged and not rethrown, so
	/// opening the node never faults the tree.
	/// </summary>
	void ShowProperties()
	{
		try
		{
			if (_Record.ReleasePath != null)
				HostHelpers.AppServices.ProjectRegistry.OpenFile(_Record.ReleasePath);
			else if (_Record.Release != null)
				Project.ApplyKernelVersion(_Record.Release.Version);
			else
				throw new Exception("Undefined kernel release");
		}
		catch (Exception ex)
		{
			Logger.Logger3.LogException(ex, "failed to open the kernel release");
		}
	}

	/// <summary>Opening the node always counts as handled, even when ShowProperties only logged an error.</summary>
	public override bool Validate2()
	{
		ShowProperties();
		return true;
	}

	public override BrowseObjectBase Validate()
	{
		return new ItemSet(new KernelReleaseBrowseObject(_Record?.Release), Label, "Kernel Release");
	}

	/// <summary>What the properties window shows of the release; every value is null without one.</summary>
	public class KernelReleaseBrowseObject
	{
		readonly KernelRelease _Release;

		public KernelReleaseBrowseObject(KernelRelease release)
		{
			_Release = release;
		}

		public string Name => Version;
		public string Version => _Release?.Version.Version;
		public string Release => _Release?.Version.Release;
		public string Distro => _Release?.Distribution.ToString();
		public string Directory => _Release?.Directory;
		public string LocalSourceDirectory => _Release?.LocalSourceDirectory;
		public string BuildSourceDirectory => _Release?.BuildSourceDirectory;

		/// <summary>Lowercase hex, e.g. 62 gives "0x3e".</summary>
		public string PlatformIdentifier => string.Format("0x{0:x}", _Release?.ELFPlatformID);
	}

	class ReleaseCommands : CommandHandlerBase
	{
		readonly SequenceHandler _Node;

		public ReleaseCommands(SequenceHandler node)
		{
			_Node = node;
		}

		public object CommandKey => CommandId2.KernelRelease;

		/// <summary>Properties is the only command acted on.</summary>
		public void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId2 && (CommandId2)command == CommandId2.Properties)
				_Node.ShowProperties();
		}

		/// <summary>null leaves every other command to other handlers.</summary>
		public bool? QueryCommandState(object command)
		{
			if (command is CommandId2 && (CommandId2)command == CommandId2.Properties)
				return true;
			return null;
		}
	}
}
