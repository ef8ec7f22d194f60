using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xunit;

namespace Core.Tests.Editor
{
	public class TypeFilterSetTests
	{
		[Flags] public enum Kind { Read = 1, Write = 2, Declaration = 4 }

		public class Node { public Kind Kind; }

		static readonly Node ReadNode = new Node { Kind = Kind.Read }, WriteNode = new Node { Kind = Kind.Write };

		[Fact]
		public void UncheckedKindsAreHiddenFromTheResults()
		{
			var filter = new TypeFilterSet<Node, Kind>(n => n.Kind);
			var read = filter.CreateFilter(Kind.Read);
			var write = filter.CreateFilter(Kind.Write);
			var declaration = filter.CreateFilter(Kind.Declaration);
			int changes = 0;
			filter.FilterChanged += (s, e) => changes++;
			var raised = new List<string>();
			((INotifyPropertyChanged)read).PropertyChanged += (s, e) => raised.Add(e.PropertyName);
			Assert.False(read.IsVisible);
			Assert.True(read.IsEnabled);

			var nodes = new[] { ReadNode, WriteNode };
			filter.ComputeMask(nodes);
			Assert.Equal(new[] { "IsVisible" }, raised);
			Assert.True(read.IsVisible && write.IsVisible);
			Assert.False(declaration.IsVisible);

			read.IsEnabled = false;
			Assert.Equal(1, changes);
			Assert.Equal(new[] { WriteNode }, nodes.Where(filter.Matches));
			Assert.False(filter.IsFilteredOut);
			write.IsEnabled = false;
			Assert.True(filter.IsFilteredOut);

			filter.EnableAll();
			Assert.Equal(nodes, nodes.Where(filter.Matches));
		}

		[Fact]
		public void EachKeyKeepsItsOwnCheckedKinds()
		{
			var filter = new TypeFilterSet<Node, Kind>(n => n.Kind);
			var read = filter.CreateFilter(Kind.Read);
			filter.SetCurrentKey("first");
			read.IsEnabled = false;
			filter.SetCurrentKey("second");
			Assert.True(read.IsEnabled);
			filter.SetCurrentKey("first");
			Assert.False(read.IsEnabled);
			// The known kinds start over with each key: until Evaluate every node passes.
			Assert.True(filter.Matches(ReadNode));
			filter.ComputeMask(new[] { ReadNode });
			Assert.False(filter.Matches(ReadNode));

			// A null key keeps nothing.
			filter.SetCurrentKey(null);
			read.IsEnabled = false;
			filter.SetCurrentKey("second");
			filter.SetCurrentKey(null);
			Assert.True(read.IsEnabled);
		}

		[Fact]
		public void TypeListsAreTurnedIntoBits()
		{
			var filter = new TypeFilterSet<int[], int>(n => n);
			var evenTypes = filter.CreateMultiFilter(0, 2);
			filter.CreateFilter(1);
			filter.ComputeMask(new[] { new[] { 0 }, new[] { 1, 2 } });
			evenTypes.IsEnabled = false;
			Assert.False(filter.Matches(new[] { 0 }));
			Assert.False(filter.Matches(new[] { 2 }));
			Assert.True(filter.Matches(new[] { 1, 2 }));
			Assert.False(filter.Matches(null));

			Assert.Throws<Exception>(() => new TypeFilterSet<Node, Kind>(n => n.Kind).CreateMultiFilter(Kind.Read));
		}
	}
}
