/*
 * Kinds of source, each a nested subclass. A sheet source keeps only the sheet's UniqueID, or null
 * for a null sheet. A host-key source adds a host identity. Manual and implicit sources carry
 * nothing beyond the inherited IsActive flag.
 */
using VisualGDB.Backend.Subsystems.Settings;

public abstract class SynchronizedDirectorySource
{
	public bool IsActive;

	public class HostKeySource : SheetSource
	{
		public readonly HostFormatter.HostIdentity HostKey;

		public HostKeySource(VisualGDBPropertySheet sheet, HostFormatter.HostIdentity hostKey) : base(sheet)
		{
			HostKey = hostKey;
		}
	}

	public class SheetSource : SynchronizedDirectorySource
	{
		public readonly string SheetId;

		public SheetSource(VisualGDBPropertySheet sheet)
		{
			SheetId = sheet?.UniqueID;
		}
	}

	public class ManualSource : SynchronizedDirectorySource
	{
	}

	public class ImplicitSource : SynchronizedDirectorySource
	{
	}
}
