/*
 * An XML-serialized directory that a transfer action keeps in sync on the chosen triggers; its
 * comparer matches entries by unique ID alone.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.Subsystems.Project
{
	public class SynchronizedDirectory
	{
		public SourceTransferAction TransferAction;
		public DirectorySyncTriggers Triggers;
		public string UniqueID;

		[XmlIgnore]
		public SynchronizedDirectorySource Source;

		public bool HasTrigger(DirectorySyncTriggers trigger)
		{
			// Triggers is a flag set, so a mask of several flags matches when any one of them is
			// set.
			return (Triggers & trigger) != 0;
		}

		public SynchronizedDirectory Expand(VariableManager mgr)
		{
			// Only the transfer action has its variables expanded; Source is left unset in the
			// copy.
			return new SynchronizedDirectory() { TransferAction = mgr.ExpandVariables(TransferAction), Triggers = Triggers, UniqueID = UniqueID };
		}

		public class Comparer : IEqualityComparer<SynchronizedDirectory>
		{
			public bool Equals(SynchronizedDirectory x, SynchronizedDirectory y)
			{
				// Equal only when both IDs match and are not null, so entries without an ID never
				// match, not even themselves.
				if (x.UniqueID != y.UniqueID)
					return false;
				if (x.UniqueID == null)
					return false;
				return true;
			}

			public int GetHashCode(SynchronizedDirectory obj)
			{
				return obj?.UniqueID?.GetHashCode() ?? 0;
			}
		}
	}
}
