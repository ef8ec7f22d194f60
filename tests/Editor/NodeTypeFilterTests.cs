/*
 * Tests NodeTypeFilter, which offers one checkable toggle per node kind, learns from Evaluate
 * which kinds occur, and hides nodes whose kinds are unchecked. A toggle becomes visible only once
 * its kind has been seen, checked states are remembered per key, and CreateFilterFromTypes joins
 * several integer kinds under one toggle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xunit;

namespace Core.Tests.Editor
{
	public class NodeTypeFilterTests
	{
		[Flags] public enum Kind { Read = 1, Write = 2, Declaration = 4 }

		public class Node { public Kind Kind; }

		static readonly Node ReadNode = new Node { Kind = Kind.Read }, WriteNode = new Node { Kind = Kind.Write };

		[Fact]
		public void UncheckedKindsAreHiddenFromTheResults()
		{
			var filter = new NodeTypeFilter<Node, Kind>(n => n.Kind);
			var read = filter.CreateFilter(Kind.Read);
			var write = filter.CreateFilter(Kind.Write);
			var declaration = filter.CreateFilter(Kind.Declaration);
			int changes = 0;
			filter.Changed += (s, e) => changes++;
			var raised = new List<string>();
			((INotifyPropertyChanged)read).PropertyChanged += (s, e) => raised.Add(e.PropertyName);
			// Before Evaluate no kind has been seen, so a toggle starts hidden but checked.
			Assert.False(read.IsVisible);
			Assert.True(read.IsEnabled);

			var nodes = new[] { ReadNode, WriteNode };
			filter.Evaluate(nodes);
			// Only the read toggle is watched, and it raises IsVisible once. The declaration
			// toggle stays hidden because no node has that kind.
			Assert.Equal(new[] { "IsVisible" }, raised);
			Assert.True(read.IsVisible && write.IsVisible);
			Assert.False(declaration.IsVisible);

			read.IsEnabled = false;
			// Unchecking a toggle raises Changed once.
			Assert.Equal(1, changes);
			Assert.Equal(new[] { WriteNode }, nodes.Where(filter.Passes));
			Assert.False(filter.IsFilteredOut);
			write.IsEnabled = false;
			// IsFilteredOut turns true once every kind that was seen is unchecked, even though the
			// never-seen Declaration toggle is still checked.
			Assert.True(filter.IsFilteredOut);

			filter.EnableAll();
			Assert.Equal(nodes, nodes.Where(filter.Passes));
		}

		[Fact]
		public void EachKeyKeepsItsOwnCheckedKinds()
		{
			var filter = new NodeTypeFilter<Node, Kind>(n => n.Kind);
			var read = filter.CreateFilter(Kind.Read);
			filter.SetKey("first");
			read.IsEnabled = false;
			filter.SetKey("second");
			Assert.True(read.IsEnabled);
			filter.SetKey("first");
			Assert.False(read.IsEnabled);
			// The known kinds start over with each key: until Evaluate every node passes.
			Assert.True(filter.Passes(ReadNode));
			filter.Evaluate(new[] { ReadNode });
			Assert.False(filter.Passes(ReadNode));

			// A null key keeps nothing.
			filter.SetKey(null);
			read.IsEnabled = false;
			filter.SetKey("second");
			filter.SetKey(null);
			Assert.True(read.IsEnabled);
		}

		[Fact]
		public void TypeListsAreTurnedIntoBits()
		{
			var filter = new NodeTypeFilter<int[], int>(n => n);
			// Kinds 0 and 2 share one toggle, while kind 1 has its own.
			var evenTypes = filter.CreateFilterFromTypes(0, 2);
			filter.CreateFilter(1);
			filter.Evaluate(new[] { new[] { 0 }, new[] { 1, 2 } });
			evenTypes.IsEnabled = false;
			Assert.False(filter.Passes(new[] { 0 }));
			Assert.False(filter.Passes(new[] { 2 }));
			// A node with several kinds passes while any one of them is checked: {1, 2} passes
			// with 2 unchecked, and a null node never passes.
			Assert.True(filter.Passes(new[] { 1, 2 }));
			Assert.False(filter.Passes(null));

			// With an enum kind, CreateFilterFromTypes throws a plain Exception.
			Assert.Throws<Exception>(() => new NodeTypeFilter<Node, Kind>(n => n.Kind).CreateFilterFromTypes(Kind.Read));
		}
	}
}
