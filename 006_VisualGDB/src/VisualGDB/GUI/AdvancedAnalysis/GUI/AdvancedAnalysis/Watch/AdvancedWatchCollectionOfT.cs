using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	/// <summary>
	/// The watches of an advanced (real-time) watch window as rows of a tree: one top-level row per
	/// watch the factory created, an error row for each request it could not parse (kept so that it
	/// can be parsed again later) and, while ShowPlaceholder is set, an empty last row where a new
	/// watch is typed. Every change of the list raises WatchesChanged.
	/// </summary>
	public class AdvancedWatchCollection<T> : IAdvancedWatchCollection where T : class, IAdvancedWatchItem
	{
		/// <summary>
		/// The top-level row of a watch that was created.
		/// </summary>
		public class WatchNode : TopLevelWatchNodeBase, IAdvancedWatchWrapperNode, IDisposable
		{
			public T Item { get; }

			IAdvancedWatchItem IAdvancedWatchWrapperNode.Watch => Item;

			public WatchNode(AdvancedWatchCollection<T> collection, T item)
				: base(collection, item.Request?.Text)
			{
				Item = item;
				ChildWatchNode.TranslateChildren(item, collection, this, (item.Request?.Text ?? "") + ".");
			}

			public override string AlternateLabelText => Item.AlternateLabelText;

			public override bool IsNameEditable => Item.IsEditable;

			public override System.Windows.GridLength RowHeight
			{
				get => Item.RowHeight > 0 ? new System.Windows.GridLength(Item.RowHeight) : System.Windows.GridLength.Auto;
				set
				{
					base.RowHeight = value;
					if (value.IsAbsolute)
						Item.RowHeight = value.Value;
				}
			}

			/// <summary>
			/// Renaming the row parses the new expression into a new watch.
			/// </summary>
			public override string Name
			{
				get => base.Name;
				set
				{
					if (value == base.Name)
						return;
					if (string.IsNullOrEmpty(value))
						_Collection.RemoveWatch(this);
					else
						_Collection.ReplaceWatch(this, new AdvancedWatchRequest(value));
				}
			}

			public void Dispose()
			{
				foreach (var child in Nodes.OfType<IDisposable>().ToArray())
					child.Dispose();
				(Item as IDisposable)?.Dispose();
			}
		}

		/// <summary>
		/// The empty last row: typing a name in it adds a watch before it.
		/// </summary>
		class Placeholder : NewAdvancedWatchPlaceholder
		{
			public Placeholder(IAdvancedWatchCollection collection)
				: base(collection)
			{
			}

			public override string Name
			{
				get => base.Name;
				set
				{
					if (!string.IsNullOrEmpty(value))
						_Collection.ReplaceWatch(this, new AdvancedWatchRequest(value));
				}
			}
		}

		readonly InputNodeTree _Tree = new InputNodeTree(null);
		readonly Placeholder _Placeholder;
		bool _ShowPlaceholder = true;

		public AdvancedWatchCollection(IAdvancedWatchFactory factory)
		{
			Factory = factory ?? throw new ArgumentNullException(nameof(factory));
			_Placeholder = new Placeholder(this);
			_Tree.Nodes.Add(_Placeholder);
		}

		public IAdvancedWatchFactory Factory { get; }

		/// <summary>Raised after watches were added, removed or replaced.</summary>
		public event EventHandler WatchesChanged;

		/// <summary>
		/// The watches of the top-level rows, in list order (error rows and the placeholder have
		/// none).
		/// </summary>
		public IEnumerable<T> TopLevelItems => _Tree.Nodes.OfType<WatchNode>().Select(n => n.Item).ToArray();

		/// <summary>
		/// Whether the empty row for typing a new watch is shown (only while watches may be edited).
		/// </summary>
		public bool ShowPlaceholder
		{
			get => _ShowPlaceholder;
			set
			{
				if (_ShowPlaceholder == value)
					return;
				_ShowPlaceholder = value;
				GridNode.FilterVisibility(_Placeholder, FilterVisibility, false);
			}
		}

		public InputNodeTree GetNodeTree() => _Tree;

		/// <summary>
		/// The placeholder row follows ShowPlaceholder; watch rows are always shown.
		/// </summary>
		public GridNode.FilterResult FilterVisibility(GridNode node)
		{
			if (node is NewAdvancedWatchPlaceholder)
				return _ShowPlaceholder ? GridNode.FilterResult.Shown : GridNode.FilterResult.Hidden;
			return GridNode.FilterResult.Shown;
		}

		/// <summary>
		/// Index where new rows go: before the placeholder.
		/// </summary>
		int InsertionIndex
		{
			get
			{
				int index = _Tree.Nodes.IndexOf(_Placeholder);
				return index < 0 ? _Tree.Nodes.Count : index;
			}
		}

		/// <summary>
		/// The row of a request: a watch row, or an error row when the factory failed (none with
		/// SkipOnError, which rethrows instead).
		/// </summary>
		TopLevelWatchNodeBase CreateNode(AdvancedWatchRequest request, NewAdvancedWatchFlags flags, out T item)
		{
			item = null;
			try
			{
				var watch = Factory.CreateWatch(request);
				item = watch as T;
				if (item == null)
				{
					(watch as IDisposable)?.Dispose();
					throw new Exception("Unexpected watch type created for '" + request?.Text + "'");
				}
			}
			catch (Exception ex)
			{
				if ((flags & NewAdvancedWatchFlags.SkipOnError) != 0)
					throw;
				return new TopLevelErrorNode(this, request, ex);
			}

			var node = new WatchNode(this, item);
			if ((flags & NewAdvancedWatchFlags.DisableAutoExpand) == 0 && item is IWatchNode expandable && expandable.Children != null)
			{
				expandable.IsExpanded = true;
				node.IsExpanded = true;
			}
			GridNode.FilterVisibility(node, FilterVisibility, false);
			return node;
		}

		/// <summary>
		/// Adds a watch for the request before the placeholder and returns it; null when the request
		/// could not be parsed (an error row is added instead).
		/// </summary>
		public T CreateWatch(AdvancedWatchRequest request, NewAdvancedWatchFlags flags)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			T item;
			var node = CreateNode(request, flags, out item);
			_Tree.Nodes.Insert(InsertionIndex, node);
			WatchesChanged?.Invoke(this, EventArgs.Empty);
			return item;
		}

		/// <summary>
		/// Adds watches created elsewhere (e.g. read from a saved report).
		/// </summary>
		public void AddExistingItems(IEnumerable<T> items)
		{
			bool added = false;
			foreach (var item in items ?? new T[0])
			{
				if (item == null)
					continue;
				var node = new WatchNode(this, item);
				GridNode.FilterVisibility(node, FilterVisibility, false);
				_Tree.Nodes.Insert(InsertionIndex, node);
				added = true;
			}
			if (added)
				WatchesChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Replaces a row (a watch, an error row or the placeholder) by the watch of a new request.
		/// The placeholder itself stays: the new watch goes before it.
		/// </summary>
		public void ReplaceWatch(TopLevelWatchNodeBase node, AdvancedWatchRequest request)
		{
			T item;
			var newNode = CreateNode(request, NewAdvancedWatchFlags.None, out item);
			if (node == _Placeholder || node == null)
				_Tree.Nodes.Insert(InsertionIndex, newNode);
			else
			{
				int index = _Tree.Nodes.IndexOf(node);
				if (index < 0)
					_Tree.Nodes.Insert(InsertionIndex, newNode);
				else
				{
					_Tree.Nodes[index] = newNode;
					(node as IDisposable)?.Dispose();
				}
			}
			WatchesChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Removes a top-level row; child rows and the placeholder are not removed.
		/// </summary>
		public void RemoveWatch(AdvancedWatchNode node)
		{
			if (node == null || node == _Placeholder || !_Tree.Nodes.Remove(node))
				return;
			(node as IDisposable)?.Dispose();
			WatchesChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Removes the watches matching the condition.
		/// </summary>
		public void RemoveWhere(Func<T, bool> condition)
		{
			var removed = _Tree.Nodes.OfType<WatchNode>().Where(n => condition(n.Item)).ToArray();
			if (removed.Length == 0)
				return;
			using (_Tree.SuspendRowUpdates())
			{
				foreach (var node in removed)
				{
					_Tree.Nodes.Remove(node);
					node.Dispose();
				}
			}
			WatchesChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Removes every watch and error row (the placeholder stays).
		/// </summary>
		public void Reset()
		{
			var removed = _Tree.Nodes.Where(n => n != _Placeholder).ToArray();
			using (_Tree.SuspendRowUpdates())
			{
				foreach (var node in removed)
				{
					_Tree.Nodes.Remove(node);
					(node as IDisposable)?.Dispose();
				}
				if (!_Tree.Nodes.Contains(_Placeholder))
					_Tree.Nodes.Add(_Placeholder);
			}
			if (removed.Length > 0)
				WatchesChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Parses the requests of the error rows again (e.g. after the symbols were loaded).
		/// </summary>
		public void ReparseFailedWatches()
		{
			foreach (var node in _Tree.Nodes.OfType<TopLevelErrorNode>().ToArray())
				node.Reparse();
		}
	}
}
