using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using LanlaLix;
using VisualGDB.Backend.Annotations.Public;
using VisualGDB.WPF.Adornments;
using ZalmeZa;

namespace VisualGDB.WPF.Profiler
{
	/// <summary>
	/// Shows the results of a profiling report in the source editors: above each profiled
	/// function (or line, when the report has line-level data) a label with its call count and
	/// time. The report names the files as they were on the build machine; the mapping context of
	/// the selected project turns them into local paths (SetMappingContext). The labels are worked
	/// out again after SetMappingDataDirty, and redrawn after Invalidate (e.g. when the time unit
	/// changed).
	/// </summary>
	internal class AnnotationSource : IAnnotationSource, IAnnotationChangeNotifier, IDisposable
	{
		struct Entry
		{
			public int Line;
			public CallTreeNodeType Type;
			public ICallTreeNode Node;
		}

		readonly ProfilerReportFile _File;
		readonly object _Lock = new object();
		ProjectContext4 _MappingContext;
		Dictionary<string, Entry[]> _EntriesByFile;
		bool _Attached;

		public event Action AnnotationsChanged;

		public AnnotationSource(ProfilerReportFile file)
		{
			_File = file ?? throw new ArgumentNullException(nameof(file));
			var manager = HostHelpers.AppServices.ProjectRegistry?.GetLanguageService()?.CodeAnnotationManager as IEditableItem;
			if (manager != null)
			{
				manager.Attach(this);
				_Attached = true;
			}
		}

		/// <summary>
		/// Sets the project whose path mapping turns the report's paths into local ones.
		/// </summary>
		public void SetMappingContext(ProjectContext4 context)
		{
			lock (_Lock)
				_MappingContext = context;
			SetMappingDataDirty();
		}

		/// <summary>
		/// Makes the files of the labels be worked out again, and the editors ask for them.
		/// </summary>
		public void SetMappingDataDirty()
		{
			lock (_Lock)
				_EntriesByFile = null;
			AnnotationsChanged?.Invoke();
		}

		/// <summary>
		/// Makes the editors draw the labels again (their texts changed).
		/// </summary>
		public void Invalidate()
		{
			AnnotationsChanged?.Invoke();
		}

		public CodeAnnotationSet GetAllAnnotationsForSourceFile(string file)
		{
			if (string.IsNullOrEmpty(file))
				return default(CodeAnnotationSet);

			Dictionary<string, Entry[]> entries;
			lock (_Lock)
				entries = _EntriesByFile ?? (_EntriesByFile = BuildEntries());

			if (!entries.TryGetValue(NormalizePath(file), out var fileEntries) || fileEntries.Length == 0)
				return default(CodeAnnotationSet);

			bool lineLevel = fileEntries.Any(e => e.Type == CallTreeNodeType.Line);
			return new CodeAnnotationSet
			{
				AlignmentMode = lineLevel ? AnnotationAlignmentMode.None : AnnotationAlignmentMode.ToFunctionStarts,
				Records = fileEntries.Select(e => new CodeAnnotationRecord
				{
					// The report's lines start at 1; the editor's at 0.
					Location = new SourceCoordinates(Math.Max(0, e.Line - 1), 0),
					Annotation = new ProfiledCodeAnnotation(this, e.Node),
				}).ToArray(),
			};
		}

		/// <summary>
		/// Groups the profiled functions (and lines) of the report by their local file.
		/// </summary>
		Dictionary<string, Entry[]> BuildEntries()
		{
			var tree = _File.LineLevelTree ?? _File.FunctionLevelTree;
			var byFile = new Dictionary<string, List<Entry>>(StringComparer.InvariantCultureIgnoreCase);
			var seen = new HashSet<string>();
			var mapped = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

			foreach (var node in EnumerateNodes(tree))
			{
				var info = node.Info;
				if (string.IsNullOrEmpty(info.SourceFile) || info.LineNumber <= 0)
					continue;
				if (node.Type != CallTreeNodeType.Function && node.Type != CallTreeNodeType.Line && node.Type != CallTreeNodeType.InterruptHandler)
					continue;
				// A function appears once per calling context in the tree; its label is shown once.
				if (!seen.Add(node.Type + ":" + info.SourceFile + ":" + info.LineNumber))
					continue;

				if (!mapped.TryGetValue(info.SourceFile, out var localFile))
					mapped[info.SourceFile] = localFile = NormalizePath(MapPath(info.SourceFile));

				if (!byFile.TryGetValue(localFile, out var list))
					byFile[localFile] = list = new List<Entry>();
				list.Add(new Entry { Line = info.LineNumber, Type = node.Type, Node = node });
			}

			return byFile.ToDictionary(kv => kv.Key, kv => kv.Value.OrderBy(e => e.Line).ToArray(), StringComparer.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// The report's own list of all functions when it has one, otherwise every node of the tree.
		/// </summary>
		static IEnumerable<ICallTreeNode> EnumerateNodes(CallTreeProfile.Reader tree)
		{
			var fullList = tree.GetNodeList(new CallTreeProfile.FilteredListType());
			var stack = new Stack<ICallTreeNode>((fullList ?? tree.GetNodeList()).Reverse());
			var visited = new HashSet<string>();
			while (stack.Count > 0)
			{
				var node = stack.Pop();
				if (node == null || !visited.Add(node.UniqueID))
					continue;
				yield return node;
				if (node.HasChildren)
					foreach (var child in node.GetChildren())
						stack.Push(child);
			}
		}

		string MapPath(string buildPath)
		{
			ProjectContext4 context;
			lock (_Lock)
				context = _MappingContext;
			if (context == null)
				return buildPath;
			try
			{
				return context.MapPaths(new[] { buildPath })?.FirstOrDefault() ?? buildPath;
			}
			catch
			{
				return buildPath;
			}
		}

		static string NormalizePath(string path)
		{
			try
			{
				return Path.GetFullPath(path.Replace('/', Path.DirectorySeparatorChar));
			}
			catch
			{
				return path;
			}
		}

		/// <summary>
		/// The label text of a profiled function or line.
		/// </summary>
		string FormatNode(ICallTreeNode node)
		{
			if (node is CallTreeProfile.Reader.Node readerNode)
				return readerNode.BuildAnnotationLine(_File);
			long total = _File.FunctionLevelTree.TotalApplicationTime;
			string time = _File.FormatTimeSpan(node.InclusiveTime, total, false);
			return node.Type == CallTreeNodeType.Line ? time : node.ExclusiveSamples + " calls, " + time;
		}

		public void Dispose()
		{
			if (_Attached)
			{
				(HostHelpers.AppServices.ProjectRegistry?.GetLanguageService()?.CodeAnnotationManager as IEditableItem)?.Detach(this);
				_Attached = false;
			}
		}

		class ProfiledCodeAnnotation : ICodeAnnotation
		{
			readonly AnnotationSource _Source;
			readonly ICallTreeNode _Node;

			public ProfiledCodeAnnotation(AnnotationSource source, ICallTreeNode node)
			{
				_Source = source;
				_Node = node;
			}

			public object TypeKey => typeof(ProfiledCodeAnnotation);
			public int InTypePriority => 10;
			public int SortOrder => 50;
			public double InitialHeight => 13;

			public FrameworkElement CreateInstance()
			{
				string text;
				try
				{
					text = _Source.FormatNode(_Node);
				}
				catch (Exception ex)
				{
					text = "(" + ex.Message + ")";
				}
				return new CodeAnnotationLabel(text, null) { ToolTip = _Node.Info.FunctionName };
			}
		}
	}
}
