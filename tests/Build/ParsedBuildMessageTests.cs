/*
 * Checks two types that share the name ParsedBuildMessage and are told apart here by aliases. The
 * output-window message formats itself through FormatUsingVSFormat, and the logged message writes
 * its text through AppendTo. The output form puts the file, the line and any non-zero column in
 * parentheses, followed by a kind word. The logged form starts with a bracketed header and indents
 * each extra location and note below it.
 */
using System.Text;
using VisualGDB.Backend.AdvancedBuildLogs;
using VisualGDB.Builder;
using Xunit;
using LogMessage = global::ParsedBuildMessage;
using OutputMessage = VisualGDB.Builder.ParsedBuildMessage;

namespace Core.Tests.Build
{
    public class ParsedBuildMessageTests
    {
        /// <summary>
        /// A column of zero is left out of the location, an inclusion point gives only the location
        /// and a colon, and an Invalid message comes back as its original line.
        /// </summary>
        [Theory]
        [InlineData(BuildMessageType.Error, 5, "src/main.c(12,5): error : 'x' undeclared")]
        [InlineData(BuildMessageType.InternalCompilerError, 0, "src/main.c(12): error : internal compiler error: 'x' undeclared")]
        [InlineData(BuildMessageType.Note, 0, "src/main.c(12): note : 'x' undeclared")]
        [InlineData(BuildMessageType.InclusionPoint, 5, "src/main.c(12,5):")]
        [InlineData(BuildMessageType.InclusionPoint, 0, "src/main.c(12):")]
        [InlineData(BuildMessageType.Invalid, 5, "main.c:12:5: 'x' undeclared")]
        public void MessagesAreFormattedForTheOutputWindow(BuildMessageType type, int column, string expected)
        {
            var message = new OutputMessage { Type = type, File = "src/main.c", Line = 12, Column = column, Message = "'x' undeclared", OriginalLine = "main.c:12:5: 'x' undeclared" };
            Assert.Equal(expected, message.FormatUsingVSFormat());
        }

        [Fact]
        public void ALoggedMessageListsItsLocationsAndNotesUnderTheHeader()
        {
            var message = new LogMessage
            {
                MessageType = ParsedBuildMessageType.Error,
                Body = "no match for 'operator+'",
                FileName = "main.cpp",
                ErrorCode = "E1",
                Location = new SourceLocation4("main.cpp", 9, 3),
                Locations = new[] { new SourceLocation4("util.h", 0, 0) },
                Notes = new[] { new MessageNote { Kind = NoteKind.RequiredFrom, Location = new SourceLocation4("t.h", 1, 1), Symbol = "f<int>", Detail = "here" } },
            };
            var text = new StringBuilder();
            message.AppendTo(text);
            // Locations are stored counting from zero and printed counting from one, so 9, 3 shows
            // as (10, 4) and 0, 0 as (1, 1). A note line lists kind, location, detail and symbol,
            // and CRLF becomes LF so the check does not depend on the platform's newline.
            Assert.Equal("[Error main.cpp E1 main.cpp(10, 4)] no match for 'operator+'\n\tutil.h(1, 1)\n\tRequiredFrom t.h(2, 2) here f<int>\n", text.ToString().Replace("\r\n", "\n"));
            Assert.Equal("required from f<int>", message.Notes[0].ToString());
            Assert.Equal(UpdateMode.Manual, message.Severity);

            text.Clear();
            new LogMessage { MessageType = ParsedBuildMessageType.Note, Body = "b" }.AppendTo(text);
            // A message with no file or code pads the type inside the header, and TrimEnd removes
            // the trailing newline.
            Assert.Equal("[Note   ] b", text.ToString().TrimEnd());
        }
    }
}
