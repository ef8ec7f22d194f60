/*
 * Checks that a symbol cache file records entries only from update scopes that call Complete, and
 * that it persists them so a new instance reads them back. It also checks that adding a header
 * again with a new timestamp and size replaces that header's symbols. Each run works in its own
 * temporary directory, which is deleted afterwards.
 */
using System;
using System.IO;
using System.Linq;
using GalleRio;
using Xunit;

namespace Core.Tests.Editor
{
	public class SymbolCacheFileTests
	{
		[Fact]
		public void CompletedUpdatesAreKeptAndReadBack()
		{
			string dir = Path.Combine(Path.GetTempPath(), "symcache-" + Guid.NewGuid().ToString("N"));
			string file = Path.Combine(dir, "KnownDeclarationCache.dat");
			try
			{
				var header = new SymbolContainerInfo { Path = "/inc/a.h", Timestamp = 5, Size = 100 };
				using (var cache = new SymbolCacheFiles.SymbolCacheFile(file))
				{
					using (var scope = cache.BeginUpdating())
					{
						scope.AddSymbolEntry(header, new[] { "foo", "bar" });
						scope.AddSymbolEntry(new SymbolContainerInfo { Path = "/inc/b.h", Timestamp = 1, Size = 2 }, new[] { "baz" });
					}
					// Disposed without Complete: nothing is recorded.
					Assert.Empty(cache.ContainedSymbols);

					using (var scope = cache.BeginUpdating())
					{
						scope.AddSymbolEntry(header, new[] { "foo", "bar" });
						scope.Complete();
					}
					Assert.Equal(header, cache.LookupContainersProvidingSymbol("foo").Single());
				}

				using (var reloaded = new SymbolCacheFiles.SymbolCacheFile(file))
				{
					// The reloaded entry equals the original header, which shows that
					// SymbolContainerInfo compares by value across instances.
					Assert.Equal(header, reloaded.LookupContainersProvidingSymbol("bar").Single());
					// baz is still absent after reloading, because its scope never completed.
					Assert.Empty(reloaded.LookupContainersProvidingSymbol("baz"));

					// A rescanned header replaces what the cache knew about it.
					var rescanned = new SymbolContainerInfo { Path = "/inc/a.h", Timestamp = 6, Size = 120 };
					using (var scope = reloaded.BeginUpdating())
					{
						scope.AddSymbolEntry(rescanned, new[] { "foo" });
						scope.Complete();
					}
					// bar is gone even though the rescan kept foo, so the new entry replaces the
					// header's whole symbol list. ContainedSymbols then holds only the rescanned
					// header.
					Assert.Empty(reloaded.LookupContainersProvidingSymbol("bar"));
					Assert.Equal(rescanned, reloaded.ContainedSymbols.Single());
				}
			}
			finally
			{
				if (Directory.Exists(dir))
					Directory.Delete(dir, true);
			}
		}
	}
}
