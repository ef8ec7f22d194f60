/*
 * Builds SymbolCache2 from a DwarfReader over a small compiled program. Lookups by name and by
 * address are checked against the symbols the reader reads directly. The first test also saves the
 * cache under a key and loads it back. The last test edits the compiler's assembly so that one
 * function's code is given by a range list, then checks that the address lookup still finds it.
 * gcc must be on the path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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
                // An unknown name gives an entry with a null Name, not a null result.
                Assert.Null(cache.FindEntry("no_such_symbol").Name);
                // The function's range also appears among ExtraRanges.
                Assert.Contains(cache.ExtraRanges, r => r.Start == add.Address && r.Length == add.Size);

                var stream = new MemoryStream();
                // 42 is the key the saved cache is tied to, and Load must be given the same key.
                cache.Save(stream, CacheFlags.Basic, 42);
                stream.Position = 0;
                SymbolCache2 loaded = SymbolCache2.Load(stream, 42, Options2.Flag3, CacheFlags.Basic, null);
                Assert.Equal(add.Address, loaded.FindEntry("add").Address);
                Assert.Equal(cache.Entries.Select(e => e.Name), loaded.Entries.Select(e => e.Name));
                Assert.Equal(cache.ExtraRanges, loaded.ExtraRanges);
                // The reload brings back the debug info as well, checked through the first unit's
                // entry offset.
                Assert.Equal(cache.DebugInfo.CompilationUnits[0].Entry.FirstEntryOffset, loaded.DebugInfo.CompilationUnits[0].Entry.FirstEntryOffset);

                // A cache saved for another build of the file is refused.
                stream.Position = 0;
                // Throws<Exception> demands that exact type, not a subclass.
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
                // An address far past the code maps to an entry with no owner.
                Assert.False(cache.FindEntryForAddress(add.Address + add.Size + 0x100000).HasOwner);
            }
        }
        [Fact]
        public void AFunctionGivenByARangeListIsFoundFromTheBaseAddressOfItsUnit()
        {
            // The function's entry names its code by a .debug_ranges list instead of low_pc/high_pc;
            // the pairs of such a list are offsets from the unit's low_pc.
            string dir = Path.GetDirectoryName(DwarfDebugInfoTests.BuildProgram()), source = Path.Combine(dir, "r.c"), binary = Path.Combine(dir, "r");
            File.WriteAllText(source, "int add(int a, int b) { return a + b; }\nint main(void) { return add(1, 2); }\n");
            // -S stops at assembly so the debug info can be edited, and -gdwarf-4 keeps range
            // lists in .debug_ranges, the section appended below.
            Run("-g -gdwarf-4 -O0 -S -o \"" + binary + ".s\" \"" + source + "\"");
            // The abbreviation of the function with children (add) takes DW_AT_ranges for its pc pair
            // (x86-64 writes .quad and .long where other targets write .8byte and .4byte).
            string asm = Regex.Replace(File.ReadAllText(binary + ".s").Replace("\t.quad\t", "\t.8byte\t").Replace("\t.long\t", "\t.4byte\t"), @"(\.uleb128 0x2e\n\t\.byte\t0x1\n(?:.*\n)*?)\t\.uleb128 0x11\n\t\.uleb128 0x1\n\t\.uleb128 0x12\n\t\.uleb128 0x7\n", "$1\t.uleb128 0x55\n\t.uleb128 0x17\n")
                .Replace("\t.8byte\t.LFB0\n\t.8byte\t.LFE0-.LFB0\n", "\t.4byte\t.Lr0\n").Replace("\t.section\t.debug_abbrev", ".Linfo_end:\n\t.section\t.debug_abbrev");
            // The lazy (?:.*\n)*? above stops at the first pc pair after the function's
            // abbreviation header, so only that abbreviation changes. Replacing add's two 8-byte
            // pc values with one 4-byte offset shrinks the unit by 12 bytes. The length is
            // therefore recomputed up to the .Linfo_end label, less the 4-byte length field
            // itself.
            asm = Regex.Replace(asm, @"(\.Ldebug_info0:\n\t\.4byte\t)0x[0-9a-f]+", "$1.Linfo_end-.Ldebug_info0-4");
            // The pair gives start and end as offsets from .Ltext0, the unit's low_pc, and two
            // zero entries end the list.
            File.WriteAllText(binary + ".s", asm + "\t.section\t.debug_ranges,\"\",@progbits\n.Lr0:\n\t.8byte\t.LFB0-.Ltext0\n\t.8byte\t.LFE0-.Ltext0\n\t.8byte\t0\n\t.8byte\t0\n");
            // Assembles and links the edited file into the binary the reader opens.
            Run("-o \"" + binary + "\" \"" + binary + ".s\"");
            using (var reader = new DwarfReader(binary))
            {
                SymbolEntry add = reader.ReadSymbols(new ReadOptions()).First(s => s.Name == "add");
                SymbolCache2 cache = reader.BuildCombinedSymbols(Options2.Flag1 | Options2.Flag2 | Options2.Flag4, CacheFlags.Basic | CacheFlags.DebugInfo, ReadOptions.Default);
                Assert.Equal("add", cache.FindEntryForAddress(add.Address + add.Size - 1).Name);
            }
        }

        private static void Run(string gccArguments)
        {
            // With UseShellExecute false, gcc is started directly from the path; a nonzero exit
            // fails the test.
            using (var gcc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gcc", gccArguments) { UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
        }
    }
}
