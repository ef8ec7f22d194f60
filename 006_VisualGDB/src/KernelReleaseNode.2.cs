/*
 * Shows the kernel release that a kernel project refers to, as one tree node that cannot be
 * edited. Double-clicking the node and its Properties command both call ShowProperties. If a
 * project path is recorded, that method opens the properties dialog of the release project found
 * there; otherwise it activates the release's version in the owning project. Any failure is logged
 * rather than thrown. A browse object exposes the release's fields to the property grid.
 */
using System;
using VisualGDB.LinuxKernel;

///<summary>Shows the kernel version information for kernel projects</summary>
class KernelReleaseNode : ProjectTreeBase
{
	public KernelReleaseNode(KernelProject proj, KernelReleaseSource r) : base(proj, false)
	{
		ImageIndex = Icons.ImageIndex.VisualKernel;
		BaseFilePath = new ItemLocation("vkrnl://kernel_release_reference");
		// The label falls back to "(unknown kernel)" when the record's text is null.
		HardMinimize = r.ToString() ?? "(unknown kernel)";
		CommandHandler = new KernelReleaseCommandHandler(this);
		m_Project = proj;
		m_Record = r;
	}

	private void ShowProperties()
	{
		try
		{
			// A recorded project path takes priority over the release. If the project found there
			// is not a KernelReleaseProject, nothing happens.
			if (m_Record.ProjectPath != null)
			{
				IAsyncLifecycle project = Services.ConnectionFactory.Instance.FindProject(m_Record.ProjectPath);
				(project as KernelReleaseProject)?.ShowPropertiesDialog();
			}
			else if (m_Record?.Release != null)
				m_Project.ActivateRelease(m_Record.Release.Version);
			else
				throw new Exception("Undefined kernel release");
		}
		catch (Exception ex)
		{ErrorReporter.LogException(ex);}
	}

	public override bool CanEdit(object sender) {return false;}
	public override bool Activate()
	{
		ShowProperties();
		return true;
	}

	public override BrowseObjectBase CreateBrowseObject()
	{
		return new ObjectDescriptor(new KernelReleaseBrowseObject(this), DisplayText, "Kernel Release");
	}

	public class KernelReleaseBrowseObject
	{
		public KernelReleaseBrowseObject(KernelReleaseNode item)
		{
			_Release = item.m_Record?.Release;
		}

		public string Name { get { return Version; } }
		public string Version { get { return _Release?.Version.Version; } }
		public string Release { get { return _Release?.Version.Release; } }
		public string Distro { get { return _Release?.Distro; } }
		public string Directory { get { return _Release?.Directory; } }
		public string LocalSourceDirectory { get { return _Release?.LocalSourceDirectory; } }
		public string BuildSourceDirectory { get { return _Release?.BuildSourceDirectory; } }
		/// <summary>
		/// When there is no release, string.Format turns the null value into empty text and the
		/// result is just "0x". A platform ID of 62 would give "0x3e".
		/// </summary>
		public string PlatformIdentifier { get { return string.Format("0x{0:x}", _Release?.ELFPlatformID); } }

		readonly KernelRelease _Release;
	}

	private class KernelReleaseCommandHandler : CommandHandlerBase
	{
		public KernelReleaseCommandHandler(KernelReleaseNode node)
		{
			m_Node = node;
		}

		public object CommandKey { get { return CommandId2.KernelRelease; } }

		public void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId2 && (CommandId2)command == CommandId2.Properties)
				m_Node.ShowProperties();
		}

		public bool? QueryCommandState(object command)
		{
			if (command is CommandId2 && (CommandId2)command == CommandId2.Properties)
				return true;
			// Every command other than Properties gets null, so this handler claims no state for
			// it.
			return null;
		}

		readonly KernelReleaseNode m_Node;
	}

	protected KernelReleaseSource m_Record;
	protected KernelProject m_Project;
}
