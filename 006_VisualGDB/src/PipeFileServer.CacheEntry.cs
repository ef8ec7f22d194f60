using System;

public partial class PipeFileServer
{
	/// <summary>
	/// What the server last told about one directory: its file list (Group). An entry is never
	/// edited once handed out: a newer state is put in a new entry and linked from the old one
	/// (Replacement), so that a client still holding the old entry can tell that it changed and
	/// reach the newest state (Latest). Missing marks a directory a client asked about that the
	/// file system has not listed yet.
	/// </summary>
	public class CacheEntry
	{
		public ProjectGroup2 Group;
		public CacheEntry Replacement;
		public bool Missing;
		public DateTime Timestamp = DateTime.Now;

		/// <summary>The newest entry of the chain of replacements that starts at this one.</summary>
		public CacheEntry Latest
		{
			get
			{
				CacheEntry entry = this;
				while (entry.Replacement != null)
					entry = entry.Replacement;
				return entry;
			}
		}

		/// <summary>
		/// A copy with its own file list, so that changing the copy's items leaves this entry as
		/// it was. The copy has no replacement and is stamped now.
		/// </summary>
		public CacheEntry Clone()
		{
			return new CacheEntry
			{
				Group = new ProjectGroup2 { Name = Group.Name, Items = (FileStat[])Group.Items?.Clone() },
				Missing = Missing,
				Timestamp = DateTime.Now,
			};
		}

		public override string ToString() => Group.Name;
	}
}
