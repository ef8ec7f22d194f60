/*
 * Checks the ELF and DWARF readers on a program that gcc builds here and on small hand-made byte
 * arrays. BuildProgram writes p.c with add and main into a fresh temp folder, compiles it with
 * debug information and no optimisation, and returns the binary's path; the build-cache tests use
 * it as well. The tests cover unit headers and abbreviations, frame descriptions checked against
 * the symbol table, 64-bit DWARF units and a truncated unit, a line program shorter than its
 * header claims, and skipping the programs of a location list.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests.Debugging
{
    public class DwarfDebugInfoTests
    {
        // Builds a small program with debug information; the top-level directive puts the call
        // frame entries into .debug_frame.
        internal static string BuildProgram()
        {
            // GetRandomFileName gives a fresh folder on each call, so every test builds its own
            // copy.
            string dir = Path.Combine(Path.GetTempPath(), "dwarf-test-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string source = Path.Combine(dir, "p.c"), binary = Path.Combine(dir, "p");
            File.WriteAllText(source, "__asm__(\".cfi_sections .debug_frame\");\nint add(int a, int b) { return a + b; }\nint main(void) { return add(1, 2); }\n");
            // -O0 keeps add a real function called from main, so it has its own symbol and its own
            // frame entry.
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o \"" + binary + "\" \"" + source + "\"") { UseShellExecute = false }))
            {
                gcc.WaitForExit();
                // A failed compile stops the test here rather than later with a missing file.
                Assert.Equal(0, gcc.ExitCode);
            }
            return binary;
        }

        [Fact]
        public void UnitHeadersAndAbbreviationsAreReadFromTheNamedSections()
        {
            using (var file = new ObjectFile(File.OpenRead(BuildProgram()), null, true, null))
            using (var info = new ObjectFile.ElfSection(file, ".debug_info", false))
            using (var abbrev = new ObjectFile.ElfSection(file, ".debug_abbrev", false))
            using (var missing = new ObjectFile.ElfSection(file, ".no_such_section", false))
            {
                // The header counts as valid exactly when pointers are 8 bytes wide.
                Assert.True(file.Header.IsValid == (file.BytesInPointer == 8));
                // A missing section reads as null when it is not required and throws when it is
                // required.
                Assert.Null(missing.Read(false));
                Assert.Throws<InvalidDataException>(() => missing.Read(true));

                DebugEntry[] units = DebugEntry.GetAllCompilationUnitInfos(info.Read(true), file.BytesInPointer);
                DebugEntry unit = Assert.Single(units);
                Assert.Equal(0UL, unit.Offset);
                // The single unit runs to the end of .debug_info.
                Assert.Equal((ulong)info.Read(true).GetData().Length, unit.EndOffset);
                Assert.Equal(file.BytesInPointer, unit.AddressSize);
                Assert.False(unit.Is64BitFormat);

                // The unit's first entry is DW_TAG_compile_unit, which has children.
                ObjectFile.BinaryReadHelper r = info.Read(true);
                // The reader starts at the first entry after the unit header, where a ULEB128
                // abbreviation code begins.
                r.Position = (long)unit.FirstEntryOffset;
                // The abbreviation table starts at the unit's own offset into .debug_abbrev.
                ArrangedDIEs table = ArrangedDIEs.EnumeratePossiblyRecursiveDIEs(abbrev.Read(true), unit.AbbrevOffset);
                ArrangedDIEs.Abbreviation first = table.Find(r.ReadULEB128());
                Assert.Equal(0x11u, first.Tag);
                Assert.True(first.HasChildren);
                Assert.Contains(first.Attributes, a => a.Attribute == ZalmeZa.ELFParser.DwarfConstants.dwarf_attribute.DW_AT_low_pc);
            }
        }

        [Fact]
        public void FrameDescriptionsCoverTheFunctionsOfTheSymbolTable()
        {
            using (var file = new ObjectFile(BuildProgram(), null, null))
            {
                var add = file.ReadSymbols(new ReadOptions()).First(s => s.Name == "add");
                var reader = new CallFrameReader(new DiagnosticSink(), file.OpenSection(".debug_frame", true), 0, file.BytesInPointer);
                // At most 100 entries are read, stopping at the first null. Cast requires every
                // entry returned to be a frame description.
                var fdes = Enumerable.Range(0, 100).Select(_ => reader.ReadNext(true)).TakeWhile(e => e != null).Cast<CallFrameReader.FrameDescriptionEntry>().ToList();
                // EndOfData shows that the loop stopped at the end of the section, not at the
                // 100-entry cap.
                Assert.True(reader.EndOfData);
                // Exactly one entry starts at add, and it covers add's whole size.
                var fde = Assert.Single(fdes, f => f.InitialLocation == add.Address);
                Assert.Equal(add.Size, fde.RangeLength);
            }
        }

        [Fact]
        public void Dwarf64UnitsUseEightByteOffsetsAndATruncatedUnitThrows()
        {
            // DWARF 4, 64-bit format: escape, 8-byte length, version, 8-byte abbreviation offset,
            // address size, then one byte of entries.
            byte[] unit = { 0xff, 0xff, 0xff, 0xff, 12, 0, 0, 0, 0, 0, 0, 0, 4, 0, 0x10, 0, 0, 0, 0, 0, 0, 0, 4, 0 };
            DebugEntry entry = Assert.Single(DebugEntry.GetAllCompilationUnitInfos(new ObjectFile.BinaryReadHelper(unit, false), 4));
            Assert.True(entry.Is64BitFormat);
            Assert.Equal(0x10UL, entry.AbbrevOffset);
            Assert.Equal(4, entry.AddressSize);
            // The 64-bit format widens offsets to 8 bytes while addresses stay 4 bytes.
            Assert.Equal(8, entry.RefAddrSize);
            // 23 = 4-byte escape + 8-byte length + 2-byte version + 8-byte abbreviation offset +
            // 1-byte address size.
            Assert.Equal(23UL, entry.FirstEntryOffset);

            byte[] truncated = { 0x40, 0, 0, 0, 4, 0 };
            // The length field asks for more bytes than the two that follow, so reading throws
            // instead of running past the end.
            Assert.Throws<InvalidDataException>(() => DebugEntry.GetAllCompilationUnitInfos(new ObjectFile.BinaryReadHelper(truncated, false), 4));
        }

        [Fact]
        public void ALineProgramCutShortOfItsHeaderLengthEnds()
        {
            // The header claims 100 bytes of program, but the section ends after one DW_LNS_copy.
            var unit = new DebugLineUnit { Header = new DwarfLineNumberProgramHeader { length = 100, version = 4, default_is_stmt = 1, line_range = 14, opcode_base = 13, minimum_instruction_length = 1 } };
            int rows = 0;
            // Runs on a task with a time limit, so a reader that kept looping past the data fails
            // the test instead of hanging it.
            var run = System.Threading.Tasks.Task.Run(() => DwarfLineProgram.Execute(unit, new ObjectFile.BinaryReadHelper(new byte[] { 1 }, false), (evt, offset, state) => { if (evt == DwarfLineProgram.LineStateMachine.LineRowEvent.Row) rows++; }));
            Assert.True(run.Wait(10000));
            // The single copy opcode yields exactly one row before the data runs out.
            Assert.Equal(1, rows);
        }

        [Fact]
        public void ALocationListReadWithoutProgramsSkipsTheirBytes()
        {
            // Two 4-byte entries, each with a 2-byte program, then the end pair.
            byte[] list = { 0x10, 0, 0, 0, 0x20, 0, 0, 0, 2, 0, 0x50, 0x9f, 0x20, 0, 0, 0, 0x30, 0, 0, 0, 2, 0, 0x51, 0x9f, 0, 0, 0, 0, 0, 0, 0, 0 };
            // Entries are offsets from the 0x1000 base, so 0x10 and 0x20 become 0x1010 and 0x1020.
            // The false argument skips the programs.
            var entries = new LocationListReader(new ObjectFile.BinaryReadHelper(list, false), 4).ReadSamples(0, 0x1000, false);
            Assert.Equal(new[] { 0x1010UL, 0x1020UL }, entries.Select(e => e.StartOffset));
            // Position is where each program begins: 4 + 4 + 2 = 10 for the first entry, and 12
            // bytes further on, 22, for the second.
            Assert.Equal(new[] { 10L, 22L }, entries.Select(e => e.Position));
        }
    }
}
