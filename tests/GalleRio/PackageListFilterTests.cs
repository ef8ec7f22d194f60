/*
 * Checks the package list filter: how the filter text is matched against title, details and
 * version without regard to case, how an item can decide for itself through
 * ICustomFilterablePackage, how the Loading, Empty and Normal states follow from loading and item
 * count, and which property-change notifications each change raises.
 */
using System.Collections.Generic;
using GalleRio;
using Xunit;

namespace Core.Tests.GalleRio
{
	public class PackageListFilterTests
	{
		/// <summary>
		/// A test item whose MatchesFilter returns whatever Answer holds; null leaves the decision
		/// to the ordinary text match.
		/// </summary>
		class SelfFilteringItem : UpdateItem, ICustomFilterablePackage
		{
			public bool? Answer;
			public bool? MatchesFilter(string filter) => Answer;
		}

		[Fact]
		public void FilterMatchesTitleDetailsOrVersionIgnoringCase()
		{
			var filter = new ItemFilter();
			var gcc = new UpdateItem { Title = "GCC toolchain", Version = "13.2" };
			var bsp = new UpdateItem { Title = "STM32 BSP", Details = "Device support" };
			filter.AddItems(new IPackageItem[] { gcc, bsp });

			filter.FilterText = "gcc";
			Assert.Equal(new IPackageItem[] { gcc }, filter.FilteredItems);
			filter.FilterText = "13.2";
			Assert.Equal(new IPackageItem[] { gcc }, filter.FilteredItems);
			filter.FilterText = "DEVICE";
			Assert.Equal(new IPackageItem[] { bsp }, filter.FilteredItems);
			filter.FilterText = "";
			// Empty filter text lets every item through.
			Assert.Equal(2, filter.FilteredItems.Length);
		}

		[Fact]
		public void ItemThatDecidesItselfOverridesTextMatch()
		{
			var filter = new ItemFilter();
			var refuses = new SelfFilteringItem { Title = "match", Answer = false };
			var accepts = new SelfFilteringItem { Title = "other", Answer = true };
			var undecided = new SelfFilteringItem { Title = "match", Answer = null };
			filter.AddItems(new IPackageItem[] { refuses, accepts, undecided });

			filter.FilterText = "match";
			// 'refuses' matches the text but its false wins, 'accepts' fails the text match but
			// its true wins, and 'undecided' falls back to its title; the result keeps the order
			// the items were added in.
			Assert.Equal(new IPackageItem[] { accepts, undecided }, filter.FilteredItems);
		}

		[Fact]
		public void StateShowsLoadingThenItemsOrEmpty()
		{
			var filter = new ItemFilter { IsLoading = true };
			Assert.Equal(PackageListState.Loading, filter.State);
			filter.IsLoading = false;
			// Not loading and holding no items gives Empty, not Normal.
			Assert.Equal(PackageListState.Empty, filter.State);
			filter.AddItems(new IPackageItem[] { new UpdateItem { Title = "x" } });
			Assert.Equal(PackageListState.Normal, filter.State);
		}

		[Fact]
		public void ChangesAreAnnouncedUnderThePropertyNamesViewsBindTo()
		{
			var filter = new ItemFilter();
			var raised = new List<string>();
			filter.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
			filter.FilterText = "gcc";
			filter.IsLoading = true;
			filter.LoadingText = "Fetching";
			filter.AddItems(new IPackageItem[] { new UpdateItem { Title = "gcc" } });
			filter.SelectedItem = filter.FilteredItems[0];
			filter.Clear();
			// Trace: FilterText raises FilterText then FilteredItems; IsLoading raises State;
			// LoadingText raises LoadingText; AddItems raises FilteredItems and State;
			// SelectedItem raises SelectedItem; Clear raises State alone.
			Assert.Equal(new[] { "FilterText", "FilteredItems", "State", "LoadingText", "FilteredItems", "State", "SelectedItem", "State" }, raised);
		}
	}
}
