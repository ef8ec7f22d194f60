/*
 * Presents backend watch items as nodes of the watch tree grid. A ChildWatchNode wraps one watch
 * item and, through TranslateChildren, builds one ChildWatchNode per child of that item,
 * recursively. It rebuilds that list whenever the item reports a change to its Children.
 * TopLevelErrorNode keeps a request whose evaluation failed, together with the error message, so
 * that the request can be submitted again. NewAdvancedWatchPlaceholder is the empty top-level
 * entry marked as a placeholder.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VisualGDB.Backend.AdvancedAnalysis;
using MeldeTia.Tools;
using MeldeTia.Collections;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	public class ChildWatchNode : AdvancedWatchNode, IAdvancedWatchWrapperNode, IDisposable
	{
		public IAdvancedWatchItem Watch { get; }
		public readonly string Prefix;

		public ChildWatchNode(IAdvancedWatchCollection collection, IAdvancedWatchItem watch, string prefix) : base(watch.Request.Text)
		{
			Watch = watch;
			Prefix = prefix;
			this.BindToDynamicProperties(watch);
			// Children receive the prefix extended by this node's name: with Prefix "p" and Name
			// "n", each child gets "p.n.".
			TranslateChildren(watch, collection, this, Prefix + "." + Name + ".");
			// Runs after TranslateChildren, so the node's Nodes list is already filled when the
			// collection's filter is applied.
			GridNode.FilterVisibility(this, collection.FilterVisibility, false);
		}

		public override string AlternateLabelText => Watch?.AlternateLabelText;
		public override GridLength RowHeight
		{
			get
			{
				// A missing watch or a non-positive stored height gives an automatic row height.
				double r = Watch?.RowHeight ?? 0;
				if (r > 0)
					return new GridLength(r);
				return GridLength.Auto;
			}
			set
			{
				base.RowHeight = value;
				// Only absolute heights are written back to the watch; Auto or star lengths are
				// kept on the base node only.
				if (value.IsAbsolute && Watch != null)
					Watch.RowHeight = value.Value;
			}
		}

		public override bool IsNameEditable => false;

		public void Dispose()
		{
			(Watch as IDisposable)?.Dispose();
		}

		public static void TranslateChildren(IAdvancedWatchItem watch, IAdvancedWatchCollection watchCollection, AdvancedWatchNode node, string prefix, bool attachHandler = true)
		{
			var parent = watch as IWatchNode;
			if (parent?.Children != null)
			{
				// Replaces the whole existing node list with fresh wrappers that follow the order
				// of the item's current children.
				node.Nodes.ReplaceRange(0, node.Nodes.Count, parent.Children.ArraySelect(child => new ChildWatchNode(watchCollection, child, prefix)));

				// Only the first call attaches a handler; rebuilds triggered by that handler pass
				// false, so each node gets at most one subscription.
				if (attachHandler && (watch as INotifyPropertyChanged) is INotifyPropertyChanged inpc)
					inpc.PropertyChanged += (s, e) =>
					{
						if (e.PropertyName == nameof(IWatchNode.Children))
							TranslateChildren(watch, watchCollection, node, prefix, false);
					};
			}
		}
	}

	public class TopLevelErrorNode : TopLevelWatchNodeBase
	{
		public override string ErrorText { get; }

		public TopLevelErrorNode(IAdvancedWatchCollection collection, AdvancedWatchRequest request, Exception error) : base(collection, request.Text)
		{
			ErrorText = error.Message;
			Request = request;
		}

		public readonly AdvancedWatchRequest Request;
		/// <summary>
		/// Submits the same request again through the collection, which replaces this error node.
		/// </summary>
		public override void Reparse() => _Collection.ReplaceWatch(this, this.Request);
	}

	public class NewAdvancedWatchPlaceholder : TopLevelWatchNodeBase
	{
		public override bool IsPlaceholder => true;
		public NewAdvancedWatchPlaceholder(IAdvancedWatchCollection collection) : base(collection, "")
		{
		}

		public override string Name
		{
			// Always reads as empty, although assignments are still stored on the base node.
			get => "";
			set
			{
				base.Name = value;
			}
		}
	}
}
