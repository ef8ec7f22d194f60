/*
 * Runs LinkerScriptMemoryEditor over a small GNU ld script that is written to a fresh temporary
 * folder for each test. WriteExtraMemories followed by Save adds generated regions to MEMORY and
 * matching sections to SECTIONS, and keeps every existing line. One test links real code with the
 * local gcc, ld and nm. The others check that a second edit replaces the blocks of the first, how
 * lengths are written, and that a script without MEMORY is refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

namespace Core.Tests.Build
{
    public class LinkerScriptMemoryEditorTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "lsme" + Guid.NewGuid().ToString("N"));
        readonly string script;

        static readonly string[] Original =
        {
            "MEMORY", "{", "  RAM (rwx) : ORIGIN = 0x20000000, LENGTH = 64K", "}",
            "SECTIONS", "{", "  .text : { *(.text*) } > RAM", "  .bss : { *(.bss*) } > RAM", "  PROVIDE(end = .);", "}",
        };

        public LinkerScriptMemoryEditorTests()
        {
            Directory.CreateDirectory(dir);
            script = Path.Combine(dir, "board.ld");
            File.WriteAllLines(script, Original);
        }

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Every memory is 0x10000 bytes, which is 64K, of RAM type and holding BSS; only memories
        /// created with data set also get an initialized-data section.
        /// </summary>
        static ExtraMemoryDefinition Memory(string name, ulong address, bool data = false) =>
            new ExtraMemoryDefinition { Name = name, Address = address, Size = 0x10000, Type = ExtraMemoryType.RAM, ContainsData = data, ContainsBSS = true };

        /// <summary>
        /// Fails the test with the tool's combined output whenever the tool exits with a non-zero
        /// code, and otherwise returns that output for searching.
        /// </summary>
        static string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + ": " + output);
                return output;
            }
        }

        [Fact]
        public void AnEditedScriptLinksVariablesIntoTheNewMemory()
        {
            var editor = new LinkerScriptMemoryEditor(script);
            editor.WriteExtraMemories(new[] { Memory("CCM", 0x10000000, true) });
            editor.Save();

            var lines = File.ReadAllLines(script);
            // Except yields the original lines absent from the result, so an empty result means
            // none was removed or altered.
            Assert.Empty(Original.Except(lines));
            Assert.Contains("\tCCM (RWX) : ORIGIN = 0x10000000, LENGTH = 64K", lines);
            Assert.Contains("\t} > CCM AT >FLASH", lines);

            // The RAM-type memory's data loads from FLASH, which the script must then have.
            File.WriteAllLines(script, lines.Select(l => l.Replace("  RAM (rwx)", "  FLASH (rx) : ORIGIN = 0x08000000, LENGTH = 64K\n  RAM (rwx)")));
            string source = Path.Combine(dir, "a.c"), obj = Path.Combine(dir, "a.o");
            File.WriteAllText(source, "int counter __attribute__((section(\".ccm_data\"))) = 1;\nvoid _start(void) { counter++; }\n");
            // -ffreestanding and -fno-pic let the object link without a C library or startup
            // files, with _start as its only entry.
            Run("gcc", $"-c -ffreestanding -fno-pic -o \"{obj}\" \"{source}\"");
            Run("ld", $"-T \"{script}\" -o \"{Path.Combine(dir, "a.elf")}\" \"{obj}\"");
            string symbols = Run("nm", $"\"{Path.Combine(dir, "a.elf")}\"");
            // nm must list counter in the data section at the CCM origin, and the script must also
            // define _siccm_data.
            Assert.Contains("10000000 D counter", symbols);
            Assert.Contains(" _siccm_data", symbols);
        }

        [Fact]
        public void ALaterRunReplacesTheGeneratedBlocksInsteadOfAddingMore()
        {
            var editor = new LinkerScriptMemoryEditor(script);
            // Five memories sit at 0x60000000 plus i times 0x10000, that is, from 0x60000000 to
            // 0x60040000.
            editor.WriteExtraMemories(new[] { "SRAM2", "SRAM3", "BKP", "SDRAM", "QSPI" }.Select((n, i) => Memory(n, 0x60000000UL + (ulong)i * 0x10000)));
            editor.Save();

            editor = new LinkerScriptMemoryEditor(script);
            editor.WriteExtraMemories(new[] { Memory("CCM", 0x10000000) });
            editor.Save();

            var lines = File.ReadAllLines(script).ToList();
            // Where keeps the original lines in file order, so they must come back unchanged and
            // in sequence.
            Assert.Equal(Original, lines.Where(l => Original.Contains(l)));
            // Section names are written in lower case, as .ccm_bss shows, so the QSPI memory's
            // section would appear as qspi.
            Assert.DoesNotContain(lines, l => l.Contains("SRAM") || l.Contains("qspi"));
            // There is one generated block in MEMORY and one in SECTIONS; a third marker would
            // mean the first run's block was kept.
            Assert.Equal(2, lines.Count(l => l.Contains("begin generated external")));
            // The first "}" closes MEMORY, so the CCM line must sit inside that block.
            Assert.InRange(lines.IndexOf("\tCCM (RWX) : ORIGIN = 0x10000000, LENGTH = 64K"), 2, lines.IndexOf("}"));
            Assert.InRange(lines.IndexOf("\t.ccm_bss (NOLOAD) :"), lines.IndexOf("SECTIONS"), lines.IndexOf("  PROVIDE(end = .);"));
        }

        [Fact]
        public void MemoryLengthsAreWrittenExactlyInAFormLdAccepts()
        {
            var editor = new LinkerScriptMemoryEditor(script);
            editor.WriteExtraMemories(new[] { new ExtraMemoryDefinition { Name = "SDRAM", Address = 0x60000000, Size = 0x180000 }, new ExtraMemoryDefinition { Name = "BKP", Address = 0x40000000, Size = 100000 } });
            editor.Save();

            var lines = File.ReadAllLines(script);
            // 0x180000 is 1572864 bytes, exactly 1536 times 1024, so it is written in K; 100000 is
            // not a multiple of 1024 and stays in plain bytes.
            Assert.Contains("\tSDRAM (RWX) : ORIGIN = 0x60000000, LENGTH = 1536K", lines);
            Assert.Contains("\tBKP (RWX) : ORIGIN = 0x40000000, LENGTH = 100000", lines);
        }

        [Fact]
        public void AScriptWithoutAMemoryBlockIsRefused()
        {
            File.WriteAllLines(script, new[] { "SECTIONS", "{", "  .text : { *(.text*) }", "}" });
            // The constructor itself throws, before any memory is written.
            Assert.Throws<Exception>(() => new LinkerScriptMemoryEditor(script));
        }
    }
}
