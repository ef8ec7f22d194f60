namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.Controllers
{
	/// <summary>
	/// A row of the tracepoint list: a tracepoint or a folder of tracepoints.
	/// </summary>
	public abstract class TracepointNodeBase : GridNode
	{
		protected readonly ITracepointNodeHost _Host;
		bool _IsRenaming;

		protected TracepointNodeBase(ITracepointNodeHost host, string text)
			: base(text)
		{
			_Host = host;
		}

		/// <summary>
		/// The folder row this row is shown under, if any.
		/// </summary>
		public TracepointNodeBase ParentNode => Parent as TracepointNodeBase;

		/// <summary>
		/// Set while the row shows an editor for its name.
		/// </summary>
		public bool IsRenaming
		{
			get => _IsRenaming;
			set
			{
				_IsRenaming = value;
				RaisePropertyChanged(nameof(IsRenaming));
			}
		}

		/// <summary>
		/// Opens the name editor of the row (F2).
		/// </summary>
		public void RequestRename()
		{
			IsRenaming = true;
		}
	}
}
