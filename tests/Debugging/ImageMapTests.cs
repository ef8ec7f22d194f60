using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests.Debugging
{
    public class ImageMapTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "imagemap-" + Path.GetRandomFileName());

        public ImageMapTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        string Compile(string source, string flags)
        {
            string src = Path.Combine(_dir, "t.c"), output = Path.Combine(_dir, "t.out");
            File.WriteAllText(src, source);
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", flags + " -O0 -o \"" + output + "\" \"" + src + "\"") { UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
            return output;
        }

        [Fact]
        public void TestDescriptionIsFollowedToItsNameAndFunction()
        {
            // A test description holds a pointer to its name and a pointer to a word that holds
            // the test function's address, as test discovery reads them.
            string binary = Compile("void my_test(void) {}\nvoid (*const my_test_ptr)(void) = my_test;\n" +
                "struct desc { const char *name; void (*const *fn)(void); };\n" +
                "const struct desc test_desc_1 = { \"adds numbers\", &my_test_ptr };\nint main(void) { return 0; }\n", "-no-pie");
            using (var reader = new DwarfReader(binary, null, null))
            {
                var map = new ImageMap(reader, ReadOptions.Raw);
                var desc = map.ResolveEntry(map.Symbols.FindByName("test_desc_1"), 0, false);
                Assert.True(desc.TryReadUInt32At(0, out uint namePtr));
                Assert.True(desc.TryReadUInt32At(8, out uint functionPointer));

                Assert.True(map.FindContaining(functionPointer).TryReadUInt32At(0, out uint code));
                Assert.Equal(map.Symbols.FindByName("my_test").Address, code);
                Assert.Equal("adds numbers", map.FindContaining(namePtr).ReadString());
                Assert.False(map.FindContaining(0x10).IsValid);
            }
        }

        [Fact]
        public void RelocationsOfAnObjectFileLeadToTheSymbolsTheyName()
        {
            string obj = Compile("static const int first = 1, second = 2;\nconst int *const second_ptr = &second;\n" +
                "const int *const first_ptr = &first;\nint main(void) { return *first_ptr; }\n", "-c");
            using (var reader = new DwarfReader(obj, null, null))
            {
                // Section symbols have no name; coverage extraction keeps them.
                var map = new ImageMap(reader, ReadOptions.Raw.WithEmptyNames());
                Assert.Contains(map.GetNamedSections(), s => s.Name == ".text");
                Assert.DoesNotContain(map.GetNamedSections(), s => s.Name == ".rodata");

                var secondPtr = map.Symbols.FindByName("second_ptr");
                var ptrs = map.GetSection(secondPtr.Visibility).ToEntryRef(secondPtr);
                int p = 0;
                Assert.True(ptrs.TryReadUInt32(ref p, out uint value, out ElfRelocation link));
                Assert.Equal(4, p);
                Assert.True(link.HasTarget);
                // The pointer goes through the section symbol of .rodata; its addend is not read,
                // so the target is the section start and the offset is given separately.
                var sectionSymbol = map.Symbols.FindById(link.SymbolIndex);
                var first = map.Symbols.FindByName("first");
                Assert.True(map.GetRelocationTarget(link, value).IsSameAs(map.GetSection(first.Visibility).ToEntryRef(first)));
                Assert.Equal("second", map.ResolveSymbol(sectionSymbol, 4).Name);
                // The "$d" mapping symbol at the section start is passed over.
                Assert.Equal("first", map.ResolveSymbol(sectionSymbol, 0, false).Name);
                Assert.Null(map.ResolveSymbol(sectionSymbol, 2).Name);
                Assert.Equal("first", map.ResolveSymbol(first, 4).Name);

                // The upper half of the pointer has no relocation, and a read past the section
                // end fails without moving the position.
                Assert.True(ptrs.TryReadUInt32(ref p, out value, out link));
                Assert.False(link.HasTarget);
                p = 16;
                Assert.False(ptrs.TryReadUInt32(ref p, out value, out link));
                Assert.Equal(16, p);

                // An ABS32 relocation adds the stored value; other types do not.
                var abs32 = new ElfRelocation { Type = 2, SymbolIndex = sectionSymbol.Index };
                Assert.Equal(4UL, map.GetRelocationTarget(abs32, 4).Offset);
                Assert.Equal(0UL, map.GetRelocationTarget(new ElfRelocation { Type = 257, SymbolIndex = sectionSymbol.Index }, 4).Offset);
            }
        }

        [Fact]
        public void SymbolIndexFindsByIdAndByContainingAddress()
        {
            SymbolEntry Sym(int index, string name, ulong address, ulong size) => new SymbolEntry { Index = index, Name = name, Address = address, Size = size };
            // Dense ids use an array, sparse ones a dictionary; both find by id.
            var dense = new ImageMap.SymbolIndex(new[] { Sym(1, "a", 0x100, 0x10), Sym(2, "b", 0x120, 0), Sym(3, "c", 0x130, 8) });
            var sparse = new ImageMap.SymbolIndex(new[] { Sym(5, "x", 0x10, 4), Sym(900, "y", 0x20, 4) });
            Assert.Equal("b", dense.FindById(2).Name);
            Assert.Null(dense.FindById(7).Name);
            Assert.Equal("y", sparse.FindById(900).Name);
            Assert.Null(sparse.FindById(6).Name);

            Assert.Equal("a", dense.FindContainingSymbol(0x10f).Name);
            Assert.Null(dense.FindContainingSymbol(0x110).Name);
            // An exact match is returned even with size zero, unless only sized symbols are asked for.
            Assert.Equal("b", dense.FindContainingSymbol(0x120).Name);
            Assert.Null(dense.FindContainingSymbol(0x120, true).Name);
            Assert.Null(dense.FindContainingSymbol(0x50).Name);
            Assert.Equal("c", dense.FindByAddress(0x130).Name);
        }
    }
}
