using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	/// <summary>
	/// A top-level row of an advanced watch list: a watch the user added (or the placeholder for
	/// a new one), which can be parsed again from its expression.
	/// </summary>
	public abstract class TopLevelWatchNodeBase : AdvancedWatchNode
	{
		protected readonly IAdvancedWatchCollection _Collection;

		protected TopLevelWatchNodeBase(IAdvancedWatchCollection collection, string text)
			: base(text)
		{
			_Collection = collection;
		}

		/// <summary>
		/// Why the watch could not be created; null when it works.
		/// </summary>
		public virtual string ErrorText => null;

		/// <summary>
		/// Replaces the row by a watch parsed again from its expression.
		/// </summary>
		public virtual void Reparse()
		{
			if (!string.IsNullOrEmpty(Name))
				_Collection.ReplaceWatch(this, new AdvancedWatchRequest(Name));
		}
	}
}
