namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting
{
	/// <summary>
	/// A recorded variable (or a member of one) of a trace event, shown as a row of the traced
	/// data tree with the view its value is formatted with.
	/// </summary>
	public class RecordedVariableNode : GridNode
	{
		bool _IsFavorite;
		bool _IsInSearchIndex;
		ITraceableDataItemView _SelectedView;

		public RecordedVariableNode(string name, string qualifiedID, string qualifiedSchemaID, string userFriendlyPath, int? fixedDataItemSize, ITraceableDataItemView[] views)
			: base(name)
		{
			QualifiedID = qualifiedID;
			QualifiedSchemaID = qualifiedSchemaID;
			UserFriendlyPath = userFriendlyPath;
			FixedDataItemSize = fixedDataItemSize;
			Views = views ?? new ITraceableDataItemView[0];
			_SelectedView = Views.Length > 0 ? Views[0] : null;
		}

		public string QualifiedID { get; }
		public string QualifiedSchemaID { get; }
		public string UserFriendlyPath { get; }
		public int? FixedDataItemSize { get; }
		public ITraceableDataItemView[] Views { get; }

		public ITraceableDataItemView SelectedView
		{
			get => _SelectedView;
			set
			{
				_SelectedView = value;
				RaisePropertyChanged(nameof(SelectedView));
			}
		}

		public bool IsFavorite
		{
			get => _IsFavorite;
			set
			{
				_IsFavorite = value;
				RaisePropertyChanged(nameof(IsFavorite));
			}
		}

		/// <summary>
		/// Set once the variable was dropped into a search index, so the row can show it.
		/// </summary>
		public bool IsInSearchIndex => _IsInSearchIndex;

		public void OnAddedToSearchIndex()
		{
			_IsInSearchIndex = true;
			RaisePropertyChanged(nameof(IsInSearchIndex));
		}

		/// <summary>
		/// Shown when the name or the path matches; otherwise shown only for a matching member.
		/// </summary>
		public FilterResult ApplyNameFilter(FilterControllerBase.NameFilter filter)
		{
			if (filter.Matches(Text) || filter.Matches(UserFriendlyPath))
				return FilterResult.Shown;
			return FilterResult.ConditionallyVisible;
		}
	}
}
