/*
 * Rebuilds an include tree from a flat IncludeLog word stream and attaches it to the file's parsed
 * include directives. ParseList walks the stream with a stack of open entries and returns the
 * top-level IncludeEntry nodes, with nested includes as their children. ApplyIncludes sorts those
 * roots by line and pairs each one with the directive whose range covers that line. Roots that
 * match no directive get a synthesized one, and the merged list comes back ordered by Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using System.IO;

public class IncludeTreeBuilder
{
	/// <summary>
	/// Pop, BeginAutoPch and EndAutoPch are compared against stream words; any other word starts a
	/// three-word node record.
	/// </summary>
	enum IncludeMarker : uint
	{
		HighBit = 1U << 31,
		Pop = (1U << 31) - 1,
		BeginAutoPch = (1U << 31) - 2,
		EndAutoPch = (1U << 31) - 3,
	}

	public class IncludeEntry
	{
		public readonly string File;
		public string DisplayName;
		public readonly int Line;
		public readonly int Order;

		public List<IncludeEntry> Children = new List<IncludeEntry>();
		public IncludeEntry(string file, string displayName, int line, int order)
		{
			this.File = file;
			this.DisplayName = displayName;
			this.Line = line;
			this.Order = order;
		}

		public override string ToString()
		{
			return DisplayName;
		}
		public string Description
		{
			get
			{
				return string.Format("{0} @{1} -> {2}", PathUtils.GetFileName(File), Line, PathUtils.GetFileName(DisplayName));
			}
		}
		/// <summary>
		/// Entries with no file, or with a line of Int32.MaxValue, are kept at the top level by
		/// ParseList even while another entry is open.
		/// </summary>
		public bool IsRoot { get { return string.IsNullOrEmpty(File) || Line == Int32.MaxValue; } }
		public void Dump(IProjectWriter log)
		{
			if (log == null)
				return;
			log.Write(LogLevel2.IncludeTree, Description);
			using (log.BeginScope())
			{
				foreach (var i in Children)
					i.Dump(log);
			}
		}
	}

	static List<IncludeEntry> ParseList(string autoPCH, IncludeLog ilr, IProjectWriter log)
	{
		Stack<IncludeEntry> stack = new Stack<IncludeEntry>();
		List<IncludeEntry> rv = new List<IncludeEntry>();
		if (log != null)
			log.Write(LogLevel2.RawIncludes, string.Format("Raw include log contains {0} entries:", ilr.Entries.Length));
		int uid = 0;
		for (int i = 0; i < ilr.Entries.Length; i++)
		{
			var ofsPlus1 = ilr.Entries[i];
			if ((IncludeMarker)ofsPlus1 == IncludeMarker.Pop)
			//"pop" case
			{
				if (log != null)
					log.Write(LogLevel2.RawIncludes,string.Format("[{0,4}] <POP>", i));
				if (stack.Count > 0)
					stack.Pop();
			}
			else if ((IncludeMarker)ofsPlus1 == IncludeMarker.BeginAutoPch)
			{
				if (i > ilr.Entries.Length - 2)
					break;
				var lineNo = ilr.Entries[i + 1];
				// AutoPCH entries always go to the top level and stay on the stack with a null
				// DisplayName until their EndAutoPch names them.
				var r = new IncludeEntry(autoPCH, null, (int)lineNo, uid++);
				if (log != null)
					log.Write(LogLevel2.RawIncludes,string.Format("[{0,4}] <AutoPCH> @{1}", i, r.Line));
				rv.Add(r);
				stack.Push(r);
				i++;
			}
			else if ((IncludeMarker)ofsPlus1 == IncludeMarker.EndAutoPch)
			{
				if (i > ilr.Entries.Length - 2)
					break;
				var col = ilr.Entries[i + 1];
				if (col >= ilr.Strings.Length)
					throw new Exception("Include tree corrupt at #" + i);
				// A null DisplayName marks the top entry as an open AutoPCH block; anything else
				// means the stream is unbalanced.
				if (stack.Count == 0 || stack.Peek().DisplayName != null)
					throw new Exception("Unbalanced end of AutoPCH at " + i);
				stack.Pop().DisplayName = ilr.Strings[(int)col];
				if (log != null)
					log.Write(LogLevel2.RawIncludes,string.Format("[{0,4}] <POP AutoPCH> [{1}]", i, ilr.Strings[(int)col]));
				i++;
			}
			else
			//Node case
			{
				if (i > ilr.Entries.Length - 3)
					break;
				var colFile = ilr.Entries[i + 1];
				var colTarget = ilr.Entries[i + 2];
				if (ofsPlus1 >= ilr.Strings.Length)
					throw new Exception("Include tree corrupt at #" + i);
				if (colFile >= ilr.Strings.Length)
					throw new Exception("Include tree corrupt at #" + (i + 1));
				var v = new IncludeEntry(ilr.Strings[(int)colFile], ilr.Strings[(int)ofsPlus1], (int)colTarget, uid++);
				if (log != null)
					log.Write(LogLevel2.RawIncludes,string.Format("[{0,4}] {1}", i, v.Description));
				if (stack.Count == 0 || v.IsRoot)
					rv.Add(v);
				else
					stack.Peek().Children.Add(v);
				// Every node is pushed, root or not, so the records that follow nest under it
				// until a Pop.
				stack.Push(v);
				i += 2;
			}

		}
		return rv;
	}

	public static Outliner.IncludeDirective[] ApplyIncludes(string autoPCH, Outliner.IncludeDirective[] includes, IncludeLog includeLog, IProjectWriter log = null)
	{
		if (includes == null || !includeLog.IsValid)
			return includes;

		var nodeList = ParseList(autoPCH, includeLog, log);
		nodeList.Sort((x, y) => x.Line.CompareTo(y.Line));
		if (log != null)
		{
			log.Write(LogLevel2.IncludeTree,"Raw include tree:");
			foreach (var i in nodeList)
				i.Dump(log);
		}
		var sortedIncludes = includes.ToList();
		sortedIncludes.Sort((x, y) => x.Start.CompareTo(y.Start));
		int idx = 0;
		var missing = new List<Outliner.IncludeDirective>();
		foreach (var i in nodeList)
		{
			// Both lists are sorted by line, so directives ending before this root are skipped for
			// good. A root with no covering directive gets one named after the file name of its
			// DisplayName, with a negative or Int32.MaxValue line placed at 0.
			for (; idx < sortedIncludes.Count && sortedIncludes[idx].End < i.Line; idx++) ;
			if (idx < sortedIncludes.Count && sortedIncludes[idx].Covers(i.Line))
				sortedIncludes[idx].Target = i;
			else
			{
				int lineNo = i.Line;
				if (lineNo == Int32.MaxValue || lineNo < 0)
					lineNo = 0;
				missing.Add(new Outliner.IncludeDirective(Path.GetFileName(i.DisplayName), -1, 0, lineNo, lineNo) { Target = i });
			}
		}

		// OrderBy is stable, so at an equal Start the parsed directives stay ahead of the
		// synthesized ones.
		return sortedIncludes.Concat(missing).OrderBy(i => i.Start).ToArray();
	}
}
