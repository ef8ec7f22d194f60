using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests.Debugging
{
    public class SymbolCacheTests
    {
        [Fact]
        public void CombinedSymbolsFindFunctionsByNameAndComeBackFromASavedCache()
        {
            using (var reader = new DwarfReader(DwarfDebugInfoTests.BuildProgram()))
            {
                SymbolEntry add = reader.ReadSymbols(new ReadOptions()).First(s => s.Name == "add");
                SymbolCache2 cache = reader.BuildCombinedSymbols(Options2.Flag3, CacheFlags.Basic | CacheFlags.FrameIndex, new ReadOptions(), new DiagnosticSink());
                Assert.Equal(add.Address, cache.FindEntry("add").Address);
                Assert.Equal(add.Size, cache.FindEntry("add").Size);
                Assert.Null(cache.FindEntry("no_such_symbol").Name);
                Assert.Contains(cache.ExtraRanges, r => r.Start == add.Address && r.Length == add.Size);

                var stream = new MemoryStream();
                cache.Save(stream, CacheFlags.Basic, 42);
                stream.Position = 0;
                SymbolCache2 loaded = SymbolCache2.Load(stream, 42, Options2.Flag3, CacheFlags.Basic, null);
                Assert.Equal(add.Address, loaded.FindEntry("add").Address);
                Assert.Equal(cache.Entries.Select(e => e.Name), loaded.Entries.Select(e => e.Name));
                Assert.Equal(cache.ExtraRanges, loaded.ExtraRanges);
                Assert.Equal(cache.DebugInfo.CompilationUnits[0].Entry.FirstEntryOffset, loaded.DebugInfo.CompilationUnits[0].Entry.FirstEntryOffset);

                // A cache saved for another build of the file is refused.
                stream.Position = 0;
                Assert.Throws<Exception>(() => SymbolCache2.Load(stream, 43, Options2.Flag3, CacheFlags.Basic, null));
            }
        }

        [Fact]
        public void AFullLoadFindsTheFunctionAtAnAddressAndItsLine()
        {
            using (var reader = new DwarfReader(DwarfDebugInfoTests.BuildProgram()))
            {
                SymbolEntry add = reader.ReadSymbols(new ReadOptions()).First(s => s.Name == "add");
                // The options and flags a full load of the build cache asks for.
                SymbolCache2 cache = reader.BuildCombinedSymbols(Options2.Flag1 | Options2.Flag2 | Options2.Flag4, CacheFlags.Basic | CacheFlags.DebugInfo, ReadOptions.Default);
                Assert.Equal("add", cache.FindEntryForAddress(add.Address + add.Size - 1).Name);
                Assert.Equal(2, cache.FindEntry("add").SourceInfo.Line);
                Assert.False(cache.FindEntryForAddress(add.Address + add.Size + 0x100000).HasOwner);
            }
        }
    }
}
