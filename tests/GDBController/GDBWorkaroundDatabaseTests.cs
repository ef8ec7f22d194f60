/*
 * Checks GDBWorkaroundDatabase. Load picks, from the .gdbworkaround files in a directory, the one
 * whose IsLLDB flag and version regex match the debugger. It skips files that fail to parse, and
 * gives a database with empty rules when none match. The other tests feed debugger replies
 * straight to the rule types: address parsing, symbol lookup by address, module lists and frame
 * info.
 */
using System.IO;
using System.Linq;
using Xunit;
using Db = GDBController.GDBWorkaroundDatabase;

namespace Core.Tests.GDBController
{
    public class GDBWorkaroundDatabaseTests
    {
        /// <summary>
        /// Builds a rule file with the flavour flag and one version regex. The GetSymbolAddr
        /// command format serves as a tag showing which file Load picked.
        /// </summary>
        static string RuleFile(bool lldb, string version, string tag)
        {
            return "<GDBWorkaroundDatabase><IsLLDB>" + (lldb ? "true" : "false") + "</IsLLDB><VersionRegex><RegexString>" + version
                + "</RegexString></VersionRegex><GetSymbolAddr><CommandFormat>" + tag + "</CommandFormat></GetSymbolAddr></GDBWorkaroundDatabase>";
        }

        [Fact]
        public void LoadTakesTheFileMatchingFlavourAndVersionAndSkipsBrokenOnes()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                // Truncated XML, which Load has to skip instead of failing.
                File.WriteAllText(Path.Combine(dir, "broken.gdbworkaround"), "<GDBWorkaroundDatabase><IsLLDB>");
                File.WriteAllText(Path.Combine(dir, "old.gdbworkaround"), RuleFile(false, "^7\\.", "old"));
                File.WriteAllText(Path.Combine(dir, "lldb.gdbworkaround"), RuleFile(true, "^13\\.", "lldb"));
                File.WriteAllText(Path.Combine(dir, "gdb.gdbworkaround"), RuleFile(false, "^13\\.", "gdb"));
                // Has a matching GDB rule but a .txt extension, and the 13.1 GDB lookup below must
                // still give "gdb".
                File.WriteAllText(Path.Combine(dir, "other.txt"), RuleFile(false, "^13\\.", "other"));

                Assert.Equal("gdb", Db.Load(dir, new SemanticVersion("13.1", false)).GetSymbolAddr.CommandFormat);
                // Same version, but the LLDB flag selects lldb.gdbworkaround over
                // gdb.gdbworkaround.
                Assert.Equal("lldb", Db.Load(dir, new SemanticVersion("13.1", true)).GetSymbolAddr.CommandFormat);
                Assert.Equal("old", Db.Load(dir, new SemanticVersion("7.12", false)).GetSymbolAddr.CommandFormat);
                // 12.1 matches no file, so Load returns a database whose rules are empty rather
                // than null.
                Db none = Db.Load(dir, new SemanticVersion("12.1", false));
                Assert.Null(none.GetSymbolAddr.CommandFormat);
                Assert.Empty(none.FindLineByAddr.SuccessfulReplies);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// With a 0x prefix the digits are hex (0x401000 is 4198400), and the text after the number
        /// is ignored. Without the prefix 401000 is read as decimal. Bad hex digits or null fail
        /// and leave 0.
        /// </summary>
        [Theory]
        [InlineData("0x401000 <main+4>", true, 0x401000UL)]
        [InlineData("401000", true, 401000UL)]
        [InlineData("0xzz", false, 0UL)]
        [InlineData(null, false, 0UL)]
        public void AddressesAreHexWithPrefixAndDecimalWithout(string text, bool parsed, ulong address)
        {
            ulong result;
            Assert.Equal(parsed, Db.ParseAddr(text, out result));
            Assert.Equal(address, result);
        }

        // Templates are tried in order; the offset comes from its own group, else from the
        // symbol's address, else it is 0.
        [Theory]
        [InlineData("main + 4 in section .text", "main", 4UL)]
        [InlineData("twice at 0x1000 in section .text", "twice", 0x10UL)]
        [InlineData("main in section .text", "main", 0UL)]
        [InlineData("No symbol matches 0x1010.", null, 0UL)]
        public void SymbolReplyGivesNameAndOffset(string reply, string name, ulong offset)
        {
            // Worked case for the second template: the reply says twice is at 0x1000, and the
            // queried address is 0x1010, so the offset is 0x1010 - 0x1000 = 0x10.
            var rules = new Db.wFindSymbolByAddr();
            rules.SuccessfulReplies.Add(new Db.wFindSymbolByAddr.fsbaSuccessfulReplyTemplate { RegularExpression = new Db.RegexWrapper(@"^(\S+) \+ ([0-9]+) in section"), idxSymbolName = 1, idxOffset = 2 });
            rules.SuccessfulReplies.Add(new Db.wFindSymbolByAddr.fsbaSuccessfulReplyTemplate { RegularExpression = new Db.RegexWrapper(@"^(\S+) at (0x[0-9a-f]+) in section"), idxSymbolName = 1, idxSymbolAddr = 2 });
            rules.SuccessfulReplies.Add(new Db.wFindSymbolByAddr.fsbaSuccessfulReplyTemplate { RegularExpression = new Db.RegexWrapper(@"^(\S+) in section"), idxSymbolName = 1 });

            ulong result;
            // A reply that no template matches, like the last row, gives a null name and offset 0.
            Assert.Equal(name, rules.Parse(0x1010, reply, out result));
            Assert.Equal(offset, result);
        }

        [Fact]
        public void ModuleListNeedsItsHeaderAndReadsEachLibraryLine()
        {
            // The template's RegularExpression must match the header line before any InfoLineRegex
            // line is read.
            var rules = new Db.wListModules();
            rules.SuccessfulReplies.Add(new Db.wListModules.wlmSuccessfulReplyTemplate
            {
                RegularExpression = new Db.RegexWrapper(@"^From\s+To\s+Syms Read"),
                InfoLineRegex = new Db.RegexWrapper(@"^(0x[0-9a-f]+)\s+(0x[0-9a-f]+)\s+(\S+)\s+(.*)$"),
                idxStart = 1, idxEnd = 2, idxSymbolFlag = 3, SymbolFlagMeansYes = new Db.RegexWrapper("^Yes"), idxFullPath = 4,
            });
            // Start 0x1000 and end 0x2000 give address 4096 and length 4096, and 0x3000 to 0x3800
            // gives 12288 and 2048. Name is the last path part for both / and \ paths. The
            // trailing footnote line does not match InfoLineRegex and adds no module.
            string[] reply = { "From                To                  Syms Read   Shared Object Library", "0x1000 0x2000 Yes /lib/libc.so.6", "0x3000 0x3800 No C:\\bin\\a.dll", "(*): Shared library is missing debugging information." };

            var modules = rules.Parse(reply);
            Assert.Equal(new[] { "libc.so.6 /lib/libc.so.6 4096 4096 True", "a.dll C:\\bin\\a.dll 12288 2048 False" },
                modules.Select(m => m.Name + " " + m.FileName + " " + m.Address + " " + m.Length + " " + m.IsFunction));
            // Without its header line the reply is not recognised, and Parse returns null.
            Assert.Null(rules.Parse(reply.Skip(1).ToArray()));
        }

        [Fact]
        public void FrameInfoGivesFrameBasePcAndSavedRegisters()
        {
            // The frame base becomes Address and the pc becomes Flags. The saved-register line is
            // split at SavedRegisterSeparator, and each piece is matched by SavedRegister.
            var rules = new Db.wGetFrameInfo
            {
                FrameBaseRegex = new Db.RegexWrapper(@"^Stack level [0-9]+, frame at (0x[0-9a-f]+)"),
                PcRegex = new Db.RegexWrapper(@"^ pc = (0x[0-9a-f]+)"),
                SavedRegistersStart = new Db.RegexWrapper(@"^ Saved registers:"),
                SavedRegister = new Db.RegexWrapper(@"(\w+) at (0x[0-9a-f]+)"),
                SavedRegisterSeparator = ',',
            };
            // The "caller of frame" line matches none of the patterns and is ignored.
            string[] reply = { "Stack level 1, frame at 0xfffffffff2f0:", " pc = 0xaaaaaaaa074c in main (demo.c:10); saved pc = 0xfffff7e27744", " caller of frame at 0xfffffffff2d0", " Saved registers:", "  x29 at 0xfffffffff2d0, x30 at 0xfffffffff2d8" };

            var frame = rules.Parse(reply);
            Assert.Equal(0xfffffffff2f0UL, frame.Address);
            Assert.Equal(0xaaaaaaaa074cUL, frame.Flags);
            Assert.Equal(new[] { "x29 at 0xfffffffff2d0", "x30 at 0xfffffffff2d8" }, frame.Arguments.Select(a => a.ToString()));
            // Without the "Stack level" line there is no frame base, and Parse returns null.
            Assert.Null(rules.Parse(reply.Skip(1).ToArray()));
        }
    }
}
